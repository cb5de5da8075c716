/*
 * Drives UsbManager with a HidDevice that is never opened. The constructor registers the device
 * with addDevice and subscribes Collect to OnDeviceEvent. Report feeds raw bytes to
 * handleInputReport and expects exactly one event for this device, carrying the DeviceInfo that
 * addDevice returned. xUnit builds a new instance for each test, so every test gets a fresh serial
 * on the shared UsbManager.Instance, and Dispose unsubscribes. The last test parses a firmware
 * image into frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UsbLibrary;
using Xunit;

namespace VoxBoxCompanion.Tests
{
    /// <summary>
    /// The device cannot be had here: an unopened device is kept the way its arrival keeps it, and
    /// its reports are handed to the handler its OnInputReport reaches.
    /// </summary>
    public class UsbManagerTests : IDisposable
    {
        private readonly UsbManager _manager = UsbManager.Instance;
        /// <summary>
        /// A random serial keeps this device apart from devices that other tests add to the shared
        /// manager.
        /// </summary>
        private readonly HidDevice _device = new HidDevice {SerialNumber = Guid.NewGuid().ToString(), FirmwareVersion = "1.4.0"};
        private readonly List<HidUpdateEvent> _events = new List<HidUpdateEvent>();
        private readonly DeviceInfo _info;

        public UsbManagerTests()
        {
            _info = _manager.addDevice(_device);
            _manager.OnDeviceEvent += Collect;
        }

        public void Dispose()
        {
            _manager.OnDeviceEvent -= Collect;
        }

        private void Collect(HidUpdateEvent e)
        {
            // Events for other devices on the shared manager are dropped here.
            if (e.Device.SerialNumber == _device.SerialNumber)
            {
                _events.Add(e);
            }
        }

        private HidEventType Report(params byte[] data)
        {
            // Clearing first lets Single see only this report's events. Single throws on none or
            // on several.
            _events.Clear();
            _manager.handleInputReport(_device, data);
            Assert.Same(_info, _events.Single().Device);
            return _events.Single().EventType;
        }

        [Fact]
        public void ButtonReportBecomesDataReceived()
        {
            Assert.Equal(HidEventType.DataReceived, Report(0x12, 0x01, 0x00));
            // A report starting with 0x12 is stored whole in LastReport.
            Assert.Equal(new byte[] {0x12, 0x01, 0x00}, _info.LastReport);
        }

        [Fact]
        public void LoggerReportBecomesDeviceLog()
        {
            Assert.Equal(HidEventType.OnDeviceLog, Report(0x21, 0x63, (byte)'o', (byte)'k', 0x00));
            // The bytes after 0x21 0x63, including the trailing 0x00, become LogData, so the text
            // reads "ok\0".
            Assert.Equal("ok\0", Encoding.UTF8.GetString(_info.LogData));
        }

        [Fact]
        public void BatteryAndNoiseBlockReportsUpdateTheDeviceInfo()
        {
            // A 0x21 0x70 report sets the battery percentage from its third byte, here 55. Its
            // event type follows NoiseBlockEnabled: Clear while disabled, Set after the 0x22 0xC0
            // 0x0D NoiseBlock 0x01 report enables it.
            Assert.Equal(HidEventType.OnDeviceBtn3DbClear, Report(0x21, 0x70, 55));
            Assert.Equal(55, _info.BatteryPercentage);

            Assert.Equal(HidEventType.OnDeviceBtn3DbSet, Report(0x22, 0xC0, 0x0D, (byte)DspAlgorithmType.NoiseBlock, 0x01));
            Assert.True(_info.NoiseBlockEnabled);
            Assert.Equal(HidEventType.OnDeviceBtn3DbSet, Report(0x21, 0x70, 54));

            Assert.Equal(HidEventType.OnDeviceBtn3DbClear, Report(0x22, 0xC0, 0x0D, (byte)DspAlgorithmType.NoiseBlock, 0x00));
            Assert.False(_info.NoiseBlockEnabled);
        }

        [Fact]
        public void LightsDecideIdleStateUntilTheDeviceComesBack()
        {
            var serial = _device.SerialNumber;
            // A newly added device is idle. Ring, hook and hold each make it not idle, while mute
            // alone does not.
            Assert.True(_manager.isDeviceinIdleState(serial));

            _manager.ToggleRing(serial, true);
            Assert.False(_manager.isDeviceinIdleState(serial));
            _manager.ToggleRing(serial, false);
            _manager.ToggleHook(serial, true);
            Assert.False(_manager.isDeviceinIdleState(serial));
            _manager.ToggleHook(serial, false);
            _manager.ToggleHold(serial, true);
            Assert.False(_manager.isDeviceinIdleState(serial));
            _manager.ToggleHold(serial, false);
            _manager.ToggleMute(serial, true);
            Assert.True(_manager.isDeviceinIdleState(serial));

            _manager.ToggleRing(serial, true);
            // Ring is left on, then the same serial is added again. The same DeviceInfo comes back
            // with idle restored and the firmware version replaced.
            Assert.Same(_info, _manager.addDevice(new HidDevice {SerialNumber = serial, FirmwareVersion = "1.6.0"}));
            Assert.True(_manager.isDeviceinIdleState(serial));
            Assert.Equal("1.6.0", _info.FirmwareVersion);
        }

        [Fact]
        public void FirmwareImageBecomesItsUnescapedFrames()
        {
            // Frames run from SOH to EOT, and DLE takes the next byte as data. The 34 leading zero
            // bytes yield no record. Traced: SOH 0x11 DLE SOH 0x22 EOT gives 0x11 0x01 0x22, and
            // SOH DLE EOT DLE DLE EOT gives 0x04 0x10.
            var image = new byte[34].Concat(new byte[]
            {
                HidConstants.SOH, 0x11, HidConstants.DLE, HidConstants.SOH, 0x22, HidConstants.EOT,
                HidConstants.SOH, HidConstants.DLE, HidConstants.EOT, HidConstants.DLE, HidConstants.DLE, HidConstants.EOT
            }).ToArray();

            var records = UsbManager.parseFirmwareImage(image).Select(r => r.getData()).ToArray();

            Assert.Equal(new[] {new byte[] {0x11, 0x01, 0x22}, new byte[] {0x04, 0x10}}, records);
        }
    }
}
