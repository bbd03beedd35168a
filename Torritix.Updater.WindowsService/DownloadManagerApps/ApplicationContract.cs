/*
 * Three serializable data classes with no behaviour: an application offered to the user, with its
 * files and its download and install state; a download job for an application; and each file that
 * job transfers, with byte counts. Nothing here links or checks values across the classes.
 */
using System;
using System.Collections.Generic;
namespace Torritix.Updater.WindowsService.DownloadManagerApps
{
    /// <summary>
    /// Binary serialization stores the compiler-generated backing fields of these auto-properties,
    /// so renaming a property breaks reading previously serialized data.
    /// </summary>
    [Serializable]
    public class ApplicationContract
    {
        /// <summary>
        /// Never initialized here, so it stays null until a caller assigns a list.
        /// </summary>
        public List<ApplicationFileContract> Files {get;set;}
        public string ApplicationId {get;set;}
        public string ApplicationName {get;set;}
        public string ApplicationDescription {get;set;}
        public string ApplicationCategory {get;set;}
        public string OsVersions {get;set;}
        public string MarketingMessage {get;set;}
        public bool IsNotificationRequired {get;set;}
        public string Importance {get;set;}
        public string ApplicationVersion {get;set;}
        /// <summary>
        /// Left unset, this holds DateTime.MinValue.
        /// </summary>
        public DateTime ReleaseDate {get;set;}
        public string DownloadFilepath {get;set;}
        public string DownloadStatus {get;set;}
        public string DownloadJobId {get;set;}
        public string InstallStatus {get;set;}
        public string InstallMessage {get;set;}
        /// <summary>
        /// Progress is free text; no range or format is enforced.
        /// </summary>
        public string DownloadProgress {get;set;}
        public string InstallProgress {get;set;}
        public string Region {get;set;}
        public string GlobalID {get;set;}
        public bool IsSilentInstall {get;set;}
    }

    [Serializable]
    public class ApplicationDownloadJobContract
    {
        public List<ApplicationDownloadJobFileContract> Files{ get;set;}
        public string AppDownloadId{ get;set;}
        public string ApplicationName{ get;set;}
        public string ApplicationDescription{ get;set;}
        public string ApplicationCategory{ get;set;}
        public int ErrorCount{ get;set;}
        public string Status{ get;set;}
        public string Progress{ get;set;}
    }

    [Serializable]
    public class ApplicationDownloadJobFileContract
    {
        public string FileId{ get;set; }
        public string SourcePath{ get;set; }
        public string DestinationPath{ get;set; }
        public string DownloadStatus{ get;set; }
        public bool IsCompleted{ get;set; }
        /// <summary>
        /// Long lets a 3 GB file (3221225472 bytes) fit, above int's 2147483647 limit; nothing
        /// keeps this at or below BytesTotal.
        /// </summary>
        public long BytesTransferred{ get;set; }
        public long BytesTotal{ get;set; }
    }
}
