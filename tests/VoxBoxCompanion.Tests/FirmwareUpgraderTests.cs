/*
 * Runs FirmwareUpgrader through a whole upgrade and through failed starts by feeding it input
 * reports. Each test checks the events it raises in order. OnStateChange events go into a blocking
 * collection, and Next takes them one at a time with a 15-second wait, so events raised on another
 * thread are still seen. Start queues two hex records and expects the trigger packet to the audio
 * device first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using UsbLibrary;
using Xunit;

namespace VoxBoxCompanion.Tests
{
    public class FirmwareUpgraderTests : IDisposable
    {
        /// <summary>
        /// A new upgrader for each test, since xUnit creates an instance per test; Dispose releases
        /// it.
        /// </summary>
        private readonly FirmwareUpgrader _upgrader = new FirmwareUpgrader("SN-UPGRADE");
        private readonly BlockingCollection<FirmwareUpgraderEvent> _events = new BlockingCollection<FirmwareUpgraderEvent>();

        public FirmwareUpgraderTests()
        {
            _upgrader.OnStateChange += (sender, e) => _events.Add(e);
            // With an output size of 4, each packet is 0x00 and then three data bytes, padded with
            // 0xFF. So {1,2,3,4,5} goes out as {0,1,2,3} and {0,4,5,FF}, and {6} as {0,6,FF,FF}.
            _upgrader.setOutputBufferSize(4);
        }

        public void Dispose()
        {
            _upgrader.Dispose();
        }

        private FirmwareUpgraderEvent Next(FirmwareEvent type)
        {
            FirmwareUpgraderEvent e;
            Assert.True(_events.TryTake(out e, TimeSpan.FromSeconds(15)), "no event, expected " + type);
            Assert.Equal(type, e.Type);
            return e;
        }

        private void NextPacket(HidDeviceType target, params byte[] data)
        {
            var e = Next(FirmwareEvent.SendPacket);
            Assert.Equal(target, e.TargetDevice);
            Assert.Equal(data, e.Data);
        }

        private void Start()
        {
            _upgrader.StartFirmwareUpgrade(new Queue<UsbHexRecord>(new[]
            {
                new UsbHexRecord(new byte[] {1, 2, 3, 4, 5}),
                new UsbHexRecord(new byte[] {6})
            }));
            NextPacket(HidDeviceType.Audio, HidConstants.OUTPUT_REPORT_UPDATE_TRIGGER);
        }

        [Fact]
        public void WholeUpgradeSendsFramesOneAckAtATime()
        {
            var ack = new byte[] {0x00, HidConstants.SOH, 0xCB, 0x00, HidConstants.EOT};
            Start();

            // This report is the trigger-OK answer: the upgrader resets the audio device and then
            // waits for DFU.
            _upgrader.handleInputReport(new byte[] {0x21, 0x50, 0x00, 0x00, 0x00});
            NextPacket(HidDeviceType.Audio, HidConstants.OUTPUT_REPORT_UPDATE_RESET);
            Next(FirmwareEvent.WaitingForDfu);

            _upgrader.handleInputReport(new byte[] {0x00, HidConstants.DEVICE_READY, 0x00, 0x00, 0x00});
            NextPacket(HidDeviceType.DFU, HidConstants.OUTPUT_REPORT_HOST_READY);
            // After the emulated ready, the first frame goes out split by the output size.
            NextPacket(HidDeviceType.DFU, 0x00, 1, 2, 3);
            NextPacket(HidDeviceType.DFU, 0x00, 4, 5, 0xFF);
            // The second frame is held back until the first is acknowledged.
            Assert.Empty(_events);

            _upgrader.handleInputReport(ack);
            // Progress counts acknowledged records: one of two gives 50, both give 100.
            Assert.Equal(50, ((FirmwareUpgraderProgressEvent)Next(FirmwareEvent.ProgressUpdate)).Percent);
            NextPacket(HidDeviceType.DFU, 0x00, 6, 0xFF, 0xFF);
            _upgrader.handleInputReport(ack);
            Assert.Equal(100, ((FirmwareUpgraderProgressEvent)Next(FirmwareEvent.ProgressUpdate)).Percent);
            // Even with every frame acknowledged, the upgrade stays in progress until the
            // download-complete ack arrives.
            Assert.True(_upgrader.isUpdateInProgress());

            _upgrader.handleInputReport(new byte[] {0x00, HidConstants.DEVICE_DOWNLOAD_COMPLETE_ACK, 0x00, 0x00, 0x00});
            Next(FirmwareEvent.FlashingDone);
            Assert.False(_upgrader.isUpdateInProgress());
            Assert.Equal(ErrorEventState.None, _upgrader.AbortReason);
        }

        /// <summary>
        /// Each report differs from the trigger-OK report {0x21, 0x50, 0, 0, 0}. 0xFF with last
        /// byte 0x0E is DeviceBusy, 0x50 with last byte 0x01 is TriggerFailure, and 0x63 is
        /// InvalidResponse.
        /// </summary>
        [Theory]
        [InlineData(new byte[] {0x21, 0xFF, 0x00, 0x00, 0x0E}, ErrorEventState.DeviceBusy)]
        [InlineData(new byte[] {0x21, 0x50, 0x00, 0x00, 0x01}, ErrorEventState.TriggerFailure)]
        [InlineData(new byte[] {0x21, 0x63, 0x00, 0x00, 0x00}, ErrorEventState.InvalidResponse)]
        public void DeviceAnswerOtherThanTriggerOkAborts(byte[] report, ErrorEventState reason)
        {
            Start();

            _upgrader.handleInputReport(report);

            Next(FirmwareEvent.Error);
            Assert.Equal(reason, _upgrader.AbortReason);
        }
    }
}
