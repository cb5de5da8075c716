/*
 * Runs one firmware update. fwUpgrade_initiate sets firmwareUpdateInProgress and starts the
 * download. FirmwareDownloadComplete checks the image, subscribes to UsbManager device events and
 * flashes the device with the connected serial. Device responses then move the progress bar until
 * MonitorReset marks success. Every failure goes through UpgradeAborted, which unsubscribes,
 * clears the flag, restores the parent, closes the window and shows an errorWindow. The parent
 * must be an UpdateWindow, because each path casts it.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using UsbLibrary;
using VoxBoxCompanion.Headers;
using VoxBoxCompanion.Utilities;

namespace VoxBoxCompanion.Views
{
    /// <summary>
    /// The firmware twin of SoftwareUpdateProgressWindow: downloads and checks the image, flashes
    /// the connected device and follows its progress until it is back in normal mode.
    /// </summary>
    public partial class upgradeProgressWindow : Window
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);

        private const uint MF_GRAYED = 0x00000001;
        private const uint SC_CLOSE = 0xF060;
        /// <summary>
        /// Static, so it is shared by all instances and the latest constructor's window wins.
        /// </summary>
        private static Window parentWindow;
        private IntPtr _windowHandle;
        private UpdatesManager _updatesManager;
        private UsbManager _usbManager;

        public upgradeProgressWindow(Window _mainWindow)
        {
            InitializeComponent();
            parentWindow = _mainWindow;
            // The window handle exists only after SourceInitialized, so the system menu cannot be
            // changed in the constructor.
            SourceInitialized += upgradeProgressWindow_SourceInitialized;
            _updatesManager = UpdatesManager.Instance;
            _usbManager = UsbManager.Instance;
        }

        private void upgradeProgressWindow_SourceInitialized(object sender, EventArgs e)
        {
            _windowHandle = new WindowInteropHelper(this).Handle;
            if (_windowHandle != IntPtr.Zero)
            {
                IntPtr hMenu = GetSystemMenu(_windowHandle, false);
                if (hMenu != IntPtr.Zero)
                {
                    // Greys the system menu's Close item so the window is not closed while the
                    // update runs.
                    EnableMenuItem(hMenu, SC_CLOSE, MF_GRAYED);
                }
            }
        }

        public void fwUpgrade_initiate()
        {
            Constants.firmwareUpdateInProgress = true;
            upgradeLabel.Text = Constants.TextFirmwareUpgradeInProgress;
            fwUpgradeprogress.Value = 0;
            _updatesManager.downloadFirmware(Constants.urlFirmware, new Action<byte[]>(FirmwareDownloadComplete), new Action(FirmwareDownloadFailed));
        }

        public void FirmwareDownloadComplete(byte[] image)
        {
            // With &&, isImageValid is skipped when the size check fails.
            if (_updatesManager.validateImageSize(image) && _updatesManager.isImageValid(image))
            {
                // Subscribing before starting means early responses are not lost; when the start
                // fails, UpgradeAborted removes the subscription again.
                _usbManager.OnDeviceEvent += _usbManager_OnDeviceEvent;
                if (!_usbManager.StartFirmwareUpgrade(Constants.connectedDeviceSerial, image))
                {
                    UpgradeAborted(ErrorType.FWUpdate_Failed);
                }
            }
            else
            {
                UpgradeAborted(ErrorType.FWUpdate_Failed);
            }
        }

        public void FirmwareDownloadFailed()
        {
            UpgradeAborted(ErrorType.FWUpdate_Download_Failed);
        }

        private void _usbManager_OnDeviceEvent(HidUpdateEvent args)
        {
            // Other device events are ignored, and the subscription is kept.
            if (args.EventType != HidEventType.OnFirmwareUpgradeResponse)
            {
                return;
            }
            switch (args.Device.UpgradeState)
            {
                case FirmwareUpgradeState.MonitorReset:
                    // Unsubscribing first keeps later responses away from a window that is about
                    // to close.
                    _usbManager.OnDeviceEvent -= _usbManager_OnDeviceEvent;
                    Constants.firmwareUpdateInProgress = false;
                    Constants.firmwareUpdateDone = true;
                    Constants.firmwareUpdateAvailable = false;
                    Constants.firmwareDescriptionMessage = Constants.TextFirmwareUpgradeSuccessful;
                    // Invoke is synchronous, so the device event thread waits until the UI work is
                    // done.
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        ((UpdateWindow)parentWindow).m_notifyIcon.Icon = Constants.TrayIcon;
                        ((UpdateWindow)parentWindow).showMenuGreyed = false;
                        Close();
                    }));
                    break;
                case FirmwareUpgradeState.Failed:
                    UpgradeAborted(ErrorType.FWUpdate_Failed);
                    break;
                default:
                    // The device's percentage passes through the shared
                    // MainWindow.upgradePercentage before it reaches the bar.
                    MainWindow.upgradePercentage = args.Device.UpgradePecentage;
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        fwUpgradeprogress.Value = MainWindow.upgradePercentage;
                    }));
                    break;
            }
        }

        /// <summary>
        /// Uses Dispatcher.Invoke so it can run from any thread. It also runs after a download
        /// failure, before any subscription exists.
        /// </summary>
        public void UpgradeAborted(ErrorType errorType)
        {
            _usbManager.OnDeviceEvent -= _usbManager_OnDeviceEvent;
            Constants.firmwareUpdateInProgress = false;
            this.Dispatcher.Invoke(new Action(() =>
            {
                capp.LogHelper.Error("[{0}][upgradeProgressWindow::UpgradeAborted]Error : {1}.", Constants.connectedDeviceSerial, errorType.ToString());
                fwUpgradeprogress.Value = 0;
                ((UpdateWindow)parentWindow).fwUpdateButtonEnabled = Constants.firmwareUpdateAvailable;
                ((UpdateWindow)parentWindow).showMenuGreyed = false;
                Close();
                // The error window is shown after this one closes and does not depend on it.
                errorWindow.GetInstance(errorType).Show();
            }));
        }
    }
}
