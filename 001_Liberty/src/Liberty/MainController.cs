/*
 * Drives a printer through three cooperating state machines and a job-streaming helper.
 * MainController's constructor creates the CIS sensor, initializes the engine-status and print-job
 * machines, starts a CIS polling thread and a report sender, and may power up the engine.
 * EngineStatus tracks engine states that other components fire, and forwards consequences to
 * PrintManagerSM and PaperManager. PaperManager runs a passive machine with roll-to-roll (R2R) and
 * roll-to-cut (R2C) branches, and PrintManagerSM walks each queued job from Dequeue through
 * Connect, Preparing, Transfering, Sent and Printing to Finished and Discard. PrintSteps opens the
 * TCP connection and streams the job file, signalling the print machine through shared wait
 * handles and CurrentJob; the engine and print machines must be initialized before any Fire call.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using System.Threading;
using Communicator;
using log4net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Net.Sockets;
using Appccelerate.StateMachine;
using Appccelerate.StateMachine.Machine;
using Appccelerate.StateMachine.Machine.Events;
using System.Security.Cryptography;
using Liberty.CyvoFen;
using MahApps.Metro.Controls.Dialogs;
using Liberty;
using Microsoft.Win32;

namespace Liberty
{
    /// <summary>
    /// Instance is overwritten by every construction, and it is how the nested static classes reach
    /// the controller; for example, setOperationMode asks it for the CIS sensor. The job-control
    /// methods below forward to the PrintProcessor passed to the constructor.
    /// </summary>
    public class MainController
    {
		private static readonly ILog log = LogManager.GetLogger("Application");

        /// <summary>
        /// Assigned near the end of the constructor, after the engine setup; every forwarding
        /// method (print, pause, resume and the paper sensor calls) dereferences it.
        /// </summary>
        private PrintProcessor printProcessor;
        /// <summary>
        /// Created by every constructor call, whether or not useCIS_IO is set. GetCIS_IO hides it
        /// when useCIS_IO is off, but the offset calculation in PrintSteps and the paper unfeed and
        /// cut handlers use this field directly.
        /// </summary>
        internal static CIS_IO CIS_Sensor;
        /// <summary>
        /// Stores the said string type objects from the printersm, this is used for gui log
        /// </summary>
        public static FixSizedConcurentQueue<string> EngineEventLog;
        /// <summary>
        /// controller singleton
        /// </summary>
        public static MainController Instance;

        /// <summary>
        /// Set only when report sending is enabled; it holds the ReportSender singleton, whose
        /// start method runs on its own thread.
        /// </summary>
        private ReportSender reportSender;

        /// <summary>
        /// Central class for printer control: contains most of the printer functionalities on top of the raw Transport layer
        /// </summary>
        /// <param name="processor">MUST be a valid initiliazed PrintProcessor</param>
        public MainController(PrintProcessor processor)
        {
            // Published before any other step, so the static singleton points at this object even
            // while the rest of the constructor is still running.
            Instance = this;

            // Each construction replaces any earlier queue with a fresh one, and its Limit is then
            // set to 100 entries.
            EngineEventLog = new FixSizedConcurentQueue<string>();
            EngineEventLog.Limit = 100;

            log.Debug("CIS_IO() will be instantiated");
            // The sensor is created and configured with 6 edges before either state machine
            // starts. 6 is the count that setOperationMode uses for Continuous and Blackmark
            // media; Label uses 4.
            CIS_Sensor = new CIS_IO();
            log.Debug("CIS_IO() instantiated");
            CIS_Sensor.SetEdgeNumber(6); 

            // The engine machine must exist first: FireEngineStateEvent uses its field without a
            // null check, and the print machine's actions fire engine events. This call also
            // starts the engine machine in Offline and enables the 8-second maintenance timer.
            EngineStatus.StateMachine.initializeEngineStateSM();  
            PrintManagerSM.InitializePrintManagerSM();

            // When connectToEngine is false, the polling thread, the power-up and the engine
            // connection message are all skipped, and only the local setup below runs.
            if (ConfigFileHandler.connectToEngine)
            {
                try
                {
                    if(ConfigFileHandler.useCIS_IO == true)
                    { 
                        // A background thread, so it does not keep the process alive at exit. It
                        // polls the CIS board every 150 ms until a fatal exception message ends
                        // it.
                        new Thread(() => readTimerLoop()){Name = "CIS Read Timer loop", IsBackground = true}.Start();
                    }
                }
                catch (Exception e)
                {
                    // Only creating and starting the thread is guarded here; exceptions thrown
                    // later inside readTimerLoop are caught by that method's own handler.
                    MetroMessageBox.ShowSync(Window1.instance, Liberty.Properties.LocalStrings.readTimerLoop_failed + e.ToString(), Liberty.Properties.LocalStrings.ERROR);
                }
                // The engine type is matched case-insensitively by prefix. Types starting with
                // "z2" only record the power-on time; every other type goes through
                // startPrintEngine, which acts only when the type is exactly "z3".
                if (ConfigFileHandler.engineType.ToLower().StartsWith("z2"))
                {
                    PrinterCounters.PowerOnTime = DateTime.UtcNow;
                    log.Debug("Power On Time is " + PrinterCounters.PowerOnTime);
                }
                else
                {
                    startPrintEngine();              
                }
                MessagePanel.Instance.showPanel(Liberty.Properties.LocalStrings.connecting_to_engine);
                // Only the Instance getter runs; the value it returns is discarded.
                var x = NSControllerOneThread.Instance; 
            }

            // Shown whether or not an engine connection was attempted; when one was, it follows
            // the connecting message.
            MessagePanel.Instance.showPanel(Liberty.Properties.LocalStrings.Initailizing_Liberty);

            printProcessor = processor;

            // Report sending is on unless the configuration disables it.
            if (!ConfigFileHandler.DisableReportSending)
            {
                StartReportSenderThread();
            }
        }

        /// <summary>
        /// Powers up a "z3" engine when CIS or GPIO control is available. For any other engine
        /// type, or when neither control condition holds, the method does nothing.
        /// </summary>
        private void startPrintEngine()
        {
            // The first clause needs a connected engine with CIS I/O; the second covers setups
            // without CIS I/O that have GPIO. Example: useCIS_IO false with hasGPIO true passes
            // the test.
            if ((ConfigFileHandler.connectToEngine && ConfigFileHandler.useCIS_IO) || (!ConfigFileHandler.useCIS_IO && ConfigFileHandler.hasGPIO))
            {
                // ToLower followed by CompareTo(...) == 0 gives an exact match that ignores case,
                // so "Z3" qualifies but "z3x" does not.
                if (ConfigFileHandler.engineType.ToLower().CompareTo("z3") == 0)
                {
                    log.Debug("Starting to power up print engine...");
                    try
                    {
                        Console.WriteLine("ConfigFileHandler.CIS_IO_panel_version = " + ConfigFileHandler.CIS_IO_panel_version);
                        // The first power query comes after a 400 ms pause. Power-up is requested
                        // only when the sensor reports the printer powered down, so an engine that
                        // is already running is left alone.
                        Thread.Sleep(400);
                        if (CIS_Sensor.isPrinterPoweredDown())
                        {
                            CIS_Sensor.printerPowerUp();                      
                        }
                    }
                    catch (Exception printerPowerUpEx)
                    {
                        // Failures while the application is shutting down are dropped silently;
                        // otherwise they are logged as errors and construction continues.
                        if (!PrinterManager.LibertyIsShuttingDown)
                        {
                            ApplicationLogger.Error("isPrinterPoweredDown() or printerPowerUp() failed\n" + printerPowerUpEx);
                        }
                    }
                    log.Debug("Print engine powered up.");
                }
            }
        }

        /// <summary>
        /// The WentPowerDown engine action calls this to decide whether the engine came back. It
        /// stops event monitoring, waits on the status event of the first network interface, then
        /// fires WentReset if the CIS sensor reports power and WentOffline otherwise. The fired
        /// event is queued on the engine machine and handled after the calling action returns.
        /// </summary>
        public static void printEngineRestarted()
        {
            try
            {
                ApplicationLogger.Debug("Print engine restart detected, restarting services...");
                EventMonitor.Instance.StopEventMonitor();
                
                // A zero-timeout WaitOne only tests the handle without blocking; its result is
                // discarded here.
                GUIInterface.Instance.NetworkInterfaces[0].StatusChangedEvent.WaitOne(0);
                int i = 0;
                // The do-while always sleeps at least once. It keeps sleeping one second per pass
                // while the handle still reports signalled and fewer than 60 passes have run, so
                // the wait lasts between 1 and 60 seconds; an i below 60 afterwards means the
                // handle stopped reporting signalled before the limit.
                do
                {
                    Thread.Sleep(1000);
                    i++;
                } while (GUIInterface.Instance.NetworkInterfaces[0].StatusChangedEvent.WaitOne(0) && i < 60);
                ApplicationLogger.Debug("Waiting for engine state changed cleared by " + ((i < 60) ? "lan state change" : "timeout"));

                // A powered engine goes to Restarting through WentReset; otherwise WentOffline is
                // fired. From PowerDown both transitions are registered.
                if (CIS_Sensor.isPrinterPoweredUp())
                {
                    EngineStatus.StateMachine.FireEngineStateEvent(EngineStatus.EngineEventID.WentReset);
                }
                else
                {
                    EngineStatus.StateMachine.FireEngineStateEvent(EngineStatus.EngineEventID.WentOffline);
                }

            }
            catch (Exception ex)
            {
                // Any failure in the restart sequence is logged at debug level only, and nothing
                // is rethrown.
                log.Debug("Exception while trying to restart processes to cope with engine restart, Ex: ", ex);
            }
        }

        /// <summary>
        /// Polling loop for the CIS board, run on the thread started in the constructor. Each pass
        /// calls CIS_IO_Comm and then sleeps 150 ms; the loop has no normal exit.
        /// </summary>
        private void readTimerLoop()
        {
            while (true)
            {
                try
                {
                    CIS_Sensor.CIS_IO_Comm();
                    Thread.Sleep(150);
                }
                catch (Exception ex)
                {
                    // After a non-fatal exception the sleep is skipped, so the next poll starts at
                    // once.
                    log.Debug(ex.ToString() + "\r\n" + ex.StackTrace);
                    // Only the exact messages FATAL_SHUTDOWN_NEEDED and FATAL_SHUTDOWN_NEEDED_2
                    // close the controller and end the loop. Any other exception is logged as an
                    // error and polling continues.
                    if (ex.Message.Equals("FATAL_SHUTDOWN_NEEDED") || ex.Message.Equals("FATAL_SHUTDOWN_NEEDED_2"))
                    {
                        PrinterManager.closeController(true);
                        break;
                    }
                    ApplicationLogger.Error("readTimerLoop() failed\n" + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Forwards the job to the PrintProcessor; this is valid only once the constructor has
        /// assigned printProcessor.
        /// </summary>
        public void print(PrintJob job)
        {
            printProcessor.print(job);
        }

        public void cancelJob()
        {
        }

        public void cancelAllJobs()
        {
        }

        public void pauseJob()
        {
        }

        public void ClearPrintQueue()
        {
            printProcessor.ClearAllJob();
        }

        public void resumeJob()
        {
        }

        public void pause()
        {
            printProcessor.pause();
        }

        public void resume()
        {
            printProcessor.resume();
        }

        internal void SetPaperSensorOff()
        {
            printProcessor.SetPaperSensorOff();
        }

        internal void SetPaperSensorOn()
        {
            printProcessor.SetPaperSensorOn();
        }

        /// <summary>
        /// Returns the shared sensor only when useCIS_IO is enabled and null otherwise, so callers
        /// such as setOperationMode must check for null.
        /// </summary>
        internal CIS_IO GetCIS_IO()
        {
            if (ConfigFileHandler.useCIS_IO)
            {
                return CIS_Sensor;
            }
            return null;
        }

        internal bool GetPaperSensorState()
        {
            return printProcessor.GetPaperSensorState();
        }

        /// <summary>
        /// Runs ReportSender.start on a named background thread; the controller does not wait for
        /// it to finish.
        /// </summary>
        private void StartReportSenderThread()
        {
            reportSender = ReportSender.Instance;
            new Thread(() => reportSender.start()) { IsBackground = true, Name = "ReportSenderThread" }.Start();
            ApplicationLogger.Debug("ReportSenderThread started...");
        }
        #region Events
        /// <summary>
        /// Static holder for the engine-status machine, its maintenance timers, the translated
        /// state names, and the engineStateChanged and engineReady events. Other code reports
        /// engine conditions through StateMachine.FireEngineStateEvent. Each accepted transition
        /// updates the GUI and starts follow-up work in the print and paper machines.
        /// </summary>
        public static class EngineStatus
        {
            /// <summary>
            /// Raised from every engine transition action with the new state.
            /// initializeEngineStateSM subscribes an empty handler, so this raise never meets a
            /// null delegate.
            /// </summary>
            public static event engineStateChanged engineStateChangedEvent;
            /// <summary>
            /// Invoked with true on WentReady, WentStandby and WentPrinting, and with false on
            /// WentError, WentPowerDown, WentOffline, ClamshellOpened and most WentMaint events,
            /// telling the consumer thread whether it may continue.
            /// </summary>
            public static event engineReadyDelegate engineReady;
            /// <summary>
            /// Set at the end of initializeEngineStateSM. Until then ReloadTranslationsDictionary
            /// only rebuilds the dictionary and does not touch the GUI.
            /// </summary>
            private static volatile bool initDone = false;
            /// <summary>
            /// Rebuilds the state-name map from LocalStrings so that a language change is picked
            /// up. Once the machine is initialized, it also refreshes the GUI string for the
            /// current state.
            /// </summary>
            public static void ReloadTranslationsDictionary()
            {
                translatableStateNamesDict = new Dictionary<EngineStateID, string>
                {
                    { EngineStateID.Offline, Liberty.Properties.LocalStrings.Offline },
                    { EngineStateID.Standby, Liberty.Properties.LocalStrings.Standby },
                    { EngineStateID.Ready, Liberty.Properties.LocalStrings.Ready },
                    { EngineStateID.Printing, Liberty.Properties.LocalStrings.Printing1 },
                    { EngineStateID.Error, Liberty.Properties.LocalStrings.Error1 },
                    { EngineStateID.Maint, Liberty.Properties.LocalStrings.Maintenance },
                    { EngineStateID.Restarting, Liberty.Properties.LocalStrings.Restarting },
                    { EngineStateID.Paused, Liberty.Properties.LocalStrings.Paused },
                    { EngineStateID.Clamshell_Open, Liberty.Properties.LocalStrings.Enginedoor_open },
                    { EngineStateID.PowerDown, Liberty.Properties.LocalStrings.Powering_down },
                };
                if (initDone)
                {
                    // The index lookup would throw for a state without an entry; every
                    // EngineStateID is listed above.
                    GUIInterface.Instance.currentEngineStateString = translatableStateNamesDict[StateMachine.SMEngineStateInfo.currentState];
                }
            }
            #endregion

            /// <summary>
            /// Elapsed handler of runningMaintTimer, called on a thread-pool thread. In Maint it
            /// either leaves maintenance, reports an error or restarts the countdown, and in
            /// Offline it restarts the countdown. In every other state it stops the timer, so the
            /// timer keeps running only while the engine sits in Maint or Offline.
            /// </summary>
            private static void runningMaintTimeout(object sender, System.Timers.ElapsedEventArgs e)
            {
                if (StateMachine.SMEngineStateInfo.currentState == EngineStateID.Maint)
                {
                    string engineStatus = NSControllerOneThread.Instance.GetPrintEngineController().GetEngineStatus();
                    // Maintenance ends on its own when no custom maintenance is running and the
                    // engine status contains ONLINE: WentStandby moves Maint to Standby. The timer
                    // is left running, and its next tick finds Standby and stops it.
                    if (!StateMachine.isCustomMaintenanceInProgress && engineStatus.ToUpper().Contains("ONLINE"))
                    {
                        StateMachine.FireEngineStateEvent(EngineEventID.WentStandby);
                        return;
                    }
                    Console.WriteLine("Maintenance Grace timer restarting, current states: Engine: " + engineStatus + " mech:  " + NSControllerOneThread.Instance.GetPrintEngineController().GetMechState());
                    // The status text is matched case-insensitively for ERROR, PAPERPATH or
                    // MECH_CANCELPAGE. Any of these raises the clear-error prompt, moves Maint to
                    // Error and stops the timer.
                    if (engineStatus.ToUpper().Contains("ERROR") || engineStatus.ToUpper().Contains("PAPERPATH") || engineStatus.ToUpper().Contains("MECH_CANCELPAGE"))
                    {
                        GUIInterface.Instance.showClearEngineError = true;
                        ApplicationLogger.Debug("Went Engine error from Maint timeout");
                        StateMachine.FireEngineStateEvent(EngineEventID.WentError);
                        StateMachine.runningMaintTimer.Stop();
                        return;
                    }
                    // Stop followed by Start restarts the 8-second countdown from zero, so each
                    // check comes a full interval after the previous one.
                    StateMachine.runningMaintTimer.Stop();
                    StateMachine.runningMaintTimer.Start();
                    return;
                }
                if (StateMachine.SMEngineStateInfo.currentState == EngineStateID.Offline)
                {
                    Console.WriteLine("Maintenance Grace timer restarting, Engine Offline");
                    StateMachine.runningMaintTimer.Stop();
                    StateMachine.runningMaintTimer.Start();
                    return;
                }
                // Any other state stops the timer. The WentMaint action and most WentEndMaint
                // paths start it again.
                StateMachine.runningMaintTimer.Stop();
            }

            public static ManualResetEvent EngineNotReady = new ManualResetEvent(true);
            /// <summary>
            /// Set at the start of every engine transition action. WaitForState waits on it, and
            /// the Restarting action clears it before polling; being auto-reset, one Set releases a
            /// single waiter.
            /// </summary>
            public static AutoResetEvent EngineStateChanged = new AutoResetEvent(false);
            /// <summary>
            /// Dictionary of translatable state names, used as tasbar log messages
            /// </summary>
            public static Dictionary<EngineStateID, string> translatableStateNamesDict = new Dictionary<EngineStateID, string>
                {
                    { EngineStateID.Offline, Liberty.Properties.LocalStrings.Offline },
                    { EngineStateID.Standby, Liberty.Properties.LocalStrings.Standby },
                    { EngineStateID.Ready, Liberty.Properties.LocalStrings.Ready },
                    { EngineStateID.Printing, Liberty.Properties.LocalStrings.Printing1 },
                    { EngineStateID.Error, Liberty.Properties.LocalStrings.Error1 },
                    { EngineStateID.Maint, Liberty.Properties.LocalStrings.Maintenance },
                    { EngineStateID.Restarting, Liberty.Properties.LocalStrings.Restarting },
                    { EngineStateID.Paused, Liberty.Properties.LocalStrings.Paused },
                    { EngineStateID.Clamshell_Open, Liberty.Properties.LocalStrings.Enginedoor_open },
                    { EngineStateID.PowerDown, Liberty.Properties.LocalStrings.Powering_down },
                };
            #region SMEngine
            /// <summary>
            /// Owns an Appccelerate active state machine: Fire only queues the event, and a worker
            /// thread runs the transition and its Execute action. An event fired from inside an
            /// action therefore waits behind it and runs after that action returns. Sleeps inside
            /// actions delay every engine event queued after them.
            /// </summary>
            public static class StateMachine
            {

                /// <summary>
                /// Created by initializeEngineStateSM and null before that; a Fire call made
                /// earlier throws inside the try of FireEngineStateEvent and is only logged.
                /// </summary>
                private static ActiveStateMachine<EngineStateID, EngineEventID> SMEngineState;
                /// <summary>
                /// 8000 ms interval with the default auto-reset; created and enabled at the end of
                /// initializeEngineStateSM.
                /// </summary>
                internal static System.Timers.Timer runningMaintTimer; //Serves to bring the engine to Standby from maintenance state when forgotten
                /// <summary>
                /// Created anew by each startCustomMaintenanceTimer call as a one-shot 720000 ms
                /// timer; null until the first custom maintenance.
                /// </summary>
                internal static System.Timers.Timer runningCustomMaintTimer; //Serves to bring the engine to Standby from maintenance state when forgotten for 12 minutes for Custom maintenance status

                public static ActiveStateMachine<EngineStateID, EngineEventID> getSMEngineState()
                {
                    return SMEngineState;
                }

                /// <summary>
                /// Serializes the additionalInfo write and the enqueue in FireEngineStateEvent. It
                /// does not cover the transition action, which runs later on the worker.
                /// </summary>
                private static Object SMEngineStateLock = new Object();
                /// <summary>
                /// Shared record of the engine machine: the current state, the history, and the
                /// additionalInfo text that the transition action reads to choose job-related
                /// follow-ups.
                /// </summary>
                public static SMInfo<EngineStateID, EngineEventID> SMEngineStateInfo = new SMInfo<EngineStateID, EngineEventID>();

                //firing the event which influences the StateMachine
                public static void FireEngineStateEvent(EngineEventID evnt, string additionalInfo = null)
                {
                    // A null additionalInfo is stored as an empty string, so the action's ToUpper
                    // checks never see null. The action runs later on the worker and reads the
                    // value held at that moment.
                    lock (SMEngineStateLock)
                    {
                        if (additionalInfo != null)
                        {
                            SMEngineStateInfo.additionalInfo = additionalInfo;
                        }
                        else
                        {
                            SMEngineStateInfo.additionalInfo = "";
                        }
                        try
                        {
                            // Fire returns once the event is queued. Exceptions inside the
                            // transition action are caught in FireConsequentJobQueueProcess rather
                            // than here.
                            SMEngineState.Fire(evnt);
                        }
                        catch (Exception ex)
                        {
                            log.Debug("Error while firing SM event, Ex:", ex);
                        }
                    }
                }
                //initialize the StateMachine
                public static void initializeEngineStateSM()
                {


                    // Every transition is registered through registerSMJobQueueTransition, so each
                    // accepted event runs FireConsequentJobQueueProcess with its source, event and
                    // target. Pairs that are not listed are declined and only logged.
                    SMEngineState = new ActiveStateMachine<EngineStateID, EngineEventID>("EngineStateSM");

                    // From Standby the engine can become Ready, fail, enter maintenance, power
                    // down, print, or report the clamshell open; WentStandby itself is not
                    // accepted here.
                    registerSMJobQueueTransition(EngineStateID.Standby, EngineEventID.WentReady, EngineStateID.Ready);
                    registerSMJobQueueTransition(EngineStateID.Standby, EngineEventID.WentError, EngineStateID.Error);
                    registerSMJobQueueTransition(EngineStateID.Standby, EngineEventID.WentMaint, EngineStateID.Maint);
                    registerSMJobQueueTransition(EngineStateID.Standby, EngineEventID.WentPowerDown, EngineStateID.PowerDown);
                    registerSMJobQueueTransition(EngineStateID.Standby, EngineEventID.WentPrinting, EngineStateID.Printing);
                    registerSMJobQueueTransition(EngineStateID.Standby, EngineEventID.ClamshellOpened, EngineStateID.Clamshell_Open);

                    // Ready mirrors Standby, except that WentStandby returns to Standby in place
                    // of WentReady.
                    registerSMJobQueueTransition(EngineStateID.Ready, EngineEventID.WentStandby, EngineStateID.Standby);
                    registerSMJobQueueTransition(EngineStateID.Ready, EngineEventID.WentError, EngineStateID.Error);
                    registerSMJobQueueTransition(EngineStateID.Ready, EngineEventID.WentMaint, EngineStateID.Maint);
                    registerSMJobQueueTransition(EngineStateID.Ready, EngineEventID.WentPowerDown, EngineStateID.PowerDown);
                    registerSMJobQueueTransition(EngineStateID.Ready, EngineEventID.WentPrinting, EngineStateID.Printing);
                    registerSMJobQueueTransition(EngineStateID.Ready, EngineEventID.ClamshellOpened, EngineStateID.Clamshell_Open);

                    // Maint has two self-transitions, WentMaint and WentEndMaint. The state does
                    // not change, but the action still runs, and that is where the maintenance
                    // timers and the job-resume logic sit.
                    registerSMJobQueueTransition(EngineStateID.Maint, EngineEventID.WentError, EngineStateID.Error);
                    registerSMJobQueueTransition(EngineStateID.Maint, EngineEventID.WentMaint, EngineStateID.Maint);
                    registerSMJobQueueTransition(EngineStateID.Maint, EngineEventID.WentPowerDown, EngineStateID.PowerDown);
                    registerSMJobQueueTransition(EngineStateID.Maint, EngineEventID.WentEndMaint, EngineStateID.Maint);
                    registerSMJobQueueTransition(EngineStateID.Maint, EngineEventID.WentStandby, EngineStateID.Standby);
                    registerSMJobQueueTransition(EngineStateID.Maint, EngineEventID.WentPrinting, EngineStateID.Printing);
                    registerSMJobQueueTransition(EngineStateID.Maint, EngineEventID.WentReset, EngineStateID.Restarting);
                    registerSMJobQueueTransition(EngineStateID.Maint, EngineEventID.ClamshellOpened, EngineStateID.Clamshell_Open);

                    // Printing accepts WentPrinting as a self-transition, so per-page begin and
                    // end notices reach the action. No other state accepts WentPaused.
                    registerSMJobQueueTransition(EngineStateID.Printing, EngineEventID.WentReady, EngineStateID.Ready);
                    registerSMJobQueueTransition(EngineStateID.Printing, EngineEventID.WentError, EngineStateID.Error);
                    registerSMJobQueueTransition(EngineStateID.Printing, EngineEventID.WentMaint, EngineStateID.Maint);
                    registerSMJobQueueTransition(EngineStateID.Printing, EngineEventID.WentPrinting, EngineStateID.Printing);
                    registerSMJobQueueTransition(EngineStateID.Printing, EngineEventID.WentStandby, EngineStateID.Standby);
                    registerSMJobQueueTransition(EngineStateID.Printing, EngineEventID.WentPaused, EngineStateID.Paused);
                    registerSMJobQueueTransition(EngineStateID.Printing, EngineEventID.WentReset, EngineStateID.Restarting);
                    registerSMJobQueueTransition(EngineStateID.Printing, EngineEventID.ClamshellOpened, EngineStateID.Clamshell_Open);

                    // From Offline, WentOnline goes to Maint, not Standby; the WentOnline action
                    // then fires WentStandby if the engine reports ONLINE. Offline has no error,
                    // printing or power-down transitions.
                    registerSMJobQueueTransition(EngineStateID.Offline, EngineEventID.WentStandby, EngineStateID.Standby);
                    registerSMJobQueueTransition(EngineStateID.Offline, EngineEventID.WentMaint, EngineStateID.Maint);
                    registerSMJobQueueTransition(EngineStateID.Offline, EngineEventID.WentOnline, EngineStateID.Maint);
                    registerSMJobQueueTransition(EngineStateID.Offline, EngineEventID.WentReset, EngineStateID.Restarting);

                    // Error is left only through Standby, Maint or PowerDown. Leaving it stops
                    // clearEETimer in the from-state pass of the action.
                    registerSMJobQueueTransition(EngineStateID.Error, EngineEventID.WentStandby, EngineStateID.Standby);
                    registerSMJobQueueTransition(EngineStateID.Error, EngineEventID.WentMaint, EngineStateID.Maint);
                    registerSMJobQueueTransition(EngineStateID.Error, EngineEventID.WentPowerDown, EngineStateID.PowerDown);

                    // Restarting is left through Maint, Standby or PowerDown; the Restarting
                    // action polls the engine status to fire a follow-up event.
                    registerSMJobQueueTransition(EngineStateID.Restarting, EngineEventID.WentMaint, EngineStateID.Maint);
                    registerSMJobQueueTransition(EngineStateID.Restarting, EngineEventID.WentEndMaint, EngineStateID.Maint);
                    registerSMJobQueueTransition(EngineStateID.Restarting, EngineEventID.WentStandby, EngineStateID.Standby);
                    registerSMJobQueueTransition(EngineStateID.Restarting, EngineEventID.WentPowerDown, EngineStateID.PowerDown);

                    // Paused returns to Printing through either WentPrinting or WentUnPaused.
                    registerSMJobQueueTransition(EngineStateID.Paused, EngineEventID.WentStandby, EngineStateID.Standby);
                    registerSMJobQueueTransition(EngineStateID.Paused, EngineEventID.WentPrinting, EngineStateID.Printing);
                    registerSMJobQueueTransition(EngineStateID.Paused, EngineEventID.WentUnPaused, EngineStateID.Printing);
                    registerSMJobQueueTransition(EngineStateID.Paused, EngineEventID.WentError, EngineStateID.Error);
                    registerSMJobQueueTransition(EngineStateID.Paused, EngineEventID.WentMaint, EngineStateID.Maint);
                    registerSMJobQueueTransition(EngineStateID.Paused, EngineEventID.ClamshellOpened, EngineStateID.Clamshell_Open);

                    // Clamshell_Open has no WentReady transition. When the state is left, the
                    // from-state pass rechecks paper, caps the service station and informs the
                    // paper machine.
                    registerSMJobQueueTransition(EngineStateID.Clamshell_Open, EngineEventID.WentError, EngineStateID.Error);
                    registerSMJobQueueTransition(EngineStateID.Clamshell_Open, EngineEventID.WentMaint, EngineStateID.Maint);
                    registerSMJobQueueTransition(EngineStateID.Clamshell_Open, EngineEventID.WentEndMaint, EngineStateID.Maint);
                    registerSMJobQueueTransition(EngineStateID.Clamshell_Open, EngineEventID.WentPrinting, EngineStateID.Printing);
                    registerSMJobQueueTransition(EngineStateID.Clamshell_Open, EngineEventID.WentStandby, EngineStateID.Standby);
                    registerSMJobQueueTransition(EngineStateID.Clamshell_Open, EngineEventID.WentReset, EngineStateID.Restarting);
                    registerSMJobQueueTransition(EngineStateID.Clamshell_Open, EngineEventID.WentPowerDown, EngineStateID.PowerDown);

                    // WentUnPaused also returns to Printing from Clamshell_Open.
                    registerSMJobQueueTransition(EngineStateID.Clamshell_Open, EngineEventID.WentUnPaused, EngineStateID.Printing);

                    // PowerDown is the only state with a WentOffline transition;
                    // printEngineRestarted fires WentOffline or WentReset from here.
                    registerSMJobQueueTransition(EngineStateID.PowerDown, EngineEventID.WentStandby, EngineStateID.Standby);
                    registerSMJobQueueTransition(EngineStateID.PowerDown, EngineEventID.WentReset, EngineStateID.Restarting);
                    registerSMJobQueueTransition(EngineStateID.PowerDown, EngineEventID.WentOffline, EngineStateID.Offline);
                    //register listener to test things for now dummyMethod
                    engineStateChangedEvent += new engineStateChanged(dummyMethod);
                    

                    // Declined and failed transitions are only logged; the machine's state stays
                    // as it was.
                    SMEngineState.TransitionDeclined

                                    += SmEngineStateOnTransitionDeclined;
                    SMEngineState.TransitionExceptionThrown += SmEngineStateOnTransitionExceptionThrown;
                    // The engine machine starts in Offline, and nothing leaves Offline until
                    // another component fires an event.
                    SMEngineState.Initialize(EngineStateID.Offline);
                    SMEngineState.Start();
                    ApplicationLogger.Info("EngineStatus SM initialized..");

                    // The timer is enabled at once. While the engine stays Offline, each tick
                    // restarts it; in states other than Maint and Offline the next tick stops it.
                    runningMaintTimer = new System.Timers.Timer(8000);
                    runningMaintTimer.Elapsed += runningMaintTimeout;
                    runningMaintTimer.Enabled = true;
                    // Set last, so ReloadTranslationsDictionary refreshes the GUI only once the
                    // machine and its timer exist.
                    initDone = true;
                }

                private static void SmEngineStateOnTransitionExceptionThrown(object sender, TransitionExceptionEventArgs<EngineStateID, EngineEventID> transitionExceptionEventArgs)
                {
                    ApplicationLogger.Error("EngineStatus: Transition exception:  " + transitionExceptionEventArgs.Exception);
                }

                private static void SmEngineStateOnTransitionDeclined(object sender, TransitionEventArgs<EngineStateID, EngineEventID> transitionEventArgs)
                {
                    ApplicationLogger.Debug("EngineStatus: Transition denied: " + transitionEventArgs.StateId + " -> " + transitionEventArgs.EventId);
                }
                private static void dummyMethod(EngineStateID engineState) { }
                /// <summary>
                /// Handler for CIS_IO.engineOnline, registered on the first WentStandby. It acts
                /// only in Offline and only for online == true, firing WentReset so that the engine
                /// moves from Offline to Restarting.
                /// </summary>
                private static void CIS_IO_engineOnline(bool online)
                {
                    if (StateMachine.SMEngineStateInfo.currentState == EngineStateID.Offline)
                    {
                        if (online)
                        {
                            FireEngineStateEvent(EngineEventID.WentReset);
                        }
                    }
                }
                //register transitions for conveniency
                private static void registerSMJobQueueTransition(EngineStateID from, EngineEventID evnt, EngineStateID to)
                {
                    // Builds one Appccelerate transition whose action forwards the source, event
                    // and target to the shared handler; each registration captures its own values.
                    SMEngineState.In(@from).On(evnt).Goto(to).Execute(() =>
                    {
                        FireConsequentJobQueueProcess(@from, evnt, to);
                    }
                    );
                }
                //act according to the event current state and the current events
                //This things are what the Job processing State Machine shoud do
                private static void FireConsequentJobQueueProcess(EngineStateID from, EngineEventID evnt, EngineStateID currentState)
                {
                    // Common action for every engine transition. After recording the state and
                    // updating the GUI, the work runs in three passes: by event, then by the state
                    // being left, then by the state entered. Any exception skips the remaining
                    // passes and is logged at debug level.
                    try
                    {
                        //hanlde the saving of the gone event and the current state to the state machine data class
                        StateMachine.SMEngineStateInfo.saveState(@from, evnt, currentState);
                        // Signalled right after the new state is saved, so WaitForState callers
                        // see it when they wake.
                        EngineStateChanged.Set();
                        engineStateChangedEvent(currentState); //Depricated
                        // The GUI status and the maintenance flag follow the entered state, so
                        // self-transitions refresh them too.
                        setUIState(currentState);
                        if (currentState == EngineStateID.Maint) 
                        {
                            GUIInterface.Instance.isMaintenanceActive = true;
                        }
                        else
                        {
                            GUIInterface.Instance.isMaintenanceActive = false;
                        }
                        switch (evnt)
                        {
                            case EngineEventID.WentError:
                                {
                                    // The print job is told about the engine error only while it
                                    // is active. Finished, Stopped and Waiting_for_job are
                                    // skipped, so an idle job is not moved to Error.
                                    if (CurrentJob.state != PrintManagerSM.PrintStateID.Finished && CurrentJob.state != PrintManagerSM.PrintStateID.Stopped && CurrentJob.state != PrintManagerSM.PrintStateID.Waiting_for_job)
                                    {
                                        PrintManagerSM.FirePrintStateEvent(PrintManagerSM.PrintEventID.WentEngineError);
                                    }
                                    // ErrorHappened sets ErrorFlag when paper is under the head,
                                    // which makes the next WentCut use R2RCut.
                                    PaperManager.ErrorHappened();
                                    // Started on every engine error and stopped when the engine
                                    // leaves Error.
                                    PrinterInit.Instance.clearEETimer.Start();
                                    log.Debug("Printer State: ERROR");
                                    engineReady(false); //consumer thread can't continue (n)
                                    // Statistics with the current ink status are saved only for
                                    // errors raised from Printing or Ready.
                                    if(from.Equals(EngineStateID.Printing) || from.Equals(EngineStateID.Ready))
                                    {
                                        Window1.instance.saveStatisticalDataToDBCore(NSControllerOneThread.Instance.GetConsumables().GetInkStatus());
                                    }
                                    break;
                                }
                            case EngineEventID.WentMaint:
                                {
                                    // An additionalInfo containing JOB START, JOB MID or JOB DONE
                                    // marks maintenance during a job; in that case engineReady is
                                    // not called with false.
                                    if (!StateMachine.SMEngineStateInfo.additionalInfo.ToUpper().Contains("JOB START") &&
                                        !StateMachine.SMEngineStateInfo.additionalInfo.ToUpper().Contains("JOB MID") &&
                                        !StateMachine.SMEngineStateInfo.additionalInfo.ToUpper().Contains("JOB DONE"))
                                    {
                                        engineReady(false); //consumer thread can't continue (only when not waiting between copies)
                                    }

                                    // CUSTOM MAINT sets the custom flag and starts the one-shot
                                    // 12-minute timer. While the flag is set, WentStandby is
                                    // turned back into WentMaint, and WentEndMaint without the
                                    // marker is ignored.
                                    if(StateMachine.SMEngineStateInfo.additionalInfo.ToUpper().Contains("CUSTOM MAINT"))
                                    {
                                        isCustomMaintenanceInProgress = true;
                                        startCustomMaintenanceTimer();
                                    }
                                    try
                                    {
                                        // Stop then Start restarts the 8-second maintenance
                                        // countdown on every WentMaint; the empty catch keeps a
                                        // Stop failure from skipping the Start.
                                        runningMaintTimer.Stop();
                                    }
                                    catch (Exception)
                                    {
                                    }
                                    runningMaintTimer.Start();

                                    break;
                                }
                            case EngineEventID.WentEndMaint:
                                {
                                    // POWERDOWN in additionalInfo turns the end of maintenance
                                    // into WentPowerDown, which is queued and handled after this
                                    // action and leads from Maint to PowerDown.
                                    if (StateMachine.SMEngineStateInfo.additionalInfo.ToUpper().Contains("POWERDOWN"))
                                    {
                                        StateMachine.FireEngineStateEvent(EngineEventID.WentPowerDown);
                                        break;
                                    }
                                    //if Maintenance SM was triggered from custom cleaning, no endmaint signal needed
                                    if (isCustomMaintenanceInProgress && !StateMachine.SMEngineStateInfo.additionalInfo.ToUpper().Contains("CUSTOM MAINT"))
                                        return;

                                    // Reached only when no custom maintenance is running or this
                                    // event carries CUSTOM MAINT; the return above also skips the
                                    // from-state and target-state passes. Ending custom
                                    // maintenance clears the flag and stops its timer.
                                    if(isCustomMaintenanceInProgress)
                                    { 
                                        isCustomMaintenanceInProgress = false;
                                        runningCustomMaintTimer.Stop();
                                    }
                                    try
                                    {
                                        runningMaintTimer.Stop();
                                    }
                                    catch (Exception)
                                    {
                                    }
                                    //check what state went to maintenance
                                    if (StateMachine.SMEngineStateInfo.additionalInfo.ToUpper().Contains("JOB START") || StateMachine.SMEngineStateInfo.additionalInfo.ToUpper().Contains("JOB MID"))
                                    {
                                        // JOB START or JOB MID returns both the print job and the
                                        // engine to Printing; Maint accepts WentPrinting, so the
                                        // engine moves from Maint to Printing once this action
                                        // ends.
                                        PrintManagerSM.FirePrintStateEvent(PrintManagerSM.PrintEventID.WentPrinting);
                                        StateMachine.FireEngineStateEvent(EngineEventID.WentPrinting);
                                    }
                                    // JOB END sends the engine to Standby and skips restarting the
                                    // maintenance timer; every other text falls through to the
                                    // restart below.
                                    if (StateMachine.SMEngineStateInfo.additionalInfo.ToUpper().Contains("JOB END"))
                                    {                                    
                                        StateMachine.FireEngineStateEvent(EngineEventID.WentStandby);
                                        break;
                                    }
                                    runningMaintTimer.Start();
                                    break;
                                }
                            case EngineEventID.WentReset:
                                {
                                    // Runs on the engine worker, so the 5-second pause, the
                                    // monitor reset and the communication restart delay every
                                    // queued engine event. The paper machine then gets
                                    // WentRestarting, which from any R2C or R2R state leads to
                                    // Restarting and on to Init.
                                    Thread.Sleep(5000);
                                    EngineLogger.Info("Communication modules restarting...");
                                    EventMonitor.Instance.ResetEventMonitor();
                                    NSControllerOneThread.Instance.communicationController.Restart();
                                    GUIInterface.Instance.updateInkLevel();
                                    PaperManager.FirePaperStateEvent(PaperManager.PaperEventID.WentRestarting);
                                    break;
                                }
                            case EngineEventID.WentPowerDown:
                                {
                                    engineReady(false);
                                    // A job caught printing is failed with a reason text before
                                    // the connections are closed.
                                    if (from == EngineStateID.Printing)
                                    {
                                        PrintManagerSM.FirePrintStateEvent(PrintManagerSM.PrintEventID.WentError, "Engine Powering Down");
                                    }
                                    // Fires the paper machine directly, not through
                                    // FirePaperStateEvent, so the paper lock is not taken and the
                                    // paper additionalInfo is left unchanged. The WentShutdown
                                    // action saves settings, deals with paper under the head and
                                    // signals shutdownFinished.
                                    PaperManager.getPaperManagerSM().Fire(PaperManager.PaperEventID.WentShutdown);
                                    NSControllerOneThread.Instance.CloseConnections();
                                    // printEngineRestarted blocks this action for up to 60 seconds
                                    // and then queues WentReset or WentOffline; either one leaves
                                    // PowerDown after this action ends.
                                    printEngineRestarted();
                                    break;
                                }
                            case EngineEventID.WentReady:
                                {
                                    // Ready releases the consumer thread and marks that the next
                                    // R2R job is not the first on the roll.
                                    engineReady(true);
                                    // Ha konci r2r job prejde do ready za predpokladu, ze dalsi job bude pocitat s
                                    // chybedjicim firstJob signalem
                                    PaperManager.firstJobinR2R = false;
                                    // A transition from Printing whose additionalInfo contains JOB
                                    // END finishes the print job.
                                    if (from == EngineStateID.Printing && StateMachine.SMEngineStateInfo.additionalInfo.ToUpper().Contains("JOB END"))
                                    {
                                        PrintManagerSM.FirePrintStateEvent(PrintManagerSM.PrintEventID.WentFinished);
                                    }

                                    break;
                                }
                            case EngineEventID.WentStandby:
                                {
                                    //bussy waiting for maintenance to finish -> this must be bypassed 
                                    if(isCustomMaintenanceInProgress)
                                    {
                                        // While custom maintenance is running, Standby is turned
                                        // straight back into Maint, and the rest of this action,
                                        // including the later passes, is skipped.
                                        FireEngineStateEvent(EngineEventID.WentMaint);
                                        return;
                                    }
                                    // Subscribes CIS_IO_engineOnline on the first arrival in
                                    // Standby; registeredRestart keeps the handler from being
                                    // added a second time.
                                    if (!registeredRestart)
                                    {
                                        CIS_IO.engineOnline += new CIS_IO.engineOnlineDelegate(CIS_IO_engineOnline);
                                        registeredRestart = true;
                                    }

                                    // uvolneni vlakna poskytujiciho payload pro consumera
                                    engineReady(true);
                                    // Same JOB END rule as in the WentReady case, applied when
                                    // Printing ends in Standby.
                                    if (from == EngineStateID.Printing && StateMachine.SMEngineStateInfo.additionalInfo.ToUpper().Contains("JOB END"))
                                    {
                                        // mam dalsi job ke zpracovani
                                        PrintManagerSM.FirePrintStateEvent(PrintManagerSM.PrintEventID.WentFinished);
                                    }

                                    break;
                                }
                            case EngineEventID.WentPrinting:
                                {
                                    engineReady(true); //consumer thread can continue (for OP mode continuous)

                                    // Compared exactly. "Page begin" moves the print job to
                                    // Printing and "Page end" does nothing. Any other text,
                                    // including the empty string stored for a null argument,
                                    // counts as a job start or continuation and is logged to the
                                    // database.
                                    if (StateMachine.SMEngineStateInfo.additionalInfo == "Page begin")
                                    {
                                        PrintManagerSM.FirePrintStateEvent(PrintManagerSM.PrintEventID.WentPrinting);
                                    }
                                    else if (StateMachine.SMEngineStateInfo.additionalInfo != "Page end")
                                    {
                                        DateTime updateTime = DateTime.Now;
                                        long[,] inkUsage = NSControllerOneThread.Instance.GetConsumables().GetInkStatus();
                                        bool wasPaused = false;
                                        // A print job that is paused when the engine resumes
                                        // printing is logged as continued rather than started.
                                        if (CurrentJob.state == PrintManagerSM.PrintStateID.Paused)
                                        {
                                            wasPaused = true;
                                        }

                                        // Part-replacement checks for the engine and printhead
                                        // serial numbers are queued at every job start or
                                        // continuation.
                                        SQLiteLogHandler.DBQ.Enqueue(new CheckPartReplacementParameters(SQLiteLogHandler.KEY_PRINTENGINE, NSControllerOneThread.Instance.GetPrintEngineController().GetEngineSerialNumber()));
                                        SQLiteLogHandler.DBQ.Enqueue(new CheckPartReplacementParameters(SQLiteLogHandler.KEY_PRINTHEAD, NSControllerOneThread.Instance.GetPrintEngineController().GetPrintheadSerialNumber()));
                                        if (wasPaused)
                                        {
                                            SQLiteLogHandler.DBQ.Enqueue(new InsertStatusReportRowParameters(inkUsage, SQLiteLogHandler.KEY_JOB_CONTINUED, CurrentJob.descriptor.PrintSpeed));
                                        }
                                        // this line need to save the right information about actual job (for the instant when job crashed and need to continue...)
                                        else
                                        {
                                            SQLiteLogHandler.DBQ.Enqueue(new InsertStatusReportRowParameters(inkUsage, SQLiteLogHandler.KEY_JOB_STARTED, CurrentJob.descriptor.PrintSpeed));
                                        }
                                        // Monitor.Pulse may only be called while holding the
                                        // monitor of signalQevent, hence the lock; the pulse wakes
                                        // one thread waiting on that object.
                                        lock (SQLiteLogHandler.signalQevent)
                                        {
                                            Monitor.Pulse(SQLiteLogHandler.signalQevent);
                                        }
                                    }
                                    break;
                                }

                            case EngineEventID.WentOffline:
                                {
                                    engineReady(false); //consumer thread can't continue

                                    // After a 3-second pause the GUI online flag decides: if the
                                    // engine is online, WentReset moves Offline to Restarting;
                                    // otherwise event monitoring is stopped.
                                    Thread.Sleep(3000);
                                    if (GUIInterface.Instance.isEngineOnline)
                                    {
                                        StateMachine.FireEngineStateEvent(EngineEventID.WentReset);
                                    }
                                    else
                                    {
                                        EventMonitor.Instance.StopEventMonitor();
                                    }

                                    break;
                                }

                            case EngineEventID.WentOnline:
                                {
                                    // Offline plus this event lands in Maint; if the engine
                                    // already reports ONLINE, a queued WentStandby moves it on to
                                    // Standby.
                                    EventMonitor.Instance.StartEventMonitor();
                                    GUIInterface.Instance.updateInkLevel();
                                    if (NSControllerOneThread.Instance.GetPrintEngineController().GetEngineStatus().ToUpper().Contains("ONLINE"))
                                        StateMachine.FireEngineStateEvent(EngineEventID.WentStandby);
                                    break;
                                }
                            case EngineEventID.ClamshellOpened:
                                {
                                    // Opening the clamshell while printing fails the print job
                                    // with a reason text; in every case the consumer thread is
                                    // held.
                                    if (from == EngineStateID.Printing)
                                    {
                                        PrintManagerSM.FirePrintStateEvent(PrintManagerSM.PrintEventID.WentError, "Clamshell opened during printing");
                                    }
                                    engineReady(false); //consumer thread can't continue
                                    break;
                                }
                        }

                        // Second pass, keyed by the state that was left, whatever the event.
                        switch (@from)
                        {
                            case EngineStateID.Error:
                                {
                                    // Leaving Error stops the clear-error timer and hides the
                                    // prompt, whatever the destination.
                                    PrinterInit.Instance.clearEETimer.Stop();
                                    GUIInterface.Instance.showClearEngineError = false;
                                    break;
                                }
                            case EngineStateID.Clamshell_Open:
                                {
                                    // Leaving Clamshell_Open rechecks paper and sends "ss_goto
                                    // cap" with argument 3. It then informs the paper machine,
                                    // whose ClamshellOpened transitions keep it in Standby or drop
                                    // a Ready state to Standby.
                                    PaperManager.checkPaper();
                                    NSControllerOneThread.Instance.sendCommand("ss_goto cap", 3);
                                    PaperManager.FirePaperStateEvent(PaperManager.PaperEventID.ClamshellOpened);
                                    break;
                                }
                        }
                        // Third pass, keyed by the state entered; only Restarting has work here.
                        switch (currentState)
                        {
                            case EngineStateID.Restarting:
                                {
                                   
                                        // The zero-timeout wait consumes a pending signal of the
                                        // auto-reset event, including the one set at the start of
                                        // this action.
                                        EngineStateChanged.WaitOne(0);
                                        // Each pass waits up to one second for a state-change
                                        // signal; a signal ends the loop. After a timeout the
                                        // engine status is read: ONLINE queues WentOnline and
                                        // MAINTENANCE queues WentMaint, each ending the loop.
                                        // Polling continues for as long as none of these happens.
                                        while (!EngineStateChanged.WaitOne(1000))
                                        {
                                            string engineStatus = NSControllerOneThread.Instance.GetPrintEngineController().GetEngineStatus().ToUpper();
                                            if (engineStatus.Contains("ONLINE"))
                                            {
                                                StateMachine.FireEngineStateEvent(EngineEventID.WentOnline);
                                                break;
                                            }
                                            if (engineStatus.Contains("MAINTENANCE"))
                                            {
                                                StateMachine.FireEngineStateEvent(EngineEventID.WentMaint);
                                                break;
                                            }
                                        }
                                  
                                    break;
                                }
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Debug("Error in FireConsequentJobQueueProcess of EngineState SM, Ex: ", ex);
                    }
                }
                #region customMaintenanceTimer
                /// <summary>
                /// Replaces the custom-maintenance timer with a new one-shot instance of 720000 ms
                /// (12 minutes), stopping an enabled earlier one first. When it expires, its only
                /// effect is to clear isCustomMaintenanceInProgress.
                /// </summary>
                private static void startCustomMaintenanceTimer()
                {
                    if (runningCustomMaintTimer != null && runningCustomMaintTimer.Enabled) runningCustomMaintTimer.Stop();
                    runningCustomMaintTimer = new System.Timers.Timer(720000);
                    runningCustomMaintTimer.Elapsed += runningCustomMaintTimer_Elapsed; ;
                    runningCustomMaintTimer.Enabled = true;
                    runningCustomMaintTimer.AutoReset = false;

                    runningCustomMaintTimer.Start();
                }
                private static void runningCustomMaintTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
                {
                    isCustomMaintenanceInProgress = false;
                }
                #endregion
                /// <summary>
                /// Volatile because the engine worker, the custom timer's thread-pool callback and
                /// runningMaintTimeout all read or write it.
                /// </summary>
                internal static volatile bool isCustomMaintenanceInProgress = false;
                /// <summary>
                /// Maps engine states to GUI status levels: Standby and Ready give Ready; Printing,
                /// Paused, Maint and Restarting give Busy; PowerDown gives Warning; Error and
                /// Clamshell_Open give Error; Offline and any other value give Unknown. The
                /// localized name is then looked up, and a lookup failure is only logged.
                /// </summary>
                private static void setUIState(EngineStateID currentState)
                {
                    switch (currentState)
                    {
                        case EngineStateID.Standby:
                        case EngineStateID.Ready:
                            GUIInterface.Instance.engineState = GUIInterface.Status.Ready;
                            break;
                        case EngineStateID.Printing:
                        case EngineStateID.Paused:
                            GUIInterface.Instance.engineState = GUIInterface.Status.Busy;
                            break;
                        case EngineStateID.PowerDown:
                            GUIInterface.Instance.engineState = GUIInterface.Status.Warning;
                            break;
                        case EngineStateID.Maint:
                        case EngineStateID.Restarting:
                            GUIInterface.Instance.engineState = GUIInterface.Status.Busy;
                            break;
                        case EngineStateID.Error:
                        case EngineStateID.Clamshell_Open:
                            GUIInterface.Instance.engineState = GUIInterface.Status.Error;
                            break;
                        case EngineStateID.Offline:
                            GUIInterface.Instance.engineState = GUIInterface.Status.Unknown;
                            break;
                        default:
                            GUIInterface.Instance.engineState = GUIInterface.Status.Unknown;
                            break;
                    }
                    try
                    {
                        GUIInterface.Instance.currentEngineStateString = translatableStateNamesDict[currentState];
                    }
                    catch (Exception)
                    {
                        log.Debug("error,ex");
                    }
                }

                /// <summary>
                /// Set by the first WentStandby once CIS_IO_engineOnline is subscribed, and never
                /// cleared in this class.
                /// </summary>
                internal static bool registeredRestart = false;
            }
            #endregion

            /// <summary>
            /// Per-machine record of the current state, the history of source states and events,
            /// and the latest additionalInfo. This engine version locks access to the current
            /// state. The paper and print versions take no lock and push the state name to the GUI
            /// instead.
            /// </summary>
            public class SMInfo<TState, TEvent>
            {
                private TState _currentState;
                private object synclock = new object();

                internal TState currentState
                {
                    get
                    {
                        lock (synclock)
                        {
                            return _currentState;
                        }
                    }
                    set
                    {
                        // An equal value is ignored; otherwise the assignment is made under the
                        // lock that the getter also takes.
                        if (!value.Equals(_currentState))
                        {
                            lock (synclock)
                            {
                                _currentState = value;
                            }
                        }
                    }
                }

                /// <summary>
                /// The history lists grow by one entry per transition; the class has no method that
                /// removes entries.
                /// </summary>
                private List<TState> previousStates = new List<TState>();
                private List<TEvent> occurredEvents = new List<TEvent>();

                public string LastInfo { get; set; }
                private string _additionalInfo = null;
                /// <summary>
                /// Before a non-null value is replaced, it is copied to LastInfo, so the first
                /// assignment leaves LastInfo unset.
                /// </summary>
                public string additionalInfo
                {
                    get
                    {
                        return _additionalInfo;
                    }
                    set
                    {
                        if (_additionalInfo != null)
                            LastInfo = _additionalInfo;
                        _additionalInfo = value;
                    }
                }

                /// <summary>
                /// Appends the source and the event, then sets the current state; every transition
                /// action calls it first.
                /// </summary>
                public void saveState(TState from, TEvent evnt, TState current)
                {
                    previousStates.Add(from);
                    occurredEvents.Add(evnt);
                    currentState = current;
                }

                /// <summary>
                /// Blocks with no timeout until the current state equals targetState, re-checking
                /// after each EngineStateChanged signal.
                /// </summary>
                public void WaitForState(TState targetState)
                {
                    while (!currentState.Equals(targetState))
                    {
                        EngineStateChanged.WaitOne();
                    }
                }

                public TState getCurrentState()
                {
                    return currentState;
                }

                /// <summary>
                /// Returns the most recent source state; Enumerable.Last throws
                /// InvalidOperationException when no transition has been saved yet.
                /// </summary>
                public TState getLastState()
                {
                    return previousStates.Last<TState>();
                }
            }
            /// <summary>
            /// both state and event enums
            /// </summary>
            public enum EngineEventID
            {
                WentStandby = 0,
                WentReady = 1,
                WentPrinting = 2,
                WentError = 3,
                WentMaint = 4,
                WentOffline = 5,
                WentEndMaint = 6,
                WentReset = 7,
                WentPaused = 8,
                WentUnPaused = 9,
                WentOnline = 10,
                ClamshellOpened = 11,
                WentPowerDown = 12,
            }

            /// <summary>
            /// both state and event enums
            /// </summary>
            public enum EngineStateID
            {
                /// <summary>
                /// These values key translatableStateNamesDict, which has an entry for every one of
                /// them.
                /// </summary>
                Offline = 0,
                Standby = 1,
                Ready = 2,
                Printing = 3,
                Error = 4,
                Maint = 5,
                Restarting = 6,
                Paused = 7,
                Clamshell_Open = 8,
                PowerDown = 9
            }
            #region engine


            /// <summary>
            /// Signature of engineStateChangedEvent subscribers, which receive the state just
            /// entered.
            /// </summary>
            public delegate void engineStateChanged(EngineStateID engineState);

            /// <summary>
            /// Signature of engineReady: true lets the consumer thread continue, false holds it.
            /// </summary>
            public delegate void engineReadyDelegate(bool online);
            #endregion
        }
        #region paper
        /// <summary>
        /// Paper-path control: a cached sensor status, cut and media settings mirrored to the
        /// engine and persisted, and a passive state machine with R2R and R2C branches. Setting
        /// changes clear settingsSavedEvent, and savePaperHandlingData writes to config and
        /// database only while it is clear. Paper actions run on whichever thread fires the event,
        /// under a class-level lock.
        /// </summary>
        public static class PaperManager
        {
            private static readonly ILog log = LogManager.GetLogger("Application");
            /// <summary>
            /// Guards Roll2RollMode, which the print worker, the paper machine and the GUI all
            /// read.
            /// </summary>
            private static object r2rLock = new Object();
            #region enums
            public enum PaperStateID
            {
                Starting = 0,
                Init = 1,
                Restarting = 2,
                Shutdown = 3,
                R2R = 4,
                R2C = 5,
                R2R_Standby = 6,
                R2C_Standby = 7,
                R2R_Ready = 8,
                R2C_Ready = 9
            }
            public enum MediaEdgeDetectionModes
            {
                Off, //engine default values (!)
                Automatic, //automatic CIS (!)
                Supervised, //CIS + manual (!)
            }
            public enum OpMode
            {
                Label = 0, //CUT
                Continuous = 1, //TOF
                Blackmark = 2, //BOF
            }
            public enum CutModes
            {
                EndOfJobCut = -1,
                NoCut = 0,
                CutAfterN = 1
            }
            public enum SSPos
            {
                Cap,
                Print,
                Other
            }
            #endregion

            #region vars
            private static bool _Roll2RollMode;
            public static bool Roll2RollMode {
                get
                {
                    bool _tmp;
                    lock (r2rLock)
                        _tmp = _Roll2RollMode;   
                    return _tmp;
                }
                set
                {
                    lock (r2rLock)
                        _Roll2RollMode = value;
                }
            }
            /// <summary>
            /// true marks the next R2R job as the first on freshly loaded or repositioned paper.
            /// Feeds, unfeeds, cuts and entering R2R set it; the engine's WentReady clears it.
            /// </summary>
            public static bool firstJobinR2R = true;
            /// <summary>
            /// true while the engine is meant to stay in maintenance; setMaintenance(false) clears
            /// it for R2R printing.
            /// </summary>
            public static volatile bool maintenanceEnabled = true;
            #endregion
            #region properties

            /// <summary>
            /// Manual media-edge offset and liner distance; changing either only marks settings
            /// unsaved, and prepareToPrint reads them at each job start.
            /// </summary>
            private static int _MEDOffset = 0;
            private static int _MEDLinerDistance = 0;

            /// <summary>
            /// Stored in the config as an int; loadPaperHandlingData casts it back with no range
            /// check.
            /// </summary>
            private static MediaEdgeDetectionModes MediaEdgeDetectionMode;
            public static int MEDOffset {
                get
                {
                    return _MEDOffset;
                }
                set
                {
                    if (_MEDOffset != value)
                    {
                        _MEDOffset = value;
                        settingSaved = false;
                    }
                }
            }
            public static int MEDLinerDistance
            {
                get
                {
                    return _MEDLinerDistance;
                }
                set
                {
                    if (_MEDLinerDistance != value)
                    {
                        _MEDLinerDistance = value;
                        settingSaved = false;
                    }
                }
            }

            private static bool? _startOfJobCut;
            /// <summary>
            /// Lazily initialized on first read from the negation of DisableSOJcut, and that read
            /// also sends a value to the engine. The setter always sends and always marks settings
            /// unsaved, even when the value does not change.
            /// </summary>
            public static bool startOfJobCut {
                get
                {
                    if (!_startOfJobCut.HasValue)
                    {
                        _startOfJobCut = !(ConfigFileHandler.DisableSOJcut);
                        NSControllerOneThread.Instance.getConfigurationControl().disableSOJcut(_startOfJobCut.Value);
                    }
                    return _startOfJobCut.Value;
                }
                set
                {
                    _startOfJobCut = value;
                    NSControllerOneThread.Instance.getConfigurationControl().disableSOJcut(!(_startOfJobCut.Value));
                    settingSaved = false;
                }
            }

            private static int _TOFValue = 0;
            /// <summary>
            /// The TOF, BOF, cutter and entry-sensor setters share one pattern: a changed value is
            /// stored, sent to the engine configuration as a string, and marks settings unsaved. An
            /// equal value does nothing.
            /// </summary>
            public static int TOFValue
            {
                get
                {
                    return _TOFValue;
                }
                set
                {
                    if (_TOFValue != value)
                    {
                        _TOFValue = value;
                        NSControllerOneThread.Instance.getConfigurationControl().setNvmTofAdjustment(value.ToString());
                        settingSaved = false;
                    }

                }
            }

            private static int _BOFValue = 0;
            public static int BOFValue
            {
                get
                {
                    return _BOFValue;
                }
                set
                {
                    if (_BOFValue != value)
                    {
                        _BOFValue = value;
                        NSControllerOneThread.Instance.getConfigurationControl().setNvmBofAdjustment(value.ToString());
                        settingSaved = false;
                    }
                }
            }

            private static int _CutterValue = 0;
            public static int CutterValue
            {
                get
                {
                    return _CutterValue;
                }
                set
                {
                    if (_CutterValue != value)
                    {
                        _CutterValue = value;
                        NSControllerOneThread.Instance.getConfigurationControl().setNvmCutterAdjustment(value.ToString());
                        settingSaved = false;
                    }
                }
            }

            /// <summary>
            /// 200 is the default threshold and also the value loadPaperHandlingData falls back to
            /// when the stored one cannot be read or parsed.
            /// </summary>
            private static int _entry_sensor_thr = 200;
            public static int Entry_sensor_thr
            {
                get
                {
                    return _entry_sensor_thr;
                }
                set
                {
                    if (_entry_sensor_thr != value)
                    {
                        _entry_sensor_thr = value;
                        NSControllerOneThread.Instance.getConfigurationControl().setEntrySensorThreshold(value.ToString());
                        settingSaved = false;
                    }
                }
            }

            /// <summary>
            /// Backed by settingsSavedEvent: reading tests the event with a zero timeout and so
            /// never blocks, and writing sets or resets it. Every setting change writes false, and
            /// a successful savePaperHandlingData writes true.
            /// </summary>
            private static bool settingSaved
            {
                get
                {
                    return settingsSavedEvent.WaitOne(0);
                }
                set
                {
                    if (value)
                    {
                        settingsSavedEvent.Set();
                    }
                    else
                    {
                        settingsSavedEvent.Reset();
                    }
                }
            }
            /// <summary>
            /// Starts at 1, and the setter refuses zero and negative values, which keeps the 3000 /
            /// cutNumber division in the print Connect step from dividing by zero.
            /// </summary>
            private static int _cutNumber = 1;
            public static int cutNumber {
                get
                {
                    return _cutNumber;
                }
                set
                {
                    // _cutNumber is updated before setCutMode is called, so that call finds both
                    // mode and count equal and returns without calling setPaperHandling. Example:
                    // setCutMode(CutAfterN, 5) with cutNumber 1 sets the mode and assigns
                    // cutNumber 5; the nested setCutMode(CutAfterN, 5) returns at once, and the
                    // outer call then applies setPaperHandling.
                    if (_cutNumber != value && value > 0)
                    {
                        _cutNumber = value;
                        setCutMode(cutMode, value);
                    }
                }
            }
            /// <summary>
            /// A public field: assigning it directly, as loadPaperHandlingData does, skips
            /// setPaperHandling and leaves the unsaved flag alone.
            /// </summary>
            public static CutModes cutMode;

            /// <summary>
            /// Preload length; in R2R mode a value above 20 makes feeds use FeedApplicatorVersion.
            /// </summary>
            private static int _ppPreloadLength = 0;
            public static int ppPreloadLength {
                get
                {
                    return _ppPreloadLength;
                }
                set
                {
                    if (_ppPreloadLength != value)
                    {
                        _ppPreloadLength = value;
                        settingSaved = false;
                    }
                }
            }

            /// <summary>
            /// Manual-reset event behind settingSaved; it starts unsignalled, so settings count as
            /// unsaved until the first successful save.
            /// </summary>
            public static ManualResetEvent settingsSavedEvent = new ManualResetEvent(false);

            #endregion
            #region methods

            /// <summary>
            /// Returns true if the module is in a state to accept a print job, independent of print engine state
            /// </summary>
            public static bool Ready()
            {
                // Checks only the paper machine's state, not the engine; either Ready state
                // counts.
                if (PaperStateInfo.getCurrentState().Equals(PaperStateID.R2R_Ready) || PaperStateInfo.getCurrentState().Equals(PaperStateID.R2C_Ready))
                {
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Last computed paper status, null until checkPaper first runs. Several handlers
            /// overwrite it directly after a cut or unfeed without reading the sensors.
            /// </summary>
            private static PaperStatus? _currentPaperStatus = null;
            /// <summary>
            /// Reads the paper sensors, then caches and publishes the result. An offline engine
            /// always yields Not_present without the sensors being read.
            /// </summary>
            public static PaperStatus checkPaper()
            {
                if (!GUIInterface.Instance.isEngineOnline)
                {
                    _currentPaperStatus = PaperStatus.Not_present;
                    GUIInterface.Instance.setPaperStatus(_currentPaperStatus.Value);
                    return PaperStatus.Not_present;
                }
                else
                {
                    // Both values come from the engine's paper path, and they are read only when
                    // the GUI reports the engine online.
                    bool paperIsPresent = NSControllerOneThread.Instance.getPaperPath().IsPaperPresent();
                    bool paperIsOut = NSControllerOneThread.Instance.getPaperPath().CheckExitSensor();
                    // Entry and exit sensors combine as follows: present and not at the exit is
                    // Pinched; present and at the exit is Under_head; exit only is Not_present
                    // after a forward calibration move of 200; neither is Not_present.
                    if (paperIsPresent && !paperIsOut)
                    {
                        _currentPaperStatus = PaperStatus.Pinched;
                    }
                    else if(paperIsPresent && paperIsOut)
                    {
                        _currentPaperStatus = PaperStatus.Under_head;
                    }
                    else if(paperIsOut)
                    {
                        //calibrate the sensors's states, paper stuck probably.
                        NSControllerOneThread.Instance.getPaperPath().CalibrateMoveForward(200);
                        _currentPaperStatus = PaperStatus.Not_present;
                    }
                    else
                    {
                        _currentPaperStatus = PaperStatus.Not_present;
                    }
                }
                GUIInterface.Instance.setPaperStatus(_currentPaperStatus.Value);
                return _currentPaperStatus.Value;

            }

            private static SSPos? _currentSSPos = null;
            /// <summary>
            /// Returns the cached service-station position and queries only when nothing is cached
            /// yet; handlers that need a fresh value call checkSSPos first.
            /// </summary>
            public static SSPos GetSSPos()
            {
                if (_currentSSPos == null)
                {
                    checkSSPos();
                }
                return _currentSSPos.Value;
            }
            /// <summary>
            /// Matches the station text by substring in order, so "cap up" wins over "print"; any
            /// other text gives Other.
            /// </summary>
            public static SSPos checkSSPos()
            {
                string status = NSControllerOneThread.Instance.getMaintenanceControl().getServiveStationPosition();
                if (status.Contains("cap up"))
                {
                    _currentSSPos = SSPos.Cap;
                }
                else if (status.Contains("print"))
                {
                    _currentSSPos = SSPos.Print;
                }
                else
                {
                    _currentSSPos = SSPos.Other;
                }
                return _currentSSPos.Value;
            }

            /// <summary>
            /// Returns the cached status and reads the sensors only on first use, whereas
            /// getCurrentPaperStatus always re-reads them.
            /// </summary>
            public static PaperStatus GetPaperStatus()
            {
                if(_currentPaperStatus == null) checkPaper();
                return _currentPaperStatus.Value;

            }

            /// <summary>
            /// Applies a cut mode only when the mode or the count differs. With the default
            /// cutAfterN of 0, the count always differs from cutNumber, which is at least 1, so
            /// calls such as setCutMode(EndOfJobCut) always reach setPaperHandling and clear the
            /// saved flag.
            /// </summary>
            public static void setCutMode(CutModes newMode, int cutAfterN = 0)
            {
                if (newMode != cutMode || cutAfterN != cutNumber)
                {
                    cutMode = newMode;
                    
                    // Only CutAfterN stores the count; for the other modes cutAfterN is ignored
                    // and cutNumber keeps its value.
                    if (newMode == CutModes.CutAfterN)
                    {
                        cutNumber = cutAfterN;
                    }
                    setPaperHandling();
                    settingSaved = false;
                }
            }
            /// <summary>
            /// Sets the GUI media text for a mode on the calling thread; unlike setOperationMode,
            /// it does not change the mode.
            /// </summary>
            public static void updateOperationModeText(OpMode mode)
            {
                switch (mode)
                {
                    case OpMode.Continuous: GUIInterface.Instance.OperationModeText = Liberty.Properties.LocalStrings.Continuous_media; break;
                    case OpMode.Label: GUIInterface.Instance.OperationModeText = Liberty.Properties.LocalStrings.Die_cut_media; break;
                    case OpMode.Blackmark: GUIInterface.Instance.OperationModeText = Liberty.Properties.LocalStrings.Blackmark_media; break;
                }
            }
            /// <summary>
            /// null until the first setOperationMode; getOperationMode reads Value and so throws
            /// InvalidOperationException before then.
            /// </summary>
            private static OpMode? _currentOpMode = null;
            /// <summary>
            /// Switches the media type: updates the GUI text, the CIS edge settings and the
            /// engine's TOF sensor media, then persists the mode and marks settings unsaved.
            /// </summary>
            public static void setOperationMode(OpMode newMode)
            {
                // Selecting the current mode again is a no-op: nothing is sent to the engine and
                // the saved flag is not cleared.
                if (newMode == _currentOpMode) return;
                
                // The media text passed to setTOFSensor: "none" for Continuous, "label_gap" for
                // Label, "blackmark" for Blackmark.
                string media = "none";
                switch (newMode)
                {
                    case OpMode.Continuous:
                        _currentOpMode = OpMode.Continuous;
                        media = "none";
                        Window1.instance.UIThread(() => GUIInterface.Instance.OperationModeText = Liberty.Properties.LocalStrings.Continuous_media);
                        // CIS settings change only when GetCIS_IO is non-null, that is, when
                        // useCIS_IO is on: 6 edges for Continuous and Blackmark, 4 for Label, and
                        // left edges only in all three.
                        if (MainController.Instance.GetCIS_IO() != null)
                        {
                            MainController.Instance.GetCIS_IO().SetEdgeNumber(6);
                            MainController.Instance.GetCIS_IO().SetLeftEdgesOnly(true);
                        }
                        break;
                    case OpMode.Label:
                        media = "label_gap";
                        _currentOpMode = OpMode.Label;
                        Window1.instance.UIThread(() => GUIInterface.Instance.OperationModeText = Liberty.Properties.LocalStrings.Die_cut_media);
                        if (MainController.Instance.GetCIS_IO() != null)
                        {
                            MainController.Instance.GetCIS_IO().SetEdgeNumber(4);
                            MainController.Instance.GetCIS_IO().SetLeftEdgesOnly(true);
                        }
                        break;
                    case OpMode.Blackmark:
                        media = "blackmark";
                        _currentOpMode = OpMode.Blackmark;
                        Window1.instance.UIThread(() => GUIInterface.Instance.OperationModeText = Liberty.Properties.LocalStrings.Blackmark_media);
                        if (MainController.Instance.GetCIS_IO() != null)
                        {
                            MainController.Instance.GetCIS_IO().SetEdgeNumber(6);
                            MainController.Instance.GetCIS_IO().SetLeftEdgesOnly(true);
                        }
                        break;
                }
                // An enum value outside the three cases leaves _currentOpMode unchanged, and
                // reading Value throws if it was still null.
                GUIInterface.Instance.operationMode = _currentOpMode.Value;
                log.Debug("Sending paper sensor config");
                NSControllerOneThread.Instance.getConfigurationControl().setTOFSensor(media);

                settingSaved = false;
                // Persisted at once as the enum name, which is the same text
                // getOperationModeFromDB parses.
                SQLiteLogHandler.SetParameter("OperationMode", _currentOpMode.ToString());
            }

            public static OpMode getOperationMode()
            {
                return _currentOpMode.Value;
            }
            /// <summary>
            /// Returns the current operation mode from the DB
            /// </summary>
            public static OpMode getOperationModeFromDB()
            {
                // Parsed case-insensitively; any unrecognized value falls back to Continuous.
                string opModeString = SQLiteLogHandler.GetParameter("OperationMode");
                switch (opModeString.ToUpper())
                {
                    case "CONTINUOUS":
                        return OpMode.Continuous;
                    case "LABEL":
                        return OpMode.Label;
                    case "BLACKMARK":
                        return OpMode.Blackmark;
                    default:
                        return OpMode.Continuous;
                }
            }
            /// <summary>
            /// Changing the detection mode only marks settings unsaved; prepareToPrint reads the
            /// mode at each job start.
            /// </summary>
            public static void setMediaEdgeDetection(MediaEdgeDetectionModes newMode)
            {
                if (newMode != MediaEdgeDetectionMode)
                {
                    MediaEdgeDetectionMode = newMode;

                    settingSaved = false;
                }
            }
            public static MediaEdgeDetectionModes getMediaEdgeMode()
            {
                return MediaEdgeDetectionMode;
            }
            /// <summary>
            /// saves Paper Handling Data to config file
            /// cut Number set in PrinterWindow
            /// </summary>
            public static bool savePaperHandlingData()
            {
                // Writes only when something changed since the last save, and otherwise returns
                // true without work. A failure returns false and leaves settings marked unsaved.
                if (!settingSaved)
                {
                    try
                    {
                        ConfigFileHandler.Roll2roll_mode = Roll2RollMode;
                        ConfigFileHandler.DisableSOJcut = !startOfJobCut;
                        ConfigFileHandler.CIS_DetectionMode = (int)MediaEdgeDetectionMode;
                        ConfigFileHandler.CIS_ManualLeftOffset = MEDOffset;
                        ConfigFileHandler.CIS_ManualLinerLabelDistance = MEDLinerDistance;
                        // Cut modes are stored shifted by 2: EndOfJobCut (-1) becomes 1, NoCut (0)
                        // becomes 2 and CutAfterN (1) becomes 3, the same codes setPaperHandling
                        // writes; loading subtracts 2 again.
                        ConfigFileHandler.PH_CutMode = (int)cutMode + 2;
                        ConfigFileHandler.PH_CutNumber = Math.Abs(cutNumber);
                        // Throws when no operation mode has been set yet; the catch then makes the
                        // method return false.
                        SQLiteLogHandler.SetParameter("OperationMode", _currentOpMode.Value.ToString());
                        SQLiteLogHandler.SetParameter("ppPreloadLength", _ppPreloadLength.ToString());
                        SQLiteLogHandler.SetParameter("entrySensorThr", _entry_sensor_thr.ToString());
                        log.Debug("PaperHandling settings saved successfully!");
                        settingSaved = true;
                        return true;
                    }
                    catch (Exception e)
                    {
                        log.Error("Error while trying to save PaperHandlingData, Ex: ", e);
                    }
                    return false;
                }
                else return true;
            }

            /// <summary>
            /// loads Paper Handling Data from SQLite database to paperhandling window
            /// </summary>
            public static bool loadPaperHandlingData()
            {
                // Loads settings from config, engine NVM and database, and reapplies them. The
                // property setters used here mark settings unsaved whenever a loaded value differs
                // from the one in memory, and the TOF, BOF, cutter and threshold setters also
                // resend that value to the engine.
                try
                {
                    Roll2RollMode = ConfigFileHandler.Roll2roll_mode;
                    startOfJobCut = !(ConfigFileHandler.DisableSOJcut);
                    MediaEdgeDetectionMode = (MediaEdgeDetectionModes)ConfigFileHandler.CIS_DetectionMode;
                    MEDOffset = ConfigFileHandler.CIS_ManualLeftOffset;
                    MEDLinerDistance = ConfigFileHandler.CIS_ManualLinerLabelDistance;
                    // cutMode is assigned as a field, so no engine call happens here;
                    // setPaperHandling at the end sends it. Example: a stored PH_CutMode of 3
                    // gives CutAfterN.
                    cutMode = ((CutModes)ConfigFileHandler.PH_CutMode - 2);
                    cutNumber = Math.Abs(ConfigFileHandler.PH_CutNumber);
                    GUIInterface.Instance.cutNumber = cutNumber;
                    try
                    {
                        // Each NVM adjustment falls back to 0 on its own when reading or parsing
                        // fails, so one bad value does not abort the rest of the load.
                        BOFValue = Convert.ToInt32(NSControllerOneThread.Instance.getConfigurationControl().getNvmBofAdjustment());
                    }
                    catch (Exception)
                    {
                        log.Error("LoadPaperHandlingData: error while querrying BOFValue, defaulting to 0");
                        BOFValue = 0;
                    }
                    try
                    {
                        TOFValue = Convert.ToInt32(NSControllerOneThread.Instance.getConfigurationControl().getNvmTofAdjustment());
                    }
                    catch (Exception)
                    {
                        log.Error("LoadPaperHandlingData: error while querrying TOFValue, defaulting to 0");
                        TOFValue = 0;
                    }
                    try
                    {
                        CutterValue = Convert.ToInt32(NSControllerOneThread.Instance.getConfigurationControl().getNvmCutterAdjustment());
                    }
                    catch (Exception)
                    {
                        log.Error("LoadPaperHandlingData: error while querrying CutterValue, defaulting to 0");
                        CutterValue = 0;
                    }

                    try
                    {
                        // An empty or missing threshold keeps the current value; only a read or
                        // parse failure resets it to 200.
                        string thresholdValue = SQLiteLogHandler.GetParameter("entrySensorThr");
                        if (!string.IsNullOrEmpty(thresholdValue))
                        Entry_sensor_thr = Convert.ToInt32(thresholdValue);
                    }
                    catch (Exception)
                    {
                        Entry_sensor_thr = 200;  //Boundary for non-dangling edge media
                    }
                    // A missing preload length reads as 0; a non-numeric one throws to the outer
                    // catch, which aborts the load and shows an error.
                    string ppLen = SQLiteLogHandler.GetParameter("ppPreloadLength");
                    if (string.IsNullOrEmpty(ppLen))
                    {
                        ppLen = "0";
                    }
                    ppPreloadLength = Convert.ToInt32(ppLen);
                    // The stored operation mode is applied before the cut settings;
                    // setOperationMode skips it if it equals the current mode.
                    setOperationMode(getOperationModeFromDB());
                    setPaperHandling();

                    return true;
                }
                catch (Exception e)
                {
                    log.Error("Error while trying to load PaperHandlingData, Ex: ", e);
                    // Load failures are logged and shown in the notification bar, and the method
                    // returns false.
                    NotificationBar.Instance.AddError(Liberty.Properties.LocalStrings.Error_in_Paperhandling_Modue, Liberty.Properties.LocalStrings.An_Error_occured_while_loading_the);
                }
                return false;
            }
            #region PaperHandling
            /// <summary>
            /// Auto-reset event set at the end of the WentShutdown action, so one waiter learns
            /// that the paper shutdown has finished.
            /// </summary>
            public static System.Threading.AutoResetEvent shutdownFinished = new AutoResetEvent(false);

            /// <summary>
            /// true only while the engine is in Standby or Ready.
            /// </summary>
            private static bool printerStateOk()
            {
                if (EngineStatus.StateMachine.SMEngineStateInfo.currentState == EngineStatus.EngineStateID.Standby || EngineStatus.StateMachine.SMEngineStateInfo.currentState == EngineStatus.EngineStateID.Ready)
                    return true;
                return false;
            }

            private static bool inR2R_Ready()
            {
                return (Roll2RollMode && PaperStateInfo.getCurrentState() == PaperStateID.R2R_Ready);
            }

            /// <summary>
            /// In R2C mode an R2C_Ready state is enough; otherwise the sensors are read, and any
            /// detected paper counts. In R2R mode the result is always false.
            /// </summary>
            private static bool inR2C_withPaper()
            {
                if (!Roll2RollMode)
                    if ((PaperStateInfo.getCurrentState() == PaperStateID.R2C_Ready) || (checkPaper() != PaperStatus.Not_present))
                        return true;
                return false;
            }

            /// <summary>
            /// Returns true when the job can be printed
            /// </summary>
            public static bool CanStartPrint()
            {
                // Returns true when paper and engine are both ready. An R2R standby with paper
                // detected is promoted to R2R_Ready and accepted without the engine check.
                // Otherwise it returns false, and a cached Not_present also flags the GUI paper
                // status as an error; prepareToPrint polls this every 100 ms.
                if ((inR2R_Ready() || inR2C_withPaper()) && printerStateOk())
                    return true;

                if (Roll2RollMode && PaperStateInfo.getCurrentState() == PaperStateID.R2R_Standby && checkPaper() != PaperStatus.Not_present)
                {
                    FirePaperStateEvent(PaperEventID.WentR2R_Ready);
                    return true;
                }

                if (_currentPaperStatus == PaperStatus.Not_present)
                    GUIInterface.Instance.paperStatus = GUIInterface.Status.Error;

                return false;
            }

            /// <summary>
            /// First access to methodis does not update the data
            /// </summary>
            public static void updatePaperHandlingLabel()
            {
                // Posts the cut-mode text to the UI thread; the count comes from PH_CutNumber in
                // the config, not from cutNumber.
                switch (cutMode)
                {
                    case CutModes.EndOfJobCut:
                        Window1.instance.UIThread(() => GUIInterface.Instance.CutModeText = Liberty.Properties.LocalStrings.End_of_job_cut);
                        break;
                    case CutModes.NoCut:
                        Window1.instance.UIThread(() => GUIInterface.Instance.CutModeText = Liberty.Properties.LocalStrings.no_cuts);
                        break;
                    default:
                        // Read into a local before the lambda, so the posted update uses the value
                        // as it was at call time.
                        string cut = ConfigFileHandler.PH_CutNumber.ToString();
                        Window1.instance.UIThread(() => GUIInterface.Instance.CutModeText = Liberty.Properties.LocalStrings.Cut_after + " " + cut);
                        break;
                }
            }
            /// <summary>
            /// Sends the current cut mode to the engine and mirrors it to the config and the GUI
            /// text. EndOfJobCut and NoCut both send "-1" and differ here only in config code and
            /// label; CutAfterN sends the count, so cutNumber 5 sends "5". Exceptions are only
            /// logged.
            /// </summary>
            public static void setPaperHandling()
            {
                try
                {
                    string cutmode = "-1";
                    switch (cutMode)
                    {
                        case CutModes.EndOfJobCut:
                            cutmode = "-1";
                            ConfigFileHandler.PH_CutMode = 1;
                            GUIInterface.Instance.CutModeText = Liberty.Properties.LocalStrings.End_of_job_cut;
                            log.Debug("radioButton_endOfJobCut.IsChecked " + cutmode);
                            break;
                        case CutModes.NoCut:
                            cutmode = "-1";
                            ConfigFileHandler.PH_CutMode = 2;
                            GUIInterface.Instance.CutModeText = Liberty.Properties.LocalStrings.no_cuts;
                            log.Debug("radioButton_noCut.IsChecked " + cutmode);
                            break;
                        default:
                            ConfigFileHandler.PH_CutNumber = Math.Abs(cutNumber);
                            cutmode = ConfigFileHandler.PH_CutNumber.ToString();
                            ConfigFileHandler.PH_CutMode = 3;
                            GUIInterface.Instance.CutModeText = Liberty.Properties.LocalStrings.Cut_after + " " + cutmode;
                            log.Debug("radioButton_cut_N_Pages.IsChecked " + (int)cutMode);
                            break;

                    }
                    NSControllerOneThread.Instance.getConfigurationControl().setCutMode(cutmode);
                 
                   
                }
                catch (Exception ex)
                {
                    log.Debug("Error in setPaperHandling, Ex: ", ex);
                }
            }
            #endregion PaperHandling
            #endregion
            #region statemachine
            /// <summary>
            /// state machine that handles paperpath (printing anywhere etc)
            /// </summary>
            private static PassiveStateMachine<PaperStateID, PaperEventID> PaperManagerSM;

            /// <summary>
            /// get the paper state machine
            /// </summary>
            /// <returns>state machine</returns>
            public static PassiveStateMachine<PaperStateID, PaperEventID> getPaperManagerSM()
            {
                return PaperManagerSM;
            }

            /// <summary>
            /// state information
            /// </summary>
            public static SMInfo<PaperStateID, PaperEventID> PaperStateInfo = new SMInfo<PaperStateID, PaperEventID>();

            /// <summary>
            /// This method may be removed, use getPaperStateInfo().current state instead
            /// </summary>
            /// <returns></returns>
            public static PaperStateID getCurrentState()
            {
                return PaperStateInfo.getCurrentState();
            }

            /// <summary>
            /// Always re-reads the sensors before returning the status.
            /// </summary>
            public static PaperStatus getCurrentPaperStatus()
            {
                checkPaper();
                return _currentPaperStatus.Value;
            }

            /// <summary>
            /// Initializes state from every state into every other state
            /// </summary>
            public static void InitializePaperManagerSM()
            {

                // Passive machine: Fire runs the transition and its action on the calling thread,
                // and an event fired from inside an action is queued and runs after that action
                // returns. The machine starts in Starting and reaches Init through the WentInit
                // fired at the end of this method.
                PaperManagerSM = new PassiveStateMachine<PaperStateID, PaperEventID>("PaperManagerSM");
                registerSMPaperManagerTransition(PaperStateID.Starting, PaperEventID.WentInit, PaperStateID.Init);

                // R2C branch: R2C is transient, because its WentR2C action fires WentR2C_Standby,
                // and paper detected in R2C_Standby promotes it to R2C_Ready.
                registerSMPaperManagerTransition(PaperStateID.Init, PaperEventID.WentR2C, PaperStateID.R2C);
                registerSMPaperManagerTransition(PaperStateID.R2C, PaperEventID.WentR2C_Standby, PaperStateID.R2C_Standby);
                registerSMPaperManagerTransition(PaperStateID.R2C_Standby, PaperEventID.WentR2C_Ready, PaperStateID.R2C_Ready);
                // A feed in R2C_Standby goes straight to R2C_Ready; an unfeed or an opened
                // clamshell drops back to R2C_Standby.
                registerSMPaperManagerTransition(PaperStateID.R2C_Standby, PaperEventID.WentFeed, PaperStateID.R2C_Ready);
                registerSMPaperManagerTransition(PaperStateID.R2C_Ready, PaperEventID.WentFeed, PaperStateID.R2C_Ready);
                registerSMPaperManagerTransition(PaperStateID.R2C_Ready, PaperEventID.WentUnfeed, PaperStateID.R2C_Standby);
                // Cuts keep the R2C state unchanged and only run the cut action.
                registerSMPaperManagerTransition(PaperStateID.R2C_Ready, PaperEventID.WentCut, PaperStateID.R2C_Ready);
                registerSMPaperManagerTransition(PaperStateID.R2C_Standby, PaperEventID.WentCut, PaperStateID.R2C_Standby);
                registerSMPaperManagerTransition(PaperStateID.R2C_Standby, PaperEventID.WentUnfeed, PaperStateID.R2C_Standby);
                registerSMPaperManagerTransition(PaperStateID.R2C_Standby, PaperEventID.ClamshellOpened, PaperStateID.R2C_Standby);
                registerSMPaperManagerTransition(PaperStateID.R2C_Ready, PaperEventID.WentR2C_Standby, PaperStateID.R2C_Standby);
                registerSMPaperManagerTransition(PaperStateID.R2C_Ready, PaperEventID.ClamshellOpened, PaperStateID.R2C_Standby);

                // SaveSettings is accepted only in the two Ready states; elsewhere it is declined
                // and nothing is saved.
                registerSMPaperManagerTransition(PaperStateID.R2C_Ready, PaperEventID.SaveSettings, PaperStateID.R2C_Ready);
                // A timeout in R2C_Ready keeps the state but still runs the timeout action, which
                // fires a cut.
                registerSMPaperManagerTransition(PaperStateID.R2C_Ready, PaperEventID.WentR2R_Timeout, PaperStateID.R2C_Ready);
                // WentRestarting, WentShutdown and WentR2R are accepted from all three R2C states.
                registerCommonTransitionsFromR2C(PaperEventID.WentRestarting, PaperStateID.Restarting);
                registerCommonTransitionsFromR2C(PaperEventID.WentShutdown, PaperStateID.Shutdown);
                registerCommonTransitionsFromR2C(PaperEventID.WentR2R, PaperStateID.R2R);


                // R2R branch: R2R is transient, because its action fires WentR2R_Standby;
                // readiness comes from paper under the head or from a feed.
                registerSMPaperManagerTransition(PaperStateID.Init, PaperEventID.WentR2R, PaperStateID.R2R);
                registerSMPaperManagerTransition(PaperStateID.R2R, PaperEventID.WentR2R_Standby, PaperStateID.R2R_Standby);
                registerSMPaperManagerTransition(PaperStateID.R2R_Standby, PaperEventID.WentR2R_Ready, PaperStateID.R2R_Ready);
                // A feed in R2R_Standby stays in R2R_Standby; the feed action fires WentR2R_Ready
                // when maintenance is off.
                registerSMPaperManagerTransition(PaperStateID.R2R_Standby, PaperEventID.WentFeed, PaperStateID.R2R_Standby);
                registerSMPaperManagerTransition(PaperStateID.R2R_Ready, PaperEventID.WentFeed, PaperStateID.R2R_Ready);
                registerSMPaperManagerTransition(PaperStateID.R2R_Ready, PaperEventID.WentUnfeed, PaperStateID.R2R_Standby);
                registerSMPaperManagerTransition(PaperStateID.R2R_Standby, PaperEventID.WentUnfeed, PaperStateID.R2R_Standby);
                // Unlike R2C, a cut, a timeout or an opened clamshell in R2R_Ready drops back to
                // R2R_Standby.
                registerSMPaperManagerTransition(PaperStateID.R2R_Ready, PaperEventID.WentCut, PaperStateID.R2R_Standby);
                registerSMPaperManagerTransition(PaperStateID.R2R_Standby, PaperEventID.WentCut, PaperStateID.R2R_Standby);
                registerSMPaperManagerTransition(PaperStateID.R2R_Ready, PaperEventID.WentR2R_Standby, PaperStateID.R2R_Standby);
                registerSMPaperManagerTransition(PaperStateID.R2R_Ready, PaperEventID.WentR2R_Timeout, PaperStateID.R2R_Standby);
                registerSMPaperManagerTransition(PaperStateID.R2R_Ready, PaperEventID.ClamshellOpened, PaperStateID.R2R_Standby);
                registerSMPaperManagerTransition(PaperStateID.R2R_Standby, PaperEventID.ClamshellOpened, PaperStateID.R2R_Standby);

                registerSMPaperManagerTransition(PaperStateID.R2R_Ready, PaperEventID.SaveSettings, PaperStateID.R2R_Ready);

                registerCommonTransitionsFromR2R(PaperEventID.WentRestarting, PaperStateID.Restarting);
                registerCommonTransitionsFromR2R(PaperEventID.WentShutdown, PaperStateID.Shutdown);
                registerCommonTransitionsFromR2R(PaperEventID.WentR2C, PaperStateID.R2C);

                // After Shutdown, WentRestarting goes straight to Init; from the working states it
                // goes to Restarting and then to Init.
                registerSMPaperManagerTransition(PaperStateID.Shutdown, PaperEventID.WentRestarting, PaperStateID.Init);

                // Restarting is left only through WentInit, which the WentRestarting action fires.
                registerSMPaperManagerTransition(PaperStateID.Restarting, PaperEventID.WentInit, PaperStateID.Init);

                //listeners
                PaperManagerSM.TransitionDeclined
                                += PaperManagerSM_TransitionDeclined;
                PaperManagerSM.TransitionExceptionThrown
                                += PaperManagerSM_TransitionExceptionThrown;

                PaperManagerSM.Initialize(PaperStateID.Starting);
                PaperManagerSM.Start();

                // This WentInit runs the Init action at once on the calling thread: it loads the
                // settings, cuts stray paper in R2C mode, and fires WentR2R or WentR2C.
                FirePaperStateEvent(PaperEventID.WentInit);
            }

            private static void PaperManagerSM_TransitionExceptionThrown(object sender, TransitionExceptionEventArgs<PaperStateID, PaperEventID> e)
            {
                ApplicationLogger.Error("Transition exception in PaperManagerSM: " + e.Exception);
            }

            private static void PaperManagerSM_TransitionDeclined(object sender, TransitionEventArgs<PaperStateID, PaperEventID> e)
            {
                ApplicationLogger.Debug("Transition denied in PaperManagerSM: " + e.StateId + " -> " + e.EventId);
            }

            private static void registerCommonTransitions(PaperStateID from)
            {
                registerSMPaperManagerTransition(from, PaperEventID.WentRestarting, PaperStateID.Restarting);
                registerSMPaperManagerTransition(from, PaperEventID.WentShutdown, PaperStateID.Shutdown);
            }

            /// <summary>
            /// Registers one event and target for each of R2C, R2C_Standby and R2C_Ready.
            /// </summary>
            private static void registerCommonTransitionsFromR2C(PaperEventID evnt, PaperStateID to)
            {
                registerSMPaperManagerTransition(PaperStateID.R2C, evnt, to);
                registerSMPaperManagerTransition(PaperStateID.R2C_Standby, evnt, to);
                registerSMPaperManagerTransition(PaperStateID.R2C_Ready, evnt, to);
            }

            private static void registerCommonTransitionsFromR2R(PaperEventID evnt, PaperStateID to)
            {
                registerSMPaperManagerTransition(PaperStateID.R2R, evnt, to);
                registerSMPaperManagerTransition(PaperStateID.R2R_Standby, evnt, to);
                registerSMPaperManagerTransition(PaperStateID.R2R_Ready, evnt, to);
            }

            /// <summary>
            /// Every paper transition runs FireConsequentPaperManagerProcess with its source, event
            /// and target.
            /// </summary>
            private static void registerSMPaperManagerTransition(PaperStateID from, PaperEventID evnt, PaperStateID to)
            {
                PaperManagerSM.In(@from).On(evnt).Goto(to).Execute(() =>
                {
                    FireConsequentPaperManagerProcess(from, evnt, to);
                }
                );
            }

            #region FirePaperSM

            /// <summary>
            /// Used to set the Maintenance state of the engine, since R2R printing is only possible when the engine is NOT in mainetenance
            /// </summary>
            /// <param name="enable">True if we need to get the engine into Maintenance ready state</param>
            public static void setMaintenance(bool enable)
            {
                // Sends the named engine parameter with argument 1 and records whether maintenance
                // is on. true is used when leaving R2R and at shutdown; false before R2R printing.
                if (enable)
                {
                    NSControllerOneThread.Instance.readParameterValue("ResetMaintenanceAfterR2R", 1);
                    log.Info("disabling R2R");
                    maintenanceEnabled = true;
                }
                else
                {
                    NSControllerOneThread.Instance.readParameterValue("SetMaintenanceBeforeR2R", 1);
                    log.Info("enabling R2R");
                    maintenanceEnabled = false;
                }
            }

            public static volatile bool Initialized = false;
            /// <summary>
            /// Set by ErrorHappened when paper is under the head; the next WentCut on Under_head
            /// paper uses R2RCut and then clears it.
            /// </summary>
            public static bool ErrorFlag = false;
            /// <summary>
            /// Rechecks paper; only Under_head sets ErrorFlag, and nothing here clears it.
            /// </summary>
            public static void ErrorHappened()
            {
                checkPaper();
                if (_currentPaperStatus == PaperStatus.Under_head)
                {
                    ErrorFlag = true;
                }
            }
            /// <summary>
            /// Fires a state Change on the button right of the Module and updates the status label
            /// </summary>
            /// <param name="evnt">what happened</param>
            public static void FirePaperStateEvent(PaperEventID evnt, string additionalInfo = null)
            {
                // The lock is held for the whole Fire, including events that actions queue.
                // Monitor locks are re-entrant, so nested FirePaperStateEvent calls on the same
                // thread pass through, while other threads wait until the chain ends. A null
                // additionalInfo is stored as empty.
                lock (SMEngineStateLock)
                {
                    if (additionalInfo != null)
                    {
                        PaperStateInfo.additionalInfo = additionalInfo;
                    }
                    else
                    {
                        PaperStateInfo.additionalInfo = "";
                    }
                    try
                    {
                        PaperManagerSM.Fire(evnt);
                    }
                    catch (Exception ex)
                    {
                        log.Debug("Error while firing SM event, Ex:", ex);
                    }
                }
            }

            /// <summary>
            /// A separate lock from the engine class's field of the same name; it serializes only
            /// paper events.
            /// </summary>
            private static Object SMEngineStateLock = new Object();

            //act according to the event current state and the current events
            /// <summary>
            /// what should Paper manager do when a state is firen
            /// --modus paper from and to is now printed into the trace log of the printer state machine
            /// </summary>
            /// <param name="from">which state </param>
            /// <param name="evnt">did transition by which event</param>
            /// <param name="currentState">into which state</param>
            private static void FireConsequentPaperManagerProcess(PaperStateID from, PaperEventID evnt, PaperStateID currentState)
            {
                // Placed outside the try, so the state and the history are saved before any
                // handler work and even if that work throws.
                PaperStateInfo.saveState(from, evnt, currentState);
                log.Debug("PaperManager: " + from.ToString() + " -- " + evnt.ToString() + " -> " + currentState);
                try
                {
                    switch (evnt)
                    {
                        case PaperEventID.WentR2C:
                            {
                                // Leaving R2R for R2C: paper still under the head is cut with
                                // R2RCut and pulled back to the entry. An EndOfJobCut mode is
                                // reapplied through setCutMode, which always reaches
                                // setPaperHandling here because the count argument is 0.
                                if (Roll2RollMode)
                                {
                                    checkPaper();
                                    if (_currentPaperStatus == PaperStatus.Under_head)
                                    {
                                        NSControllerOneThread.Instance.getCutter().R2RCut();
                                        NSControllerOneThread.Instance.getPaperPath().RetractToEntry();
                                    }
                                    if (cutMode == CutModes.EndOfJobCut)
                                    {
                                        setCutMode(CutModes.EndOfJobCut);
                                    }
                                }
                                // R2C keeps the engine in maintenance and enables the end-of-job
                                // cut; the start-of-job cut follows startOfJobCut.
                                setMaintenance(true);
                                ConfigFileHandler.Roll2roll_mode = false;
                                GUIInterface.Instance.RollModeText = Liberty.Properties.LocalStrings.Roll_to_Cut;
                                Roll2RollMode = false;

                                log.Debug("setting up r2cut configuration");

                                NSControllerOneThread.Instance.getConfigurationControl().disableEOJCut(false);
                                NSControllerOneThread.Instance.getConfigurationControl().disableSOJcut(!(startOfJobCut));

                                // Queued, and run after this action: R2C moves to R2C_Standby,
                                // whose target-state pass may promote it to R2C_Ready.
                                FirePaperStateEvent(PaperEventID.WentR2C_Standby);
                                break;
                            }
                        case PaperEventID.WentR2R:
                            {
                                // R2R disables both cuts on the engine and marks the next job as
                                // the first on this roll before moving to R2R_Standby.
                                Roll2RollMode = true;
                                ConfigFileHandler.Roll2roll_mode = true;
                                GUIInterface.Instance.RollModeText = Liberty.Properties.LocalStrings.Roll_to_Roll;
                                firstJobinR2R = true;
                                log.Debug("setting up r2r-nocut configuration");
                                NSControllerOneThread.Instance.getConfigurationControl().disableEOJCut(true);
                                NSControllerOneThread.Instance.getConfigurationControl().disableSOJcut(true);

                                FirePaperStateEvent(PaperEventID.WentR2R_Standby);
                                break;
                            }
                        // Saves only if something changed since the last save; see
                        // savePaperHandlingData.
                        case PaperEventID.SaveSettings:
                            {
                                savePaperHandlingData();
                                break;
                            }
                        case PaperEventID.WentR2R_Timeout:
                            {
                                ApplicationLogger.Info("Timeout event received!");
                                // A paused print job is failed on timeout before the paper is cut.
                                if (PrintManagerSM.getCurrentState() == PrintManagerSM.PrintStateID.Paused)
                                {
                                    PrintManagerSM.FirePrintStateEvent(PrintManagerSM.PrintEventID.WentError);
                                }
                                // From R2R_Ready the timeout has already moved the machine to
                                // R2R_Standby, so the queued cut runs from there.
                                FirePaperStateEvent(PaperEventID.WentCut);
                                break;
                            }
                        case PaperEventID.WentR2R_Ready:
                            {
                                // Decides on the cached status, without reading the sensors again.
                                if (_currentPaperStatus == PaperStatus.Not_present)
                                {
                                    FirePaperStateEvent(PaperEventID.WentR2C_Standby);
                                }
                                else
                                {
                                    GUIInterface.Instance.setPaperStatus(PaperStatus.Under_head);
                                    // Entering R2R_Ready takes the engine out of maintenance once,
                                    // followed by a 3-second pause, and then moves the service
                                    // station to print if it is not already there.
                                    if (maintenanceEnabled)
                                    {
                                        setMaintenance(false);
                                        Thread.Sleep(3000);
                                    }
                                    
                                        checkSSPos();
                                        if (GetSSPos() != SSPos.Print)
                                        {
                                            NSControllerOneThread.Instance.sendCommand("ss_goto_r2r print",1);
                                        }

                                }
                                break;
                            }
                        case PaperEventID.WentFeed:
                            {
                                //feed paper to under the head in r2r mode if present and not yet under the head
                                checkPaper();
                                // Feeds only when paper is detected or PinchMedia succeeds; thanks
                                // to short-circuit evaluation, PinchMedia is called only when
                                // checkPaper found no paper.
                                if (_currentPaperStatus != PaperStatus.Not_present ||
                                    NSControllerOneThread.Instance.getPaperPath().PinchMedia())
                                {
                                    //move to print position if applicator version is flashed
                                    if (Roll2RollMode && _ppPreloadLength > 20)
                                    {
                                        // For R2R with a preload length above 20, the engine
                                        // leaves maintenance (followed by a 1-second pause), the
                                        // service station goes to print, and the applicator feed
                                        // runs.
                                        if (maintenanceEnabled)
                                        {
                                            setMaintenance(false);
                                            Thread.Sleep(1000);
                                        }
                                        
                                            checkSSPos();
                                            if (GetSSPos() != SSPos.Print)
                                            {
                                                NSControllerOneThread.Instance.readParameterValue("ss_goto_r2r print", 2);
                                            }
                                            NSControllerOneThread.Instance.getPaperPath().FeedApplicatorVersion();
                                        

                                    }
                                    // The cached status is still the value read before the feed,
                                    // so this branch covers paper that was just pinched: it aligns
                                    // the paper if removePaperSkew is set and marks the next R2R
                                    // job as the first.
                                    if (_currentPaperStatus == PaperStatus.Not_present)
                                    {
                                        if (ConfigFileHandler.removePaperSkew)
                                        {
                                            NSControllerOneThread.Instance.getPaperPath().AlignPaper();
                                        }
                                        firstJobinR2R = true;
                                    }
                                    checkPaper();
                                    
                                                                
                                    // With maintenance off in R2R mode, the feed ends in R2R_Ready
                                    // through a queued event.
                                    if (!maintenanceEnabled && Roll2RollMode)
                                    {
                                        FirePaperStateEvent(PaperEventID.WentR2R_Ready);
                                    }

                                    
                                }

                                break;
                            }
                        case PaperEventID.WentUnfeed:
                            {
                                // An unfeed waits 2 seconds right after a job ends and is skipped
                                // while a job is transferring, sent or printing. The break leaves
                                // only the event pass, so the target-state pass still runs.
                                if (PrintManagerSM.getCurrentState() == PrintManagerSM.PrintStateID.Finished || PrintManagerSM.getCurrentState() == PrintManagerSM.PrintStateID.Stopped || PrintManagerSM.getCurrentState() == PrintManagerSM.PrintStateID.Discard)
                                {
                                    Thread.Sleep(2000); //allow printing to finish to prevent from conflicting with unfeed command
                                }
                                else if (PrintManagerSM.getCurrentState() == PrintManagerSM.PrintStateID.Transfering || PrintManagerSM.getCurrentState() == PrintManagerSM.PrintStateID.Sent || PrintManagerSM.getCurrentState() == PrintManagerSM.PrintStateID.Printing)
                                {
                                    break;
                                }

                                checkPaper();
                                // When the sensors report no paper but the CIS sensor sees media,
                                // an unchecked unfeed runs first.
                                if (_currentPaperStatus == PaperStatus.Not_present && MainController.CIS_Sensor.IsPaperPresent())
                                {
                                    NSControllerOneThread.Instance.getPaperPath().UnfeedUnchecked();
                                }
                                // Unfeeds when paper is detected or maintenance is off. Paper
                                // under the head when leaving R2R_Ready in R2R mode is cut first.
                                // Afterwards the status is forced to Not_present, and a 2-second
                                // pause follows.
                                if (_currentPaperStatus != PaperStatus.Not_present || !maintenanceEnabled)    //only unfeed if paper is unde printhead or printer is in r2c mode
                                {
                                    if (ConfigFileHandler.Roll2roll_mode && from == PaperStateID.R2R_Ready)
                                    {
                                        if (_currentPaperStatus == PaperStatus.Under_head)
                                        {
                                            NSControllerOneThread.Instance.getCutter().R2RCut();
                                        }
                                    }
                                    NSControllerOneThread.Instance.getPaperPath().UnfeedPaper();
                                    GUIInterface.Instance.setPaperStatus(false);
                                    firstJobinR2R = true;
                                    _currentPaperStatus = PaperStatus.Not_present;
                                    Thread.Sleep(2000);
                                }

                                break;
                            }
                        case PaperEventID.WentCut:
                            {
                                // A cut waits 2 seconds right after a job ends. It is skipped,
                                // with a return that also skips the target-state pass, unless the
                                // print machine is waiting for a job or for the applicator, is in
                                // Error, or is Preparing.
                                if (PrintManagerSM.getCurrentState() == PrintManagerSM.PrintStateID.Finished || PrintManagerSM.getCurrentState() == PrintManagerSM.PrintStateID.Stopped || PrintManagerSM.getCurrentState() == PrintManagerSM.PrintStateID.Discard)
                                {
                                    Thread.Sleep(2000); //allow printing to finish to prevent from conflicting with cut command and peraps paper lengh measurement
                                }
                                else if (PrintManagerSM.getCurrentState() != PrintManagerSM.PrintStateID.Waiting_for_applicator && PrintManagerSM.getCurrentState() != PrintManagerSM.PrintStateID.Waiting_for_job && PrintManagerSM.getCurrentState() != PrintManagerSM.PrintStateID.Error && PrintManagerSM.getCurrentState() != PrintManagerSM.PrintStateID.Preparing)
                                {
                                    log.Debug("Engine in: " + PrintManagerSM.getCurrentState() + " state, cut skipped!");
                                    return;
                                }

                                checkPaper();
                                // Media seen only by the CIS sensor is cut and then treated as
                                // Pinched.
                                if (_currentPaperStatus == PaperStatus.Not_present && MainController.CIS_Sensor.IsPaperPresent())
                                {
                                    NSControllerOneThread.Instance.getCutter().Cut();
                                    _currentPaperStatus = PaperStatus.Pinched;
                                }
                                if (_currentPaperStatus != PaperStatus.Not_present || _currentPaperStatus == null)
                                {
                                    if (_currentPaperStatus == PaperStatus.Under_head)
                                    {
                                        // Paper under the head is cut with R2RCut in R2R mode,
                                        // after an error flagged by ErrorHappened, or while the
                                        // job is in Error; otherwise the normal Cut is used. The
                                        // flag is cleared once it has been used.
                                        if (Roll2RollMode || ErrorFlag || PrintManagerSM.getCurrentState() == PrintManagerSM.PrintStateID.Error)
                                        {
                                            NSControllerOneThread.Instance.getCutter().R2RCut();
                                            if (ErrorFlag)
                                            {
                                                ErrorFlag = false;
                                            }
                                        }
                                        else
                                        {
                                            NSControllerOneThread.Instance.getCutter().Cut();
                                        }
                                    }
                                    // Any detected paper is retracted to the entry and recorded as
                                    // Pinched, and the next job counts as the first.
                                    NSControllerOneThread.Instance.getPaperPath().RetractToEntry();
                                    firstJobinR2R = true;
                                    _currentPaperStatus = PaperStatus.Pinched;
                                    GUIInterface.Instance.setPaperStatus(PaperStatus.Pinched);
                                }
                                // saveState has already stored this transition's target, so the
                                // comparison is against the state just entered.
                                if (PaperStateInfo.getCurrentState() == PaperStateID.R2R_Ready)
                                {
                                    FirePaperStateEvent(PaperEventID.WentR2R_Standby);
                                }
                                break;
                            }

                        case PaperEventID.WentRestarting:
                            {
                                // Restarting assumes the engine is back in maintenance and re-runs
                                // Init through a queued WentInit.
                                maintenanceEnabled = true;
                                FirePaperStateEvent(PaperEventID.WentInit);
                                break;
                            }
                        case PaperEventID.WentShutdown:
                            {
                                // Shutdown saves the settings and then handles paper under the
                                // head: in R2R mode the user is asked whether to cut and retract
                                // it, and in R2C mode it is cut and retracted without asking.
                                savePaperHandlingData();
                                checkPaper();
                                if (_currentPaperStatus == PaperStatus.Under_head)
                                {
                                    if (ConfigFileHandler.Roll2roll_mode)
                                    {
                                        if (GUIInterface.Instance.askForUserConfirmation(Liberty.Properties.LocalStrings.There_is_still_paper_under_the))
                                        {
                                            NSControllerOneThread.Instance.getCutter().R2RCut();
                                            NSControllerOneThread.Instance.getPaperPath().RetractToEntry();
                                        }
                                        else
                                        {
                                            log.Info("Paper left under the printhead according to the users wishes!");
                                            // Declining the cut is recorded as a printhead
                                            // warranty invalidation, with the reason text.
                                            SQLiteLogHandler.InvalidatePrintheadWarranty(true, "Paper left under the printhead according to the users wishes!");
                                        }
                                    }
                                    else
                                    {
                                        NSControllerOneThread.Instance.getCutter().R2RCut();
                                        NSControllerOneThread.Instance.getPaperPath().RetractToEntry();
                                    }
                                    _currentPaperStatus = PaperStatus.Pinched;
                                    GUIInterface.Instance.setPaperStatus(PaperStatus.Pinched);
                                }
                                // In R2R mode the engine is put back in maintenance before
                                // shutdownFinished is signalled.
                                if (Roll2RollMode)
                                {
                                    setMaintenance(true);
                                }
                                shutdownFinished.Set();
                                break;
                            }
                        case PaperEventID.ClamshellOpened:
                            {
                                checkPaper();
                                break;
                            }

                    }

                    // Second pass, keyed by the state entered.
                    switch (currentState)
                    {
                        case PaperStateID.R2R_Standby:
                            {
                                checkPaper();
                                // checkPaper runs at least once and again in the condition. Paper
                                // found under the head promotes R2R_Standby to R2R_Ready, except
                                // after an unfeed, a cut or a timeout, which stay in standby.
                                if (evnt != PaperEventID.WentUnfeed && evnt != PaperEventID.WentCut && evnt != PaperEventID.WentR2R_Timeout && checkPaper() == PaperStatus.Under_head)
                                {
                                    FirePaperStateEvent(PaperEventID.WentR2R_Ready);
                                    return;
                                }
                                //pokud je mase ve standby modu, musime madpat na to, ze nechceme byt v modu maintenance
                                if (!maintenanceEnabled || EngineStatus.StateMachine.SMEngineStateInfo.getCurrentState() == EngineStatus.EngineStateID.Maint)
                                {
                                    //during the feed of media we need to get into maintetance mode in order to add the paper corrections (media height supervision etc)
                                    if (evnt != PaperEventID.WentFeed)
                                    {
                                        // In R2R_Standby the engine is put back in maintenance
                                        // when maintenance was off or the engine is in Maint,
                                        // unless the event was a feed.
                                        setMaintenance(true);
                                    }
                                }
                            }
                            break;
                        case PaperStateID.R2C_Standby:
                            {
                                // Detected paper promotes R2C_Standby to R2C_Ready, unless the
                                // event was an unfeed.
                                if ((checkPaper() != PaperStatus.Not_present) && evnt != PaperEventID.WentUnfeed)
                                {
                                    FirePaperStateEvent(PaperEventID.WentR2C_Ready);
                                }
                                break;
                            }
                        case PaperStateID.Init:
                            {
                                try
                                {
                                    // Init loads settings, which also applies the stored operation
                                    // mode, then cuts and retracts paper left under the head in
                                    // R2C mode, and branches to R2R or R2C by Roll2RollMode.
                                    // Initialized is set only if none of this throws.
                                    loadPaperHandlingData();
                                    //check under head & if in (excplicit) r2cut mode cut
                                    checkPaper();
                                    if (_currentPaperStatus == PaperStatus.Under_head && !Roll2RollMode)
                                    {
                                        NSControllerOneThread.Instance.getCutter().Cut();
                                        NSControllerOneThread.Instance.getPaperPath().RetractToEntry();
                                    }

                                        if (Roll2RollMode) FirePaperStateEvent(PaperEventID.WentR2R);
                                        else FirePaperStateEvent(PaperEventID.WentR2C);
 
                                    // Set before the queued R2R or R2C event runs, because that
                                    // event waits for this action to return.
                                    Initialized = true;
                                }
                                catch (Exception ex)
                                {
                                    log.Debug("Error in PaperManager Init, Ex: ", ex);
                                } 
                            }
                            break;
                    }
                }
                catch (Exception e)
                {
                    log.Error("Exception in PaperManagerSM FireConsequent Ex: ", e);
                }
            }
            #endregion
            #endregion
            /// <summary>
            /// Paper-machine state record. Unlike the engine record it takes no lock, and each
            /// state change pushes the state name to the GUI, swallowing GUI exceptions.
            /// </summary>
            public class SMInfo<TState, TEvent>
            {
                private TState _currentState;
                internal TState currentState
                {
                    get
                    {

                        return _currentState;
                    }
                    set
                    {
                        if (!value.Equals(_currentState))
                        {
                            _currentState = value;
                            try
                            {
                                GUIInterface.Instance.currentPaperStateString = value.ToString();
                            }
                            catch (Exception)
                            {
                                log.Debug("error,ex");
                            }
                        }
                    }
                }

                private List<TState> previousStates = new List<TState>();
                private List<TEvent> occurredEvents = new List<TEvent>();

                public string LastInfo { get; set; }
                private string _additionalInfo = null;
                public string additionalInfo
                {
                    get
                    {
                        return _additionalInfo;
                    }
                    set
                    {
                        if (_additionalInfo != null)
                            LastInfo = _additionalInfo;
                        _additionalInfo = value;
                    }
                }

                public void saveState(TState from, TEvent evnt, TState current)
                {
                    //must check the LastState in Paper Manager class !!!
                    previousStates.Add(from);
                    occurredEvents.Add(evnt);
                    currentState = current;
                }

                public TState getCurrentState()
                {
                    return currentState;
                }

                public TState getLastState()
                {
                    return previousStates.Last<TState>();
                }

            }
            /// <summary>
            /// WentPrefeed has no registered transition, so firing it is always declined.
            /// </summary>
            public enum PaperEventID
            {
                WentInit = 0,
                WentRestarting = 1,
                WentR2R = 2,
                WentR2R_Standby = 3,
                WentR2R_Ready = 4,
                WentR2R_Timeout = 5,
                WentR2C = 6,
                WentR2C_Standby = 7,
                WentR2C_Ready = 8,
                WentFeed = 9,
                WentUnfeed = 10,
                WentCut = 11,
                WentPrefeed = 12,
                WentShutdown = 13,
                ClamshellOpened = 14,
                SaveSettings = 15
            }

            public enum PaperStatus
            {
                Not_present = 0,
                Pinched = 1,
                Under_head = 2
            }
        }
        #endregion
        #region print

        /// <summary>
        /// Print-job machine (Appccelerate active). Each job goes from Waiting_for_job through
        /// Dequeue, Connect or Waiting_for_applicator, Preparing, Transfering, Sent and Printing to
        /// Finished and Discard, with Stopped, Error, Recovering, Paused and Restarting as side
        /// paths. Actions run on the machine's worker and chain by firing the next event, which
        /// waits behind the current action; shared wait handles coordinate with the sender thread
        /// in PrintSteps.
        /// </summary>
        public static class PrintManagerSM
        {
            private static readonly ILog log = LogManager.GetLogger("Application");
            #region var

            internal static AutoResetEvent printingFinished = new AutoResetEvent(false);

            /// <summary>
            /// Auto-reset: pageFinished sets it. The WentPrinting action clears a stale signal, and
            /// a task then waits for the next one before enabling pause and restart.
            /// </summary>
            public static AutoResetEvent PageFinishedEvent = new AutoResetEvent(false);

            public static ManualResetEvent printingStopped = new ManualResetEvent(false); // signals when to abort printing from either job finshed OR first page printed and job is canceled

            /// <summary>
            /// Set before the sender thread starts and reset by the sender once the whole file has
            /// been sent.
            /// </summary>
            public static ManualResetEvent transferingInBackground = new ManualResetEvent(false);

            /// <summary>
            /// Set when the transfer begins; reset on entering Finished and on WentStopped.
            /// </summary>
            public static ManualResetEvent currentlyPrinting = new ManualResetEvent(false);

            #endregion //var
            /// <summary>
            /// state machine that handles printing
            /// </summary>
            private static ActiveStateMachine<PrintStateID, PrintEventID> PrintStateSM;

            /// <summary>
            /// Set at the end of InitializePrintManagerSM; ReloadTranslationsDictionary touches the
            /// GUI only once it is set.
            /// </summary>
            private static bool initDone = false;

            /// <summary>
            /// Gate for WentMissedJobEnd: FirePrintStateEvent drops that event unless this is true.
            /// WentPaused and entering Recovering set it; WentConnect and WentDiscard clear it.
            /// </summary>
            private static bool canReactToMissedJobEnd = false;

            /// <summary>
            /// Source state of the latest WentError or WentEngineError; Recovering uses it to
            /// decide whether to restart.
            /// </summary>
            private static PrintStateID lastStateBeforeError;

            public static bool isInitialized
            {
                get
                {
                    return initDone;
                }
            }

            /// <summary>
            /// Dictionary of translatable state names, used as tasbar log messages
            /// </summary>
            public static Dictionary<PrintStateID, string> translatableStateNamesDict = new Dictionary<PrintStateID, string>
                {
                    { PrintStateID.Waiting_for_job, Liberty.Properties.LocalStrings.Waiting_for_Job },
                    { PrintStateID.Preparing, Liberty.Properties.LocalStrings.Preparing },
                    { PrintStateID.Transfering, Liberty.Properties.LocalStrings.Transfering },
                    { PrintStateID.Sent, Liberty.Properties.LocalStrings.Sent },
                    { PrintStateID.Printing, Liberty.Properties.LocalStrings.Printing1 },
                    { PrintStateID.Finished, Liberty.Properties.LocalStrings.Finished },
                    { PrintStateID.Stopped, Liberty.Properties.LocalStrings.Stopped },
                    { PrintStateID.Error, Liberty.Properties.LocalStrings.Error1 },
                    { PrintStateID.Paused, Liberty.Properties.LocalStrings.Paused },
                    { PrintStateID.Waiting_for_applicator, Liberty.Properties.LocalStrings.Waiting_for_applicator_signal },
                    { PrintStateID.Dequeue, Liberty.Properties.LocalStrings.Dequeuing },
                    { PrintStateID.Discard, Liberty.Properties.LocalStrings.Discarding },
                    { PrintStateID.Connect, Liberty.Properties.LocalStrings.Connecting },
                    { PrintStateID.Restarting, Liberty.Properties.LocalStrings.Restarting },
                    { PrintStateID.Recovering, Liberty.Properties.LocalStrings.Recover }
                };
            /// <summary>
            /// Same rebuild as the engine version: it picks up the current language and, once the
            /// machine is initialized, refreshes the job state text.
            /// </summary>
            public static void ReloadTranslationsDictionary()
            {
                translatableStateNamesDict = new Dictionary<PrintStateID, string>
                {
                    { PrintStateID.Waiting_for_job, Liberty.Properties.LocalStrings.Waiting_for_Job },
                    { PrintStateID.Preparing, Liberty.Properties.LocalStrings.Preparing },
                    { PrintStateID.Transfering, Liberty.Properties.LocalStrings.Transfering },
                    { PrintStateID.Sent, Liberty.Properties.LocalStrings.Sent },
                    { PrintStateID.Printing, Liberty.Properties.LocalStrings.Printing1 },
                    { PrintStateID.Finished, Liberty.Properties.LocalStrings.Finished },
                    { PrintStateID.Stopped, Liberty.Properties.LocalStrings.Stopped },
                    { PrintStateID.Error, Liberty.Properties.LocalStrings.Error1 },
                    { PrintStateID.Paused, Liberty.Properties.LocalStrings.Paused },
                    { PrintStateID.Waiting_for_applicator, Liberty.Properties.LocalStrings.Waiting_for_applicator_signal },
                    { PrintStateID.Dequeue, Liberty.Properties.LocalStrings.Dequeuing },
                    { PrintStateID.Discard, Liberty.Properties.LocalStrings.Discarding },
                    { PrintStateID.Connect, Liberty.Properties.LocalStrings.Connecting },
                    { PrintStateID.Restarting, Liberty.Properties.LocalStrings.Restarting },
                    { PrintStateID.Recovering, Liberty.Properties.LocalStrings.Recover }
                };
                if (initDone)
                {
                    // update the current job translatable status
                    GUIInterface.Instance.currentJobStateText = translatableStateNamesDict[PrintStateInfo.currentState];

                }
            }
            #region StateMachine
            public static ActiveStateMachine<PrintStateID, PrintEventID> getPrintStateSM()
            {
                return PrintStateSM;
            }

            /// <summary>
            /// Event for notifying about all state changes
            /// </summary>
            public static event Action<PrintStateID> PrintStateChanged;

            /// <summary>
            /// Event for PageFinish event
            /// </summary>
            private static TimeToFinish jobTimer = new TimeToFinish(value => GUIInterface.Instance.timeToFinish = Math.Round((value / 1000.0f)).ToString());

            /// <summary>
            /// Called for each finished page: it advances the dynamic part of the job timer, then
            /// wakes the task started in WentPrinting. The timer reports remaining milliseconds,
            /// shown as rounded seconds; for example, 12345 becomes "12".
            /// </summary>
            public static void pageFinished()
            {
                jobTimer.TickDynamic();
                PageFinishedEvent.Set();
            }

            /// <summary>
            /// Serializes the additionalInfo writes and enqueues in FirePrintStateEvent; it is
            /// separate from the engine and paper locks of the same name.
            /// </summary>
            private static Object SMEngineStateLock = new Object();
            /// <summary>
            /// Print-machine state record; its state setter pushes the raw state name to the GUI.
            /// </summary>
            public static SMInfo<PrintStateID, PrintEventID> PrintStateInfo = new SMInfo<PrintStateID, PrintEventID>();
            public static AutoResetEvent jobStateChanged = new AutoResetEvent(false);

            /// <summary>
            /// All possible states of the printing sm
            /// </summary>
            public enum PrintStateID
            {
                /// <summary>
                /// The numeric order matters: Recovering restarts the job when the state before the
                /// error is below Sent (3) or above Paused (8).
                /// </summary>
                Waiting_for_job = 0,
                Preparing = 1,
                Transfering = 2,
                Sent = 3,
                Printing = 4,
                Finished = 5,
                Stopped = 6,
                Error = 7,
                Paused = 8,
                Waiting_for_applicator = 9,
                Dequeue = 10,
                Discard = 11,
                Connect = 12,
                Recovering = 13,
                Restarting = 14
            }

            /// <summary>
            /// All possible events for the printing sm
            /// </summary>
            public enum PrintEventID
            {
                WentWaiting_for_job = 0,
                WentPreparing = 1,
                WentTransfering = 2,
                WentSent = 3,
                WentPrinting = 4,
                WentFinished = 5,
                WentStopped = 6,
                WentError = 7,
                WentEngineError = 8,
                WentErrorResolved = 9,
                WentPaused = 10,
                WentUnPaused = 11,
                WentWaiting_for_applicator = 12,
                WentDequeue = 13,
                WentDiscard = 14,
                WentConnect = 15,
                WentMissedJobEnd = 16,
                WentRestart = 17
            }

            /// <summary>
            /// Same record as the paper version; each state change pushes the state name to
            /// currentPrintingStateString.
            /// </summary>
            public class SMInfo<TState, TEvent>
            {
                private TState _currentState;

                public string LastInfo { get; set; }

                internal TState currentState
                {
                    get
                    {

                        return _currentState;
                    }
                    set
                    {
                        if (!value.Equals(_currentState))
                        {
                            _currentState = value;
                            try
                            {
                                GUIInterface.Instance.currentPrintingStateString = value.ToString();
                            }
                            catch (Exception)
                            {
                                log.Debug("error,ex");
                            }
                        }
                    }
                }

                private List<TState> previousStates = new List<TState>();
                private List<TEvent> occurredEvents = new List<TEvent>();
                private string _additionalInfo = null;

                public string additionalInfo
                {
                    get
                    {
                        return _additionalInfo;
                    }
                    set
                    {
                        if (_additionalInfo != null)
                            LastInfo = _additionalInfo;
                        _additionalInfo = value;
                    }
                }

                //save something from the sm event for later use (statistics...)
                public void saveState(TState from, TEvent evnt, TState current)
                {
                    previousStates.Add(from);
                    occurredEvents.Add(evnt);
                    currentState = current;
                }

                public TState getCurrentState()
                {
                    return currentState;
                }

                /// <summary>
                /// Throws InvalidOperationException before the first transition; WentStopped calls
                /// it only when the source is Restarting.
                /// </summary>
                public TState getLastState()
                {
                    return previousStates.Last<TState>();
                }
            }

            /// <summary>
            /// Registers the job flow stage by stage. registerStopAndErrors adds WentEngineError
            /// and WentError to Error, and WentStopped to Stopped, for Dequeue, Connect, Preparing,
            /// Transfering, Sent and Printing.
            /// </summary>
            public static void InitializePrintManagerSM()
            {
                PrintStateSM = new ActiveStateMachine<PrintStateID, PrintEventID>("PrintStateSM");

                //---------------------------------------------------------------------
                //                                 DEQUEUE
                //---------------------------------------------------------------------
                registerSMJobQueueTransition(PrintStateID.Waiting_for_job, PrintEventID.WentDequeue, PrintStateID.Dequeue);
                // A dequeued job continues to Connect, or to Waiting_for_applicator when the
                // applicator is used; an invalid job returns to Waiting_for_job.
                registerSMJobQueueTransition(PrintStateID.Dequeue, PrintEventID.WentConnect, PrintStateID.Connect);
                registerSMJobQueueTransition(PrintStateID.Dequeue, PrintEventID.WentWaiting_for_applicator, PrintStateID.Waiting_for_applicator);
                registerSMJobQueueTransition(PrintStateID.Dequeue, PrintEventID.WentWaiting_for_job, PrintStateID.Waiting_for_job);
                registerStopAndErrors(PrintStateID.Dequeue);
                //---------------------------------------------------------------------
                //                            WAITING FOR APPLICATOR
                //---------------------------------------------------------------------
                registerSMJobQueueTransition(PrintStateID.Waiting_for_applicator, PrintEventID.WentConnect, PrintStateID.Connect);
                // Waiting_for_applicator accepts WentError, WentDiscard and WentStopped but not
                // WentEngineError, so engine errors forwarded while waiting are declined.
                registerSMJobQueueTransition(PrintStateID.Waiting_for_applicator, PrintEventID.WentError, PrintStateID.Error);
                registerSMJobQueueTransition(PrintStateID.Waiting_for_applicator, PrintEventID.WentDiscard, PrintStateID.Discard);
                registerSMJobQueueTransition(PrintStateID.Waiting_for_applicator, PrintEventID.WentStopped, PrintStateID.Stopped);

                //---------------------------------------------------------------------
                //                                 CONNECT
                //---------------------------------------------------------------------
                registerSMJobQueueTransition(PrintStateID.Connect, PrintEventID.WentPreparing, PrintStateID.Preparing);
                registerStopAndErrors(PrintStateID.Connect);

                //---------------------------------------------------------------------
                //                                 Preparing
                //---------------------------------------------------------------------

                registerSMJobQueueTransition(PrintStateID.Preparing, PrintEventID.WentTransfering, PrintStateID.Transfering);
                registerStopAndErrors(PrintStateID.Preparing);

                //---------------------------------------------------------------------
                //                                 TRANSFERING
                //---------------------------------------------------------------------
                registerSMJobQueueTransition(PrintStateID.Transfering, PrintEventID.WentSent, PrintStateID.Sent);
                // Transfering accepts WentConnect, which the sender fires to retry after a write
                // failure. WentPrinting here lands in Sent, and WentFinished during a transfer
                // leads to Error.
                registerSMJobQueueTransition(PrintStateID.Transfering, PrintEventID.WentConnect, PrintStateID.Connect);
                registerSMJobQueueTransition(PrintStateID.Transfering, PrintEventID.WentPrinting, PrintStateID.Sent);
                registerSMJobQueueTransition(PrintStateID.Transfering, PrintEventID.WentFinished, PrintStateID.Error);
                registerStopAndErrors(PrintStateID.Transfering);
                //---------------------------------------------------------------------
                //                                 SENT
                //---------------------------------------------------------------------
                registerSMJobQueueTransition(PrintStateID.Sent, PrintEventID.WentPrinting, PrintStateID.Printing);
                // Sent can pause, restart or finish directly, and WentPrinting moves it on to
                // Printing.
                registerSMJobQueueTransition(PrintStateID.Sent, PrintEventID.WentPaused, PrintStateID.Paused);
                registerSMJobQueueTransition(PrintStateID.Sent, PrintEventID.WentRestart, PrintStateID.Restarting);
                registerSMJobQueueTransition(PrintStateID.Sent, PrintEventID.WentFinished, PrintStateID.Finished);
                registerStopAndErrors(PrintStateID.Sent);
                //---------------------------------------------------------------------
                //                                 PRINTING
                //---------------------------------------------------------------------
                registerSMJobQueueTransition(PrintStateID.Printing, PrintEventID.WentFinished, PrintStateID.Finished);
                // Printing accepts WentMissedJobEnd, which finishes a job whose end notice never
                // came, provided the gate lets the event through.
                registerSMJobQueueTransition(PrintStateID.Printing, PrintEventID.WentPaused, PrintStateID.Paused);
                registerSMJobQueueTransition(PrintStateID.Printing, PrintEventID.WentRestart, PrintStateID.Restarting);
                registerSMJobQueueTransition(PrintStateID.Printing, PrintEventID.WentMissedJobEnd, PrintStateID.Finished);
                registerStopAndErrors(PrintStateID.Printing);
                //---------------------------------------------------------------------
                //                                 FINISHED
                //---------------------------------------------------------------------
                registerSMJobQueueTransition(PrintStateID.Finished, PrintEventID.WentWaiting_for_applicator, PrintStateID.Waiting_for_applicator);
                // Finished chains to the next copy (Connect or Waiting_for_applicator), to a
                // restart, or to Discard; it has no stop or error transitions.
                registerSMJobQueueTransition(PrintStateID.Finished, PrintEventID.WentConnect, PrintStateID.Connect);
                registerSMJobQueueTransition(PrintStateID.Finished, PrintEventID.WentDiscard, PrintStateID.Discard);
                registerSMJobQueueTransition(PrintStateID.Finished, PrintEventID.WentRestart, PrintStateID.Restarting);

                //---------------------------------------------------------------------
                //                                 DISCARD
                //---------------------------------------------------------------------
                registerSMJobQueueTransition(PrintStateID.Discard, PrintEventID.WentWaiting_for_job, PrintStateID.Waiting_for_job);

                //---------------------------------------------------------------------
                //                                 PAUSED
                //---------------------------------------------------------------------
                registerSMJobQueueTransition(PrintStateID.Paused, PrintEventID.WentUnPaused, PrintStateID.Printing);
                // Paused can be resumed, stopped, restarted, failed, or finished by a missed job
                // end.
                registerSMJobQueueTransition(PrintStateID.Paused, PrintEventID.WentStopped, PrintStateID.Stopped);
                registerSMJobQueueTransition(PrintStateID.Paused, PrintEventID.WentRestart, PrintStateID.Restarting);
                registerSMJobQueueTransition(PrintStateID.Paused, PrintEventID.WentMissedJobEnd, PrintStateID.Finished);
                registerSMJobQueueTransition(PrintStateID.Paused, PrintEventID.WentError, PrintStateID.Error);

                //---------------------------------------------------------------------
                //                                 STOPPED
                //---------------------------------------------------------------------
                registerSMJobQueueTransition(PrintStateID.Stopped, PrintEventID.WentDiscard, PrintStateID.Discard);

                //---------------------------------------------------------------------
                //                                 RESTARTING
                //---------------------------------------------------------------------
                registerSMJobQueueTransition(PrintStateID.Restarting, PrintEventID.WentConnect, PrintStateID.Connect);

                //---------------------------------------------------------------------
                //                                   ERROR
                //---------------------------------------------------------------------
                registerSMJobQueueTransition(PrintStateID.Error, PrintEventID.WentStopped, PrintStateID.Stopped);
                // Error can be stopped, restarted, sent straight back to Printing, or moved to
                // Recovering once resolved.
                registerSMJobQueueTransition(PrintStateID.Error, PrintEventID.WentRestart, PrintStateID.Restarting);
                registerSMJobQueueTransition(PrintStateID.Error, PrintEventID.WentPrinting, PrintStateID.Printing);
                registerSMJobQueueTransition(PrintStateID.Error, PrintEventID.WentErrorResolved, PrintStateID.Recovering);

                // Recovering returns to Printing, restarts, fails again or stops; a missed job end
                // here restarts the job rather than finishing it.
                registerSMJobQueueTransition(PrintStateID.Recovering, PrintEventID.WentPrinting, PrintStateID.Printing);
                registerSMJobQueueTransition(PrintStateID.Recovering, PrintEventID.WentRestart, PrintStateID.Restarting);
                registerSMJobQueueTransition(PrintStateID.Recovering, PrintEventID.WentError, PrintStateID.Error);
                registerSMJobQueueTransition(PrintStateID.Recovering, PrintEventID.WentStopped, PrintStateID.Stopped);
                registerSMJobQueueTransition(PrintStateID.Recovering, PrintEventID.WentMissedJobEnd, PrintStateID.Restarting);

                PrintStateSM.TransitionExceptionThrown
                                += PrintStateSmOnTransitionExceptionThrown;
                PrintStateSM.TransitionDeclined
                                += PrintStateSmOnTransitionDeclined;


                // The machine starts in Waiting_for_job, where only WentDequeue is accepted.
                PrintStateSM.Initialize(PrintStateID.Waiting_for_job);
                PrintStateSM.Start();

                initDone = true;
            }
            #endregion StateMachine
            #region listeners
            /// <summary>
            /// Declines of WentError and WentPrinting are not logged; all other declines are.
            /// </summary>
            private static void PrintStateSmOnTransitionDeclined(object sender, TransitionEventArgs<PrintStateID, PrintEventID> transitionEventArgs)
            {
                //ignore missed events when not printing

                if (transitionEventArgs.EventId != PrintEventID.WentError && transitionEventArgs.EventId != PrintEventID.WentPrinting)
                    ApplicationLogger.Debug("PrintManagerSM: Transition denied:  " + transitionEventArgs.StateId + " -> " + transitionEventArgs.EventId);
            }


            private static void PrintStateSmOnTransitionExceptionThrown(object sender, TransitionExceptionEventArgs<PrintStateID, PrintEventID> transitionExceptionEventArgs)
            {
                ApplicationLogger.Error("PrintManagerSM: Transition exception: " + transitionExceptionEventArgs.Exception);
            }

            #endregion
            #region transitionRegister
            #region ErrorsAndStops
            /// <summary>
            /// Each print transition runs FireConsequentJobQueueProcess with its source, event and
            /// target.
            /// </summary>
            private static void registerSMJobQueueTransition(PrintStateID from, PrintEventID evnt, PrintStateID to)
            {
                PrintStateSM.In(@from).On(evnt).Goto(to).Execute(() =>
                {
                    FireConsequentJobQueueProcess(@from, evnt, to);
                }
                );
            }

            private static void registerStopAndErrors(PrintStateID from)
            {
                registerSMJobQueueTransition(from, PrintEventID.WentEngineError, PrintStateID.Error);
                registerSMJobQueueTransition(from, PrintEventID.WentError, PrintStateID.Error);
                registerSMJobQueueTransition(from, PrintEventID.WentStopped, PrintStateID.Stopped);
            }
            #endregion
            #region JobSM
            /// <summary>
            /// Fires a state Change on the middle button
            /// </summary>
            /// <param name="evnt">what happened</param>
            public static void FirePrintStateEvent(PrintEventID evnt, string additionalInfo = null)
            {
                // validate the input parameters and possibly refuse them...
                if (PrintEventID.WentMissedJobEnd.Equals(evnt) && !canReactToMissedJobEnd)
                    return;
                
                // A WentMissedJobEnd is dropped above unless the gate is open. The lock covers
                // only the additionalInfo write and the enqueue; the action runs later on the
                // worker.
                lock (SMEngineStateLock)
                {
                    if (additionalInfo != null)
                    {
                        PrintStateInfo.additionalInfo = additionalInfo;
                    }
                    else
                    {
                        PrintStateInfo.additionalInfo = "";
                    }
                    try
                    {
                        PrintStateSM.Fire(evnt);
                    }
                    catch (Exception ex)
                    {
                        log.Debug("Error while firing SM event, Ex:", ex);
                    }
                }
            }


            public static PrintStateID getCurrentState()
            {
                return PrintStateInfo.getCurrentState();
            }

            //act according to the event current state and the current events
            /// <summary>
            /// what should job manager do when a state is firen
            /// --modus paper from and to is now printed into the trace log of the printer state machine
            /// </summary>
            /// <param name="from">which state </param>
            /// <param name="evnt">did transition by which event</param>
            /// <param name="currentState">into which state</param>
            private static void FireConsequentJobQueueProcess(PrintStateID from, PrintEventID evnt, PrintStateID currentState)
            {
                // Common action for every print transition. It records the state, updates the GUI
                // and listeners on a real state change, then runs an event pass and a target-state
                // pass. Any exception stops the remaining steps and is logged at debug level.
                try
                {
                    //hanlde the saving of the gone event and the current state to the state machine data class
                    PrintStateInfo.saveState(from, evnt, currentState);
                    #region tests
                    //notify the state change a storing
                    //Change the Current JobInfo
                    if (from != currentState)
                    {
                        try
                        {
                            // With no subscribers the event is null and the call throws
                            // NullReferenceException, which is caught so that the GUI update still
                            // happens.
                            PrintStateChanged(currentState);
                        }
                        catch (NullReferenceException) { } // prevent null for debug state changes

                        GUIInterface.Instance.currentJobStateText = translatableStateNamesDict[currentState];
                        GUIInterface.Instance.currentJobState = currentState;

                    }
                    ApplicationLogger.Info("PrintManagerSM: " + from + " -- " + evnt + " --> " + currentState);

                    #endregion
                    switch (evnt)
                    {
                        case PrintEventID.WentWaiting_for_job:
                            {
                                // Arriving in Waiting_for_job dequeues the next job at once if one
                                // is queued; otherwise the machine stays idle until another
                                // component fires WentDequeue.
                                int jobsInQueue = 0;
                                lock (PrintQueue.Instance.locker)
                                {
                                    jobsInQueue = PrintQueue.Instance.jobQueue.Count;
                                }
                                if (jobsInQueue > 0)
                                {
                                    FirePrintStateEvent(PrintEventID.WentDequeue);
                                }
                                break;
                            }
                        case PrintEventID.WentDequeue:
                            {
                                // pick job from PrintQueue, prepare it, and either go to start printing or start waiting 
                                //for applicator signal
                                PrintJob job = null;
                                int jobsInQueue = 0;
                                log.Debug("StateMachine Dispatching started....");
                                //dispatch
                                lock (PrintQueue.Instance.locker)
                                {
                                    jobsInQueue = PrintQueue.Instance.jobQueue.Count;
                                }
                                GUIInterface.Instance.jobsInQueue = jobsInQueue;
                                if (jobsInQueue > 0)
                                {
                                    while (true)
                                    {
                                        // Waits in 3-second steps until an engine connection is
                                        // configured or simulator mode is on; outside simulator
                                        // mode it also waits until NSControllerOneThread.Instance
                                        // is non-null. Both waits block the print worker.
                                        if (ConfigFileHandler.connectToEngine || ConfigFileHandler.inSimulatorMode)
                                        {

                                            log.Debug("trying to fetch job from queue");
                                            if (!ConfigFileHandler.inSimulatorMode)
                                            {
                                                while (NSControllerOneThread.Instance == null)
                                                {
                                                    log.Debug("print engine not connected at queue job fetch -- trying to reconnect");
                                                    Thread.Sleep(3000);
                                                }
                                            }
                                            log.Debug("print engine successfully connected at queue fetch");
                                            // The job is taken, and
                                            // ApplicatorController.newJobRecieved reset, together
                                            // under the queue lock.
                                            lock (PrintQueue.Instance.locker)
                                            {
                                                job = PrintQueue.Instance.jobQueue.Dequeue();
                                                //must delete only if removed from queue
                                                ApplicatorController.newJobRecieved.Reset();
                                            }
                                            // The GUI counter is decremented here rather than read
                                            // again from the queue.
                                            GUIInterface.Instance.jobsInQueue -= 1;
                                            log.Info("PrintManagerSM: Job removed from queue");

                                            // A null job, or one without a valid stream, is
                                            // skipped with a warning; WentWaiting_for_job then
                                            // moves on to the next queued job, if any.
                                            if (job != null && job.isValidStream)
                                            {
                                                log.Debug("Starting new printjob...");
                                                CurrentJob.SetCurrentJob(job);
                                                // Applicator jobs that are not cut-through go
                                                // through Waiting_for_applicator. With autoStart,
                                                // the start flags are set first, so the applicator
                                                // machine can proceed at once.
                                                if (ApplicatorOptions.isApplicatorEnabled && !job.cutThrough)
                                                {
                                                    ApplicatorController.isPrintingCancelled.Reset();
                                                    if (ApplicatorOptions.Instance.autoStart)
                                                    {
                                                        ApplicationLogger.Info("Applicator Started by autoStart!");
                                                        ApplicatorController.applicatorStartFlag.Set();
                                                        ApplicatorController.isPrintingStarted.Set();
                                                    }

                                                    FirePrintStateEvent(PrintEventID.WentWaiting_for_applicator);
                                                }
                                                else FirePrintStateEvent(PrintEventID.WentConnect);
                                            }
                                            else
                                            {
                                                NotificationBar.Instance.AddWarning(Liberty.Properties.LocalStrings.Invalid_job, Liberty.Properties.LocalStrings.Last_job_invalid, true);
                                                FirePrintStateEvent(PrintEventID.WentWaiting_for_job);
                                            }


                                            break;
                                        }
                                        else Thread.Sleep(3000);
                                    }
                                }

                                break;
                            }

                        case PrintEventID.WentWaiting_for_applicator:
                            {
                                // Waiting for the applicator shows the print controls with stop
                                // enabled and pause disabled; with autoStart the pause button is
                                // then enabled as Continue.
                                GUIInterface.Instance.showPrintControls();
                                GUIInterface.Instance.enableStopButton(true);
                                // disable the pause/unpause button in waiting for applicator mode, update the printing state
                                GUIInterface.Instance.enablePauseButton(false, GUIInterface.PauseButtonState.Pause);

                                // Coming back from Finished means another separate copy of the
                                // same job is starting.
                                if (from == PrintStateID.Finished)
                                {
                                    CurrentJob.StartOfSeparateCopy();
                                }

                                // READY is sent to the applicator only when the engine is in
                                // Standby or Ready.
                                if (EngineStatus.StateMachine.SMEngineStateInfo.currentState == EngineStatus.EngineStateID.Standby || EngineStatus.StateMachine.SMEngineStateInfo.currentState == EngineStatus.EngineStateID.Ready)
                                {
                                    ApplicatorController.Instance.pickConnection().sendData("READY\r\n");
                                    log.Debug("Send Ready, moving on to printing");
                                }
                                

                                if (ApplicatorOptions.Instance.autoStart)
                                    GUIInterface.Instance.enablePauseButton(true, GUIInterface.PauseButtonState.Continue);

                                // state machine applicator
                                ApplicatorController.StateMachineApplicatorPrint();
                                break;
                            }

                        case PrintEventID.WentConnect:
                            {
                                // Each Connect clears the restart flag and closes the
                                // missed-job-end gate.
                                CurrentJob.isRestarted = false;

                                GUIInterface.Instance.showPrintControls();
                                GUIInterface.Instance.enableStopButton(true);
                                // restarting
                                GUIInterface.Instance.enablePauseButton(false, GUIInterface.PauseButtonState.Pause);

                                GUIInterface.Instance.enableRestartButton(false);
                                canReactToMissedJobEnd = false;
                                // After a restart, the current job is set again from its own print
                                // job, and autoStart re-arms the applicator start flag.
                                if (from == PrintStateID.Restarting)
                                {
                                    CurrentJob.SetCurrentJob(CurrentJob.printJob);
                                        if (ApplicatorOptions.Instance.autoStart)
                                        {
                                            ApplicatorController.applicatorStartFlag.Set();
                                            ApplicationLogger.Info("Applicator Started by user Restart!");
                                        }
                                    

                                }

                                // Fixed start-up allowance in the time-to-finish estimate: in R2R
                                // mode 5 s when the paper is ready and 10 s otherwise; in R2C mode
                                // 21 s, plus 10 s when the station reports exactly "cap". Example:
                                // R2C with the station capped gives 31000 ms.
                                uint normalTimeout;
                                if (PaperManager.Roll2RollMode)
                                {
                                    if (PaperManager.getCurrentState() == PaperManager.PaperStateID.R2R_Ready)
                                    {
                                        normalTimeout = 5 * 1000;
                                    }
                                    else
                                    {
                                        normalTimeout = 10 * 1000;
                                    }
                                }
                                else
                                {
                                    if (NSControllerOneThread.Instance.getMaintenanceControl().getServiveStationPosition() == "cap")
                                    {
                                        normalTimeout = 21 * 1000 + 10 * 1000;
                                    }
                                    else
                                    {
                                        normalTimeout = 21 * 1000;
                                    }
                                }

                                // The estimate is rebuilt on every connect: the fixed allowance, 6
                                // s more in R2C mode for non-continuous media, the dynamic print
                                // time, and then a 5-second tail.
                                jobTimer.Clear();
                                jobTimer.isDynamicTimeoutBlocking = true;
                                jobTimer.Add(new StaticTimeout(normalTimeout));
                                if (!PaperManager.Roll2RollMode && PaperManager.getOperationMode() != PaperManager.OpMode.Continuous)
                                {
                                    //Orient 4 creates a paper alignment after a paper feed. We add an extra 6 seconds to the time to finish to accommodate this paper alignment process
                                    jobTimer.Add(new StaticTimeout(6000));
                                }

                                uint cutTimeMs = 0;
                                if (PaperManager.cutMode == PaperManager.CutModes.CutAfterN)
                                {
                                    // Cut time per label is 3000 ms divided by the cut count with
                                    // integer division; cutNumber is always at least 1. Example:
                                    // cutNumber 4 gives 750 and cutNumber 7 gives 428.
                                    cutTimeMs = 3000 / Convert.ToUInt32(PaperManager.cutNumber);
                                }
                                // Total = (jobLength × labelHeight + 0.8) / PrintSpeed × 1000 +
                                // cutTimeMs. Per label = (labelHeight + 0.8) / PrintSpeed × 1000
                                // + cutTimeMs. Example: 10 labels, labelHeight 0.1, speed 0.2, no
                                // cut give 9000 in total and 4500 per label. The 0.8 is added once
                                // to the total, not once per label. Convert.ToUInt32 rounds, and
                                // it throws OverflowException for a negative result.
                                jobTimer.Add(new DynamicTimeout(Convert.ToUInt32((CurrentJob.jobLength * CurrentJob.labelHeight + 0.8) / CurrentJob.descriptor.PrintSpeed * 1000) + cutTimeMs,
                                    Convert.ToUInt32((CurrentJob.labelHeight + 0.8) / CurrentJob.descriptor.PrintSpeed * 1000) + cutTimeMs));
                                jobTimer.Add(new StaticTimeout(5000));

                                jobTimer.Start();

                                // A connect that comes from Dequeue, Transfering, Finished or
                                // Restarting, rather than from Waiting_for_applicator, starts a
                                // separate copy and then pauses for 1 second.
                                if (from != PrintStateID.Connect && from != PrintStateID.Waiting_for_applicator)
                                {
                                    CurrentJob.StartOfSeparateCopy();
                                    //for restarting and applicator printing
                                    Thread.Sleep(1000);
                                }

                                if (transferingInBackground.WaitOne(0))
                                {
                                    log.Info("Connect waiting for the previous transfer to finish");
                                    WaitHandle.WaitAny(new WaitHandle[] { transferingInBackground, printingStopped }, 30000);
                                }

                                // In simulator mode the engine connection is replaced by a
                                // 1-second pause. Otherwise Preparing follows only if
                                // connectingToEngine succeeds; on failure that method has already
                                // fired the error events.
                                if (ConfigFileHandler.inSimulatorMode)
                                {
                                    Thread.Sleep(1000);
                                    FirePrintStateEvent(PrintEventID.WentPreparing);
                                    ApplicationLogger.Info("--------Printing in simulator mode!!!--------");
                                }
                                else if (PrintSteps.connectingToEngine())
                                {
                                    FirePrintStateEvent(PrintEventID.WentPreparing);
                                }
                                break;
                            }

                        case PrintEventID.WentPreparing:
                            {
                                // Ink levels are refreshed at each preparation. prepareToPrint may
                                // queue WentError; because that is queued before WentTransfering,
                                // the machine reaches Error first, and Error then declines the
                                // Transfering event.
                                GUIInterface.Instance.updateInkLevel();
                                if (ConfigFileHandler.inSimulatorMode)
                                {
                                    Thread.Sleep(2000);
                                    FirePrintStateEvent(PrintEventID.WentTransfering);
                                }
                                else
                                {
                                    PrintSteps.prepareToPrint(jobTimer);
                                    FirePrintStateEvent(PrintEventID.WentTransfering);
                                }

                                break;
                            }
                        case PrintEventID.WentTransfering:
                            {
                                if (ConfigFileHandler.inSimulatorMode)
                                {
                                    Thread.Sleep(3000);
                                    FirePrintStateEvent(PrintEventID.WentSent);
                                }
                                else
                                {
                                    // Marks printing as active, enables offset compensation and
                                    // starts the sender thread. sendToEngineBackground blocks this
                                    // action until the first page chunk is written or printing
                                    // stops; the sender fires WentSent itself at the end.
                                    currentlyPrinting.Set();
                                    BackgroundProcessManager.Instance.SendOffsetCompensation(true);
                                    PrintSteps.sendToEngineBackground();
                                }

                                break;
                            }
                        case PrintEventID.WentSent:
                            {
                                if (ConfigFileHandler.inSimulatorMode)
                                {
                                    Thread.Sleep(1000);
                                    FirePrintStateEvent(PrintEventID.WentPrinting);
                                }
                                else
                                {
                                    if (PrintStateInfo.getCurrentState() == PrintStateID.Printing)
                                    {
                                        FirePrintStateEvent(PrintEventID.WentPrinting);
                                    }
                                    // Outside simulator mode, Sent moves to Printing here only
                                    // when the engine machine already shows Printing; otherwise
                                    // the engine's WentPrinting with "Page begin" moves it later.
                                    if (EngineStatus.StateMachine.SMEngineStateInfo.currentState == EngineStatus.EngineStateID.Printing)
                                    {
                                        FirePrintStateEvent(PrintEventID.WentPrinting);
                                    }
                                }
                                break;
                            }
                        case PrintEventID.WentPrinting:
                            {
                                // A 1 ms wait consumes any stale page-finished signal before the
                                // task below waits for the next one.
                                PageFinishedEvent.WaitOne(1);

                                // Resuming from Paused only tells the applicator READY; every
                                // other entry records the ink counter as the baseline for the job.
                                if (PrintStateID.Paused.Equals(from))
                                {
                                    if (ApplicatorOptions.isApplicatorEnabled)
                                        ApplicatorController.Instance.pickConnection().sendData("READY");
                                }
                                else
                                {
                                    // Polls the total ink units up to 20 times, 50 ms apart, until
                                    // a positive value arrives, so the polling lasts about one
                                    // second at most.
                                    long inkDropCount = 0;
                                    int retry = 20;
                                    do
                                    {
                                        inkDropCount = NSControllerOneThread.Instance.GetConsumables().GetTotalInkUnits();
                                        retry--;
                                        Thread.Sleep(50);
                                    } while (inkDropCount <= 0 && retry > 0);
                                    if (retry == 0)
                                    {
                                        ApplicationLogger.Error("Error while trying to query ink usage!");
                                    }
                                    CurrentJob.inkDropCountBeforeJob = inkDropCount;
 
                                }

                                // With the applicator enabled, its auto-update process starts at
                                // every entry into Printing.
                                if (ApplicatorOptions.isApplicatorEnabled)
                                    ApplicatorController.Instance.startAutoUpdateProcess();
                                if (ConfigFileHandler.inSimulatorMode)
                                {
                                    // The simulator advances one label every 2 seconds until
                                    // jobLength, then waits 2 seconds more and finishes. Example:
                                    // jobLength 3 starting from 0 takes about 8 seconds.
                                    System.Threading.Tasks.Task.Factory.StartNew(() =>
                                    {
                                        GUIInterface.Instance.enablePauseButton(true, GUIInterface.PauseButtonState.Pause);
                                        GUIInterface.Instance.enableRestartButton(true);
                                        while (CurrentJob.lastPrintedLabelIndex < CurrentJob.jobLength)
                                        {
                                            Thread.Sleep(2000);
                                            CurrentJob.lastPrintedLabelIndex++;
                                        }
                                        Thread.Sleep(2000);
                                        FirePrintStateEvent(PrintEventID.WentFinished);
                                    });
                                }
                                else
                                {
                                    // Runs on a pool task so that the worker is not blocked; the
                                    // task waits with no timeout for the first finished page
                                    // before enabling pause and restart.
                                    System.Threading.Tasks.Task.Factory.StartNew(() =>
                                    {
                                        // wait for the page to finish
                                        PageFinishedEvent.WaitOne();
                                        GUIInterface.Instance.enablePauseButton(true, GUIInterface.Instance.CurrentPauseButtonState);
                                        GUIInterface.Instance.enableRestartButton(true);

                                    });
                                }

                                break;
                            }

                        case PrintEventID.WentDiscard:
                            {
                                // Discard tears the job down: it stops compensation and the sender
                                // thread, deletes the job file unless it is a stored label, and
                                // rechecks paper now and again after 3 seconds. It then disposes
                                // the job and returns to Waiting_for_job, which dequeues the next
                                // job if any.
                                BackgroundProcessManager.Instance.SendOffsetCompensation(false);
                                canReactToMissedJobEnd = false;
                                GUIInterface.Instance.hidePrintControls();
                                PrintSteps.closeBacgroundThread();

                                try
                                {
                                    if (!CurrentJob.printJob.IsStoredLabel())
                                    {
                                        File.Delete(CurrentJob.printJob.GetFile());
                                    }

                                }
                                catch (Exception ex)
                                {
                                    log.Debug("Error deleting printjob file: " + CurrentJob.printJob.GetFile() + " Ex: ", ex);
                                }
                                PaperManager.checkPaper();
                                System.Threading.Tasks.Task.Factory.StartNew(() =>
                                {
                                    System.Threading.Thread.Sleep(3000);
                                    PaperManager.checkPaper();
                                });
                                GUIInterface.Instance.updateInkLevel();
                                CurrentJob.printJob.Dispose();

                                FirePrintStateEvent(PrintEventID.WentWaiting_for_job);
                                break;
                            }

                        case PrintEventID.WentStopped:
                            {
                                try
                                {
                                    // Both manual-reset handles are cleared at the start of every
                                    // stop.
                                    printingStopped.Reset();
                                    currentlyPrinting.Reset();
                                }
                                catch (Exception)
                                { }
                  
                                // The cancelled flag is what the sender loops and doJobEndTasks
                                // test.
                                CurrentJob.printJob.SetCancelled(true);
                                GUIInterface.Instance.hidePrintControls();
                                if (ConfigFileHandler.inSimulatorMode)
                                {
                                    if (ApplicatorOptions.isApplicatorEnabled)
                                        ApplicatorController.Instance.stopAutoUpdateProcess();
                                    FirePrintStateEvent(PrintEventID.WentDiscard);
                                }
                                else
                                {
                                    // Stops from Connect or Preparing only close the socket; stops
                                    // from Paused, Sent, Transfering, Printing or Error cancel the
                                    // engine job instead.
                                    if (from == PrintStateID.Connect || from == PrintStateID.Preparing)
                                    {
                                        PrintSteps.closeSocket();
                                    }
                                    if (from == PrintStateID.Paused || from == PrintStateID.Sent || from == PrintStateID.Transfering || from == PrintStateID.Printing
                                        || from == PrintStateID.Error || (from == PrintStateID.Restarting && PrintStateInfo.getLastState() == PrintStateID.Printing))
                                    {
                                        // From Printing with at least one label done, Cancel is
                                        // used; otherwise UnsafeCancel. Either one is followed by
                                        // a queue reset, a 300 ms pause and a mech-error clear.
                                        if (from == PrintStateID.Printing && CurrentJob.lastPrintedLabelIndex > 0)
                                        {
                                            NSControllerOneThread.Instance.getJobControl().Cancel();
                                        }
                                        else
                                        {
                                            NSControllerOneThread.Instance.getJobControl().UnsafeCancel();
                                        }
                                        NSControllerOneThread.Instance.sendCommand("pp_tofbofqueue_reset", 2);
                                        Thread.Sleep(300);
                                        NSControllerOneThread.Instance.GetPrintEngineController().ClearMechError();
                                    }

                                    // Job-end accounting runs for stops from Printing, Error or
                                    // Paused; doJobEndTasks itself returns early on a second call
                                    // for the same job.
                                    if (from == PrintStateID.Printing || from == PrintStateID.Error || (from == PrintStateID.Restarting && PrintStateInfo.getLastState() == PrintStateID.Printing) || from == PrintStateID.Paused)
                                    {
                                        PrintSteps.doJobEndTasks();
                                    }

                                    // The engine goes to Standby if it was printing and to Maint
                                    // otherwise.
                                    if (EngineStatus.StateMachine.SMEngineStateInfo.currentState == EngineStatus.EngineStateID.Printing)
                                        EngineStatus.StateMachine.FireEngineStateEvent(EngineStatus.EngineEventID.WentStandby);
                                    else
                                        EngineStatus.StateMachine.FireEngineStateEvent(EngineStatus.EngineEventID.WentMaint);
                                    if (PaperManager.Roll2RollMode)
                                    {
                                        // On rollmode timeout is counted for the whole job, with default defined at the beginning of the job... (after first page timeout is paused, but when aborting job/page we need to "restart" the timeout even during R2R
                                        NSControllerOneThread.Instance.getJobControl().RestartTimeout();
                                    }
                                    if (from == PrintStateID.Restarting)
                                    {
                                        FirePrintStateEvent(PrintEventID.WentConnect);
                                    }
                                    else
                                    {
                                        printingStopped.WaitOne(0);
                                        ApplicatorController.isPrintingCancelled.Reset();
                                        // A normal stop continues to Discard after resetting the
                                        // applicator's cancel flag.
                                        FirePrintStateEvent(PrintEventID.WentDiscard);
                                    }
                                    // The applicator's auto-update process is stopped after every
                                    // real stop.
                                    if (ApplicatorOptions.isApplicatorEnabled)
                                        ApplicatorController.Instance.stopAutoUpdateProcess();

                                }
                                break;
                            }
                        case PrintEventID.WentPaused:
                            {
                                GUIInterface.Instance.enablePauseButton(true, GUIInterface.PauseButtonState.Continue);
                                // Opening the gate lets a missed job end finish the paused job.
                                canReactToMissedJobEnd = true;
                                break;
                            }
                        case PrintEventID.WentUnPaused:
                            {
                                // The pause button switches back to Pause before printing resumes.
                                GUIInterface.Instance.enablePauseButton(true, GUIInterface.PauseButtonState.Pause);
                                if (ConfigFileHandler.inSimulatorMode)
                                {
                                    FirePrintStateEvent(PrintEventID.WentPrinting);
                                }
                                else
                                {
                                    // On real hardware, resuming first reports Printing to the
                                    // engine machine and then to the print machine.
                                    EngineStatus.StateMachine.FireEngineStateEvent(EngineStatus.EngineEventID.WentPrinting);
                                    log.Debug("Printer State: PRINTING");
                                    FirePrintStateEvent(PrintEventID.WentPrinting);
                                    log.Debug("Pause button pressed: Resume command sent");
                                }
                                break;
                            }
                        case PrintEventID.WentError:
                        case PrintEventID.WentEngineError:
                            {
                                lastStateBeforeError = from;
                                break;
                            }
                    }

                    switch (currentState)
                    {
                        case PrintStateID.Finished:
                            {
                                // Finished runs the job-end accounting, then either starts another
                                // separate copy through Connect, waits for the applicator, or
                                // discards the job.
                                currentlyPrinting.Reset();
                                GUIInterface.Instance.enablePauseButton(false, GUIInterface.PauseButtonState.Pause);
                                GUIInterface.Instance.enableStopButton(false);

                                PrintSteps.doJobEndTasks();
                                
                                if (CurrentJob.needToPrintAgain)
                                {
                                    FirePrintStateEvent(PrintEventID.WentConnect);
                                    break;
                                }
                                // in hybrid Mode must be test remanig printJobs in PrintQueue
                                // when this value is 0 (not print remanig printJobs), must be call WentDiscard event) !!!

                                bool noNextPrint = false;

                                // In hybrid applicator mode an empty queue means there is no next
                                // print, so the job waits for the applicator rather than being
                                // discarded.
                                if (ApplicatorOptions.isApplicatorEnabled && ApplicatorOptions.Instance.printMode == ApplicatorOptions.PrintMode.STOREandPRINThybrid)
                                {
                                    int jobsInQueue = 0;
                                    lock (PrintQueue.Instance.locker)
                                    {
                                        jobsInQueue = PrintQueue.Instance.jobQueue.Count;
                                    }
                                    if (jobsInQueue == 0)
                                    {
                                        noNextPrint = true;
                                    }
                                }
                                if (ApplicatorOptions.isApplicatorEnabled)
                                    ApplicatorController.Instance.stopAutoUpdateProcess();

                                // isApplicatorEnabled is combined with the continuous-mode
                                // test, the signalled-mode test and noNextPrint alike.
                                if (ApplicatorOptions.isApplicatorEnabled && (ApplicatorOptions.Instance.printMode == ApplicatorOptions.PrintMode.STOREandPRINTcont || ApplicatorOptions.Instance.printMode == ApplicatorOptions.PrintMode.STOREandPRINTsignaled || noNextPrint == true))
                                {
                                    FirePrintStateEvent(PrintEventID.WentWaiting_for_applicator);
                                }
                                else
                                {
                                    // Any other finished job is discarded, which leads back to
                                    // Waiting_for_job and the next queued job.
                                    FirePrintStateEvent(PrintEventID.WentDiscard);
                                }

                                break;
                            }
                        case PrintStateID.Error:
                            {
                                // Error pauses the time-to-finish countdown and offers restart and
                                // a Recover button.
                                jobTimer.Pause();
                                GUIInterface.Instance.enableRestartButton(true);
                                GUIInterface.Instance.enablePauseButton(true, GUIInterface.PauseButtonState.Recover);
                                break;
                            }
                        case PrintStateID.Recovering:
                            {
                                // Outside simulator mode, Recovering clears the engine side: queue
                                // reset, mech-error clear, service station to print, and resume.
                                // It then reopens the missed-end gate and resumes the countdown.
                                if (!ConfigFileHandler.inSimulatorMode)
                                {
                                    NSControllerOneThread.Instance.sendCommand("pp_tofbofqueue_reset", 2);
                                    NSControllerOneThread.Instance.GetPrintEngineController().ClearMechError();
                                    NSControllerOneThread.Instance.getPaperPath().ServiceStationGotoPrint();
                                    NSControllerOneThread.Instance.getJobControl().Resume();
                                }
                                canReactToMissedJobEnd = true;
                                
                               
                                
                                jobTimer.Resume();
                                GUIInterface.Instance.enablePauseButton(false, GUIInterface.PauseButtonState.Pause);
                                GUIInterface.Instance.enableRestartButton(false);
                                // Example: an error raised in Preparing (1) or Transfering (2)
                                // restarts the job, while one raised in Printing (4) stays in
                                // Recovering and waits for WentPrinting or a missed job end.
                                if (lastStateBeforeError < PrintStateID.Sent || lastStateBeforeError > PrintStateID.Paused)
                                {
                                    FirePrintStateEvent(PrintEventID.WentRestart);
                                }
                                break;
                            }
                        case PrintStateID.Restarting:
                            {
                                // Restarting marks the job as restarted, stops compensation and
                                // closes the socket before resending from Connect.
                                CurrentJob.isRestarted = true;
                                BackgroundProcessManager.Instance.SendOffsetCompensation(false);
                                PrintSteps.closeSocket();
                                if (ConfigFileHandler.inSimulatorMode)
                                {
                                    PrintSteps.doJobEndTasks();
                                    CurrentJob.wasEndJobTasksCalled = false;
                                    FirePrintStateEvent(PrintEventID.WentConnect);
                                }
                                else
                                {
                                    // A paused job is resumed and then cancelled on the engine.
                                    if (from == PrintStateID.Paused)
                                    {
                                        NSControllerOneThread.Instance.getJobControl().Resume();
                                        NSControllerOneThread.Instance.getJobControl().Cancel();
                                    }
                                    // For active states the engine page is cancelled, and
                                    // printingStopped is set for 600 ms and then reset. This wakes
                                    // the WaitAny in sendToEngineBackground and lets the sender
                                    // loops see the stop.
                                    if (from == PrintStateID.Sent || from == PrintStateID.Transfering || from == PrintStateID.Printing || from == PrintStateID.Error || from == PrintStateID.Recovering)
                                    {
                                        ApplicationLogger.Debug("Page cancelled!");
                                        NSControllerOneThread.Instance.getJobControl().Cancel();
                                        printingStopped.Set();
                                        Thread.Sleep(600);
                                        printingStopped.Reset();
                                    }
                                    // The queue reset and the mech-error clear run on every
                                    // restart, followed by a 500 ms pause.
                                    NSControllerOneThread.Instance.sendCommand("pp_tofbofqueue_reset", 2);
                                    NSControllerOneThread.Instance.GetPrintEngineController().ClearMechError();
                                    Thread.Sleep(500);
                                    // Job-end accounting runs for the interrupted states, then
                                    // wasEndJobTasksCalled is cleared so the restarted job can
                                    // account again at its real end.
                                    if (from == PrintStateID.Printing || from == PrintStateID.Transfering || from == PrintStateID.Error || from == PrintStateID.Paused || from == PrintStateID.Recovering)
                                    {
                                        PrintSteps.doJobEndTasks();
                                        CurrentJob.wasEndJobTasksCalled = false;
                                    }
                                    // Restarting always continues to Connect, which rebuilds the
                                    // timer and reconnects.
                                    FirePrintStateEvent(PrintEventID.WentConnect);
                                }
                                break;
                            }

                        case PrintStateID.Stopped:
                            {
                                break;
                            }
                    }
                }
                catch (Exception e)
                {
                    log.Debug("Error in PrintManagerSM Ex: ", e);
                }
            }
            #endregion
            #endregion
            #region Init
            #endregion
            #region GUI

            #endregion
        }

        #region printsteps
        /// <summary>
        /// Engine-side steps of a job: the TCP connection to port 9100, preparing the engine,
        /// streaming the job file on a background thread, and end-of-job accounting. The
        /// connection, stream and sender thread live in a single set of static fields, so a new
        /// transfer replaces the previous one.
        /// </summary>
        public static class PrintSteps
        {
            /// <summary>
            /// Replaced by connectingToEngine and set to null by closeSocket.
            /// </summary>
            private static TcpClient client;

            private static BufferedStream netStream;

            public static Thread bacgroundSenderThread;
            private static readonly ILog log = LogManager.GetLogger("Application");
            /// <summary>
            /// Cleared to make the sender loops stop at their next check; set again before each new
            /// sender thread starts.
            /// </summary>
            private static bool runBackgroundSender = true;

            /// <summary>
            /// Auto-reset: the sender sets it after the first page chunk or on failure, and
            /// sendToEngineBackground waits for it.
            /// </summary>
            public static AutoResetEvent firstCopySent = new AutoResetEvent(false);

            /// <summary>
            /// Flushes and closes the buffered stream, swallowing every exception, including the
            /// one from a null stream.
            /// </summary>
            public static void closeNetStreamToEngine()
            {
                try
                {
                    netStream.Flush();
                    netStream.Close();
                }
                catch (Exception) { }
            }

            public static void printingPaused()
            {
            }

            public static void printingCancelled()
            {
            }

            /// <summary>
            /// Connects to port 9100 at ConfigFileHandler.NS_IP_Address with 1-second attempts.
            /// After 360 failed attempts it fires engine and print errors and returns false; the
            /// loop also ends early when printingStopped is set. Each failure sleeps 500 ms, so the
            /// longest run is about 540 seconds.
            /// </summary>
            public static bool connectingToEngine()
            {
                log.Debug("=========================================== connecting to print engine from PrintManager...");
                client = null;

                netStream = null;

                bool connected = false;

                int retry = 360;
                connected = false;
                while ((!connected) && (!PrintManagerSM.printingStopped.WaitOne(0)))
                {
                    if (retry <= 0)
                    {
                        log.Debug("Still unable to connect to engine after a 100 tries....");
                        EngineStatus.StateMachine.FireEngineStateEvent(EngineStatus.EngineEventID.WentError, "Unable to connect to the engine");
                        PrintManagerSM.FirePrintStateEvent(PrintManagerSM.PrintEventID.WentError);
                        return false;
                    }
                    try
                    {
                        if ((client != null) && (client.Connected))
                        {
                            client.Close();
                        }

                        client = new TcpClient();
                        // BeginConnect is given a 1-second wait on its handle, and a timeout is
                        // turned into a SocketException so that it counts as a failed attempt.
                        IAsyncResult result = client.BeginConnect(ConfigFileHandler.NS_IP_Address, 9100, null, null);
                        var success = result.AsyncWaitHandle.WaitOne(1000, true);
                        if (!success)
                        {
                            throw new SocketException();
                        }
                        client.EndConnect(result);
                        log.Debug("Connected to print engine...");
                        netStream = new BufferedStream((client.GetStream()));
                        // A stream that cannot be written does not count as a failure, so the loop
                        // tries again without using up an attempt.
                        if (netStream.CanWrite)
                        {
                            log.Debug("Connected to print engine...");
                            connected = true;
                            // Reset once the connection is ready; doJobEndTasks sets it again
                            // after a successful job.
                            ApplicatorController.jobsCanBeSentToEngine.Reset();
                        }
                        else
                        {
                            ApplicationLogger.Debug("netStream to engine is null, reconnecting...");
                        }
                    }
                    catch (SocketException)
                    {
                        log.Error("Connection error to engine port 9100 at start of printing!");
                        retry--;
                        Thread.Sleep(500);
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error when connecting to engine port 9100 at start of printing! " + ex.ToString());
                        retry--;
                        Thread.Sleep(500);
                    }

                }
                return true;
            }

            /// <summary>
            /// Shuts down both directions of the socket, disposes and closes the client, then
            /// closes the stream, setting each field to null; any exception is logged.
            /// </summary>
            public static void closeSocket()
            {
                try
                {
                    if (client != null)
                    {
                        client.Client.Shutdown(SocketShutdown.Both);
                        client.Client.Dispose();
                        client.Close();
                        client = null;
                    }
                    if (netStream != null)
                    {
                        netStream.Close();
                        netStream.Dispose();
                        netStream = null;
                    }
                }
                catch (Exception ex)
                {
                    ApplicationLogger.Error("Error in closeSocket(),  ex:" + ex.ToString());
                }
            }

            /// <summary>
            /// Prepares the engine for the job: records an ink baseline, clears the R2R timeout,
            /// cuts paper left under the head in R2C mode, resends TOF and print speed, waits for
            /// CanStartPrint and sets the left media offset. Any exception fires WentError.
            /// </summary>
            public static void prepareToPrint(TimeToFinish jobTimer)
            {
                // This preparation baseline is separate from inkDropCountBeforeJob, which the
                // WentPrinting action records.
                CurrentJob.inkDropCountWhenPreparing = NSControllerOneThread.Instance.GetConsumables().GetTotalInkUnits();

                try
                {
                    int waitRounds = 0;

                    NSControllerOneThread.Instance.getConfigurationControl().setR2RTimeout(null);

                    // In R2C mode, paper under the head before a job is flagged through
                    // ErrorHappened and then cut; with ErrorFlag set, the cut uses R2RCut.
                    if (PaperManager.Roll2RollMode == false)
                    {
                        if (PaperManager.getCurrentPaperStatus() == PaperManager.PaperStatus.Under_head)
                        {
                            PaperManager.ErrorHappened();
                            PaperManager.FirePaperStateEvent(PaperManager.PaperEventID.WentCut);
                        }
                    }

                    // the first posibility, during fired job, the TOF Value can change
                    NSControllerOneThread.Instance.getConfigurationControl().setNvmTofAdjustment(PaperManager.TOFValue.ToString());

                    NSControllerOneThread.Instance.getConfigurationControl().sendPrintSpeedInfo();

                    // The countdown is paused while waiting for paper and engine, so this wait
                    // does not count against the estimate.
                    jobTimer.Pause();

                    // Polls every 100 ms for at most 1000 rounds, stopping early when
                    // CanStartPrint returns true or printingStopped is set; when the limit is
                    // reached, preparation continues anyway.
                    do
                    {
                        Thread.Sleep(100);
                        waitRounds++;
                        if (waitRounds > 1000)
                        {
                            log.Debug("Waiting for CanPrint signal in Preparing step for a minute, breaking loop");
                            break;
                        }
                    }
                    while (!PaperManager.CanStartPrint() && !PrintManagerSM.printingStopped.WaitOne(0));

                    jobTimer.Resume();

                    #region black mean
                    // Automatic mode takes the CIS edge: index 1 for Label media and index 0 for
                    // Continuous and Blackmark.
                    if (PaperManager.getMediaEdgeMode() == PaperManager.MediaEdgeDetectionModes.Automatic)
                    {
                        int mediaLeftOffset = 0;
                        switch (PaperManager.getOperationMode())
                        {
                            case (PaperManager.OpMode.Continuous):
                                {
                                    mediaLeftOffset = MainController.CIS_Sensor.GetEdgePos(0);
                                    break;
                                }
                            case (PaperManager.OpMode.Blackmark):
                                {
                                    mediaLeftOffset = MainController.CIS_Sensor.GetEdgePos(0);
                                    break;
                                }
                            case (PaperManager.OpMode.Label):
                                {
                                    mediaLeftOffset = MainController.CIS_Sensor.GetEdgePos(1);
                                    break;
                                }
                        }
                        // The edge position is integer-divided by 4, raised by 20, multiplied by
                        // 1000 and reduced by left_adjustment. Example: edge 402 with
                        // left_adjustment 3000 gives 100, then 120, then 120000, then 117000. A
                        // negative result is sent as 0.
                        mediaLeftOffset = mediaLeftOffset / 4 + 20;
                        mediaLeftOffset = mediaLeftOffset * 1000 - ConfigFileHandler.left_adjustment;
                        if (mediaLeftOffset >= 0)
                        {

                               log.Debug("Offset value at start of job: " + mediaLeftOffset);

                               NSControllerOneThread.Instance.getPaperPath().SetLeftOffset(mediaLeftOffset);

                        }
                        else
                        {
                               log.Debug("Offset value at start of job: " + 0);

                               NSControllerOneThread.Instance.getPaperPath().SetLeftOffset(0);
                        }


                    }
                    else if (PaperManager.getMediaEdgeMode() == PaperManager.MediaEdgeDetectionModes.Supervised)
                    {
                        // Supervised mode always uses edge 0 and adds MEDLinerDistance before
                        // clamping to 0.
                        int mediaLeftOffset = 0;
                        mediaLeftOffset = MainController.CIS_Sensor.GetEdgePos(0);
                        mediaLeftOffset = mediaLeftOffset / 4 + 20;
                        mediaLeftOffset = mediaLeftOffset * 1000 - ConfigFileHandler.left_adjustment;

                        // Example: an offset of -500 with MEDLinerDistance 2000 sends 1500; with a
                        // distance of 300 the sum is -200, so 0 is sent.
                        if ((mediaLeftOffset + PaperManager.MEDLinerDistance) >= 0)
                        {
                            log.Debug("Offset value at start of job: " + (mediaLeftOffset + PaperManager.MEDLinerDistance));
                            NSControllerOneThread.Instance.getPaperPath().SetLeftOffset(mediaLeftOffset + PaperManager.MEDLinerDistance);
                        }
                        else
                        {
                            log.Debug("Offset value at start of job: " + 0);
                            NSControllerOneThread.Instance.getPaperPath().SetLeftOffset(0);
                        }

                    }
                    else
                    {
                        // When detection is Off, MEDOffset is sent unchanged, with no clamp.
                        log.Debug("setting manual override left offset value before job starts: " + PaperManager.MEDOffset);
                        NSControllerOneThread.Instance.getPaperPath().SetLeftOffset(PaperManager.MEDOffset);

                    }
                    #endregion
                }
                catch (Exception e)
                {
                    log.Debug("Exception in prepareToPrint(), Ex: ", e);
                    PrintManagerSM.FirePrintStateEvent(PrintManagerSM.PrintEventID.WentError);
                }
            }

            /// <summary>
            /// Close the background job sender thread
            /// </summary>
            public static void closeBacgroundThread()
            {
                // Stops a live sender thread by clearing runBackgroundSender, interrupting the
                // thread and closing the socket; it does nothing when the thread is absent or has
                // finished.
                try
                {
                    log.Info("closebackground Sender Threds called");
                    if (bacgroundSenderThread != null && bacgroundSenderThread.IsAlive)
                    {
                        log.Info("closing background sender thread");
                        runBackgroundSender = false;
                        bacgroundSenderThread.Interrupt();
                        closeSocket();
                    }
                }
                catch (Exception e)
                {
                    log.Error("Error when closing background sender thread: ex: " + e.ToString());
                }
            }

            /// <summary>
            /// Take the bacground sender thread, close it and open a new one with the sendToEngine job
            /// </summary>
            public static void sendToEngineBackground()
            {
                // Consumes any stale first-copy signal, so the wait below only reacts to this
                // transfer.
                firstCopySent.WaitOne(0);

                // A sender still alive from an earlier transfer is aborted; sendToEngine catches
                // the ThreadAbortException and closes its file and socket.
                if (bacgroundSenderThread != null && bacgroundSenderThread.IsAlive)
                {
                    runBackgroundSender = false;
                    bacgroundSenderThread.Abort();
                }

                bacgroundSenderThread = new Thread(() => sendToEngine());

                bacgroundSenderThread.Name = "Bacground job sender thread";
                bacgroundSenderThread.IsBackground = true;
                runBackgroundSender = true;
                // Set before the thread starts; the sender resets it after sending the whole file.
                PrintManagerSM.transferingInBackground.Set();
                bacgroundSenderThread.Start();
                log.Info("Background Sender Thread Started....");
                // Runs inside the Transfering action, so the job state machine's worker stays here
                // until the first page chunk is written, the sender fails, or printing is stopped.
                // There is no timeout.
                WaitHandle.WaitAny(new WaitHandle[] { firstCopySent, PrintManagerSM.printingStopped });

            }

            /// <summary>
            /// Service method for sendToEngineBackground()
            /// </summary>
            public static async void sendToEngine()
            {
                // Streams the job file to the engine: the header before the first page once, the
                // page block once per same-job copy, then the trailer. Runs on the sender thread
                // up to its final await, and ends by firing WentSent, WentConnect for a retry, or
                // WentError.
                long total = 0;
                long fileSize = 0;
                long bytesRead = 0;
                PrintJob job = CurrentJob.printJob;
                log.Info("Bacground Sender Thread running..");
                FileStream file1 = null;
                bool retried = false;
                try
                {
                    // Separate copies are counted here. Example with 3 separate copies: the first
                    // send finds 0 printed and sets needToPrintAgain (count 1); the second finds 1
                    // (count 2); the third finds 2, which equals 3 - 1, and clears it. Finished
                    // reconnects only while needToPrintAgain is true.
                    if (job.GetCopiesSeparateJob() > 1 && CurrentJob.separateCopiesPrinted != job.GetCopiesSeparateJob() - 1)
                    {
                        CurrentJob.needToPrintAgain = true;
                        CurrentJob.separateCopiesPrinted++;
                    }
                    else
                    {
                        CurrentJob.needToPrintAgain = false;
                    }

                    // From the second separate copy on, the count is above 1, and a new copy is
                    // started here.
                    if (CurrentJob.separateCopiesPrinted > 1)
                    {
                        CurrentJob.StartOfSeparateCopy();
                    }
                    string inputFile = job.GetFile();
                    log.Debug("Opening file: " + inputFile);
                    file1 = new FileStream(inputFile, FileMode.Open, FileAccess.Read);

                    log.Debug("File opened: " + inputFile);

                    // Expected byte count: header + copies × page block + trailer. Example: first
                    // page at 1000, last page ending at 5000, 3 copies and a file length of 6000
                    // give 1000 + 3 × 4000 + 1000 = 14000.
                    fileSize = job.firstPageStartPos + job.GetCopiesSameJob() * (job.lastPageEndPos - job.firstPageStartPos) + (file1.Length - job.lastPageEndPos);
                    log.Debug("File length: " + fileSize);
                    log.Debug("First page starts: " + job.firstPageStartPos);
                    log.Debug("Last page ends: " + job.lastPageEndPos);
                    // 32 KiB chunks; each chunk is written and flushed before the next read.
                    int buffersize = 32768;
                    byte[] data = new byte[buffersize];

                    GUIInterface.Instance.sumKB = fileSize / 1024;

                    total = 0;
                    try
                    {

                        // Sends the header until total reaches firstPageStartPos, stopping early
                        // on cancel or when the sender is told to stop.
                        while (((bytesRead = file1.Read(data, 0, buffersize)) != 0) && (total < job.firstPageStartPos && runBackgroundSender))
                        {
                            //After each iteration, check if the job needs to be stopped
                            if (job.IsCancelled())
                            {
                                break;
                            }
                            if (total + bytesRead > job.firstPageStartPos)
                            {
                                bytesRead = job.firstPageStartPos % buffersize;
                            }
                            netStream.Write(data, 0, (int)bytesRead);
                            netStream.Flush();
                            total += bytesRead;
                            log.Debug(bytesRead + "bytes copied, " + fileSize + " total");
                        }

                        // send all the identical files till the last one
                        long tfer = 0;
                        // Each same-job copy seeks back to the first page and sends the page block
                        // again, stopping when printingStopped is set.
                        for (int i = 0; i < job.GetCopiesSameJob() && !PrintManagerSM.printingStopped.WaitOne(0) && runBackgroundSender; i++)
                        {
                            file1.Seek(job.firstPageStartPos, SeekOrigin.Begin);
                            tfer = 0;
                            while (((bytesRead = file1.Read(data, 0, buffersize)) != 0) && tfer < job.lastPageEndPos - job.firstPageStartPos)
                            {
                                if (PrintManagerSM.printingStopped.WaitOne(0))
                                {
                                    log.Debug("job stopped");
                                    break;
                                }
                                if (tfer + bytesRead > job.lastPageEndPos - job.firstPageStartPos)
                                {
                                    bytesRead = (job.lastPageEndPos - job.firstPageStartPos) % buffersize;
                                }
                                netStream.Write(data, 0, (int)bytesRead);
                                netStream.Flush();
                                tfer += bytesRead;
                                // Set after each page chunk; the first one releases the print
                                // worker blocked in sendToEngineBackground.
                                PrintSteps.firstCopySent.Set();
                                
                                // Progress is reported in KiB as header plus the page bytes sent
                                // so far.
                                GUIInterface.Instance.sentKB = (total + tfer) / 1024;
                             
                            }
                            total = total + tfer;
                        }
                        // After a stop only a flush is done, and the trailer is not sent.
                        if (PrintManagerSM.printingStopped.WaitOne(0))
                        {
                            netStream.Flush();
                        }
                        else
                        {
                            file1.Seek(job.lastPageEndPos, SeekOrigin.Begin);
                            log.Debug("Seeking to end: " + job.lastPageEndPos);

                            // send the rest of the file
                            long rest = 0;
                            // The trailer runs from lastPageEndPos to the end of the file.
                            while ((bytesRead = file1.Read(data, 0, buffersize)) != 0 && runBackgroundSender)
                            {
                                if (job.IsCancelled())
                                {
                                    break; //stop transferring the file
                                }
                                if (rest + bytesRead > file1.Length - job.lastPageEndPos)
                                {
                                    bytesRead = (file1.Length - job.lastPageEndPos) % buffersize;
                                }
                                netStream.Write(data, 0, (int)bytesRead);
                                netStream.Flush();
                                rest += bytesRead;
                                GUIInterface.Instance.sentKB = (total + rest) / 1024;


                            }
                            total += rest;
                        }

                        log.Debug(" job sent to print engine : DONE " + total + " / " + fileSize);

                        file1.Close();
                        // The socket is closed after a full send, so every transfer needs a fresh
                        // connectingToEngine.
                        closeSocket();

                        log.Debug("................................\n...... Connection to print engine CLOSED...");

                        PrintManagerSM.transferingInBackground.Reset();
                        // From Transfering this moves the job to Sent.
                        PrintManagerSM.FirePrintStateEvent(PrintManagerSM.PrintEventID.WentSent);
                    }
                    catch (ThreadAbortException)
                    {
                        if (file1 != null)
                        {
                            file1.Close();
                        }
                        closeSocket();
                    }
                    catch (System.IO.IOException ex)
                    {
                        // Data could not be sent to print engine
                        PrintSteps.firstCopySent.Set();
                        // A write failure releases the waiting worker. An incomplete transfer
                        // cancels and clears the engine page, then reconnects through WentConnect,
                        // up to 10 retries, before failing with WentError and a message box.
                        if (total != fileSize)
                        {
                            log.Error("Print queue file send error, retrying" + ex.ToString());
                            NSControllerOneThread.Instance.sendCommand("mech_cancel");
                            NSControllerOneThread.Instance.sendCommand("mech_clear_error");
                            if (CurrentJob.retry < 10)
                            {
                                CurrentJob.retry++;
                                PrintManagerSM.FirePrintStateEvent(PrintManagerSM.PrintEventID.WentConnect);
                            }
                            else
                            {
                                PrintManagerSM.FirePrintStateEvent(PrintManagerSM.PrintEventID.WentError);
                                retried = true;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error("ERROR during job transfer to engine. " + ex.ToString());
                        PrintSteps.firstCopySent.Set();
                        PrintManagerSM.FirePrintStateEvent(PrintManagerSM.PrintEventID.WentError);
                    }
                }
                catch (ThreadInterruptedException)
                {
                    // Reached when closeBacgroundThread interrupts the thread; the file and the
                    // socket are closed.
                    if (file1 != null)
                    {
                        file1.Close();
                    }
                    closeSocket();
                    log.Info("Background Job sender thread succesfully stopped!");
                }
                catch (Exception ex)
                {
                    log.Error("Error in sendToEngine() ex: ", ex);
                    PrintSteps.firstCopySent.Set();
                }
                // The message box is awaited only after the retries have run out; because the
                // method is async void, the code after this await may run on another thread.
                if (retried)
                {
                    await MetroMessageBox.Show(Window1.instance, Liberty.Properties.LocalStrings.Sending_the_PrintJob_to_engine_is, "", MessageBoxButton.OK);
                }
                log.Info("BackgroundSender Thread finished");
            }
            private static void bgworker_DoWork(ref PrintJob job, ref System.IO.FileStream file1, ref System.IO.BufferedStream netStream, ref byte[] data, ref long total, int buffersize)
            {
                long bytesRead = 0;

                long tfer;
                for (int i = 0; i < job.GetCopiesSameJob() && !PrintManagerSM.printingStopped.WaitOne(0); i++)
                {
                    if (i > 0)
                    {
                        GUIInterface.Instance.enablePauseButton(true, GUIInterface.PauseButtonState.Pause);
                    }
                    file1.Seek(job.firstPageStartPos, SeekOrigin.Begin);
                    tfer = 0;
                    while (((bytesRead = file1.Read(data, 0, buffersize)) != 0) && tfer < job.lastPageEndPos - job.firstPageStartPos)
                    {
                        if (job.IsCancelled())
                        {
                            log.Debug("job cancelled");
                            break;
                        }
                        if (tfer + bytesRead > job.lastPageEndPos - job.firstPageStartPos)
                        {
                            bytesRead = (job.lastPageEndPos - job.firstPageStartPos) % buffersize;
                        }
                        netStream.Write(data, 0, (int)bytesRead);
                        netStream.Flush();
                        tfer += bytesRead;
                        GUIInterface.Instance.sentKB = (total + tfer) / 1024;

                    }
                    total = total + tfer;
                }

                // send the rest of the file
                file1.Seek(job.lastPageEndPos, SeekOrigin.Begin);
                log.Debug("Seeking to end: " + job.lastPageEndPos);
                long rest = 0;
                while ((bytesRead = file1.Read(data, 0, buffersize)) != 0)
                {
                    if (job.IsCancelled())
                    {
                        break;
                    }
                    if (rest + bytesRead > file1.Length - job.lastPageEndPos)
                    {
                        bytesRead = (file1.Length - job.lastPageEndPos) % buffersize;
                    }
                    netStream.Write(data, 0, (int)bytesRead);
                    netStream.Flush();
                    rest += bytesRead;
                    GUIInterface.Instance.sentKB = (total + rest) / 1024;


                }
                total = total + rest;
                file1.Close();

                netStream.Close();
                log.Debug("................................\n...... Connection to print engine CLOSED...");
            }
            /// <summary>
            /// When print job is finished (either statistics/stopped), this method should be called to clean up
            /// </summary>
            public static void doJobEndTasks()
            {
                // Job-end accounting, run once per job unless a restart clears
                // wasEndJobTasksCalled, and skipped in simulator mode. A cancelled, fully printed
                // or restarted job has its ink usage logged and returns the engine to Ready; any
                // other ending is reported as an engine error.
                log.Info("doJobEndTasks() called");
                if (CurrentJob.wasEndJobTasksCalled || ConfigFileHandler.inSimulatorMode)
                {
                    //prevent from calling this method twice (especially counting total job number)
                    return;
                }
                // Ink status is read first and passed to the statistics save on success.
                long[,] inkStatus = NSControllerOneThread.Instance.GetConsumables().GetInkStatus();

                //THIS SOLVES PROBLEM WITH PAUSED AND CONTINUED JOB ...
                if (CurrentJob.printJob != null && CurrentJob.printJob.stitchedJob && CurrentJob.lastPrintedLabelIndex <= 1 && "online".Equals(NSControllerOneThread.Instance.GetPrintEngineController().GetEngineStatus().Trim().ToLower()))
                    CurrentJob.lastPrintedLabelIndex = CurrentJob.notSavedLabelCount = CurrentJob.jobLength;

                if ((CurrentJob.printJob != null && (CurrentJob.printJob.IsCancelled() || CurrentJob.lastPrintedLabelIndex == CurrentJob.jobLength)) || CurrentJob.isRestarted)
                {
                    long inkDropCountUsedPerJob = 0;
                    long inkDropCountPerLabel = 0;
                    long inkDropCountAfterJob = 0;
                    int retry = 20;
                    // Polls the ink counter up to 20 times, with no pause between reads, until it
                    // reads a positive value.
                    do
                    {
                        inkDropCountAfterJob = NSControllerOneThread.Instance.GetConsumables().GetTotalInkUnits();
                        retry--;
                    } while (inkDropCountAfterJob <= 0 && retry > 0);
                    if (retry == 0)
                    {
                        ApplicationLogger.Error("Error while trying to query ink usage for job end!");
                    }
                    CurrentJob.inkDropCountAfterJob = inkDropCountAfterJob;
                    // Ink used per job is the counter difference since the WentPrinting baseline,
                    // and per label it is divided by lastPrintedLabelIndex. Example: 1,000,000
                    // before and 1,120,000 after with 40 labels give 120,000 per job and 3,000 per
                    // label.
                    inkDropCountUsedPerJob = inkDropCountAfterJob - CurrentJob.inkDropCountBeforeJob;
                    if (CurrentJob.jobLength != 0 && CurrentJob.lastPrintedLabelIndex > 0 && inkDropCountAfterJob > 0)
                    {
                        inkDropCountPerLabel = inkDropCountUsedPerJob / CurrentJob.lastPrintedLabelIndex;
                    }
                    else
                    {
                        inkDropCountPerLabel = 0;
                    }

                    // Patch for issue with ink counter power off when job RESTART in RESTARTING state
                    // some of printheads is untracked = drops used not saved correctly (something like 0,6ml usage)...
                    if (inkDropCountUsedPerJob > 4000000 /*(4000000 )= ~ 978 drops/head in job (3.97ml)*/)
                    {
                        inkDropCountPerLabel = 0;
                        ApplicationLogger.Error("Ink usage of job reverted to zero, as it's calulated ink usage was over the limit, usage[ml]: " + (inkDropCountPerLabel / 1000000).ToString());
                    }

                    // On success the job data and statistics are saved, the engine moves to Ready,
                    // and applicator jobs may be sent again.
                    SQLiteLogHandler.saveCurrentJobData();
                    EngineStatus.StateMachine.FireEngineStateEvent(EngineStatus.EngineEventID.WentReady);
                    ApplicatorController.jobsCanBeSentToEngine.Set();
                    Window1.instance.saveStatisticalDataToDBCore(inkStatus);
                    SQLiteLogHandler.FlushDBQ();
                    log.Info("Printer State: READY");
                    log.Info("JOB END: Ink usage [job]/[label]: " + inkDropCountUsedPerJob + "/" + inkDropCountPerLabel);
                }
                else
                {
                    string ErrorReason;

                    // With paper still detected the reason is "Unknown error", and with no paper
                    // it is "Out of paper"; either one becomes the additionalInfo of the engine's
                    // WentError.
                    if ((PaperManager.getCurrentPaperStatus() != PaperManager.PaperStatus.Not_present))
                    {
                        ErrorReason = "Unknown error";
                    }
                    else
                    {
                        ErrorReason = "Out of paper";
                    }
                    EngineStatus.StateMachine.FireEngineStateEvent(EngineStatus.EngineEventID.WentError, ErrorReason);
                    log.Warn("Job end paper check sent-> Printer State: ERROR");
                }
                // Marked done in both branches, so a second call for the same job returns at once.
                CurrentJob.wasEndJobTasksCalled = true;
            }

            private static void jobEndPaperCheck()
            {
                if (!ApplicatorOptions.isApplicatorEnabled && !NSControllerOneThread.Instance.getPaperPath().IsPaperPresent() && NSControllerOneThread.Instance.getPaperPath().CheckExitSensor())
                {
                    NSControllerOneThread.Instance.getPaperPath().UnfeedPaper();
                }
            }
        }
        #endregion
        #endregion
    }
}
