/*
 * Reversibly scrambles password strings for storage and restores them. For each character, Encrypt
 * writes a random index squared, then the character of rndStr at that index as a check mark, then
 * the character itself. The result is Base64-encoded from ASCII bytes. Decrypt reverses this and
 * returns its input unchanged whenever the text does not fit that format, so plain stored values
 * pass through.
 */
using System;
using System.Text;

namespace LibertyConfigEditor
{
    static class SimpleEncryption
    {
        private static readonly string rndStr = "iEuVFcqQvEQPWQmTdQyJEwBMoPNafMBZkaEKkOMlGRKqudvFPhPbABOYVEfqZoGxfehUkCpUGUjIwVKhlKVqJJIDOHeRcdzlixSudkCCZQhedTFguFBrzkxUObpoyaLJKkBZpTvtLxQiwNtuRvSiDRzVNjwEsSzynTGiYRORxNeYqOiWODmFeiTfyoRbnvCPbyEdyTJAVNPSGzolzhqJOuJeIGVbXKXKrJYGMVedJaSsPBtMkfyTEbraWAGUbcEQhqQlTBnLrnrmCjIepzeBUWHlxSZKFGQLQFnCRLZEjopQ";

        public static string Decrypt(string password)
        {
            string passDec = "";

            try
            {
                string passEnc = Encoding.ASCII.GetString(Convert.FromBase64String(password));


                int i = 0;
                int passEncLen = passEnc.Length;

                if (passEnc.Length == 0)
                    return password;

                if (passEnc[0] < '0' || passEnc[0] > '9')
                    return password;

                do
                {
                    int start = i;
                    // The loop scans the digit run holding the squared index, stopping at the last
                    // character so a check and a payload character can still follow.
                    for(; i < passEncLen - 1 && passEnc[i] >= '0' && passEnc[i] <= '9'; i++);

                    if (start == i)
                        return password;

                    string posStr = passEnc.Substring(start, i - start);
                    int position = Convert.ToInt32(posStr);

                    //Simple check
                    int charPos = (int)Math.Sqrt(position);
                    if (rndStr[charPos] != passEnc[i])
                        return password;

                    // The payload character follows the check character, and the second increment
                    // moves i onto the next group's digits.
                    passDec += passEnc[++i];
                    i++;
                }
                while (i<passEncLen - 1);

            }
            catch(Exception)
            {
                return password;
            }



            return passDec;
        }

        public static string Encrypt(string password)
        {
            string passEnc = "";

            int i = 0;
            int rndLen = rndStr.Length;
            Random random = new Random();
            for (; i < password.Length; i++)
            {
                int rnd = random.Next(rndLen);
                // Math.Pow returns a double, and for indices within rndStr's length its ToString
                // is a plain integer, which Decrypt's digit scan relies on.
                passEnc += Math.Pow(rnd, 2).ToString();
                passEnc += Convert.ToString(rndStr[rnd]);
                passEnc += password[i];
            }

            return Convert.ToBase64String(Encoding.ASCII.GetBytes(passEnc));
        }
    }
}
