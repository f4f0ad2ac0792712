/*
 * Abstract base for one named configuration entry that reports Name and IsCommented changes
 * through INotifyPropertyChanged. Subclasses supply ValueToString and may raise their own
 * notifications through OnPropertyChanged. ChangeType only signals a type switch to whatever
 * handles TypeChangeRequest.
 */
using System;
using System.ComponentModel;
using System.Windows.Controls;

namespace LibertyConfigEditor
{
    public abstract class ConfigEntry : INotifyPropertyChanged
    {
        public ConfigEntry(string _name = "")
        {
            name = _name;
            isCommented = false;
            changed = false;
        }

        public delegate void TypeChangeRequestEventHandler(ConfigEntry entry, Type t);
        public event TypeChangeRequestEventHandler TypeChangeRequest;
        /// <summary>
        /// Does nothing when no handler is attached.
        /// </summary>
        public void ChangeType(Type t)
        {
            if (TypeChangeRequest != null)
                TypeChangeRequest(this, t);
        }

        string name;
        bool isCommented;
        bool changed;
        public bool IsCommented
        {
            get { return isCommented; }
            set 
            {
                isCommented = value;
                // For example, the name 'port' becomes '#port' when commented and goes back to
                // 'port' when uncommented, and an existing prefix is not doubled. The name is set
                // through the virtual Name property, so any override and the Name notification run
                // before the IsCommented notification.
                if (isCommented && !name.StartsWith("#"))
                    Name = "#" + name;
                else if (!isCommented && name.StartsWith("#"))
                    Name = name.Substring(1);

                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("IsCommented"));

            }
        }

        public virtual string Name
        { 
            get {return name;}
            set 
            {
                name = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("Name"));

            }
        }
        public override string ToString()
        {
            return name;
        }
        public abstract string ValueToString();
        /// <summary>
        /// Setting this raises no change notification.
        /// </summary>
        public bool Changed
        {
            get { return changed; }
            set { changed = value; }
        }

        protected virtual void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
                PropertyChanged(sender, e);
        }
        public event PropertyChangedEventHandler PropertyChanged;


    }

}
