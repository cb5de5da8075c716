/*
 * Watches WMI start and stop traces for all processes and compares each trace's ProcessName,
 * ignoring case, with the names given to the constructor. A match raises the event with the
 * caller's spelling of the name. Start must run before any event can be raised, and Dispose stops
 * and releases both watchers.
 */
using System;
using System.Linq;
using System.Management;

namespace VoxBoxCompanion.Utilities
{
    public delegate void ProcessEventHandler(string processName);

    /// <summary>
    /// Raises ProcessCreated and ProcessDeleted, with the name as given, when a process of one of
    /// the given executable names starts or stops (WMI process traces).
    /// </summary>
    public class SoftclientProcessWatcher : IDisposable
    {
        private readonly string[] processNames;
        private ManagementEventWatcher startWatcher;
        private ManagementEventWatcher stopWatcher;

        public event ProcessEventHandler ProcessCreated;
        public event ProcessEventHandler ProcessDeleted;

        public SoftclientProcessWatcher(params string[] names)
        {
            processNames = names;
        }

        public void Start()
        {
            // The query takes no names; the traces are filtered here.
            startWatcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM Win32_ProcessStartTrace"));
            startWatcher.EventArrived += (sender, e) => raise(ProcessCreated, e);
            startWatcher.Start();
            stopWatcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM Win32_ProcessStopTrace"));
            stopWatcher.EventArrived += (sender, e) => raise(ProcessDeleted, e);
            stopWatcher.Start();
        }

        private void raise(ProcessEventHandler handler, EventArrivedEventArgs e)
        {
            string traced = e.NewEvent.Properties["ProcessName"].Value as string;
            // For example, when watching "Skype.exe", a trace for "skype.exe" raises the event
            // with "Skype.exe". A null name matches nothing, and with duplicate names the first
            // one wins.
            string name = processNames.FirstOrDefault(n => string.Equals(n, traced, StringComparison.OrdinalIgnoreCase));
            // A matching trace with no subscriber is dropped.
            if (name != null && handler != null)
            {
                handler(name);
            }
        }

        public void Dispose()
        {
            foreach (ManagementEventWatcher watcher in new[] { startWatcher, stopWatcher })
            {
                if (watcher != null)
                {
                    watcher.Stop();
                    watcher.Dispose();
                }
            }
            // Clearing both fields makes a second Dispose, or a Dispose before Start, do nothing.
            startWatcher = stopWatcher = null;
        }
    }
}
