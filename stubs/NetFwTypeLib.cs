// Stand-in for the Windows firewall's COM types (NetFwTypeLib). No firewall object implements it,
// so MainViewer's check falls to its catch and shows the firewall warning.
namespace NetFwTypeLib
{
    public enum NET_FW_IP_VERSION_
    {
        NET_FW_IP_VERSION_V4
    }

    public enum NET_FW_IP_PROTOCOL_
    {
        NET_FW_IP_PROTOCOL_TCP
    }

    public interface INetFwMgr
    {
        void IsPortAllowed(string imageFileName, NET_FW_IP_VERSION_ ipVersion, int portNumber, string localAddress, NET_FW_IP_PROTOCOL_ ipProtocol, out object allowed, out object restricted);
    }
}
