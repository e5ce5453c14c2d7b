/*
 * Lists the ktsbb rows of the current station (AppState.StationId) in a grid and edits them
 * through a side form. Selecting a grid row copies its fields into the form and stores its ID in
 * sel_index. On save, sel_index decides between an UPDATE (above 0) and an INSERT (0). Init clears
 * the form and sets sel_index back to 0, and it runs after new, delete and a successful save, each
 * followed by a reload through LoadData. Form text goes into the SQL through SafeS and SafeI.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using System.Linq;

namespace fenriFen
{
    /// <summary>
    /// Page_ktsbb.xaml 的交互逻辑
    /// </summary>
    public partial class Page_ktsbb : Page
    {
        /// <summary>
        /// ID of the row loaded into the form, with 0 meaning a new record; grid selection and
        /// delete set it, Init resets it.
        /// </summary>
        public Int32 sel_index = 0;
        
        public Page_ktsbb()
        {
            InitializeComponent();
        }

        // 页面加载
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Selects the second priority item by default, the same default Init applies.
            this.Dispatcher.Invoke(new Func<int>(() => t_yxj.SelectedIndex = 1));

            LoadData();
        }

        // 加载数据
        private void LoadData()
        {
            try
            {
                // Only the current station's rows are fetched, ordered by ID.
                string sql_Str = string.Format(@"select ID,sbmc,wzmc,fzh,yxsj,ipdz,tdh,ObjectId,bz,yxj from ktsbb where czId = {0} Order by ID",AppState.StationId);
                DataTable dt = DatabaseHelper.DBAPI.Query(sql_Str);
                // LoadData also runs on a worker thread after a delete, so the grid assignment
                // goes through the Dispatcher onto the UI thread.
                this.Dispatcher.Invoke(new Func<object>(() => grid.ItemsSource = dt));

            }
            catch (Exception ex)
            {
                // On failure the error is only logged and the grid keeps its previous rows.
                Log.WriteLogEntry("Page_ktsbb.LoadData()", ex.Message);
            }
        }

        // 初始化
        private void Init()
        {
            try
            {
                // With sel_index at 0 the next save takes the INSERT branch.
                sel_index = 0;
                title.Header = "新增";
                t_sbmc.Text = "";
                t_wzmc.Text = "";
                t_fzh.SelectedIndex = -1;
                t_yxsj.SelectedIndex = -1;
                t_ipdz.Text = "192.168.1.";
                t_tdh.Text = "";
                t_ObjectId.Text = "";
                t_bz.Text = "";
                t_yxj.SelectedIndex = 1;
            }
            catch
            {

            }
        }


        // 新增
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

        // 删除
        private void BarButtonItem_ItemClick_1(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {
                string sbmc = "";

                // Kept so the edited row can be restored if the user declines the delete.
                int prev_index = sel_index;
                int[] rows = grid.GetSelectedRowHandles();

                // Only the first selected row is used because of the break. With nothing selected,
                // sel_index keeps its value, so the row last loaded into the form is the one
                // offered for deletion.
                foreach (var r in rows)
                {
                    sel_index = Convert.ToInt32(grid.GetCellValue(r, "ID").ToString().Trim());
                    sbmc = grid.GetCellValue(r, "sbmc").ToString().Trim();

                    break;
                }

                if (sel_index > 0)
                {
                    if (CameraCommands.ShowAsk("是否删除空调： " + sbmc + "？", "删除警告"))
                    {
                        Int32 liret = -1;
                        // The result counts as success only when above 0; otherwise the form and
                        // grid stay as they are.
                        liret = DatabaseHelper.DBAPI.ExecuteSQL(@"delete from ktsbb where ID = " + sel_index);

                        if (liret > 0)
                        {
                            Init();
                            // The reload runs on a background thread so the click handler returns
                            // at once, and IsBackground keeps that thread from holding the process
                            // open.
                            Thread t = new Thread(LoadData);
                            t.IsBackground = true;
                            t.Start();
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

        // CAD坐标拾取
        private void Button_Click_3(object sender, RoutedEventArgs e)
        {
            try
            {
                // The preview opens only when a CAD path is set; with an empty path the click does
                // nothing.
                if (AppState.CAD_Path != "")
                {
                    // The preview gets SetText as its callback, so the value it sends back lands
                    // in t_ObjectId.
                    Frm_DXF_Preview d = new Frm_DXF_Preview(new SetTextHandler(SetText));
                    d.DXF_Path = AppState.CAD_Path;
                    d.Show();
                }

            }
            catch
            {

            }
        }

        #region 代理方法
        // 代理方法
        private void SetText(string str)
        {
            SetText(t_ObjectId, str);
        }

        private void SetText(TextBox t, string str)
        {
            t.Text = str;
        }
        #endregion

        // 保存
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                #region 字段检查

                // 空调设备名称
                if (t_sbmc.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入空调设备名称");
                    t_sbmc.Focus();
                    return;
                }

                // 所在位置
                if (t_wzmc.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入所在位置");
                    t_wzmc.Focus();
                    return;
                }

                // IP地址
                if (t_ipdz.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入IP地址");
                    t_ipdz.Focus();
                    return;
                }

                // 通道号
                if(t_tdh.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入设备通道号");
                    t_tdh.Focus();
                    return;
                }
                // The channel number must also pass IsNum, because SafeI later parses it with
                // Convert.ToInt32.
                if (CameraCommands.IsNum(t_tdh.Text.Trim()) == false)
                {
                    CameraCommands.ShowError("通道号输入必须位数字");
                    t_tdh.Focus();
                    return;
                }

                // 优先级
                if(t_yxj.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请选择优先级");
                    t_yxj.Focus();
                    return;
                }
                #endregion

                List<string> sql_list = new List<string>();
                #region 编辑
                // A loaded row (sel_index above 0) is updated in place. Otherwise a new row is
                // inserted, and only the insert writes czId, tying the row to the current station.
                if (sel_index > 0)
                {
                    // Text fields are quoted after SafeS, and numeric fields go unquoted after
                    // SafeI. For example, t_tdh "3" becomes 3, and an empty fzh selection becomes
                    // the literal null.
                    string sql = string.Format("update ktsbb set " +
                        "sbmc='{0}', wzmc ='{1}', ipdz='{2}', bz='{3}', tdh={4}, yxj={5}, objectId='{6}', fzh={7}, yxsj={8} where id={9} ",
                        SafeS(t_sbmc), SafeS(t_wzmc), SafeS(t_ipdz), SafeS(t_bz), SafeI(t_tdh), SafeI(t_yxj), SafeS(t_ObjectId),
                        SafeI(t_fzh), SafeI(t_yxsj), sel_index);

                    sql_list.Add(sql);

                }
                #endregion

                #region 新增
                else
                {
                    string sql = string.Format(@"INSERT INTO ktsbb (sbmc,wzmc,ipdz,bz,ObjectId,czId,fzh,yxsj,tdh,yxj) " +
                        " VALUES ('{0}', '{1}', '{2}', '{3}', '{4}', {5}, {6}, {7}, {8}, {9})",
                        SafeS(t_sbmc), SafeS(t_wzmc), SafeS(t_ipdz), SafeS(t_bz), SafeS(t_ObjectId), AppState.StationId,
                        SafeI(t_fzh), SafeI(t_yxsj), SafeI(t_tdh), SafeI(t_yxj));

                    sql_list.Add(sql);
                }
                #endregion

                if (sql_list.Count > 0)
                {
                    bool flag = false;
                    // transactionOp receives the one-statement list. On true, the form is reset
                    // and the grid reloaded on this thread.
                    flag = DatabaseHelper.DBAPI.transactionOp(sql_list);
                    if (flag)
                    {
                        CameraCommands.ShowWarning("保存成功！");
                        Init();
                        LoadData();
                    }
                    else
                        CameraCommands.ShowError("保存失败，请与管理员联系！");
                }
                else
                    CameraCommands.ShowError("保存失败，请与管理员联系！");
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("Page_ktsbb.Button_Click()", ex.Message);
            }
        }

        #region SQL 处理
        private string SafeS(TextBox txt)
        {
            // Doubles backslashes and single quotes so the text stays inside a quoted SQL literal;
            // for example, O'Neil becomes O''Neil.
            return txt.Text.Replace("\\", "\\\\").Replace("'", "''");
        }

        private string SafeI(TextBox txt)
        {
            // Blank text gives "null". Otherwise the trimmed text is parsed as Int32 and printed
            // back, so " 12 " becomes 12. Non-numeric text throws, and Button_Click catches and
            // logs the exception.
            return string.IsNullOrEmpty(txt.Text.Trim()) ? "null" : Convert.ToInt32(txt.Text.Trim()).ToString();
        }

        private string SafeI(ComboBox cmb)
        {
            // No selection gives "null". Otherwise the selected ComboBoxItem's Content text is
            // parsed as Int32, so the items must hold numeric content; an item "5" yields 5.
            return cmb.SelectedIndex == -1 ? "null" :
                string.IsNullOrEmpty((cmb.SelectedItem as ComboBoxItem)?.Content.ToString()) ? "null" : Convert.ToInt32((cmb.SelectedItem as ComboBoxItem)?.Content.ToString()).ToString();

        }
        #endregion

        #region 导出/导入
        // 导出
        private void bbtnExport_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            // Both export and import use the configured connection string and the table name
            // KTSBB.
            new DataTranLib.Exporter(DatabaseHelper.DBConfig.ConString).Export("KTSBB");
        }

        // 导入
        private void bbtnImport_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            new DataTranLib.Importer(DatabaseHelper.DBConfig.ConString).Import("KTSBB");
            // Reloads so imported rows appear in the grid.
            LoadData();
        }
        #endregion

        // 选择event
        private void grid_SelectionChanged(object sender, DevExpress.Xpf.Grid.GridSelectionChangedEventArgs e)
        {

            try
            {
                int[] rows = grid.GetSelectedRowHandles();
                // Only the first selected row is shown. An emptied selection gives -1, which
                // leaves the form untouched.
                int i = rows.Length > 0 ? rows[0] : -1;

                if(i >= 0)
                {
                    sel_index = Convert.ToInt32(grid.GetCellValue(i, "ID").ToString().Trim());
                    // Null cells come back as DBNull, whose ToString is empty, so missing values
                    // clear the matching fields.
                    t_bz.Text = grid.GetCellValue(i, "bz").ToString().Trim();
                    t_tdh.Text = grid.GetCellValue(i, "tdh").ToString().Trim();
                    t_sbmc.Text = grid.GetCellValue(i, "sbmc").ToString().Trim();
                    t_wzmc.Text = grid.GetCellValue(i, "wzmc").ToString().Trim();
                    t_ipdz.Text = grid.GetCellValue(i, "ipdz").ToString().Trim();
                    t_yxj.Text = grid.GetCellValue(i, "yxj").ToString().Trim();
                    t_ObjectId.Text = grid.GetCellValue(i, "ObjectId").ToString().Trim();
                    t_fzh.Text = grid.GetCellValue(i, "fzh").ToString().Trim();
                    t_yxsj.Text = grid.GetCellValue(i, "yxsj").ToString().Trim();

                    // Marks the form as editing; Init sets the header back to new.
                    title.Header = "编辑";
                }


            }
            catch
            { }

        }

    }
}
