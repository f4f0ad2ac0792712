

/*
 * Holds the resolution, raster size, offsets, copy count and print speed of a page. All of these
 * are set once through the constructor, while print speed and job length can be changed later
 * through their setters.
 */
namespace Liberty
{
    public class PageDescriptor
    {
        /// <summary>
        /// Shared instance with every field zero. The class does not override Equals, so
        /// comparisons against it are by reference.
        /// </summary>
        public static readonly PageDescriptor INVALID_STREAM = new PageDescriptor(0, 0, 0, 0, 0, 0, 0, 0);

        private uint copies;
        public uint Copies { get { return copies; } }

        private uint resx;
        private uint resy;
        private uint rasterx;
        private uint rastery;
        private int offsetx;
        public int Offsetx { get { return offsetx; } }

        private int offsety;
        public int Offsety { get { return offsety; } }

        public uint Resx { get { return resx; } }

        public uint Resy { get { return resy; } }

        public uint Rasterx { get { return rasterx; } }

        public uint Rastery { get { return rastery; } }

        private int printSpeed;
        public int PrintSpeed { get { return printSpeed; } }
        /// <summary>
        /// Returns the value just stored, so the call can be used inline.
        /// </summary>
        public int setPrintSpeed(int speed)
        {
                printSpeed = speed;
                return printSpeed;
        }

        /// <summary>
        /// Not set by the constructor, so it stays 0 until setJobLength is called.
        /// </summary>
        private int jobLength;
        public int JobLength { get { return jobLength; } }
        public int setJobLength(int length)
        {
            jobLength = length;
            return jobLength;
        }



        public PageDescriptor(uint resx, uint resy, uint rasterx, uint rastery, int offsetx, int offsety, uint copies, int printSpeed)
        {
            this.resx = resx;
            this.resy = resy;
            this.rasterx = rasterx;
            this.rastery = rastery;
            this.offsetx = offsetx;
            this.offsety = offsety;
            this.copies = copies;
            this.printSpeed = printSpeed;
        }
    }
}
