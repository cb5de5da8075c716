/*
 * Drives the program's static HIDManagementInterface and the UsbManager and DeviceQueue singletons
 * with call states and device button reports, then checks whether the device is idle and which
 * actions were logged. xUnit builds a new instance for each test. So the constructor starts a fake
 * client process and registers and connects a fresh device before every test. Dispose unregisters
 * Cisco, removes the device, clears the connected serial and kills the process, so the shared
 * state is reset. Press notes the log size, feeds the button report and reads back only the log
 * lines written after it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using capp;
using UsbLibrary;
using VoxBoxCompanion.Headers;
using VoxBoxCompanion.Utilities;
using Xunit;

namespace VoxBoxCompanion.Tests
{
    /// <summary>
    /// A call's life with a Cisco Jabber client. A copy of sleep named ciscojabber is the client's
    /// process, so the program creates its wrapper; the device is known to UsbManager and is the
    /// connected one, as on its arrival. The pipe writer needs message-mode pipes, which Mono does
    /// not have, so the actions for the plug-in are read from the wrapper's log line.
    /// </summary>
    public class CallControlTests : IDisposable
    {
        /// <summary>
        /// A new serial for each instance keeps this device apart from any device another test left
        /// in the shared singletons.
        /// </summary>
        private readonly HidDevice _device = new HidDevice {SerialNumber = "CALL-" + Guid.NewGuid().ToString("N"), FirmwareVersion = "1.4.0"};
        private readonly Process _client;
        /// <summary>
        /// Random.Next excludes its upper bound, so the id runs from 1000 to 999999. Every action
        /// Press expects ends in "+" and this id.
        /// </summary>
        private readonly string _callId = new Random().Next(1000, 1000000).ToString();

        static CallControlTests()
        {
            // As the program does once, when the USB manager has started.
            HIDManagementInterface.InitializeHidManagement();
        }

        public CallControlTests()
        {
            _client = StartClient("ciscojabber");
            DeviceQueue.GetInstance().AddDevice(UsbManager.Instance.addDevice(_device));
            Constants.connectedDeviceSerial = _device.SerialNumber;
        }

        /// <summary>
        /// A copy of sleep under the client's process name.
        /// </summary>
        private static Process StartClient(string name)
        {
            // Each copy gets its own new temporary folder. File.Copy without overwrite would throw
            // if a file of that name already existed.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.Copy("/bin/sleep", Path.Combine(dir, name));
            // WaitForExit makes sure the mode is set before the next line starts the copy.
            Process.Start("chmod", "+x " + Path.Combine(dir, name)).WaitForExit();
            // Sleep is given 60 seconds, which outlasts any test here; Dispose kills it sooner.
            return Process.Start(Path.Combine(dir, name), "60");
        }

        public void Dispose()
        {
            // Undoes the constructor in reverse: the wrapper is unregistered before the device and
            // the client process go away.
            HIDManagementInterface.unInitializeSoftClient(PSoftClients.Cisco);
            DeviceQueue.GetInstance().RemoveDevice(_device.SerialNumber);
            Constants.connectedDeviceSerial = "";
            _client.Kill();
        }

        private CallInfo Call(PCallState state, PCallStatus status, PCallStateSubState subState, string callId = null,
            PSoftClients client = PSoftClients.Cisco)
        {
            // Only a null id falls back to the test's id. An empty string is kept as it is, which
            // the direct-dial test needs.
            return new CallInfo {softclient = client, callId = callId ?? _callId, callState = state, callStatus = status, callSubState = subState};
        }

        private void Press(params string[] expected)
        {
            LogHelper.Info("[CallControlTests::Press]{0}", expected[0]);
            // The log's length before the press is the offset from which new lines are read, so
            // actions logged by earlier presses or tests are not counted.
            long start = new FileInfo(Path.Combine(LogHelper.LogFolder, "VoxBoxCompanion.log")).Length;
            // The button code is the first argument parsed as a decimal byte, so Press("3",
            // "Mute") sends {0x12, 0x03, 0x00}.
            UsbManager.Instance.handleInputReport(_device, new byte[] {0x12, Convert.ToByte(expected[0]), 0x00});
            string[] actions = new string[0];
            // Polls every 50 ms for at most 100 rounds, about five seconds. It stops once there
            // are as many actions as expected, e.g. two for ("1", "Answer", "UnMute"). If that
            // count is never reached, whatever was found goes to the assertion.
            for (int i = 0; i < 100 && actions.Length < expected.Length - 1; i++)
            {
                Thread.Sleep(50);
                // Keeps the text after the last space of each Cisco::callEvent line, e.g.
                // "Answer+123456".
                actions = NewLogLines(start).Where(l => l.Contains("Cisco::callEvent")).Select(l => l.Substring(l.LastIndexOf(' ') + 1)).ToArray();
            }
            // Order and count must both match, so an extra or a swapped action fails the press.
            Assert.Equal(expected.Skip(1).Select(a => a + "+" + _callId), actions);
        }

        private static string[] NewLogLines(long start)
        {
            // FileShare.ReadWrite lets the file be opened while the program's logger still has it
            // open for writing.
            using (var stream = new FileStream(Path.Combine(LogHelper.LogFolder, "VoxBoxCompanion.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Position = start;
                // Text after the final newline becomes one more element; it is usually empty and
                // is dropped by the Cisco::callEvent filter.
                return new StreamReader(stream).ReadToEnd().Split('\n');
            }
        }

        [Fact]
        public void CallStateLightsTheDeviceAndItsButtonsBecomeActionsForTheClient()
        {
            // True only because the sleep copy named ciscojabber is running.
            Assert.True(HIDManagementInterface.checkAnySoftClientRunning(PSoftClients.Cisco));
            HIDManagementInterface.initializeSoftClient(PSoftClients.Cisco);

            HIDManagementInterface.setCallInfo(Call(PCallState.Incoming, PCallStatus.Disconnected, PCallStateSubState.Idle));
            Assert.False(UsbManager.Instance.isDeviceinIdleState(_device.SerialNumber));
            // On an incoming call, button 1 yields two actions for the client: Answer, then
            // UnMute.
            Press("1", "Answer", "UnMute");

            HIDManagementInterface.setCallInfo(Call(PCallState.InCall, PCallStatus.Connected, PCallStateSubState.UnMuted));
            // Button 3 follows the sub-state last set: Mute while unmuted, UnMute once setCallInfo
            // reports Muted.
            Press("3", "Mute");
            HIDManagementInterface.setCallInfo(Call(PCallState.InCall, PCallStatus.Connected, PCallStateSubState.Muted));
            Press("3", "UnMute");
            HIDManagementInterface.setCallInfo(Call(PCallState.Held, PCallStatus.Connected, PCallStateSubState.UnMuted));
            // A held call still keeps the device out of idle, and button 0 ends it.
            Assert.False(UsbManager.Instance.isDeviceinIdleState(_device.SerialNumber));
            Press("0", "EndCall");

            HIDManagementInterface.setCallInfo(Call(PCallState.Idle, PCallStatus.Disconnected, PCallStateSubState.UnMuted));
            Assert.True(UsbManager.Instance.isDeviceinIdleState(_device.SerialNumber));
        }

        [Fact]
        public void DirectDialWithoutCallIdLightsTheDeviceUntilItEnds()
        {
            Assert.True(HIDManagementInterface.checkAnySoftClientRunning(PSoftClients.Cisco));
            HIDManagementInterface.initializeSoftClient(PSoftClients.Cisco);

            // The empty string, not null, is passed so the call really has no id.
            HIDManagementInterface.setCallInfo(Call(PCallState.Outgoing, PCallStatus.Connected, PCallStateSubState.UnMuted, ""));
            Assert.False(UsbManager.Instance.isDeviceinIdleState(_device.SerialNumber));
            HIDManagementInterface.setCallInfo(Call(PCallState.InCall, PCallStatus.Connected, PCallStateSubState.UnMuted, ""));
            Assert.False(UsbManager.Instance.isDeviceinIdleState(_device.SerialNumber));
            HIDManagementInterface.setCallInfo(Call(PCallState.Idle, PCallStatus.Disconnected, PCallStateSubState.UnMuted, ""));
            Assert.True(UsbManager.Instance.isDeviceinIdleState(_device.SerialNumber));

            // The ended direct dial is gone: a held call is now the current one.
            HIDManagementInterface.setCallInfo(Call(PCallState.Held, PCallStatus.Connected, PCallStateSubState.UnMuted));
            // EndCall must carry the test's id, which shows the held call became current once the
            // id-less dial ended.
            Press("0", "EndCall");
            // Returns the call to idle before Dispose runs.
            HIDManagementInterface.setCallInfo(Call(PCallState.Idle, PCallStatus.Disconnected, PCallStateSubState.UnMuted));
        }

        [Fact]
        public void ClosingAClientUnregistersItAndNotTheClientWithTheCurrentCall()
        {
            // A second running client; from here on the test treats it as BTBC.
            Process btbc = StartClient("communicator");
            try
            {
                Assert.True(HIDManagementInterface.checkAnySoftClientRunning());
                HIDManagementInterface.initializeSoftClient(PSoftClients.Invalid_Entry);
                HIDManagementInterface.setCallInfo(Call(PCallState.Held, PCallStatus.Connected, PCallStateSubState.UnMuted));
                // BTBC's in-call "77" ranks above Cisco's held call, so the current call belongs
                // to BTBC when Cisco is then unregistered.
                HIDManagementInterface.setCallInfo(Call(PCallState.InCall, PCallStatus.Connected, PCallStateSubState.UnMuted, "77", PSoftClients.BTBC));

                HIDManagementInterface.unInitializeSoftClient(PSoftClients.Cisco);

                // BTBC's plug-in can still reach its pipes; Cisco's cannot.
                PipeServerTests.Connect("drataviavoxboxbtbcheartbeatpipe").Dispose();
                // With a one-second limit, reaching Cisco's heartbeat pipe must time out.
                Assert.Throws<TimeoutException>(() => PipeServerTests.Connect("drataviavoxboxciscoheartbeatpipe", 1000).Dispose());
            }
            finally
            {
                // Runs in finally, so BTBC is unregistered and its process killed even when an
                // assertion fails.
                HIDManagementInterface.unInitializeSoftClient(PSoftClients.BTBC);
                btbc.Kill();
            }
        }

        [Fact]
        public void OnlyTheSkypeWrapperHoldingTheActionQueueGivesItUp()
        {
            var holder = new SoftClients.SkypeWrapper();
            var other = new SoftClients.SkypeWrapper();
            var queue = new CallStateMsgQueueAS();
            holder.setMessageQueue(queue);

            // Only holder was given the queue; the call on other must leave holder's queue in
            // place.
            other.removeMessageQueue();
            Assert.True(holder.isCallStateActionQAllocated());
            Assert.False(other.isCallStateActionQAllocated());
            holder.removeMessageQueue();
            // The queue is stopped at the end, as in the action-queue test.
            queue.stop();
        }

        [Fact]
        public void RunningClientWithoutItsWrapperIsLinkedAgain()
        {
            // No initializeSoftClient here, unlike the other tests. Per the test's name, this call
            // links the running ciscojabber process again, and the press below proves it by
            // yielding Cisco actions.
            HIDManagementInterface.checkForSCDisconnection();
            HIDManagementInterface.setCallInfo(Call(PCallState.Incoming, PCallStatus.Disconnected, PCallStateSubState.Idle));
            Press("1", "Answer", "UnMute");
            HIDManagementInterface.setCallInfo(Call(PCallState.Idle, PCallStatus.Disconnected, PCallStateSubState.UnMuted));
        }
    }
}
