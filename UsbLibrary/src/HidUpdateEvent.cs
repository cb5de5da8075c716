/*
 * DeviceInfo gathers the state reported for one HID device, such as identity, firmware versions,
 * battery and upgrade progress, last report, log data and error state, and HidUpdateEvent pairs it
 * with an event type for handlers. Identity and status properties are settable only inside the
 * library, while firmware versions, hardware revision and NoiseBlockEnabled are publicly settable.
 */
using System;

namespace UsbLibrary
{
    public class DeviceInfo
    {
        public HidDeviceType DeviceType { get; internal set; }

        public string SerialNumber { get; internal set; }

        public string ManufacturerName { get; internal set; }

        public string ProductName { get; internal set; }

        public string FirmwareVersion { get; set; }

        public string PendingFirmwareVersion { get; set; }

        public string HwRev { get; set; }

        public int BatteryPercentage { get; internal set; }

        public int UpgradePecentage { get; internal set; }

        public byte[] LastReport { get; internal set; }

        public byte[] LogData { get; internal set; }

        public bool NoiseBlockEnabled { get; set; }

        public ErrorEventState ErrorMessage { get; internal set; }

        public FirmwareUpgradeState UpgradeState { get; internal set; }

        public ProductType PlatformType { get; internal set; }
    }

    public class HidUpdateEvent : EventArgs
    {
        public DeviceInfo Device { get; internal set; }

        public HidEventType EventType { get; internal set; }

        internal HidUpdateEvent(HidEventType eventType, DeviceInfo device)
        {
            EventType = eventType;
            Device = device;
        }
    }
}
