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
        private static readonly DateTime Start = new DateTime(2026, 1, 1, 10, 0, 0, DateTimeKind.Utc);

        public const string Recordings = @"{ ""cam1"": { ""startTime"": ""2026-01-01T10:00:00Z"", ""endTime"": ""2026-01-01T11:00:00Z"", ""config"": ""AQIDBA=="",
            ""events"": [ { ""startTime"": ""2026-01-01T10:05:00Z"", ""endTime"": ""2026-01-01T10:05:10Z"", ""ruleId"": 3, ""ruleName"": ""Line"" },
                          { ""startTime"": ""2026-01-01T10:40:00Z"", ""endTime"": ""2026-01-01T10:41:00Z"", ""ruleId"": 4, ""ruleName"": ""Zone"" } ] } }";

        private static readonly Uri Cam1 = new Uri("msdb://127.0.0.1/?item=cam1");

        /// <summary>Collects the notifications of one search and signals when it has finished.</summary>
        private class Collector
        {
            public readonly List<INotification> Notifications = new List<INotification>();
            public readonly ManualResetEventSlim Finished = new ManualResetEventSlim();

            public void Add(INotification n)
            {
                lock (Notifications)
                    Notifications.Add(n);
                if (n is SearchFinishedNotification)
                    Finished.Set();
            }

            public List<T> Of<T>()
            {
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
                Search search = api.StartIVASearch(Cam1, Start, Start.AddMinutes(30), new byte[] { 1, 2 }, CancellationToken.None, collector.Add).Result;
                Assert.True(collector.Finished.Wait(10000));

                var results = collector.Of<SearchResultNotification>().SelectMany(r => r.results).Cast<IVAResult>().ToList();
                var result = Assert.Single(results);
                Assert.Equal(3u, result.ruleId);
                Assert.Equal("Line", result.ruleName);
                Assert.Equal(Start.AddMinutes(5), result.startTime.ToUniversalTime());
                var status = collector.Of<SearchStatusNotification>();
                Assert.Equal(100, status.Last().progress);
                Assert.Equal(Start.AddMinutes(30), status.Last().position.ToUniversalTime());
                Assert.All(collector.Notifications, n => Assert.Equal(search.m_transactionID, ((dynamic)n).transactionID));
                Assert.Null(collector.Of<SearchFinishedNotification>().Single().error);
                Assert.True(SpinWait.SpinUntil(() => search.m_finished, 2000));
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
            using (var server = new FssServer(Recordings, stepMs: 2000))
            {
                var api = new FSAPI(server.Uri);
                var first = new Collector();
                Search search = api.StartIVASearch(Cam1, Start, Start.AddHours(1), new byte[] { 1 }, CancellationToken.None, first.Add).Result;
                search.Cancel();
                Assert.True(first.Finished.Wait(5000));
                Assert.True(SpinWait.SpinUntil(() => search.m_finished, 2000));
                Assert.True(first.Of<SearchStatusNotification>().Count < 11);

                var second = new Collector();
                Search running = api.StartIVASearch(Cam1, Start, Start.AddHours(1), new byte[] { 1 }, CancellationToken.None, second.Add).Result;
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
                var error = Assert.Throws<AggregateException>(() => api.StartIVASearch(Cam1, Start, Start, new byte[] { 1 }, CancellationToken.None, n => { }).Wait());
                Assert.IsType<JsonRpc.ErrorInCommandException>(error.InnerException);
                Assert.Contains("-32602", error.InnerException.Message);
                api.Disconnect();
            }
        }

        [Fact]
        public void MalformedResultsAreDroppedLaterOnesArriveAndAFinishedErrorCarriesCodeAndMessage()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var server = Task.Run(() =>
            {
                using (var connection = new WebSocketConnection(listener.AcceptTcpClient()))
                {
                    connection.Handshake();
                    string create = connection.Receive();
                    string id = Newtonsoft.Json.Linq.JObject.Parse(create)["id"].ToString();
                    connection.Send(@"{ ""jsonrpc"": ""2.0"", ""id"": " + id + @", ""result"": { ""transactionID"": 7 } }");
                    Thread.Sleep(200);
                    const string iva = @"{ ""startTime"": ""2026-01-01T10:00:00Z"", ""endTime"": ""2026-01-01T10:00:01Z"", ""ruleId"": 2, ""ruleName"": ""Zone"" }";
                    const string cfg = @"{ ""startTime"": ""2026-01-01T10:00:00Z"", ""endTime"": ""2026-01-01T10:00:01Z"", ""searchConfig"": ""AQI="" }";
                    connection.Send(@"{ ""jsonrpc"": ""2.0"", ""method"": ""Search.Result"", ""params"": { ""transactionID"": 7, ""results"": [ { ""ivaResult"": " + iva + @", ""configResult"": " + cfg + " } ] } }");
                    connection.Send(@"{ ""jsonrpc"": ""2.0"", ""method"": ""Search.Result"", ""params"": { ""transactionID"": 7, ""results"": [ { ""other"": 1 } ] } }");
                    connection.Send(@"{ ""jsonrpc"": ""2.0"", ""method"": ""Search.Result"", ""params"": { ""transactionID"": 7, ""results"": [ { ""ivaResult"": " + iva + " } ] } }");
                    connection.Send(@"{ ""jsonrpc"": ""2.0"", ""method"": ""Search.Finished"", ""params"": { ""transactionID"": 7, ""error"": { ""code"": 5, ""message"": ""disk lost"" } } }");
                    connection.Receive();
                }
            });

            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(TextWriter.Synchronized(log));
            try
            {
                var api = new FSAPI(new Uri("ws://localhost:" + port + "/"));
                var collector = new Collector();
                api.StartIVASearch(Cam1, Start, Start.AddMinutes(1), new byte[] { 1 }, CancellationToken.None, collector.Add).Wait();
                Assert.True(collector.Finished.Wait(5000));

                var result = Assert.IsType<IVAResult>(Assert.Single(collector.Of<SearchResultNotification>()).results.Single());
                Assert.Equal(2u, result.ruleId);
                var finished = collector.Of<SearchFinishedNotification>().Single();
                Assert.Equal(5, finished.error.code);
                Assert.Equal("disk lost", finished.error.message);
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
