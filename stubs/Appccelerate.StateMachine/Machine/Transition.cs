// Stand-in for Appccelerate.StateMachine: one transition of the table (target state and actions).
using System;
using System.Collections.Generic;

namespace Appccelerate.StateMachine.Machine
{
    /// <summary>
    /// Without a target (no Goto) the machine stays in its state and only runs the actions.
    /// </summary>
    internal sealed class Transition<TState>
    {
        public Transition()
        {
            Actions = new List<Action>();
        }

        public bool HasTarget { get; set; }

        public TState Target { get; set; }

        public List<Action> Actions { get; private set; }
    }
}
