/*
 * Parses a binary job stream built from 16-byte item headers, each with a size, a type, a count
 * and a two-byte signature, read in reversed byte order. It either describes the stream's pages or
 * resends them page by page. process hands over a job under a writer lock and signals rEvent.
 * processJob then calls getPages, which walks the stream from offset 4 and cuts out each page from
 * its start-page item to the end of its end-page item. Each page's X offset is patched, and the
 * page is wrapped with the header bytes found before the first page and with ENDDOCBYTES.
 * processJob writes these pieces as one continuous document, and the static getJobDescriptor
 * separately fills PageDescriptor entries and the static merge positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using log4net;
using Communicator;


namespace Liberty
{
    class ZJParser:Parser
    {
        private static readonly ILog log = LogManager.GetLogger("Application");


        /// <summary>
        /// Set only when getJobDescriptor is called with startPos 0. It holds the escape prefix if
        /// the file starts with one and is empty otherwise, and later calls with a nonzero startPos
        /// keep whatever the last such call found.
        /// </summary>
        private static string pjlString;
        private uint delay;
        private PrinterWriter pwriter;
        /// <summary>
        /// A non-null value means a job is installed. process waits on wEvent until it is null
        /// again before installing the next one.
        /// </summary>
        private volatile PrintJob currentjob = null;
        private volatile bool paused = false;
        private volatile bool cancelled = false;
        /// <summary>
        /// Cache for getPages: while it is non-null, getPages returns it without rereading the
        /// stream. processJob sets it back to null when a job is finished.
        /// </summary>
        private List<Page> pages;
        // XME part - for merging
        public static long firstStartPagePos = 0;   // this is where a 1st page start
        public static long lastEndPagePos = 0;      // this is the 2nd
        /// <summary>
        /// Unlike the three fields above, endDocPos and startDocPos are not reset at the start of
        /// getJobDescriptor. They keep the previous call's value unless the new stream sets them.
        /// </summary>
        public static long endDocPos = 0; 
        public static long startDocPos = 0;     
        /// <summary>
        /// Reset to false on every getJobDescriptor call and set true only if a start-doc item
        /// contains a stitched-mode sub-item.
        /// </summary>
        public static bool isStitchedStream = false;

        /// <summary>
        /// 16 bytes that getPage appends after every page. processJob strips them from each page
        /// and sends them once after the last page.
        /// </summary>
        private static readonly byte[] ENDDOCBYTES = new byte[16]{
                0x00,0x00,0x00,0x10,
                0x00,0x00,0x00,0x01,
                0x00,0x00,0x00,0x00,
                0x00,0x00,0x5a,0x5a
            };
        /// <summary>
        /// Every byte from the start of the stream up to the first start-page item, captured once
        /// per getPages run. getPage prefixes it to each page so that each page stands alone as a
        /// document.
        /// </summary>
        byte[] beforefp;
        /// <summary>
        /// Offset of the next item header while getPages walks the stream. getPage restores the
        /// stream to this position after reading a page slice.
        /// </summary>
        uint pos;
        /// <summary>
        /// Incremented for each page getPage builds and never reset in this class, so numbering
        /// continues across jobs on the same parser.
        /// </summary>
        uint pagenum;
        private object lockobj = new Object();
        /// <summary>
        /// All three are AutoResetEvents, so each Set releases one waiter and then resets. process
        /// sets rEvent after installing a job and waits on wEvent while another job is current,
        /// while pause and resume reset and set pEvent.
        /// </summary>
        private AutoResetEvent rEvent = new AutoResetEvent(false);
        private AutoResetEvent wEvent = new AutoResetEvent(false);
        private AutoResetEvent pEvent = new AutoResetEvent(false);
        /// <summary>
        /// Guards the check and assignment of currentjob in process, so two callers cannot both see
        /// it as null and both install a job.
        /// </summary>
        private ReaderWriterLock rwLock = new ReaderWriterLock();
        /// <summary>
        /// Value passed to process, used by getPage to rewrite each page's X offset parameter. Zero
        /// writes fixed bytes, and any other value is converted with a formula.
        /// </summary>
        private int X_offset;
        /// <summary>
        /// Stream position of the 4-byte value of the current page's X offset parameter. It is
        /// reset to 0 at each start-page item and stays 0 when the page has no such parameter.
        /// </summary>
        private long offsetpos;

        /// <summary>
        /// Native function returning a pointer to a string. processJob converts that string and
        /// passes it to every pwriter.writeBytes call as the output target.
        /// </summary>
        [DllImport("OmniPEC.dll")]
        public static extern IntPtr GetUSBString();


        public ZJParser()
        {
            pwriter = PrinterWriter.Instance;
        }

        public void pause()
        {
            // Resetting pEvent means a WaitOne on it blocks until resume sets it again.
            paused = true;
            pEvent.Reset();
        }

        public void resume()
        {
            // The event is set before the flag is cleared, so for a moment paused is still true
            // while waiters are already released.
            pEvent.Set();
            paused = false;
  
        }


        public void cancel()
        {
            cancelled = true;
        }

        /// <summary>
        /// Stores the offset before taking the lock. Even a call that then waits for another job
        /// changes X_offset at once for any page built in the meantime.
        /// </summary>
        public void process(PrintJob job, uint delay, int xoffset)
        {
            X_offset = xoffset;
            rwLock.AcquireWriterLock(-1);
            // If a job is already current, the writer lock is released before blocking on wEvent
            // and taken again afterwards; the check repeats until no job is current.
            while (currentjob != null)
            {
                rwLock.ReleaseWriterLock();
                wEvent.WaitOne();
                rwLock.AcquireWriterLock(-1);
            }
            
            // The writer lock is held from the check to the assignment. A timeout of -1 waits
            // indefinitely.

            currentjob = job;
            Delay = delay;
            rwLock.ReleaseWriterLock();
              
            // Set after the lock is released, signalling one waiter that currentjob now holds the
            // new job.
            rEvent.Set();
        }
       

        public void process(PrintJob job)
        {
            // Delay becomes 0, and the offset stored by the previous process call is reused.
            process(job, 0,X_offset);
        }

        private StatusInfo _statusInfo;

        /// <summary>
        /// Handlers are combined without a lock. Each pass reads the current list, builds a new one
        /// and publishes it only if the field is still unchanged.
        /// </summary>
        public event StatusInfo statusInfo
        {
            add
            {
                StatusInfo _statusInfoOld;
                StatusInfo _statusInfoOldCheck;
                do
                {
                    _statusInfoOld = _statusInfo;
                    StatusInfo _statusInfoNew = (StatusInfo)Delegate.Combine(_statusInfoOld, value);
                    // CompareExchange returns the value it found. If another thread changed
                    // _statusInfo after it was read, that value differs from _statusInfoOld and
                    // the loop rebuilds from the newer list, so no concurrent add is lost.
                    _statusInfoOldCheck = System.Threading.Interlocked.CompareExchange<StatusInfo>(ref _statusInfo, _statusInfoNew, _statusInfoOld);
                }
                while (_statusInfoOldCheck != _statusInfoOld);
            }

            remove
            {
                StatusInfo _statusInfoOld;
                StatusInfo _statusInfoOldCheck;
                do
                {
                    _statusInfoOld = _statusInfo;
                    StatusInfo _statusInfoNew = (StatusInfo)Delegate.Remove(_statusInfoOld, value);
                    // Removal follows the same retry rule as add. Removing a handler that is not
                    // in the list leaves it unchanged and the exchange succeeds.
                    _statusInfoOldCheck = System.Threading.Interlocked.CompareExchange<StatusInfo>(ref _statusInfo, _statusInfoNew, _statusInfoOld);
                }
                while (_statusInfoOldCheck != _statusInfoOld);
            }
        }

        public uint Delay
        {
            get { return (delay); }
            set { delay = value; }
        }

        /// <summary>
        /// Must run while currentjob.Stream is still open, because getPages and getPage read it.
        /// The stream is disposed only after parsing has finished and its name has been kept for
        /// the error message.
        /// </summary>
        private void processJob()
        {
           
            getPages();
            string fileName = currentjob.Stream.Name;
            currentjob.Stream.Dispose();

            string USBString;
            IntPtr strPtr = GetUSBString();
            // The native string is converted with the platform's default character set, and every
            // '?' is replaced by '.' before use.
            USBString = Marshal.PtrToStringAuto(strPtr);
            USBString = USBString.Replace('?', '.');
            try
            {
                for (int i = 0; i < pages.Count; i++)
                {
                    byte[] tosend;
                    // The first page keeps its leading header bytes and drops only the trailing 16
                    // end bytes. For example, a 5116-byte first piece sends 5100 bytes.
                    if (i == 0)
                    {
                        tosend = new byte[((byte[])pages[i]).Length - ENDDOCBYTES.Length];
                        Array.Copy((byte[])pages[i], tosend, tosend.Length);
                    }
                    else
                    {
                        // Later pages drop both the header copy and the end bytes, so the output
                        // reads as one header, then each page body, then a single ENDDOCBYTES.
                        // With a 100-byte header, a 5116-byte piece sends 5000 bytes.
                        tosend = new byte[((byte[])pages[i]).Length - ENDDOCBYTES.Length - beforefp.Length];
                        Array.Copy((byte[])pages[i], beforefp.Length, tosend, 0, tosend.Length);
                    }
                    pwriter.writeBytes(tosend,USBString);
                }
                pwriter.writeBytes(ENDDOCBYTES, USBString);
             
             }
            catch (Exception e)
            {
                // A failure stops sending the remaining pages, and the closing ENDDOCBYTES is
                // skipped if it had not yet been written. The error is only printed, not rethrown.
                Console.WriteLine("Exception " + e.StackTrace + "\n" + fileName);
            }
            // Cleared so that the next job is parsed from its own stream instead of returning this
            // job's cached pages.
            pages = null;
        }

        /// <summary>
        /// Takes ownership of f and closes it when done. With startPos 0 it first finds the
        /// optional escape prefix and the four-byte signature. With any other startPos it resumes
        /// at that offset and relies on the previous pjlString. It then walks items until END_DOC
        /// or end of file, adding one descriptor per end-page item and updating the static merge
        /// positions.
        /// </summary>
        public static unsafe List<PageDescriptor> getJobDescriptor(FileStream f, long startPos)
        {
            List<PageDescriptor> pages = new List<PageDescriptor>();
            isStitchedStream = false;
            firstStartPagePos = 0;
            lastEndPagePos = 0;
           
             
            
                using (FileStream fs = f)
                {
                    long pos = 0;
                    int i = 0;
                    byte[] header = new byte[1024];
                    String str = "";
                    // The Unicode encoding only affects character reads. ReadUInt32 and similar
                    // calls read little-endian, which is why header fields go through swap.
                    BinaryReader s = new BinaryReader(fs, Encoding.Unicode);
                    if (startPos == 0)
                    {
                        pjlString = (char)27 + "%-12345X";
                        // The prefix is compared byte by byte. If the file does not start with it,
                        // pjlString becomes empty and the search below looks for "JZJZ" alone.
                        fs.Read(header, 0, pjlString.Length);
                        fs.Seek(0, SeekOrigin.Begin);
                        
                       
                        for (int j = 0; j < pjlString.Length; j++)
                        {
                            str = str + (char)header[j];
                        }
                        if (!str.Equals(pjlString))
                        {
                            pjlString = "";
                        }

                        bool hdr = false;

                        // The file is scanned in 360-byte chunks, with pos counting the bytes read
                        // so far. For example, a match at i = 10 in the second chunk gives pos
                        // 720, so the signature starts at 720 - 360 + 10 plus the prefix length.
                        while (!hdr && pos < fs.Length)
                        {
                            fs.Read(header, 0, 360);
                            pos += 360;
                            i = 0;
                            while (!hdr && i < 360)
                            {
                                str = "";
                                for (int j = i; j < i + 4 + pjlString.Length; j++)
                                {
                                    str = str + (char)header[j];
                                }
                                if (!str.Equals(pjlString + "JZJZ"))
                                    i++;
                                else
                                    hdr = true;
                            }
                        }
                        if (!hdr)
                            throw new Exception("no signature found");

                        fs.Seek(pos - 360 + i + pjlString.Length, SeekOrigin.Begin);
                        // The four signature bytes are read again as an Int32 and must equal the
                        // signature constant. pos then points just past them at the first item
                        // header.
                        int sign = s.ReadInt32();
                        if (sign != 0x5a4a5a4a)
                        {
                            throw new Exception("no signature found");
                        }
                        pos = pos - 360 + i + pjlString.Length + 4;
                    }
                    else       // resume parsing from the given position
                    {
                        pos = startPos;
                        s.BaseStream.Seek(pos, SeekOrigin.Begin);
                    }

                   // Starts at 12 and is not reset per page, so a page without a colour-mode
                   // parameter inherits the previous page's speed.
                   int printSpeed = 0x0c;
                    uint resx = 0;
                    uint resy = 0;
                    uint rasterx = 0;
                    uint rastery = 0;
                    uint copies = 0;

                    int offsetx = 0;
                    int offsety = 0;
                    

                    uint itemsize;
                    uint item;
                    uint itemcount;
                    ushort itemSignature;

                    do                              // here the actual job starts
                    {
                        // Each header is size, type, count, a skipped two-byte field and the
                        // signature. The signature is not swapped because it is compared byte by
                        // byte further down.
                        itemsize = swap(s.ReadUInt32());
                        item = swap(s.ReadUInt32());
                        itemcount = swap(s.ReadUInt32());
                        swap(s.ReadUInt16());
                        itemSignature = s.ReadUInt16();

                        if (item == (uint)ZJ_TYPE.ZJT_START_PAGE)                    // this is a new page
                        {
                            // Zero means unset, so only the first start-page item's offset is
                            // kept. The field is reset to 0 at the top of every call.
                            if (firstStartPagePos == 0)      // 1st time occurrence of a page start
                                firstStartPagePos = pos;
                                                            
                            offsetx = 0;
                            offsety = 0;

                            rasterx = rastery = copies = resy = resx = 0;
                            uint pcc = itemcount;
                            switch (item)
                            {
                                case (uint)ZJ_ITEM.ZJI_ATTR_RESERVED:
                                case (uint)ZJ_ITEM.ZJI_ATTR_CHECKSUM:
                                case (uint)ZJ_ITEM.ZJI_ATTR_CUT_POS:
                                case (uint)ZJ_ITEM.ZJI_ATTR_PADDING:
                                case (uint)ZJ_ITEM.ZJI_ATTR_PARAMS:
                                    pcc = 0;
                                    break;
                            }




                            // Each parameter record is a 4-byte field, a 2-byte ID, a type byte
                            // and a pad byte, followed by a 4-byte value for the two integer
                            // types.
                            while (pcc-- != 0)
                            {
                                // parse the parameters and look for the raster size and the resolution
                                Int64 value = -1;
                                uint reserved = swap(s.ReadUInt32());
                                int paramID = swap(s.ReadUInt16());
                                byte sizeType = s.ReadByte();
                                s.ReadByte();

                                switch (sizeType)
                                {
                                    // Float and double types read no value bytes and leave value
                                    // at -1. A resolution or raster ID with such a type is then
                                    // stored as (uint)-1, which is 0xFFFFFFFF.
                                    case (byte)ZJ_PARAM_TYPE.ZJPT_uint32:
                                       
                                        value = swap(s.ReadUInt32());
                                        break;
                                    case (byte)ZJ_PARAM_TYPE.ZJPT_int32:
                                        int int32Value = s.ReadInt32();
                                        // The reversal gives the same byte-order change that swap
                                        // gives for unsigned values, while keeping the sign. For
                                        // example, stored bytes FF FF FF FC yield -4.
                                        ZJParser.reverseBytes(&int32Value, 4);
                                        value = int32Value;
                                        break;
                                    case (byte)ZJ_PARAM_TYPE.ZJPT_float:
                                        break;
                                    case (byte)ZJ_PARAM_TYPE.ZJPT_double:
                                        break;
                                }

                                switch (paramID)
                                {
                                    case (int)ZJ_ATTR.ZJA_RESOLUTION_X:
                                        resx = (uint)value;
                                        break;
                                    case (int)ZJ_ATTR.ZJA_RESOLUTION_Y:
                                        resy = (uint)value;
                                        break;
                                    case (int)ZJ_ATTR.ZJA_RASTER_X:
                                        rasterx = (uint)value;
                                        break;
                                    case (int)ZJ_ATTR.ZJA_RASTER_Y:
                                        rastery = (uint)value;
                                        break;
                                    case (int)ZJ_ATTR.ZJA_COPIES:
                                        copies = (uint)value;
                                        break;
                                    case (int)ZJ_ATTR.ZJA_OFFSET_X:
                                        offsetx = (int)value;
                                        break;

                                    case (int)ZJ_ATTR.ZJA_OFFSET_Y:
                                        offsety = (int)value;
                                        break;

                                    case (int)ZJ_ATTR.ZJA_COLOR_MODE:
                                        // A colour mode of -4 selects print speed 6; any other
                                        // value selects 12.
                                        if ((int)value != -4)
                                        {
                                            printSpeed = 12;
                                        }
                                        else
                                        {
                                            printSpeed = 6;
                                        }
                                        break;
                                }
                            }
                        }
                        // startDocPos is the offset of this item's own header, since pos has not
                        // yet been advanced past it.
                        if (item == (uint)ZJ_TYPE.ZJT_START_DOC)             // this marks the beginning of the job
                        {
                            // starting point for merging - should be immediately after the job's start
                            startDocPos = pos;

                            // parse every item in the start_doc command                                

                            uint ic = itemcount;

                            log.Debug("ZJ_TYPE.ZJT_START_DOC itemcount: " + ic);

                            while (ic-- != 0)
                            {
                                // Each sub-item header is 8 bytes: a size, an ID and two skipped
                                // bytes.
                                uint i_size = swap(s.ReadUInt32());
                                int item_id = swap(s.ReadUInt16());
                                s.ReadByte();
                                s.ReadByte();

                                log.Debug("Item: " + item_id);
                                log.Debug("ItemSize: " + i_size);

                                switch (item_id)
                                {
                                    case (int)ZJ_ITEM.ZJI_CRC32_CHECKSUM:
                                        break;
                                    case (int)ZJ_ITEM.ZJI_MD5_CHECKSUM:
                                        break;
                                    case (int)ZJ_ITEM.ZJI_STITCHED_MODE:
                                        log.Debug("Stitched mode (ZJ_ITEM.ZJI_STITCHED_MODE) job found!");
                                        isStitchedStream = true;
                                        break;
                                }

                                // i_size counts the 8-byte sub-header that has already been read,
                                // so only the rest is skipped. For example, i_size 12 skips 4
                                // bytes.
                                s.BaseStream.Seek(i_size - 8, SeekOrigin.Current);
                            }
                        }

                        // The advance uses the header's own size, so any bytes a branch above did
                        // not read are skipped.
                        pos = pos + itemsize;
                        s.BaseStream.Seek(pos, SeekOrigin.Begin);


                        str = "";
                        // The signature is rebuilt low byte first and must read "ZZ". A trailing
                        // non-item block, such as the escape prefix at the end of the file, ends
                        // the walk here.
                        str = str + ((char)(itemSignature & 0x00FF));
                        str = str + (char)((itemSignature & 0xFF00) >> 8);


                        if (!str.Equals("ZZ"))               // stop when the item signature is missing
                        {
                            break;
                        }

                        if (itemsize < 16)                   // an item is at least as long as its own header
                        {
                            // pos has already been advanced, so pos - itemsize reports where the
                            // bad header started.
                            throw new Exception("invalid item size " + itemsize + " at " + (pos - itemsize));
                        }

                        if (item == (uint)ZJ_TYPE.ZJT_END_PAGE)                    // this is an ending of a page
                        {
                            // Overwritten at every end-page item, so after the walk it holds the
                            // offset just past the last end-page item.
                            lastEndPagePos = pos;            // to disable to set this variable as 2nd --> 3rd etc
                            
                            // Copies of 0 are passed as 1.
                            pages.Add(new PageDescriptor(resx, resy, rasterx, rastery, offsetx, offsety, copies == 0 ? 1 : copies, printSpeed));

                        }

                    } while (fs.Length > pos && (item != (uint)ZJ_TYPE.ZJT_END_DOC));

                    // If the walk stopped short of the file's end, the bytes where it stopped
                    // decide whether the stream ended correctly or the result is marked invalid.
                    if (pos != fs.Length)
                    {


                        if (pjlString.Length != 0)
                        {
                            // pos - itemsize is the start of the last header read. When the walk
                            // broke on a missing "ZZ", that is where a trailing prefix should
                            // begin.
                            fs.Seek(pos - itemsize, SeekOrigin.Begin);
                            int readed = fs.Read(header, 0, pjlString.Length);
                            str = "";
                            for (int j = 0; j < readed; j++)
                            {
                                str = str + (char)header[j];
                            }


                            // A stop on a block other than the prefix and other than END_DOC
                            // inserts INVALID_STREAM at index 0. Any page descriptors already
                            // collected stay after it.
                            if (!str.Equals(pjlString) && (item != (uint)ZJ_TYPE.ZJT_END_DOC))
                            {
                                log.Debug("Error parsing file (pjlString present): " + f.Name + " size: " + pos + '/' + fs.Length);
                                pages.Insert(0, PageDescriptor.INVALID_STREAM);
                            }
                            // the document ends past its end-doc item, or where the pjl string begins
                            ZJParser.endDocPos = item == (uint)ZJ_TYPE.ZJT_END_DOC ? pos : pos - itemsize;
                        }
                        else if (item == (uint)ZJ_TYPE.ZJT_END_DOC)
                        {
                            ZJParser.endDocPos = pos;
                        }
                        else
                        {
                            log.Debug("Error parsing file: " + f.Name + " size: " + pos + '/' + fs.Length);
                            pages.Insert(0, PageDescriptor.INVALID_STREAM);
                            
                        }
                    }
                    else
                    {
                        ZJParser.endDocPos = pos;
                    }

                    // Closing the reader also closes the underlying stream.
                    s.Close();
                    
                }
         

            return (pages);
        }

        public unsafe List<Page> getPages()
        {


            // Returns the cached list without touching currentjob, so a second call for the same
            // job does not reread its stream.
            if (pages != null)
                return pages;


            pages = new List<Page>();

            using (FileStream fs = currentjob.Stream)
            {
                byte[] header = new byte[1000];
                int readed = 0;
                // Unlike getJobDescriptor, this path requires the stream to begin directly with
                // "JZJZ", with no escape prefix, and throws otherwise.
                readed += fs.Read(header, readed, 4);



                String str = "";
                
                for (int i = 0; i < 4; i++)
                {
                    str = str + (char)header[i];
                }

                if (!str.Equals("JZJZ"))
                {
                    throw new Exception("no signature found");
                }

                fs.Seek(0, SeekOrigin.Begin);
                BinaryReader s = new BinaryReader(fs, Encoding.Unicode);
                int sign = s.ReadInt32();
                if (sign != 0x5a4a5a4a)
                {
                    throw new Exception("no signature found");
                }

                // 0xFFFFFFFF marks "not seen yet" for itempos and beforepagepos. This gives a
                // stream limit of just under 4 GB, since positions are uint.
                pos = 0x04;
                uint itempos = 0xFFFFFFFF;
                uint beforepagepos = 0xFFFFFFFF;
                uint resx = 0;
                uint resy = 0;
                uint rasterx = 0;
                uint rastery = 0;
                uint copies = 0;
                long parampos = 0;
                offsetpos = 0;

                
                uint itemsize;
                uint item;
                uint itemcount;
                ushort itemSignature = 0;
                do
                {
                    itemsize = swap(s.ReadUInt32());
                    item = swap(s.ReadUInt32());
                    itemcount = swap(s.ReadUInt32());
                    swap(s.ReadUInt16());
                    itemSignature = s.ReadUInt16();

                    // Each item must cover at least its own 16-byte header and must fit in the
                    // rest of the file. For example, with a 1000-byte file and pos 900, an
                    // itemsize of 200 is larger than 100 and throws.
                    if (itemsize < 16 || itemsize > fs.Length - pos)
                    {
                        throw new Exception("invalid item size " + itemsize + " at " + pos + '/' + fs.Length);
                    }

                    if (item == (uint)ZJ_TYPE.ZJT_START_PAGE)                                                                // this is a new page
                    {
                        // The values are reset per page, so a page without a copies or raster
                        // parameter passes 0 to getPage.
                        rasterx = rastery = copies = resy = resx = 0;
                        parampos = 0;
                        offsetpos = 0;
                        uint pcc = itemcount;
                        switch (item)
                        {                            
                            case (uint)ZJ_ITEM.ZJI_ATTR_RESERVED:
                            case (uint)ZJ_ITEM.ZJI_ATTR_CHECKSUM:
                            case (uint)ZJ_ITEM.ZJI_ATTR_CUT_POS:
                            case (uint)ZJ_ITEM.ZJI_ATTR_PADDING:
                            case (uint)ZJ_ITEM.ZJI_ATTR_PARAMS:
                                pcc = 0;
                                break;
                        }

                        while (pcc-- != 0)                                                                                  // step into item params
                        {
                            // parse the parameters and look for the raster size and the resolution
                            Int64 value = -1;
                            uint reserved = swap(s.ReadUInt32());
                            int paramID = swap(s.ReadUInt16());
                            byte sizeType = s.ReadByte();
                            s.ReadByte();
                       
                            switch (sizeType)
                            {
                                case (byte)ZJ_PARAM_TYPE.ZJPT_uint32:
                                    value = swap(s.ReadUInt32());
                                    break;
                                case (byte)ZJ_PARAM_TYPE.ZJPT_int32:
                                    int int32Value = s.ReadInt32();
                                    reverseBytes(&int32Value, 4);
                                    value = int32Value;
                                    break;
                                case (byte)ZJ_PARAM_TYPE.ZJPT_float:
                                    break;
                                case (byte)ZJ_PARAM_TYPE.ZJPT_double:
                                    break;
                            }
                            switch (paramID)
                            {
                                case (int)ZJ_ATTR.ZJA_RESOLUTION_X:
                                    resx = (uint)value;
                                    break;
                                case (int)ZJ_ATTR.ZJA_RESOLUTION_Y:
                                    resy = (uint)value;
                                    break;
                                case (int)ZJ_ATTR.ZJA_RASTER_X:
                                    rasterx = (uint)value;
                                    break;
                                case (int)ZJ_ATTR.ZJA_OFFSET_X:
                                    // With an integer type, the 4-byte value has just been read,
                                    // so Position - 4 is where it starts, and getPage overwrites
                                    // it there.
                                    offsetpos = s.BaseStream.Position - 4;
                                    break;
                                case (int)ZJ_ATTR.ZJA_RASTER_Y:
                                    rastery = (uint)value;
                                    break;
                                case (int)ZJ_ATTR.ZJA_COPIES:
                                    copies = (uint)value;
                                    // Records where the copies value starts, in the same way as
                                    // offsetpos.
                                    parampos = s.BaseStream.Position - 4;
                                    break;
                            }
                        }



                    }

                    pos += itemsize;
                    s.BaseStream.Seek(pos, SeekOrigin.Begin);

                    str = "";
                    str = str + ((char)(itemSignature & 0x00FF));
                    str = str + (char)((itemSignature & 0xFF00) >> 8);

                    // The switch runs after the advance, so pos - itemsize is the start of this
                    // item and pos is its end.
                    switch (item)
                    {
                        case (uint)ZJ_TYPE.ZJT_START_PAGE:
                            itempos = pos - itemsize;
                            // Only the first start-page item captures the header bytes. Later
                            // pages reuse the same beforefp.
                            if (beforepagepos == 0xFFFFFFFF)
                            {
                                beforepagepos = itempos;
                                long itemstartpos = s.BaseStream.Position;
                                try
                                {
                                    s.BaseStream.Position = 0;
                                    // Reads every byte from 0 up to the first start-page item. The
                                    // reader is then returned to the saved position so the walk
                                    // continues after this item.
                                    beforefp = s.ReadBytes((int)beforepagepos);
                                    if (s.BaseStream.Position != beforepagepos)
                                        throw new Exception("Can not read bytes from stream tried " + beforepagepos + "bytes but got " + s.BaseStream.Position);
                                
                                }
                                catch (Exception e)
                                {
                                    throw;
                                }
                                finally
                                {
                                    s.BaseStream.Position = itemstartpos;
                                }
                            }
                            break;
                        case (uint)ZJ_TYPE.ZJT_END_PAGE:
                            if (itempos == 0xFFFFFFFF)
                                throw new Exception("end of page without start of page at " + (pos - itemsize));
                            // A page spans from its start-page item's header to the end of its
                            // end-page item. Any items in between are included unchanged.
                            uint pageEndPos = pos;
                            pages.Add(getPage(itempos, pageEndPos, copies, resx, resy, rasterx, rastery, parampos));
                            break;
                        case (uint)ZJ_TYPE.ZJT_START_DOC:
                            break;
                        case (uint)ZJ_TYPE.ZJT_END_DOC:
                            break;
                    }

                } while (fs.Length > pos);

                if (pos != fs.Length)
                {
                    // The size check keeps pos inside the file, so this throws when the walk ends
                    // anywhere other than exactly at the file's end.
                    throw new Exception("size: " + pos + '/' + fs.Length);
                }

                s.Close();
            }
            return pages;
        }

        /// <summary>
        /// Reads from currentjob.Stream, the same stream getPages is walking. The finally block
        /// puts Position back at pos, the end of the end-page item, so the next header read starts
        /// in the right place.
        /// </summary>
        private Page getPage(uint pageSoffs, uint pageEoffs, uint copies, uint resx, uint resy, uint rasterx, uint rastery, long parampos)
        {

            byte[] page = new byte[pageEoffs - pageSoffs];
            int readed;
            try
            {
                currentjob.Stream.Position = pageSoffs;
                readed = currentjob.Stream.Read(page, 0, page.Length);
                if(readed != page.Length)
                    throw new Exception("Can not read " + page.Length + " bytes at once. got " + readed);
                
                
            }
            catch (Exception e)
            {
                throw;
            }
            finally
            {
                currentjob.Stream.Position = pos;
            }

           

            // The offset is patched only when the X offset value lies inside this page's bytes. An
            // offsetpos of 0 (no parameter) fails the first test.
            if (offsetpos > pageSoffs && offsetpos - pageSoffs + 4 <= page.Length)
            {
                uint off = (uint)(offsetpos - pageSoffs);
                
                
                Int64 off64;
                // The value is written as four big-endian bytes at the same place the parser read
                // it from.
                if (X_offset == 0)            // zero out this offset param
                {
                    page[off+0] = 0x00;
                    page[off+1] = 0x00;
                    page[off+2] = 0x00;
                    page[off+3] = 0x01;
                }
                else                             // set the wanted offset depending upon chosen X_print_offset
                {
                  
                    // Worked values: X_offset 1 gives -(1 - 11) * 8 = 80, X_offset 11 gives 0, and
                    // X_offset 12 gives -8.
                    off64 = (-(X_offset - 11)) * 8;    // ===>  -88,-80,-72,-64,-56,-48,-40,-32,-24,-16,-8,0,8,16,24

                    // Only the low 32 bits are written, most significant first. For example, 80
                    // becomes 00 00 00 50 and -8 becomes FF FF FF F8.
                    page[off + 0] = (byte)((off64 & 0xFF000000) >> 24);
                    page[off + 1] = (byte)((off64 & 0x00FF0000) >> 16);
                    page[off + 2] = (byte)((off64 & 0x0000FF00) >> 8);
                    page[off + 3] = (byte)((off64 & 0x000000FF));

                }
                
            }


            

            // For example, a 100-byte header and a 5000-byte page give 100 + 5000 + 16 = 5116
            // bytes.
            byte[] opage = new byte[beforefp.Length + page.Length + ENDDOCBYTES.Length];      // ENDDOCBYTES are the termination bytes added at the end of the job

            Array.Copy(beforefp, 0, opage, 0, beforefp.Length);
            Array.Copy(page, 0, opage, beforefp.Length, page.Length);
            Array.Copy(ENDDOCBYTES, 0, opage, beforefp.Length + page.Length, ENDDOCBYTES.Length);


            // The post-increment gives this page the current number, and the next page gets the
            // following one.
            return new Page(opage, pagenum++, copies, resx, resy, rasterx, rastery);
        }

        /// <summary>
        /// Swaps the two 16-bit halves and then the bytes inside each half, which fully reverses
        /// the byte order. For example, 0x11223344 becomes 0x33441122 and then 0x44332211.
        /// </summary>
        private static uint swap(uint toswap)
        {
            uint vs = toswap;
            vs = ((vs & 0xFFFF0000) >> 16) + ((vs & 0x0000FFFF) << 16);
            vs = ((vs & 0xFF00FF00) >> 8) + ((vs & 0x00FF00FF) << 8);
            return vs;
        }

        private static ushort swap(ushort toswap)
        {
            ushort vs = toswap;
            // For example, 0x1234 becomes 0x3412.
            vs = (ushort)(((vs & 0xFF00) >> 8) + ((vs & 0x00FF) << 8));
            return vs;
        }

        /// <summary>
        /// Reverses n bytes in place by swapping from both ends toward the middle. For n = 4, the
        /// loop swaps bytes 0 and 3, then 1 and 2, then stops. n must be at least 1, because n - 1
        /// wraps around for 0.
        /// </summary>
        private static unsafe void reverseBytes(void* p, uint n)
        {
            byte* b = (byte*)p;
            byte* m = b + (n - 1);

            while (b <= m)
            {
                byte c = *b;
                *b++ = *m;
                *m-- = c;
            }
        }

    }
}
