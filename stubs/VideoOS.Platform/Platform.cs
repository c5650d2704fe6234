// Stand-in for the host SDK's plug-in definition, items, client control and configuration (VideoOS.Platform),
// which cannot be had here. The host's part (an example or a test) builds the items and their configuration.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Linq;
using VideoOS.Platform.Admin;
using VideoOS.Platform.Login;

namespace VideoOS.Platform
{
    public abstract class PluginDefinition
    {
        public abstract Guid Id { get; }
        public abstract string Name { get; }
        public virtual string Manufacturer => "";
        public virtual string VersionString => "";
        public virtual System.Drawing.Image Icon => null;
        public virtual void Init() { }
        public virtual void Close() { }
        public virtual Collection<Client.SettingsPanelPlugin> SettingsPanelPlugins => new Collection<Client.SettingsPanelPlugin>();
        public virtual IEnumerable<Search.SearchUserControlsPlugin> SearchUserControlsPlugins => new Search.SearchUserControlsPlugin[0];
        public virtual IEnumerable<Search.SearchAgentPlugin> SearchAgentPlugins => new Search.SearchAgentPlugin[0];
    }

    public enum ThemeType { Light, Dark }

    public class ClientTheme
    {
        public ThemeType ThemeType { get; set; } = ThemeType.Dark;
        public System.Drawing.Color BackgroundColor { get; set; } = System.Drawing.Color.FromArgb(255, 38, 38, 38);
    }

    public class ClientControl
    {
        public static ClientControl Instance { get; } = new ClientControl();

        public ClientTheme Theme { get; } = new ClientTheme();

        /// <summary>Runs the action on the UI thread; the stand-in has none, so it runs at once.</summary>
        public void CallOnUiThread(Action action)
        {
            action();
        }
    }

    public static class Kind
    {
        public static readonly Guid Camera = new Guid("5135ba21-f1dc-4321-806a-6ce2017343c0");
        public static readonly Guid Metadata = new Guid("5ce2a16b-7bf3-4a1c-b4b6-a8b8a07e1ec8");
    }

    public enum HasRelated { Unknown, Yes, No }

    public class UserContext
    {
        public List<LoginSettings> LoginSettings { get; } = new List<LoginSettings>();
    }

    public class ServerId
    {
        public UserContext UserContext { get; } = new UserContext();
    }

    public class FQID
    {
        public FQID(ServerId serverId, Guid objectId, Guid kind)
        {
            ServerId = serverId;
            ObjectId = objectId;
            Kind = kind;
        }

        public ServerId ServerId { get; }
        public Guid ObjectId { get; }
        public Guid Kind { get; }

        public override string ToString()
        {
            return "FQID:" + Kind + ":" + ObjectId;
        }
    }

    public class Item
    {
        public Item(FQID fqid, string name)
        {
            FQID = fqid;
            Name = name;
        }

        public FQID FQID { get; }
        public string Name { get; set; }
        public HasRelated HasRelated { get; set; } = HasRelated.Unknown;

        /// <summary>The related items (a camera's metadata device, for one), as the host's configuration holds them.</summary>
        public List<Item> Related { get; } = new List<Item>();

        public List<Item> GetRelated()
        {
            return Related;
        }

        public string Serialize()
        {
            return new XElement("Item", new XAttribute("ObjectId", FQID.ObjectId), new XAttribute("Kind", FQID.Kind), new XAttribute("Name", Name)).ToString();
        }

        /// <summary>The item of the host's configuration with the serialized id, or a new one with no server.</summary>
        public static Item Deserialize(string text)
        {
            XElement element = XElement.Parse(text);
            Guid id = Guid.Parse((string)element.Attribute("ObjectId"));
            return Configuration.Instance.Items.FirstOrDefault(i => i.FQID.ObjectId == id)
                ?? new Item(new FQID(new ServerId(), id, Guid.Parse((string)element.Attribute("Kind"))), (string)element.Attribute("Name"));
        }
    }

    public class Configuration
    {
        private readonly Dictionary<string, Dictionary<string, string>> _associated = new Dictionary<string, Dictionary<string, string>>();
        private readonly Dictionary<string, System.Xml.XmlNode> _options = new Dictionary<string, System.Xml.XmlNode>();

        public static Configuration Instance { get; } = new Configuration();

        /// <summary>The items the host's configuration knows.</summary>
        public List<Item> Items { get; } = new List<Item>();

        public AssociatedProperties GetAssociatedProperties(Item item, Guid pluginId)
        {
            lock (_associated)
            {
                _associated.TryGetValue(item.FQID.ObjectId + "/" + pluginId, out Dictionary<string, string> properties);
                return new AssociatedProperties(new Dictionary<string, string>(properties ?? new Dictionary<string, string>()));
            }
        }

        /// <summary>Host side: sets a property a plug-in associates with an item.</summary>
        public void SetAssociatedProperty(Item item, Guid pluginId, string key, string value)
        {
            lock (_associated)
            {
                string id = item.FQID.ObjectId + "/" + pluginId;
                if (!_associated.ContainsKey(id))
                    _associated[id] = new Dictionary<string, string>();
                _associated[id][key] = value;
            }
        }

        /// <summary>The options a plug-in stored under its id and kind, or null.</summary>
        public System.Xml.XmlNode GetOptionsConfiguration(Guid pluginId, Guid kind)
        {
            lock (_options)
            {
                _options.TryGetValue(pluginId + "/" + kind, out System.Xml.XmlNode node);
                return node?.CloneNode(true);
            }
        }

        public void SaveOptionsConfiguration(Guid pluginId, Guid kind, System.Xml.XmlNode node)
        {
            lock (_options)
            {
                _options[pluginId + "/" + kind] = node.CloneNode(true);
            }
        }
    }
}

namespace VideoOS.Platform.Admin
{
    public class AssociatedProperties
    {
        public AssociatedProperties(Dictionary<string, string> properties)
        {
            Properties = properties;
        }

        public Dictionary<string, string> Properties { get; }
    }
}

namespace VideoOS.Platform.Login
{
    public class LoginSettings
    {
        public System.Net.NetworkCredential NetworkCredential { get; set; }
        public bool IsBasicUser { get; set; }
        public string UserName { get; set; } = "";
        public string FullyQualifiedUserName { get; set; } = "";
        public Uri Uri { get; set; }
    }
}
