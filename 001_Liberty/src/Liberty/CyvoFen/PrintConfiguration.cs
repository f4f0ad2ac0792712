/*
 * Enumerations for sensor, cut and print modes. CutMode uses 0 for no cut and -1 for a cut at the
 * end of the job, and these are cast to int when sent to the engine.
 */
namespace Liberty.CyvoFen
{
    class PrintConfiguration
    {
        public PrintConfiguration()
        {
        }

        public enum SensorMode
        {
            NONE = 0,
            MEDIA_GAP = 1,
            LABEL_GAP = 2,
            TICK_MARK = 3
        }

        public enum CutMode
        {
            NONE = 0,
            END_OF_JOB = -1
        }

        public enum PrintModes
        {
            CUT_SHEET = 0,
            ROLL_TO_ROLL = 1,
            ROLL_TO_CUT = 2
        }
    }
}
