/*
 * Encrypts and decrypts with one RSA key pair held in csp, which is either freshly generated or
 * opened from a named container through StoreKey.getRSACryptoServiceProvider. rsaInitializeKeys
 * copies both parameter sets into pub_key and priv_key. rsaEncrypt runs it lazily, but rsaDecrypt
 * does not, so it must be called before any decryption. rsaImplementation only changes how
 * encryption runs; decryption always uses the static RSADecrypt helper with priv_key.
 * rsaEncryptPublic ignores all this state.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Diagnostics;

namespace CyvoLor
{
    public class RSAhandler
    {
        public RSAParameters pub_key;
        public RSAParameters priv_key;
        public RSACryptoServiceProvider csp;
        public bool isOAEP;
        public bool isInitialized;

        /// <summary>
        /// With the default OtherRSA, rsaEncrypt calls csp.Encrypt directly instead of rebuilding a
        /// provider from pub_key.
        /// </summary>
        public RsaImplementation rsaImplementation = RsaImplementation.OtherRSA; 

        public enum RsaImplementation
        {
            MicrosoftRSA,
            OtherRSA
        }

        public RSAhandler()
        {
        }

        public void rsaInitializeKeys(string containerName=null)
        {
            // Returns early once keys are loaded, so a later call with another container name
            // keeps the first pair.
            if (isInitialized)
                return;
            if (containerName == null || containerName=="")
                csp = new RSACryptoServiceProvider();
            else
            {
                csp = StoreKey.getRSACryptoServiceProvider(containerName);
            }

            // Both sets are exported so the static helpers can rebuild the key in a new provider;
            // priv_key also carries the private exponent and primes.
            pub_key = csp.ExportParameters(false);
            priv_key = csp.ExportParameters(true);
            // Set only after both exports succeed, so an export that throws leaves the handler
            // uninitialized and the next rsaEncrypt tries again.
            isInitialized = true;
        }

        /// <summary>
        /// public key encryption
        /// </summary>
        public byte[] rsaEncrypt(byte[] data)
        {
            byte[] r = null;
            if (!isInitialized)
                rsaInitializeKeys();
            // Both branches honour isOAEP; an enum value outside the two cases leaves r null.
            switch (rsaImplementation)
            {

                case RsaImplementation.MicrosoftRSA:
                   r = RSAEncrypt(data, pub_key, isOAEP);
                    break;
                case RsaImplementation.OtherRSA:
                    r = csp.Encrypt(data, isOAEP);
                    break;

            }

            return r;
        }

        /// <summary>
        /// Uses only the key in the given XML string and always pads with PKCS#1 v1.5 (fOAEP
        /// false), whatever isOAEP or this handler's keys are.
        /// </summary>
        public byte[] rsaEncryptPublic(byte[] data, string pkey)
        {
            var csp = new RSACryptoServiceProvider();

            csp.FromXmlString(pkey);

            byte[] r = csp.Encrypt(data, false);
           
            return r;
        }

        public byte[] rsaDecrypt(byte[] data)
        {
            byte[] r = null; ;

            switch (rsaImplementation)
            {

                case RsaImplementation.MicrosoftRSA:
                    r = RSADecrypt(data, priv_key, isOAEP);
                    break;
                case RsaImplementation.OtherRSA:
                    r = RSADecrypt(data, priv_key, isOAEP);
                    break;

            }

            return r;
        }
        /// <summary>
        /// public key asymmetric 
        /// </summary>
        public static byte[] RSAEncrypt(byte[] DataToEncrypt, RSAParameters RSAKeyInfo, bool DoOAEPPadding)
        {
            // Returns null instead of throwing on CryptographicException, for example on oversized
            // data: a 2048-bit key takes at most 256 - 11 = 245 bytes with PKCS#1 v1.5, or 256 -
            // 42 = 214 with OAEP.
            try
            {
                using (RSACryptoServiceProvider RSA = new RSACryptoServiceProvider())
                {
                    //Import the RSA Key information. This only needs
                    //toinclude the public key information.
                    RSA.ImportParameters(RSAKeyInfo);

                    byte[] pTemp;
                    pTemp = RSA.Encrypt(DataToEncrypt, DoOAEPPadding);

                    return pTemp;
                }
            }
            catch (CryptographicException e)
            {
                System.Diagnostics.Debug.WriteLine(e.Message);
   
                return null;
            }
        }

        public static byte[] RSADecrypt(byte[] DataToDecrypt, RSAParameters RSAKeyInfo, bool DoOAEPPadding)
        {
            // As in RSAEncrypt, a CryptographicException such as a wrong key or mismatched padding
            // gives null, so callers must check the result.
            try
            {
               
            using (RSACryptoServiceProvider RSA = new RSACryptoServiceProvider())
            {
                //Import the RSA Key information. This needs
                //to include the private key information.
                RSA.ImportParameters(RSAKeyInfo);

                byte[] pTemp = RSA.Decrypt(DataToDecrypt, DoOAEPPadding);
                
                
                return pTemp;
            }
            }
            catch (CryptographicException e)
            {
                System.Diagnostics.Debug.WriteLine(e.ToString());
                return null;
            }
        }

    }
}
