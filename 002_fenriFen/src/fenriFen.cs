/*
 * Declares a string callback delegate and three structs laid out for native interop. Two are
 * configuration layouts with a size field and fixed-length reserved byte arrays. The third
 * overlays a 16-bit value on its two bytes.
 */
using System;
using System.Runtime.InteropServices;

namespace fenriFen
{
    public delegate void SetTextHandler(string str);

    internal struct NET_DVR_STREAM_ATTACHINFO_CFG
    {
        public uint dwSize;
        public byte byStreamWithVca;     //预录像是否包含智能录像数据 0-不包含 1-包含 
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 127)]
        public byte[] byRes;
    }

    [StructLayout(LayoutKind.Explicit)]
    internal struct WordByteUnion
    {
        /// <summary>
        /// On little-endian machines, a sum of 0x1234 gives LowByte 0x34 and HighByte 0x12.
        /// </summary>
        [FieldOffset(0)]
        public ushort sum;

        [FieldOffset(0)]
        public byte LowByte;

        [FieldOffset(1)]
        public byte HighByte;
    }

    internal struct NET_DVR_VCA_RULE_COLOR_CFG
    {
        public uint dwSize;
        public byte byEnable;
        public byte byRuleID;
        public byte byColorBlockNo;
        public byte byRes1;
        public IntPtr struPicInfo;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] byRes;
    }

}
