/*
 * Edits an IP address through four byte properties that work on a copy of its address bytes.
 * ValueToString joins that copy with dots, so byte edits show in the written text while Value
 * keeps returning the address object last set.
 */
using System.Net;

namespace LibertyConfigEditor
{
    public class IPConfigEntry : ConfigEntry
    {
        private IPAddress value;
        private byte[] bytes;

        private byte[] originalBytes;

        public IPConfigEntry(string _name, IPAddress _value) : base(_name)
        {
            value = _value;
            bytes = value.GetAddressBytes();
            // This separate four-byte copy is the baseline each ByteN setter compares against.
            originalBytes = new byte[4];
            for (int i = 0; i < bytes.Length; i++)
                originalBytes[i] = bytes[i];
        }

        public IPAddress Value
        {
            get { return value; }
            set { 
                // Replacing the address refreshes the editable bytes but leaves the baseline and
                // Changed as they were.
                this.value = value; 
                bytes = this.value.GetAddressBytes();
            }
        }

        public byte Byte1
        {
            get { return bytes[0]; }
            // Changed is only set true here, never cleared, and the baseline moves to the new
            // byte: with baseline 10, setting 11 flags the change and makes 11 the baseline.
            set { bytes[0] = value; if (bytes[0] != originalBytes[0]) { Changed = true; originalBytes[0] = bytes[0]; } }
        }

        public byte Byte2
        {
            get { return bytes[1]; }
            set { bytes[1] = value; if (bytes[1] != originalBytes[1]) { Changed = true; originalBytes[1] = bytes[1]; } }
        }

        public byte Byte3
        {
            get { return bytes[2]; }
            set { bytes[2] = value; if (bytes[2] != originalBytes[2]) { Changed = true; originalBytes[2] = bytes[2]; } }
        }

        public byte Byte4
        {
            get { return bytes[3]; }
            set { bytes[3] = value; if (bytes[3] != originalBytes[3]) { Changed = true; originalBytes[3] = bytes[3]; } }
        }

        public override string ToString()
        {
            string str = base.ToString() + " = ";

            str += ValueToString();

            return str;
        }

        public override string ValueToString()
        {
            string str = "";
            int i = 0;
            foreach (byte b in bytes)
            {
                str += b.ToString();
                if (i < 3) str += ".";
                i++;
            }
            return str;
        }
    }
}
