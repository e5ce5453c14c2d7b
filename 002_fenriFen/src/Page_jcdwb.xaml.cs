/*
 * Lists the jcdwb rows of the current station in a DevExpress grid and edits one row at a time in
 * a form of text boxes, combo boxes and radio buttons. On load, five combo boxes are filled from
 * lxb, and then the grid is queried from v_jcdwb. Selecting a grid row copies its columns into the
 * form. Save inserts a row when no grid row is selected and otherwise updates the selected ID,
 * building the SQL text through the SafeS, SafeI and SafeF helpers. Delete, import, save and
 * camera location all end in ReloadData so the grid shows the database again, and a converter
 * shades rows gray when sxtId or data is empty.
 */
using System;
using System.Linq;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Data;
using System.Globalization;
using System.Windows.Media;

namespace fenriFen {
    /// <summary>
    /// Page_jcdwb.xaml 的交互逻辑
    /// </summary>
    public partial class Page_jcdwb : Page {
        public Page_jcdwb() {
            InitializeComponent();
        }

        /// <summary>
        /// The combo boxes are filled before the grid so that values later copied into them by
        /// grid_SelectionChanged can match existing items.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e) {
            // 加载选项框
            CameraCommands.LoadComm(t_zsblx, "lxb", "mc", "ID", " and dlId=1", "");
            CameraCommands.LoadComm(t_sblx, "lxb", "mc", "ID", " and dlId=2", "");
            CameraCommands.LoadComm(t_bjlx, "lxb", "mc", "ID", " and dlId=3", "");
            CameraCommands.LoadComm(t_jflx, "lxb", "mc", "ID", " and dlId=4", "");
            CameraCommands.LoadComm(t_hw_zrlx, "lxb", "mc", "ID", " and dlId=5", "");
            //Grid数据加载
            ReloadData();
        }

        #region 工具函数
        /// <summary>
        /// 重新加载数据
        /// </summary>
        private void ReloadData() {
            // Any failure is only logged, and the grid keeps its previous ItemsSource; the log tag
            // names Page_Loaded even when the call comes from a button.
            try {
                // Only rows whose czId equals AppState.StationId are shown, and Save writes that
                // same StationId, so new rows appear after the reload.
                string sql = string.Format("select * from v_jcdwb where czId={0} order by id", AppState.StationId);
                grid.ItemsSource = DatabaseHelper.DBAPI.Query(sql);
            } catch (Exception ex) {
                Log.WriteLogEntry("Page_jcdwb.Page_Loaded()", ex.Message);
            }
        }

        /// <summary>
        /// 增加新记录
        /// </summary>
        private void AddNew() {
            // Resets the form to its defaults: empty texts, no combo selection, the sbfs 0 radio
            // checked, hw_jl 10 and hw_fsl 0.9.
            try {
                t_dwmc.Text = "";
                t_zsblx.SelectedIndex = -1;
                t_jcdxmc.Text = "";
                t_sblx.SelectedIndex = -1;
                t_sbfs_0.IsChecked = true;
                t_sbfs_1.IsChecked = false;
                t_lzsc.Text = "";
                t_bjlx.SelectedIndex = -1;
                t_hw_jl.Text = "10";
                t_hw_fsl.Text = "0.9";
                t_hw_zrlx.SelectedIndex = -1;
                t_jflx.SelectedIndex = -1;
                t_yz0.Text = t_yz1.Text = t_yz2.Text = t_yz3.Text = "";
                t_ObjectId.Text = "";
                t_sxtId.Text = "";
                t_data.Text = "";
                title.Header = "新增";
            } catch { }
        }
        #endregion

        #region 按钮事件
        // 增加记录
        private void btnAddNew_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e) {
            // Clearing the selection first makes btnSave_Click find no selected row and build an
            // insert instead of an update.
            grid.SelectedItem = null;
            AddNew();
        }
        // 删除记录
        private void btnDelete_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e) {
            try {
                // With no selected row nothing is asked or deleted.
                if (grid.GetSelectedRowHandles().Count() > 0) {
                    if (MessageBox.Show("您确认要删除选定的数据吗？", "请您确认", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK) {
                        string IDs = "";
                        foreach (int row in grid.GetSelectedRowHandles()) {
                            // The IDs of all selected rows are joined with commas, for example
                            // rows with ID 3, 7 and 12 give "3,7,12", for the IN list below.
                            IDs += (IDs == "" ? "" : ",") + grid.GetCellValue(row, "ID").ToString().Trim();
                        }
                        string sql = string.Format("delete from jcdwb where ID in ({0}) ", IDs);
                        int iRes = DatabaseHelper.DBAPI.ExecuteSQL(sql);
                        // The grid is reloaded only when at least one row was removed; the form
                        // still shows the deleted values.
                        if (iRes > 0) {
                            ReloadData();
                        }
                    }
                }
            } catch (Exception ex) {
                Log.WriteLogEntry("BarButtonItem_ItemClick_1()", ex.Message);
            }
        }

        // 选择摄像头
        private void btnSelectCamera_Click(object sender, RoutedEventArgs e) {
            PtzCameraWindow frm = new PtzCameraWindow();
            frm.CameraNameText.Text = t_dwmc.Text;
            frm.txtData.Text = "";
            // The camera box is cleared before the dialog opens and given back if it is cancelled.
            string sxtId = t_sxtId.Text;
            t_sxtId.Text = "";
            if (frm.ShowDialog() == true) {
                t_data.Text = frm.txtData.Text;
                t_sxtId.Text = frm.txtCamId.Text;
                // 直接定位摄像头
                if (sender == btnLocate) {
                    // Only btnLocate writes to the database here: the selected row's ID, or -1
                    // with no selection, which skips the update. Only sxtId and data are changed,
                    // and no other form field is saved.
                    int row = grid.GetSelectedRowHandles().Count() > 0 ? Convert.ToInt32(grid.GetCellValue(grid.GetSelectedRowHandles()[0], "ID").ToString()) : -1;
                    if (row > 0) {
                        string sql = string.Format("update jcdwb set sxtId={0}, data='{1}' where id={2}", SafeI(t_sxtId), SafeS(t_data), row);
                        int iRes = DatabaseHelper.DBAPI.ExecuteSQL(sql);
                        // Zero affected rows still counts as success here, while Save needs at
                        // least one.
                        if (iRes >= 0) {
                            ReloadData();
                        } else {
                            CameraCommands.ShowError("保存失败！");
                        }
                    }
                }
            } else {
                t_sxtId.Text = sxtId;
            }
        }

        // 导出
        private void bbtnExport_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e) {
          // Export does not touch the grid, so no reload follows it.
          new DataTranLib.Exporter(DatabaseHelper.DBConfig.ConString).Export("JCDWB");
        }
        // 导入
        private void bbtnImport_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e) {
          new DataTranLib.Importer(DatabaseHelper.DBConfig.ConString).Import("JCDWB");
          // Reloaded because the import may have changed the jcdwb rows shown in the grid.
          ReloadData();
        }
        // 保存
        private void btnSave_Click(object sender, RoutedEventArgs e) {
            try {
                // 验证数据
                if (t_sblx.SelectedIndex < 0) {
                    // Checks run in this order; the first failure shows a message, focuses that
                    // field and stops before any SQL is built.
                    CameraCommands.ShowError("请选择设备所属类型"); t_sblx.Focus(); return;
                }
                if (t_dwmc.Text.Trim() == "") {
                    CameraCommands.ShowError("请输入点位名称"); t_dwmc.Focus(); return;
                }
                if (t_jcdxmc.Text.Trim() == "") {
                    CameraCommands.ShowError("请输入监测对象名称"); t_jcdxmc.Focus(); return;
                }
                //sql参数处理
                int row = grid.GetSelectedRowHandles().Count() > 0 ? Convert.ToInt32(grid.GetCellValue(grid.GetSelectedRowHandles()[0], "ID").ToString()) : -1;
                //新增
                string sql;
                // No selection gives -1, and any ID of 0 or less is also treated as a new row.
                if (row <= 0) {
                    // The 19 columns pair in order with the 8 values of the first format and the
                    // 11 of the second. Text columns are quoted, while numeric ones come bare from
                    // SafeI or SafeF, which may give null.
                    sql = "insert into jcdwb(dwmc, zsblxId, jcdxmc, sblxId, bjlxId, hw_jl, hw_fsl, hw_zrlxId, jflxId, sbfs, lzsc, yz0, yz1, yz2, yz3, czId, ObjectId, sxtId, data) ";
                    sql += string.Format(" values('{0}', {1}, '{2}', {3}, {4}, {5}, {6}, {7}, ", SafeS(t_dwmc), SafeI(t_zsblx), SafeS(t_jcdxmc), SafeI(t_sblx), SafeI(t_bjlx), SafeI(t_hw_jl), SafeF(t_hw_fsl), SafeI(t_hw_zrlx));
                    sql += string.Format(" {0}, {1}, {2}, '{3}', '{4}', '{5}', '{6}', {7}, '{8}', {9}, '{10}') ",
                        SafeI(t_jflx), t_sbfs_1.IsChecked==true?1:0, SafeF(t_lzsc), SafeS(t_yz0), SafeS(t_yz1), SafeS(t_yz2), SafeS(t_yz3),
                        AppState.StationId, SafeS(t_ObjectId), SafeI(t_sxtId), SafeS(t_data)
                    );
                } else {
                    sql = string.Format("update jcdwb set dwmc='{0}', zsblxId={1}, jcdxmc='{2}', sblxId={3}, ",
                        SafeS(t_dwmc), SafeI(t_zsblx), SafeS(t_jcdxmc), SafeI(t_sblx)
                    );
                    sql += string.Format("bjlxId={0}, hw_jl={1}, hw_fsl={2}, hw_zrlxId={3}, jflxId={4}, ",
                        SafeI(t_bjlx), SafeI(t_hw_jl), SafeF(t_hw_fsl), SafeI(t_hw_zrlx), SafeI(t_jflx)
                    );
                    sql += string.Format("sbfs={0}, lzsc={1}, yz0='{2}', yz1='{3}', yz2='{4}', yz3='{5}', ",
                        t_sbfs_1.IsChecked == true ? 1 : 0, SafeF(t_lzsc), SafeS(t_yz0), SafeS(t_yz1), SafeS(t_yz2), SafeS(t_yz3)
                    );
                    // czId is rewritten to the current station, so an updated row always belongs
                    // to the station being viewed.
                    sql += string.Format("czId={0}, ObjectId='{1}', sxtId={2}, data='{3}' where id={4} ",
                        AppState.StationId, SafeS(t_ObjectId), SafeI(t_sxtId), SafeS(t_data), row
                    );
                }
                // A non-numeric entry in a numeric box makes Convert throw before this line; the
                // exception is only logged, and the user sees no message.
                int iRes = DatabaseHelper.DBAPI.ExecuteSQL(sql);
                if (iRes >= 1) {
                    CameraCommands.ShowWarning("保存成功！");
                    ReloadData();
                } else {
                    CameraCommands.ShowError("保存失败，请与管理员联系！");
                }
            } catch (Exception ex) {
                Log.WriteLogEntry("btnSave_Click()", ex.Message);
            }
        }

        /// <summary>
        /// Doubles each single quote, so O'Neil becomes O''Neil and stays inside the '...' literal
        /// it is placed in.
        /// </summary>
        string SafeS(TextBox txt) {
            return txt.Text.Replace("'", "''");
        }
        string SafeS(ComboBox cmb) {
            // No selection gives an empty string rather than null.
            return cmb.SelectedIndex == -1 ? "" : cmb.SelectedValue.ToString().Replace("'", "''"); 
        }
        string SafeI(TextBox txt) {
            // Blank or whitespace text gives the SQL word null. Otherwise the trimmed text is
            // parsed and printed again, so " 42 " becomes 42, and "4.5" or "abc" throw a
            // FormatException.
            return string.IsNullOrEmpty(txt.Text.Trim()) ? "null" : Convert.ToInt32(txt.Text.Trim()).ToString();
        }
        string SafeI(ComboBox cmb) {
            // Gives null when nothing is selected or the selected value is empty; otherwise the
            // value must parse as an int.
            return (cmb.SelectedIndex != -1 && !string.IsNullOrEmpty(cmb.SelectedValue.ToString())) ? Convert.ToInt32(cmb.SelectedValue.ToString()).ToString() : "null";
        }
        string SafeF(TextBox txt) {
            // Like SafeI but parsed as a float, so blank gives null and "0.9" gives 0.9.
            return string.IsNullOrEmpty(txt.Text.Trim()) ? "null" : Convert.ToSingle(txt.Text.Trim()).ToString();
        }
        #endregion

        #region grid事件
        #region 取值
        object CellValue(int row, string fieldName) {
            return grid.GetCellValue(row, fieldName);
        }
        object RowValue(int row, string fieldName) {
            // Reads the column straight from the row's DataRowView by the view's column name,
            // unlike CellValue, which goes through the grid.
            return (grid.GetRow(row) as DataRowView)[fieldName];
        }
        #endregion

        // CAD上单选监测点
        private void btnSelectObjectId_Click(object sender, RoutedEventArgs e) {
            try {
                // Nothing opens when no CAD path is set.
                if (AppState.CAD_Path != "") {
                    Frm_DXF_Preview frm = new Frm_DXF_Preview(new SetTextHandler(SetObjectId));
                    frm.DXF_Path = AppState.CAD_Path;
                    // The preview is modeless and calls SetObjectId back with the picked text, so
                    // t_ObjectId changes later while the page stays usable.
                    frm.Show();
                }
            } catch (Exception ex) {
                Log.WriteLogEntry("btnSelectObjectId_Click()", ex.Message);
            }
        }
        private void SetObjectId(string str) {
            t_ObjectId.Text = str;
        }

        private void grid_SelectionChanged(object sender, DevExpress.Xpf.Grid.GridSelectionChangedEventArgs e) {
            int row = grid.GetSelectedRowHandles().Count() > 0 ? grid.GetSelectedRowHandles()[0] : -1;
            int ID = row >= 0 ? Convert.ToInt32(grid.GetCellValue(row, "ID").ToString()) : -1;
            // With no selected row the form keeps whatever it showed before.
            if (row >= 0) {
                // Null database values come back as DBNull, whose ToString is empty, so they show
                // as empty boxes.
                t_dwmc.Text = RowValue(row, "dwmc").ToString();
                t_zsblx.SelectedValue = RowValue(row, "zsblxId").ToString();
                t_jcdxmc.Text = RowValue(row, "jcdxmc").ToString();
                t_sblx.SelectedValue = RowValue(row, "sblxId").ToString();
                // Appending "" makes DBNull an empty string. Only the value 1 checks the sbfs 1
                // radio; anything else, null included, checks sbfs 0.
                int sbfs = RowValue(row, "sbfs") + "" == "1" ? 1 : 0;
                t_sbfs_0.IsChecked = sbfs == 0;
                t_sbfs_1.IsChecked = sbfs == 1;
                t_lzsc.Text = RowValue(row, "lzsc").ToString();
                t_bjlx.SelectedValue = RowValue(row, "bjlxId").ToString();
                t_hw_jl.Text = RowValue(row, "hw_jl").ToString();
                t_hw_fsl.Text = RowValue(row, "hw_fsl").ToString();
                t_hw_zrlx.SelectedValue = RowValue(row, "hw_zrlxId").ToString();
                t_jflx.SelectedValue = RowValue(row, "jflxId").ToString();
                t_yz0.Text = RowValue(row, "yz0").ToString();
                t_yz1.Text = RowValue(row, "yz1").ToString();
                t_yz2.Text = RowValue(row, "yz2").ToString();
                t_yz3.Text = RowValue(row, "yz3").ToString();
                t_ObjectId.Text = RowValue(row, "ObjectId").ToString();
                t_sxtId.Text = RowValue(row, "sxtId").ToString();
                t_data.Text = RowValue(row, "data").ToString();
            }
        }
        #endregion

        private void TableView_RowUpdated(object sender, DevExpress.Xpf.Grid.RowEventArgs e) {

        }
    }

    public class RowTextStyleConverter : IValueConverter {
        /// <summary>
        /// Concatenating with "" turns DBNull into an empty string, so a null or empty sxtId or
        /// data gives Gray. Anything that is not a DataRowView gets Black.
        /// </summary>
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            if (value is System.Data.DataRowView) {
                DataRowView drv = value as DataRowView;
                return (string.IsNullOrEmpty(drv["sxtId"] + "") || string.IsNullOrEmpty(drv["data"] + "")) ? System.Windows.Media.Brushes.Gray : System.Windows.Media.Brushes.Black;
            } else {
                return System.Windows.Media.Brushes.Black;
            }
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            // The conversion works one way only; a binding that tries to convert back gets
            // NotSupportedException.
            throw new NotSupportedException();
        }
    }
}
