namespace Communicator
{
    /// <summary>
    /// A Tcl command sent as it is, one line, with no answer expected: SendCommand only queues it
    /// and returns "". Whatever the engine writes back for it is skipped by the reader.
    /// </summary>
    public class NS_Command : NS_CommandBase
    {
        public NS_Command(string command, int priority) : base(command, priority, 0)
        {
        }

        internal override string WireText(string guid)
        {
            return this.Command + "\n";
        }
    }
}
