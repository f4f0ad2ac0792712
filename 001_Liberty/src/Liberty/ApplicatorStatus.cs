/*
 * Builds the reply to a status request. It asks the print engine for a raw status, parses it as
 * hexadecimal and tests bit masks to set five Y/N flags. The flags are reset to "N" on every call
 * and joined after "STA=" in fixed order.
 */
using System;
using System.ServiceModel;
using Liberty.CyvoFen;
using System.ServiceModel.Channels;
using System.IO.Ports;
namespace Liberty {
    class ApplicatorStatus
    {
        


        public static string PrinterReady = "N";
        public static string MaintenanceRunning = "N";
        public static string InkLow = "N";
        public static string InkOut = "N";
        public static string NoPaper = "N";

        public static string GetStatusString()
        {
            
            PrinterReady = "N";
            MaintenanceRunning = "N";
            InkLow = "N";
            InkOut = "N";
            NoPaper = "N";

            string rawStatus = NSControllerOneThread.Instance.GetPrintEngineController().GetRawEngineStatus().Trim();
            try{
                // Base-16 parse; text that isn't hex, or more than eight digits, throws and gives
                // "STA= UNKNOWN".
                int rawStatusValue = Convert.ToInt32(rawStatus, 16);

                // Check for ready
                if ((rawStatusValue & 0x80010100L) == 0x00000100)
                    PrinterReady = "Y";

                // Check for Maintenance running
                if ( (rawStatusValue & 0x00002B02) == 0x00000002)
                    MaintenanceRunning = "Y";

                // The second byte selects a code and the low byte must be nonzero: "0000090A"
                // gives 0x900 and 0x0A, so InkLow is "Y".
                if ( (rawStatusValue & 0x0000FF00) == 0x00000900 && (rawStatusValue & 0x000000FF) >  0x00000000)
                    InkLow = "Y";

                if ( (rawStatusValue & 0x0000FF00) == 0x00000A00 && (rawStatusValue & 0x000000FF) >  0x00000000)
                    InkOut = "Y";

                // Code 0x10 sets InkOut as well as code 0x0A.
                if ( (rawStatusValue & 0x0000FF00) == 0x00001000 && (rawStatusValue & 0x000000FF) >  0x00000000)
                    InkOut = "Y";

                // Check for paper
                if ( (rawStatusValue & 0x00000D00) == 0x00000C00 )
                    NoPaper = "Y";

                // Flag order is ready, maintenance, ink low, ink out, no paper, e.g.
                // "STA=YNNNN\n".
                return "STA=" + PrinterReady + MaintenanceRunning + InkLow + InkOut + NoPaper + "\n";
            }catch(Exception ){
                return "STA= UNKNOWN\n";
            }
            


        }
    }
}
