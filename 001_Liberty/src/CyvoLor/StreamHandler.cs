/*
 * Splits a container file into a binary payload file, an XML header file and, when found, an XML
 * footer file under a temp folder beneath Globals.CyvoLorPath, then parses header and footer and
 * builds HexData from the header. The constructor's order matters: OpenAndAnalyzeStream sets the
 * file paths, the load methods read them and set the hasXml flags, and HexData reads hasXmlHeader
 * and xmlHeader through its parent reference. The split first finds every segment start by
 * matching the first four bytes of an XML declaration, then reads a 4-byte length after each start
 * that separates header from payload. When several segments exist, each pass overwrites zxFile and
 * xmlHeaderFile, so those fields name the last segment processed.
 */
using log4net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace CyvoLor
{
    public class StreamHandler
    {
        public string zxFile, xmlHeaderFile, xmlFooterFile;
        public XmlDocument xmlHeader, xmlFooter;
        public bool hasXmlHeader, hasXmlFooter;
        public HexData hexData;

        public int maxIteration = 1000000;//this value is used to guarantee there is no iteration overflow

        public StreamHandler(string streamFileName)
        {
            OpenAndAnalyzeStream(streamFileName);
            hasXmlHeader = loadXmlHeader(xmlHeaderFile);
            hasXmlFooter = loadXmlFooter(xmlFooterFile);

            hexData = new HexData(this);
        }

        public void OpenAndAnalyzeStream(string streamFileName)
        {
            byte[] buffer = new byte[65536];
            FileStream inpStream = null;
            FileStream xhFile = null;
            FileStream zFile = null;
            // The path is relative, so the temp folder is resolved against the process's current
            // directory.
            Globals.CyvoLorPath = @"CyvoLor";

            List<int> locations = new List<int>();

            int bytesRead = 0;
            int totalBytesRead = 0;

            string tmpFileLocation = Globals.CyvoLorPath + @"\temp\temp.tmp";
            // The file is opened outside the try, so a missing or locked input throws out of the
            // constructor.
            inpStream = new FileStream(streamFileName, FileMode.Open);

            //oprimize the IO by first locating XMLheaders and then ripping apart the file
            try
            {
                totalBytesRead = 0;
                long orig = inpStream.Seek(0, SeekOrigin.Begin);
                // Scans in 64 KiB chunks; the tail of a short read is zeroed so bytes left from
                // the previous chunk cannot match again, and totalBytesRead is passed so recorded
                // locations are absolute file offsets. The loop ends after a read of zero bytes.
                do
                {
                    bytesRead = inpStream.Read(buffer, 0, buffer.Length);
                    if (bytesRead < buffer.Length)
                        Array.Clear(buffer, bytesRead, buffer.Length - bytesRead);
                    bool result = providesReliableLocation(ref locations, ref buffer, totalBytesRead);
                    totalBytesRead += bytesRead;
                } while (bytesRead > 0);
                //set the stream back to the original place
                inpStream.Seek(0, SeekOrigin.Begin);
            }
            catch (Exception)
            {
                // A read failure leaves every file path null, so the constructor's loads report no
                // header and no footer.
                return;
            }
            inpStream.Flush();


            bytesRead = 0;
            totalBytesRead = 0;
            for (int i = 0; i < locations.Count; i++)
            {
                int xmlFoundPosition = locations[i];
                try
                {
                    byte[] second = new byte[4];
                    string XMLtempLocation = Globals.CyvoLorPath + @"\temp\" + Path.GetRandomFileName();
                    string tmpHeaderFileLoc = XMLtempLocation + ".zx";
                    // The extension-less temp file receives the binary payload and the .zx file
                    // receives the header, matching the zxFile and xmlHeaderFile assignments
                    // below.
                    zFile = new FileStream(XMLtempLocation, FileMode.Create);
                    xhFile = new FileStream(tmpHeaderFileLoc, FileMode.Create);

                    zxFile = zFile.Name;
                    xmlHeaderFile = tmpHeaderFileLoc = xhFile.Name;

                    //skip the XML and position stream at beginning of second chunk
                    inpStream.Position = xmlFoundPosition + 4;
                    int r = inpStream.Read(second, 0, 4);
                    // Segment layout: four marker bytes at the found position p, then a 32-bit
                    // offset in machine byte order, header bytes up to p + offset, payload after.
                    // With p = 0 and offset 512 the header file gets bytes 8–511 and the payload
                    // starts at 512.
                    int offset = BitConverter.ToInt32(second, 0);
                    //we ignre the size and first iteration of XML separators

                    //write the header file
                    int headerLength = offset - 8;
                    while (headerLength > 0)
                    {
                        int len;
                        if (headerLength > buffer.Length)
                            len = buffer.Length;
                        else
                            len = headerLength;

                        bytesRead = inpStream.Read(buffer, 0, len);
                        xhFile.Write(buffer, 0, bytesRead);
                        headerLength -= bytesRead;
                    }
                    xhFile.Flush();
                    xhFile.Close();

                    //skip resulting XML and position stream at the start of binary object.
                    inpStream.Position = xmlFoundPosition + offset;
                    int toRead;
                    // The payload runs to the next segment's marker, or to end of file for the
                    // last one; locations {0, 10000} with offset 512 give a first payload of 9,488
                    // bytes.
                    if (i < locations.Count - 1)
                        toRead = locations[i + 1] - xmlFoundPosition - offset;
                    else
                        toRead = Convert.ToInt32(inpStream.Length) - xmlFoundPosition - offset;

                    //write the ZX file
                    while (toRead > 0)
                    {
                        int len;
                        if (toRead > buffer.Length)
                            len = buffer.Length;
                        else
                            len = toRead;

                        bytesRead = inpStream.Read(buffer, 0, len);
                        if (bytesRead <= 0)
                            break;
                        zFile.Write(buffer, 0, bytesRead);
                        toRead -= bytesRead;

                    }
                    zFile.Flush();

                    // Only the payload's tail is searched for the footer: its last 4100 bytes, or
                    // 8168 for the last segment. A payload shorter than that makes the Seek throw,
                    // and the empty catch then skips the rest of that segment.
                    int headerSize = 4100;

                    if (i == locations.Count - 1)
                    {
                        //90% of the time, files will need 8168. this is done by extrapolation of two subsequently read files.
                        headerSize = 8168;
                    }
                    long zFileLength = zFile.Seek(-headerSize, SeekOrigin.End);
                    // A fresh zeroed buffer means anything past the bytes actually read cannot
                    // produce a stale match.
                    buffer = Enumerable.Repeat((byte)0, buffer.Length).ToArray();
                    int bytesReadFromZFile = zFile.Read(buffer, 0, headerSize);
                    int start; int end;

                    if (searchBufferForXMLFooter(out start, out end, ref buffer, ref zFile))
                    {
                        xhFile = new FileStream(XMLtempLocation + ".xml", FileMode.Create);
                        xmlFooterFile = xhFile.Name;

                        // The footer spans from the first byte of the key marker through the last
                        // byte of the closing Message tag, hence the + 1.
                        xhFile.Write(buffer, start, end - start + 1);
                        xhFile.Flush();
                        xhFile.Close();
                        zFile.Close();
                    }
                }
                catch (Exception)
                {
                }
            }
            // Closes whatever streams the last pass left open; closing an already closed
            // FileStream has no effect.
            if (xhFile != null)
                xhFile.Close();
            if (zFile != null)
                zFile.Close();
            inpStream.Close();

            HelperUtils.DeleteFile(tmpFileLocation);
        }

        /// <summary>
        /// Slides a four-byte window from j to i over the buffer, comparing it with the first four
        /// characters of an XML declaration. On a hit it records j + offset and reads the int32
        /// right after the marker to jump past that segment's header, so a match at j = 100 with
        /// value 512 resumes comparing at j = 613. The return value reflects the whole list,
        /// including locations from earlier calls.
        /// </summary>
        private static bool providesReliableLocation(ref List<int> locations, ref byte[] buffer, int offset = 0, bool useFirst = false)
        {
            char[] Xheader = "<?xml version".ToCharArray();
            byte[] Xdata = System.Text.Encoding.ASCII.GetBytes(Xheader, 0, 4);

            int j = 0;
            for (int i = 3; i < buffer.Length; ++i)
            {
                bool match = true;
                int k = 0;
                for (int q = j; q <= i; q++)
                {
                    if (buffer[q] != Xdata[k])
                    {
                        match = false;
                        break;
                    }
                    k++;
                }
                if (match)
                {
                    //locate it, for the right offset on a per iteration basis

                    locations.Add(j + offset);
                    if (useFirst)
                        return true;
                    else
                    {
                        byte[] second = new byte[4];
                        Buffer.BlockCopy(buffer, j + 4, second, 0, 4);
                        int skip = BitConverter.ToInt32(second, 0);
                        i += skip;
                        j += skip;
                    }
                }
                j++;
            }
            if (locations.Count > 0)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Runs two independent scans over the buffer: one for the first 14 characters of the key
        /// marker, giving start as its first byte, and one for the closing Message tag, giving end
        /// as its last byte. It returns true only when both are found, and any exception during the
        /// scans yields false.
        /// </summary>
        private static bool searchBufferForXMLFooter(out int start, out int end, ref byte[] buffer, ref FileStream fso, int offset = 0)
        {
            char[] XFooterDataMarker = "<<clearAESKey>>".ToCharArray();
            byte[] XFDM_Bytes = System.Text.Encoding.ASCII.GetBytes(XFooterDataMarker, 0, 14);
            char[] XFooterEnd = "</Message>".ToCharArray();
            byte[] XFE_Bytes = System.Text.Encoding.ASCII.GetBytes(XFooterEnd, 0, 10);

            bool left = false;
            bool right = false;

            end = 0;
            start = 0;

            try
            {
                int j = 0;
                // i is the last index of a 14-byte window that starts at j.
                for (int i = 13; i < buffer.Length; i++)
                {
                    bool match = true;
                    int k = 0;
                    for (int q = j; q <= i; q++)
                    {
                        if (buffer[q] != XFDM_Bytes[k])
                        {
                            match = false;
                            break;
                        }
                        k++;
                    }
                    if (match)
                    {
                        start = j;
                        left = true;
                        break;
                    }
                    j++;
                }

                int l = 0;
                for (int i = 9; i < buffer.Length; i++)
                {
                    bool match = true;
                    int k = 0;
                    for (int q = l; q <= i; q++)
                    {
                        if (buffer[q] != XFE_Bytes[k])
                        {
                            match = false;
                            break;
                        }
                        k++;
                    }
                    if (match)
                    {
                        end = i;
                        right = true;
                        break;
                    }
                    l++;
                }
                if (left)
                {
                    if (right)
                    {
                        return true;
                    }
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Loads the header file as UTF-8 into a document with no XmlResolver, so external entities
        /// and DTDs are not fetched. A null path returns null; a malformed file throws.
        /// </summary>
        private XmlDocument OpenXmlHeader(string headerFile)
        {
            if (headerFile == null) return null;

            var doc = new XmlDocument();
            doc.XmlResolver = null;
            String headerFileUTF8 = headerFile;

            using (StreamReader inpStreamReaderUTF_8 = new StreamReader(headerFileUTF8, System.Text.Encoding.GetEncoding("UTF-8")))
            {
                doc.Load(inpStreamReaderUTF_8);
            }

            return doc;
        }
        /// <summary>
        /// Same loading rules as OpenXmlHeader, applied to the footer file.
        /// </summary>
        private XmlDocument OpenXmlFooter(string footerFile)
        {
            if (footerFile == null) return null;

            String footerFileUTF8 = footerFile;
            var doc = new XmlDocument();
            doc.XmlResolver = null;

            using (StreamReader inpStreamReaderUTF_8 = new StreamReader(footerFileUTF8, System.Text.Encoding.GetEncoding("UTF-8")))
            {
                doc.Load(inpStreamReaderUTF_8);
            }
            return doc;
        }

        /// <summary>
        /// Stores the parsed header and reports whether one was loaded; the result is false only
        /// when no path was set, since parse errors throw.
        /// </summary>
        public bool loadXmlHeader(string headerFile)
        {
            xmlHeader = OpenXmlHeader(headerFile);
            if (xmlHeader != null)
                return true;
            else
                return false;
        }
        /// <summary>
        /// Footer counterpart of loadXmlHeader; the path stays null when no segment's tail held a
        /// footer.
        /// </summary>
        public bool loadXmlFooter(string footerFile)
        {
            xmlFooter = OpenXmlFooter(footerFile);
            if (xmlFooter != null)
                return true;
            else
                return false;
        }
    }
}
