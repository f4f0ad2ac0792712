using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Controls;
using System.Windows;
using System.ComponentModel;
using System.Collections.Specialized;

namespace Liberty
{
	/// <summary>
    /// Creates a notification bar for the GUI and allows the user to add and remove notifications into the notification bar
	/// </summary>
    public partial class NotificationBar : UserControl
    {
        /// <summary>
        /// Items are appended straight to the queue, bypassing Add, so notificationHashes is not
        /// updated and no duplicate check is made.
        /// </summary>
        public void migrateFromOldInstance(NotificationBar oldInstance)
        {
            foreach (NotificationItem item in oldInstance.NotificationQueue)
            {
                notificationQueue.Add(item);
            }
        }

        /// <summary>
        /// Resolved through the main window on every call, so Window1.instance must be set before
        /// any notification is added or discarded.
        /// </summary>
        public static NotificationBar Instance
        {
            get
            {
                return Window1.instance.NotificationBar;
            }
        }

        public static readonly RoutedEvent NewNotificationEvent = EventManager.RegisterRoutedEvent("NewNotification", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(NotificationBar));

        ObservableCollectionEx<NotificationItem> notificationQueue;
        public ObservableCollectionEx<NotificationItem> NotificationQueue
        {
            get { return notificationQueue; }
        }

        /// <summary>
        /// Holds getHash() of each queued item; Add checks it to reject a second item with the same
        /// description, whatever its title or level.
        /// </summary>
        List<string> notificationHashes;
        object syncLock;

		/// <summary>
		/// An event created when a notification is added to the NotificationBar.
		/// It allows the user to check if a new notification is added.
		/// </summary>
        private void NotificationQueueChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // When the queue is empty (after Clear, for instance), HeaderItem is left unchanged
            // here.
            if (this.notificationQueue.Count > 0)
            {
                // Only additions raise NewNotification; removals and other changes just recompute
                // the header.
                if (e.Action == NotifyCollectionChangedAction.Add)
                {
                    RoutedEventArgs args = new RoutedEventArgs();
                    args.RoutedEvent = NewNotificationEvent;
                    NotificationBackground.RaiseEvent(args);
                }
                // OrderBy is stable and Level is declared ERROR, WARNING, QUERY, INFO, so the most
                // severe item wins and ties go to the earliest queued. Example: queue [INFO a,
                // WARNING b, ERROR c, ERROR d] gives header c.
                ObservableCollection<NotificationItem> ordered = new ObservableCollection<NotificationItem>(this.notificationQueue.OrderBy((NotificationItem i) => i.level));
                data.HeaderItem = ordered.First();
            }
        }

        NotificationBarData data;

        public NotificationBar()
        {
            notificationQueue = new ObservableCollectionEx<NotificationItem>();
            notificationHashes = new List<string>();
            syncLock = new Object();
            // Must follow the queue's creation, because NotificationBarData takes the queue, and
            // precede the handler hookup, because the handler writes data.HeaderItem.
            data = new NotificationBarData(this);
            InitializeComponent();
            NotificationBackground.DataContext = data;
            notificationQueue.CollectionChanged += new NotifyCollectionChangedEventHandler(NotificationQueueChanged);
        }

        private void notificationBackground_MouseDown(object sender, MouseButtonEventArgs e)
        {
        }

		/// <summary>
		/// An event created when the discard button is clicked by a user.This allows the user to 
        /// remove notification in the NotificationBar.
		/// </summary>
        private void DiscardButton_Click(object sender, RoutedEventArgs e)
        {
            if (notificationQueue.Count > 0)
            {
                // Single throws InvalidOperationException when HeaderItem is not in the queue.
                // discard() does nothing for non-discardable errors and warnings.
                notificationQueue.Single(x => x == data.HeaderItem).discard();
            }
        }

        /// <summary>
        /// An event created when the details button is clicked by a user.This allows the user to 
        /// view the details of the notification in the NotificationBar.
        /// </summary>

        private void DetailsButton_Click(object sender, RoutedEventArgs e)
        {
            // The window is given the live queue, so changes made from it apply to this bar;
            // ShowDialog blocks until it closes.
            NotificationDetailsWindow notificationDetailsWindow = new NotificationDetailsWindow(notificationQueue);
            notificationDetailsWindow.ShowDialog();
        }

        public void Add(NotificationItem item)
        {
            // The lock keeps the duplicate check and both additions together when Add is called
            // from several threads.
            lock (syncLock)
            {
                // Example: AddError("A", "disk full") then AddWarning("B", "disk full") keeps only
                // the error.
                if (!notificationHashes.Contains(item.getHash()))
                {
                    notificationQueue.Add(item);
                    notificationHashes.Add(item.getHash());
                }
            }
        }

        public void AddError(String title, String description, Boolean discardable = false)
        {
            this.Add(new NotificationItem(NotificationItem.Level.ERROR, title, description, discardable));
        }

        public void AddWarning(String title, String description, Boolean discardable = false)
        {
            this.Add(new NotificationItem(NotificationItem.Level.WARNING, title, description, discardable));
        }
		
		/// <summary>
		/// Adds a notification message that contains a query with a YES/NO option.The result of the  
		/// option is handled by an external function
		/// </summary>
        public NotificationItem AddQuery(String title,String description,NotificationItem.CallbackFunct Callback)
        {
            // Created non-discardable, but discard() still removes queries because it treats QUERY
            // separately.
            NotificationItem item = new NotificationItem(NotificationItem.Level.QUERY, title, description, false);
            item.QueryCallback = Callback;
            this.Add(item);
            return item;
        }

		/// <summary>
		/// Adds a notification message that contains a query with a YES/NO option. The result of the  
		/// option is returned directly to the caller
		/// The caller is blocked until the option has been selected.
		/// </summary>
        public Boolean AddBlockingQuery(String title, String description)
        {
            NotificationItem item = new NotificationItem(NotificationItem.Level.QUERY, title, description, false);

            // Two events so the index returned by WaitAny tells which answer was given.
            ManualResetEvent positiveBlocker = new ManualResetEvent(false);
            ManualResetEvent negativeBlocker = new ManualResetEvent(false);

            item.QueryCallback = (NotificationItem.QueryResult answer) => {
                if (answer == NotificationItem.QueryResult.YES)
                {
                    positiveBlocker.Set();
                    return true;
                }
                else
                {
                    negativeBlocker.Set();
                    return false;
                }
            };

            // Queued even when a queued item has the same description: Add would drop it, its
            // callback would never run, and the wait below would not end.
            lock (syncLock)
            {
                notificationQueue.Add(item);
                notificationHashes.Add(item.getHash());
            }


            // Blocks the calling thread until answered; the Yes/No clicks that answer it run on
            // the UI thread, so this must be called from another thread.
            if (WaitHandle.WaitAny(new WaitHandle[]{positiveBlocker, negativeBlocker}) == 0) { // ie the "positive" handle is the first to trigger
                return true;
            }
            return false;
        }

		/// <summary>
		/// An event created to allow removal of notification in Notificationbar specified by the description
		/// </summary>
        public void Remove(String description)
        {
            NotificationItem item;
            try
            {
                // Single needs exactly one match; none or several throw InvalidOperationException,
                // caught below, and nothing is removed.
                item = notificationQueue.Single(x => x.description == description);
                if (item != null)
                {
                    this.Remove(item);
                }
            }
            catch (InvalidOperationException) { // There was more than one element in the collection matching, or there was none
            }
            catch (Exception e)
            {
                ApplicationLogger.Error("Error when trying to remove an item from the NotificationBar, ex: " + e.ToString());
            }
        }

        /// <summary>
        /// Allows adding an info message to the NotificationBar.
        /// </summary>
        public void AddInfo(string title, string description)
        {
            // Info messages are always discardable.
            this.Add(new NotificationItem(NotificationItem.Level.INFO, title, description, true));
        }

        /// <summary>
        /// Adds an error message to the Notification bar
        /// </summary>
        /// <param name="title">The title of the message</param>
        /// <param name="description">The body text of the message</param>
        /// <param name="discardable">Can the message be dismissed from the Notification Bar</param>
        /// <param name="timestamp">The event time</param>
        public void AddError(string title, string description, bool discardable, DateTime timestamp)
        {
            this.Add(new NotificationItem(NotificationItem.Level.ERROR, title, description, discardable, timestamp));
        }

        public void AddWarning(string title, string description, bool discardable, DateTime timestamp)
        {
            this.Add(new NotificationItem(NotificationItem.Level.WARNING, title, description, discardable, timestamp));
        }
        public void Remove(NotificationItem item)
        {
            if (notificationQueue.Contains(item))
            {
                notificationQueue.Remove(item);
            }
            // Dropping the hash lets an item with the same description be added again.
            if (notificationHashes.Contains(item.getHash()))
            {
                notificationHashes.Remove(item.getHash());
            }
            // The next Add recomputes the header, so a removed header item is not shown again.
            if (data.HeaderItem == item)
            {
                data.HeaderItem = null;
            }
        }

        public void RemoveAll()
        {
            // Clear raises a Reset with an empty queue, so NotificationQueueChanged leaves
            // HeaderItem as it was.
            notificationQueue.Clear();
            notificationHashes.Clear();
        }
     
        /// <summary>
        /// A NO query response was clicked, remove the displayed query from the notificationqueue.
        /// </summary>
        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            // Acts on the HeaderItem shown, which is the query the user answered.
            NotificationItem item = data.HeaderItem;
            item.QueryCallback(NotificationItem.QueryResult.NO);
            // Checked again because the callback may have changed the queue.
            if (notificationQueue.Count > 0)
            {
                item.discard();
            }
        }

        /// <summary>
        /// A YES query response was clicked, remove the displayed query from the notificationqueue.
        /// </summary>
        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            NotificationItem item = data.HeaderItem;
            item.QueryCallback(NotificationItem.QueryResult.YES);
            if (notificationQueue.Count > 0)
            {
                item.discard();
            }
        }

        /// <summary>
        /// Holds the header item and raises PropertyChanged so bindings to HeaderItem update.
        /// </summary>
        private class NotificationBarData : INotifyPropertyChanged
        {
            NotificationBar notificationBar;

            public ObservableCollectionEx<NotificationItem> Items { get; set; }

            NotificationItem _HeaderItem;
            public NotificationItem HeaderItem 
            { 
                get 
                {
                    return _HeaderItem;
                }
                set 
                {
                    _HeaderItem = value;
                    this.NotifyPropertyChanged("HeaderItem");
                }
            }

            public NotificationBarData(NotificationBar notificationBar)
            {
                this.notificationBar = notificationBar;
                // Shares the bar's queue instance, so Items always shows the current
                // notifications.
                this.Items = notificationBar.notificationQueue;
                
            }

            public event PropertyChangedEventHandler PropertyChanged;
            private void NotifyPropertyChanged(string propertyName)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
            }

        }

    }
}
