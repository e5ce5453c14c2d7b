/*
 * Manages a four-level hierarchy stored in sys_dwd, sys_cj, sys_gq and sys_cz, where each child
 * row points to its parent through did, cId or gId, and the sys_cz row also holds a drawing path,
 * tz_Path. The grid lists the joined rows from v_sys_dept, loaded on a worker thread and handed to
 * the UI thread. Clicking a row fills four cascading combo boxes, whose SelectionChanged handlers
 * reload the list one level down. Save works top down, reusing the selected id at each level or
 * inserting a typed-in name and reading its new id back, so each child insert has its parent id.
 * Save and delete both reset the form and reload the grid.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DevExpress.Xpf.Grid;
using System.Threading;
using MySql.Data.MySqlClient;
using System.Data;
using vgs;
using System.Windows.Threading;

namespace fenriFen
{
    /// <summary>
    /// Page_czgl.xaml 的交互逻辑
    /// </summary>
    public partial class Page_czgl : Page
    {
        public Page_czgl()
        {
            InitializeComponent();  
            
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The grid query runs on a worker thread so the page does not wait on it; as a
                // background thread it does not keep the process alive if the query is still
                // running.
                Thread thread_1 = new Thread(LoadData);
                thread_1.IsBackground = true;
                thread_1.Start();
                // Only the top-level list is filled here; the three lower lists are filled by the
                // SelectionChanged handlers once a parent is chosen.
                CameraCommands.LoadComm(t_dwdmc, "sys_dwd", "dwdmc", "ID", "", "");
            }
            catch
            {
                return;
            }
        }

        private void LoadData()
        {
            try
            {
                // Reads every row of the view ordered by dwdid, taking the ids and names of all
                // four levels plus tz_Path.
                MySqlDataAdapter adapter = new MySqlDataAdapter("select dwdid,dwdmc,cjid,cjmc,gqid,gqmc,czid,czmc,tz_Path from v_sys_dept order by dwdid", DatabaseHelper.DBConfig.ConString);
                System.Data.DataTable dataTable = new System.Data.DataTable();
                adapter.Fill(dataTable);
                // grid belongs to the UI thread, so the assignment is marshalled through
                // Dispatcher.Invoke, which blocks this worker until it has run.
                this.Dispatcher.Invoke(new Action(delegate
                {
                    grid.ItemsSource = dataTable;
                }));
                dataTable.Dispose();
                adapter.Dispose();
            }
            catch
            {
                // Any failure in the query or binding is swallowed, leaving the grid as it was.
                return;
            }
        }

        /// <summary>
        /// Fills the form from the first selected row. Each SelectedValue loads the list below it
        /// before the lower unit is picked from that list.
        /// </summary>
        private void grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                int[] rowHandles = grid.GetSelectedRowHandles();

                // The loop breaks after one pass, so only the first selected handle is used; with
                // no selection nothing changes. A null cell makes ToString throw, and the empty
                // catch leaves whatever fields were already set.
                foreach (int rowHandle in rowHandles)
                {
                    t_dwdmc.SelectedValue = grid.GetCellValue(rowHandle, "dwdId").ToString().Trim();
                    t_cjmc.SelectedValue = grid.GetCellValue(rowHandle, "cjId").ToString().Trim();
                    t_gqmc.SelectedValue = grid.GetCellValue(rowHandle, "gqId").ToString().Trim();
                    t_czmc.SelectedValue = grid.GetCellValue(rowHandle, "czId").ToString().Trim();
                    t_tzlj.Text = grid.GetCellValue(rowHandle, "tz_Path").ToString().Trim();
                    // Only the header text changes; Save still chooses insert or update per level
                    // from SelectedIndex, not from this header.
                    title.Header = "编辑";
                    break;
                }
            }
            catch
            {
            }
        }

        private void Init()
        {
            try
            {
                // The top list keeps its items and only loses its selection, while the three lower
                // lists are emptied because their items belong to a parent that is no longer
                // chosen.
                t_dwdmc.SelectedIndex = -1;
                if (t_cjmc.Items.Count > 0)
                    t_cjmc.Items.Clear();
                if (t_gqmc.Items.Count > 0)
                    t_gqmc.Items.Clear();
                if (t_czmc.Items.Count > 0)
                    t_czmc.Items.Clear();
                // Texts are cleared as well because Save validates Text, not the selection.
                t_czmc.Text = "";
                t_gqmc.Text = "";
                t_cjmc.Text = "";
                t_tzlj.Text = "";
            }
            catch
            {
                return;
            }
        }

        private void BarButtonItem_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {
                // After Init every level has SelectedIndex -1, so until items are picked again
                // Save treats typed names as new rows.
                title.Header = "新增";
                Init();
            }
            catch
            {
                return;
            }
        }

        private void t_dwdmc_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Loads the sys_cj rows whose did equals the chosen top-level id, then empties the
                // two lower lists. With nothing selected the Value access throws, and the catch
                // returns before anything is loaded or cleared.
                CameraCommands.LoadComm(t_cjmc, "sys_cj", "cjmc", "ID", " and did = " + ((ComboxItem)t_dwdmc.SelectedItem).Value.ToString().Trim() ?? "", "");
                if (t_gqmc.Items.Count > 0)
                    t_gqmc.Items.Clear();
                if (t_czmc.Items.Count > 0)
                    t_czmc.Items.Clear();
            }
            catch
            {
                return;
            }
        }

        private void t_cjmc_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Same pattern one level down: t_gqmc gets the sys_gq rows with cId equal to the
                // chosen t_cjmc id, and only t_czmc is emptied.
                CameraCommands.LoadComm(t_gqmc, "sys_gq", "gqmc", "ID", " and cId = " + ((ComboxItem)t_cjmc.SelectedItem).Value.ToString().Trim() ?? "", "");
                if (t_czmc.Items.Count > 0)
                    t_czmc.Items.Clear();
            }
            catch
            {
                return;
            }
        }

        private void t_gqmc_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // The last level only loads t_czmc from sys_cz by gId; there is no list below it
                // to clear.
                CameraCommands.LoadComm(t_czmc, "sys_cz", "czmc", "ID", " and gId = " + ((ComboxItem)t_gqmc.SelectedItem).Value.ToString().Trim() ?? "", "");
            }
            catch
            {
                return;
            }
        }

        private void BarButtonItem_ItemClick_1(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {
                // czid stays -1 when no row is selected, and the czid > 0 check below then skips
                // the prompt.
                int czid = -1;
                string czmc = "";
                int[] s_czid = grid.GetSelectedRowHandles();

                // Only the first selected row is read; other selected rows are ignored.
                foreach (int item in s_czid)
                {
                    czid = Convert.ToInt32(grid.GetCellValue(item, "czId").ToString().Trim());
                    czmc = grid.GetCellValue(item, "czmc").ToString().Trim();
                    break;
                }
                if (czid > 0)
                {
                    if (CameraCommands.ShowAsk("是否删除车站 " + czmc + "？", "删除警告"))
                    {
                        int result = -1;
                        // Only the sys_cz row is removed; its parent rows stay. A result above
                        // zero counts as a deletion, after which the form is reset and the grid is
                        // reloaded on a new worker thread.
                        result = DatabaseHelper.DBAPI.ExecuteSQL("delete from sys_cz where ID = " + czid + "" == null ? "" : "delete from sys_cz where ID = " + czid + "");
                        if (result > 0)
                        {
                            Init();
                            Thread thread_1 = new Thread(LoadData);
                            thread_1.IsBackground = true;
                            thread_1.Start();
                        }

                    }
                }
            }
            catch
            {
                return;
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Checks run top down on Text, so a typed name that matches no list item passes
                // and is handled below as a new row; the first empty level gets focus and stops
                // the save.
                if (t_dwdmc.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请选择或输入电务段名称");
                    t_dwdmc.Focus();
                    return;
                }
                if (t_cjmc.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请选择或输入车间名称");
                    t_cjmc.Focus();
                    return;
                }
                if (t_gqmc.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请选择或输入工区名称");
                    t_gqmc.Focus();
                    return;
                }
                if (t_czmc.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请选择或输入车站名称");
                    t_czmc.Focus();
                    return;
                }
                string dwdid = "";
                string cjid = "";
                string gqid = "";
                string czid = "";
                int i = -1;
                // SelectedIndex below zero means the text is not one of the loaded items, so the
                // name is inserted and its id is read back by name; the next level then uses that
                // id as its parent.
                if (t_dwdmc.SelectedIndex < 0)
                {
                    i = DatabaseHelper.DBAPI.ExecuteSQL("INSERT INTO sys_dwd (dwdmc) VALUES ('" + MySqlHelper.EscapeString(t_dwdmc.Text.Trim()) + "')");
                    dwdid = DatabaseHelper.DBAPI.getSQLReturn("select id from sys_dwd where dwdmc = '" + MySqlHelper.EscapeString(t_dwdmc.Text.Trim()) + "'").ToString();
                }
                else
                    dwdid = ((ComboxItem)t_dwdmc.SelectedItem).Value.ToString().Trim();

                if (t_cjmc.SelectedIndex < 0)
                {
                    i = DatabaseHelper.DBAPI.ExecuteSQL("INSERT INTO sys_cj (did,cjmc) VALUES (" + dwdid + ",'" + MySqlHelper.EscapeString(t_cjmc.Text.Trim()) + "')");
                    // Example: a new name typed under top-level id 3 inserts (3, name) into
                    // sys_cj, then selects the id where cjmc is that name and did is 3, so the
                    // same name under another parent is not matched.
                    cjid = DatabaseHelper.DBAPI.getSQLReturn("select id from sys_cj where cjmc = '" + MySqlHelper.EscapeString(t_cjmc.Text.Trim()) + "' and did = " + dwdid + "" == null ? "" : "select id from sys_cj where cjmc = '" + MySqlHelper.EscapeString(t_cjmc.Text.Trim()) + "' and did = " + dwdid + "").ToString();
                }
                else
                    cjid = ((ComboxItem)t_cjmc.SelectedItem).Value.ToString().Trim();

                if (t_gqmc.SelectedIndex < 0)
                {
                    i = DatabaseHelper.DBAPI.ExecuteSQL("INSERT INTO sys_gq (cid,gqmc) VALUES (" + cjid + ",'" + MySqlHelper.EscapeString(t_gqmc.Text.Trim()) + "')");
                    gqid = DatabaseHelper.DBAPI.getSQLReturn("select id from sys_gq where gqmc = '" + MySqlHelper.EscapeString(t_gqmc.Text.Trim()) + "' and cid = " + cjid + "" == null ? "" : "select id from sys_gq where gqmc = '" + MySqlHelper.EscapeString(t_gqmc.Text.Trim()) + "' and cid = " + cjid + "").ToString();
                }
                else
                    gqid = ((ComboxItem)t_gqmc.SelectedItem).Value.ToString().Trim();

                // An unknown station name is inserted with its gId and path; a selected one is
                // updated in place, changing only czmc and tz_Path and keeping its id and parent.
                if (t_czmc.SelectedIndex < 0)
                {
                    i = DatabaseHelper.DBAPI.ExecuteSQL("INSERT INTO sys_cz (gId,czmc,tz_Path) VALUES (" + gqid + ",'" + MySqlHelper.EscapeString(t_czmc.Text.Trim()) + "','" + MySqlHelper.EscapeString(t_tzlj.Text.Trim()) + "')");
                }
                else
                {
                    czid = ((ComboxItem)t_czmc.SelectedItem).Value.ToString().Trim();
                    i = DatabaseHelper.DBAPI.ExecuteSQL("update sys_cz set czmc = '" + MySqlHelper.EscapeString(t_czmc.Text.Trim()) + "',tz_Path = '" + MySqlHelper.EscapeString(t_tzlj.Text.Trim()) + "' where id = " + czid + "" == null ? "" : "update sys_cz set czmc = '" + MySqlHelper.EscapeString(t_czmc.Text.Trim()) + "',tz_Path = '" + MySqlHelper.EscapeString(t_tzlj.Text.Trim()) + "' where id = " + czid + "");
                }
                // i holds only the last ExecuteSQL result, the station insert or update, so
                // inserts at the upper levels do not affect this check.
                if (i >= 0)
                {
                    // The user's own station also carries its drawing to the CAD pick buttons.
                    if (czid == AppState.StationId)
                        AppState.CAD_Path = t_tzlj.Text.Trim();
                    CameraCommands.ShowWarning("保存成功！");
                    Init();
                    Thread thread_1 = new Thread(LoadData);
                    thread_1.IsBackground = true;
                    thread_1.Start();
                }
                else
                    CameraCommands.ShowError("保存失败！");
            }
            catch (Exception ex)
            {
                // The exception message is logged under the method name, then the same failure
                // message as above is shown.
                Log.WriteLogEntry("Page_czgl.Button_Click()", ex.Message);
                CameraCommands.ShowError("保存失败！");
                return;
            }
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Windows.Forms.OpenFileDialog fo = new System.Windows.Forms.OpenFileDialog();
                fo.Filter = "dxf文件|*.dxf";
                // The dialog opens in AppState.FilePath and only .dxf files are offered; the full
                // path chosen is stored as tz_Path.
                fo.InitialDirectory = AppState.FilePath;
                if (fo.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // A cancelled dialog leaves the current path untouched.
                    t_tzlj.Text = fo.FileName;
                }
            }
            catch
            {
            }
           
        }
    }

}
