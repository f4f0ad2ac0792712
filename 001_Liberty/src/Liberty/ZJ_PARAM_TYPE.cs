namespace Liberty
{
    /// <summary>
    /// Value types of a start-page parameter (the byte after its id); these numbers are this
    /// program's values, ZJPT_uint32 being the public ZjStream UINT32 type (0). ZJParser reads a
    /// 4-byte big-endian value only for uint32 and int32.
    /// </summary>
    public enum ZJ_PARAM_TYPE : byte
    {
        ZJPT_uint32 = 0,
        ZJPT_int32 = 1,
        ZJPT_float = 2,
        ZJPT_double = 3
    }
}
