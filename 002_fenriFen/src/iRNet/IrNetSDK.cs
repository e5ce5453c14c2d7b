/*
 * Declares P/Invoke entry points into the native IRNetSDK library: client startup with a message
 * callback, alarm message subscription handles, connecting a thermal camera to get a handle,
 * reading device info and temperature values, binding a video window, registering a temperature
 * callback, and stopping and cleanup. Each IntPtr handle returned by IRNET_ClientStart or
 * IRNET_ClientMessageOpen is what the later calls take as hHandle.
 */
using System;
using System.Runtime.InteropServices;

namespace fenriFen.iRNet
{
    public class IRNetSDK
    {
        // C# 调用开发包文件：IRNetSDK.dll

        private const string dllname = "IRNetSDK";

        // 8通道红外热像仪
        public static int REGIONTEMPNUM = 8;

        // 初始化
        [DllImport(dllname, EntryPoint = "IRNET_ClientStartup")]
        public static extern int IRNET_ClientStartup(uint m_nMessage, IntPtr m_hWnd, MessageCallBack pCallback, IntPtr context, IntPtr key);

        // 报警联动订阅
        [DllImport(dllname, EntryPoint = "IRNET_ClientMessageOpen")]
        public static extern IntPtr IRNET_ClientMessageOpen(string sername, string url, string username, string password, int serport);
        /// <summary>
        /// Two overloads bind the same native export with different argument lists: with out, the
        /// native side fills VSNETTEMPVALUE_EX without reading it first; with ref, the struct is
        /// also passed in, along with two IntPtr slots the call may overwrite.
        /// </summary>
        [DllImport(dllname, CallingConvention = CallingConvention.StdCall, EntryPoint = "IRNET_ClientMessageOpt")]
        public static extern bool IRNET_ClientMessageOpt(IntPtr hHandle, int opt, int ch, out VSNETTEMPVALUE_EX param1);
        [DllImport(dllname, CallingConvention = CallingConvention.StdCall, EntryPoint = "IRNET_ClientMessageOpt")]
        public static extern bool IRNET_ClientMessageOpt(IntPtr hHandle, int opt, int ch, ref VSNETTEMPVALUE_EX str1, ref IntPtr str2, ref IntPtr str3);
        [DllImport(dllname, EntryPoint = "IRNET_ClientMessageClose")]
        public static extern bool IRNET_ClientMessageClose(IntPtr hHandle);

        // 连接热像仪
        [DllImport(dllname, EntryPoint = "IRNET_ClientStart")]
        public static extern IntPtr IRNET_ClientStart([MarshalAs(UnmanagedType.LPStr)]string m_url, ref CHANNEL_CLIENTINFO m_pChaninfo, Int16 wserport = 3000, Int32 streamtype = 0);

        // 获取热像仪属性
        [DllImport(dllname, EntryPoint = "IRNET_ClientGetDevInfo")]
        public static extern bool IRNET_ClientGetDevInfo(IntPtr hHandle, ref DEV_ENV_INFO devInfo, bool DeviceMode);

        // 获取红外测温值
        [DllImport(dllname, EntryPoint = "IRNET_ClientGetTemperatureValue")]
        public static extern bool IRNET_ClientGetTemperatureValue(IntPtr hHandle, ref VSNETTEMPVALUE devInfo, bool DeviceMode);

        // 设置图像画面窗口
        [DllImport(dllname, EntryPoint = "IRNET_ClientSetWnd")]
        public static extern bool IRNET_ClientSetWnd(IntPtr hHandle, IntPtr hWnd);

        // 注册测温回调
        [DllImport(dllname, EntryPoint = "IRNET_ClientRegTempCallBack")]
        public static extern bool IRNET_ClientRegTempCallBack(IntPtr hHandle, TEMPCALLBACK pCallBack, IntPtr context);

        // 关闭句柄
        [DllImport(dllname, EntryPoint = "IRNET_ClientStop")]
        public static extern int IRNET_ClientStop(IntPtr hHandle);

        // 释放资源
        [DllImport(dllname, EntryPoint = "IRNET_ClientCleanup")]
        public static extern int IRNET_ClientCleanup();

    }
}
