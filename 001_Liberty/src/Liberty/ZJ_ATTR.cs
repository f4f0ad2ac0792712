namespace Liberty
{
    /// <summary>
    /// Ids of the start-page parameters; each is the public ZjStream item id of the quantity
    /// ZJParser takes from that parameter (noted per member).
    /// </summary>
    public enum ZJ_ATTR
    {
        /// <summary>Copies of the page (as ZjStream DMCOPIES).</summary>
        ZJA_COPIES = 4,
        /// <summary>Horizontal resolution, dpi (as ZjStream RESOLUTION_X).</summary>
        ZJA_RESOLUTION_X = 8,
        /// <summary>Vertical resolution, dpi (as ZjStream RESOLUTION_Y).</summary>
        ZJA_RESOLUTION_Y = 9,
        /// <summary>Horizontal offset, a big-endian int32 that ZJParser rewrites with the configured X offset (as ZjStream OFFSET_X).</summary>
        ZJA_OFFSET_X = 10,
        /// <summary>Vertical offset (as ZjStream OFFSET_Y).</summary>
        ZJA_OFFSET_Y = 11,
        /// <summary>Pixels across (as ZjStream RASTER_X).</summary>
        ZJA_RASTER_X = 12,
        /// <summary>Lines down, the label height (as ZjStream RASTER_Y).</summary>
        ZJA_RASTER_Y = 13,
        /// <summary>Print mode: -4 gives the page print speed 6, any other value 12.</summary>
        ZJA_COLOR_MODE = 0x120
    }
}
