/*
 * Runs the main window as a tray-resident shell that follows USB HID devices and mirrors their
 * state into a tray context menu and an update window. On load it copies plugins on a background
 * thread, then starts the USB manager once the Windows Management Instrumentation service
 * (Winmgmt) is running, polling every 30 seconds and shutting the application down after about two
 * minutes without it. Device events from the USB manager go to arrival, removal, info and log
 * handlers. These handlers keep a shared device queue and static Constants fields (connected
 * serial, firmware, battery, noise block) current, and the tray menu reads those fields each time
 * it opens. The window hides itself after first render and cancels close requests, so it stays in
 * the tray until Quit disposes the icon and shuts the application down.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using System.Diagnostics;
using System.Management;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using System.Runtime.InteropServices;
using UsbLibrary;
using System.Threading;
using System.Collections.Generic;
using VoxBoxCompanion.Headers;
using VoxBoxCompanion.Utilities;
using System.Linq;
using VoxBoxCompanion.Views;
using System.ServiceProcess;
using System.Timers;
using System.Threading.Tasks;
using System.Windows.Forms.VisualStyles;
using capp;

namespace VoxBoxCompanion
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {

        #region Private Members

        public const string percentage = "%";
        /// <summary>
        /// Set by startHIDManagement only when a soft client is already running at startup, and
        /// cleared by stopHIDManagement only when one is still running at shutdown.
        /// </summary>
        public static bool softClientsInitialized = false;
        public static double upgradePercentage = 0;
        public static string batteryLevel = Properties.Resources.BATTERY_LEVEL;
        /// <summary>
        /// Text of the first tray menu item. It starts as the no-device resource, is rebuilt from
        /// product name and serial by the device info handler, and is reset when the current device
        /// is removed.
        /// </summary>
        public static string deviceNameSerial = Properties.Resources.NO_DEVICE_CONNECTED;
        private Dictionary<string, PSoftClients> SoftClientsDictionary = new Dictionary<string, PSoftClients>();
        /// <summary>
        /// Shared static USB manager. It stays null until startUSBHIDManager runs, which happens
        /// only once Winmgmt is seen running, so the popup and shutdown paths check it for null.
        /// </summary>
        private static UsbManager _usbManager = null;
        /// <summary>
        /// The one window openWindow treats as currently shown. It becomes this main window after
        /// first render and is swapped whenever a different window is opened.
        /// </summary>
        private static Window _currentWindow = null;
        private NotifyIcon m_notifyIcon;
        private WindowState prevWindowState;
        internal readonly string COMPANY_NAME = "Dratavia";
        internal readonly string PRODUCT_NAME = "Voxbox Companion";
        private UpdatesManager updatesManager = UpdatesManager.Instance;
        /// <summary>
        /// Null until the updates page is first opened; the removal and info handlers only push
        /// text into it once it exists.
        /// </summary>
        private UpdateWindow updateWindow = null;
        /// <summary>
        /// Singleton queue of known devices. Its current device is the one whose details are copied
        /// into Constants and shown in the tray.
        /// </summary>
        private DeviceQueue devices = DeviceQueue.GetInstance();
        /// <summary>
        /// Repeating timer for the Winmgmt wait; serviceCheckTime below is the moment isTimeUp
        /// measures from.
        /// </summary>
        private System.Timers.Timer ServiceTimer;
        private DateTime serviceCheckTime = new DateTime();
        #endregion
        public event PropertyChangedEventHandler PropertyChanged;
        private string BridgeVersion;

        /// <summary>
        /// The tray icon and its menu are built before the window loads, so they exist before
        /// Loaded starts device handling.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            this.createTrayIconWidget();

            this.registerEvents();

        }

        /// <summary>
        /// Plugin copying goes to a background thread, USB and update management start, and
        /// DataContext is set to the window itself so its bindable properties, such as
        /// bridgeVersion, resolve against it.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {

            CopyPlugins();

            initializeUSBCallMgmt();

            DataContext = this;
            
        }


        #region application startup
        private void registerEvents()
        {
            this.Closing += new System.ComponentModel.CancelEventHandler(this.Window_Closing);
            StateChanged += WPFWindow_StateChanged;
            this.IsVisibleChanged += new DependencyPropertyChangedEventHandler(Window_IsVisibleChanged);
            this.ContentRendered += WPFWindow_ContentRendered;
        }
        private void CopyPlugins()
        {
            // Copying runs on its own thread so the load handler does not wait for it; nothing
            // joins the thread or checks the result.
            Thread thread = new Thread(() =>
            {
                RegistryManager.CopyPluginstoSoftclients();
            });
            thread.Start();
        }

        /// <summary>
        /// When Winmgmt is already running, device handling starts at once. Otherwise a short-lived
        /// thread sets up a 30-second polling timer, and the timer thread starts the USB manager
        /// later. The update manager and version label are set either way without waiting.
        /// </summary>
        private void initializeUSBCallMgmt()
        {
            if (isServiceRunning("Winmgmt"))
            {
                startUSBHIDManager();
            }
            else
            {
                Thread runMethodThread = new Thread(() =>
                {
                    StartWaitForService("Winmgmt");
                });
                runMethodThread.Start();
            }

            updatesManager.initialize(m_notifyIcon);
            this.bridgeVersion = Constants.bridgeSWVersion;

        }
        /// <summary>
        /// Logging is stopped while _usbManager and the connected serial are still valid. Then soft
        /// clients are released and the device queue is emptied, and only after that is the USB
        /// manager disposed.
        /// </summary>
        public void unInitializeUSBCallMgmt()
        {
            stopDeviceLogging();

            stopHIDManagement();

            if (devices != null)
            {
                devices.ClearQueue();
            }

            if (_usbManager != null)
            {
                _usbManager.Dispose();
            }
        }
                
        /// <summary>
        /// Runs on the thread created by startUSBHIDManager. After the HID layer and the soft
        /// client process manager start, soft clients are initialized only if one is already
        /// running; Invalid_Entry is passed as the client argument to both calls.
        /// </summary>
        private void startHIDManagement()
        {
            //Start Telstar Session
            HIDManagementInterface.InitializeHidManagement();

            SoftclientProcessManager.start();

            if (HIDManagementInterface.checkAnySoftClientRunning(PSoftClients.Invalid_Entry))
            {

                LogHelper.Info("[{0}][MainWindow::startHIDManagement]Skype or Avaya or cisco or btbc Running", Constants.connectedDeviceSerial);

                HIDManagementInterface.initializeSoftClient(PSoftClients.Invalid_Entry);

                softClientsInitialized = true;
            }
        }
        /// <summary>
        /// Mirrors startHIDManagement: the process manager stops first, then soft clients are
        /// released and the flag cleared only if one is still running.
        /// </summary>
        private void stopHIDManagement()
        {
            LogHelper.Debug("[{0:X12}][MainWindow::stopHIDManagement]Disposing", 0);

            SoftclientProcessManager.stop();

            if (HIDManagementInterface.checkAnySoftClientRunning(PSoftClients.Invalid_Entry))
            {
                HIDManagementInterface.unInitializeSoftClient(PSoftClients.Invalid_Entry);

                softClientsInitialized = false;
            }

            LogHelper.Debug("[{0:X12}][MainWindow::stopHIDManagement]Dispose Done", 0);
        }
        /// <summary>
        /// Skipped when no USB manager exists or no serial is recorded, as after removal of the
        /// current device, which sets the serial to an empty string.
        /// </summary>
        private void stopDeviceLogging()
        {
            if (_usbManager != null && !string.IsNullOrEmpty(Constants.connectedDeviceSerial))
            {
                _usbManager.StopDeviceLogging(Constants.connectedDeviceSerial);
            }
        }
        private void OnMinimizeButtonClick(object sender, RoutedEventArgs args)
        {
            this.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// PropertyChanged is raised only on a real change, so assigning the same version again
        /// does not notify bindings.
        /// </summary>
        public string bridgeVersion
        {
            set
            {
                if (value != this.BridgeVersion)
                {
                    this.BridgeVersion = value;
                    OnPropertyChanged("bridgeVersion");
                }
            }
            get
            {
                return BridgeVersion;
            }


        }

        /// <summary>
        /// Does nothing when there are no subscribers.
        /// </summary>
        public void OnPropertyChanged(string property)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }

        /// <summary>
        /// CP-8197
        /// Creates default tray icon and context menu. 
        /// To be called (ambiguously) once.
        /// </summary>
        ///
        private void createTrayIconWidget()
        {
            // The menu order is fixed and later code addresses items by index: device label 0,
            // separator 1, About 2, Updates 3, noise block 4, Help 5, separator 6, Quit 7. Item 4
            // gets CheckOnClick and its initial check from the stored noise block state before
            // CheckedChanged is subscribed, so that initial value sends nothing.
            this.m_notifyIcon = new System.Windows.Forms.NotifyIcon();
            // a generic icon
            this.m_notifyIcon.Text = VoxBoxCompanion.Properties.Resources.TELSTAR_BRIDGE_SW_TITLE;
            this.m_notifyIcon.Icon = VoxBoxCompanion.Headers.Constants.TrayIcon;

            #region Context Menu

            String strAbout = VoxBoxCompanion.Properties.Resources.ABOUT;
            String strUpdates = VoxBoxCompanion.Properties.Resources.UPDATES;
            String strNoise = VoxBoxCompanion.Properties.Resources.NOISE_BLOCK;
            String strHelp = VoxBoxCompanion.Properties.Resources.HELP;
            String strHelpCenter = VoxBoxCompanion.Properties.Resources.HELP_CENTER;
            String strLogCenter = VoxBoxCompanion.Properties.Resources.GET_LOGS;
            String strExit = VoxBoxCompanion.Properties.Resources.QUIT;

            // Submenu under Help with the help center and log collection entries.
            ToolStripItem[] help_items =
            {
                new ToolStripMenuItem(strHelpCenter, null, new System.EventHandler(onHelpCenterBtnClick)),
                new ToolStripMenuItem(strLogCenter, null, new System.EventHandler(onLogCollectorClick))
            };

            ToolStripItem[] items =
                {
                    new ToolStripMenuItem(deviceNameSerial),
                    new ToolStripSeparator(),
                    new ToolStripMenuItem(strAbout, null, new System.EventHandler(onAboutBtnClick)),
                    new ToolStripMenuItem(strUpdates, null, new System.EventHandler(onUpdatesBtnClick)),
                    new ToolStripMenuItem(strNoise, null),
                    new ToolStripMenuItem(strHelp, null, help_items),
                    new ToolStripSeparator(),
                    new ToolStripMenuItem(strExit, null, new System.EventHandler(onExitBtnClick))
                };

            try
            {
                this.m_notifyIcon.ContextMenuStrip = new ContextMenuStrip();
                this.m_notifyIcon.ContextMenuStrip.Items.AddRange(items);
            }
            catch (Exception ex)
            {
                LogHelper.Info("[{0}][App::createTrayIconWidget]Exception message : {1}", 0, ex.Message);
            }
            // onclick event of right click context menu
            this.m_notifyIcon.ContextMenuStrip.Opening += new System.ComponentModel.CancelEventHandler(onContextMenuPopup);

            // Sets NoiseBlock checkbox properties
            ((ToolStripMenuItem)this.m_notifyIcon.ContextMenuStrip.Items[4]).CheckOnClick = true;
            ((ToolStripMenuItem)this.m_notifyIcon.ContextMenuStrip.Items[4]).Text = VoxBoxCompanion.Properties.Resources.NOISE_BLOCK;
            ((ToolStripMenuItem)this.m_notifyIcon.ContextMenuStrip.Items[4]).Checked = Constants.connectedDeviceNoiseBlockEnabled;
            ((ToolStripMenuItem)this.m_notifyIcon.ContextMenuStrip.Items[4]).CheckedChanged += new System.EventHandler(MainWindow_CheckedChanged);

            #endregion

        }


        /// <summary>
        /// gets tray icon visibility
        /// </summary>
        /// <returns></returns>
        public bool IsNotifyIconVisible()
        {
            // Returns false once ExitWPFWindow has disposed and nulled the icon.
            if (this.m_notifyIcon != null)
                return this.m_notifyIcon.Visible;
            return false;
        }

        /// <summary>
        /// Fires on both hide and show, and either way makes the tray icon visible, so hiding the
        /// window to the tray never hides the icon.
        /// </summary>
        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            ShowTrayIcon(true);
        }
        /// <summary>
        /// CP-9764
        /// Event handler for system tray menu Quit click
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void onExitBtnClick(object sender, EventArgs args)
        {
            // Quit is the way out of the application here, since closing the window is cancelled.
            ExitWPFWindow();
        }
        ///<summary>
        /// CP-9764
        /// Event handler for system tray menu About click
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        /// 
        private void onAboutBtnClick(object sender, EventArgs args)
        {
            // About shows this main window itself through openWindow, hiding any other tracked
            // window.
            openWindow(this);
        }

        private void onHelpCenterBtnClick(object sender, EventArgs args)
        {
            // Opens the support page through the shell's default handler for web addresses.
            Process.Start("http://support.example/content/support/voice/voxbox.html");
        }

        private void onLogCollectorClick(object sender, EventArgs args)
        {
            // A new log collection window is created on every click.
            LoggingProgressWindow loggingProgress = new LoggingProgressWindow();
            openWindow(loggingProgress);
        }

        /// <summary>
        /// CP-9764
        /// Event handler for system tray menu Updates click
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        /// 
        private void onUpdatesBtnClick(object sender, EventArgs args)
        {
            openUpdatesPage();
        }
        /// <summary>
        /// CP-14193
        /// Opens update window
        /// </summary>
        private void openUpdatesPage()
        {
            // The window is fetched and shown first, and its firmware text is set afterwards. With
            // a connected device the main text says whether a firmware update is available and the
            // sub-text shows the current version. With no device the sub-text is emptied and the
            // main text reports no device.
            updateWindow = UpdateWindow.GetInstance(m_notifyIcon);
            openWindow(updateWindow);

            if (updateWindow != null)
            {
                if (!String.IsNullOrEmpty(Constants.connectedDeviceSerial))
                {
                    if (Constants.firmwareUpdateAvailable)
                    {
                        updateWindow.fwDescriptionVar = Constants.TextFwUpgradeAvailable;
                       
                    }
                    else
                    {
                        updateWindow.fwDescriptionVar = Constants.TextFwUpToDate;
                    }
                    updateWindow.fwDescriptionVar_sub = Constants.TextFwCurrentVersion;
                }
                else
                {
                    updateWindow.fwDescriptionVar_sub = "";
                    updateWindow.fwDescriptionVar = Constants.TextNoDeviceConnected;
                }
            }
        }
        /// <summary>
        /// CP-14193
        /// Opens windows
        /// </summary>
        /// <param name="windowToOpen"></param>
        private void openWindow(Window windowToOpen)
        {
            // opens window if it is not opened
            try
            {
                // With nothing tracked and the target not active, the target becomes tracked and
                // is shown. With a different window tracked, that window is hidden and the target
                // replaces it. Otherwise the target is just shown again. Example: with the update
                // window tracked, choosing About hides it and tracks this main window.
                if (_currentWindow == null && !windowToOpen.IsActive)
                {
                    _currentWindow = windowToOpen;
                    _currentWindow.Show();
                }
                else if (_currentWindow != null && _currentWindow != windowToOpen)
                {
                    _currentWindow.Hide();
                    _currentWindow = windowToOpen;
                    _currentWindow.Show();
                }
                else if (windowToOpen != null)
                {
                    windowToOpen.Show();
                }
            }
            catch (Exception e)
            {
                // Any exception from Show or Hide, including a null target with nothing tracked,
                // is only logged.
                LogHelper.Error("[{0:X12}][MainWindow::openWindow] Exception : {1}", 0, e.Message);
            }
        }

        /// <summary>
        /// CP-9764
        /// Functionality for system tray icon right click context menu popup
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        /// 
        private void onContextMenuPopup(object sender, EventArgs args)
        {
            // Runs each time the tray menu opens and rebuilds its top items from static state.
            ContextMenuStrip strip = sender as ContextMenuStrip;
            if (strip == null)
                return;

            // Asks for the battery status of the connected serial, which is empty when no device
            // is connected.
            if (_usbManager != null)
            {
                _usbManager.GetBatteryStatus(Constants.connectedDeviceSerial);
            }

            // remove the prev "products name" with "battery status" 
            strip.Items.RemoveAt(0);

            // add the updated "products name" starting from 0 index
            ToolStripMenuItem deviceLabel = new ToolStripMenuItem(deviceNameSerial);

            // The new device label always goes back at index 0.
            strip.Items.Insert(0, deviceLabel);

            // A count above 8 means the battery line from the previous opening is still at index
            // 1. After a connected opening the menu is label, battery, separator, About, Updates,
            // noise, Help, separator, Quit (9 items); here noise at 5 is hidden and the old
            // battery line removed, restoring the 8-item layout.
            if (strip.Items.Count > 8)
            {
                strip.Items[5].Enabled = false;
                strip.Items[5].Visible = false;
                strip.Items.RemoveAt(1);
            }

            // Connected case: the battery line goes in at 1, moving Updates to 4 and noise block
            // to 5. Below 15 percent the line is red, so 14 shows red and 15 does not.
            if (!string.IsNullOrEmpty(Constants.connectedDeviceSerial))
            {
                ToolStripMenuItem batteryLabel = new ToolStripMenuItem(batteryLevel + " " + Constants.connectedDeviceBattery + percentage);
                if (Constants.connectedDeviceBattery < 15)
                {
                    batteryLabel.ForeColor = System.Drawing.Color.Red;
                }
                // add new updated battery status
                strip.Items.Insert(1, batteryLabel);

                // One icon when exactly one of the firmware and software updates is available, the
                // two-update icon when both are, and none otherwise.
                strip.Items[4].Image = (Constants.firmwareUpdateAvailable != Constants.softwareUpdateAvailable) ? Properties.Resources.one_update : (Constants.firmwareUpdateAvailable && Constants.softwareUpdateAvailable) ? Properties.Resources.two_updates_2x : null;

                strip.Items[5].Visible = true;
                // The noise block toggle is greyed out while either update is in progress. Setting
                // its check to the stored state fires CheckedChanged, which sends nothing because
                // the values already match.
                strip.Items[5].Enabled = (Constants.firmwareUpdateInProgress || Constants.softwareUpdateInProgress) ? false : true;
                ((ToolStripMenuItem)strip.Items[5]).Checked = Constants.connectedDeviceNoiseBlockEnabled;

                LogHelper.Debug("[{0}][MainWindow::onContextMenuPopup]Firmware : {1}, Software : {2}", 0, Constants.firmwareUpdateAvailable, Constants.softwareUpdateAvailable);
            }
            else
            {
                // No device: without the battery line Updates is at 3 and noise at 4. The label is
                // disabled, the update icon reflects only a software update, and noise block is
                // hidden.
                strip.Items[0].Enabled = false;
                strip.Items[3].Image = Constants.softwareUpdateAvailable ? Properties.Resources.one_update : null;
                strip.Items[4].Enabled = false;
                strip.Items[4].Visible = false;
            }
        }


        /// <summary>
        /// Handles noise block checkbox value changed.
        /// Enables or disables noise block on the connected device and queries its status.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MainWindow_CheckedChanged(object sender, EventArgs e)
        {
            // Acts only when the menu check differs from the stored device state, so the popup's
            // programmatic syncs send no commands. A user click sends enable or disable for the
            // NoiseBlock algorithm and then asks the device for its status.
            if (((ToolStripMenuItem)sender).Checked != Constants.connectedDeviceNoiseBlockEnabled)
            {
                if (((ToolStripMenuItem)sender).Checked) // Enable Noise
                {
                    _usbManager.EnableDisableDSPAlgo(Constants.connectedDeviceSerial, true, (int)DspAlgorithmType.NoiseBlock);
                    
                }
                else    // Disable noise enable
                {
                    _usbManager.EnableDisableDSPAlgo(Constants.connectedDeviceSerial, false, (int)DspAlgorithmType.NoiseBlock);
                }

                _usbManager.GetDSPAlgorithmStatus(Constants.connectedDeviceSerial, (int)DspAlgorithmType.NoiseBlock);
            }
            Console.WriteLine("Check changed : {0}", ((ToolStripMenuItem)sender).CheckState);
        }

        /// <summary>
        /// CP-9764
        /// If shown is true, shows system tray icon, otherwise hides it. 
        ///  Note: this is implicit; gets called automatically with window open/close events. 
        /// </summary>
        /// <param name="show"></param>
        public void ShowTrayIcon(bool show)
        {
            // The null check matters after ExitWPFWindow nulls the icon; later visibility changes
            // then do nothing.
            if (this.m_notifyIcon != null)
                this.m_notifyIcon.Visible = show;
        }

        #region Restore

        /// <summary>
        /// Restores  window
        /// </summary>
        public void restoreWindow()
        {
            // The window is set to Minimized before Show and Activate and to Normal last; the
            // StateChanged handler then records each change in prevWindowState.
            this.WindowState = WindowState.Minimized;
            this.prevWindowState = WindowState.Minimized;
            this.Show();
            this.Activate();
            this.WindowState = WindowState.Normal;
        }

        #endregion
        #region Exit

        /// <summary>
        /// CP-9764
        /// Exits application. 
        /// </summary>
        public void ExitWPFWindow()
        {
            // Disposing the icon removes it from the tray before shutdown; the nulled field is
            // what ShowTrayIcon and IsNotifyIconVisible check.
            m_notifyIcon.Dispose();
            m_notifyIcon = null;
            // And shutdown application
            System.Windows.Application.Current.Shutdown();
        }

        #endregion

        #region Window events

        /// <summary>
        /// CP-9486, CP-9764
        /// Handler for Exit click of window.
        /// Will not close window, but minimize it to tray bar instead
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs args)
        {
            // Every close request is cancelled, so the window object stays alive and is only
            // hidden.
            args.Cancel = true;
            this.MinimizeToSystray();
        }

        /// <summary>
        /// CP-9486, CP-9764
        /// Hides current window, and minimizes to system tray
        /// </summary>
        public void MinimizeToSystray()
        {

            Hide();
        }
        #endregion

        private void m_notifyIcon_BalloonTipClicked(object sender, EventArgs e)
        {
            // A balloon click leads to the same updates page as the tray menu entry.
            openUpdatesPage();
        }


        #endregion

        /// <summary>
        /// Splash screen to close once this window first renders; it may be null.
        /// </summary>
        public System.Windows.Window SplashWindow { get; set; }
        /// <summary>
        /// On first render the splash closes, this window becomes the tracked window for
        /// openWindow, and it hides at once, so the application starts in the tray.
        /// </summary>
        private void WPFWindow_ContentRendered(object sender, EventArgs args)
        {
            if (SplashWindow != null)
            {
                SplashWindow.Close();
            }

            _currentWindow = this;
            MinimizeToSystray();
        }

        private void WPFWindow_StateChanged(object sender, EventArgs args)
        {
            // Records each new state; restoreWindow also sets it directly.
            this.prevWindowState = WindowState;
        }

        #region Check for services to be installed on System

        /// <summary>
        /// Only Running counts. Stopped, pending, paused and any other state return false, and the
        /// controller is disposed on every returning path. If the named service does not exist,
        /// reading Status throws InvalidOperationException out of this method.
        /// </summary>
        public bool isServiceRunning(String serviceName)
        {
            ServiceController service = new ServiceController(serviceName);

            switch (service.Status)
            {
                case ServiceControllerStatus.Running:
                    service.Dispose();
                    return true;
                case ServiceControllerStatus.Stopped:
                case ServiceControllerStatus.StartPending:
                case ServiceControllerStatus.StopPending:
                case ServiceControllerStatus.Paused:
                    service.Dispose();
                    return false;
                default:
                    service.Dispose();
                    return false;
            }

        }

        public void StartWaitForService(String serviceName)
        {
            // Records the reference time for isTimeUp and starts a repeating 30-second timer; its
            // Elapsed handler runs on a thread-pool thread, not the UI thread.
            serviceCheckTime = DateTime.Now;

            ServiceTimer = new System.Timers.Timer(30 * 1000);

            ServiceTimer.Elapsed += new ElapsedEventHandler(ServiceCheck);

            ServiceTimer.AutoReset = true;
            ServiceTimer.Enabled = true;
            ServiceTimer.Start();
        }

        private void ServiceCheck(object source, ElapsedEventArgs e)
        {

            // Example: with polling starting at t=0, checks run near 30, 60, 90 and 120 seconds.
            // If Winmgmt is still down once two minutes have passed, the application gives up.
            // When the service appears, the timer is stopped before the USB manager starts.
            if (isServiceRunning("Winmgmt"))
            {
                StopServiceCheck(source, e);

                startUSBHIDManager();
            }
            else if (isTimeUp(2))
            {
                StopServiceCheck(source, e);

                LogHelper.Debug("[{0:X12}][App::OnStartup] Winmgmt service not running. Closing Application.", 0);

                // A window can only be made and shown on the UI thread, and this runs on a timer
                // thread.
                errorWindow error = null;
                this.Dispatcher.Invoke(() =>
                {
                    error = errorWindow.GetInstanceServiceError();
                    error.Show();
                });

                // The error window stays up for 8 seconds, then is closed and the application
                // shuts down with exit code -1. The delayed step runs on a task thread, so it also
                // goes through the Dispatcher.
                Task.Delay(8000).
                ContinueWith(_ =>
                {
                    this.Dispatcher.Invoke(() =>
                            {
                                error.Close();
                                System.Windows.Application.Current.Shutdown(-1);
                            });
                });
            }

        }

        /// <summary>
        /// AutoReset is cleared before Stop, and the timer is then disposed.
        /// </summary>
        private void StopServiceCheck(object source, ElapsedEventArgs e)
        {
            if (ServiceTimer != null)
            {
                ServiceTimer.AutoReset = false;
                ServiceTimer.Stop();
                ServiceTimer.Dispose();
            }
        }

        /// <summary>
        /// True once at least mins minutes have passed since serviceCheckTime. Math.Abs makes a
        /// backward clock change count by its size. Example: 1.5 minutes with mins = 2 gives false;
        /// 2.0 gives true.
        /// </summary>
        private bool isTimeUp(double mins)
        {
            bool bResult = true;

            double timeElapsed = Math.Abs(DateTime.Now.Subtract(serviceCheckTime).TotalMinutes);
            if (timeElapsed < mins)
            {
                bResult = false;
            }

            return bResult;
        }

        #endregion

        private void startUSBHIDManager()
        {
            // The handler is attached before startUSBListener, so events raised once listening
            // begins reach it. Soft client setup then runs on a separate thread. This method runs
            // on the UI thread or the timer thread, depending on when Winmgmt was found running.
            _usbManager = UsbManager.Instance;
            _usbManager.OnDeviceEvent += new OnHidUpdateEvent(_usbManager_OnDeviceEvent);
            _usbManager.startUSBListener(ProductType.Unknown);

            Thread runMethodThread = new Thread(startHIDManagement);
            runMethodThread.Start();
        }

        #region Public Functions

        private void _usbManager_OnDeviceEvent(HidUpdateEvent args)
        {

            DeviceInfo deviceInfo = args.Device;

            // Added and removed events go to their own handlers. The Btn3DbSet and Btn3DbClear
            // events, and a firmware upgrade response in the MonitorReset state, refresh device
            // info. Log events are logged, and other types and upgrade states are ignored.
            switch (args.EventType)
            {
                case HidEventType.OnDeviceAdded:
                    _usbManager_OnDeviceArrival(deviceInfo);
                    break;
                case HidEventType.OnDeviceRemoved:
                    _usbManager_OnDeviceRemoval(deviceInfo);
                    break;
                case HidEventType.OnDeviceBtn3DbSet:
                case HidEventType.OnDeviceBtn3DbClear:
                    _usbManager_OnDeviceInfoEvent(deviceInfo);
                    break;

                case HidEventType.OnFirmwareUpgradeResponse:
                    if (deviceInfo.UpgradeState == FirmwareUpgradeState.MonitorReset)
                    {
                        _usbManager_OnDeviceInfoEvent(deviceInfo);
                    }
                    break;
                case HidEventType.OnDeviceLog:
                    _usbManager_OnDeviceLogEvent(deviceInfo);
                    break;
            }
        }

        private void _usbManager_OnDeviceArrival(DeviceInfo deviceInfo)
        {

            LogHelper.Info("[{0}][App::OnDeviceArrival]Device added in application", deviceInfo.SerialNumber);

            // Only HidDevice arrivals are handled. The info handler runs first because it adds the
            // device to the queue that getCurrentSerialNumber and getCurrentDeviceInfo read below;
            // it does so only when the firmware version is not null.
            if (deviceInfo.DeviceType == HidDeviceType.HidDevice)
            {
                _usbManager.StartDeviceLogging(deviceInfo.SerialNumber);
                
                _usbManager.GetDSPAlgorithmStatus(deviceInfo.SerialNumber, (int)DspAlgorithmType.NoiseBlock);

                _usbManager_OnDeviceInfoEvent(deviceInfo);

                Constants.firmwareDescriptionMessage = Constants.TextFwUpToDate;

                if (deviceInfo.SerialNumber.Equals(devices.getCurrentSerialNumber()))
                {
                    // Firmware update checks start only for the queue's current device.
                    updatesManager.startFWUpgradeCheck(0.0001);
                    updatesManager.startFWUpgradeCheck(24,true);
                }
                if (devices.getCurrentDeviceInfo() != null)
                {
                    HIDManagementInterface.AddDevice(devices.getCurrentDeviceInfo());
                }
            }
        }

        private void _usbManager_OnDeviceRemoval(DeviceInfo deviceInfo)
        {
            LogHelper.Info("[{0}][App::OnDeviceRemoval]Device removed", deviceInfo.SerialNumber);
            // An empty queue or a firmware update in progress skips all bookkeeping, so removal
            // during an update leaves the queue and the Constants fields as they were.
            int count = devices.getDeviceCount();
            if (count > 0 && !Constants.firmwareUpdateInProgress)
            {
                // Removing the current device resets shared state. The empty serial makes the tray
                // menu and stopDeviceLogging act as if no device were connected, firmware checks
                // stop, and an open update window shows no device with its button disabled.
                if (devices.getCurrentSerialNumber().Equals(deviceInfo.SerialNumber))
                {
                    MainWindow.deviceNameSerial = Properties.Resources.NO_DEVICE_CONNECTED;
                    Constants.connectedDeviceBattery = 0;
                    Constants.connectedDeviceSerial = "";
                    updatesManager.stopFWUpgradeCheck();
                    Constants.connectedDeviceFW = "";
                    Constants.firmwareUpdateAvailable = false;
                    if(updateWindow!=null)
                    {
                        updateWindow.fwDescriptionVar_sub = "";
                        updateWindow.fwDescriptionVar = Constants.TextNoDeviceConnected;
                        updateWindow.fwUpdateButtonEnabled = false;
                    }

                    HIDManagementInterface.RemoveDevice(deviceInfo);
                }

                // The device leaves the queue whether or not it was current.
                devices.RemoveDevice(deviceInfo.SerialNumber);
            }
            // The tray icon is reset on every removal event, including skipped ones.
            m_notifyIcon.Icon = Constants.TrayIcon;
        }

        private void _usbManager_OnDeviceInfoEvent(DeviceInfo device)
        {
            // Events without a firmware version are ignored. The entry is added or updated, then
            // the queue's current device, which may differ from the event's device, fills the
            // static fields the tray menu reads.
            if (device != null && device.FirmwareVersion != null)
            {
                // add or update device in list
                devices.AddDevice(device);

                // update device name
                if (devices.getCurrentDeviceInfo() != null)
                {
                    // Label is product name, underscore, serial; without a product name a fixed
                    // default name is used.
                    deviceNameSerial = devices.getCurrentDeviceInfo().ProductName != null ? devices.getCurrentDeviceInfo().ProductName + "_" + devices.getCurrentDeviceInfo().SerialNumber : "Dratavia VoxBox";

                    Constants.connectedDeviceSerial = devices.getCurrentDeviceInfo().SerialNumber;

                    // Only text before the first underscore is kept: "2.10_b7" becomes "2.10", and
                    // a version without underscores stays whole.
                    Constants.connectedDeviceFW = devices.getCurrentDeviceInfo().FirmwareVersion.Split('_').First();

                    Constants.connectedDeviceHWRev = devices.getCurrentDeviceInfo().HwRev;

                    Constants.connectedDeviceBattery = devices.getCurrentDeviceInfo().BatteryPercentage;

                    Constants.connectedDeviceNoiseBlockEnabled = devices.getCurrentDeviceInfo().NoiseBlockEnabled;

                }
                // Update window text is refreshed only when the event's device is current, the
                // window exists and no firmware update is flagged, so an update-available message
                // is not overwritten.
                if (device.SerialNumber.Equals(devices.getCurrentSerialNumber()) && updateWindow != null && Constants.firmwareUpdateAvailable == false)
                {
                    updateWindow.fwDescriptionVar = Constants.TextFwUpToDate;

                    if (!string.IsNullOrEmpty(Constants.connectedDeviceFW))
                    {
                        updateWindow.fwDescriptionVar_sub = Constants.TextFwCurrentVersion;
                    }
                }
                LogHelper.Debug("[{0}][MainWindow::_usbManager_OnDeviceInfoEvent] Device FW Version : {1}", devices.getCurrentSerialNumber(), devices.getCurrentDeviceInfo() != null ? devices.getCurrentDeviceInfo().FirmwareVersion : "NA. Error");
            }
        }

        private void _usbManager_OnDeviceLogEvent(DeviceInfo device)
        {
            try
            {
                if (device != null && !string.IsNullOrEmpty(device.SerialNumber))
                {
                    if (device.LogData != null)
                    {
                        // NULs are trimmed before newlines: "abc\n\0\0" loses its padding and then
                        // its newline, whereas the other order would leave the newline in place.
                        LogHelper.Info("[{0}][MainWindow::OnDeviceLogEvent][Device Log]{1}", Constants.connectedDeviceSerial, System.Text.Encoding.UTF8.GetString(device.LogData).TrimEnd('\0').TrimEnd('\n'));
                    }
                }
            }
            catch (Exception e)
            {
                // Decoding or logging failures are logged as warnings and go no further than this
                // handler.
                LogHelper.Warn("[{0}][MainWindow::OnDeviceLogEvent]Exception Message : {1} ", Constants.connectedDeviceSerial, e.Message);
            }
        }
        #endregion
    }
}
