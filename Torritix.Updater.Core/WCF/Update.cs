using System.Runtime.Serialization;

namespace Torritix.Updater.Core.WCF
{
    /// An update offered to the tray app, with its status.
    [DataContract]
    public class Update
    {
        [DataMember] public Criticality Criticality { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public string Size { get; set; }
        [DataMember] public UpdateStatus Status { get; set; }
        [DataMember] public string Type { get; set; }
        [DataMember] public string UniqueID { get; set; }
        [DataMember] public string Version { get; set; }
        [DataMember] public string DownloadUrl { get; set; }
        [DataMember] public string LocalPath { get; set; }
    }

    [DataContract]
    public enum UpdateStatus
    {
        [EnumMember] Available,
        [EnumMember] Downloaded,
        [EnumMember] Failed,
        [EnumMember] Installing,
        [EnumMember] Installed,
        [EnumMember] Complete_RebootRequired
    }

    [DataContract]
    public enum Criticality
    {
        [EnumMember] Urgent,
        [EnumMember] Recommended
    }

    /// Saved as the Criticality setting: 1 urgent updates only, 2 urgent and recommended.
    [DataContract]
    public enum CriticalityFilter
    {
        [EnumMember] UrgentOnly = 1,
        [EnumMember] UrgentAndRecommended = 2
    }

    /// The service's names and the tray's names for the same states.
    [DataContract]
    public enum AppState
    {
        [EnumMember] Initializing,
        NotReady = Initializing,
        [EnumMember] Checking,
        Scanning = Checking,
        [EnumMember] ReadyToDownload,
        UpdatesFound = ReadyToDownload,
        [EnumMember] Downloading,
        [EnumMember] ReadyToInstall,
        UpdatesDownloaded = ReadyToInstall,
        [EnumMember] Installing,
        [EnumMember] UpdatesComplete,
        [EnumMember] Complete,
        Idle = Complete,
        [EnumMember] Canceled,
        Ready = Canceled
    }
}
