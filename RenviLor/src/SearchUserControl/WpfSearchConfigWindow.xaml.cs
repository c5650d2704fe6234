using System;
using System.Windows;
using System.Windows.Media;
using RenviLor.SearchAgent;
using VideoOS.Platform.Search;

namespace RenviLor.SearchUserControl
{
    /// <summary>
    /// The window of the search configuration control, opened from the inline filter control.
    /// </summary>
    public partial class WpfSearchConfigWindow
    {
        private FSA_VCDSearchFilterEditControl _editControl;
        private readonly double _initialTop;
        private readonly double _initialLeft;

        public WpfSearchConfigWindow(FSA_VCDSearchFilterEditControl child, double top, double left)
        {
            // The background is taken from the client theme, as for the progress window.
            Background = new SolidColorBrush(Color.FromArgb(
                VideoOS.Platform.ClientControl.Instance.Theme.BackgroundColor.A,
                VideoOS.Platform.ClientControl.Instance.Theme.BackgroundColor.R,
                VideoOS.Platform.ClientControl.Instance.Theme.BackgroundColor.G,
                VideoOS.Platform.ClientControl.Instance.Theme.BackgroundColor.B));

            InitializeComponent();

            _initialTop = top;
            _initialLeft = left;
            _editControl = child;
            _editControl.CloseEvent += EditControlCloseEvent;
            _editControl.RepositionEvent += OnReposition;
            _mainPanel.Children.Add(_editControl);
        }

        /// <summary>
        /// Hands the filter value and the search scope to the control and initializes it.
        /// </summary>
        public void Init(FilterValue filterValue, SearchScope searchScope)
        {
            _editControl.ExternalFilterValue = filterValue as FilterValue_IVA;
            _editControl.SearchScopeExternal = searchScope;
            _editControl.Init();
        }

        /// <summary>
        /// Closes the window; the control may ask for it from a non-UI thread.
        /// </summary>
        public void EditControlCloseEvent()
        {
            _editControl.CloseEvent -= EditControlCloseEvent;
            _editControl.RepositionEvent -= OnReposition;
            Application.Current
                .Dispatcher.BeginInvoke((Action)Close);
        }

        /// <summary>
        /// Moves the window back to where it first opened, next to the configure button.
        /// </summary>
        private void OnReposition()
        {
            Dispatcher.BeginInvoke((Action)(() =>
            {
                Top = _initialTop;
                Left = _initialLeft;
            }));
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            _editControl.Close();
            _editControl = null;
        }
    }
}
