/*
 * Collects the vocabulary for two USB HID device families: vendor and product IDs, report IDs,
 * command bytes, ready-made two-byte output reports, and regular expressions that pull VID, PID
 * and serial out of Windows device ID strings. Beside it sit two small carriers: a struct wrapping
 * one byte array and a class of public fields describing a device event. The output report arrays
 * are built from the byte constants at type initialization, so changing a constant changes every
 * report that uses it. UPDATE_TIMEOUT is the only member with logic. It reads the registry on
 * every access and falls back to 10.
 */
#region

using System;

#endregion

namespace UsbLibrary
{
    #region Structs

    /// <summary>
    /// Wraps a byte array without copying it. getData returns that same array, so callers share it
    /// and can change it. A default instance holds null.
    /// </summary>
    internal struct UsbHexRecord
    {
        private byte[] _data;

        public UsbHexRecord(byte[] data)
        {
            _data = data;
        }

        public byte[] getData()
        {
            return _data;
        }
    }

    /// <summary>
    /// Plain carrier of device identity with no validation. Fields left unset are 0 for the ints
    /// and null for the strings.
    /// </summary>
    internal class UsbEventInfo
    {
        public string deviceID;
        public string revision;
        public string serial;
        public int vid;
        public int pid;
        public int usagePage;
    }

    #endregion

    internal static class HidConstants
    {
        #region Message codes, private, internal

        public const int EOF = -1;
        public const byte SOH = 1;
        public const byte EOT = 4;
        public const byte DLE = 0x10;

        public const int TELSTAR_VID = 0x095d;
        public const int TELSTAR_PID = 0x0050;
        public const int TELSTAR_PID_UPGRADE = 0x0075;
        public const int TELSTAR_NORMAL_MODE_VENDOR_PAGE = 0xFFF1;
        public const int TELSTAR_UPGRADE_MODE_VENDOR_PAGE = 0xFF00;

        public const int ANTMAN_VID = 0x047f;
        public const int ANTMAN_PID = 0x1200;
        public const int ANTMAN_PID_UPGRADE = 0xFF75;
        public const int ANTMAN_NORMAL_MODE_VENDOR_PAGE = 0xFFA2;
        public const int ANTMAN_UPGRADE_MODE_VENDOR_PAGE = 0xFF00;

        public const byte COMMAND_TYPE_UPDATE = 0x50;
        public const byte COMMAND_TYPE_LOGGER = 0x60;
        public const byte COMMAND_TYPE_BATTERY = 0x70;
        public const byte COMMAND_TYPE_GET_STRING = 0x80;

        public const byte MFG_AUDIO_TESTS = 0xC0;
        public const byte DISABLE_ALGORITHMS = 0x00;
        public const byte SELECT_MIC = 0x01;
        public const byte ENABLE_ALGORITHMS = 0x02;
        public const byte GET_DSP_MOD_STATE = 0x0D;

        public const byte VEND_RING_RPT_ID = 0x13;
        public const byte VEND_MUTE_RPT_ID = 0x14;
        public const byte VEND_HOOK_RPT_ID = 0x15;
        public const byte VEND_MODE_RPT_ID = 0x16;
        public const byte VEND_HOLD_RPT_ID = 0x17;
        public const byte VEND_COMMAND_RPT_ID = 0x20;
        public const byte VEND_MODE_FEAT_RPT_ID = 0x30;
        public const byte VEND_COMMAND_RPT_ID_2 = 0x22;

        public const byte DEVICE_PARAM_PAGE = 0x21;
        public const byte DEVICE_PARAM_DEVICE_LOGGER = 0x63;
        public const byte DEVICE_PARAM_BATTERY_STATUS = 0x70;
        public const byte DEVICE_PARAM_BATTERY_HEALTH = 0x71;
        public const byte DEVICE_PARAM_FIRMWARE_VERSION = 0x83;

        public const byte STD_RING_RPT_ID = 0x03;
        public const byte STD_MUTE_RPT_ID = 0x04;
        public const byte STD_HOOK_RPT_ID = 0x05;
        public const byte ON = 0x01;
        public const byte OFF = 0x00;

        public const byte UPDATE_TRIGGER = 0x00;
        public const byte UPDATE_RESET = 0x01;

        public const byte BATTERY_CMD_STATUS = 0x00;
        public const byte BATTERY_CMD_HEALTH = 0x01;

        /// <summary>
        /// Each array is a report ID followed by an ON or OFF byte; for example MUTE_ON is {0x14,
        /// 0x01}. Only the references are readonly, so writing an element would change it for every
        /// user.
        /// </summary>
        public static readonly byte[] RING_ON = {VEND_RING_RPT_ID, ON};
        public static readonly byte[] RING_OFF = {VEND_RING_RPT_ID, OFF};
        public static readonly byte[] MUTE_ON = {VEND_MUTE_RPT_ID, ON};
        public static readonly byte[] MUTE_OFF = {VEND_MUTE_RPT_ID, OFF};
        public static readonly byte[] OFFHOOK_ON = {VEND_HOOK_RPT_ID, ON};
        public static readonly byte[] OFFHOOK_OFF = {VEND_HOOK_RPT_ID, OFF};
        public static readonly byte[] HOLD_ON = {VEND_HOLD_RPT_ID, ON};
        public static readonly byte[] HOLD_OFF = {VEND_HOLD_RPT_ID, OFF};

        public const byte FEATURE_DEVICE_STATUS = 0x10;
        public const byte DEVICE_READY = 0xF1;
        public const byte DEVICE_READY_ACK = 0xF2;
        public const byte DEVICE_DOWNLOAD_COMPLETE_ACK = 0xF3;
        public const byte DEVICE_PSOC_UPGRADE_COMPLETE_ACK = 0xF4;

        /// <summary>
        /// Unlike the vendor reports above, this starts with 0x00 rather than a report ID constant,
        /// followed by DEVICE_READY_ACK (0xF2).
        /// </summary>
        public static readonly byte[] OUTPUT_REPORT_HOST_READY = {0x00, DEVICE_READY_ACK};

        /// <summary>
        /// BitConverter.GetBytes on an int yields four bytes in machine byte order. Only element 0
        /// is used below, and on a little-endian machine that is 0x63.
        /// </summary>
        public static readonly byte[] COMMAND_DEVICE_LOGGER_START = BitConverter.GetBytes(0x63);

        /// <summary>
        /// VEND_COMMAND_RPT_ID 0x20 plus the command's low byte gives {0x20, 0x63}. The stop,
        /// trigger and reset reports follow the same pattern: {0x20, 0x64}, {0x20, 0x50} and {0x20,
        /// 0x51}.
        /// </summary>
        public static readonly byte[] OUTPUT_REPORT_DEVICE_LOGGER_START = {VEND_COMMAND_RPT_ID, COMMAND_DEVICE_LOGGER_START[0]};

        public static readonly byte[] COMMAND_DEVICE_LOGGER_STOP = BitConverter.GetBytes(0x64);

        public static readonly byte[] OUTPUT_REPORT_DEVICE_LOGGER_STOP = {VEND_COMMAND_RPT_ID, COMMAND_DEVICE_LOGGER_STOP[0]};

        public static readonly byte[] COMMAND_UPDATE_TRIGGER = BitConverter.GetBytes(0x50);

        public static readonly byte[] OUTPUT_REPORT_UPDATE_TRIGGER = {VEND_COMMAND_RPT_ID, COMMAND_UPDATE_TRIGGER[0]};

        public static readonly byte[] COMMAND_UPDATE_RESET = BitConverter.GetBytes(0x51);

        public static readonly byte[] OUTPUT_REPORT_UPDATE_RESET = {VEND_COMMAND_RPT_ID, COMMAND_UPDATE_RESET[0]};

        /// <summary>
        /// Query reports pair VEND_COMMAND_RPT_ID with a parameter byte. SERIAL uses
        /// COMMAND_TYPE_GET_STRING (0x80), and BTMAC uses the literal 0x84.
        /// </summary>
        public static readonly byte[] FW_VERSION = {VEND_COMMAND_RPT_ID, DEVICE_PARAM_FIRMWARE_VERSION};
        public static readonly byte[] SERIAL = {VEND_COMMAND_RPT_ID, COMMAND_TYPE_GET_STRING};
        public static readonly byte[] BTMAC = {VEND_COMMAND_RPT_ID, 0x84};
        public static readonly byte[] BATTERY_STATUS = {VEND_COMMAND_RPT_ID, DEVICE_PARAM_BATTERY_STATUS};
        public static readonly byte[] BATTERY_HEALTH = {VEND_COMMAND_RPT_ID, DEVICE_PARAM_BATTERY_HEALTH};

        public static readonly Guid GUID_DEVINTERFACE_HID = new Guid("4D1E55B2-F16F-11CF-88CB-001111000030");

        /// <summary>
        /// These patterns are case-insensitive and unanchored. Each finds the first "vid_" or
        /// "pid_" followed by four letters or digits anywhere in a string, such as VID_095D inside
        /// a full device path.
        /// </summary>
        public static readonly System.Text.RegularExpressions.Regex PatternVid =
            new System.Text.RegularExpressions.Regex("vid_[0-9A-Z]{4}", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        public static readonly System.Text.RegularExpressions.Regex PatternPid =
            new System.Text.RegularExpressions.Regex("pid_[0-9A-Z]{4}", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        public const string WIN_DEVICE_ID = "DeviceID";

        public const string PATTERN_VID_PID = @"^(vid|pid)_";
        /// <summary>
        /// Group 1 captures the VID and group 2 the PID, so HID\VID_095D&amp;PID_0050&amp;REV_0100
        /// yields 095D and 0050.
        /// </summary>
        public const string PATTERN_HID_DEVICE_VID_PID_REV = @"HID\\VID_([0-9A-Z]{4})&PID_([0-9A-Z]{4})&REV_";
        /// <summary>
        /// The pattern is anchored at both ends, so the serial must be exactly 12 letters or digits
        /// with nothing after it.
        /// </summary>
        public const string PATTERN_USB_DEVICE_VID_PID_SERIAL = @"^USB\\VID_([0-9A-Z]{4})&PID_([0-9A-Z]{4})\\([0-9A-Z]{12})$";
        /// <summary>
        /// Group 1 is HID and group 2 is the whole VID/PID segment. Group 3 is set for the form
        /// with MI_ and Col, group 4 for the plain form, and group 5 holds everything after the
        /// following backslash.
        /// </summary>
        public const string PATTERN_USB_DEVICE_ID = @"^(HID)\\((VID_[0-9A-Z]{4}&PID_[0-9A-Z]{4}&MI_[0-9A-Z]{2}&Col[0-9A-Z]{2})|(VID_[0-9A-Z]{4}&PID_[0-9A-Z]{4}))\\(.*)$";
        public const string PATTERN_HID_DEVICE_UP = @"HID_DEVICE_UP:([0-9A-Z]{4})_U:[0-9A-Z]{4}";

        /// <summary>
        /// These are the numeric IDs above written as uppercase text, so 0x095d becomes VID_095D.
        /// </summary>
        public const string TELSTAR_VID_QUERY = "VID_095D";
        public const string TELSTAR_PID_QUERY = "PID_0050";
        public const string TELSTAR_PID_UPGRADE_QUERY = "PID_0075";

        public const string ANTMAN_VID_QUERY = "VID_047F";
        public const string ANTMAN_PID_QUERY = "PID_1200";
        public const string ANTMAN_PID_UPGRADE_QUERY = "PID_FF75";

        /// <summary>
        /// The key is the product ID alone, not the VID. The four PIDs differ, so the initializer,
        /// which would throw on a duplicate key, succeeds. Both upgrade PIDs map to 0xFF00.
        /// </summary>
        public static readonly System.Collections.Generic.Dictionary<int, int[]> VendorPageCollection = new System.Collections.Generic.Dictionary<int, int[]>
        {
            {TELSTAR_PID, new [] {TELSTAR_NORMAL_MODE_VENDOR_PAGE}},
            {TELSTAR_PID_UPGRADE, new [] {TELSTAR_UPGRADE_MODE_VENDOR_PAGE}},
            {ANTMAN_PID, new [] {ANTMAN_NORMAL_MODE_VENDOR_PAGE}},
            {ANTMAN_PID_UPGRADE, new [] {ANTMAN_UPGRADE_MODE_VENDOR_PAGE}}
        };

        public const int TELSTAR_HEADER_IMAGE_LABEL_SIZE = 32;
        public const int TELSTAR_HEADER_IMAGE_DELIMITER_SIZE = 1;
        public const int TELSTAR_HEADER_FRAME_PREFIX_SIZE = 1;

        public const int TELSTAR_FIRMWARE_STRING_DESC_IDX = 0x42;
        public const int TELSTAR_HW_REV_STRING_DESC_IDX = 0x43;
        public const int TELSTAR_PART_NUM_STRING_DESC_IDX = 0x44;

        /// <summary>
        /// These are static but not readonly, so any code can change them at run time.
        /// </summary>
        public static int DEVICE_RECONNECT_ITERATIONS = 3;
        public static int DEVICE_RECONNECT_TIMEOUT = 3;

        /// <summary>
        /// Reads VOXBOX_UPGRADE_TIMEOUT under the native key, then under Wow6432Node, and returns
        /// the first non-zero value. A missing key or value, a zero, or a string that fails to
        /// parse or overflows a short ends at 10. For example, "30" under the first key returns 30,
        /// and no keys at all returns 10.
        /// </summary>
        public static int UPDATE_TIMEOUT
        {
            get
            {
                var timeout = 0;

                try
                {
                    var keyHKLM = @"SOFTWARE\Dratavia\Dratavia® VoxBox™ Companion";
                    using (var baseReg = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyHKLM))
                    {
                        if (baseReg != null)
                        {
                            // A missing value reads as zero, so the Wow6432Node key is tried next.
                            timeout = Convert.ToInt16(baseReg.GetValue("VOXBOX_UPGRADE_TIMEOUT") as string);

                            // Only zero counts as unset, so a negative stored value is returned as
                            // it is.
                            if (timeout != 0)
                                return timeout;
                        }
                    }

                    keyHKLM = @"SOFTWARE\Wow6432Node\Dratavia\Dratavia® VoxBox™ Companion";
                    using (var baseReg = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyHKLM))
                    {
                        if (baseReg != null)
                        {
                            // short.Parse throws on a null or non-numeric string. The catch below
                            // absorbs the exception and timeout stays 0, so finally sets it to 10.
                            timeout = short.Parse(baseReg.GetValue("VOXBOX_UPGRADE_TIMEOUT") as string);

                            if (timeout != 0)
                                return timeout;
                        }
                    }
                }
                catch (Exception e)
                {
                    // Exceptions are written to the console and not rethrown, so callers always
                    // get a value.
                    Console.Write("Exception message {0}", e.Message);
                }
                finally
                {
                    // When a return inside try has already run, timeout is non-zero. This line
                    // therefore only matters on paths that reach the final return.
                    if (timeout == 0)
                        timeout = 10;
                }

                return timeout;
            }
        }

        #endregion
    }
}
