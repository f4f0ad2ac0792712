/*
 * Reads and changes the IP settings of one Windows network adapter through WMI. The constructor
 * finds the first IP-enabled Win32_NetworkAdapterConfiguration whose Caption matches exactly. The
 * setters call WMI methods on that object through invokeMethod, and the property getters re-query
 * the adapter before every read.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Management;
using System.Security.Permissions;
using System.Windows;
using System.Windows.Controls;



namespace Liberty
{
    class NetworkManagement
    {

        private string nic;

        private ManagementObject adapter;

        [Obsolete]
        public NetworkManagement(string nic)
        {
            this.nic = nic;

            ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
            ManagementObjectCollection moc = mc.GetInstances();
            foreach (ManagementObject mo in moc)
            {
                // Only IP-enabled adapters match, and the Caption comparison is exact and
                // case-sensitive; the first match wins.
                if ((bool)mo["IPEnabled"] && nic.Equals(mo["Caption"]))
                {
                    adapter = mo;
                    break;
                }
            }
            if (adapter == null)
            {
                // Construction fails when no matching adapter exists, so an instance always holds
                // an adapter.
                throw new Exception(Properties.LocalStrings.Can_not_find_network_adapter + nic);
            }
        }

        public static List<string> listAdapters()
        {
            ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
            ManagementObjectCollection moc = mc.GetInstances();
            List<string> list = new List<string>();
            foreach (ManagementObject mo in moc)
            {
                if ((bool)mo["IPEnabled"])
                {
                    list.Add((string)mo["Caption"]);
                }
            }
            return list;
        }

        private bool invokeMethod(string name, object[] args, string errormsg)
        {
            try
            {
                // WMI returns 0 for success and 1 for success that needs a reboot. Here 1 maps to
                // true and 0 to false, so false still means success; any other code becomes an
                // exception that includes the caption and the code.
                uint optval = (uint)adapter.InvokeMethod(name, args);
                if (optval == 1u)
                {
                    return true;

                }
                else if (optval == 0u)
                {
                    return false;

                }
                else
                {
                    throw new Exception(errormsg + Properties.LocalStrings.Adapter + adapter["Caption"] + Properties.LocalStrings.error_code + optval);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        public bool setIP(string ip_address, string subnet_mask)
        {

            return invokeMethod("EnableStatic", new object[] { new string[] { ip_address }, new string[] { subnet_mask } },
                "Error setting ip address to " + ip_address + "/" + subnet_mask);
        }

        public bool setGateway(string gateway)
        {

            // Sets a single gateway with metric 1.
            return invokeMethod("SetGateways", new object[] { new string[] { gateway }, new Int32[] { 1 } }, "Error setting gatway to " + gateway);
        }

        public bool setDNS(string DNS)
        {

            if (DNS == null || DNS.Equals(""))
            {
                // An empty argument list supplies no server list, which the error text describes
                // as automatic DNS.
                return invokeMethod("SetDNSServerSearchOrder", new object[] { }, "Error setting DNS to 'auto'");
            }
            else
            {
                // The string is split on commas and not trimmed, so in "a, b" the second server
                // keeps its leading space.
                return invokeMethod("SetDNSServerSearchOrder", new object[] { DNS.Split(',') }, "Error setting DNS to " + DNS);
            }
        }

        public bool enableDHCP()
        {

            // EnableDHCP takes no parameters, so null is passed.
            return invokeMethod("EnableDHCP", null, "Error enabling DHCP server");
        }

        private void refresh()
        {
            ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
            ManagementObjectCollection moc = mc.GetInstances();
            // Fetches fresh instances. If the adapter no longer matches, the previous object is
            // kept and its old values are returned.
            foreach (ManagementObject mo in moc)
            {
                if ((bool)mo["IPEnabled"] && nic.Equals(mo["Caption"]))
                {
                    adapter = mo;
                    break;
                }
            }
        }

        public string[] IPAddress
        {
            get
            {
                refresh();
                // A WMI property with no value casts to null, for example an adapter without an
                // address.
                return (string[])adapter["IPAddress"];
            }
        }

        public string[] IPSubnet
        {
            get
            {
                refresh();
                return (string[])adapter["IPSubnet"];
            }
        }

        public bool DHCPEnabled
        {
            get
            {
                refresh();
                return (bool)adapter["DHCPEnabled"];
            }
        }

        public string[] DNSServers
        {
            get
            {
                refresh();
                return (string[])adapter["DNSServerSearchOrder"];
            }
        }

        public string[] Gateways
        {
            get
            {
                refresh();
                // Returns null when the adapter has no default gateway.
                return (string[])adapter["DefaultIPGateway"];
            }
        }

        public String MACAddress
        {
            get
            {
                refresh();
                return (string)adapter["MACAddress"];
            }
        }

    }
}
