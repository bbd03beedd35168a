/*
 * Declares the contracts around the download manager. They cover the manager's public calls and
 * one transported download with its byte progress and linked device. They also cover the states a
 * download passes through, a handler with one method per queued event type, and the callbacks a
 * transport makes when a job errs, finishes or changes. DownloadManager implements the manager,
 * handler and callback interfaces, and MsBitsWrapper supplies the download objects and makes the
 * callbacks.
 */
namespace Torritix.Updater.WindowsService.DownloadManagerImpl
{
    using System;
    using System.Collections.Generic;
    using static Torritix.Updater.Core.Drivers.Models.DeviceDrivers;

    public interface IDownloadManager : IDisposable
    {
        event EventHandler<OnDownloadCompletedEventArgs> DownloadCompleted;

        void Initialize();
        void QueueForDownload(PnpDevice pnpDevice);
        void PauseAll();
        void ResumeAll(bool forceStopped);
        void PingWorkingThread();
    }

    /// One download of one package, as a transport (BITS) carries it.
    public interface IDownloadObject
    {
        Guid BigId { get; }
        string DId { get; }
        string PId { get; }
        string Url { get; }
        GenericDownloadState State { get; }
        UInt64 BytesTransferred { get; }
        UInt64 BytesTotal { get; }
        PnpDevice LinkedPnpDevice { get; }

        void SetLinkedPnpDevice(PnpDevice pnpDevice);
        void Resume();
        /// Back to Pending: waiting for its turn.
        void Pause();
        /// Stopped by the user: resumed only by a forced resume.
        void Stop();
        void Delete();
    }

    /// <summary>
    /// MsBitsWrapper derives these from BITS job states: a suspended job reads as Stopped after
    /// Stop and as Pending otherwise. DownloadManager resumes only Pending items.
    /// </summary>
    public enum GenericDownloadState
    {
        Pending,
        Queued,
        Connecting,
        Transferring,
        TemporaryError,
        Error,
        Stopped,
        Cancelled,
        Acknowledged
    }

    /// One HandleEvent for each event class; Event.Accept finds them by reflection.
    public interface IDownloadEventHandler
    {
        void HandleEvent(EventAddDigitalDownload evt);
        void HandleEvent(EventCompleted evt);
        void HandleEvent(EventUpdated evt);
        void HandleEvent(EventTemporaryError evt);
        void HandleEvent(EventError evt);
        void HandleEvent(EventPauseAll evt);
        void HandleEvent(EventResumeAll evt);
    }

    public interface IDownloadTransportCallbacks
    {
        void OnDownloadTemporaryError(IDownloadObject item);
        void OnDownloadAcknowledged(IDownloadObject item);
        void OnDownloadFailed(IDownloadObject item, string message);
        void OnDownloadUpdated(IDownloadObject item);
    }
}
