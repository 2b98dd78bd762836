// Stand-in for the VLC player (Vlc.DotNet). It takes the settings and calls AirPlayVideo makes and
// plays nothing: its VideoSource stays empty.
using System.Windows;
using System.Windows.Media;
using Vlc.DotNet.Core.Medias;

namespace Vlc.DotNet.Core
{
    public enum VlcLogVerbosities
    {
        None
    }

    public class VlcLogOptions
    {
        public bool LogInFile { get; set; }
        public bool ShowLoggerConsole { get; set; }
        public VlcLogVerbosities Verbosity { get; set; }
    }

    public class VlcStartupOptions
    {
        public bool IgnoreConfig { get; set; }
        public bool ShowLoggerConsole { get; set; }
        public VlcLogOptions LogOptions { get; } = new VlcLogOptions();

        public void AddOption(string option)
        {
        }
    }

    public static class VlcContext
    {
        public static string LibVlcDllsPath { get; set; }
        public static string LibVlcPluginsPath { get; set; }
        public static VlcStartupOptions StartupOptions { get; } = new VlcStartupOptions();

        /// <summary>
        /// Does nothing in this stub, unlike the real VlcContext.Initialize, which loads libvlc
        /// from LibVlcDllsPath and LibVlcPluginsPath.
        /// </summary>
        public static void Initialize()
        {
        }
    }
}

namespace Vlc.DotNet.Core.Medias
{
    public class LocationMedia
    {
        public LocationMedia(string location)
        {
        }
    }
}

namespace Vlc.DotNet.Wpf
{
    public class VlcControl : FrameworkElement
    {
        public ImageSource VideoSource { get; private set; }
        public LocationMedia Media { get; set; }
        public float Position { get; set; }

        public void Play()
        {
        }

        public void Pause()
        {
        }

        public void Stop()
        {
        }
    }
}
