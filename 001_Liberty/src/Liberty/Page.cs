/*
 * Holds one page's raw bytes with its number, copy count, resolution and raster sizes, all fixed
 * at construction and read back through getters or an explicit cast to byte[].
 */
namespace Liberty
{
    class Page
    {
        private byte[] bytes;
        private uint pagenum;
        private uint copies = 1;
        private uint resx;
        private uint resy;
        private uint rasterx;
        private uint rastery;

        public uint Pagenum
        {
            get { return pagenum; }
        }

        public uint Copies
        {
            get { return copies; }
        }

        public uint Resx
        {
            get { return resx; }
        }

        public uint Resy
        {
            get { return resy; }
        }

        public uint Rasterx
        {
            get { return rasterx; }
        }

        public uint Rastery
        {
            get { return rastery; }
        }

        /// <summary>
        /// This constructor leaves copies at 1 and the resolution and raster sizes at 0.
        /// </summary>
        public Page(byte[] bytes, uint pagenum)
        {
            this.bytes = bytes;
            this.pagenum = pagenum;
        }

        public Page(byte[] bytes, uint pagenum, uint copies, uint resx, uint resy, uint rasterx, uint rastery) : this(bytes, pagenum)
        {
            // A copy count of 0 is stored as 1, so Copies is never 0 under either constructor.
            this.copies = copies == 0 ? 1 : copies;
            this.resx = resx;
            this.resy = resy;
            this.rasterx = rasterx;
            this.rastery = rastery;
        }

        /// <summary>
        /// This returns the stored array itself, not a copy, and a null page throws
        /// NullReferenceException.
        /// </summary>
        public static explicit operator byte[](Page p)
        {
            return p.getBytes();
        }
        private byte[] getBytes()
        {
            return this.bytes;
        }
    }
}
