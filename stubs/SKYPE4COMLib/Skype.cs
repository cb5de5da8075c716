// Stand-in for Skype's COM API (Skype4COM): a plain Skype client that is not running and has no
// calls, with only the members SkypeWrapper calls. Attaching does nothing; setting Mute raises the
// Mute event as the client does.
namespace SKYPE4COMLib
{
    public enum TAttachmentStatus
    {
        apiAttachSuccess,
        apiAttachRefused,
        apiAttachAvailable
    }

    public enum TCallStatus
    {
        clsUnknown,
        clsRouting,
        clsFailed,
        clsRinging,
        clsInProgress,
        clsOnHold,
        clsFinished,
        clsMissed,
        clsRefused,
        clsCancelled,
        clsLocalHold,
        clsRemoteHold
    }

    public enum TCallIoDeviceType
    {
        callIoDeviceTypeSoundcard
    }

    public delegate void _ISkypeEvents_AttachmentStatusEventHandler(TAttachmentStatus Status);

    public delegate void _ISkypeEvents_CallStatusEventHandler(Call pCall, TCallStatus Status);

    public delegate void _ISkypeEvents_MuteEventHandler(bool Mute);

    /// <summary>
    /// The client's events; Skype names one of them Mute, like the property.
    /// </summary>
    public interface _ISkypeEvents_Event
    {
        event _ISkypeEvents_AttachmentStatusEventHandler AttachmentStatus;

        event _ISkypeEvents_CallStatusEventHandler CallStatus;

        event _ISkypeEvents_MuteEventHandler Mute;
    }

    public class Skype : _ISkypeEvents_Event
    {
        private bool mute;
        private _ISkypeEvents_MuteEventHandler muteEvent;

        public Client Client { get; } = new Client();

        public Conversion Convert { get; } = new Conversion();

        public CallCollection ActiveCalls { get; } = new CallCollection();

        public bool Mute
        {
            get { return mute; }
            set
            {
                mute = value;
                muteEvent?.Invoke(value);
            }
        }

        public event _ISkypeEvents_AttachmentStatusEventHandler AttachmentStatus;

        public event _ISkypeEvents_CallStatusEventHandler CallStatus;

        event _ISkypeEvents_MuteEventHandler _ISkypeEvents_Event.Mute
        {
            add { muteEvent += value; }
            remove { muteEvent -= value; }
        }

        public void Attach(int Protocol, bool Wait)
        {
        }

        public Conference get_Conference(int Id)
        {
            return new Conference();
        }
    }

    public class Client
    {
        public bool IsRunning => false;
    }

    public class Conversion
    {
        /// <summary>
        /// Gives the enum member's name, such as apiAttachSuccess; Skype4COM returns readable
        /// status text instead.
        /// </summary>
        public string AttachmentStatusToText(TAttachmentStatus Status)
        {
            return Status.ToString();
        }

        public string CallStatusToText(TCallStatus Status)
        {
            return Status.ToString();
        }
    }

    public class CallCollection
    {
        public int Count => 0;
    }

    public class Conference
    {
        public void Finish()
        {
        }
    }

    public class Call
    {
        public int Id { get; }

        public int ConferenceId { get; }

        public TCallStatus Status { get; private set; } = TCallStatus.clsUnknown;

        /// <summary>
        /// Answer and Finish only set Status here and raise no CallStatus event, while the Skype
        /// client raises CallStatus when a call's status changes.
        /// </summary>
        public void Answer()
        {
            Status = TCallStatus.clsInProgress;
        }

        public void Finish()
        {
            Status = TCallStatus.clsFinished;
        }

        public object get_OutputDevice(TCallIoDeviceType DeviceType)
        {
            return null;
        }
    }
}
