/*
 * Provides one shared message window. Instance creates it lazily on the application dispatcher.
 * showPanel sets the text and shows the panel. When a wait handle is supplied, a BackgroundWorker
 * waits for either that handle or the timeout, then hides the panel and re-enables the menu
 * buttons. A per-run cancel event ends the wait without hiding anything. isEnabled lets callers
 * suppress the panel temporarily, and shouldBeVisible lets it be shown again later.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using log4net;
using System.Threading;

namespace Liberty
{
	/// <summary>
	/// Interaction logic for MessagePanel.xaml
	/// </summary>
	public partial class MessagePanel
	{
	    private static readonly ILog log = LogManager.GetLogger("Application");

	    /// <summary>
	    /// Records whether a caller wants the panel shown, so restoreTempHidden knows whether to
	    /// show it again.
	    /// </summary>
	    private bool shouldBeVisible = false;
        private BackgroundWorker bgworker = null;
        private WaitHandle hideWindowTrigger = null;
	    /// <summary>
	    /// -1 is an infinite wait for WaitHandle.WaitAny.
	    /// </summary>
	    private int timeout = -1;
	    /// <summary>
	    /// Signalled to make the running worker return without hiding the panel; it is replaced for
	    /// every run.
	    /// </summary>
	    private ManualResetEvent cancelWait = null;


        /// <summary>
        /// Guards only _isEnabled.
        /// </summary>
        private static object synclock = new object();
        private string message
        {
            set
            {
                // Text can be set from any thread; the write is marshalled to the panel's UI
                // thread.
                Instance.UIThread(delegate
                {
                    Instance.MessageText.Text = value;
                });
            }
        }

        public bool isEnabled
        {
            get
            {
                lock (synclock)
                {
                    return _isEnabled;
                }
            }
            // Acts only on a change of value; turning it off hides the window but keeps
            // shouldBeVisible and any pending trigger.
            set
            {
                bool hideNow = false;
                lock (synclock)
                {
                    if (value != _isEnabled)
                    {
                        _isEnabled = value;
                        hideNow = !value;
                    }
                }
                if (hideNow)
                    hide();
            }
        }

		static MessagePanel _instance;
        
        public static MessagePanel Instance
        {
            get
            {
                if (_instance == null)
                {
                    // Runs the constructor on the UI thread. The constructor stores itself in
                    // _instance, so the value Invoke returns is not used.
                    Application.Current.Dispatcher.Invoke(new Func<MessagePanel>(() => new MessagePanel()));
                }
                return _instance;
            }
        }
		

	    private bool _isEnabled = true;

        private MessagePanel()
		{
			_instance = this;
			InitializeComponent();
            bgworker = new BackgroundWorker();
            bgworker.WorkerSupportsCancellation = true;
            bgworker.DoWork += new DoWorkEventHandler(bgworker_DoWork);
		}

        void bgworker_DoWork(object sender, DoWorkEventArgs e)
        {
            try 
            {
                // Reads the trigger into a local once, so a later showPanel that replaces the
                // field does not change this run's wait.
                WaitHandle trigger = hideWindowTrigger;
                WaitHandle cancel = (WaitHandle)e.Argument;
                if (trigger != null)
                {
                    // A zero-timeout wait resets only an auto-reset event; a manual-reset event
                    // stays signalled.
                    trigger.WaitOne(0); // false the event if it's already true.
                    // Only a cancel stops here, so a timeout hides the panel just as a signal does.
                    if (WaitHandle.WaitAny(new WaitHandle[] { trigger, cancel }, timeout) == 1)
                        return;
                    // hidePanel runs on the UI thread. It still sees this worker as busy, so it
                    // also sets cancelWait and re-enables the menu buttons.
                    Instance.Dispatcher.Invoke(new Action(Instance.hidePanel));
                    GUIInterface.Instance.enableMenuButtons(true);
                }
            }
            catch (Exception ex)
            {
                ApplicationLogger.Error("Error in messagePanel background worker: ex:" + ex);
            }
        }

        public  void showPanel(string message, Window InvokeFrom = null, WaitHandle hideTriggerEvent = null, int timeout = -1 /* default no timeout - wait indefinitely */)
        {
            // While disabled the call is dropped entirely; shouldBeVisible is not set, so
            // restoreTempHidden will not show this message later.
            if (!isEnabled)
                return;

            this.message = message;
            shouldBeVisible = true;
            if (hideTriggerEvent != null)
            {
                hideWindowTrigger = hideTriggerEvent;
                this.timeout = timeout;
                // A previous worker that is still running is cancelled and replaced.
                if (bgworker.IsBusy)
                {
                    // Setting the old cancel event makes its WaitAny return index 1 and exit
                    // quietly. A fresh worker is needed because RunWorkerAsync throws while the
                    // old one is still busy.
                    cancelWait.Set();
                    bgworker = new BackgroundWorker();
                    bgworker.WorkerSupportsCancellation = true;
                    bgworker.DoWork += new DoWorkEventHandler(bgworker_DoWork);
                }
                cancelWait = new ManualResetEvent(false);
                // The new cancel event is passed as the worker argument. Menu buttons stay
                // disabled until the trigger fires, the timeout ends or hidePanel is called.
                bgworker.RunWorkerAsync(cancelWait);
                GUIInterface.Instance.enableMenuButtons(false);
            }
            // Without a trigger the panel stays up until hidePanel is called.
            show(InvokeFrom);
        }

        public void hidePanel()
        {
            // Clearing the intent means a later restoreTempHidden leaves the panel hidden.
            shouldBeVisible = false;
            if (bgworker.IsBusy)
            {
                bgworker.CancelAsync();
                cancelWait.Set();
                hideWindowTrigger = null;
                GUIInterface.Instance.enableMenuButtons(true);
            }
            hide();
        }

        public void hideTemporarily()
        {
            // The isEnabled setter hides only when the value changes; the explicit hide also
            // covers the case where it was already disabled.
            isEnabled = false;
            hide();
        }

        public void restoreTempHidden()
        {
            isEnabled = true;
            if (shouldBeVisible)
                show();
        }

        private void show(Window InvokeFrom=null)
        {
            try
            {
                if (isEnabled)
                {
                    // Uses the caller's window dispatcher when one is given, otherwise the panel's
                    // own.
                    if (InvokeFrom == null)
                        Instance.Dispatcher.Invoke(new Action(Instance.Show));
                    else
                        InvokeFrom.Dispatcher.Invoke(new Action(Instance.Show));
                }
            }
            catch (Exception e)
            {
                log.Debug("Error in showPanel",e);
            }
        }

        private void hide()
        {
            try
            {
                // Calls Hide directly when already on the UI thread, and marshals to it otherwise.
                if (!Dispatcher.CheckAccess())
                    Instance.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, 
                        new Action(base.Hide));
                else
                    base.Hide();
            
            }
            catch (Exception e)
            {
                log.Debug("Error in hidePanel",e);
            }
           
           
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the borderless panel be dragged with the left mouse button.
            DragMove();
        }
	}
}
