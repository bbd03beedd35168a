// Stand-in for BITS (Windows' Background Intelligent Transfer Service): jobs live in memory for the
// life of the process. A resumed job downloads its files over HTTP on a background thread (through
// the proxy given to SetProxySettings, else the default proxy) into temporary files beside the
// local names, which Complete() renames; it keeps its state and byte progress, and calls the notify
// interface for the flags set (transferred, error, modification).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace BackgroundCopyManager
{
    public class BackgroundCopyManager3_0Class : BackgroundCopyManager3_0
    {
        internal static readonly List<Job> Jobs = new List<Job>();

        /// <summary>
        /// Type is ignored, and GetType reports every job as a download; BITS keeps the type a job
        /// was created with, which may also be upload or upload-reply.
        /// </summary>
        public void CreateJob(string DisplayName, BG_JOB_TYPE Type, ref GUID pJobId, ref IBackgroundCopyJob ppJob)
        {
            var job = new Job(DisplayName);
            lock (Jobs) Jobs.Add(job);
            job.GetId(ref pJobId);
            ppJob = job;
        }

        /// <summary>
        /// dwFlags is ignored, so this lists every job in the process; BITS lists only the current
        /// user's jobs unless the all-users flag is passed.
        /// </summary>
        public void EnumJobs(uint dwFlags, out IEnumBackgroundCopyJobs ppEnum)
        {
            lock (Jobs) ppEnum = new Enumerator(Jobs.ToArray());
        }
    }

    internal class Job : IBackgroundCopyJob
    {
        private const uint NotifyTransferred = 1, NotifyError = 2, NotifyDisable = 4, NotifyModification = 8;
        private const int ChunkSize = 64 * 1024;

        private readonly object _sync = new object();
        private readonly Guid _id = Guid.NewGuid();
        private readonly string _displayName;
        private readonly List<JobFile> _files = new List<JobFile>();
        private BG_JOB_STATE _state = BG_JOB_STATE.BG_JOB_STATE_SUSPENDED;
        private uint _notifyFlags = NotifyTransferred | NotifyError;
        private IBackgroundCopyCallback _callback;
        private IWebProxy _proxy;
        private uint _retryDelaySeconds = 600;
        private uint _errorCount;
        private int _run;

        public Job(string displayName)
        {
            _displayName = displayName;
        }

        public void AddFile(string RemoteUrl, string LocalName)
        {
            lock (_sync) _files.Add(new JobFile(RemoteUrl, LocalName));
        }

        public void EnumFiles(ref IEnumBackgroundCopyFiles pEnum)
        {
            lock (_sync) pEnum = new Enumerator(_files.ToArray());
        }

        public void Resume()
        {
            int run;
            lock (_sync)
            {
                if (!IsOneOf(BG_JOB_STATE.BG_JOB_STATE_SUSPENDED, BG_JOB_STATE.BG_JOB_STATE_ERROR, BG_JOB_STATE.BG_JOB_STATE_TRANSIENT_ERROR))
                {
                    if (IsOneOf(BG_JOB_STATE.BG_JOB_STATE_ACKNOWLEDGED, BG_JOB_STATE.BG_JOB_STATE_CANCELLED))
                        throw new InvalidOperationException("The job is no longer in the queue.");
                    return;
                }
                _state = BG_JOB_STATE.BG_JOB_STATE_QUEUED;
                run = ++_run;
            }
            new Thread(() => Transfer(run)) { IsBackground = true }.Start();
        }

        public void Suspend()
        {
            End(BG_JOB_STATE.BG_JOB_STATE_SUSPENDED);
        }

        public void Cancel()
        {
            End(BG_JOB_STATE.BG_JOB_STATE_CANCELLED);
            lock (_sync)
                foreach (JobFile file in _files)
                    File.Delete(file.TempName);
        }

        public void Complete()
        {
            lock (_sync)
            {
                if (_state != BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED)
                    throw new InvalidOperationException("The job has not transferred all its files.");
                foreach (JobFile file in _files)
                {
                    File.Delete(file.LocalName);
                    File.Move(file.TempName, file.LocalName);
                }
            }
            End(BG_JOB_STATE.BG_JOB_STATE_ACKNOWLEDGED);
        }

        public void GetId(ref GUID pVal)
        {
            byte[] bytes = _id.ToByteArray();
            pVal.Data1 = BitConverter.ToUInt32(bytes, 0);
            pVal.Data2 = BitConverter.ToUInt16(bytes, 4);
            pVal.Data3 = BitConverter.ToUInt16(bytes, 6);
            pVal.Data4 = bytes.Skip(8).ToArray();
        }

        public void GetType(ref BG_JOB_TYPE pVal)
        {
            pVal = BG_JOB_TYPE.BG_JOB_TYPE_DOWNLOAD;
        }

        public void GetProgress(ref _BG_JOB_PROGRESS pVal)
        {
            lock (_sync)
            {
                pVal.FilesTotal = (uint)_files.Count;
                pVal.FilesTransferred = (uint)_files.Count(f => f.Completed);
                pVal.BytesTransferred = (ulong)_files.Sum(f => (long)f.BytesTransferred);
                pVal.BytesTotal = _files.Any(f => f.BytesTotal == ulong.MaxValue) ? ulong.MaxValue : (ulong)_files.Sum(f => (long)f.BytesTotal);
            }
        }

        public void GetState(ref BG_JOB_STATE pVal)
        {
            lock (_sync) pVal = _state;
        }

        public void GetErrorCount(ref uint Errors)
        {
            lock (_sync) Errors = _errorCount;
        }

        public void GetDisplayName(out string pVal)
        {
            pVal = _displayName;
        }

        public void GetDescription(ref string pVal)
        {
            // This stub always returns an empty string, whereas BITS returns the description set
            // on the job.
            pVal = "";
        }

        /// <summary>
        /// The priority is dropped and each resumed job runs on its own thread at once, whereas
        /// BITS orders transfers by priority.
        /// </summary>
        public void SetPriority(BG_JOB_PRIORITY Val)
        {
        }

        public void SetNotifyFlags(uint Val)
        {
            lock (_sync) _notifyFlags = Val;
        }

        public void SetNotifyInterface(object Val)
        {
            lock (_sync) _callback = (IBackgroundCopyCallback)Val;
        }

        public void SetMinimumRetryDelay(uint Seconds)
        {
            lock (_sync) _retryDelaySeconds = Seconds;
        }

        public void SetProxySettings(BG_JOB_PROXY_USAGE ProxyUsage, string ProxyList, string ProxyBypassList)
        {
            // Only the first entry of ProxyList is used. Any other usage, including
            // BG_JOB_PROXY_USAGE_NO_PROXY, leaves _proxy null, so Download falls back to the
            // default proxy. BITS tries the listed proxies in turn and, with NO_PROXY, connects
            // directly.
            lock (_sync)
                _proxy = ProxyUsage == BG_JOB_PROXY_USAGE.BG_JOB_PROXY_USAGE_OVERRIDE
                    ? new WebProxy(ProxyList.Split(' ', ';')[0], false, (ProxyBypassList ?? "").Split(new[] { ' ', ';' }, StringSplitOptions.RemoveEmptyEntries))
                    : null;
        }

        private bool IsOneOf(params BG_JOB_STATE[] states)
        {
            return states.Contains(_state);
        }

        private void End(BG_JOB_STATE state)
        {
            lock (_sync)
            {
                if (IsOneOf(BG_JOB_STATE.BG_JOB_STATE_ACKNOWLEDGED, BG_JOB_STATE.BG_JOB_STATE_CANCELLED))
                    throw new InvalidOperationException("The job is no longer in the queue.");
                _run++;
                _state = state;
            }
            if (state != BG_JOB_STATE.BG_JOB_STATE_SUSPENDED)
                lock (BackgroundCopyManager3_0Class.Jobs) BackgroundCopyManager3_0Class.Jobs.Remove(this);
        }

        /// Moves the job of this run to a new state, a change notified as a modification; false once
        /// the run has been suspended or ended.
        private bool SetState(int run, BG_JOB_STATE state, Error error = null)
        {
            bool changed;
            lock (_sync)
            {
                if (run != _run)
                    return false;
                changed = _state != state;
                _state = state;
                if (error != null)
                    _errorCount++;
            }
            if (changed)
                Notify(NotifyModification, c => c.JobModification(this, 0));
            return true;
        }

        private void Notify(uint flag, Action<IBackgroundCopyCallback> call)
        {
            IBackgroundCopyCallback callback;
            lock (_sync)
                callback = (_notifyFlags & flag) != 0 && (_notifyFlags & NotifyDisable) == 0 ? _callback : null;
            if (callback != null)
                call(callback);
        }

        private void Transfer(int run)
        {
            while (true)
            {
                try
                {
                    List<JobFile> files;
                    lock (_sync) files = _files.Where(f => !f.Completed).ToList();
                    foreach (JobFile file in files)
                        if (!Download(run, file))
                            return;
                    if (SetState(run, BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED))
                        Notify(NotifyTransferred, c => c.JobTransferred(this));
                    return;
                }
                catch (WebException ex) when (ex.Response == null)
                {
                    if (!SetState(run, BG_JOB_STATE.BG_JOB_STATE_TRANSIENT_ERROR, new Error(BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_GENERAL_TRANSPORT, ex.HResult, ex.Message)))
                        return;
                    // This stub retries without limit, whereas BITS moves a job stuck in transient
                    // error to the error state once its no-progress timeout passes.
                    Thread.Sleep(TimeSpan.FromSeconds(_retryDelaySeconds));
                }
                catch (Exception ex)
                {
                    var response = ex is WebException ? ((WebException)ex).Response as HttpWebResponse : null;
                    Error error = response != null
                        ? new Error(BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_REMOTE_FILE, unchecked((int)0x80190000) + (int)response.StatusCode, "HTTP status " + (int)response.StatusCode + ": " + response.StatusDescription)
                        : new Error(BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_LOCAL_FILE, ex.HResult, ex.Message);
                    if (SetState(run, BG_JOB_STATE.BG_JOB_STATE_ERROR, error))
                        Notify(NotifyError, c => c.JobError(this, error));
                    return;
                }
            }
        }

        private bool Download(int run, JobFile file)
        {
            if (!SetState(run, BG_JOB_STATE.BG_JOB_STATE_CONNECTING))
                return false;
            var request = WebRequest.Create(file.RemoteName);
            request.Proxy = _proxy ?? WebRequest.DefaultWebProxy;
            using (WebResponse response = request.GetResponse())
            {
                if (!SetState(run, BG_JOB_STATE.BG_JOB_STATE_TRANSFERRING))
                    return false;
                file.BytesTotal = response.ContentLength < 0 ? ulong.MaxValue : (ulong)response.ContentLength;
                file.BytesTransferred = 0;
                using (Stream source = response.GetResponseStream())
                using (Stream target = File.Create(file.TempName))
                {
                    var buffer = new byte[ChunkSize];
                    int read, chunks = 0;
                    while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        if (!SetState(run, BG_JOB_STATE.BG_JOB_STATE_TRANSFERRING))
                            return false;
                        target.Write(buffer, 0, read);
                        file.BytesTransferred += (ulong)read;
                        if (++chunks % 16 == 0)
                            Notify(NotifyModification, c => c.JobModification(this, 0));
                    }
                }
                file.BytesTotal = file.BytesTransferred;
            }
            file.Completed = true;
            return true;
        }
    }

    internal class JobFile : IBackgroundCopyFile
    {
        public readonly string RemoteName, LocalName, TempName;
        public ulong BytesTotal = ulong.MaxValue, BytesTransferred;
        public bool Completed;

        public JobFile(string remoteName, string localName)
        {
            RemoteName = remoteName;
            LocalName = localName;
            TempName = Path.Combine(Path.GetDirectoryName(localName), "BIT" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp");
        }

        public void GetRemoteName(ref string pVal)
        {
            pVal = RemoteName;
        }

        public void GetLocalName(ref string pVal)
        {
            pVal = LocalName;
        }

        public void GetProgress(ref _BG_FILE_PROGRESS pVal)
        {
            pVal.BytesTotal = BytesTotal;
            pVal.BytesTransferred = BytesTransferred;
            pVal.Completed = Completed ? 1 : 0;
        }
    }

    internal class Error : IBackgroundCopyError
    {
        private readonly BG_ERROR_CONTEXT _context;
        private readonly int _code;
        private readonly string _description;

        public Error(BG_ERROR_CONTEXT context, int code, string description)
        {
            _context = context;
            _code = code;
            _description = description;
        }

        public void GetError(ref BG_ERROR_CONTEXT pContext, ref int pCode)
        {
            pContext = _context;
            pCode = _code;
        }

        public void GetErrorDescription(uint LanguageId, ref string pErrorDescription)
        {
            pErrorDescription = _description;
        }

        public void GetErrorContextDescription(uint LanguageId, ref string pContextDescription)
        {
            pContextDescription = _context == BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_REMOTE_FILE ? "The error occurred while the remote file was being processed."
                : _context == BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_LOCAL_FILE ? "The error occurred while the local file was being processed."
                : "The error occurred in the transport layer.";
        }
    }

    internal class Enumerator : IEnumBackgroundCopyJobs, IEnumBackgroundCopyFiles
    {
        private readonly object[] _items;
        private int _next;

        public Enumerator(object[] items)
        {
            _items = items;
        }

        /// <summary>
        /// celt is ignored and at most one item is fetched per call, whereas BITS fetches up to
        /// celt items.
        /// </summary>
        public void Next(uint celt, out IBackgroundCopyJob rgelt, ref uint pceltFetched)
        {
            rgelt = (IBackgroundCopyJob)Take(ref pceltFetched);
        }

        public void Next(uint celt, out IBackgroundCopyFile rgelt, ref uint pceltFetched)
        {
            rgelt = (IBackgroundCopyFile)Take(ref pceltFetched);
        }

        public void Reset()
        {
            _next = 0;
        }

        private object Take(ref uint fetched)
        {
            fetched = _next < _items.Length ? 1u : 0u;
            return fetched == 1 ? _items[_next++] : null;
        }
    }
}
