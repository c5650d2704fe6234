using System.Windows.Controls;
using System.Windows.Threading;
using VideoOS.Platform;
using VideoOS.Platform.Search;

using RenviLor.SearchAgent;

namespace RenviLor.SearchUserControl
{
    public partial class FSA_StatusFilterEditControl : SearchFilterEditControl
    {
        public FSA_StatusFilterEditControl(StatusFilterConfiguration filterconfig)
        {
            InitializeComponent();
        }

        public override void Init()
        {
            base.Init();

            FilterValue_Status _filterValue = FilterValue as FilterValue_Status;
            if (_filterValue != null)
            {
                _filterValue.StatusChanged += OnStatusChanged;
            }
        }

        /// <summary>
        /// Status events may come from any thread, so the label is only updated on the UI thread.
        /// </summary>
        private void OnStatusChanged(string status)
        {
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
