/*
 * Runs a monitoring task for this station. Run(rwid) loads the task's rows from rwb, rwxb, jcdwb
 * and jksbb in xh order and hands them to the private Run. The private Run logs in to each camera
 * once per stretch of consecutive rows that use it, records its preview to a numbered mp4, moves
 * it to each row's position and saves a JPEG. At the end it writes a jkLog row plus detail rows in
 * one batch, and merges or converts the clips on a background thread. When AppState.SwitchPulseMs
 * is 0, relay units tied to each camera are switched through dk_Control and reset through
 * dk_Init_xt and dk_SendAll. The static IsRunning flag makes overlapping Run calls return at once,
 * and Stop sets a flag that the loop checks between rows.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace fenriFen
{
    class TaskRunner
    {
        /// <summary>
        /// Raised at the end of each Run(rwid) that actually ran, after IsRunning is cleared. The
        /// sender is the text "rwid,rwjhId" and the args are null; for example, Run(7) raises it
        /// with "7,-1".
        /// </summary>
        public static event EventHandler DoneEvent;
        bool stoping = false;
        /// <summary>
        /// Static slot for the first TaskRunner constructed; later constructors leave it unchanged,
        /// so Instance returns that first object, or null before any exists.
        /// </summary>
        static TaskRunner me = null;
        public TaskRunner()
        {
            me = me ?? this;
        }
        public static TaskRunner Instance { get { return me; } }
        /// <summary>
        /// Shared by all instances. Run(rwid) sets it and resets it after the try/catch, so a
        /// failed query or run still releases it.
        /// </summary>
        public static bool IsRunning = false;
        /// <summary>
        /// rwjhId is used only in DoneEvent's sender text. A call made while IsRunning is true does
        /// nothing, and does not raise DoneEvent either.
        /// </summary>
        public void Run(int rwid, int rwjhId = -1)
        {
            if (!IsRunning)
            {
                try
                {

                    Log.WriteLogEntry(string.Format("TaskRunner.Run({0})", rwid), "Start..");
                    IsRunning = true;
                    // Cleared here because the previous run left it true; otherwise this run would
                    // stop after its first row.
                    stoping = false;
                    // Disabled for the whole run and re-enabled below, whether or not the run
                    // threw.
                    AlarmHelper.DisableChase();
                    List<TaskInfo> lstRWXX = new List<TaskInfo>();
                    // Selects only rows of task rwid for AppState.StationId, ordered by xh so that
                    // positions are visited in sequence. jksbb.wzxx_h comes back as Init_wz, the
                    // position a camera is sent back to when the run leaves it.
                    string sql = "select c.Id as rwid,a.wzId,xh, b.dwmc, b.jcdxmc, b.data, d.IPdz,d.zh,d.mm,d.dkh,d.ObjectId,d.sbmc as sxtmc,d.wzmc,d.wzxx_h as Init_wz,b.sxtId \r\n    from rwb c INNER JOIN rwxb a ON c.rwId = a.rwId \r\n    INNER JOIN jcdwb b ON a.wzId = b.id \r\n    INNER JOIN jksbb d ON b.sxtId = d.Id " + string.Format(
                         " where c.Id = {0} and a.czId ={1} order by xh", rwid, AppState.StationId);
                    int tols = DatabaseHelper.DBAPI.QueryEach(sql, sr => lstRWXX.Add(CreateRWXX(sr)));
                    // tols is the count QueryEach returns. When it is 0 the private Run is
                    // skipped, but the cleanup, Monitor message, log entry and DoneEvent below
                    // still happen.
                    if (tols > 0)
                    {
                        Log.WriteLogEntry(string.Format("TaskRunner.Run({0})", rwid), string.Format("list.count={0}", tols));
                        Run(rwid, lstRWXX);
                    }
                    Log.WriteLogEntry(string.Format("TaskRunner.Run({0})", rwid), "end.");
                }
                catch (Exception ex)
                {
                    Log.WriteLogEntry("TaskRunner.Run()", ex.Message);
                }
                IsRunning = false;
                stoping = true;
                AlarmHelper.EnableChase();
                // A separate try, so that a failure in the notification, the logging or a
                // DoneEvent handler is logged instead of escaping Run. DoneEvent is raised only
                // when it has handlers.
                try
                {
                    Monitor.MonitorCenter("任务执行完毕！");
                    CameraCommands.saveLog(1, "执行任务", "jkLog", "执行任务" + rwid.ToString(), 0);
                    if (DoneEvent != null)
                    {
                        DoneEvent(string.Format("{0},{1}", rwid, rwjhId), null);
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteLogEntry("TaskRunner.Run()", ex.Message);
                }
            }

        }
        /// <summary>
        /// wz holds three '|'-separated values that are passed as text to PtzSet, for example
        /// "10|20|1"; any further parts are ignored. With wait, the position is read back until it
        /// matches, stops changing, or the poll limit is reached. Exceptions are logged and
        /// swallowed.
        /// </summary>
        public static void CamMove(int m_userId, string wz, bool wait)
        {
            try
            {
                string[] lst = wz.Split('|');
                // A negative user id or fewer than three parts skips the move without logging
                // anything.
                if (m_userId >= 0 && lst.Length >= 3)
                {
                    CameraCommands.PtzSet(m_userId, lst[0], lst[1], lst[2]);
                    if (wait)
                    {
                        int j = 12;
                        // p1, t1 and l1 hold the previous reading. Because they start empty, a
                        // PtzGet that leaves all three values empty ends the loop on the first
                        // read.
                        string p = "", t = "", l = "", p1 = "", t1 = "", l1 = "";
                        while (p != lst[0] || t != lst[1] || l != lst[2])
                        {
                            CameraCommands.PtzGet(m_userId, ref p, ref t, ref l);
                            // Stops as soon as the target is reached, or when two consecutive
                            // readings are equal wherever the camera is.
                            if ((p == lst[0] && t == lst[1] && l == lst[2]) || (p == p1 && t == t1 && l == l1)) { break; }
                            p1 = p;
                            t1 = t;
                            l1 = l;
                            Thread.Sleep(1000);
                            // j is tested before it is decremented from 12, so at most 13 readings
                            // and 13 one-second pauses occur before giving up.
                            if (j-- <= 0) { break; }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("CamMove()", ex.Message);
            }
        }
        /// <summary>
        /// Reads jcdwb row dwid and, through a left join, its camera's login details. It then logs
        /// in, sends data as a move without waiting, pauses 1 s and logs out. Returns true only
        /// when the row exists and the login succeeded.
        /// </summary>
        public bool Target(int dwid)
        {
            string errinfo = "";
            string sql = string.Format(
                "select a.id, a.dwmc, a.sxtId, a.data, b.zh, b.mm, b.ipdz, b.dkh from jcdwb a left join jksbb b on a.sxtId = b.id where a.id={0} limit 1",
                dwid);
            string zh = "", mm = "", ip = "", data = "";
            int port = 0;
            try
            {
                int tols = DatabaseHelper.DBAPI.QueryEach(sql, sr =>
                {
                    zh = sr["zh"].ToString().Trim();
                    mm = sr["mm"].ToString().Trim();
                    ip = sr["ipdz"].ToString().Trim();
                    // For a point with no matching camera the joined dkh is empty, so this
                    // conversion throws and Target returns false through the catch.
                    port = Convert.ToInt32(sr["dkh"].ToString());
                    data = sr["data"].ToString().Trim();
                });

                if (tols > 0)
                {

                    int lpUserId = MStationLib.CamLogin(ip, port, zh, mm, out errinfo);
                    if (lpUserId >= 0)
                    {
                        CamMove(lpUserId, data, false);
                        // Logout follows a fixed one-second pause rather than waiting for the
                        // camera to reach the position.
                        Thread.Sleep(1000);
                        MStationLib.CamLogout(lpUserId, out errinfo);
                    }
                    return lpUserId >= 0;
                }
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry(string.Format("Target({0})", dwid), ex.Message);
            }
            return false;
        }
        /// <summary>
        /// Follows the same login, move, pause and logout sequence as Target, but for camera sxtid
        /// and its wzxx_h position. There is no try/catch here, so query, conversion or login
        /// exceptions reach the caller. With no matching row it returns false.
        /// </summary>
        public bool GoHome(int sxtid)
        {
            string errinfo = "";
            string sql = string.Format(
                "select a.zh, a.mm, a.ipdz, a.dkh, a.wzxx_h from jksbb a where id={0} limit 1",
                sxtid);
            string zh = "", mm = "", ip = "", data = "";
            int port = 0;
            int tols = DatabaseHelper.DBAPI.QueryEach(sql, sr =>
            {
                zh = sr["zh"].ToString().Trim();
                mm = sr["mm"].ToString().Trim();
                ip = sr["ipdz"].ToString().Trim();
                port = Convert.ToInt32(sr["dkh"].ToString());
                data = sr["wzxx_h"].ToString().Trim();
            });
            if (tols > 0)
            {

                int lpUserId = MStationLib.CamLogin(ip, port, zh, mm, out errinfo);
                if (lpUserId >= 0)
                {
                    CamMove(lpUserId, data, false);
                    Thread.Sleep(1000);
                    MStationLib.CamLogout(lpUserId, out errinfo);
                }
                return lpUserId >= 0;
            }
            else
                return false;
        }

        /// <summary>
        /// Only raises the flag. The run loop sees it after finishing the current row, or right
        /// after logging out when switching cameras. The run then still writes its records, resets
        /// the relays and starts the video job.
        /// </summary>
        public void Stop()
        {
            stoping = true;
        }

        /// <summary>
        /// Copies every column as trimmed text except xh. xh is parsed into SeqNo as Int16, which
        /// throws when it is not a number in that range. testTime and picName start empty.
        /// </summary>
        TaskInfo CreateRWXX(MySql.Data.MySqlClient.MySqlDataReader sr)
        {
            TaskInfo rwxx0 = new TaskInfo();
            rwxx0.TaskId = sr["rwid"].ToString().Trim();
            rwxx0.ipdz = sr["IPdz"].ToString().Trim();
            rwxx0.zh = sr["zh"].ToString().Trim();
            rwxx0.mm = sr["mm"].ToString().Trim();
            rwxx0.dkh = sr["dkh"].ToString().Trim();
            rwxx0.wzId = sr["wzId"].ToString().Trim();
            rwxx0.UnitName = sr["dwmc"].ToString().Trim();
            rwxx0.jcdxmc = sr["jcdxmc"].ToString().Trim();
            rwxx0.data = sr["data"].ToString().Trim();
            rwxx0.Init_wz = sr["Init_wz"].ToString().Trim();
            rwxx0.ObjectId = sr["ObjectId"].ToString().Trim();
            rwxx0.sxtmc = sr["sxtmc"].ToString().Trim();
            rwxx0.sxtwz = sr["wzmc"].ToString().Trim();
            rwxx0.SeqNo = Convert.ToInt16(sr["xh"].ToString().Trim());
            rwxx0.CameraId = sr["sxtId"].ToString().Trim();
            rwxx0.testTime = "";
            rwxx0.picName = "";
            return rwxx0;
        }

        /// <summary>
        /// Returns the l_dklb list object itself (not a copy) of the first AppState.CameraInfos
        /// entry whose sxtId matches. When nothing matches, or on any exception, it returns a new
        /// empty list.
        /// </summary>
        public List<int> GetRelayIds(string sxtId)
        {
            List<int> ls = new List<int>();
            try
            {
                for (int i = 0; i < AppState.CameraInfos.Count; i++)
                {
                    if (sxtId == AppState.CameraInfos[i].sxtId)
                    {
                        ls = AppState.CameraInfos[i].l_dklb;
                        break;
                    }
                }
            }
            catch
            {
            }
            return ls;
        }
        /// <summary>
        /// 获取调电库单元
        /// </summary>
        public List<SwitchDevice> GetRelayDevices(List<int> l_dkId)
        {
            // Keeps the order of l_dkId and adds, for each id, the first SwitchDevice whose ID
            // parses to it. Ids with no match are skipped, and a repeated id adds its device
            // again. If an ID fails to parse, the devices gathered so far are returned.
            List<SwitchDevice> l_dk = new List<SwitchDevice>();
            try
            {
                for (int i = 0; i < l_dkId.Count; i++)
                {
                    for (int j = 0; j < AppState.SwitchDevices.Count; j++)
                    {
                        if (l_dkId[i] == Convert.ToInt32(AppState.SwitchDevices[j].ID))
                        {
                            l_dk.Add(AppState.SwitchDevices[j]);
                            break;
                        }
                    }
                }
            }
            catch
            {
            }
            return l_dk;
        }
        /// <summary>
        /// Sends one output frame to dksb. The value o is derived from status, SwitchPulseMs, and
        /// whether the unit's q_ipdz equals its IpAddress. With SwitchPulseMs 0, a unit whose
        /// q_ipdz equals its IpAddress gets true for status 1 and false for status 0, and any other
        /// unit gets the opposite. Values other than 0 and 1 invert both cases. Mode 1 sends
        /// nothing, and every exception is swallowed.
        /// </summary>
        public void dk_Control(SwitchDevice dksb, int status)
        {
            try
            {
                if (AppState.SwitchPulseMs == 1)
                    return;
                TcpClient tcp = null;
                string ip = dksb.IpAddress;
                string tdh = dksb.ChannelNo;
                string q_ip = dksb.q_ipdz;
                string q_tdh = dksb.q_tdh;

                // The connection is looked up by the unit's IpAddress in AppState.l_tcp_dksb; when
                // none is found, nothing is sent.
                tcp = CameraCommands.getTCP(AppState.l_tcp_dksb, ip);
                bool o = false;
                if (tcp != null)
                {
                    if (status == 0)
                    {
                        if (AppState.SwitchPulseMs == 0)
                        {
                            if (q_ip == ip)
                                o = false;
                            else
                                o = true;
                        }
                        else
                        {
                            if (q_ip == ip)
                                o = true;
                            else
                                o = false;
                        }
                        // ChannelNo must parse as Int16; otherwise the exception is swallowed and
                        // no frame goes out.
                        byte[] buffer1 = DoCommandFrames.WriteDO(Convert.ToInt16(tdh), o);
                        AppState.server_dksb.Send(tcp, buffer1);
                    }
                    else
                    {
                        if (AppState.SwitchPulseMs == 0)
                        {
                            if (q_ip == ip)
                                o = true; //关闭主同调电库单元继续影响对应的切同调电库单元
                            else
                                o = false;
                        }
                        else
                        {//关闭切同调电库单元继续影响对应的主同调电库单元
                            if (q_ip == ip)
                                o = false;
                            else
                                o = true;
                        }
                        byte[] buffer1 = DoCommandFrames.WriteDO(Convert.ToInt16(tdh), o);
                        AppState.server_dksb.Send(tcp, buffer1);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Works through the rows in order, with currSXTId and m_userId tracking the camera
        /// currently logged in. A camera change first closes out the old camera: it returns to its
        /// Init_wz, recording stops, unneeded relay units are switched off in mode 0, the preview
        /// stops and the session logs out. The new camera's units are then switched on, and it is
        /// logged in and recorded. Each row then moves the camera, waits 1.5 s and captures a JPEG.
        /// </summary>
        void Run(int rwid, List<TaskInfo> list)
        {
            // The folder name is rwid, a dash, and the start time to the minute (yyyyMMddHHmm),
            // under FilePath\rwjl. All images and clips of the run are stored there.
            string dirName = string.Format("{0}-{1}", rwid, DateTime.Now.ToString("yyyyMMddHHmm"));
            CameraCommands.CreateDirectory(AppState.FilePath + "\\rwjl\\" + dirName + "\\");
            List<string> l_File = new List<string>();//存放处理过的视频
            List<string> lstSQL = new List<string>();
            // This single id links every jkLog_Detail row of the run to the one jkLog row added
            // after the loop.
            string newJKId = CameraCommands.GetGuid();
            if (list.Count > 0)
            {
                string qdtime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                string currSXTId = "";
                string currWZ = "";
                int m_userId = -1;
                int playID = -1;
                string errinfo = "";
                // Counts login attempts, so each camera stretch gets its own clip name (1.mp4,
                // 2.mp4, and so on). It also increments when login or recording fails, so clip
                // numbers can have gaps.
                int video_num = 0;
                CHCNetSDK.NET_DVR_USER_LOGIN_INFO struLoginInfo = new CHCNetSDK.NET_DVR_USER_LOGIN_INFO();
                CHCNetSDK.NET_DVR_DEVICEINFO_V40 struDeviceInfoV40 = new CHCNetSDK.NET_DVR_DEVICEINFO_V40();
                for (int i = 0; i < list.Count; i++)
                {
                    List<SwitchDevice> l_dk = new List<SwitchDevice>();
                    // Relay units are looked up only in mode 0; in any other mode l_dk stays empty
                    // and the loop touches no relay.
                    if (AppState.SwitchPulseMs == 0)
                    {
                        l_dk = GetRelayDevices(GetRelayIds(list[i].CameraId));
                    }
                    // Also true on the first row, since currSXTId starts empty; the steps inside
                    // then find nothing to close. The opening block below uses the same test,
                    // because currSXTId still names the previous camera until after the move.
                    if (currSXTId != list[i].CameraId)
                    {
                        // Sends the previous camera back to its Init_wz without waiting, but only
                        // when that value contains '|'.
                        if (m_userId >= 0 && currWZ.Contains('|'))
                        {
                            CamMove(m_userId, currWZ, false);
                        }
                        if (playID >= 0)
                        {
                            //关闭录像机回放
                            CameraCommands.StopRecord(playID);
                        }
                        if (currSXTId != "")
                        {
                            if (AppState.SwitchPulseMs == 0)
                            {
                                List<SwitchDevice> l_dk_Old = new List<SwitchDevice>();

                                l_dk_Old = GetRelayDevices(GetRelayIds(currSXTId));
                                List<SwitchDevice> l_dk_New = new List<SwitchDevice>();//获取需要关闭的调电库
                                // Only old units that the new camera does not use go into l_dk_New
                                // to be switched off. Shared units are removed from l_dk, so they
                                // are neither switched off nor switched on again. For old {A, B}
                                // and new {B, C}, A is switched off, B stays as it is, and only C
                                // is switched on. When the new camera has no units, all old units
                                // are switched off.
                                if (l_dk.Count > 0)
                                {//获取需要关闭的调电库
                                    for (int j = 0; j < l_dk_Old.Count; j++)
                                    {
                                        if (!l_dk.Contains(l_dk_Old[j]))
                                            l_dk_New.Add(l_dk_Old[j]);
                                        else//任务创建2个摄像头引用同一个调电库时，会发生删掉第二个时调电库重复删掉一个的情况
                                        {
                                            l_dk.Remove(l_dk_Old[j]);
                                        }
                                    }
                                }
                                else
                                    l_dk_New = l_dk_Old;
                                if (l_dk_New.Count > 0)
                                {
                                    //调电控制
                                    /*****************控制调电库的关闭***********************************/
                                    foreach (SwitchDevice dksb in l_dk_New)
                                    {
                                        dk_Control(dksb, 0);
                                        // Successive frames are spaced 100 ms apart.
                                        System.Threading.Thread.Sleep(100);
                                    }
                                }
                            }
                        }
                        // The old session is closed before logging in again. A pending Stop is
                        // honoured here, after logout and before the next camera is touched.
                        if (m_userId > -1)
                        {
                            if (playID > -1)
                            {
                                CameraCommands.StopPreview(playID);
                                playID = -1;
                            }
                            CameraCommands.Logout(m_userId);
                            m_userId = -1;
                            if (stoping) { break; }
                        }
                    }
                    //打开切同调电库
                    if (currSXTId == "" || currSXTId != list[i].CameraId)
                    {
                        if (AppState.SwitchPulseMs == 0)
                        {
                            /*******************控制调电库打开********************************/
                            //打开切同调电库
                            if (l_dk.Count > 0)
                            {
                                foreach (SwitchDevice dksb in l_dk)
                                {
                                    dk_Control(dksb, 1);
                                    System.Threading.Thread.Sleep(100);
                                }
                                // Waits one extra second after the last unit is switched on before
                                // attempting the login.
                                System.Threading.Thread.Sleep(1000);
                            }
                        }
                        bool isSucceed = false;//视频获取标识
                        video_num += 1;
                        isSucceed = CameraCommands.Login(ref m_userId, list[i].ipdz, list[i].zh,
                                list[i].mm, list[i].dkh, ref struLoginInfo, ref struDeviceInfoV40);
                        if (isSucceed && m_userId >= 0)
                        {
                            // 在开始录像前先调用实况预览
                            if (playID < 0)
                            {
                                // playID was reset to -1 at logout, so each camera session starts
                                // its own preview. If the preview fails, no recording is
                                // attempted.
                                playID = MStationLib.CamStartPreview(m_userId, 1, 0, IntPtr.Zero, out errinfo);
                            }
                            isSucceed = playID >= 0 && CameraCommands.StartRecord(m_userId, playID, AppState.FilePath + "\\rwjl\\" + dirName + "\\" + video_num.ToString() + ".mp4", 1);
                            // Only clips whose recording started are queued for merging or
                            // conversion.
                            if (isSucceed)
                            {
                                l_File.Add(AppState.FilePath + "\\rwjl\\" + dirName + "\\" + video_num.ToString() + ".mp4");
                            }
                        }
                    }
                    // The row's position is applied only when data contains '|'. The move waits
                    // for arrival through CamMove's polling.
                    if (m_userId >= 0 && list[i].data.Trim().Contains('|'))
                    {
                        CamMove(m_userId, list[i].data.Trim(), true);
                    }
                    // Kept so the next row can detect a camera change and send this camera back to
                    // Init_wz.
                    currSXTId = list[i].CameraId;
                    currWZ = list[i].Init_wz;
                    Thread.Sleep(1500);
                    if (m_userId >= 0)
                    {
                        // The name is SeqNo-jcdxmc-UnitName.jpg, with '?' and '*' turned into
                        // spaces and '|', '/', '\' and ':' turned into dashes. For example, SeqNo
                        // 3, jcdxmc "A/B" and UnitName "C:1" give "3-A-B-C-1.jpg".
                        string fileName = string.Format("{0}-{1}-{2}.jpg", list[i].SeqNo, list[i].jcdxmc, list[i].UnitName).Replace('?', ' ').Replace('*', ' ');
                        "|/\\:".ToList<char>().ForEach(c => { fileName = fileName.Replace(c, '-'); });
                        string mc = string.Format("{0}\\rwjl\\{1}\\{2}", AppState.FilePath, dirName, fileName);
                        bool captureResult = CameraCommands.CaptureJPEG(m_userId, mc, 1);
                        // A detail row is added for every row handled while logged in; FileName is
                        // left empty when the capture failed.
                        string sql0 = "INSERT INTO jkLog_Detail (jklogID,wzId,XH,rw_qd_Time,czId,FileName) VALUES" +
                                                    string.Format("('{0}', '{1}', {2}, '{3}', {4}, '{5}')",
                                                            newJKId, MySql.Data.MySqlClient.MySqlHelper.EscapeString(list[i].wzId), list[i].SeqNo,
                                                            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), AppState.StationId, captureResult ? MySql.Data.MySqlClient.MySqlHelper.EscapeString(fileName) : "");
                        lstSQL.Add(sql0);
                    }
                    // Checked after each row's capture, so a Stop never cuts a row short.
                    if (stoping) { break; }
                }
                //关闭录像机回放
                CameraCommands.StopRecord(playID);
                string ztime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // The summary row is appended last, after the last camera's recording was stopped
                // above. The whole list then goes to transactionOp in one call.
                lstSQL.Add("Insert into jkLog (jkId,rwId,DIR,rw_qd_Time,rw_zz_Time,czId) VALUES ('" + newJKId + "'," + rwid + ",'" + dirName + "','" + qdtime + "','" + ztime + "'," + AppState.StationId + ")");
                DatabaseHelper.DBAPI.transactionOp(lstSQL);
                // At the end of a mode 0 run, dk_Init_xt with kg 2 sends state 1 to addresses in
                // AppState.Ips that are not in QueryIps. Then every unit whose IpAddress equals
                // its q_ipdz gets false on its own channel.
                if (AppState.SwitchPulseMs == 0)
                {
                    //任务结束，初始化调电库状态
                    dk_Init_xt(AppState.Ips, AppState.QueryIps, 0, 2);
                    for (int i = 0; i < AppState.SwitchDevices.Count; i++)
                    {
                        if (AppState.SwitchDevices[i].IpAddress == AppState.SwitchDevices[i].q_ipdz)
                        {
                            // Each unit's send is wrapped separately, so a missing connection or a
                            // bad ChannelNo on one unit does not stop the rest.
                            TcpClient tcpdk = new TcpClient();
                            tcpdk = CameraCommands.getTCP(AppState.l_tcp_dksb, AppState.SwitchDevices[i].IpAddress);
                            try
                            {
                                byte[] dk_buffer = DoCommandFrames.WriteDO(Convert.ToInt16(AppState.SwitchDevices[i].ChannelNo), false);
                                AppState.server_dksb.Send(tcpdk, dk_buffer);
                            }
                            catch
                            {
                            }
                        }

                    }
                }
                //合并视频
                if (l_File.Count > 1)
                {
                    //视频合并
                    Thread CombineMp = new Thread(() => { CombineMp4(l_File, AppState.FilePath + "\\rwjl\\" + dirName + "\\" + "0.mp4"); });
                    // Both jobs write 0.mp4 in the run's folder on a background thread, so Run
                    // returns and DoneEvent fires before the video is ready. With no clips, no job
                    // is started.
                    CombineMp.IsBackground = true;
                    CombineMp.Start();
                }
                else if (l_File.Count == 1)
                {
                    //视频转换
                    Thread zhvideo = new Thread(() => { ConvertSingleClip(l_File, AppState.FilePath + "\\rwjl\\" + dirName + "\\" + "0.mp4"); });
                    zhvideo.IsBackground = true;
                    zhvideo.Start();
                }
                // The last camera is sent back to Init_wz without waiting, then its preview is
                // stopped and it is logged out. This also covers a Stop that broke out in the
                // middle of a stretch.
                if (m_userId >= 0)
                {
                    CamMove(m_userId, currWZ, false);
                    if (playID > -1)
                    {
                        CameraCommands.StopPreview(playID);
                        playID = -1;
                    }
                    CameraCommands.Logout(m_userId);
                    m_userId = -1;
                }
            }
        }

        /// <summary>
        /// Sends a state to relay controllers by address. Each address gets its own background
        /// thread running dk_SendAll with "ip|state", and the mode is then stored in
        /// AppState.SwitchPulseMs. An ms other than 0 or 1 sends nothing and leaves the mode
        /// unchanged. Exceptions are swallowed.
        /// </summary>
        public void dk_Init_xt(List<string> l_IP, List<string> l_q_IP, int ms, int kg = 0)
        {
            try
            {

                // Mode 0: addresses in l_IP but not in l_q_IP get state 1 when kg is 0 or 2, and
                // state 0 otherwise. After 300 ms, every l_q_IP address gets state 1 when kg is 0
                // or 1, and nothing for any other kg. Duplicates are not removed. For example,
                // Run's call with kg 2 reaches only the l_IP-only addresses.
                if (ms == 0)
                {
                    if (l_IP.Count > 0)
                    {
                        for (int i = 0; i < l_IP.Count; i++)
                        {
                            if (l_q_IP.Contains(l_IP[i]))
                            {
                                continue;
                            }
                            else
                            {
                                Thread sendXTdk = new Thread(new ParameterizedThreadStart(dk_SendAll));
                                sendXTdk.IsBackground = true;
                                if (kg == 0 || kg == 2)
                                    sendXTdk.Start(l_IP[i] + "|1");
                                else
                                    sendXTdk.Start(l_IP[i] + "|0");
                            }

                        }

                    }
                    // These pauses only space out thread starts; they do not wait for any frame to
                    // be sent.
                    Thread.Sleep(300);
                    if (l_q_IP.Count > 0)
                    {
                        for (int i = 0; i < l_q_IP.Count; i++)
                        {
                            Thread sendXTdk = new Thread(new ParameterizedThreadStart(dk_SendAll));
                            sendXTdk.IsBackground = true;
                            if (kg == 0)
                                sendXTdk.Start(l_q_IP[i] + "|1");
                            else if (kg == 1)
                            {
                                sendXTdk.Start(l_q_IP[i] + "|1");
                            }
                        }
                    }
                    AppState.SwitchPulseMs = 0;
                }
                // Mode 1: distinct l_q_IP addresses get state 0 first. After 200 ms, distinct l_IP
                // addresses get state 0 when kg is 0 or 1.
                if (ms == 1)
                {
                    if (l_q_IP.Count > 0)
                    {
                        l_q_IP = l_q_IP.Distinct().ToList();
                        for (int i = 0; i < l_q_IP.Count; i++)
                        {
                            Thread sendXTdk = new Thread(new ParameterizedThreadStart(dk_SendAll));
                            sendXTdk.IsBackground = true;
                            sendXTdk.Start(l_q_IP[i] + "|0");
                        }
                    }
                    System.Threading.Thread.Sleep(200);
                    if (l_IP.Count > 0)
                    {
                        l_IP = l_IP.Distinct().ToList();
                        for (int i = 0; i < l_IP.Count; i++)
                        {
                            Thread sendXTdk = new Thread(new ParameterizedThreadStart(dk_SendAll));
                            sendXTdk.IsBackground = true;
                            if (kg == 0)
                                sendXTdk.Start(l_IP[i] + "|0");
                            else if (kg == 1)
                                sendXTdk.Start(l_IP[i] + "|0");
                        }
                    }
                    AppState.SwitchPulseMs = 1;
                }

            }
            catch
            {
            }
        }

        /// <summary>
        /// args is "ip|kg". Only the first connection whose remote address equals ip, or ends with
        /// ':' followed by it, gets the frame. With no match nothing is sent.
        /// </summary>
        private void dk_SendAll(object args)
        {
            try
            {
                // An argument without '|' throws on l_args[1], which is swallowed, so nothing is
                // sent.
                string[] l_args = args.ToString().Trim().Split('|');
                string ip = l_args[0];
                string kg = l_args[1];
                foreach (TcpClient tcpdk in AppState.l_tcp_dksb)
                {
                    // The EndsWith test also matches an IPv4-mapped IPv6 address such as "::ffff:"
                    // followed by the IPv4 text.
                    if (((IPEndPoint)tcpdk.Client.RemoteEndPoint).Address.ToString().Trim() == ip || ((IPEndPoint)tcpdk.Client.RemoteEndPoint).Address.ToString().EndsWith(":" + ip))
                    {
                        // The 10-byte frame is seven fixed bytes, then an eighth byte of 0xFF when
                        // kg is "1" and 0x00 otherwise, then the CRC of those eight bytes.
                        byte[] SendByte = new byte[10];
                        int SendLength = 0;
                        SendByte[SendLength++] = 0xFE;
                        SendByte[SendLength++] = 0x0F;
                        SendByte[SendLength++] = 0x00;
                        SendByte[SendLength++] = 0x00;
                        SendByte[SendLength++] = 0x00;
                        SendByte[SendLength++] = 0x04;
                        SendByte[SendLength++] = 0x01;
                        if (kg == "1")
                            SendByte[SendLength++] = 0xFF;
                        else
                            SendByte[SendLength++] = 0x00;
                        // The CRC is stored low byte first, filling the array exactly.
                        ushort crci = CameraCommands.CalculateCrc(SendByte, SendLength);
                        SendByte[SendLength++] = (byte)(crci & 0xFF);
                        SendByte[SendLength++] = (byte)(crci >> 8);
                        AppState.server_dksb.Send(tcpdk, SendByte);
                        break;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// 单个mp4对象格式转换
        /// </summary>
        public static void ConvertSingleClip(List<string> l_str, string outFile)
        {
            try
            {

                // Re-encodes only l_str[0] to H.264 video in outFile, using ffmpeg options; -y
                // overwrites an existing file. An empty list throws, and the exception is logged.
                string ffAg = " -y -i \"" + l_str[0] + "\" -vcodec h264 \"" + outFile + "\"";
                CameraCommands.CombineMp4WithoutTxt(ffAg);
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("zhMp4()", ex.Message);
            }
        }
        /// <summary>
        /// 视频合并
        /// </summary>
        /// <param name="l_str">所有需要合并的视频名称</param>
        public static void CombineMp4(List<string> l_str, string outFile)
        {
            // Concatenates the clips in list order in two passes. First, each x.mp4 is remuxed
            // without re-encoding into x.ts (MPEG-TS, via h264_mp4toannexb). Then the .ts files
            // are joined with the concat: input into outFile, copying streams and applying
            // aac_adtstoasc. Afterwards, the .ts files are deleted where they exist.
            try
            {

                string ffAr = "";
                for (int i = 0; i < l_str.Count; i++)
                {
                    if (ffAr == "")
                    {
                        // ffAr becomes the '|'-joined list of .ts names; for example, clips
                        // "d\1.mp4" and "d\2.mp4" give "d\1.ts|d\2.ts".
                        ffAr = l_str[i].Replace(".mp4", ".ts");
                    }
                    else
                        ffAr += "|" + l_str[i].Replace(".mp4", ".ts");
                    string ffArg = " -y -i \"" + l_str[i] + "\" -vcodec copy -acodec copy -vbsf h264_mp4toannexb -f mpegts \"" + l_str[i].Replace(".mp4", "") + ".ts\"";
                    CameraCommands.CombineMp4WithoutTxt(ffArg);

                }
                string ffAg = " -y -i \"concat:" + ffAr + "\" -acodec copy -vcodec copy -absf aac_adtstoasc \"" + outFile + "\"";
                CameraCommands.CombineMp4WithoutTxt(ffAg);
                for (int i = 0; i < l_str.Count; i++)
                {
                    if (File.Exists(l_str[i].Replace(".mp4", ".ts")))
                    {
                        File.Delete(l_str[i].Replace(".mp4", ".ts"));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("zhMp4()", ex.Message);
            }
        }

    }
}
