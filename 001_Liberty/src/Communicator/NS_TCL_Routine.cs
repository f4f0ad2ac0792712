namespace Communicator
{
    /// <summary>
    /// A Tcl script, usually proc definitions over several lines, run at the engine's top level.
    /// It does not rely on _execute, because _execute itself is defined through a routine: the
    /// script is sent inside catch, and the line answers &lt;&lt;&lt;returnMessage&gt;&gt;&gt;@guid@
    /// when it ran, or &lt;&lt;&lt;Error&gt;&gt;&gt;@guid@ when it raised an error. The script's
    /// braces must balance, as for any Tcl body.
    /// </summary>
    public class NS_TCL_Routine : NS_CommandBase
    {
        public static readonly string returnMessage = "ROUTINE_OK";

        /// <summary>
        /// The wait used when the caller gives no timeout (0 or less).
        /// </summary>
        private const int DefaultTimeout = 10000;

        public NS_TCL_Routine(string function, int priority, int timeout = 0)
            : base(function, priority, timeout > 0 ? timeout : DefaultTimeout)
        {
        }

        internal override string WireText(string guid)
        {
            return "if {[catch {" + this.Command + "\n}]} {format \"<<<Error>>>@" + guid + "@\\n\"} else {format \"<<<" + returnMessage + ">>>@" + guid + "@\\n\"}\n";
        }
    }
}
