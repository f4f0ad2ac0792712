using System;
using System.Windows.Threading;

namespace Liberty
{
    /// <summary>
    /// Runs code on the thread of a window or control, from whatever thread the caller is on.
    /// </summary>
    public static class ControlExtensions
    {
        /// <summary>
        /// Runs the code at once when called on the target's thread; otherwise queues it there and
        /// returns without waiting.
        /// </summary>
        public static void UIThread(this DispatcherObject target, Action code)
        {
            if (target.CheckAccess())
            {
                code();
            }
            else
            {
                target.Dispatcher.BeginInvoke(code);
            }
        }

        /// <summary>
        /// Runs the code on the target's thread and returns when it has run.
        /// </summary>
        public static void UIThreadSync(this DispatcherObject target, Action code)
        {
            if (target.CheckAccess())
            {
                code();
            }
            else
            {
                target.Dispatcher.Invoke(code);
            }
        }
    }
}
