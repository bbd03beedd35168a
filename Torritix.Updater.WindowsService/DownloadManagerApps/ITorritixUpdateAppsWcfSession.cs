/*
 * Defines the duplex pipe contract between other programs and the applications self-update
 * service. Every operation in both directions is one-way, so neither side waits. A result comes
 * back later as a callback over the same session, which the contract requires. Each request
 * carries the caller's unique ID, which the service uses to address its answer.
 */
using System.Collections.Generic;
using System.ServiceModel;

namespace Torritix.Updater.WindowsService.DownloadManagerApps
{
    /// Other programs' requests to the applications self-update endpoint.
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(ITorritixUpdateAppsWcfSessionCallbacks))]
    public interface ITorritixUpdateAppsWcfSession
    {
        /// <summary>
        /// Carries the key the service checks; answered by InitializeComplete with the outcome.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void Initialize(string uniqueID, string key);

        /// <summary>
        /// Answered by AllAppUpdates, whose manifest is null when the check failed.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void CheckForAllUpdates(string uniqueID, string productId);

        /// <summary>
        /// Answered by NewAppUpdates, with the same null-on-failure rule.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void CheckForNewUpdates(string uniqueID, string productId, string region, string applicationId, string appVersion, string osVersion);

        /// <summary>
        /// No direct answer; progress is read through GetAllDownloadJobs, which is answered by
        /// DownloadUpdatesStatus.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void DownloadUpdatesAsync(string uniqueID, ApplicationManifestContract applicationsToDownload);

        /// <summary>
        /// Answered once, by InstallUpdatesDone, after every listed application has been run.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void InstallUpdatesAsync(string uniqueID, ApplicationManifestContract applicationsToInstall);

        [OperationContract(IsOneWay = true)]
        void SetAutoAppUpdate(string uniqueID, bool turnOnAutoAppUpdate);

        [OperationContract(IsOneWay = true)]
        void GetAllDownloadJobs(string uniqueID);

        /// <summary>
        /// Cancel, pause and resume send no confirmation back; a caller sees their effect by asking
        /// for the jobs again.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void CancelDownloadJobs(string uniqueID, List<ApplicationDownloadJobContract> jobsToCancel);

        [OperationContract(IsOneWay = true)]
        void PauseDownloadJobs(string uniqueID, List<ApplicationDownloadJobContract> jobsToPause);

        [OperationContract(IsOneWay = true)]
        void ResumeDownloadJobs(string uniqueID, List<ApplicationDownloadJobContract> jobsToResume);

        /// <summary>
        /// Sends no answer back.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void AcknowledgeCompletedJobs(string uniqueID);
    }

    /// The service's answers to those programs.
    public interface ITorritixUpdateAppsWcfSessionCallbacks
    {
        /// <summary>
        /// Sent while the service is stopping, before its pipe endpoint closes.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void ServiceShuttingDown();

        [OperationContract(IsOneWay = true)]
        void AllAppUpdates(ApplicationManifestContract appUpdates);

        [OperationContract(IsOneWay = true)]
        void NewAppUpdates(ApplicationManifestContract appUpdates);

        [OperationContract(IsOneWay = true)]
        void DownloadUpdatesStatus(List<ApplicationDownloadJobContract> appUpdates);

        [OperationContract(IsOneWay = true)]
        void InstallUpdatesDone(ApplicationManifestContract appUpdates);

        [OperationContract(IsOneWay = true)]
        void InitializeComplete(bool successful);
    }
}
