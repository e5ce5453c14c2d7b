/*
 * Runs a camera preview dialog. On load it logs in through CameraCommands and draws live video
 * into the hosted WinForms PictureBoxes. While an arrow image is held, the camera pans, tilts,
 * zooms or focuses. The confirm and cancel buttons release the sessions and then set DialogResult.
 * The field last picks the layout: 2 shows one camera from DeviceIp in Pic, and any other value
 * shows SecondaryDeviceIp in Pic1 and opens a second client on DeviceIp drawn into Pic. The caller
 * must fill the public fields before the window loads, and after confirm it can read the position
 * back from WPanPos_str, WTiltPos_str and WZoomPos_str.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Forms;
using System.Threading;
using DevExpress.Xpf.LayoutControl;
using DevExpress.Xpf.Core;
using System.Data.SqlClient;
namespace fenriFen
{
    /// <summary>
    /// Frm_Video_Preview.xaml 的交互逻辑
    /// </summary>
    public partial class Frm_Video_Preview : DXWindow
    {
        /// <summary>
        /// -1 means no preview. The PTZ handlers send every command through this handle, and the
        /// cleanup paths check it before calling StopPreview.
        /// </summary>
        public int m_lRealHandle = -1;                         //预览句柄跟踪预览的返回值
        /// <summary>
        /// -1 means not logged in. It is reset after Logout so that DXWindow_Closed does not log
        /// out a second time.
        /// </summary>
        private Int32 m_lUserID = -1;                          //用户ID  跟踪LOGIN的返回值
        public  string UserName = "";
        public  string Password = "";
        public  string DeviceIp = "";                              //硬盘录像机IP
        public  string DevicePort = "";
        /// <summary>
        /// Pan, tilt and zoom of the saved view, kept as strings. The caller may preset them,
        /// Image_MouseDown1 sends them back to the camera, and PtzGet overwrites them on confirm.
        /// </summary>
        public  string WPanPos_str = "";
        public  string WTiltPos_str = "";
        public  string WZoomPos_str = "";
        public  string SecondaryDeviceIp = "";
        /// <summary>
        /// Layout mode. 2 means a single camera, and any other value takes the two-camera path in
        /// Login. Only the value 1 leads to ClientStop for mUserID on confirm, cancel and close.
        /// </summary>
        public int last = 0;
        /// <summary>
        /// Handle of the client opened by iR_Login; IntPtr.Zero means none is open.
        /// </summary>
        private IntPtr mUserID = System.IntPtr.Zero;
        public Frm_Video_Preview()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Reads the current position into the three strings before logging out, because PtzGet
        /// needs the live login id. It then stops the preview, ends the session and closes with
        /// DialogResult true so the caller can read the strings.
        /// </summary>
        private void regbtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Boolean sfht = false;
                if (last == 1)
                {
                    if (m_lUserID >= 0)
                    {
                         sfht = CameraCommands.PtzGet(m_lUserID, ref WPanPos_str, ref WTiltPos_str, ref WZoomPos_str);
                        if (m_lRealHandle > -1)
                            CameraCommands.StopPreview(m_lRealHandle);
                        CameraCommands.Logout(m_lUserID);

                        // Resetting to -1 makes DXWindow_Closed, which runs when DialogResult
                        // closes the window, skip its own StopPreview and Logout.
                        m_lUserID = -1;
                        m_lRealHandle = -1;
                    }
                    if (mUserID != IntPtr.Zero)
                    {
                        CameraCommands.ClientStop(mUserID);
                        mUserID = IntPtr.Zero;
                    }
                }
                else
                {
                    if (m_lUserID >= 0)
                    {
                        sfht=CameraCommands.PtzGet(m_lUserID, ref WPanPos_str, ref WTiltPos_str, ref WZoomPos_str);
                        if (m_lRealHandle > -1)
                            CameraCommands.StopPreview(m_lRealHandle);
                        CameraCommands.Logout(m_lUserID);

                        m_lUserID = -1;
                        m_lRealHandle = -1;
                     }
                }
                // Setting DialogResult closes a window shown with ShowDialog. Otherwise WPF throws
                // InvalidOperationException, which the empty catch swallows.
                this.DialogResult = true;
            }
            catch 
	        {

	        }
        }
        /// <summary>
        /// Releases the sessions without reading the position and closes with DialogResult false.
        /// The position strings keep whatever values they already had.
        /// </summary>
        private void cslbtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (last == 2)
                {
                    if (m_lRealHandle > -1)
                        CameraCommands.StopPreview(m_lRealHandle);
                    if (m_lUserID > -1)
                        CameraCommands.Logout(m_lUserID);
                }
                if (last == 1)
                {
                    if (m_lRealHandle > -1)
                        CameraCommands.StopPreview(m_lRealHandle);
                    if (m_lUserID > -1)
                        CameraCommands.Logout(m_lUserID);
                    if (mUserID != IntPtr.Zero)
                    {
                        CameraCommands.ClientStop(mUserID);
                        mUserID = IntPtr.Zero;
                    }
                    m_lUserID = -1;
                }
                m_lUserID = -1;
                m_lRealHandle = -1;
                this.DialogResult = false;
            }
            catch 
	        {

	        }
        }

        /// <summary>
        /// Returns the camera to the saved view. Nothing is sent unless all three strings are
        /// non-empty, and the call uses the login id that Login sets.
        /// </summary>
        private void Image_MouseDown1(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (WPanPos_str!="" && WTiltPos_str!="" && WZoomPos_str!="")
                {
                    CameraCommands.PtzSet(m_lUserID, WPanPos_str, WTiltPos_str, WZoomPos_str);
                }
            }
            catch 
	        {

	        }
        }

        #region 云台控制
        /// <summary>
        /// Final cleanup for every way of closing, including the title bar. It relies on the -1
        /// checks so that session handles already reset by the buttons are not stopped again.
        /// </summary>
        private void DXWindow_Closed(object sender, EventArgs e)
        {
            try
            {
                if (m_lRealHandle > -1)
                    CameraCommands.StopPreview(m_lRealHandle);
                if (m_lUserID > -1)
                    CameraCommands.Logout(m_lUserID);
                if (last == 1)
                {
                    if (mUserID != IntPtr.Zero)
                        CameraCommands.ClientStop(mUserID);
                }
                // Forces a full collection once the native sessions have been released.
                GC.Collect();
            }
            catch 
	        {

	        }
        }
        /// <summary>
        /// Stops the movement started in Image_MouseDown by sending the same command with the stop
        /// argument 1 instead of 0, at speed 5, on the preview handle. The Tag of the released
        /// image picks the command, so the Tag strings here must match those in the XAML.
        /// </summary>
        private void Image_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Image img = (Image)sender;
                // A missing Tag throws here, and the catch drops the event. The centre image has
                // no Tag and is wired only to Image_MouseDown1.
                string direction = img.Tag.ToString().Trim();
                switch (direction)
                {
                    case "Left":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.PAN_LEFT, 1, 5);
                        break;
                    case "Right":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.PAN_RIGHT, 1, 5);
                        break;
                    // No image in the window carries the Auto tag, so this case is reached only if
                    // such an image is added.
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
                    default:
                        break;
                }
            }
            catch 
	        {

	        }
        }

        /// <summary>
        /// Starts a continuous pan, tilt, zoom or focus move with stop argument 0 and speed 5. The
        /// camera keeps moving until Image_MouseUp sends the matching stop for the same Tag.
        /// </summary>
        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Image img = (Image)sender;
                string direction = img.Tag.ToString().Trim();
                switch (direction)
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
                    default:
                        break;
                }
            }
            catch 
	        {

	        }
        }
        #endregion
        /// <summary>
        /// Login runs here, so the public fields the caller set are read only once the window is
        /// shown.
        /// </summary>
        private void DXWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                Login();
            }
            catch 
            {
            }
        }
        #region 视频监控
        /// <summary>
        /// Opens the camera sessions for the layout chosen by last. If the login fails, it shows an
        /// error and closes the window with DialogResult false.
        /// </summary>
        private void Login()
        {
            Boolean sf = false;
            if (last==2)
            {
                // BeginInvoke queues the hide on the dispatcher, so it runs after Login returns
                // rather than at once.
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(() =>
               {
                   Pic1.Visibility = Visibility.Collapsed;
               }));
                CHCNetSDK.NET_DVR_USER_LOGIN_INFO struLogInfo = new CHCNetSDK.NET_DVR_USER_LOGIN_INFO();
                CHCNetSDK.NET_DVR_DEVICEINFO_V40 struDeviceInfoV40 = new CHCNetSDK.NET_DVR_DEVICEINFO_V40();
                // m_lUserID is filled by reference, and sf reports whether the login succeeded.
                sf = CameraCommands.Login(ref m_lUserID, DeviceIp, UserName, Password, DevicePort, ref struLogInfo, ref struDeviceInfoV40);
                if (sf)
                {
                    IntPtr intptr = new IntPtr();
                    // Draws into the main PictureBox in column 0 and fills m_lRealHandle, which
                    // the PTZ handlers need.
                    CameraCommands.Preview(this, Pic.Child as System.Windows.Forms.PictureBox, m_lUserID, ref intptr, ref m_lRealHandle, 1);
                }
                else
                {
                    CameraCommands.ShowError("登录失败！");
                    this.DialogResult = false;
                }
            }
            else
            {
                CHCNetSDK.NET_DVR_USER_LOGIN_INFO struLogInfo = new CHCNetSDK.NET_DVR_USER_LOGIN_INFO();
                CHCNetSDK.NET_DVR_DEVICEINFO_V40 struDeviceInfoV40 = new CHCNetSDK.NET_DVR_DEVICEINFO_V40();
                sf = CameraCommands.Login(ref m_lUserID, SecondaryDeviceIp, UserName, Password, DevicePort, ref struLogInfo, ref struDeviceInfoV40);
                m_lRealHandle = m_lUserID;
                if (sf)
                {
                    IntPtr intptr = new IntPtr();
                    // The secondary camera is drawn into Pic1, the 360-wide middle column.
                    CameraCommands.Preview(this, Pic1.Child as System.Windows.Forms.PictureBox, m_lUserID, ref intptr, ref m_lRealHandle, 1);
                    System.Windows.Forms.PictureBox pictureBox1 = Pic.Child as System.Windows.Forms.PictureBox;
                    // The second client targets DeviceIp on the fixed port 3000, with the credentials
                    // of the settings IR_USER and IR_PWD rather than the window's UserName and Password.
                    DeviceCfg devcfg_ = new DeviceCfg();
                    devcfg_.devip = DeviceIp;
                    devcfg_.devname = "红外摄像头";
                    devcfg_.pwd = System.Configuration.ConfigurationManager.AppSettings["IR_PWD"];
                    devcfg_.usr = System.Configuration.ConfigurationManager.AppSettings["IR_USER"];
                    devcfg_.port = 3000;
                    // Invoke runs synchronously on the UI thread, so mUserID is set before Login
                    // returns. The native client draws into pictureBox1 through its window Handle.
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        CameraCommands.iR_Login(devcfg_, pictureBox1.Handle, ref mUserID);
                    }));
                }
                else
                {
                     CameraCommands.ShowError("登录失败！");
                    this.DialogResult = false;
                }
            }
        }
        #endregion
    }
}
