/*
 * Holds a label print job's progress counters and reports changes through INotifyPropertyChanged.
 * The constructor seeds the counters and starts a one-second DispatcherTimer whose ticks advance
 * Printed through its private setter, which raises PropertyChanged with the property's name.
 */
using System;
using System.Windows.Threading;
using System.ComponentModel;

namespace Liberty
{
    class NotifyJobParameters : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private int printedLabelCount;
        private int totalLabelCount;
        private int remainingLabelCount;
        private long timeToFinish;
        public NotifyJobParameters()
        {
            totalLabelCount = 100;
            printedLabelCount = 0;
            remainingLabelCount = totalLabelCount;
            // Integer arithmetic: 100 * 3 = 300, and 300 / 12 gives 25.
            timeToFinish = (totalLabelCount * 3) / 12;
            // DispatcherTimer raises Tick on the creating thread's dispatcher, so construct this
            // on a thread with a running Dispatcher, such as the UI thread.
            var timer = new System.Windows.Threading.DispatcherTimer();
            timer.Interval = System.TimeSpan.FromMilliseconds(1000);
            timer.Tick += new EventHandler(timer_Tick);
            timer.Start();
        }

        public int Printed
        {
            get { return printedLabelCount; }
            private set
            {
                printedLabelCount = value;
                // The null check skips raising the event when nothing has subscribed.
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("Printed"));
                }
            }
        }
        public int Remaining
        {
            get { return remainingLabelCount; }
            private set
            {
                remainingLabelCount = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("Remaining"));
                }
            }
        }
        public long FinishTime
        {
            get { return timeToFinish; }
            private set
            {
                timeToFinish = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("FinishTime"));
                }
            }
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            // Uses the property rather than the field so listeners get a "Printed" notification
            // every second.
            Printed++;
        }
    }
}
