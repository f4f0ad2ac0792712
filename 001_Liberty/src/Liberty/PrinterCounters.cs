using System;

namespace Liberty
{
    /// <summary>
    /// Power times (UTC) and the serial numbers of the engine, the printhead and the ink tanks, as
    /// last read.
    /// </summary>
    public static class PrinterCounters
    {
        public static DateTime PowerOnTime;
        public static DateTime PowerOffTime;

        public static string EngineSerialNumber;
        public static string PrintheadSerialNumber;
        public static string Tank_C_SerialNumber;
        public static string Tank_M_SerialNumber;
        public static string Tank_Y_SerialNumber;
        public static string Tank_K1_SerialNumber;
        public static string Tank_K2_SerialNumber;
    }
}
