/*
 * Watches for HID-class USB devices of one product type and raises arrival and removal events that
 * carry each device's "\\?\...#{HID interface GUID}" path. StartMonitoring starts two background
 * tasks. One is a WMI scan of the HID devices already present. The other hooks a registry monitor
 * whose two events either rebuild the device set from the HidUsb service Enum key (QueryRegistry)
 * or compare subkey counts of the product's HID enum key and rescan through WMI
 * (checkDeviceEnumRegistry). DeviceList holds the paths already reported, so each device is
 * announced once until QueryRegistry finds it gone, and every producer must build paths in the
 * same lowercase form for that deduplication to work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using System.Threading;
using Microsoft.Win32;
using System.IO;
using System.Security.AccessControl;
using System.Timers;
using Microsoft.Win32.SafeHandles;

using capp;

namespace UsbLibrary
{
    /// <summary>
    /// <para>
    /// 1.UsbWatcher is a library to detect USB devices for kit, Works for HID device class
    /// 2.It watches the registry for arrival and removal of the vendor's USB devices
    /// </para>
    /// 
    /// </summary>
    public class UsbWatcher : IDisposable
    {

        /// <summary>
        /// Raised on a task, thread-pool or timer thread, never on the caller of StartMonitoring;
        /// handlers in the add paths run while DeviceAddRemoveLock is held.
        /// </summary>
        public event OnChangeEvent OnDeviceArrival;
        public event OnChangeEvent OnDeviceRemoval;

        /// <summary>
        /// Its RegChanged event is routed to OnRegistryChangedEvent and RegChanged2 to
        /// OnNewRegistryChangedEvent once MoniterUsbDetectionInBackground runs.
        /// </summary>
        private RegistryMonitor monitor = new RegistryMonitor(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\services\HidUsb\Enum",
                @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Enum\HID");

        /// <summary>
        /// Task that subscribes to and starts the registry monitor; Dispose disposes it only when
        /// it has already finished, because Task.Dispose rejects a running task.
        /// </summary>
        private Task _usbMonitorTask;
        /// <summary>
        /// Lowercase interface paths already sent through OnDeviceArrival; matching is exact string
        /// equality, so the WMI scan and QueryRegistry must produce identical text for the same
        /// device.
        /// </summary>
        private List<string> DeviceList = new List<string>();

        private ProductType _productType;
        private bool _disposed;
        /// <summary>
        /// Last recorded subkey count of the normal HID enum key; growth above it signals a newly
        /// enumerated instance.
        /// </summary>
        private int HIDkeysPresent;
        /// <summary>
        /// Same counter for the DFU enum key, used only while DFUMonitor is true.
        /// </summary>
        private int DFUkeysPresent;
        /// <summary>
        /// Shared by both counters and left true until a scan is triggered, so a later change with
        /// no count growth still re-examines the subkeys.
        /// </summary>
        private bool keyAvailable = false;

        /// <summary>
        /// Guards DeviceList in the scan, sendInsertedEvent and the removal loop.
        /// </summary>
        private object DeviceAddRemoveLock = new object();
        /// <summary>
        /// When false, DFU instances are skipped by GetDevicePath and OnNewRegistryChangedEvent
        /// counts the normal key; set it before StartMonitoring so both see the same mode.
        /// </summary>
        public bool DFUMonitor = false;
        
        /// <summary>
        /// Only records the product type; nothing is watched until StartMonitoring.
        /// </summary>
        public UsbWatcher(ProductType productType)
        {
            _productType = productType;
        }

        /// <summary>
        /// Finalizer path: Dispose(false) only marks the watcher disposed and leaves the registry
        /// monitor untouched.
        /// </summary>
        ~UsbWatcher()
        {
            Dispose(false);
        }
        
        /// <summary>
        /// Both calls return at once; the startup scan and the registry monitor run concurrently
        /// and rely on DeviceList plus the lock to avoid double arrival events.
        /// </summary>
        public void StartMonitoring()
        {
         
            SearchForConnectedDevices();
            StartUsbMonitorTask();
       }

        /// <summary>
        /// Builds a substring filter for USB DeviceIDs, e.g. vendor "1234" and product "5678" give
        /// "USB\VID_1234&amp;PID_5678", vendor alone gives "USB\VID_1234", product alone gives
        /// "&amp;PID_5678" matched anywhere, and no arguments give "USB".
        /// </summary>
        public List<USBDeviceInfo> GetUSBDevices(string vendorID = null, string productID = null)
        {
            string queryString = "USB";

            if (vendorID != null && productID != null)
            {
                queryString += @"\VID_" + vendorID + @"&PID_" + productID;
            }
            else if (vendorID != null)
            {
                queryString += @"\VID_" + vendorID;
            }
            else if (productID != null)
            {
                // The product ID follows the vendor ID: "USB\VID_095D&PID_0050".
                queryString = "&PID_" + productID;
            }

            // The WMI LIKE clause narrows the query to USB-enumerated entities; the vendor/product
            // filter is applied client side in queryForUsbDevices.
            string wmiQuery = @"SELECT * FROM Win32_PnPEntity where DeviceID Like 'USB%'";
            List<USBDeviceInfo> devices = queryForUsbDevices(wmiQuery, queryString);
           

            return devices;
        }

        /// <summary>
        /// Some information that may be usefull from additional queries:
        /// 
        /// Win32_DesktopMonitor
        /// 
        /// Win32_DiskDrive
        /// 
        /// Win32_USBControllerDevice
        /// Associates a USB controller device to the USB devices hosted by this controller.
        /// 
        /// Win32_USBDevice
        /// Represents a USB device.
        /// 
        /// Win32_USBHub
        /// Represents a USB hub. 
        /// 
        /// </summary>
        private List<USBDeviceInfo> queryForUsbDevices(string queryString, string deviceCriteria)
        {
            // Stays null only for an empty query; otherwise the list is created before the try, so
            // a failure mid-enumeration returns the devices collected so far.
            List<USBDeviceInfo> devices = null;

            if (queryString.Length > 0)
            {
                // The hex-formatted 0 fills the identifier slot that every log line in this class
                // uses.
                LogHelper.Debug("[{0:X12}][UsbManager::queryForUsbDevices]Query : {1}", 0, queryString);
                devices = new List<USBDeviceInfo>();

                try
                {
                    // Win32_PnPEntity lives in the root\CIMV2 namespace.
                    using (ManagementObjectSearcher mos = new ManagementObjectSearcher(@"root\CIMV2", queryString))
                    using (ManagementObjectCollection moc = mos.Get())
                    {
                        if (moc != null)
                        {
                            foreach (ManagementObject mo in moc)
                            {
                                // A null criteria keeps every row; Contains is a case-sensitive
                                // ordinal match on the raw DeviceID, since lowercasing happens
                                // only when the field is copied.
                                if (deviceCriteria == null || (mo["DeviceID"].ToString().Contains(deviceCriteria)))
                                {
                                    // USBDeviceInfo is a struct, so each field is assigned
                                    // directly; a null WMI property makes ToString throw, which
                                    // ends the whole enumeration in the catch below.
                                    USBDeviceInfo device;
                                    device.Name = mo["Name"].ToString();
                                    device.Caption = mo["Caption"].ToString();
                                    device.Description = mo["Description"].ToString();
                                    device.Manufacturer = mo["Manufacturer"].ToString();
                                    // Only DeviceID is lowercased; the other fields keep WMI's
                                    // casing.
                                    device.DeviceID = mo["DeviceID"].ToString().ToLower();
                                    device.PNPDeviceID = mo["PNPDeviceID"].ToString();
                                    device.ClassGUID = mo["ClassGUID"].ToString();
                                    device.Service = mo["Service"].ToString();
                                    devices.Add(device);

                                }
                            }
                            moc.Dispose();
                        }
                    }

                }
                catch (Exception ex)
                {
                    LogHelper.Error("[{0:X12}][UsbWatcher::queryForUsbDevices]Failed to retrieve USB devices information using MBO query", 0);
                    LogHelper.Exception(ex);
                }

            }

            return devices;
        }

        /// <summary>
        /// Logs every field of each device; a null or empty list produces one debug line instead.
        /// </summary>
        public void printUSBDeviceInfo(List<USBDeviceInfo> devices)
        {
            if (devices != null && devices.Count > 0)
            {
                foreach (var device in devices)
                {
                    LogHelper.Debug("[{0:X12}][UsbManager::printUSBDeviceInfo] Device info :",0 );
                    LogHelper.Debug("Name\t: " + device.Name);
                    LogHelper.Debug("Caption\t: " + device.Caption);
                    LogHelper.Debug("Description\t: " + device.Description);
                    LogHelper.Debug("Manufacturer\t: " + device.Manufacturer);
                    LogHelper.Debug("DeviceID\t: " + device.DeviceID);
                    LogHelper.Debug("PNPDeviceID\t: " + device.PNPDeviceID);
                    LogHelper.Debug("ClassGUID\t: " + device.ClassGUID);
                    LogHelper.Debug("Service\t: " + device.Service);
                }
            }
            else
            {
                LogHelper.Debug("[{0:X12}][UsbWatcher::printUSBDeviceInfo]USBDeviceInfo is empty or null", 0);

            }
        }

        /// <summary>
        /// See if we missed any USB device insertion event, i.e. there were any HID class USB 
        /// devices at startup
        /// </summary>
        private void SearchForConnectedDevices()
        {
            // Fire-and-forget: the async void scan returns its thread at its first await, so this
            // task completes long before the scan ends, and failures are logged inside the scan.
            Task.Factory.StartNew(() =>
            {
                SearchForConnectedDevicesInBackGround();
            });
            
            
        }

        private void StartUsbMonitorTask()
        {
            // Kept so Dispose can release the task once it has completed.
            _usbMonitorTask = Task.Factory.StartNew(() =>
            {
                MoniterUsbDetectionInBackground();
            });
        }

        public void Dispose()
        {
            // Suppressing finalization after the managed cleanup stops the finalizer from running
            // Dispose(false) later.
            Dispose(true);
            GC.SuppressFinalize(this);
            LogHelper.Info("[{0:X12}][UsbWatcher::Dispose]Disposed", 0);
        }

        private void Dispose(bool disposing)
        {
            // Second and later calls do nothing.
            if (!_disposed)
            {
                if (disposing)
                {
                    LogHelper.Info("[{0:X12}][UsbWatcher::Dispose]Disposing", 0);

                    // The registry monitor stops and no longer reaches this watcher.
                    monitor.RegChanged -= OnRegistryChangedEvent;
                    // Unhooked before Stop so no change notification reaches this instance while
                    // the monitor shuts down.
                    monitor.RegChanged2 -= OnNewRegistryChangedEvent;
                    monitor.Stop();

                    if (_usbMonitorTask != null)
                    {
                        if (_usbMonitorTask.IsCompleted || _usbMonitorTask.IsCanceled || _usbMonitorTask.IsFaulted)
                        {
                            _usbMonitorTask.Dispose();
                        }
                    }
                    LogHelper.Info("[{0:X12}][UsbWatcher::Dispose]Dispose Done.", 0);

                }

                // _disposed is checked by the startup scan and the removal loop before they raise
                // events.
                _usbMonitorTask = null;
                _disposed = true;
            }
        }

        #region search for connected devices

        /// <summary>
        /// Subscribes to the registry monitor and starts watching the HID enumeration keys.
        /// </summary>
        private void MoniterUsbDetectionInBackground()
        {
            // Handlers are attached before Start so the first change after startup is delivered.
            monitor.RegChanged += new EventHandler(OnRegistryChangedEvent);
            monitor.RegChanged2 += new EventHandler(OnNewRegistryChangedEvent);
            monitor.Start();
        }
        /// <summary>
        /// See if we missed any USB device insertion event, i.e. there were any HID class USB 
        /// devices at startup
        /// </summary>
        public async void SearchForConnectedDevicesInBackGround()
        {
            try
            {
                ManagementObjectCollection deviceCollection = null;

                // HID-enumerated entities are the per-collection children whose instance ids
                // become interface paths.
                string querystring = @"SELECT * FROM Win32_PnPEntity where DeviceID Like 'HID%'";
                using (var searcher = new ManagementObjectSearcher(@"root\CIMV2", querystring))
                {
                    // The collection is fetched here and enumerated after the searcher is
                    // disposed.
                    deviceCollection = searcher.Get();
                }

                if (deviceCollection == null)
                {
                    return;
                }

                foreach (ManagementObject device in deviceCollection)
                {
                    try
                    {
                        // HardwareID is a string array; a null or non-array value skips the device
                        // silently.
                        var hardwareIds = device.GetPropertyValue("HardwareID");
                        if (hardwareIds != null && hardwareIds.GetType().IsArray)
                        {
                            string[] HardwareIDs =
                                ((Array)hardwareIds).Cast<object>().Select(x => x.ToString()).ToArray();

                            int Vid, Pid, Collection;
                            string Revision;
                            DeviceUtil.RetrieveDeviceProperties(HardwareIDs, out Vid, out Pid, out Revision, out Collection);
                            // The device must pass both the vendor/product-type check and the
                            // PID/collection check before it is reported.
                            if (!DeviceUtil.IsDrataviaDevice(Vid, _productType)  || !DeviceUtil.IsSupportedVendorPage(Pid,Collection))
                            {
                                continue;
                            }
                            string DevicePath = device["DeviceID"].ToString().ToLower();
                            LogHelper.Info("[{0:X12}][UsbWatcher::SearchForConnectedDevices]Device Props. VID = {1:X4}, PID = {2:X4}, Rev = {3}, Collection = {4:X4}",
                                      0, Vid, Pid, Revision, Collection);

                            // Turns an instance id into an interface path, e.g.
                            // "hid\vid_1234&pid_5678&mi_03&col03\7&1a2b&0&0002" becomes
                            // "\\?\hid#vid_1234&pid_5678&mi_03&col03#7&1a2b&0&0002#{guid}";
                            // Guid.ToString("B") yields lowercase braced hex, matching
                            // QueryRegistry's form.
                            DevicePath = @"\\?\" +(DevicePath.ToLower().Replace(@"\", "#")) + "#" + HidConstants.GUID_DEVINTERFACE_HID.ToString("B");

                            LogHelper.Info("[{0:X12}][UsbWatcher::SearchForConnectedDevices]Device found. Connected device id = {1}",
                                0, DevicePath);

                            try
                            {
                                // With no subscriber the device is not added to DeviceList, so a
                                // later registry change can still report it.
                                if (!_disposed && OnDeviceArrival != null)
                                {
                                    // Awaited inside the loop, so each matching device adds two
                                    // seconds before its open test, and the rest of the scan
                                    // continues on a thread-pool thread.
                                    await Task.Delay(2000);
                                    lock (DeviceAddRemoveLock)
                                    {
                                        // Skips paths already reported by QueryRegistry, a timer
                                        // retry or an earlier scan.
                                        if (!DeviceList.Contains(DevicePath))
                                        {
                                            LogHelper.Info("[{0:X12}][UsbWatcher::SearchForConnectedDevices]Sending OnDeviceArrival from SearchForConnectedDevices. Connected device id = {1}",
                                                0, DevicePath);
                                            // A device that cannot be opened yet is left out of
                                            // DeviceList so a later registry change or scan can
                                            // report it.
                                            if(IsDeviceAttached(DevicePath))
                                            {
                                                 DeviceList.Add(DevicePath);

                                                // Raised while the lock is held, so other threads'
                                                // add and remove paths wait until the handler
                                                // returns.
                                                OnDeviceArrival(this, new HidMonitorEvent(DevicePath, Vid, Pid, Revision, Collection));
                                                       
                                            }
                                       
                                        }
                                    }
                                }
                            }
                            catch (NullReferenceException nreex)
                            {
                                LogHelper.Error("[{0:X12}][UsbWatcher::SearchForConnectedDevices]Exception in usbwatcher", 0);
                                LogHelper.Exception(nreex);
                            }
                            catch (TypeInitializationException teex)
                            {
                                LogHelper.Error("[{0:X12}][UsbWatcher::SearchForConnectedDevices]TypeInitializationException in usbwatcher", 0);
                                LogHelper.Exception(teex);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any other failure for one device ends the loop with break, so the
                        // remaining devices are not examined in this scan.
                        LogHelper.Error("[{0:X12}][DeviceUtil::RetrieveDeviceProperties]Failed to retrieve 'HardwareID' from MBO", 0);
                        LogHelper.Exception(ex);
                        break;

                    }
                }
                // Released here only when the loop completes normally or breaks.
                deviceCollection.Dispose();
            }
            catch (Exception searchEx)
            {
                // Catches failures of the WMI query itself; the scan then simply reports nothing.
                LogHelper.Error("[{0:X12}][UsbWatcher::SearchForConnectedDevices]TypeInitializationException in usbwatcher", 0);
                LogHelper.Exception(searchEx);
            }
        }
        #endregion

        /// <summary>
        /// Sends OnDeviceArrival for a device that is not yet in the device list and can be opened.
        /// Returns true if the event was sent.
        /// </summary>
        private bool sendInsertedEvent(string deviceID, HidMonitorEvent hidEvent)
        {
            // All three conditions are checked under one lock, so a device reported concurrently
            // by the scan or a timer is not announced twice.
            lock (DeviceAddRemoveLock)
            {
                if (OnDeviceArrival != null && !DeviceList.Contains(deviceID) && IsDeviceAttached(deviceID)
                     )
                {
                    LogHelper.Info("[{0:X12}][UsbWatcher::sendInsertedEvent]Sending OnDeviceArrival. Device Props. VID = {1:X4}, PID = {2:X4}, Rev = {3}, Collection = {4:X4}",
                                       0, hidEvent.VID, hidEvent.PID, hidEvent.Revision, hidEvent.VendorPage);
                    DeviceList.Add(deviceID);
                    // A fresh event is built from the supplied one's properties with deviceID as
                    // its path; the return value tells whether it was sent.
                    OnDeviceArrival(this, new HidMonitorEvent(deviceID, hidEvent.VID, hidEvent.PID, hidEvent.Revision, hidEvent.VendorPage));
                    return true;

                }
            }

            return false;
        }

        /// <summary>
        /// Check if the device can be openned. If the device cannot be openned, we return false.
        /// </summary>
        /// <param name="DevicePath">device path</param>
        private bool IsDeviceAttached(string DevicePath)
        {
            // Result is true only when the path opens; any failure, including an exception, yields
            // false.
            bool bRslt = false;
            IntPtr handle;

            try
            {
                // Desired access 0 only queries the device, with read/write sharing and
                // open-existing mode, so opening succeeds only when the path resolves to a present
                // interface.
                handle = NativeApi.CreateFile(DevicePath, 0,
                    FileShare.ReadWrite, IntPtr.Zero, FileMode.Open, 0u, IntPtr.Zero);
                // ownsHandle is false, so disposing the SafeFileHandle does not close the native
                // handle; CloseHandle is called explicitly in both branches.
                SafeFileHandle readHandle = new SafeFileHandle(handle, false);

                // IsInvalid is true when CreateFile failed, meaning the interface is not present
                // or cannot be opened.
                if (readHandle == null || readHandle.IsInvalid || readHandle.IsClosed == true)
                {
                    if (handle != NativeApi.InvalidHandleValue)
                    {
                          NativeApi.CloseHandle(handle);
                    }
                    if (readHandle != null)
                    {
                        readHandle.Dispose();
                    }
                    LogHelper.Info("[{0:X12}][UsbWatcher::IsDeviceAttached] Not connected.", 0);
                }
                else
                {
                    readHandle.Dispose();
                      NativeApi.CloseHandle(handle);
                    bRslt = true;
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged; the device counts as not attached.
                LogHelper.Error("[{0:X12}][UsbWatcher::IsDeviceAttached] Exception : {1}", 0, ex.Message);
            }

            return bRslt;
        }

        /// <summary>
        /// Full reconciliation of reported devices against the HidUsb service Enum key on every
        /// RegChanged notification.
        /// </summary>
        public void OnRegistryChangedEvent(object sender, EventArgs e)
        {
            LogHelper.Info("[{0:X12}][UsbWatcher::OnRegistryChangedEvent]",  0);
            QueryRegistry();
        }

        /// <summary>
        /// Count-based check that can trigger a WMI rescan when instances appear under the
        /// product's HID enum key.
        /// </summary>
        public void OnNewRegistryChangedEvent(object sender, EventArgs e)
        {
            LogHelper.Info("[{0:X12}][UsbWatcher::OnNewRegistryChangedEvent]", 0);
            // DFUMonitor selects which enum key is counted, and each key keeps its own counter.
            // The keys are the watched product's, as in GetDevicePath.
            if (!DFUMonitor)
            {
                // Non-DFU mode counts instances of the product's interface 3, collection 3 HID
                // key, the same key GetDevicePath searches for non-DFU devices.
                checkDeviceEnumRegistry(@"SYSTEM\CurrentControlSet\Enum\HID\" + (_productType == ProductType.Antman ? "VID_047F&PID_1200" : "VID_095D&PID_0050") + "&MI_03&Col03",
                    ref HIDkeysPresent);
            }
            else
            {
                // DFU mode counts instances of the product's DFU-mode HID key.
                checkDeviceEnumRegistry(@"SYSTEM\CurrentControlSet\Enum\HID\" + (_productType == ProductType.Antman ? "VID_047F&PID_FF75" : "VID_095D&PID_0075"),
                    ref DFUkeysPresent);

            }

        }

        /// <summary>
        /// Phase one maps each HidUsb-bound USB instance to its HID interface path; phase two
        /// reports new paths, retrying on a timer when they cannot be opened yet, and reports
        /// removal of listed paths that are gone and unopenable.
        /// </summary>
        public void QueryRegistry()
        {
            // Each value under this key holds the USB instance id of a device bound to the HID
            // driver.
            string RegistryLocation = @"SYSTEM\CurrentControlSet\services\HidUsb\Enum";

            string[] deviceID = null;

            Dictionary<string, HidMonitorEvent> allDevicesList = new Dictionary<string, HidMonitorEvent>();
            // If the key is missing, enumKey is null, the first catch logs the resulting exception
            // with an empty list, and phase two treats every reported device as a removal
            // candidate.
            using (var enumKey = Registry.LocalMachine.OpenSubKey(RegistryLocation))
            {

                //1.get All Device List
                try
                { 
                foreach (var enumName in enumKey.GetValueNames())//retrieve services/HiDUsB/Enum key values-0 to count
                {
                    var devPath = enumKey.GetValue(enumName);//devPath is the value-"USB\VID_095D&PID_0050&MI_03\4&7aafe76&0&0000" OR "USB\VID_095D&PID_1150\8&37eef695&0&3"

                    // Entries whose instance id does not belong to the watched product type are
                    // ignored.
                    if (devPath != null && DeviceUtil.IsDrataviaDevice(devPath.ToString(), _productType))
                    {
                        // Resolves the USB instance to its HID child's hardware ids; for Antman a
                        // failed lookup is retried once with the Telstar key layout.
                        GetDevicePath(devPath.ToString(), DeviceUtil.getDeviceType(devPath.ToString()), _productType, out deviceID);

                        //for antman device type
                        if (deviceID == null && ProductType.Antman == _productType)
                            GetDevicePath(devPath.ToString(), DeviceUtil.getDeviceType(devPath.ToString()), ProductType.Telstar, out deviceID);

                        if (deviceID == null)
                        {
                            LogHelper.Error("[{0:X12}][UsbWatcher::QueryRegistry]Could not get device ID. Continuing....", 0);
                            continue;
                        }

                        int Vid, Pid, Collection;
                        string Revision;
                        DeviceUtil.RetrieveDeviceProperties(deviceID, out Vid, out Pid, out Revision, out Collection);

                        // Element 1 carries the HID instance path appended by GetDevicePath, e.g.
                        // "HID\VID_1234&PID_5678&MI_03&Col03\7&1a2b&0&0002" becomes
                        // "hid#vid_1234&pid_5678&mi_03&col03#7&1a2b&0&0002", the same shape the
                        // WMI scan builds.
                        string comparableID = deviceID[1].ToLower().Replace(@"\", "#");
                        string result = @"\\?\" + comparableID + "#" + HidConstants.GUID_DEVINTERFACE_HID.ToString("B");//name of path of replacing \ by # and \\?\ @ front and #{GUID of hid interface) appended at end

                        LogHelper.Info("[{0:X12}][UsbWatcher::QueryRegistry]AlldevicesList count : {1}, DeviceList Count : {2}, DeviceID : {3} ", 0, allDevicesList.Count(), DeviceList.Count, result);
                        // Dictionary.Add throws on a duplicate path, which ends phase one in the
                        // catch with the entries gathered so far.
                        allDevicesList.Add(result, new HidMonitorEvent(result, Vid, Pid, Revision, Collection));//cleaned up device path into device path array

                    }
                }

                }
                catch (Exception devExpt)
                {
                    LogHelper.Error("[{0:X12}][UsbWatcher::QueryRegistry]Exception in Prep Part, Message : {1}", 0, devExpt.Message);
                    // Logs the keys gathered before the failure, since phase two still runs with
                    // them.
                    if (allDevicesList != null && allDevicesList.Keys != null)
                    {
                        foreach (var key in allDevicesList.Keys)
                        {
                            LogHelper.Error("[{0:X12}][UsbWatcher::QueryRegistry]Exception AlldeviceList keys : {1}", 0, key.ToString());
                        }
                    }
                }

                try
                {
                    //2.detect which devices added and which devices removed

                    //for adding a device, see if new device is attached and send event, else retry on a timer
                    foreach (var newdevice in allDevicesList.Keys.ToList().Except(DeviceList))
                    {
                        
                        if (!(DeviceList.Contains(newdevice)))


                        {

                            // Captured by this device's timer closure, so each retrying device
                            // keeps its own attempt counter.
                            int count = 0;

                            LogHelper.Info("[{0:X12}][UsbWatcher::QueryRegistry]Device Addition Sending inserted event via sendInsertedEvent. Arrived device id = {1}",
                               0, newdevice);
                            // Immediate attempt; sendInsertedEvent repeats the open test and the
                            // duplicate check under the lock.
                            if (IsDeviceAttached(newdevice))
                            {
                                sendInsertedEvent(newdevice, allDevicesList[newdevice]);
                            }
                            else
                            {
                                // Interval is DEVICE_RECONNECT_TIMEOUT seconds converted to
                                // milliseconds; with AutoReset true it keeps firing on thread-pool
                                // threads after QueryRegistry has returned.
                                var timer = new System.Timers.Timer(HidConstants.DEVICE_RECONNECT_TIMEOUT * 1000);
                                timer.AutoReset = true;
                                timer.Elapsed += (source, e) =>
                                {
                                    LogHelper.Info("[{0:X12}][UsbWatcher::QueryRegistry]Device Addition Timer elapsed : Retry {1}", 0, count + 1);

                                    // Post-increment compares the old count, e.g. with
                                    // DEVICE_RECONNECT_ITERATIONS 3 ticks one to three try to open
                                    // and the fourth tick stops the timer.
                                    if (count++ >= HidConstants.DEVICE_RECONNECT_ITERATIONS)
                                    {
                                        LogHelper.Info("[{0:X12}][UsbWatcher::QueryRegistry]Device Addition Timer elapsed : Iterations complete {1}", 0, count);
                                        timer.AutoReset = false;
                                        timer.Elapsed += null;
                                        timer.Enabled = false;
                                        timer.Dispose();
                                        // The dictionary is shared by every timer created in the
                                        // same call, so clearing it makes those timers skip their
                                        // open attempts from then on.
                                        allDevicesList.Clear();
                                    }

                                    //check if data available in updated all devices list
                                    if (allDevicesList.Count > 0)
                                    {
                                        LogHelper.Info("[{0:X12}][UsbWatcher::QueryRegistry]Device Addition UsbLibrary timer block end",
                                        0);
                                        // On success the timer is stopped even if
                                        // sendInsertedEvent declines because the path was reported
                                        // elsewhere meanwhile.
                                        if (IsDeviceAttached(newdevice))
                                        {



                                            sendInsertedEvent(newdevice, allDevicesList[newdevice]);
                                            timer.AutoReset = false;
                                            timer.Elapsed += null;
                                            timer.Enabled = false;
                                            timer.Dispose();
                                        }


                                    }
                                };

                                // Starts the retry cycle; the first attempt comes one interval
                                // later.
                                timer.Enabled = true;
                            }

                        }

                    }



                    //update device list
                    List<string> removedSerialNumbers = null;
                    // Reported paths that are absent from the freshly built set are removal
                    // candidates.
                    removedSerialNumbers = DeviceList.Except(allDevicesList.Keys.ToList()).ToList();
                    if (removedSerialNumbers != null)//device removed(e.g-dratavia disconnected)
                    {
                        foreach (var removedSerialNumber in removedSerialNumbers)
                        {
                            lock (DeviceAddRemoveLock)//Always lock to protect shared resource from multiple users.
                            {
                                LogHelper.Info("[{0:X12}][UsbWatcher::QueryRegistry, Device Removal]Trying to remove device {1}", 0, removedSerialNumber);
                                // A path that still opens is kept and re-checked on the next
                                // registry change.
                                if (IsDeviceAttached(removedSerialNumber) == false)
                                {
                                    if (!_disposed && OnDeviceRemoval != null)
                                    {
                                        // The removal event carries VID and PID parsed from the
                                        // path, a null revision and collection 1.
                                        OnDeviceRemoval(this, new HidMonitorEvent(removedSerialNumber, DeviceUtil.GetVid(removedSerialNumber), DeviceUtil.GetPid(removedSerialNumber), null, 1));
                                    }
                                    // Dropping the path lets a later re-arrival be reported again.
                                    DeviceList.Remove(removedSerialNumber);
                                }

                            }


                        }

                    }


                }
                catch (Exception devExpt)
                {
                    LogHelper.Error("[{0:X12}][UsbWatcher::QueryRegistry]Exception in Device Add/remove part. Message : {1}", 0, devExpt.Message);
                }

            }
        }

        /// <summary>
        /// Maps a USB instance id to the HardwareID array of its HID child: it finds the matching
        /// instance under the product's USB key, reads its ParentIdPrefix, then picks the HID child
        /// whose name shares that prefix part and has a DeviceDesc. deviceID stays null when
        /// nothing matches, DFU is not monitored, or an exception is caught.
        /// </summary>
        public void GetDevicePath(string comparableID, HidDeviceType deviceType, ProductType product, out string[] deviceID)
        {
            // Non-DFU devices are looked up under the product's interface 3 USB key and its
            // collection 3 HID key.
            string MasterUsbComparableID = @"SYSTEM\CurrentControlSet\Enum\USB\" + (product == ProductType.Antman ?
                "VID_047F" : "VID_095D") + "&" + (product == ProductType.Antman ? "PID_1200" : "PID_0050") + "&MI_03";
            string hidMasterUsbComparableId = @"SYSTEM\CurrentControlSet\Enum\HID\" + (product == ProductType.Antman ?
                "VID_047F" : "VID_095D") + "&" + (product == ProductType.Antman ? "PID_1200" : "PID_0050") + "&MI_03&Col03";
            string masterKey = null;
            deviceID = null;

            try
            {
                if (deviceType == HidDeviceType.DFU)
                {
                    if (!DFUMonitor)
                    {
                        LogHelper.Warn("[{0:X12}][UsbWatcher::GetDevicePath]No DFU Monitor. Continuing...", 0);
                        return;
                    }
                    // DFU devices use whole-device keys with no interface or collection suffix.
                    MasterUsbComparableID = @"SYSTEM\CurrentControlSet\Enum\USB\" + (product == ProductType.Antman ?
                        @"VID_047F&PID_FF75" : @"VID_095D&PID_0075");
                    hidMasterUsbComparableId = @"SYSTEM\CurrentControlSet\Enum\HID\" + (product == ProductType.Antman ?
                           @"VID_047F&PID_FF75" : @"VID_095D&PID_0075");

                    // For DFU the whole instance segment is the key, e.g.
                    // "USB\VID_1234&PID_5678\8&1a2b&0&3" gives "8&1a2b&0&3".
                    var idParts = comparableID.Split('\\');
                    if (idParts.Count() >= 3)
                        masterKey = idParts[2];

                }
                else
                {
                    // For interface instances the second &-part is used, e.g. "7&1a2b&0&0000"
                    // gives "1a2b"; fewer than three backslash parts throws and ends in the catch.
                    var idParts = comparableID.Split('\\');
                    string subItem = idParts[2];
                    var splitArray = subItem.Split('&');
                    if (splitArray.Count() >= 2)
                        masterKey = splitArray[1];
                }


                if (masterKey != null)
                {
                    using (var masterUsbKey = Registry.LocalMachine.OpenSubKey(MasterUsbComparableID))
                    {
                        foreach (var subKeyName in masterUsbKey.GetSubKeyNames())
                        {
                            var keyMasterKey = subKeyName;
                            // Only for the enum's default device type is the subkey name cut to
                            // its second &-part; other types compare the full subkey name,
                            // matching the whole-segment DFU key.
                            if (deviceType == default(HidDeviceType))
                            {
                                var temp = subKeyName.Split('&');
                                if (temp.Count() > 1)
                                    keyMasterKey = subKeyName.Split('&')[1];

                            }
                            if (keyMasterKey.Equals(masterKey))
                            {
                                // ParentIdPrefix is the prefix Windows gives child instance ids,
                                // e.g. "7&1a2b&0" yields "1a2b"; a missing value makes ToString
                                // throw into the catch.
                                var parentIdPrefix = (masterUsbKey.OpenSubKey(subKeyName) != null) ?
                                    masterUsbKey.OpenSubKey(subKeyName).GetValue(@"ParentIdPrefix").ToString().Split('&')[1] : null;
                                if (parentIdPrefix != null)
                                {
                                    using (var hidMasterUsbKey = Registry.LocalMachine.OpenSubKey(hidMasterUsbComparableId))
                                    {
                                        if (hidMasterUsbKey != null)
                                        {
                                            foreach (var hidSubKeyName in hidMasterUsbKey.GetSubKeyNames())
                                            {
                                                // Accepts the HID child whose second name part
                                                // equals that prefix part and whose DeviceDesc is
                                                // present, e.g. subkey "7&1a2b&0&0002".
                                                if (hidSubKeyName.Split('&')[1].Equals(parentIdPrefix) &&
                                                    hidMasterUsbKey.OpenSubKey(hidSubKeyName) != null &&
                                                    (hidMasterUsbKey.OpenSubKey(hidSubKeyName).GetValue(@"DeviceDesc") != null))
                                                {
                                                    deviceID = (string[])hidMasterUsbKey.OpenSubKey(hidSubKeyName).GetValue("HardwareID");
                                                    // Appends the child's subkey name so element 1
                                                    // becomes the full HID instance path QueryRegistry
                                                    // converts into an interface path.
                                                    deviceID[1] += "\\" + hidSubKeyName;
                                                    return;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and not rethrown; callers only test deviceID for null.
                LogHelper.Error("[{0:X12}][UsbWatcher::GetDevicePath]Exception message: {1}", 0, e.Message);
            }
        }

        /// <summary>
        /// Triggers a WMI rescan when the key gains instances that all carry DeviceDesc, and
        /// records the new subkey count so only later growth triggers again.
        /// </summary>
        public void checkDeviceEnumRegistry(string keyName, ref int keysPresent)
        {
            RegistryKey hidDeviceEnumKey = null;

            try
            {
                // OpenSubKey returns null for a missing key, which the null check below handles.
                hidDeviceEnumKey = Registry.LocalMachine.OpenSubKey(keyName);
            }
            catch (KeyNotFoundException)
            {
                LogHelper.Debug("[{0:X12}][UsbWatcher::checkDeviceEnumRegistry]Key Not Found", 0);
                return;
            }
            if (hidDeviceEnumKey != null)
            {
                LogHelper.Debug("[{0:X12}][UsbWatcher::checkDeviceEnumRegistry]Value of key is : {1}", 0, hidDeviceEnumKey.ToString());
                LogHelper.Debug("[{0:X12}][UsbWatcher::checkDeviceEnumRegistry] Registry Present, Kye Subcount : {1}, present subcount : {2}", 0,
                        hidDeviceEnumKey.SubKeyCount, keysPresent);


                // e.g. keysPresent 0 and one subkey sets keyAvailable; an unchanged count leaves
                // it as earlier calls set it.
                if ((hidDeviceEnumKey.SubKeyCount > keysPresent) && (hidDeviceEnumKey.SubKeyCount >= 1))
                {
                    keyAvailable = true;
                }

                if (keyAvailable)
                {
                    LogHelper.Debug("[{0:X12}][UsbWatcher::checkDeviceEnumRegistry] Device Added in Registry", 0);
                    List<RegistryKey> hiddevEnumsubKey = new List<RegistryKey>();

                    foreach (string Name in hidDeviceEnumKey.GetSubKeyNames())
                    {
                        // Subkeys are opened read-only.
                        RegistryKey keyvalue = hidDeviceEnumKey.OpenSubKey(Name, RegistryKeyPermissionCheck.ReadSubTree,
                                RegistryRights.ExecuteKey);
                        if (keyvalue != null)
                        {
                            LogHelper.Debug("[{0:X12}][UsbWatcher::checkDeviceEnumRegistry]child subkeys count : {1}, child values count : {2}", 0,
                                    keyvalue.SubKeyCount, keyvalue.ValueCount);
                            // DeviceDesc marks an instance whose setup has written its
                            // description; the first subkey without it abandons this pass.
                            if (keyvalue.GetValue("DeviceDesc") != null)
                            {
                                hiddevEnumsubKey.Add(keyvalue);

                            }
                            else
                            {
                                hiddevEnumsubKey.Clear();
                                if (keysPresent > 0)
                                {
                                    // Lowering the count lets the next change retry, e.g.
                                    // keysPresent 2 drops to 1, so two subkeys again exceed it.
                                    keysPresent--;
                                }
                                break;
                            }
                        }
                    }

                    if (hiddevEnumsubKey.Count > 0)
                    {
                        LogHelper.Info("[{0:X12}][UsbWatcher::checkDeviceEnumRegistry] Found Keys, calling SearchForConnectedDevices", 0);

                        // The rescan deduplicates against DeviceList, so already reported devices
                        // are not announced again.
                        SearchForConnectedDevices();
                        keyAvailable = false;
                        // Recording the current count makes only further growth set keyAvailable
                        // again.
                        keysPresent = hidDeviceEnumKey.SubKeyCount;
                    }
                }
            }
        }

        /// <summary>
        /// Logs every property of a WMI object, joining array values with commas.
        /// </summary>
        private void printProps(ManagementBaseObject mbo)
        {
            LogHelper.Debug("=====================[UsbWatcher::printProps]=========================");

            foreach (PropertyData property in mbo.Properties)
            {
                if (property.Value != null && property.Value.GetType().IsArray)
                {
                    string[] values = (from object x in (Array)property.Value
                                       select x.ToString()).ToArray();
                    LogHelper.Debug("{0} - [{1}]", property.Name, String.Join(", ", values));
                }
                else
                {
                    LogHelper.Debug("{0} - {1}", property.Name, property.Value);
                }
            }
        }
    }

}
