using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Liberty;

namespace Communicator
{
    /// <summary>
    /// Keeps the engine's stored Tcl routines (deftcl) equal to the set added here. The routines
    /// are joined with "\n" into one text; its signature is the lower-case hex SHA-256 of that
    /// text in UTF-8.
    ///
    /// Routine store protocol (engine port 7361, one connection, requests in turn):
    ///   "GETSIG\n"                          answer: the stored signature and "\n" ("\n" alone when
    ///                                       nothing is stored)
    ///   "PUT signature length\n" + text     length is the byte count of the UTF-8 text;
    ///                                       answer: "OK\n" once text and signature are stored
    /// The engine runs the stored text when it starts.
    /// </summary>
    public class DeftclHandler : IDisposable
    {
        private readonly TCP_Client client;
        private readonly EngineLogger log;
        private readonly List<string> routines = new List<string>();

        public DeftclHandler(TCP_Client client, EngineLogger log)
        {
            this.client = client;
            this.log = log;
        }

        public void addRoutine(string tclSource)
        {
            routines.Add(tclSource);
        }

        public string getCurrentSignature()
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Text()));
                StringBuilder hex = new StringBuilder();
                foreach (byte b in hash)
                {
                    hex.Append(b.ToString("x2"));
                }
                return hex.ToString();
            }
        }

        /// <summary>
        /// True when the store holds the signature of the routines added here; false when it
        /// holds another one, nothing, or cannot be asked.
        /// </summary>
        public bool isDeftclUpToDate()
        {
            string stored = Request("GETSIG\n");
            return stored != null && stored == getCurrentSignature();
        }

        /// <summary>
        /// Stores the routines and their signature, unless the store already holds them.
        /// </summary>
        public void commitChanges()
        {
            if (isDeftclUpToDate())
            {
                EngineLogger.Info("Deftcl routines are up to date");
                return;
            }
            string text = Text();
            string signature = getCurrentSignature();
            string answer = Request("PUT " + signature + " " + Encoding.UTF8.GetByteCount(text) + "\n" + text);
            if (answer == "OK")
            {
                EngineLogger.Info("Deftcl routines stored, " + signature);
            }
            else
            {
                EngineLogger.Error("Deftcl routines not stored, answer: " + answer);
            }
        }

        public void Dispose()
        {
            client.Close();
        }

        private string Text()
        {
            return string.Join("\n", routines);
        }

        /// <summary>
        /// Sends a request and returns its one-line answer without the newline; null when the
        /// store cannot be reached or stays silent for the client's time-out.
        /// </summary>
        private string Request(string request)
        {
            try
            {
                if (!client.Connected && !client.Connect())
                {
                    return null;
                }
                client.Send(request);
                StringBuilder answer = new StringBuilder();
                while (answer.ToString().IndexOf('\n') < 0)
                {
                    string part = client.Receive(int.MaxValue);
                    if (part.Length == 0)
                    {
                        EngineLogger.Error("Deftcl store did not answer");
                        return null;
                    }
                    answer.Append(part);
                }
                string text = answer.ToString();
                return text.Substring(0, text.IndexOf('\n')).TrimEnd('\r');
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
            {
                EngineLogger.Error("Deftcl store connection failed: " + e.Message);
                client.Close();
                return null;
            }
        }
    }
}
