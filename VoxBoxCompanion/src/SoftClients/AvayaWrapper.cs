/*
 * Turns the Avaya Headset's session and mute events into CallInfo records, which
 * SoftClientBase.sendCallInfo posts to the UI thread, and runs the device's button actions from
 * the call state queue as Headset calls. Session ids travel to the device as decimal strings in
 * callId and are parsed back when an action arrives. register must run before any action is
 * handled, because avayaApp is null until then and again after unregister.
 */
using HeadsetInterface;
using VoxBoxCompanion.Headers;
using capp;

namespace VoxBoxCompanion.SoftClients
{
    /// <summary>
    /// Avaya one-X Communicator, through its Headset Interface: session events become call info
    /// for the device, and the device's actions become calls on the session.
    /// </summary>
    public class AvayaWrapper : SoftClientBase
    {
        private Headset avayaApp;
        /// <summary>
        /// The last state MuteStateEvent reported, shared by every session; it starts false, so
        /// calls report UnMuted until the first mute event arrives.
        /// </summary>
        private bool isMuted;

        #region Derived Class Methods
        public override void register()
        {
            avayaApp = new Headset();
            avayaApp.IncomingSessionEvent += avayaApp_IncomingSession;
            avayaApp.SessionCreatedEvent += avayaApp_SessionCreated;
            avayaApp.EstablishedEvent += avayaApp_Established;
            avayaApp.HeldEvent += avayaApp_Held;
            // A call taken off hold goes to the same handler as an established call, so the device
            // sees it as InCall again.
            avayaApp.UnheldEvent += avayaApp_Established;
            avayaApp.SessionEndedEvent += avayaApp_SessionEnded;
            avayaApp.MuteStateEvent += avayaApp_MuteState;
            // Handlers are attached before Register, so every event raised from registration
            // onward reaches them.
            avayaApp.Register();
        }
        public override void unregister(SoftclientCloseReason reason)
        {
            if (avayaApp != null)
            {
                avayaApp.IncomingSessionEvent -= avayaApp_IncomingSession;
                avayaApp.SessionCreatedEvent -= avayaApp_SessionCreated;
                avayaApp.EstablishedEvent -= avayaApp_Established;
                avayaApp.HeldEvent -= avayaApp_Held;
                avayaApp.UnheldEvent -= avayaApp_Established;
                avayaApp.SessionEndedEvent -= avayaApp_SessionEnded;
                avayaApp.MuteStateEvent -= avayaApp_MuteState;
                avayaApp.Unregister();
                // Clearing the reference makes isActive false and turns a second unregister into a
                // no-op.
                avayaApp = null;
            }
        }
        public override bool isActive()
        {
            return avayaApp != null;
        }
        #endregion Derived Class Methods

        #region Avaya Event management
        private void avayaApp_IncomingSession(int sessionId)
        {
            // A ringing call keeps the Idle sub-state, which the device's answer button needs.
            sendSessionInfo(sessionId, PCallState.Incoming, PCallStatus.Disconnected, PCallStateSubState.Idle);
        }
        private void avayaApp_SessionCreated(int sessionId)
        {
            sendSessionInfo(sessionId, PCallState.Outgoing, PCallStatus.Connected, mutedState());
        }
        private void avayaApp_Established(int sessionId)
        {
            sendSessionInfo(sessionId, PCallState.InCall, PCallStatus.Connected, mutedState());
        }
        private void avayaApp_Held(int sessionId)
        {
            sendSessionInfo(sessionId, PCallState.Held, PCallStatus.Connected, mutedState());
        }
        private void avayaApp_SessionEnded(int sessionId)
        {
            // An ended session is always reported as UnMuted, whatever isMuted holds.
            sendSessionInfo(sessionId, PCallState.Idle, PCallStatus.Disconnected, PCallStateSubState.UnMuted);
        }
        private void avayaApp_MuteState(bool muted)
        {
            isMuted = muted;
            // No call id: only the mute light of the current call changes.
            sendCallInfo(new CallInfo { callId = null, callSubState = mutedState(), callStatus = PCallStatus.Connected, softclient = PSoftClients.Avaya });
        }
        private PCallStateSubState mutedState()
        {
            return isMuted ? PCallStateSubState.Muted : PCallStateSubState.UnMuted;
        }
        private void sendSessionInfo(int sessionId, PCallState state, PCallStatus status, PCallStateSubState subState)
        {
            // The first placeholder is given 0, so the bracket logs twelve zeros.
            LogHelper.Info("[{0:X12}][Avaya::sendSessionInfo]Session {1}, Call State - {2}", 0, sessionId, state);
            CallInfo call = new CallInfo
            {
                callId = sessionId.ToString(),
                callState = state,
                callStatus = status,
                callSubState = subState,
                softclient = PSoftClients.Avaya,
                isCallActionQueueAllocated = isCallActionQAllocated
            };
            // For example, session 42 established while muted goes out as callId "42", InCall,
            // Connected, Muted.
            sendCallInfo(call);
        }
        #endregion Avaya Event management

        #region Call State Queue methods
        internal override void callEvent(CallAction obj)
        {
            switch (obj.action)
            {
                case PAction.Answer:
                    // callId must be the decimal id that sendSessionInfo sent, because int.Parse
                    // throws on anything else, null included.
                    avayaApp.AnswerCall(int.Parse(obj.callId));
                    break;
                case PAction.EndCall:
                    avayaApp.HangupCall(int.Parse(obj.callId));
                    break;
                case PAction.RejectCall:
                    avayaApp.IgnoreCall(int.Parse(obj.callId));
                    break;
                // Mute and UnMute take no session id, and an action with no case here, such as
                // Unknown, does nothing.
                case PAction.Mute:
                    avayaApp.MuteCall();
                    break;
                case PAction.UnMute:
                    avayaApp.UnmuteCall();
                    break;
            }
        }
        #endregion Call State Queue methods
    }
}
