using System.Diagnostics;

namespace LiveServer
{
    /// <summary>
    /// Opens a received recording with the player the system has for its file type.
    /// </summary>
    class H264Player
    {
        public H264Player(string name)
        {
            Process.Start(Globals.localRecordDirectory + name);
        }
    }
}
