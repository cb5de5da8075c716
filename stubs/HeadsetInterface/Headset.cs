// Stand-in for the Avaya one-X Communicator "Headset Interface" COM component: a plain client with
// no calls, with only the members AvayaWrapper calls. Registering does nothing; muting raises
// MuteStateEvent as the client does.
namespace HeadsetInterface
{
    public delegate void SessionEventHandler(int sessionId);

    public delegate void MuteStateEventHandler(bool muted);

    public class Headset
    {
        public event SessionEventHandler IncomingSessionEvent;

        public event SessionEventHandler SessionCreatedEvent;

        public event SessionEventHandler EstablishedEvent;

        public event SessionEventHandler HeldEvent;

        public event SessionEventHandler UnheldEvent;

        public event SessionEventHandler SessionEndedEvent;

        public event MuteStateEventHandler MuteStateEvent;

        public void Register()
        {
        }

        public void Unregister()
        {
        }

        public void AnswerCall(int sessionId)
        {
        }

        public void HangupCall(int sessionId)
        {
        }

        public void IgnoreCall(int sessionId)
        {
        }

        public void MuteCall()
        {
            MuteStateEvent?.Invoke(true);
        }

        public void UnmuteCall()
        {
            MuteStateEvent?.Invoke(false);
        }
    }
}
