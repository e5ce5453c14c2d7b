/*
 * Shows live video from camera devices in a modal dialog, with press-and-hold pan, tilt, zoom and
 * focus buttons, and releases the device sessions when the dialog is confirmed, cancelled or
 * closed. The caller sets the public credential, address and mode fields before showing it, and
 * the Loaded handler runs Login. When last is 2, one device at ipdz is logged in and previewed in
 * Pic, and Pic1 is hidden. For any other value, the device at kjg_ipdz previews in Pic1 and a
 * second client at ipdz draws into Pic's handle. Login, preview and second-client handles live in
 * fields where -1 or IntPtr.Zero means none is held, and each exit path checks and resets them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading;
using System.Windows.Forms;

namespace fenriFen
{
    /// <summary>
    /// Frm_Video_Preview.xaml 的交互逻辑
    /// </summary>
    public partial class Frm_Video_Preview : DevExpress.Xpf.Core.DXWindow
    {
        /// <summary>
        /// Preview handle written by comm.Preview and passed to every PTZ command. Any value above
        /// -1 means a preview must be stopped on exit.
        /// </summary>
        public int m_lRealHandle = -1;
        /// <summary>
        /// Login id written by comm.Login. A value of 0 or more means a session is open that needs
        /// comm.Logout.
        /// </summary>
        int m_lUserID = -1;
        /// <summary>
        /// Account, password, device address and port passed to comm.Login. In the non-2 mode, ipdz
        /// becomes the second client's devip instead.
        /// </summary>
        public string zh = "",mm = "",ipdz = "",dkh = "";
        /// <summary>
        /// Pan, tilt and zoom position as strings. comm.PtzGet fills them on confirm, and
        /// Image_MouseDown1 reads them to move the camera back.
        /// </summary>
        public string WPanPos_str = "";
        public string WTiltPos_str = "";
        public string WZoomPos_str = "";
        /// <summary>
        /// Device address used for the login when last is not 2.
        /// </summary>
        public string kjg_ipdz = "";

        /// <summary>
        /// Mode switch read by Login and every cleanup path. Only 2 takes the single-device branch,
        /// and only 1 stops the second client on exit.
        /// </summary>
        public int last = 0;
        /// <summary>
        /// Second-client handle filled by comm.iR_Login. IntPtr.Zero means none, and it is only
        /// passed to comm.ClientStop when last is 1.
        /// </summary>
        IntPtr mUserID = IntPtr.Zero;
        public Frm_Video_Preview()
        {
            InitializeComponent();
        }


        /// <summary>
        /// Confirm handler: saves the PTZ position, releases the sessions, and closes with
        /// DialogResult true.
        /// </summary>
        private void regbtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                bool rst = false;

                if (last == 1)
                {
                    if (m_lUserID >= 0)
                    {
                        // PtzGet runs before Logout because it needs the still-open login id.
                        rst = comm.PtzGet(m_lUserID, ref WPanPos_str, ref WTiltPos_str, ref WZoomPos_str);

                        if (m_lRealHandle > -1)
                            comm.StopPreview(m_lRealHandle);
                        comm.Logout(m_lUserID);
                        // These resets make DXWindow_Closed, which fires after the dialog closes,
                        // skip a second StopPreview and Logout.
                        m_lUserID = -1;
                        m_lRealHandle = -1;
                    }

                    if (mUserID != IntPtr.Zero)
                    {
                        comm.ClientStop(mUserID);
                        // Cleared after stopping, so the stop is not repeated.
                        mUserID = IntPtr.Zero;
                    }
                }
                else
                {
                    if (m_lUserID >= 0)
                    {
                        rst = comm.PtzGet(m_lUserID, ref WPanPos_str, ref WTiltPos_str, ref WZoomPos_str);

                        if (m_lRealHandle > -1)
                            comm.StopPreview(m_lRealHandle);
                        comm.Logout(m_lUserID);
                        m_lUserID = -1;
                        m_lRealHandle = -1;
                    }
                }



                // Setting DialogResult closes the modal dialog, which then raises Closed.
                this.DialogResult = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Cancel handler: releases the sessions without reading the PTZ position, then closes with
        /// DialogResult false.
        /// </summary>
        private void cslbtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (last == 2)
                {
                    if (m_lRealHandle > -1)
                        comm.StopPreview(m_lRealHandle);


                    if (m_lUserID > -1)
                        comm.Logout(m_lUserID);
                }

                if (last == 1)
                {
                    if (m_lRealHandle > -1)
                        comm.StopPreview(m_lRealHandle);


                    if (m_lUserID > -1)
                        comm.Logout(m_lUserID);

                    if (mUserID != IntPtr.Zero)
                    {
                        comm.ClientStop(mUserID);
                        mUserID = IntPtr.Zero;
                    }


                    m_lUserID = -1;
                }


                // Reset on every path before closing, so DXWindow_Closed finds nothing left to
                // release.
                m_lUserID = -1;
                m_lRealHandle = -1;
                this.DialogResult = false;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Moves the camera to the stored position. It needs all three strings non-empty, either
        /// filled by an earlier PtzGet or set by the caller.
        /// </summary>
        private void Image_MouseDown1(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (WPanPos_str != "" && WTiltPos_str != "" && WZoomPos_str != "")
                {
                    comm.PtzSet(m_lUserID, WPanPos_str, WTiltPos_str, WZoomPos_str);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Final cleanup when the window closes. It only releases what the buttons have not already
        /// reset, and it stops the second client only in mode 1.
        /// </summary>
        private void DXWindow_Closed(object sender, EventArgs e)
        {
            try
            {
                if (m_lRealHandle > -1)
                    comm.StopPreview(m_lRealHandle);
                if (m_lUserID > -1)
                    comm.Logout(m_lUserID);
                if (last == 1)
                {
                    if (mUserID != IntPtr.Zero)
                        comm.ClientStop(mUserID);
                }

                GC.Collect();
            }
            catch
            {
            }
        }


        /// <summary>
        /// Release half of a press-and-hold control. It sends the same command as Image_MouseDown
        /// for the same Tag, but with third argument 1 instead of 0, so the movement started on
        /// press ends here.
        /// </summary>
        private void Image_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // The sender must be an Image whose Tag matches one of the case strings below.
                // Other tags send nothing, and a missing Tag throws into the empty catch.
                Image img = (Image)sender;
                switch (img.Tag.ToString().Trim())
                {
                    case "Left":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, (uint)CHCNetSDK.PAN_LEFT, 1, 5);
                        break;
                    case "Right":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, (uint)CHCNetSDK.PAN_RIGHT, 1, 5);
                        break;
                    case "Auto":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, (uint)CHCNetSDK.PAN_AUTO, 1, 5);
                        break;
                    case "Up":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, (uint)CHCNetSDK.TILT_UP, 1, 5);
                        break;
                    case "Down":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, (uint)CHCNetSDK.TILT_DOWN, 1, 5);
                        break;
                    case "LeftUp":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, (uint)CHCNetSDK.UP_LEFT, 1, 5);
                        break;
                    case "RightUp":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, (uint)CHCNetSDK.UP_RIGHT, 1, 5);
                        break;
                    case "LeftDown":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, (uint)CHCNetSDK.DOWN_LEFT, 1, 5);
                        break;
                    case "RightDown":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, (uint)CHCNetSDK.DOWN_RIGHT, 1, 5);
                        break;
                    case "ZoomIn":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, (uint)CHCNetSDK.ZOOM_IN, 1, 5);
                        break;
                    case "ZoomOut":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, (uint)CHCNetSDK.ZOOM_OUT, 1, 5);
                        break;
                    case "FOCUS_NEAR":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, (uint)CHCNetSDK.FOCUS_NEAR, 1, 5);
                        break;
                    case "FOCUS_FAR":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, (uint)CHCNetSDK.FOCUS_FAR, 1, 5);
                        break;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Press half of the control. It starts the command chosen by Tag with third argument 0 and
        /// speed 5 on the preview handle, and it continues until Image_MouseUp sends the matching
        /// call with 1.
        /// </summary>
        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Image img = (Image)sender;
                switch (img.Tag.ToString().Trim())
                {
                    case "Left":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, (uint)CHCNetSDK.PAN_LEFT, 0, 5);
                        break;
                    case "Right":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, (uint)CHCNetSDK.PAN_RIGHT, 0, 5);
                        break;
                    case "Auto":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, (uint)CHCNetSDK.PAN_AUTO, 0, 5);
                        break;
                    case "Up":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, (uint)CHCNetSDK.TILT_UP, 0, 5);
                        break;
                    case "Down":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, (uint)CHCNetSDK.TILT_DOWN, 0, 5);
                        break;
                    case "LeftUp":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, (uint)CHCNetSDK.UP_LEFT, 0, 5);
                        break;
                    case "RightUp":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, (uint)CHCNetSDK.UP_RIGHT, 0, 5);
                        break;
                    case "LeftDown":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, (uint)CHCNetSDK.DOWN_LEFT, 0, 5);
                        break;
                    case "RightDown":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, (uint)CHCNetSDK.DOWN_RIGHT, 0, 5);
                        break;
                    case "ZoomIn":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, (uint)CHCNetSDK.ZOOM_IN, 0, 5);
                        break;
                    case "ZoomOut":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, (uint)CHCNetSDK.ZOOM_OUT, 0, 5);
                        break;
                    case "FOCUS_NEAR":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, (uint)CHCNetSDK.FOCUS_NEAR, 0, 5);
                        break;
                    case "FOCUS_FAR":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, (uint)CHCNetSDK.FOCUS_FAR, 0, 5);
                        break;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Starts the device sessions once the window is loaded. Any exception from Login is
        /// swallowed, leaving the window open without video.
        /// </summary>
        private void DXWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                //显示
                Login();
            }
            catch
            {
            }

        }

        //打开视频界面
        private void Login()
        {
            // Holds the result of comm.Login, which decides between starting the previews and
            // closing with an error.
            bool brst = false;

            if (last == 2)
            {
                // BeginInvoke queues the hide on the dispatcher, so it runs after this handler
                // returns rather than immediately.
                this.Dispatcher.BeginInvoke(
    System.Windows.Threading.DispatcherPriority.Normal, (ThreadStart)(() =>
    {

        Pic1.Visibility = Visibility.Collapsed;
    }));


                CHCNetSDK.NET_DVR_USER_LOGIN_INFO struLoginInfo = new CHCNetSDK.NET_DVR_USER_LOGIN_INFO();
                CHCNetSDK.NET_DVR_DEVICEINFO_V40 DeviceInfo = new CHCNetSDK.NET_DVR_DEVICEINFO_V40();
                // Logs into ipdz and writes the id into m_lUserID.
                brst = comm.Login(ref m_lUserID, ipdz, zh, mm, dkh, ref struLoginInfo, ref DeviceInfo);
                if (brst)
                {

                    IntPtr hhbd = new IntPtr();
                    // Streams into the WinForms PictureBox hosted in Pic and writes the preview
                    // handle into m_lRealHandle.
                    comm.Preview(this, Pic.Child as System.Windows.Forms.PictureBox, m_lUserID, ref hhbd, ref m_lRealHandle, 1);
                }
                else
                {
                    comm.ShowError("登录失败！");
                    // On login failure, the error is shown and the dialog closes with false.
                    this.DialogResult = false;
                    return;
                }
            }
            else
            {
                CHCNetSDK.NET_DVR_USER_LOGIN_INFO struLoginInfo = new CHCNetSDK.NET_DVR_USER_LOGIN_INFO();
                CHCNetSDK.NET_DVR_DEVICEINFO_V40 DeviceInfo = new CHCNetSDK.NET_DVR_DEVICEINFO_V40();
                // Logs into kjg_ipdz using the same credentials and port.
                brst = comm.Login(ref m_lUserID, kjg_ipdz, zh, mm, dkh, ref struLoginInfo, ref DeviceInfo);
                // Seeded with the login id before being passed by reference to comm.Preview.
                m_lRealHandle = m_lUserID;

          

                if (brst)
                {
   
                    IntPtr pr = new IntPtr();  
                    // The first device's video goes to Pic1, leaving Pic for the second client.
                    comm.Preview(this, Pic1.Child as System.Windows.Forms.PictureBox, m_lUserID, ref pr, ref m_lRealHandle, 1);


                    // The second client draws into Pic's PictureBox. Its address is ipdz, its user
                    // and password come from the IR_USER and IR_PWD appSettings keys, and its port
                    // is fixed at 3000.
                    System.Windows.Forms.PictureBox pb = Pic.Child as System.Windows.Forms.PictureBox;
                    DeviceCfg devcfg_ = new DeviceCfg();
                    devcfg_.devip = ipdz;
                    devcfg_.devname = "红外摄像头";
                    devcfg_.pwd = System.Configuration.ConfigurationManager.AppSettings["IR_PWD"];
                    devcfg_.usr = System.Configuration.ConfigurationManager.AppSettings["IR_USER"];
                    devcfg_.port = 3000;
                    // Invoke runs the delegate synchronously, so mUserID is set before Login
                    // returns.
                    this.Dispatcher.Invoke(new Action(
                              () =>
                              {
                  
                                 // Passes the PictureBox's native window handle and stores the new
                                 // client handle in mUserID for the later comm.ClientStop.
                                 comm.iR_Login(devcfg_, pb.Handle, ref mUserID);
                              }
                              ));
                  

                }
                else
                {
                    comm.ShowError("登录失败！");
                    this.DialogResult = false;
                    return;
                }
            }
        }
    }
}
