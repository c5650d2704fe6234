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
    /// <summary>
    /// Defines plug-in class. The class contains general information of plugin.
    /// </summary>
    public partial class FSA_PluginDefinition
    {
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
                _searchAgentPlugins.Add(new SearchAgent.FSA_SearchAgentPlugin(_settingsPanelPlugins[0]));
            }
        }

        /// <summary>
        /// Overridable method for performing closing operations for plugin
        /// </summary>
        public override void Close()
        {
            Loging.SendLog(false,$"UnInitializing Plugins",ref LogFile,"Main");

            // Both collections are cleared before base.Close so the platform sees no plug-ins once
            // the plug-in closes.
            _settingsPanelPlugins.Clear();
            _searchAgentPlugins.Clear();

            base.Close();
        }
    }
}
