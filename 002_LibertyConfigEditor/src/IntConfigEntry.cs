/*
 * Holds an integer setting, written in decimal, that is flagged as changed whenever a newly set
 * value differs from the last value it recorded.
 */
namespace LibertyConfigEditor
{
    public class IntConfigEntry : ConfigEntry
    {
        private int value;
        private int originalValue;

        public IntConfigEntry(string _name, int _value) : base(_name)
        {
            value = _value;
            originalValue = value;
        }

        public int Value
        {
            get { return value; }
            set
            {
                this.value = value;
                // Loaded 5, set 7 gives Changed true with baseline 7; setting 7 again gives
                // Changed false.
                Changed = (originalValue != this.value);
                if (Changed)
                    originalValue = this.value;
            }
        }

        public override string ToString()
        {
            return base.ToString() + " = " + value.ToString();
        }

        public override string ValueToString()
        {
            return value.ToString();
        }
    }
}
