/*
 * Drives the paper handling dialog. It fills its controls from PaperManager and ConfigFileHandler
 * when it is created. The operator can change media type, rewind, cut and edge-detection modes,
 * run feed, unfeed and cut actions, and save or load named paper profiles. Most radio-button and
 * checkbox handlers apply their mode to PaperManager or the config file at once. The Save button
 * validates the text fields, writes the remaining settings, and sends the engine only those
 * adjustments whose text differs from the values captured in loadSettings. Profiles are
 * XML-serialized PaperProfileData rows in tblPaperProfiles: loadFromDatabase lists them and
 * button_load_Click applies one back to the controls. The window is a single instance reached
 * through Instance; Dispose clears it so the next access builds a new one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.ObjectModel;
using System.Data;
using System.Xml.Serialization;
using System.IO;
using System.Xml;
using System.Windows.Documents;
using System.Windows.Media;
using System.Threading;
using log4net;
using static Liberty.MainController;
using Liberty.Properties;


namespace Liberty
{
    /// <summary>
    /// Interaction logic for PaperHandlingWindow.xaml
    /// </summary>
    public partial class PaperHandlingWindow : MahApps.Metro.Controls.MetroWindow, IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger("Application");
        /// <summary>
        /// Holds the one window handed out by Instance. Closing the window does not clear it; only
        /// Dispose sets it back to null.
        /// </summary>
        private static PaperHandlingWindow _instance = null;

        /// <summary>
        /// Local copy of the paper sensor state. setController reads it from the controller, and
        /// ToggleSensorButton flips it without asking the controller again.
        /// </summary>
        bool isPaperSensorOn;
        /// <summary>
        /// Set by setController. ToggleSensorButton calls into it, so setController has to run
        /// before the sensor switch is clicked.
        /// </summary>
        MainController controller;

        // Stored values so that we don't always tell the engine to change these settings
        private string origTofMode;
        private string cutModeResult;
        private string roll2RollEOJCutMode;
        /// <summary>
        /// Engine TOF, BOF and cutter values as text, captured in loadSettings. In non-PGFX mode,
        /// Save sends an adjustment to the engine only when its text box no longer matches the
        /// matching string here.
        /// </summary>
        private string origTofAdjustment;
        private string origBofAdjustment;
        private string origCutterAdjustment;

        /// <summary>
        /// Text of the PGFX adjustment boxes as it stood when loadSettings ran. Save compares the
        /// edited text with these strings to decide which PGFX values to send.
        /// </summary>
        private string PGFX_TofAdjustment;
        private string PGFX_BofAdjustment;
        private string PGFX_CutterAdjustment;
        private string PGFX_LeftAdjustment;
        /// <summary>
        /// PGFX adjustments parsed by Save in thousandths, for example text 1.5 becomes 1500. These
        /// integers are what gets sent when the matching text has changed.
        /// </summary>
        private int PGFX_TofAdjustmentInt;
        private int PGFX_BofAdjustmentInt;
        private int PGFX_CutterAdjustmentInt;
        private int PGFX_LeftAdjustmentInt;

        
        // Config file settings are stored here to prevent continious read on the configfile.
        private bool origRoll2roll_mode;
        private bool origStitchMode;
        private bool origEnableSOJcut;
        private bool origBatchModeEnabled;

        private int origCIS_DetectionMode;
        private int origPH_CutMode;
        private int origPH_CutNumber;

        /// <summary>
        /// Manual CIS values kept in thousandths. setController shows them divided by 1000, and
        /// Save compares the new input times 1000 against them to skip unchanged writes.
        /// </summary>
        private int origCIS_ManualLeftOffset;
        private int origCIS_ManualLinerLabelDistance;
        /// <summary>
        /// Timeout captured at load. Save compares its text with the text box to decide whether to
        /// parse and write a new timeout at all.
        /// </summary>
        private int origBatchModeTimeOut;

        /// <summary>
        /// Last worker started by intializeThread. It is kept so that a new mode change can wait
        /// for the previous one to finish.
        /// </summary>
        private Thread _operationModeWorker;

        /// <summary>
        /// Reports whether a window exists without creating one. Instance, by contrast, constructs
        /// a window on first read.
        /// </summary>
        public static bool checkInstance()
        {
            if (_instance == null)
                return false;
            return true;
        }

        /// <summary>
        /// Creates the window on first read and returns that same object until Dispose clears
        /// _instance. There is no lock around the null check.
        /// </summary>
        public static PaperHandlingWindow Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new PaperHandlingWindow();
                return _instance;
            }
        }

        /// <summary>
        /// Per list view, the header that sortOnClick last sorted by and the arrow adorner drawn on
        /// it. sortOnClick uses them to remove the old arrow and to decide whether a repeated click
        /// flips the direction.
        /// </summary>
        private readonly IDictionary<ListView, GridViewColumnHeader> sortColumns =
            new Dictionary<ListView, GridViewColumnHeader>();

        private readonly IDictionary<ListView, SortAdorner> sortAdorners =
            new Dictionary<ListView, SortAdorner>();

        /// <summary>
        /// Private, so windows come only from Instance. Any failure during setup is logged and
        /// swallowed, so Instance still gets an object even when InitializeComponent or
        /// loadSettings threw.
        /// </summary>
        private PaperHandlingWindow()
        {
            try
            {
                InitializeComponent();
                HelperUtils.restrictRightButtonClick(this);
                // XAML bindings that have no source of their own resolve against the shared
                // GUIInterface instance.
                this.DataContext = GUIInterface.Instance;
                // Runs after InitializeComponent because it writes into the controls that call
                // creates.
                loadSettings();
            }
            catch (Exception e)
            {
                log.Error("Error in PaperHandlingWindows constructor, Ex: ", e);
            }
        }

        /// <summary>
        /// This function initializes a background thread for the methods that needs to be run in a thread
        /// </summary>
        /// <param name="workMethod"></param>
        private void intializeThread(ThreadStart workMethod)
        {
            // Join blocks the calling thread until the previous mode change ends; for the radio
            // handlers that is the UI thread. Because of this, two state-machine events from these
            // workers never overlap.
            if (_operationModeWorker != null && _operationModeWorker.IsAlive)
            {
                _operationModeWorker.Join();
            }            
            _operationModeWorker = new Thread(workMethod);
            // STA apartment. The background flag means the worker does not keep the process alive.
            // The fixed en-us culture means number and date formatting inside the worker do not
            // follow the machine's locale.
            _operationModeWorker.SetApartmentState(ApartmentState.STA);
            _operationModeWorker.IsBackground = true;
            _operationModeWorker.CurrentCulture = new System.Globalization.CultureInfo("en-us", true);
            _operationModeWorker.Name = "OpMode Changer Thread";
            _operationModeWorker.Start();            
        }

        /// <summary>
        /// This function initializes the paperhandling window with its current configured values
        /// </summary>
        private void loadSettings()
        {
            // media type
            switch (PaperManager.getOperationMode())
            {
                // A mode outside these three cases leaves the media radio buttons as they were.
                case PaperManager.OpMode.Continuous:
                    radioButton_continuous.IsChecked = true;
                    break;
                case PaperManager.OpMode.Label:
                    radioButton_labelGap.IsChecked = true;
                    break;
                case PaperManager.OpMode.Blackmark:
                    radioButton_tickMark.IsChecked = true;
                    break;
            }
                
            // Setting IsChecked to true raises the radio button's Checked event. If the rewind
            // handlers below are bound to these buttons, a mode-change worker starts here as well.
            if (PaperManager.Roll2RollMode)
            {
                radioButton_useRewind.IsChecked = true;
            }
            else
            {
                radioButton_noRewind.IsChecked = true;
            }

            // cut mode
            if (PaperManager.cutMode == PaperManager.CutModes.EndOfJobCut)
            {
                // With NoCut neither cut radio is set by this block.
                radioButton_endOfJobCut.IsChecked = true;
            }
            else if (PaperManager.cutMode == PaperManager.CutModes.CutAfterN)
            {
                radioButton_cut_N_Pages.IsChecked = true;
            }

            // MED mode
            switch (PaperManager.getMediaEdgeMode())
            {
                case PaperManager.MediaEdgeDetectionModes.Automatic:
                    radioButton_automaticCIS.IsChecked = true;
                    break;
                case PaperManager.MediaEdgeDetectionModes.Supervised:
                    radioButton_supervisedCIS.IsChecked = true;
                    break;
                case PaperManager.MediaEdgeDetectionModes.Off:
                    radioButton_turnoffCIS.IsChecked = true;
                    break;
            }
            
            // Settings

            // Batch mode
            if (ConfigFileHandler.batchModePrintingEnabled)
            {
                checkBox_BatchMode.IsChecked = true;
            }
            else
            {
                checkBox_BatchMode.IsChecked = false;
            }
            string batchTimeoutText = ConfigFileHandler.batchModePrintingTimeOut.ToString();
            // The timeout text is computed first and then written to the box through Window1's
            // UIThread helper.
            Window1.instance.UIThread(() => textBox_batchTimeOut.Text = batchTimeoutText);

            // The stored values, against which Save decides what to change.
            origTofAdjustment = PaperManager.TOFValue.ToString();
            origBofAdjustment = PaperManager.BOFValue.ToString();
            origCutterAdjustment = PaperManager.CutterValue.ToString();
            // These snapshots come from the text boxes rather than from PaperManager. They hold
            // whatever the boxes display at this point, and Save treats any later difference as an
            // edit.
            PGFX_TofAdjustment = textbox_AdjustmentsTofPGFX.Text;
            PGFX_BofAdjustment = textbox_AdjustmentsBofPGFX.Text;
            PGFX_CutterAdjustment = textbox_AdjustmentsCutterPGFX.Text;
            PGFX_LeftAdjustment = textbox_AdjustmentsLeftOffsetPGFX.Text;
            origCIS_ManualLeftOffset = ConfigFileHandler.CIS_ManualLeftOffset;
            origCIS_ManualLinerLabelDistance = ConfigFileHandler.CIS_ManualLinerLabelDistance;
            // Snapshots of the batch flag and timeout. Save uses them to write only the values
            // that changed.
            origBatchModeEnabled = ConfigFileHandler.batchModePrintingEnabled;
            origBatchModeTimeOut = ConfigFileHandler.batchModePrintingTimeOut;
        }

        

        /// <summary>
        /// Must be called after construction and before the sensor switch is used. It reads the
        /// current sensor state and shows the manual CIS values divided by 1000, so a stored left
        /// offset of 2500 appears as 2.5.
        /// </summary>
        public void setController(MainController controller)
        {
            this.controller = controller;
            this.isPaperSensorOn = controller.GetPaperSensorState();
            leftOffsetField.Text = Convert.ToString(Convert.ToDouble(origCIS_ManualLeftOffset) / 1000.0);
            linerLabelOffsetField.Text = Convert.ToString(Convert.ToDouble(origCIS_ManualLinerLabelDistance) / 1000.0);
        }

       // Save paperhandlingsettings to config file and engine
       private async void button_save_Click(object sender, RoutedEventArgs e)
       {
            // Save runs in this order: optional password, re-send the stored sensor references,
            // validate the text fields, write modes and config values, send changed adjustments,
            // then close. Each invalid-number dialog offers two choices. Yes stops saving and
            // leaves the window open. No carries on without the value from that field.
            bool abortSaving = false;
           
            // Ask password first. If wrong, is abort save..
            if (ConfigFileHandler.PWD_paperhandlingSave != null)
                abortSaving = ! await MetroPasswordBox.Show(this, Properties.LocalStrings.Please_enter_password, Properties.LocalStrings.Password, ConfigFileHandler.PWD_paperhandlingSave, ConfigFileHandler.PWD_supervisor);
                
            // abortSaving stays false when no save password is configured, so the prompt is
            // skipped entirely. A false result from the password box aborts the save.
            if (!abortSaving)
            {
                // Shown before the engine calls. Every early return below is preceded by
                // hidePanel, and the normal path hides the panel just before closing.
                MessagePanel.Instance.showPanel(Properties.LocalStrings.Engine_is_busy_saving_settings, null, null);

                // Re-sends the label-gap and black-mark references stored in the database to the
                // engine. Only a FormatException from the conversions is caught; it is logged as a
                // warning and the save continues.
                try
                {
                    CyvoFen.NSControllerOneThread.Instance.getMaintenanceControl().
                        labelgapRefsignal(Convert.ToInt32(SQLiteLogHandler.GetParameter("labalGapValue")));
                    CyvoFen.NSControllerOneThread.Instance.getMaintenanceControl().
                        blackmarkRefsignal(Convert.ToInt32(SQLiteLogHandler.GetParameter("blackmarkValue")));
                }
                catch (FormatException f)
                {
                    log.Warn("Unable to load blackmark and labelgap sensor values from database in UpdateLANStatus, keeping the default ones! Exception: " + f.ToString());
                }

                // Read textbox values for adjustments...
                if (ConfigFileHandler.LibertyRunMode == ConfigFileHandler.RunModeType.PGFX)
                {
                    try
                    {
                        if (textbox_AdjustmentsTofPGFX.Text.Contains(','))
                        {
                            throw new FormatException();
                        }

                        PGFX_TofAdjustmentInt = Convert.ToInt32(Math.Floor(Convert.ToDouble(textbox_AdjustmentsTofPGFX.Text) * 1000));
                    }

                    catch (FormatException)
                    {
                        // Yes hides the busy panel and ends the save with nothing further written.
                        // No falls through, and PGFX_TofAdjustmentInt keeps its previous value.
                        // The BOF, cutter and left-offset blocks below behave the same way.
                        MessageBoxResult test = MetroMessageBox.ShowSync(PaperHandlingWindow.Instance, Properties.LocalStrings.Invalid_Tof_number_format_Do_you_want,
                            Properties.LocalStrings.Invalid_number_format, MessageBoxButton.YesNo);
                        if (test == MessageBoxResult.Yes) MessagePanel.Instance.hidePanel();

                        if (test == MessageBoxResult.Yes)
                        {
                            return;
                        }

                    }
                    try
                    {
                        if (textbox_AdjustmentsBofPGFX.Text.Contains(','))
                        {
                            throw new FormatException();
                        }

                        PGFX_BofAdjustmentInt = Convert.ToInt32(Math.Floor(Convert.ToDouble(textbox_AdjustmentsBofPGFX.Text) * 1000));
                    }

                    catch (FormatException)
                    {
                        MessageBoxResult test = MetroMessageBox.ShowSync(PaperHandlingWindow.Instance, Properties.LocalStrings.Invalid_Bof_number_format_Do_you_want,
                            Properties.LocalStrings.Invalid_number_format, MessageBoxButton.YesNo);
                        if (test == MessageBoxResult.Yes) MessagePanel.Instance.hidePanel();

                        if (test == MessageBoxResult.Yes)
                        {
                            return;
                        }

                    }
                    try
                    {
                        if (textbox_AdjustmentsCutterPGFX.Text.Contains(','))
                        {
                            throw new FormatException();
                        }
                        PGFX_CutterAdjustmentInt = Convert.ToInt32(Math.Floor(Convert.ToDouble(textbox_AdjustmentsCutterPGFX.Text) * 1000));
                    }

                    catch (FormatException)
                    {
                        MessageBoxResult test = MetroMessageBox.ShowSync(PaperHandlingWindow.Instance, Properties.LocalStrings.Invalid_Cutter_number_format_Do_you,
                            Properties.LocalStrings.Invalid_number_format, MessageBoxButton.YesNo);
                        if (test == MessageBoxResult.Yes) MessagePanel.Instance.hidePanel();

                        if (test == MessageBoxResult.Yes)
                        {
                            return;
                        }
                    }
                    try
                    {
                        if (textbox_AdjustmentsLeftOffsetPGFX.Text.Contains(','))
                        {
                            throw new FormatException();
                        }
                        PGFX_LeftAdjustmentInt = Convert.ToInt32(Math.Floor(Convert.ToDouble(textbox_AdjustmentsLeftOffsetPGFX.Text) * 1000));
                    }

                    catch (FormatException)
                    {
                        MessageBoxResult test = MetroMessageBox.ShowSync(PaperHandlingWindow.Instance, Properties.LocalStrings.Invalid_Left_offset_number_format_Do,
                            Properties.LocalStrings.Invalid_number_format, MessageBoxButton.YesNo);
                        if (test == MessageBoxResult.Yes) MessagePanel.Instance.hidePanel();

                        if (test == MessageBoxResult.Yes)
                        {
                            return;
                        }
                    }
                                        
                }

                // Preload length is saved only when the box has text. It goes both to PaperManager
                // and to the ppPreloadLength database parameter. Any conversion error is logged at
                // debug level and the save continues with the old length.
                try
                {
                    if (r2rPreffedMM.Text != null && !string.IsNullOrEmpty(r2rPreffedMM.Text))
                    {
                        PaperManager.ppPreloadLength = Convert.ToInt32(r2rPreffedMM.Text);
                        // save to the database as well...
                        SQLiteLogHandler.SetParameter("ppPreloadLength", Convert.ToInt32(r2rPreffedMM.Text));
                    }
                }
                catch (Exception ex)
                {
                    log.Debug("Error while trying to convert ppPreloadLength to int", ex);
                }

                // Store CIS_DetectionMode ...
                if (radioButton_turnoffCIS.IsChecked == true)
                {
                    // Only the field for the selected edge mode is validated and stored: left
                    // offset for Off here, liner-label distance for Supervised below, and nothing
                    // for Automatic.
                    try
                    {
                        if (leftOffsetField.Text.Contains(','))
                        {
                            throw new FormatException();
                        }
                        var leftOffset = Convert.ToDouble(leftOffsetField.Text);
                        // The stored int is compared with the double product. Typing 2.5 against a
                        // stored 2500 matches and writes nothing, while 2.6 gives 2600 and is
                        // stored.
                        if (origCIS_ManualLeftOffset != leftOffset * 1000)
                        {
                            // Convert.ToInt32 rounds to the nearest integer here, rather than
                            // flooring as the PGFX fields do.
                            ConfigFileHandler.CIS_ManualLeftOffset = Convert.ToInt32(leftOffset * 1000);
                        }
                    }
                    catch (FormatException)
                    {
                        MessageBoxResult test = MetroMessageBox.ShowSync(PaperHandlingWindow.Instance, Properties.LocalStrings.Invalid_Left_Offset_number,
                            Properties.LocalStrings.Invalid_number_format, MessageBoxButton.YesNo);
                        if (test == MessageBoxResult.Yes) MessagePanel.Instance.hidePanel();
                        if (test == MessageBoxResult.Yes)
                            return;
                    }
                }
                if (radioButton_supervisedCIS.IsChecked == true)
                {
                    try
                    {
                        if (linerLabelOffsetField.Text.Contains(','))
                        {
                            throw new FormatException();
                        }
                        var linerLabelDistance = Convert.ToDouble(linerLabelOffsetField.Text);
                        if (origCIS_ManualLinerLabelDistance != linerLabelDistance * 1000)
                        {
                            ConfigFileHandler.CIS_ManualLinerLabelDistance = Convert.ToInt32(linerLabelDistance * 1000);
                        }
                    }
                    catch (FormatException)
                    {
                        MessageBoxResult test = MetroMessageBox.ShowSync(PaperHandlingWindow.Instance, Properties.LocalStrings.Invalid_Liner_Label_distance,
                            Properties.LocalStrings.Invalid_number_format, MessageBoxButton.YesNo);
                        if (test == MessageBoxResult.Yes) MessagePanel.Instance.hidePanel();
                        if (test == MessageBoxResult.Yes)
                            return;
                    }
                }

                // Storing Batch Mode Timeout value to configfile
                if (origBatchModeTimeOut.ToString().CompareTo(textBox_batchTimeOut.Text) != 0)
                {
                    try
                    {                            
                        if (textBox_batchTimeOut.Text.Contains(','))
                        {
                            throw new FormatException();
                        }                            
                        ConfigFileHandler.batchModePrintingTimeOut = Convert.ToInt32(Convert.ToDouble(textBox_batchTimeOut.Text));
                    }
                    catch (FormatException)
                    {
                        MessageBoxResult test = MetroMessageBox.ShowSync(PaperHandlingWindow.Instance, Properties.LocalStrings.Invalid_batch_mode_timeout_Do_you_want,
                            Properties.LocalStrings.Invalid_number_format, MessageBoxButton.YesNo);
                        if (test == MessageBoxResult.Yes) MessagePanel.Instance.hidePanel();
                        if (test == MessageBoxResult.Yes)
                            return;
                    }
                }

                   
                log.Debug("Reading radio button values.");

                // If no media radio is checked, the operation mode is left unchanged.
                if (radioButton_continuous.IsChecked == true)
                {
                    MainController.PaperManager.setOperationMode(MainController.PaperManager.OpMode.Continuous);
                }
                else if (radioButton_labelGap.IsChecked == true)
                {
                    MainController.PaperManager.setOperationMode(MainController.PaperManager.OpMode.Label);
                }
                else if (radioButton_tickMark.IsChecked == true)
                {
                    MainController.PaperManager.setOperationMode(MainController.PaperManager.OpMode.Blackmark);
                }

                // PH_CutMode is written as 1 on every save, whatever cut radio is selected.
                ConfigFileHandler.PH_CutMode = 1;

                // The cut count is validated when end-of-job cut is selected, or when cut-after-N
                // is selected with no rewind; no-cut with rewind is always excluded. For example,
                // cut-after-N with rewind skips the check.
                if (!(radioButton_noCut.IsChecked == true && radioButton_useRewind.IsChecked == true) &&
                    (radioButton_endOfJobCut.IsChecked == true ||
                    (radioButton_cut_N_Pages.IsChecked == true && radioButton_noRewind.IsChecked == true)))
                {
                    // The parsed number is only a check and is not stored here; the cut handlers
                    // set the count. A bad entry answered with No therefore continues without
                    // changing anything.
                    string textParsed = cutNumberField.Text;
                    try
                    {
                    int nrTest = Convert.ToInt32(textParsed);
                    }
                    catch (FormatException)
                    {
                        MessageBoxResult test = MetroMessageBox.ShowSync(PaperHandlingWindow.Instance, Properties.LocalStrings.Invalid_Cut_Number_format_Do,
                            Properties.LocalStrings.Invalid_number_format, MessageBoxButton.YesNo);
                        if (test == MessageBoxResult.Yes) MessagePanel.Instance.hidePanel();
                        
                        if (test == MessageBoxResult.Yes)
                            return;
                        
                    }
                }

                // SOJ cut
                if (origEnableSOJcut != (bool)checkbox_enableSOJcut.IsChecked)
                {
                    if ((bool)checkbox_enableSOJcut.IsChecked == true)
                    {
                        MainController.PaperManager.startOfJobCut = true;                        
                    }
                    else
                    {
                        MainController.PaperManager.startOfJobCut = false;                        
                    }
                }
                // Roll2roll_mode is written from the rewind radio on every save, changed or not.
                if (radioButton_useRewind.IsChecked == true)
                    ConfigFileHandler.Roll2roll_mode = true;
                else
                    ConfigFileHandler.Roll2roll_mode = false;

                // Batch Mode Printing
                if (origBatchModeEnabled != (bool)checkBox_BatchMode.IsChecked)
                {
                    if ((bool)checkBox_BatchMode.IsChecked == true)
                    {
                        ConfigFileHandler.batchModePrintingEnabled = true;
                    }
                    else
                    {
                        ConfigFileHandler.batchModePrintingEnabled = false;
                    }
                }



                // Adjustments are sent only for fields whose text differs from the load-time
                // snapshot. In PGFX mode the scaled integers computed above are sent as strings,
                // and the left offset goes to the config file instead of the engine. In the other
                // mode the raw text box text is sent unchanged.
                if (ConfigFileHandler.LibertyRunMode == ConfigFileHandler.RunModeType.PGFX)
                {
                    if (!PGFX_TofAdjustment.Equals(textbox_AdjustmentsTofPGFX.Text))
                    {
                        CyvoFen.NSControllerOneThread.Instance.getConfigurationControl().setNvmTofAdjustment(PGFX_TofAdjustmentInt.ToString());
                    }
                    if (!PGFX_BofAdjustment.Equals(textbox_AdjustmentsBofPGFX.Text))
                    {
                        CyvoFen.NSControllerOneThread.Instance.getConfigurationControl().setNvmBofAdjustment(PGFX_BofAdjustmentInt.ToString());
                    }
                    if (!PGFX_CutterAdjustment.Equals(textbox_AdjustmentsCutterPGFX.Text))
                    {
                        CyvoFen.NSControllerOneThread.Instance.getConfigurationControl().setNvmCutterAdjustment(PGFX_CutterAdjustmentInt.ToString());
                    }
                    if (!PGFX_LeftAdjustment.Equals(textbox_AdjustmentsLeftOffsetPGFX.Text))
                    {
                        ConfigFileHandler.CIS_ManualLeftOffset = PGFX_LeftAdjustmentInt;
                    }

                }
                else
                {
                    if (!origTofAdjustment.Equals((textBox_adjustmentsTof.Text)))
                    {
                        CyvoFen.NSControllerOneThread.Instance.getConfigurationControl().setNvmTofAdjustment(textBox_adjustmentsTof.Text);
                    }
                    if (!origBofAdjustment.Equals(textBox_adjustmentsBof.Text))
                    {
                        CyvoFen.NSControllerOneThread.Instance.getConfigurationControl().setNvmBofAdjustment(textBox_adjustmentsBof.Text);
                    }
                    if (!origCutterAdjustment.Equals(textBox_adjustmentsCutter.Text))
                    {
                        CyvoFen.NSControllerOneThread.Instance.getConfigurationControl().setNvmCutterAdjustment(textBox_adjustmentsCutter.Text);
                    }
                }

                log.Debug("Creating engine config thread");                
                // Hidden just before closing on the normal path; the early returns above hide it
                // themselves.
                MessagePanel.Instance.hidePanel();
                this.Close();
            }
       }

       private void PaperSensor_switch_Click(object sender, RoutedEventArgs e)
       {
           ToggleSensorButton();
       }

       /// <summary>
       /// The new state comes from the local flag, not from the controller. Each click therefore
       /// alternates off and on, starting from the state read in setController.
       /// </summary>
       private void ToggleSensorButton()
       {
           if (isPaperSensorOn)
           {
               isPaperSensorOn = false;
               controller.SetPaperSensorOff();
           }
           else
           {
               isPaperSensorOn = true;
               controller.SetPaperSensorOn();
           }

       }

       /// <summary>
       /// The button stays disabled while the state machine handles WentFeed on a BackgroundWorker
       /// thread. It is re-enabled through UIThread because WPF controls may only be touched from
       /// their own thread. The unfeed and cut buttons below follow the same pattern with their own
       /// events.
       /// </summary>
       private void feedPaperButton_Click(object sender, RoutedEventArgs e)
       {
            feedPaperButton.disable();
            BackgroundWorker buttonClick = new BackgroundWorker();
            buttonClick.DoWork += (s, es) =>
            {                
                PaperManager.getPaperManagerSM().Fire(PaperManager.PaperEventID.WentFeed);
                this.UIThread(() => feedPaperButton.enable());
            };
            buttonClick.RunWorkerAsync();
       }

       private void unFeedPaperButton_Click(object sender, RoutedEventArgs e)
       {
            unFeedPaperButton.disable();
            BackgroundWorker buttonClick = new BackgroundWorker();
            buttonClick.DoWork += (s, es) =>
            {
                PaperManager.getPaperManagerSM().Fire(PaperManager.PaperEventID.WentUnfeed);
                this.UIThread(() => unFeedPaperButton.enable());
            };
            buttonClick.RunWorkerAsync();

       }

       private void cutPaperButton_Click(object sender, RoutedEventArgs e)
       {
            cutPaperButton.disable();
            BackgroundWorker buttonClick = new BackgroundWorker();
            buttonClick.DoWork += (s, es) =>
            {
                PaperManager.getPaperManagerSM().Fire(PaperManager.PaperEventID.WentCut);
                this.UIThread(() => cutPaperButton.enable());
            };
            buttonClick.RunWorkerAsync();
       }
     
      
       /// <summary>
       /// Selecting no-rewind locks the operation-mode panel, fires WentR2C on the mode worker, and
       /// unlocks the panel from the worker through Window1's UI dispatcher. It then picks the cut
       /// radio from PaperManager.cutMode without waiting for this worker. CutAfterN keeps
       /// cut-after-N, and anything else becomes end-of-job cut.
       /// </summary>
       private void radioButton_noRewind_Checked(object sender, RoutedEventArgs e)
       {
           
         OpmodePanel.IsEnabled = false;     

         intializeThread(() =>
         {              
                PaperManager.getPaperManagerSM().Fire(PaperManager.PaperEventID.WentR2C);
             
   
                 // Handle the control from the UI thread.             
                 Window1.instance.UIThread(() =>
                {
                    // Re-enable the opModePanel.
                    OpmodePanel.IsEnabled = true; 
                });               
            });

            // intializeThread first joins any earlier worker. So if the last worker came from the
            // rewind handler, the NoCut it set is already in place when cutMode is read, and
            // end-of-job cut is selected.
            if (PaperManager.cutMode == PaperManager.CutModes.CutAfterN)
            {
                radioButton_cut_N_Pages.IsChecked = true;
            }
            else
            {
                radioButton_endOfJobCut.IsChecked = true;
            }
            

        }

       /// <summary>
       /// Selecting rewind sets the cut mode to NoCut with a count of 0 before firing WentR2R, both
       /// on the mode worker. The panel is then re-enabled on the UI thread.
       /// </summary>
       private void radioButton_useRewind_Checked(object sender, RoutedEventArgs e)
       {
           OpmodePanel.IsEnabled = false;

           intializeThread(() =>
           {
               // Set the unwind to NoCut...
               PaperManager.setCutMode(PaperManager.CutModes.NoCut, 0);                             
               PaperManager.getPaperManagerSM().Fire(PaperManager.PaperEventID.WentR2R);              
               Window1.instance.UIThread(() =>
                {
                    OpmodePanel.IsEnabled = true;
                });                
           });
                   
       }

       /// <summary>
       /// The skew option is written straight to the config file on each check or uncheck,
       /// independent of Save.
       /// </summary>
       private void paperSkewCheckBox_Checked(object sender, RoutedEventArgs e)
       {
           ConfigFileHandler.removePaperSkew = true;
       }

       private void paperSkewCheckBox_Unchecked(object sender, RoutedEventArgs e)
       {
           ConfigFileHandler.removePaperSkew = false;
       }

       /// <summary>
       /// Nothing here reverts the modes that the individual handlers already applied, such as cut,
       /// media and edge-detection modes.
       /// </summary>
       private void button_cancel_Click(object sender, RoutedEventArgs e)
       {
           this.Close();
       }
        /// <summary>
        /// Hides the profile-name box and clears the typed name so the next save starts empty.
        /// </summary>
        private void cancelProfileSave_button_Click(object sender, RoutedEventArgs e)
        {
            InputBox.Visibility = Visibility.Collapsed;
            profileNameTextBox.Text = string.Empty;
       }

        /// <summary>
        /// Opens the name box for a new profile, with the too-short warning hidden until typing
        /// starts.
        /// </summary>
        private void saveProfileButton_Click(object sender, RoutedEventArgs e)
        {
            nameTooShortText.Visibility = Visibility.Hidden;
            InputBox.Visibility = Visibility.Visible;
        }

        private void sensorCalibrationButton_Click(object sender, RoutedEventArgs e)
        {
            SensorCalibrationTab.IsSelected = true;
        }
        /// <summary>
        /// gets called when OK is pressed in saveprofile dialog of the paperhanling window, stores the current paperhandling settings in the database
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void okProfileSave_button_Click(object sender, RoutedEventArgs e)
        {
            // Names need at least four characters: abc is rejected and abcd is accepted.
            if (profileNameTextBox.Text.Length <= 3)
            {
                nameTooShortText.Visibility = Visibility.Visible;
                return;
            }

            nameTooShortText.Visibility = Visibility.Hidden;
            
            InputBox.Visibility = Visibility.Collapsed;

            // The profile captures the current controls rather than the saved config, so unsaved
            // edits are stored as well.
            PaperProfileData data = new PaperProfileData();
            data.profile_name = profileNameTextBox.Text;
            profileNameTextBox.Text = string.Empty;

            try
            {
                // Sensor references come from the database. If either value cannot be parsed, both
                // fall back to fixed values.
                data.labelGap = Convert.ToInt32(SQLiteLogHandler.GetParameter("labalGapValue"));
                data.blackMark = Convert.ToInt32(SQLiteLogHandler.GetParameter("blackmarkValue"));
            }
            catch (FormatException f)
            {
                log.Warn("Unable to load blackmark and labelgap sensor values from database in PaperHandlingWindow, setting the default ones! Exception: " + f.ToString());
                data.blackMark = 50;
                data.labelGap = 7;
                
            }

            // PGFX profiles store the four PGFX boxes and leave MED_mode unset here. Other
            // profiles store the standard adjustments plus MED_mode 3 for Off, 2 for Supervised or
            // 1 for Automatic, with the matching offset or distance text. button_load_Click reads
            // the same codes back.
            if (ConfigFileHandler.LibertyRunMode == ConfigFileHandler.RunModeType.PGFX)
            {
                data.pgfxMode = true;
                data.tof = textbox_AdjustmentsTofPGFX.Text;
                data.bof = textbox_AdjustmentsBofPGFX.Text;
                data.cutter = textbox_AdjustmentsCutterPGFX.Text;
                data.offs_or_dist = textbox_AdjustmentsLeftOffsetPGFX.Text;
            }
            else
            {
                data.pgfxMode = false;
                data.tof = textBox_adjustmentsTof.Text;
                data.bof = textBox_adjustmentsBof.Text;
                data.cutter = textBox_adjustmentsCutter.Text;
                if (radioButton_turnoffCIS.IsChecked == true)
                {
                    data.offs_or_dist = leftOffsetField.Text; 
                    data.MED_mode = 3;
                }
                else if (radioButton_supervisedCIS.IsChecked == true)
                {
                    data.offs_or_dist = linerLabelOffsetField.Text;
                    data.MED_mode = 2;
                }
                else
                    data.MED_mode = 1;
            }
            // A timeout of 0 stands for batch mode off; loading treats any other text as on.
            if (checkBox_BatchMode.IsChecked == true)
            {
                data.batchTimeOut = textBox_batchTimeOut.Text;
            }
            else
            {
                data.batchTimeOut = "0";
            }

            if (radioButton_continuous.IsChecked == true)
                data.materialType = "cont";
            else if (radioButton_labelGap.IsChecked == true)
                data.materialType = "label_gap";
            else if (radioButton_tickMark.IsChecked == true)
                data.materialType = "tickmark";

            // Cut and working mode come from PaperManager.cutMode rather than from the radios. For
            // CutAfterN the count text itself, for example 5, is stored as cutMode, and loading
            // parses it back in its default branch. Preload length is kept only for NoCut and
            // falls back to 0 on bad text.
            switch (MainController.PaperManager.cutMode)
                
            {
                case MainController.PaperManager.CutModes.EndOfJobCut:
                    data.cutMode = "eojCut";
                    data.workingMode = "noRewind";
                    break;
                case MainController.PaperManager.CutModes.NoCut:
                    data.workingMode = "useRewind";
                    data.cutMode = "noCut";
                    try
                    {
                        data.preloadLength = Convert.ToInt32(r2rPreffedMM.Text);
                    }
                    catch (Exception ex)
                    {
                        data.preloadLength = 0;
                    }

                    break;
                case MainController.PaperManager.CutModes.CutAfterN:
                    data.cutMode = cutNumberField.Text;
                    data.workingMode = "noRewind";
                    break;

            }

            // Stitch and SOJ flags are only ever set true here, so unchecked boxes leave the
            // PaperProfileData defaults.
            if (checkbox_stitchMode.IsChecked == true)
            {
                data.stichMode = true;
            }

            if (checkbox_enableSOJcut.IsChecked == true)
            {
                data.sojMode = true;
            }
           
            // The whole profile becomes one XML string in the DataObject column, next to the name
            // and a timestamp in the invariant culture. loadFromDatabase tries that same culture
            // first when reading it back.
            XmlSerializer xmlSerializer = new XmlSerializer(data.GetType());
            StringWriter textWriter = new StringWriter();

            xmlSerializer.Serialize(textWriter, data);

            Dictionary<string, string> row = new Dictionary<string, string>();
            row.Add("Name", data.profile_name);
            row.Add("Date", DateTime.Now.ToString(System.Globalization.CultureInfo.InvariantCulture));
            row.Add("DataObject", textWriter.ToString());

            SQLiteLogHandler.InsertInto("tblPaperProfiles", row);
            textWriter.Close();

            // Refreshes the profile list so the new entry appears.
            loadFromDatabase(sender, e);

        }
        

        /// <summary>
        /// This function is called when the load button is clicked in the Load Profile tab, 
        /// it gets the profile data from the database, deserializes it and applies its values to the controls
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void button_load_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is loaded when no profile is selected, or when the selected entry's text is
            // not a whole number.
            if (profilesList.SelectedIndex == -1)
            {
                return;
            }

            string temp = profilesList.SelectedItems[0].ToString();
            long profileId;
            if (!long.TryParse(temp, out profileId))
            {
                return;
            }

            // The parsed long id is what goes into the ID condition, and only the first row's
            // DataObject is read.
            DataTable returnTable = SQLiteLogHandler.GetAbstractParameter("tblPaperProfiles", "DataObject", "ID=" + profileId);

            string data = returnTable.Rows[0][0].ToString();

            XmlSerializer xmlSerializer = new XmlSerializer(typeof(PaperProfileData));

            // DTD processing is turned off before the stored XML is deserialized.
            XmlTextReader textReader = new XmlTextReader(new StringReader(data));
            textReader.DtdProcessing = DtdProcessing.Prohibit;

            PaperProfileData profileData = (PaperProfileData)xmlSerializer.Deserialize(textReader);
            textReader.Close();

            // Both rewind radios are set so that the pair matches the profile. Preload length is
            // restored only for useRewind, falling back to 0.
            if (profileData.workingMode == "useRewind")
            {
                radioButton_useRewind.IsChecked = true;
                radioButton_noRewind.IsChecked = false;
                try
                {
                    r2rPreffedMM.Text = profileData.preloadLength.ToString();
                }
                catch (Exception ex)
                {
                    r2rPreffedMM.Text = "0";
                }
            }
            else
            {
                radioButton_useRewind.IsChecked = false;
                radioButton_noRewind.IsChecked = true;
            }


            // All media radios are cleared first, so an unknown materialType leaves none selected.
            radioButton_continuous.IsChecked = false;
            radioButton_labelGap.IsChecked = false;
            radioButton_tickMark.IsChecked = false;
            switch (profileData.materialType)
                {
                case "cont":
                    radioButton_continuous.IsChecked = true;
                    break;
                case "label_gap":
                    radioButton_labelGap.IsChecked = true;
                    break;
                case "tickmark":
                    radioButton_tickMark.IsChecked = true;
                    break;
            }
                
                // PGFX profiles restore only the text of the PGFX boxes. Other profiles set the
                // TOF, BOF and cutter values on GUIInterface, write the sensor references to the
                // database, and restore the edge mode. An unknown MED_mode is treated like 1 and
                // logged.
                if (profileData.pgfxMode == true)
                {
                    textbox_AdjustmentsBofPGFX.Text = profileData.bof;
                    textbox_AdjustmentsCutterPGFX.Text = profileData.cutter;
                    textbox_AdjustmentsTofPGFX.Text = profileData.tof;
                    textbox_AdjustmentsLeftOffsetPGFX.Text = profileData.offs_or_dist;

                }
                else
                {
                    GUIInterface.Instance.TOFValue = Convert.ToInt32(profileData.tof);
                    GUIInterface.Instance.BOFValue = Convert.ToInt32(profileData.bof);
                    GUIInterface.Instance.CutterValue = Convert.ToInt32(profileData.cutter);

                    // Store the calibration values to the DB...
                    try
                    {
                        SQLiteLogHandler.SetParameter("labalGapValue", profileData.labelGap);
                        SQLiteLogHandler.SetParameter("blackmarkValue", profileData.blackMark);
                    }
                    catch (Exception ex)
                    {
                        log.Debug("Error when writing sensor calibration data to DB from stored profile, Exception: " + ex.ToString());
                    }

                    switch (profileData.MED_mode)
                    {
                        case 1:
                            radioButton_automaticCIS.IsChecked = true;
                            break;
                        case 2:
                            radioButton_supervisedCIS.IsChecked = true;
                            linerLabelOffsetField.Text = profileData.offs_or_dist;
                            break;
                        case 3:
                            radioButton_turnoffCIS.IsChecked = true;
                            leftOffsetField.Text = profileData.offs_or_dist;
                            break;
                        default:
                            radioButton_automaticCIS.IsChecked = true;
                            log.Error("No MED mode data when loading paper profile!");
                            break;
                }
                }

                // cutMode is noCut, eojCut or, in the default branch, the count stored by
                // okProfileSave. That count also goes to GUIInterface.cutNumber.
                switch (profileData.cutMode)
                {
                    case "noCut":
                        radioButton_noCut.IsChecked = true;
                        PaperManager.setCutMode(PaperManager.CutModes.NoCut, 0);
                        break;
                    case "eojCut":
                        radioButton_endOfJobCut.IsChecked = true;
                        PaperManager.setCutMode(PaperManager.CutModes.EndOfJobCut, 0);
                        break;

                    default:
                        radioButton_cut_N_Pages.IsChecked = true;
                        GUIInterface.Instance.cutNumber = Convert.ToInt32(profileData.cutMode);
                        PaperManager.setCutMode(PaperManager.CutModes.CutAfterN, Convert.ToInt32(profileData.cutMode));
                        break;
                }
                // A profile can switch stitch mode on but never off. SOJ cut and batch mode follow
                // the profile in both directions.
                if (profileData.stichMode == true)
                {
                    checkbox_stitchMode.IsChecked = true;
                }
                checkbox_enableSOJcut.IsChecked = profileData.sojMode;
                // Any timeout other than 0 switches batch mode on and sets the current timeout
                // from the stored text.
                if (profileData.batchTimeOut != "0")
                {
                    checkBox_BatchMode.IsChecked = true;
                    GUIInterface.Instance.currentBatchTimeout = Convert.ToInt32(profileData.batchTimeOut);
                }
                else
                {
                    checkBox_BatchMode.IsChecked = false;
                }
                // Returns to the first tab once the profile has been applied.
                paperHandlingTabControl.SelectedIndex = 0;
        }

        /// <summary>
        /// Goes back to the first tab without applying anything.
        /// </summary>
        private void loadProfileCancelButton_Click(object sender, RoutedEventArgs e)
        {
            paperHandlingTabControl.SelectedIndex = 0;
        }

        /// <summary>
        /// Uses the same selection and id checks as loading. The list entry is removed only after
        /// the database reports the row deleted, and any error is logged rather than thrown.
        /// </summary>
        private void loadProfileDeleteButton_Click(object sender, RoutedEventArgs e)
        {
            if (profilesList.SelectedIndex == -1)
            {
                return;
            }

            string temp = profilesList.SelectedItems[0].ToString();
            long profileId;
            if (!long.TryParse(temp, out profileId))
            {
                return;
            }

            try
            {
                bool success = SQLiteLogHandler.DeleteRow("tblPaperProfiles", "ID=" + profileId);
                if (success)
                {
                    // ItemsSource is the ObservableCollection built in loadFromDatabase, so
                    // removing the entry from it updates the list.
                    ObservableCollection<ListBoxEntry> boundCollection = (ObservableCollection<ListBoxEntry>)profilesList.ItemsSource;
                    boundCollection.Remove((ListBoxEntry)profilesList.SelectedItems[0]);
                }
                else
                {
                    log.Error("Unable to delete PaperProfile from database");
                }

            }
            catch (Exception ex)
            {
                ApplicationLogger.Error("Error in profileDeleteButton callback: ex:" + ex); 
            }
        }
        
        /// <summary>
        /// Load and delete are enabled only while a profile is selected.
        /// </summary>
        private void listboxItemSelected(object sender, SelectionChangedEventArgs e)
        {
            if (profilesList.SelectedIndex == -1)
            {
                button_load.IsEnabled = false;
                button_delete.IsEnabled = false;
            }
            else
            {
                button_load.IsEnabled = true;
                button_delete.IsEnabled = true;
            }
        }

        /// <summary>
        /// This function perform a query against thd database to get the paper profiles, it will be called when the user
        /// open the Load Profile tab and after a profile has been saved
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void loadFromDatabase(object sender, EventArgs e)
        {
            // ItemsSource is cleared first because WPF does not allow Items.Clear while an
            // ItemsSource is set.
            profilesList.ItemsSource = null;
            try
            {
                DataTable returnTable = SQLiteLogHandler.GetAbstractParameter("tblPaperProfiles", "ID,Name,Date", "");

                // A null table shows a database error dialog and leaves the list empty.
                if (returnTable == null)
                {
                    await MetroMessageBox.Show(PaperHandlingWindow.Instance, Properties.LocalStrings.Database_error_please_check_if, "", MessageBoxButton.OK);
                    log.Error("loadFromDatabase error, returned data=null, wrong database version!");
                }
                else
                {
                    profilesList.Items.Clear();

                    ObservableCollection<ListBoxEntry> boundCollection = new ObservableCollection<ListBoxEntry>();

                    for (int i = 0; i < returnTable.Rows.Count; i++)
                    {

                        // Columns are read by position in the order the query names them: ID,
                        // Name, Date.
                        ListBoxEntry entry = new ListBoxEntry();
                        entry.ID = returnTable.Rows[i][0].ToString();
                        entry.Name = returnTable.Rows[i][1].ToString();
                        // Check date format by systemsetting
                        try
                        {
                            // okProfileSave writes dates with the invariant culture, so that
                            // culture is tried first and the current culture is the fallback. An
                            // entry whose date fails both is still added, with its Timestamp left
                            // at the default.
                            entry.Timestamp = DateTime.Parse(returnTable.Rows[i][2].ToString(), System.Globalization.CultureInfo.InvariantCulture);
                        }
                        catch (Exception)
                        {
                            //Lets try the local format,
                            try
                            {
                                entry.Timestamp = DateTime.Parse(returnTable.Rows[i][2].ToString(), System.Globalization.CultureInfo.CurrentCulture);
                            }
                            catch (Exception ex)
                            {
                                ApplicationLogger.Error("Failed to parse date. " + ex.Message);
                            }
                        }

                        boundCollection.Add(entry);
                    }

                    profilesList.ItemsSource = boundCollection;
                }
            }
            catch (Exception ex)
            {
                ApplicationLogger.Error("Error in paperhandlings loadFromDatabase,  ex:" + ex.ToString());
            }
        }
        
        /// <summary>
        /// Sort the columns in the grid.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void sortOnClick(object sender, RoutedEventArgs e)
        {
            // Walks up from the clicked header, first through Parent and then through the visual
            // tree, to the owning ListView. If there is none, nothing is sorted.
            var column = (sender as GridViewColumnHeader);
            var columnTag = column.Tag as string;

            DependencyObject obj = column.Parent;

            while (obj != null)
            {
                if (obj is ListView)
                    break;
                obj = VisualTreeHelper.GetParent(obj);
            }
            if (obj == null)
            {
                log.Debug("Parent was null when trying to sort by column in PaperProfileWindow");
                return;
            }

            var listView = (ListView)obj;

            // Both dictionaries get a null entry on first use, so the lookups below never miss a
            // key.
            if (!sortColumns.ContainsKey(listView))
            {
                sortColumns.Add(listView, null);
            }

            if (!sortAdorners.ContainsKey(listView))
            {
                sortAdorners.Add(listView, null);
            }

            // Removes the previous arrow and sort before adding new ones.
            if (sortColumns[listView] != null)
            {
                AdornerLayer.GetAdornerLayer(sortColumns[listView]).Remove(sortAdorners[listView]);
                listView.Items.SortDescriptions.Clear();
            }

            // The direction flips to descending only when the same column is clicked again while
            // it is ascending. Clicking Name gives ascending, Name again gives descending, and a
            // third click gives ascending again. A different column always starts ascending. On a
            // first click the column comparison fails, so the null adorner is never read.
            var newDir = ListSortDirection.Ascending;
            if (sortColumns[listView] == column && sortAdorners[listView].Direction == newDir)
                newDir = ListSortDirection.Descending;

            sortColumns[listView] = column;
            sortAdorners[listView] = new SortAdorner(sortColumns[listView], newDir, "#ffffff");

            AdornerLayer.GetAdornerLayer(sortColumns[listView]).Add(sortAdorners[listView]);

            // The header's Tag names the item property the list is sorted by.
            listView.Items.SortDescriptions.Add(new SortDescription(columnTag, newDir));
        }

        /// <summary>
        /// Applies the same four-character rule as okProfileSave, shown live while typing.
        /// </summary>
        private void profileNameTextChanged(object sender, TextChangedEventArgs e)
        {
            if (profileNameTextBox.Text.Length <= 3)
            {
                nameTooShortText.Visibility = Visibility.Visible;
            }
            else
            {
                nameTooShortText.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// The cut mode is applied to PaperManager as soon as a cut radio is checked, before any
        /// Save.
        /// </summary>
        private void radioButton_endOfJobCut_Checked_1(object sender, RoutedEventArgs e)
        {
            PaperManager.setCutMode(PaperManager.CutModes.EndOfJobCut, 0);
        }

        /// <summary>
        /// The count comes from GUIInterface.cutNumber and is made positive, so -5 becomes 5.
        /// </summary>
        private void radioButton_cut_N_Pages_Checked_1(object sender, RoutedEventArgs e)
        {
            try
            {
                // Start cycle after N-cut will reset the printed cycles
                PaperManager.setCutMode(PaperManager.CutModes.CutAfterN, Math.Abs(GUIInterface.Instance.cutNumber));

            }
            catch (Exception ex)
            {
                log.Error("Exception in PaperHandlingWindow Ex: ", ex);
            }
        }

        /// <summary>
        /// Leaving the count box applies cut-after-N with the typed count made positive, even when
        /// another cut radio is selected. Text that is not a whole number is logged and the mode
        /// stays as it was.
        /// </summary>
        private void cutNumberField_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                PaperManager.setCutMode(PaperManager.CutModes.CutAfterN, Math.Abs(Convert.ToInt32(cutNumberField.Text)));
                
            }
            catch (Exception ex)
            {
                log.Error("Exception in PaperHandlingWindow Ex: ", ex);
            }
        }

        /// <summary>
        /// Media radios switch the operation mode immediately, independent of Save.
        /// </summary>
        private void radioButton_labelGap_Checked_1(object sender, RoutedEventArgs e)
        {
            PaperManager.setOperationMode(PaperManager.OpMode.Label);
        }

        private void radioButton_continuous_Checked_1(object sender, RoutedEventArgs e)
        {
            PaperManager.setOperationMode(PaperManager.OpMode.Continuous);
        }

        private void radioButton_tickMark_Checked_1(object sender, RoutedEventArgs e)
        {
            PaperManager.setOperationMode(PaperManager.OpMode.Blackmark);
        }

        /// <summary>
        /// Each edge-detection radio sets PaperManager and stores a config code: 1 for Automatic, 2
        /// for Supervised and 0 for Off. Profiles use 3 rather than 0 for Off.
        /// </summary>
        private void radioButton_automaticCIS_Checked_1(object sender, RoutedEventArgs e)
        {
            PaperManager.setMediaEdgeDetection(PaperManager.MediaEdgeDetectionModes.Automatic);
            ConfigFileHandler.CIS_DetectionMode = 1;
        }

        private void radioButton_supervisedCIS_Checked_1(object sender, RoutedEventArgs e)
        {
            try
            {
                PaperManager.setMediaEdgeDetection(PaperManager.MediaEdgeDetectionModes.Supervised);
                ConfigFileHandler.CIS_DetectionMode = 2;
            }
            catch (Exception ex)
            {
                log.Error("Exception in PaperHandlingWindow Ex: ", ex);
            }

        }

        private void radioButton_turnoffCIS_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                ConfigFileHandler.CIS_DetectionMode = 0;
                PaperManager.setMediaEdgeDetection(PaperManager.MediaEdgeDetectionModes.Off);
            }
            catch (Exception ex)
            {
                log.Error("Exception in PaperHandlingWindow Ex: ", ex);
            }

        }

        #region [ PGFX version ]

        private void button_close_Click(object sender, RoutedEventArgs e)
        {
            
            PaperProfileData data = new PaperProfileData();

            if (radioButton_noCut.IsChecked == true)
                data.cutMode = "noCut";
                 
            else if (radioButton_endOfJobCut.IsChecked == true)
                data.cutMode = "eojCut";

            else if (radioButton_cut_N_Pages.IsChecked == true)
                data.cutMode = cutNumberField.Text;                
            

            // Dispose closes the window and clears _instance, so the next Instance read builds a
            // fresh window.
            Dispose();

        }

        #endregion
        
        /// <summary>
        /// This function is called when the user an interaction with the batch mode checkbox, when the configfile value
        /// is changed it will tell the controller to update it's data.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void checkBox_BatchMode_Checked(object sender, RoutedEventArgs e)
        {
            // The flag is written first. The timeout is then taken from the box only if it parses
            // as a whole number: 30 is stored, but 12.5 or empty text is ignored silently and the
            // old timeout stays.
            try
            {
                ConfigFileHandler.batchModePrintingEnabled = true;
                
                try
                {
                    int secondsTest = Convert.ToInt32(textBox_batchTimeOut.Text);
                    if (ConfigFileHandler.batchModePrintingTimeOut != secondsTest)
                    {
                        ConfigFileHandler.batchModePrintingTimeOut = secondsTest;
                    }
                }
                catch (Exception)
                {
                }
                
            }
            catch (Exception ex)
            {
                log.Error("Exception in PaperHandlingWindow Ex: ", ex);
                return;
            }            
            
            return;
        }

        /// <summary>
        /// Unchecking only clears the flag; the timeout value stays in the config.
        /// </summary>
        private void checkBox_BatchMode_Unchecked(object sender, RoutedEventArgs e)
        {
            ConfigFileHandler.batchModePrintingEnabled = false;
            return;
        }

        /// <summary>
        /// Writes the typed timeout only when it is a whole number that differs from the current
        /// one. Other text is logged and ignored, unlike Save, which also accepts decimals.
        /// </summary>
        private void textBox_batchTimeOut_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                int secondsTest = Convert.ToInt32(textBox_batchTimeOut.Text);
                if (ConfigFileHandler.batchModePrintingTimeOut != secondsTest)
                {
                    ConfigFileHandler.batchModePrintingTimeOut = secondsTest;
                }
            }                
            catch (Exception ex)
            {
                log.Error("Exception in PaperHandlingWindow Ex: ", ex);
                return;
            }            
            return;
        }
     
        
        /// <summary>
        /// Lets the window be dragged from any left-button press on it.
        /// </summary>
        private void PaperHandlingWindow_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        /// <summary>
        /// Close errors are swallowed, so _instance is reset even when Close throws, and Instance
        /// can create a new window next time.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Close();
            }
            catch
            {
                // ignored
            }
            _instance = null;
        }
    }
}
