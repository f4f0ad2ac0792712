/*
 * Reads connection descriptions from ".txt" files in the "Connections" folder under
 * ConfigFileHandler.WorkingDirectory, and lists or deletes ".prn" job files in the folder each
 * connection points to. For a Windows-share connection, the file work runs between
 * doImpersonationStart and doImpersonationEnd, which log on with the connection's credentials and
 * hold a static mutex. Listing registers each job file with LabelLibraryDBhandler, reads the
 * stored record back, filters it by date and name and sorts newest first. Because a Mutex is owned
 * by the thread that acquired it, the start and end calls must pair up on the same thread.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ComponentModel; 
using System.Threading;
using System.Linq;

namespace Liberty.LabelLibrary
{
    class JobFolder
    {
        //used to enforce separation in threads with shared Windows impersonalization requests/state.
        static Mutex Impersonalize_mutex;

        public enum FolderType { LOCAL, WIN_SHARED_DIR, FTP }

        private static readonly ILog log = log4net.LogManager.GetLogger("Application"); 

        public FolderType folderType;
        public string URL;

        //with impersonalization of Windows integrity plane by a C# written kiosk...
        public string username;
        public string password;
        public string domain;

        static JobFolder()
        {
            Impersonalize_mutex = new Mutex();
        }

        /// <summary>
        /// Returns connection names: the file name with its last four characters dropped, so
        /// "...\Connections\Shop.txt" becomes "Shop". The ".txt" test ignores case, so "Shop.TXT"
        /// also gives "Shop". Returns null when the folder cannot be read, and an empty array when
        /// it holds no matching file.
        /// </summary>
        public static string[] GetAvailableJobFolders()
        {
            //search on the connections folder for txt files
            string[] files = null;
            List<String> retVal = new List<string>();
            try
            {
                log.Debug("Getting jobfolder list from folder: " + ConfigFileHandler.WorkingDirectory + "\\Connections");
                files = Directory.GetFiles(ConfigFileHandler.WorkingDirectory + "\\Connections"); 
            }
            catch (Exception ex)
            {
                log.Debug("Getting jobfolder list from folder: " + ConfigFileHandler.WorkingDirectory + "\\Connections" + "failed: \r\n" + ex.StackTrace); 
                return null;
            }

            if (files == null) return null; 

            foreach (string file in files)
            {
                // *.txt should be there - connection file extension
                if (file.EndsWith(".txt", true, null))
                {
                    Console.WriteLine(file);
                    String tmpString = file.Substring(file.LastIndexOf("\\")+1);
                    retVal.Add(tmpString.Substring(0,tmpString.Length-4));
                }
            }
          
            return retVal.ToArray<string>(); 
        }

        /// <summary>
        /// Loads "&lt;connectionName&gt;.txt" as lines of "key = value", with keys trimmed and
        /// matched case-insensitively; unknown keys are skipped and a repeated key keeps its last
        /// value. An unrecognised or missing type leaves folderType at its default, LOCAL. Returns
        /// null on an IOException, which includes a missing file.
        /// </summary>
        public static JobFolder getJobFolderbyName(string connectionName)
        {
            JobFolder retVal = new JobFolder();

            TextReader reader = null;
            try
            {

                reader = new StreamReader(ConfigFileHandler.WorkingDirectory + "\\Connections\\" + connectionName + ".txt");

                string line;

                while ((line = reader.ReadLine()) != null)
                {
                    // Lines beginning with "password" are echoed masked so the credential does not
                    // reach the console.
                    Console.WriteLine(line.Trim().ToLower().StartsWith("password") ? "password = ****" : line);
                    // Only a "#" in the first column marks a comment; an indented "#" line is
                    // parsed as a setting.
                    if (!line.StartsWith("#"))
                    {
                        //select the credentials and the data from the file - each string is of type property = value
                        string[] parameterValue = line.Split(new char[] { '=' }, 2);

                        switch (parameterValue[0].Trim().ToLower())
                        {
                            case "type":
                                switch (parameterValue[1].Trim().ToLower())
                                {
                                    case "local": retVal.folderType = FolderType.LOCAL; break; 
                                    case "windowsshare": retVal.folderType = FolderType.WIN_SHARED_DIR; break;
                                }
                            break;
                            case "url":
                                retVal.URL = parameterValue[1].Trim();
                            break;
                            case "username": 
                                retVal.username = parameterValue[1].Trim();
                            break;
                            case "password": 
                                retVal.password = parameterValue[1].Trim();
                            break;
                            case "domain":
                                retVal.domain = parameterValue[1].Trim();
                            break;
                        }
                    }
                }
                return retVal;
            }
            catch (IOException e)
            {
                Console.WriteLine("IOException occured during connection file read: " + e.ToString() + e.StackTrace);
                if (reader != null) reader.Close();
                return null;
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }
        }


        // collects Windows identity plane and tokenHandle to be saved for the end of impersonalization
        // look up the LogonUser (advapi32.dll) requirements from msdn
        [DllImport("advapi32.dll", EntryPoint = "LogonUser", SetLastError = true,
                   CharSet = CharSet.Unicode)]
        public static extern bool LogonUser(String lpszUsername,
                                            String lpszDomain,
                                            String lpszPassword,
                                            int dwLogonType,
                                            int dwLogonProvider,
                                            ref IntPtr phToken);
        // closes the token handle
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public extern static bool CloseHandle(IntPtr handle);

        // does the impersonalization on the current thread
        public static WindowsImpersonationContext doImpersonationStart(JobFolder jf, ref IntPtr tokenHandle)
        {
            // Taken before the logon attempt and kept even when this method returns null, so every
            // call must be followed by doImpersonationEnd to release it.
            Impersonalize_mutex.WaitOne();
            WindowsImpersonationContext impersonatedUser = null;

            tokenHandle = IntPtr.Zero;

            try //impersonalize
            {
                // Get the user token for the specified user, domain, and password. Password must exist in the current JobFolder class.
                Console.WriteLine("Before impersonation: " + WindowsIdentity.GetCurrent().Name);

                const int LOGON32_PROVIDER_DEFAULT = 0;
                // Logon type 9 asks Windows for a token whose supplied credentials are used for
                // outbound network access, which is what reaching a share needs.
                const int LOGON32_LOGON_NEW_CREDENTIALS = 9;
                bool success = LogonUser(jf.username, jf.domain, jf.password, LOGON32_LOGON_NEW_CREDENTIALS, LOGON32_PROVIDER_DEFAULT, ref tokenHandle);
                if (!success)
                {
                    int lastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                    Console.WriteLine("LogonUser failed with error code : {0}", lastError);
                    // Thrown only to reach the catch below, which logs it, reverts any
                    // impersonation, closes the handle and returns null.
                    throw new System.ComponentModel.Win32Exception(lastError);
                }
                
                // Commences the impersonalization phase. Code from here will be executed under kiosk user privileges. 
                WindowsIdentity userId = new WindowsIdentity(tokenHandle);
                impersonatedUser = userId.Impersonate();

                Console.WriteLine("After impersonation: " + WindowsIdentity.GetCurrent().Name);
                return impersonatedUser;
            }
            catch (Exception ex)
            {
                    // A failure cannot commence.
                    Console.WriteLine("failed, error: " + ex.Message + "\r\n" + ex.StackTrace);
                    if (impersonatedUser != null)
                    {
                        impersonatedUser.Undo();
                    }
                    Console.WriteLine("After UNDO impersonation: " + WindowsIdentity.GetCurrent().Name);
                    CloseHandle(tokenHandle);
                    return null;
            }
        }

        // Ends impersonalization on the current thread. 
        public static bool doImpersonationEnd(ref IntPtr tokenHandle, ref WindowsImpersonationContext context)
        {
            try
            {
                if (context != null)
                {
                    context.Undo(); //Ends the current impersonalization phase
                }
                CloseHandle(tokenHandle); //Closes the sharing of the information handle
                context.Dispose();
                Impersonalize_mutex.ReleaseMutex(); // lifts the mutex lock for other peers to overtake
                return true;
            }
            catch 
            {
                    Impersonalize_mutex.ReleaseMutex();
                    return false; 
            }
        }

        /// <summary>
        /// Dispatches on folderType; a type with no case here, such as FTP, leaves the list null
        /// and so yields an empty list. For a share, the finally block ends impersonation even when
        /// listing throws. The comparison of j2 against j1 gives descending order, so the newest
        /// dateCreated comes first.
        /// </summary>
        public static List<JobItem> getJobList(JobFolder jf, DateTime fromDate, DateTime toDate, String fileNameFragment)
        {
            List<JobItem> list = null;
            switch (jf.folderType)
            {
                case FolderType.LOCAL: 
                    list=getJobListForURL(jf.URL, fromDate, toDate, fileNameFragment); break;

                case FolderType.WIN_SHARED_DIR:
                    IntPtr token_handle = new IntPtr(0);
                    WindowsImpersonationContext impersonating_client = doImpersonationStart(jf, ref token_handle);
                    try
                    {
                        list=getJobListForURL(jf.URL, fromDate, toDate, fileNameFragment);
                    }
                    finally
                    {
                        doImpersonationEnd(ref token_handle, ref impersonating_client);
                    }
                break;
            }
            if (list == null)
                return new List<JobItem>();
            
            list.Sort(delegate(JobItem j1, JobItem j2)
            {
                return j2.dateCreated.CompareTo(j1.dateCreated);
            });
            return list;
        }




        /// <summary>
        /// Scans only the top level of URL, since GetFiles is called without a search option.
        /// Returns null when the folder cannot be read, and getJobList turns that into an empty
        /// list.
        /// </summary>
        private static List<JobItem> getJobListForURL(string URL, DateTime fromDate, DateTime toDate, String fileNameFragment)
        {
             //search on the job folder for prn files
            string[] files = null;
            List<JobItem> list = new List<JobItem>();

            try
            {
                log.Debug("Getting job list for folder: " + URL); 
                files = Directory.GetFiles(URL); 
            }
            catch (Exception ex)
            {
                log.Debug("Getting job list for folder: " + URL + "failed: \r\n" + ex.StackTrace); 
                return null;
            }

            if (files == null) return null;

            //make sure db is there - file URL changed or anything
            LabelLibraryDBhandler.createDBIfNotExists(URL); 

            foreach (string file in files)
            {
                // *.prn should be there - job file extension
                if (file.EndsWith(".prn", true, null))
                {
                    Console.WriteLine(file);
                    string fileName = file.Substring(file.LastIndexOf("\\")+1);
                    DateTime date = Directory.GetCreationTime(URL + "\\" + fileName);
                    // Registers the file with its creation time, using DateTime.MinValue for both
                    // print dates and "null" for the last argument, before its record is read
                    // back.
                    LabelLibraryDBhandler.UpdateRow(URL, fileName, date, DateTime.MinValue, DateTime.MinValue, "null"); 
                    
                    // Filtering uses the dateCreated read back from the database, not the date
                    // just taken from the file system.
                    JobItem item = LabelLibraryDBhandler.getFileInfo(URL, fileName); 

                    // Both ends of the range are inclusive, so a job created exactly at fromDate
                    // or toDate is kept.
                    if (fromDate <= item.dateCreated && toDate >= item.dateCreated)
                    {
                        // A null fragment keeps every job in range. Otherwise the match is a
                        // case-insensitive substring test, so "Box" matches "shipping_box.prn".
                        if (fileNameFragment != null)
                        {
                            if(item.filename.ToLower().Contains(fileNameFragment.ToLower()))
                            {
                                list.Add(item);
                            }
                        }else
                        {
                            list.Add(item); 
                        }
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Looks the connection up by name and deletes the file, then its database row, under
        /// impersonation for a share. Returns false only when the connection cannot be loaded;
        /// delete errors are logged and the result is still true.
        /// </summary>
        public static bool deleteJob(string libraryName, string fileName)
        {
            JobFolder jf = getJobFolderbyName(libraryName);
            if (jf == null)
                return false;
            switch (jf.folderType)
            {
                case JobFolder.FolderType.LOCAL:
                {
                    try
                    {
                        File.Delete(jf.URL+"\\"+fileName);
                        // Runs only after File.Delete returns without throwing, because an
                        // exception skips straight to the catch.
                        LabelLibraryDBhandler.DeleteRow(jf.URL, fileName);
                    }catch(Exception e)
                    {
                        log.Debug("WS - File delete failed: " + e.StackTrace); 
                    }
                }
                break; 

                case FolderType.WIN_SHARED_DIR: 
                {
                    IntPtr token_handle = new IntPtr(0);
                    WindowsImpersonationContext impersonating_client = doImpersonationStart(jf, ref token_handle);
                    try
                    {
                        File.Delete(jf.URL+"\\"+fileName);
                        LabelLibraryDBhandler.DeleteRow(jf.URL, fileName);
                    }
                    catch (Exception e)
                    {
                        log.Debug("WS - File delete failed: " + e.StackTrace);
                    }
                    finally
                    {
                        doImpersonationEnd(ref token_handle, ref impersonating_client);
                    }
                }
                break; 
            }
            return true; 
        }
    }
}
