/*
 * Holds a text setting. When ConfigFileHandler.IsPassword accepts the entry name, ToString writes
 * the value scrambled through SimpleEncryption.Encrypt, while ValueToString keeps the plain text.
 */
using System;

namespace LibertyConfigEditor
{
    public class StringConfigEntry : ConfigEntry
    {
        private string value;
        private string originalValue;

        public StringConfigEntry(string _name, string _value) : base(_name) 
        {
            value = _value;
            originalValue = value;
        }

        public string Value
        {
            get { return value; }
            set
            {
                this.value = value;
                // The same baseline rule as the other entries applies, and a null value throws
                // because Equals is called on it.
                Changed = !this.value.Equals(originalValue);
                if (Changed)
                    originalValue = this.value;
            }
        }

        public override string ToString()
        {
            string val;
            // Encrypt draws fresh random indices on each call, so the same password is written
            // differently each time.
            if (ConfigFileHandler.IsPassword(Name))
                val = SimpleEncryption.Encrypt(value);
            else
                val = value;

            return base.ToString() + " = " + val;
        }

        public override string ValueToString()
        {
            return value.ToString();
        }
    }
}
