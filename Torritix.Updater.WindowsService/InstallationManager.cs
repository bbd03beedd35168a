/*
 * Installs downloaded driver packages one at a time on a single working thread. QueueForInstall
 * adds a device to a first-in first-out queue. After PingWorkingThread, the thread runs each
 * queued package's installer and waits for it to exit. It then maps the exit code onto the
 * device's status and Installed flag and raises the started, completed or interrupted events.
 * Successful installs are recorded in State.Default and saved. Initialize starts the thread and
 * Dispose stops it.
 */
namespace Torritix.Updater.WindowsService
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Diagnostics;
    using System.Security.Principal;
    using System.Threading;
    using Core;
    using Core.WCF;
    using DownloadManagerApps;
    using log4net;
    using static Core.Drivers.Models.DeviceDrivers;

    public class OnInstallEventArgs : EventArgs
    {
        /// <summary>
        /// Installed is copied from the device when the event is raised, so InstallStarted carries
        /// the flag from before the run.
        /// </summary>
        public OnInstallEventArgs(PnpDevice pnpDevice, bool installed)
        {
            PnpDevice = pnpDevice;
            Installed = installed;
        }

        public PnpDevice PnpDevice { get; private set; }
        public bool Installed { get; private set; }
    }

    public interface IInstallationManager : IDisposable
    {
        event EventHandler<OnInstallEventArgs> InstallStarted;
        event EventHandler<OnInstallEventArgs> InstallCompleted;
        event EventHandler<OnInstallEventArgs> InstallInterrupted;

        /// The identity of the connected tray app's user.
        WindowsIdentity ClientIdentity { get; set; }
        int PendingEventsCount { get; }

        void Initialize();
        void QueueForInstall(PnpDevice pnpDevice);
        void PingWorkingThread();
    }

    /// Runs the downloaded packages one after another on its working thread and reads their exit codes.
    public class InstallationManager : IInstallationManager
    {
        private static readonly ILog Log = Logging.GetWinServiceLogger();
        /// <summary>
        /// Instance always returns this one object, created when the class is initialised.
        /// </summary>
        private static readonly InstallationManager Inner = new InstallationManager();

        private readonly Queue<PnpDevice> _pendingInstalls = new Queue<PnpDevice>();
        private readonly AutoResetEvent _threadPing = new AutoResetEvent(false);
        private Thread _thread;
        private bool _threadIsRunning;

        private InstallationManager() { }

        public static IInstallationManager Instance
        {
            get { return Inner; }
        }

        public event EventHandler<OnInstallEventArgs> InstallStarted;
        public event EventHandler<OnInstallEventArgs> InstallCompleted;
        public event EventHandler<OnInstallEventArgs> InstallInterrupted;

        public WindowsIdentity ClientIdentity { get; set; }

        public int PendingEventsCount
        {
            // The package being installed stays at the head of the queue until its installer
            // exits, so this count includes it.
            get { lock (_pendingInstalls) return _pendingInstalls.Count; }
        }

        public void Initialize()
        {
            Log.Info("Initializing Installation Manager");
            Dispose();
            _threadIsRunning = true;
            _thread = new Thread(WorkingThread);
            _thread.Start();
        }

        public void Dispose()
        {
            if (null == _thread)
                return;
            _threadIsRunning = false;
            PingWorkingThread();
            if (!_thread.Join(TimeSpan.FromSeconds(10)))
                _thread.Abort();
            _thread = null;
        }

        public void QueueForInstall(PnpDevice pnpDevice)
        {
            // Only enqueues; the install runs after the next PingWorkingThread.
            lock (_pendingInstalls)
                _pendingInstalls.Enqueue(pnpDevice);
        }

        public void PingWorkingThread()
        {
            _threadPing.Set();
        }

        private void WorkingThread()
        {
            while (_threadIsRunning)
            {
                _threadPing.WaitOne();
                // Checking the flag before each package lets Dispose stop the thread between
                // installs. A running installer is waited for, so Dispose may abort the thread
                // after its ten seconds.
                while (_threadIsRunning)
                {
                    PnpDevice pnpDevice;
                    lock (_pendingInstalls)
                    {
                        if (_pendingInstalls.Count == 0)
                            break;
                        // Peek, not Dequeue: Install removes the device once its installer has
                        // exited.
                        pnpDevice = _pendingInstalls.Peek();
                    }
                    try
                    {
                        Install(pnpDevice);
                    }
                    catch (Exception ex)
                    {
                        Log.Fatal("Exception in InstallationManager.WorkingThread", ex);
                    }
                }
            }
        }

        private void Install(PnpDevice pnpDevice)
        {
            Raise(InstallStarted, pnpDevice);
            int exitCode = Run(pnpDevice.LocalDestinationFile, pnpDevice.SilentInstall == "Y");
            lock (_pendingInstalls)
                _pendingInstalls.Dequeue();

            switch (exitCode)
            {
                case DupReturnCode.SUCCESSFUL:
                case DupReturnCode.REBOOT_REQUIRED:
                    // Both codes count as installed and differ only in status. The package's
                    // remote path is added to the saved list of successful installs.
                    pnpDevice.status = exitCode == DupReturnCode.SUCCESSFUL ? UpdateStatus.Installed : UpdateStatus.Complete_RebootRequired;
                    pnpDevice.Installed = true;
                    if (State.Default.SuccessfulDUPInstalls == null)
                        State.Default.SuccessfulDUPInstalls = new StringCollection();
                    State.Default.SuccessfulDUPInstalls.Add(pnpDevice.RemoteFilePath);
                    State.Default.Save();
                    break;
                // A reboot in progress raises InstallInterrupted instead of InstallCompleted and
                // leaves the status and Installed flag as they were.
                case DupReturnCode.REBOOTING_SYSTEM:
                    Raise(InstallInterrupted, pnpDevice);
                    return;
                default:
                    pnpDevice.status = UpdateStatus.Failed;
                    pnpDevice.Installed = false;
                    break;
            }
            Raise(InstallCompleted, pnpDevice);
        }

        /// Runs an installer and waits for it; its exit code is read as a DupReturnCode.
        internal static int Run(string installer, bool silent)
        {
            // A package whose SilentInstall is "Y" gets the silent switch; any other value runs it
            // with no arguments.
            string arguments = silent ? ApplicationsConstants.File.InstallSilentInstallCommandLineSwitch : string.Empty;
            Log.InfoFormat("Running {0} {1}", installer, arguments);
            try
            {
                // With the shell turned off, the installer path is started directly as an
                // executable.
                using (Process process = Process.Start(new ProcessStartInfo(installer, arguments) { UseShellExecute = false }))
                {
                    process.WaitForExit();
                    Log.InfoFormat("{0} exited with code {1}.", installer, process.ExitCode);
                    return process.ExitCode;
                }
            }
            catch (Exception ex)
            {
                // A failure to start or wait for the installer is logged and returned as
                // UNSUCCESSFUL instead of throwing.
                Log.Error(string.Format("Error running {0}", installer), ex);
                return DupReturnCode.UNSUCCESSFUL;
            }
        }

        private void Raise(EventHandler<OnInstallEventArgs> handler, PnpDevice pnpDevice)
        {
            if (handler != null)
                handler(this, new OnInstallEventArgs(pnpDevice, pnpDevice.Installed));
        }
    }
}
