/*
 * Bundles a part name, its unique ID and a two-dimensional Int64 array into one object. The
 * constructor stores the array reference as given, without copying it.
 */
using System;

namespace Liberty
{
    public class CheckInkReplacementParameters
    {
        internal String partName;
        internal String partUniqueID;
        internal Int64[,] cmykk;

        public CheckInkReplacementParameters(String _partName, String _partUniqueID, Int64[,] _cmykk)
        {
            partName = _partName;
            partUniqueID = _partUniqueID;
            cmykk = _cmykk;
        }
  
    }
}
