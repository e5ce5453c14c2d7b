/*
 * Declares P/Invoke entry points into MStationLib.dll for camera login, alarm callbacks, preview,
 * PTZ, presets, capture and thermometry, and for DVR recording search and playback. Several
 * natives return data through a native string pointer and are kept private. Public overloads with
 * the same name copy that ANSI text into a caller-supplied StringBuilder, and only when the call
 * succeeds. Enum overloads turn PTZAction, DVRControlCode and DVRStateCode into the int or byte
 * codes the native side takes. Serialize is a separate JSON helper.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Runtime.Serialization.Json;
using System.IO;

namespace fenriFen
{
    public class MStationLib
    {
        //dll调试方法，将要查看的参数以字符串形式传入输出到个是调试器的监测窗口中
        [DllImport("MStationLib.dll")]
        public static extern bool Debug([MarshalAs(UnmanagedType.LPStr)]string str);

        //摄像头类函数
        [DllImport("MStationLib.dll")]
        public static extern int CamLogin([MarshalAs(UnmanagedType.LPStr)]string ip, int port, [MarshalAs(UnmanagedType.LPStr)]string account, [MarshalAs(UnmanagedType.LPStr)]string password,
            [MarshalAs(UnmanagedType.LPWStr)]out string msg);

        [DllImport("MStationLib.dll")]
        public static extern bool CamLogout(int userId, [MarshalAs(UnmanagedType.LPWStr)]out string msg);

        [DllImport("MStationLib.dll")]
        private static extern IntPtr CamGetLastErrorMessage();

        /// <summary>
        /// A delegate passed to a CamSetAlermCallback function must stay referenced from managed
        /// code for as long as the native side may call it. Otherwise the garbage collector can
        /// reclaim it while its function pointer is still registered.
        /// </summary>
        public delegate void MSGCallBack_V30(int lCommand, ref CHCNetSDK.NET_DVR_ALARMER pAlarmer, IntPtr pAlarmInfo, uint dwBufLen, IntPtr pUser);

        public delegate bool MSGCallBack_V31(int lCommand, ref CHCNetSDK.NET_DVR_ALARMER pAlarmer, IntPtr pAlarmInfo, uint dwBufLen, IntPtr pUser);

        [DllImport("MStationLib.dll")]
        public static extern bool CamSetAlermCallbackV30(MSGCallBack_V30 callback);

        [DllImport("MStationLib.dll")]
        public static extern bool CamSetAlermCallbackV31(MSGCallBack_V31 callback);

        [DllImport("MStationLib.dll")]
        public static extern int CamStartAlarmer(int userId);

        /// <summary>
        /// Takes the handle returned by CamStartAlarmer, not the login user ID.
        /// </summary>
        [DllImport("MStationLib.dll")]
        public static extern bool CamStopAlarmer(int alarmer);

        [DllImport("MStationLib.dll")]
        public static extern int CamStartPreview(int userId, int channel, int streamType, IntPtr wnd, [MarshalAs(UnmanagedType.LPWStr)]out string msg);

        /// <summary>
        /// Takes the handle returned by CamStartPreview.
        /// </summary>
        [DllImport("MStationLib.dll")]
        public static extern bool CamStopPreview(int previewer);

        [DllImport("MStationLib.dll")]
        public static extern bool CamPTZControl(int userId, int channel, int cmd, bool startOrStop, [MarshalAs(UnmanagedType.LPWStr)]out string msg);

        [DllImport("MStationLib.dll")]
        public static extern bool CamPTZGetCurrent(int userId, ref int pan, ref int tilt, ref int zoom, [MarshalAs(UnmanagedType.LPWStr)]out string msg);

        /// <summary>
        /// Same query with the native message discarded.
        /// </summary>
        public static bool CamPTZGetCurrent(int userId, ref int pan, ref int tilt, ref int zoom)
        {
            var msg = "";
            return CamPTZGetCurrent(userId, ref pan, ref tilt, ref zoom, out msg);
        }

        [DllImport("MStationLib.dll")]
        public static extern bool CamPTZGetScope(int userId,
            ref int panMin, ref int panMax, ref int tiltMin, ref int tiltMax, ref int zoomMin, ref int zoomMax,
            [MarshalAs(UnmanagedType.LPWStr)]out string msg);

        [DllImport("MStationLib.dll")]
        private static extern bool CamPTZGoto(int userId, int pan, int tilt, int zoom, int action);

        /// <summary>
        /// Values run from None = 0 to PT = 5 in declaration order and are passed to the native
        /// call as that int.
        /// </summary>
        public enum PTZAction
        {
            None = 0,
            PTZ,
            P,
            T,
            Z,
            PT,
        };

        /// <summary>
        /// Defaults to PTZAction.PTZ, which is sent as 1.
        /// </summary>
        public static bool CamPTZGoto(int userId, int pan, int tilt, int zoom, PTZAction action = PTZAction.PTZ)
        {
            return CamPTZGoto(userId, pan, tilt, zoom, (int)action);
        }

        [DllImport("MStationLib.dll")]
        public static extern bool CamGetZoomFocus(int userId, int channel, ref int opticalZoom, ref int digitalZoom, ref int focusPos);

        [DllImport("MStationLib.dll")]
        public static extern bool CamFocus(int userId, int channel, int focusPos);

        [DllImport("MStationLib.dll")]
        public static extern bool CamPresetCommand(int userId, int channel, int index, int cmd, [MarshalAs(UnmanagedType.LPWStr)]out string msg);

        [DllImport("MStationLib.dll")]
        public static extern bool CamCapture(int userId, [MarshalAs(UnmanagedType.LPStr)]string path, [MarshalAs(UnmanagedType.LPWStr)]out string msg);

        [DllImport("MStationLib.dll")]
        public static extern bool CamThermometryStart(int userId, [MarshalAs(UnmanagedType.LPWStr)]out string msg);

        [DllImport("MStationLib.dll")]
        public static extern bool CamThermometryStop(int userId, [MarshalAs(UnmanagedType.LPWStr)]out string msg);

        [DllImport("MStationLib.dll")]
        public static extern bool CamThermometryRead(int userId, ref float max, ref float min, ref float avg, [MarshalAs(UnmanagedType.LPStr)]out string msg);

        /// <summary>
        /// Private; callers use the StringBuilder overload at the end of the class.
        /// </summary>
        [DllImport("MStationLib.dll")]
        private static extern bool CamThermometryReadAll(int userId, ref IntPtr readings);

        //录像类函数
        [DllImport("MStationLib.dll")]
        private static extern int DVRLogin([MarshalAs(UnmanagedType.LPStr)]string ip, int port, [MarshalAs(UnmanagedType.LPStr)]string account, [MarshalAs(UnmanagedType.LPStr)]string password, ref IntPtr channels);

        [DllImport("MStationLib.dll")]
        public static extern bool DVRLogout(int userId);

        [DllImport("MStationLib.dll")]
        public static extern bool DVRFindVideos(int userId, int channel, [MarshalAs(UnmanagedType.LPStr)]string beginTime, [MarshalAs(UnmanagedType.LPStr)]string endTime, ref IntPtr videos);

        [DllImport("MStationLib.dll")]
        public static extern int DVRStartPlayVideo(int userId, IntPtr hwnd, [MarshalAs(UnmanagedType.LPStr)]string fileName, int offset = 0);

        /// <summary>
        /// Takes the handle returned by DVRStartPlayVideo.
        /// </summary>
        [DllImport("MStationLib.dll")]
        public static extern bool DVRStopPlayVideo(int handler);

        /// <summary>
        /// cmd is marshalled as a single byte. The -1 default here never applies through the public
        /// wrapper, which always passes pos and defaults it to 0.
        /// </summary>
        [DllImport("MStationLib.dll")]
        private static extern bool DVRPlayerControl(int handler, [MarshalAs(UnmanagedType.U1)]byte cmd, int pos = -1);
        public enum DVRControlCode
        {
            NONE = 0,
            START = 1,
            PAUSE = 3,
            RESTART = 4,
            FAST = 5,
            SLOW = 6,
            NORMAL = 7,
            FRAME = 8,
            SOUND = 9,
            MUTE = 10,
            LOCATE = 12,
            FORWARD = 29,
            REVERSE = 30
        };
        /// <summary>
        /// Casts the enum to its byte value, so DVRControlCode.LOCATE is sent as 12 along with pos.
        /// </summary>
        public static bool DVRPlayerControl(int handler, DVRControlCode cmd, int pos = 0)
        {
            return DVRPlayerControl(handler, (byte)cmd, pos);
        }

        [DllImport("MStationLib.dll")]
        private static extern int DVRPlayerState(int handler, [MarshalAs(UnmanagedType.U1)]byte code, int data);
        public enum DVRStateCode
        {
            NONE = 0,
            POS = 13,
            TIME = 14,
            FRAME = 15,
            TOTAL_FRAME = 16,
            TOTAL_TIME = 17
        };
        /// <summary>
        /// The state code travels as a byte, so TOTAL_TIME is sent as 17. The int result comes
        /// straight from the native call.
        /// </summary>
        public static int DVRPlayerState(int handler, DVRStateCode code, int data = 0)
        {
            return DVRPlayerState(handler, (byte)code, data);
        }

        public static string Serialize<T>(T obj)
        {
            // T must be serializable under data contract rules, or WriteObject throws.
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T));
            using (MemoryStream ms = new MemoryStream())
            {
                ser.WriteObject(ms, obj);
                byte[] json = ms.ToArray();
                // DataContractJsonSerializer writes UTF-8, so the bytes are decoded as UTF-8 to
                // get the JSON text back.
                string szJson = Encoding.UTF8.GetString(json, 0, json.Length);
                return szJson;
            }
        }

        public static string CamGetLastErrMsg()
        {
            IntPtr ptr = CamGetLastErrorMessage();
            // On Windows, PtrToStringAuto reads the pointer as a UTF-16 string, and a null pointer
            // gives null.
            string msg = Marshal.PtrToStringAuto(ptr);
            return msg;
        }

        /// <summary>
        /// channels is cleared and filled only when userId is 0 or more. On failure it keeps its
        /// previous content.
        /// </summary>
        public static int DVRLogin(string ip, int port, string account, string password, StringBuilder channels)
        {
            IntPtr p = IntPtr.Zero;
            int userId = DVRLogin(ip, port, account, password, ref p);
            if (userId >= 0)
            {
                channels.Clear();
                channels.Append(Marshal.PtrToStringAnsi(p));
            }
            return userId;
        }

        public static bool DVRFindVideos(int userId, int channel, System.DateTime begin, System.DateTime end, StringBuilder videos)
        {
            IntPtr p = IntPtr.Zero;
            // Both times are sent as "yyyy-MM-dd HH:mm:ss" text on a 24-hour clock. videos is
            // replaced only when the search succeeds.
            bool ret = DVRFindVideos(userId, channel, begin.ToString("yyyy-MM-dd HH:mm:ss"), end.ToString("yyyy-MM-dd HH:mm:ss"), ref p);
            if (ret)
            {
                videos.Clear();
                videos.Append(Marshal.PtrToStringAnsi(p));
            }
            return ret;
        }

        /// <summary>
        /// Used by IRNetCamHelper.ReadData. On failure the builder keeps whatever it already held,
        /// so the caller must check the return value before using it.
        /// </summary>
        public static bool CamThermometryReadAll(int userId, StringBuilder readings)
        {
            IntPtr p = IntPtr.Zero;
            bool ret = CamThermometryReadAll(userId, ref p);
            if (ret)
            {
                readings.Clear();
                readings.Append(Marshal.PtrToStringAnsi(p));
            }
            return ret;
        }
    }
}
