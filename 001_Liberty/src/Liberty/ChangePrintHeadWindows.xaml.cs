/*
 * Runs the print head replacement wizard. Start launches a background thread, and that thread does
 * all the work. It sends the engine commands on a separate task, then waits on PrintHeadStatus for
 * each stage: released, removed, latch closed and prime finished. After each stage it moves the
 * highlight to the next step label and changes the message. Every UI change is marshalled back to
 * the UI thread. The active step is drawn SteelBlue at full opacity and finished steps DimGray at
 * 0.6. If anything in the sequence throws, the window shows the error state instead of going on.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Liberty.CyvoFen;
using Liberty.Properties;
using log4net;

namespace Liberty
{
    /// <summary>
    /// Interaction logic for ChangePrintHeadWindow.xaml
    /// </summary>
    public partial class ChangePrintHeadWindows 
    {
        private static readonly ILog log = LogManager.GetLogger("Application");

        public ChangePrintHeadWindows()
        {
            InitializeComponent(); 
            HelperUtils.restrictRightButtonClick(this);
            // Binds the XAML to the shared GUIInterface singleton.
            DataContext = GUIInterface.Instance;
            // Starts idle: no progress animation, only Start usable and step 1 dimmed until the
            // process begins.
            progressBar.IsEnabled = false;
            progressBar.IsIndeterminate = false;
            startButton.IsEnabled = true;
            labelStep1.Background = Brushes.DimGray;
            labelStep1.Opacity = 0.6;
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            // button1 plays a different role at each stage (hidden, cancel, Finish or Close), but
            // clicking it always just closes the window; the worker thread is not stopped here.
            Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            
        }

        private void HeadChangeAnimation()
        {

        }


        /// <summary>
        /// Tell thee NSController to start changing the print head.
        /// </summary>
        private void ChangePrintHead()
        {

            // added to change status to normal when a head change is done during a roll to roll job (as new job is not received after replace head)
            if(ConfigFileHandler.Roll2roll_mode)
                MainController.PaperManager.FirePaperStateEvent(MainController.PaperManager.PaperEventID.WentCut, null);

            NSControllerOneThread.Instance.getMaintenanceControl().EnableMaintenance();
            NSControllerOneThread.Instance.sendCommand("ss_goto cap", 1);
            NSControllerOneThread.Instance.getMaintenanceControl().ChangePrintHead();
        }

        private void startButton_Click(object sender, RoutedEventArgs e)
        {
            progressBar.IsEnabled = true;
            progressBar.IsIndeterminate = true;

            // The waits below block for long periods, so they run on their own thread to keep the
            // UI thread responsive.
            System.Threading.Thread worker = new System.Threading.Thread(new System.Threading.ThreadStart(delegate { printheadChange(); }));
            worker.Name = "Paper head change";
            // As a background thread it will not keep the process alive if the application exits
            // mid-change.
            worker.IsBackground = true;
            worker.Start();

            // Hiding Start stops the sequence from being launched a second time.
            startButton.IsEnabled = false;
            startButton.Visibility = Visibility.Hidden;
            labelStep1.Background = Brushes.SteelBlue;
            labelStep1.Opacity = 1.0;
        }

        private void printheadChange()
        {
            try
            {
                log.Debug("Starting print head process");
                DisplayStep1();
                log.Debug("After Display Step 1");
                // The engine commands are started without awaiting their result, so this thread
                // goes straight on to waiting for the released state.
                System.Threading.Tasks.Task.Factory.StartNew(ChangePrintHead);
                log.Debug("After sending ph_release command. Waiting for state....");
                // Each wait passes a limit to waitForState; the latch step gets Int32.MaxValue,
                // the largest possible, because that step waits on the operator.
                PrintHeadStatus.waitForState(PrintHeadStatus.HeadChangeStates.PH_RELEASED, 120);
                log.Debug("Received PH_RELEASED state");
                DisplayStep2();
                PrintHeadStatus.waitForState(PrintHeadStatus.HeadChangeStates.PH_REMOVED, 120);
                // Pauses 10 s (10000 ms) after removal before prompting for the new head.
                System.Threading.Thread.Sleep(10000);
                DisplayStep3();
                // Waits for the operator to close the latch after inserting the new head.
                PrintHeadStatus.waitForState(PrintHeadStatus.HeadChangeStates.LATCH_CLOSED, Int32.MaxValue);
                log.Debug("Received LATCH_CLOSED state");
                DisplayStep4();
                PrintHeadStatus.waitForState(PrintHeadStatus.HeadChangeStates.PRIME_FINISHED, 240);
                DisplayStep5();
                

            }
            catch (Exception e)
            {
                // Any exception from the waits or display steps lands here; it is logged and the
                // UI switches to the error state.
                ApplicationLogger.Error("Error in printheadChange,  ex:" + e.ToString());
                Error();
            }
        }
        
        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            
        }

        private void DisplayStep1()
        {
            // Called from the worker thread, so the updates are marshalled to the UI thread with a
            // synchronous Invoke. The close button is hidden during removal.
            messageBox.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                button1.IsEnabled = false;
                button1.Visibility = Visibility.Hidden;
                startButton.IsEnabled = false;
                messageBox.Text = LocalStrings.The_printer_started_to_remove;
                labelStep1.Background = Brushes.SteelBlue;
                labelStep1.Opacity = 1.0;
            }));
            
        }

        private void DisplayStep2()
        {
            // Step 2 runs on the UI thread through the main window helper; it moves the highlight
            // from step 1 to step 2.
            Window1.instance.UIThread(delegate()
            {
                messageBox.Text = LocalStrings.The_print_head_latch_is_released + LocalStrings.latch_and_remove_the_print_head;
                labelStep1.Background = Brushes.DimGray;
                labelStep2.Background = Brushes.SteelBlue;
                labelStep1.Opacity = 0.6;
                labelStep2.Opacity = 1.0;
            });
           
        }
        private void DisplayStep3()
        {


            Window1.instance.UIThread(delegate()
            {
                // button1 comes back at step 3 so the operator can cancel, as the message
                // suggests, if they only wanted to remove the head.
                button1.IsEnabled = true;
                button1.Visibility = Visibility.Visible;
                messageBox.Text = LocalStrings.Insert_the_new_printhead_then;
                messageBox.Text += LocalStrings.Or_press_cancel_if_you_only_wanted_to;
                labelStep2.Background = Brushes.DimGray;
                labelStep3.Background = Brushes.SteelBlue;
                labelStep2.Opacity = 0.6;
                labelStep3.Opacity = 1.0;
            });
        }

        private void DisplayStep4()
        {
            Window1.instance.UIThread(delegate()
            {
                // button1 is hidden again while the printer fills the new head.
                button1.IsEnabled = false;
                button1.Visibility = Visibility.Hidden;
                messageBox.Text = LocalStrings.The_printer_is_now_filling_the;
                labelStep3.Background = Brushes.DimGray;
                labelStep4.Background = Brushes.SteelBlue;
                labelStep3.Opacity = 0.6;
                labelStep4.Opacity = 1.0;
            });
        }
        private void DisplayStep5()
        {
           
            Window1.instance.UIThread(delegate()
            {
                // On completion button1 becomes Finish, and the progress bar stops its animation
                // and shows full.
                button1.IsEnabled = true;
                button1.Visibility = Visibility.Visible;
                button1.Text =  LocalStrings.Finish;
                messageBox.Text = LocalStrings.The_print_head_change_process_is;
                labelStep4.Background = Brushes.DimGray;
                labelStep3.Opacity = 0.6;
                labelStep4.Opacity = 0.6;
                progressBar.IsIndeterminate = false;
                progressBar.Value = 100;
             });
        }

        private void Error()
        {
            // Error state: button1 becomes Close and the progress bar is stopped at full, so the
            // window can be dismissed.
            Window1.instance.UIThread(delegate()
            {
                button1.IsEnabled = true;
                button1.Visibility = Visibility.Visible;
                button1.Text = LocalStrings.Close;
                messageBox.Text = LocalStrings.Error1;
                labelStep4.Background = Brushes.DimGray;
                labelStep3.Opacity = 0.6;
                labelStep4.Opacity = 0.6;
                progressBar.IsIndeterminate = false;
                progressBar.Value = 100;
            });
        }

        private void ChangePrintHeadWindows_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
           // Marks the double-click as handled so it does not route any further.
           e.Handled=true;
        }

        private void Label5_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove must be called while the left button is down, which this handler
            // guarantees; it lets the window be dragged by this label.
            DragMove();
        }
    }
}
