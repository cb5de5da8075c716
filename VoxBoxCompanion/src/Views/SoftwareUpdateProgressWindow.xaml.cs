/*
 * Downloads a software update, shows its progress, and then either launches the installer and
 * shuts the application down or reports the failure. swUpgrade_initiate hands downloadFile three
 * callbacks. The completion callback checks the file size, a failed download or a bad size goes to
 * DownloadAborted, and progress updates the bar through the dispatcher. Static flags in Constants
 * and the parent window's tray icon and menu state are set at the start and restored on abort.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using VoxBoxCompanion.Headers;
using VoxBoxCompanion.Utilities;

namespace VoxBoxCompanion.Views
{
    public partial class SoftwareUpdateProgressWindow : Window
    {
        /// <summary>
        /// Used together with EnableMenuItem to grey the Close command in this window's system
        /// menu.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);

        private const int GWL_STYLE = -16;
        private const int WS_MAXIMIZEBOX = 0x00010000;
        private const int WS_MINIMIZEBOX = 0x00020000;
        private const int WS_SYSMENU = 0x00080000;
        private const uint MF_BYCOMMAND = 0x00000000;
        private const uint MF_GRAYED = 0x00000001;
        private const uint MF_ENABLED = 0x00000000;
        private const uint SC_CLOSE = 0xF060;
        /// <summary>
        /// This field is static, so the window passed to the most recent constructor is the one
        /// cast to UpdateWindow for the tray icon and menu state.
        /// </summary>
        private static Window parentWindow;
        private IntPtr _windowHandle;
        private UpdatesManager _updatesManager;
        public static double upgradePercentage = 0;

        public SoftwareUpdateProgressWindow(Window _mainWindow)
        {
            InitializeComponent();
            parentWindow = _mainWindow;
            // The native handle exists only after SourceInitialized, so the system menu is changed
            // in that handler.
            SourceInitialized += upgradeProgressWindow_SourceInitialized;
            _updatesManager = UpdatesManager.Instance;
        }

        private void upgradeProgressWindow_SourceInitialized(object sender, EventArgs e)
        {
            _windowHandle = new WindowInteropHelper(this).Handle;
            if (_windowHandle != IntPtr.Zero)
            {
                IntPtr hMenu = GetSystemMenu(_windowHandle, false);
                if (hMenu != IntPtr.Zero)
                {
                    // Greying SC_CLOSE also disables the title-bar close button while the download
                    // runs.
                    EnableMenuItem(hMenu, SC_CLOSE, MF_GRAYED);
                }
            }
        }

        /// <summary>
        /// Clears the update-available flag and sets the in-progress flag; DownloadAborted reverses
        /// both.
        /// </summary>
        public void swUpgrade_initiate()
        {
            Constants.softwareUpdateAvailable = false;
            ((UpdateWindow)parentWindow).m_notifyIcon.Icon = Constants.TrayIcon;
            swUpgradeprogress.IsEnabled = true;
            upgradeLabel.Text = Constants.TextSoftwareUpgradeInProgress;
            swUpgradeprogress.Value = 0;

            Constants.softwareUpdateInProgress = true;
            _updatesManager.downloadFile(Constants.urlSoftware, Constants.upgradeSWPath,
                new Action(SoftwareDownloadComplete), new Action(SoftwareDownloadFailed), new Action<int>(ProgressUpdate));
        }

        public void SoftwareDownloadComplete()
        {
            if (_updatesManager.validateSoftwareSize())
            {
                Constants.softwareUpdateAvailable = false;
                // msiexec /i installs the downloaded package, and /qr shows a reduced UI.
                // Disposing the Process object releases only its handle, so the installer keeps
                // running after Shutdown.
                using (Process softwareUpdateProcess = new Process() { StartInfo = { FileName = "msiexec.exe", Arguments = String.Format(" /i \"{0}\" /qr ", Constants.upgradeSWPath) } })
                {
                    softwareUpdateProcess.Start();
                }
                System.Windows.Application.Current.Shutdown();
            }
            else
            {
                this.DownloadAborted(null, ErrorType.SWUpdate_Failed);
            }
        }

        public void SoftwareDownloadFailed()
        {
            this.DownloadAborted(null, ErrorType.SWUpdate_Download_Failed);
        }

        /// <summary>
        /// Dispatcher.Invoke lets callers on other threads update the bar. The value is also kept
        /// in the static upgradePercentage.
        /// </summary>
        public void ProgressUpdate(int val)
        {
            upgradePercentage = val;
            capp.LogHelper.Debug("Download Progress: {0}", val);
            this.Dispatcher.Invoke(new Action(() =>
            {
                swUpgradeprogress.Value = upgradePercentage;
            }));
        }

        public void DownloadAborted(string serial, ErrorType errorType)
        {
            Constants.softwareUpdateAvailable = true;
            Constants.softwareUpdateInProgress = false;
            ((UpdateWindow)parentWindow).m_notifyIcon.Icon = Constants.TrayIcon;
            // The flags and tray icon are reset on the calling thread. Logging, the bar, the
            // parent menu, closing and the error window run on the window's thread.
            this.Dispatcher.Invoke(new Action(() =>
            {
                capp.LogHelper.Error("[{0}][SoftwareUpgradeProgressWindow::DownloadAborted]" +
               "Error : {1}.", Constants.connectedDeviceSerial, errorType.ToString());
                swUpgradeprogress.Value = 0;
                if (parentWindow != null)
                    ((UpdateWindow)parentWindow).showMenuGreyed = false;
                try
                {
                    // GetWindow(this) returns this window. A NullReferenceException here is logged
                    // so that the error window below still opens.
                    System.Windows.Window.GetWindow(this).Close();
                }
                catch (NullReferenceException nullEx)
                {
                    capp.LogHelper.Info("[{0}][SoftwareUpgradeProgressWindow::DownloadAborted]" +
              "Exception : {1}.", Constants.connectedDeviceSerial, nullEx.Message);
                }
                errorWindow _errorWin = errorWindow.GetInstance(errorType);
                _errorWin.Show();
            }));
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
        }
    }
}
