using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows.Threading;

namespace Liberty
{
    /// <summary>
    /// An ObservableCollection that may be changed from background threads while it is bound: each
    /// CollectionChanged handler that belongs to a dispatcher object (a bound view) is called on
    /// that object's thread.
    /// </summary>
    public class ObservableCollectionEx<T> : ObservableCollection<T>
    {
        public ObservableCollectionEx()
        {
        }

        /// <summary>
        /// A collection holding the items of source.
        /// </summary>
        public ObservableCollectionEx(ObservableCollection<T> source)
            : base(source)
        {
        }

        public override event NotifyCollectionChangedEventHandler CollectionChanged;

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            NotifyCollectionChangedEventHandler handlers = CollectionChanged;
            if (handlers == null)
            {
                return;
            }
            using (BlockReentrancy())
            {
                foreach (NotifyCollectionChangedEventHandler handler in handlers.GetInvocationList())
                {
                    DispatcherObject owner = handler.Target as DispatcherObject;
                    if (owner != null && !owner.CheckAccess())
                    {
                        owner.Dispatcher.Invoke(DispatcherPriority.DataBind, handler, this, e);
                    }
                    else
                    {
                        handler(this, e);
                    }
                }
            }
        }
    }
}
