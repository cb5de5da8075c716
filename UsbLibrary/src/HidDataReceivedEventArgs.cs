/*
 * Event arguments carrying a received input report and the device that sent it.
 */
using System;

namespace UsbLibrary
{
    public class HidDataReceivedEventArgs : EventArgs
    {
        private readonly HidInReport _report;
        public HidDevice _device;

        public int Length => _report.Length;

        public byte[] DataBytes => _report.Bytes;

        public HidReportType Type => HidReportType.Input;

        internal HidDataReceivedEventArgs(HidDevice device, byte[] data)
        {
            _device = device;
            // The report copies data, so later reuse of the caller's buffer leaves it unchanged.
            _report = new HidInReport(data);
        }
    }
}
