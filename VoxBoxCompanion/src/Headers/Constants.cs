/*
 * Process-wide static values for the connected device, for update availability and progress, and
 * for update download locations, plus user-facing messages built from localized resources. Other
 * code sets and reads the flags and device details directly. The message getters read those values
 * each time they run, so a message reflects whatever is set at the moment it is requested.
 * DeviceQueue, in the same file, keeps up to five attached USB devices in arrival order behind one
 * shared instance and treats the first of them as current.
 */
using System.Deployment.Application;
using System.IO;
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Drawing;
using capp;

namespace VoxBoxCompanion.Headers
{
    internal static class Constants
    {
        /// <summary>
        /// Together with softwareUpdateAvailable, this decides whether TrayIcon returns the badge
        /// icon.
        /// </summary>
        public static bool firmwareUpdateAvailable = false;
        /// <summary>
        /// Also used as the bracketed prefix of the call-state queue's log lines.
        /// </summary>
        public static string connectedDeviceSerial { get; set; }
        /// <summary>
        /// Inserted into TextFwCurrentVersion. While it is null, String.Replace deletes the matched
        /// text instead of substituting it.
        /// </summary>
        public static string connectedDeviceFW { get; set; }
        public static string connectedDeviceHWRev { get; set; }
        public static int connectedDeviceBattery { get; set; }
        /// <summary>
        /// Inserted into TextFwUpgradeAvailable, as availableSwVersion is into
        /// TextSwUpgradeAvailable.
        /// </summary>
        public static string availableFwVersion { get; set; }
        public static string availableSwVersion { get; set; }
        public static string firmwareDescriptionMessage { get; set; }
        public static string softwareDescriptionMessage { get; set; }
        public static bool firmwareUpdateDone = false;
        public static bool firmwareUpdateInProgress = false;
        public static bool updateClosed { get; set; }
        public static bool softwareUpdateAvailable = false;
        public static bool softwareUpdateDone = false;
        public static bool softwareUpdateInProgress = false;
        public static bool connectedDeviceNoiseBlockEnabled { get; set; }

        public const string HelpCenter = "http://support.example/support/voice/voxbox.html";
        /// <summary>
        /// For a ClickOnce network deployment this is the deployment's current version. Otherwise
        /// it falls back to the executing assembly's version, so the two can differ for the same
        /// build.
        /// </summary>
        public static string bridgeSWVersion { get { if (!ApplicationDeployment.IsNetworkDeployed) { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); } else { return ApplicationDeployment.CurrentDeployment.CurrentVersion.ToString(); } } }

        public static string urlFirmware { get; set; }
        public static string urlFwMeta { get; set; }
        public static string urlSwMeta { get; set; }
        public static string urlSoftware { get; set; }

        public const string DEVICE_IMAGE_NAME = "TelStar.cab";
        /// <summary>
        /// Starts unsignaled. Because it is one shared static event, a single Set releases every
        /// waiter until someone calls Reset.
        /// </summary>
        public static ManualResetEventSlim checkUpdatedOnResetEvent = new ManualResetEventSlim(false);

        public static string upgradeSWPath
        {
            get
            {

                String fileName = "GarvoVikSetup.msi";
                // Creates the folder under the user's roaming application data if it is missing.
                // Reading this property therefore touches the file system and can throw when the
                // folder cannot be created.
                string folderPath = System.IO.Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Dratavia");
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }
                // The same folder path is rebuilt with the file name appended. The file at the
                // returned path may not exist yet.
                String filePath = System.IO.Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Dratavia", fileName);

                return filePath;
            }
        }

        /// <summary>
        /// Like the other text getters below, this reads the resource on every access, so it
        /// follows the current UI culture.
        /// </summary>
        public static string TextNoDeviceConnected
        {
            get
            {
                return Properties.Resources.CHECK_AVAILABLE_FIRMWARE_UPDATES;
            }
        }
        public static string TextSwUpToDate
        {
            get
            {
                return Properties.Resources.TELSTAR_BRIDGE_SW_UP_TO_DATE;
            }
        }
        public static string TextSwCurrentVersion
        {
            get
            {
                // Every occurrence of the text "1.4" in the resource is replaced by the running
                // version, and a leading space is added so the sentence can follow another one. A
                // resource without that text comes back unchanged apart from the space.
                return " " + Properties.Resources.CURRENTLY_SOFTWARE_VERSION.Replace("1.4", bridgeSWVersion);
            }
        }
        public static string TextFwUpToDate
        {
            get
            {
                return Properties.Resources.FIRMWARE_UP_TO_DATE;
            }
        }
        public static string TextFwCurrentVersion
        {
            get
            {
                // Built the same way as TextSwCurrentVersion, but uses the firmware version
                // reported by the connected device.
                return " " + Properties.Resources.CURRENTLY_FIRMWARE_VERSION.Replace("1.4", connectedDeviceFW);
            }
        }
        public static string TextSwUpgradeAvailable
        {
            get
            {
                string strTemp = Properties.Resources.TELSTAR_SOFTWARE_AVAILABLE_DOWNLOAD;
                // Replace would leave the text unchanged anyway when it has no match. If
                // availableSwVersion is null, Replace deletes the matched text.
                if (strTemp.Contains("1.6"))
                {
                    strTemp = strTemp.Replace("1.6", availableSwVersion);
                }
                return strTemp;
            }
        }
        public static string TextFwUpgradeAvailable
        {
            get
            {
                // Follows the same steps as TextSwUpgradeAvailable, using availableFwVersion.
                string strTemp = Properties.Resources.TELSTAR_FIRMWARE_AVAILABLE_DOWNLOAD;
                if (strTemp.Contains("1.6"))
                {
                    strTemp = strTemp.Replace("1.6", availableFwVersion);
                }
                return strTemp;
            }
        }
        /// <summary>
        /// Joins three resource sentences with single spaces.
        /// </summary>
        public static string fwUpdateFailed
        {
            get
            {
                return Properties.Resources.FIRMWARE_UPDATE_FAILED_DOWNLOAD + " " + Properties.Resources.REBOOT_VOXBOX + " " + Properties.Resources.PROBLEM_PERSISTS;
            }
        }
        public static string swUpdateFailed
        {
            get
            {
                return Properties.Resources.BRIDGE_SOFTWARE_UPDATE_FAILED;
            }
        }
        /// <summary>
        /// The starting text is kept and the resource sentences are added after it with no
        /// separator.
        /// </summary>
        public static string AppStartupFailed
        {
            get
            {
                string appStartupFailed = "Application failed to start.";
                appStartupFailed = appStartupFailed + Properties.Resources.APP_OPEN_FAILED + Properties.Resources.PROBLEM_PERSISTS;
                return appStartupFailed;
            }
        }
        public static string TextFirmwareUpgradeInProgress
        {
            get
            {
                return Properties.Resources.FIRMWARE_UPDATE_IN_PROGRESS;
            }
        }
        public static string TextSoftwareUpgradeInProgress
        {
            get
            {
                return Properties.Resources.SOFTWARE_UPDATE_IN_PROGRESS;
            }
        }
        public static string TextFirmwareUpgradeSuccessful
        {
            get
            {
                return Properties.Resources.FIRMWARE_UPDATE_COMPLETE;
            }
        }
        public static string TextSoftwareUpgradeSuccessful
        {
            get
            {
                return Properties.Resources.SOFTWARE_UPDATE_SUCCESSFULLY;
            }
        }

        public static Icon TrayIcon
        {
            get
            {
                Icon icon = Properties.Resources.VoxBoxIcon;
                // Either kind of pending update switches to the badge icon. With both flags false
                // the plain icon is returned.
                if (firmwareUpdateAvailable || softwareUpdateAvailable)
                {
                    icon = Properties.Resources.VoxBoxIconBadge;
                }
                return icon;
            }

        }

        public const int MIN_BATTERY_UPGRADE = 20;

    }

    /// <summary>
    /// Holds attached devices in arrival order, and the first entry is the one reported as current.
    /// Nothing here locks the list, so callers on different threads must coordinate their own
    /// access.
    /// </summary>
    internal class DeviceQueue
    {

        public DeviceQueue()
        {

        }
        /// <summary>
        /// Once five devices are held, AddDevice ignores every further call, including one whose
        /// serial is already in the list.
        /// </summary>
        private const int LIMIT = 5;
        /// <summary>
        /// GetInstance always returns this one object created at type load. The public constructor
        /// can still create separate, independent queues.
        /// </summary>
        private static readonly DeviceQueue _instance = new DeviceQueue();
        /// <summary>
        /// Last device handed out. AddDevice and getCurrentDeviceInfo set it, and RemoveDevice
        /// clears it only when the list is already empty.
        /// </summary>
        UsbLibrary.DeviceInfo current = null;
        private System.Collections.Generic.List<UsbLibrary.DeviceInfo> _deviceQ = new System.Collections.Generic.List<UsbLibrary.DeviceInfo>();
        public static DeviceQueue GetInstance()
        {
            return _instance;
        }
        /// <summary>
        /// Example: with [A, B] held, adding a new B replaces B in place and gives [A, B]. Adding C
        /// instead gives [A, B, C].
        /// </summary>
        public void AddDevice(UsbLibrary.DeviceInfo info)
        {
            if (_deviceQ.Count < LIMIT)
            {
                if (_deviceQ.Count > 0 && !string.IsNullOrEmpty(info.SerialNumber))
                {
                    // Serials are compared with string equality, so a difference in case counts as
                    // a different device.
                    int index = _deviceQ.FindIndex((UsbLibrary.DeviceInfo device) => device.SerialNumber == info.SerialNumber);
                    if (index != -1)
                    {
                        _deviceQ.RemoveAt(index);
                        // Replacing at the same index keeps the device's position, so the head
                        // reported by getCurrentDeviceInfo stays the same. current is not updated
                        // on this path.
                        _deviceQ.Insert(index, info);
                        return;
                    }
                }
                // Reached for a new serial, an empty serial or an empty list. Devices without a
                // serial are never merged, so each one takes its own slot.
                _deviceQ.Add(info);
                current = info;
                LogHelper.Debug("[{0:X12}][DeviceQueue::AddDevice]Devices Count : {1}, Current Device Serial : {2} ", 0, _deviceQ.Count, current.SerialNumber);
            }
        }
        /// <summary>
        /// Returns the earliest-added device still held, not the last one added, and overwrites
        /// current with it. Returns null when the list is empty.
        /// </summary>
        public UsbLibrary.DeviceInfo getCurrentDeviceInfo()
        {
            if (_deviceQ.Count > 0)
            {
                current = _deviceQ.First();
            }
            else
            {
                current = null;
            }
            return current;
        }
        /// <summary>
        /// Returns an empty string, never null, when no device is held.
        /// </summary>
        public string getCurrentSerialNumber()
        {
            string serialNumber;
            if (_deviceQ.Count > 0)
            {
                serialNumber = _deviceQ.First().SerialNumber;
            }
            else
            {
                serialNumber = "";
            }
            return serialNumber;
        }
        /// <summary>
        /// Removes only the first device whose serial matches. An unknown serial changes nothing,
        /// and current is left pointing at the removed device until getCurrentDeviceInfo runs.
        /// </summary>
        public void RemoveDevice(string SerialNumber)
        {
            if (_deviceQ.Count > 0)
            {
                int index = _deviceQ.FindIndex((UsbLibrary.DeviceInfo device) => device.SerialNumber == SerialNumber);
                if (index != -1)
                {
                    _deviceQ.RemoveAt(index);
                }
            }
            else
            {
                current = null;
            }
        }
        /// <summary>
        /// Leaves current as it was. The next getCurrentDeviceInfo call resets it to null.
        /// </summary>
        public void ClearQueue()
        {
            _deviceQ.Clear();
        }
        public int getDeviceCount()
        {
            return _deviceQ.Count;
        }
    }
}
