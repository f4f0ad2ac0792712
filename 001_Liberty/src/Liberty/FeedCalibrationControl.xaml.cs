/*
 * Drives a feed calibration screen: it prints a stored ruler file, takes the measured error the
 * user types, and sends it to the controller as an encoder scaling value. The print buttons start
 * disabled, and each is enabled only if its .prn file exists in the maintenance directory.
 * Printing shows that ruler's entry panel and disables both print buttons. Apply hides both panels
 * and enables both print buttons again.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Liberty.CyvoFen;
using Liberty.Properties;

namespace Liberty
{
    /// <summary>
    /// Interaction logic for FeedCalibrationControl.xaml
    /// </summary>
    public partial class FeedCalibrationControl : UserControl
    {
        /// <summary>
        /// Static, so it is set before the instance fields below that build on it.
        /// </summary>
        private static string maintDir = ConfigFileHandler.WorkingDirectory + "\\" + ConfigFileHandler.MaintenanceDirectory;
        private string scale250prn = maintDir + "\\" + "feed_scale_250.prn";
        private string scale1000prn = maintDir + "\\" + "feed_scale_1000.prn";

        public FeedCalibrationControl()
        {
            InitializeComponent();
            // Both buttons start disabled, so only checkPrnFile can enable one.
            printButtonCommon();
            if (Directory.Exists(maintDir))
            {
                checkPrnFile(scale250prn, PrintRuler250Button, 250);
                checkPrnFile(scale1000prn, PrintRuler1000Button, 1000);
            }
            else
            {
                // With no directory both print buttons stay disabled.
                MessageBox.Text = LocalStrings.Maintenance_direcotry_not_found;
            }
        }

        private void checkPrnFile(string fileName, CompositeButton buttonToEnable, int length)
        {
            if (File.Exists(fileName))
            {
                buttonToEnable.IsEnabled = true;
            }
            else
            {
                // Appends rather than replaces, so with both files missing both notices are shown
                // together.
                MessageBox.Text += String.Format(LocalStrings.No_Prn_scaling_printout, length);
            }
        }

        private void PrintRuler250Button_OnClick(object sender, RoutedEventArgs e)
        {
            printFile(scale250prn);
            MiscPanel250.Visibility = Visibility.Visible;
            // Both print buttons stay disabled until an Apply handler runs ApplyButtonCommon.
            printButtonCommon();
        }

        private void PrintRuler1000Button_OnClick(object sender, RoutedEventArgs e)
        {
            printFile(scale1000prn);
            MiscPanel1000.Visibility = Visibility.Visible;
            printButtonCommon();
        }

        private void printFile(String filename)
        {
            // A missing file sends nothing, but the caller still shows the entry panel.
            if (File.Exists(filename))
            {
                PrintJob job = new PrintJob(filename);
                job.SetStoredLabel(true);
                job.SetCopiesSameJob(1);
                job.SetCopiesSeparateJob(1);
                job.cutThrough = true;
                NetworkPrintServer.Instance.submitJobs(job);
            }
        }

        private void Apply250Button_OnClick(object sender, RoutedEventArgs e)
        {
            double measurement = 0.0;
            try
            {
                measurement = Convert.ToDouble(ValueBox250.Text, CultureInfo.InvariantCulture);
                // The 250 reading is scaled up by 4, so 0.5 becomes 2.0 before the range check.
                measurement *= 4.0;
            }
            catch (Exception)
            {
                // Text that does not parse is reported and nothing is sent, leaving the panel open
                // for another entry.
                MessageBox.Text = Liberty.Properties.LocalStrings.The_feed_scaling;
                return;
            }
            // After the ×4 step, the limit of 10 keeps the encoder scaling within the same range
            // the 1000 ruler allows.
            if (Math.Abs(measurement) > 10.0)
            {
                MessageBox.Text = Liberty.Properties.LocalStrings.The_feed_scaling;
                // Out of range values close the panel, so the user must print again to reach the
                // entry box.
                ApplyButtonCommon();
                return;
            }
            // Maps the value to an integer around 1,000,000, with 1000 units per measurement unit.
            // For example, 2.0 gives 1,002,000 and -6.0 gives 994,000, so accepted values fall
            // between 990,000 and 1,010,000.
            measurement = (measurement * 1000.0) + 1000000.0;
            string response = NSControllerOneThread.Instance.getConfigurationControl().setEncoderScaling(Convert.ToInt32(measurement));
            // The controller is expected to echo the value it was sent. Any other reply is shown
            // after the error text.
            if (response != measurement.ToString())
            {
                MessageBox.Text = Liberty.Properties.LocalStrings.Error_updating_feed_scaling + response;
            }
            ApplyButtonCommon();
        }

        private void Apply1000Button_OnClick(object sender, RoutedEventArgs e)
        {
            double measurement = 0.0;
            try
            {
                // Unlike the 250 path, the typed value is used unscaled.
                measurement = Convert.ToDouble(ValueBox1000.Text, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                MessageBox.Text = Liberty.Properties.LocalStrings.The_feed_scaling;
                return;
            }

            if (Math.Abs(measurement) > 10)
            {
                MessageBox.Text = Liberty.Properties.LocalStrings.The_feed_scaling;
                ApplyButtonCommon();
                return;
            }
            measurement = (measurement * 1000.0) + 1000000.0;
            string response = NSControllerOneThread.Instance.getConfigurationControl().setEncoderScaling(Convert.ToInt32(measurement));
            if (response != measurement.ToString())
            {
                MessageBox.Text = Liberty.Properties.LocalStrings.Error_updating_feed_scaling + response;
            }
            ApplyButtonCommon();
        }

        private void printButtonCommon()
        {
            PrintRuler250Button.IsEnabled = false;
            PrintRuler1000Button.IsEnabled = false;
        }

        private void ApplyButtonCommon()
        {
            // Closes the print, measure and apply cycle by resetting both rulers at once.
            MiscPanel250.Visibility = Visibility.Collapsed;
            MiscPanel1000.Visibility = Visibility.Collapsed;
            PrintRuler250Button.IsEnabled = true;
            PrintRuler1000Button.IsEnabled = true;
        }
    }
}
