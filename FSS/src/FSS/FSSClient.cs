/*
 * Searches recorded video through a JSON-RPC server. FSAPI starts IVA or config searches with a
 * Search.Create request and keeps each returned transaction ID in m_jobs together with a Search
 * object. It turns incoming Search.Result, Search.Status and Search.Finished notifications into
 * typed notification objects and passes them to that search's callback. Those handlers run on the
 * RPC client's receive loop, so Search.Cancel does not wait for a reply when it is called from
 * inside a callback. A Finished notification marks the Search finished and removes it from m_jobs.
 * Notifications that arrive before the Search.Create reply are parked in m_early and replayed once
 * StartSearch has registered the job.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Globalization;

namespace FSS
{
    //Interface to a search object.
    //This corresponds to one search request.
    public class Search
    {
        private FSAPI m_manager;
        /// <summary>
        /// Set only by Notify, after the callback has received a SearchFinishedNotification.
        /// Disconnect reads it to ignore a failed cancel for a search that had already finished.
        /// </summary>
        public bool m_finished { get; internal set; } = false;
        /// <summary>
        /// The ID taken from the Search.Create reply. It is also the key of this search in
        /// FSAPI.m_jobs.
        /// </summary>
        public ulong m_transactionID { get; private set; }
        /// <summary>
        /// Stays null until RegisterNotificationCallback is called. While it is null, Notify only
        /// updates m_finished.
        /// </summary>
        private Action<INotification> m_cbNotifications;
        /// <summary>
        /// The flag is per thread and static, so while any search's callback is running on a
        /// thread, a Cancel on any Search from that same thread skips the wait.
        /// </summary>
        [ThreadStatic] private static bool t_notifying;

        private Search()
        {
        }
        /// <summary>
        /// Built by FSAPI.StartSearch once the server has returned a transaction ID.
        /// </summary>
        public Search(FSAPI manager, ulong transactionID)
        {
            m_manager = manager;
            m_transactionID = transactionID;
            m_finished = false;
        }

        //search cancel
        public void Cancel()
        {
            // Blocks until the server answers Search.Cancel, except inside a notification callback:
            // that runs on the receive loop, which must deliver the reply. Throws if the transaction
            // was already removed from the client's job table, for example after a finished
            // notification.
            Task cancel = m_manager.Cancel(m_transactionID);
            if (!t_notifying)
                cancel.Wait();
        }

        /// <summary>
        /// Each call replaces the previous callback. Through StartSearch, a null callback makes
        /// this throw after the server has answered Search.Create, before the job is added to
        /// m_jobs.
        /// </summary>
        public void RegisterNotificationCallback(Action<INotification> callback)
        {
            if (callback == null)
            {
                throw new ArgumentNullException("callback", "null callback for Search Notifications");
            }

            m_cbNotifications = callback;
        }

        /// <summary>
        /// Called by the FSAPI handlers on the receive-loop thread. The flag is cleared in finally,
        /// so an exception from the callback does not leave it set; that exception goes on to the
        /// handler, which logs and rethrows it.
        /// </summary>
        public void Notify(INotification notification)
        {
            if (m_cbNotifications != null)
            {
                t_notifying = true;
                try
                {
                    m_cbNotifications(notification);
                }
                finally
                {
                    t_notifying = false;
                }
            }
            // The type is compared exactly, and the check comes after the callback. Inside the
            // callback for a finished notification, m_finished is therefore still false.
            if (notification.GetType() == typeof(SearchFinishedNotification))
            {
                m_finished = true;
            }
        }
    }
     








    /// <summary>
    /// One element of a Search.Result whose JSON has an ivaResult object. The times come straight
    /// from the JSON through ToObject&lt;DateTime&gt;.
    /// </summary>
    public class IVAResult : IResult
    {
        public DateTime startTime;
        public DateTime endTime;
        public uint ruleId;
        public string ruleName;

        public IVAResult(DateTime startTime, DateTime endTime, uint ruleId, string ruleName)
        {            
            this.startTime = startTime;
            this.endTime = endTime;
            this.ruleId = ruleId;
            this.ruleName = ruleName;
        }        
    }

    /// <summary>
    /// One element carrying a configResult. searchConfig holds the bytes decoded from base64; they
    /// can be passed to StartIVASearch, which encodes them to base64 again.
    /// </summary>
    public class ConfigResult : IResult
    {
        public DateTime startTime;
        public DateTime endTime;
        public byte[] searchConfig;

        public ConfigResult(DateTime startTime, DateTime endTime, byte[] searchConfig)
        {
            this.startTime = startTime;
            this.endTime = endTime;
            this.searchConfig = searchConfig;
            
        }
    }



    /// <summary>
    /// One per Search.Result message. The results keep the order of the server's array and may mix
    /// IVAResult and ConfigResult entries.
    /// </summary>
    public class SearchResultNotification : INotification
    {
        public ulong transactionID;
        public List<IResult> results;

        public SearchResultNotification(ulong transactionID)
        {
            this.transactionID = transactionID;
            this.results = new List<IResult>();
        }
    }

    public class SearchStatusNotification : INotification
    {
        public ulong transactionID;
        public double progress; // from 0 to 100
        public DateTime position; // timestamp

        public SearchStatusNotification(ulong transactionID, double progress, DateTime position)
        {
            this.transactionID = transactionID;
            this.progress = progress;
            this.position = position;
        }
    }

    public class SearchFinishedNotification : INotification
    {
        public ulong transactionID;
        /// <summary>
        /// Stays null unless the Finished message had an error object.
        /// </summary>
        public errorObj error;

        public SearchFinishedNotification(ulong transactionID)
        {
            this.transactionID = transactionID;
        }

        /// <summary>
        /// Used when the server reported an error; both code and message are required by
        /// OnFinishedNotification.
        /// </summary>
        public SearchFinishedNotification(ulong transactionID, int code, string message)
        {
            this.transactionID = transactionID;
            error = new errorObj
            {
                code = code,
                message = message
            };
        }
        public class errorObj
        {
            public int code;
            public string message;
        }
    }














    /// <summary>
    /// One connection per instance. m_jobs maps server transaction IDs to live searches; entries
    /// are added on Search.Create and removed on Search.Finished, from several threads.
    /// </summary>
    public class FSAPI
    {
        /// <summary>
        /// The Z is a literal and ToString does no time-zone conversion, so the DateTime's clock
        /// value is written as given, to the millisecond, whatever its Kind.
        /// </summary>
        private const string FORMAT_DATETIME_FOR_VCSTIME = "yyyy-MM-ddTHH:mm:ss.fffZ";
        private readonly JsonRpc.Client m_client;
        /// <summary>
        /// A ConcurrentDictionary used through IDictionary. Add throws on a duplicate key.
        /// </summary>
        private readonly IDictionary<ulong, Search> m_jobs;
        // Notifications for a transaction not in m_jobs while a Search.Create is under way: the
        // server may send them before StartSearch has taken the reply. Handled once it adds the job.
        private readonly Dictionary<ulong, List<Action>> m_early = new Dictionary<ulong, List<Action>>();
        /// <summary>
        /// Number of StartSearch calls still waiting for their Search.Create reply; it is read and
        /// changed only under the m_early lock. While it is non-zero, notifications for IDs not yet
        /// in m_jobs are parked instead of rejected.
        /// </summary>
        private int m_creating;

        public FSAPI(Uri fssHost)
        {
            // The constructor blocks until the socket is connected, and callbacks are registered
            // only after that, so a notification arriving in between finds no handler and is
            // logged as an unknown method.
            // No credentials are built in: the connection takes those of the process.
            m_client = JsonRpc.Client.Create(fssHost, null);
            m_client.ConnectAsync().Wait();
            m_client.RegisterNotificationCallback("Search.Result", OnResultNotification);
            m_client.RegisterNotificationCallback("Search.Status", OnStatusNotification);
            m_client.RegisterNotificationCallback("Search.Finished", OnFinishedNotification);
            m_jobs = new ConcurrentDictionary<ulong, Search>();
        }

        public void Disconnect()
        {
            // Cancel waits for each server reply; a Finished notification may make Done remove an
            // entry meanwhile, so the jobs are enumerated from a snapshot, and a search that
            // finished before the server got its cancel is passed over.
            try
            {
                foreach (Search job in m_jobs.Values.ToList())
                {
                    try
                    {
                        job.Cancel();
                    }
                    catch (AggregateException) when (job.m_finished)
                    {
                    }
                }
            }
            finally
            {
                // Dispose cancels the receive token, which ends the client's receive loop.
                m_client.Dispose();
            }
        }

        /// <summary>
        /// The whole batch is parsed before anything is delivered, so one malformed element drops
        /// the entire notification. Every exception is logged and rethrown; the receive loop
        /// catches and logs it again and then reads the next message.
        /// </summary>
        private void OnResultNotification(JToken parameters)
        {
            Console.WriteLine($"Result notification {parameters}.");
            try
            {
                JToken jsonTransId;
                if (!parameters.ToObject<JObject>().TryGetValue("transactionID", out jsonTransId))
                {
                    throw new MissingDataException("Result notification without transaction Id");
                }
                var transactionID = jsonTransId.ToObject<ulong>();
                // If the notification is parked, the closure reruns this whole handler with the
                // same parameters once StartSearch adds the job.
                if (KeptForStartSearch(transactionID, () => OnResultNotification(parameters)))
                {
                    return;
                }
                if (!m_jobs.ContainsKey(transactionID))
                {
                    throw new UnknownTidException($"Result received for unknown transactionID {transactionID}, ignoring result");                    
                }
                JToken jsonResults;
                if (!parameters.ToObject<JObject>().TryGetValue("results", out jsonResults))
                {
                    throw new MissingDataException($"Result notification without result");                    
                }
                var results = new SearchResultNotification(transactionID);
                // Each element must carry exactly one of ivaResult or configResult. Having neither
                // or both throws and drops the batch.
                foreach (var jsonResult in jsonResults.ToObject<JArray>())
                {
                    JToken result;
                    var isIvaResult = jsonResult.ToObject<JObject>().TryGetValue("ivaResult", out result);
                    JToken jsonCfgResult;
                    var isConfigResult = jsonResult.ToObject<JObject>().TryGetValue("configResult", out jsonCfgResult);
                    if (!isIvaResult && !isConfigResult)
                    {
                        throw new MissingDataException($"Result {jsonResult} does not have either ivaResult or configResult.");                        
                    }
                    if (isIvaResult && isConfigResult)
                    {
                        throw new InvalidResultException($"Result {jsonResult} has both ivaResult and configResult.");
                    }
                    if (isIvaResult)
                    {

                        JToken jsonStartTime;
                        if (!result.ToObject<JObject>().TryGetValue("startTime", out jsonStartTime))
                        {
                            throw new MissingDataException("Result without startTime");
                        }
                        DateTime startTime = jsonStartTime.ToObject<DateTime>();

                        JToken jsonEndTime;
                        if (!result.ToObject<JObject>().TryGetValue("endTime", out jsonEndTime))
                        {
                            throw new MissingDataException("Result without endTime");
                        }
                        DateTime endTime = jsonEndTime.ToObject<DateTime>();

                        JToken jsonRuleId;
                        if (!result.ToObject<JObject>().TryGetValue("ruleId", out jsonRuleId))
                        {
                            throw new MissingDataException("IVAResult without ruleId");
                        }
                        var ruleId = jsonRuleId.ToObject<uint>();

                        JToken jsonRuleName;
                        if (!result.ToObject<JObject>().TryGetValue("ruleName", out jsonRuleName))
                        {
                            throw new MissingDataException("IVAResult without ruleName");
                        }
                        string ruleName = jsonRuleName.ToObject<string>();

                        IVAResult retIVAResult = new IVAResult(startTime, endTime, ruleId, ruleName);
                        results.results.Add(retIVAResult);
                    }
                    if (isConfigResult)
                    {

                        JToken jsonStartTime;
                        if (!jsonCfgResult.ToObject<JObject>().TryGetValue("startTime", out jsonStartTime))
                        {
                            throw new MissingDataException("Result without startTime");
                        }
                        DateTime startTime = jsonStartTime.ToObject<DateTime>();

                        JToken jsonEndTime;
                        if (!jsonCfgResult.ToObject<JObject>().TryGetValue("endTime", out jsonEndTime))
                        {
                            throw new MissingDataException("Result without endTime");
                        }
                        DateTime endTime = jsonEndTime.ToObject<DateTime>();

                        JToken jsonConfig;
                        if (!jsonCfgResult.ToObject<JObject>().TryGetValue("searchConfig", out jsonConfig))
                        {
                            throw new MissingDataException("ConfigResult without searchConfig");
                        }
                        // Invalid base64 throws FormatException here, which ends the handler like
                        // any other parse error.
                        byte[] config = Convert.FromBase64String(jsonConfig.ToObject<string>());

                        ConfigResult retCfgResult = new ConfigResult(startTime, endTime, config);
                        results.results.Add(retCfgResult);
                    }
                }
                m_jobs[transactionID].Notify(results);                
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                throw;
            }
        }

        /// <summary>
        /// Parsed the same way as results: transactionID first, then the required progress and
        /// position fields.
        /// </summary>
        private void OnStatusNotification(JToken parameters)
        {
            Console.WriteLine($"Status notification {parameters}.");
            try
            {
                JToken jsonTransId;
                if (!parameters.ToObject<JObject>().TryGetValue("transactionID", out jsonTransId))
                {
                    throw new MissingDataException("Status notification without transaction Id");
                }
                var transactionID = jsonTransId.ToObject<ulong>();
                if (KeptForStartSearch(transactionID, () => OnStatusNotification(parameters)))
                {
                    return;
                }
                if (!m_jobs.ContainsKey(transactionID))
                {
                    throw new UnknownTidException($"Status received for unknown transactionID {transactionID}, ignoring result");
                }
                JToken jsonProgress;
                if (!parameters.ToObject<JObject>().TryGetValue("progress", out jsonProgress))
                {
                    throw new MissingDataException("Status notification without progress value");
                }
                var progress = jsonProgress.ToObject<double>();

                JToken jsonPosition;
                if (!parameters.ToObject<JObject>().TryGetValue("position", out jsonPosition))
                {
                    throw new MissingDataException("Status notification without position time value");
                }
                var position = jsonPosition.ToObject<DateTime>();
                var statusNotification = new SearchStatusNotification(transactionID, progress, position);
                if (m_jobs.ContainsKey(transactionID))
                {
                    m_jobs[transactionID].Notify(statusNotification);
                }

            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                throw;
            }
        }

        /// <summary>
        /// Parses an optional error object, then delivers the notification and removes the job.
        /// </summary>
        private void OnFinishedNotification(JToken parameters)
        {
            Console.WriteLine($"Finished notification {parameters}.");
            try
            {
                JToken jsonTransId;
                if (!parameters.ToObject<JObject>().TryGetValue("transactionID", out jsonTransId))
                {
                    throw new MissingDataException("Status notification without transaction Id");
                }
                var transactionID = jsonTransId.ToObject<ulong>();
                if (KeptForStartSearch(transactionID, () => OnFinishedNotification(parameters)))
                {
                    return;
                }
                if (!m_jobs.ContainsKey(transactionID))
                {
                    throw new UnknownTidException($"Finish received for unknown transactionID {transactionID}, ignoring result");
                }
                SearchFinishedNotification finishedNotification;
                JToken jsonError;
                // The error object is optional, but if it is present it must contain both code and
                // message.
                if (parameters.ToObject<JObject>().TryGetValue("error", out jsonError))
                {
                    var jsonErr = jsonError.ToObject<JObject>();
                    JToken item;
                    if (!jsonErr.TryGetValue("code", out item))
                    {
                        throw new MissingDataException("Finished notification contains error without error code");
                    }
                    int errorCode = item.ToObject<int>();
                    if (!jsonErr.TryGetValue("message", out item))
                    {
                        throw new MissingDataException("Finished notification contains error without error message");
                    }
                    string errorMsg = item.ToObject<string>();

                    finishedNotification = new SearchFinishedNotification(transactionID, errorCode, errorMsg);
                }
                else
                {
                    finishedNotification = new SearchFinishedNotification(transactionID);
                }
                // Notify runs before Done, so the callback runs while the job is still in m_jobs.
                // If the callback throws, Done is skipped and the job stays registered.
                m_jobs[transactionID].Notify(finishedNotification);
                Done(transactionID);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                throw;
            }
        }

        /// <summary>
        /// True when the notification is kept for a search that a Search.Create under way may
        /// still add.
        /// </summary>
        private bool KeptForStartSearch(ulong transactionID, Action handle)
        {
            lock (m_early)
            {
                // A known ID, or no Search.Create in progress, means the caller handles the
                // notification now. Example: with m_creating 1, a Status for ID 7 is parked; if
                // the reply then carries 7, StartSearch replays it; if it carries 8, the list for
                // 7 is cleared when m_creating drops to 0.
                if (m_creating == 0 || m_jobs.ContainsKey(transactionID))
                {
                    return false;
                }
                if (!m_early.ContainsKey(transactionID))
                {
                    m_early[transactionID] = new List<Action>();
                }
                m_early[transactionID].Add(handle);
                return true;
            }
        }

        /// <summary>
        /// Same request as StartIVASearch, but with searchType Config and no searchConfig property.
        /// </summary>
        public async Task<Search> StartConfigSearch(Uri recordingUrl,
            DateTime startTime,
            DateTime endTime,
            CancellationToken cancellationToken,
            Action<INotification> callback
            )
        {
            var param = new JObject(
                new JProperty("recordingUrl", recordingUrl.ToString()),
                new JProperty("startTime", startTime.ToString(FORMAT_DATETIME_FOR_VCSTIME, CultureInfo.InvariantCulture)),
                new JProperty("endTime", endTime.ToString(FORMAT_DATETIME_FOR_VCSTIME, CultureInfo.InvariantCulture)),
                new JProperty("searchType", "Config")
                );
            return await StartSearch(param, cancellationToken, callback);
        }

        /// <summary>
        /// config is base64-encoded into the request before StartSearch runs, so a null config
        /// throws here, before anything is sent.
        /// </summary>
        public async Task<Search> StartIVASearch(Uri recordingUrl, 
            DateTime startTime, 
            DateTime endTime, 
            byte[] config, 
            CancellationToken cancellationToken,
            Action<INotification> callback
            )
        {
            var param = new JObject(
                new JProperty("recordingUrl", recordingUrl.ToString()),
                new JProperty("startTime", startTime.ToString(FORMAT_DATETIME_FOR_VCSTIME, CultureInfo.InvariantCulture)),
                new JProperty("endTime", endTime.ToString(FORMAT_DATETIME_FOR_VCSTIME, CultureInfo.InvariantCulture)),
                new JProperty("searchConfig", Convert.ToBase64String(config)),
                new JProperty("searchType", "IVA")
                );
            return await StartSearch(param, cancellationToken,callback);
        }

        /// <summary>
        /// Sends Search.Create, registers the returned transaction ID as a Search and replays any
        /// notifications parked for it.
        /// </summary>
        private async Task<Search> StartSearch(JObject param,                
                CancellationToken cancellationToken,
                Action<INotification> callback)
        {
            try
            {
                // Notifications for the new transaction may arrive before m_jobs.Add below: they
                // are kept meanwhile and handled, in order, when it is added.
                lock (m_early)
                {
                    // The increment sits inside the try, so the finally block always pairs it with
                    // a decrement, even when the request fails or is cancelled.
                    m_creating++;
                }
                // The token cancels only the wait for the reply. The entry is dropped and the
                // await throws.
                var retObj = await m_client.Transaction("Search.Create", param, cancellationToken);
                Console.WriteLine(retObj.ToString());
                JToken result;
                if (retObj.ToObject<JObject>().TryGetValue("transactionID", out result))
                {
                    ulong transactionID = result.ToObject<ulong>();
                    Search j = new Search(this, transactionID);

                    j.RegisterNotificationCallback(callback);
                    lock (m_early)
                    {
                        // Adding under the same lock that KeptForStartSearch takes means a
                        // notification either sees the job or has already been parked for the
                        // replay below. The replayed handlers take that lock again; lock is
                        // re-entrant on one thread, and they now find the job and deliver it.
                        m_jobs.Add(transactionID, j);
                        if (m_early.TryGetValue(transactionID, out List<Action> early))
                        {
                            m_early.Remove(transactionID);
                            foreach (Action handle in early)
                            {
                                try
                                {
                                    // A replayed Finished runs Done, so the Search returned below
                                    // may already be removed, and a later Cancel on it throws.
                                    handle();
                                }
                                catch (Exception)
                                {
                                    // The handler has logged it.
                                }
                            }
                        }
                    }

                    return j;
                }
                else
                {
                    throw new MissingDataException("No transactionID property in response.");
                }
            }
            catch(Exception e)
            {
                Console.WriteLine(e.ToString());
                throw;
            }
            finally
            {
                lock (m_early)
                {
                    // Kept notifications that no search took are for unknown transactions.
                    if (--m_creating == 0)
                    {
                        m_early.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Sends Search.Cancel and waits for its reply. The job is not removed here; it leaves
        /// m_jobs only when the server's Finished notification reaches Done.
        /// </summary>
        internal async Task Cancel(ulong transactionID)
        {
            if (!m_jobs.ContainsKey(transactionID))
            {
                throw new ArgumentException($"Transaction id {transactionID} not known.", "transactionID");
            }
            try
            {
                var param = new JObject(
                new JProperty("transactionID", transactionID)
                );
                // A fresh CancellationToken cannot be cancelled, so this waits until the reply
                // arrives or the connection fails.
                var ret = await m_client.Transaction("Search.Cancel", param, new CancellationToken());
                Console.WriteLine(ret.ToString());
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                throw;
            }
        }

        /// <summary>
        /// Removes a job after its Finished notification. An unknown ID throws ArgumentException.
        /// </summary>
        internal void Done(ulong transactionID)
        {
            if (m_jobs.ContainsKey(transactionID))
            {
                m_jobs.Remove(transactionID);
                return;
            }
            throw new ArgumentException($"Transaction id {transactionID} not known.", "transactionID");
        }
    }
}
