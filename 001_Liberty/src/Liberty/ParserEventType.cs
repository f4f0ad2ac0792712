namespace Liberty
{
    /// <summary>
    /// Kinds of ParserEvent.
    /// </summary>
    public enum ParserEventType
    {
        Paused,
        Resumed,
        Cancelled,
        Endjob
    }
}
