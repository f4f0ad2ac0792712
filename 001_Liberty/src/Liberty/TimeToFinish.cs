using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Liberty
{
    /// <summary>
    /// Estimate of the time left of a job, built of parts that are used up in the order they were
    /// added. While it runs, the clock uses up the parts and the remaining milliseconds are passed
    /// to the update callback once a second. A dynamic part is used up by labels done
    /// (TickDynamic); while isDynamicTimeoutBlocking is set the clock stops at it, so the parts
    /// after it wait for the labels. A label done also ends the parts before its dynamic part.
    /// </summary>
    public class TimeToFinish
    {
        private const int UpdatePeriodMs = 1000;

        private class Part
        {
            public double remaining;
            public readonly double perTick;
            public readonly bool isDynamic;

            public Part(double remaining, double perTick, bool isDynamic)
            {
                this.remaining = remaining;
                this.perTick = perTick;
                this.isDynamic = isDynamic;
            }
        }

        private readonly Action<double> onUpdate;
        private readonly List<Part> parts = new List<Part>();
        private readonly object locker = new object();
        private readonly Stopwatch clock = new Stopwatch();
        private readonly Timer timer;
        private bool started;
        private bool paused;

        public bool isDynamicTimeoutBlocking;

        /// <param name="onUpdate">receives the remaining time in milliseconds</param>
        public TimeToFinish(Action<double> onUpdate)
        {
            this.onUpdate = onUpdate;
            this.timer = new Timer(timerTick, null, Timeout.Infinite, Timeout.Infinite);
        }

        public void Add(StaticTimeout timeout)
        {
            lock (locker)
            {
                parts.Add(new Part(timeout.milliseconds, 0, false));
            }
        }

        public void Add(DynamicTimeout timeout)
        {
            lock (locker)
            {
                parts.Add(new Part(timeout.totalMilliseconds, timeout.perTickMilliseconds, true));
            }
        }

        /// <summary>
        /// Removes every part and stops the clock.
        /// </summary>
        public void Clear()
        {
            lock (locker)
            {
                parts.Clear();
                started = false;
                paused = false;
                clock.Reset();
                timer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        public void Start()
        {
            double remaining;
            lock (locker)
            {
                started = true;
                paused = false;
                clock.Restart();
                timer.Change(UpdatePeriodMs, UpdatePeriodMs);
                remaining = remainingTime();
            }
            onUpdate(remaining);
        }

        /// <summary>
        /// Stops the clock; the time until Resume is not counted.
        /// </summary>
        public void Pause()
        {
            double remaining;
            lock (locker)
            {
                if (!started || paused)
                {
                    return;
                }
                useUpElapsedTime();
                clock.Stop();
                paused = true;
                timer.Change(Timeout.Infinite, Timeout.Infinite);
                remaining = remainingTime();
            }
            onUpdate(remaining);
        }

        public void Resume()
        {
            double remaining;
            lock (locker)
            {
                if (!started || !paused)
                {
                    return;
                }
                paused = false;
                clock.Restart();
                timer.Change(UpdatePeriodMs, UpdatePeriodMs);
                remaining = remainingTime();
            }
            onUpdate(remaining);
        }

        /// <summary>
        /// One label is done: the parts before the first unfinished dynamic part are over, and
        /// that part shrinks by the time of one label.
        /// </summary>
        public void TickDynamic()
        {
            double remaining;
            lock (locker)
            {
                if (started && !paused)
                {
                    useUpElapsedTime();
                }
                int index = parts.FindIndex(p => p.isDynamic && p.remaining > 0);
                if (index < 0)
                {
                    return;
                }
                for (int i = 0; i < index; i++)
                {
                    parts[i].remaining = 0;
                }
                parts[index].remaining = Math.Max(0, parts[index].remaining - parts[index].perTick);
                remaining = remainingTime();
            }
            onUpdate(remaining);
        }

        private void timerTick(object state)
        {
            double remaining;
            lock (locker)
            {
                if (!started || paused)
                {
                    return;
                }
                useUpElapsedTime();
                remaining = remainingTime();
                if (remaining <= 0)
                {
                    timer.Change(Timeout.Infinite, Timeout.Infinite);
                }
            }
            onUpdate(remaining);
        }

        /// <summary>
        /// Takes the time since the last call off the parts, in order, up to a blocking dynamic
        /// part.
        /// </summary>
        private void useUpElapsedTime()
        {
            double elapsed = clock.Elapsed.TotalMilliseconds;
            clock.Restart();
            foreach (Part part in parts)
            {
                if (elapsed <= 0)
                {
                    break;
                }
                if (part.remaining <= 0)
                {
                    continue;
                }
                if (part.isDynamic && isDynamicTimeoutBlocking)
                {
                    break;
                }
                double used = Math.Min(part.remaining, elapsed);
                part.remaining -= used;
                elapsed -= used;
            }
        }

        private double remainingTime()
        {
            double sum = 0;
            foreach (Part part in parts)
            {
                sum += part.remaining;
            }
            return sum;
        }
    }
}
