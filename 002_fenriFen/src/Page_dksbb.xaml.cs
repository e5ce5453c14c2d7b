/*
 * Maintains the current station's lighting controller rows in table dksbb, each with a row and
 * column position, a main and a (Q) address set, and a linked drawing element. Page_Loaded starts
 * LoadData on a background thread and fills the row and column pickers. A grid click loads the
 * first selected row into the form in edit mode. Save builds one update or insert from the form,
 * and the 选择 button opens Frm_DXF_Preview with SetText as its callback to fill the drawing link
 * field. sel_index and sbid are shared by all handlers: sel_index is 0 for add mode, and sbid must
 * be loaded by LoadData before a save.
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
    /// Page_dksbb.xaml 的交互逻辑
    /// </summary>
    public partial class Page_dksbb : Page
    {
        /// <summary>
        /// Row ID being edited or deleted; 0 means Save inserts. A grid click or Delete sets it,
        /// and Init resets it.
        /// </summary>
        int sel_index = 0;
        /// <summary>
        /// ID of the 灯光控制 type row in whb_sb. LoadData fills it, and Save writes it as a bare
        /// number into sbId.
        /// </summary>
        string sbid = "";
       
        public Page_dksbb()
        {
            InitializeComponent();
        }
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // LoadComm runs on the UI thread while the query runs in the background; the two do
            // not share state.
            Thread th = new Thread(LoadData);
            th.IsBackground = true;
            th.Start();

            //加载公共设备信息
            LoadComm();

        }
        /// <summary>
        /// Fills the pickers with the labels that are stored in szp and szl: rows 第1行 to 第8行 (i
        /// from 1 to 8) and columns 第1列 to 第49列 (j from 1 to 49).
        /// </summary>
        private void LoadComm()
        {
            try
            {
                for (int i = 1; i < 9; i++)
                {
                    t_szp.Items.Add("第" + i + "行");
                }

                for (int j = 1; j < 50; j++)
                {
                    t_szl.Items.Add("第" + j + "列");
                }
            }
            catch
            { }
        }
        private void LoadData()
        {
            try
            {
                // Read again on every load so sbid matches the current whb_sb entry.
                sbid = DatabaseHelper.DBAPI.getSQLReturn("select ID from whb_sb where sbmc = '灯光控制'").ToString().Trim();
                // Selects this station's rows with a constant sblx label column. The q_ columns
                // come last here, but the grid binds by field name, so column order does not
                // matter.
                MySqlDataAdapter dap = new MySqlDataAdapter("select ID,'灯光控制' as sblx,szp,szl,ipdz,dzh,tdh,ObjectId,bz,q_ipdz,q_tdh,q_dzh from dksbb where czId = @czId Order by ID", DatabaseHelper.DBConfig.ConString);
                dap.SelectCommand.Parameters.AddWithValue("@czId", AppState.StationId);
                DataTable dt = new DataTable();
                dap.Fill(dt);

                // Binding must happen on the UI thread. When LoadData is called from the UI thread
                // after an import, Invoke runs the delegate in place.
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
        /// Returns the form to add mode: no row or column selected, IP boxes pre-filled with
        /// 192.168.1., and both device address boxes set to 254.
        /// </summary>
        private void Init()
        {
            try
            {
                sel_index = 0;
                
                title.Header = "新增";
                t_szp.SelectedIndex = -1;
                t_szl.SelectedIndex = -1;
                t_ipdz.Text = "192.168.1.";
                t_dzh.Text = "254";
                t_tdh.Text = "";
                t_ObjectId.Text = "";
                t_bz.Text = "";
                t_q_ipdz.Text = "192.168.1.";
                t_q_dzh.Text = "254";
                t_q_tdh.Text = "";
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
                // Only the first selected row counts. With no selection, sel_index keeps its
                // previous value and the prompt text stays empty.
                int prev_index = sel_index;
                int[] rowIndex = grid.GetSelectedRowHandles();
                foreach (int RowHandle in rowIndex)
                {
                    sel_index = Convert.ToInt32(grid.GetCellValue(RowHandle, "ID").ToString().Trim());

                    // The prompt names the device by position; for example, 第3行 and 第12列 give 第3行
                    // 第12列.
                    str = grid.GetCellValue(RowHandle, "szp").ToString().Trim() + " " + grid.GetCellValue(RowHandle, "szl").ToString().Trim();
                    break;

                }
                if (sel_index > 0)
                {
                    if (CameraCommands.ShowAsk("是否删除： " + str + "灯控设备？", "删除警告"))
                    {
                        int ret = -1;
                        
                        // The ID goes in as a bare number; the grid is reset and reloaded only if
                        // a row was deleted.
                        ret = DatabaseHelper.DBAPI.ExecuteSQL("delete from dksbb where ID = " + sel_index + "");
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

        private void bbtnExport_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            (new Exporter(DatabaseHelper.DBConfig.ConString)).Export("DKSBB");
        }

        private void bbtnImport_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            (new Importer(DatabaseHelper.DBConfig.ConString)).Import("DKSBB");
            // Reloads synchronously on the UI thread after Import returns.
            this.LoadData();
        }

        private void grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Copies every field of the first selected row into the form, including the
                // drawing link and the (Q) set, and marks edit mode.
                int[] rowIndex = grid.GetSelectedRowHandles();
                foreach (int RowHandle in rowIndex)
                {
                    sel_index = Convert.ToInt32(grid.GetCellValue(RowHandle, "ID").ToString().Trim());
                    t_bz.Text = grid.GetCellValue(RowHandle, "bz").ToString().Trim();
                    t_tdh.Text = grid.GetCellValue(RowHandle, "tdh").ToString().Trim();
                    t_szp.Text = grid.GetCellValue(RowHandle, "szp").ToString().Trim();
                    t_szl.Text = grid.GetCellValue(RowHandle, "szl").ToString().Trim();
                    t_ipdz.Text = grid.GetCellValue(RowHandle, "ipdz").ToString().Trim();
                    t_dzh.Text = grid.GetCellValue(RowHandle, "dzh").ToString().Trim();
                    t_ObjectId.Text = grid.GetCellValue(RowHandle, "ObjectId").ToString().Trim();
                    
                    t_q_ipdz.Text = grid.GetCellValue(RowHandle, "q_ipdz").ToString().Trim();
                    t_q_dzh.Text = grid.GetCellValue(RowHandle, "q_dzh").ToString().Trim();
                    t_q_tdh.Text = grid.GetCellValue(RowHandle, "q_tdh").ToString().Trim();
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
                // The row picker is checked by SelectedIndex (Init sets it to -1), and the column
                // picker by its text.
                if (t_szp.SelectedIndex < 0)
                {
                    CameraCommands.ShowError("请选择所在行");
                    t_szp.Focus();
                    return;
                }
                if (t_szl.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请选择所在列");
                    t_szl.Focus();
                    return;
                }

                if (t_ipdz.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入IP地址");
                    t_ipdz.Focus();
                    return;

                }
                if (t_dzh.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入设备地址");
                    t_dzh.Focus();
                    return;

                }

                // dzh and tdh are written unquoted, so both must pass IsNum. The (Q) fields are
                // quoted and are not checked.
                if (!CameraCommands.IsNum(t_dzh.Text.Trim()))
                {
                    CameraCommands.ShowError("设备地址号输入必须位数字");
                    t_dzh.Focus();
                    return;
                }

                if (t_tdh.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入设备通道号");
                    t_tdh.Focus();
                    return;

                }

                if (!CameraCommands.IsNum(t_tdh.Text.Trim()))
                {
                    CameraCommands.ShowError("通道号输入必须位数字");
                    t_tdh.Focus();
                    return;
                }
                // A drawing link is required, so a device cannot be saved until the picker or the
                // user has filled t_ObjectId.
                if (t_ObjectId.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请选择图纸关联编号");
                    t_ObjectId.Focus();
                    return;
                }


                // transactionOp takes a list; each branch adds exactly one statement.
                List<string> strSqlArray = new List<string>(); // 可以一次执行多条语句
                // A positive sel_index updates that row; for example, after clicking row 9 the
                // update ends with where id = 9. Otherwise a new row is inserted under
                // AppState.StationId.
                if (sel_index > 0)
                {
                    // Positions, IP addresses, remark, (Q) fields and objectId are escaped and
                    // quoted; sbId, tdh and dzh are numbers.
                    strSqlArray.Add("update dksbb set sbId = " + sbid + ",szp = '" + MySqlHelper.EscapeString(t_szp.Text.Trim()) + "',szl = '" + MySqlHelper.EscapeString(t_szl.Text.Trim()) + @"',ipdz = '" + MySqlHelper.EscapeString(t_ipdz.Text.Trim()) + "',q_ipdz = '" + MySqlHelper.EscapeString(t_q_ipdz.Text.Trim()) + @"',bz = '" + MySqlHelper.EscapeString(t_bz.Text.Trim()) + "',tdh = " + t_tdh.Text.Trim() + ",dzh = " + t_dzh.Text.Trim() + ",q_tdh = '" + MySqlHelper.EscapeString(t_q_tdh.Text.Trim()) + "',q_dzh = '" + MySqlHelper.EscapeString(t_q_dzh.Text.Trim()) + "',objectId = '" + MySqlHelper.EscapeString(t_ObjectId.Text.Trim()) + "' where id = " + sel_index);
                }
                else
                { //添加
                    strSqlArray.Add("INSERT INTO dksbb (czId,sbId,szp,szl,ipdz,bz,tdh,dzh,ObjectId,q_ipdz,q_tdh,q_dzh) VALUES (" + AppState.StationId + "," + sbid + ",'" + MySqlHelper.EscapeString(t_szp.Text.Trim()) + "','" + MySqlHelper.EscapeString(t_szl.Text.Trim()) + "','" + MySqlHelper.EscapeString(t_ipdz.Text.Trim()) + "','" + MySqlHelper.EscapeString(t_bz.Text.Trim()) + "'," + t_tdh.Text.Trim() + "," + t_dzh.Text.Trim() + ",'" + MySqlHelper.EscapeString(t_ObjectId.Text.Trim()) + "','" + MySqlHelper.EscapeString(t_q_ipdz.Text.Trim()) + "','" + MySqlHelper.EscapeString(t_q_tdh.Text.Trim()) + "','" + MySqlHelper.EscapeString(t_q_dzh.Text.Trim()) + "')");
                }


                if (strSqlArray.Count > 0)
                {
                    bool ret = false;
                    ret = DatabaseHelper.DBAPI.transactionOp(strSqlArray);
                    // Success resets the form and reloads the grid in the background; failure
                    // keeps the input so it can be corrected.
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

        private void Button_Click_3(object sender, RoutedEventArgs e)
        {
            try
            {
                // The preview opens only when a drawing path is configured; otherwise the button
                // does nothing.
                if (AppState.CAD_Path != "")
                {
                    // SetText(string) is passed as the callback, so the window writes back into
                    // t_ObjectId without holding a reference to this page's controls.
                    Frm_DXF_Preview frm = new Frm_DXF_Preview(SetText);
                    frm.DXF_Path = AppState.CAD_Path;
                    // Show is non-modal, so the form stays usable while the preview is open.
                    frm.Show();
                }
            }
            catch
            { }

        }


        /// <summary>
        /// Callback overload that always targets the drawing link box.
        /// </summary>
        private void SetText(string str)
        {
           
            SetText(t_ObjectId, str);
            
          
        }

        /// <summary>
        /// Writes the given text into the given TextBox.
        /// </summary>
        private void SetText(TextBox t, string str)
        {
            t.Text = str;
        }

       
    }
}
