/*
 * Holds one job file's record, including its folder, creation date, print dates and copy count.
 */
using System;

namespace Liberty.LabelLibrary
{
    public class JobItem
    {
        public string filename;
        public string jobFolderURL;
        public DateTime dateCreated;
        public DateTime firstPrinted;
        public DateTime lastPrinted;
        public int copiesPrinted;
    }
}
