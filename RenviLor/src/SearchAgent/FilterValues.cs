using System;
using System.Collections.Generic;
using VideoOS.Platform;
using VideoOS.Platform.Search;

namespace RenviLor.SearchAgent
{
    /// <summary>
    /// The value of the forensic search filter: the cameras with their searches, the configuration and the status.
    /// </summary>
    public class FilterValue_IVA : FilterValue
    {
        public enum ERulesetScope { PerCamera, AllCameras }

        private bool _value;

        /// <summary>
        /// True when a search with the configured setup is wanted; a change tells the host that the criteria changed.
        /// </summary>
        public bool Value
        {
            get { return _value; }
            set
            {
                if (_value == value)
                    return;
                _value = value;
                OnChanged();
            }
        }

        public Dictionary<Item, SearchTupleContainer> AvailableCameras { get; } = new Dictionary<Item, SearchTupleContainer>();
        public StatusContainer.StatusContainer StatusContainer { get; set; } = new StatusContainer.StatusContainer();
        public byte[] SingleConfig { get; set; }
        public bool? UseSingleConfig { get; set; } = false;
        public string Status { get; set; } = "";
        public bool ServicesRunning { get; set; }
        public bool IsDisabled { get; set; }
        public string DisplayValue { get; private set; } = "Configure";
        public bool ScopeChanged { get; set; }
        public ERulesetScope RuleSetScope { get; set; }

        public event Action Updated;
        public event Action StopEvent;
        public event Action<ulong> CancelSearchRequest;

        public void UpdateFilter(string displayValue)
        {
            DisplayValue = displayValue;
            Updated?.Invoke();
        }

        public void FireStopRequest()
        {
            StopEvent?.Invoke();
        }

        /// <summary>
        /// Asks to cancel the search with the transaction id; 0 cancels all.
        /// </summary>
        public void CancelSearchRequested(ulong transactionId)
        {
            CancelSearchRequest?.Invoke(transactionId);
        }
    }

    public class FilterValue_Status : FilterValue
    {
        public event Action<string> StatusChanged;

        protected void OnStatusChanged(string status)
        {
            StatusChanged?.Invoke(status);
        }
    }

    /// <summary>
    /// The value of the rule filter: the rules a search found, reported through the status.
    /// </summary>
    public class FilterValue_Rule : FilterValue_Status
    {
        public List<string> AvailableRules { get; } = new List<string>();

        public void ClearRuleFilter()
        {
            AvailableRules.Clear();
        }

        public void FireAvailableRules()
        {
            OnStatusChanged(string.Join(", ", AvailableRules));
        }
    }
}
