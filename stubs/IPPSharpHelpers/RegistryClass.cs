// Stand-in for IPPSharpHelpers.RegistryClass, a helper library that cannot be had here.
// It keeps one registry key per application under HKEY_CURRENT_USER\Software (Mono keeps a registry of its own).
using Microsoft.Win32;

namespace IPPSharpHelpers
{
    public class RegistryClass
    {
        private readonly string _keyPath;

        public RegistryClass(string appName)
        {
            _keyPath = @"Software\" + appName;
        }

        /// <summary>Returns the stored value, or null when the key or the value does not exist.</summary>
        public string GetRegKey(string name)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(_keyPath))
            {
                return key?.GetValue(name) as string;
            }
        }

        public void SetRegKey(string name, string value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(_keyPath))
            {
                key.SetValue(name, value);
            }
        }
    }
}
