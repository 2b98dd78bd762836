/*
 * Hosts a libVLC player inside a WPF user control and shows its frames through an image element.
 * The constructor configures and initializes the VLC context, then creates the player, adds it to
 * the grid and binds the image's Source to the player's VideoSource. Load, Play, Pause and Stop
 * pass straight through to that player, and SetVideoRotate turns the displayed image.
 */
using System;
using System.Windows.Controls;
using Vlc.DotNet.Core;
using Vlc.DotNet.Core.Medias;
using Vlc.DotNet.Wpf;

namespace AirScreenPCServer.Control
{
    /// <summary>
    /// AirPlayVideo.xaml 的交互逻辑
    /// </summary>
    public partial class AirPlayVideo : UserControl
    {
        /// <summary>
        /// Created in the constructor after the VLC context is initialized, and used by every
        /// playback method.
        /// </summary>
        private VlcControl vlcPlayer;
        public AirPlayVideo()
        {
            // The native libVLC DLLs are expected in a vlc64 folder under the process's current
            // working directory, with plugins in its plugins subfolder.
            string sPath = System.IO.Directory.GetCurrentDirectory() + "\\vlc64";
            VlcContext.LibVlcDllsPath = sPath;                                    
            VlcContext.LibVlcPluginsPath = sPath + "\\plugins";                   
            VlcContext.StartupOptions.IgnoreConfig = true;                        
            VlcContext.StartupOptions.LogOptions.LogInFile = true;                
            VlcContext.StartupOptions.LogOptions.ShowLoggerConsole = false;       
            VlcContext.StartupOptions.LogOptions.Verbosity = VlcLogVerbosities.None; //以上就是利用vlc做终端显示的重要类函数
            VlcContext.StartupOptions.ShowLoggerConsole = false;

            // Paths and options are set before Initialize because they configure that
            // initialization. Here the player buffers 3000 ms of network data and asks not to skip
            // frames.
            VlcContext.StartupOptions.AddOption("--network-caching=3000");
            VlcContext.StartupOptions.AddOption("--no-skip-frames");
            VlcContext.Initialize(); //初始化Vlc组件

            InitializeComponent();
            this.vlcPlayer = new VlcControl();
            grid.Children.Add(vlcPlayer);

            System.Windows.Data.Binding videoSourceBinding = new System.Windows.Data.Binding("VideoSource");
            videoSourceBinding.Source = this.vlcPlayer;
            this.videoTargetImage.SetBinding(System.Windows.Controls.Image.SourceProperty, videoSourceBinding);


        }

        private void Grid_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {

        }

        public void SetVideoRotate(int angle)
        {
            // Changes the angle of the RotateTransform already set as the image's LayoutTransform,
            // so layout reserves room for the turned frame.
            var rt = videoTargetImage.LayoutTransform as System.Windows.Media.RotateTransform;
            rt.Angle = angle;
        }

        public void Load(string uri, int position)
        {
            try
            {
                // The new media replaces any current one, and position is applied before Play. Any
                // exception from these calls is shown in a message box instead of propagating.
                vlcPlayer.Media = new LocationMedia(uri);
                vlcPlayer.Position = position;
                vlcPlayer.Play();
            }
            catch (Exception e)
            {
                System.Windows.MessageBox.Show(e.Message);
            }
        }

        public void Play()
        {
            vlcPlayer.Play();
        }

        public void Pause()
        {
            vlcPlayer.Pause();
        }

        public void Stop()
        {
            vlcPlayer.Stop();
        }
    }
}
