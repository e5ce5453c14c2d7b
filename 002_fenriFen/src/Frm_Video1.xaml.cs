/*
 * Shows live video from one network camera and lets the user steer it: pan, tilt, zoom and focus
 * through CHCNetSDK, stored positions from a list, and up/stop/down frames sent through a shared
 * TCP server. On load, background threads log in and start the preview, fill the position list
 * from MySQL, and run dk_Ctrl over the camera's switch devices, while Load_Move sets up the
 * up/stop/down images and the shared server on the UI thread. Preview fills m_lUserID and
 * m_lRealHandle, and the PTZ and move handlers act on whatever those fields hold at the time, -1
 * before preview completes. On close, the load pass of dk_Ctrl is awaited, dk_Ctrl runs again with
 * 0, and preview and login are released before both handles return to -1.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace fenriFen
{
    /// <summary>
    /// Frm_Video1.xaml 的交互逻辑
    /// </summary>
    public partial class Frm_Video1 : DevExpress.Xpf.Core.DXWindow
    {
        /// <summary>
        /// Command codes passed as the second argument of NET_DVR_PTZControlWithSpeed; the mouse
        /// handlers pick one per button Tag, and which code a Tag gets depends on the camera name.
        /// </summary>
        private const uint PTZ_ZOOM_IN = 11;
        private const uint PTZ_ZOOM_OUT = 12;
        private const uint PTZ_FOCUS_NEAR = 13;
        private const uint PTZ_FOCUS_FAR = 14;
        private const uint PTZ_TILT_UP = 21;
        private const uint PTZ_TILT_DOWN = 22;
        private const uint PTZ_PAN_LEFT = 23;
        private const uint PTZ_PAN_RIGHT = 24;
        private const uint PTZ_UP_LEFT = 25;
        private const uint PTZ_UP_RIGHT = 26;
        private const uint PTZ_DOWN_LEFT = 27;
        private const uint PTZ_DOWN_RIGHT = 28;
        private const uint PTZ_PAN_AUTO = 29;

        /// <summary>
        /// Preview handle from CameraCommands.Preview, read by every PTZ call; -1 means no preview,
        /// and Closed stops the preview only when it is above -1, then resets it to -1.
        /// </summary>
        public Int32 m_lRealHandle = -1;
        /// <summary>
        /// Login id from CameraCommands.Login, used by CamMove and Closed; Preview sets it to -1
        /// before logging in, so it stays -1 until Login writes a value.
        /// </summary>
        public Int32 m_lUserID = -1;
        /// <summary>
        /// When 1, Closed also stops the client held in mUserID and clears that pointer.
        /// </summary>
        public int last = 0;
        private IntPtr mUserID = IntPtr.Zero;
        /// <summary>
        /// Supplies the camera id, name, connection details and the Init_wz and Init_cz_wz strings
        /// that the handlers read.
        /// </summary>
        public CameraInfo Camera = new CameraInfo();
        /// <summary>
        /// Switch devices found by dk_Ctrl; replaced on each run of that method.
        /// </summary>
        public List<SwitchDevice> l_dk=new List<SwitchDevice>();
        /// <summary>
        /// Runs dk_Ctrl(1) after the window loads; Closed joins it before running dk_Ctrl(0), so
        /// the two passes never overlap.
        /// </summary>
        private System.Threading.Thread th1;

        public Frm_Video1()
        {
            InitializeComponent();
            // Background thread, so this pass cannot keep the process alive on exit; the 1 passed
            // by Loaded reaches dk_Ctrl as ms.
            th1 = new System.Threading.Thread(dk_Ctrl);
            th1.IsBackground = true;
            Loaded += (s, e) => th1.Start(1);
        }
        /// <summary>
        /// Looks up the camera's switch devices and calls dk_Control on each with the value in o.
        /// It acts only while AppState.SwitchPulseMs is 0, and any failure ends the pass silently.
        /// </summary>
        private void dk_Ctrl(object o)
        {
            try
            {
                if (AppState.SwitchPulseMs == 0)
                {
                        // o is 1 from the load thread and 0 from Closed; a value outside Int16
                        // range throws and is swallowed by the catch.
                        int ms = Convert.ToInt16(o);
                        // Two steps: getdkID maps the camera id to switch ids, then getdksb
                        // resolves those ids to devices.
                        l_dk = CameraCommands.getdksb(CameraCommands.getdkID(Camera.sxtId));
                        if (l_dk.Count > 0)
                        {
                            foreach (SwitchDevice dK in l_dk)
                            {
                                CameraCommands.dk_Control(dK, ms);
                                // Pauses 100 ms after every device, so a pass over 3 devices takes
                                // at least 300 ms; the closing pass spends this time on the UI
                                // thread.
                                System.Threading.Thread.Sleep(100);
                            }
                        }
                }
                
            }
            catch
            {

            }
        }
        /// <summary>
        /// Release handler: sends the same command as Image_MouseDown for the button's Tag but with
        /// stop flag 1, ending the motion started on press. Speed is 5 in both handlers.
        /// </summary>
        private void Image_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Image btn = (Image)sender;
                // For a camera whose name contains "可见光" the controls are mirrored: Left/Right,
                // Up/Down and each diagonal pair are swapped, so the "Right" button sends
                // PTZ_PAN_LEFT, while zoom, focus and Auto keep their plain codes. The else branch
                // maps each Tag directly.
                if (Camera.CameraName.IndexOf("可见光") > -1)
                {
                    // A Tag not listed sends nothing; a null Tag throws and is logged by the
                    // catch.
                    switch (btn.Tag.ToString().Trim())
                    {
                        case "Right":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, PTZ_PAN_LEFT, 1, 5);
                            break;
                        case "Left":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, PTZ_PAN_RIGHT, 1, 5);
                            break;
                        case "Auto":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, PTZ_PAN_AUTO, 1, 5);
                            break;
                        case "Down":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, PTZ_TILT_UP, 1, 5);
                            break;
                        case "Up":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, PTZ_TILT_DOWN, 1, 5);
                            break;
                        case "RightDown":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, PTZ_UP_LEFT, 1, 5);
                            break;
                        case "LeftDown":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, PTZ_UP_RIGHT, 1, 5);
                            break;
                        case "RightUp":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, PTZ_DOWN_LEFT, 1, 5);
                            break;
                        case "LeftUp":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, PTZ_DOWN_RIGHT, 1, 5);
                            break;

                        case "ZoomIn":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, PTZ_ZOOM_IN, 1, 5);
                            break;
                        case "ZoomOut":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, PTZ_ZOOM_OUT, 1, 5);
                            break;
                        case "FOCUS_NEAR":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, PTZ_FOCUS_NEAR, 1, 5);
                            break;
                        case "FOCUS_FAR":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, PTZ_FOCUS_FAR, 1, 5);
                            break;
                    }
                }
                else
                {
                    switch (btn.Tag.ToString().Trim())
                    {
                        case "Left":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, PTZ_PAN_LEFT, 1, 5);
                            break;
                        case "Right":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, PTZ_PAN_RIGHT, 1, 5);
                            break;
                        case "Auto":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, PTZ_PAN_AUTO, 1, 5);
                            break;
                        case "Up":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, PTZ_TILT_UP, 1, 5);
                            break;
                        case "Down":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, PTZ_TILT_DOWN, 1, 5);
                            break;
                        case "LeftUp":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, PTZ_UP_LEFT, 1, 5);
                            break;
                        case "RightUp":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, PTZ_UP_RIGHT, 1, 5);
                            break;
                        case "LeftDown":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, PTZ_DOWN_LEFT, 1, 5);
                            break;
                        case "RightDown":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, PTZ_DOWN_RIGHT, 1, 5);
                            break;

                        case "ZoomIn":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, PTZ_ZOOM_IN, 1, 5);
                            break;
                        case "ZoomOut":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, PTZ_ZOOM_OUT, 1, 5);
                            break;
                        case "FOCUS_NEAR":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, PTZ_FOCUS_NEAR, 1, 5);
                            break;
                        case "FOCUS_FAR":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, PTZ_FOCUS_FAR, 1, 5);
                            break;
                    }
                }
                LoadZoomFocus();
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry(string.Format("Image_MouseUp()"), ex.Message);
            }
        }

        /// <summary>
        /// Press handler: stop flag 0 starts continuous motion at speed 5, which lasts until
        /// Image_MouseUp sends the same code with stop flag 1. Both handlers must map each Tag to
        /// the same code, or the release would stop a different command than the press started.
        /// </summary>
        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Image btn = (Image)sender;
                // Same name test and the same mirrored mapping as in Image_MouseUp.
                if (Camera.CameraName.IndexOf("可见光") > -1)
                {
                    switch (btn.Tag.ToString().Trim())
                    {
                        case "Right":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, PTZ_PAN_LEFT, 0, 5);
                            break;
                        case "Left":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, PTZ_PAN_RIGHT, 0, 5);
                            break;
                        case "Auto":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, PTZ_PAN_AUTO, 0, 5);
                            break;
                        case "Down":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, PTZ_TILT_UP, 0, 5);
                            break;
                        case "Up":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, PTZ_TILT_DOWN, 0, 5);
                            break;
                        case "RightDown":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, PTZ_UP_LEFT, 0, 5);
                            break;
                        case "LeftDown":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, PTZ_UP_RIGHT, 0, 5);
                            break;
                        case "RightUp":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, PTZ_DOWN_LEFT, 0, 5);
                            break;
                        case "LeftUp":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, PTZ_DOWN_RIGHT, 0, 5);
                            break;

                        case "ZoomIn":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, PTZ_ZOOM_IN, 0, 5);
                            break;
                        case "ZoomOut":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, PTZ_ZOOM_OUT, 0, 5);
                            break;
                        case "FOCUS_NEAR":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, PTZ_FOCUS_NEAR, 0, 5);
                            break;
                        case "FOCUS_FAR":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, PTZ_FOCUS_FAR, 0, 5);
                            break;
                    }
                }
                else
                {
                    switch (btn.Tag.ToString().Trim())
                    {
                        case "Left":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, PTZ_PAN_LEFT, 0, 5);
                            break;
                        case "Right":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, PTZ_PAN_RIGHT, 0, 5);
                            break;
                        case "Auto":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, PTZ_PAN_AUTO, 0, 5);
                            break;
                        case "Up":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, PTZ_TILT_UP, 0, 5);
                            break;
                        case "Down":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, PTZ_TILT_DOWN, 0, 5);
                            break;
                        case "LeftUp":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, PTZ_UP_LEFT, 0, 5);
                            break;
                        case "RightUp":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, PTZ_UP_RIGHT, 0, 5);
                            break;
                        case "LeftDown":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, PTZ_DOWN_LEFT, 0, 5);
                            break;
                        case "RightDown":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, PTZ_DOWN_RIGHT, 0, 5);
                            break;

                        case "ZoomIn":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, PTZ_ZOOM_IN, 0, 5);
                            break;
                        case "ZoomOut":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, PTZ_ZOOM_OUT, 0, 5);
                            break;
                        case "FOCUS_NEAR":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, PTZ_FOCUS_NEAR, 0, 5);
                            break;
                        case "FOCUS_FAR":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, PTZ_FOCUS_FAR, 0, 5);
                            break;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the camera to its initial position. When logged in and Init_wz is set, CamMove
        /// is called directly. Otherwise index 0 is selected, which is the ".." entry LoadData adds
        /// first; its SelectionChanged handler then moves to the position stored with that entry.
        /// </summary>
        private void Image_MouseDown1(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (m_lUserID >= 0 && Camera.Init_wz != "")
                {
                    CamMove(m_lUserID, Camera.Init_wz, false);
                }
                else
                {
                    if (l_wzlb_sd.SelectedIndex != 0)
                        l_wzlb_sd.SelectedIndex = 0;
                }
            }
            catch
            {
            }
        }

        private void LoadZoomFocus()
        {
        }

        /// <summary>
        /// Shows the up/stop/down images only when Camera.Init_cz_wz is set, because up_MouseDown
        /// writes that value into every frame. It also attaches this window's handler to the shared
        /// AppState.server_sjsb.
        /// </summary>
        private void Load_Move()
        {
            try
            {
                if (!string.IsNullOrEmpty(Camera.Init_cz_wz))
                {
                    up.Visibility = Visibility.Visible;
                    stop.Visibility = Visibility.Visible;
                    down.Visibility = Visibility.Visible;
                }
                else
                {
                    up.Visibility = Visibility.Hidden;
                    stop.Visibility = Visibility.Hidden;
                    down.Visibility = Visibility.Hidden;
                }
                // Three cases: a running server gets only a subscription; a server that exists but
                // is not running gets none; with no server, one is created on AppState.port_sjsb
                // with UTF-8, subscribed and started, so later windows hit the first case.
                if (AppState.server_sjsb != null)
                {
                    if (AppState.server_sjsb.IsRunning)
                    {
                        AppState.server_sjsb.DatagramReceived += server_sjsb_PlaintextReceived;
                    }
                }
                else
                {
                    AppState.server_sjsb = new AsyncTcpServer(AppState.port_sjsb);
                    AppState.server_sjsb.Encoding = System.Text.Encoding.UTF8;
                    AppState.server_sjsb.DatagramReceived += server_sjsb_PlaintextReceived;
                    AppState.server_sjsb.Start();
                }
            }
            catch
            {
            }
        }

        public void server_sjsb_PlaintextReceived(object sender, TcpDatagramReceivedEventArgs<byte[]> e)
        {
            try
            {
            }
            catch
            {
            }
        }

        /// <summary>
        /// Preview and list loading run on background threads so the SDK login and database query
        /// do not block the UI. Load_Move stays on the UI thread because it sets control
        /// visibility.
        /// </summary>
        private void DXWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Threading.Thread thread = new System.Threading.Thread(Preview);
                thread.IsBackground = true;
                thread.Start();
                thread = new System.Threading.Thread(LoadData);
                thread.IsBackground = true;
                thread.Start();
                Load_Move();
            }
            catch
            {
            }

        }

        /// <summary>
        /// Fills l_wzlb_sd with the positions recorded for this station and camera. Each item's
        /// text is "dwmc (jcdxmc)" and its value is "cameraId,data", which
        /// l_wzlb_sd_SelectionChanged splits at the comma.
        /// </summary>
        private void LoadData()
        {
            try
            {
                using (MySql.Data.MySqlClient.MySqlConnection cn = new MySql.Data.MySqlClient.MySqlConnection(DatabaseHelper.DBConfig.ConString))
                {
                    // CONCAT_WS skips NULL arguments, so a row with NULL data yields a value
                    // holding only the id; selecting that row makes Split(',')[1] throw, and the
                    // selection handler swallows it.
                    string sql = "select CONCAT(a.dwmc, ' (', a.jcdxmc, ')') as mc, CONCAT_WS(',',b.Id,a.data) as Id from jcdwb a INNER JOIN jksbb b ON a.sxtId = b.ID  where a.czId = @czId and b.ID = @sxtId order by a.Id";
                    MySql.Data.MySqlClient.MySqlCommand cmd = new MySql.Data.MySqlClient.MySqlCommand(sql, cn);
                    cmd.Parameters.AddWithValue("@czId", AppState.StationId);
                    cmd.Parameters.AddWithValue("@sxtId", Camera.sxtId);
                    cn.Open();
                    MySql.Data.MySqlClient.MySqlDataReader dr = cmd.ExecuteReader();
                    // The ".." entry is added only when at least one row exists, so an empty
                    // result leaves the list with no items at all.
                    if (dr.HasRows)
                    {
                        // The first entry, at index 0, carries Init_wz, so Image_MouseDown1 can
                        // return to the start position by selecting it.
                        ListboxItem lb = new ListboxItem("..", string.Format("{0},{1}", Camera.sxtId, Camera.Init_wz));
                        // This runs on a background thread, so items are added through the list's
                        // dispatcher. Invoke waits until the add finishes, so the captured lb is
                        // used before the next row replaces it.
                        l_wzlb_sd.Dispatcher.Invoke(() =>
                        {
                            l_wzlb_sd.Items.Add(lb);
                        });
                        while (dr.Read())
                        {
                            lb = new ListboxItem(dr["mc"].ToString().Trim(), dr["Id"].ToString().Trim());
                            l_wzlb_sd.Dispatcher.Invoke(() =>
                            {
                                l_wzlb_sd.Items.Add(lb);
                            });
                        }
                    }
                    // The reader is closed here; the connection itself is disposed by the using
                    // block.
                    dr.Close();
                }
            }
            catch
            {

            }
        }

        #region 外部方法
        //预览
        private void Preview()
        {
            // Logs into the camera with its address, account, password and port, storing the id in
            // m_lUserID. It then starts live video into the WinForms PictureBox hosted in Pic and
            // stores that handle in m_lRealHandle.
            try
            {
                bool bln = false;
                IntPtr ptrChannel;
                ptrChannel = new IntPtr();
                m_lUserID = -1;
                CHCNetSDK.NET_DVR_USER_LOGIN_INFO struLoginInfo = new CHCNetSDK.NET_DVR_USER_LOGIN_INFO();
                CHCNetSDK.NET_DVR_DEVICEINFO_V40 deviceInfo = new CHCNetSDK.NET_DVR_DEVICEINFO_V40();
                bln = CameraCommands.Login(ref m_lUserID, Camera.IpAddress, Camera.Account, Camera.Password, Camera.PortNo, ref struLoginInfo, ref deviceInfo);
                // Pic.Child is cast with as, so a child that is not a PictureBox is passed as
                // null.
                CameraCommands.Preview(this, Pic.Child as System.Windows.Forms.PictureBox, m_lUserID, ref ptrChannel, ref m_lRealHandle, 1);
                LoadZoomFocus();
            }
            catch (Exception ex)
            {
                // Name is read through the dispatcher because this runs on a background thread,
                // and the window's properties belong to the UI thread.
                Log.WriteLogEntry(string.Format("{0}.Preview()", Dispatcher.Invoke(() => this.Name)), ex.Message);
            }
        }

        /// <summary>
        /// Moves the camera to an absolute position written as "pan|tilt|zoom"; a string with fewer
        /// than three parts throws, and the catch swallows it. With wait set, it polls PtzGet once
        /// a second. Polling stops when the reading equals the target or when it repeats the
        /// previous reading, which means the camera stopped somewhere else.
        /// </summary>
        private void CamMove(int m_userId, string wz, bool wait)
        {
            try
            {
                string[] items = wz.Split('|');
                CameraCommands.PtzSet(m_userId, items[0], items[1], items[2]);
                if (wait)
                {
                    string qw_Pan = "";
                    string qw_Tilt = "";
                    string qw_Zoom = "";
                    string hw_Pan = "";
                    string hw_Tilt = "";
                    string hw_Zoom = "";
                    // Worked case with target "100|20|1": the first poll reads 50,10,1, which
                    // neither matches nor repeats the empty previous reading, so it is stored and
                    // the loop sleeps; the second poll reads 100,20,1 and the loop breaks. If the
                    // camera halts at 80,20,1, two equal readings in a row end the loop.
                    while (qw_Pan != items[0] || qw_Tilt != items[1] || qw_Zoom != items[2])
                    {
                        CameraCommands.PtzGet(m_userId, ref qw_Pan, ref qw_Tilt, ref qw_Zoom);
                        if ((qw_Pan == items[0] && qw_Tilt == items[1] && qw_Zoom == items[2]) || (qw_Pan == hw_Pan && qw_Tilt == hw_Tilt && qw_Zoom == hw_Zoom)) break;
                        hw_Pan = qw_Pan;
                        hw_Tilt = qw_Tilt;
                        hw_Zoom = qw_Zoom;
                        System.Threading.Thread.Sleep(1000);
                    }
                }

            }
            catch
            {
            }
        }
        #endregion

        /// <summary>
        /// Teardown order: wait for the load pass of dk_Ctrl, run the closing pass with 0 on this
        /// thread, then stop the preview and log out. The inner try lets the handles be reset to -1
        /// even when a release call throws.
        /// </summary>
        private void DXWindow_Closed(object sender, EventArgs e)
        {
            try
            {
                // If th1 never started, IsAlive is false and the join is skipped.
                if (th1.IsAlive) th1.Join();
                dk_Ctrl(0);
                try
                {
                    if (m_lRealHandle > -1)
                        CameraCommands.StopPreview(m_lRealHandle);
                    if (m_lUserID > -1)
                        CameraCommands.Logout(m_lUserID);
                    if (last == 1)
                    {
                        if (mUserID != IntPtr.Zero) CameraCommands.ClientStop(mUserID);
                        mUserID = IntPtr.Zero;
                    }
                    GC.Collect();
                }
                catch
                {
                }
                m_lUserID = -1;
                m_lRealHandle = -1;
            }
            catch
            {
            }

        }

        /// <summary>
        /// Sends a 5-byte frame to AppState.DataClient through the shared server, but only while
        /// that client has a remote endpoint. Bytes 0 to 2 are fixed, byte 3 comes from
        /// Camera.Init_cz_wz, and byte 4 depends on the Tag. Tags are compared trimmed and
        /// lower-cased, and any other Tag sends nothing.
        /// </summary>
        private void up_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (AppState.DataClient.Client.RemoteEndPoint != null)
                {
                    Image img = (Image)sender;
                    byte[] cmdbytes = new byte[] { 0xff, 0x10, 0x00, 0x00, 0x00 };
                    switch (img.Tag.ToString().Trim().ToLower())
                    {
                        case "up":
                            cmdbytes = new byte[] { 0xff, 0x10, 0x11, 0x01, 0xdd };
                            // Init_cz_wz is parsed as Int16 and cast to byte, which keeps only the
                            // low 8 bits: "3" gives 0x03 and "300" gives 0x2C. A non-numeric value
                            // throws and is logged.
                            cmdbytes[3] = (byte)Convert.ToInt16(Camera.Init_cz_wz);
                            AppState.server_sjsb.Send(AppState.DataClient, cmdbytes);
                            break;
                        case "down":
                            cmdbytes = new byte[] { 0xff, 0x10, 0x11, 0x01, 0xee };
                            cmdbytes[3] = (byte)Convert.ToInt16(Camera.Init_cz_wz);
                            AppState.server_sjsb.Send(AppState.DataClient, cmdbytes);
                            break;
                        case "stop":
                            cmdbytes = new byte[] { 0xff, 0x10, 0x11, 0x01, 0xcc };
                            cmdbytes[3] = (byte)Convert.ToInt16(Camera.Init_cz_wz);
                            AppState.server_sjsb.Send(AppState.DataClient, cmdbytes);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("up_MouseDown()", ex.Message);
            }
        }

        /// <summary>
        /// Moves the camera to the position stored with the selected entry: the item value
        /// "id,pan|tilt|zoom" is split at the comma, and the second part goes to CamMove without
        /// waiting. Index -1, a cleared selection, does nothing.
        /// </summary>
        private void l_wzlb_sd_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (l_wzlb_sd.SelectedIndex > -1)
                {
                    string wz = ((ListboxItem)l_wzlb_sd.Items[l_wzlb_sd.SelectedIndex]).Value.ToString().Trim().Split(',')[1];
                    CamMove(m_lUserID, wz, false);
                }
            }
            catch
            {
            }
        }

        //设置下拉框位置
        public CustomPopupPlacement[] CustomPopupPlace(System.Windows.Size popupSize, System.Windows.Size targetSize, System.Windows.Point offset)
        {
            // Placement callback that puts the popup's bottom-right corner 10 units inside the
            // target's bottom-right; with an 800×600 target and a 200×100 popup the point is (590,
            // 490). The offset argument is ignored, and both entries share the point, differing
            // only in primary axis.
            Point point = new Point(targetSize.Width - popupSize.Width-10, targetSize.Height - popupSize.Height-10);
            CustomPopupPlacement verticalPlacement = new CustomPopupPlacement(point, PopupPrimaryAxis.Vertical);
            CustomPopupPlacement horizontalPlacement = new CustomPopupPlacement(point, PopupPrimaryAxis.Horizontal);
            CustomPopupPlacement[] ttt = new CustomPopupPlacement[]
            {
                verticalPlacement,
                horizontalPlacement
            };
            return ttt;

        }
        

        private void DXWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Changing HorizontalOffset makes the Popup recompute its position, and restoring it
            // leaves the net offset unchanged; this keeps the popup placed against the resized
            // window.
            double temp = popup.HorizontalOffset;
            popup.HorizontalOffset = temp + 1;
            popup.HorizontalOffset = temp;
        }

        private void DXWindow_LocationChanged(object sender, EventArgs e)
        {
            // Same nudge after a move, since an open Popup does not follow its owner window by
            // itself.
            double temp = popup.HorizontalOffset;
            popup.HorizontalOffset = temp + 1;
            popup.HorizontalOffset = temp;
        }

        private void txtFocus_LostFocus(object sender, RoutedEventArgs e)
        {
        }
    }
}
