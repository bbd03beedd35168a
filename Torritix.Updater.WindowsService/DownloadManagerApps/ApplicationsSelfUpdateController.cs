/*
 * Initialize points the static handler delegates of UiTorritixUpdateAppsWcfSession at the code
 * here, then hosts that session type on a named pipe. A request arriving over the pipe is routed
 * to the updates manager, the download manager, the registry or the installer. Answers go back
 * through the session's static helpers, keyed by the caller's unique ID. Dispose warns connected
 * clients before the host is closed.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using log4net;
using Torritix.Updater.Core;

namespace Torritix.Updater.WindowsService.DownloadManagerApps
{
    /// Serves the applications self-update endpoint: other programs check for, download and install
    /// their updates through the service.
    public class ApplicationsSelfUpdateController : IDisposable
    {
        private static readonly ILog Log = Logging.GetWinServiceLogger();

        private readonly ApplicationsUpdatesManager _updatesManager = new ApplicationsUpdatesManager();
        private ApplicationsDownloadManager _downloadManager;
        private ServiceHost _host;

        public void Initialize()
        {
            // The handlers below read _downloadManager when they are invoked, so it must be set
            // before the host opens.
            _downloadManager = new ApplicationsDownloadManager();
            // Every delegate is assigned before the host is opened, so the first request can never
            // reach an unset handler.
            UiTorritixUpdateAppsWcfSession.OnInitialize = OnInitialize;
            UiTorritixUpdateAppsWcfSession.OnCheckForAllUpdates = (id, productId) =>
                UiTorritixUpdateAppsWcfSession.AllAppUpdates(id, Check(() => _updatesManager.CheckForAllUpdates(productId)));
            UiTorritixUpdateAppsWcfSession.OnCheckForNewUpdates = (id, productId, region, appId, appVersion, osVersion) =>
                UiTorritixUpdateAppsWcfSession.NewAppUpdates(id, Check(() => _updatesManager.CheckForNewUpdates(productId, region, appId, appVersion, osVersion)));
            UiTorritixUpdateAppsWcfSession.OnDownloadUpdatesAsync = OnDownloadUpdates;
            UiTorritixUpdateAppsWcfSession.OnInstallUpdatesAsync = OnInstallUpdates;
            // The auto-update choice is stored as 1 or 0 rather than as a bool.
            UiTorritixUpdateAppsWcfSession.OnSetAutoAppUpdate = (id, turnOn) => RegistryHelper.SaveSetting(AppConstants.ConfigKey.AutoUpdateApps, turnOn ? 1 : 0);
            UiTorritixUpdateAppsWcfSession.OnGetAllDownloadJobs = id =>
                UiTorritixUpdateAppsWcfSession.DownloadUpdatesStatus(id, _downloadManager.GetAllDownloadJobsForWCFClient(id));
            UiTorritixUpdateAppsWcfSession.OnCancelDownloadJobs = (id, jobs) => _downloadManager.CancelCurrentJobs(jobs);
            UiTorritixUpdateAppsWcfSession.OnPauseDownloadJobs = (id, jobs) => _downloadManager.PauseCurrentJobs(jobs);
            UiTorritixUpdateAppsWcfSession.OnResumeDownloadJobs = (id, jobs) => _downloadManager.ResumeSuspendedJobs(jobs);
            UiTorritixUpdateAppsWcfSession.OnAcknowledgeCompletedJobs = id => _downloadManager.AcknowledgeCompletedJobs();

            try
            {
                _host = new ServiceHost(typeof(UiTorritixUpdateAppsWcfSession), new Uri(ApplicationsConstants.WinSvcPipeBaseUri + ApplicationsConstants.WinSvcPipeName));
                // Ordered delivery with infinite inactivity and receive timeouts keeps an idle
                // client's session open indefinitely, so later callbacks can still reach it.
                var reliable = new ReliableSessionBindingElement { Ordered = true, InactivityTimeout = TimeSpan.MaxValue };
                var binding = new CustomBinding(reliable, new NamedPipeTransportBindingElement()) { ReceiveTimeout = TimeSpan.MaxValue };
                _host.AddServiceEndpoint(typeof(ITorritixUpdateAppsWcfSession), binding, ApplicationsConstants.WinSvcEndpointName);
                _host.Open();
            }
            catch (Exception exc)
            {
                // The failure is logged, not thrown: the service keeps running without this
                // endpoint, and Dispose then skips closing the host because it is not in the
                // Opened state.
                Log.Fatal("Error opening the applications self-update endpoint", exc);
            }
        }

        private static bool OnInitialize(string uniqueID, string key)
        {
            // The key must match the constant exactly; the comparison is ordinal and
            // case-sensitive. The caller is told the result, and the result is also returned.
            bool accepted = key == ApplicationsConstants.WcfAuthKey;
            Log.InfoFormat("Application {0} connected; key {1}.", uniqueID, accepted ? "accepted" : "refused");
            UiTorritixUpdateAppsWcfSession.InitializeComplete(uniqueID, accepted);
            return accepted;
        }

        /// The check's answer; null, as for no updates, when the check fails.
        private static ApplicationManifestContract Check(Func<ApplicationManifestContract> check)
        {
            try
            {
                return check();
            }
            catch (Exception ex)
            {
                Log.Error("Error checking for application updates", ex);
                return null;
            }
        }

        private void OnDownloadUpdates(string uniqueID, ApplicationManifestContract applications)
        {
            // Each application is started on its own. One that throws is logged, and the rest are
            // still queued. No reply is sent from here; clients read progress through
            // GetAllDownloadJobs.
            foreach (ApplicationContract app in applications.Applications)
            {
                try
                {
                    _downloadManager.DownloadApplication(uniqueID, app);
                }
                catch (Exception ex)
                {
                    Log.Error(string.Format("Error downloading {0}", app.ApplicationId), ex);
                }
            }
        }

        /// Runs each application's downloaded file and answers with the install status of each.
        private static void OnInstallUpdates(string uniqueID, ApplicationManifestContract applications)
        {
            foreach (ApplicationContract app in applications.Applications)
            {
                int exitCode;
                try
                {
                    // The file path goes through EnsureWithinDownloadsPath before anything runs.
                    // Any exception from that check or from the run marks only this application as
                    // failed and does not stop the loop.
                    exitCode = InstallationManager.Run(ApplicationsDownloadManager.EnsureWithinDownloadsPath(app.DownloadFilepath), app.IsSilentInstall);
                }
                catch (Exception ex)
                {
                    Log.Error(string.Format("Not installing {0}", app.ApplicationId), ex);
                    exitCode = DupReturnCode.UNSUCCESSFUL;
                }
                // For example, SUCCESSFUL gives "Installed", REBOOT_REQUIRED or REBOOTING_SYSTEM
                // give "InstalledRebootRequired", and any other code gives "InstallFailed". The
                // status is stored as the enum name.
                app.InstallStatus = (exitCode == DupReturnCode.SUCCESSFUL ? ApplicationsConstants.UpdateStatus.Installed
                    : exitCode == DupReturnCode.REBOOT_REQUIRED || exitCode == DupReturnCode.REBOOTING_SYSTEM ? ApplicationsConstants.UpdateStatus.InstalledRebootRequired
                    : ApplicationsConstants.UpdateStatus.InstallFailed).ToString();
                app.InstallMessage = string.Format("The installer exited with code {0}.", exitCode);
            }
            // One answer is sent after every application has run, carrying the same manifest with
            // each status and message filled in.
            UiTorritixUpdateAppsWcfSession.InstallUpdatesDone(uniqueID, applications);
        }

        public void Dispose()
        {
            // Clients are warned while their channels are still open, before the host is closed.
            UiTorritixUpdateAppsWcfSession.ServiceShuttingDown();
            // The host is closed only when it is Opened, which covers both a host that failed to
            // open and a second Dispose after the field was cleared.
            if (_host != null && _host.State == CommunicationState.Opened)
                _host.Close();
            _host = null;
        }
    }
}
