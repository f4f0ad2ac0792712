using System.ComponentModel;

namespace Liberty
{
    /// <summary>
    /// A Name/Value row of the statistics grids. The value can change while shown (the ink cost),
    /// so changes are notified.
    /// </summary>
    public class StatisticsDataPairs : INotifyPropertyChanged
    {
        private string name;
        private string value;

        public event PropertyChangedEventHandler PropertyChanged;

        public StatisticsDataPairs(string name, string value)
        {
            this.name = name;
            this.value = value;
        }

        public string Name
        {
            get { return name; }
            set
            {
                name = value;
                NotifyPropertyChanged("Name");
            }
        }

        public string Value
        {
            get { return value; }
            set
            {
                this.value = value;
                NotifyPropertyChanged("Value");
            }
        }

        private void NotifyPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
