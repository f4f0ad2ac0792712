using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Liberty;

namespace Communicator
{
    /// <summary>
    /// Talks Tcl to the engine's command port over one TCP_Client. Answers are framed as
    /// &lt;&lt;&lt;payload&gt;&gt;&gt;@guid@ and matched to their item by guid; any other text the
    /// engine writes (the results of plain commands, late answers to items that timed out) is
    /// skipped.
    /// </summary>
    public class CyvoFenCommunicator
    {
        private static readonly Regex AnswerFrame = new Regex("<<<(.*?)>>>@([0-9a-f]+)@", RegexOptions.Singleline);

        private readonly TCP_Client client;
        private readonly EngineLogger log;
        private readonly StringBuilder received = new StringBuilder();

        /// <summary>
        /// Raised after every successful connect, on the thread that connected, before any other
        /// item goes out on the new connection: the engine-side set-up (procs, daemons) is sent
        /// again after each reconnect.
        /// </summary>
        public event Action InitializationFunctions;

        public CyvoFenCommunicator(TCP_Client client, EngineLogger log)
        {
            this.client = client;
            this.log = log;
        }

        public bool CheckConnection()
        {
            return client.Connected;
        }

        internal bool Connect()
        {
            if (!client.Connect())
            {
                return false;
            }
            received.Clear();
            Action initialization = InitializationFunctions;
            if (initialization != null)
            {
                try
                {
                    initialization();
                }
                catch (Exception e)
                {
                    EngineLogger.Error("Engine initialization failed: " + e);
                }
            }
            return true;
        }

        internal void Disconnect()
        {
            client.Close();
        }

        /// <summary>
        /// Sends the item and, when it expects an answer, reads until its frame arrives or the
        /// deadline passes. Returns the payload, "" for an item without answer, or
        /// Communicator.TimeoutMessage. A broken connection is closed, so the next item reconnects.
        /// </summary>
        internal string Execute(NS_CommandBase cmd, DateTime deadline)
        {
            string guid = Guid.NewGuid().ToString("N");
            try
            {
                client.Send(cmd.WireText(guid));
                EngineLogger.Info("-> " + cmd.Command);
                if (!cmd.ExpectsReply)
                {
                    return "";
                }
                while (true)
                {
                    string payload = TakeAnswer(guid);
                    if (payload != null)
                    {
                        EngineLogger.Info("<- " + payload);
                        return payload;
                    }
                    int remaining = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                    if (remaining <= 0)
                    {
                        EngineLogger.Error("No answer within " + cmd.Timeout + " ms to: " + cmd.Command);
                        return Communicator.TimeoutMessage;
                    }
                    received.Append(client.Receive(remaining));
                }
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
            {
                EngineLogger.Error("Engine connection lost while sending: " + cmd.Command + " (" + e.Message + ")");
                client.Close();
                return cmd.ExpectsReply ? Communicator.TimeoutMessage : "";
            }
        }

        /// <summary>
        /// Removes the complete frames read so far, up to and including the one for guid, and
        /// returns its payload; null when it has not arrived yet.
        /// </summary>
        private string TakeAnswer(string guid)
        {
            string text = received.ToString();
            int consumed = 0;
            string payload = null;
            for (Match m = AnswerFrame.Match(text); m.Success; m = m.NextMatch())
            {
                consumed = m.Index + m.Length;
                if (m.Groups[2].Value == guid)
                {
                    payload = m.Groups[1].Value;
                    break;
                }
            }
            received.Remove(0, consumed);
            return payload;
        }
    }
}
