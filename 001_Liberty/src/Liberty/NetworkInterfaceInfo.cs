/*
 * Holds one network interface's settings as text, plus its speed and an enabled flag, and tells
 * WPF bindings about each change through PropertyChanged. Every setter stores a value and raises
 * the event only when the value actually differs. The constructor fills in placeholder values
 * through those same setters. logicStatus combines enabled, status, IPaddress, speed and Name into
 * a three-level GUI status, so it reflects whatever the setters last stored.
 */
using System;
using System.ComponentModel;
using System.Threading;

namespace Liberty
{
    /// <summary>
    /// Note to self:
    /// NOTIFYPROPERT CHANGED MUST BE CALLED IN ORDER FOR DATABINDING(TWO-WAY) IN WPF TO WORK
    /// </summary>
    public class NetworkInterfaceInfo : INotifyPropertyChanged
    {
        #region Properties

        /// <summary>
        /// Backing fields are only written through their setters, so every change to them goes
        /// through NotifyPropertyChanged.
        /// </summary>
        private string _Name;
        private string _IPaddress;
        private string _subnetMask;
        private string _gatewayIP;
        private string _primaryDNS;
        /// <summary>
        /// The constructor sets this to -1, which fails the speed &gt; 90 test in logicStatus.
        /// </summary>
        private long _speed;
        private string _status;
        /// <summary>
        /// This is a string rather than a bool, so it can hold the "N/A" placeholder set by the
        /// constructor.
        /// </summary>
        private string _isDHCPenabled;
        private bool _enabled;

        #region GetSetProperties
        public string Name
        {
            get { return _Name; }
            set
            {
                // String != compares by content, so assigning identical text raises no event and
                // bound controls don't refresh needlessly.
                if (value != _Name)
                {
                    _Name = value;
                    NotifyPropertyChanged("Name");
                }
            }
        }

        public string IPaddress
        {
            get { return _IPaddress; }
            set
            {
                if (value != _IPaddress)
                {
                    _IPaddress = value;
                    NotifyPropertyChanged("IPaddress");
                }
            }
        }

        public string subnetMask
        {
            get { return _subnetMask; }
            set
            {
                if (value != _subnetMask)
                {
                    _subnetMask = value;
                    NotifyPropertyChanged("subnetMask");
                }
            }
        }

        public string gatewayIP
        {
            get { return _gatewayIP; }
            set
            {
                if (value != _gatewayIP)
                {
                    _gatewayIP = value;
                    NotifyPropertyChanged("gatewayIP");
                }
            }
        }

        public string primaryDNS
        {
            get { return _primaryDNS; }
            set
            {
                if (value != _primaryDNS)
                {
                    _primaryDNS = value;
                    NotifyPropertyChanged("primaryDNS");
                }
            }
        }

        public long speed
        {
            get { return _speed; }
            set
            {
                if (value != _speed)
                {
                    _speed = value;
                    NotifyPropertyChanged("speed");
                }
            }
        }

        public string status
        {
            get { return _status; }
            set
            {
                if (value != _status)
                {
                    _status = value;
                    NotifyPropertyChanged("status");
                }
            }
        }

        public string isDHCPenabled
        {
            get { return _isDHCPenabled; }
            set
            {
                if (value != _isDHCPenabled)
                {
                    _isDHCPenabled = value;
                    NotifyPropertyChanged("isDHCPenabled");
                }
            }
        }

        public bool enabled
        {
            get { return _enabled; }
            set
            {
                if (value != _enabled)
                {
                    _enabled = value;
                    NotifyPropertyChanged("enabled");
                }
            }
        }
        #endregion
        #endregion

        #region Constructor
        /// <summary>
        /// No handler can be attached yet, so these assignments raise nothing, but each still runs
        /// VerifyPropertyName. The enabled = false line changes nothing because the field already
        /// defaults to false.
        /// </summary>
        public NetworkInterfaceInfo()
        {
            Name = "N/A";
            // "N/A" is not empty, so this placeholder passes the IPaddress check in logicStatus.
            IPaddress = "N/A";
            subnetMask = "N/A";
            gatewayIP = "N/A";
            primaryDNS = "N/A";
            isDHCPenabled = "N/A";
            status = Liberty.Properties.LocalStrings.Unknown;
            enabled = false;
            speed = -1;
        }
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The event is created signaled, so waiters pass straight through until something calls
        /// Reset.
        /// </summary>
        public ManualResetEvent StatusChangedEvent = new ManualResetEvent(true);
        
        /// <summary>
        /// Raises the PropertyChanged event if needed.
        /// </summary>
        /// <param name="propertyName">The name of the property that
        /// changed.</param>
        private void NotifyPropertyChanged(string propertyName)
        {
            // An unknown name is only logged, and the event is still raised afterwards.
            VerifyPropertyName(propertyName);

            // Copying the delegate to a local means a handler that unsubscribes between the null
            // check and the call cannot cause a null invocation.
            var handler = PropertyChanged;
            if (handler != null)
            {
                var e = new PropertyChangedEventArgs(propertyName);
                handler(this, e);
            }
        }

        /// <summary>
        /// Logs an error if this object does not have
        /// a public property with the specified name.
        /// </summary>
        public void VerifyPropertyName(string propertyName)
        {
            // Verify that the property name matches a real,  
            // public, instance property on this object.
            if (TypeDescriptor.GetProperties(this)[propertyName] == null)
            {
                // The TypeDescriptor lookup returns null when no property has that name, so a
                // mismatched string literal in a setter shows up here as a log entry instead of an
                // exception.
                ApplicationLogger.Error("Invalid property name: " + propertyName);
            }
        }

        /// <summary>
        /// Status may be  the following:
        /// 1. Ready: enabled, up and with an address; the engine connection must also be faster than 90
        /// 2. Warning: enabled and not down
        /// 3. Error: otherwise
        /// </summary>
        public GUIInterface.Status logicStatus
        {
            get
            {
                if (enabled && status.ToLower().Contains("up") && !String.IsNullOrEmpty(IPaddress))
                {
                    if (speed > 90 || !Name.Contains("Connection to Engine"))
                        return GUIInterface.Status.Ready;
                }
                // A disabled interface always ends in Error. An enabled one gets Warning unless
                // its status text contains "down".
                if (enabled && !status.ToLower().Contains("down"))
                    return GUIInterface.Status.Warning;
                return GUIInterface.Status.Error;
            }
        }
    }
}
