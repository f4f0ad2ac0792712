// Stand-in for Appccelerate.StateMachine: what the passive and the active state machine share.
using System;
using System.Collections.Generic;
using Appccelerate.StateMachine.Machine;
using Appccelerate.StateMachine.Machine.Events;

namespace Appccelerate.StateMachine
{
    /// <summary>
    /// The transition table, the queue of fired events and the two notifications. The machines
    /// differ only in the thread that runs the queued events.
    /// </summary>
    public abstract class StateMachine<TState, TEvent>
    {
        internal readonly string name;
        internal readonly object sync = new object();
        internal readonly Queue<TEvent> queue = new Queue<TEvent>();
        internal readonly StateMachineCore<TState, TEvent> core;

        internal StateMachine(string name)
        {
            this.name = name;
            core = new StateMachineCore<TState, TEvent>(OnTransitionDeclined, OnTransitionExceptionThrown);
        }

        /// <summary>
        /// Raised, on the thread that runs the event, for an event that has no transition from the
        /// current state.
        /// </summary>
        public event EventHandler<TransitionEventArgs<TState, TEvent>> TransitionDeclined;

        /// <summary>
        /// Raised when an action throws. With no handler the exception is thrown on, on the thread
        /// that runs the event.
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
                if (IsRunning)
                {
                    throw new InvalidOperationException("State machine " + name + " is running and cannot be initialized.");
                }
                core.Initialize(initialState);
            }
        }

        /// <summary>
        /// True between Start and Stop; read under sync.
        /// </summary>
        internal abstract bool IsRunning { get; }

        /// <summary>
        /// Called under sync by Start.
        /// </summary>
        internal void CheckInitialized()
        {
            if (!core.IsInitialized)
            {
                throw new InvalidOperationException("State machine " + name + " must be initialized before it is started.");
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
