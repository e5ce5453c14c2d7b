/*
 * Interop layout for channel client settings passed to native code. The three LPStr strings
 * marshal as pointers to ANSI text, url is copied inline as a fixed 40-character buffer, and
 * messagecallback marshals as a native function pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace fenriFen.iRNet
{
    public struct CHANNEL_CLIENTINFO
    {
        [MarshalAs(UnmanagedType.LPStr)]
        public string m_sername;
        [MarshalAs(UnmanagedType.LPStr)]
        public string m_username;
        [MarshalAs(UnmanagedType.LPStr)]
        public string m_password;
        public ushort m_tranType;
        public ushort m_playstart;
        public byte m_ch;
        public IntPtr m_hVideohWnd;
        public IntPtr m_hChMsgWnd;
        public uint m_nChmsgid;
        public int m_buffnum;
        public int m_useoverlay;
        public uint nColorKey;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 40)]
        public string url;
        public MessageCallBack messagecallback;
        public IntPtr context;
    }
}
