/*
 * Runs setup steps for two Windows services and a license as a table of numbered tasks, each
 * holding a function that returns a status, a comment and the id of the task to run next. perform
 * walks that chain through performSingle, which copies each result onto the task and hands the
 * task to an optional callback, and through getTaskByID, which resolves the next id in initTasks.
 * The service tasks query, start and stop services through ServiceController and branch on the
 * exact status texts produced by checkServiceStatus. The license tasks call into Config and return
 * early while Config.connected is false. stopRENLAREXService clears that flag, and
 * connect2RENLAREXService checks it before starting a background connection attempt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO;
using CyvoLor;
using System.ServiceProcess;
using System.Management;
using System.Windows;

using System.Threading;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Security.Cryptography;

namespace CyvoLor
{
    public static class Initialization
    {
        /// <summary>
        /// Holds the most recent connection thread started by connect2RENLAREXService; each call
        /// that starts one replaces the reference and leaves any earlier thread running on its own.
        /// </summary>
        static Thread m_checkService;
        /// <summary>
        /// Assigned through out parameters by checkLicense on every run that gets past the
        /// connection check, whether the license check succeeds or not.
        /// </summary>
        public static  string licenseGUID;
        public static  string licenseModules;

        static List<InitTask> pendingTasks = new List<InitTask>();

        /// <summary>
        /// Rebuilt on every read; each entry is "task:id\n", e.g. "Start RENLAREX service.:030\n".
        /// </summary>
        public static List<string> taskDescriptionList 
        {
            get
            {
                List<string> list = new List<string>();
                foreach (InitTask task in Initialization.initTasks)
                {
                    string str = task.task; str += ":" + task.id + "\n";
                    list.Add(str);
                }
                return list;
            }
        }
        
        /// <summary>
        /// Lookup table for perform and getTaskByID: a followingID only continues a chain when it
        /// equals one of these ids. Functions not listed here, such as
        /// checkRENLAREXServiceInstalled, can start a chain when passed directly but cannot be
        /// reached by id.
        /// </summary>
        public static List<InitTask> initTasks = new List<InitTask>()
        {
            new InitTask() {id = "030", task = "Start RENLAREX service.", status = "", comment = "", func = startRENLAREXService}, 
            new InitTask() {id = "035", task = "Stop RENLAREX service.", status = "", comment = "", func = stopRENLAREXService}, 
            new InitTask() {id = "040", task = "Connect client to RENLAREX service.", status = "", comment = "", func = connect2RENLAREXService}, 

            new InitTask() {id = "050", task = "Restart RENLAREX service.", status = "", comment = "", func = restartRENLAREXService},

            new InitTask() {id = "060", task = "Generate license enquiry.", status = "", comment = "", func = generateLicenseEnquiry}, 
            new InitTask() {id = "061", task = "Save license file.", status = "", comment = "", func = saveLicenseFile}, 
            new InitTask() {id = "062", task = "Delete license file.", status = "", comment = "", func = deleteLicenseFile}, 
            new InitTask() {id = "064", task = "Check license file.", status = "", comment = "", func = checkLicenseFileInstalled}, 
            new InitTask() {id = "065", task = "Check license.", status = "", comment = "", func = checkLicense},

            new InitTask() {id = "070", task = "Start RENLAREX Wide Format Starter service.", status = "", comment = "", func = startRENLAREXWideFormatStarterService}, 
            new InitTask() {id = "072", task = "Stop RENLAREX Wide Format Starter service.", status = "", comment = "", func = stopRENLAREXWideFormatStarterService}, 
        };

        public static List<InitTask> RENLAREXServiceTasks = new List<InitTask>()
        {
        };
        /// <summary>
        /// One step of the table; status and comment are overwritten from each result by
        /// performSingle, so they describe the latest run only.
        /// </summary>
        public class InitTask
        {
            public string id;
            public string task;
            public string status;
            public string comment;
            /// <summary>
            /// Receives the task itself and the caller's callback; returning null makes perform
            /// stop after this step.
            /// </summary>
            public Func<InitTask, Action<InitTask>, InitTaskResult> func = null;
        }
        /// <summary>
        /// What a task function reports; followingID names the next task id, and null, an empty
        /// string or an id absent from initTasks ends a chain in perform.
        /// </summary>
        public class InitTaskResult
        {
            public string status;
            public string comment;
            public string followingID;
        }
        /// <summary>
        /// Linear search by exact id; returns null when no entry matches, which is how perform
        /// detects the end of a chain.
        /// </summary>
        public static InitTask getTaskByID(string id)
        {
            InitTask task;
            try
            {
                task = initTasks.Find(x => x.id == id);
            }
            catch (Exception e)
            {
                task = null;
            }
            return task;
        }
        public static InitTaskResult performSingle(InitTask task, Action<InitTask> callback = null)
        {
            // call the function and set the task state based on the result
            InitTaskResult rslt = null;
            // If the task function throws, rslt stays null so perform stops; the error is shown
            // and logged, and the task's status is blanked while its previous comment is kept.
            try
            {
                rslt = task.func(task, callback);
                if (rslt != null)
                {
                    // A result whose fields were never set, as generateLicenseEnquiry returns for
                    // the service itself, makes the task's status and comment null rather than
                    // empty.
                    task.comment = rslt.comment;
                    task.status = rslt.status;
                }
                else
                {
                    task.comment = "";
                    task.status = "";
                }
                // The callback runs after the task fields are updated so it sees this run's
                // outcome; if the callback throws, the handler below runs but the result already
                // obtained is still returned.
                if (callback != null)
                    callback(task);
            }
            catch (Exception e)
            {
                ErrorHandler.showAndLog("Error:" + e.ToString());
                task.status = "";
            }
            return rslt;
        }
        /// <summary>
        /// Runs task and then each task named by the previous result's followingID, returning the
        /// last result. Example: startRENLAREXService on a stopped service returns followingID 040,
        /// so connect2RENLAREXService runs next; its followingID is empty, the lookup yields null
        /// and the loop ends. The loop keeps going as long as every result names an id in
        /// initTasks.
        /// </summary>
        public static InitTaskResult perform(InitTask task, Action<InitTask> callback = null)
        {
            InitTaskResult rslt = null;
            // perform the tasks one following the next starting with the first one
            do
            {

                rslt = performSingle(task, callback);
                if (rslt != null)
                {
                    task = getTaskByID(rslt.followingID);
                }
                else
                {
                    task = null;
                }
            } while (task != null);
            return rslt;
        }

        /// <summary>
        /// Returns null rather than throwing when the file does not exist.
        /// </summary>
        public static string loadFile(string path)
        {
            string data = null;
            if (File.Exists(path))
            {
                data = File.ReadAllText(path);
            }
            return data;

        }
        /// <summary>
        /// Shared by every startProcess call in the process.
        /// </summary>
        private static bool useShellExecute = false;
        public static bool UseShellExecute
        {
            get { return useShellExecute; }
            set { useShellExecute = value; }
        }
        /// <summary>
        /// Starts fn and returns without waiting for it to exit.
        /// </summary>
        public static void startProcess(string fn, string arg = null)
        {
            var proc = new System.Diagnostics.Process();
            var si = new System.Diagnostics.ProcessStartInfo();
            si.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
            si.FileName = fn;
            if (arg != null)
            {
                si.Arguments = arg;
            }
            // ProcessStartInfo honours the runas verb, which asks Windows for elevation, only when
            // UseShellExecute is true; with the default false the process starts with the caller's
            // rights.
            si.Verb = "runas";
            si.UseShellExecute = UseShellExecute;

            proc.StartInfo = si;
            proc.Start();
        }
        /// <summary>
        /// Returns true only when the current Windows identity is in the built-in Administrators
        /// role; any exception during the check is treated as not an administrator.
        /// </summary>
        public static bool IsUserAdministrator()
        {
            //bool value to hold our return value
            bool isAdmin;
            try
            {
                //get the currently logged in user
                WindowsIdentity user = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(user);
            isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (UnauthorizedAccessException ex)
            {
                isAdmin = false;
            }
            catch (Exception ex)
            {
                isAdmin =false;
            }
            return isAdmin;
        }
        /// <summary>
        /// Picks the next step from whether the main service exists: 060 when it is missing and 030
        /// when it is present. Matching compares ServiceName exactly and case-sensitively.
        /// </summary>
        public static InitTaskResult checkRENLAREXServiceInstalled(InitTask task, Action<InitTask> callback = null)
        {
            InitTaskResult rslt = new InitTaskResult();

            ServiceController[] services = ServiceController.GetServices();
            var control = services.FirstOrDefault(x => x.ServiceName == RENLAREXService.serviceName);

            if (control == null)
            {
                rslt.status = "Not installed!";
                rslt.followingID = "060"; // goto generate license enquiry
            }
            else
            {
                rslt.status = "OK!";
                rslt.followingID = "030";// goto check/start RENLAREX service
            }

            return rslt;
        }
        /// <summary>
        /// Maps the service's current state to a fixed text. The start and stop functions compare
        /// these texts literally, so changing one of them, for example service running or service
        /// stopped, changes their branching. followingID is always empty, so a chain stops after
        /// this step unless a caller overrides it.
        /// </summary>
        public static InitTaskResult checkServiceStatus(string serviceName, InitTask task, Action<InitTask> callback = null)
        {
            var invokeResult = new InitTaskResult();
            var control = ServiceController.GetServices().FirstOrDefault(x => x.ServiceName == serviceName);
            if (control == null)
            {
                invokeResult.status = "service not installed!";
                invokeResult.followingID = "";
            }
            else
            {
                string s = null;
                switch (control.Status)
                {
                    case ServiceControllerStatus.Running:
                        s = "service running";
                        break;
                    case ServiceControllerStatus.Stopped:
                        s = "service stopped";
                        break;
                    case ServiceControllerStatus.Paused:
                        s = "service paused";
                        break;
                    // Callers treat this and the other pending or paused texts as neither running
                    // nor stopped, so start and stop return them unchanged.
                    case ServiceControllerStatus.StopPending:
                        s = "stopping";
                        break;
                    case ServiceControllerStatus.StartPending:
                        s = "service starting";
                        break;
                    case ServiceControllerStatus.ContinuePending:
                        s = "service continuing";
                        break;
                    case ServiceControllerStatus.PausePending:
                        s = "service pausing";
                        break;
                    default:
                        s = "unknow service status";
                        break;

                }
                invokeResult.status = s;
                invokeResult.followingID = "";
            }
            return invokeResult;
        }
        public static InitTaskResult checkRENLAREXServiceStatus(InitTask task, Action<InitTask> callback = null)
        {
            return checkServiceStatus(RENLAREXService.serviceName, task, callback);

        }
        /// <summary>
        /// Reports 080 as the next step when the starter service is missing; when it is present
        /// followingID stays null, which ends a chain.
        /// </summary>
        public static InitTaskResult checkRENLAREXWideFormatStarterServiceInstalled(InitTask task, Action<InitTask> callback = null)
        {
            InitTaskResult rslt = new InitTaskResult();

            ServiceController[] services = ServiceController.GetServices();
            var control = services.FirstOrDefault(x => x.ServiceName == RENLAREXWideFormatStarterService.serviceName);

            if (control == null)
            {
                rslt.status = "Not installed!";
                rslt.followingID = "080";
            }
            else
            {
                rslt.status = "OK!";
            }

            return rslt;
        }
        public static InitTaskResult checkRENLAREXWideFormatStarterServiceStatus(InitTask task, Action<InitTask> callback = null)
        {
           return checkServiceStatus(RENLAREXWideFormatStarterService.serviceName, task, callback);
        }
        /// <summary>
        /// Starts the main service only when it reports exactly stopped; a paused, pending or
        /// missing service gets its status text back unchanged with an empty followingID.
        /// </summary>
        public static InitTaskResult startRENLAREXService(InitTask task, Action<InitTask> callback = null)
        {
            InitTaskResult rslt = null;

            ServiceController[] services = ServiceController.GetServices();
            var control = services.FirstOrDefault(x => x.ServiceName == RENLAREXService.serviceName);

            rslt = checkRENLAREXServiceStatus(task, callback);
            if (rslt.status == "service running")
            {
                // Already running: followingID stays empty, so perform does not go on to connect.
                rslt.comment = "service already started, OK!";
            }
            else if (rslt.status == "service stopped")
            {
                try
                {
                    // Start only sends the request; the status is recorded as running at once,
                    // without waiting for the service to reach Running, and 040 sends perform on
                    // to connect2RENLAREXService, which polls the real state.
                    control.Start();
                    rslt.status = "service running";
                    rslt.followingID = "040";
                }
                catch (Exception e)
                {

                    // A failed start keeps the stopped status and puts the exception text in the
                    // comment.
                    rslt.status = "service stopped";
                    rslt.comment = e.ToString();
                }
            }


            return rslt;
        }
        /// <summary>
        /// Mirrors startRENLAREXService: stops only when the service reports exactly running and
        /// leaves other states as reported. Stop returns without waiting for the service to stop;
        /// restartRENLAREXService does that waiting.
        /// </summary>
        public static InitTaskResult stopRENLAREXService(InitTask task, Action<InitTask> callback = null)
        {
            InitTaskResult rslt = null;

            ServiceController[] services = ServiceController.GetServices();
            var control = services.FirstOrDefault(x => x.ServiceName == RENLAREXService.serviceName);

            rslt = checkRENLAREXServiceStatus(task, callback);
            if (rslt.status == "service stopped")
            {
                rslt.comment = "service already stopped, OK!";
            }
            else if (rslt.status == "service running")
            {
                try
                {
                    control.Stop();
                    // Cleared so that the license tasks refuse to run and connect2RENLAREXService
                    // starts a new connection attempt after the service comes back.
                    Config.connected = false; 
                    rslt.status = "service stopped";
                }
                catch (Exception e)
                {

                    rslt.status = "service running";
                    rslt.comment = e.ToString();
                }
            }
            return rslt;
        }

        /// <summary>
        /// Stops the main service, waits for it to stop and starts it again; the returned result is
        /// the one from the start attempt.
        /// </summary>
        public static InitTaskResult restartRENLAREXService(InitTask task, Action<InitTask> callback = null)
        {
            InitTaskResult rslt = null;

            rslt = stopRENLAREXService(task, callback);
            // The loop body runs once before the counter is tested, so with 10 it polls up to 11
            // times, roughly 11 seconds, ending early once the service reports stopped or missing.
            int cnt = 10;

            do
            {
                Thread.Sleep(1000);
                rslt = checkRENLAREXServiceStatus(task, callback);
                if (rslt.status == "service stopped" || rslt.status == "service not installed!")
                {
                    break;
                }
            } while (cnt-- > 0);


            // Runs even if the wait timed out; in that case the service is not exactly stopped, so
            // startRENLAREXService leaves it as found.
            rslt = startRENLAREXService(task, callback);
            // Cleared so perform ends after a restart instead of following the 040 that
            // startRENLAREXService sets.
            rslt.followingID = "";

            return rslt;
        }


        /// <summary>
        /// Same logic as startRENLAREXService for the starter service, except that a successful
        /// start sets no followingID.
        /// </summary>
        public static InitTaskResult startRENLAREXWideFormatStarterService(InitTask task, Action<InitTask> callback = null)
        {
            InitTaskResult rslt = null;

            ServiceController[] services = ServiceController.GetServices();
            var control = services.FirstOrDefault(x => x.ServiceName == RENLAREXWideFormatStarterService.serviceName);

            rslt = checkRENLAREXWideFormatStarterServiceStatus(task, callback);
            if (rslt.status == "service running")
            {
                rslt.comment = "service already started, OK!";
            }
            else if (rslt.status == "service stopped")
            {
                try
                {
                    control.Start();
                    rslt.status = "service running";
                }
                catch (Exception e)
                {

                    rslt.status = "service stopped";
                    rslt.comment = e.ToString();
                }
            }


            return rslt;
        }
        /// <summary>
        /// Same logic as stopRENLAREXService for the starter service, without touching
        /// Config.connected.
        /// </summary>
        public static InitTaskResult stopRENLAREXWideFormatStarterService(InitTask task, Action<InitTask> callback = null)
        {
            InitTaskResult rslt = null;

            ServiceController[] services = ServiceController.GetServices();
            var control = services.FirstOrDefault(x => x.ServiceName == RENLAREXWideFormatStarterService.serviceName);

            rslt = checkRENLAREXWideFormatStarterServiceStatus(task, callback);
            if (rslt.status == "service stopped")
            {
                rslt.comment = "service already stopped, OK!";
            }
            else if (rslt.status == "service running")
            {
                try
                {
                    control.Stop();
                    rslt.status = "service stopped";
                }
                catch (Exception e)
                {

                    rslt.status = "service running";
                    rslt.comment = e.ToString();
                }
            }
            return rslt;
        }

        /// <summary>
        /// Polls for the main service to run, up to 11 checks two seconds apart, about 22 seconds.
        /// Once it runs, the function either reports an existing connection or starts a background
        /// thread on Config.tryConnectToService and returns at once, so the status only says an
        /// attempt is under way. If the service never runs, the last status text from
        /// checkServiceStatus is returned.
        /// </summary>
        public static InitTaskResult connect2RENLAREXService(InitTask task, Action<InitTask> callback = null)
        {
            InitTaskResult rslt = null;
            int numberOfAttempts = 10;

            do
            {
                rslt = checkRENLAREXServiceStatus(task, callback);
                if (rslt.status == "service running")
                {
                    if (Config.connected)
                    {
                        rslt.status = "client already connected";
                        break;
                    }
                    m_checkService = new Thread(new ThreadStart(Config.tryConnectToService));
                    m_checkService.Name = "checkRENLAREXServiceThread";
                    // A background thread does not keep the process alive when the application
                    // exits.
                    m_checkService.IsBackground = true;
                    m_checkService.Start();
                    rslt.status = "client tries to connect to service ...";
                    break;
                }
                Thread.Sleep(2000);
            } while (numberOfAttempts-- > 0);
            // Forced empty so a chain always ends here.
            rslt.followingID = "";
            return rslt;
        }

        /// <summary>
        /// Loads each file named in clearData.fileNameDict from the clear-data directory into
        /// clearData.fileContentDict and records in the comment whether each was found. The status
        /// is OK when all were found, missing when none were and incomplete otherwise; with three
        /// names and two files present, 2 of 3 gives incomplete. An empty name table counts as OK,
        /// since 0 equals 0.
        /// </summary>
        public static InitTaskResult checkClearInstallFilesAvailability(InitTask task, Action<InitTask> callback = null)
        {
            InitTaskResult rslt = new InitTaskResult();


            int numFilesTotal = clearData.fileNameDict.Count();
            int numFilesFound = 0;
            rslt.comment = "";
            foreach(var dictKeyValue in clearData.fileNameDict){
                string filename = RENLAREXService.clearDataDirectory + "\\" + dictKeyValue.Value;
                if (File.Exists(filename))
                {
                    numFilesFound++;
                    byte[] fileContent = File.ReadAllBytes(filename);
                    // Overwrites any earlier content for this key; entries for files that are now
                    // missing keep what an earlier run stored.
                    clearData.fileContentDict[dictKeyValue.Key] = fileContent;
                    rslt.comment += "(" + dictKeyValue.Value.ToString() + " found)";
                }else
                {
                    rslt.comment += "(" + dictKeyValue.Value.ToString() + " not found)";
                }
            }
            if (numFilesTotal == numFilesFound)
            {
                rslt.status = "OK";
            }else if (numFilesFound == 0)
            {
                rslt.status = "missing";
            }
            else
            {
                rslt.status = "incomplete";
            }

            return rslt;
        }
        /// <summary>
        /// Writes the bytes returned by Config.getHelloData to a new enquiry file in the license
        /// directory. Requires Config.connected; when the running program identifies itself as the
        /// service or its console tester, it returns a result with null status, which performSingle
        /// copies onto the task.
        /// </summary>
        public static InitTaskResult generateLicenseEnquiry(InitTask task, Action<InitTask> callback = null)
        {
            InitTaskResult rslt = new InitTaskResult();

            if (!Config.connected)
            {
                rslt.status = "No connection to service!";
                return rslt;
            }

            if (IAm.id == IAm.ID.RENLAREXService || IAm.id == IAm.ID.RENLAREXServiceConsoleTester)
                return rslt; // service doesnt need a license.

            byte[] availableModules = Config.getHelloData();
            if (!Directory.Exists(RENLAREXService.licenseDirectory))
            {
                DirectoryInfo di = Directory.CreateDirectory(RENLAREXService.licenseDirectory);
                // Interim status sent through the callback; performSingle overwrites it with the
                // final result afterwards.
                task.status = "Created directory: ";
                if (callback != null)
                    callback(task);
            }
            // The name is the enquiry base name, an underscore, the local time as a 14-digit
            // yyyyMMddHHmmss stamp and .enq; two calls in the same second produce the same name,
            // and the second write replaces the first.
            string enquiryFilename = RENLAREXService.licenseDirectory + '\\' + RENLAREXService.licenseEnquiryFileName + '_' + DateTime.Now.ToString("yyyyMMddHHmmss") + ".enq";


            File.WriteAllBytes(enquiryFilename, availableModules);
            rslt.status = "OK!";
            rslt.followingID = "";


            return rslt;
        }
        /// <summary>
        /// Passes the license file's full path to Config.installService when the file exists in the
        /// license directory; OK! only means that call returned without throwing, since it yields
        /// nothing that is checked.
        /// </summary>
        public static InitTaskResult saveLicenseFile(InitTask task, Action<InitTask> callback = null)
        {
            InitTaskResult rslt = new InitTaskResult();

            if (!Config.connected)
            {
                rslt.status = "No connection to service!";
                return rslt;
            }

            rslt = new InitTaskResult();
            string licenseFilename = RENLAREXService.licenseDirectory + '\\' + LicenseHandler.licenseFile;

            if (File.Exists(licenseFilename))
            {
                Config.installService(licenseFilename);
                rslt.status = "OK!";
            }
            else
            {
                rslt.status = "not OK!";
                rslt.comment = licenseFilename + " not exists! Send enquiry, wait for answer ...";
            }
            rslt.followingID = "";
            return rslt;
        }
        /// <summary>
        /// Asks Config whether a license is installed and maps the answer to OK! or Not installed!;
        /// requires a connection.
        /// </summary>
        public static InitTaskResult checkLicenseFileInstalled(InitTask task, Action<InitTask> callback = null)
        {
            InitTaskResult rslt = new InitTaskResult();

            if (!Config.connected)
            {
                rslt.status = "No connection to service!";
                return rslt;
            }

            rslt = new InitTaskResult();
            bool r = Config.checkLicenseFileInstalled();
            if (r)
            {
                rslt.status = "OK!";
            }
            else
            {
                rslt.status = "Not installed!";
            }
            rslt.followingID = "";
            return rslt;
        }
        /// <summary>
        /// Reports license removed as soon as Config.deleteLicense returns; no outcome of the
        /// deletion is inspected here.
        /// </summary>
        public static InitTaskResult deleteLicenseFile(InitTask task, Action<InitTask> callback = null)
        {
            InitTaskResult rslt = new InitTaskResult();

            if (!Config.connected)
            {
                rslt.status = "No connection to service!";
                return rslt;
            }

            rslt = new InitTaskResult();
            Config.deleteLicense();

            rslt.status = "license removed";
            rslt.followingID = "";
            return rslt;
        }
        /// <summary>
        /// Stores the GUID and module data from Config.checkLicense in the static fields. On
        /// success the comment starts with the UUID; any error message is appended between line
        /// breaks, so a failure with a message yields a comment that begins with a line break.
        /// followingID stays null, ending a chain.
        /// </summary>
        public static InitTaskResult checkLicense(InitTask task, Action<InitTask> callback = null)
        {
            InitTaskResult rslt = new InitTaskResult();

            if (!Config.connected)
            {
                rslt.status = "No connection to service!";
                return rslt;
            }

            rslt = new InitTaskResult();
            string errMsg;
            bool r = Config.checkLicense(out licenseGUID, out licenseModules, out errMsg);
            rslt.status = (r ? "OK!" : "not OK!");
            if (r)
            {
                rslt.comment = "UUID: " + licenseGUID;
            }
            if (errMsg != null)
            {
                rslt.comment += "\n" + errMsg + "\n";
            }
            return rslt;
        }
        /// <summary>
        /// Names and paths for the main service; the three directories are built from baseDirectory
        /// once, when the class is initialised, so assigning baseDirectory later does not move
        /// them.
        /// </summary>
        public static class RENLAREXService
        {
            public enum ID
            {
                InstallUtilExecutable = 0,
                InstallutilConfiguration,
                RENLAREXServiceExecutable,
                WideFormatStarterServiceExecutable,
                SubinACL,
            }

            public static string serviceName = "Library RENLAREXService";
            public static string baseDirectory = "C:\\ProgramData\\AlreVan\\RENLAREXService";
            public static string serviceDirectory = baseDirectory + "\\Service";
            public static string clearDataDirectory = baseDirectory + "\\ClearData";
            public static string licenseDirectory = baseDirectory + "\\License";
            public static string licenseEnquiryFileName = "license_enquiry";
        }
        /// <summary>
        /// Same base directory and service subdirectory as RENLAREXService, but held in separate
        /// fields, so changing one class's paths does not change the other's.
        /// </summary>
        public static class RENLAREXWideFormatStarterService
        {
            public enum ID
            {
                InstallUtilExecutable = 0,
                InstallutilConfiguration,
                WideFormatStarterServiceExecutable,
                SubinACL,
            }
            public static string serviceName = "RENLAREX WFS Starter Service";
            public static string baseDirectory = "C:\\ProgramData\\AlreVan\\RENLAREXService";
            public static string serviceDirectory = baseDirectory + "\\Service";
        }

        /// <summary>
        /// Pairs each clear-data item with its file name and, after
        /// checkClearInstallFilesAvailability, with its loaded bytes, both keyed by the same ID.
        /// </summary>
        public static class clearData
        {
            public enum ID : int
            {
                LibertyPrivateKeyContainer = 0, 
                GatewayPublickey,
                QueryData
            }
            public static Dictionary<ID, string> fileNameDict = new Dictionary<ID, string>()
            {
                { ID.LibertyPrivateKeyContainer, RTIWFSCrypto.LibertyPrivateKey.xmlRsaContainerFileName},
                { ID.GatewayPublickey, RTIWFSCrypto.GatewayPublickey.xmlRsaPublicFileName},
                { ID.QueryData, DemoTransTestPackage.queryDataFileName},

            };
            /// <summary>
            /// Empty until checkClearInstallFilesAvailability runs; holds entries only for files
            /// found in some run.
            /// </summary>
            public static Dictionary<ID, byte[]> fileContentDict = new Dictionary<ID, byte[]>();
        }
    }
}
