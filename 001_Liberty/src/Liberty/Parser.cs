namespace Liberty
{
    /// <summary>
    /// Base type of the print-stream parsers (ZJParser).
    /// </summary>
    public abstract class Parser
    {
    }
}
