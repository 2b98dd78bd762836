using System;
using System.Diagnostics;

namespace LiveServer
{
    /// <summary>
    /// Opens a received recording with the player the system has for its file type. Where no
    /// player is registered, the failure is written to the console and nothing is played.
    /// </summary>
    class H264Player
    {
        public H264Player(string name)
        {
            try
            {
                Process.Start(Globals.localRecordDirectory + name);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
    }
}
