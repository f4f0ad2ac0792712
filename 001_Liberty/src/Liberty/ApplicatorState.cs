/*
 * Holds one process-wide applicator state in a static field and lets threads read it, change it,
 * or block until it reaches a given value. Reads, writes and waits take the Monitor on lockingObj:
 * setState stores the new value and wakes all blocked threads with PulseAll, and each waiter
 * rechecks its own condition, so a wake-up for another state puts it back to sleep. The isSpitting
 * and spittingInterrupted flags are plain public statics set and read outside that lock.
 */
using log4net;
using System;
using System.Threading;
namespace Liberty
{
    /// <summary>
    /// Class to keep track of the overall state of the Applicator.
    /// Not currently implemented fully
    /// </summary>
    class ApplicatorState
    {
        public enum ApplicatorStates : int {
            IDLE, //Waiting for a command
            JOB_RECEIVED, //Job has been received successfully and Printed
            LABEL_PRINTED, //Label has just been printed
            LABEL_REMOVED, //Printer is ready for insertion (labeled was removed)
            SPITTING, //The printer is currently printing 12mm of blank tape, in preparation for spit.
            ERROR
        };
        /// <summary>
        /// Starts as IDLE, the enum's first value, since a static enum field defaults to zero.
        /// </summary>
        private static ApplicatorStates state;
        private static Object lockingObj = new Object();
        private static AutoResetEvent stateChangeEvent = new AutoResetEvent(false);

        public static bool isSpitting = false;
        public static bool spittingInterrupted = false;

        private static readonly ILog log = LogManager.GetLogger("Application");


        public static ApplicatorStates getState()
        {
            bool lockTaken = false;
            ApplicatorStates retState;
            try
            {
                // Monitor.Enter sets lockTaken only once the lock is held, so the finally block
                // releases only a lock that was actually taken.
                Monitor.Enter(lockingObj, ref lockTaken);
                retState = state;
            }
            finally { if (lockTaken) Monitor.Exit(lockingObj); }
            return retState;

        }

        /// <summary>
        /// A move from ERROR to IDLE is dropped without notice, so leaving ERROR needs some other
        /// state first; any other change, even to the same state, wakes every waiter.
        /// </summary>
        public static void setState(ApplicatorStates newState)
        {
            // dont go back from error to idle
            if ((state == ApplicatorStates.ERROR) && (newState == ApplicatorStates.IDLE))
                return;
            try
            {
                Monitor.Enter(lockingObj);
                log.Debug(Thread.CurrentThread.Name + " in JobState setState: changing state to " + newState);
                state = newState;
                log.Debug(Thread.CurrentThread.Name + " in JobState setState: signalling ..." + newState);
                Monitor.PulseAll(lockingObj);
            }
            finally
            {
                Monitor.Exit(lockingObj); 
            }
        }

        public static void waitForState(ApplicatorStates desiredState)
        {
            try
            {
                Monitor.Enter(lockingObj);
                log.Debug(Thread.CurrentThread.Name + " in JobState waitForState: " + desiredState);
                // A loop rather than one Wait, because PulseAll wakes waiters on any state change;
                // Wait gives up the lock while asleep and retakes it before the recheck. There is
                // no timeout, so this blocks until a matching setState.
                while (state != desiredState)
                {
                    log.Debug(Thread.CurrentThread.Name + " JobState waiting for state in loop: " + desiredState);
                    Monitor.Wait(lockingObj);
                }
                log.Debug(Thread.CurrentThread.Name + "loop finisehd, received state: " + desiredState);
            }
            finally
            {
                Monitor.Exit(lockingObj);
                log.Debug(Thread.CurrentThread.Name + " Monitor closed: ");
            }
            
        }

        /// <summary>
        /// Same wait, but ERROR also ends it; the returned state tells the caller which of the two
        /// it got.
        /// </summary>
        public static ApplicatorStates waitForStateOrError(ApplicatorStates desiredState)
        {
            try
            {
                Monitor.Enter(lockingObj);
                log.Debug(Thread.CurrentThread.Name + " JobState  in waitForState: " + desiredState);
                while (state != desiredState && state != ApplicatorStates.ERROR)
                {
                    log.Debug(Thread.CurrentThread.Name + " JobState waiting for state in loop: " + desiredState);
                    Monitor.Wait(lockingObj);
                }
                log.Debug(Thread.CurrentThread.Name + " JobState loop finisehd, received state: " + desiredState);
            }
            finally
            {
                Monitor.Exit(lockingObj);
                log.Debug(Thread.CurrentThread.Name + " Monitor closed: ");
            }
            return state;
        }
    }
}
