/*
 * Defines a reply message whose Done and Value fields are filled from key/value strings by the
 * base Message's setValues.
 */
using System;
using System.Collections.Generic;

namespace CyvoLor
{
    public class ReturnMessage : Message
    {
        public string Done;
        public string Value;
        
        public ReturnMessage(DateTime timestamp, string name, List<String> keyValuePairs): base (timestamp, name)
        {
            setValues((Message)this, keyValuePairs);
        }
    }
}
