/*
 * Tests FSAPI, the forensic search client, in two ways. Most tests run an FssServer that holds the
 * Recordings data and check the notifications a search produces. The later tests use Serve to
 * script a single connection by hand, sending replies and notifications in an order or shape a
 * normal run would not give. Every test passes a callback that feeds a Collector and waits on its
 * Finished event with a timeout, so a hang fails the test instead of stalling it. The collected
 * notifications are then read by type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using FSS;
using FssStandIn;
using Xunit;

namespace Backend.Tests
{
    public class FssClientTests
    {
        /// <summary>
        /// Both recordings in Recordings begin at this time, so the ranges in the tests are written
        /// as offsets from it.
        /// </summary>
        private static readonly DateTime Start = new DateTime(2026, 1, 1, 10, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Two recordings keyed by item name. cam1 covers an hour from Start, with rule events at 5
        /// and 40 minutes. The second, whose key and rule name hold a non-ASCII letter, has one
        /// event at 5 minutes.
        /// </summary>
        public const string Recordings = @"{ ""cam1"": { ""startTime"": ""2026-01-01T10:00:00Z"", ""endTime"": ""2026-01-01T11:00:00Z"", ""config"": ""AQIDBA=="",
            ""events"": [ { ""startTime"": ""2026-01-01T10:05:00Z"", ""endTime"": ""2026-01-01T10:05:10Z"", ""ruleId"": 3, ""ruleName"": ""Line"" },
                          { ""startTime"": ""2026-01-01T10:40:00Z"", ""endTime"": ""2026-01-01T10:41:00Z"", ""ruleId"": 4, ""ruleName"": ""Zone"" } ] },
            ""Tür"": { ""startTime"": ""2026-01-01T10:00:00Z"", ""endTime"": ""2026-01-01T11:00:00Z"", ""config"": ""AQ=="",
            ""events"": [ { ""startTime"": ""2026-01-01T10:05:00Z"", ""endTime"": ""2026-01-01T10:05:10Z"", ""ruleId"": 1, ""ruleName"": ""Tür offen"" } ] } }";

        /// <summary>
        /// Its item query value is cam1, the key of the first recording.
        /// </summary>
        private static readonly Uri Cam1 = new Uri("msdb://127.0.0.1/?item=cam1");

        /// <summary>Collects the notifications of one search and signals when it has finished.</summary>
        private class Collector
        {
            /// <summary>
            /// Add and Of both lock this list, because callbacks arrive on threads other than the
            /// test's.
            /// </summary>
            public readonly List<INotification> Notifications = new List<INotification>();
            public readonly ManualResetEventSlim Finished = new ManualResetEventSlim();

            public void Add(INotification n)
            {
                lock (Notifications)
                    Notifications.Add(n);
                // Finished is set only after the notification is stored, so a test woken by it
                // finds that notification in the list.
                if (n is SearchFinishedNotification)
                    Finished.Set();
            }

            public List<T> Of<T>()
            {
                // Returns a copy taken under the lock, so the caller can enumerate it while more
                // notifications arrive.
                lock (Notifications)
                    return Notifications.OfType<T>().ToList();
            }
        }

        [Fact]
        public void IVASearchReportsStatusTheRecordedRuleEventsInTheRangeAndFinishes()
        {
            using (var server = new FssServer(Recordings))
            {
                var api = new FSAPI(server.Uri);
                var collector = new Collector();
                // Of the two cam1 events, only the one at 5 minutes overlaps the 30-minute range;
                // the one at 40 minutes starts after the range ends. So exactly one IVA result,
                // with rule 3, is expected.
                Search search = api.StartIVASearch(Cam1, Start, Start.AddMinutes(30), new byte[] { 1, 2 }, CancellationToken.None, collector.Add).Result;
                Assert.True(collector.Finished.Wait(10000));

                var results = collector.Of<SearchResultNotification>().SelectMany(r => r.results).Cast<IVAResult>().ToList();
                var result = Assert.Single(results);
                Assert.Equal(3u, result.ruleId);
                Assert.Equal("Line", result.ruleName);
                Assert.Equal(Start.AddMinutes(5), result.startTime.ToUniversalTime());
                var status = collector.Of<SearchStatusNotification>();
                // The last status must report the whole range as done: progress 100 at the range's
                // end.
                Assert.Equal(100, status.Last().progress);
                Assert.Equal(Start.AddMinutes(30), status.Last().position.ToUniversalTime());
                // dynamic reads transactionID from every notification type with one expression;
                // each notification must belong to this search's transaction.
                Assert.All(collector.Notifications, n => Assert.Equal(search.m_transactionID, ((dynamic)n).transactionID));
                Assert.Null(collector.Of<SearchFinishedNotification>().Single().error);
                // The search's own finished flag is polled for up to two seconds rather than read
                // once after the Finished notification.
                Assert.True(SpinWait.SpinUntil(() => search.m_finished, 2000));
                api.Disconnect();
            }
        }

        [Fact]
        public void TextOutsideAsciiReachesTheServerAndComesBackUnchanged()
        {
            using (var server = new FssServer(Recordings))
            {
                var api = new FSAPI(server.Uri);
                var collector = new Collector();
                // The non-ASCII item name travels to the server in the request, and the non-ASCII
                // rule name comes back in the result; both must arrive unchanged.
                api.StartIVASearch(new Uri("msdb://127.0.0.1/?item=Tür"), Start, Start.AddMinutes(30), new byte[] { 1 }, CancellationToken.None, collector.Add).Wait();
                Assert.True(collector.Finished.Wait(10000));
                Assert.Null(collector.Of<SearchFinishedNotification>().Single().error);
                Assert.Equal("Tür offen", Assert.IsType<IVAResult>(collector.Of<SearchResultNotification>().SelectMany(r => r.results).Single()).ruleName);
                api.Disconnect();
            }
        }

        [Fact]
        public void SearchesStartedFromSeveralThreadsAtOnceEachGetTheirOwnTransaction()
        {
            using (var server = new FssServer(Recordings))
            {
                var api = new FSAPI(server.Uri);
                var ids = new System.Collections.Concurrent.ConcurrentBag<ulong>();
                // Task.Run lets the 200 concurrent starts, 8 at a time, be bounded by a timed
                // Wait. A Distinct count of 200 shows that no two searches got the same
                // transaction id.
                var starts = Task.Run(() => Parallel.For(0, 200, new ParallelOptions { MaxDegreeOfParallelism = 8 },
                    i => ids.Add(api.StartIVASearch(Cam1, Start, Start.AddMinutes(1), new byte[] { 1 }, CancellationToken.None, n => { }).Result.m_transactionID)));
                Assert.True(starts.Wait(20000));
                Assert.Equal(200, ids.Distinct().Count());
            }
        }

        [Fact]
        public void ACancelFromInsideANotificationCallbackEndsTheSearch()
        {
            // At 300 ms a step, the search is still running when the cancel arrives.
            using (var server = new FssServer(Recordings, stepMs: 300))
            {
                var api = new FSAPI(server.Uri);
                var collector = new Collector();
                Search search = null;
                bool cancelled = false;
                // search is still null until StartIVASearch returns, so notifications before that
                // are only collected. The cancelled flag makes Cancel run once, on the thread that
                // delivers the notification.
                search = api.StartIVASearch(Cam1, Start, Start.AddHours(1), new byte[] { 1 }, CancellationToken.None, n =>
                {
                    collector.Add(n);
                    if (n is SearchStatusNotification && search != null && !cancelled)
                    {
                        cancelled = true;
                        search.Cancel();
                    }
                }).Result;
                Assert.True(collector.Finished.Wait(5000));
                // A search left to run to its end sends 11 statuses, at progress 0, 10 and so on
                // up to 100; fewer means the cancel stopped it.
                Assert.True(collector.Of<SearchStatusNotification>().Count < 11);
                api.Disconnect();
            }
        }

        [Fact]
        public void ConfigSearchReturnsTheRecordingsConfig()
        {
            using (var server = new FssServer(Recordings))
            {
                var api = new FSAPI(server.Uri);
                var collector = new Collector();
                // The range starts 10 minutes before the recording does. So the config result is
                // expected to span only the overlap, from Start to Start plus 10 minutes, and to
                // carry cam1's config as the bytes 1, 2, 3, 4.
                Search search = api.StartConfigSearch(Cam1, Start.AddMinutes(-10), Start.AddMinutes(10), CancellationToken.None, collector.Add).Result;
                Assert.True(collector.Finished.Wait(10000));

                var config = Assert.IsType<ConfigResult>(collector.Of<SearchResultNotification>().SelectMany(r => r.results).Single());
                Assert.Equal(new byte[] { 1, 2, 3, 4 }, config.searchConfig);
                Assert.Equal(Start, config.startTime.ToUniversalTime());
                Assert.Equal(Start.AddMinutes(10), config.endTime.ToUniversalTime());
                Assert.True(SpinWait.SpinUntil(() => search.m_finished, 2000));
                api.Disconnect();
            }
        }

        [Fact]
        public void CancelStopsARunningSearchAndDisconnectCancelsWhatStillRuns()
        {
            // At 2000 ms a step, both searches are far from their end while Cancel and Disconnect
            // run.
            using (var server = new FssServer(Recordings, stepMs: 2000))
            {
                var api = new FSAPI(server.Uri);
                var first = new Collector();
                Search search = api.StartIVASearch(Cam1, Start, Start.AddHours(1), new byte[] { 1 }, CancellationToken.None, first.Add).Result;
                search.Cancel();
                Assert.True(first.Finished.Wait(5000));
                Assert.True(SpinWait.SpinUntil(() => search.m_finished, 2000));
                // Fewer than 11 statuses shows that the first search was cut short rather than run
                // to its end.
                Assert.True(first.Of<SearchStatusNotification>().Count < 11);

                var second = new Collector();
                Search running = api.StartIVASearch(Cam1, Start, Start.AddHours(1), new byte[] { 1 }, CancellationToken.None, second.Add).Result;
                // The test never cancels the second search itself, so a Search.Cancel with its
                // transaction id in the server's request log can only have come from Disconnect.
                api.Disconnect();
                Assert.Contains(server.Requests, r => r.StartsWith("Search.Cancel") && r.Contains("\"transactionID\":" + running.m_transactionID));
            }
        }

        [Fact]
        public void AServerErrorReplyFailsTheCall()
        {
            using (var server = new FssServer(Recordings))
            {
                var api = new FSAPI(server.Uri);
                // Start equals end, a range the server refuses. Wait wraps the failed task's
                // exception in an AggregateException, and the inner exception must carry the
                // JSON-RPC error code -32602.
                var error = Assert.Throws<AggregateException>(() => api.StartIVASearch(Cam1, Start, Start, new byte[] { 1 }, CancellationToken.None, n => { }).Wait());
                Assert.IsType<JsonRpc.ErrorInCommandException>(error.InnerException);
                Assert.Contains("-32602", error.InnerException.Message);
                api.Disconnect();
            }
        }

        /// <summary>
        /// One valid IVA result with rule 2, embedded in the scripted notifications below.
        /// </summary>
        private const string Iva = @"{ ""startTime"": ""2026-01-01T10:00:00Z"", ""endTime"": ""2026-01-01T10:00:01Z"", ""ruleId"": 2, ""ruleName"": ""Zone"" }";

        /// <summary>
        /// Serves one connection on a free port: the script gets the id of the first request (a Search.Create),
        /// answers it with transaction 7 by Reply, and sends what it likes.
        /// </summary>
        private static TcpListener Serve(Action<WebSocketConnection, string> script)
        {
            // Port 0 lets the system choose a free port; UriOf reads it back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task.Run(() =>
            {
                using (var connection = new WebSocketConnection(listener.AcceptTcpClient()))
                {
                    connection.Handshake();
                    // The first message is the client's Search.Create. Its id is passed on so that
                    // the script can answer it with Reply.
                    script(connection, Newtonsoft.Json.Linq.JObject.Parse(connection.Receive())["id"].ToString());
                    // Waits for one more message or for the close, keeping the connection open
                    // until the client is done with it.
                    connection.Receive();
                }
            });
            return listener;
        }

        private static string Reply(string id)
        {
            // The id goes in as raw JSON, so it keeps the type the client sent. Transaction 7
            // matches the notifications the scripts send.
            return @"{ ""jsonrpc"": ""2.0"", ""id"": " + id + @", ""result"": { ""transactionID"": 7 } }";
        }

        private static Uri UriOf(TcpListener listener)
        {
            return new Uri("ws://localhost:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/");
        }

        [Fact]
        public void NotificationsSentBeforeTheCreateReplyReachTheSearchInOrder()
        {
            TcpListener listener = Serve((connection, id) =>
            {
                // Everything for transaction 7, Finished included, goes out before the reply that
                // tells the client 7 is its id.
                connection.Send(@"{ ""jsonrpc"": ""2.0"", ""method"": ""Search.Status"", ""params"": { ""transactionID"": 7, ""progress"": 50, ""position"": ""2026-01-01T10:00:30Z"" } }");
                connection.Send(@"{ ""jsonrpc"": ""2.0"", ""method"": ""Search.Result"", ""params"": { ""transactionID"": 7, ""results"": [ { ""ivaResult"": " + Iva + " } ] } }");
                connection.Send(@"{ ""jsonrpc"": ""2.0"", ""method"": ""Search.Finished"", ""params"": { ""transactionID"": 7 } }");
                connection.Send(Reply(id));
            });
            try
            {
                var api = new FSAPI(UriOf(listener));
                var collector = new Collector();
                Search search = api.StartIVASearch(Cam1, Start, Start.AddMinutes(1), new byte[] { 1 }, CancellationToken.None, collector.Add).Result;
                Assert.True(collector.Finished.Wait(5000));
                // To pass, the client must keep notifications that arrive before their transaction
                // is known, then deliver them in the order they were sent.
                Assert.Equal(new[] { typeof(SearchStatusNotification), typeof(SearchResultNotification), typeof(SearchFinishedNotification) },
                    collector.Of<INotification>().Select(n => n.GetType()));
                Assert.True(search.m_finished);
                api.Disconnect();
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void MalformedResultsAreDroppedLaterOnesArriveAndAFinishedErrorCarriesCodeAndMessage()
        {
            TcpListener listener = Serve((connection, id) =>
            {
                connection.Send(Reply(id));
                const string cfg = @"{ ""startTime"": ""2026-01-01T10:00:00Z"", ""endTime"": ""2026-01-01T10:00:01Z"", ""searchConfig"": ""AQI="" }";
                // The first entry holds both an ivaResult and a configResult, and the next holds
                // neither. Both must be dropped, leaving only the third notification's IVA result
                // with rule 2.
                connection.Send(@"{ ""jsonrpc"": ""2.0"", ""method"": ""Search.Result"", ""params"": { ""transactionID"": 7, ""results"": [ { ""ivaResult"": " + Iva + @", ""configResult"": " + cfg + " } ] } }");
                connection.Send(@"{ ""jsonrpc"": ""2.0"", ""method"": ""Search.Result"", ""params"": { ""transactionID"": 7, ""results"": [ { ""other"": 1 } ] } }");
                connection.Send(@"{ ""jsonrpc"": ""2.0"", ""method"": ""Search.Result"", ""params"": { ""transactionID"": 7, ""results"": [ { ""ivaResult"": " + Iva + " } ] } }");
                connection.Send(@"{ ""jsonrpc"": ""2.0"", ""method"": ""Search.Finished"", ""params"": { ""transactionID"": 7, ""error"": { ""code"": 5, ""message"": ""disk lost"" } } }");
            });

            TextWriter console = Console.Out;
            var log = new StringWriter();
            // Client threads write the exceptions they log to Console. A synchronized writer lets
            // those threads write while the test reads the text afterwards, and finally restores
            // the console.
            Console.SetOut(TextWriter.Synchronized(log));
            try
            {
                var api = new FSAPI(UriOf(listener));
                var collector = new Collector();
                api.StartIVASearch(Cam1, Start, Start.AddMinutes(1), new byte[] { 1 }, CancellationToken.None, collector.Add).Wait();
                Assert.True(collector.Finished.Wait(5000));

                var result = Assert.IsType<IVAResult>(Assert.Single(collector.Of<SearchResultNotification>()).results.Single());
                Assert.Equal(2u, result.ruleId);
                var finished = collector.Of<SearchFinishedNotification>().Single();
                // The error's code and message from the Finished notification must reach the
                // callback unchanged.
                Assert.Equal(5, finished.error.code);
                Assert.Equal("disk lost", finished.error.message);
                // The two dropped entries must appear in the log under these exception names.
                Assert.Contains("InvalidResultException", log.ToString());
                Assert.Contains("MissingDataException", log.ToString());
                api.Disconnect();
            }
            finally
            {
                Console.SetOut(console);
                listener.Stop();
            }
        }
    }
}
