/*
 * Starts, tracks and stops the application's background worker threads through one lazily created
 * shared instance. StartNonQuerryingThreads launches the network print server, applicator, offset
 * compensation, job recovery, maintenance and database writer. StartQuerryingThreads then starts
 * the event monitor, the printer information read and the ink level refresh once the engine is
 * connected. Looping workers poll the shared runBacgroundThreads event and exit once it is reset;
 * StopAllThreads resets it, stops the external services and interrupts each recorded thread to
 * wake it from sleeps and waits. The offset worker turns a rolling median of sensor edge readings
 * into a left offset for the engine, and the maintenance worker prunes old log files and folds old
 * statistics rows into one aggregate row.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;
using System.Threading;
using System.Windows;

namespace Liberty
{
    /// <summary>
    /// All state lives in static fields, so the singleton instance is only an entry point, and
    /// every thread reference below is shared by all code that reaches it through Instance.
    /// </summary>
    public class BackgroundProcessManager
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger("Application");

        /// <summary>
        /// Guards the lazy creation in Instance so concurrent first callers get the same object.
        /// </summary>
        private static object synclock = new object();
        private static BackgroundProcessManager _instance = null;
        /// <summary>
        /// Written by SendOffsetCompensation from other threads and read on each pass of the offset
        /// loop; volatile so the loop sees a change without locking. The offset thread clears it
        /// when it is interrupted.
        /// </summary>
        private static volatile bool sendOffsetCompensation = false;

        /// <summary>
        /// Created signalled, so worker loops that test it with WaitOne(0) keep running until
        /// StopAllThreads resets it. Nothing in this class sets it again, so a loop started after a
        /// stop exits on its first check.
        /// </summary>
        public static ManualResetEvent runBacgroundThreads = new ManualResetEvent(true);
        public static volatile bool runOffsetThread = true;

        /// <summary>
        /// Thread references are kept so StopAllThreads can interrupt them; a field stays null when
        /// its start method was never reached.
        /// </summary>
        private static Thread OffsetThread = null;
        private static Thread printerInfoThread = null;
        private static Thread RecoveryThread = null;
        private static Thread MaintenanceThread = null;
        private static Thread InkThread = null;
        private static Thread WCFHostThread = null;
        private static Thread DBWriteThread = null;

        public static BackgroundProcessManager Instance
        {
            get
            {
                // The lock is taken on every read, even after creation, so the null check and the
                // assignment cannot interleave between threads.
                lock (synclock)
                {
                    if (_instance == null)
                    {
                        _instance = new BackgroundProcessManager();
                    }

                    return _instance;
                }
            }
        }

        public void StartNonQuerryingThreads()
        {
            // The starters run in order inside one try, so an exception escaping one of them skips
            // all later starters. The network print server and the applicator have their own
            // handlers and do not stop the rest.
            try
            {
                //start network printing thread "before" engine initialization.
                //in case there is no sane paper path to boot from.

                try
                {
                    log.Debug("Starting StartNetworkPrintingThread thread...");
                    NetworkPrintServer.Instance.StartNetworkPrintingThread();
                }
                catch (Exception ex)
                {
                    log.Error("Error while trying to start the NetworkPrintServer, ex: ", ex);
                    // A failed network print server is reported in a blocking dialog, and startup
                    // then carries on with the remaining threads.
                    MessageBox.Show("StartNetworkPrintingThread() failed\n" + ex.ToString(), Properties.LocalStrings.ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                }

                //it has to be called after engine has connected
                //and before net
                StartApplicatorControllerThread();

                // Offset Thread logic
                log.Info("Starting Offset Compensation Thread...");
                StartPaperOffsetCompensationThread();
                StartJobRecoveryThread();
                StartMaintenanceThread();
                StartDBWriteThread();
            }
            catch (Exception ex)
            {
                log.Error("Error while trying to start NonQuerryingThreads, Ex: ", ex);
            }
        }

        //Threads started which are started after
        //readyToBoot and after the engine thread made the connection with the engine lib
        public async void StartQuerryingThreads()
        {
            // Callers cannot await this method. When the event monitor fails, the remaining steps
            // run only after the awaited error dialog task completes, because they come after the
            // await.
            try
            {
                Exception eventMonitorException = null;
                try
                {
                    log.Debug("Starting StartEventMonitorThread thread...");
                    EventMonitor.Instance.StartEventMonitor();
                }
                catch (Exception ex)
                {
                    log.Error("Error while starting EventMonitor, Ex: ", ex);
                    eventMonitorException = ex;
                }

                // The exception is kept and shown after the catch block so that the dialog is
                // awaited outside it; the printer information and ink threads still start
                // afterwards.
                if (eventMonitorException != null)
                {
                    var result = await MetroMessageBox.Show(Window1.instance, Properties.LocalStrings.StartEventMonitorThread_failed + eventMonitorException.ToString(), Properties.LocalStrings.ERROR, MessageBoxButton.OK);
                }

                StartPrinterInformationThread();

                // Refreshed once here on the calling thread; the ink thread also refreshes on
                // entering its loop and then every 360000 ms.
                GUIInterface.Instance.updateInkLevel();
                StartInkLevelDisplayThread();
            }
            catch (Exception ex)
            {
                log.Error("Error while trying to start QuerryingThreads, Ex: ", ex);
            }
        }

        public void StopAllThreads()
        {
            try
            {
                // Resetting first makes every polling loop see the stop on its next WaitOne(0)
                // check, before the interrupts below wake threads blocked in Sleep or WaitOne.
                runBacgroundThreads.Reset();
                runOffsetThread = false;

                // External services are stopped before the local threads are interrupted. The
                // applicator is disposed only when enabled, which matches
                // StartApplicatorControllerThread creating it only in that case.
                EventMonitor.Instance.StopEventMonitor();
                NetworkPrintServer.Instance.StopNetworkPrintingThread();
                if (ApplicatorOptions.isApplicatorEnabled)
                {
                    ApplicatorController.Instance.DisposeApplicatorController();
                }

                    // Interrupt raises ThreadInterruptedException in the target only when it is,
                    // or next becomes, blocked in a sleep, wait or join; the workers catch it and
                    // end. The IsAlive check skips threads that already finished, such as the
                    // one-pass recovery and maintenance threads.
                    if (InkThread != null && InkThread.IsAlive)
                    {
                        InkThread.Interrupt();
                    }

                    if (WCFHostThread != null && WCFHostThread.IsAlive)
                    {
                        WCFHostThread.Interrupt();
                    }

                    // Stop Offset thread 
                    if (OffsetThread != null && OffsetThread.IsAlive)
                    {
                        OffsetThread.Interrupt();
                    }
                    if (printerInfoThread != null && printerInfoThread.IsAlive)
                    {
                        printerInfoThread.Interrupt();
                    }
                    if (RecoveryThread != null && RecoveryThread.IsAlive)
                    {
                        RecoveryThread.Interrupt();
                    }

                    if (MaintenanceThread != null && MaintenanceThread.IsAlive)
                    {
                        MaintenanceThread.Interrupt();
                    }

                    if (DBWriteThread != null && DBWriteThread.IsAlive) 
                    {
                        DBWriteThread.Interrupt();
                    }

                    // Engine connections are closed last, after the threads that call the engine
                    // have been asked to stop.
                    CyvoFen.NSControllerOneThread.Instance.CloseConnections();
            }
            catch (Exception ex)
            {
                // An exception in any step skips the remaining stop steps and is only logged.
                log.Error("Error while stopping bacground threads, Ex: ", ex);
            }
        }

        private void StartApplicatorControllerThread()
        {
            // Nothing is created when the applicator is disabled.
            if (ApplicatorOptions.isApplicatorEnabled)
            {
                log.Info("Starting Applicator Controller....");
                // Reading ApplicatorController.Instance creates the controller on first access. An
                // exception from its construction is logged and startup continues.
                try
                {
                    //singleton
                    ApplicatorController x = ApplicatorController.Instance;
                    log.Info("Applicator Controller Online!");
                }
                catch (Exception ex)
                {
                    log.Error("Error while starting ApplicatorController, ex: ", ex);
                }
            }
        }

        public void SendOffsetCompensation(bool enable)
        {
            // The setting is ignored when the CIS sensor is not in use, since the offset loop then
            // only sleeps and does not read the flag.
            if (!ConfigFileHandler.useCIS_IO){
                return;
            }
            sendOffsetCompensation = enable;
            log.Info("Send Offset Compensation is set to: " + enable.ToString());
        }

        // Start offset compensation thread
        private void StartPaperOffsetCompensationThread()
        {
            // Started during StartNonQuerryingThreads; the loop stays idle until
            // SendOffsetCompensation(true) is called.
            OffsetThread = new Thread(offsetCompensation);
            OffsetThread.IsBackground = true;
            OffsetThread.Name = "OffsetCompensationThread";
            OffsetThread.Start();
            log.Info("Offset Compensation Thread started...");
        }

        //
        // Thread for Label position / paper offset compensation
        //
        private static async void offsetCompensation()
        {
            // Ring buffer of the latest 21 accepted edge readings. Its median drives the offset
            // sent to the engine.
            int[] offset = new int[21];       // in mm
            int offsetIndex = 0;
            int offsetStableIndex = 0;
            // -1 marks that no offset has been sent in the current enabled period, which forces
            // the next computed value to be sent.
            double currentOffset = -1;
            bool offsetAvaiable = false;
            for (int i = 0; i < offset.Length; i++)
            {
                offset[i] = 0;
            }
            Exception offsetThreadException = null;

            log.Info("OFFSET compensation thread started...");

            CIS_IO IOHandler = null;
            try
            {
                // WaitOne(0) only tests the event without blocking, so the loop ends on the pass
                // after StopAllThreads resets it.
                while (runBacgroundThreads.WaitOne(0))
                    {
                        if (ConfigFileHandler.useCIS_IO)
                        {
                            try
                            {
                                // The sensor handle is fetched lazily and kept once it is
                                // non-null. While it stays null, temp below remains 0 and is still
                                // stored as a reading.
                                if (IOHandler == null)
                                {
                                    IOHandler = MainController.CIS_Sensor;
                                }
                            }
                            catch (Exception ex1)
                            {
                                log.Debug("Erro while trying to getCIS_IO");
                            }
                        }
                        else
                        {
                            // Without the CIS sensor the thread only polls once a second for a
                            // setting change or a stop.
                            Thread.Sleep(1000);
                            continue;
                        }

                        if (sendOffsetCompensation)
                        {
                            // If printing is not signalled, the second WaitOne blocks with no
                            // timeout until it is, so the thread waits here between prints.
                            // StopAllThreads wakes it through Interrupt.
                            if (MainController.PrintManagerSM.currentlyPrinting.WaitOne(0)  || MainController.PrintManagerSM.currentlyPrinting.WaitOne() == true)
                            {
                            int temp = 0;
                            if (IOHandler != null)
                            {
                            // In LABEL detection mode edge 1 is read for label media and edge 0
                            // for continuous and blackmark media; GAP mode reads edge 0. Any other
                            // combination leaves temp at 0.
                            if(ConfigFileHandler.CIS_DetectionMode == ConfigFileHandler.DetectionModeValues.LABEL){
                                switch (MainController.PaperManager.getOperationMode()){
                                    case MainController.PaperManager.OpMode.Continuous:
                                        temp = IOHandler.GetEdgePos(0);
                                        break;
                                    case MainController.PaperManager.OpMode.Blackmark:
                                        temp = IOHandler.GetEdgePos(0);
                                        break;
                                    case MainController.PaperManager.OpMode.Label:
                                        temp = IOHandler.GetEdgePos(1);
                                        break;
                                }                            


                            }else if(ConfigFileHandler.CIS_DetectionMode == ConfigFileHandler.DetectionModeValues.GAP){
                                temp = IOHandler.GetEdgePos(0);
                            }
                            }
                            

                            // Readings of 400 or more are dropped without advancing the buffer.
                            // Writing the last slot (index 20) marks the buffer as full, so the
                            // first value is computed only after 21 accepted readings, at indexes
                            // 0 through 20.
                            if (temp < 400)
                            {
                                offset[offsetIndex] = temp; //in um log
                                if (offsetIndex == offset.Length - 1)
                                {
                                    offsetAvaiable = true;
                                }
                                offsetIndex = (offsetIndex + 1) % offset.Length;
                                if (offsetAvaiable)
                                {
                                    offsetStableIndex = (offsetStableIndex + 1) % offset.Length;
                                }
                            }

                            // Update Offset in Engine
                            if (offsetAvaiable)
                            {
                                // The samples are copied and sorted so the ring buffer keeps its
                                // write order.
                                ArrayList ar = new ArrayList();
                                for (int i = 0; i < offset.Length; i++)
                                {
                                    ar.Add(offset[i]);
                                }
                                ar.Sort();

                                // With 21 slots, middle_index is 21 / 2 = 10, so the median of the
                                // 21 samples is the one used.

                                int middle_index = offset.Length / 2;
                                int middle_value = (int)ar[middle_index];

                                // Simple code

                                double correctedOffset = (middle_value / 4 + 20) * 1000 - ConfigFileHandler.left_adjustment;
                                // The scaling uses integer division first: a median of 102 gives
                                // 102 / 4 = 25, then (25 + 20) * 1000 = 45000, and with a
                                // left_adjustment of 500 the result is 44500. A value is sent on
                                // the first pass, or when it differs from the last sent one by
                                // more than 0.01.
                                if (currentOffset == -1 || Math.Abs(currentOffset - correctedOffset) > 0.01)
                                {
                                    currentOffset = correctedOffset;

                                    // Without an engine connection nothing is sent, but
                                    // currentOffset has already been updated, so the same value is
                                    // not tried again later.
                                    if (ConfigFileHandler.connectToEngine)
                                    {
                                        if (MainController.PaperManager.getMediaEdgeMode() == MainController.PaperManager.MediaEdgeDetectionModes.Automatic)
                                        {
                                            // A negative result sends 0 instead. Convert.ToInt32
                                            // rounds the double to the nearest integer.
                                            if (currentOffset >= 0)
                                            {
                                                ApplicationLogger.Debug("SENDING OFFSET VALUE TO ENGINE " + currentOffset);
                                                Console.WriteLine("SENDING OFFSET VALUE TO ENGINE " + currentOffset);
                                                CyvoFen.NSControllerOneThread.Instance.getPaperPath().SetLeftOffset(Convert.ToInt32(currentOffset));
                                            }
                                            else
                                            {
                                                ApplicationLogger.Debug("SENDING OFFSET VALUE TO ENGINE 0");
                                                CyvoFen.NSControllerOneThread.Instance.getPaperPath().SetLeftOffset(0);
                                            }
                                        }
                                        else if (MainController.PaperManager.getMediaEdgeMode() == MainController.PaperManager.MediaEdgeDetectionModes.Supervised)
                                        {
                                            // Supervised mode adds MEDLinerDistance to a
                                            // non-negative offset before sending it; a negative
                                            // offset still sends 0 without the addition.
                                            if (currentOffset >= 0)
                                            {
                                                ApplicationLogger.Debug("SENDING OFFSET VALUE TO ENGINE (SUPERVISED) " + currentOffset + " +" + MainController.PaperManager.MEDLinerDistance);
                                                Console.WriteLine("SENDING OFFSET VALUE TO ENGINE (SUPERVISED) " + currentOffset + " +" + MainController.PaperManager.MEDLinerDistance);
                                                CyvoFen.NSControllerOneThread.Instance.getPaperPath().SetLeftOffset(Convert.ToInt32(currentOffset + MainController.PaperManager.MEDLinerDistance));
                                            }
                                            else
                                            {
                                                ApplicationLogger.Debug("SENDING OFFSET VALUE TO ENGINE 0");
                                                CyvoFen.NSControllerOneThread.Instance.getPaperPath().SetLeftOffset(0);
                                            }
                                        }
                                    }
                                }

                                // After each computation the thread pauses 800 ms and clears the
                                // full flag. The write index keeps cycling, so the next value is
                                // computed only after the write index reaches the last slot again.
                                Thread.Sleep(800);
                                offsetAvaiable = false;
                            }
                            }
                        }
                        else 
                        {
                            // Disabling compensation resets the marker, so the first value after
                            // re-enabling is sent even if it equals the previous one.
                            currentOffset = -1;
                            Thread.Sleep(1000);
                        } 
                }
                

                log.Info("Offset Compensation Thread finished, shutting down!");
            }
            catch (ThreadInterruptedException ex1)
            {
                // An interrupt ends the thread without a dialog and turns compensation off.
                sendOffsetCompensation = false;

                log.Info("Offset compenstation thread successfully aborted.");
                //Keep going
            }
            catch (Exception ex)
            {
                log.Debug(ex.ToString() + "\r\n" + ex.StackTrace);
                // Any other exception also ends the loop. It is kept so that the error dialog is
                // awaited outside the catch.
                offsetThreadException = ex;
            }
            
            if (offsetThreadException != null)
            {
                var result = await MetroMessageBox.Show(Window1.instance, Properties.LocalStrings.offsetCompensation_failed + offsetThreadException.ToString(), Properties.LocalStrings.ERROR, MessageBoxButton.OK);
            }

            return;
        }

        /// <summary>
        /// Returns the sum of squared deviations from the mean. For {1, 3} the mean is 2 and the
        /// result is 1 + 1 = 2. An empty array makes Average throw.
        /// </summary>
        private static double computeVariance(int[] array)
        {
            double average = array.Average();

            double sumOfSquares = 0;
            foreach (int d in array)
                sumOfSquares += Math.Pow(d - average, 2);

            return sumOfSquares;
        }

        // Start printer information thread
        private void StartPrinterInformationThread()
        {
            // Called from StartQuerryingThreads, after the engine link exists, because the worker
            // reads serial numbers through the engine controller.
            printerInfoThread = new Thread(()=>{ getPrinterInformation(); });
            printerInfoThread.Name = "Printer Information thread";
            printerInfoThread.IsBackground = true;
            printerInfoThread.Start();
            log.Info("Printer Information thread started...");
        }

        /// <summary>
        /// Does nothing without an engine connection. On success the serial numbers are read once
        /// and the loop exits.
        /// </summary>
        private async void getPrinterInformation()
        {
            if (ConfigFileHandler.connectToEngine)
            {
                int counter = 0;
                while (true)
                {
                    try
                    {
                        //Serial number information
                        PrinterCounters.EngineSerialNumber = CyvoFen.NSControllerOneThread.Instance.GetPrintEngineController().GetEngineSerialNumber();
                        PrinterCounters.PrintheadSerialNumber = CyvoFen.NSControllerOneThread.Instance.GetPrintEngineController().GetPrintheadSerialNumber();
                        log.Debug("EngineSN" + PrinterCounters.EngineSerialNumber + " PrintheadSN: " + PrinterCounters.PrintheadSerialNumber);

                        // IDS_QA returns raw text that parseInkTankSerialNumbers turns into a
                        // colour-keyed dictionary. A missing colour key throws
                        // KeyNotFoundException, which reaches the general handler and is retried.
                        string result = CyvoFen.NSControllerOneThread.Instance.GetPrintEngineController().IDS_QA();

                        Dictionary<string, string> sn = HelperUtils.parseInkTankSerialNumbers(result);
                        PrinterCounters.Tank_C_SerialNumber = sn["Cyan"];
                        PrinterCounters.Tank_M_SerialNumber = sn["Magenta"];
                        PrinterCounters.Tank_Y_SerialNumber = sn["Yellow"];
                        PrinterCounters.Tank_K1_SerialNumber = sn["Black1"];
                        PrinterCounters.Tank_K2_SerialNumber = sn["Black2"];
                        log.Debug("Ink Tank Serial Number (C): " + PrinterCounters.Tank_C_SerialNumber);
                        log.Debug("Ink Tank Serial Number (M): " + PrinterCounters.Tank_M_SerialNumber);
                        log.Debug("Ink Tank Serial Number (Y): " + PrinterCounters.Tank_Y_SerialNumber);
                        log.Debug("Ink Tank Serial Number (B1): " + PrinterCounters.Tank_K1_SerialNumber);
                        log.Debug("Ink Tank Serial Number (B2): " + PrinterCounters.Tank_K2_SerialNumber);


                        break;
                    }
                    catch (ThreadInterruptedException ex1)
                    {
                        log.Info("PrinterInformation thread stopped");
                        break;
                    }
                    catch (IndexOutOfRangeException ex2)
                    {
                        // IndexOutOfRangeException ends the read without a retry.
                        log.Debug("IndexOutOfRangeException exception catched at getPrinterInformation(): " + ex2.StackTrace);
                        break;
                    }
                    catch (Exception ex)
                    {
                        log.Debug("Error in getPrinterInformation: " + ex.ToString() + "\r\n" + ex.StackTrace);
                        // Each general failure waits 2 s. The counter reaches 10 on the tenth
                        // failure, so at most ten attempts are made, and fewer if shutdown starts.
                        Thread.Sleep(2000);
                        counter++;
                        if (counter > 0 && counter < 10 && !PrinterManager.LibertyIsShuttingDown)
                        {
                            continue;
                        }
                        else
                        {
                            break;
                        }
                    }
                }
            }
        }


        ////////////////////////////////////////////////////////////////////////////
        /// ////////////////////////////////////////////////////////////////////////////
        //
        // PRINT JOB RECOVERY
        //
        ////////////////////////////////////////////////////////////////////////////
        ////////////////////////////////////////////////////////////////////////////
        private static bool DeleteFileIfOlderThan(string path, DateTime date)
        {
            // Tries up to three times, pausing 1 s after an IOException or
            // UnauthorizedAccessException, and returns false only when all three attempts fail. It
            // also returns true when the file is newer than date and is kept. Other exception
            // types propagate to the caller.
            int attempts = 3;
            int delay = 1000;

            for (int i = 0; i < attempts; i++)
            {
                try
                {
                    FileInfo info = new FileInfo(path);
                    // LastWriteTime is in local time, which matches the DateTime.Now cutoff that
                    // maintainLogFiles passes in.
                    if (info.LastWriteTime < date)
                    {
                        info.Delete();
                    }
                    return true;
                }
                catch (IOException ex)
                {
                    Thread.Sleep(delay);
                }
                catch (UnauthorizedAccessException ex)
                {
                    Thread.Sleep(delay);
                }
            }

            //failed, so return false
            return false;
        }

        private void StartJobRecoveryThread()
        {
            //Setup the system for recovery
            //Start the Recovery thread
            RecoveryThread = new Thread(() =>
            {
                // Runs one recovery pass and ends; with job recovery disabled the thread exits at
                // once.
                try
                {
                    if (ConfigFileHandler.enableJobRecovery)
                    {
                        performJobRecovery();
                    }
                }
                catch (ThreadAbortException ex)
                {
                    log.Info("JobRecoveryThread successfully aborted");
                }
            });
            RecoveryThread.IsBackground = true;
            RecoveryThread.Name = "RecoveryThread";
            RecoveryThread.Start();
        }

        private void performJobRecovery()
        {
            log.Debug("Recovery check started");
            //perform sorting of directories by date
            IComparer<string> myComparer = new CompareFileByDate();

            // Only files directly in the print-file directory are listed, not subfolders.
            // CompareFileByDate sets the order in which the files are queued.
            string[] fileSet = Directory.GetFiles(ConfigFileHandler.WorkingDirectory + "\\" + ConfigFileHandler.PrnDirectory);
            Array.Sort(fileSet, myComparer);
            foreach (string fileName in fileSet)
            {
                // A locked file is treated as still being written and is left for a later run.
                if (HelperUtils.IsFileLocked(new FileInfo(fileName)))
                {
                    //This file is currently being saved, ignore this file
                }
                else
                {
                    // Each job is handed to the thread pool, so items are queued in sorted order,
                    // but several recovery queries may be open and handled at the same time.
                    ThreadPool.QueueUserWorkItem(workerItemCallback, fileName);
                }
            }
            log.Debug("Recovery check ended");
        }

        private void workerItemCallback(object param)
        {
            // The pool passes the file name as object; the as cast yields null for any other type.
            string fileName = param as String;
            try
            {
                log.Debug("Job Found to recover: " + fileName);
                FileInfo info = new FileInfo(fileName);
                PrintJob job = new PrintJob(fileName);
                // The query call returns the user's choice as a bool. An exception from PrintJob
                // or GetPageCount skips the query and reaches the catch below.
                bool recover = NotificationBar.Instance.AddBlockingQuery(Properties.LocalStrings.Recover_Job, Properties.LocalStrings.Do_you_want_to_recover_the_last + info.CreationTime + Properties.LocalStrings.Label_count + job.GetPageCount());
                if (recover)
                {
                    log.Debug("Recovering");

                    // The file is checked again because it may have been removed while the query
                    // was open.
                    if (File.Exists(fileName))
                    {
                        Window1.instance.controller.print(job);
                    }
                }
                else
                {
                    log.Debug("Deleting the job");

                    if (File.Exists(fileName))
                    {
                        File.Delete(fileName);
                    }
                }
            }
            catch (Exception ex)
            {
                ApplicationLogger.Error("Error in jobRecoveryCallback,  ex:" + ex.ToString());
                // On any failure the file is deleted, so the next recovery pass does not offer it
                // again.
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }

            }
        }


        private void StartMaintenanceThread()
        {
            try
            {
                MaintenanceThread = new Thread(()=>{
                    MaintenanceThreadLogic();
                });
                MaintenanceThread.Name = "Maintenance Thread";
                MaintenanceThread.IsBackground = true;
                // The thread's UI culture is set from the configured language. An unknown culture
                // name throws here, is logged, and the thread is not started.
                MaintenanceThread.CurrentUICulture = new System.Globalization.CultureInfo(ConfigFileHandler.lang, true);
                MaintenanceThread.Start();
                log.Debug("Maintenance thread started...");
            }
            catch (Exception ex)
            {
                log.Debug(ex.ToString());
            }
        }

        /// <summary>
        /// Runs a single pass, log files first and then the statistics table. An interrupt is
        /// caught only when one of them is blocked, such as in the retry sleep of
        /// DeleteFileIfOlderThan.
        /// </summary>
        private void MaintenanceThreadLogic()
        {
            try
            {
                maintainLogFiles();
                maintainJobData();
            }
            catch (ThreadInterruptedException ex)
            {
                log.Info("MaintenanceThread successfully aborted");
            }
        }

        private void maintainJobData()
        {
            string lastMaintenanceStr = SQLiteLogHandler.GetParameter("LastDBMaintenance");
            // The maintenance runs when no LastDBMaintenance value is stored or when it is older
            // than 40 days before now, for example a last run 41 days ago.
            int daysToMoveToMonth = -40;
            if (string.IsNullOrEmpty(lastMaintenanceStr) || Convert.ToDateTime(lastMaintenanceStr) < DateTime.UtcNow.AddDays(daysToMoveToMonth))
            {
                bool status = false;

                //[Today - offset]
                //          |
                //          v
                //Move everything from the Statistics table aggregating everything (by type) into the Statistics table

                DataTable dt = SQLiteLogHandler.fnGetDataTable("select count(type) as JobsIncluded, Sum(PageCount) as PageCount, Sum(LastPrintedIndex) as LastPrintedIndex, Sum(totalLength) as totalLength, Sum(inkConsumption) as inkConsumption, sum(PrintedArea) as PrintedArea  from Statistics Where (Type=1 Or Type=2) AND Timestamp < " + HelperUtils.DateTimeToUnixTimeStamp(DateTime.Now.AddDays(daysToMoveToMonth)) );
                // The aggregate query has no GROUP BY, so it returns one row even when no Type 1
                // or 2 rows are that old. In that case JobsIncluded is 0 and the NULL sums become
                // empty strings in GetDict.
                Dictionary<string, string> data = GetDict(dt);
                if (data != null)
                {
                    // The aggregated row is stored as Type 3, with fixed placeholder columns and
                    // the current UTC Unix time, next to the summed columns from the query.
                    data.Add("Type", "3");
                    data.Add("Roll2Roll", "False");
                    data.Add("imageHeight", "0");
                    data.Add("imageWidth", "0");
                    data.Add("Timestamp", HelperUtils.DateTimeToUnixTimeStamp(DateTime.UtcNow).ToString());


                    if (SQLiteLogHandler.InsertInto("Statistics", data))
                    {
                        // The source rows are deleted only after the summary row was inserted. If
                        // the delete fails, the newest Type 3 row, normally the one just inserted,
                        // is removed so the totals are not counted twice.
                        status = SQLiteLogHandler.DeleteRow("Statistics", "(Type=1 Or Type=2) AND Timestamp < " + HelperUtils.DateTimeToUnixTimeStamp(DateTime.UtcNow.AddDays(daysToMoveToMonth)));
                        if (!status)
                        {
                            SQLiteLogHandler.DeleteRow("Statistics", "id= (select ID from Statistics where Type=3 order by Timestamp desc limit 1)");
                        }
                    }
                }

                // LastDBMaintenance is stored only when both the insert and the delete succeeded,
                // so a failed pass is retried the next time the thread runs.
                if (status)
                {
                    SQLiteLogHandler.SetParameter("LastDBMaintenance", DateTime.UtcNow.ToShortDateString());
                }
            }
        }

        /// <summary>
        /// Only the first row is read, with column names as keys, so the query's aliases become the
        /// Statistics column names given to InsertInto. Returns null when the table has no rows.
        /// </summary>
        internal Dictionary<string, string> GetDict(DataTable dt)
        {
            if (dt.Rows.Count > 0)
            {
                Dictionary<string, string> temp = new Dictionary<string, string>();
                foreach (DataColumn dc in dt.Columns)
                {
                    temp.Add(dc.ColumnName, dt.Rows[0][dc.ColumnName].ToString());
                }

                return temp;
            }
            else
                return null;
        }

        private void maintainLogFiles()
        {
            try
            {
                //Read the XML file maintaining all log file variables and delete all logs which are older than 5 days
                System.Xml.XmlReader xmlr =
                        System.Xml.XmlReader.Create(new StreamReader("logger_config.xml"));

                List<string> directoryList = new List<string>();
                // Only the first three file elements are read, and each one's first attribute is
                // taken as a log file path; a directory that appears twice is kept once. A path
                // with no backslash makes Substring throw, and the catch below then skips the
                // whole routine.
                for (int i = 0; i < 3; i++)
                {
                    xmlr.ReadToFollowing("file");
                    xmlr.MoveToFirstAttribute();
                    string path = xmlr.Value.ToString();
                    // Keeps the part before the last backslash, so logs\app.log becomes logs.
                    path = path.Substring(0, path.LastIndexOf('\\'));

                    if (!directoryList.Contains(path))
                    {
                        directoryList.Add(path);
                    }
                }
                xmlr.Close();

                // The cutoff is in local time, to match the LastWriteTime check.
                DateTime dt = DateTime.Now.AddDays(-5);

                foreach (string directory in directoryList)
                {
                    foreach (string file in Directory.GetFileSystemEntries(directory))
                    {
                        // The return value is ignored; a file that still fails after three tries
                        // stays in place.
                        BackgroundProcessManager.DeleteFileIfOlderThan(file, dt);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Debug("Exception in Log maintenance routine, Ex: " + ex.ToString());
            }
        }

        private void StartInkLevelDisplayThread()
        {
            InkThread = new Thread(()=>inkLevelDisplay()); 
            InkThread.IsBackground = true;
            InkThread.Name = "InkLevelDisplayThread";
            InkThread.Start();
            log.Info("Ink Level Display Thread started...");
        }

        // Ink fluid thread
        private void inkLevelDisplay()
        {
            try
            {
                // The stop event is checked only after each 360000 ms (six minute) sleep, so
                // StopAllThreads relies on Interrupt to end the wait promptly.
                while (runBacgroundThreads.WaitOne(0))
                {
                    GUIInterface.Instance.updateInkLevel();
                    Thread.Sleep(360000);
                }
            }
            catch (ThreadInterruptedException ex)
            {
                log.Info("Ink Level Display thread aborted successfully!");
            }
        }

        /// <summary>
        /// Self-hosts the WCF service with a dual HTTP binding and HTTP GET metadata on fixed local
        /// addresses. Once Open returns, the lambda ends and the host stays open with no live
        /// thread, so a later interrupt finds WCFHostThread no longer alive.
        /// </summary>
        [Obsolete]
        private void StartWCFHostThread()
        {
            try
            {
                WCFHostThread = new Thread(()=>{
                    Uri baseAddress = new Uri("http://localhost:8000/LibertyServices/Service");
                    ServiceHost selfHost = new ServiceHost(typeof(LibertyWCFHost), baseAddress);
                    try
                    {
                        WSDualHttpBinding wsDualHttpBinding = new WSDualHttpBinding();
                        wsDualHttpBinding.ClientBaseAddress = new Uri("http://localhost:8001/LibertyServices/Client/");
                        selfHost.AddServiceEndpoint(typeof(ILibertyWCFHost), wsDualHttpBinding, "LibertyService");

                        ServiceMetadataBehavior smd = new ServiceMetadataBehavior();
                        smd.HttpGetEnabled = true;
                        selfHost.Description.Behaviors.Add(smd);

                        selfHost.Open();
                        Console.WriteLine("The Liberty service is running.");

                    }
                    catch (ThreadInterruptedException ex1)
                    {
                        selfHost.Abort();
                    }
                    catch (CommunicationException ex2)
                    {
                        Console.WriteLine("An exception occurred: {0}", ex2.Message);
                        selfHost.Abort();
                    }
                }); 
                WCFHostThread.Name = "WCF Host Thread";
                WCFHostThread.IsBackground = true;
                WCFHostThread.Start();
                log.Debug("WCF Host Thread started...");
            }
            catch (Exception ex)
            {
                log.Debug(ex.ToString());
            }
        }


        private void StartDBWriteThread()
        {
            try
            {
                // WriteToDBThread runs on this background thread until it returns, and
                // StopAllThreads interrupts it like the other workers.
                DBWriteThread = new Thread(()=>{
                    SQLiteLogHandler.WriteToDBThread();
                });
                DBWriteThread.Name = "DB Write Thread";
                DBWriteThread.IsBackground = true;
                DBWriteThread.Start();
                log.Debug("DB Write Thread started...");
            }
            catch (Exception ex)
            {
                log.Debug(ex.ToString());
            }
        }
    }
}
