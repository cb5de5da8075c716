/*
 * Immutable event arguments for firmware-upgrade notifications, pairing an event type with an
 * optional report, whose bytes Data exposes, and a target device that defaults to DFU.
 */
using System;

namespace UsbLibrary
{
    public class FirmwareUpgraderEvent : EventArgs
    {
        private readonly FirmwareEvent _eventType;
        private readonly HidReport _report;
        private readonly HidDeviceType _targetDevice;

        public FirmwareEvent Type => _eventType;

        /// <summary>
        /// Null for an event without a report.
        /// </summary>
        public byte[] Data => _report?.Bytes;

        public HidDeviceType TargetDevice => _targetDevice;

        internal FirmwareUpgraderEvent(FirmwareEvent eventType, HidReport report = null, HidDeviceType targetDevice = HidDeviceType.DFU)
        {
            _eventType = eventType;
            _report = report;
            _targetDevice = targetDevice;
        }
    }

    public class FirmwareUpgraderProgressEvent : FirmwareUpgraderEvent
    {
        public int Percent { get; set; }

        /// <summary>
        /// Passes no device to the base, so every progress event targets DFU; Percent is set after
        /// construction.
        /// </summary>
        public FirmwareUpgraderProgressEvent(FirmwareEvent eventType, HidReport report = null) :
            base(eventType, report)
        {
        }
    }
}
