using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using VideoOS.Platform.Data;
using VideoOS.Platform.Search;

using RenviLor.SearchAgent;

namespace RenviLor.SearchUserControl
{
    public partial class FSA_SearchResultUserControl : SearchResultUserControl
    {
        public string Type { get; set; }
        public ImageSource Image { get; set; }
        public ImageSource Icon { get; set; }

        /// <summary>
        /// The control binds to its own properties, so Type and Icon changes need
        /// OnPropertyChanged.
        /// </summary>
        public FSA_SearchResultUserControl()
        {
            InitializeComponent();
            SuppressDefaultLoadingVisualization = false;
            DataContext = this;
        }

        /// <summary>
        /// The cast assumes the result is IxdalinFSAResultData; any other type makes data null and
        /// the next line throws.
        /// </summary>
        public override void Init(SearchResultData searchResultData)
        {
            IxdalinFSAResultData data = searchResultData as IxdalinFSAResultData;

            // The resource name argument is ignored; every result gets the same icon.
            Icon = LoadBitmapImageResource(data.RType);
            Type = data.RType;
            OnPropertyChanged("Type");
            OnPropertyChanged("Icon");
        }

        private void OnThumbnailData(BitmapDataResult dataResult)
        {
            if (dataResult.BitmapData == null)
                return;

            ThumbnailQueue.Instance.ConvertToBitmapSource(null).ContinueWith(
                task =>
                {
                    Image = task.Result;
                    OnPropertyChanged("Image");
                });
        }

        /// <summary>
        /// Returns null when the pack resource cannot be loaded, leaving the Image binding empty.
        /// </summary>
        private static BitmapImage LoadBitmapImageResource(string resourceName)
        {
            try
            {
                return new BitmapImage(new Uri("pack://application:,,,/RenviLor;component/ResultImages/" + "_sa_icon_32.png"));
            }
#pragma warning disable CC0004 // Catch block cannot be empty
            catch
            {
                return null;
            }
#pragma warning restore CC0004 // Catch block cannot be empty
        }
    }
}
