/*
 * A WPF settings panel that edits the shared ApplicatorOptions singleton, turns the applicator on
 * or off and saves the options. The constructor fills the controls from ApplicatorOptions and
 * ConfigFileHandler, but only when Window1.isApplicatorPermitted is true. Enabling saves the
 * options first and registers the applicator functions only if that save reports success. Closing
 * asks for confirmation when a timeout warning icon is showing, then starts the save on a
 * background task and switches to the calibration tab. Three one-way converters colour labels and
 * switch between the serial and network settings.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Media;
using System.Globalization;
using log4net;
using Liberty.Properties;
using Liberty.CyvoFen;
using Microsoft.Win32;

namespace Liberty
{
    /// <summary>
    /// Interaction logic for ApplicatorConfigWindow.xaml
    /// </summary>
    public partial class ApplicatorConfigWindow : UserControl
    {
        private static readonly ILog log = LogManager.GetLogger("Application");

        public ApplicatorConfigWindow()
        {
            // Returning here leaves the DataContext unset and the controls in their XAML defaults,
            // so nothing is bound when the applicator is not permitted.
            this.InitializeComponent();

            if (Window1.isApplicatorPermitted == false)
                return;
            
            this.DataContext = ApplicatorOptions.Instance;
            // The two buttons are kept mutually exclusive, so only the action that changes the
            // current state can be clicked.
            if (ApplicatorOptions.isApplicatorEnabled == true)
            {
                EnableApplButton.IsEnabled = false;
                DisableApplButton.IsEnabled = true;
            }
            else
            {
                EnableApplButton.IsEnabled = true;
                DisableApplButton.IsEnabled = false;
            }
            ppEjectLength.Text = ApplicatorOptions.Instance.ppEjectLength.ToString();
            waitforRemSignalChk.IsChecked =  ApplicatorOptions.Instance.waitForSignal;
            applTimeout.Text = ApplicatorOptions.Instance.applyTimeout.ToString();

            numberOfJobsToPrint.Text = ApplicatorOptions.Instance.jobsToPrintPerSignal.ToString();
            comPortComboBox.ItemsSource = ApplicatorOptions.getAvailableComPorts();
            // FindIndex returns -1 when the saved port is not among the available ports, and a
            // SelectedIndex of -1 leaves the combo box with nothing selected.
            comPortComboBox.SelectedIndex = ApplicatorOptions.getAvailableComPorts().FindIndex(x => x == ApplicatorOptions.Instance.comPort);

            baudRateComboBox.ItemsSource = ApplicatorOptions.baudRates;
            // baudRates holds strings, so the numeric baud rate is converted to text before the
            // lookup; an unlisted rate gives -1 and no selection.
            baudRateComboBox.SelectedIndex = Array.IndexOf(ApplicatorOptions.baudRates, ApplicatorOptions.Instance.baudRate.ToString());
            portTextBox.Text = ApplicatorOptions.Instance.networkPort.ToString();
            // These two assignments run after the ones that used the options values, so the eject
            // length and timeout boxes end up showing the ConfigFileHandler values.
            ppEjectLength.Text = ConfigFileHandler.r2rLoadMm.ToString();
            applTimeout.Text = ConfigFileHandler.r2rLoadMsec.ToString();
        }

        /// <summary>
        /// Enables the applicator only if the options save succeeds; the applicator functions are
        /// added to the NSControllerOneThread instance only after that.
        /// </summary>
        private async void enableButton_Click(object sender, RoutedEventArgs e)
        {
            bool failed = false;
            if (Window1.isApplicatorPermitted == true)
            {
                try
                {
                    // The flag is set before the save and is set back to false when
                    // saveApplicatorOptions returns false.
                    ApplicatorOptions.Instance.setApplicatorEnabled = true;
                    if (await saveApplicatorOptions())
                    {
                        EnableApplButton.IsEnabled = false;
                        DisableApplButton.IsEnabled = true;
                        ApplicatorController applCtrlObj = ApplicatorController.Instance;
                        ApplicatorController.addApplicatorFunctions(NSControllerOneThread.Instance);
                    }
                    else
                    {
                        ApplicatorOptions.Instance.setApplicatorEnabled = false;
                    }
                }
                catch (Exception ex)
                {
                    log.Error("Error while trying to add applicator functions", ex);
                    failed = true;
                }

                // The error dialog is awaited after the try/catch, so it appears only once the
                // exception has been logged.
                if (failed)
                {
                    await MetroMessageBox.Show(MaintenanceWindow.Instance, LocalStrings.Unable_to_enable_applicator, "", MessageBoxButton.OK);
                }
            }
            else
            {
                await MetroMessageBox.Show(MaintenanceWindow.Instance, LocalStrings.Sorry_but_this_version_of_Liberty_is, "", MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Disabling does not save to the database here; the options are persisted when the panel
        /// is closed through closeButton_Click.
        /// </summary>
        private void DisableApplButton_Click(object sender, RoutedEventArgs e)
        {
            ApplicatorOptions.Instance.setApplicatorEnabled = false;
            EnableApplButton.IsEnabled = true;
            DisableApplButton.IsEnabled = false;
            ApplicatorController.Instance.DisposeApplicatorController();
        }

        /// <summary>
        /// If the user declines the warning dialog, nothing is saved and the tab does not change.
        /// </summary>
        private async void closeButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (await saveApplicatorOptionsDialog())
                {
                    // The returned Task is not awaited, so the tab switch happens straight away.
                    // Failures inside the save are caught and logged by saveApplicatorOptions
                    // itself, not by the catch below.
                    Task.Factory.StartNew(() => { saveApplicatorOptions(); });
                    MaintenanceWindow.Instance.calibrationTab.IsSelected = true;
                }
            }
            catch (Exception)
            {
                ApplicationLogger.Error("Error when trying to save the applicator options");
            }
        }

        /// <summary>
        /// Returns true with no prompt when neither warning icon is visible. Otherwise it lets the
        /// user choose whether to save despite the errors.
        /// </summary>
        private async Task<bool> saveApplicatorOptionsDialog()
        {
            string message = "";
            if (standbyWarning.Visibility == Visibility.Visible || appTimeoutWarning.Visibility == Visibility.Visible)
            {
                // && binds tighter than ||, so the extra text is added when either non-empty
                // timeout is above 90. For example, a standby value of 95 adds it, but 60 does
                // not.
                if (!String.IsNullOrEmpty(standbyTimeout.Text) && Convert.ToInt32(standbyTimeout.Text) > 90 || !String.IsNullOrEmpty(applTimeout.Text) && Convert.ToInt32(applTimeout.Text) > 90)
                {
                    message = LocalStrings.Current_timeout_setting_can;
                }
                MessageBoxResult result = await MetroMessageBox.Show(MaintenanceWindow.Instance, LocalStrings.There_are_errors_in_the_configuration + message, LocalStrings.Warning, MessageBoxButton.YesNo);
                if (result == MessageBoxResult.Yes)
                {
                    // Accepting a timeout above 90 is logged as invalidating the printhead
                    // warranty. The note records the standby timeout text, even when the
                    // applicator timeout caused the prompt.
                    if (message != "")
                    {
                        SQLiteLogHandler.InvalidatePrintheadWarranty(true, "R2R timeout set to: " + standbyTimeout.Text);
                    }
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Reloads the print mode before checking it, so the stored-job check uses the current mode
        /// rather than a cached one.
        /// </summary>
        private async Task<bool> saveApplicatorOptions()
        {
            try
            {
                ApplicatorOptions.Instance.getPrintModeFromProxy();

                if (ApplicatorOptions.Instance.printMode == ApplicatorOptions.PrintMode.STOREDJOB)
                {
                    // The ':' check accepts a full path with a drive letter such as
                    // C:\labels\a.prn and rejects a bare a.prn. After the message is shown, the
                    // options are still saved and true is returned.
                    if (string.IsNullOrEmpty(ApplicatorOptions.Instance.jobName) || !ApplicatorOptions.Instance.jobName.Contains(':'))
                    {
                        await MetroMessageBox.Show(MaintenanceWindow.Instance, LocalStrings.Stored_Job_filepath_is_incorrect, "", MessageBoxButton.OK);
                    }
                    else if (ApplicatorOptions.isApplicatorEnabled)
                    {
                        // In stored-job mode with the applicator enabled, the chosen file is
                        // submitted as a stored label, with the job count taken from
                        // jobsToPrintPerSignal.
                        PrintJob job = new PrintJob(ApplicatorOptions.Instance.jobName, ApplicatorOptions.Instance.jobsToPrintPerSignal);
                        job.SetStoredLabel(true);
                        NetworkPrintServer.Instance.submitJobs(job);
                    }
                }

                ApplicatorOptions.Instance.saveOptionsToDB();
                return true;

            }
            catch (Exception ex)
            {
                // Any exception makes the method return false, which makes enableButton_Click
                // reset the enabled flag.
                log.Debug("Error while saving applicator option from GUI", ex);
                return false;
            }
        }

        private void browseButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDlg = new OpenFileDialog();
            openFileDlg.Filter = "Prn Files (.prn)|*.prn";
            
            // Falls back to C:\ when the configured label directory does not exist, so the dialog
            // still opens in a valid folder.
            if (System.IO.Directory.Exists(ConfigFileHandler.LabelDirectory))
            {
                openFileDlg.InitialDirectory = ConfigFileHandler.LabelDirectory;
            }
            else
            {
                openFileDlg.InitialDirectory = "C:\\";
            }

            if (openFileDlg.ShowDialog().Value)
            {
                jobName.Text = openFileDlg.FileName;
            }
        }

        /// <summary>
        /// Checks the standby timeout on every edit and shows or hides the warning icon, whose
        /// tooltip gives the reason. Empty text returns without changing the icon.
        /// </summary>
        private void standbyTimeout_TextChanged(object sender, TextChangedEventArgs e)
        {
            string text = standbyTimeout.Text;
            // text is reused to hold the warning message; an empty string means no warning.
            int timeout = 0;
            if (!string.IsNullOrEmpty(text))
            {
                try
                {
                    timeout = Convert.ToInt32(text);
                    text = "";
                    if (timeout <= 0)
                    {
                        // Throwing sends zero and negative values down the same path as
                        // non-numeric or overflowing input: the box is cleared and the "invalid"
                        // message is shown.
                        throw new Exception();
                    }
                    else if (timeout > 90)
                    {
                        text = LocalStrings.Timeout_should_be_less_than_seconds;
                    }
                    if (timeout > 900)
                    {
                        // Clamping raises TextChanged again with 900, which is still above 90, so
                        // the warning stays visible. For example, typing 1000 ends as 900 with the
                        // warning shown.
                        standbyTimeout.Text = "900";
                    }
                }
                catch (Exception)
                {
                    // Clearing raises TextChanged again with empty text, which returns early, so
                    // the invalid-value warning set here stays visible.
                    standbyTimeout.Text = "";
                    text = LocalStrings.Invalid_Timeout_value_please_enter;
                }

                if (text != "")
                {
                    standbyWarning.Visibility = Visibility.Visible;
                    standbyWarning.ToolTip = text;
                }
                else
                {
                    standbyWarning.Visibility = Visibility.Hidden;
                }
            }
        }

        private void applTimeout_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        /// <summary>
        /// Unchecking the parent option clears all four dependent options, so no sub-option stays
        /// selected while it is off.
        /// </summary>
        private void storeAndPrintcont_Unchecked(object sender, RoutedEventArgs e)
        {
            this.original.IsChecked = false;
            this.queueOnly.IsChecked = false;
            this.repeatLast.IsChecked = false;
            this.AutoStartCheckBox.IsChecked = false;
        }

        private void storeAndPrintcont_Checked(object sender, RoutedEventArgs e)
        {
            // Checking the parent option selects "original" by default.
            this.original.IsChecked = true;
        }
    }

    /// <summary>
    /// Maps a boolean to a fill: true gives an orange brush and false a beige one, with a new brush
    /// each call.
    /// </summary>
    public class LabelColourConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Unboxing through bool? and then casting to bool throws on a null value, and also on
            // any value that is not a bool.
            bool param1 = (bool)((bool?)value);
            if (param1)
                return new SolidColorBrush(Colors.Orange);
            else
                return new SolidColorBrush(Colors.Beige);
        }


        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // This is a one way converter so I'm just returning null in this function
            // ConvertBack() needs to be implemented when a binding need to be two way.
            return null;
        }
    }

    /// <summary>
    /// Visible only when the value is the integer 1. A null or non-int value fails the "as int?"
    /// check, becomes null and gives Collapsed.
    /// </summary>
    public class SerialSettingsVisibiltyConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            int? param1 = value as int?;
            if (param1 == 1)
                return Visibility.Visible;
            else
                return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // This is a one way converter so I'm just returning null in this function
            // ConvertBack() needs to be implemented when a binding need to be two way.
            return null;
        }
    }

    /// <summary>
    /// Visible only when the value is 0, the opposite of the serial converter for 0 and 1. Any
    /// other integer collapses both panels.
    /// </summary>
    public class NetworkSettingsVisibiltyConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            int? param1 = value as int?;
            if (param1 == 0)
                return Visibility.Visible;
            else
                return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // This is a one way converter so I'm just returning null in this function
            // ConvertBack() needs to be implemented when a binding need to be two way.
            return null;
        }
    }
}
