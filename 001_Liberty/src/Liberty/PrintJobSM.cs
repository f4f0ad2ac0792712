/*
 * Tracks one print job's lifecycle in a synchronous state machine and mirrors each transition into
 * a history object and the GUI. The constructor builds a fixed transition table in which every
 * edge runs the same action, then starts the machine in Queued. Callers push events through
 * FireEngineStateEvent, which stores the caller's text on JobStateInfo and fires the event under a
 * lock; the action then records the transition, signals the static jobStateChanged handle and
 * toggles print controls.
 */
using System;
using System.Collections.Generic;
using Appccelerate.StateMachine;
using log4net;
using System.Threading;
using System.Linq;

namespace Liberty
{
    /// <summary>
    /// Each instance owns its own machine and history, but every instance shares the static
    /// jobStateChanged handle and the logger.
    /// </summary>
    public class PrintJobSM
    {
        /// <summary>
        /// A passive machine runs transition actions on the thread that calls Fire, so the history
        /// update and GUI calls happen inside the caller's lock.
        /// </summary>
        PassiveStateMachine<JobStateID, JobEventID> JobStateSM;
        public SMInfo<JobStateID, JobEventID> JobStateInfo;

        public PassiveStateMachine<JobStateID, JobEventID> getJobStateSM()
        {
            return JobStateSM;
        }
        object SMEngineStateLock = new object();

        /// <summary>
        /// An AutoResetEvent releases one waiting thread per Set and then resets, so several
        /// transitions before a wait collapse into one wake-up.
        /// </summary>
        public static AutoResetEvent jobStateChanged = new AutoResetEvent(false);

        public enum JobStateID
        {
            Queued,
            Preparing,
            Transfering,
            Sent,
            Printing,
            Finished,
            Stopped,
            Error,
            Paused,
            Waiting_for_signal,
        }

        /// <summary>
        /// WentQueued has no edge in the table, and WentErrorResolved is accepted only in Error,
        /// where it leads to Preparing just as WentPreparing does.
        /// </summary>
        public enum JobEventID
        {
            WentQueued = 0,
            WentPreparing,
            WentTransfering,
            WentSent,
            WentPrinting,
            WentFinished,
            WentStopped,
            WentError,
            WentErrorResolved,
            WentPaused,
            WentWaiting_for_signal,
        }

        // constructor
        public PrintJobSM()
        {
            JobStateSM = new PassiveStateMachine<JobStateID, JobEventID>("JobStateSM");
            JobStateInfo = new SMInfo<JobStateID, JobEventID>();

            // Most working states accept WentStopped, but no edge leaves Stopped, so it is final
            // for this machine.
            registerSMJobQueueTransition(JobStateID.Queued, JobEventID.WentPreparing, JobStateID.Preparing);
            registerSMJobQueueTransition(JobStateID.Queued, JobEventID.WentWaiting_for_signal, JobStateID.Waiting_for_signal);
            registerSMJobQueueTransition(JobStateID.Queued, JobEventID.WentStopped, JobStateID.Stopped);

            registerSMJobQueueTransition(JobStateID.Waiting_for_signal, JobEventID.WentPreparing, JobStateID.Preparing);
            registerSMJobQueueTransition(JobStateID.Waiting_for_signal, JobEventID.WentError, JobStateID.Error);
            registerSMJobQueueTransition(JobStateID.Waiting_for_signal, JobEventID.WentStopped, JobStateID.Stopped);


            registerSMJobQueueTransition(JobStateID.Preparing, JobEventID.WentTransfering, JobStateID.Transfering);
            registerSMJobQueueTransition(JobStateID.Preparing, JobEventID.WentError, JobStateID.Error);
            registerSMJobQueueTransition(JobStateID.Preparing, JobEventID.WentStopped, JobStateID.Stopped);

            registerSMJobQueueTransition(JobStateID.Transfering, JobEventID.WentSent, JobStateID.Sent);
            registerSMJobQueueTransition(JobStateID.Transfering, JobEventID.WentError, JobStateID.Error);
            registerSMJobQueueTransition(JobStateID.Transfering, JobEventID.WentStopped, JobStateID.Stopped);

            registerSMJobQueueTransition(JobStateID.Sent, JobEventID.WentPrinting, JobStateID.Printing);
            registerSMJobQueueTransition(JobStateID.Sent, JobEventID.WentError, JobStateID.Error);
            registerSMJobQueueTransition(JobStateID.Sent, JobEventID.WentPaused, JobStateID.Paused);
            registerSMJobQueueTransition(JobStateID.Sent, JobEventID.WentStopped, JobStateID.Stopped);

            registerSMJobQueueTransition(JobStateID.Printing, JobEventID.WentFinished, JobStateID.Finished);
            registerSMJobQueueTransition(JobStateID.Printing, JobEventID.WentError, JobStateID.Error);
            registerSMJobQueueTransition(JobStateID.Printing, JobEventID.WentPaused, JobStateID.Paused);
            registerSMJobQueueTransition(JobStateID.Printing, JobEventID.WentStopped, JobStateID.Stopped);

            // Finished can only restart the cycle at Preparing; it has no edge to Stopped or
            // Error.
            registerSMJobQueueTransition(JobStateID.Finished, JobEventID.WentPreparing, JobStateID.Preparing);

            registerSMJobQueueTransition(JobStateID.Error, JobEventID.WentStopped, JobStateID.Stopped);
            registerSMJobQueueTransition(JobStateID.Error, JobEventID.WentErrorResolved, JobStateID.Preparing);
            registerSMJobQueueTransition(JobStateID.Error, JobEventID.WentPreparing, JobStateID.Preparing);

            registerSMJobQueueTransition(JobStateID.Paused, JobEventID.WentPrinting, JobStateID.Printing);
            registerSMJobQueueTransition(JobStateID.Paused, JobEventID.WentStopped, JobStateID.Stopped);

            // Initialize sets Queued as the starting state without running any transition action,
            // so JobStateInfo has no history until the first accepted event.
            JobStateSM.Initialize(JobStateID.Queued);
            JobStateSM.Start();


        }

        private void registerSMJobQueueTransition(JobStateID from, JobEventID evnt, JobStateID to)
        {
            // The lambda captures this edge's source, event and target, so the shared action knows
            // which transition ran without querying the machine.
            JobStateSM.In(from)
                .On(evnt)
                .Goto(to)
                .Execute(() => FireConsequentJobQueueProcess(from, evnt, to));
        }

        /// <summary>
        /// Runs the transition for evnt on the calling thread; an event with no edge from the
        /// current state runs no action and records nothing.
        /// </summary>
        public void FireEngineStateEvent(JobEventID evnt, String additionalInfo = null)
        {

            lock (SMEngineStateLock)
            {
                //Save next status to detect status change and notify GUI.
                if (additionalInfo != null)
                {
                    JobStateInfo.additionalInfo = additionalInfo;
                }
                else
                {
                    // Null is turned into "", so after the first call the setter always sees a
                    // non-null old value and LastInfo holds the previous event's text.
                    JobStateInfo.additionalInfo = "";
                }
                try
                {
                    JobStateSM.Fire(evnt);
                }
                catch (Exception ex)
                {
                    // Exceptions from Fire are logged at debug level and swallowed; the caller
                    // gets no sign that the event failed.
                    log.Debug("Error while firing SM event, Ex:", ex);
                }
            }

        }

        private void FireConsequentJobQueueProcess(JobStateID from, JobEventID evnt, JobStateID currentState)
        {
            try
            {
                JobStateInfo.saveState(from, evnt, currentState);
                // No edge in the table loops back to its own state, so with this table the handle
                // is set on every transition.
                if (from != currentState)
                {
                    jobStateChanged.Set();
                }

                // The switch keys on the event, not the target, so WentPreparing from Queued,
                // Error or Finished all show the print controls.
                switch (evnt)
                {
                    case JobEventID.WentPreparing:
                        GUIInterface.Instance.showPrintControls();
                        break;
                    case JobEventID.WentFinished:
                        GUIInterface.Instance.hidePrintControls();
                        break;
                    case JobEventID.WentPrinting:
                        GUIInterface.Instance.enablePauseButton(true, GUIInterface.PauseButtonState.Pause);
                        GUIInterface.Instance.enableStopButton(true);
                        break;
                    case JobEventID.WentError:
                        GUIInterface.Instance.enableStopButton(true);
                        break;
                }
            }
            catch (Exception ex)
            {
                log.Debug("Error in Fireing Consequent process in PrintJob Statemachine, Ex: ", ex);
            }


        }



        #region EngineState Status

        /// <summary>
        /// Append-only record of transitions plus the latest and previous event text; it has no
        /// locking of its own and relies on PrintJobSM's lock.
        /// </summary>
        public class SMInfo<TState, TEvent>
        {
            /// <summary>
            /// Both lists grow in step, one entry per transition, so the same index in each
            /// describes the same transition.
            /// </summary>
            List<TState> previousStates = new List<TState>();
            List<TEvent> occurredEvents = new List<TEvent>();

            TState _currentState;
            string _additionalInfo;

            internal TState currentState
            {
                get
                {
                    return _currentState;
                }
                set
                {
                    if (!Equals(value, _currentState))
                    {
                        _currentState = value;
                    }
                }
            }

            public string LastInfo { get; set; }

            public string additionalInfo
            {
                get
                {
                    return _additionalInfo;
                }
                set
                {
                    // Worked case: the first event stores "A" and leaves LastInfo null because the
                    // old value is null; a later event with no text stores "" and moves "A" into
                    // LastInfo.
                    if (_additionalInfo != null)
                    {
                        LastInfo = _additionalInfo;
                    }
                    _additionalInfo = value;
                }
            }


            public void saveState(TState from, TEvent evnt, TState current)
            {
                previousStates.Add(from);
                occurredEvents.Add(evnt);
                currentState = current;
            }

            public TState getCurrentState()
            {
                return currentState;
            }

            /// <summary>
            /// Returns the state the last transition left; Enumerable.Last throws
            /// InvalidOperationException when no transition has been recorded yet.
            /// </summary>
            public TState getLastState()
            {
                return previousStates.Last();
            }


            



        }
        #endregion

               


        static readonly ILog log = LogManager.GetLogger("Application");

    }
}
