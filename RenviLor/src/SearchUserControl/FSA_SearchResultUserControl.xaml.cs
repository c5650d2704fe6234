using System;
using VideoOS.Platform.Search;
using System.Windows.Media;
using VideoOS.Platform.Data;
using System.Windows;
using RenviLor.SearchAgent;

namespace RenviLor.SearchUserControl
{
    /// <summary>
    /// Interaction logic for FSA_SearchResultUserControl.xaml
    /// </summary>
    public partial class FSA_SearchResultUserControl : SearchResultUserControl
    {
        /// <summary>
        /// Gets or sets the type. Type is the header text for the search result
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Image for the item
        /// </summary>
        public ImageSource Image { get; set; }

        /// <summary>
        /// Small icon for the item - shows on top left of image
        /// </summary>
        public ImageSource Icon { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="FSA_SearchResultUserControl" /> class.
        /// </summary>
        public FSA_SearchResultUserControl()
        {
            InitializeComponent();
            // Leaves the platform's default loading visual on until the thumbnail arrives.
            SuppressDefaultLoadingVisualization = false;
            // The XAML binds to this control's own Image, Icon and Type properties, so the control
            // is its own data context.
            DataContext = this;
        }


        /// <summary>
        /// Initialize the control with base result data extended with our specific result data
        /// </summary>
        /// <param name="searchResultData">Search result data</param>
        public override void Init(SearchResultData searchResultData)
        {
            // Assumes every result passed here is a IxdalinFSAResultData; any other type makes
            // fsaResult null and the next member access throws.
            var fsaResult = searchResultData as IxdalinFSAResultData;

            // Retrieve image for selected result
            const ThumbnailQueue.ThumbnailGetStrategy strategy = ThumbnailQueue.ThumbnailGetStrategy.ExactHigher;
            // Requested thumbnail size in pixels; with ExactHigher the queue may return a larger
            // image, which the Uniform stretch scales down.
            Size sizeRequested = new Size(200, 200);
            ThumbnailQueue.Instance.Enqueue(fsaResult.Item, fsaResult.TriggerTime, strategy, sizeRequested,
                OnThumbnailData);

            // Set the result icon
            Icon = LoadBitmapImageResource(fsaResult.RType);

            Type = fsaResult.RType;
            // The properties are plain auto-properties, so the bindings only refresh on these
            // explicit notifications.
            OnPropertyChanged("Type");
            OnPropertyChanged("Icon");
        }

        /// <summary>
        /// Triggered upon receiving the thumbnail
        /// </summary>
        /// <param name="dataResult">Thumbnail</param>
        private void OnThumbnailData(BitmapDataResult dataResult)
        {
            // No thumbnail is shown when no bitmap came back, and Image keeps its previous value.
            if (dataResult.BitmapData != null)
            {
                // Convert to bitmap source (call dispatched - so it can return faster) so it becomes accessible to WPF
                ThumbnailQueue.Instance.ConvertToBitmapSource(dataResult.BitmapData).ContinueWith(task =>
                {
                    // The continuation runs after the conversion task ends; task.Result rethrows
                    // if that conversion failed.
                    Image = task.Result;
                    OnPropertyChanged("Image");
                });
            }
        }

        /// <summary>
        /// Load the search agent icon resource
        /// </summary>
        /// <param name="resourceName">Result source type</param>
        /// <returns>Loaded resource - Bitmap image</returns>
        private static System.Windows.Media.Imaging.BitmapImage LoadBitmapImageResource(string resourceName)
        {
            try
            { 
                // The same packaged icon is returned whatever resourceName is; null is returned if
                // it cannot be loaded.
                return new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/RenviLor;component/ResultImages/_sa_icon_32.png"));
            }
            catch
            {
                return null;
            }
        }
    }
}
