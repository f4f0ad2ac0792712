// Stand-in for Appccelerate.StateMachine's TransitionExceptionEventArgs: an exception thrown by a transition action.
using System;

namespace Appccelerate.StateMachine.Machine
{
    /// <summary>
    /// Sent with TransitionExceptionThrown: StateId is the state the transition left, EventId the
    /// event that started it, Exception what its action threw.
    /// </summary>
    public class TransitionExceptionEventArgs<TState, TEvent> : TransitionEventArgs<TState, TEvent>
    {
        internal TransitionExceptionEventArgs(TState stateId, TEvent eventId, Exception exception)
            : base(stateId, eventId)
        {
            Exception = exception;
        }

        public Exception Exception { get; private set; }
    }
}
