/*
 * Runs the tray side of the update client: the constructor wires the static WCF client events to
 * handlers, opens the connection, builds the tray icon and then asks the service for its state.
 * Each state push arrives in AppStateDataChanged, which refreshes the icon, tooltip text and
 * context menu and, on entering ReadyToInstall, ReadyToDownload or UpdatesComplete, runs the
 * matching handler. One-shot System.Threading timers drive periodic polling and the install,
 * download and reboot reminders; their callbacks run on pool threads and reach the UI through
 * Dispatcher.Invoke. ToasterIsShowing is shared state: toasters set it, their buttons clear it and
 * re-arm reminders, and the menu turns read-only while it is set. The window is reparented to a
 * message-only window so only the tray icon is seen, and closing it arms a five-second forced
 * exit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Resources;
using System.Windows.Controls.Primitives;
using log4net;
using Torritix.Updater.Core;
using Torritix.Updater.Core.Localization;
using Torritix.Updater.Core.WCF;
using MessageBox = System.Windows.Forms.MessageBox;
using Constants = Torritix.Updater.Core.AppConstants;

namespace Torritix.Updater.TrayApp
{
    /// <summary>
    ///     Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Win32 parent handle for a message-only window; passing it to SetParent in
        /// OnSourceInitialized removes the window from the desktop so it never appears on screen.
        /// </summary>
        private const int HWND_MESSAGE = -3;

        private static readonly ILog Log = Logging.GetClientLogger();

        /// <summary>
        /// One hour in milliseconds (3,600,000), used as the due time of the one-shot reboot
        /// reminder timer.
        /// </summary>
        private readonly long _rebootRequestInterval = Convert.ToInt64(TimeSpan.FromHours(1).TotalMilliseconds);
        /// <summary>
        /// One hour in milliseconds, the short delay chosen by SetInstallUpdatesReminderTimer the
        /// first time it runs after a recent poll.
        /// </summary>
        private readonly long _installUpdatesReminderInterval = Convert.ToInt64(TimeSpan.FromHours(1).TotalMilliseconds);
        /// <summary>
        /// One hour in milliseconds, the short delay chosen by SetDownloadUpdatesReminderTimer in
        /// the same case.
        /// </summary>
        private readonly long _downloadUpdatesReminderInterval = Convert.ToInt64(TimeSpan.FromHours(1).TotalMilliseconds);

        /// <summary>
        /// Copied from the constructor argument; when false, ShowIntroBalloon always shows the
        /// intro balloon.
        /// </summary>
        private readonly bool _hideIntroBalloon;

        /// <summary>
        /// Minutes between automatic polls, read from the registry with a default of 60*24*10 =
        /// 14,400 minutes, which is ten days.
        /// </summary>
        private int _pollingIntervalMinutes = RegistryHelper.GetSetting(Constants.ConfigKey.PollingIntervalMinutes, Constants.ConfigDefault.PollingIntervalMinutes);
        /// <summary>
        /// Mirror of the AutoCheckEnabled setting; PollingTimerExpired checks it on each expiry,
        /// and UpdateUiState reads it to decide whether to add the next scan date to the tooltip.
        /// </summary>
        private bool _autoCheckEnabled;
        /// <summary>
        /// Replaced with a new one-shot timer on every call to SetPollingTimer; the auto-check menu
        /// handler stops it with Change(-1, -1) and re-arms it when auto-check is enabled again.
        /// </summary>
        private System.Threading.Timer _pollingTimer;

        private System.Threading.Timer _rebootReminderTimer;
        private System.Threading.Timer _installUpdatesReminderTimer;
        private System.Threading.Timer _downloadUpdatesReminderTimer;
        /// <summary>
        /// Set when a toaster is shown and cleared by its buttons; while set, the context menu is
        /// read-only and the reboot reminder does not show a second toaster.
        /// </summary>
        public bool ToasterIsShowing = false;


        /// <summary>
        /// Set only by the Exit menu item, so Window_Closed closes the WCF connection only when the
        /// user chose to exit, not when the service shuts down.
        /// </summary>
        public bool UserShutdown = false;

        /// <summary>
        /// Guards against arming the polling timer more than once; it becomes true on the first
        /// state that is not Initializing.
        /// </summary>
        private bool _gotFirstUpdateFromService = false;
        /// <summary>
        /// After the first reminder has been armed, every later install reminder uses the 24-hour
        /// delay.
        /// </summary>
        private bool _installReminderTimerIsSet = false;
        private bool _downloadReminderTimerIsSet = false;

        /// <summary>
        /// Stays DateTime.MinValue until the polling timer first fires in this process;
        /// SetPollingTimer then uses the service's LastPollingTime in its place.
        /// </summary>
        private DateTime _lastPollingTime = DateTime.MinValue;
        /// <summary>
        /// Loaded once when the window is built; several states share the same two icon resources,
        /// so the idle-looking states and the busy-looking states show the same image.
        /// </summary>
        private readonly Icon _iconDefault = GetIcon(new Uri("Resources/dnd.ico", UriKind.Relative));
        private readonly Icon _iconChecking = GetIcon(new Uri("Resources/dnd_active.ico", UriKind.Relative));
        private readonly Icon _iconUpToDate = GetIcon(new Uri("Resources/dnd.ico", UriKind.Relative));
        private readonly Icon _iconCanceled = GetIcon(new Uri("Resources/dnd.ico", UriKind.Relative));
        private readonly Icon _iconReadyToInstall = GetIcon(new Uri("Resources/dnd_active.ico", UriKind.Relative));
        private readonly Icon _iconReadyToDownload = GetIcon(new Uri("Resources/dnd_active.ico", UriKind.Relative));
        private readonly Icon _iconDownloading = GetIcon(new Uri("Resources/dnd_active.ico", UriKind.Relative));
        private readonly Icon _iconInstalling = GetIcon(new Uri("Resources/dnd_active.ico", UriKind.Relative));

        /// <summary>
        /// Built by UpdateUiState (and ShowRebootToaster) and only copied to the tray icon when a
        /// tooltip is about to open, so tooltip changes cost nothing until the user hovers.
        /// </summary>
        private string _toolTipText = "Torritix Update";
        /// <summary>
        /// Set by SetPollingTimer and shown as the next scan date in the tooltip when auto-check is
        /// on.
        /// </summary>
        private DateTime _nextPollTime = DateTime.MinValue;


        /// <summary>
        /// Kept so the About item reuses one open window instead of opening a new one on each
        /// click.
        /// </summary>
        private AboutWindow _aboutWindow;

        /// <summary>
        /// Window handle and its original parent, saved in OnSourceInitialized so ShowHidden can
        /// undo the move to the message-only parent.
        /// </summary>
        private IntPtr hwnd;
        private IntPtr oldParent;

        /// <summary>
        /// Does no setup: no event subscriptions, no WCF client and no InitializeComponent, so the
        /// tray icon and menu fields stay null.
        /// </summary>
        public MainWindow()
        {

        }

        /// <summary>
        /// The handlers are subscribed before the client is created so that no event raised during
        /// connection or Initialize is missed.
        /// </summary>
        public MainWindow(bool hideIntroBalloon)
        {
            TorritixUpdateWcfClient.OnServiceShuttingDown += InvokeCloseWindow;
            TorritixUpdateWcfClient.OnPingTrayApp += Ping;
            TorritixUpdateWcfClient.OnSetAppStateData += AppStateDataChanged;
            TorritixUpdateWcfClient.OnInitializeComplete += SetInitializeComplete;
            TorritixUpdateWcfClient.OnAboutToUpgrade += OnAboutToUpgrade;

            Log.Info("Creating WCF Client.");
            var client = new TorritixUpdateWcfClient();

            // If the channel did not open, the user is told and the constructor returns before
            // InitializeComponent, so no tray icon is shown.
            if (TorritixUpdateWcfClient.CommChannelState != CommunicationState.Opened)
            {
                Log.Error("The wcf client could not make a connection; closing application.");
                MessageBox.Show(Strings.MessageNoConnection, "Torritix Update", System.Windows.Forms.MessageBoxButtons.OK,
                                 System.Windows.Forms.MessageBoxIcon.Asterisk);
                return;
            }
            Log.Info("WCF Connection Opened.");

                // InitializeComponent must come before CheckAutoCheckEnabled and the trayIcon
                // setup, because those touch the menu item and tray icon it creates.
                client.Initialize();
                InitializeComponent();

                CheckAutoCheckEnabled();

                trayIcon.Visibility = Visibility.Visible;
                trayIcon.PreviewTrayToolTipOpen += TrayToolTipOpenPreview;
                trayIcon.PreviewTrayContextMenuOpen += trayIcon_PreviewTrayContextMenuOpen;

            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            SysTrayMenuAbout.Header = string.Format(Strings.SysTrayMenuAbout, version.Major + "." + version.Minor);
            _hideIntroBalloon = hideIntroBalloon;

            // Draws the state already held by the client, then RequestState asks the service for a
            // fresh push that arrives in AppStateDataChanged.
            UpdateUiState();
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, new Action(ShowIntroBalloon));

            Log.Info("Requesting state from service.");
            TorritixUpdateWcfClient.RequestState();
        }

        /// <summary>
        /// Arms a one-shot timer for the rest of the polling interval since the last poll. With the
        /// default 14,400 minutes and a last poll 9,000 minutes ago, the timer is due in 5,400
        /// minutes; if the last poll is 14,400 or more minutes ago, it fires at once.
        /// </summary>
        private void SetPollingTimer()
        {
            Log.Info("Setting polling timer");
            // Before this process has polled, the last poll time comes from the service state,
            // which is why this is first called only after a non-initializing state has arrived.
            var lastPollTime = _lastPollingTime == DateTime.MinValue ? TorritixUpdateWcfClient.AppStateData.LastPollingTime : _lastPollingTime;
            var minutesSinceLastPoll = DateTime.Now.Subtract(lastPollTime).TotalMinutes;

            Log.InfoFormat("Last Poll was {0}, {1:0.#} minutes ago.", lastPollTime, minutesSinceLastPoll);
            if (minutesSinceLastPoll < _pollingIntervalMinutes)
            {
                var minutesUntilNextPoll = _pollingIntervalMinutes - minutesSinceLastPoll;

                Log.InfoFormat("Scheduling next poll for {0:0.#} minutes from now.", minutesUntilNextPoll);
                // A period of -1 milliseconds makes the timer fire once; PollingTimerExpired
                // re-arms it by calling back into this method.
                _pollingTimer = new System.Threading.Timer(PollingTimerExpired, null, TimeSpan.FromMinutes(minutesUntilNextPoll), TimeSpan.FromMilliseconds(-1));
                _nextPollTime = DateTime.Now.AddMinutes(minutesUntilNextPoll);
            }
            else
            {
                Log.InfoFormat("Scheduling next poll for right now.");
                _pollingTimer = new System.Threading.Timer(PollingTimerExpired, null, TimeSpan.FromMilliseconds(0), TimeSpan.FromMilliseconds(-1));
                _nextPollTime = DateTime.Now;
            }
        }

        /// <summary>
        /// One-shot timer due in one hour; each "reboot later" click builds a fresh one.
        /// </summary>
        private void SetRebootReminderTimer()
        {
            Log.Info("Setting reboot reminder timer");
            _rebootReminderTimer = new System.Threading.Timer(RebootRequestTimerExpired, null, _rebootRequestInterval, -1);
        }

        /// <summary>
        /// Chooses the reminder delay: the first time, and only if a poll fired in this process
        /// within the last 24 hours, the reminder comes in one hour; otherwise in 24 hours. While
        /// no poll has fired here, _lastPollingTime is MinValue, so the gap is far above 24 hours
        /// and the 24-hour delay is chosen.
        /// </summary>
        private void SetInstallUpdatesReminderTimer()
        {
            Log.Info("Setting update installation reminder timer...");

            if (_installReminderTimerIsSet || (DateTime.Now - _lastPollingTime).TotalHours > 24)
            {
                Log.InfoFormat("...for 24 hours from now (last poll was {0} hours ago).", (DateTime.Now - _lastPollingTime).TotalHours);
                _installUpdatesReminderTimer = new System.Threading.Timer(InstallUpdatesReminderTimerExpired, null, Convert.ToInt64(TimeSpan.FromHours(24).TotalMilliseconds), -1);
            }
            else
            {
                Log.Info("...for 1 hour from now.");
                _installUpdatesReminderTimer = new System.Threading.Timer(InstallUpdatesReminderTimerExpired, null, _installUpdatesReminderInterval, -1);
            }
            _installReminderTimerIsSet = true;
        }

        /// <summary>
        /// Same delay rule as the install reminder, using its own flag and the one-hour download
        /// interval.
        /// </summary>
        private void SetDownloadUpdatesReminderTimer()
        {
            Log.Info("Setting update download reminder timer...");

            if (_downloadReminderTimerIsSet || (DateTime.Now - _lastPollingTime).TotalHours > 24)
            {
                Log.InfoFormat("...for 24 hours from now (last poll was {0} hours ago).", (DateTime.Now-_lastPollingTime).TotalHours);
                _downloadUpdatesReminderTimer = new System.Threading.Timer(DownloadUpdatesReminderTimerExpired, null, Convert.ToInt64(TimeSpan.FromHours(24).TotalMilliseconds), -1);
            }
            else
            {
                Log.Info("...for 1 hour from now.");
                _downloadUpdatesReminderTimer = new System.Threading.Timer(DownloadUpdatesReminderTimerExpired, null, _downloadUpdatesReminderInterval, -1);
            }
            _downloadReminderTimerIsSet = true;
        }

        /// <summary>
        /// Runs from the toaster's cancel button: clears the flag so the menu is usable again and
        /// arms the next install reminder.
        /// </summary>
        private void UserClickedInstallLater()
        {
            Log.Info("User clicked install later.");
            ToasterIsShowing = false;
            SetInstallUpdatesReminderTimer();
        }

        private void UserClickedDownloadLater()
        {
            Log.Info("User clicked download later.");
            ToasterIsShowing = false;
            SetDownloadUpdatesReminderTimer();
        }

        private void UserClickedRebootLater()
        {
            Log.Info("User clicked reboot later.");
            ToasterIsShowing = false;
            SetRebootReminderTimer();
        }

        /// <summary>
        /// Runs on a pool thread. The next poll is scheduled before the checks, so the timer keeps
        /// cycling every interval even when auto-check is off or the machine is on battery and
        /// nothing is polled.
        /// </summary>
        private void PollingTimerExpired(object obj)
        {
            Log.Info("Polling timer has expired.");
            // Stamping the time here means SetPollingTimer sees zero minutes since the last poll
            // and schedules the next one a full interval away.
            _lastPollingTime = DateTime.Now;
            SetPollingTimer();
            if (!_autoCheckEnabled)
            {
                Log.Info("AutoCheck is not enabled; not polling.");
            }
            else if (!Win32Helper.AcPowerStatusOn())
            {
                Log.Warn("Not polling for updates because we are on battery.");
            }
            else CheckEulaAndPollForUpdates();
        }

        /// <summary>
        /// Runs on a pool thread; the toaster is built on the UI thread through the dispatcher, and
        /// is skipped if another toaster is already showing.
        /// </summary>
        private void RebootRequestTimerExpired(object obj)
        {
            Log.Info("Reboot request timer has expired.");
            if (!ToasterIsShowing) Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, new Action(ShowRebootToaster));
        }

        /// <summary>
        /// Re-reads the current update list from the client state, so the reminder reflects updates
        /// as they are when it fires, not as they were when it was armed.
        /// </summary>
        private void InstallUpdatesReminderTimerExpired(object obj)
        {
            Log.Info("Updates installation request timer has expired.");
            ReadyToInstall(TorritixUpdateWcfClient.AppStateData.Updates);
        }

        private void DownloadUpdatesReminderTimerExpired(object obj)
        {
            Log.Info("Updates download request timer has expired.");
            ReadyToDownload(TorritixUpdateWcfClient.AppStateData.Updates);
        }

        /// <summary>
        /// Rebuilding the menu just before it opens keeps it in line with the latest state even if
        /// no state push has arrived since.
        /// </summary>
        private void trayIcon_PreviewTrayContextMenuOpen(object sender, RoutedEventArgs e)
        {
            UpdateContextMenu();
        }

        /// <summary>
        /// Resets every item to a default, then narrows it: while a toaster shows the menu is
        /// read-only, otherwise the first switch enables Check for Updates only in idle states and
        /// the second reveals the one action that fits the state. Any exception is logged so
        /// opening the menu cannot fail.
        /// </summary>
        private void UpdateContextMenu()
        {
            try
            {
                // Set the default state of the menu:
                SysTrayMenuCheckForUpdates.IsEnabled = false;
                SysTrayMenuAutoCheck.IsEnabled = true;
                SysTrayMenuLaunchSupportUrl.IsEnabled = true;

                SysTrayMenuCheckForUpdates.Visibility = Visibility.Visible;
                SysTrayMenuStop.Visibility = Visibility.Collapsed;
                SysTrayMenuInstallUpdates.Visibility = Visibility.Collapsed;
                SysTrayMenuDownloadUpdates.Visibility = Visibility.Collapsed;

                //HACK: if there is a toaster showing, make the
                // menu read only.
                if (ToasterIsShowing)
                {
                    SysTrayMenuCheckForUpdates.IsEnabled = false;
                    SysTrayMenuAutoCheck.IsEnabled = false;
                    SysTrayMenuLaunchSupportUrl.IsEnabled = true;

                    return;
                }

                // Without state data the menu stays at the defaults set above, with Check for
                // Updates disabled.
                if (TorritixUpdateWcfClient.AppStateData == null)
                {
                    Log.Error("TorritixUpdateWcfClient.AppStateData is null.");
                    return;
                }

                switch (TorritixUpdateWcfClient.AppStateData.AppState)
                {
                    case AppState.Complete:
                    case AppState.Canceled:
                    case AppState.UpdatesComplete:
                        SysTrayMenuCheckForUpdates.IsEnabled = true;
                        break;
                }

                Log.DebugFormat("AppState is {0}", TorritixUpdateWcfClient.AppStateData.AppState);
                // Now configure the menu based on the state of the App:
                switch (TorritixUpdateWcfClient.AppStateData.AppState)
                {
                    case AppState.Initializing:
                        SysTrayMenuAutoCheck.IsEnabled = false;
                        break;

                    case AppState.Downloading:
                        SysTrayMenuStop.Visibility = Visibility.Visible;
                        break;

                    case AppState.ReadyToInstall:
                        SysTrayMenuInstallUpdates.Visibility = Visibility.Visible;
                        break;

                    case AppState.ReadyToDownload:
                        SysTrayMenuDownloadUpdates.Visibility = Visibility.Visible;
                        break;
                }
            }
            catch (Exception e)
            {
                Log.Error("Some error in UpdateContextMenu().", e);
            }
        }

        /// <summary>
        /// Loads an icon sized for the screen DPI, read from the non-public SystemParameters.Dpi
        /// property by reflection. At 144 dpi the scale is 1.5, so a 24x24 icon is requested; at 96
        /// dpi it is 16x16. Returns null when the resource is not found.
        /// </summary>
        private static Icon GetIcon(Uri uri)
        {
            StreamResourceInfo iconResource = System.Windows.Application.GetResourceStream(uri);
            if (iconResource == null) return null;

            try
            {
                PropertyInfo dpiPropertyInfo = typeof(SystemParameters).GetProperty("Dpi", BindingFlags.NonPublic | BindingFlags.Static);
                int dpi = (int)dpiPropertyInfo.GetValue(null, null);
                Log.DebugFormat("dpi is {0}", dpi);
                double scale = dpi / 96.0;
                Log.DebugFormat("Scale is {0}; using {1}x{1} icon", scale, (int)(16 * scale));
                using (Stream iconStream = iconResource.Stream)
                {
                    return new Icon(iconStream, (int)(16 * scale), (int)(16 * scale));
                }
            }
            catch(Exception)
            {
                Log.Warn("Error calculating DPI to scale icon.");
            }
            using (Stream iconStream = iconResource.Stream)
            {
                return new Icon(iconStream);
            }
        }

        private void TrayToolTipOpenPreview(object sender, RoutedEventArgs e)
        {
            trayIcon.ToolTipText = _toolTipText;
        }

        /// <summary>
        /// The registry value 1 means enabled; any other value, or the default 0 when it is absent,
        /// means disabled.
        /// </summary>
        private void CheckAutoCheckEnabled()
        {
            _autoCheckEnabled = RegistryHelper.GetSetting(Constants.ConfigKey.AutoCheckEnabled, 0) == 1;
            SysTrayMenuAutoCheck.IsChecked = _autoCheckEnabled;
        }

        /// <summary>
        /// Shows the intro balloon when the constructor did not ask to hide it, or once for a
        /// user-type install that has not yet recorded IntroBalloonShown. The flag is read from the
        /// registry but written through the service, and errors are only logged.
        /// </summary>
        private void ShowIntroBalloon()
        {
            try
            {
                bool showIntroBalloon = false;

                if (!_hideIntroBalloon)
                    showIntroBalloon = true;

                if (RegistryHelper.GetSetting(Constants.ConfigKey.IntroBalloonShown, 0) == 0 &&
                    RegistryHelper.GetSetting(Constants.ConfigKey.AppInstallType, 0) == Constants.InstallType.User)
                {
                    showIntroBalloon = true;
                    TorritixUpdateWcfClient.SetAppSetting(Constants.ConfigKey.IntroBalloonShown, 1);
                }

                if (showIntroBalloon) trayIcon.ShowBalloonTip("Torritix Update", Strings.MessageIntro, BalloonIcon.Info);
            }
            catch (Exception e)
            {
                Log.Error("Error in ShowIntroBalloon:", e);
            }
        }

        /// <summary>
        /// Handler for the service's ping; always answers true.
        /// </summary>
        private static bool Ping(string pingStr)
        {
                return true;
        }

        /// <summary>
        /// The service's shutdown notice can arrive off the UI thread, so Close is marshalled
        /// through the dispatcher. UserShutdown stays false, so Window_Closed leaves the WCF
        /// connection alone.
        /// </summary>
        private void InvokeCloseWindow()
        {
            Log.Info("Closing tray app (Windows Service is stopping).");
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, new Action(Close));
        }

        /// <summary>
        /// Can be called from any thread, since its body runs through the dispatcher. It sets the
        /// tooltip to show the reboot notice, disposes the pending reboot reminder, and shows a
        /// toaster whose "reboot later" handler arms a new one-hour reminder.
        /// </summary>
        public void ShowRebootToaster()
        {
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, new Action(() =>
            {
                try
                {
                    trayIcon.ToolTipText = _toolTipText = "Torritix Update" + Environment.NewLine +
                                           string.Format(Strings.ToolTipAppStatusUpToDate,
                                                         TorritixUpdateWcfClient.AppStateData.LastPollingTime.
                                                             ToShortDateString() + Environment.NewLine +
                                                         Strings.ToasterMessageRebootRequired);

                    var toaster = new ToasterAllDone();
                    if (_rebootReminderTimer != null) _rebootReminderTimer.Dispose();

                    toaster.OnRebootLaterClicked += UserClickedRebootLater;
                    toaster.Message = Strings.ToasterMessageRebootRequired;
                    toaster.BalloonIcon = "/ElveTra;component/Resources/drivers_and_downloads_32.png";
                    ToasterIsShowing = true;

                    trayIcon.ShowCustomBalloon(toaster, PopupAnimation.Slide, null);
                }
                        catch (Exception e)
                        {
                            Log.Error("Error in ShowRebootToaster", e);
                        }
            }));
        }

        /// <summary>
        /// Disposes any pending download reminder, then shows a toaster for the given updates. Its
        /// update button asks the service to download them, and its cancel button re-arms the
        /// reminder.
        /// </summary>
        private void ShowUpdatesReadyToDownloadToaster(List<Update> updates)
        {
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, new Action(() =>
            {
                try
                {
                    if (_downloadUpdatesReminderTimer != null)
                        _downloadUpdatesReminderTimer.Dispose();

                    var toaster = new ToasterUpdatesReady();

                    toaster.Updates = updates;
                    toaster.OnUpdateClicked += UserClickedDownload;
                    toaster.OnCancelClicked += UserClickedDownloadLater;

                    // The count in the message comes from the client's current update list, not
                    // from the list passed in; if that list is null, the message is left unset.
                    AppStateData asd = TorritixUpdateWcfClient.AppStateData;
                    if (asd.Updates != null)
                    {
                        int numUpdates = asd.Updates.Count;
                        if (numUpdates == 1)
                            toaster.Message = Strings.MessageReadyToDownloadSingle;
                        else
                            toaster.Message = string.Format(Strings.MessageReadyToDownloadMultiple, numUpdates);
                    }
                    toaster.BalloonIcon = "/ElveTra;component/Resources/drivers_and_downloads_32.png";
                    ToasterIsShowing = true;

                    trayIcon.ShowCustomBalloon(toaster, PopupAnimation.Slide, null);

                }
                catch (Exception e)
                {
                    Log.Error("Error in ShowUpdatesReadyToDownloadToaster", e);
                }
            }));
        }

        /// <summary>
        /// Install version of the toaster: disposes any pending install reminder, then wires the
        /// update button to install and cancel to re-arm the install reminder. The message uses the
        /// singular text for exactly one update and the counted text otherwise.
        /// </summary>
        private void ShowUpdatesReadyToInstallToaster(List<Update> updates)
        {
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, new Action(() =>
            {
                try
                {
                    if (_installUpdatesReminderTimer != null)
                            _installUpdatesReminderTimer.Dispose();

                    var toaster = new ToasterUpdatesReady();

                    toaster.Updates = updates;
                    toaster.OnUpdateClicked += UserClickedInstall;
                    toaster.OnCancelClicked += UserClickedInstallLater;

                    AppStateData asd = TorritixUpdateWcfClient.AppStateData;
                    if (asd.Updates != null)
                    {
                        int numUpdates = asd.Updates.Count;
                        if (numUpdates == 1)
                            toaster.Message = Strings.MessageReadyToInstallSingle;
                        else
                            toaster.Message = string.Format(Strings.MessageReadyToInstallMultiple, numUpdates);
                    }
                    toaster.BalloonIcon = "/ElveTra;component/Resources/drivers_and_downloads_32.png";
                    ToasterIsShowing = true;

                    trayIcon.ShowCustomBalloon(toaster, PopupAnimation.Slide, null);
                }
                catch (Exception e)
                {
                    Log.Error("Error in ShowUpdatesReadyToDownloadToaster", e);
                }
            }));
        }

        /// <summary>
        /// Starts a service poll only in the idle states Complete, Canceled and UpdatesComplete; in
        /// any other state the request is logged and dropped. Used by both the polling timer and
        /// the Check for Updates menu item.
        /// </summary>
        private void CheckEulaAndPollForUpdates()
        {
            if (!UserHasAgreedToEula())
            {
                Log.Info("Time to poll, but user has not agreed to EULA.; Showing EULA toaster.");
                return;
            }

            switch (TorritixUpdateWcfClient.AppStateData.AppState)
            {
                case AppState.Complete:
                case AppState.Canceled:
                case AppState.UpdatesComplete:
                    // Pending reboot and install reminders are discarded before a new check so
                    // they cannot fire against a state the new check replaces.
                    if (_rebootReminderTimer != null)
                        _rebootReminderTimer.Dispose();

                    if (_installUpdatesReminderTimer != null)
                        _installUpdatesReminderTimer.Dispose();

                    TorritixUpdateWcfClient.PollForUpdates();
                    break;
                default:
                    Log.InfoFormat("Time to poll, app state is {0}, so not polling.", TorritixUpdateWcfClient.AppStateData.AppState);
                    break;
            }
        }

        /// <summary>
        /// Runs from the toaster's update button with the toaster's list; clears the toaster flag,
        /// logs each update and hands the list to the service.
        /// </summary>
        private void UserClickedInstall(List<Update> updates)
        {
            ToasterIsShowing = false;
            Log.Info("Asking Update Service to install updates:");
            foreach (Update u in updates)
                Log.InfoFormat("\t{0}\t{1}\t{2}\t{3}\t{4}", u.Type, u.Name, u.Version, u.Status, u.LocalPath);
            TorritixUpdateWcfClient.Install(updates);
        }

        private void UserClickedDownload(List<Update> updates)
        {
            ToasterIsShowing = false;
            Log.Info("Asking Update Service to download updates:");
            foreach (Update u in updates)
                Log.InfoFormat("\t{0}\t{1}\t{2}\t{3}\t{4}", u.Type, u.Name, u.Version, u.Status, u.LocalPath);
            TorritixUpdateWcfClient.Download(updates);
        }

        /// <summary>
        /// Called for each state push from the service. The first non-Initializing state arms the
        /// polling timer, because SetPollingTimer needs the service's LastPollingTime. The UI is
        /// then refreshed, and each handler below runs only when the previous state differs from
        /// the new one, so repeated pushes of the same state do not bring the toaster back.
        /// </summary>
        private void AppStateDataChanged(AppStateData asd)
        {
            Log.InfoFormat("Got state of '{0}'", asd);
            if (!_gotFirstUpdateFromService && asd.AppState != AppState.Initializing)
            {
                Log.InfoFormat("Got first non-initializing state update from service.  Setting polling timer now.");
                _gotFirstUpdateFromService = true;
                SetPollingTimer();
            }

            UpdateUiState();

            AppState prev = TorritixUpdateWcfClient.PrevAppStateData.AppState;
            AppState current = TorritixUpdateWcfClient.AppStateData.AppState;

            if (prev != AppState.ReadyToInstall && current == AppState.ReadyToInstall)
            {
                Log.InfoFormat("AppState changed from {0} to 'ReadyToInstall'; Executing ReadyToInstall functions.", prev);
                ReadyToInstall(TorritixUpdateWcfClient.AppStateData.Updates);
            }

            if (prev != AppState.ReadyToDownload && current == AppState.ReadyToDownload)
            {
                Log.InfoFormat("AppState changed from {0} to 'ReadyToDownload'; Executing ReadyToDownload functions.", prev);
                ReadyToDownload(TorritixUpdateWcfClient.AppStateData.Updates);
            }

            if (prev != AppState.UpdatesComplete && current == AppState.UpdatesComplete)
            {
                Log.InfoFormat("AppState changed from {0} to 'UpdatesComplete'; Executing UpdatesComplete functions.", prev);
                UpdatesComplete(TorritixUpdateWcfClient.AppStateData.Updates);
            }
       }

        private void SetInitializeComplete(string Supported)
        {
        }

        private void OnAboutToUpgrade()
        {
        }

        /// <summary>
        /// On a WWAN (mobile broadband) connection the toaster is shown so the user sees the
        /// pending download; on other connections the download is requested directly.
        /// </summary>
        private void ReadyToDownload(List<Update> updates)
        {
            Log.InfoFormat("Update Service is ready to download {0} updates:", updates.Count);
            foreach (Update u in updates)
                Log.InfoFormat("\t{0}\t{1}\t{2}\t{3}\t{4}", u.Type, u.Name, u.Version, u.Status, u.LocalPath);

            Log.InfoFormat("Asking Update service to download all updates.");

            if (NetworkUtils.NetworkConnectionIsWwan())
                ShowUpdatesReadyToDownloadToaster(updates);
            else TorritixUpdateWcfClient.Download(updates);
        }

        /// <summary>
        /// Logs the updates and shows the install toaster; the actual install waits for the user's
        /// click.
        /// </summary>
        private void ReadyToInstall(List<Update> updates)
        {
            Log.InfoFormat("Update Service is ready to install {0} updates:", updates.Count);
            foreach (Update u in updates)
                Log.InfoFormat("\t{0}\t{1}\t{2}\t{3}\t{4}", u.Type, u.Name, u.Version, u.Status, u.LocalPath);

            ShowUpdatesReadyToInstallToaster(updates);
        }

        /// <summary>
        /// Asks for a reboot if at least one update finished with Complete_RebootRequired; if none
        /// did, nothing is shown.
        /// </summary>
        private void UpdatesComplete(List<Update> updates)
        {
            Log.InfoFormat("Update Service has installed {0} updates:", updates.Count);
            var rebootNeeded = false;
            foreach (Update u in updates)
            {
                Log.InfoFormat("\t{0}\t{1}\t{2}\t{3}\t{4}", u.Type, u.Name, u.Version, u.Status, u.LocalPath);
                if (u.Status == UpdateStatus.Complete_RebootRequired) rebootNeeded = true;
            }
            if (rebootNeeded)
            {
                Log.Info("One of the updates requires a reboot; asking user to reboot.");
                ShowRebootToaster();
            }
        }

        /// <summary>
        /// Rebuilds the menu, then picks the icon and tooltip text for the current state. While
        /// downloading or installing, the tooltip gets the count done plus one and the total, so 2
        /// finished out of 5 passes 3 and 5. In Complete or UpdatesComplete with no recorded poll
        /// time, only the plain title is shown.
        /// </summary>
        private void UpdateUiState()
        {
            UpdateContextMenu();

            switch (TorritixUpdateWcfClient.AppStateData.AppState)
            {
                case AppState.Initializing:
                    _toolTipText = "Torritix Update" + Environment.NewLine + Strings.ToolTipAppStatusInitializing;
                    trayIcon.Icon = _iconDefault;
                    break;

                case AppState.Checking:
                    _toolTipText = "Torritix Update" + Environment.NewLine + Strings.ToolTipAppStatusChecking;
                    trayIcon.Icon = _iconChecking;
                    break;

                case AppState.Downloading:
                    trayIcon.Icon = _iconDownloading;
                    _toolTipText = "Torritix Update" + Environment.NewLine + string.Format(Strings.ToolTipAppStatusDownloading, TorritixUpdateWcfClient.AppStateData.DownloadsCompleted + 1, TorritixUpdateWcfClient.AppStateData.Updates.Count);
                    break;

                case AppState.ReadyToDownload:
                    trayIcon.Icon = _iconReadyToDownload;
                    _toolTipText = "Torritix Update";
                    break;

                case AppState.Installing:
                    trayIcon.Icon = _iconInstalling;
                    _toolTipText = "Torritix Update" + Environment.NewLine + string.Format(Strings.ToolTipAppStatusInstalling, TorritixUpdateWcfClient.AppStateData.InstallationsCompleted + 1, TorritixUpdateWcfClient.AppStateData.Updates.Count);
                    break;

                case AppState.Complete:
                case AppState.UpdatesComplete:
                    trayIcon.Icon = _iconUpToDate;
                    if (TorritixUpdateWcfClient.AppStateData.LastPollingTime == DateTime.MinValue)
                    {
                        Log.Debug("Got DateTime.MinValue for LastPollingTime; This should be fixed.");
                        _toolTipText = "Torritix Update";
                    }
                    else
                    {
                        _toolTipText = "Torritix Update" + Environment.NewLine + string.Format(Strings.ToolTipAppStatusUpToDate, TorritixUpdateWcfClient.AppStateData.LastPollingTime.ToShortDateString());
                        if (_autoCheckEnabled)
                            _toolTipText = _toolTipText + "\n" + string.Format(Strings.StringNextScan, _nextPollTime.ToShortDateString());
                    }

                    break;

                case AppState.ReadyToInstall:
                    trayIcon.Icon = _iconReadyToInstall;
                    AppStateData asd = TorritixUpdateWcfClient.AppStateData;
                    if (asd.Updates != null)
                    {
                        int numUpdates = asd.Updates.Count;
                        if (numUpdates == 1)
                            _toolTipText = "Torritix Update" + Environment.NewLine + Strings.MessageReadyToInstallSingle;
                        else
                            _toolTipText = "Torritix Update" + Environment.NewLine + string.Format(Strings.MessageReadyToInstallMultiple, numUpdates);
                    }
                    break;

                case AppState.Canceled:
                    trayIcon.Icon = _iconCanceled;
                    _toolTipText = "Torritix Update" + Environment.NewLine + string.Format(Strings.ToolTipAppStatusCanceled, TorritixUpdateWcfClient.AppStateData.LastPollingTime.ToShortDateString());
                    if (_autoCheckEnabled)
                        _toolTipText = _toolTipText + "\n" + string.Format(Strings.StringNextScan, _nextPollTime.ToShortDateString());
                    break;


                default:
                    trayIcon.Icon = _iconDefault;
                    _toolTipText = "Torritix Update";
                    break;
            }
        }

        /// <summary>
        /// Marks the close as user-chosen before closing, so Window_Closed also closes the WCF
        /// connection.
        /// </summary>
        private void MenuExit_Click(object sender, RoutedEventArgs e)
        {
            Log.Info("User clicked 'Exit'.");
            UserShutdown = true;
            Close();
        }

        /// <summary>
        /// The menu item is not checkable in XAML, so a click does not flip IsChecked by itself;
        /// the handler reads the old value and flips it. Enabling saves the setting through the
        /// service, sets the flag that PollingTimerExpired checks and re-arms the polling timer;
        /// disabling also stops it.
        /// </summary>
        private void SysTrayMenuEnabled_OnClick(object sender, RoutedEventArgs e)
        { 
            const bool autoCheckIsChecked = true;
            var menuItemIsChecked = SysTrayMenuAutoCheck.IsChecked;

            // If not checked, enable:
            if (menuItemIsChecked == false)
            {
                TorritixUpdateWcfClient.SetAppSetting(Constants.ConfigKey.AutoCheckEnabled, 1);
                SysTrayMenuAutoCheck.IsChecked = true;
                _autoCheckEnabled = true;
                if (_pollingTimer != null)
                {
                    _pollingTimer.Dispose();
                    SetPollingTimer();
                }
            }
            else // disable 
            {
                if (menuItemIsChecked == autoCheckIsChecked)
                {
                    TorritixUpdateWcfClient.SetAppSetting(Constants.ConfigKey.AutoCheckEnabled, 0);
                    SysTrayMenuAutoCheck.IsChecked = false;
                    _autoCheckEnabled = false;

                    Log.Info("Resetting polling timer to never expire.");
                    _pollingTimer.Change(-1, -1);
                }
            }



        }

        /// <summary>
        /// Opens the install toaster for the client's current update list.
        /// </summary>
        private void SysTrayMenuInstallUpdates_Click(object sender, RoutedEventArgs e)
        {
            Log.Info("User clicked 'Install Updates' from the menu.");
            ShowUpdatesReadyToInstallToaster(TorritixUpdateWcfClient.AppStateData.Updates);
        }

        /// <summary>
        /// Opens the download toaster for the client's current update list.
        /// </summary>
        private void SysTrayMenuDownloadUpdates_Click(object sender, RoutedEventArgs e)
        {
            Log.Info("User clicked 'Download Updates' from the menu.");
            ShowUpdatesReadyToDownloadToaster(TorritixUpdateWcfClient.AppStateData.Updates);
        }

        private void TrayIcon_TrayBalloonTipClicked(object sender, RoutedEventArgs e)
        {

        }

        private void TrayIcon_TrayLeftMouseDown(object sender, RoutedEventArgs e)
        {

        }

        private void TrayIcon_OnTrayMouseDoubleClick(object sender, RoutedEventArgs e)
        {
        }

        private void SysTrayMenuCheckForUpdates_Click(object sender, RoutedEventArgs e)
        {
            CheckEulaAndPollForUpdates();
        }

        /// <summary>
        /// Opens the support page by handing the address to explorer.exe; a failure is logged as a
        /// warning and otherwise ignored.
        /// </summary>
        private void SysTrayMenuLaunchSupportUrl_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var procStartInfo = new ProcessStartInfo("explorer.exe", "http://vendor.example/support");
                Process.Start(procStartInfo);
            }
            catch(Exception ex)
            {
                Log.Warn("Error launching support URL.", ex);
            }
        }

        /// <summary>
        /// Asks the service to cancel downloads; the menu state follows from the next state push.
        /// </summary>
        private void SysTrayMenuStopDownloads_Click(object sender, RoutedEventArgs e)
        {
            TorritixUpdateWcfClient.CancelDownloads();
        }

        /// <summary>
        /// Creates a new About window if none exists or the last one was closed (no longer loaded);
        /// otherwise shows and focuses the existing one.
        /// </summary>
        private void SysTrayMenuAbout_Click(object sender, RoutedEventArgs e)
        {
            if (_aboutWindow == null || !_aboutWindow.IsLoaded)
            {
                _aboutWindow = new AboutWindow();
                _aboutWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                _aboutWindow.Show();
            }
            else
            {
                _aboutWindow.Show();
                _aboutWindow.Focus();
            }
        }

        /// <summary>
        /// Only logs; the close is never cancelled here.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            Log.Info("MainWindow closing event");
        }

        /// <summary>
        /// Supplies a custom automation peer in place of the default window peer.
        /// </summary>
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new _FakeWindowsPeer(this);
        }

        // Nested class to handle causing this window to be hidden from the app list of windows
        private class _FakeWindowsPeer : WindowAutomationPeer
        {
            public _FakeWindowsPeer(Window window) : base(window)
            { }

            /// <summary>
            /// Returning null gives automation clients no child elements to list for this window.
            /// </summary>
            protected override List<AutomationPeer> GetChildrenCore()
            {
                return null;
            }
        }

        /// <summary>
        /// Runs for both user exit and service shutdown. The tray icon and About window are closed
        /// first, and the WCF connection only on user exit; errors there are logged as warnings.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            Log.Info("MainWindow closed event");

            Log.Info("Closing TrayIcon");
            trayIcon.Close();

            if (_aboutWindow != null)
                _aboutWindow.Close();

            if (UserShutdown)
            {
                try
                {
                    Log.Info("Attempting to close WCF connection from main window.");

                    if (TorritixUpdateWcfClient.ConnectionIsOpen())
                        TorritixUpdateWcfClient.CloseConnection();

                    Log.Info("WCF Connection Closed.");
                }
                catch(Exception ex)
                {
                    Log.WarnFormat("Error closing wcf connection (this is not a big deal): {0}", ex.Message);
                }
            }

            Log.Info("Setting app killer timer...");
            // One-shot timer that forces Environment.Exit(0) after five seconds, so the process
            // ends even if something keeps it running after the window has closed.
            _selfDestructTimer = new System.Threading.Timer(SelfDestruct, null, TimeSpan.FromSeconds(5), TimeSpan.FromMilliseconds(-1));
        }

        /// Held so that the one-shot timer is not collected before it fires.
        private static System.Threading.Timer _selfDestructTimer;

        static void SelfDestruct(object obj)
        {
            Log.Warn("App has not exited within allotted time; Calling Environment.Exit(0)");
            Environment.Exit(0);
        }

        /// <summary>
        /// Once the window has a handle, it is moved under the message-only parent and hidden, and
        /// WndProc is hooked to receive window messages.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var source = PresentationSource.FromVisual(this) as HwndSource;
            if (source != null)
            {
                hwnd = source.Handle;
                oldParent = Win32Helper.SetParent(hwnd, (IntPtr)HWND_MESSAGE);
                Visibility = Visibility.Hidden;
                
                source.AddHook(WndProc);
            }
        }

        /// <summary>
        /// Puts the window back under its saved original parent, then shows and activates it; it
        /// needs OnSourceInitialized to have run first so the handle is stored.
        /// </summary>
        public void ShowHidden()
        {
            Win32Helper.SetParent(hwnd, oldParent); // restore original parent.
            Show();
            Activate();
        }

        /// <summary>
        /// On WM_USER (1024) with one specific wParam and lParam pair, it shows the intro balloon
        /// again; every message returns zero without setting handled, so WPF still processes it.
        /// </summary>
        IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            const int WM_USER = 1024;

            switch (msg)
            {
                case WM_USER:
                    Log.InfoFormat("Got message '{0} {1}'", wParam, lParam);
                    if (wParam == (IntPtr)(867) &&lParam == (IntPtr)(5309))
                        trayIcon.ShowBalloonTip("Torritix Update", Strings.MessageIntro, BalloonIcon.Info);
                    break;
            }
                return IntPtr.Zero;
        }

        static bool UserHasAgreedToEula()
        {
            // Returns true until the EULA has been properly created.
            return true;
        }
    }
}
