/*
 * Keeps a named group of config entries in an observable collection and lets an entry be swapped
 * in place for one of another type. Add subscribes the group to each entry's TypeChangeRequest.
 * The handler rebuilds the entry from its text value through CreateEntryType and the
 * ConfigFileHandler factories, puts the result at the same index and subscribes to it. A
 * FormatException from a bad conversion shows a dialog, and any other failure leaves the
 * collection untouched.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;

namespace LibertyConfigEditor
{
    public class ConfigGroup
    {

        private string name;
        private ObservableCollection<ConfigEntry> entries;

        public ConfigGroup(string _name)
        {
            // A header such as "[Net]" becomes "Net": Remove drops the last character and
            // Substring(1) the first; names without both brackets are kept as they are.
            if (_name.StartsWith("[") && _name.EndsWith("]"))
                name = _name.Remove(_name.Length - 1).Substring(1);
            else
                name = _name;
            entries = new ObservableCollection<ConfigEntry>();
        }

        public void Add(ConfigEntry entry)
        {
            // This subscription is what lets an entry ask the group to replace it; Remove does not
            // unsubscribe.
            entry.TypeChangeRequest += entry_TypeChangeRequest;
            entries.Add(entry);
        }

        public void Remove(ConfigEntry entry)
        {
            entries.Remove(entry);
        }

        void entry_TypeChangeRequest(ConfigEntry entry, Type t)
        {
            try
            {
                // The match is by name, not by reference, so with duplicate names the first entry
                // of that name is replaced, whichever one raised the event.
                ConfigEntry entryWithName = entries.FirstOrDefault(e => e.Name == entry.Name);
                if (entryWithName != null)
                {
                    int entryWithNameIndex = entries.IndexOf(entryWithName);
                    string name = entry.Name;
                    string valueStr = entry.ValueToString();
                    ConfigEntry newEntry = CreateEntryType(t, name, valueStr);
                    // An unsupported target type yields null; throwing sends control to the
                    // general catch before anything is removed.
                    if (newEntry == null)
                        throw new Exception();
                    // Removal comes only after the new entry was built, so a failed conversion
                    // leaves the old entry at its index.
                    entries.RemoveAt(entryWithNameIndex);
                    entries.Insert(entryWithNameIndex, newEntry);
                    // The replacement needs the handler too, or a later type change requested on
                    // it would go unheard.
                    newEntry.TypeChangeRequest += entry_TypeChangeRequest;
                }
            }
            catch (FormatException)
            {
                MessageDialog m = new MessageDialog("Invalid conversion!");
                m.ShowDialog();
            }
            catch (Exception)
            {
            }
        }

        public ObservableCollection<ConfigEntry> Entries
        {
            get { return entries; }
        }

        public string Name
        {
            get { return name; }
        }

        public ConfigEntry GetEntry(string _name)
        {
            IEnumerable<ConfigEntry> alikeCgEntries = entries.Where(ce => ce.Name.Equals(_name));
            try
            {
                // ElementAt(0) throws on an empty sequence, and the catch turns that into null;
                // with duplicate names the first match is returned.
                return alikeCgEntries.ElementAt(0);
            }
            catch (Exception)
            {
            }
            return null;
        }

        private ConfigEntry CreateEntryType(Type t, string name, string value)
        {
            if (t == typeof(BoolConfigEntry))
                return ConfigFileHandler.CreateBoolConfigEntry(name, value);
            else if (t == typeof(IntConfigEntry))
                return ConfigFileHandler.CreateIntConfigEntry(name, value);
            else if (t == typeof(StringConfigEntry))
                return ConfigFileHandler.CreateStringConfigEntry(name, value);
            else if (t == typeof(IPConfigEntry))
            {
                IPAddress addr;
                if (!IPAddress.TryParse(value, out addr))
                    throw new FormatException();
                return ConfigFileHandler.CreateIPConfigEntry(name, addr);
            }
            else if (t == typeof(IntervallsConfigEntry))
            {
                // Interval and list targets are checked first, and a mismatch becomes a
                // FormatException so the handler shows the conversion dialog.
                if (!ConfigFileHandler.IsIntervals(value))
                    throw new FormatException();    
                return ConfigFileHandler.CreateIntervallsConfigEntry(name, value);
            }
            else if (t == typeof(ListConfigEntry<int>))
            {
                char seperator;
                Type type;

                if (!ConfigFileHandler.IsListing(value, out seperator, out type))
                    throw new FormatException();

                // Only integer listings are built; a listing detected with any other element type
                // falls through to null.
                if(type == typeof(int))
                    return ConfigFileHandler.CreateIntListingConfigEntry(name, value, seperator);
            }
            return null;
        }

        public override string ToString()
        {
            return name;
        }

    }
}
