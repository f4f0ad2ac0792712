using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Management;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Drawing.Printing;
using log4net;
using System.Runtime.InteropServices;
using System.Timers;
using System.Windows.Interop;
using System.ServiceModel;
using MahApps.Metro;
using Liberty.CyvoFen;
using System.ComponentModel;
using MahApps.Metro.Controls.Dialogs;
using MahApps.Metro.Controls;
using System.Windows.Threading;
using Communicator;
using System.IO;
using Microsoft.Win32;

using Liberty.Properties;

using System.Windows.Automation;

using System.Windows.Automation.Peers;

namespace Liberty
{
	/// <summary>
	/// Interaction logic for Window1.xaml
	/// </summary>
	public partial class Window1 : MetroWindow
	{
		//********** public static variables **********
		public static volatile bool isShutdownDialogOpen = false;
        public static bool isApplicatorPermitted = false;

		public PrintProcessor processor;

		public MainController controller;
        public double labelHeight;
        public static string printQueueName;
        
		public static Window1 instance = null;

		public static int requiredDBVersion = 1;
		public static int requiredDBSUBVersion = 4;

		public long inkUsageforJob;
		public long inkUsageforLabel;

		public static bool firstJobFinishedInR2RnoCut = false;

		public int customJobEndEventReceieved;
        
        //********** private static variables **********

        private static readonly ILog log = LogManager.GetLogger("Application");
        private static ManualResetEvent NS_connectDone =
            new ManualResetEvent(false);

        public static AutoResetEvent pumpStoppedEvent = new AutoResetEvent(false);

        public static ManualResetEvent MainWindowInitialized = new ManualResetEvent(false);

        //*********** private variables ************

        private DispatcherTimer clearEETimer = new DispatcherTimer();

	    private static System.Timers.Timer clickTimer;
        private int numberOfOverrideClicks;

        public MahApps.Metro.Controls.Dialogs.BaseMetroDialog licenseDialog;
        public MahApps.Metro.Controls.Dialogs.BaseMetroDialog shutdownDialog;

	    [DllImport("user32.dll")]
	    private static extern int SendMessage(IntPtr hWnd, int wMsg, IntPtr wParam, IntPtr lParam);
        
        //*******************************************************************
        #region Constructor
        //*******************************************************************
        /// <summary>
        /// Constructor of Window1
        /// </summary>
        public Window1()
		{
			try
			{
                // start the window till the printer is intialized and ready 
                MessagePanel.Instance.showPanel(Liberty.Properties.LocalStrings.Liberty_loading);
              
				// the console is promoted a level to a log file
                log4net.Config.XmlConfigurator.Configure(new FileInfo("logger_config.xml"));
				// Print a header to log :)
                ApplicationLogger.Info("------------------------------------------");
                ApplicationLogger.Info("Entering application " + DateTime.UtcNow);
                ApplicationLogger.Info("------------------------------------------");

                EngineLogger.Info("------------------------------------------");
                EngineLogger.Info("Entering application " + DateTime.UtcNow);
                EngineLogger.Info("------------------------------------------");


                Thread.CurrentThread.Name = "Liberty_main";

                instance = this;

                //************ For licence click meter counting*************************/
                clickTimer = new System.Timers.Timer(800);
		        clickTimer.Elapsed += (sender, args) => { numberOfOverrideClicks = 0; };
                clickTimer.Enabled = true;
                /*************************************/

                try
                {
                    InitializeComponent();
                    HelperUtils.restrictRightButtonClick(this);
                }
                catch (Exception exc)
                {
                    App.handledException = true;
                    log.Error("Exception while trying to initialize Window1 GUI ", exc.InnerException ?? exc);
                    MessageBox.Show(Liberty.Properties.LocalStrings.Error_while_initializing_Main_window + (exc.InnerException != null ? exc.InnerException.Message : exc.Message).ToString() + Liberty.Properties.LocalStrings.Liberty_now_exits1);
                    Environment.Exit( 0 );
                }

                MainWindowInitialized.Set();


				DataContext = GUIInterface.Instance;

                licenseDialog = instance.FindResource("licenseDialog") as BaseMetroDialog;

                if (licenseDialog != null)
                {
                    licenseDialog.DataContext = GUIInterface.Instance;
                }

                shutdownDialog = instance.FindResource("shutdownDialog") as BaseMetroDialog;

                if (shutdownDialog != null)
                {
                    shutdownDialog.DataContext = GUIInterface.Instance;
                }

                
                NotificationItem notificationItem;
                foreach (string warning in ConfigFileHandler.warning_list)
                {
                    notificationItem = new NotificationItem(NotificationItem.Level.WARNING, Liberty.Properties.LocalStrings.Problem_with_LibertyConfig_ini, warning, true);
                    NotificationBar.Instance.Add(notificationItem);
                }

                PrinterInit.Instance.Initialize();

                if (ConfigFileHandler.hideMouse)
                {
                    this.Cursor = System.Windows.Input.Cursors.None;
                }

                if (!ConfigFileHandler.Debug_mode)
                {
                    paperHandlingButton.disable();
                    GUIInterface.Instance.enableMenuButtons(false);
                }
                
                log.Info("GUI components initialised...");

                EventMonitor.Instance.engineStateChangedEvent += new EventMonitor.engineStateChanged(recoverNvMDropout);
            }
            catch (Exception exce)
            {
                ApplicationLogger.Error("Error in Window1 constructor,  ex:" + exce.ToString());
            }
		}
        //This constructor overload is required for recreating mainwindow for language change 
        public Window1(Window1 oldInstance)
        {
            try
            {
                instance = this;

                MainController.EngineStatus.ReloadTranslationsDictionary();
                MainController.PrintManagerSM.ReloadTranslationsDictionary();

                try
                {
                    InitializeComponent();
                    HelperUtils.restrictRightButtonClick(this);
                }
                catch (Exception exc)
                {
                    App.handledException = true;
                    log.Error("Exception while trying to initialize Window1 GUI ", exc.InnerException ?? exc);
                    MessageBox.Show(Liberty.Properties.LocalStrings.Error_while_initializing_Main_window + (exc.InnerException != null ? exc.InnerException.Message : exc.Message).ToString() + Liberty.Properties.LocalStrings.Liberty_now_exits1);
                    Environment.Exit(0);
                }

                //migrate NotifacationBar instance from old MainWindow to new one
                NotificationBar.Instance.migrateFromOldInstance(oldInstance.NotificationBar);
                oldInstance.NotificationBar = null;//remove reference to old NotificationBar to hell loose in garbage collector
                

                DataContext = GUIInterface.Instance;

                MainController.PaperManager.updateOperationModeText(MainController.PaperManager.getOperationMode());
                MainController.PaperManager.updatePaperHandlingLabel();
               
                NetworkInterfaceInformer.Instance.queryNetworkInterfaces();

                licenseDialog = instance.FindResource("licenseDialog") as BaseMetroDialog;

                if (licenseDialog != null)
                {
                    licenseDialog.DataContext = GUIInterface.Instance;
                }

                shutdownDialog = instance.FindResource("shutdownDialog") as BaseMetroDialog;

                if (shutdownDialog != null)
                {
                    shutdownDialog.DataContext = GUIInterface.Instance;
                }

                processor = oldInstance.processor;
                controller = oldInstance.controller;

                if ( ConfigFileHandler.hideMouse == true )
                {
                    this.Cursor = System.Windows.Input.Cursors.None;
                }

				if (oldInstance.PrintInfoGrid.Visibility == Visibility.Visible)
				{
					GUIInterface.Instance.showPrintControls();
				}

                GUIInterface.Instance.enablePauseButton(oldInstance.pausePrintingButton.IsHitTestVisible, GUIInterface.Instance.CurrentPauseButtonState);
                GUIInterface.Instance.enableStopButton(oldInstance.stopPrintingButton.IsHitTestVisible);
                GUIInterface.Instance.enableRestartButton(oldInstance.restartPrintingButton.IsHitTestVisible);
                instance.LanguageChangeComboBox.IsHitTestVisible = true;

                GUIInterface.Instance.updateAll();
                oldInstance = null;
            }
            catch (Exception exce)
            {
                ApplicationLogger.Error("Error in while reloading Mainwindow for language change!,  ex:" + exce.ToString());
            }

        }
        #endregion

        //*******************************************************************
        #region Helper Methods ( row 1215 )
        //*******************************************************************

        /// <summary>
        /// This function is to show the image for the preview of storedJob
        /// </summary>
        private void showPreviewPicture()
        {
            try
            {
                string filepath;              
                if (CurrentJob.printJob.IsStoredLabel())
                {
                    filepath = CurrentJob.printJob.GetFile();
                    if (filepath.EndsWith(".prn"))
                    {
                        filepath = filepath.Substring(0, filepath.Length - 4) + ".png";
                    }
                    FileInfo previewImageFile = new FileInfo(filepath);
                    if (!previewImageFile.Exists)
                    {
                        filepath = filepath.Substring(0, filepath.Length - 4) + ".jpg";
                        previewImageFile = new FileInfo(filepath);
                        if (!previewImageFile.Exists)
                            return;
                    }
                    BitmapImage bmImage = new BitmapImage();
                    bmImage.BeginInit();
                    bmImage.UriSource = new Uri(filepath, UriKind.Absolute);
                    bmImage.EndInit();

                    //Creates a copy of the source image that you can pass between threads.
                    //This is available for reuse across apartments. 
                    bmImage.Freeze();
                   
                    instance.UIThread(new Action(() =>
                                                       {
                                                           try
                                                           {
                                                               jobPreviewImage.Source = bmImage;

                                                           }
                                                           catch (Exception ex)
                                                           {
                                                               log.Debug("Exception when trying to load preview image of storedjob into main window, dispatched, Ex: " + ex.ToString());
                                                           }
                                                       }));
                }
            }
            catch (Exception exc)
            {
                log.Debug("Exception when trying to load preview image of storedjob into main window Ex: " + exc.ToString());
            }
        }

        private void recoverNvMDropout(string enginestate, string mechstate)
        {
        }

        private void SetParentIcon()
        {
            WindowInteropHelper window1Helper = new WindowInteropHelper(this);
            if (Owner == null && window1Helper.Owner != IntPtr.Zero)
            {
                try
                {
                    var currentIconImage = new System.Drawing.Icon("liberty.ico");
                    if ( currentIconImage != null )
                    {
                        SendMessage(window1Helper.Owner, /*WM_Seticon*/0x0080, /*ICON_SMALL2*/(IntPtr)2, currentIconImage.Handle);
                    }
                }
                catch (Exception)
                {
                    log.Info("liberty.ico file not found at startup");
                }
            }
        }


        public void saveStatisticalDataToDBCore( long[,] cmykk )
        {
            if ( CurrentJob.descriptor == null )
            {
                return;
            }

            float x_inches = (float)CurrentJob.descriptor.Rasterx / (float)CurrentJob.descriptor.Resx;
            float y_inches = (float)CurrentJob.descriptor.Rastery / (float)CurrentJob.descriptor.Resy;			

            SQLiteLogHandler.DBQ.Enqueue(new InsertEventParameters(SQLiteLogHandler.EVENTID.JOB_PRINTED, "Job Printed"));

            lock (SQLiteLogHandler.signalQevent)
            {
                SQLiteLogHandler.DBQ.Enqueue(
						new InsertStatusReportRowParameters(
                        cmykk,
                        SQLiteLogHandler.KEY_JOB_FINISHED,
                        CurrentJob.descriptor.PrintSpeed,
                        (CurrentJob.notSavedLabelCount * y_inches).ToString(),
						(CurrentJob.notSavedLabelCount).ToString(),
						(CurrentJob.notSavedLabelCount * y_inches * x_inches).ToString()
                        ));


                SQLiteLogHandler.DBQ.Enqueue(new UpdateOneCounterParameters("NumberOfCuts",
                                                                                             Liberty.CyvoFen.NSControllerOneThread.Instance.getCutter().GetTotalCuts(),
                                                                                             CurrentJob.descriptor.PrintSpeed.ToString()));

                Monitor.Pulse(SQLiteLogHandler.signalQevent);
            }

		    CurrentJob.notSavedLabelCount = 0;
			Console.WriteLine("PrintJob.notSavedLabelCount reset, currval: " + CurrentJob.notSavedLabelCount);
        }

        #endregion
        #region Events ( row 1440 )
        //*******************************************************************

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            SetParentIcon();

            try
            {
                string currentDir = AppDomain.CurrentDomain.BaseDirectory;

                BitmapImage bmImage = new BitmapImage();

                bmImage.BeginInit();

                bmImage.UriSource = new Uri(currentDir + "Logo.png", UriKind.Absolute);

                bmImage.EndInit();

                logo.Source = bmImage;
            }
            catch (System.IO.FileNotFoundException)
            {
            }
            catch (Exception er)
            {
                ApplicationLogger.Error("Error while trying to load the logo Ex: ", er);
            }



        }

        private async void maintenanceButton_Click(object sender, RoutedEventArgs e)
        {
            if (ConfigFileHandler.PWD_maintenanceMenu != null)
            {
                // Grab the dialog result.
                var result = await MetroPasswordBox.Show(this, Liberty.Properties.LocalStrings.Please_enter_password, Liberty.Properties.LocalStrings.Password,
                    new string[] { ConfigFileHandler.PWD_maintenanceMenu, ConfigFileHandler.PWD_supervisor });
                // Check if the dialog result was true.
                if (!result)
                {
                    // User is not authenticated
                    return;
                }
            }

            try
            {
                MaintenanceWindow.Instance.Show();
                MaintenanceWindow.Instance.Focus();
            }
            catch (Exception ex)
            {
                //window was closed not disposed before
                ApplicationLogger.Error("Error when tring to open maintenanceWindow, likely it was Closed not Disposed before! " + ex.ToString());
                MaintenanceWindow.Instance.Dispose();
            }


        }

        private async void pausePrintingButton_Click(object sender, RoutedEventArgs e)
        {
            Exception pauseError = null;
            try
            {
                if (MainController.PrintManagerSM.getCurrentState() == MainController.PrintManagerSM.PrintStateID.Printing)
                {
                    if (!ConfigFileHandler.inSimulatorMode)
                    {
                        NSControllerOneThread.Instance.getJobControl().Pause();

                        //If it stays paused, send a NOTREADY signal to the applicator.
                        NSControllerOneThread.Instance.getJobControl().RestartTimeout();
                    }

                    if (ApplicatorOptions.isApplicatorEnabled)
                    {
                        ApplicatorController.Instance.pickConnection().sendData("NOT_READY");
                    }
                    MainController.PrintManagerSM.FirePrintStateEvent(MainController.PrintManagerSM.PrintEventID.WentPaused, null);
                }
                else if (MainController.PrintManagerSM.getCurrentState() == MainController.PrintManagerSM.PrintStateID.Paused)
                {
                    if (!ConfigFileHandler.inSimulatorMode)
                    {
                        NSControllerOneThread.Instance.getJobControl().Resume();

                        //Cancel the timeout for sending a notready to the applicator.
                        NSControllerOneThread.Instance.getJobControl().StopTimeout();

                        if (ApplicatorOptions.Instance.autoStart)
                        {
                            ApplicationLogger.Info("Applicator Started by user Resume!");
                            ApplicatorController.applicatorStartFlag.Set();
                            ApplicatorController.isPrintingStarted.Set();
                        }
                    }
                    else
                    {
                        MainController.PrintManagerSM.FirePrintStateEvent(MainController.PrintManagerSM.PrintEventID.WentUnPaused, null);
                    }
                }
                else if (MainController.PrintManagerSM.getCurrentState() == MainController.PrintManagerSM.PrintStateID.Waiting_for_applicator &&
                         ApplicatorOptions.Instance.autoStart)
                {
                    // to recover start from the waiting_for_applicator state.

                    ApplicationLogger.Info("Applicator Started by user Start!");
                    NSControllerOneThread.Instance.getJobControl().Resume();

                    //Cancel the timeout for sending a notready to the applicator.
                    NSControllerOneThread.Instance.getJobControl().StopTimeout();

                    ApplicatorController.applicatorStartFlag.Set();
                    ApplicatorController.isPrintingStarted.Set();
                    GUIInterface.Instance.enablePauseButton(false, GUIInterface.PauseButtonState.Pause);
                }

                else
                {
                    if (!ConfigFileHandler.inSimulatorMode)
                    {
		                NSControllerOneThread.Instance.sendCommand( "pp_tofbofqueue_reset", 2); //mobiles were not resetting with commands and the QA requested this workaround 
                        NSControllerOneThread.Instance.GetPrintEngineController().ClearMechError();
                    }

                    MainController.PrintManagerSM.FirePrintStateEvent(MainController.PrintManagerSM.PrintEventID.WentErrorResolved, null);

					// This is to handle the mid print error handling, the 'Restart' comes from timeout where it doesn't perfect redo.
					// This ensure that next print starts from the paused index (not from the beginning).
					if (CurrentJob.lastPrintedLabelIndex > 0)
					{
						CurrentJob.lastPrintedLabelIndex--;
					}
                }

            }
            catch (Exception err)
            {
                Window1.log.Debug("Exception in pausePrintingButton_click, ex: ", err);
                pauseError = err;
            }

            if (pauseError != null)
            {
                await MetroMessageBox.Show(Window1.instance, pauseError.ToString(), "", MessageBoxButton.OK);
            }
        }

        private void labelManagementButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MyLabels.Instance.setController(controller);
                MyLabels.Instance.Show();
                MyLabels.Instance.Focus();

            }
            catch (Exception ex)
            {
                ApplicationLogger.Error("Error in statisticsButton_Click(likely it was Close-d not Disposed beforehand): " + ex.ToString());
                MyLabels.Instance.Dispose();
            }
        }

		private void stopPrintingButton_Click(object sender, RoutedEventArgs e)
		{
            try
            {
                stopPrintingButton.IsHitTestVisible = false;

                MainController.PrintManagerSM.printingStopped.Set();
                MainController.PrintManagerSM.FirePrintStateEvent(MainController.PrintManagerSM.PrintEventID.WentStopped, null);

                if (ApplicatorOptions.isApplicatorEnabled)
                {
                    ApplicatorController.isPrintingCancelled.Set();
                }
            }
            catch (Exception ex)
            {
                Window1.log.Debug("Error in stopPrintingButton_click, Ex: ", ex);
            }
		}


        private void shutDownButton_Click(object sender, RoutedEventArgs e)
        {
			MessagePanel.Instance.hideTemporarily();
			switchShutdownDialog(true);
        }

        private async void restartPrintingButton_Click(object sender, RoutedEventArgs e)
        {
            Exception restartError = null;
            try
            {

				MainController.PrintManagerSM.FirePrintStateEvent(MainController.PrintManagerSM.PrintEventID.WentRestart, null);
                
            }
            catch (Exception err)
            {
                Window1.log.Debug("Exception in restartPrintingButton_click", err);
                restartError = err;
            }

            if (restartError != null)
            {
                await MetroMessageBox.Show(Window1.instance, restartError.ToString(), "", MessageBoxButton.OK);
            }
        }


		private void paperHandlingButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                PaperHandlingWindow.Instance.setController(controller);
                PaperHandlingWindow.Instance.Show();
                PaperHandlingWindow.Instance.Focus();
            }
            catch (Exception ex)
            {
                //window was closed not disposed before
                ApplicationLogger.Error("Error in paperHandlingButton_Click (likely it was Close-d not Disposed beforehand) : " + ex.ToString());
                PaperHandlingWindow.Instance.Dispose();
            }
        }

        private void statisticsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                StatisticsWindow.Instance.Show();
                StatisticsWindow.Instance.Focus();

            }
            catch (Exception ex)
            {
                ApplicationLogger.Error("Error in statisticsButton_Click(likely it was Close-d not Disposed beforehand): " + ex.ToString());
                StatisticsWindow.Instance.Dispose();
            }
        }

        private void InkUsageButton_Click(object sender, RoutedEventArgs e)
        {
			instance.UIThread (() =>
			                   {
					inkDisplayPanel.Opacity = 0.15;
					inkSpinner.Visibility = Visibility.Visible;
				});
            
            BackgroundWorker bg = new BackgroundWorker();
            bg.DoWork += new DoWorkEventHandler(bg_DoWork);
            bg.RunWorkerAsync();
        }

        void bg_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                GUIInterface.Instance.updateInkLevel();
                Window1.instance.UIThread(() =>
                {
                    inkDisplayPanel.Opacity = 1.0;
                    inkSpinner.Visibility = Visibility.Hidden;
                });
                
            }
            catch (Exception ex)
            {
                log.Debug(ex);
            }
            
        }

        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            NSControllerOneThread.Instance.GetPrintEngineController().ClearMechError();
            mainWindowClearEE.Visibility = Visibility.Collapsed;
        }

        #endregion

        private void shutdownButton_Click_1(object sender, RoutedEventArgs e)
        {
            PrinterManager.shutdownPrinter();
        }

        private void restartPrinterButton_Click(object sender, RoutedEventArgs e)
        {
            PrinterManager.restartPrinter();
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            switchShutdownDialog(false);
            MessagePanel.Instance.restoreTempHidden();
        }

        public async void switchShutdownDialog(bool on)
        {

            try
            {
                if ( on == true )
                {
                    Window1.isShutdownDialogOpen = true;
                    await DialogManager.ShowMetroDialogAsync(this, shutdownDialog);
                }
                else
                {
                    Window1.isShutdownDialogOpen = false;
                    if ( shutdownDialog != null && shutdownDialog.IsLoaded == true )
                        await DialogManager.HideMetroDialogAsync(this, shutdownDialog);
                }
            }
            catch (Exception e)
            {
                ApplicationLogger.Error("Error in switchShutdownDialog,  ex:" + e.ToString());
            }
        }

        #region Send Mail Methods

        private void saveFileButton_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog sf = new SaveFileDialog() {FileName = "LicenseEnquiry", DefaultExt = ".renlarex", Filter = Properties.LocalStrings.License_enquiry_data_renlarex_renlarex};
            sf.ShowDialog();
        }

        private void browseFileButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog1 = new OpenFileDialog
            {
                FileName = "guid.renlarex",
                DefaultExt = ".renlarex",
                Filter = "License file (.renlarex)|*.renlarex"
            };
            openFileDialog1.ShowDialog();
        }

        private string buildpASS()
        {
            try
            {
                DateTime datetime = DateTime.Now;
                String myapicode = "";
                return myapicode;
            }
            catch (Exception ex)
            {
                ApplicationLogger.Error("Error while concatenating string: Ex:" + ex.ToString());
                return Guid.NewGuid().ToString();
            }
        }
        #endregion

        private async void overrideButton_Click(object sender, MouseButtonEventArgs e)
        {

		    clickTimer.Stop();
            clickTimer.Start();

            numberOfOverrideClicks++;

            if (numberOfOverrideClicks == 7)
            {
                await DialogManager.HideMetroDialogAsync(this, licenseDialog);

            }
        }

        private void restartButton_Click(object sender, RoutedEventArgs e)
        {
        }

        private void closeLibertyButton_Click(object sender, RoutedEventArgs e)
        {
            hideOverlay();
            PrinterManager.closeController(false);
        }

        private async void showOverlay()
        {
            try
            {
                if ( shutdownDialog.IsLoaded == true )
                    await DialogManager.HideMetroDialogAsync(this, shutdownDialog);

                if (licenseDialog != null && licenseDialog.IsLoaded == false )
                    await DialogManager.ShowMetroDialogAsync(this, licenseDialog);
            }
            catch ( Exception e )
            {
                ApplicationLogger.Error("Error in showOverlay,  ex:" + e.ToString());
            }
        }

        private async void hideOverlay()
        {
            try
            {
                if ( licenseDialog != null && licenseDialog.IsLoaded == true )
                    await DialogManager.HideMetroDialogAsync ( this, licenseDialog );
            }
            catch (Exception e)
            {
                ApplicationLogger.Error("Error in hideOverlay,  ex:" + e.ToString());
            }
        }

        public void hideOverlayWrapper()
        {
            instance.UIThread(hideOverlay);
        }

        public void showOverlayWrapper()
        {
            instance.UIThread(showOverlay);
        }

        public void closeAllWindows()
        {
            instance.UIThread(() =>
            {
                try
                {
                    if (PaperHandlingWindow.checkInstance())
                    {
                        PaperHandlingWindow.Instance.Dispose();
                    }

                    if (MaintenanceWindow.checkInstance())
                    {
                        MaintenanceWindow.Instance.Dispose();
                    }

                    if (StatisticsWindow.checkInstance())
                    {
                        StatisticsWindow.Instance.Dispose();
                    }

                    if (MyLabels.checkInstance())
                    {
                        MyLabels.Instance.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    log.Error("Error while forcefully closing open windows, EX:" + ex.ToString());
                }
            });
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            NotificationBar.Instance.Remove(Liberty.Properties.LocalStrings.Unable_to_connect_to_RenlaRex_Service);
        }

        #region whole window mouse events

        private void Window1_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true; // This will disable dragging the window from the side panel
        }

        private void TopPanel_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is DockPanel)
            {
                // This will dragging the window from the top panel!!!
                this.DragMove();
            }
        }

        #endregion

        private void Selector_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void simulateEngineErrorButton_Click(object sender, RoutedEventArgs e)
        {
            MainController.EngineStatus.StateMachine.FireEngineStateEvent(MainController.EngineStatus.EngineEventID.WentError, "Simulated");
        }

        private void SimulatePrintingErrorButton_Click(object sender, RoutedEventArgs e)
        {
            MainController.PrintManagerSM.FirePrintStateEvent(MainController.PrintManagerSM.PrintEventID.WentError, "Simulated");
        }


        public void LanguageSelectorComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var cb = sender as ComboBox;
            var item = cb.SelectedItem as KeyValuePair<string, string>?;

            // The selection follows CurrentLanguage one way: only a choice that differs from it is the user's
            if (item != null && cb.SelectedIndex != GUIInterface.Instance.CurrentLanguage)
            {
                languageHandler.Instance.changeCulture(item.Value.Key);
            }
        }

        private void MetroWindow_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true; // This will disable the coordinator properties..:)
        }
        
    }
}
