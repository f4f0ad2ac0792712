/*
 * Dispatches incoming CommandMessage objects to handlers by their Do string and sends replies back
 * over the shared listening pipe. The static constructor fills commandActionDict once, keying each
 * handler by the StringEncryption.ID value for its command, so processCommand can look up the
 * trimmed Do field directly. Most handlers read fields from the message, call KeyManagement,
 * StoreKey, DataProtection or LicenseHandler, and then build a space-separated reply. That reply
 * holds a prefix, the original Do, the CommandID and a result, and is sent as ASCII through
 * PipeListener.listenPipe cast to PipeServer. RequestDecoder also creates a separate PipeMessenger
 * with a random name and starts its pipe and AES decoder threads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;

namespace CyvoLor
{
public static class ProcessMessage
    {
        /// <summary>
        /// Maps each command identifier string to its handler and is filled only in the static
        /// constructor. Keys must be unique, because Dictionary.Add throws on a duplicate, and an
        /// exception there would make the type initializer fail.
        /// </summary>
        public static Dictionary<string, Action<CommandMessage>> commandActionDict;
        /// <summary>
        /// Passed to every StringEncryption.ID call that builds the dictionary keys, and set to
        /// false before any key is built. ProcessReturnMessage copies this value so both tables
        /// build their keys the same way.
        /// </summary>
        public static bool isPlainText;
        static ProcessMessage()
        {
            isPlainText = false;
            commandActionDict = new Dictionary<string, Action<CommandMessage>>();
            commandActionDict.Add(StringEncryption.ID.CheckContainerExistence(isPlainText), new Action<CommandMessage>(CheckContainerExistence));
            commandActionDict.Add(StringEncryption.ID.CreateAndSaveKey(isPlainText), new Action<CommandMessage>(CreateAndSaveKey));
            commandActionDict.Add(StringEncryption.ID.RetrieveKey(isPlainText), new Action<CommandMessage>(RetrieveKey));
            commandActionDict.Add(StringEncryption.ID.DeleteKey(isPlainText), new Action<CommandMessage>(DeleteKey));
            commandActionDict.Add(StringEncryption.ID.RequestDecoder(isPlainText), new Action<CommandMessage>(RequestDecoder));
            commandActionDict.Add(StringEncryption.ID.UpdateIterationNumber(isPlainText), new Action<CommandMessage>(UpdateIterationNumber));
            commandActionDict.Add(StringEncryption.ID.RestartMessagePipe(isPlainText), new Action<CommandMessage>(RestartMessagePipe));
            commandActionDict.Add(StringEncryption.ID.DataProtection(isPlainText), new Action<CommandMessage>(DataProtection));
            commandActionDict.Add(StringEncryption.ID.PingPong(isPlainText), new Action<CommandMessage>(PingPong));
            commandActionDict.Add(StringEncryption.ID.LicenseCheck(isPlainText), new Action<CommandMessage>(LicenseCheck));
        }

        /// <summary>
        /// Trims Do and calls the matching handler. Any exception is caught and only written to the
        /// console, so no reply is sent unless the handler had already sent one. This covers
        /// KeyNotFoundException for an unknown command, a null Do, and any error thrown inside the
        /// handler itself.
        /// </summary>
        public static void processCommand(CommandMessage msg)
        {
            try
            {
                var longCommand = msg.Do.Trim();
                commandActionDict[longCommand](msg);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Command not found: " + ex.ToString());
            }
        }
                        
        /// <summary>
        /// Uses the machine store only when ContainerType equals the MachineStore identifier; any
        /// other value, including null, selects the user store. Sets processed on the message
        /// before replying with the existence result appended after Do and CommandID.
        /// </summary>
        public static void CheckContainerExistence(CommandMessage msg)
        {
            var isMachineStore = (msg.ContainerType == StringEncryption.ID.MachineStore(false)) ? true : false;
            var returnedValue = KeyManagement.checkContainerExistence(msg.ContainerName, isMachineStore);
            var returnMessage = StringEncryption.ID.CheckContainerExistence(false) + " "+ msg.Do + " " + msg.CommandID + " " + returnedValue;
            
            msg.processed = true;
            // The cast throws InvalidCastException if listenPipe holds a PipeMessenger that is not
            // a PipeServer, and processCommand then catches it.
            PipeServer listenPipe = (PipeServer)PipeListener.listenPipe;
            listenPipe.sendResponse(returnMessage, StringEncryption.ID.ASCII(false));
        }


        
        /// <summary>
        /// Passes ContainerName, ContainerString, the store flag and false to
        /// StoreKey.getRSACryptoServiceProviderFromString. Nothing is sent back, so the sender gets
        /// no reply to this command.
        /// </summary>
        public static void CreateAndSaveKey(CommandMessage msg)
        {
            var isMachineStore = (msg.ContainerType == StringEncryption.ID.MachineStore(false)) ? true : false;
            var rsaProvider = StoreKey.getRSACryptoServiceProviderFromString(msg.ContainerName,msg.ContainerString,isMachineStore,false);
        }

        /// <summary>
        /// Continues only when KeyType equals the pubkey identifier; any other value returns
        /// without a reply. A null KeyType or ContainerType throws here, because Equals is called
        /// on them, and processCommand catches the exception.
        /// </summary>
        public static void RetrieveKey(CommandMessage msg)
        {
            string returnedStringValue;
            var returnType = (!msg.KeyType.Equals(StringEncryption.ID.pubkey(false))) ? true : false;
            if (returnType) { return; }
            var containerName = msg.ContainerName;
            var ismachineStore = false;
            if (msg.ContainerType.Equals(StringEncryption.ID.MachineStore(false))) { ismachineStore = true; }
            // Past the early return, returnType is always false, so GetKeyFromContainer always
            // receives false for that argument.
            returnedStringValue = StoreKey.GetKeyFromContainer(containerName,returnType,ismachineStore);
            var returnMessage = StringEncryption.ID.CheckContainerExistence(false) + " " + msg.Do + " " + msg.CommandID + " " + returnedStringValue;
            
            PipeServer listenPipe = (PipeServer)PipeListener.listenPipe;
            listenPipe.sendResponse(returnMessage, StringEncryption.ID.ASCII(false));
        }
        /// <summary>
        /// Deletes the key from the named container in the chosen store. The returned value is not
        /// sent back, so no reply follows.
        /// </summary>
        public static void DeleteKey(CommandMessage msg)
        {
            var containerName = msg.ContainerName;
            var ismachineStore = (msg.ContainerType.Equals(StringEncryption.ID.MachineStore(false)) ) ? true : false;
            var returnValue = StoreKey.DeleteKeyFromContainer(containerName,ismachineStore);
        }

        /// <summary>
        /// If the container exists, sets up a new server-side PipeMessenger for a decoding transfer
        /// and replies with its pipe name; otherwise it replies with the NoContainer marker.
        /// </summary>
        public static void RequestDecoder(CommandMessage msg)
        {
           
            string returnMessage = null;
            var ismachineStore = (msg.ContainerType == StringEncryption.ID.MachineStore(false)) ? true : false;
            var containerExist = KeyManagement.checkContainerExistence(msg.ContainerName,ismachineStore);
            if (!containerExist)
            {
                // Unlike the other replies, NoContainer is appended straight after CommandID with
                // no space added.
                returnMessage = StringEncryption.ID.CheckContainerExistence(false) + " " + msg.Do + " " + msg.CommandID + StringEncryption.ID.NoContainer(false);
            }
            else
            {
                // Enumerable.Repeat yields the chars string four times, and each Select picks one
                // random character from it to build a four-character name. For example, a set of
                // sixteen characters gives 16^4 = 65,536 possible names.
                Random random = new Random();
                string chars = StringEncryption.ID.chars(false);
                string randomPipeName = new string(Enumerable.Repeat(chars, 4)
                    .Select(s => s[random.Next(s.Length)]).ToArray());
                
                var pipeMessenger = new PipeMessenger(randomPipeName, true, false);
                // isClient is set to false after construction so this messenger takes the server
                // role, as the PipeServer constructor does.
                pipeMessenger.isClient = false; //PipeMessengerServer
                //Decrypt AES Key for Message Listener
                var aeskey = getClearAESKey(msg);
                // If the key is rejected, the error goes to a modal message box, which blocks this
                // thread until it is dismissed. Execution then continues, and the aesThread setup
                // below reads aesHandler.
                try
                {
                    pipeMessenger.aesHandler = new AEShandler(aeskey, false); 
                }
                catch (Exception ex) { MessageBox.Show(StringEncryption.ID.ERROR(false) + ex.ToString() ); }

                returnMessage = pipeMessenger.pipeName;
                // Convert.ToInt32 throws on values it cannot convert or that fall outside the int
                // range, and a failure leaves the remaining fields unset. isIterationNumFinal is
                // true only when the field equals "True", the value of true.ToString(), compared
                // case-sensitively.
                try
                {
                    pipeMessenger.numOfBytes = Convert.ToInt32(msg.NumOfBytes);
                    pipeMessenger.numOfIterations = Convert.ToInt32(msg.NumOfIterations);
                    pipeMessenger.blockSize = Convert.ToInt32(msg.BlockSize);
                    pipeMessenger.lookAhead = Convert.ToInt32(msg.LookAhead);
                    pipeMessenger.isIterationNumFinal = (msg.isNumOfIterationsFinal == true.ToString()) ? true : false;
                }
                catch (Exception ex) { MessageBox.Show(StringEncryption.ID.ERROR(false) + ex.ToString()); }
                // The total is bytes per iteration times iterations; for example, 4096 bytes over
                // 10 iterations gives 40960. transferByteNum starts at that same total.
                pipeMessenger.numTotalLength = pipeMessenger.numOfBytes * pipeMessenger.numOfIterations;
                pipeMessenger.transferByteNum = pipeMessenger.numTotalLength;

                // Pipe setup runs on a background thread, so it does not keep the process alive
                // and does not block this handler from replying with the pipe name right away.
                pipeMessenger.initThread = new Thread(pipeMessenger.initializePipeMessenger);
                pipeMessenger.initThread.Name = StringEncryption.ID.SendDecoderPipe(false);
                pipeMessenger.initThread.IsBackground = true;
                pipeMessenger.initThread.Start();

                // The decoder thread receives the messenger as its start argument so it works on
                // this messenger's fields. Both threads start before the reply is sent, and
                // nothing waits for the pipe to be ready.
                pipeMessenger.aesThread = new Thread(pipeMessenger.aesHandler.aesDecoderThread);
                pipeMessenger.aesThread.Name = StringEncryption.ID.SendDecoderAesThread(false);
                pipeMessenger.aesThread.IsBackground = true;
                pipeMessenger.aesThread.Start((object)pipeMessenger);

                returnMessage = StringEncryption.ID.CheckContainerExistence(false) + " " + msg.Do + " " + msg.CommandID + " " + pipeMessenger.pipeName;
            }
            
            PipeServer listenPipe = (PipeServer)PipeListener.listenPipe;
            listenPipe.sendResponse(returnMessage, StringEncryption.ID.ASCII(false));
        }

        /// <summary>
        /// Finds the messenger by PipeName and, while its count is not final, only ever raises
        /// numOfIterations. For example, a current count of 10 stays at 10 when 8 is requested and
        /// becomes 12 when 12 is requested. If no messenger matches, the reply still goes out with
        /// an empty value, because a null string concatenates as empty.
        /// </summary>
        public static void UpdateIterationNumber(CommandMessage msg)
        {
            string returnMessage = null;
            string returnedStringValue = null;
            var messenger = PipeMessenger.getPipeMessengerByName(msg.PipeName);
            if (messenger != null)
            {
                if (!messenger.isIterationNumFinal)
                {
                    if (messenger.numOfIterations < msg.NumOfIterations)
                    {
                        messenger.numOfIterations = msg.NumOfIterations;
                    }
                    // The final flag can be set in the same request that raises the count, and the
                    // raise is applied first, so that last value is kept.
                    if (msg.isNumOfIterationsFinal == true.ToString())
                    {
                        messenger.isIterationNumFinal = true;
                    }
                }
                // Reports the count and final flag as they stand after any change.
                returnedStringValue = StringEncryption.ID.CurrentNumberOfIterations(false) + messenger.numOfIterations + " CurrentIsIterationNumberFinal" + messenger.isIterationNumFinal;
            }

            returnMessage = StringEncryption.ID.CheckContainerExistence(false) + " " + msg.Do + " " + msg.CommandID + " " + returnedStringValue;
            PipeServer listenPipe = (PipeServer)PipeListener.listenPipe;
            listenPipe.sendResponse(returnMessage, StringEncryption.ID.ASCII(false));
        }

        /// <summary>
        /// Only clears two PipeListener flags and sends no reply; anything that follows depends on
        /// the code that reads those flags.
        /// </summary>
        public static void RestartMessagePipe(CommandMessage msg)
        {
            PipeListener.isNetpipeListenerRunning = false;
            PipeListener.messageListenerInit = false; 
        }

        /// <summary>
        /// Compares SubTask with each identifier in turn and runs the first match; a SubTask that
        /// matches none does nothing and sends no reply. Save branches turn the newline marker in
        /// Parameter into Environment.NewLine before encoding, and load branches do the reverse, so
        /// multi-line text travels as one line. Encoding.ASCII replaces any non-ASCII character
        /// with '?'.
        /// </summary>
        public static void DataProtection(CommandMessage msg)
        {
            if (msg.SubTask == StringEncryption.ID.LibertyQuerysaveProtectedData(false))
            {
                // The query branches pass true and false as the last two flags, while the
                // protected-file branches pass true and true, even though both use queryFileName.
                CyvoLor.DataProtection.saveData(Encoding.ASCII.GetBytes(msg.Parameter.Replace(StringEncryption.ID.newline(false), Environment.NewLine)), CyvoLor.DataProtection.queryFileName, true, false);
                return;
            }
            else if (msg.SubTask == StringEncryption.ID.LibertyQueryloadProtectedData(false))
            {
                var data = CyvoLor.DataProtection.loadData(CyvoLor.DataProtection.queryFileName, true, false);
                var dataString = Encoding.ASCII.GetString(data);
                var returnString = StringEncryption.ID.DataProtection(false) + " " + msg.Do + " " + msg.CommandID + " " + dataString.Replace(Environment.NewLine, StringEncryption.ID.newline(false));
                PipeServer listenPipe = (PipeServer)PipeListener.listenPipe;
                listenPipe.sendResponse(returnString, StringEncryption.ID.ASCII(false));
                return;
            }
            else if (msg.SubTask == StringEncryption.ID.SaveProtectedFile(false))
            {
                CyvoLor.DataProtection.saveData(Encoding.ASCII.GetBytes(msg.Parameter.Replace(StringEncryption.ID.newline(false), Environment.NewLine)), CyvoLor.DataProtection.queryFileName,true,true);
                return;
            }
            else if (msg.SubTask == StringEncryption.ID.LoadProtectedFile(false))
            {
                var data = CyvoLor.DataProtection.loadData(CyvoLor.DataProtection.queryFileName,true, true);
                var dataString = Encoding.ASCII.GetString(data);
                var returnString = StringEncryption.ID.DataProtection(false) + " " + msg.Do + " " + msg.CommandID + " " + dataString.Replace(Environment.NewLine, StringEncryption.ID.newline(false));
                PipeServer listenPipe = (PipeServer)PipeListener.listenPipe;
                listenPipe.sendResponse(returnString, StringEncryption.ID.ASCII(false));
                return;
            }
            else if (msg.SubTask == StringEncryption.ID.DeleteProtectedFile(false))
            {
                // Parameter is passed to deleteData unchanged as the name of the data to remove.
                CyvoLor.DataProtection.deleteData(msg.Parameter);
                return;
            }
            else if (msg.SubTask == StringEncryption.ID.SaveGatewayPubKey(false))
            {
                CyvoLor.DataProtection.saveData(Encoding.ASCII.GetBytes(msg.Parameter.Replace(StringEncryption.ID.newline(false), Environment.NewLine)), CyvoLor.DataProtection.gatewayPubKeyFilename, true, true);
                return;
            }
            else if (msg.SubTask == StringEncryption.ID.LoadGatewayPubKey(false))
            {
                var data = CyvoLor.DataProtection.loadData(CyvoLor.DataProtection.gatewayPubKeyFilename, true, true);
                var dataString = Encoding.ASCII.GetString(data);
                var returnString = StringEncryption.ID.DataProtection(false) + " " + msg.Do + " " + msg.CommandID + " " + dataString.Replace(Environment.NewLine, StringEncryption.ID.newline(false));
                PipeServer listenPipe = (PipeServer)PipeListener.listenPipe;
                listenPipe.sendResponse(returnString, StringEncryption.ID.ASCII(false));
                return;
            }
            else if (msg.SubTask == StringEncryption.ID.SaveLibertyPrivateKey(false))
            {
                var privateKeyStringContent = msg.Parameter.Replace(StringEncryption.ID.newline(false), Environment.NewLine);
                // Stores the private key text in the container named by
                // LibertyPrivateKeyContainer, with false in the store-flag position that
                // CreateAndSaveKey fills from isMachineStore, and true as the last argument.
                StoreKey.getRSACryptoServiceProviderFromString(Initialization.clearData.ID.LibertyPrivateKeyContainer.ToString(), privateKeyStringContent,false,true);
                return;
            }
            else if (msg.SubTask == StringEncryption.ID.GetEncryptedQueryResults(false))
            {
                var dataString = LicenseHandler.getEncryptedQueryDataFileWithResultsInBase64String();
                var returnString = StringEncryption.ID.DataProtection(false) + " " + msg.Do + " " + msg.CommandID + " " + dataString.Replace(Environment.NewLine, StringEncryption.ID.newline(false));
                PipeServer listenPipe = (PipeServer)PipeListener.listenPipe;
                listenPipe.sendResponse(returnString, StringEncryption.ID.ASCII(false));
                return;
            }
            else if (msg.SubTask == StringEncryption.ID.SaveLicenseFile(false))
            {
                var licensePath = msg.Parameter;
                // If no file exists at the given path, nothing is saved and the method falls
                // through to its end without a reply.
                if (File.Exists(licensePath))
                {
                    var liisensekey = File.ReadAllBytes(licensePath);
                    CyvoLor.DataProtection.saveData(liisensekey, LicenseHandler.licenseFile, true, true);
                    return;
                }
            }
            else if (msg.SubTask == StringEncryption.ID.DeleteLicenseFile(false))
            {
                CyvoLor.DataProtection.deleteData(LicenseHandler.licenseFile);
                return;
            }
            else if (msg.SubTask == StringEncryption.ID.CheckLicenseFileInstalled(false))
            {
                var result = LicenseHandler.checkLicenseFileExistence();
                var returnString = StringEncryption.ID.DataProtection(false) + " " + msg.Do + " " + msg.CommandID + " " + result.ToString();
                PipeServer listenPipe = (PipeServer)PipeListener.listenPipe;
                listenPipe.sendResponse(returnString, StringEncryption.ID.ASCII(false));
                return;
            }
        }
        public static void PingPong(CommandMessage msg)
        {
            // No space separates CommandID from the client identifier. The reply lets the sender
            // confirm that the listener responds.
            var returnMsg = StringEncryption.ID.DataProtection(false) + " " + msg.Do + " " + msg.CommandID + StringEncryption.ID.client(false);
            PipeServer listenPipe = (PipeServer)PipeListener.listenPipe;
            listenPipe.sendResponse(returnMsg, StringEncryption.ID.ASCII(false));
        }
        public static void LicenseCheck(CommandMessage msg)
        {
            string queryFileLoadingResult, isEverythingCorrect;
            var result = LicenseHandler.runLicenseCheck(out queryFileLoadingResult, out isEverythingCorrect);
            // The three parts are joined by the newline marker: the check result, the query-file
            // loading text, and the overall-correctness text returned through the out parameters.
            var returnString = StringEncryption.ID.DataProtection(false) + " " + msg.Do + " " + msg.CommandID + " " + result.ToString() + StringEncryption.ID.newline(false) + queryFileLoadingResult + StringEncryption.ID.newline(false)+isEverythingCorrect;
            PipeServer listenPipe = (PipeServer)PipeListener.listenPipe;
            listenPipe.sendResponse(returnString, StringEncryption.ID.ASCII(false));
        }



        /// <summary>
        /// Converts EncryptedAES from hex into bytes and decrypts them with the RSA key in the
        /// container named ContainerName, with isOAEP set to false. The result is the raw AES key
        /// that RequestDecoder hands to AEShandler.
        /// </summary>
        public static byte[] getClearAESKey(CommandMessage msg)
        {
            byte[] decryptData = hexStringToByteArray(msg.EncryptedAES);
            RSAhandler rsaDecryptHandler = new RSAhandler();
            
            rsaDecryptHandler.isOAEP = false;
            // The condition is the constant true, so the Cng implementation is always chosen.
            rsaDecryptHandler.rsaImplementation = (true) ? RSAhandler.RsaImplementation.Cng : RSAhandler.RsaImplementation.Csp;
            rsaDecryptHandler.rsaInitializeKeys(msg.ContainerName);
            byte[] decryptPubWith = rsaDecryptHandler.rsaDecrypt(decryptData);
            return decryptPubWith;
        }


        /// <summary>
        /// Reads two hex digits per byte starting at each even index, in either case; for example,
        /// "0aFF" gives {0x0A, 0xFF}. An odd-length string makes Substring throw
        /// ArgumentOutOfRangeException at the last digit, a non-hex pair throws FormatException,
        /// and a null string throws at Length.
        /// </summary>
        public static byte[] hexStringToByteArray(string hex)
        {
            return Enumerable.Range(0, hex.Length)
                             .Where(x => x % 2 == 0)
                             .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                             .ToArray();
        }
        public static String byteArrayToHexString(byte[] ba)
        {
            // Returns null for a null array and an empty string for an empty one.
            if (ba == null) { return null; }
            // The capacity assumes two characters per byte, which matches the output when the
            // format string writes two digits for each byte.
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
            {
                hex.AppendFormat(StringEncryption.ID.X2(false), b);
            }
            return hex.ToString();
        }
    }
}
