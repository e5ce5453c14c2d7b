/*
 * Maintains two kinds of records in MySQL for the station held in pub.u_cz: rygkb rows with an
 * optional image, and zyb rows whose child rows live in zyxb and are staged in l_zyry. The grids
 * are filled by LoadData and LoadData_zy on background threads, which pass the DataTable to the UI
 * thread through the Dispatcher. Clicking a grid row copies its cells into the edit boxes and sets
 * sel_index or zy_sel_index, and that index later decides whether saving issues an UPDATE or an
 * INSERT. Init and zy_Init set these indexes back to -1. Saving a zyb record sends the main row
 * and one statement per l_zyry entry as a single transactionOp batch, then updates the shared
 * pub.l_zysj list through UpdateZYSJ.
 */
using DevExpress.Xpf.Editors;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;

namespace fenriFen.RYGK
{
    /// <summary>
    /// Page_rygk.xaml 的交互逻辑
    /// </summary>
    public partial class Page_rygk : System.Windows.Controls.Page
    {
        //sel_index:用来判断是否更新还是保存
        private int sel_index = -1;
        /// <summary>
        /// Rows staged for grid_zyry. Entries loaded by Load_zyry carry their database ID, and
        /// zyButton_Click updates those by ID. Entries whose ID is an empty string are inserted as
        /// new zyxb rows.
        /// </summary>
        List<zyry> l_zyry = new List<zyry>();
        /// <summary>
        /// Mirrors sel_index for zyb records. -1 means the next save inserts, and a value above
        /// zero is the zyb ID that the next save updates or that delete removes.
        /// </summary>
        private int zy_sel_index = -1;
        public Page_rygk()
        {
            InitializeComponent();
            // The default start is one hour ahead and the end four hours ahead, so the default
            // start passes the "start must be after now" check in zyButton_Click if the form is
            // saved within that hour. For example, a page opened at 09:15:00 shows 10:15:00 to
            // 13:15:00. The format yields the 19-character shape that LoadData_zy reads back with
            // left(...,19).
            qssj.DateTimeStr = DateTime.Now.AddHours(1).ToString("yyyy-MM-dd HH:mm:ss");
            zzsj.DateTimeStr = DateTime.Now.AddHours(4).ToString("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// Toolbar handler that switches the rygkb form back to new-record mode.
        /// </summary>
        private void BarButtonItem_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {
                Init();
            }
            catch
            {
            }
        }

        /// <summary>
        /// 作业计划新建参数设置
        /// </summary>
        private void zy_Init()
        {
            try
            {
                // Resetting to -1 makes the next zyButton_Click build an INSERT instead of an
                // UPDATE.
                zy_sel_index = -1;
                title_zy.Header = "新增";
                // Uses the same +1h/+4h defaults as the constructor, so the start-time check
                // passes again for a fresh record.
                qssj.DateTimeStr = DateTime.Now.AddHours(1).ToString("yyyy-MM-dd HH:mm:ss");
                zzsj.DateTimeStr = DateTime.Now.AddHours(4).ToString("yyyy-MM-dd HH:mm:ss");
                t_zyxm.Text = "";
                t_zynr.Text = "";
                t_zydw.Text = "";
                t_aqxy.Text = "";
                t_zyfzr.Text = "";
                t_lxdh.Text = "";
                t_cjshr.Text = "";
                t_xcphr.Text = "";
                t_zhphr.Text = "";
                // The fill-in time defaults to now and is saved as typed, including on updates.
                t_tbsj.Text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                t_zy_bz.Text = "";
                // Every new record gets a fresh value from comm.GetGuid. Child rows are linked to
                // their parent through this value.
                t_zybh.Text = comm.GetGuid();
                // A new list instance is created instead of calling Clear, so rows from a
                // previously edited record are not carried into the new one. grid_zyry is rebound
                // to this new instance.
                l_zyry = new List<zyry>();
                grid_zyry.ItemsSource = l_zyry;
            }
            catch
            {
            }
        }

        /// <summary>
        /// 新建参数设置
        /// </summary>
        private void Init()
        {
            try
            {
                title.Header = "新增";
                // With sel_index at -1, Button_Click_1 inserts instead of updating.
                sel_index = -1;
                t_ryxm.Text = "";
                t_rybh.Text = "";
                t_rylx.Text = "";
                t_ryzw.Text = "";
                t_ssbm.Text = "";
                t_bz.Text = "";
                // Clearing the image means a save without picking a photo writes a null rytx.
                img.Source = null;
            }
            catch
            {
            }
        }

        private void BarButtonItem_ItemClick_1(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {
                string ryxm = "";
                // The previous selection is kept so that cancelling the confirmation restores it.
                int prev_index = sel_index;
                // Only the first selected row is used, because the loop breaks after one pass.
                // With no selection, sel_index keeps whatever row was clicked last, and that row
                // becomes the delete target.
                int[] rowHandle = grid.GetSelectedRowHandles();
                //取选中的rowhandle，然后取得对应列的文本
                foreach (var item in rowHandle)
                {
                    sel_index = Convert.ToInt32(grid.GetCellValue(item, "ID").ToString().Trim());
                    ryxm = grid.GetCellValue(item, "ryxm").ToString().Trim();
                    break;
                }
                // IDs start above zero, so -1 (new-record mode) skips the delete entirely.
                if (sel_index > 0)
                {
                    if (comm.ShowAsk("是否删除用户： " + ryxm + "？", "删除警告"))
                    {
                        int result = -1;
                        // Only a result above zero is treated as a successful delete. Any other
                        // value leaves the form and grid unchanged.
                        result = DB_Con.DBAPI.ExecuteSQL("delete from rygkb where ID = " + sel_index + "");
                        if (result > 0)
                        {
                            comm.saveLog(1, "删除用户数据", "rygkb", "删除用户数据" + sel_index + "", 0);
                            // The deleted row can no longer be edited, so the form drops back to
                            // new-record mode before the list reloads.
                            Init();
                            // The reload runs on a background thread so the UI stays responsive,
                            // and LoadData marshals its result back to the UI thread.
                            Thread th = new Thread(LoadData);
                            th.IsBackground = true;
                            th.Start();
                        }
                    }
                    else
                    {
                        sel_index = prev_index;
                    }
                }
            }
            catch
            {
            }
        }

        //加载数据
        void LoadData()
        {
            try
            {
                // The image column rytx is left out of the list query. grid_MouseDown fetches it
                // per row through LoadImage. Only rows whose czId matches pub.u_cz are listed.
                MySql.Data.MySqlClient.MySqlDataAdapter ada = new MySql.Data.MySqlClient.MySqlDataAdapter("select ID,ryxm,rylx,rybh,ssbm,bz,ryzw from rygkb where czId = " + pub.u_cz + " ORDER BY ID", DB_Con.DBConfig.ConString);
                DataTable dt = new DataTable();
                ada.Fill(dt);
                // The method runs on a worker thread, so the grid can only be bound through the
                // Dispatcher. Invoke blocks until the binding has run.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    grid.ItemsSource = dt;
                }));
                dt.Dispose();
                ada.Dispose();
            }
            catch
            {
            }
        }

        void LoadData_zy()
        {
            try
            {
                // CONCAT joins start and end into one zysj column, "start至end", and left(...,19)
                // keeps the first 19 characters, which is the length of yyyy-MM-dd HH:mm:ss.
                // grid_zy_MouseDown splits this text on '至' to refill both pickers, so this column
                // shape and that split must stay in step.
                MySql.Data.MySqlClient.MySqlDataAdapter ada = new MySql.Data.MySqlClient.MySqlDataAdapter("select ID,zyxm,CONCAT(left(qssj,19),'至',left(zzsj,19)) as zysj,zynr,bz,zydw,aqxy,zyfzr,lxdh,cjshr,xcphr,zhspr,zybh,tbsj from zyb where czId = " + pub.u_cz + " ORDER BY ID", DB_Con.DBConfig.ConString);
                DataTable dt = new DataTable();
                ada.Fill(dt);
                // Same UI-thread hand-off as in LoadData, here for grid_zy.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    grid_zy.ItemsSource = dt;
                }));
                dt.Dispose();
                ada.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Both lists load on separate background threads. Their completion order is not fixed.
        /// </summary>
        private void Page_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            Thread th = new Thread(LoadData);
            th.IsBackground = true;
            th.Start();
            th = new Thread(LoadData_zy);
            th.IsBackground = true;
            th.Start();
        }

        private void grid_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // Only the first selected row is read. Its ID becomes sel_index, so a later
                // Button_Click_1 updates that row.
                int[] rowHandle = grid.GetSelectedRowHandles();
                //取选中的rowhandle，然后取得对应列的文本
                foreach (var item in rowHandle)
                {
                    sel_index = Convert.ToInt32(grid.GetCellValue(item, "ID").ToString().Trim());
                    t_rybh.Text = grid.GetCellValue(item, "rybh").ToString().Trim();
                    t_ryxm.Text = grid.GetCellValue(item, "ryxm").ToString().Trim();
                    t_rylx.Text = grid.GetCellValue(item, "rylx").ToString().Trim();
                    t_ryzw.Text = grid.GetCellValue(item, "ryzw").ToString().Trim();
                    t_ssbm.Text = grid.GetCellValue(item, "ssbm").ToString().Trim();
                    t_bz.Text = grid.GetCellValue(item, "bz").ToString().Trim();
                    title.Header = "编辑";
                    // The image is not part of the grid data, so it is fetched on its own, keyed
                    // by the same ID.
                    LoadImage(sel_index);
                    break;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// 查询照片
        /// </summary>
        private void LoadImage(int ID)
        {
            try
            {
                byte[] bytes = null;
                using (MySql.Data.MySqlClient.MySqlConnection sqlCon = new MySql.Data.MySqlClient.MySqlConnection(DB_Con.DBConfig.ConString))
                {
                    // The query is limited to the current pub.u_cz as well as the ID.
                    MySql.Data.MySqlClient.MySqlDataReader sdr = DB_Con.DBAPI.GetDataReader(sqlCon, "select rytx from rygkb where ID = " + ID + " and czId = " + pub.u_cz + "");
                    // When no row matches, img.Source is left as it was, so the previous image
                    // stays on screen.
                    if (sdr.HasRows)
                    {
                        sdr.Read();
                        // The "as" cast yields null for a database NULL, and that clears the image
                        // below.
                        bytes = sdr["rytx"] as byte[];
                        if (bytes == null)
                        {
                            img.Source = null;
                        }
                        else
                        {
                            System.IO.MemoryStream ms = new System.IO.MemoryStream(bytes);
                            img.Source = comm.ToBitmapImage(ms);
                            ms.Close();
                        }
                    }
                    sdr.Close();
                }
            }
            catch
            {
            }
        }

        private void Button_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                //OpenFileDialog:用于显示选择文件/文件夹对话框，ColorDialog用于显示颜色选择对话框，FontDialog: 用于显示选择字体对话框...
                System.Windows.Forms.OpenFileDialog fileDialog = new System.Windows.Forms.OpenFileDialog() { Filter = "图像文件|*.jpg;*.png;*.jpeg;*.bmp;*.gif" };
                // The WinForms dialog is used from this WPF page. Nothing happens unless the user
                // confirms a file.
                if (fileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // The file must pass comm.IsFaceImg before its bytes are read. A rejected file
                    // leaves the current image in place.
                    if (comm.IsFaceImg(fileDialog.FileName))
                    {
                        byte[] bytes = null;
                        bytes = comm.FileContent(fileDialog.FileName);
                        // 2097152 is 2 × 1024 × 1024 bytes. A file of exactly 2097152 bytes is
                        // accepted, and 2097153 bytes is rejected.
                        if (bytes.Length > 2097152)
                        {
                            comm.ShowError("图片大小不能超过2M。");
                        }
                        else
                        {
                            if (bytes != null)
                            {
                                // The picked image is only shown in img here. Button_Click_1 reads
                                // it back from img.Source and converts it to bytes when saving.
                                System.IO.MemoryStream ms = new System.IO.MemoryStream(bytes);
                                img.Source = comm.ToBitmapImage(ms);
                            }
                        }
                    }
                    else
                    {
                        comm.ShowError("该图片未能检测到人脸特征。");
                    }
                }
            }
            catch 
            {
            }

        }

        /// <summary>
        /// Saves the rygkb form: it updates the row in sel_index when that is above zero, otherwise
        /// it inserts a new row.
        /// </summary>
        private void Button_Click_1(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // Required fields are checked in this order, and the first empty one stops the
                // save and takes focus. t_bz and the image are optional.
                if (t_ryxm.Text.Trim() == "")
                {
                    comm.ShowError("请输入人员姓名！");
                    t_ryxm.Focus();
                    return;
                }
                if (t_rylx.Text.Trim() == "")
                {
                    comm.ShowError("请输入人员类型！");
                    t_rylx.Focus();
                    return;
                }
                if (t_rybh.Text.Trim() == "")
                {
                    comm.ShowError("请输入人员编号！");
                    t_rybh.Focus();
                    return;
                }
                if (t_ryzw.Text.Trim() == "")
                {
                    comm.ShowError("请输入人员职务！");
                    t_ryzw.Focus();
                    return;
                }
                if (t_ssbm.Text.Trim() == "")
                {
                    comm.ShowError("请输入人员所属部门！");
                    t_ssbm.Focus();
                    return;
                }
                System.Windows.Media.Imaging.BitmapImage bitmap=null;
                byte[] img_data = null;
                // With no image shown, img_data stays null and is saved as null in rytx,
                // overwriting any stored image on update.
                if (img.Source != null)
                {
                    bitmap= img.Source as System.Windows.Media.Imaging.BitmapImage;
                    img_data= comm.BitmapImageToByte(bitmap);
                }
                int result = -1;
                // sel_index is only set above zero by clicking a grid row, so a value above zero
                // means editing an existing row.
                if (sel_index > 0)
                {
                    using (MySql.Data.MySqlClient.MySqlConnection sqlCon = new MySql.Data.MySqlClient.MySqlConnection(DB_Con.DBConfig.ConString))
                    {
                        sqlCon.Open();
                        // The text values go in as parameters. The row is matched by sel_index and
                        // pub.u_cz, so a row of another czId is never updated.
                        MySql.Data.MySqlClient.MySqlCommand sqlCmd = new MySql.Data.MySqlClient.MySqlCommand("update rygkb set rytx = @image,ryxm = @ryxm,rylx = @rylx,rybh = @rybh,ryzw = @ryzw,ssbm = @ssbm,bz = @bz where ID = " + sel_index + " and czId = " + pub.u_cz + "", sqlCon);
                        sqlCmd.Parameters.AddWithValue("@image", img_data);
                        sqlCmd.Parameters.AddWithValue("@ryxm", t_ryxm.Text.Trim());
                        sqlCmd.Parameters.AddWithValue("@rylx", t_rylx.Text.Trim());
                        sqlCmd.Parameters.AddWithValue("@rybh", t_rybh.Text.Trim());
                        sqlCmd.Parameters.AddWithValue("@ryzw", t_ryzw.Text.Trim());
                        sqlCmd.Parameters.AddWithValue("@ssbm", t_ssbm.Text.Trim());
                        sqlCmd.Parameters.AddWithValue("@bz", t_bz.Text.Trim());
                        result = sqlCmd.ExecuteNonQuery();
                        sqlCon.Close();
                        sqlCon.Dispose();
                    }
                }
                else
                {
                    using (MySql.Data.MySqlClient.MySqlConnection sqlCon = new MySql.Data.MySqlClient.MySqlConnection(DB_Con.DBConfig.ConString))
                    {
                        sqlCon.Open();
                        // czId is taken from pub.u_cz so that the new row appears in LoadData's
                        // filtered list.
                        MySql.Data.MySqlClient.MySqlCommand sqlCmd = new MySql.Data.MySqlClient.MySqlCommand("INSERT INTO rygkb (rytx,czId,ryxm,rylx,rybh,ryzw,ssbm,bz) Values (@image," + pub.u_cz + ",@ryxm,@rylx,@rybh,@ryzw,@ssbm,@bz)", sqlCon);
                        sqlCmd.Parameters.AddWithValue("@image", img_data);
                        sqlCmd.Parameters.AddWithValue("@ryxm", t_ryxm.Text.Trim());
                        sqlCmd.Parameters.AddWithValue("@rylx", t_rylx.Text.Trim());
                        sqlCmd.Parameters.AddWithValue("@rybh", t_rybh.Text.Trim());
                        sqlCmd.Parameters.AddWithValue("@ryzw", t_ryzw.Text.Trim());
                        sqlCmd.Parameters.AddWithValue("@ssbm", t_ssbm.Text.Trim());
                        sqlCmd.Parameters.AddWithValue("@bz", t_bz.Text.Trim());
                        result = sqlCmd.ExecuteNonQuery();
                        sqlCon.Close();
                        sqlCon.Dispose();
                    }
                }
                // ExecuteNonQuery returns the affected row count, so an UPDATE that matched no row
                // returns 0 and still reports success. Only a negative value reaches the error
                // branch.
                if (result >= 0)
                {
                    string memo = "";
                    // sel_index must be read here, before Init resets it, to pick the edit or add
                    // wording for the monitor message and log.
                    if (sel_index > 0)
                    {
                        Monitor.MonitorCenter("用户" + pub.u_name + "编辑人员管控数据保存成功");
                        memo = "编辑人员管控数据" + result;
                    }
                    else
                    {
                        Monitor.MonitorCenter("用户" + pub.u_name + "新增人员管控数据保存成功");
                        memo = "新增人员管控数据";
                    }
                    comm.ShowWarning("保存成功！");
                    comm.saveLog(1, "人员管控数据保存", "rygkb", memo, 0);
                    // The form is reset first and then the list is reloaded, so the grid shows the
                    // saved values.
                    Init();
                    Thread th = new Thread(LoadData);
                    th.IsBackground = true;
                    th.Start();
                }
                else
                {
                    comm.ShowError("保存失败，请与管理员联系！");
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Saves a zyb record and all of its staged child rows in one transaction, then syncs
        /// pub.l_zysj.
        /// </summary>
        private void zyButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // The checks run in field order, and the first failure returns with focus on that
                // control. t_zy_bz is the only optional text field.
                if (t_zybh.Text.Trim() == "")
                {
                    comm.ShowError("请输入作业编号！");
                    t_zybh.Focus();
                    return;
                }
                if (t_zyxm.Text.Trim() == "")
                {
                    comm.ShowError("请输入作业项目名称！");
                    t_zyxm.Focus();
                    return;
                }
                if (qssj.DateTimeStr.Trim() == "")
                {
                    comm.ShowError("请输入作业开始时间！");
                    qssj.Focus();
                    return;
                }
                // The start is compared with the clock at click time. This check also applies when
                // editing an existing record, so a record whose start has already passed cannot be
                // saved again without moving its start forward.
                if (Convert.ToDateTime(qssj.DateTimeStr) < DateTime.Now)
                {
                    comm.ShowError("作业开始时间必须大于现在时间！");
                    qssj.Focus();
                    return;
                }
                if (zzsj.DateTimeStr.Trim() == "")
                {
                    comm.ShowError("请输入作业结束时间！");
                    zzsj.Focus();
                    return;
                }
                // An end earlier than the start is rejected, but an end equal to the start passes.
                // For example, 10:00:00 to 10:00:00 is accepted.
                if (Convert.ToDateTime(zzsj.DateTimeStr) < Convert.ToDateTime(qssj.DateTimeStr))
                {
                    comm.ShowError("作业结束时间必须大于作业开始时间！");
                    zzsj.Focus();
                    return;
                }
                if (t_zynr.Text.Trim() == "")
                {
                    comm.ShowError("请输入作业内容！");
                    t_zynr.Focus();
                    return;
                }
                if (t_zydw.Text.Trim() == "")
                {
                    comm.ShowError("请输入作业单位！");
                    t_zydw.Focus();
                    return;
                }
                if (t_aqxy.Text.Trim() == "")
                {
                    comm.ShowError("请输入安全协议！");
                    t_aqxy.Focus();
                    return;
                }
                if (t_zyfzr.Text.Trim() == "")
                {
                    comm.ShowError("请输入作业负责人！");
                    t_zyfzr.Focus();
                    return;
                }
                if (t_lxdh.Text.Trim() == "")
                {
                    comm.ShowError("请输入作业负责人联系电话！");
                    t_lxdh.Focus();
                    return;
                }
                if (t_cjshr.Text.Trim() == "")
                {
                    comm.ShowError("请输入车间审核人！");
                    t_cjshr.Focus();
                    return;
                }
                if (t_xcphr.Text.Trim() == "")
                {
                    comm.ShowError("请输入现场配合人！");
                    t_xcphr.Focus();
                    return;
                }
                if (t_zhphr.Text.Trim() == "")
                {
                    comm.ShowError("请输入调度审批人！");
                    t_zhphr.Focus();
                    return;
                }

                // At least one staged child row is required, whether the list is null or empty.
                if (l_zyry == null)
                {
                    comm.ShowError("请输入作业人员信息！");
                    return;
                }
                if (l_zyry.Count == 0)
                {
                    comm.ShowError("请输入作业人员信息！");
                    return;
                }
                List<string> sqlList = new List<string>();
                // The trimmed zybh is captured once and used for every child row and for
                // UpdateZYSJ, so every row in the batch shares the same key.
                string zybh = t_zybh.Text.Trim();
                //保存作业数据
                if (zy_sel_index > 0)
                {
                    // The existing zyb row is matched by zy_sel_index and pub.u_cz. Each text
                    // value goes through Esc before being placed in single quotes.
                    sqlList.Add("update zyb set zybh = '" + Esc(t_zybh.Text.Trim()) + "',zyxm = '" + Esc(t_zyxm.Text.Trim()) + "',qssj = '" + Esc(qssj.DateTimeStr.Trim()) + "',zzsj = '" + Esc(zzsj.DateTimeStr.Trim()) + "',zynr = '" + Esc(t_zynr.Text.Trim()) + "',zydw = '" + Esc(t_zydw.Text.Trim()) + "',aqxy = '" + Esc(t_aqxy.Text.Trim()) + "',zyfzr = '" + Esc(t_zyfzr.Text.Trim()) + "',lxdh = '" + Esc(t_lxdh.Text.Trim()) + "',cjshr = '" + Esc(t_cjshr.Text.Trim()) + "',xcphr = '" + Esc(t_xcphr.Text.Trim()) + "',zhspr = '" + Esc(t_zhphr.Text.Trim()) + "',bz = '" + Esc(t_zy_bz.Text.Trim()) + "',tbsj = '" + Esc(t_tbsj.Text.Trim()) + "' where id = " + zy_sel_index + " and czId = " + pub.u_cz ?? ""); 
                }
                else
                {
                    // Column order here differs from the UPDATE: xcphr comes before cjshr, and the
                    // values follow that same order.
                    sqlList.Add("INSERT INTO zyb (zybh,zyxm,qssj,zzsj,zynr,zydw,aqxy,zyfzr,lxdh,xcphr,cjshr,zhspr,bz,tbsj,czId) VALUES ('" + Esc(t_zybh.Text.Trim()) + "','" + Esc(t_zyxm.Text.Trim()) + "','" + Esc(qssj.DateTimeStr.Trim()) + "','" + Esc(zzsj.DateTimeStr.Trim()) + "','" + Esc(t_zynr.Text.Trim()) + "','" + Esc(t_zydw.Text.Trim()) + "','" + Esc(t_aqxy.Text.Trim()) + "','" + Esc(t_zyfzr.Text.Trim()) + "','" + Esc(t_lxdh.Text.Trim()) + "','" + Esc(t_xcphr.Text.Trim()) + "','" + Esc(t_cjshr.Text.Trim()) + "','" + Esc(t_zhphr.Text.Trim()) + "','" + Esc(t_zy_bz.Text.Trim()) + "','" + Esc(t_tbsj.Text.Trim()) + "',"+pub.u_cz+")");
                }
                //保存作业人员信息
                for (int i = 0; i < l_zyry.Count; i++)
                {
                    // An empty ID marks a row added in this session through the add dialog, so it
                    // is inserted under zybh. Rows loaded from the database are updated by their
                    // ID.
                    if(l_zyry[i].ID == "")
                    {
                        // The zyry.zybh property is written to the zyzbh column, while the parent
                        // key comes from the local zybh.
                        sqlList.Add("INSERT INTO zyxb (zybh,ryxm,sfzh,sgz,zyzbh,czId) VALUES ('" + Esc(zybh) + "','" + Esc(l_zyry[i].ryxm) + "','" + Esc(l_zyry[i].sfzh) + "','" + Esc(l_zyry[i].zy_sgz) + "','" + Esc(l_zyry[i].zybh) + "'," + pub.u_cz + ")");//作业数据XB表
                    }
                    else
                    {
                        sqlList.Add("update zyxb set ryxm = '" + Esc(l_zyry[i].ryxm) + "',sfzh = '" + Esc(l_zyry[i].sfzh) + "',sgz = '" + Esc(l_zyry[i].zy_sgz) + "',zyzbh = '" + Esc(l_zyry[i].zybh) + "' where ID = '"+ Esc(l_zyry[i].ID) + "' and czId = "+ pub.u_cz +"");//作业数据XB表
                    }
                }
                // The main statement is always added above, so this batch is never empty here.
                if (sqlList.Count > 0)
                {
                    bool re = false;
                    // transactionOp receives the whole batch together. Success is reported only
                    // when it returns true.
                    re = DB_Con.DBAPI.transactionOp(sqlList);
                    if (re)
                    {
                        string memo = "";
                        // zy_sel_index must still hold the edited ID here, because zy_Init below
                        // resets it.
                        if (zy_sel_index > 0)
                        {
                            Monitor.MonitorCenter("用户" + pub.u_name + "编辑作业计划数据保存成功");
                            memo = "编辑" + zy_sel_index + "作业计划数据保存";
                        }
                        else
                        {
                            Monitor.MonitorCenter("用户" + pub.u_name + "新增作业计划数据保存成功");
                            memo = "新增作业计划数据保存";
                        }
                        comm.ShowWarning("保存成功！");
                        comm.saveLog(1, "作业计划保存", "zyb", memo, 0);
                        // This must run before zy_Init, because it reads the current qssj and zzsj
                        // text, which zy_Init overwrites with defaults.
                        UpdateZYSJ(zybh,qssj.DateTimeStr, zzsj.DateTimeStr, "edit");
                        zy_Init();
                        Thread th = new Thread(LoadData_zy);
                        th.IsBackground = true;
                        th.Start();
                    }
                    else
                    {
                        comm.ShowError("保存失败，请与管理员联系！");
                    }
                }
            }
            catch 
            {
            }
        }
        /// <summary>
        /// 更新项目作业缓存数据
        /// </summary>
        /// <param name="zybh"></param>
        /// <param name="qssj"></param>
        /// <param name="zzsj"></param>
        /// <param name="type"></param>
        void UpdateZYSJ(string zybh,string qssj,string zzsj,string type)
        { 
             // Keeps pub.l_zysj in step with saved records: "del" removes the entry for zybh, and
             // any other type updates its times or appends a new entry. On a match the list is
             // re-sorted by dt_qssj.
             try
            {
                if (pub.l_zysj.Count > 0)
                {
                    bool exists = false;
                    // The search stops at the first entry whose zybh matches.
                    for (int i = 0; i < pub.l_zysj.Count; i++)
                    {
                        if (pub.l_zysj[i].zybh == zybh)
                        {
                            if(type =="del")
                            {
                                // Removing inside the loop is only done because the break that
                                // follows ends the iteration right away.
                                pub.l_zysj.RemoveAt(i);
                            }
                            else
                            {
                                pub.l_zysj[i].dt_qssj = Convert.ToDateTime(qssj);
                                pub.l_zysj[i].dt_zzsj = Convert.ToDateTime(zzsj);
                            }
                            // OrderBy builds a new sorted list and assigns it back to pub.l_zysj.
                            // For example, start times 14:00, 09:00 and 11:00 end up as 09:00,
                            // 11:00, 14:00.
                            pub.l_zysj = pub.l_zysj.OrderBy(X => X.dt_qssj).ToList();
                            exists = true;
                            break;
                        }
                        else
                        {
                            // This is reset on every non-matching pass, but only the value after
                            // the loop (or after the break) matters.
                            exists = false;
                        }
                    }
                    if (!exists)
                    {
                        // A "del" for an unknown zybh does nothing. The delete path passes empty
                        // time strings, and those are never converted because this branch is
                        // skipped.
                        if(type != "del")
                        {
                            //没有此条数据，新增
                            zysj sj = new zysj();
                            sj.zybh = zybh;
                            sj.dt_qssj = Convert.ToDateTime(qssj);
                            sj.dt_zzsj = Convert.ToDateTime(zzsj);
                            pub.l_zysj.Add(sj);
                        }

                    }
                }
                else
                {
                    // An empty list cannot contain the zybh, so any type other than "del" appends
                    // directly.
                    if (type != "del")
                    {
                        //没有此条数据，新增
                        zysj sj = new zysj();
                        sj.zybh = zybh;
                        sj.dt_qssj = Convert.ToDateTime(qssj);
                        sj.dt_zzsj = Convert.ToDateTime(zzsj);
                        pub.l_zysj.Add(sj);
                    }
                }
            }
            catch
            {
            }
    }


        /// <summary>
        /// Toolbar handler that puts the zyb form into new-record mode.
        /// </summary>
        private void BarButtonItem_ItemClick_2(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            zy_Init();
        }

        private void BarButtonItem_ItemClick_3(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {
                string zybh = "";
                // The prior zy_sel_index is kept so that cancelling restores it.
                int prev_index = zy_sel_index;
                // The first selected row supplies both the ID and the zybh. With no selection, the
                // last clicked ID remains the target.
                int[] rowHandle = grid_zy.GetSelectedRowHandles();
                //取选中的rowhandle，然后取得对应列的文本
                foreach (var item in rowHandle)
                {
                    zy_sel_index = Convert.ToInt32(grid_zy.GetCellValue(item, "ID").ToString().Trim());
                    zybh = grid_zy.GetCellValue(item, "zybh").ToString().Trim();
                    break;
                }
                if (zy_sel_index > 0)
                {
                    if (comm.ShowAsk("是否删除作业编号： " + zybh + "？", "删除警告"))
                    {
                        bool result = false;
                        List<string> sqlList = new List<string>();
                        // The parent row is removed by ID, and its child rows in zyxb are removed
                        // by zybh, both in one transaction.
                        sqlList.Add("delete from zyb where ID = " + zy_sel_index + "");
                        sqlList.Add("delete from zyxb where zybh = '" + Esc(zybh) + "'");
                        result = DB_Con.DBAPI.transactionOp(sqlList);
                        if (result)
                        {
                            comm.saveLog(1, "删除作业计划数据", "zyb", "删除作业计划数据" + zy_sel_index + "", 0);
                            zy_Init();
                            Thread th = new Thread(LoadData_zy);
                            th.IsBackground = true;
                            th.Start();
                            // The record is dropped from pub.l_zysj only after the database delete
                            // succeeds. Empty times are safe here because "del" never parses them.
                            UpdateZYSJ(zybh, "", "","del");
                        }
                    }
                    else
                    {
                        zy_sel_index = prev_index;
                    }
                }
            }
            catch
            {
            }

        }

        private void grid_zy_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                int[] rowHandle = grid_zy.GetSelectedRowHandles();
                //取选中的rowhandle，然后取得对应列的文本
                foreach (var item in rowHandle)
                {
                    // The selected row's ID switches zyButton_Click into update mode for that row.
                    zy_sel_index = Convert.ToInt32(grid_zy.GetCellValue(item, "ID").ToString().Trim());
                    t_zybh.Text = grid_zy.GetCellValue(item, "zybh").ToString().Trim();
                    t_zyxm.Text = grid_zy.GetCellValue(item, "zyxm").ToString().Trim();
                    //"zysj"
                    string sj = grid_zy.GetCellValue(item, "zysj").ToString().Trim();
                    // The zysj text from LoadData_zy has the form "start至end". Index 0 fills qssj
                    // and index 1 fills zzsj. Text without '至' makes index 1 out of range and ends
                    // the handler.
                    string[] arr_temp = sj.Split('至');
                    qssj.DateTimeStr = arr_temp[0];
                    zzsj.DateTimeStr = arr_temp[1];
                    t_zynr.Text = grid_zy.GetCellValue(item, "zynr").ToString().Trim();
                    t_zydw.Text = grid_zy.GetCellValue(item, "zydw").ToString().Trim();
                    t_aqxy.Text = grid_zy.GetCellValue(item, "aqxy").ToString().Trim();
                    t_zyfzr.Text = grid_zy.GetCellValue(item, "zyfzr").ToString().Trim();
                    t_lxdh.Text = grid_zy.GetCellValue(item, "lxdh").ToString().Trim();
                    t_cjshr.Text = grid_zy.GetCellValue(item, "cjshr").ToString().Trim();
                    t_xcphr.Text = grid_zy.GetCellValue(item, "xcphr").ToString().Trim();
                    t_zhphr.Text = grid_zy.GetCellValue(item, "zhspr").ToString().Trim();
                    t_tbsj.Text = grid_zy.GetCellValue(item, "tbsj").ToString().Trim();
                    t_zy_bz.Text = grid_zy.GetCellValue(item, "bz").ToString().Trim();
                    title_zy.Header = "编辑";
                    // The child rows are reloaded for this record, replacing whatever was staged
                    // before.
                    Load_zyry(grid_zy.GetCellValue(item, "zybh").ToString().Trim());
                    break;
                }
            }
            catch
            {
            }
        }

        private void Load_zyry(string zybh)
        {
            try
            {
                // The list is cleared in place, so the same instance stays bound to grid_zyry.
                if (l_zyry.Count > 0) l_zyry.Clear();
                using (MySql.Data.MySqlClient.MySqlConnection sqlCon = new MySql.Data.MySqlClient.MySqlConnection(DB_Con.DBConfig.ConString))
                {
                    // Child rows are matched by the parent zybh and the current pub.u_cz.
                    MySql.Data.MySqlClient.MySqlDataReader sdr = DB_Con.DBAPI.GetDataReader(sqlCon, "select ID,zybh,ryxm,sfzh,sgz,zyzbh from zyxb where zybh = '" + Esc(zybh) + "' and czId = "+ pub.u_cz +"");
                    if(sdr.HasRows)
                    {
                        while (sdr.Read())
                        {
                            zyry zy = new zyry();
                            // Loaded rows keep their database ID, so zyButton_Click updates them
                            // instead of inserting duplicates.
                            zy.ID = sdr["ID"].ToString().Trim();
                            zy.ryxm = sdr["ryxm"].ToString().Trim();
                            zy.sfzh = sdr["sfzh"].ToString().Trim();
                            // The zyzbh column maps to zyry.zybh, and the sgz column maps to
                            // zy_sgz. zyButton_Click writes them back the same way.
                            zy.zybh = sdr["zyzbh"].ToString().Trim();
                            zy.zy_sgz = sdr["sgz"].ToString().Trim();
                            l_zyry.Add(zy);
                        }
                    }
                    sdr.Close();
                    // A List does not raise change notifications, so the grid is rebound through
                    // null to show the new contents. When nothing was loaded, RefreshData redraws
                    // the now-empty list.
                    if (l_zyry.Count > 0)
                    {
                        if (grid_zyry.ItemsSource != null)
                        {
                            grid_zyry.ItemsSource = null;
                        }
                        grid_zyry.ItemsSource = l_zyry;
                    }
                    else
                    {
                        grid_zyry.RefreshData();
                    }
                }
            }
            catch
            {
            }
        }

        private void BarButtonItem_ItemClick_4(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {
                // Passing zy as null opens the dialog for a new row. Only a true result adds
                // windows.zy to the list.
                Frm_zyry_Edit windows = new Frm_zyry_Edit();
                windows.zy = null;
                bool? a = windows.ShowDialog();
                if (a == true)
                {
                    l_zyry.Add(windows.zy);
                    // The grid is refreshed when already bound, otherwise it is bound to l_zyry
                    // for the first time.
                    if (grid_zyry.ItemsSource != null)
                        grid_zyry.RefreshData();
                    else
                        grid_zyry.ItemsSource = l_zyry;
                }
            }
            catch
            {
            }
        }

        private void BarButtonItem_ItemClick_5(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {
                string ryxm = "";
                // index holds the grid row handle of the first selected row, and stays -1 when
                // nothing is selected.
                int index = -1;
                int[] rowHandle = grid_zyry.GetSelectedRowHandles();
                //取选中的rowhandle，然后取得对应列的文本
                foreach (var item in rowHandle)
                {
                    ryxm = grid_zyry.GetCellValue(item, "ryxm").ToString().Trim();
                    index = item;
                    break;
                }
                if (l_zyry.Count > 0)
                {
                    if (index >= 0)
                    {
                        if (comm.ShowAsk("是否删除作业人员： " + ryxm + "？", "删除警告"))
                        {
                            // A row with a database ID is deleted from zyxb at once, outside the
                            // save transaction. That removal stands even if the record is never
                            // saved. Rows without an ID exist only in l_zyry.
                            if (grid_zyry.GetCellValue(index, "ID").ToString().Trim() != "")
                            {
                                int ID = Convert.ToInt32(grid_zyry.GetCellValue(index, "ID").ToString().Trim());
                                DB_Con.DBAPI.ExecuteSQL("delete from zyxb where ID = " + ID + "");
                                comm.saveLog(1, "删除用户数据", "ryxb", "删除用户数据" + ID + "", 0);
                            }
                            // The grid row handle is mapped to its position in l_zyry.
                            l_zyry.RemoveAt(grid_zyry.GetRowListIndex(index));
                            // RefreshData redraws the grid after the in-place removal from the
                            // bound list.
                            grid_zyry.RefreshData();
                        }
                    }
                    else
                    {
                        comm.ShowError("找不到记录！");
                    }
                }
                else
                {
                    comm.ShowError("找不到记录！");
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Edits the first selected child row through the dialog, working on a copy built from the
        /// grid cells.
        /// </summary>
        private void BarButtonItem_ItemClick_6(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {
                int[] rowHandle = grid_zyry.GetSelectedRowHandles();
                //取选中的rowhandle，然后取得对应列的文本
                foreach (var item in rowHandle)
                {
                    // The dialog gets a copy, so cancelling leaves l_zyry untouched.
                    zyry zy = new zyry();
                    zy.ID = grid_zyry.GetCellValue(item, "ID").ToString().Trim();
                    zy.ryxm = grid_zyry.GetCellValue(item, "ryxm").ToString().Trim();
                    zy.sfzh = grid_zyry.GetCellValue(item, "sfzh").ToString().Trim();
                    zy.zybh = grid_zyry.GetCellValue(item, "zybh").ToString().Trim();
                    zy.zy_sgz = grid_zyry.GetCellValue(item, "zy_sgz").ToString().Trim();
                    Frm_zyry_Edit windows = new Frm_zyry_Edit();
                    windows.zy = zy;
                    bool? a = windows.ShowDialog();
                    if (a == true)
                    {
                        // The row handle is mapped to its list position, so the edited values land
                        // on the matching l_zyry entry even when grid and list order differ.
                        int listIndex = grid_zyry.GetRowListIndex(item);
                        l_zyry[listIndex].ID = windows.zy.ID;
                        l_zyry[listIndex].ryxm = windows.zy.ryxm;
                        l_zyry[listIndex].sfzh = windows.zy.sfzh;
                        l_zyry[listIndex].zybh = windows.zy.zybh;
                        l_zyry[listIndex].zy_sgz = windows.zy.zy_sgz;
                        // l_zyry is rebound through null because List changes are not observed by
                        // the grid.
                        if (grid_zyry.ItemsSource != null)
                            grid_zyry.ItemsSource = null;
                        grid_zyry.ItemsSource = l_zyry;
                    }
                    break;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// 转义SQL字符串中的特殊字符
        /// </summary>
        private static string Esc(string value)
        {
            // A null value becomes an empty string. Otherwise MySqlHelper.EscapeString escapes
            // quote and backslash characters, so the value can sit inside the single-quoted
            // literals that this page builds. For example, a'b becomes a\'b.
            return value == null ? "" : MySql.Data.MySqlClient.MySqlHelper.EscapeString(value);
        }
    }
}
