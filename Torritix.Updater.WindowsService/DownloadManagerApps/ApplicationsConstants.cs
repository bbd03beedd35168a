using Torritix.Updater.Core;
using System;

namespace Torritix.Updater.WindowsService.DownloadManagerApps
{
    public static class ApplicationsConstants
    {
        /// <summary>
        /// Typically %ALLUSERSPROFILE% meaning:   C:\ProgramData\Torritix\Update\
        /// </summary>
        public const string AppDataSubDirectory = @"Torritix\Update\";

        /// <summary>
        /// The maximum size of the TrayApp log.
        /// </summary>
        public const int MaxLogFileSizeInBytes = 5 * 1024 * 1024;

        /// <summary>
        /// A guid that defines our application guid
        /// </summary>
        public const string AppGuid = "4ba1b198-e404-464d-a24b-559f44d04b2a";

        public const string WinSvcName = @"TorritixUpdate";

        /// <summary>
        /// This is the name of the pipe that will be used to create our windows service receiver
        /// This has a guid in it to make it unique 
        /// 
        /// Can be up to 256 characters long on Win 7 / Win 2008, but 108 characters on Windows 2003 & XP
        /// We use the guid of our own app to make it unique
        /// </summary>
        public const string WinSvcPipeName = "WinSvcReceiverPipe_" + AppGuid;

        /// <summary>
        /// This is the name of the endpoint that will be used to receive data back from our app
        /// This has a guid in it to make it unique 
        /// </summary>
        public const string WinSvcEndpointName = @"Receiver_81f42de8-08ec-4cbb-b187-e1f321ec5aaf";

        /// <summary>
        /// This is just a simple auth key to ensure that the caller has the same understanding of our 
        /// service contract as we originally intended
        /// </summary>
        public const string WcfAuthKey = @"<WCF_AUTH_KEY>";


        /// <summary>
        /// We've had a race condition with our PnP event handler and our service app handler
        /// so we'll make our service look like it's starting slow for the first time. No big
        /// deal to the user really but it could be nice; it basically allows our 
        /// service2 win service to remain running while we give the user a chance to 
        /// disconnect and reconnect their device. 
        /// </summary>
        public const int ServiceStartDelayMs = 2000;

        public const string AppName = "Update";

        public const string AppNameFull = "Torritix Update";

        public const string ManufacturerName = "Torritix";

        public const string ManufacturerNameFull = "Torritix, Inc";

        /// <summary>
        /// The full display name of the application.
        /// </summary>
        public static string AppDisplayName
        {
            get
            {
                return ApplicationsConstants.AppNameFull;
            }
        }

        public static string AppDataPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), ApplicationsConstants.AppDataSubDirectory);
        /// <summary>
        /// Where we'll log to
        /// By Default for Vista/Win 7:  c:\ProgramData\Torritix\Update\Logs
        /// </summary>
        public static string LogPath = System.IO.Path.Combine(AppDataPath, @"Logs\");

        public static readonly string MainLogFileName = System.IO.Path.Combine(ApplicationsConstants.LogPath, string.Format(@"TrayApp ({0}).log", Environment.UserName));

        /// <summary>
        /// The file to write the service startup and shutdown data to
        /// </summary>
        public static readonly string ServiceLogFileName = System.IO.Path.Combine(ApplicationsConstants.LogPath, "Service.Log");

        /// <summary>
        /// Define the URI to our named pipe binding
        /// </summary>
        public static string WinSvcPipeBaseUri = @"net.pipe://localhost/";

        /// <summary>
        /// Define the max size of the WCF buffer for receiving our data
        /// </summary>
        public static readonly int BindingMaxBufferSize = (5 * 1024 * 1024);

        #region Default Configurations
        /// <summary>
        /// Configuration settings for the user - defaults only. Things like how often to check,
        /// how many downloads to perform at once, how verbose to log, etc
        /// </summary>
        public static class ConfigDefault
        {

            /// <summary>
            /// The default log level
            /// </summary>
            public const string LogLevel = "Info";

            /// <summary>
            /// The default number of simultaneous downloads
            /// </summary>
            public const string MaxSimultaneousDownloads = "1";

            /// <summary>
            /// The default count to how many times the app has run
            /// </summary>
            public const int RunCount = 0;

            #region OOBE settings

            /// <summary>
            /// The default min run count before OOBE operations trigger
            /// </summary>
            public const int MinRunCount = 3;


            /// <summary>
            /// The number of days after which our app will decide that our computer has become "dormant"
            /// If you've never run the app - OOBE operations will trigger no matter what.
            /// Otherwise, if it has not been run in this many days - OOBE operations will trigger after MinRunCount has been reached
            /// </summary>
            public const int NumDormantDays = 14;

            #endregion

            #region polling interval settings

            /// <summary>
            /// The number of minutes to wait before we poll icm server = 10 days (in minutes)
            /// </summary>
            public const int PollingIntervalMinutes = 60 * 24 * 10;

            #endregion

            /// <summary>
            /// Default flag to let the user decide whether to create a restore point when a BIOS or
            /// Driver is about to be installed.
            /// </summary>
            public const bool CreateRestorePointFlag = false;


            /// <summary>
            /// The name of the registry key that we can create to disable security check
            /// </summary>
            public const string DonotCheckDigitalSignaturesFlagRegKey = "DonotCheckDigitalSignaturesFlag";

            /// <summary>
            /// Determines whether we should check the digital signatures of downloaded 
            /// BIOSs and DUPs
            /// </summary>
            public static bool CheckDigitalSignaturesFlag
            {
                get
                {
                    return (!RegistryHelper.SettingExists(ApplicationsConstants.ConfigDefault.DonotCheckDigitalSignaturesFlagRegKey));
                }
            }
        }
        #endregion

        #region File Locations
        /// <summary>
        /// The file locations and other server oriented settings
        /// </summary>
        public static class File
        {
            /// <summary>
            /// This is a common name used to identify all Torritix Bits jobs. It will show
            /// up in track in the debugger. 
            /// </summary>
            public const string BitsJobsHeader = @"BITS_TorritixUpdateApps_";

            /// <summary>
            /// Typically %ALLUSERSPROFILE% meaning:   C:\ProgramData\Torritix\Update\
            /// </summary>
            public const string AppDataSubDirectory = @"Torritix\Update\";

            /// <summary>
            /// The maximum size of the TrayApp log.
            /// </summary>
            public const int MaxLogFileSizeInBytes = 5 * 1024 * 1024;

            /// <summary>
            /// Default Url to launch for additional support when user clicks link from tray.
            /// This string should be overridden using the registry key string below.
            /// </summary>
            public const string TorritixSupportUrl = "http://support.example/support";

            /// <summary>
            /// Url of the EULA page for a given language.
            /// </summary>
            public const string TorritixEulaUrl = "http://updates.example/noauth/eula/eula.{0}.htm";

            /// <summary>
            /// Default Catalog of Drviers that is 'sort of currently in place' for Driver and Bios updates at Torritix.
            /// This string should be overridden using the string below.
            /// </summary>
            public const string DefaultCatalogUriInProductMode = @"http://updates.example/Applications/catalogs/{0}.xml";

            /// <summary>
            /// Local host version that the programmer can use to get at api's.
            /// </summary>
            public const string DefaultCatalogUriInDevMode = @"http://localhost/SelfUpdateServer/catalogs/{0}.xml";


            /// <summary>
            /// Default Location of Drviers that is 'sort of currently in place' for Driver and Bios updates at Torritix.
            /// This string should be overridden using the string below.
            /// </summary>
            public const string DefaultDUPsUriInProductMode = @"http://updates.example/Applications/downloads/";

            /// <summary>
            /// Local host version that the programmer can use to get at api's.
            /// </summary>
            public const string DefaultDUPsUriInDevMode = @"http://localhost/SelfUpdateServer/applications/downloads/";



            /// <summary>
            /// Local host version that the programmer can use to get at api's.
            /// </summary>
            private const string DUPsUriInDevModeRegKey = @"DevServerCatalogUri";

            /// <summary>
            /// Local host version that the programmer can use to get at api's.
            /// </summary>
            private const string CatalogUriInDevModeRegKey = @"DevServerDUPsUri";

            private const string UseDevServerRegKey = "UseDevServer";

            private const string UseDevWhoAmIRegKey = "UseDevWhoAmI";

            public static bool IsWhoAmIInDevMode
            {
                get { return RegistryHelper.SettingExists(File.UseDevWhoAmIRegKey); }
            }
            
            /// <summary>
            /// Test to see if the Registry hack to use the dev server
            /// exists
            /// </summary>
            public static bool IsUpdateServerInDevMode { get { return RegistryHelper.SettingExists(File.UseDevServerRegKey); } }

            public static string DUPsUri { get { return (IsUpdateServerInDevMode) ? ApplicationsConstants.File.DUPsUriInDevMode : ApplicationsConstants.File.DefaultDUPsUriInProductMode; } }

            public static string CatalogUri { get { return IsUpdateServerInDevMode ? CatalogUriInDevMode : DefaultCatalogUriInProductMode; } }

            public static string CatalogUriInDevMode
            {
                get
                {
                    var catalogUri = DefaultCatalogUriInDevMode;
                    try
                    {
                        catalogUri = RegistryHelper.GetSetting(File.DUPsUriInDevModeRegKey, DefaultCatalogUriInDevMode).ToString();
                    }
                    catch { }
                    return catalogUri;
                }
            }

            public static string DUPsUriInDevMode
            {
                get
                {
                    var catalogUri = DefaultDUPsUriInDevMode;
                    try
                    {
                        catalogUri = RegistryHelper.GetSetting(File.CatalogUriInDevModeRegKey, DefaultDUPsUriInDevMode).ToString();
                    }
                    catch { }
                    return catalogUri;
                }
            }

            /// <summary>
            /// Local application data folder where the UI will pull the new catalog files.
            /// </summary>
            public static string AppDataPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), ApplicationsConstants.AppDataSubDirectory);

            /// <summary>
            /// Where we'll log to
            /// By Default for Vista/Win 7:  c:\ProgramData\Torritix\Update\Logs
            /// </summary>
            public static string LogPath = System.IO.Path.Combine(ApplicationsConstants.AppDataPath, @"Logs\");

            /// <summary>
            /// Where the files actually download locally for this tray application.
            /// </summary>
            public static string DownloadsPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), ApplicationsConstants.AppDataSubDirectory+"Downloads\\Apps");

            /// <summary>
            /// The command line switch that we provide to the eula window to let it know to display kself
            /// </summary>
            public static readonly string EulaCommandLineSwitch = @"/ShowWindow";

            public static readonly string ShellExecuteExe = "ShellExecute.exe";

            public static readonly string ManualInstallBatchFileName = "install.cmd";

            public static readonly string InstallSilentInstallCommandLineSwitch = "/s";
            
            
        }


        #endregion

        public class InstallType
        {
            public const int Factory = 0;
            public const int Manual = 1;
        }

        #region Config Keys

        /// <summary>
        /// This is the key that we use to store application settings that are persisted 
        /// between reboots.
        /// </summary>
        public static class ConfigKey
        {
            /// <summary>
            /// Registries that house general support software, serial number code for the system 
            /// being run on, drivers, PC-Doctor etc...
            /// </summary>
            public const string SupportSoftwareRegKey = @"HKEY_LOCAL_MACHINE\Software\TORRITIX\SupportSoftware";

            public const string uninstall64RegKey = @"software\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
            public const string uninstall32RegKey = @"software\Microsoft\Windows\CurrentVersion\Uninstall";
            /// <summary>
            /// A persistent config setting that tells us if the user acknowledged the claimer window for our EULA window
            /// </summary>
            public const string UserAgreedToEula = "UserAgreedToEula";

            /// <summary>
            /// A persistent config setting that tells us if the app should automatically check for BIOSes, Drivers, etc
            /// </summary>
            public const string AutoCheckEnabled = "AutoCheckEnabled";

            /// <summary>
            /// A persistent config setting that tells us if the App to know when it was OOBEed
            /// </summary>
            public const string OobeDate = "OobeDate";

            /// <summary>
            /// A persistent config setting that counts the number of times this app has been run
            /// </summary>
            public const string RunCount = "RunCount";

            public const string AppInstallType = "InstallType";

            public const string IntroBalloonShown = "IntroBalloonShown";

            /// <summary>
            /// Suppress UI is settings support that retrieves a system.xml file from a location.
            /// This xml contains configuration information about this system. Turning this on
            /// implies that this macine is being showcased in a retail environment and this
            /// program is not to interact with the user via user interface alerts.
            /// </summary>
            public const string SuppressUI = "SuppressUI";

            /// <summary>
            /// A PERsistent config setting that tells us the criticality of the update
            /// </summary>
            public const string Criticality = "Criticality";


            public const string PollingIntervalMinutes = "PollingIntervalMinutes";
        }
        #endregion

        public enum UpdateStatus
        {
            /// <summary>
            /// File has been found, is absent locally, and is ready to download.
            /// </summary>
            ReadyToDownload = 0,
            /// <summary>
            /// File has been tested to download, failed download, retry in many minutes. 
            /// </summary>
            DownloadFailed = 1,
            /// <summary>
            /// File has been tested to download, succeeded, 
            /// </summary>
            Downloaded = 2,
            /// <summary>
            /// File is present and has been tested to be ready for install.
            /// </summary>
            ReadyToInstall = 3,
            /// <summary>
            /// Installed successfully and determinges that no reboot of machine is required.
            /// </summary>
            Installed = 4,
            /// <summary>
            /// File install failed, retry at many minutes.
            /// </summary>
            InstallFailed = 5,
            /// <summary>
            /// Installed sucessfully and determines that a reboot is required to complete install, otherwiser ready for next install.
            /// </summary>
            InstalledRebootRequired = 6,

        }


    }
}
