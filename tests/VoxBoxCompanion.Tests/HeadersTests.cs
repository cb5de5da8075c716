/*
 * Checks the rules of the call and device lists. SoftClientHelper ranks calls and picks the
 * current one, applies updates that have no call id, and removes ended calls. DeviceQueue is
 * limited in size and keeps a current device. CallStateMsgQueueAS raises only actions that have
 * both a call and an action. Each test builds its own helper or queue; only the DeviceQueue test
 * also uses the UsbManager singleton.
 */
using System.Collections.Concurrent;
using System.Linq;
using UsbLibrary;
using VoxBoxCompanion.Headers;
using Xunit;

// The program keeps its state in statics and singletons (UsbManager, DeviceQueue, the pipe
// servers, Constants), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VoxBoxCompanion.Tests
{
    /// <summary>
    /// The rules the call control and the device list rest on.
    /// </summary>
    public class HeadersTests
    {
        /// <summary>
        /// By default a call is connected and unmuted.
        /// </summary>
        private static CallInfo Call(PSoftClients client, string id, PCallState state, PCallStatus status = PCallStatus.Connected,
            PCallStateSubState subState = PCallStateSubState.UnMuted)
        {
            return new CallInfo {softclient = client, callId = id, callState = state, callStatus = status, callSubState = subState};
        }

        [Fact]
        public void CurrentCallIsTheRingingOneThenInProgressThenHeld()
        {
            var helper = new SoftClientHelper();
            helper.setCallObject(Call(PSoftClients.Cisco, "1", PCallState.Held));
            helper.setCallObject(Call(PSoftClients.Skype, "2", PCallState.InCall));
            // The in-call "2" outranks the held "1"; the incoming "3" then outranks both.
            Assert.Equal("2", ((CallInfo)helper.getCurrentCallObject()).callId);
            helper.setCallObject(Call(PSoftClients.Cisco, "3", PCallState.Incoming, PCallStatus.Disconnected, PCallStateSubState.Idle));
            Assert.Equal("3", ((CallInfo)helper.getCurrentCallObject()).callId);

            // The same call again replaces it rather than adding one; a held call ranks last.
            helper.setCallObject(Call(PSoftClients.Cisco, "3", PCallState.Held));
            // The count is 3, not 4: a call with the same client and id replaces its entry.
            Assert.Equal(3, helper.getCallsCount());
            Assert.Equal("2", ((CallInfo)helper.getCurrentCallObject()).callId);
        }

        [Fact]
        public void UpdateWithoutCallIdChangesTheClientsActiveCallAndEndedCallsAreCollected()
        {
            var helper = new SoftClientHelper();
            helper.setCallObject(Call(PSoftClients.Skype, "5", PCallState.Held));
            helper.setCallObject(Call(PSoftClients.Skype, "6", PCallState.InCall));
            // With a null id, the update goes to Skype's in-call "6" and not to the held "5", and
            // no call is added.
            helper.setCallObject(new CallInfo {softclient = PSoftClients.Skype, callSubState = PCallStateSubState.Muted});
            Assert.Equal(PCallStateSubState.Muted, ((CallInfo)helper.getCallObject("6", PSoftClients.Skype)).callSubState);
            Assert.Equal(PCallStateSubState.UnMuted, ((CallInfo)helper.getCallObject("5", PSoftClients.Skype)).callSubState);
            Assert.Equal(2, helper.getCallsCount());

            helper.setCallObject(Call(PSoftClients.Skype, "6", PCallState.Idle, PCallStatus.Disconnected));
            // Idle and disconnected, "6" is dropped by the collection. The current id then comes
            // back as the number 5, from the held call that is left.
            helper.collectQueueGarbage();
            Assert.Null(helper.getCallObject("6", PSoftClients.Skype));
            Assert.Equal(5, helper.getCurrentCallId());

            // With only a held call left, an empty call id is a sub-state update too, not a new call.
            helper.setCallObject(new CallInfo {softclient = PSoftClients.Skype, callId = "", callSubState = PCallStateSubState.Muted});
            Assert.Equal(1, helper.getCallsCount());
            Assert.Equal(PCallStateSubState.Muted, ((CallInfo)helper.getCallObject("5", PSoftClients.Skype)).callSubState);
        }

        [Fact]
        public void CallsAreRemovedPastCallsWithoutANumericId()
        {
            var helper = new SoftClientHelper();
            // A Cisco call with an empty id is added first.
            helper.setCallObject(Call(PSoftClients.Cisco, "", PCallState.Held));
            helper.setCallObject(Call(PSoftClients.Skype, "7", PCallState.InCall));
            helper.setCallObject(Call(PSoftClients.Skype, "8", PCallState.Held));

            // Per the test's name, removal by number passes the id-less Cisco call and removes
            // Skype's "8". removeCurrentCallObject then returns the removed "7", which outranks
            // the held Cisco call; only that Cisco call is left.
            helper.removeCurrentCallObjectAt(8);
            Assert.Null(helper.getCallObject("8", PSoftClients.Skype));
            Assert.Equal("7", ((CallInfo)helper.removeCurrentCallObject()).callId);
            Assert.Equal(1, helper.getCallsCount());
        }

        [Fact]
        public void DeviceQueueKeepsFiveDevicesAndTheFirstStaysCurrent()
        {
            var queue = new DeviceQueue();
            // Six devices are added but five are kept, and the first added stays current.
            for (int i = 0; i < 6; i++)
            {
                queue.AddDevice(new DeviceInfo {FirmwareVersion = "1." + i});
            }
            Assert.Equal(5, queue.getDeviceCount());
            Assert.Equal("1.0", queue.getCurrentDeviceInfo().FirmwareVersion);

            var known = UsbManager.Instance.addDevice(new HidDevice {SerialNumber = "DQ-1", FirmwareVersion = "2.0"});
            queue = new DeviceQueue();
            queue.AddDevice(known);
            queue.AddDevice(UsbManager.Instance.addDevice(new HidDevice {SerialNumber = "DQ-2", FirmwareVersion = "2.0"}));
            // A device that comes back replaces its entry and stays current.
            queue.AddDevice(known);
            Assert.Equal(2, queue.getDeviceCount());
            Assert.Equal("DQ-1", queue.getCurrentSerialNumber());
            queue.RemoveDevice("DQ-1");
            Assert.Equal("DQ-2", queue.getCurrentSerialNumber());
        }

        [Fact]
        public void ActionQueueRaisesActionsInOrderAndDropsThoseWithoutCallOrAction()
        {
            var queue = new CallStateMsgQueueAS();
            var raised = new BlockingCollection<CallAction>();
            // Raised actions are collected in a blocking collection, so the test can wait up to
            // five seconds for each.
            queue.callEvent += raised.Add;
            // The first three are dropped: an Unknown action, an empty id, and the id "0".
            queue.Enqueue(new CallAction {action = PAction.Unknown, callId = "1"});
            queue.Enqueue(new CallAction {action = PAction.Answer, callId = ""});
            queue.Enqueue(new CallAction {action = PAction.Answer, callId = "0"});
            queue.Enqueue(new CallAction {action = PAction.Answer, callId = "1"});
            queue.Enqueue(new CallAction {action = PAction.UnMute, callId = "1"});
            CallAction first, second;
            Assert.True(raised.TryTake(out first, 5000));
            Assert.True(raised.TryTake(out second, 5000));
            Assert.Equal(new[] {PAction.Answer, PAction.UnMute}, new[] {first.action, second.action});
            // A 200 ms wait finding nothing shows that only the two valid actions were raised.
            Assert.False(raised.TryTake(out first, 200));
            // Stops the queue so it does not outlive the test.
            queue.stop();
        }
    }
}
