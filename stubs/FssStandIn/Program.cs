// Stand-in for the forensic search server that FSS.FSAPI talks to, which cannot be had here.
// JSON-RPC 2.0 over a WebSocket on ws://localhost:PORT. Search.Create starts a search over a recording of the data
// file, named by the "item" query value of the request's recordingUrl; the search sends Search.Status while its
// position moves from startTime to endTime, Search.Result for what it finds, then Search.Finished. An IVA search
// finds the recorded rule events that overlap the range, a Config search the recording's config over the part of
// the range the recording covers. Search.Cancel stops a search, which then finishes.
// Usage: FssStandIn.exe [port, default 5678] [data file, default recordings.json beside it] [milliseconds a step, default 100]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace FssStandIn
{
    public static class Program
    {
        private const int Steps = 10;
        private static long _lastTransactionId;

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5678;
            string dataFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "recordings.json");
            int stepMs = args.Length > 2 ? int.Parse(args[2]) : 100;
            JObject recordings = JObject.Parse(File.ReadAllText(dataFile));

            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("FSS stand-in listening on ws://localhost:" + port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(new WebSocketConnection(client), recordings, stepMs)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(WebSocketConnection connection, JObject recordings, int stepMs)
        {
            var running = new Dictionary<ulong, CancellationTokenSource>();
            using (connection)
            {
                try
                {
                    connection.Handshake();
                    string text;
                    while ((text = connection.Receive()) != null)
                    {
                        JObject request = JObject.Parse(text);
                        JToken id = request["id"];
                        JObject param = request["params"] as JObject ?? new JObject();
                        Console.WriteLine("{0} {1}", request["method"], param.ToString(Newtonsoft.Json.Formatting.None));
                        try
                        {
                            switch ((string)request["method"])
                            {
                                case "Search.Create":
                                    ulong tid = (ulong)Interlocked.Increment(ref _lastTransactionId);
                                    DateTime start = Time(param, "startTime");
                                    DateTime end = Time(param, "endTime");
                                    string type = (string)param["searchType"];
                                    if (end <= start || (type != "IVA" && type != "Config") || (type == "IVA" && param["searchConfig"] == null))
                                        throw new ArgumentException("Invalid search parameters");
                                    JObject recording = recordings[ItemOf((string)param["recordingUrl"])] as JObject;
                                    var cancel = new CancellationTokenSource();
                                    lock (running)
                                        running[tid] = cancel;
                                    connection.Send(Reply(id, new JObject(new JProperty("transactionID", tid))));
                                    new Thread(() =>
                                    {
                                        RunSearch(connection, tid, type, start, end, recording, stepMs, cancel.Token);
                                        lock (running)
                                            running.Remove(tid);
                                    }) { IsBackground = true }.Start();
                                    break;
                                case "Search.Cancel":
                                    ulong cancelId = (ulong)param["transactionID"];
                                    lock (running)
                                    {
                                        if (!running.ContainsKey(cancelId))
                                            throw new ArgumentException("Unknown transactionID " + cancelId);
                                        running[cancelId].Cancel();
                                    }
                                    connection.Send(Reply(id, new JObject(new JProperty("transactionID", cancelId))));
                                    break;
                                default:
                                    connection.Send(Error(id, -32601, "Method not found"));
                                    break;
                            }
                        }
                        catch (Exception e) when (e is ArgumentException || e is FormatException || e is InvalidCastException)
                        {
                            connection.Send(Error(id, -32602, "Invalid params: " + e.Message));
                        }
                    }
                }
                catch (IOException)
                {
                }
                lock (running)
                {
                    foreach (CancellationTokenSource search in running.Values)
                        search.Cancel();
                }
            }
        }

        private static void RunSearch(WebSocketConnection connection, ulong tid, string type, DateTime start, DateTime end, JObject recording, int stepMs, CancellationToken cancel)
        {
            try
            {
                if (recording == null)
                {
                    Notify(connection, "Search.Finished", new JObject(new JProperty("transactionID", tid),
                        new JProperty("error", new JObject(new JProperty("code", 404), new JProperty("message", "Unknown recording")))));
                    return;
                }
                var events = new Queue<JObject>(((JArray)recording["events"] ?? new JArray()).Cast<JObject>()
                    .Where(e => Time(e, "startTime") <= end && Time(e, "endTime") >= start)
                    .OrderBy(e => Time(e, "startTime")));
                for (int step = 0; step <= Steps && !cancel.IsCancellationRequested; step++)
                {
                    DateTime position = start + TimeSpan.FromTicks((end - start).Ticks / Steps * step);
                    Notify(connection, "Search.Status", new JObject(new JProperty("transactionID", tid),
                        new JProperty("progress", 100.0 * step / Steps), new JProperty("position", Text(position))));
                    var results = new JArray();
                    while (type == "IVA" && events.Count > 0 && (Time(events.Peek(), "startTime") <= position || step == Steps))
                    {
                        JObject e = events.Dequeue();
                        results.Add(new JObject(new JProperty("ivaResult", new JObject(
                            new JProperty("startTime", e["startTime"]), new JProperty("endTime", e["endTime"]),
                            new JProperty("ruleId", e["ruleId"]), new JProperty("ruleName", e["ruleName"])))));
                    }
                    DateTime from = Max(start, Time(recording, "startTime"));
                    DateTime to = Min(end, Time(recording, "endTime"));
                    if (type == "Config" && step == Steps && from < to)
                    {
                        results.Add(new JObject(new JProperty("configResult", new JObject(
                            new JProperty("startTime", Text(from)), new JProperty("endTime", Text(to)),
                            new JProperty("searchConfig", recording["config"])))));
                    }
                    if (results.Count > 0)
                        Notify(connection, "Search.Result", new JObject(new JProperty("transactionID", tid), new JProperty("results", results)));
                    cancel.WaitHandle.WaitOne(stepMs);
                }
                Notify(connection, "Search.Finished", new JObject(new JProperty("transactionID", tid)));
            }
            catch (IOException)
            {
            }
        }

        /// <summary>The recording key: the "item" query value of the recording URL.</summary>
        private static string ItemOf(string recordingUrl)
        {
            string query = new Uri(recordingUrl).Query.TrimStart('?');
            foreach (string pair in query.Split('&'))
            {
                if (pair.StartsWith("item="))
                    return Uri.UnescapeDataString(pair.Substring(5));
            }
            return "";
        }

        private static DateTime Time(JObject o, string name)
        {
            JToken value = o[name];
            if (value == null)
                throw new ArgumentException("Missing " + name);
            return value.Type == JTokenType.Date ? ((DateTime)value).ToUniversalTime()
                : DateTime.Parse((string)value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }

        private static string Text(DateTime time)
        {
            return time.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        }

        private static DateTime Max(DateTime a, DateTime b) { return a > b ? a : b; }

        private static DateTime Min(DateTime a, DateTime b) { return a < b ? a : b; }

        private static void Notify(WebSocketConnection connection, string method, JObject param)
        {
            connection.Send(new JObject(new JProperty("jsonrpc", "2.0"), new JProperty("method", method), new JProperty("params", param)).ToString());
        }

        private static string Reply(JToken id, JToken result)
        {
            return new JObject(new JProperty("jsonrpc", "2.0"), new JProperty("id", id), new JProperty("result", result)).ToString();
        }

        private static string Error(JToken id, int code, string message)
        {
            return new JObject(new JProperty("jsonrpc", "2.0"), new JProperty("id", id),
                new JProperty("error", new JObject(new JProperty("code", code), new JProperty("message", message)))).ToString();
        }
    }
}
