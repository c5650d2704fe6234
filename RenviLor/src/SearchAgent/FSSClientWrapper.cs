using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FSS;

namespace RenviLor.SearchAgent
{
    /// <summary>
    /// Joins the forensic search server's client to the search definition: starts a camera's IVA search, hands
    /// its notifications to the camera's search handler, and cancels searches. It connects at the first search,
    /// and again after a failure, since the server may still be starting when the wrapper is made.
    /// </summary>
    public class FSSClientWrapper
    {
        private readonly Uri _fssUri;
        private readonly string _proxy;
        private readonly Dictionary<ulong, Search> _searches = new Dictionary<ulong, Search>();
        private FSAPI _fssApi;

        /// <summary>Message and prefix of an error a search reports while it runs.</summary>
        public event Action<string, string> RaiseError;

        /// <summary>Why the last search could not start; empty when it started.</summary>
        public string ErrorMessage { get; private set; } = "";

        /// <param name="fssHost">host:port of the forensic search server</param>
        /// <param name="proxy">ip:port of the RTSP proxy the server reads recordings through</param>
        /// <param name="secure">true for a TLS connection (wss)</param>
        public FSSClientWrapper(string fssHost, string proxy, bool secure)
        {
            _fssUri = new Uri((secure ? "wss://" : "ws://") + fssHost + "/");
            _proxy = proxy;
        }

        /// <summary>
        /// Starts the IVA search of one camera's metadata recording from start to stop; false with ErrorMessage set
        /// when it cannot start. The handler gets the transaction id and every notification of the search.
        /// </summary>
        public bool SearchAsync(string ip, string protocol, int port, string user, string pw, string identifier, string uri,
            string metadataItem, DateTime start, DateTime stop, SearchHandlerIVA handler, byte[] config)
        {
            ErrorMessage = "";
            var recordingUrl = new Uri(protocol + Uri.EscapeDataString(user) + ":" + Uri.EscapeDataString(pw) + "@" + ip + ":" + port + "/" + uri +
                "?proxy=" + Uri.EscapeDataString(_proxy) + "&id=" + Uri.EscapeDataString(identifier) + "&item=" + Uri.EscapeDataString(metadataItem));
            try
            {
                if (_fssApi == null)
                    _fssApi = new FSAPI(_fssUri);
                Search search = _fssApi.StartIVASearch(recordingUrl, start.ToUniversalTime(), stop.ToUniversalTime(), config, handler.CancellationToken,
                    notification => OnNotification(notification, handler)).Result;
                handler.transactionID = search.m_transactionID;
                lock (_searches)
                {
                    if (!search.m_finished)
                        _searches[search.m_transactionID] = search;
                }
                return true;
            }
            catch (Exception e)
            {
                ErrorMessage = "Forensic search server at " + _fssUri + " failed: " + (e.InnerException ?? e).Message;
                _fssApi = null;
                return false;
            }
        }

        private void OnNotification(INotification notification, SearchHandlerIVA handler)
        {
            // The first notifications of a search may come before StartIVASearch has returned its id.
            handler.transactionID = (notification as SearchStatusNotification)?.transactionID ?? (notification as SearchResultNotification)?.transactionID
                ?? ((SearchFinishedNotification)notification).transactionID;
            if (notification is SearchFinishedNotification finished)
            {
                lock (_searches)
                    _searches.Remove(finished.transactionID);
                // Raised away from the client's receive loop: a handler that cancels waits for the server's reply.
                if (finished.error != null)
                    Task.Run(() => RaiseError?.Invoke(finished.error.message + " (" + finished.error.code + ")", "Search error:"));
            }
            handler.OnNotification(notification);
        }

        /// <summary>
        /// Cancels the search with the transaction id, or every search for 0.
        /// </summary>
        public void CancelSearch(ulong transactionId)
        {
            List<Search> searches;
            lock (_searches)
                searches = _searches.Values.Where(s => transactionId == 0 || s.m_transactionID == transactionId).ToList();
            foreach (Search search in searches)
            {
                try
                {
                    search.Cancel();
                }
                catch (Exception)
                {
                    // It finished meanwhile.
                }
            }
        }

        public void Destroy()
        {
            try
            {
                _fssApi?.Disconnect();
            }
            catch (Exception)
            {
                // The connection is gone already.
            }
            _fssApi = null;
        }
    }
}
