/*
 * These tests drive the RenviLor search plugin end to end, using the PluginHost helpers imported
 * statically (From, To, Camera, RecordMetadata, Configure, Field, InitWithServices). SearchRun is
 * the shared setup. It records metadata for two cameras and starts an FssServer that serves a JSON
 * document of their recordings and events. It saves the server port through the settings panel,
 * creates a search definition, adds the IVA filter and subscribes to its events. Each test then
 * runs, cancels or closes searches, and checks the collected results, errors, the requests the
 * server saw, and private fields read by reflection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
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
        /// <summary>
        /// Forty bytes, 0 to 39, recorded as each camera's metadata configuration and handed to the
        /// filter. A 29-byte array is refused in the short-configuration test, so this length
        /// passes that check.
        /// </summary>
        private static readonly byte[] Config = Enumerable.Range(0, 40).Select(i => (byte)i).ToArray();

        /// <summary>
        /// Builds one JSON event object with the times in the round-trip "o" format. The rule id
        /// and name are copied in as given.
        /// </summary>
        private static string Event(DateTime start, DateTime end, int ruleId, string ruleName)
        {
            return "{ \"startTime\": \"" + start.ToString("o") + "\", \"endTime\": \"" + end.ToString("o") + "\", \"ruleId\": " + ruleId + ", \"ruleName\": \"" + ruleName + "\" }";
        }

        /// <summary>
        /// Builds one JSON property keyed by RecordingKey(camera) that spans From to To, with an
        /// empty config and the given events joined by commas. SearchRun joins two of these inside
        /// braces to make the document the server returns.
        /// </summary>
        private static string Recording(Item camera, params string[] events)
        {
            return "\"" + RecordingKey(camera) + "\": { \"startTime\": \"" + From.ToString("o") + "\", \"endTime\": \"" + To.ToString("o") + "\", \"config\": \"\", \"events\": [ " + string.Join(", ", events) + " ] }";
        }

        /// <summary>The user enters the values in the settings panel and saves them.</summary>
        private static bool SaveSettings(RenviLorSettingsPanelPlugin settings, string fssPort, out string error)
        {
            // The host's UI is not a Windows Forms loop: the test thread keeps no Windows Forms context.
            System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false;
            // The panel has to be generated before its controls exist. Find searches nested
            // controls and takes the first one named FSSPort.
            System.Windows.Forms.Control panel = settings.GenerateUserControl();
            panel.Controls.Find("FSSPort", true)[0].Text = fssPort;
            bool saved = settings.TrySaveChanges(out error);
            // The user control is closed whether or not the save succeeded.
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
            /// <summary>
            /// Results and Errors are filled by event handlers that may run on other threads, so
            /// the handlers lock the list they add to.
            /// </summary>
            public readonly List<SearchResultData> Results = new List<SearchResultData>();
            public readonly List<SearchError> Errors = new List<SearchError>();
            /// <summary>
            /// Set by the filter's StopEvent. The tests read it to see that a search ended.
            /// </summary>
            public bool Stopped;
            /// <summary>
            /// Keeps Definition.Close to a single call when a test closes the run itself and
            /// Dispose later closes it again.
            /// </summary>
            private bool _closed;

            /// <summary>
            /// stepMs is passed to FssServer; 400 in the cancel test keeps searches running long
            /// enough to cancel them. fssPort overrides the port saved in the settings, for example
            /// a free port nobody listens on.
            /// </summary>
            public SearchRun(int stepMs = 50, string fssPort = null)
            {
                foreach (Item camera in new[] { Entrance, Yard })
                {
                    // One record a minute after From and one a minute before To, so the recorded
                    // config lies inside the search scope.
                    RecordMetadata(camera, From.AddMinutes(1), Config);
                    RecordMetadata(camera, To.AddMinutes(-1), Config);
                }
                // Entrance gets Door at From+10 min and Early, which starts before From. Yard gets
                // Fence at From+20 min and Late, which ends after To. The search test expects only
                // Door and Fence, the two events lying fully inside the scope.
                Fss = new FssServer("{ " + Recording(Entrance, Event(From.AddMinutes(10), From.AddMinutes(10).AddSeconds(5), 1, "Door"), Event(From.AddMinutes(-1), From.AddMinutes(2), 2, "Early")) + ", " +
                    Recording(Yard, Event(From.AddMinutes(20), From.AddMinutes(21), 2, "Fence"), Event(To.AddMinutes(-2), To.AddMinutes(1), 1, "Late")) + " }", stepMs);
                var host = new PluginHost();
                // The save error becomes the assertion message, so a refused port shows why setup
                // failed.
                Assert.True(SaveSettings(host.Settings, fssPort ?? Fss.Port.ToString(), out string error), error);
                Definition = host.CreateDefinition(Entrance, Yard);
                InitWithServices(Definition, Fss);
                // AddFilter returns the filter value for the single IVA filter the agent offers.
                Filter = (FilterValue_IVA)Definition.SearchCriteria.AddFilter(host.Agent.SearchFilters.OfType<FSA_SearchFilter_IVA>().Single());
                // In the results, rule 1 is paired with the first type and rule 2 with the second,
                // giving titles such as "#1 - Door | Line crossing".
                Configure(Filter, Entrance, Config, "Line crossing", "Loitering");
                Configure(Filter, Yard, Config, "Line crossing", "Loitering");
                // Handlers are attached after the filter is configured and before any Run call, so
                // no result or error is lost.
                Definition.SearchResultsReady += (session, results) => { lock (Results) Results.AddRange(results); };
                Definition.ErrorOccurred += (session, error) => { lock (Errors) Errors.Add(error); };
                Filter.StopEvent += () => Stopped = true;
            }

            public void Run()
            {
                // The filter must be switched on before RunSearch. RunSearch returns only after
                // the search has ended, which is why the tests assert right after Run.
                Filter.Value = true;
                Definition.RunSearch(Guid.NewGuid(), CancellationToken.None);
            }

            /// <summary>The vcdssms service ends on its own.</summary>
            public void EndVcdssms()
            {
                // Reads the private process field by reflection. Kill followed by WaitForExit
                // makes sure the service has really gone before the test continues.
                var vcdssms = (Process)Field(Definition, "_vcdssProcess");
                vcdssms.Kill();
                vcdssms.WaitForExit();
            }

            public void Close()
            {
                if (!_closed)
                    Definition.Close();
                _closed = true;
            }

            public void Dispose()
            {
                // The definition is closed while the server is still up, and only then is the
                // server disposed.
                Close();
                Fss.Dispose();
            }
        }

        /// <summary>Whether the process has ended, or ends within a few seconds.</summary>
        private static bool Ended(int pid)
        {
            // GetProcessById throws ArgumentException when no process has that id, which counts as
            // ended. A running process gets up to 5000 ms to exit.
            try
            {
                using (Process process = Process.GetProcessById(pid))
                    return process.WaitForExit(5000);
            }
            catch (ArgumentException)
            {
                return true;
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
            // After Close the plugin lists neither its settings panel nor its search agent.
            host.Plugin.Close();
            Assert.Empty(host.Plugin.SettingsPanelPlugins);
            Assert.Empty(host.Plugin.SearchAgentPlugins);

            // A fresh plugin definition initialised under the Administration environment registers
            // neither part.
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
                // Cameras report in either order, so results are sorted by trigger time before
                // comparing.
                var results = run.Results.Cast<IxdalinFSAResultData>().OrderBy(r => r.TriggerTime).ToList();
                Assert.Equal(new[] { "#1 - Door | Line crossing", "#2 - Fence | Loitering" }, results.Select(r => r.Title));
                Assert.Equal(new[] { run.Entrance, run.Yard }, results.Select(r => r.Item));
                Assert.Equal(From.AddMinutes(10), results[0].TriggerTime);
                // BeginTime is the event start minus 2 s. EndTime is the event end plus 2 s: the
                // end From+10:05 becomes From+10:07.
                Assert.Equal(From.AddMinutes(10).AddSeconds(-2), results[0].BeginTime);
                Assert.Equal(From.AddMinutes(10).AddSeconds(7), results[0].EndTime);
                Assert.Equal(1u, results[0].RNumber);
                Assert.Equal("Loitering", results[1].RType);

                // Progress is keyed by camera name. A finished search holds its own transaction id
                // and a position at To, one entry per camera.
                var status = run.Filter.StatusContainer.ProgressLookup["Yard"];
                Assert.Equal(run.Filter.AvailableCameras[run.Yard].IvaSearch.transactionID, status.TransactionId);
                Assert.Equal(To, status.Position);
                Assert.Equal(2, run.Filter.StatusContainer.ProgressLookup.Count);
            }
        }

        [Fact]
        public void CancellingOneSearchOrAllCancelsThemOnTheServer()
        {
            using (var run = new SearchRun(stepMs: 400))
            {
                SearchHandlerIVA entrance = run.Filter.AvailableCameras[run.Entrance].IvaSearch, yard = run.Filter.AvailableCameras[run.Yard].IvaSearch;
                var search = Task.Run(() => run.Run());
                // A nonzero transaction id shows that the camera's search was created on the
                // server.
                Assert.True(SpinWait.SpinUntil(() => entrance.transactionID != 0 && yard.transactionID != 0, 5000));
                // Cancelling one transaction id sends Search.Cancel only for that id. The other
                // camera finishes normally, and the run still ends with Stopped set.
                run.Filter.CancelSearchRequested(entrance.transactionID);
                Assert.True(search.Wait(10000));
                Assert.True(run.Stopped);
                // A request is matched by its method prefix and by the id written as the last JSON
                // value, ":" + id + "}".
                Assert.Contains(run.Fss.Requests, r => r.StartsWith("Search.Cancel") && r.Contains(":" + entrance.transactionID + "}"));
                Assert.DoesNotContain(run.Fss.Requests, r => r.StartsWith("Search.Cancel") && r.Contains(":" + yard.transactionID + "}"));

                // Each new run gives both cameras ids above the previous ones, so exceeding this
                // value marks the second run's searches as started.
                ulong before = yard.transactionID;
                search = Task.Run(() => run.Run());
                Assert.True(SpinWait.SpinUntil(() => entrance.transactionID > before && yard.transactionID > before, 5000));
                // Id 0 cancels every running search, which ends the run within the shorter 2000 ms
                // wait.
                run.Filter.CancelSearchRequested(0);
                Assert.True(search.Wait(2000));
                Assert.Contains(run.Fss.Requests, r => r.StartsWith("Search.Cancel") && r.Contains(":" + entrance.transactionID + "}"));
                Assert.Contains(run.Fss.Requests, r => r.StartsWith("Search.Cancel") && r.Contains(":" + yard.transactionID + "}"));
            }
        }

        [Fact]
        public void AServiceThatEndedIsStoppedOnCloseStopsTheOtherBeforeARestartAndAFailedRestartEndsTheSearchWithAnError()
        {
            using (var run = new SearchRun())
            {
                // Scenario one: closing after vcdssms has ended also ends the fss process.
                int fss = run.Fss.Process.Id;
                run.EndVcdssms();
                run.Close();
                Assert.True(Ended(fss));
            }
            using (var run = new SearchRun())
            {
                int fss = run.Fss.Process.Id;
                run.EndVcdssms();
                // Scenario two: Run finds vcdssms gone, stops fss before restarting, and reports
                // the failed start as the single error.
                run.Run();
                Assert.Equal("Search backend not properly started.", Assert.IsType<CustomSearchError>(Assert.Single(run.Errors)).Message);
                Assert.True(Ended(fss));
            }
            using (var run = new SearchRun())
            {
                run.EndVcdssms();
                // What a passed signature check leaves: the services' own files, which this machine does not have.
                ((ProcessStartInfo)Field(run.Definition, "_fssProcessInfo")).FileName = Path.Combine("_Ixdalin_FSS_Bin", "fss.exe");
                ((ProcessStartInfo)Field(run.Definition, "_vcdssProcessInfo")).FileName = Path.Combine("_Ixdalin_FSS_Bin", "vcdssms.exe");
                // Scenario three: the start info points at executables that do not exist here, so
                // the restart fails with the same error.
                run.Run();
                Assert.Equal("Search backend not properly started.", Assert.IsType<CustomSearchError>(Assert.Single(run.Errors)).Message);
            }
        }

        [Fact]
        public void ASecondSearchDefinitionOpenBesideTheFirstLeavesTheServicesToItAndIsDisabled()
        {
            var host = new PluginHost();
            Item camera = Camera("Lobby");
            // Both definitions come from one host and are open at once.
            FSA_SearchDefinition first = host.CreateDefinition(camera), second = host.CreateDefinition(camera);
            // Only the first definition owns the services, so the second has no fss start info.
            Assert.Null(Field(second, "_fssProcessInfo"));
            // The filter added to the second definition is disabled.
            Assert.True(((FilterValue_IVA)second.SearchCriteria.AddFilter(host.Agent.SearchFilters.OfType<FSA_SearchFilter_IVA>().Single())).IsDisabled);
            second.Close();
            first.Close();

            // Once both are closed, a new definition takes the services again.
            FSA_SearchDefinition next = host.CreateDefinition(camera);
            Assert.NotNull(Field(next, "_fssProcessInfo"));
            next.Close();
        }

        [Fact]
        public void AnUnreachableServerOrAShortConfigurationEndsTheSearchWithAnError()
        {
            // FreePort yields a port with no listener, so the connection fails. The run ends with
            // one error naming the websocket address and no results.
            using (var run = new SearchRun(fssPort: FssServer.FreePort().ToString()))
            {
                run.Run();
                Assert.Contains("Forensic search server at ws://localhost:", Assert.IsType<CustomSearchError>(Assert.Single(run.Errors)).Message);
                Assert.Empty(run.Results);
                Assert.True(run.Stopped);
            }
            using (var run = new SearchRun())
            {
                // A 29-byte config is refused as an invalid filter before any Search.Create
                // request reaches the server.
                run.Filter.AvailableCameras[run.Entrance].IvaSearch.SearchConfig = new byte[29];
                run.Run();
                Assert.IsType<InvalidFilterSearchError>(Assert.Single(run.Errors));
                Assert.DoesNotContain(run.Fss.Requests, r => r.StartsWith("Search.Create"));
            }
        }

        [Fact]
        public void AScopeChangeAddsAndRemovesCamerasAndTheInlineTextCountsTheSelectedOnes()
        {
            var host = new PluginHost();
            // Disabled has forensic search turned off and Bare has no metadata; both end up not
            // enabled.
            Item found = Camera("Found"), disabled = Camera("Disabled", enableFs: false), bare = Camera("Bare", metadata: false);
            FSA_SearchDefinition definition = host.CreateDefinition(found, disabled);
            var filter = (FilterValue_IVA)definition.SearchCriteria.AddFilter(host.Agent.SearchFilters.OfType<FSA_SearchFilter_IVA>().Single());
            Assert.True(filter.AvailableCameras[found].IsEnabled);
            // MetaItem holds the serialized first related item of the camera.
            Assert.Equal(found.GetRelated()[0].Serialize(), filter.AvailableCameras[found].MetaItem);
            Assert.False(filter.AvailableCameras[disabled].IsEnabled);

            string text = null;
            filter.Updated += () => text = filter.DisplayValue;
            // Only cameras marked InSearchQueue are counted in the inline text.
            filter.AvailableCameras[found].IvaSearch.InSearchQueue = true;
            // The new scope drops Disabled and adds Bare, with the keys in scope order. Found is
            // the only queued camera, so the text reads "1 Camera selected" and ScopeChanged is
            // set.
            definition.ChangeScope(new SearchScope(From, To, new[] { found, bare }));
            Assert.Equal(new[] { found, bare }, filter.AvailableCameras.Keys);
            Assert.False(filter.AvailableCameras[bare].IsEnabled);
            Assert.Equal("1 Camera selected", text);
            Assert.True(filter.ScopeChanged);

            // Queuing Bare, even though it is not enabled, raises the count to two and makes the
            // word plural.
            filter.AvailableCameras[bare].IvaSearch.InSearchQueue = true;
            definition.ChangeScope(new SearchScope(From, To, new[] { found, bare }));
            Assert.Equal("2 Cameras selected", text);
            definition.Close();
        }

        [Fact]
        public void GetMetadataConfigReadsTheConfigAndTheRangeOfTheRecordedMetadata()
        {
            Item camera = Camera("Recorded");
            // This record lies before From and carries a different config, so it is ignored.
            RecordMetadata(camera, From.AddMinutes(-5), new byte[] { 9 });
            RecordMetadata(camera, From.AddMinutes(3), Config);
            // A metadata record without config still extends the end of the range.
            VideoOS.Platform.Data.MetadataPlaybackSource.AddRecord(camera.GetRelated()[0], From.AddMinutes(7), "<tt:MetadataStream />");

            // The config comes from the first record in range (From+3). The end is the last
            // metadata in range (From+7).
            Assert.Equal(Config, FSA_SearchFilter_IVA.GetMetadataConfig(camera, From, To, out DateTime begin, out DateTime end, false));
            Assert.Equal(From.AddMinutes(3), begin);
            Assert.Equal(From.AddMinutes(7), end);

            // No metadata in range gives null, with begin at DateTime.MinValue and end at
            // DateTime.MaxValue.
            Assert.Null(FSA_SearchFilter_IVA.GetMetadataConfig(camera, To, To.AddHours(1), out begin, out end, false));
            Assert.Equal(DateTime.MinValue, begin);
            Assert.Equal(DateTime.MaxValue, end);
        }

        [Fact]
        public void AWindowPositionSavedUnderOneDisplayLayoutIsReadBackUnderItAndDroppedUnderAnother()
        {
            // The type is not public, so it is created through Activator with nonPublic set, and
            // its members are reached by reflection.
            Type type = typeof(RenviLor.FSA_PluginDefinition).Assembly.GetType("RenviLor.SearchUserControl.FilterWindowPosition");
            object Make() => Activator.CreateInstance(type, true);
            object Call(object target, string name, params object[] args) => type.GetMethod(name).Invoke(target, args);
            object Get(object target, string name) => type.GetProperty(name).GetValue(target);
            void Set(object target, string name, object value) => type.GetProperty(name).SetValue(target, value);

            object saved = Make();
            Set(saved, "Top", 120.0);
            Set(saved, "Left", 40.0);
            // Records the current display layout with the position. Close then persists both, and
            // Init on a new instance reads them back.
            Call(saved, "GenerateDisplayString", true);
            Set(saved, "IsInit", true);
            Call(saved, "Close");
            object read = Make();
            Call(read, "Init");
            Assert.True((bool)Get(read, "IsInit"));
            Assert.Equal(120.0, Get(read, "Top"));
            Assert.Equal(40.0, Get(read, "Left"));

            // A display string that does not match the current layout makes Init discard the saved
            // position, leaving IsInit false and Top at 0.
            Set(saved, "DisplayString", "0OtherDisplayTrue1OtherDisplayFalse");
            Call(saved, "Close");
            read = Make();
            Call(read, "Init");
            Assert.False((bool)Get(read, "IsInit"));
            Assert.Equal(0.0, Get(read, "Top"));
        }

        [Fact]
        public void SavedSettingsAreWhatTheSearchDefinitionReadsAndAPortThatIsNoNumberIsRefused()
        {
            var host = new PluginHost();
            Assert.True(SaveSettings(host.Settings, "6001", out string error));
            // The refused save leaves the earlier 6001 in place, and a new host's definition reads
            // that value.
            Assert.False(SaveSettings(host.Settings, "port", out error));
            Assert.Contains("port", error);

            var next = new PluginHost();
            FSA_SearchDefinition definition = next.CreateDefinition();
            Assert.Equal(6001, Field(definition, "_serverPort"));
            Assert.Equal("localhost", Field(definition, "_serverString"));
            // Server name and proxy port were not entered here, so they are the settings' other
            // stored values.
            Assert.Equal(3554, Field(definition, "_proxyPort"));
            definition.Close();
        }
    }
}
