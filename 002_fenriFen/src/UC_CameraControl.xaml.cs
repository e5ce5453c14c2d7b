/*
 * A WPF camera panel that turns presses and releases on tagged images into pan, tilt, auto, zoom
 * and focus commands for a network camera, moves the camera to a stored preset, and sends short
 * lift frames over a shared data connection. The PTZ handlers use m_lRealHandle and the preset
 * move uses m_lUserID; both start at -1 and are read each time a click arrives. Settings drives
 * behavior: its camera name picks the direction mapping, Init_wz holds the preset, and Init_cz_wz
 * both shows the lift buttons and supplies one byte of each lift frame. Every handler swallows its
 * exceptions, so bad settings or tags send nothing.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace fenriFen
{
    using fenriFen.iRNet;
    /// <summary>
    /// Interaction logic for UC_CameraControl.xaml
    /// </summary>
    public partial class UC_CameraControl : UserControl
    {

        /// <summary>
        /// Handle passed to every PTZ command; -1 until assigned, and the SDK gets whatever value
        /// it holds when the click happens.
        /// </summary>
        public int m_lRealHandle = -1;
        /// <summary>
        /// User ID passed to the preset get and set calls in CamMove, kept apart from the PTZ
        /// handle above.
        /// </summary>
        public int m_lUserID = -1;
        public int last = 0;
        IntPtr mUserID = IntPtr.Zero;
        /// <summary>
        /// Starts as a fresh CameraInfo rather than null, so the constructor's Load_SJG and the
        /// handlers have an object to read before Settings is ever assigned.
        /// </summary>
        private CameraInfo settings = new CameraInfo();
        /// <summary>
        /// Each assignment runs Load_SJG, so the camera assigned last decides whether the lift
        /// buttons are visible; null hides them.
        /// </summary>
        public CameraInfo Settings
        {
            get { return settings; }
            set { settings = value; Load_SJG(); }
        }
        public UC_CameraControl()
        {
            InitializeComponent();
            // Runs once with the default settings so the lift buttons start in the matching state;
            // each later assignment to Settings runs it again.
            Load_SJG();
        }

        private void Load_SJG()
        {
            // The null-conditional covers a null Settings; a null or empty Init_cz_wz hides all
            // three lift buttons together, and any other text shows them.
            if (!string.IsNullOrEmpty(Settings?.Init_cz_wz))
            {
                up.Visibility = System.Windows.Visibility.Visible;
                stop.Visibility = System.Windows.Visibility.Visible;
                down.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                up.Visibility = System.Windows.Visibility.Collapsed;
                stop.Visibility = System.Windows.Visibility.Collapsed;
                down.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        private void Image_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // The sender must be an Image whose Tag names the button; another sender type or a
                // null Tag throws, and the catch drops the click.
                Image i = (Image)sender;
                // For names containing "可见光", both pan and tilt are reversed. In this branch Right
                // sends PAN_LEFT and Up sends TILT_DOWN, while the other branch sends PAN_LEFT for
                // Left and TILT_UP for Up, and the diagonals swap the same way. Zoom and focus are
                // identical in both branches. A null CameraName throws here, the catch drops it,
                // and nothing is sent.
                if (Settings.CameraName.IndexOf("可见光") > -1)
                {
                    // Tags are trimmed but case-sensitive, so "left" or "zoomin" match no case and
                    // send nothing.
                    switch (i.Tag.ToString().Trim())
                    {
                        case "Right":
                            // A release sends the same command the press handler sends for the
                            // same tag, but with 1 as the third argument where the press passes 0;
                            // the speed is 5 in both.
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.PAN_LEFT, 1, 5);
                            break;
                        case "Left":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.PAN_RIGHT, 1, 5);
                            break;
                        case "Auto":
                            // Auto sends PAN_AUTO in both branches.
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.PAN_AUTO, 1, 5);
                            break;
                        case "Down":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.TILT_UP, 1, 5);
                            break;
                        case "Up":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.TILT_DOWN, 1, 5);
                            break;
                        case "RightDown":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.UP_LEFT, 1, 5);
                            break;
                        case "LeftDown":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.UP_RIGHT, 1, 5);
                            break;
                        case "RightUp":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.DOWN_LEFT, 1, 5);
                            break;
                        case "LeftUp":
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
                else
                {
                    // Unreversed mapping: each tag sends the command named after it, so LeftUp
                    // sends UP_LEFT.
                    switch (i.Tag.ToString().Trim())
                    {
                        case "Left":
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
            }
            catch
            {
            }
        }

        /// <summary>
        /// Press counterpart of Image_MouseUp. Its tag-to-command tables must stay identical to the
        /// release tables in both branches; otherwise releasing a button would send a different
        /// command from the one started on press.
        /// </summary>
        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Image i = (Image)sender;
                if (Settings.CameraName.IndexOf("可见光") > -1)
                {
                    switch (i.Tag.ToString().Trim())
                    {
                        case "Right":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.PAN_LEFT, 0, 5);
                            break;
                        case "Left":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.PAN_RIGHT, 0, 5);
                            break;
                        case "Auto":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.PAN_AUTO, 0, 5);
                            break;
                        case "Down":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.TILT_UP, 0, 5);
                            break;
                        case "Up":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.TILT_DOWN, 0, 5);
                            break;
                        case "RightDown":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.UP_LEFT, 0, 5);
                            break;
                        case "LeftDown":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.UP_RIGHT, 0, 5);
                            break;
                        case "RightUp":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.DOWN_LEFT, 0, 5);
                            break;
                        case "LeftUp":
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
                else
                {
                    // Same unreversed table as the else branch of the release handler.
                    switch (i.Tag.ToString().Trim())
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
            }
            catch
            {

            }
        }

        /// <summary>
        /// Sends a preset written as three '|'-separated fields and, when wait is true, polls the
        /// camera's reported values until they match the target or stop changing. Fields beyond the
        /// third are ignored. With fewer than three fields the indexing throws
        /// IndexOutOfRangeException before PtzSet, and the catch leaves the camera where it was.
        /// </summary>
        private void CamMove(int m_userId, string wz, bool wait)
        {
            try
            {
                string[] ss = wz.Split('|');
                CameraCommands.PtzSet(m_userId, ss[0], ss[1], ss[2]);
                // The only call in this class passes false, so the loop never runs from a click
                // here; with true it blocks the calling thread for a second per poll.
                if (wait)
                {
                    string stemp3 = "";
                    string stemp2 = "";
                    string stemp1 = "";
                    string slast3 = "";
                    string slast2 = "";
                    string slast1 = "";
                    while (true)
                    {
                        if (stemp3 == ss[0] && stemp2 == ss[1] && stemp1 == ss[2]) break;
                        CameraCommands.PtzGet(m_userId, ref stemp3, ref stemp2, ref stemp1);
                        // With target "10|20|30": a reading of 5,20,30 differs from the target and
                        // from the previous reading, so it is saved and the loop sleeps; a next
                        // reading of 10,20,30 matches and ends the loop.
                        if (stemp3 == ss[0] && stemp2 == ss[1] && stemp1 == ss[2])
                            break;
                        else if (stemp3 == slast3 && stemp2 == slast2 && stemp1 == slast1)
                        {
                            // Two identical readings in a row, such as 8,20,30 twice, mean the
                            // camera stopped short of the target, so the loop gives up instead of
                            // waiting forever.
                            break;
                        }
                        else
                        {
                            slast3 = stemp3;
                            slast2 = stemp2;
                            slast1 = stemp1;
                            // One second between polls means a move that takes N polls blocks for
                            // about N seconds.
                            Thread.Sleep(1000);
                        }
                    }
                }
            }
            catch
            {
            }
        }
        private void Image_MouseDown1(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // A null Init_wz passes this test and then fails at Split inside CamMove, whose
                // own catch absorbs it; only an empty string skips the call.
                if (Settings.Init_wz != "")
                {
                    // Uses m_lUserID, not the PTZ handle, and returns without waiting for the
                    // camera to arrive.
                    CamMove(m_lUserID, Settings.Init_wz, false);
                }
            }
            catch
            {

            }



        }

        private void up_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Frames go out only while the shared data client has a remote endpoint; the ?.
                // skips a null DataClient, but a null Client inside it throws and the catch drops
                // the click.
                if (AppState.DataClient?.Client.RemoteEndPoint != null)
                {
                    Image ig = (Image)sender;

                    byte[] m_arry = new byte[5];
                    // The tag is trimmed and lower-cased, so "Up", "UP" and "up" all match; any
                    // other tag sends nothing.
                    switch (ig.Tag.ToString().Trim().ToLower())
                    {
                        case "up":
                            m_arry = new byte[5] { 0xff, 0x10, 0x11, 0x01, 0xdd };
                            // Byte 3 becomes Init_cz_wz parsed as a 16-bit integer and cast to
                            // byte, keeping the low 8 bits in the default unchecked context: "3"
                            // gives 3, "300" gives 44 (300 mod 256), "-1" gives 255. Non-numeric
                            // text or "40000" throws before Send, so nothing goes out.
                            m_arry[3] = (byte)Convert.ToInt16(Settings.Init_cz_wz);
                            AppState.server_sjsb.Send(AppState.DataClient, m_arry);
                            break;
                        case "down":
                            // Only the last byte differs between the up, down and stop frames; the
                            // first three bytes and the overwritten byte 3 are built the same way.
                            m_arry = new byte[5] { 0xff, 0x10, 0x11, 0x01, 0xee };
                            m_arry[3] = (byte)Convert.ToInt16(Settings.Init_cz_wz);
                            AppState.server_sjsb.Send(AppState.DataClient, m_arry);
                            break;
                        case "stop":
                            m_arry = new byte[5] { 0xff, 0x10, 0x11, 0x01, 0xcc };
                            m_arry[3] = (byte)Convert.ToInt16(Settings.Init_cz_wz);
                            AppState.server_sjsb.Send(AppState.DataClient, m_arry);
                            break;
                    }


                }

            }
            catch
            {

            }
        }
    }
}
