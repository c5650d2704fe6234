using System;
using System.IO;
using System.Xml;
using VideoOS.Platform.Client;

namespace RenviLor.SearchUserControl
{
    /// <summary>
    /// Remembers the position of the search configuration window
    /// </summary>
    internal class FilterWindowPosition : ConfigurationItemBase
    {
        public double Top { get; set; }

        public double Left { get; set; }

        /// <summary>
        /// True only while a usable stored position exists; Close writes the file when it is true
        /// and deletes it otherwise.
        /// </summary>
        public bool IsInit { get; set; }

        /// <summary>
        /// Loads the stored position, if there is one
        /// </summary>
        public void Init()
        {
            IsInit = true;
            try
            {
                if (!File.Exists(GetConfigName()))
                {
                    // A missing file is created empty and IsInit goes false, so the caller falls
                    // back to its default placement.
                    Directory.CreateDirectory(Path.GetDirectoryName(GetConfigName()));
                    File.CreateText(GetConfigName()).Dispose();
                    IsInit = false;
                }
                else
                {
                    var content = File.ReadAllText(GetConfigName());
                    var document = new XmlDocument();
                    document.LoadXml(content);
                    XmlNode root = document.DocumentElement;
                    this.Deserialize(root);
                    // Any missing or unparsable value throws and lands in the catch, which clears
                    // IsInit.
                    Top = Convert.ToDouble(GetProperty(FSA_PluginDefinition.PropDisplayHintTop));
                    Left = Convert.ToDouble(GetProperty(FSA_PluginDefinition.PropDisplayHintLeft));
                }
            }
            catch
            {
                IsInit = false;
            }
        }

        private static string GetConfigName()
        {
            // UserAppDataPath has no trailing separator, so the subfolder is appended straight
            // onto its last folder name.
            return System.Windows.Forms.Application.UserAppDataPath + "Ixdalin\\FSA\\FSA.cfg";
        }

        /// <summary>
        /// Stores the position, or removes the stored one if there is none
        /// </summary>
        public void Close()
        {
            SetProperty(FSA_PluginDefinition.PropDisplayHintTop, Convert.ToString(Top));
            SetProperty(FSA_PluginDefinition.PropDisplayHintLeft, Convert.ToString(Left));

            // The file is made to exist first so the Delete below always has a target and writes
            // never miss the folder.
            if (!File.Exists(GetConfigName()))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(GetConfigName()));
                File.CreateText(GetConfigName()).Dispose();
            }

            if (IsInit)
            {
                var content = this.SerializeToString();
                File.WriteAllText(GetConfigName(), content);
                return;
            }

            File.Delete(GetConfigName());
        }
    }
}
