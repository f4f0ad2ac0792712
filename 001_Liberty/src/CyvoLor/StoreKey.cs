/*
 * Creates, reads, replaces, deletes and describes RSA key pairs kept in named CSP key containers.
 * Each method builds CspParameters with the container name and, if asked, the machine key store
 * flag, then opens an RSACryptoServiceProvider on it. Opening a named container loads the pair
 * already stored there or creates and persists a new one. The static machineStore flag is shared
 * state: getRSACryptoServiceProvider overwrites it, and GenKey_SaveInContainer and
 * ShowContainerInfo read it, so call order decides which store they use. Importing runs FromFile,
 * then FromString, then DeleteKeyFromContainer, then CreateKeyAndSaveInContainer.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;


namespace CyvoLor
{
    public static class StoreKey
    {
        /// <summary>
        /// False means the user key store; any call to getRSACryptoServiceProvider, including one
        /// through GetKeyFromContainer, replaces this value.
        /// </summary>
        public static bool machineStore = false;

        /// <summary>
        /// Runs generate, read, delete, generate, delete on one fixed container and joins each
        /// result with CRLF; the second generate yields a new pair because the first was deleted.
        /// </summary>
        public static string storeKeyTest()
        {
            try
            {
                StringBuilder sb = new StringBuilder();

                sb.Append(GenKey_SaveInContainer("ABCContainer"));
                sb.Append("\r\n");  //newline

                //key should be there
                sb.Append(GetKeyFromContainer("ABCContainer"));
                sb.Append("\r\n");  //newline

                // Delete the key
                sb.Append(DeleteKeyFromContainer("ABCContainer"));
                sb.Append("\r\n");  //newline


                sb.Append(GenKey_SaveInContainer("ABCContainer"));
                sb.Append("\r\n");  //newline
                sb.Append(DeleteKeyFromContainer("ABCContainer"));
                sb.Append("\r\n");  //newline

                return sb.ToString();
            }
            catch (System.Security.Cryptography.CryptographicException e)
            {
                System.Diagnostics.Debug.WriteLine(e.Message);
                return "Note: - OH you must have used differnt machine keystore - that wes created prevously, or the key was deleted by some other application. You are trying to UseMachineKeystore or delete using diff mahine keystore, instead of the one which was originally used to create the container/key";
            }
        }

        /// <summary>
        /// Returns the XML of the pair in the container, private parameters included, creating the
        /// pair first if the container is empty.
        /// </summary>
        public static string GenKey_SaveInContainer(string ContainerName)
        {
            // Create the CspParameters object and set the key container 
            // name used to store the RSA key pair.
            CspParameters cp = new CspParameters();
            cp.KeyContainerName = ContainerName;

            if (machineStore)
                cp.Flags = CspProviderFlags.UseMachineKeyStore;


            // Create a new instance of RSACryptoServiceProvider that accesses
            // the key container.
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(cp);

            return rsa.ToXmlString(true);
        }

        /// <summary>
        /// Any exception is logged and turned into a null return, so callers get null instead of an
        /// exception.
        /// </summary>
        public static RSACryptoServiceProvider getRSACryptoServiceProvider(string ContainerName, bool mks=false)
        {
            try
            {
                machineStore = mks;
            // Create the CspParameters object and set the key container 
            // name used to store the RSA key pair.
            CspParameters cp = new CspParameters();
            cp.KeyContainerName = ContainerName;

            if (machineStore)
                cp.Flags = CspProviderFlags.UseMachineKeyStore;


            // Create a new instance of RSACryptoServiceProvider that accesses
            // the key container.
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(cp);

                return rsa;
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("Error in getting RS ACryptoServiceProvider: " + ex.ToString());
            }
            return null;
        }

        public static string GetKeyFromContainer(string ContainerName, bool withPrivateKey=true, bool mks = false)
        {
            RSACryptoServiceProvider rsa = getRSACryptoServiceProvider(ContainerName, mks);
            // The default true puts the private parameters in the XML as well.
            return rsa.ToXmlString(withPrivateKey);// false gives us the public part only
        }


        public static RSACryptoServiceProvider getRSACryptoServiceProviderFromFile(string container, string filename, bool cbs= false, bool mks = false, bool withPrivate= false)
        {

            string xmlString = File.ReadAllText(filename);

            // When cbs is set, every occurrence of the placeholder text is removed before the XML
            // is parsed.
            if (cbs)
            {
                xmlString = xmlString.Replace("KEY_BLOB_PLACEHOLDER","");
            }

            RSACryptoServiceProvider rsa = getRSACryptoServiceProviderFromString(container, xmlString, mks, withPrivate);

            return rsa;

        }

        /// <summary>
        /// Loads the XML into a provider that has no container name, then stores the same key under
        /// a named container of the same size and returns that provider.
        /// </summary>
        public static RSACryptoServiceProvider getRSACryptoServiceProviderFromString(string container, string containerString, bool mks = false, bool withPrivate = false)
        {
            CspParameters cp = new CspParameters();

            if (mks)
            {
                cp.Flags = CspProviderFlags.UseMachineKeyStore;
            }

            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(cp);

            string xmlString = containerString;

            rsa.FromXmlString(xmlString);

            // Uses the provider's own container name, falling back to the container argument only
            // if that is null or empty.
            string cntn = rsa.CspKeyContainerInfo.KeyContainerName;
            if (string.IsNullOrEmpty(cntn))
            {
                cntn = container;
            }

            // Example: a 2048-bit key XML gives ks = 2048, so the container is deleted and
            // recreated as a 2048-bit key before the XML is imported into it.
            int ks = rsa.KeySize;

            string s = DeleteKeyFromContainer(cntn,mks);

            // containerString is not empty here, so it is imported rather than overwritten through
            // the ref parameter.
            rsa = StoreKey.CreateKeyAndSaveInContainer(cntn,ks,ref containerString,mks,withPrivate);


            return rsa;

        }

        public static RSACryptoServiceProvider CreateKeyAndSaveInContainer(string ContainerName, int keySize, ref string keyXML, bool mks=false, bool withPrivate=false)
        {
            CspParameters cp = new CspParameters();
            cp.KeyContainerName = ContainerName;

            if (mks)
                cp.Flags = CspProviderFlags.UseMachineKeyStore;

            // Key number 1 is the CryptoAPI exchange key slot, which permits encryption and not
            // only signing.
            cp.KeyNumber = 1;

            var csp = new RSACryptoServiceProvider(keySize, cp);

            // Keeps the key in the container after this provider is released.
            csp.PersistKeyInCsp = true;

            // An empty keyXML receives the generated key, with private parts only if withPrivate
            // is set; otherwise the given XML replaces the generated key.
            if (string.IsNullOrEmpty(keyXML))
            {
                keyXML = csp.ToXmlString(withPrivate);
            }
            else
            {
                csp.FromXmlString(keyXML);
            }

            var containerName = csp.CspKeyContainerInfo.UniqueKeyContainerName;
            return csp;

        }

        public static string DeleteKeyFromContainer(string ContainerName, bool mks = false)
        {
            // Create the CspParameters object and set the key container 
            // name used to store the RSA key pair.
            CspParameters cp = new CspParameters();
            cp.KeyContainerName = ContainerName;

            if (mks)
                cp.Flags = CspProviderFlags.UseMachineKeyStore;

            // Delete the key entry in the container.
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(cp);

            // Turning off persistence before Clear makes the release remove the key from the
            // store.
            rsa.PersistKeyInCsp = false;
            rsa.Clear();

            // Returns the same text whether or not a key existed.
            return "Key Deleted.";
        }



        /// <summary>
        /// Writes the container's properties to debug output. It reads the shared machineStore flag
        /// and creates the container if it does not already exist.
        /// </summary>
        public static void ShowContainerInfo(string ContainerName)
        {
            CspParameters cp = new CspParameters();
            cp.KeyContainerName = ContainerName;

            if (machineStore)   
                cp.Flags = CspProviderFlags.UseMachineKeyStore;

            // Create a new instance of RSACryptoServiceProvider that accesses
            // the key container.
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(cp);

            // Display variables
            CspKeyContainerInfo keyInfo = rsa.CspKeyContainerInfo;

            string machineStore_flag;
            if (keyInfo.MachineKeyStore == true)
                machineStore_flag = "YES (v important for computers encrypting a message for this machine to read)";
            else
                machineStore_flag = "No";
          
            System.Diagnostics.Debug.WriteLine("Machine container yes/no?: " + machineStore_flag);
            System.Diagnostics.Debug.WriteLine("Provider Name:" + keyInfo.ProviderName);
            System.Diagnostics.Debug.WriteLine("Container:" + keyInfo.KeyContainerName);
            System.Diagnostics.Debug.WriteLine("Is container created randomly?: " + keyInfo.RandomlyGenerated);
            System.Diagnostics.Debug.WriteLine("KeyNumber: " + keyInfo.KeyNumber);
            System.Diagnostics.Debug.WriteLine("Removable:" + keyInfo.Removable);
        }

         

    }
}
