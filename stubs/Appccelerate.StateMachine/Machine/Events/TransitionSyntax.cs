// Stand-in for Appccelerate.StateMachine's fluent syntax: what On(event) returns, offering Goto and Execute.
using System;
using Appccelerate.StateMachine.Machine;

namespace Appccelerate.StateMachine.Machine.Events
{
    public sealed class TransitionSyntax<TState, TEvent>
    {
        private readonly Transition<TState> transition;

        internal TransitionSyntax(Transition<TState> transition)
        {
            this.transition = transition;
        }

        public TransitionSyntax<TState, TEvent> Goto(TState target)
        {
            transition.Target = target;
            return this;
        }

        /// <summary>
        /// Adds an action; the actions of a transition run in the order they were added.
        /// </summary>
        public TransitionSyntax<TState, TEvent> Execute(Action action)
        {
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }
            transition.Actions.Add(action);
            return this;
        }
    }
}
