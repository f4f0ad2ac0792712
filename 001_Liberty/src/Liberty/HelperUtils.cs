using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows;
using System.Windows.Input;

namespace Liberty
{
    /// <summary>
    /// Small helpers: Unix time stamps, parsing of engine replies (ink levels, ink counters, ink
    /// tank serial numbers), the file-lock test, compression of the report attachment and the
    /// right-button lock of the touch-screen windows.
    /// </summary>
    public static class HelperUtils
    {
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// The ink colours in engine order, with the short names the engine commands use
        /// (for example "cm_stats C 0 0 0 0").
        /// </summary>
        private static readonly string[] InkColours = { "Cyan", "Magenta", "Yellow", "Black1", "Black2" };
        private static readonly string[] InkShortNames = { "C", "M", "Y", "K1", "K2" };

        /// <summary>
        /// The touch-screen windows have no use for the right button (a long touch is turned into a
        /// right click), so its presses and releases are swallowed before any control sees them.
        /// </summary>
        public static void restrictRightButtonClick(Window window)
        {
            window.PreviewMouseRightButtonDown += swallowMouseButton;
            window.PreviewMouseRightButtonUp += swallowMouseButton;
        }

        private static void swallowMouseButton(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Seconds since 1970-01-01 UTC. A local (or unspecified) time is converted to UTC first.
        /// </summary>
        public static long DateTimeToUnixTimeStamp(DateTime dateTime)
        {
            return (long)(dateTime.ToUniversalTime() - UnixEpoch).TotalSeconds;
        }

        /// <summary>
        /// The UTC time of a Unix time stamp in seconds, or the local time when local is true.
        /// </summary>
        public static DateTime UnixTimeStampToDateTime(long unixTimeStamp, bool local = false)
        {
            DateTime dateTime = UnixEpoch.AddSeconds(unixTimeStamp);
            return local ? dateTime.ToLocalTime() : dateTime;
        }

        /// <summary>
        /// True when the file cannot be opened exclusively, that is while another writer still
        /// holds it. A missing file is not locked.
        /// </summary>
        public static bool IsFileLocked(FileInfo file)
        {
            try
            {
                using (FileStream stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None))
                {
                }
            }
            catch (FileNotFoundException)
            {
                return false;
            }
            catch (IOException)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The UTF-8 bytes of the text, GZip compressed (the report attachment is one stream with
        /// no file name of its own).
        /// </summary>
        public static byte[] Zip(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            using (MemoryStream output = new MemoryStream())
            {
                using (GZipStream gzip = new GZipStream(output, CompressionMode.Compress))
                {
                    gzip.Write(bytes, 0, bytes.Length);
                }
                return output.ToArray();
            }
        }

        /// <summary>
        /// Binary data as text that can travel inside a CSV report: Base64.
        /// </summary>
        public static string ToString(byte[] data)
        {
            return Convert.ToBase64String(data);
        }

        /// <summary>
        /// Ink levels in percent by colour name (Cyan, Magenta, Yellow, Black1, Black2).
        /// Reply of cm_ink: a Tcl list of name/level pairs, e.g. "Cyan 72 Magenta 80 Yellow 65 Black1 90 Black2 88".
        /// Short colour names (C, M, Y, K1, K2) are read as the long ones. A reply that does not
        /// parse gives an empty dictionary.
        /// </summary>
        public static Dictionary<string, double> parseInk(string engineReply)
        {
            try
            {
                Dictionary<string, double> levels = new Dictionary<string, double>();
                string[] tokens = splitTclList(engineReply);
                for (int i = 0; i + 1 < tokens.Length; i += 2)
                {
                    levels[colourName(tokens[i])] = double.Parse(tokens[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture);
                }
                return levels;
            }
            catch (Exception e)
            {
                Console.WriteLine("Error in parseInk, ex:" + e);
                return new Dictionary<string, double>();
            }
        }

        /// <summary>
        /// The ink counters of each colour, in reply order, keyed by the colour name of the reply.
        /// Reply of cm_stats: one Tcl list per colour of its name and four counts, e.g. "{C 10 20 30 40} {M 11 21 31 41} {Y ...} {K1 ...} {K2 ...}" (braces optional).
        /// The first three counts of a colour become its _P, _M and _O ink counters in the database.
        /// A reply that does not parse gives an empty dictionary.
        /// </summary>
        public static Dictionary<string, long[]> parseCM_STATS(string engineReply)
        {
            try
            {
                Dictionary<string, long[]> counters = new Dictionary<string, long[]>();
                string colour = null;
                List<long> counts = new List<long>();
                foreach (string token in splitTclList(engineReply))
                {
                    long count;
                    if (long.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out count))
                    {
                        if (colour == null)
                        {
                            throw new FormatException("count without colour: " + token);
                        }
                        counts.Add(count);
                    }
                    else
                    {
                        if (colour != null)
                        {
                            counters.Add(colour, counts.ToArray());
                        }
                        colour = token;
                        counts.Clear();
                    }
                }
                if (colour != null)
                {
                    counters.Add(colour, counts.ToArray());
                }
                return counters;
            }
            catch (Exception e)
            {
                Console.WriteLine("Error in parseCM_STATS, ex:" + e);
                return new Dictionary<string, long[]>();
            }
        }

        /// <summary>
        /// Ink tank serial numbers by colour name (Cyan, Magenta, Yellow, Black1, Black2); a tank
        /// missing from the reply has no key.
        /// Reply of ids_qa: a block per tank that starts with its colour name and holds a line "OEM Barcode : serial".
        /// </summary>
        public static Dictionary<string, string> parseInkTankSerialNumbers(string engineReply)
        {
            Dictionary<string, string> serials = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(engineReply))
            {
                return serials;
            }
            foreach (string colour in InkColours)
            {
                int block = engineReply.IndexOf(colour, StringComparison.Ordinal);
                if (block < 0)
                {
                    continue;
                }
                int blockEnd = engineReply.Length;
                foreach (string other in InkColours)
                {
                    int next = engineReply.IndexOf(other, block + colour.Length, StringComparison.Ordinal);
                    if (next >= 0 && next < blockEnd)
                    {
                        blockEnd = next;
                    }
                }
                int barcode = engineReply.IndexOf("OEM Barcode", block + colour.Length, blockEnd - block - colour.Length, StringComparison.Ordinal);
                if (barcode < 0)
                {
                    continue;
                }
                string rest = engineReply.Substring(barcode + "OEM Barcode".Length).TrimStart(' ', '\t', ':');
                int end = rest.IndexOfAny(new char[] { ' ', '\t', '\r', '\n' });
                string serial = end < 0 ? rest : rest.Substring(0, end);
                if (serial.Length == 0)
                {
                    continue;
                }
                serials[colour] = serial;
            }
            return serials;
        }

        /// <summary>
        /// The words of a Tcl-list-like reply: braces, colons and white space only separate.
        /// </summary>
        private static string[] splitTclList(string reply)
        {
            return reply.Split(new char[] { ' ', '\t', '\r', '\n', '{', '}', ':' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static string colourName(string name)
        {
            int index = Array.IndexOf(InkShortNames, name);
            return index < 0 ? name : InkColours[index];
        }
    }
}
