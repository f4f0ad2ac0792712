using System;
using System.Collections.Generic;
using System.IO;

namespace Liberty
{
    /// <summary>
    /// Orders job files by creation time, oldest first, so that recovered jobs are queued in the
    /// order they came in. Files created at the same time are ordered by name.
    /// </summary>
    public class CompareFileByDate : IComparer<string>
    {
        public int Compare(string x, string y)
        {
            int byDate = File.GetCreationTimeUtc(x).CompareTo(File.GetCreationTimeUtc(y));
            if (byDate != 0)
            {
                return byDate;
            }
            return string.CompareOrdinal(x, y);
        }
    }
}
