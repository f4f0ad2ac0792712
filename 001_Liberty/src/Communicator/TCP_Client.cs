using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Liberty;

namespace Communicator
{
    /// <summary>
    /// One TCP connection to an engine port, carrying UTF-8 text. timeoutMs bounds the connect
    /// and each single wait in Receive.
    /// </summary>
    public class TCP_Client
    {
        private readonly EngineLogger log;
        private readonly string ip;
        private readonly int port;
        private readonly int timeoutMs;
        private readonly object sync = new object();
        private TcpClient client;
        private NetworkStream stream;
        private Decoder decoder;

        public TCP_Client(EngineLogger log, string ip, int port, int timeoutMs)
        {
            this.log = log;
            this.ip = ip;
            this.port = port;
            this.timeoutMs = timeoutMs;
        }

        /// <summary>
        /// Drops any open connection and connects again. False when the connect fails or takes
        /// longer than the time-out.
        /// </summary>
        public bool Connect()
        {
            Close();
            TcpClient newClient = new TcpClient();
            try
            {
                IAsyncResult result = newClient.BeginConnect(ip, port, null, null);
                if (!result.AsyncWaitHandle.WaitOne(timeoutMs))
                {
                    newClient.Close();
                    EngineLogger.Error("Connecting to " + ip + ":" + port + " timed out");
                    return false;
                }
                newClient.EndConnect(result);
            }
            catch (SocketException e)
            {
                newClient.Close();
                EngineLogger.Error("Connecting to " + ip + ":" + port + " failed: " + e.Message);
                return false;
            }
            newClient.NoDelay = true;
            lock (sync)
            {
                client = newClient;
                stream = newClient.GetStream();
                decoder = Encoding.UTF8.GetDecoder();
            }
            EngineLogger.Info("Connected to " + ip + ":" + port);
            return true;
        }

        /// <summary>
        /// True while the connection is open and the other side has not closed it.
        /// </summary>
        public bool Connected
        {
            get
            {
                lock (sync)
                {
                    if (client == null)
                    {
                        return false;
                    }
                    try
                    {
                        Socket socket = client.Client;
                        return socket.Connected && !(socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0);
                    }
                    catch (ObjectDisposedException)
                    {
                        return false;
                    }
                }
            }
        }

        public void Send(string text)
        {
            NetworkStream current = stream;
            if (current == null)
            {
                throw new IOException("Not connected to " + ip + ":" + port);
            }
            byte[] data = Encoding.UTF8.GetBytes(text);
            current.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Waits up to maxWaitMs, but no longer than the client's time-out, and returns the text
        /// that arrived; "" when nothing did. Throws IOException when the other side closed the
        /// connection.
        /// </summary>
        public string Receive(int maxWaitMs)
        {
            TcpClient currentClient;
            NetworkStream currentStream;
            Decoder currentDecoder;
            lock (sync)
            {
                currentClient = client;
                currentStream = stream;
                currentDecoder = decoder;
            }
            if (currentClient == null)
            {
                throw new IOException("Not connected to " + ip + ":" + port);
            }
            int waitMs = Math.Max(0, Math.Min(maxWaitMs, timeoutMs));
            if (!currentClient.Client.Poll(waitMs * 1000, SelectMode.SelectRead))
            {
                return "";
            }
            byte[] buffer = new byte[8192];
            int count = currentStream.Read(buffer, 0, buffer.Length);
            if (count == 0)
            {
                throw new IOException("The engine closed the connection " + ip + ":" + port);
            }
            char[] chars = new char[currentDecoder.GetCharCount(buffer, 0, count)];
            currentDecoder.GetChars(buffer, 0, count, chars, 0);
            return new string(chars);
        }

        public void Close()
        {
            lock (sync)
            {
                if (client != null)
                {
                    client.Close();
                    EngineLogger.Info("Connection to " + ip + ":" + port + " closed");
                }
                client = null;
                stream = null;
            }
        }
    }
}
