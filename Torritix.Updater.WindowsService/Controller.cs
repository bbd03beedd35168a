/*
 * Runs the update service's control loop and links the UI's WCF session to the download and
 * installation managers. Initialize subscribes to manager and session events and opens a
 * named-pipe WCF host. It then blocks until the app config arrives, may stop the service for a
 * client upgrade, and otherwise starts a worker thread. That thread runs a FIFO queue of actions:
 * when the queue is empty it queues a wait, and a manual poll during that wait queues a scan. A
 * scan publishes found updates; UI download and install requests then move each update through
 * Downloaded and Installing until ResetController runs and the state becomes UpdatesComplete.
 * AppStateData lives in State.Default, and each of its property changes is saved and, except for
 * Updates, pushed to the UI.
 */
namespace Torritix.Updater.WindowsService
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Reflection;
    using System.Security.Principal;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceProcess;
    using System.Threading;
    using Core;
    using Core.Drivers.Models;
    using static Core.Drivers.Models.DeviceDrivers;
    using Core.Localization;
    using Core.WCF;
    using DownloadManagerApps;
    using DownloadManagerImpl;
    using log4net;
    using k = Torritix.Updater.Core.AppConstants;

    /// <summary>
    /// Singleton controller for the service; reach it through Instance, and call Initialize to
    /// start it and Dispose or ShutDownService to stop it.
    /// </summary>
    public class Controller : IDisposable
    {
        private static readonly ILog Log = Logging.GetWinServiceLogger();

        /// <summary>
        /// Lock object that guards every read and write of _uiSuppresed through the UiSuppressed
        /// property.
        /// </summary>
        private readonly object _uiSuppresedSync = new object();

        /// <summary>
        /// When true, Initialize does not launch the tray app, and each wait action blocks with no
        /// timeout instead of one hour.
        /// </summary>
        private bool _uiSuppresed;

        /// <summary>
        /// Auto-reset event set by OnPollForUpdates; it is index 0 in the wait action's WaitAny,
        /// and waking on it queues a scan. If it is set while another action is running, it stays
        /// signaled, so the next wait returns at once.
        /// </summary>
        private readonly AutoResetEvent _forcePollForUpdatesEvt = new AutoResetEvent(false);
        /// <summary>
        /// Manual-reset so that, once set, it stays visible to the wait action and to every loop
        /// check on the worker thread; WorkingThread resets it on exit so a later thread can run.
        /// </summary>
        private readonly EventWaitHandle _stopThreadEvt = new EventWaitHandle(false, EventResetMode.ManualReset);
        /// <summary>
        /// Index 2 in the wait action's WaitAny; waking on it queues nothing, so the next cycle
        /// simply queues a fresh wait.
        /// </summary>
        private readonly EventWaitHandle _interrupWaitEvt = new EventWaitHandle(false, EventResetMode.AutoReset);

        /// <summary>
        /// FIFO action queue that TimerSingleCycle drains; in this class it is only added to and
        /// removed from on the worker thread, either by the cycle itself or by an action it runs.
        /// </summary>
        private readonly LinkedList<Action> _actions = new LinkedList<Action>();

        private Thread _thread;

        /// <summary>
        /// Static; created in Initialize only after the config and upgrade checks pass, and
        /// disposed in Dispose.
        /// </summary>
        private static ApplicationsSelfUpdateController _AppsUpdaterController;

        private ServiceHost _host;
        private IInstallationManager _installationManager;
        private IDownloadManager _downloadManager;

        public bool UiSuppressed
        {
            get { lock (_uiSuppresedSync) { return _uiSuppresed; } }
            set { lock (_uiSuppresedSync) { _uiSuppresed = value; } }
        }

        /// <summary>
        /// Device list from the last scan, persisted in State.Default; OnDownload and OnInstall
        /// match the UI's Update.UniqueID values against each device's pnpIdString in this list.
        /// </summary>
        public PnpDeviceList DriverUpdatesFoundState
        {
            get { return State.Default.DriverUpdatesFound; }
            set { State.Default.DriverUpdatesFound = value; }
        }

        /// <summary>
        /// Reads and writes State.Default.LastAppState directly, so assigning here replaces the
        /// persisted object.
        /// </summary>
        public AppStateData AppStateData
        {
            get { return State.Default.LastAppState; }
            set { State.Default.LastAppState = value; }
        }


        /// <summary>
        /// Saves State.Default on every change. It pushes the state to the UI session for every
        /// change except the Updates property, and a null event argument is logged but not pushed.
        /// </summary>
        private void AppStateData_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (null != e)
                Log.DebugFormat("AppStateData.{0} changed!", e.PropertyName);
            else
                Log.Debug("Unknown property in AppStateData changed!");

            if (e != null && e.PropertyName != "Updates") 
                UiTorritixUpdateWcfSession.SetAppStateData(AppStateData);

            State.Default.Save();
        }

        /// <summary>
        /// The setter ignores zero and negative values: setting 0 logs nothing and leaves the
        /// stored interval unchanged, while setting 30 stores it and saves.
        /// </summary>
        private static int PollingIntervalMin
        {
            get { return State.Default.PollingIntervalMin; }
            set
            {
                if (value > 0)
                {
                    Log.InfoFormat("Setting PollingIntervalMin to {0}", value);
                    State.Default.PollingIntervalMin = value;
                    State.Default.Save();
                }
            }
        }

        /// <summary>
        /// Calls Dispose first, so any earlier thread, host or managers are torn down before setup.
        /// Returns true both when the worker starts and when the service is stopped for an upgrade,
        /// and false if anything inside the try throws. Exceptions raised before the try, during
        /// manager setup, propagate to the caller.
        /// </summary>
        public bool Initialize()
        {
            Dispose();
            if (null == AppStateData)
                AppStateData = new AppStateData();

            // Only a registry value of 1 suppresses the UI; a missing setting defaults to 0, and
            // any other value leaves the UI enabled.
            var userUiSuppresed = RegistryHelper.GetSetting(k.ConfigKey.SuppressUI, 0);
            if (userUiSuppresed == 1)
                UiSuppressed = true;
            else
                UiSuppressed = false;

            Log.InfoFormat("AppStateData.LastPollingTime is {0}", AppStateData.LastPollingTime);

            if (State.Default.LastAppState != null)
                AppStateData.Updates = State.Default.LastAppState.Updates;

            // Subscribed before AppState is set to NotReady, so that first transition is already
            // saved and pushed to the UI.
            AppStateData.PropertyChanged += AppStateData_PropertyChanged;
            AppStateData.AppState = AppState.NotReady;

            // Both managers are singletons; the completion events are hooked before each
            // Initialize call, so events raised during initialization are not missed.
            _downloadManager = DownloadManager.Instance;
            _installationManager = InstallationManager.Instance;
            _downloadManager.DownloadCompleted += OnDownloadCompleted;
            _downloadManager.Initialize();

            _installationManager.InstallStarted += OnInstallStarted;
            _installationManager.InstallCompleted += OnInstallCompleted;
            _installationManager.InstallInterrupted += OnInstallInterrupted;
            _installationManager.Initialize();

            try
            {
                // These are static events on the session type, so requests from whichever session
                // instance WCF creates reach this controller's handlers.
                UiTorritixUpdateWcfSession.OnInitialize += ClientInitialize;
                UiTorritixUpdateWcfSession.OnSetStringAppSetting += SetAppSetting;
                UiTorritixUpdateWcfSession.OnSetIntAppSetting += SetAppSetting;

                UiTorritixUpdateWcfSession.OnPollForUpdates += OnPollForUpdates;
                UiTorritixUpdateWcfSession.OnCancelDownloads += OnCancelDownloads;

                UiTorritixUpdateWcfSession.OnRequestState += OnRequestState;
                UiTorritixUpdateWcfSession.OnRebootMachine += OnRebootMachine;
                UiTorritixUpdateWcfSession.OnInstall += OnInstall;
                UiTorritixUpdateWcfSession.OnDownload += OnDownload;
                UiTorritixUpdateWcfSession.OnPingService += OnPingService;

                UiTorritixUpdateWcfSession.OnSetCriticalityFilter += OnSetCriticalityFilter;
                // Pause is routed straight to the download manager, while resume goes through
                // OnResumeAllOperations.
                UiTorritixUpdateWcfSession.OnPauseAllOperations += _downloadManager.PauseAll;
                UiTorritixUpdateWcfSession.OnResumeAllOperations += OnResumeAllOperations; 

                // The pipe address is the base URI followed by the pipe name; ResetWcfConnections
                // builds the same host and must be kept in step with this setup.
                this._host = new ServiceHost(typeof (UiTorritixUpdateWcfSession),
                    new Uri(string.Format("{0}{1}", k.WinSvcPipeBaseUri, k.WinSvcPipeName)));

                // An ordered reliable session over named pipes with unlimited inactivity and
                // receive timeouts, so a UI connection that sits idle is not closed for being
                // idle.
                var reliable = new ReliableSessionBindingElement { Ordered = true, InactivityTimeout = TimeSpan.MaxValue };
                var binding = new CustomBinding(reliable, new NamedPipeTransportBindingElement()) { ReceiveTimeout = TimeSpan.MaxValue };
                _host.AddServiceEndpoint(typeof(ITorritixUpdateWcfSession), binding, k.WinSvcEndpointName);
                _host.Open();

                // The tray app is launched only after the host is open, so the pipe endpoint
                // already exists when the tray app starts.
                if (!UiSuppressed)
                {
                    ImpersonationHelper.LaunchDefaultTrayApp();
                }

                // Blocks Initialize, with no upper bound, until a config is obtained, retrying
                // every delayMin minutes (1 × 60 × 1000 = 60000 ms). The worker thread does not
                // exist yet, so no scans run during this wait.
                const int delayMin = 1;
                AppConfig appConfig;
                while (null == (appConfig = AppConfigUtil.GetAppConfig()))
                {
                    Log.WarnFormat("AppConfig not processed; Will retry in {0} minutes.", delayMin);
                    Thread.Sleep(delayMin * 60 * 1000);
                }

                Log.InfoFormat("Saving polling interval of {0} minutes.", appConfig.PollingIntervalMin);
                // Only the registry copy of the interval is written here; the State.Default value
                // is updated later, during a scan.
                RegistryHelper.SaveSetting(k.ConfigKey.PollingIntervalMinutes, appConfig.PollingIntervalMin);

                // If the upgrade package was downloaded, the service stops itself and returns true
                // without starting the worker, so AppState stays NotReady.
                if (AppConfigUtil.UpgradeIsRequired(appConfig))
                {
                    var wasDownloaded = AppConfigUtil.UpgradeClient(appConfig);

                    if (wasDownloaded)
                    {
                        Log.InfoFormat("Stopping windows service because upgrade is about to be installed.");
                        var service = new ServiceController(k.WinSvcName);
                        service.Stop();
                        return true;
                    }
                }

                _AppsUpdaterController = new ApplicationsSelfUpdateController();
                _AppsUpdaterController.Initialize();

                // Idle is set before the thread starts, so the first wait action begins from Idle.
                AppStateData.AppState = AppState.Idle;
                _thread = new Thread(WorkingThread);
                _thread.Start();
                return true;
            }
            catch (Exception exc)
            {
                // Managers already initialized above are not disposed here; the next Initialize or
                // Dispose call cleans them up.
                Log.Fatal("Exception", exc);
                return false;
            }
        }

        /// <summary>
        /// Only signals the worker; the scan itself runs later, on the worker thread, once a wait
        /// action wakes on this event.
        /// </summary>
        private void OnPollForUpdates()
        {
            Log.Info("UI app sent poll request.");
            _forcePollForUpdatesEvt.Set();
        }

        private void OnCancelDownloads()
        {
            Log.Info("UI app sent request to cancel downloads.");
            // Clears all download jobs and the download list, then reports Ready to the UI.
            CancelAllUpdates();
        }

        private void OnResumeAllOperations()
        {
            // The true argument is passed unchanged to the download manager.
            _downloadManager.ResumeAll(true);
        }

        private void CancelAllUpdates()
        {
            // Reset happens before the state change, so the UI sees Ready only after the jobs are
            // gone.
            ResetController();
            AppStateData.AppState = AppState.Ready;
        }

        /// <summary>
        /// Deletes every download not in the Acknowledged state, then replaces the persisted
        /// download list and reinitializes the download manager. A failure on one job is logged and
        /// the loop moves on; a failure during reinitialization is also logged and swallowed. Used
        /// by both cancel and install completion.
        /// </summary>
        private void ResetController()
        {
            foreach (var download in State.Default.Downloads.WorkingList)
            {
                if (download.State != GenericDownloadState.Acknowledged)
                {
                    //need to delete job to avoid taking up its index
                    Log.InfoFormat("Deleting BITS job for PID:{0}.",download.LinkedPnpDevice.packageID);
                    try
                    {
                        download.Delete();
                    }
                    catch (Exception ex)
                    {
                        // A job already in the Cancelled state gets the milder warning; any other
                        // state also logs the exception.
                        if (download.State == GenericDownloadState.Cancelled)
                            Log.WarnFormat("BITS job already canceled for PID:{0}", download.LinkedPnpDevice.packageID);
                        else
                            Log.WarnFormat("Error trying to delete BITS job for PID:{0}: {1}", download.LinkedPnpDevice.packageID, ex);
                    }
                }
            }

            // The list is replaced only after the loop, because the loop is still walking the old
            // WorkingList.
            try
            {
                Log.Info("Re-initializing download list.");
                State.Default.Downloads = new DownloadListWrapper();
                Log.Info("Re-initializing download manager.");
                DownloadManagerImpl.DownloadManager.Instance.Initialize();  
            }
            catch (Exception ex)
            {
                Log.WarnFormat("Error trying to reinitialize download manager: {0}", ex);
            }
        }

        private void OnRequestState()
        {
            Log.Info("UI app is asking for state information.");
            // Pushes the current state object to the UI without saving it.
            UiTorritixUpdateWcfSession.SetAppStateData(AppStateData);
        }

        private static void OnRebootMachine()
        {
            Win32Helper.RebootMachine();
        }

        private void OnSetCriticalityFilter(CriticalityFilter criticalityLevel)
        {
            // Stored as the enum's integer value under the Criticality registry key.
            RegistryHelper.SaveSetting(k.ConfigKey.Criticality, (int)criticalityLevel);
        }

      
        /// <summary>
        /// An empty request cancels everything. Otherwise, each requested UniqueID is matched to
        /// the first device from the last scan with the same pnpIdString; unmatched IDs are
        /// dropped, and a duplicated ID adds the same device twice. Files already present and valid
        /// skip the download queue.
        /// </summary>
        private void OnDownload(List<Update> updatesTodownload)
        {
            if (updatesTodownload.Count == 0)
            {
                CancelAllUpdates();
                return;
            }
            // clear previous updates 
            AppStateData.Updates.Clear();
            // find the list of updates chosen by the user
            var pnpDevicesToDownload = new List<PnpDevice>();
            // The break leaves only the inner loop, so each requested update contributes at most
            // one device.
            foreach (var update in updatesTodownload)
                foreach (var pnpDevice in DriverUpdatesFoundState.PnPDeviceList)
                    if (pnpDevice.pnpIdString == update.UniqueID)
                    {
                        pnpDevicesToDownload.Add(pnpDevice);
                        break;
                    }

            // Update AppStateData.Updates to reflect the status of what's available to the user.
            AppStateData.Updates = new List<Update>();
            var anyDownloads = false;
            foreach (var pnpDevice in pnpDevicesToDownload)
            {
                Log.InfoFormat("OnDownload: LocalDestinationFile is: {0}", pnpDevice.LocalDestinationFile);
                // A valid existing file is counted toward DownloadsCompleted right away and listed
                // as Downloaded, so CheckIfReadyToInstall can count it as done without a download.
                if (FileUtils.FileExistsAndIsValid(pnpDevice))
                {
                    Log.InfoFormat("File already exists for {0}, {1} and is valid; Skipping download; Updating status to 'Downloaded'", pnpDevice.packageID, pnpDevice.display);
                    AppStateData.Updates.Add(UpdateFromPnpDevice(pnpDevice, UpdateStatus.Downloaded));
                    AppStateData.DownloadsCompleted += 1;
                }
                else
                {
                    Log.InfoFormat("File does not exist, therefore queueing PID:{0}, {1} for download.", pnpDevice.packageID, pnpDevice.display);
                    // The download is queued here but starts only after PingWorkingThread below,
                    // when at least one item was queued.
                    _downloadManager.QueueForDownload(pnpDevice);
                    AppStateData.Updates.Add(UpdateFromPnpDevice(pnpDevice, UpdateStatus.Available));
                    anyDownloads = true;
                }
            }

            // it is possible that this app was already downloaded prior to this call.
            CheckIfReadyToInstall();

            // When every file already existed, nothing is queued, and CheckIfReadyToInstall has
            // already moved the state to UpdatesDownloaded, so Downloading must not overwrite it.
            if (anyDownloads)
            {
                // set status so ui knows we're downloading
                AppStateData.AppState = AppState.Downloading;
                Log.InfoFormat("Pinging download manager.");
                _downloadManager.PingWorkingThread();
            }

            State.Default.Save();
        }

        /// <summary>
        /// Unlike OnDownload, there is no break after a match: every device whose pnpIdString
        /// equals a requested UniqueID is queued. The UI's own Update object is added once per
        /// match. An empty request cancels everything.
        /// </summary>
        private void OnInstall(List<Update> updatesToInstall)
        {
            if (updatesToInstall.Count == 0)
            {
                CancelAllUpdates();
                return;
            }
            // clear previous updates 
            AppStateData.Updates.Clear();

            // get a handle to ghe actual pnpDeviceList
            Log.InfoFormat("Queueing {0} packages for install.", updatesToInstall.Count);
            foreach (var update in updatesToInstall)
                foreach (var pnpDevice in DriverUpdatesFoundState.PnPDeviceList)
                    if (pnpDevice.pnpIdString == update.UniqueID)
                    {
                        Log.InfoFormat("Queueing {0} for install.", pnpDevice.packageID);
                        _installationManager.QueueForInstall(pnpDevice);
                        AppStateData.Updates.Add(update);
                    }

            // The state is set to Installing before the manager is pinged, so a scan action
            // started later skips scanning.
            AppStateData.AppState = AppState.Installing;
            Log.InfoFormat("Pinging installation manager.");
            _installationManager.PingWorkingThread();
        }

        private string OnPingService(string pingStr)
        {
            // The ping string is ignored; the reply is the executing assembly's version, which a
            // client can use as a liveness check.
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// Closes the current host and opens a new one with the same address, binding and endpoint
        /// as Initialize; any open UI sessions on the old host end with it.
        /// </summary>
        public void ResetWcfConnections()
        {
            Log.Debug("Closing WCF connections");
            _host.Close();
            
            Log.Debug("Opening WCF connections");
            _host = new ServiceHost(typeof(UiTorritixUpdateWcfSession), new Uri(string.Format("{0}{1}", k.WinSvcPipeBaseUri, k.WinSvcPipeName)));
            var reliable = new ReliableSessionBindingElement() { Ordered = true, InactivityTimeout = TimeSpan.MaxValue };
            var binding = new CustomBinding(reliable, new NamedPipeTransportBindingElement()) { ReceiveTimeout = TimeSpan.MaxValue };
            _host.AddServiceEndpoint(typeof(ITorritixUpdateWcfSession), binding, k.WinSvcEndpointName);
            _host.Open();
        }

        /// <summary>
        /// Safe to call when nothing was started, because every field is null-checked; Initialize
        /// relies on this. The order is: stop the worker, tell sessions the service is shutting
        /// down, close the host, then dispose the managers and the apps controller. State is saved
        /// both before and after.
        /// </summary>
        public void Dispose()
        {
            Log.Debug("Controller.Dispose()");
            State.Default.Save();
            if (null != _thread)
            {
                _stopThreadEvt.Set();
                // Waits up to 10 seconds for the worker to finish its current action; a thread
                // still busy after that, for example in a scan, is aborted.
                if (!_thread.Join(TimeSpan.FromSeconds(10)))
                    _thread.Abort();
                _thread = null;
            }
            UiTorritixUpdateWcfSession.ServiceShuttingDown();
            if (null != _host)
            {
                if (CommunicationState.Opened == _host.State)
                    _host.Close();
                _host = null;
            }
            if(null != _downloadManager)
                _downloadManager.Dispose();
            if(null != _installationManager)
                _installationManager.Dispose();
            if (_AppsUpdaterController != null)
                _AppsUpdaterController.Dispose();
            State.Default.Save();
        }

        /// <summary>
        /// The closure captures seconds, so waitMS is computed each time the action runs: 3600
        /// seconds gives 3,600,000 ms. UiSuppressed is read at run time, and when true the wait is
        /// infinite (-1), so only a poll, stop or interrupt wakes it.
        /// </summary>
        private Action CreateActionWait(int seconds)
        {
            return () =>
            {
                var waitMS = seconds*1000;

                if (UiSuppressed)
                {
                    waitMS = -1;
                }

                // The array order sets the indices used in the switch. WaitAny reports the lowest
                // signaled index, so a pending poll wins over a stop; the queued scan then does
                // not run, because TimerSingleCycle checks the stop event before each action.
                var handles = new WaitHandle[] { _forcePollForUpdatesEvt , _stopThreadEvt , _interrupWaitEvt };
                var whndx = WaitHandle.WaitAny(handles, waitMS);
                Log.DebugFormat("WaitHandle is {0}", whndx);
                {
                    switch (whndx)
                    {
                        case 0: // this is the event manual polls fire
                            Log.Info("Executing Manual Poll Request.");
                            // The scan is queued on the same list the cycle is draining, so it
                            // runs next within the same drain loop.
                            _actions.AddLast(CreateActionScanForUpdates());
                            break;
                        case 1: // _stopThreadEvt
                        case 2: // intetrupWaitEvt
                            break;
                        // A timeout queues nothing; the queue is then empty, so the next cycle
                        // queues another one-hour wait.
                        case WaitHandle.WaitTimeout:
                            break;
                    }
                }
            };
        }

        /// <summary>
        /// The scan is skipped while downloading or installing. It also stops, setting Idle, when a
        /// reboot is pending. A failure in the reboot check is only logged, and the scan goes
        /// ahead.
        /// </summary>
        private Action CreateActionScanForUpdates()
        {
            return () =>
            {
                switch (AppStateData.AppState)
                {
                    case AppState.Downloading:
                    case AppState.Installing:
                        Log.Warn("Not doing scan during download or installation.");
                        return;
                    default:
                        try
                        {
                            if (MiscUtils.RebootIsPending())
                            {
                                AppStateData.AppState = AppState.Idle;
                                Log.Warn("Reboot is pending; not doing scan.");
                                return;
                            }
                        }
                        catch (Exception)
                        {
                            Log.Warn("Error checking for pending reboot operations.");
                        }


                        var oDriverAccess = new ProductDrivers();
                        var oPnpDeviceList = new PnpDeviceList();

                        try
                        {
                            // Previous results are cleared before scanning, so a scan that fails
                            // later leaves an empty found list and an Idle state.
                            AppStateData.Reset();
                            DriverUpdatesFoundState = new PnpDeviceList();
                            AppStateData.AppState = AppState.Scanning;
                            AppStateData.LastPollingTime = DateTime.Now;
                            Logging.WriteEventLogEntry(Strings.EventLogEntryScanningForUpdates,
                                System.Diagnostics.EventLogEntryType.Information);

                            // Process app config and check for upgrade
                            try
                            {
                                // Config problems are contained in this inner try: a missing
                                // config or an exception is logged and the scan continues with
                                // driver detection.
                                var appConfig = AppConfigUtil.GetAppConfig();
                                if(null == appConfig)
                                {
                                    Log.Warn("AppConfig not processed; Continuing anyway.");                                    
                                }
                                else
                                {
                                    Log.InfoFormat("Saving polling interval of {0} minutes.", appConfig.PollingIntervalMin);
                                    RegistryHelper.SaveSetting(k.ConfigKey.PollingIntervalMinutes, appConfig.PollingIntervalMin);
                                    if (AppConfigUtil.UpgradeIsRequired(appConfig))
                                    {
                                        Log.Warn("Upgrade is required; starting upgrade.");
                                        var wasDownloaded = AppConfigUtil.UpgradeClient(appConfig);
                                        // After stopping the service, break leaves the switch and
                                        // ends this action, so the state is left at Scanning and
                                        // no results are published.
                                        if (wasDownloaded)
                                        {
                                            var service = new ServiceController(k.WinSvcName);
                                            service.Stop();
                                            break;
                                        }
                                    }

                                    // The setter rejects values of zero or less, so only a
                                    // positive config interval replaces the stored one.
                                    if (appConfig.PollingIntervalMin != PollingIntervalMin)
                                    {
                                        Log.InfoFormat("Updating polling interval to {0} minutes.", appConfig.PollingIntervalMin);
                                        PollingIntervalMin = appConfig.PollingIntervalMin;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Error("Error processing app config.", ex);
                            }

                            // Application updates are checked only when the AutoUpdateApps
                            // registry value is exactly 1; otherwise the list stays null until the
                            // check below.
                            var autoupdateApps = RegistryHelper.GetSetting(k.ConfigKey.AutoUpdateApps, 0);
                            if (autoupdateApps == 1)
                            {
                                Log.Info("Checking for application updates...");
                                ApplicationsUpdatesManager appUpdateCheck = new ApplicationsUpdatesManager();
                                ApplicationManifestContract appContract = appUpdateCheck.GetAllAppUpdates();
                                // SetupAppDownloads returns null for a missing or empty manifest,
                                // and the null check below handles that case.
                                oPnpDeviceList.PnPDeviceList = this.SetupAppDownloads(appContract);
                            }

                            // Driver detection always runs, and its results are appended after any
                            // application entries, so both kinds share one list.
                            List<PnpDevice> configScriptsCheck = oDriverAccess.GetDriversByScan();

                            // Makes sure a list exists before the driver results are appended, for
                            // the case where no application entries were produced.
                            if (oPnpDeviceList.PnPDeviceList == null)
                                oPnpDeviceList.PnPDeviceList = new List<PnpDevice>();

                            foreach (var device in configScriptsCheck)
                            {
                                oPnpDeviceList.PnPDeviceList.Add(device);
                            }

                            // The count logged here covers application and driver entries
                            // together.
                            Logging.WriteEventLogEntry(String.Format(Strings.EventLogEntryDriverUpdatesFound, oPnpDeviceList.PnPDeviceList.Count), System.Diagnostics.EventLogEntryType.Information);

                            Log.Info(oPnpDeviceList.PnPDeviceList.Count + " updates found");
                            if (oPnpDeviceList.PnPDeviceList.Count > 0)
                                Log.Info("---------------------------");

                            foreach (PnpDevice drc in oPnpDeviceList.PnPDeviceList)
                            {
                                Log.Info("DriverName: " + drc.display);
                                Log.Info("PackageId: " + drc.packageID);
                                Log.Info("InstallExePath: " + drc.RemoteFilePath);
                                Log.Info("Hash: " + drc.hash);
                                Log.Info("OS Info: " + drc.OSInfo);
                                Log.Info("Driver version: " + drc.driverVersion);
                                Log.Info("Driver Size: " + drc.size);
                                Log.Info("---------------------------");
                            }
                        }
                        catch (Exception)
                        {
                            // Any exception in detection, app checks or logging ends the action
                            // with Idle; the exception itself is not logged.
                            Log.Error("Error scanning for drivers.");
                            AppStateData.AppState = AppState.Idle;
                            return;
                        }

                        // With no entries the state returns to Idle; otherwise the list is
                        // published as found updates for the UI to choose from.
                        if (oPnpDeviceList.PnPDeviceList.Count == 0)
                        {
                            // well, we scanned for drivers... there weren't any updates
                            AppStateData.AppState = AppState.Idle;
                        }
                        else
                            SetupDriverDownloads(oPnpDeviceList);
                        break;
                }
            };
        }


        /// <summary>
        /// Runs cycles until _stopThreadEvt is signaled, then resets it, so the event is clear if
        /// Initialize later starts a new thread.
        /// </summary>
        private void WorkingThread()
        {
            Log.Debug("Entering Controller.WorkingThread()");
            while (!_stopThreadEvt.WaitOne(0))
            {
                TimerSingleCycle();
            }
            Log.Debug("Leaving Controller.WorkingThread()");
            _stopThreadEvt.Reset();
        }

        /// <summary>
        /// Drains the queue in FIFO order, checking the stop event before each action. When the
        /// queue is empty and no stop is pending, it sends a heartbeat and queues a one-hour wait,
        /// so the thread alternates between waiting and any actions a wait queues.
        /// </summary>
        private void TimerSingleCycle()
        {
            try
            {
                //execute actions
                while (_actions.Count > 0 && !_stopThreadEvt.WaitOne(0))
                {
                    // The action is removed before it runs, so an action that throws is not
                    // retried, and one that queues more work sees that work run next.
                    var act = _actions.First.Value;
                    _actions.RemoveFirst();
                    act();
                }

                if (!_stopThreadEvt.WaitOne(0))
                {
                    if (_actions.Count == 0)
                    {
                        UpdateService.Heartbeat();

                        Log.Debug("No queued actions.  Awaiting instructions.");
                        // 60 × 60 = 3600 seconds, which the wait action turns into 3,600,000 ms
                        // unless the UI is suppressed.
                        _actions.AddLast(CreateActionWait(60*60));
                    }
                }
            }
            catch (Exception exc)
            {
                // The exception is logged and swallowed, so the worker loop keeps running after a
                // failed action.
                Log.FatalFormat("Exception in Controller.TimerSingleCycle(): {0} {1}", exc, exc.StackTrace);
            }
        }
        
        /// <summary>
        /// Maps each manifest application to a PnpDevice built only from its first file; an
        /// application with no files throws here, and the scan's catch turns that into Idle.
        /// Returns the filled list, or null when the manifest is null or has no applications. The
        /// PnpDeviceList wrapper only holds the same list.
        /// </summary>
        private List<PnpDevice> SetupAppDownloads(ApplicationManifestContract appManifest)
        {
            if (appManifest != null && appManifest.Applications.Count > 0)
            {
                var driverUpdates = new PnpDeviceList();
                var pnpDeviceList = new List<PnpDevice>();
                driverUpdates.PnPDeviceList = pnpDeviceList;

                foreach (var application in appManifest.Applications)
                {
                    //Create updates for applications
                    var pnpDevice = new PnpDevice();

                    //File available locations
                    //RelativeFilePath, DownloadPath, LocalFilePath
                    pnpDevice.DownloadUrl = ApplicationsConstants.File.DefaultDUPsUriInProductMode + application.Files[0].SourceFilenameRelative.Replace("\\", "/");
                    // Backslashes become forward slashes only in the URL; Path and FileName split
                    // the relative path as given. For example, a\b\setup.exe gives the URL base
                    // plus a/b/setup.exe, Path a\b and FileName setup.exe.
                    pnpDevice.Path = System.IO.Path.GetDirectoryName(application.Files[0].SourceFilenameRelative);
                    pnpDevice.FileName = System.IO.Path.GetFileName(application.Files[0].SourceFilenameRelative);

                    // The size in KB is stored as a string, the same form the driver entries use
                    // for size.
                    pnpDevice.size = Convert.ToString(application.Files[0].FileSizeInKB);
                    pnpDevice.Criticality = application.Importance;
                    pnpDevice.ComponentType = application.ApplicationCategory;
                    pnpDevice.display = application.ApplicationName;
                    pnpDevice.packageID = application.ApplicationId;
                    pnpDevice.pnpIdString = application.GlobalID;
                    pnpDevice.driverVersion = application.ApplicationVersion;
                    // SilentInstall is set to "Y" only for silent installs; otherwise it keeps its
                    // default.
                    if (application.IsSilentInstall)
                        pnpDevice.SilentInstall = "Y";

                    driverUpdates.PnPDeviceList.Add(pnpDevice);
                }


                return pnpDeviceList;
            }

            return null;
        }

        /// <summary>
        /// Makes the scanned list the current found state, appends an Available Update for each
        /// entry to AppStateData.Updates, sets UpdatesFound and saves.
        /// </summary>
        private void SetupDriverDownloads(PnpDeviceList driverUpdates)
        {
            DriverUpdatesFoundState = driverUpdates;
            //update state data
            var updates = UpdatesFromPnPDevices(driverUpdates.PnPDeviceList, UpdateStatus.Available);
            foreach (var upd in updates)
                AppStateData.Updates.Add(upd);

            AppStateData.AppState = AppState.UpdatesFound;
            State.Default.Save();
        }

        /// <summary>
        /// Builds one Update per device, in order and with the same status; an empty input gives an
        /// empty list.
        /// </summary>
        private static List<Update> UpdatesFromPnPDevices(List<PnpDevice> pnpDevices, UpdateStatus status)
        {
            var retVal = new List<Update>();
            foreach (var pnpDevice in pnpDevices)
                retVal.Add(UpdateFromPnpDevice(pnpDevice, status));
            return retVal;
        }

        /// <summary>
        /// Only a criticality of "urgent", in any letter case, maps to Urgent; every other value
        /// maps to Recommended. Criticality must not be null, because ToLower is called on it.
        /// </summary>
        private static Update UpdateFromPnpDevice(PnpDevice pnpDevice, UpdateStatus status)
        {
            var updt = new Update();
            if (pnpDevice.Criticality.ToLower() == "urgent")
                updt.Criticality = Core.WCF.Criticality.Urgent;
            else
                updt.Criticality = Core.WCF.Criticality.Recommended;

            updt.Name = pnpDevice.display;
            updt.Size = pnpDevice.size;
            updt.Status = status;
            updt.Type = pnpDevice.ComponentType;
            updt.UniqueID = pnpDevice.pnpIdString;
            updt.Version = pnpDevice.driverVersion;
            updt.DownloadUrl = pnpDevice.DownloadUrl;
            updt.LocalPath = pnpDevice.LocalDestinationFile;

            return updt;
        }

        #region IDownloadManager Impl

        /// <summary>
        /// Adapter from the download manager event to the public overload.
        /// </summary>
        private void OnDownloadCompleted(object sender, OnDownloadCompletedEventArgs arg)
        {
            OnDownloadCompleted(arg.DownloadObject);
        }

        /// <summary>
        /// Counts every completion, including a failed one, toward DownloadsCompleted. It marks the
        /// device and the first Update with a matching UniqueID as Failed or Downloaded, then
        /// rechecks whether everything is ready to install.
        /// </summary>
        public void OnDownloadCompleted(IDownloadObject iDownload)
        {
            AppStateData.DownloadsCompleted += 1;
            var pnpDevice = iDownload.LinkedPnpDevice;
            pnpDevice.status = iDownload.State == GenericDownloadState.Error ? UpdateStatus.Failed : UpdateStatus.Downloaded;
            //get a reference to ref AppState
            var appState = AppStateData;
            foreach (var upd in AppStateData.Updates)
            {
                if (upd.UniqueID == pnpDevice.pnpIdString)
                {
                    if (iDownload.State == GenericDownloadState.Error)
                        upd.Status = UpdateStatus.Failed;
                    else
                    {
                        upd.Status = UpdateStatus.Downloaded;
                        upd.LocalPath = pnpDevice.LocalDestinationFile;
                        Log.InfoFormat("\tOnDownloadCompleted upd.LocalPath is {0}", upd.LocalPath);
                    }

                    break;
                }
            }
            // Writes the same object back through the setter into State.Default.LastAppState.
            AppStateData = appState;
            Log.InfoFormat("PID:{0} download complete.", pnpDevice.packageID);
            Logging.WriteEventLogEntry(String.Format(Strings.EventLogEntryDownloadComplete, pnpDevice.display), System.Diagnostics.EventLogEntryType.Information);
            
            CheckIfReadyToInstall();
        }

        /// <summary>
        /// Moves to UpdatesDownloaded only when every listed update is Downloaded. For example, two
        /// Downloaded and one Failed update leave the state unchanged, and one that is still
        /// Available blocks it too. An empty list passes, so the state becomes UpdatesDownloaded.
        /// </summary>
        private void CheckIfReadyToInstall()
        {
            //See if all downloads are complete
            var allDone = true;
            Log.InfoFormat("{0} Updates:", AppStateData.Updates.Count);
            foreach (var upd in AppStateData.Updates)
            {                
                Log.InfoFormat("\tUpdate:{0} is in state '{1}'", upd.Name, upd.Status);
                if (upd.Status != UpdateStatus.Downloaded)
                    allDone = false;
            }

            if (allDone)
            {
                Log.Info("All updates downloaded.  Allowing installation manager to install.");
                //set all status to installing
                foreach (var upd in AppStateData.Updates) {
                    // Marked Installing before any install is queued; OnInstall later queues the
                    // updates the UI sends back.
                    upd.Status = UpdateStatus.Installing;
                }
                AppStateData.AppState = AppState.UpdatesDownloaded;
            }
            else
                Log.Info("Some updates not downloaded.");
        }
        #endregion
        #region IInstallationManager Impl

        /// <summary>
        /// Static; it only writes an event log entry and saves state, without touching
        /// AppStateData.
        /// </summary>
        private static void OnInstallStarted(object sender, OnInstallEventArgs arg)
        {
            var pnpDevice = arg.PnpDevice;
            Logging.WriteEventLogEntry(String.Format(Strings.EventLogEntryInstalling, pnpDevice.display), System.Diagnostics.EventLogEntryType.Information); 
            State.Default.Save();
        }

        /// <summary>
        /// Counts the completion, logs success or failure, and copies the device's status and local
        /// path onto the first matching Update. The copy happens before the device's status is set
        /// to Installed. When the installation manager reports no pending events, downloads are
        /// reset and the state becomes UpdatesComplete.
        /// </summary>
        private void OnInstallCompleted(object sender, OnInstallEventArgs arg)
        {
            AppStateData.InstallationsCompleted += 1;
            State.Default.Save();
            var pnpDevice = arg.PnpDevice;
            Log.InfoFormat("OnInstallCompleted: pnpDevice.status is {0}", pnpDevice.status);
            if (arg.Installed)
            {
                Logging.WriteEventLogEntry(String.Format(Strings.EventLogEntryInstallationSuccessful, pnpDevice.display), System.Diagnostics.EventLogEntryType.Information);
            }
            else
            {
                Logging.WriteEventLogEntry(String.Format(Strings.EventLogEntryInstallationFailed, pnpDevice.display), System.Diagnostics.EventLogEntryType.Error);
                Log.Error(String.Format("PID:{0} not installed!", pnpDevice.packageID));
            }
            //get a reference to ref AppState
            var tmpAppState = AppStateData;
            foreach (var upd in tmpAppState.Updates)
            {
                if (upd.UniqueID == pnpDevice.pnpIdString)
                {
                    upd.Status = pnpDevice.status;
                    upd.LocalPath = pnpDevice.LocalDestinationFile;
                    break;
                }
            }
            pnpDevice.Installed = arg.Installed;
            if (arg.Installed) pnpDevice.status = UpdateStatus.Installed;
            // Writes the same object back through the setter into State.Default.LastAppState.
            AppStateData = tmpAppState;
            State.Default.Save();

            //see if we're all done
            if (InstallationManager.Instance.PendingEventsCount == 0)
            {
                Log.InfoFormat("All downloads and installations seem to be complete.");
                // ResetController runs before the state change, so download jobs are already
                // cleared when the UI sees UpdatesComplete.
                ResetController();
                AppStateData.AppState = AppState.UpdatesComplete;
            }
        }

        /// <summary>
        /// Static; it records the interruption in the event log and saves state, without changing
        /// AppStateData.
        /// </summary>
        private static void OnInstallInterrupted(object sender, OnInstallEventArgs arg)
        {
            var pnpDevice = arg.PnpDevice;
            Logging.WriteEventLogEntry(String.Format(Strings.EventLogEntryInstallationInterrupted, pnpDevice.display), System.Diagnostics.EventLogEntryType.Information);
            State.Default.Save();
        }
        #endregion

        /// <summary>
        /// Holder for the singleton: the static constructor builds the Controller the first time
        /// Instance is read, and type initialization runs it only once.
        /// </summary>
        private class Inner
        {
            internal static readonly Controller Instance;

            static Inner()
            {
                Instance = new Controller();
            }
        }

        public static Controller Instance
        {
            get { return Inner.Instance; }
        }

        /// <summary>
        /// Stores the identity of the connecting UI process on the installation manager and pings
        /// its worker; the key argument is not used. Failures are logged and not passed back to the
        /// session.
        /// </summary>
        private void ClientInitialize(int uiProcessId, string key)
        {
            try
            {
                Log.InfoFormat("UI app connected (Process ID: {0})", uiProcessId);
                this._installationManager.ClientIdentity = ImpersonationHelper.GetIdentityOfProcess(uiProcessId);
                this._installationManager.PingWorkingThread();
            }
            catch (Exception ex)
            {
                Log.Fatal("Exception in Client Initialize: ", ex);
            }
        }

        /// <summary>
        /// Writes the string value to the registry under the given name; it handles the session's
        /// string setting event.
        /// </summary>
        public void SetAppSetting(string settingName, string settingValue)
        {
            RegistryHelper.SaveSetting(settingName, settingValue);
        }

        /// <summary>
        /// Integer overload for the session's int setting event.
        /// </summary>
        public void SetAppSetting(string settingName, int settingValue)
        {
            RegistryHelper.SaveSetting(settingName, settingValue);
        }
        
        public void ShutDownService()
        {
            Log.Info("Service shutting down.");
            // Stops the worker, closes the host and disposes the managers through Dispose.
            this.Dispose();
        }

        #region download throttler state access

        /// <summary>
        /// Time of the last progress log line; one value is shared by all downloads, so the
        /// throttle applies across devices.
        /// </summary>
        private DateTime? _lastStatusUpdateTime;

        /// <summary>
        /// Logs progress at most once every 30 seconds; the first call only records the time. For
        /// example, 512 of 2048 bytes logs 25%. A bytesTotal of 0 throws on the division, and the
        /// catch logs it.
        /// </summary>
        public void UpdateDriverDownloadState(PnpDevice pnpDevice, GenericDownloadState state, UInt64 bytesDownloaded, UInt64 bytesTotal)
        {
            try
            {
                if(!_lastStatusUpdateTime.HasValue)
                    _lastStatusUpdateTime = DateTime.Now;

                if (DateTime.Now.Subtract(_lastStatusUpdateTime.Value).TotalSeconds > 30)
                {
                    var percentage = Convert.ToInt32(100 * Convert.ToDecimal(bytesDownloaded) / Convert.ToDecimal(bytesTotal));
                    Log.InfoFormat("PID:{0} is {1}% downloaded [{2}].", pnpDevice.packageID, percentage, state);
                    _lastStatusUpdateTime = DateTime.Now;
                }
            }
            catch (Exception exc)
            {
                Log.Error("Error in UpdateDriverDownloadState", exc);
            }
        }
        #endregion
    }
}
