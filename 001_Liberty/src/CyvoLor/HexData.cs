/*
 * Reads four hex-encoded key fields and the XML of an RSA public key out of the parent
 * StreamHandler's parsed header, then converts the hex strings to byte arrays. Nothing is read
 * when the parent reports no header, and any failure is logged, leaving that field and every later
 * one null.
 */
using System;
using System.Linq;
using System.Text;

namespace CyvoLor
{
    public class HexData
    {
        public string encryptedAES;
        public string publicRSA;
        public string encryptedCRCAES;
        public string clearAES;
        public string XMLpublicRSA;

        public byte[] byte_encryptedAES;
        public byte[] byte_publicRSA;
        public byte[] byte_encryptedCRCAES;
        public byte[] byte_clearAES;

        private StreamHandler Parent;

        public HexData(StreamHandler parent)
        {
            Parent = parent;
            //extract the hex values from xml header
            if (!Parent.hasXmlHeader)
                return;

            try
            {
                encryptedAES = Parent.xmlHeader.SelectSingleNode("//<<encryptedAESKey>>").Value;
                publicRSA = Parent.xmlHeader.SelectSingleNode("//<<publicRSA>>").Value;
                encryptedCRCAES = Parent.xmlHeader.SelectSingleNode("//<<encryptedCRCAES>>").Value;
                clearAES = Parent.xmlHeader.SelectSingleNode("//<<clearAESKey>>").Value;

                // Only the inner XML of the last matching RSA node is kept, since each loop pass
                // overwrites the field.
                System.Xml.XmlNodeList publicRSAnodeData = Parent.xmlHeader.SelectNodes("//<<publicRSA>>/<RSA>");
                foreach (System.Xml.XmlNode point in publicRSAnodeData)
                {
                    XMLpublicRSA = point.InnerXml.ToString();
                }

                byte_encryptedAES = hexStringToByteArray(encryptedAES);
                byte_publicRSA = hexStringToByteArray(publicRSA);
                byte_encryptedCRCAES = hexStringToByteArray(encryptedCRCAES);
                byte_clearAES = hexStringToByteArray(clearAES);
            }
            catch (Exception e)
            {
                Communicator.Log("CyvoLor Exception: " + e.ToString());
            }
        }

        /// <summary>
        /// Parses every pair of characters starting at an even index as one base-16 byte, so "0aFF"
        /// gives {0x0A, 0xFF}; an odd-length string makes the final two-character Substring throw.
        /// </summary>
        public byte[] hexStringToByteArray(string hex)
        {
            return Enumerable.Range(0, hex.Length)
                             .Where(x => x % 2 == 0)
                             .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                             .ToArray();
        }
        /// <summary>
        /// Inverse of hexStringToByteArray, writing two lowercase digits per byte: {0x0A, 0xFF}
        /// gives "0aff"; null input gives null.
        /// </summary>
        public string byteArrayToHexString(byte[] ba)
        {
            if (ba == null)
                return null;

            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
                hex.AppendFormat("{0:x2}", b);
            return hex.ToString();
        }
    }
}
