/*
 * Lays connected mirroring clients out as tiles on a canvas in the main window, four or eight at a
 * time, with empty Block2 placeholders in the free slots. New sockets arrive through
 * GSet.AddClientEvent, become Client controls and take the first free placeholder. Full-screen,
 * thumbnail and delete requests come back from each Client through its handlers and run storyboard
 * animations, whose Completed handlers set the final size and position. GSet.ClientList, the
 * canvas children and clientViewInfoDict must stay in step, and ViewContainerRearrange rebuilds
 * all three whenever the size or view mode changes.
 */
using AirScreenLib;
using AirScreenPCServer.Control;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using static AirScreenPCServer.NativeHelper;

namespace AirScreenPCServer
{
    /// <summary>
    /// Interaction logic for MainViewer.xaml
    /// </summary>
    public partial class MainViewer : Window
    {
        /// <summary>
        /// Four or Eight; selects the grid that ViewContainerRearrange builds and the flags given
        /// to each Client.
        /// </summary>
        private ViewMode viewMode;

        /// <summary>
        /// Tile geometry and canvas child index of one client, used to put it back after full
        /// screen and to place a Block2 in its slot when it is deleted.
        /// </summary>
        internal class ClientViewInfo
        {
            public int Index;
            public double Width;
            public double Height;
            public double Left;
            public double Top;
        }

        /// <summary>
        /// Keyed by the Client control; an entry is added in Insert and removed where the client is
        /// disposed, so lookups in ThumbnailClient and DeleteClient assume the client is still
        /// placed.
        /// </summary>
        private Dictionary<Client, ClientViewInfo> clientViewInfoDict = new Dictionary<Client, ClientViewInfo>(); 
        private CommandThread commandThread;

        private Storyboard clientStoryboard;
        /// <summary>
        /// Duration in seconds of each animation that CreateStoryboard builds.
        /// </summary>
        private double storyboardTime = 0.05;

        // for double-click to show settings window
        private Double lastClickTime = 0;
        /// <summary>
        /// Position of the previous title-bar press; together with lastClickTime it decides whether
        /// the next press counts as a double click.
        /// </summary>
        private Point lastClickPoint = new Point(0, 0);

        /// <summary>
        /// Key names typed since the last Return; Window_PreviewKeyDown compares this text to
        /// decide whether to open the debug center.
        /// </summary>
        private string magicKey = "";
        public MainViewer()
        {
            InitializeComponent();

            // A value of -1 for either size means no saved size, so the window opens maximized;
            // otherwise it opens at the saved width and height.
            if (AirScreenGlobalParameters.windowWidth == -1 || AirScreenGlobalParameters.windowHeight == -1)
            {
                // default value
                this.WindowState = WindowState.Maximized;
            }
            else
            {
                this.WindowState = WindowState.Normal;
                this.Width = AirScreenGlobalParameters.windowWidth;
                this.Height = AirScreenGlobalParameters.windowHeight;
            }

            // Sockets reach the window only through this event, and AddClientHandler moves each
            // one onto the UI thread before touching any controls.
            GSet.AddClientEvent += AddClientHandler;         //添加设备信道委托
            // Only the string "4" selects the four-tile view; any other stored value gives eight
            // tiles, and the mode button that is visible shows the current view.
            if (AirScreenGlobalParameters.xmlClientView == "4")
            {
                viewMode = ViewMode.Four;
                EightModeButton.Visibility = Visibility.Collapsed;
                FourModeButton.Visibility = Visibility.Visible;
            }
            else
            {
                viewMode = ViewMode.Eight;
            }
            // Z-index 99 keeps these two buttons above the tiles and blocks at 98, and below a
            // full-screen client at 100.
            Panel.SetZIndex(MinimizeButton, 99);
            Panel.SetZIndex(CloseButton, 99);

            // Every 5 seconds, Timer_Tick refreshes the process status indicators.
            System.Windows.Threading.DispatcherTimer dispatcherTimer = new System.Windows.Threading.DispatcherTimer();
            dispatcherTimer.Interval = new TimeSpan(0, 0, 5);
            dispatcherTimer.Tick += new EventHandler(Timer_Tick);
            dispatcherTimer.Start();

            commandThread = new CommandThread();
            // Applies the stored wallpaper path; ChangeBackground falls back to the built-in image
            // when no path is set.
            ChangeBackground(AirScreenGlobalParameters.xmlWallpaper);
        }

        private void AddClientHandler(Socket s)
        {
            // Invoke blocks the calling thread until the client has been placed. A null socket
            // adds nothing, and a connection that finds every tile taken is closed.
            Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() => {
                if (s != null && !ViewContainer.Children.OfType<Block2>().Any())
                {
                    s.Close();
                }
                else if (s != null)
                {
                    // The Client is listed in GSet.ClientList before Insert places it, so
                    // ViewContainerRearrange and the key-hook loops see it at once.
                    Client c = new Client(s, null);
                    GSet.ClientList.Add(c);

                    // These flags match the ones ChangeView sets on existing clients, so a client
                    // behaves the same whether it joined before or after a view switch.
                    if (viewMode == ViewMode.Four)
                    {
                        c.AllowRemoteFullScreen = false;             // in 4-split mode, client cannot switch to full screen mode with double-click touch event
                        c.AlwaysHdVideo = true;                     // in 4-split mode, client will always uses HD-mode to decode video for better video quality
                        c.AllowLocalOperationInThumbnail = true;        // in 4-split mode, user can do local operation on any received AirPlay video
                    }
                    else if (viewMode == ViewMode.Eight)
                    {
                        c.AllowRemoteFullScreen = true;
                        c.AlwaysHdVideo = false;
                        c.AllowLocalOperationInThumbnail = false;
                    }

                    
                    // The client raises these to ask the window to enlarge, shrink or remove it;
                    // the window does all the layout work.
                    c.ThumbnailClientHandler += ThumbnailClient;
                    c.FullScreenClientHandler += FullScreenClient;
                    c.DeleteClientHandler += DeleteClient;
                    // An empty Block2 remains here, so Insert always gives the client a tile.
                    Insert(c);
                }
                
            }));
            
        }

        private void Timer_Tick(object s, EventArgs e)
        {
            // In plain Server mode the indicators are never touched, so they keep their current
            // visibility.
            if (AirScreenGlobalParameters.serverMode == AirScreenPCServerMode.Dev ||
                AirScreenGlobalParameters.serverMode == AirScreenPCServerMode.ServerWithLive)
            {
                // Each indicator is a warning that is shown while its process is not found and
                // hidden while the process runs.
                if(NativeHelper.CheckProcessAlive("PQDaemon"))
                {
                    airplayStatus.Visibility = Visibility.Collapsed;
                }
                else
                {
                    airplayStatus.Visibility = Visibility.Visible;
                }

                if (NativeHelper.CheckProcessAlive("AirScreenLiveServer"))
                {
                    liveStatus.Visibility = Visibility.Collapsed;
                }
                else
                {
                    liveStatus.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Builds clientStoryboard from four animations of storyboardTime seconds each, running
        /// from w1, h1, l1, t1 to w2, h2, l2, t2 on the Client's width, height, canvas left and
        /// canvas top. FillBehavior.Stop returns each property to its base value when the animation
        /// ends, so whoever plays it must set the final values itself.
        /// </summary>
        private void CreateStoryboard(double w1, double w2, double h1, double h2, double l1, double l2, double t1, double t2)
        {
            DoubleAnimation widthAnimation = new DoubleAnimation();
            DoubleAnimation heightAnimation = new DoubleAnimation();
            DoubleAnimation leftAnimation = new DoubleAnimation();
            DoubleAnimation topAnimation = new DoubleAnimation();

            widthAnimation.From = w1;
            widthAnimation.To = w2;
            widthAnimation.Duration = new Duration(TimeSpan.FromSeconds(storyboardTime));
            widthAnimation.FillBehavior = FillBehavior.Stop;

            heightAnimation.From = h1;
            heightAnimation.To = h2;
            heightAnimation.Duration = new Duration(TimeSpan.FromSeconds(storyboardTime));
            heightAnimation.FillBehavior = FillBehavior.Stop;

            leftAnimation.From = l1;
            leftAnimation.To = l2;
            leftAnimation.Duration = new Duration(TimeSpan.FromSeconds(storyboardTime));
            leftAnimation.FillBehavior = FillBehavior.Stop;

            topAnimation.From = t1;
            topAnimation.To = t2;
            topAnimation.Duration = new Duration(TimeSpan.FromSeconds(storyboardTime));
            topAnimation.FillBehavior = FillBehavior.Stop;

            clientStoryboard = new Storyboard();
            clientStoryboard.Children.Add(widthAnimation);
            clientStoryboard.Children.Add(heightAnimation);
            clientStoryboard.Children.Add(topAnimation);
            clientStoryboard.Children.Add(leftAnimation);

            Storyboard.SetTargetProperty(widthAnimation, new PropertyPath(Client.WidthProperty));
            Storyboard.SetTargetProperty(heightAnimation, new PropertyPath(Client.HeightProperty));
            Storyboard.SetTargetProperty(topAnimation, new PropertyPath(Canvas.TopProperty));
            Storyboard.SetTargetProperty(leftAnimation, new PropertyPath(Canvas.LeftProperty));
        }

        /// <summary>
        /// Reuses the storyboard resource found under key o. Its children must be four key-frame
        /// animations in the order width, height, left, top; the first key frame of each receives
        /// w, h, l and t as the new target for client c.
        /// </summary>
        private void PlayStoryboard(Object o, Client c, double w, double h, double l, double t)
        {
            // update target values
            Storyboard storyboard = FindResource(o) as Storyboard;

            (storyboard.Children[0] as DoubleAnimationUsingKeyFrames).KeyFrames[0].Value = w;
            (storyboard.Children[1] as DoubleAnimationUsingKeyFrames).KeyFrames[0].Value = h;
            (storyboard.Children[2] as DoubleAnimationUsingKeyFrames).KeyFrames[0].Value = l;
            (storyboard.Children[3] as DoubleAnimationUsingKeyFrames).KeyFrames[0].Value = t;

            // Retargets the resource to c before Begin; the matching Completed handler reads the
            // target back with Storyboard.GetTarget.
            Storyboard.SetTarget(storyboard, c);
            storyboard.Begin();
        }

        private void StoryboardCompleted(Object sender, EventArgs e)
        {
            
        }

        private void MainViewer_Closed(object sender, EventArgs e)
        {
            // Closing the main window ends the whole process through Environment.Exit.
            App.Curr.KillSelf();
        }

        public void UpdateNetworkInterface()
        {

            // Shows the host name, '@' and the stored interface address. The PIN follows only when
            // one is set, and Live mode prevents that by clearing it in App.OnStartup.
            ServerInfo.Text = System.Net.Dns.GetHostName() + "@" + AirScreenGlobalParameters.xmlNetworkInterfaceIp;

            if (AirScreenGlobalParameters.xmlPinCode != "")
            {
                ServerInfo.Text += ", PinCode:" + AirScreenGlobalParameters.xmlPinCode;
            }
                
        }

        private void MainViewer_Loaded(object sender, RoutedEventArgs e)
        {
            // Dev and Live modes add a suffix to the title before the assembly version; plain
            // Server mode adds none.
            string titleInfo = "RALNOLIO AirScreen Server";
            if (AirScreenGlobalParameters.serverMode == AirScreenPCServerMode.Dev )
            {
                titleInfo += " in Dev Mode";
            }
            else if(AirScreenGlobalParameters.serverMode == AirScreenPCServerMode.ServerWithLive)
            {
                titleInfo += " with Live";

            }
            TitleInfo.Text = titleInfo + ", version " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

            UpdateNetworkInterface();

            // The touch-screen notice is shown only while no touch device is reported as
            // connected.
            if(AirScreenGlobalParameters.isPQDeviceConnected)
            {
                pqTouchScreenInfo.Visibility = Visibility.Collapsed;
            }
            else
            {
                pqTouchScreenInfo.Visibility = Visibility.Visible;
            }

            try
            {
                // Asks Windows Firewall, through its COM manager, whether this executable may
                // accept IPv4 TCP on AirScreenServerNet.ListenPort. If the ProgID is missing,
                // GetTypeFromProgID returns null and CreateInstance throws, and the catch turns
                // that into the same warning.
                var netFwMgrType = Type.GetTypeFromProgID("HNetCfg.FwMgr", false);
                NetFwTypeLib.INetFwMgr mgr = Activator.CreateInstance(netFwMgrType) as NetFwTypeLib.INetFwMgr;
                string process = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;

                object enabled, needWindowsNotify;
                mgr.IsPortAllowed(process, NetFwTypeLib.NET_FW_IP_VERSION_.NET_FW_IP_VERSION_V4, AirScreenServerNet.ListenPort, null, NetFwTypeLib.NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP, out enabled, out needWindowsNotify);

                // Only an explicit false shows the warning; a null or non-bool result leaves it as
                // it is.
                if (enabled as bool? == false)
                {
                    firewallStatus.Visibility = Visibility.Visible;
                }
            }
            catch (Exception)
            {
                firewallStatus.Visibility = Visibility.Visible;
            }


            // With an expired license the settings dialog opens modally over the window, and
            // Loaded does not return until the dialog is closed.
            if (AirScreenGlobalParameters.licenseStatus == AirScreenGlobalParameters.LicenseStatus.Expired)
            {
                licenseExpired.Visibility = Visibility.Visible;
                SettingsWindow settings = new SettingsWindow();
                settings.Owner = this;
                
                settings.ShowDialog();
            }
            else
            {
                licenseExpired.Visibility = Visibility.Collapsed;
            }

        }
        private void SettingsButton_MouseUp(object sender, MouseButtonEventArgs e)
        {
            SettingsWindow settings = new SettingsWindow();
            settings.Owner = this;
            settings.ShowDialog();
        }

        private void CloseButton_MouseUp(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }

        private void MinimizeButton_MouseUp(object sender, MouseButtonEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {

            // Milliseconds since the Unix epoch, compared with the previous press to detect a
            // double click.
            Double timeStamp = (DateTime.Now.ToUniversalTime() - new DateTime(1970, 1, 1,0,0,0, System.DateTimeKind.Utc)).TotalMilliseconds;
            Point p = e.GetPosition(this);
            // A second press within 500 ms, and less than 15 px across and 10 px down from the
            // first, toggles between maximized and normal. For example, presses at (100, 20) and
            // (110, 25) 300 ms apart toggle, while the same pair 600 ms apart starts a drag
            // instead. A quick press that lands farther away does nothing but still becomes the
            // new reference.
            if (timeStamp - lastClickTime < 500 )
            {
                Double distX = Math.Abs(p.X - lastClickPoint.X);
                Double distY = Math.Abs(p.Y - lastClickPoint.Y);
                if ( distX < 15 && distY < 10)
                {
                    if (this.WindowState == WindowState.Normal)
                    {
                        this.WindowState = WindowState.Maximized;
                    }
                    else
                    {
                        this.WindowState = WindowState.Normal;
                    }
                }

            }
            else
            {
                // DragMove returns only when the button is released, so lastClickTime records the
                // time after the drag ends.
                this.DragMove();
            }
            // Recorded on every press, so a third quick press pairs with the second press, not the
            // first.
            lastClickTime = timeStamp;
            lastClickPoint = p;
        }

        private void TitleBar_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            
        }

        /// <summary>
        /// First shrinks any client already in full screen, then animates the sender to fill
        /// ViewContainer from (0, 0). Returns true only when the sender was switched to full
        /// screen.
        /// </summary>
        private bool FullScreenClient(object sender, EventArgs e)
        {
            foreach (Client c in GSet.ClientList)
            {
                if (c.IsFullScreen == true)
                {
                    c.ThumbnailClient();
                    
                }
            }

            Client target = sender as Client;
            if (sender != null && target.IsFullScreen == false)
            {
                PlayStoryboard("FullScreenStoryboard", target, ViewContainer.ActualWidth, ViewContainer.ActualHeight, 0, 0);
                // Z-index 100 on both the client and ViewContainer lifts the view above the
                // minimize and close buttons at 99; ThumbnailClient and DeleteStoryboard_Completed
                // put ViewContainer back to 0.
                Panel.SetZIndex(target, 100);
                Panel.SetZIndex(ViewContainer, 100);
                // Set when the animation starts, not when it finishes;
                // FullScreenStoryboard_Completed writes the final size afterwards.
                target.IsFullScreen = true;
                return true;
            }
            return false;

        }
        /// <summary>
        /// Animates a full-screen client back to the tile stored in clientViewInfoDict and restores
        /// the usual z-order. For a client that is not in full screen it does nothing and returns
        /// false.
        /// </summary>
        private bool ThumbnailClient(object sender, EventArgs e)
        {
            Client c = sender as Client;
            if (c != null && c.IsFullScreen)
            {
                ClientViewInfo info = clientViewInfoDict[c];
                PlayStoryboard("ThumbnailStoryboard", c, info.Width, info.Height, info.Left, info.Top);
                Panel.SetZIndex(c, 98);
                Panel.SetZIndex(ViewContainer, 0);
                c.IsFullScreen = false;              
                return true;
            }
            return false;
        }
        /// <summary>
        /// Fades the client out with DeleteStoryboard and at once inserts a transparent Block2 at
        /// the client's child index, which InsertStoryboard fades in. The client itself is removed
        /// and disposed in DeleteStoryboard_Completed.
        /// </summary>
        private void DeleteClient(object sender, EventArgs e)
        {
            Client c = sender as Client;
            if(c != null)
            {
                
                ClientViewInfo info = clientViewInfoDict[c];
                // A full-screen client is snapped back to its tile without animation, so the
                // delete animation plays at tile size; IsFullScreen stays true so the completion
                // handler knows to lower ViewContainer.
                if(c.IsFullScreen)
                {
                    c.Width = info.Width;
                    c.Height = info.Height;
                    Canvas.SetLeft(c, info.Left);
                    Canvas.SetTop(c, info.Top);
                    
                }

                // clear up keyboard event hook
                c.DeactiveKeyHook(); 

                Storyboard storyboard = this.FindResource("DeleteStoryboard") as Storyboard;

                Storyboard.SetTarget(storyboard, c);
                storyboard.Begin();

                // insert empty block
                Block2 insertBlock = new Block2();
                insertBlock.Opacity = 0;
                insertBlock.Width = info.Width;
                insertBlock.Height = info.Height;
                Canvas.SetLeft(insertBlock, info.Left);
                Canvas.SetTop(insertBlock, info.Top);
                Panel.SetZIndex(insertBlock, 98);

                // Inserting at info.Index pushes the fading client one position later, which is
                // why DeleteStoryboard_Completed removes it by reference rather than by index.
                ViewContainer.Children.Insert(info.Index, insertBlock);

                Storyboard insertStoryboard = this.FindResource("InsertStoryboard") as Storyboard;
                Storyboard.SetTarget(insertStoryboard, insertBlock);
                insertStoryboard.Begin();
            }
        }

        /// <summary>
        /// Puts the client in place of the first Block2 in child order, giving it that block's
        /// size, position and z-index, and records the geometry and index in clientViewInfoDict. If
        /// no Block2 is present, nothing is placed or recorded.
        /// </summary>
        private void Insert(Client client)
        {
            
            FrameworkElement emptyBlock = null;
            foreach (FrameworkElement child in ViewContainer.Children)
            {
                if (child as Block2 != null)
                {
                    emptyBlock = child;
                    break;
                }
            }
            // AddClientHandler closes a connection when every tile is taken, so a tile is found here.
            if (emptyBlock != null)
            {

                Double client_width = emptyBlock.Width;
                Double client_height = emptyBlock.Height;
                Double client_left = Canvas.GetLeft(emptyBlock);
                Double client_top = Canvas.GetTop(emptyBlock);


                client.Width = client_width;
                client.Height = client_height;
                Canvas.SetLeft(client, client_left);
                Canvas.SetTop(client, client_top);
                Panel.SetZIndex(client, 98);

                // The client takes over the block's child index, so info.Index matches its
                // position in ViewContainer.Children until the children are rebuilt or shifted.
                int index = ViewContainer.Children.IndexOf(emptyBlock);
                ViewContainer.Children.RemoveAt(index);
                ViewContainer.Children.Insert(index, client);
                ClientViewInfo info = new ClientViewInfo();
                info.Width = client_width;
                info.Height = client_height;
                info.Left = client_left;
                info.Top = client_top;
                info.Index = index;
                clientViewInfoDict.Add(client, info);

                
            }

        }
        /// <summary>
        /// Replaces a client with a Block2 at once, without animation, using the stored index and
        /// geometry, and then disposes the client.
        /// </summary>
        private void Delete(Client client)
        {
            GSet.ClientList.Remove(client);
            ClientViewInfo info = clientViewInfoDict[client];
            // Relies on info.Index still being the client's child index; removing and then
            // inserting at the same index leaves the other children where they were.
            ViewContainer.Children.RemoveAt(info.Index);

            Block2 block = new Block2();
            block.Width = info.Width;
            block.Height = info.Height;
            Canvas.SetLeft(block, info.Left);
            Canvas.SetTop(block,info.Top);

            ViewContainer.Children.Insert(info.Index, block);
            clientViewInfoDict.Remove(client);
            
            client.Dispose();
        }
        
        /// <summary>
        /// Rebuilds the canvas from scratch. Clients are added in GSet.ClientList order and each
        /// client's ClientViewInfo is rewritten, so Index again equals the child index; Block2
        /// placeholders then fill the remaining slots.
        /// </summary>
        private void ViewContainerRearrange()
        {
            ViewContainer.Children.Clear();

            if (viewMode == ViewMode.Eight)
            {
                // 8 accounts view
                double w = ViewContainer.ActualWidth;
                double h = ViewContainer.ActualHeight;

                double rectw, recth, rectl, rectt;
                double zoomRatio = 0.95;
                // Fits a 4 by 2 grid of 16:9 cells. If cells half the height tall would be wider
                // than a quarter of the width, the width decides and the grid is centered
                // vertically; otherwise the height decides and the grid is centered horizontally.
                // For 1600 x 900, 450*16/9 = 800 > 400, so each cell is 400 x 225 with rectt =
                // 225.
                if (h / 2 * 16 / 9 > w / 4)
                {
                    rectw = w / 4;
                    recth = rectw * 9 / 16;
                    rectl = 0;
                    rectt = (h - recth * 2) / 2;
                }
                else
                {
                    recth = h / 2;
                    rectw = recth * 16 / 9;
                    rectl = (w - rectw * 4) / 2;
                    rectt = 0;
                }

                int index = 0;
                for (int i = 0; i < GSet.ClientList.Count; i++)
                {
                    Client client = GSet.ClientList[i];
                    index++;
                    var views = clientViewInfoDict[client];
                    views.Index = i;
                    // Each tile is 95% of its cell and centered in it; for 1600 x 900, client 5
                    // (column 1, row 1) gets 380 x 213.75 at left 410 and top 455.625.
                    views.Width = rectw * zoomRatio;
                    views.Height = recth * zoomRatio;
                    views.Left = rectl + rectw * (i % 4) + rectw * (1 - zoomRatio) / 2;
                    views.Top = rectt + recth * (i / 4) + recth * (1 - zoomRatio) / 2;

                    client.Width = views.Width;
                    client.Height = views.Height;
                    client.SetValue(Canvas.LeftProperty, views.Left);
                    client.SetValue(Canvas.TopProperty, views.Top);
                    Panel.SetZIndex(client, 98);
                    ViewContainer.Children.Add(client);
                    client.UpdateLayout();
                }

                // index ends up equal to the client count, so placeholders fill the rest of the 8
                // slots; with 8 or more clients, none are added.
                for (int i = index; i < 8; i++)
                {
                    Block2 block = new Block2();
                    block.Width = rectw * zoomRatio;
                    block.Height = recth * zoomRatio;
                    block.SetValue(Canvas.LeftProperty, rectl + rectw * (i % 4) + rectw * (1 - zoomRatio) / 2);
                    block.SetValue(Canvas.TopProperty, rectt + recth * (i / 4) + recth * (1 - zoomRatio) / 2);
                    Panel.SetZIndex(block, 98);
                    ViewContainer.Children.Add(block);
                }
            }
            else if (viewMode == ViewMode.Four)
            {
                // 4 accounts view
                double w = ViewContainer.ActualWidth;
                double h = ViewContainer.ActualHeight;

                double rectw, recth, rectl, rectt;
                double zoomRatio = 1.0;
                // Same fit for a 2 by 2 grid at full cell size. Here the leftover margin is split
                // so that half of rectl lies at each outer edge and a whole rectl lies between the
                // columns, and rectt is split the same way between rows.
                if (h / 2 * 16 / 9 > w / 2)
                {
                    rectw = w / 2;
                    recth = rectw * 9 / 16;
                    rectl = 0;
                    rectt = (h - recth * 2) / 2;
                }
                else
                {
                    recth = h / 2;
                    rectw = recth * 16 / 9;
                    rectl = (w - rectw * 2) / 2;
                    rectt = 0;
                }

                for (int i = 0; i < GSet.ClientList.Count; i++)
                {
                    Client client = GSet.ClientList[i];
                    var views = clientViewInfoDict[client];
                    views.Index = i;
                    views.Width = rectw * zoomRatio;
                    views.Height = recth * zoomRatio;
                    // For 1920 x 900: 450*16/9 = 800 is not more than 960, so cells are 800 x 450
                    // with rectl = 160; column 0 starts at 80 and column 1 at 80 + 960 = 1040.
                    views.Left = rectl/2 + (rectw + rectl) * (i % 2) + rectw * (1 - zoomRatio) / 2;
                    views.Top = rectt/2 + (recth + rectt) * (i / 2) + recth * (1 - zoomRatio) / 2;

                    client.Width = views.Width;
                    client.Height = views.Height;
                    client.SetValue(Canvas.LeftProperty, views.Left);
                    client.SetValue(Canvas.TopProperty, views.Top);
                    Panel.SetZIndex(client, 98);
                    ViewContainer.Children.Add(client);
                }

                for (int i = GSet.ClientList.Count; i < 4; i++)
                {
                    Block2 block = new Block2();
                    block.Width = rectw * zoomRatio;
                    block.Height = recth * zoomRatio;
                    block.SetValue(Canvas.LeftProperty, rectl / 2 + (rectw + rectl) * (i % 2) + rectw * (1 - zoomRatio) / 2);
                    block.SetValue(Canvas.TopProperty, rectt / 2 + (recth + rectt) * (i / 2) + recth * (1 - zoomRatio) / 2);
                    Panel.SetZIndex(block, 98);
                    ViewContainer.Children.Add(block);
                }
            }
            else
            {
                // 2 accounts view
            }


            // Forces a layout pass so that the new sizes apply before this call returns.
            this.UpdateLayout();
        }
        /// <summary>
        /// Left clicks on empty tiles behave like the title bar, so the window can be dragged or
        /// maximized from them; a release on an empty tile opens the settings.
        /// </summary>
        private void Block2_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                TitleBar_MouseLeftButtonDown(sender, e);
            }
        }

        /// <summary>
        /// Opens the settings when any mouse button is released over an empty tile.
        /// </summary>
        private void Block2_MouseUp(object sender, MouseButtonEventArgs e)
        {
            SettingsButton_MouseUp(sender, e);
        }

        /// <summary>
        /// Every size change rebuilds the whole grid from ViewContainer's actual size.
        /// </summary>
        private void MainViewer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ViewContainerRearrange();
        }

        /// <summary>
        /// Keyboard hooks are active on each client only while the main window has focus;
        /// Deactivated and DeleteClient remove them.
        /// </summary>
        private void MainViewer_Activated(object sender, EventArgs e)
        {
            foreach (Client c in GSet.ClientList)
            {
                c.ActiveKeyHook();
            }
        }

        private void MainViewer_Deactivated(object sender, EventArgs e)
        {
            foreach (Client c in GSet.ClientList)
            {
                c.DeactiveKeyHook();
            }
        }

        public void ChangeBackground(string img)
        {
            // A null or empty path loads the packaged background image; a path to a file that does
            // not exist leaves the current wallpaper unchanged.
            if (img == null || img == "")
            {
                Uri uri = new Uri("Resource/Background.png", UriKind.Relative);

                Wallpaper.Source = new BitmapImage(uri);
            }
            else
            {
                System.IO.FileInfo f = new System.IO.FileInfo(img);
                if (f.Exists)
                {
                    Uri uri = new Uri(img);
                    Wallpaper.Source = new BitmapImage(uri);
                }
            }
             
        }

        /// <summary>
        /// The view does not switch to four tiles while more than four clients are connected, as
        /// that view has no tile for the others.
        /// </summary>
        public void ChangeView(ViewMode mode)
        {
            // Asking for the mode that is already active does nothing.
            if (mode != viewMode && !(mode == ViewMode.Four && GSet.ClientList.Count > 4))
            {
                viewMode = mode;
                if (viewMode == ViewMode.Eight)
                {
                    // Stores the same "8" or "4" strings the constructor reads, and gives existing
                    // clients the same flags AddClientHandler gives new ones in that mode.
                    AirScreenGlobalParameters.xmlClientView = "8";
                    EightModeButton.Visibility = Visibility.Visible;
                    FourModeButton.Visibility = Visibility.Collapsed;
                    foreach (Client c in GSet.ClientList)
                    {
                        c.AlwaysHdVideo = false;
                        c.AllowRemoteFullScreen = true;
                        c.AllowLocalOperationInThumbnail = false;
                    }
                }
                else if (viewMode == ViewMode.Four)
                {
                    AirScreenGlobalParameters.xmlClientView = "4";
                    EightModeButton.Visibility = Visibility.Collapsed;
                    FourModeButton.Visibility = Visibility.Visible;
                    foreach (Client c in GSet.ClientList)
                    {
                        c.AlwaysHdVideo = true;
                        c.AllowRemoteFullScreen = false;
                        c.AllowLocalOperationInThumbnail = true;
                    }
                }
                ViewContainerRearrange();
            }
        }
    

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // press this to enable DebugCenter window
            if (e.Key == Key.Return)
            {
                // Each key adds its Key name, such as "A", or "D1" for a digit key. Return
                // compares the collected text ignoring case and then clears it, whether or not it
                // matched.
                if (magicKey.ToUpper() == "PQSWD")
                {
                    App.Curr.debugCenter.Show();
                }

               
                magicKey = "";
            }
            else
            {
                magicKey += e.Key.ToString();
            }
        }

        /// <summary>
        /// sender is the storyboard's clock; its Timeline is the storyboard on which DeleteClient
        /// set the target client.
        /// </summary>
        private void DeleteStoryboard_Completed(object sender, EventArgs e)
        {
            Timeline tl = (sender as ClockGroup).Timeline;

            Client c = Storyboard.GetTarget(tl) as Client;

            // DeleteClient leaves the client marked as full screen, so ViewContainer's raised
            // z-index is put back here.
            if(c.IsFullScreen)
            {
                Panel.SetZIndex(ViewContainer, 0);
            }


            // Removes the client from the canvas, the shared list and the geometry map together
            // before disposing it, keeping all three in step.
            ViewContainer.Children.Remove(c);

            GSet.ClientList.Remove(c);
            clientViewInfoDict.Remove(c);

            c.Dispose();
        }

        private void InsertStoryboard_Completed(object sender, EventArgs e)
        {
            Timeline tl = (sender as ClockGroup).Timeline;

            Block2 b2 = Storyboard.GetTarget(tl) as Block2;

            // The block was inserted with Opacity 0; setting Opacity as a local value keeps it
            // visible after the fade-in ends.
            b2.Opacity = 1;
            
        }


        private void FullScreenStoryboard_Completed(object sender, EventArgs e)
        {
            Timeline tl = (sender as ClockGroup).Timeline;

            Client c = Storyboard.GetTarget(tl) as Client;

            // Writes the final full-container size and origin, read at completion time, as local
            // values.
            c.Width = ViewContainer.ActualWidth;
            c.Height = ViewContainer.ActualHeight;

            Canvas.SetLeft(c, 0);
            Canvas.SetTop(c, 0);

        }
        private void ThumbnailStoryboard_Completed(object sender, EventArgs e)
        {
            Timeline tl = (sender as ClockGroup).Timeline;

            Client c = Storyboard.GetTarget(tl) as Client;
            // A client that is no longer in the map, such as one already removed by
            // DeleteStoryboard_Completed, is skipped.
            if (clientViewInfoDict.Keys.Contains(c))
            {
                ClientViewInfo info = clientViewInfoDict[c];



                c.Width = info.Width;
                c.Height = info.Height;

                Canvas.SetLeft(c, info.Left);
                Canvas.SetTop(c, info.Top);

            }
        }


        /// <summary>
        /// The visible button shows the current view, so clicking it switches to the other view.
        /// </summary>
        private void EightModeButton_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ChangeView(ViewMode.Four);
        }

        private void FourModeButton_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ChangeView(ViewMode.Eight);
        }
    }
}
