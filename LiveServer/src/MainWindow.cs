/*
 * Runs a desktop server that captures the screen, encodes it as H.264 and streams it to TCP
 * clients. InitializeServer picks a capture backend and an encoding mode, then starts four endless
 * threads: one captures, encodes and pushes frames, one accepts viewers on port 17072, one accepts
 * file transfers on port 17073, and one broadcasts a UDP announcement each second. The
 * actionStatus flag gates capture, accepting and broadcasting, and it is written on the UI thread.
 * clientList is the lock that guards client state shared by the sender thread, the accept thread,
 * the stop button and the one-second refresh timer. When Window_Loaded runs, it calls
 * Button_MouseUp, which turns streaming on; closing the window kills the process.
 */
using System;
using System.IO;
using System.Text;
using System.Timers;
using System.Threading;
using System.Net;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Net.Sockets;
using Microsoft.Win32;
using System.Windows.Media.Effects;
using System.Reflection;


namespace LiveServer
{
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Numbered tab identifiers, from 0 for Status to 3 for About; the tab handlers below match
        /// the clicked element itself, not these values.
        /// </summary>
        enum ControlTab
        {
            Status = 0,
            Settings = 1,
            QrCode = 2,
            About = 3,
        };

        /// <summary>
        /// Stays null until StartCaptureScreenInstance runs and is reset to null by
        /// StopCaptureScreenInstance, so the null checks in both make repeated calls harmless.
        /// </summary>
        private CaptureScreen captureScreen = null;
        private H264Encoder h264Encoder = null;

        /// <summary>
        /// Client count, written under the clientList lock by the sender and accept threads; the
        /// accept loop compares it with Globals.maxConnections to decide whether to accept another
        /// client.
        /// </summary>
        int currentConnections = 0;
        Boolean actionStatus = false;
        /// <summary>
        /// The sender thread adds to these once per encoded frame, and RefreshTicker shows and
        /// zeroes them every second, so they hold per-second totals.
        /// </summary>
        int frameRate = 0;
        String encodingMode = "";
        /// <summary>
        /// The accept thread sets this when a client joins, so the next encode asks the encoder for
        /// a new I-frame; the sender clears it after a single use.
        /// </summary>
        public bool forceNewIFrame = false;
        private int frameSize = 0;


        Random random = new Random();
        System.Windows.Threading.DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer();
        /// <summary>
        /// Shared capture buffer sized for 2560 x 1600 pixels at 3 bytes each (12,288,000 bytes);
        /// GetOneFrame fills it and the encoder reads it.
        /// </summary>
        byte[] imageData = new byte[2560 * 1600 * 3];


        SolidColorBrush defaultBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0xFF, 0xF4, 0xF4, 0xF4));
        SolidColorBrush hoverBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0xFF, 0xB0, 0xB0, 0xB0));


        /// <summary>
        /// Also serves as the lock object for every change to client state and to the frame
        /// counters.
        /// </summary>
        List<ClientNet> clientList = new List<ClientNet>();

        /// <summary>
        /// The text boxes are filled from the starting state; actionStatus is still false here, so
        /// the action button reads "Start".
        /// </summary>
        public MainWindow()
        {
            this.InitializeComponent();

            MaxConnectionsBox.Text = String.Format("{0}", Globals.maxConnections);
            CurrentConnectionsBlock.Text = String.Format("{0}", currentConnections);
            ActionStatusBlock.Text = (actionStatus == false) ? "Start" : "Stop";


            AboutBox.Text = "AirScreen Live Server\nPQ Labs, Inc.";
            TitleBarBlock.Text = "RALNOLIO AirScreen Live Server Version " + Assembly.GetExecutingAssembly().GetName().Version.ToString();

            InitializeServer();

        }


        /// <summary>
        /// The encoder and the capture instance must exist before the sending thread starts,
        /// because that thread dereferences both once streaming is on. When the native init call
        /// returns nonzero, a message box is shown but startup continues.
        /// </summary>
        private void InitializeServer()
        {
            int ret = Globals.fnInitPQVirutalDigitizerDll();
            if (ret != 0)
            {
                MessageBox.Show("fnInitPQVirutalDigitizerDll failed");
            }




            currentConnections = 0;
            actionStatus = false;

            CheckRecordDirectory();
            // Has to finish before the sender thread starts, because that thread reads
            // encodingMode on every frame.
            ChooseEncodingMode();

            h264Encoder = new H264Encoder();
            StartCaptureScreenInstance();

            (new Thread(SendScreenImageProc) { Name = "Broadcasting Screen Image" }).Start();
            (new Thread(ListenThreadProc) { Name = "Listening Connection Request Thread" }).Start();
            (new Thread(BroadcastThreadProc) { Name = "Broadcast API Version Thread" }).Start();
            (new Thread(ListenFileThreadProc) { Name = "Listening File Request Thread" }).Start();




            // The DispatcherTimer ticks on the UI thread every second, and this one-second
            // interval is what makes the displayed counters per-second rates.
            timer.Interval = new TimeSpan(0, 0, 1);
            timer.Tick += new EventHandler(RefreshTicker);
            timer.Start();
        }

        /// <summary>
        /// Creates the record directory if it is missing; a failure to create it is swallowed, and
        /// ShowLocalRecordDirectoryFile checks again that the directory exists before listing it.
        /// </summary>
        private void CheckRecordDirectory()
        {
            if (!Directory.Exists(Globals.localRecordDirectory))
            {
                try
                {
                    Directory.CreateDirectory(Globals.localRecordDirectory);
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Each Show method paints the chosen tab white, paints the other two tabs with
        /// defaultBrush, and leaves only the matching panel visible.
        /// </summary>
        private void ShowStatusPanel()
        {
            StatusTab.Background = Brushes.White;
            SettingsTab.Background = defaultBrush;
            AboutTab.Background = defaultBrush;


            StatusPanel.Visibility = Visibility.Visible;
            SettingsPanel.Visibility = Visibility.Hidden;
            AboutPanel.Visibility = Visibility.Hidden;
        }

        private void ShowSettingsPanel()
        {
            StatusTab.Background = defaultBrush;
            SettingsTab.Background = Brushes.White;
            AboutTab.Background = defaultBrush;

            StatusPanel.Visibility = Visibility.Hidden;
            SettingsPanel.Visibility = Visibility.Visible;
            AboutPanel.Visibility = Visibility.Hidden;
        }

        private void ShowAboutPanel()
        {
            StatusTab.Background = defaultBrush;
            SettingsTab.Background = defaultBrush;
            AboutTab.Background = Brushes.White;

            StatusPanel.Visibility = Visibility.Hidden;
            SettingsPanel.Visibility = Visibility.Hidden;
            AboutPanel.Visibility = Visibility.Visible;
        }

        private void StartCaptureScreenInstance()
        {
            if (this.captureScreen != null)
            {
                return;
            }

            var osVersion = Environment.OSVersion.Version.ToString();
            // Matches a substring of the full version string, so for example "6.3.9600.0" takes
            // the DXGI path at 30 fps and "6.1.7601.65536" falls through to GDI.
            if (osVersion.Contains("6.3") || osVersion.Contains("6.2"))
            {
                captureScreen = new DXGICaptureScreen();
                captureScreen.frameRate = 30;
                captureScreen.Start();
            }
            else
            {
                // 6.1 and every other version capture through GDI.
                captureScreen = new GDICaptureScreen();
                captureScreen.Start();
            }

           
        }

        /// <summary>
        /// Exceptions from Stop are only logged, and the field is cleared in every case so a later
        /// StartCaptureScreenInstance builds a new instance.
        /// </summary>
        private void StopCaptureScreenInstance()
        {
            if (this.captureScreen == null)
            {
                return;
            }

            try
            {
                this.captureScreen.Stop();

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            this.captureScreen = null;
        }

        /// <summary>
        /// Probes hardware encoding by initializing the encoder at 1920x1080 and then releasing it
        /// at once. A return of 0 selects "HW"; a nonzero return or an exception selects "SW". The
        /// result is shown in encodingModeTextBox.
        /// </summary>
        private void ChooseEncodingMode()
        {
            try
            {
                int ret = H264Encoder.InitQuickSync(1920, 1080, 10, true, 300);
                H264Encoder.DeinitQuickSync();
                if (ret == 0)
                {
                    encodingMode = "HW";

                }
                else
                {
                    encodingMode = "SW";
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                encodingMode = "SW";
            }

            encodingModeTextBox.Text = encodingMode;
        }

        /// <summary>
        /// Works only while streaming is on and at least one client exists. Under the lock it grabs
        /// a frame, encodes it and pushes it to every live client. When GetOneFrame fails, the loop
        /// goes straight back to the top with no pause.
        /// </summary>
        void SendScreenImageProc()
        {
            {
                while (true)
                {
                    if (actionStatus == true && Globals.hasClients == true)
                    {
                        lock (clientList)
                        {
                            int width, height, stride;
                            int frameTag, frameExtra;

                            var ret = captureScreen.GetOneFrame(out width, out height, imageData, out stride, out frameTag, out frameExtra);
                            if (ret == false)
                            {
                                continue;
                            }
                            // The hardware flag comes from the mode chosen at startup. The set in
                            // ListenThreadProc and the clear just below both happen under the
                            // clientList lock, so a join cannot be lost between them.
                            h264Encoder.GetOneH264Frame(width, height, imageData, stride, frameTag, (encodingMode == "HW"), forceNewIFrame);
                            forceNewIFrame = false;
                            // Frames are pushed only when the encoder produced bytes. Dead clients
                            // are pruned first, and hasClients is recomputed so that once the last
                            // client leaves, the loop switches to the idle branch.
                            if (h264Encoder.h264DataSize > 0)
                            {
                                clientList.RemoveAll((ClientNet item) => { return !item.Alive; });
                                Globals.hasClients = clientList.Count != 0;
                                currentConnections = clientList.Count;

                                foreach (ClientNet c in clientList)
                                {
                                    c.PushFrameData(h264Encoder.rawH264Buffer, h264Encoder.h264DataSize, width, height);
                                }
                                frameRate++;
                                frameSize += h264Encoder.h264DataSize;
                            }
                        }
                    }
                    else
                    {
                        // While idle, the list is emptied every second without calling Stop on its
                        // entries.
                        lock (clientList)
                        {
                            this.clientList.Clear();
                        }

                        Thread.Sleep(1000);

                    }

                }
            }

        }


        void ListenThreadProc()
        {
            // Address 0 binds every IPv4 interface; the backlog holds up to 100 pending
            // connections.
            IPEndPoint localIP = new IPEndPoint(0, 17072);
            Socket listenSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            listenSocket.Bind(localIP);
            listenSocket.Listen(100);

            while (true)
            {
                if (this.actionStatus == true)
                {
                    if (this.currentConnections < Globals.maxConnections)
                    {
                        // Accept blocks, so once this thread is waiting here it stays until a
                        // client connects, even if streaming is turned off in the meantime.
                        Socket newConnectionSocket = listenSocket.Accept();
                        if (newConnectionSocket == null)
                        {
                            continue;
                        }
                        if (newConnectionSocket.Connected == false)
                        {
                            continue;
                        }

                        //add new connection to connectionList
                        ClientNet client = new ClientNet(newConnectionSocket);
                        // Debug text from the client is routed through PrintDebugInfo, which
                        // marshals it onto the UI thread.
                        client.PrintDebugInfo = new ClientNet.PrintDebugInfoDelegate(PrintDebugInfo);

                        lock (clientList)
                        {
                            this.clientList.Add(client);
                            this.currentConnections = clientList.Count;
                            Globals.hasClients = true;
                            forceNewIFrame = true;
                        }
                    }
                    else
                    {
                        Thread.Sleep(1000);
                    }
                }
                else
                {
                    Thread.Sleep(1000);
                }
            }
        }


        void ListenFileThreadProc()
        {
            Socket listenSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            listenSocket.Bind(new IPEndPoint(0, 17073));
            listenSocket.Listen(100);

            while (true)
            {
                // Each accepted socket goes to a new ReceiveFileHelper, whose PlayingFile event
                // opens a player. This loop does not check actionStatus.
                ReceiveFileHelper helper = new ReceiveFileHelper(listenSocket.Accept());
                helper.PlayingFile += PlayingFile;
            }
        }


        /// <summary>
        /// Binds UDP port 17071 with ReuseAddress and reads datagrams into a 64-byte buffer.
        /// Packets shorter than the 8-byte header are skipped. The header and length fields are
        /// read as Int32 in machine byte order.
        /// </summary>
        void UdpListenProc()
        {
            //listen socket
            var localEP = new IPEndPoint(IPAddress.Any, 17071);
            Socket udpSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            udpSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udpSocket.Bind(localEP);

            byte[] buf = new byte[64];
            EndPoint anyEP = new IPEndPoint(IPAddress.Any, 0);

            while (true)
            {
                var s = udpSocket.ReceiveFrom(buf, ref anyEP);
                if (s < 8)
                {
                    continue;
                }

                int header = System.BitConverter.ToInt32(buf, 0);
                int length = System.BitConverter.ToInt32(buf, 4);
                var remote_ip = ((IPEndPoint)anyEP).Address.ToString();
                if (header == 1347485710)   //request
                {
                    int toc = BitConverter.ToInt32(buf, 8);
                    // The command text runs from offset 12 up to the declared length; for example,
                    // a length of 20 yields 8 bytes of UTF-8.
                    String cmd = Encoding.UTF8.GetString(buf, 12, length - 12);

                    this.Dispatcher.Invoke(new Action(() => { }));

                }

            }
        }

        void BroadcastThreadProc()
        {
            UdpClient client = new UdpClient();
            client.Connect(IPAddress.Broadcast, 17072);

            string[] nums = Globals.liveServerVersion.Split(new char[] { '.' });
            byte[] localName = Encoding.UTF8.GetBytes(Dns.GetHostName());
            byte[] buf = new byte[12 + localName.Length];
            System.Array.Copy(BitConverter.GetBytes(0x06432101), 0, buf, 0, 4);
            System.Array.Copy(BitConverter.GetBytes(buf.Length), 0, buf, 4, 4);
            buf[8] = Convert.ToByte(Convert.ToInt32(nums[0]));
            buf[9] = Convert.ToByte(Convert.ToInt32(nums[1]));
            buf[10] = Convert.ToByte(Convert.ToInt32(nums[2]));
            buf[11] = Convert.ToByte(Convert.ToInt32(nums[3]));
            System.Array.Copy(localName, 0, buf, 12, localName.Length);

            while (true)
            {
                // Broadcasts only while streaming, with a pause of about one second between sends.
                if (this.actionStatus == true)
                {
                    try
                    {
                        client.Send(buf, buf.Length);

                    }
                    catch (System.Exception ex)
                    {
                        Console.WriteLine(ex.ToString());
                    }
                }
                Thread.Sleep(1000);
            }
        }


        /// <summary>
        /// Runs on the UI thread and holds the lock so the sender cannot add to the counters
        /// between display and reset. KBytes uses integer division, so 5000 bytes shows as 4.
        /// </summary>
        private void RefreshTicker(object sender, System.EventArgs e)
        {
            lock (clientList)
            {
                CurrentConnectionsBlock.Text = String.Format("{0}", this.clientList.Count);
                FrameRateBlock.Text = String.Format("{0}fps {1}KBytes/s", frameRate, frameSize / 1024);
                frameRate = 0;
                frameSize = 0;
            }

        }

        /// <summary>
        /// Fills 27 bands of 40 rows by 1920 pixels, which is 1080 rows (6,220,800 bytes of
        /// imageData), with one random RGB colour per band; Next(0, 255) gives values from 0 to
        /// 254.
        /// </summary>
        void GenerateImageData()
        {
            for (int j = 0; j < 27; j++)
            {
                byte t1 = (byte)random.Next(0, 255);
                byte t2 = (byte)random.Next(0, 255);
                byte t3 = (byte)random.Next(0, 255);

                for (int i = 0; i < 1920; i++)
                {
                    for (int k = 0; k < 40; k++)
                    {
                        imageData[(j * 40 + k) * 1920 * 3 + i * 3] = t1;
                        imageData[(j * 40 + k) * 1920 * 3 + i * 3 + 1] = t2;
                        imageData[(j * 40 + k) * 1920 * 3 + i * 3 + 2] = t3;
                    }
                }
            }
        }

        BitmapSource WrapperImageData(int width, int height, int stride, byte[] data)
        {
            // Stride is the number of bytes per row; for unpadded 1920-pixel RGB24 rows it is
            // 5760.
            return BitmapSource.Create(width, height, 96.0, 96.0, PixelFormats.Rgb24, null, data, stride);
        }


        /// <summary>
        /// Matches the clicked element by reference to choose which panel to show.
        /// </summary>
        private void Tab_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (sender.Equals(StatusTab))
            {
                ShowStatusPanel();
            }
            else if (sender.Equals(SettingsTab))
            {
                ShowSettingsPanel();
            }
            else if (sender.Equals(AboutTab))
            {
                ShowAboutPanel();
            }
        }

        private void Tab_MouseEnter(object sender, MouseEventArgs e)
        {

        }

        private void Tab_MouseLeave(object sender, MouseEventArgs e)
        {

        }


        private void Title_MouseDown(object sender, MouseButtonEventArgs e)
        {

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // Lets the user drag the window by its title area while the left button is held.
                this.DragMove();
            }

        }

        private void Title_MouseUp(object sender, MouseButtonEventArgs e)
        {

        }


        /// <summary>
        /// Updates the limit only on a parseable integer, so empty or non-numeric text keeps the
        /// previous value; a value of 0 or less makes the accept loop stop taking new clients.
        /// </summary>
        private void MaxConnectionsBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (MaxConnectionsBox.Text != "")
            {
                int value;
                if (int.TryParse(MaxConnectionsBox.Text, out value))
                {
                    Globals.maxConnections = value;
                }
            }
        }

        /// <summary>
        /// Sets only the flag, without the title, button or visibility changes that Button_MouseUp
        /// makes.
        /// </summary>
        public void StartAction()
        {
            actionStatus = true;
        }

        /// <summary>
        /// The action button toggles streaming. Stopping calls Stop on each client, then removes
        /// only those that report not Alive, and hides the minimize button while showing close.
        /// Starting does the reverse and reveals ShowButton. ShowButton turns streaming on, pauses
        /// the UI thread for 100 ms, then broadcasts an empty message on port 17072.
        /// </summary>
        private void Button_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (sender.Equals(ActionButton))
            {
                if (actionStatus)
                {
                    //stop
                    ActionStatusBlock.Text = "Start";
                    TitleGrid.Background = Brushes.Black;
                    actionStatus = false;
                    TitleMinimize.Visibility = Visibility.Hidden;
                    TitleClose.Visibility = Visibility.Visible;
                    lock (clientList)
                    {
                        foreach (ClientNet client in this.clientList)
                        {
                            client.Stop();
                        }

                        //remove clients
                        clientList.RemoveAll((ClientNet item) => { return !item.Alive; });
                    }

                    ShowButton.Visibility = Visibility.Hidden;

                }
                else
                {
                    ActionStatusBlock.Text = "Stop";
                    TitleGrid.Background = Brushes.ForestGreen;
                    TitleMinimize.Visibility = Visibility.Visible;
                    TitleClose.Visibility = Visibility.Hidden;
                    actionStatus = true;

                    ShowButton.Visibility = Visibility.Visible;
                }
            }
            else if (sender.Equals(ShowButton))
            {
                ActionStatusBlock.Text = "Stop";
                TitleBarBlock.Text = Globals.title + ", Running";
                actionStatus = true;

                Thread.Sleep(100);

                UdpSendShowMessage(17072, 0x45673211, "");

            }

        }

        /// <summary>
        /// Hover shading for the two buttons, undone by Button_MouseLeave.
        /// </summary>
        private void Button_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender.Equals(ActionButton))
            {
                ActionButton.Background = hoverBrush;
            }
            else if (sender.Equals(ShowButton))
            {
                ShowButton.Background = hoverBrush;
            }

        }

        private void Button_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender.Equals(ActionButton))
            {
                ActionButton.Background = defaultBrush;
            }
            else if (sender.Equals(ShowButton))
            {
                ShowButton.Background = defaultBrush;
            }

        }


        /// <summary>
        /// The threads started in InitializeServer are foreground threads that loop forever, so the
        /// process is killed to end them after capture is stopped.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            StopCaptureScreenInstance();

            System.Diagnostics.Process.GetCurrentProcess().Kill();
        }


        /// <summary>
        /// Walks the record directory and, for each file with the ".264" extension, reads its name
        /// and size.
        /// </summary>
        void ShowLocalRecordDirectoryFile()
        {
            if (!Directory.Exists(Globals.localRecordDirectory))
            {
                return;
            }

            string[] files = Directory.GetFiles(Globals.localRecordDirectory);

            foreach (string filePath in files)
            {
                if (Path.GetExtension(filePath) == ".264")
                {
                    FileInfo fileInfo = new FileInfo(filePath);
                    String name = Path.GetFileName(fileInfo.FullName);
                    long size = fileInfo.Length;
                }


            }

        }

        /// <summary>
        /// Builds a packet of header, total length and UTF-8 message; an empty message gives an
        /// 8-byte packet with length 8. Connect on UDP sends nothing but fixes the local endpoint,
        /// and the send is skipped when that endpoint is 127.0.0.1. Errors are logged, and the
        /// client is closed in all cases.
        /// </summary>
        void UdpSendShowMessage(int port, int header, string msg)
        {
            byte[] msgBytes = Encoding.UTF8.GetBytes(msg);
            byte[] buf = new byte[8 + msgBytes.Length];
            System.Array.Copy(System.BitConverter.GetBytes(header), 0, buf, 0, 4);
            System.Array.Copy(System.BitConverter.GetBytes(buf.Length), 0, buf, 4, 4);
            System.Array.Copy(msgBytes, 0, buf, 8, msgBytes.Length);

            UdpClient client = new UdpClient();
            client.Connect(IPAddress.Broadcast, port);
			try
			{
			    var sendEP = client.Client.LocalEndPoint as IPEndPoint;
			    if (sendEP.Address.ToString() != "127.0.0.1")
			    {
			        client.Send(buf, buf.Length);
			    }
			}
			catch (System.Exception ex) {
				System.Console.WriteLine(ex.Message);
			}
			client.Close();

        }


        private void Item_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {

            // Assumes the sender is a Grid whose children at index 1 and 3 are TextBlocks holding
            // the name and the source kind.
            String name = ((((sender as Grid).Children[1]) as TextBlock).Text);
            String device = ((((sender as Grid).Children[3]) as TextBlock).Text);




            // A "Network" item sends its name to UDP port 17071; a "Local" item opens a player on
            // this machine.
            if (device == "Network")
            {
                UdpSendShowMessage(17071, 0x5051001D, name);

            }
            else if (device == "Local")
            {
                new H264Player(name);
            }
        }



        /// <summary>
        /// Called from ReceiveFileHelper off the UI thread; Invoke creates the player on the UI
        /// thread and blocks the caller until that is done.
        /// </summary>
        public void PlayingFile(string name)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                new H264Player(name);
            }));

        }

        private void PrintDebugInfo(String info)
        {
            // Invoke is synchronous, so the client's thread waits until the text has been set.
            this.Dispatcher.Invoke(new Action(() => { DebugInfo.Text = info; }));
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ShowStatusPanel();
            // Button_MouseUp does not read its event args, so passing null works; since
            // actionStatus starts false, this call turns streaming on.
            Button_MouseUp(ActionButton, null);


        }

        private void TitleButton_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Marks the press as handled so it does not bubble up to the handlers of containing
            // elements.
            e.Handled = true;
        }

        private void TitleButton_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (sender.Equals(TitleMinimize))
            {
                WindowState = WindowState.Minimized;
            }
            else if (sender.Equals(TitleClose))
            {
                // Close raises Window_Closed, which stops capture and ends the process.
                Close();
            }

            e.Handled = true;
        }
    }
}
