using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;

namespace Liberty
{
    /// <summary>
    /// Grants entry in arrival order: each caller queues its thread and proceeds only once it is at
    /// the head of ThreadQueue. Exit must be called by the thread that entered, because Dequeue
    /// removes the head.
    /// </summary>
    public static class QueuedLock
    {
        static readonly object _Qlocker = new object();
        static readonly object _signal = new object();

        public static Queue<Thread> ThreadQueue = new Queue<Thread>();

        public static void Enter()
        {
            // enqueue the thread
            lock (_Qlocker)
                {
                ThreadQueue.Enqueue(Thread.CurrentThread);
                Console.WriteLine("--->enqued thread: " + Thread.CurrentThread.Name);
               }
            // now lock the Monitor to check for its turn
            lock (_signal)
                {
                // the one at the front of the ThreadQueue gets out
                while (!IsCurrentThreadAtHead())
                    {
                    // otherwise, passes the lock onto another thread (thus removing itself from Running state) 
                    // until it receives Pulse signal, in which case Re-Queues itself to the Running state 
                    Console.WriteLine("--->thread starts waiting: " + Thread.CurrentThread.Name);
                    // The 5 s timeout makes a waiter recheck the head even if it never receives a
                    // pulse.
                    Monitor.Wait(_signal, 5000);
                    }
                Console.WriteLine("--->thread entered: " + Thread.CurrentThread.Name);
                }
        }


        private static bool IsCurrentThreadAtHead()
        {
            lock (_Qlocker)
                {
                return Thread.CurrentThread == ThreadQueue.First();
                }
        }

        public static void Exit()
        {
            // dequeue the thread
            lock (_Qlocker)
                {
                ThreadQueue.Dequeue();
                Console.WriteLine("--->thread dequeued: " + Thread.CurrentThread.Name);
               }
        
            lock (_signal)
                {
                Console.WriteLine("--->calling PulseAll, thread: " + Thread.CurrentThread.Name);
                // Every waiter is woken because only the new head may proceed, and a single Pulse
                // could wake a different thread.
                Monitor.PulseAll(_signal);
                Console.WriteLine("--->PulseAll called, thread: " + Thread.CurrentThread.Name);
                }
        }
    }
}
