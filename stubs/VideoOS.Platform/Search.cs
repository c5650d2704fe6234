// Stand-in for the host SDK's search framework (VideoOS.Platform.Search), which cannot be had here.
// The host's part creates a search definition through an agent, adds filters, changes the scope and runs searches;
// the definition reports results and errors through the two events. No WPF type appears in these signatures.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using VideoOS.Platform.Search.Errors;

namespace VideoOS.Platform.Search
{
    public abstract class SearchAgentPlugin
    {
        public abstract IEnumerable<SearchFilter> SearchFilters { get; }
        public abstract SearchDefinition CreateSearchDefinition(SearchScope searchScope);
    }

    public abstract class SearchUserControlsPlugin
    {
        /// <summary>A SearchFilterEditControl for the configuration, or null when it is not this plug-in's.</summary>
        public abstract object GenerateSearchFilterEditControl(SearchFilterConfiguration configuration);

        /// <summary>A SearchResultUserControl for the result, or null when it is not this plug-in's.</summary>
        public abstract object GenerateSearchResultUserControl(SearchResultData searchResultData);
    }

    public abstract class SearchFilterConfiguration
    {
    }

    public abstract class SearchFilter
    {
        public abstract string Name { get; }
        public abstract SearchFilterConfiguration GetFilterConfiguration();
        public abstract FilterValue CreateValue();
    }

    public abstract class FilterValue
    {
        /// <summary>Tells the host that the value changed; the search criteria then raise FilterUpdated.</summary>
        internal event Action<FilterValue> Changed;

        protected void OnChanged()
        {
            Changed?.Invoke(this);
        }
    }

    public enum SearchCriteriaChangeType { FilterAdded, FilterRemoved, FilterUpdated, ScopeChanged }

    public class SearchCriteriaChangedEventArgs : EventArgs
    {
        public SearchCriteriaChangedEventArgs(SearchCriteriaChangeType changeType, SearchFilter searchFilter)
        {
            ChangeType = changeType;
            SearchFilter = searchFilter;
        }

        public SearchCriteriaChangeType ChangeType { get; }
        public SearchFilter SearchFilter { get; }
    }

    public class SearchCriteria
    {
        private readonly List<KeyValuePair<SearchFilter, FilterValue>> _values = new List<KeyValuePair<SearchFilter, FilterValue>>();

        public event EventHandler<SearchCriteriaChangedEventArgs> Changed;

        public IEnumerable<FilterValue> GetFilterValues(SearchFilter filter)
        {
            lock (_values)
                return _values.Where(v => v.Key == filter).Select(v => v.Value).ToList();
        }

        /// <summary>Host side: the user adds a filter; its new value is returned.</summary>
        public FilterValue AddFilter(SearchFilter filter)
        {
            FilterValue value = filter.CreateValue();
            lock (_values)
                _values.Add(new KeyValuePair<SearchFilter, FilterValue>(filter, value));
            value.Changed += v => Raise(SearchCriteriaChangeType.FilterUpdated, filter);
            Raise(SearchCriteriaChangeType.FilterAdded, filter);
            return value;
        }

        /// <summary>Host side: the user removes a filter.</summary>
        public void RemoveFilter(SearchFilter filter)
        {
            lock (_values)
                _values.RemoveAll(v => v.Key == filter);
            Raise(SearchCriteriaChangeType.FilterRemoved, filter);
        }

        internal void Raise(SearchCriteriaChangeType changeType, SearchFilter filter)
        {
            Changed?.Invoke(this, new SearchCriteriaChangedEventArgs(changeType, filter));
        }
    }

    public class SearchScope
    {
        public SearchScope(DateTime from, DateTime to, IEnumerable<Item> items)
        {
            From = from;
            To = to;
            Items = items.ToList();
        }

        public DateTime From { get; }
        public DateTime To { get; }

        /// <summary>A List&lt;Item&gt;.</summary>
        public IEnumerable<Item> Items { get; }
    }

    public class SearchResultData
    {
        public SearchResultData(Guid id)
        {
            Id = id;
        }

        public Guid Id { get; }
        public string Title { get; set; }
        public Item Item { get; set; }
        public DateTime BeginTime { get; set; }
        public DateTime EndTime { get; set; }
        public DateTime TriggerTime { get; set; }
    }

    public abstract class SearchDefinition
    {
        protected SearchDefinition(SearchScope searchScope)
        {
            SearchScope = searchScope;
        }

        public SearchScope SearchScope { get; private set; }
        public SearchCriteria SearchCriteria { get; } = new SearchCriteria();

        /// <summary>Host side: results of a search session.</summary>
        public event Action<Guid, IEnumerable<SearchResultData>> SearchResultsReady;

        /// <summary>Host side: errors of a search session.</summary>
        public event Action<Guid, SearchError> ErrorOccurred;

        public virtual void Init() { }
        public virtual void Close() { }

        /// <summary>Runs one search session over the scope and returns when it is done.</summary>
        protected abstract void Search(Guid sessionId, DateTime from, DateTime to, IEnumerable<Item> items, CancellationToken cancellationToken);

        /// <summary>Host side: the user starts a search.</summary>
        public void RunSearch(Guid sessionId, CancellationToken cancellationToken)
        {
            Search(sessionId, SearchScope.From, SearchScope.To, SearchScope.Items, cancellationToken);
        }

        /// <summary>Host side: the user changes the time range or the cameras.</summary>
        public void ChangeScope(SearchScope searchScope)
        {
            SearchScope = searchScope;
            SearchCriteria.Raise(SearchCriteriaChangeType.ScopeChanged, null);
        }

        protected void FireErrorOccurredEvent(Guid sessionId, SearchError error)
        {
            ErrorOccurred?.Invoke(sessionId, error);
        }

        protected void FireSearchResultsReadyEvent(Guid sessionId, IEnumerable<SearchResultData> results)
        {
            SearchResultsReady?.Invoke(sessionId, results);
        }
    }
}

namespace VideoOS.Platform.Search.Errors
{
    public abstract class SearchError
    {
        protected SearchError(string message)
        {
            Message = message;
        }

        public string Message { get; }

        public override string ToString()
        {
            return GetType().Name + ": " + Message;
        }
    }

    public class CustomSearchError : SearchError
    {
        public CustomSearchError(string message) : base(message) { }
    }

    public class ServerNotAvailableSearchError : SearchError
    {
        public ServerNotAvailableSearchError(string server) : base("Server not available: " + server) { }
    }

    public class InvalidFilterSearchError : SearchError
    {
        public InvalidFilterSearchError(string filterName, string reason) : base("Invalid filter " + filterName + ": " + reason) { }
    }
}
