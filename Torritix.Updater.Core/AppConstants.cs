/*
 * Holds the shared identifiers, file system locations, update catalog URLs, registry value names
 * and default settings used across the updater. The static fields in the nested classes are
 * computed when the type is initialised, partly from the machine's special folders. The others are
 * literals.
 */
using System;
using System.IO;

namespace Torritix.Updater.Core
{
    public static class AppConstants
    {
        /// <summary>
        /// Returns AppNameFull, so both always give the same text.
        /// </summary>
        public static string AppDisplayName 
        { 
            get
            {
                return AppConstants.AppNameFull; 
            } 
        }
        public const string AppGuid = "bd5d44ff-a0bc-4622-b81e-bacef87eb02e";
        public const string WinSvcName = "TorritixUpdate";
        public const string WinSvcPipeName = "WinSvcReceiverPipe_4e9dbae5-7d0b-4c6f-af63-2dfcae65839d";
        public const string WinSvcEndpointName = "Receiver_308fb0b1-585f-404c-abb4-6bedfed90039";
        public const string WcfAuthKey = "YOUR_WCF_AUTH_KEY";
        /// <summary>
        /// Unlike the constants around it, this is a writable static field whose value can be
        /// changed at run time.
        /// </summary>
        public static string WinSvcPipeBaseUri = @"net.pipe://localhost/";

        public const string AppName = "Update";
        public const string AppNameFull = "Torritix Update";
        public const string ManufacturerName = "Torritix";
        public const string DaesApiKey = "YOUR_API_KEY";
        public const string DaesSecretKey = "YOUR_SECRET_KEY";
        /// <summary>
        /// User is an alias of Manual, so both are stored as 1 and cannot be told apart once saved.
        /// </summary>
        public class InstallType
        {
            public const int Factory = 0;
            public const int Manual = 1;
            public const int User = Manual;
        }

        public static class File
        {
            public const string AppDataSubDirectory = @"Torritix\Update\";
            
            /// <summary>
            /// This is typically C:\ProgramData\Torritix\Update\. The trailing backslash on the
            /// subdirectory keeps the folder form when further names are combined with it.
            /// </summary>
            public static string AppDataPath = Path.Combine(
                                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                    AppDataSubDirectory);
            public static string LogPath = Path.Combine(AppDataPath, @"Logs\");
            /// <summary>
            /// The 32 variants resolve through the System folder, which WOW64 redirects for 32-bit
            /// processes. The 64 variants use Sysnative, the alias that lets a 32-bit process reach
            /// the real System32.
            /// </summary>
            public static string RegPageUserChoicesFile32 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"OOBE\info\userchoices.xml");
            public static string RegPageUserChoicesFile64 = @"C:\Windows\Sysnative\OOBE\info\userchoices.xml";
            public static string TorritixEULAFile32 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"OOBE\info\Linkfile1.rtf");
            public static string TorritixEULAFile64 = @"C:\Windows\Sysnative\OOBE\info\Linkfile1.rtf";
            
            /// <summary>
            /// This is a fixed literal, not derived from CommonApplicationData. AppConfigUtil
            /// treats it as the root that every installer download must stay inside.
            /// </summary>
            public static string DownloadsPath = @"C:\ProgramData\Torritix\Update\Downloads";

            /// <summary>
            /// 5242880 is 5 × 1024 × 1024 bytes, i.e. 5 MiB.
            /// </summary>
            public const int MaxLogFileSizeInBytes = 5242880;
            public const string TorritixSupportUrl = "http://support.example/support";
            public const string DUPsUri = @"http://updates.example/Downloads/";
            public const string DUPsDlUri = @"http://downloads.example/";
            public const string CatalogTestUri = @"http://staging.example/noauth/dnd/catalog/Products.gz";
            /// <summary>
            /// The {0} placeholder is meant for string.Format. The Test variants point at staging,
            /// the plain ones at production.
            /// </summary>
            public const string DevicesTestUri = @"http://staging.example/noauth/dnd/devices/{0}.gz";
            public const string DriversTestUri = @"http://staging.example/noauth/dnd/Drivers/{0}.gz";
            public const string CatalogUri = @"http://updates.example/Catalog/Products.gz";
            public const string DevicesUri = @"http://updates.example/Catalog/Devices/{0}.gz";
            public const string DriversUri = @"http://updates.example/Catalog/Drivers/{0}.gz";
            
            public static readonly string TrayAppExe = "TorritixUpTray.exe";
            public static readonly string WinSvcAdminExe = "TorritixUpServiceAdmin.exe";
            public static readonly string ShellExecuteExe = "ShellExecute.exe";
            public static readonly string ManualInstallBatchFileName = "install.cmd";
        }

        public static class ConfigKey
        {
            /// <summary>
            /// Only this entry is a full registry path including the hive. The two below are subkey
            /// paths, and the rest are value names.
            /// </summary>
            public const string SupportSoftwareRegKey = @"HKEY_LOCAL_MACHINE\Software\TORRITIX\SupportSoftware";
            /// <summary>
            /// Wow6432Node is where 64-bit Windows keeps the uninstall entries of 32-bit programs.
            /// </summary>
            public const string uninstall64RegKey = @"software\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
            public const string uninstall32RegKey = @"software\Microsoft\Windows\CurrentVersion\Uninstall";
            public const string UserAgreedToEula = "UserAgreedToEula";
            public const string AutoCheckEnabled = "AutoCheckEnabled";
            public const string OobeDate = "OobeDate";
            public const string LastPingDate = "LastPingDate";
            public const string RunCount = "RunCount";
            public const string AppInstallType = "InstallType";
            public const string IntroBalloonShown = "IntroBalloonShown";
            public const string SuppressUI = "SuppressUI";
            public const string Criticality = "Criticality";
            public const string PollingIntervalMinutes = "PollingIntervalMinutes";
            public const string AutoUpdateApps = "AutoUpdateApps";
        }

        public static class ConfigDefault
        {
            public const string LogLevel = "Info";
            public const int RunCount = 0;
            public const int NumDormantDays = 14;
            public const int PollingIntervalMinutes = 14400; //10 days
        }
    }
}
