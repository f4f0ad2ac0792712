using System.Collections.Generic;

namespace Communicator
{
    /// <summary>
    /// Thread-safe priority queue. The lowest priority value comes out first; values of equal
    /// priority come out in the order they were put in.
    /// </summary>
    public class ConcurrentPriorityQueue<TValue, TPriority>
    {
        private readonly SortedDictionary<TPriority, Queue<TValue>> items = new SortedDictionary<TPriority, Queue<TValue>>();
        private readonly object sync = new object();

        public void Enqueue(TValue value, TPriority priority)
        {
            lock (sync)
            {
                Queue<TValue> queue;
                if (!items.TryGetValue(priority, out queue))
                {
                    queue = new Queue<TValue>();
                    items.Add(priority, queue);
                }
                queue.Enqueue(value);
            }
        }

        public bool TryDequeue(out TValue value)
        {
            lock (sync)
            {
                foreach (KeyValuePair<TPriority, Queue<TValue>> entry in items)
                {
                    value = entry.Value.Dequeue();
                    if (entry.Value.Count == 0)
                    {
                        items.Remove(entry.Key);
                    }
                    return true;
                }
                value = default(TValue);
                return false;
            }
        }
    }
}
