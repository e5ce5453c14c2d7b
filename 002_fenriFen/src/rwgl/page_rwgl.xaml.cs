/*
 * Manages inspection tasks for the station in AppState.StationId. A grid lists rwb rows, and
 * selecting one copies its fields into the edit form and loads its positions from rwxb. Two list
 * boxes split the station's jcdwb positions into available (l_wzb) and chosen (l_yxwzb); buttons
 * and double-clicks move items between them or reorder the chosen list. Saving writes the task and
 * one rwxb row per chosen position in a single transaction, then resets the form and reloads the
 * grid on a background thread. Sel_index holds the rwId being edited, and an empty value means
 * Save inserts a new task.
 */
using DevExpress.Xpf.Grid;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace fenriFen.rwgl
{
    /// <summary>
    /// Page_rwgl.xaml 的交互逻辑
    /// </summary>
    public partial class Page_rwgl : Page
    {
        /// <summary>
        /// Frame passed in by the host; bbtnRunTask_ItemClick navigates it to the execution page.
        /// </summary>
        System.Windows.Controls.Frame Main = null;
        /// <summary>
        /// rwId of the task being edited; Init sets it to "", and grid_SelectionChanged and
        /// bbtnDelete_ItemClick set it from the grid.
        /// </summary>
        private string Sel_index = "";
        private List<ListboxItem> l_lb = new List<ListboxItem>();
        public Page_rwgl(System.Windows.Controls.Frame Main1)
        {
            InitializeComponent();
            this.Main = Main1;
        }
        /// <summary>
        /// Puts the form into new-task mode: it clears the fields, sets the maker to the current
        /// user and reloads the position lists for an empty rwId. Unless rwxb holds rows with an
        /// empty rwId, every station position then lands in l_wzb.
        /// </summary>
        private void Init()
        {
            try
            {
                if (l_yxwzb.Items.Count > 0)
                    l_yxwzb.Items.Clear();
                t_rwmc.Text = "";
                t_zdr.Text = AppState.u_name;
                t_bz.Text = "";
                Sel_index = "";
                title.Header = "新增";
                if (grid_xb.ItemsSource != null)
                    grid_xb.ItemsSource = null;
                LoadData_xb("");
            }
            catch { }
        }
        //初始化页面
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // BeginInvoke queues LoadData to run on the UI thread after the Loaded handler
            // returns, instead of running it inside the handler.
            this.Dispatcher.BeginInvoke(new Action(LoadData));
        }
        private void LoadData()
        {
            LoadData_rwb();
        }
        //加载任务表
        private void LoadData_rwb()
        {
            try
            {
                // The query runs on the calling thread. This method is called both from the UI
                // thread and from background threads after save or delete, so the binding below
                // goes through Dispatcher.Invoke to reach the UI thread either way.
                MySql.Data.MySqlClient.MySqlDataAdapter mda = new MySql.Data.MySqlClient.MySqlDataAdapter("select ID,rwmc,zdr,zdsj,bz,rwId from rwb where czId = " + AppState.StationId + " Order by ID", DatabaseHelper.DBConfig.ConString);
                DataTable dt = new DataTable();
                mda.Fill(dt);
                this.Dispatcher.Invoke(new System.Action(delegate ()
                {
                    //绑定数据
                    this.grid.ItemsSource = dt;
                }));
                dt.Dispose();
                mda.Dispose();
            }
            catch { }
        }
        //新增
        private void bbtnAddNew_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {
                // Discards any edit in progress; nothing unsaved is kept.
                Init();
            }
            catch { }
        }
        //选择位置双击
        private void l_wzb_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Moves the selected available position to the end of the chosen list, so on save
                // it gets the highest xh. It is added to the target before it is removed from the
                // source.
                if (l_wzb.SelectedIndex > -1)
                {
                    l_yxwzb.Items.Add(l_wzb.Items[l_wzb.SelectedIndex]);
                    l_wzb.Items.Remove(l_wzb.Items[l_wzb.SelectedIndex]);
                }
            }
            catch { }
        }
        //左移
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (l_wzb.SelectedIndex > -1)
                {
                    l_yxwzb.Items.Add(l_wzb.Items[l_wzb.SelectedIndex]);
                    l_wzb.Items.Remove(l_wzb.Items[l_wzb.SelectedIndex]);
                }
            }
            catch { }
        }
        //右移
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            try
            {
                // A returned item goes to the end of l_wzb, not back to its earlier place.
                if (l_yxwzb.SelectedIndex > -1)
                {
                    l_wzb.Items.Add(l_yxwzb.Items[l_yxwzb.SelectedIndex]);
                    l_yxwzb.Items.Remove(l_yxwzb.Items[l_yxwzb.SelectedIndex]);
                }
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("Button_Click_1()", ex.Message);
            }
        }
        //右移双击
        private void l_yxwzb_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (l_yxwzb.SelectedIndex > -1)
                {
                    l_wzb.Items.Add(l_yxwzb.Items[l_yxwzb.SelectedIndex]);
                    l_yxwzb.Items.Remove(l_yxwzb.Items[l_yxwzb.SelectedIndex]);
                }
            }
            catch { }
        }
        //顺序上移
        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            try
            {
                if (l_yxwzb.SelectedIndex > -1)
                {
                    // Removing the item and inserting it one slot earlier moves it up. Example:
                    // [A,B,C] with B at index 1 becomes [A,C] and then [B,A,C]. The first item is
                    // left as it is.
                    int index = l_yxwzb.SelectedIndex;

                    if (index > 0)
                    {
                        ListboxItem item = (ListboxItem)l_yxwzb.Items[index];
                        l_yxwzb.Items.RemoveAt(index);

                        l_yxwzb.Items.Insert(index - 1, item);
                        // Reselecting the moved item keeps SelectedIndex on it, so repeated clicks
                        // keep moving the same item.
                        l_yxwzb.SelectedItem = item;
                    }
                }
            }
            catch { }
        }
        //顺序下移
        private void Button_Click_3(object sender, RoutedEventArgs e)
        {
            try
            {
                if (l_yxwzb.SelectedIndex > -1)
                {
                    int index = l_yxwzb.SelectedIndex;

                    // The last item cannot move down. Example: [A,B,C] with A at index 0 becomes
                    // [B,C] and then [B,A,C].
                    if (index < l_yxwzb.Items.Count - 1)
                    {
                        ListboxItem item = (ListboxItem)l_yxwzb.Items[index];
                        l_yxwzb.Items.RemoveAt(index);

                        l_yxwzb.Items.Insert(index + 1, item);
                        l_yxwzb.SelectedItem = item;
                    }
                }
            }
            catch { }
        }
        //保存
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The checks run in order (name, maker, at least one chosen position), and each
                // failure returns before any SQL is built.
                if (t_rwmc.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入任务名称！");
                    t_rwmc.Focus();
                    return;
                }
                if (t_zdr.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入制定人！");
                    t_zdr.Focus();
                    return;
                }
                if (l_yxwzb.Items.Count == 0)
                {
                    CameraCommands.ShowError("请选择要执行的任务位置！");
                    return;
                }
                List<string> sqlList = new List<string>();
                string rwId_ = "";
                // EscapeString escapes quote and backslash characters so the text can sit inside
                // the single-quoted SQL literals below.
                string rwmc_ = MySql.Data.MySqlClient.MySqlHelper.EscapeString(t_rwmc.Text.Trim());
                string zdr_ = MySql.Data.MySqlClient.MySqlHelper.EscapeString(t_zdr.Text.Trim());
                string bz_ = MySql.Data.MySqlClient.MySqlHelper.EscapeString(t_bz.Text.Trim());
                // In edit mode the task row is updated and all of its rwxb rows for this station
                // are deleted, so the insert loop rebuilds the whole position list. In new mode a
                // fresh GUID becomes the rwId.
                if (Sel_index != "")
                {
                    rwId_ = Sel_index;
                    string selId_ = MySql.Data.MySqlClient.MySqlHelper.EscapeString(Sel_index);
                    sqlList.Add("update rwb set rwmc = '" + rwmc_ + "',zdr = '" + zdr_ + "',zdsj = '" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "',bz = '" + bz_ + "' where rwId = '" + selId_ + "' and czId = " + AppState.StationId + "");
                    sqlList.Add("delete from rwxb where rwId = '" + selId_ + "' and czId = " + AppState.StationId + "");
                }
                else
                {
                    rwId_ = CameraCommands.GetGuid();
                    sqlList.Add("INSERT INTO rwb (rwmc,zdr,zdsj,bz,czId,rwId) values ('" + rwmc_ + "','" + zdr_ + "','" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "','" + bz_ + "'," + AppState.StationId +",'" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(rwId_) + "')");
                }
                if (l_yxwzb.Items.Count > 0)
                {
                    // xh is the 1-based list position, so three chosen items get 1, 2 and 3.
                    // LoadData_xb sorts by it to restore this order.
                    for (int i = 0; i < l_yxwzb.Items.Count; i++)
                    {
                        sqlList.Add("INSERT INTO rwxb (rwId,wzId,czId,xh) Values ('" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(rwId_) + "','" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(((ListboxItem)l_yxwzb.Items[i]).Value.ToString().Trim()) + "'," + AppState.StationId + "," + (i + 1) + ")");
                    }
                }
                if (sqlList.Count > 0)
                {
                    bool flag = false;
                    // Every statement goes through one transactionOp call, and flag is true only
                    // when it reports success.
                    flag = DatabaseHelper.DBAPI.transactionOp(sqlList);
                    if (flag == true)
                    {
                        string Str_Cont = "";
                        // This check has to come before Init, which clears Sel_index; after that,
                        // an edit could no longer be told apart from a new task.
                        if (Sel_index != "")
                        {
                            Monitor.MonitorCenter("用户" + AppState.u_name + "编辑任务保存成功");
                            Str_Cont = "编辑任务" + Sel_index + "保存";
                        }
                        else
                        {
                            Monitor.MonitorCenter("用户" + AppState.u_name + "新增任务数据保存成功");
                            Str_Cont = "新增任务数据保存";
                        }
                        CameraCommands.ShowWarning("保存成功！");
                        CameraCommands.saveLog(1, "任务数据保存", "rwb", Str_Cont, 0);
                        Init();
                        // The grid reload runs on a background thread, and LoadData_rwb hands the
                        // binding back to the UI thread.
                        System.Threading.Thread t1 = new Thread(LoadData_rwb);
                        t1.IsBackground = true;
                        t1.Start();
                    }
                    else
                    {
                        CameraCommands.ShowError("保存失败，请与管理员联系！");
                    }
                }
                else
                {
                    CameraCommands.ShowError("保存失败，请与管理员联系！");
                }
            }
            catch { }
        }
        //加载任务位置表
        private void LoadData_xb(string rwId)
        {
            try
            {
                // Clearing is in its own try, so a failure there is logged and the queries still
                // run.
                l_wzb.Items.Clear();
                l_yxwzb.Items.Clear();
            }
            catch(Exception ex)
            {
                Log.WriteLogEntry("LoadData_xb()", ex.Message);
            }
            try
            { 
                // A null rwId becomes "" before it is escaped into the quoted filters.
                rwId = MySql.Data.MySqlClient.MySqlHelper.EscapeString(rwId ?? "");
                // The inner join drops rwxb rows whose wzid has no jcdwb row. The left join keeps
                // positions without a camera, and their sxtmc is then null.
                string strSql = @"select a.wzid, a.ID, a.rwid, a.xh, c.sbmc as sxtmc, b.dwmc, b.jcdxmc, b.data
    from rwxb a inner join jcdwb b ON a.wzid = b.id left join jksbb c ON b.sxtId = c.id " +
                    string.Format(" where a.czId='{0}' and a.rwId='{1}' Order by a.xh; ", AppState.StationId, rwId);
                this.grid_xb.ItemsSource = DatabaseHelper.DBAPI.Query(strSql);

                // These two queries split the station's positions: those not linked to this task
                // fill l_wzb and those linked fill l_yxwzb, in rwxb.xh order. Item text is the ID,
                // name and object, so ID 12, dwmc "A" and jcdxmc "B" give "12 A (B)". MySQL CONCAT
                // returns NULL if any part is NULL, and the item text is then empty.
                strSql = string.Format(@"select a.ID, concat(ID, ' ', a.dwmc, ' (', a.jcdxmc, ')') text from jcdwb a where a.czId='{0}' and a.ID not in (select b.wzid from rwxb b where b.czId='{1}' and rwId='{2}' ) ", AppState.StationId, AppState.StationId, rwId);
                System.Data.DataTable dt = DatabaseHelper.DBAPI.Query(strSql);
                CreateListItems(dt, l_wzb.Items, "text", "ID");

                strSql = string.Format(@"select a.ID, concat(a.ID, ' ', a.dwmc, ' (', a.jcdxmc, ')') text from jcdwb a inner join rwxb b on a.ID = b.wzid where a.czId='{0}' and b.czId='{1}' and b.rwId='{2}' order by b.xh ", AppState.StationId, AppState.StationId, rwId);
                dt = DatabaseHelper.DBAPI.Query(strSql);
                CreateListItems(dt, l_yxwzb.Items, "text", "ID");
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("LoadData_xb()", ex.Message);
            }
        }
        //创建ListBoxItem条目
        private void CreateListItems(System.Data.DataTable table, System.Windows.Controls.ItemCollection items, string textField, string valueField)
        {
            // A null table adds nothing. Rows are read through DefaultView, so any sort or filter
            // on it applies. Text and value are stored as strings, and Save later reads the value
            // back as wzId.
            if (table != null)
            {
                foreach (System.Data.DataRowView item in table.DefaultView)
                {
                    items.Add(new ListboxItem(item[textField].ToString(), item[valueField].ToString()));
                }
            }
        }
        //删除
        private void bbtnDelete_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {
                string rwmc = "";
                // The current edit target is saved so that it can be restored if the user cancels
                // the delete.
                string prev = Sel_index;
                int[] selectedRowHandles = this.grid.GetSelectedRowHandles();
                // Only the first selected row is used. With no selection, Sel_index keeps its
                // current value and rwmc stays empty.
                for (int i = 0; i < selectedRowHandles.Length; i++)
                {
                    int listSourceRow = selectedRowHandles[i];
                    Sel_index = (this.grid.GetCellValue(listSourceRow, "rwId")).ToString().Trim();
                    rwmc = (this.grid.GetCellValue(listSourceRow, "rwmc")).ToString().Trim();
                    break;
                }
                if (Sel_index != "")
                {
                    if (CameraCommands.ShowAsk("是否删除测试任务： " + rwmc + "？", "删除警告") == true)
                    {
                        int result = -1;
                        string selId_ = MySql.Data.MySqlClient.MySqlHelper.EscapeString(Sel_index);
                        // result is overwritten by the second statement, so the reset and reload
                        // below run only when the rwxb delete reports at least one row.
                        result = DatabaseHelper.DBAPI.ExecuteSQL("delete from rwb where rwId = '" + selId_ + "'");
                        result = DatabaseHelper.DBAPI.ExecuteSQL("delete from rwxb where rwId = '" + selId_ + "'");
                        if (result > 0)
                        {
                            CameraCommands.saveLog(1, "删除任务数据", "rwb", "删除任务数据" + Sel_index, 0);
                            Init();
                            System.Threading.Thread t1 = new Thread(LoadData_rwb);
                            t1.IsBackground = true;
                            t1.Start();
                        }
                    }
                    else
                    {
                        // On cancel, the task that was being edited before this click becomes the
                        // target again.
                        Sel_index = prev;
                    }
                }
            }
            catch { }
        }
        //计划管理
        private void bbtnPlanMng_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {
                string rwId = "";
                int[] selectedRowHandles = this.grid.GetSelectedRowHandles();
                for (int i = 0; i < selectedRowHandles.Length; i++)
                {
                    int listSourceRow = selectedRowHandles[i];
                    // This takes the grid's ID column, not rwId, and hands it to the plan dialog,
                    // which opens modally.
                    rwId = (this.grid.GetCellValue(listSourceRow, "ID")).ToString().Trim();
                    break;
                }
                if (rwId == "")
                {
                    CameraCommands.ShowError("请选择任务！");
                }
                else
                {
                    fenriFen.rwgl.Frm_Jhgl frm_jhgl = new Frm_Jhgl();
                    frm_jhgl.str_rwId = rwId;
                    frm_jhgl.ShowDialog();
                }
            }
            catch { }
        }
        //执行任务
        private void bbtnRunTask_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            // Same first-selected-row pick as above, but with no try/catch, and the row's ID
            // column is passed to the execution page through Main.
            string rwId = "";
            int[] selectedRowHandles = this.grid.GetSelectedRowHandles();
            for (int i = 0; i < selectedRowHandles.Length; i++)
            {
                int listSourceRow = selectedRowHandles[i];
                rwId = (this.grid.GetCellValue(listSourceRow, "ID")).ToString().Trim();
                break;
            }
            if (rwId == "")
            {
                CameraCommands.ShowError("请选择要执行的任务！");
            }
            else
            {
                Main.Navigate(new fenriFen.norrifen.Page_norrifen(rwId));
            }
        }
        private void grid_SelectionChanged(object sender, GridSelectionChangedEventArgs e)
        {
            // The first selected row's values are copied into the form, which switches to edit
            // mode. LoadData_xb then fills both position lists for that rwId.
            if (this.grid.GetSelectedRowHandles().Count() > 0)
            {
                int listSourceRow = this.grid.GetSelectedRowHandles()[0];
                Sel_index = (this.grid.GetCellValue(listSourceRow, "rwId")).ToString().Trim();
                this.t_zdr.Text = (this.grid.GetCellValue(listSourceRow, "zdr")).ToString().Trim();
                this.t_rwmc.Text = (this.grid.GetCellValue(listSourceRow, "rwmc")).ToString().Trim();
                this.t_bz.Text = (this.grid.GetCellValue(listSourceRow, "bz")).ToString().Trim();
                this.title.Header = "编辑";
                LoadData_xb(Sel_index);
            }
        }
    }
}
