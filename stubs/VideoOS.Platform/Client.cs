// Stand-in for the host SDK's client-side plug-in types (VideoOS.Platform.Client), which cannot be had here.
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;

namespace VideoOS.Platform.Client
{
    /// <summary>A panel of the host's settings dialog.</summary>
    public abstract class SettingsPanelPlugin
    {
        public abstract Guid Id { get; }
        public abstract string Title { get; }
        public abstract void Init();
        public abstract void Close();

        /// <summary>The control the host shows in its settings dialog (a Windows Forms control).</summary>
        public abstract System.Windows.Forms.Control GenerateUserControl();

        /// <summary>Called when the user saves the dialog; false with a message refuses the values.</summary>
        public abstract bool TrySaveChanges(out string errorMessage);

        public abstract void CloseUserControl();
    }

    /// <summary>A set of named string properties, kept as XML.</summary>
    public abstract class ConfigurationItemBase
    {
        private readonly Dictionary<string, string> _properties = new Dictionary<string, string>();

        /// <summary>The value, or null when it is not set.</summary>
        public string GetProperty(string key)
        {
            _properties.TryGetValue(key, out string value);
            return value;
        }

        public void SetProperty(string key, string value)
        {
            _properties[key] = value;
        }

        public void Deserialize(XmlNode node)
        {
            _properties.Clear();
            foreach (XmlNode property in node.SelectNodes("Property"))
                _properties[property.Attributes["Key"].Value] = property.Attributes["Value"].Value;
        }

        public string SerializeToString()
        {
            var root = new XElement("ConfigurationItem");
            foreach (KeyValuePair<string, string> property in _properties)
                root.Add(new XElement("Property", new XAttribute("Key", property.Key), new XAttribute("Value", property.Value ?? "")));
            return root.ToString();
        }
    }
}
