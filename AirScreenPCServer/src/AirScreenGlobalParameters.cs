/*
 * Holds the shared, mutable settings and state of the server as static fields, along with the
 * message-type and license enums. It also provides small helpers that write integers into byte
 * buffers low byte first. MarshalTLVHeader builds an 8-byte header from two calls to
 * MarshalIntegerToByte, so a caller fills the header and then the payload after offset 8 in the
 * same buffer. Every field is static and unsynchronised, so any thread that reads or writes one
 * shares the same value.
 */
using System.Collections.Generic;

namespace AirScreenPCServer
{
    /// <summary>
    /// Settings and state shared by the whole server. The xml* fields hold the values of the
    /// configuration file; AirScreenLibAPI.AirScreenInitLib fills them at start.
    /// </summary>
    static class AirScreenGlobalParameters
    {
        public enum LicenseStatus
        {
            Trial,
            Activated,
            Expired
        }

        /// <summary>
        /// Types of the TLV messages exchanged with a client.
        /// </summary>
        public enum PacketType
        {
            /// <summary>
            /// The values run in order from 0x50510101 to 0x50510115, each one higher than the
            /// last.
            /// </summary>
            ASPT_TLV_SET_CLIENT_UDP_PORT = 0x50510101,
            ASPT_TLV_SET_VIDEO_MODE = 0x50510102,
            ASPT_TLV_CLIENT_TYPE = 0x50510103,
            ASPT_TLV_SET_CLIENT_NAME = 0x50510104,
            ASPT_TLV_HEADER_JPEG_IMAGE = 0x50510105,
            ASPT_TLV_HEADER_H264_VIDEO = 0x50510106,
            ASPT_TLV_HEADER_H264_VIDEO_ANDROID = 0x50510107,
            ASPT_TLV_HEADER_MP3_AUDIO = 0x50510108,
            ASPT_TLV_H264_EXTRA_DATA = 0x50510109,
            ASPT_TLV_H264_FRAME_BUFFER_AIR_PLAY = 0x5051010A,
            ASPT_TLV_AUDIO_BUFFER_AIR_PLAY = 0x5051010B,
            ASPT_TLV_ASSIGN_AIR_PLAY_SOURCE_IP_ADDRESS = 0x5051010C,
            ASPT_TLV_SEND_AIR_PLAY_CONTROL_EVENT = 0x5051010D,
            ASPT_TLV_REQUEST_JPEG_IMAGE = 0x5051010E,
            ASPT_TLV_REQUEST_GENERATE_STATIC_IMAGE = 0x5051010F,
            ASPT_TLV_CLIENT_CURSOR_POINT = 0x50510110,
            ASPT_TLV_GENERATE_CURSOR = 0x50510111,
            ASPT_TLV_REQUEST_THUMBNAIL = 0x50510112,
            ASPT_TLV_REQUEST_FULLSCREEN = 0x50510113,
            ASPT_PTV_SEND_FILE = 0x50510114,
            ASPT_PTV_SEND_FILE_DATA = 0x50510115
        }

        /// <summary>
        /// These are the start values until code elsewhere sets them: plain server mode, license
        /// check on, and status Expired with no trial days left.
        /// </summary>
        public static AirScreenPCServerMode serverMode = AirScreenPCServerMode.Server;
        public static bool releaseLicenseCheck = true;
        public static LicenseStatus licenseStatus = LicenseStatus.Expired;
        public static int trialDaysLeft = 0;
        public static bool isPQDeviceConnected = false;

        // -1 means no size was saved, and the main window opens maximized.
        public static int windowWidth = -1;
        public static int windowHeight = -1;

        public static List<NetworkInterfaceInfo> availableNetworkInterface = new List<NetworkInterfaceInfo>();
        public static List<ClientLinkInfo> clientInEthernet = new List<ClientLinkInfo>();

        /// <summary>
        /// Folder where files received from clients are saved.
        /// </summary>
        public static string filePath = "";

        public static string xmlPinCode = "";
        public static string xmlClientView = "8";
        public static string xmlWallpaper = "";
        public static string xmlNetworkInterfaceIp = "";
        /// <summary>
        /// It starts as an empty array rather than null, so reading its Length or looping over it
        /// before the file is loaded sees no entries.
        /// </summary>
        public static string[] xmlBroadcastNet = new string[0];
        public static string xmlRequestIPs = "";
        public static string xmlAnnotationLocation = "";
        public static bool xmlFileSharingToggle = false;
        public static string xmlFileSharingFolder = "";
        public static string xmlProductKey = "";
        public static string xmlActivationKey = "";
        public static string xmlHardwareId = "";
        public static string xmlIOSMirrorCode = "";

        /// <summary>
        /// Writes a TLV header: the type at offset 0 and the total length at offset 4.
        /// </summary>
        public static void MarshalTLVHeader(int type, int length, byte[] buf)
        {
            // The buffer must hold at least 8 bytes, or the second call throws
            // IndexOutOfRangeException.
            MarshalIntegerToByte(type, buf, 0);
            MarshalIntegerToByte(length, buf, 4);
        }

        /// <summary>
        /// Writes the value little-endian, because each cast to byte keeps only the low 8 bits of
        /// the shifted value. For example, 0x01020304 at offset 0 gives 04 03 02 01, and -1 gives
        /// FF FF FF FF. The buffer needs offset + 4 bytes.
        /// </summary>
        public static void MarshalIntegerToByte(int value, byte[] buf, int offset)
        {
            buf[offset] = (byte)value;
            buf[offset + 1] = (byte)(value >> 8);
            buf[offset + 2] = (byte)(value >> 16);
            buf[offset + 3] = (byte)(value >> 24);
        }

        /// <summary>
        /// Works the same way with two bytes: 0x1234 is written as 34 12.
        /// </summary>
        public static void MarshalInt16ToByte(short value, byte[] buf, int offset)
        {
            buf[offset] = (byte)value;
            buf[offset + 1] = (byte)(value >> 8);
        }
    }
}
