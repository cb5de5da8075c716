namespace VoxBoxCompanion.Headers
{
    /// <summary>
    /// The soft clients; the pipe plug-ins send these names.
    /// </summary>
    public enum PSoftClients
    {
        Skype,
        Avaya,
        Cisco,
        BTBC,
        Invalid_Entry
    }

    /// <summary>
    /// Calls are sorted by this value, highest first: a ringing call outranks a call in progress,
    /// which outranks a held call; Idle is lowest.
    /// </summary>
    public enum PCallState
    {
        Idle,
        Held,
        Outgoing,
        InCall,
        Incoming
    }

    /// <summary>
    /// Muted is 1 and UnMuted 0, the values SkypeWrapper casts; Idle is the default a ringing call
    /// keeps until it is answered.
    /// </summary>
    public enum PCallStateSubState
    {
        UnMuted = 0,
        Muted = 1,
        Idle = 0
    }

    public enum PCallStatus
    {
        Disconnected,
        Connected
    }

    public enum PAction
    {
        Unknown,
        Answer,
        EndCall,
        Mute,
        UnMute,
        RejectCall
    }

    public enum NamedPipeServerState
    {
        Invalid,
        Disconnected,
        Connected
    }

    public enum SoftclientCloseReason
    {
        Invalid,
        Appclose,
        SoftClientClose
    }

    public enum URLType
    {
        HTTP,
        HTTPS,
        FTP,
        Invalid
    }

    public enum ErrorType
    {
        FWUpdate_BatteryLow,
        FWUpdate_DeviceBusy,
        FWUpdate_Download_Failed,
        FWUpdate_Failed,
        SWUpdate_DeviceBusy,
        SWUpdate_Download_Failed,
        SWUpdate_Failed
    }

    public struct CallInfo
    {
        public PSoftClients softclient;
        public PCallState callState;
        public PCallStatus callStatus;
        public PCallStateSubState callSubState;
        public string callId;
        public bool isCallActionQueueAllocated;
    }

    public struct CallAction
    {
        public PAction action;
        public string callId;
    }

    public delegate void MessageQueuedEvent(CallAction action);

    public delegate void SoftClientStateReceivedEvent(CallInfo callInfo);

    /// <summary>
    /// What HIDManagementInterface needs of each soft client's wrapper.
    /// </summary>
    public interface SoftClientInterface
    {
        void register();

        void unregister(SoftclientCloseReason reason);

        bool isActive();

        void setMessageQueue(CallStateMsgQueueAS csq);

        void removeMessageQueue();

        bool isCallStateActionQAllocated();
    }
}
