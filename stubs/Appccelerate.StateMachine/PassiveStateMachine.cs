// Stand-in for Appccelerate.StateMachine's PassiveStateMachine: a state machine that runs events on the thread that fires them.
using System;
using System.Collections.Generic;
using Appccelerate.StateMachine.Machine;
using Appccelerate.StateMachine.Machine.Events;

namespace Appccelerate.StateMachine
{
    /// <summary>
    /// Fire runs the event on the calling thread before it returns. An event fired while the
    /// machine is already running one (from an action, or from another thread) is queued and run
    /// afterwards by the thread that is running, never re-entrantly. Events fired before Start,
    /// or after Stop, wait in the queue until Start.
    /// </summary>
    public class PassiveStateMachine<TState, TEvent>
    {
        private readonly string name;
        private readonly object sync = new object();
        private readonly Queue<TEvent> queue = new Queue<TEvent>();
        private readonly StateMachineCore<TState, TEvent> core;
        private bool started;
        private bool executing;

        public PassiveStateMachine(string name)
        {
            this.name = name;
            core = new StateMachineCore<TState, TEvent>(OnTransitionDeclined, OnTransitionExceptionThrown);
        }

        /// <summary>
        /// Raised for an event that has no transition from the current state.
        /// </summary>
        public event EventHandler<TransitionEventArgs<TState, TEvent>> TransitionDeclined;

        /// <summary>
        /// Raised when an action throws. With no handler the exception is thrown on out of Fire
        /// (or Start); the events still queued then wait for the next Fire or Start.
        /// </summary>
        public event EventHandler<TransitionExceptionEventArgs<TState, TEvent>> TransitionExceptionThrown;

        public EventSyntax<TState, TEvent> In(TState state)
        {
            return core.In(state);
        }

        public void Initialize(TState initialState)
        {
            lock (sync)
            {
                if (started)
                {
                    throw new InvalidOperationException("State machine " + name + " is running and cannot be initialized.");
                }
                core.Initialize(initialState);
            }
        }

        /// <summary>
        /// Runs the events fired so far on the calling thread.
        /// </summary>
        public void Start()
        {
            lock (sync)
            {
                if (!core.IsInitialized)
                {
                    throw new InvalidOperationException("State machine " + name + " must be initialized before it is started.");
                }
                if (started)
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

        /// <summary>
        /// The event being run finishes; later events stay queued until Start.
        /// </summary>
        public void Stop()
        {
            lock (sync)
            {
                started = false;
            }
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
        /// Runs queued events one after the other until the queue is empty or the machine is
        /// stopped. Only one thread at a time is in here (the one that set executing).
        /// </summary>
        private void RunQueue()
        {
            while (true)
            {
                TEvent next;
                lock (sync)
                {
                    if (!started || queue.Count == 0)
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

        private void OnTransitionDeclined(TransitionEventArgs<TState, TEvent> e)
        {
            EventHandler<TransitionEventArgs<TState, TEvent>> handler = TransitionDeclined;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        private bool OnTransitionExceptionThrown(TransitionExceptionEventArgs<TState, TEvent> e)
        {
            EventHandler<TransitionExceptionEventArgs<TState, TEvent>> handler = TransitionExceptionThrown;
            if (handler == null)
            {
                return false;
            }
            handler(this, e);
            return true;
        }
    }
}
