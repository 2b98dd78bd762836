namespace AirScreenPCServer
{
    /// <summary>
    /// Server: plain server. ServerWithLive: started with -live, beside the live service. Dev: started
    /// with -dev, for developers, with the license check off.
    /// </summary>
    public enum AirScreenPCServerMode
    {
        Server,
        ServerWithLive,
        Dev
    }
}
