using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using VideoOS.Platform.ConfigurationItems;
using VideoOS.Platform.Search;
using RenviLor.SearchAgent;
using RenviLor.SearchAgent.StatusContainer;

namespace RenviLor.SearchUserControl
{
    /// <summary>
    /// Interaction logic for FSA_VCDInlineFilterEditControl.xaml
    /// </summary>
    public partial class FSA_VCDInlineEditControl
    {
        public StatusPopup _statusPopup { get; private set; }
        private WpfSearchConfigWindow _wpfSearchConfigWindow;
        private WpfProgressWindow _wpfProgressgWindow;
        private FilterWindowPosition _windowPos = new FilterWindowPosition();

        /// <summary>
        /// Initializes a new instance of the <see cref="FSA_VCDInlineEditControl"/> class.
        /// </summary>
        /// <param name="forensicSearchAgentFilterConfiguration">Description of filter</param>
        public FSA_VCDInlineEditControl(FSAFilterConfiguration forensicSearchAgentFilterConfiguration)
        {
            InitializeComponent();
        }

        /// <summary>
        /// Initialize control
        /// </summary>
        public override void Init()
        {
            base.Init();

            var viva = FilterValue as FilterValue_IVA;

            // Assumes the filter value is always a FilterValue_IVA; anything else throws here.
            viva.Updated += OnFilterUpdate;
            viva.StopEvent += OnStopEvent;
            if (viva.IsDisabled == true)
            {
                _bConfigure.Content = viva.DisplayValue;
                _bConfigure.IsEnabled = false;
                _bStatusInfo.IsEnabled = false;
            }
            // Reload stays hidden until a search stops or the scope changes.
            _bReloadSearch.Visibility = Visibility.Collapsed;
        }

        public override void Close()
        {
            // Any later Configure click or config-window close would dereference this null and
            // throw.
            _windowPos = null;
            base.Close();
            var viva = FilterValue as FilterValue_IVA;
            viva.Updated -= OnFilterUpdate;
            viva.StopEvent -= OnStopEvent;
        }

        /// <summary>
        /// Called when the search is completed
        /// </summary>
        void OnStopEvent()
        {
            _bReloadSearch.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Handles pressing the Configure button
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Event parameters</param>
        public void OnConfigure(object sender, RoutedEventArgs e)
        {
            // Check if there is already a Configure window
            if (_wpfSearchConfigWindow == null)
            {
                // Find out DPI scale, if DPI has been changed - DPI scale != 1
                // Appears to remove the scale so the positions are placed correctly
                var presentationSource = PresentationSource.FromVisual(this);
                // M11 is the horizontal device scale, e.g. 1.5 at 144 DPI; screen pixels are
                // divided by it to get WPF units.
                var dpiScale = presentationSource.CompositionTarget.TransformToDevice.M11;

                // Workaround for failing to place Configure window if the view item is resized while the window is open
                const int bottomOffset = 0;

                // Configure window location offset both vertically and horizontally relative to the Configure button, in pixels
                var screenPos = _bConfigure.PointToScreen(new Point(0, 0));
                // Puts the window 570 units above the button, clamped at the screen top. Example:
                // button at Y=900 px with scale 1.5 gives (900 - 855) / 1.5 = 30.
                var top = Math.Max((screenPos.Y - (570 + bottomOffset) * dpiScale) / dpiScale, 0);
                var left = screenPos.X/dpiScale;

                // Initialize position of Configure window relative to the Configure button
                _wpfSearchConfigWindow = new WpfSearchConfigWindow(new FSA_VCDSearchFilterEditControl(new FSAFilterConfiguration()), top, left);
                _wpfSearchConfigWindow.Closed += OnSearchConfigWindowClosed;
                _wpfSearchConfigWindow.Init(base.FilterValue, base.SearchScope);

                // A stored position, when present, overrides the button-relative placement
                // computed above.
                _windowPos.Init();

                // Placement of the window the first time it is opened
                if (!_windowPos.IsInit)
                {
                    _wpfSearchConfigWindow.Top = top;
                    _wpfSearchConfigWindow.Left = left;
                }
                else
                {
                    _wpfSearchConfigWindow.Top = _windowPos.Top;
                    _wpfSearchConfigWindow.Left = _windowPos.Left;
                }

                // Topmost keeps the window above the client's main window.
                _wpfSearchConfigWindow.Topmost = true;
                _wpfSearchConfigWindow.Show();

                // Skip the realod if the config window opens
                _bReloadSearch.Visibility = Visibility.Collapsed;
            }
            else
            {
                // Close the existing Configure window
                _wpfSearchConfigWindow.EditControlCloseEvent();
            }
        }

        /// <summary>
        /// Handles pressing the Status Info button
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Event parameters</param>
        public void OnStatusInfo(object sender, RoutedEventArgs e)
        {
            // Check if there is already a progress window
            if (_wpfProgressgWindow == null)
            {
                _statusPopup = new StatusPopup();
                _statusPopup.CancelRequest += OnCancelRequest;
                _wpfProgressgWindow = new WpfProgressWindow(_statusPopup);
                _wpfProgressgWindow.Init(((FilterValue_IVA)FilterValue).StatusContainer.ProgressLookup);
                _wpfProgressgWindow.Closed += OnProgressWindowClosed;

                // Find out DPI scale, if DPI has been changed - DPI scale != 1
                var presentationSource = PresentationSource.FromVisual(this);
                var dpiScale = presentationSource.CompositionTarget.TransformToDevice.M11;

                var statusButtonPos = _bStatusInfo.PointToScreen(new Point(0, 0));
                _wpfProgressgWindow.Top = Math.Max((statusButtonPos.Y + _bStatusInfo.Height) / dpiScale, 0);
                _wpfProgressgWindow.Left = statusButtonPos.X / dpiScale;

                _wpfProgressgWindow.Topmost = true;
                _wpfProgressgWindow.Show();
            }
            else
            {
                // Unsubscribes before closing so cancel requests from the closing popup no longer
                // reach the filter.
                _statusPopup.CancelRequest -= OnCancelRequest;
                // Close the existing progress window
                _wpfProgressgWindow.EditControlCloseEvent();
            }
        }

        /// <summary>
        /// A transaction id of 0 comes from "Cancel all" in StatusPopup.
        /// </summary>
        private void OnCancelRequest(ulong transactionId)
        {
            ((FilterValue_IVA)FilterValue).CancelSearchRequested(transactionId);
        }

        /// <summary>
        /// Handles closing the configure window
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Event parameters</param>
        void OnSearchConfigWindowClosed(object sender, EventArgs e)
        {
            // The final position is saved on every close, so the next open appears where the user
            // left it.
            _windowPos.Top = _wpfSearchConfigWindow.Top;
            _windowPos.Left = _wpfSearchConfigWindow.Left;
            _windowPos.IsInit = true;
            _windowPos.Close();

            // Clearing the field is what lets the next Configure click open a new window instead
            // of closing this one.
            _wpfSearchConfigWindow.Closed -= OnSearchConfigWindowClosed;
            _wpfSearchConfigWindow = null;

            var f = FilterValue as FilterValue_IVA;
            // Was the search modified or a search performed?
            if (f.Value == true)
            {
                _bReloadSearch.Visibility = Visibility.Collapsed;
            }

            _bConfigure.Content = f.DisplayValue;
        }

        /// <summary>
        /// Handles closing the progress window
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Event parameters</param>
        void OnProgressWindowClosed(object sender, EventArgs e)
        {
            // Detaches a handler that was never attached to this window, so OnProgressWindowClosed
            // stays subscribed.
            _wpfProgressgWindow.Closed -= OnSearchConfigWindowClosed;
            // Clearing the field lets the next Info click open a new window.
            _wpfProgressgWindow = null;
        }

        /// <summary>
        /// Instructs the filter value to start a new search using the parameters configured in the search filter pane
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnReloadSearch(object sender, RoutedEventArgs e)
        {
            var f = FilterValue as FilterValue_IVA;
            f.Value = true;
        }

        void OnFilterUpdate()
        {
            var f = FilterValue as FilterValue_IVA;
            // A scope change stops the running search and offers Reload; the flag is reset so the
            // same change is acted on once.
            if (f.ScopeChanged)
            {
                f.ScopeChanged = false;
                f.Value = false;
                _bReloadSearch.Visibility = Visibility.Visible;
            }
            _bConfigure.Content = f.DisplayValue;
        }
    }
}
