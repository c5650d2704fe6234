/*
 * Supplies the plugin's identity and the extension points the video platform asks for: a fixed Id,
 * a name, manufacturer, version and icon, one search user controls plugin, and the settings panel
 * and search agent collections. Both collections start empty, and each getter returns the same
 * instance every time, so anything added to them later is what the platform sees. A static helper
 * shows messages through the platform's message box and falls back to the WPF one if that call
 * throws.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using VideoOS.Platform;
using VideoOS.Platform.Search;
using VideoOS.Platform.UI.Controls;

namespace RenviLor
{
    public partial class FSA_PluginDefinition : PluginDefinition
    {
        internal static Guid RenviLorSettingsPanel = new Guid("a315a7d5-be50-45c3-b21b-0119996cd397");
        internal static Guid RenviLorSettingsKind = new Guid("7E29BB10-0947-4856-9448-C79A3A4680EC");
        /// <summary>
        /// Created empty with the definition, and the getter returns this instance, not a copy, so
        /// items added to it later appear through SettingsPanelPlugins.
        /// </summary>
        private Collection<VideoOS.Platform.Client.SettingsPanelPlugin> _settingsPanelPlugins = new Collection<VideoOS.Platform.Client.SettingsPanelPlugin>();
        private Collection<SearchAgentPlugin> _searchAgentPlugins = new Collection<SearchAgentPlugin>();

        internal static string PropDisplayHintTop = "Top.DisplayHint.FSA.Ixdalin";
        internal static string PropDisplayHintLeft = "Left.DisplayHint.FSA.Ixdalin";
        internal static string PropDisplayString = "DisplayString.FSA.Ixdalin";

        public override Guid Id
        {
            // A new Guid is parsed on each get, but always from the same constant string, so every
            // call returns an equal value.
            get { return new Guid("8c15d729-6a2a-484d-82ac-b9cf80d5c99c"); }
        }

        public override string Name
        {
            // Reads StaticName, so code without an instance gets the same name.
            get { return StaticName; }
        }
        public static string StaticName
        {
            get { return "RenviLor"; }
        }

        public override string Manufacturer
        {
            get { return SolreNia.IxdalinCommons.CompanyName; }
        }

        public override string VersionString
        {
            get { return VersionInfo.VersionInfoString; }
        }

        public override System.Drawing.Image Icon
        {
            get { return TorviRix.Properties.Resources.Ixdalin_TopNode_Single; }
        }

        /// <summary>
        /// One search user controls plugin instance is created with the definition and kept for its
        /// lifetime.
        /// </summary>
        public override IEnumerable<SearchUserControlsPlugin> SearchUserControlsPlugins { get; } =
            new SearchUserControl.FSA_SearchUserControlsPlugin[]
            {
                new SearchUserControl.FSA_SearchUserControlsPlugin()
            };

        public override IEnumerable<SearchAgentPlugin> SearchAgentPlugins
        {
            get
            {
                return _searchAgentPlugins;
            }
        }

        public override Collection<VideoOS.Platform.Client.SettingsPanelPlugin> SettingsPanelPlugins
        {
            get
            {
                return _settingsPanelPlugins;
            }
        }

        private static void MilestoneMessageBox(Window owner, string title, string header, string message)
        {
            VideoOSMessageBox.Show(owner, title, header, message);
        }

        /// <summary>
        /// Falls back to a plain WPF error message box if the platform message box throws, so the
        /// message is still shown.
        /// </summary>
        public static void IxdalinMessageBox(Window owner, string title, string header, string message)
        {
            try
            {
                MilestoneMessageBox(owner, title, header, message);
            }
            catch (Exception)
            {
                // WPF takes the text before the caption, so message becomes the body, header
                // becomes the window caption, and title is not shown.
                MessageBox.Show(owner, message, header, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
