/*
 * Provides the printer maintenance dialog as a singleton window, with buttons for printhead
 * cleaning, priming and depriming, service station moves, fixes for print defects, engine restart,
 * keep-wet-spitting switching and debug info collection. Most button handlers first ask for a
 * password or a confirmation through MetroPasswordBox or MetroMessageBox, then call the
 * maintenance control from NSControllerOneThread.Instance. Some longer runs go through
 * maintenanceStartingNew, which hides the window, disables the menu buttons, shows a waiting
 * panel, arms a one-shot timer and subscribes MaintenanceFinished to engine state changes.
 * MaintenanceFinished or the timer callback then restores the panel and menus, using the static
 * keepOut flag to act once per run. Dispose closes the window and clears the static instance, so
 * the next access to Instance builds a fresh window.
 */
using log4net;
using MahApps.Metro.Controls;
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Liberty.CyvoFen;
using System.IO;
using System.Reflection;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Sockets;
using System.Xml.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using System.Windows.Threading;

namespace Liberty
{
    /// <summary>
    /// Interaction logic for MaintenanceWindow.xaml
    /// </summary>
    public partial class MaintenanceWindow : MetroWindow, IDisposable
    {
        /// <summary>
        /// Backing field for the singleton. The Instance getter sets it and Dispose clears it, so
        /// checkInstance can report whether a window exists without creating one.
        /// </summary>
        private static MaintenanceWindow _instance = null;

        public string ServiceStationPosition;
        private static readonly ILog log = log4net.LogManager.GetLogger("Application");
        /// <summary>
        /// Runs SsCheckWorkerOnDoWork once per window instance, so the service station hardware
        /// query stays off the UI thread. Dispose requests cancellation if the worker is still
        /// busy.
        /// </summary>
        private BackgroundWorker ssCheckWorker;

        /// <summary>
        /// The single-argument Timer constructor leaves the timer unstarted, with infinite due time
        /// and period. maintenanceStartingNew arms it as a one-shot. The callback must be static
        /// because a field initializer cannot refer to instance members.
        /// </summary>
        private Timer maintenanceTimer = new Timer(new TimerCallback(maintTimeout));

        /// <summary>
        /// Shared by every instance, because it is static. maintenanceStartingNew sets it to false
        /// when a run begins, and MaintenanceFinished sets it to true after handling the first
        /// finishing state. volatile makes a write on one thread visible to reads on another.
        /// </summary>
        private static volatile bool keepOut = false;
        /// <summary>
        /// Unlike Instance, this never creates a window. It only reports whether one currently
        /// exists.
        /// </summary>
        public static bool checkInstance()
        {
            if (_instance == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Lazily creates the window on first access, and again after Dispose has cleared
        /// _instance. Many handlers pass this property as the owner of their message boxes.
        /// </summary>
        public static MaintenanceWindow Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new MaintenanceWindow();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MaintenanceWindow"/> class.
        /// </summary>
        private MaintenanceWindow()
        {
            // The constructor wires the bindings, starts the service station check, and sets the
            // initial state of the applicator and KWS buttons.
            InitializeComponent();
            HelperUtils.restrictRightButtonClick(this);
            // XAML bindings in the window resolve against the shared GUIInterface object rather
            // than the window itself.
            this.DataContext = GUIInterface.Instance;
            //ssCheckWorker
            if (ssCheckWorker != null && ssCheckWorker.IsBusy)
                ssCheckWorker.CancelAsync();
            // The worker is created per instance with cancellation enabled, and it starts at once.
            // Its result reaches the UI only through the marshalled lambda in
            // SsCheckWorkerOnDoWork.
            ssCheckWorker = new BackgroundWorker();
            ssCheckWorker.WorkerSupportsCancellation = true;
            ssCheckWorker.DoWork += SsCheckWorkerOnDoWork;
            ssCheckWorker.RunWorkerAsync();
            // Check maintenance applicator
            if(Window1.isApplicatorPermitted)
            {
                // Hidden rather than Collapsed keeps the button's layout slot, so the other
                // buttons do not shift when the applicator is not permitted.
                this.applicatorCalibrationButton.Visibility = Visibility.Visible;
            }
            else
            {
                this.applicatorCalibrationButton.Visibility = Visibility.Hidden;
            }

            // The KWS button is made clickable and fully opaque only when a warranty-voiding
            // password is configured. Otherwise it keeps whatever state the XAML gives it.
            if (!string.IsNullOrEmpty(ConfigFileHandler.warrantyVoidingFeatures))
            {
                this.Kws_button.IsHitTestVisible = true;
                this.Kws_button.Opacity = 1.0;

                // The stored KWS_enabled parameter drives the button label. When it is empty, it
                // is initialised to 1 (enabled) and the XAML label stays. When it contains "0",
                // the button offers Enable_KWS. For example, a stored "0" gives the Enable label,
                // and a stored "1" keeps the default label.
                string value = SQLiteLogHandler.GetParameter("KWS_enabled");
                if (string.IsNullOrEmpty(value)) SQLiteLogHandler.SetParameter("KWS_enabled", 1);
                else if (value.Contains("0"))
                {
                    this.Kws_button.Text = Liberty.Properties.LocalStrings.Enable_KWS;
                }
            }

            log.Debug("maintenancewindow thread started");
        }

        private void SsCheckWorkerOnDoWork(object sender, DoWorkEventArgs doWorkEventArgs)
        {
            try
            {
                // The hardware query runs on the worker thread. Only the visibility changes are
                // pushed to the UI thread through Window1.instance.UIThread, because WPF controls
                // may be touched only from their own thread.
                bool isServiceStationPresent = NSControllerOneThread.Instance.getMaintenanceControl().isSSpresent();
                Window1.instance.UIThread((Action)(() =>
                {
                    // Exactly one of the eject and home buttons is shown: eject when a service
                    // station is present, home when it is not.
                    if (isServiceStationPresent == true)
                    {
                        ejectServiceStationButton.Visibility = Visibility.Visible;
                        homeServiceStationButton.Visibility = Visibility.Hidden;
                    }
                    else
                    {
                        ejectServiceStationButton.Visibility = Visibility.Hidden;
                        homeServiceStationButton.Visibility = Visibility.Visible;

                    }

                }
                           )
                );
            }
            catch (Exception ex)
            {
                // A failed query is only logged, and both buttons keep their XAML visibility.
                log.Debug("Error in ssCheckWorker ex: " + ex.ToString());
            }
        }

        /// <summary>
        /// Handles the Click event of the closeButton control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void closeButton_Click(object sender, RoutedEventArgs e)
        {
            // Closing goes through Dispose, so the singleton is cleared and the next opening
            // builds a new window and reruns the service station check.
            Dispose();
        }

        private async void replacePrintheadButton_Click(object sender, RoutedEventArgs e)
        {
            // The password prompt appears only if the maintenance password or the
            // replace-printhead password is configured. The box is given the replace-printhead,
            // supervisor and maintenance passwords. When both gating passwords are null, the
            // prompt is skipped.
            if ((ConfigFileHandler.PWD_maintenanceFeatures != null) || (ConfigFileHandler.PWD_replacePH != null))
            {
                bool passwordCorrect = await MetroPasswordBox.Show(this, Liberty.Properties.LocalStrings.Please_enter_password, Liberty.Properties.LocalStrings.Password, ConfigFileHandler.PWD_replacePH, ConfigFileHandler.PWD_supervisor, ConfigFileHandler.PWD_maintenanceFeatures);
                if (passwordCorrect == false)
                {
                    return;
                }
            }
            ChangePrintHeadWindows changePrintHeadWindow = new ChangePrintHeadWindows();
            // Hide, not Dispose, keeps this singleton alive behind the modal change-printhead
            // window. ShowDialog blocks until that window closes.
            this.Hide();
            changePrintHeadWindow.ShowDialog();
        }



        private async void cleanPrinthead1Button_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult msgbox = await MetroMessageBox.Show(this, Liberty.Properties.LocalStrings.Cleaning_will_take_approximately + Liberty.Properties.LocalStrings.Are_you_sure_you_want_to, "", MessageBoxButton.YesNo);
            if (msgbox == MessageBoxResult.Yes)
            {
                // The three cleaning handlers differ only in their confirmation text and in the
                // level passed here, which is 1, 2 or 3.
                cleanPrintHeadLevel(1);
            }
        }

        private async void cleanPrinthead2Button_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult msgbox = await MetroMessageBox.Show(MaintenanceWindow.Instance, Liberty.Properties.LocalStrings.Cleaning_will_take_approximately1 + Liberty.Properties.LocalStrings.Are_you_sure_you_want_to, "", MessageBoxButton.YesNo);
            if (msgbox == MessageBoxResult.Yes)
            {
                cleanPrintHeadLevel(2);
            }
        }

        private async void cleanPrinthead3Button_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult msgbox = await MetroMessageBox.Show(MaintenanceWindow.Instance, Liberty.Properties.LocalStrings.Cleaning_will_take_approximately2 + Liberty.Properties.LocalStrings.Are_you_sure_you_want_to, "", MessageBoxButton.YesNo);
            if (msgbox == MessageBoxResult.Yes)
            {
                cleanPrintHeadLevel(3);
            }
        }

        /// <summary>
        /// Sends the UserRecovery command on the calling (UI) thread, then starts the waiting
        /// sequence with a 360-second timeout, which arms the timer for 360000 ms. The streaks fix
        /// also calls UserRecovery(2), but on a pool thread and without this waiting panel.
        /// </summary>
        private void cleanPrintHeadLevel(int level)
        {
            log.Debug("Calling print head cleaning...");
            NSControllerOneThread.Instance.getMaintenanceControl().UserRecovery(level);
            maintenanceStartingNew(360);
        }

        private async void tiltCalibrationButton_Click(object sender, RoutedEventArgs e)
        {
            // Only the maintenance password gates the tilt calibration. If it is null, the tab
            // opens directly.
            if (ConfigFileHandler.PWD_maintenanceFeatures != null)
            {
                bool passwordCorrect = await MetroPasswordBox.Show(this, Liberty.Properties.LocalStrings.Please_enter_password, Liberty.Properties.LocalStrings.Password, ConfigFileHandler.PWD_maintenanceFeatures);
                if (passwordCorrect == false)
                {
                    return;
                }
            }
            zeroTiltTab.IsSelected = true;
        }

        private async void deprimePrintheadButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult msgbox = await MetroMessageBox.Show(MaintenanceWindow.Instance, Liberty.Properties.LocalStrings.Are_you_sure_you_want_to, "", MessageBoxButton.YesNo);
            if (msgbox == MessageBoxResult.Yes)
            {
                // The deprime command is sent first, and then the waiting sequence starts with the
                // same 360-second limit as cleaning.
                NSControllerOneThread.Instance.getMaintenanceControl().DeprimePrinthead();
                maintenanceStartingNew(360);
            }
        }

        private async void ejectServiceStationButton_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same gating rule as printhead replacement, but with the eject-specific
            // password in place of the replace-printhead one.
            if ((ConfigFileHandler.PWD_maintenanceFeatures != null) || (ConfigFileHandler.PWD_ejectSS != null))
            {
                bool passwordCorrect = await MetroPasswordBox.Show(this, Liberty.Properties.LocalStrings.Please_enter_password, Liberty.Properties.LocalStrings.Password, ConfigFileHandler.PWD_ejectSS, ConfigFileHandler.PWD_supervisor, ConfigFileHandler.PWD_maintenanceFeatures);
                if (passwordCorrect == false)
                {
                    return;
                }
            }
            // A value of 0 means the clamshell sensor is in use, so the code can check or wait for
            // the clamshell state. Any other value takes the path that relies on the return value
            // of ejectServiceStation.
            if (NSControllerOneThread.Instance.getConfigurationControl().getDisableClamshellSensor() == 0) // sensor works
            {
                MessageBoxResult msgbox = await MetroMessageBox.Show(MaintenanceWindow.Instance, Liberty.Properties.LocalStrings.Confirm_ss_eject, "", MessageBoxButton.YesNo);

                if (msgbox == MessageBoxResult.No)
                    return;

                // If the clamshell is already open, the station is ejected at once and the eject
                // and home buttons swap.
                if (NSControllerOneThread.Instance.getMaintenanceControl().isClamshellOpen())
                {
                    NSControllerOneThread.Instance.getMaintenanceControl().ejectServiceStation();
                    ejectServiceStationButton.Visibility = Visibility.Hidden;
                    homeServiceStationButton.Visibility = Visibility.Visible;
                }
                else
                {
                    // Removing the handler before adding it keeps at most one subscription, even
                    // if the button is pressed repeatedly. Delegates built from the same method
                    // and target compare equal, so -= removes any earlier one.
                    MainController.EngineStatus.engineStateChangedEvent -= new MainController.EngineStatus.engineStateChanged(EngineStatusOnEngineStateChangedEvent);
                    MainController.EngineStatus.engineStateChangedEvent += new MainController.EngineStatus.engineStateChanged(EngineStatusOnEngineStateChangedEvent);
                    // This is only an instruction to the user. The ejection itself happens in
                    // EngineStatusOnEngineStateChangedEvent once the engine reports
                    // Clamshell_Open.
                    await MetroMessageBox.Show(MaintenanceWindow.Instance, Liberty.Properties.LocalStrings.Open_the_clamshell_and_the, "", MessageBoxButton.OK);
                }
            }
            else // sensor disabled
            {
                MessageBoxResult msgbox = await MetroMessageBox.Show(MaintenanceWindow.Instance, Liberty.Properties.LocalStrings.The_printer_cover_and_the_print, "", MessageBoxButton.YesNo);

                if (msgbox == MessageBoxResult.No)
                    return;

                // With the sensor disabled, the return value of ejectServiceStation decides the
                // outcome. On false, the buttons stay as they are and the user is told to open the
                // clamshell.
                bool retVal = NSControllerOneThread.Instance.getMaintenanceControl().ejectServiceStation();
                if (retVal)
                {
                    ejectServiceStationButton.Visibility = Visibility.Hidden;
                    homeServiceStationButton.Visibility = Visibility.Visible;
                }
                else
                {
                    await MetroMessageBox.Show(Window1.instance, Liberty.Properties.LocalStrings.Please_open_the_clamshell_first, "", MessageBoxButton.OK);
                }
            }
        }

        private void EngineStatusOnEngineStateChangedEvent(MainController.EngineStatus.EngineStateID engineState)
        {
            // Every state other than Clamshell_Open is ignored, and the handler stays subscribed
            // until that state arrives.
            if (engineState == MainController.EngineStatus.EngineStateID.Clamshell_Open)
            {
                NSControllerOneThread.Instance.getMaintenanceControl().ejectServiceStation();
                // Unsubscribes itself so the ejection runs only once per press of the eject
                // button.
                MainController.EngineStatus.engineStateChangedEvent -= new MainController.EngineStatus.engineStateChanged(EngineStatusOnEngineStateChangedEvent);
                // Dispatcher.Invoke runs the visibility change on the button's thread, whatever
                // thread raises the engine event.
                ejectServiceStationButton.Dispatcher.Invoke(new Action(() =>
                {
                    ejectServiceStationButton.Visibility = Visibility.Hidden;
                    homeServiceStationButton.Visibility = Visibility.Visible;
                }
                ));
            }
        }

        private void homeServiceStationButton_Click(object sender, RoutedEventArgs e)
        {
            // Homing runs without any confirmation. The buttons swap back so eject is offered next
            // time, and the window hides.
            NSControllerOneThread.Instance.getMaintenanceControl().HomeServiceStation();
            homeServiceStationButton.Visibility = Visibility.Hidden;
            ejectServiceStationButton.Visibility = Visibility.Visible;
            this.Hide();
        }


        private void clearErrorButton_Click(object sender, RoutedEventArgs e)
        {
            // Clears the mechanical error through the print engine controller rather than the
            // maintenance control, and does not change the window.
            NSControllerOneThread.Instance.GetPrintEngineController().ClearMechError();
        }

        private void networkSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            this.NetworkInterfaceTab.IsSelected = true;
        }

        private async void pph1Button_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult msgbox = await MetroMessageBox.Show(MaintenanceWindow.Instance, Liberty.Properties.LocalStrings.Are_you_sure_you_want_to_prime, "", MessageBoxButton.YesNo);
            if (msgbox == MessageBoxResult.Yes)
            {
                // Level 1 priming needs only a confirmation, and the window hides afterwards.
                NSControllerOneThread.Instance.getMaintenanceControl().PrimePrintheadToLevel(1);
                this.Hide();
            }
        }

        private async void pph2Button_Click(object sender, RoutedEventArgs e)
        {
            // Level 2 priming alone requires the maintenance password when one is configured. The
            // window stays visible after the command.
            if (ConfigFileHandler.PWD_maintenanceFeatures != null)
            {
                bool passwordCorrect = await MetroPasswordBox.Show(this, Liberty.Properties.LocalStrings.Please_enter_password, Liberty.Properties.LocalStrings.Password, ConfigFileHandler.PWD_maintenanceFeatures);
                if (passwordCorrect == false)
                {
                    return;
                }
            }
            MessageBoxResult msgbox = await MetroMessageBox.Show(MaintenanceWindow.Instance, Liberty.Properties.LocalStrings.Are_you_sure_you_want_to_prime, "", MessageBoxButton.YesNo);
            if (msgbox == MessageBoxResult.Yes)
            {
                NSControllerOneThread.Instance.getMaintenanceControl().PrimePrintheadToLevel(2);
                ApplicationLogger.Info("------Maintenance: Clear Color mixing Started------");
            }
        }

        private async void pph3Button_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult msgbox = await MetroMessageBox.Show(MaintenanceWindow.Instance, Liberty.Properties.LocalStrings.Are_you_sure_you_want_to_prime2, "", MessageBoxButton.YesNo);
            if (msgbox == MessageBoxResult.Yes)
            {
                // Level 3 uses its own confirmation text and hides the window like level 1.
                NSControllerOneThread.Instance.getMaintenanceControl().PrimePrintheadToLevel(3);
                this.Hide();
            }
        }

        private void backButton_Click(object sender, RoutedEventArgs e)
        {
            // Both backButton and BackButton4 return to the main tab.
            this.mainTab.IsSelected = true;
        }

        private void calibrationSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            this.calibrationTab.IsSelected = true;
        }

        private void throubleshootingButton_Click(object sender, RoutedEventArgs e)
        {
            this.trsTab.IsSelected = true;
        }

        private async void clearColorMixingButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult msgbox = await MetroMessageBox.Show(MaintenanceWindow.Instance, Liberty.Properties.LocalStrings.Are_you_sure_to_want_to_run, "", MessageBoxButton.YesNo);
            if (msgbox == MessageBoxResult.Yes)
            {
                ApplicationLogger.Info("------Maintenance: Clear Color mixing Started------");
                // WentMaint is fired before the work starts. ClearColorMix(2) then runs on a
                // thread pool task so the UI thread is not blocked. This path does not use
                // maintenanceStartingNew, so no waiting panel or timeout comes from this window.
                MainController.EngineStatus.StateMachine.FireEngineStateEvent(MainController.EngineStatus.EngineEventID.WentMaint, null);
                System.Threading.Tasks.Task.Factory.StartNew(() => NSControllerOneThread.Instance.getMaintenanceControl().ClearColorMix(2));
            }
        }

        private async void MaintenanceFinished(MainController.EngineStatus.EngineStateID engineState)
        {
            // Any exception is kept and reported after the try block, so the message box is
            // awaited only once the state handling has finished.
            Exception caughtExc = null;

            log.Debug("engineStateChanged event recieved by maintenanceFinished, State:" + engineState);

            try
            {
                // keepOut is static; this method sets it to true and maintenanceStartingNew clears
                // it. Once one finishing state has been handled, later calls on any instance do
                // nothing here until a new run starts.
                if (!keepOut) //Entry key pressed, let the method execute itself
                {
                    // Standby, Ready and Error all count as the end of a maintenance run. Any
                    // other state leaves keepOut and the subscription as they were, so the next
                    // state change is checked again.
                    if (engineState == MainController.EngineStatus.EngineStateID.Standby ||
                        engineState == MainController.EngineStatus.EngineStateID.Ready ||
                        engineState == MainController.EngineStatus.EngineStateID.Error)
                    {
                        keepOut = true;

                        MessagePanel.Instance.hidePanel();
                        GUIInterface.Instance.enableMenuButtons(true);
                        // Removes the delegate that maintenanceStartingNew added. An equal
                        // delegate built from the same method and target is enough for -= to match
                        // it.
                        MainController.EngineStatus.engineStateChangedEvent -= new MainController.EngineStatus.engineStateChanged(MaintenanceFinished);
                        log.Info("====================Maintenance finished================================");
                    }
                }
            }
            catch (Exception exc)
            {
                log.Debug("Exception caught at maintenanceFinished(): " + exc.ToString());
                caughtExc = exc;

            }

            if (caughtExc != null) //only check after releasing of  engineStateChangedEvent
            {
                await MetroMessageBox.Show(MaintenanceWindow.Instance, Liberty.Properties.LocalStrings.Exception_caught_at + caughtExc.ToString(), "", MessageBoxButton.OK);
            }

        }

        private async void droolingButton_Click(object sender, RoutedEventArgs e)
        {

            if (await MetroMessageBox.Show(MaintenanceWindow.Instance, Liberty.Properties.LocalStrings.Are_you_sure_to_want_to_run_Fix, "", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                ApplicationLogger.Info("------Maintenance: Fix Drooling Starting------");
                // Like clear color mixing, this fires WentMaint first and then runs the fix on a
                // pool thread, with no waiting panel or timer.
                MainController.EngineStatus.StateMachine.FireEngineStateEvent(MainController.EngineStatus.EngineEventID.WentMaint, null);
                System.Threading.Tasks.Task.Factory.StartNew(() => NSControllerOneThread.Instance.getMaintenanceControl().fixDrooling());
            }
        }

        private async void streaksButton_Click(object sender, RoutedEventArgs e)
        {
            if (await MetroMessageBox.Show(MaintenanceWindow.Instance, Liberty.Properties.LocalStrings.Are_you_sure_to_want_to_run_Fix1, "", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                ApplicationLogger.Info("------Maintenance: Fix Streaks Started------");
                MainController.EngineStatus.StateMachine.FireEngineStateEvent(MainController.EngineStatus.EngineEventID.WentMaint, null);
                // This streaks fix is recovery level 2, the same command as the second cleaning
                // level, but it runs on a pool thread without the waiting panel.
                System.Threading.Tasks.Task.Factory.StartNew(() => NSControllerOneThread.Instance.getMaintenanceControl().UserRecovery(2));
            }

        }

        private async void fadingButton_Click(object sender, RoutedEventArgs e)
        {
            if (await MetroMessageBox.Show(MaintenanceWindow.Instance, Liberty.Properties.LocalStrings.Are_you_sure_to_want_to_run_Fix2, "", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                ApplicationLogger.Info("------Maintenance: Fix Fading Lines Started------");
                MainController.EngineStatus.StateMachine.FireEngineStateEvent(MainController.EngineStatus.EngineEventID.WentMaint, null);
                System.Threading.Tasks.Task.Factory.StartNew(() => NSControllerOneThread.Instance.getMaintenanceControl().fixFading());
            }
        }

        private async void artifactsButton_Click(object sender, RoutedEventArgs e)
        {
            if (await MetroMessageBox.Show(MaintenanceWindow.Instance, Liberty.Properties.LocalStrings.Are_you_sure_to_want_to_run_Fix3, "", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                ApplicationLogger.Info("------Maintenance: Fix other artifacts Started------");
                // Unlike the other fixes, fixArtifacts runs on the calling thread, and WentMaint
                // is fired only after it returns.
                NSControllerOneThread.Instance.getMaintenanceControl().fixArtifacts();
                MainController.EngineStatus.StateMachine.FireEngineStateEvent(MainController.EngineStatus.EngineEventID.WentMaint, null);
            }
        }

        private async void cleanRollersButton_Click(object sender, RoutedEventArgs e)
        {
            if (await MetroMessageBox.Show(MaintenanceWindow.Instance, Liberty.Properties.LocalStrings.Are_you_sure_to_want_to_run1, "", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                // Cleaning rollers is refused when no paper is detected. Any other paper status
                // lets it run.
                if (MainController.PaperManager.getCurrentPaperStatus() != MainController.PaperManager.PaperStatus.Not_present)
                {
                    // The waiting sequence is armed with a 60-second limit (60000 ms) before
                    // CleanRollers is sent. The MaintenanceFinished subscription therefore already
                    // exists when the command starts.
                    maintenanceStartingNew(60);
                    ApplicationLogger.Info("------Maintenance: Cleaning Rollers------");
                    NSControllerOneThread.Instance.getMaintenanceControl().CleanRollers();
                }
                else
                {
                    await MetroMessageBox.Show(MaintenanceWindow.Instance, Liberty.Properties.LocalStrings.There_is_no_paper_in_the_printer_Please, "", MessageBoxButton.OK);
                }
            }
        }

        private async void resetEngineButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Check if Liberty is allowed to communicate with Printer.
                if (!ConfigFileHandler.connectToEngine || !ConfigFileHandler.useCIS_IO)
                {
                    await MetroMessageBox.Show(MaintenanceWindow.Instance, Liberty.Properties.LocalStrings.Liberty_is_not_allowed_to_communicate, "", MessageBoxButton.OK);
                    return;
                }

                MessageBoxResult yesorNo = MessageBoxResult.No;
                // The question depends on the power state: a restart question if the printer is
                // powered, a start question if not.
                if (MainController.CIS_Sensor.isPrinterPoweredUp())
                {
                        yesorNo = await MetroMessageBox.Show(MaintenanceWindow.Instance, Liberty.Properties.LocalStrings.Do_You_really_want_to_restart, "", MessageBoxButton.YesNo);
                }
                else
                {
                        yesorNo = await MetroMessageBox.Show(MaintenanceWindow.Instance, Liberty.Properties.LocalStrings.Do_you_want_to_Start_the_PrintEngine, "", MessageBoxButton.YesNo);
                }

                if (yesorNo == MessageBoxResult.Yes)
                {
                    // The power state is read again after the dialog, and this second reading
                    // decides whether to reset or to power up.
                    if (MainController.CIS_Sensor.isPrinterPoweredUp())
                    {
                        ApplicationLogger.Info("------Engine reset from Liberty------");
                        NSControllerOneThread.Instance.getMaintenanceControl().ResetEngine();
                        
                        // The restart panel is given 120000 ms, and the power-up panel below is
                        // given 300000 ms. The window is disposed right after, leaving the panel
                        // as the only feedback.
                        MessagePanel.Instance.showPanel(Liberty.Properties.LocalStrings.Restarting_PrintEngine_please_wait, null, GUIInterface.engineIsReady, 120000);
                        
                        Dispose();
                    }
                    else
                    {
                        ApplicationLogger.Info("------Engine started from Liberty------");
                        // printerPowerUp runs on a separate BackgroundWorker so the UI thread can
                        // show the waiting panel meanwhile.
                        BackgroundWorker pwrLoad = new BackgroundWorker();
                        pwrLoad.DoWork += delegate (object s, DoWorkEventArgs e2)
                        {
                            MainController.CIS_Sensor.printerPowerUp();
                        };
                        pwrLoad.RunWorkerAsync();

                        MessagePanel.Instance.showPanel(Liberty.Properties.LocalStrings.Starting_PrintEngine_please_wait,null,GUIInterface.engineIsReady,300000);
                        
                        Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                ApplicationLogger.Error("Error in resetEngineButton_Click,  ex:" + ex.ToString());
            }
        }

        private async void washEngine_Click(object sender, RoutedEventArgs e)
        {
            // The wash window uses the same password rule and password set as printhead
            // replacement.
            if ((ConfigFileHandler.PWD_maintenanceFeatures != null) || (ConfigFileHandler.PWD_replacePH != null))
            {
                bool passwordCorrect = await MetroPasswordBox.Show(this, Liberty.Properties.LocalStrings.Please_enter_password, Liberty.Properties.LocalStrings.Password, ConfigFileHandler.PWD_replacePH, ConfigFileHandler.PWD_supervisor, ConfigFileHandler.PWD_maintenanceFeatures);
                if (passwordCorrect == false)
                {
                    return;
                }
            }
            WashEngineWindow washWindow = new WashEngineWindow();
            this.Hide();
            washWindow.ShowDialog();
        }

        private async void disable_kws_button_click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(ConfigFileHandler.warrantyVoidingFeatures))
            {
                // The warranty-voiding password is the one checked here, and no other password is
                // passed.
                bool passwordCorrect = await MetroPasswordBox.Show(this, Liberty.Properties.LocalStrings.Please_enter_password, Liberty.Properties.LocalStrings.Password, ConfigFileHandler.warrantyVoidingFeatures);
                if (passwordCorrect == true)
                {
                    // The button's own text holds the current state. If it contains the localized
                    // Disable word, KWS is on and this press turns it off. Otherwise this press
                    // turns it on.
                    if (Kws_button.Text.ToString().Contains(Liberty.Properties.LocalStrings.Disable))
                    {
                        MessageBoxResult result1 = await MetroMessageBox.Show(MaintenanceWindow.Instance, Liberty.Properties.LocalStrings.Caution_Disabling_Keep_Wet_Spitting1, Liberty.Properties.LocalStrings.Caution, MessageBoxButton.YesNo);
                        if (result1 == MessageBoxResult.Yes)
                        {
                            // Disabling requires an extra caution confirmation. It switches KWS
                            // off in the engine, stores 0 so the constructor shows the Enable
                            // label next time, and marks the printhead warranty as invalidated.
                            NSControllerOneThread.Instance.getMaintenanceControl().SwitchKWS(false);
                            Kws_button.Text = Liberty.Properties.LocalStrings.Enable_KWS;
                            SQLiteLogHandler.SetParameter("KWS_enabled", 0);

                            SQLiteLogHandler.InvalidatePrintheadWarranty(true, null);
                        }
                    }
                    else
                    {
                        // Enabling needs no extra confirmation. It stores 1, which the constructor
                        // treats as enabled.
                        NSControllerOneThread.Instance.getMaintenanceControl().SwitchKWS(true);
                        Kws_button.Text = Liberty.Properties.LocalStrings.Disable_KWS;
                        SQLiteLogHandler.SetParameter("KWS_enabled", 1);
                    }
                }
            }
        }

        private async void applicatorCalibrationButton_Click(object sender, RoutedEventArgs e)
        {
            if (ConfigFileHandler.PWD_maintenanceFeatures != null)
            {
                // The applicator tab is gated by the maintenance password alone, with the same
                // skip-when-null rule as tilt calibration.
                bool passwordCorrect = await MetroPasswordBox.Show(this, Liberty.Properties.LocalStrings.Please_enter_password, Liberty.Properties.LocalStrings.Password, ConfigFileHandler.PWD_maintenanceFeatures);
                if (passwordCorrect == false)
                {
                    return;
                }
            }
            this.applicatorTab.IsSelected = true;
        }
        private void MaintenanceWindow_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove must be called while the left mouse button is down. This handler is only
            // raised on that press, so the whole window can be dragged from any point not handled
            // by a child control.
            this.DragMove();
        }

        public void Dispose()
        {
            // A closed WPF window cannot be shown again. Clearing _instance afterwards makes the
            // next access to Instance create a new window instead of returning this one.
            this.Close();
            if (ssCheckWorker != null && ssCheckWorker.IsBusy)
                ssCheckWorker.CancelAsync();
            _instance = null;
        }

        private void BackButton4_OnClick(object sender, RoutedEventArgs e)
        {
            mainTab.IsSelected = true;
        }

        private void BackToCalibButton_OnClick(object sender, RoutedEventArgs e)
        {
            this.calibrationTab.IsSelected = true;
        }

        private void getDebugInfo()
        {
            // A USB connection is required before any command is run. Without it, only a message
            // is shown.
            if (!ExecuteCommand.CheckUsb())
            {
                MetroMessageBox.Show(Window1.instance, "Please connect the USB-AB cable before saving debug info!", "", MessageBoxButton.OK);
                return;
            }
            MessagePanel.Instance.showPanel("Collecting debug info...", null, null, -1);
            // The commands run on a pool task, so the waiting panel stays responsive. The
            // ContinueWith block hides the panel and reports the outcome after the task completes.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("[VERSION INFO]");
                    // Each section header is followed by command output captured as strings. The
                    // Execute and ExecuteAsync calls are both used synchronously here, because
                    // their return values are appended directly.
                    sb.AppendLine("FIRMWARE: " + ExecuteCommand.Execute("usbcmd -c version", "", true));
                    sb.AppendLine("LIBERTY: " + Assembly.GetExecutingAssembly().GetName().Version.ToString(3));
                    sb.AppendLine();
                    sb.AppendLine("[EWF STATUS]");
                    // The EWF query has its own try, so if it fails, only an error line is written
                    // and the remaining sections are still collected.
                    try
                    {
                        sb.AppendLine(ExecuteCommand.Execute("ewfmgr c:", "", true));
                    }
                    catch (Exception)
                    {
                        sb.AppendLine("Error while querrying EWF");
                    }
                    sb.AppendLine();
                    sb.AppendLine("[EEPROM DATA]");
                    sb.AppendLine(ExecuteCommand.Execute("usbsend -e", "", true));
                    sb.AppendLine();
                    sb.AppendLine("[NETWORK CONFIG]");
                    sb.AppendLine("WINDOWS: " + ExecuteCommand.ExecuteAsync("ipconfig /all", "", true));
                    sb.AppendLine("PRINTENGINE IP: " + ExecuteCommand.Execute("usbcmd -c net_myIPv4", "", true));
                    sb.AppendLine("PRINTENGINE MAC: " + ExecuteCommand.Execute("usbcmd -c net_MAC_addr", "", true));
                    sb.AppendLine();
                    sb.AppendLine("IDS STATUS");
                    sb.AppendLine("PH_OK: " + ExecuteCommand.Execute("usbcmd -c ph_ok?", "", true));
                    sb.AppendLine("IDS_VALVE: " + ExecuteCommand.Execute("usbcmd -c ids_valve", "", true));
                    sb.AppendLine("PH_QA 2: " + ExecuteCommand.ExecuteAsync("usbcmd -c ph_qa 2", "", true));
                    sb.AppendLine("iIDS_QA : " + ExecuteCommand.ExecuteAsync("usbcmd -c ids_qa", "", true));
                    sb.AppendLine();
                    sb.AppendLine("[FW STATS]");
                    sb.AppendLine("NVM:");
                    sb.AppendLine(ExecuteCommand.ExecuteAsync("usbcmd -c nvm_getset", "", true));
                    sb.AppendLine("VARS: ");
                    sb.AppendLine(ExecuteCommand.ExecuteAsync("usbcmd -c vars_getset", "", true));
                    sb.AppendLine();
                    sb.AppendLine("[SENSORS]");
                    sb.AppendLine("ACCEL: " + ExecuteCommand.Execute("usbcmd -c accel", "", true));
                    sb.AppendLine("MECH_TEMP: " + ExecuteCommand.Execute("usbcmd -c mech_temp", "", true));
                    sb.AppendLine("PP_MEDIA_PRESENT: " + ExecuteCommand.Execute("usbcmd -c pp_media_present", "", true));
                    sb.AppendLine("SS_POS: " + ExecuteCommand.Execute("usbcmd -c ss_pos", "", true));
                    sb.AppendLine("A2DREAD 3 1: " + ExecuteCommand.Execute("usbcmd -c a2dread 3 1", "", true));
                    sb.AppendLine();
                    sb.AppendLine("[DEBUG INFO]");
                    string output = null;
                    // If the engine returns nothing for dbg_replay, the same parameter is read
                    // through NSControllerOneThread instead.
                    output = ExecuteCommand.ExecuteAsync("usbcmd -c dbg_replay", "", true);
                    //read the strings from library in case of no output from the print engine
                    if (string.IsNullOrEmpty(output))
                    {
                        output = NSControllerOneThread.Instance.readParameterValue("dbg_replay", 5, 1000 * 10);
                    }
                    sb.AppendLine(output);

                    // The report overwrites DebugInfo.txt in the configured working directory on
                    // every run.
                    File.WriteAllText(Path.Combine(ConfigFileHandler.WorkingDirectory, "DebugInfo.txt"), sb.ToString());
                }
                catch (Exception e)
                {
                    log.Error("Failed to save Debug info! " + e.ToString());
                }
            }).ContinueWith((task) =>
            {
                MessagePanel.Instance.hidePanel();
                // IsFaulted is true only for an exception that escapes the task body. Errors
                // caught inside the task are logged there.
                if (!task.IsFaulted)
                {
                    MetroMessageBox.Show(Window1.instance, "Debug info is written to " + Path.Combine(ConfigFileHandler.WorkingDirectory, "DebugInfo.txt."), "", MessageBoxButton.OK);
                }
                else
                {
                    MetroMessageBox.Show(Window1.instance, "Failed to save debug info!", "", MessageBoxButton.OK);
                }
            });

        }

        private void DbgInfoButton_OnClick(object sender, RoutedEventArgs e)
        {
            // getDebugInfo returns as soon as its task has started, so the window hides while
            // collection is still running.
            getDebugInfo();
            Instance.Hide();
        }

        private void RestoreNetworkButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Restoring network settings also needs the USB connection. Without it, the failure
            // message is shown and nothing is sent.
            if (!ExecuteCommand.CheckUsb())
            {
                MetroMessageBox.Show(Instance, Liberty.Properties.LocalStrings.Failed_to_restore_network_settings, "", MessageBoxButton.OK);
                return;
            }
            NSController.getMaintenanceControl().RestoreNetworkSettings();
            MetroMessageBox.Show(Instance, Liberty.Properties.LocalStrings.Network_settings_restored, "", MessageBoxButton.OK);
        }

        private async void WipeButton_OnClick(object sender, RoutedEventArgs e)
        {
            
            if (await MetroMessageBox.Show(MaintenanceWindow.Instance, Liberty.Properties.LocalStrings.This_operation_wipes_the_printhead, "", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                Task.Factory.StartNew(() => NSControllerOneThread.Instance.getMaintenanceControl().FullWipe());

        }

        private async void CirculateInkButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (await MetroMessageBox.Show(MaintenanceWindow.Instance, Liberty.Properties.LocalStrings.This_operation_takes_approximately, "", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                Task.Factory.StartNew(() =>
                {
                    // The log line is written from inside the task, just before circulateInk
                    // starts on the pool thread.
                    ApplicationLogger.Info("------Maintenance: Circulate Ink------");
                    NSControllerOneThread.Instance.getMaintenanceControl().circulateInk();
                });
            }
        }

        private async void TotalDeprimeButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (await MetroMessageBox.Show(MaintenanceWindow.Instance, Liberty.Properties.LocalStrings.This_operation_will_remove_all_ink, "", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                // The waiting sequence, with a 360-second limit, is set up before the deprime task
                // starts, so MaintenanceFinished is already subscribed when the engine begins.
                maintenanceStartingNew(360);
                ApplicationLogger.Info("------Maintenance: Total deprime------");
                Task.Factory.StartNew(() => NSControllerOneThread.Instance.getMaintenanceControl().systemDeprime());
            }
        }

        /// <summary>
        /// This is the shared start of a tracked run. The steps are: hide the window, arm the
        /// one-shot timer, disable the menus, show the panel, reset keepOut, then subscribe. For
        /// example, timeout 360 gives a due time of 360000 ms with no repeat. Calling it again
        /// reschedules the same timer, so only the latest timeout counts.
        /// </summary>
        private void maintenanceStartingNew(int timeout)
        {
            this.Hide();
            maintenanceTimer.Change(timeout * 1000, Timeout.Infinite); // Time for the panel to be waiting maintenance to complete
            GUIInterface.Instance.enableMenuButtons(false);
            MessagePanel.Instance.showPanel(Liberty.Properties.LocalStrings.Maintenance_in_progress_please, null, null, -1);
            // keepOut is reset before the subscription, so the first Standby, Ready or Error state
            // after this point is handled.
            keepOut = false;
            MainController.EngineStatus.engineStateChangedEvent += new MainController.EngineStatus.engineStateChanged(MaintenanceFinished);
        }

        /// <summary>
        /// This runs on a thread pool thread when the timer expires. It restores the panel and
        /// menus but leaves keepOut and the MaintenanceFinished subscription untouched, so a later
        /// finishing state still runs that handler.
        /// </summary>
        private static void maintTimeout(object state)
        {
            MessagePanel.Instance.hidePanel();
            GUIInterface.Instance.enableMenuButtons(true);
        }

        private async void UpdateLicenseButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The warranty-voiding password is preferred. When it is null or whitespace, the
            // maintenance password is used instead, and the supervisor password is passed as well.
            string password = ConfigFileHandler.warrantyVoidingFeatures;

            if(string.IsNullOrWhiteSpace(password))
                password = ConfigFileHandler.PWD_maintenanceFeatures;

            if (await MetroPasswordBox.Show(this, Liberty.Properties.LocalStrings.Please_enter_password, Liberty.Properties.LocalStrings.Password, password, ConfigFileHandler.PWD_supervisor) == true)
            {
                // After the password and the warning are both accepted with OK, the handler just
                // hides the window.
                if (await MetroMessageBox.Show(MaintenanceWindow.Instance, Liberty.Properties.LocalStrings.This_feature_is_needed_in_the_rarest, Liberty.Properties.LocalStrings.Warning, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                {
                    Hide();
                }
            }
        }

        private void FeedCalibrationButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Selecting the tab is the only action, and no password is asked for feed calibration.
            this.feedCalibrationTab.IsSelected = true;
        }

    }
}
