/*
 * Backs the singleton window that offers the firmware and software updates for the connected
 * device, reading its state from the shared Constants values. The window binds to its own
 * properties, and each description shown is a main text with a sub text appended. The upgrade
 * buttons check device idleness, and for firmware also the battery level. They then either start a
 * progress window and grey out tray menu items, or show an error window. Closing is turned into
 * hiding, so GetInstance hands back the same window until Window_Closed clears it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Management;
using VoxBoxCompanion.Properties;
using VoxBoxCompanion.Utilities;
using UsbLibrary;
using VoxBoxCompanion.Headers;
using System.Threading.Tasks;
using capp;

namespace VoxBoxCompanion.Views
{
    /// <summary>
    /// Interaction logic for UpdateWindow.xaml
    /// </summary>
    public partial class UpdateWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Shared USB manager singleton, used here only to request the battery level before a
        /// firmware upgrade.
        /// </summary>
        private UsbManager usbManager = UsbManager.Instance;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Tray icon whose context menu items showMenuGreyed enables and disables.
        /// </summary>
        public NotifyIcon m_notifyIcon;
        /// <summary>
        /// The single live window returned by GetInstance, or null after Window_Closed has run.
        /// </summary>
        private static UpdateWindow _instance = null;

        //To make button as ghost when updates window is open
        private bool isMenuGrey = false;
        /// <summary>
        /// Only the Updates, Quit and Preferences items change state; all other menu items are left
        /// as they are.
        /// </summary>
        public bool showMenuGreyed
        {
            get
            {
                return isMenuGrey;
            }
            set
            {
                isMenuGrey = value;
                if (isMenuGrey == true)
                {
                    // Runs synchronously on this window's dispatcher thread, so the menu items are
                    // updated before the setter returns.
                    Dispatcher.Invoke(() =>
                    {
                        for (int i = 0; i < m_notifyIcon.ContextMenuStrip.Items.Count; i++)
                        {
                            // Items are matched by their shown text against the resource strings,
                            // ignoring case, so matching follows whatever the resources contain.
                            if (m_notifyIcon.ContextMenuStrip.Items[i].Text.Equals(VoxBoxCompanion.Properties.Resources.UPDATES, StringComparison.OrdinalIgnoreCase)
                                || m_notifyIcon.ContextMenuStrip.Items[i].Text.Equals(VoxBoxCompanion.Properties.Resources.QUIT, StringComparison.OrdinalIgnoreCase)
                                || m_notifyIcon.ContextMenuStrip.Items[i].Text.Equals(VoxBoxCompanion.Properties.Resources.PREFERENCES, StringComparison.OrdinalIgnoreCase))
                            {
                                m_notifyIcon.ContextMenuStrip.Items[i].Enabled = false;
                            }
                        }
                    });
                }
                else
                {
                    Dispatcher.Invoke(() =>
                    {
                        for (int i = 0; i < m_notifyIcon.ContextMenuStrip.Items.Count; i++)
                        {
                            if (m_notifyIcon.ContextMenuStrip.Items[i].Text.Equals(VoxBoxCompanion.Properties.Resources.UPDATES, StringComparison.OrdinalIgnoreCase)
                                || m_notifyIcon.ContextMenuStrip.Items[i].Text.Equals(VoxBoxCompanion.Properties.Resources.QUIT, StringComparison.OrdinalIgnoreCase)
                                || m_notifyIcon.ContextMenuStrip.Items[i].Text.Equals(VoxBoxCompanion.Properties.Resources.PREFERENCES, StringComparison.OrdinalIgnoreCase))
                            {
                                m_notifyIcon.ContextMenuStrip.Items[i].Enabled = true;
                            }
                        }
                    });
                }
            }
        }

        /// <summary>
        /// A new window is returned without being shown, so the caller must show it; an existing
        /// one is restored from minimized and brought to the front.
        /// </summary>
        public static UpdateWindow GetInstance(NotifyIcon notifyicon)
        {
            if (_instance == null)
            {
                _instance = new UpdateWindow(notifyicon);
            }
            else
            {
                _instance.WindowState = System.Windows.WindowState.Normal;
                _instance.Activate();
            }
           
                // Marks the update window as open whether it was just created or reused.
                Constants.updateClosed = false;
                return _instance;
            
        }



        public UpdateWindow(NotifyIcon notifyicon)
        {
            InitializeComponent();
            // Bindings in the XAML resolve against this window's own properties.
            DataContext = this;
            m_notifyIcon = notifyicon;
            // The sub text is cleared first so that the next line stores the no-device text with
            // nothing appended.
            fwDescriptionVar_sub = "";
            fwDescriptionVar = Constants.TextNoDeviceConnected;
            swDescriptionVar = Constants.TextSwUpToDate;
            // The sub setter appends to the text already shown, so the main text is set before it.
            // For example, the up-to-date text followed by the current-version text gives their
            // concatenation.
            swDescriptionVar_sub = Constants.TextSwCurrentVersion;

            //If any FW available and device connected, enable upgrade button
            if (Constants.firmwareUpdateAvailable && !string.IsNullOrEmpty(Constants.connectedDeviceSerial))
            {
                // The button setter only acts on a change, so while no update is offered the
                // button keeps its initial state.
                fwUpdateButtonEnabled = true;
                fwDescriptionVar = Constants.firmwareDescriptionMessage;
                fwDescriptionVar_sub = Constants.TextFwCurrentVersion;
                
            } 
        }

        /// <summary>
        /// Combined firmware text shown in the window: the main text followed by the current sub
        /// text.
        /// </summary>
        private string firmwareDesc;
        public string swDescriptionVar
        {
            get
            {
                return softwareDesc;
            }
            set
            {
                // Compares against the combined text, so with a non-empty sub text, setting the
                // same main text again still rebuilds the string and raises the change.
                if (value!= softwareDesc)
                {
                    softwareDesc = value + swDescriptionVar_sub;
                    OnPropertyChanged("swDescriptionVar");
                }
            }
        }

        private string softwareDesc;
        public string swDescriptionVar_sub
        {
            get
            {
                return softwareDesc_sub;
            }
            set
            {
                if (value!= softwareDesc_sub)
                {
                    // The getter returns the combined text, so the new sub text is appended to it
                    // rather than replacing the previous one.
                    softwareDesc = swDescriptionVar + value;
                    softwareDesc_sub = value;
                    OnPropertyChanged("swDescriptionVar");
                }
            }
        }

        private string firmwareDesc_sub;
        public string fwDescriptionVar
        {
            get
            {
                return firmwareDesc;
            }
            set
            {
                if (value != firmwareDesc)
                {
                    // For example, with the sub text set to the current-version text, assigning a
                    // new message stores the message followed by that sub text.
                    firmwareDesc = value + fwDescriptionVar_sub;
                    OnPropertyChanged("fwDescriptionVar");
                }
            }
        }

        private string softwareDesc_sub;
        public string fwDescriptionVar_sub
        {
            get
            {
                return firmwareDesc_sub;
            }
            set
            {
                if (value!= firmwareDesc_sub)
                {
                    // As with the software text, the value is appended to the combined text as it
                    // stands.
                    firmwareDesc = fwDescriptionVar + value;
                    firmwareDesc_sub = value;
                    OnPropertyChanged("fwDescriptionVar");
                }
            }
        }

        private bool firmwareButton;
        /// <summary>
        /// Acts on the fwUpgrade control directly instead of raising PropertyChanged; Hidden keeps
        /// the button's layout space when it is disabled.
        /// </summary>
        public bool fwUpdateButtonEnabled
        {
            get
            {
                return firmwareButton;
            }
            set{
                if (value!= firmwareButton)
                {
                    firmwareButton = value;
                    Dispatcher.Invoke(() => {
                        fwUpgrade.IsEnabled = firmwareButton;
                        fwUpgrade.Visibility = firmwareButton ? Visibility.Visible : Visibility.Hidden;
                    });
                }
            }
        }

        private bool softwareButton;
        public bool swUpdateButtonEnabled
        {
            get
            {
                return softwareButton;
            }
            set
            {
                if (value != softwareButton)
                {
                    softwareButton = value;
                    Dispatcher.Invoke(() => {
                        swUpgrade.IsEnabled = softwareButton;
                        swUpgrade.Visibility = softwareButton ? Visibility.Visible : Visibility.Hidden;
                    });
                }
            }
        }

        /// <summary>
        /// Raises the change only when something has subscribed, such as the window's bindings.
        /// </summary>
        public void OnPropertyChanged(string property)
        {
            if(PropertyChanged != null)
            {
                PropertyChanged(this,new PropertyChangedEventArgs(property));
            }
        }

        private void fwUpgrade_Click(object sender, RoutedEventArgs e)
        {
            // The battery level is requested here and read from Constants.connectedDeviceBattery
            // after processFirmwareUpgrade's pause.
            usbManager.GetBatteryStatus(Constants.connectedDeviceSerial);
            processFirmwareUpgrade();
        }

        /// <summary>
        /// Runs as async void, so callers cannot await it or see its exceptions; control returns to
        /// them at the delay.
        /// </summary>
        public async void processFirmwareUpgrade() {
            if (this != null && _instance != null)
            {
                Hide();
            }
            else
            {
                LogHelper.Error("[{0}][UpdateWindow::fwUpgrade_Click]Error : UpdateWindow instance Null", Constants.connectedDeviceSerial);
            }

            // The battery and idle checks below run one second after the window is hidden.
            await Task.Delay(1000);

            if (Constants.connectedDeviceBattery >= Constants.MIN_BATTERY_UPGRADE)
            {
                if (HIDManagementInterface.isDeviceIdle())
                {
                    showMenuGreyed = true;
                    // The progress window gets this window as its owner window and drives the
                    // upgrade itself.
                    upgradeProgressWindow progress = new upgradeProgressWindow(Window.GetWindow(this));
                    progress.Show();
                    fwUpdateButtonEnabled = false;
                    progress.fwUpgrade_initiate();
                    // Returns with the window hidden rather than closed, since the progress window
                    // is still running.
                    return;
                }
                else
                {
                    errorWindow device_busy = errorWindow.GetInstance(ErrorType.FWUpdate_DeviceBusy);
                    device_busy.Show();
                }
            }
            else
            {
                errorWindow batteryLow = errorWindow.GetInstance(ErrorType.FWUpdate_BatteryLow);
                batteryLow.Show();
            }

            if (this != null && _instance != null)
            {
                // Reached only after an error window has been shown for low battery or a busy
                // device.
                Close();
            }
            else
            {
                LogHelper.Error("[{0}][UpdateWindow::fwUpgrade_Click]Error UpdateWindow instance null", Constants.connectedDeviceSerial);
            }
        }

        private void swUpgrade_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the firmware path, the software upgrade has no battery check.
            if (HIDManagementInterface.isDeviceIdle())
            {
                showMenuGreyed = true;
                SoftwareUpdateProgressWindow Swprogress = new SoftwareUpdateProgressWindow(Window.GetWindow(this));
                Swprogress.Show();
                if (this != null && _instance != null)
                {
                    Hide();
                }
                else
                {
                    LogHelper.Error("[{0}][UpdateWindow::swUpgrade_Click]Error UpdateWindow instance null", Constants.connectedDeviceSerial);
                }
                swUpdateButtonEnabled = false;
                // The upgrade starts only after this window is hidden and its button is disabled.
                Swprogress.swUpgrade_initiate();
            }
            else
            {
                if (this != null && _instance != null)
                {
                    // Closes before showing the busy error, so only the error window stays on
                    // screen.
                    Close();
                }
                else
                {
                    LogHelper.Error("[{0}][UpdateWindow::swUpgrade_Click]Error UpdateWindow instance null", Constants.connectedDeviceSerial);
                }
                errorWindow device_busy = errorWindow.GetInstance(ErrorType.SWUpdate_DeviceBusy);
                device_busy.Show();
             }
        }
        
        /// <summary>
        /// Runs on both showing and hiding, and refreshes the firmware button and text from the
        /// current Constants values.
        /// </summary>
        private void Page_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!string.IsNullOrEmpty(Constants.connectedDeviceSerial))
            {
                if (Constants.firmwareUpdateAvailable)
                {
                    // The description is not rewritten here, so it keeps whatever text was last
                    // set.
                    fwUpdateButtonEnabled = true;
                }
                else
                {
                    fwUpdateButtonEnabled = false;
                    if (Constants.firmwareUpdateDone)
                    {
                        // The setter appends the existing firmware sub text to the message.
                        fwDescriptionVar = Constants.firmwareDescriptionMessage;
                    }

                    this.UpdateLayout();
                } 
            }
            else
            {
                // With no device serial, the upgrade button is always hidden, whatever update is
                // available.
                fwUpdateButtonEnabled = false;
                fwDescriptionVar = Constants.firmwareDescriptionMessage;
                this.UpdateLayout();
            }
        }
        private void Image_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
        }

        private void Window_Closed(object sender, EventArgs e)
        {

            // Clearing _instance lets the next GetInstance call build a fresh window.
            Constants.updateClosed = true;
            // To avoid multiple windows by calling the Instance after Close, Made the Instance as null
            _instance = null;
        }
        /// <summary>
        /// Event to close the window without closing the application
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Once a close is cancelled, Window_Closed does not run, so _instance is kept and the
            // hidden window is reused.
            e.Cancel = true;
            this.Hide();
        }

        private void helpImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Opens the help page with the system's default handler for web links.
            Process.Start("http://support.vendor.example/content/support/voice/help.html");
        }
    }
}
