/*
 * Offers three ways to stop the printer application: close after a password check, shut down the
 * printer, and restart. Each runs the same teardown. It hides the window, shows a status panel and
 * fires the stopped print event. It then fires the paper-manager shutdown event when that manager
 * is initialized, interrupts printer initialization, and stops background threads and the event
 * monitor. Next it waits for the paper manager to finish and save its settings, and finally
 * flushes the database queue. The paths differ in when the power-off time is stamped, whether a
 * power-down event is logged, and what follows the flush.
 */
using System;
using System.Windows;
using Liberty.CyvoFen;
using static Liberty.MainController;
using System.Diagnostics;
using log4net;

namespace Liberty
{
    public partial class ShutdownWindow
    {
        private static readonly ILog log = LogManager.GetLogger("Application");

        public ShutdownWindow()
        {
            InitializeComponent();
                     HelperUtils.restrictRightButtonClick(this);
        }
        /// <summary>
        /// Close the window if the password is failed or cancel button is clicked.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        /// <summary>
        /// async void because it awaits the password dialog. A null shutdown password skips the
        /// prompt. The dialog receives both the shutdown and the supervisor password. If it returns
        /// false, nothing happens and the window stays open.
        /// </summary>
        private async void closeLibertyButton_Click(object sender, RoutedEventArgs e)
        {
            // Password test
            if (ConfigFileHandler.PWD_shutdownLiberty == null || await MetroPasswordBox.Show(Window1.instance, "Please enter password!", "Password", ConfigFileHandler.PWD_shutdownLiberty, ConfigFileHandler.PWD_supervisor))
            {
                Hide();

                MessagePanel.Instance.showPanel("Liberty is shutting down...", null);
                MainController.PrintManagerSM.FirePrintStateEvent(PrintManagerSM.PrintEventID.WentStopped, null);

                // WentShutdown is fired only on an initialized paper manager, but the waits below
                // run either way.
                if (MainController.PaperManager.Initialized)
                {
                    MainController.PaperManager.getPaperManagerSM().Fire(PaperManager.PaperEventID.WentShutdown);
                }
                PrinterInit.InterruptInit();

                BackgroundProcessManager.Instance.StopAllThreads();
                EventMonitor.Instance.StopEventMonitor();

                // Wait until the PaperManager saves the settings
                MainController.PaperManager.shutdownFinished.WaitOne(60000);
                // WaitOne(0) only tests whether the settings are already saved; if not, up to 10
                // more seconds are allowed after the 60-second wait on shutdownFinished. Neither
                // wait's result is checked, so a timeout still continues the shutdown. The handler
                // runs on the UI thread, so it can stall for up to 70 seconds here.
                if (!MainController.PaperManager.settingsSavedEvent.WaitOne(0))
                {
                    MainController.PaperManager.settingsSavedEvent.WaitOne(10000);
                }
                // On this path the power-off time is stamped after the waits and before the flush,
                // and the printer cleanup call follows the flush.
                updatePowerOffTime();

                // Flush DB queue
                SQLiteLogHandler.FlushDBQ();

                // Cleanup
                PrinterManager._shutdownPrinter();
            }
        }

        /// <summary>
        /// Shuts down Liberty without shuting down Windows.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void shutdownButton_Click(object sender, RoutedEventArgs e)
        {
            Hide();

            MessagePanel.Instance.showPanel("Liberty is shutting down the printer...", null);
            MainController.PrintManagerSM.FirePrintStateEvent(PrintManagerSM.PrintEventID.WentStopped, null);

            if (MainController.PaperManager.Initialized)
            {
                MainController.PaperManager.getPaperManagerSM().Fire(PaperManager.PaperEventID.WentShutdown);
            }
            PrinterInit.InterruptInit();        
            
            BackgroundProcessManager.Instance.StopAllThreads();
            EventMonitor.Instance.StopEventMonitor();

            // Wait until the PaperManager saves the settings
            MainController.PaperManager.shutdownFinished.WaitOne(60000);
            if (!MainController.PaperManager.settingsSavedEvent.WaitOne(0))
            {
                MainController.PaperManager.settingsSavedEvent.WaitOne(10000);
            }

            Window1 w = (Window1)App.Current.MainWindow;

            // Enqueued before the flush so the POWER_DOWN event is written along with the rest of
            // the queue. On this path the power-off time is stamped only after the flush, and the
            // handler then sleeps 5 seconds on the UI thread.
            SQLiteLogHandler.DBQ.Enqueue(new InsertEventParameters(SQLiteLogHandler.EVENTID.POWER_DOWN, "Power Down"));

            // Flush DB queue
            SQLiteLogHandler.FlushDBQ();

            updatePowerOffTime();

            System.Threading.Thread.Sleep(5000);
        }

        /// <summary>
        /// Restart Liberty.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void restartButton_Click(object sender, RoutedEventArgs e)
        {          
            // Restart stamps the power-off time before any teardown. It ends after the flush
            // without the printer cleanup call used by the close path.
            updatePowerOffTime();

            Hide();

            MessagePanel.Instance.showPanel("Liberty is restarting the printer...", null);
            MainController.PrintManagerSM.FirePrintStateEvent(PrintManagerSM.PrintEventID.WentStopped, null);

            Window1 w = (Window1)App.Current.MainWindow;

            if (MainController.PaperManager.Initialized)
            {
                MainController.PaperManager.getPaperManagerSM().Fire(PaperManager.PaperEventID.WentShutdown);
            }
            PrinterInit.InterruptInit();

            BackgroundProcessManager.Instance.StopAllThreads();
            EventMonitor.Instance.StopEventMonitor();

            // Wait until the PaperManager saves the settings
            MainController.PaperManager.shutdownFinished.WaitOne(60000);
            if (!MainController.PaperManager.settingsSavedEvent.WaitOne(0))
            {
                MainController.PaperManager.settingsSavedEvent.WaitOne(10000);
            }

            SQLiteLogHandler.DBQ.Enqueue(new InsertEventParameters(SQLiteLogHandler.EVENTID.POWER_DOWN, "Power Down"));

            // Flush DB queue
            SQLiteLogHandler.FlushDBQ();
        }

		private void updatePowerOffTime()
		{
			// UtcNow, so the stamped time is UTC regardless of the machine's time zone. The debug
			// log prints it with the default DateTime format.
			PrinterCounters.PowerOffTime = DateTime.UtcNow;
			log.Debug("Power Off Time is " + PrinterCounters.PowerOffTime.ToString());
		}
    }
}
