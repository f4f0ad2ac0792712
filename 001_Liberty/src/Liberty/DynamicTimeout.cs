namespace Liberty
{
    /// <summary>
    /// The label part of a TimeToFinish estimate: the whole time of the labels, which shrinks by
    /// the time of one label each time a label is done (TimeToFinish.TickDynamic).
    /// </summary>
    public class DynamicTimeout
    {
        internal readonly uint totalMilliseconds;
        internal readonly uint perTickMilliseconds;

        public DynamicTimeout(uint totalMilliseconds, uint perTickMilliseconds)
        {
            this.totalMilliseconds = totalMilliseconds;
            this.perTickMilliseconds = perTickMilliseconds;
        }
    }
}
