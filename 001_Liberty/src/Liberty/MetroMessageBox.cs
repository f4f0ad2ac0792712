/*
 * Shows MahApps Metro message dialogs in place of the WPF MessageBox and turns their answer into a
 * MessageBoxResult. Both entry points fall back to MessageBox.Show when no window is given. They
 * build localized button texts through initMessageBox, hide the MessagePanel while the dialog is
 * up, and map the answer through returnResult. Show is awaitable, while ShowSync blocks its
 * caller. ShowSync uses a wait handle on background threads and a nested dispatcher frame on the
 * UI thread.
 */
using System;
using System.Windows;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Liberty.Keyboard;
using System.Windows.Controls;
using System.Threading.Tasks;
using System.Threading;
using System.Windows.Threading;

namespace Liberty
{
    public static class MetroMessageBox 
    {        
        public static async Task<MessageBoxResult> Show(MetroWindow owner, String Message, String caption = "", MessageBoxButton buttonlayout = MessageBoxButton.OK)
        {
            // Before the main window exists (LibertyConfig.ini is read first), as in ShowSync.
            if (owner == null)
            {
                return MessageBox.Show(Message, caption, buttonlayout);
            }
            try
            {
                MessageDialogStyle dialogstyle;
                MetroDialogSettings mySettings;
                initMessageBox(buttonlayout, out dialogstyle, out mySettings);
                MessagePanel.Instance.hideTemporarily();

                Task<MessageDialogResult> task = null;
                ControlExtensions.UIThreadSync(owner, new Action(() =>
                {
                    task = owner.ShowMessageAsync(caption, Message, dialogstyle, mySettings);
                }));

                // The task is assigned inside the UIThreadSync callback, so this loop polls every
                // 10 ms, at most 200 times (about 2 seconds). If the task is still null, awaiting
                // it throws and the catch returns None.
                int retries = 200;
                while (task == null && retries > 0)
                {
                    Thread.Sleep(10);
                    retries--;
                }

                MessageDialogResult result = await task;
                MessagePanel.Instance.restoreTempHidden();
                return returnResult(result, buttonlayout);
            }
            catch (Exception e)
            {
                ApplicationLogger.Error("Error while evaluating MetroMessageBox, Ex: " + e.ToString());
                return MessageBoxResult.None;
            }
        }

        public static MessageBoxResult ShowSync(MetroWindow window, String message, String caption = "", MessageBoxButton buttonlayout = MessageBoxButton.OK, int timeout = -1)
        {
            if (window == null)
            {
                return MessageBox.Show(message, caption, buttonlayout);
            }
            // While the shutdown dialog is open, no further dialog is shown and None is returned
            // at once.
            if (Window1.isShutdownDialogOpen)
            {
                return MessageBoxResult.None;
            }

            // Negative is the result left when the wait times out, so a timeout reads as No, or as
            // Cancel for OKCancel.
            MessageDialogResult result = MessageDialogResult.Negative;
            MessageDialogStyle dialogstyle;
            MetroDialogSettings mySettings;

            MessagePanel.Instance.hideTemporarily();
            
            if (Thread.CurrentThread.IsBackground) {
                ManualResetEvent mre = new ManualResetEvent(false);
                
                // WPF dialogs must be created on the window's dispatcher thread, so a background
                // caller marshals there. It then blocks on the event until the dialog's
                // continuation sets it.
                window.Dispatcher.Invoke(new Action(() =>
                   {
                       initMessageBox(buttonlayout, out dialogstyle, out mySettings);
                       window.ShowMessageAsync(caption, message, dialogstyle, mySettings).ContinueWith((t) => { 
                            result = t.Result;
                            mre.Set(); }); 
                   }));
                // A timeout of -1 waits forever. After a positive timeout, the method goes on with
                // the Negative result while the dialog may still be open.
                mre.WaitOne(timeout);
            }
            else
            {
                // A plain wait on the UI thread would freeze the dispatcher the dialog needs.
                // PushFrame instead runs a nested message loop until the continuation sets
                // Continue to false.
                var frame = new DispatcherFrame();
                initMessageBox(buttonlayout, out dialogstyle, out mySettings);
                window.ShowMessageAsync(caption, message, dialogstyle, mySettings).ContinueWith((t) => { 
                    result = t.Result; 
                    frame.Continue = false;  
                });
                Dispatcher.PushFrame(frame);
            }
            MessagePanel.Instance.restoreTempHidden();
            return returnResult(result, buttonlayout);
        }

        private static void initMessageBox(MessageBoxButton buttonlayout, out MessageDialogStyle dialogstyle, out MetroDialogSettings settings)
        {
            String affirmative, negative, auxiliary;
            negative = auxiliary = "";
            // Buttons the layout does not use get empty text, and any unlisted layout falls back
            // to a single OK button.
            dialogstyle = MessageDialogStyle.Affirmative;
            switch (buttonlayout)
            {
                case MessageBoxButton.OK:
                    affirmative = Properties.LocalStrings.Ok;
                    break;
                case MessageBoxButton.OKCancel:
                    negative = Properties.LocalStrings.Cancel;
                    affirmative = Properties.LocalStrings.Ok;
                    dialogstyle = MessageDialogStyle.AffirmativeAndNegative;
                    break;
                case MessageBoxButton.YesNo:
                    affirmative = Properties.LocalStrings.Yes;
                    negative = Properties.LocalStrings.No;
                    dialogstyle = MessageDialogStyle.AffirmativeAndNegative;
                    break;
                case MessageBoxButton.YesNoCancel:
                    affirmative = Properties.LocalStrings.Yes;
                    negative = Properties.LocalStrings.No;
                    auxiliary = Properties.LocalStrings.Cancel;
                    dialogstyle = MessageDialogStyle.AffirmativeAndNegativeAndSingleAuxiliary;
                    break;
                default:
                    affirmative = Properties.LocalStrings.Ok;
                    break;

            }
            settings = new MetroDialogSettings()
            {
                AffirmativeButtonText = affirmative,
                NegativeButtonText = negative,
                FirstAuxiliaryButtonText = auxiliary
            };
        }

        private static MessageBoxResult returnResult(MessageDialogResult result, MessageBoxButton buttonlayout)
        {
            switch (result)
            {
                case MessageDialogResult.Affirmative:
                    if (buttonlayout == MessageBoxButton.OK || buttonlayout == MessageBoxButton.OKCancel)
                        return MessageBoxResult.OK;
                    else
                        return MessageBoxResult.Yes;
                // Only the YesNoCancel layout shows an auxiliary button, and it carries the Cancel
                // text.
                case MessageDialogResult.FirstAuxiliary:
                    return MessageBoxResult.Cancel;
                // Negative and any other result map to Cancel for OKCancel and to No otherwise.
                // Example: a Negative answer under YesNoCancel gives No.
                default:
                    if (buttonlayout == MessageBoxButton.OKCancel)
                        return MessageBoxResult.Cancel;
                    return MessageBoxResult.No;
            }
        }
    }
}
