/*
 * Creates and recovers BITS download jobs and wraps each one as an IDownloadObject whose state and
 * progress are read live from the job. Initialize must run before CreateJob: it stores the
 * callback target, connects to BITS and tracks again the jobs whose names carry the prefix. Each
 * tracked job is registered in _objects and set to notify this object. The three BITS notification
 * methods look the job up and forward to the manager's callbacks, and they ignore jobs that are
 * not in the map.
 */
namespace Torritix.Updater.WindowsService.DownloadManagerImpl
{
    using System;
    using System.Collections.Generic;
    using BackgroundCopyManager;
    using log4net;
    using Torritix.Updater.Core;
    using Torritix.Updater.WindowsService.BGComplete;
    using static Torritix.Updater.Core.Drivers.Models.DeviceDrivers;

    /// Driver package downloads as BITS jobs, each named with its package's BigId after a prefix of
    /// their own; BITS notifications become the download manager's transport callbacks.
    public class MsBitsWrapper : IBackgroundCopyCallback
    {
        /// <summary>
        /// CreateJob appends the BigId to this prefix, which lets Initialize pick out its own jobs
        /// and parse the BigId back.
        /// </summary>
        private const string JobNamePrefix = "TorritixUpdate_Driver_";
        /// <summary>
        /// Selects the transferred, error and modification notifications, which JobTransferred,
        /// JobError and JobModification handle.
        /// </summary>
        private const uint NotifyTransferredErrorModification = 1 | 2 | 8;
        private static readonly ILog Log = Logging.GetWinServiceLogger();

        /// <summary>
        /// Locked, because BITS calls the notification methods on its own threads while Track may
        /// be adding entries.
        /// </summary>
        private readonly Dictionary<IBackgroundCopyJob, MsBitsDownloadObject> _objects = new Dictionary<IBackgroundCopyJob, MsBitsDownloadObject>();
        private BackgroundCopyManager3_0 _manager;
        private IDownloadTransportCallbacks _callbacks;

        /// Returns the jobs that earlier runs left.
        public IList<IDownloadObject> Initialize(IDownloadTransportCallbacks callbacks)
        {
            _callbacks = callbacks;
            _manager = new BackgroundCopyManager3_0Class();
            var recovered = new List<IDownloadObject>();
            IEnumBackgroundCopyJobs jobs;
            _manager.EnumJobs(0, out jobs);
            foreach (IBackgroundCopyJob job in new MsBitsJobs(jobs))
            {
                string name;
                job.GetDisplayName(out name);
                Guid bigId;
                // Jobs with other names, or whose suffix does not parse as a Guid, are left alone.
                // Recovered items start with no linked device.
                if (name.StartsWith(JobNamePrefix) && Guid.TryParse(name.Substring(JobNamePrefix.Length), out bigId))
                    recovered.Add(Track(job, bigId, null));
            }
            Log.InfoFormat("Recovered {0} BITS job(s).", recovered.Count);
            return recovered;
        }

        public IDownloadObject CreateJob(PnpDevice pnpDevice, string localFile)
        {
            // The default string form of a Guid, used in the job name, is one that Guid.TryParse
            // accepts, so a restart recovers this job.
            Guid bigId = PnpDevice.GetBigId(pnpDevice);
            var jobId = new GUID();
            IBackgroundCopyJob job = null;
            // BITS creates the job suspended; it reads as Pending until Resume is called.
            _manager.CreateJob(JobNamePrefix + bigId, BG_JOB_TYPE.BG_JOB_TYPE_DOWNLOAD, ref jobId, ref job);
            job.AddFile(pnpDevice.DownloadUrl, localFile);
            return Track(job, bigId, pnpDevice);
        }

        private MsBitsDownloadObject Track(IBackgroundCopyJob job, Guid bigId, PnpDevice pnpDevice)
        {
            var item = new MsBitsDownloadObject(job, bigId, pnpDevice);
            lock (_objects)
                _objects[job] = item;
            job.SetNotifyInterface(this);
            job.SetNotifyFlags(NotifyTransferredErrorModification);
            return item;
        }

        private MsBitsDownloadObject Find(IBackgroundCopyJob job)
        {
            MsBitsDownloadObject item;
            lock (_objects)
                _objects.TryGetValue(job, out item);
            return item;
        }

        public void JobTransferred(IBackgroundCopyJob pJob)
        {
            MsBitsDownloadObject item = Find(pJob);
            if (item == null)
                return;
            try
            {
                // Complete hands over the downloaded file and moves the job to Acknowledged, which
                // HandleEvent(EventCompleted) requires. If it throws, the download is reported as
                // failed instead.
                pJob.Complete();
            }
            catch (Exception ex)
            {
                _callbacks.OnDownloadFailed(item, ex.Message);
                return;
            }
            _callbacks.OnDownloadAcknowledged(item);
        }

        public void JobError(IBackgroundCopyJob pJob, IBackgroundCopyError pError)
        {
            MsBitsDownloadObject item = Find(pJob);
            if (item == null)
                return;
            // A transient error is only reported, and the job stays in BITS. Any other error goes
            // to the manager as a failure with its description, and the manager then cancels the
            // job.
            if (item.State == GenericDownloadState.TemporaryError)
            {
                _callbacks.OnDownloadTemporaryError(item);
                return;
            }
            string description = null;
            pError.GetErrorDescription(0, ref description);
            _callbacks.OnDownloadFailed(item, description);
        }

        public void JobModification(IBackgroundCopyJob pJob, uint dwReserved)
        {
            MsBitsDownloadObject item = Find(pJob);
            if (item != null)
                _callbacks.OnDownloadUpdated(item);
        }

        private class MsBitsDownloadObject : IDownloadObject
        {
            private readonly IBackgroundCopyJob _job;
            /// <summary>
            /// Set by Stop and cleared by Resume and Pause. BITS reports both kinds of suspension
            /// the same way, and this flag is what tells a user stop from a plain suspension.
            /// </summary>
            private bool _stopped;

            public MsBitsDownloadObject(IBackgroundCopyJob job, Guid bigId, PnpDevice pnpDevice)
            {
                _job = job;
                BigId = bigId;
                LinkedPnpDevice = pnpDevice;
            }

            public Guid BigId { get; private set; }

            public PnpDevice LinkedPnpDevice { get; private set; }

            public string DId
            {
                get
                {
                    string name;
                    // Returns the job's display name, which is the prefix followed by the BigId.
                    _job.GetDisplayName(out name);
                    return name;
                }
            }

            public string PId
            {
                get { return LinkedPnpDevice == null ? null : LinkedPnpDevice.packageID; }
            }

            public string Url
            {
                get
                {
                    IEnumBackgroundCopyFiles files = null;
                    _job.EnumFiles(ref files);
                    string url = null;
                    // Only the first file is read; CreateJob adds one file per job. A job with no
                    // files gives null.
                    foreach (IBackgroundCopyFile file in new MsBitsFiles(files))
                    {
                        file.GetRemoteName(ref url);
                        break;
                    }
                    return url;
                }
            }

            public GenericDownloadState State
            {
                get
                {
                    var state = new BG_JOB_STATE();
                    _job.GetState(ref state);
                    switch (state)
                    {
                        case BG_JOB_STATE.BG_JOB_STATE_QUEUED: return GenericDownloadState.Queued;
                        case BG_JOB_STATE.BG_JOB_STATE_CONNECTING: return GenericDownloadState.Connecting;
                        case BG_JOB_STATE.BG_JOB_STATE_SUSPENDED: return _stopped ? GenericDownloadState.Stopped : GenericDownloadState.Pending;
                        case BG_JOB_STATE.BG_JOB_STATE_ERROR: return GenericDownloadState.Error;
                        case BG_JOB_STATE.BG_JOB_STATE_TRANSIENT_ERROR: return GenericDownloadState.TemporaryError;
                        case BG_JOB_STATE.BG_JOB_STATE_ACKNOWLEDGED: return GenericDownloadState.Acknowledged;
                        case BG_JOB_STATE.BG_JOB_STATE_CANCELLED: return GenericDownloadState.Cancelled;
                        // Any state not listed reads as Transferring, including the
                        // finished-transfer state before Complete is called.
                        default: return GenericDownloadState.Transferring;
                    }
                }
            }

            public ulong BytesTransferred
            {
                get { return Progress().BytesTransferred; }
            }

            public ulong BytesTotal
            {
                get { return Progress().BytesTotal; }
            }

            private _BG_JOB_PROGRESS Progress()
            {
                var progress = new _BG_JOB_PROGRESS();
                // Each call queries BITS afresh, so BytesTransferred and BytesTotal can come from
                // two different moments.
                _job.GetProgress(ref progress);
                return progress;
            }

            public void SetLinkedPnpDevice(PnpDevice pnpDevice)
            {
                LinkedPnpDevice = pnpDevice;
            }

            public void Resume()
            {
                _stopped = false;
                _job.Resume();
            }

            public void Pause()
            {
                _stopped = false;
                _job.Suspend();
            }

            public void Stop()
            {
                _stopped = true;
                _job.Suspend();
            }

            public void Delete()
            {
                _job.Cancel();
            }
        }
    }
}
