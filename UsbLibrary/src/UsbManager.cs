using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using capp;

namespace UsbLibrary
{
    /// <summary>
    /// Opens the devices UsbWatcher finds and keeps them by serial number, sends their commands,
    /// turns their input reports into OnDeviceEvent and runs their firmware upgrades.
    /// </summary>
    public class UsbManager : IDisposable
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode builds the instance once, even when first touched from
        /// several threads. The private constructor leaves this as the only instance.
        /// </summary>
        private static readonly Lazy<UsbManager> _instance = new Lazy<UsbManager>(() => new UsbManager());

        /// <summary>
        /// A device and what is known of it. The DeviceInfo outlives a removal, since the program
        /// keeps it by reference, and is updated in place when the device comes back.
        /// </summary>
        private class DeviceState
        {
            public HidDevice Device;
            public DeviceInfo Info;
            public bool Ring;
            public bool Hook;
            public bool Hold;
        }

        /// <summary>
        /// Button and call-status reports are passed to the program whole, as LastReport.
        /// </summary>
        private const byte BUTTON_RPT_ID = 0x12;
        private const byte CALL_STATUS_RPT_ID = 0x11;

        /// <summary>
        /// Keyed by serial number and guarded by _lock. An entry stays after removal with Device
        /// set to null, so the serial and its DeviceInfo are remembered.
        /// </summary>
        private readonly Dictionary<string, DeviceState> _devices = new Dictionary<string, DeviceState>();
        /// <summary>
        /// _upgrader is not under this lock, and each reader copies it to a local first.
        /// </summary>
        private readonly object _lock = new object();
        private UsbWatcher _watcher;
        private UpgraderObj _upgrader;

        private UsbManager()
        {
        }

        public static UsbManager Instance => _instance.Value;

        public event OnHidUpdateEvent OnDeviceEvent;

        /// <summary>
        /// Must run before any upgrade, since the upgrade path sets _watcher.DFUMonitor.
        /// </summary>
        public void startUSBListener(ProductType productType)
        {
            _watcher = new UsbWatcher(productType);
            _watcher.OnDeviceArrival += OnDeviceArrival;
            _watcher.OnDeviceRemoval += OnDeviceRemoval;
            _watcher.StartMonitoring();
        }

        #region Device commands

        public bool StartDeviceLogging(string serial)
        {
            return write(serial, HidConstants.OUTPUT_REPORT_DEVICE_LOGGER_START);
        }

        public bool StopDeviceLogging(string serial)
        {
            return write(serial, HidConstants.OUTPUT_REPORT_DEVICE_LOGGER_STOP);
        }

        /// <summary>
        /// The answer arrives as a battery report and updates BatteryPercentage.
        /// </summary>
        public bool GetBatteryStatus(string serial)
        {
            return write(serial, HidConstants.BATTERY_STATUS);
        }

        public bool GetDSPAlgorithmStatus(string serial, int algorithm)
        {
            // For example, algorithm 3 sends {0x22, 0xC0, 0x0D, 0x03}. The cast keeps only the low
            // byte, so 259 is also sent as 0x03.
            return write(serial, new[] {HidConstants.VEND_COMMAND_RPT_ID_2, HidConstants.MFG_AUDIO_TESTS, HidConstants.GET_DSP_MOD_STATE, (byte)algorithm});
        }

        public bool EnableDisableDSPAlgo(string serial, bool enable, int algorithm)
        {
            return write(serial, new[] {HidConstants.VEND_COMMAND_RPT_ID_2, HidConstants.MFG_AUDIO_TESTS,
                enable ? HidConstants.ENABLE_ALGORITHMS : HidConstants.DISABLE_ALGORITHMS, (byte)algorithm});
        }

        public bool ToggleRing(string serial, bool on)
        {
            // The flag is recorded before the write and stays set even when the write fails.
            // isDeviceinIdleState reads only these flags.
            var state = find(serial);
            if (state != null) state.Ring = on;
            return write(serial, on ? HidConstants.RING_ON : HidConstants.RING_OFF);
        }

        public bool ToggleHook(string serial, bool on)
        {
            var state = find(serial);
            if (state != null) state.Hook = on;
            return write(serial, on ? HidConstants.OFFHOOK_ON : HidConstants.OFFHOOK_OFF);
        }

        public bool ToggleHold(string serial, bool on)
        {
            var state = find(serial);
            if (state != null) state.Hold = on;
            return write(serial, on ? HidConstants.HOLD_ON : HidConstants.HOLD_OFF);
        }

        public bool ToggleMute(string serial, bool on)
        {
            // Mute keeps no flag, so it never affects isDeviceinIdleState.
            return write(serial, on ? HidConstants.MUTE_ON : HidConstants.MUTE_OFF);
        }

        /// <summary>
        /// True when the ring, hook and hold lights are off, or the device is unknown.
        /// </summary>
        public bool isDeviceinIdleState(string serial)
        {
            var state = find(serial);
            return state == null || !(state.Ring || state.Hook || state.Hold);
        }

        #endregion

        #region Firmware upgrade

        /// <summary>
        /// Flashes the image onto the connected device; progress, failure and the device's return
        /// in normal mode come as OnFirmwareUpgradeResponse. False when the device is not connected
        /// or an upgrade is already running.
        /// </summary>
        public bool StartFirmwareUpgrade(string serial, byte[] image)
        {
            var state = find(serial);
            // A single _upgrader field means one upgrade at a time across all devices, not one per
            // device.
            if (state == null || state.Device == null || _upgrader != null)
            {
                return false;
            }

            // The first 32 bytes hold the ASCII label, with trailing NULs and spaces trimmed. An
            // image shorter than 32 bytes throws here, before any state has changed.
            var label = Encoding.ASCII.GetString(image, 0, HidConstants.TELSTAR_HEADER_IMAGE_LABEL_SIZE).TrimEnd('\0', ' ');
            LogHelper.Info("[{0}][UsbManager::StartFirmwareUpgrade]Upgrading {1} to {2}", serial, state.Info.FirmwareVersion, label);
            state.Info.PendingFirmwareVersion = label;
            state.Info.UpgradePecentage = 0;
            state.Info.ErrorMessage = ErrorEventState.None;
            state.Info.UpgradeState = FirmwareUpgradeState.Started;
            _upgrader = new UpgraderObj
            {
                SerialNumber = serial,
                PendingFirmware = label,
                CurrentFirmware = state.Info.FirmwareVersion,
                UpgradeState = FirmwareUpgradeState.Started,
                dfuHelper = new FirmwareUpgrader(serial)
            };
            // Subscribed before StartFirmwareUpgrade so that events raised during that call reach
            // the handler.
            _upgrader.dfuHelper.OnStateChange += OnFirmwareStateChange;
            // While upgrading, every report of the device goes to the upgrader, which takes a
            // logger line for an invalid response.
            StopDeviceLogging(serial);
            _upgrader.dfuHelper.StartFirmwareUpgrade(parseFirmwareImage(image));
            return true;
        }

        /// <summary>
        /// Skips the image's header (label, delimiter, frame prefix) and makes each SOH ... EOT
        /// frame one record, with its DLE escapes undone.
        /// </summary>
        internal static Queue<UsbHexRecord> parseFirmwareImage(byte[] image)
        {
            // This is 34 bytes with the current sizes. An image of 32 or 33 bytes throws in the
            // MemoryStream constructor below.
            const int headerSize = HidConstants.TELSTAR_HEADER_IMAGE_LABEL_SIZE + HidConstants.TELSTAR_HEADER_IMAGE_DELIMITER_SIZE +
                                   HidConstants.TELSTAR_HEADER_FRAME_PREFIX_SIZE;
            var records = new Queue<UsbHexRecord>();
            var frame = new List<byte>();
            // escape covers only the next byte, so DLE followed by SOH adds 0x01 to the frame
            // instead of starting a new one.
            var escape = false;
            using (var stream = new MemoryStream(image, headerSize, image.Length - headerSize))
            {
                int value;
                while ((value = stream.ReadByte()) != HidConstants.EOF)
                {
                    if (escape)
                    {
                        frame.Add((byte)value);
                        escape = false;
                    }
                    else if (value == HidConstants.DLE)
                    {
                        escape = true;
                    }
                    else if (value == HidConstants.SOH)
                    {
                        // SOH drops any bytes gathered since the last EOT, so anything between
                        // frames is discarded.
                        frame.Clear();
                    }
                    else if (value == HidConstants.EOT)
                    {
                        // ToArray copies, so each record owns its array even though frame is
                        // reused. SOH then EOT gives an empty record, and a frame left open at the
                        // end of the image is dropped.
                        records.Enqueue(new UsbHexRecord(frame.ToArray()));
                        frame.Clear();
                    }
                    else
                    {
                        frame.Add((byte)value);
                    }
                }
            }
            return records;
        }

        private void OnFirmwareStateChange(object sender, FirmwareUpgraderEvent e)
        {
            // Copied to a local so that endUpgrade clearing the field during this switch does not
            // affect the rest of the call.
            var upgrader = _upgrader;
            if (upgrader == null)
            {
                return;
            }
            var state = find(upgrader.SerialNumber);

            switch (e.Type)
            {
                case FirmwareEvent.SendPacket:
                    // DFU packets go to the device opened under the upgrade PID, and the rest go
                    // to the normal-mode handle. A missing target counts as a failed write.
                    var target = e.TargetDevice == HidDeviceType.DFU ? upgrader.device : state.Device;
                    if (target == null || !target.Write(e.Data))
                    {
                        upgrader.dfuHelper.WriteFailed();
                    }
                    break;
                case FirmwareEvent.WaitingForDfu:
                    // The device comes back under its upgrade PID; the watcher now reports it.
                    _watcher.DFUMonitor = true;
                    setUpgradeState(upgrader, state.Info, FirmwareUpgradeState.WaitingForDfu);
                    break;
                case FirmwareEvent.ProgressUpdate:
                    upgrader.UpgradePecentage = state.Info.UpgradePecentage = ((FirmwareUpgraderProgressEvent)e).Percent;
                    setUpgradeState(upgrader, state.Info, FirmwareUpgradeState.InProgress);
                    break;
                case FirmwareEvent.FlashingDone:
                    setUpgradeState(upgrader, state.Info, FirmwareUpgradeState.FlashingDone);
                    break;
                case FirmwareEvent.Error:
                    LogHelper.Error("[{0}][UsbManager::OnFirmwareStateChange]Upgrade failed: {1}", upgrader.SerialNumber, upgrader.dfuHelper.AbortReason);
                    state.Info.ErrorMessage = upgrader.dfuHelper.AbortReason;
                    setUpgradeState(upgrader, state.Info, FirmwareUpgradeState.Failed);
                    endUpgrade();
                    break;
            }
        }

        private void setUpgradeState(UpgraderObj upgrader, DeviceInfo info, FirmwareUpgradeState upgradeState)
        {
            upgrader.UpgradeState = info.UpgradeState = upgradeState;
            raise(HidEventType.OnFirmwareUpgradeResponse, info);
        }

        private void endUpgrade()
        {
            // The field is cleared before Dispose, so reports arriving meanwhile take the normal
            // path instead of reaching the upgrader.
            var upgrader = _upgrader;
            _upgrader = null;
            _watcher.DFUMonitor = false;
            upgrader.Dispose();
        }

        #endregion

        #region Devices and reports

        private void OnDeviceArrival(object sender, HidMonitorEvent e)
        {
            var device = OpenDevice(e.DevicePath);
            if (device == null)
            {
                return;
            }

            var upgrader = _upgrader;
            // A DFU arrival is not added to _devices and raises no OnDeviceAdded. It only becomes
            // the upgrader's write target and report source.
            if (DeviceUtil.getDeviceType(e.DevicePath) == HidDeviceType.DFU)
            {
                if (upgrader == null)
                {
                    LogHelper.Warn("[{0}][UsbManager::OnDeviceArrival]Device in upgrade mode with no upgrade running", device.SerialNumber);
                    device.Dispose();
                    return;
                }
                upgrader.dfuHelper.setOutputBufferSize(device.Caps.OutputReportByteLength);
                upgrader.device = device;
                device.OnInputReport += OnInputReport;
                device.OpenReaderStream();
                return;
            }

            // addDevice runs before the reader stream opens, so a report that arrives at once
            // already finds the entry by serial.
            var info = addDevice(device);
            device.OnInputReport += OnInputReport;
            if (!device.OpenReaderStream())
            {
                LogHelper.Error("[{0}][UsbManager::OnDeviceArrival]Cannot open the device's stream", device.SerialNumber);
            }
            raise(HidEventType.OnDeviceAdded, info);

            // FlashingDone plus the same serial back in normal mode means the new firmware came
            // up. info.FirmwareVersion has just been read from the device.
            if (upgrader != null && upgrader.UpgradeState == FirmwareUpgradeState.FlashingDone && upgrader.SerialNumber == device.SerialNumber)
            {
                LogHelper.Info("[{0}][UsbManager::OnDeviceArrival]Back in normal mode with firmware {1}", device.SerialNumber, info.FirmwareVersion);
                setUpgradeState(upgrader, info, FirmwareUpgradeState.MonitorReset);
                endUpgrade();
            }
        }

        private void OnDeviceRemoval(object sender, HidMonitorEvent e)
        {
            var upgrader = _upgrader;
            // Only the upgrader's handle is dropped. The upgrade keeps running and _devices is
            // untouched.
            if (upgrader != null && upgrader.device != null && upgrader.device.DevicePath == e.DevicePath)
            {
                upgrader.device.Dispose();
                upgrader.device = null;
                return;
            }

            DeviceState state;
            lock (_lock)
            {
                state = _devices.Values.FirstOrDefault(s => s.Device != null && s.Device.DevicePath == e.DevicePath);
                if (state == null)
                {
                    return;
                }
                state.Device.Dispose();
                // The entry stays, so a later arrival with the same serial reuses its DeviceInfo.
                state.Device = null;
            }
            // Raised after the lock is released, so handlers do not run while _devices is held.
            raise(HidEventType.OnDeviceRemoved, state.Info);
        }

        /// <summary>
        /// Keeps the device by its serial number and brings its DeviceInfo up to date.
        /// </summary>
        internal DeviceInfo addDevice(HidDevice device)
        {
            lock (_lock)
            {
                DeviceState state;
                if (!_devices.TryGetValue(device.SerialNumber, out state))
                {
                    state = new DeviceState {Info = new DeviceInfo {SerialNumber = device.SerialNumber}};
                    _devices[device.SerialNumber] = state;
                }
                // A device that comes back starts with its lights off.
                state.Device = device;
                state.Ring = state.Hook = state.Hold = false;
                state.Info.DeviceType = HidDeviceType.HidDevice;
                state.Info.ManufacturerName = device.ManufacturerName;
                state.Info.ProductName = device.ProductName;
                state.Info.FirmwareVersion = device.FirmwareVersion;
                state.Info.HwRev = device.HwRev;
                // Any VendorID other than ANTMAN_VID counts as Telstar.
                state.Info.PlatformType = device.Attributes.VendorID == HidConstants.ANTMAN_VID ? ProductType.Antman : ProductType.Telstar;
                return state.Info;
            }
        }

        private void OnInputReport(object sender, HidDataReceivedEventArgs e)
        {
            handleInputReport(e._device, e.DataBytes);
        }

        internal void handleInputReport(HidDevice device, byte[] data)
        {
            var upgrader = _upgrader;
            // The reference check catches the DFU device, and the serial check catches the same
            // device while it is still in normal mode.
            if (upgrader != null && upgrader.dfuHelper.isUpdateInProgress() &&
                (device == upgrader.device || device.SerialNumber == upgrader.SerialNumber))
            {
                upgrader.dfuHelper.handleInputReport(data);
                return;
            }

            var state = find(device.SerialNumber);
            if (state == null)
            {
                return;
            }
            var info = state.Info;

            // Reports are told apart by their leading bytes, and one that matches no branch is
            // dropped.
            if (data[0] == BUTTON_RPT_ID || data[0] == CALL_STATUS_RPT_ID)
            {
                info.LastReport = data;
                raise(HidEventType.DataReceived, info);
            }
            else if (data[0] == HidConstants.DEVICE_PARAM_PAGE && data[1] == HidConstants.DEVICE_PARAM_DEVICE_LOGGER)
            {
                // Everything after the two-byte header is log data, so a 64-byte report gives 62
                // bytes.
                info.LogData = data.Skip(2).ToArray();
                raise(HidEventType.OnDeviceLog, info);
            }
            else if (data[0] == HidConstants.DEVICE_PARAM_PAGE && data[1] == HidConstants.DEVICE_PARAM_BATTERY_STATUS)
            {
                // The third byte is stored as is, from 0 to 255. There is no separate battery
                // event; the noise-block event carries BatteryPercentage.
                info.BatteryPercentage = data[2];
                raiseNoiseBlock(info);
            }
            else if (data[0] == HidConstants.DEVICE_PARAM_PAGE && data[1] == HidConstants.DEVICE_PARAM_FIRMWARE_VERSION)
            {
                // Updates the info without raising an event. Trailing NUL padding is trimmed, so
                // {0x21, 0x83, '1', '.', '2', 0, 0} gives "1.2".
                info.FirmwareVersion = Encoding.ASCII.GetString(data, 2, data.Length - 2).TrimEnd('\0');
            }
            else if (data[0] == HidConstants.VEND_COMMAND_RPT_ID_2 && data[1] == HidConstants.MFG_AUDIO_TESTS &&
                     data[2] == HidConstants.GET_DSP_MOD_STATE && data[3] == (byte)DspAlgorithmType.NoiseBlock)
            {
                // Any non-zero fifth byte counts as enabled.
                info.NoiseBlockEnabled = data[4] != 0;
                raiseNoiseBlock(info);
            }
        }

        /// <summary>
        /// The events on which the program copies battery and noise-block state.
        /// </summary>
        private void raiseNoiseBlock(DeviceInfo info)
        {
            raise(info.NoiseBlockEnabled ? HidEventType.OnDeviceBtn3DbSet : HidEventType.OnDeviceBtn3DbClear, info);
        }

        private void raise(HidEventType eventType, DeviceInfo info)
        {
            OnDeviceEvent?.Invoke(new HidUpdateEvent(eventType, info));
        }

        private DeviceState find(string serial)
        {
            DeviceState state = null;
            lock (_lock)
            {
                // A null serial gives null instead of the ArgumentNullException that TryGetValue
                // would throw.
                if (serial != null)
                {
                    _devices.TryGetValue(serial, out state);
                }
            }
            return state;
        }

        private bool write(string serial, byte[] report)
        {
            var state = find(serial);
            var device = state == null ? null : state.Device;
            // False when the serial is unknown, the device is gone or the write fails, and callers
            // cannot tell which.
            return device != null && device.Write(report);
        }

        /// <summary>
        /// Opens the device at the path and reads its attributes, report lengths and strings;
        /// null when it cannot be opened.
        /// </summary>
        private static HidDevice OpenDevice(string devicePath)
        {
            var handle = NativeApi.CreateFile(devicePath, FileAccess.ReadWrite, FileShare.ReadWrite, IntPtr.Zero, FileMode.Open, 0u, IntPtr.Zero);
            if (handle == NativeApi.InvalidHandleValue)
            {
                LogHelper.Error("[{0:X12}][UsbManager::OpenDevice]Cannot open {1}, error {2}", 0, devicePath, Marshal.GetLastWin32Error());
                return null;
            }

            var attributes = new NativeApi.HIDD_ATTRIBUTES {Size = Marshal.SizeOf(typeof(NativeApi.HIDD_ATTRIBUTES))};
            NativeApi.HidD_GetAttributes(handle, ref attributes);
            var caps = new NativeApi.HIDP_CAPS();
            IntPtr preparsedData;
            // If the preparsed data cannot be had, caps stays zeroed, so report lengths read as 0.
            if (NativeApi.HidD_GetPreparsedData(handle, out preparsedData))
            {
                NativeApi.HidP_GetCaps(preparsedData, out caps);
                NativeApi.HidD_FreePreparsedData(preparsedData);
            }

            return new HidDevice
            {
                DevicePath = devicePath,
                Handle = handle,
                // Handle is closed by the device itself, so this one does not own it.
                Shandle = new SafeFileHandle(handle, false),
                Attributes = attributes,
                Caps = caps,
                RevisionNumber = attributes.VersionNumber.ToString("X4"),
                SerialNumber = readString((buffer, length) => NativeApi.HidD_GetSerialNumberString(handle, buffer, length)),
                ProductName = readString((buffer, length) => NativeApi.HidD_GetProductString(handle, buffer, length)),
                ManufacturerName = readString((buffer, length) => NativeApi.HidD_GetManufacturerString(handle, buffer, length)),
                FirmwareVersion = readString((buffer, length) =>
                    NativeApi.HidD_GetIndexedString(handle, HidConstants.TELSTAR_FIRMWARE_STRING_DESC_IDX, buffer, length)),
                HwRev = readString((buffer, length) => NativeApi.HidD_GetIndexedString(handle, HidConstants.TELSTAR_HW_REV_STRING_DESC_IDX, buffer, length)),
                PartNum = readString((buffer, length) => NativeApi.HidD_GetIndexedString(handle, HidConstants.TELSTAR_PART_NUM_STRING_DESC_IDX, buffer, length))
            };
        }

        private static string readString(Func<StringBuilder, int, bool> read)
        {
            // A failed read gives null, not an empty string, so SerialNumber and the other strings
            // may be null.
            var buffer = new StringBuilder(128);
            // The length is in bytes, two for each character.
            return read(buffer, buffer.Capacity * 2) ? buffer.ToString() : null;
        }

        #endregion

        public void Dispose()
        {
            if (_watcher != null)
            {
                _watcher.Dispose();
            }
            if (_upgrader != null)
            {
                _upgrader.Dispose();
            }
            lock (_lock)
            {
                foreach (var state in _devices.Values.Where(s => s.Device != null))
                {
                    state.Device.Dispose();
                }
            }
        }
    }
}
