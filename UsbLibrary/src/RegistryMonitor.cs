using System;
using System.Threading;
using capp;

namespace UsbLibrary
{
    /// <summary>
    /// Watches two HKEY_LOCAL_MACHINE keys and their subkeys, each on a background thread:
    /// RegChanged is raised for the first key, RegChanged2 for the second.
    /// </summary>
    public class RegistryMonitor
    {
        private const string HKLM = @"HKEY_LOCAL_MACHINE\";
        private readonly string _key1;
        private readonly string _key2;
        private readonly ManualResetEvent _stop = new ManualResetEvent(false);

        public event EventHandler RegChanged;
        public event EventHandler RegChanged2;

        public RegistryMonitor(string key1, string key2)
        {
            _key1 = key1;
            _key2 = key2;
        }

        public void Start()
        {
            new Thread(() => Watch(_key1, () => RegChanged)) { IsBackground = true, Name = "RegistryMonitor:" + _key1 }.Start();
            new Thread(() => Watch(_key2, () => RegChanged2)) { IsBackground = true, Name = "RegistryMonitor:" + _key2 }.Start();
        }

        /// <summary>
        /// Ends both watches; each thread closes its key.
        /// </summary>
        public void Stop()
        {
            _stop.Set();
        }

        private void Watch(string key, Func<EventHandler> handler)
        {
            IntPtr hKey;
            var subKey = key.StartsWith(HKLM, StringComparison.OrdinalIgnoreCase) ? key.Substring(HKLM.Length) : key;
            var result = NativeApi.RegOpenKeyEx(NativeApi.HKEY_LOCAL_MACHINE, subKey, 0, NativeApi.KEY_READ, out hKey);
            if (result != 0)
            {
                LogHelper.Error("[{0:X12}][RegistryMonitor::Watch]Cannot open {1}, error {2}", 0, key, result);
                return;
            }

            using (var changed = new AutoResetEvent(false))
            {
                // Waits until the key, or any key below it, changes, or until Stop.
                while (NativeApi.RegNotifyChangeKeyValue(hKey, true, NativeApi.REG_NOTIFY_CHANGE_NAME | NativeApi.REG_NOTIFY_CHANGE_LAST_SET,
                           changed.SafeWaitHandle.DangerousGetHandle(), true) == 0
                       && WaitHandle.WaitAny(new WaitHandle[] {changed, _stop}) == 0)
                {
                    handler()?.Invoke(this, EventArgs.Empty);
                }
                NativeApi.RegCloseKey(hKey);
            }
            LogHelper.Info("[{0:X12}][RegistryMonitor::Watch]Stopped watching {1}", 0, key);
        }
    }
}
