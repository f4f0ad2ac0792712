/*
 * Shows the network interfaces from GUIInterface.Instance in networkList, and its refresh button
 * asks NetworkInterfaceInformer.Instance to query the interfaces again.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Liberty
{
    /// <summary>
    /// Interaction logic for NetworkSettings.xaml
    /// </summary>
    public partial class NetworkSettings : UserControl
    {

        public NetworkSettings()
        {
            try
            {
                InitializeComponent();
                
                this.networkList.ItemsSource = GUIInterface.Instance.NetworkInterfaces;
            }
            catch (Exception e)
            {
                // A failure during setup or binding is logged and not rethrown, so construction
                // still completes.
                ApplicationLogger.Error("Error in NetworkSettings constructor, Ex:", e);
            }
        }
        
       

        private void refrestNetworkStats_Click(object sender, RoutedEventArgs e)
        {
            Liberty.NetworkInterfaceInformer.Instance.queryNetworkInterfaces();
        }
    }
}
