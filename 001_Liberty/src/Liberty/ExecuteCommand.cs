using System.Diagnostics;
using System.Text;

namespace Liberty
{
    /// <summary>
    /// Runs the engine's USB tools (usbcmd, usbsend) and system tools (ewfmgr, ipconfig) and
    /// returns what they print. command is a whole command line, program first; args are
    /// appended to it. A program that cannot be started throws.
    /// </summary>
    public static class ExecuteCommand
    {
        /// <summary>
        /// True when the engine answers over USB: "usbcmd -c version" exits with 0 and prints
        /// something. False when it fails, prints nothing or usbcmd is missing.
        /// </summary>
        public static bool CheckUsb()
        {
            try
            {
                using (Process process = Start("usbcmd -c version", ""))
                {
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    return process.ExitCode == 0 && output.Trim().Length > 0;
                }
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the standard output. Without waitForExit the program is left running and ""
        /// is returned.
        /// </summary>
        public static string Execute(string command, string args, bool waitForExit)
        {
            using (Process process = Start(command, args))
            {
                if (!waitForExit)
                {
                    return "";
                }
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// Reads standard output and error as they come, for tools that print a lot on both.
        /// Returns both, in arrival order, once the program ends; without waitForExit, what has
        /// arrived so far.
        /// </summary>
        public static string ExecuteAsync(string command, string args, bool waitForExit)
        {
            StringBuilder output = new StringBuilder();
            using (Process process = Start(command, args, true))
            {
                DataReceivedEventHandler collect = (sender, e) =>
                {
                    if (e.Data != null)
                    {
                        lock (output)
                        {
                            output.AppendLine(e.Data);
                        }
                    }
                };
                process.OutputDataReceived += collect;
                process.ErrorDataReceived += collect;
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                if (waitForExit)
                {
                    process.WaitForExit();
                }
                lock (output)
                {
                    return output.ToString();
                }
            }
        }

        private static Process Start(string command, string args, bool redirectError = false)
        {
            string line = (command + " " + args).Trim();
            int space = line.IndexOf(' ');
            ProcessStartInfo info = new ProcessStartInfo
            {
                FileName = space < 0 ? line : line.Substring(0, space),
                Arguments = space < 0 ? "" : line.Substring(space + 1),
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = redirectError
            };
            return Process.Start(info);
        }
    }
}
