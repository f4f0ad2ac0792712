// Stand-in for Appccelerate.StateMachine's fluent syntax: what In(state) returns, offering On(event).
using Appccelerate.StateMachine.Machine;

namespace Appccelerate.StateMachine.Machine.Events
{
    public sealed class EventSyntax<TState, TEvent>
    {
        private readonly StateMachineCore<TState, TEvent> core;
        private readonly TState state;

        internal EventSyntax(StateMachineCore<TState, TEvent> core, TState state)
        {
            this.core = core;
            this.state = state;
        }

        /// <summary>
        /// Adds the transition of this state on the event. Without Goto it keeps the state and
        /// only runs its actions.
        /// </summary>
        public TransitionSyntax<TState, TEvent> On(TEvent evnt)
        {
            return new TransitionSyntax<TState, TEvent>(core.AddTransition(state, evnt));
        }
    }
}
