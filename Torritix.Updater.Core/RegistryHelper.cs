using System;
using System.Globalization;
using Microsoft.Win32;

namespace Torritix.Updater.Core
{
    /// All settings are values of one registry key (names in AppConstants.ConfigKey).
    public static class RegistryHelper
    {
        private const string SettingsKey = @"SOFTWARE\" + AppConstants.ManufacturerName + @"\" + AppConstants.AppName;

        public static T GetSetting<T>(string name, T defaultValue)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SettingsKey))
                {
                    object value = key == null ? null : key.GetValue(name);
                    if (value == null)
                        return defaultValue;
                    return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
                }
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        public static void SaveSetting(string name, object value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SettingsKey))
            {
                if (value is DateTime)
                    value = ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
                key.SetValue(name, value);
            }
        }

        public static bool SettingExists(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SettingsKey))
            {
                return key != null && key.GetValue(name) != null;
            }
        }
    }
}
