using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using RenviLor.Client;
using RenviLor.SearchAgent;
using RenviLor.SearchUserControl;
using VideoOS.Platform;
using VideoOS.Platform.Search;
using VideoOS.Platform.Search.Errors;
using Xunit;
using static Backend.Tests.PluginHost;

namespace Backend.Tests
{
    public class RenviLorTests
    {
        private static readonly byte[] Config = Enumerable.Range(0, 40).Select(i => (byte)i).ToArray();

        private static string Event(DateTime start, DateTime end, int ruleId, string ruleName)
        {
            return "{ \"startTime\": \"" + start.ToString("o") + "\", \"endTime\": \"" + end.ToString("o") + "\", \"ruleId\": " + ruleId + ", \"ruleName\": \"" + ruleName + "\" }";
        }

        private static string Recording(Item camera, params string[] events)
        {
            return "\"" + RecordingKey(camera) + "\": { \"startTime\": \"" + From.ToString("o") + "\", \"endTime\": \"" + To.ToString("o") + "\", \"config\": \"\", \"events\": [ " + string.Join(", ", events) + " ] }";
        }

        /// <summary>The user enters the values in the settings panel and saves them.</summary>
        private static bool SaveSettings(RenviLorSettingsPanelPlugin settings, string fssPort, out string error)
        {
            // The host's UI is not a Windows Forms loop: the test thread keeps no Windows Forms context.
            System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false;
            System.Windows.Forms.Control panel = settings.GenerateUserControl();
            panel.Controls.Find("FSSPort", true)[0].Text = fssPort;
            bool saved = settings.TrySaveChanges(out error);
            settings.CloseUserControl();
            return saved;
        }

        /// <summary>A search definition over two recorded cameras, its services running against the FSS stand-in.</summary>
        private class SearchRun : IDisposable
        {
            public readonly Item Entrance = Camera("Entrance");
            public readonly Item Yard = Camera("Yard");
            public readonly FssServer Fss;
            public readonly FSA_SearchDefinition Definition;
            public readonly FilterValue_IVA Filter;
            public readonly List<SearchResultData> Results = new List<SearchResultData>();
            public readonly List<SearchError> Errors = new List<SearchError>();
            public bool Stopped;

            public SearchRun(int stepMs = 50, string fssPort = null)
            {
                foreach (Item camera in new[] { Entrance, Yard })
                {
                    RecordMetadata(camera, From.AddMinutes(1), Config);
                    RecordMetadata(camera, To.AddMinutes(-1), Config);
                }
                Fss = new FssServer("{ " + Recording(Entrance, Event(From.AddMinutes(10), From.AddMinutes(10).AddSeconds(5), 1, "Door"), Event(From.AddMinutes(-1), From.AddMinutes(2), 2, "Early")) + ", " +
                    Recording(Yard, Event(From.AddMinutes(20), From.AddMinutes(21), 2, "Fence"), Event(To.AddMinutes(-2), To.AddMinutes(1), 1, "Late")) + " }", stepMs);
                var host = new PluginHost();
                Assert.True(SaveSettings(host.Settings, fssPort ?? Fss.Port.ToString(), out string error), error);
                Definition = host.CreateDefinition(Entrance, Yard);
                InitWithServices(Definition, Fss);
                Filter = (FilterValue_IVA)Definition.SearchCriteria.AddFilter(host.Agent.SearchFilters.OfType<FSA_SearchFilter_IVA>().Single());
                Configure(Filter, Entrance, Config, "Line crossing", "Loitering");
                Configure(Filter, Yard, Config, "Line crossing", "Loitering");
                Definition.SearchResultsReady += (session, results) => { lock (Results) Results.AddRange(results); };
                Definition.ErrorOccurred += (session, error) => { lock (Errors) Errors.Add(error); };
                Filter.StopEvent += () => Stopped = true;
            }

            public void Run()
            {
                Filter.Value = true;
                Definition.RunSearch(Guid.NewGuid(), CancellationToken.None);
            }

            public void Dispose()
            {
                Definition.Close();
                Fss.Dispose();
            }
        }

        [Fact]
        public void ThePluginRegistersItsSettingsPanelAndSearchAgentOnlyInTheSmartClient()
        {
            var host = new PluginHost();
            Assert.Equal("RenviLor", host.Plugin.Name);
            Assert.Equal("Ixdalin Security Systems B.V.", host.Plugin.Manufacturer);
            Assert.Equal("1.3.58.199 ", host.Plugin.VersionString);
            Assert.NotNull(host.Plugin.Icon);
            Assert.IsType<FSA_SearchUserControlsPlugin>(host.Plugin.SearchUserControlsPlugins.Single());
            Assert.Equal(new[] { typeof(FSA_SearchFilter_IVA), typeof(FSA_SearchFilter_Rule) }, host.Agent.SearchFilters.Select(f => f.GetType()));
            host.Plugin.Close();
            Assert.Empty(host.Plugin.SettingsPanelPlugins);
            Assert.Empty(host.Plugin.SearchAgentPlugins);

            EnvironmentManager.Instance.EnvironmentType = EnvironmentType.Administration;
            var administration = new RenviLor.FSA_PluginDefinition();
            administration.Init();
            Assert.Empty(administration.SettingsPanelPlugins);
            Assert.Empty(administration.SearchAgentPlugins);
        }

        [Fact]
        public void TheSearchOverTwoCamerasReportsTheMatchesInTheScopeAndEnds()
        {
            using (var run = new SearchRun())
            {
                run.Run();

                Assert.True(run.Stopped);
                Assert.Empty(run.Errors);
                var results = run.Results.Cast<IxdalinFSAResultData>().OrderBy(r => r.TriggerTime).ToList();
                Assert.Equal(new[] { "#1 - Door | Line crossing", "#2 - Fence | Loitering" }, results.Select(r => r.Title));
                Assert.Equal(new[] { run.Entrance, run.Yard }, results.Select(r => r.Item));
                Assert.Equal(From.AddMinutes(10), results[0].TriggerTime);
                Assert.Equal(From.AddMinutes(10).AddSeconds(-2), results[0].BeginTime);
                Assert.Equal(From.AddMinutes(10).AddSeconds(7), results[0].EndTime);
                Assert.Equal(1u, results[0].RNumber);
                Assert.Equal("Loitering", results[1].RType);

                var status = run.Filter.StatusContainer.ProgressLookup["Yard"];
                Assert.Equal(run.Filter.AvailableCameras[run.Yard].IvaSearch.transactionID, status.TransactionId);
                Assert.Equal(To, status.Position);
                Assert.Equal(2, run.Filter.StatusContainer.ProgressLookup.Count);
            }
        }
    }
}
