/*
 * Stores an interval setting both as raw text and as a collection of three-int tuples filled
 * through Add. The text is what gets written back and tracked for changes. The two forms are not
 * kept in step here: setting IntervallStr does not rebuild Value, and Add does not alter the text.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

namespace LibertyConfigEditor
{
    public class IntervallsConfigEntry : ConfigEntry
    {
        private string intervallStr;
        private string originalIntervalStr;
        private ObservableCollection<Tuple3<int>> value;

        public IntervallsConfigEntry(string _name, string _intervallStr) : base(_name)
        {
            value = new ObservableCollection<Tuple3<int>>();
            intervallStr = _intervallStr;
            originalIntervalStr = intervallStr;
        }

        public void Add(Tuple<int, int, int> tup3)
        {
            // The System.Tuple is copied into a Tuple3, whose parts have setters.
            value.Add(new Tuple3<int>(tup3.Item1, tup3.Item2, tup3.Item3));
        }

        public string IntervallStr
        {
            get { return intervallStr; }
            set
            {
                intervallStr = value;
                // String Equals is an ordinal, case-sensitive compare against the last differing
                // text; a null value throws here.
                Changed = !intervallStr.Equals(originalIntervalStr);
                if(Changed)
                    originalIntervalStr = intervallStr;
            }
        }

        public ObservableCollection<Tuple3<int>> Value
        {
            get { return value; }
            set
            {
                this.value = value;
                // Replacing the whole collection raises PropertyChanged for "Value" but does not
                // mark the entry as changed.
                OnPropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("Value"));
            }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(base.ToString());
            sb.Append(" = ");
            sb.Append(ValueToString());
            return sb.ToString();
        }

        public override string ValueToString()
        {
            return intervallStr;
        }
    }
}
