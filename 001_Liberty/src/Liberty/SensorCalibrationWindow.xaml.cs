/*
 * Edits printer sensor calibration. An entry-sensor threshold slider writes straight to the paper
 * manager and refreshes the live readings on every move. Label-gap and black-mark sliders are
 * loaded from stored parameters in the constructor and, on unload, are sent to maintenance control
 * and saved back. Those two sliders show inverted values, slider = base − stored, and the unload
 * handler reverses the same inversion.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Liberty.CyvoFen;
using log4net;

namespace Liberty
{
    public partial class SensorCalibrationWindow : UserControl
    {
        public int labelGapValue { get; set; }
        public int blackmarkValue { get; set; }
        private static readonly ILog log = LogManager.GetLogger("Application");


        public SensorCalibrationWindow()
        {
            InitializeComponent();
            // These defaults stay in effect if the stored parameters below fail to convert; with
            // both defaults, both sliders start at 0.
            labelGapValue = 7;
            blackmarkValue = 50;
            try
            {
                entrySensorSlider.Value = Convert.ToDouble(MainController.PaperManager.Entry_sensor_thr);
                isPaperPresentLabel.Content = NSControllerOneThread.Instance.getPaperPath().IsPaperPresent().ToString();
                currSensorValueLabel.Content = NSControllerOneThread.Instance.getPaperPath().EntrySensorRawValue().ToString();
            }
            catch (Exception ex)
            {
                ApplicationLogger.Error("Error when querrying the entry sensor threshold , ex: " + ex);
            }
            // Subscribed only after the initial slider value is set, so loading the current
            // threshold does not write it back or query the sensor a second time.
            entrySensorSlider.ValueChanged += EntrySensorSlider_OnValueChanged;

            try
            {
                // Both keys match the ones the unload handler writes. Only FormatException is
                // caught. If the first conversion succeeds and the second fails, the label gap
                // takes the stored value while the black mark keeps its default.
                labelGapValue = Convert.ToInt32(SQLiteLogHandler.GetParameter("labalGapValue"));
                blackmarkValue = Convert.ToInt32(SQLiteLogHandler.GetParameter("blackmarkValue"));
            }
            catch (FormatException e)
            {
                log.Warn("Conversion of sensor sensitivity data is failed, likely the engine is offline, Exception: " + e);
            }
            // Example: a stored label gap of 3 gives slider 4, and unload computes 7 − 4 = 3
            // again.
            labelgapSlider.Value = 7 - labelGapValue;
            blackmarkSlider.Value = 50 - blackmarkValue;
        }

        void SensorCalibrationWindow_OnUnloaded(object sender, RoutedEventArgs e)
        {
            labelGapValue = 7 - Convert.ToInt32(labelgapSlider.Value);
            blackmarkValue = 50 - Convert.ToInt32(blackmarkSlider.Value);

            NSControllerOneThread.Instance.getMaintenanceControl().labelgapRefsignal(labelGapValue);
            NSControllerOneThread.Instance.getMaintenanceControl().blackmarkRefsignal(blackmarkValue);

            SQLiteLogHandler.SetParameter("labalGapValue", labelGapValue);
            SQLiteLogHandler.SetParameter("blackmarkValue", blackmarkValue);
        }

        private void EntrySensorSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            try
            {
                // Convert.ToInt32 rounds half to even, so 12.5 becomes 12. The labels are re-read
                // afterwards so they reflect the new threshold.
                MainController.PaperManager.Entry_sensor_thr = Convert.ToInt32((sender as Slider).Value);
                isPaperPresentLabel.Content = NSControllerOneThread.Instance.getPaperPath().IsPaperPresent().ToString();
                currSensorValueLabel.Content = NSControllerOneThread.Instance.getPaperPath().EntrySensorRawValue().ToString();
            }
            catch (Exception ex)
            {
                ApplicationLogger.Error("Error when trying to change entry sensor threshold, ex: " + ex);
            }
            
        }
    }
}
