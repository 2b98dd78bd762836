/*
 * Record of one discovered client: its name, address and last handshake time.
 */
using System;

namespace AirScreenPCServer
{
    public class ClientLinkInfo
    {
        public ClientLinkInfo()
        {

        }

        public string name;
        public string addr;
        public DateTime lastHandshakingTime; 
    }
}
