/*
 * Finds the system's wired and wireless network adapters on a background worker and publishes up
 * to two of them into the first two slots of GUIInterface.Instance.NetworkInterfaces. A caller
 * triggers a run with queryNetworkInterfaces on the single shared instance. Each run gathers
 * matching adapters into NetworkInterfaceInfo records, filling in speed, IPv4 address, mask,
 * gateway and DHCP state. It puts the adapter holding a fixed address in slot 0 and another
 * adapter in slot 1. When the run finishes, it sets NetworkInterfaceQuerryDone.
 */
using Liberty.Properties;
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.ComponentModel;

namespace Liberty
{
    class NetworkInterfaceInformer
    {
        /// <summary>
        /// Guards creation of the single instance, so concurrent callers of Instance cannot build
        /// two informers.
        /// </summary>
        private static object syncRoot = new Object();
        private static NetworkInterfaceInformer _Instance = null;
        /// <summary>
        /// This is static but assigned in the private constructor, so it is only set once Instance
        /// has been read for the first time.
        /// </summary>
        private static BackgroundWorker NetworkInterfaceQueryThread;

        /// <summary>
        /// Lazily creates the singleton under the lock on first access and returns that same object
        /// afterwards.
        /// </summary>
        public static NetworkInterfaceInformer Instance
        {
            get
            {
                lock (syncRoot)
                {
                    if (_Instance == null)
                    {
                        _Instance = new NetworkInterfaceInformer();
                    }
                    return _Instance;
                }
            }
        }

        /// <summary>
        /// Wires startQuery as the worker's DoWork handler; nothing runs until
        /// queryNetworkInterfaces is called.
        /// </summary>
        private NetworkInterfaceInformer()
        {
            NetworkInterfaceQueryThread = new BackgroundWorker();
            NetworkInterfaceQueryThread.DoWork += new System.ComponentModel.DoWorkEventHandler(startQuery);
            NetworkInterfaceQueryThread.WorkerSupportsCancellation = true;
        }

        /// <summary>
        /// Requests cancellation of the worker when the instance is collected; startQuery itself
        /// never checks for cancellation.
        /// </summary>
        ~NetworkInterfaceInformer()
        {
            NetworkInterfaceQueryThread.CancelAsync();
            NetworkInterfaceQueryThread = null;
        }

        /// <summary>
        /// Returns immediately; the query runs on the worker, and a request made while a query is
        /// still running is ignored.
        /// </summary>
        public void queryNetworkInterfaces()
        {
            try
            {
                if (!NetworkInterfaceQueryThread.IsBusy)
                {
                    NetworkInterfaceQueryThread.RunWorkerAsync();
                    ApplicationLogger.Debug("NetworkInterfaceQueryThread started...");
                }
            }
            catch (Exception e)
            {
                ApplicationLogger.Error("Error while querying network interfaces: ", e);
            }
        }


        /// <summary>
        /// This Method Queries the Network interfaces on the system and focuse on the Ethernet cards Local area connection and wireless network connection
        /// </summary>
        private void startQuery(object sender, DoWorkEventArgs e)
        {
            // Names the thread only if it has no name yet, because a thread's name can be set just
            // once.
            if (Thread.CurrentThread.Name == null)
                Thread.CurrentThread.Name = "NetworkInterfaceQueryThread";
            try
            {
                List<NetworkInterfaceInfo> NetworkInterfaceInfoList = new List<NetworkInterfaceInfo>();

                NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();

                int i = 0;

                // Becomes false once either slot receives an adapter; it decides whether a second
                // pass with broader keywords is needed.
                bool stillNotFound = true;
                String searchKeyWord = "local area connection";
                String searchKeyWord2 = "wireless network connection";

                // Runs at most twice: first with the two keywords, then with "ethernet" and
                // "wireless" if nothing was placed in either slot.
                for (; ;)
                {
                #region Ethernet
                foreach (NetworkInterface adapter in nics)
                {
                    // Matching is a case-insensitive substring test on the adapter name, so a name
                    // such as "Local Area Connection 2" matches too.
                    if (adapter.Name.ToLower().Contains(searchKeyWord) || adapter.Name.ToLower().Contains(searchKeyWord2))
                    {

                        NetworkInterfaceInfo tempInfo = new NetworkInterfaceInfo();

                        // NetworkInterface.Speed is in bits per second, so dividing gives whole
                        // Mbit/s; for example, 100000000 becomes 100.
                        tempInfo.speed = adapter.Speed / 1000000;
                        String translatedName = "";
                        // The localized names are read through the UI thread, and the wireless
                        // keyword is tested first.
                        if (adapter.Name.ToLower().Contains(searchKeyWord2))
                        {
                            Window1.instance.UIThreadSync(() => translatedName = LocalStrings.Wireless_Network_Connection);
                        }
                        else if (adapter.Name.ToLower().Contains(searchKeyWord))
                        {
                            Window1.instance.UIThreadSync(() => translatedName = LocalStrings.Local_Network_Connection);
                        }
                        else
                        {
                            translatedName = adapter.Name;
                        }
                        tempInfo.Name = translatedName;

                        tempInfo.status = adapter.OperationalStatus.ToString();
                        tempInfo.enabled = true;
                        IPInterfaceProperties adapterProperties = adapter.GetIPProperties();
                        // If an adapter has several IPv4 addresses, the last one enumerated
                        // overwrites the earlier values.
                        foreach (UnicastIPAddressInformation ip in adapterProperties.UnicastAddresses)
                        {
                            if (ip.Address.AddressFamily.Equals(AddressFamily.InterNetwork))
                            {
                                if (ip.Address != null)
                                {
                                    tempInfo.IPaddress = ip.Address.ToString();
                                }
                                if (ip.IPv4Mask != null)
                                {
                                    tempInfo.subnetMask = ip.IPv4Mask.ToString();
                                }
                            }

                        }
                        // Only the first gateway is kept.
                        if (adapterProperties.GatewayAddresses.Count > 0)
                        {
                            tempInfo.gatewayIP = adapterProperties.GatewayAddresses[0].Address.ToString();
                        }

                        // DHCP state is stored as the string "True" or "False", and only for
                        // adapters that support IPv4.
                        if (adapter.Supports(NetworkInterfaceComponent.IPv4))
                        {
                            tempInfo.isDHCPenabled = adapter.GetIPProperties().GetIPv4Properties().IsDhcpEnabled.ToString();
                        }

                        NetworkInterfaceInfoList.Add(tempInfo);
                    }
                    i++;
                }

                NetworkInterfaceInfo connectionToEngineInterface = null;
                // The adapter whose IPv4 address equals the fixed address is treated as the engine
                // connection and always goes to slot 0.
                connectionToEngineInterface = NetworkInterfaceInfoList.Find(delegate(NetworkInterfaceInfo x) { return x.IPaddress.Equals("203.0.113.1"); });
                if (connectionToEngineInterface != null)
                {
                    String connectionToEngine = "";
                    Window1.instance.UIThreadSync(() => connectionToEngine = LocalStrings.Connection_to_engine);
                    connectionToEngineInterface.Name = connectionToEngine;
                    // The previous status is read before slot 0 is replaced, so a change can be
                    // detected. The events of the new and the previous entry are set or reset on
                    // every query; only a change from the last query is logged.
                    NetworkInterfaceInfo oldConnectionToEngineInterface = GUIInterface.Instance.NetworkInterfaces[0];
                    String oldConnectionToEngineStatus = oldConnectionToEngineInterface.status;
                    GUIInterface.Instance.NetworkInterfaces[0] = connectionToEngineInterface;
                    // The status comes from OperationalStatus.ToString(), so an adapter counts as
                    // up only when its status is exactly "Up".
                    if (connectionToEngineInterface.status.ToLower().Equals("up"))
                    {
                        connectionToEngineInterface.StatusChangedEvent.Set();
                        oldConnectionToEngineInterface.StatusChangedEvent.Set();
                        if (oldConnectionToEngineStatus != connectionToEngineInterface.status)
                            ApplicationLogger.Debug("Engine LAN up");
                    }
                    else
                    {
                        connectionToEngineInterface.StatusChangedEvent.Reset();
                        oldConnectionToEngineInterface.StatusChangedEvent.Reset();
                        if (oldConnectionToEngineStatus != connectionToEngineInterface.status)
                            ApplicationLogger.Debug("Engine LAN down");
                    }
                    // Removed so that the same adapter cannot also be chosen for slot 1.
                    NetworkInterfaceInfoList.Remove(connectionToEngineInterface);
                    stillNotFound = false;
                }
                else
                {
                    // When no adapter has the fixed address, the existing slot 0 entry stays in
                    // place but is flagged as disabled.
                    GUIInterface.Instance.NetworkInterfaces[0].enabled = false;
                }

                connectionToEngineInterface = null;

                //Set the first available Interface which is up
                if (NetworkInterfaceInfoList.Count > 1)
                {
                    // With several candidates, the first one whose name equals the keyword or
                    // whose status contains "up" wins. If none qualify, slot 1 stays empty even
                    // though candidates exist.
                    connectionToEngineInterface = NetworkInterfaceInfoList.Find(delegate(NetworkInterfaceInfo x) { return x.Name.ToLower().Equals(searchKeyWord) || x.status.ToLower().Contains("up"); });
                }
                else if (NetworkInterfaceInfoList.Count > 0)
                {
                    // A single remaining candidate is used whatever its status.
                    connectionToEngineInterface = NetworkInterfaceInfoList[0];
                }
                
                if (connectionToEngineInterface != null)
                {
                    // The slot 1 adapter is replaced without the status-change events that slot 0
                    // uses.
                    GUIInterface.Instance.NetworkInterfaces[1] = connectionToEngineInterface;
                    NetworkInterfaceInfoList.Remove(connectionToEngineInterface);
                    stillNotFound = false;
                }
                else
                {
                    GUIInterface.Instance.NetworkInterfaces[1].enabled = false;
                }

                // Stops after the first pass if either slot was filled. Candidates from a failed
                // first pass stay in the list and are joined by the second pass's matches.
                if (!stillNotFound)
                    break;

                // Cleared before the second pass, so the loop exits after that pass whether or not
                // it finds anything.
                stillNotFound = false;
                searchKeyWord = "ethernet";
                searchKeyWord2 = "wireless";

                #endregion
                }

                // Set only on normal completion; an exception caught below leaves the flag
                // untouched.
                GUIInterface.Instance.NetworkInterfaceQuerryDone = true;

                Console.WriteLine("NetworkInterfaces successfully queried!");
                ApplicationLogger.Debug("NetworkInterfaces successfully queried!");
            }
            catch (ThreadInterruptedException)
            {
                // An interrupt ends the query quietly; earlier changes to the GUI slots are kept.
                ApplicationLogger.Debug("NetworkInformerThread is being interrupted.");
            }
            catch (Exception e2)
            {
                ApplicationLogger.Error("Error in querryNetworkInterfaces: " + e2.StackTrace, e2);
            }
        }
    }
}
