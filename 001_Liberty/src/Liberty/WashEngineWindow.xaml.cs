/*
 * Walks the operator through a guided engine wash on a background thread while the window shows
 * each step. Each step posts its message and highlights its step label on the UI thread through
 * the Dispatcher, then blocks the worker in showContinue until the shared AutoResetEvent resume is
 * set, either by the continue button or by the clamshell state handlers. Only after that release
 * does the step drive the maintenance control (pump water, pump air, valve, service station). The
 * first four steps then wait on Window1.pumpStoppedEvent. The run ends by showing the finish state
 * and re-enabling maintenance.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Threading;
using Liberty.CyvoFen;
using Liberty.Properties;
using log4net;


namespace Liberty
{
    public partial class WashEngineWindow : MahApps.Metro.Controls.MetroWindow
    {
        static readonly ILog log = LogManager.GetLogger("Application");
        /// <summary>
        /// Starts unsignaled, so the first showContinue blocks. Each Set releases one wait and
        /// resets itself; a Set with nobody waiting stays pending and lets the next WaitOne return
        /// at once.
        /// </summary>
        AutoResetEvent resume = new AutoResetEvent(false);

        public WashEngineWindow()
        {
            InitializeComponent();

            // The progress bar starts idle and the Start button is the only way to launch the wash
            // thread; step 1's label is dimmed until the wash begins.
            HelperUtils.restrictRightButtonClick(this);
            washprogressBar.IsEnabled = false;
            washprogressBar.IsIndeterminate = false;
            startButton.IsEnabled = true;
            washlabelStep1.Background = Brushes.DimGray;
            washlabelStep1.Opacity = 0.6;
        }

        /// <summary>
        /// Leaves the wash early or finishes it: closes the valve and restores maintenance mode
        /// before closing the window, undoing what DisableMaintenance in step 1 changed.
        /// </summary>
        private void button1_Click(object sender, RoutedEventArgs e)
        {
            NSControllerOneThread.Instance.getMaintenanceControl().close_Ids_valve();
            NSControllerOneThread.Instance.getMaintenanceControl().EnableMaintenance();
            Close();
        }

        private void startButton_Click(object sender, RoutedEventArgs e)
        {
            // The wash only starts when the print head check passes; otherwise only an error text
            // is shown and the Start button stays usable for another try.
            if (NSControllerOneThread.Instance.getMaintenanceControl().checkPrintHead())
            {
                washprogressBar.Visibility = Visibility.Visible;
                washprogressBar.IsEnabled = true;
                washprogressBar.IsIndeterminate = true;
                // Create the thread object, passing in the method in a ThreadStart delegate
                Thread startthread = new Thread(() => washEngine());
                // As a background thread it does not keep the process alive if the window or
                // application closes while it is blocked waiting for the operator.
                startthread.Name = "Engine Wash thread";
                startthread.IsBackground = true;
                // Start the thread
                startthread.Start();
                // The Start button is collapsed so a second click cannot start a second wash
                // thread sharing the same resume event.
                startButton.IsEnabled = false;
                startButton.Visibility = Visibility.Collapsed;
                washlabelStep1.Background = Brushes.SteelBlue;
                washlabelStep1.Opacity = 1;
            }
            else
            {
                washmessageBox.Text = LocalStrings.Error_cannot_find_Printhead;
            }
        }

        /// <summary>
        /// Must run on the worker thread. Invoke is synchronous, so the continue button is visible
        /// before the wait begins. Called on the UI thread, WaitOne would block the very thread
        /// that has to handle the button click.
        /// </summary>
        private void showContinue()
        {
            washmessageBox.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                delegate ()
                {
                    washprogressBar.IsEnabled = false;
                    contButton.Visibility = Visibility.Visible;
                    washbutton1.IsEnabled=true;
                    washbutton1.Opacity=0.6;
                }));
            resume.WaitOne();
        }

        private void washEngine()
        {
            log.Debug("Starting engine washing process");
            // Each of the first four steps gives the pump up to 140000 ms (140 s) to report it
            // stopped; after that the sequence moves on whether or not the event fired.
            DisplayStep1(140000);
            log.Debug("After Display Step 1");
            DisplayStep2(140000);
            log.Debug("After Display Step 2");
            DisplayStep3(140000);
            log.Debug("After Display Step 3");
            DisplayStep4(140000);
            log.Debug("After Display Step 4");
            DisplayStep5();
            log.Debug("After Display Step 5");
            DisplayStep6();
            // After step 6 shows its instruction, the operator confirms once more, then a fixed
            // 60000 ms (60 s) pause runs before the finish message appears.
            showContinue();
            Thread.Sleep(60000);
            Done();
            log.Debug("done");
        }

        private void DisplayStep1(int timeout)
        {
            washmessageBox.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                delegate()
                {
                    washbutton1.IsEnabled = false;
                    startButton.IsEnabled = false;
                    washmessageBox.Text = LocalStrings.First_put_the_WASHING_HEADS_INTO;
                    washlabelStep1.Background = Brushes.SteelBlue;
                    washlabelStep1.Opacity = 1;
                }));
            // The pump is not started until the operator confirms the washing heads are in place;
            // maintenance is disabled first so nothing else drives the engine during the wash.
            showContinue();
            NSControllerOneThread.Instance.getMaintenanceControl().DisableMaintenance();
            NSControllerOneThread.Instance.getMaintenanceControl().pumpWater();
            // The WaitOne return value is ignored, so a timeout and a real pump stop both lead to
            // step 2.
            Window1.pumpStoppedEvent.WaitOne(timeout);
        }

        private void DisplayStep2(int timeout)
        {
            washmessageBox.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                delegate()
                {
                    washmessageBox.Text = LocalStrings.Please_REMOVE_the_PIPE_from_the;
                    washlabelStep1.Background = Brushes.DimGray;
                    washlabelStep2.Background = Brushes.SteelBlue;
                    washlabelStep1.Opacity = 0.6;
                    washlabelStep2.Opacity = 1;
                }));
            showContinue();
            // Air pumping is started only after the operator confirms the pipe was removed,
            // pushing the water back out.
            NSControllerOneThread.Instance.getMaintenanceControl().pumpAir();
            Window1.pumpStoppedEvent.WaitOne(timeout);
        }

        private void DisplayStep3(int timeout)
        {
            washmessageBox.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                delegate()
                {
                    washmessageBox.Text = LocalStrings.Please_REINSERT_the_PIPE_into;
                    washlabelStep2.Background = Brushes.DimGray;
                    washlabelStep3.Background = Brushes.SteelBlue;
                    washlabelStep2.Opacity = 0.6;
                    washlabelStep3.Opacity = 1;
                }));
            showContinue();
            NSControllerOneThread.Instance.getMaintenanceControl().pumpWater();
            Window1.pumpStoppedEvent.WaitOne(timeout);
        }

        private void DisplayStep4(int timeout)
        {
            washmessageBox.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                delegate()
                {
                    washmessageBox.Text = LocalStrings.Please_REMOVE_the_PIPE_from_the1;
                    washlabelStep3.Background = Brushes.DimGray;
                    washlabelStep4.Background = Brushes.SteelBlue;
                    washlabelStep3.Opacity = 0.6;
                    washlabelStep4.Opacity = 1;
                }));
            showContinue();
            NSControllerOneThread.Instance.getMaintenanceControl().pumpAir();
            // The valve is closed right after air pumping starts; the step then waits up to the
            // timeout for the pump stop.
            NSControllerOneThread.Instance.getMaintenanceControl().close_Ids_valve();
            Window1.pumpStoppedEvent.WaitOne(timeout);
        }

        private void DisplayStep5()
        {
            washmessageBox.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                delegate()
                {
                    washmessageBox.Text = LocalStrings.Please_open_the_printer_remove_the;
                    washlabelStep4.Background = Brushes.DimGray;
                    washlabelStep5.Background = Brushes.SteelBlue;
                    washlabelStep5.Opacity = 1;
                    washlabelStep3.Opacity = 0.6;
                    washlabelStep4.Opacity = 0.6;
                }));
            // The print head is released before the operator opens the printer; clamshellOpen is
            // subscribed before the wait so a door opening during this prompt is seen.
            NSControllerOneThread.Instance.getMaintenanceControl().relesePHwoDeprime();
            // Opening the clamshell ejects the service station; closing it again continues.
            EventMonitor.Instance.engineStateChangedEvent += new EventMonitor.engineStateChanged(clamshellOpen);
            showContinue();
            // Called once the first wait ends; clamshellOpen may already have ejected the station
            // if the front door was opened.
            NSControllerOneThread.Instance.getMaintenanceControl().ejectServiceStation();
            washmessageBox.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                delegate()
                {
                    washmessageBox.Text = LocalStrings.Please_remove_SERVICE_STATION_CLOSE;
                    washlabelStep4.Background = Brushes.DimGray;
                    washlabelStep5.Background = Brushes.SteelBlue;
                    washlabelStep5.Opacity = 1;
                    washlabelStep3.Opacity = 0.6;
                    washlabelStep4.Opacity = 0.6;
                }));
            // Released either by the continue button or by clamshellClosed when the engine reports
            // online again.
            showContinue();
        }

        /// <summary>
        /// Runs on whatever thread raises the engine event. Unsubscribing with a new delegate works
        /// because delegates compare equal when target and method match, so this instance's handler
        /// is removed and replaced by clamshellClosed.
        /// </summary>
        public void clamshellOpen(string engineState, string mechState)
        {
            // Matching is case-insensitive and by substring, so any state text containing
            // dooropen_front triggers the eject.
            if (engineState.ToLower().Contains("dooropen_front"))
            {
                NSControllerOneThread.Instance.getMaintenanceControl().ejectServiceStation();
                EventMonitor.Instance.engineStateChangedEvent -= new EventMonitor.engineStateChanged(clamshellOpen);
                EventMonitor.Instance.engineStateChangedEvent += new EventMonitor.engineStateChanged(clamshellClosed);
            }
        }
        public void clamshellClosed(string engineState, string mechState)
        {
            if (engineState.ToLower().Contains("online"))
            {
                EventMonitor.Instance.engineStateChangedEvent -= new EventMonitor.engineStateChanged(clamshellClosed);
                // Wakes the worker blocked in step 5's second showContinue, exactly as the
                // continue button would.
                resume.Set();
            }
        }

        /// <summary>
        /// Unlike the other steps this one does not wait; washEngine's own showContinue that
        /// follows supplies the operator confirmation.
        /// </summary>
        private void DisplayStep6()
        {
            washmessageBox.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                delegate()
                {
                    washbutton1.IsEnabled = true;
                    washmessageBox.Text = LocalStrings.Turn_on_the_Bufferbox_pump_than;
                    washlabelStep5.Background = Brushes.DimGray;
                    washlabelStep6.Background = Brushes.SteelBlue;
                    washlabelStep6.Opacity = 1;
                    washlabelStep5.Opacity = 0.6;
                }));
        }

        /// <summary>
        /// The bar switches from indeterminate to a full 100 to show completion; the close button
        /// becomes the Finish button for leaving the window.
        /// </summary>
        private void Done()
        {
            washmessageBox.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                delegate()
                {
                    washmessageBox.Text = LocalStrings.Turn_off_the_Bufferbox_pump_NOW;
                    washprogressBar.IsIndeterminate = false;
                    washprogressBar.Value = 100;
                    washbutton1.Text = LocalStrings.Finish;
                    washbutton1.IsEnabled = true;
                    washbutton1.Opacity = 1;
                }));
            // Runs on the worker thread after the UI update; it returns maintenance to the enabled
            // state that step 1 disabled.
            NSControllerOneThread.Instance.getMaintenanceControl().EnableMaintenance();
        }

        private void contButton_Click(object sender, RoutedEventArgs e)
        {
            // Releases the worker waiting in showContinue; the button is hidden until the next
            // step shows it again.
            resume.Set();
            contButton.Visibility = Visibility.Collapsed;
        }

        #region WINDOW_MOVEMENT_AND_DISABLE_MOUSE_LEFT_CLICK

        /// <summary>
        /// Marking the event handled stops left clicks on the window from routing further.
        /// </summary>
        private void WashEngineWindow_OnMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// DragMove lets this label act as the window's drag handle; it needs the left button held
        /// down, which this event guarantees.
        /// </summary>
        private void Label5_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        #endregion
    }
}
