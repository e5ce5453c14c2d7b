// Stand-in for the HCNetSDK camera SDK wrapper (CHCNetSDK): it answers as an SDK with no camera reachable.
using System;

public class CHCNetSDK
{
    // PTZ commands for NET_DVR_PTZControlWithSpeed (the codes Frm_Video1 sends).
    public const int ZOOM_IN = 11;
    public const int ZOOM_OUT = 12;
    public const int FOCUS_NEAR = 13;
    public const int FOCUS_FAR = 14;
    public const int TILT_UP = 21;
    public const int TILT_DOWN = 22;
    public const int PAN_LEFT = 23;
    public const int PAN_RIGHT = 24;
    public const int UP_LEFT = 25;
    public const int UP_RIGHT = 26;
    public const int DOWN_LEFT = 27;
    public const int DOWN_RIGHT = 28;
    public const int PAN_AUTO = 29;

    // Config commands for NET_DVR_GetDVRConfig / NET_DVR_SetDVRConfig (numbers of this stand-in).
    public const uint NET_DVR_GET_PTZPOS = 1;
    public const uint NET_DVR_SET_PTZPOS = 2;

    public struct NET_DVR_USER_LOGIN_INFO
    {
        public string sDeviceAddress;
        public ushort wPort;
        public string sUserName;
        public string sPassword;
    }

    /// <summary>
    /// Empty here, while in the SDK this struct holds the device's details, which a successful
    /// login fills in.
    /// </summary>
    public struct NET_DVR_DEVICEINFO_V40
    {
    }

    public struct NET_DVR_PREVIEWINFO
    {
        public IntPtr hPlayWnd;
        public int lChannel;
        public uint dwStreamType;
        public bool bBlocked;
        public uint dwDisplayBufNum;
    }

    public struct NET_DVR_JPEGPARA
    {
        public ushort wPicSize;
        public ushort wPicQuality;
    }

    public struct NET_DVR_PTZPOS
    {
        public ushort wAction;
        public ushort wPanPos;
        public ushort wTiltPos;
        public ushort wZoomPos;
    }

    public struct NET_DVR_ALARMER
    {
        public int lUserID;
        public byte[] sSerialNumber;
        public byte[] sDeviceIP;
        public ushort wLinkPort;
    }

    public struct NET_VCA_FACESNAP_RESULT
    {
        public uint dwFacePicLen;
        public IntPtr pBuffer1;
    }

    public struct NET_VCA_RULE_INFO
    {
        public uint dwEventType;
    }

    public struct NET_VCA_RULE_ALARM
    {
        public NET_VCA_RULE_INFO struRuleInfo;
    }

    public delegate bool MSGCallBack_V31(int lCommand, ref NET_DVR_ALARMER pAlarmer, IntPtr pAlarmInfo, uint dwBufLen, IntPtr pUser);

    public delegate void REALDATACALLBACK(int lRealHandle, uint dwDataType, IntPtr pBuffer, uint dwBufSize, IntPtr pUser);

    public static bool NET_DVR_Init() => true;

    /// <summary>
    /// Reports success but never stores or calls the callback, so no alarm ever arrives, while the
    /// SDK registers it to receive device messages.
    /// </summary>
    public static bool NET_DVR_SetDVRMessageCallBack_V31(MSGCallBack_V31 fMessageCallBack, IntPtr pUser) => true;

    /// <summary>No camera is reachable: every login fails.</summary>
    public static int NET_DVR_Login_V40(ref NET_DVR_USER_LOGIN_INFO pLoginInfo, ref NET_DVR_DEVICEINFO_V40 lpDeviceInfo) => -1;

    /// <summary>
    /// This call and every call below report failure without looking at their arguments, while the
    /// SDK returns true for a valid handle on a device that answers.
    /// </summary>
    public static bool NET_DVR_Logout(int lUserID) => false;

    public static int NET_DVR_RealPlay_V40(int lUserID, ref NET_DVR_PREVIEWINFO lpPreviewInfo, REALDATACALLBACK fRealDataCallBack, IntPtr pUser) => -1;

    public static bool NET_DVR_StopRealPlay(int lRealHandle) => false;

    public static bool NET_DVR_MakeKeyFrame(int lUserID, int lChannel) => false;

    public static bool NET_DVR_SaveRealData(int lRealHandle, string sFileName) => false;

    public static bool NET_DVR_StopSaveRealData(int lRealHandle) => false;

    public static bool NET_DVR_PTZControlWithSpeed(int lRealHandle, uint dwPTZCommand, uint dwStop, uint dwSpeed) => false;

    public static bool NET_DVR_CaptureJPEGPicture(int lUserID, int lChannel, ref NET_DVR_JPEGPARA lpJpegPara, string sPicFileName) => false;

    public static bool NET_DVR_GetDVRConfig(int lUserID, uint dwCommand, int lChannel, IntPtr lpOutBuffer, uint dwOutBufferSize, ref uint lpBytesReturned) => false;

    public static bool NET_DVR_SetDVRConfig(int lUserID, uint dwCommand, int lChannel, IntPtr lpInBuffer, uint dwInBufferSize) => false;
}
