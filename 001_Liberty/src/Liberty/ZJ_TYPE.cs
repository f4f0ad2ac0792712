namespace Liberty
{
    /// <summary>
    /// Record types of a ZjStream print stream (the type field of a 16-byte record header).
    /// </summary>
    public enum ZJ_TYPE : uint
    {
        ZJT_START_DOC = 0,
        ZJT_END_DOC = 1,
        ZJT_START_PAGE = 2,
        ZJT_END_PAGE = 3
    }
}
