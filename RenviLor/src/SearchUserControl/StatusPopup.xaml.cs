/*
 * Shows the progress containers from a keyed lookup in a WPF list box and turns button clicks into
 * cancel and close requests. Init fills the list once, so it has to run before the popup is shown.
 * An empty lookup hides the list, disables cancel-all and shows a hint.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using RenviLor.SearchAgent;
using RenviLor.SearchAgent.StatusContainer;

namespace RenviLor.SearchUserControl
{
    /// <summary>
    /// Interaction logic for StatusPopup.xaml
    /// </summary>
    public partial class StatusPopup : UserControl
    {
        Dictionary<string, ProgressContainer> _progressLookup;

        public StatusPopup()
        {
            InitializeComponent();
        }

        public void Init(Dictionary<string, ProgressContainer> progressLookup)
        {
            _progressLookup = progressLookup;

            foreach (var container in _progressLookup.Values)
            {
                _lbProgress.Items.Add(container);
            }

            if (_lbProgress.Items.Count == 0)
            {
                _lbProgress.Visibility = Visibility.Collapsed;
                _cancelAllButton.IsEnabled = false;
                _lblHeader.Content = "Configure a search to enable this Info window.";
            }
        }

        public event Action<ulong> CancelRequest;

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            if (button == null)
                return;
            if (button.Name == "_cancelAllButton")
            {
                // Zero is the id sent by the cancel-all button.
                CancelRequest?.Invoke(0);
            }
            else
            {
                // The id comes from the clicked button's tooltip, which must convert to an
                // unsigned integer.
                CancelRequest?.Invoke(Convert.ToUInt64(button.ToolTip));
            }
            // Every cancel click also asks the host to close the popup.
            CloseEvent?.BeginInvoke(null, null);
        }

        /// <summary>
        /// Closing event
        /// </summary>
        public event Action CloseEvent;

        #region Event Handlers
        private void OnExitButtonClick(object sender, RoutedEventArgs e)
        {
            // Only marks the click handled when the exit button itself raised it.
            if (e.Source.Equals(sender))
                e.Handled = true;
            else
                e.Handled = false;
            CloseEvent?.BeginInvoke(null, null);
        }
        #endregion
    }
}
