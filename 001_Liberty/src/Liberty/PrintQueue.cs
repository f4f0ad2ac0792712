/*
 * Keeps a lock-guarded queue of print jobs and a ZJParser whose status events are printed to the
 * console. Enqueuing a job signals two wait handles and fires a print-state event. Dispose queues
 * a null job, waits for any dispatcher thread to finish, then closes the handle.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
namespace Liberty
{
    // Encapsulates thread-safe use of a queue.
    // Uses a standard Monitor and also an EventWaitHandle that is used to signal
    // the dispatcher thread to check the queue.
    class PrintQueue : IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger("Application");
        /// <summary>
        /// An AutoResetEvent lets one waiting thread through per Set and then resets, so a Set made
        /// while nobody waits stays pending until the next wait.
        /// </summary>
        public EventWaitHandle wh = new AutoResetEvent(false);
        public object locker = new object();
        public Queue<PrintJob> jobQueue = new Queue<PrintJob>();
        private object CIS_locker = new object();

        private Thread dispatcher;
        int X_offset = 0;
        bool isPaperSensorOn = false;
        ZJParser parser;

        private static PrintQueue _instance;
        public static PrintQueue Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new PrintQueue();
                }
                return _instance;
            }
        }

        public PrintQueue()
        {
            // Because the constructor assigns the static field, Instance returns the most recently
            // constructed queue, even one built directly with new.
            _instance = this;
            log.Debug("PrintQueue() constructor started");
            parser = new ZJParser();
            log.Debug("ZJParser() instance created");
            // Only this parser is subscribed; a parser passed to SetParser gets no handler.
            parser.statusInfo += new StatusInfo(ParserEventChange);
        }

        // Adds a job to the queue. 
        public void EnqueueJob(PrintJob job)
        {
            log.Info("print processor queuing job...");
            int length = 0;
            lock (locker)
            { 
                jobQueue.Enqueue(job);
                // The count is read inside the lock so the logged length reflects the queue right
                // after this job was added.
                length = jobQueue.Count;
            }
            // Both signals are raised after the lock is released.
            ApplicatorController.newJobRecieved.Set();
            wh.Set();
            MainController.PrintManagerSM.FirePrintStateEvent(MainController.PrintManagerSM.PrintEventID.WentDequeue, null);
            log.Debug("print queue job queuing finished... Queue length = " + length);
        }

        public void ClearAllJob()
        {
            log.Info("print processor removing all job...");
            lock (locker)
            {
                // No handle is reset here, so a pending signal on wh can still wake a waiter on an
                // empty queue.
                jobQueue.Clear();
            }
        }

        public void Dispose()
        {
            // Enqueue a null job to signal the end
            EnqueueJob(null);
            // Join blocks the caller until the dispatcher thread exits.
            if (dispatcher != null)
                dispatcher.Join();
            wh.Close();
        }

        public void pause()
        {
            parser.pause();
        }

        public void resume()
        {
            parser.resume();
        }

        public void ParserEventChange(ParserEvent parserEvent)
        {
            Console.WriteLine("Parser event occured: " + parserEvent.Type + " value = " + parserEvent.Arg);
        }


        internal void SetParser(Parser p)
        {
            // The cast throws InvalidCastException if p is not a ZJParser.
            parser = (ZJParser)p;
        }

        internal void SetPaperSensorOff()
        {
            isPaperSensorOn = false;
        }

        internal void SetPaperSensorOn()
        {
            isPaperSensorOn = true;
        }

        internal bool GetPaperSensorState()
        {
            return isPaperSensorOn;
        }
    }
}
