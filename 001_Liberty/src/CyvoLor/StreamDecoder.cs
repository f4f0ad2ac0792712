/*
 * Decrypts AES-encrypted payloads described by StreamHandler objects in three ways: the whole
 * extracted payload file at once, a caller-supplied array cut into fixed-size blocks for a shared
 * AEShandler (optionally with a first look-ahead burst), or blocks pumped through a PipeMessenger
 * to a consumer whose output is collected back. Incoming bytes are added with Enqueue to a
 * concurrent queue and counted. streamDecoderThread drains that queue one block at a time into the
 * messenger's send queue and pulses its lock, while setActualCount keeps the messenger's block
 * count in step with the bytes received. comparePublicKeys marks the handler whose header RSA key
 * equals a stored key by moving it to the end of streamHandlerList.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace CyvoLor
{
    public class StreamDecoder
    {
        /// <summary>
        /// Filled by Enqueue and drained block by block by streamDecoderThread.
        /// </summary>
        public ConcurrentQueue<byte> streamData = new ConcurrentQueue<byte>();
        /// <summary>
        /// Total bytes ever passed to Enqueue, not the number still queued; streamDecoderThread and
        /// setActualCount derive block counts from it.
        /// </summary>
        public int streamReceivedByteNum = 0;
        public List<StreamHandler> streamHandlerList = new List<StreamHandler>();


        public StreamDecoder()
        {
        }

        public int Enqueue(byte b)
        {
            streamData.Enqueue(b);
            streamReceivedByteNum += 1;
            return streamReceivedByteNum;
        }

        /// <summary>
        /// The StreamHandler constructor does the file splitting and XML parsing, so the handler is
        /// fully analysed by the time it is added to the list.
        /// </summary>
        public StreamHandler openFileAndAnalyzeStream(string filename)
        {
            StreamHandler tmp = new StreamHandler(filename);
            if(tmp != null)
            {
                streamHandlerList.Add(tmp);
                Communicator.Log("Opened file : " + tmp.zxFile + " and streamHandler object was successfully built.");
            }
            return tmp;
        }

        /// <summary>
        /// Exports the stored key's public part as RSA XML and compares it string-for-string with
        /// the RSA XML taken from the stream header; the Base64 forms are built only for logging. A
        /// match moves sh to the end of streamHandlerList, a mismatch leaves the list untouched.
        /// </summary>
        public bool comparePublicKeys(StreamHandler sh, string key, bool machineKeyStore)
        {
            bool includePrivateParameters = false;

            RSACryptoServiceProvider RSAkey = StoreKey.getRSACryptoServiceProvider(key, machineKeyStore);

            string localPublicRSAasString = RSAkey.ToXmlString(includePrivateParameters);
            byte[] publicRSAfromKEY = RSAkey.ExportCspBlob(includePrivateParameters);
            string subStringAsBase64 = Convert.ToBase64String(publicRSAfromKEY);

            Communicator.Log("Searching for key " + key + " with value : " + subStringAsBase64);

            string streamPublicRSA = sh.hexData.XMLpublicRSA;
            byte[] streamPublicRSAasBA = sh.hexData.byte_publicRSA;
            string streamPublicRSAasBase64 = Convert.ToBase64String(streamPublicRSAasBA);

            Communicator.Log("Using file : " + sh.zxFile + " and public key matching value : " + streamPublicRSA);

            if (localPublicRSAasString.Equals(streamPublicRSA))
            {
                Communicator.Log("Chosen key: " + key + " matches key in stream. File: " + sh.zxFile + ". The key matches in HEX and Base64 format.");
                //if the key is not the last, we make it so
                if (sh != streamHandlerList.Last<StreamHandler>())
                {
                    bool x = streamHandlerList.Remove(sh);
                    streamHandlerList.Add(sh);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Decrypts the handler's payload file with the header's clear AES key and an all-zero IV.
        /// A non-zero limit decrypts only the first limit bytes, e.g. limit 32 copies bytes 0–31; a
        /// limit beyond the file length makes the copy throw.
        /// </summary>
        public byte[] decodeStreamLocally(StreamHandler sh, int limit = 0)
        {
            ZXHandler zxh = new ZXHandler();
            byte[] tmpBarray = zxh.readZXStream(sh.zxFile);

            AEShandler AESworker = new AEShandler(sh.hexData.byte_clearAES, true);
            string key = System.Text.Encoding.ASCII.GetString(sh.hexData.byte_clearAES);

            byte[] outputBytes, inputBytes;


            using (AesCryptoServiceProvider myAes = new AesCryptoServiceProvider())
            {
                myAes.Key = sh.hexData.byte_clearAES;
                // An AES key is simply a random binary string. as long as it is of the correct size.  A key of 128, 192 or 256 bits.

                byte[] arr = new byte[myAes.IV.Length];
                for (int i = 0; i < myAes.IV.Length; i++)
                {
                    arr[i] = 0x00;
                }
                myAes.IV = arr;

                int blockLength = tmpBarray.Length;

                if (limit != 0)
                {
                    blockLength = limit;
                    inputBytes = new byte[blockLength];
                    for (int i = 0; i < blockLength; i++)
                    {
                        inputBytes[i] = tmpBarray[i];
                    }
                }
                else
                    inputBytes = tmpBarray;

                outputBytes = AESworker.DecryptBytesToBytes(inputBytes, myAes.Key, myAes.IV, blockLength);
            }

            return outputBytes;
        }

        /// <summary>
        /// Cuts block number iteration of size limit out of bytes, e.g. limit 16 and iteration 3
        /// take bytes 48–63, and decrypts it with the AEShandler passed in by reference; limit 0
        /// decrypts the whole array.
        /// </summary>
        public byte[] decodeStreamLocallyWithGlobalAES(ref AEShandler AESworker, ref byte[] bytes, StreamHandler sh, int limit = 0, int iteration = 0)
        {
            byte[] outputBytes, inputBytes;

            int blockLength = bytes.Length;

            if (limit != 0)
            {
                blockLength = limit;
                inputBytes = new byte[blockLength];
                for (int i = 0; i < blockLength; i++)
                {
                    inputBytes[i] = bytes[iteration * limit + i];
                }
            }
            else
                inputBytes = bytes;

            outputBytes = AESworker.globalDecryptBytesToBytes(inputBytes, blockLength);

            return outputBytes;
        }
        /// <summary>
        /// With lookAhead set, iteration 0 decrypts lookAhead blocks in one burst and later
        /// iterations are shifted by lookAhead - 1 blocks, since those blocks were already
        /// consumed. Example with limit 16 and lookAhead 4: iteration 0 takes bytes 0–63, iteration
        /// 1 bytes 64–79, iteration 2 bytes 80–95.
        /// </summary>
        public byte[] decodeStreamLocallyWithGlobalAESLookAhead(ref AEShandler AESworker, ref byte[] bytes, StreamHandler sh, int limit = 0, int iteration = 0, int lookAhead = 0)
        {
            byte[] outputBytes, inputBytes;
            bool registerFinal = false;

            int blockLength = bytes.Length;

            if (limit != 0)
            {
                //first block takes a lookAhead and decrypts those blocks in one block burst
                if(lookAhead == 0)
                {
                    blockLength = limit;
                    inputBytes = new byte[blockLength];
                    for (int i = 0; i < blockLength; i++)
                    {
                        inputBytes[i] = bytes[iteration * limit + i];
                    }
                }
                else if (iteration == 0)
                {
                    blockLength = (limit * lookAhead < bytes.Length) ? limit * lookAhead : bytes.Length;
                    inputBytes = new byte[blockLength];
                    for (int i = 0; i < blockLength; i++)
                    {
                        inputBytes[i] = bytes[i];
                    }
                }
                else
                {
                    blockLength = limit;
                    inputBytes = new byte[blockLength];
                    if ((lookAhead + iteration) * limit <= bytes.Length)
                    {
                        for (int i = 0; i < blockLength; i++)
                        {
                            inputBytes[i] = bytes[(lookAhead + iteration - 1) * limit + i];
                        }
                    }
                    else //if limits are reacher - this is the final piece
                    {
                        // Once the shifted block would run past the end, a buffer holding no input
                        // bytes is sent with registerFinal set; limit shrinks to the remaining
                        // count when fewer than limit bytes are left after iteration * limit.
                        if (bytes.Length - iteration * limit < limit)
                            limit = bytes.Length - iteration * limit;

                        inputBytes = new byte[limit];
                        registerFinal = true;
                    }

                }
            }
            else
                inputBytes = bytes;

            outputBytes = AESworker.globalDecryptBytesToBytes(inputBytes, limit, registerFinal);

            return outputBytes;
        }
        /// <summary>
        /// Counts 16-byte blocks after the first 4096 bytes of the opened payload: a 4,160-byte
        /// stream gives (4160 - 4096) / 16 = 4. The division is integer division on long before the
        /// result becomes a double.
        /// </summary>
        public int getIterationNumberForStream(StreamHandler sh, int numBytes){
            double result;

            using (ZXHandler zxHandler = new ZXHandler())
            {
                Stream stream = zxHandler.openZXStream(sh);
                result = (stream.Length - 4096) / 16;
            }

            if (checkWhetherWholeNumber(result))
                return (int)result;

            else
                return 0;
        }

        private bool checkWhetherWholeNumber(double num)
        {
            return num % 1 == 0;
        }

        /// <summary>
        /// Pushes numOfIterations blocks of numOfBytes from the opened payload into the send queue,
        /// pulsing sendByteThreadLock after each so a waiting consumer wakes, then polls every 100
        /// ms until the receive queue holds the full total and copies it out; 16-byte blocks and 4
        /// iterations give 64 bytes. It waits indefinitely if fewer bytes ever come back.
        /// </summary>
        public byte[] decodeStream(StreamHandler sh, PipeMessenger pm)
        {
            byte[] outputBytes = new byte[pm.numOfBytes * pm.numOfIterations];
            ZXHandler zxHandler = new ZXHandler();

            Stream stream = zxHandler.openZXStream(sh);

            //first feed the encrypted bytes to the pipe
            int iteration = 0;
            while (iteration < pm.numOfIterations)
            {
                byte[] inputBytes = zxHandler.getBytes(pm.numOfBytes);
                foreach (byte b in inputBytes) { pm.sendByteList.Enqueue(b); }
                lock (pm.sendByteThreadLock)
                {
                    Monitor.PulseAll(pm.sendByteThreadLock);
                }
                iteration++;
            }

            while (pm.recvByteList.Count < (pm.numOfBytes * pm.numOfIterations))
            {
                Thread.Sleep(100);
            }

            //fetch decoded bytes from the pipe
            for (int i = 0; i < pm.numOfBytes * pm.numOfIterations; i++)
            {
                bool uselessBool = pm.recvByteList.TryDequeue(out outputBytes[i]);
            }
            return outputBytes;
        }
        /// <summary>
        /// Waits until (lookAhead + 1) * blockSize bytes have arrived, enough for the first burst
        /// plus one block. If the messenger marks the length final first, the block count is fixed
        /// from what was received, or an exception is raised when that is not a whole number of
        /// blocks.
        /// </summary>
        public void streamDecoderThread(Object o)
        {
            PipeMessenger pm = (PipeMessenger)o;

            while (this.streamReceivedByteNum < (pm.lookAhead + 1) * pm.blockSize)
            {
                Thread.Sleep(100);
                if (pm.isIterationNumFinal)
                {
                    if (checkWhetherWholeNumber(this.streamReceivedByteNum / pm.numOfBytes))
                    {
                        pm.numOfIterations = ((int)(this.streamReceivedByteNum / pm.numOfBytes));
                        pm.numTotalLength = streamReceivedByteNum;
                        break;
                    }
                    else
                        throw new Exception("This stream does not have a whole number of blocks!");
                }
            }
            int iterationCount = 0;

            // Each pass re-reads the count of complete blocks received, forwards every block not
            // yet sent byte by byte, sleeping 10 ms while the queue is empty, and pulses the
            // consumer per block. iterationCount remembers blocks already sent so none is sent
            // twice; the thread ends only once the length is final and every block has gone out.
            while (true)
            {
                setActualCount(pm);
                for (int iteration = iterationCount; iteration < pm.numOfIterations; iteration++)
                {
                    //copy one block of bytes from the byte stream to the byteList
                    for (int j = 0; j < pm.numOfBytes; j++)
                    {
                        byte b;
                        while (!this.streamData.TryDequeue(out b))
                        {
                            Thread.Sleep(10);
                        }
                        pm.sendByteList.Enqueue(b);
                    }
                    iterationCount += 1;
                    lock (pm.sendByteThreadLock)
                    {
                        Monitor.PulseAll(pm.sendByteThreadLock);
                    }

                    setActualCount(pm);
                }
                if (pm.isIterationNumFinal)
                {
                    if (iterationCount == pm.numOfIterations)
                        return;
                    else
                        continue;
                }
                else
                    Thread.Sleep(100);
            }
        }
        /// <summary>
        /// Counts only complete blocks: 100 bytes received with 16-byte blocks gives 6 iterations
        /// and a total length of 96, and the 4 leftover bytes wait for a later call.
        /// </summary>
        public void setActualCount(PipeMessenger pm)
        {
            pm.numOfIterations = (int)(Math.Floor((double)this.streamReceivedByteNum / (double)pm.numOfBytes));
            pm.numTotalLength = pm.numOfIterations * pm.numOfBytes;
        }
    }
}
