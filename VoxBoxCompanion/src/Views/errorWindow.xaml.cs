/*
 * Each window shows one message and is made only through the static factories, each call giving a
 * new window. Both device-busy errors share a resource, and the firmware download and flash
 * failures share fwUpdateFailed.
 */
using System.Windows;
using VoxBoxCompanion.Headers;

namespace VoxBoxCompanion.Views
{
    /// <summary>
    /// Tells the user why an update or the start failed; its one button closes it.
    /// </summary>
    public partial class errorWindow : Window
    {
        private errorWindow(string message)
        {
            InitializeComponent();
            errorText.Text = message;
        }

        public static errorWindow GetInstance(ErrorType errorType)
        {
            switch (errorType)
            {
                case ErrorType.FWUpdate_BatteryLow:
                    return new errorWindow(Properties.Resources.BATTERY_LOW_UPDATE);
                case ErrorType.FWUpdate_DeviceBusy:
                case ErrorType.SWUpdate_DeviceBusy:
                    return new errorWindow(Properties.Resources.DEVICE_BUSY_UPDATE);
                case ErrorType.FWUpdate_Download_Failed:
                case ErrorType.FWUpdate_Failed:
                    return new errorWindow(Constants.fwUpdateFailed);
                // Every software update error except busy falls through to here, as does any value
                // outside the enum; for example, SWUpdate_Download_Failed shows swUpdateFailed.
                default:
                    return new errorWindow(Constants.swUpdateFailed);
            }
        }

        public static errorWindow GetInstanceServiceError()
        {
            return new errorWindow(Constants.AppStartupFailed);
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
