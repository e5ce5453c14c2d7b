/*
 * Holds the process-wide static state in AppState: service ports, the connection and login values,
 * the TCP servers and client lists for each device family, and shared dictionaries and queues. The
 * remaining types are plain data holders for devices, cameras, test records, alarms, staff and
 * duty slots. Apart from property defaults there is no logic here. Anything assigned to AppState
 * is visible to the whole program for as long as it runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Collections.Concurrent;
using System.Net.Sockets;

namespace fenriFen
{
    /// <summary>
    /// Every member except the empty constructor is static, so an instance carries no data of its
    /// own. Nothing here synchronizes access to the shared lists, dictionaries or queue.
    /// </summary>
    public class AppState
    {
        #region 配置文件
        /// <summary>
        /// Because this is a const, its value is compiled into the code that reads it. The other
        /// ports are static fields that can be reassigned at run time.
        /// </summary>
        public const int port_cjzd = 9999;//采集指定服务端口
        public static int port_jcsb = 6001;//检测设备服务端口
        public static int port_dkcb = 10000;//道口传感服务端口
        public static int port_ktsb = 8001;//空调设备服务端口
        public static int port_sjsb = 8003;//水浸设备服务端口
        public static int port_cdsb = 8002;//测点设备服务端口
        /// <summary>
        /// OpenServer receives its port through its constructor and does not read this field
        /// itself.
        /// </summary>
        public static int port_open = 9990;//开灯服务端口

        /// <summary>
        /// This and the other string settings are null until they are assigned.
        /// </summary>
        public static string Server { get; set; }//数据库IP地址
        public static string localIP { get; set; }//本机IP地址
        public static string sjgIP { get; set; }
        public static string FtpPort { get; set; }//FTP端口
        public static bool IsTransform { get; set; }
        #endregion

        #region 用户变量
        /// <summary>
        /// 登录账号
        /// </summary>
        public static string AccountId { get; set; }
        /// <summary>
        /// 姓名
        /// </summary>
        public static string u_name { get; set; }
        /// <summary>
        /// 帐号
        /// </summary>
        public static string userName { get; set; }
        public static string center { get; set; }
        /// <summary>
        /// 角色ID
        /// </summary>
        public static string u_Role { get; set; }
        /// <summary>
        /// 单位段
        /// </summary>
        public static string UnitCode { get; set; }
        /// <summary>
        /// 车间
        /// </summary>
        public static string SiteCode { get; set; }
        /// <summary>
        /// 区工区
        /// </summary>
        public static string DistrictCode { get; set; }
        /// <summary>
        /// 车站
        /// </summary>
        public static string StationId { get; set; }

        public static string u_settings { get; set; }
        /// <summary>
        /// 人员ID
        /// </summary>
        public static int ID { get; set; }
        /// <summary>
        /// The initializer only restates the default; the flag is false until it is set.
        /// </summary>
        public static bool isFirstLoad { get; set; } = false;

        /// <summary>
        /// 判断是否登录成功
        /// </summary>
        public static bool is_login { get; set; }
        /// <summary>
        /// 功能模块权限
        /// </summary>
        public static string FunctionModules { get; set; }

        /// <summary>
        /// Starts as an empty list, so it can be enumerated before any camera is added.
        /// </summary>
        public static List<IRNetCam> l_IRNetCam { get; set; } = new List<IRNetCam>();

        /// <summary>
        /// A public static field, not a property, holding IntPtr.Zero until it is assigned.
        /// </summary>
        public static IntPtr pImageEngine = IntPtr.Zero;

        public static string FilePath { get; set; }

        public static string CAD_Path { get; set; }

        /// <summary>
        /// 专用数据-值守上线时间
        /// </summary>
        public static List<DetaineeSlot> DetaineeSlots = new List<DetaineeSlot>();

        /// <summary>
        /// 是否是测试客户端
        /// </summary>
        public static bool isDebug { get; set; }

        #endregion
        /// <summary>
        /// These server, client and device-list properties have no initializer and are null until
        /// assigned, so check them before use. SwitchDevices alone starts empty.
        /// </summary>
        public static AsyncTcpServer server_jcsb { get; set; }
        public static AsyncTcpServer server_dksb { get; set; }
        public static List<TcpClient> l_tcp_jcsb { get; set; }
        public static List<TcpClient> l_tcp_dksb { get; set; }
        public static List<SwitchDevice> SwitchDevices { get; set; } = new List<SwitchDevice>();


        /* 旋转变量 */
        public static bool has_IRNET { get; set; }
        /// <summary>
        /// Defaults to IntPtr.Zero, since IntPtr is a value type.
        /// </summary>
        public static IntPtr IRNET_Handle { get; set; }
        /// <summary>
        /// Has no initializer, so it is null until a list is assigned.
        /// </summary>
        public static List<CameraInfo> CameraInfos { get; set; }


        public static AsyncTcpServer server_ktsb { get; set; }
        public static List<TcpClient> l_tcp_ktsb { get; set; }
        /// <summary>
        /// Also has no initializer. Check it for null before iterating.
        /// </summary>
        public static List<RelayDevice> ControlDevices { get; set; }


        public static AsyncTcpServer server_sjsb { get; set; }
        /// <summary>
        /// Holds one client, not a list like the other device families.
        /// </summary>
        public static TcpClient DataClient { get; set; }


        public static AsyncTcpServer server_cdsb { get; set; }
        public static List<TcpClient> l_tcp_cdsb { get; set; }
        public static List<MeasureDevice> MeasureDevices { get; set; }

        public static AsyncTcpServer server_cjzd { get; set; }
        /// <summary>
        /// 采集指定工控计算机IP
        /// </summary>
        public static string SiteIp { get; set; }
        /// <summary>
        /// Null until assigned, like the other client lists.
        /// </summary>
        public static List<TcpClient> SiteClients { get; set; }

        public static List<string> JC_IPAdd { get; set; }
        public static List<string> Ips { get; set; }
        public static List<string> QueryIps { get; set; }
        /// <summary>
        /// Defaults to 0 until it is set.
        /// </summary>
        public static int SwitchPulseMs { get; set; }

        /// <summary>
        /// 检测设备读取Dictionary
        /// </summary>
        public static Dictionary<int, string> dictJCSBReading = new Dictionary<int, string>();
        /// <summary>
        /// Keyed by an int and starts empty. Looking up a missing key with the indexer throws
        /// KeyNotFoundException.
        /// </summary>
        public static Dictionary<int, JC_TestRecord> dictJCTestData = new Dictionary<int, JC_TestRecord>();
        /// <summary>
        /// Keyed by an int and starts empty. Each value holds a channel number and its on/off
        /// state.
        /// </summary>
        public static Dictionary<int, ChannelState> ChannelStates = new Dictionary<int, ChannelState>();
        /// <summary>
        /// Queue&lt;T&gt; returns messages first in, first out. Dequeue on an empty queue throws
        /// InvalidOperationException.
        /// </summary>
        public static Queue<string> qSlideMessage3 = new Queue<string>();//客户端通知
        /// <summary>
        /// Empty, because all data lives in static members.
        /// </summary>
        public AppState()
        {
        }
    }
    /// <summary>
    /// 专业在岗时间
    /// </summary>
    public class DetaineeSlot {
        public string DetaineeNo { get; set; }
        /// <summary>
        /// StartTime and EndTime bound one duty period, with both values set by the code that fills
        /// the list.
        /// </summary>
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
    }
    /// <summary>
    /// Pairs a file name with a numeric version.
    /// </summary>
    public class FileVer
    {
        public string FileName { get; set; }
        /// <summary>
        /// Because this is a double, "1.10" and "1.1" give the same value, and 1.9 compares higher
        /// than 1.10.
        /// </summary>
        public double FileVersion { get; set; }
    }
    public class AlarmThreshold
    {
        /// <summary>
        /// The threshold is kept as text and must be parsed before it is compared.
        /// </summary>
        public string MaxVal { get; set; }
        public string jcsbId { get; set; }
        public string cslxId { get; set; }
    }

    /// <summary>
    /// Every field except ChannelNo, SendByte, Polices and Priority is a string, and numeric values
    /// stay as text until a caller parses them.
    /// </summary>
    public class InspectionDevice
    {
        public string ID { get; set; }
        /// <summary>
        /// 设备ID
        /// </summary>
        public string DeviceId { get; set; }
        public string DeviceName { get; set; }
        public string IpAddress { get; set; }
        /// <summary>
        /// 独立传感器(DL16)
        /// </summary>
        public int ChannelNo { get; set; }
        /// <summary>
        /// Null until assigned, because there is no initializer.
        /// </summary>
        public byte[] SendByte { get; set; }
        public string ObjectId { get; set; }
        public string recId { get; set; }
        /// <summary>
        /// 测试类型
        /// </summary>
        public string csmc { get; set; }
        /// <summary>
        /// 测试值
        /// </summary>
        public string sz { get; set; }
        /// <summary>
        /// 测试值单位
        /// </summary>
        public string csdw { get; set; }
        /// <summary>
        /// 差示上下限_高
        /// </summary>
        public string hsgz { get; set; }
        /// <summary>
        /// 绝对位置
        /// </summary>
        public string wzmc { get; set; }
        /// <summary>
        /// 差示上下限_低
        /// </summary>
        public string xsgz { get; set; }
        /// <summary>
        /// 上传的最大差值
        /// </summary>
        public string MaxVal { get; set; }
        /// <summary>
        /// 状态改变报警
        /// </summary>
        public bool Polices { get; set; }
        /// <summary>
        /// Defaults to 0 when it is not set.
        /// </summary>
        public int Priority { get; set; }
        public string bz { get; set; }
    }
    /// <summary>
    /// [JK_Type 1.监控-海康 2.光端机-用于器材查询 3.传感器]
    /// </summary>
    public class CameraDevice
    {
        public int JK_Type { get; set; }
        public string ID { get; set; }
        public string sbmc { get; set; }
        public string wzmc { get; set; }
        public string ipdz { get; set; }
        public string zh { get; set; }
        public string mm { get; set; }
        /// <summary>
        /// 独立传感器(非DL16)
        /// </summary>
        public string dkh { get; set; }
        public string wzxx_h { get; set; }
        public string wzxx_v { get; set; }
        public string ObjectId { get; set; }
        /// <summary>
        /// Defaults to 0, unlike the -1 handle defaults in CameraInfo and IRNetCam.
        /// </summary>
        public int m_lRealHandle { get; set; }
        public string WPanPos_str { get; set; }
        public string WTiltPos_str { get; set; }
        public string WZoomPos_str { get; set; }
        /// <summary>
        /// Also defaults to 0 rather than -1.
        /// </summary>
        public int m_lUserID { get; set; }
        public CHCNetSDK.NET_DVR_USER_LOGIN_INFO ULINFO { get; set; }
        public CHCNetSDK.NET_DVR_DEVICEINFO_V40 DV { get; set; }
    }
    /// <summary>
    /// 空调设备
    /// </summary>
    public class RelayDevice
    {
        public string ID { get; set; }
        public string DeviceName { get; set; }
        public string IpAddress { get; set; }
        public int ChannelNo { get; set; }
        public string wzmc { get; set; }
        public string ObjectId { get; set; }
        public int yxj { get; set; }
        //线下增加
        public int GroupNo { get; set; } = -1;
        /// <summary>
        /// Defaults to 1 unless a value is assigned.
        /// </summary>
        public int PulseTime { get; set; } = 1;
    }
    public class MeasureDevice
    {
        public string ID { get; set; }
        public string sbmc { get; set; }
        public string ipdz { get; set; }
        /// <summary>
        /// An integer here, while SwitchDevice keeps its channel number as a string.
        /// </summary>
        public int tdh { get; set; }
        public string wzmc { get; set; }
        public int yxj { get; set; }
        public string MaxVal { get; set; }
        /// <summary>
        /// These two flags are separate alarm switches that both default to false.
        /// </summary>
        public bool wd_Polices { get; set; }
        public bool dl_Polices { get; set; }
    }
    public class SwitchDevice
    {
        public string ID { get; set; }
        public string DeviceType { get; set; }
        public string PositivePole { get; set; }
        public string NegativePole { get; set; }
        /// <summary>
        /// ChannelNo and BoardNo are strings and must be parsed before any numeric use.
        /// </summary>
        public string ChannelNo { get; set; }
        public string BoardNo { get; set; }
        public string IpAddress { get; set; }
        public string ObjectId { get; set; }
        /// <summary>
        /// 0 正常
        /// 1 闪断
        /// 3 中断
        /// </summary>
        public int status { get; set; }
        public string q_tdh { get; set; }
        public string q_dzh { get; set; }
        public string q_ipdz { get; set; }
    }
    public class PersonnelRecord
    {
        public string ID { get; set; }
        public string PersonName { get; set; }
        public string PersonType { get; set; }
        public string PersonNo { get; set; }
        public string PersonPosition { get; set; }
        public string Department { get; set; }
        public string str_Path { get; set; }
        public string jrsj { get; set; }
    }
    // mw4.x新增
    public class dk_Control
    {
        public string Ipdz { get; set; }
        /// <summary>
        /// Both lists have no initializer and are null until assigned, unlike CameraInfo.l_dklb.
        /// </summary>
        public List<int> tdh { get; set; }
        public string q_Ipdz { get; set; }
        public List<int> q_tdh { get; set; }
    }
    /// <summary>
    /// A value type. Because IRNetCam.dev is a property, it returns a copy, and assigning to a
    /// member such as cam.dev.port does not compile. Replace the whole value instead.
    /// </summary>
    public struct DeviceCfg
    {
        public string devname { get; set; }
        public string devip { get; set; }
        public string usr { get; set; }
        public string pwd { get; set; }
        public int port { get; set; }
    }
    public class IRNetCam
    {
        /**
         * normal info
         */
        public DeviceCfg dev { get; set; } // camera info
        /// <summary>
        /// Defaults to 0, while the three fields below default to -1.
        /// </summary>
        public int ID { get; set; } // JK-id from rm_sxtb table
        public int KJG_ID { get; set; } = -1; // jk_kjgb-id for command jk_kjgb table
        public int camUserId { get; set; } = -1; // user id
        public int realHandle { get; set; } = -1; // fenriFen uses rtsp plugin to play camera video stream
        public string ObjectId { get; set; }
        public int typeId { get; set; }
        /// <summary>
        /// Defaults to DateTime.MinValue until it is set.
        /// </summary>
        public DateTime time { get; set; }

        /*
         * source data
         */
        public class RuleValue
        {
            /// <summary>
            /// RuleID and Name identify a rule, and Max, Min and Avg hold its float readings.
            /// </summary>
            public int RuleID { get; set; }
            public string Name { get; set; }
            public float Max { get; set; }
            public float Min { get; set; }
            public float Avg { get; set; }
        }
        /// <summary>
        /// Starts as an empty list, so readings can be added without a null check.
        /// </summary>
        public List<RuleValue> values { get; set; } = new List<RuleValue>();

        /// <summary>
        /// A public object field that callers can pass to lock around access to values.
        /// </summary>
        public object locker = new object();
    }

    public class Polices
    {
        public string ID { get; set; }
        public string TestTime { get; set; }
        public string sbmc { get; set; }
        public string sblx { get; set; }
        /// <summary>
        /// Both flags default to false.
        /// </summary>
        public bool IsValid { get; set; }
        public bool ViewStatus { get; set; }
        public string PoliceDetails { get; set; }
        public string PoliceRank { get; set; }
        public string tableName { get; set; }
    }
    /// <summary>
    /// The Serializable attribute marks the type for serializers that require it. Every member is a
    /// string except yxj.
    /// </summary>
    [Serializable]
    public class JC_TestRecord
    {
        public string ID { get; set; }
        /// <summary>
        /// 测试时间
        /// </summary>
        public string TestTime { get; set; }
        /// <summary>
        /// 检测设备ID
        /// </summary>
        public string jcsbId { get; set; }
        /// <summary>
        /// 查看状态 0（已查看） 1（未查看） 2（) 
        /// </summary>
        public string ViewStatus { get; set; }
        /// <summary>
        /// 测试类型 0(普通测试) 1（拨点测试） 2（联动测试） 3（自动测试） 4（自动对称测试）
        /// </summary>
        public string TestTypeId { get; set; }
        public string PoliceRankID { get; set; }
        /// <summary>
        /// 测试异常处置状态 0（未处理） 1（已处理） 2（疑似异常） 
        /// </summary>
        public string DisposeStatus { get; set; }
        public string bz { get; set; }
        public string czId { get; set; }
        public string IsSend { get; set; }
        /// <summary>
        /// 测试值（上）
        /// </summary>
        public string sz1 { get; set; }
        /// <summary>
        /// 最大值
        /// </summary>
        public string MAX_sz1 { get; set; }
        public string MIN_sz1 { get; set; }
        /// <summary>
        /// 测试值（下）
        /// </summary>
        public string sz2 { get; set; }
        public string MAX_sz2 { get; set; }
        public string MIN_sz2 { get; set; }
        /// <summary>
        /// 描述
        /// </summary>
        public string PoliceDetails { get; set; }
        public string ms { get; set; }
        public int yxj { get; set; }
    }
    public class TaskInfo
    {
        public string TaskId { get; set; }
        /// <summary>
        /// 道岔id 或者 xgqy
        /// </summary>
        public string wzId { get; set; }
        /// <summary>
        /// 摄像头id
        /// </summary>
        public string CameraId { get; set; }
        /// <summary>
        /// 序号
        /// </summary>
        public int SeqNo { get; set; }
        public string UnitName { get; set; }
        public string jcdxmc { get; set; }
        /// <summary>
        /// 反转标记
        /// </summary>
        public string data { get; set; }
        /// <summary>
        /// 初始位置
        /// </summary>
        public string Init_wz { get; set; }
        public string sxtmc { get; set; }
        public string sxtwz { get; set; }
        public string ObjectId { get; set; }
        public string ipdz { get; set; }
        public string zh { get; set; }
        public string mm { get; set; }
        public string dkh { get; set; }
        public string testTime { get; set; }
        public string picName { get; set; }
    }
    public class CameraInfo
    {
        public string sxtId { get; set; }
        public string CameraName { get; set; }
        public string IpAddress { get; set; }
        public string Account { get; set; }
        public string Password { get; set; }
        public string PortNo { get; set; }
        public int yxj { get; set; }
        public int sbId { get; set; }
        public string ObjectId { get; set; }
        /// <summary>
        /// 初始位置
        /// </summary>
        public string Init_wz { get; set; }

        public string kjg_ipdz { get; set; }

        public string Init_cz_wz { get; set; }

        /// <summary>
        /// The handles start at -1 rather than 0.
        /// </summary>
        public int m_lUserID { get; set; } = -1;
        public int RealPlayHandleId { get; set; } = -1;
        public int MainStreamPlayHandleId { get; set; } = -1;
        /// <summary>
        /// 是否为红外
        /// </summary>
        public bool IR { get; set; } = false;
        /// <summary>
        /// 是否为云台
        /// </summary>
        public bool Face { get; set; } = false;
        /// <summary>
        /// 是否定位门
        /// </summary>
        public bool Gate { get; set; } = false;
        /// <summary>
        /// A public field, not a property, that starts as false.
        /// </summary>
        public bool recording = false;
        /// <summary>
        /// Starts empty, so it can be enumerated without a null check.
        /// </summary>
        public List<int> l_dklb { get; set; } = new List<int>();
    }
    /// <summary>
    /// 专业在岗人员
    /// </summary>
    public class DetaineeRecord {
        /// <summary>
        /// All fields are strings and are null until assigned.
        /// </summary>
        public string ID { get; set; }
        public string DetaineeNo { get; set; }
        public string PersonName { get; set; }
        public string IdCardNo { get; set; }
        public string DetaineeSupervisor { get; set; }
    }
    /// <summary>
    /// 控 开灯状态
    /// </summary>
    public class ChannelState
    {
        public int ChannelNo { get; set; }
        /// <summary>
        /// Nullable, so it has three states: true, false, and null when the state has not been set.
        /// </summary>
        public bool? IsOn { get; set; }
    }
}
