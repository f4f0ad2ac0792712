/*
 * Holds the ordered config groups and a version string, finds entries by name across groups, and
 * collects what was edited. GetChangedList reads each entry's Changed flag and clears it, so a
 * change is reported by one call only.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace LibertyConfigEditor
{
    public class Configuration
    {
        private ObservableCollection<ConfigGroup> groups;
        private string version;

        public string Version
        {
            get { return version; }
        }

        public Configuration(string _version = "-")
        {
            groups = new ObservableCollection<ConfigGroup>();
            version = _version;
        }

        public ObservableCollection<ConfigGroup> ConfigGroups
        {
            get { return groups; }
        }

        public void Add(ConfigGroup configGroup)
        {
            groups.Add(configGroup);
        }

        public ConfigEntry GetEntry(string name)
        {
            // Groups are searched in insertion order, so the first group holding an entry of that
            // name wins; null means no group has it.
            foreach (ConfigGroup cg in groups)
            {
                ConfigEntry entry = cg.GetEntry(name);
                if (entry != null)
                    return entry;
            }
            return null;
        }

        public ConfigGroup GetGroup(string name)
        {
            IEnumerable<ConfigGroup> alikeGroups = groups.Where(cg => cg.Name.Equals(name));
            try
            {
                // ElementAt(0) throws when no group matches, and the catch turns that into null.
                return alikeGroups.ElementAt(0);
            }
            catch (Exception)
            {
            }
            return null;
        }

        public List<KeyValuePair<string, string>> GetChangedList()
        {
            List<KeyValuePair<string, string>> keyValuePairs = new List<KeyValuePair<string, string>>();
            foreach (ConfigGroup configGroup in this.ConfigGroups)
            {
                foreach (ConfigEntry configEntry in configGroup.Entries)
                {
                    if (configEntry.Changed)
                    {
                        keyValuePairs.Add(new KeyValuePair<string,string>(configEntry.Name, configEntry.ValueToString()));
                        // Clearing the flag here means a second call with no edits in between
                        // returns an empty list.
                        configEntry.Changed = false;
                    }
                }
            }
            return keyValuePairs;
        }
    }
}
