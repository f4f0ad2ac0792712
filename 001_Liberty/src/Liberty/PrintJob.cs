/*
 * Describes one print job stored in a file. The constructor parses the file with ZJParser to get
 * its page descriptors, the stitched-stream flag and the first and last page positions, then
 * totals pages from the descriptor copy counts. The cancelled, restarted and stored-label flags
 * each sit behind their own lock so other threads can set and read them. A stream to the file is
 * opened lazily by Stream and released by Dispose.
 */
using System.IO;
using System;
using System.Collections.Generic;
using log4net;

namespace Liberty
{
    public class PrintJob : IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger("Application");

        private FileStream stream;

        private String file;
        private int pages;
        public bool stitchedJob;
        private PageDescriptor descriptor;
        private object lockFlag = new object();
        private object cancelFlag = new object();
        private object restartedFlag = new object();
        private bool storedLabel;    
        private bool cancelled;
        private bool restarted;
        private int copiesSameJob = 1;
        private int copiesSeparateJob = 1;
        public bool cutThrough;
        public int jobLength;
        /// <summary>
        /// -1 means unset; the constructor copies both values from ZJParser after parsing.
        /// </summary>
        public long firstPageStartPos = -1;
        public long lastPageEndPos = -1;
        public int lastPrintedLabelIndex = 0;
        public int labelCount;
        public int notSavedLabelCount;
        public double labelHeight;
        public string libraryName = null;
        public string libraryFileName = null;

        public FileStream Stream
        {
            get
            {
                // Opened on first access only and reused afterwards; File.Open with FileMode.Open
                // throws if the file is gone by then.
                if (this.stream == null)
                {
                    this.stream = File.Open(this.file, FileMode.Open);
                }
                return this.stream;
            }
        }

        public bool isValidStream
        {
            get
            {
                // False when the descriptor is INVALID_STREAM, which the constructor assigns when
                // parsing fails.
                return !(this.descriptor == PageDescriptor.INVALID_STREAM);
            }
        }

        /// <summary>
        /// The copy count is applied after the file constructor has counted pages, so the total is
        /// multiplied: 3 pages with count 2 gives 6.
        /// </summary>
        public PrintJob(String file, int count):this(file)        
        {
            SetCopiesSameJob(count);
        }
        public PrintJob(String file, bool cutThrough)
            : this(file)
        {
            this.cutThrough = cutThrough;
        }
        public PrintJob(String file)
        {
            this.file = file;
            this.storedLabel = false;
            this.cancelled = false;
            this.stitchedJob = false;
            this.libraryName = null;
            this.libraryFileName = null;
            // Checking for the file first gives a plain "does not exist" error instead of a
            // failure inside the parser.
            if (!File.Exists(file))
            {

                log.Debug("Job file "+ file + " does not exist.");
                throw new Exception("File does not exists: " + file);
            }
            try
            {
                List<PageDescriptor> list = ZJParser.getJobDescriptor(File.Open(file, FileMode.Open), 0);
                // These are static ZJParser values filled by the getJobDescriptor call just above,
                // so they must be read right after it.
                this.stitchedJob = ZJParser.isStitchedStream;
                this.firstPageStartPos = ZJParser.firstStartPagePos;
                this.lastPageEndPos = ZJParser.lastEndPagePos;
                // The first descriptor stands for the whole job; an empty list throws here and is
                // handled by the catch below.
                this.descriptor = list[0];

                // Count pages:
                foreach (PageDescriptor desc in list)
                    this.pages += (int)desc.Copies;
             }
            catch (Exception e)
            {
                log.Debug("Error in printjob constructor: " + e.ToString());
                this.descriptor = PageDescriptor.INVALID_STREAM;
                // The descriptor is marked invalid and logged, then the original exception is
                // rethrown, so the caller gets no instance.
                throw;
            }
        }

        public PageDescriptor GetDescriptor()
        {
            return this.descriptor;
        }

        public String GetFile()
        {
            return this.file;
        }

        public int GetPageCount()
        {
            return this.pages;
        }

        public bool IsStoredLabel()
        {
            bool result;
            // Each flag has its own lock object, so reading one flag never waits on a thread that
            // is setting another.
            lock (this.lockFlag)
            {
                result = this.storedLabel;
            }
            return result;
        }

        public void SetStoredLabel(bool value)
        {
            lock (this.lockFlag)
            {
                this.storedLabel = value;
            }
        }

        public bool IsCancelled()
        {
            bool result;
            lock (this.cancelFlag)
            {
                result = this.cancelled;
            }
            return result;
        }

        public bool isRestarted()
        {
            bool result;
            lock (this.restartedFlag)
            {
                result = this.restarted;
            }
            return result;
        }
        

        public void SetCancelled(bool value)
        {
            lock (this.cancelFlag)
            {
                this.cancelled = value;
            }
        }

        public void SetRestarted(bool value)
        {
            lock (this.restartedFlag)
            {
                this.restarted = value;
            }
        }

        public int GetCopiesSameJob()
        {
            return this.copiesSameJob;
        }

        /// <summary>
        /// This multiplies the current total, so repeated calls compound: 4 pages, then
        /// SetCopiesSameJob(2) and then (3), gives 24 pages while copiesSameJob reads 3.
        /// </summary>
        public void SetCopiesSameJob(int copies)
        {
            this.copiesSameJob = copies;
            this.pages *= copies;
        }

        public int GetCopiesSeparateJob()
        {
            return this.copiesSeparateJob;
        }

        /// <summary>
        /// The value is only stored; unlike SetCopiesSameJob, the page count stays the same.
        /// </summary>
        public void SetCopiesSeparateJob(int copies)
        {
            this.copiesSeparateJob = copies;
        }
        public void Dispose()
        {
            // Only the stream opened through Stream is released; if Stream was never read, nothing
            // happens.
            if (stream != null)
            {
                stream.Dispose();
            }            
        }
    }
}
