/*
 * Parses a license text into named license entries and answers questions about them: whether an
 * applicator or product version is licensed right now, and which entries end soon. The constructor
 * builds the dictionary of entries once, and every check afterwards reads it. A key check matches
 * by key prefix, so one query covers all entries whose names start with the given text. Each entry
 * keeps its own version prefix and validity window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Security.Cryptography;
using System.Reflection;

namespace CyvoLor
{
    public class LicenseModules
    {
        /// <summary>
        /// Each key is unique: a repeated key gets a counter suffix when it is added.
        /// </summary>
        private Dictionary<string, LicenseParameter> keys = new Dictionary<string, LicenseParameter>();
        public LicenseModules(String modulesStr)
        {
            try
            {
                // The first group's content is split again to get the entry strings; any exception
                // is logged and leaves the entries added so far.
                List<String> parameters = Helpers.processParenthesisData(modulesStr);
                var keyStrings = Helpers.processParenthesisData(parameters[0]);
                foreach (var key in keyStrings)
                {
                    var lp = new LicenseParameter(key);
                    int cnt = 1;
                    String name = lp.key;
                    // A second "X" becomes "X.1.", and a third becomes "X.2." after "X.1." is
                    // found to be taken.
                    while (keys.ContainsKey(name))
                    {
                        String name2 = lp.key + "." + cnt + ".";
                        name = name2;
                        cnt++;
                    }
                    lp.key = name;
                    keys.Add(lp.key, lp);
                }
            }
            catch (Exception ex) { Log.LogMe("Exception in LicenseModules ctor = " + ex.ToString()); }
        }

        private bool checkValue(string valueLoc, string expectedvalue)
        {
            // The key match is a prefix match, so "Liberty2.3" also matches renamed duplicates
            // such as "Liberty2.3.1.".
            int result = keys.Count(kvp => (kvp.Key.StartsWith(valueLoc) && kvp.Value.checkInterval(expectedvalue)));

            return (result > 0);
        }

        public bool CheckApplicatorInterval()
        {
            return checkValue("Applicator", "Version");
        }

        public bool CheckLibertyVersionInterval(string currentVersionOverride = "")
        {
            String tmp = "";
            if (String.IsNullOrEmpty(currentVersionOverride))
                tmp = Assembly.GetExecutingAssembly().GetName().Version.ToString(2);
            else
                tmp = currentVersionOverride;

            // The three checks are tried in order, and the first one that passes ends the
            // evaluation.
            bool result = checkValue(String.Format("Liberty{0}", tmp), "Version") || checkValue(String.Format("Liberty{0}", tmp), tmp.ToString()) || checkValue("Liberty2.0.0", Assembly.GetExecutingAssembly().GetName().Version.ToString());

            Console.WriteLine("checkLibertyVersionInterval " + (result ? "True" : "False"));
            return result;
        }

        public Dictionary<String, DateTime> CheckForExpiringLicences(int withinDays)
        {
            Dictionary<String, DateTime> result = new Dictionary<String, DateTime>();
            foreach(var key in keys)
            {
                // Entries that have already expired are also returned, because only the upper
                // bound is tested; for example, withinDays 30 returns any end date up to 30 days
                // from now, including past ones.
                if(key.Value.getEndDate()<=DateTime.UtcNow.AddDays(withinDays))
                    result.Add(key.Key, key.Value.getEndDate());
            }
            return result;
        }

        public class LicenseParameter
        {
            public String key;
            private String version;
            private DateTime startDate = DateTime.MinValue;
            /// <summary>
            /// The defaults mean the entry is open-ended when a date is missing or fails to parse.
            /// </summary>
            private DateTime endDate = DateTime.MaxValue;

            public LicenseParameter(String str)
            {
                try
                {
                    // The entry format is key#version#start#end, and an absent field throws, which
                    // is caught and keeps the default.
                    var result = str.Split('#');
                    String keyString = result[0];
                    key = keyString;
                    version = result[1];

                    try
                    {
                        if (result[2] != null)
                        {
                            String startDateStr = result[2];
                            // This value leaves the default start date in place.
                            if (startDateStr != "9999-12-31T23:59:59")
                                startDate = DateTime.Parse(startDateStr, CultureInfo.InvariantCulture);
                        }
                    }
                    catch (Exception ex) { Log.LogMe("Exception in Parsing String" + ex.ToString()); }
                    try
                    {
                        if (result[3] != null)
                        {
                            String endDateStr = result[3];
                            if (endDateStr != "9999-12-31T23:59:59")
                                endDate = DateTime.Parse(endDateStr, CultureInfo.InvariantCulture);
                        }
                    }
                    catch (Exception ex) { Log.LogMe("Exception in Parsing String" + ex.ToString()); }
                }
                catch (Exception ex) { Log.LogMe("Exception in Parsing String" + ex.ToString()); }
            }

            public bool checkInterval(string expectedvalue)
            {
                // Both bounds are inclusive and compared against UTC.
                if ((startDate <= DateTime.UtcNow) && (endDate >= DateTime.UtcNow))
                {
                    // The check is a case-insensitive prefix test, so expected "2.3.1" passes
                    // against version "2.3".
                    return expectedvalue.ToLower().Trim().StartsWith(version.ToLower().Trim());
                }
                return false;
            }
            public DateTime getEndDate() { return endDate; }
        }
    }
}
