// Stand-in for the CIS edge sensor / IO board driver: no board is attached, so it keeps the power state it is told and sees no paper and no edges.
using System;

namespace Liberty
{
    /// <summary>
    /// The printer power follows printerPowerUp and printerPowerDown, starting as powered up (the
    /// stand-in cannot see the engine, so it takes it to be on). engineOnline reports the power
    /// state whenever it changes and, on the first poll (CIS_IO_Comm), the state as it is; a state
    /// raised while nobody listens is raised again on the next poll. Paper is never seen and every
    /// edge position is 0, so callers fall back to the print head sensors and the zero offset.
    /// </summary>
    public class CIS_IO
    {
        public delegate void engineOnlineDelegate(bool online);

        /// <summary>
        /// Raised with true when the printer is powered up and false when it is powered down.
        /// </summary>
        public static event engineOnlineDelegate engineOnline;

        private readonly object sync = new object();
        private bool poweredUp = true;
        private bool? reportedPowerState;
        private int edgeNumber;

        public CIS_IO()
        {
        }

        public bool isPrinterPoweredUp()
        {
            lock (sync)
            {
                return poweredUp;
            }
        }

        public bool isPrinterPoweredDown()
        {
            lock (sync)
            {
                return !poweredUp;
            }
        }

        public void printerPowerUp()
        {
            SetPower(true);
        }

        public void printerPowerDown()
        {
            SetPower(false);
        }

        /// <summary>
        /// How many media edges the board looks for; GetEdgePos takes indexes below it.
        /// </summary>
        public void SetEdgeNumber(int n)
        {
            if (n < 0)
            {
                throw new ArgumentOutOfRangeException("n", n, "The number of edges cannot be negative.");
            }
            lock (sync)
            {
                edgeNumber = n;
            }
        }

        /// <summary>
        /// Whether only the left edges of the media are looked for. With no edges seen there is
        /// nothing to leave out, so it changes nothing.
        /// </summary>
        public void SetLeftEdgesOnly(bool b)
        {
        }

        /// <summary>
        /// One exchange with the board, polled every 150 ms: reports the power state through
        /// engineOnline if it has not been reported yet.
        /// </summary>
        public void CIS_IO_Comm()
        {
            ReportPowerState();
        }

        /// <summary>
        /// The sensor sees no paper.
        /// </summary>
        public bool IsPaperPresent()
        {
            return false;
        }

        /// <summary>
        /// Position of the edge with the given index; 0, as no edge is seen.
        /// </summary>
        public int GetEdgePos(int index)
        {
            lock (sync)
            {
                if (index < 0 || index >= edgeNumber)
                {
                    throw new ArgumentOutOfRangeException("index", index, "The board looks for " + edgeNumber + " edges.");
                }
            }
            return 0;
        }

        private void SetPower(bool up)
        {
            lock (sync)
            {
                poweredUp = up;
            }
            ReportPowerState();
        }

        /// <summary>
        /// Raises engineOnline when the power state differs from the one last heard by a listener.
        /// The handlers run outside the lock.
        /// </summary>
        private void ReportPowerState()
        {
            engineOnlineDelegate handler = engineOnline;
            bool state;
            lock (sync)
            {
                if (reportedPowerState == poweredUp)
                {
                    return;
                }
                state = poweredUp;
                if (handler != null)
                {
                    reportedPowerState = state;
                }
            }
            if (handler != null)
            {
                handler(state);
            }
        }
    }
}
