using System;
using System.Runtime.InteropServices;

namespace AirScreenPCServer.Control
{
    /// <summary>
    /// P/Invoke bindings to the native FFmpeg-based decoder. Decoded images are written as
    /// bytesPerPixel bytes a pixel into the caller's buffer.
    /// </summary>
    static class FFMPEGWrapper
    {
        const string DecoderDll = "FFMpegDecoder.dll";

        [DllImport(DecoderDll, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr FFMpegDecoder_Init();

        [DllImport(DecoderDll, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr FFMpegDecoder_Init2(byte[] extraData, int extraDataSize);

        [DllImport(DecoderDll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FFMpegDecoder_Deinit(IntPtr decoder);

        [DllImport(DecoderDll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FFMpegDecoder_DecodeImageFrame2(IntPtr decoder, byte[] data, int offset, int size, int width, int height, int bytesPerPixel, byte[] image);

        [DllImport(DecoderDll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FFMpegDecoder_DecodeImageFrameNoParam(IntPtr decoder, byte[] data, int offset, int size, out int width, out int height, int bytesPerPixel, byte[] image);

        [DllImport(DecoderDll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FFMpegDecoder_DecodeAudioFrame2(IntPtr decoder, byte[] data, int offset, int size, byte[] pcm, ref int pcmSize);

        [DllImport(DecoderDll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FFMpegDecoder_GetAudioFormat(IntPtr decoder, ref int sampleRate, ref int sampleBits, ref int sampleChannels);
    }
}
