// Stand-in for Appccelerate.StateMachine's TransitionEventArgs: the state and event of a declined transition.
using System;

namespace Appccelerate.StateMachine.Machine
{
    /// <summary>
    /// Sent with TransitionDeclined: StateId is the state the machine was in, EventId the event
    /// that has no transition from it.
    /// </summary>
    public class TransitionEventArgs<TState, TEvent> : EventArgs
    {
        internal TransitionEventArgs(TState stateId, TEvent eventId)
        {
            StateId = stateId;
            EventId = eventId;
        }

        public TState StateId { get; private set; }

        public TEvent EventId { get; private set; }
    }
}
