using TorviRix;
using RenviLor.Client;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using VideoOS.Platform;
using VideoOS.Platform.Client;
using VideoOS.Platform.Search;

namespace RenviLor
{
    class VersionInfo
    {
        /// <summary>
        /// The trailing space is part of the string and is passed unchanged as the plug-in version.
        /// </summary>
        public const string VersionInfoString = "1.1.11.3190 ";
    }
    /// <summary>
    /// Defines plug-in class. The class contains general information of plugin.
    /// </summary>
    public class FSA_PluginDefinition : PluginDefinition
    {
        /// <summary>
        /// Unique id of plug-in.
        /// </summary>
        public override Guid Id { get { return new Guid("8c15d729-6a2a-484d-82ac-b9cf80d5c99c"); } }

        public override string Name { get { return "RenviLor"; } }

        /// <summary>
        /// Name of manufacturer who make the plug-in.
        /// </summary>
        public override string Manufacturer { get { return "Ixdalin Security Systems B.V."; } }

        /// <summary>
        /// Version of plug-in.
        /// </summary>
        public override string VersionString
        {
            get
            {
                return VersionInfo.VersionInfoString;
            }
        }
        /// <summary>
        /// Icon for plug-in.
        /// Recommended icon size is 8 bit 32x32 pixels.
        /// </summary>
        public override Image Icon { get { return TorviRix.Properties.Resources.Ixdalin_TopNode_Single; } }

        /// <summary>
        /// Filled only by Init and only in the Smart Client, so in any other environment both
        /// collections stay empty.
        /// </summary>
        readonly Collection<VideoOS.Platform.Client.SettingsPanelPlugin> _settingsPanelPlugins = new Collection<VideoOS.Platform.Client.SettingsPanelPlugin>();
        readonly Collection<VideoOS.Platform.Search.SearchAgentPlugin> _searchAgendPlugins = new Collection<VideoOS.Platform.Search.SearchAgentPlugin>();

        /// <summary>
        /// Identifier of the settings panel, kept fixed so stored settings stay tied to it.
        /// </summary>
        internal static Guid RenviLorSettingsPanel = new Guid("a315a7d5-be50-45c3-b21b-0119996cd397");

        internal static Guid RenviLorSettingsKind = new Guid("7E29BB10-0947-4856-9448-C79A3A4680EC");

        /// <summary>
        /// Property keys under which FilterWindowPosition stores the configuration window's top and
        /// left coordinates.
        /// </summary>
        internal static string PropDisplayHintTop = "Top.DisplayHint.FSA.Ixdalin";
        internal static string PropDisplayHintLeft = "Left.DisplayHint.FSA.Ixdalin";

        /// <summary>
        /// Passed by ref to Loging.SendLog, so the call may replace this value.
        /// </summary>
        internal static string LogFile="DebugLog";
        /// <summary>
        /// Initializes plugin
        /// </summary>
        public override void Init()
        {
            // Search plug-ins are created only for the Smart Client; other environments get none.
            if (EnvironmentManager.Instance.EnvironmentType == EnvironmentType.SmartClient)
            {
                Loging.SendLog(false,$"Initializing Plugin: {Name} - {VersionString}", ref LogFile, "Main");
                _settingsPanelPlugins.Add(new RenviLorSettingsPanelPlugin());
                // Relies on the settings panel having been added just above; index 0 would throw
                // if that order changed.
                _searchAgendPlugins.Add(new SearchAgent.FSA_SearchAgentPlugin(_settingsPanelPlugins[0]));
            }
        }

        /// <summary>
        /// Overrideable method for perforiming closing operations for plugin
        /// </summary>
        public override void Close()
        {
            Loging.SendLog(false,$"UnInitializing Plugins",ref LogFile,"Main");

            // Both collections are cleared before base.Close so the platform sees no plug-ins once
            // the plug-in closes.
            _settingsPanelPlugins.Clear();
            _searchAgendPlugins.Clear();

            base.Close();
        }

        /// <summary>
        /// Access client plugins settings.
        /// </summary>
        public override Collection<VideoOS.Platform.Client.SettingsPanelPlugin> SettingsPanelPlugins
        {
            get
            {
                return _settingsPanelPlugins;
            }
        }

        /// <summary>
        /// Created once when the definition is built, unlike the agent plug-ins, which wait for
        /// Init.
        /// </summary>
        public override IEnumerable<SearchUserControlsPlugin> SearchUserControlsPlugins { get; } =
            new[] { new SearchUserControl.FSA_SearchUserControlsPlugin() };

        public override IEnumerable<SearchAgentPlugin> SearchAgentPlugins { get { return _searchAgendPlugins; } }
    }
}
