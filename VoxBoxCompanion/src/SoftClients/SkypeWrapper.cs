/*
 * Connects to a running Skype client through its COM automation object and turns its call and mute
 * events into CallInfo updates for HIDManagementInterface. It also carries out answer, end, reject
 * and mute requests that arrive from a CallStateMsgQueueAS queue. register must run before
 * anything else, because every other member either needs skypeApp or returns early through
 * isActive. Skype call objects are kept in a static dictionary keyed by call id, so requests that
 * carry only an id can reach the matching call. Updates are posted to the WPF dispatcher, so
 * listeners receive them asynchronously on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SKYPE4COMLib;
using VoxBoxCompanion.Headers;
using VoxBoxCompanion.Utilities;
using System.Management;
using capp;

namespace VoxBoxCompanion.SoftClients
{ 
    public class SkypeWrapper : SoftClientInterface
    {
        private SKYPE4COMLib.Skype skypeApp;
        /// <summary>
        /// The call that the last answer, end or reject request picked by id. Requests that pass no
        /// id act on this call.
        /// </summary>
        private SKYPE4COMLib.Call skypeCallObj;
        private bool isMuted;
        /// <summary>
        /// Holds the status of the previous CallStatus event for any call, not for each call, so it
        /// can detect a Routing-then-Ringing sequence.
        /// </summary>
        private TCallStatus previousState = TCallStatus.clsUnknown;
        /// <summary>
        /// The latest converted call. It is replaced on each CallStatus event, and its sub-state is
        /// patched on mute changes.
        /// </summary>
        CallInfo callInfo = new CallInfo();
        internal CallStateMsgQueueAS callStateQueue;
        /// <summary>
        /// Whether this instance holds the call action queue and is subscribed to it.
        /// </summary>
        private bool isCallActionQAllocated = false;
        /// <summary>
        /// Static, so every instance shares it. An entry is added the first time a status event
        /// arrives for a call id.
        /// </summary>
        private static Dictionary<string, Call> skypeCallObjDictionary = new Dictionary<string, Call>();
        #region Derived Class Methods
        /// <summary>
        /// The handlers are attached before Attach so that status events caused by the attach
        /// request can be handled.
        /// </summary>
        public void register()
        {
            skypeApp = new SKYPE4COMLib.Skype();
            // The events sit on _ISkypeEvents_Event, since Mute is also a property of Skype.
            ((_ISkypeEvents_Event)skypeApp).AttachmentStatus += skypeApp_AttachmentStatus;
            ((_ISkypeEvents_Event)skypeApp).CallStatus += skypeApp_CallStatus;
            ((_ISkypeEvents_Event)skypeApp).Mute += skypeApp_Mute;
            // The arguments here are repeated when the client later reports that attachment is
            // available.
            skypeApp.Attach(8, false);
        }
        public void unregister(SoftclientCloseReason reason)
        {
            if (skypeApp != null)
            {
                ((_ISkypeEvents_Event)skypeApp).AttachmentStatus -= skypeApp_AttachmentStatus;
                ((_ISkypeEvents_Event)skypeApp).CallStatus -= skypeApp_CallStatus;
                ((_ISkypeEvents_Event)skypeApp).Mute -= skypeApp_Mute;
                // Setting skypeApp to null makes isActive and isSupportedVersion return false.
                // Every guarded request then does nothing.
                skypeApp = null;
            }
        }
        public bool isSupportedVersion()
        {
            // Only checks that register has run. It makes no version comparison.
            return skypeApp != null;
        }
        public bool isActive()
        {
            return skypeApp != null && skypeApp.Client.IsRunning;
        }
        public void volumeUp()
        {
            skypeCallObj.get_OutputDevice(TCallIoDeviceType.callIoDeviceTypeSoundcard);
        }
        public void volumeDown()
        {
            skypeCallObj.get_OutputDevice(TCallIoDeviceType.callIoDeviceTypeSoundcard);
        }
        public void mute()
        {
            if (isActive())
            {
                // If Skype is already muted, the handler is called directly. Listeners still get a
                // muted CallInfo even though the property does not change.
                if (skypeApp.Mute == false)
                {
                    skypeApp.Mute = true;
                }
                else
                {
                    skypeApp_Mute(true);
                }
            }
        }
        public void unMute()
        {
            if (isActive())
            {
                if (skypeApp.Mute == true)
                {
                    skypeApp.Mute  = false;
                }
                else
                {
                    skypeApp_Mute(false);
                }
            }
        }
        /// <summary>
        /// With a null id, this falls back to the call chosen by an earlier request. A non-null id
        /// must already be in the dictionary, or the indexer throws.
        /// </summary>
        public void answerCall(string callId = null)
        {
            if (callId != null)
            {
                skypeCallObj = skypeCallObjDictionary[callId];
            }
            if (isActive() && skypeCallObj != null)
            {
                // Answers only a ringing call, then unmutes so the new call does not start muted.
                if (skypeCallObj.Status == TCallStatus.clsRinging)
                {
                    skypeCallObj.Answer();
                    unMute();
                }
            }
        }
        public void endCall(string callId = null)
        {
            // Does nothing unless Skype reports at least one active call, whatever id is passed.
            if (isActive() && skypeApp.ActiveCalls.Count > 0)
            {
                if (callId != null)
                {
                    skypeCallObj = skypeCallObjDictionary[callId];
                }
                LogHelper.Info("[{0:X12}][Skype::endCall]Ending current call", 0);
                // A non-zero ConferenceId finishes the whole conference and skips the single-call
                // path.
                if (skypeCallObj != null && skypeCallObj.ConferenceId != 0)
                {
                    skypeApp.get_Conference(skypeCallObj.ConferenceId).Finish();
                    return;
                }
                if (isActive() && skypeCallObj != null)
                {
                    // Only a live, held or ringing call is finished. Finished, failed or routing
                    // calls are left alone.
                    if (skypeCallObj.Status == TCallStatus.clsInProgress || skypeCallObj.Status == TCallStatus.clsRemoteHold || skypeCallObj.Status == TCallStatus.clsRinging || skypeCallObj.Status == TCallStatus.clsLocalHold)
                    {
                        skypeCallObj.Finish();
                    }
                }
            }
        }
        public void rejectCall(string callId)
        {
            // Unlike answerCall and endCall, the id is required here. It is looked up directly,
            // with no null fallback.
            skypeCallObj = skypeCallObjDictionary[callId];
            if (isActive() && skypeCallObj != null)
            {
                skypeCallObj.Finish();
            }
        }
        public PSoftClients info()
        {
            return PSoftClients.Skype;
        }
        #endregion Derived Class Methods
        #region Skype Event management
        private void skypeApp_Mute(bool Mute)
        {
            isMuted = Mute;
            // Convert.ToInt32 maps true to 1 and false to 0, and that number is cast to the
            // sub-state enum. CallId is null because Skype's mute applies to the client rather
            // than to one call.
            CallInfo call = new CallInfo
            {
                callId = null,
                callSubState = (PCallStateSubState)Convert.ToInt32(isMuted),
                callStatus = PCallStatus.Connected,
                softclient = PSoftClients.Skype
            };
            // Keeps the stored CallInfo in step, so the next status publish reflects the new mute
            // state.
            callInfo.callSubState = call.callSubState;
            skypeApp_CustomMute(call);
        }
        private void skypeApp_CustomMute(CallInfo call)
        {
            // BeginInvoke queues setCallInfo on the UI thread and returns at once.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action<CallInfo>(HIDManagementInterface.setCallInfo), call);
        }
        #region ISkype2 Members
        private void skypeApp_AttachmentStatus(SKYPE4COMLib.TAttachmentStatus status)
        {
            LogHelper.Info("[{0:X12}][Skype::skypeApp_AttachmentStatus]Attachment Status - Converted Status {1} ",
                0, skypeApp.Convert.AttachmentStatusToText(status));
            if (status == TAttachmentStatus.apiAttachRefused)
            {
                LogHelper.Info("[{0:X12}][Skype::skypeApp_AttachmentStatus]Attachment Status - Attachment Request Denied", 0);
            }
            if (status == TAttachmentStatus.apiAttachAvailable)
            {
                // Retries attachment whenever the client reports it is available, such as after
                // Skype starts. A refusal is only logged.
                skypeApp.Attach(8, false);
            }
            if (status == TAttachmentStatus.apiAttachSuccess)
            {
                LogHelper.Info("[{0:X12}][Skype::skypeApp_AttachmentStatus]Attachment Status - Attached Successfully", 0);
            }
        }
        #endregion
        #region ISkypeEvents Members
        private void skypeApp_CallStatus(Call pCall, SKYPE4COMLib.TCallStatus Status)
        {
            LogHelper.Info("[{0:X12}][Skype::skypeApp_CallStatus]Current call , Call State - {1}, Calls Count - {2}",
                0,
                this.skypeApp.Convert.CallStatusToText(Status), 
                this.skypeApp.ActiveCalls.Count);
            callInfo = convertToCallInfo(pCall);
            // convertToCallInfo maps Ringing to Incoming. A call that went Routing to Ringing is
            // one this side placed, so it is marked Outgoing. For example, Routing then Ringing
            // gives Outgoing, while Ringing after Unknown stays Incoming.
            if (Status == TCallStatus.clsRinging && previousState == TCallStatus.clsRouting)
            {
                try
                {
                    callInfo.callState = PCallState.Outgoing;
                }
                catch(ArgumentException)
                {
                    LogHelper.Warn("[{0:X12}][Skype::skypeApp_CallStatus]Argument Exception", 0);
                }
            }
            previousState = Status;
            // Only the first Call object seen for an id is stored. Later events for the same id do
            // not replace it.
            if(!skypeCallObjDictionary.ContainsKey(callInfo.callId))
            {
                skypeCallObjDictionary.Add(callInfo.callId, pCall);
            }
            skypeApp_CallStatusCustom();
        }
        private void skypeApp_CallStatusCustom()
        {
            // An incoming call keeps the sub-state from its conversion. Every other state takes
            // Skype's current global mute flag, so a non-zero result means Muted.
            if (callInfo.callState != PCallState.Incoming)
            {
                callInfo.callSubState = Convert.ToInt32(this.skypeApp.Mute) != 0 ? PCallStateSubState.Muted : PCallStateSubState.UnMuted;
            }
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action<CallInfo>(HIDManagementInterface.setCallInfo), callInfo);
        }

        /// <summary>
        /// Builds a fresh CallInfo, so earlier objects already posted to the dispatcher are not
        /// changed by later conversions.
        /// </summary>
        public CallInfo convertToCallInfo(Call call)
        {
            CallInfo converted = new CallInfo();
            converted.callId = call.Id.ToString();
            converted.softclient = PSoftClients.Skype;
            switch (call.Status)
            {
                case TCallStatus.clsInProgress:
                case TCallStatus.clsRemoteHold:
                    converted.callState = PCallState.InCall;
                    converted.callStatus = PCallStatus.Connected;
                    break;

                case TCallStatus.clsRinging:
                    converted.callState = PCallState.Incoming;
                    converted.callStatus = PCallStatus.Disconnected;
                    break;

                case TCallStatus.clsRouting:
                    converted.callState = PCallState.Outgoing;
                    converted.callStatus = PCallStatus.Connected;
                    break;

                case TCallStatus.clsFailed:
                case TCallStatus.clsFinished:
                case TCallStatus.clsMissed:
                case TCallStatus.clsRefused:
                case TCallStatus.clsCancelled:
                    converted.callState = PCallState.Idle;
                    converted.callStatus = PCallStatus.Disconnected;
                    break;

                case TCallStatus.clsLocalHold:
                case TCallStatus.clsOnHold:
                    converted.callState = PCallState.Held;
                    converted.callStatus = PCallStatus.Connected;
                    break;

                // Any status not listed, such as Unknown, leaves callState and callStatus at the
                // values a new CallInfo has.
                default:
                    break;
            }
            // Copies the queue flag, so every converted call shows whether this instance
            // currently holds the call action queue.
            converted.isCallActionQueueAllocated = isCallActionQAllocated;
            return converted;
        }
        #endregion ISkypeEvents Members 
        #endregion Skype Event Management
        #region Call State Queue methods
        /// <summary>
        /// Only the first queue is taken. Later calls are ignored until removeMessageQueue releases
        /// it, which prevents a second subscription to callEvent.
        /// </summary>
        public void setMessageQueue(CallStateMsgQueueAS csq)
        {
            //If call action queue is not alloacted for this object, 
            //Allocate it locally and subscribe to events
            if (isCallActionQAllocated == false)
            {
                isCallActionQAllocated = true;
                callStateQueue = csq;
                callStateQueue.callEvent += callEvent;
            }
        }
        /// <summary>
        /// Unsubscribes before dropping the reference, so the queue no longer calls into this
        /// instance.
        /// </summary>
        public void removeMessageQueue()
        {
            if (isCallActionQAllocated == true)
            {
                isCallActionQAllocated = false;
                //UnSubscribe to events and Clear the call action queue
                callStateQueue.callEvent -= callEvent;
                callStateQueue = null;
            }
        }
        public bool isCallStateActionQAllocated()
        {
            return isCallActionQAllocated;
        }
        /// <summary>
        /// Runs for each action raised by the subscribed queue. Mute and UnMute ignore callId
        /// because Skype mute is client-wide, and unknown actions are ignored.
        /// </summary>
        internal void callEvent(CallAction obj)
        {
            switch (obj.action)
            {
                case PAction.Answer:
                    answerCall(obj.callId);
                    break;
                case PAction.EndCall:
                    endCall(obj.callId);
                    break;
                case PAction.Mute:
                    mute();
                    break;
                case PAction.UnMute:
                    unMute();
                    break;
                case PAction.RejectCall:
                    rejectCall(obj.callId);
                    break;
                default:
                    break;
            }
        }

        #endregion Call State Queue methods

    }
}
