/*
 * Holds a list setting as an observable collection of T plus the separator used when writing it
 * back. Nothing in this class sets Changed, so adding or removing items does not mark the entry as
 * edited.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

namespace LibertyConfigEditor
{
    public class ListConfigEntry<T> : ConfigEntry
    {
        private ObservableCollection<T> value;
        private char separator;

        public ListConfigEntry(string _name, char _separator) : base(_name) 
        {
            value = new ObservableCollection<T>();
            separator = _separator;
        }

        public ObservableCollection<T> Value
        {
            get { return value; }
            set { this.value = value; }
        }

        public void Add(T value)
        {
            this.value.Add(value);
        }

        public void RemoveAt(int idx)
        {
            value.RemoveAt(idx);
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(base.ToString() + " = ");
            sb.Append(ValueToString());
            return sb.ToString();
        }

        public override string ValueToString()
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < value.Count; ++i)
            {
                sb.Append(value.ElementAt(i).ToString());
                // The separator and a space go between items only: 1, 2, 3 with ',' give "1, 2,
                // 3", and an empty list gives "".
                if (i < (value.Count - 1))
                    sb.Append(separator + " ");
            }
            return sb.ToString();
        }
    }
}
