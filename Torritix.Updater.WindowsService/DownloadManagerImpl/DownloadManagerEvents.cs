/*
 * Defines the argument for a completed download and a family of events dispatched to an
 * IDownloadEventHandler by runtime type. Accept uses reflection to find the HandleEvent overload
 * whose parameter is exactly the event's concrete type, then invokes it on the handler. Events
 * from the network transport carry the download object they concern.
 */
namespace Torritix.Updater.WindowsService.DownloadManagerImpl
{
    using System;
    using System.Reflection;
    using static Torritix.Updater.Core.Drivers.Models.DeviceDrivers;

    public class OnDownloadCompletedEventArgs : EventArgs
    {
        readonly IDownloadObject _obj;

        public OnDownloadCompletedEventArgs(IDownloadObject obj)
        {
            _obj = obj;
        }

        public IDownloadObject DownloadObject
        {
            get
            {
                return _obj;
            }
        }
    }

    public class Event
    {
        /// <summary>
        /// Any code can mark an event ignored, but only Accept can read the flag. An ignored event
        /// reaches no handler.
        /// </summary>
        public bool Ignored
        {
            private get;
            set;
        }

        protected Event()
        {
            Ignored = false;
        }

        public void Accept(IDownloadEventHandler visitor)
        {
            if(!Ignored)
            {
                // The exact parameter type array matches a single overload. For an EventPauseAll
                // this is HandleEvent(EventPauseAll), not an overload taking a base class, so each
                // concrete event needs its own overload on the interface.
                MethodInfo method = typeof(IDownloadEventHandler).GetMethod("HandleEvent",  new Type[]{GetType()} );
                method.Invoke(visitor, new object[] { this } );
            }
        }
    }

    public class EventAddDigitalDownload : Event
    {
        public PnpDevice PnpDevice { get; private set; }

        public EventAddDigitalDownload(PnpDevice pnpDevice)
        {
            PnpDevice = pnpDevice;
        }
    }

    public class EventPauseAll : Event
    {
        public EventPauseAll()
        {}
    }

    public class EventResumeAll : Event
    {
        public bool ForceStopped { get; private set; }

        public EventResumeAll(bool forceStopped)
        {
            ForceStopped = forceStopped;
        }
    }

    /// <summary>
    /// Base class for events about one download object, exposed to handlers through DownloadObject.
    /// </summary>
    public abstract class EventFromNetworkTrasport : Event
    {
        public IDownloadObject DownloadObject { get; private set; }

        protected EventFromNetworkTrasport(IDownloadObject dob)
        {
            DownloadObject = dob;
        }
    }

    public class EventCompleted : EventFromNetworkTrasport
    {
        public EventCompleted(IDownloadObject dob)
			: base(dob)
        {}
    }

    public class EventUpdated : EventFromNetworkTrasport
    {
        public DownloadState State { get; private set; }

        public EventUpdated(IDownloadObject dob)
			: base(dob)
        {
            // Captures the object's state and byte counts at the moment the event is created, not
            // when a handler receives it.
            State = new DownloadState(dob.State, dob.BytesTransferred, dob.BytesTotal);
        }
    }

    public class EventTemporaryError : EventFromNetworkTrasport
    {
        public EventTemporaryError(IDownloadObject dob)
			: base(dob)
        {}
    }

    public class EventError : EventFromNetworkTrasport
    {
        public string Reason { get; private set; }

        /// <summary>
        /// The message is kept as Reason for the handler, and the download object goes to the base
        /// class.
        /// </summary>
        public EventError(IDownloadObject item, string errorMessage) : base(item)
        {
            Reason = errorMessage;
        }
    }
}
