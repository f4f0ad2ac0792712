using System.Threading;

namespace Liberty{
    //This class encapsulates an enum which represents the current state of the incoming job - i.e. receiving, parsing, error etc.
    //Using a mutex and a wait/signal system which allows other parts of the sytem to wait for a particular state
    public class IncomingJobState
    {
        //Note that these must be public to be visible.  This class marks a job state - these are for the incoming job
        public enum JobStates {RECIEVING, PARSING, SUBMITING, DONE, ERROR, WAITING_BATCH};
        /// <summary>
        /// Read and written only while holding stateLock in getState and setState; the wait methods
        /// below read it directly.
        /// </summary>
        private static JobStates state;
        //This lock guarantees us thread safety
        private static Mutex stateLock = new Mutex();
        //The state change event is a waitable handle - it allows threads to wait 
        //until it is set and then read to see the desired state is set
        private static ManualResetEvent stateChangeEvent = new ManualResetEvent(false);

        /// <summary>
        /// Returns a snapshot that may be stale as soon as the mutex is released.
        /// </summary>
        public static JobStates getState()
        {
            //lock the mutex
            stateLock.WaitOne();
            JobStates currState = state;
            //release it and return the state
            stateLock.ReleaseMutex();
            return currState;
        }

        /// <summary>
        /// The event is Reset under the lock and Set only after the new value is stored, so a woken
        /// waiter sees the new state. It stays signalled until the next setState, so waiters
        /// compare the state themselves rather than trusting the wake-up.
        /// </summary>
        public static void setState(JobStates newState)
        {
            //lock the mutex
            stateLock.WaitOne();
            //this makes sure no events are signalled during state change
            stateChangeEvent.Reset();
            //set the state to the desired value
            state = newState;
            //release the mutex
            stateLock.ReleaseMutex();
            //set the handle - signals all the threads that are waiting on it
            stateChangeEvent.Set();

            //transfering state to GUIInterface for logging otherwise
            //on the primary thread.
            GUIInterface.Instance.currentIncomingState = newState;
        }

        //Use this to wait for a certain state - forces waiting until the correct state is hit
        public static void waitForState(JobStates desiredState)
        {
            // Returns at once if the state already matches. Otherwise it blocks with no timeout.
            while (state != desiredState)
                stateChangeEvent.WaitOne();
        }

        //Use this to wait for a certain state - or an error state - forces waiting until the correct state is hit or an error
        public static JobStates waitForStateOrError(JobStates desiredState)
        {
            // The caller compares the returned value against ERROR to tell which condition ended
            // the wait.
            while (state != desiredState && state != JobStates.ERROR)
                stateChangeEvent.WaitOne();

            return state;
        }
    }
}
