/*
 * Routes ReturnMessage objects that come back over the pipe to handlers chosen by their Done
 * string, then stores each message and wakes any thread waiting on its command. Each key is the
 * messageType identifier followed by the command identifier, built with the isPlainText value
 * copied from ProcessMessage. Every handler except ReturnedRetrieveKey adds the message to
 * PipeMessenger.returnMessageList and pulses the lock object registered for its CommandID in
 * commandLockDict. That releases a thread waiting on that object with Monitor.Wait so it can read
 * the reply.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;

namespace CyvoLor
{
    class ProcessReturnMessage
    {
        public static Dictionary<string, Action<ReturnMessage>> returnActionDict;
        public static bool isPlainText;
        static ProcessReturnMessage()
        {
            // This copy is taken when the static constructor runs, so later changes to
            // ProcessMessage.isPlainText do not alter these keys.
            isPlainText = ProcessMessage.isPlainText;
            returnActionDict = new Dictionary<string, Action<ReturnMessage>>();
            returnActionDict.Add(StringEncryption.ID.messageType(false) + StringEncryption.ID.CheckContainerExistence(isPlainText), new Action<ReturnMessage>(ReturnedCheckContainerExistence));
            returnActionDict.Add(StringEncryption.ID.messageType(false) + StringEncryption.ID.RetrieveKey(isPlainText), new Action<ReturnMessage>(ReturnedRetrieveKey));
            returnActionDict.Add(StringEncryption.ID.messageType(false) + StringEncryption.ID.RequestDecoder(isPlainText), new Action<ReturnMessage>(ReturnedRequestDecoder));
            returnActionDict.Add(StringEncryption.ID.messageType(false) + StringEncryption.ID.UpdateIterationNumber(isPlainText), new Action<ReturnMessage>(ReturnedUpdateIterationNumber));
            returnActionDict.Add(StringEncryption.ID.messageType(false) + StringEncryption.ID.DataProtection(isPlainText), new Action<ReturnMessage>(ReturnedDataProtection));
            returnActionDict.Add(StringEncryption.ID.messageType(false) + StringEncryption.ID.PingPong(isPlainText), new Action<ReturnMessage>(ReturnedPingPong));
            returnActionDict.Add(StringEncryption.ID.messageType(false) + StringEncryption.ID.LicenseCheck(isPlainText), new Action<ReturnMessage>(ReturnedLicenseCheck));
        }
        /// <summary>
        /// Unlike processCommand, this has no try/catch, so an unknown or null Done throws straight
        /// to the caller.
        /// </summary>
        public static void processReturnMessage(ReturnMessage msg)
        {
            var longCommand = msg.Done.Trim();
            returnActionDict[longCommand](msg);

        }
        /// <summary>
        /// The body is empty, so a RetrieveKey reply is neither stored nor signaled.
        /// </summary>
        public static void ReturnedRetrieveKey(ReturnMessage msg)
        {
        }
        public static void ReturnedCheckContainerExistence(ReturnMessage msg)
        {
            var returnedValue = msg.Value;
            addMessage2ReturnMessageList(msg);
        }

        

        public static void ReturnedRequestDecoder(ReturnMessage msg)
        {
            var returnedValue = msg.Value;
            addMessage2ReturnMessageList(msg);
        }
        public static void ReturnedUpdateIterationNumber(ReturnMessage msg)
        {
            var returnedValue = msg.Value;
            addMessage2ReturnMessageList(msg);
        }
        public static void ReturnedDataProtection(ReturnMessage msg)
        {
            var returnedValue = msg.Value;
            addMessage2ReturnMessageList(msg);
        }

        public static void ReturnedPingPong(ReturnMessage msg)
        {
            var returnedValue = msg.Value;
            addMessage2ReturnMessageList(msg);
        }
        public static void ReturnedLicenseCheck(ReturnMessage msg)
        {
            var returnedValue = msg.Value;
            addMessage2ReturnMessageList(msg);
        }
        /// <summary>
        /// The message is added before the pulse so a woken waiter can already find it. If no lock
        /// object is registered for the CommandID, the message is still stored but no thread is
        /// woken.
        /// </summary>
        public static void addMessage2ReturnMessageList(ReturnMessage msg)
        {
            PipeMessenger.returnMessageList.Add(msg);

            Object lockObject;
            PipeMessenger.commandLockDict.TryGetValue(msg.CommandID, out lockObject);
            if (lockObject != null)
            {
                // PulseAll must be called while holding the object's lock; otherwise Monitor
                // throws SynchronizationLockException.
                lock (lockObject)
                {
                    Monitor.PulseAll(lockObject);
                }
            }
        }
    }
}
