using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using RenviLor;
using RenviLor.Client;
using RenviLor.SearchAgent;
using VideoOS.Platform;
using VideoOS.Platform.Data;
using VideoOS.Platform.Search;

namespace Backend.Tests
{
    /// <summary>
    /// Does the host's part for the plug-in tests: the plug-in initialized in the Smart Client, cameras as the host's
    /// configuration holds them, and search definitions made through the plug-in's agent.
    /// </summary>
    public class PluginHost
    {
        public static readonly DateTime From = new DateTime(2026, 1, 1, 10, 0, 0, DateTimeKind.Utc);
        public static readonly DateTime To = From.AddHours(1);
        public static readonly Guid EnableFsProperties = new Guid("A831B969-6940-4488-B10C-D12026B44CF8");

        public readonly FSA_PluginDefinition Plugin = new FSA_PluginDefinition();
        public readonly RenviLorSettingsPanelPlugin Settings;
        public readonly SearchAgentPlugin Agent;

        public PluginHost()
        {
            EnvironmentManager.Instance.EnvironmentType = EnvironmentType.SmartClient;
            Plugin.Init();
            Settings = (RenviLorSettingsPanelPlugin)Plugin.SettingsPanelPlugins.Single();
            Agent = Plugin.SearchAgentPlugins.Single();
        }

        /// <summary>A camera; with metadata it has a related metadata device, with enableFs its EnableFS property set.</summary>
        public static Item Camera(string name, bool enableFs = true, bool metadata = true)
        {
            var camera = new Item(new FQID(new ServerId(), Guid.NewGuid(), Kind.Camera), name);
            if (metadata)
                camera.Related.Add(new Item(new FQID(camera.FQID.ServerId, Guid.NewGuid(), Kind.Metadata), name + " metadata"));
            Configuration.Instance.Items.Add(camera);
            Configuration.Instance.Items.AddRange(camera.Related);
            Configuration.Instance.SetAssociatedProperty(camera, EnableFsProperties, "EnableFS", enableFs.ToString());
            return camera;
        }

        /// <summary>Records a metadata document with a VCD configuration for the camera's metadata device.</summary>
        public static void RecordMetadata(Item camera, DateTime time, byte[] config)
        {
            MetadataPlaybackSource.AddRecord(camera.GetRelated()[0], time, "<tt:MetadataStream><OriginalData>" + Convert.ToBase64String(config) + "</OriginalData></tt:MetadataStream>");
        }

        /// <summary>The key the forensic search server stand-in knows the camera's metadata recording by.</summary>
        public static string RecordingKey(Item camera)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(camera.GetRelated()[0].Serialize()));
        }

        /// <summary>
        /// Makes the search definition through the agent. Its signature check fails here and shows its message box,
        /// which the host's user answers.
        /// </summary>
        public FSA_SearchDefinition CreateDefinition(params Item[] cameras)
        {
            var answer = new Thread(() =>
            {
                for (int i = 0; i < 300; i++)
                {
                    Thread.Sleep(100);
                    try
                    {
                        foreach (System.Windows.Forms.Form form in System.Windows.Forms.Application.OpenForms)
                        {
                            if (form.Text == "Signature error")
                            {
                                form.BeginInvoke(new Action(form.Close));
                                return;
                            }
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        // The list of forms changed meanwhile.
                    }
                }
            }) { IsBackground = true };
            answer.Start();
            return (FSA_SearchDefinition)Agent.CreateSearchDefinition(new SearchScope(From, To, cameras));
        }

        /// <summary>
        /// Init, then what a passed signature check leaves: both services running, here from the stand-ins.
        /// </summary>
        public static void InitWithServices(FSA_SearchDefinition definition, FssServer fss)
        {
            definition.Init();
            var vcdssms = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VcdssmsStandIn.exe"),
                "-f -x " + Field(definition, "_myCurrentGuid"))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
            SetField(definition, "_vcdssProcess", vcdssms);
            SetField(definition, "_fssProcess", fss.Process);
        }

        /// <summary>What the configuration control writes for a checked camera: queued, with its configuration and rules.</summary>
        public static void Configure(FilterValue_IVA filter, Item camera, byte[] config, params string[] ruleTypes)
        {
            SearchHandlerIVA search = filter.AvailableCameras[camera].IvaSearch;
            search.InSearchQueue = true;
            search.SearchConfig = config;
            for (int i = 0; i < ruleTypes.Length; i++)
                search.Ruleset[(byte)i] = new SearchHandlerIVA.ConfigContainer { TypeName = ruleTypes[i] };
        }

        public static object Field(object target, string name)
        {
            return target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        public static void SetField(object target, string name, object value)
        {
            target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
        }
    }
}
