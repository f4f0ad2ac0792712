using System;
using System.Threading;
using Liberty.CyvoFen;
using System.ComponentModel;
using MahApps.Metro.Controls.Dialogs;
using System.IO;
using Liberty.Properties;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using log4net;
namespace Liberty {
    /// <summary>
    /// Class that receives commands through network and interprets and launches them to the engine
    /// or state machine
    /// Also lauches the printing of live jobs
    /// </summary>
    class ApplicatorController
    {
        private delegate void Connection(Dictionary<string, string> configParameters);

        //used in dirtyUpdate
        private volatile static bool enableDirtyupdate = false;
        /// <summary>
        /// The same worker is reused across start/stop cycles of the heartbeat.
        /// </summary>
        private BackgroundWorker dirtyUpdateWorker = new BackgroundWorker();

        // logger
        private static readonly ILog log = LogManager.GetLogger("Application");

        //Singleton
        private volatile static ApplicatorController instance = null;

        // Synchronization objects for job printing
        private static object applLockingObj = new Object();
        private static object applStartPrintingLockingObj = new Object();
        /// <summary>
        /// Auto-reset: each Set releases one WaitAny and then clears itself. WaitOne(0) is used
        /// below to clear a leftover signal without blocking.
        /// </summary>
        public static AutoResetEvent applicatorStartFlag = new AutoResetEvent(false);      // if cont: signaled, 
                                                                                    //      if signaled: start printing one job
        public static AutoResetEvent waitingOnApplicatorSignal = new AutoResetEvent(false);//signaled when the machine is ready to print a label , if signaled waits for 
        /// <summary>
        /// Only waited on in the STOREandPRINTcont loop. A wake through it just re-runs the print
        /// check.
        /// </summary>
        public static AutoResetEvent jobsCanBeSentToEngine = new AutoResetEvent(false);
        /// <summary>
        /// Used as a flag read with WaitOne(0). START sets it; STOP and CANCEL reset it.
        /// </summary>
        public static ManualResetEvent isPrintingStarted = new ManualResetEvent(false);    // if stopped: nonsignaled,  
                                                                                           //      if startet: signaled
        public static ManualResetEvent isPrintingCancelled = new ManualResetEvent(false);  // two different object, to make sure that 
        /// <summary>
        /// Nothing in this class sets or resets it. While it is signaled, the cont and signaled
        /// print loops end, so the newer job takes over.
        /// </summary>
        public static ManualResetEvent newJobRecieved = new ManualResetEvent(false);       // in STORE and SIGNALED mode the started print can be paused or stopped
                                                                                                                 
        // Bool so send a label_removed event only once.
        private bool hasLabelRemovedReceived;                                   
        private static bool listen;                                             

        // Lock to make sure the applicator commuincation is not checked if the 
        // network engine initialization havent yet finished
        private bool isEngineReady;

        //Private constructor, this class is a singleton
        private ApplicatorController()
        {         
            // When the applicator is disabled, no listener is started and no engineReady handler
            // is attached.
            if(ApplicatorOptions.isApplicatorEnabled)
            {
                Dictionary<string, string> dataDict = new Dictionary<string, string>();
                MainController.EngineStatus.engineReady += engineReady;

                pickConnection().StartListener(dataDict);

                // isEngineReady stays false here, so a later engineReady(true) still reports READY
                // again.
                if (MainController.EngineStatus.StateMachine.SMEngineStateInfo.currentState == MainController.EngineStatus.EngineStateID.Standby)
                {
                    // Every READY/NOT_READY word is preceded by a CR LF.
                    pickConnection().sendData("\r\n");
                    pickConnection().sendData("READY");
                }
            }
        }

        /// <summary>
        /// If the print state machine is blocked waiting for the applicator, it is released before
        /// the listener closes.
        /// </summary>
        public void DisposeApplicatorController()
        {
            if (MainController.PrintManagerSM.getCurrentState() == MainController.PrintManagerSM.PrintStateID.Waiting_for_applicator)
            {
                if (ApplicatorOptions.Instance.printMode == ApplicatorOptions.PrintMode.STOREandPRINTcont)
                {
                    MainController.PrintManagerSM.FirePrintStateEvent(MainController.PrintManagerSM.PrintEventID.WentStopped, null);
                }
                // In other modes, if the user confirms, started and the start flag are set so the
                // waiting job prints without the applicator. On a refusal, or in cont mode, the
                // job is cancelled and stopped.
                if (ApplicatorOptions.Instance.printMode != ApplicatorOptions.PrintMode.STOREandPRINTcont && GUIInterface.Instance.disablingApplicatorQuestion())
                {
                    isPrintingStarted.Set();
                    applicatorStartFlag.Set();
                } 
                else
                {
                    ApplicatorController.isPrintingCancelled.Set();
                    MainController.PrintManagerSM.FirePrintStateEvent(MainController.PrintManagerSM.PrintEventID.WentStopped, null);
                }
            }

            // close opened serial port or stop opened socket
            pickConnection().StopListener();

            // Set singleton to null (to clear the so set config parameters)
            instance = null;

            // Reset Maintenance Enabled state cause it was disabled on applicator start
            Liberty.CyvoFen.NSControllerOneThread.Instance.sendCommand("maint_enabled 1", 4);
        }
        /// <summary>
        /// Created lazily. After DisposeApplicatorController clears it, the next access builds a
        /// new instance and starts the listener again.
        /// </summary>
        public static ApplicatorController Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new ApplicatorController();
                }
                return instance;
            }
        }
        /// <summary>
        /// Called on every send, so the protocol option is read each time. USB and unknown values
        /// fall back to the serial listener.
        /// </summary>
        public ListenerClass pickConnection()
        {
            switch (ApplicatorOptions.Instance.comProtocol)
            {
                case ApplicatorOptions.CommProto.USB:
                    MetroMessageBox.ShowSync(Window1.instance, LocalStrings.USB_command_protocol_not_yet, "", MessageBoxButton.OK, -1);
                    return serialListener.Instance;
                case ApplicatorOptions.CommProto.SERIAL:
                    return serialListener.Instance;
                case ApplicatorOptions.CommProto.NETWORK:
                    return networkListener.Instance;
                default:
                    log.Debug("Wrong parameter provided to applicator control protocol, defaulting to serial!!");
                    return serialListener.Instance;
            }
        }

        #region dirtyUpdate
        public void stopAutoUpdateProcess()
        {
            try
            {
                if (dirtyUpdateWorker != null)
                {
                    try
                    {
                        enableDirtyupdate = false;
                        // Clearing the flag is what ends the DoWork loop, at its next check after
                        // a sleep of up to 3000 ms. CancelAsync only sets CancellationPending,
                        // which the loop does not read.
                        System.Threading.Thread.Sleep(80);
                        dirtyUpdateWorker.CancelAsync();
                    }
                    catch (Exception) { /* Not yet started */ }
                }
            }
            catch (Exception ex)
            {
                log.Error("Error in startAutoUpdateProcess, Ex:", ex);
            }
        }

        public void startAutoUpdateProcess()
        {
            try
            {
                //Make sure to kill it, if it exists
                stopAutoUpdateProcess();

                enableDirtyupdate = true; //enable work
                dirtyUpdateWorker.WorkerSupportsCancellation = true;

                dirtyUpdateWorker.DoWork += (object sender, DoWorkEventArgs e) =>
                {
                    while (enableDirtyupdate)
                    {
                        sendUpdate();
                        // Heartbeat: READY or NOT_READY every 3000 ms while enabled.
                        System.Threading.Thread.Sleep(3000);
                    }
                };

                // If the previous run is still inside its sleep, RunWorkerAsync throws
                // InvalidOperationException, and the catch logs it.
                dirtyUpdateWorker.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                log.Error("Error in startAutoUpdateProcess, Ex:", ex);
            }
        }

        public void sendUpdate()
        {
            if (isEngineReady)
            {
                pickConnection().sendData("\r\n");
                pickConnection().sendData("READY");
            }
            else
            {
                pickConnection().sendData("\r\n");
                pickConnection().sendData("NOT_READY");
            }
        }
        #endregion



        // Sets the applicator function enabled when
        // Connection to printer is established.
        private void engineReady(bool online)
        {
            // Sends only on a change, so repeated events with the same value send nothing.
            if (isEngineReady != online)
            {
                isEngineReady = online;
                if (online)
                {
                    pickConnection().sendData("\r\n");
                    pickConnection().sendData("READY");
                }
                else
                {
                    pickConnection().sendData("\r\n");
                    pickConnection().sendData("NOT_READY");
                }
            }
        }

        /// <summary>
        /// Blocks the calling thread until the applicator starts or cancels, depending on mode.
        /// WentDiscard is always fired at the end, and queued, hybrid and fifo modes go straight
        /// there.
        /// </summary>
        public static void controlledPrint(PrintJob job)
        {
            if (ApplicatorOptions.Instance.printMode == ApplicatorOptions.PrintMode.PRINTonRECIEVE)
            {
                waitingOnApplicatorSignal.Set();
                WaitHandle.WaitAny(new WaitHandle[] { applicatorStartFlag,
                                                      ApplicatorController.isPrintingCancelled });
                if (isPrintingStarted.WaitOne(0) && !isPrintingCancelled.WaitOne(0))
                {
                    MainController.PrintManagerSM.FirePrintStateEvent(MainController.PrintManagerSM.PrintEventID.WentConnect, null);
                }
                // Clears the ready signal if nothing consumed it, so it does not leak into the
                // next job.
                waitingOnApplicatorSignal.WaitOne(0);

            }
            // Waits until START or CANCEL, then reprints the same job on each wake while started.
            // The loop ends on cancel or a new job.
            if (ApplicatorOptions.Instance.printMode == ApplicatorOptions.PrintMode.STOREandPRINTcont)
            {
                // first condition is a delay (job is about to be print but not yet started)
                while (!isPrintingStarted.WaitOne(0) && !isPrintingCancelled.WaitOne(0))
                {
                    WaitHandle.WaitAny(new WaitHandle[] { applicatorStartFlag,
                                                      ApplicatorController.isPrintingCancelled });
                }


                applicatorStartFlag.Set(); // because it gets reset after leaving the while loop

                // within the printprocess one job can be printed here and afterwards a new job supersedes
                // the old job if it got recieved via tcp
                do
                {
                    // Any of the four events wakes the loop; the condition below decides whether
                    // to print.
                    WaitHandle.WaitAny(new WaitHandle[] { newJobRecieved,
                                                          jobsCanBeSentToEngine,
                                                          applicatorStartFlag,
                                                          isPrintingCancelled });
                    // supercharged, prints a job only once
                    if (isPrintingStarted.WaitOne(0) && !newJobRecieved.WaitOne(0) && ! isPrintingCancelled.WaitOne(0))
                    {
                        // Set flge, after returning from this method, 
                        // the file will stay on the filesystem
                        CurrentJob.inApplicatorUse = true;

                        // Printing runs in the state machine; this thread waits on
                        // printingFinished so only one label is in progress at a time.
                        MainController.PrintManagerSM.FirePrintStateEvent(MainController.PrintManagerSM.PrintEventID.WentConnect, null);
                        // BLOCK: wait for the printing to have finished
                        MainController.PrintManagerSM.printingFinished.WaitOne();
                    }

                } while (!isPrintingCancelled.WaitOne(0) && !newJobRecieved.WaitOne(0));
                // Clears a leftover start signal, and resets cancel so the next job is not aborted
                // at once. newJobRecieved is left as is.
                applicatorStartFlag.WaitOne(0); // reset
                isPrintingCancelled.Reset();
            }
            // The loop continues while started with no new job. CANCEL also resets
            // isPrintingStarted, so a cancel ends the loop too.
            if (ApplicatorOptions.Instance.printMode == ApplicatorOptions.PrintMode.STOREandPRINTsignaled)
            {
                // within the printprocess one job can be printed here and afterwards a new job supersedes
                // the old job if it got recieved via tcp
                do
                {
                    // Signal that the applicator process is ready for printing
                    waitingOnApplicatorSignal.Set();

                    WaitHandle.WaitAny(new WaitHandle[] { applicatorStartFlag,
                                                          isPrintingCancelled,
                                                          newJobRecieved});
                    // supercharged, prints a job only once
                    if (isPrintingStarted.WaitOne(0) && !newJobRecieved.WaitOne(0) && ! isPrintingCancelled.WaitOne(0))
                    {
                        // Set flge, after returning from this method, 
                        // the file will stay on the filesystem
                        CurrentJob.inApplicatorUse = true;

                        MainController.PrintManagerSM.FirePrintStateEvent(MainController.PrintManagerSM.PrintEventID.WentConnect, null);
                        // BLOCK: wait for the printing to have finished
                        MainController.PrintManagerSM.printingFinished.WaitOne();
                    }

                } while (isPrintingStarted.WaitOne(0) && !newJobRecieved.WaitOne(0)); 
            }

            // The file is deleted only if the applicator printed it and it is not a stored label.
            // Delete errors are logged at debug level and swallowed.
            if (CurrentJob.inApplicatorUse)
            {
                try
                {
                    if (!job.IsStoredLabel())
                    {
                        File.Delete(job.GetFile());
                    }
                }
                catch (Exception ex)
                {
                    log.Debug("Error while trying to delete prn file left by the Applicator", ex);
                }
                CurrentJob.inApplicatorUse = false;
            }
            

            MainController.PrintManagerSM.FirePrintStateEvent(MainController.PrintManagerSM.PrintEventID.WentDiscard, null);
        }
        /// <summary>
        /// Decides for one job whether the print state machine prints it (WentConnect) or drops it
        /// (WentDiscard). Some paths return without firing either.
        /// </summary>
        public static void StateMachineApplicatorPrint()
        {
            if (ApplicatorOptions.Instance.printMode == ApplicatorOptions.PrintMode.PRINTonRECIEVE)
            {
                waitingOnApplicatorSignal.Set();
                // Drops a start signal from an earlier START; while printing is still started
                // the job does not wait for another one.
                applicatorStartFlag.WaitOne(0); // reset start flag to the start

                // BLOCK: wait for start or cancel command
                if (!isPrintingStarted.WaitOne(0))
                    WaitHandle.WaitAny(new WaitHandle[] { applicatorStartFlag,
                                                          ApplicatorController.isPrintingCancelled });
                if (isPrintingStarted.WaitOne(0) && !isPrintingCancelled.WaitOne(0))
                {
                    MainController.PrintManagerSM.FirePrintStateEvent(MainController.PrintManagerSM.PrintEventID.WentConnect, null);
                }
                else
                {
                    // should only happen after stooping/cancelling the printer with applisator command
                    isPrintingCancelled.Reset();
                    MainController.PrintManagerSM.FirePrintStateEvent(MainController.PrintManagerSM.PrintEventID.WentDiscard, null);
                }
                waitingOnApplicatorSignal.WaitOne(0);
            }
           
            if (ApplicatorOptions.Instance.printMode == ApplicatorOptions.PrintMode.STOREandPRINTcont)
            {
                // A new job arriving after the last print finished makes this one be discarded
                // without waiting.
                if (MainController.PrintManagerSM.PrintStateInfo.getLastState() == MainController.PrintManagerSM.PrintStateID.Finished &&
                    newJobRecieved.WaitOne(0))  
                {
                    MainController.PrintManagerSM.FirePrintStateEvent(MainController.PrintManagerSM.PrintEventID.WentDiscard, null);
                    return;
                }
                else
                {
                    // first condition is the loop (wait or skip)
                    while ((!isPrintingStarted.WaitOne(0) ) && (!isPrintingCancelled.WaitOne(0)))
                    {
                        
                        WaitHandle.WaitAny(new WaitHandle[] { applicatorStartFlag,
                                                      ApplicatorController.isPrintingCancelled });
                    }
                }
                // No event is fired on this path, because the CANCEL command already fired
                // WentStopped.
                if (isPrintingCancelled.WaitOne(0))
                {
                    isPrintingCancelled.Reset();
                    return;
                }
                if (isPrintingStarted.WaitOne(0))
                {
                    MainController.PrintManagerSM.FirePrintStateEvent(MainController.PrintManagerSM.PrintEventID.WentConnect, null);
                    return;
                }
            }
            if (ApplicatorOptions.Instance.printMode == ApplicatorOptions.PrintMode.STOREandPRINTqueued)
            {
                // If already started, the job prints at once without consuming a start signal. If
                // the wait ends by cancel, neither event is fired.
                if (!isPrintingStarted.WaitOne(0))
                {
                    // first condition is the loop (wait or skip)
                    while (!isPrintingStarted.WaitOne(0) && !isPrintingCancelled.WaitOne(0))
                    {
                        WaitHandle.WaitAny(new WaitHandle[] { applicatorStartFlag,
                                                              ApplicatorController.isPrintingCancelled });

                    }
                }
                if (isPrintingStarted.WaitOne(0))
                {
                    MainController.PrintManagerSM.FirePrintStateEvent(MainController.PrintManagerSM.PrintEventID.WentConnect, null);
                }
            }

            if (ApplicatorOptions.Instance.printMode == ApplicatorOptions.PrintMode.STOREandPRINThybrid)
            {
                if (!isPrintingStarted.WaitOne(0))
                {
                    // first condition is the loop (wait or skip)
                    while (!isPrintingStarted.WaitOne(0) && !isPrintingCancelled.WaitOne(0))
                    {
                        
                        WaitHandle.WaitAny(new WaitHandle[] { applicatorStartFlag,
                                                              ApplicatorController.isPrintingCancelled });
                    }
                }
                if (isPrintingStarted.WaitOne(0))
                {
                    MainController.PrintManagerSM.FirePrintStateEvent(MainController.PrintManagerSM.PrintEventID.WentConnect, null);
                }

            }

            if (ApplicatorOptions.Instance.printMode == ApplicatorOptions.PrintMode.STOREandPRINTsignaled)
            {
                // Signal that the applicator process is ready for printing
                waitingOnApplicatorSignal.Set();

                // loop is missing because of the jobNext signal
                WaitHandle.WaitAny(new WaitHandle[] { applicatorStartFlag,
                                                      isPrintingCancelled,
                                                      newJobRecieved});
                if (isPrintingStarted.WaitOne(0) && !newJobRecieved.WaitOne(0) && !isPrintingCancelled.WaitOne(0))
                {
                    MainController.PrintManagerSM.FirePrintStateEvent(MainController.PrintManagerSM.PrintEventID.WentConnect, null);
                }
                else
                {
                    // Only gets invoked on wrong job signaled 
                    isPrintingCancelled.Reset();
                    // This is checked right after Reset, so WentDiscard fires unless another
                    // thread sets cancel in between.
                    if (!isPrintingCancelled.WaitOne(0))
                    {
                        MainController.PrintManagerSM.FirePrintStateEvent(MainController.PrintManagerSM.PrintEventID.WentDiscard, null);
                    }
                }
            }
            if (ApplicatorOptions.Instance.printMode == ApplicatorOptions.PrintMode.STOREandPRINTfifo)
            {
                // Signal that the applicator process is ready for printing
                waitingOnApplicatorSignal.Set();

                // BLOCK: wait for start or cancel command
                WaitHandle.WaitAny(new WaitHandle[] { applicatorStartFlag,
                                                      ApplicatorController.isPrintingCancelled });
                if (isPrintingStarted.WaitOne(0) && !isPrintingCancelled.WaitOne(0))
                {
                    MainController.PrintManagerSM.FirePrintStateEvent(MainController.PrintManagerSM.PrintEventID.WentConnect, null);
                }
                else
                {
                    // should only happen after stooping/cancelling the printer with applisator command
                    isPrintingCancelled.Reset();
                    // Same as above: the discard is skipped only if cancel is set again between
                    // Reset and this check.
                    if (!isPrintingCancelled.WaitOne(0))
                    {
                        MainController.PrintManagerSM.FirePrintStateEvent(MainController.PrintManagerSM.PrintEventID.WentDiscard, null);
                    }
                }
            }
        }

        /// <summary>
        /// Converts a command string to the corresponding enum type
        /// </summary>
        /// <param name="commandString">Command to be converted</param>
        /// <returns> Returns the enum for the command or UNKNOWN if the string is not handled.</returns>
        public static ApplicatorController.Command StringToCommand(String commandString)
        {
            // Matching is by substring in this order, so the first hit wins. For example, "
            // unfeed\r\n" skips FEED because it contains UNFEED and returns UNFEED. MEDIA_CUT is
            // never returned; a string containing it maps to CUT. A null string throws.
            if (commandString.Trim().ToUpper().Contains("START"))
                return Command.START;
            else if (commandString.Trim().ToUpper().Contains("STOP"))
                return Command.STOP;
            else if (commandString.Trim().ToUpper().Contains("CANCEL"))
                return Command.CANCEL;
            else if (commandString.Trim().ToUpper().Contains("FEED") && !commandString.Trim().ToUpper().Contains("UNFEED"))
                return Command.FEED;
            else if (commandString.Trim().ToUpper().Contains("UNFEED"))
                return Command.UNFEED;
            else if (commandString.Trim().ToUpper().Contains("STATUS"))
                return Command.STATUS;
            else if (commandString.Trim().ToUpper().Contains("CLEAR_MECH_ERROR"))
                return Command.CLEAR_MECH_ERROR;
            else if (commandString.Trim().ToUpper().Contains("LABEL_REMOVED"))
                return Command.LABEL_REMOVED;
            else if (commandString.Trim().ToUpper().Contains("SPIT") && !commandString.Trim().ToUpper().Contains("REMOVE_SPIT"))
                return Command.SPIT;
            else if (commandString.Trim().ToUpper().Contains("REMOVE_SPIT")) 
                return Command.REMOVE_SPIT;
            else if (commandString.Trim().ToUpper().Contains("MAINTENANCE"))
                return Command.MAINTENANCE;
            else if (commandString.Trim().ToUpper().Contains("CUT"))
                return Command.CUT;
            else if (commandString.Trim().ToUpper().Contains("CLEAR_ALL_JOBS"))
                return Command.CLEAR_ALL_JOBS;
            else
                return Command.UNKNOWN;
        }

        //Activates and parses a recieved socket command
        /// <summary>
        /// Processes all commands to be sent to the printer 
        /// </summary>
        /// <returns> Returns false if the command was invalid, and true if it was recognised</returns>
        public bool relayCommand(Command command)
        {

            //If the command is invalid in any way.
            if (command == Command.UNKNOWN)
                return false;

            //Warning, this acknowledgement could be sent before actual validation of the provided command.
            //may be desireable to move it.
            if (command != Command.MEDIA_CUT)
            {
                // The ACK goes out before the command runs, including for START and STOP that are
                // then ignored. UNKNOWN returns false with no ACK.
                pickConnection().sendData("ACK");
            }

            //Relay the command to the correct component(s)
            switch (command)
            {
                //Printing commands
                case Command.START:
                    if (isPrintingStarted.WaitOne(0))
                    {
                        log.Info("Applicator: START command ignored!");
                    }
                    else
                    {
                        log.Info("Applicator: START command recieved!");
                        if (ApplicatorState.isSpitting)
                        {
                            log.Info("Spitting interrupted...");
                            ApplicatorState.spittingInterrupted = true;
                            NSControllerOneThread.Instance.GetPrintEngineController().ApplicatorInterrupSpitting();
                        }

                        if (ApplicatorOptions.Instance.printMode == ApplicatorOptions.PrintMode.STOREandPRINTcont || ApplicatorOptions.Instance.printMode == ApplicatorOptions.PrintMode.STOREandPRINTqueued ||
                            ApplicatorOptions.Instance.printMode == ApplicatorOptions.PrintMode.STOREandPRINThybrid
                            )
                        {

                            // In cont, queued and hybrid modes a paused job is resumed first,
                            // unless the state machine is already printing.
                            if (MainController.PrintManagerSM.PrintStateInfo.getCurrentState() != MainController.PrintManagerSM.PrintStateID.Printing)
                            {
                                Liberty.CyvoFen.NSControllerOneThread.Instance.getJobControl().Resume();
                            }
                        }
                        // Started is set before the flag so a waiter woken by the flag already
                        // sees started.
                        isPrintingStarted.Set();
                        applicatorStartFlag.Set();
                    }
                    break;
                case Command.STOP:
                    if (!isPrintingStarted.WaitOne(0))
                    {
                        log.Info("Applicator: STOP command ingored!");
                    }
                    else
                    {
                        log.Info("Applicator: STOP command recieved!");
                        isPrintingStarted.Reset();
                        // Wakes a blocked waiter, which now sees not-started and loops or
                        // discards; the engine is paused after.
                        applicatorStartFlag.Set();
                        Liberty.CyvoFen.NSControllerOneThread.Instance.getJobControl().PauseWithDaemon();
                    }
                    break;
                case Command.CANCEL:
                    log.Info("Applicator: CANCEL command recieved!");
                    // Cancel is set before started is reset, so a woken waiter sees the cancel and
                    // does not print.
                    isPrintingCancelled.Set();
                    isPrintingStarted.Reset();
                    MainController.PrintManagerSM.FirePrintStateEvent(MainController.PrintManagerSM.PrintEventID.WentStopped, null);
                    break;

                //Moves paper to just after the knives
                case Command.FEED:
                    Liberty.CyvoFen.NSControllerOneThread.Instance.getPaperPath().FeedApplicatorVersion();
                    break;
                //Ejects paper back until just before the knives
                case Command.UNFEED:
                    Liberty.CyvoFen.NSControllerOneThread.Instance.getPaperPath().UnFeedApplicatorVersion();
                    break;
                case Command.CLEAR_MECH_ERROR:
                    log.Info(DateTime.Now + ": CLEAR_MECH_ERROR...");
                    Liberty.CyvoFen.NSControllerOneThread.Instance.GetPrintEngineController().ClearMechError();
                    break;
                //Retrieves the current Status of engine for the printer 
                case Command.STATUS:
                    log.Info(DateTime.Now + ": STATUS_REQUEST...");
                    // The reply follows the ACK on the same connection.
                    pickConnection().sendData(ApplicatorStatus.GetStatusString());
                    break;
                case Command.MEDIA_CUT:
                    pickConnection().sendData("MEDIA_CUT");
                    break;
                case Command.LABEL_REMOVED:
                    log.Info(DateTime.Now + ": LABEL REMOVED, CONTINUE...");
                    NSControllerOneThread.Instance.GetPrintEngineController().ApplicatorLabelRemoved();
                    hasLabelRemovedReceived = true;
                    if (ApplicatorState.spittingInterrupted)
                        ApplicatorState.spittingInterrupted = false;
                    break;

                case Command.SPIT:
                    log.Info(DateTime.Now + ": SPIT...");
                    NSControllerOneThread.Instance.GetPrintEngineController().ApplicatorSpit();
                    break;

                case Command.REMOVE_SPIT:
                    log.Info(DateTime.Now + ": START MOVING SPIT LABEL TO THE EDGE...");
                    NSControllerOneThread.Instance.GetPrintEngineController().DisposeSpitLabel();
                    break;

                case Command.MAINTENANCE:
                    log.Info(DateTime.Now + ": MAINTENANCE...");
                    Liberty.CyvoFen.NSControllerOneThread.Instance.getMaintenanceControl().MaintenanceApplicatorVersion();
                    break;
                case Command.CUT:
                    Liberty.CyvoFen.NSControllerOneThread.Instance.getCutter().CutApplicatorVersion();
                    break;
                case Command.CLEAR_ALL_JOBS:
                    log.Info(DateTime.Now + ": CLEAR_ALL_JOB...");
                    Window1.instance.controller.ClearPrintQueue();
                    break;
                default:
                    return false;
            }

            //If we get to the end, it means we understood the command.
            return true;
        }
        #region applicator router functions
        public static void removeApplicatorFunctions(Liberty.CyvoFen.NSControllerOneThread NSCinstance)
        {
            if (NSCinstance == null)
            {
                log.Error("NSControllerOneThread Instance is not yet created when trying to remove applicator Functions!");
                return;
            }
        }


        public static void addApplicatorFunctions(Liberty.CyvoFen.NSControllerOneThread NSCinstance)
        {
            if (NSCinstance == null)
            {
                log.Error("NSControllerOneThread Instance is not accessable when trying to add applicator Functions!");
                return;
            }

            log.Debug("Connect: isApplicatorEnabled? :" + ApplicatorOptions.isApplicatorEnabled.ToString());

            // Both the applicator option and the engine connection setting must be true.
            if (ApplicatorOptions.isApplicatorEnabled && ConfigFileHandler.connectToEngine)
            {
                NSCinstance.AddApplicatorFunctions();

                System.Threading.Thread.Sleep(200);
                log.Info("Custom Applicator functions added to printengine function set");
            }
        }
        #endregion
        /// <summary>
        /// Values are implicit after START = 0, so inserting a member renumbers all later ones.
        /// </summary>
        public enum Command
        {
            START = 0,
            STOP,
            CANCEL,
            FEED,
            UNFEED,
            CLEAR_MECH_ERROR, //Sends droplet clear to the Printed. 
            STATUS, //Returns engine status
            LABEL_REMOVED, //Label removed 
            SPIT, //Spit
            REMOVE_SPIT, //Remove spit
            MAINTENANCE, //Runs maintenance,
            CUT, //Runs a cut
            UNKNOWN, //Invalid command
            CLEAR_ALL_JOBS,
            MEDIA_CUT
        }
    }
}
