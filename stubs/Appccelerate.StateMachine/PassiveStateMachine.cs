// Stand-in for Appccelerate.StateMachine's PassiveStateMachine: a state machine that runs events on the thread that fires them.
using System;
using Appccelerate.StateMachine.Machine;

namespace Appccelerate.StateMachine
{
    /// <summary>
    /// Fire runs the event on the calling thread before it returns. An event fired while the
    /// machine is already running one (from an action, or from another thread) is queued and run
    /// afterwards by the thread that is running, never re-entrantly. Events fired before Start
    /// wait in the queue until Start.
    /// </summary>
    public class PassiveStateMachine<TState, TEvent> : StateMachine<TState, TEvent>
    {
        private bool started;
        private bool executing;

        public PassiveStateMachine(string name)
            : base(name)
        {
        }

        internal override bool IsRunning
        {
            get { return started; }
        }

        /// <summary>
        /// Runs the events fired so far on the calling thread.
        /// </summary>
        public void Start()
        {
            lock (sync)
            {
                CheckInitialized();
                if (IsRunning)
                {
                    return;
                }
                started = true;
                if (executing)
                {
                    return;
                }
                executing = true;
            }
            RunQueue();
        }

        public void Fire(TEvent evnt)
        {
            lock (sync)
            {
                queue.Enqueue(evnt);
                if (!started || executing)
                {
                    return;
                }
                executing = true;
            }
            RunQueue();
        }

        /// <summary>
        /// Runs queued events one after the other until the queue is empty. Only one thread at a
        /// time is in here (the one that set executing).
        /// </summary>
        private void RunQueue()
        {
            while (true)
            {
                TEvent next;
                lock (sync)
                {
                    if (queue.Count == 0)
                    {
                        executing = false;
                        return;
                    }
                    next = queue.Dequeue();
                }
                try
                {
                    core.Fire(next);
                }
                catch
                {
                    lock (sync)
                    {
                        executing = false;
                    }
                    throw;
                }
            }
        }
    }
}
