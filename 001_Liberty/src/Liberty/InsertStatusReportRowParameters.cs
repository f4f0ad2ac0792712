/*
 * Bundles a two-dimensional Int64 array, a job status, a printing speed and three optional text
 * totals into one object, with every value stored as passed. The array is kept by reference.
 */
using System;

namespace Liberty
{
    public class InsertStatusReportRowParameters
    {
        internal Int64[,] cmykk;
        internal String jobStatus;
        internal String PrintedLength;
        internal String LabelsPrinted;
        internal String PrintedArea;
        internal int printingSpeed;

        public InsertStatusReportRowParameters(Int64[,] _cmykk, String _jobStatus, int _printingSpeed, String _PrintedLength, String _LabelsPrinted, String _PrintedArea)
        {
            cmykk = _cmykk;
            jobStatus = _jobStatus;
            printingSpeed = _printingSpeed;
            PrintedLength = _PrintedLength;
            LabelsPrinted = _LabelsPrinted;
            PrintedArea = _PrintedArea;
        }

        /// <summary>
        /// The three text totals are set to null here, so anything reading this object must handle
        /// missing length, label and area values.
        /// </summary>
        public InsertStatusReportRowParameters(Int64[,] _cmykk, String _jobStatus, int _printingSpeed)
        {
            cmykk = _cmykk;
            jobStatus = _jobStatus;
            printingSpeed = _printingSpeed;
            PrintedLength = null;
            LabelsPrinted = null;
            PrintedArea = null;
        }
  
    }
}
