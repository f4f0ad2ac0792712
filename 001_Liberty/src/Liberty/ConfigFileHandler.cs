/*
 * Loads the program's settings from a key=value text file into shared static fields, and exposes
 * further settings that are read from and written to the SQLite parameter store on every access.
 * LoadParameters drives the load: ReadValues fills the private keypairs dictionary, then each
 * setting goes through ReadParameter or ReadIntParameter, which apply an optional ErrorCheck, fall
 * back to a default and record a warning or error. After the reads, the CIS level bands are
 * derived from two thresholds, the version string is built, any critical errors are shown before
 * the controller closes, and keypairs is cleared. The second ReadParameter overload reopens and
 * scans the file on each call, so it does not depend on keypairs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Schema;
using System.Xml.Serialization;
using Liberty.Properties;
using LibertyConfigEditor;
using System.Linq;

namespace Liberty
{
	public static class ConfigFileHandler
	{
		/// <summary>
		/// Only LoadParameters switches this to PGFX, when the "edition" key equals "pgfx" ignoring
		/// case.
		/// </summary>
		public enum RunModeType{
			NORMAL,
			PGFX
		}
		
		public static RunModeType LibertyRunMode = RunModeType.NORMAL;

		public static string lang = "en-US";
		/// <summary>
		/// Stays empty until setLibertyVersion runs at the end of LoadParameters.
		/// </summary>
		public static string libertyVersion = "";

		/// <summary>
		/// LoadParameters overwrites this, and it becomes null when the key is absent, because an
		/// optional ReadParameter call without a default returns null. The same applies to the
		/// customer and reseller strings.
		/// </summary>
		public static string PrinterName = "n/a";

		public static string WorkingDirectory,
			LabelDirectory,
			PrnDirectory,
			MaintenanceDirectory;

		public static string NS_IP_Address,
		       engineType;

		/// <summary>
		/// Accepted only if the directory holds one of the two database file names tested by
		/// DBCheck; otherwise the D: default is tried through the same check.
		/// </summary>
		public static string DatabaseDirectory;
		//Parameters used for passwords throughout the program
		public static string PWD_replacePH = null,
			PWD_supervisor = null,
			PWD_ejectSS = null,
			PWD_shutdownLiberty = null,
			PWD_maintenanceMenu = null,
			PWD_paperhandlingSave = null,
			PWD_maintenanceFeatures = null;
		//Parameters used throughout program (not for messages)
		public static string customerName = "n/a",
			resellerName = "n/a",
			resellerPhone = "n/a",
			resellerEmail = "n/a",
			resellerWeb = "n/a",
			serialNumber = null,
			warrantyVoidingFeatures = null,
			engineTTLPort = null;

		/// <summary>
		/// Backing field for currency. The setter below writes to the SQLite store only on a change
		/// to a non-empty value, so assigning null or "" updates this field and leaves the stored
		/// parameter alone.
		/// </summary>
		private static string _currency = "";

		public static string currency {
			get { return _currency;}
			set {
				if (value != _currency) {
					_currency = value;

					if (!String.IsNullOrEmpty(_currency))
						SQLiteLogHandler.SetParameter ("currency", _currency);
				}
			}
		}



		private static double _cartridgePrice = -1;

		public static double cartridgePrice {
			get{ 
				return _cartridgePrice;
			}
			set {

				if (value != _cartridgePrice) {
					_cartridgePrice = value;
					if(_cartridgePrice > 0)
						SQLiteLogHandler.SetParameter ("cartridgePrice", _cartridgePrice.ToString());

			}
			}

		}
		/// <summary>
		/// True when the integer value is greater than 0. The same "&gt;0 means true" rule is used
		/// for every flag read in LoadParameters.
		/// </summary>
		public static bool DisableReportSending;

		//CIS specific configs

		public static string CIS_COMPort = "COM30";
	    /// <summary>
	    /// The CIS bands split readings 0 to 256 into back, carrier and label ranges. With these
	    /// defaults that is 0–99, 100–209 and 210–256. LoadParameters recomputes them only when a
	    /// threshold key is present.
	    /// </summary>
	    public static int CIS_BackLevelMin = 0;
	    public static int CIS_BackLevelMax = 99;
	    public static int CIS_CarrierLevelMin = 100;
	    public static int CIS_CarrierLevelMax = 209;
        public static int CIS_LabelLevelMin = 210;
        public static int CIS_LabelLevelMax = 256;
        /// <summary>
        /// LoadParameters overwrites both thresholds with -1 when their keys are absent, so these
        /// initial values act only as placeholders before loading.
        /// </summary>
        public static int CIS_LinerLowerThreshold = 120;
        public static int CIS_LabelLowerThreshold = 210;


		//Continuous mode specific adjustments
		public static int R2R_cutTimeout = 90;

        //Measurement type metric = true, inch = false
        public static bool Metric_measurements = true;	

		/* Printer specific adjustments */

		//adjustment to horizontal movement
		public static int left_adjustment;

		//adjustment to tof print delay
		public static int tof_adjustment;
		public static int cutter_adjustment;

		/// <summary>
		/// Read with a default of 3 when the key is missing.
		/// </summary>
		public static int CIS_IO_panel_version;
		/// <summary>
		/// Both this flag and connectToEngine default to true, because their reads use a default of
		/// 1.
		/// </summary>
		public static bool useCIS_IO;	//True if panel is present
		public static bool connectToEngine; //True if engine is present
		public static bool enableJobRecovery;

		public static bool hasGPIO = false;
        public static bool disableKeybrdInMyLabels = false;
        // Remove Paper Skew
        public static bool removePaperSkew = false;
				
		/// <summary>
		/// Read from the "simulatorMode" key and off by default.
		/// </summary>
		public static bool inSimulatorMode = false;

        /// <summary>
        /// Forced to true at the end of LoadParameters whenever a debugger is attached, whatever
        /// the file says.
        /// </summary>
        public static bool Debug_mode = false;

		/// <summary>
		/// Shared reader that each file read reassigns. The key lookup overload closes it before
		/// returning.
		/// </summary>
		public static TextReader ConfigFile;

	    public static bool Debug_Assembly_Load = false;
        

        #region New Params
	    /// <summary>
	    /// These appl_ values are read in LoadParameters, each with the same default as its
	    /// initializer here.
	    /// </summary>
	    public static int appl_paper_load_distance_mm = 100;
	    public static int appl_print_to_cutter_distance_mm = 0;
	    public static int appl_cutter_to_dispenser_edge_distance_mm = 0;
	    public static int appl_apply_timeout_sec = 30;
	    public static int appl_standby_timeout_sec = 90;

        /// <summary>
        /// Both r2r values pass their current value as the default, so a missing key leaves them at
        /// 0.
        /// </summary>
        public static int r2rLoadMm = 0;
        public static int r2rLoadMsec = 0;

	    public static bool appl_enable_spitting;
	    public static string appl_spit_speed_and_unit;
	    public static int appl_spit_count;

	    public static string appl_cutter_moving_speed;
	    /// <summary>
	    /// Read without a default, so a missing or non-numeric key gives 0 through
	    /// ReadIntParameter's final catch.
	    /// </summary>
	    public static int appl_label_height_mm;

	    /// <summary>
	    /// Defaults to "network" when the key is absent.
	    /// </summary>
	    public static string appl_comm_protocol;

        /// <summary>
        /// hasControlledUnwind defaults to false, while hasQA and hideMouse default to true.
        /// </summary>
        public static bool hasControlledUnwind;
        public static bool hasQA, hideMouse;
        
		
        #endregion

        /// <summary>
        /// Returns true to accept a value. It is applied both to the file's value and to the
        /// default, and a check may add its own notification, as LeftAdjustCheck does.
        /// </summary>
        public delegate bool ErrorCheck(string value);

        /// <summary>
        /// Collects key=value pairs. Lines starting with "#", "--" or "[", and empty lines, are
        /// skipped. Keys are trimmed and lowercased, and only the text between the first and second
        /// '=' becomes the value: "a = b = c" stores "b". A repeated key makes Dictionary.Add
        /// throw, which lands in the catch below as a read error.
        /// </summary>
        public static void ReadValues(string path = "LibertyConfig.ini")
		{
			try {
				ConfigFile = new StreamReader (path);
				string line;
				while ((line = ConfigFile.ReadLine()) != null) {
					if (!line.StartsWith ("#"))
						if (!line.Equals (""))
							if (!line.StartsWith ("--"))
								if (!line.StartsWith ("[")) {
									String[] pair = line.Split ('=');
									//Add parameters to container
									if(pair.Length >= 2)
										keypairs.Add (pair [0].Trim ().ToLower (), pair [1].Trim ());

								}
				}

				// A file with no usable pairs is recorded as a critical error, which
				// handleErrorsInConfig later reports.
				if (keypairs.Count <= 0) {
					createErrorNotification (LocalStrings.Cannot_read_LibertyConfig_ini, Importance.CRUCIAL);
				}

			} catch (Exception e) {
				Console.WriteLine ("Exception occured during config file read. Ex: " + e);
				if (!File.Exists (path))
					MetroMessageBox.ShowSync (Window1.instance, LocalStrings.Fatal_error_Cannot_find, "", MessageBoxButton.OK, -1);
				else
					MetroMessageBox.ShowSync (Window1.instance, LocalStrings.Fatal_error_while_reading, "", MessageBoxButton.OK, -1);

				PrinterManager._shutdownPrinter();

			}
		}

		/// <summary>
		/// Resolution order: a file value that passes the check is returned with no message. A
		/// failing check only changes the final message. Next, the default is used ("none_sup"
		/// means none was supplied) if it passes the check, with a NORMAL warning unless the read
		/// is OPTIONAL. Otherwise a notification is raised at the caller's importance and null is
		/// returned. Example: a missing LabelDirectory falls to its default, DirectoryCheck creates
		/// that folder, and a warning is queued.
		/// </summary>
		public static string ReadParameter(string paramName, Importance imp, string defaultValue = "none_sup", ErrorCheck ErrorCheckFunct = null)
		{
			string value;

			string nferrmsg = paramName + LocalStrings.not_found_in_LibertyConfig_ini;

			if (keypairs.TryGetValue (paramName.ToLower (), out value)) {
				if (ErrorCheckFunct != null) {
					if (ErrorCheckFunct (value)) {
						return value;
					} else
						nferrmsg = LocalStrings.Error_checking_failed_on + paramName;
				} else
					return value;

			}

			if (defaultValue != "none_sup") {
				if (ErrorCheckFunct != null) {
					if (ErrorCheckFunct (defaultValue)) {

						// A missing key with a valid default is reported only as a warning, even
						// for CRUCIAL reads.
						if (imp != Importance.OPTIONAL)
							createErrorNotification (paramName + LocalStrings.not_found_in_LibertyConfig_ini1, Importance.NORMAL);
						return defaultValue;
					} else
						nferrmsg = LocalStrings.Error_checking_failed_on_default + paramName;
				} else {
					if (imp != Importance.OPTIONAL)
						createErrorNotification (paramName + LocalStrings.not_found_in_LibertyConfig_ini1, Importance.NORMAL);
					return defaultValue;
				}

			}


			// Reached when neither the file value nor the default was usable. CRUCIAL goes to
			// error_list and NORMAL goes to warning_list.
			if (imp != Importance.OPTIONAL)
				createErrorNotification (nferrmsg, imp);
			return null;
		}

		/// <summary>
		/// Every caller filters out OPTIONAL before calling, so only NORMAL (warnings) and CRUCIAL
		/// (errors) arrive here.
		/// </summary>
		private static void createErrorNotification(string error_str, Importance imp)
		{
			if (imp == Importance.NORMAL)
				warning_list.Add (error_str);
			else
				error_list.Add (error_str);
		}

		/// <summary>
		/// A path without ':' is resolved against WorkingDirectory for the test only; the caller
		/// keeps the value as written. A missing directory is created, and any exception counts as
		/// a failed check.
		/// </summary>
		private static bool DirectoryCheck(string path)
		{

			try{
				if(!path.Contains(':'))
					path = WorkingDirectory + "\\" + path;
				
				DirectoryInfo dir = new DirectoryInfo(path);

				if(dir.Exists)
					return true;
				dir.Create();

				return true;
				
			}catch(Exception){
				return false;
			}
		}

		/// <summary>
		/// Passes if either database file name exists in the directory. Unlike DirectoryCheck,
		/// nothing is created.
		/// </summary>
		private static bool DBCheck(string path){
		    try{
				// Check for old-style db name
				FileInfo file = new FileInfo(path + "\\SpeedStarDB.s3db");

				if(file.Exists)
					return true;

				// Check for updated db name
				file = new FileInfo(path + "\\Vortex850R.s3db");

				if(file.Exists)
					return true;

				return false;
			}catch(Exception){
				return false;
			}
		}

		/// <summary>
		/// Rejects exactly "46" after trimming and queues its own warning. ReadIntParameter then
		/// returns the caller's default, which is 32000 for left_adjustment.
		/// </summary>
		private static bool LeftAdjustCheck(string value)
		{
			try{
				if(value.Trim() == "46"){
					createErrorNotification(LocalStrings.Please_set_the_left_adjustment_in, Importance.NORMAL);
					return false;
				}
				return true;

			}catch(Exception){
				return false;
			}
		}

		/// <summary>
		/// Only an IPv4 literal passes; IPv6 text or host names fail.
		/// </summary>
		private static bool IPCheck(string IP)
		{
            IPAddress ip;
			if(IPAddress.TryParse (IP, out ip) && ip.AddressFamily == AddressFamily.InterNetwork)
				return true;

			return false;
		}


		/// <summary>
		/// Paths: a present value that passes the check is converted, and a failing check returns
		/// the default. A conversion error such as "12a" returns the default with an "incorrect"
		/// warning. Without a default it throws to the outer catch, which reports the conversion
		/// message at the caller's importance. A missing key returns the default with a warning, or
		/// throws to the outer catch, which reports "not found". Every failure without a default
		/// returns 0.
		/// </summary>
		private static int ReadIntParameter(string paramName, Importance imp, int? defaultValue = null, ErrorCheck ErrorCheckFunct = null)
		{
			string str_value;
			string nferrmsg = null;
			try {
				if (keypairs.TryGetValue (paramName.ToLower (), out str_value)) {
					try {
						
						if (ErrorCheckFunct != null) {
							if (ErrorCheckFunct (str_value))
								return Convert.ToInt32 (str_value);
							else
								return (int)defaultValue;
						} else
							
							return Convert.ToInt32 (str_value);
					} catch {
						nferrmsg = LocalStrings.Error_while_trying_to_convert + paramName + LocalStrings.to_Integer;
						
						if (defaultValue != null) {
							if (imp != Importance.OPTIONAL)
								createErrorNotification (paramName + LocalStrings.is_incorrect_in_LibertyConfig_ini, Importance.NORMAL);
							return Convert.ToInt32 (defaultValue);
						}
					}
				}
				
				if (defaultValue != null) {
					
					if (imp != Importance.OPTIONAL)
						createErrorNotification (paramName + LocalStrings.not_found_in_LibertyConfig_ini1, Importance.NORMAL);
					return Convert.ToInt32 (defaultValue);
					
				}
				
				//This Exception will be cought just below and action for this case will be taken
				throw new Exception (); 
				
			} catch {
				if (nferrmsg == null && imp != Importance.OPTIONAL)
					createErrorNotification (paramName + LocalStrings.not_found_in_LibertyConfig_ini, imp);
				else if (imp != Importance.OPTIONAL)
					createErrorNotification (nferrmsg, imp);
				
				return 0;
			}
		}


		/// <summary>
		/// Scans the file directly and returns the first line whose trimmed, lowercased key equals
		/// str. Because only the file key is lowercased, callers must pass str in lowercase. It
		/// still works after LoadParameters has cleared keypairs.
		/// </summary>
		public static string ReadParameter(string str, string filename = "LibertyConfig.ini")
		{
			try{
				ConfigFile = new StreamReader(filename);
				while(true){

					string line = ConfigFile.ReadLine();
					if(line == null){
						ConfigFile.Close();
						return null;
					}

					if(!line.StartsWith("#")){
						str.Trim();
						String[] pair = line.Split('=');
						string trim = pair[0].Trim();
						if(str.Equals(trim.ToLower())){
							string toret = pair[1].Trim();
							ConfigFile.Close();
							return toret;
						}
					}
					
				}
				
				
			}catch(IOException){
				Console.WriteLine ("IOException occured during config file read.");
				ConfigFile.Close();
				return null;
			}
		}

		/// <summary>
		/// Filled only between ReadValues and the end of LoadParameters. Later calls to
		/// ReadParameter(name, imp) find nothing and fall back to defaults.
		/// </summary>
		private static Dictionary<string, string> keypairs = new Dictionary<string, string>();
        /// <summary>
        /// Warnings are collected here but not displayed in this class. Only error_list is shown,
        /// by handleErrorsInConfig.
        /// </summary>
        public static List<string> warning_list = new List<string>();
		private static List<string> error_list = new List<string>();

		public enum Importance{
			OPTIONAL = 0,
			NORMAL = 1,
			CRUCIAL = 2,
		}

		/// <summary>
		/// Order matters. WorkingDirectory is read first because DirectoryCheck resolves relative
		/// paths against it. The thresholds are read before the CIS bands are derived, and errors
		/// are handled only after all reads, before keypairs is cleared.
		/// </summary>
		public static void LoadParameters()
		{		
			ReadValues("LibertyConfig.ini");
		
			WorkingDirectory = ReadParameter("WorkingDirectory".ToLower (), Importance.CRUCIAL, @"C:\Vortex", DirectoryCheck);
			
			
			
			LabelDirectory = ReadParameter("LabelDirectory".ToLower (), Importance.CRUCIAL, @"C:\Vortex\Labels", DirectoryCheck);
			// Only LabelDirectory is made absolute here; PrnDirectory and MaintenanceDirectory
			// keep the relative form they were read with.
			if(!LabelDirectory.Contains(':')) LabelDirectory = WorkingDirectory + @"\" + LabelDirectory;
			
			
			
			PrnDirectory = ReadParameter("PrnDirectory".ToLower (), Importance.CRUCIAL, @"PRNs", DirectoryCheck);
			
			MaintenanceDirectory = ReadParameter("MaintenanceDirectory".ToLower (), Importance.CRUCIAL, @"Maintenance", DirectoryCheck);
			
			
			NS_IP_Address = ReadParameter("NS_IP_Address".ToLower (), Importance.OPTIONAL, "125.240.90.2", IPCheck);
			
			engineType = ReadParameter("engineType".ToLower (), Importance.OPTIONAL, "z3");
										
			// Engine types containing "z4" or "mr", in any case, are normalised to "z3". For
			// example "Z4" becomes "z3".
			if(engineType.ToLower().Contains("z4") || engineType.ToLower().Contains("mr"))
				engineType = "z3";

			DatabaseDirectory = ReadParameter("DatabaseDirectory".ToLower (), Importance.CRUCIAL, @"D:\Vortex\Database", DBCheck);

			// Each password is read as optional, so an absent key passes null on to
			// SimpleEncryption.Decrypt.
			PWD_replacePH = SimpleEncryption.Decrypt (ReadParameter("pwd_replacePH".ToLower (), Importance.OPTIONAL));
			
			
			PWD_ejectSS = SimpleEncryption.Decrypt (ReadParameter ("pwd_ejectSS".ToLower (), Importance.OPTIONAL));
			
			
			
			PWD_supervisor = SimpleEncryption.Decrypt (ReadParameter("pwd_supervisor".ToLower (), Importance.OPTIONAL));
			
			
			PWD_shutdownLiberty = SimpleEncryption.Decrypt (ReadParameter("pwd_shutdownLiberty".ToLower (), Importance.OPTIONAL));
		
			PWD_maintenanceMenu = SimpleEncryption.Decrypt (ReadParameter("pwd_maintenancemenu".ToLower (), Importance.OPTIONAL));
			
			PWD_paperhandlingSave = SimpleEncryption.Decrypt (ReadParameter("pwd_paperhandlingsave".ToLower (), Importance.OPTIONAL));

			PWD_maintenanceFeatures = SimpleEncryption.Decrypt (ReadParameter("pwd_maintenanceFeatures".ToLower (), Importance.OPTIONAL));

			//New parameters
			customerName = ReadParameter("customerName".ToLower (), Importance.OPTIONAL);

			resellerName = ReadParameter("resellerName".ToLower (), Importance.OPTIONAL);

			resellerPhone = ReadParameter("resellerPhone".ToLower (), Importance.OPTIONAL);

			resellerEmail = ReadParameter("resellerEmail".ToLower (), Importance.OPTIONAL);

			resellerWeb = ReadParameter("resellerWeb".ToLower (), Importance.OPTIONAL);

			serialNumber = ReadParameter("serialNumber".ToLower (), Importance.OPTIONAL);

		    warrantyVoidingFeatures = ReadParameter("enable_warranty_voiding_features".ToLower(), Importance.OPTIONAL);

		    // Assigned through the property, so a non-empty value is also written to the SQLite
		    // store.
		    currency = ReadParameter ("currency".ToLower (), Importance.OPTIONAL);

			DisableReportSending = ReadIntParameter ("DisableReportSending".ToLower (), Importance.OPTIONAL, 0) <= 0 ? false : true;

			R2R_cutTimeout = ReadIntParameter("R2R_cut_timeout".ToLower (), Importance.OPTIONAL, R2R_cutTimeout);

		    // The match is case-sensitive. "metric" or "metric_mm" select metric, while "Metric"
		    // or "inch" select inches. The default guarantees a non-null string.
		    Metric_measurements = ReadParameter ("Measurement_units".ToLower(), Importance.OPTIONAL, "metric").Contains ("metric");

            // Read at NORMAL importance, so a missing lang adds a warning and uses "en-US".
            lang = ReadParameter("lang".ToLower(), Importance.NORMAL, "en-US");

			engineTTLPort = ReadParameter("EngineTTLPort".ToLower(), Importance.OPTIONAL);

			 // Falls back to 32000 when the key is missing, non-numeric or rejected by
			 // LeftAdjustCheck.
			 left_adjustment = 
			 	ReadIntParameter("left_adjustment".ToLower (), 
			                                   Importance.NORMAL, 
			                                   32000, 
			                                   LeftAdjustCheck);

			CIS_IO_panel_version =
                ReadIntParameter("CIS_IO_panel_version".ToLower(), Importance.OPTIONAL, 3);

	        // -1 signals "not configured" for the band derivation further down.
	        CIS_LinerLowerThreshold = ReadIntParameter("CIS_LinerLowerThreshold".ToLower(), Importance.OPTIONAL, -1);

			CIS_LabelLowerThreshold = ReadIntParameter("CIS_LabelLowerThreshold".ToLower(), Importance.OPTIONAL, -1);

			CIS_COMPort = ReadParameter ("CISComPort".ToLower (), Importance.OPTIONAL, "COM30");


            appl_paper_load_distance_mm = ReadIntParameter("appl_paper_load_distance_mm".ToLower(), Importance.OPTIONAL, 100);
            
            appl_print_to_cutter_distance_mm = ReadIntParameter("appl_print_to_cutter_distance_mm".ToLower(), Importance.OPTIONAL, 0);
            appl_cutter_to_dispenser_edge_distance_mm = ReadIntParameter("appl_cutter_to_dispenser_edge_distance_mm".ToLower(), Importance.OPTIONAL, 0);
            appl_apply_timeout_sec = ReadIntParameter("appl_apply_timeout_sec".ToLower(), Importance.OPTIONAL, 30);
            appl_standby_timeout_sec = ReadIntParameter("appl_standby_timeout_sec".ToLower(), Importance.OPTIONAL, 90);
            appl_label_height_mm = ReadIntParameter("appl_label_height_mm".ToLower(), Importance.OPTIONAL);

            appl_comm_protocol = ReadParameter("appl_comm_protocol".ToLower(), Importance.OPTIONAL, "network");

		    try
		    {
		        // An unparseable price throws FormatException, which is ignored here, leaving
		        // cartridgePrice unchanged.
		        cartridgePrice = Convert.ToDouble(ReadParameter("cartridgePrice".ToLower(), Importance.OPTIONAL));
                
            }
		    catch (Exception)
		    {
		        
		    }

            r2rLoadMm = ReadIntParameter("r2r_load_mm".ToLower(), Importance.OPTIONAL, r2rLoadMm);
            r2rLoadMsec = ReadIntParameter("r2r_load_msec".ToLower(), Importance.OPTIONAL, r2rLoadMsec);

            PrinterName = ReadParameter("PrinterName".ToLower(), Importance.OPTIONAL);
            var edition = ReadParameter("edition".ToLower(), Importance.OPTIONAL);
            if (edition != null && edition.ToLower() == "pgfx")
                LibertyRunMode = RunModeType.PGFX;           
            // Example: CIS_LinerLowerThreshold = 130 gives back 0–129 and a carrier band starting
            // at 130. CIS_LabelLowerThreshold = 220 gives a carrier maximum of 219 and labels
            // 220–256.
            if (CIS_LinerLowerThreshold != -1)
            {
                CIS_BackLevelMin = 0;
                CIS_BackLevelMax = CIS_LinerLowerThreshold - 1;
                CIS_CarrierLevelMin = CIS_LinerLowerThreshold;
            }
            if (CIS_LabelLowerThreshold != -1)
            {
                CIS_CarrierLevelMax = CIS_LabelLowerThreshold - 1;
                CIS_LabelLevelMin = CIS_LabelLowerThreshold;
                CIS_LabelLevelMax = 256;
                
            }

			useCIS_IO = 
				ReadIntParameter("useCIS_IO".ToLower (), Importance.OPTIONAL, 1) <= 0 ? false : true;

			connectToEngine = 
				ReadIntParameter("connectToEngine".ToLower (), Importance.OPTIONAL, 1)<= 0 ? false : true;

			inSimulatorMode = 
				ReadIntParameter("simulatorMode".ToLower (), Importance.OPTIONAL, 0) <= 0 ? false : true;

			enableJobRecovery = 
				ReadIntParameter("enableJobRecovery".ToLower(), Importance.OPTIONAL, 0) <= 0 ? false : true;

            hideMouse = ReadIntParameter("hideMouse".ToLower(), Importance.OPTIONAL, 1) <= 0 ? false : true;
            
            hasControlledUnwind = ReadIntParameter("hasControlledUnwind".ToLower(), Importance.OPTIONAL, 0) <= 0 ? false : true;

		    hasQA = ReadIntParameter("hasQA".ToLower(), Importance.OPTIONAL, 1) <= 0 ? false : true;

		    hasGPIO = ReadIntParameter("hasGPIO".ToLower(), Importance.OPTIONAL, 0) <= 0 ? false : true;

            disableKeybrdInMyLabels = ReadIntParameter("disableKeybrdInMyLabels".ToLower(), Importance.OPTIONAL, 0) <= 0 ? false : true;
            Debug_mode = ReadIntParameter("debug_mode".ToLower(), Importance.OPTIONAL, 0) <= 0 ? false : true;

            Debug_Assembly_Load = ReadIntParameter("Debug_Assembly_Load".ToLower(), Importance.OPTIONAL, 0) <= 0 ? false : true;

            if (Debugger.IsAttached)
		      {  
                Debug_mode = true;
		      }
		    setLibertyVersion();
            // handleErrorsInConfig is async void, so this method does not wait for the dialog, and
            // keypairs is cleared straight away.
            handleErrorsInConfig();
			keypairs.Clear ();

		}


        public static void setLibertyVersion()
        {
            //get version number of Liberty.exe
            libertyVersion = string.Format("v{0}{1}", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3), Window1.isApplicatorPermitted ? "A" : "");
            GUIInterface.Instance.LibertyVersion = libertyVersion;
        }
		/// <summary>
		/// Joins all critical errors with newlines into one dialog and closes the controller only
		/// after the user acknowledges it. Warnings are not shown.
		/// </summary>
		private static async void handleErrorsInConfig ()
		{


			if (error_list.Count > 0) {
				var msg = String.Join ("\n", error_list.ToArray());

				await MetroMessageBox.Show (Window1.instance, LocalStrings.The_following_critical_errors_been + msg + LocalStrings.Liberty_now_exits, "", MessageBoxButton.OK);

				PrinterManager._closeController ();

			}


		}

		public static void Save()
        {
        }

		#region Vortex parameters

        /// <summary>
        /// Each property in this region hits the SQLite store on every get and set. Flags are
        /// stored as "1" or "0", and any exception while reading a flag yields false.
        /// </summary>
        public static bool StitchMode
        {
            get
            {
                try {
                    return SQLiteLogHandler.GetParameter("CFH_StitchMode") == "1";
				} catch (Exception)
                {
                    return false;
                }
            }

            set
            {
                if (value)
                    SQLiteLogHandler.SetParameter("CFH_StitchMode", "1");
                else
                    SQLiteLogHandler.SetParameter("CFH_StitchMode", "0");
            }
        }

        public static bool batchModePrintingEnabled
        {
            get
            {
                try {
                    return SQLiteLogHandler.GetParameter("CFH_BatchModePrintingEnabled") == "1";
                } catch (Exception) {
                    return false;

                }
            }

            set
            {
                if (value)
                    SQLiteLogHandler.SetParameter("CFH_BatchModePrintingEnabled", "1");
                else
                    SQLiteLogHandler.SetParameter("CFH_BatchModePrintingEnabled", "0");
            }
        }

        /// <summary>
        /// A non-numeric stored value gives 5. Only FormatException is caught, so other failures
        /// propagate.
        /// </summary>
        public static int batchModePrintingTimeOut
        {
            get
            {
                try {
                    return Convert.ToInt32(SQLiteLogHandler.GetParameter("CFH_BatchModeTimeOut"));
                } catch (FormatException) {
                    return 5;
                }
            }

            set
            {
                SQLiteLogHandler.SetParameter("CFH_BatchModeTimeOut", value);
            }
        }
        /// <summary>
        /// Unlike the other flags, a read failure here yields true.
        /// </summary>
        public static bool DisableSOJcut {
            get {
				try { return SQLiteLogHandler.GetParameter (
							"CFH_PH_DisableSOJcut") == "1";
				} catch (Exception) {
					return true;
				}
			}
			
			set {
				if (value)
					SQLiteLogHandler.SetParameter ("CFH_PH_DisableSOJcut", "1");
				else
					SQLiteLogHandler.SetParameter ("CFH_PH_DisableSOJcut", "0");
			}
		}

		/// <summary>
		/// The stored value is trimmed before comparing, and the setter swallows any exception from
		/// the store.
		/// </summary>
		public static bool Roll2roll_mode{
			get{
				try{
					return SQLiteLogHandler.GetParameter("CFH_PH_Roll2RollMode").Trim().Equals("1");
				}catch(Exception){
					return false;
				}
			}

			set{
				try{
					if(value)
						SQLiteLogHandler.SetParameter("CFH_PH_Roll2RollMode", "1");
					else
						SQLiteLogHandler.SetParameter("CFH_PH_Roll2RollMode", "0");

				}catch(Exception){ }
			}

		}

		/// <summary>
		/// Accepts the stored values 1, 2 and 3, and anything else maps to 1. Each comparison
		/// queries the store again, and no exception is caught here.
		/// </summary>
		public static int PH_CutMode {
			get {
				if (SQLiteLogHandler.GetParameter ("CFH_PH_CutMode").Trim () == "1")
					return 1;
				else if (SQLiteLogHandler.GetParameter ("CFH_PH_CutMode").Trim () == "2")
					return 2;
				else if (SQLiteLogHandler.GetParameter ("CFH_PH_CutMode").Trim () == "3")
					return 3;
				else
					return 1;
			}

			set {
				SQLiteLogHandler.SetParameter ("CFH_PH_CutMode", value.ToString ());
			}

		}
        /// <summary>
        /// Values of CIS_DetectionMode for the offset compensation: edges of the label or of the gap.
        /// </summary>
        public static class DetectionModeValues
        {
            public const int LABEL = 1;
            public const int GAP = 2;
        }

        /// <summary>
        /// A non-numeric stored value falls back to 1, which is DetectionModeValues.LABEL.
        /// </summary>
        public static int CIS_DetectionMode
        {
            get
            {
                try {
                    return Convert.ToInt32(SQLiteLogHandler.GetParameter("CFH_CIS_DetectionMode"));
                } catch (FormatException) {
                    return 1;
                }
            }

            set
            {
                SQLiteLogHandler.SetParameter("CFH_CIS_DetectionMode", value);
            }
        }

        /// <summary>
        /// Raw store accessor behind the cached CIS_ManualLeftOffset property. A non-numeric value
        /// reads as 0.
        /// </summary>
        private static int CIS_ManualLeftOffsetDB
        {
            get
            {
                try {
                    return Convert.ToInt32(SQLiteLogHandler.GetParameter("CFH_CIS_ManualLeftOffset"));
                } catch (FormatException) {
                    return 0;
                }
            }

            set
            {
                SQLiteLogHandler.SetParameter("CFH_CIS_ManualLeftOffset", value);
            }
        }

        private static int CIS_ManualLinerLabelDistanceDB
        {
            get
            {
                try {
                    return Convert.ToInt32(SQLiteLogHandler.GetParameter("CFH_CIS_ManualLinerLabelDistance"));
                } catch (FormatException) {
                    return 0;
                }
            }

            set
            {
                SQLiteLogHandler.SetParameter("CFH_CIS_ManualLinerLabelDistance", value);
            }
        }

		/// <summary>
		/// A non-numeric stored value gives a cut number of 1.
		/// </summary>
		public static int PH_CutNumber
		{
			get
			{
                try
                {
                    return Convert.ToInt32(SQLiteLogHandler.GetParameter("CFH_PH_CutNumber"));
                }
                catch (FormatException)
                {
                    return 1;
                }
			}

			set
			{
				SQLiteLogHandler.SetParameter("CFH_PH_CutNumber", value);
			}
		}
		/// <summary>
		/// -1 means "not yet loaded from the store". These caches are filled on first get and kept
		/// in step with the store by the setters.
		/// </summary>
		private static int CIS_manualLeftOffset = -1;

		private static int CIS_manualLinerLabelDistance = -1;

	    /// <summary>
	    /// The first get loads from the store and caches the value. The setter ignores negative
	    /// values, so -1 can never be cached. For example, setting 12 updates the cache and the
	    /// store, while setting -5 does nothing.
	    /// </summary>
	    public static int CIS_ManualLeftOffset
		{
			get
			{
				return CIS_manualLeftOffset != -1 ? CIS_manualLeftOffset : CIS_manualLeftOffset = CIS_ManualLeftOffsetDB;
			}

			set
			{
				if (value >= 0)
				{
					CIS_manualLeftOffset = value;
					CIS_ManualLeftOffsetDB = value;
				}
			}
		}

		/// <summary>
		/// Same caching and non-negative rule as CIS_ManualLeftOffset, applied to the
		/// liner-to-label distance.
		/// </summary>
		public static int CIS_ManualLinerLabelDistance
		{
			get
			{
				return CIS_manualLinerLabelDistance != -1 ? CIS_manualLinerLabelDistance : CIS_manualLinerLabelDistance = CIS_ManualLinerLabelDistanceDB;
			}

			set
			{
				if (value >= 0)
				{
					CIS_manualLinerLabelDistance = value;
					CIS_ManualLinerLabelDistanceDB = value;
				}
			}
		}

		#endregion
    }
}
