/*
 * Encodes a password as Base64 and decodes it back. For each character, Encrypt writes the square
 * of a random index into rndStr, then the rndStr character at that index, then the password
 * character. Decrypt walks that layout, checks each marker against rndStr and collects the
 * characters. Whenever the text does not fit the layout, Decrypt returns its input unchanged.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace LibertyConfigEditor
{
    internal static class SimpleEncryption
    {
        /// <summary>
        /// Both methods must see identical text here, because indexes are drawn below its length
        /// and checked against it.
        /// </summary>
        private static readonly string rndStr = "iEuVFcqQvEQPWQmTdQyJEwBMoPNafMBZkaEKkOMlGRKqudvFPhPbABOYVEfqZoGxfehUkCpUGUjIwVKhlKVqJJIDOHeRcdzlixSudkCCZQhedTFguFBrzkxUObpoyaLJKkBZpTvtLxQiwNtuRvSiDRzVNjwEsSzynTGiYRORxNeYqOiWODmFeiTfyoRbnvCPbyEdyTJAVNPSGzolzhqJOuJeIGVbXKXKrJYGMVedJaSsPBtMkfyTEbraWAGUbcEQhqQlTBnLrnrmCjIepzeBUWHlxSZKFGQLQFnCRLZEjopQ";

        public static string Decrypt(string password)
        {
            var output = "";
            try
            {
                // Restores '=' padding that may have been stripped. Example: a length of 10 is
                // padded to 12.
                if (password.Length % 4 > 0)
                    password = password.PadRight(password.Length + 4 - password.Length % 4, '=');

                string data = Encoding.ASCII.GetString(Convert.FromBase64String(password));

                int iPos = 0;
                int len = data.Length;
                if (data.Length == 0)
                    return password;

                // Input that does not decode to a leading digit is returned as given, so a value
                // that was never encoded passes straight through.
                if (data[0] < '0' || data[0] > '9')
                    return password;
                do
                {
                    var oldPos = iPos;
                    //Get the first number
                    while (iPos < len - 1 && data[iPos] >= '0' && data[iPos] <= '9')
                        iPos++;

                    if (oldPos == iPos)
                        return password;

                    var strNo = data.Substring(oldPos, iPos - oldPos);
                    var totalNo = Convert.ToInt32(strNo);
                    //calculate the rn index (no has been calculate by Math.Pow(index,2);)
                    var index = (int)Math.Sqrt(totalNo);
                    if (rndStr[index] == data[iPos])
                    {
                        // The password character follows the marker. iPos then moves past it to
                        // the next digit group.
                        output += data[++iPos];
                        iPos++;
                    }
                    else
                        return password;
                } while (iPos < len - 1);
            }
            catch (Exception)
            {
                return password;
            }
            return output;
        }

        public static string Encrypt(string password)
        {
            var encoded = "";
            var rndStrLen = rndStr.Length;
            using (var generator = new RNGCryptoServiceProvider())
            {
                for (var i = 0; i < password.Length; i++)
                {
                    var indexRnd = NextIndex(generator, rndStrLen);
                    // Example: index 12 writes "144", then rndStr[12], then the password
                    // character. The square's digit count varies from one character to the next.
                    encoded += Math.Pow(indexRnd, 2).ToString();
                    encoded += Convert.ToString(rndStr[indexRnd]);
                    encoded += password[i];
                }
            }

            return Convert.ToBase64String(Encoding.ASCII.GetBytes(encoded));
        }

        private static int NextIndex(RandomNumberGenerator generator, int max)
        {
            var bytes = new byte[4];
            generator.GetBytes(bytes);
            // The modulo maps a random 32-bit value into the range 0 to max-1.
            return (int)(BitConverter.ToUInt32(bytes, 0) % (uint)max);
        }
    }
}
