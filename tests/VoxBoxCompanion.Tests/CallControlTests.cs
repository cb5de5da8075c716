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
        private readonly HidDevice _device = new HidDevice {SerialNumber = "CALL-" + Guid.NewGuid().ToString("N"), FirmwareVersion = "1.4.0"};
        private readonly Process _client;
        private readonly string _callId = new Random().Next(1000, 1000000).ToString();

        static CallControlTests()
        {
            // As the program does once, when the USB manager has started.
            HIDManagementInterface.InitializeHidManagement();
        }

        public CallControlTests()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.Copy("/bin/sleep", Path.Combine(dir, "ciscojabber"));
            Process.Start("chmod", "+x " + Path.Combine(dir, "ciscojabber")).WaitForExit();
            _client = Process.Start(Path.Combine(dir, "ciscojabber"), "60");
            DeviceQueue.GetInstance().AddDevice(UsbManager.Instance.addDevice(_device));
            Constants.connectedDeviceSerial = _device.SerialNumber;
        }

        public void Dispose()
        {
            HIDManagementInterface.unInitializeSoftClient(PSoftClients.Cisco);
            DeviceQueue.GetInstance().RemoveDevice(_device.SerialNumber);
            Constants.connectedDeviceSerial = "";
            _client.Kill();
        }

        private CallInfo Call(PCallState state, PCallStatus status, PCallStateSubState subState)
        {
            return new CallInfo {softclient = PSoftClients.Cisco, callId = _callId, callState = state, callStatus = status, callSubState = subState};
        }

        private void Press(params string[] expected)
        {
            LogHelper.Info("[CallControlTests::Press]{0}", expected[0]);
            long start = new FileInfo(Path.Combine(LogHelper.LogFolder, "VoxBoxCompanion.log")).Length;
            UsbManager.Instance.handleInputReport(_device, new byte[] {0x12, Convert.ToByte(expected[0]), 0x00});
            string[] actions = new string[0];
            for (int i = 0; i < 100 && actions.Length < expected.Length - 1; i++)
            {
                Thread.Sleep(50);
                actions = NewLogLines(start).Where(l => l.Contains("Cisco::callEvent")).Select(l => l.Substring(l.LastIndexOf(' ') + 1)).ToArray();
            }
            Assert.Equal(expected.Skip(1).Select(a => a + "+" + _callId), actions);
        }

        private static string[] NewLogLines(long start)
        {
            using (var stream = new FileStream(Path.Combine(LogHelper.LogFolder, "VoxBoxCompanion.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Position = start;
                return new StreamReader(stream).ReadToEnd().Split('\n');
            }
        }

        [Fact]
        public void CallStateLightsTheDeviceAndItsButtonsBecomeActionsForTheClient()
        {
            Assert.True(HIDManagementInterface.checkAnySoftClientRunning(PSoftClients.Cisco));
            HIDManagementInterface.initializeSoftClient(PSoftClients.Cisco);

            HIDManagementInterface.setCallInfo(Call(PCallState.Incoming, PCallStatus.Disconnected, PCallStateSubState.Idle));
            Assert.False(UsbManager.Instance.isDeviceinIdleState(_device.SerialNumber));
            Press("1", "Answer", "UnMute");

            HIDManagementInterface.setCallInfo(Call(PCallState.InCall, PCallStatus.Connected, PCallStateSubState.UnMuted));
            Press("3", "Mute");
            HIDManagementInterface.setCallInfo(Call(PCallState.InCall, PCallStatus.Connected, PCallStateSubState.Muted));
            Press("3", "UnMute");
            HIDManagementInterface.setCallInfo(Call(PCallState.Held, PCallStatus.Connected, PCallStateSubState.UnMuted));
            Assert.False(UsbManager.Instance.isDeviceinIdleState(_device.SerialNumber));
            Press("0", "EndCall");

            HIDManagementInterface.setCallInfo(Call(PCallState.Idle, PCallStatus.Disconnected, PCallStateSubState.UnMuted));
            Assert.True(UsbManager.Instance.isDeviceinIdleState(_device.SerialNumber));
        }

        [Fact]
        public void RunningClientWithoutItsWrapperIsLinkedAgain()
        {
            HIDManagementInterface.checkForSCDisconnection();
            HIDManagementInterface.setCallInfo(Call(PCallState.Incoming, PCallStatus.Disconnected, PCallStateSubState.Idle));
            Press("1", "Answer", "UnMute");
            HIDManagementInterface.setCallInfo(Call(PCallState.Idle, PCallStatus.Disconnected, PCallStateSubState.UnMuted));
        }
    }
}
