/*
 * Manages two record sets on one WPF page: rygkb person rows, each with an optional picture, and
 * zyb plans with their zyxb worker rows, plus a read-only browser for zy_log history. Grids are
 * filled on background threads and bound through the Dispatcher. Picking a row copies its cells
 * into the form and sets sel_index or zy_sel_index, and each save branches on that index: above
 * zero it updates, otherwise it inserts. Plan workers are kept in memory in l_zyry and written
 * with the plan as one statement list passed to transactionOp. UpdateZYSJ then mirrors the saved
 * plan times into AppState.DetaineeSlots, and reads, updates and inserts are scoped by
 * AppState.StationId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Data;
using MySql.Data.MySqlClient;
using fenriFen.UserControls;
using System.IO;
using System.Configuration;
using System.Diagnostics;
using System.Threading;
using System.Windows.Media.Animation;

namespace fenriFen.Personnel
{
    /// <summary>
    /// Page_rygk.xaml 的交互逻辑
    /// </summary>
    public partial class Page_rygk : Page
    {
        /// <summary>
        /// ID of the rygkb row loaded into the personnel form. -1, or any value not above zero, is
        /// new-record mode: Button_Click_1 then inserts and the delete button does nothing.
        /// </summary>
        private int sel_index = -1;
        /// <summary>
        /// ID of the zyb row loaded into the plan form, with the same meaning as sel_index: above
        /// zero, zyButton_Click updates and BarButtonItem_ItemClick_3 can delete.
        /// </summary>
        private int zy_sel_index = -1;

        public Page_rygk()
        {
            InitializeComponent();
            // The default start is one hour ahead and the default end four hours ahead, so the
            // defaults pass zyButton_Click's checks. For example, a page opened at 09:15 gets
            // 10:15 and 13:15, which are accepted if saved before 10:15.
            qssj.DateTimeStr = System.DateTime.Now.AddHours(1).ToString("yyyy-MM-dd HH:mm:ss");
            zzsj.DateTimeStr = System.DateTime.Now.AddHours(4).ToString("yyyy-MM-dd HH:mm:ss");
        }

        //转义SQL字符串
        private static string Esc(string s)
        {
            // MySqlHelper.EscapeString escapes quote and backslash characters so text can sit
            // inside a single-quoted SQL literal. A null input becomes an empty string, so callers
            // never pass null into the concatenated statements.
            return MySqlHelper.EscapeString(s ?? "");
        }

        /// <summary>
        /// Puts the personnel form back into new-record mode.
        /// </summary>
        private void BarButtonItem_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {
                Init();
            }
            catch (Exception)
            {

            }
        }
        //初始化组件
        private void zy_Init()
        {
            try
            {
                // Resetting the index first sends the next zyButton_Click into its INSERT branch.
                zy_sel_index = -1;
                title_zy.Header = "新增";
                // These are the same one-hour and four-hour defaults the constructor sets.
                qssj.DateTimeStr = System.DateTime.Now.AddHours(1).ToString("yyyy-MM-dd HH:mm:ss");
                zzsj.DateTimeStr = System.DateTime.Now.AddHours(4).ToString("yyyy-MM-dd HH:mm:ss");
                t_zyxm.Text = "";
                t_zynr.Text = "";
                t_zydw.Text = "";
                t_aqxy.Text = "";
                t_zyfzr.Text = "";
                t_lxdh.Text = "";
                t_cjshr.Text = "";
                t_xcphr.Text = "";
                t_zhphr.Text = "";
                t_tbsj.Text = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                t_zy_bz.Text = "";
                // A fresh default plan number is the first 10 characters of GetGuid's string. If
                // that string is shorter, Substring throws, the catch logs it, and the fields
                // below keep their old values.
                t_zybh.Text = CameraCommands.GetGuid().Substring(0,10);
                // Binds a new list object, so rows from the previously selected plan disappear
                // from grid_zyry. zyButton_Click and the worker buttons read this same field.
                l_zyry = new List<DetaineeRecord>();
                grid_zyry.ItemsSource = l_zyry;
                t_zydk.IsChecked = false;
                t_sfbj.IsChecked = false;
                // An empty CheckedValues is saved as an empty jksbId.
                cmbCameras.CheckedValues = "";
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("zy_Init()", ex.Message);
            }
        }
        //初始化组件
        private void Init()
        {
            try
            {
                title.Header = "新增";
                // With sel_index back at -1, the next save inserts a new row.
                sel_index = -1;
                t_ryxm.Text = "";
                t_rybh.Text = "";
                t_rylx.Text = "";
                t_ryzw.Text = "";
                t_ssbm.Text = "";
                t_bz.Text = "";
                // Clearing the picture makes the next save write null into rytx, because
                // Button_Click_1 only builds bytes when img.Source is set.
                img.Source = null;

            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("Init()", ex.Message);
            }
        }
        private void BarButtonItem_ItemClick_1(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {
                string name = "";
                // Only the first selected row is used.
                int prev_index = sel_index;
                // Only the first selected row is read. With no selection the loop does nothing,
                // and sel_index keeps the ID last loaded by grid_MouseDown, so that record is the
                // one offered for deletion.
                int[] rowHandles = grid.GetSelectedRowHandles(); /*列表选中数量*/
                for (int i = 0; i < rowHandles.Length; i++)/*列表选中数量遍历*/
                {
                    int rowHandle = rowHandles[i];
                    sel_index = Convert.ToInt32((grid.GetCellValue(rowHandle, "ID")).ToString().Trim());
                    name = (grid.GetCellValue(rowHandle, "ryxm")).ToString().Trim();
                    break;
                }
                if (sel_index > 0)
                {
                    if (CameraCommands.ShowAsk("是否删除用户： "+name+"？","删除警告"))
                    {
                        int res = -1; 
                        // A positive result from ExecuteSQL is treated as a completed delete.
                        // Anything else leaves the form and grid as they are.
                        res = DatabaseHelper.DBAPI.ExecuteSQL("delete from rygkb where ID = "+sel_index + "");
                        if (res > 0)
                        {
                            CameraCommands.saveLog(1, "删除用户数据", "rygkb", "删除用户数据" + sel_index, 0);
                            Init();
                            // The grid reloads on a background thread. LoadData marshals the
                            // binding back to the UI thread itself.
                            System.Threading.Thread Thrs = new System.Threading.Thread(LoadData);
                            Thrs.IsBackground = true;
                            Thrs.Start();
                        }
                    }
                    else
                    {
                        // If the user declines, the earlier index is restored so the form's edit
                        // target does not change.
                        sel_index = prev_index;
                    }
                }               
            }
            catch (Exception ex)
            {               
                
            }
        }
        //加载数据
        private void LoadData()
        {
            try
            {
                // Selects this station's rows newest first. The column names must match the names
                // grid_MouseDown passes to GetCellValue.
                MySqlDataAdapter lda = new MySqlDataAdapter("select ID,ryxm,rylx,rybh,ssbm,bz,ryzw from rygkb where czId = " + AppState.StationId +" ORDER BY ID desc ", DatabaseHelper.DBConfig.ConString);
                DataTable ldt = new DataTable();
                lda.Fill(ldt);
                // The grid belongs to the UI thread and LoadData runs on a worker thread, so the
                // binding goes through Dispatcher.Invoke.
                this.Dispatcher.Invoke(new System.Action(() =>
                {                    
                    grid.ItemsSource = ldt;
                    }));
                ldt.Dispose();
                lda.Dispose();
            }
            catch (Exception ex)
            {
                
            }
        }
        //加载作业计划数据
        private void LoadData_zy()
        {
            try
            {
                // Joins start and end, each cut to 19 characters (the length of yyyy-MM-dd
                // HH:mm:ss), with '至' between them into one zysj column. grid_zy_SelectionChanged
                // splits on that character to restore both pickers.
                string sqlstr = string.Format(@"select ID,zyxm,CONCAT(left(qssj,19),'至',left(zzsj,19)) as zysj,zynr,bz,zydw,aqxy,zyfzr,lxdh,cjshr,xcphr,zhspr,zybh,tbsj, zydk,jksbId, sfbj from zyb where czId={0} ORDER BY ID desc", AppState.StationId);
                DataTable dt = DatabaseHelper.DBAPI.Query(sqlstr);
                // Like LoadData, this runs off the UI thread, so the grid is bound through the
                // Dispatcher.
                this.Dispatcher.Invoke(new System.Action(() =>
                {
                    grid_zy.ItemsSource = dt;
                }));
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("LoadData_zy()", ex.Message);
            }
        }

        private void LoadCamera()
        {
            cmbCameras.Items.Clear();
            var lstItems = new List<MultiComboBox.MultiCbxBaseData>();
            // Only cameras whose Face, Gate and IR flags are all false are offered. A camera with
            // any of the three set is left out.
            var lstOperCams = AppState.CameraInfos.FindAll(c => c.Face == false && c.Gate == false && c.IR == false);
            // Each item's ID is sxtId converted to int. The checked IDs come back as the
            // CheckedValues string that is stored in zyb.jksbId.
            lstOperCams.ForEach(c => lstItems.Add(new MultiComboBox.MultiCbxBaseData{ ID= Convert.ToInt32(c.sxtId), ViewName = c.CameraName }));
            cmbCameras.ItemsSource = lstItems;
        }

        //页面加载时事件
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // The personnel and plan grids load in parallel on two independent background threads.
            System.Threading.Thread Thrs = new System.Threading.Thread(LoadData);
            Thrs.IsBackground = true;
            Thrs.Start();
            Thrs = new System.Threading.Thread(LoadData_zy);
            Thrs.IsBackground = true;
            Thrs.Start();

            // Today's date is the starting filter for grdHistory_Reload.
            edtDate.EditValue = DateTime.Now.ToString("yyyy-MM-dd");

            this.Dispatcher.Invoke(new System.Action(() => LoadCamera()));
        }

        //选择列表事件
        private void grid_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // Copies the first selected row into the form. Setting sel_index switches the next
                // save to UPDATE, and the loop stops after one row.
                int[] rowHandles = grid.GetSelectedRowHandles(); /*列表选中数量*/
                for (int i = 0; i < rowHandles.Length; i++)/*列表选中数量遍历*/
                {
                    int rowHandle = rowHandles[i];
                    sel_index = Convert.ToInt32((grid.GetCellValue(rowHandle, "ID")).ToString().Trim());
                    t_rybh.Text = (grid.GetCellValue(rowHandle, "rybh")).ToString().Trim();
                    t_ryxm.Text = (grid.GetCellValue(rowHandle, "ryxm")).ToString().Trim();
                    t_rylx.Text = (grid.GetCellValue(rowHandle, "rylx")).ToString().Trim();
                    t_ryzw.Text = (grid.GetCellValue(rowHandle, "ryzw")).ToString().Trim();
                    t_ssbm.Text = (grid.GetCellValue(rowHandle, "ssbm")).ToString().Trim();
                    t_bz.Text = (grid.GetCellValue(rowHandle, "bz")).ToString().Trim();
                    title.Header = "编辑";
                    //后台读取图片
                    LoadImage(sel_index);
                    break;
                }
            }
            catch (Exception ex)
            {
                
            }
        }
        //加载图片
        private void LoadImage(int ID)
        {
            try
            {
                byte[] buffer=null;

                using (MySqlConnection conn = new MySqlConnection(DatabaseHelper.DBConfig.ConString))
                    {
                        // The query also requires this station and a non-null rytx. A row without
                        // a picture returns no rows and takes the branch that clears img.
                        MySqlDataReader sdr = DatabaseHelper.DBAPI.GetDataReader(conn, "select rytx from rygkb where ID = " + ID + " and czId = "+AppState.StationId+" and rytx is not null");
                        if (sdr.HasRows)
                        {
                            sdr.Read();
                            buffer = (byte[])sdr["rytx"];
                            if (buffer == null)
                            {
                                img.Source = null;
                            }
                            else
                            {
                                MemoryStream ms = new MemoryStream(buffer);
                                // The stored bytes are decoded by ToBitmapImage before the stream
                                // is closed.
                                img.Source = CameraCommands.ToBitmapImage(ms);
                                ms.Close();
                            }                            
                        }
                        else
                        {
                            img.Source = null;
                        }
                        // The reader is closed before the using block disposes the connection.
                        sdr.Close();
                    }             
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("LoadImage()",ex.Message);             
            }
        }
        //验证图片
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Windows.Forms.OpenFileDialog open = new System.Windows.Forms.OpenFileDialog()
                {
                    Filter = "图像文件|*.jpg;*.png;*.jpeg;*.bmp;*.gif"
                };
                if (open.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // The face check runs on the file path before any bytes are read. A rejected
                    // file is never shown and never reaches a save.
                    if (CameraCommands.IsFaceImg(open.FileName))
                    {
                        byte[] buffer = null;
                        buffer = CameraCommands.FileContent(open.FileName);
                        // 2097152 bytes is 2 × 1024 × 1024, the 2M in the message. For example, a
                        // 2,100,000-byte file is rejected and the current picture stays.
                        if (buffer.Length > 2097152)
                        {
                            CameraCommands.ShowError("图片大小不能超过2M。");
                            return;
                        }                        

                        if (buffer != null)
                        {
                            MemoryStream ms = new MemoryStream(buffer);
                            // Only the display is set here. Button_Click_1 later re-encodes
                            // img.Source into bytes, so the stored data comes from the decoded
                            // image rather than the original file.
                            img.Source = CameraCommands.ToBitmapImage(ms);
                        }
                    }
                    else
                    {
                        CameraCommands.ShowError("该图片未能检测到人脸特征。");
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                
            }
        }
        //保存用户
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            try
            {
                // Fields are checked in this order and the first empty one gets focus and ends the
                // save. t_bz is optional.
                if (t_ryxm.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入人员姓名！");
                    t_ryxm.Focus();
                    return;
                }
                if (t_rylx.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入人员类型！");
                    t_rylx.Focus();
                    return;
                }
                if (t_rybh.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入人员编号！");
                    t_rybh.Focus();
                    return;
                }
                if (t_ryzw.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入人员职务！");
                    t_ryzw.Focus();
                    return;
                }
                if (t_ssbm.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入人员所属部门！");
                    t_ssbm.Focus();
                    return;
                }
  
                System.Windows.Media.Imaging.BitmapImage bi=null;
                byte[] bb=null;
                // bb stays null when there is no picture, and the parameter then writes null. If
                // img.Source is not a BitmapImage, the as-cast gives null for bi.
                if (img.Source != null)
                {
                    bi = img.Source as System.Windows.Media.Imaging.BitmapImage;
                    bb = CameraCommands.BitmapImageToByte(bi);
                }

                int i = -1;
                // Updates the loaded row. The text and picture go in as parameters, while the ID
                // and StationId are concatenated into the WHERE clause.
                if (sel_index > 0)//更新
                {
                    MySqlConnection conn = new MySqlConnection(DatabaseHelper.DBConfig.ConString);
                    conn.Open();
                    MySqlCommand myCommand = new MySqlCommand("update rygkb set rytx = @image,ryxm = @ryxm,rylx = @rylx,rybh = @rybh,ryzw = @ryzw,ssbm = @ssbm,bz = @bz where ID = " + sel_index + " and czId = " + AppState.StationId + "" ?? "" , conn);
                    myCommand.Parameters.AddWithValue("@image", bb);
                    myCommand.Parameters.AddWithValue("@ryxm", t_ryxm.Text.Trim());
                    myCommand.Parameters.AddWithValue("@rylx", t_rylx.Text.Trim());
                    myCommand.Parameters.AddWithValue("@rybh", t_rybh.Text.Trim());
                    myCommand.Parameters.AddWithValue("@ryzw", t_ryzw.Text.Trim());
                    myCommand.Parameters.AddWithValue("@ssbm", t_ssbm.Text.Trim());
                    myCommand.Parameters.AddWithValue("@bz", t_bz.Text.Trim());
                    // ExecuteNonQuery returns the affected-row count, which the edit log text
                    // below appends.
                    i = myCommand.ExecuteNonQuery();
                    conn.Close();
                    conn.Dispose();
                }
                else
                {
                    MySqlConnection conn = new MySqlConnection(DatabaseHelper.DBConfig.ConString);
                    conn.Open();
                    // Inserts a new row stamped with this station's ID, using the same parameters
                    // as the update.
                    MySqlCommand myCommand = new MySqlCommand("INSERT INTO rygkb (rytx,czId,ryxm,rylx,rybh,ryzw,ssbm,bz) Values (@image," + AppState.StationId + ",@ryxm,@rylx,@rybh,@ryzw,@ssbm,@bz)", conn);
                    myCommand.Parameters.AddWithValue("@image", bb);
                    myCommand.Parameters.AddWithValue("@ryxm", t_ryxm.Text.Trim());
                    myCommand.Parameters.AddWithValue("@rylx", t_rylx.Text.Trim());
                    myCommand.Parameters.AddWithValue("@rybh", t_rybh.Text.Trim());
                    myCommand.Parameters.AddWithValue("@ryzw", t_ryzw.Text.Trim());
                    myCommand.Parameters.AddWithValue("@ssbm", t_ssbm.Text.Trim());
                    myCommand.Parameters.AddWithValue("@bz", t_bz.Text.Trim());
                    i = myCommand.ExecuteNonQuery();
                    conn.Close();
                    conn.Dispose();
                }
                // Any non-negative count counts as success. The form is reset and the grid
                // reloaded, so the saved row appears at the top.
                if (i >= 0)//成功
                {
                    string log = "";
                    if (sel_index > 0)
                    {
                        Monitor.MonitorCenter("用户" + AppState.u_name + "编辑人员管控数据保存成功");
                        log = "编辑人员管控数据" + i;
                    }
                    else
                    {
                        Monitor.MonitorCenter("用户" + AppState.u_name + "新增人员管控数据保存成功");
                        log = "新增人员管控数据";

                    }
                    CameraCommands.ShowWarning("保存成功！");
                    CameraCommands.saveLog(1, "人员管控数据保存", "rygkb", log, 0);
                    Init();//初始化参数
                    System.Threading.Thread Thrs = new System.Threading.Thread(LoadData);
                    Thrs.IsBackground = true;
                    Thrs.Start();
                }
                else
                {
                    CameraCommands.ShowError("保存失败，请与管理员联系！");
                }

            }
            catch (Exception ex)
            {
                
            }
        }
        //作业计划保存
        private void zyButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The required fields are checked in this order, with the time rules between them.
                // t_zy_bz and the checkboxes are optional.
                if (t_zybh.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入作业编号！");
                    t_zybh.Focus();
                    return;
                }
                if (t_zyxm.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入作业项目名称！");
                    t_zyxm.Focus();
                    return;
                }
                if (qssj.DateTimeStr.Trim() == "")
                {
                    CameraCommands.ShowError("请输入作业开始时间！");
                    qssj.Focus();
                    return;
                }
                // The start must not be earlier than the moment of saving. The zy_Init default of
                // now plus one hour passes for one hour after the form is reset.
                if (Convert.ToDateTime(qssj.DateTimeStr) < System.DateTime.Now)
                {
                    CameraCommands.ShowError("作业开始时间必须大于现在时间！");
                    qssj.Focus();
                    return;
                }
                if (zzsj.DateTimeStr.Trim() == "")
                {
                    CameraCommands.ShowError("请输入作业结束时间！");
                    zzsj.Focus();
                    return;
                }
                // Only a strictly earlier end is rejected. An end of 10:00 with a start of 10:00
                // is accepted, while an end of 09:59 is refused.
                if (Convert.ToDateTime(zzsj.DateTimeStr) < Convert.ToDateTime(qssj.DateTimeStr))
                {
                    CameraCommands.ShowError("作业结束时间必须大于作业开始时间！");
                    zzsj.Focus();
                    return;
                }
                if (t_zynr.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入作业内容！");
                    t_zynr.Focus();
                    return;
                }
                if (t_zydw.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入作业单位！");
                    t_zydw.Focus();
                    return;
                }
                if (t_aqxy.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入安全协议！");
                    t_aqxy.Focus();
                    return;
                }
                if (t_zyfzr.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入作业负责人！");
                    t_zyfzr.Focus();
                    return;
                }
                if (t_lxdh.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入作业负责人联系电话！");
                    t_lxdh.Focus();
                    return;
                }
                if (t_cjshr.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入车间审核人！");
                    t_cjshr.Focus();
                    return;
                }
                if (t_xcphr.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入现场配合人！");
                    t_xcphr.Focus();
                    return;
                }
                if (t_zhphr.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入调度审批人！");
                    t_zhphr.Focus();
                    return;
                }
                // At least one worker row is required, whether it came from Load_zyry or was added
                // in the dialog.
                if (l_zyry == null)
                {
                    CameraCommands.ShowError("请输入作业人员信息！");
                    return;
                }
                if (l_zyry.Count == 0)
                {
                    CameraCommands.ShowError("请输入作业人员信息！");
                    return;
                }
                List<string> ls = new List<string>();
                string zybh = t_zybh.Text.Trim();
                // One zyb statement goes first. Above zero it updates the loaded plan by id and
                // station; otherwise it inserts with this station's ID. Text goes through Esc
                // inside quotes, checkboxes become 1 or 0, and jksbId takes the checked camera
                // IDs.
                if (zy_sel_index > 0)//更新
                {
                    //加入zyb更新语句
                    
                    ls.Add("update zyb set zybh = '" + Esc(t_zybh.Text.Trim()) + "',zyxm = '" + Esc(t_zyxm.Text.Trim()) + "',qssj = '" + Esc(qssj.DateTimeStr.Trim()) + "',zzsj = '" + Esc(zzsj.DateTimeStr.Trim()) + "',zynr = '" + Esc(t_zynr.Text.Trim()) + "',zydw = '" + Esc(t_zydw.Text.Trim()) + "',aqxy = '" + Esc(t_aqxy.Text.Trim()) + "',zyfzr = '" + Esc(t_zyfzr.Text.Trim()) +"',lxdh = '" + Esc(t_lxdh.Text.Trim()) +"',cjshr = '" + Esc(t_cjshr.Text.Trim()) +"',xcphr = '" + Esc(t_xcphr.Text.Trim()) +"',zhspr = '" + Esc(t_zhphr.Text.Trim()) + "',bz = '" + Esc(t_zy_bz.Text.Trim()) + "',tbsj = '" + Esc(t_tbsj.Text.Trim()) + "', zydk="+(t_zydk.IsChecked == true ? 1 : 0)+ ", jksbId='"+ Esc(cmbCameras.CheckedValues) + "', sfbj=" + (t_sfbj.IsChecked == true ? 1 : 0) +" where id = "+ zy_sel_index + " and czId = "+AppState.StationId+"" ?? "");
                }
                else
                {
                    //加入zyb新增语句
                    
                    ls.Add("INSERT INTO zyb (zybh,zyxm,qssj,zzsj,zynr,zydw,aqxy,zyfzr,lxdh,xcphr,cjshr,zhspr,bz,tbsj,czId,zydk,jksbId, sfbj) VALUES ('" + Esc(t_zybh.Text.Trim()) + "','" + Esc(t_zyxm.Text.Trim()) + "','" + Esc(qssj.DateTimeStr.Trim()) + "','" + Esc(zzsj.DateTimeStr.Trim()) + "','" + Esc(t_zynr.Text.Trim()) + "','" + Esc(t_zydw.Text.Trim()) + "','" + Esc(t_aqxy.Text.Trim()) + "','" + Esc(t_zyfzr.Text.Trim()) +"','" + Esc(t_lxdh.Text.Trim()) +"','" + Esc(t_xcphr.Text.Trim()) +"','" + Esc(t_cjshr.Text.Trim()) +"','" + Esc(t_zhphr.Text.Trim()) + "','" + Esc(t_zy_bz.Text.Trim()) + "','" + Esc(t_tbsj.Text.Trim()) + "'," + AppState.StationId+ ", "+ (t_zydk.IsChecked == true ? 1 : 0) +", '" + Esc(cmbCameras.CheckedValues) + "', " + (t_sfbj.IsChecked == true ? 1 : 0) + ")");
                }
                //加入zyxb语句
                
                for (int i = 0; i < l_zyry.Count; i++)
                {
                    // A worker with an empty ID is new and gets an INSERT tied to the form's plan
                    // number. Any other ID updates that zyxb row. Workers deleted through
                    // BarButtonItem_ItemClick_5 are already gone from the list.
                    if (l_zyry[i].ID == "")
                    {
                        ls.Add("INSERT INTO zyxb (zybh,ryxm,sfzh,sgz,zyzbh,czId) VALUES ('" + Esc(zybh) + "','" + Esc(l_zyry[i].PersonName) + "','" + Esc(l_zyry[i].IdCardNo) + "','" + Esc(l_zyry[i].DetaineeSupervisor) +"','" + Esc(l_zyry[i].DetaineeNo) + "'," + AppState.StationId+")");
                    }
                    else
                    {
                        ls.Add("update zyxb set ryxm = '" + Esc(l_zyry[i].PersonName) + "',sfzh = '" + Esc(l_zyry[i].IdCardNo) + "',sgz = '" + Esc(l_zyry[i].DetaineeSupervisor) + "',zyzbh = '"+ Esc(l_zyry[i].DetaineeNo) + "' where ID = " + l_zyry[i].ID + " and czId = "+AppState.StationId+"" ?? "");
                    }
                }
                if (ls.Count > 0)
                {
                    bool t = false;
                    // The plan statement and all worker statements go to transactionOp in one
                    // call, and only a true result counts as saved. On false the form keeps its
                    // entries, so the user can retry.
                    t = DatabaseHelper.DBAPI.transactionOp(ls);
                    if (t==true)
                    {
                        string log = "";
                        if (zy_sel_index > 0)
                        {
                            Monitor.MonitorCenter("用户" + AppState.u_name + "编辑作业计划数据保存成功");
                            log = "编辑"+ zy_sel_index + "作业计划数据保存";
                        }
                        else
                        {
                            Monitor.MonitorCenter("用户" + AppState.u_name + "新增作业计划数据保存成功");
                            log = "新增作业计划数据保存";
                        }
                        CameraCommands.ShowWarning("保存成功！");
                        CameraCommands.saveLog(1, "作业计划保存", "zyb", log, 0);
                        // This must run before zy_Init. zy_Init overwrites qssj and zzsj with new
                        // defaults, and reading them afterwards would mirror the wrong times into
                        // AppState.DetaineeSlots.
                        UpdateZYSJ(zybh, qssj.DateTimeStr, zzsj.DateTimeStr, "edit");
                        zy_Init();//初始化参数
                        System.Threading.Thread Thrs = new System.Threading.Thread(LoadData_zy);
                        Thrs.IsBackground = true;
                        Thrs.Start();
                    }
                    else
                    {
                        CameraCommands.ShowError("保存失败，请与管理员联系！");
                    }
                }
            }
            catch (Exception ex)
            {
                
            }
        }


        private void BarButtonItem_ItemClick_2(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            // Puts the plan form into new-record mode with an empty worker list.
            zy_Init();
        }

        private void BarButtonItem_ItemClick_3(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {
                string zybh = "";
                int prev_index = zy_sel_index;
                // Only the first selected plan is used. With no selection, zy_sel_index keeps the
                // plan last loaded into the form.
                int[] rowHandles = grid_zy.GetSelectedRowHandles(); /*列表选中数量*/
                for (int i = 0; i < rowHandles.Length; i++)/*列表选中数量遍历*/
                {
                    int rowHandle = rowHandles[i];
                    // Same first-row-only rule as the personnel delete.
                    zy_sel_index = Convert.ToInt32((grid_zy.GetCellValue(rowHandle, "ID")).ToString().Trim());
                    zybh = (grid_zy.GetCellValue(rowHandle, "zybh")).ToString().Trim();
                    break;
                }
                if (zy_sel_index > 0)
                {
                    if (CameraCommands.ShowAsk("是否删除作业编号： " + zybh + "？", "删除警告"))
                    {
                        bool t = false;
                        List<string> ls = new List<string>();
                        // The plan row is removed by ID and its workers by plan number, both in
                        // one transactionOp call.
                        ls.Add("delete from zyb where ID = " + zy_sel_index + "" ?? "");
                        ls.Add("delete from zyxb where zybh = '" + Esc(zybh) + "'" ?? "");
                        t = DatabaseHelper.DBAPI.transactionOp(ls);
                        if (t == true)
                        {
                            CameraCommands.saveLog(1, "删除作业计划数据", "zyb", "删除作业计划数据" + zy_sel_index, 0);
                            zy_Init();//初始化参数
                            System.Threading.Thread Thrs = new System.Threading.Thread(LoadData_zy);
                            Thrs.IsBackground = true;
                            Thrs.Start();
                            // Removes the matching entry from AppState.DetaineeSlots once the rows
                            // are gone.
                            UpdateZYSJ(zybh, "", "","del");
                        }
                    }
                    else
                    {
                        // If the user declines, the earlier index is restored so the plan form's
                        // edit target does not change.
                        zy_sel_index = prev_index;
                    }
                }
            }
            catch (Exception ex)
            {

            }
        }
        private void UpdateZYSJ(string zybh,string qssj,string zzsj,string type)
        {
            try
            {
                // Looks for the first slot whose DetaineeNo equals zybh. "del" removes that slot;
                // any other type overwrites its start and end with the parsed strings.
                if (AppState.DetaineeSlots.Count > 0)
                {
                    bool f = false;
                    for (int i = 0; i < AppState.DetaineeSlots.Count; i++)
                    {
                        if (AppState.DetaineeSlots[i].DetaineeNo == zybh)
                        {
                            if (type == "del")
                            {                                
                                // The loop breaks right after RemoveAt, so the shifted indexes are
                                // never visited.
                                AppState.DetaineeSlots.RemoveAt(i);                                
                            }
                            else
                            {
                                AppState.DetaineeSlots[i].StartTime = Convert.ToDateTime(qssj);
                                AppState.DetaineeSlots[i].EndTime = Convert.ToDateTime(zzsj);
                            }
                            // OrderBy(...).ToList() builds a new list and assigns it to
                            // AppState.DetaineeSlots, so the shared list stays ordered by
                            // StartTime after a change.
                            AppState.DetaineeSlots = AppState.DetaineeSlots.OrderBy(X => X.StartTime).ToList();
                            f = true;
                            break;
                        }
                        else
                        {
                            // f ends true only when a match was found, because a match breaks out
                            // of the loop straight after setting it.
                            f = false;
                        }
                    }
                    if (f == false)
                    {
                        // No match with a non-"del" type appends a new slot at the end of the
                        // list. "del" with no match changes nothing.
                        if(type != "del")
                        {
                            DetaineeSlot zy = new DetaineeSlot();
                            zy.DetaineeNo = zybh;
                            zy.StartTime = Convert.ToDateTime(qssj);
                            zy.EndTime = Convert.ToDateTime(zzsj);
                            AppState.DetaineeSlots.Add(zy);
                        }
                        
                    }

                }
                else
                {
                    // An empty list is handled like a list with no match.
                    if (type != "del")
                    {
                        DetaineeSlot zy = new DetaineeSlot();
                        zy.DetaineeNo = zybh;
                        zy.StartTime = Convert.ToDateTime(qssj);
                        zy.EndTime = Convert.ToDateTime(zzsj);
                        AppState.DetaineeSlots.Add(zy);
                    }
                }
            }
            catch(Exception ex)
            {

            }
        }
        //新增作业人员
        private void BarButtonItem_ItemClick_4(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {
                Frm_zyry_Edit f = new Frm_zyry_Edit();
                // A null Worker opens the dialog for a new entry.
                f.Worker = null;
                bool? b = f.ShowDialog();
                if (b == true)
                {
                    // The worker is only added to l_zyry here. It reaches the database only when
                    // zyButton_Click saves the plan. RefreshData is needed because a List raises
                    // no change notifications.
                    l_zyry.Add(f.Worker);
                    if (grid_zyry.ItemsSource != null)
                        grid_zyry.RefreshData();
                    else
                        grid_zyry.ItemsSource = l_zyry;
                }
            }
            catch (Exception ex)
            {
                
            }
        }
        /// <summary>
        /// Working set of workers for the plan in the form. Load_zyry fills it, the dialogs edit
        /// it, zyButton_Click writes it, and zy_Init replaces it with an empty list.
        /// </summary>
        List<DetaineeRecord> l_zyry = new List<DetaineeRecord>();
        //作业列表选择改变事件
        private void grid_zy_SelectionChanged(object sender, DevExpress.Xpf.Grid.GridSelectionChangedEventArgs e)
        {
            try
            {
                // Copies the first selected plan into the form. The next save then updates that
                // plan, and its workers are loaded below.
                if (grid_zy.GetSelectedRowHandles().Length >0)
                {
                    int rowHandle = grid_zy.GetSelectedRowHandles()[0];
                    zy_sel_index = Convert.ToInt32((grid_zy.GetCellValue(rowHandle, "ID")).ToString().Trim());
                    t_zybh.Text = (grid_zy.GetCellValue(rowHandle, "zybh")).ToString().Trim();
                    t_zyxm.Text = (grid_zy.GetCellValue(rowHandle, "zyxm")).ToString().Trim();
                    string zysj = (grid_zy.GetCellValue(rowHandle, "zysj")).ToString().Trim();
                    // zysj has the form start至end built by LoadData_zy, so sz[0] is the start and
                    // sz[1] the end. A value without '至' throws IndexOutOfRange, and the catch
                    // logs it.
                    string[] sz = zysj.Split('至');
                    qssj.DateTimeStr = sz[0];
                    zzsj.DateTimeStr = sz[1];
                    t_zynr.Text = (grid_zy.GetCellValue(rowHandle, "zynr")).ToString().Trim();
                    t_zydw.Text = (grid_zy.GetCellValue(rowHandle, "zydw")).ToString().Trim();
                    t_aqxy.Text = (grid_zy.GetCellValue(rowHandle, "aqxy")).ToString().Trim();
                    t_zyfzr.Text = (grid_zy.GetCellValue(rowHandle, "zyfzr")).ToString().Trim();
                    t_lxdh.Text = (grid_zy.GetCellValue(rowHandle, "lxdh")).ToString().Trim();
                    t_cjshr.Text = (grid_zy.GetCellValue(rowHandle, "cjshr")).ToString().Trim();
                    t_xcphr.Text = (grid_zy.GetCellValue(rowHandle, "xcphr")).ToString().Trim();
                    t_zhphr.Text = (grid_zy.GetCellValue(rowHandle, "zhspr")).ToString().Trim();
                    t_tbsj.Text = (grid_zy.GetCellValue(rowHandle, "tbsj")).ToString().Trim();
                    t_zy_bz.Text = (grid_zy.GetCellValue(rowHandle, "bz")).ToString().Trim();
                    // A stored 1 checks the box, and any other value leaves it unchecked.
                    t_zydk.IsChecked = (grid_zy.GetCellValue(rowHandle, "zydk")).ToString().Trim() == "1";
                    // Restores the camera selection from the stored jksbId string.
                    cmbCameras.CheckedValues = (grid_zy.GetCellValue(rowHandle, "jksbId")).ToString().Trim();
                    t_sfbj.IsChecked = (grid_zy.GetCellValue(rowHandle, "sfbj")).ToString().Trim() == "1";
                    title_zy.Header = "编辑";
                    //人员
                    Load_zyry((grid_zy.GetCellValue(rowHandle, "zybh")).ToString().Trim());
                }                
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("grid_zy_SelectionChanged()", ex.Message + ex.StackTrace);
            }
        }
        //加载作业人员
        private void Load_zyry(string zybh)
        {
            try
            {
                // The list is cleared in place, so the object bound to grid_zyry stays the same.
                if (l_zyry.Count > 0)
                    l_zyry.Clear();
                using (MySqlConnection conn = new MySqlConnection(DatabaseHelper.DBConfig.ConString))
                {
                    // Reads the workers of the given plan number at this station. Each value is
                    // trimmed into a DetaineeRecord that keeps its database ID, so a later save
                    // updates these rows.
                    MySqlDataReader sdr = DatabaseHelper.DBAPI.GetDataReader(conn, "select ID,zybh,ryxm,sfzh,sgz,zyzbh from zyxb where zybh = '" + Esc(zybh) + "' and czId = " + AppState.StationId + "" ?? "");
                    if (sdr.HasRows)
                    {
                        while (sdr.Read())
                        {
                            DetaineeRecord z = new DetaineeRecord();
                            z.ID = sdr["ID"].ToString().Trim();
                            z.PersonName = sdr["ryxm"].ToString().Trim();
                            z.IdCardNo = sdr["sfzh"].ToString().Trim();
                            z.DetaineeNo = sdr["zyzbh"].ToString().Trim();
                            z.DetaineeSupervisor = sdr["sgz"].ToString().Trim();
                            l_zyry.Add(z);
                        }
                    }
                    sdr.Close();
                    // With no workers, RefreshData makes the grid show the now-empty list.
                    if (l_zyry.Count == 0)
                        grid_zyry.RefreshData();
                    if (l_zyry.Count > 0)
                    {
                        if (grid_zyry.ItemsSource != null)
                        {
                            // Binding null and then the list again makes the grid re-read the
                            // list's contents.
                            grid_zyry.ItemsSource = null;
                        }
                        grid_zyry.ItemsSource = l_zyry;
                    }
                }
            }
            catch (Exception ex)
            {

            }
        }
        //删除作业人员，不触发数据库数据
        private void BarButtonItem_ItemClick_5(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {
                string name = "";
                int rindex = -1;
                int[] rowHandles = grid_zyry.GetSelectedRowHandles(); /*列表选中数量*/
                for (int i = 0; i < rowHandles.Length; i++)/*列表选中数量遍历*/
                {
                    int rowHandle = rowHandles[i];
                    // Only the first selected row is used for both the name and the list index.
                    name = (grid_zyry.GetCellValue(rowHandle, "PersonName")).ToString().Trim();
                    // The row's object is looked up in l_zyry, so grid sorting does not change
                    // which entry is used.
                    rindex = l_zyry.IndexOf(grid_zyry.GetRow(rowHandle) as DetaineeRecord);
                    break;
                }
                if (l_zyry.Count > 0)
                {
                    if (rindex >= 0)
                    {
                        if (CameraCommands.ShowAsk("是否删除作业人员： " + name + "？", "删除警告"))
                        {
                            // A worker with a database ID is deleted from zyxb at once, apart from
                            // any later plan save. A worker added in this session only leaves the
                            // list.
                            if ((l_zyry[rindex].ID).ToString().Trim() != "")
                            {
                                int id = Convert.ToInt32((l_zyry[rindex].ID).ToString().Trim());
                                DatabaseHelper.DBAPI.ExecuteSQL("delete from zyxb where ID = " + id + "");
                                CameraCommands.saveLog(1, "删除用户数据", "ryxb", "删除用户数据" + id, 0);
                            }                           
                            // The list entry is removed and the grid redrawn. The next plan save
                            // then writes only the remaining workers.
                            l_zyry.RemoveAt(rindex);
                            grid_zyry.RefreshData();
                        }                        
                    }
                    else
                    {
                        CameraCommands.ShowError("找不到记录！");
                    }
                }
                else
                {
                    CameraCommands.ShowError("找不到记录！");
                }
            }
            catch (Exception ex)
            {
                
            }
        }
        //编辑作业人员
        private void BarButtonItem_ItemClick_6(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {               
                int[] rowHandles = grid_zyry.GetSelectedRowHandles(); /*列表选中数量*/
                for (int i = 0; i < rowHandles.Length; i++)/*列表选中数量遍历*/
                {
                    int rowHandle = rowHandles[i];
                    // The dialog receives a copy built from the row's cells. Cancelling leaves the
                    // list entry untouched.
                    DetaineeRecord z = new DetaineeRecord();
                    z.ID = (grid_zyry.GetCellValue(rowHandle, "ID")).ToString().Trim();
                    z.PersonName = (grid_zyry.GetCellValue(rowHandle, "PersonName")).ToString().Trim();
                    z.IdCardNo = (grid_zyry.GetCellValue(rowHandle, "IdCardNo")).ToString().Trim();
                    z.DetaineeNo = (grid_zyry.GetCellValue(rowHandle, "DetaineeNo")).ToString().Trim();
                    z.DetaineeSupervisor = (grid_zyry.GetCellValue(rowHandle, "DetaineeSupervisor")).ToString().Trim();
                    Frm_zyry_Edit f = new Frm_zyry_Edit();
                    f.Worker = z;
                    bool? b = f.ShowDialog();
                    if (b == true)
                    {
                        // Copies the dialog result back into the list entry shown by this row.
                        // The grid is then rebound because a List raises no change notifications.
                        int lindex = l_zyry.IndexOf(grid_zyry.GetRow(rowHandle) as DetaineeRecord);
                        // On OK, every field of the copy is written back to the entry found by
                        // IndexOf.
                        l_zyry[lindex].ID = f.Worker.ID;
                        l_zyry[lindex].PersonName = f.Worker.PersonName;
                        l_zyry[lindex].IdCardNo = f.Worker.IdCardNo;
                        l_zyry[lindex].DetaineeNo = f.Worker.DetaineeNo;
                        l_zyry[lindex].DetaineeSupervisor = f.Worker.DetaineeSupervisor;
                        if (grid_zyry.ItemsSource != null)
                        {
                            grid_zyry.ItemsSource = null;
                        }
                        grid_zyry.ItemsSource = l_zyry;
                    }
                    // Only the first selected row is edited.
                    break;
                }
            }
            catch (Exception ex)
            {

            }
        }

        //人员导出
        private void bbtnExportRY_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            // Passes the rygkb table name and connection string to DataTranLib's Exporter.
            new DataTranLib.Exporter(DatabaseHelper.DBConfig.ConString).Export("RYGKB");
        }

        //人员导入
        private void bbtnImportRY_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            new DataTranLib.Importer(DatabaseHelper.DBConfig.ConString).Import("RYGKB");
        }

        //计划单导出
        private void bbtnExportJRJXS_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            // Plan export covers two tables, ZYB and ZYXB, passed as a list.
            new DataTranLib.Exporter(DatabaseHelper.DBConfig.ConString).Export("ZYB,ZYXB".Split(',').ToList());

        }

        //计划单导入
        private void bbtnImportJRJXS_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            // Plan import takes the same two-table list as the export.
            new DataTranLib.Importer(DatabaseHelper.DBConfig.ConString).Import("ZYB,ZYXB".Split(',').ToList());
        }

        #region 历史纪录
        private void btnTestAlarm_Click(object sender, RoutedEventArgs e)
        {
            AlarmHelper.TestGateAlarmer();
        }

        private void grdHistory_Reload(object sender, RoutedEventArgs e)
        {
            try
            {
                // Removes '-' and '/' from the picked date, so yyyy-MM-dd becomes yyyyMMdd before
                // it is compared with rq.
                string date = edtDate.EditValue.ToString().Replace("-","").Replace("/", "");
                // Maps sfhf and sfbj of 1 to 是 and anything else to 否, and zt 0, 1 and 2 to their
                // labels with an empty label for other values. Rows come newest first.
                string strSQL = $@"select ID, rq, DATE_FORMAT(jrsj, '%Y-%m-%d %H:%i:%s') jrsj, DirName, zybh, czId, sfhf, sfbj, zt, case when sfhf=1 then '是' else '否' end sfhf_name, case when sfbj=1 then '是' else '否' end sfbj_name, 
    case when zt=0 then '创建' when zt=1 then '录像中' when zt=2 then '录像结束' else '' end zt_name, detail from zy_log where czId={AppState.StationId} and rq='{Esc(date)}' order by id desc";
                grdHistory.ItemsSource = DatabaseHelper.DBAPI.Query(strSQL);
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("grdHistory_Reload()", ex.Message);
            }
        }

        private void grdHistory_SelectionChanged(object sender, DevExpress.Xpf.Grid.GridSelectionChangedEventArgs e)
        {
            // Clears the detail controls before filling them from the new selection. The reset is
            // skipped while txtDetail is null.
            if (txtDetail != null)
            {
                txtZYBH.Text = "";
                txtDetail.Text = "";
                lstImages.ItemsSource = null;
                btnPlayGateVideo.CommandParameter = "";
                btnPlayGateVideo.IsEnabled = false;
                btnShowZYD.IsEnabled = false;
                meFace.Source = null;
            }
            if (grdHistory.GetSelectedRowHandles().Length > 0)
            {
                int rowHandle = grdHistory.GetSelectedRowHandles()[0];
                txtZYBH.Text = (grdHistory.GetCellValue(rowHandle, "zybh")).ToString();
                // The plan sheet button is enabled only when the row has a plan number.
                btnShowZYD.IsEnabled = (!string.IsNullOrEmpty(txtZYBH.Text));
                txtDetail.Text = (grdHistory.GetCellValue(rowHandle, "detail")).ToString();
                // Pictures and video are looked up in a folder under pic, relative to the working
                // directory, named by the row's DirName.
                string dirPath = $".\\pic\\{grdHistory.GetCellValue(rowHandle, "DirName")}";
                if (Directory.Exists(dirPath))
                {
                    List<ListboxItem> list = new List<ListboxItem>();
                    // Only .jpg files are listed. Each item carries the file name and the full
                    // path.
                    foreach (string file in Directory.GetFiles(dirPath, "*.jpg"))
                    {
                        list.Add(new ListboxItem(Path.GetFileName(file), Path.GetFullPath(file)));
                    }
                    lstImages.ItemsSource = list;
                    // A file named 0.mp4 in the same folder enables playback, and its path is kept
                    // in the button's CommandParameter.
                    string videoFile = $"{dirPath}\\0.mp4";
                    if (File.Exists(videoFile))
                    {
                        btnPlayGateVideo.CommandParameter = videoFile;
                        btnPlayGateVideo.IsEnabled = true;
                    }
                }
            }
        }

        private void DateChanged_Click(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {
                // A "next" parameter moves the date forward one day, and any other value moves it
                // back one day.
                bool isNext = e.Item.CommandParameter.ToString() == "next";
                var edtdate = e.Item.CommandTarget as DevExpress.Xpf.Bars.BarEditItem;
                DateTime dt = Convert.ToDateTime(edtdate.EditValue);
                edtdate.EditValue = dt.AddDays(isNext ? 1 : -1).ToString("yyyy-MM-dd");
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("DateChanged_Executed()", ex.Message);
            }
        }

        private void lstImages_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // With no selection, imgFile is null and File.Exists returns false, so the preview is
            // cleared.
            string imgFile = lstImages.SelectedValue?.ToString();
            if (File.Exists(imgFile))
            {
                meFace.Source = new Uri(imgFile);
            }
            else
            {
                meFace.Source = null;
            }
        }

        private void btnPlayGateVideo_Click(object sender, RoutedEventArgs e)
        {
            // The PlayerPath app setting names an external player. When that file exists, the
            // video is handed to it.
            string vplayer = ConfigurationManager.AppSettings["PlayerPath"];
            string vFile = btnPlayGateVideo.CommandParameter.ToString();
            if (File.Exists(vFile))
            {
                if (File.Exists(vplayer))
                {
                    CameraCommands.RunExe(vplayer, vFile);
                }
                else
                {
                    // Otherwise the shell opens the video with the program associated with .mp4.
                    Process.Start(new ProcessStartInfo(vFile) { UseShellExecute = true });                    
                }
            }
            else
            {
                CameraCommands.ShowError("找不到录像文件.");
            }
        }

        private void btnShowZYD_Click(object sender, RoutedEventArgs e)
        {
            if (txtZYBH.Text != "")
            {
                // Opens the plan sheet dialog for the plan number of the selected history row.
                new Frm_ZYD(txtZYBH.Text).ShowDialog();
            }
        }
        #endregion
    }
}
