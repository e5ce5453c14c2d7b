/*
 * Shows a live camera preview window with pan-tilt-zoom buttons, a list of stored camera positions
 * and up/stop/down buttons that send five-byte frames over a data client. On load it starts a
 * background thread that sends command 1 to each switch device linked to the monitor camera, then
 * logs in and starts preview, fills the position list from MySQL and shows or hides the
 * up/stop/down buttons. The field last picks the layout: 1 shows the monitor camera in the
 * secondary host and an infrared camera in the primary one, and any other value shows only the
 * monitor camera in the primary host. On close it waits for that thread, sends command 0, then
 * stops preview and logs out, with -1 in the handle fields meaning nothing to release.
 */
using DevExpress.Xpf.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using System.Data;
using System.Threading;
using DataTranLib;


namespace fenriFen
{
    public partial class Frm_Video : DXWindow
    {
        /// <summary>
        /// Handle passed to every PTZ call and to StopPreview; -1 means no preview is running, so
        /// close skips StopPreview.
        /// </summary>
        public Int32 m_lRealHandle = -1;
        /// <summary>
        /// Login handle of the monitor camera; -1 means not logged in, so close skips Logout.
        /// </summary>
        public Int32 m_lUserID = -1;
        /// <summary>
        /// Layout selector: 1 means dual monitor-plus-infrared preview, and 2 allows moving the
        /// camera by double-clicking a list row; any other value previews only the monitor camera.
        /// </summary>
        public Int32 last = 0;
        /// <summary>
        /// Session of the infrared camera; it is stopped on close only when last is 1 and the value
        /// is not IntPtr.Zero.
        /// </summary>
        private IntPtr mUserID = IntPtr.Zero;
        /// <summary>
        /// Preview and LoadData read both camera records during load, so they must hold their
        /// values by the time Loaded fires.
        /// </summary>
        public CameraInfo InfraredCamera = new CameraInfo();
        public CameraInfo MonitorCamera = new CameraInfo();
        public List<SwitchDevice> ControlDevices = new List<SwitchDevice>();
        private Thread ctrlThread;
        public Frm_Video()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Sends one command to every switch device tied to the monitor camera, looked up by the
        /// camera id, but only when AppState.SwitchPulseMs is 0. The device list is reread on each
        /// call and stored in ControlDevices, and a 100 ms pause follows each device, so three
        /// devices take about 300 ms. Any failure, including a non-numeric o, is swallowed.
        /// </summary>
        private void dk_Ctrl(object o)
        {
            try
            {
                if (AppState.SwitchPulseMs == 0)
                {
                    Int16 op = Convert.ToInt16(o);
                    ControlDevices = CameraCommands.getdksb(CameraCommands.getdkID(MonitorCamera.sxtId));
                    if (ControlDevices.Count > 0)
                    {
                        foreach (SwitchDevice device in ControlDevices)
                        {
                            CameraCommands.dk_Control(device, op);
                            Thread.Sleep(100);
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// On release, stops the motion that Image_MouseDown started. The third argument is 1 here
        /// and 0 there, and both switches must keep the same tag-to-command table, or a release
        /// would stop a different command from the one the press started. Tags map to the opposite
        /// direction on both axes, for example Right to PAN_LEFT and RightUp to DOWN_LEFT, at speed
        /// 5.
        /// </summary>
        private void Image_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Image im = (Image)sender;
                switch (im.Tag.ToString().Trim())
                {
                    case "Right": CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.PAN_LEFT, 1, 5); break;
                    case "Left": CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.PAN_RIGHT, 1, 5); break;
                    case "Auto": CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.PAN_AUTO, 1, 5); break;
                    case "Down": CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.TILT_UP, 1, 5); break;
                    case "Up": CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.TILT_DOWN, 1, 5); break;
                    case "RightDown": CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.UP_LEFT, 1, 5); break;
                    case "LeftDown": CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.UP_RIGHT, 1, 5); break;
                    case "RightUp": CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.DOWN_LEFT, 1, 5); break;
                    case "LeftUp": CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.DOWN_RIGHT, 1, 5); break;
                    case "ZoomIn": CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.ZOOM_IN, 1, 5); break;
                    case "ZoomOut": CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.ZOOM_OUT, 1, 5); break;
                    case "FOCUS_NEAR": CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.FOCUS_NEAR, 1, 5); break;
                    case "FOCUS_FAR": CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.FOCUS_FAR, 1, 5); break;
                }
            }
            catch { }
        }

        /// <summary>
        /// On press, starts the PTZ command chosen by the image's Tag on the current preview
        /// handle; the motion continues until the matching MouseUp sends the stop flag.
        /// </summary>
        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Image im = (Image)sender;
                switch (im.Tag.ToString().Trim())
                {
                    case "Right": CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.PAN_LEFT, 0, 5); break;
                    case "Left": CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.PAN_RIGHT, 0, 5); break;
                    case "Auto": CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.PAN_AUTO, 0, 5); break;
                    case "Down": CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.TILT_UP, 0, 5); break;
                    case "Up": CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.TILT_DOWN, 0, 5); break;
                    case "RightDown": CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.UP_LEFT, 0, 5); break;
                    case "LeftDown": CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.UP_RIGHT, 0, 5); break;
                    case "RightUp": CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.DOWN_LEFT, 0, 5); break;
                    case "LeftUp": CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.DOWN_RIGHT, 0, 5); break;
                    case "ZoomIn": CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.ZOOM_IN, 0, 5); break;
                    case "ZoomOut": CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.ZOOM_OUT, 0, 5); break;
                    case "FOCUS_NEAR": CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.FOCUS_NEAR, 0, 5); break;
                    case "FOCUS_FAR": CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.FOCUS_FAR, 0, 5); break;
                }
            }
            catch { }
        }
        /// <summary>
        /// Sends the camera to its Init_wz position without waiting; an empty value skips the move,
        /// and a value that does not split into three parts fails inside CamMove and is ignored.
        /// </summary>
        private void Image_MouseDown1(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (MonitorCamera.Init_wz != "")
                {
                    CamMove(m_lUserID, MonitorCamera.Init_wz, false);
                }
            }
            catch { }
        }
        /// <summary>
        /// Shows the up, stop and down buttons only when Init_cz_wz has a value, because
        /// up_MouseDown puts that value into every frame it sends.
        /// </summary>
        private void Load_Move()
        {
            try
            {
                if (!string.IsNullOrEmpty(MonitorCamera.Init_cz_wz))
                {
                    UpButton.Visibility = Visibility.Visible;
                    stop.Visibility = Visibility.Visible;
                    down.Visibility = Visibility.Visible;
                }
                else
                {
                    UpButton.Visibility = Visibility.Collapsed;
                    stop.Visibility = Visibility.Collapsed;
                    down.Visibility = Visibility.Collapsed;
                }
            }
            catch { }
        }
        /// <summary>
        /// Preview, LoadData and Load_Move run on the UI thread in that order. In the single-camera
        /// layout Preview only queues its login, so that login runs after this handler returns.
        /// </summary>
        private void DXWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Turning the switches on runs on a background thread so that loading does not
                // wait on the per-device delays.
                ctrlThread = new Thread(new ParameterizedThreadStart(dk_Ctrl));
                ctrlThread.IsBackground = true;
                ctrlThread.Start(1);
                Preview();
                LoadData();
                Dispatcher.Invoke(new Action(Load_Move));
            }
            catch { }
        }
        /// <summary>
        /// Fills the position list with rows for the current station and monitor camera. Each item
        /// shows "dwmc (jcdxmc)" and holds "cameraId,data"; for example "7,120|45|10", where the
        /// part after the comma is later used as a PTZ position. Each row is added through
        /// Dispatcher.Invoke, which runs synchronously, so the reader is still on that row when the
        /// lambda reads it. Errors are logged under the window's name.
        /// </summary>
        private void LoadData()
        {
            try
            {
                using (MySqlConnection conn = new MySqlConnection(DatabaseHelper.DBConfig.ConString))
                {
                    string sql = "select CONCAT(a.dwmc, ' (', a.jcdxmc, ')') as mc, CONCAT_WS(',',b.Id,a.data) as Id from jcdwb a INNER JOIN jksbb b ON a.sxtId = b.ID  where a.czId = @czId and b.ID = @sxtId order by a.Id";
                    MySqlCommand cmd = new MySqlCommand(sql, conn);
                    cmd.Parameters.AddWithValue("@czId", AppState.StationId);
                    cmd.Parameters.AddWithValue("@sxtId", MonitorCamera.sxtId);
                    if (conn.State != ConnectionState.Open)
                        conn.Open();
                    MySqlDataReader sr = cmd.ExecuteReader();
                    if (sr.HasRows)
                    {
                        while (sr.Read())
                        {
                            Dispatcher.Invoke(new Action(() =>
                            {
                                ListboxItem lb = new ListboxItem(sr["mc"].ToString().Trim(), sr["Id"].ToString().Trim());
                                PresetListBox.Items.Add(lb);
                            }));
                        }
                    }
                    sr.Close();
                }
            }
            catch (Exception ee)
            {
                Log.WriteLogEntry(String.Format("{0}.LoadData()", this.Name), ee.Message);
            }
        }
        /// <summary>
        /// Logs in to the monitor camera and starts its preview into the host chosen by last.
        /// </summary>
        private void Preview()
        {
            try
            {
                bool result = false;
                // Dual layout: the login runs on the calling thread, and the preview and infrared
                // login are marshalled to the UI thread because they need the hosts' window
                // handles.
                if (last == 1)
                {
                    CHCNetSDK.NET_DVR_USER_LOGIN_INFO struLogInfo = new CHCNetSDK.NET_DVR_USER_LOGIN_INFO();
                    CHCNetSDK.NET_DVR_DEVICEINFO_V40 DeviceInfo = new CHCNetSDK.NET_DVR_DEVICEINFO_V40();
                    result = CameraCommands.Login(ref m_lUserID, MonitorCamera.IpAddress, MonitorCamera.Account, MonitorCamera.Password, MonitorCamera.PortNo, ref struLogInfo, ref DeviceInfo);
                    // Preview overwrites this through ref with the real preview handle; until then
                    // it holds the login handle.
                    m_lRealHandle = m_lUserID;
                    if (result)
                    {
                        Dispatcher.Invoke(new Action(() =>
                        {
                            IntPtr lUserId = IntPtr.Zero;
                            CameraCommands.Preview(this, SecondaryPreviewHost.Child as PictureBox, m_lUserID, ref lUserId, ref m_lRealHandle, 1);
                            PictureBox p = PrimaryPreviewHost.Child as PictureBox;
                            CameraCommands.iR_Login(new DeviceCfg() { devip = InfraredCamera.IpAddress, devname = InfraredCamera.CameraName, pwd = InfraredCamera.Password, usr = InfraredCamera.Account, port = Convert.ToInt32(InfraredCamera.PortNo) }, p.Handle, ref mUserID);
                        }));
                    }
                    else
                    {
                        CameraCommands.ShowError("登录失败！");
                        // After the error message, setting DialogResult to false closes a window
                        // shown with ShowDialog.
                        DialogResult = false;
                    }
                }
                else
                {
                    // Single layout: queued with BeginInvoke, so it runs after the Loaded handler
                    // finishes. The login result is not checked before preview starts.
                    Dispatcher.BeginInvoke(
                        System.Windows.Threading.DispatcherPriority.Normal,
                        new System.Threading.ThreadStart(() =>
                        {
                            SecondaryPreviewHost.Visibility = Visibility.Collapsed;
                            IntPtr lUserId = IntPtr.Zero;
                            m_lUserID = -1;
                            CHCNetSDK.NET_DVR_USER_LOGIN_INFO struLogInfo = new CHCNetSDK.NET_DVR_USER_LOGIN_INFO();
                            CHCNetSDK.NET_DVR_DEVICEINFO_V40 DeviceInfo = new CHCNetSDK.NET_DVR_DEVICEINFO_V40();
                            result = CameraCommands.Login(ref m_lUserID, MonitorCamera.IpAddress, MonitorCamera.Account, MonitorCamera.Password, MonitorCamera.PortNo, ref struLogInfo, ref DeviceInfo);
                            CameraCommands.Preview(this, PrimaryPreviewHost.Child as PictureBox, m_lUserID, ref lUserId, ref m_lRealHandle, 1);
                        }));
                }
            }
            catch (Exception ee)
            {
                Log.WriteLogEntry(String.Format("{0}.Preview()", this.Name), ee.Message);
            }
        }
        /// <summary>
        /// Sends the camera to the position in wz, written "x|y|z"; fewer than three parts throws,
        /// and the exception is ignored. With wait set, it blocks the calling thread and polls the
        /// position once a second until it matches the target or two polls in a row return the same
        /// values. For example, with target 120|45|10, polls that return 100|40|10 twice stop the
        /// loop.
        /// </summary>
        private void CamMove(Int32 m_userId, string wz, bool wait)
        {
            try
            {
                string[] wz1 = wz.Split('|');
                CameraCommands.PtzSet(m_userId, wz1[0], wz1[1], wz1[2]);
                if (wait)
                {
                    string x1, y1, z1;
                    x1 = y1 = z1 = "";
                    string x1_o, y1_o, z1_o;
                    x1_o = y1_o = z1_o = "";
                    while (x1 != wz1[0] || y1 != wz1[1] || z1 != wz1[2])
                    {
                        CameraCommands.PtzGet(m_userId, ref x1, ref y1, ref z1);
                        if (x1 == wz1[0] && y1 == wz1[1] && z1 == wz1[2])
                        {
                            break;
                        }
                        // The previous values start as empty strings, so the first poll only
                        // breaks here when the read returns empty values.
                        if (x1 == x1_o && y1 == y1_o && z1 == z1_o)
                        {
                            //卡死则死结跳出
                            break;
                        }
                        x1_o = x1;
                        y1_o = y1;
                        z1_o = z1;
                        Thread.Sleep(1000);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Teardown order matters: joining the load thread first makes command 0 go out after
        /// command 1 has been sent to every device.
        /// </summary>
        private void DXWindow_Closed(object sender, EventArgs e)
        {
            try
            {
                if (ctrlThread != null)
                    ctrlThread.Join();
                // Runs on the UI thread, so closing takes about 100 ms per switch device.
                dk_Ctrl(0);
                // The inner try lets the handles still reset to -1 even if a stop or logout call
                // throws.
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
                        mUserID = IntPtr.Zero;
                    }
                    GC.Collect();
                }
                catch { }
                m_lUserID = -1;
                m_lRealHandle = -1;
            }
            catch { }
        }

        /// <summary>
        /// Only the layout with last equal to 2 reacts. The part after the first comma in the
        /// item's value is used as the position, so the move fails quietly when the row's data part
        /// is null and the value holds only the camera id.
        /// </summary>
        private void l_wzlb_sd_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (PresetListBox.SelectedIndex > -1)
                {
                    if (last == 2)
                    {
                        string wz = ((ListboxItem)PresetListBox.Items[PresetListBox.SelectedIndex]).Value.ToString().Trim().Split(',')[1];
                        CamMove(m_lUserID, wz, false);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Sends a five-byte frame to the data client only while its socket has a remote endpoint.
        /// The tag is lower-cased, so matching ignores case, and it picks the final byte. Byte 3 is
        /// replaced by Init_cz_wz converted to Int16 and then cut to its low 8 bits: "3" gives
        /// 0x03, and "300" gives 44. A non-numeric or empty value throws, and the frame is not
        /// sent.
        /// </summary>
        private void up_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (AppState.DataClient.Client.RemoteEndPoint != null)
                {
                    Image im = (Image)sender;
                    byte[] arr = new byte[5];
                    switch (im.Tag.ToString().Trim().ToLower())
                    {
                        case "up":
                            arr = new byte[] { 0xFF, 0x10, 0x11, 0x01, 0xDD };
                            arr[3] = (byte)Convert.ToInt16(MonitorCamera.Init_cz_wz);
                            AppState.server_sjsb.Send(AppState.DataClient, arr);
                            break;
                        case "down":
                            arr = new byte[] { 0xFF, 0x10, 0x11, 0x01, 0xEE };
                            arr[3] = (byte)Convert.ToInt16(MonitorCamera.Init_cz_wz);
                            AppState.server_sjsb.Send(AppState.DataClient, arr);
                            break;
                        case "stop":
                            arr = new byte[] { 0xFF, 0x10, 0x11, 0x01, 0xCC };
                            arr[3] = (byte)Convert.ToInt16(MonitorCamera.Init_cz_wz);
                            AppState.server_sjsb.Send(AppState.DataClient, arr);
                            break;
                    }
                }
            }
            catch { }
        }
    }
}
