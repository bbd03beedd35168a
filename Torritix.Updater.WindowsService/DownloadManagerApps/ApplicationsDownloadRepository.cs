#region Using Directives

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using BackgroundCopyManager;
using Torritix.Updater.WindowsService.BGComplete;
using Torritix.Updater.WindowsService.DownloadManagerImpl;
using TorritixUp = Torritix.Updater.Core;


#endregion

namespace Torritix.Updater.WindowsService.DownloadManagerApps
{



    /// <summary>
    /// In charge of Calling Microsoft Bits download manager and 
    /// reporting status back to the Client.
    /// </summary>
    public class ApplicationsDownloadRepository : IBackgroundCopyCallback, IDisposable
    {
        /// <summary>
        /// Shared by all instances; the callbacks below run on threads BITS chooses, and they log
        /// through this logger too.
        /// </summary>
        private static readonly log4net.ILog Log = TorritixUp.Logging.GetWinServiceLogger();
        /// <summary>
        /// Set by the constructor; each entry point re-creates it through InitializeBitsClient if
        /// it is null, so the methods do not depend on call order.
        /// </summary>
        private BackgroundCopyManager.BackgroundCopyManager3_0 BitsManager = null;


        public ApplicationsDownloadRepository()
        {
            InitializeBitsClient();
        }

        /// <summary>
        /// Creates a new COM instance of the BITS 3.0 manager and replaces any earlier one held in
        /// BitsManager.
        /// </summary>
        public void InitializeBitsClient()
        {
            this.BitsManager = new BackgroundCopyManager3_0Class();
        }

        public void Dispose()
        {

        }

        /// <summary>
        /// Returns the manager's jobs, each paired with its BITS id, keeping a job only if its
        /// display name contains the header anywhere; every lookup, cancel, pause, resume and
        /// completion in this class starts from this list.
        /// </summary>
        private List<KeyValuePair<GUID, IBackgroundCopyJob>> PopulateTorritixUpdateBitAppsJobs()
        {

            List<KeyValuePair<GUID, IBackgroundCopyJob>> bitsAppJobs
            = new List<KeyValuePair<GUID, IBackgroundCopyJob>>();
            IEnumBackgroundCopyJobs enumJobs;
            BitsManager.EnumJobs(0, out enumJobs);
            var enumMsBitsJobs = new MsBitsJobs(enumJobs);
            String tempDisplayName = "";
            GUID tempID = new GUID();

            foreach (IBackgroundCopyJob currentJob in enumMsBitsJobs)
            {
                currentJob.GetDisplayName(out tempDisplayName);
                // This substring test is what separates this application's jobs from other BITS
                // jobs in the same enumeration.
                if (tempDisplayName.Contains(ApplicationsConstants.File.BitsJobsHeader))
                {
                    currentJob.GetId(ref tempID);
                    var newPair = new KeyValuePair<GUID, IBackgroundCopyJob>(tempID, currentJob);
                    bitsAppJobs.Add(newPair);
                }
            }

            return bitsAppJobs;
        }



        /// The one string form of a BITS job id, as AppDownloadId carries it.
        private static string JobKey(GUID id)
        {
            return new Guid(unchecked((int)id.Data1), unchecked((short)id.Data2), unchecked((short)id.Data3), id.Data4).ToString();
        }

        private string DeriveJobName(string uniqueID, string sourceUrl)
        {
            return uniqueID + "_" + ApplicationsConstants.File.BitsJobsHeader + Path.GetFileNameWithoutExtension(sourceUrl) + "_" + Guid.NewGuid();
        }

        /// <summary>
        /// Sets the Job
        /// </summary>
        /// <param name="job"></param>
        private void SetDefaultSettings(IBackgroundCopyJob job)
        {
            // Must be registered before AddNewDownloadJob calls Resume so that JobTransferred and
            // JobError are delivered to this instance.
            job.SetNotifyInterface(this);
            // Set notification flags for Job
            job.SetNotifyFlags(11);

            // If it fails, wait 10 seconds before trying again
            job.SetMinimumRetryDelay(10);

            // Set the jobs priority to "High"
            job.SetPriority(BG_JOB_PRIORITY.BG_JOB_PRIORITY_HIGH);

            // With an empty server string the job keeps its default proxy usage; any exception
            // from the lookup or from SetProxySettings is logged and the job is still started
            // without the override.
            if (TorritixUp.NetworkUtils.IsProxyEnabled())
            {
                try
                {
                    string proxyServer = TorritixUp.NetworkUtils.GetBitsFormatedProxyServer();
                    if (proxyServer != "")
                    {
                        string proxyBypass = "";
                        // The override applies with an empty bypass list, so every request of this
                        // job goes through the given proxy.
                        job.SetProxySettings(BG_JOB_PROXY_USAGE.BG_JOB_PROXY_USAGE_OVERRIDE, proxyServer, proxyBypass);
                        Log.InfoFormat("BITS using proxy: {0}", proxyServer);
                        Log.InfoFormat("BITS using proxy bypass: {0}", proxyBypass);
                    }
                }
                catch (Exception ex)
                {
                    Log.ErrorFormat("Not using proxy due to error: {0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Returns the generated display name, not the BITS id; the key used by Cancel, Pause and
        /// Resume is only reported later as AppDownloadId.
        /// </summary>
        public string StartNewDownload(string uniqueID, string sourceUrl, string destinationFilename)
        {
            if (BitsManager == null) InitializeBitsClient();

            // The result is only written to the log; a new job is created whether or not the URL
            // is already queued.
            var isSourceUrlAlreadyPartOfAJob = IsSourceUrlAlreadyPartOfAJob(sourceUrl);
            Log.DebugFormat("IsFileAlreadyPartOfABitsJob{0}", isSourceUrlAlreadyPartOfAJob.ToString());

            var jobName = DeriveJobName(uniqueID, sourceUrl);
            return AddNewDownloadJob(jobName, sourceUrl, destinationFilename);
        }


        public void CancelDownload(string jobKey)
        {
            if (BitsManager == null) InitializeBitsClient();

            List<KeyValuePair<GUID, IBackgroundCopyJob>> dupJobs = PopulateTorritixUpdateBitAppsJobs();
            foreach (KeyValuePair<GUID, IBackgroundCopyJob> job in dupJobs)
            {
                // Exact, case-sensitive string match; when no job matches, nothing happens, and
                // every job that matches is cancelled.
                if (JobKey(job.Key) == jobKey)
                    job.Value.Cancel();
            }
        }

        /// <param name="jobKey">
        /// BITS Job Key/GUID for suspend
        /// </param>
        public void PauseDownload(string jobKey)
        {
            if (BitsManager == null) InitializeBitsClient();

            List<KeyValuePair<GUID, IBackgroundCopyJob>> dupJobs = PopulateTorritixUpdateBitAppsJobs();
            foreach (KeyValuePair<GUID, IBackgroundCopyJob> job in dupJobs)
            {
                // Suspends every job whose key matches; an unknown key is silently ignored.
                if (JobKey(job.Key) == jobKey) job.Value.Suspend();
            }
        }

        /// <param name="jobKey">
        /// BITS Job Key/GUID for resumption
        /// </param>
        public void ResumeDownload(string jobKey)
        {
            if (BitsManager == null) InitializeBitsClient();

            List<KeyValuePair<GUID, IBackgroundCopyJob>> dupJobs = PopulateTorritixUpdateBitAppsJobs();
            foreach (KeyValuePair<GUID, IBackgroundCopyJob> job in dupJobs)
            {
                // Resumes every job whose key matches; an unknown key is silently ignored.
                if (JobKey(job.Key) == jobKey) job.Value.Resume();
            }
        }

        private string AddNewDownloadJob(string jobName, string sourceUrl, string destinationFilename)
        {
            if (BitsManager == null) InitializeBitsClient();

            // Both checks run before the job is created, so empty input throws without leaving an
            // empty job in BITS.
            if (String.IsNullOrEmpty(sourceUrl))
                throw new ArgumentNullException("Source is undefined");

            if (String.IsNullOrEmpty(destinationFilename))
                throw new ArgumentNullException("Destination Filename is undefined");

            Log.DebugFormat("Adding the following downoad job - JobName{0} Source{1} Destination{2}", jobName, sourceUrl, destinationFilename);

            //Ensure dir exists
            if (!Directory.Exists(Path.GetDirectoryName(destinationFilename)))
                Directory.CreateDirectory(Path.GetDirectoryName(destinationFilename));

            // StartNewDownload always passes a name from DeriveJobName, so this date-based
            // fallback is reached only when an empty name is supplied.
            if (String.IsNullOrEmpty(jobName))
                jobName = Path.GetFileNameWithoutExtension(destinationFilename)
                                          + " - "
                                          + DateTime.Now.ToShortDateString()
                                          + " - "
                                          + DateTime.Now.ToShortTimeString();


            if (IsSourceUrlAlreadyPartOfAJob(sourceUrl))
                Log.DebugFormat("Source Url: {0} is already part of a job", sourceUrl);

            //Jobs contain one or more files to be downloaded
            IBackgroundCopyJob job = null;
            GUID tempGUID = new GUID();

            // BITS creates the job suspended; the file, notify settings and proxy are set up
            // before the Resume below starts the transfer.
            BitsManager.CreateJob(jobName, BG_JOB_TYPE.BG_JOB_TYPE_DOWNLOAD, ref tempGUID, ref job);
            job.AddFile(sourceUrl, destinationFilename);

            Log.DebugFormat("Creating new BITS job {0} with file to be downloaded at {1} ", jobName, destinationFilename);

            SetDefaultSettings(job);
            job.Resume();
            Log.DebugFormat("Completed setup of BITS download job {0} - {1}", jobName, sourceUrl);
            return jobName;
        }

        /// <summary>
        /// Scans every file of every matching job with a culture-invariant, case-insensitive URL
        /// comparison; if enumeration throws, the error is logged and the method returns whatever
        /// it had found so far.
        /// </summary>
        private bool IsSourceUrlAlreadyPartOfAJob(string sourceUrl)
        {
            bool isSourceUrlFoundInABitsJob = false;

            if (BitsManager == null) InitializeBitsClient();

            try
            {
                List<KeyValuePair<GUID, IBackgroundCopyJob>> dupJobs = PopulateTorritixUpdateBitAppsJobs();

                //Iterate through jobs looking for matching sourceURLs... 
                foreach (var dupJob in dupJobs)
                {
                    IEnumBackgroundCopyFiles enumFiles = null;
                    dupJob.Value.EnumFiles(ref enumFiles);

                    var fileJobList = new MsBitsFiles(enumFiles);

                    foreach (var item in fileJobList)
                    {
                        string tempSourceUrlName = null;
                        item.GetRemoteName(ref tempSourceUrlName);

                        // The loop keeps going after a match, so the result is true if any file of
                        // any job matches.
                        if (tempSourceUrlName.Equals(sourceUrl, StringComparison.InvariantCultureIgnoreCase))
                            isSourceUrlFoundInABitsJob = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("ERROR({0}) STACK({1})", ex.Message, ex.StackTrace);
            }

            Log.DebugFormat("{0} is {1} part of an existing job", sourceUrl, (isSourceUrlFoundInABitsJob) ? "" : "not");

            return isSourceUrlFoundInABitsJob;

        }


        /// <summary>
        /// Completing a job makes BITS hand the downloaded files over to their local names and drop
        /// the job from its list, so transferred jobs are collected first and completed in a
        /// separate pass.
        /// </summary>
        public void CompleteTransferredJobs()
        {
            if (BitsManager == null) InitializeBitsClient();

            List<KeyValuePair<GUID, IBackgroundCopyJob>> dupJobs = PopulateTorritixUpdateBitAppsJobs();
            var jobsTransferred = new List<KeyValuePair<GUID, IBackgroundCopyJob>>();

            foreach (KeyValuePair<GUID, IBackgroundCopyJob> currentJob in dupJobs)
            {
                var tempJobState = new BG_JOB_STATE();
                currentJob.Value.GetState(ref tempJobState);

                if (tempJobState == BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED) jobsTransferred.Add(currentJob);
            }

            Log.DebugFormat("There are {0} BITS jobs in transferred state ", jobsTransferred.Count.ToString());

            //complete jobs in transferred state...
            foreach (var currentJob in jobsTransferred)
            {

                try
                {
                    var displayName = "";
                    currentJob.Value.GetDisplayName(out displayName);
                    Log.DebugFormat("Attempting to complete(acknowledge) tranferrerd job {0} ", displayName);

                    currentJob.Value.Complete();
                }
                catch (FileNotFoundException ex)
                {
                    Log.ErrorFormat("FileNotFoundError({0}) STACK({1})", ex.Message, ex.StackTrace);
                    //Ignore
                }
            }//for            
        }
        /// <summary>
        /// Keeps the jobs whose name prefix before the first underscore equals uniqueId exactly,
        /// then converts them to contracts; for a name made by DeriveJobName, "A1_..." matches
        /// uniqueId "A1".
        /// </summary>
        public List<ApplicationDownloadJobContract> GetAllDownloadJobsForWCFClient(string uniqueId)
        {

            var matchingMsBitsJobs = new List<KeyValuePair<GUID, IBackgroundCopyJob>>();

            //1) Get all
            List<KeyValuePair<GUID, IBackgroundCopyJob>> CoreAppMsBitsJobs = GetAllJobsForCurrentUser();

            //2) Match
            var matchingJobs = new List<string>();
            foreach (var CoreAppMsBitsJob in CoreAppMsBitsJobs)
            {
                string displayName;
                CoreAppMsBitsJob.Value.GetDisplayName(out displayName);
                // A matching job name without an underscore makes IndexOf return -1, and Substring
                // then throws ArgumentOutOfRangeException.
                displayName = displayName.Substring(0, displayName.IndexOf('_'));

                if (uniqueId == displayName)
                    matchingMsBitsJobs.Add(CoreAppMsBitsJob);
            }

            //3) Translate and return....
            return AdaptDownloadJobs(matchingMsBitsJobs);
        }


        /// <summary>
        ///     UI has subscribed to download events and has requested listing of downloads for the current user.
        /// </summary>
        /// <returns></returns>
        protected List<KeyValuePair<GUID, IBackgroundCopyJob>> GetAllJobsForCurrentUser()
        {
            // Logs file, progress, state and type details for each matching job and returns the
            // same list unchanged; its only effect beyond the return value is this logging.
            if (BitsManager == null) InitializeBitsClient();

            IEnumBackgroundCopyFiles enumFiles = null;
            List<KeyValuePair<GUID, IBackgroundCopyJob>> dupJobs = PopulateTorritixUpdateBitAppsJobs();
            Console.WriteLine("Job Count for current user: {0}", dupJobs.Count.ToString());

            foreach (KeyValuePair<GUID, IBackgroundCopyJob> job in dupJobs)
            {

                // The same enumFiles variable is overwritten for each job, so only the current
                // job's files are enumerated.
                job.Value.EnumFiles(ref enumFiles);
                var fileJobList = new MsBitsFiles(enumFiles);

                Log.DebugFormat("File Count for current job: {0}", fileJobList.Count().ToString());

                foreach (IBackgroundCopyFile file in fileJobList)
                {
                    String remoteFile = null, localFile = null;
                    file.GetRemoteName(ref remoteFile);
                    file.GetLocalName(ref localFile);

                    // Get the current progress for the file
                    _BG_FILE_PROGRESS progress = new _BG_FILE_PROGRESS();
                    file.GetProgress(ref progress);

                    Log.DebugFormat("Local File Name: {0} Remote File Name: {1} Bytes total: {2} Bytes transfered: {3}",
                        localFile, remoteFile, progress.BytesTotal.ToString(), progress.BytesTransferred.ToString()
                        );
                }

                BG_JOB_STATE typeTemp = new BG_JOB_STATE();
                BG_JOB_TYPE jobTypeTemp = new BG_JOB_TYPE();
                job.Value.GetState(ref typeTemp);
                job.Value.GetType(ref jobTypeTemp);

                Log.DebugFormat("Job State: {0} Job Type: {1}", typeTemp.ToString(), jobTypeTemp.ToString());
            }

            return dupJobs;
        }

        /// <summary>
        /// Returns the full list only when every matching job is in the transferred state,
        /// otherwise null; with no matching jobs at all the loop never runs, so an empty list comes
        /// back instead of null.
        /// </summary>
        protected List<KeyValuePair<GUID, IBackgroundCopyJob>> AllDownloadsDone()
        {

            if (BitsManager == null) InitializeBitsClient();

            List<KeyValuePair<GUID, IBackgroundCopyJob>> dupJobs = PopulateTorritixUpdateBitAppsJobs();
            Console.WriteLine("Job Count for current user: {0}", dupJobs.Count.ToString());
            bool allDownloadsDone = true;

            foreach (KeyValuePair<GUID, IBackgroundCopyJob> job in dupJobs)
            {
                var typeTemp = new BG_JOB_STATE();
                job.Value.GetState(ref typeTemp);

                if (typeTemp != BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED)
                {
                    allDownloadsDone = false;
                    break;
                }
            }

            if (allDownloadsDone)
                return dupJobs;
            else
                return null;

        }


        /// <summary>
        /// Builds one contract per job, with a nested file contract for each of its files;
        /// AppDownloadId is the JobKey string that Cancel, Pause and Resume compare against.
        /// </summary>
        private List<ApplicationDownloadJobContract> AdaptDownloadJobs(List<KeyValuePair<GUID, IBackgroundCopyJob>> jobs)
        {
            var result = new List<ApplicationDownloadJobContract>();

            foreach (KeyValuePair<GUID, IBackgroundCopyJob> dupJob in jobs)
            {
                IBackgroundCopyJob job = dupJob.Value;
                uint errorCount = 0;
                job.GetErrorCount(ref errorCount);

                string temporaryBackgroundCopyJobDisplayName = "";
                job.GetDisplayName(out temporaryBackgroundCopyJobDisplayName);

                string tempDescription = "";
                job.GetDescription(ref tempDescription);

                _BG_JOB_PROGRESS temporaryBackgroundCopyJobProgress = new _BG_JOB_PROGRESS();
                job.GetProgress(ref temporaryBackgroundCopyJobProgress);

                BG_JOB_STATE temporaryBackgroundCopyJobState = new BG_JOB_STATE();
                job.GetState(ref temporaryBackgroundCopyJobState);

                BG_JOB_TYPE temporaryBackgroundCopyJobType = new BG_JOB_TYPE();
                job.GetType(ref temporaryBackgroundCopyJobType);

                GUID tempId = new GUID();
                job.GetId(ref tempId);

                var c = new ApplicationDownloadJobContract
                    {
                        Files = new List<ApplicationDownloadJobFileContract>(),
                        ErrorCount = (int)errorCount,
                        ApplicationName = temporaryBackgroundCopyJobDisplayName,
                        ApplicationDescription = tempDescription,
                        Progress = (temporaryBackgroundCopyJobProgress.BytesTransferred.ToString() + " out of "
                            + temporaryBackgroundCopyJobProgress.BytesTotal.ToString() + " bytes - "
                            + temporaryBackgroundCopyJobProgress.FilesTransferred.ToString() + " out of "
                            + temporaryBackgroundCopyJobProgress.FilesTotal.ToString() + " files"),
                        Status = temporaryBackgroundCopyJobState.ToString(),
                        ApplicationCategory = temporaryBackgroundCopyJobType.ToString(),
                        AppDownloadId = JobKey(tempId)
                    };

                //Enumerate the files to be transferred during the job
                IEnumBackgroundCopyFiles enumFiles = null;
                job.EnumFiles(ref enumFiles);
                var fileJobList = new MsBitsFiles(enumFiles);

                foreach (IBackgroundCopyFile file in fileJobList)
                {
                    string tempSourcePath = null;
                    string tempDestinationPath = null;

                    file.GetRemoteName(ref tempSourcePath);
                    file.GetLocalName(ref tempDestinationPath);

                    // Get the current progress for the file
                    _BG_FILE_PROGRESS temporaryFileProgress = new _BG_FILE_PROGRESS();
                    file.GetProgress(ref temporaryFileProgress);

                    var tempFile = new ApplicationDownloadJobFileContract()
                        {
                            SourcePath = tempSourcePath,
                            DestinationPath = tempDestinationPath,
                            BytesTotal = (long)temporaryFileProgress.BytesTotal,
                            BytesTransferred = (long)temporaryFileProgress.BytesTransferred,
                            IsCompleted = temporaryFileProgress.Completed != 0,
                            DownloadStatus = (temporaryFileProgress.Completed != 0)
                                                 ? "Completed"
                                                 : ("Not completed " + temporaryFileProgress.BytesTransferred.ToString()
                                                    + "//"
                                                    + temporaryFileProgress.BytesTotal.ToString())
                        };

                    Log.DebugFormat("Adapting Downloading Job {0} with status {1} and {2} files ", temporaryBackgroundCopyJobDisplayName, c.Status, fileJobList.Count().ToString());
                    c.Files.Add(tempFile);
                }

                result.Add(c);
            } //end for

            return result;
        }

        #region Callback Routines

        /// <summary>
        /// Example: type "Transferred" gives "Transferred: &lt;name&gt; - BG_JOB_STATE_TRANSFERRED
        /// (100:100 (th #7))", where the last number is the managed id of the calling thread.
        /// </summary>
        private static string DebugShowJobState(IBackgroundCopyJob pJob, string type)
        {
            String temporaryBackgroundCopyJobDisplayName;
            pJob.GetDisplayName(out temporaryBackgroundCopyJobDisplayName);

            var tempJobState = new BG_JOB_STATE();
            pJob.GetState(ref tempJobState);

            var tempJobProgress = new _BG_JOB_PROGRESS();
            pJob.GetProgress(ref tempJobProgress);

            return String.Format("{4}: {0} - {1} ({2}:{3} (th #{5}))",
                          temporaryBackgroundCopyJobDisplayName,
                          tempJobState,
                          tempJobProgress.BytesTransferred,
                          tempJobProgress.BytesTotal,
                          type,
                          System.Threading.Thread.CurrentThread.ManagedThreadId
                          );
        }

        /// <summary>
        /// The job passed in is not inspected; any transfer notification rechecks all matching jobs
        /// and does nothing until every one of them is transferred.
        /// </summary>
        public void JobTransferred(IBackgroundCopyJob pJob)
        {
            List<KeyValuePair<GUID, IBackgroundCopyJob>> jobs;
            if ((jobs = AllDownloadsDone()) != null)
            {
                //All jobs are done
                //Now we need to report which apps have completed...
                var applicationsInDownload = new List<string>();

                foreach (var job in jobs)
                {
                    string appDowloadId;
                    job.Value.GetDisplayName(out appDowloadId);
                    // The prefix before the first underscore is the uniqueID given to
                    // StartNewDownload; the loop below adds each distinct prefix once, so each
                    // client is notified once however many jobs it has.
                    appDowloadId = appDowloadId.Substring(0, appDowloadId.IndexOf('_'));

                    bool found = false;
                    foreach (var app in applicationsInDownload)
                    {
                        if (app == appDowloadId)
                        {
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                        applicationsInDownload.Add(appDowloadId);

                }
                foreach (var appDowloadId in applicationsInDownload)
                {
                    // Reporting has to come before CompleteTransferredJobs, because completed jobs
                    // leave the BITS list and a later lookup would return no jobs for the client.
                    UiTorritixUpdateAppsWcfSession.DownloadUpdatesStatus(appDowloadId, GetAllDownloadJobsForWCFClient(appDowloadId));
                }
                CompleteTransferredJobs();
            }
        }

        /// <summary>
        /// Only builds and logs a message; the job itself is not changed here, and with a null
        /// error object nothing is logged.
        /// </summary>
        public void JobError(IBackgroundCopyJob pJob, IBackgroundCopyError pError)
        {
            String message = String.Empty;

            if (pError != null)
            {
                String tempErrorDescription = null;
                String tempErrorContextDescription = null;
                BG_ERROR_CONTEXT tempErrorContext = new BG_ERROR_CONTEXT();
                int tempErrorCode = 0;

                pError.GetErrorContextDescription(0, ref tempErrorContextDescription);
                pError.GetErrorDescription(0, ref tempErrorDescription);
                pError.GetError(ref tempErrorContext, ref tempErrorCode);

                tempErrorContextDescription = tempErrorContextDescription.Trim();
                tempErrorDescription = tempErrorDescription.Trim();

                // The cast to uint prints a negative error code as its unsigned bit pattern, so
                // the hexadecimal form shows all eight digits.
                String tempString = String.Format("0x{0:X}", (uint)tempErrorCode);
                message = String.Format("{0} ({1}) {2} (Error Code {3} [{4}])",
                              tempErrorContext, tempErrorContextDescription, tempErrorDescription,
                              (uint)tempErrorCode, tempString);


                Log.ErrorFormat("Download Error: {0}", message);

                // This is the one code that the log text treats as HTTP 403; every other code is
                // logged as fatal.
                if (-2145844845 == tempErrorCode)
                {
                    String temporaryBackgroundCopyJobDisplayName;
                    pJob.GetDisplayName(out temporaryBackgroundCopyJobDisplayName);
                    Log.ErrorFormat(
                        "Download of '{0}' failed with HTTP 403; Client will re-request download.",
                        temporaryBackgroundCopyJobDisplayName);
                }
                else
                {
                    Log.Fatal("The MS BITS job will be deleted, and the client will not recover from this error.");
                }
            }
        }

        /// <summary>
        /// Required by IBackgroundCopyCallback; modification notifications are ignored.
        /// </summary>
        public void JobModification(IBackgroundCopyJob pJob, uint dwReserved) { }


        #endregion




    }
}
