using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Linq;

namespace LibertyConfigEditor
{
    /// <summary>
    /// Static parser and writer for the grouped configuration file. A file may open with a version
    /// line, then holds sections headed by "[...]" lines, each followed by name=value entries.
    /// </summary>
    public static class ConfigFileHandler
    {
        /// <summary>
        /// Holds every uncommented name/value pair from the last Read. Cleared at the start of each
        /// Read, and Dictionary.Add throws ArgumentException when a name appears twice, even across
        /// groups.
        /// </summary>
        public static Dictionary<string, string> pairs = new Dictionary<string, string>();
        /// <summary>
        /// Returns the parsed configuration. An ArgumentException, such as a duplicate uncommented
        /// name, is printed and thrown on, so no part of the file is returned to be saved over it.
        /// </summary>
        public static Configuration Read(string filePath)
        {
            pairs.Clear();
            Configuration c = null;
            try
            {
                using (var sr = new StreamReader(filePath))
                {
                    string line;
                    string versionOrConfigGroup = sr.ReadLine();
                    // A first line such as "#Version_3" is kept as the version. Otherwise "-"
                    // marks "no version" and that line is parsed as content.
                    if (IsVersion(versionOrConfigGroup))
                    {
                        c = new Configuration(versionOrConfigGroup);
                        line = sr.ReadLine();
                    }
                    else
                    {
                        c = new Configuration("-");
                        line = versionOrConfigGroup;
                    }

                    // Skips any lines before the first group header.
                    while (line != null && !line.StartsWith("["))
                    {
                        if (!sr.EndOfStream)
                        {
                            line = sr.ReadLine();
                        }
                        else
                        {
                            break;
                        }
                    }

                    // A group is only started while unread lines remain, so a header on the very
                    // last line of the file never becomes a group.
                    while (!sr.EndOfStream)
                    {
                        // Create a new configuration group as it is encountered in the file
                        ConfigGroup group = new ConfigGroup(line);

                        line = sr.ReadLine();
                        while (line != null && !line.StartsWith("["))
                        {
                            ConfigEntry ce;

                            string[] nameValue = line.Split(new char[] { '=' });
                            // Password values may themselves contain '='. Splitting "PWD_X=ab=c"
                            // gives three parts, which are rejoined into "ab=c" so the entry still
                            // has exactly two parts.
                            if (nameValue.Length > 2 && IsPassword(nameValue[0]))
                            {
                                string passwd = "";

                                for (int i = 1; i < nameValue.Length; i++)
                                {
                                    passwd += nameValue[i];
                                    if (i < (nameValue.Length - 1))
                                    {
                                        passwd += "=";
                                    }
                                }
                                nameValue = new string[] { nameValue[0], passwd };
                            }

                            // if the pair is a valid entry
                            if (nameValue.Length == 2)
                            {
                                // Commented lines become entries but are kept out of pairs, so a
                                // commented and an uncommented entry may share a name.
                                if (!line.StartsWith("#"))
                                {
                                    ConfigFileHandler.pairs.Add(nameValue[0].Trim(), nameValue[1].Trim());
                                }

                                Recognize(new string[] { nameValue[0].Trim(), nameValue[1].Trim() }, out ce);
                                group.Add(ce);
                            }
                            line = sr.ReadLine();
                        }
                        c.Add(group);
                    }
                }
            }
            catch (ArgumentException e)
            {
                Console.WriteLine(e.Message);
                throw;
            }
            return c;
        }

        /// <summary>
        /// Convert.ToInt32 throws OverflowException for digit strings above Int32.MaxValue, which
        /// IsInt does not accept.
        /// </summary>
        public static IntConfigEntry CreateIntConfigEntry(string name, string value)
        {
            int intValue = Convert.ToInt32(value);


            return new IntConfigEntry(name,intValue);
        }

        public static BoolConfigEntry CreateBoolConfigEntry(string name, string value)
        {
            // Only the exact strings "1" and "0" are accepted; "true" or " 1" throws
            // FormatException.
            if (value != "1" && value != "0")
            {
                throw new FormatException();
            }
            bool boolValue = value == "1";

            return new BoolConfigEntry(name, boolValue);
        }

        public static StringConfigEntry CreateStringConfigEntry(string name, string value)
        {
            return new StringConfigEntry(name, value);
        }

        /// <summary>
        /// Every item must be an integer after trimming. "1, 2,3" gives [1,2,3], while "1,a" throws
        /// FormatException.
        /// </summary>
        public static ListConfigEntry<int> CreateIntListingConfigEntry(string name, string value, char sep)
        {
            ListConfigEntry<int> le = new ListConfigEntry<int>(name, sep);
            string[] tmp = value.Split(new char[] { sep });
            foreach (string item in tmp)
            {
                le.Add(Convert.ToInt32(item.Trim()));
            }
            return le;
        }

        /// <summary>
        /// The value is kept as given and the parsed limits are added to it. Each top-level "(...)"
        /// block must contain a "max" key, otherwise the lookup throws KeyNotFoundException.
        /// </summary>
        public static IntervallsConfigEntry CreateIntervallsConfigEntry(string name, string value)
        {
            List<Dictionary<string, string>> dicList = dictListFrom2LevelParenthesisData(value);

            List<Tuple<int, int, int>> intervalLimits = getIntervalLimitsFromDictionaryList(dicList);

            IntervallsConfigEntry intervalEntry = new IntervallsConfigEntry(name, value);

            foreach (Tuple<int, int, int> interval in intervalLimits)
            {
                intervalEntry.Add(interval);
            }
            return intervalEntry;
        }

        /// <summary>
        /// Factory method, creates a new IPConfigEntry.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="address"></param>
        /// <returns></returns>
        public static IPConfigEntry CreateIPConfigEntry(string name, IPAddress address)
        {
            return new IPConfigEntry(name, address);
        }

        /// <summary>
        /// Creates a config entry of the right type from the key-value-pair.
        /// </summary>
        /// <param name="nameValue"></param>
        /// <param name="ce"></param>
        private static void Recognize(string[] nameValue, out ConfigEntry ce)
        {
            char sep;
            Type type;
            IPAddress address;
            // The comment state is taken from the name before any factory runs, because the
            // factories do not look at it.
            bool isCommented = IsCommented(nameValue[0]);

            if (IsPassword(nameValue[0]))
            {
                string passwd = SimpleEncryption.Decrypt(nameValue[1]);
                ce = CreateStringConfigEntry(nameValue[0], passwd);
            }
            else if (IsBoolean(nameValue[1]))
            {
                ce = CreateBoolConfigEntry(nameValue[0], nameValue[1]);
            }
            else if (IsInt(nameValue[1]))
            {
                ce = CreateIntConfigEntry(nameValue[0], nameValue[1]);
            }
            else if (IsListing(nameValue[1], out sep, out type))
            {
                ce = CreateIntListingConfigEntry(nameValue[0], nameValue[1], sep);
            }
            else if (IsIntervals(nameValue[1]))
            {
                ce = CreateIntervallsConfigEntry(nameValue[0], nameValue[1]);
            }
            else if (nameValue[0].Equals("FirmwareVersion") == false && IsIPAddress(nameValue[1], out address))
            {
                ce = CreateIPConfigEntry(nameValue[0], address);
            }
            else
            {
                ce = CreateStringConfigEntry(nameValue[0], nameValue[1]);
            }
            if (isCommented)
            {
                ce.IsCommented = true;
            }
        }

        /// <summary>
        /// Checks if the value is 0 or 1
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool IsBoolean(string value)
        {
            return (value == "0" || value == "1");
        }

        /// <summary>
        /// Checks if the value is a valid IP address.
        /// </summary>
        /// <param name="value">The value to check.</param>
        /// <param name="address">out parameter, the parsed address if successful</param>
        /// <returns>True, if the value is an IP address.</returns>
        public static bool IsIPAddress(string value, out IPAddress address)
        {
            // Only a value that is written back unchanged, so "0.5" (read as 0.0.0.5) is no address.
            return IPAddress.TryParse(value, out address) && address.ToString() == value;
        }

        /// <summary>
        /// Checks if the name contains the password prefix.
        /// </summary>
        /// <param name="name">string to check.</param>
        /// <returns>True, if the name contains the password prefix.</returns>
        public static bool IsPassword(string name)
        {
            // This pattern is anchored only on its first alternative, so "#PWD_", "pwd_" and
            // "#pwd" match anywhere in the name.
            Regex regex = new Regex(@"^PWD_|#PWD_|pwd_|#pwd");
            if (regex.Match(name).Success)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks if the value is an integer.
        /// </summary>
        /// <param name="value">The value to check.</param>
        /// <returns>True, if the value is an integer value.</returns>
        public static bool IsInt(string value)
        {
            // Digits only, so negative numbers and empty strings are never Int and fall through to
            // later types, and so do numbers beyond the int range.
            Regex regex = new Regex(@"^[0-9]+$");
            int intValue;
            if (regex.Match(value).Success && int.TryParse(value, out intValue))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks if the given value is a list.
        /// </summary>
        /// <param name="value">The value to check.</param>
        /// <param name="separator">Outputs the separator.</param>
        /// <param name="type">Outputs the type of the list items.</param>
        /// <returns>True, if the value is a list.</returns>
        public static bool IsListing(string value, out char separator, out Type type)
        {
            // regex to check if the whole value is a list of integers separated by commas
            Regex regex = new Regex(@"^([0-9]+\s*,\s*)+[0-9]+$"); 
            if (regex.Match(value).Success)
            {
                separator = ',';
                type = typeof(int);
                return true;
            }
            type = null;
            separator = ' ';
            return false;
        }

        /// <summary>
        /// Checks if the intervals configuration entry is an interval.
        /// </summary>
        /// <param name="intervals"></param>
        /// <returns></returns>
        public static bool IsIntervals(string intervals)
        {
            // The pattern is not anchored, so a single "min:", "max:" or "select:" followed by a
            // digit anywhere in the value is enough.
            Regex regex = new Regex(@"min:[0-9]+|max:[0-9]+|select:[0-9]+");

            if (regex.Match(intervals).Success)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks if the name contains a leading "#".
        /// </summary>
        /// <param name="value">The name to check.</param>
        /// <returns>True, if the name contains a leading "#".</returns>
        private static bool IsCommented(string value)
        {
            return value.StartsWith("#");
        }

        /// <summary>
        /// Checks if the value is of the form: "#Version_X". 
        /// Where X is an integer value.
        /// </summary>
        /// <param name="value">The value to check.</param>
        /// <returns>True, if the value is a version symbol.</returns>
        private static bool IsVersion(string value)
        {
            // The class "[V|v]" also accepts "|ersion_N". Only the whole first line is matched.
            Regex regex = new Regex(@"^#[V|v]ersion_[0-9]+$");
            if (regex.Match(value).Success)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Saves the configuration to a file.
        /// </summary>
        /// <param name="c">The configuration.</param>
        /// <param name="filePath">The path of the file that is to be written to.</param>
        public static void Save(Configuration c, string filePath)
        {
            if (c != null)
            {
                using (StreamWriter sr = new StreamWriter(filePath))
                {
                    if (!c.Version.Equals("-"))
                    {
                        sr.WriteLine(c.Version);
                        sr.WriteLine();
                    }
                    foreach (ConfigGroup group in c.ConfigGroups)
                    {
                        sr.WriteLine("[" + group.Name + "]");
                        foreach (ConfigEntry e in group.Entries)
                        {
                            sr.WriteLine(e.ToString());
                        }
                        sr.WriteLine();
                    }
                }
            }
        }

        /// <summary>
        /// Turns "((max:5)(select:2))((max:9))" into one dictionary per outer block, e.g. {max:5,
        /// select:2} and {max:9}. An inner item without ':' throws IndexOutOfRangeException, and a
        /// repeated key throws ArgumentException.
        /// </summary>
        private static List<Dictionary<string, string>> dictListFrom2LevelParenthesisData(string pdata)
        {
            List<Dictionary<string, string>> dictList = new List<Dictionary<string, string>>();
            List<string> labelList = processParenthesisData(pdata);
            Dictionary<string, string> dict;
            List<string> valueList;
            string[] keyAndValue;

            foreach (string label in labelList)
            {
                dict = new Dictionary<string, string>();
                valueList = processParenthesisData(label);
                foreach (string val in valueList)
                {
                    keyAndValue = val.Split(new char[] { ':' });
                    dict.Add(keyAndValue[0], keyAndValue[1]);
                }
                dictList.Add(dict);
            }
            return dictList;
        }

        /*
         * To extract the interval limits we take advantage os sorting routine of LINQ functions.
         * We order the Dictonary List by their maximum values. So, interval limits are like: [previous_maximum+1..maximum]
         */
        private static List<Tuple<int, int, int>> getIntervalLimitsFromDictionaryList(List<Dictionary<string, string>> dicList)
        {
            List<Tuple<int, int, int>> intervalLimits = new List<Tuple<int, int, int>>();

            // After ordering by max, each interval starts one above the previous max. Input maxima
            // 9 and 5 give (0,5,s) then (6,9,s). When select is absent it defaults to that
            // interval's max.
            var sortedDicList = dicList.OrderBy(m => Convert.ToInt32(m["max"]));

            int minValue;
            int maxValue = -1;
            int selectValue;

            foreach (var dicElement in sortedDicList)
            {
                minValue = maxValue + 1;
                maxValue = Convert.ToInt32(dicElement["max"]);
                if (dicElement.ContainsKey("select"))
                {
                    selectValue = Convert.ToInt32(dicElement["select"]);
                }
                else
                {
                    selectValue = maxValue;
                }

                if (dicElement.ContainsKey("min"))
                {
                    // A min value is parsed so that a non-numeric one throws, but the result is
                    // not used. The lower bound always comes from the previous max.
                    Convert.ToInt32(dicElement["min"]);
                }

                intervalLimits.Add(new Tuple<int,int,int>(minValue, maxValue, selectValue));
            }
            return intervalLimits;
        }

        /// <summary>
        /// Returns the contents of each top-level parenthesis pair without the outer brackets.
        /// "(a(b))(c)" gives "a(b)" and "c".
        /// </summary>
        public static List<string> processParenthesisData(string searchStr)
        {
            int nLevel = 0;
            int beginStrIndex = 0;
            int endStrIndex = 0;
            List<string> pStrList = new List<string>();
            try
            {
                for (int i = 0; i < searchStr.Length; i++)
                {
                    switch (searchStr[i])
                    {
                        case '(':
                            nLevel++;
                            if (nLevel == 1)
                            {
                                beginStrIndex = i;
                            }
                            break;
                        case ')':
                            nLevel--;
                            if (nLevel == 0)
                            {
                                endStrIndex = i;
                            }
                            break;
                        default:
                            break;
                    }
                    // A closed pair is added once; endStrIndex is cleared so characters between
                    // blocks do not add it again. "(a) x" returns "a".
                    if (nLevel == 0)
                    {
                        if (endStrIndex != 0)
                        {
                            string pStr = searchStr.Substring(beginStrIndex + 1, (endStrIndex - beginStrIndex) - 1);
                            pStrList.Add(pStr);
                            endStrIndex = 0;
                        }

                    }
                }
            }
            catch (Exception e)
            {
                e.ToString();
            }
            return pStrList;
        }
    } // <- CLASS
} // <- NAMESPACE
