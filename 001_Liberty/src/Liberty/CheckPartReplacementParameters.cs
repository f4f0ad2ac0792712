/*
 * Bundles a part name and its unique ID into one object, with both values stored exactly as passed
 * to the constructor.
 */
using System;

namespace Liberty
{
    public class CheckPartReplacementParameters
    {
        internal String partName;
        internal String partUniqueID;

        public CheckPartReplacementParameters(String _partName, String _partUniqueID)
        {
            partName = _partName;
            partUniqueID = _partUniqueID;
        }
  
    }
}
