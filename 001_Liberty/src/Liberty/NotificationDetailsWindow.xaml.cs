using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Collections.Specialized;
using System.ComponentModel;
using MahApps.Metro.Controls;
using MahApps.Metro;

namespace Liberty
{
    /// <summary>
    /// Interaction logic for NotificationDetailsWindow.xaml
    /// </summary>
    public partial class NotificationDetailsWindow : MetroWindow
    {
        /// <summary>
        /// Creates a new NotificationDetailsWindow with the notifications received from the NotificationBar
        /// </summary>
        public NotificationDetailsWindow(ObservableCollectionEx<NotificationItem> notifications)
        {
            InitializeComponent();    
            NotificationList.ItemsSource = notifications;
            // Newest notifications first.
            NotificationList.Items.SortDescriptions.Add(new SortDescription("timestamp", ListSortDirection.Descending));
            // The window stays subscribed to the bar's queue while it is open so the list is
            // re-sorted on each change.
            notifications.CollectionChanged += new NotifyCollectionChangedEventHandler(notificationQueue_CollectionChanged);
            Closed += (s, args) => notifications.CollectionChanged -= new NotifyCollectionChangedEventHandler(notificationQueue_CollectionChanged);
        }
        /// <summary>
        /// A CollectionChanged event from the notificationbar. Sort the notifications by time when they are added 
        /// in buttom of the list
        /// </summary>

        private void notificationQueue_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            NotificationList.Items.SortDescriptions.Add(new SortDescription("timestamp", ListSortDirection.Descending));
            // Refresh re-applies the sort after items are added or removed.
            NotificationList.Items.Refresh();
        }
        /// <summary>
        /// Allow the user to remove the selected notification in the notificationbar
        /// </summary>
        private void DiscardButton_Click(object sender, RoutedEventArgs e)
        {
            Button source = sender as Button;
            // Each row's DataContext is its NotificationItem from the ItemTemplate.
            NotificationItem item = source.DataContext as NotificationItem;
            // Non-discardable errors and warnings stay in the list.
            item.discard();
        }

        /// <summary>
        /// Allow the user to remove all of the notification in the notificationbar
        /// </summary>
        private void DiscardAllButton_Click(object sender, RoutedEventArgs e)
        {
            // RemoveAll clears every item, discardable or not, and never runs pending query
            // callbacks.
            NotificationBar.Instance.RemoveAll();
            this.Close();
        }

        /// <summary>
        /// The result of cliking the YES button on query notification is handled by an external function
        /// </summary>
        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            Button source = sender as Button;
            NotificationItem item = source.DataContext as NotificationItem;
            // The window is closed before the callback runs, so a callback that opens UI or blocks
            // does not leave this dialog open.
            this.Close();

            // Runs on the UI thread; for AddBlockingQuery this sets the event that releases the
            // waiting thread.
            item.QueryCallback(NotificationItem.QueryResult.YES);
            item.discard();
        }

        /// <summary>
        /// The result of cliking the NO button on query notification is handled by an external function
        /// </summary>
        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            Button source = sender as Button;
            NotificationItem item = source.DataContext as NotificationItem;

            item.QueryCallback(NotificationItem.QueryResult.NO);
            item.discard();
            
        }
    }
}
