/*
 * Declares P/Invoke bindings to the native IRNetSDK library for client startup and cleanup,
 * message connections, streaming, device and temperature queries, and callback registration. The
 * IntPtr handles returned by the open and start calls are passed as the first argument to the
 * per-handle calls.
 */
using System;
using System.Runtime.InteropServices;

namespace fenriFen.iRNet
{
    public class IRNetSDK
    {
        private const string dllname = "IRNetSDK";
        /// <summary>
        /// This is a mutable public static rather than a const, so any caller can change it, and
        /// none of these declarations reads it.
        /// </summary>
        public static int REGIONTEMPNUM = 8;

        /// <summary>
        /// The native side keeps pCallback, so the caller must hold a managed reference to the
        /// delegate for as long as it may be invoked, or the garbage collector can reclaim it.
        /// </summary>
        [DllImport(dllname, EntryPoint = "IRNET_ClientStartup")]
        public static extern int IRNET_ClientStartup(uint m_nMessage, System.IntPtr m_hWnd, MessageCallBack pCallback, System.IntPtr context, System.IntPtr key);
    
        [DllImport(dllname, EntryPoint = "IRNET_ClientMessageOpen")]
        public static extern System.IntPtr IRNET_ClientMessageOpen(string sername, string url, string username, string password, int serport);

        /* 温度测量值 */
        [DllImport("IRNetSDK", CallingConvention = CallingConvention.StdCall)]
        public static extern bool IRNET_ClientMessageOpt(System.IntPtr hHandle, int opt, int ch, out VSNETTEMPVALUE_EX param1);

        /// <summary>
        /// This overload binds to the same native export as the out overload. Its ref parameters
        /// marshal the struct in both directions and pass two pointers by reference.
        /// </summary>
        [DllImport("IRNetSDK", CallingConvention = CallingConvention.StdCall)]
        public static extern bool IRNET_ClientMessageOpt(System.IntPtr hHandle, int opt, int ch, ref VSNETTEMPVALUE_EX str1, ref System.IntPtr str2, ref System.IntPtr str3);

        /* 关闭连接服务器 */
        [DllImport(dllname, EntryPoint = "IRNET_ClientMessageClose")]
        public static extern bool IRNET_ClientMessageClose(System.IntPtr hHandle);

        /* 开启视频 */
        [DllImport(dllname, EntryPoint = "IRNET_ClientStart")]
        public static extern System.IntPtr IRNET_ClientStart([MarshalAs(UnmanagedType.LPStr)]string m_url, ref CHANNEL_CLIENTINFO m_pChaninfo, short wserport = 3000, int streamtype = 0);

        /// <summary>
        /// Without MarshalAs, each bool parameter and return value is marshaled as a four-byte
        /// Win32 BOOL.
        /// </summary>
        [DllImport(dllname, EntryPoint = "IRNET_ClientGetDevInfo")]
        public static extern bool IRNET_ClientGetDevInfo(System.IntPtr hHandle, ref DEV_ENV_INFO devInfo, bool DeviceMode);

	    [DllImport(dllname, EntryPoint = "IRNET_ClientGetTemperatureValue")]
        public static extern bool IRNET_ClientGetTemperatureValue(System.IntPtr hHandle, ref VSNETTEMPVALUE devInfo, bool DeviceMode);

        [DllImport(dllname, EntryPoint = "IRNET_ClientSetWnd")]
        public static extern bool IRNET_ClientSetWnd(System.IntPtr hHandle, System.IntPtr hWnd);
        /// <summary>
        /// The same delegate lifetime rule as pCallback in IRNET_ClientStartup applies here.
        /// </summary>
        [DllImport(dllname, EntryPoint = "IRNET_ClientRegTempCallBack")]

        public static extern bool IRNET_ClientRegTempCallBack(System.IntPtr hHandle, TEMPCALLBACK pCallBack, System.IntPtr context);

        /* 停止取流 */

        [DllImport(dllname, EntryPoint = "IRNET_ClientStop")]
        public static extern int IRNET_ClientStop(System.IntPtr hHandle);

        [DllImport(dllname, EntryPoint = "IRNET_ClientCleanup")]
        public static extern int IRNET_ClientCleanup();

    }
}
