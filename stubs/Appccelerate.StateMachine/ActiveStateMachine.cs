// Stand-in for Appccelerate.StateMachine's ActiveStateMachine: a state machine that runs events on its own worker thread.
using System;
using System.Threading;
using Appccelerate.StateMachine.Machine;

namespace Appccelerate.StateMachine
{
    /// <summary>
    /// Fire only queues the event and returns. Start begins a background thread (named after the
    /// machine) that runs the queued events one at a time in the order they were fired; events
    /// fired by an action are run after it. Events fired before Start, or after Stop, wait in the
    /// queue until Start.
    /// </summary>
    public class ActiveStateMachine<TState, TEvent> : StateMachine<TState, TEvent>
    {
        private readonly object runLock = new object();
        private Thread worker;

        public ActiveStateMachine(string name)
            : base(name)
        {
        }

        internal override bool IsRunning
        {
            get { return worker != null; }
        }

        public void Start()
        {
            lock (sync)
            {
                CheckInitialized();
                if (IsRunning)
                {
                    return;
                }
                worker = new Thread(RunQueue) { Name = name, IsBackground = true };
                worker.Start();
            }
        }

        /// <summary>
        /// Does not wait: the event being run finishes on the worker thread, which then ends.
        /// Later events stay queued until Start.
        /// </summary>
        public void Stop()
        {
            lock (sync)
            {
                worker = null;
                Monitor.PulseAll(sync);
            }
        }

        public void Fire(TEvent evnt)
        {
            lock (sync)
            {
                queue.Enqueue(evnt);
                Monitor.PulseAll(sync);
            }
        }

        /// <summary>
        /// The worker loop. A worker ends once it is no longer the machine's worker (Stop). runLock
        /// is held from taking an event until it is done, so after a quick Stop and Start the new
        /// worker waits for the old one's event and the order is kept.
        /// </summary>
        private void RunQueue()
        {
            Thread self = Thread.CurrentThread;
            while (true)
            {
                lock (runLock)
                {
                    TEvent next;
                    lock (sync)
                    {
                        while (worker == self && queue.Count == 0)
                        {
                            Monitor.Wait(sync);
                        }
                        if (worker != self)
                        {
                            return;
                        }
                        next = queue.Dequeue();
                    }
                    core.Fire(next);
                }
            }
        }
    }
}
