/*
 * Announces this PC on the local network over UDP port 17071 and records clients that announce
 * themselves. The constructor builds the reply packet in sendBuffer and then starts three threads:
 * one broadcasts that packet every two seconds, one listens for client packets and records or
 * answers them, and one repeatedly sends reverse-connect requests to configured client addresses.
 * sendBufferLock guards sendBuffer between UpdateServerParameter and both sending threads. Each
 * packet starts with an 8-byte header whose first Int32 is the message type and whose second is
 * the total length.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows;

namespace AirScreenPCServer
{
    public class UDPBroadCast
    {
        /// <summary>
        /// Serves both as the port the listener binds locally and as the destination port for every
        /// packet sent to clients.
        /// </summary>
        const int ListenPort = 17071;
        /// <summary>
        /// Message type values matched exactly against the first header Int32; on receipt, only
        /// Discover and DiscoverRequestServerName are handled.
        /// </summary>
        const int DiscoverReverseConnect = 1347485702;
        const int DiscoverReplyServerName = 1347485709;
        const int Discover = 1347485726;
        const int DiscoverRequestServerName = 1610612743;

        byte[] serverNameBytes;
        byte[] sendBuffer;

        /// <summary>
        /// Loop flags the worker threads read; clearing one makes that thread leave its loop at its
        /// next check.
        /// </summary>
        bool udpListenClientInfoThreadAlive;
        bool udpSendServerInfoThreadAlive;

        Thread udpListenClientInfoThread;
        Thread udpSendServerInfoThread;
        /// <summary>
        /// Held while sendBuffer is rebuilt or sent, so a sender never takes the buffer reference
        /// and its length from two different versions.
        /// </summary>
        Object sendBufferLock = new Object();

        public UDPBroadCast()
        {
            // Runs before the threads start because the sender and the listener both send
            // sendBuffer without checking it for null.
            UpdateServerParameter();

            udpListenClientInfoThreadAlive = true;
            udpListenClientInfoThread = new Thread(UdpListenClientInfoFunc);
            udpListenClientInfoThread.Name = "[AS] UDP Socket Listen Client Info";
            udpListenClientInfoThread.Start();

            udpSendServerInfoThreadAlive = true;
            udpSendServerInfoThread = new Thread(UdpSendServerInfoFunc);
            udpSendServerInfoThread.Name = "[AS] UDP Socket Send Server Info";
            udpSendServerInfoThread.Start();

            // This thread keeps no reference and no flag, so Close neither stops it nor waits for
            // it.
            new Thread(UdpSendRequestIPFunc) { Name = "[AS] UDP Socket Send Request IP" }.Start();
        }

        /// <summary>
        /// Only asks the sender thread to stop; after its current sleep it closes its sockets and,
        /// while the listener still runs, starts a fresh sender that reads the broadcast lists
        /// again.
        /// </summary>
        public void RefreshBroadcastNet()
        {
            udpSendServerInfoThreadAlive = false;
        }

        private void UdpSendServerInfoFunc()
        {
            // The broadcast lists are read once, when the thread starts, which is why a refresh
            // restarts the thread.
            int udpUserCount = AirScreenGlobalParameters.xmlBroadcastNet.Length;
            List<UdpClient> sendNet = new List<UdpClient>();

            // A destination that fails to connect is logged and left out; the others still get
            // packets.
            for (int i = 0; i < udpUserCount; i++)
            {
                try
                {
                    UdpClient uc = new UdpClient();
                    uc.EnableBroadcast = true;
                    uc.Connect(AirScreenGlobalParameters.xmlBroadcastNet[i], ListenPort);

                    sendNet.Add(uc);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }

            foreach (NetworkInterfaceInfo n in AirScreenGlobalParameters.availableNetworkInterface)
            {
                try
                {
                    UdpClient uc = new UdpClient();
                    uc.EnableBroadcast = true;
                    uc.Connect(n.BroadcastAddress, ListenPort);

                    sendNet.Add(uc);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }

            // Sends the current sendBuffer to every destination and then sleeps two seconds; a
            // send failure is logged and the loop continues.
            while (udpSendServerInfoThreadAlive)
            {
                try
                {
                    lock(sendBufferLock)
                    {
                        foreach (UdpClient uc in sendNet)
                        {
                            uc.Send(sendBuffer, sendBuffer.Length);
                        }
                    }

                    Thread.Sleep(CommonConstant.TimeInterval_2000_Millisecond);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }

            foreach (UdpClient uc in sendNet)
            {
                uc.Close();
            }

            // RefreshBroadcastNet stops this thread to start it again with the new nets; Close
            // stops the listener too, and then nothing starts again.
            if (udpListenClientInfoThreadAlive)
            {
                udpSendServerInfoThreadAlive = true;
                udpSendServerInfoThread = new Thread(UdpSendServerInfoFunc);
                udpSendServerInfoThread.Name = "[AS] UDP Socket Send Server Info";
                udpSendServerInfoThread.Start();
            }
        }

        /// <summary>
        /// Clearing the listener flag as well keeps the sender from starting a successor; the
        /// listener notices within its one-second receive timeout, the sender after its current
        /// sleep.
        /// </summary>
        public void Close()
        {
            udpSendServerInfoThreadAlive = false;
            udpListenClientInfoThreadAlive = false;

            udpSendServerInfoThread.Join();
            udpListenClientInfoThread.Join();
        }
        private void UdpListenClientInfoFunc()
        {
            UdpClient uc = null;

            try
            {
                // Binds every local address on the listen port; if that fails, a message box is
                // shown and the listener thread ends without receiving anything.
                IPEndPoint localEP = new IPEndPoint(IPAddress.Any, ListenPort);
                uc = new UdpClient(localEP);
            }
            catch (Exception)
            {
                MessageBox.Show("The port 17071 is occupied, please close the app relevant of the port 17071, and then run again.");
                return;
            }

            byte[] receiveBytes = new byte[65536];
            IPEndPoint remoteIpEndPoint = new IPEndPoint(IPAddress.Any, 0);
            // Receive gives up every second, so the loop sees when Close clears the flag.
            uc.Client.ReceiveTimeout = CommonConstant.TimeInterval_1000_Millisecond;

            while (udpListenClientInfoThreadAlive)
            {
                try
                {
                    receiveBytes = uc.Receive(ref remoteIpEndPoint);
                }
                catch (SocketException)
                {
                    // a timeout, or a reset reported for an earlier reply
                    continue;
                }
                int length = receiveBytes.Length;

                // Packets shorter than the 8-byte header are ignored, as are types other than the
                // two handled below.
                if (length >= 8)
                {
                    int type = BitConverter.ToInt32(receiveBytes, 0);

                    switch (type)
                    {
                        case Discover:
                            {
                                // client device discover server device.
                                int nameLength = BitConverter.ToInt32(receiveBytes, 4) - 8;
                                // Because the second header Int32 counts the whole packet, the
                                // name length is that value minus 8: for a total of 13, the name
                                // is the 5 bytes at offset 8. A negative length, or one that runs
                                // past the received data, drops the packet.
                                if (nameLength < 0 || nameLength > length - 8)
                                {
                                    break;
                                }
                                string clientName = Encoding.UTF8.GetString(receiveBytes, 8, nameLength);

                                //check if this machine already in the clientInEthernet list, if yes just set the new nickname and rewrite the last handshaking time
                                string clientAddr = remoteIpEndPoint.Address.ToString();
                                ClientLinkInfo cli = AirScreenGlobalParameters.clientInEthernet.Find(item => item.addr == clientAddr);

                                if (cli == null)
                                {
                                    cli = new ClientLinkInfo();
                                    cli.name = clientName;
                                    cli.addr = clientAddr;
                                    // The handshake time records when the latest Discover from
                                    // this source address arrived.
                                    cli.lastHandshakingTime = DateTime.Now;

                                    AirScreenGlobalParameters.clientInEthernet.Add(cli);
                                }
                                else
                                {
                                    cli.name = clientName;
                                    cli.addr = clientAddr;
                                    cli.lastHandshakingTime = DateTime.Now;
                                }
                            }
                            break;
                        case DiscoverRequestServerName:
                            {
                                // client device requests the server name.
                                lock (sendBufferLock)
                                {
                                    // Answered by unicast to the requesting endpoint, with the
                                    // same packet the broadcaster sends.
                                    uc.Send(sendBuffer, sendBuffer.Length, remoteIpEndPoint);
                                }
                            }
                            break;
                    }
                }
            }

            uc.Close();
        }

        /// <summary>
        /// Sends one datagram to the client's port 17071: the reverse-connect header followed by
        /// the UTF-8 PIN, so an empty PIN gives 8 bytes and "1234" gives 12. A new UdpClient is
        /// made for each call, and any failure is only written to the console.
        /// </summary>
        public void ReverseConnectToClient(IPAddress ipa, string pinCode)
        {
            try
            {
                UdpClient sendRequest = new UdpClient();
                IPEndPoint clientNetAddress = new IPEndPoint(ipa, ListenPort);

                byte[] pinBytes = Encoding.UTF8.GetBytes(pinCode);
                byte[] dataBytes = new byte[8 + pinBytes.Length];

                AirScreenGlobalParameters.MarshalTLVHeader(DiscoverReverseConnect, (8 + pinBytes.Length), dataBytes);
                Array.Copy(pinBytes, 0, dataBytes, 8, pinBytes.Length);

                sendRequest.Send(dataBytes, dataBytes.Length, clientNetAddress);
                sendRequest.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }


        // The constructor builds the first reply with this; call it again when the server name or
        // xmlPinCode was changed in the configuration panel
        public void UpdateServerParameter()
        {
            // Rebuilt under the lock so neither sending thread sees a half-built buffer.
            lock (sendBufferLock)
            {
                // The server name sent is the machine's host name.
                serverNameBytes = Encoding.UTF8.GetBytes(Dns.GetHostName());
                byte[] pinBytes = Encoding.UTF8.GetBytes(AirScreenGlobalParameters.xmlPinCode);

                // Layout: header, host name, then a zero byte and the PIN only when a PIN is set.
                // Example: a 2-byte host name and PIN "1234" give 8 + 2 + 1 + 4 = 15 bytes with
                // the zero at offset 10; without a PIN the packet is 10 bytes.
                int length = 8 + serverNameBytes.Length;
                if (pinBytes.Length > 0)
                {
                    length = length + pinBytes.Length + 1;
                }

                sendBuffer = new byte[length];

                // The header carries the reply type and the total length computed above.
                AirScreenGlobalParameters.MarshalTLVHeader(DiscoverReplyServerName, length, sendBuffer);

                Array.Copy(serverNameBytes, 0, sendBuffer, 8, serverNameBytes.Length);

                if (pinBytes.Length > 0)
                {
                    sendBuffer[8 + serverNameBytes.Length] = 0;
                    Array.Copy(pinBytes, 0, sendBuffer, 8 + serverNameBytes.Length + 1, pinBytes.Length);
                }
            }
        }

        /// <summary>
        /// Parses xmlRequestIPs as a ';'-separated list and skips entries that are not IP
        /// addresses, so a trailing ';' is harmless. If any address remains, each is sent an
        /// empty-PIN reverse connect every second with no exit condition; if none remains, the
        /// thread ends at once.
        /// </summary>
        private void UdpSendRequestIPFunc()
        {
            List<IPAddress> requestIPList = new List<IPAddress>();

            if (AirScreenGlobalParameters.xmlRequestIPs.Trim() != string.Empty)
            {
                string[] requestIPs = AirScreenGlobalParameters.xmlRequestIPs.Split(';');

                for (int i = 0; i < requestIPs.Count(); i++)
                {
                    IPAddress ipAddress;
                    if (IPAddress.TryParse(requestIPs[i], out ipAddress))
                    {
                        requestIPList.Add(ipAddress);
                    }
                }
            }

            if (requestIPList.Count > 0)
            {
                while (true)
                {
                    for (int i = 0; i < requestIPList.Count; i++)
                    {
                        ReverseConnectToClient(requestIPList[i], "");
                    }
                    Thread.Sleep(CommonConstant.TimeInterval_1000_Millisecond);
                }
            }
        }
    }
}
