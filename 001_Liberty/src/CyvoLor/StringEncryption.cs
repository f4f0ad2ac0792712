/*
 * Holds a fixed set of identifiers as encoded text and returns each one either as stored or
 * decoded, on request. Each private field is read only by its matching accessor in the nested ID
 * class. That accessor returns the field unchanged when plain is false, and otherwise passes it
 * through decode. decode reverses the characters, then Base64-decodes them and reads the bytes as
 * UTF-8. Nothing is cached, so every plain request decodes the value again.
 */
using System;
using System.Linq;
using System.Text;

namespace CyvoLor
{
    /// <summary>
    /// The fields are not readonly, but no member of this class assigns them; they are only read,
    /// by the accessors in ID.
    /// </summary>
    public static class StringEncryption
    {
        /*** Key IDs ***/
        private static String libertyPrivateKeyContainerId = "Q1RuZ3ZmTzg1";
        /// <summary>
        /// This field and those after it keep their value in the form ID.decode expects: a Base64
        /// string written with its characters in reverse order.
        /// </summary>
        private static String gatewayPublicKeyId = "QzEwbDg4MV9GUk9N";
        private static String checkContainerExistenceId = "Y25jZXhFbHVGdFJhcFlhRmRo";
        private static String createAndSaveKeyId = "d3BHbnF2dGVFd0F2ZWhDUFFVUU5uT2VDdGFlUA==";
        private static String deleteKeyId = "UHRrRENkcnRpa2dRbGZ1cFpOZWd6bHh5cmtndEtyaGZsaQ==";
        private static String retrieveKeyId = "RnNrQnV1dHNrYWJlVndwaGN6dWtOZWhmTGt2Z0h1b3A=";
        private static String requestDecoderId = "U3drQnV0cmNMa0Jma2ZOZnZrVmZrUG5GZXJmaGlkQ2JjcktocngweGFzVktjS213a0Zra3hoZ2ttT3JtTmtOZUtyTXNoUE5Ma2p1WGdoYkdsaWJlcnR5aWdtWHNrbGZnZ0t0aGdyc2tndXJraGtRa3hvZ2k=";
        private static String updateIterationNumberId = "dmlub3BTZWlsZlJRalNzdVZRYUJncmhFbkx2QnplYWVwTXhzdHN1Y0hrQ2prcUJiT0FxUUc=";
        private static String restartMessagePipeId = "TGZ1Q1JtZ3h2YXVocEJnZ2UyR3FnbHZ4em1fUld3dmhqYnQ=";
        private static String dataProtectionId = "VmpoZmhQS3B0a0tzdW5OVjN3Z3FGdGJRa0tBbU5rS2hobUxrZ0hobUxrdGhQS0xudEZtQ2ttdEJrc0ZmVmdOaGhNZnJrbDB2aEZ3b1JrdWdZc0JrdGhQS3RyS25ZaGtQSnVnbEpzU2ttb1hzbGttaXZuRg==";
        private static String loadProtectedFileId = "SlJDUnNleU9PQnlNRUlBR1FCQUJJeGdrU290ZWJvRk5yLUJvRQ==";
        private static String saveProtectedFileId = "UlFyckJ5cmJraUdrZ3hJZE1paURWcmd6b0RWTU94UHBudWx5a2JPT1JzcVFYT1hUWHk=";
        private static String deleteProtectedFileId = "aW1oZk1NdXRMS1Nva1JzdUhkZlByRGdHSHdqaE9fdHhCR2JvcyhzcCxzaEJvWHNlb1B3ZmNwa2hlZHJoT0tfb1VvcnJrb09jcFJzY3hqV2NIZWtzS0FycmtjUG9vYlN1VGtseVlzaA==";
        private static String loadGatewayPubKeyId = "akdub3dKd29Xbml0aEpMY21zb0RoTExuZmJua2pmaFBvc3ZGaWJCYWNrVXBNYXlrZXlAUlNBK1RLdzpraH5saHU=";
        private static String saveGatewayPubKeyId = "eXtmcFJxdm9oRlV1aUxna1d2R29XaEhzZGJ3d2dHb1hob1JXY0JfbHFjaF9pdGt1aw==";
        private static String saveLibertyPrivateKeyId = "REpuH7PqJ3abGig1KRBbcXQgkbGnn5lrbgfLYAybFrOGAObsUdJ5Jq6StFYeRIdynMDgHLtER2n8clP=";
        private static String pingPongId = "eXNtVVhjVlBNY0FsbF9yX0ZlcXhzaF9UckVvckphQ3FSeHNwe01lbWJ1QklmQ0hlY2sucHdld2I=";
        private static String getEncryptedQueryResultsId = "bldtdFhseXBtWFBzT3NseWFJeGtvaztySHBldGVkbXZ0cUtMdVRWaD1iYm1QemJDa0ovKzlrLVBFdVd+Sn51bkl6MnV1SVg0aUgzTWVvUXVkblB6YkV1c3R0amt5Y3BLZVh2Z09pIEpLdlQkWF5Mb0had05hVD1JaVRKWGpVV09xVHozcDUzcFh6U05fSjw3bjhfTn40TlFJUEo0Om9kSFdUWFZQSUxLWXplcC0hbXE=";
        private static String saveLicenseFileId = "SUx4cHNGbmllYnJ6dmhvT1lTSnVjaWRufHt8OA==";
        private static String deleteLicenseFileId = "a0xyc2hieG1Jc2tGYk9vTnhPc2Zhfn47ZnFfWWF3eXB2QkJ7LVR4clhl";
        private static String checkLicenseFileInstalledId = "a2ZraXNMeWtiQnJmbHVPd3dibENmb264bJoxdqFoXH4KRHhdDGV8wcWs=";
        private static String licenseCheckId = "Z09laHludE9udWlkd3lwTEVUfCdgUlVoa2d0ZW5yVylCZSh3cjliaGY=";
        private static String orvenyId = "am92ZmlkeFBpbmdzRXZ3d3dFZW4=";
        private static String widestarId = "andveEJ0ZG5Nc21DbUhzUUdLWGRSUlRFa0RPU3JveldsYXNSaGVRVXFkcUpsQVhXdml3d210OGtnJ3d1X3hOaFNlJ2lnSVtVazQlR1NyU0dmJCR0flNpa0FvSyZ+dElhayR7dlh4RnQ=";
        private static String ownxLicenseId = "cHhwVGVsaGBmR2lfZkB0ZnRCR18uc2N1ZSpReHpXY2hzd2IqYWRYcHEqIWZXeCphf2NqcVRWSw==";

        /// <summary>
        /// Provides one accessor per field, all with the same contract. If plain is false, which is
        /// the default, the accessor returns the stored encoded text. If plain is true, it returns
        /// the result of decode. decode and ReverseString are public as well, so callers can decode
        /// other values stored in the same format.
        /// </summary>
        public static class ID
        {
            public static String LibertyPrivateKeyContainer(Boolean plain = false) 
            {
                // A call with no argument returns the encoded form, which must still go through
                // decode before it is read as text.
                return (plain == false) ? StringEncryption.libertyPrivateKeyContainerId : decode(StringEncryption.libertyPrivateKeyContainerId);
            }
            public static String GatewayPublicKey(Boolean plain = false)
            {
                return (plain == false) ? StringEncryption.gatewayPublicKeyId : decode(StringEncryption.gatewayPublicKeyId);
            }
            public static String CheckContainerExistence(Boolean plain = false)
            {
                return (plain == false) ? StringEncryption.checkContainerExistenceId : decode(StringEncryption.checkContainerExistenceId);
            }
            public static string CreateAndSaveKey(Boolean plain = false)
            {
                return (plain == false) ? StringEncryption.createAndSaveKeyId : decode(StringEncryption.createAndSaveKeyId);
            }
            public static string DeleteKey(Boolean plain = false)
            {
                return (plain == false) ? StringEncryption.deleteKeyId : decode(StringEncryption.deleteKeyId);
            }
            public static string RetrieveKey(Boolean plain = false)
            {
                return (plain == false) ? StringEncryption.retrieveKeyId : decode(StringEncryption.retrieveKeyId);
            }
            public static string RequestDecoder(Boolean plain = false)
            {
                // If the stored value is not valid reversed Base64, only the plain=true path
                // fails; the default path returns the text without checking it.
                return (plain == false) ? StringEncryption.requestDecoderId : decode(StringEncryption.requestDecoderId);
            }
            public static string UpdateIterationNumber(Boolean plain = false)
            {
                return (plain == false) ? StringEncryption.updateIterationNumberId : decode(StringEncryption.updateIterationNumberId);
            }
            public static string RestartMessagePipe(Boolean plain = false)
            {
                return (plain == false) ? StringEncryption.restartMessagePipeId : decode(StringEncryption.restartMessagePipeId);
            }
            public static string DataProtection(Boolean plain = false)
            {
                return (plain == false) ? StringEncryption.dataProtectionId : decode(StringEncryption.dataProtectionId);
            }
            public static string LoadProtectedFile(Boolean plain = false)
            {
                return (plain == false) ? StringEncryption.loadProtectedFileId : decode(StringEncryption.loadProtectedFileId);
            }
            public static string SaveProtectedFile(Boolean plain = false)
            {
                return (plain == false) ? StringEncryption.saveProtectedFileId : decode(StringEncryption.saveProtectedFileId);
            }
            public static string DeleteProtectedFile(Boolean plain = false)
            {
                return (plain == false) ? StringEncryption.deleteProtectedFileId : decode(StringEncryption.deleteProtectedFileId);
            }
            public static string LoadGatewayPubKey(Boolean plain = false)
            {
                return (plain == false) ? StringEncryption.loadGatewayPubKeyId : decode(StringEncryption.loadGatewayPubKeyId);
            }
            public static string SaveGatewayPubKey(Boolean plain = false)
            {
                return (plain == false) ? StringEncryption.saveGatewayPubKeyId : decode(StringEncryption.saveGatewayPubKeyId);
            }
            public static string SaveLibertyPrivateKey(Boolean plain = false)
            {
                return (plain == false) ? StringEncryption.saveLibertyPrivateKeyId : decode(StringEncryption.saveLibertyPrivateKeyId);
            }
            public static string PingPong(Boolean plain = false)
            {
                return (plain == false) ? StringEncryption.pingPongId : decode(StringEncryption.pingPongId);
            }
            public static string GetEncryptedQueryResults(Boolean plain = false)
            {
                return (plain == false) ? StringEncryption.getEncryptedQueryResultsId : decode(StringEncryption.getEncryptedQueryResultsId);
            }
            public static string SaveLicenseFile(Boolean plain = false)
            {
                return (plain == false) ? StringEncryption.saveLicenseFileId : decode(StringEncryption.saveLicenseFileId);
            }
            public static string DeleteLicenseFile(Boolean plain = false)
            {
                return (plain == false) ? StringEncryption.deleteLicenseFileId : decode(StringEncryption.deleteLicenseFileId);
            }
            public static string CheckLicenseFileInstalled(Boolean plain = false)
            {
                return (plain == false) ? StringEncryption.checkLicenseFileInstalledId : decode(StringEncryption.checkLicenseFileInstalledId);
            }
            public static string LicenseCheck(Boolean plain = false)
            {
                return (plain == false) ? StringEncryption.licenseCheckId : decode(StringEncryption.licenseCheckId);
            }
            /// <summary>
            /// These last three names are cased differently, but each follows the same plain/decode
            /// contract as the accessors above.
            /// </summary>
            public static string orveny(Boolean plain = false)
            {
                return (plain == false) ? StringEncryption.orvenyId : decode(StringEncryption.orvenyId);
            }
            public static string WIDESTAR(Boolean plain = false)
            {
                return (plain == false) ? StringEncryption.widestarId : decode(StringEncryption.widestarId);
            }
            public static string ownxLicense(Boolean plain = false)
            {
                return (plain == false) ? StringEncryption.ownxLicenseId : decode(StringEncryption.ownxLicenseId);
            }
            /// <summary>
            /// Undoes the storage format by reversing the reversal and then Base64-decoding.
            /// Example: "=8GbsVGa" reversed is "aGVsbG8=", whose Base64 bytes read as UTF-8 give
            /// "hello".
            /// </summary>
            public static string decode(String s)
            {
                // The reversal has to come first. Read in stored order, any '=' padding sits at
                // the start of the string, where Base64 does not allow it, so decoding the stored
                // text directly would fail or produce different bytes.
                s = ReverseString(s);
                // Throws FormatException if the reversed text is not valid Base64, for example a
                // length that is not a multiple of four or characters outside the alphabet.
                // Nothing here catches it, so it reaches the caller. A null argument fails
                // earlier, inside ReverseString.
                byte[] decbuff = Convert.FromBase64String(s);
                // Byte sequences that are not valid UTF-8 are not rejected; Encoding.UTF8 replaces
                // them with U+FFFD, so a bad value can come back as altered text rather than as an
                // error.
                s = Encoding.UTF8.GetString(decbuff);
                return s;
            }
            /// <summary>
            /// Reverses UTF-16 code units, not whole characters, so a surrogate pair would be split
            /// apart. The Base64 alphabet is plain ASCII, so the values decode uses here are
            /// unaffected.
            /// </summary>
            public static string ReverseString(String s)
            {
                char[] charArray = s.ToCharArray();
                // ToCharArray returns a new array, so reversing it in place leaves s unchanged.
                Array.Reverse(charArray);
                return new string(charArray);
            }
        }

    }
}
