/*
 * Coordinates three ways out of the application: restarting Windows, shutting Windows down, and
 * closing only the application. Each public entry point disables the message panel, optionally
 * asks for a password, shows the shutdown overlay and runs its matching private worker on a
 * BackgroundWorker thread; the completion handler hides the overlay and shuts the WPF application
 * down on the UI thread. The workers share an order: stop the print-manager and paper-manager
 * machines, interrupt printer init, set LibertyIsShuttingDown, stop background threads, record the
 * power-off time and flush queued database events, with both loggers shut down last in a finally
 * block.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Diagnostics;
using System.Management;
using System.ComponentModel;

using Liberty.Properties;
using System.Windows;

namespace Liberty
{
    public static class PrinterManager
    {

        /// <summary>
        /// Volatile so other threads reading it see the worker thread's write promptly; each worker
        /// sets it just before StopAllThreads and nothing here clears it.
        /// </summary>
        public static volatile bool LibertyIsShuttingDown;

        /// <summary>
        /// Restart asks for no password, unlike the other two entry points, and the OS restart
        /// itself is requested from the worker's finally block rather than from this completion
        /// handler.
        /// </summary>
        public static void restartPrinter() {
            
            MessagePanel.Instance.isEnabled = false;

            GUIInterface.Instance.isShutdownOverlayBusy = true;
            GUIInterface.Instance.CurrentShutdownOperation = LocalStrings.Restarting1;

            // DoWork runs on a thread-pool thread, so the long teardown does not block the UI
            // while the overlay is shown.
            var bw = new BackgroundWorker();
            bw.DoWork += (sender, args) => { _restartPrinter(); };
            bw.RunWorkerCompleted += (sender, args) => { 
                GUIInterface.Instance.isShutdownOverlayBusy = false;
                // invoke the UI thread 
                ControlExtensions.UIThread(Window1.instance, () => {
                    // close the main GUI application   
                    App.Current.Shutdown();
                });
            };
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Declared async void, so callers cannot await it and cannot observe when the prompt or
        /// the shutdown finishes.
        /// </summary>
        public async static void shutdownPrinter() {

            MessagePanel.Instance.isEnabled = false;

            // The prompt appears only when a shutdown password is configured; either that password
            // or the supervisor password is accepted.
            if (ConfigFileHandler.PWD_shutdownLiberty != null) {
                bool success = await MetroPasswordBox.Show(Window1.instance, LocalStrings.Please_enter_password, LocalStrings.Password,
                    new string[] { ConfigFileHandler.PWD_shutdownLiberty, ConfigFileHandler.PWD_supervisor });

                // On a failed or cancelled prompt the method returns with the message panel left
                // disabled.
                if (!success)
                    return;
            }

            GUIInterface.Instance.isShutdownOverlayBusy = true;
            GUIInterface.Instance.CurrentShutdownOperation = LocalStrings.Shutting_down;
                
            var bw = new BackgroundWorker();
            bw.DoWork += (sender, args) => { _shutdownPrinter(); };
            bw.RunWorkerCompleted += (sender, args) => {
                GUIInterface.Instance.isShutdownOverlayBusy = false;
                // invoke the UI thread 
                ControlExtensions.UIThread(Window1.instance, () => {
                    // close the main GUI application   
                    App.Current.Shutdown();
                });
                // The worker never powers the machine off; this Windows shutdown command with /s
                // and a two-second /t delay does, once the worker has finished.
                System.Diagnostics.Process.Start("shutdown", "/s /t 2");


            };
            
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Passing internalCall as true skips the password prompt whatever is configured; the
        /// prompt and worker setup sit in a try block, so a failure there is logged instead of
        /// leaving the method.
        /// </summary>
        public  async static void closeController(bool internalCall = false) {

            try {
                MessagePanel.Instance.isEnabled = false;

                if (!internalCall && ConfigFileHandler.PWD_shutdownLiberty != null) {
                    bool success = await MetroPasswordBox.Show(Window1.instance, LocalStrings.Please_enter_password, LocalStrings.Password,
                        new string[] { ConfigFileHandler.PWD_shutdownLiberty, ConfigFileHandler.PWD_supervisor});

                    if (!success)
                        return;
                }
                GUIInterface.Instance.isShutdownOverlayBusy = true;
                GUIInterface.Instance.CurrentShutdownOperation = LocalStrings.Shutting_down_Liberty;

                BackgroundWorker bw = new BackgroundWorker();
                bw.DoWork += (sender, args) => { PrinterManager._closeController(); };
                bw.RunWorkerCompleted += (sender, args) => {
                    GUIInterface.Instance.isShutdownOverlayBusy = false;
                    // invoke the UI thread 
                    ControlExtensions.UIThread(Window1.instance, () => {
                        // close the main GUI application   
                        App.Current.Shutdown();
                    });
                };
                bw.RunWorkerAsync();
                
            }
            catch (Exception ex) {
                ApplicationLogger.Error("Error in closeController,  ex:" + ex.ToString());
            }
     
           

        }

       
        #region private methods

        /// <summary>
        /// The restart path resets the engine controller with ResetDelayed rather than Shutdown,
        /// and drives the engine state machine to power-down before stopping it.
        /// </summary>
        private static void _restartPrinter() {
            try {
                // first: close the printer engine, all the fw writes, and all the queries.

                // Get the last powerdown time
                updatePowerOffTime();

                ApplicationLogger.Info("------------------------------------------");
                ApplicationLogger.Info("Restarting Printer");
                ApplicationLogger.Info("------------------------------------------");

                

                // Events go only to managers that report themselves initialized, so a restart
                // during startup skips them.
                if (MainController.PrintManagerSM.isInitialized) {
                    MainController.PrintManagerSM.FirePrintStateEvent(MainController.PrintManagerSM.PrintEventID.WentStopped);
                }

                if (MainController.PaperManager.Initialized) {
                    MainController.PaperManager.getPaperManagerSM().Fire(MainController.PaperManager.PaperEventID.WentShutdown);
                }

                PrinterInit.InterruptInit();    // This is to flush the phase register.



                CyvoFen.NSControllerOneThread.Instance.GetPrintEngineController().ResetDelayed();


                // WentPowerDown is fired before Stop so the engine machine handles it while still
                // running.
                MainController.EngineStatus.StateMachine.FireEngineStateEvent(MainController.EngineStatus.EngineEventID.WentPowerDown);
                MainController.EngineStatus.StateMachine.getSMEngineState().Stop();
                ApplicationLogger.Info("EngineState SM stopped!");

                LibertyIsShuttingDown = true;

                BackgroundProcessManager.Instance.StopAllThreads();


                // Inserting POWER_DOWN event in Database.            
                SQLiteLogHandler.DBQ.Enqueue(new InsertEventParameters(SQLiteLogHandler.EVENTID.POWER_DOWN, "Power Down"));
                // The queue is written out directly here, after the background threads have
                // already been stopped.
                SQLiteLogHandler.FlushDBQ();

            }
            catch (Exception ex) {
                ApplicationLogger.Error("Error in _restartPrinter,  ex:" + ex.ToString());
            }
            finally { 
                // application logger SHUTDOWN
                ApplicationLogger.Shutdown();
                EngineLogger.Shutdown();
                // Because this is in finally, the OS restart is issued even when the teardown
                // above threw; both loggers are already shut down, so nothing after this point is
                // logged.
                restart(); 
            }
        }

        /// <summary>
        /// Unlike the other workers this one is public and issues no OS command; shutdownPrinter's
        /// completion handler does that.
        /// </summary>
        public static void _shutdownPrinter() {
            try {

                ApplicationLogger.Info("------------------------------------------");
                ApplicationLogger.Info("Shutting Down Printer");
                ApplicationLogger.Info("------------------------------------------");

                if (MainController.PrintManagerSM.isInitialized) {
                    MainController.PrintManagerSM.FirePrintStateEvent(MainController.PrintManagerSM.PrintEventID.WentStopped);
                }

                if (MainController.PaperManager.Initialized) {
                    MainController.PaperManager.getPaperManagerSM().Fire(MainController.PaperManager.PaperEventID.WentShutdown);
                }

                PrinterInit.InterruptInit();    // This is to flush the phase register.

                // first: close the printer engine, all the fw writes, and all the queries.
                CyvoFen.NSControllerOneThread.Instance.GetPrintEngineController().Shutdown();

                // Cleanup all the events
                LibertyIsShuttingDown = true;
                BackgroundProcessManager.Instance.StopAllThreads();
				

                // On this path the engine machine is stopped without first receiving a power-down
                // event.
                MainController.EngineStatus.StateMachine.getSMEngineState().Stop();
                ApplicationLogger.Info("EngineState SM stopped!");


                // Called twice; the later call overwrites this value, so the stored time is taken
                // after the wait and the database flush.
                updatePowerOffTime();

                // The 30-second wait is skipped only when the OS major version is exactly 5; with
                // the 5-second sleep below, this worker otherwise takes at least 35 seconds.
                if (Environment.OSVersion.Version.Major != 5) {
                    // Sleep for 30 secs, for the scanner to shutdown gracefully.
                    System.Threading.Thread.Sleep(30000);
                }

                // Inserting POWER_DOWN event in Database.            
                SQLiteLogHandler.DBQ.Enqueue(new InsertEventParameters(SQLiteLogHandler.EVENTID.POWER_DOWN, "Power Down"));
                SQLiteLogHandler.FlushDBQ();
                updatePowerOffTime();
                System.Threading.Thread.Sleep(5000);

            }
            catch (Exception ex) {
                ApplicationLogger.Error("Error while trying to stop background threads: Ex: " + ex.ToString());
            }
            finally {

                // application logger SHUTDOWN
                ApplicationLogger.Shutdown();
                EngineLogger.Shutdown();
            }
        }

        /// <summary>
        /// Closes only the application: it neither shuts down nor resets the print engine
        /// controller, but stops the event monitor and closes the controller's connections last,
        /// after the database flush.
        /// </summary>
        internal static void _closeController() {
            try {
                ApplicationLogger.Info("------------------------------------------");
                ApplicationLogger.Info("Closing Liberty");
                ApplicationLogger.Info("------------------------------------------");
               

                if (MainController.PrintManagerSM.isInitialized) {
                    MainController.PrintManagerSM.FirePrintStateEvent(MainController.PrintManagerSM.PrintEventID.WentStopped);
                }
                ApplicationLogger.Debug("PrintManager sm stopped");

                if (MainController.PaperManager.Initialized) {
                    MainController.PaperManager.getPaperManagerSM().Fire(MainController.PaperManager.PaperEventID.WentShutdown);
                }
                ApplicationLogger.Debug("Papermanager sm stopped");

                PrinterInit.InterruptInit();    // This is to flush the phase register.

                // Cleanup all the events
                LibertyIsShuttingDown = true;
                BackgroundProcessManager.Instance.StopAllThreads();
                ApplicationLogger.Debug("stop all threads done");
                
                EventMonitor.Instance.StopEventMonitor();
                ApplicationLogger.Debug("event monitor stopped");

                // Get the last powerdown time
                updatePowerOffTime();

                // Write DBQ to database
                SQLiteLogHandler.FlushDBQ();

                CyvoFen.NSControllerOneThread.Instance.CloseConnections();

            }
            catch (Exception ex) {
                ApplicationLogger.Error("Error in closeController ex: " + ex.ToString());
            }
            finally {
                ApplicationLogger.Shutdown();
                EngineLogger.Shutdown();
            }
        }

        // Get the last powerdown time
        private static void updatePowerOffTime() {

            // Save the PowerOffTime in the GlobalSet.txt
            PrinterCounters.PowerOffTime = DateTime.UtcNow; // important: The ConnTimeOut calculations algorithm for next powerup uses the 
            // UTC offset value and needs this PowerOfftime in Var UTC.
            ApplicationLogger.Info("Power Off Time is " + PrinterCounters.PowerOffTime.ToString());
        }

        /// <summary>
        /// Requests application shutdown through the UI thread, then starts the Windows shutdown
        /// command with /r (restart) and a two-second delay.
        /// </summary>
        private static void restart()
        {
            
            // invoke the UI thread 

            ControlExtensions.UIThread(Window1.instance, () => { 
                // close the main GUI application   
                App.Current.Shutdown();
            });
         
            System.Diagnostics.Process.Start("shutdown", "/r /t 02");
        }
        

        /// <summary>
        /// Powers the printer down through the controller's CIS_IO if it is not already down, then
        /// asks Windows to shut down through the WMI Win32Shutdown method of Win32_OperatingSystem.
        /// </summary>
        private static void shutdown()
        {
            if ( !Window1.instance.controller.GetCIS_IO().isPrinterPoweredDown() ) {
                Window1.instance.controller.GetCIS_IO().printerPowerDown();
            }
            
            ManagementClass mcWin32 = new ManagementClass("Win32_OperatingSystem");
            mcWin32.Get();

            // A WMI shutdown call needs the shutdown privilege, which EnablePrivileges turns on
            // for calls made through this scope.
            mcWin32.Scope.Options.EnablePrivileges = true;
            ManagementBaseObject mboShutdown = mcWin32.GetMethodParameters("Win32Shutdown");

            mboShutdown["Flags"] = "1"; //  1 for normal 5 for forced shutdown  
            mboShutdown["Reserved"] = "0";

            foreach (ManagementObject manObj in mcWin32.GetInstances()) {
                manObj.InvokeMethod("Win32Shutdown", mboShutdown, null);
            }
        }


        #endregion
    }
}
