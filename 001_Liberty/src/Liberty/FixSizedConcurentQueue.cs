using System.Collections.Concurrent;

namespace Liberty
{
    /// <summary>
    /// A concurrent queue that keeps only the newest Limit items: Enqueue drops the oldest ones
    /// beyond it.
    /// </summary>
    public class FixSizedConcurentQueue<T> : ConcurrentQueue<T>
    {
        private readonly object locker = new object();

        public int Limit { get; set; }

        public new void Enqueue(T item)
        {
            base.Enqueue(item);
            lock (locker)
            {
                T dropped;
                while (Count > Limit && TryDequeue(out dropped))
                {
                }
            }
        }
    }
}
