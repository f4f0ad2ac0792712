/*
 * Accepts TCP connections from the applicator on a background thread and turns each received text
 * line into a controller command, while sendData writes lines back on the latest accepted
 * connection. StartListener sets the listen flag and starts listenFunct. StopListener clears the
 * flag, then closes the client and the TCP listener to unblock the thread, then joins it. Client
 * and streams are static, so every instance shares them. Both the thread's exit and StopListener
 * clear the singleton, so the next Instance access builds a fresh listener.
 */
using Appccelerate.StateMachine;
using Appccelerate.StateMachine.Machine;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Liberty
{
    public class networkListener : ListenerClass
    {
        private int port = 9101;
        private IPAddress IP = IPAddress.Any;
        private TcpListener tcplistener;
        private static TcpClient client = null;
        private static StreamReader fromApplicator;
        private static StreamWriter toApplicator;
        private static networkListener _instance;

        public static networkListener Instance {
            get {
                if(_instance == null) {
                    _instance = new networkListener();
                }
                return _instance;
            }
        }
        
        private void listenFunct() {
            NetworkStream netStream = null;
            try {
                try {
                    // Address and port are read from ApplicatorOptions when the thread starts, so
                    // changed options take effect only on the next start.
                    tcplistener = new TcpListener(ApplicatorOptions.Instance.IpAdress, ApplicatorOptions.Instance.networkPort);
                    tcplistener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);    // Reuse address needs to be set here.
                    tcplistener.Start();
                    ApplicationLogger.Info("Applicator started listening on: Address: " + GUIInterface.Instance.NetworkInterfaces[1].IPaddress +
                        " Port: " + ApplicatorOptions.Instance.networkPort + " Interface Status: " + GUIInterface.Instance.NetworkInterfaces[1].status);
                } catch (System.Net.Sockets.SocketException) {
                    // If binding fails, waits two seconds and tries once more; a second failure
                    // reaches the outer SocketException handler and ends the thread.
                    System.Threading.Thread.Sleep(2000);
                    tcplistener.Start();
                }
                // Serves one connection at a time: the next AcceptTcpClient runs only after the
                // current peer closes its side (ReadLine returns null) or an IOException occurs.
                while (listen) {
                    client = tcplistener.AcceptTcpClient();
                    
                    log.Debug("Applicator accepted network connection on: IP: " + IP + " Port: " + port);
                    netStream = client.GetStream();
                    if(netStream == null) {
                        log.Debug("Null object: netStream");
                    }
                    fromApplicator = new StreamReader(netStream);
                    String line = null;
                    try {
                        do {
                            // Blocks until a newline-terminated line arrives; each line is
                            // converted and relayed before the next one is read.
                            line = fromApplicator.ReadLine();
                            if (line != null) {
                                log.Debug("data received: " + line);
                                ApplicatorController.Instance.relayCommand(ApplicatorController.StringToCommand(line));
                            }
                        } while (line != null);
                    } catch (IOException ex) {
                        log.Error(ex);
                        client.Close();
                    }
                }
            } catch (ThreadAbortException) {
                log.Info("Applicator Network Listener was abored..");
            } catch (SocketException ex) {
                // StopListener clears listen and stops the TCP listener, which makes a blocked
                // AcceptTcpClient throw; that case is logged as a normal shutdown.
                if (!listen) {
                    log.Info("Applicator TCP listener shutting down...");
                } else {
                    log.Error(ex);
                }
            }catch(Exception ex) {
                log.Error(ex);
            }
            finally {
                if (fromApplicator != null)
                    fromApplicator.Close();
                if (client != null)
                    client.Close();
                tcplistener.Stop();
                // Clearing the instance lets a later Instance access create a new listener that
                // can be started again.
                _instance = null;
            }
        }

        public override bool StartListener(System.Collections.Generic.Dictionary<string, string> configParameters)
        {
            try {
                // The thread runs as a background thread, so it does not keep the process alive on
                // exit.
                communicationThread = new System.Threading.Thread(() => listenFunct());
                communicationThread.Name = "Network Listener";
                communicationThread.IsBackground = true;
                // Set before the thread starts so the loop condition is already true when
                // listenFunct reaches it.
                listen = true;
                communicationThread.Start();
            }catch(Exception ex) {
                log.Debug("Error with Network listener", ex);
                return false;
            }
            return true;
        }

        public override bool StopListener()
        {
            // Cleared first so the exception caused by stopping the TCP listener below is treated
            // as shutdown rather than an error.
            listen = false;
            try {
                if(client != null && client.Connected) {
                    client.Close();
                }

                if(tcplistener != null) {
                    tcplistener.Stop();
                }

                if(communicationThread != null && communicationThread.IsAlive)
                {
                    // Waits until listenFunct has run its finally block.
                    communicationThread.Join();
                }
                _instance = null;
                ApplicationLogger.Info("Applicator network listener stopped!");
            } catch(Exception e) {
                log.Error("Error while trying to stop SerialListener: ", e);
            }

            return true;
        }

        public override void sendData(string data)
        {
            // Return if Applicator is not enabled.
            if (!ApplicatorOptions.isApplicatorEnabled)
            {
                return;
            }

            // Return if no connection is established.
            if (client == null)
                return;
            // A new writer wraps the stream on every call, and Flush pushes the line out
            // immediately; data goes to the most recently accepted client.
            toApplicator = new StreamWriter(client.GetStream());
            toApplicator.WriteLine(data);
            toApplicator.Flush();
        }
    }
}
