using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace LiveServer
{
    /// <summary>
    /// Values shared by the window, the capture threads and the connections.
    /// </summary>
    static class Globals
    {
        public static int maxConnections = 10;
        public static bool hasClients = false;

        /// <summary>
        /// Received recordings are kept here; the path ends with a separator, because a file name is
        /// appended to it directly.
        /// </summary>
        public static string localRecordDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "AirScreenLiveServer") + Path.DirectorySeparatorChar;

        public static string liveServerVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        public static string title = "AirScreen Live Server";

        [DllImport("PQVirtualDigitizer.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "fnInitPQVirutalDigitizerDll")]
        public static extern int fnInitPQVirutalDigitizerDll();
    }
}
