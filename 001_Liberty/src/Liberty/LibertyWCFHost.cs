using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using System.Windows;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.IO;
using Liberty.LabelLibrary;
using System.Net.Security;
using System.Management;
using Liberty.Properties;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Documents;
using System.Runtime.ConstrainedExecution;
using System.Security.Principal;
using System.Runtime.Remoting.Messaging;

namespace Liberty
{
    /// <summary>
    /// A host for WCF communication with Liberty Web applications
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
    public class LibertyWCFHost : ILibertyWCFHost
    {
        /// <summary>
        /// One logger named "Application" shared by every instance of this class.
        /// </summary>
        static readonly ILog log = LogManager.GetLogger("Application");

        /// <summary>
        /// A delegate to forward price changes to the registered handler
        /// </summary>
        /// <param name="sender">The object raising the event</param>
        /// <param name="e">The price change details</param>
        public delegate void PriceChangeEventHandler(object sender, PriceChangeEventArgs e);
        /// <summary>
        /// Static backing field for PriceChangeEvent, shared by every session instance, so a
        /// publish reaches all subscribed sessions.
        /// </summary>
        private static PriceChangeEventHandler PriceChangeEventObject;
        /// <summary>
        /// Kept per session so UnSubscribe removes the same handler this session added.
        /// </summary>
        private PriceChangeEventHandler priceChangeHandler;
        private ILibertyWCFHostCallBack callback;
        /// <summary>
        /// Holds only the latest subscriber's callback: a later Subscribe from any session
        /// overwrites it, and UnSubscribe from any session clears it.
        /// </summary>
        public static ILibertyWCFHostCallBack CB = null;
        public static LibertyWCFHost instance;

        /// <summary>
        /// These accessors update the static field without a lock, using a compare-and-swap loop.
        /// </summary>
        public static event PriceChangeEventHandler PriceChangeEvent
        {
            add
            {
                PriceChangeEventHandler handler;
                PriceChangeEventHandler newHandler;
                // CompareExchange returns the value it found. A mismatch means another thread
                // changed the list after it was read, so the combine is rebuilt from the new
                // value. Combining with a null field yields value alone.
                do
                {
                    handler = PriceChangeEventObject;
                    newHandler = (PriceChangeEventHandler)Delegate.Combine(handler,value);
                }
                while (Interlocked.CompareExchange<PriceChangeEventHandler>(ref PriceChangeEventObject, newHandler, handler)!= handler);

            }
            remove
            {
                PriceChangeEventHandler copy;
                PriceChangeEventHandler newSource;
                // Same retry rule as add. Removing a delegate that is not in the list leaves it
                // unchanged, and removing the last one leaves the field null.
                do
                {
                    copy = PriceChangeEventObject;
                    newSource = (PriceChangeEventHandler)Delegate.Remove(copy, value);
                }
                while (Interlocked.CompareExchange<PriceChangeEventHandler>(ref PriceChangeEventObject, newSource, copy) != copy);
            }
        }

        #region PUBLIC_METHODS

        /// <summary>
        /// Get the version of Liberty
        /// </summary>
        /// <param name="dummy">NOT USED!</param>
        /// <returns>the version of liberty (app.config)</returns>
        public string getLibertyVersion(string dummy)//Get the version of Liberty.
        {
            Console.WriteLine("getLibertyVersion() called");
            return ConfigFileHandler.libertyVersion;
        }
        /// <summary>
        /// Set up backend for shut-down
        /// </summary>
        public void ShutdownRequest()
        {
            Console.WriteLine("System shutdown requested");
            // Logged and flushed first so the power-down record is written before the machine goes
            // off.
            SQLiteLogHandler.DBQ.Enqueue(new InsertEventParameters(SQLiteLogHandler.EVENTID.POWER_DOWN, "Power Down"));
            SQLiteLogHandler.FlushDBQ();
            log.Debug("Remote shutdown request received, power off time is " + DateTime.UtcNow);
            // Case-insensitive match. Only the "z3" engine powers down the printer and the OS;
            // other engine types stop after logging.
            if (ConfigFileHandler.engineType.ToLower().CompareTo("z3") == 0)
            {
                Window1.instance.controller.GetCIS_IO().printerPowerDown();
                // Polls every 2 s with no time bound, so this call does not return until the
                // printer reports it is powered down.
                while (!Window1.instance.controller.GetCIS_IO().isPrinterPoweredDown()) //power down printer
                { 
                    System.Threading.Thread.Sleep(2000);
                }
                ManagementClass mcWin32 = new ManagementClass("Win32_OperatingSystem");
                mcWin32.Get();
                // Enables the caller's privileges for this WMI connection; Win32Shutdown needs the
                // shutdown privilege.
                mcWin32.Scope.Options.EnablePrivileges = true;
                ManagementBaseObject mboShutdownParams =
                     mcWin32.GetMethodParameters("Win32Shutdown");

                // Flag 1 means we want to shut down the system. Use "2" to reboot.
                mboShutdownParams["Flags"] = "1";
                mboShutdownParams["Reserved"] = "0";
                // Win32_OperatingSystem has a single instance for the running system, so this
                // invokes the shutdown once.
                foreach (ManagementObject manObj in mcWin32.GetInstances())
                {
                    manObj.InvokeMethod("Win32Shutdown",
                                       mboShutdownParams, null);
                }
            }
        }
        /// <summary>
        /// Get the printer's name
        /// </summary>
        /// <param name="dummy">not-used</param>
        /// <returns>Printer's name</returns>
        public string getPrinterName(string dummy)
        {
            Console.WriteLine("getPrinterName() called");
            return ConfigFileHandler.PrinterName;
        }
        /// <summary>
        /// A simple test
        /// </summary>
        /// <param name="str">a string to mirror</param>
        /// <returns>the message "Mirror" and the str</returns>
        public string Mirror(string str)
        {
            // Despite its summary, this queues the named stored label for printing and returns a
            // status string.
            Console.WriteLine("Received mirror: {0}", str);
            string mirror = "";
            mirror += "version=" + ConfigFileHandler.libertyVersion + "_"+ str + "_END\r\n";
            mirror += "lang=" + ConfigFileHandler.lang + "\r\n";
            mirror += "PWD_maintenanceMenu=" + ConfigFileHandler.PWD_maintenanceMenu + "\r\n";
            // Rejects empty names and names such as "..\x" that resolve outside the label
            // directory, before any path is built from them.
            if (!IsInsideFolder(ConfigFileHandler.LabelDirectory, str))
            {
                return "Printjob not queued: invalid label name";
            }
            string workingFileName = ConfigFileHandler.LabelDirectory + "\\" + str;
            Console.WriteLine(workingFileName + " sent to printQ");

            PrintJob workingPrintJob = new PrintJob(workingFileName);
            workingPrintJob.SetStoredLabel(true);
            
            Window1.instance.controller.print(workingPrintJob);

            return "Printjob queued: " + ConfigFileHandler.LabelDirectory + "\\" + str;
        }
        /// <summary>
        /// Add a print job
        /// </summary>
        /// <param name="fileName">name of the file to be printed</param>
        /// <param name="copiesSameJob">print how many copies as part of the same job (wash once)</param>
        /// <param name="copiesSeparateJob">Print the same job how many times (wash one between times)</param>
        /// <returns></returns>
        public bool printJob(string libraryName, string fileName, int copiesSameJob, int copiesSeparateJob)
        {


            JobFolder folder = JobFolder.getJobFolderbyName(libraryName);

            // Checked against this library's folder before any file is opened or copied.
            if (!IsInsideFolder(folder.URL, fileName))
            {
                return false;
            }

            PrintJob workingPrintJob = null;
            // Any other folder type leaves workingPrintJob null, and the method returns false.
            switch( folder.folderType)
            {
                case JobFolder.FolderType.LOCAL:
                    workingPrintJob = new PrintJob(folder.URL + "\\" + fileName);
                    workingPrintJob.libraryName = libraryName;
                    workingPrintJob.libraryFileName = fileName;
                    workingPrintJob.SetStoredLabel(true);
                    workingPrintJob.SetCopiesSameJob(copiesSameJob);
                    workingPrintJob.SetCopiesSeparateJob(copiesSeparateJob);
                    Console.WriteLine("Following job will be added to print queue: ");
                    Console.WriteLine("       jobURL: " + folder.URL + "\\" + fileName);
                    Console.WriteLine("       copies -> sameJob:" + copiesSameJob + ", separateJob:" + copiesSeparateJob);

                break;
                case JobFolder.FolderType.WIN_SHARED_DIR:
                    // A random name under the working prn directory, so the job reads a local copy
                    // and two jobs from the same share file get separate copies.
                    string workingFileName= ConfigFileHandler.WorkingDirectory + "\\" + ConfigFileHandler.PrnDirectory + "\\" + System.IO.Path.GetRandomFileName();

                    // Starts as zero. doImpersonationStart fills it through ref, and
                    // doImpersonationEnd receives it back.
                    IntPtr pExistingTokenHandle = new IntPtr(0);

                    // Impersonation covers only the copy. The finally ends it even when File.Copy
                    // throws.
                    WindowsImpersonationContext impersonateContext = JobFolder.doImpersonationStart(folder, ref pExistingTokenHandle);

                    try
                    {
                        File.Copy(folder.URL + "\\" + fileName, workingFileName, true);
                    }
                    finally
                    {
                        JobFolder.doImpersonationEnd(ref pExistingTokenHandle , ref impersonateContext );
                    }

                    workingPrintJob = new PrintJob(workingFileName);
                    workingPrintJob.libraryName = libraryName;
                    workingPrintJob.libraryFileName = fileName;
                    workingPrintJob.SetStoredLabel(true);
                    workingPrintJob.SetCopiesSameJob(copiesSameJob);
                    workingPrintJob.SetCopiesSeparateJob(copiesSeparateJob);

                    Console.WriteLine("Following job will be added to print queue: ");
                    Console.WriteLine("       jobURL: " + folder.URL + "\\" + fileName +", local file: " + workingFileName );
                    Console.WriteLine("       copies -> sameJob:" + copiesSameJob + ", separateJob:" + copiesSeparateJob);

                break;
            }

            if (workingPrintJob != null)
            {
                Window1.instance.controller.print(workingPrintJob);

                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Complete removal of a print job: both local file and DB entry
        /// </summary>
        /// <param name="fileName">File name of the job to be removed</param>
        /// <returns>job successful?</returns>
        public bool deleteJob(string libraryName, string fileName)
        {
            JobFolder targetFolder = JobFolder.getJobFolderbyName(libraryName);

            if (!IsInsideFolder(targetFolder.URL, fileName))
            {
                return false;
            }

            Console.WriteLine("Following job will be deleted: ");
            Console.WriteLine("       jobURL: " + targetFolder.URL + "\\" + fileName);

            // Returns true once the path check passes, whatever deleteJob does.
            JobFolder.deleteJob(libraryName, fileName);

            return true;
        }
        /// <summary>
        /// Get the list of job files in the pre-defined folder in the app.config file
        /// </summary>
        /// <param name="connectionID">NOT USED!</param>
        /// <returns>a string array with file names</returns>
        public string[] getJobListForConnection(int connectionID)
        {
            return MyLabels.listLabelFiles();
        }
        /// <summary>
        /// Gets active/configured job foldes
        /// </summary>
        /// <returns></returns>
        public string[] getAvailableConnections()
        {
            return JobFolder.GetAvailableJobFolders();
        }
        /// <summary>
        /// Get a list of imported jobs in the given library
        /// </summary>
        /// <param name="libraryName">the name of the library in which to look for jobs</param>
        /// <returns>A list of job names</returns>
        public List<JobItem> getJobListByLibraryName(string libraryName)
        {
            JobFolder folder = JobFolder.getJobFolderbyName(libraryName);
            Console.WriteLine("getJobListForLibrary(" + libraryName + ") called, querying: " + folder.URL);
            // The full DateTime range and a null fragment apply no filter.
            return JobFolder.getJobList(folder, DateTime.MinValue, DateTime.MaxValue, null);
        }
        /// <summary>
        /// Gets the job list, in the given library, for jobs added between "from" and "to" and 
        /// matching "fileNameFragment"
        /// </summary>
        /// <param name="libraryName">Library name (aka.: label group)</param>
        /// <param name="from">From date</param>
        /// <param name="to">To date</param>
        /// <param name="fileNameFragment">Anyting typed in text box</param>
        /// <returns></returns>
        public List<JobItem> getFilteredJobListByLibraryName(string libraryName, DateTime from, DateTime to, string fileNameFragment)
        {
            JobFolder folder = JobFolder.getJobFolderbyName(libraryName);
            Console.WriteLine("getJobListForLibrary(" + libraryName + ") called, querying: " + folder.URL);

            // An empty fragment becomes null so getJobList skips name matching. A null from the
            // caller passes through unchanged.
            if (fileNameFragment == "")
                    fileNameFragment = null; // we have no string to search for, matching is not needed as all will match anyway
            
            return JobFolder.getJobList(folder, from, to, fileNameFragment);
        }
        /// <summary>
        /// Subscribe to onPagePrinted event
        /// </summary>
        /// <param name="str">not used</param>
        public void Subscribe(string str)
        {
            //subscribe

                callback = OperationContext.Current.GetCallbackChannel<ILibertyWCFHostCallBack>();
                // The callback above is this session's channel (PerSession instance). The handler
                // joins the static event so every publish reaches it.
                priceChangeHandler = new PriceChangeEventHandler(PriceChangeHandler);
                PriceChangeEvent += priceChangeHandler ;
                Console.WriteLine("client subscribed, callback: "+callback.ToString());
                // Sent at once so the client sees the channel work. If it throws, CB is not set,
                // but the handler stays registered.
                callback.PagePrintedEvent("test");                              
                CB = callback; 
        }
        /// <summary>
        /// Unsubscribe from onPagePrinted event
        /// </summary>
        /// <param name="str"></param>
        public void UnSubscribe(string str)
        {
            Console.WriteLine("client unsubscribed, callback CB set to null");
            // Removing a null handler leaves the list unchanged, so calling UnSubscribe without
            // Subscribe is harmless.
            PriceChangeEvent -= priceChangeHandler;
            priceChangeHandler = null;
            CB = null;
        }
        /// <summary>
        /// Create and pass price event arguments to the handler
        /// </summary>
        /// <param name="item">the item which had a price change</param>
        /// <param name="price">the new price of the item</param>
        /// <param name="change">the change in the price of the item</param>
        public static void PublishPriceChange(string item, double price, double change)
        {
            Console.WriteLine("PublishPriceChange called, item: "+item);
            PriceChangeEventArgs args = new PriceChangeEventArgs();
            args.Item = item;
            args.Price = price;
            args.Change = change;
           
            //call the event
            PriceChangeEventHandler handlers = LibertyWCFHost.PriceChangeEventObject;
            if (handlers != null)
            {
                foreach (PriceChangeEventHandler h in handlers.GetInvocationList())
                {
                    try
                    {
                        h(null, args);
                    }
                    catch (Exception ex)
                    {
                        log.Error("PriceChangeEvent handler failed, removing it: " + ex.Message);
                        PriceChangeEvent -= h;
                    }
                }
            }
            Console.WriteLine("PriceChangeEvent called");

            if (CB != null)
            {
                try
                {
                    CB.PagePrintedEvent( item);
                }
                catch (Exception ex)
                {
                    log.Error("PagePrintedEvent callback failed, dropping it: " + ex.Message);
                    // Dropped after one failure; only a new Subscribe sets it again.
                    CB = null;
                }
            }
        }
        #endregion

        #region PRIVATE_METHODS
        /// <summary>
        /// Checks that a file name joined to a folder resolves to a file inside that folder
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string fileName)
        {
            // Example with base "C:\labels": "a.zpl" resolves to "C:\labels\a.zpl" and passes,
            // while "..\x.zpl" resolves to "C:\x.zpl" and fails.
            if (string.IsNullOrEmpty(fileName))
                return false;
            string basePath = Path.GetFullPath(baseFolder + "\\");
            // The trailing separator keeps "C:\labels2\x" from matching base "C:\labels".
            if (!basePath.EndsWith("\\"))
                basePath += "\\";
            string fullPath = Path.GetFullPath(baseFolder + "\\" + fileName);
            // The length test rejects names that resolve to the folder itself, such as ".". The
            // comparison ignores case, as Windows paths do.
            return fullPath.Length > basePath.Length
                && fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Passes the event data to the caller, the client side of this WCF service
        /// </summary>
        /// <param name="sender">the sender program</param>
        /// <param name="e">The event arguments: printed item name</param>
        public void PriceChangeHandler(object sender, PriceChangeEventArgs e)
        {
            // Uses the channel captured in Subscribe and runs on the publisher's thread, not on
            // this session's call.
            callback.PagePrintedEvent(e.Item);
            Console.WriteLine("PriceChangeHandler called with: " + e.Item);
        }  
        /// <param name="progressState">Printing: start, end, new zpl; other: not printing</param>
        public void reportPrintProcess(string progressState)
        {
            Callback.PagePrintedEvent(progressState);
        } 
        /// <summary>
        /// get the callback contract
        /// </summary>
        private ILibertyWCFHostCallBack Callback
        {
            // Reads OperationContext.Current, so this works only on a thread that is handling a
            // call for this session.
            get { return OperationContext.Current.GetCallbackChannel<ILibertyWCFHostCallBack>(); }
        }
        #endregion
    }
}
