/*
 * Runs a camera inspection page. It lists tasks and their positions from MySQL and runs a selected
 * task on a BackgroundWorker. That worker logs into each camera in turn, steers it to each stored
 * preset, saves a JPEG per position and records video, then writes a log header with detail rows
 * and merges the recordings into 0.mp4. Other handlers let the operator steer the last task camera
 * or a manually chosen camera with press-and-hold PTZ buttons, and fill four preview slots, each
 * opened through either comm.Login/Preview or comm.iR_Login. Lists load on background threads and
 * reach the controls through Dispatcher.Invoke, while zxrwf is the shared busy flag, set before
 * bw.RunWorkerAsync and cleared when Bw_DoWork ends. A history tab reads the logs back by date and
 * opens saved pictures and the merged video.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.ComponentModel;
using System.Windows.Threading;
using System.Threading;
using System.Diagnostics;
using MySql.Data.MySqlClient;
using System.Data;
using System.IO;

namespace fenriFen.norrifen
{
    /// <summary>
    /// Page_norrifen.xaml 的交互逻辑
    /// </summary>
    public partial class Page_norrifen : System.Windows.Controls.Page
    {
        /// <summary>
        /// Task id. It is set from the constructor, and a non-empty value makes LoadData select the
        /// matching task and start it at once. The run button overwrites it with the selected
        /// task's Value.
        /// </summary>
        private string rwId = "";
        /// <summary>
        /// Folder name of the current run: rwId + "-" + a minute-resolution timestamp. All
        /// pictures, recordings and the log header's DIR refer to it under pub.FilePath\rwjl.
        /// </summary>
        private string dirName = "";
        /// <summary>
        /// Start time of the current run in yyyy-MM-dd HH:mm:ss, written into the jkLog header row.
        /// </summary>
        private string dt_start = "";
        /// <summary>
        /// Busy flag: true from just before bw.RunWorkerAsync until Bw_DoWork finishes. The run
        /// button and the manual position list both check it and refuse to act while it is set.
        /// </summary>
        public bool zxrwf = false;
        /// <summary>
        /// Runs Bw_DoWork; the handler is attached in Page_Loaded.
        /// </summary>
        BackgroundWorker bw = new BackgroundWorker();
        /// <summary>
        /// Preview handle of the camera left open by the last task run. Bw_DoWork hands it over at
        /// the end so the Image_MouseDown/Image_MouseUp PTZ buttons act on that camera.
        /// </summary>
        public int m_lRealHandle = -1;
        /// <summary>
        /// Preset pan string read by Image_MouseDown1; Bw_DoWork stores the camera's whole Init_wz
        /// value here after a run.
        /// </summary>
        private string WPanPos_str = "";
        private string WTiltPos_str = "";
        private string WZoomPos_str = "";
        /// <summary>
        /// Login id paired with m_lRealHandle; -1 means no session. Bw_DoWork closes it at the next
        /// run's first camera change.
        /// </summary>
        int m_lUserID = -1;                                          //用户ID
        /// <summary>
        /// Camera id currently open in the manual pane; l_wzlb_sd_MouseDoubleClick compares against
        /// it to decide whether a new login is needed.
        /// </summary>
        public string sxtId = "";
        /// <summary>
        /// Camera records loaded by LoadData_sd, looked up by sxtId for the manual pane and the
        /// four preview slots.
        /// </summary>
        List<sxtxx> l_sxtxx = new List<sxtxx>();
        /// <summary>
        /// Manual-pane preview handle, used by the Image_*_1 PTZ handlers.
        /// </summary>
        public int m_lRealHandle_sd = -1;
        private string WPanPos_str_sd = "";
        private string WTiltPos_str_sd = "";
        private string WZoomPos_str_sd = "";
        /// <summary>
        /// Home preset of the manual-pane camera in pan|tilt|zoom form; the camera is sent back to
        /// it before the pane switches to another camera.
        /// </summary>
        private string Init_wz_sd = "";
        int m_lUserID_sd = -1;                                          //用户ID
        /// <summary>
        /// User ids of the four preview slots. For a slot opened through comm.iR_Login this holds
        /// the returned pointer cast to int.
        /// </summary>
        int m_luserID_1 = -1;
        int m_luserID_2 = -1;
        int m_luserID_3 = -1;
        int m_luserID_4 = -1;
        /// <summary>
        /// Preview handles of the four slots; for mode 1 this is the same pointer as the user id.
        /// </summary>
        int m_lrealHandle_1 = -1;
        int m_lrealHandle_2 = -1;
        int m_lrealHandle_3 = -1;
        int m_lrealHandle_4 = -1;
        /// <summary>
        /// Per-slot mode: 0 never opened, 1 opened via comm.iR_Login (closed with comm.ClientStop
        /// only), 2 opened via comm.Login (closed with comm.StopPreview then comm.Logout).
        /// </summary>
        int last_1 = 0;
        int last_2 = 0;
        int last_3 = 0;
        int last_4 = 0;
        /// <summary>
        /// rwId1 may be empty. When it is not, the page opens on tab 1 and LoadData starts that
        /// task automatically.
        /// </summary>
        public Page_norrifen(string rwId1)
        {
            this.InitializeComponent();
            rwId = rwId1;
        }

        #region 手动巡检
        #region 云台控制代码
        /// <summary>
        /// Sends the camera behind m_lUserID to the stored WPanPos_str/WTiltPos_str/WZoomPos_str
        /// position, but only when all three are non-empty; if any is empty nothing is moved.
        /// </summary>
        private void Image_MouseDown1(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (WPanPos_str != "" && WTiltPos_str != "" && WZoomPos_str != "")
                {
                    comm.PtzSet(m_lUserID, WPanPos_str, WTiltPos_str, WZoomPos_str);
                }
                if (m_lUserID < 0)
                {
                    string WPanPos = "";
                    string WTiltPos = "";
                    string WZoomPos = "";
                    comm.PtzGet(m_lUserID, ref WPanPos, ref WTiltPos, ref WZoomPos);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Mouse-up half of a press-and-hold PTZ button for the task camera. The Image's Tag picks
        /// the command, and stop argument 1 ends the movement that Image_MouseDown started with
        /// argument 0. Speed is fixed at 5, and a Tag not in the list sends nothing.
        /// </summary>
        private void Image_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                System.Windows.Controls.Image i = (System.Windows.Controls.Image)sender;
                // The Tag is trimmed, so padding in the markup does not matter; a null Tag throws
                // and is caught.
                switch (i.Tag.ToString().Trim())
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
                }
                if (m_lUserID < 0)
                {
                    string WPanPos = "";
                    string WTiltPos = "";
                    string WZoomPos = "";
                    comm.PtzGet(m_lUserID, ref WPanPos, ref WTiltPos, ref WZoomPos);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Starts the movement named by the Image's Tag on m_lRealHandle with stop argument 0. The
        /// movement continues until Image_MouseUp sends the same command with 1, so the camera
        /// moves while the button is held.
        /// </summary>
        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                System.Windows.Controls.Image i = (System.Windows.Controls.Image)sender;
                switch (i.Tag.ToString().Trim())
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
                }
                if (m_lUserID < 0)
                {
                    string WPanPos = "";
                    string WTiltPos = "";
                    string WZoomPos = "";
                    comm.PtzGet(m_lUserID, ref WPanPos, ref WTiltPos, ref WZoomPos);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Manual-pane counterpart of Image_MouseDown1, using the _sd position strings and
        /// m_lUserID_sd.
        /// </summary>
        private void Image_MouseDown1_1(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (WPanPos_str_sd != "" && WTiltPos_str_sd != "" && WZoomPos_str_sd != "")
                {
                    comm.PtzSet(m_lUserID_sd, WPanPos_str_sd, WTiltPos_str_sd, WZoomPos_str_sd);
                }
                if (m_lUserID_sd < 0)
                {
                    string WPanPos = "";
                    string WTiltPos = "";
                    string WZoomPos = "";
                    comm.PtzGet(m_lUserID_sd, ref WPanPos, ref WTiltPos, ref WZoomPos);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Manual-pane mouse-up. It uses the same Tag-to-command mapping as Image_MouseUp, sent to
        /// m_lRealHandle_sd with stop argument 1.
        /// </summary>
        private void Image_MouseUp_1(object sender, MouseButtonEventArgs e)
        {
            try
            {
                System.Windows.Controls.Image i = (System.Windows.Controls.Image)sender;
                switch (i.Tag.ToString().Trim())
                {
                    case "Left":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle_sd, (uint)CHCNetSDK.PAN_LEFT, 1, 5);
                        break;
                    case "Right":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle_sd, (uint)CHCNetSDK.PAN_RIGHT, 1, 5);
                        break;
                    case "Auto":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle_sd, (uint)CHCNetSDK.PAN_AUTO, 1, 5);
                        break;
                    case "Up":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle_sd, (uint)CHCNetSDK.TILT_UP, 1, 5);
                        break;
                    case "Down":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle_sd, (uint)CHCNetSDK.TILT_DOWN, 1, 5);
                        break;
                    case "LeftUp":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle_sd, (uint)CHCNetSDK.UP_LEFT, 1, 5);
                        break;
                    case "RightUp":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle_sd, (uint)CHCNetSDK.UP_RIGHT, 1, 5);
                        break;
                    case "LeftDown":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle_sd, (uint)CHCNetSDK.DOWN_LEFT, 1, 5);
                        break;
                    case "RightDown":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle_sd, (uint)CHCNetSDK.DOWN_RIGHT, 1, 5);
                        break;
                    case "ZoomIn":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle_sd, (uint)CHCNetSDK.ZOOM_IN, 1, 5);
                        break;
                    case "ZoomOut":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle_sd, (uint)CHCNetSDK.ZOOM_OUT, 1, 5);
                        break;
                }
                if (m_lUserID_sd < 0)
                {
                    string WPanPos = "";
                    string WTiltPos = "";
                    string WZoomPos = "";
                    comm.PtzGet(m_lUserID_sd, ref WPanPos, ref WTiltPos, ref WZoomPos);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Manual-pane mouse-down: starts the Tag's movement on m_lRealHandle_sd with stop argument
        /// 0 at speed 5, ended by Image_MouseUp_1.
        /// </summary>
        private void Image_MouseDown_1(object sender, MouseButtonEventArgs e)
        {
            try
            {
                System.Windows.Controls.Image i = (System.Windows.Controls.Image)sender;
                switch (i.Tag.ToString().Trim())
                {
                    case "Left":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle_sd, (uint)CHCNetSDK.PAN_LEFT, 0, 5);
                        break;
                    case "Right":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle_sd, (uint)CHCNetSDK.PAN_RIGHT, 0, 5);
                        break;
                    case "Auto":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle_sd, (uint)CHCNetSDK.PAN_AUTO, 0, 5);
                        break;
                    case "Up":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle_sd, (uint)CHCNetSDK.TILT_UP, 0, 5);
                        break;
                    case "Down":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle_sd, (uint)CHCNetSDK.TILT_DOWN, 0, 5);
                        break;
                    case "LeftUp":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle_sd, (uint)CHCNetSDK.UP_LEFT, 0, 5);
                        break;
                    case "RightUp":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle_sd, (uint)CHCNetSDK.UP_RIGHT, 0, 5);
                        break;
                    case "LeftDown":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle_sd, (uint)CHCNetSDK.DOWN_LEFT, 0, 5);
                        break;
                    case "RightDown":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle_sd, (uint)CHCNetSDK.DOWN_RIGHT, 0, 5);
                        break;
                    case "ZoomIn":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle_sd, (uint)CHCNetSDK.ZOOM_IN, 0, 5);
                        break;
                    case "ZoomOut":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle_sd, (uint)CHCNetSDK.ZOOM_OUT, 0, 5);
                        break;
                }
                if (m_lUserID_sd < 0)
                {
                    string WPanPos = "";
                    string WTiltPos = "";
                    string WZoomPos = "";
                    comm.PtzGet(m_lUserID_sd, ref WPanPos, ref WTiltPos, ref WZoomPos);
                }
            }
            catch
            {
            }
        }
        #endregion
        /// <summary>
        /// Reloads the position list for the newly selected task on a background thread; nothing
        /// happens when the selection is cleared to -1.
        /// </summary>
        private void l_rwlb_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            try
            {
                if (l_rwlb.SelectedIndex > -1)
                {
                    // Cleared here on the UI thread before the loader starts, so the loader only
                    // appends and rows from the previous task do not mix in.
                    if (l_wzlb.Items.Count > 0) l_wzlb.Items.Clear();
                    Thread t = new Thread(LoadData_WZ);
                    t.IsBackground = true;
                    // The Value of the selected item is the rwb Id, trimmed and passed as the
                    // thread argument to LoadData_WZ.
                    t.Start(((ListboxItem)l_rwlb.Items[l_rwlb.SelectedIndex]).Value.ToString().Trim());
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs on a background thread. It selects the positions of the task whose rwb.Id equals
        /// rwId for the current pub.u_cz, ordered by xh. It adds one item per row with text
        /// xh-wzms-sbmc (CONCAT_WS skips NULL parts) and Value wzId. Bw_DoWork later matches wzId
        /// against these Values to highlight the running position.
        /// </summary>
        private void LoadData_WZ(object rwId)
        {
            try
            {
                using (MySqlConnection DBCon = new MySqlConnection(DB_Con.DBConfig.ConString))
                {
                    // The task id is bound as a parameter. c.Id picks the task, and the join
                    // through c.rwId selects its rwxb rows.
                    MySqlCommand cmd = new MySqlCommand("select a.ID,CONCAT_WS('-',xh,b.wzms,sbmc) as ms,a.wzId from rwb c INNER JOIN rwxb a ON c.rwId = a.rwId INNER JOIN wzb b ON a.wzId = b.id  where c.Id = @rwId and a.czId = " + pub.u_cz + " order by xh", DBCon);
                    cmd.Parameters.AddWithValue("@rwId", rwId.ToString().Trim());
                    DBCon.Open();
                    MySqlDataReader dr = cmd.ExecuteReader();
                    if (dr.HasRows)
                    {
                        while (dr.Read())
                        {
                            ListboxItem lb = new ListboxItem(dr["ms"].ToString().Trim(), dr["wzId"].ToString().Trim());
                            // Each add is marshalled to the UI thread because the ListBox belongs
                            // to the dispatcher thread.
                            this.Dispatcher.Invoke(() =>
                            {
                                l_wzlb.Items.Add(lb);
                            });
                        }
                    }
                    // The reader is closed before the using block disposes the connection.
                    dr.Close();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Run button. It refuses while zxrwf is set, when no task is selected, or when the
        /// position list is empty. Otherwise it locks the task list, creates the run folder and
        /// starts bw with the task id.
        /// </summary>
        private void BarButtonItem_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {
                if (zxrwf)
                {
                    comm.ShowError("正在执行任务中，请稍候！");
                }
                else
                {
                    if (l_rwlb.SelectedIndex > -1)
                    {
                        if (l_wzlb.Items.Count > 0)
                        {
                            rwId = ((ListboxItem)l_rwlb.Items[l_rwlb.SelectedIndex]).Value.ToString().Trim();
                            // zxrwf is raised before RunWorkerAsync so a second click during the
                            // run is refused rather than calling RunWorkerAsync on a busy
                            // BackgroundWorker, which throws.
                            zxrwf = true;
                            l_rwlb.IsEnabled = false;
                            // Minute resolution: two runs of the same task within one minute share
                            // the same folder.
                            dirName = rwId + "-" + DateTime.Now.ToString("yyyyMMddHHmm");
                            //创建文件夹
                            comm.CreateDirectory(pub.FilePath + "\\rwjl\\" + dirName + "\\");
                            // Monitor resolves to a type in the enclosing namespace, which takes
                            // precedence over System.Threading.Monitor from the using directive.
                            // The call passes the start message with the task's display text.
                            Monitor.MonitorCenter("开始执行任务：" + ((ListboxItem)l_rwlb.Items[l_rwlb.SelectedIndex]).Text.ToString().Trim());
                            //执行任务
                            bw.RunWorkerAsync(rwId);
                        }
                        else
                        {
                            comm.ShowError("该任务无明细！");
                        }
                    }
                    else
                    {
                        comm.ShowError("请选择要执行的任务！");
                    }
                }
            }
            catch
            {
            }
        }
        #endregion 手动巡检
        //page加载
        #region 自动巡检
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Sets today's date for the history tab and jumps to tab 1 when the page was opened
            // for a task. It then loads the task list and the camera list on two background
            // threads.
            try
            {
                this.sel_data.EditValue = DateTime.Now.ToString("yyyy-MM-dd");
                if (rwId != "") this.tab.SelectedIndex = 1;
                Thread t = new Thread(LoadData);
                t.IsBackground = true;
                t.Start();
                t = new Thread(LoadData_sd);
                t.IsBackground = true;
                t.Start();
                // Removing before adding keeps exactly one Bw_DoWork subscription if Loaded fires
                // more than once.
                bw.DoWork -= Bw_DoWork;
                bw.DoWork += Bw_DoWork;
            }
            catch
            {
            }
        }
        //page退出
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Releases the task camera (m_lUserID) and the manual-pane camera (m_lUserID_sd),
            // always stopping the preview before logging out.
            try
            {
                if (m_lUserID > -1)
                {
                    if (m_lRealHandle > -1)
                    {
                        comm.StopPreview(m_lRealHandle);
                    }
                    comm.Logout(m_lUserID);
                    // Reset to -1 so code that checks m_lUserID afterwards treats the session as
                    // closed.
                    m_lUserID = -1;
                }

                if (m_lUserID_sd > -1)
                {
                    if (m_lRealHandle_sd > -1)
                    {
                        comm.StopPreview(m_lRealHandle_sd);

                    }
                    comm.Logout(m_lUserID_sd);
                }
            }
            catch
            {
            }

            // Each preview slot is closed according to last_n. Mode 2 stops the SDK preview and
            // logs out, mode 1 only calls comm.ClientStop on the stored pointer, and mode 0 does
            // nothing. Each block runs only when the slot's user id is non-negative.
            try
            {
                if (m_luserID_1 > -1)
                {
                    if (m_lrealHandle_1 > -1)
                    {
                        if (last_1 == 2) comm.StopPreview(m_lrealHandle_1);
                        if (last_1 == 1) comm.ClientStop((IntPtr)m_lrealHandle_1);
                    }
                    if (last_1 == 2) comm.Logout(m_luserID_1);
                }
                if (m_luserID_2 > -1)
                {
                    if (m_lrealHandle_2 > -1)
                    {
                        if (last_2 == 2) comm.StopPreview(m_lrealHandle_2);
                        if (last_2 == 1) comm.ClientStop((IntPtr)m_lrealHandle_2);
                    }
                    if (last_2 == 2) comm.Logout(m_luserID_2);
                }
                if (m_luserID_3 > -1)
                {
                    if (m_lrealHandle_3 > -1)
                    {
                        if (last_3 == 2) comm.StopPreview(m_lrealHandle_3);
                        if (last_3 == 1) comm.ClientStop((IntPtr)m_lrealHandle_3);
                    }
                    if (last_3 == 2) comm.Logout(m_luserID_3);
                }
                if (m_luserID_4 > -1)
                {
                    if (m_lrealHandle_4 > -1)
                    {
                        if (last_4 == 2) comm.StopPreview(m_lrealHandle_4);
                        if (last_4 == 1) comm.ClientStop((IntPtr)m_lrealHandle_4);
                    }
                    if (last_4 == 2) comm.Logout(m_luserID_4);
                }
                // Forces a garbage collection after the native sessions are closed.
                GC.Collect();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Worker for one task run, with the task id in e.Argument. It reads every position of the
        /// task with its camera's connection data and walks them in xh order. For each row it
        /// highlights the list item, switches camera when sxtId changes, moves to the preset, waits
        /// and captures a JPEG. It then stops recording, writes detail and header rows in one
        /// batch, merges the videos on another thread, and leaves the last camera logged in as
        /// m_lUserID.
        /// </summary>
        private void Bw_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // The local rwId shadows the field; both callers set the field to the same value
                // before starting the worker.
                string rwId = e.Argument.ToString().Trim();
                List<rwxx> l_rwxx = new List<rwxx>();
                #region 任务信息
                using (MySqlConnection DBCon = new MySqlConnection(DB_Con.DBConfig.ConString))
                {
                    // One row per position: wzb gives the preset (wzxx_h) and names, and jksbb
                    // gives the camera's IPdz, zh, mm, dkh and its home preset, aliased Init_wz.
                    MySqlCommand cmd = new MySqlCommand("select c.Id as rwid,a.wzId,xh,b.wzms,b.sbmc,b.wzxx_h,d.IPdz,d.zh,d.mm,d.dkh,d.ObjectId,d.sbmc as sxtmc,d.wzmc,d.wzxx_h as Init_wz,b.sxtId from rwb c INNER JOIN rwxb a ON c.rwId = a.rwId INNER JOIN wzb b ON a.wzId = b.id INNER JOIN jksbb d ON b.sxtId = d.Id  where c.Id = @rwId and a.czId = " + pub.u_cz + " order by xh", DBCon);
                    cmd.Parameters.AddWithValue("@rwId", rwId);
                    DBCon.Open();
                    MySqlDataReader dr = cmd.ExecuteReader();
                    // With no rows l_rwxx stays empty and the whole run section is skipped. The
                    // closing steps after the try still run.
                    if (dr.HasRows)
                    {
                        while (dr.Read())
                        {
                            rwxx r = new rwxx();
                            r.rwId = dr["rwid"].ToString().Trim();
                            r.ipdz = dr["IPdz"].ToString().Trim();
                            r.zh = dr["zh"].ToString().Trim();
                            r.mm = dr["mm"].ToString().Trim();
                            r.dkh = dr["dkh"].ToString().Trim();
                            r.wzId = dr["wzId"].ToString().Trim();
                            r.wzms = dr["wzms"].ToString().Trim();
                            r.sbmc = dr["sbmc"].ToString().Trim();
                            r.wzxx_h = dr["wzxx_h"].ToString().Trim();
                            r.Init_wz = dr["Init_wz"].ToString().Trim();
                            r.ObjectId = dr["ObjectId"].ToString().Trim();
                            r.sxtmc = dr["sxtmc"].ToString().Trim();
                            r.sxtwz = dr["wzmc"].ToString().Trim();
                            // xh is parsed as Int16; a non-numeric or out-of-range value throws
                            // and ends the whole run through the outer catch.
                            r.xh = Convert.ToInt16(dr["xh"].ToString().Trim());
                            r.sxtId = dr["sxtId"].ToString().Trim();
                            r.testTime = "";
                            r.picName = "";
                            l_rwxx.Add(r);
                        }

                    }
                    dr.Close();
                    #endregion
                    #region 执行任务
                    List<string> l_File = new List<string>();
                    List<string> l_sql = new List<string>();
                    // jkId from comm.GetGuid links the jkLog header to every jkLog_Detail row of
                    // this run.
                    string jkId = comm.GetGuid();
                    if (l_rwxx.Count > 0)
                    {
                        // dt_start is set only when the task has at least one position.
                        dt_start = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        string sxtId = "";
                        string Init_wz = "";
                        int lUserID = -1;
                        int lRealHandle = -1;
                        // index numbers the recordings 1.mp4, 2.mp4 and so on. It grows once per
                        // camera login attempt, so a failed login leaves a gap in the numbering.
                        int index = 0;
                        CHCNetSDK.NET_DVR_USER_LOGIN_INFO struLoginInfo = new CHCNetSDK.NET_DVR_USER_LOGIN_INFO();
                        CHCNetSDK.NET_DVR_DEVICEINFO_V40 DeviceInfoTmp = new CHCNetSDK.NET_DVR_DEVICEINFO_V40();
                        for (int i = 0; i < l_rwxx.Count; i++)
                        {
                            // Finds the l_wzlb item whose Value equals this row's wzId and selects
                            // it on the UI thread. The list was filled by LoadData_WZ for the same
                            // task.
                            for (int j = 0; j < l_wzlb.Items.Count; j++)
                            {
                                string wzId1 = ((ListboxItem)l_wzlb.Items[j]).Value.ToString().Trim();
                                if (l_rwxx[i].wzId == wzId1)
                                {
                                    this.Dispatcher.Invoke(() =>//切换岗位列表
                                    {
                                        l_wzlb.SelectedIndex = j;
                                    });
                                    break;
                                }
                            }
                            #region 登人视频
                            // Camera change. On the first row sxtId is "" and lUserID is -1, so
                            // CamMove gets an empty Init_wz: its Split yields one element, and the
                            // w[1] access throws inside CamMove's own catch, so nothing moves. For
                            // later changes the previous camera is sent home, its recording
                            // stopped and its session closed.
                            if (sxtId != l_rwxx[i].sxtId)
                            {
                                //回归上一个站点
                                CamMove(lUserID, Init_wz, false);
                                comm.StopRecord(lRealHandle);
                                // m_lUserID is checked too, so the session kept from a previous
                                // run is released even on the first row, when lUserID is still -1.
                                if (lUserID > -1 || m_lUserID > -1)
                                {
                                    if (lRealHandle > -1)
                                    {
                                        comm.StopPreview(lRealHandle);
                                        lRealHandle = -1;
                                    }
                                    if (m_lRealHandle > -1)
                                    {
                                        comm.StopPreview(m_lRealHandle);
                                        m_lRealHandle = -1;
                                    }
                                    if (m_lUserID > -1)
                                    {
                                        comm.Logout(m_lUserID);
                                        m_lUserID = -1;
                                    }
                                    comm.Logout(lUserID);
                                    lUserID = -1;
                                }
                            }
                            // Logs in for the first row and for every camera change. Rows of one
                            // camera share a single login and a single recording. With cameras A,
                            // A, B the files are 1.mp4 for both A rows and 2.mp4 for B.
                            if (sxtId == "" || sxtId != l_rwxx[i].sxtId)
                            {
                                bool lo = false;
                                index++;
                                lo = comm.Login(ref lUserID, l_rwxx[i].ipdz, l_rwxx[i].zh, l_rwxx[i].mm, l_rwxx[i].dkh, ref struLoginInfo, ref DeviceInfoTmp);
                                // On a failed login no recording is started and no file is listed
                                // for this camera.
                                if (lo)
                                {
                                    //预览
                                    IntPtr pUser = new IntPtr();
                                    // Preview_Record draws into the WinForms PictureBox hosted in
                                    // Pic and returns lRealHandle, which StartRecord then records
                                    // from.
                                    comm.Preview_Record(this, (Pic.Child as System.Windows.Forms.PictureBox),
                                        lUserID, ref pUser, ref lRealHandle, 1);
                                    //录像
                                    comm.StartRecord(lUserID, lRealHandle, pub.FilePath + @"\rwjl\" + dirName + @"\" + index.ToString() + ".mp4", 1);

                                    //记录视频文件
                                    l_File.Add(pub.FilePath + @"\rwjl\" + dirName + @"\" + index.ToString() + ".mp4");
                                }
                            }
                            #endregion
                            //云台转向预置位
                            CamMove(lUserID, l_rwxx[i].wzxx_h.Trim(), true);
                            // sxtId and Init_wz are stored after the move, so the next row's
                            // change check compares against this camera and can send it back to
                            // its home preset.
                            sxtId = l_rwxx[i].sxtId;
                            Init_wz = l_rwxx[i].Init_wz;
                            // An extra 1.5 s pause after the waited move, before the picture is
                            // taken.
                            Thread.Sleep(1500);
                            // The name is xh-sbmc.jpg; for example xh 3 and sbmc "B" give 3-B.jpg.
                            // The same string is saved as FileName in the detail row.
                            // grid_xb_MouseDoubleClick rebuilds the path from Dir and FileName, so
                            // the capture name and this string must stay identical.
                            string picName = l_rwxx[i].xh + "-" + l_rwxx[i].sbmc + ".jpg";

                            //图片抓取
                            comm.CaptureJPEG(lUserID, pub.FilePath + @"\rwjl\" + dirName + @"\" + l_rwxx[i].xh + "-" + l_rwxx[i].sbmc + ".jpg", 1);
                            // Text values go through MySqlHelper.EscapeString, while xh and
                            // pub.u_cz are inserted as numbers. The timestamp is taken when this
                            // row's capture has been issued.
                            l_sql.Add("INSERT INTO jkLog_Detail (jklogID,wzId,XH,rw_qd_Time,czId,FileName) VALUES ('" + MySqlHelper.EscapeString(jkId) + "','" + MySqlHelper.EscapeString(l_rwxx[i].wzId) + "'," + l_rwxx[i].xh + ",'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "'," + pub.u_cz + ",'" + MySqlHelper.EscapeString(picName) + "')");
                        }
                        // Stops the recording of the last camera; earlier cameras were stopped at
                        // each switch.
                        comm.StopRecord(lRealHandle);
                        string dt_end = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        // The header row is appended after all detail rows, and the whole list
                        // goes to transactionOp in one call.
                        l_sql.Add("Insert into jkLog (jkId,rwId,DIR,rw_qd_Time,rw_zz_Time,czId) VALUES ('" + MySqlHelper.EscapeString(jkId) + "','" + MySqlHelper.EscapeString(rwId) + "','" + MySqlHelper.EscapeString(dirName) + "','" + dt_start + "','" + dt_end + "'," + pub.u_cz + ")");
                        DB_Con.DBAPI.transactionOp(l_sql);
                        //合并视频
                        if (l_File.Count > 1)
                        {
                            // Several recordings are merged into 0.mp4 in the same folder on a
                            // background thread, so the worker does not wait for the merge.
                            Thread t = new Thread(() =>
                            {
                                CombineMp4(l_File, pub.FilePath + @"\rwjl\" + dirName + @"\0.mp4");
                            });
                            t.IsBackground = true;
                            t.Start();
                        }
                        else
                        {
                            // With one recording or none, zhMp4 re-encodes the first file to
                            // 0.mp4. An empty list throws inside zhMp4 and is caught there.
                            Thread t = new Thread(() =>
                            {
                                zhMp4(l_File, pub.FilePath + @"\rwjl\" + dirName + @"\0.mp4");
                            });
                            t.IsBackground = true;
                            t.Start();
                        }
                        #endregion
                        // Clears the position highlight once every row is done.
                        this.Dispatcher.Invoke(() =>
                        {
                            l_wzlb.SelectedIndex = -1;
                        });
                        // The last camera is sent home without waiting and kept logged in. Its ids
                        // move to m_lUserID and m_lRealHandle for the task-pane PTZ buttons, and
                        // the next run closes that session at its first camera change.
                        CamMove(lUserID, Init_wz, false);
                        m_lUserID = lUserID;
                        m_lRealHandle = lRealHandle;
                        WPanPos_str = Init_wz;
                    }
                }
            }
            catch
            {
            }
            // These steps sit outside the try, so the flag is cleared and the button text, log
            // entry and task list are restored even after a failed run.
            zxrwf = false;
            Monitor.MonitorCenter("任务执行完毕！");
            comm.saveLog(1, "执行任务", "jkLog", "执行任务" + e.Argument.ToString().Trim(),0);
            Dispatch.SetBarButtonName(this, b_zxrw, "执行任务");
            Dispatch.SetListEnable(this, l_rwlb, true);
        }

        /// <summary>
        /// Single recording: builds ffmpeg-style arguments that read l_str[0], re-encode the video
        /// as h264 into outFile and overwrite any existing file (-y).
        /// </summary>
        private void zhMp4(List<string> l_str, string outFile)
        {
            try
            {
                string mStr = " -y -i " + l_str[0] + " -vcodec h264 " + outFile;
                comm.CombineMp4WithoutTxt(mStr);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Merges recordings by the MPEG-TS concat method. Each .mp4 is first remuxed without
        /// re-encoding to a .ts beside it, with h264_mp4toannexb converting the stream to the form
        /// MPEG-TS carries. The .ts names are then joined with '|' for the concat: protocol,
        /// remuxed into outFile with aac_adtstoasc, and the .ts files are deleted. Example: [1.mp4,
        /// 2.mp4] gives concat:1.ts|2.ts.
        /// </summary>
        private void CombineMp4(List<string> l_str, string outFile)
        {
            try
            {
                string mStr = "";
                for (int i = 0; i < l_str.Count; i++)
                {
                    if (mStr == "")
                    {
                        mStr = l_str[i].Replace(".mp4", ".ts");
                    }
                    else
                        mStr = mStr + "|" + l_str[i].Replace(".mp4", ".ts");
                    string mStr1 = " -y -i " + l_str[i] + " -vcodec copy -acodec copy -vbsf h264_mp4toannexb -f mpegts " + l_str[i].Replace(".mp4","")+".ts";
                    comm.CombineMp4WithoutTxt(mStr1);
                }
                // Quoting keeps the joined list as one input argument. Streams are copied, not
                // re-encoded, into the MP4 output.
                string mStr2 = " -y -i \"concat:" + mStr + "\" -acodec copy -vcodec copy -absf aac_adtstoasc " + outFile;
                comm.CombineMp4WithoutTxt(mStr2);
                // Temporary .ts files are removed only after the final concat call returns; a file
                // that is not there is skipped.
                for (int i = 0; i < l_str.Count; i++)
                {
                    if(File.Exists(l_str[i].Replace(".mp4", ".ts")))
                    {
                        File.Delete(l_str[i].Replace(".mp4", ".ts"));
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sends the camera behind m_userId to wz, a pan|tilt|zoom string split on '|'. With wait
        /// it polls comm.PtzGet once a second until the reading equals the target or two
        /// consecutive readings are identical, meaning the camera has stopped short. A wz with
        /// fewer than three parts throws and is caught, so nothing moves.
        /// </summary>
        private void CamMove(int m_userId, string wz, bool wait)
        {
            try
            {
                // wz comes from wzxx_h or Init_wz values, both in pan|tilt|zoom form; only the
                // first three parts are used.
                string[] w = wz.Split('|');
                comm.PtzSet(m_userId, w[0], w[1], w[2]);

                // Without wait the method returns right after the command; callers use that to
                // send a camera home and for manual moves.
                if (wait)
                {
                    string WPanPos = "";
                    string WTiltPos = "";
                    string WZoomPos = "";
                    string WPanPos1 = "";
                    string WTiltPos1 = "";
                    string WZoomPos1 = "";
                    // Trace with target 10|20|1: readings 5,20,1 then 8,20,1 keep the loop going,
                    // and 10,20,1 ends it. Readings of 9,20,1 twice end it at 9. If PtzGet leaves
                    // the strings empty, the first reading equals the empty previous values and
                    // the loop ends at once.
                    while (!(WPanPos == w[0] && WTiltPos == w[1] && WZoomPos == w[2]))
                    {
                        WPanPos1 = WPanPos;
                        WTiltPos1 = WTiltPos;
                        WZoomPos1 = WZoomPos;
                        comm.PtzGet(m_userId, ref WPanPos, ref WTiltPos, ref WZoomPos);
                        if (WPanPos == w[0] && WTiltPos == w[1] && WZoomPos == w[2])
                        {
                            break;
                        }
                        else
                        {
                            if(WPanPos == WPanPos1 && WTiltPos == WTiltPos1 && WZoomPos == WZoomPos1)
                            {
                                break;
                            }
                        }
                        // One-second poll interval, so the stall check ends the wait about a
                        // second after the camera stops changing.
                        Thread.Sleep(1000);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Background loader for the task list. It rebuilds l_rwlb with rwmc as text and ID as
        /// Value and remembers the index whose ID equals rwId. If one matches, it selects it and
        /// starts the task the way the run button does.
        /// </summary>
        private void LoadData()
        {
            try
            {
                using (MySqlConnection DBCon = new MySqlConnection(DB_Con.DBConfig.ConString))
                {
                    // The list is cleared through the dispatcher before any row is read.
                    this.Dispatcher.Invoke(() => l_rwlb.Items.Clear());
                    MySqlDataReader sr = DB_Con.DBAPI.GetDataReader(DBCon, "select ID,rwmc from rwb where czId = " + pub.u_cz + "");
                    if (sr.HasRows)
                    {
                        int i = 0;
                        int sel_index = -1;
                        while (sr.Read())
                        {
                            ListboxItem lb = new ListboxItem(sr["rwmc"].ToString().Trim(), sr["ID"].ToString().Trim());
                            // Dispatcher.Invoke is synchronous, so the reader is still on the
                            // current row when the lambda reads sr["ID"]. i therefore advances
                            // once per row in the same order as the adds.
                            this.Dispatcher.Invoke(() =>
                            {
                                l_rwlb.Items.Add(lb);
                                if (rwId != "")
                                {
                                    if (rwId == sr["ID"].ToString().Trim()) sel_index = i;
                                }
                                i++;
                            });
                        }
                        // This auto-run path does not repeat the run button's checks on zxrwf and
                        // on the position list.
                        if (sel_index > -1)
                        {
                            this.Dispatcher.Invoke(() =>//切换岗位列表
                            {
                                l_rwlb.SelectedIndex = sel_index;
                            });
                            #region 执行任务
                            zxrwf = true;
                            Dispatch.SetListEnable(this, l_rwlb, false);
                            // Same folder scheme as the run button, based on the constructor's
                            // rwId.
                            dirName = rwId + "-" + DateTime.Now.ToString("yyyyMMddHHmm");
                            //创建文件夹
                            comm.CreateDirectory(pub.FilePath + "\\rwjl\\" + dirName + "\\");
                            //执行任务
                            bw.RunWorkerAsync(rwId);
                            #endregion
                        }
                    }
                    sr.Close();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// When tab 3 is shown, loads the history for the date in sel_data. This call runs on the
        /// UI thread, unlike the date-change path, which uses a thread.
        /// </summary>
        private void DXTabControl_SelectionChanged(object sender, DevExpress.Xpf.Core.TabControlSelectionChangedEventArgs e)
        {
            try
            {
                int selIndex = this.tab.SelectedIndex;
                switch (selIndex)
                {
                    case 3:
                        LoadData_rwLog(this.sel_data.EditValue.ToString().Trim());
                        break;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Background loader for cameras. It puts an entry with Value "0" first in c_sxtlb, which
        /// LoadData_WZ_sd reads as no camera filter. It then adds each jksbb camera of pub.u_cz to
        /// c_sxtlb and to the four slot lists, and keeps its connection data in l_sxtxx.
        /// </summary>
        private void LoadData_sd()
        {
            try
            {
                if (c_sxtlb.Items.Count > 0)
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        c_sxtlb.Items.Clear();
                    });
                }
                this.Dispatcher.Invoke(() =>
                {
                    c_sxtlb.Items.Add(new ComboxItem("全部", "0"));
                });
                string sql = "";
                // Cameras are ordered by id. l_sxtxx and the slot lists therefore follow the same
                // order, and c_sxtlb has the extra first entry.
                sql = "select ipdz,zh,mm,dkh,ObjectId,id,sbmc,wzxx_h,kjgIP,wzxx_v from jksbb where czId = " + pub.u_cz + " Order BY id";
                using (MySqlConnection DBCon = new MySqlConnection(DB_Con.DBConfig.ConString))
                {
                    MySqlDataReader sr = DB_Con.DBAPI.GetDataReader(DBCon, sql);
                    if (sr.HasRows)
                    {
                        // l_sxtxx is cleared only when the query returns rows.
                        if (l_sxtxx.Count > 0) l_sxtxx.Clear();
                        while (sr.Read())
                        {
                            sxtxx sx = new sxtxx();
                            sx.Ipdz = sr["ipdz"].ToString().Trim();
                            sx.sxtId = sr["id"].ToString().Trim();
                            sx.ObjectId = sr["ObjectId"].ToString().Trim();
                            sx.zh = sr["zh"].ToString().Trim();
                            sx.mm = sr["mm"].ToString().Trim();
                            sx.dkh = sr["dkh"].ToString().Trim();
                            // Init_wz comes from wzxx_h and is the pan|tilt|zoom home that CamMove
                            // uses; wzxx_v is kept as Init_cz_wz.
                            sx.Init_wz = sr["wzxx_h"].ToString().Trim();
                            sx.Init_cz_wz = sr["wzxx_v"].ToString().Trim();
                            sx.kjg_ipdz = sr["kjgIP"].ToString().Trim();
                            // All five combo lists get the jksbb id as Value, so each selection
                            // handler can find the camera in l_sxtxx by sxtId.
                            this.Dispatcher.Invoke(() =>
                            {
                                c_sxtlb.Items.Add(new ComboxItem(sr["sbmc"].ToString().Trim(), sr["id"].ToString().Trim()));
                                c_sxtlb_1.Items.Add(new ComboxItem(sr["sbmc"].ToString().Trim(), sr["id"].ToString().Trim()));
                                c_sxtlb_2.Items.Add(new ComboxItem(sr["sbmc"].ToString().Trim(), sr["id"].ToString().Trim()));
                                c_sxtlb_3.Items.Add(new ComboxItem(sr["sbmc"].ToString().Trim(), sr["id"].ToString().Trim()));
                                c_sxtlb_4.Items.Add(new ComboxItem(sr["sbmc"].ToString().Trim(), sr["id"].ToString().Trim()));
                            });
                            l_sxtxx.Add(sx);
                        }
                    }
                    sr.Close();
                    sr.Dispose();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Background loader for manual positions. sxtId "0" lists positions of every camera, and
        /// any other value adds a filter on that camera id. Each item's Value is "cameraId,wzxx_h";
        /// for example camera 4 with preset 10|20|1 gives 4,10|20|1, which
        /// l_wzlb_sd_MouseDoubleClick splits on ','.
        /// </summary>
        private void LoadData_WZ_sd(object sxtId)
        {
            try
            {
                string str = "";
                if (sxtId.ToString().Trim() == "0")
                    str = "";
                else
                    str = " and b.id = @sxtId";
                using (MySqlConnection DBCon = new MySqlConnection(DB_Con.DBConfig.ConString))
                {
                    MySqlCommand cmd = new MySqlCommand("select CONCAT_WS('-',a.wzms,a.sbmc) as ms,CONCAT_WS(',',b.Id,a.wzxx_h) as Id from wzb a INNER JOIN jksbb b ON a.sxtId = b.ID  where a.czId = " + pub.u_cz + " " + str + " order by a.Id", DBCon);
                    // The parameter is added in both cases; the query only references it when the
                    // filter text was appended.
                    cmd.Parameters.AddWithValue("@sxtId", sxtId.ToString().Trim());
                    DBCon.Open();
                    MySqlDataReader dr = cmd.ExecuteReader();
                    if (dr.HasRows)
                    {
                        while (dr.Read())
                        {
                            ListboxItem lb = new ListboxItem(dr["ms"].ToString().Trim(), dr["Id"].ToString().Trim());
                            this.Dispatcher.Invoke(() =>
                            {
                                l_wzlb_sd.Items.Add(lb);
                            });
                        }
                    }
                    dr.Close();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Opens the picture of the selected detail row. The first selected detail row supplies
        /// FileName and the first selected header row supplies Dir, giving
        /// pub.FilePath\rwjl\Dir\FileName. Nothing happens when that file does not exist.
        /// </summary>
        private void grid_xb_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                int xh = 0;
                string dir = "";
                string filename = "";
                // Only the first selected handle is read; the loop breaks after it.
                int[] rows = this.grid_xb.GetSelectedRowHandles();
                for (int i = 0; i < rows.Length; i++)
                {
                    int row = rows[i];
                    xh = Convert.ToInt16(this.grid_xb.GetCellValue(row, "xh").ToString().Trim());
                    filename = this.grid_xb.GetCellValue(row, "FileName").ToString().Trim();
                    break;
                }
                int[] rows1 = this.grid_Log.GetSelectedRowHandles();
                for (int i = 0; i < rows1.Length; i++)
                {
                    int row = rows1[i];
                    dir = this.grid_Log.GetCellValue(row, "Dir").ToString().Trim();
                    break;
                }
                // With no header row selected dir stays empty, and the path points directly under
                // rwjl.
                string picPath = pub.FilePath + "\\rwjl\\" + dir + "\\" + filename;
                if (File.Exists(picPath))
                {
                    // Close releases the Process object only; the program that opened the picture
                    // keeps running.
                    Process temp = new Process();
                    temp.StartInfo.FileName = picPath;
                    temp.Start();
                    temp.Close();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Selecting a header row loads its details on a background thread.
        /// </summary>
        private void grid_Log_SelectionChanged(object sender, DevExpress.Xpf.Grid.GridSelectionChangedEventArgs e)
        {
            try
            {
                string jkId = "";
                int[] rows = this.grid_Log.GetSelectedRowHandles();
                for (int i = 0; i < rows.Length; i++)
                {
                    //行的锁引
                    int row = rows[i];
                    jkId = this.grid_Log.GetCellValue(row, "jkId").ToString().Trim();
                    break;
                }
                // Only the first selected row is used; an empty jkId starts no load.
                if (jkId != "")
                {
                    Thread t = new Thread(LoadData_LogDetail);
                    t.IsBackground = true;
                    t.Start(jkId);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the detail rows of one run, with the camera name built as wzmc-sbmc and ordered by
        /// xh, and binds them to grid_xb. The adapter opens and closes its own connection during
        /// Fill.
        /// </summary>
        private void LoadData_LogDetail(object jkId)
        {
            try
            {
                string strcom = "select a.FileName,a.rw_qd_Time,a.ID,xh,c.sbmc,c.wzms,CONCAT_WS('-',b.wzmc,b.sbmc) as sxtmc from jkLog_Detail a INNER JOIN wzb c ON a.wzId = c.ID INNER JOIN jksbb b ON c.sxtId = b.ID where a.czId = " + pub.u_cz + " and a.jklogID = @jkId order by xh";
                MySqlDataAdapter mDa = new MySqlDataAdapter(strcom, DB_Con.DBConfig.ConString);
                mDa.SelectCommand.Parameters.AddWithValue("@jkId", jkId.ToString().Trim());
                DataTable sqdt = new DataTable();
                mDa.Fill(sqdt);
                // grid_xb is a UI control, so the table is assigned through the dispatcher from
                // this loader thread.
                this.Dispatcher.Invoke(() =>
                {
                    this.grid_xb.ItemsSource = sqdt;
                });
                sqdt.Dispose();
                mDa.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// WinForms double-click on one of the four slot PictureBoxes. The control's Name picks the
        /// slot's ids, its mode and the camera id selected in that slot's list, and Preview then
        /// opens a larger window for it. Nothing opens while the slot's user id is -1.
        /// </summary>
        private void pic1_MouseDoubleClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            try
            {
                int lUserId = -1;
                int lRealHandle = -1;
                int last = -1;
                string sxtId = "";
                System.Windows.Forms.PictureBox p = sender as System.Windows.Forms.PictureBox;
                switch (p.Name)
                {
                    case "pic1":
                        lUserId = m_luserID_1;
                        lRealHandle = m_lrealHandle_1;
                        last = last_1;
                        // Items[SelectedIndex] with no selection (-1) throws and is caught, so an
                        // unselected slot opens nothing.
                        sxtId = ((ComboxItem)c_sxtlb_1.Items[c_sxtlb_1.SelectedIndex]).Value.ToString().Trim();
                        break;
                    case "pic2":
                        lUserId = m_luserID_2;
                        lRealHandle = m_lrealHandle_2;
                        last = last_2;
                        sxtId = ((ComboxItem)c_sxtlb_2.Items[c_sxtlb_2.SelectedIndex]).Value.ToString().Trim();
                        break;
                    case "pic3":
                        lUserId = m_luserID_3;
                        lRealHandle = m_lrealHandle_3;
                        last = last_3;
                        sxtId = ((ComboxItem)c_sxtlb_3.Items[c_sxtlb_3.SelectedIndex]).Value.ToString().Trim();
                        break;
                    case "pic4":
                        lUserId = m_luserID_4;
                        lRealHandle = m_lrealHandle_4;
                        last = last_4;
                        sxtId = ((ComboxItem)c_sxtlb_4.Items[c_sxtlb_4.SelectedIndex]).Value.ToString().Trim();
                        break;
                }
                if (lUserId > -1)
                {
                    // The loop has no break, so each matching entry opens its own modal window in
                    // turn.
                    for (int i = 0; i < l_sxtxx.Count; i++)
                    {
                        if (l_sxtxx[i].sxtId == sxtId)
                        {
                            Preview(l_sxtxx[i], lUserId, lRealHandle, last);
                        }
                    }
                }

            }
            catch
            {
            }
        }

        /// <summary>
        /// Opens a modal window: Frm_Video for mode 1 (comm.iR_Login slots) and Frm_Video1
        /// otherwise. The slot's existing ids are passed in, and this method does not log in.
        /// </summary>
        private void Preview(sxtxx sxt, int m_luserId, int m_lrealHandle, int last)
        {
            try
            {
                if (last == 1)
                {
                    Frm_Video fv = new Frm_Video();
                    fv.sxtxx = sxt;
                    fv.m_lUserID = m_luserId;
                    fv.m_lRealHandle = m_lrealHandle;
                    fv.last = last;
                    fv.ShowDialog();
                }
                else
                {
                    Frm_Video1 fv = new Frm_Video1();
                    fv.sxtxx = sxt;
                    fv.m_lUserID = m_luserId;
                    fv.m_lRealHandle = m_lrealHandle;
                    fv.last = last;
                    fv.ShowDialog();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Slot 1 camera change. It first closes the previous session by its mode. A camera whose
        /// name contains 红外 is opened with comm.iR_Login on port 3000, using credentials from the
        /// IR_USER and IR_PWD app settings, and draws into Pic_1. Any other camera uses comm.Login
        /// and comm.Preview. last_1 records which path was taken so teardown matches it.
        /// </summary>
        private void c_sxtlb_1_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            try
            {
                if (c_sxtlb_1.SelectedIndex > -1)
                {
                    // Teardown follows the previous mode in last_1; a mode 1 session is only
                    // stopped here, not logged out.
                    if (m_luserID_1 > -1)
                    {
                        if (m_lrealHandle_1 > -1)
                        {
                            if (last_1 == 2) comm.StopPreview(m_lrealHandle_1);
                            if (last_1 == 1) comm.ClientStop((IntPtr)m_lrealHandle_1);
                        }
                        if (last_1 == 2) comm.Logout(m_luserID_1);
                    }
                    // The slot's combo Value is the jksbb id added by LoadData_sd.
                    string sxtId = ((ComboxItem)c_sxtlb_1.Items[c_sxtlb_1.SelectedIndex]).Value.ToString().Trim();
                    for (int i = 0; i < l_sxtxx.Count; i++)
                    {
                        if (l_sxtxx[i].sxtId == sxtId)
                        {
                            bool isOk = false;
                            if (((ComboxItem)c_sxtlb_1.Items[c_sxtlb_1.SelectedIndex]).Text.ToString().Trim().IndexOf("红外") >= 0)
                            {
                                System.Windows.Forms.PictureBox b = Pic_1.Child as System.Windows.Forms.PictureBox;
                                DeviceCfg dev = new DeviceCfg();
                                dev.devip = l_sxtxx[i].Ipdz;
                                dev.devname = ((ComboxItem)c_sxtlb_1.Items[c_sxtlb_1.SelectedIndex]).Text.ToString().Trim();
                                dev.pwd = System.Configuration.ConfigurationManager.AppSettings["IR_PWD"];
                                dev.usr = System.Configuration.ConfigurationManager.AppSettings["IR_USER"];
                                // Port 3000 is fixed on this path; the camera's dkh is not used.
                                dev.port = 3000;
                                IntPtr pUser = new IntPtr();
                                isOk = comm.iR_Login(dev, b.Handle, ref pUser);
                                // The pointer returned in pUser serves as both the slot's user id
                                // and its handle, and teardown later passes it to comm.ClientStop.
                                this.m_luserID_1 = (int)pUser;
                                this.m_lrealHandle_1 = (int)pUser;
                                this.last_1 = 1;
                            }
                            else
                            {
                                int m_userId = -1;
                                int m_realHandle = -1;
                                CHCNetSDK.NET_DVR_USER_LOGIN_INFO struLoginInfo = new CHCNetSDK.NET_DVR_USER_LOGIN_INFO();
                                CHCNetSDK.NET_DVR_DEVICEINFO_V40 DeviceInfoTmp = new CHCNetSDK.NET_DVR_DEVICEINFO_V40();
                                isOk = comm.Login(ref m_userId, l_sxtxx[i].Ipdz, l_sxtxx[i].zh, l_sxtxx[i].mm, l_sxtxx[i].dkh, ref struLoginInfo, ref DeviceInfoTmp);
                                if (isOk)
                                {
                                    m_luserID_1 = m_userId;
                                    IntPtr pUser = new IntPtr();
                                    // comm.Preview draws into Pic_1's hosted PictureBox and
                                    // returns the handle in m_realHandle.
                                    comm.Preview(this, (Pic_1.Child as System.Windows.Forms.PictureBox),
                                        m_userId, ref pUser, ref m_realHandle, 1);
                                    m_lrealHandle_1 = m_realHandle;
                                }
                                this.last_1 = 2;
                            }
                            // Stops at the first camera with this id.
                            break;
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Slot 2 version of c_sxtlb_1_SelectionChanged, with Pic_2 and the _2 fields. Here the
        /// device name comes from the combo's Text.
        /// </summary>
        private void c_sxtlb_2_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            try
            {
                if (c_sxtlb_2.SelectedIndex > -1)
                {
                    if (m_luserID_2 > -1)
                    {
                        if (m_lrealHandle_2 > -1)
                        {
                            if (last_2 == 2) comm.StopPreview(m_lrealHandle_2);
                            if (last_2 == 1) comm.ClientStop((IntPtr)m_lrealHandle_2);
                        }
                        if (last_2 == 2) comm.Logout(m_luserID_2);
                    }
                    string sxtId = ((ComboxItem)c_sxtlb_2.Items[c_sxtlb_2.SelectedIndex]).Value.ToString().Trim();
                    for (int i = 0; i < l_sxtxx.Count; i++)
                    {
                        if (l_sxtxx[i].sxtId == sxtId)
                        {
                            bool isOk = false;
                            if (((ComboxItem)c_sxtlb_2.Items[c_sxtlb_2.SelectedIndex]).Text.ToString().Trim().IndexOf("红外") >= 0)
                            {
                                System.Windows.Forms.PictureBox b = Pic_2.Child as System.Windows.Forms.PictureBox;
                                DeviceCfg dev = new DeviceCfg();
                                dev.devip = l_sxtxx[i].Ipdz;
                                dev.devname = c_sxtlb_2.Text.Trim();
                                dev.pwd = System.Configuration.ConfigurationManager.AppSettings["IR_PWD"];
                                dev.usr = System.Configuration.ConfigurationManager.AppSettings["IR_USER"];
                                dev.port = 3000;
                                IntPtr pUser = new IntPtr();
                                isOk = comm.iR_Login(dev, b.Handle, ref pUser);
                                this.m_luserID_2 = (int)pUser;
                                this.m_lrealHandle_2 = (int)pUser;
                                this.last_2 = 1;
                            }
                            else
                            {
                                int m_userId = -1;
                                int m_realHandle = -1;
                                CHCNetSDK.NET_DVR_USER_LOGIN_INFO struLoginInfo = new CHCNetSDK.NET_DVR_USER_LOGIN_INFO();
                                CHCNetSDK.NET_DVR_DEVICEINFO_V40 DeviceInfoTmp = new CHCNetSDK.NET_DVR_DEVICEINFO_V40();
                                isOk = comm.Login(ref m_userId, l_sxtxx[i].Ipdz, l_sxtxx[i].zh, l_sxtxx[i].mm, l_sxtxx[i].dkh, ref struLoginInfo, ref DeviceInfoTmp);
                                if (isOk)
                                {
                                    m_luserID_2 = m_userId;
                                    IntPtr pUser = new IntPtr();
                                    comm.Preview(this, (Pic_2.Child as System.Windows.Forms.PictureBox),
                                        m_userId, ref pUser, ref m_realHandle, 1);
                                    m_lrealHandle_2 = m_realHandle;
                                }
                                this.last_2 = 2;
                            }
                            break;
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Slot 3 version of c_sxtlb_1_SelectionChanged, with Pic_3 and the _3 fields; the device
        /// name comes from the combo's Text.
        /// </summary>
        private void c_sxtlb_3_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            try
            {
                if (c_sxtlb_3.SelectedIndex > -1)
                {
                    if (m_luserID_3 > -1)
                    {
                        if (m_lrealHandle_3 > -1)
                        {
                            if (last_3 == 2) comm.StopPreview(m_lrealHandle_3);
                            if (last_3 == 1) comm.ClientStop((IntPtr)m_lrealHandle_3);
                        }
                        if (last_3 == 2) comm.Logout(m_luserID_3);
                    }
                    string sxtId = ((ComboxItem)c_sxtlb_3.Items[c_sxtlb_3.SelectedIndex]).Value.ToString().Trim();
                    for (int i = 0; i < l_sxtxx.Count; i++)
                    {
                        if (l_sxtxx[i].sxtId == sxtId)
                        {
                            bool isOk = false;
                            if (((ComboxItem)c_sxtlb_3.Items[c_sxtlb_3.SelectedIndex]).Text.ToString().Trim().IndexOf("红外") >= 0)
                            {
                                System.Windows.Forms.PictureBox b = Pic_3.Child as System.Windows.Forms.PictureBox;
                                DeviceCfg dev = new DeviceCfg();
                                dev.devip = l_sxtxx[i].Ipdz;
                                dev.devname = c_sxtlb_3.Text.Trim();
                                dev.pwd = System.Configuration.ConfigurationManager.AppSettings["IR_PWD"];
                                dev.usr = System.Configuration.ConfigurationManager.AppSettings["IR_USER"];
                                dev.port = 3000;
                                IntPtr pUser = new IntPtr();
                                isOk = comm.iR_Login(dev, b.Handle, ref pUser);
                                this.m_luserID_3 = (int)pUser;
                                this.m_lrealHandle_3 = (int)pUser;
                                this.last_3 = 1;
                            }
                            else
                            {
                                int m_userId = -1;
                                int m_realHandle = -1;
                                CHCNetSDK.NET_DVR_USER_LOGIN_INFO struLoginInfo = new CHCNetSDK.NET_DVR_USER_LOGIN_INFO();
                                CHCNetSDK.NET_DVR_DEVICEINFO_V40 DeviceInfoTmp = new CHCNetSDK.NET_DVR_DEVICEINFO_V40();
                                isOk = comm.Login(ref m_userId, l_sxtxx[i].Ipdz, l_sxtxx[i].zh, l_sxtxx[i].mm, l_sxtxx[i].dkh, ref struLoginInfo, ref DeviceInfoTmp);
                                if (isOk)
                                {
                                    m_luserID_3 = m_userId;
                                    IntPtr pUser = new IntPtr();
                                    comm.Preview(this, (Pic_3.Child as System.Windows.Forms.PictureBox),
                                        m_userId, ref pUser, ref m_realHandle, 1);
                                    m_lrealHandle_3 = m_realHandle;
                                }
                                this.last_3 = 2;
                            }
                            break;
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Slot 4 version of c_sxtlb_1_SelectionChanged, with Pic_4 and the _4 fields; the device
        /// name comes from the combo's Text.
        /// </summary>
        private void c_sxtlb_4_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            try
            {
                if (c_sxtlb_4.SelectedIndex > -1)
                {
                    if (m_luserID_4 > -1)
                    {
                        if (m_lrealHandle_4 > -1)
                        {
                            if (last_4 == 2) comm.StopPreview(m_lrealHandle_4);
                            if (last_4 == 1) comm.ClientStop((IntPtr)m_lrealHandle_4);
                        }
                        if (last_4 == 2) comm.Logout(m_luserID_4);
                    }
                    string sxtId = ((ComboxItem)c_sxtlb_4.Items[c_sxtlb_4.SelectedIndex]).Value.ToString().Trim();
                    for (int i = 0; i < l_sxtxx.Count; i++)
                    {
                        if (l_sxtxx[i].sxtId == sxtId)
                        {
                            bool isOk = false;
                            if (((ComboxItem)c_sxtlb_4.Items[c_sxtlb_4.SelectedIndex]).Text.ToString().Trim().IndexOf("红外") >= 0)
                            {
                                System.Windows.Forms.PictureBox b = Pic_4.Child as System.Windows.Forms.PictureBox;
                                DeviceCfg dev = new DeviceCfg();
                                dev.devip = l_sxtxx[i].Ipdz;
                                dev.devname = c_sxtlb_4.Text.Trim();
                                dev.pwd = System.Configuration.ConfigurationManager.AppSettings["IR_PWD"];
                                dev.usr = System.Configuration.ConfigurationManager.AppSettings["IR_USER"];
                                dev.port = 3000;
                                IntPtr pUser = new IntPtr();
                                isOk = comm.iR_Login(dev, b.Handle, ref pUser);
                                this.m_luserID_4 = (int)pUser;
                                this.m_lrealHandle_4 = (int)pUser;
                                this.last_4 = 1;
                            }
                            else
                            {
                                int m_userId = -1;
                                int m_realHandle = -1;
                                CHCNetSDK.NET_DVR_USER_LOGIN_INFO struLoginInfo = new CHCNetSDK.NET_DVR_USER_LOGIN_INFO();
                                CHCNetSDK.NET_DVR_DEVICEINFO_V40 DeviceInfoTmp = new CHCNetSDK.NET_DVR_DEVICEINFO_V40();
                                isOk = comm.Login(ref m_userId, l_sxtxx[i].Ipdz, l_sxtxx[i].zh, l_sxtxx[i].mm, l_sxtxx[i].dkh, ref struLoginInfo, ref DeviceInfoTmp);
                                if (isOk)
                                {
                                    m_luserID_4 = m_userId;
                                    IntPtr pUser = new IntPtr();
                                    comm.Preview(this, (Pic_4.Child as System.Windows.Forms.PictureBox),
                                        m_userId, ref pUser, ref m_realHandle, 1);
                                    m_lrealHandle_4 = m_realHandle;
                                }
                                this.last_4 = 2;
                            }
                            break;
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Loads the manual position list for the selected camera id, or for every camera when the
        /// id is "0", on a background thread.
        /// </summary>
        private void c_sxtlb_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            try
            {
                if (c_sxtlb.SelectedIndex > -1)
                {
                    // Cleared on the UI thread first, so LoadData_WZ_sd only appends.
                    if (l_wzlb_sd.Items.Count > 0) l_wzlb_sd.Items.Clear();
                    Thread t = new Thread(LoadData_WZ_sd);
                    t.IsBackground = true;
                    t.Start(((ComboxItem)c_sxtlb.Items[c_sxtlb.SelectedIndex]).Value.ToString().Trim());
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Manual move, refused while a task runs. The item's Value splits into camera id and
        /// preset. If that camera is not the one open in the manual pane, the old camera is sent
        /// home, its preview stopped and its session closed, and the new one is logged in and
        /// previewed in Pic_sd. The preset is then applied without waiting. With nothing selected
        /// Items[-1] throws and is caught.
        /// </summary>
        private void l_wzlb_sd_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (zxrwf)
                {
                    comm.ShowError("正在执行任务，请稍候再试");
                }
                else
                {
                    // Value "cameraId,preset" comes from LoadData_WZ_sd. Part 0 is the camera id
                    // and part 1 is the pan|tilt|zoom string passed to CamMove.
                    string sxtId = ((ListboxItem)l_wzlb_sd.Items[l_wzlb_sd.SelectedIndex]).Value.ToString().Trim().Split(',')[0];
                    string Wzz = ((ListboxItem)l_wzlb_sd.Items[l_wzlb_sd.SelectedIndex]).Value.ToString().Trim().Split(',')[1];
                    if (this.sxtId != sxtId)
                    {
                        if (m_lUserID_sd > -1)
                        {
                            // Uses the home preset stored when this camera was opened, without
                            // waiting for the move.
                            CamMove(m_lUserID_sd, Init_wz_sd, false);
                            if (m_lRealHandle_sd > -1)
                            {
                                comm.StopPreview(m_lRealHandle_sd);
                                m_lRealHandle_sd = -1;
                            }
                            comm.Logout(m_lUserID_sd);
                            m_lUserID_sd = -1;
                        }
                        for (int i = 0; i < l_sxtxx.Count; i++)
                        {
                            if (l_sxtxx[i].sxtId == sxtId)
                            {
                                bool isOk = false;
                                // Remembered before login so the camera can be sent home when the
                                // operator later switches away.
                                Init_wz_sd = l_sxtxx[i].Init_wz;
                                CHCNetSDK.NET_DVR_USER_LOGIN_INFO struLoginInfo = new CHCNetSDK.NET_DVR_USER_LOGIN_INFO();
                                CHCNetSDK.NET_DVR_DEVICEINFO_V40 DeviceInfoTmp = new CHCNetSDK.NET_DVR_DEVICEINFO_V40();
                                // On success comm.Login fills m_lUserID_sd through ref.
                                isOk = comm.Login(ref m_lUserID_sd, l_sxtxx[i].Ipdz, l_sxtxx[i].zh, l_sxtxx[i].mm, l_sxtxx[i].dkh, ref struLoginInfo, ref DeviceInfoTmp);
                                if (isOk)
                                {
                                    IntPtr pUser = new IntPtr();
                                    comm.Preview(this, (Pic_sd.Child as System.Windows.Forms.PictureBox),
                                        m_lUserID_sd, ref pUser, ref m_lRealHandle_sd, 1);
                                    // Pauses 1.5 s after starting the preview before the first
                                    // move is sent.
                                    Thread.Sleep(1500);
                                }
                                break;
                            }
                        }
                    }
                    // The preset is sent only while a manual session is open.
                    if (m_lUserID_sd > -1) CamMove(m_lUserID_sd, Wzz, false);
                    // Recorded so a later double-click on the same camera only sends a new preset.
                    this.sxtId = sxtId;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Moves the history date back one day, written as yyyy-MM-dd like the initial value. An
        /// unparsable EditValue throws and is caught.
        /// </summary>
        private void Pre_date_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {
                DateTime dt= Convert.ToDateTime(this.sel_data.EditValue);
                this.sel_data.EditValue = dt.AddDays(-1).ToString("yyyy-MM-dd");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Moves the history date forward one day in the same yyyy-MM-dd format.
        /// </summary>
        private void Next_date_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {
                DateTime dt = Convert.ToDateTime(this.sel_data.EditValue);
                this.sel_data.EditValue = dt.AddDays(1).ToString("yyyy-MM-dd");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Lists the task runs whose rw_qd_Time starts with dt. The parameter is dt plus "%" for
        /// LIKE, and Bw_DoWork writes rw_qd_Time as yyyy-MM-dd HH:mm:ss, so a yyyy-MM-dd value
        /// matches every run started on that day. The table is bound to grid_Log on the UI thread.
        /// </summary>
        private void LoadData_rwLog(object dt)
        {
            try
            {
                string strcom = "select a.ID,a.rwmc,b.Dir,b.rw_qd_Time,b.rw_zz_Time,b.jkId from rwb a INNER JOIN jkLog b ON a.id = b.rwid where rw_qd_Time like @dt and a.czId = " + pub.u_cz + "";
                MySqlDataAdapter mDa = new MySqlDataAdapter(strcom, DB_Con.DBConfig.ConString);
                mDa.SelectCommand.Parameters.AddWithValue("@dt", dt.ToString().Trim() + "%");
                DataTable sqdt = new DataTable();
                mDa.Fill(sqdt);
                this.Dispatcher.Invoke(() =>
                {
                    this.grid_Log.ItemsSource = sqdt;
                });
                sqdt.Dispose();
                mDa.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reloads the headers for the new date and clears the details so they do not show a
        /// previous day's rows. A null EditValue throws inside the try and is caught.
        /// </summary>
        private void sel_data_EditValueChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                // The query runs on a background thread with the current EditValue as its
                // argument.
                Thread t = new Thread(LoadData_rwLog);
                t.IsBackground = true;
                t.Start(this.sel_data.EditValue.ToString().Trim());
                if (this.grid_xb.ItemsSource != null) this.grid_xb.ItemsSource = null;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Plays the merged 0.mp4 of the first selected run through comm.RunExe with a fixed player
        /// path. The merge runs on a background thread after a task ends, so for a run that just
        /// finished the file may not exist yet.
        /// </summary>
        private void grid_Log_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                string dir = "", mp4File = "";
                int[] rows = this.grid_Log.GetSelectedRowHandles();
                for (int i = 0; i < rows.Length; i++)
                {
                    //行的锁引
                    int row = rows[i];
                    dir = this.grid_Log.GetCellValue(row, "Dir").ToString().Trim();
                    break;
                }
                // Same Dir column and rwjl layout that Bw_DoWork used when writing 0.mp4.
                mp4File = pub.FilePath + "\\rwjl\\" + dir + "\\0.mp4";
                comm.RunExe(@"C:\Program Files\KMPlayer\KMPlayer64.exe", mp4File);
            }
            catch
            {
            }
        }
        #endregion 自动巡检
    }
}
