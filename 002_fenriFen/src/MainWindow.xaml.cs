/*
 * Once loaded, the window shows only the menu entries granted to the user and loads the station's
 * devices from MySQL into AppState and its own lists. It then starts one TCP server per device
 * port plus OpenServer, alarm handling and two timers. The 30-second timer runs due inspection
 * plans, opens and closes work windows and refreshes the alarm count; the 3-second timer replaces
 * the latest sensor readings in AppState. Its queries go through Db, which opens a connection per
 * call and binds @cz to the station. Closing the window stops the timers and helpers and ends the
 * process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows;
using MySql.Data.MySqlClient;

namespace fenriFen
{
    /// <summary>
    /// Main screen (opened by Frm_Login when the station has a drawing): a menu of the screens the
    /// user may see, one Frame, and the services the program runs by itself.
    /// </summary>
    public partial class MainWindow : DevExpress.Xpf.Core.DXWindow
    {
        /// <summary>
        /// Receives each datagram from the dksb port server with the sender's IP; the handler is
        /// attached in DXWindow_Loaded.
        /// </summary>
        public DengKongHelper DKHelper = new DengKongHelper();
        /// <summary>监测设备 of the station (jcsbb)</summary>
        public List<InspectionDevice> l_jcsb = new List<InspectionDevice>();
        /// <summary>人员 of the station (rygkb); str_Path is the photo written to a file for face matching</summary>
        public List<PersonnelRecord> l_rygk = new List<PersonnelRecord>();

        /// <summary>
        /// Kept for the window's life: each 运行日志 click shows this same page, while pages other than
        /// 首页 are rebuilt on each click.
        /// </summary>
        readonly UC_Log ucLog = new UC_Log();
        Page_Main pageMain;
        readonly Schedule schedule = new Schedule();
        /// <summary>
        /// A second StartServer call for a port reuses its server and adds another ClientConnected
        /// handler, so both handlers run for each connection.
        /// </summary>
        readonly Dictionary<int, AsyncTcpServer> servers = new Dictionary<int, AsyncTcpServer>();
        AlarmHelper alarmHelper;
        OpenServer openServer;
        Frm_HotVideo hotVideo;
        /// <summary>
        /// System.Threading timers: ticks run on pool threads, not the UI thread, and a tick may
        /// start while a long previous one is still running.
        /// </summary>
        Timer timer;
        Timer readingTimer;

        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each stage has its own try, so a failure is logged and the next stage still runs: menu
        /// rights, LoadData, port servers, OpenServer, TaskRunner with AlarmHelper and the timer,
        /// the alarm count, then the first page.
        /// </summary>
        private void DXWindow_Loaded(object sender, RoutedEventArgs e)
        {
            AppState.isFirstLoad = true;
            // Same match as page_xtgl: a module is granted when its name occurs in gnmk.
            string gnmk = AppState.FunctionModules ?? "";
            // With FunctionModules null or empty every entry collapses, and no first page opens at
            // the end.
            foreach (FrameworkElement b in menu.Children)
                b.Visibility = gnmk.IndexOf(b.Tag.ToString()) >= 0 ? Visibility.Visible : Visibility.Collapsed;
            try
            {
                // If the first query in LoadData throws, the readings timer never starts; a later
                // failure keeps whatever was assigned before it.
                LoadData();
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("LoadData()", ex.Message);
            }
            try
            {
                // The same list object goes to AppState and to the server's connect handler.
                // StartServer logs its own Start failures and returns the server, so one busy port
                // does not skip the later ones.
                AppState.server_jcsb = StartServer(AppState.port_jcsb, AppState.l_tcp_jcsb = new List<TcpClient>());
                AppState.server_dksb = StartServer(AppState.port_dkcb, AppState.l_tcp_dksb = new List<TcpClient>());
                AppState.server_dksb.DatagramReceived += (s, d) => DKHelper.ReceiveData(((IPEndPoint)d.TcpClient.Client.RemoteEndPoint).Address.ToString(), d.Datagram);
                AppState.server_ktsb = StartServer(AppState.port_ktsb, AppState.l_tcp_ktsb = new List<TcpClient>());
                // No list: only the newest client is kept, as AppState.DataClient. If port_sjsb
                // equals port_cdsb, their shared server runs both handlers, so a client there also
                // joins l_tcp_cdsb.
                AppState.server_sjsb = StartServer(AppState.port_sjsb, null);
                AppState.server_cdsb = StartServer(AppState.port_cdsb, AppState.l_tcp_cdsb = new List<TcpClient>());
                AppState.server_cjzd = StartServer(AppState.port_cjzd, AppState.SiteClients = new List<TcpClient>());
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("MainWindow.DXWindow_Loaded()", ex.Message);
            }
            try
            {
                openServer = new OpenServer(AppState.port_open);
                // Each open event is logged with its IP and code, then passed to alarmHelper as an
                // intrusion.
                openServer.RunHandler += (ip, code) => { Log.WriteLogEntry("OpenServer", $"{ip}: {code}"); alarmHelper.HandleInvadeEvent(); };
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry($"OpenServer({AppState.port_open})", ex.Message);
            }
            try
            {
                new TaskRunner();
                alarmHelper = new AlarmHelper(this);
                // A background thread lets loading go on and does not keep the process alive; the
                // try inside matters because an exception escaping a thread ends the process.
                new Thread(() => { try { alarmHelper.StartAll(); } catch (Exception ex) { Log.WriteLogEntry("AlarmHelper.StartAll()", ex.Message); } }) { IsBackground = true }.Start();
                // First tick after 10 s, then every 30 s.
                timer = new Timer(Schedule_Tick, null, 10000, 30000);
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("MainWindow.DXWindow_Loaded()", ex.Message);
            }
            Initdata();
            // Opens the first visible entry except 报警信息, which opens a window rather than a page;
            // Menu_Click reads only sender.
            FrameworkElement first = menu.Children.OfType<FrameworkElement>().FirstOrDefault(b => b.Visibility == Visibility.Visible && b != b_bj);
            if (first != null) Menu_Click(first, null);
        }

        private void DXWindow_Closed(object sender, EventArgs e)
        {
            try
            {
                timer?.Dispose();
                readingTimer?.Dispose();
                alarmHelper?.StopAll();
                hotVideo?.CloseAll();
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("MainWindow.DXWindow_Closed()", ex.Message);
            }
            // Ends the process, including any foreground threads and listening servers; the
            // cleanup above is guarded, so a failure there still gets here.
            Environment.Exit(0);
        }

        private void Menu_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // An unmatched Tag does nothing; 报警信息 opens a new non-modal window on every click.
                switch (((FrameworkElement)sender).Tag.ToString())
                {
                    case "首页": page_dl.Navigate(pageMain = pageMain ?? new Page_Main(this)); break;
                    case "智能巡检": page_dl.Navigate(new norrifen.Page_norrifen("")); break;
                    case "任务管理": page_dl.Navigate(new rwgl.Page_rwgl(page_dl)); break;
                    case "人员管控": page_dl.Navigate(new Personnel.Page_rygk()); break;
                    case "成端监测": page_dl.Navigate(new CDJC.Page_CDJC()); break;
                    case "动环系统": page_dl.Navigate(new DHXT.Page_dhxt(this)); break;
                    case "运行日志": page_dl.Navigate(ucLog); break;
                    case "系统管理": page_dl.Navigate(new Page_xtgl()); break;
                    case "报警信息": new Frm_Police_View(this).Show(); break;
                }
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("Menu_Click()", ex.Message);
            }
        }

        /// <summary>
        /// Shows the number of undisposed alarms, i.e. the rows Frm_Police_View lists. Any thread.
        /// </summary>
        public void Initdata()
        {
            try
            {
                // Adds both tables' records of this station with PoliceRankID above 1 and
                // DisposeStatus 0, with null counting as 0: 3 sensor alarms and 2 camera alarms
                // show 报警信息(5).
                int n = Db(c => Convert.ToInt32(c.ExecuteScalar()),
                    "select (select count(*) from jcsb_recordtest where ifnull(PoliceRankID,0) > 1 and ifnull(DisposeStatus,0) = 0 and czId = @cz)" +
                    " + (select count(*) from jksb_recordtest where ifnull(PoliceRankID,0) > 1 and ifnull(DisposeStatus,0) = 0 and czId = @cz)");
                // Invoke waits for the UI thread, or runs at once when already on it, so timer
                // threads can call Initdata.
                Dispatcher.Invoke(() => b_bj.Content = $"报警信息({n})");
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("Initdata()", ex.Message);
            }
        }

        public void dk_Init_xt(List<string> l_IP, List<string> l_q_IP, int ms, int kg)
        {
            TaskRunner.Instance.dk_Init_xt(l_IP, l_q_IP, ms, kg);
        }

        public void ShowHotVideo(int camId, int userId, string name)
        {
            // One window serves every camera: each call shows it and switches it to camId, on the
            // UI thread.
            Dispatcher.Invoke(() =>
            {
                hotVideo = hotVideo ?? new Frm_HotVideo();
                hotVideo.Show();
                hotVideo.Update(camId, userId, name);
            });
        }

        public void ShowFaceMessage(string msg)
        {
            Dispatcher.Invoke(() => t_face.Text = msg);
        }

        public void AppendFaceMessage(string msg)
        {
            Dispatcher.Invoke(() => { t_face.AppendText("\r\n" + msg); t_face.ScrollToEnd(); });
        }

        /// <summary>
        /// Stores a gate/face event as an alarm of camera camId; Frm_JK_Police_View shows the
        /// pictures under .\pic\dirName.
        /// </summary>
        public void SaveJKData(string camId, string msg, string time, string dirName)
        {
            // PoliceRankID 3 and DisposeStatus 0 match the Initdata filter, so the count refreshed
            // next rises by one.
            Db(c => c.ExecuteNonQuery(),
                "insert into jksb_recordtest(TestTime, jcsbId, ViewStatus, PoliceRankID, DisposeStatus, czId, PoliceDetails, DirName) values(@p0, @p1, 0, 3, 0, @cz, @p2, @p3)",
                time, camId, msg, dirName);
            Initdata();
        }

        /// <summary>
        /// Every 30 s: resets/expires plans, runs one due plan unless the user turned automatic
        /// inspection off, opens and closes work windows (zyb.zyzt 1/2), refreshes the alarm count.
        /// </summary>
        private void Schedule_Tick(object state)
        {
            try
            {
                schedule.Do_Expire();
                // No plan starts while TaskRunner is running or while the settings contain
                // 禁用自动巡检=是; null settings count as empty. Work windows below are handled either
                // way.
                bool auto = !TaskRunner.IsRunning && !(AppState.u_settings ?? "").Contains("禁用自动巡检=是");
                Schedule.PlanEntry jh = auto ? schedule.GetRWJHBegin() : null;
                if (jh != null)
                {
                    // ifnull makes a first run count 1; after Run returns, the row is reset with
                    // an end time.
                    Db(c => c.ExecuteNonQuery(), "update rwjhb set zxzt=1, zjzxcs=ifnull(zjzxcs,0)+1, zjqdsj=now() where ID=@p0", jh.ID);
                    Monitor.MonitorCenter($"执行计划任务：{jh.rwmc}");
                    TaskRunner.Instance.Run(jh.rwId, jh.ID);
                    Db(c => c.ExecuteNonQuery(), "update rwjhb set zxzt=0, zjjssj=now() where ID=@p0", jh.ID);
                }
                foreach (Schedule.DetaineeWindow zy in schedule.GetZYDKBegin())
                {
                    // zyzt becomes 1 when a work window opens and 2 when it closes.
                    Db(c => c.ExecuteNonQuery(), "update zyb set zyzt=1 where ID=@p0", zy.ID);
                    Monitor.MonitorCenter($"作业盯控开始：{zy.zybh} {zy.zyxm}");
                }
                foreach (Schedule.DetaineeWindow zy in schedule.GetZYDKEnd())
                {
                    Db(c => c.ExecuteNonQuery(), "update zyb set zyzt=2 where ID=@p0", zy.ID);
                    Monitor.MonitorCenter($"作业盯控结束：{zy.zybh} {zy.zyxm}");
                }
                Initdata();
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("Schedule_Tick()", ex.Message);
            }
        }

        /// <summary>
        /// Loads the station's devices into AppState and this window; nothing else fills them.
        /// </summary>
        private void LoadData()
        {
            l_jcsb = Query("select a.ID, a.sbmc, a.wzmc, (select csmc from whb_cslx where sbId = a.sbId limit 1) csmc from jcsbb a where a.czId = @cz",
                r => new InspectionDevice { ID = S(r, "ID"), DeviceName = S(r, "sbmc"), wzmc = S(r, "wzmc"), csmc = S(r, "csmc") });
            // Due time 0: the first load starts at once on a pool thread while LoadData goes on.
            readingTimer = new Timer(LoadReadings, null, 0, 3000);
            List<Tuple<string, int>> links = Query("select jkId, dkId from jk_dk_zb", r => Tuple.Create(S(r, "jkId"), N(r, "dkId")));
            // The kind goes by the device type's name (whb_sb.sbmc), infrared also by the camera's name.
            AppState.CameraInfos = Query("select a.*, b.sbmc sblx from jksbb a left join whb_sb b on a.sbId = b.ID where a.czId = @cz order by a.pxh", r => new CameraInfo
            {
                sxtId = S(r, "ID"), CameraName = S(r, "sbmc"), IpAddress = S(r, "ipdz"), PortNo = S(r, "dkh"), Account = S(r, "zh"), Password = S(r, "mm"),
                yxj = N(r, "yxj"), sbId = N(r, "sbId"), ObjectId = S(r, "ObjectId"), Init_wz = S(r, "wzxx_h"), Init_cz_wz = S(r, "wzxx_v"),
                IR = S(r, "sbmc").IndexOf("红外") >= 0 || S(r, "sblx").IndexOf("红外") >= 0,
                Face = S(r, "sblx").IndexOf("人脸") >= 0, Gate = S(r, "sblx").IndexOf("门禁") >= 0, kjg_ipdz = S(r, "kjgIP")
            });
            // Each camera gets the dkId values linked to its ID, or an empty list.
            AppState.CameraInfos.ForEach(c => c.l_dklb = links.Where(l => l.Item1 == c.sxtId).Select(l => l.Item2).ToList());
            // Only infrared cameras are listed. A non-numeric port becomes 0; KJG_ID is the ID of
            // the camera whose IpAddress equals this one's kjgIP, e.g. 7, or -1 when none matches.
            AppState.l_IRNetCam = AppState.CameraInfos.Where(c => c.IR).Select(c => new IRNetCam
            {
                ID = Convert.ToInt32(c.sxtId), dev = new DeviceCfg { devname = c.CameraName, devip = c.IpAddress, usr = c.Account, pwd = c.Password, port = int.TryParse(c.PortNo, out int port) ? port : 0 },
                ObjectId = c.ObjectId, typeId = c.sbId, KJG_ID = Convert.ToInt32(AppState.CameraInfos.Find(k => k.IpAddress == c.kjg_ipdz)?.sxtId ?? "-1")
            }).ToList();
            AppState.has_IRNET = AppState.l_IRNetCam.Count > 0;
            AppState.SwitchDevices = Query("select * from dksbb where czId = @cz", r => new SwitchDevice
            {
                ID = S(r, "ID"), DeviceType = S(r, "sbId"), PositivePole = S(r, "szp"), NegativePole = S(r, "szl"), IpAddress = S(r, "ipdz"), ChannelNo = S(r, "tdh"), BoardNo = S(r, "dzh"), ObjectId = S(r, "ObjectId"), q_ipdz = S(r, "q_ipdz"), q_tdh = S(r, "q_tdh")
            });
            AppState.Ips = AppState.SwitchDevices.Select(d => d.IpAddress).Distinct().ToList();
            // A null q_ipdz reads as empty through S and is dropped here.
            AppState.QueryIps = AppState.SwitchDevices.Select(d => d.q_ipdz).Where(ip => ip != "").Distinct().ToList();
            AppState.ControlDevices = Query("select * from ktsbb where czId = @cz", r => new RelayDevice { ID = S(r, "ID"), DeviceName = S(r, "sbmc"), ChannelNo = N(r, "tdh") });
            AppState.MeasureDevices = Query("select * from cdsbb where czId = @cz", r => new MeasureDevice { ID = S(r, "ID"), sbmc = S(r, "sbmc"), wzmc = S(r, "wzmc") });

            string dir = $"{AppState.FilePath}\\rygk";
            System.IO.Directory.CreateDirectory(dir);
            l_rygk = Query("select ID, ryxm, ssbm, rytx from rygkb where czId = @cz", r =>
            {
                var ry = new PersonnelRecord { ID = S(r, "ID"), PersonName = S(r, "ryxm"), Department = S(r, "ssbm"), str_Path = $"{dir}\\{S(r, "ID")}.jpg" };
                // Rewrites the file on each load. A null photo is DBNull, not byte[], so no file
                // is written, though str_Path is still set.
                if (r["rytx"] is byte[] photo) System.IO.File.WriteAllBytes(ry.str_Path, photo);
                return ry;
            });
        }

        /// <summary>
        /// Every 3 s: the newest jcsb_recordtest row of each sensor of the station, keyed by jcsbb.ID,
        /// as values with the units of whb_cslx (the home page's panel) and as the record (the pop-up).
        /// </summary>
        private void LoadReadings(object state)
        {
            // On any failure, e.g. an unreachable database, the previous dictionaries stay until a
            // later tick succeeds.
            try
            {
                // csdw lists the units of the type's parameters in ID order, paired with sz1 and sz2.
                var rows = Query("select a.*, (select group_concat(csdw order by ID) from whb_cslx where sbId = b.sbId) csdw from jcsbb b" +
                    " join jcsb_recordtest a on a.ID = (select ID from jcsb_recordtest where jcsbId = b.ID order by TestTime desc, ID desc limit 1) where b.czId = @cz", r => Tuple.Create(new JC_TestRecord
                {
                    ID = S(r, "ID"), TestTime = S(r, "TestTime"), jcsbId = S(r, "jcsbId"), ViewStatus = S(r, "ViewStatus"), TestTypeId = S(r, "TestTypeId"), PoliceRankID = S(r, "PoliceRankID"),
                    DisposeStatus = S(r, "DisposeStatus"), bz = S(r, "bz"), czId = S(r, "czId"), IsSend = S(r, "IsSend"), PoliceDetails = S(r, "PoliceDetails"),
                    sz1 = S(r, "sz1"), MAX_sz1 = S(r, "MAX_sz1"), MIN_sz1 = S(r, "MIN_sz1"), sz2 = S(r, "sz2"), MAX_sz2 = S(r, "MAX_sz2"), MIN_sz2 = S(r, "MIN_sz2")
                }, S(r, "csdw").Split(',')));
                // New dictionaries replace the old ones whole, so a reader never sees one half filled.
                AppState.dictJCSBReading = rows.ToDictionary(t => Convert.ToInt32(t.Item1.jcsbId), t => t.Item2.Length > 1 ? $"{t.Item1.sz1} {t.Item2[0]}, {t.Item1.sz2} {t.Item2[1]}" : $"{t.Item1.sz1} {t.Item2[0]}");
                // Units pair with values by position: sz1 21.5, sz2 60 and csdw ℃,% give 21.5 ℃,
                // 60 %. One unit shows sz1 only, and a null csdw leaves sz1 and a trailing space.
                // Sensors with no record are absent from both dictionaries.
                AppState.dictJCTestData = rows.ToDictionary(t => Convert.ToInt32(t.Item1.jcsbId), t => t.Item1);
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("LoadReadings()", ex.Message);
            }
        }

        /// <summary>
        /// One server per port (PORT_SJ and PORT_CD may be equal). Connected clients go to
        /// clients, one per remote IP as in ktkz.xaml.cs; with clients null the newest client
        /// becomes AppState.DataClient (lift).
        /// </summary>
        private AsyncTcpServer StartServer(int port, List<TcpClient> clients)
        {
            if (!servers.TryGetValue(port, out AsyncTcpServer server))
                servers[port] = server = new AsyncTcpServer(port) { Encoding = Encoding.UTF8 };
            server.ClientConnected += (s, e) =>
            {
                if (clients == null) { AppState.DataClient = e.TcpClient; return; }
                string ip = ((IPEndPoint)e.TcpClient.Client.RemoteEndPoint).Address.ToString();
                lock (clients)
                {
                    // Closes and drops listed clients from the same IP, so a reconnecting device
                    // replaces its old connection. A client whose endpoint can't be read falls
                    // through the empty catch and is dropped too.
                    clients.RemoveAll(c =>
                    {
                        try { if (((IPEndPoint)c.Client.RemoteEndPoint).Address.ToString() != ip) return false; } catch { }
                        c.Close();
                        return true;
                    });
                    clients.Add(e.TcpClient);
                }
            };
            // A failed Start, e.g. a port in use, is only logged; the server is still returned.
            try { server.Start(); }
            catch (Exception ex) { Log.WriteLogEntry($"StartServer({port})", ex.Message); }
            return server;
        }

        /// <summary>
        /// DBNull gives an empty string; spaces are trimmed.
        /// </summary>
        private static string S(MySqlDataReader r, string col) => r[col].ToString().Trim();

        /// <summary>
        /// Whole numbers only: 12 gives 12; 3.5, empty or null give 0.
        /// </summary>
        private static int N(MySqlDataReader r, string col) => int.TryParse(r[col].ToString(), out int v) ? v : 0;

        private static List<T> Query<T>(string sql, Func<MySqlDataReader, T> make)
        {
            return Db(c =>
            {
                // Every row is read before Db disposes the connection.
                var list = new List<T>();
                using (MySqlDataReader r = c.ExecuteReader())
                    while (r.Read()) list.Add(make(r));
                return list;
            }, sql);
        }

        /// <summary>Runs sql with @cz = AppState.StationId and @p0.. = values.</summary>
        private static T Db<T>(Func<MySqlCommand, T> run, string sql, params object[] values)
        {
            // A new connection per call, closed when run returns or throws, so run must finish its
            // reading inside.
            using (var conn = new MySqlConnection(DatabaseHelper.DBConfig.ConString))
            using (var cmd = new MySqlCommand(sql, conn))
            {
                // @cz is bound on every command, used or not; values bind in order, e.g.
                // SaveJKData's four values become @p0 to @p3.
                cmd.Parameters.AddWithValue("@cz", AppState.StationId);
                for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i]);
                conn.Open();
                return run(cmd);
            }
        }
    }
}
