/*
 * Plain holder for one network interface's name, address, subnet mask and broadcast address, all
 * set by the constructor; the UDP broadcaster sends to BroadcastAddress.
 */
using System.Net;

namespace AirScreenPCServer
{
    public class NetworkInterfaceInfo
    {
        public string Name;
        public IPAddress Address;
        public IPAddress SubnetMask;
        public IPAddress BroadcastAddress;

        public NetworkInterfaceInfo(string name, IPAddress addr, IPAddress mask, IPAddress broadcast)
        {
            Name = name;
            Address = addr;
            SubnetMask = mask;
            BroadcastAddress = broadcast;
        }
    }
}
