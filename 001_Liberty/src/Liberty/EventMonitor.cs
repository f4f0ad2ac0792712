/*
 * Keeps a background thread connected over TCP to the print engine's event port. It reads fixed
 * 20-byte event packets and turns each one into calls on the application's state machines,
 * print-head status, notification bar, ink-level display, database queue and applicator.
 * StartEventMonitor creates the thread once. EventMonitorLogic then loops: it connects, reads one
 * packet, decodes it, dispatches on event type and code, and after a failure usually drops the
 * socket, waits and reconnects. StopEventMonitor ends the loop through the shared finished flag, a
 * thread interrupt and closing the socket, then clears the singleton so the next Instance access
 * builds a fresh monitor.
 */
using System;
using System.Collections.Generic;
using log4net;
using System.Net.Sockets;
using System.Threading;
using Liberty.CyvoFen;


namespace Liberty
{
    /// <summary>
    /// Singleton wrapper around one monitor thread. The thread handle and the finished flag are
    /// static, so they are shared with any later instance built after StopEventMonitor clears the
    /// singleton.
    /// </summary>
    class EventMonitor
    {
        /// <summary>
        /// Handlers receive the engine status and mechanical state strings fetched from the engine
        /// controller after each mechanical status event. They run on the monitor thread. An
        /// exception they throw is logged and rethrown, and it ends up dropping the connection.
        /// </summary>
        public delegate void engineStateChanged(string engineState, string mechState);
        public event engineStateChanged engineStateChangedEvent;

        /// <summary>
        /// Raised on the monitor thread when a mechanical job-begin event arrives, right after
        /// WentPrinting is fired on the engine state machine. Exceptions from handlers are
        /// swallowed at the call site.
        /// </summary>
        public delegate void printJobStarted();
        public event printJobStarted printJobStartedEvent;

        /// <summary>
        /// True only while a thread reference exists and that thread is running. After
        /// StopEventMonitor clears the reference this reads false, even if the old thread is still
        /// inside its 8-second join window.
        /// </summary>
        public bool isAlive
        {
            get { return EventMonitorThread != null && EventMonitorThread.IsAlive; }
        }

        /// <summary>
        /// Static so it outlives the singleton object. StartEventMonitor checks it to avoid
        /// starting a second thread, and StopEventMonitor sets it back to null so a later start can
        /// create a new one.
        /// </summary>
        static Thread EventMonitorThread = null;

        /// <summary>
        /// Replaced by a new TcpClient after each failed connect and set to null after each read or
        /// dispatch failure. The loop recreates it at the top of the next pass.
        /// </summary>
        private TcpClient EventMonitorSocket;
        /// <summary>
        /// Read once from configuration in the constructor. A changed address is therefore only
        /// picked up by a new instance, such as the one Instance builds after StopEventMonitor.
        /// </summary>
        private string CyvoFenIPAddress;
        /// <summary>
        /// Tells the loop whether it must run the connect step. It is set after EndConnect
        /// succeeds, cleared when connecting or GetStream fails, and cleared by StopEventMonitor.
        /// </summary>
        private bool connected;
        /// <summary>
        /// Static and volatile because the stopping thread writes it and the monitor thread reads
        /// it in its loop condition. The monitor thread resets it to false when it starts, which is
        /// why a restart after a stop runs again.
        /// </summary>
        private static volatile bool finished;

        private static readonly ILog log = LogManager.GetLogger("Application");

        static EventMonitor _instance = null;
        public static EventMonitor Instance
        {

            get
            {
                // Built lazily on first access, and built again after StopEventMonitor sets
                // _instance to null.
                if (_instance == null)
                {
                    _instance = new EventMonitor();
                }

                return _instance;
            }
        }

        private EventMonitor()
        {
            // The address captured here is used for every later connect attempt of this instance.
            CyvoFenIPAddress = ConfigFileHandler.NS_IP_Address;

        }

        /*
         * setup the thread to call EventMonitorLogic
         * 
         */
        public void StartEventMonitor()
        {
            try
            {
                // Only one thread is started. A second call while EventMonitorThread is still set
                // does nothing.
                if (EventMonitorThread == null)
                {
                    // The lambda captures this instance, so the thread works on the fields of the
                    // object that started it, even after the singleton is replaced.
                    EventMonitorThread = new Thread(() => this.EventMonitorLogic());
                    // A background thread does not keep the process alive when the application
                    // exits.
                    EventMonitorThread.IsBackground = true;
                    EventMonitorThread.Name = "EventMonitorThread";

                    // Adds an empty handler so engineStateChangedEvent is never null when the loop
                    // raises it, since the loop invokes it without a null check.
                    engineStateChangedEvent += new engineStateChanged(dummy);

                    // The thread is started only after the placeholder handler is attached, so the
                    // first mechanical status event already finds a non-null event.
                    EventMonitorThread.Start();
                    log.Info("Event Monitor Thread started...");
                }
            }
            catch (Exception e)
            {
                // Any failure to create or start the thread is only logged at debug level. The
                // caller gets no exception.
                log.Debug("Error while Starting EventMonitor", e);
            }
        }

        /// <summary>
        /// Placeholder subscriber with an empty body. It only exists so that the engine state event
        /// always has a target.
        /// </summary>
        private void dummy(string enginestate, string mechstate) { }

        /// <summary>
        /// Acts only on a thread that is still running. Otherwise nothing is reset, including the
        /// singleton and the thread reference.
        /// </summary>
        public void StopEventMonitor()
        {
            try
            {
                if (EventMonitorThread != null && EventMonitorThread.IsAlive)
                {
                    ApplicationLogger.Debug("Stopping Event Monitor");
                    // Set before the interrupt, so that when the loop leaves its current pass it
                    // sees the flag and exits instead of reconnecting.
                    finished = true;
                    // Interrupt wakes the thread from Thread.Sleep or a wait, and the resulting
                    // ThreadInterruptedException ends the loop. A thread blocked in a socket read
                    // does not react to Interrupt, which is why the socket is shut and closed
                    // below.
                    EventMonitorThread.Interrupt();
                    // Short pause before the socket is torn down, giving a sleeping thread time to
                    // take the interrupt first.
                    Thread.Sleep(300);
                    if (EventMonitorSocket != null)
                    {
                        try
                        {
                            // Shutting down both directions makes a Read that is blocked on this
                            // socket return or fail, so the monitor thread can leave its pass.
                            EventMonitorSocket.Client.Shutdown(SocketShutdown.Both);
                        }
                        catch (SocketException)
                        {
                            // A socket that never connected cannot be shut; it is still closed below.
                        }
                        // Close also disposes the client's stream. The loop's next use of it fails
                        // and lands in one of its catch handlers.
                        EventMonitorSocket.Close();
                        EventMonitorSocket = null;
                    }
                    // Waits at most 8 seconds. The references below are cleared whether or not the
                    // thread has ended by then.
                    EventMonitorThread.Join(8000);
                    EventMonitorThread = null;
                    // Cleared so that a later thread on this object would connect again rather
                    // than read from a dead socket.
                    connected = false;

                    // Clearing the singleton makes the next Instance access build a new monitor
                    // that reads the address from configuration again. Handlers attached to this
                    // object are not moved to that new one.
                    _instance = null;
                }
            }
            catch (Exception e)
            {
                log.Debug("Error while shutting down the EventMonitor", e);
            }
        }
        /// <summary>
        /// The restart runs on the current singleton, so the restarted thread belongs to the
        /// instance that later Stop and subscribe calls reach through Instance.
        /// </summary>
        public void ResetEventMonitor()
        {
            // When the thread was running, Stop has cleared _instance. Instance on the next line
            // then builds a new object whose engine state event holds only the placeholder
            // handler, and that object starts the new thread.
            StopEventMonitor();
            Instance.StartEventMonitor();
        }
        /*
         * loop that monitors the events from the CyvoFen
         * 
         */
        private void EventMonitorLogic()
        {
            // Index order here is shared with decodeColorBitmask's result order and with the
            // tank-removed index. For example, colors[2] is the colour whose mask bit is 4.
            string[] colors = { Properties.LocalStrings.Cyan, Properties.LocalStrings.Magenta, Properties.LocalStrings.Yellow, Properties.LocalStrings.Black, Properties.LocalStrings.Black1 };

            log.Info("*** EVENT MONITOR: running...");

#pragma warning disable CS0168 // The variable 'e' is declared but never used

            // One client is created before the loop. The loop replaces it whenever a connect, read
            // or dispatch fails.
            EventMonitorSocket = new TcpClient();
            NetworkStream stream = null;

  // A single buffer is reused for every packet. A packet is decoded only after all 20 bytes have
  // been read into it, so stale bytes are never decoded.
  byte[] buffer = new byte[20]; //20 bytes buffer for each event packet

    // Reset at thread start because StopEventMonitor left this static flag true. Without this
    // reset a restarted thread would exit at once.
    finished = false;
     // Starts unconnected. The outer loop runs until finished is set or configuration switches
     // engine connection off; each pass ensures a connection, reads one packet, then decodes and
     // dispatches it. A caught failure ends the pass, and the next pass reconnects.
     connected = false;

            /** connect EventMonitorSocket to CyvoFenProxy and start to listen for events**/
     while (!finished && ConfigFileHandler.connectToEngine)
            {
                // Connecting, reading and dispatch all sit in this try. Any failure that escapes
                // them, including one thrown by a subscriber or a state-machine call, goes to the
                // catches at the end of the pass.
                try
                {
                    // Read and dispatch failures set the socket to null, so it is recreated here
                    // before the connect step.
                    if (EventMonitorSocket == null)
                    {
                        log.Debug("EventMonitorSocket is null!"); //make sure this is not null
                        EventMonitorSocket = new TcpClient();
                    }

                    // This inner loop does not check finished. It leaves only when a connect
                    // succeeds, or when an exception it does not catch propagates to the outer
                    // catches, such as ThreadInterruptedException raised in the sleep below.
                    while (!connected)
                    {

                        try
                        {
                            log.Debug("##### Connecting to event port...");

                            if (EventMonitorSocket == null)
                            {
                                log.Debug("EventMonitorSocket is null!"); //make sure this is not null
                                EventMonitorSocket = new TcpClient();
                            }


                            // Connects asynchronously to the fixed port 7360 so the wait can be
                            // bounded. WaitOne gives up after 12 seconds.
                            IAsyncResult ar = EventMonitorSocket.BeginConnect(CyvoFenIPAddress, 7360, null, null);
                            if (!ar.AsyncWaitHandle.WaitOne(12000, true))
                            {
                              
                                // A timeout is turned into a SocketException, so it takes the same
                                // close, replace and retry path as a refused connection.
                                throw new SocketException(10060); //connection timed out
                            }
                            // EndConnect completes the attempt and rethrows its error, such as a
                            // refused connection, as a SocketException.
                            EventMonitorSocket.EndConnect(ar);
                            // Set only after a completed connect, which lets the inner loop end
                            // and the pass go on to GetStream.
                            connected = true;
                            log.Debug("Connected to event port...");

                        }
                        catch (ObjectDisposedException e)
                        {
                            log.Debug("Connect Exception : " + e.ToString());
                            // A disposed client cannot connect again, so a fresh one is made. The
                            // attempt repeats at once, without the 10-second wait.
                            EventMonitorSocket = new TcpClient(); //connection timed out
                            connected = false;
                        }
                        catch (SocketException e)
                        {
                            // Refusals are logged at debug level only, since they happen on every
                            // attempt while the engine is down.
                            log.Debug("Connect Exception (this can be normal after restarting the engine) : " + e.ToString());

                            if (EventMonitorSocket == null)
                            {
                                EventMonitorSocket = new TcpClient(); //connection timed out
                            }
                            else if (EventMonitorSocket.Client != null)
                            {
                                // A client whose connect failed is closed and replaced rather than
                                // reused for the next attempt.
                                EventMonitorSocket.Close();
                                EventMonitorSocket = new TcpClient(); //connection timed out
                            }

                            connected = false;
                            // Waits 10 seconds between attempts. An interrupt from
                            // StopEventMonitor during this sleep escapes the inner loop and ends
                            // the thread through the outer catch.
                            Thread.Sleep(10000);
                        }
                    }//end while

                    try
                    {
                        // GetStream throws when the client is not connected. That happens when an
                        // earlier failure replaced the socket but left connected true.
                        stream = EventMonitorSocket.GetStream();
                    }
                    catch (ThreadInterruptedException tie)
                    {
                        // Rethrown so the outer handler sets finished and the thread stops.
                        throw tie;
                    }
                    catch (Exception e)
                    {
                        log.Debug("GetStream ex: " + e.ToString());
                        // Clearing connected sends the next pass back into the connect loop with
                        // the current client.
                        connected = false;
                        Thread.Sleep(600);
                        continue;
                    }

                    // Every event packet is exactly 20 bytes, matching the buffer size.
                    int size = 20;	//this number needs to be hardcoded
                    int i = 0;

                    try
                    {
                        while (i < size)
                        {
                            // Read may return fewer bytes than asked for, so reading continues at
                            // offset i until all 20 have arrived. For example, reads of 12 and
                            // then 8 bytes fill one packet in two calls.
                            int read = stream.Read(buffer, i, size - i);	// read each packet
                            // Zero bytes means the engine closed its end. Without this check the
                            // loop would keep getting zero-length reads and never fill the packet.
                            if (read == 0)
                            {
                                // The engine closed the connection; the outer catch reconnects.
                                throw new System.IO.IOException("Event connection closed by engine");
                            }
                            // Advances past the bytes just read, so the next Read asks only for
                            // the remaining size - i bytes.
                            i += read;	//all bytes read in for one packet, go to next
                        }
                    }
                    catch (Exception e)
                    {
                        // An exception carrying this socket timeout message is treated as quiet.
                        // The pass restarts on the same connection after 600 ms, and any bytes
                        // already read for this packet are dropped because i starts again at zero.
                        if (e.Message.Contains("connected party did not properly respond after a period of time"))
                        {
                            log.Info("No response from engine within EventMonitor timeout... ");
                            Thread.Sleep(600);
                            continue;
                        }
                        else
                        {
                            // Any other read failure goes to the outer catches, which close the
                            // connection and wait before reconnecting.
                            throw;
                        }
                    }

                    //break of for-loop, all bytes are read , convert them to unsigned ulong
                    #region Process Eventdata 

                    byte event_type = buffer[0];
                    // Fields are big-endian. Byte 0 is the event type and bytes 1-2 are the code;
                    // for example bytes 00 03 give 256*0+3 = 3.
                    ushort event_code = Convert.ToUInt16((256 * (buffer[1])) + buffer[2]);
                    // The top two bits of byte 3 give the length. For example byte 0x80 (128)
                    // gives 128 / 64 = 2, and byte 0xC5 (197) gives 3.
                    byte event_length = (byte)(buffer[3] / 64);
                    // Bytes 4-7 hold the timestamp, assembled most significant byte first like the
                    // data words below.
                    uint event_timestamp = Convert.ToUInt32((16777216 * (buffer[4])) + (65536 * (buffer[5])) + (256 * (buffer[6])) + buffer[7]);
                    ulong[] event_data = new ulong[3];
                    // The three data words come from bytes 8-11, 12-15 and 16-19, most significant
                    // byte first. For example bytes 00 00 01 02 give 256*1 + 2 = 258.
                    event_data[2] = Convert.ToUInt64(((ulong)16777216) * Convert.ToUInt32(buffer[16]) + (65536) * Convert.ToUInt32(buffer[17]) + (256) * Convert.ToUInt32(buffer[18]) + Convert.ToUInt32(buffer[19]));
                    event_data[1] = Convert.ToUInt64(((ulong)16777216) * Convert.ToUInt32(buffer[12]) + (65536) * Convert.ToUInt32(buffer[13]) + (256) * Convert.ToUInt32(buffer[14]) + Convert.ToUInt32(buffer[15]));
                    event_data[0] = Convert.ToUInt64(((ulong)16777216) * Convert.ToUInt32(buffer[8]) + (65536) * Convert.ToUInt32(buffer[9]) + (256) * Convert.ToUInt32(buffer[10]) + Convert.ToUInt32(buffer[11]));

                    // type, name and value only label the event. value is logged only for
                    // mechanical status, and in the maintenance group name and value decide which
                    // state event fires.
                    string engineStatus;
                    string type = "";
                    string name = "";
                    string value = "";
                    // Dispatch is first on event type, then on event code. Types and codes not
                    // listed fall through without any action.
                    switch (event_type)
                    {
                        case 0x01://mechanical
                            {
                                type = "mech";
                                switch (event_code)
                                {
                                    // Mechanical status: data word 0 is compared against specific
                                    // codes, each of which fires a state event. Afterwards the
                                    // engine is queried for its current status and mechanical
                                    // state, whatever the code was.
                                    case 0x0001://status
                                        {
                                            name = "status";
                                            ulong value0 = event_data[0];
                                            ulong value1 = event_data[1];
                                            // Logged as data word 1, an arrow, then data word 0.
                                            value = value1 + " --> " + value0;
                                            // These are independent ifs rather than else-ifs, but
                                            // all of them compare the same value against distinct
                                            // codes, so at most one matches.
                                            if (value0 == (ulong)0x048000f8)
                                            {
                                                MainController.EngineStatus.StateMachine.FireEngineStateEvent(MainController.EngineStatus.EngineEventID.WentStandby);
                               
                                            }
                                            if (value0 == (ulong)0xe6100208)
                                            {
                                                MainController.EngineStatus.StateMachine.FireEngineStateEvent(MainController.EngineStatus.EngineEventID.WentError, "Out of paper");
                                                // The 200 ms pause blocks this thread, so no further
                                                // packets are read until it ends.
                                                System.Threading.Thread.Sleep(200); //need to cope with the delay between out-of-paper and out-of-ink in the print state machine.
                                            }


                                            if (value0 == (ulong)0xea102a01)
                                            {
                                                // Both print-head codes also move the head-change
                                                // state to PH_REMOVED. The latch-status handler
                                                // later accepts that state as a starting point for
                                                // LATCH_CLOSED.
                                                MainController.EngineStatus.StateMachine.FireEngineStateEvent(MainController.EngineStatus.EngineEventID.WentMaint, "Unable to read Printhead QA");

                                                PrintHeadStatus.setState(PrintHeadStatus.HeadChangeStates.PH_REMOVED); //this hack sets the headchange to removed, after trying to print without head inserted
                                                log.Debug("Unable to read Printhead QA");
                                                log.Debug("Print Head State: Removed");
                                            }

                                            if (value0 == (ulong)0xee102a02)
                                            {
                                                MainController.EngineStatus.StateMachine.FireEngineStateEvent(MainController.EngineStatus.EngineEventID.WentMaint, "Printhead missing");

                                                PrintHeadStatus.setState(PrintHeadStatus.HeadChangeStates.PH_REMOVED); //this hack sets the headchange to removed, after trying to print without head inserted
                                                log.Debug("Printhead missing");
                                                log.Debug("Print Head State: Removed");
                                            }
                                            log.Info("Mech State Change:" + value);
                                            // These two engine-controller calls run on the monitor
                                            // thread. No further packets are read until they
                                            // return.
                                            engineStatus = Liberty.CyvoFen.NSControllerOneThread.Instance.GetPrintEngineController().GetEngineStatus();
                                            log.Debug("engine status: " + engineStatus);
                                            String mechState = Liberty.CyvoFen.NSControllerOneThread.Instance.GetPrintEngineController().GetMechState();
                                    
                                            // The match ignores case, so a status such as "Online"
                                            // also fires WentStandby. This can come right after a
                                            // WentStandby already fired for the status code above.
                                            if (engineStatus.ToUpper().Contains("ONLINE"))
                                            {
                                                MainController.EngineStatus.StateMachine.FireEngineStateEvent(MainController.EngineStatus.EngineEventID.WentStandby);
                                            }
                                            try
                                            {
                                                // The event always has at least the placeholder
                                                // handler, so this call does not hit a null
                                                // delegate.
                                                engineStateChangedEvent(engineStatus, mechState);
                                            }
                                            catch (Exception e)
                                            {
                                                log.Debug("Exception caught when firing engineStateChanged event: " + e.ToString());
                                                // The rethrow ends this pass in the general catch,
                                                // which closes the socket and reconnects after 5
                                                // seconds. A failing handler therefore costs the
                                                // connection.
                                                throw;
                                            }
                                            log.Debug("mech state: " + mechState + ":"+value0);


                                        }

                                        break;
                                    case 0x0002://power
                                        {
                                            name = "power";
                                            ulong value0 = event_data[0];

                                            // Only values 0 to 2 are named; any other value leaves
                                            // value empty.
                                            if (value0 <= 2 && value0 >= 0)
                                            {
                                                switch ((int)value0)
                                                {
                                                    case 0: value = "powerup";
                                                        break;
                                                    case 1: value = "powerup done";
                                                        break;
                                                    case 2: value = "powerdown";
                                                        // Of the three power values, only powerdown (2)
                                                        // reaches the engine state machine.
                                                        MainController.EngineStatus.StateMachine.FireEngineStateEvent(MainController.EngineStatus.EngineEventID.WentPowerDown);
                                                        log.Info("Printer State: SHUTDOWN");
                                                        break;
                                                }
                                            }
                                        }
                                        break;

                                    case 0x0003://job
                                        {

                                            name = "job";
                                            ulong value0 = event_data[0];
                                            // Data word 0 is 1 for begin and 0 for end. Other
                                            // values are ignored.
                                            if (value0 <= 1 && value0 >= 0)
                                            {
                                                switch ((int)value0)
                                                {

                                                    case 1: value = "begin";
                                                        log.Info("JOB START");

                                                        // WentPrinting is fired before subscribers hear of
                                                        // the job start.
                                                        MainController.EngineStatus.StateMachine.FireEngineStateEvent(MainController.EngineStatus.EngineEventID.WentPrinting, "JOB START");
                                                            try
                                                            {
                                                                // The call throws when no subscriber is attached,
                                                                // and so does a failing handler. Both are absorbed
                                                                // here so the job start does not drop the
                                                                // connection.
                                                                printJobStartedEvent();
                                                            }
                                                            catch (Exception e)
                                                            {
                                                            }
                                         
                                                        break;
                                                    case 0: value = "end";
                                                        Console.WriteLine("Job end event received");
                                                        // customJobEndEventReceieved counts job-done events
                                                        // from the 0x71 group that have already fired
                                                        // WentReady. A later job end here uses up one of
                                                        // those counts instead of firing WentReady a second
                                                        // time; with a count of 0 it fires WentReady itself.
                                                        if (Window1.instance.customJobEndEventReceieved > 0)
                                                            Window1.instance.customJobEndEventReceieved--;
                                                        else
                                                            MainController.EngineStatus.StateMachine.FireEngineStateEvent(MainController.EngineStatus.EngineEventID.WentReady, "Job end");
                                                        break;

                                                }
                                            }

                                        } //job
                                        break;
                                    case 0x0004://page
                                        {
                                            name = "page";
                                            ulong value0 = event_data[0];

                                            if (value0 <= 1 && value0 >= 0)
                                            {
                                                switch ((int)value0)
                                                {

                                                    case 1: value = "begin";
                                                        log.Debug("Page Begin event recieved: Printing...");
                                                        // Page begin keeps the engine in the printing state,
                                                        // with a reason string that names the page event.
                                                        MainController.EngineStatus.StateMachine.FireEngineStateEvent(MainController.EngineStatus.EngineEventID.WentPrinting, "Page begin");

                                                        break;
                                                    case 0: value = "end";
                                                      
                                                        // The counters are advanced before pageFinished
                                                        // runs, so it and the following state handling see
                                                        // this page already counted.
                                                        CurrentJob.lastPrintedLabelIndex++;
                                                        CurrentJob.notSavedLabelCount++;

                                                        MainController.PrintManagerSM.pageFinished();
                                                        // Page end fires WentPrinting too, since more pages
                                                        // of the job may follow. Leaving that state is
                                                        // driven by the job-end handling.
                                                        MainController.EngineStatus.StateMachine.FireEngineStateEvent(MainController.EngineStatus.EngineEventID.WentPrinting, "Page end");



                                                        break;

                                                }
                                            }
                                        }//page
                                        break;// page
                                    case 0x0005://error
                                        {
                                            name = "error";
                                            // Two error codes map to maintenance and to
                                            // clamshell-open. Every other error code puts the
                                            // engine into WentError.
                                            if (event_data[0] == 0xe2102b02)
                                            {
                                                MainController.EngineStatus.StateMachine.FireEngineStateEvent(MainController.EngineStatus.EngineEventID.WentMaint);
                                            } else if (event_data[0] == 0xea100801)
                                            {
                                                MainController.EngineStatus.StateMachine.FireEngineStateEvent(MainController.EngineStatus.EngineEventID.ClamshellOpened);
                                            }
                                            else 
                                            {
                                                MainController.EngineStatus.StateMachine.FireEngineStateEvent(MainController.EngineStatus.EngineEventID.WentError);
                                                log.Debug("Error event received from engine: ->WentError");
                                            }
                                        }//error
                                        break;
                                }//event_code
                            }
                            break;
                        case 0x02:
                            {
                                // Data-stream events only set the labels; nothing else happens for
                                // them.
                                type = "data stream";
                                switch (event_code)
                                {
                                    case 0x0001://job
                                        {
                                            name = "job";
                                            ulong value0 = event_data[0];

                                            if (value0 <= 1 && value0 >= 0)
                                            {
                                                switch ((int)value0)
                                                {

                                                    case 1: value = "begin";
                                                        break;
                                                    case 0: value = "end";
                                                        break;

                                                }
                                            }
                                        } //job
                                        break;
                                    case 0x0002://page
                                        {
                                            name = "page";

                                            ulong value0 = event_data[0];

                                            if (value0 <= 1 && value0 >= 0)
                                            {
                                                switch ((int)value0)
                                                {

                                                    case 1: value = "begin";
                                                        break;
                                                    case 0: value = "end";
                                                        break;

                                                }
                                            }

                                        }//page
                                        break;// page
                                }//event_code
                            }
                            break;// data stream
                        case 0x03://maintanence
                            {
                                type = "maintenance";
                                // The first switch names the maintenance routines. After it, a
                                // named event whose value is "end" fires WentEndMaint and one
                                // whose value is "begin" fires WentMaint, both carrying the name.
                                switch (event_code)
                                {
                                    case 0x0001://wipe

                                        {
                                            name = "wipe";
                                            ulong value0 = event_data[0];

                                            if (value0 <= 1 && value0 >= 0)
                                            {
                                                switch ((int)value0)
                                                {

                                                    case 1: value = "begin";
                                                        break;
                                                    case 0: value = "end";
                                                        break;
                                                }
                                            }
                                        }//wipe
                                        break;
                                    case 0x0003://job_start

                                        {
                                            name = "job start";
                                            ulong value0 = event_data[0];
                                            if (value0 <= 1 && value0 >= 0)
                                            {
                                                switch ((int)value0)
                                                {
                                                    case 1: value = "begin";
                                                        break;
                                                    case 0: value = "end";
                                                        break;
                                                }
                                            }

                                        }//job start
                                        break;
                                    case 0x0004://job_mid

                                        {
                                            name = "job mid";
                                            ulong value0 = event_data[0];
                                            if (value0 <= 1 && value0 >= 0)
                                            {
                                                switch ((int)value0)
                                                {
                                                    case 1: value = "begin";
                                                        break;
                                                    case 0: value = "end";
                                                        break;
                                                }
                                            }
                                        }//job mid
                                        break;
                                    case 0x0006://powerup

                                        {
                                            name = "powerup ";
                                            ulong value0 = event_data[0];

                                            if (value0 <= 1 && value0 >= 0)
                                            {
                                                switch ((int)value0)
                                                {
                                                    case 1: value = "begin";
                                                        break;
                                                    case 0: value = "end";
                                                        break;
                                                }
                                            }
                                        }//powerup
                                        break;
                                    case 0x0007://powerdown

                                        {
                                            name = "powerdown";
                                            ulong value0 = event_data[0];

                                            if (value0 <= 1 && value0 >= 0)
                                            {
                                                switch ((int)value0)
                                                {
                                                    case 1: value = "begin";
                                                        break;
                                                    case 0: value = "end";
                                                        break;
                                                }
                                            }
                                        }//powerdown
                                        break;
                                    case 0x0008://clear_color_mix

                                        {
                                            name = "clear_color_mix";
                                            ulong value0 = event_data[0];

                                            if (value0 <= 1 && value0 >= 0)
                                            {
                                                switch ((int)value0)
                                                {
                                                    case 1: value = "begin";
                                                        break;
                                                    case 0: value = "end";
                                                        break;
                                                }
                                            }
                                        }//clear_color_mix
                                        break;
                                    case 0x0009://user_recovery

                                        {
                                            name = "user_recovery";
                                            ulong value0 = event_data[0];

                                            if (value0 <= 1 && value0 >= 0)
                                            {
                                                switch ((int)value0)
                                                {
                                                    case 1: value = "begin";
                                                        break;
                                                    case 0: value = "end";
                                                        break;
                                                }
                                            }
                                        } //user_recovery
                                        break;
                                    case 0x0020:// roll_prep
                                    {

                                            name = "roll_prep";
                                            ulong value0 = event_data[0];

                                            if (value0 <= 1 && value0 >= 0)
                                            {
                                                switch ((int)value0)
                                                {
                                                    case 1: value = "begin";
                                                        break;
                                                    case 0: value = "end";
                                                        break;
                                                }
                                            }

                                        }//roll_prep
                                        break;
                                    case 0x0021:// roll_job_end
                                    {

                                            name = "roll_job_end";
                                            ulong value0 = event_data[0];

                                            if (value0 <= 1 && value0 >= 0)
                                            {
                                                switch ((int)value0)
                                                {
                                                    case 1: value = "begin";
                                                        break;
                                                    case 0: value = "end";
                                                        break;
                                                }
                                            }

                                        }//roll_job_end
                                        break;
                                    // Codes 2 and 5 leave name empty, so the begin/end check below
                                    // fires nothing for them. Code 5 is handled in the second
                                    // switch.
                                    case 0x0002:
                                        break;
                                    case 0x0005:
                                        break;

                                }//event_code

                                // A data word outside 0 and 1 leaves value empty, so a named
                                // routine fires nothing. Example: code 0x0001 with data word 0 of
                                // 0 gives name "wipe" and value "end", so WentEndMaint fires with
                                // "wipe".
                                if (!String.IsNullOrEmpty(name))
                                {
                                    if (value == "end") //when a maint end event is received, return to standby
                                    {
                                        MainController.EngineStatus.StateMachine.FireEngineStateEvent(MainController.EngineStatus.EngineEventID.WentEndMaint, name);
                                    }
                                    else if (value == "begin")
                                    {

                                        MainController.EngineStatus.StateMachine.FireEngineStateEvent(MainController.EngineStatus.EngineEventID.WentMaint, name);
                                    }
                                }
                                     

                                // This second switch runs after the begin/end check, so the
                                // standby codes it names never fire WentMaint or WentEndMaint. For
                                // example, code 0x0012 with data 1 only sets name "standby_flush"
                                // and value "begin". Only job done with value 0 fires anything,
                                // WentStandby.
                                switch (event_code)
                                {
                                    case 0x0010://standby_kws
                                        {
                                            name = "standby_kws";
                                            ulong value0 = event_data[0];

                                            if (value0 <= 1 && value0 >= 0)
                                            {
                                                switch ((int)value0)
                                                {
                                                    case 1: value = "begin";
                                                        break;
                                                    case 0: value = "end";
                                                        break;
                                                }
                                            }
                                        }//standby_kws
                                        break;

                                    case 0x0011:// standby_pinch
                                        {
                                            name = "standby_pinch";
                                            ulong value0 = event_data[0];

                                            if (value0 <= 1 && value0 >= 0)
                                            {
                                                switch ((int)value0)
                                                {
                                                    case 1: value = "begin";
                                                        break;
                                                    case 0: value = "end";
                                                        break;
                                                }
                                            }
                                        }//standby_pinch
                                        break;

                                    case 0x0012:// standby_flush
                                        {
                                            name = "standby_flush";
                                            ulong value0 = event_data[0];

                                            if (value0 <= 1 && value0 >= 0)
                                            {
                                                switch ((int)value0)
                                                {
                                                    case 1: value = "begin";
                                                        break;
                                                    case 0: value = "end";
                                                        break;
                                                }
                                            }
                                        }//standby_flush
                                        break;

                                    case 0x0013://standby_wipe
                                        {
                                            name = "standby_wipe";
                                            ulong value0 = event_data[0];

                                            if (value0 <= 1 && value0 >= 0)
                                            {
                                                switch ((int)value0)
                                                {
                                                    case 1: value = "begin";
                                                        break;
                                                    case 0: value = "end";
                                                        break;
                                                }
                                            }
                                        }//standby_wipe
                                        break;
                                    case 0x0014://standby_prep
                                        {
                                            name = "standby_prep";
                                            ulong value0 = event_data[0];

                                            if (value0 <= 1 && value0 >= 0)
                                            {
                                                switch ((int)value0)
                                                {
                                                    case 1: value = "begin";
                                                        break;
                                                    case 0: value = "end";
                                                        break;
                                                }
                                            }
                                        }//standby_prep
                                        break;
                                    case 0x0005: //job done
                                        {
                                            name = "job done";
                                            ulong value0 = event_data[0];

                                            if (value0 <= 1 && value0 >= 0)
                                            {
                                                switch ((int)value0)
                                                {
                                                    case 1: value = "begin";
                                                        break;
                                                    case 0: value = "end";
                                                        MainController.EngineStatus.StateMachine.FireEngineStateEvent(MainController.EngineStatus.EngineEventID.WentStandby);
                                                        break;
                                                }
                                            }
                                        }
                                        break;
                                }//event_code
                            }
                            break;//maint
                        case 0x04://service station sled
                            {
                                type = "service station sled";
                                // Sled events only label the movement, except for the state
                                // changes made inside move_major and wiper_spin.
                                switch (event_code)
                                {
                                    case 0x0001://move_major

                                        {
                                            name = "move_major";
                                            ulong value0 = event_data[0];

                                            if (value0 <= 1 && value0 >= 0)
                                            {
                                                switch ((int)value0)
                                                {
                                                    case 1: value = "begin";
                                                        break;
                                                    case 0: value = "end";
                                                        break;
                                                }
                                            }

                                            // Data word 1 picks the destination and is prefixed to
                                            // the begin/end text. Wipe (3) fires WentMaint and
                                            // eject (4) fires ClamshellOpened whether the move is
                                            // beginning or ending. Example: data words 1 and 3
                                            // give "move to wipe begin" together with WentMaint.
                                            value0 = event_data[1];
                                            if (value0 <= 4 && value0 >= 0)
                                            {
                                                switch ((int)value0)
                                                {
                                                    case 0: value = "move to home " + value;
                                                        break;
                                                    case 1: value = "move to cap " + value;
                                                        break;
                                                    case 2: value = "move to print " + value;
                                                        break;
                                                    case 3: value = "move to wipe " + value;
                                                        MainController.EngineStatus.StateMachine.FireEngineStateEvent(MainController.EngineStatus.EngineEventID.WentMaint);

                                                        break;
                                                    case 4: value = "eject " + value;
                                                        MainController.EngineStatus.StateMachine.FireEngineStateEvent(MainController.EngineStatus.EngineEventID.ClamshellOpened);
                                                        break;
                                                }
                                            }

                                        }//move_major
                                        break;
                                    case 0x0002://move_horizontal

                                        {
                                            name = "move_horizontal";
                                            ulong value0 = event_data[0];

                                            if (value0 <= 1 && value0 >= 0)
                                            {
                                                switch ((int)value0)
                                                {
                                                    case 1: value = "begin";
                                                        break;
                                                    case 0: value = "end";
                                                        break;
                                                }
                                            }

                                        }// move_horizontal
                                        break;
                                    case 0x0003://move_vertical

                                        {
                                            name = "move_vertical";
                                            ulong value0 = event_data[0];

                                            if (value0 <= 1 && value0 >= 0)
                                            {
                                                switch ((int)value0)
                                                {
                                                    case 1: value = "begin";
                                                        break;
                                                    case 0: value = "end";
                                                        break;
                                                }
                                            }

                                        }// move_vertical
                                        break;
                                    case 0x0004://wiper spin

                                        {
                                            name = "wiper_spin";
                                            ulong value0 = event_data[0];

                                            if (value0 <= 1 && value0 >= 0)
                                            {
                                                switch ((int)value0)
                                                {
                                                    case 1: value = "begin";
                                                        break;
                                                    case 0: value = "end";
                                                        // The end of a wiper spin closes maintenance through
                                                        // WentEndMaint. The begin of a spin changes no
                                                        // state.
                                                        MainController.EngineStatus.StateMachine.FireEngineStateEvent(MainController.EngineStatus.EngineEventID.WentEndMaint);
                                                        break;
                                                }
                                            }

                                        }// spin
                                        break;
                                }//event_code
                            }
                            break;// sled
                        case 0x05://ink system
                            {
                                type = "ink system";
                                switch (event_code)
                                {
                                    case 0x0001://pump

                                        {
                                            name = "pump";
                                            ulong value0 = event_data[0];
                                            // A pump value of 0 sets Window1.pumpStoppedEvent,
                                            // releasing code that waits on that handle; other
                                            // values do nothing.
                                            if (value0 == 0)
                                            {
                                                Window1.pumpStoppedEvent.Set();
                                            }
                                        }// pump
                                        break;
                                    case 0x0002: //valve_pos
                                        name = "valve_pos";
                                        break;
                                    case 0x0010://tank_status

                                        {
                                            name = "tank_status";
                                            log.Debug("Tank Status Event");
                                            ulong value0 = event_data[0];
                                            ulong value1 = event_data[1];
                                            ulong value2 = event_data[2];
                                            // The three data words are five-colour bitmasks. Word
                                            // 0 marks missing or replaced tanks, word 1 tanks out
                                            // of ink and word 2 tanks running low; each is decoded
                                            // in colors order.
                                            bool[] missing_or_replaced = decodeColorBitmask(value0);
                                            log.Info("Missing: " +
                                                (missing_or_replaced[0] ? colors[0] : " ") +
                                                (missing_or_replaced[1] ? colors[1] : " ") +
                                                (missing_or_replaced[2] ? colors[2] : " ") +
                                                (missing_or_replaced[3] ? colors[3] : " ") +
                                                (missing_or_replaced[4] ? colors[4] : " "));


                                            bool[] inkOut = decodeColorBitmask(value1);
                                            bool[] inkLow = decodeColorBitmask(value2); 
                                            
                                            // Any out-of-ink bit takes precedence: the engine goes
                                            // to WentError, one error per empty colour is posted,
                                            // and the low-ink flags are not reported. Example:
                                            // word 1 of 0x01 sets only inkOut[4], giving a single
                                            // error naming colors[4].
                                            if (value1 > 0)
                                            {
                                                log.Warn("Printer State: INK_OUT");

                                                MainController.EngineStatus.StateMachine.FireEngineStateEvent(MainController.EngineStatus.EngineEventID.WentError, "Ink out");

                                                for (int kk=0; kk<5; kk++)
                                                {
                                                    if(inkOut[kk])
                                                        NotificationBar.Instance.AddError(Properties.LocalStrings.Out_of_Ink, colors[kk]+Properties.LocalStrings.ink_tank_is_running_out_of_ink, true);
                                                }


                                            }

                                            else
                                            {

                                                // With no tank out, the event is taken as a tank
                                                // replacement: an info notification, WentMaint, and
                                                // then an error for each colour still marked low.
                                                // Example: word 2 of 4 sets inkLow[2] and posts a
                                                // running-low error for colors[2].
                                                NotificationBar.Instance.AddInfo(Properties.LocalStrings.Ink_tank_replaced, Properties.LocalStrings.Ink_tank_replaced);

                                                log.Debug("Ink tank replaced.");
                                                MainController.EngineStatus.StateMachine.FireEngineStateEvent(MainController.EngineStatus.EngineEventID.WentMaint, Properties.LocalStrings.Ink_tank_replaced1);
                                                log.Debug("Out: " +
                                                                    (inkOut[0] ? colors[0] : " ") +
                                                                    (inkOut[1] ? colors[1] : " ") +
                                                                    (inkOut[2] ? colors[2] : " ") +
                                                                    (inkOut[3] ? colors[3] : " ") +
                                                                    (inkOut[4] ? colors[4] : " "));

                                                log.Debug("Low: " +
                                                                      (inkLow[0] ? colors[0] : " ") +
                                                                  (inkLow[1] ? colors[1] : " ") +
                                                                  (inkLow[2] ? colors[2] : " ") +
                                                                  (inkLow[3] ? colors[3] : " ") +
                                                                  (inkLow[4] ? colors[4] : " "));

                                 

                                                // Runs only on the replacement path, so low-ink
                                                // errors are posted when no tank is out.
                                                for (int kk = 0; kk < 5; kk++)
                                                {
                                                    if (inkLow[kk])
                                                        NotificationBar.Instance.AddError(Properties.LocalStrings.Out_of_Ink, colors[kk] + Properties.LocalStrings.Inktank_is_running_low, true);
                                                }
                                            }


                                        }// tank_status
                                        break;

                                    case 0x0030://tank_removed
                                        {
                                            name = "tank_removed";
                                            // Data word 0 indexes colors directly, so it names the
                                            // removed tank by its position 0 to 4 in that array.
                                            NotificationBar.Instance.AddError(Properties.LocalStrings.Ink_tank_removed1, Properties.LocalStrings.Ink_tank_removed + colors[event_data[0]], true);
                                            
                                            // A removed tank puts the engine into maintenance
                                            // after the error is posted.
                                            MainController.EngineStatus.StateMachine.FireEngineStateEvent(MainController.EngineStatus.EngineEventID.WentMaint);
                            

                                        }
                                        break;

                                    case 0x0031://tank_inserted
                                        {
                                            name = "tank_inserted";
                                            // Reads the current ink status and the engine's QA
                                            // string, then parses tank serial numbers from that
                                            // string by colour.
                                            long[,] inkCodes = Liberty.CyvoFen.NSControllerOneThread.Instance.GetConsumables().GetInkStatus();

                                            String qa = Liberty.CyvoFen.NSControllerOneThread.Instance.GetPrintEngineController().IDS_QA();

                                            Dictionary<string, string> serials = HelperUtils.parseInkTankSerialNumbers(qa);

                                            // One replacement check per tank is queued for the
                                            // database handler, each with the same ink status
                                            // array. If a colour is missing from the parsed
                                            // serials, the indexer throws KeyNotFoundException,
                                            // and the outer catch handles it by reconnecting.
                                            SQLiteLogHandler.DBQ.Enqueue(new CheckInkReplacementParameters(SQLiteLogHandler.KEY_INK_C, serials["Cyan"], inkCodes));
                                            SQLiteLogHandler.DBQ.Enqueue(new CheckInkReplacementParameters(SQLiteLogHandler.KEY_INK_M, serials["Magenta"], inkCodes));
                                            SQLiteLogHandler.DBQ.Enqueue(new CheckInkReplacementParameters(SQLiteLogHandler.KEY_INK_Y, serials["Yellow"], inkCodes));
                                            SQLiteLogHandler.DBQ.Enqueue(new CheckInkReplacementParameters(SQLiteLogHandler.KEY_INK_K1, serials["Black1"], inkCodes));
                                            SQLiteLogHandler.DBQ.Enqueue(new CheckInkReplacementParameters(SQLiteLogHandler.KEY_INK_K2, serials["Black2"], inkCodes));

                                            NotificationBar.Instance.AddInfo(Properties.LocalStrings.Ink_tank_replaced, Properties.LocalStrings.Ink_tank_replaced);


                                        }
                                        break;

                                    case 0x0020://deprime
                                        {
                                            name = "deprime";
                                            // Depriming puts the engine into maintenance; priming
                                            // below changes only the head-change state.
                                            MainController.EngineStatus.StateMachine.FireEngineStateEvent(MainController.EngineStatus.EngineEventID.WentMaint);


                                        }
                                        break;
                                        
                                    case 0x0021://prime
                                        {
                                            name = "prime";

                                            // Priming only completes a head change that has
                                            // reached LATCH_CLOSED. With data words 0 and 1 both
                                            // zero, the state advances to PRIME_FINISHED; any
                                            // other head state or data leaves it unchanged.
                                            if (PrintHeadStatus.getState() == PrintHeadStatus.HeadChangeStates.LATCH_CLOSED)
                                            {
                                                if (event_data[0] == 0 && event_data[1] == 0) //no err code, priming finished
                                                {
                                                    log.Debug("setting state PRIME_FINISHED");
                                                    PrintHeadStatus.setState(PrintHeadStatus.HeadChangeStates.PRIME_FINISHED);
                                                }
                                            }
                                        }
                                        break;
                                    case 0x0022://pressure_prime
                                    {
                                        name = "pressure_prime";
                                    }
                                        break;
                                    case 0x0023://flush
                                        {
                                            name = "flush";
                                        }
                                        break;
                                }//event_code
                            }
                            break; //Ink_System
                        case 0x06://printhead
                            {
                                type = "printhead";
                                switch (event_code)
                                {
                                    case 0x0001://latch_status
                                        {
                                            name = "latch_status";
                                            log.Debug("latch status event");

                                            // Head-change sequence: from PH_REMOVED or
                                            // PH_RELEASED, a latch-closed event (data word 1)
                                            // moves to LATCH_CLOSED and queues a print-head serial
                                            // check, and a clean prime later moves to
                                            // PRIME_FINISHED. In any other head state this event
                                            // is ignored.
                                            if (PrintHeadStatus.getState() == PrintHeadStatus.HeadChangeStates.PH_REMOVED || PrintHeadStatus.getState() == PrintHeadStatus.HeadChangeStates.PH_RELEASED)
                                            {
                                                if (event_data[0] == 0x1) //latch closed?
                                                {
                                                    log.Debug("setting state LATCH_CLOSED");
                                                    PrintHeadStatus.setState(PrintHeadStatus.HeadChangeStates.LATCH_CLOSED);

                                                    // The serial number is fetched from the engine on
                                                    // this thread, and only the check itself is queued.
                                                    SQLiteLogHandler.DBQ.Enqueue(new CheckPartReplacementParameters(SQLiteLogHandler.KEY_PRINTHEAD, Liberty.CyvoFen.NSControllerOneThread.Instance.GetPrintEngineController().GetPrintheadSerialNumber()));
                                                }
                                            }
                                            

                                        }
                                        break;
                                    case 0x0002://latch_release
                                        {
                                            name = "latch_release";
                                            log.Debug("latch release event");
                                            // A data word of 0 starts a head change: the engine
                                            // enters maintenance and the head state becomes
                                            // PH_RELEASED, which lets the next latch-closed event
                                            // advance it.
                                            if (event_data[0] == 0x0) //latch release?
                                            {
                                                log.Debug("setting state PH_RELEASED");
                                                MainController.EngineStatus.StateMachine.FireEngineStateEvent(MainController.EngineStatus.EngineEventID.WentMaint);
                                              
                                                PrintHeadStatus.setState(PrintHeadStatus.HeadChangeStates.PH_RELEASED);
                                            }
                                        }
                                        break;
                                    case 0x0003://pen_status
                                        name = "pen_status";
                                        break;
                                    case 0x0004://pen_test
                                        name = "pen_test";
                                        break;
                                    case 0x0005://spit
                                        name = "spit";
                                        break;
                                }//event_code
                            }
                            break;
                        case 0x07://spit
                            {
                                type = "unused";
                            }
                            break;
                        case 0x08:
                            {
                                type = "consumables";
                                switch (event_code)
                                {
                                    case 0x0001://ink_level
                                        {
                                            name = "ink_level";
                                            
                                            // Data words 0 and 1 are handed to the GUI as two ints
                                            // and logged as "first -> second%". inkLevelUpdated is
                                            // then set for any waiter.
                                            GUIInterface.Instance.setInkLevel((int)event_data[0], (int)event_data[1]);
                                            GUIInterface.inkLevelUpdated.Set();
                                            log.Debug("Ink tank gauge updated: " + (int)event_data[0] + " -> " + (int)event_data[1] + "%");
                                        }
                                        break;
                                }//event_code
                            }
                            break;
                        case 0x09:
                            {
                                type = "cutter";
                                switch (event_code)
                                {
                                    // Codes 1 and 2 share one handler. A cut is relayed to the
                                    // applicator only when the applicator is enabled.
                                    case 0x0001://cut
                                    case 0x0002://cut
                                        name = "cut";

                                        if (ApplicatorOptions.isApplicatorEnabled)
                                        {
                                            ApplicatorController.Instance.relayCommand(ApplicatorController.Command.MEDIA_CUT);
                                        }
                                    break;
                                    // Codes 3 to 5 clear name and trigger nothing.
                                    case 0x0003://experimental cut
                                        name = "";
                                        break;
                                    case 0x0004://print cut mark
                                        name = "";

                                        
                                        break;
                                    case 0x0005://read cutter
                                        name = "";
                                        break;
                                }//event_code   
                            }
                            break;
                        case 0x0A://tilt sensor
                            {
                                type = "tilt sensor";
                                // Tilt events are only logged.
                                log.Debug("TILT EVENT in EventMonitor");
                            }
                            break;
                        case 0x0B://PJL
                            {
                                type = "pjl";
                                switch (event_code)
                                {
                                    case 0x0001://status
                                        {
                                            name = "status";
                                        }
                                        break;

                                }
                            }
                            break;
                        case 0x0C://GPIO
                            {
                                type = "gpio";
                                switch (event_code)
                                {
                                    case 0x0001://input
                                        {
                                            name = "input";
                                        }
                                        break;

                                    case 0x0002://output
                                        name = "output";
                                        // Output events matter only while the engine state machine
                                        // is in Restarting, where they move it to maintenance.
                                        if (MainController.EngineStatus.StateMachine.SMEngineStateInfo.currentState == MainController.EngineStatus.EngineStateID.Restarting)
                                        {
                                            MainController.EngineStatus.StateMachine.FireEngineStateEvent(MainController.EngineStatus.EngineEventID.WentMaint);
                                        }
                                        break;
                                }//event_code
                            }
                            break;
                        case 0x0D://Servo
                            {
                                type = "servo";
                                switch (event_code)
                                {
                                    case 0x0010://velocity_move
                                        name = "vel_move";
                                        break;
                                    case 0x0011://position_move
                                        name = "pos_move";
                                        break;
                                    case 0x0012://pwm_move
                                        name = "pwm_move";
                                        break;
                                    case 0x0020://notify_stopped
                                        name = "stopped";
                                        break;
                                    case 0x0021://notify_fault
                                        name = "fault";
                                        break;
                                    case 0x0022://notify_error
                                        name = "error";
                                        break;
                                }//event code
                            }
                            break;
                        case 0x71:
                            // Type 0x71 sets no type or name label; each code acts on the state
                            // machines directly.
                            switch (event_code)
                            {
                                case 0x0001://job_done
                                    // Counted so that the following mechanical job end skips its
                                    // own WentReady. The counter is shared with the job handler in
                                    // the mechanical group.
                                    Window1.instance.customJobEndEventReceieved++;
                                    MainController.EngineStatus.StateMachine.FireEngineStateEvent(MainController.EngineStatus.EngineEventID.WentReady, "Job end");
                                    break;
                                case 0x0002://insufficient_media
                                    Console.WriteLine("OEM event 0x71 (2) received");
                                    // Insufficient media fires WentR2R_Timeout on the paper
                                    // manager's state machine and sets firstJobinR2R.
                                    MainController.PaperManager.getPaperManagerSM().Fire(MainController.PaperManager.PaperEventID.WentR2R_Timeout);
                                    MainController.PaperManager.firstJobinR2R = true;
                                    break;
                                case 0x0003://intervented_pause
                                    // Pause and unpause are fired on both the print manager and
                                    // the engine state machines, print manager first.
                                    MainController.PrintManagerSM.FirePrintStateEvent(MainController.PrintManagerSM.PrintEventID.WentPaused);
                                    MainController.EngineStatus.StateMachine.FireEngineStateEvent(MainController.EngineStatus.EngineEventID.WentPaused);
                                    break;
                                case 0x0004://intervened_unpause
                                    MainController.PrintManagerSM.FirePrintStateEvent(MainController.PrintManagerSM.PrintEventID.WentUnPaused);
                                    MainController.EngineStatus.StateMachine.FireEngineStateEvent(MainController.EngineStatus.EngineEventID.WentUnPaused);
                                    break;
                                  case 0x0005:
                                     // Only the print manager hears about a missed job end; the
                                     // engine state is left as it is.
                                     MainController.PrintManagerSM.FirePrintStateEvent(MainController.PrintManagerSM.PrintEventID.WentMissedJobEnd);
                                     break;


                                case 0x0006: //custom_maintence_begin:
                                    // Custom maintenance begin and end map to WentMaint and
                                    // WentEndMaint, both with the reason "CUSTOM MAINT".
                                    MainController.EngineStatus.StateMachine.FireEngineStateEvent(MainController.EngineStatus.EngineEventID.WentMaint, "CUSTOM MAINT");
                                    break;
                                case 0x0007://custom_maintence_end
                                    MainController.EngineStatus.StateMachine.FireEngineStateEvent(MainController.EngineStatus.EngineEventID.WentEndMaint, "CUSTOM MAINT");
                                    break;
                            }
                            break;
                        case 0xFE:
                            {
                                // Client and event-log types only set the label.
                                type = "client";
                            }
                            break;

                        case 0xFF:
                            {
                                type = "event log";
                            }
                            break;


                    }//end switch event_type

                    #endregion
                }
                catch (ThreadInterruptedException tie)
                {
                    // An interrupt from StopEventMonitor or from the GetStream step ends the outer
                    // loop after this pass.
                    finished = true;
                }
                catch (System.IO.IOException ioe)
                {
                    // Logged only while connected. connected is left as it was, so when it is
                    // still true the next pass skips connecting, fails in GetStream on the fresh
                    // client, and only then reconnects.
                    if (connected)
                    {
                        log.Debug("IOException : " + ioe.ToString());
                    }
                    stream.Close();

                    if (EventMonitorSocket != null)
                    {
                        EventMonitorSocket.Close();
                        // Setting the socket to null makes the next pass create a new client
                        // before it does anything else.
                        EventMonitorSocket = null;
                    }
                    // Waits 5 seconds before the next pass rebuilds the socket.
                    Thread.Sleep(5000);                                        

                }
                catch (System.Net.Sockets.SocketException se)
                {
                    // Socket errors that reach this point are logged at error level. The socket is
                    // shut down in both directions, closed, and dropped for the next pass to
                    // recreate.
                    log.Error(se.ToString());
                    stream.Close();

                    EventMonitorSocket.Client.Shutdown(SocketShutdown.Both);

                    if (EventMonitorSocket != null)
                    {
                        EventMonitorSocket.Close();
                        EventMonitorSocket = null;                        
                    }
                    Thread.Sleep(5000);
                }
                catch (InvalidOperationException ioe)
                {
                    // Same close, drop and 5-second wait as for I/O errors, logged at debug level.
                    log.Debug("InvalidOperationException: " + ioe.ToString());

                    stream.Close();

                    if (EventMonitorSocket != null)
                    {
                        EventMonitorSocket.Close();
                        EventMonitorSocket = null;                        
                    }
                    Thread.Sleep(5000);
                }
                catch (Exception e)
                {
                    // Catches everything else, including exceptions from state machines,
                    // subscribers, notifications and the database queue during dispatch. stream is
                    // null-checked here because the failure may come before a stream was obtained.
                    if (stream != null)
                    {
                        stream.Close();
                    }
                    log.Debug("Exception in EventMonitor: " + e.ToString());

                    if (EventMonitorSocket != null)
                    {
                        EventMonitorSocket.Close();
                        EventMonitorSocket = null;                        

                    }
                    // After the wait, the next pass recreates the socket; connected is not changed
                    // here either.
                    Thread.Sleep(5000);

                }//end catches
                #pragma warning restore CS0168 // The variable 'e' is declared but never used
            }//end while
        }//end EventMonitor


        #region helpers

        /// <summary>
        /// Turns the low five bits of a mask into flags, highest first: 16 sets result[0], 8
        /// result[1], 4 result[2], 2 result[3] and 1 result[4], matching the colors order. Each
        /// step subtracts the bit's value when the remainder allows it. Example: 18 gives 18-16=2,
        /// skips 8 and 4, then 2-2=0 and skips 1, so indexes 0 and 3 are flagged.
        /// </summary>
        private bool[] decodeColorBitmask(ulong codeUINT)
        {
            // The value is cast to int before the subtractions. For masks 0 to 31 each flag equals
            // one bit of the value.
            int code = (int)codeUINT;
            bool[] result = new bool[5];
            if (code - 16 >= 0)
            {

                result[0] = true; code = code - 16;
            }
            else result[0] = false;

            if (code - 8 >= 0)
            {

                result[1] = true; code = code - 8;
            }
            else result[1] = false;

            if (code - 4 >= 0)
            {
                result[2] = true;
                code = code - 4;
            }
            else result[2] = false;

            if (code - 2 >= 0)
            {
                result[3] = true;
                code = code - 2;
            }
            else result[3] = false;

            if (code - 1 >= 0)
            {
                result[4] = true;
                code = code - 1;
            }
            else result[4] = false;

            // Always returns five flags, one per entry of colors.
            return result;
        }

        #endregion
    }//end class


}//end namespace
