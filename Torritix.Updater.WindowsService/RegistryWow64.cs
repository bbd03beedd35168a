using Microsoft.Win32;

namespace Torritix.Updater.WindowsService
{
    /// Opens a registry key in the 64-bit or the 32-bit view of the registry.
    public static class RegistryWow64
    {
        /// The key, e.g. "HKEY_LOCAL_MACHINE\software\...", or null when it does not exist.
        public static RegistryKey GetKeyFromKeyName(string keyName, RegistryView view, bool writable)
        {
            int separator = keyName.IndexOf('\\');
            RegistryHive hive = keyName.Substring(0, separator) == "HKEY_CURRENT_USER" ? RegistryHive.CurrentUser : RegistryHive.LocalMachine;
            RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view);
            return baseKey.OpenSubKey(keyName.Substring(separator + 1), writable);
        }
    }
}
