// Stand-in for the host SDK's WPF controls and thumbnail queue (VideoOS.Platform.Search, VideoOS.Platform.UI.Controls),
// which cannot be had here. WPF does not run under Mono: these are built, not run, on this machine.
using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using VideoOS.Platform.Data;

namespace VideoOS.Platform.Search
{
    public class SearchFilterEditControl : UserControl
    {
        public FilterValue FilterValue { get; set; }
        public SearchScope SearchScope { get; set; }
        public bool SnapToDefaultWidth { get; set; } = true;
        public virtual void Init() { }
        public virtual void Close() { }
    }

    public class SearchResultUserControl : UserControl, INotifyPropertyChanged
    {
        public bool SuppressDefaultLoadingVisualization { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public virtual void Init(SearchResultData searchResultData) { }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>Fetches thumbnails of recorded video away from the UI thread.</summary>
    public class ThumbnailQueue
    {
        public enum ThumbnailGetStrategy { ExactHigher }

        public static ThumbnailQueue Instance { get; } = new ThumbnailQueue();

        public void Enqueue(Item camera, DateTime time, ThumbnailGetStrategy strategy, Size size, Action<BitmapDataResult> callback)
        {
            Task.Run(() =>
            {
                var source = new BitmapVideoSource(camera) { Width = (int)size.Width, Height = (int)size.Height };
                source.Init();
                callback(new BitmapDataResult(source.GetNearest(time) as BitmapData));
                source.Close();
            });
        }

        public Task<ImageSource> ConvertToBitmapSource(BitmapData bitmapData)
        {
            return Task.Run(() =>
            {
                var stream = new MemoryStream();
                bitmapData.GetBitmap().Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                stream.Position = 0;
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                return (ImageSource)image;
            });
        }
    }
}

namespace VideoOS.Platform.UI.Controls
{
    public static class VideoOSMessageBox
    {
        public static void Show(Window owner, string title, string header, string message)
        {
            MessageBox.Show(owner, header + Environment.NewLine + message, title);
        }
    }
}
