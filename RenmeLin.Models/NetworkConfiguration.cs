/*
 * Data-contract snapshot of one network interface: its index, IP address and subnet mask, gateway
 * address and MAC, DHCP state and server, plus a VPNServer reference. The constructor fills
 * everything except VPNServer, which is left null for the caller to assign.
 */
using System.Runtime.Serialization;

namespace RenmeLin.Models
{
    [DataContract(Name = "NetworkConfiguration")]
    public class NetworkConfiguration
    {
        [DataMember]
        public int InterfacteIndex
        {
            get;
            set;
        }

        [DataMember]
        public string InterfacteIp
        {
            get;
            set;
        }

        [DataMember]
        public string InterfacteSubnet
        {
            get;
            set;
        }

        [DataMember]
        public string GatewayIP
        {
            get;
            set;
        }

        [DataMember]
        public string GatewayMAC
        {
            get;
            set;
        }

        [DataMember]
        public bool DHCPEnabled
        {
            get;
            set;
        }

        [DataMember]
        public string DHCPServer
        {
            get;
            set;
        }

        [DataMember]
        public VPNServer VPNServer
        {
            get;
            set;
        }

        /// <summary>
        /// Parameters map in order onto the interface, gateway and DHCP properties. mask becomes
        /// InterfacteSubnet and gateway becomes GatewayIP. VPNServer is not a parameter and stays
        /// null until it is set.
        /// </summary>
        public NetworkConfiguration(int index, string ip, string mask, string gateway, string gatewayMAC, bool dhcpEnabled, string dhcpServer)
        {
            this.InterfacteIndex = index;
            this.InterfacteIp = ip;
            this.InterfacteSubnet = mask;
            this.GatewayIP = gateway;
            this.GatewayMAC = gatewayMAC;
            this.DHCPEnabled = dhcpEnabled;
            this.DHCPServer = dhcpServer;
        }
    }
}
