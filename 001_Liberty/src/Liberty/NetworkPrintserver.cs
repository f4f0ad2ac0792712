/*
 * Receives raw print jobs over TCP port 9100 on a background thread and writes each connection's
 * bytes to a randomly named file in the working PRN directory. In immediate mode, serviceClient
 * passes that file to parsePrnFile, which splits a multi-document stream into pieces, and
 * submitJobs hands each piece to the controller's print. In batch mode, received paths collect in
 * batchFileNames, and a one-shot timer, re-armed after every connection, runs OnBatchJobTimeOut;
 * that merges them through createBatchJob and submits the single result. The static shouldListen
 * flag links StartNetworkPrintingThread, StopNetworkPrintingThread, the accept loop and the
 * receive loop. Progress is published through IncomingJobState and GUIInterface.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Timers;
using Liberty.Properties;
using System.Windows;


namespace Liberty
{
    class NetworkPrintServer
    {

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger("Application");
        /// <summary>
        /// Volatile, so the accept loop and the per-chunk receive loop see a stop request made on
        /// another thread as soon as it is written.
        /// </summary>
        private static volatile Boolean shouldListen = true;
        /// <summary>
        /// Paths waiting to be merged in batch mode. The list is created when the listen thread
        /// starts, serviceClient appends to it, and createBatchJob empties it.
        /// </summary>
        public List<string> batchFileNames;
        private Thread listenThread;
        private static NetworkPrintServer _instance;
        /// <summary>
        /// Created in StartNetworkPrintingThread and subscribed to NotifyDateTime ticks after each
        /// batch-mode connection, so the on-screen countdown drops once per tick.
        /// </summary>
        private EventHandler countDownHandler;
        /// <summary>
        /// Published by the listen thread so StopNetworkPrintingThread can stop it from another
        /// thread, which makes a blocked AcceptTcpClient throw and ends the accept loop.
        /// </summary>
        private TcpListener listener;

        public bool isAlive
        {
            // Reads listenThread, which is only assigned by StartNetworkPrintingThread, so it
            // needs a prior start.
            get { return this.listenThread.IsAlive; }
        }

        public static NetworkPrintServer Instance
        {
            get
            {
                // The single server is created on first access and reused afterwards.
                if (_instance == null)
                {
                    _instance = new NetworkPrintServer();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Returning true only means the thread was started: the thread itself waits for an engine
        /// connection or simulator mode before it binds the port, so a bind failure is reported
        /// later.
        /// </summary>
        public bool StartNetworkPrintingThread()
        {
            try
            {
                listenThread = new Thread(listenThreadProc);
                listenThread.Name = "Network Print Server Thread";
                // A background thread does not keep the process alive at exit.
                listenThread.IsBackground = true;
                // Resetting the flag lets the server restart after StopNetworkPrintingThread has
                // cleared it.
                NetworkPrintServer.shouldListen = true;
                listenThread.Start();
                countDownHandler = new EventHandler(this.startCountdown);
            }
            catch (Exception e)
            {
                ApplicationLogger.Error("StartNetworkPrintingThread() failed\n" + e.ToString());
                NotificationBar.Instance.AddError(LocalStrings.Network_Listener_Error, LocalStrings.Error_while_staring_Network_Listener, false);
                return false;
            }
            return true;
        }

        public void StopNetworkPrintingThread()
        {
            // The flag is cleared first so that, when the stopped listener makes AcceptTcpClient
            // throw, the listen thread's handler sees a requested stop and shows no error.
            NetworkPrintServer.shouldListen = false;
            // A local copy keeps the null check and the Stop call on the same object even if the
            // listen thread replaces the field meanwhile.
            TcpListener current = listener;
            if (current != null)
            {
                current.Stop();
            }
            if (listenThread != null && listenThread.IsAlive)
            {
                // Interrupting wakes the thread from its 5-second engine wait loop, where the
                // listener does not exist yet.
                listenThread.Interrupt();
            }
        }

        /// <summary>
        /// submits a job
        /// </summary>
        /// <param name="filesToPrint">Accepts multiple files</param>
        /// <param name="cutTrough">Passed on to each print job</param>
        public bool submitJobs(List<string> filesToPrint, bool cutTrough=false)
        {
            // A null list returns false and leaves the job state unchanged; an empty list goes
            // from SUBMITING straight to DONE and returns true.
            if (filesToPrint == null)
            {
                return false;
            }
            IncomingJobState.setState(IncomingJobState.JobStates.SUBMITING);
            try
            {
                foreach (string fileName in filesToPrint)
                {
                     // Each file becomes its own PrintJob with the same cutTrough value; if one
                     // print call throws, the earlier jobs stay submitted and the rest are
                     // skipped.
                     Window1.instance.controller.print(new PrintJob(fileName,cutTrough));
                }
            }
            catch (Exception e1)
            {
                log.Debug("Error while submitting jobs", e1);
                IncomingJobState.setState(IncomingJobState.JobStates.ERROR);
                // The caller's list is emptied on both paths, so the same list can be refilled
                // afterwards.
                filesToPrint.Clear();
                return false;
            }

            IncomingJobState.setState(IncomingJobState.JobStates.DONE);
            filesToPrint.Clear();
            return true;
        }

        /// <summary>
        /// submits a single job
        /// </summary>
        /// <param name="newJob">The job to print</param>
        public bool submitJobs(PrintJob newJob)
        {
            // check if newJob is null
            if (newJob == null)
            {
                // Like the list overload, but it has no list to clear, and a null job leaves the
                // state untouched.
                return false;
            }
            IncomingJobState.setState(IncomingJobState.JobStates.SUBMITING);
            try
            {
                Window1.instance.controller.print(newJob);
            }
            catch (Exception e1)
            {
                log.Debug("Error while submitting jobs", e1);
                IncomingJobState.setState(IncomingJobState.JobStates.ERROR);
                return false;
            }
            IncomingJobState.setState(IncomingJobState.JobStates.DONE);
            return true;
        }

        /// <summary>
        /// Because AutoReset is false, this runs once per arming, on a timer thread, after the
        /// batch timeout has passed with no new connection.
        /// </summary>
        private void OnBatchJobTimeOut(object source, System.Timers.ElapsedEventArgs e)
        {
            log.Debug("Preparing batch job to pring");
            NotifyDateTime.Instance.unSubscribeToTimerTick(this.countDownHandler);
            // -1 marks that no batch countdown is running.
            GUIInterface.Instance.currentBatchTimeout = -1;
            List<string> job = new List<string>();
            // createBatchJob merges and then deletes the received files, clears batchFileNames,
            // and returns the merged path, or null if merging failed.
            job.Add(createBatchJob(this.batchFileNames, false));
            submitJobs(job, false);
        }

        private void startCountdown(Object sender, EventArgs e)
        {
            // Counts the displayed seconds down from the value the accept loop set when it armed
            // the timer.
            GUIInterface.Instance.currentBatchTimeout--;
        }

        /// <summary>
        /// Runs on the dedicated listen thread. It waits for the engine, binds the port, then
        /// accepts and services one client at a time until the loop is ended by an exception or by
        /// shouldListen being false.
        /// </summary>
        private async void listenThreadProc()
        {
            #region Listening for Connections

            Exception initException = null;
            //############## Wait until the engine connection or simulator mode is available.
            #region Error Section
            try
            {
                // Polls every 5 seconds. An interrupt ends the wait early and execution goes on to
                // create the listener; with shouldListen false, the accept loop body then never
                // runs.
                while (!ConfigFileHandler.connectToEngine && !ConfigFileHandler.inSimulatorMode)
                {
                    Thread.Sleep(5000);
                }
            }
            catch (ThreadInterruptedException) { }
            #endregion
            // Binds every local interface on 9100, the usual raw printing port.
            TcpListener server = new TcpListener(IPAddress.Any, 9100);
            listener = server;
            try
            {
                server.Start();
            }
            #region Exception Section
            catch (SocketException e)
            {
                initException = e;
                log.Debug("Error while trying to create socket connection to engine, most likely something is holding the port, Ex: ", e);
            }
            #endregion
            // The message box only reports the bind failure. Execution continues, and the first
            // AcceptTcpClient on a listener that is not started throws into the general handler
            // below.
            if (initException != null)
            {
                await MetroMessageBox.Show(Window1.instance, LocalStrings.There_is_an_ongoing_active_connection, "", MessageBoxButton.OK);
            }
            log.Info("Listening on port 9100 for network print jobs...");
            //############# Block till we get a connection
            batchFileNames = new List<string>();
            System.Timers.Timer batchModeTimer = new System.Timers.Timer();
            batchModeTimer.Elapsed += new ElapsedEventHandler(this.OnBatchJobTimeOut);
            // The configured timeout is in seconds and the timer uses milliseconds: 3 becomes
            // 3000. A zero or negative value gives 5000, but the timer is only armed below when
            // the timeout is positive.
            batchModeTimer.Interval = ConfigFileHandler.batchModePrintingTimeOut > 0 ? ConfigFileHandler.batchModePrintingTimeOut * 1000 : 5000;
            batchModeTimer.AutoReset = false;
            try
            {
                while (NetworkPrintServer.shouldListen)
                {
                    // Blocks until a client connects or the listener is stopped.
                    TcpClient client = server.AcceptTcpClient();
                    log.Debug("Accepted connection: ");
                    // Disarming on each connection keeps a batch from firing while more data
                    // arrives. The re-arm below restarts the full wait, so with a 10-second
                    // timeout and jobs finishing at 0s and 6s, the batch fires at about 16s.
                    batchModeTimer.Enabled = false;
                    // The result is ignored. The timer is re-armed even when this connection
                    // failed, so files already queued still get printed.
                    serviceClient(client);
                    if (ConfigFileHandler.batchModePrintingEnabled && ConfigFileHandler.batchModePrintingTimeOut > 0)
                    {
                        log.Debug("Batch job count: " + this.batchFileNames.Count + "current timeout: " + ConfigFileHandler.batchModePrintingTimeOut);
                        batchModeTimer.Interval = ConfigFileHandler.batchModePrintingTimeOut * 1000;
                        batchModeTimer.Enabled = true;
                        // Unsubscribing first keeps the handler from being added twice across
                        // back-to-back connections, which would drop the countdown by two per
                        // tick.
                        NotifyDateTime.Instance.unSubscribeToTimerTick(this.countDownHandler);
                        GUIInterface.Instance.currentBatchTimeout = ConfigFileHandler.batchModePrintingTimeOut;
                        NotifyDateTime.Instance.subscribeToTimerTick(this.countDownHandler);
                    }
                }
            }
            #region Exception Section
            catch (ThreadInterruptedException)
            {
                log.Info("NetworkPrintServer thread succesfully aborted!");
            }
            catch (Exception e)
            {
                ApplicationLogger.Debug("Exception in listenthreadproc: " + e.ToString() + "\r\n" + e.StackTrace);
                // The error is shown only when no stop was requested, since a requested stop also
                // ends up here through the stopped listener.
                if (NetworkPrintServer.shouldListen)
                {
                    NotificationBar.Instance.AddError(LocalStrings.Network_Listener_Error, LocalStrings.Critical_error_in_Network_Listener, false);
                }
            }
            finally
            {
                server.Stop();
            }
            #endregion
            #endregion
        }

        /// <summary>
        /// Copies everything the client sends, in 64 KB chunks, into a new file until the sender
        /// closes the connection. It then either queues the file for batching or parses and submits
        /// it, and returns true only on success.
        /// </summary>
        private Boolean serviceClient(TcpClient client)
        {
            #region Handle Stream
            Byte[] readBytes = new Byte[64 * 1024];
            // A random file name keeps concurrent or repeated jobs from overwriting each other.
            string filename = ConfigFileHandler.WorkingDirectory + "\\" + ConfigFileHandler.PrnDirectory + "\\" + System.IO.Path.GetRandomFileName();
            if (!System.IO.Directory.Exists(ConfigFileHandler.WorkingDirectory + "\\" + ConfigFileHandler.PrnDirectory))
            {
                System.IO.Directory.CreateDirectory(ConfigFileHandler.WorkingDirectory + "\\" + ConfigFileHandler.PrnDirectory);
            }
            // The file exists before the null check, so the null path must close and delete it
            // itself.
            System.IO.FileStream fileout = new System.IO.FileStream(filename, System.IO.FileMode.Create);
            if (client == null)
            {
                log.Debug("Null object: client in serviceClient");
                fileout.Close();
                System.IO.File.Delete(filename);
                // This throw is outside the try below, so it reaches listenThreadProc's general
                // handler and ends the accept loop.
                throw new Exception("client cannot be null!");
            }
            NetworkStream stream = client.GetStream();
            Int32 i;
            Double totalBytesRead = 0;
            IncomingJobState.setState(IncomingJobState.JobStates.RECIEVING);
            GUIInterface.Instance.JobReceiving = true;

            log.Debug("starting to receive data from network...");
            try
            {
                // Read returning 0 means the sender closed the connection. A cleared shouldListen
                // also ends the loop, and the check after it then discards the partial file.
                while ((i = stream.Read(readBytes, 0, readBytes.Length)) != 0 && (NetworkPrintServer.shouldListen))
                {
                    try
                    {
                        fileout.Write(readBytes, 0, i);
                        totalBytesRead += i;
                        // Flushing every chunk writes the data to disk as it arrives rather than
                        // only at close.
                        fileout.Flush();
                    }
                    #region ThreadInterruptedException
                    catch(ThreadInterruptedException) 
                    {
                        // Each inner handler calls File.Delete on the partial file and rethrows,
                        // so the outer general handler reports the failed job and returns false.
                        System.IO.File.Delete(filename); 
                        throw; 
                    }
                    #endregion
                    #region IOException
                    catch (System.IO.IOException e)
                    {
                        System.IO.File.Delete(filename);
                        log.Error("Cannot write job data stream to file! " + e.ToString());
                        IncomingJobState.setState(IncomingJobState.JobStates.ERROR);
                        MetroMessageBox.ShowSync(Window1.instance, LocalStrings.ERROR_Cannot_write_job_data + LocalStrings.Job_will_not_print);
                        throw;
                    }
                    #endregion
                    #region General Exception
                    catch (Exception e)
                    {
                        System.IO.File.Delete(filename);
                        IncomingJobState.setState(IncomingJobState.JobStates.ERROR);
                        log.Debug(e.ToString() + "\r\n" + e.StackTrace);
                        MetroMessageBox.ShowSync(Window1.instance, LocalStrings.serviceClient_exception_caught_See + e.ToString() , LocalStrings.ERROR );
                        throw;
                    }
                    #endregion
                }
                fileout.Close();
                // Nulling the stream tells the finally block that the file is complete and must be
                // kept for parsing or batching.
                fileout = null;
                //It is possible that the listener thread is aborted after a connection is accepted but before servicing the client
                //in which case we simply delete the file
                if (!NetworkPrintServer.shouldListen && System.IO.File.Exists(filename))
                {
                    System.IO.File.Delete(filename);
                    return false;
                }
                else
                {
                    log.Debug("SETTING jobStatusField.Content = Print job received, preparing to print...");
                    GUIInterface.Instance.JobReceiving = false;
                    try
                    {
                        // multi job printing
                        if (ConfigFileHandler.batchModePrintingEnabled)
                        {
                            IncomingJobState.setState(IncomingJobState.JobStates.WAITING_BATCH);
                            // The file is kept as is. The accept loop arms the batch timer once
                            // this returns.
                            this.batchFileNames.Add(filename);
                            return true;
                        }
                        else
                        {
                            // parsePrnFile returns null on an invalid or failed parse, and
                            // submitJobs then returns false.
                            return this.submitJobs(this.parsePrnFile(filename), false);
                        }
                    }
                    catch (Exception e)
                    {
                        log.Debug("Error while in servClient after successful recieve, Ex: ", e);
                        return false;
                    }
                }
            }
            #region Exception Section
            catch (System.IO.DirectoryNotFoundException)
            {
                log.Debug("Parse and Submit skipped, unable to find file directory");
                return false;
            }
            catch (Exception)
            {
                // Reached by read errors, such as a connection dropped mid-job, and by the
                // rethrown write errors above.
                NotificationBar.Instance.AddError("Job Error", "Unable to receive job, it's either invalid or was aborted by the sender");
                log.Debug("Parse and Submit skipped, closing network print server streams...");
                return false;
            }
            #endregion
            #region Finally Section
            finally
            {
                //Close streams
                log.Debug("Closing network print server streams...");
                // fileout is still set only when the read loop did not complete, so only
                // incomplete files are removed here.
                if (fileout != null)
                {
                    fileout.Close();
                    //Delete the file if it exists
                    if (System.IO.File.Exists(filename))
                    {
                        System.IO.File.Delete(filename);
                    }
                }
                stream.Flush();
                stream.Close();
                // The stream and client are closed on every path, including early returns, so one
                // connection never holds a socket past its own servicing.
                client.Close();
            }
            #endregion
            #endregion
        }

        /// <summary>
        /// Splits a received file that holds several documents into numbered pieces, each starting
        /// with the JZJZ marker. It returns their paths, a one-item list with the original path
        /// when the file holds one document, an empty list if the piece limit is reached, or null
        /// on failure.
        /// </summary>
        public List<string> parsePrnFile(string prnFile)
        {
            System.IO.FileStream fileout = null;
            System.IO.FileStream fileIn = null;
            try
            {
                IncomingJobState.setState(IncomingJobState.JobStates.PARSING);
                Byte[] readBytes = new Byte[64 * 1024];
                System.IO.FileInfo fileInfo = new System.IO.FileInfo(prnFile);
                long fileLen = fileInfo.Length;
                List<string> returnedFileNames = new List<string>();
                log.Debug("Parsing current job stream");
                long startPosCopy = 0; //the returned property docStart is not accurate
                int jobCount = 1;
                long readLength;
                long totalBytesRead = 0;
                // the JZ that starts the document
                byte[] ZJ = { (byte)'J', (byte)'Z', (byte)'J', (byte)'Z' };
                string fileName;
                // documents
                List<PageDescriptor> returnedPages = ZJParser.getJobDescriptor(System.IO.File.OpenRead(prnFile), startPosCopy);
                // An invalid stream deletes the received file and returns null.
                if (returnedPages[0] == PageDescriptor.INVALID_STREAM)
                {
                    IncomingJobState.setState(IncomingJobState.JobStates.ERROR);
                    System.IO.File.Delete(prnFile);
                    return null;
                }
                long docStartCopy = ZJParser.startDocPos;
                long docEndCopy = ZJParser.endDocPos;

                // A first document ending within 10 bytes of the end counts as the whole file.
                // With a length of 50000 and an end of 49995, 49995 < 49990 is false, so the
                // original path is returned unsplit.
                if (docEndCopy < fileLen - 10)
                {
                    fileIn = System.IO.File.OpenRead(prnFile);

                    // At most 99 pieces, named prnFile_1, prnFile_2 and so on. Reaching 100 is
                    // taken as a parse failure below.
                    while (jobCount < 100)
                    {
                        fileName = prnFile + '_' + jobCount;
                        fileout = new System.IO.FileStream(fileName, System.IO.FileMode.Create);
                        fileout.Write(ZJ, 0, ZJ.Length);
                        fileout.Flush();
                        jobCount++;
                        // Copying always starts at the parser's current document start and runs
                        // for endDocPos minus startDocPos bytes.
                        fileIn.Seek(ZJParser.startDocPos, System.IO.SeekOrigin.Begin);
                        totalBytesRead = 0;
                        while ((readLength = fileIn.Read(readBytes, 0, readBytes.Length)) != 0)
                        {
                            if (totalBytesRead + readLength > docEndCopy - docStartCopy)
                            {
                                // Trims the last chunk to what is left, assuming every earlier
                                // read filled the buffer. For a 150000-byte span, two reads give
                                // 131072 bytes, and the third is cut to 150000 % 65536 = 18928.
                                readLength = (docEndCopy - docStartCopy) % readBytes.Length;
                            }
                            fileout.Write(readBytes, 0, (int)readLength);
                            totalBytesRead += readLength;
                            if (totalBytesRead >= docEndCopy - docStartCopy)
                            {
                                break;
                            }
                        }
                        fileout.Flush();
                        fileout.Close();
                        returnedFileNames.Add(fileName);
                        // The next search starts where this document ended, using the same 10-byte
                        // tolerance to detect the end of the file.
                        startPosCopy = docEndCopy;
                        if (startPosCopy >= fileLen - 10)//it's somewhat accurate, reasons are unknown
                        {
                            break;
                        }
                        // Only the static positions this call updates are used; its return value
                        // is ignored.
                        ZJParser.getJobDescriptor(System.IO.File.OpenRead(prnFile), startPosCopy);
                        docEndCopy = ZJParser.endDocPos;
                        docStartCopy = ZJParser.startDocPos;
                    }
                    fileIn.Close();
                    // The source is removed once it has been split; only the numbered pieces
                    // remain.
                    System.IO.File.Delete(prnFile);
                    if (jobCount >= 100)
                    {
                        //too many sequances means we probably had a parsing error and need to abort
                        NotificationBar.Instance.AddError("Job Error", "Error while parsing job");
                        foreach (string filen in returnedFileNames)
                        {
                            if (System.IO.File.Exists(filen))
                            {
                                System.IO.File.Delete(filen);
                            }
                        }
                        // An empty list, not null, is returned, so submitJobs submits nothing and
                        // still reports success.
                        returnedFileNames.Clear();
                    }
                }
                else
                {
                    returnedFileNames.Clear();
                    returnedFileNames.Add(prnFile);
                }

                return returnedFileNames;
            }
            catch (Exception e1)
            {
                // Any failure deletes the received file and returns null, marking the job ERROR.
                ApplicationLogger.Debug("Error while trying to parse printjob" + e1);
                IncomingJobState.setState(IncomingJobState.JobStates.ERROR);
                System.IO.File.Delete(prnFile);
                return null;
            }
        }

        /// <summary>
        /// Merges the given job files into a single batch job file.
        /// </summary>
        /// <param name="batchFileNames"></param>
        /// <param name="storedJobs"></param>
        /// <returns></returns>
        public string createBatchJob(List<string> batchFileNames, bool storedJobs = false)
        {
            // Concatenates the files into one job. With more than one file, the first gives its
            // header and pages up to lastEndPagePos, middle files give firstStartPagePos to
            // lastEndPagePos, and the last runs from firstStartPagePos to its end. A single file
            // is copied whole. The page positions come from ZJParser's static fields, which
            // getJobDescriptor sets.
            log.Debug("Parsing current job stream");
            IncomingJobState.setState(IncomingJobState.JobStates.PARSING);
            string fileName = ConfigFileHandler.WorkingDirectory + "\\" + ConfigFileHandler.PrnDirectory + "\\" + System.IO.Path.GetRandomFileName();
            System.IO.FileStream fileout = new System.IO.FileStream(fileName, System.IO.FileMode.Create);
            Byte[] readBytes = new Byte[64 * 1024];
            List<PageDescriptor> pages = new List<PageDescriptor>();
            int printerSpeedSetting = 0;
            bool mismatchedJobs = false;
            try
            {
                for (int i = 0; i < batchFileNames.Count; i++)
                {
                    System.IO.FileStream fileIn = System.IO.File.OpenRead(batchFileNames[i]);
                    long startPos = 0;
                    long endPos = fileIn.Length;
                    bool lastJobMismatched = false;

                    pages = ZJParser.getJobDescriptor(fileIn, 0);
                    // get and compare print printerSpeed
                    if (i == 0)
                    {
                        // The first file's speed is the reference; a reference of 0 turns the
                        // comparison off for the whole batch.
                        printerSpeedSetting = pages[0].PrintSpeed;
                    }
                    else if (pages[0].PrintSpeed != printerSpeedSetting && printerSpeedSetting != 0)
                    {
                        if (i == batchFileNames.Count - 1)
                        {
                            // A last file with a different speed gives only the bytes after its
                            // last page, so the merged job still gets the closing part that no
                            // other file supplies.
                            startPos = ZJParser.lastEndPagePos;
                            fileIn = System.IO.File.OpenRead(batchFileNames[i]);
                            endPos = fileIn.Length;
                            mismatchedJobs = true;
                            lastJobMismatched = true;
                        }
                        else
                        {
                            // A middle file with a different speed is left out of the merged job
                            // entirely.
                            mismatchedJobs = true;
                            // jump to the next file check
                            continue;
                        }
                    }
                    if (!lastJobMismatched)
                    {
                        fileIn = System.IO.File.OpenRead(batchFileNames[i]);
                        endPos = fileIn.Length;
                        // get print description
                        if (batchFileNames.Count > 1)
                        {
                            if (i == 0)
                            {
                                // copy the header and the pages
                                startPos = 0;
                                endPos = ZJParser.lastEndPagePos;
                            }
                            else if (i == batchFileNames.Count - 1)
                            {
                                startPos = ZJParser.firstStartPagePos;
                                endPos = fileIn.Length;
                            }
                            else
                            {
                                startPos = ZJParser.firstStartPagePos;
                                endPos = ZJParser.lastEndPagePos;
                            }
                        }
                    }

                    log.Debug(i + " - Filename: " + batchFileNames[i] + ", startpos: " + startPos + ", endpos: " + endPos);
                    long readLength;
                    long totalBytesRead = 0;
                    if (fileIn.CanSeek)
                    {
                        fileIn.Seek(startPos, System.IO.SeekOrigin.Begin);
                    }
                    else
                    {
                        // Without seeking, the first startPos bytes are read and thrown away.
                        fileIn.Read(readBytes, 0, (int)startPos); //if we can't seek then clear the startpos offset the slow way
                    }
                    while ((readLength = fileIn.Read(readBytes, 0, readBytes.Length)) != 0)
                    {
                        if (totalBytesRead + readLength > endPos - startPos)
                        {
                            // Same chunk trimming as in parsePrnFile: the final read is cut to the
                            // span remainder modulo the 64 KB buffer.
                            readLength = (endPos - startPos) % readBytes.Length;
                        }
                        fileout.Write(readBytes, 0, (int)readLength);
                        totalBytesRead += readLength;
                        if (totalBytesRead >= endPos - startPos)
                        {
                            break;
                        }
                    }
                    fileIn.Close();
                    // reset page parser...
                    ZJParser.firstStartPagePos = 0;
                    ZJParser.lastEndPagePos = 0;
                }

                // if we have mismatched jobs, show an error 
                if (mismatchedJobs)
                {
                    // Mismatched files are reported only as a warning; the merged job is still
                    // returned and printed.
                    NotificationBar.Instance.AddWarning(LocalStrings.Mismatched_job_speed_in_batch, LocalStrings.PrintProcessor_Mismatched);
                }
            }
            catch (Exception e1)
            {
                log.Debug("Error while creating Batch job, Ex: ", e1);
                IncomingJobState.setState(IncomingJobState.JobStates.ERROR);
                // The partial batch is not printed, and the received files stay in the job folder,
                // where job recovery finds them.
                fileout.Close();
                System.IO.File.Delete(fileName);
                // A null result tells the caller that no merged job exists.
                fileName = null;
                // Clearing the list here, before the finally block runs, leaves its delete loop
                // nothing to remove, so the received files survive a failed merge.
                batchFileNames.Clear();
            }

            finally
            {
                fileout.Close();
                // remove old batch files, or just clear the list of synchronous prints
                if (!storedJobs)
                {
                    foreach (string filen in batchFileNames)
                    {
                        System.IO.File.Delete(filen);
                    }
                }
                batchFileNames.Clear();
            }
            return fileName;
        }
    }
}
