/*
 * A WPF page that maintains the sgbjsbb rows of the current station (AppState.StationId), shown in
 * a DevExpress grid and edited through the controls in pnlEdit. Selecting a grid row copies its
 * columns into the edit controls. btnSave_Click then writes the controls back, as an update of the
 * selected row's ID or, when no row is selected, as an insert stamped with the station ID.
 * Page_Loaded fills both combo boxes before the first LoadData, and delete and import call
 * LoadData again afterwards.
 */
namespace fenriFen
{
    using DataTranLib;
    using DevExpress.Xpf.Bars;
    using DevExpress.Xpf.Grid;
    using System;
    using System.Data;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;

    public partial class Page_sgbjsbb : Page
    {
        public Page_sgbjsbb()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Casts the row behind the handle to DataRowView; any other row object makes the as-cast
        /// null and the indexer throw.
        /// </summary>
        private object RowValue(int row, string fieldName) => 
            (this.grid.GetRow(row) as DataRowView)[fieldName];

        /// <summary>
        /// Blank input yields the bare SQL word null, which is embedded without quotes; other input
        /// is parsed as a float and re-printed, so " 2.50 " becomes "2.5", and non-numeric text
        /// throws, which btnSave_Click catches.
        /// </summary>
        private string SafeF(TextBox txt) => 
            string.IsNullOrEmpty(txt.Text.Trim()) ? "null" : Convert.ToSingle(txt.Text.Trim()).ToString();

        /// <summary>
        /// Trims and reformats integers, so " 042" becomes "42"; "4.5" or letters throw a
        /// FormatException.
        /// </summary>
        private string SafeI(TextBox txt) => 
            string.IsNullOrEmpty(txt.Text.Trim()) ? "null" : Convert.ToInt32(txt.Text.Trim()).ToString();

        /// <summary>
        /// With no selection this gives null; otherwise SelectedValue must parse as an integer.
        /// </summary>
        private string SafeI(ComboBox cmb) => 
            (cmb.SelectedIndex == -1) ? "null" : Convert.ToInt32(cmb.SelectedValue.ToString()).ToString();

        /// <summary>
        /// A three-state box maps checked to 1, unchecked to 0 and indeterminate to null.
        /// </summary>
        private string SafeI(CheckBox cb) => 
            (cb.IsChecked == true) ? "1" : ((cb.IsChecked == false) ? "0" : "null");

        /// <summary>
        /// Doubles each single quote so the text can sit inside a quoted SQL literal, e.g. O'Hara
        /// becomes O''Hara; the text is not trimmed.
        /// </summary>
        private string SafeS(TextBox txt) => 
            txt.Text.Replace("'", "''");

        /// <summary>
        /// Unlike SafeI, no selection yields an empty string, so the column receives '' rather than
        /// null.
        /// </summary>
        private string SafeS(ComboBox cmb) => 
            ((cmb.SelectedIndex == -1) ? "" : cmb.SelectedValue.ToString().Replace("'", "''"));

        private void SetText(string str)
        {
            // The one-string overload always targets t_ObjectId.
            this.SetText(this.t_ObjectId, str);
        }

        private void SetText(TextBox t, string str)
        {
            t.Text = str;
        }

        private bool Validate(TextBox txt, string name)
        {
            // Text that is empty or only whitespace counts as missing; the box then gets focus and
            // the method returns false.
            bool flag = true;
            if (txt.Text.Trim() == "")
            {
                CameraCommands.ShowError($"请输入{name}");
                txt.Focus();
                flag = false;
            }
            return flag;
        }

        private void bbtnAddNew_ItemClick(object sender, ItemClickEventArgs e)
        {
            try
            {
                // Save updates the selected row, so the selection is cleared for an insert.
                this.grid.SelectedItem = null;
                // Any exception raised while clearing is ignored.
                this.Init();
            }
            catch
            {
            }
        }

        private void bbtnDelete_Itemclick(object sender, ItemClickEventArgs e)
        {
            // Only the first selected row is deleted, and its ID cell must hold an integer.
            if (this.grid.GetSelectedRowHandles().Length != 0)
            {
                int rowHandle = this.grid.GetSelectedRowHandles()[0];
                int id = Convert.ToInt32(this.grid.GetCellValue(rowHandle, "ID").ToString().Trim());
                string name = this.grid.GetCellValue(rowHandle, "mc").ToString().Trim();
                if (CameraCommands.ShowAsk($"是否删除：{name}？", "删除警告"))
                {
                    // If no row is affected, nothing is reloaded and no message is shown.
                    int ret = DatabaseHelper.DBAPI.ExecuteSQL($"delete from sgbjsbb where ID ={id} ");
                    if (ret > 0)
                    {
                        base.Dispatcher.Invoke(new Action(this.LoadData));
                        this.Init();
                    }
                }
            }
        }

        private void bbtnExport_ItemClick(object sender, ItemClickEventArgs e)
        {
            new Exporter(DatabaseHelper.DBConfig.ConString).Export("SGBJSBB");
        }

        private void bbtnImport_ItemClick(object sender, ItemClickEventArgs e)
        {
            new Importer(DatabaseHelper.DBConfig.ConString).Import("SGBJSBB");
            // Only import reloads the grid, since export leaves the table unchanged.
            this.LoadData();
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Because && short-circuits, only the first empty required box reports an error
                // and takes focus; t_dzh, t_ObjectId, t_bz and the combo boxes are not checked.
                bool flag = this.Validate(this.t_mc, "名称") && this.Validate(this.t_ipdz, "IP地址");
                flag = (flag && this.Validate(this.t_dkh, "端口号")) && this.Validate(this.t_tdh, "通道号");
                flag = (flag && this.Validate(this.t_duration, "持续时间(秒)")) && this.Validate(this.t_cmd_on, "开指令");
                if (flag && this.Validate(this.t_cmd_off, "关指令"))
                {
                    // An ID of -1 marks the no-selection case.
                    int id = (Enumerable.Count<int>(this.grid.GetSelectedRowHandles()) > 0) ? Convert.ToInt32(this.grid.GetCellValue(this.grid.GetSelectedRowHandles()[0], "ID").ToString()) : -1;
                    // The update leaves czId unchanged, while the insert sets it from
                    // AppState.StationId.
                    string updateSql = $"update sgbjsbb set mc='{this.SafeS(this.t_mc)}', sbId={this.SafeI(this.t_sblx)}, ipdz='{this.SafeS(this.t_ipdz)}', dkh={this.SafeI(this.t_dkh)}, " + $" dzh={this.SafeI(this.t_dzh)}, tdh={this.SafeI(this.t_tdh)}, duration={this.SafeI(this.t_duration)}, jksbId={this.SafeI(this.t_jksbId)}, cmd_on='{this.SafeS(this.t_cmd_on)}', cmd_off='{this.SafeS(this.t_cmd_off)}', " + $" ObjectId='{this.SafeS(this.t_ObjectId)}', bz='{this.SafeS(this.t_bz)}', disabled={this.SafeI(this.t_disabled)} where id={id} ";
                    string insertSql = "insert into sgbjsbb(sbId, jksbId, ipdz, dkh, dzh, tdh, duration, cmd_on, cmd_off, czId, ObjectId, mc, bz, disabled) " + $" values({this.SafeI(this.t_sblx)}, {this.SafeI(this.t_jksbId)}, '{this.SafeS(this.t_ipdz)}', {this.SafeI(this.t_dkh)}, {this.SafeI(this.t_dzh)}, {this.SafeI(this.t_tdh)}, {this.SafeI(this.t_duration)}, " + $" '{this.SafeS(this.t_cmd_on)}', '{this.SafeS(this.t_cmd_off)}', {AppState.StationId}, '{this.SafeS(this.t_ObjectId)}', '{this.SafeS(this.t_mc)}', '{this.SafeS(this.t_bz)}', {this.SafeI(this.t_disabled)}) ";
                    // A selected row with ID 7 runs the update with where id=7; an ID of 0 or -1
                    // runs the insert.
                    int ret = DatabaseHelper.DBAPI.ExecuteSQL((id > 0) ? updateSql : insertSql);
                    // Success means at least one row was affected. A parse error in the Safe
                    // helpers skips this step and is only logged, with no message.
                    if (ret >= 1)
                    {
                        CameraCommands.ShowWarning("保存成功！");
                        this.LoadData();
                    }
                    else
                    {
                        CameraCommands.ShowError("保存失败，请与管理员联系！");
                    }
                }
            }
            catch (Exception exception)
            {
                Log.WriteLogEntry("btnSave_Click()", exception.Message);
            }
        }

        private void btnShowMap_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The preview opens only when a CAD path is set, and it returns picked text
                // through SetText; any failure is ignored.
                if (AppState.CAD_Path != "")
                {
                    new Frm_DXF_Preview(new SetTextHandler(this.SetText)) { DXF_Path = AppState.CAD_Path }.Show();
                }
            }
            catch
            {
            }
        }

        private void grid_SelectionChanged(object sender, GridSelectionChangedEventArgs e)
        {
            // A handle of -1 means nothing is selected, and the form is then left as it is.
            int rowHandle = (Enumerable.Count<int>(this.grid.GetSelectedRowHandles()) > 0) ? this.grid.GetSelectedRowHandles()[0] : -1;
            int id = (rowHandle >= 0) ? Convert.ToInt32(this.grid.GetCellValue(rowHandle, "ID").ToString()) : -1;
            if (rowHandle >= 0)
            {
                this.t_mc.Text = this.RowValue(rowHandle, "mc").ToString();
                // Combo boxes are matched by SelectedValue as a string, so each item's value must
                // equal the column text.
                this.t_sblx.SelectedValue = this.RowValue(rowHandle, "sbId").ToString();
                this.t_tdh.Text = this.RowValue(rowHandle, "tdh").ToString();
                this.t_jksbId.SelectedValue = this.RowValue(rowHandle, "jksbId").ToString();
                this.t_ipdz.Text = this.RowValue(rowHandle, "ipdz").ToString();
                this.t_dkh.Text = this.RowValue(rowHandle, "dkh").ToString();
                this.t_dzh.Text = this.RowValue(rowHandle, "dzh").ToString();
                this.t_duration.Text = this.RowValue(rowHandle, "duration").ToString();
                this.t_cmd_on.Text = this.RowValue(rowHandle, "cmd_on").ToString();
                this.t_cmd_off.Text = this.RowValue(rowHandle, "cmd_off").ToString();
                // Only the text "1" checks the box; 0, empty or DBNull leave it unchecked.
                this.t_disabled.IsChecked = this.RowValue(rowHandle, "disabled").ToString() == "1";
                this.t_ObjectId.Text = this.RowValue(rowHandle, "ObjectId").ToString();
                this.t_bz.Text = this.RowValue(rowHandle, "bz").ToString();
            }
        }

        private void Init()
        {
            this.title.Header = "新增";
            // Clears every TextBox and selects the first entry of every ComboBox found in pnlEdit.
            UIHelper.FindAllChild<TextBox>(this.pnlEdit).ForEach(txt => txt.Text = "");
            UIHelper.FindAllChild<ComboBox>(this.pnlEdit).ForEach(cmb => cmb.SelectedIndex = 0);
        }

        private void LoadData()
        {
            try
            {
                // The left joins keep rows whose sbId or jksbId has no match, with the joined
                // names left empty, and only this station's rows are returned.
                string sql = string.Format("select a.*, b.sbmc sblxmc, c.sbmc jksbmc  from sgbjsbb a left join whb_sb b on a.sbId=b.id left join jksbb c on a.jksbId=c.id where a.czId={0}", AppState.StationId);
                // The query and the grid binding both run on the UI thread through the dispatcher.
                base.Dispatcher.Invoke<object>(() => this.grid.ItemsSource = DatabaseHelper.DBAPI.Query(sql));
            }
            catch (Exception exception)
            {
                Log.WriteLogEntry("LoadData()", exception.Message);
            }
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // The combo boxes are filled before the grid loads so that grid_SelectionChanged can
            // match their values; the device list is limited to this station and to lx values
            // matching the pattern.
            CameraCommands.LoadComm(this.t_sblx, "whb_sb", "sbmc", "ID", $" and czId={AppState.StationId} and lx like '%声光报警器%' ", "");
            CameraCommands.LoadComm(this.t_jksbId, "jksbb", "sbmc", "ID", $" and czId={AppState.StationId}", "");
            base.Dispatcher.Invoke(() => this.LoadData());
        }
    }
}
