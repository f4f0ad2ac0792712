/*
 * Keeps the print-head change state in static fields and lets a thread block until a chosen state
 * is reached. waitForState records the desired state under the lock and raises the block flag if
 * the current state differs. setState stores each new state and clears the flag when it matches.
 * The waiting thread polls the flag every two seconds until it clears or the timeout runs out. A
 * single desiredState is shared by all callers.
 */
using System;

using System.Threading;
using System.Windows;
using System.Text.RegularExpressions; //regex

using System.Windows.Controls;
using log4net;

namespace Liberty
{
    class PrintHeadStatus{
        public enum HeadChangeStates
        {
            PH_INSERTED,
            PH_RELEASED,
            LATCH_CLOSED,
            PRIME_FINISHED,
            PH_REMOVED
        }

        public static HeadChangeStates getState()
        {
            return state;
        }

        //not really thread safe
        private static object lockobj = new Object();
        public static void setState (HeadChangeStates newState)
        {
            lock (lockobj)
            {
                state = newState;
                // The flag clears only on an exact match, so a waiter keeps polling while the head
                // passes through other states first.
                if (desiredState == newState)
                {
                    block = false;
                }
                log.Debug("PH state: " + state);
            }
            
        }


        private static readonly ILog log = LogManager.GetLogger("Application");
        private static volatile HeadChangeStates state;


        static HeadChangeStates desiredState;
        //block until a system state is reached
        public static void waitForState(HeadChangeStates _desiredState, int timeout = Int32.MaxValue)
        {
            log.Debug("Waiting for PH state " + _desiredState + " Current state: " + state);
            lock (lockobj)
            {
                desiredState = _desiredState;
                if (desiredState != state)
                {
                    block = true;
                }
            }
            // Timeout counts in seconds: each 2000 ms sleep subtracts 2, so a timeout of 10 ends
            // after five sleeps. The default Int32.MaxValue leaves the wait open-ended.
            while(block && timeout>0)
            {
                Thread.Sleep(2000);
                timeout -= 2;
            }
        }
        static bool block=false;
        
    }
    
}
