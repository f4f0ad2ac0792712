/*
 * Decrypts AES ciphertext that a PipeMessenger has received and hands the plaintext back to it for
 * sending. In global mode the constructor builds one long-lived decryptor whose CryptoStream reads
 * from a MemoryStream that later calls keep appending ciphertext to, so successive blocks decrypt
 * as one continuous stream; otherwise only the key is kept and each buffer is decrypted by a fresh
 * provider. aesDecoderThread is the thread entry and picks the array or queue loop by cv. Each
 * loop initializes the messenger under its lock, decodes, writes to the messenger's send buffers
 * and pulses sendByteThreadNotificationLock. The array loop first blocks until aesThreadNotifyLock
 * is pulsed, and on normal completion both loops set isDisposable on the messenger.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.IO;
namespace CyvoLor
{
    /// <summary>
    /// Holds either the long-lived stream state (global mode) or just the key (non-global mode);
    /// globalAES records which, and Dispose releases stream objects only in global mode.
    /// </summary>
    public class AEShandler : IDisposable
    {
        /// <summary>
        /// These four members are created only in global mode and stay null otherwise; Dispose
        /// releases them and sets them to null.
        /// </summary>
        public AesCryptoServiceProvider aes; //AeS class that is initialized with a key
        public ICryptoTransform decryptor; //decryptor from the AES class
        public MemoryStream msDecrypt; //stream that will hold the encrypted data when being passed to the cryptostream
        public CryptoStream csDecrypt; // cryptostream that decodes data

        /// <summary>
        /// Filled only in non-global mode; decodeBytesInPlace reads it from the messenger's
        /// handler, so that handler must have been built with isGlobal false.
        /// </summary>
        private byte[] key; //decryption key (also in AES
        private bool disposed = false; //flag for disposed
        private bool globalAES = false; //whether a single AES decryptor is kept alive
        public enum CommVersion { Queue, Array };
        /// <summary>
        /// aesDecoderThreadArray waits on this monitor before reading recvByteArray, so another
        /// thread must pulse it once the received bytes are in place.
        /// </summary>
        public object aesThreadNotifyLock = new object();
        /// <summary>
        /// Both decoder loops set this true at start; the queue loop returns from its first wait
        /// when it is cleared, and the array loop disposes the messenger and returns if it is false
        /// after initialization.
        /// </summary>
        public volatile bool runAesThread = false;
        /// <summary>
        /// Chooses which loop aesDecoderThread runs.
        /// </summary>
        public CommVersion cv = CommVersion.Array; // queue version is kind of unorganized. Should use Array version
        public AEShandler(byte[] key , bool isGlobal = true)
        {
            if(isGlobal) // if global ae is kept alive
            {
                this.aes = new AesCryptoServiceProvider(); 
                this.aes.Key = key;
                // The IV is all zero and the same decryptor serves every later call, so ciphertext
                // appended over time is decrypted as one continuous chain rather than as separate
                // messages.
                byte[] newIV = new byte[aes.IV.Length];
                for (var i = 0; i < this.aes.IV.Length; i++)
                {
                    newIV[i] = 0;
                }
                this.aes.IV = newIV;
                this.decryptor = this.aes.CreateDecryptor(this.aes.Key, this.aes.IV);
                this.msDecrypt = new MemoryStream();
                // The CryptoStream reads from msDecrypt, which starts empty;
                // globalDecryptBytesToBytes appends ciphertext to it before each read.
                this.csDecrypt = new CryptoStream(this.msDecrypt, this.decryptor, CryptoStreamMode.Read);
                this.globalAES = true;
            }
            else
            {
                this.key = key;
                this.globalAES = false;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// The disposed flag makes repeated calls do nothing; in non-global mode there are no
        /// stream objects to release, so only the flag changes.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing && this.globalAES)
                {
                    this.csDecrypt.Clear();
                    this.csDecrypt.Close();
                    this.msDecrypt.Close();
                    this.aes.Clear();
                    this.csDecrypt.Dispose();
                    this.msDecrypt.Dispose();
                    this.decryptor.Dispose();
                    this.aes.Dispose();
                    this.csDecrypt = null;
                    this.msDecrypt = null;
                    this.decryptor = null;
                    this.aes = null;
                }

                this.disposed = true;
            }
        }
        /// <summary>
        /// Thread entry point; o must be a PipeMessenger. startedAesDecoderThread stays true while
        /// the chosen loop runs and is reset after it returns, since both loops catch their own
        /// exceptions.
        /// </summary>
        public void aesDecoderThread(Object o)
        {
            PipeMessenger pm = (PipeMessenger)o;
           
            pm.startedAesDecoderThread = true; 
            switch(cv)
            {
                case CommVersion.Array:
                    aesDecoderThreadArray(o);
                    break;
                case CommVersion.Queue:
                    aesDecoderThreadQueue(o);
                    break;  
            }
            pm.startedAesDecoderThread = false; 
        }
        [Obsolete]
        public void aesDecoderThreadQueue(Object o)
        {
            try
            {
                PipeMessenger pm = (PipeMessenger)o;
                // Initialization is done under the messenger's lock so calls from different
                // threads are serialized.
                lock (pm.initializePipeMessengerLock)
                {
                    runAesThread = true; 
                    if (!pm.isInitialized)
                        pm.initializePipeMessenger();
                }
                int numReceived = 0;
                int iter = 0;
                // When neither size was preset, the decoder config fixes them: a lookahead of four
                // blocks of 16, 32, 80 or 1024 bytes, or, for any other config, streaming mode
                // with blockSize 0 and lookAhead equal to numOfIterations.
                if (pm.blockSize == 0 && pm.lookAhead == 0)
                {
                    switch (pm.decoderConfig)
                    {
                        case PipeMessenger.DecoderConfig.DefaultLookAhead4DefaultDecoderBlocklen:
                            pm.lookAhead = 4;
                            pm.blockSize = 16;
                            break;
                        case PipeMessenger.DecoderConfig.Block32DecoderLookahead4Decoder:
                            pm.lookAhead = 4;
                            pm.blockSize = 32;
                            break;
                        case PipeMessenger.DecoderConfig.Block80DecoderLookahead4Decoder:
                            pm.lookAhead = 4;
                            pm.blockSize = 80;
                            break;
                        case PipeMessenger.DecoderConfig.Block1024DecoderLookahead4Decoder:
                            pm.lookAhead = 4;
                            pm.blockSize = 1024;
                            break;
                        default: // streaming mode 
                            pm.lookAhead = pm.numOfIterations;
                            pm.blockSize = 0;
                            break;
                    }

                }
                int numIter = pm.blockIteration;
                int s = 0;
                int lastIter = 0;
                try
                {
                    // Polls every 250 ms until the first byte arrives; clearing runAesThread ends
                    // the thread here.
                    while (pm.recvByteList.Count == 0) // awaiting the first incoming bytes
                    {
                        System.Threading.Thread.Sleep(250);
                        if (!runAesThread)
                            return;
                    }
                }
                catch (Exception ee)
                {
                    Logger.Instance.AddLog("AES thread exception : " + ee.ToString(), 0);
                }
                var decodeConcurrentQueue = new System.Collections.Concurrent.ConcurrentQueue<byte>();
                byte oneByte;
                byte found;
                // Prefills the queue with up to lookAhead blocks, never more than the block count,
                // spinning on TryDequeue until each byte arrives and stopping at numTotalLength
                // bytes. With blockSize 16 and lookAhead 4 this queues 64 bytes; in streaming mode
                // blockSize is 0, so nothing is queued here.
                if (pm.lookAhead > numIter) pm.lookAhead = numIter;
                for (iter = 0; iter < pm.lookAhead; iter++)
                {
                    for (int s2 = 0; s2 < pm.blockSize; s2++)
                    {
                        if (s == pm.numTotalLength) break;
                        while (!(pm.recvByteList.TryDequeue(out oneByte)))
                        {
                        }
                        decodeConcurrentQueue.Enqueue(oneByte);
                        s++;
                    }
                    
                }
                // Each pass decodes one block; numIter is reread because blockIteration may still
                // grow while data arrives.
                for (iter = 0; iter < numIter; iter++)
                {
                    bool waitForFinal;
                    do
                    {
                        waitForFinal = false;
                        numIter = pm.blockIteration;
                        // numTotalLength is recomputed from the current iteration and byte counts
                        // on every retry.
                        setActualCount(pm);
                        // If a block beyond the lookahead window remains, one more block is queued
                        // to keep the window full; otherwise, while the iteration count is not
                        // final, the thread sleeps one second and retries.
                        if (iter + pm.lookAhead < numIter)
                        {
                            for (int s2 = 0; s2 < pm.blockSize; s2++)
                            {
                                if (s == pm.numTotalLength) break;
                                while (!(pm.recvByteList.TryDequeue(out found)))
                                {
                                }
                                decodeConcurrentQueue.Enqueue(found);
                                s++;
                            }
                        }
                        else
                        {
                            if (pm.isIterationNumFinal == false)
                            {
                                System.Threading.Thread.Sleep(1000);
                                lastIter++;
                                waitForFinal = true;
                            }
                        }
                    } while (waitForFinal && lastIter <= 1000);
                    // lastIter counts one-second waits over the whole run, not per block, so after
                    // 1001 waits the loop stops without decoding further.
                    if (lastIter > 1000)
                        break;


                    // The decoder gets a snapshot of the queue plus numReceived, the count of
                    // bytes already removed from its front, so it can map absolute stream offsets
                    // to snapshot indexes.
                    var temparr = decodeConcurrentQueue.ToArray();
                    byte[] decodearray = decodeBytesLocallyWithGlobalAESLookAhead(ref pm, temparr, numReceived, pm.blockSize, iter, pm.lookAhead);
                    
                    // Drops as many bytes from the queue front as plaintext bytes came back, and
                    // numReceived grows by the count actually dequeued; after the first 16-byte
                    // block numReceived is 16 and the queue starts at stream byte 16.
                    for (int i = 0; i < decodearray.Length; i++)
                    {
                        byte testByte;
                        int count = 0;
                        if (decodeConcurrentQueue.TryDequeue(out testByte)) count++;
                        numReceived += count;
                    }
                    foreach (byte b in decodearray)
                        pm.sendByteList.Enqueue(b);
                    
                    // Wakes the sender threads after each block is queued.
                    lock (pm.sendByteThreadNotificationLock)
                    {
                        System.Threading.Monitor.PulseAll(pm.sendByteThreadNotificationLock);
                    }
                    // Streaming mode decodes everything in one pass.
                    if (pm.blockSize == 0)            
                        break;

                    numIter = pm.blockIteration;
                }
                pm.isDisposable = true;
            }
            catch (Exception e)
            {    //End of run, finish the decoder thread
                Logger.Instance.AddLog("AES Thread has failed >> :" + e.ToString(), 0);
            }
            
        }
        public void aesDecoderThreadArray(Object o)
        {
            try
            {
                PipeMessenger pm;
                lock (((PipeMessenger)o).initializePipeMessengerLock)
                {
                    pm = (PipeMessenger)o;
                    runAesThread = true;
                    if (!pm.isInitialized)
                        pm.initializePipeMessenger();
                }
                // This branch is taken only if another thread cleared runAesThread after it was
                // set above; the messenger is then disposed.
                if (!this.runAesThread)
                {
                    pm.disposePipeMessenger(100);
                    return;
                }
                AEShandler aes = pm.aesHandler;
                int numReceived = 0;
                // Blocks until another thread pulses aesThreadNotifyLock; recvByteArray is read
                // only after that.
                lock (aesThreadNotifyLock)
                {
                    try
                    {
                        System.Threading.Monitor.Wait(aesThreadNotifyLock);
                    }
                    catch (Exception e)
                    {
                        Logger.Instance.AddLog("AES thread exception : " + e.ToString(), 0);
                    }
                }
                byte[] receivedArr = pm.recvByteArray;
                // if global aes "decryption" is kept alive
                if (this.globalAES)
                {
                    // Global mode with lookAhead 0: if blockSize is nonzero only the first
                    // blockSize bytes are decrypted, otherwise the whole array is.
                    pm.sendByteArray = decodeBytesLocallyWithGlobalAESLookAhead(ref pm, receivedArr, numReceived, pm.blockSize);
                }
                else
                {
                    pm.sendByteArray = decodeBytesInPlace(pm, receivedArr); // decryption after receieving bytes from SYM
                }
                if (pm.sendByteArray != null)
                {
                    lock (pm.sendByteThreadNotificationLock)
                    {
                        System.Threading.Monitor.PulseAll(pm.sendByteThreadNotificationLock); // wakes all threads waiting for the decoded bytes
                    }
                }
                // The messenger's handler is disposed after one decode, so its global stream state
                // cannot be reused after this.
                aes.Dispose();
                aes = null;
                pm.isDisposable = true;
            }
            catch (Exception e)
            {
                Logger.Instance.AddLog("AES Thread has failed >> :" + e.ToString(), 0);
            }
        }
        
        /// <summary>
        /// Total expected ciphertext bytes: for example 10 iterations of 16 bytes gives 160.
        /// </summary>
        [Obsolete]
        public void setActualCount(PipeMessenger pm)
        {
            pm.numTotalLength = pm.numOfIterations * pm.numOfBytes;
        }
        /// <summary>
        /// Decrypts with a fresh provider on each call, so no state carries over between buffers.
        /// The IV argument is not read; the IV is always all zero. Logs and returns null if
        /// arguments are empty or decryption throws.
        /// </summary>
        public byte[] DecryptBytesToBytes( byte[] cipherText, byte[] Key, byte[] IV, int len)
        {
            // Declare the string used to hold the decrypted text.
            byte[] plaintext = null;
            try
            {
                // Check arguments.
                if (cipherText == null || cipherText.Length <= 0)
                    throw new ArgumentNullException("cipherText");
                if (Key == null || Key.Length <= 0)
                    throw new ArgumentNullException("Key");
                // Create an Aes object with the specified key and IV.
                using (AesCryptoServiceProvider aesAlg = new AesCryptoServiceProvider())
                {
                    // initialize IV to 0
                    byte[] newIV = new byte[aesAlg.IV.Length];
                    for (var i = 0; i < aesAlg.IV.Length; i++)
                    {
                        newIV[i] = 0;
                    }
                    aesAlg.Key = Key;
                    aesAlg.IV = newIV;
                    // Create an Aes object with the specified key and IV.
                    ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);
                    // Create the streams used for decryption.
                    using (MemoryStream msDecrypt = new MemoryStream(cipherText))
                    {
                        using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                        {
                            // plaintext is sized to len before the single Read, and bytesRead is
                            // not used, so the returned array always has len bytes.
                            plaintext = new byte[len];

                            int bytesRead = csDecrypt.Read(plaintext, 0, len);
                            csDecrypt.Clear();
                            csDecrypt.Dispose();
                            
                        }
                        msDecrypt.Dispose();
                        GC.Collect();
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.AddLog("EXP : " + e.ToString(), 0);
                return null;
            }
            return plaintext;
        }

        public byte[] decodeBytesInPlace(PipeMessenger pm, byte[] bytes)
        {
            byte[] decodedBytes;
            AEShandler aes = pm.aesHandler;

            // aes.key is the handler's stored key, so this path needs a handler built in
            // non-global mode; len is the full input length.
            decodedBytes = aes.DecryptBytesToBytes(bytes, aes.key, null, bytes.Length);
            
            if (decodedBytes == null)
                return null;
            // Adds to the messenger's running plaintext count; a null result returns early and
            // leaves the count unchanged.
            pm.numDecodedBytes += decodedBytes.Length;
            return decodedBytes;
        }
        /// <summary>
        /// Feeds ciphertext into the shared stream and reads len plaintext bytes from the
        /// long-lived CryptoStream; a len of 0 means the whole input length. When isEnd is set
        /// nothing is appended, and len is cut to stillNeed if it exceeds both the unread stream
        /// bytes and stillNeed.
        /// </summary>
        [Obsolete]
        public byte[] globalDecryptBytesToBytes(byte[] cipherText, int len, bool isEnd = false , int stillNeed=0)
        {
            // Check arguments.
            if (cipherText == null || cipherText.Length <= 0)
                throw new ArgumentNullException("cipherText");

            if (this.aes.Key == null || this.aes.Key.Length <= 0)
                throw new ArgumentNullException("Key");
            if (this.aes.IV == null || this.aes.IV.Length <= 0)
                throw new ArgumentNullException("Key");
            // Declare the string used to hold the decrypted text.
            byte[] plaintext = null;

            if (len == 0)
                len = cipherText.Length;
            if (!isEnd) // not the end of lookahead or queue
            {
                // Appends at the end but restores the read position, so bytes the CryptoStream has
                // not yet consumed are read first.
                long oldPos = this.msDecrypt.Position;
                long oldLen = this.msDecrypt.Seek(0, SeekOrigin.End);
                this.msDecrypt.Write(cipherText, 0, cipherText.Length);
                this.msDecrypt.Seek(oldPos, SeekOrigin.Begin);
            }
            else // it is the end of lookahead or queue
            {
                if (len > this.msDecrypt.Length - this.msDecrypt.Position && len > stillNeed)
                {
                    len = stillNeed;
                }
            }
            
            {
                plaintext = new byte[len];
                int bytesRead = this.csDecrypt.Read(plaintext, 0, len); // AES version1 (the one that can add extra)
                if (!isEnd)
                {
                    // After each non-final read the first len bytes of the buffer are dropped so
                    // msDecrypt does not grow without bound, and the position moves back by the
                    // same amount when it can. For length 48 and position 32 with len 16, the
                    // buffer becomes 32 bytes long with position 16, so the unread tail keeps its
                    // place relative to the position.
                    int shiftAmount = len;
                    byte[] msbytearr = this.msDecrypt.GetBuffer();
                    System.Buffer.BlockCopy(msbytearr, shiftAmount, msbytearr, 0, (int)this.msDecrypt.Length - shiftAmount);
                    this.msDecrypt.SetLength(this.msDecrypt.Length - shiftAmount);
                    if (this.msDecrypt.Position >= shiftAmount)
                    {
                        this.msDecrypt.Seek(((-1) * shiftAmount), SeekOrigin.Current);
                    }
                }
            }
            return plaintext;
        }
        /// <summary>
        /// Selects which ciphertext bytes to feed into the shared stream for this block, then
        /// decrypts limit bytes. Index 0 of bytes is stream offset initPos, and numAdded4Decryption
        /// counts ciphertext bytes fed so far.
        /// </summary>
        [Obsolete]
        public byte[] decodeBytesLocallyWithGlobalAESLookAhead(ref PipeMessenger pm, byte[] bytes, int initPos, int limit = 0, int iteration = 0, int lookAhead = 0)
        {
            byte[] decodedBytes;
            int still = 0;  // bytes still needed when the end of the queue is reached
            AEShandler aes = pm.aesHandler;
            bool queueEnd = false;
            int lookaheadamt = pm.blockSize * pm.numOfIterations;
            if (limit != 0)
            {
                // Without lookahead, the block at stream offset iteration*limit is copied; with
                // limit 16, iteration 2 and initPos 16 this copies bytes[16..31].
                if (lookAhead == 0)
                {    // when limit is specified (by pm)
                    lookaheadamt = limit;
                    byte[] temparr = new byte[lookaheadamt];
                    for (int i = 0; i < lookaheadamt; i++)
                    {
                        temparr[i] = bytes[iteration * limit + i - initPos];
                    }
                    pm.numAdded4Decryption += lookaheadamt;
                    bytes = temparr;
                }
                else
                {    // when limit is specified && lookAhead is set
                    // On the first block up to lookAhead blocks are fed at once, but only limit
                    // bytes are decrypted; with limit 16 and lookAhead 4, 64 bytes go in and 16
                    // come out.
                    if (iteration == 0)
                    { // first iteration of queue
                        lookaheadamt = (limit * lookAhead) < bytes.Length ? (limit * lookAhead) : (bytes.Length);
                        byte[] temparr = new byte[lookaheadamt];
                        for (int i = 0; i < lookaheadamt; i++)
                            temparr[i] = bytes[i];
                        pm.numAdded4Decryption += lookaheadamt;
                        bytes = temparr;
                    }
                    else
                    {
                        lookaheadamt = limit;

                        byte[] tempArr = new byte[lookaheadamt];
                        // Later blocks feed only the newest block of the window, at stream offset
                        // (lookAhead+iteration-1)*limit. With limit 16, lookAhead 4, iteration 1
                        // and initPos 16, a 64-byte window holds offsets 16..79, the test 80 <= 80
                        // passes, and bytes[48..63] (offsets 64..79) are fed.
                        if (((lookAhead + iteration) * limit) <= (initPos + bytes.Length))
                        {

                            for (int i = 0; i < lookaheadamt; i++)
                            {

                                tempArr[i] = bytes[(lookAhead + iteration - 1) * limit + i - initPos];

                            }
                            pm.numAdded4Decryption += lookaheadamt;
                        }
                        else if (pm.numAdded4Decryption < pm.numTotalLength)
                        {
                            // If the last block is short, only the bytes still missing from
                            // numTotalLength are fed.
                            lookaheadamt = pm.numTotalLength - pm.numAdded4Decryption;
                            tempArr = new byte[lookaheadamt];
                            for (int i = 0; i < lookaheadamt; i++)
                            {

                                tempArr[i] = bytes[(lookAhead + iteration - 1) * limit + i - initPos];

                            }
                            pm.numAdded4Decryption += lookaheadamt;
                        }
                        else
                        {
                            // Once everything has been fed nothing more is appended: an array of
                            // limit length, shortened to what the window still covers, is passed
                            // only for its length, queueEnd is set, and still tells the final read
                            // how much plaintext remains.
                            if ((initPos + bytes.Length) - (iteration) * limit < limit) // if the last iter is < limit
                            {
                                limit = (initPos + bytes.Length) - (iteration) * limit;
                            }
                            still = pm.numTotalLength - pm.numDecodedBytes;
                            tempArr = new byte[limit];
                            queueEnd = true;
                        }
                        bytes = tempArr;
                    }
                }
            }
            // limit is passed as len, so a zero limit means the whole input length is decrypted.
            decodedBytes = aes.globalDecryptBytesToBytes(bytes, limit , queueEnd,still);
            pm.numDecodedBytes += decodedBytes.Length;
            return decodedBytes;
        }
    }
}
