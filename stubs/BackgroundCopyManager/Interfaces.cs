// Stand-in for BITS (Windows' Background Intelligent Transfer Service) as its COM interop assembly
// names it: the interfaces, enums and structs that the service calls. BackgroundCopyManager3_0Class
// does the work.
namespace BackgroundCopyManager
{
    /// <summary>
    /// BITS also defines the upload job types (1 and 2); this stub declares only download.
    /// </summary>
    public enum BG_JOB_TYPE
    {
        BG_JOB_TYPE_DOWNLOAD = 0
    }

    /// <summary>
    /// This stub declares only high and normal, while the BITS enumeration also has foreground (0)
    /// and low (3).
    /// </summary>
    public enum BG_JOB_PRIORITY
    {
        BG_JOB_PRIORITY_HIGH = 1,
        BG_JOB_PRIORITY_NORMAL = 2
    }

    public enum BG_JOB_PROXY_USAGE
    {
        BG_JOB_PROXY_USAGE_PRECONFIG = 0,
        BG_JOB_PROXY_USAGE_OVERRIDE = 2
    }

    public enum BG_JOB_STATE
    {
        BG_JOB_STATE_QUEUED = 0,
        BG_JOB_STATE_CONNECTING = 1,
        BG_JOB_STATE_TRANSFERRING = 2,
        BG_JOB_STATE_SUSPENDED = 3,
        BG_JOB_STATE_ERROR = 4,
        BG_JOB_STATE_TRANSIENT_ERROR = 5,
        BG_JOB_STATE_TRANSFERRED = 6,
        BG_JOB_STATE_ACKNOWLEDGED = 7,
        BG_JOB_STATE_CANCELLED = 8
    }

    public enum BG_ERROR_CONTEXT
    {
        BG_ERROR_CONTEXT_NONE = 0,
        BG_ERROR_CONTEXT_LOCAL_FILE = 4,
        BG_ERROR_CONTEXT_REMOTE_FILE = 5,
        BG_ERROR_CONTEXT_GENERAL_TRANSPORT = 6
    }

    public struct GUID
    {
        public uint Data1;
        public ushort Data2;
        public ushort Data3;
        public byte[] Data4;
    }

    public struct _BG_JOB_PROGRESS
    {
        public ulong BytesTotal;
        public ulong BytesTransferred;
        public uint FilesTotal;
        public uint FilesTransferred;
    }

    public struct _BG_FILE_PROGRESS
    {
        public ulong BytesTotal;
        public ulong BytesTransferred;
        public int Completed;
    }

    public interface BackgroundCopyManager3_0
    {
        void CreateJob(string DisplayName, BG_JOB_TYPE Type, ref GUID pJobId, ref IBackgroundCopyJob ppJob);
        void EnumJobs(uint dwFlags, out IEnumBackgroundCopyJobs ppEnum);
    }

    /// <summary>
    /// This stub declares only part of the BITS job interface. The real one also has methods such
    /// as GetError and GetTimes, which are absent here.
    /// </summary>
    public interface IBackgroundCopyJob
    {
        void AddFile(string RemoteUrl, string LocalName);
        void EnumFiles(ref IEnumBackgroundCopyFiles pEnum);
        void Suspend();
        void Resume();
        void Cancel();
        void Complete();
        void GetId(ref GUID pVal);
        void GetType(ref BG_JOB_TYPE pVal);
        void GetProgress(ref _BG_JOB_PROGRESS pVal);
        void GetState(ref BG_JOB_STATE pVal);
        void GetErrorCount(ref uint Errors);
        void GetDisplayName(out string pVal);
        void GetDescription(ref string pVal);
        void SetPriority(BG_JOB_PRIORITY Val);
        void SetNotifyFlags(uint Val);
        void SetNotifyInterface(object Val);
        void SetMinimumRetryDelay(uint Seconds);
        void SetProxySettings(BG_JOB_PROXY_USAGE ProxyUsage, string ProxyList, string ProxyBypassList);
    }

    public interface IBackgroundCopyFile
    {
        void GetRemoteName(ref string pVal);
        void GetLocalName(ref string pVal);
        void GetProgress(ref _BG_FILE_PROGRESS pVal);
    }

    public interface IEnumBackgroundCopyJobs
    {
        void Next(uint celt, out IBackgroundCopyJob rgelt, ref uint pceltFetched);
        void Reset();
    }

    public interface IEnumBackgroundCopyFiles
    {
        void Next(uint celt, out IBackgroundCopyFile rgelt, ref uint pceltFetched);
        void Reset();
    }

    public interface IBackgroundCopyError
    {
        void GetError(ref BG_ERROR_CONTEXT pContext, ref int pCode);
        void GetErrorDescription(uint LanguageId, ref string pErrorDescription);
        void GetErrorContextDescription(uint LanguageId, ref string pContextDescription);
    }

    public interface IBackgroundCopyCallback
    {
        void JobTransferred(IBackgroundCopyJob pJob);
        void JobError(IBackgroundCopyJob pJob, IBackgroundCopyError pError);
        void JobModification(IBackgroundCopyJob pJob, uint dwReserved);
    }
}
