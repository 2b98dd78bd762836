using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace AirScreenPCServer
{
    /// <summary>
    /// The server's network: discovery on UDP 17071 through UDPBroadCast, and client connections
    /// on TCP 17000, each handed to the main window through GSet.AddClientEvent.
    /// </summary>
    class AirScreenServerNet
    {
        public const int ListenPort = 17000;

        public static readonly AirScreenServerNet Instance = new AirScreenServerNet();

        private UDPBroadCast udpBroadCast;

        public void Start()
        {
            udpBroadCast = new UDPBroadCast();

            Thread listenThread = new Thread(ListenThreadProc);
            listenThread.Name = "[AS] TCP Socket Listen Client";
            listenThread.IsBackground = true;
            listenThread.Start();
        }

        private void ListenThreadProc()
        {
            Socket listenSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            listenSocket.Bind(new IPEndPoint(IPAddress.Any, ListenPort));
            listenSocket.Listen(100);

            while (true)
            {
                GSet.AddClient(listenSocket.Accept());
            }
        }

        public void RefreshBroadcastNet()
        {
            udpBroadCast.RefreshBroadcastNet();
        }

        public void ModifyBroadcastParameter()
        {
            udpBroadCast.UpdateServerParameter();
        }
    }
}
