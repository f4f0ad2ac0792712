/*
 * Holds the applicator's settings as one lazily created shared instance: network, serial, timing
 * and print-mode values. The private constructor sets defaults. If the database has an
 * "applicatorConfigured" entry, it then overwrites them from stored parameters; otherwise it takes
 * timeouts and eject length from ConfigFileHandler. saveOptionsToDB writes the same keys back and
 * stamps "applicatorConfigured", so the next construction loads them. The print mode is mirrored
 * in a seven-slot bool array, and setPrintModeProxy and getPrintModeFromProxy convert between the
 * two after either side changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.Net;

namespace Liberty
{
    public class ApplicatorOptions
    {
        /*
         * Static members
         */
        static readonly log4net.ILog log = log4net.LogManager.GetLogger("Application");
        /// <summary>
        /// Baud rates offered as text choices; the baudRate property itself is a separate int.
        /// </summary>
        public static string[] baudRates = { "4800", "9600", "14400", "19200", "28800", "115200" };
        /// <summary>
        /// Guards isApplicatorEnabled_ for both the static getter and setter.
        /// </summary>
        private static object synclock = new object();
        private static bool isApplicatorEnabled_ = false;
        /// <summary>
        /// Set true by the constructor before it loads anything; until then the isApplicatorEnabled
        /// getter reads the database instead of the cached field.
        /// </summary>
        public static bool isInstantiated = false;

        /*
         * Members
         */
        private int _standbyTimeout;
        private CommProto _comProtocol;
        private static ApplicatorOptions _instance;
        private List<String> _availableComPortsList;

        /// <summary>
        /// Yields every CommProto value in declared order (NETWORK, SERIAL, USB), so the list
        /// follows the enum without a hand-kept copy.
        /// </summary>
        public IEnumerable<CommProto> CommProtoEnumerable
        {
            get
            {
                return Enum.GetValues(typeof(CommProto)).Cast<CommProto>();
            }
        }

        public IEnumerable<PrintMode> PrintModeEnumerable
        {
            get
            {
                return Enum.GetValues(typeof(PrintMode)).Cast<PrintMode>();
            }
        }

        /// <summary>
        /// Before any instance exists it answers from the stored "isApplicatorEnabled" parameter,
        /// where any text containing "true" in any case counts as enabled, e.g. "True" from
        /// bool.ToString(). Afterwards it returns the cached field.
        /// </summary>
        public static bool isApplicatorEnabled
        {
            get
            {
                lock(synclock)
                {
                    if(!isInstantiated)
                    {
                        return (SQLiteLogHandler.GetParameter("isApplicatorEnabled").ToLower().Contains("true"));
                    }
                    return isApplicatorEnabled_;
                }
                
            }
            private set
            {
                lock (synclock)
                {
                    isApplicatorEnabled_ = value;
                }
            }
        }

        /// <summary>
        /// Write-only instance route to the private static setter, so code holding the instance can
        /// change the shared flag.
        /// </summary>
        public bool setApplicatorEnabled {
            set {
                isApplicatorEnabled = value;
            }
        }
        public bool waitForSignal { get; set; }
        /// <summary>
        /// Setting this also copies the value into ConfigFileHandler.R2R_cutTimeout, so both hold
        /// the same number after every assignment through this property.
        /// </summary>
        public int standbyTimeout
        {
            set
            { _standbyTimeout = value;
                ConfigFileHandler.R2R_cutTimeout = value;
            }
            get
            {
                return _standbyTimeout;
            }
        }

        public int applyTimeout { get; set; }
        public int ppEjectLength { get; set; }
        public int jobsToPrintPerSignal { get; set; }
        public int networkPort { get; set; }
        public IPAddress IpAdress { get; set; }
        public String jobName { get; set; }
        public String comPort { get; set; }

        public CommProto comProtocol
        {
            get
            {
                return _comProtocol;
            }
            set
            {
                _comProtocol = value;
            }
        }

        public PrintMode printMode { get; set; }
        public Parity parityBits { get; set; }
        public StopBits stopBits { get; set; }
        public int baudRate { get; set; }
        public int dataBits { get; set; }

        public bool autoStart { get; set; }

        // Bool array to be used as proxy for mulitple choice protoMode check-boxes array.
        public bool[] printModeProxy { get; set; }
        
        /*
         * Enumerations
         */
        public enum CommProto
        {
            NETWORK,
            SERIAL,
            USB
        }

        /// <summary>
        /// Underlying values 0 to 6 in this order double as printModeProxy indices, so reordering
        /// or inserting members changes which slot each mode maps to.
        /// </summary>
        public enum PrintMode
        {
            STOREDJOB,
            PRINTonRECIEVE,
            STOREandPRINTsignaled,
            STOREandPRINTcont,
            STOREandPRINThybrid,
            STOREandPRINTqueued,
            STOREandPRINTfifo,
        }

        /*
         * Singleton handling
         */ 

        public static ApplicatorOptions Instance
        {
            get
            {
                // Created on first access; the constructor runs at that moment and reads the
                // database then.
                if(_instance == null)
                {
                    _instance = new ApplicatorOptions();
                }
                return _instance;
            }
        }

        /*
         * Helper functions
         */

        // Sets the proxy array.
        public void setPrintModeProxy()
        {
            // Needs at least 7 slots because slot 6 is written below; the constructor allocates
            // exactly 7.
            for(int i = 0; i < printModeProxy.Count(); i++)
            {
                printModeProxy[i] = false;
            }
            printModeProxy[(int)printMode] = true;
            // Modes after STOREandPRINTsignaled (index 2) also set slot 6. Example:
            // STOREandPRINThybrid (3) leaves slots 3 and 6 true, while STOREandPRINTfifo (6) sets
            // slot 6 only.
            if((int)printMode > 2)
            {
                printModeProxy[6] = true;
            }
        }

        // Sets the print mode enumeration value when a proxy array value is set.
        public void getPrintModeFromProxy()
        {
            // Takes the lowest true slot, so with slots 3 and 6 set the mode becomes
            // STOREandPRINThybrid; if no slot is true, printMode is left unchanged.
            for (int i = 0; i < printModeProxy.Count(); i++)
            {
                if (printModeProxy[i])
                {
                    printMode = (PrintMode)i;
                    return;
                }
            }
        }

        // Retunrs a list of all currently available com ports.
        public static List<String> getAvailableComPorts()
        {
            // Reflects the ports the system reports at call time, returned as a new list each
            // call.
            return SerialPort.GetPortNames().ToList<String>();
        }

        public static CommProto stringToCommProto(string comProtoString)
        {
            // Case-insensitive, so the enum names saveOptionsToDB stores (e.g. "SERIAL") match;
            // any other text, including an empty string, falls back to NETWORK with a debug log.
            switch(comProtoString.ToUpper())
            {
                case "NETWORK":
                    return CommProto.NETWORK;
                case "USB":
                    return CommProto.USB;
                case "SERIAL":
                    return CommProto.SERIAL;
            }
            log.Debug("Applicator communication protocol defaulted to Network!");
            return CommProto.NETWORK;

        }

        public static PrintMode stringToPrintMode(string printModeString)
        {
            // Upper-casing turns stored enum names such as "STOREandPRINTcont" into
            // "STOREANDPRINTCONT"; unmatched text falls back to PRINTonRECIEVE.
            switch(printModeString.ToUpper())
            {
                case "STOREDJOB":
                    return PrintMode.STOREDJOB;
                case "PRINTONRECIEVE":
                    return PrintMode.PRINTonRECIEVE;
                case "STOREANDPRINTCONT":
                    return PrintMode.STOREandPRINTcont;
                case "STOREANDPRINTSIGNALED":
                    return PrintMode.STOREandPRINTsignaled;
                case "STOREANDPRINTQUEUED":
                    return PrintMode.STOREandPRINTqueued;
                case "STOREANDPRINTHYBRID":
                    return PrintMode.STOREandPRINThybrid;
                case "STOREANDPRINTFIFO":
                    return PrintMode.STOREandPRINTfifo;
            }
            log.Debug("Applicator Printmode defaulted to Print on Recieve");
            return PrintMode.PRINTonRECIEVE;
        }


        private ApplicatorOptions()
        {
            // Allocated first because setPrintModeProxy at the end of the constructor indexes up
            // to slot 6.
            printModeProxy = new bool[7];

            // Set default values
            networkPort = 9101;
            // These defaults remain for any value the stored configuration does not replace,
            // including values after a load step that throws.
            parityBits = System.IO.Ports.Parity.None;
            stopBits = System.IO.Ports.StopBits.One;
            IpAdress = IPAddress.Any;

            jobName = "";
            comPort = "COM4";
            baudRate = 9600;
            dataBits = 8;

            // Set before loading so the isApplicatorEnabled getter switches to the cached field
            // from here on.
            isInstantiated = true;
            // If there is already an existing configuration in the database, load it!
            if(!String.IsNullOrEmpty(SQLiteLogHandler.GetParameter("applicatorConfigured")))
            {
                // The first exception stops loading at that line; earlier assignments stay, later
                // properties keep what they held before, and the error is only logged.
                try
                {
                    isApplicatorEnabled = (SQLiteLogHandler.GetParameter("isApplicatorEnabled").ToLower().Contains("true"));
                    standbyTimeout = Convert.ToInt32(SQLiteLogHandler.GetParameter("standbyTimeout"));
                    applyTimeout = Convert.ToInt32(SQLiteLogHandler.GetParameter("applyTimeout"));
                    waitForSignal = (SQLiteLogHandler.GetParameter("waitForSignal").ToLower().Contains("true"));
                    ppEjectLength = Convert.ToInt32(SQLiteLogHandler.GetParameter("ppEjectLength"));
                    jobsToPrintPerSignal = Convert.ToInt32(SQLiteLogHandler.GetParameter("jobsToPrintPerSignal"));
                    // Reads the "networkProt" key, the same key saveOptionsToDB writes the port
                    // under.
                    networkPort = Convert.ToInt32(SQLiteLogHandler.GetParameter("networkProt"));
                    IpAdress = IPAddress.Parse(SQLiteLogHandler.GetParameter("IpAddress"));
                    jobName = SQLiteLogHandler.GetParameter("jobName");
                    comPort = SQLiteLogHandler.GetParameter("comPort");
                    comProtocol = stringToCommProto(SQLiteLogHandler.GetParameter("comProtocol"));
                    printMode = stringToPrintMode(SQLiteLogHandler.GetParameter("printMode"));
                    baudRate = Convert.ToInt32(SQLiteLogHandler.GetParameter("baudRate"));
                    dataBits = Convert.ToInt32(SQLiteLogHandler.GetParameter("dataBits"));
                    autoStart = (SQLiteLogHandler.GetParameter("autoStart").ToLower().Contains("true"));
                    // Stored values of zero or below fall back to 8 data bits and 9600 baud.
                    if (dataBits <= 0)
                    {
                        dataBits = 8;
                    }
                    if (baudRate <= 0)
                    {
                        baudRate = 9600;
                    }

                    // Matches the lower-cased Parity.ToString() text that saveOptionsToDB stores,
                    // e.g. "Even" becomes "even"; unmatched text keeps Parity.None from the
                    // defaults.
                    switch (SQLiteLogHandler.GetParameter("parityBits").ToLower())
                    {
                        case "none":
                            parityBits = Parity.None;
                            break;

                        case "even":
                            parityBits = Parity.Even;
                            break;

                        case "odd":
                            parityBits = Parity.Odd;
                            break;

                        case "mark":
                            parityBits = Parity.Mark;
                            break;

                        case "space":
                            parityBits = Parity.Space;
                            break;

                        default:
                            break;
                    }
                    // Accepts digits or lower-cased StopBits names; saved names round-trip, e.g.
                    // StopBits.OnePointFive is stored as "OnePointFive" and matched as
                    // "onepointfive". Unmatched text keeps StopBits.One.
                    switch (SQLiteLogHandler.GetParameter("stopBits").ToLower())
                    {
                        case "0":
                        case "none":
                            stopBits = StopBits.None;
                            break;

                        case "1":
                        case "one":
                            stopBits = StopBits.One;
                            break;

                        case "2":
                        case "two":
                            stopBits = StopBits.Two;
                            break;

                        case "1.5":
                        case "onepointfive":
                            stopBits = StopBits.OnePointFive;
                            break;

                        default:
                            break;
                    }
                }catch(Exception e) {
                    log.Debug("Error when loading applicator parameters", e);
                }
            }
            else
            {
                // No saved configuration: the applicator starts disabled, and timeouts and eject
                // length come from ConfigFileHandler.
                isApplicatorEnabled = false;
                standbyTimeout = ConfigFileHandler.appl_standby_timeout_sec;
                waitForSignal = false;
                applyTimeout = ConfigFileHandler.appl_apply_timeout_sec;
                ppEjectLength = ConfigFileHandler.appl_cutter_to_dispenser_edge_distance_mm;
                jobsToPrintPerSignal = 1;
                comProtocol = CommProto.NETWORK;
                printMode = PrintMode.PRINTonRECIEVE;
            }
            // Runs on both paths so the proxy array matches the loaded or default printMode.
            setPrintModeProxy();
        }

        /// <summary>
        /// Returns false as soon as any write throws; keys written before that stay written, so the
        /// database can hold a partial update.
        /// </summary>
        public Boolean saveOptionsToDB()
        {
            try
            {
                // Uses the static getter, which after construction returns the cached flag.
                SQLiteLogHandler.SetParameter("isApplicatorEnabled", isApplicatorEnabled.ToString());
                SQLiteLogHandler.SetParameter("standbyTimeout", standbyTimeout);
                SQLiteLogHandler.SetParameter("applyTimeout", applyTimeout);
                SQLiteLogHandler.SetParameter("waitForSignal", waitForSignal.ToString());
                SQLiteLogHandler.SetParameter("ppEjectLength", ppEjectLength);
                SQLiteLogHandler.SetParameter("jobsToPrintPerSignal", jobsToPrintPerSignal);
                SQLiteLogHandler.SetParameter("networkProt", networkPort);
                SQLiteLogHandler.SetParameter("jobName", jobName);
                SQLiteLogHandler.SetParameter("IpAddress", IpAdress.ToString());
                SQLiteLogHandler.SetParameter("comPort", comPort);
                SQLiteLogHandler.SetParameter("comProtocol", comProtocol.ToString());
                SQLiteLogHandler.SetParameter("printMode", printMode.ToString());
                SQLiteLogHandler.SetParameter("parityBits", parityBits.ToString());
                SQLiteLogHandler.SetParameter("stopBits", stopBits.ToString());
                SQLiteLogHandler.SetParameter("dataBits", dataBits);
                SQLiteLogHandler.SetParameter("baudRate", baudRate);
                // Only the key's presence matters on load: the constructor checks it is non-empty
                // to decide whether to read saved values.
                SQLiteLogHandler.SetParameter("applicatorConfigured", DateTime.UtcNow.ToString());
                SQLiteLogHandler.SetParameter("autoStart", autoStart.ToString());
            }
            catch(Exception ex)
            {
                log.Debug("Error in saveOptionToDB() in ApplicationController ex: ", ex);
                return false;
            }
            return true;
        }
    }
}
