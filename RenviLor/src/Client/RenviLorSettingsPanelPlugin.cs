/*
 * Lets the user see and change where the forensic search server and the RTSP proxy listen, and
 * keeps those four values in the host's options configuration. Init must run first. It loads the
 * stored XML into the Settings item and copies each value into its property, keeping the default
 * where nothing is stored. GenerateUserControl then builds text boxes from the current properties.
 * TrySaveChanges reads the boxes back, checks both ports, updates the properties and writes the
 * same Settings item back as XML. Close and CloseUserControl dispose the control, after which
 * TrySaveChanges has nothing to save and succeeds.
 */
using System;
using System.Windows.Forms;
using System.Xml;
using VideoOS.Platform;
using VideoOS.Platform.Client;

namespace RenviLor.Client
{
    /// <summary>
    /// Settings panel of the plug-in: where the forensic search server and the RTSP proxy listen. The values are
    /// stored in the host's options configuration under the panel's id and the settings kind.
    /// </summary>
    public class RenviLorSettingsPanelPlugin : SettingsPanelPlugin
    {
        /// <summary>
        /// One Settings item carries the values both ways: Init fills it from the stored XML, and
        /// TrySaveChanges sets the four properties on it and serializes the whole item.
        /// </summary>
        private readonly Settings _settings = new Settings();
        private SettingsUserControl _userControl;

        /// <summary>
        /// These defaults stay in force when no options are stored or when a property is missing
        /// from them.
        /// </summary>
        public string FSSServerAddress { get; private set; } = "localhost";
        public int FSSPort { get; private set; } = 5678;
        public string RTSPProxy { get; private set; } = "127.0.0.1";
        public int RTSPProxyPort { get; private set; } = 3554;

        public override Guid Id { get { return FSA_PluginDefinition.RenviLorSettingsPanel; } }

        public override string Title { get { return FSA_PluginDefinition.StaticName; } }

        /// <summary>
        /// Reads the stored settings; a value that was never stored keeps its default.
        /// </summary>
        public override void Init()
        {
            XmlNode node = Configuration.Instance.GetOptionsConfiguration(FSA_PluginDefinition.RenviLorSettingsPanel, FSA_PluginDefinition.RenviLorSettingsKind);
            if (node == null)
                return;
            _settings.Deserialize(node);
            FSSServerAddress = _settings.GetProperty(nameof(FSSServerAddress)) ?? FSSServerAddress;
            // A missing port falls back to the current value as text, so with nothing stored
            // FSSPort stays 5678. A stored value that is not an integer makes Convert.ToInt32
            // throw out of Init; TrySaveChanges only ever stores numbers from 1 to 65535.
            FSSPort = Convert.ToInt32(_settings.GetProperty(nameof(FSSPort)) ?? FSSPort.ToString());
            RTSPProxy = _settings.GetProperty(nameof(RTSPProxy)) ?? RTSPProxy;
            RTSPProxyPort = Convert.ToInt32(_settings.GetProperty(nameof(RTSPProxyPort)) ?? RTSPProxyPort.ToString());
        }

        public override void Close()
        {
            CloseUserControl();
        }

        public override Control GenerateUserControl()
        {
            // The text boxes start from the current properties, so a control generated after a
            // successful save shows the saved values.
            _userControl = new SettingsUserControl(FSSServerAddress, FSSPort, RTSPProxy, RTSPProxyPort);
            return _userControl;
        }

        /// <summary>
        /// Stores the values of the panel; a port that is not a number from 1 to 65535 refuses them all.
        /// </summary>
        public override bool TrySaveChanges(out string errorMessage)
        {
            errorMessage = "";
            // No control means nothing was edited, so success is reported and nothing is stored.
            if (_userControl == null)
                return true;
            // ushort.TryParse accepts only 0 to 65535, so "70000" or "abc" fail here, and 0 is
            // refused separately. The checks short-circuit, and nothing is assigned until both
            // ports pass, so a refusal leaves the properties and the stored options as they were.
            if (!ushort.TryParse(_userControl.Value(nameof(FSSPort)), out ushort fssPort) || fssPort == 0 ||
                !ushort.TryParse(_userControl.Value(nameof(RTSPProxyPort)), out ushort proxyPort) || proxyPort == 0)
            {
                errorMessage = "A port must be a number from 1 to 65535.";
                return false;
            }
            // The address boxes are taken as typed after trimming, with no check; an empty box
            // stores an empty string.
            FSSServerAddress = _userControl.Value(nameof(FSSServerAddress));
            FSSPort = fssPort;
            RTSPProxy = _userControl.Value(nameof(RTSPProxy));
            RTSPProxyPort = proxyPort;

            // The keys are the property names, the same ones Init looks up, so a value saved here
            // is found there on the next Init.
            _settings.SetProperty(nameof(FSSServerAddress), FSSServerAddress);
            _settings.SetProperty(nameof(FSSPort), FSSPort.ToString());
            _settings.SetProperty(nameof(RTSPProxy), RTSPProxy);
            _settings.SetProperty(nameof(RTSPProxyPort), RTSPProxyPort.ToString());
            // SaveOptionsConfiguration takes an XmlNode, so the serialized string is parsed and
            // its root element is passed.
            var document = new XmlDocument();
            document.LoadXml(_settings.SerializeToString());
            Configuration.Instance.SaveOptionsConfiguration(FSA_PluginDefinition.RenviLorSettingsPanel, FSA_PluginDefinition.RenviLorSettingsKind, document.DocumentElement);
            return true;
        }

        public override void CloseUserControl()
        {
            // Clearing the field as well as disposing the control makes a later TrySaveChanges
            // take the no-control path instead of reading a disposed control.
            _userControl?.Dispose();
            _userControl = null;
        }

        /// <summary>
        /// Adds nothing to ConfigurationItemBase; the property storage and XML serialization used
        /// above come from that base.
        /// </summary>
        private class Settings : ConfigurationItemBase
        {
        }

        /// <summary>
        /// One labelled text box per setting; each text box is named after its setting.
        /// </summary>
        private class SettingsUserControl : UserControl
        {
            /// <summary>
            /// With two columns, each Add call fills one row with its label and its text box, and
            /// rows follow the order of the calls.
            /// </summary>
            private readonly TableLayoutPanel _layout = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 2, AutoSize = true };

            public SettingsUserControl(string fssServerAddress, int fssPort, string rtspProxy, int rtspProxyPort)
            {
                // nameof on the outer properties gives each text box the same name as its settings
                // key, and Value and TrySaveChanges find the box by that name.
                Add(nameof(FSSServerAddress), "Forensic search server", fssServerAddress);
                Add(nameof(FSSPort), "Forensic search server port", fssPort.ToString());
                Add(nameof(RTSPProxy), "RTSP proxy", rtspProxy);
                Add(nameof(RTSPProxyPort), "RTSP proxy port", rtspProxyPort.ToString());
                Controls.Add(_layout);
            }

            public string Value(string name)
            {
                // Finds the text box by its Name; a name not added in the constructor gives null
                // and a NullReferenceException. Trim lets " 80 " parse as port 80.
                return _layout.Controls[name].Text.Trim();
            }

            private void Add(string name, string label, string value)
            {
                _layout.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
                _layout.Controls.Add(new TextBox { Name = name, Text = value, Width = 200 });
            }
        }
    }
}
