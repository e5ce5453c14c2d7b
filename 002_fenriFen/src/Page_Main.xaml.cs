/*
 * Runs the main monitoring page: a CAD drawing of the site, a live preview from the first
 * face-recognition camera, infrared camera temperatures, light switch control and a rotating panel
 * of sensor readings. Page_Loaded opens the drawing, logs into the cameras, reads sensor groups
 * from the jcsbb table and, on the first visit only, starts two thread-pool timers. One timer
 * refreshes the infrared labels every 5 seconds and the other rebuilds the sensor panel every 3
 * seconds. Clicks on the drawing match a shape's converted handle against the ObjectId of switch
 * devices or cameras. A matched switch gets a channel frame over its TCP connection and its
 * shape's highlight changes; a matched camera opens a video window. State is shared with the rest
 * of the program through AppState, mainly SwitchDevices, SwitchPulseMs (the light mode index),
 * l_IRNetCam and CameraInfos.
 */
using MultiComboBox;
using MySql.Data.MySqlClient;
using fenriFen.iRNet;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using vgs;
using static CameraCommands;
using static fenriFen.AppState;


namespace fenriFen
{
    /// <summary>
    /// Page_Main.xaml 的交互逻辑
    /// </summary>
    public partial class Page_Main : Page
    {
        /// <summary>
        /// Owning window; it provides DKHelper and dk_Init_xt for the light control paths.
        /// </summary>
        public MainWindow Main = null;
        /// <summary>
        /// Handles left-button presses on the drawing; the constructor and the double-click handler
        /// both forward events to it.
        /// </summary>
        readonly DrawingCtrlHelper drawCtrlHelper;

        /// <summary>
        /// Real-play handle of the gate camera preview in Pic; -1 means no preview is running, and
        /// Page_Unloaded stops it only when it is 0 or more.
        /// </summary>
        int m_lRealHandle = -1;//监控句柄
        DispatcherTimer t_tmp = new DispatcherTimer();
        int t_tmp_zx = 0;
        Timer SendTimer = null;
        Timer dkTimer = null;
        Timer timerSensors = null;

        /// <summary>
        /// Indices into AppState.CameraInfos of the cameras whose Face flag is set; only the first
        /// one is previewed or opened.
        /// </summary>
        List<int> lstMJ = new List<int>();
        /// <summary>
        /// Login id of the gate camera; -1 means not logged in, so LoginCam logs in only while it
        /// is negative and reuses it on later visits.
        /// </summary>
        int m_lUserID = -1;
        /// <summary>
        /// Position in l_IRNetCam of the infrared camera chosen in cmbIRCam; -1 means none, and the
        /// timer and the double-click handler check it before indexing.
        /// </summary>
        int IRCamIndex = -1;

        // 大华红外热像仪
        IRNetCamHelper IRHelper = new IRNetCamHelper();

        /// <summary>
        /// Light control mode from the DK_MODE setting: 0 hides the mode selector, 2 sends commands
        /// through Main.DKHelper, and other values write channel frames to the switch boards
        /// directly.
        /// </summary>
        int dkMode = 0;

        /// <summary>
        /// Item source of cmbSensorGroup: one entry per sensor group, keyed by that group's
        /// smallest row id.
        /// </summary>
        private List<MultiCbxBaseData> lstSensorGroupItem = new List<MultiCbxBaseData>();

        /// <summary>
        /// One row of the jcsbb table: Type comes from sbId, Name from sbmc, GroupName from fzmc
        /// and LocationName from wzmc.
        /// </summary>
        class JcSensorEntry
        {
            public int ID { get; set; }
            public int Type { get; set; }
            public string Name { get; set; }
            public string GroupName { get; set; }
            public string LocationName { get; set; }
        }
        /// <summary>
        /// All sensor rows, ordered by group name; CreateJCPanel filters this list by GroupName.
        /// </summary>
        List<JcSensorEntry> lstJCSB = new List<JcSensorEntry>();
        /// <summary>
        /// Smallest row id of each group, in group-name order; auto-scroll walks this list with
        /// JCSBGroupIndex.
        /// </summary>
        List<int> lstJCSBGroup = new List<int>();
        /// <summary>
        /// Rotating cursor for auto-scroll; it is taken modulo the group count before use, so it
        /// may grow past the end between refreshes.
        /// </summary>
        int JCSBGroupIndex = 0;

        /// <summary>
        /// Creates the helper that needs the drawing control and popup, so InitializeComponent must
        /// run first to create those elements.
        /// </summary>
        public Page_Main(MainWindow Main1)
        {
            InitializeComponent();
            this.Main = Main1;
            drawCtrlHelper = new DrawingCtrlHelper(Main, m_drawingCtrl, popup);
            // Registered with handledEventsToo set to true, so the helper still receives
            // left-button presses that a child control has already marked handled.
            this.AddHandler(UIElement.MouseLeftButtonDownEvent, new MouseButtonEventHandler(drawCtrlHelper.MouseLeftButtonDown), true);
        }

        int all_Ctrl = 0;

        /// <summary>
        /// Runs each time the page is shown. Work that must happen once is guarded by checks on
        /// p_kt.Content, SendTimer and m_lUserID; the combobox and list contents are rebuilt every
        /// time.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // The drawing is opened only when a path is configured and the file exists; the call
            // is queued so Loaded finishes before the file is read.
            if (AppState.CAD_Path != "")
            {
                if (File.Exists(AppState.CAD_Path))
                {
                    Dispatcher.BeginInvoke(
                        new Action(() =>
                        {
                            qd(AppState.CAD_Path);
                        }));
                }
            }

            // A missing or non-numeric DK_MODE leaves dkMode at 0, because TryParse writes 0 on
            // failure.
            int.TryParse(ConfigurationManager.AppSettings["DK_MODE"], out dkMode);
            if (dkMode == 0)
            {
                DevExpress.Xpf.LayoutControl.GroupBox gb = g_dk;
                gb.FindOneChild<System.Windows.Controls.ComboBox>("t_dk")?.SetValue(VisibilityProperty, Visibility.Collapsed);
                gb.FindOneChild<System.Windows.Controls.Label>("lblDKMS")?.SetValue(System.Windows.Controls.Page.ContentProperty, "灯光控制");
            }
            else
            {
                DevExpress.Xpf.LayoutControl.GroupBox gb = g_dk;
                gb.FindOneChild<System.Windows.Controls.ComboBox>("t_dk")?.SetValue(VisibilityProperty, Visibility.Visible);
                gb.FindOneChild<System.Windows.Controls.Label>("lblDKMS")?.SetValue(System.Windows.Controls.Page.ContentProperty, "灯控模式");
            }

            // The air-conditioning panel shows the first control device only. MainWindow keeps
            // this page, so Loaded runs on each visit: the panel and the timers are made once.
            if (AppState.ControlDevices.Count > 0 && p_kt.Content == null)
                p_kt.Navigate(new Page_ktkz(AppState.ControlDevices[0].ID));

            // Invoke runs inline here because Loaded is already on the UI thread, so the gate
            // camera login blocks until it finishes.
            Dispatcher.Invoke(() => LoginCam());


            // A camera of typeId 6 switches the whole page into the single-device mode: every
            // other camera is removed from the shared l_IRNetCam list, and the page uses only
            // l_IRNetCam[0].
            if (l_IRNetCam.Exists((c) => c.typeId == 6))
            {
                l_IRNetCam.RemoveAll((c) => c.typeId != 6);
                List<String> irnames = new List<String>();
                l_IRNetCam.ForEach(c => irnames.Add(c.dev.devname));
                cmbIRCam.ItemsSource = irnames;
                // Setting SelectedIndex can raise cmbIRCam_SelectionChanged, which stores
                // IRCamIndex for the timer; its Preview returns at once for a camera with a
                // negative camUserId.
                cmbIRCam.SelectedIndex = has_IRNET ? 0 : -1;

                // iR_Login stores the connection handle in AppState.IRNET_Handle, which
                // Page_Unloaded later uses to disconnect.
                Dispatcher.Invoke(() => iRnet());
            }
            else
            {
                List<String> irnames = new List<String>();
                l_IRNetCam.ForEach(c => irnames.Add(c.dev.devname));
                cmbIRCam.ItemsSource = irnames;
                cmbIRCam.SelectedIndex = has_IRNET ? 0 : -1;

                // Logs in each listed infrared camera, logging out first any that is still logged
                // in from an earlier visit, then previews the first one.
                Dispatcher.Invoke(() => IRNetAsNormal());
            }

            // SendTimer doubles as the started flag, so revisiting the page does not create a
            // second set of timers.
            if (SendTimer == null) TimeInit();

            // Setting the mode combobox to the stored mode raises t_dk_SelectionChanged. For modes
            // 0 and 1 the handler sees SwitchPulseMs already equal to the index and does not
            // reinitialise the boards.
            var a = FindFirstVisualChild<ComboBox>(g_dk, "t_dk");
            a.SelectedIndex = AppState.SwitchPulseMs;

            // The infrared picture box is hidden when the program has no infrared camera.
            Pic_RN.Visibility = has_IRNET ? Visibility.Visible : Visibility.Collapsed;


            try
            {
                ComboBox cmb;
                // The group combobox and the lists are emptied first, because Loaded runs on each
                // visit and would otherwise add duplicates.
                cmb = UIHelper.FindOneChild<ComboBox>(g_jc, "cmbSensorGroup");
                cmb.Items.Clear();
                this.lstSensorGroupItem.Clear();
                lstJCSBGroup.Clear();
                lstJCSB.Clear();

                string query;

                // Groups with rows 4 and 9 yield key 4. CreateJCPanel(4) then finds row 4, reads
                // its group name and lists rows 4 and 9 together.
                query = "select min(id) id, fzmc from jcsbb group by fzmc order by fzmc";
                int zz = DatabaseHelper.DBAPI.QueryEach(query,
                    (sr) =>
                    {
                        // The id is read back through its string form, so a non-numeric value
                        // throws and goes to the catch below, which skips the rest of the load.
                        int fzId = Convert.ToInt32(sr["id"].ToString());
                        lstJCSBGroup.Add(fzId);

                        lstSensorGroupItem.Add(new MultiCbxBaseData()
                        {
                            ID = fzId,
                            ViewName = $"{sr["fzmc"]}"
                        });
                    });


                // Reads every sensor row; group and location names go through ToString, so a NULL
                // column becomes an empty string.
                query = "select *, ifnull(objectId, 99999) objId from jcsbb order by fzmc";
                zz = DatabaseHelper.DBAPI.QueryEach(query, 
                    (sr) => {
                        int ID = Convert.ToInt32(sr["ID"].ToString());

                        this.lstJCSB.Add(new JcSensorEntry()
                        {
                            ID = ID,
                            Type = Convert.ToInt32(sr["sbId"].ToString()),
                            Name = $"{sr["sbmc"]}",
                            GroupName = sr["fzmc"].ToString(),
                            LocationName = sr["wzmc"].ToString(),
                        });
                    });


                cmb.ItemsSource = this.lstSensorGroupItem;
                // Finds the first ';'-separated user setting that contains the home-panel key and
                // strips the key off. For "a=1;首页监测栏=12,15" the result is "12,15".
                string settings = AppState.u_settings.Split(';').ToList().Find(n => n.Contains("首页监测栏="))?.Replace("首页监测栏=", "") ?? "";
                // An empty setting selects -1, and a list keeps only its first id, so "12,15"
                // selects group 12. Setting SelectedValue can raise
                // cmbSensorGroup_SelectionChanged, which writes the choice back to the user's
                // settings.
                cmb.SelectedValue = string.IsNullOrEmpty(settings) ? -1 : (settings.Contains(',') ? Convert.ToInt32(settings.Split(',')[0]) : Convert.ToInt32(settings));
            }
            catch (Exception q)
            {
                Log.WriteLogEntry("Page_Loaded()", q.Message);
            }
        }

        /// <summary>
        /// Both timers are System.Threading timers, so their callbacks run on thread-pool threads.
        /// The callbacks must marshal any access to UI elements through the Dispatcher.
        /// </summary>
        private void TimeInit()
        {
            try
            {
                //定时发送端口
                SendTimer = new Timer(TimerSend, null, -1, 25000); //启动定时器，5秒发送1次
                // The SendTimer constructor passes a due time of -1, so the timer does not fire
                // until this Change call starts it at once with a 5000 ms period. The sensor timer
                // that follows first fires after 3 seconds and then every 3 seconds.
                SendTimer.Change(0, 5000);


                //读传感器状态
                timerSensors = new Timer(timerSensors_OnTime, null, 3000, 3000);
            }
            catch (Exception e) { Log.WriteLogEntry("TimeInit()", e.Message); }
        }
        /// <summary>
        /// Returns the stored status of the first switch device matching both address and channel.
        /// It returns -1 when no device matches or the list is empty.
        /// </summary>
        private int Get_DK_Status(string ip, string tdh)
        {
            int status = -1;
            try
            {
                if (AppState.SwitchDevices.Count > 0)
                {
                    for (int j = 0; j < AppState.SwitchDevices.Count; j++)
                    {
                        if (AppState.SwitchDevices[j].IpAddress == ip && AppState.SwitchDevices[j].ChannelNo == tdh)
                        {
                            status = AppState.SwitchDevices[j].status;
                            break;
                        }
                    }
                }
            }
            catch { }
            return status;
        }

        /// <summary>
        /// Depth-first search of the visual tree that returns the first element of type T with the
        /// given Name, or null if none exists. Unlike the logical-tree helper, it only sees
        /// elements that have been templated and added to the visual tree.
        /// </summary>
        public T FindFirstVisualChild<T>(DependencyObject obj, string childName) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);
                // A child with the right type but a different name is searched below as well, so
                // nested matches are still found.
                if (child != null && child is T && child.GetValue(FrameworkElement.NameProperty).ToString() == childName)
                {
                    return child as T;
                }
                else
                {
                    T childOfChild = FindFirstVisualChild<T>(child, childName);
                    if (childOfChild != null)
                    {
                        return childOfChild;
                    }
                }

            }
            return null;
        }

        /// <summary>
        /// Asks each switch board for its four output states and then makes sure t_tmp is running.
        /// </summary>
        private void get_DK_Status() //获取灯控状态
        {
            try
            {
                string dzh = "";
                for (int j = 0; j < AppState.SwitchDevices.Count; j++)
                {
                    // A read is sent only when the board number differs from the previous
                    // device's. Only consecutive devices on the same board share one read; a board
                    // that appears again later in the list is read again.
                    if (dzh != AppState.SwitchDevices[j].BoardNo)
                    {
                        TcpClient tcp = null;
                        //根据IP地址获取TCP句柄
                        tcp = CameraCommands.getTCP(AppState.l_tcp_dksb, AppState.SwitchDevices[j].IpAddress);
                        dzh = AppState.SwitchDevices[j].BoardNo;
                        // The request goes only to boards that have a live TCP connection;
                        // Thread.Sleep then pauses the calling thread 200 ms between boards.
                        if (tcp != null) AppState.server_dksb.Send(tcp, DoCommandFrames.ReadDO(Convert.ToInt16(dzh), 4));
                        Thread.Sleep(200);
                    }
                }
            }
            catch { }

            // The DispatcherTimer belongs to the UI dispatcher, so it is started through
            // BeginInvoke rather than from the calling thread.
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(() =>
            {
                if (!t_tmp.IsEnabled) t_tmp.Start();
            }));
        }

        /// <summary>
        /// Timer callback, every 5 seconds on a pool thread: refreshes the infrared labels only
        /// when infrared cameras exist. Errors are logged so the timer keeps firing.
        /// </summary>
        private void TimerSend(Object e)
        {
            try
            {
                if (AppState.has_IRNET)
                {
                    this.UpdateIRPanel();
                }
            }
            catch (Exception err)
            {
                Log.WriteLogEntry("TimerSend() p1", err.Message);
            }
        }
        /// <summary>
        /// Sensor timer callback: the whole panel rebuild runs on the UI thread through a blocking
        /// Invoke, because it creates and removes controls.
        /// </summary>
        private void timerSensors_OnTime(object e)
        {
            try
            {
                Dispatcher.Invoke(UpdateJCPanel);
            }
            catch (Exception err)
            {
                Log.WriteLogEntry("TimerSend() p3", err.Message);
            }
        }
         
        /// <summary>
        /// Turns on all lights. Mode 2 sends one ALL_ON command through DKHelper; otherwise the
        /// boards are driven directly.
        /// </summary>
        private void All_Control_Open_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Dispatcher.Invoke(() => { Main?.DKHelper.PrintStatus(); });
                if (dkMode == 2)
                {
                    Main.DKHelper.SendCmd(DengKongHelper.CommandType.ALL_ON);
                }
                else
                {
                    // In software-auto mode (0) the boards are reinitialised with action 1 and
                    // every switch shape is highlighted, which also sets each device's status to
                    // 1.
                    if (AppState.SwitchPulseMs == 0)
                    {
                        Main.dk_Init_xt(AppState.Ips, AppState.QueryIps, 0, 1);
                        Update_DK_Status_CAD(1);
                    }

                    // Runs in every non-2 mode. Only devices whose own address equals q_ipdz get a
                    // direct write of true to their channel, and a failed send for one device does
                    // not stop the loop.
                    for (int j = 0; j < SwitchDevices.Count; j++)
                    {
                        if (AppState.SwitchDevices[j].IpAddress == AppState.SwitchDevices[j].q_ipdz)
                        {
                            TcpClient tcp = new TcpClient();
                            //根据IP地址获取TCP句柄
                            tcp = CameraCommands.getTCP(AppState.l_tcp_dksb, AppState.SwitchDevices[j].IpAddress);
                            try
                            {
                                byte[] qianzhi = DoCommandFrames.WriteDO(Convert.ToInt16(AppState.SwitchDevices[j].ChannelNo), true);
                                AppState.server_dksb.Send(tcp, qianzhi);
                            }
                            catch { }
                        }
                    }
                }

            }
            catch (Exception err)
            {
                Log.WriteLogEntry("All_Control_Open_Click()", err.Message);
            }
        }

        /// <summary>
        /// Turns off all lights: mode 2 sends ALL_OFF through DKHelper.
        /// </summary>
        private void All_Control_Close_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Dispatcher.Invoke(() => { Main?.DKHelper.PrintStatus(); });
                if (dkMode == 2)
                {
                    Main.DKHelper.SendCmd(DengKongHelper.CommandType.ALL_OFF);
                }
                else
                {
                    // Unlike the open handler, the direct channel writes below run only in
                    // software-auto mode. Action 2 reinitialises the boards, and every switch
                    // shape is un-highlighted with its status set to 0.
                    if (AppState.SwitchPulseMs == 0)
                    {
                        Main.dk_Init_xt(AppState.Ips, AppState.QueryIps, 0, 2);
                        Update_DK_Status_CAD(0);

                        for (int j = 0; j < SwitchDevices.Count; j++)
                        {
                            if (AppState.SwitchDevices[j].IpAddress == AppState.SwitchDevices[j].q_ipdz)
                            {
                                TcpClient tcp = new TcpClient();
                                //根据IP地址获取TCP句柄
                                tcp = CameraCommands.getTCP(AppState.l_tcp_dksb, AppState.SwitchDevices[j].IpAddress);
                                try
                                {
                                    byte[] qianzhi = DoCommandFrames.WriteDO(Convert.ToInt16(AppState.SwitchDevices[j].ChannelNo), false);
                                    AppState.server_dksb.Send(tcp, qianzhi);
                                }
                                catch { }
                            }
                        }
                    }
                }
            }
            catch (Exception err)
            {
                Log.WriteLogEntry("All_Control_Close_Click()", err.Message);
            }
        }

        /// <summary>
        /// Takes an object so it can be passed any path value; ToString and Trim turn it into the
        /// file name.
        /// </summary>
        private void qd(Object path)
        {
            try
            {
                Dispatcher.Invoke(() =>
                {
                    // Invoke runs inline when already on the UI thread, as it is when queued from
                    // Page_Loaded.
                    m_drawingCtrl.Open(path.ToString().Trim());
                    // On the first load the view is centred on the configured centre handle,
                    // converted by Convert16, using the drawing grid's current size.
                    if (AppState.isFirstLoad) m_drawingCtrl.getCneter(CameraCommands.Convert16(AppState.center), new Point(grid_dxf.ActualWidth, grid_dxf.ActualHeight));
                    // Forces a collection after loading the drawing.
                    System.GC.Collect();
                });
            }
            catch (Exception err)
            {
                Log.WriteLogEntry("qd", err.Message);
            }
        }

        /// <summary>
        /// Logs into the first camera whose Face flag is set and shows its live stream in the Pic
        /// host. Nothing is started when no camera has the flag.
        /// </summary>
        private void LoginCam()
        {
            lstMJ.Clear();
            // The index list is rebuilt on each call, so it follows changes to CameraInfos between
            // visits.
            for (int i = 0; i < AppState.CameraInfos.Count; i++)
            {
                if (AppState.CameraInfos[i].Face)
                {
                    lstMJ.Add(i);
                }
            }
            Log.WriteLogEntry("Login()", $"pub.l_sxtxx.Count={AppState.CameraInfos.Count}, mj.count={lstMJ.Count}");

            try
            {
                if (lstMJ.Count > 0)
                {
                    CameraInfo sxt = AppState.CameraInfos[lstMJ[0]];
                    // Login is skipped when m_lUserID is already 0 or more, so a revisit reuses
                    // the existing session.
                    if (m_lUserID < 0)
                    {
                        //摄像机登陆
                        CHCNetSDK.NET_DVR_USER_LOGIN_INFO struLogInfo = new CHCNetSDK.NET_DVR_USER_LOGIN_INFO();
                        CHCNetSDK.NET_DVR_DEVICEINFO_V40 struDeviceInfoV40 = new CHCNetSDK.NET_DVR_DEVICEINFO_V40();
                        var result = CameraCommands.Login(ref m_lUserID, sxt.IpAddress, sxt.Account, sxt.Password, sxt.PortNo, ref struLogInfo, ref struDeviceInfoV40);
                        Log.WriteLogEntry("Login() cam.", $"result={result}. cuid={m_lUserID},{sxt.Account}@{sxt.IpAddress}:{sxt.PortNo}");
                    }

                    // A login that left m_lUserID negative is reported to the monitor centre
                    // instead of starting a preview.
                    if (!(m_lUserID < 0))
                    {
                        System.IntPtr thumbnailPicHandle = new System.IntPtr();
                        CameraCommands.Preview(this, Pic.Child as System.Windows.Forms.PictureBox, m_lUserID, ref thumbnailPicHandle, ref m_lRealHandle, 1, 1);
                    }
                    else
                    {
                        Monitor.MonitorCenter($"登录门禁相机'{sxt.CameraName}'失败！");
                    }
                }
            }
            catch (Exception err)
            {
                Log.WriteLogEntry("LoginGateCam()", err.Message);
            }
        }

        /// <summary>
        /// Connects to the single typeId 6 camera and draws its stream into the Windows Forms
        /// PictureBox inside Pic_RN.
        /// </summary>
        private void iRnet()
        {
            try
            {
                if (has_IRNET)
                {
                    System.Windows.Forms.PictureBox img = Pic_RN.Child as System.Windows.Forms.PictureBox;
                    System.IntPtr thumbnailPicHandle = new System.IntPtr();
                    // Uses l_IRNetCam[0], which after the filter in Page_Loaded is a typeId 6
                    // camera.
                    var result = CameraCommands.iR_Login(l_IRNetCam[0].dev, img.Handle, ref thumbnailPicHandle);
                    AppState.IRNET_Handle = thumbnailPicHandle;
                }
            }
            catch (Exception err)
            {
                Log.WriteLogEntry("iRnet()", err.Message);
            }
        }

        /// <summary>
        /// Logs in every camera in l_IRNetCam and then previews the first one.
        /// </summary>
        private void IRNetAsNormal()
        {
            try
            {
                if (has_IRNET)
                {
                    Log.WriteLogEntry("IRNetAsNormal()", $"pub.has_IRNET={has_IRNET}");

                    int login_error = 0;
                    string msg = "";
                    foreach (var item in l_IRNetCam)
                    {
                        // A camera already logged in from an earlier visit is stopped and logged
                        // out before logging in again.
                        if (item.camUserId >= 0)
                        {
                            IRNetCamHelper.TryStopAndLogout(item);
                        }

                        // Counts failed logins; each result is also reported to the monitor centre
                        // and the log based on camUserId.
                        login_error += IRNetCamHelper.Login(item) ? 0 : 1;
                        Monitor.MonitorCenter($"登录红外热像仪'{item.dev.devname}'{(item.camUserId < 0 ? "失败" : "成功")}！{msg}");
                        Log.WriteLogEntry("IRNetAsNormal()", $"登陆{item.dev.devip}:{item.dev.port}{(item.camUserId < 0 ? "失败" : "成功")}. cuid={item.camUserId} {msg}");
                    }
                    // Preview returns without action when the first camera failed to log in.
                    Preview(l_IRNetCam[0]);
                }
            }
            catch (Exception err)
            {
                Log.WriteLogEntry("IRNetAsNormal()", err.Message);
            }
        }

        /// <summary>
        /// Releases devices when the page is hidden: the gate preview, the drawing, infrared
        /// temperature detection and logins, and the typeId 6 connection. Every failure is
        /// swallowed so that unloading always completes.
        /// </summary>
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (m_lRealHandle >= 0) CameraCommands.StopPreview(m_lRealHandle);
                m_drawingCtrl.Close();
                m_drawingCtrl.CurrentPage.Shaps.Clear();

                // Only cameras with a non-negative camUserId are stopped and logged out.
                foreach (var item in l_IRNetCam)
                {
                    if (item.camUserId >= 0)
                    {
                        IRNetCamHelper.StopDetecting(item);
                        IRNetCamHelper.Logout(item);
                    }
                }

                try
                {
                    if (AppState.IRNET_Handle != IntPtr.Zero)
                        CameraCommands.ClientStop(AppState.IRNET_Handle); //直接使用设备连接句柄来断开连接
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Double-clicking the gate preview opens it in a Frm_Video1 window with the existing login
        /// and real-play handle, passing 2 as last.
        /// </summary>
        private void pic1_MouseDoubleClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            try
            {
                if (lstMJ.Count > 0)
                {
                    Preview(AppState.CameraInfos[lstMJ[0]], m_lUserID, m_lRealHandle, 2);
                }
            }
            catch (Exception err)
            {
                Log.WriteLogEntry("pic1_MouseDoubleClick()", err.Message);
            }
        }

        /// <summary>
        /// Opens a modal Frm_Video1 window for the camera. ShowDialog blocks the caller until the
        /// window is closed.
        /// </summary>
        private void Preview(CameraInfo sxt, int m_luserId, int m_lrealHandle, int last)
        {
            try
            {
                Frm_Video1 m_f1 = new Frm_Video1();
                m_f1.Camera = sxt;
                m_f1.m_lUserID = m_luserId;
                m_f1.m_lRealHandle = m_lrealHandle;
                m_f1.last = last;
                m_f1.ShowDialog();
            }
            catch (Exception err)
            {
                Log.WriteLogEntry("Preview()", err.Message);
            }
        }

        /// <summary>
        /// Starts a camera's live stream in Pic_RN and registers its temperature detection.
        /// </summary>
        private void Preview(IRNetCam cam)
        {
            // A negative camUserId means the camera is not logged in, so nothing is started.
            if (cam.camUserId < 0)
            {
                return;
            }

            System.IntPtr thumbnailPicHandle = new System.IntPtr();
            // This local shadows the gate camera field, so the gate preview handle is left
            // untouched.
            int m_lRealHandle = 0;
            CameraCommands.Preview(this, Pic_RN.Child as System.Windows.Forms.PictureBox, cam.camUserId, ref thumbnailPicHandle, ref m_lRealHandle, 2, 0);
            Log.WriteLogEntry("Preview()", $"热像仪={cam.camUserId},handle={m_lRealHandle}");

            // 热像仪注册测温回调函数
            cam.realHandle = m_lRealHandle;
            // The real-play handle is stored on the camera first, and StartDetecting is then given
            // that camera.
            var sta = IRNetCamHelper.StartDetecting(cam);
            Log.WriteLogEntry("Preview() StartDetecting()", $"热像仪{cam.ID}实时测温注册{(sta ? "成功" : "失败")}.");
        }

        /// <summary>
        /// Opens video for the shape under a double-click.
        /// </summary>
        private void m_drawingCtrl_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                DrawingCtrl dc = sender as DrawingCtrl;
                System.Windows.Point pt = dc.GetCanvasPosition(e);
                VgsHitTestResult hr = dc.HitTest(pt);
                // The shape's handle is converted by jzzh into the ObjectId format stored on
                // cameras.
                if (hr.Shap != null)
                {
                    string objectId = CameraCommands.jzzh(hr.Shap.Handle.ToString().Trim());

                    // An infrared camera match opens the combined window and returns, so the
                    // forwarding to drawCtrlHelper below is skipped in that case.
                    foreach (var item in l_IRNetCam)
                    {
                        if (objectId == item.ObjectId)
                        {
                            ShowCombindVideo(item);
                            return;
                        }
                    }

                    // Every camera with a matching ObjectId opens a window. Each ShowDialog
                    // blocks, so several matches open one after another.
                    for (int m = 0; m < AppState.CameraInfos.Count; m++)
                    {
                        if (objectId == AppState.CameraInfos[m].ObjectId)
                        {
                            Preview(AppState.CameraInfos[m], -1, -1, 0);
                        }
                    }
                }
            }
            catch (Exception err) { Log.WriteLogEntry("m_drawingCtrl_MouseDoubleClick()", err.Message); }

            // Kept in its own try so a failure in the lookup above does not stop the click from
            // reaching drawCtrlHelper.
            try
            {
                drawCtrlHelper.MouseLeftButtonDown(this, e);
            }
            catch (Exception err) { Log.WriteLogEntry("m_drawingCtrl_MouseDoubleClick()", err.Message); }
        }

        private void CreatePanel()
        {
            try
            {
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Adds a bold header and one name/value pair per sensor of the group that contains row
        /// groupId.
        /// </summary>
        private void CreateJCPanel(int groupId)
        {
            try
            {
                Label lbl;
                // A -1 or unknown id finds no entry. Reading GroupName then throws, the exception
                // is logged, and the panel stays empty.
                var sb = lstJCSB.Find(it => it.ID == groupId);
                // Groups whose name contains "传感器组" show the location in the header and sensor
                // names in the rows. Other groups show just the group name in the header and
                // location names in the rows.
                lbl = new Label() { Content = sb.GroupName.Contains("传感器组") ? $"{sb.GroupName} ({sb.LocationName}):" : $"{sb.GroupName}", FontWeight = FontWeights.Bold };
                pnlJC.Children.Add(lbl);

                foreach (var s in lstJCSB.FindAll(it => it.GroupName == sb.GroupName))
                {
                    Label lblName;
                    TextBlock lblValue;
                    // Controls are named with the sensor id, for example lblJC_12 and txtJC_12 for
                    // row 12.
                    lblName = new Label() { Name = $"lblJC_{s.ID}", Content = sb.GroupName.Contains("传感器组") ? $"{s.Name}" : $"{s.LocationName}:" };
                    pnlJC.Children.Add(lblName);
                    // The value comes from the shared readings dictionary; a sensor with no
                    // reading yet shows an empty text.
                    lblValue = new TextBlock() { Name = $"txtJC_{s.ID}", Text = AppState.dictJCSBReading.ContainsKey(s.ID) ? AppState.dictJCSBReading[s.ID] : "" };
                    pnlJC.Children.Add(lblValue);
                }
            }
            catch (Exception ex) { Log.WriteLogEntry("CreateJCPanel(string)", ex.Message); }
        }

        /// <summary>
        /// Runs on the pool thread of SendTimer, so every UI change goes through Dispatch.SetText
        /// or the Dispatcher.
        /// </summary>
        private void UpdateIRPanel()
        {
            // typeId 6 mode: the rule selector is hidden, and average, maximum and minimum are
            // read directly from the first camera, each shown with two decimals.
            if (l_IRNetCam.Exists((c) => c.typeId == 6))
            {
                Dispatcher.Invoke(() => cmbIRCamRules.Visibility = Visibility.Collapsed);
                VSNETTEMPVALUE_EX vx = CameraCommands.GET_TEMPVALUE(l_IRNetCam[0].dev);

                Dispatch.SetText(this, lblAvg, vx.m_avgtempinfo.ToString("f2"));
                Dispatch.SetText(this, lblMax, vx.m_maxtempinfo.m_temp_value.ToString("f2"));
                Dispatch.SetText(this, lblMin, vx.m_mintempinfo.m_temp_value.ToString("f2"));
            }
            else
            {
                Dispatcher.Invoke(() => cmbIRCamRules.Visibility = Visibility.Visible);
                // Other cameras: ReadData is called on each camera, and the values for the
                // selected camera are then shown below.
                l_IRNetCam.ForEach(c => IRHelper.ReadData(c));
            }

            // Only a valid selection is shown; IRCamIndex stays -1 until cmbIRCam has a selected
            // item.
            if (IRCamIndex >= 0 && IRCamIndex < l_IRNetCam.Count)
            {
                IRNetCam cam = l_IRNetCam[IRCamIndex];

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The rule list is bound once, on the first tick where the selected camera has
                    // values.
                    if (cmbIRCamRules.ItemsSource == null && cam.values.Count > 0)
                    {
                        cmbIRCamRules.ItemsSource = cam.values;
                    }

                    // The first tick with no rule selected selects rule 0. Its values appear on
                    // the next tick or through cmbIRCamRules_SelectionChanged.
                    if (cmbIRCamRules.SelectedIndex == -1)
                    {
                        cmbIRCamRules.SelectedIndex = 0;
                    }
                    else
                    {
                        // Index range is checked because the rule list and cam.values may differ
                        // in length; for index 1 with three values, values[1] is shown with one
                        // decimal.
                        int index = cmbIRCamRules.SelectedIndex;
                        if (index >= 0 && index < cam.values.Count)
                        {
                            var x = cam.values[index];
                            lblMax.Content = x.Max.ToString("f1");
                            lblMin.Content = x.Min.ToString("f1");
                            lblAvg.Content = x.Avg.ToString("f1");
                        }
                    }
                }));
            }
        }

        /// <summary>
        /// Rebuilds the sensor panel from scratch, showing one group at a time. It must run on the
        /// UI thread because it removes and adds controls.
        /// </summary>
        private void UpdateJCPanel()
        {
            CheckBox cb = UIHelper.FindOneChild<CheckBox>(g_jc, "cbAutoScroll");
            ComboBox cmb = UIHelper.FindOneChild<ComboBox>(g_jc, "cmbSensorGroup");

            pnlJC.Children.Clear();

            // With no groups loaded, the panel is simply left empty.
            if (this.lstJCSBGroup.Count > 0)
            {
                if (cb.IsChecked == true)
                {
                    // With 3 groups and the cursor at 5, 5 % 3 = 2 selects the third group and
                    // leaves the cursor at 3, so the next tick shows the first group.
                    JCSBGroupIndex %= lstJCSBGroup.Count;
                    int id = lstJCSBGroup[JCSBGroupIndex++];
                    CreateJCPanel(id);
                }
                else
                {
                    // Without auto-scroll the combobox value is used. No selection parses as
                    // failure and passes -1.
                    int id = -1;
                    bool status = Int32.TryParse(cmb.SelectedValue?.ToString(), out id);
                    CreateJCPanel(status ? id : -1);
                }
            }
        }

        /// <summary>
        /// Switches light mode: index 0 is software auto, 1 manual and 2 forced off.
        /// </summary>
        private void t_dk_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ComboBox cmb = (ComboBox)sender;
                // Ignored in mode 0 and when nothing is selected; the Tag below still records the
                // index.
                if (cmb.SelectedIndex > -1 && (dkMode == 1 || dkMode == 2))
                {
                    switch (cmb.SelectedIndex)
                    {
                        case 0:     //软件自动
                            {
                                if (dkMode == 2)
                                {
                                    Main.DKHelper.SendCmd(DengKongHelper.CommandType.SOFT);
                                }else
                                {
                                    // The boards are reinitialised only when the stored mode
                                    // differs, so reselecting the current mode sends nothing.
                                    if (AppState.SwitchPulseMs != 0)
                                    {
                                        Main.dk_Init_xt(AppState.Ips, AppState.QueryIps, 0, 0);
                                        Update_DK_Status_CAD(0);
                                    }
                                }

                                g_dk.FindOneChild<System.Windows.Controls.Button>("All_Control_Close")?.SetValue(VisibilityProperty, Visibility.Visible);
                                g_dk.FindOneChild<System.Windows.Controls.Button>("All_Control_Open")?.SetValue(VisibilityProperty, Visibility.Visible);
                                break;
                            }
                        case 1:     //手动干预
                            {
                                if (dkMode == 2)
                                {
                                    Main.DKHelper.SendCmd(DengKongHelper.CommandType.MAN);
                                }
                                else
                                {
                                    // Same guard for manual mode, which also hides the all-on and
                                    // all-off buttons.
                                    if (AppState.SwitchPulseMs != 1)
                                    {
                                        Main.dk_Init_xt(AppState.Ips, AppState.QueryIps, 1, 0);
                                        Update_DK_Status_CAD(0);
                                    }
                                }

                                g_dk.FindOneChild<System.Windows.Controls.Button>("All_Control_Close")?.SetValue(VisibilityProperty, Visibility.Collapsed);
                                g_dk.FindOneChild<System.Windows.Controls.Button>("All_Control_Open")?.SetValue(VisibilityProperty, Visibility.Collapsed);
                                break;
                            }
                        case 2:     //强制关闭
                            {
                                if (dkMode == 2)
                                {
                                    Main.DKHelper.SendCmd(DengKongHelper.CommandType.FORCE_OFF);
                                }
                                // Forced off is stored straight into the shared mode without
                                // reinitialising the boards outside mode 2.
                                AppState.SwitchPulseMs = 2;
                                g_dk.FindOneChild<System.Windows.Controls.Button>("All_Control_Close")?.SetValue(VisibilityProperty, Visibility.Collapsed);
                                g_dk.FindOneChild<System.Windows.Controls.Button>("All_Control_Open")?.SetValue(VisibilityProperty, Visibility.Collapsed);
                                break;
                            }
                    }
                }
                // The group box Tag always holds the latest selected index, including -1.
                g_dk.Tag = cmb.SelectedIndex;
            }
            catch (Exception err)
            {
                Log.WriteLogEntry("t_dk_SelectionChanged()", err.Message);
            }
        }

        /// <summary>
        /// Stores the selected infrared camera for the timer and starts its preview.
        /// </summary>
        private void cmbIRCam_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int index = IRCamIndex = cmbIRCam.SelectedIndex;
            if (index >= 0 && index < l_IRNetCam.Count)
            {
                Preview(l_IRNetCam[index]);
            }
        }

        private void cmbGateCam_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Opens the selected infrared camera full size: a typeId 6 camera opens the combined
        /// window, and any other camera opens Frm_Video2.
        /// </summary>
        private void pic2_MouseDoubleClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            try
            {
                if (IRCamIndex < 0)
                    return;

                IRNetCam cam = l_IRNetCam[IRCamIndex];

                if (cam.typeId == 6)
                {
                    ShowCombindVideo(cam);
                }
                else
                {
                    Frm_Video2 fm = new Frm_Video2();
                    // The camera details are found by matching sxtId to the infrared camera's ID
                    // as text; Find gives null when none matches.
                    fm.Camera = AppState.CameraInfos.Find(c => c.sxtId == cam.ID.ToString());
                    fm.m_lUserID = cam.camUserId;
                    fm.m_lRealHandle0 = fm.m_lRealHandle1 = -1;
                    fm.last = 0;
                    fm.ShowDialog();
                }
            }
            catch (Exception err)
            {
                Log.WriteLogEntry("Preview()", err.Message);
            }
        }

        /// <summary>
        /// Builds a CameraInfo from the infrared device's address, port and credentials and opens
        /// it maximised in a modal Frm_Video.
        /// </summary>
        private void ShowCombindVideo(IRNetCam cam)
        {
            Frm_Video fm = new Frm_Video() { WindowState = WindowState.Maximized };
            fm.InfraredCamera = new CameraInfo()
            {
                sxtId = cam.ID.ToString(),
                Account = cam.dev.usr,
                Password = cam.dev.pwd,
                IpAddress = cam.dev.devip,
                PortNo = cam.dev.port.ToString(),

                m_lUserID = cam.camUserId
            };

            // A positive KJG_ID adds the visible-light camera with that sxtId; otherwise
            // MonitorCamera is left unset.
            if (cam.KJG_ID > 0)
            {
                fm.MonitorCamera = AppState.CameraInfos.Find(c => c.sxtId == cam.KJG_ID.ToString());
            }


            fm.m_lUserID = cam.camUserId;
            fm.m_lRealHandle = -1;
            fm.last = 1;
            fm.ShowDialog();
        }


        /// <summary>
        /// Empties the popup's tabs on close so the next opening starts with no stale pages.
        /// </summary>
        private void popup_Closed(object sender, EventArgs e)
        {
            (popup.Child as TabControl)?.Items.Clear();
        }

        /// <summary>
        /// Shows the newly selected rule's maximum, minimum and average, each with one decimal.
        /// IRCamIndex is used without a range check here.
        /// </summary>
        private void cmbIRCamRules_SelectionChanged(object sender, EventArgs e)
        {
            IRNetCam cam = l_IRNetCam[IRCamIndex];
            int index = cmbIRCamRules.SelectedIndex;
            if (index >= 0 && index < cam.values.Count)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    var x = cam.values[index];
                    lblMax.Content = x.Max.ToString("f1");
                    lblMin.Content = x.Min.ToString("f1");
                    lblAvg.Content = x.Avg.ToString("f1");
                }));
            }
        }

        /// <summary>
        /// Toggles a single light by clicking its shape, in software-auto mode only.
        /// </summary>
        private void m_drawingCtrl_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // SwitchPulseMs 0 is software-auto mode; in other modes the click changes nothing.
                if (AppState.SwitchPulseMs == 0)
                {
                    DrawingCtrl dc = sender as DrawingCtrl;
                    System.Windows.Point pt = dc.GetCanvasPosition(e);
                    VgsHitTestResult hr = dc.HitTest(pt);
                    if (hr.Shap != null)
                    {
                        string objectId = "";
                        objectId = CameraCommands.jzzh(hr.Shap.Handle.ToString().Trim());
                        // Only the first switch device with the shape's ObjectId is toggled.
                        for (int j = 0; j < AppState.SwitchDevices.Count; j++)
                        {
                            if (AppState.SwitchDevices[j].ObjectId == objectId)
                            {
                                //记录当前开关状态
                                if (AppState.SwitchDevices[j].status == 0)
                                {
                                    // dk_Control runs before the status flips, so it sees the old
                                    // value. From status 0 in mode 0 with q_ipdz equal to the
                                    // address, it writes true; the shape turns yellow and the
                                    // status becomes 1.
                                    AddSelect(hr.Shap, 1);
                                    this.dk_Control(AppState.SwitchDevices[j]);
                                    AppState.SwitchDevices[j].status = 1;
                                }
                                else
                                {
                                    AddSelect(hr.Shap, 0);
                                    this.dk_Control(AppState.SwitchDevices[j]);
                                    AppState.SwitchDevices[j].status = 0;
                                }
                                break;
                            }
                        }
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// Writes one channel frame for a switch device, choosing on or off from the device's
        /// current status, the mode and whether q_ipdz equals its own address.
        /// </summary>
        private void dk_Control(SwitchDevice dksb)
        {
            try
            {
                // Manual mode sends nothing.
                if (AppState.SwitchPulseMs == 1) return;
                TcpClient tcp = null;
                string ip = dksb.IpAddress, tdh = dksb.ChannelNo, q_ipdz = dksb.q_ipdz, q_tdh = dksb.q_tdh;

                //根据IP地址获取TCP句柄
                tcp = CameraCommands.getTCP(AppState.l_tcp_dksb, ip);
                bool status = false;
                // Without a live TCP connection for the address nothing is sent.
                if (tcp != null)
                {
                    // Status 1 in mode 0 writes false when q_ipdz equals the address and true
                    // otherwise; in the other non-manual modes the two cases swap. Status 0 is the
                    // mirror image.
                    if (dksb.status == 1)
                    {
                        if (AppState.SwitchPulseMs == 0)
                        {
                            if (q_ipdz == ip) //相同
                                status = false;
                            else
                                status = true;
                        }
                        else
                        {
                            if (q_ipdz == ip) //相同
                                status = true;
                            else
                                status = false;
                        }

                        byte[] reData = DoCommandFrames.WriteDO(Convert.ToInt16(tdh), status);
                        AppState.server_dksb.Send(tcp, reData);
                    }
                    else
                    {
                        if (AppState.SwitchPulseMs == 0)
                        {
                            if (q_ipdz == ip) //相同
                                status = true;
                            else
                                status = false;
                        }
                        else
                        {
                            if (q_ipdz == ip) //相同
                                status = false;
                            else
                                status = true;
                        }
                        byte[] reData = DoCommandFrames.WriteDO(Convert.ToInt16(tdh), status);
                        AppState.server_dksb.Send(tcp, reData);
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// Marks a shape as on or off: status 1 draws it and every sub-shape with a yellow stroke
        /// of thickness 1, and any other value draws them white at 0.3.
        /// </summary>
        public void AddSelect(ShapObject shap, int status)
        {
            if (shap != null)
            {
                try
                {
                    {
                        if (status == 1)
                        {
                            shap.Style.Stroke.Brush = Filles.Yellow;
                            shap.Style.Stroke.Thickness = 1;
                            shap.Update();
                            if (shap.SubShaps.Count > 0)
                            {
                                for (int j = 0; j < shap.SubShaps.Count; j++)
                                {
                                    shap.SubShaps[j].Style.Stroke.Brush = Filles.Yellow;
                                    shap.SubShaps[j].Style.Stroke.Thickness = 1;
                                    shap.SubShaps[j].Update();
                                }
                            }
                        }
                        else
                        {
                            shap.Style.Stroke.Brush = Filles.White;
                            shap.Style.Stroke.Thickness = 0.3;

                            shap.Update();

                            if (shap.SubShaps.Count > 0)
                            {
                                for (int j = 0; j < shap.SubShaps.Count; j++)
                                {
                                    shap.SubShaps[j].Style.Stroke.Brush = Filles.White;
                                    shap.SubShaps[j].Style.Stroke.Thickness = 0.3;

                                    shap.SubShaps[j].Update();
                                }
                            }
                        }
                    }
                }
                catch { }
            }
        }
        /// <summary>
        /// Highlights the single shape whose id is the Convert16 form of objectId; an empty
        /// converted id or a missing shape leaves the drawing unchanged.
        /// </summary>
        private void Update_DK_Status_CAD(string objectId, int status)
        {
            try
            {
                string shapId = Convert16(objectId);
                if (shapId != "")
                {
                    //根据ShaoId获取图元句柄
                    vgs.ShapObject shap = null;
                    shap = m_drawingCtrl.getShape(shapId);
                    if (shap != null)
                    {
                        AddSelect(shap, status);
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// Sets every switch device's stored status to the given value and restyles all their
        /// shapes at once.
        /// </summary>
        private void Update_DK_Status_CAD(int status)
        {
            try
            {
                List<string> shapIds = new List<string>();
                for (int i = 0; i < AppState.SwitchDevices.Count; i++)
                {
                    if (i >= AppState.SwitchDevices.Count) break;
                    shapIds.Add(Convert16(AppState.SwitchDevices[i].ObjectId));
                    // The stored status changes even when the drawing has no matching shape.
                    AppState.SwitchDevices[i].status = status;
                }

                if (shapIds.Count > 0)
                {
                    //根据全部ShaoId获取图元句柄
                    List<vgs.ShapObject> shaps = new List<vgs.ShapObject>();
                    shaps = m_drawingCtrl.getShapes(shapIds);
                    if (shaps.Count > 0)
                    {
                        for (int j = 0; j < shaps.Count; j++)
                        {
                            AddSelect(shaps[j], status);
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Saves the chosen sensor group as the user's home-panel setting, both in memory and in
        /// the users table, then refreshes the panel.
        /// </summary>
        private void cmbSensorGroup_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ComboBox cmb = UIHelper.FindOneChild<ComboBox>(g_jc, "cmbSensorGroup");
                int gid = -1;
                // A missing or non-numeric selection saves -1.
                bool status = Int32.TryParse(cmb.SelectedValue?.ToString(), out gid);
                // The user name is escaped before it is placed in the SQL text.
                string userName = MySqlHelper.EscapeString(AppState.u_name ?? "");

                if (AppState.u_settings.Contains("首页监测栏="))
                {
                    // The regex replaces the whole id list, so "首页监测栏=12,15" becomes "首页监测栏=7".
                    // The SQL applies the same pattern through REGEXP_REPLACE.
                    AppState.u_settings = new Regex("首页监测栏=[0-9,]*").Replace(AppState.u_settings, $"首页监测栏={gid}");
                    string sql = $"update users set settings=REGEXP_REPLACE(settings, '首页监测栏=[0-9,]*', '首页监测栏={gid}') where u_name='{userName}'";
                    int ret = DatabaseHelper.DBAPI.ExecuteSQL(sql);
                }
                else
                {
                    // With no existing entry the setting is appended. MySQL's CONCAT_WS skips a
                    // NULL settings value instead of returning NULL.
                    AppState.u_settings += $";首页监测栏={gid}";
                    string sql = $"update users set settings=CONCAT_WS(';', settings, '首页监测栏={gid}') where u_name='{userName}'";
                    int ret = DatabaseHelper.DBAPI.ExecuteSQL(sql);

                }

                // Called here so the new group appears at once rather than on the next 3-second
                // tick.
                UpdateJCPanel();
            }
            catch (Exception err) { Log.WriteLogEntry("cmbSensorGroup_SelectionChanged()", err.Message); }
        }

        /// <summary>
        /// Refreshes at once when auto-scroll is switched on, showing the next group from the
        /// cursor.
        /// </summary>
        private void cbAutoScroll_Checked(object sender, RoutedEventArgs e)
        {
            UpdateJCPanel();
        }
    }
}
