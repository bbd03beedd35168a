/*
 * Drives the update service from the tray's side by calling the static handlers of
 * UiTorritixUpdateWcfSession and UiTorritixUpdateAppsWcfSession directly, then polling the
 * controller's AppState, the download list or the file system until the expected outcome appears.
 * Downloads come from the shared TestServer, which answers driver and application URLs from its
 * map and can hold one URL's answer behind a gate to keep a download in flight. The constructor
 * starts the controller once per process and gives each test a fresh downloads folder, and Dispose
 * opens the gate again so a held request does not outlive its test. One test instead launches the
 * built service under mono-service and reads its log.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Torritix.Updater.Core;
using Torritix.Updater.Core.Drivers.Models;
using Torritix.Updater.Core.WCF;
using Torritix.Updater.WindowsService;
using Torritix.Updater.WindowsService.DownloadManagerApps;
using Torritix.Updater.WindowsService.DownloadManagerImpl;
using Xunit;
using PnpDevice = Torritix.Updater.Core.Drivers.Models.DeviceDrivers.PnpDevice;

namespace Torritix.Updater.Tests
{
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// Guards _controllerStarted: xUnit builds a new ServiceTests for every test, so this
        /// static flag is what limits Controller.Instance.Initialize to one call per process.
        /// </summary>
        private static readonly object Sync = new object();
        private static bool _controllerStarted;
        private readonly TestServer _server = TestServer.Instance;

        /// Controller.Initialize attaches the tray's handlers, then stops at the WCF host (not in Mono).
        public ServiceTests()
        {
            lock (Sync)
            {
                if (!_controllerStarted)
                    Controller.Instance.Initialize();
                _controllerStarted = true;
            }
            // Each test gets its own empty downloads folder, so a file left by an earlier test
            // can't make a File.Exists check pass.
            AppConstants.File.DownloadsPath = Helpers.NewTempDir();
            // Clears the record of installed packages, so checks on SuccessfulDUPInstalls see only
            // this test's installs.
            State.Default.SuccessfulDUPInstalls = null;
        }

        private static AppState AppState
        {
            get { return Controller.Instance.AppStateData.AppState; }
        }

        /// <summary>
        /// Makes a package look like the result of a scan: DriverUpdatesFound holds just this
        /// device, and when served is true the proxy answers its DownloadUrl with this test
        /// assembly as the installer.
        /// </summary>
        private PnpDevice FoundByScan(string packageId, string file, bool served)
        {
            PnpDevice device = DownloadTests.Driver(packageId, file);
            if (served)
                _server.Add(device.DownloadUrl, Helpers.Installer());
            State.Default.DriverUpdatesFound = new PnpDeviceList { PnPDeviceList = new List<PnpDevice> { device } };
            return device;
        }

        private static IDownloadObject DownloadOf(PnpDevice device)
        {
            IDownloadObject item = null;
            // Polls the working list until a job with this device's package ID appears; the
            // assignment inside the lambda keeps the matching job, and WaitFor throws after 60
            // seconds if none shows up.
            Helpers.WaitFor(() => (item = State.Default.Downloads.WorkingList.FirstOrDefault(d => d.PId == device.packageID)) != null, "the download job");
            return item;
        }

        [Fact]
        public void TrayDownloadsThenInstallsTheUpdatesFound()
        {
            PnpDevice device = FoundByScan("CTRL1", "dup_0.exe", true);
            // The tray names updates by UniqueID, which here is the device's PnP ID string.
            var updates = new List<Update> { new Update { UniqueID = device.pnpIdString } };

            // Downloading must end in ReadyToInstall with the file present; installing must then
            // end in UpdatesComplete, mark the single Update Installed and record the package's
            // RemoteFilePath among successful installs.
            UiTorritixUpdateWcfSession.OnDownload(updates);
            Helpers.WaitFor(() => AppState == AppState.ReadyToInstall, "ReadyToInstall");
            Assert.True(File.Exists(device.LocalDestinationFile));

            UiTorritixUpdateWcfSession.OnInstall(updates);
            Helpers.WaitFor(() => AppState == AppState.UpdatesComplete, "UpdatesComplete");
            Assert.Equal(UpdateStatus.Installed, Controller.Instance.AppStateData.Updates.Single().Status);
            Assert.Contains(device.RemoteFilePath, State.Default.SuccessfulDUPInstalls.Cast<string>());
        }

        /// A download of a package found by a scan whose server holds the answer until the test ends.
        private IDownloadObject StartHeldDownload(string packageId, string file)
        {
            PnpDevice device = FoundByScan(packageId, file, true);
            // HeldUrl is set and the gate closed before the download starts, so the first request
            // for this URL blocks in Serve until Gate.Set.
            _server.HeldUrl = device.DownloadUrl;
            _server.Gate.Reset();
            UiTorritixUpdateWcfSession.OnDownload(new List<Update> { new Update { UniqueID = device.pnpIdString } });
            return DownloadOf(device);
        }

        public void Dispose()
        {
            // HeldUrl is cleared before the gate opens, so a request still blocked is answered and
            // no later request is held.
            _server.HeldUrl = null;
            _server.Gate.Set();
        }

        [Fact]
        public void TrayPausesAndResumesADownload()
        {
            IDownloadObject download = StartHeldDownload("CTRL2", "dup_2.exe");
            // Connecting is the state the job sits in while the proxy holds its request; the pause
            // is sent only once it is reached.
            Helpers.WaitFor(() => download.State == GenericDownloadState.Connecting, "Connecting");

            UiTorritixUpdateWcfSession.OnPauseAllOperations();
            Helpers.WaitFor(() => download.State == GenericDownloadState.Stopped, "Stopped");
            // The gate opens only after the job has stopped, so the resumed download gets the
            // whole file, and the byte comparison checks it matches what the proxy served.
            _server.Gate.Set();
            UiTorritixUpdateWcfSession.OnResumeAllOperations();

            Helpers.WaitFor(() => AppState == AppState.ReadyToInstall, "ReadyToInstall");
            Assert.Equal(Helpers.Installer(), File.ReadAllBytes(download.LinkedPnpDevice.LocalDestinationFile));
        }

        [Fact]
        public void TrayCancelsADownload()
        {
            IDownloadObject download = StartHeldDownload("CTRL3", "dup_3.exe");
            // The request is still held at the proxy, so the controller reports Downloading.
            Assert.Equal(AppState.Downloading, AppState);

            UiTorritixUpdateWcfSession.OnCancelDownloads();

            // These asserts run straight after OnCancelDownloads returns, with no waiting, so
            // cancellation must be finished by then: Canceled state, Cancelled job and an empty
            // working list.
            Assert.Equal(AppState.Canceled, AppState);
            Assert.Equal(GenericDownloadState.Cancelled, download.State);
            Assert.Empty(State.Default.Downloads.WorkingList);
            // Releases the held request before checking that no file was left at the device's
            // destination.
            _server.Gate.Set();
            Assert.False(File.Exists(download.LinkedPnpDevice.LocalDestinationFile));
        }

        [Fact]
        public void TraySettingsStateAndPingReachTheService()
        {
            UiTorritixUpdateWcfSession.OnSetCriticalityFilter(CriticalityFilter.UrgentOnly);
            UiTorritixUpdateWcfSession.OnSetIntAppSetting(AppConstants.ConfigKey.AutoCheckEnabled, 1);
            UiTorritixUpdateWcfSession.OnSetStringAppSetting(AppConstants.ConfigKey.IntroBalloonShown, "1");
            UiTorritixUpdateWcfSession.OnRequestState();

            // The UrgentOnly filter is expected to be stored as 1 under Criticality, and the
            // string "1" for IntroBalloonShown to read back as the integer 1.
            Assert.Equal(1, RegistryHelper.GetSetting(AppConstants.ConfigKey.Criticality, 2));
            Assert.Equal(1, RegistryHelper.GetSetting(AppConstants.ConfigKey.AutoCheckEnabled, 0));
            Assert.Equal(1, RegistryHelper.GetSetting(AppConstants.ConfigKey.IntroBalloonShown, 0));
            // The ping answer must be the version string of the assembly that holds Controller.
            Assert.Equal(typeof(Controller).Assembly.GetName().Version.ToString(), UiTorritixUpdateWcfSession.OnPingService("ping"));
            // Puts back 2, the same default the read above uses, so later tests don't run with the
            // urgent-only filter.
            RegistryHelper.SaveSetting(AppConstants.ConfigKey.Criticality, 2);
        }

        [Fact]
        public void InstallationManagerReadsTheExitCodes()
        {
            // Handlers append one line per event to a thread-safe collection, so events raised off
            // the test thread can be taken in order with TryTake.
            var events = new BlockingCollection<string>();
            EventHandler<OnInstallEventArgs> started = (s, e) => events.Add("started " + e.PnpDevice.packageID);
            // The completed line also records PendingEventsCount at that moment; the expectation
            // below has it fall 3, 2, 1 as the packages finish, and 0 at the end.
            EventHandler<OnInstallEventArgs> completed = (s, e) => events.Add(string.Format("completed {0} {1} {2}",
                e.PnpDevice.packageID, e.Installed, InstallationManager.Instance.PendingEventsCount));
            EventHandler<OnInstallEventArgs> interrupted = (s, e) => events.Add("interrupted " + e.PnpDevice.packageID);
            IInstallationManager installer = InstallationManager.Instance;
            installer.InstallStarted += started;
            installer.InstallCompleted += completed;
            installer.InstallInterrupted += interrupted;
            // Replaces the controller's update list with one Update per package in queue order, so
            // the status check below reads results by position.
            var updates = Controller.Instance.AppStateData.Updates = new List<Update>();
            try
            {
                // Per the expectations below, exit code 0 gives Installed, 2 gives
                // Complete_RebootRequired, 1 gives Failed, and 6 raises InstallInterrupted and
                // leaves the status at Installing.
                foreach (int code in new[] { 0, 2, 1, 6 })
                {
                    PnpDevice package = DownloadTests.Driver("EXIT" + code, "dup_" + code + ".exe");
                    updates.Add(new Update { UniqueID = package.pnpIdString, Status = UpdateStatus.Installing });
                    Directory.CreateDirectory(package.LocalDestinationDirectory);
                    File.WriteAllBytes(package.LocalDestinationFile, Helpers.Installer());
                    installer.QueueForInstall(package);
                }
                installer.PingWorkingThread();

                var seen = new List<string>();
                string evt;
                // Takes at most the eight expected events, waiting up to 60 seconds for each, so a
                // missing event ends the loop and fails the comparison instead of hanging.
                while (seen.Count < 8 && events.TryTake(out evt, 60000))
                    seen.Add(evt);
                Assert.Equal(new[]
                {
                    "started EXIT0", "completed EXIT0 True 3",
                    "started EXIT2", "completed EXIT2 True 2",
                    "started EXIT1", "completed EXIT1 False 1",
                    "started EXIT6", "interrupted EXIT6"
                }, seen);
                Assert.Equal(new[] { UpdateStatus.Installed, UpdateStatus.Complete_RebootRequired, UpdateStatus.Failed, UpdateStatus.Installing }, updates.Select(u => u.Status).ToArray());
                // Only the two packages that installed are recorded, by their remote paths.
                Assert.Equal(new[] { "FOLDER/dup_0.exe", "FOLDER/dup_2.exe" }, State.Default.SuccessfulDUPInstalls.Cast<string>());
                Assert.Equal(0, installer.PendingEventsCount);
            }
            finally
            {
                // The manager is a shared instance, so handlers are removed even when an assert
                // fails; otherwise they would keep collecting events from later tests.
                installer.InstallStarted -= started;
                installer.InstallCompleted -= completed;
                installer.InstallInterrupted -= interrupted;
            }
        }

        [Fact]
        public void ApplicationsEndpointDownloadsAndInstallsAnApp()
        {
            // The endpoint is initialized first, then its downloads folder is swapped for a fresh
            // one and the app's file is served at DUPsUri plus its relative path.
            var endpoint = new ApplicationsSelfUpdateController();
            endpoint.Initialize();
            ApplicationsConstants.File.DownloadsPath = Helpers.NewTempDir();
            _server.Add(ApplicationsConstants.File.DUPsUri + "apps/app_2.exe", Helpers.Installer());
            ApplicationContract app = DownloadTests.App("SELF1", "apps/app_2.exe");
            var manifest = new ApplicationManifestContract();
            manifest.Applications.Add(app);

            // The download runs in the background, so the test waits for the file; the install
            // results are then read straight after OnInstallUpdatesAsync returns.
            UiTorritixUpdateAppsWcfSession.OnDownloadUpdatesAsync("clientS", manifest);
            Helpers.WaitFor(() => File.Exists(app.DownloadFilepath), "the application's file");
            UiTorritixUpdateAppsWcfSession.OnInstallUpdatesAsync("clientS", manifest);

            // app_2.exe exits with 2, which the apps path reports as InstalledRebootRequired, with
            // the code in its message.
            Assert.Equal("InstalledRebootRequired", app.InstallStatus);
            Assert.Contains("code 2", app.InstallMessage);
            // The check for new updates runs against the served catalogs; only that it returns
            // without throwing is tested here.
            AppUpdateTests.ServeCatalogs();
            UiTorritixUpdateAppsWcfSession.OnCheckForNewUpdates("clientS", "XPS 13 9343", "us", "tool", "", "W764");
            // A client whose ServiceShuttingDown throws is registered before a working one, so the
            // shutdown notice must still reach clientL after clientF fails.
            new AppsClient { Fails = true }.Connect("clientF");
            var listening = new AppsClient();
            UiTorritixUpdateAppsWcfSession session = listening.Connect("clientL");
            // Once the endpoint and the session are disposed, clientL must have received
            // ServiceShuttingDown.
            endpoint.Dispose();
            session.Dispose();
            Assert.True(listening.ShutdownSeen);
        }

        [Fact]
        public void MonoServiceRunsTheServiceUpToTheWcfHost()
        {
            // Only log text written after this run starts counts; the current length is the offset
            // LogSince reads from.
            string log = Path.Combine(AppConstants.File.LogPath, "Service.log");
            long start = new FileInfo(log).Length;
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // A lock file in a new temp folder is passed with -l, so a lock left by another run
            // can't block this one; --no-daemon keeps the service in the started process.
            var startInfo = new ProcessStartInfo("mono-service", "--no-daemon -l:" + Path.Combine(Helpers.NewTempDir(), "service.lock") + " TorritixUpService.exe")
                { WorkingDirectory = dir, UseShellExecute = false };
            string text = "";
            using (Process service = Process.Start(startInfo))
            {
                try
                {
                    // Re-reads the new log text every 50 ms until the service logs its shutdown,
                    // keeping the last text read for the asserts.
                    Helpers.WaitFor(() => (text = Helpers.LogSince(log, start)).Contains("Service shutting down."), "the service to stop");
                }
                finally
                {
                    // Kill runs in finally, so the service is ended even when WaitFor times out.
                    service.Kill();
                }
            }
            // The log must show startup, the installation manager being initialized, an exception
            // trace through CommunicationObject.Open and the controller stopping the service.
            Assert.Contains("Service starting.", text);
            Assert.Contains("Initializing Installation Manager", text);
            Assert.Contains("at System.ServiceModel.Channels.CommunicationObject.Open", text);
            Assert.Contains("Controller did not initialize; stopping the service.", text);
        }
    }

    /// A program connected to the applications endpoint, as the WCF host joins its session.
    internal class AppsClient : ITorritixUpdateAppsWcfSessionCallbacks
    {
        /// <summary>
        /// Each DownloadUpdatesStatus call adds its list here in arrival order.
        /// </summary>
        public readonly BlockingCollection<List<ApplicationDownloadJobContract>> Statuses = new BlockingCollection<List<ApplicationDownloadJobContract>>();
        /// <summary>
        /// When set, ServiceShuttingDown throws instead of recording the notice.
        /// </summary>
        public bool Fails;
        public bool ShutdownSeen;

        public UiTorritixUpdateAppsWcfSession Connect(string uniqueId)
        {
            const BindingFlags fields = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
            Type type = typeof(UiTorritixUpdateAppsWcfSession);
            // Builds a session without running any constructor, then fills in by reflection the
            // private fields it needs.
            var session = (UiTorritixUpdateAppsWcfSession)FormatterServices.GetUninitializedObject(type);
            // Points the session's callback channel at this object, so notices sent to the session
            // land in the methods below.
            type.GetField("_callbackChanel", fields).SetValue(session, this);
            type.GetField("uniqueId", fields).SetValue(session, uniqueId);
            // Adds the session to the static Clients list while holding the static ClientsSync
            // object.
            lock (type.GetField("ClientsSync", fields).GetValue(null))
                ((List<UiTorritixUpdateAppsWcfSession>)type.GetField("Clients", fields).GetValue(null)).Add(session);
            return session;
        }

        public void ServiceShuttingDown()
        {
            if (Fails)
                throw new InvalidOperationException("The client has gone.");
            ShutdownSeen = true;
        }

        public void DownloadUpdatesStatus(List<ApplicationDownloadJobContract> appUpdates)
        {
            Statuses.Add(appUpdates);
        }

        /// <summary>
        /// The remaining callbacks are accepted and ignored.
        /// </summary>
        public void AllAppUpdates(ApplicationManifestContract appUpdates) { }
        public void NewAppUpdates(ApplicationManifestContract appUpdates) { }
        public void InstallUpdatesDone(ApplicationManifestContract appUpdates) { }
        public void InitializeComplete(bool successful) { }
    }
}
