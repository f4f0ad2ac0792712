using System;
using System.Threading;

namespace Communicator
{
    /// <summary>
    /// One Tcl item for the engine's command port, queued by CommunicationController. A lower
    /// priority value is sent earlier. Timeout is how long, in milliseconds from SendCommand, the
    /// caller waits for the answer; 0 means no answer is expected.
    /// </summary>
    public abstract class NS_CommandBase
    {
        protected NS_CommandBase(string command, int priority, int timeout)
        {
            this.Command = command;
            this.Priority = priority;
            this.Timeout = timeout;
        }

        public string Command { get; private set; }

        public int Priority { get; private set; }

        public int Timeout { get; private set; }

        internal bool ExpectsReply
        {
            get { return this.Timeout > 0; }
        }

        /// <summary>
        /// The text sent to the engine; an answer, when one is expected, is framed as
        /// &lt;&lt;&lt;payload&gt;&gt;&gt;@guid@.
        /// </summary>
        internal abstract string WireText(string guid);

        internal DateTime Deadline;

        internal string Result;

        internal readonly ManualResetEventSlim Done = new ManualResetEventSlim(false);

        internal void Complete(string result)
        {
            this.Result = result;
            this.Done.Set();
        }
    }
}
