/*
 * Holds shared file-name suffixes and size constants, plus a DeleteFile wrapper that hands a path
 * to File.Delete.
 */
using System;
using System.IO;

namespace CyvoLor
{
    public static class HelperUtils
    {

        public const String XmlExtension = ".xml";
        public const String FooterPostFix = "_footer.xml";
        public const int PJLHeaderSize = 1024;
        public const int FooterSize = 4096;

        public static void DeleteFile(string filename)
        {
            File.Delete(filename);
        }

       
    }



}
