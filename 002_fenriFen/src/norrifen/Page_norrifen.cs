/*
 * Runs and reviews a station's camera patrol tasks. The page lists the tasks in rwb and their
 * points, and Bw_DoWork steps through one task's points on a BackgroundWorker: it switches relay
 * channels per camera, records each camera's stretch to a numbered clip, moves to each preset and
 * saves a JPEG, then writes jkLog rows and merges the clips into 0.mp4. A manual tab logs in to
 * one camera and moves it to a double-clicked point, the log grids load jkLog rows by type and
 * date and open the stored files, and a DVR search lists and plays recordings. zxrwf together with
 * TaskRunner.IsRunning keeps a second run or a manual move from starting during a run, and the
 * handles held by ucCamCtlAuto and ucCamCtlManual stay open until they are replaced or released in
 * Page_Unloaded. Page_Loaded must run first, because it attaches the worker handler, logs in the
 * DVRs and starts the background loaders, one of which auto-starts the task passed to the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MySql.Data.MySqlClient;

namespace fenriFen.norrifen
{
    public partial class Page_norrifen : System.Windows.Controls.Page
    {
        /// <summary>
        /// Started in the constructor with a 2 s delay and an 800 ms period. Its callback runs on a
        /// thread-pool thread, so pageTimer_OnTime marshals to the UI thread before it touches any
        /// control.
        /// </summary>
        System.Threading.Timer pageTimer;

        /// <summary>
        /// Scans the application's open windows and returns the first MainWindow, or null if none
        /// is open. Bw_DoWork uses it to reset the relays through dk_Init_xt.
        /// </summary>
        private MainWindow mwnd
        {
            get
            {
                foreach (Window wnd in System.Windows.Application.Current.Windows)
                {
                    if (wnd is MainWindow) return wnd as MainWindow;
                }
                return null;
            }
        }

        /// <summary>
        /// Task ID from the constructor. When it is non-empty, Page_Loaded opens tab 1 and LoadData
        /// selects and starts that task at once. A run started by the button overwrites it with the
        /// selected task.
        /// </summary>
        private string rwId = "";
        /// <summary>
        /// Folder name of the current run: rwId plus a minute stamp. Clips, snapshots and the jkLog
        /// DIR column all use it, so it must be set before bw starts.
        /// </summary>
        private string dirName = "";
        /// <summary>
        /// Start time of the run in yyyy-MM-dd HH:mm:ss, written to the jkLog header row at the end
        /// of Bw_DoWork.
        /// </summary>
        private string dt_start = "";
        /// <summary>
        /// Page-level busy flag. It is set together with TaskRunner.IsRunning before the worker
        /// starts and cleared at the end of Bw_DoWork. The run button and manual moves refuse to
        /// act while either flag is true.
        /// </summary>
        public bool zxrwf = false;
        /// <summary>
        /// Runs Bw_DoWork off the UI thread. Its handler is attached in Page_Loaded, and
        /// RunWorkerAsync throws if it is called while the worker is still busy.
        /// </summary>
        System.ComponentModel.BackgroundWorker bw = new System.ComponentModel.BackgroundWorker();
        System.Windows.Input.RoutedCommand dateChanged = new System.Windows.Input.RoutedCommand("DateChanged", typeof(System.Windows.Controls.Page));

        /// <summary>
        /// DVRs read in Page_Loaded, each logged in there and logged out in Page_Unloaded. The DVR
        /// search and playback use their SdkUserId.
        /// </summary>
        DVRHelper dvrHelper = new DVRHelper();
        List<DVRHelper.DVR> lstDVR = new List<DVRHelper.DVR>();

        /// <summary>
        /// Camera list for the manual tab; LoadData_sd points it at AppState.CameraInfos itself.
        /// </summary>
        List<CameraInfo> l_sxtxx = new List<CameraInfo>();

        /// <summary>
        /// Only stores the task ID and starts the status timer; loading and the auto-run wait for
        /// Page_Loaded.
        /// </summary>
        public Page_norrifen(string rwId1)
        {
            this.InitializeComponent();
            rwId = rwId1;
            pageTimer = new System.Threading.Timer(pageTimer_OnTime, null, 2000, 800);
        }

        /// <summary>
        /// Reloads the point list for the newly selected task. Selecting a row from code in
        /// LoadData also lands here, which fills l_wzlb before the auto-run starts.
        /// </summary>
        private void l_rwlb_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (l_rwlb.SelectedIndex > -1)
                {
                    if (l_wzlb.Items.Count > 0) l_wzlb.Items.Clear();
                    // This local rwId shadows the field, so merely selecting a task leaves the
                    // field unchanged.
                    string rwId = ((ListboxItem)l_rwlb.Items[l_rwlb.SelectedIndex]).Value.ToString().Trim();
                    LoadData_WZ(rwId);
                }
            }
            catch (Exception err)
            {
                Log.WriteLogEntry("l_rwlb_SelectionChanged()", err.Message);
            }
        }

        /// <summary>
        /// Fills l_wzlb with one row per task point of this station, with the text 'xh
        /// dwmc(jcdxmc)' and the value wzId, in xh order. Clearing sits in its own try so that a
        /// failed clear does not stop the load. Query errors are only logged and leave the list
        /// empty.
        /// </summary>
        private void LoadData_WZ(object rwId)
        {
            try
            {
                l_wzlb.Items.Clear();
            }
            catch { }
            try
            {
                // The list value is rwb.Id, as loaded in LoadData. The join maps it through rwb to
                // the rwId key that rwxb uses. The ID is escaped before it is pasted into the SQL.
                string sql = "select a.ID, CONCAT(xh, ' ', b.dwmc, '(', b.jcdxmc, ')') as mc, a.wzId from rwb c INNER JOIN rwxb a ON c.rwId = a.rwId INNER JOIN jcdwb b ON a.wzId = b.id "
                    + " where c.Id = '" + MySqlHelper.EscapeString(Convert.ToString(rwId)) + "' and a.czId = " + AppState.StationId + " order by xh";
                DataTable dt = DatabaseHelper.DBAPI.Query(sql);
                CreateListItems(dt, l_wzlb.Items, "mc", "wzId");
            }
            catch (Exception err)
            {
                Log.WriteLogEntry("LoadData_WZ()", err.Message);
            }
        }

        /// <summary>
        /// Starts the selected task on the worker, after checking that no run is active and that
        /// the task has point rows.
        /// </summary>
        private void bbtnRunTask_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {
                // Either flag blocks a new run, including one already started by the auto-run
                // path.
                if (zxrwf || TaskRunner.IsRunning)
                {
                    CameraCommands.ShowError("正在执行任务中，请稍候！");
                    return;
                }

                if (l_rwlb.SelectedIndex > -1)
                {
                    // A task with no point rows is refused, since Bw_DoWork would have nothing to
                    // step through.
                    if (l_wzlb.Items.Count > 0)
                    {
                        rwId = ((ListboxItem)l_rwlb.Items[l_rwlb.SelectedIndex]).Value.ToString().Trim();
                        // Both flags go up here, before the worker starts, so a click arriving
                        // during the run is refused at the check above. Bw_DoWork clears them when
                        // it ends, even after an error.
                        zxrwf = TaskRunner.IsRunning = true;
                        l_rwlb.IsEnabled = false;
                        // For example, rwId 12 started at 09:05 gives '12-' followed by the date
                        // and 0905. Two runs of one task in the same minute therefore share a
                        // folder.
                        dirName = rwId + "-" + DateTime.Now.ToString("yyyyMMddHHmm");
                        CameraCommands.CreateDirectory(AppState.FilePath + @"\rwjl\" + dirName + @"\");
                        Monitor.MonitorCenter("开始执行任务：" + ((ListboxItem)l_rwlb.Items[l_rwlb.SelectedIndex]).Text.ToString().Trim());
                        // The task ID travels as the worker argument, and Bw_DoWork reads it back
                        // from e.Argument.
                        bw.RunWorkerAsync(rwId);
                    }
                    else
                    {
                        CameraCommands.ShowError("该任务无明细！");
                    }
                }
                else
                {
                    CameraCommands.ShowError("请选择要执行的任务！");
                }
            }
            catch { }
        }

        /// <summary>
        /// Sets up every tab once the page is shown: dates, pickers, DVR sessions, the worker
        /// handler, and the background loaders for tasks and cameras.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // All four date pickers start at today as yyyy-MM-dd, the form that LoadData_JKLog
                // matches as a prefix of stored times.
                edtTaskDate.EditValue = edtAlarmDate.EditValue = edtJobDate.EditValue = edtDailyDate.EditValue = DateTime.Now.ToString("yyyy-MM-dd");
                if (rwId != "") tab.SelectedIndex = 1;

                // The task list and the camera list load on background threads, and each control
                // change is marshalled through the Dispatcher, so the page shows before the
                // database answers.
                var thrdLoadData = new System.Threading.Thread(LoadData);
                thrdLoadData.IsBackground = true;
                thrdLoadData.Start();
                thrdLoadData = new System.Threading.Thread(LoadData_sd);
                thrdLoadData.IsBackground = true;
                thrdLoadData.Start();
                // Removing the handler before adding it keeps exactly one subscription when Loaded
                // fires again, so a run never executes Bw_DoWork twice.
                bw.DoWork -= new System.ComponentModel.DoWorkEventHandler(Bw_DoWork);
                bw.DoWork += new System.ComponentModel.DoWorkEventHandler(Bw_DoWork);
                cmbBeginHour.Items.Clear();
                cmbEndHour.Items.Clear();
                // Hour pickers get '00' to '23' and minute pickers get '00' to '59', always two
                // digits, so btnDailySearch can paste them straight into a time string.
                for (int i = 0; i < 24; i++)
                {
                    cmbBeginHour.Items.Add(i.ToString("d2"));
                    cmbEndHour.Items.Add(i.ToString("d2"));
                }
                cmbBeginMinute.Items.Clear();
                cmbEndMinute.Items.Clear();
                for (int i = 0; i < 60; i++)
                {
                    cmbBeginMinute.Items.Add(i.ToString("d2"));
                    cmbEndMinute.Items.Add(i.ToString("d2"));
                }
                cmbBeginHour.AllowDefaultButton = false;

                // Every DVR is logged in here, on the UI thread, and Page_Unloaded logs them all
                // out again. The first DVR is preselected when any exist.
                lstDVR = dvrHelper.GetDVR();
                lstDVR.ForEach(dvr => dvrHelper.Login(dvr));
                cmbDVR.ItemsSource = lstDVR;
                if (lstDVR.Count > 0)
                {
                    edtDVR.EditValue = lstDVR[0];
                }
                // Shows the current state at once instead of waiting for the first timer tick.
                txtTaskState.Text = TaskRunner.IsRunning ? "任务执行中..." : "没有执行中的任务.";
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("Page_Loaded()", ex.Message);
            }
        }

        /// <summary>
        /// Adds one ListboxItem per row of the table's DefaultView, so any sort or filter set on
        /// that view applies. A null table adds nothing, and a missing column name throws to the
        /// caller.
        /// </summary>
        private void CreateListItems(DataTable table, System.Windows.Controls.ItemCollection items, string textField, string valueField)
        {
            if (table != null)
            {
                foreach (DataRowView drv in table.DefaultView)
                {
                    items.Add(new ListboxItem(drv[textField].ToString(), drv[valueField].ToString()));
                }
            }
        }

        /// <summary>
        /// Releases the live sessions of both camera controls, stopping the preview before logging
        /// out. The auto control may still hold the last camera of a finished run, which Bw_DoWork
        /// hands over instead of logging out.
        /// </summary>
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (ucCamCtlAuto.m_lUserID > -1)
                {
                    if (ucCamCtlAuto.m_lRealHandle > -1)
                    {
                        CameraCommands.StopPreview(ucCamCtlAuto.m_lRealHandle);
                    }
                    CameraCommands.Logout(ucCamCtlAuto.m_lUserID);
                    ucCamCtlAuto.m_lUserID = -1;
                }

                if (ucCamCtlManual.m_lUserID > -1)
                {
                    if (ucCamCtlManual.m_lRealHandle > -1)
                    {
                        CameraCommands.StopPreview(ucCamCtlManual.m_lRealHandle);
                    }
                    CameraCommands.Logout(ucCamCtlManual.m_lUserID);
                }
                // DVR sessions opened in Page_Loaded are closed and the list is emptied, so a
                // later Loaded logs them in afresh.
                lstDVR.ForEach(dvr => dvrHelper.Logout(dvr));
                lstDVR.Clear();
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("Page_Unloaded()", ex.Message);
            }
        }

        /// <summary>
        /// Returns the l_dklb relay ID list of the first camera whose sxtId matches. It returns a
        /// new empty list if no camera matches or the lookup throws.
        /// </summary>
        public List<int> getdkID(string sxtId)
        {
            List<int> l_dkId = new List<int>();
            try
            {
                for (int i = 0; i < AppState.CameraInfos.Count; i++)
                {
                    if (sxtId == AppState.CameraInfos[i].sxtId)
                    {
                        l_dkId = AppState.CameraInfos[i].l_dklb;
                        break;
                    }
                }
            }
            catch { }
            return l_dkId;
        }

        /// <summary>
        /// Maps relay IDs to AppState.SwitchDevices entries, keeping the order of l_dkId and the
        /// first device per ID. IDs with no device are skipped. Device IDs go through
        /// Convert.ToInt32, so a non-numeric ID throws and the list built so far is returned.
        /// </summary>
        public List<SwitchDevice> getdksb(List<int> l_dkId)
        {
            List<SwitchDevice> l_dksb = new List<SwitchDevice>();
            try
            {
                for (int i = 0; i < l_dkId.Count; i++)
                {
                    for (int j = 0; j < AppState.SwitchDevices.Count; j++)
                    {
                        if (l_dkId[i] == Convert.ToInt32(AppState.SwitchDevices[j].ID))
                        {
                            l_dksb.Add(AppState.SwitchDevices[j]);
                            break;
                        }
                    }
                }
            }
            catch { }
            return l_dksb;
        }

        /// <summary>
        /// Drives one relay channel. Status 1 switches a camera's relay on and status 0 switches it
        /// off, and the bit sent depends on SwitchPulseMs and on whether the device's q_ipdz equals
        /// its IpAddress. A non-numeric ChannelNo or a send error is swallowed.
        /// </summary>
        public void dk_Control(SwitchDevice dksb, int status)
        {
            try
            {
                // A SwitchPulseMs of 1 turns relay control off entirely; Bw_DoWork also only calls
                // here when the value is 0.
                if (AppState.SwitchPulseMs == 1) return;
                System.Net.Sockets.TcpClient client = null;
                string ipdz = dksb.IpAddress;
                string tdh = dksb.ChannelNo;
                string q_ipdz = dksb.q_ipdz;
                string q_tdh = dksb.q_tdh;
                // The client comes from getTCP, given AppState.l_tcp_dksb and the device IP. A
                // null client means nothing is sent.
                client = CameraCommands.getTCP(AppState.l_tcp_dksb, ipdz);
                bool flag = false;
                if (client != null)
                {
                    // With SwitchPulseMs 0, status 0 sends false when q_ipdz equals IpAddress and
                    // true otherwise, and status 1 sends the opposite. Any other SwitchPulseMs
                    // value inverts both cases. For example, a device with q_ipdz equal to
                    // IpAddress, status 1 and SwitchPulseMs 0 gets true.
                    if (status == 0)
                    {
                        if (AppState.SwitchPulseMs == 0)
                        {
                            if (q_ipdz == ipdz) flag = false;
                            else flag = true;
                        }
                        else
                        {
                            if (q_ipdz == ipdz) flag = true;
                            else flag = false;
                        }
                        // WriteDO builds the frame for channel tdh and the chosen bit. The frame
                        // goes out through the shared AppState.server_dksb on that client.
                        byte[] mess = DoCommandFrames.WriteDO(Convert.ToInt16(tdh), flag);
                        AppState.server_dksb.Send(client, mess);
                    }
                    else
                    {
                        if (AppState.SwitchPulseMs == 0)
                        {
                            if (q_ipdz == ipdz) flag = true;
                            else flag = false;
                        }
                        else
                        {
                            if (q_ipdz == ipdz) flag = false;
                            else flag = true;
                        }
                        byte[] mess = DoCommandFrames.WriteDO(Convert.ToInt16(tdh), flag);
                        AppState.server_dksb.Send(client, mess);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs one task on the worker thread. It loads the task's points with their camera login
        /// fields and visits them in xh order. On each camera change it switches relays, logs in,
        /// previews and records; at each point it moves the camera, waits, captures a JPEG and
        /// queues a jkLog_Detail insert. Afterwards it writes all rows, resets the relays, merges
        /// the clips into 0.mp4 and hands the last session to ucCamCtlAuto. The lines after the
        /// catch always run.
        /// </summary>
        private void Bw_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                // Shadows the rwId field with the value passed to RunWorkerAsync.
                string rwId = e.Argument.ToString().Trim();
                List<TaskInfo> l_rwxx = new List<TaskInfo>();
                // Each point row carries its camera's login fields (IPdz, zh, mm, dkh), its preset
                // data and Init_wz, so the loop needs no further lookups. The xh order sets the
                // visiting order.
                string sql = @"select c.Id as rwid,a.wzId,xh, b.dwmc, b.jcdxmc, b.data, d.IPdz,d.zh,d.mm,d.dkh,d.ObjectId,d.sbmc as sxtmc,d.wzmc,d.wzxx_h as Init_wz,b.sxtId 
    from rwb c INNER JOIN rwxb a ON c.rwId = a.rwId 
    INNER JOIN jcdwb b ON a.wzId = b.id 
    INNER JOIN jksbb d ON b.sxtId = d.Id " +
    string.Format(@" where c.Id = '{0}' and a.czId ={1} order by xh", MySqlHelper.EscapeString(rwId), AppState.StationId);
                using (MySqlConnection conn = new MySqlConnection(DatabaseHelper.DBConfig.ConString))
                {
                    MySqlDataReader dr = DatabaseHelper.DBAPI.GetDataReader(conn, sql);
                    if (dr.HasRows)
                    {
                        while (dr.Read())
                        {
                            TaskInfo _rwxx = new TaskInfo();
                            _rwxx.TaskId = dr["rwid"].ToString().Trim();
                            _rwxx.ipdz = dr["IPdz"].ToString().Trim();
                            _rwxx.zh = dr["zh"].ToString().Trim();
                            _rwxx.mm = dr["mm"].ToString().Trim();
                            _rwxx.dkh = dr["dkh"].ToString().Trim();
                            _rwxx.wzId = dr["wzId"].ToString().Trim();
                            _rwxx.UnitName = dr["dwmc"].ToString().Trim();
                            _rwxx.jcdxmc = dr["jcdxmc"].ToString().Trim();
                            _rwxx.data = dr["data"].ToString().Trim();
                            _rwxx.Init_wz = dr["Init_wz"].ToString().Trim();
                            _rwxx.ObjectId = dr["ObjectId"].ToString().Trim();
                            _rwxx.sxtmc = dr["sxtmc"].ToString().Trim();
                            _rwxx.sxtwz = dr["wzmc"].ToString().Trim();
                            // SeqNo takes xh as an Int16. A non-numeric or out-of-range value
                            // throws and ends the whole run through the outer catch.
                            _rwxx.SeqNo = Convert.ToInt16(dr["xh"].ToString().Trim());
                            _rwxx.CameraId = dr["sxtId"].ToString().Trim();
                            _rwxx.testTime = "";
                            _rwxx.picName = "";
                            l_rwxx.Add(_rwxx);
                        }
                    }
                    // The reader is closed before the loop, while conn stays open until the using
                    // block ends after the final writes.
                    dr.Close();
                    List<string> l_File = new List<string>();
                    List<string> l_sqls = new List<string>();
                    // One jkId ties every detail row of this run to the header row written after
                    // the loop.
                    string jkId = CameraCommands.GetGuid();
                    Log.WriteLogEntry("Bw_DoWork()", string.Format("l_rwxx.count={0}", l_rwxx.Count));
                    if (l_rwxx.Count > 0)
                    {
                        dt_start = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        string sxtId = "";
                        string Init_wz = "";
                        int m_userId = -1;
                        int RealHandle = -1;
                        int ts = 0;
                        CHCNetSDK.NET_DVR_USER_LOGIN_INFO Login = new CHCNetSDK.NET_DVR_USER_LOGIN_INFO();
                        CHCNetSDK.NET_DVR_DEVICEINFO_V40 dvNET = new CHCNetSDK.NET_DVR_DEVICEINFO_V40();
                        for (int i = 0; i < l_rwxx.Count; i++)
                        {
                            // Highlights the matching row of l_wzlb on the UI thread so the list
                            // shows the point in progress. The first row with an equal wzId wins.
                            for (int j = 0; j < l_wzlb.Items.Count; j++)
                            {
                                string wzId = ((ListboxItem)l_wzlb.Items[j]).Value.ToString().Trim();
                                if (l_rwxx[i].wzId == wzId)
                                {
                                    this.Dispatcher.Invoke(new Action(() =>
                                    {
                                        l_wzlb.SelectedIndex = j;
                                    }));
                                    break;
                                }
                            }

                            // Relays of the current point's camera; the list stays empty unless
                            // SwitchPulseMs is 0.
                            List<SwitchDevice> l_dksb = new List<SwitchDevice>();
                            if (AppState.SwitchPulseMs == 0)
                            {
                                l_dksb = getdksb(getdkID(l_rwxx[i].CameraId));
                            }
                            // Runs when the camera changes, and also on the first point, where
                            // sxtId is '' and m_userId and RealHandle are still -1. It shuts down
                            // the previous camera before the new one is opened.
                            if (sxtId != l_rwxx[i].CameraId)
                            {
                                /*转动站暂停*/
                                TaskRunner.CamMove(m_userId, Init_wz, false);
                                /*停止录像*/
                                CameraCommands.StopRecord(RealHandle);
                                /*停止预览，及退出登录*/
                                if (m_userId > -1 || ucCamCtlAuto.m_lUserID > -1)
                                {
                                    // Stops the previous camera's preview and the auto control's
                                    // preview, which may be a session handed over by an earlier
                                    // run.
                                    if (RealHandle > -1)
                                    {
                                        CameraCommands.StopPreview(RealHandle);
                                        RealHandle = -1;
                                    }
                                    if (ucCamCtlAuto.m_lRealHandle > -1)
                                    {
                                        CameraCommands.StopPreview(ucCamCtlAuto.m_lRealHandle);
                                        ucCamCtlAuto.m_lRealHandle = -1;
                                    }
                                    CameraCommands.Logout(m_userId);
                                    // The auto control's login is logged out separately only when
                                    // it is a different session; if it equals m_userId, it was
                                    // already logged out just above.
                                    if (ucCamCtlAuto.m_lUserID > -1 && ucCamCtlAuto.m_lUserID != m_userId)
                                    {
                                        CameraCommands.Logout(ucCamCtlAuto.m_lUserID);
                                        ucCamCtlAuto.m_lUserID = -1;
                                    }
                                    // Turns off only those relays of the previous camera that the
                                    // new camera does not also use. Shared relays are removed from
                                    // l_dksb so they are not switched on again. Example: previous
                                    // camera {A,B}, new camera {B,C}: A goes off, B is left as is,
                                    // and only C is switched on below. If the new camera has no
                                    // relays, all the previous ones go off.
                                    if (sxtId != "")
                                    {
                                        if (AppState.SwitchPulseMs == 0)
                                        {
                                            List<SwitchDevice> l_dk = new List<SwitchDevice>();
                                            l_dk = getdksb(getdkID(sxtId));
                                            List<SwitchDevice> dk_Diff = new List<SwitchDevice>();
                                            if (l_dksb.Count > 0)
                                            {
                                                for (int j = 0; j < l_dk.Count; j++)
                                                {
                                                    // Both lists hold entries taken from
                                                    // AppState.SwitchDevices, so a shared relay is found
                                                    // here as the same entry.
                                                    if (!l_dksb.Contains(l_dk[j])) dk_Diff.Add(l_dk[j]);
                                                    else l_dksb.Remove(l_dk[j]);
                                                }
                                            }
                                            else dk_Diff = l_dk;
                                            if (dk_Diff.Count > 0)
                                            {
                                                foreach (var item in dk_Diff)
                                                {
                                                    dk_Control(item, 0);
                                                    System.Threading.Thread.Sleep(100);
                                                }
                                            }
                                        }
                                    }
                                    // Marks the previous session as gone, so the next change and
                                    // the final hand-over see -1.
                                    m_userId = -1;
                                }
                            }

                            // Opens the new camera. It switches the relays on with 100 ms between
                            // each and waits 1 s for them to settle, then logs in and starts
                            // preview and a new clip.
                            if (sxtId == "" || sxtId != l_rwxx[i].CameraId)
                            {
                                if (AppState.SwitchPulseMs == 0)
                                {
                                    if (l_dksb.Count > 0)
                                    {
                                        foreach (SwitchDevice item in l_dksb)
                                        {
                                            dk_Control(item, 1);
                                            System.Threading.Thread.Sleep(100);
                                        }
                                        System.Threading.Thread.Sleep(1000);
                                    }
                                }
                                bool blret = false;
                                // ts counts camera logins, not clips. A failed login still uses up
                                // a number, so the clips can be 1.mp4 and 3.mp4 with no 2.mp4.
                                // l_File keeps only the clips that were started, in order.
                                ts += 1;
                                blret = CameraCommands.Login(ref m_userId, l_rwxx[i].ipdz, l_rwxx[i].zh, l_rwxx[i].mm, l_rwxx[i].dkh, ref Login, ref dvNET);
                                if (blret)
                                {
                                    IntPtr m_ptrRealHandle = new IntPtr();
                                    // Preview_Record shows the picture in Pic and returns
                                    // RealHandle by ref, and StartRecord then writes '<ts>.mp4'
                                    // into the run folder.
                                    CameraCommands.Preview_Record(this, Pic.Child as System.Windows.Forms.PictureBox, m_userId, ref m_ptrRealHandle, ref RealHandle, 1);
                                    CameraCommands.StartRecord(m_userId, RealHandle, AppState.FilePath + @"\rwjl\" + dirName + @"\" + ts.ToString() + ".mp4", 1);
                                    l_File.Add(AppState.FilePath + @"\rwjl\" + dirName + @"\" + ts.ToString() + ".mp4");
                                }
                                // The PTZ control of this tab follows the camera the run is on.
                                CameraInfo cam = AppState.CameraInfos.Find(c => c.sxtId == l_rwxx[i].CameraId);
                                // Invoke is synchronous, so the PTZ control holds the new handles
                                // before the camera moves.
                                this.Dispatcher.Invoke(new Action(() =>
                                {
                                    ucCamCtlAuto.Settings = cam;
                                    ucCamCtlAuto.m_lUserID = m_userId;
                                    ucCamCtlAuto.m_lRealHandle = RealHandle;
                                }));
                            }
                            // Moves to the point's preset data with true. The shutdown above and
                            // the final cruise use Init_wz with false instead.
                            TaskRunner.CamMove(m_userId, l_rwxx[i].data.Trim(), true);
                            // Remembered for the next point, both to detect a camera change and to
                            // park the camera at Init_wz.
                            sxtId = l_rwxx[i].CameraId;
                            Init_wz = l_rwxx[i].Init_wz;
                            System.Threading.Thread.Sleep(1500); //待视频图像稳定后再拍照
                            // The file name is SeqNo-jcdxmc-UnitName.jpg, with ? and * turned into
                            // spaces and | / \ : turned into dashes. Example: SeqNo 3, jcdxmc
                            // 'A/B' and UnitName 'C:D' give '3-A-B-C-D.jpg'.
                            string fileName = string.Format("{0}-{1}-{2}.jpg", l_rwxx[i].SeqNo, l_rwxx[i].jcdxmc, l_rwxx[i].UnitName).Replace('?', ' ').Replace('*', ' ');
                            "|/\\:".ToList().ForEach(c => fileName = fileName.Replace(c, '-'));

                            string FilePath = string.Format(@"{0}\rwjl\{1}\{2}", AppState.FilePath, dirName, fileName);
                            // A failed capture still gets a detail row, with an empty FileName, so
                            // the detail grid lists every point. Double-clicking such a row opens
                            // nothing, because the path then names the folder rather than a file.
                            bool bRet = CameraCommands.CaptureJPEG(m_userId, FilePath, 1);
                            string sql2 = @"INSERT INTO jkLog_Detail (jklogID,wzId,XH,rw_qd_Time,czId,FileName) VALUES" +
                            string.Format("('{0}', '{1}', {2}, '{3}', {4}, '{5}')", jkId, MySqlHelper.EscapeString(l_rwxx[i].wzId), l_rwxx[i].SeqNo,
                                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), AppState.StationId, bRet ? MySqlHelper.EscapeString(fileName) : "");
                            l_sqls.Add(sql2);
                        }
                        /*停止录像*/
                        CameraCommands.StopRecord(RealHandle);
                        // End time for the header row. The detail inserts come first in l_sqls and
                        // the header comes last, and all of them are handed to transactionOp in
                        // that order.
                        string dt_end = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        l_sqls.Add(@"Insert into jkLog (jkId,rwId,DIR,rw_qd_Time,rw_zz_Time,czId) VALUES ('" + jkId + "','" + MySqlHelper.EscapeString(rwId) + "','" + MySqlHelper.EscapeString(dirName) + @"','" + dt_start + @"','" + dt_end + "'," + AppState.StationId + ")");
                        DatabaseHelper.DBAPI.transactionOp(l_sqls);
                        // After a relay-controlled run, the relays are reset on the UI thread.
                        // dk_Init_xt runs on the main window, then false is sent to every device
                        // whose IpAddress equals its q_ipdz.
                        if (AppState.SwitchPulseMs == 0)
                        {
                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                mwnd.dk_Init_xt(AppState.Ips, AppState.QueryIps, 0, 2);
                                for (int i = 0; i < AppState.SwitchDevices.Count; i++)
                                {
                                    if (AppState.SwitchDevices[i].IpAddress == AppState.SwitchDevices[i].q_ipdz)
                                    {
                                        System.Net.Sockets.TcpClient client = new System.Net.Sockets.TcpClient();
                                        client = CameraCommands.getTCP(AppState.l_tcp_dksb, AppState.SwitchDevices[i].IpAddress);
                                        try
                                        {
                                            byte[] mess = DoCommandFrames.WriteDO(Convert.ToInt16(AppState.SwitchDevices[i].ChannelNo), false);
                                            AppState.server_dksb.Send(client, mess);
                                        }
                                        catch { }
                                    }
                                }
                            }));
                        }

                        // Two or more clips go to CombineMp4 and a single clip goes to
                        // ConvertSingleClip; both write 0.mp4 in the run folder, which
                        // grdTask_MouseDoubleClick plays. With no clip, nothing is written. The
                        // work runs on its own background thread so the worker can finish first.
                        if (l_File.Count > 1)
                        {
                            System.Threading.Thread thrdCombine = new System.Threading.Thread(() =>
                            {
                                TaskRunner.CombineMp4(l_File, AppState.FilePath + @"\rwjl\" + dirName + @"\0.mp4");
                            });
                            thrdCombine.IsBackground = true;
                            thrdCombine.Start();
                        }
                        else if (l_File.Count == 1)
                        {
                            System.Threading.Thread thrdCombine = new System.Threading.Thread(() =>
                            {
                                TaskRunner.ConvertSingleClip(l_File, AppState.FilePath + @"\rwjl\" + dirName + @"\0.mp4");
                            });
                            thrdCombine.IsBackground = true;
                            thrdCombine.Start();
                        }

                        // Clears the progress highlight in the point list.
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            l_wzlb.SelectedIndex = -1;
                        }));

                        // An Init_wz containing '|' is sent to the last camera after the run as a
                        // cruise setting. Any other value leaves the camera at the last point.
                        if (m_userId >= 0 && Init_wz.Contains('|'))
                        {
                            //设置为循环巡航
                            TaskRunner.CamMove(m_userId, Init_wz, false);
                        }

                        Log.WriteLogEntry("Bw_DoWork() loop_end", string.Format("m_userId={0}, RealHandle={1}.", m_userId, RealHandle));

                        // The last camera is not logged out. Its session passes to ucCamCtlAuto,
                        // and the next run's camera change or Page_Unloaded closes it.
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            ucCamCtlAuto.m_lUserID = m_userId;
                            ucCamCtlAuto.m_lRealHandle = RealHandle;
                        }));
                    }
                }
            }
            catch (Exception err)
            {
                Log.WriteLogEntry("Bw_DoWork()", err.Message);
            }
            // Reached after success or after a logged error, so the busy flags are always reset
            // and the run button and task list are restored.
            zxrwf = TaskRunner.IsRunning = false;
            Monitor.MonitorCenter("任务执行完毕！");
            CameraCommands.saveLog(1, "执行任务", "jkLog", "执行任务" + e.Argument.ToString().Trim(), 0);
            Dispatch.SetBarButtonName(this, b_zxrw, "执行任务");
            Dispatch.SetListEnable(this, l_rwlb, true);
        }

        /// <summary>
        /// Keeps btnStopTask and txtTaskState in step with TaskRunner.IsRunning. It writes only
        /// when the button state differs from the flag, so unchanged ticks change nothing.
        /// </summary>
        private void pageTimer_OnTime(object obj)
        {
            this.Dispatcher.Invoke(() =>
            {
                if (btnStopTask.IsEnabled != TaskRunner.IsRunning)
                {
                    btnStopTask.IsEnabled = TaskRunner.IsRunning;
                    txtTaskState.Text = TaskRunner.IsRunning ? "任务执行中..." : "没有执行中的任务.";
                }
            });
        }

        /// <summary>
        /// Runs on a background thread started by Page_Loaded. It fills l_rwlb with this station's
        /// tasks (text rwmc, value ID). If the constructor's rwId is among them, it selects that
        /// task and starts the worker at once. Last, it sets cbDisableAutoRun from the stored user
        /// settings.
        /// </summary>
        private void LoadData()
        {
            try
            {
                using (MySqlConnection conn = new MySqlConnection(DatabaseHelper.DBConfig.ConString))
                {
                    this.Dispatcher.Invoke(new Action(() => l_rwlb.Items.Clear()));
                    string sqlstr = "select ID,rwmc from rwb where czId = " + AppState.StationId ?? "";

                    MySqlDataReader sr = DatabaseHelper.DBAPI.GetDataReader(conn, sqlstr);
                    if (sr.HasRows)
                    {
                        int i = 0;
                        int sel_index = -1;
                        while (sr.Read())
                        {
                            /*装转列表*/
                            ListboxItem LB = new ListboxItem(sr["rwmc"].ToString().Trim(), sr["ID"].ToString().Trim());
                            // Each add runs synchronously on the UI thread. i counts the rows, so
                            // sel_index ends at the position of the row whose ID equals rwId.
                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                l_rwlb.Items.Add(LB);
                                if (rwId != "")
                                {
                                    if (rwId == sr["ID"].ToString().Trim())
                                        sel_index = i;
                                }
                                i += 1;
                            }));
                        }

                        // Selecting the row fires l_rwlb_SelectionChanged, which fills l_wzlb
                        // before Invoke returns, so the worker finds the point rows to highlight.
                        // The task list is then locked and the run folder created, as in
                        // bbtnRunTask_ItemClick.
                        if (sel_index >= 0)
                        {
                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                l_rwlb.SelectedIndex = sel_index;
                            }));
                            zxrwf = true;
                            Dispatch.SetListEnable(this, l_rwlb, false);
                            dirName = rwId + "-" + DateTime.Now.ToString("yyyyMMddHHmm");
                            CameraCommands.CreateDirectory(AppState.FilePath + @"\rwjl\" + dirName + @"\");
                            bw.RunWorkerAsync(rwId);
                        }
                    }
                    sr.Close();
                }
            }
            catch
            { }
            try
            {
                // The box is checked only when the settings string holds the entry with the value
                // 是. This sits in a separate try, so a settings error does not affect the task
                // list.
                this.Dispatcher.Invoke(() => cbDisableAutoRun.IsChecked = AppState.u_settings.Contains("禁用自动巡检=是"));
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("Page_norrifen.LoadData()", ex.Message);
            }
        }

        /// <summary>
        /// Tab 0 reloads ucSSJK each time it is shown; the other tabs need nothing on selection.
        /// </summary>
        private void DXTabControl_SelectionChanged(object sender, DevExpress.Xpf.Core.TabControlSelectionChangedEventArgs e)
        {
            try
            {
                switch (tab.SelectedIndex)
                {
                    case 0:  //实时监控监测
                        ucSSJK.Load();
                        break;
                    case 3:
                        break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds c_sxtlb on a background thread. The first entry is 全部 with value 0, followed by
        /// one entry per camera (CameraName, sxtId). Nothing is selected at the end, so no camera
        /// is logged in until the user picks one.
        /// </summary>
        private void LoadData_sd()
        {
            try
            {
                if (c_sxtlb.Items.Count > 0)
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        c_sxtlb.Items.Clear();
                    }));
                }

                this.Dispatcher.Invoke(new Action(() =>
                {
                    c_sxtlb.Items.Add(new ComboxItem("全部", "0"));
                }));

                // l_sxtxx becomes AppState.CameraInfos itself. The reference check keeps Clear
                // from emptying that shared list when it already is the same object.
                if (l_sxtxx.Count > 0 && !ReferenceEquals(l_sxtxx, AppState.CameraInfos)) l_sxtxx.Clear();
                l_sxtxx = AppState.CameraInfos;

                if (l_sxtxx.Count > 0)
                {
                    for (int i = 0; i < l_sxtxx.Count; i++)
                    {
                        // Invoke waits for the UI thread, so the lambda reads i before the loop
                        // advances.
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            c_sxtlb.Items.Add(new ComboxItem(l_sxtxx[i].CameraName, l_sxtxx[i].sxtId));
                        }));
                    }
                }

                this.Dispatcher.Invoke(() => c_sxtlb.SelectedIndex = -1);
            }
            catch (Exception err)
            {
                Log.WriteLogEntry("LoadData_sd()", err.Message);
            }
        }

        /// <summary>
        /// Fills l_wzlb_sd with the points of one camera, or of all cameras when sxtId is '0',
        /// because the clause '0'='{0}' is then true for every row. Each value is 'sxtId,data'
        /// built by CONCAT_WS, which l_wzlb_sd_MouseDoubleClick splits apart. CONCAT_WS skips a
        /// NULL data, so such a value has no comma.
        /// </summary>
        private void LoadData_WZ_sd(object sxtId)
        {
            try
            {
                l_wzlb_sd.Items.Clear();
            }
            catch
            { }
            try
            {
                string sql = string.Format("select CONCAT(ID, ' ', dwmc, ' (', jcdxmc, ')') as mc, CONCAT_WS(',', sxtId, data) as Id from jcdwb where '0'='{0}' or sxtId='{0}' ", MySqlHelper.EscapeString(Convert.ToString(sxtId)));
                DataTable dt = DatabaseHelper.DBAPI.Query(sql);
                CreateListItems(dt, l_wzlb_sd.Items, "mc", "Id");
            }
            catch (Exception err)
            {
                Log.WriteLogEntry(string.Format("LoadData_WZ_sd({0})", sxtId), err.Message);
            }
        }

        /// <summary>
        /// Shows the detail rows of the first selected run, keyed by its jkId.
        /// </summary>
        private void grdTask_SelectionChanged(object sender, DevExpress.Xpf.Grid.GridSelectionChangedEventArgs e)
        {
            try
            {
                if (grdTask.GetSelectedRowHandles().Count() > 0)
                {
                    int rowhandle = grdTask.GetSelectedRowHandles()[0];
                    string jkId = grdTask.GetCellValue(rowhandle, "jkId").ToString().Trim();
                    LoadData_LogDetail(jkId);
                }
            }
            catch (Exception err)
            {
                Log.WriteLogEntry("grid_Log_SelectionChanged()", err.Message);
            }
        }

        /// <summary>
        /// Opens the snapshot of the double-clicked detail row at FilePath\rwjl\Dir\FileName. Dir
        /// comes from the first selected run row and FileName from the first selected detail row.
        /// </summary>
        private void grdTaskDetail_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                int xh = 0;
                string dir = "";
                string filename = "";
                int[] intList = grdTaskDetail.GetSelectedRowHandles();
                for (int i = 0; i < intList.Length; i++)
                {
                    int rowhandle = intList[i];
                    xh = Convert.ToInt16(grdTaskDetail.GetCellValue(rowhandle, "xh").ToString().Trim());
                    filename = grdTaskDetail.GetCellValue(rowhandle, "FileName").ToString().Trim();
                    break;
                }

                int[] intList1 = grdTask.GetSelectedRowHandles();
                for (int i = 0; i < intList1.Length; i++)
                {
                    int rowhandle = intList1[i];
                    dir = grdTask.GetCellValue(rowhandle, "Dir").ToString().Trim();
                    break;
                }
                string path = AppState.FilePath + @"\rwjl\" + dir + @"\" + filename;
                // Only an existing file is opened, through the shell's default viewer; otherwise
                // nothing happens.
                if (File.Exists(path))
                {
                    System.Diagnostics.Process myprocess = new System.Diagnostics.Process();
                    myprocess.StartInfo.FileName = path;
                    myprocess.StartInfo.UseShellExecute = true;
                    myprocess.Start();
                    myprocess.Close();
                }
            }
            catch (Exception err)
            {
                Log.WriteLogEntry("grdTaskDetail_MouseDoubleClick()", err.Message);
            }
        }

        /// <summary>
        /// Binds the detail grid to one run's jkLog_Detail rows in xh order, joined with point and
        /// camera names. sxtmc is 'wzmc-sbmc', and CONCAT_WS drops a NULL part.
        /// </summary>
        private void LoadData_LogDetail(object jkId)
        {
            try
            {
                string sql = "select a.FileName, a.rw_qd_Time, a.ID, xh, c.jcdxmc, c.dwmc, CONCAT_WS('-',b.wzmc,b.sbmc) as sxtmc " +
                    @"from jkLog_Detail a INNER JOIN jcdwb c ON a.wzId = c.ID INNER JOIN jksbb b ON c.sxtId = b.ID " +
                   string.Format(@"where a.czId = '{0}' and a.jklogID = '{1}' order by xh ", AppState.StationId, MySqlHelper.EscapeString(jkId.ToString().Trim()));
                grdTaskDetail.ItemsSource = DatabaseHelper.DBAPI.Query(sql);
            }
            catch (Exception err)
            {
                Log.WriteLogEntry(string.Format("LoadData_LogDetail({0})", jkId), err.Message);
            }
        }

        /// <summary>
        /// Opens Frm_Video1 modally for the camera, with the given login and preview handles. When
        /// last is 1, it returns without showing anything.
        /// </summary>
        private void Preview(CameraInfo sxt, int m_luserId, int m_lrealHandle, int last)
        {
            try
            {
                if (last == 1)
                {
                    return;
                }
                Frm_Video1 frm = new Frm_Video1();
                frm.Camera = sxt;
                frm.m_lUserID = m_luserId;
                frm.m_lRealHandle = m_lrealHandle;
                frm.last = last;
                frm.ShowDialog();
            }
            catch { }
        }

        /// <summary>
        /// Switches the manual tab to the chosen camera. It reloads the camera's points, and if the
        /// camera differs from the current one, it parks the old camera at its Init_wz, stops its
        /// preview and logs out. It then logs in to the new camera and starts preview in Pic_sd.
        /// Choosing 全部 finds no camera, so Settings becomes null and no login happens.
        /// </summary>
        private void c_sxtlb_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (c_sxtlb.SelectedIndex > -1)
                {
                    if (l_wzlb_sd.Items.Count > 0) l_wzlb_sd.Items.Clear();
                    string sxtId = ((ComboxItem)c_sxtlb.Items[c_sxtlb.SelectedIndex]).Value.ToString().Trim();
                    LoadData_WZ_sd(sxtId);
                    if (ucCamCtlManual.Settings?.sxtId != sxtId)
                    {
                        if (ucCamCtlManual.m_lUserID > -1)
                        {
                            TaskRunner.CamMove(ucCamCtlManual.m_lUserID, ucCamCtlManual.Settings.Init_wz, false);

                            if (ucCamCtlManual.m_lRealHandle > -1)
                            {
                                CameraCommands.StopPreview(ucCamCtlManual.m_lRealHandle);
                                ucCamCtlManual.m_lRealHandle = -1;
                            }
                            CameraCommands.Logout(ucCamCtlManual.m_lUserID);
                            ucCamCtlManual.m_lUserID = -1;
                        }
                    }

                    CameraInfo sxtx = l_sxtxx.Find(c => c.sxtId == sxtId);
                    ucCamCtlManual.Settings = sxtx;
                    if (sxtx != null)
                    {
                        string strErr = "";
                        IntPtr m_ptrRealHandle = IntPtr.Zero;
                        ucCamCtlManual.m_lUserID = MStationLib.CamLogin(sxtx.IpAddress, Convert.ToInt32(sxtx.PortNo), sxtx.Account, sxtx.Password, out strErr);
                        if (ucCamCtlManual.m_lUserID >= 0)
                        {
                            CameraCommands.Preview(this, Pic_sd.Child as System.Windows.Forms.PictureBox,
                                ucCamCtlManual.m_lUserID, ref m_ptrRealHandle, ref ucCamCtlManual.m_lRealHandle, 1, 0);
                            // Blocks the UI thread for 1.5 s while the preview starts.
                            System.Threading.Thread.Sleep(1500);
                        }
                    }
                }
            }
            catch (Exception err)
            {
                Log.WriteLogEntry("c_sxtlb_SelectionChanged()", err.Message);
            }
        }

        /// <summary>
        /// Moves the manual camera to the double-clicked point's preset data. If no camera is
        /// active yet, as after picking 全部, it first logs in to the point's own camera and starts
        /// its preview.
        /// </summary>
        private void l_wzlb_sd_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                if (zxrwf || TaskRunner.IsRunning)
                {
                    CameraCommands.ShowError("正在执行任务，请稍候再试");
                    return;
                }

                // The value 'sxtId,data' is split on commas: part 0 is the camera ID and part 1 is
                // the preset data, so '5,abc' gives 5 and 'abc'. A value without a comma throws,
                // and the error is caught and logged below.
                string s_ID = ((ListboxItem)l_wzlb_sd.Items[l_wzlb_sd.SelectedIndex]).Value.ToString().Trim().Split(',')[0];
                string data = ((ListboxItem)l_wzlb_sd.Items[l_wzlb_sd.SelectedIndex]).Value.ToString().Trim().Split(',')[1];

                if (ucCamCtlManual.Settings == null && Convert.ToInt32(s_ID) > 0)
                {
                    CameraInfo sxtx = l_sxtxx.Find(c => c.sxtId == s_ID);
                    ucCamCtlManual.Settings = sxtx;
                    string strErr = "";
                    ucCamCtlManual.m_lUserID = MStationLib.CamLogin(sxtx.IpAddress, Convert.ToInt32(sxtx.PortNo), sxtx.Account, sxtx.Password, out strErr);
                    if (ucCamCtlManual.m_lUserID >= 0)
                    {
                        IntPtr m_ptrRealHandle = IntPtr.Zero;
                        CameraCommands.Preview(this, Pic_sd.Child as System.Windows.Forms.PictureBox,
                            ucCamCtlManual.m_lUserID, ref m_ptrRealHandle, ref ucCamCtlManual.m_lRealHandle, 1, 0);
                        System.Threading.Thread.Sleep(100);  //待登陆并开启预览
                    }
                }
                // Only moves when the active camera is the point's camera and is logged in. A
                // point of another camera does nothing while a different camera is active.
                if (ucCamCtlManual.Settings.sxtId == s_ID && ucCamCtlManual.m_lUserID > -1)
                    TaskRunner.CamMove(ucCamCtlManual.m_lUserID, data, false);
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("l_wzlb_sd_MouseDoubleClick()", ex.Message);
            }
        }

        /// <summary>
        /// Loads the jkLog rows of one source type for this station on one day, newest ID first: 0
        /// for task runs, 1 for alarms and 2 for jobs, as used by the three reload handlers. The
        /// day matches as a prefix, so 'yyyy-MM-dd' with LIKE catches every rw_qd_Time stored as
        /// 'yyyy-MM-dd HH:mm:ss'. Task names come from rwb only for SourceType 0 rows, and zyxm and
        /// zybh gather the entries listed in zyId through FIND_IN_SET.
        /// </summary>
        private void LoadData_JKLog(DevExpress.Xpf.Grid.GridControl grid, int type, object dt)
        {
            try
            {
                string sql = string.Format(@"select a.ID, a.SourceType, a.rwId, a.zyId, 
    (SELECT GROUP_CONCAT(t.zyxm) AS name FROM zyb t where FIND_IN_SET(t.id, a.zyId)) zyxm, 
(SELECT GROUP_CONCAT(t.zybh) AS name FROM zyb t where FIND_IN_SET(t.id, a.zyId)) zybh, 
    a.eventId, a.Dir, a.rw_qd_Time, a.rw_zz_Time, a.czId, a.jkId,
    b.rwmc,
	case when a.SourceType=0 then '巡检任务' 
		when a.SourceType=1 then '报警事件' 
        when a.SourceType=2 then '作业盯控' 
		else '' end SourceTypeName,
	case when a.eventId=1 then '穿越警戒面' 
        when a.eventId=2 then '进入区域'
		when a.eventId=4 then '离开区域'
		when a.eventId=8 then '周界入侵'
		when a.eventId=16 then '徘徊'
		when a.eventId=32 then '丢包拾包'
		when a.eventId=64 then '泊车'
		when a.eventId=128 then '奔跑'
        when a.eventId=4370 then '人脸抓拍' -- 4370 = 0x1112
        when a.eventId=24849 then '人员进门' -- 24849 = 0x6111
        when a.eventId=24850 then '作业盯控' -- 24850 = 0x6112
		else '其它' end eventName
 from jkLog a left join rwb b on a.rwId = b.ID and a.SourceType = 0 
 where a.SourceType={0} and a.czId={1} and rw_qd_Time like '{2}%' 
    order by a.ID desc", type, AppState.StationId, MySqlHelper.EscapeString(dt.ToString().Trim()));
                grid.ItemsSource = DatabaseHelper.DBAPI.Query(sql);
            }
            catch (Exception err)
            {
                Log.WriteLogEntry(string.Format("LoadData_rwLog({0})", dt), err.Message);
            }
        }

        /// <summary>
        /// Drops the detail rows first, so they do not remain on screen beside a run list they no
        /// longer belong to. With no date set, nothing is reloaded.
        /// </summary>
        private void grdTask_Reload(object sender, RoutedEventArgs e)
        {
            try
            {
                if (grdTaskDetail.ItemsSource != null) grdTaskDetail.ItemsSource = null;
                if (edtTaskDate.EditValue != null)
                {
                    LoadData_JKLog(grdTask, 0, edtTaskDate.EditValue.ToString().Trim());
                }
            }
            catch (Exception err)
            {
                Log.WriteLogEntry("grdTask_Reload()", err.Message);
            }
        }

        /// <summary>
        /// Loads source type 1 rows for the alarm date; a null date throws and is logged.
        /// </summary>
        private void grdAlarm_Reload(object sender, RoutedEventArgs e)
        {
            try
            {
                LoadData_JKLog(grdAlarm, 1, edtAlarmDate.EditValue.ToString().Trim());
            }
            catch (Exception err)
            {
                Log.WriteLogEntry("grdAlarm_Reload()", err.Message);
            }
        }

        /// <summary>
        /// Steps the target date picker one day forward when CommandParameter is 'next', and one
        /// day back otherwise. It writes the result back as yyyy-MM-dd so the log queries keep
        /// matching.
        /// </summary>
        private void DateChanged_Click(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {
                var isNext = e.Item.CommandParameter.ToString() == "next";
                var bitem = e.Item.CommandTarget as DevExpress.Xpf.Bars.BarEditItem;
                var dt = Convert.ToDateTime(bitem.EditValue);
                bitem.EditValue = dt.AddDays(isNext ? 1 : -1).ToString("yyyy-MM-dd");
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("DateChanged_Executed()", ex.Message);
            }
        }

        /// <summary>
        /// Searches the chosen DVR channel from the begin minute's :00 to the end minute's :59 on
        /// the chosen day, so 08/30 to 09/15 gives 08:30:00 to 09:15:59. Without a DVR or a channel
        /// it does nothing, and parse errors are not caught here.
        /// </summary>
        private void btnDailySearch_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            var dvr = edtDVR.EditValue as DVRHelper.DVR;
            var ch = edtChannel.EditValue as DVRHelper.Channel;
            if (dvr == null || ch == null) return;
            var begin = DateTime.Parse(edtDailyDate.EditValue.ToString() + $" {edtBeginHour.EditValue}:{edtBeginMinute.EditValue}:00");
            var end = DateTime.Parse(edtDailyDate.EditValue.ToString() + $" {edtEndHour.EditValue}:{edtEndMinute.EditValue}:59");
            grdDaily.ItemsSource = dvrHelper.Search(dvr.SdkUserId, ch.Index, begin, end);
        }

        /// <summary>
        /// Refills the channel picker from the chosen DVR and preselects its first channel, or
        /// clears both when no DVR is chosen.
        /// </summary>
        private void edtDVR_EditValueChanged(object sender, RoutedEventArgs e)
        {
            if (edtDVR.EditValue != null)
            {
                var channels = (edtDVR.EditValue as DVRHelper.DVR).Channels;
                cmbChannel.ItemsSource = channels;
                edtChannel.EditValue = channels.Count > 0 ? channels[0] : null;
            }
            else
            {
                cmbChannel.ItemsSource = null;
                edtChannel.EditValue = null;
            }
        }

        /// <summary>
        /// Plays the double-clicked recording in a modal Frm_DVRVideo, using the selected DVR's
        /// SdkUserId as the login.
        /// </summary>
        private void grdDaily_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                var grid = sender as DevExpress.Xpf.Grid.GridControl;
                if (grid.SelectedItem != null)
                {
                    var video = grid.SelectedItem as DVRHelper.Video;
                    var frm = new Frm_DVRVideo()
                    {
                        userId = (edtDVR.EditValue as DVRHelper.DVR).SdkUserId,
                        video = video,
                    };
                    frm.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("grdDaily_MouseDoubleClick()", ex.Message);
            }
        }

        /// <summary>
        /// Same as grdAlarm_Reload, for source type 2 and the job date.
        /// </summary>
        private void grdJob_Reload(object sender, RoutedEventArgs e)
        {
            try
            {
                LoadData_JKLog(grdJob, 2, edtJobDate.EditValue.ToString().Trim());
            }
            catch (Exception err)
            {
                Log.WriteLogEntry("grdJob_Reload()", err.Message);
            }
        }

        /// <summary>
        /// Plays FilePath\{folder}\Dir\jkId.mp4, where the folder is pic for eventId 24849 and
        /// video for every other value. A non-numeric eventId leaves ev at 0, since TryParse writes
        /// 0 on failure. The PlayerPath app setting is used when that program exists; otherwise the
        /// shell's default player opens the file.
        /// </summary>
        private void grdAlarm_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                var grid = sender as DevExpress.Xpf.Grid.GridControl;
                if (grid.GetSelectedRowHandles().Length > 0)
                {
                    int rowhandle = grid.GetSelectedRowHandles()[0];
                    string dir = grid.GetCellValue(rowhandle, "Dir").ToString().Trim();
                    string jkId = grid.GetCellValue(rowhandle, "jkId").ToString().Trim();
                    var sourceType = int.Parse(grid.GetCellValue(rowhandle, "SourceType").ToString().Trim());
                    var ev = -1;
                    int.TryParse(grid.GetCellValue(rowhandle, "eventId").ToString().Trim(), out ev);
                    string path = string.Format(@"{0}\{3}\{1}\{2}.mp4", AppState.FilePath, dir, jkId, 
                        ev == 24849 ? "pic" : "video");
                    if (File.Exists(path))
                    {
                        string playerExe = System.Configuration.ConfigurationManager.AppSettings["PlayerPath"];
                        if (File.Exists(playerExe))
                        {
                            CameraCommands.RunExe(playerExe, path);
                        }
                        else
                        {
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
                        }
                    }
                }
            }
            catch (Exception err)
            {
                Log.WriteLogEntry("grdAlarm_MouseDoubleClick()", err.Message);
            }
        }

        /// <summary>
        /// Plays 0.mp4 from the run folder, the merged clip that Bw_DoWork leaves behind. If
        /// merging has not finished, or the run had no clip, nothing opens.
        /// </summary>
        private void grdTask_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                var grid = sender as DevExpress.Xpf.Grid.GridControl;
                if (grid.GetSelectedRowHandles().Length > 0)
                {
                    int rowhandle = grid.GetSelectedRowHandles()[0];
                    string dir = grid.GetCellValue(rowhandle, "Dir").ToString().Trim();
                    var sourceType = int.Parse(grid.GetCellValue(rowhandle, "SourceType").ToString().Trim());
                    string path = string.Format(@"{0}\rwjl\{1}\0.mp4", AppState.FilePath, dir);
                    if (File.Exists(path))
                    {
                        string playerExe = System.Configuration.ConfigurationManager.AppSettings["PlayerPath"];
                        if (File.Exists(playerExe))
                        {
                            CameraCommands.RunExe(playerExe, path);
                        }
                        else
                        {
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
                        }
                    }
                }
            }
            catch (Exception err)
            {
                Log.WriteLogEntry("grdTask_MouseDoubleClick()", err.Message);
            }
        }

        /// <summary>
        /// Stores the box state as the 禁用自动巡检 entry, both in AppState.u_settings and in the users
        /// row of the current user. It reads IsChecked, so it serves either direction.
        /// </summary>
        private void cbDisableAutoRun_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                bool state = cbDisableAutoRun.IsChecked == true;
                // An existing entry is flipped by replacing the opposite value; checking the box
                // turns '=否' into '=是'. If the entry already holds the new value, as when LoadData
                // sets the box from the stored settings, both replaces find nothing to change.
                if (AppState.u_settings.Contains("禁用自动巡检="))
                {
                    AppState.u_settings = AppState.u_settings.Replace(
                        string.Format("禁用自动巡检={0}", state ? "否" : "是"), 
                        string.Format("禁用自动巡检={0}", state ? "是" : "否"));  //for local memory state refresh
                    string sqlUpdate = state ? 
                        string.Format("update users set settings=replace(settings, '禁用自动巡检=否', '禁用自动巡检=是') where u_name='{0}' ", MySqlHelper.EscapeString(AppState.u_name ?? "")) :
                        string.Format("update users set settings=replace(settings, '禁用自动巡检=是', '禁用自动巡检=否') where u_name='{0}' ", MySqlHelper.EscapeString(AppState.u_name ?? ""));
                    int rr = DatabaseHelper.DBAPI.ExecuteSQL(sqlUpdate);
                }
                else  //new
                {
                    // A missing entry is appended after ';'. In SQL, CONCAT_WS skips a NULL
                    // settings column, so the entry is then stored without the separator.
                    AppState.u_settings = AppState.u_settings = AppState.u_settings + $";禁用自动巡检={(state ? "是" : "否")}";  //for local memory state refresh
                    string sqlUpdate = state ? 
                        string.Format("update users set settings=CONCAT_WS(';', settings, '禁用自动巡检=是') where u_name='{0}' ", MySqlHelper.EscapeString(AppState.u_name ?? "")) :
                        string.Format("update users set settings=CONCAT_WS(';', settings, '禁用自动巡检=否') where u_name='{0}' ", MySqlHelper.EscapeString(AppState.u_name ?? ""));
                    int rr = DatabaseHelper.DBAPI.ExecuteSQL(sqlUpdate);
                }
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("cbDisableAutoRun_Checked()", ex.Message);
            }
        }

        /// <summary>
        /// Asks the shared TaskRunner instance to stop; the timer turns the button off once
        /// IsRunning drops.
        /// </summary>
        private void btnStopTask_Click(object sender, RoutedEventArgs e)
        {
            TaskRunner.Instance.Stop();
        }
    }
}
