/*
 * Holds a boolean setting, written as "1" or "0", and flags it as changed whenever a newly set
 * value differs from the last value it recorded.
 */
namespace LibertyConfigEditor
{
    public class BoolConfigEntry : ConfigEntry
    {
        private bool value;
        private bool originalValue;

        public BoolConfigEntry(string _name, bool _value) : base(_name)
        {
            value = _value;
            originalValue = value;
        }

        public bool Value
        {
            get { return value; }
            set
            {
                this.value = value;
                // The value is compared with the last differing value, not the loaded one, which
                // then moves forward: loaded true, set false gives Changed true; setting false
                // again gives Changed false.
                Changed = (this.value != originalValue);
                if (Changed)
                    originalValue = this.value;
            }
        }

        public override string ToString()
        {
            return base.ToString() + " = " + (value ? "1" : "0");
        }

        public override string ValueToString()
        {
            return value ? "1" : "0";
        }
    }
}
