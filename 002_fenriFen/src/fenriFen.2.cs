/*
 * Holds process-wide settings and shared connection state in static members, plus plain data
 * classes for devices, alarms, test records, tasks and staff, plus a small asynchronous TCP
 * client. TCPClient resolves its endpoint when it is constructed. Connect or Reconnect opens the
 * socket and starts a read loop. Each completed read is copied into an array of exactly the bytes
 * received, raised through Received, and then re-armed. Send starts a BeginWrite carried by a
 * Sender, and its callback ends the write. In AppSettings only WorkSessions, pImageEngine and the
 * constants have initial values, so every other list and server stays null until some code assigns
 * it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Data;
namespace fenriFen
{
    /// <summary>
    /// Every member here is static, so each value is one per process and is seen by all code that
    /// reads it. The lists and servers below have no initializer, so they must be assigned before
    /// Add or any method call.
    /// </summary>
    public class AppSettings
    {
        public static string Server { get; set; }//数据库访问IP地址 

        public static string localIP { get; set; }
        public static string UserAccount { get; set; }
        public static string u_name { get; set; }
        public static string center { get; set; }
        public static string u_Role { get; set; }
        public static string UserUnit { get; set; }
        public static string UserWorkshop { get; set; }
        public static string UserArea { get; set; }
        public static string UserOperation { get; set; }
        public static int ID { get; set; }
        public static bool is_login { get; set; }
        public static string UserFunctionModule { get; set; }
        /// <summary>
        /// 存放录像的路径
        /// </summary>
        public static string FilePath { get; set; }
        public static string CAD_Path { get; set; }
        public static bool isDebug { get; set; }
        /// <summary>
        /// This AsyncTcpServer is null until assigned; nothing in this class creates it or binds it
        /// to any of the port constants below.
        /// </summary>
        public static AsyncTcpServer server_jcsb { get; set; }
        public static AsyncTcpServer server_dksb { get; set; }
        /// <summary>
        /// This is a list of connected TcpClient objects and is null until some code creates it.
        /// </summary>
        public static List<TcpClient> l_tcp_jcsb { get; set; }
        public static List<TcpClient> l_tcp_dksb { get; set; }
        public static List<ChannelDevice> ChannelDevices { get; set; }
        /// <summary>
        /// 红外远程设备身份标识ID判断
        /// </summary>
        public static DeviceCfg iRNet_Dev { get; set; }
        /// <summary>
        /// 是否存在IRNET远程设备
        /// </summary>
        public static bool has_IRNET { get; set; }
        /// <summary>
        /// IRNET连接句柄
        /// </summary>
        public static IntPtr IRNET_Handle { get; set; }
        /// <summary>
        /// This is a plain field rather than a property, and it starts at IntPtr.Zero so callers
        /// can compare it against zero before an engine handle has been stored.
        /// </summary>
        public static IntPtr pImageEngine = IntPtr.Zero;
        public static List<CameraInfo> CameraInfos { get; set; }
        public static AsyncTcpServer server_ktsb { get; set; }
        public static List<TcpClient> l_tcp_ktsb { get; set; }
        public static List<TerminalDevice> TerminalDevices { get; set; }
        public static AsyncTcpServer server_sjsb { get; set; }
        /// <summary>
        /// This is a single connection rather than a list like the other device groups, so
        /// assigning a new client replaces the old reference.
        /// </summary>
        public static TcpClient DataTcpClient { get; set; }
        public static AsyncTcpServer server_cdsb { get; set; }
        public static List<TcpClient> l_tcp_cdsb { get; set; }
        public static List<SensorDevice> SensorDevices { get; set; }
        public static List<string> JC_IPAdd { get; set; }
        public static List<string> IpAddresses { get; set; }
        public static List<string> ChannelIpAddresses { get; set; }
        public static int ChannelDelay { get; set; }
        public static AsyncTcpServer server_cjzd { get; set; }
        public static string CollectionIp { get; set; }
        public static List<TcpClient> CollectionTcpClients { get; set; }
        /// <summary>
        /// These are const, so their values are compiled into every caller; changing one needs the
        /// dependent code rebuilt as well.
        /// </summary>
        public const Int32 port_jcsb = 6001;
        public const Int32 port_dkcb = 10000;
        public const Int32 port_ktsb = 8001;
        public const Int32 port_sjsb = 8003;
        public const Int32 port_cdsb = 8002;
        public const Int32 port_cjzd = 9999;
        /// <summary>
        /// This is the only list in AppSettings created at start-up, so Add works without any
        /// earlier assignment.
        /// </summary>
        public static List<WorkSession> WorkSessions = new List<WorkSession>();
    }
    /// <summary>
    /// StartTime and EndTime are DateTime values, so an unset time reads as DateTime.MinValue
    /// rather than null.
    /// </summary>
    public class WorkSession
    {
        public string WorkOrderNo { get; set; }
        public System.DateTime StartTime { get; set; }
        public System.DateTime EndTime { get; set; }
    }
    /// <summary>
    /// FileVersion is a double, so versions compare numerically: 1.10 equals 1.1 and is less than
    /// 1.2, unlike a string comparison.
    /// </summary>
    public class FileVer
    {
        public string FileName { get; set; }
        public double FileVersion { get; set; }
    }
    /// <summary>
    /// These are static like AppSettings, so this holds exactly one camera login for the whole
    /// process, while CameraInfo and MonitorDevice hold one per instance.
    /// </summary>
    public class CameraCredentials
    {
        /// <summary>
        /// This defaults to 0 until a login stores an identifier here.
        /// </summary>
        public static int m_lUserID { get; set; }
        public static string IpAddress { get; set; }
        public static string Account { get; set; }
        public static string Password { get; set; }
        public static string PortNumber { get; set; }
        public static string ObjectId { get; set; }
    }
    /// <summary>
    /// MaxVal is kept as a string, so any comparison with a reading needs a numeric parse by the
    /// caller.
    /// </summary>
    public class AlarmThreshold
    {
        public string MaxVal { get; set; }
        public string DetectionDeviceId { get; set; }
        public string TestTypeId { get; set; }
    }
    /// <summary>
    /// 巡检设备
    /// </summary>
    public class DetectionDevice
    {
        /// <summary>
        /// Most values here are strings, including Value and MaxVal, so threshold checks against
        /// them need parsing first.
        /// </summary>
        public string ID { get; set; }
        public string DeviceId { get; set; }
        public string IpAddress { get; set; }
        public int ChannelNo { get; set; }
        /// <summary>
        /// This holds the raw bytes to send for this device and is null until set.
        /// </summary>
        public byte[] SendByte { get; set; }
        public string ObjectId { get; set; }
        public string recId { get; set; }
        /// <summary>
        /// 测试类型名称
        /// </summary>
        public string TestName { get; set; }
        /// <summary>
        /// 数值
        /// </summary>
        public string Value { get; set; }
        /// <summary>
        /// 测试单位
        /// </summary>
        public string TestUnit { get; set; }
        public string ReturnFault { get; set; }
        /// <summary>
        /// 位置名称
        /// </summary>
        public string PositionName { get; set; }
        public string DisplayFault { get; set; }
        public string MaxVal { get; set; }
        /// <summary>
        /// Polices is a flag separate from Priority; an int defaults to 0 and a bool defaults to
        /// false.
        /// </summary>
        public bool Polices { get; set; }
        public int Priority { get; set; }
    }
    public class MonitorDevice
    {
        /// <summary>
        /// 0海康威视，1华为
        /// </summary>
        public int JK_Type { get; set; }
        /// <summary>
        /// m_lRealHandle and m_lUserID below are ints that default to 0 until a login or preview
        /// stores handles in them.
        /// </summary>
        public string ID { get; set; }
        public string DeviceName { get; set; }
        public string LocationName { get; set; }
        public string IpAddress { get; set; }
        public string Account { get; set; }
        public string Password { get; set; }
        public string PortNumber { get; set; }
        public string HorizontalPosition { get; set; }
        public string VerticalPosition { get; set; }
        public string ObjectId { get; set; }
        /// <summary>
        /// 视频句柄
        /// </summary>
        public int m_lRealHandle { get; set; }
        /// <summary>
        /// The pan, tilt and zoom positions are kept as strings, so callers convert them before
        /// using them as numbers.
        /// </summary>
        public string WPanPos_str { get; set; }
        public string WTiltPos_str { get; set; }
        public string WZoomPos_str { get; set; }
        public int m_lUserID { get; set; }
        /// <summary>
        /// 用户登录到设备的参数结构，包括设备地址、登录用户、密码、等
        /// </summary>
        public CHCNetSDK.NET_DVR_USER_LOGIN_INFO ULINFO { get; set; }
        /// <summary>
        /// 设备信息，包括序列号、报警输入、报警输出、码流通道等
        /// </summary>
        public CHCNetSDK.NET_DVR_DEVICEINFO_V40 DeviceInfo { get; set; }
    }
    public class TerminalDevice
    {
        /// <summary>
        /// The fields have the same shape as SensorDevice but without thresholds or alarm flags.
        /// </summary>
        public string ID { get; set; }
        /// <summary>
        /// 设备名称
        /// </summary>
        public string DeviceName { get; set; }
        public string IpAddress { get; set; }
        public int ChannelNo { get; set; }
        public string LocationName { get; set; }
        public string ObjectId { get; set; }
        public int Priority { get; set; }
    }
    public class SensorDevice
    {
        /// <summary>
        /// MaxVal is a string, and the temperature and current alarm flags are separate, so each
        /// can be set on its own.
        /// </summary>
        public string ID { get; set; }
        public string DeviceName { get; set; }
        public string IpAddress { get; set; }
        public int ChannelNo { get; set; }
        public string LocationName { get; set; }
        public int Priority { get; set; }
        public string MaxVal { get; set; }
        /// <summary>
        /// 是否温度超标报警
        /// </summary>
        public bool wd_Polices { get; set; }
        /// <summary>
        /// 是否电流超标报警
        /// </summary>
        public bool dl_Polices { get; set; }
    }
    public class ChannelDevice
    {
        /// <summary>
        /// ChannelNo and AddressNo are strings here, while dk_Control keeps channel numbers as
        /// List&lt;int&gt;, so moving between them needs a parse.
        /// </summary>
        public string ID { get; set; }
        public string DeviceType { get; set; }
        public string ParamPrimary { get; set; }
        public string ParamSecondary { get; set; }
        public string ChannelNo { get; set; }
        public string AddressNo { get; set; }
        public string IpAddress { get; set; }
        public string ObjectId { get; set; }
        /// <summary>
        /// status is an int that defaults to 0 when never assigned.
        /// </summary>
        public int status { get; set; }
        /// <summary>
        /// 安装位置端口号
        /// </summary>
        public string BackupChannelNo { get; set; }
        public string BackupAddressNo { get; set; }
        public string BackupIpAddress { get; set; }
    }
    public class PersonnelRecord
    {
        /// <summary>
        /// EntryTime is a string, not a DateTime, so ordering by it compares text.
        /// </summary>
        public string ID { get; set; }
        public string PersonName { get; set; }
        public string PersonType { get; set; }
        public string PersonNo { get; set; }
        public string PersonPosition { get; set; }
        public string Department { get; set; }
        public string str_Path { get; set; }
        public string EntryTime { get; set; }
    }
    public class dk_Control
    {
        /// <summary>
        /// This pairs a primary address and channel list with a backup address and channel list;
        /// both lists are null until assigned.
        /// </summary>
        public string IpAddress { get; set; }
        public List<int> ChannelNos { get; set; }
        /// <summary>
        /// 起始控制
        /// </summary>
        public string BackupIpAddress { get; set; }
        public List<int> BackupChannelNos { get; set; }
    }
    /// <summary>
    /// This is a struct, so reading AppSettings.iRNet_Dev returns a copy: writing
    /// AppSettings.iRNet_Dev.Port directly does not compile, and the whole value must be read,
    /// changed and assigned back.
    /// </summary>
    public struct DeviceCfg
    {
        /// <summary>
        /// 设备名称
        /// </summary>
        public string devname { get; set; }
        /// <summary>
        /// 设备IP地址
        /// </summary>
        public string devip { get; set; }
        /// <summary>
        /// 登录用户名
        /// </summary>
        public string UserName { get; set; }
        /// <summary>
        /// 登录密码
        /// </summary>
        public string Password { get; set; }
        /// <summary>
        /// 端口号
        /// </summary>
        public int Port { get; set; }
    }
    /// <summary>
    /// All time values are strings, and IsValid and ViewStatus default to false.
    /// </summary>
    public class Polices
    {
        /// <summary>
        /// ID配置文件中生成
        /// </summary>
        public string ID { get; set; }
        /// <summary>
        /// 测试时间
        /// </summary>
        public string TestTime { get; set; }
        /// <summary>
        /// 设备名称
        /// </summary>
        public string DeviceName { get; set; }
        /// <summary>
        /// 设备类别
        /// </summary>
        public string DeviceType { get; set; }
        /// <summary>
        /// 是否有效（包括：联网是否有效，/报警级别是否需要报出/连网对象）
        /// </summary>
        public bool IsValid { get; set; }
        /// <summary>
        /// 是否查看
        /// </summary>
        public bool ViewStatus { get; set; }
        /// <summary>
        /// 报警详情
        /// </summary>
        public string PoliceDetails { get; set; }
        /// <summary>
        /// 报警等级
        /// </summary>
        public string PoliceRank { get; set; }
        /// <summary>
        /// 表名（按月生成）
        /// </summary>
        public string tableName { get; set; }
    }
    /// <summary>
    /// 检测记录表
    /// </summary>
    [Serializable()]
    public class JC_TestRecord
    {
        /// <summary>
        /// The class is marked Serializable so runtime serializers accept it; every field is a
        /// string except Priority.
        /// </summary>
        public string ID { get; set; }
        /// <summary>
        /// 测试时间
        /// </summary>
        public string TestTime { get; set; }
        /// <summary>
        /// 巡检设备ID
        /// </summary>
        public string DetectionDeviceId { get; set; }
        /// <summary>
        /// 是否查看
        /// </summary>
        public string ViewStatus { get; set; }
        /// <summary>
        /// 测试类型
        /// </summary>
        public string TestTypeId { get; set; }
        /// <summary>
        /// 报警等级
        /// </summary>
        public string PoliceRankID { get; set; }
        /// <summary>
        /// 终端处理时间，状态(0未处理，1已处理)
        /// </summary>
        public string DisposeStatus { get; set; }
        public string Remark { get; set; }
        /// <summary>
        /// 指向人员表
        /// </summary>
        public string OperatorId { get; set; }
        public string IsSend { get; set; }
        /// <summary>
        /// Each reading, Value1 and Value2, has its own MAX and MIN pair, also kept as strings.
        /// </summary>
        public string Value1 { get; set; }
        public string MAX_sz1 { get; set; }
        public string MIN_sz1 { get; set; }
        public string Value2 { get; set; }
        public string MAX_sz2 { get; set; }
        public string MIN_sz2 { get; set; }
        public string PoliceDetails { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// 优先级
        /// </summary>
        public int Priority { get; set; }
    }
    public class TaskInfo
    {
        /// <summary>
        /// One instance combines one inspection step with the login details of the camera that
        /// serves it.
        /// </summary>
        public string TaskId { get; set; }
        public string LocationId { get; set; }
        public string CameraId { get; set; }
        /// <summary>
        /// SequenceNo is the only numeric field and defaults to 0.
        /// </summary>
        public int SequenceNo { get; set; }
        public string LocationDescription { get; set; }
        public string DeviceName { get; set; }
        public string HorizontalPosition { get; set; }
        public string Init_wz { get; set; }
        public string CameraName { get; set; }
        public string CameraLocation { get; set; }
        public string ObjectId { get; set; }
        public string IpAddress { get; set; }
        public string Account { get; set; }
        public string Password { get; set; }
        public string PortNumber { get; set; }
        public string testTime { get; set; }
        public string picName { get; set; }
    }
    public class CameraInfo
    {
        /// <summary>
        /// m_lUserID defaults to 0 until a login stores the handle.
        /// </summary>
        public int m_lUserID { get; set; }
        /// <summary>
        /// 摄像头ID
        /// </summary>
        public string CameraId { get; set; }
        public string IpAddress { get; set; }
        public string Account { get; set; }
        public string Password { get; set; }
        public string PortNumber { get; set; }
        public string ObjectId { get; set; }
        public string Init_wz { get; set; }
        /// <summary>
        /// 矩阵IP地址（用于红外抓拍）
        /// </summary>
        public string ControllerIpAddress { get; set; }
        public string Init_cz_wz { get; set; }
    }
    public class WorkPersonnel
    {
        /// <summary>
        /// All fields are strings, including the identity and permit numbers.
        /// </summary>
        public string ID { get; set; }
        public string WorkOrderNo { get; set; }
        public string PersonName { get; set; }
        public string IdCardNo { get; set; }
        public string WorkPermitNo { get; set; }
    }
    /// <summary>
    /// The class wraps one TcpClient for one fixed endpoint. Received fires on the I/O callback
    /// thread each time a read completes.
    /// </summary>
    public class TCPClient
    {
        /// <summary>
        /// This is fixed in the constructor, and Reconnect reuses it to reach the same endpoint.
        /// </summary>
        IPEndPoint remoteEP = null;
        /// <summary>
        /// Reconnect replaces this reference, so every later method works on the newest client.
        /// </summary>
        TcpClient client = null;
        /// <summary>
        /// 实例化及初始化TCP服务
        /// </summary>
        /// <param name="ip">IP地址</param>
        /// <param name="port">端口号</param>
        public TCPClient(string ip, int port)
        {
            // IPAddress.Parse throws for an invalid string, and it throws ArgumentNullException
            // for null, before any socket is touched; the constructor itself does not connect.
            IPAddress m_IP = IPAddress.Parse(ip);
            this.remoteEP = new IPEndPoint(m_IP, port);
            client = new TcpClient();
        }
        /// <summary>
        /// 连接远程服务端
        /// </summary>
        /// <returns>返回连接结果</returns>
        public bool Connect()
        {
            bool isLink = false;
            try
            {
                // Any exception from Connect returns false at once without logging, so the outer
                // catch only sees socket errors raised after the connection is open.
                try
                {
                    client.Connect(remoteEP);
                }
                catch
                {
                    return false;
                }
                EndPoint endpoint = client.Client.RemoteEndPoint;
                // Each Receiver allocates its own 2 MB buffer, and this one object is reused
                // across every read on the connection.
                Receiver r = new Receiver(client);
                //开始异步读取远程数据
                client.GetStream().BeginRead(r.ReceiveBuffer, 0, r.ReceiveBuffer.Length, Receive, r);
                isLink = true;
            }
            catch (SocketException se)
            {
                Log.log("Reconnect", se.SocketErrorCode.ToString().Trim());
                isLink = false;
            }
            return isLink;
        }

        /// <summary>
        /// 接收数据
        /// </summary>
        /// <param name="ar"></param>
        private void Receive(IAsyncResult ar)
        {
            // The Receiver passed into BeginRead comes back here as AsyncState.
            Receiver r = ar.AsyncState as Receiver;
            if (r != null)
            {
                // If the client already reports disconnected, EndRead is skipped and no new read
                // is started, so the loop stops.
                if (client.Connected)
                {
                    try
                    {
                        //结束挂起的异步读取，返回读取的字节数
                        int bytesRead = r.NetworkStream.EndRead(ar);
                        // Only bytesRead bytes are copied, so handlers never see stale buffer
                        // contents; for example, a 12-byte read into the 2,097,152-byte buffer
                        // yields a 12-byte array.
                        byte[] data = new byte[bytesRead];
                        Array.Copy(r.ReceiveBuffer, data, bytesRead);
                        // Handlers run before the zero check, so when the peer closes they receive
                        // an empty array, which is the only signal of the disconnect.
                        OnReceived(data);
                        // Zero bytes means the remote side closed the connection, so no further
                        // read is armed and only Reconnect resumes receiving.
                        if (bytesRead == 0)
                        {
                            return;
                        }
                        //开始新的异步读取操作
                        r.NetworkStream.BeginRead(r.ReceiveBuffer, 0, r.ReceiveBuffer.Length, Receive, r);
                    }
                    catch (SocketException se)
                    {
                        // After any of these caught errors no new BeginRead is issued, so
                        // receiving stops until Reconnect.
                        Log.log("Reconnect", se.SocketErrorCode.ToString().Trim());
                    }
                    catch (System.IO.IOException ioe)
                    {
                        Log.log("Reconnect", ioe.Message.Trim());
                    }
                    catch (ObjectDisposedException ode)
                    {
                        Log.log("Reconnect", ode.Message.Trim());
                    }
                }
            }
        }

        /// <summary>
        /// 添加数据接收事件
        /// </summary>
        public event EventHandler<MessageEventArgs> Received;

        #region 连接与中断 public void Reconnect()重新连接服务器public void Close()关闭与服务器连接

        /// <summary>
        /// 重新连接
        /// </summary>
        public void Reconnect()
        {
            // The old client is not closed here. If Connect fails, the field already holds the new
            // unconnected client, so IsConnected then reports false.
            try
            {
                // A new TcpClient is created because a closed one cannot be connected again.
                // Like Connect, this starts the read loop on the new connection.
                client = new TcpClient();
                client.Connect(remoteEP);
                Receiver r = new Receiver(client);
                client.GetStream().BeginRead(r.ReceiveBuffer, 0, r.ReceiveBuffer.Length, Receive, r);
            }
            catch (SocketException se)
            {
                Log.log("Reconnect", se.SocketErrorCode.ToString().Trim());
            }
        }
        /// <summary>
        /// 关闭连接
        /// </summary>
        public void Close()
        {
            //检查连接情况
            bool dirty = !client.Connected;
            // Shutdown and Close run only while Connected is true. Closing ends the pending read,
            // whose callback then logs an ObjectDisposedException or IOException, or receives zero
            // bytes.
            if (dirty == false)
            {
                client.Client.Shutdown(SocketShutdown.Both);
                client.Close();
            }
        }
        /// <summary>
        /// 连接状态
        /// </summary>
        /// <returns></returns>
        public bool IsOnline()
        {
            try
            {
                // Poll waits 100 microseconds and is true when data is waiting or when the peer
                // has closed. With the peer closed, Poll is true and Available is 0, so the result
                // is false. With 5 bytes waiting, Poll is true and Available is 5, so the result
                // then depends on Connected.
                return !(client.Client.Poll(100, SelectMode.SelectRead) && (client.Client.Available == 0)) && client.Client.Connected;
            }
            catch (SocketException se)
            {
                Log.log("IsOnline", se.SocketErrorCode.ToString().Trim());
                // A socket error while probing is logged and reported as online.
                return true;
            }
        }
        #endregion
        /// <summary>
        /// 是否有数据可读取
        /// </summary>
        /// <returns></returns>
        public bool Available()
        {
            // Any exception, such as a closed socket, is treated as no data rather than
            // propagated.
            bool isDatagram = false;
            try
            {
                if (client.Client.Available > 0)
                {
                    isDatagram = true;
                }
                else isDatagram = false;

            }
            catch
            {
                isDatagram = false;
            }
            return isDatagram;
        }
        /// <summary>
        /// 连接状态
        /// </summary>
        /// <returns></returns>
        public bool IsConnected()
        {
            // TcpClient.Connected reflects the state as of the last socket operation, not a live
            // probe; IsOnline performs the probe.
            bool isCon = false;
            if (client.Connected)
            {
                isCon = true;
            }
            else
            {
                isCon = false;
            }
            return isCon;
        }

        /// <summary>
        /// 发送数据
        /// </summary>
        /// <param name="data"></param>
        public void Send(byte[] data)
        {
            // Null or empty data, or a disconnected client, is dropped silently with no error.
            if (client.Connected)
            {
                if (data != null && data.Length != 0)
                {
                    try
                    {
                        NetworkStream ns = client.GetStream();
                        bool isSend = ns.CanWrite;
                        if (isSend)
                        {
                            // Sender keeps a reference to the caller's array rather than a copy,
                            // so the array must not be changed until the write completes.
                            Sender send = new Sender(ns, data);
                            ns.BeginWrite(send.SendBuffer, 0, send.SendBuffer.Length, Sender, send);
                        }

                    }
                    catch (SocketException se)
                    {
                        Log.log("Send", se.SocketErrorCode.ToString().Trim());
                    }
                    catch (System.IO.IOException ioe)
                    {
                        Log.log("Send", ioe.Message.Trim());
                    }

                }
            }
        }

        /// <summary>
        /// 发送消息
        /// </summary>
        /// <param name="ar"></param>
        void Sender(IAsyncResult ar)
        {
            // Any error from EndWrite is swallowed, so a failed write is never reported to the
            // caller.
            Sender s = ar.AsyncState as Sender;
            try
            {
                s.NetworkStream.EndWrite(ar);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The event fires only when there is at least one subscriber.
        /// </summary>
        void OnReceived(byte[] data)
        {
            if (Received != null)
            {
                Received(this, new MessageEventArgs(data));
            }
        }

        /// <summary>
        /// This overload fills Message and leaves DATA null, so handlers must check which of the
        /// two is set.
        /// </summary>
        void OnReceived(string msg)
        {
            if (Received != null)
            {
                Received(this, new MessageEventArgs(msg));
            }
        }
    }
    /// <summary>
    /// Each constructor fills only its own properties and leaves the rest null; the receive path
    /// uses the byte-only constructor, so RemoteAddress is null for TCPClient events.
    /// </summary>
    public class MessageEventArgs : EventArgs
    {

        public byte[] DATA { get; set; }
        public string Message { get; set; }
        public string RemoteAddress { get; set; }

        public MessageEventArgs(byte[] data, string remoteaddress)
        {
            this.DATA = data;
            this.RemoteAddress = remoteaddress;
        }
        public MessageEventArgs(byte[] data)
        {
            this.DATA = data;
        }
        public MessageEventArgs(string msg)
        {
            this.Message = msg;
        }
    }
    /// <summary>
    /// 接收端
    /// </summary>
    public class Receiver
    {
        /// <summary>
        /// The buffer is 2048 * 1024 = 2,097,152 bytes, the most that a single read can return.
        /// </summary>
        public byte[] ReceiveBuffer { get; set; }
        public TcpClient TcpClient { get; set; }
        public NetworkStream NetworkStream { get; set; }
        public EndPoint RemoteEndPoint { get; set; }

        public Receiver(TcpClient client)
        {
            TcpClient = client;
            NetworkStream = client.GetStream();
            // The endpoint is captured once when the object is built, not refreshed later.
            RemoteEndPoint = client.Client.RemoteEndPoint;
            ReceiveBuffer = new byte[2048 * 1024];
        }
    }
    /// <summary>
    /// 发送端
    /// </summary>
    public class Sender
    {
        /// <summary>
        /// One instance exists per Send call, and it carries the stream so the callback can call
        /// EndWrite on the same stream.
        /// </summary>
        public byte[] SendBuffer { get; set; }
        public NetworkStream NetworkStream { get; set; }

        /// <summary>
        /// 设置发送缓冲
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="data"></param>
        public Sender(NetworkStream stream, byte[] data)
        {
            NetworkStream = stream;
            SendBuffer = data;
        }
    }
}
