using System.Windows.Controls;
using RenviLor.SearchAgent;
using VideoOS.Platform;
using VideoOS.Platform.Search;

namespace RenviLor.SearchUserControl
{
    /// <summary>
    /// Interaction logic for FSA_StatusFilterEditControl.xaml
    /// </summary>
    public partial class FSA_StatusFilterEditControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FSA_StatusFilterEditControl"/> class.
        /// </summary>
        /// <param name="filterconfig">Description of filter</param>
        public FSA_StatusFilterEditControl(StatusFilterConfiguration filterconfig)
        {
            InitializeComponent();
        }

        /// <summary>
        /// Initialize control
        /// </summary>
        public override void Init()
        {
            base.Init();

            // Status updates are subscribed only when the filter value is a FilterValue_Status;
            // otherwise the label stays empty.
            var statusValue = FilterValue as FilterValue_Status;

            if (statusValue != null)
            {
                statusValue.StatusChanged += OnStatusChanged;
            }
        }

        private void OnStatusChanged(string status)
        {
            // StatusChanged may be raised off the UI thread, and the label must be set on the UI
            // thread.
            ClientControl.Instance.CallOnUiThread(() =>
            {
                lock (_statusLabel)
                {
                    _statusLabel.Content = status;
                }
            });
        }
    }
}
