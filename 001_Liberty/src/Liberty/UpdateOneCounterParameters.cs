/*
 * Holds a field name, a value and a printing speed as three strings in one object, each stored
 * exactly as passed to the constructor.
 */
using System;

namespace Liberty
{
    public class UpdateOneCounterParameters
    {
        internal String fieldName;
        internal String value;
        internal String printingSpeed;

        public UpdateOneCounterParameters(String _fieldName, String _value, String _printingSpeed)
        {
            fieldName = _fieldName;
            value = _value;
            printingSpeed = _printingSpeed;
        }
    }
}
