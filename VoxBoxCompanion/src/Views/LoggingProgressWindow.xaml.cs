/*
 * Archives the application's logs on a BackgroundWorker while this window shows progress. After
 * archiving succeeds, the window fills the bar, closes itself and opens an email compose popup
 * through LogCollector. The constructor wires the worker's two handlers, Window_ContentRendered
 * starts the worker, and Window_Closing cancels, unhooks and disposes it.
 */
using System;
using System.ComponentModel;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using VoxBoxCompanion.Utilities;

namespace VoxBoxCompanion.Views
{
    /// <summary>
    /// Interaction logic for LoggingProgressWindow.xaml
    /// </summary>
    public partial class LoggingProgressWindow : Window
    {
        /// <summary>
        /// Created once in the constructor with cancellation enabled. Window_Closing disposes it,
        /// so RunWorkerCompleted checks it for null before reading CancellationPending.
        /// </summary>
        private BackgroundWorker _backWorker;
        private LogCollector logCollector;

        public LoggingProgressWindow()
        {
            InitializeComponent();
            try
            {
                _backWorker = new BackgroundWorker()
                {
                    WorkerSupportsCancellation = true
                };

                _backWorker.DoWork += _backWorker_DoWork;
                _backWorker.RunWorkerCompleted += _backWorker_RunWorkerCompleted;
                logCollector = new LogCollector();
            }
            catch (Exception ex)
            {
                capp.LogHelper.Info("[{0}][LoggingProgressWindow::CollectLogs]" + "Exception Message: {1}", 0, ex.Message);
            }
        }

        /// <summary>
        /// Runs on the worker thread through DoWork. It returns ArchiveLogs's result, or false when
        /// archiving throws, so DoWork always stores a boolean.
        /// </summary>
        public bool CollectLogs()
        {
            try
            {
                capp.LogHelper.Info("[{0}][LoggingProgressWindow::CollectLogs]" + "Archiving logs", 0);
                return logCollector.ArchiveLogs();
            }
            catch (Exception ex)
            {
                capp.LogHelper.Info("[{0}][LoggingProgressWindow::CollectLogs]" + "Archiving logs Error : {1}", 0, ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Starting here rather than in the constructor means archiving begins only after the
        /// window has first been drawn.
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            _backWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Runs after DoWork finishes. A true result with no pending cancellation completes the
        /// flow; any other outcome is only logged.
        /// </summary>
        private void _backWorker_RunWorkerCompleted(object sender,
             RunWorkerCompletedEventArgs e)
        {
            try
            {
                if ((bool)e.Result && _backWorker != null
                    && !_backWorker.CancellationPending)
                {
                    loggingProgress.Value = 100;
                    // Close raises Window_Closing, which cancels and disposes the worker before
                    // the email popup opens. That teardown does not touch logCollector.
                    Close();
                    logCollector.PopupComposeEmail(" ");
                    capp.LogHelper.Info("[{0}][LoggingProgressWindow::_backWorker_RunWorkerCompleted]" + 
                         "Archiving Done. Sending email. Result : {1}", 0, e.Result.ToString());
                }
                else
                {
                    capp.LogHelper.Info("[{0}][LoggingProgressWindow::_backWorker_RunWorkerCompleted]" +
                     "Stopped. Result: {1}, Cancelled : {2}", 0, e.Result.ToString(), _backWorker != null ? _backWorker.CancellationPending : false);
                }
            }
            catch (Exception ex)
            {
                capp.LogHelper.Info("[{0}][LoggingProgressWindow::_backWorker_RunWorkerCompleted]" +
                     "Archiving logs : {1}", 0, ex);
            }
        }

        /// <summary>
        /// RunWorkerCompleted casts the e.Result set here to bool.
        /// </summary>
        private void _backWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                bool result = CollectLogs();
                e.Result = result;
            }
            catch (Exception ex)
            {
                capp.LogHelper.Info("[{0}][LoggingProgressWindow::_backWorker_DoWork]" +
                    "Exception Message : {1}", 0, ex.Message);
            }
        }

        /// <summary>
        /// Cancel only closes the window; stopping the worker is left to Window_Closing.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Close();
            }
            catch (Exception ex)
            {
                capp.LogHelper.Info("[{0}][LoggingProgressWindow::CancelButton_Click]" +
                   "Exception Message : {1}", 0, ex.Message);
            }
        }

        /// <summary>
        /// Also runs when the window closes itself after success. CancelAsync only sets
        /// CancellationPending. Removing both handlers keeps a later completion from calling back
        /// into this closed window.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                if (_backWorker != null)
                {
                    _backWorker.CancelAsync();
                    _backWorker.DoWork -= _backWorker_DoWork;
                    _backWorker.RunWorkerCompleted -= _backWorker_RunWorkerCompleted;
                    _backWorker.Dispose();
                }
            }
            catch (Exception ex)
            {
                capp.LogHelper.Info("[{0}][LoggingProgressWindow::Window_Closing]" +
                    "Exception Message : {1}", 0, ex.Message);
            }
        }
    }
}
