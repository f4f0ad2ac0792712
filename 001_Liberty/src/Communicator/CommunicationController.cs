using System;
using System.Threading;
using Liberty;

namespace Communicator
{
    /// <summary>
    /// Sends the engine items one at a time from its own thread, lowest priority value first and
    /// in arrival order within a priority. The connection is opened when the first item is
    /// taken (not in the constructor: InitializationFunctions sends through the owner's field,
    /// which is set only once the constructor has returned), at once by Restart, and again
    /// whenever it has dropped. Each connect runs the communicator's InitializationFunctions on
    /// this thread before any queued item goes out.
    /// </summary>
    public class CommunicationController
    {
        public readonly CyvoFenCommunicator comComponent;

        private readonly EngineLogger log;
        private readonly ConcurrentPriorityQueue<NS_CommandBase, int> queue = new ConcurrentPriorityQueue<NS_CommandBase, int>();
        private readonly AutoResetEvent newItem = new AutoResetEvent(false);
        private readonly object sync = new object();
        private volatile bool running;
        private volatile Thread worker;

        public CommunicationController(CyvoFenCommunicator communicator, EngineLogger log)
        {
            this.comComponent = communicator;
            this.log = log;
            Start(false);
        }

        /// <summary>
        /// Queues the item and, when it expects an answer, waits for it up to the item's time-out.
        /// Returns the answer, "" for an NS_Command (not waited for), or Communicator.TimeoutMessage.
        /// Called from the sending thread itself (from InitializationFunctions), the item is sent
        /// at once on the current connection.
        /// </summary>
        public string SendCommand(NS_CommandBase cmd)
        {
            cmd.Deadline = DateTime.UtcNow.AddMilliseconds(cmd.Timeout);
            if (Thread.CurrentThread == worker)
            {
                if (!comComponent.CheckConnection())
                {
                    return cmd.ExpectsReply ? Communicator.TimeoutMessage : "";
                }
                return comComponent.Execute(cmd, cmd.Deadline);
            }
            if (!running)
            {
                return cmd.ExpectsReply ? Communicator.TimeoutMessage : "";
            }
            queue.Enqueue(cmd, cmd.Priority);
            newItem.Set();
            if (!cmd.ExpectsReply)
            {
                return "";
            }
            if (!cmd.Done.Wait(cmd.Timeout))
            {
                return Communicator.TimeoutMessage;
            }
            return cmd.Result;
        }

        /// <summary>
        /// Drops the connection and the sending thread, then starts them again: the new
        /// connection is opened at once, running InitializationFunctions.
        /// </summary>
        public void Restart()
        {
            lock (sync)
            {
                EngineLogger.Info("Communication restarting");
                Stop();
                Start(true);
            }
        }

        /// <summary>
        /// Ends the sending thread and closes the connection. Items still queued are answered
        /// with Communicator.TimeoutMessage; later items get it at once, until Restart.
        /// </summary>
        public void Stop()
        {
            lock (sync)
            {
                Thread stopping = worker;
                if (stopping == null)
                {
                    return;
                }
                running = false;
                worker = null;
                newItem.Set();
                comComponent.Disconnect();
                stopping.Join();

                NS_CommandBase cmd;
                while (queue.TryDequeue(out cmd))
                {
                    cmd.Complete(cmd.ExpectsReply ? Communicator.TimeoutMessage : "");
                }
                EngineLogger.Info("Communication stopped");
            }
        }

        private void Start(bool connectNow)
        {
            running = true;
            Thread thread = new Thread(() => Run(connectNow));
            thread.Name = "Engine communication";
            thread.IsBackground = true;
            worker = thread;
            thread.Start();
        }

        private void Run(bool connectNow)
        {
            try
            {
                if (connectNow)
                {
                    comComponent.Connect();
                }
                while (running)
                {
                    NS_CommandBase cmd;
                    if (!queue.TryDequeue(out cmd))
                    {
                        newItem.WaitOne();
                        continue;
                    }
                    Process(cmd);
                }
            }
            finally
            {
                comComponent.Disconnect();
            }
        }

        private void Process(NS_CommandBase cmd)
        {
            string result = cmd.ExpectsReply ? Communicator.TimeoutMessage : "";
            try
            {
                // A caller whose wait is over has already been given the time-out.
                if (cmd.ExpectsReply && DateTime.UtcNow >= cmd.Deadline)
                {
                    return;
                }
                if (comComponent.CheckConnection() || comComponent.Connect())
                {
                    result = comComponent.Execute(cmd, cmd.Deadline);
                }
            }
            catch (Exception e)
            {
                EngineLogger.Error("Error while sending to the engine: " + cmd.Command + ", ex: " + e);
            }
            finally
            {
                cmd.Complete(result);
            }
        }
    }
}
