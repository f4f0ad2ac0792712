namespace Liberty
{
    /// <summary>
    /// Handler of the events a parser reports.
    /// </summary>
    public delegate void StatusInfo(ParserEvent e);
}
