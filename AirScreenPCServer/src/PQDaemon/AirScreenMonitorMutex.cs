using System.Threading;

namespace PQDaemon
{
    /// <summary>
    /// Holds a named mutex for as long as the program runs; the AirPlay daemon watches it to tell
    /// whether the server is still alive.
    /// </summary>
    class AirScreenMonitorMutex
    {
        private Mutex mutex;

        public AirScreenMonitorMutex()
        {
            mutex = new Mutex(true, "AirScreenPCServerMonitorMutex");
        }
    }
}
