/*
 * Watches for four executable names starting and exiting and updates HIDManagementInterface for
 * the PSoftClients value each name maps to. start builds the watcher and hooks the created and
 * deleted handlers before starting it; stop disposes it. On creation the handler waits 5 seconds
 * and initializes the client if checkAnySoftClientRunning returns true. On deletion it
 * uninitializes the client if that check returns false. Names outside the four cases are ignored.
 */
using System.Threading.Tasks;
using VoxBoxCompanion.Headers;
using capp;

namespace VoxBoxCompanion.Utilities
{
    class SoftclientProcessManager
    {

        /// <summary>
        /// Static, so one watcher serves the whole process; each call to start assigns a new one.
        /// </summary>
        static SoftclientProcessWatcher procWatcher;

        public static void start()
        {
            procWatcher = new SoftclientProcessWatcher("Skype.exe", "onexcui.exe", "CiscoJabber.exe", "Communicator.exe");
            // Both handlers are attached before Start is called, so they are in place for the
            // first event.
            procWatcher.ProcessCreated +=
                new ProcessEventHandler(procWatcher_ProcessCreated);
            procWatcher.ProcessDeleted +=
                new ProcessEventHandler(procWatcher_ProcessDeleted);
            procWatcher.Start();
        }
        public static void stop()
        {
            LogHelper.Debug("[{0:X12}][SoftClientProcessManager::stop]Disposing", 0);
            if (procWatcher != null)
                procWatcher.Dispose();
            LogHelper.Debug("[{0:X12}][SoftClientProcessManager::stop]Dispose Done", 0);
        }

        /// <summary>
        /// As async void, the handler returns to the watcher at the await, and the check runs 5
        /// seconds later in the continuation; an exception after the await cannot reach the
        /// watcher.
        /// </summary>
        static async void procWatcher_ProcessCreated(string proc)
        {
            LogHelper.Info("Process created: {0}", proc);
            await Task.Delay(5000);
            // Initialization runs only if checkAnySoftClientRunning still reports the client after
            // the delay.
            switch (proc)
            {
                case "Skype.exe":
                    {
                        if (HIDManagementInterface.checkAnySoftClientRunning(PSoftClients.Skype))
                            HIDManagementInterface.initializeSoftClient(PSoftClients.Skype);
                    }
                    break;
                case "onexcui.exe":
                    {
                        if (HIDManagementInterface.checkAnySoftClientRunning(PSoftClients.Avaya))
                            HIDManagementInterface.initializeSoftClient(PSoftClients.Avaya);
                    }
                    break;
                case "CiscoJabber.exe":
                    {
                        if (HIDManagementInterface.checkAnySoftClientRunning(PSoftClients.Cisco))
                            HIDManagementInterface.initializeSoftClient(PSoftClients.Cisco);
                    }
                    break;
                case "Communicator.exe":
                    {
                        if (HIDManagementInterface.checkAnySoftClientRunning(PSoftClients.BTBC))
                            HIDManagementInterface.initializeSoftClient(PSoftClients.BTBC);
                    }
                    break;
            }
        }
        /// <summary>
        /// Uninitializes a client only when checkAnySoftClientRunning returns false for it.
        /// </summary>
        static void procWatcher_ProcessDeleted(string proc)
        {
            LogHelper.Info("Process deleted : {0}", proc);
            Task.Delay(5000);
            switch (proc)
            {
                case "Skype.exe":
                    {
                        if (!HIDManagementInterface.checkAnySoftClientRunning(PSoftClients.Skype))
                            HIDManagementInterface.unInitializeSoftClient(PSoftClients.Skype);
                    }
                    break;
                case "onexcui.exe":
                    {
                        if (!HIDManagementInterface.checkAnySoftClientRunning(PSoftClients.Avaya))
                            HIDManagementInterface.unInitializeSoftClient(PSoftClients.Avaya);
                    }
                    break;
                case "CiscoJabber.exe":
                    {
                        if (!HIDManagementInterface.checkAnySoftClientRunning(PSoftClients.Cisco))
                            HIDManagementInterface.unInitializeSoftClient(PSoftClients.Cisco);
                    }
                    break;
                case "Communicator.exe":
                    {
                        if (!HIDManagementInterface.checkAnySoftClientRunning(PSoftClients.BTBC))
                            HIDManagementInterface.unInitializeSoftClient(PSoftClients.BTBC);
                    }
                    break;
            }
        }
    }
}
