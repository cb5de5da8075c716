using System.Windows;
using VoxBoxCompanion.Utilities;

namespace VoxBoxCompanion
{
    /// <summary>
    /// The program's start. The main window hides itself to the tray and Quit shuts the program
    /// down, so closing windows does not end it.
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            MainWindow = new MainWindow();
            MainWindow.Show();
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            ((MainWindow)MainWindow).unInitializeUSBCallMgmt();
            UpdatesManager.Instance.UnInitialize();
        }
    }
}
