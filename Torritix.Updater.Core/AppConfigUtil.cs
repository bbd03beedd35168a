/*
 * Fetches a four-line text configuration over HTTP, validates each line into an AppConfig,
 * compares the offered version with the running assembly's version, and downloads, verifies and
 * silently launches the MSI installer. GetAppConfig returns null on any failure rather than
 * throwing. The caller must therefore check for null before using the other two methods.
 * UpgradeIsRequired turns any exception into false, while UpgradeClient catches nothing and lets
 * download or path errors propagate. A downloaded installer is deleted if it fails either the hash
 * check or the signature check, so a later attempt downloads it again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using Torritix.Updater.Core.Localization;
using log4net;

namespace Torritix.Updater.Core
{
    public class AppConfigUtil
    {
        private static readonly ILog Log = Logging.GetWinServiceLogger();

        public static AppConfig GetAppConfig()
        {
            AppConfig appConfig = new AppConfig();
            string retVal = string.Empty;

            try
            {

                // The staging URL is tried only when this registry setting exists. An empty result
                // counts as failure and falls through to the production URL below.
                if (RegistryHelper.SettingExists("UseDevServer"))
                {
                    Log.InfoFormat("Getting app config from DEV SERVER URL.");
                    retVal = NetworkUtils.GetStringFromUrl("http://staging.example/noauth/dnd/AppConfig/torritix_update_appconfig_v1.txt");
                    if (retVal == string.Empty)
                        Log.InfoFormat("Failed to get app config from DEV SERVER URL;");          
                }
                if (retVal == string.Empty)
                {
                    Log.InfoFormat("Getting app config.");
                    retVal = NetworkUtils.GetStringFromUrl("http://updates.example/noauth/torritix_update_appconfig_v1.txt");
                }
                // This checks the character count of the whole response, not its line count. If
                // the text has fewer than four lines, indexing config below throws
                // IndexOutOfRangeException, which the outer catch turns into a null result.
                if (retVal.Length < 4)
                {
                    Log.Fatal("App config does not contain at least 4 lines.");
                    return null;
                }

                // The text is split on LF only, so with CRLF line endings each element keeps a
                // trailing CR, which counts toward the length checks below.
                string[] config = retVal.Split(new[] { "\n" }, StringSplitOptions.None);

                try
                {
                    // The Version constructor throws on text such as "abc" or "1". The catch turns
                    // that into a logged null result.
                    appConfig.AvailableVersion = new Version(config[0]);
                }
                catch (Exception)
                {
                    Log.FatalFormat("Invalid Version: '{0}'", config[0]);
                    return null;
                }

                // The Uri constructor throws on relative or malformed text, which the outer catch
                // handles. Only the plain http scheme passes the check, so an https URL is
                // rejected.
                Uri uriCheck = new Uri(config[1]);
                Uri uriResult;
                if (Uri.TryCreate(uriCheck.ToString(), UriKind.Absolute, out uriResult) && uriCheck.Scheme == Uri.UriSchemeHttp)
                    appConfig.AppUrl = uriResult.ToString();
                else
                {
                    Log.FatalFormat("Invalid URL: '{0}'", config[1]);
                    return null;
                }

                // This overwrites the normalised form assigned above, so AppUrl keeps the exact
                // text from the configuration.
                appConfig.AppUrl = config[1];


                // Only the length is checked; the characters themselves are not validated here.
                if (config[2].Length != 32)// hash should be 32 characters
                {
                    Log.FatalFormat("Invalid AppHash: '{0}'", config[2]);
                    return null;
                }
                appConfig.AppHash = config[2];

                int appPollingTime;
                // Any integer parses, including zero and negative values. No range is enforced.
                if (Int32.TryParse(config[3], out appPollingTime))
                {
                    appConfig.PollingIntervalMin = appPollingTime;
                }else
                {
                    Log.FatalFormat("Invalid Polling Time: '{0}'", config[3]);
                    return null;
                }
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Error getting/processing App Config: {0}", ex.Message);
                return null;
            }
            Log.Info("AppConfig processed.");
            return appConfig;
        }

        public static bool UpgradeIsRequired(AppConfig config)
        {
            try
            {
                Version currentVersion = Assembly.GetExecutingAssembly().GetName().Version;
                Log.InfoFormat("Current version: {0}; Available Version: {1}", currentVersion, config.AvailableVersion);

                if (config.AvailableVersion > currentVersion)
                    return true;

                return false;
            }
            catch (Exception)
            {
                // A null config or any other failure reports that no upgrade is needed.
                return false;
            }
        }

        public static bool UpgradeClient(AppConfig config)
        {
            Logging.WriteEventLogEntry(string.Format(Strings.EventLogEntryUpdateFound
                                                     , config.AvailableVersion), EventLogEntryType.Information);
            Log.InfoFormat("Upgrading software to version {0}.", config.AvailableVersion);
            Log.InfoFormat("Downloading installer: {0}", config.AppUrl);

            // The trailing backslash keeps the prefix check below from accepting a sibling folder
            // such as "Downloads2".
            string downloadsRoot = Path.GetFullPath(AppConstants.File.DownloadsPath).TrimEnd('\\') + "\\";
            string filename = Path.GetFullPath(AppConstants.File.DownloadsPath + "\\" + Path.GetFileNameWithoutExtension(config.AppUrl) + "\\" + Path.GetFileName(config.AppUrl));
            if (!filename.StartsWith(downloadsRoot, StringComparison.OrdinalIgnoreCase))
            {
                Log.FatalFormat("Invalid installer path: '{0}'", filename);
                return false;
            }
            if (!Directory.Exists(Path.GetDirectoryName(filename)))
                Directory.CreateDirectory(Path.GetDirectoryName(filename));
            // A file that already exists is reused without downloading. It still goes through the
            // hash and signature checks, so a bad cached copy is deleted and fetched again on a
            // later run.
            if (File.Exists(filename))
                Log.Info("Upgrade file already exists; not downloading.");
            else
            {
                // The web client adds the user-agent header and any system proxy. DownloadFile
                // failures are not caught here.
                using (TorritixUpdateWebClient wc = new TorritixUpdateWebClient())
                {
                    wc.DownloadFile(config.AppUrl, filename);
                }
                Log.Info("Download complete.");
            }

            //verify hash of msi			
            string msiHash = EncryptionUtils.ComputeHashString(filename);
            if (!EncryptionUtils.CompareHashValues(config.AppHash, msiHash))
            {
                Log.Fatal("Invalid hash for client upgrade.  Deleting file.");
                // A failed delete is only logged; the method still returns false.
                try
                {
                    Log.InfoFormat("Deleting {0} ", filename);
                    File.Delete(filename);
                }
                catch (Exception ex)
                {
                    Log.InfoFormat("Error deleting {0}: {1}", filename, ex.Message);
                }
                return false;
            }

            //verify signature against TORRITIX code signature
            if (!FileUtils.IsSignedByTorritix(filename))
            {
                Log.Fatal("Client upgrade is not torritix-signed. Deleting file.");
                try
                {
                    Log.InfoFormat("Deleting {0} ", filename);
                    File.Delete(filename);
                }
                catch (Exception ex)
                {
                    Log.InfoFormat("Error deleting {0}: {1}", filename, ex.Message);
                }
                return false;
            }

            // ALLUSERS=1 makes a per-machine install, and /qn with /norestart runs it with no UI
            // and no reboot. The log goes to AppDataPath, for example "Setup.msi_install_log.txt".
            string arguments = string.Format(@"/log ""{0}"" ALLUSERS=1 /qn /norestart /i ""{1}""", Path.Combine(AppConstants.File.AppDataPath, string.Format("{0}_install_log.txt", Path.GetFileName(config.AppUrl))), filename);
            ProcessStartInfo sinfo = new ProcessStartInfo("msiexec.exe", arguments) { RedirectStandardOutput = false, UseShellExecute = false };
            Log.InfoFormat("Starting upgrade: {0} {1}", "msiexec.exe", arguments);
            // msiexec is started without waiting, so true means the installer was launched, not
            // that it succeeded.
            Process.Start(sinfo);
            return true;
        }
    }
}
