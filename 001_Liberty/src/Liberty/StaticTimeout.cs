namespace Liberty
{
    /// <summary>
    /// A fixed part of a TimeToFinish estimate: it runs down with the clock.
    /// </summary>
    public class StaticTimeout
    {
        internal readonly uint milliseconds;

        public StaticTimeout(uint milliseconds)
        {
            this.milliseconds = milliseconds;
        }
    }
}
