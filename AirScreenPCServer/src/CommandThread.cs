/*
 * Starts a background thread on construction that repeatedly reads command packets from the native
 * shared library and dispatches them. Each packet begins with a 4-byte command id and a 4-byte
 * declared length. The full-screen command carries a client id, which is matched against the
 * socket handles in GSet.ClientList. Close only clears the running flag, so the loop stops after
 * the next ReadCommand call returns.
 */
using System;
using System.Threading;

namespace AirScreenPCServer
{
    class CommandThread
    {
        private bool isRunning;
        public CommandThread()
        {
            isRunning = true;
            Thread thread = new Thread(GetCommandThread);
            thread.Start();
        }

        void GetCommandThread()
        {
            // One 1024-byte buffer is reused for every read, so Parse must finish with the data
            // before the next ReadCommand overwrites it.
            byte[] data = new byte[1024];
            while(isRunning)
            {
                Int32 len;
                UnityShareWrapper.ReadCommand(data, out len);
                Parse(data, len);
            }
        }

        enum eCommand
        {
            FullScreen = 16909065,
        }
        void Parse(byte[] data, int size)
        {
            // Anything shorter than the 8-byte header (command plus length) is dropped.
            if (size < 8)
                return;
            Int32 command = BitConverter.ToInt32(data, 0);
            Int32 length = BitConverter.ToInt32(data, 4);
            // Packets with fewer bytes than their declared length are ignored.
            if (size < length)
                return;
            switch((eCommand)command)
            {
                default:
                    break;
                case eCommand.FullScreen:
                    {
                        // Only an exact 12-byte packet is accepted: 8 header bytes plus one 4-byte
                        // client id at offset 8.
                        if(size == 12)
                        {
                            Int32 id = BitConverter.ToInt32(data, 8);
                            for(int i=0;i<GSet.ClientList.Count;i++)
                            {
                                // The id is compared with the numeric value of each client's
                                // socket handle, and only the first match goes full screen.
                                if (id == GSet.ClientList[i].socket.Handle.ToInt32())
                                {
                                    GSet.ClientList[i].FullScreenClient();
                                    break;
                                }
                            }
                        }
                    }
                    break;
            }
        }
        public void Close()
        {
            isRunning = false;
        }
    }
}
