/*
 * Defines a command message whose public fields are set from a list of key/value strings. The base
 * Message constructor first records the timestamp and name, and then the base class's setValues
 * fills the fields.
 */
using System;
using System.Collections.Generic;

namespace CyvoLor
{
    public class CommandMessage : Message
    {
        public string Do;
        public string KeyType;
        public string ContainerType;
        public string ContainerName;
        public string ContainerString;
        public string EncryptedAES;
        public string PipeName;
        public Int32 NumOfBytes;
        public Int32 NumOfIterations;
        public Int32 BlockSize;
        public Int32 LookAhead;
        public String isNumOfIterationsFinal;

        public string SubTask;
        public string Parameter;
        public CommandMessage(DateTime timestamp, string name, List<String> keyValuePairs) : base(timestamp, name)
        {
            // Passing this as a Message lets the base helper populate the fields declared above on
            // this CommandMessage instance.
            setValues((Message)this, keyValuePairs);
        }
    }
}
