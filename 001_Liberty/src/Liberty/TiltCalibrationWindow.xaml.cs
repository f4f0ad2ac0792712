/*
 * Shows two tilt readings that a BackgroundWorker polls about every 1.2 seconds and hands to the
 * UI thread through Window1.instance.UIThread. Polling starts each time the control becomes
 * visible and stops only on Unloaded, which clears the static flag and requests cancellation.
 * Because querryEngine is static, clearing it stops the loop of every instance, and starting an
 * instance sets it for all of them. Hiding the control without unloading it leaves polling
 * running.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using System.Threading;
using log4net;



namespace Liberty
{
    /// <summary>
    /// Interaction logic for TiltCalibrationWindow.xaml
    /// </summary>
    public partial class TiltCalibrationWindow : UserControl
    {
        private static readonly ILog log = LogManager.GetLogger("Application");
        private BackgroundWorker bgWorker;
        /// <summary>
        /// Loop guard shared by all instances, declared volatile so the worker thread sees a change
        /// made on the UI thread without a lock.
        /// </summary>
        private static volatile bool querryEngine = false;

        public TiltCalibrationWindow()
        {
            InitializeComponent();
            querryEngine = true;
            bgWorker = new BackgroundWorker();
            bgWorker.DoWork += new DoWorkEventHandler(bgWorker_DoWork);
            bgWorker.WorkerSupportsCancellation = true;
        }

        /// <summary>
        /// Checking IsBusy stops a second worker from starting when visibility changes while
        /// polling is still running. The flag is set again first because an earlier Unloaded may
        /// have cleared it.
        /// </summary>
        public void startAccelUpdater() 
        {
            if (!bgWorker.IsBusy)
            {
                querryEngine = true;
                bgWorker.RunWorkerAsync();
            }
        }

        private void bgWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                String LR = null;
                String FB = null;
               

                // The loop ends when either the flag is cleared or cancellation is requested.
                // Unloaded does both, so the loop exits after its current sleep.
                while(querryEngine &&  !bgWorker.CancellationPending)
                {
                    LR = Liberty.CyvoFen.NSControllerOneThread.Instance.getConfigurationControl().GetLeftRightTilt();
                    FB = Liberty.CyvoFen.NSControllerOneThread.Instance.getConfigurationControl().GetFrontBackTilt();
                    // If either reading is null, the labels keep their last values rather than
                    // being cleared.
                    if ((LR != null) && (FB != null))
                    {
                        // Label contents can only be set on the UI thread, so the assignment is
                        // marshalled there and the worker keeps polling.
                        Window1.instance.UIThread(delegate
                        {
                            left_right_value.Content = LR;
                            front_back_value.Content = FB;
                            
                        });
                    }
                    Thread.Sleep(1200);
                }

            }
            catch (System.Exception Ex)
            {
                // Any exception ends the polling loop. It restarts only when the control becomes
                // visible again and the worker is no longer busy.
                log.Error("Error in TiltCalibration Ex:", Ex);
            }
        }

        private void closeButton_Click(object sender, RoutedEventArgs e)
        {
          
            // Selecting the calibration tab moves the view away from this control. Polling
            // continues unless the control is also unloaded.
            MaintenanceWindow.Instance.calibrationTab.IsSelected = true; 
        }

        private void resetButton_Click(object sender, RoutedEventArgs e)
        {
            Liberty.CyvoFen.NSControllerOneThread.Instance.getConfigurationControl().ResetTiltSensor();
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
           
            try
            {
                // The flag is cleared before CancelAsync, so the loop stops even if cancellation
                // is not yet visible to the worker.
                querryEngine = false;
                if (bgWorker != null)
                {
                    bgWorker.CancelAsync();
                }

            }
            catch (System.Exception Ex)
            {
                log.Error("Error why trying to shut down TiltCalibrationWindow, Ex: ", Ex);

            }
            
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // NewValue is boxed, so it is converted to bool. Only a change to visible starts
            // polling, and a change to hidden does nothing.
            if (Convert.ToBoolean(e.NewValue))
            {
                startAccelUpdater();
            }
        }
    }
}
