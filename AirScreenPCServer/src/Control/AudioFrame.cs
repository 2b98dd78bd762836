using System;

namespace AirScreenPCServer.Control
{
    /// <summary>
    /// One received audio frame, copied out of the receive buffer.
    /// </summary>
    public class AudioFrame
    {
        public AudioFrame(byte[] buf, int offset, int length)
        {
            AudioData = new byte[length];
            Array.Copy(buf, offset, AudioData, 0, length);
        }

        public byte[] AudioData { get; private set; }
    }
}
