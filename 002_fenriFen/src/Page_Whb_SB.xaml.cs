/*
 * Maintains the device list in whb_sb for all stations: the grid shows every device and the form
 * on the right adds or edits one. Clicking a row copies it into the form and sets sel_ID. Save
 * updates that ID, or inserts a new row when sel_ID is -1, and delete removes the selected device.
 * Each successful write resets the form through Init and reloads the grid on a background thread.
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
    /// Page_Whb_SB.xaml 的交互逻辑
    /// </summary>
    public partial class Page_Whb_SB : System.Windows.Controls.Page
    {
        /// <summary>
        /// Device being edited: -1 is add mode, a positive value is the ID taken from a grid row;
        /// Save and delete branch on it.
        /// </summary>
        int sel_ID = -1;

        public Page_Whb_SB()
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
                // The first device type (串口) becomes the default before the grid loads in the
                // background.
                DeviceTypeCombo.SelectedIndex = 0;
                Thread myThread1 = new Thread(LoadData);
                myThread1.IsBackground = true;
                myThread1.Start();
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
                // Reads every device with no station filter, ordered by ID. The result is bound
                // through the Dispatcher because this runs on a worker thread, and errors leave
                // the grid unchanged.
                MySql.Data.MySqlClient.MySqlDataAdapter mda = new MySql.Data.MySqlClient.MySqlDataAdapter(@"select ID,sbmc,bz,xynr_s,xynr_f,lx from whb_sb order by ID", DatabaseHelper.DBConfig.ConString);
                System.Data.DataTable dt = new System.Data.DataTable();
                mda.Fill(dt);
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

        private void Init()
        {
            try
            {
                // Returns the form to add mode with empty texts, the type reset to its first entry
                // and sel_ID -1.
                DeviceNameBox.Text = "";
                RemarkBox.Text = "";
                SendProtocolBox.Text = "";
                ReceiveProtocolBox.Text = "";
                DeviceTypeCombo.SelectedIndex = 0;
                title.Header = "新增";
                sel_ID = -1;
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
                // Only the first selected row is copied; with no selection nothing changes.
                int[] indices = grid.GetSelectedRowHandles();

                foreach (var item in indices)
                {
                    sel_ID = Convert.ToInt32(grid.GetCellValue(item, "ID").ToString().Trim());
                    DeviceNameBox.Text = grid.GetCellValue(item, "sbmc").ToString().Trim();
                    SendProtocolBox.Text = grid.GetCellValue(item, "xynr_f").ToString().Trim();
                    ReceiveProtocolBox.Text = grid.GetCellValue(item, "xynr_s").ToString().Trim();
                    RemarkBox.Text = grid.GetCellValue(item, "bz").ToString().Trim();
                    // The type is stored as the entry's text, so setting Text reselects 串口 or 网络
                    // by matching it.
                    DeviceTypeCombo.Text = grid.GetCellValue(item, "lx").ToString().Trim();
                    title.Header = "编辑";

                    break;
                }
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
                int prev_index = sel_ID;
                int[] indices = grid.GetSelectedRowHandles();

                foreach (var item in indices)
                {
                    // The target comes from the first selected row; in add mode sel_ID is -1 and
                    // no delete runs.
                    sel_ID = Convert.ToInt32(grid.GetCellValue(item, "ID").ToString().Trim());
                    sbmc = grid.GetCellValue(item, "sbmc").ToString().Trim();
                    break;
                }
                if (sel_ID > 0)
                {
                    if (CameraCommands.ShowAsk("是否删除设备： " + sbmc + "？", "删除警告"))
                    {
                        int mm = -1;
                        // Test types refer to devices through sbId and their page lists them with
                        // an INNER JOIN, so tests of a removed device no longer appear there.
                        mm = DatabaseHelper.DBAPI.ExecuteSQL(@"delete from whb_sb where ID = " + sel_ID);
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
                        sel_ID = prev_index;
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
                // Validation stops at the first missing value and focuses it. The send protocol is
                // checked before the receive protocol, and the remark may be empty.
                if (DeviceNameBox.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入设备名称！");
                    DeviceNameBox.Focus();
                    return;
                }
                if (DeviceTypeCombo.SelectedIndex < 0)
                {
                    CameraCommands.ShowError("请选择设备类型！");
                    DeviceTypeCombo.Focus();
                    return;
                }
                if (SendProtocolBox.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入发送协议！");
                    SendProtocolBox.Focus();
                    return;
                }
                if (ReceiveProtocolBox.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入接收协议！");
                    ReceiveProtocolBox.Focus();
                    return;
                }

                List<String> sql_ls = new List<String>();
                if (sel_ID > 0)
                {
                    // Both statements store the combo's display text in lx rather than its index,
                    // and every text passes through EscapeSql before being quoted; the update keys
                    // on sel_ID.
                    sql_ls.Add(@"update whb_sb set sbmc = '" + EscapeSql(DeviceNameBox.Text.Trim()) + "',lx = '" + EscapeSql(DeviceTypeCombo.Text.Trim()) + "',xynr_s = '" + EscapeSql(ReceiveProtocolBox.Text.Trim()) + "',xynr_f = '" + EscapeSql(SendProtocolBox.Text.Trim()) + "',bz = '" + EscapeSql(RemarkBox.Text.Trim()) + "' where id = " + sel_ID + "");
                }
                else
                {
                    sql_ls.Add(@"INSERT INTO whb_sb (lx,sbmc,xynr_s,xynr_f,bz) VALUES ('" + EscapeSql(DeviceTypeCombo.Text.Trim()) + "','" + EscapeSql(DeviceNameBox.Text.Trim()) + "','" + EscapeSql(ReceiveProtocolBox.Text.Trim()) + "','" + EscapeSql(SendProtocolBox.Text.Trim()) + "','" + EscapeSql(RemarkBox.Text.Trim()) + "')");
                }

                if (sql_ls.Count > 0)
                {
                    bool b = false;

                    // transactionOp reports success as a bool; on success the form returns to add
                    // mode and the grid reloads.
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

        private void bbtnExport_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            // Hands the table name WHB_SB and the connection string to DataTranLib's Exporter.
            var export = new DataTranLib.Exporter(DatabaseHelper.DBConfig.ConString);
            export.Export("WHB_SB");
        }

        private void bbtnImport_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            // LoadData runs synchronously on the UI thread after the import; Dispatcher.Invoke
            // from the owning thread runs the binding directly.
            var import = new DataTranLib.Importer(DatabaseHelper.DBConfig.ConString);
            import.Import("WHB_SB");
            LoadData();
        }
    }
}
