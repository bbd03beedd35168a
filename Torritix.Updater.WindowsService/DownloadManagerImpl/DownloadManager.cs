/*
 * Queues download requests and transport notifications as event objects and handles them one at a
 * time on a single working thread, so the download list, the transfer count and the BITS jobs are
 * changed only there. Public calls and the MsBitsWrapper callbacks enqueue under a lock on
 * _pendingEvents and signal _threadPing. The thread drains the queue, dispatches each event
 * through Accept to the matching HandleEvent, and saves State.Default after each drain. Initialize
 * must run first: it restarts the thread, allows one active transfer, recovers BITS jobs and
 * queues a resume. A finished job raises DownloadCompleted and frees its slot for the next pending
 * one.
 */
namespace Torritix.Updater.WindowsService.DownloadManagerImpl
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.IO;

    using log4net;

    using Torritix.Updater.Core;
    using static Torritix.Updater.Core.Drivers.Models.DeviceDrivers;

    public class DownloadManager : IDownloadManager, IDownloadEventHandler, IDownloadTransportCallbacks
    {
        #region Singleton

        /// <summary>
        /// The nested class holds the single instance, and the runtime runs its static initializer
        /// at most once, so concurrent first reads of Instance all get the same manager.
        /// </summary>
        private static class Inner
        {
            // ReSharper disable FieldCanBeMadeReadOnly.Local
            internal static readonly DownloadManager Instance = new DownloadManager();
            // ReSharper restore FieldCanBeMadeReadOnly.Local
        }

        private DownloadManager() { }

        public static IDownloadManager Instance
        {
            get
            {
                return Inner.Instance;
            }
        }

        #endregion Singleton

        private Thread _thread;
        private bool _threadIsRunning;
        /// <summary>
        /// Counts downloads this manager has resumed and not yet seen complete, fail or pause.
        /// ResumeDownload compares it with _maxSimultaneousDownloads before starting anything.
        /// </summary>
        private int _activeTransfers;
        /// <summary>
        /// Initialize sets this to 1, so downloads run one after another.
        /// </summary>
        private int _maxSimultaneousDownloads;
        private MsBitsWrapper _msBitsManager;
        /// <summary>
        /// Auto-reset: one Set wakes the thread once. A Set made while the thread is busy leaves
        /// the event signalled, so the next WaitOne returns at once.
        /// </summary>
        readonly AutoResetEvent _threadPing = new AutoResetEvent(false);
        readonly Queue<Event> _pendingEvents = new Queue<Event>();
        readonly Queue<Event> _requeueEvents = new Queue<Event>();

        /// <summary>
        /// Backed by persisted settings, so the list outlives the process once WorkingThread has
        /// called State.Default.Save.
        /// </summary>
        private static DownloadListWrapper MasterDownloadList
        {
            get { return State.Default.Downloads; }
            set { State.Default.Downloads = value; }
        }

        private static readonly ILog Log = Logging.GetWinServiceLogger();

        private void WorkingThread()
        {
            _threadIsRunning = true;

            // Items already Acknowledged when the thread starts are queued as completions, so they
            // are counted down and reported. If a BITS callback queues the same completion as
            // well, HandleEvent(EventCompleted) flags the duplicate.
            foreach(var item in MasterDownloadList.WorkingList)
            {
                if(GenericDownloadState.Acknowledged == item.State)
                    OnDownloadAcknowledged(item);
            }

            // Dispose clears this flag. It is checked only after a full drain, so the events
            // already queued are handled before the thread ends.
            while (_threadIsRunning)
            {
                // Initialize has already queued a ResumeAll and set the event before starting the
                // thread, so the first wait returns immediately.
                _threadPing.WaitOne();

                while (true)
                {
                    Event qitem;
                    // Only the dequeue is under the lock. Accept runs outside it, so BITS threads
                    // can enqueue meanwhile. Handlers can also enqueue follow-up events, such as
                    // ResumeAll, which this same drain then picks up.
                    lock (_pendingEvents)
                    {
                        if (_pendingEvents.Count > 0)
                        {
                            qitem = _pendingEvents.Dequeue();
                            // A null entry is dropped and the drain goes on with the next one.
                            if (null == qitem)
                                continue;
                        }
                        else
                            break;
                    }
                    // A failing handler is logged, and the thread goes on with the rest of the
                    // queue.
                    try
                    {
                        qitem.Accept(this);
                    }
                    catch (Exception ex)
                    {
                        Log.Fatal("Exception in WorkingThread", ex);
                    }
                }

                while(_requeueEvents.Count > 0)
                {
                    lock (_pendingEvents)
                        _pendingEvents.Enqueue(_requeueEvents.Dequeue());
                }

                // Persists the download list once per wake, after all queued events have run.
                State.Default.Save();
            }
        }

        private void ResumeIfPossible(IDownloadObject item)
        {
            ResumeDownload(item, true);
        }

        /// <summary>
        /// Starts the item only if it is Pending. When checkLimit is set, it also requires fewer
        /// than _maxSimultaneousDownloads active transfers. Example: with the limit 1 and no active
        /// transfer, the first Pending item resumes and the count becomes 1, so later items in the
        /// same pass stay Pending. Stopped, running and finished items are left alone.
        /// </summary>
        private void ResumeDownload(IDownloadObject item, bool checkLimit)
        {
            if (item.State == GenericDownloadState.Pending)
            {
                if (!checkLimit || _activeTransfers < _maxSimultaneousDownloads)
                {
                    _activeTransfers++;
                    item.Resume();
                    Log.InfoFormat("Starting download of PID:{0} from {1}", item.LinkedPnpDevice.packageID,  item.Url);
                }
            }
        }

        private event EventHandler<OnDownloadCompletedEventArgs> _OnDownloadCompleted;

        /// <summary>
        /// Subscribers are added and removed without a lock. Each attempt combines with the
        /// delegate it read and swaps only if the field still holds that delegate, retrying
        /// otherwise, so no concurrent subscription is lost.
        /// </summary>
        public event EventHandler<OnDownloadCompletedEventArgs> DownloadCompleted
        {
            add
            {
                EventHandler<OnDownloadCompletedEventArgs> handler;
                do
                {
                    handler = _OnDownloadCompleted;
                    EventHandler<OnDownloadCompletedEventArgs> newValue = (EventHandler<OnDownloadCompletedEventArgs>)Delegate.Combine(handler, value);
                    if (System.Threading.Interlocked.CompareExchange(ref _OnDownloadCompleted,
                        newValue, handler) == handler)
                        break;
                }
                while (true);
            }
            remove
            {
                EventHandler<OnDownloadCompletedEventArgs> handler;
                do
                {
                    handler = _OnDownloadCompleted;
                    EventHandler<OnDownloadCompletedEventArgs> newValue = (EventHandler<OnDownloadCompletedEventArgs>)Delegate.Remove(handler, value);
                    if (System.Threading.Interlocked.CompareExchange(ref _OnDownloadCompleted,
                        newValue, handler) == handler)
                        break;
                }
                while (true);
            }
        }

        private void InvokeOnDownloadCompleted(IDownloadObject obj)
        {
            // Copied to a local, so a concurrent remove that empties the field between the null
            // check and the call cannot turn it into a null call. Handlers run on the working
            // thread.
            EventHandler<OnDownloadCompletedEventArgs> handler = _OnDownloadCompleted;
            if (handler != null) handler(this, new OnDownloadCompletedEventArgs(obj));
        }

        /// <summary>
        /// Counts events queued but not yet taken by the thread; the event being handled is no
        /// longer included.
        /// </summary>
        public int PendingEventsCount
        {
            get { lock (_pendingEvents) return _pendingEvents.Count; }
        }

        public int ActiveTransfers
        {
            get { return _activeTransfers;}
        }

        #region IDownloadManager Members
        public void Initialize()
        {
            Log.Info("Initializing Download Manager");

            // if we were previously initialized, we want a complete clean slate
            Dispose();

            _activeTransfers = 0;
            _maxSimultaneousDownloads = 1;

            // On a first run nothing has been persisted yet, so an empty list is created.
            if (MasterDownloadList == null)
                MasterDownloadList = new DownloadListWrapper();

            // BITS is connected only once per process. A repeated Initialize keeps the wrapper and
            // does not recover jobs a second time.
            if (_msBitsManager == null)
            {
                _msBitsManager = new MsBitsWrapper();                
                var recoveredItems = _msBitsManager.Initialize(this);
                MasterDownloadList.AddRecoveredItems(recoveredItems);
            }
            // The resume is queued before the thread exists; it runs once the thread starts and
            // reaches its first wait.
            if (MasterDownloadList.WorkingList.Count > 0)
                ResumeAll(false);

            _thread = new Thread(WorkingThread);
            _thread.Start();
        }

        public bool Initialized { get { return null != _thread; } }

        /// <summary>
        /// Clears the flag, wakes the thread so it can see the change, and waits up to ten seconds
        /// before aborting it. Queued events stay in the queue for a later Initialize. Does nothing
        /// if no thread was started.
        /// </summary>
        public void Dispose()
        {
            Log.Debug("DownloadManager.Dispose()");
            if (null != _thread)
            {
                _threadIsRunning = false;
                PingWorkingThread();
                if (!_thread.Join(TimeSpan.FromSeconds(10)))
                    _thread.Abort();
                _thread = null;
            }
        }

        /// <summary>
        /// Enqueues without signalling. The add runs on the next wake, caused by PingWorkingThread
        /// or by any other event.
        /// </summary>
        public void QueueForDownload(PnpDevice pnpDevice)
        {
            lock (_pendingEvents)
                _pendingEvents.Enqueue(new EventAddDigitalDownload(pnpDevice));
        }

        public void PauseAll()
        {
            lock (_pendingEvents)
                _pendingEvents.Enqueue(new EventPauseAll());
            PingWorkingThread();
        }

        public void ResumeAll(bool forceStopped)
        {
            lock (_pendingEvents)
                _pendingEvents.Enqueue(new EventResumeAll(forceStopped));
            PingWorkingThread();
        }

        public void PingWorkingThread()
        {
            _threadPing.Set();
        }

        #endregion IDownloadManager Members

        #region IDownloadTransportCallbacks Members
        /// <summary>
        /// Transport callbacks arrive on BITS notification threads. Each one only enqueues and
        /// wakes the thread, so the list and the counter are never touched here.
        /// </summary>
        public void OnDownloadTemporaryError(IDownloadObject item)
        {
            lock (_pendingEvents)
                _pendingEvents.Enqueue(new EventTemporaryError(item));
            PingWorkingThread();
        }

        public void OnDownloadAcknowledged(IDownloadObject item)
        {
            lock (_pendingEvents)
                _pendingEvents.Enqueue(new EventCompleted(item));
            PingWorkingThread();
        }

        public void OnDownloadFailed(IDownloadObject item, string message)
        {
            lock (_pendingEvents)
                _pendingEvents.Enqueue(new EventError(item, message));
            PingWorkingThread();
        }

        public void OnDownloadUpdated(IDownloadObject item)
        {
            lock (_pendingEvents)
                _pendingEvents.Enqueue(new EventUpdated(item));
            PingWorkingThread();
        }

        #endregion IDownloadTransportCallbacks Members

        #region IDownloadEventHandler Members
        void IDownloadEventHandler.HandleEvent(EventAddDigitalDownload evt)
        {
            PnpDevice device = evt.PnpDevice;
            Log.InfoFormat("Adding PID:{0} to Download Manager.", device.packageID);
         
            // check to see if map already contains this job object
            if (!MasterDownloadList.CanAdd(device))
            {
                Log.WarnFormat("Not adding PID:{0} because it already exists in the download map.", device.packageID);
                return;
            }

            Log.InfoFormat("Creating new download job for PID:{0}", device.packageID);

            try
            {
                Log.DebugFormat("Full path to destination file '{0}'", device.LocalDestinationFile);

                if (File.Exists(device.LocalDestinationFile))
                    Log.Info("File has already been downloaded.  This is unusual.");

                // create the download folder if it doesn't exist. The MS BITS service will not create it for us
                if (!Directory.Exists(device.LocalDestinationDirectory))
                {
                    Log.Debug("Creating download folder...");
                    Directory.CreateDirectory(device.LocalDestinationDirectory);
                }
                
                // BITS creates the job suspended, so it reads as Pending. ResumeIfPossible starts
                // it now if a slot is free; otherwise a later ResumeAll starts it.
                var msBitsJob = _msBitsManager.CreateJob(device, device.LocalDestinationFile);
                Log.InfoFormat("New MS BITS job created for PID:{0}, {1} ({2})", device.packageID, device.display, device.LocalDestinationFile);

                MasterDownloadList.Add(msBitsJob);
                ResumeIfPossible(msBitsJob);
            }
            catch (Exception ex)
            {
                Log.Error("Error handling add event: ", ex);
            }
        }

        void IDownloadEventHandler.HandleEvent(EventCompleted evt)
        {
            IDownloadObject item = evt.DownloadObject;
            // Recovered jobs with no linked device are skipped here, so they are neither counted
            // down nor reported.
            if (null == item || null == item.LinkedPnpDevice )
                return;

            Log.DebugFormat("   IDownloadEventHandler->EventCompleted(DID:{0}-PID:{1})", item.DId, item.PId);

            if (GenericDownloadState.Acknowledged == item.State)
            {
                // Decremented only while positive, so the count never goes below zero.
                if (_activeTransfers > 0)
                    _activeTransfers--;
                else
                    Log.Fatal("Can't decrement _activeTransfers because it is 0 !!!");

                // Queues a resume, which runs after this handler returns and starts the next
                // Pending item in the freed slot.
                ResumeAll(false);
                InvokeOnDownloadCompleted(item);

                lock (_pendingEvents)
                {
                    // Other completions for the same item still in the queue, such as one from the
                    // startup scan and one from the BITS callback, are flagged Ignored so the item
                    // is not reported twice.
                    var completedEvents = _pendingEvents.OfType<EventCompleted>().Where(tmp => tmp.DownloadObject == item);
                    foreach (EventCompleted evt1 in completedEvents)
                    {
                        evt1.Ignored = true;
                    }
                }
            }
            else
            {
                // A completion for a job that is not Acknowledged becomes a failure, which cancels
                // the job and removes it from the list.
                string message = string.Format("Job (DID {0}) is not in Acknowledged state!", item.DId);
                Log.Fatal(message);
                OnDownloadFailed(item, message);
            }
        }

        void IDownloadEventHandler.HandleEvent(EventUpdated evt)
        {
            IDownloadObject item = evt.DownloadObject;
            DownloadState state = evt.State;
            Controller.Instance.UpdateDriverDownloadState(item.LinkedPnpDevice, state.State, state.BytesTransferred, state.BytesTotal);
        }

        void IDownloadEventHandler.HandleEvent(EventTemporaryError evt)
        {
            IDownloadObject item = evt.DownloadObject;
            Log.DebugFormat("Temporary download error for PID:{0}", item.PId);
        }

        void IDownloadEventHandler.HandleEvent(EventError evt)
        {
            IDownloadObject item = evt.DownloadObject;
            if (null != item && null != item.LinkedPnpDevice)
            {
                Log.Error(string.Format("Can't download: '{0}'. Reason: {1}", item.Url, evt.Reason));
                Log.DebugFormat("   IDownloadEventHandler->EventError(DID:{0}-PID:{1})", item.DId, item.PId);

                Log.DebugFormat("   Deleting download object..");
                // The job is cancelled and removed first. Then its slot is freed and a resume is
                // queued so the next Pending item can start.
                item.Delete();
                MasterDownloadList.Remove(item);

                if (_activeTransfers > 0)
                    _activeTransfers--;
                else
                    Log.Fatal("   Can't decrement _activeTransfers because it is 0 !!!");

                ResumeAll(false);
            }
        }

        void IDownloadEventHandler.HandleEvent(EventPauseAll evt)
        {
            Log.Debug("   IDownloadEventHandler->EventPauseAll()");

            foreach (IDownloadObject item in MasterDownloadList.WorkingList)
            {
                // Active states release their slot before stopping. A Pending item never held a
                // slot, so it is only stopped. Other states, such as Acknowledged or Error, are
                // left untouched. Stopped items are skipped by later resumes unless forced.
                switch (item.State)
                {
                    case GenericDownloadState.TemporaryError:
                    case GenericDownloadState.Queued:
                    case GenericDownloadState.Connecting:
                    case GenericDownloadState.Transferring:
                        if (_activeTransfers > 0)
                            _activeTransfers--;
                        item.Stop();
                        break;
                    case GenericDownloadState.Pending:
                        item.Stop();
                        break;
                }
            }
        }

        void IDownloadEventHandler.HandleEvent(EventResumeAll evt)
        {
            Log.DebugFormat("   IDownloadEventHandler->EventResumeAll(force:{0})", evt.ForceStopped);

            // Nothing starts while the limit is already reached.
            if(_activeTransfers < _maxSimultaneousDownloads)
            {
                foreach (IDownloadObject item in MasterDownloadList.WorkingList)
                {
                    // A forced resume first turns Stopped items back into Pending with Pause.
                    // Example with limit 1, nothing active, A Stopped and B Pending: when forced,
                    // A becomes Pending and starts, and B waits; when not forced, A stays Stopped
                    // and B starts.
                    if(evt.ForceStopped && item.State == GenericDownloadState.Stopped)
                        item.Pause();
                    ResumeIfPossible(item);
                }
            }
        }
        #endregion IDownloadEventHandler Members
    }
}
