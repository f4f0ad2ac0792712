/*
 * Serves as the single data-binding source for the main WPF window. It is a lazily created
 * singleton that exposes printer, paper, ink, engine, network and job state as change-notifying
 * properties, plus methods that enable, restyle or hide window controls through
 * Window1.instance.UIThread. Background code pushes values in through the setters, and most
 * setters raise PropertyChanged only when the value actually differs, so bindings are not
 * refreshed redundantly. The constructor subscribes to the engine-online, engine-ready and
 * print-state events, so those sources drive isEngineOnline, isEngineReady and IsPrinting. Static
 * wait handles let worker threads block until ink levels, paper presence or engine readiness
 * change, and several paper-handling properties read and write MainController.PaperManager
 * directly instead of keeping their own fields.
 */
using log4net;
using MahApps.Metro;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Liberty
{
    /// <summary>
    /// Implements INotifyPropertyChanged so XAML bindings against the singleton refresh when a
    /// setter reports a change; the private constructor forces every caller to go through Instance.
    /// </summary>
    public class GUIInterface : INotifyPropertyChanged
    {
        //More info: http://msdn.microsoft.com/en-us/library/ee622466.aspx
        private static readonly ILog log = LogManager.GetLogger("Application");

        // Singleton object
        private static GUIInterface _instance = null;

        // All the thread sync objects used by the applicartion
        public static AutoResetEvent inkLevelUpdated = new AutoResetEvent(false);
        public static AutoResetEvent connectingToEngine = new AutoResetEvent(false);
        /// <summary>
        /// Manual-reset, unlike the other handles: once updateInkLevel finds paper present and sets
        /// it, every waiting thread is released and later waits pass straight through until a later
        /// update finds no paper and resets it.
        /// </summary>
        public static ManualResetEvent isPaperLoaded = new ManualResetEvent(false);
        /// <summary>
        /// engineIsReady and engineIsNOTReady are auto-reset. Each Set in EngineStatus_engineReady
        /// releases one waiting thread, or the next thread that waits, and then clears itself, so a
        /// waiter only reacts to a transition it has not already consumed.
        /// </summary>
        public static AutoResetEvent engineIsReady = new AutoResetEvent(false);
        public static AutoResetEvent engineIsNOTReady = new AutoResetEvent(false);

        /// <summary>
        /// Creates the object on first access. The constructor also stores itself in _instance
        /// before it returns, so the assignment here writes the same object again.
        /// </summary>
        public static GUIInterface Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new GUIInterface();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Chooses the pause button's caption and icon in enablePauseButton; Recover and Continue
        /// share the resume icon and differ only in caption.
        /// </summary>
        public enum PauseButtonState { Pause, Recover, Continue };
        public PauseButtonState CurrentPauseButtonState; // initialized in "enablePauseButton"

        #region NotifyPropertyChanged--------------------------------------------------
        //More info this topic: http://msdn.microsoft.com/en-us/library/system.bindingexpression.updatesource.aspx

        //This code implements the "INotifyPropertyChange", so we can bind to GUIInterface Singleton objet
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Copies the event delegate into a local first, so a handler that unsubscribes on another
        /// thread between the null check and the call cannot leave a null delegate to be invoked.
        /// </summary>
        private void NotifyPropertyChanged(String propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private string libertyVersion;
        /// <summary>
        /// Uses the string != operator, which compares contents and accepts null, and raises a
        /// notification only when the text really changes.
        /// </summary>
        public string LibertyVersion
        {
            get
            {
                return libertyVersion;
            }
            set
            {
                if (value != libertyVersion)
                {
                    libertyVersion = value;
                    NotifyPropertyChanged("LibertyVersion");
                }
            }
        }

        /// <summary>
        /// Plain auto-property that raises no PropertyChanged, so bound controls only show a later
        /// change after updateAll or another empty-name notification.
        /// </summary>
        public string PrinterName { get; set; }


        /// <summary>
        /// Private so that Instance is the only creator. The CIS_IO and EngineStatus events are
        /// static, so their subscriptions keep this object reachable for the life of the process,
        /// and its handlers run on whichever thread raises those events.
        /// </summary>
        private GUIInterface()
        {
            CIS_IO.engineOnline += new CIS_IO.engineOnlineDelegate(CIS_IO_engineOnline);
            MainController.EngineStatus.engineReady += new MainController.EngineStatus.engineReadyDelegate(EngineStatus_engineReady);
            // Copied once here; a later change to ConfigFileHandler.libertyVersion does not appear
            // until LibertyVersion is set again.
            LibertyVersion = ConfigFileHandler.libertyVersion;
            // A missing name and the literal "n/a" with any surrounding spaces both give an empty
            // PrinterName; for example " n/a " trims to "n/a" and yields "".
            if (ConfigFileHandler.PrinterName != null && ConfigFileHandler.PrinterName.Trim() != "n/a")
            {
                this.PrinterName = ConfigFileHandler.PrinterName;
            }
            else
            {
                this.PrinterName = "";
            }
            // Both LED flags already default to false, so these assignments match the stored value
            // and raise no notification; they only make the starting state explicit.
            this.Lan_led = false;
            this.Engine_led = false;
            _instance = this;
            // Wraps a new empty ObservableCollection and adds two blank NetworkInterfaceInfo
            // entries, so the collection already holds two items before any network query has run.
            this.NetworkInterfaces = new ObservableCollectionEx<NetworkInterfaceInfo>(new ObservableCollection<NetworkInterfaceInfo>())
            {
                new NetworkInterfaceInfo(),
                new NetworkInterfaceInfo()
            };

            //Monitor Job progres for GUI
            MainController.PrintManagerSM.PrintStateChanged += (MainController.PrintManagerSM.PrintStateID id) =>
              {
                  // IsPrinting becomes true when a job enters Transfering and false only on
                  // Discard or Error; every other state leaves it as it was, so it keeps its value
                  // through the intermediate states of a job.
                  if (id == MainController.PrintManagerSM.PrintStateID.Transfering)
                      this.IsPrinting = true;
                  if (id == MainController.PrintManagerSM.PrintStateID.Discard || id ==
                      MainController.PrintManagerSM.PrintStateID.Error)
                      this.IsPrinting = false;
              };
        }

        public void updateOpModeAndFeedStat()
        {
        }

        /// <summary>
        /// Blocks the calling thread until the user answers a Yes/No box, returning true only for
        /// Yes. The shutdown dialog is switched off for the duration of the question and switched
        /// back on afterwards only if it was loaded beforehand.
        /// </summary>
        public bool askForUserConfirmation(string message)
        {
            // Captured on the UI thread before the dialog is switched off, because after the
            // switch IsLoaded no longer tells whether it had been open.
            bool origstate = false;
            Window1.instance.UIThread(() =>
            {
                origstate = Window1.instance.shutdownDialog.IsLoaded;
            });

            bool val = false;
            Window1.instance.UIThread(() =>
            {
                Window1.instance.switchShutdownDialog(false);
            });

            Thread.Sleep(1000);

            // ShowSync waits for the answer on this thread; any result other than Yes leaves val
            // false.
            if (MetroMessageBox.ShowSync(Window1.instance, message, Properties.LocalStrings.Confirmation, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                val = true;
            }
            else
            {
                val = false;
            }

            // A shutdown dialog that was not loaded before the question stays closed, so the
            // question never opens it by itself.
            if (origstate)
            {
                Window1.instance.UIThread(() =>
                {
                    Window1.instance.switchShutdownDialog(true);
                });
            }

            return val;
        }

        /// <summary>
        /// Disabling keeps the button on screen but stops it taking clicks through IsHitTestVisible
        /// and dims it to CompositeButton.OpacityDisabledValue; enabling reverses both.
        /// </summary>
        public void enableStopButton(bool enabled)
        {
            Window1.instance.UIThread(() =>
            {
                Window1.instance.stopPrintingButton.IsHitTestVisible = enabled;
                Window1.instance.stopPrintingButton.Opacity = enabled ? CompositeButton.OpacityEnabledValue : CompositeButton.OpacityDisabledValue;
            });
        }

        /// <summary>
        /// mode defaults to Pause, so a call that omits it resets the button to the pause caption
        /// and icon, whether it is being enabled or disabled.
        /// </summary>
        public void enablePauseButton(bool enabled, PauseButtonState mode = PauseButtonState.Pause)
        {
            // Recorded on the calling thread before the UI work is dispatched, and recorded even
            // when enabled is false, so it holds the last mode requested rather than whether the
            // button can be clicked.
            CurrentPauseButtonState = mode;
            Window1.instance.UIThread(() =>
            {
                Window1.instance.pausePrintingButton.IsHitTestVisible = enabled;
                Window1.instance.pausePrintingButton.Opacity = enabled ? CompositeButton.OpacityEnabledValue : CompositeButton.OpacityDisabledValue;

                // Any value other than Recover or Continue falls through to the default pause
                // caption and icon. Each call builds a new BitmapImage from a relative pack URI
                // into this assembly's resources.
                switch (mode)
                {
                    case PauseButtonState.Recover:
                        Window1.instance.pausePrintingButton.Text = Properties.LocalStrings.Recover;
                        Window1.instance.pausePrintingButton.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Liberty;component/New_Icons/resume.PNG", System.UriKind.Relative));
                        break;
                    case PauseButtonState.Continue:
                        Window1.instance.pausePrintingButton.Text = Properties.LocalStrings.Continue;
                        Window1.instance.pausePrintingButton.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Liberty;component/New_Icons/resume.PNG", System.UriKind.Relative));
                        break;
                    default:
                        Window1.instance.pausePrintingButton.Text = Properties.LocalStrings.Pause_Printing;
                        Window1.instance.pausePrintingButton.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Liberty;component/New_Icons/pause.PNG", System.UriKind.Relative));
                        break;
                }
            });
        }

        public void showWaitingForApplicator(bool enabled)
        {
        }

        /// <summary>
        /// Uses the same hit-test and opacity pattern as enableStopButton, applied to the restart
        /// button.
        /// </summary>
        public void enableRestartButton(bool enabled)
        {
            Window1.instance.UIThread(() =>
            {
                Window1.instance.restartPrintingButton.IsHitTestVisible = enabled;
                Window1.instance.restartPrintingButton.Opacity = enabled ? CompositeButton.OpacityEnabledValue : CompositeButton.OpacityDisabledValue;
            });
        }

        /// <summary>
        /// Toggles the four menu buttons, the notification bar and the language combo box as one
        /// group. The notification bar is both disabled and faded to 0.6 opacity, while the
        /// language box only stops taking clicks and keeps its look.
        /// </summary>
        public void enableMenuButtons(bool enable)
        {
            Window1.instance.UIThread(() =>
            {
                if (enable == true)
                {
                    Window1.instance.paperHandlingButton.enable();
                    Window1.instance.labelManagementButton.enable();
                    Window1.instance.maintenanceButton.enable();
                    Window1.instance.statisticsButton.enable();
                    Window1.instance.NotificationBar.IsEnabled = true;
                    Window1.instance.NotificationBar.Opacity = 1.0;
                    Window1.instance.LanguageChangeComboBox.IsHitTestVisible = true;
                }
                else
                {
                    Window1.instance.paperHandlingButton.disable();
                    Window1.instance.labelManagementButton.disable();
                    Window1.instance.maintenanceButton.disable();
                    Window1.instance.statisticsButton.disable();
                    Window1.instance.NotificationBar.IsEnabled = false;
                    Window1.instance.NotificationBar.Opacity = 0.6;
                    Window1.instance.LanguageChangeComboBox.IsHitTestVisible = false;
                }
            });
        }

        /// <summary>
        /// Touches only the paper-handling button, so it can bring that one entry back while the
        /// other menu buttons stay disabled after enableMenuButtons(false).
        /// </summary>
        public void enablePaperHandlingButton(bool enable)
        {
            Window1.instance.UIThread(() =>
            {
                if (enable == true)
                {
                    Window1.instance.paperHandlingButton.enable();
                }
                else
                {
                    Window1.instance.paperHandlingButton.disable();
                }
            });
        }

        /// <summary>
        /// Shows the job area together with the stop, pause and restart buttons, but leaves all
        /// three dimmed and unclickable. Callers must enable them afterwards with enableStopButton,
        /// enablePauseButton and enableRestartButton. The pause caption is reset to Pause_Printing
        /// here, but its icon is left as it was.
        /// </summary>
        public void showPrintControls()
        {
            try
            {
                Window1.instance.UIThread(() =>
                {
                    Window1.instance.PrintInfoGrid.Visibility = Visibility.Visible;
                    Window1.instance.CurrentJob_label.Visibility = Visibility.Visible;
                    Window1.instance.jobDescriptorInfoLabel.Visibility = Visibility.Visible;
                    // The simulator panel is shown only in simulator mode, while hidePrintControls
                    // hides it in every case.
                    if (ConfigFileHandler.inSimulatorMode)
                    {
                        Window1.instance.SimulatorPanel.Visibility = Visibility.Visible;
                    }
                    Window1.instance.stopPrintingButton.Visibility = Visibility.Visible;
                    Window1.instance.stopPrintingButton.IsHitTestVisible = false;
                    Window1.instance.stopPrintingButton.Opacity = CompositeButton.OpacityDisabledValue;
                    Window1.instance.pausePrintingButton.Visibility = Visibility.Visible;
                    Window1.instance.pausePrintingButton.IsHitTestVisible = false;
                    Window1.instance.pausePrintingButton.Opacity = CompositeButton.OpacityDisabledValue;
                    Window1.instance.pausePrintingButton.Text = Properties.LocalStrings.Pause_Printing;
                    Window1.instance.restartPrintingButton.Visibility = Visibility.Visible;
                    Window1.instance.restartPrintingButton.IsHitTestVisible = false;
                    Window1.instance.restartPrintingButton.Opacity = CompositeButton.OpacityDisabledValue;
                });
            }
            catch (Exception ex)
            {
                log.Debug("Error in showPrintControls, Ex: ", ex);
            }
        }
        /// <summary>
        /// Hides the print area, the three job buttons and the job preview image. The preview image
        /// is not made visible again by showPrintControls.
        /// </summary>
        public void hidePrintControls()
        {
            try
            {
                Window1.instance.UIThread(() =>
                {
                    Window1.instance.PrintInfoGrid.Visibility = Visibility.Hidden;
                    Window1.instance.CurrentJob_label.Visibility = Visibility.Hidden;
                    Window1.instance.jobDescriptorInfoLabel.Visibility = Visibility.Hidden;
                    Window1.instance.SimulatorPanel.Visibility = Visibility.Hidden;
                    Window1.instance.jobDescriptorInfoLabel.Visibility = Visibility.Hidden;
                    Window1.instance.stopPrintingButton.Visibility = Visibility.Hidden;
                    Window1.instance.pausePrintingButton.Visibility = Visibility.Hidden;
                    Window1.instance.restartPrintingButton.Visibility = Visibility.Hidden;
                    Window1.instance.jobPreviewImage.Visibility = Visibility.Hidden;
                });
            }
            catch (Exception ex)
            {
                log.Debug("Error in showPrintControls, Ex: ", ex);
            }
        }
        /// <summary>
        /// Maps paper presence to a text and a Status. Not fed gives the no-paper text with
        /// Warning; fed gives the loaded text with Ready, or with Busy when exitsensor is also
        /// true, so setPaperStatus(true, true) yields loaded plus Busy. It writes through Instance,
        /// which is this same object once construction has finished.
        /// </summary>
        public void setPaperStatus(bool fed, bool exitsensor = false)
        {
            if (fed)
                Instance.PaperStatusText = Properties.LocalStrings.Paper_status_Paper_loaded;
            else
                Instance.PaperStatusText = Properties.LocalStrings.Paper_status_There_is_no_paper;

            if (fed)
            {
                if (exitsensor)
                {
                    Instance.paperStatus = Status.Busy;
                }
                else
                {
                    Instance.paperStatus = Status.Ready;
                }
            }
            else
            {
                Instance.paperStatus = Status.Warning;
            }
        }

        /// <summary>
        /// Pinched gives Ready and Under_head gives Busy, both with the loaded text; Not_present
        /// gives Warning with the no-paper text. Any other PaperStatus value sets the no-paper text
        /// but leaves paperStatus unchanged, because the switch has no default branch.
        /// </summary>
        public void setPaperStatus(MainController.PaperManager.PaperStatus status)
        {
            if (status == MainController.PaperManager.PaperStatus.Pinched || status == MainController.PaperManager.PaperStatus.Under_head)
                Instance.PaperStatusText = Properties.LocalStrings.Paper_status_Paper_loaded;
            else
                Instance.PaperStatusText = Properties.LocalStrings.Paper_status_There_is_no_paper;

            switch (status)
            {
                case MainController.PaperManager.PaperStatus.Pinched:
                    Instance.paperStatus = Status.Ready;
                    break;
                case MainController.PaperManager.PaperStatus.Under_head:
                    Instance.paperStatus = Status.Busy;
                    break;
                case MainController.PaperManager.PaperStatus.Not_present:
                    Instance.paperStatus = Status.Warning;
                    break;
            }
        }

        /// <summary>
        /// Shows a blocking standard WPF MessageBox rather than the MetroMessageBox used elsewhere,
        /// and returns true only when the user picks Yes.
        /// </summary>
        public bool disablingApplicatorQuestion()
        {
            if (MessageBoxResult.Yes == MessageBox.Show(Properties.LocalStrings.There_is_job_currently_waiting_for_the,
                  Properties.LocalStrings.Question, MessageBoxButton.YesNo))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Converts a 0–100 percentage into a 0.0–1.0 fraction for the ink properties; for example
        /// 45 becomes 0.45. Dividing by 100.0 keeps the arithmetic floating point, so 45 does not
        /// truncate to 0. Values below 0 or above 100 are dropped and change nothing.
        /// </summary>
        public void setInkLevel(int index, int percentage)
        {
            if (percentage < 0 || percentage > 100)
            {
                return;
            }

            // Index 0 to 4 selects Cyan, Magenta, Yellow, Black1 and Black2 in that order; any
            // other index is ignored.
            switch (index)
            {
                case 0:
                    CyanInkLevel = percentage / 100.0;
                    break;
                case 1:
                    MagentaInkLevel = percentage / 100.0;
                    break;
                case 2:
                    YellowInkLevel = percentage / 100.0;
                    break;
                case 3:
                    Black1InkLevel = percentage / 100.0;
                    break;
                case 4:
                    Black2InkLevel = percentage / 100.0;
                    break;
            }
        }

        /// <summary>
        /// Does nothing unless the configuration reports QA. Otherwise it asks the controller to
        /// retest low ink, reads the ink values, publishes them as fractions, signals
        /// inkLevelUpdated, and then sets or resets isPaperLoaded from the paper-path sensor. Any
        /// exception while reading or parsing is logged at Debug level and ends the update, so
        /// earlier levels stay in place.
        /// </summary>
        public void updateInkLevel()
        {
            try
            {
                if (ConfigFileHandler.hasQA)
                {
                    // controler uses QA and time when last measured
                    try
                    {
                        // A failed retest is logged and the reading below still runs, so a retest
                        // error does not stop the level update.
                        Liberty.CyvoFen.NSControllerOneThread.Instance.GetConsumables().InkRetestLow();
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error while trying to use NSController in inkLevelDisplayOP", ex);
                    }
                    // Parses the controller's cm_ink reply into a map from ink name to a
                    // percentage.
                    Dictionary<string, double> inkLevels = HelperUtils.parseInk(Liberty.CyvoFen.NSControllerOneThread.Instance.readParameterValue("cm_ink", 5, 10000));

                    // Fewer than five entries ends the update without touching any level or
                    // signalling either event, so threads waiting on inkLevelUpdated keep waiting.
                    // With five or more entries, a missing one of the five expected names throws
                    // KeyNotFoundException, which the outer catch logs.
                    if (inkLevels.Count < 5)
                    {
                        return;
                    }
                    // A zero entry is only logged; the zero still flows into its level below, so
                    // that tank shows 0.0.
                    foreach (KeyValuePair<string, double> entry in inkLevels)
                    {
                        if (entry.Value == 0)
                        {
                            log.Debug("Ink tank is empty or removed: " + entry.Key);
                        }
                    }

                    // Dividing the double by 100 gives a fraction, for example 72.5 becomes 0.725.
                    // The ink levels are all written before inkLevelUpdated is set, so a woken
                    // waiter reads the new values.
                    Instance.CyanInkLevel = inkLevels["Cyan"] / 100;
                    Instance.MagentaInkLevel = inkLevels["Magenta"] / 100;
                    Instance.YellowInkLevel = inkLevels["Yellow"] / 100;
                    Instance.Black1InkLevel = inkLevels["Black1"] / 100;
                    Instance.Black2InkLevel = inkLevels["Black2"] / 100;

                    // Notification for label preview to be runned
                    inkLevelUpdated.Set();

                    // check state of SeekSensor
                    bool paperPresent = Liberty.CyvoFen.NSControllerOneThread.Instance.getPaperPath().IsPaperPresent();

                    // Added also check of paper status to this function to be sure label preview object has all the correct states
                    if (paperPresent)
                    {
                        // Leaves the manual-reset event signalled, so every thread waiting for
                        // paper is released until a later update finds none and resets it.
                        GUIInterface.isPaperLoaded.Set();
                    }
                    else
                    {
                        GUIInterface.isPaperLoaded.Reset();
                    }
                }
            }
            catch (Exception ex)
            {
                log.Debug("Error while trying to update Ink level, Ex:", ex);
            }
        }

        /// <summary>
        /// Declared async void, so callers get no task to wait on. It queries the interfaces once,
        /// then subscribes AddressChangedCallback to NetworkChange.NetworkAddressChanged. If the
        /// first query throws, the subscription line is skipped, so no later address change is
        /// tracked, and the error is logged and shown in a message box.
        /// </summary>
        public async void StartLanStateMonitor()
        {
            // The exception is kept in a local and shown after the try/catch, so the message box
            // is awaited outside the exception handler.
            Exception caughtException = null;
            try
            {
                NetworkInterfaceInformer.Instance.queryNetworkInterfaces();

                NetworkChange.NetworkAddressChanged += new NetworkAddressChangedEventHandler(AddressChangedCallback);
                log.Debug("LanStateMonitor started...");
            }
            catch (Exception exception)
            {
                caughtException = exception;
                log.Debug(exception.ToString() + "\r\n" + exception.StackTrace);
            }

            if (caughtException != null)
            {
                await MetroMessageBox.Show(Window1.instance, Properties.LocalStrings.StartLanStateMonitor_exception + caughtException.ToString(), Properties.LocalStrings.ERROR, MessageBoxButton.OK);
            }

        }

        /// <summary>
        /// Raised by NetworkChange each time an address changes, not necessarily on the UI thread,
        /// and re-queries every interface. A failure is logged and reported in an error box, but
        /// the subscription stays in place for later changes.
        /// </summary>
        private async void AddressChangedCallback(object sender, EventArgs e)
        {
            Exception caughtException = null;
            try
            {
                NetworkInterfaceInformer.Instance.queryNetworkInterfaces();
            }
            catch (Exception exception)
            {
                caughtException = exception;
                log.Debug(exception.ToString() + "\r\n" + exception.StackTrace);
            }

            if (caughtException != null)
            {
                await MetroMessageBox.Show(Window1.instance, Properties.LocalStrings.UpdateLANstatus_exception_caught + caughtException.ToString(), Properties.LocalStrings.ERROR, MessageBoxButton.OK);
            }
        }


        /// <summary>
        /// WPF treats the empty name as "all properties changed", so every binding on this object
        /// re-reads its source, and computed getters such as currentStateStringByEngine and
        /// RollMode run again.
        /// </summary>
        public void updateAll() // notify PropertyChanged always with an empty string updates everything
        {
            NotifyPropertyChanged(string.Empty);
        }

        private string _firmwareVersion;
        public string firmwareVersion
        {
            get
            {
                return this._firmwareVersion;
            }
            set
            {
                // Notifies only when the text differs, so writing the same firmware string again
                // raises no binding update.
                if (!value.Equals(this._firmwareVersion))
                {
                    this._firmwareVersion = value;
                    this.NotifyPropertyChanged("firmwareVersion");
                }
            }
        }

        

        MainController.PrintManagerSM.PrintStateID _currentJobState;
        public MainController.PrintManagerSM.PrintStateID currentJobState
        {
            get
            {
                return this._currentJobState;
            }
            set
            {
                // For an enum, Equals compares the underlying values, so assigning the current job
                // state again does nothing.
                if (!value.Equals(this._currentJobState))
                {
                    this._currentJobState = value;
                    this.NotifyPropertyChanged("currentJobState");
                }
            }
        }

        private string _currentJobStateText;
        public string currentJobStateText
        {
            get
            {
                return this._currentJobStateText;
            }
            set
            {
                // Follows the same change-only pattern as the other string properties here: the
                // new value is compared with Equals before it is stored.
                if (!value.Equals(this._currentJobStateText))
                {
                    this._currentJobStateText = value;
                    this.NotifyPropertyChanged("currentJobStateText");
                }
            }
        }

        /// <summary>
        /// -1 means that no batch timeout is pending; every negative input collapses to -1.
        /// </summary>
        int _currentBatchTimeout = -1;
        /// <summary>
        /// Taken by both the getter and the setter of currentBatchTimeout, so the comparison and
        /// the update of the timeout, its string and the waiting flag run as one step for those
        /// callers.
        /// </summary>
        object batchSyncLock = new object();
        public int currentBatchTimeout
        {
            get
            {
                lock (this.batchSyncLock)
                {
                    return this._currentBatchTimeout;
                }
            }
            // A non-negative value such as 30 stores 30, sets the string to "30" and sets
            // waitingForBatchTimeout to true; -5 stores -1, clears the string and sets the flag to
            // false. Assigning the current value again changes nothing.
            set
            {
                lock (this.batchSyncLock)
                {
                    if (value != this._currentBatchTimeout)
                    {
                        if (value >= 0)
                        {
                            this.currentBatchTimeoutString = "" + value;
                            this._currentBatchTimeout = value;
                            this.waitingForBatchTimeout = true;
                        }
                        else
                        {
                            this.currentBatchTimeoutString = "";
                            this._currentBatchTimeout = -1;
                            this.waitingForBatchTimeout = false;
                        }
                        // currentBatchTimeoutString is an auto-property with no notification of
                        // its own, so this call is what refreshes its bindings;
                        // waitingForBatchTimeout notifies through its own setter.
                        this.NotifyPropertyChanged("currentBatchTimeoutString");
                    }
                }
            }
        }

        public string currentBatchTimeoutString { get; set; }

        bool _waitingForBatchTimeout;
        public bool waitingForBatchTimeout
        {
            get
            {
                return this._waitingForBatchTimeout;
            }
            set
            {
                if (value != this._waitingForBatchTimeout)
                {
                    this._waitingForBatchTimeout = value;
                    this.NotifyPropertyChanged("waitingForBatchTimeout");
                }
            }
        }

        //New property for Liberty GUI
        private bool _isOverlayBusy;
        /// <summary>
        /// Change-only notification like most properties here; a repeated true or false raises
        /// nothing.
        /// </summary>
        public bool isOverlayBusy
        {
            get
            {
                return this._isOverlayBusy;
            }
            set
            {
                if (!value.Equals(this._isOverlayBusy))
                {
                    this._isOverlayBusy = value;
                    this.NotifyPropertyChanged("isOverlayBusy");
                }
            }
        }

        private bool _isShutdownOverlayBusy;
        public bool isShutdownOverlayBusy
        {
            get
            {
                return this._isShutdownOverlayBusy;
            }
            set
            {
                if (!value.Equals(this._isShutdownOverlayBusy))
                {
                    this._isShutdownOverlayBusy = value;
                    this.NotifyPropertyChanged("isShutdownOverlayBusy");
                }
            }
        }

        private string _CurrentShutdownOperation;
        /// <summary>
        /// The operation text is compared with Equals, so repeating the same step text raises no
        /// notification.
        /// </summary>
        public string CurrentShutdownOperation
        {
            get
            {
                return this._CurrentShutdownOperation;
            }
            set
            {
                if (!value.Equals(this._CurrentShutdownOperation))
                {
                    this._CurrentShutdownOperation = value;
                    this.NotifyPropertyChanged("CurrentShutdownOperation");
                }
            }
        }

        /// <summary>
        /// Starts at -1 before any assignment.
        /// </summary>
        int _currentLanguage = -1;

        public int CurrentLanguage
        {
            get
            {
                return this._currentLanguage;
            }
            // Unlike most setters here, CurrentLanguage, availableLanguages and
            // isLanguageSelectionEnabled notify on every assignment, even when the value is
            // unchanged.
            set
            {
                this._currentLanguage = value;
                this.NotifyPropertyChanged("CurrentLanguage");
            }
        }

        /// <summary>
        /// The field is public, and Dictionary is not observable, so adding entries or writing the
        /// field directly never refreshes bindings; only assigning a dictionary through
        /// availableLanguages does.
        /// </summary>
        public Dictionary<string, string> _availableLanguages = new Dictionary<string, string>();


        public Dictionary<string, string> availableLanguages
        {
            get
            {
                return this._availableLanguages;
            }
            set
            {
                this._availableLanguages = value;
                this.NotifyPropertyChanged("availableLanguages");
            }
        }

        bool _isLanguageSelectionEnabled;
        public bool isLanguageSelectionEnabled
        {
            get
            {
                return _isLanguageSelectionEnabled;
            }
            set
            {
                _isLanguageSelectionEnabled = value;
                this.NotifyPropertyChanged("isLanguageSelectionEnabled");
            }
        }

        bool _isPrinting;       

        /// <summary>
        /// Driven mainly by the print-state handler subscribed in the constructor, which sets it on
        /// Transfering and clears it on Discard or Error.
        /// </summary>
        public bool IsPrinting
        {
            get
            {
                return this._isPrinting;
            }
            set
            {
                if(value != this._isPrinting)
                {
                    this._isPrinting = value;
                    this.NotifyPropertyChanged("IsPrinting");
                }
            }
        }

        private string _currentPrintingStateString;
        public string currentPrintingStateString
        {
            get
            {
                return this._currentPrintingStateString;
            }
            set
            {
                if (!value.Equals(this._currentPrintingStateString))
                {
                    this._currentPrintingStateString = value;
                    this.NotifyPropertyChanged("currentPrintingStateString");
                }
            }
        }

        private string _currentPaperStateString;
        public string currentPaperStateString // Always returns current state and ignores value
        {
            get
            {
                // Reads PaperManager's live state on every access, so the stored field only
                // decides whether the setter notifies; assigning any new string makes bindings
                // re-read the live state.
                return MainController.PaperManager.getCurrentState().ToString();
            }
            set
            {
                if (!value.Equals(this._currentPaperStateString))
                {
                    this._currentPaperStateString = value;
                    this.NotifyPropertyChanged("currentPaperStateString");
                }
            }
        }

        /// <summary>
        /// Starts with the translated text for Offline, looked up when the instance is created; the
        /// dictionary must already hold an Offline entry at that point or construction throws.
        /// </summary>
        string _currentEngineStateString = MainController.EngineStatus.translatableStateNamesDict[MainController.EngineStatus.EngineStateID.Offline];
        public string currentEngineStateString
        {
            get
            {
                return this._currentEngineStateString;
            }
            set
            {
                if (!value.Equals(this._currentEngineStateString))
                {
                    this._currentEngineStateString = value;
                    this.NotifyPropertyChanged("currentEngineStateString");
                    // Also notifies currentStateStringByEngine, whose getter derives its text from
                    // the engine state, so the error suffix refreshes together with the state
                    // text.
                    this.NotifyPropertyChanged("currentStateStringByEngine");
                }
            }
        }

        private string _currentStateStringByEngine;
        public string currentStateStringByEngine
        {
            get
            {
                // Computed on every read and never returns the stored field. In the Error state it
                // asks the engine controller for its status and returns it lower-cased after ": ",
                // so a status "OVERHEAT" gives ": overheat"; any other state, or an empty status,
                // gives "". Each notification for this property therefore leads to a controller
                // call when bindings re-read it.
                MainController.EngineStatus.EngineStateID state = MainController.EngineStatus.StateMachine.SMEngineStateInfo.getCurrentState();
                if (state == MainController.EngineStatus.EngineStateID.Error)
                {
                    string engineStatus = Liberty.CyvoFen.NSControllerOneThread.Instance.GetPrintEngineController().GetEngineStatus().ToLower();
                    if(!String.IsNullOrEmpty(engineStatus))
                        return ": " + engineStatus;
                }
                return "";
            }
            set
            {
                if (!value.Equals(this._currentStateStringByEngine))
                {
                    this._currentStateStringByEngine = value;
                    this.NotifyPropertyChanged("currentStateStringByEngine");
                }
            }
        }

        private bool _jobReceiving;
        /// <summary>
        /// Notifies with an empty name, which refreshes every binding on the object, just as
        /// updateAll does, not only this property.
        /// </summary>
        public bool JobReceiving
        {
            get
            {
                return this._jobReceiving;
            }

            set
            {
                if (_jobReceiving != value)
                {
                    _jobReceiving = value;
                    this.NotifyPropertyChanged("");
                }
            }
        }

        IncomingJobState.JobStates _currentIncomingState;
        public IncomingJobState.JobStates currentIncomingState
        {
            // The getter ignores the field and returns IncomingJobState.getState(); the setter
            // only decides when to notify, comparing against the last value assigned here rather
            // than the live state.
            get { return IncomingJobState.getState(); }
            set
            {
                if (!value.Equals(this._currentIncomingState))
                {
                    this._currentIncomingState = value;
                    this.NotifyPropertyChanged("currentIncomingState");
                }
            }
        }

        private string _labelCost;
        public string labelCost
        {
            get
            {
                return this._labelCost;
            }
            set
            {
                if (!value.Equals(this._labelCost))
                {
                    this._labelCost = value;
                    this.NotifyPropertyChanged("labelCost");
                }
            }
        }

        private double _sumKB = 0;
        public double sumKB
        {
            get
            {
                return this._sumKB;
            }
            set
            {
                // sumKB and sentKB start at 0 and notify on change; double.Equals is exact, so
                // even a tiny difference raises a notification.
                if (!value.Equals(this._sumKB))
                {
                    this._sumKB = value;
                    this.NotifyPropertyChanged("sumKB");
                }
            }
        }

        private double _sentKB = 0;
        public double sentKB
        {
            get
            {
                return this._sentKB;
            }
            set
            {
                if (!value.Equals(this._sentKB))
                {
                    this._sentKB = value;
                    this.NotifyPropertyChanged("sentKB");
                }
            }
        }

        private int _lastPrintedLabelIndex;
        public int lastPrintedLabelIndex
        {
            get
            {
                return this._lastPrintedLabelIndex;
            }
            // One assignment updates four bound values: it notifies itself and timeToFinish, then
            // derives remainingLabelCount and labelsPrinted from CurrentJob.jobLength. With
            // jobLength 120 and value 45, remainingLabelCount becomes 75 and labelsPrinted becomes
            // "45 / 120". The stored time text is left as is and only re-read.
            set
            {
                if (!value.Equals(this._lastPrintedLabelIndex))
                {
                    this._lastPrintedLabelIndex = value;
                    this.NotifyPropertyChanged("lastPrintedLabelIndex");
                    this.NotifyPropertyChanged("timeToFinish");
                    this.remainingLabelCount = CurrentJob.jobLength - value;
                    this.labelsPrinted = value.ToString() + " / " + CurrentJob.jobLength.ToString();
                }
            }
        }

        private int _remainingLabelCount;
        public int remainingLabelCount
        {
            get
            {
                return this._remainingLabelCount;
            }
            set
            {
                if (!value.Equals(this._remainingLabelCount))
                {
                    this._remainingLabelCount = value;
                    this.NotifyPropertyChanged("remainingLabelCount");
                }
            }
        }

        private string _paperStatusText;
        public string PaperStatusText
        {
            get
            {
                return this._paperStatusText;
            }
            set
            {
                if (!value.Equals(this._paperStatusText))
                {
                    this._paperStatusText = value;
                    this.NotifyPropertyChanged("PaperStatusText");
                }
            }
        }

        /// <summary>
        /// Shared status scale for paper, cutter, engine and renlarex service states. Values follow
        /// declaration order with Ready as 0, so a Status field with no initializer starts as
        /// Ready.
        /// </summary>
        public enum Status { Ready, Warning, Error, Unknown, Busy };

        /// <summary>
        /// Has no initializer, so paperStatus reads Ready, the enum's zero value, until
        /// setPaperStatus first runs.
        /// </summary>
        private Status _paperStatus;
        public Status paperStatus
        {
            get
            {
                return this._paperStatus;
            }
            set
            {
                if (!value.Equals(this._paperStatus))
                {
                    this._paperStatus = value;
                    this.NotifyPropertyChanged("paperStatus");
                }
            }
        }

        private string _operationModeText;
        public string OperationModeText
        {
            get
            {
                return this._operationModeText;
            }
            set
            {
                if (!value.Equals(this._operationModeText))
                {
                    this._operationModeText = value;
                    this.NotifyPropertyChanged("OperationModeText");
                }
            }
        }

        private MainController.PaperManager.OpMode _operationMode;
        public MainController.PaperManager.OpMode operationMode
        {
            get
            {
                return this._operationMode;
            }
            set
            {
                // Compares the new OpMode with Equals and notifies only when it differs.
                if (!value.Equals(this._operationMode))
                {
                    this._operationMode = value;
                    this.NotifyPropertyChanged("operationMode");
                }
            }
        }

        private string _rollModeText;
        public string RollModeText
        {
            get
            {
                return this._rollModeText;
            }
            set
            {
                if (!value.Equals(this._rollModeText))
                {
                    this._rollModeText = value;
                    this.NotifyPropertyChanged("RollModeText");
                    // Also notifies RollMode, whose getter reads ConfigFileHandler.Roll2roll_mode,
                    // so a change of text makes bindings re-read the configured mode.
                    this.NotifyPropertyChanged("RollMode");
                }
            }
        }

        /// <summary>
        /// Read-only and computed from configuration on each access. It is announced only through
        /// RollModeText's setter or an empty-name notification.
        /// </summary>
        public bool RollMode
        {
            get
            {
                return ConfigFileHandler.Roll2roll_mode;
            }
        }

        private string _cutModeText;
        public string CutModeText
        {
            get
            {
                return this._cutModeText;
            }
            set
            {
                if (!value.Equals(this._cutModeText))
                {
                    this._cutModeText = value;
                    this.NotifyPropertyChanged("CutModeText");
                    // Also notifies CutMode, which reads ConfigFileHandler.PH_CutMode live, so the
                    // cut mode is re-read whenever its text changes.
                    this.NotifyPropertyChanged("CutMode");
                }
            }
        }

        /// <summary>
        /// Initialised explicitly to Ready, which is also the enum's zero value.
        /// </summary>
        private Status _cutterStatus = Status.Ready;
        public Status cutterStatus
        {
            get
            {
                return this._cutterStatus;
            }
            set
            {
                if (!value.Equals(this._cutterStatus))
                {
                    this._cutterStatus = value;
                    this.NotifyPropertyChanged("cutterStatus");
                }
            }
        }

        public int CutMode
        {
            get
            {
                return ConfigFileHandler.PH_CutMode;
            }
        }
        /// <summary>
        /// Passes straight through to PaperManager's static value: the getter reads it live and the
        /// setter writes it there, notifying only when it differs. A change made directly on
        /// PaperManager is therefore not announced to bindings.
        /// </summary>
        public bool startOfJobCut
        {
            get
            {
                return MainController.PaperManager.startOfJobCut;
            }
            set
            {
                if (MainController.PaperManager.startOfJobCut != value)
                {
                    MainController.PaperManager.startOfJobCut = value;
                    this.NotifyPropertyChanged("startOfJobCut");
                }
            }
        }
        /// <summary>
        /// TOFValue, BOFValue and CutterValue use the same pass-through pattern and store the value
        /// as given, sign included.
        /// </summary>
        public int TOFValue
        {
            get
            {
                return MainController.PaperManager.TOFValue;
            }
            set
            {
                if (MainController.PaperManager.TOFValue != value)
                {
                    MainController.PaperManager.TOFValue = value;
                    this.NotifyPropertyChanged("TOFValue");
                }
            }
        }
        public int BOFValue
        {
            get
            {
                return MainController.PaperManager.BOFValue;
            }
            set
            {
                if (MainController.PaperManager.BOFValue != value)
                {
                    MainController.PaperManager.BOFValue = value;
                    this.NotifyPropertyChanged("BOFValue");
                }
            }
        }
        public int CutterValue
        {
            get
            {
                return MainController.PaperManager.CutterValue;
            }
            set
            {
                if (MainController.PaperManager.CutterValue != value)
                {
                    MainController.PaperManager.CutterValue = value;
                    this.NotifyPropertyChanged("CutterValue");
                }
            }
        }
        /// <summary>
        /// Stores the absolute value, so -3 becomes 3, and notifies on every assignment even when
        /// nothing changed.
        /// </summary>
        public int cutNumber
        {
            get
            {
                return MainController.PaperManager.cutNumber;
            }
            set
            {
                MainController.PaperManager.cutNumber = Math.Abs(value);
                this.NotifyPropertyChanged("cutNumber");
            }
        }
        /// <summary>
        /// Exposes PaperManager's MEDOffset divided by 1000 and stores the absolute input
        /// multiplied by 1000. Setting 12 stores 12000, setting -12 also stores 12000, and a stored
        /// 12500 reads back as 12 because integer division truncates.
        /// </summary>
        public int MEDOffset
        {
            get
            {
                return MainController.PaperManager.MEDOffset / 1000;
            }
            set
            {
                if (MainController.PaperManager.MEDOffset != value * 1000)
                {
                    MainController.PaperManager.MEDOffset = Math.Abs(value) * 1000;
                    this.NotifyPropertyChanged("MEDOffset");
                }
            }
        }
        /// <summary>
        /// Uses the same ×1000 scaling and absolute-value rule as MEDOffset.
        /// </summary>
        public int MEDLinerDistance
        {
            get
            {
                return MainController.PaperManager.MEDLinerDistance / 1000;
            }
            set
            {
                if (MainController.PaperManager.MEDLinerDistance != value * 1000)
                {
                    MainController.PaperManager.MEDLinerDistance = Math.Abs(value) * 1000;
                    this.NotifyPropertyChanged("MEDLinerDistance");
                }
            }
        }
        /// <summary>
        /// Unlike the MED properties, it compares against the absolute value, so setting -50 while
        /// 50 is stored changes nothing and raises no notification.
        /// </summary>
        public int ppPreloadLength
        {
            get
            {
                return MainController.PaperManager.ppPreloadLength;
            }
            set
            {
                if (MainController.PaperManager.ppPreloadLength != Math.Abs(value))
                {
                    MainController.PaperManager.ppPreloadLength = Math.Abs(value);
                    this.NotifyPropertyChanged("ppPreloadLength");
                }
            }
        }


        private string _labelsPrinted;
        public string labelsPrinted
        {
            get
            {
                return this._labelsPrinted;
            }
            set
            {
                if (!value.Equals(this._labelsPrinted))
                {
                    this._labelsPrinted = value;
                    this.NotifyPropertyChanged("labelsPrinted");
                }
            }
        }

        private string _timeToFinish;
        public string timeToFinish
        {
            get
            {
                // Substitutes the stored text into the localized seconds template on every read,
                // so bindings get a full phrase and the raw value cannot be read back through this
                // property. lastPrintedLabelIndex also notifies it.
                return String.Format(Properties.LocalStrings.seconds, _timeToFinish);
            }
            set
            {
                if (!value.Equals(this._timeToFinish))
                {
                    this._timeToFinish = value;
                    this.NotifyPropertyChanged("timeToFinish");
                }
            }
        }

        private string _jobDescriptorInfo;
        public string jobDescriptorInfo
        {
            get
            {
                return this._jobDescriptorInfo;
            }
            set
            {
                if (!value.Equals(this._jobDescriptorInfo))
                {
                    this._jobDescriptorInfo = value;
                    this.NotifyPropertyChanged("jobDescriptorInfo");
                }
            }
        }

        private int _jobsInQueue;
        public int jobsInQueue
        {
            get
            {
                return this._jobsInQueue;
            }
            set
            {
                // Notifies only when the queue count changes.
                if (!value.Equals(this._jobsInQueue))
                {
                    this._jobsInQueue = value;
                    this.NotifyPropertyChanged("jobsInQueue");
                }
            }
        }

        /// <summary>
        /// The five ink levels hold fractions of a full tank, written by setInkLevel as 0.0–1.0 or
        /// by updateInkLevel as the parsed percentage divided by 100. Each notifies only on change.
        /// </summary>
        private double _CyanInkLevel;
        public double CyanInkLevel
        {
            get
            {
                return this._CyanInkLevel;
            }
            set
            {
                if (!value.Equals(this._CyanInkLevel))
                {
                    this._CyanInkLevel = value;
                    this.NotifyPropertyChanged("CyanInkLevel");
                }
            }
        }
        private double _MagentaInkLevel;
        public double MagentaInkLevel
        {
            get
            {
                return this._MagentaInkLevel;
            }
            set
            {
                if (!value.Equals(this._MagentaInkLevel))
                {
                    this._MagentaInkLevel = value;
                    this.NotifyPropertyChanged("MagentaInkLevel");
                }
            }
        }
        private double _YellowInkLevel;
        public double YellowInkLevel
        {
            get
            {
                return this._YellowInkLevel;
            }
            set
            {
                if (!value.Equals(this._YellowInkLevel))
                {
                    this._YellowInkLevel = value;
                    this.NotifyPropertyChanged("YellowInkLevel");
                }
            }
        }
        private double _Black1InkLevel;
        public double Black1InkLevel
        {
            get
            {
                return this._Black1InkLevel;
            }
            set
            {
                if (!value.Equals(this._Black1InkLevel))
                {
                    this._Black1InkLevel = value;
                    this.NotifyPropertyChanged("Black1InkLevel");
                }
            }
        }
        private double _Black2InkLevel;
        public double Black2InkLevel
        {
            get
            {
                return this._Black2InkLevel;
            }
            set
            {
                if (!value.Equals(this._Black2InkLevel))
                {
                    this._Black2InkLevel = value;
                    this.NotifyPropertyChanged("Black2InkLevel");
                }
            }
        }

        private bool _isPaperPresent;
        public bool isPaperPresent
        {
            get
            {
                return this._isPaperPresent;
            }
            set
            {
                // Change-only notification; repeated writes of the same presence flag are ignored.
                if (!value.Equals(this._isPaperPresent))
                {
                    this._isPaperPresent = value;
                    this.NotifyPropertyChanged("isPaperPresent");
                }
            }
        }

        private bool _isEngineOnline;
        public bool isEngineOnline
        {
            // Written from CIS_IO_engineOnline whenever the CIS_IO.engineOnline event fires.
            get { return this._isEngineOnline; }
            set
            {
                if (!value.Equals(this._isEngineOnline))
                {
                    this._isEngineOnline = value;
                    this.NotifyPropertyChanged("isEngineOnline");
                }
            }
        }

        void CIS_IO_engineOnline(bool online)
        {
            // Mirrors the flag into isEngineOnline, whose setter raises the notification only on
            // change.
            isEngineOnline = online;
        }

        /// <summary>
        /// Acts only on a change of readiness. The new value is stored, then one of the two
        /// auto-reset events is signalled, so a repeated ready=true neither notifies nor sets
        /// engineIsReady again. Exceptions thrown from binding updates are logged at Debug level
        /// rather than passed back to whatever raised the event.
        /// </summary>
        void EngineStatus_engineReady(bool ready)
        {
            try
            {
                if (isEngineReady != ready)
                {
                    this.isEngineReady = ready;
                    if (ready)
                        engineIsReady.Set();
                    else
                        engineIsNOTReady.Set();
                }
            }
            catch (Exception ex)
            {
                log.Debug(ex);
            }
        }

        /// <summary>
        /// Because the setter is public, assigning it directly skips the event signalling done in
        /// EngineStatus_engineReady, and a later event carrying the same value is then treated as
        /// no change.
        /// </summary>
        private bool _isEngineReady;
        public bool isEngineReady
        {
            get { return this._isEngineReady; }
            set
            {
                if (!value.Equals(this._isEngineReady))
                {
                    this._isEngineReady = value;
                    this.NotifyPropertyChanged("isEngineReady");
                }
            }
        }

        private bool _showClearEngineError;
        public bool showClearEngineError
        {
            get { return this._showClearEngineError; }
            set
            {
                // Change-only notification for whether the clear-engine-error control is offered.
                if (!value.Equals(this._showClearEngineError))
                {
                    this._showClearEngineError = value;
                    this.NotifyPropertyChanged("showClearEngineError");
                }
            }
        }

        private bool _Lan_led;
        public bool Lan_led
        {
            get { return this._Lan_led; }
            set
            {
                // Lan_led and Engine_led start false from the constructor and notify only when
                // toggled.
                if (!value.Equals(this._Lan_led))
                {
                    this._Lan_led = value;
                    this.NotifyPropertyChanged("Lan_led");
                }
            }
        }

        private bool _Engine_led;
        public bool Engine_led
        {
            get { return this._Engine_led; }
            set
            {
                if (!value.Equals(this._Engine_led))
                {
                    this._Engine_led = value;
                    this.NotifyPropertyChanged("Engine_led");
                }
            }
        }

        private string _engineLedStatusLabel;
        public string engineLedStatusLabel
        {
            get
            {
                // Replaces a null backing value with "" on first read and returns it trimmed, so
                // bindings never get null or padding; " Online " reads as "Online". The setter
                // compares against the untrimmed stored text, so assigning "Online" after " Online
                // " still notifies.
                if (this._engineLedStatusLabel == null)
                    this._engineLedStatusLabel = "";

                return this._engineLedStatusLabel.Trim();
            }
            set
            {
                if (!value.Equals(this._engineLedStatusLabel))
                {
                    this._engineLedStatusLabel = value;
                    this.NotifyPropertyChanged("engineLedStatusLabel");
                }
            }
        }

        private string _lanLedStatusLabel;
        /// <summary>
        /// Uses the same null-to-empty and trimming behaviour as engineLedStatusLabel.
        /// </summary>
        public string lanLedStatusLabel
        {
            get
            {
                if (this._lanLedStatusLabel == null)
                    this._lanLedStatusLabel = "";

                return this._lanLedStatusLabel.Trim() ;
            }
            set
            {
                if (!value.Equals(this._lanLedStatusLabel))
                {
                    this._lanLedStatusLabel = value;
                    this.NotifyPropertyChanged("lanLedStatusLabel");
                }
            }
        }

        /// <summary>
        /// Starts as Unknown rather than the enum's zero value, so before any status arrives it
        /// reads Unknown and not Ready.
        /// </summary>
        private Status _engineState = Status.Unknown;
        public Status engineState
        {
            get { return this._engineState; }
            set
            {
                if (!value.Equals(this._engineState))
                {
                    this._engineState = value;
                    this.NotifyPropertyChanged("engineState");
                }
            }
        }

        /// <summary>
        /// Initialised to an empty string, so the first read returns "" rather than null.
        /// </summary>
        private string _entineStatusString = "";
        public string entineStatusString
        {
            get { return this._entineStatusString; }
            set
            {
                if (!value.Equals(this._entineStatusString))
                {
                    this._entineStatusString = value;
                    this.NotifyPropertyChanged("entineStatusString");
                }
            }
        }

        /// <summary>
        /// Has no initializer, so it starts at Ready, the enum's zero value.
        /// </summary>
        private Status _renlarexServiceState;
        public Status renlarexServiceState
        {
            get { return this._renlarexServiceState; }
            set 
            {
                if (!value.Equals(this._renlarexServiceState))
                {
                    this._renlarexServiceState = value;
                    this.NotifyPropertyChanged("renlarexServiceState");
                }
            }
        }
        
        private bool _isMaintenanceActive;
        public bool isMaintenanceActive
        {
            get { return this._isMaintenanceActive; }
            set
            {
                // Notifies only when maintenance is switched on or off.
                if (!value.Equals(this._isMaintenanceActive))
                {
                    this._isMaintenanceActive = value;
                    this.NotifyPropertyChanged("isMaintenanceActive");
                }
            }
        }

        /// <summary>
        /// Filled in the constructor with two placeholder entries; the public setter replaces the
        /// whole collection without any notification.
        /// </summary>
        public ObservableCollectionEx<NetworkInterfaceInfo> NetworkInterfaces { get; set; }

        /// <summary>
        /// Plain auto-property that raises no PropertyChanged.
        /// </summary>
        public bool NetworkInterfaceQuerryDone { get; set; }

        #endregion



    }

}
