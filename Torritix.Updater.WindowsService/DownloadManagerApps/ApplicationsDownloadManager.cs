/*
 * Turns download requests into jobs on a shared repository. It picks a local path under the
 * downloads folder, rejects paths that resolve outside it, creates the target folder and starts
 * the transfer. It also forwards cancel, pause and resume requests for listed jobs by their
 * AppDownloadId. Every operation goes through the single repository created in the constructor.
 */
using Torritix.Updater.Core;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;

namespace Torritix.Updater.WindowsService.DownloadManagerApps
{
    public class ApplicationsDownloadManager
    {
        private static readonly ILog Log = Logging.GetWinServiceLogger();
        private ApplicationsDownloadRepository m_repository = null;

        public ApplicationsDownloadManager()
        {
            m_repository = new ApplicationsDownloadRepository();
        }

        /// <summary>
        /// Delegates to the repository, which finalizes jobs whose transfer has finished.
        /// </summary>
        public void AcknowledgeCompletedJobs()
        {
            m_repository.CompleteTransferredJobs();
        }

        /// <summary>
        /// Builds DownloadsPath\&lt;cleaned app id&gt;\&lt;source file name&gt;, keeping only the
        /// last segment of the source. For example, with DownloadsPath "C:\Downloads", app id "abc"
        /// (if cleaning leaves it unchanged) and source "pkg/setup.exe", the result is
        /// "C:\Downloads\abc\setup.exe".
        /// </summary>
        private string DeriveDestinationFilename(string applicationid, string sourceFilename)
        {
            string destinationPath = string.Empty;
            string customappname;

            customappname = FileUtils.CleanDirNameForInvalidChars(applicationid);
            destinationPath = Path.Combine(ApplicationsConstants.File.DownloadsPath, customappname + "\\");
            destinationPath = Path.Combine(destinationPath, Path.GetFileName(sourceFilename));
            Log.DebugFormat("Derived destination path - {0}", destinationPath);

            return destinationPath;
        }

        /// <summary>
        /// Resolves both paths to absolute form and requires the target to lie under the downloads
        /// folder, compared case-insensitively. An empty base falls back to the current directory.
        /// It returns the caller's path unchanged, not the normalized one. For example,
        /// "C:\Downloads\..\x.exe" resolves to "C:\x.exe" and is rejected.
        /// </summary>
        internal static string EnsureWithinDownloadsPath(string localPath)
        {
            string baseDir = ApplicationsConstants.File.DownloadsPath;
            string fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            // The trailing separator stops a sibling such as "C:\Downloads2\f" from matching the
            // prefix "C:\Downloads".
            if (!fullBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
                fullBase += Path.DirectorySeparatorChar;

            string fullPath = Path.GetFullPath(localPath);
            if (!fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Destination path is outside the downloads folder: " + localPath);

            return localPath;
        }

        /// <summary>
        /// Uses sourceUrl exactly as given, without the updates URI prefix that application files
        /// get.
        /// </summary>
        public void DownloadRemoteFile(string uniqueID, string applicationId, string sourceUrl, string destinationFilenameOverride)
        {
            if (string.IsNullOrEmpty(sourceUrl))
                throw new ArgumentNullException("Remote file is not defined");

            if (string.IsNullOrEmpty(destinationFilenameOverride))
                destinationFilenameOverride = DeriveDestinationFilename(applicationId, sourceUrl);

            destinationFilenameOverride = EnsureWithinDownloadsPath(destinationFilenameOverride);

            m_repository.StartNewDownload(uniqueID, sourceUrl, destinationFilenameOverride);
        }

        public List<ApplicationDownloadJobContract> GetAllDownloadJobsForWCFClient(string uniqueID)
        {
            return m_repository.GetAllDownloadJobsForWCFClient(uniqueID);
        }

        /// <summary>
        /// Starts one job per file in list order and records each file's resolved path. An empty
        /// list starts nothing and leaves the app untouched.
        /// </summary>
        public void DownloadApplication(string uniqueID, ApplicationContract app)
        {
            if (app == null)
                throw new ArgumentNullException("App parameter was null");
            if (app.Files == null)
                throw new ArgumentNullException("No files were defined in manifest");

            for (int counter = 0; counter < app.Files.Count; counter++)
            {
                string downloadJobID = string.Empty;
                string destinationFile = DownloadApplicationFile(uniqueID, app.ApplicationId, app.Files[counter], out downloadJobID);
                // Overwritten on every pass, so after the loop these hold the last file's path and
                // job id.
                app.DownloadFilepath = destinationFile;
                app.DownloadJobId = downloadJobID;
                app.Files[counter].DestinationPath = destinationFile;
            }
        }

        private string DownloadApplicationFile(string uniqueID, string appId, ApplicationFileContract file, out string jobName)
        {
            var remoteFile = string.Empty;
            var localFile = string.Empty;

            if (string.IsNullOrEmpty(file.SourceFilenameRelative))
                throw new ArgumentNullException("Remote file is not defined for file " + file.FileId);

            remoteFile = file.SourceFilenameRelative;

            if (string.IsNullOrEmpty(file.DestinationPath))
                localFile = DeriveDestinationFilename(appId, file.SourceFilenameRelative);
            else
                localFile = file.DestinationPath;

            // Checked before any folder is created, so nothing is made outside the downloads
            // folder.
            localFile = EnsureWithinDownloadsPath(localFile);

            // An existing file is only logged; a new download is still queued and may replace it.
            if (System.IO.File.Exists(localFile))
                Log.Info("File has already been downloaded.");

            if (!Directory.Exists(Path.GetDirectoryName(localFile)))
            {
                Log.Debug("Creating download folder - " + Path.GetDirectoryName(localFile));
                Directory.CreateDirectory(Path.GetDirectoryName(localFile));
            }

            // Path.Combine returns the second argument alone when it is rooted, so an absolute
            // source name is used as is.
            remoteFile = Path.Combine(ApplicationsConstants.File.DUPsUri, remoteFile);
            jobName = m_repository.StartNewDownload(uniqueID, remoteFile, localFile);

            return localFile;
        }

        /// <summary>
        /// Cancel, pause and resume share one pattern: a null list is ignored, and each listed job
        /// is sent to the repository by its AppDownloadId.
        /// </summary>
        public void CancelCurrentJobs(List<ApplicationDownloadJobContract> jobsToCancel)
        {
            if (jobsToCancel == null)
                return;
            foreach (ApplicationDownloadJobContract job in jobsToCancel)
                m_repository.CancelDownload(job.AppDownloadId);
        }

        public void PauseCurrentJobs(List<ApplicationDownloadJobContract> jobsToPause)
        {
            if (jobsToPause == null)
                return;
            foreach (ApplicationDownloadJobContract job in jobsToPause)
                m_repository.PauseDownload(job.AppDownloadId);
        }

        public void ResumeSuspendedJobs(List<ApplicationDownloadJobContract> jobsToResume)
        {
            if (jobsToResume == null)
                return;
            foreach (ApplicationDownloadJobContract job in jobsToResume)
                m_repository.ResumeDownload(job.AppDownloadId);
        }
    }
}
