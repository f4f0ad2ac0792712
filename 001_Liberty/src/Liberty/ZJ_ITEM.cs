namespace Liberty
{
    /// <summary>
    /// Item ids of the stream's vendor items; these numbers are this program's values. The
    /// ZJI_ATTR_* ids must differ from ZJT_START_PAGE (2), or ZJParser would skip the parameters
    /// of every page; the others are start-doc items (ZJI_STITCHED_MODE marks a stitched job).
    /// </summary>
    public enum ZJ_ITEM : uint
    {
        ZJI_ATTR_RESERVED = 0x100,
        ZJI_ATTR_CHECKSUM = 0x101,
        ZJI_ATTR_CUT_POS = 0x102,
        ZJI_ATTR_PADDING = 0x103,
        ZJI_ATTR_PARAMS = 0x104,
        ZJI_CRC32_CHECKSUM = 0x110,
        ZJI_MD5_CHECKSUM = 0x111,
        ZJI_STITCHED_MODE = 0x112
    }
}
