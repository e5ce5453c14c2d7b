/*
 * Shows a camera's two channels side by side, lets the user steer it and pick saved positions, and
 * drives a separate lift device. When the window loads, one background thread logs in to the
 * camera and starts both previews, and another fills the position list from MySQL. The resulting
 * login and preview handles are stored in fields and shared by the PTZ mouse handlers, the
 * position-move code and the close handler. The close handler stops the previews before logging
 * out. Lift commands go as five-byte messages through the application-wide lift server and client
 * in AppState.
 */
using System;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using DevExpress.Xpf.Core;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.Threading;
using System.Linq;
using System.Windows.Interop;

namespace fenriFen
{
    /// <summary>
    /// Frm_Video2.xaml 的交互逻辑
    /// </summary>
    public partial class Frm_Video2 : DXWindow
    {
        /// <summary>
        /// Preview handle for channel 1 in the left picture box; -1 means no preview. All PTZ
        /// commands go through this handle, so they only work once Preview has set it.
        /// </summary>
        public Int32 m_lRealHandle0 = -1;
        public Int32 m_lRealHandle1 = -1;
        /// <summary>
        /// Login handle filled in by CameraCommands.Login and used for position moves and logout;
        /// -1 means not logged in.
        /// </summary>
        public Int32 m_lUserID = -1;
        /// <summary>
        /// When this is 1, closing also stops the client held in mUserID.
        /// </summary>
        public Int32 last = 0;
        private IntPtr mUserID = IntPtr.Zero;
        /// <summary>
        /// The loading threads read address, credentials, camera id and positions from here, so it
        /// has to be filled before the window loads.
        /// </summary>
        public CameraInfo Camera = new CameraInfo();

        #region 构造函数

        public Frm_Video2()
        {
            InitializeComponent();
        }
        #endregion

        #region 海康转台操作
        /// <summary>
        /// 控制视频转台
        /// </summary>
        private void Image_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // The image's Tag selects the command. Any exception, such as a null Tag or a
                // sender that is not an Image, is swallowed, so the click just does nothing.
                Image o = (Image)sender;
                switch (o.Tag.ToString().Trim())
                {
                    case "Right":
                        // Each tag sends the opposite-direction constant: "Right" sends PAN_LEFT
                        // and "Up" sends TILT_DOWN. Release sends 1 as the third argument where
                        // press sends 0, which in this SDK stops the motion that the press
                        // started. Speed is fixed at 5.
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle0, (uint)CHCNetSDK.PAN_LEFT, 1, 5);
                        break;
                    case "Left":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle0, (uint)CHCNetSDK.PAN_RIGHT, 1, 5);
                        break;
                    case "Auto":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle0, (uint)CHCNetSDK.PAN_AUTO, 1, 5);
                        break;
                    case "Down":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle0, (uint)CHCNetSDK.TILT_UP, 1, 5);
                        break;
                    case "Up":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle0, (uint)CHCNetSDK.TILT_DOWN, 1, 5);
                        break;
                    case "RightDown":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle0, (uint)CHCNetSDK.UP_LEFT, 1, 5);
                        break;
                    case "LeftDown":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle0, (uint)CHCNetSDK.UP_RIGHT, 1, 5);
                        break;
                    case "RightUp":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle0, (uint)CHCNetSDK.DOWN_LEFT, 1, 5);
                        break;
                    case "LeftUp":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle0, (uint)CHCNetSDK.DOWN_RIGHT, 1, 5);
                        break;
                    case "ZoomIn":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle0, (uint)CHCNetSDK.ZOOM_IN, 1, 5);
                        break;
                    case "ZoomOut":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle0, (uint)CHCNetSDK.ZOOM_OUT, 1, 5);
                        break;
                    case "FOCUS_NEAR":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle0, (uint)CHCNetSDK.FOCUS_NEAR, 1, 5);
                        break;
                    case "FOCUS_FAR":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle0, (uint)CHCNetSDK.FOCUS_FAR, 1, 5);
                        break;
                }
            }
            catch { }
        }
        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Image o = (Image)sender;
                switch (o.Tag.ToString().Trim())
                {
                    case "Right":
                        // Same mapping as Image_MouseUp but with 0 as the third argument, so the
                        // move starts on press and keeps going until the button is released.
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle0, (uint)CHCNetSDK.PAN_LEFT, 0, 5);
                        break;
                    case "Left":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle0, (uint)CHCNetSDK.PAN_RIGHT, 0, 5);
                        break;
                    case "Auto":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle0, (uint)CHCNetSDK.PAN_AUTO, 0, 5);
                        break;
                    case "Down":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle0, (uint)CHCNetSDK.TILT_UP, 0, 5);
                        break;
                    case "Up":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle0, (uint)CHCNetSDK.TILT_DOWN, 0, 5);
                        break;
                    case "RightDown":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle0, (uint)CHCNetSDK.UP_LEFT, 0, 5);
                        break;
                    case "LeftDown":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle0, (uint)CHCNetSDK.UP_RIGHT, 0, 5);
                        break;
                    case "RightUp":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle0, (uint)CHCNetSDK.DOWN_LEFT, 0, 5);
                        break;
                    case "LeftUp":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle0, (uint)CHCNetSDK.DOWN_RIGHT, 0, 5);
                        break;
                    case "ZoomIn":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle0, (uint)CHCNetSDK.ZOOM_IN, 0, 5);
                        break;
                    case "ZoomOut":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle0, (uint)CHCNetSDK.ZOOM_OUT, 0, 5);
                        break;
                    case "FOCUS_NEAR":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle0, (uint)CHCNetSDK.FOCUS_NEAR, 0, 5);
                        break;
                    case "FOCUS_FAR":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle0, (uint)CHCNetSDK.FOCUS_FAR, 0, 5);
                        break;
                }
            }
            catch { }
        }

        /// <summary>
        /// 调转摄像头位置
        /// </summary>
        private void Image_MouseDown1(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Setting the index to 0 raises SelectionChanged, which moves to item 0, built in
                // LoadData from Init_wz. If item 0 is already selected, setting it again raises no
                // event, so the move is made here instead.
                if (l_wzlb_sd.SelectedIndex != 0)
                {
                    l_wzlb_sd.SelectedIndex = 0;
                }
                else if (this.Camera.Init_wz != "")
                {
                    this.CamMove(m_lUserID, this.Camera.Init_wz, false);
                }
            }
            catch { }
        }

        private void Load_Move()
        {
            try
            {
                // The lift buttons only make sense with a lift address, because up_MouseDown
                // writes Init_cz_wz into each message.
                if (!string.IsNullOrEmpty(this.Camera.Init_cz_wz))
                {
                    this.up.Visibility = Visibility.Visible;
                    this.stop.Visibility = Visibility.Visible;
                    this.down.Visibility = Visibility.Visible;
                }
                else
                {
                    this.up.Visibility = Visibility.Hidden;
                    this.stop.Visibility = Visibility.Hidden;
                    this.down.Visibility = Visibility.Hidden;
                }
            }
            catch { }
        }
        #endregion

        #region 升降设备
        public void server_sjsb_PlaintextReceived(object sender, TcpDatagramReceivedEventArgs<byte[]> e)
        {
            try
            {
            }
            catch { }
        }
        #endregion

        #region 动作
        private void DXWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                //预览
                Thread t = new Thread(Preview);
                // Background threads do not keep the process alive after the window closes.
                // Preview and LoadData run at the same time and may finish in either order.
                t.IsBackground = true;
                t.Start();
                //摄像头位置列表
                t = new Thread(LoadData);
                t.IsBackground = true;
                t.Start();
                //是否显示摄像头控制按钮
                Load_Move();
            }
            catch { }
        }

        /// <summary>
        /// 位置列表加载
        /// </summary>
        private void LoadData()
        {
            try
            {
                using (MySql.Data.MySqlClient.MySqlConnection conn = new MySql.Data.MySqlClient.MySqlConnection(DatabaseHelper.DBConfig.ConString))
                {
                    // CONCAT_WS builds each value as "cameraId,data", which
                    // l_wzlb_sd_SelectionChanged splits on commas. If a.data is NULL, CONCAT_WS
                    // leaves it out, the value has no comma, and selecting that row throws inside
                    // the swallowed handler.
                    string cmdText = "select CONCAT(a.dwmc, ' (', a.jcdxmc, ')') as mc, CONCAT_WS(',',b.Id,a.data) as Id from jcdwb a INNER JOIN jksbb b ON a.sxtId = b.ID  where a.czId = @czId and b.ID = @sxtId order by a.Id";
                    MySql.Data.MySqlClient.MySqlCommand cmd = new MySql.Data.MySqlClient.MySqlCommand(cmdText, conn);
                    cmd.Parameters.AddWithValue("@czId", AppState.StationId);
                    cmd.Parameters.AddWithValue("@sxtId", this.Camera.sxtId);
                    conn.Open();
                    MySql.Data.MySqlClient.MySqlDataReader dr = cmd.ExecuteReader();
                    // The ".." entry is added only when the query returns rows. Its value uses the
                    // same "id,position" shape, so selecting it returns the camera to Init_wz.
                    if (dr.HasRows)
                    {
                        ListboxItem sd1 = new ListboxItem("..", string.Format("{0},{1}", this.Camera.sxtId, this.Camera.Init_wz));
                        // This runs on a worker thread, so list changes are marshalled to the UI
                        // thread. Invoke blocks until each item is added, which keeps the items in
                        // query order.
                        Dispatcher.Invoke(() => this.l_wzlb_sd.Items.Add(sd1));

                        while (dr.Read())
                        {
                            ListboxItem sd = new ListboxItem(dr["mc"].ToString().Trim(), dr["Id"].ToString().Trim());
                            Dispatcher.Invoke(() => this.l_wzlb_sd.Items.Add(sd));
                        }
                    }
                    dr.Close();
                }
            }
            catch { }
        }

        /// <summary>
        /// 摄像头实时预览
        /// </summary>
        private void Preview()
        {
            try
            {
                bool t = false;
                IntPtr ipWnd = new IntPtr();
                // Reset before login, so a failed login leaves -1 and the close handler skips the
                // logout.
                this.m_lUserID = -1;
                CHCNetSDK.NET_DVR_USER_LOGIN_INFO struLogin = new CHCNetSDK.NET_DVR_USER_LOGIN_INFO();
                CHCNetSDK.NET_DVR_DEVICEINFO_V40 struDeviceInfoV40 = new CHCNetSDK.NET_DVR_DEVICEINFO_V40();
                //登录
                t = CameraCommands.Login(ref m_lUserID, this.Camera.IpAddress, this.Camera.Account, this.Camera.Password, this.Camera.PortNo, ref struLogin, ref struDeviceInfoV40);
                //通道1预览到左侧窗口
                CameraCommands.Preview(this, this.PicLeft.Child as System.Windows.Forms.PictureBox, m_lUserID, ref ipWnd, ref m_lRealHandle0, 1);
                //通道2预览到右侧窗口
                CameraCommands.Preview(this, this.PicRight.Child as System.Windows.Forms.PictureBox, m_lUserID, ref ipWnd, ref m_lRealHandle1, 2);

            }
            catch (Exception ex)
            {
                // Unlike the other handlers, a failure here is logged, with the message only.
                Log.WriteLogEntry("Preview()", ex.Message);
            }
        }

        /// <summary>
        /// 摄像头转动
        /// </summary>
        /// <param name="m_userId">登陆句柄</param>
        /// <param name="wz">位置（P、T、Z 三个数值，以'|'分隔）</param>
        /// <param name="wait">是否等待</param>
        private void CamMove(int m_userId, string wz, bool wait)
        {
            try
            {
                // wz must hold at least three '|'-separated parts, such as "10|20|1". With fewer
                // parts the indexing throws and the move is silently skipped.
                string[] m_user = wz.Split('|');
                CameraCommands.PtzSet(m_userId, m_user[0], m_user[1], m_user[2]);
                if (wait)
                {
                    //直到摄像机停止转动
                    string pt = "";
                    string tt = "";
                    string zt = "";
                    string pt1 = "";
                    string tt1 = "";
                    string zt1 = "";
                    // Polls once a second and stops as soon as the reading matches the target. It
                    // also stops when two readings in a row are equal, meaning the camera stopped
                    // short. Example with target "10|20|1": the readings "5|20|1" then "10|20|1"
                    // end on the match, and "5|20|1" read twice ends on the repeat.
                    while (!((pt == m_user[0]) && (tt == m_user[1]) && (zt == m_user[2])))
                    {
                        CameraCommands.PtzGet(m_userId, ref pt, ref tt, ref zt);
                        if (pt == m_user[0] && tt == m_user[1] && zt == m_user[2]) break;
                        if ((pt == pt1) && (tt == tt1) && (zt == zt1)) break; else { pt1 = pt; tt1 = tt; zt1 = zt; System.Threading.Thread.Sleep(1000); }
                    }
                }
            }
            catch { }
        }

        private void DXWindow_Closed(object sender, EventArgs e)
        {
            try
            {
                try
                {
                    // Both previews are stopped before the logout, because they run under that
                    // login.
                    if (m_lRealHandle0 > -1) { CameraCommands.StopPreview(m_lRealHandle0); }
                    if (m_lRealHandle1 > -1) { CameraCommands.StopPreview(m_lRealHandle1); }
                    if (m_lUserID > -1) CameraCommands.Logout(m_lUserID);//登出
                    if (last == 1)
                    {
                        if (mUserID != IntPtr.Zero) CameraCommands.ClientStop(mUserID);
                        mUserID = IntPtr.Zero;
                    }
                    GC.Collect();
                }
                catch { }
                // The inner try means these resets happen even if a stop or logout call throws, so
                // a second close does not reuse old handles.
                m_lUserID = -1;
                m_lRealHandle0 = m_lRealHandle1 = -1;
            }
            catch { }
        }
        /// <summary>
        /// 升降摄像机
        /// </summary>
        private void up_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Commands go out only while the shared data client has a remote endpoint. A null
                // client throws and is swallowed.
                if (AppState.DataClient.Client.RemoteEndPoint != null)
                {
                    Image o = (Image)sender;
                    byte[] msg = new byte[5];
                    // Tags are compared in lower case, so "Up", "UP" and "up" all match.
                    switch (o.Tag.ToString().Trim().ToLower())
                    {
                        case "up":
                            msg = new byte[] { 0xFF, 0x10, 0x11, 0x01, 0xdd };
                            // Byte 3 is replaced by Init_cz_wz, parsed as a 16-bit integer and
                            // cast to byte. "3" gives 0x03, and "300" wraps to 44 in an unchecked
                            // cast. Text that is not a number throws, so nothing is sent.
                            msg[3] = (byte)Convert.ToInt16(this.Camera.Init_cz_wz);
                            AppState.server_sjsb.Send(AppState.DataClient, msg);
                            break;
                        case "down":
                            msg = new byte[] { 0xFF, 0x10, 0x11, 0x01, 0xee };
                            msg[3] = (byte)Convert.ToInt16(this.Camera.Init_cz_wz);
                            AppState.server_sjsb.Send(AppState.DataClient, msg);
                            break;
                        case "stop":
                            msg = new byte[] { 0xFF, 0x10, 0x11, 0x01, 0xCC };
                            msg[3] = (byte)Convert.ToInt16(this.Camera.Init_cz_wz);
                            AppState.server_sjsb.Send(AppState.DataClient, msg);
                            break;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// 摄像头位置选择
        /// </summary>
        private void l_wzlb_sd_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            try
            {
                if (l_wzlb_sd.SelectedIndex > -1)
                {
                    // Takes the text between the first and second commas of "cameraId,position";
                    // anything after a further comma is dropped. The position text then goes to
                    // CamMove without waiting, so this UI-thread handler returns right away.
                    string wz = ((ListboxItem)l_wzlb_sd.Items[l_wzlb_sd.SelectedIndex]).Value.ToString().Trim().Split(',')[1];
                    this.CamMove(m_lUserID, wz, false);
                }
            }
            catch { }
        }


        /// <summary>
        /// 摄像头位置列弹出框位置
        /// </summary>
        /// <param name="popupSize">弹出框大小</param>
        /// <param name="targetSize">摄像头预览视窗大小</param>
        /// <param name="offset">The offset.</param>
        public CustomPopupPlacement[] CustomPopupPlace(Size popupSize, Size targetSize, Point offset)
        {
            // Places the popup in the bottom-right corner of the preview, 10 units in from each
            // edge. For an 800×600 target and a 200×300 popup, that gives (590, 290).
            Point point = new Point(targetSize.Width - popupSize.Width - 10, targetSize.Height - popupSize.Height - 10);

            // Both placements use the same point and differ only in primary axis, which WPF uses
            // when the popup has to be shifted to stay on screen.
            CustomPopupPlacement place1 = new CustomPopupPlacement(point, PopupPrimaryAxis.Vertical);
            CustomPopupPlacement place2 = new CustomPopupPlacement(point, PopupPrimaryAxis.Horizontal);

            CustomPopupPlacement[] result = new CustomPopupPlacement[] { place1, place2 };
            return result;
        }
        private void DXWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A WPF popup does not follow its owner window by itself. Changing the offset and
            // setting it back makes it recalculate its position, with no net change in offset.
            double m_value = this.popup.HorizontalOffset;
            this.popup.HorizontalOffset = m_value + 1;
            this.popup.HorizontalOffset = m_value;
        }

        private void DXWindow_LocationChanged(object sender, EventArgs e)
        {
            // Same nudge as DXWindow_SizeChanged, so the popup also follows the window when it is
            // moved.
            double m_value = this.popup.HorizontalOffset;
            this.popup.HorizontalOffset = m_value + 1;
            this.popup.HorizontalOffset = m_value;
        }
        #endregion
    }
}
