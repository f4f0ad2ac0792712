using System;
using System.Linq;
using System.Net.Sockets;
using System.IO;
using Liberty.CyvoFen;
using Liberty;
using log4net;
using log4net.Repository.Hierarchy;

namespace Liberty.CyvoFen
{
    /// <summary>
    /// Contains a controller for a single model of printer.  Although some command
    /// are generic across all printers, we provide a controller specifically for this
    /// printer for easy addition of other printers.
    /// </summary>
    class NSController
    {
        private static readonly ILog log = LogManager.GetLogger("Application");
        /// <summary>
        /// Fixed engine address; every command uses TCP port 7359 on it.
        /// </summary>
        static string CyvoFenIPAddress = "203.0.113.2";
        /// <summary>
        /// Readable names for the wantResponse flag.
        /// </summary>
        static bool NO_RESPONSE = false;
        static bool WANT_RESPONSE = true;

        /// <summary>
        /// Initializes a command capable of returning a response.
        /// </summary>
        private static void initialize()
        {
            // Defines the same _execute_ wrapper that sendCommand sends again on every connection
            // that wants a response.
            sendCommand("proc _execute_ { args } { return \"[eval $args]\\n\" }");
        }

        /// <summary>
        /// Sends a command to the TCL port.
        /// </summary>
        /// <param name="command">The text of the command to send.</param>
        /// <param name="wantResponse">If true, send the special command to return the command.</param>
        private static string sendCommand(String command, bool wantResponse)
        {
            return sendCommand(command, wantResponse, 1);
        }

        /// <summary>
        /// Sends a command to the TCL port.
        /// </summary>
        /// <param name="command">The text of the command to send.</param>
        /// <param name="wantResponse">If true, send the special command to return the command.</param>
        private static string sendCommand(String command, bool wantResponse, int linesToRead)
        {
            // One connection per command; it is closed in finally on every path.
            TcpClient client = new TcpClient();
            NetworkStream net = null;
            StreamWriter writer = null;
            StreamReader reader = null;
            String line = null;

            // With the engine connection turned off in the config, nothing is sent and null comes
            // back, which readParameterValue turns into "" and sendCommandVerify into false.
            if (!ConfigFileHandler.connectToEngine)
            {
                client.Close();
                return line;
            }
            try
            {
                client.Connect(System.Net.IPAddress.Parse(CyvoFenIPAddress), 7359);
                net = client.GetStream();
                // A reply that does not arrive within 1000 ms throws here and is caught below; the
                // method then returns what was read so far, null for a single-line read.
                net.ReadTimeout = 1000;

                writer = new StreamWriter(net);
                writer.AutoFlush = true;
                reader = new StreamReader(net);

                // Wrap the statement in a procedure that returns linefeed.  Otherwise, we get
                // no indication of when the statement completes.
                if (wantResponse)
                {
                    writer.WriteLine("proc _execute_ { args } { return \"[eval $args]\\n\" }");
                    // The 100 ms pause separates defining the proc from the call that uses it;
                    // every response costs at least this delay.
                    System.Threading.Thread.Sleep(100);
                    // The command text is appended unquoted, so Tcl takes its words as the args of
                    // _execute_.
                    writer.WriteLine("_execute_ " + command);
                }
                else
                {
                    writer.WriteLine(command);
                }
                if (wantResponse)
                {
                    // Multi-line replies get "\n" after every line, the last included, e.g. 3
                    // lines give "a\nb\nc\n"; a single-line reply has no terminator.
                    if (linesToRead > 1)
                    {
                        for (int i = 0; i < linesToRead; i++)
                        {
                            line += reader.ReadLine() + "\n";
                        }
                    }
                    else 
                    {
                        line = reader.ReadLine();
                    }
                }
            }
            catch (SocketException e) 
            {
                // Connection failures are logged at debug level only; the caller just sees null.
                log.Debug("Could not connect to NS TCL port....\n" + e.StackTrace);
            }
            catch (Exception e)
            {
                log.Debug(e.StackTrace);
            }
            finally
            {
                client.Close();
                if (writer != null)
                    writer.Close();
                if (reader != null)
                    reader.Close();
            }

            return line;
        }

        /// <summary>
        /// Sends a command to the CyvoFen engine.  It is expected that
        /// the command does not provide a result.
        /// </summary>
        /// <param name="command">The command line to send.</param>
        public static void sendCommand(String command)
        {
            sendCommand(command, NO_RESPONSE);
        }

        /// <summary>
        /// True only for an exact, case-sensitive match of the whole first reply line; no reply
        /// gives false.
        /// </summary>
        public static bool sendCommandVerify(String command, String value)
        {
            bool success = false;
            String result = NSController.sendCommand(command, WANT_RESPONSE);
            if (result == null)
            {
                return false;
            }
            if (result.Equals(value))
            {
                success = true;
            }
            return success;
        }

        /// <summary>
        /// Never returns null: no reply or no connection gives "".
        /// </summary>
        public static string readParameterValue(String command)
        {
            log.Debug("readParameterValue: " + command);
            string reply = null;

            reply = NSController.sendCommand(command, WANT_RESPONSE);
            if (reply == null)
            {
                reply = "";
            }

            log.Debug("readParameterValue: " + reply);

            return reply;
        }

        public static string readParameterValue(String command, int linesToRead)
        {
            log.Debug("readParameterValue: " + command);
            string reply = null;

            reply = NSController.sendCommand(command, WANT_RESPONSE, linesToRead);
            if (reply == null)
            {
                reply = "";
            }

            log.Debug("readParameterValue: " + reply);

            return reply;
        }
        private static Consumables consumables;

        /// <summary>
        /// The accessors below create their object on first call and return the same instance
        /// afterwards.
        /// </summary>
        public static Consumables GetConsumables()
        {
            if (consumables == null)
            {
                consumables = new Consumables();
            }
            return consumables;
        }

        /// <summary>
        /// Returns the controller for maintenance routines for the CyvoFen line
        /// of kiosk printers.
        /// </summary>
        /// <returns>The controller.</returns>
        private static Maintenance maintenance;
        public static Maintenance getMaintenanceControl() 
        {
            if (maintenance == null) 
            {
                maintenance = new Maintenance();
            }

            return maintenance;
        }

        private static Cutter cutter;
        public static Cutter getCutter()
        {
            if (cutter == null)
            {
                cutter = new Cutter();
            }

            return cutter;
        }

        private static PaperPath paperPath;
        public static PaperPath getPaperPath()
        {
            if (paperPath == null)
            {
                paperPath = new PaperPath();
            }

            return paperPath;
        }

        private static JobControl jobControl;
        public static JobControl getJobControl()
        {
            if (jobControl == null)
            {
                jobControl = new JobControl();
            }

            return jobControl;
        }

        private static ConfigurationControl configurationControl;
        internal static ConfigurationControl getConfigurationControl()
        {
            if (configurationControl == null)
            {
                configurationControl = new ConfigurationControl();
            }
            return configurationControl;
        }
        internal class ConfigurationControl
        {
            public static string LABEL_GAP = "label_gap";
            public static string TICK_MARK = "tick_mark";
            public static string MEDIA_GAP = "media_gap";
            public static string CONTINUOUS = "none";
            public static string NO_CUT = "0";
            /// <summary>
            /// Yields "-1", the END_OF_JOB value sent as pages_per_cut.
            /// </summary>
            public static string END_OF_JOB_CUT = "" + (int)PrintConfiguration.CutMode.END_OF_JOB;

            public string getTOFMode()
            {
                // Read from the engine for definitive answer
                string mode = readParameterValue("nvm_getset pp_tof");
                log.Debug("TOF reading: " + mode);
                return mode;
            }

            public string getCutMode()
            {
                // Read from the engine for definitive answer
                string mode = NSController.readParameterValue("nvm_getset pages_per_cut");
                log.Debug("Cut mode reading: " + mode);
                return mode;
            }

            /// <summary>
            /// The 300 ms pause spaces the two NVM writes apart.
            /// </summary>
            internal void CutSheetMode()
            {
                // Engine expects a token for the gap type
                NSController.sendCommand("nvm_getset pp_tof " + MEDIA_GAP);
                System.Threading.Thread.Sleep(300);

                // Engine expects a number of pages before cutting. 0 means not cut
                NSController.sendCommand("nvm_getset pages_per_cut " + NO_CUT);
            }

            /// <summary>
            /// Any gapMode other than TICK_MARK, including MEDIA_GAP and CONTINUOUS, sends
            /// label_gap. cutMode -1 sends "-1", 0 sends "0", n sends n; below -1, pages_per_cut is
            /// left unchanged.
            /// </summary>
            internal void LabelMode(string gapMode, int cutMode)
            {
                // Engine expects a token for the gap type
                string tof = LABEL_GAP;
                if (gapMode.Equals(TICK_MARK))
                {
                    tof = TICK_MARK;
                }
                NSController.sendCommand("nvm_getset pp_tof " + tof);
                System.Threading.Thread.Sleep(300);

                // Engine expects a number of pages before cutting. 0 means not cut.
                // virtually all users want once at the end of the job.
                if (cutMode >= -1)
                {
                    string cutValue = NO_CUT;

                    // Additional valid values
                    if (cutMode == (int)PrintConfiguration.CutMode.END_OF_JOB)
                    {
                        cutValue = END_OF_JOB_CUT;
                    }

                    // Regular cut mode options.
                    if (cutMode == (int)PrintConfiguration.CutMode.NONE)
                    {
                        cutValue = NO_CUT;
                    }
                    else
                    {
                        cutValue = Convert.ToString(cutMode);
                    }

                    NSController.sendCommand("nvm_getset pages_per_cut " + cutValue);
                }
            }

            /// <summary>
            /// Returns null when there is no reply, unlike readParameterValue.
            /// </summary>
            internal string GetLeftRightTilt()
            {
                return NSController.sendCommand("accel LR", NSController.WANT_RESPONSE);
            }

            internal string GetFrontBackTilt()
            {
                return NSController.sendCommand("accel FB", NSController.WANT_RESPONSE);
            }

            public string GetDebugReplay()
            {
                return NSController.readParameterValue("dbg_replay");
            }

            internal void ResetTiltSensor()
            {
                sendCommand("accel_zero");
            }
        }

        /// <summary>
        /// Controls routines specific to maintenance functions.
        /// </summary>
        public class Maintenance
        {
            /// <summary>
            /// Performs a user recovery or wipe of the given level.
            /// </summary>
            /// <param name="level">The level 5->0.</param>
            public void UserRecovery(int level)
            {
                // The level is sent as given, with no range check.
                NSController.sendCommand("maint_user_recovery " + level);
            }

            /// <summary>
            /// Instructs the CyvoFen to do a full wipe
            /// </summary>
            public void FullWipe()
            {
                NSController.sendCommand("wipe_full");
            }

            /// <summary>
            /// Instructs the CyvoFen to do a basic wipe
            /// </summary>
            public void BasicWipe()
            {
                NSController.sendCommand("wipe_basic");
            }

            // Call this to restore the network setting as indicated
            // in the configuration file.
            public void RestoreNetworkSettings()
            {
                NSController.sendCommand("restoreNetworkSettings");
            }
        }

        /// <summary>
        /// Provides methods to manually control the paper cutter.
        /// </summary>
        public class Cutter
        {
            public void Cut()
            {
                NSController.sendCommand("cutter_cut");
            }

            public void Home()
            {
                NSController.sendCommand("cutter_home");
            }
        }

        /// <summary>
        /// Class to provide methods for controlling the paper path drive.
        /// </summary>
        public class PaperPath
        {
            public void PinchMedia()
            {
                NSController.sendCommand("pp_pinch_media");
            }

            public void SetLeftOffset(int distance)
            {
                // Sent as a plain integer; negative distances go out with a minus sign.
                NSController.sendCommand("vars_getset left_adjustment " + distance);
            }
        }

        public class JobControl
        {

            public void Cancel()
            {
                NSController.sendCommand("mech_cancel");
            }

            public void Pause()
            {
                // 1 pauses; Resume sends 0.
                NSController.sendCommand("mech_pause 1");
            }

            public void Resume()
            {
                NSController.sendCommand("mech_pause 0");
            }
        }

        public class Consumables
        {
    
        }
    }
}
