using System;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;
using log4net;
using Microsoft.Win32;

namespace Torritix.Updater.WindowsService
{
    public static class MiscUtils
    {
        private static readonly ILog Log = Core.Logging.GetWinServiceLogger();

        /// The version that the device scan reads (WMI Win32_OperatingSystem), queried once it succeeds.
        private static readonly Lazy<Version> WindowsVersion = new Lazy<Version>(() =>
        {
            using (var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT Version FROM Win32_OperatingSystem"))
                return searcher.Get().Cast<ManagementObject>().Select(x => new Version(x["Version"].ToString())).First();
        }, LazyThreadSafetyMode.PublicationOnly);

        /// The running Windows' OS code as the catalogs write it (e.g. W764); empty when WMI fails or
        /// the map has none.
        public static string GetTorritixOsVersion()
        {
            Version version;
            try
            {
                version = WindowsVersion.Value;
            }
            catch (Exception ex)
            {
                Log.WarnFormat("Could not read the OS version: {0}", ex.Message);
                return string.Empty;
            }
            string architecture = Environment.Is64BitOperatingSystem ? "x64" : "x86";
            OperatingSystem os = OperatingSystemsMap.OperatingSystems.FirstOrDefault(o => o.Architecture == architecture
                && o.MajorVersion == version.Major.ToString() && o.MinorVersion == version.Minor.ToString());
            return os == null ? string.Empty : os.OSCode;
        }

        /// Windows' markers of a reboot that an installation still waits for.
        public static bool RebootIsPending()
        {
            using (RegistryKey cbs = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending"))
            using (RegistryKey wu = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"))
            using (RegistryKey sessionManager = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager"))
            {
                return cbs != null || wu != null || (sessionManager != null && sessionManager.GetValue("PendingFileRenameOperations") != null);
            }
        }

        /// True for dot-separated numbers such as 10.18.14.4264.
        public static bool ValidateDriverVersion(string version)
        {
            return version != null && Regex.IsMatch(version, @"^\d+(\.\d+)*$");
        }

        /// Keeps the digits and dots of a revision, e.g. "A05" becomes "05".
        public static string removeCharactersInRev(string revision)
        {
            return Regex.Replace(revision ?? string.Empty, @"[^\d\.]", string.Empty);
        }
    }
}
