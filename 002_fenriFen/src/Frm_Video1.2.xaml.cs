/*
 * Opens a window that logs into one camera through CHCNetSDK and shows its live picture, fills a
 * list of saved positions from MySQL, and lets presses on tagged images drive pan, tilt, zoom and
 * focus. Loading starts two background threads, one for login and preview and one for the query,
 * and sets up the shared TCP server in pub on the UI thread. The preview thread fills
 * m_lRealHandle and m_lUserID, and the mouse handlers, CamMove and the close handler all read
 * them. Until preview succeeds the handles stay -1. Every handler swallows its exceptions, so
 * failures leave no trace.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MySql.Data.MySqlClient;
using DB_Con;

namespace fenriFen
{
    public partial class Frm_Video1 : DevExpress.Xpf.Core.DXWindow
    {
        /// <summary>
        /// Preview handle written by the Preview thread; -1 means no preview, and the close handler
        /// only stops preview when it is above -1.
        /// </summary>
        public int m_lRealHandle = -1;
        /// <summary>
        /// Login ID used for position moves and logout; it is reset to -1 before each login attempt
        /// and on close.
        /// </summary>
        public int m_lUserID = -1;
        /// <summary>
        /// Mode switch read by the double-click and close handlers: only 2 lets a list double-click
        /// move the camera, and only 1 lets close call ClientStop.
        /// </summary>
        public int last = 0;
        private IntPtr mUserID =IntPtr.Zero;

        /// <summary>
        /// Camera address, account, port, id and preset strings; the caller must fill these before
        /// the window loads, because both loader threads read them at once.
        /// </summary>
        public sxtxx sxtxx = new sxtxx();
        public Frm_Video1()
        {
            InitializeComponent();
        }

        #region 摄像头控制
        /// <summary>
        /// Release half of the PTZ buttons: it sends the same command as Image_MouseDown with 1 in
        /// the third argument, which stops the motion that the press began, so each button needs
        /// both events wired.
        /// </summary>
        private void Image_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                 Image btn_ = (Image)sender;
                 // The Tag is trimmed and matched exactly; an unknown tag sends nothing, and a
                 // null Tag throws and is swallowed.
                 switch (btn_.Tag.ToString().Trim())
                 {
                     case "Left":   // 转动
                          CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, (UInt32)CHCNetSDK.PAN_LEFT, 1, 5);    
                     break;
                     case "Right":   // 转动
                          CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, (UInt32)CHCNetSDK.PAN_RIGHT, 1, 5);
                     break;
                     case "Auto":   // 转动
                          CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, (UInt32)CHCNetSDK.PAN_AUTO, 1, 5);
                     break;
                     case "Up":   // 转动
                          CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, (UInt32)CHCNetSDK.TILT_UP, 1, 5);
                     break;
                     case "Down":   // 转动
                          CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, (UInt32)CHCNetSDK.TILT_DOWN, 1, 5);
                     break;
                     case "LeftUp":   // 转动
                          CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, (UInt32)CHCNetSDK.UP_LEFT, 1, 5);
                     break;
                     case "RightUp":   // 转动
                          CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, (UInt32)CHCNetSDK.UP_RIGHT, 1, 5);
                     break;
                     case "LeftDown":   // 转动
                          CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, (UInt32)CHCNetSDK.DOWN_LEFT, 1, 5);
                     break;
                     case "RightDown":   // 转动
                          CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, (UInt32)CHCNetSDK.DOWN_RIGHT, 1, 5);
                     break;
                     case "ZoomIn":
                          CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, (UInt32)CHCNetSDK.ZOOM_IN, 1, 5);
                     break;
                     case "ZoomOut":
                          CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, (UInt32)CHCNetSDK.ZOOM_OUT, 1, 5);
                     break;
                     case "FOCUS_NEAR":
                          CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, (UInt32)CHCNetSDK.FOCUS_NEAR, 1, 5);
                     break;
                        case "FOCUS_FAR":
                          CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, (UInt32)CHCNetSDK.FOCUS_FAR, 1, 5);
                     break;
                 }
            }
            catch
            { }
        }

        /// <summary>
        /// Press half of the PTZ buttons: it passes 0 in the third argument to start continuous
        /// motion at speed 5 on the preview handle, and the motion runs until Image_MouseUp sends
        /// the stop.
        /// </summary>
        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Image btn_ = (Image)sender;
                 switch (btn_.Tag.ToString().Trim())
                 {
                     case "Left":   // 转动
                          CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, (UInt32)CHCNetSDK.PAN_LEFT, 0, 5);    
                     break;
                     case "Right":   // 转动
                          CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, (UInt32)CHCNetSDK.PAN_RIGHT, 0, 5);
                     break;
                     case "Auto":   // 转动
                          CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, (UInt32)CHCNetSDK.PAN_AUTO, 0, 5);
                     break;
                     case "Up":   // 转动
                          CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, (UInt32)CHCNetSDK.TILT_UP, 0, 5);
                     break;
                     case "Down":   // 转动
                          CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, (UInt32)CHCNetSDK.TILT_DOWN, 0, 5);
                     break;
                     case "LeftUp":   // 转动
                          CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, (UInt32)CHCNetSDK.UP_LEFT, 0, 5);
                     break;
                     case "RightUp":   // 转动
                          CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, (UInt32)CHCNetSDK.UP_RIGHT, 0, 5);
                     break;
                     case "LeftDown":   // 转动
                          CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, (UInt32)CHCNetSDK.DOWN_LEFT, 0, 5);
                     break;
                     case "RightDown":   // 转动
                          CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, (UInt32)CHCNetSDK.DOWN_RIGHT, 0, 5);
                     break;
                     case "ZoomIn":
                          CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, (UInt32)CHCNetSDK.ZOOM_IN, 0, 5);
                     break;
                     case "ZoomOut":
                          CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, (UInt32)CHCNetSDK.ZOOM_OUT, 0, 5);
                     break;
                     case "FOCUS_NEAR":
                          CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, (UInt32)CHCNetSDK.FOCUS_NEAR, 0, 5);
                     break;
                        case "FOCUS_FAR":
                          CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, (UInt32)CHCNetSDK.FOCUS_FAR, 0, 5);
                     break;
                    }
            }
            catch
            { }
        }
        #endregion

        #region 红苹果控制
        /// <summary>
        /// Moves to the preset in Init_wz without waiting; an empty string skips the move, and a
        /// null value throws inside CamMove's caller and is swallowed.
        /// </summary>
        private void Image_MouseDown1(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (sxtxx.Init_wz != "")
                {
                    CamMove(m_lUserID, sxtxx.Init_wz, false);
                }    
            }
            catch { }
        }
     
        #region  方法
        /// <summary>
        /// Shows the up, stop and down controls only when Init_cz_wz has text, then hooks this
        /// window to the shared server in pub.server_sjsb.
        /// </summary>
        private void Load_Move()
        {
            try
            {
                if (!string.IsNullOrEmpty(sxtxx.Init_cz_wz))
                {
                    up.Visibility = Visibility.Visible;
                    stop.Visibility = Visibility.Visible;
                    down.Visibility = Visibility.Visible;
                }
                else
                {
                    up.Visibility = Visibility.Collapsed;
                    stop.Visibility = Visibility.Collapsed;
                    down.Visibility = Visibility.Collapsed;
                }   
                if (pub.server_sjsb != null)
                {
                    // A server that exists but is not running gets no subscription here. Each load
                    // against a running server adds one more handler for this window.
                    if (pub.server_sjsb.IsRunning)
                    {
                        pub.server_sjsb.DatagramReceived += new EventHandler<TcpDatagramReceivedEventArgs<byte[]>>(server_sjsb_PlaintextReceived);
                    } 
                }
                else
                {
                    // When no server exists yet, this creates one on port 8003 and subscribes
                    // before Start, so no datagram arrives before the handler is attached.
                    pub.server_sjsb = new AsyncTcpServer(8003);
                    pub.server_sjsb.Encoding = System.Text.Encoding.UTF8;
                    pub.server_sjsb.DatagramReceived += new EventHandler<TcpDatagramReceivedEventArgs<byte[]>>(server_sjsb_PlaintextReceived);
                    pub.server_sjsb.Start();
                }   
            }
            catch
            { }
        }

        /// <summary>
        /// The body is empty, so datagrams from the shared server are received but ignored by this
        /// window.
        /// </summary>
        public void server_sjsb_PlaintextReceived(object sender, TcpDatagramReceivedEventArgs<byte[]> e)
        {
            try
            { }
            catch
            { }
        }
        #endregion
        #endregion

        #region  方法

        private void DXWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The two threads run in parallel with no order between them, and both are
                // background threads so they do not keep the process alive after close.
                System.Threading.Thread p = new System.Threading.Thread(Preview);
                p.IsBackground = true;
                p.Start();

                p = new System.Threading.Thread(LoadData);
                p.IsBackground = true;
                p.Start();

                // Runs on the UI thread because it sets control visibility directly.
                Load_Move();
            }
            catch
            { }
        }

        /// <summary>
        /// Lists the positions for this camera and the current pub.u_cz. Each row becomes a
        /// ListboxItem whose text is "wzms-sbmc" and whose value is "cameraId,wzxx_h"; for example
        /// camera 3 with wzxx_h "10|20|1" gives "3,10|20|1".
        /// </summary>
        private void LoadData()
        {
            try
            {
                using (MySqlConnection con = new MySqlConnection(DBConfig.ConString))
                {
                    con.Open();
                    MySqlCommand cmd = new MySqlCommand("select CONCAT_WS('-',a.wzms,a.sbmc) as ms,CONCAT_WS(',',b.Id,a.wzxx_h) as Id from wzb a INNER JOIN jksbb b ON a.sxtId = b.ID  where a.czId = @czId and b.ID = @sxtId order by a.Id", con);
                    cmd.Parameters.AddWithValue("@czId", pub.u_cz);
                    cmd.Parameters.AddWithValue("@sxtId", sxtxx.sxtId);
                    MySqlDataReader mdr = cmd.ExecuteReader();
                    if (mdr.HasRows)
                    {
                        while ((mdr.Read()))
                        {
                            ListboxItem drp = new ListboxItem(mdr["ms"].ToString().Trim(), mdr["Id"].ToString().Trim());
                            // The list belongs to the UI thread, so each item is added through the
                            // Dispatcher while this worker thread keeps reading rows.
                            this.Dispatcher.Invoke(new Action(delegate
                            {
                                this.l_wzlb_sd.Items.Add(drp);
                            }));
                        }
                    }
                    mdr.Close();
                }
            }
            catch
            { }
        }

        //启动预览 thread start
        private void Preview()
        {
            try
            {
                // The login result is stored but not checked, so Preview is called even after a
                // failed login, with m_lUserID still at -1.
                Boolean bo = false;

                IntPtr m_ptrRealHandle = new IntPtr();
                m_ptrRealHandle = IntPtr.Zero;
                m_lUserID = -1;
                CHCNetSDK.NET_DVR_USER_LOGIN_INFO struLogInfo = new CHCNetSDK.NET_DVR_USER_LOGIN_INFO();
                CHCNetSDK.NET_DVR_DEVICEINFO_V40 DeviceInfo = new CHCNetSDK.NET_DVR_DEVICEINFO_V40();

                bo = comm.Login(ref m_lUserID, sxtxx.Ipdz, sxtxx.zh, sxtxx.mm, sxtxx.dkh, ref struLogInfo, ref DeviceInfo);
                // Draws into the PictureBox held in Pic.Child and writes the preview handle back
                // into m_lRealHandle for the PTZ handlers.
                comm.Preview(this, Pic.Child as System.Windows.Forms.PictureBox, m_lUserID, ref m_ptrRealHandle, ref m_lRealHandle, 1);
            }
            catch
            { }
        }

        //启动预览 thread end

        //云台控制
        private void CamMove(int m_userId, string wz, bool wait)
        {
            try
            {
                // wz must hold "pan|tilt|zoom". With fewer than three parts, indexing throws, the
                // exception is swallowed and nothing moves.
                string[] wzs = wz.Split('|');
              
                comm.PtzSet(m_userId, wzs[0], wzs[1], wzs[2]);
                // With wait set, the loop polls the position once a second until it matches the
                // target or two readings in a row are equal, meaning the camera has stopped. For
                // example, with target "10|20|1", readings "5,20,1" and then "5,20,1" end the loop
                // on the second poll.
                if (wait)
                {
                    string tpan = "";
                    string ttilt = "";
                    string tzoom = "";
                    string lastPan = "";
                    string lastTilt = "";
                    string lastZoom = "";
                    while (tpan != wzs[0] || ttilt != wzs[1] || tzoom != wzs[2])
                    {
                        comm.PtzGet(m_userId, ref tpan, ref ttilt, ref tzoom);

                        if ((tpan == wzs[0] && ttilt == wzs[1] && tzoom == wzs[2])
                            || (tpan == lastPan && ttilt == lastTilt && tzoom == lastZoom))
                        {
                            break;
                        }
                        lastPan = tpan;
                        lastTilt = ttilt;
                        lastZoom = tzoom;
                        System.Threading.Thread.Sleep(1000);
                    }
                }
            }
            catch
            { }
        }
        #endregion

        private void DXWindow_Closed(object sender, EventArgs e)
        {
            try
            {
                // The preview is stopped before logout, so the preview handle is released while
                // its login session still exists.
                try
                {
                    if (m_lRealHandle > -1) comm.StopPreview(m_lRealHandle);
                    if (m_lUserID > -1) comm.Logout(m_lUserID);

                    if (last == 1)
                    {
                        if (mUserID != IntPtr.Zero) comm.ClientStop(mUserID);
                        mUserID = IntPtr.Zero;
                    }
                    GC.Collect();
                }
                catch
                { }
                // Both handles are reset even when the inner block failed, so any later PTZ call
                // gets -1.
                m_lUserID = -1;
                m_lRealHandle = -1;
            }
            catch
            { }
        }

        private void l_wzlb_sd_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (l_wzlb_sd.SelectedIndex > -1)
                {
                    if (last == 2)
                    {
                        // Takes the text after the first comma of the value, which is the wzxx_h
                        // part built by LoadData. A comma inside wzxx_h would cut the value at
                        // that comma.
                        string wz = ((ListboxItem)l_wzlb_sd.Items[l_wzlb_sd.SelectedIndex]).Value.ToString().Trim().Split(',')[1];
                        CamMove(m_lUserID, wz, false); 
                    }  
                }    
            }
            catch
            { }
        }

        private void up_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Sends only when pub.tcp_sjsb has a connected remote end; if tcp_sjsb is null,
                // the exception is swallowed and nothing is sent.
                if (pub.tcp_sjsb.Client.RemoteEndPoint != null)
                {
                    Image btn_ = (Image)sender;
                    byte[] sendData = new byte[5];
                    // The tag is lowercased, so "Up" and "up" both match. The three frames differ
                    // only in their last byte.
                    switch (btn_.Tag.ToString().Trim().ToLower())
                    {
                        case "up":
                            sendData = new byte[5] { 0xff, 0x10, 0x11, 0x01, 0xdd };
                            // The fourth byte is replaced by Init_cz_wz read as a 16-bit number
                            // and cut to its low byte: "3" gives 3, while "300" gives 44. Text
                            // that is not a number throws before sending.
                            sendData[3] = (byte)Convert.ToInt16(sxtxx.Init_cz_wz);
                            pub.server_sjsb.Send(pub.tcp_sjsb, sendData);
                            break;
                        case "down":
                            sendData = new byte[5] { 0xff, 0x10, 0x11, 0x01,0xee };
                            sendData[3] = (byte)Convert.ToInt16(sxtxx.Init_cz_wz);
                            pub.server_sjsb.Send(pub.tcp_sjsb, sendData);
                            break;
                        case "stop":
                            sendData = new byte[5] { 0xff, 0x10, 0x11, 0x01, 0xcc };
                            sendData[3] = (byte)Convert.ToInt16(sxtxx.Init_cz_wz);
                            pub.server_sjsb.Send(pub.tcp_sjsb,  sendData);
                            break;
                    }
                }          
            }
            catch
            { }
        }
    }
}
