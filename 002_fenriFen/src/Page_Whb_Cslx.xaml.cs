/*
 * Maintains test-type records for the current station. The grid lists rows of whb_cslx joined to
 * their device in whb_sb, and the form on the right adds or edits one row. On load the page makes
 * sure a station ID is set, then fills the grid on a background thread and fills the device combo.
 * Clicking a row copies it into the form and sets SelectedId. Save then updates that ID, or
 * inserts a new row for the station when SelectedId is -1. Each successful write goes through Init
 * back to add mode and reloads the grid.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Threading;
using DataTranLib;

namespace fenriFen
{
    /// <summary>
    /// Page_Whb_Cslx.xaml 的交互逻辑
    /// </summary>
    public partial class Page_Whb_Cslx : System.Windows.Controls.Page
    {
        Init_Main mw = new Init_Main();
        /// <summary>
        /// Row being edited: -1 means add mode and Save inserts; a positive value comes from a grid
        /// row's ID and makes Save and delete target that row.
        /// </summary>
        public int SelectedId = -1;

        public Page_Whb_Cslx()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 界面加载
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Without a station the page can neither filter nor insert, so the station dialog
                // comes first; its czId becomes the shared AppState.StationId read by LoadData and
                // by the INSERT in Button_Click.
                if (AppState.StationId == "" || AppState.StationId == null)
                {
                    Frm_CZ_Set frm = new Frm_CZ_Set();
                    if (frm.ShowDialog() == true)
                        AppState.StationId = frm.czId;
                    else
                    {
                        // Cancelling the dialog calls GoBack on mw.page_dl and returns before
                        // anything loads.
                        mw.page_dl.GoBack();
                        return;
                    }
                }

                // The query runs off the UI thread and LoadData marshals its own result back; the
                // device combo is filled right after, and Button_Click later casts its selected
                // item to ComboxItem to read the device ID.
                Thread myThread1 = new Thread(LoadData);
                myThread1.IsBackground = true;
                myThread1.Start();

                //设备代码
                CameraCommands.LoadComm(DeviceCombo, "whb_sb", "sbmc", "ID", "", "");
            }
            catch
            {

            }
        }

        /// <summary>
        /// 获取数据源
        /// </summary>
        private void LoadData()
        {
            try
            {
                // INNER JOIN keeps only test types whose sbId matches an existing device, the czId
                // parameter limits rows to this station, and the ordering groups tests under their
                // device.
                MySql.Data.MySqlClient.MySqlDataAdapter mda = new MySql.Data.MySqlClient.MySqlDataAdapter(@"select b.ID,a.sbmc,b.csmc,b.csdw,b.sz,b.hsgz,b.bz,b.xsgz from whb_sb a INNER JOIN whb_cslx b ON a.ID = b.sbId where b.czId = @czId Order by a.ID,b.ID", DatabaseHelper.DBConfig.ConString);
                mda.SelectCommand.Parameters.AddWithValue("@czId", AppState.StationId);
                System.Data.DataTable dt = new System.Data.DataTable();
                mda.Fill(dt);
                // grid belongs to the UI thread, so the binding is marshalled through the
                // Dispatcher; a database error is swallowed and leaves the grid as it was.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    grid.ItemsSource = dt;  //绑定数据到Datagrid 源
                }));
                dt.Dispose();
                mda.Dispose();
            }
            catch
            {

            }
        }

        /// <summary>
        /// SQL 字符串转义
        /// </summary>
        private static string EscapeSql(string value)
        {
            return MySql.Data.MySqlClient.MySqlHelper.EscapeString(value);
        }

        /// <summary>
        /// 初始化
        /// </summary>
        private void Init()
        {
            try
            {
                // Restores add mode; setting DisplayRuleCombo to index 0 raises
                // t_xsgz_SelectionChanged, which hides the alarm panels.
                title.Header = "新增";
                SelectedId = -1;
                DeviceCombo.SelectedIndex = -1;
                TestNameBox.Text = "";
                TestUnitBox.Text = "";
                ConvertRuleCombo.Text = "";
                RangeBox.Text = "";
                RemarkBox.Text = "";
                DisplayRuleCombo.SelectedIndex = 0;
                AlarmBox.Text = "";
                NormalBox.Text = "";
            }
            catch
            {

            }
        }

        /// <summary>
        /// 选中行，填充编辑区
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Only the first selected row is used, since the loop breaks after filling the
                // form; with no selection nothing changes.
                int[] indices = grid.GetSelectedRowHandles();

                foreach (var item in indices)
                {
                    SelectedId = Convert.ToInt32(grid.GetCellValue(item, "ID").ToString().Trim());
                    // The device is matched by its displayed name, which selects the combo entry
                    // with that text so Save can read its ComboxItem value.
                    DeviceCombo.Text = grid.GetCellValue(item, "sbmc").ToString().Trim();
                    TestNameBox.Text = grid.GetCellValue(item, "csmc").ToString().Trim();
                    TestUnitBox.Text = grid.GetCellValue(item, "csdw").ToString().Trim();
                    RemarkBox.Text = grid.GetCellValue(item, "bz").ToString().Trim();
                    RangeBox.Text = grid.GetCellValue(item, "sz").ToString().Trim();
                    ConvertRuleCombo.Text = grid.GetCellValue(item, "hsgz").ToString().Trim();
                    string xsgz = "";
                    xsgz = grid.GetCellValue(item, "xsgz").ToString().Trim();
                    // xsgz holds "Num" for plain values or "alarm|normal" for alarm display, where
                    // either side may be "Num". Example: "超限|Num" gives index 1, AlarmBox 超限 and
                    // NormalBox 数值.
                    if (xsgz == "Num")
                    {
                        DisplayRuleCombo.SelectedIndex = 0;
                        AlarmBox.Text = "";
                        NormalBox.Text = "";
                    }
                    else
                    {
                        DisplayRuleCombo.SelectedIndex = 1;
                        // Save writes exactly one '|' whenever the rule is not plain Num, so ls[1]
                        // exists for rows it saved.
                        var ls = xsgz.Split('|');
                        if (ls[0].ToString().Trim() == "Num")
                            AlarmBox.Text = "数值";
                        else
                            AlarmBox.Text = ls[0].ToString().Trim();
                        if (ls[1].ToString().Trim() == "Num")
                            NormalBox.Text = "数值";
                        else
                            NormalBox.Text = ls[1].ToString().Trim();
                    }
                    // The 编辑 header together with the SelectedId set above makes Save issue an
                    // UPDATE.
                    title.Header = "编辑";

                    break;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// 新增
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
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
        /// 删除
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BarButtonItem_ItemClick_1(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {
                string sbmc = "";
                int prev_index = SelectedId;
                int[] indices = grid.GetSelectedRowHandles();

                foreach (var item in indices)
                {
                    // The target is read fresh from the first selected row; csmc is kept only for
                    // the confirmation text.
                    SelectedId = Convert.ToInt32(grid.GetCellValue(item, "ID").ToString().Trim());
                    sbmc = grid.GetCellValue(item, "csmc").ToString().Trim();
                    break;
                }
                // In add mode SelectedId is -1 and no delete runs.
                if (SelectedId > 0)
                {
                    if (CameraCommands.ShowAsk("是否删除测试名称： " + sbmc + "？", "删除警告"))
                    {
                        int mm = -1;
                        // Only when ExecuteSQL reports a removed row is the form reset and the
                        // grid reloaded.
                        mm = DatabaseHelper.DBAPI.ExecuteSQL(@"delete from whb_cslx where ID = " + SelectedId);
                        if (mm > 0)
                        {
                            Init();

                            Thread myThread1 = new Thread(LoadData);
                            myThread1.IsBackground = true;
                            myThread1.Start();
                        }
                    }
                    else
                    {
                        SelectedId = prev_index;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Checks run in form order and stop at the first empty field, showing a message
                // and focusing it; convert rule and remark may be empty.
                if (DeviceCombo.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请选择设备名称！");
                    DeviceCombo.Focus();
                    return;
                }
                if (TestNameBox.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入测试名称！");
                    TestNameBox.Focus();
                    return;
                }
                if (TestUnitBox.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入测试单位！");
                    TestUnitBox.Focus();
                    return;
                }
                if (RangeBox.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入取值范围！");
                    RangeBox.Focus();
                    return;
                }
                if (DisplayRuleCombo.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入显示规则！");
                    DisplayRuleCombo.Focus();
                    return;
                }

                // Alarm mode needs both display texts; numeric mode ignores the two boxes.
                if (DisplayRuleCombo.SelectedIndex == 1)
                {
                    if (AlarmBox.Text.Trim() == "" || NormalBox.Text.Trim() == "")
                    {
                        CameraCommands.ShowError("请输入报警和未报警显示值！");
                        AlarmBox.Focus();
                        return;
                    }

                }
                // In alarm mode the text 数值 on either side is stored as Num. Example: alarm 超限 and
                // normal 数值 give "超限|Num". When both sides are 数值 the result is plain Num, which
                // grid_MouseDown later reloads as numeric mode.
                string xsgz = "";
                if (DisplayRuleCombo.SelectedIndex == 0)
                {
                    xsgz = "Num";
                }
                else
                {
                    if (AlarmBox.Text.Trim() == "数值")
                    {
                        if (NormalBox.Text.Trim() == "数值")
                        {
                            xsgz = "Num";
                        }
                        else
                        {
                            xsgz = "Num|" + NormalBox.Text.Trim();
                        }
                    }
                    else
                    {
                        if (NormalBox.Text.Trim() == "数值")
                        {
                            xsgz = AlarmBox.Text.Trim() + "|Num";
                        }
                        else
                        {
                            xsgz = AlarmBox.Text.Trim() + "|" + NormalBox.Text.Trim();
                        }
                    }
                }

                List<String> sql_ls = new List<String>();
                // A positive SelectedId updates that row and leaves its czId unchanged; otherwise
                // a row is inserted under AppState.StationId. Both read the device ID from the
                // selected ComboxItem, so with no selected entry the access throws, the catch
                // swallows it and nothing is saved.
                if (SelectedId > 0)
                {
                    sql_ls.Add(@"update whb_cslx set xsgz = '" + EscapeSql(xsgz) + "',sbId = '" + EscapeSql(((ComboxItem)(DeviceCombo.SelectedItem)).Value.ToString().Trim()) + "',csmc = '" + EscapeSql(TestNameBox.Text.Trim()) + "',csdw = '" + EscapeSql(TestUnitBox.Text.Trim()) + "',sz = '" + EscapeSql(RangeBox.Text.Trim()) + "',hsgz = '" + EscapeSql(ConvertRuleCombo.Text.Trim()) + "',bz = '" + EscapeSql(RemarkBox.Text.Trim()) + "' where id = " + SelectedId + "");
                }
                else
                {
                    sql_ls.Add(@"INSERT INTO whb_cslx (czId,sbId,csmc,csdw,sz,bz,hsgz,xsgz) VALUES ('" + EscapeSql(AppState.StationId) + "','" + EscapeSql(((ComboxItem)(DeviceCombo.SelectedItem)).Value.ToString().Trim()) + "','" + EscapeSql(TestNameBox.Text.Trim()) + "','" + EscapeSql(TestUnitBox.Text.Trim()) + "','" + EscapeSql(RangeBox.Text.Trim()) + "','" + EscapeSql(RemarkBox.Text.Trim()) + "','" + EscapeSql(ConvertRuleCombo.Text.Trim()) + "','" + EscapeSql(xsgz) + "')");
                }

                if (sql_ls.Count > 0)
                {
                    bool b = false;

                    // transactionOp takes the statement list and reports success as a bool; on
                    // success the form returns to add mode and the grid reloads in the background.
                    b = DatabaseHelper.DBAPI.transactionOp(sql_ls);
                    if (b == true)
                    {
                        CameraCommands.ShowWarning("保存成功！");
                        Init();

                        Thread myThread1 = new Thread(LoadData);
                        myThread1.IsBackground = true;
                        myThread1.Start();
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
            catch
            {
            }
        }

        /// <summary>
        /// The alarm and normal panels show only for index 1 (报警状态); this also runs when Init or
        /// grid_MouseDown change the index in code.
        /// </summary>
        private void t_xsgz_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (DisplayRuleCombo.SelectedIndex == 0)
                {
                    AlarmPanel.Visibility = System.Windows.Visibility.Collapsed;
                    NormalPanel.Visibility = System.Windows.Visibility.Collapsed;
                }
                else
                {
                    AlarmPanel.Visibility = System.Windows.Visibility.Visible;
                    NormalPanel.Visibility = System.Windows.Visibility.Visible;
                }
            }
            catch
            {
            }
        }

        private void bbtnExport_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            // Passes the table name WHB_CSLX and the connection string to DataTranLib's Exporter.
            var export = new DataTranLib.Exporter(DatabaseHelper.DBConfig.ConString);
            export.Export("WHB_CSLX");
        }

        private void bbtnImport_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            // After the import LoadData runs on the UI thread; Dispatcher.Invoke from the owning
            // thread runs its delegate directly.
            var import = new DataTranLib.Importer(DatabaseHelper.DBConfig.ConString);
            import.Import("WHB_CSLX");
            LoadData();
        }
    }
}
