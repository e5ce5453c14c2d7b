/*
 * Shows a live preview of one camera at a time, chosen from AppState.CameraInfos, and lets the
 * user pan, tilt, zoom and focus it. Selecting a camera releases the previous preview and login,
 * logs into the new device and starts a preview. The login ID and preview handle are kept in
 * fields shared by the button handlers and UpdatePTZData. Pressing a direction, zoom or focus
 * image starts that action on the preview handle, and releasing it stops the same action; the
 * current pan|tilt|zoom position is then read back into txtData. Closing the window stops the
 * preview and logs out, and OK and Cancel only set DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace fenriFen
{
    /// <summary>
    /// PtzCameraWindow.xaml 的交互逻辑
    /// </summary>
    public partial class PtzCameraWindow : DevExpress.Xpf.Core.DXWindow
    {
        public PtzCameraWindow()
        {
            InitializeComponent();
            // The combo list is built in the same order as AppState.CameraInfos, so the selection
            // handler can use SelectedIndex directly as an index into that list. With no cameras,
            // the combo gets no items.
            if (AppState.CameraInfos.Count > 0)
            {
                List<ComboxItem> myList = new List<ComboxItem>();
                // Each entry shows CameraName and carries sxtId as its value.
                AppState.CameraInfos.ForEach(a => myList.Add(new ComboxItem(a.CameraName,a.sxtId)));
                cmbCameras.ItemsSource = myList;
            }
            
        }
        /// <summary>
        /// Preview handle filled in by CameraCommands.Preview; PTZ commands are sent against this
        /// handle, not the login ID, and -1 means no preview has started.
        /// </summary>
        public int m_lRealHandle = -1;
        /// <summary>
        /// Pan, tilt and zoom strings that Image_MouseDown1 passes to PtzSet, which it does only
        /// when all three are non-empty.
        /// </summary>
        string WPanPos_str = ""; 
        string WTiltPos_str = "";
        string WZoomPos_str = "";
        /// <summary>
        /// Login ID from MStationLib.CamLogin; -1 means not logged in, and the checks throughout
        /// test for &gt;= 0 or &gt; -1.
        /// </summary>
        int m_lUserID = -1;
        int last_Type = -1;
        
        /// <summary>
        /// 切换设备
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cmbCameras_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string strErr = "";
            int a1 = cmbCameras.SelectedIndex;
            // The previous camera's preview and login are released before the new login, so
            // switching cameras does not leave the old session running.
            if (m_lRealHandle >= 0)
                CameraCommands.StopPreview(m_lRealHandle);
            if (m_lUserID >= 0)
                MStationLib.CamLogout(m_lUserID,out strErr);
            // SelectedIndex is -1 when nothing is selected; the login is then skipped and
            // UpdatePTZData clears txtData.
            if (a1 >= 0)
            {
                // The same index picks the CameraInfo whose address, port, account and password
                // are used to log in; txtCamId shows its sxtId.
                var item = AppState.CameraInfos[a1];
                txtCamId.Text = item.sxtId;
                // Convert.ToInt32 throws if PortNo is not a number.
                m_lUserID = MStationLib.CamLogin(item.IpAddress, Convert.ToInt32(item.PortNo) ,item.Account,item.Password,out strErr);
                if (m_lUserID >= 0)
                {
                    IntPtr intPtr = new IntPtr();
                    // Preview writes the new handle back into m_lRealHandle through ref, and the
                    // PTZ handlers then use it.
                    CameraCommands.Preview(this,PreviewPictureBox,m_lUserID,ref intPtr,ref m_lRealHandle,1);
                }
            }
            // Runs whether or not the login succeeded; with no login or no selection it empties
            // txtData.
            UpdatePTZData();

        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// Moves the camera to the stored pan/tilt/zoom position when logged in and all three
        /// stored strings are set, then reads the position into locals.
        /// </summary>
        private void Image_MouseDown1(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                if (m_lUserID > -1 && WPanPos_str != "" && WTiltPos_str != "" && WZoomPos_str != "")
                {
                    CameraCommands.PtzSet(m_lUserID, WPanPos_str, WTiltPos_str, WZoomPos_str);
                }
                
                if (m_lUserID > -1)
                {
                    string WPanPos = "";
                    string WTiltPos = "";
                    string WZoomPos = "";

                    CameraCommands.PtzGet(m_lUserID, ref WPanPos, ref WTiltPos, ref WZoomPos);
                }
                

            }
            catch
            {
            }
        }

        /// <summary>
        /// Releases whatever the last camera selection left open, in the same order as the
        /// selection handler: preview first, then login.
        /// </summary>
        private void DXWindow_Closed(object sender, EventArgs e)
        {
            string strErr = "";
            if (m_lRealHandle >= 0)
                CameraCommands.StopPreview(m_lRealHandle);
            if (m_lUserID >= 0)
                MStationLib.CamLogout(m_lUserID, out strErr);
        }

        /// <summary>
        /// Release handler for the direction, zoom and focus images. The image's Tag names the
        /// action, and the third argument 1 ends the action that Image_MouseDown started with 0 for
        /// the same Tag; the speed is 5 in both handlers.
        /// </summary>
        private void Image_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                System.Windows.Controls.Image a1 = (System.Windows.Controls.Image)sender;
                // When the selected camera's display text contains 可见光, each direction tag maps to
                // the opposite command: "Left" sends PAN_RIGHT and "LeftUp" sends DOWN_RIGHT,
                // while zoom, focus and Auto are unchanged. This mapping must match the one in
                // Image_MouseDown so that the release stops the same command the press started.
                if (cmbCameras.Text.Trim().IndexOf("可见光") > -1)
                {
                    // A Tag not listed here sends no command but still triggers the position
                    // refresh below.
                    switch (a1.Tag.ToString().Trim())
                    {
                        case "Right":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.PAN_LEFT, 1, 5);
                            break;
                        case "Left":
                            CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.PAN_RIGHT, 1, 5);
                            break;
                        case "Auto":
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
                    // Other cameras use the tags as named: "Left" sends PAN_LEFT, "LeftUp" sends
                    // UP_LEFT, and so on.
                    switch (a1.Tag.ToString().Trim())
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

                // Refreshes txtData after the movement has been stopped, so it shows the position
                // where the camera came to rest.
                UpdatePTZData();
            }
            catch (Exception ef)
            {
                // Failures, such as a null Tag or a sender that is not an Image, are logged with
                // the handler's name.
                Log.WriteLogEntry("Image_MouseUp()", ef.Message);
            }

        }

        /// <summary>
        /// Press handler. It uses the same Tag-to-command mapping as Image_MouseUp but passes 0 as
        /// the third argument, so the action starts and keeps running until the release.
        /// </summary>
        private void Image_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                System.Windows.Controls.Image a1 = (System.Windows.Controls.Image)sender;
                // Mirrored mapping for cameras whose name contains 可见光; it must stay identical to
                // the matching branch in Image_MouseUp.
                if (cmbCameras.Text.Trim().IndexOf("可见光") > -1)
                {
                    switch (a1.Tag.ToString().Trim())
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
                    switch (a1.Tag.ToString().Trim())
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
                
                // Reads the position into locals right after starting the action; txtData is
                // refreshed only on release.
                if (m_lUserID > -1)
                {
                    string WPanPos = "";
                    string WTiltPos = "";
                    string WZoomPos = "";

                    CameraCommands.PtzGet(m_lUserID, ref WPanPos, ref WTiltPos, ref WZoomPos);

                }
                
            }
            catch
            {
            }
        }
        /// <summary>
        /// 打开时先输出下位置
        /// </summary>
        private void UpdatePTZData()
        {
            // Needs both a login and a selection; otherwise txtData is emptied.
            if (m_lUserID > -1 && cmbCameras.SelectedIndex >= 0)
            {
                string WPanPos = "";
                string WTiltPos = "";
                string WZoomPos = "";

                CameraCommands.PtzGet(m_lUserID, ref WPanPos, ref WTiltPos, ref WZoomPos);


                CameraInfo a1 = AppState.CameraInfos[cmbCameras.SelectedIndex];
                // Formatted as pan|tilt|zoom: for example, the values "120", "30" and "1" show as
                // 120|30|1.
                txtData.Text = string.Format("{0}|{1}|{2}",WPanPos,WTiltPos,WZoomPos);
            }
            else txtData.Text = "";
        }
    }
}
