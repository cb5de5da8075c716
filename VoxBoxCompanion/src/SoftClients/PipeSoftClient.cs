using System;
using VoxBoxCompanion.Headers;

namespace VoxBoxCompanion.SoftClients
{
    /// <summary>
    /// A soft client whose plug-in talks to this program over named pipes (Cisco, BTBC): call info
    /// from the plug-in goes to HIDManagementInterface.setCallInfo, and the device's actions go back
    /// to the plug-in as "Action+callId".
    /// </summary>
    public abstract class PipeSoftClient : SoftClientBase
    {
        private readonly Action<SoftClientStateReceivedEvent> setHandler;
        private readonly Action startServer;
        private readonly Action stopServer;
        private readonly Action<string> write;
        private bool isRegistered = false;

        /// <param name="setHandler">sets the pipe server's receivedEventNP and receivedMuteNP</param>
        /// <param name="write">writes to the plug-in; nothing is written while it is not connected</param>
        protected PipeSoftClient(Action<SoftClientStateReceivedEvent> setHandler, Action startServer, Action stopServer, Action<string> write)
        {
            this.setHandler = setHandler;
            this.startServer = startServer;
            this.stopServer = stopServer;
            this.write = write;
        }

        public override void register()
        {
            setHandler(sendCallInfo);
            startServer();
            isRegistered = true;
        }

        public override void unregister(SoftclientCloseReason reason)
        {
            isRegistered = false;
            stopServer();
        }

        public override bool isActive()
        {
            return isRegistered;
        }

        internal override void callEvent(CallAction obj)
        {
            string message = obj.action + "+" + obj.callId;
            capp.LogHelper.Info("[{0}][{1}::callEvent]Action for the plug-in : {2}", Constants.connectedDeviceSerial, GetType().Name, message);
            write(message);
        }
    }
}
