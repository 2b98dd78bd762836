/*
 * Hosts one connected screen-sharing client, exchanging packets over its TCP socket in both
 * directions. Each packet is a 4-byte type and a 4-byte total length, followed by the payload. A
 * receive thread gathers bytes into one buffer and hands each complete packet to ParseTlv.
 * ParseTlv routes video, audio and cursor data to TheViewer, incoming files to disk, and client
 * commands to the full-screen and thumbnail logic. A UDP socket carries cursor positions, a file
 * thread sends annotation snapshots in chunks, and Mac clients get a second outbound TCP
 * connection fed from a queue. The shared isAlive flag ends every loop, and Dispose clears it and
 * then wakes or unblocks each thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Threading;



namespace AirScreenPCServer.Control
{
    /// <summary>
    /// Client.xaml 的交互逻辑
    /// </summary>
    public partial class Client : UserControl, IDisposable
    {
        /// <summary>
        /// Video format currently expected from the client; ChangeVideoMode only sends requests for
        /// Jpeg and Hd, so Static never produces a packet.
        /// </summary>
        public enum VideoMode
        {
            Static,		
            Jpeg,		
            Hd,		
        }

        /// <summary>
        /// Set from byte 8 of a client-type packet: 0 gives Windows, 1 AppleMac and 2 AppleIPhone;
        /// this class never assigns Android.
        /// </summary>
        public enum ClientType
        {
            Windows,
            Android,
            AppleMac,
            AppleIPhone,
        }

        /// <summary>
        /// Mute until an MP3 frame is played while full screen, which switches it to Voiced;
        /// nothing here switches it back.
        /// </summary>
        public enum AudioMode
        {
            Mute,		
            Voiced	
        }

        /// <summary>
        /// Hooks raised toward the hosting window: FullScreenClient uses the bool result to decide
        /// whether to hide the top layer, ThumbnailClient ignores it, and the delete hook fires
        /// when the receive loop ends.
        /// </summary>
        public delegate bool ThumbnailClientDelegate(object sender, EventArgs e);
        public delegate bool FullScreenClientDelegate(object sender, EventArgs e);
        public delegate void DeleteClientDelegate(object sender, EventArgs e);
        public ThumbnailClientDelegate ThumbnailClientHandler;
        public FullScreenClientDelegate FullScreenClientHandler;
        public DeleteClientDelegate DeleteClientHandler;
        public Socket socket;
        /// <summary>
        /// The socket handle as an integer, used as this client's key in UnityShareWrapper when it
        /// is added in the constructor and removed in Dispose.
        /// </summary>
        public Int32 shareId;
        /// <summary>
        /// Bound to the configured client UDP port with address reuse, so every Client instance can
        /// bind that same port.
        /// </summary>
        private Socket udpSocket;

        private string remoteIp;

        public string clientName;
        /// <summary>
        /// Tracks the last mode either requested by the timer or implied by the frames that
        /// arrived; the decode methods overwrite it, so the timer re-requests a mode whenever
        /// incoming frames disagree with the wanted state.
        /// </summary>
        private VideoMode videoMode;		
        private AudioMode audioMode;		
        public ClientType clientType;		

        /// <summary>
        /// Filled from a packet carrying four raw address bytes; it is the target of the Mac sender
        /// connection and stays null until that packet arrives.
        /// </summary>
        private IPAddress airPlaySourceIP;	

        /// <summary>
        /// Shared stop flag polled by the TCP, UDP, file and Mac sender loops; the receive loop and
        /// Dispose both clear it.
        /// </summary>
        private bool isAlive;			
        private bool isFullScreen;		
        /// <summary>
        /// When false, ASPT_TLV_REQUEST_FULLSCREEN packets from the client are ignored, while a
        /// local full-screen request still works.
        /// </summary>
        private bool allowRemoteFullScreen;	
        private bool alwaysHdVideo;	
        /// <summary>
        /// Its setter decides whether TheTop intercepts mouse input in thumbnail view.
        /// </summary>
        private bool allowLocalOperationInThumbnail;
        private DispatcherTimer timer;
        private Thread udpReceiveThread;

        /// <summary>
        /// Sent as the payload of an HD video-mode request; a JPEG request sends 0 in its place.
        /// </summary>
        const int BitmapWidth = 1920;

        /// <summary>
        /// Incremented before each use in SaveAnnotation, so the first snapshot sent has id 2.
        /// </summary>
        private int fileId = 1;					
        private Thread sendingFileThread;		
        /// <summary>
        /// Outgoing annotation snapshots, guarded by a lock on the queue itself; SaveAnnotation and
        /// Dispose pulse it to wake SendingFile.
        /// </summary>
        private Queue<FileWrapper> fileQueue = new Queue<FileWrapper>();		
        /// <summary>
        /// Files currently being received, keyed by the sender's id; an entry is added by a
        /// file-info packet and removed once its byte count reaches zero.
        /// </summary>
        private Dictionary<Int32, FileWrapper> fileDict = new Dictionary<Int32, FileWrapper>();

        private AirPlayVideo vlcPlayer;

        /// <summary>
        /// Android frame statistics shared by ParseTlv and Timer_Tick: when an Android frame
        /// arrives while isPrinted is true, the counters restart; the next tick logs them and sets
        /// isPrinted again.
        /// </summary>
        bool isPrinted = false;
        int frameByteCount = 0;
        int frameCount = 0;

        /// <summary>
        /// Must run on the UI thread, because the DispatcherTimer created at the end ticks on the
        /// dispatcher of the thread that constructs it.
        /// </summary>
        public Client(Socket s, AirPlayVideo video)
        {
            InitializeComponent();

            this.vlcPlayer = video;

            isAlive = true;
            isFullScreen = false;
            allowRemoteFullScreen = true;
            alwaysHdVideo = false;
            allowLocalOperationInThumbnail = false;
            // The socket is assigned before AssignUdpPortToClient, because that method sends its
            // port announcement through SendTLV, which reads this field.
            socket = s;
            videoMode = VideoMode.Jpeg;
            audioMode = AudioMode.Mute;
            clientType= ClientType.Windows;

            TheAnnotator.SetShortcutType(Client.ClientType.Windows);
            
            TheViewer.Client = this;

            // Binds UDP and announces the port before any receive thread starts, so the client
            // learns where to send cursor points early.
            AssignUdpPortToClient();
            remoteIp = (socket.RemoteEndPoint as IPEndPoint).Address.ToString();

            Console.WriteLine("remoteIp = " + remoteIp);
            // The handle is unique only among open sockets, and that is enough to key this live
            // client.
            shareId = socket.Handle.ToInt32();
            UnityShareWrapper.AddClient(shareId, remoteIp);

            /// set events
            TheTop.FullScreenClient = new ClientTop.FullScreenClientDelegate(FullScreenClient);
            TheTop.DeleteClient = new ClientTop.DeleteClientDelegate(DeleteClient);
            TheAnnotator.ThumbnailClient = new ClientAnnotator.ThumbnailClientDelegate(ThumbnailClient);
            TheAnnotator.SaveAnnotation = new ClientAnnotator.SaveAnnotationDelegate(SaveAnnotation);

            // The receive thread owns the inbound side of the socket for the client's whole life;
            // when it exits, the delete hook is raised.
            Thread socketThread = new Thread(SocketReceiveThreadProc)
            {
                Name = "Client " + remoteIp + " TCP Socket Thread",
            };
            socketThread.Start();

            udpReceiveThread = new Thread(UdpReceiveThreadProc);
            udpReceiveThread.Name = "[AS] Client " + remoteIp + " UDP Socket Thread";
            udpReceiveThread.Start();

            sendingFileThread = new Thread(SendingFile);
            sendingFileThread.Name = "Sending File Thread";
            sendingFileThread.Start();

            // Outbound packets from the viewer and annotator go straight to the TCP socket until a
            // Mac client-type packet swaps these delegates to the Mac queue.
            TheViewer.SendTLV = new ClientViewer.SendTLVDelegate(SendTLV);
            TheAnnotator.SendTLV = new ClientAnnotator.SendTLVDelegate(SendTLV);

            timer = new DispatcherTimer();
            timer.Tick += new EventHandler(Timer_Tick);
            timer.Interval = new TimeSpan(0, 0, 1);
            timer.Start();
        }

        /// <summary>
        /// Runs once per second on the UI thread and reconciles the requested video mode with the
        /// wanted state: HD when AlwaysHdVideo or full screen, JPEG otherwise.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            // The two conditions are exact opposites, so at most one branch runs, and it sends a
            // request only if videoMode differs.
            if (alwaysHdVideo || isFullScreen)
            {
                if (videoMode != VideoMode.Hd)
                {
                    ChangeVideoMode(VideoMode.Hd);
                }
            }
            if (!alwaysHdVideo && !isFullScreen)
            {
                if (videoMode != VideoMode.Jpeg)
                {
                    ChangeVideoMode(VideoMode.Jpeg);
                }
            }

            // The log appears only if an Android frame has arrived since the last tick, because
            // only such a frame clears isPrinted. Since ticks are one second apart, bytes divided
            // by 1000 read as KB per second: for example 250000 bytes gives 250 KB/s.
            if (!isPrinted)
            {
                isPrinted = true;
                App.Curr.debugCenter.LogData("[Android Frame]", DateTime.Now.ToString("HH:mm:ss.fff") + ", frameRate = " + frameByteCount / 1000.0 + " KB/s, frame count = " + frameCount);
            }
        }

        /// <summary>
        /// Creates this client's UDP receive socket and tells the client its port in a 12-byte
        /// packet holding the header plus a 4-byte port at offset 8.
        /// </summary>
        private void AssignUdpPortToClient()
        {
            int localUdpPort = App.Curr.serverStatus.ClientUdpPort;
            IPEndPoint localEndPoint = new IPEndPoint(IPAddress.Any, localUdpPort);
            udpSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // allow udp client to bind same port
            udpSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udpSocket.Bind(localEndPoint);

            // The header's length field is 12, the full packet size, matching how ParseTlv counts
            // the header within the length.
            byte[] buffer = new byte[12];
            AirScreenGlobalParameters.MarshalTLVHeader((int)AirScreenGlobalParameters.PacketType.ASPT_TLV_SET_CLIENT_UDP_PORT, 12, buffer);
            AirScreenGlobalParameters.MarshalIntegerToByte(localUdpPort, buffer, 8);

            SendTLV(buffer, 12);
        }

        /// <summary>
        /// Decodes the JPEG payload after the 8-byte header into raw pixels and hands a copy to the
        /// viewer.
        /// </summary>
        private void TLVActionDecodeJpegFrame(byte[] buf, int size)
        {
            using (MemoryStream jpegStream = new MemoryStream(buf, 8, size - 8))
            {
                JpegBitmapDecoder decoder = new JpegBitmapDecoder(jpegStream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
                BitmapSource frame = decoder.Frames[0];
                int width = frame.PixelWidth;
                int height = frame.PixelHeight;
                // Bytes per pixel are rounded up: 32 bpp gives (32+7)/8 = 4, so a 1280-pixel-wide
                // frame has a stride of 5120 bytes.
                int stride = width * ((frame.Format.BitsPerPixel + 7) / 8);
                byte[] bits = new byte[height * stride];
                frame.CopyPixels(bits, stride, 0);
                VideoFrame videoFrame = new VideoFrame(bits, 0, bits.Length, width, height, true, VideoFrame.FrameType.Windows);
                TheViewer.PushVideoFrame(videoFrame);
                // A JPEG frame arriving means the client is in JPEG mode; the timer compares this
                // value against the wanted mode.
                videoMode = VideoMode.Jpeg;
            }
        }

        /// <summary>
        /// Wraps an H.264 payload without decoding it; the viewer receives the bytes together with
        /// the frame type.
        /// </summary>
        private void TLVActionDecodeH264Frame(byte[] buf, int size, VideoFrame.FrameType type)
        {
            VideoFrame videoFrame = null;

            // Windows and Android frames carry width and height as integers at offsets 8 and 12,
            // with data from offset 16; AirPlay frames start their data at offset 8 and give no
            // size, so 0 by 0 is passed.
            if (type != VideoFrame.FrameType.AirPlay)
            {
                int width = BitConverter.ToInt32(buf, 8);
                int height = BitConverter.ToInt32(buf, 12);
                videoFrame = new VideoFrame(buf, 16, size - 16, width, height, false, type);
            }
            else
            {
                videoFrame = new VideoFrame(buf, 8, size - 8, 0, 0, false, type);
            }

            TheViewer.PushVideoFrame(videoFrame);
            videoMode = VideoMode.Hd;
        }

        /// <summary>
        /// MP3 frames are discarded unless the client is shown full screen.
        /// </summary>
        private void TLVActionDecodeMP3Frame(byte[] buf, int size)
        {
            int mp3FrameSize = size - 8;
            AudioFrame mp3 = new AudioFrame(buf, 8, mp3FrameSize);
            if (isFullScreen)
            {
                TheViewer.PushAudioFrame(mp3);
                audioMode = AudioMode.Voiced;
            }
        }

        /// <summary>
        /// The payload after the header is a cursor file read by the WPF Cursor stream constructor,
        /// and the Arrow default is always replaced.
        /// </summary>
        private void TLVActionGenerateCursor(byte[] buf, int size)
        {
            Cursor cursor = Cursors.Arrow;
            using (MemoryStream stream = new MemoryStream(buf, 8, size - 8))
            {
                cursor = new Cursor(stream);
            }
            TheViewer.DrawCursor(cursor);
        }

        /// <summary>
        /// Announces an outgoing file with a 16-byte packet: type, length 16, file id and total
        /// byte count.
        /// </summary>
        private void SendingFileInfo(Int32 id, Int32 size)
        {
            byte[] buffer = new byte[16];
            Array.Copy(BitConverter.GetBytes((Int32)AirScreenGlobalParameters.PacketType.ASPT_PTV_SEND_FILE), 0, buffer, 0, 4);
            Array.Copy(BitConverter.GetBytes(buffer.Length), 0, buffer, 4, 4);
            Array.Copy(BitConverter.GetBytes(id), 0, buffer, 8, 4);
            Array.Copy(BitConverter.GetBytes(size), 0, buffer, 12, 4);
            SendTLV(buffer, buffer.Length);
        }

        /// <summary>
        /// Sends one chunk as a 12-byte header (type, total length, file id) followed by count
        /// payload bytes.
        /// </summary>
        private void SendingFileData(Int32 id, byte[] buf, int offset, int count)
        {
            byte[] buffer = new byte[12 + count];
            Array.Copy(BitConverter.GetBytes((Int32)AirScreenGlobalParameters.PacketType.ASPT_PTV_SEND_FILE_DATA), 0, buffer, 0, 4);
            Array.Copy(BitConverter.GetBytes(buffer.Length), 0, buffer, 4, 4);
            Array.Copy(BitConverter.GetBytes(id), 0, buffer, 8, 4);
            Array.Copy(buf, offset, buffer, 12, count);
            SendTLV(buffer, buffer.Length);
        }

        /// <summary>
        /// Consumer for fileQueue: it waits on the queue monitor when idle, takes one snapshot at a
        /// time and streams it outside the lock, so SaveAnnotation never blocks on network sends.
        /// </summary>
        private void SendingFile()
        {
            FileWrapper fw = null;

            // Chunk size for file data: a 25000-byte snapshot goes out as an info packet, then
            // data chunks of 10000, 10000 and 5000 bytes, and left drops to 15000, 5000 and then
            // 0.
            Int32 segmentSize = 10000;

            while (isAlive)
            {
                lock (fileQueue)
                {
                    if (fileQueue.Count != 0)
                    {
                        fw = fileQueue.Dequeue();
                    }
                    else if (isAlive)
                    {
                        // Dispose pulses the queue, so the thread also wakes to end.
                        Monitor.Wait(fileQueue);
                    }
                }
                if (fw != null)
                {
                    if (fw.size != 0)
                    {
                        SendingFileInfo(fw.id, fw.size);

                        int offset = 0;
                        int count = 0;
                        while (fw.left > 0)
                        {
                            if (fw.left > segmentSize)
                            {
                                count = segmentSize;
                            }
                            else
                            {
                                count = fw.left;
                            }
                            SendingFileData(fw.id, fw.data, offset, count);
                            fw.left -= count;
                            offset += count;
                            // Short pause between chunks to pace the stream over the shared TCP
                            // socket.
                            Thread.Sleep(10);
                        }
                        // After the last chunk and a fixed delay, the annotator is told the save
                        // finished.
                        Thread.Sleep(400);
                        TheAnnotator.SaveAnnotationCompleted();
                        fw = null;
                    }
                }
            }
        }

        /// <summary>
        /// Renders this whole control, video plus annotations, to a 96 DPI bitmap at its on-screen
        /// size, encodes it as JPEG and queues it for SendingFile. Any failure, such as a
        /// zero-sized control making the bitmap constructor throw, is only logged.
        /// </summary>
        private void SaveAnnotation()
        {
            try
            {
                RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap((int)this.ActualWidth, (int)this.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                renderTargetBitmap.Render(this);

                JpegBitmapEncoder encoder = new JpegBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));

                fileId++;

                using (MemoryStream stream = new MemoryStream())
                {
                    encoder.Save(stream);
                    byte[] buffer = stream.ToArray();
                    FileWrapper fw = new FileWrapper(fileId, buffer.Length, buffer);
                    lock (fileQueue)
                    {
                        fileQueue.Enqueue(fw);
                        Monitor.Pulse(fileQueue);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Leaves full-screen view: it asks for JPEG video, then on the UI thread restores the top
        /// layer and releases the key hook, but only if currently full screen and a handler is set.
        /// </summary>
        public void ThumbnailClient()
        {
            if (videoMode != VideoMode.Jpeg)
            {
                ChangeVideoMode(VideoMode.Jpeg);
            }

            // Invoke blocks the calling thread until the UI work finishes; this method is reached
            // both from the UI and from the receive thread through a thumbnail-request packet.
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (isFullScreen)
                {
                    if (ThumbnailClientHandler != null)
                    {
                        Reset();
                        ThumbnailClientHandler(this, null);
                        TheViewer.DeactiveKeyTouchHook();
                    }
                }
            }));
        }

        /// <summary>
        /// Enters full-screen view: it asks for HD video, then lets the host handler decide whether
        /// to switch.
        /// </summary>
        public void FullScreenClient()
        {
            if (videoMode != VideoMode.Hd)
            {
                ChangeVideoMode(VideoMode.Hd);
            }

            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (clientType == ClientType.Windows)
                {
                    TheViewer.ShowNativeCursor(true);
                }
                if (FullScreenClientHandler != null)
                {
                    bool ret = FullScreenClientHandler(this, null);
                    // The top layer is hidden and keys are hooked only if the handler accepted and
                    // isFullScreen is already true; this method never sets isFullScreen itself, so
                    // it must be set through IsFullScreen beforehand.
                    if (ret == true && isFullScreen == true)
                    {
                        HideTopLayer();
                        TheViewer.ActiveKeyTouchHook();
                    }
                }
            }));
        }

        /// <summary>
        /// Closing the socket makes the blocked Receive fail, which ends SocketReceiveThreadProc,
        /// and that loop raises DeleteClientHandler.
        /// </summary>
        private void DeleteClient()
        {
            this.Close();
        }

        /// <summary>
        /// The name is the UTF-8 payload after the 8-byte header and is shown on TheTop.
        /// </summary>
        private void TLVActionSetClientName(byte[] buf, int size)
        {
            string name = Encoding.UTF8.GetString(buf, 8, size - 8);
            if (clientName != null || clientName != name)
            {
                clientName = name;
                TheTop.SetInfo(clientName);
            }
        }

        private void TLVActionRequestThumbnail()
        {
            ThumbnailClient();
        }

        /// <summary>
        /// Lets a client-side full-screen request through only if the local setting allows it.
        /// </summary>
        private void TLVActionRequestFullScreen()
        {
            if (allowRemoteFullScreen)
            {
                FullScreenClient();
            }
        }

        /// <summary>
        /// Opens a destination file for an incoming transfer. The packet holds its own length at
        /// offset 4, the id at 8, the total file size at 12 and a UTF-8 name from 16. An id that is
        /// already open is ignored.
        /// </summary>
        private void TLVActionFileInfo(byte[] buf)
        {
            int size = BitConverter.ToInt32(buf, 4);

            int id = BitConverter.ToInt32(buf, 8);

            int bufSize = BitConverter.ToInt32(buf, 12);

            string fileName = Encoding.UTF8.GetString(buf, 16, size - 16);

            if (!fileDict.ContainsKey(id))
            {
                string filePath = AirScreenGlobalParameters.filePath;
                if (!Directory.Exists(filePath))
                {
                    Directory.CreateDirectory(filePath);
                }

                try
                {
                    var file = filePath + "\\" + fileName;
                    // Each pass rebuilds the name from the original, so indexes do not pile up: if
                    // "report.pdf" exists, "report(1).pdf" is tried, then "report(2).pdf".
                    int duplicateIndex = 1;
                    while (File.Exists(file))
                    {
                        // Only the part before the last dot gets the index, so "a.b.c" becomes
                        // "a.b(1).c", and a name with no dot becomes "name(1)".
                        string[] nameParts = fileName.Split('.');
                        if (nameParts.Length == 1)
                        {
                            file = filePath + "\\" + fileName + "(" + duplicateIndex + ")";
                        }
                        else
                        {
                            nameParts[nameParts.Length - 2] = nameParts[nameParts.Length - 2] + "(" + duplicateIndex + ")";
                            file = filePath + "\\" + String.Join(".", nameParts);
                        }
                        duplicateIndex++;
                    }
                    // The final path, after ".." segments and rooted names are resolved, must lie
                    // under the download folder; otherwise nothing is opened and no entry is
                    // added, so later data packets for that id are dropped.
                    if (!IsPathInsideFolder(file, filePath))
                    {
                        Console.WriteLine("Invalid file name: " + fileName);
                        return;
                    }
                    // Append mode with a name that was checked as not existing creates a fresh
                    // file; the wrapper owns the stream until Close.
                    FileStream fs = new FileStream(file, FileMode.Append);
                    FileWrapper fw = new FileWrapper(id, bufSize, fs);
                    fileDict[id] = fw;
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }
        }

        /// <summary>
        /// Compares full paths case-insensitively against the folder plus exactly one trailing
        /// separator, so "C:\Files" does not match "C:\FilesOld\x" and the folder itself does not
        /// match.
        /// </summary>
        private static bool IsPathInsideFolder(string path, string folder)
        {
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes one data chunk to the matching open file and closes it once the announced size
        /// has been written.
        /// </summary>
        private void TLVActionFileData(byte[] buf)
        {
            try
            {
                // The payload size is the packet length minus the 12-byte header of type, length
                // and id.
                int dataSize = BitConverter.ToInt32(buf, 4) - 12;
                int id = BitConverter.ToInt32(buf, 8);

                if (fileDict.ContainsKey(id))
                {
                    FileWrapper fw = fileDict[id];
                    fw.WriteData(buf, 12, dataSize);
                    fw.left -= dataSize;
                    // When bufSize is 25000 and chunks of 10000, 10000 and 5000 arrive, left
                    // reaches 0 on the third chunk and the file is closed.
                    if (fw.left <= 0)
                    {
                        fileDict.Remove(id);
                        fw.Close();
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Applies the client's platform, which the client declares in one byte at offset 8; values
        /// other than 0, 1 and 2 leave the type unchanged.
        /// </summary>
        private void TLVActionClientType(byte[] buf)
        {
            if (buf[8] == 0)
            {
                //windows
                clientType = ClientType.Windows;
            }
            else if (buf[8] == 1)
            {
                //mac
                clientType = ClientType.AppleMac;
                TheViewer.ShowNativeCursor(false);
                TheAnnotator.SetShortcutType(clientType);
                ChangeViewerAnnotatorType(ClientType.AppleMac);
                // Only Mac clients get the extra sender thread, and outbound viewer and annotator
                // packets reach it through the SendMacTLV queue installed just above.
                Thread sendTLVToMacThread = new Thread(SendTLVToMacProc) {Name = "Send TLV to Mac Thread"};
                sendTLVToMacThread.Start();
                clientName = "Mac";
            }
            else if (buf[8] == 2)
            {
                //iphone
                clientType = ClientType.AppleIPhone;
                clientName = "IPhone";
            }
            // Any client-type packet removes the 8-second receive timeout, making later receives
            // wait indefinitely; before this packet, 8 seconds of silence ends the connection.
            socket.ReceiveTimeout = 0;
        }

        /// <summary>
        /// Handles the first packet in buf, which holds size bytes, and returns how many bytes
        /// remain. For example, with 30 bytes buffered and a first packet of length 20, it
        /// dispatches, moves the last 10 bytes to the front and returns 10; if the next length is
        /// 24, it returns 10 unchanged, which tells the caller to wait for more data.
        /// </summary>
        private int ParseTlv(byte[] buf, int size)
        {
            if (size >= 8)
            {
                int type = BitConverter.ToInt32(buf, 0);
                int length = BitConverter.ToInt32(buf, 4);

                // The length field includes the 8-byte header, so an incomplete packet is left
                // untouched in the buffer.
                if (size < length)
                {
                    return size;
                }

                switch (type)
                {
                case (Int32)AirScreenGlobalParameters.PacketType.ASPT_TLV_CLIENT_TYPE:
                    TLVActionClientType(buf);
                    break;

                case (Int32)AirScreenGlobalParameters.PacketType.ASPT_TLV_H264_EXTRA_DATA:
                    TheViewer.TLVActionH264ExtraData(buf, length);
                    break;

                case (Int32)AirScreenGlobalParameters.PacketType.ASPT_TLV_H264_FRAME_BUFFER_AIR_PLAY:
                    TLVActionDecodeH264Frame(buf, length, VideoFrame.FrameType.AirPlay);
                    break;

                case (Int32)AirScreenGlobalParameters.PacketType.ASPT_TLV_AUDIO_BUFFER_AIR_PLAY:
                    TheViewer.PlayAirPlayPCMSound(buf, length - 8);
                    break;

                case (Int32)AirScreenGlobalParameters.PacketType.ASPT_TLV_ASSIGN_AIR_PLAY_SOURCE_IP_ADDRESS:
                    // The payload is four raw address bytes, read as an IPv4 address.
                    byte[] ip = new byte[4];
                    Array.Copy(buf, 8, ip, 0, 4);
                    airPlaySourceIP = new IPAddress(ip);
                    break;

                case (Int32)AirScreenGlobalParameters.PacketType.ASPT_TLV_HEADER_JPEG_IMAGE:
                    TLVActionDecodeJpegFrame(buf, length);
                    break;

                case (Int32)AirScreenGlobalParameters.PacketType.ASPT_TLV_HEADER_H264_VIDEO:
                    TLVActionDecodeH264Frame(buf, length, VideoFrame.FrameType.Windows);
                    break;

                case (Int32)AirScreenGlobalParameters.PacketType.ASPT_TLV_HEADER_MP3_AUDIO:
                    TLVActionDecodeMP3Frame(buf, length);
                    break;

                case (Int32)AirScreenGlobalParameters.PacketType.ASPT_TLV_HEADER_H264_VIDEO_ANDROID:
                    // A set isPrinted means the timer has just logged, so the counters restart
                    // from this frame; the 16 header bytes (type, length, width and height) are
                    // not counted.
                    if (isPrinted)
                    {
                        isPrinted = false;
                        frameByteCount = length - 16;
                        frameCount = 1;
                    }
                    else
                    {
                        frameByteCount += (length - 16);
                        frameCount += 1;
                    }

                    TLVActionDecodeH264Frame(buf, length, VideoFrame.FrameType.Android);
                    break;

                // These packet types are accepted and consumed without any action.
                case (Int32)AirScreenGlobalParameters.PacketType.ASPT_TLV_REQUEST_JPEG_IMAGE:
                    break;

                case (Int32)AirScreenGlobalParameters.PacketType.ASPT_TLV_REQUEST_GENERATE_STATIC_IMAGE:
                    break;

                case (Int32)AirScreenGlobalParameters.PacketType.ASPT_TLV_SEND_AIR_PLAY_CONTROL_EVENT:
                    break;

                case (Int32)AirScreenGlobalParameters.PacketType.ASPT_TLV_CLIENT_CURSOR_POINT:
                    break;

                case (Int32)AirScreenGlobalParameters.PacketType.ASPT_TLV_GENERATE_CURSOR:
                    TLVActionGenerateCursor(buf, length);
                    break;

                case (Int32)AirScreenGlobalParameters.PacketType.ASPT_TLV_REQUEST_THUMBNAIL:
                    TLVActionRequestThumbnail();
                    break;

                case (Int32)AirScreenGlobalParameters.PacketType.ASPT_TLV_REQUEST_FULLSCREEN:
                    TLVActionRequestFullScreen();
                    break;

                case (Int32)AirScreenGlobalParameters.PacketType.ASPT_TLV_SET_CLIENT_NAME:
                    TLVActionSetClientName(buf, length);
                    break;
                case (Int32)AirScreenGlobalParameters.PacketType.ASPT_PTV_SEND_FILE:
                    TLVActionFileInfo(buf);
                    break;
                case (Int32)AirScreenGlobalParameters.PacketType.ASPT_PTV_SEND_FILE_DATA:
                    TLVActionFileData(buf);
                    break;
                default:
                    Console.WriteLine("Unknown Frame Header: 0x{0:x8}", type);
                    break;
                }

                // Shifts the unread bytes to the start so the next packet always begins at offset
                // 0.
                Array.Copy(buf, length, buf, 0, size - length);

                return size - length;
            }

            return size;
        }

        /// <summary>
        /// Reads the TCP stream until disconnect, error or isAlive being cleared. Each Receive
        /// takes up to 1 MB, which is appended to a 10 MB assembly buffer and parsed until only an
        /// incomplete packet is left.
        /// </summary>
        private void SocketReceiveThreadProc()
        {
            const int MaxReceiveBufferSize = 1024 * 1024;
            const int MaxPacketSize = 10 * 1024 * 1024;
            byte[] receiveBuffer = new byte[MaxReceiveBufferSize];

            byte[] buffer = new byte[MaxPacketSize];
            int ofs = 0;

            // This timeout holds only until a client-type packet sets it to 0; a timed-out receive
            // throws and ends the loop.
            socket.ReceiveTimeout = 8000;

            while (isAlive)
            {
                try
                {
                    if (!socket.Connected)
                    {
                        Console.WriteLine("Client Disconnected!");
                        break;
                    }
                    int rv = socket.Receive(receiveBuffer);
                    if (rv <= 0)
                    {
                        Console.WriteLine("Client Disconnected, due to ofs < = 0");
                        break;
                    }
                    // A socket that polls readable with no bytes available has been closed by the
                    // peer, so the connection is ended.
                    if (socket.Poll(100, SelectMode.SelectRead) && (socket.Available == 0))
                    {
                        socket.Close();
                        break;
                    }

                    Array.Copy(receiveBuffer, 0, buffer, ofs, rv);
                    ofs += rv;
                    // Keeps parsing while ParseTlv consumes bytes, because one Receive can hold
                    // several whole packets.
                    while (true)
                    {
                        int newofs = ParseTlv(buffer, ofs);
                        if (newofs == ofs)
                        {
                            break;
                        }
                        else
                        {
                            ofs = newofs;
                        }
                    }
                }
                catch (Exception e)
                {
                    // Only a connection reset closes the socket here; every exception ends the
                    // loop.
                    if (e is SocketException)
                    {
                        SocketException se = e as SocketException;

                        if (se.SocketErrorCode == SocketError.ConnectionReset)
                        {
                            socket.Close();
                        }
                    }
                    Console.WriteLine(e.ToString());
                    break;
                }
            }

            // Clearing the flag stops the UDP, file and Mac sender loops once they next check it,
            // and the host is told on the UI thread to remove this client.
            isAlive = false;

            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (DeleteClientHandler != null)
                {
                    DeleteClientHandler(this, null);
                }
            }));
        }

        /// <summary>
        /// Receives cursor-position datagrams; a datagram is used only if its header length equals
        /// the bytes received, and all other types are dropped.
        /// </summary>
        private void UdpReceiveThreadProc()
        {
            const int MaxPacketSize = 64 * 1024;
            byte[] buffer = new byte[MaxPacketSize];

            EndPoint remoteEp = new IPEndPoint(IPAddress.Any, 0);
            try
            {
                while (isAlive)
                {
                    int length = udpSocket.ReceiveFrom(buffer, ref remoteEp);
                    if (length >= 8) 
                    {
                        int type = BitConverter.ToInt32(buffer, 0);
                        int size = BitConverter.ToInt32(buffer, 4);
                        if (length == size)
                        {
                            switch (type)
                            {
                                case (Int32)AirScreenGlobalParameters.PacketType.ASPT_TLV_CLIENT_CURSOR_POINT:
                                    TheViewer.ClientUdpCursorPosition(buffer);
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Disposing udpSocket in Dispose makes the blocked ReceiveFrom throw, and this
                // return ends the thread.
                return;
            }
        }

        /// <summary>
        /// Set by the host; it gates MP3 playback, the timer's HD choice, the key hook and both
        /// full-screen transitions.
        /// </summary>
        public bool IsFullScreen
        {
            get { return isFullScreen; }
            set 
            { 
                isFullScreen = value;
            }
        }

        public bool AllowRemoteFullScreen
        {
            get { return allowRemoteFullScreen; }
            set
            {
                allowRemoteFullScreen = value;
            }
        }

        public bool AlwaysHdVideo
        {
            get { return alwaysHdVideo; }
            set
            {
                alwaysHdVideo = value;
            }
        }

        /// <summary>
        /// A null Background is not hit-testable in WPF, so clicks pass through TheTop to the
        /// content below; Transparent makes TheTop capture them.
        /// </summary>
        public bool AllowLocalOperationInThumbnail
        {
            get { return allowLocalOperationInThumbnail; }
            set
            {
                allowLocalOperationInThumbnail = value;
                if (allowLocalOperationInThumbnail)
                {
                    TheTop.SetBackground(null);
                }
                else
                {
                    TheTop.SetBackground(Brushes.Transparent);
                }
            }
        }

        /// <summary>
        /// Returns to thumbnail presentation: it clears annotations, hides the native cursor and
        /// shows the top layer.
        /// </summary>
        private void Reset()
        {
            TheAnnotator.Reset();
            TheViewer.ShowNativeCursor(false);
            ShowTopLayer();
        }

        /// <summary>
        /// TheAnnotator and TheTop are shown one at a time: full-screen view shows the annotator,
        /// and thumbnail view shows the top bar.
        /// </summary>
        public void HideTopLayer()
        {
            TheAnnotator.Visibility = Visibility.Visible;
            TheTop.Visibility = Visibility.Collapsed;
        }

        private void ShowTopLayer()
        {
            TheAnnotator.Visibility = Visibility.Collapsed;
            TheTop.Visibility = Visibility.Visible;
        }

        private void Close()
        {
            socket.Close();
        }

        /// <summary>
        /// Asks the client for a video format with a 12-byte packet whose payload is the width 1920
        /// for HD or 0 for JPEG; other modes send nothing.
        /// </summary>
        public void ChangeVideoMode(VideoMode mode)
        {
            byte[] buffer = new byte[12];
            if (mode == VideoMode.Hd)
            {
                Array.Copy(BitConverter.GetBytes((Int32)AirScreenGlobalParameters.PacketType.ASPT_TLV_SET_VIDEO_MODE), 0, buffer, 0, 4);
                Array.Copy(BitConverter.GetBytes(12), 0, buffer, 4, 4);
                Array.Copy(BitConverter.GetBytes(BitmapWidth), 0, buffer, 8, 4);
                SendTLV(buffer, 12);
            }
            else if (mode == VideoMode.Jpeg)
            {
                Array.Copy(BitConverter.GetBytes((Int32)AirScreenGlobalParameters.PacketType.ASPT_TLV_SET_VIDEO_MODE), 0, buffer, 0, 4);
                Array.Copy(BitConverter.GetBytes(12), 0, buffer, 4, 4);
                Array.Copy(BitConverter.GetBytes(0), 0, buffer, 8, 4);
                SendTLV(buffer, 12);
            }
        }

        public void ActiveKeyHook()
        {
            if (isFullScreen == true)
            {
                TheViewer.ActiveKeyTouchHook();
            }
        }

        public void DeactiveKeyHook()
        {
            TheViewer.DeactiveKeyTouchHook();
        }

        /// <summary>
        /// Shared by every thread that writes to the client; a null or disconnected socket skips
        /// the send, and socket or IO errors are only logged, so callers never see a failure.
        /// </summary>
        private void SendTLV(byte[] buffer, int len)
        {
            try
            {
                if (socket != null && socket.Connected)
                {
                    socket.Send(buffer, len, SocketFlags.None);
                }
            }
            catch (SocketException e)
            {
                Console.WriteLine(e.Message);
            }
			catch (IOException e)
            {
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Rewires the viewer's and annotator's outbound delegates on the UI thread: Windows goes
        /// to the TCP socket, Mac to the queued sender, and any other type to null, which leaves
        /// them nothing to send with.
        /// </summary>
        private void ChangeViewerAnnotatorType(ClientType type)
        {
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (type == ClientType.Windows)
                {
                    TheViewer.SendTLV = new ClientViewer.SendTLVDelegate(SendTLV);
                    TheAnnotator.SendTLV = new ClientAnnotator.SendTLVDelegate(SendTLV);
                }
                else if (type == ClientType.AppleMac)
                {
                    TheViewer.SendTLV = new ClientViewer.SendTLVDelegate(SendMacTLV);
                    TheAnnotator.SendTLV = new ClientAnnotator.SendTLVDelegate(SendMacTLV);
                }
                else
                {
                    TheViewer.SendTLV = null;
                    TheAnnotator.SendTLV = null;
                }
            }));
        }

        /// <summary>
        /// Holds a private copy of a packet's first size bytes, so the caller may reuse its buffer
        /// after queuing.
        /// </summary>
        internal class TlvWrapper
        {
            public int size;
            public byte[] buf;
            public TlvWrapper(byte[] buf, int size)
            {
                this.buf = new byte[size];
                this.size = size;
                Array.Copy(buf, 0, this.buf, 0, size);
            }
        }

        /// <summary>
        /// Queues a packet for SendTLVToMacProc and wakes it if it is waiting.
        /// </summary>
        private void SendMacTLV(byte[] buffer, int len)
        {
            TlvWrapper tlv = new TlvWrapper(buffer, len);
            lock (tlvList)
            {
                tlvList.Add(tlv);
                Monitor.Pulse(tlvList);
            }
        }

        /// <summary>
        /// Pending Mac packets, guarded by locking the list; both this list and the queue monitor
        /// wake the sender.
        /// </summary>
        List<TlvWrapper> tlvList = new List<TlvWrapper>();
        /// <summary>
        /// Keeps a TCP connection to the AirPlay source address on a fixed port and, on each
        /// wake-up, sends every queued packet in one write. With no packets queued it waits, so a
        /// failed connection is retried only when new packets arrive or Dispose pulses.
        /// </summary>
        private void SendTLVToMacProc()
        {
            Socket dataSocket = null;
            List<TlvWrapper> tlvListCopy = null;

            while (isAlive)
            {
                if (dataSocket == null || !dataSocket.Connected)
                {
                    try
                    {
                        dataSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                        // This fails while airPlaySourceIP is still null or the peer is
                        // unreachable; the socket is then closed and a new one is made on the next
                        // pass.
                        dataSocket.Connect(airPlaySourceIP, 17074);
                        dataSocket.NoDelay = true;
                    }
                    catch (Exception) 
                    {
                        dataSocket.Close();
                    }
                }

                lock (tlvList)
                {
                    if (tlvList.Count > 0)
                    {
                        // The whole list is taken at once and cleared, so sending happens outside
                        // the lock and SendMacTLV is not blocked.
                        tlvListCopy = new List<TlvWrapper>(tlvList);
                        tlvList.Clear();
                    }
                    else if (isAlive)
                    {
                        // Dispose pulses the list, so the thread also wakes to end.
                        Monitor.Wait(tlvList);
                    }
                }

                if (dataSocket != null && dataSocket.Connected && tlvListCopy != null && tlvListCopy.Count > 0)
                {
                    // Concatenation: packets of 12 and 20 bytes become one 32-byte buffer, the
                    // second starting at offset 12.
                    int totalSize = 0;
                    foreach (TlvWrapper tlv in tlvListCopy)
                    {
                        totalSize += tlv.size;
                    }

                    byte[] totalBuf = new byte[totalSize];
                    int ofs = 0;
                    for (int i = 0; i < tlvListCopy.Count; ++i)
                    {
                        Array.Copy(tlvListCopy[i].buf, 0, totalBuf, ofs, tlvListCopy[i].size);
                        ofs += tlvListCopy[i].size;
                    }
                    try
                    {
                        dataSocket.Send(totalBuf);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                        // check if need to reset the socket
                        if (!NativeHelper.SocketConnected(dataSocket))
                        {
                            dataSocket.Close();
                            dataSocket.Dispose();
                            dataSocket = null;
                        }
                    }
                    tlvListCopy.Clear();
                    tlvListCopy = null;
                }
            }

            if (dataSocket != null)
            {
                dataSocket.Close();
            }
        }

        /// <summary>
        /// Stops this client. Clearing isAlive comes first so that every thread woken or unblocked
        /// below sees it and exits.
        /// </summary>
        public void Dispose()
        {
            isAlive = false;
            timer.Stop();

            TheViewer.Close();
            UnityShareWrapper.RemoveClient(shareId);

            // Closing the TCP socket unblocks the receive thread, which then raises
            // DeleteClientHandler through the dispatcher.
            if (socket != null)
            {
                socket.Close();
                socket = null;
            }

            // A pulse wakes SendingFile and the Mac sender from Monitor.Wait; their wait is
            // skipped once isAlive is false, so they leave their loops.
            lock (fileQueue)
            {
                Monitor.Pulse(fileQueue);
            }

            lock (tlvList)
            {
                Monitor.Pulse(tlvList);
            }

            // files still being received stay as far as they got
            foreach (FileWrapper fw in fileDict.Values)
            {
                fw.Close();
            }

            // Disposing the UDP socket is what ends UdpReceiveThreadProc, which otherwise stays
            // blocked in ReceiveFrom.
            if (udpSocket != null)
            {
                udpSocket.Dispose();
                udpSocket = null;
            }

            GC.SuppressFinalize(this);
        }
    }
}
