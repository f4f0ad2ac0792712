/*
 * Runs the printer controller's start-up on a background STA thread: it checks the database
 * version, loads stored settings, builds the print processor and main controller, starts the paper
 * state machine and background threads, declares an initial engine state and then brings up the
 * main window. The steps run strictly in that order. The public PrinterIntialized event is set
 * only when every step has finished without an exception. InterruptInit lets shutdown stop the
 * thread while it is blocked, and clearEETimer is configured here but not started.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Management;
using System.Diagnostics;
using System.Globalization;
using System.Windows.Threading;
using System.Data.SQLite;
using MahApps.Metro;
using Liberty.CyvoFen;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;

namespace Liberty
{
    /// <summary>
    /// A single shared instance is created on the first read of Instance; the thread field and the
    /// logger are static, so they are shared as well.
    /// </summary>
    class PrinterInit
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger("Application");
        /// <summary>
        /// Kept static so that InterruptInit, which is static, can reach the running start-up
        /// thread.
        /// </summary>
        private static System.Threading.Thread InitThread;
        private static PrinterInit _instance;
        public static PrinterInit Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new PrinterInit();
                }

                return _instance;
            }
        }

        public void Initialize()
        {
            try
            {
                // InitPrinterProcess runs on this thread, not on the caller's, and it blocks while
                // the database dialog is open. Its window changes are sent back through
                // Window1.instance.UIThread.
                InitThread = new Thread(() => { InitPrinterProcess(); });
                InitThread.SetApartmentState(ApartmentState.STA);
                InitThread.IsBackground = true;
                InitThread.CurrentCulture = new System.Globalization.CultureInfo("en-us", true);
                InitThread.Name = "Printer Initiation Thread";
                InitThread.Start();

                // Only the handler and a 20-second interval are set here; nothing in this class
                // starts the timer.
                this.clearEETimer.Tick += new EventHandler(clearEETimer_Tick);
                this.clearEETimer.Interval = new TimeSpan(0, 0, 20); // 0 hours, 0 minutes, 20 seconds
            }
            catch (Exception ex)
            {
                log.Debug("Error while starting Printer Initialization thread, Ex: ", ex);
            }
        }

        public static void InterruptInit()
        {
            if (InitThread != null && InitThread.IsAlive)
            {
                // Interrupt takes effect only when the thread blocks or is already blocked, for
                // example in a wait. InitPrinterProcess then ends through its
                // ThreadInterruptedException handler.
                InitThread.Interrupt();
            }
        }

        /// <summary>
        /// Because the method is async void, every exception has to be caught inside it. Any
        /// failure leaves PrinterIntialized unset.
        /// </summary>
        private async void InitPrinterProcess()
        {
            try
            {
                log.Debug("Printer Initialization started....");

                //start engine communication initializer function
                GUIInterface.Instance.StartLanStateMonitor();

                // The panel stays shown through the following steps until hidePanel runs in the
                // final UI call.
                MessagePanel.Instance.showPanel(Properties.LocalStrings.Checking_Database, null, null, -1);
                // A database of another version closes the controller, so the start goes no further.
                if (!CheckDB().Result)
                    return;

                //processing misc things
                miscStuff();

                //initialize language handler
                languageHandler.Instance.Initialize();

                //Initialize printprocessor
                Window1.instance.processor = new PrintProcessor();

                //Displaying connecting message
                if (ConfigFileHandler.connectToEngine)
                {
                    // Only a z3 engine, matched case-insensitively, gets the powering-up text; any
                    // other engine type gets the connecting text.
                    if (ConfigFileHandler.engineType.ToLower().CompareTo("z3") == 0)
                        MessagePanel.Instance.showPanel(Properties.LocalStrings.Powering_up_the_Print_Engine, null, null, -1);
                    else
                        MessagePanel.Instance.showPanel(Properties.LocalStrings.Connecting_to_Print_Engine, null, null, -1);
                }

                //Initialize MainController
                Window1.instance.controller = new MainController(Window1.instance.processor);

                // Starting online machine SM
                MainController.PaperManager.InitializePaperManagerSM();

                //Starting non querrying background process
                BackgroundProcessManager.Instance.StartNonQuerryingThreads();

                //Declare Engine Status
                if (ConfigFileHandler.connectToEngine)
                {
                    //checking engine for standby
                    if (NSControllerOneThread.Instance.GetPrintEngineController().GetEngineStatus().ToUpper().Contains("ONLINE"))
                        MainController.EngineStatus.StateMachine.FireEngineStateEvent(MainController.EngineStatus.EngineEventID.WentStandby, null);
                    else //going to be worst case in maintenance
                        MainController.EngineStatus.StateMachine.FireEngineStateEvent(MainController.EngineStatus.EngineEventID.WentMaint, null);
                }
                else //if we are not connecting to engine
                    MainController.EngineStatus.StateMachine.FireEngineStateEvent(MainController.EngineStatus.EngineEventID.WentOffline, null);


                //strat querrying thread
                BackgroundProcessManager.Instance.StartQuerryingThreads();

                // Each underscore is doubled, so a firmware version of 1_2 is stored as "fw 1__2".
                GUIInterface.Instance.firmwareVersion = "fw " + NSControllerOneThread.Instance.getMaintenanceControl().GetFwVersion().Replace("_", "__");
                // Setting Topmost to true and then back to false raises the window above the
                // others without leaving it pinned on top.
                Window1.instance.UIThread(() => { MessagePanel.Instance.hidePanel(); Window1.instance.Activate(); Window1.instance.Topmost = true; Window1.instance.Topmost = false; Window1.instance.Focus(); });
                GUIInterface.Instance.enableMenuButtons(true);

                // A ManualResetEvent stays set once it is set, so every later wait on it returns
                // at once.
                PrinterIntialized.Set();
            }
            catch (ThreadInterruptedException)
            {
                // A shutdown through InterruptInit ends here. The remaining steps are skipped and
                // PrinterIntialized is never set.
                log.Info("Liberty was shut down during intialization, PrinterInit thread successfully stopped!");
                return;
            }
            catch (Exception ex)
            {
                // Any other failure is only logged at Debug level, and the steps after the failing
                // one do not run.
                log.Debug("Error in Printer Init Process, Ex:", ex);
            }
        }

        /// <summary>
        /// Copies stored parameters over the configuration values. A missing or empty stored value
        /// leaves the configured value unchanged.
        /// </summary>
        private void miscStuff()
        {
            //currency
            string temp = SQLiteLogHandler.GetParameter("currency");
            if (!String.IsNullOrEmpty(temp))
                ConfigFileHandler.currency = temp;
            try
            {
                //cartridge toner price
                temp = SQLiteLogHandler.GetParameter("cartridgePrice");
                if (!String.IsNullOrEmpty(temp))
                    ConfigFileHandler.cartridgePrice = Convert.ToDouble(temp);
            }
            catch (FormatException)
            {
                // A price that does not parse becomes -1 and adds a warning to the notification
                // bar, and start-up then continues.
                ConfigFileHandler.cartridgePrice = -1;
                NotificationItem notification = new NotificationItem(
                    NotificationItem.Level.WARNING,
                    Properties.LocalStrings.Problem_with_LibertyConfig_ini,
                    Properties.LocalStrings.Error_while_trying_to_convert1, true
                    );
                NotificationBar.Instance.Add(notification);
            }
        }
        /// <summary>
        /// Starts unset and is set only at the end of a completed InitPrinterProcess.
        /// </summary>
        public System.Threading.ManualResetEvent PrinterIntialized = new System.Threading.ManualResetEvent(false);

        public System.Windows.Threading.DispatcherTimer clearEETimer = new System.Windows.Threading.DispatcherTimer();
        /// <summary>
        /// Sets the flag and then stops the timer, so each Start produces a single tick 20 seconds
        /// later.
        /// </summary>
        void clearEETimer_Tick(object sender, EventArgs e)
        {
            GUIInterface.Instance.showClearEngineError = true;
            clearEETimer.Stop();
        }

        /// <summary>
        /// Asks SQLiteLogHandler to check and update the database, then compares the version it
        /// reports with Window1.requiredDBVersion. With a required version of 5, a result of 4
        /// shows the upgrade-failed message, 6 shows the newer-version message, and only 5 returns
        /// true. In both mismatch cases the message panel is disabled before the dialog.
        /// </summary>
        private async Task<bool> CheckDB()
        {
            int curDBVersion;

            //checking if it is expected DB version
            curDBVersion = SQLiteLogHandler.CheckAndUpdateDBVersion(Window1.requiredDBVersion, Window1.requiredDBSUBVersion);
            if (curDBVersion < Window1.requiredDBVersion)
            {
                MessagePanel.Instance.isEnabled = false;
                await MetroMessageBox.Show(Window1.instance, Properties.LocalStrings.Database_upgrade_failed_Liberty, Properties.LocalStrings.ERROR, System.Windows.MessageBoxButton.OK);
                PrinterManager.closeController(true);
            }
            else if (curDBVersion > Window1.requiredDBVersion)
            {
                MessagePanel.Instance.isEnabled = false;
                var result = await MetroMessageBox.Show(Window1.instance, Properties.LocalStrings.The_database_version_is_newer, Properties.LocalStrings.ERROR, System.Windows.MessageBoxButton.OK);
                // In the newer-version case the controller is closed only when the dialog returns
                // OK.
                if (result == MessageBoxResult.OK)
                    PrinterManager.closeController(true);
            }
            log.Info("CheckDBVersion returned: " + curDBVersion);
            // Both mismatch paths still reach this line and return false, which makes
            // InitPrinterProcess stop.
            return curDBVersion == Window1.requiredDBVersion;
        }


    }
}
