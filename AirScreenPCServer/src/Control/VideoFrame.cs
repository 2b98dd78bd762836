using System;

namespace AirScreenPCServer.Control
{
    /// <summary>
    /// One received video frame, copied out of the receive buffer: decoded pixels or an encoded
    /// H.264 frame.
    /// </summary>
    public class VideoFrame
    {
        public enum FrameType
        {
            Windows,
            Android,
            AirPlay
        }

        public VideoFrame(byte[] buf, int offset, int length, int width, int height, bool isDecoded, FrameType type)
        {
            VideoData = new byte[length];
            Array.Copy(buf, offset, VideoData, 0, length);
            Width = width;
            Height = height;
            IsDecoded = isDecoded;
            Type = type;
        }

        public byte[] VideoData { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public bool IsDecoded { get; private set; }
        public FrameType Type { get; private set; }
    }
}
