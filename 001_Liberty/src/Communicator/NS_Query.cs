namespace Communicator
{
    /// <summary>
    /// A Tcl command whose result is wanted. It is sent as "_execute guid command"; the engine's
    /// _execute proc (installed by NSControllerOneThread) answers &lt;&lt;&lt;result&gt;&gt;&gt;@guid@
    /// followed by a newline, or &lt;&lt;&lt;Error&gt;&gt;&gt;@guid@ when the command fails.
    /// SendCommand returns the result, or Communicator.TimeoutMessage after timeoutMs.
    /// </summary>
    public class NS_Query : NS_CommandBase
    {
        public NS_Query(string command, int priority, int timeoutMs) : base(command, priority, timeoutMs)
        {
        }

        internal override string WireText(string guid)
        {
            return "_execute " + guid + " " + this.Command + "\n";
        }
    }
}
