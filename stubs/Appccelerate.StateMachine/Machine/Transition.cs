// Stand-in for Appccelerate.StateMachine: one transition of the table (target state and actions).
using System;
using System.Collections.Generic;

namespace Appccelerate.StateMachine.Machine
{
    internal sealed class Transition<TState>
    {
        public Transition()
        {
            Actions = new List<Action>();
        }

        public TState Target { get; set; }

        public List<Action> Actions { get; private set; }
    }
}
