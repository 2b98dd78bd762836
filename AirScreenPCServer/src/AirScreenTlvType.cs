namespace AirScreenPCServer
{
    /// <summary>
    /// Types of the input messages sent to a client.
    /// </summary>
    enum AirScreenTlvType
    {
        RemoteKey = 0x50510201,
        RemoteMouse = 0x50510202,
        RemoteMultiTouch = 0x50510203
    }
}
