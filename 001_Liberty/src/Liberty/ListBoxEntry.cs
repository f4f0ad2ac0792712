using System;

namespace Liberty
{
    /// <summary>
    /// A row of the paper-profile list: the profile's database ID, its name and when it was saved.
    /// </summary>
    public class ListBoxEntry
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// The ID: Load and Delete read the selected profile's ID from it.
        /// </summary>
        public override string ToString()
        {
            return ID;
        }
    }
}
