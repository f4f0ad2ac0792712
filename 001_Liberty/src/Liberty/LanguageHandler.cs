/*
 * Finds the installed UI translations and switches the application's UI culture among them.
 * Translations are held in a dictionary from lowercase culture name to flag image path. The single
 * instance is built lazily under a lock. Building it scans the Languages folder and selects the
 * saved language, or ConfigFileHandler.lang when that setting is empty. The scan and changeCulture
 * both push results into GUIInterface: the language list, whether selection is enabled, and
 * CurrentLanguage as the index of the active key, which is -1 if it is not found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Liberty.Properties;


namespace Liberty
{
    class languageHandler
    {
        private Dictionary<string, string> languagesAvailable; 
        
        private static languageHandler instance;
        private static object syncRoot = new Object();
        public static languageHandler Instance {
            get
            {
                // The lock covers both the null check and the creation, so concurrent first
                // callers cannot build two instances or scan the folder twice.
                lock (syncRoot)
                {
                    if (instance == null)
                    {
                        instance = new languageHandler();
                    }
                }
                return instance;
            }
        }

        private static string signature = "Vers_";
        private static double versionNum = 2.2;
        public System.Globalization.CultureInfo currentCulture;
        private languageHandler()
        {
            languagesAvailable = new Dictionary<string, string>();
            getAvailableTranslations();
            string lang = Settings.Default.language;
            if (String.IsNullOrEmpty(lang))
            {
                lang = ConfigFileHandler.lang;
            }
            GUIInterface.Instance.CurrentLanguage = languagesAvailable.Keys.ToList().IndexOf(lang.ToLower());
        }


        public void changeCulture(String newLang)
        {
            try
            {
                currentCulture = Thread.CurrentThread.CurrentUICulture;
                // Names are compared without regard to case. If the requested culture is already
                // active, only the selected index is resynchronised.
                if (currentCulture.Name.ToLower() != newLang.ToLower())
                {
                    if (languagesAvailable.ContainsKey(newLang.ToLower()))
                    {
                        var ci = new System.Globalization.CultureInfo(newLang);
                        // Open windows are closed before App.ChangeCulture runs. The culture is
                        // then read back from the thread rather than taken from ci.
                        Window1.instance.closeAllWindows();

                        App.ChangeCulture(ci);
                        currentCulture = Thread.CurrentThread.CurrentUICulture;
                        GUIInterface.Instance.CurrentLanguage = languagesAvailable.Keys.ToList().IndexOf(newLang.ToLower());

                        Settings.Default.language = newLang.ToLower();
                        Settings.Default.Save();
                    }
                    else
                    {
                        string info = "Unable to switch to " + newLang  + " language, resource file unavailable";
                        ApplicationLogger.Info(info);
                        NotificationBar.Instance.Add(new NotificationItem(NotificationItem.Level.INFO, "Cannot change Language", info, true));
                        GUIInterface.Instance.CurrentLanguage = languagesAvailable.Keys.ToList().IndexOf(currentCulture.Name.ToLower());
                    }
                }
                else
                {
                    GUIInterface.Instance.CurrentLanguage = languagesAvailable.Keys.ToList().IndexOf(currentCulture.Name.ToLower());
                }
            }
            catch (Exception e)
            {
                ApplicationLogger.Error("Error in changeCulture,  ex:" + e.ToString());
            }
        }

        public void Initialize()
        {

        }
        public void getAvailableTranslations()
        {
            try
            {
                IEnumerable<string> files = new List<string>();
                String fileExt = "*.png";
                if (Directory.Exists("Languages"))
                {
                    // Every .png anywhere under Languages marks a candidate. Its folder must also
                    // hold a Liberty.resources.dll that passes HeaderChecksOut, and the lowercase
                    // folder name becomes the key. Two .png files in one accepted folder, or a
                    // folder named en-us, make Add throw, which leaves only English via the catch.
                    files = Directory.EnumerateFiles("Languages", fileExt, SearchOption.AllDirectories);
                }
                else
                {
                    // Without a Languages folder, selection is switched off. With the folder
                    // present, it is switched on below only if more than en-us was found, and
                    // otherwise left as it was.
                    GUIInterface.Instance.isLanguageSelectionEnabled = false;
                }
                languagesAvailable.Clear();
                // en-us is always present and always added first, with the built-in flag image.
                languagesAvailable.Add("en-us", "Images/USA.png");
                foreach (string currentFile in files)
                {
                    string resourceFile = Path.Combine(Path.GetDirectoryName(currentFile), "Liberty.resources.dll");
                    if (File.Exists(resourceFile))
                    {
                        string lang = Path.GetFileName(Path.GetDirectoryName(currentFile)).ToLower(); 
                        if (HeaderChecksOut(resourceFile))
                        {
                            languagesAvailable.Add(lang, Path.GetFullPath(currentFile));
                        }
                    }
                }
                GUIInterface.Instance.availableLanguages = languagesAvailable;
                if (languagesAvailable.Count > 1) { GUIInterface.Instance.isLanguageSelectionEnabled = true; }
            }
            catch (Exception e)
            {
                ApplicationLogger.Error("Error in getAvailableTranslations,  ex:" + e.ToString());
                languagesAvailable.Clear();
                languagesAvailable.Add("en-us", "Images/USA.png");
                GUIInterface.Instance.availableLanguages = languagesAvailable;
                GUIInterface.Instance.isLanguageSelectionEnabled = false; 

            }

        }
        private bool HeaderChecksOut(string file)
        {
            try 
            {
                FileStream fs = File.OpenRead(file);
                StreamReader sr = new StreamReader(fs);
                string firstLine = sr.ReadLine(); sr.Close();
                // The resource DLL's first line is read as text. The three characters that end one
                // before the line's end are parsed as the version. Example: a line ending in
                // "Vers_2.3;" yields "2.3", which passes because it is at least 2.2.
                if (firstLine.Contains(signature))
                {
                    string fileVersion = firstLine.Substring(firstLine.Length - 4, 3);
                    if (Convert.ToDouble(fileVersion, System.Globalization.CultureInfo.InvariantCulture) >= versionNum)
                    {
                        return true;
                    }
                }
            }
            catch (Exception)
            {
                // An empty file (null first line), a line too short for Substring, or an
                // unparsable version all end here and return false.
                ApplicationLogger.Error("error in languageHandler while evaluating the signature int the header");
            }
             return false;
        }

        public Dictionary<string, string> getAvailableLanguages()
        {
            return languagesAvailable;
        }

        
    }
}
