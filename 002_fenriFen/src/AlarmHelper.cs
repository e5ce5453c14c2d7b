/*
 * Receives camera alarm messages through a callback registered with the network SDK and routes
 * each one, by login user id, to the cameras registered in `alarmers`. Chase cameras pop up a live
 * video. Face-snap messages are saved as images into a timestamped folder during a five-minute
 * window. Each saved face is then matched against the personnel list on its own thread and checked
 * against active work orders in MySQL. If no authorised person is confirmed within a minute, a
 * sound-light alarm is driven over TCP. An invade event starts a gate recording, which a 900 ms
 * timer later stops. The constructor must run first, because the static `Handle` works only
 * through the `me` instance it sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Interop;
using ArcSoftFace.SDKUtil;
using MySql.Data.MySqlClient;
using System.Windows;
using DevExpress.Xpf.LayoutControl;
using System.IO;
using wpf = System.Windows.Controls;
using fms = System.Windows.Forms;

namespace fenriFen
{
    public class AlarmHelper
    {
        /// <summary>
        /// One registered alarm camera, keyed in `alarmers` by its login user id; `Handler` is the
        /// alarm channel handle that `StopOne` passes back to stop it, and `Chase`/`Face`/`Gate`
        /// pick the branch taken in `Handle` and `TimerAutoStopRecorder`.
        /// </summary>
        class AlarmerInfo
        {
            public int CamId { get; set; }
            public string CamName { get; set; }
            public int UserId { get; set; }

            public int Handler { get; set; }
            public bool Chase { get; set; }
            public bool Face { get; set; }
            public bool Gate { get; set; }

            /// <summary>
            /// Per-camera lock taken by `TryStartGateRecord`, so that two invade events cannot both
            /// find no recorder and each start one for the same camera.
            /// </summary>
            internal object locker = new object();

            public AlarmerInfo(int cid, string name, int uid, int hid, bool chase, bool face, bool gate)
            {
                this.CamId = cid;
                this.CamName = name;
                this.UserId = uid;
                this.Handler = hid;
                this.Chase = chase;
                this.Face = face;
                this.Gate = gate;
            }
        }

        /// <summary>
        /// One active recording, keyed in `recorders` by login user id; `Handler` is the real-play
        /// handle and is set to -1 once the play has stopped.
        /// </summary>
        class RecorderInfo
        {
            public int Handler { get; set; }
            public int EventType { get; set; }

            public DateTime Time { get; set; }

            /// <summary>
            /// Becomes true only after the real-play handle has closed; while false, `StopRecord`
            /// retries both stop calls on every timer tick.
            /// </summary>
            public bool Stopped { get; set; } = false;

            public RecorderInfo(int handler, int eventType, DateTime time)
            {
                this.Handler = handler;
                this.EventType = eventType;
                this.Time = time;
            }
        }

        /// <summary>
        /// One sound-light alarm device row loaded from `sgbjsbb`; `cmd_on`/`cmd_off` are hex text
        /// turned into bytes before they are sent over TCP.
        /// </summary>
        class GateSoundLightAlarm
        {
            public int id { get; set; }
            public int sbId { get; set; }
            public int MonitorDeviceId { get; set; }
            public string MonitorDeviceName { get; set; }
            public string IpAddress { get; set; }
            public int Port { get; set; }
            public int ChannelNumber { get; set; }
            public int duration { get; set; }
            public string cmd_on { get; set; }
            public string cmd_off { get; set; }
            public string DeviceName { get; set; }
            public bool disabled { get; set; }
        }
        /// <summary>
        /// The first instance built; the static SDK callback and `Handle` reach all instance state
        /// through it.
        /// </summary>
        static AlarmHelper me = null;
        /// <summary>
        /// When false, `Handle` drops every message and returns false.
        /// </summary>
        static bool enabled = true;
        /// <summary>
        /// Global switch flipped by `DisableChase`/`EnableChase`; it gates the hot-video popup for
        /// every chase camera at once.
        /// </summary>
        static bool chaseEnabled = true;

        Dictionary<int, AlarmerInfo> alarmers = new Dictionary<int, AlarmerInfo>();

        Dictionary<int, RecorderInfo> recorders = new Dictionary<int, RecorderInfo>();

        readonly MainWindow mwnd;

        readonly Timer timerAutoStop;

        /// <summary>
        /// Held in a field so the delegate given to native code stays reachable and is not
        /// garbage-collected while the SDK can still call it.
        /// </summary>
        readonly CHCNetSDK.MSGCallBack_V31 callbackV31 = null;

        /// <summary>
        /// `Environment.TickCount` at the moment `faceDir` was made; `TryCreateFaceDir` compares
        /// against it to start a new folder after two hours.
        /// </summary>
        long faceDirCreationTime = 0;

        string faceDir = "";

        /// <summary>
        /// Counts faces saved into the current folder; only the first one (count 0) writes a
        /// monitoring record, and it is reset when a new folder is created.
        /// </summary>
        int faceCount = 0;

        /// <summary>
        /// True once a superintendent has been recognised for the current folder; it makes later
        /// entries legal and ends the waiting `FaceDetecterProcedure` threads.
        /// </summary>
        bool faceDirIsChecked = false;

        List<GateSoundLightAlarm> lstSGBJSB = new List<GateSoundLightAlarm>();

        /// <summary>
        /// Cached TCP connections to alarm devices, one per remote ip and port, reused by
        /// `GetOrCreateOneClient`.
        /// </summary>
        List<Socket> lstSGBJSBClient = new List<Socket>();

        /// <summary>
        /// Paths of unknown faces already reported, so a repeat of the same person is not reported
        /// again.
        /// </summary>
        List<string> lstUnknownFace = new List<string>();

        /// <summary>
        /// Tick count at which the current five-minute face-snap window began; 0 means no window
        /// has started yet.
        /// </summary>
        int faceSnapStart = 0;

        /// <summary>
        /// Tick count of the latest invade event; a gap of two hours from it allows the next event
        /// to open a new window.
        /// </summary>
        int invadeEventTime = 0;

        public AlarmHelper(MainWindow mwnd)
        {
            this.mwnd = mwnd;
            // First tick after 5000 ms, then every 900 ms, so a recording overruns its limit by
            // under a second.
            this.timerAutoStop = new Timer(TimerAutoStopRecorder, null, 5000, 900);
            Log.WriteLogEntry("AlarmHelper()", "new timer()");
            this.callbackV31 = new CHCNetSDK.MSGCallBack_V31(MSGCallback_V31);

            // Registers the callback for every logged-in device; alarms for user ids not in
            // `alarmers` are then ignored by `Handle`.
            CHCNetSDK.NET_DVR_SetDVRMessageCallBack_V31(callbackV31, IntPtr.Zero);

            if (!System.IO.Directory.Exists($"{AppState.FilePath}\\video"))
            {
                System.IO.Directory.CreateDirectory($"{AppState.FilePath}\\video");
            }
            this.Load_SGBJSB();
            // Sends every device its off command on a separate thread, so any TCP connects happen
            // off the constructing thread and leave the alarms in a known off state.
            new Thread(this.StopAll_SGBJSB).Start();

            // Only the first instance becomes `me`; later instances run their own timers and
            // callbacks but are never reached by `Handle`.
            AlarmHelper.me = AlarmHelper.me ?? this;
        }

        /// <summary>
        /// Registers every camera whose `yxj` is at least 2, logging it in first if it has no user
        /// id yet; cameras whose login fails are skipped. Returns how many cameras are registered
        /// in total, including ones registered earlier.
        /// </summary>
        public int StartAll()
        {
            string errMsg = "";
            foreach (CameraInfo c in AppState.CameraInfos.FindAll(c => c.yxj >= 2))
            {
                if (c.m_lUserID < 0)
                {
                    c.m_lUserID = MStationLib.CamLogin(c.IpAddress, Convert.ToInt32(c.PortNo), c.Account, c.Password, out errMsg);
                }
                if (c.m_lUserID < 0)
                {
                    continue;
                }
                try
                {
                    // A camera with neither the face nor the gate flag is registered as a chase
                    // camera.
                    bool rst = this.StartOne(c.m_lUserID, Convert.ToInt32(c.sxtId), c.CameraName, !c.Face && !c.Gate, c.Face, c.Gate);
                    errMsg = rst ? "" : MStationLib.CamGetLastErrMsg();
                    Log.WriteLogEntry("StartAllAlarmer()", $"StartOne({c.m_lUserID} '{c.CameraName} @{c.IpAddress}:{c.PortNo}  Gate={c.Gate}, Face={c.Face}') = {rst} {errMsg}");
                }
                catch (Exception ex)
                {
                    Log.WriteLogEntry("StartAllAlarmer()", ex.Message);
                }
            }
            return this.alarmers.Keys.Count;
        }

        /// <summary>
        /// Stops the alarm channel of each registered camera and returns how many stops succeeded;
        /// entries stay in `alarmers`, and every device then gets its off command.
        /// </summary>
        public int StopAll()
        {
            int s = 0;
            try
            {
                foreach (int k in this.alarmers.Keys)
                {
                    try
                    {
                        s += StopOne(k) ? 1 : 0;
                    }
                    catch (Exception)
                    {

                    }
                }
                StopAll_SGBJSB();
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("StopAll()", ex.Message);
            }
            return s;
        }

        public bool Exists(int userId)
        {
            return this.alarmers.ContainsKey(userId);
        }

        /// <summary>
        /// False when the user id was never registered, without calling the SDK.
        /// </summary>
        public bool StopOne(int userId)
        {
            return this.alarmers.ContainsKey(userId) && MStationLib.CamStopAlarmer(alarmers[userId].Handler);
        }

        /// <summary>
        /// Reuses the existing alarm handle when the user id is already registered and only
        /// replaces its flags and names; otherwise it opens a new channel. A negative handle leaves
        /// the dictionary unchanged, so the result is false unless an earlier registration exists.
        /// </summary>
        public bool StartOne(int userId, int sxtId, string name, bool chase, bool face, bool gate)
        {
            int hid = this.alarmers.ContainsKey(userId) ? alarmers[userId].Handler : MStationLib.CamStartAlarmer(userId);
            if (hid >= 0)
            {
                this.alarmers[userId] = new AlarmerInfo(sxtId, name, userId, hid, chase, face, gate);
            }
            return this.alarmers.ContainsKey(userId);
        }

        /// <summary>
        /// Returns the value assigned, so `DisableChase` always returns false and `EnableChase`
        /// always returns true.
        /// </summary>
        public static bool DisableChase() => chaseEnabled = false;

        public static bool EnableChase() => chaseEnabled = true;

        /// <summary>
        /// Writes a rule-color config with `byEnable` 0 and rule id 8 through an unmanaged copy of
        /// the struct, first for channel 1 and then for channel 0. Only the second call's result is
        /// returned; a failure of the first is only logged. The buffer is freed after both calls.
        /// </summary>
        public static bool SetAttachInfo(int userId, bool visible)
        {
            var confColor = new NET_DVR_VCA_RULE_COLOR_CFG();
            confColor.dwSize = (uint)Marshal.SizeOf(confColor);
            confColor.byEnable = 0;
            confColor.byRuleID = 8;
            confColor.struPicInfo = IntPtr.Zero;

            IntPtr ptr = Marshal.AllocHGlobal((int)confColor.dwSize);
            Marshal.StructureToPtr(confColor, ptr, false);

            bool rst = CHCNetSDK.NET_DVR_SetDVRConfig(userId, 411, 1, ptr, confColor.dwSize);
            if (!rst)
            {
                Log.WriteLogEntry($"{nameof(AlarmerInfo)}.SetAttachInfo()", $"rst={rst}, err={MStationLib.CamGetLastErrMsg()}");
            }
            rst = CHCNetSDK.NET_DVR_SetDVRConfig(userId, 411, 0, ptr, confColor.dwSize);
            Marshal.FreeHGlobal(ptr);
            return rst;
        }

        /// <summary>
        /// Opens a new face-snap window, folder and gate recording on the first invade event, or
        /// when the previous invade event was at least 2×3600×1000 = 7,200,000 ms (two hours) ago.
        /// For example, events at 0 h, 1 h and 2.5 h open only one window, because each gap is
        /// measured from the event before it.
        /// </summary>
        public void HandleInvadeEvent()
        {
            int now = Environment.TickCount;
            if (this.faceSnapStart == 0 || (now - this.invadeEventTime) >= 2 * 3600 * 1000)
            {
                this.faceSnapStart = now;
                DateTime time = DateTime.Now;
                this.TryCreateFaceDir(time);
                bool rst = TryStartGateRecord(time);
                Log.WriteLogEntry("HandleInvadeEvent()", $"TryStartGateRecord={rst}");
            }
            // Updated on every call, so a steady stream of invade events keeps postponing the next
            // window.
            this.invadeEventTime = now;
        }

        /// <summary>
        /// Fires the first configured device at once, even if it is marked disabled, and blocks the
        /// caller for that device's `duration` seconds.
        /// </summary>
        public static void TestGateAlarmer()
        {
            if (AlarmHelper.me.lstSGBJSB.Count > 0)
            {
                AlarmHelper.me.StartGateAlarmer(AlarmHelper.me.lstSGBJSB[0]);
            }
        }

        /// <summary>
        /// Central dispatch for SDK alarms. It returns true only when the user id belongs to a
        /// registered camera, and that value is passed back to the SDK by `MSGCallback_V31`.
        /// </summary>
        private static bool Handle(int cmd, int userId, string ip, int port, string sn, IntPtr info)
        {
            if (enabled)
            {
                // Behaviour-analysis messages are named after their rule event, for example 8
                // gives the perimeter-intrusion name; every other command is named by
                // `GetAlarmTypeName`.
                int vcaEventType = GetVcaRuleEventType(cmd, info);
                string eventType = vcaEventType > 0 ? GetVcaRuleEventTypeName(vcaEventType) : GetAlarmTypeName(cmd);
                // Queries the database on every message: during an active work order the label is
                // the job-monitoring text instead of "<event> alarm".
                string messageType = me.IsJobTime() ? "作业盯控" : $"{eventType}报警";
                if (me.alarmers.ContainsKey(userId))
                {
                    try
                    {
                        // 0x4000 and 0x4012, which `GetAlarmTypeName` names motion detection and
                        // GIS upload, never pop up the hot video.
                        if (cmd != 0x4000 && cmd != 0x4012 && me.alarmers[userId].Chase && chaseEnabled)
                        {
                            me.mwnd.ShowHotVideo(me.alarmers[userId].CamId, userId, me.alarmers[userId].CamName);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.WriteLogEntry("Handle() 1.", e.Message);
                    }
                    // Face-snap messages are handled only within 300,000 ms (five minutes) of
                    // `faceSnapStart`; the first snap ever starts the window itself, and after it
                    // expires snaps are dropped until `HandleInvadeEvent` opens a new one.
                    if (cmd == 0x1112)
                    {
                        int now = Environment.TickCount;
                        if (me.faceSnapStart == 0 || (now - me.faceSnapStart) < 300000)
                        {
                            if (me.faceSnapStart == 0)
                            {
                                me.faceSnapStart = now;
                                Log.WriteLogEntry("Handle()", "开始5分钟的人脸抓拍处理.");
                            }
                            DateTime alarmTime = DateTime.Now;
                            string path = "";
                            if (info != IntPtr.Zero && me.SaveOneFace(userId, ip, port, info, alarmTime, out path) && path != "")
                            {
                                // Post-increment, so only the first face saved into a folder
                                // writes the monitoring record; backslashes in the folder are
                                // doubled for the text.
                                if (me.faceCount++ == 0)
                                {
                                    string messageContent = $"门禁人脸抓拍: 前端设备：{ip}:{port}，报警时间：{alarmTime.ToString("yyyy-MM-dd HH:mm:ss")}，目录：{me.faceDir.Replace("\\", "\\\\")}。";
                                    me.SaveJKData(userId, messageContent);
                                }
                                Log.WriteLogEntry("Handle()", "保存人脸成功,启动人脸比对线程");
                                // Matching and database checks run on a new thread, so the SDK
                                // callback returns without waiting for them.
                                new Thread(() => me.TryHandleFaceSnap(userId, ip, port, path, alarmTime)).Start();
                            }
                            else
                            {
                                Log.WriteLogEntry("Handle()", "保存人脸失败");
                            }
                        }
                    }
                    else
                    {
                        string msg = $"{messageType}: ({me.alarmers[userId].CamName} @{ip}:{port})";
                        // Motion-detection and GIS messages are neither logged nor shown, although
                        // the function still returns true for them.
                        if (cmd != 0x4000 && cmd != 0x4012)
                        {
                            Log.WriteLogEntry($"Handle(0x{cmd.ToString("x")}, {userId})", msg);
                            Monitor.MonitorCenter(msg);
                        }
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Starts recording on the first registered gate camera (-1 when there is none) into
        /// `faceDir\0.mp4`. It needs a non-empty `Init_wz` from the first gate camera; a value
        /// containing "|" also moves the camera first, and a failed move is ignored. Returns false
        /// when a recording is already running for that camera.
        /// </summary>
        private bool TryStartGateRecord(DateTime time)
        {
            int userId = alarmers.Keys.Where(k => alarmers[k].Gate).DefaultIfEmpty(-1).First();
            string initwz = AppState.CameraInfos.Find(c => c.Gate)?.Init_wz;
            Log.WriteLogEntry($"{nameof(TryStartGateRecord)}()", $"userId={userId}, init_wz={initwz}.");
            if (userId >= 0 && !string.IsNullOrEmpty(initwz))
            {
                try
                {
                    if(initwz.Contains("|"))
                    {
                        TaskRunner.CamMove(userId, initwz, false);
                    }
                }
                catch { }
                lock (alarmers[userId].locker)
                {
                    if (!recorders.ContainsKey(userId))
                    {
                        // 24849 is the event type that `StartRecord` and `StopRecord` treat as the
                        // gate recording: the fixed file name `0.mp4` and jklog id "0".
                        bool rst = StartRecord(userId, 24849, false, time);
                        if (rst)
                        {
                            Monitor.MonitorCenter("系统开始录像");
                            if (AppState.SiteIp != "")
                            {
                                if (AppState.SiteClients.Count > 0) AppState.server_cjzd.SendAll(CameraCommands.Combine_IP(AppState.localIP, Encoding.UTF8.GetBytes($"系统开始录像")));;
                            }
                        }
                        Log.WriteLogEntry($"{nameof(TryStartGateRecord)}()", $"started={rst}.");
                        return rst;
                    }
                }
            }
            return false;
        }

        private static void MSGCallback_V30(int cmd, ref CHCNetSDK.NET_DVR_ALARMER pAlarmer, IntPtr pAlarmInfo, uint dwBufLen, IntPtr pUser)
        {
            try
            {
                string ip = System.Text.Encoding.UTF8.GetString(pAlarmer.sDeviceIP).Trim().TrimEnd('\0');
                string sn = System.Text.Encoding.UTF8.GetString(pAlarmer.sSerialNumber).Trim().TrimEnd('\0');
                int port = pAlarmer.wLinkPort;

                if (!(port > 0 || !string.IsNullOrEmpty(ip)) || string.IsNullOrEmpty(sn))
                {
                    Log.WriteLogEntry("MSGCallback_V30()", $"得到的数据格式ip={ip},port={port},sn={sn}");
                    return;
                }
                else
                {
                    Handle(cmd, pAlarmer.lUserID, ip, port, sn, pAlarmInfo);
                }
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("MSGCallback_V30()", ex.Message);
            }
        }

        /// <summary>
        /// Device ip and serial arrive as fixed-size byte arrays padded with NUL characters, which
        /// are trimmed before use; any exception is logged and reported to the SDK as false.
        /// </summary>
        private static bool MSGCallback_V31(int cmd, ref CHCNetSDK.NET_DVR_ALARMER pAlarmer, IntPtr pAlarmInfo, uint dwBufLen, IntPtr pUser)
        {
            try
            {
                string ip = System.Text.Encoding.UTF8.GetString(pAlarmer.sDeviceIP).Trim().TrimEnd('\0');
                string sn = System.Text.Encoding.UTF8.GetString(pAlarmer.sSerialNumber).Trim().TrimEnd('\0');
                int port = pAlarmer.wLinkPort;
                return Handle(cmd, pAlarmer.lUserID, ip, port, sn, pAlarmInfo);
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("MSGCallback_V31()", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// True when the station has at least one `zyb` row whose qssj–zzsj range contains the
        /// current database time. A null or non-integer scalar gives false.
        /// </summary>
        bool IsJobTime()
        {
            string sql = $"select count(*) c0 from zyb where czId={AppState.StationId} and now() between qssj and zzsj ";
            object rst = DatabaseHelper.DBAPI.getSQLReturn(sql);
            return (rst is int || rst is long) && Convert.ToInt32(rst) > 0;
        }

        /// <summary>
        /// True when the trimmed, escaped person name is listed in `zyxb` for this station under a
        /// work order that is active now.
        /// </summary>
        bool IsAllowed(PersonnelRecord ry)
        {
            string sql = $" select count(*) c0 from zyxb a left join zyb b on a.zybh = b.zybh where a.czId={AppState.StationId} and '{MySqlHelper.EscapeString(ry.PersonName.Trim())}' = a.ryxm and now() between b.qssj and b.zzsj";
            object rst = DatabaseHelper.DBAPI.getSQLReturn(sql);
            return (rst is int || rst is long) && Convert.ToInt32(rst) > 0;
        }
        
        bool IsSuperintendent(PersonnelRecord ry)
        {
            // `sort_num` is each row's position inside its `zybh`, counted as rows with an id no
            // larger than its own. With ids 10, 11 and 12 in one order the positions are 1, 2 and
            // 3, so only the first two listed people of an active order count.
            string sql = $"select count(*) c1 from (select a.id, a.zybh, a.ryxm, a.sfzh, ifnull((select count(*) c0 from zyxb t where t.zybh=a.zybh and t.id <= a.id), 0) sort_num from zyxb a) as v left join zyb b on v.zybh = b.zybh where '{MySqlHelper.EscapeString(ry.PersonName.Trim())}' = v.ryxm and v.sort_num <= 2 and now() between b.qssj and b.zzsj";
            object rst = DatabaseHelper.DBAPI.getSQLReturn(sql);
            return Convert.ToInt32(rst) > 0;
        }

        /// <summary>
        /// True when an active work order for this station has `sfbj` null or 0; callers then skip
        /// the legality check and the alarm.
        /// </summary>
        bool IsAlarmOff()
        {
            string sql = $"select count(*) c0 from zyb where czId={AppState.StationId} and now() between qssj and zzsj and ifnull(sfbj,0)=0 ";
            object rst = DatabaseHelper.DBAPI.getSQLReturn(sql);
            bool rst0=false;
            if (Convert.ToInt16(rst) > 0)
                rst0= true;
            else
                rst0= false;
            return rst0;
        }

        /// <summary>
        /// Opens a real-play stream of channel 1 with stream type 1 and no callback, then records
        /// that handle; a negative handle gives false without touching `recorders`.
        /// </summary>
        private bool StartRecord(int userId, int eventType, bool jobTime, DateTime now)
        {
            var info = new CHCNetSDK.NET_DVR_PREVIEWINFO();
            info.dwStreamType = 1u;
            info.lChannel = 1;
            info.bBlocked = true;
            info.dwDisplayBufNum = 8u;
            int handler = CHCNetSDK.NET_DVR_RealPlay_V40(userId, ref info, null, IntPtr.Zero);
            return handler >= 0 && StartRecord(userId, eventType, jobTime, handler, now);
        }

        /// <summary>
        /// Gate recordings (24849) go to `faceDir\0.mp4`, all others to the dated video folder. A
        /// key frame is requested before saving begins. On success the recorder is stored and a
        /// jklog row is opened: SourceType 2 in job time, otherwise 1; zyId is the comma list of
        /// work orders active at `now`; Dir is the parent folder name; jkId is the file name
        /// without extension.
        /// </summary>
        private bool StartRecord(int userId, int eventType, bool jobTime, int handler, DateTime now)
        {
            string path = eventType == 24849 ? $"{this.faceDir}\\0.mp4" : this.GetVideoFilePath(userId, eventType, now);
            bool rst0 = CHCNetSDK.NET_DVR_MakeKeyFrame(userId, 1);
            bool rst1 = CHCNetSDK.NET_DVR_SaveRealData(handler, path);
            if (!rst1)
            {
                Log.WriteLogEntry("StartRecord().", "failed.");
                // Clears any earlier entry for this camera as well, so a failed start leaves no
                // recorder for the timer to stop.
                recorders.Remove(userId);
            }
            else
            {
                recorders[userId] = new RecorderInfo(handler, eventType, now);
                string dirName = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(path));
                string fileName = System.IO.Path.GetFileNameWithoutExtension(path);
                string sql = $"insert into jklog(SourceType, zyId, eventId, Dir, rw_qd_Time, czId, jkId) values({(jobTime?2:1)}, (select GROUP_CONCAT(id) AS name FROM zyb where '{now.ToString("yyyy-MM-dd HH:mm:ss")}' between qssj and zzsj), {eventType}, '{dirName}', now(), '{AppState.StationId}', '{fileName}')";
                int rst = DatabaseHelper.DBAPI.ExecuteSQL(sql);
            }
            string msg = (rst0 && rst1 != false) ? "" : MStationLib.CamGetLastErrMsg();
            return rst1;
        }

        /// <summary>
        /// Builds
        /// `&lt;FilePath&gt;\video\&lt;yyyyMMdd&gt;\&lt;CamId&gt;-&lt;eventType&gt;-&lt;HHmmss&gt;.mp4`.
        /// For camera 5 and event 2 the jkId becomes "5-2-" plus the time, which `StopRecord` later
        /// finds with the pattern "5-2-%". The user id must already be in `alarmers`.
        /// </summary>
        private string GetVideoFilePath(int userId, int eventType, DateTime time)
        {
            string date0 = time.ToString("yyyyMMdd");
            string date1 = time.ToString("HHmmss");
            string dir = $"{AppState.FilePath}\\video\\{date0}";
            string cid = alarmers[userId].CamId.ToString();
            return $"{dir}\\{cid}-{eventType}-{date1}.mp4";
        }

        /// <summary>
        /// Returns true when no recorder exists. Otherwise it stops saving and then the real play.
        /// Only when the play has stopped does it close the open jklog rows and drop the entry. If
        /// the stop fails, the entry stays with `Stopped` false and the timer tries again on its
        /// next tick.
        /// </summary>
        private bool StopRecord(int userId)
        {
            if (recorders.ContainsKey(userId))
            {
                string msg = "";
                bool rst1 = false;
                if (!recorders[userId].Stopped)
                {
                    CHCNetSDK.NET_DVR_StopSaveRealData(recorders[userId].Handler);
                    recorders[userId].Stopped = CHCNetSDK.NET_DVR_StopRealPlay(recorders[userId].Handler);
                    if (!recorders[userId].Stopped)
                    {
                        msg = MStationLib.CamGetLastErrMsg();
                    }
                    else
                    {
                        recorders[userId].Handler = -1;
                    }
                }
                bool rst0 = recorders[userId].Stopped;
                if (rst0)
                {
                    int cid = alarmers[userId].CamId;
                    int eid = recorders[userId].EventType;
                    // Gate recordings were logged with jkId "0", while others use the
                    // "<cid>-<eid>-" prefix, so the LIKE pattern matches how `StartRecord` wrote
                    // the row.
                    string jk = eid == 24849 ? "0" : $"{cid}-{eid}-%";
                    string sql = $"update jklog set rw_zz_Time=now() where eventId={eid} and rw_zz_Time is null and jkid like '{jk}'";
                    int n = DatabaseHelper.DBAPI.ExecuteSQL(sql);
                    rst1 = recorders.Remove(userId);
                }
                Log.WriteLogEntry($"StopRecord(uid={userId})", $"stopped={rst0},removed={rst1} {msg}");
                return rst0;
            }
            return true;
        }
        
        /// <summary>
        /// Runs on a timer thread every 900 ms. The keys are copied to a list first, because
        /// `StopRecord` removes entries while the loop runs.
        /// </summary>
        private void TimerAutoStopRecorder(object arg)
        {
            List<int> lst = recorders.Keys.ToList();
            foreach (int key in lst)
            {
                try
                {
                    if (alarmers[key].Gate || alarmers[key].Face)
                    {
                        int now = Environment.TickCount;
                        // Gate and face recordings end when the face-snap window has lasted
                        // 300,000 ms (five minutes), not 15 s; the name stands as written.
                        bool time15s = (now - this.faceSnapStart) >= 300000;
                        bool rst = time15s && StopRecord(key);
                        // Repeats on every tick after the window ends for as long as the recorder
                        // is still present; `TryUpdateZYLog` writes only while the folder is still
                        // unchecked.
                        if (time15s)
                        {
                            this.TryUpdateZYLog(this.faceDir);
                            this.TryAppendFaceMessage("结束门禁录像");
                        }
                        if (rst)
                        {
                            string msg = $"结束门禁录像{key}";
                            Monitor.MonitorCenter(msg);
                            if (AppState.SiteIp != "")
                            {
                                if (AppState.SiteClients.Count > 0) AppState.server_cjzd.SendAll(CameraCommands.Combine_IP(AppState.localIP, Encoding.UTF8.GetBytes(msg)));;
                            }
                        }
                    }
                    else if (alarmers[key].Chase)
                    {
                        // Chase recordings stop 20 seconds after they started, measured in
                        // wall-clock time from `RecorderInfo.Time`.
                        double elapsed = (DateTime.Now - recorders[key].Time).TotalSeconds;
                        bool rst = elapsed >= 20 && StopRecord(key);
                        if (rst)
                        {
                            string msg = $"结束录像{key}";
                            Monitor.MonitorCenter(msg);
                            if (AppState.SiteIp != "")
                            {
                                if (AppState.SiteClients.Count > 0) AppState.server_cjzd.SendAll(CameraCommands.Combine_IP(AppState.localIP, Encoding.UTF8.GetBytes(msg)));;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteLogEntry("TimerAutoStopRecorder()", ex.Message);
                }
            }
        }

        /// <summary>
        /// Reads the rule event type only for behaviour-analysis messages (0x1102); any other
        /// command gives -1, so the caller falls back to the command name.
        /// </summary>
        private static int GetVcaRuleEventType(int cmd, IntPtr data)
        {
            if (cmd == 0x1102) //行为分析信息
            {
                var info = (CHCNetSDK.NET_VCA_RULE_ALARM)Marshal.PtrToStructure(data, typeof(CHCNetSDK.NET_VCA_RULE_ALARM));
                return Convert.ToInt32(info.struRuleInfo.dwEventType);
            }
            return -1;
        }

        /// <summary>
        /// Known commands get a short name. Any other command gives its four-digit hex followed by
        /// the longer text from `GetAlarmMessage`, or by nothing: 0x5002 gives "5002" plus its
        /// text, and an unlisted command gives only the hex.
        /// </summary>
        private static string GetAlarmTypeName(int cmd)
        {
            switch (cmd)
            {
                case 0x4000: return "移动侦测";
                case 0x1103: return "客流量统计";
                case 0x3056: return "客流量统计";
                case 0x1112: return "人脸抓拍";
                case 0x2902: return "人脸比对";
                case 0x4010: return "人脸侦测";
                case 0x1102: return "行为分析";
                case 0x4012: return "GIS信息上传";
            }
            return cmd.ToString("X4") + GetAlarmMessage(cmd);
        }

        /// <summary>
        /// Each listed value is a single bit. An unlisted value gives eight hex digits; for example
        /// 262144 gives "00040000".
        /// </summary>
        private static string GetVcaRuleEventTypeName(int eventType)
        {
            switch (eventType)
            {
                case 1: return "穿越警戒面";
                case 2: return "进入区域";
                case 4: return "离开区域";
                case 8: return "周界入侵";
                case 16: return "徘徊";
                case 32: return "丢包捡包";
                case 64: return "停车";
                case 128: return "奔跑";
                case 256: return "人员聚集";
                case 512: return "剧烈运动";
                case 1024: return "攀高";
                case 2048: return "起身";
                case 4096: return "丢包";
                case 8192: return "捡包";
                case 16384: return "离岗";
                case 32768: return "尾随";
                case 65536: return "重点人员起身检测";
                case 131072: return "起立";
                case 524288: return "倒地";
                case 1048576: return "声强突变";
                case 2097152: return "折线攀高";
                case 4194304: return "如厕超时";
                case 8388608: return "场地滞留";
                case 16777216: return "折线警戒面";
                case 268435456: return "人靠近ATM";
                case 536870912: return "ATM操作超时";
                case 0x40000000: return "贴纸条";
            }
            return eventType.ToString("X8");
        }

        /// <summary>
        /// Descriptive text for a command; it returns an empty string for commands not listed.
        /// </summary>
        private static string GetAlarmMessage(int cmd)
        {
            switch (cmd)
            {
                case 0x1102:
                    return "行为分析信息";
                case 0x1103:
                    return "客流量统计报警信息";
                case 0x1107:
                    return "事件数据信息";
                case 0x1106:
                    return "人脸检测识别报警信息";
                case 0x1112:
                    return "人脸抓拍结果信息";
                case 0x112A:
                    return "人脸抓拍人员统计信息";
                case 0x2902:
                    return "人脸比对结果信息";
                case 0x4010:
                    return "人脸侦测报警信息";
                case 0x4011:
                    return "教师离开讲台报警";
                case 0x4014:
                    return "人员侦测信息";
                case 0x4993:
                    return "智能检测通用报警";
                case 0x6009:
                    return "ISAPI协议报警信息";
                case 0x4021:
                    return "AI开放平台接入视频检测报警信息";
                case 0x4022:
                    return "AI开放平台接入图片检测报警信息";
                case 0x4023:
                    return "AI开放平台接入轮询抓图检测报警信息";
                case 0x4024:
                    return "AI开放平台接入轮询视频检测报警信息";
                case 0x6120:
                    return "体征异常报警(Json数据结构)";
                case 0x6121:
                    return "高频人员检测报警(Json数据结构)";
                case 0x1116:
                    return "VQD报警信息";
                case 0x6000:
                    return "VQD诊断报警信息";
                case 0x1130:
                    return "场景变更报警信息";
                case 0x1131:
                    return "压线报警信息";
                case 0x1150:
                    return "声音报警信息";
                case 0x1151:
                    return "虚焦报警信息";
                case 0x6002:
                    return "开关灯检测报警信息";
                case 0x4008:
                    return "热度图报警信息";
                case 0x4991:
                    return "火点检测报警信息";
                case 0x4994:
                    return "人脸测温报警信息";
                case 0x5211:
                    return "温差报警信息";
                case 0x5212:
                    return "温度报警信息";
                case 0x4521:
                    return "船只检测报警信息";
                case 0x1100:
                    return "移动侦测、视频丢失、遮挡、IO信号量等报警信息(V3.0以下版本支持的设备)";
                case 0x4000:
                    return "移动侦测、视频丢失、遮挡、IO信号量等报警信息(V3.0以上版本支持的设备)";
                case 0x4007:
                    return "移动侦测、视频丢失、遮挡、IO信号量等报警信息，报警数据为可变长";
                case 0x4001:
                    return "混合型DVR、NVR等在IPC接入配置改变时的报警信息";
                case 0x4002:
                    return "混合型DVR、NVR等在IPC接入配置改变时的报警信息（扩展）";
                case 0x2820:
                    return "PIR报警、无线报警、呼救报警信息";
                case 0x4004:
                    return "CVR设备报警信息，由于通道值大于256而扩展";
                case 0x4009:
                    return "CVR设备报警信息扩展(增加报警信息子结构)";
                case 0x4005:
                    return "CVR外部报警信息";
                case 0x1500:
                    return "ATM交易信息";
                case 0x4006:
                    return "热备异常报警（N+1模式异常报警）信息";
                case 0x1152:
                    return "按钮按下报警信息(IP可视对讲主机)";
                case 0x5002:
                    return "门禁主机报警信息";
                case 0x5200:
                    return "门禁身份证刷卡信息";
                case 0x5201:
                    return "门禁通行人数信息";
                case 0x5000:
                    return "多屏控制器上传的报警信息";
                case 0x5011:
                    return "LCD屏幕报警信息";
                case 0x1132:
                    return "可视对讲事件记录信息";
            }
            return "";
        }

        /// <summary>
        /// Reloads this station's alarm devices, joined to their monitoring device for its name.
        /// Fields that do not parse become -1, and `disabled` is true for any nonzero or unparsable
        /// value. A query failure is logged and leaves the list as it was after `Clear`.
        /// </summary>
        private void Load_SGBJSB()
        {
            try
            {
                int num = 0;
                this.lstSGBJSB.Clear();
                string sql = $"select a.id, a.sbId, a.jksbId, a.ipdz, a.dkh, a.tdh, a.duration, a.cmd_on, a.cmd_off, a.mc, a.disabled, b.sbmc jksbmc  from sgbjsbb a inner join jksbb b on a.jksbId=b.id where a.czId={AppState.StationId}";
                DatabaseHelper.DBAPI.QueryEach(sql, sr =>
                {
                    this.lstSGBJSB.Add(new GateSoundLightAlarm
                    {
                        id = Convert.ToInt32(sr["id"].ToString()),
                        sbId = int.TryParse(sr["sbId"].ToString(), out num)?num:-1,
                        MonitorDeviceId = int.TryParse(sr["jksbId"].ToString(), out num)?num:-1,
                        IpAddress = sr["ipdz"].ToString(),
                        Port = int.TryParse(sr["dkh"].ToString(), out num)?num:-1,
                        ChannelNumber = int.TryParse(sr["tdh"].ToString(), out num)?num:-1,
                        duration = int.TryParse(sr["duration"].ToString(), out num)?num:-1,
                        cmd_on = sr["cmd_on"].ToString(),
                        cmd_off = sr["cmd_off"].ToString(),
                        MonitorDeviceName = sr["jksbmc"].ToString(),
                        disabled = (int.TryParse(sr["disabled"].ToString(), out num)?num:-1)!=0
                    });
                });
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("Load_MJBJSB()", ex.Message);
            }
        }

        private void StopAll_SGBJSB()
        {
            // Spaces are removed and letters upper-cased before hex decoding, so "a0 01" and
            // "A001" send the same bytes; each send failure is only logged by `TrySend`.
            this.lstSGBJSB.ForEach(sb => TrySend(sb.IpAddress, sb.Port, CameraCommands.Hex2Bytes(sb.cmd_off.Trim().Replace(" ", "").ToUpper())));
        }

        private bool IsGateAlarmerEvent(int userId, int cmd)
        {
            return me.alarmers.ContainsKey(userId) && me.lstSGBJSB.Exists(it => it.MonitorDeviceId == me.alarmers[userId].CamId) && (cmd == 0x1112 || cmd == 0x4010);
        }

        /// <summary>
        /// The id only changes the log text (`FaceDetecterProcedure` passes -1). The first device
        /// not marked disabled is fired, and nothing is sent when every device is disabled.
        /// </summary>
        private void StartGateAlarmer(int jksbId)
        {
            if (jksbId > 0)
            {
                Log.WriteLogEntry($"{nameof(StartGateAlarmer)}()", $"设备{jksbId}的人脸比对触发了一次门禁报警事件");
            }
            else
            {
                Log.WriteLogEntry($"{nameof(StartGateAlarmer)}()", "触发了一次门禁报警事件");
            }
            Monitor.MonitorCenter("触发了一次门禁报警事件");
            GateSoundLightAlarm sb = this.lstSGBJSB.Find(s => !s.disabled);
            if (sb != null)
            {
                StartGateAlarmer(sb);
            }
        }

        /// <summary>
        /// Sends the on command and, only if bytes were sent, sleeps `duration` seconds before the
        /// off command. The calling thread blocks for the whole pulse, which is why callers start
        /// it on its own thread.
        /// </summary>
        private void StartGateAlarmer(GateSoundLightAlarm sb)
        {
            byte[] cmdOn = CameraCommands.Hex2Bytes(sb.cmd_on.Trim().Replace(" ", "").ToUpper());
            byte[] cmdOff = CameraCommands.Hex2Bytes(sb.cmd_off.Trim().Replace(" ", "").ToUpper());
            int rst = TrySend(sb.IpAddress, sb.Port, cmdOn);
            Log.WriteLogEntry($"{nameof(StartGateAlarmer)}(sbid={sb.id}, cid={sb.MonitorDeviceId})", $"TrySend('{sb.IpAddress}:{sb.Port}', on)={rst}, {cmdOn}");
            if (rst > 0)
            {
                Monitor.MonitorCenter($"门禁声光报警器{sb.id}开启!!");
                Thread.Sleep(sb.duration * 1000);
                rst = TrySend(sb.IpAddress, sb.Port, cmdOff);
                Log.WriteLogEntry($"{nameof(StartGateAlarmer)}(sbid={sb.id}, cid={sb.MonitorDeviceId})", $"TrySend('{sb.IpAddress}:{sb.Port}', off)={rst}, {cmdOff}");
                if (rst >= 0)
                {
                    Monitor.MonitorCenter($"门禁声光报警器{sb.id}停止.");
                }
            }
        }

        /// <summary>
        /// Compares the socket's remote ip text and port; used to find the cached connection for a
        /// device.
        /// </summary>
        private static bool Match(Socket s, string ip, int port) => ((IPEndPoint)s.RemoteEndPoint).Address.ToString() == ip && ((IPEndPoint)s.RemoteEndPoint).Port == port;

        /// <summary>
        /// Returns the cached connected socket for the endpoint. A disconnected one is removed and
        /// closed, and a new TCP connection is made in its place. A failed connect throws to
        /// `TrySend`.
        /// </summary>
        private Socket GetOrCreateOneClient(string ip, int port)
        {
            bool hasOne = this.lstSGBJSBClient.Exists(s => Match(s, ip, port));
            if (hasOne)
            {
                Socket cli = this.lstSGBJSBClient.Find(s => Match(s, ip, port));
                if (cli.Connected)
                {
                    return cli;
                }
                else
                {
                    this.lstSGBJSBClient.Remove(cli);
                    try
                    {
                        cli.Close();
                    }
                    catch { }
                }
            }
            Socket sj = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            sj.Connect(ip, port);
            this.lstSGBJSBClient.Add(sj);
            return sj;
        }

        /// <summary>
        /// Returns the number of bytes sent, or -1 when the socket is not connected or the connect
        /// or send threw.
        /// </summary>
        private int TrySend(string ip, int port, byte[] data)
        {
            try
            {
                Socket cli = GetOrCreateOneClient(ip, port);
                int rst = cli.Connected ? cli.Send(data) : -1;
                return rst;
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry($"{nameof(TrySend)}()", ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Runs on its own thread for each saved face and always returns false. A recognised person
        /// is logged at most every two hours. Entry is legal if the person is on an active order or
        /// the folder is already checked. Otherwise, with alarms on, a 60-second watcher thread
        /// starts. Unknown faces follow the same branching once they are found to be new.
        /// </summary>
        private bool TryHandleFaceSnap(int userId, string ip, int port, string path, DateTime alarmTime)
        {
            try
            {
                int count = System.IO.Directory.GetFiles(faceDir, "*.jpg").Length;
                string msg = $"人脸抓拍结果: 前端设备：{ip}:{port}，报警时间：{alarmTime.ToString("yyyy-MM-dd HH:mm:ss")}，数量：{count}，目录：{faceDir}。";
                Log.WriteLogEntry("TryHandleFaceSnap()", msg);
                bool alarmOff = IsAlarmOff();
                float similarity = -1;
                PersonnelRecord ry = MatchOneFace(path, out similarity);
                Log.WriteLogEntry("TryHandleFaceSnap() MatchOneFace()", $"ry=({ry?.ID},{ry?.PersonName})");
                if (ry != null)
                {
                    this.SaveLogAndSendMessage(ry, alarmTime, similarity, msg);
                    bool allowed = this.IsAllowed(ry);
                    if (!faceDirIsChecked)
                    {
                        // Only the first superintendent match marks the folder checked and writes
                        // the legal result to `zy_log`; `sfbj` records whether alarms were on.
                        faceDirIsChecked = IsSuperintendent(ry);
                        if (faceDirIsChecked)
                        {
                            this.UpdateZYLog(faceDir, faceDirIsChecked, !alarmOff, $"{ry.Department}:{ry.PersonName}");
                        }
                    }
                    if (allowed || faceDirIsChecked)
                    {
                        msg = $"{ry.Department}:{ry.PersonName} 合法进入机械室。";
                    }
                    else if (alarmOff)
                    {
                        msg = $"{ry.Department}:{ry.PersonName} 进入机械室，本次进入将不作合法性检测。";
                    }
                    else
                    {
                        msg = $"{ry.Department}:{ry.PersonName} 进入机械室，正在检测进入合法性...";
                        new Thread(FaceDetecterProcedure).Start($"{ry.Department}:{ry.PersonName}");
                    }
                    this.TryAppendFaceMessage(msg);
                }
                else
                {
                    // An unknown face more than 0.8 similar to one already reported is ignored
                    // entirely: no message and no watcher.
                    bool exists = this.IsUnknownFaceExists(path);
                    if (!exists)
                    {
                        if (AppState.SiteIp != "")
                        {
                            // Sends the folder summary built at the start of this method, not the
                            // unknown-person text assigned below.
                            if (AppState.SiteClients.Count > 0) AppState.server_cjzd.SendAll(CameraCommands.Combine_IP(AppState.localIP, Encoding.UTF8.GetBytes(msg)));;
                        }
                        this.lstUnknownFace.Add(path);
                        string rygkID = System.IO.Path.GetFileName(path);
                        // A best score of at least 0.5 is shown as an upper bound, for example
                        // 0.65 gives "<=65.0%"; lower scores show nothing.
                        string sim = similarity >= 0.5 ? $" (相似度<={(similarity * 100).ToString("f1")}%) " : "";
                        if (faceDirIsChecked)
                        {
                            msg = $"未知人员{sim}合法进入机械室，保存为{rygkID}。";
                        }
                        else if (alarmOff)
                        {
                            msg = $"未知人员{sim}进入机械室，保存为{rygkID}，本次进入将不作合法性检测。";
                        }
                        else
                        {
                            msg = $"未知人员{sim}进入机械室，保存为{rygkID}，正在检测进入合法性...";
                            new Thread(FaceDetecterProcedure).Start(rygkID);
                        }
                        this.TryAppendFaceMessage(msg);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("TryHandleFaceSnap() Error!", ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Copies the face picture out of the snap result and saves it only if `IsFaceImg` accepts
        /// it. Returns true only when the image passed and a path came back; a zero length or null
        /// buffer gives false without saving.
        /// </summary>
        private bool SaveOneFace(int userId, string ip, int port, IntPtr alarmInfo, DateTime alarmTime, out string path)
        {
            path = "";
            var data = (CHCNetSDK.NET_VCA_FACESNAP_RESULT)Marshal.PtrToStructure(alarmInfo, typeof(CHCNetSDK.NET_VCA_FACESNAP_RESULT));
            if (data.dwFacePicLen != 0 && data.pBuffer1 != IntPtr.Zero)
            {
                int length = (int)data.dwFacePicLen;
                byte[] rgbFace = new byte[length];
                Marshal.Copy(data.pBuffer1, rgbFace, 0, length);
                var img = CameraCommands.BytesToImage(rgbFace);
                bool rst0 = CameraCommands.IsFaceImg(img);
                if (rst0)
                {
                    // Makes sure the folder exists and is under two hours old before saving, so a
                    // long window can switch folders partway through.
                    this.TryCreateFaceDir(alarmTime);
                    path = this.SaveOneFace(rgbFace, length, faceDir);
                }
                else
                {
                    Log.WriteLogEntry("SaveOneFace()", "人脸图像不合要求.");
                }
                return rst0 && !string.IsNullOrEmpty(path);
            }
            return false;
        }

        private void TryCreateFaceDir(DateTime time)
        {
            if (faceDir == "" || (Environment.TickCount - (int)faceDirCreationTime) > 7200000/*2 hours*/)
            {
                this.faceDir = $".\\pic\\{time.ToString("yyyyMMddHHmmss")}\\";
                this.faceDirCreationTime = Environment.TickCount;
                this.faceDirIsChecked = false;
                if (!System.IO.Directory.Exists(faceDir))
                {
                    faceCount = 0;
                    CameraCommands.CreateDirectory(faceDir);
                }
                this.CreateZYLog(time.ToString("yyyyMMddHHmmss"));
                this.TryShowFaceDirMessage(faceDir);
            }
        }

        /// <summary>
        /// Names the file after the number of jpgs already in the folder and steps upward up to 100
        /// times past names that exist. With three files it tries `3.jpg`, then `4.jpg`, and so on.
        /// Because `faceDir` ends with a backslash, the separator doubles, and the final `Replace`
        /// collapses it. Returns null if the file is missing after writing.
        /// </summary>
        private string SaveOneFace(byte[] data, int length, string dir)
        {
            int index = System.IO.Directory.Exists(dir) ? System.IO.Directory.GetFiles(dir, "*.jpg").Length : 0;
            string path = $"{dir}\\{index}.jpg";
            string fullPath = System.IO.Path.GetFullPath(path);
            for (int i = 0; i < 100; i++)
            {
                if (System.IO.File.Exists(fullPath))
                {
                    path = $"{dir}\\{++index}.jpg";
                    fullPath = System.IO.Path.GetFullPath(path);
                }
                else
                {
                    break;
                }
            }
            using (var fs = new System.IO.FileStream(fullPath, System.IO.FileMode.Create))
            {
                fs.Write(data, 0, length);
                fs.Close();
                fs.Dispose();
            }
            return System.IO.File.Exists(fullPath) ? path.Replace("\\\\", "\\") : null;
        }

        /// <summary>
        /// Scores the face against each personnel record whose picture file exists and returns the
        /// first one reaching 0.8 at once. Otherwise it returns the best one only if it is above
        /// 0.7. For scores 0.75 and 0.72 the first record is returned; for a best of 0.65 the
        /// result is null, but `similarity` still holds 0.65 for the caller's message.
        /// </summary>
        private PersonnelRecord MatchOneFace(string path, out float similarity)
        {
            string id = "-1";
            float bestSimilarity = -1;
            similarity = -1;
            IntPtr face0 = CameraCommands.StrToIntPtr(path);
            foreach (PersonnelRecord ry in mwnd.l_rygk)
            {
                if (System.IO.File.Exists(ry.str_Path))
                {
                    bestSimilarity = this.CompareOneFace(face0, ry);
                    if (bestSimilarity > similarity)
                    {
                        similarity = bestSimilarity;
                        id = ry.ID;
                    }
                    if (similarity >= 0.8f)
                    {
                        return ry;
                    }
                }
            }
            return similarity > 0.7 ? mwnd.l_rygk.Find(r => r.ID == id) : null;
        }

        /// <summary>
        /// Returns the SDK similarity when the compare succeeds. A value whose text is in exponent
        /// form, such as 1.2E-05, becomes -1, and an SDK error is logged and gives 0.
        /// </summary>
        private float CompareOneFace(IntPtr face0, PersonnelRecord ry)
        {
            IntPtr face1 = CameraCommands.StrToIntPtr(ry.str_Path);
            float similarity = 0;
            int ret = ASFFunctions.ASFFaceFeatureCompare(AppState.pImageEngine, face0, face1, ref similarity);
            if (ret == 0)
            {
                return similarity.ToString().Contains('E') ? -1 : similarity;
            }
            else
            {
                Log.WriteLogEntry("CompareOneFace()", ASFFunctions.GetErrorInfo(ret));
                return 0;
            }
        }

        /// <summary>
        /// `jrsj` holds the person's last logged entry time. An entry within two hours of it is not
        /// shown, sent or logged again; for example 1.5 h later is skipped and 2.5 h later is
        /// logged and moves `jrsj` forward.
        /// </summary>
        private void SaveLogAndSendMessage(PersonnelRecord ry, DateTime time, float similarity, string msg)
        {
            bool hasLog = !string.IsNullOrEmpty(ry.jrsj) &&
                (time - Convert.ToDateTime(ry.jrsj)).TotalHours <= 2;
            if (!hasLog)
            {
                string test = $"{ry.Department}:{ry.PersonName}(相似度：{(similarity * 100).ToString("f1")}%) 于{time.ToString("yyyy-MM-dd HH:mm:ss")} 进入机械室.";
                Monitor.MonitorCenter(test);
                if (AppState.SiteIp != "" && AppState.SiteClients.Count>0)
                {
                    AppState.server_cjzd.SendAll(CameraCommands.Combine_IP(AppState.localIP, Encoding.UTF8.GetBytes(msg)));;
                }
                CameraCommands.saveLog(1, "查看", "jksbb", test, 0);
                ry.jrsj = time.ToString("yyyy-MM-dd HH:mm:ss");
            }
        }

        /// <summary>
        /// Returns true when the face scores above 0.8 against any unknown face reported earlier.
        /// </summary>
        private bool IsUnknownFaceExists(string path)
        {
            IntPtr face0 = CameraCommands.StrToIntPtr(path);
            for (int i = 0; i < lstUnknownFace.Count; i++)
            {
                IntPtr face1 = CameraCommands.StrToIntPtr(lstUnknownFace[i]);
                float similarity = 0;
                int ret = ArcSoftFace.SDKUtil.ASFFunctions.ASFFaceFeatureCompare(AppState.pImageEngine, face0, face1, ref similarity);
                if (similarity > 0.8)
                {
                    return true;
                }
            }
            return false;
        }

        private void SaveJKData(int userId, string msg)
        {
            try
            {
                int cid = this.alarmers.ContainsKey(userId) ? this.alarmers[userId].CamId : -1;
                // `faceDir` ends with a backslash, so it is removed first; otherwise `GetFileName`
                // would return an empty string instead of the timestamp folder name.
                string dirName = this.faceDir.EndsWith("\\") ? System.IO.Path.GetFileName(this.faceDir.Substring(0, this.faceDir.Length - 1)) : System.IO.Path.GetFileName(this.faceDir);
                Log.WriteLogEntry("SaveJKData()", $"dirName={dirName}");
                me.mwnd.SaveJKData(
                    cid.ToString(),
                    msg,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    dirName);
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("SaveJKData()", ex.Message);
            }
        }

        /// <summary>
        /// Shows the new folder on the monitor and in the face panel; a UI failure is logged rather
        /// than thrown into the face-handling path.
        /// </summary>
        private void TryShowFaceDirMessage(string dir)
        {
            try
            {
                string test = $"创建了新的抓拍目录{dir}.";
                Monitor.MonitorCenter(test);
                test = $"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")} 作业记录开始，创建了保存路径{dir}。";
                Log.WriteLogEntry("TryShowFaceDirMessage()", test);
                mwnd.ShowFaceMessage(test);
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("TryShowFaceDirMessage()", ex.Message);
            }
        }

        private void TryAppendFaceMessage(string msg)
        {
            try
            {
                mwnd.AppendFaceMessage(msg);
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("TryAppendFaceMessage()", ex.Message);
            }
        }

        /// <summary>
        /// Polls once a second for up to 60 seconds for `faceDirIsChecked` to turn true, that is,
        /// for a superintendent to be recognised in this folder. If one is recognised 12 seconds
        /// in, the entry is reported legal at the next poll. On timeout it reports illegal entry
        /// and fires the alarm device on a new thread.
        /// </summary>
        private void FaceDetecterProcedure(object arg)
        {
            int start = Environment.TickCount;
            string thisName = arg.ToString();
            while (true)
            {
                if ((Environment.TickCount - start) > 60000)
                {
                    TryAppendFaceMessage($"{thisName}检测结果为非法进入。");
                    new Thread(() => me.StartGateAlarmer(-1)).Start();
                    break;
                }
                Thread.Sleep(1000);
                if (faceDirIsChecked)
                {
                    string msg = $"{thisName}检测结果为合法进入。";
                    TryAppendFaceMessage(msg);
                    break;
                }
            }
        }

        /// <summary>
        /// 创建ZY_log记录
        /// </summary>
        private bool CreateZYLog(string dirName)
        {
            try
            {
                // Writes one row per new folder. MySQL returns one row even when no order is
                // active, with `zybh` null, which later makes the detail text read "no work
                // order". `zt` starts at 0.
                string sql = $"insert into zy_log(DirName, zybh, czId, zt) select '{dirName}' c0, GROUP_CONCAT(DISTINCT zybh ORDER BY id SEPARATOR ',') zybh, {AppState.StationId} c2, 0 c3 from zyb where now() between qssj and zzsj;";
                return DatabaseHelper.DBAPI.ExecuteSQL(sql) > 0;
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("CreateZYLog()", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 更新验证结果
        /// </summary>
        private bool UpdateZYLog(string dir, bool allowed, bool alarm, string name)
        {
            try
            {
                // With a trailing backslash, `GetDirectoryName` drops it and `GetFileName` gives
                // the timestamp folder, matching the `DirName` that `CreateZYLog` wrote.
                string dirName = dir.EndsWith("\\") ? System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(dir)) : System.IO.Path.GetFileName(dir);
                string sdetail = "(人员)进入机械室，本次进入(有|无)工单, (不)合法。";
                // The template's placeholders are filled in two places: the person and the "not"
                // part here, and the has/has-not work-order part in SQL from whether the row's
                // `zybh` is null.
                sdetail = name==null ? sdetail.Replace("(人员)", "未知人员") : sdetail.Replace("(人员)", $"{name}等人");
                sdetail = allowed ? sdetail.Replace("(不)", "") : sdetail.Replace("(不)", "不");
                string sql = $"update zy_log set sfhf={(allowed ? 1 : 0)}, sfbj={(alarm ? 1 : 0)}, detail=replace('{MySqlHelper.EscapeString(sdetail)}', '(有|无)', case when zybh is null then '无' else '有' end) where DirName='{dirName}' and czId={AppState.StationId} ";
                return DatabaseHelper.DBAPI.ExecuteSQL(sql) > 0;
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("UpdateZYLog()", ex.Message);
                return false;
            }
        }

        private bool TryUpdateZYLog(string dir)
        {
            try
            {
                // Writes the illegal result only while no superintendent has been recognised for
                // the folder, and returns false otherwise; `sfbj` is 1 when alarms are on.
                if (!faceDirIsChecked)
                {
                    string dirName = dir.EndsWith("\\") ? System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(dir)) : System.IO.Path.GetFileName(dir);
                    string sdetail = $"有人员进入机械室，本次进入(有|无)工单, 不合法。";
                    bool alarm = !IsAlarmOff();
                    string sql = $"update zy_log set sfhf=0, sfbj={(alarm ? 1 : 0)}, detail=replace('{sdetail}', '(有|无)', case when zybh is null then '无' else '有' end) where DirName='{dirName}' and czId={AppState.StationId} ";
                    return DatabaseHelper.DBAPI.ExecuteSQL(sql) > 0;
                }
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("TryUpdateZYLog()", ex.Message);
            }
            return false;
        }
    }
}
