/*
 * Maintains the current station's cable-termination monitor rows in table cdsbb. LoadData reads
 * the rows on a background thread and binds them to the grid. A grid click copies the first
 * selected row into the side form and switches it to edit mode, and Save either updates that row
 * or inserts a new one, then reloads. Two fields are the shared state: sel_index is 0 in add mode
 * and the row ID in edit mode, and sbid is the device type ID that every insert or update writes,
 * so LoadData must have run before a save.
 */
using System;
using System.Collections.Generic;
using System.Data;
using DevExpress.Xpf.Editors;
using DevExpress.Xpf.Grid;
using MySql.Data.MySqlClient;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading;
using DevExpress.Xpf.Charts;
using System.Data.SqlClient;
using System.Windows.Markup;
using System.Windows.Media.Media3D;
using System.IO.Ports;
using DataTranLib;

namespace fenriFen
{
    /// <summary>
    /// Page_cdsbb.xaml 的交互逻辑
    /// </summary>
    public partial class Page_cdsbb : Page
    {
        /// <summary>
        /// Row ID being edited or deleted; 0 means Save inserts a new row. A grid click or Delete
        /// sets it, and Init resets it to 0.
        /// </summary>
        int sel_index = 0;
        /// <summary>
        /// ID of the cable-termination type row in whb_sb. LoadData reads it, and Save writes it
        /// unquoted into the sbId column, so it stays empty until LoadData has run.
        /// </summary>
        string sbid = "";
       
        public Page_cdsbb()
        {
            InitializeComponent();
        }
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // The query runs on a background thread so it does not block the page; LoadData hands
            // the result back to the UI thread itself.
            Thread th = new Thread(LoadData);
            th.IsBackground = true;
            th.Start();
        }
        private void LoadData()
        {
            try
            {
                // Read again on every load, so sbid always matches the current whb_sb row for this
                // device type.
                sbid = DatabaseHelper.DBAPI.getSQLReturn("select ID from whb_sb where sbmc = '电缆成端监测'").ToString().Trim();
                // The constant sblx column gives the grid a device type label without a join; only
                // rows of AppState.StationId are read, ordered by ID.
                MySqlDataAdapter dap = new MySqlDataAdapter("select ID,'电缆成端监测' as sblx,sbmc,wzmc,ipdz,tdh,bz,yxj from cdsbb where czId = @czId Order by ID", DatabaseHelper.DBConfig.ConString);
                dap.SelectCommand.Parameters.AddWithValue("@czId", AppState.StationId);
                DataTable dt = new DataTable();
                dap.Fill(dt);

                // The grid belongs to the UI thread, so the binding goes through the Dispatcher;
                // when LoadData is called from the UI thread, as after an import, Invoke runs the
                // delegate directly.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    grid.ItemsSource = dt;
                }));

                dt.Dispose();
                dap.Dispose();
            }
            catch
            { }

        }

        /// <summary>
        /// Returns the form to add mode: sel_index 0, header 新增, empty fields, the IP box
        /// pre-filled with the 192.168.1. prefix, and priority index 1, which is the item 2.
        /// </summary>
        private void Init()
        {
            try
            {
                sel_index = 0;
                 
                title.Header = "新增";
                t_sbmc.Text = "";
                t_wzmc.Text = "";
                t_ipdz.Text = "192.168.1.";
                t_tdh.Text = "";
                t_bz.Text = "";
                t_yxj.SelectedIndex = 1;
            }
            catch
            { }
        }

        private void BarButtonItem_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {
                Init();
            }
            catch
            { }
        }

        private void BarButtonItem_ItemClick_1(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {
                string str = "";
                // Only the first selected row is used. With nothing selected the loop body never
                // runs, so sel_index keeps its earlier value and str stays empty.
                int prev_index = sel_index;
                int[] rowIndex = grid.GetSelectedRowHandles();
                foreach (int RowHandle in rowIndex)
                {
                    sel_index = Convert.ToInt32(grid.GetCellValue(RowHandle, "ID").ToString().Trim());

                    str = grid.GetCellValue(RowHandle, "sbmc").ToString().Trim();
                    break;

                }
                // A positive ID is needed, so nothing is deleted in add mode when no row was
                // picked earlier.
                if (sel_index > 0)
                {
                    if (CameraCommands.ShowAsk("是否删除成端监测： " + str + "？", "删除警告"))
                    {
                        int ret = -1;
                       
                        // sel_index is an int and goes into the statement as a bare number; for
                        // example, ID 12 gives delete from cdsbb where ID = 12.
                        ret = DatabaseHelper.DBAPI.ExecuteSQL("delete from cdsbb where ID = " + sel_index + "");
                        // The form is reset and the grid reloaded in the background only when a
                        // row was actually removed.
                        if (ret > 0)
                        {
                            Init();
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
            { }
        }

        private void grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Copies the first selected row into the form fields, the same way Delete picks
                // its row.
                int[] rowIndex = grid.GetSelectedRowHandles();
                foreach (int RowHandle in rowIndex)
                {
                    sel_index = Convert.ToInt32(grid.GetCellValue(RowHandle, "ID").ToString().Trim());

                    t_bz.Text = grid.GetCellValue(RowHandle, "bz").ToString().Trim();
                    t_tdh.Text = grid.GetCellValue(RowHandle, "tdh").ToString().Trim();

                    t_sbmc.Text = grid.GetCellValue(RowHandle, "sbmc").ToString().Trim();
                    t_wzmc.Text = grid.GetCellValue(RowHandle, "wzmc").ToString().Trim();
                    t_ipdz.Text = grid.GetCellValue(RowHandle, "ipdz").ToString().Trim();
                    t_yxj.Text = grid.GetCellValue(RowHandle, "yxj").ToString().Trim();

                    // The header changes to 编辑 to show that Save will now update row sel_index
                    // instead of inserting.
                    title.Header = "编辑";

                    break;
                }
            }
            catch
            { }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {

            try
            {
                // Checks run in form order and stop at the first empty or invalid field, which
                // gets the focus.
                if (t_sbmc.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入电缆名称");
                    t_sbmc.Focus();
                    return;
                }
                if (t_wzmc.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入所在位置");
                    t_wzmc.Focus();
                    return;
                }

                if (t_ipdz.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入IP地址");
                    t_ipdz.Focus();
                    return;

                }

                if (t_tdh.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入设备通道号");
                    t_tdh.Focus();
                    return;

                }

                // tdh is placed into the SQL without quotes, so it must pass IsNum before the
                // statement is built.
                if (!CameraCommands.IsNum(t_tdh.Text.Trim()))
                {
                    CameraCommands.ShowError("通道号输入必须位数字");
                    t_tdh.Focus();
                    return;
                }
                if (t_yxj.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请选择优先级");
                    t_yxj.Focus();
                    return;

                }


                // transactionOp takes a list of statements; here both branches add exactly one.
                List<string> strSqlArray = new List<string>(); // 可以一次执行多条语句
                // sel_index picks update or insert. After clicking row 5 the statement ends with
                // where id = 5; after Init a new row is inserted for AppState.StationId.
                if (sel_index > 0)
                {
                    // Text fields are escaped with MySqlHelper.EscapeString and quoted; tdh and
                    // sbid go in as bare numbers.
                    strSqlArray.Add("update cdsbb set sbmc = '" + MySqlHelper.EscapeString(t_sbmc.Text.Trim()) + "',wzmc = '" + MySqlHelper.EscapeString(t_wzmc.Text.Trim()) + "',ipdz = '" + MySqlHelper.EscapeString(t_ipdz.Text.Trim()) + "',bz = '" + MySqlHelper.EscapeString(t_bz.Text.Trim()) + "',tdh = " + t_tdh.Text.Trim() + ",yxj = '" + MySqlHelper.EscapeString(t_yxj.Text.Trim()) + "',sbId = " + sbid + " where id = " + sel_index);
                }
                else
                { //添加
                    strSqlArray.Add("INSERT INTO cdsbb (czId,sbmc,wzmc,ipdz,bz,tdh,sbId,yxj) VALUES (" + AppState.StationId + ",'" + MySqlHelper.EscapeString(t_sbmc.Text.Trim()) + "','" + MySqlHelper.EscapeString(t_wzmc.Text.Trim()) + "','" + MySqlHelper.EscapeString(t_ipdz.Text.Trim()) + "','" + MySqlHelper.EscapeString(t_bz.Text.Trim()) + "'," + t_tdh.Text.Trim() + "," + sbid + ",'" + MySqlHelper.EscapeString(t_yxj.Text.Trim()) + "')");
                }


                if (strSqlArray.Count > 0)
                {
                    bool ret = false;
                    ret = DatabaseHelper.DBAPI.transactionOp(strSqlArray);
                    // On success the form returns to add mode and the grid reloads; on failure the
                    // entered values stay in the form.
                    if (ret)
                    {
                        CameraCommands.ShowWarning("保存成功！");
                        Init();
                        Thread th = new Thread(LoadData);
                        th.IsBackground = true;
                        th.Start();
                    }
                    else
                    {
                        CameraCommands.ShowError("保存失败，请与管理员联系！");
                    }
                }
                else
                {
                    CameraCommands.ShowError("保存失败，请与管理员联系！");
                    return;
                }
            }
            catch
            { }
        }

        private void bbtnExport_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            (new Exporter(DatabaseHelper.DBConfig.ConString)).Export("CDSBB");
        }

        private void bbtnImport_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            (new Importer(DatabaseHelper.DBConfig.ConString)).Import("CDSBB");
            // Reloads on the calling UI thread once Import returns, not on a background thread as
            // elsewhere.
            this.LoadData();
        }
        
    }
}
