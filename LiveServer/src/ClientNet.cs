using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

namespace LiveServer
{
    /// <summary>
    /// One viewer's connection. Each pushed frame goes out as one message: Int32 type, Int32 total
    /// length, Int32 width, Int32 height, then the H.264 bytes, all little-endian.
    /// </summary>
    class ClientNet
    {
        const int FrameMessageType = 0x50510301;
        const int FrameHeaderLength = 16;

        public delegate void PrintDebugInfoDelegate(string info);
        public PrintDebugInfoDelegate PrintDebugInfo;

        private Socket socket;
        private string remote;
        private volatile bool alive = true;

        public ClientNet(Socket s)
        {
            socket = s;
            remote = s.RemoteEndPoint.ToString();

            // Viewers send nothing, so a read that ends tells that the viewer has gone.
            Thread thread = new Thread(ReceiveThreadProc);
            thread.Name = "Viewer " + remote + " Thread";
            thread.IsBackground = true;
            thread.Start();
        }

        public bool Alive
        {
            get { return alive; }
        }

        public void PushFrameData(byte[] buf, int size, int width, int height)
        {
            if (!alive)
            {
                return;
            }

            byte[] header = new byte[FrameHeaderLength];
            Array.Copy(BitConverter.GetBytes(FrameMessageType), 0, header, 0, 4);
            Array.Copy(BitConverter.GetBytes(FrameHeaderLength + size), 0, header, 4, 4);
            Array.Copy(BitConverter.GetBytes(width), 0, header, 8, 4);
            Array.Copy(BitConverter.GetBytes(height), 0, header, 12, 4);
            try
            {
                socket.Send(new List<ArraySegment<byte>> { new ArraySegment<byte>(header), new ArraySegment<byte>(buf, 0, size) });
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Stop();
            }
        }

        /// <summary>
        /// The debug line is printed by the reading thread when the socket closes, never by a caller
        /// that may hold the client list's lock.
        /// </summary>
        public void Stop()
        {
            alive = false;
            socket.Close();
        }

        void ReceiveThreadProc()
        {
            byte[] buf = new byte[1024];
            try
            {
                while (socket.Receive(buf) > 0)
                {
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }

            Stop();
            if (PrintDebugInfo != null)
            {
                PrintDebugInfo("Viewer " + remote + " disconnected");
            }
        }
    }
}
