using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using FSS;

namespace RenviLor.SearchAgent
{
    /// <summary>
    /// A camera of the filter with its configuration search and its IVA search.
    /// </summary>
    public class SearchTupleContainer
    {
        public SearchTupleContainer(SearchHandlerConfig configSearch, SearchHandlerIVA ivaSearch, bool isEnabled, string metaItem)
        {
            ConfigSearch = configSearch;
            IvaSearch = ivaSearch;
            IsEnabled = isEnabled;
            MetaItem = metaItem;
        }

        public SearchHandlerConfig ConfigSearch { get; }
        public SearchHandlerIVA IvaSearch { get; }
        public bool IsEnabled { get; }
        public bool IsActive { get; set; }

        /// <summary>The camera's metadata item, serialized; empty when it has none.</summary>
        public string MetaItem { get; }
    }

    /// <summary>
    /// The configuration of a camera as read from its recorded metadata, with a thumbnail of its recording.
    /// </summary>
    public class SearchHandlerConfig
    {
        public SearchHandlerConfig(CancellationToken cancellationToken)
        {
        }

        public Bitmap Thumbnail { get; set; }
        public byte[] ActualSearchResult { get; private set; }

        public void InitializeResult(byte[] result)
        {
            ActualSearchResult = result;
        }
    }

    /// <summary>
    /// The IVA search of one camera: its range, configuration and rules, and the notifications of its search.
    /// </summary>
    public class SearchHandlerIVA
    {
        public SearchHandlerIVA(CancellationToken cancellationToken)
        {
            CancellationToken = cancellationToken;
        }

        public class ConfigContainer
        {
            public int Type { get; set; }
            public string RuleName { get; set; }
            public string TypeName { get; set; }
        }

        public CancellationToken CancellationToken { get; }
        public bool InSearchQueue { get; set; }
        public DateTime StartTime { get; set; } = DateTime.MinValue;
        public DateTime StopTime { get; set; } = DateTime.MaxValue;
        public byte[] SearchConfig { get; set; } = new byte[0];
        public ulong transactionID { get; set; }

        /// <summary>The rules of the configuration by their 0-based index.</summary>
        public Dictionary<byte, ConfigContainer> Ruleset { get; } = new Dictionary<byte, ConfigContainer>();
        public List<IResult> ActualSearchResult { get; } = new List<IResult>();
        public List<SearchStatusNotification> ActualStatusNotifications { get; } = new List<SearchStatusNotification>();

        public event Action<SearchStatusNotification> SearchHandlerStatusNotification;
        public event Action<SearchResultNotification> SearchHandlerResultNotification;
        public event Action<SearchFinishedNotification> SearchHandlerFinishedNotification;

        /// <summary>
        /// Keeps a notification of this camera's search and hands it to the matching event.
        /// </summary>
        public void OnNotification(INotification notification)
        {
            if (notification is SearchStatusNotification status)
            {
                lock (ActualStatusNotifications)
                    ActualStatusNotifications.Add(status);
                SearchHandlerStatusNotification?.Invoke(status);
            }
            else if (notification is SearchResultNotification result)
            {
                lock (ActualSearchResult)
                    ActualSearchResult.AddRange(result.results);
                SearchHandlerResultNotification?.Invoke(result);
            }
            else if (notification is SearchFinishedNotification finished)
            {
                SearchHandlerFinishedNotification?.Invoke(finished);
            }
        }
    }
}
