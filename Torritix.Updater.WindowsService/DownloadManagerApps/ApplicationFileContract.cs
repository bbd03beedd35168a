/*
 * Serializable record describing one file of an application to be downloaded: its id, relative
 * source name, format, MD5 checksum, size, owning application and install flag. The download
 * manager reads the source name and destination path, and after starting the download writes the
 * resolved local path back into DestinationPath.
 */
using System;

namespace Torritix.Updater.WindowsService.DownloadManagerApps
{
    /// <summary>
    /// Binary serialization copies the private backing fields, so renaming them changes the
    /// serialized shape.
    /// </summary>
    [Serializable]
    public class ApplicationFileContract
    {
        private string m_fileId;

        /// <summary>
        /// Combined with the updates URI to form the remote address, and its file-name part becomes
        /// the local file name when no destination is given.
        /// </summary>
        private string m_sourceFilenameRelative;

        private string m_fileFormat;

        private string m_checksumMD5;

        private long m_fileSizeInKB;

        private string m_parentApplicationGlobalID;

        private bool m_isSilentInstall;

        /// <summary>
        /// When empty, a path under the downloads folder is derived.
        /// </summary>
        private string m_destinationPath;

        public string FileId { get => m_fileId; set => m_fileId = value; }

        public string SourceFilenameRelative { get => m_sourceFilenameRelative; set => m_sourceFilenameRelative = value; }

        public string FileFormat { get => m_fileFormat; set => m_fileFormat = value; }

        public string ChecksumMD5 { get => m_checksumMD5; set => m_checksumMD5 = value; }

        public long FileSizeInKB { get => m_fileSizeInKB; set => m_fileSizeInKB = value; }

        public string ParentApplicationGlobalID { get => m_parentApplicationGlobalID; set => m_parentApplicationGlobalID = value; }

        public bool IsSilentInstall { get => m_isSilentInstall; set => m_isSilentInstall = value; }

        public string DestinationPath { get => m_destinationPath; set => m_destinationPath = value; }
    }
}
