using System;
using System.Threading;

namespace Liberty
{
    /// <summary>
    /// One clock for the whole program: subscribers are called once a second (on a pool thread).
    /// </summary>
    public class NotifyDateTime
    {
        private const int TickPeriodMs = 1000;

        private static readonly NotifyDateTime instance = new NotifyDateTime();

        public static NotifyDateTime Instance
        {
            get { return instance; }
        }

        private readonly Timer timer;
        private event EventHandler timerTick;

        private NotifyDateTime()
        {
            timer = new Timer(onTimer, null, TickPeriodMs, TickPeriodMs);
        }

        public void subscribeToTimerTick(EventHandler handler)
        {
            timerTick += handler;
        }

        /// <summary>
        /// Removing a handler that is not subscribed does nothing.
        /// </summary>
        public void unSubscribeToTimerTick(EventHandler handler)
        {
            timerTick -= handler;
        }

        private void onTimer(object state)
        {
            EventHandler handlers = timerTick;
            if (handlers != null)
            {
                handlers(this, EventArgs.Empty);
            }
        }
    }
}
