// Stand-in for Appccelerate.StateMachine: the transition table and the handling of one event, shared by both machines.
using System;
using System.Collections.Generic;
using Appccelerate.StateMachine.Machine.Events;

namespace Appccelerate.StateMachine.Machine
{
    /// <summary>
    /// Holds the transitions and the current state and handles one event at a time. It does no
    /// locking: the machine around it makes sure only one thread runs Fire at a time and that the
    /// table is built before Start.
    /// </summary>
    internal sealed class StateMachineCore<TState, TEvent>
    {
        private readonly Dictionary<TState, Dictionary<TEvent, Transition<TState>>> transitions = new Dictionary<TState, Dictionary<TEvent, Transition<TState>>>();
        private readonly Action<TransitionEventArgs<TState, TEvent>> declined;
        private readonly Func<TransitionExceptionEventArgs<TState, TEvent>, bool> exceptionThrown;
        private TState currentState;

        /// <param name="declined">Told of every event that has no transition from the current state.</param>
        /// <param name="exceptionThrown">Told of every exception of an action; returns false when
        /// nobody listens, and the exception is then thrown on.</param>
        public StateMachineCore(Action<TransitionEventArgs<TState, TEvent>> declined, Func<TransitionExceptionEventArgs<TState, TEvent>, bool> exceptionThrown)
        {
            this.declined = declined;
            this.exceptionThrown = exceptionThrown;
        }

        public bool IsInitialized { get; private set; }

        public void Initialize(TState initialState)
        {
            currentState = initialState;
            IsInitialized = true;
        }

        public EventSyntax<TState, TEvent> In(TState state)
        {
            return new EventSyntax<TState, TEvent>(this, state);
        }

        /// <summary>
        /// Each state takes one transition per event; a second one for the same pair is refused.
        /// </summary>
        public Transition<TState> AddTransition(TState source, TEvent evnt)
        {
            Dictionary<TEvent, Transition<TState>> byEvent;
            if (!transitions.TryGetValue(source, out byEvent))
            {
                byEvent = new Dictionary<TEvent, Transition<TState>>();
                transitions.Add(source, byEvent);
            }
            if (byEvent.ContainsKey(evnt))
            {
                throw new InvalidOperationException("A transition on " + evnt + " from " + source + " is already defined.");
            }
            Transition<TState> transition = new Transition<TState>();
            byEvent.Add(evnt, transition);
            return transition;
        }

        /// <summary>
        /// Without a transition for the event in the current state the event is declined and the
        /// state stays. Otherwise the machine enters the target state and then runs the actions in
        /// the order they were given; an action that throws ends the transition there (the machine
        /// stays in the target state) and is reported.
        /// </summary>
        public void Fire(TEvent evnt)
        {
            TState source = currentState;
            Dictionary<TEvent, Transition<TState>> byEvent;
            Transition<TState> transition;
            if (!transitions.TryGetValue(source, out byEvent) || !byEvent.TryGetValue(evnt, out transition))
            {
                declined(new TransitionEventArgs<TState, TEvent>(source, evnt));
                return;
            }

            currentState = transition.Target;
            foreach (Action action in transition.Actions)
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    if (!exceptionThrown(new TransitionExceptionEventArgs<TState, TEvent>(source, evnt, e)))
                    {
                        throw;
                    }
                    return;
                }
            }
        }
    }
}
