/*
 * Hands out client UDP port numbers, starting at 1800 and advancing by one on every read.
 */
namespace AirScreenPCServer
{
    class ServerStatus
    {
        private int clientUdpPort;
        public ServerStatus()
        {
            clientUdpPort = 1800;
        }

        public int ClientUdpPort
        {
            get
            {
                lock (this)
                {
                    // Post-increment returns the current value: the first read gives 1800, the
                    // next 1801, and the lock keeps concurrent readers from getting the same port.
                    return clientUdpPort++;
                }
            }
        }
    }
}
