using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography;

namespace Liberty
{
    public class NotificationItem
    {

        /// <summary>
        /// Declaration order is the priority order: the bar shows the lowest value first, so ERROR
        /// outranks INFO.
        /// </summary>
        public enum Level { ERROR, WARNING, QUERY, INFO }
        public enum QueryResult { YES, NO }
        public delegate Boolean CallbackFunct(QueryResult result);

        public String title { get; set; }
        public String description { get; set; }
        public Level level { get; set; }
        public Boolean discardable { get; set; }
        public DateTime timestamp { get; set; }
        public CallbackFunct QueryCallback { get; set; }
         
        public NotificationItem(Level level,String title,String description,Boolean discardable)
        {
            this.level = level;
            this.title = title;
            this.description = description;
            this.discardable = discardable;
            // Taken at construction; the details window sorts newest first by this value.
            this.timestamp = DateTime.Now;
        }

        public NotificationItem(Level level, String title, String description, Boolean discardable,DateTime timestamp)
        {
            this.level = level;
            this.title = title;
            this.description = description;
            this.discardable = discardable;
            this.timestamp = timestamp;
        }
		/// <summary>
		/// Allows the notification to be discarded, nothing occurs if it isn't discardable.
		/// </summary>
        public void discard()
        {
            //If the notificationitem is a query, allow it to be discarded.
            if (discardable || this.level == Level.QUERY)
            {
                // Goes through NotificationBar.Instance, so the item is removed from the bar the
                // main window currently holds.
                NotificationBar.Instance.Remove(this);
            }
        }
		/// <summary>
		/// Creates a 16-byte long MD5 hash for the notification
		/// </summary>
        public String getHash()
        {
            // Only the description is hashed, so title, level and timestamp play no part in
            // duplicate detection.
            string input = this.description;
            MD5 md5 = System.Security.Cryptography.MD5.Create();
            // A null description throws ArgumentNullException. ASCII turns every non-ASCII
            // character into '?', so descriptions differing only in such characters hash alike.
            byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);

            // Create a new Stringbuilder to collect the bytes
            // and create a string.
            StringBuilder sb = new StringBuilder();

            // Loop through each byte of the hashed data 
            // and format each one as a hexadecimal string.
            for (int i = 0; i < hash.Length; i++)
            {
                // Two uppercase hex digits per byte: the 16-byte MD5 digest becomes a 32-character
                // string.
                sb.Append(hash[i].ToString("X2"));
            }

            // Return the hexadecimal string.
            return sb.ToString();
        }
    }
}
