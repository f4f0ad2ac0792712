namespace Liberty
{
    /// <summary>
    /// A stored paper profile, written and read with XmlSerializer: the member names are the XML
    /// element names of the stored profiles.
    /// </summary>
    public class PaperProfileData
    {
        public string profile_name;
        public int labelGap;
        public int blackMark;
        public bool pgfxMode;
        public string tof;
        public string bof;
        public string cutter;
        /// <summary>
        /// Left offset or liner-to-label distance, as MED_mode says.
        /// </summary>
        public string offs_or_dist;
        public int MED_mode;
        public string batchTimeOut;
        public string materialType;
        /// <summary>
        /// "noCut", "eojCut" or the number of labels per cut.
        /// </summary>
        public string cutMode;
        public string workingMode;
        public int preloadLength;
        public bool stichMode;
        public bool sojMode;

        public PaperProfileData()
        {
        }
    }
}
