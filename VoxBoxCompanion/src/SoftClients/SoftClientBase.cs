using System;
using VoxBoxCompanion.Headers;
using VoxBoxCompanion.Utilities;

namespace VoxBoxCompanion.SoftClients
{
    /// <summary>
    /// What the wrappers written after SkypeWrapper share: its call action queue handling, and
    /// call info handed to HIDManagementInterface.setCallInfo on the UI thread.
    /// </summary>
    public abstract class SoftClientBase : SoftClientInterface
    {
        internal CallStateMsgQueueAS callStateQueue;
        protected bool isCallActionQAllocated = false;

        public abstract void register();

        public abstract void unregister(SoftclientCloseReason reason);

        public abstract bool isActive();

        /// <summary>
        /// Runs a device button action from the call state queue on the client.
        /// </summary>
        internal abstract void callEvent(CallAction obj);

        protected void sendCallInfo(CallInfo call)
        {
            // As SkypeWrapper does: the device is updated later on the UI thread.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action<CallInfo>(HIDManagementInterface.setCallInfo), call);
        }

        public void setMessageQueue(CallStateMsgQueueAS csq)
        {
            if (isCallActionQAllocated == false)
            {
                isCallActionQAllocated = true;
                callStateQueue = csq;
                callStateQueue.callEvent += callEvent;
            }
        }

        public void removeMessageQueue()
        {
            if (isCallActionQAllocated == true)
            {
                isCallActionQAllocated = false;
                callStateQueue.callEvent -= callEvent;
                callStateQueue = null;
            }
        }

        public bool isCallStateActionQAllocated()
        {
            return isCallActionQAllocated;
        }
    }
}
