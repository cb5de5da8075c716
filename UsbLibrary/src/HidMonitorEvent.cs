/*
 * Event arguments describing one HID device by path, vendor and product IDs, revision and vendor
 * page, all fixed at construction and changeable only inside the library.
 */
using System;

namespace UsbLibrary
{
    public class HidMonitorEvent : EventArgs
    {
        public string DevicePath { get; internal set; }

        public int VID { get; internal set; }

        public int PID { get; internal set; }

        public string Revision { get; internal set; }

        public int VendorPage { get; internal set; }

        internal HidMonitorEvent(string deviceID, int vid, int pid, string revision, int vendorPage)
        {
            DevicePath = deviceID;
            VID = vid;
            PID = pid;
            Revision = revision;
            VendorPage = vendorPage;
        }
    }
}
