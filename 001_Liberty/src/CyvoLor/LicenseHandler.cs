/*
 * Builds and reads RSA-protected license data. Outgoing hardware queries are split into
 * 80-character ASCII chunks, and each chunk is encrypted with OAEP under the gateway public key,
 * then base64-encoded. Incoming licenses are decrypted in 128-byte blocks with the private key
 * from a key container. They are accepted only if a SHA256 PKCS#1 signature over the GUID line
 * verifies against the gateway public key. runLicenseCheck then reads the decrypted text as
 * alternating key and value lines. It compares the MD5 and SHA1 entries with hashes of the GUID
 * plus a hardware string that HardwareInfo rebuilds from the query file. The two main entry points
 * act only when IAm.id is RENLAREXService.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace CyvoLor
{
    public static class LicenseHandler
    {
        /// <summary>
        /// loadRSAPublicKey appends ".rsa.pem" to this to form its default file name.
        /// </summary>
        public static string licensePublicContainer = "CN=LibertyLicensekey";

        public static bool isOAEP = true;


        /// <summary>
        /// Plaintext chunk length in characters for encryptWithPublicRSA. With OAEP (SHA-1)
        /// padding, a 128-byte modulus accepts at most 86 plaintext bytes, so an 80-byte chunk
        /// fits.
        /// </summary>
        public static int rsaBlockSize = 80;
        /// <summary>
        /// Ciphertext block length used by decryptSignedRSA. Each RSA ciphertext is exactly the
        /// modulus length, which is 128 bytes for a 1024-bit key.
        /// </summary>
        public static int rsaKeySize = 128;
        public static string queryDataFile = DataProtection.queryFileName;
        public static string licenseFile = @"license.bin";

        /// <summary>
        /// Yields a1 and then a2 lazily. Callers call ToArray on each loop pass, so the accumulated
        /// bytes are materialised before the next block is appended.
        /// </summary>
        public static IEnumerable<byte> combineByteArrays(byte[] a1, byte[] a2)
        {
            foreach (var ret in a1)
                yield return ret;
            foreach (var ret in a2)
                yield return ret;
        }




        /// <summary>
        /// Returns null when the file is absent, so a missing query file is not an exception.
        /// </summary>
        public static string loadQueryDataFile(string path = null)
        {
            if (path == null) {
                path = queryDataFile;
            }
            if (!File.Exists(path))
            {
                return null;
            }
            string queryData = File.ReadAllText(path);
            return queryData;
        }

        /// <summary>
        /// Returns null when the file is absent. Otherwise it returns decryptSignedRSA's result,
        /// which is itself null for a bad length, a failed signature or a decryption error.
        /// </summary>
        public static string loadEncryptedLicenseFile(string privKeyXml, string pubKeyXML, string path = null) {
            byte[] data = null;
            if (path == null)
            {
                path = licenseFile;
            }
            if (!File.Exists(path)) {
                return null;
            }
            data = File.ReadAllBytes(path);
            string licenseData = decryptSignedRSA(data, privKeyXml, pubKeyXML);
            return licenseData;
        }
        /// <summary>
        /// Returns the key text unchanged, or null when the file does not exist.
        /// </summary>
        public static string loadRSAPublicKey(string path = null) {
            if (path == null)
            {
                path = licensePublicContainer + ".rsa.pem";
            }
            string rsaKeyString = null;
            if (!File.Exists(path))
            {
                return null;
            }
            rsaKeyString = File.ReadAllText(path);
            return rsaKeyString;
        }
        /// <summary>
        /// Example: a 170-character string gives byteCount 3 and chunks of 80, 80 and 10
        /// characters. Each chunk becomes one 128-byte ciphertext, for 384 bytes in total, which is
        /// a multiple of rsaKeySize as decryptSignedRSA expects. ASCII encoding produces one byte
        /// per character, so character offsets and byte offsets line up.
        /// </summary>
        public static byte[] encryptWithPublicRSA(string file, string pubKeyXml)
        {
            var cp = new CspParameters();
            var rsaPub = new RSACryptoServiceProvider(cp); //public key

            rsaPub.FromXmlString(pubKeyXml);

            int blockSize = rsaBlockSize;
            // Ceiling division: a partial trailing chunk still needs its own block.
            var remainder = file.Length % blockSize;
            var byteCount = file.Length / blockSize;
            if (remainder != 0)
                byteCount++;
            
            var rsaParam = rsaPub.ExportParameters(false);
            IEnumerable<byte> data = new byte[0];
            try
            {
                for (int i = 0; i < byteCount; i++)
                {
                    // Takes the smaller of a full block and the characters remaining, so the last
                    // chunk is not read past the end.
                    var currentBlockSize = blockSize < file.Length - (i * blockSize) ? blockSize : file.Length - (i * blockSize);
                    var currentBlock = Encoding.ASCII.GetBytes(file).SubArray<byte>(i * blockSize, currentBlockSize);
                    var currentByteArray = rsaPub.Encrypt(currentBlock, isOAEP);
                    data = combineByteArrays(data.ToArray(), currentByteArray);
                }
            }
            catch (Exception e)
            {
                RTIlog.debug(@"Encryption failed: " + e.ToString());
            }
            return data.ToArray();
        }
        /// <summary>
        /// Decrypts a file with the given RSA keys and verifies its signature
        /// </summary>
        public static string decryptSignedRSA(byte[] file, string privKeyXml, string pubKeyXml)
        {
            IEnumerable<byte> data = new byte[0];
            var cp = new CspParameters();
            var rsaPub = new RSACryptoServiceProvider(cp); //public key
            var cp2 = new CspParameters();
            var rsaPriv = new RSACryptoServiceProvider(cp2); //private key

            rsaPub.FromXmlString(pubKeyXml);
            rsaPriv.FromXmlString(privKeyXml);


            // The input must be a whole number of 128-byte blocks. For example, 384 bytes gives 3
            // blocks, while 300 bytes returns null before any decryption.
            int blockSize = rsaKeySize;
            var remainder = file.Length % blockSize;
            var byteCount = file.Length / blockSize;
            if (remainder != 0)
                return null;

            var rsaParam = rsaPub.ExportParameters(false);
            var rsaParamPriv = rsaPriv.ExportParameters(true);
            
            string operationResult = null;
            bool success = false;
            try
            {
                for (int i = 0; i < byteCount; i++)
                {
                    var x = file.SubArray(i * blockSize, blockSize);
                    // Each block is decrypted separately with the private key, and the plaintexts
                    // are concatenated in order.
                    var currentByteArray = rsaPriv.Decrypt(x, isOAEP);
                    data = combineByteArrays(data.ToArray(), currentByteArray);
                }
                var decryptByteArray = data.ToArray();
                var decryptString = Encoding.ASCII.GetString(decryptByteArray);
                // The plaintext is split on CRLF and rejoined with Environment.NewLine. Callers
                // later split it again on "\r\n", so this assumes a Windows newline.
                var decryptStrings = Regex.Split(decryptString, "\r\n");
                
                operationResult = String.Join(Environment.NewLine, decryptStrings);
                var guid = getParameter(decryptStrings, "GUID");
                var signature = getParameter(decryptStrings, "SIGNATURE");
                // Success needs both a GUID line and a SIGNATURE line. A missing line, bad base64
                // or a decryption error throws, is logged here, and leads to a null return.
                success = verifySignature(rsaPub, guid, signature);
            }
            catch (Exception e)
            {
                RTIlog.debug(@"Decryption failed: " + e.ToString());
            }
            
            if (success)
            {
                return operationResult;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the line after the first line whose upper-cased text equals the key, or null
        /// when no line matches. Only the searched lines are upper-cased, so keys must be passed in
        /// upper case.
        /// </summary>
        private static string getParameter(string[] lines, string line)
        {
            int index = -1;
            for(int i = 0; i < lines.Count(); i++)
            {
                if (lines[i].ToUpper() == line)
                {
                    index = i + 1;
                    break;
                }
            }
            if (index == -1)
            {
                return null;
            }
            return lines[index];
        }
        /// <summary>
        /// Hashes the ASCII bytes of the GUID with SHA256, decodes the base64 signature, and checks
        /// it as a PKCS#1 v1.5 signature with the gateway public key.
        /// </summary>
        private static bool verifySignature(RSACryptoServiceProvider rsaPub, string guid, string signature)
        {
            RSAPKCS1SignatureDeformatter verifyDeformatter = new RSAPKCS1SignatureDeformatter(rsaPub);
            var sha256 = SHA256.Create();
            var hashByteArray = sha256.ComputeHash(Encoding.ASCII.GetBytes(guid));
            byte[] SignedHashValue = System.Convert.FromBase64String(signature);
            verifyDeformatter.SetHashAlgorithm("SHA256");
            if (verifyDeformatter.VerifySignature(hashByteArray, SignedHashValue))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Produces the base64 RSA ciphertext of the current hardware description. It returns null
        /// for any other service identity, and null when an exception occurs; the exception is
        /// logged.
        /// </summary>
        public static string getEncryptedQueryDataFileWithResultsInBase64String()
        {
            string retValue = null;
            try {
                if (IAm.id != IAm.ID.RENLAREXService)
                {
                    return null;
                }
                var bb = new byte[1] { 0 };

                var queryFileByteArray = DataProtection.loadData(DataProtection.queryFileName);
                bool queryFileExists = (queryFileByteArray != bb); // clear file
                var gwpubkeyByteArray = DataProtection.loadData(DataProtection.gatewayPubKeyFilename);
                KeyManagement.checkContainerExistence(Initialization.clearData.ID.LibertyPrivateKeyContainer.ToString(), false);
                if (!queryFileExists)
                    return null;

                var data = DataProtection.loadData(DataProtection.queryFileName);
                var sdata = Encoding.ASCII.GetString(data);
                // Lines are split on Environment.NewLine with empty entries removed. An empty file
                // leaves no element 0, so the access below throws and the method returns null.
                var queryStrings = sdata.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                string[] hardwareInfo = queryStrings;
                List<string> list1 = new List<string>();
                // Only the lines between a leading "VERSION" line and the first "END" are kept.
                // For example, "VERSION", "CPU", "DISK", "END", "X" yields ["CPU","DISK"]. If
                // there is no VERSION header, an empty array goes to HardwareInfo.
                if (hardwareInfo[0] == "VERSION")
                {
                    for (var i = 1; i < hardwareInfo.Count(); i++)
                    {
                        if (hardwareInfo[i] == "END")
                            break;
                        if (hardwareInfo[i] != "")
                            list1.Add(hardwareInfo[i]);
                    }
                }
                var hardwareInformation = HardwareInfo.getHardwareQueryResultString(list1.ToArray());

                var pubKeyData = DataProtection.loadData(DataProtection.gatewayPubKeyFilename);
                var pubKey = Encoding.ASCII.GetString(pubKeyData);

                var enceptedLicenseData = encryptWithPublicRSA(hardwareInformation, pubKey);
                retValue = Convert.ToBase64String(enceptedLicenseData);
                
            }
            catch (Exception e)
            {
                RTIlog.debug(@"error creating hardware string: " + e.ToString());
            }
            return retValue;
        }
        /// <summary>
        /// Decrypts the license at path and reads it as key/value line pairs. An odd line count
        /// returns null; for example, "A\r\nB\r\n" splits into "A", "B", "" and is rejected. A
        /// repeated key makes Dictionary.Add throw, and that exception is not caught here.
        /// </summary>
        public static Dictionary<string,string> getLincenseDict(string path)
        {
            

            var pubKeyXml = Encoding.ASCII.GetString(DataProtection.loadData(DataProtection.gatewayPubKeyFilename));
            string privKeyXml = StoreKey.GetKeyFromContainer(Initialization.clearData.ID.LibertyPrivateKeyContainer.ToString());
            var licenseString = loadEncryptedLicenseFile(privKeyXml, pubKeyXml, path);
            if (licenseString == null)
                return null;

            string[] decryptStrings;
            decryptStrings = decryptStrings = Regex.Split(licenseString, "\r\n");
            
            if (decryptStrings.Count() % 2 != 0)
                return null;

            Dictionary<string, string> licenseDict = new Dictionary<string, string>();
            int index = 0;
            while (index < decryptStrings.Count())
            {
                licenseDict.Add(decryptStrings[index], decryptStrings[index + 1]);
                index = index + 2;
            }
            return licenseDict;
        }
        public static bool checkLicenseFileExistence()
        {
            // Checks only %APPDATA%\Liberty\license.bin. This path is separate from the
            // DataProtection.loadData lookup that runLicenseCheck uses.
            string licensePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Liberty\\", licenseFile);
            if (File.Exists(licensePath))
            {
                return true;
            } else
            {
                return false;
            }
        }
        /// <summary>
        /// Returns false for other service identities, empty license data, a failed decryption or
        /// signature check, an odd number of lines, or a hash mismatch. On success it sets guid
        /// and, if present, licenseModules.
        /// </summary>
        public static bool runLicenseCheck(out string guid, out string licenseModules)
        {
            guid = null;
            licenseModules = null;
            if (IAm.id != IAm.ID.RENLAREXService)
            {
                return false;
            }
            Dictionary<string, string> licenseDict = new Dictionary<string, string>();
            var licenseByteArray = DataProtection.loadData(licenseFile);
            // A single zero byte is treated like a missing file, as the convention for cleared
            // data.
            if ((licenseByteArray == null) || (licenseByteArray.Length == 1 && licenseByteArray[0] == (Byte)0))
            {
                return false;
            }
            var pubKeyXml = Encoding.ASCII.GetString(DataProtection.loadData(Initialization.clearData.fileNameDict[Initialization.clearData.ID.GatewayPublickey]));
            string privKeyXml = StoreKey.GetKeyFromContainer(Initialization.clearData.ID.LibertyPrivateKeyContainer.ToString());
            var licenseData = decryptSignedRSA(licenseByteArray, privKeyXml, pubKeyXml);
            if (licenseData == null)
            {
                return false;
            }

            string[] licenseStrings;
            licenseStrings = Regex.Split(licenseData, "\r\n");

            if (licenseStrings.Count() % 2 != 0)
                return false;

            int index = 0;
            while (index < licenseStrings.Count())
            {
                // A repeated key throws ArgumentException here. A license without GUID, MD5 or
                // SHA1 entries makes the indexers below throw KeyNotFoundException.
                licenseDict.Add(licenseStrings[index], licenseStrings[index + 1]);
                index = index + 2;
            }

            // load hardware
            var queryFileByteArray = DataProtection.loadData(DataProtection.queryFileName);
            var bb = new byte[1] { 0 };
            bool queryFileExists = (queryFileByteArray != bb); // clear file

            if (!queryFileExists)
            {
                return false;
            }
            var queryData = queryFileByteArray;
            var queryFileString = Encoding.ASCII.GetString(queryData);
            var queryStrings = queryFileString.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            string[] hardwareInfo = queryStrings;
            List<string> list1 = new List<string>();
            if (hardwareInfo[0] == "VERSION")
            {
                for (var i = 1; i < hardwareInfo.Count(); i++)
                {
                    if (hardwareInfo[i] == "END")
                        break;
                    if (hardwareInfo[i] != "")
                        list1.Add(hardwareInfo[i]);
                }
            }
            var hardwareInformation = HardwareInfo.getHardwareQueryResultString(list1.ToArray());

            // Example input: "GUID", the GUID value and the hardware string, joined by newlines.
            // This must match exactly what produced the stored hashes.
            var dataToValidate = "GUID" + Environment.NewLine + licenseDict["GUID"] + Environment.NewLine + hardwareInformation;
            var md5string = licenseDict["MD5"];
            var enceptedLicenseData = Encoding.UTF8;
            var sha1Data = licenseDict["SHA1"];
            var encodingASCII = Encoding.ASCII;
            // MD5 is computed over UTF-8 bytes and SHA1 over ASCII bytes. Each is compared
            // case-insensitively as hex, and both must match.
            bool md5Success = checkMD5Hash(dataToValidate, md5string, enceptedLicenseData);
            bool sha1Success = checkSHA1(dataToValidate, sha1Data, encodingASCII);

            if (md5Success)
            {
                if (sha1Success)
                {
                    guid = licenseDict["GUID"];
                    if (licenseDict.ContainsKey("MODULES"))
                    {
                        // Underscores in the MODULES value are returned as tab separators.
                        licenseModules = licenseDict["MODULES"].Replace("_", "\t");
                    }
                    return true;
                    
                }
            }
            return false;
        }

        /// <summary>
        /// Writes the input and its MD5 hash to the console, then hashes the input again inside
        /// VerifyMd5Hash for the comparison.
        /// </summary>
        private static bool checkMD5Hash(string input, string md5string, Encoding enc)
        {
            string source = input;

            using (MD5 md5Hash = MD5.Create())
            {
                string hash = GetMd5Hash(md5Hash, source, enc);

                // Output the MD5 hash
                Console.WriteLine("The MD5 hash of " + source + " is: " + hash + ".");

                Console.WriteLine("Verifying the hash...");

                if (VerifyMd5Hash(md5Hash, source, md5string, enc))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// Returns 32 lowercase hex characters, two per byte of the 16-byte digest.
        /// </summary>
        static string GetMd5Hash(MD5 md5Hash, string input, Encoding enc)
        {

            // Convert the input string to a byte array and compute the hash.
            byte[] data = md5Hash.ComputeHash(enc.GetBytes(input));

            // Create a new Stringbuilder to collect the bytes
            // and create a string.
            StringBuilder sBuilder = new StringBuilder();

            // Loop through each byte of the hashed data 
            // and format each one as a hexadecimal string.
            for (int i = 0; i < data.Length; i++)
            {
                sBuilder.Append(data[i].ToString("x2"));
            }

            // Return the hexadecimal string.
            return sBuilder.ToString();
        }
        static bool VerifyMd5Hash(MD5 md5Hash, string input, string hash, Encoding enc)
        {
            // Hash the input.
            string hashOfInput = GetMd5Hash(md5Hash, input, enc);

            // Create a StringComparer an compare the hashes.
            StringComparer comparer = StringComparer.OrdinalIgnoreCase;

            // OrdinalIgnoreCase lets a stored hash in upper case still match the lowercase output.
            if (0 == comparer.Compare(hashOfInput, hash))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Both strings are lower-cased, so the uppercase output of CalculateSHA1 matches either
        /// case. A null sha1str throws.
        /// </summary>
        public static bool checkSHA1(string input, string sha1str, Encoding enc)
        {
            var result = CalculateSHA1(input, enc);
            if (result.ToLower() == sha1str.ToLower())
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        public static string CalculateSHA1(string text, Encoding enc)
        {
            byte[] buffer = enc.GetBytes(text);
            SHA1CryptoServiceProvider cryptoTransformSHA1 =
              new SHA1CryptoServiceProvider();
            // BitConverter gives uppercase pairs such as "AB-CD". Removing the dashes leaves 40
            // hex characters.
            string hash = BitConverter.ToString(
              cryptoTransformSHA1.ComputeHash(buffer)).Replace("-", "");

            return hash;
        }
    }
}
