// Does the host's part, and no more: starts the RenviLor plug-in as the Smart Client would and runs one search over
// the cameras named on the command line. Run under Mono and Xvfb: mono SearchExample.exe Entrance Yard
using System;
using System.Linq;
using System.Threading;
using RenviLor;
using VideoOS.Platform;
using VideoOS.Platform.Search;

namespace SearchExample
{
    public static class Program
    {
        private static readonly Guid EnableFsProperties = new Guid("A831B969-6940-4488-B10C-D12026B44CF8");

        public static void Main(string[] args)
        {
            var plugin = new FSA_PluginDefinition();
            Console.WriteLine(plugin.Name + " by " + plugin.Manufacturer + ", version " + plugin.VersionString);

            EnvironmentManager.Instance.EnvironmentType = EnvironmentType.SmartClient;
            plugin.Init();
            var settings = plugin.SettingsPanelPlugins.Single();
            SearchAgentPlugin agent = plugin.SearchAgentPlugins.Single();
            Console.WriteLine("Registered: settings panel '" + settings.Title + "', search agent with filters " + string.Join(", ", agent.SearchFilters.Select(f => f.Name)));

            // The cameras as the host's configuration holds them: each with a metadata device and EnableFS set.
            var cameras = args.Select(name =>
            {
                var camera = new Item(new FQID(new ServerId(), Guid.NewGuid(), Kind.Camera), name);
                camera.Related.Add(new Item(new FQID(camera.FQID.ServerId, Guid.NewGuid(), Kind.Metadata), name + " metadata"));
                Configuration.Instance.Items.Add(camera);
                Configuration.Instance.SetAssociatedProperty(camera, EnableFsProperties, "EnableFS", "true");
                return camera;
            }).ToList();
            DateTime now = DateTime.UtcNow;
            SearchDefinition search = agent.CreateSearchDefinition(new SearchScope(now.AddHours(-1), now, cameras));
            search.SearchResultsReady += (session, results) =>
            {
                foreach (SearchResultData result in results)
                    Console.WriteLine("Result: " + result.Title + " on " + result.Item.Name + " at " + result.TriggerTime.ToString("o"));
            };
            search.ErrorOccurred += (session, error) => Console.WriteLine("Error: " + error.Message);
            search.Init();

            // The user adds the forensic search filter, checks every camera and sets the filter.
            var filter = (RenviLor.SearchAgent.FilterValue_IVA)search.SearchCriteria.AddFilter(agent.SearchFilters.First());
            foreach (var camera in filter.AvailableCameras.Values)
                camera.IvaSearch.InSearchQueue = true;
            filter.Value = true;
            search.RunSearch(Guid.NewGuid(), CancellationToken.None);

            search.Close();
            plugin.Close();
            Console.WriteLine("Closed.");
        }
    }
}
