namespace AirScreenPCServer.TLV
{
    class RemoteMouseTlv
    {
        /// <summary>
        /// The byte after a RemoteMouse header that tells what the mouse did.
        /// </summary>
        public enum RemoteMouseTlvType : byte
        {
            MouseDown = 1,
            MouseMove = 2,
            MouseWheel = 3
        }
    }
}
