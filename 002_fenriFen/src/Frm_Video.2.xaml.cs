/*
 * A WPF window that shows live camera video through CHCNetSDK, steers the camera, and lists stored
 * positions it can move to. When the window loads, two background threads start: Preview logs into
 * the device or devices and begins playback, and LoadData fills the position list from MySQL. On
 * the UI thread, Load_Move sets up the up, down and stop buttons and the shared TCP server.
 * Pressing a direction image starts a PTZ action and releasing it stops the action.
 * Double-clicking a list entry moves the camera to that position. All of these share m_lUserID and
 * m_lRealHandle, which DXWindow_Closed uses to stop playback and log out.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using DB_Con;
using MySql.Data.MySqlClient;

namespace fenriFen
{
    /// <summary>
    /// Frm_Video.xaml 的交互逻辑
    /// </summary>
    public partial class Frm_Video : DevExpress.Xpf.Core.DXWindow
    {
        /// <summary>
        /// Preview handle; -1 means no preview, so DXWindow_Closed skips StopPreview. In the last
        /// == 1 path it is first set to the login id and then passed by ref into comm.Preview.
        /// </summary>
        public Int32 m_lRealHandle = -1;

        /// <summary>
        /// Device login id used for PTZ and position moves; -1 means not logged in, so
        /// DXWindow_Closed skips Logout.
        /// </summary>
        public Int32 m_lUserID = -1;

        /// <summary>
        /// Mode selector. When it is 1, Preview logs into two devices. Any other value gives a
        /// single preview. Double-click moves act only when it is 2.
        /// </summary>
        public int last = 0;

        /// <summary>
        /// Handle filled by comm.iR_Login in the last == 1 path; DXWindow_Closed passes it to
        /// ClientStop only in that mode and only when it is non-zero.
        /// </summary>
        IntPtr mUserID = IntPtr.Zero;
        /// <summary>
        /// Camera record read by Preview, LoadData and the movement handlers, so it must be filled
        /// before the window loads.
        /// </summary>
        public sxtxx sxtxx = new sxtxx();

        public Frm_Video()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 摄像头移动
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Image_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Image b = (Image)sender;
                // The Tag string chooses the PTZ command. An unknown tag does nothing, and a null
                // Tag throws, which the empty catch swallows.
                switch (b.Tag.ToString().Trim())
                {
                    case "Left":
                        // The third argument is 1 on release and 0 in Image_MouseDown, both at
                        // speed 5, so the camera moves only while the button is held.
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.PAN_LEFT, 1, 5);
                        break;
                    case "Right":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.PAN_RIGHT, 1, 5);
                        break;
                    case "Auto":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.PAN_AUTO, 1, 5);
                        break;
                    case "Up":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.TILT_UP, 1, 5);
                        break;
                    case "Down":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.TILT_DOWN, 1, 5);
                        break;
                    case "LeftUp":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.UP_LEFT, 1, 5);
                        break;
                    case "RightUp":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.UP_RIGHT, 1, 5);
                        break;
                    case "LeftDown":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.DOWN_LEFT, 1, 5);
                        break;
                    case "RightDown":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.DOWN_RIGHT, 1, 5);
                        break;
                    case "ZoomIn":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.ZOOM_IN, 1, 5);
                        break;
                    case "ZoomOut":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.ZOOM_OUT, 1, 5);
                        break;
                    case "FOCUS_NEAR":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.FOCUS_NEAR, 1, 5);
                        break;
                    case "FOCUS_FAR":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.FOCUS_FAR, 1, 5);
                        break;
                }
            }
            catch { }
        }

        /// <summary>
        /// 摄像头移动
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Image b = (Image)sender;
                // These cases must match those in Image_MouseUp tag for tag, or an action started
                // here would never receive its release call.
                switch (b.Tag.ToString().Trim())
                {
                    case "Left":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.PAN_LEFT, 0, 5);
                        break;
                    case "Right":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.PAN_RIGHT, 0, 5);
                        break;
                    case "Auto":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.PAN_AUTO, 0, 5);
                        break;
                    case "Up":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.TILT_UP, 0, 5);
                        break;
                    case "Down":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.TILT_DOWN, 0, 5);
                        break;
                    case "LeftUp":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.UP_LEFT, 0, 5);
                        break;
                    case "RightUp":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.UP_RIGHT, 0, 5);
                        break;
                    case "LeftDown":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.DOWN_LEFT, 0, 5);
                        break;
                    case "RightDown":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.DOWN_RIGHT, 0, 5);
                        break;
                    case "ZoomIn":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.ZOOM_IN, 0, 5);
                        break;
                    case "ZoomOut":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.ZOOM_OUT, 0, 5);
                        break;
                    case "FOCUS_NEAR":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.FOCUS_NEAR, 0, 5);
                        break;
                    case "FOCUS_FAR":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.FOCUS_FAR, 0, 5);
                        break;
                }
            }
            catch { }
        }

        private void Image_MouseDown1(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (this.sxtxx.Init_wz != "")
                {
                    // Passes wait = false, so the handler returns right after sending the position
                    // and does not poll.
                    CamMove(m_lUserID, this.sxtxx.Init_wz, false);
                }
            }
            catch { }
        }

        /// <summary>
        /// 加载摄像头转动
        /// </summary>
        private void Load_Move()
        {
            try
            {
                //上移动
                if (!string.IsNullOrEmpty(this.sxtxx.Init_cz_wz))
                {
                    // The three buttons appear only when Init_cz_wz is set, because up_MouseDown
                    // converts that value into byte 3 of every frame it sends.
                    this.up.Visibility = Visibility.Visible;
                    this.stop.Visibility = Visibility.Visible;
                    this.down.Visibility = Visibility.Visible;
                }
                else
                {
                    this.up.Visibility = Visibility.Collapsed;
                    this.stop.Visibility = Visibility.Collapsed;
                    this.down.Visibility = Visibility.Collapsed;
                }
                // The server lives in pub and is shared across windows. If it exists and is
                // running, only this window's handler is attached; if it exists but is stopped,
                // nothing is attached.
                if (pub.server_sjsb != null)
                {
                    if (pub.server_sjsb.IsRunning)
                    {
                        pub.server_sjsb.DatagramReceived += server_sjsb_PlaintextReceived;
                    }
                }
                else
                {
                    // First use creates the server on port 8003 with UTF-8 encoding and subscribes
                    // the handler before Start, so no datagram arrives before the handler is
                    // attached.
                    pub.server_sjsb = new AsyncTcpServer(8003);
                    pub.server_sjsb.Encoding = System.Text.Encoding.UTF8;
                    pub.server_sjsb.DatagramReceived += server_sjsb_PlaintextReceived;
                    pub.server_sjsb.Start();
                }
            }
            catch { }
        }

        /// <summary>
        /// The body is empty, so datagrams from the shared server have no effect in this window.
        /// </summary>
        public void server_sjsb_PlaintextReceived(object sender, TcpDatagramReceivedEventArgs<byte[]> e)
        {
            try
            {

            }
            catch { }
        }
        /// <summary>
        /// Both threads are background threads, so they do not keep the process alive after the
        /// window closes. They run alongside Load_Move on the UI thread, in no set order relative
        /// to each other.
        /// </summary>
        private void DXWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                //视频
                Thread th = new Thread(Preview);
                th.IsBackground = true;
                th.Start();
                //位置列表
                th = new Thread(LoadData);
                th.IsBackground = true;
                th.Start();
                //摄像头转动
                Load_Move();
            }
            catch { }
        }

        /// <summary>
        /// 加载数据
        /// </summary>
        void LoadData()
        {
            try
            {
                //位置
                using (MySqlConnection conn = new MySqlConnection(DBConfig.ConString))
                {
                    // Each row gives display text "wzms-sbmc" and a value "deviceId,wzxx_h".
                    // CONCAT_WS skips NULL parts. For example, device 7 with wzxx_h "100|200|10"
                    // yields "7,100|200|10", and the double-click handler later splits this at the
                    // comma.
                    MySqlCommand cmd = new MySqlCommand("select CONCAT_WS('-',a.wzms,a.sbmc) as ms,CONCAT_WS(',',b.Id,a.wzxx_h) as Id from wzb a INNER JOIN jksbb b ON a.sxtId = b.ID  where a.czId = @czId and b.ID = @sxtId order by a.Id", conn);
                    // Rows are limited to the current user's czId and this window's camera.
                    cmd.Parameters.AddWithValue("@czId", pub.u_cz);
                    cmd.Parameters.AddWithValue("@sxtId", sxtxx.sxtId);
                    if (conn.State != ConnectionState.Open)
                        conn.Open();
                    MySqlDataReader sdr = cmd.ExecuteReader();
                    if (sdr.HasRows)
                    {
                        while (sdr.Read())
                        {
                            ListboxItem lbItem = new ListboxItem(sdr["ms"].ToString().Trim(), sdr["Id"].ToString().Trim());
                            // LoadData runs on a worker thread, so each item is added to the
                            // ListBox through the dispatcher.
                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                l_wzlb_sd.Items.Add(lbItem);
                            }));
                        }
                    }
                    // An exception before this line leaves the reader open, though disposing the
                    // connection still closes it.
                    sdr.Close();
                }
            }
            catch { }
        }


        /// <summary>
        /// 加载
        /// </summary>
        void Preview()
        {
            try
            {
                bool blRet = false;
                // Mode 1 logs into the kjg_ipdz device for the Pic1 preview, then logs into a
                // second device at Ipdz for the Pic preview.
                if (this.last == 1)
                {
                    CHCNetSDK.NET_DVR_USER_LOGIN_INFO struLoginInfo = new CHCNetSDK.NET_DVR_USER_LOGIN_INFO();
                    CHCNetSDK.NET_DVR_DEVICEINFO_V40 DeviceInfo = new CHCNetSDK.NET_DVR_DEVICEINFO_V40();
                    //用户注册设备
                    blRet = comm.Login(ref m_lUserID, this.sxtxx.kjg_ipdz, this.sxtxx.zh, this.sxtxx.mm, this.sxtxx.dkh, ref struLoginInfo, ref DeviceInfo);
                    // Seeded with the login id before comm.Preview receives it by ref and may
                    // replace it with the preview handle.
                    m_lRealHandle = m_lUserID;
                    if (blRet)
                    {
                        ///播放二维码
                        IntPtr previewId = IntPtr.Zero;
                        // previewId is a local variable, so whatever comm.Preview writes to it is
                        // discarded.
                        comm.Preview(this, Pic1.Child as System.Windows.Forms.PictureBox, m_lUserID, ref previewId, ref m_lRealHandle, 1);
                        //播放条码
                        System.Windows.Forms.PictureBox picBox = Pic.Child as System.Windows.Forms.PictureBox;
                        // The second device uses port 3000, and its credentials come from the
                        // IR_USER and IR_PWD app settings rather than from sxtxx.
                        DeviceCfg devcfg_ = new DeviceCfg();
                        devcfg_.devip = this.sxtxx.Ipdz;
                        devcfg_.devname = "红外摄像头";
                        devcfg_.pwd = System.Configuration.ConfigurationManager.AppSettings["IR_PWD"];
                        devcfg_.usr = System.Configuration.ConfigurationManager.AppSettings["IR_USER"];
                        devcfg_.port = 3000;
                        // The login runs on the UI thread because it receives the Handle of a
                        // WinForms PictureBox, which is accessed on the thread that owns the
                        // control.
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            comm.iR_Login(devcfg_, picBox.Handle, ref mUserID);
                        }));
                    }
                    else
                    {
                        // On login failure, an error is shown and DialogResult is set to false on
                        // the UI thread, which closes a window opened with ShowDialog.
                        comm.ShowError("登录失败！");
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            this.DialogResult = false;
                        }));
                    }
                }
                else
                {
                    // Any mode other than 1 uses only the Pic host, so Pic1 is hidden. BeginInvoke
                    // queues this step without waiting for it.
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (ThreadStart)delegate
                    {
                        //隐藏第二个预览窗口
                        Pic1.Visibility = Visibility.Collapsed;
                    });

                    //播放视频
                    IntPtr mUserID = IntPtr.Zero;

                    // Reset before login, so a failed login leaves -1 and DialogResult is not
                    // touched in this branch.
                    this.m_lUserID = -1;
                    CHCNetSDK.NET_DVR_USER_LOGIN_INFO struLoginInfo = new CHCNetSDK.NET_DVR_USER_LOGIN_INFO();
                    CHCNetSDK.NET_DVR_DEVICEINFO_V40 DeviceInfo = new CHCNetSDK.NET_DVR_DEVICEINFO_V40();
                    //用户注册设备
                    //获取枪机用户
                    blRet = comm.Login(ref this.m_lUserID, this.sxtxx.Ipdz, this.sxtxx.zh, this.sxtxx.mm, this.sxtxx.dkh, ref struLoginInfo, ref DeviceInfo);
                    // The local mUserID declared above shadows the field, so the field stays zero
                    // here, which matches DXWindow_Closed clearing it only in mode 1.
                    comm.Preview(this, Pic.Child as System.Windows.Forms.PictureBox, m_lUserID, ref mUserID, ref m_lRealHandle, 1);
                }
            }
            catch { }
        }

        /// <summary>
        /// 转动位置
        /// </summary>
        /// <param name="m_userId">设备登录用户</param>
        /// <param name="wz">xxx|yyy|zzz</param>
        private void CamMove(int m_userId, string wz, bool wait)
        {
            try
            {
                // wz must be "h|v|z". With fewer than three parts, indexing throws and the empty
                // catch ends the move silently.
                string[] wzs = wz.Split('|');
                comm.PtzSet(m_userId, wzs[0], wzs[1], wzs[2]);
                if (wait)
                {
                    string hval = "", vval = "", zval = "";
                    string bhval = "", bvval = "", bzval = "";
                    // Polls the camera once per second. It stops when the reading equals the
                    // target, or when two readings in a row are identical, meaning the camera has
                    // stalled. For example, with target 100|200|10 and readings 50|200|10, then
                    // 90|200|10, then 90|200|10, the loop breaks on the third reading. Both
                    // callers here pass wait = false.
                    while (hval != wzs[0] || vval != wzs[1] || zval != wzs[2])
                    {
                        comm.PtzGet(m_userId, ref hval, ref vval, ref zval);
                        if ((hval == wzs[0] && vval == wzs[1] && zval == wzs[2]) ||
                             (hval == bhval && vval == bvval && zval == bzval))
                        {
                            break;
                        }
                        // The previous values start as empty strings, so the stall check on the
                        // first pass triggers only if PtzGet also returns empty values.
                        bhval = hval;
                        bvval = vval;
                        bzval = zval;

                        Thread.Sleep(1000);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// 关闭动态库
        /// </summary>
        private void DXWindow_Closed(object sender, EventArgs e)
        {
            try
            {
                //先解码释放资源
                try
                {
                    // Preview is stopped before logout, and each step runs only if its handle is
                    // valid.
                    if (m_lRealHandle > -1)
                        comm.StopPreview(m_lRealHandle);
                    if (m_lUserID > -1)
                        comm.Logout(m_lUserID);
                    if (this.last == 1)  //关闭二维码和条码
                    {
                        if (mUserID != IntPtr.Zero)
                            comm.ClientStop(mUserID);
                        mUserID = IntPtr.Zero;
                    }
                    GC.Collect();
                }
                catch { }
                // The handles are reset outside the inner try, so they return to -1 even if
                // stopping or logging out throws.
                m_lUserID = -1;
                m_lRealHandle = -1;
            }
            catch { }
        }

        /// <summary>
        /// 双击移动
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void l_wzlb_sd_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Acts only in mode 2 and only when an item is selected.
                if (l_wzlb_sd.SelectedIndex > -1)
                {
                    if (this.last == 2)  //视频
                    {
                        // The stored value "deviceId,h|v|z" is split at the comma, and the part
                        // after it is passed to CamMove. For example, "7,100|200|10" gives
                        // "100|200|10".
                        string[] str = ((ListboxItem)(l_wzlb_sd.Items[l_wzlb_sd.SelectedIndex])).Value.ToString().Trim().Split(',');
                        string wz = str[1];
                        CamMove(m_lUserID, wz, false);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// 控制上下左右
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void up_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Frames go only to pub.tcp_sjsb. If that client is null or has no socket, the
                // access throws and the empty catch skips sending.
                if (pub.tcp_sjsb.Client.RemoteEndPoint != null)
                {
                    Image a = (Image)sender;
                    byte[] xy = new byte[5];
                    // The tag is lowercased, so "Up" and "up" both match. Any other tag sends
                    // nothing.
                    switch (a.Tag.ToString().Trim().ToLower())
                    {
                        case "up":
                            // The up, down and stop frames differ only in the last byte. Byte 3 is
                            // replaced with Init_cz_wz.
                            xy = new byte[] { 0xFF, 0x10, 0x11, 0x01, 0xDD };
                            // Convert.ToInt16 accepts -32768 to 32767, and the unchecked byte cast
                            // keeps the low 8 bits, so 258 becomes 2. Non-numeric text throws and
                            // nothing is sent.
                            xy[3] = (byte)Convert.ToInt16(this.sxtxx.Init_cz_wz);
                            pub.server_sjsb.Send(pub.tcp_sjsb, xy);
                            break;
                        case "down":
                            xy = new byte[] { 0xFF, 0x10, 0x11, 0x01, 0xEE };
                            xy[3] = (byte)Convert.ToInt16(this.sxtxx.Init_cz_wz);
                            pub.server_sjsb.Send(pub.tcp_sjsb, xy);
                            break;
                        case "stop":
                            xy = new byte[] { 0xFF, 0x10, 0x11, 0x01, 0xCC };
                            xy[3] = (byte)Convert.ToInt16(this.sxtxx.Init_cz_wz);
                            pub.server_sjsb.Send(pub.tcp_sjsb, xy);
                            break;
                        default:
                            break;
                    }
                }
            }
            catch { }
        }

    }
}
