using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using RenviLor.SearchAgent;
using RenviLor.SearchAgent.StatusContainer;

namespace RenviLor.SearchUserControl
{
    /// <summary>
    /// Interaction logic for WpfProgressWindow.xaml
    /// </summary>
    public partial class WpfProgressWindow
    {
        private StatusPopup _statusPopup;

        public WpfProgressWindow(StatusPopup child)
        {
            // Workaround for not using the standard VideoOS.Platform.Client.WpfWindow used by other plugins
            // as a client window; the background is taken from the client theme instead.
            Background = new SolidColorBrush(Color.FromArgb(
                VideoOS.Platform.ClientControl.Instance.Theme.BackgroundColor.A,
                VideoOS.Platform.ClientControl.Instance.Theme.BackgroundColor.R,
                VideoOS.Platform.ClientControl.Instance.Theme.BackgroundColor.G,
                VideoOS.Platform.ClientControl.Instance.Theme.BackgroundColor.B));

            // Called to load the InitializeComponent here:
            InitializeComponent();

            _statusPopup = child;
            // The popup's close request closes this window; the subscription is removed again in
            // EditControlCloseEvent, or when the window closes.
            _statusPopup.CloseEvent += EditControlCloseEvent;

            _mainPanel.Children.Add(_statusPopup);
        }

        /// <summary>
        /// Event handler for the main common filter panel closing event
        /// </summary>
        public void EditControlCloseEvent()
        {
            _statusPopup.CloseEvent -= EditControlCloseEvent;
            // Closing is queued on the dispatcher because this can be called from a non-UI thread
            // via the popup's BeginInvoke.
            Application.Current
                .Dispatcher.BeginInvoke((Action)Close);
        }

        public void Init(Dictionary<string, ProgressContainer> progressLookup)
        {
            _statusPopup.Init(progressLookup);
        }

        /// <summary>
        /// Closing event handler.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            // A window closed directly no longer follows the popup's close request.
            _statusPopup.CloseEvent -= EditControlCloseEvent;
            _statusPopup = null;

        }

        #region Event Handlers

        private void Window_LostFocus(object sender, RoutedEventArgs e)
        {
        }

        #endregion
    }
}
