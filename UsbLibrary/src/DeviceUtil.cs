using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace UsbLibrary
{
    /// <summary>
    /// Reads vendor, product, revision and usage page from Windows hardware ids and device paths.
    /// </summary>
    public static class DeviceUtil
    {
        /// <summary>
        /// Ids as Windows gives them, e.g. "HID\VID_095D&amp;PID_0050&amp;REV_0100&amp;MI_03&amp;Col03" and
        /// "HID_DEVICE_UP:FFF1_U:0001"; the collection is the usage page. Values not found stay 0
        /// or null.
        /// </summary>
        public static void RetrieveDeviceProperties(string[] hardwareIds, out int vid, out int pid, out string revision, out int collection)
        {
            vid = pid = collection = 0;
            revision = null;

            foreach (var id in hardwareIds)
            {
                var match = Regex.Match(id, HidConstants.PATTERN_HID_DEVICE_VID_PID_REV, RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    vid = ParseHex(match.Groups[1].Value);
                    pid = ParseHex(match.Groups[2].Value);
                    revision = new string(id.Substring(match.Index + match.Length).TakeWhile(c => c != '&' && c != '\\').ToArray());
                }

                match = Regex.Match(id, HidConstants.PATTERN_HID_DEVICE_UP, RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    collection = ParseHex(match.Groups[1].Value);
                }
            }
        }

        public static bool IsDrataviaDevice(int vid, ProductType productType)
        {
            switch (productType)
            {
                case ProductType.Telstar:
                    return vid == HidConstants.TELSTAR_VID;
                case ProductType.Antman:
                    return vid == HidConstants.ANTMAN_VID;
                default:
                    return vid == HidConstants.TELSTAR_VID || vid == HidConstants.ANTMAN_VID;
            }
        }

        public static bool IsDrataviaDevice(string devPath, ProductType productType)
        {
            return IsDrataviaDevice(GetVid(devPath), productType);
        }

        public static bool IsSupportedVendorPage(int pid, int page)
        {
            int[] pages;
            return HidConstants.VendorPageCollection.TryGetValue(pid, out pages) && pages.Contains(page);
        }

        /// <summary>
        /// DFU for the products' upgrade-mode PIDs, else the normal device.
        /// </summary>
        public static HidDeviceType getDeviceType(string devPath)
        {
            var pid = GetPid(devPath);
            return pid == HidConstants.TELSTAR_PID_UPGRADE || pid == HidConstants.ANTMAN_PID_UPGRADE ? HidDeviceType.DFU : HidDeviceType.HidDevice;
        }

        public static int GetVid(string path)
        {
            return ParseHex(HidConstants.PatternVid.Match(path).Value);
        }

        public static int GetPid(string path)
        {
            return ParseHex(HidConstants.PatternPid.Match(path).Value);
        }

        /// <summary>
        /// Hex after an optional "vid_"/"pid_" prefix; 0 when there is none.
        /// </summary>
        private static int ParseHex(string text)
        {
            int value;
            return int.TryParse(Regex.Replace(text, HidConstants.PATTERN_VID_PID, "", RegexOptions.IgnoreCase), NumberStyles.HexNumber,
                CultureInfo.InvariantCulture, out value) ? value : 0;
        }
    }
}
