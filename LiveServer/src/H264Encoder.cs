using System;
using System.Runtime.InteropServices;

namespace LiveServer
{
    /// <summary>
    /// Encodes captured RGB frames to H.264 through the native encoder, in hardware (Quick Sync) or
    /// in software.
    /// </summary>
    class H264Encoder
    {
        public byte[] rawH264Buffer = new byte[2560 * 1600 * 3];
        public int h264DataSize = 0;

        [DllImport("PQH264Encoder.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "InitQuickSync")]
        public static extern int InitQuickSync(int width, int height, int frameRate, bool lowLatency, int gopSize);

        [DllImport("PQH264Encoder.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "DeinitQuickSync")]
        public static extern void DeinitQuickSync();

        /// <summary>
        /// Returns the byte count written to h264, 0 when the encoder holds the frame back.
        /// </summary>
        [DllImport("PQH264Encoder.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "EncodeH264Frame")]
        static extern int EncodeH264Frame(int width, int height, byte[] rgb, int stride, int frameTag, bool useHardware, bool forceIFrame, byte[] h264, int h264Capacity);

        public void GetOneH264Frame(int width, int height, byte[] rgb, int stride, int frameTag, bool useHardware, bool forceIFrame)
        {
            h264DataSize = EncodeH264Frame(width, height, rgb, stride, frameTag, useHardware, forceIFrame, rawH264Buffer, rawH264Buffer.Length);
        }
    }
}
