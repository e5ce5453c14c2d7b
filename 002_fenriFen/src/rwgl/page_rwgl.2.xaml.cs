/*
 * Task-maintenance page: a grid lists task headers (rwb) for the current station pub.u_cz, and two
 * list boxes let the user pick and order positions (wzb) that make up the task. On page load a
 * background thread fills the grid and the position cache l_lb, then fills the available list on
 * the UI thread. Clicking a grid row puts the page into edit mode through Sel_index and rebuilds
 * both lists from the task's child rows (rwxb). Saving writes the header and one child row per
 * chosen position, with its list order as sequence, then resets the form and reloads the grid.
 */
using DevExpress.Xpf.Bars;
using DevExpress.Xpf.Grid;
using DB_Con;
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace fenriFen.rwgl
{
    /// <summary>
    /// Page_rwgl.xaml 的交互逻辑
    /// </summary>
    public partial class Page_rwgl : Page
    {
        /// <summary>
        /// Host frame, used only to navigate to the execution page.
        /// </summary>
        private System.Windows.Controls.Frame Main = null;
        /// <summary>
        /// rwId of the task being edited; empty means the form is creating a new task, and
        /// Save_Click branches on this.
        /// </summary>
        private string Sel_index = "";
        /// <summary>
        /// Master cache of all position items; both list boxes hold references to these same
        /// objects, which is why LoadData_xb can move an item with Items.Remove(l_lb[j]).
        /// </summary>
        private List<ListboxItem> l_lb = new List<ListboxItem>();

        public Page_rwgl(System.Windows.Controls.Frame Main1)
        {
            InitializeComponent();
            Main = Main1;
        }

        /// <summary>
        /// Resets the form to new-task mode. It runs after a successful save or delete and when the
        /// new button is clicked.
        /// </summary>
        private void Init()
        {
            try
            {
                // The chosen list must be emptied before LoadList, because LoadList puts every
                // cached item back into l_wzb and an item would otherwise show in both lists.
                if (l_yxwzb.Items.Count > 0)
                    l_yxwzb.Items.Clear();
                t_rwmc.Text = "";
                t_zdr.Text = pub.u_name;
                t_bz.Text = "";
                Sel_index = "";
                title.Header = "新增";
                LoadList();
                if (grid_xb.ItemsSource != null)
                    grid_xb.ItemsSource = null;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs on the background thread and only fills l_lb without touching controls; the list
        /// box is filled from it later on the UI thread.
        /// </summary>
        private void LoadData_wzb()
        {
            try
            {
                string stsql = "select ID,wzms,sbmc from wzb where czId = " + pub.u_cz + " ORDER BY ID";
                using (MySql.Data.MySqlClient.MySqlConnection con = new MySql.Data.MySqlClient.MySqlConnection(DB_Con.DBConfig.ConString))
                {
                    MySql.Data.MySqlClient.MySqlDataReader rd = DBAPI.GetDataReader(con, stsql);
                    // The cache is cleared only once the reader is obtained, so a failed query
                    // leaves the previous cache intact.
                    l_lb.Clear();
                    if (rd.HasRows)
                    {
                        while (rd.Read())
                        {
                            // Display text is "wzms-sbmc" and the value is the wzb ID as a string,
                            // e.g. wzms "A1" and sbmc "B2" give "A1-B2"; the value is later
                            // compared as text with rwxb.wzid and written unquoted into SQL.
                            ListboxItem sbdb = new ListboxItem(rd["wzms"].ToString().Trim() + "-" + rd["sbmc"].ToString().Trim(), rd["ID"].ToString().Trim());
                            l_lb.Add(sbdb);
                        }
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Refills the available list with every cached item regardless of what is in the chosen
        /// list, so callers clear l_yxwzb first or move items out afterwards.
        /// </summary>
        private void LoadList()
        {
            try
            {
                if (l_wzb.Items.Count > 0)
                    l_wzb.Items.Clear();
                if (l_lb.Count > 0)
                {
                    for (int i = 0; i < l_lb.Count; i++)
                    {
                        l_wzb.Items.Add(l_lb[i]);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Queries run off the UI thread so the page stays responsive; a background thread does not
        /// keep the process alive on exit.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                t_zdr.Text = pub.u_name;
                System.Threading.Thread td = new System.Threading.Thread(LoadData);
                td.IsBackground = true;
                td.Start();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Order matters: the grid, then the cache, then LoadList marshalled to the dispatcher,
        /// because l_wzb belongs to the UI thread and needs the cache already filled.
        /// </summary>
        private void LoadData()
        {
            LoadData_rwb();
            LoadData_wzb();
            this.Dispatcher.Invoke(new Action(() => {
                LoadList();
            }));
        }

        /// <summary>
        /// Called from background threads on load and after save or delete, so the query runs off
        /// the UI thread and only the ItemsSource assignment is invoked on it.
        /// </summary>
        private void LoadData_rwb()
        {
            try
            {
                // The rwId column is read by row selection and delete, and the ID column by
                // scheduling and execution.
                MySql.Data.MySqlClient.MySqlDataAdapter da = new MySql.Data.MySqlClient.MySqlDataAdapter("select ID,rwmc,zdr,zdsj,bz,rwId from rwb where czId = " + pub.u_cz + " Order by ID", DB_Con.DBConfig.ConString);
                DataTable dt = new DataTable();
                da.Fill(dt);
                // Invoke is synchronous, so the grid is bound before the table and adapter are
                // disposed below.
                this.Dispatcher.Invoke(new Action(() => {
                    grid.ItemsSource = dt;
                }));
                dt.Dispose();
                da.Dispose();
            }
            catch
            {
            }
        }

        private void BarButtonItem_ItemClick(object sender, ItemClickEventArgs e)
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
        /// Moves the selected available position to the end of the chosen list; its place there
        /// becomes its sequence number on save.
        /// </summary>
        private void l_wzb_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (l_wzb.SelectedIndex > -1)
                {
                    // Adding to l_yxwzb first leaves l_wzb's SelectedIndex unchanged, so the next
                    // line removes the same item.
                    l_yxwzb.Items.Add(l_wzb.Items[l_wzb.SelectedIndex]);
                    l_wzb.Items.Remove(l_wzb.Items[l_wzb.SelectedIndex]);
                }
            }
            catch
            {
            }
        }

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
            catch
            {
            }
        }

        /// <summary>
        /// Moves a chosen position back; it goes to the end of l_wzb, not its original place, until
        /// LoadList rebuilds the list.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            try
            {
                if (l_yxwzb.SelectedIndex > -1)
                {
                    l_wzb.Items.Add(l_yxwzb.Items[l_yxwzb.SelectedIndex]);
                    l_yxwzb.Items.Remove(l_yxwzb.Items[l_yxwzb.SelectedIndex]);
                }
            }
            catch
            {
            }
        }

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
            catch
            {
            }
        }

        /// <summary>
        /// Moves the selected chosen position up one place; index 0 is skipped. E.g. [a,b,c] with b
        /// selected becomes [b,a,c], and b stays selected so repeated clicks keep moving it.
        /// </summary>
        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            try
            {
                if (l_yxwzb.SelectedIndex > -1)
                {
                    int index = l_yxwzb.SelectedIndex;
                    if (index > 0)
                    {
                        ListboxItem sbdb = (ListboxItem)l_yxwzb.Items[index];
                        l_yxwzb.Items.RemoveAt(index);
                        l_yxwzb.Items.Insert(index - 1, sbdb);
                        l_yxwzb.SelectedItem = sbdb;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Moves the selected chosen position down one place; the last item is skipped. E.g.
        /// [a,b,c] with b selected becomes [a,c,b].
        /// </summary>
        private void Button_Click_3(object sender, RoutedEventArgs e)
        {
            try
            {
                if (l_yxwzb.SelectedIndex > -1)
                {
                    int index = l_yxwzb.SelectedIndex;
                    if (index < l_yxwzb.Items.Count - 1)
                    {
                        ListboxItem sbdb = (ListboxItem)l_yxwzb.Items[index];
                        l_yxwzb.Items.RemoveAt(index);
                        l_yxwzb.Items.Insert(index + 1, sbdb);
                        l_yxwzb.SelectedItem = sbdb;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Checks name, maker and at least one chosen position, then builds all statements and
        /// passes them in one call to DBAPI.transactionOp.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (t_rwmc.Text.Trim() == "")
                {
                    comm.ShowError("请输入任务名称！");
                    t_rwmc.Focus();
                    return;
                }
                if (t_zdr.Text.Trim() == "")
                {
                    comm.ShowError("请输入制定人！");
                    t_zdr.Focus();
                    return;
                }
                if (l_yxwzb.Items.Count == 0)
                {
                    comm.ShowError("请选择要执行的任务位置！");
                    return;
                }
                // The free-text fields are escaped because they are embedded inside quoted SQL
                // literals.
                string rwmc = MySql.Data.MySqlClient.MySqlHelper.EscapeString(t_rwmc.Text.Trim());
                string zdr = MySql.Data.MySqlClient.MySqlHelper.EscapeString(t_zdr.Text.Trim());
                string bz = MySql.Data.MySqlClient.MySqlHelper.EscapeString(t_bz.Text.Trim());
                List<string> ls_sql = new List<string>();
                string rwId = "";
                // In edit mode the header is updated and every child row deleted; the current list
                // is reinserted below, so it fully replaces the old one.
                if (Sel_index != "")//更新
                {
                    rwId = Sel_index;
                    ls_sql.Add("update rwb set rwmc = '" + rwmc + "',zdr = '" + zdr + "',zdsj = '" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "',bz = '" + bz + "' where rwId = '" + Sel_index + "' and czId = " + pub.u_cz + "");
                    ls_sql.Add("delete from rwxb where rwId = '" + Sel_index + "' and czId = " + pub.u_cz + "");
                }
                else//新增
                {
                    // The key is made on the client so the child inserts below can reference it in
                    // the same batch.
                    rwId = comm.GetGuid();
                    ls_sql.Add("INSERT INTO rwb (rwmc,zdr,zdsj,bz,czId,rwId) values ('" + rwmc + "','" + zdr + "','" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "','" + bz + "'," + pub.u_cz + ",'" + rwId + "')");
                }
                if (l_yxwzb.Items.Count > 0)
                {
                    for (int j = 0; j < l_yxwzb.Items.Count; j++)
                    {
                        // Sequence xh is the 1-based list position, e.g. the third chosen item
                        // gets 3; LoadData_xb orders by this column.
                        ls_sql.Add("INSERT INTO rwxb (rwId,wzId,czId,xh) Values ('" + rwId + "'," + ((ListboxItem)l_yxwzb.Items[j]).Value.ToString().Trim() + "," + pub.u_cz + "," + (j + 1) + ")");
                    }
                }
                if (ls_sql.Count > 0)
                {
                    bool tf = false;
                    tf = DBAPI.transactionOp(ls_sql);
                    if (tf)
                    {
                        string note = "";
                        // The Sel_index checks here must come before Init, which clears it.
                        if (Sel_index != "")
                        {
                            Monitor.MonitorCenter("用户" + pub.u_name + "编辑任务保存成功");
                            note = "编辑任务" + Sel_index + "保存";
                        }
                        else
                        {
                            Monitor.MonitorCenter("用户" + pub.u_name + "新增任务数据保存成功");
                            note = "新增任务数据保存";
                        }
                        comm.ShowWarning("保存成功！");
                        comm.saveLog(1, "任务数据保存", "rwb", note, 0);
                        Init();//初始化数据
                        // The grid reload goes to a background thread, matching LoadData_rwb's use
                        // of Invoke.
                        System.Threading.Thread thd = new System.Threading.Thread(LoadData_rwb);
                        thd.IsBackground = true;
                        thd.Start();
                    }
                    else
                    {
                        comm.ShowError("保存失败，请与管理员联系！");
                    }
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
        /// Loads the first selected task into the form in edit mode; later handles are ignored
        /// because of the break.
        /// </summary>
        private void grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                int[] rowHandles = grid.GetSelectedRowHandles();
                foreach (var row in rowHandles)
                {
                    // Setting Sel_index makes the next save an update of this task.
                    Sel_index = grid.GetCellValue(row, "rwId").ToString().Trim();
                    t_zdr.Text = grid.GetCellValue(row, "zdr").ToString().Trim();//制定人
                    t_rwmc.Text = grid.GetCellValue(row, "rwmc").ToString().Trim();//任务名称
                    t_bz.Text = grid.GetCellValue(row, "bz").ToString().Trim();//备注
                    title.Header = "编辑";
                    // Runs on the UI thread here, so the query blocks it and Invoke inside runs
                    // inline.
                    LoadData_xb(Sel_index);//加载任务子表对应的关系
                    break;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Joins child rows to positions and cameras for the detail grid, then rebuilds the lists.
        /// The chosen list is cleared, the available list refilled, and each child row, in xh
        /// order, moves its cached item across. Inner joins drop child rows whose position or
        /// camera row is missing. E.g. rows with wzid 5 then 2 leave l_yxwzb as [item "5", item
        /// "2"].
        /// </summary>
        private void LoadData_xb(string rwId)
        {
            try
            {
                MySql.Data.MySqlClient.MySqlDataAdapter da = new MySql.Data.MySqlClient.MySqlDataAdapter("select a.wzid,a.ID,rwid,xh,c.sbmc as sxtmc,b.sbmc,wzms from rwxb a INNER JOIN wzb b ON a.wzid=b.id INNER JOIN jksbb c ON b.sxtId = c.id where a.czId = " + pub.u_cz + " and a.rwid = '" + rwId + "' Order by a.xh", DB_Con.DBConfig.ConString);
                DataTable dt = new DataTable();
                da.Fill(dt);
                this.Dispatcher.Invoke(new Action(() => {
                    grid_xb.ItemsSource = dt;
                }));
                if (l_yxwzb.Items.Count > 0)
                    l_yxwzb.Items.Clear();
                LoadList();
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    for (int j = 0; j < l_lb.Count; j++)
                    {
                        // Column 0 is a.wzid by the select order, compared as trimmed text with
                        // the item value.
                        if (dt.Rows[i][0].ToString().Trim() == l_lb[j].Value.ToString().Trim())
                        {
                            l_wzb.Items.Remove(l_lb[j]);
                            l_yxwzb.Items.Add(l_lb[j]);
                            break;
                        }
                    }
                }
                dt.Dispose();
                da.Dispose();
            }
            catch
            {

            }
        }
        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BarButtonItem_ItemClick_1(object sender, ItemClickEventArgs e)
        {
            try
            {
                string rwmc = "";
                // Kept so a cancelled prompt restores the task being edited.
                string prev = Sel_index;
                int[] rowHandles = grid.GetSelectedRowHandles();
                foreach (var row in rowHandles)
                {
                    Sel_index = grid.GetCellValue(row, "rwId").ToString().Trim();
                    rwmc = grid.GetCellValue(row, "rwmc").ToString().Trim();
                    break;
                }
                // With no grid selection, Sel_index keeps the task being edited, and that task is
                // offered for deletion with an empty name in the prompt.
                if (Sel_index != "")
                {
                    if (comm.ShowAsk("是否删除测试任务： " + rwmc + "？", "删除警告"))
                    {
                        // result is overwritten by the second statement, so logging and the reset
                        // run only when the rwxb delete removed at least one row.
                        int result = -1;
                        result = DBAPI.ExecuteSQL("delete from rwb where rwId = '" + Sel_index + "'");
                        result = DBAPI.ExecuteSQL("delete from rwxb where rwId = '" + Sel_index + "'");
                        if (result > 0)
                        {
                            comm.saveLog(1, "删除任务数据", "rwb", "删除任务数据" + Sel_index, 0);
                            Init();//初始化数据
                            System.Threading.Thread thd = new System.Threading.Thread(LoadData_rwb);
                            thd.IsBackground = true;
                            thd.Start();
                        }
                    }
                    else
                        Sel_index = prev;
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// 排期
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BarButtonItem_ItemClick_2(object sender, ItemClickEventArgs e)
        {
            try
            {
                string rwId = "";
                int[] rowHandles = grid.GetSelectedRowHandles();
                foreach (var row in rowHandles)
                {
                    // Reads the ID column, not rwId, and passes it to the modal scheduling form.
                    rwId = grid.GetCellValue(row, "ID").ToString().Trim();
                    break;
                }
                if (rwId == "")
                {
                    comm.ShowError("请选择任务！");
                }
                else
                {
                    fenriFen.rwgl.Frm_Jhgl frm = new Frm_Jhgl();
                    frm.str_rwId = rwId;
                    frm.ShowDialog();
                }
            }
            catch
            {

            }
        }

        private void BarButtonItem_ItemClick_3(object sender, ItemClickEventArgs e)
        {
            // Holds the ID column of the first selected row; there is no try here, so an exception
            // from the grid call propagates.
            string rwId = "";
            int[] rowHandles = grid.GetSelectedRowHandles();
            foreach (var row in rowHandles)
            {
                rwId = grid.GetCellValue(row, "ID").ToString().Trim();
                break;
            }
            if (rwId == "")
            {
                comm.ShowError("请选择要执行的任务！");
            }
            else
            {
                // Navigates the host frame to the execution page for this task.
                Main.Navigate(new fenriFen.norrifen.Page_norrifen(rwId));
            }
        }
    }
}
