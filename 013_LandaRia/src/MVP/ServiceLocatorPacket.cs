/*
 * Lays out one fixed-size record for the interop marshaller: a MAC address, padding bytes, and
 * address and port pairs for a client, a GUI server, a media server and one further server.
 */
using System.Runtime.InteropServices;

namespace LandaRia.MVP 
{
    public struct ServiceLocatorPacket {
        public uint unknown;
        public ushort id1;
        public ushort id2;
        /// <summary>
        /// Each ByValArray is marshalled inline as exactly SizeConst bytes, and under the default
        /// sequential layout the field order fixes every byte position.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public byte[] mac;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public byte[] pad;
        public uint client_addr;
        public ushort client_port;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public byte[] pad2;
        public uint guiserv_addr;
        public ushort guiserv_port;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public byte[] pad3;
        public uint mediaserv_addr;
        public ushort mediaserv_port;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public byte[] pad4;
        public uint serv_addr;
        public ushort serv_port;
    }
}
