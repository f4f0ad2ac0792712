namespace Liberty
{
    /// <summary>
    /// State of the job being printed: the job, its label count and size, the progress of the
    /// current copy and the ink counters read around it.
    /// </summary>
    public static class CurrentJob
    {
        public static PrintJob printJob;
        public static PageDescriptor descriptor;
        /// <summary>
        /// Labels of one copy: the pages of the job times its same-job copies.
        /// </summary>
        public static int jobLength;
        /// <summary>
        /// Height of one label in inches (raster lines / vertical resolution).
        /// </summary>
        public static double labelHeight;

        private static int _lastPrintedLabelIndex;
        /// <summary>
        /// Labels of the current copy printed so far; the main window shows it (GUIInterface).
        /// </summary>
        public static int lastPrintedLabelIndex
        {
            get { return _lastPrintedLabelIndex; }
            set { _lastPrintedLabelIndex = value; GUIInterface.Instance.lastPrintedLabelIndex = value; }
        }
        /// <summary>
        /// Printed labels not yet written to the statistics; cleared by the statistics writer.
        /// </summary>
        public static int notSavedLabelCount;

        public static long inkDropCountWhenPreparing;
        public static long inkDropCountBeforeJob;
        public static long inkDropCountAfterJob;

        public static int separateCopiesPrinted;
        public static bool needToPrintAgain;
        public static bool isRestarted;
        public static bool wasEndJobTasksCalled;
        /// <summary>
        /// Transfers of the job restarted after an I/O error.
        /// </summary>
        public static int retry;
        public static bool inApplicatorUse;

        /// <summary>
        /// The state of the print manager, which is the state of the current job.
        /// </summary>
        public static MainController.PrintManagerSM.PrintStateID state
        {
            get { return MainController.PrintManagerSM.getCurrentState(); }
        }

        /// <summary>
        /// Makes the job current and starts its copies from the first one (the applicator path
        /// reaches Connect without a separate-copy start). A restart passes the current job
        /// again, so a restarted job is printed from the start.
        /// </summary>
        public static void SetCurrentJob(PrintJob job)
        {
            printJob = job;
            descriptor = job.GetDescriptor();
            jobLength = job.GetPageCount();
            labelHeight = descriptor.Resy != 0 ? (double)descriptor.Rastery / descriptor.Resy : 0;
            separateCopiesPrinted = 0;
            needToPrintAgain = false;
            retry = 0;
            StartOfSeparateCopy();
        }

        /// <summary>
        /// A copy of the current job starts: its label count, ink counters and end tasks start
        /// afresh. Labels not yet saved to the statistics are kept.
        /// </summary>
        public static void StartOfSeparateCopy()
        {
            lastPrintedLabelIndex = 0;
            inkDropCountBeforeJob = 0;
            inkDropCountAfterJob = 0;
            wasEndJobTasksCalled = false;
        }
    }
}
