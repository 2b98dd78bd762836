using System.Collections.Generic;
using System.Net.Sockets;
using AirScreenPCServer.Control;

namespace AirScreenPCServer
{
    /// <summary>
    /// The clients shown in the main window, and the event through which the network hands a newly
    /// accepted client socket to it.
    /// </summary>
    static class GSet
    {
        public delegate void AddClientDelegate(Socket s);
        public static event AddClientDelegate AddClientEvent;

        public static List<Client> ClientList = new List<Client>();

        public static void AddClient(Socket s)
        {
            AddClientDelegate handler = AddClientEvent;
            if (handler != null)
            {
                handler(s);
            }
        }
    }
}
