/*
 * Lists the bpbjb rows of the current station in a DevExpress grid and edits them in a side panel.
 * The constructor fills the two combo boxes, and Page_Loaded then fills the grid through
 * ReloadData. Selecting a row copies its columns into the panel. Save validates the panel and
 * either updates the selected row or inserts a new one, using parameterized commands through
 * ExecuteWithParameters. The grid selection is the shared state: with no row selected, save
 * inserts. Delete, import and the inspection check each change the table and then reload the grid,
 * which also makes BPBJRowTextStyleConverter recompute the row colours.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.IO;
using System.Windows.Media.Animation;
using DevExpress.Xpf.Grid;
using System.Data;
using MySql.Data.MySqlClient;
using OpenFileDialog = System.Windows.Forms.OpenFileDialog;
using DialogResult = System.Windows.Forms.DialogResult;

namespace fenriFen
{
    /// <summary>
    /// Page_BPBJ.xaml 的交互逻辑
    /// </summary>
    public partial class Page_BPBJ : Page
    {
        public Page_BPBJ()
        {
            InitializeComponent();
            // The last argument is an SQL condition fragment starting with "and". It limits the
            // category list to rows whose dlmc matches either pattern.
            CameraCommands.LoadComm(CategoryComboBox, "v_lxb", "mc", "ID", " and (dlmc like '%消防%' or dlmc like '%备件%') ");
            // ryxm is passed for both column arguments, so the stored zrr value is the person's
            // name itself. The list is limited to the current station.
            CameraCommands.LoadComm(ResponsibleComboBox, "rygkb", "ryxm", "ryxm", string.Format(" and (rylx = '内部' and czId={0}) ", AppState.StationId));
        }
        #region 数据载入

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            ReloadData();
        }

        private void ReloadData()
        {
            try 
            {
                // The left join adds the category name as lxmc and keeps items whose lxId has no
                // match in lxb.
                string sql = string.Format("select a.*, b.mc lxmc from bpbjb a left join lxb b on a.lxId=b.id where a.czId={0} order by a.id", AppState.StationId);
                // On failure the error is only logged and the grid keeps its previous ItemsSource.
                grid.ItemsSource = DatabaseHelper.DBAPI.Query(sql);
            } 
            catch (Exception ex)
            {
                Log.WriteLogEntry("Page_BPBJ.ReloadData()", ex.Message);
            }
        }

        /// <summary>
        /// 添加新行
        /// </summary>
        private void AddNew()
        {
            try
            {
                title.Header = "新增";
                img.Source = null;
                FireItemCheckBox.IsChecked = false;
                // Every TextBox inside pnlEdit is emptied, not only the ones that save writes.
                UIHelper.FindAllChild<TextBox>(pnlEdit).ForEach(txt => txt.Text = "");
                // Index 0 selects the first entry rather than none. A new item therefore gets the
                // first category and person unless the user changes them.
                UIHelper.FindAllChild<ComboBox>(pnlEdit).ForEach(cmb => cmb.SelectedIndex = 0);
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("AddNew()", ex.Message);
            }
        }
        #endregion

        private void btnAddNew_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            // The selection is cleared first so that btnSave_Click finds no selected row, takes id
            // -1 and inserts instead of updating.
            grid.SelectedItem = null;
            AddNew();
        }

        private void btnDelete_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try 
            {
                // Count() is checked first, so the confirmation dialog appears only when at least
                // one row is selected.
                if (grid.GetSelectedRowHandles().Count() > 0 && 
                    MessageBox.Show("您确认要删除选定的数据吗？", "请您确认", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
                {
                    string ids = "";
                    foreach (int i in grid.GetSelectedRowHandles())
                    {
                        // The IDs are joined with commas. For example, selected rows with IDs 4
                        // and 7 give "4,7".
                        ids += (ids == "" ? "" : ",") + grid.GetCellValue(i, "ID").ToString().Trim();
                    }
                    string sql = string.Format("delete from bpbjb where ID in ({0}) ", ids);
                    int r = DatabaseHelper.DBAPI.ExecuteSQL(sql);
                    // The grid reloads only when at least one row was deleted.
                    if (r > 0)
                    {
                        ReloadData();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("BarButtonItem_ItemClick_1()", ex.Message);
            }
        }

        private void btnSelectPic_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "图像文件|*.jpg;*.png;*.jpeg;*.bmp;*.gif";
            if(dialog.ShowDialog()==DialogResult.OK)
            {
                byte[] bytePic = null;
                bytePic = CameraCommands.FileContent(dialog.FileName);
                // The limit is 2 * 1024 * 1024 = 2,097,152 bytes. The picture is only shown here;
                // it is written to the database when the item is saved.
                if (bytePic.Length > 2 * 1024 * 1024)
                    CameraCommands.ShowError("图片大小不能超过2M。");
                else
                {
                    if (bytePic != null)
                    {
                        MemoryStream ms = new MemoryStream(bytePic);
                        img.Source = CameraCommands.ToBitmapImage(ms);
                    }
                }
            }
        }

        private void bbtnExport_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            var exp_imp = new DataTranLib.Exporter(DatabaseHelper.DBConfig.ConString);
            // The whole BPBJB table is handed to DataTranLib over the same connection string the
            // page uses.
            exp_imp.Export("BPBJB");
        }

        private void bbtnImport_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            var exp_imp = new DataTranLib.Importer(DatabaseHelper.DBConfig.ConString);
            exp_imp.Import("BPBJB");
            // The grid is reloaded after importing so it shows the imported rows.
            ReloadData();
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The && chain stops at the first empty required field or invalid number, so only
                // that one is reported and focused.
                bool validate = Validate(NameTextBox, "名称");
                validate = validate && Validate(CodeTextBox, "编号");
                validate = validate && Validate(QuantityTextBox, "数量");
                validate = validate && Validate(UnitTextBox, "单位");
                validate = validate && ValidateInt(QuantityTextBox);
                validate = validate && ValidateInt(WarningQuantityTextBox);
                validate = validate && ValidateInt(SparePartQuantityTextBox);
                Int32 n = 0;
                // The inspection interval is optional, but a value must parse to a positive
                // integer. "0", "-3" and "abc" are all rejected. The method then returns at once
                // without saving.
                if (!string.IsNullOrEmpty(InspectionIntervalTextBox.Text) && !(Int32.TryParse(InspectionIntervalTextBox.Text, out n) && n > 0))
                {
                    validate = false;
                    CameraCommands.ShowError("请输入一个有效数值");
                    InspectionIntervalTextBox.SelectAll();
                    InspectionIntervalTextBox.Focus();
                    return;
                }
                if (validate)
                {
                    // A panel with no picture stores NULL in pic, which clears any earlier picture
                    // on update.
                    object pic = img.Source == null ? (object)DBNull.Value : CameraCommands.BitmapImageToByte(img.Source as BitmapImage);
                    // Only the first selected row is edited. With nothing selected, id is -1.
                    int id = grid.GetSelectedRowHandles().Count() <= 0 ? -1 : Convert.ToInt32(grid.GetCellValue(grid.GetSelectedRowHandles()[0], "ID").ToString());
                    string updateSql = "update bpbjb set mc=@mc, bh=@bh, xh=@xh, xfsb=@xfsb, lxId=@lxId, sl=@sl, dw=@dw, jcqx=@jcqx, zrr=@zrr, yjsl=@yjsl, bjsl=@bjsl, bz=@bz, pic=@pic where id=@id ";

                    string insert = "insert into bpbjb(bh, mc, xh, xfsb, lxId, czId, sl, dw, jcqx, zrr, yjsl, bjsl, bz, pic) ";
                    string value = " values(@bh, @mc, @xh, @xfsb, @lxId, @czId, @sl, @dw, @jcqx, @zrr, @yjsl, @bjsl, @bz, @pic) ";
                    var insertSql = insert + value;
                    var parameters = new MySqlParameter[]
                    {
                        new MySqlParameter("@mc", ParamS(NameTextBox)),
                        new MySqlParameter("@bh", ParamS(CodeTextBox)),
                        new MySqlParameter("@xh", ParamS(ModelTextBox)),
                        new MySqlParameter("@xfsb", FireItemCheckBox.IsChecked == true ? 1 : 0),
                        new MySqlParameter("@lxId", ParamI(CategoryComboBox)),
                        new MySqlParameter("@czId", AppState.StationId),
                        new MySqlParameter("@sl", ParamI(QuantityTextBox)),
                        new MySqlParameter("@dw", ParamS(UnitTextBox)),
                        new MySqlParameter("@jcqx", ParamI(InspectionIntervalTextBox)),
                        new MySqlParameter("@zrr", ParamS(ResponsibleComboBox)),
                        new MySqlParameter("@yjsl", ParamI(WarningQuantityTextBox)),
                        new MySqlParameter("@bjsl", ParamI(SparePartQuantityTextBox)),
                        new MySqlParameter("@bz", ParamS(RemarkTextBox)),
                        new MySqlParameter("@pic", pic),
                        new MySqlParameter("@id", id)
                    };
                    // Quantity and the two levels are checked above; ParamI converts them
                    // while the parameters are built.
                    var result = ExecuteWithParameters(id > 0 ? updateSql : insertSql, parameters);
                    // ExecuteNonQuery reports the rows affected, so a result below 1 means nothing
                    // was written. The grid is then not reloaded.
                    if (result < 1)
                    {
                        CameraCommands.ShowError("保存失败，请与管理员联系！");
                        return;
                    }
                    CameraCommands.ShowWarning("保存成功！");
                    ReloadData();
                }
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("btnSave_Click()", ex.Message);
            }
        }

        private void grid_SelectionChanged(object sender, GridSelectionChangedEventArgs e)
        {
            // With several rows selected, the panel shows only the first one.
            int rh = grid.GetSelectedRowHandles().Count() > 0 ? grid.GetSelectedRowHandles()[0] : -1;
            int id = rh < 0 ? -1 : Convert.ToInt32(grid.GetCellValue(rh, "ID").ToString());
            if(rh >= 0)
            {
                NameTextBox.Text = RowValue(rh, "mc").ToString();
                CodeTextBox.Text = RowValue(rh, "bh").ToString();
                ModelTextBox.Text = RowValue(rh, "xh").ToString();
                // The checkbox is ticked only when xfsb reads exactly "1", the same test the
                // converter uses.
                FireItemCheckBox.IsChecked = RowValue(rh, "xfsb").ToString() == "1";
                // The value is set as a string to match the category values loaded in the
                // constructor.
                CategoryComboBox.SelectedValue = RowValue(rh, "lxId").ToString();
                QuantityTextBox.Text = RowValue(rh, "sl").ToString();
                UnitTextBox.Text = RowValue(rh, "dw").ToString();
                InspectionIntervalTextBox.Text = RowValue(rh, "jcqx").ToString();
                InspectorTextBox.Text = RowValue(rh, "jcr").ToString();
                ResponsibleComboBox.Text = RowValue(rh, "zrr").ToString();
                WarningQuantityTextBox.Text = RowValue(rh, "yjsl").ToString();
                SparePartQuantityTextBox.Text = RowValue(rh, "bjsl").ToString();
                RemarkTextBox.Text = RowValue(rh, "bz").ToString();
                // A DBNull picture fails the byte[] cast and gives null.
                byte[] bytePic = RowValue(rh, "pic") as byte[];
                // The image is cleared first so a row without a picture does not keep showing the
                // previous row's picture.
                img.Source = null;
                if (bytePic != null)
                {
                    MemoryStream ms = new MemoryStream(bytePic);
                    img.Source = CameraCommands.ToBitmapImage(ms);
                }
            }
        }

        private void btnCheck_ItemClick(object sender, RoutedEventArgs e)
        {
            int rh = grid.GetSelectedRowHandles().Count() > 0 ? grid.GetSelectedRowHandles()[0] : -1;
            int id = rh < 0 ? -1 : Convert.ToInt32(grid.GetCellValue(rh, "ID").ToString());
            // A selected row is required; without one the click does nothing.
            if(id >= 0)
            {
                string name = RowValue(rh, "mc")?.ToString();
                var mbr = MessageBox.Show(string.Format("您是否已完成 '{0}' 的检查？\n\t点击'是'将更新此检查日期。", name), "请您确认", MessageBoxButton.YesNo);
                if (mbr == MessageBoxResult.Yes)
                {
                    try
                    {
                        // jcrq takes the database server's now(). This date drives the orange
                        // overdue colour in BPBJRowTextStyleConverter.
                        string sql = "update bpbjb set jcr=@jcr, jcrq=now() where id=@id";
                        var b = ExecuteWithParameters(sql,
                            new MySqlParameter("@jcr", AppState.userName == null ? "" : AppState.userName),
                            new MySqlParameter("@id", id));
                        if (b < 1)
                        {
                            CameraCommands.ShowError("确认检查失败，请连续系统管理员");
                            return;
                        }
                        // Reloading refreshes jcr and jcrq in the grid and recomputes the row
                        // colour.
                        ReloadData();
                    }
                    catch (Exception ex)
                    {
                        Log.WriteLogEntry("btnCheck_ItemClick()", ex.Message);
                    }
                }
            }
        }

        private bool ValidateInt(TextBox txt)
        {
            Int32 v;
            // An empty field passes. Otherwise the trimmed text must parse as Int32: " 12 "
            // passes, while "1.5" or a value beyond Int32 range fails.
            if (!string.IsNullOrEmpty(txt.Text.Trim()) && !Int32.TryParse(txt.Text.Trim(), out v))
            {
                CameraCommands.ShowError("请输入一个有效数值");
                txt.SelectAll();
                txt.Focus();
                return false;
            }
            return true;
        }

        private bool Validate(TextBox txt, string name)
        {
            // Text made only of whitespace counts as empty.
            if(txt.Text.Trim() == "")
            {
                CameraCommands.ShowError(string.Format("请输入{0}", name));
                txt.Focus();
                return false;
            }
            return true;
        }

        /// <summary>
        /// 转换字符串
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        private string SafeS(string text) => text == null ? "" : text.Replace("\\", "\\\\").Replace("'", "''");
        /// <summary>
        /// 转换字符串
        /// </summary>
        /// <param name="txt"></param>
        /// <returns></returns>
        private string SafeS(TextBox txt) => SafeS(txt.Text);
        /// <summary>
        /// 转换下拉框的已选值
        /// </summary>
        /// <param name="cmb"></param>
        /// <returns></returns>
        private string SafeS(ComboBox cmb) => cmb.SelectedIndex == -1 ? "" : SafeS(cmb.SelectedValue.ToString());
        /// <summary>
        /// 转换整数值
        /// </summary>
        /// <param name="txt"></param>
        /// <returns></returns>
        private string SafeI(TextBox txt) => string.IsNullOrEmpty(txt.Text.Trim()) ? "null" : Convert.ToInt32(txt.Text.Trim()).ToString();
        /// <summary>
        /// 转换下拉框的已选值
        /// </summary>
        /// <param name="cmb"></param>
        /// <returns></returns>
        private string SafeI(ComboBox cmb) => cmb.SelectedIndex == -1 ? "null" : Convert.ToInt32(cmb.SelectedValue.ToString()).ToString();
        /// <summary>
        /// 转换浮点值
        /// </summary>
        /// <param name="txt"></param>
        /// <returns></returns>
        private string SafeF(TextBox txt) => string.IsNullOrEmpty(txt.Text.Trim()) ? "null" : Convert.ToSingle(txt.Text.Trim()).ToString();
        
        /// <summary>
        /// The text is sent as typed, without trimming.
        /// </summary>
        private object ParamS(TextBox txt) => txt.Text ?? "";
        /// <summary>
        /// SelectedValue is sent as a string, and "" when nothing is selected.
        /// </summary>
        private object ParamS(ComboBox cmb) => cmb.SelectedIndex == -1 ? "" : cmb.SelectedValue.ToString();
        /// <summary>
        /// An empty field becomes DBNull, so the column is set to NULL. Other text goes through
        /// Convert.ToInt32, which throws on a non-integer; the caller's catch then logs the error.
        /// </summary>
        private object ParamI(TextBox txt) => string.IsNullOrEmpty(txt.Text.Trim()) ? (object)DBNull.Value : Convert.ToInt32(txt.Text.Trim());
        /// <summary>
        /// With nothing selected the column gets NULL. Otherwise the selected value must convert to
        /// an integer.
        /// </summary>
        private object ParamI(ComboBox cmb) => cmb.SelectedIndex == -1 ? (object)DBNull.Value : Convert.ToInt32(cmb.SelectedValue.ToString());

        /// <summary>
        /// Each call opens its own connection from the configured connection string and returns the
        /// number of affected rows.
        /// </summary>
        private int ExecuteWithParameters(string sql, params MySqlParameter[] parameters)
        {
            // The using blocks close the connection and dispose the command even when
            // ExecuteNonQuery throws. The exception still reaches the caller's catch block.
            using (var conn = new MySqlConnection(DatabaseHelper.DBConfig.ConString))
            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddRange(parameters);
                conn.Open();
                return cmd.ExecuteNonQuery();
            }
        }

        private object CellValue(int row, string fieldName) => grid.GetCellValue(row, fieldName);
        /// <summary>
        /// Reads the column by name from the underlying DataRowView. This also reaches columns such
        /// as pic and jcr that the grid may not show.
        /// </summary>
        private object RowValue(int row, string fieldName) => (grid.GetRow(row) as DataRowView)[fieldName];
    }
}
