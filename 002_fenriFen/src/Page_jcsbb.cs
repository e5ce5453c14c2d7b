/*
 * A WPF page that keeps the list of monitoring devices (table jcsbb) for the current station, with
 * a DevExpress grid and an edit form next to it. The grid is filled by LoadData on a background
 * thread. Clicking a row copies it into the form and sets sel_ID. Saving, deleting or a successful
 * reload runs Init and restarts LoadData. The shared field sel_ID decides whether the form edits
 * an existing record or creates a new one, so any handler that changes it changes what the next
 * save or delete touches. Import and export go through DataTranLib, and the ObjectId field can be
 * filled from a DXF preview window through a callback.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;



using DevExpress.Xpf.Grid;
using System.Windows.Input;
using System.Windows.Threading;
using System.Data;
using System.Threading;

using MySql.Data.MySqlClient;

namespace fenriFen
{
    /// <summary>
    /// Page_jcsbb.xaml 的交互逻辑
    /// </summary>
    public partial class Page_jcsbb : Page
    {
        /// <summary>
        /// Database ID of the record shown in the form. A value of -1, or any value not above zero,
        /// means new-record mode, which Button_Click uses to choose INSERT over UPDATE.
        /// </summary>
        public int sel_ID = -1;
        public Page_jcsbb()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The grid query runs on a background thread so the page shows at once. t_sblx is filled
        /// from whb_sb rows with the extra condition lx != '摄像头' passed to CameraCommands.LoadComm.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                Thread m_thread = new Thread(LoadData);
                m_thread.IsBackground = true;
                m_thread.Start();
                CameraCommands.LoadComm(t_sblx, "whb_sb", "sbmc", "ID", " and lx != '摄像头'", "");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs on a worker thread. It joins whb_sb to jcsbb so each device row carries its type
        /// name as sblx, keeps only rows of AppState.StationId, and sorts by type ID, then device
        /// ID. The column aliases here are the names grid_MouseDown reads with GetCellValue, so
        /// renaming one breaks the form filling. Any exception is swallowed and the grid keeps its
        /// old rows.
        /// </summary>
        private void LoadData()
        {
            try
            {
                MySqlDataAdapter adpt = new MySqlDataAdapter("select b.ID,a.sbmc as sblx,b.sbmc,b.wzmc,b.fzmc,b.IPdz,b.yxj,b.bz,b.czId,b.ObjectId,b.tdh from whb_sb a INNER JOIN jcsbb b ON a.ID = b.sbId where b.czId = " + AppState.StationId + " Order by a.ID,b.ID", DatabaseHelper.DBConfig.ConString);
                DataTable dt = new DataTable();
                adpt.Fill(dt);
                // The grid belongs to the UI thread, so the assignment is marshalled through
                // Dispatcher.Invoke, which waits until the UI thread has run it.
                this.Dispatcher.Invoke(new Action(
                    delegate
                    {
                        grid.ItemsSource = dt;
                    })
                );
                dt.Dispose();
                adpt.Dispose();
            
            }
            catch
            {
            }
        }

        /// <summary>
        /// Puts the form back into new-record mode. The IP box is prefilled with a subnet prefix
        /// that Button_Click treats as not filled in. t_yxj gets index 1, its second item, and the
        /// header shows 新增.
        /// </summary>
        private void Init()
        {
            try
            {
                t_bz.Text = "";
                t_IPdz.Text = "192.168.0.";
                t_sblx.SelectedIndex = -1;
                t_sbmc.Text = "";
                t_tdh.Text = "1";
                t_wzmc.Text = "";
                t_fzmc.Text = "";
                t_yxj.SelectedIndex = 1;
                t_ObjectId.Text = "";
                sel_ID = -1;
                title.Header = "新增";
            }
            catch
            {
            }
        }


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
        /// Deletes the record of the first selected grid row, since the loop stops after one row.
        /// The old sel_ID is kept in prev_index so that cancelling the prompt restores the record
        /// the form was editing. With no selection, sel_ID keeps its current value.
        /// </summary>
        private void BarButtonItem_ItemClick_1(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {
                string pdname = "";
                int prev_index = sel_ID;
                int[] rowHandles = grid.GetSelectedRowHandles();

                foreach (int rowHandle in rowHandles)
                {
                    sel_ID = Convert.ToInt32(grid.GetCellValue(rowHandle, "ID").ToString().Trim());
                    pdname = grid.GetCellValue(rowHandle, "sbmc").ToString().Trim();
                    break;
                }

                if (sel_ID > 0)
                {
                    if (CameraCommands.ShowAsk("是否删除监测设备名称： " + pdname + "？", "删除警告"))
                    {
                        int okint = -1;
                        // ExecuteSQL returning more than zero counts as success. Then the form is
                        // reset and the grid reloaded in the background; otherwise nothing is
                        // shown.
                        okint = DatabaseHelper.DBAPI.ExecuteSQL("delete from jcsbb where ID = " + sel_ID);
                        if (okint > 0)
                        {
                            Init();
                            Thread m_thread = new Thread(LoadData);
                            m_thread.IsBackground = true;
                            m_thread.Start();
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

        private void bbtnExport_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            // Export works on the connection string the page itself uses, with the name "JCSBB".
            DataTranLib.Exporter myExporter = new DataTranLib.Exporter(DatabaseHelper.DBConfig.ConString);
            myExporter.Export("JCSBB");
        }

        private void bbtnImport_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            DataTranLib.Importer myImporter = new DataTranLib.Importer(DatabaseHelper.DBConfig.ConString);
            myImporter.Import("JCSBB");
            // Here LoadData runs on the UI thread itself. Dispatcher.Invoke from the owning thread
            // runs the delegate at once, so the grid refreshes before this handler returns.
            LoadData();
        }

        /// <summary>
        /// Copies the first selected row into the edit fields and switches the header to 编辑.
        /// Because sel_ID takes the row's ID, the next save becomes an UPDATE of that row.
        /// </summary>
        private void grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                int[] rowHandles = grid.GetSelectedRowHandles();
                
                foreach (int rowHandle in rowHandles)
                {
                    sel_ID = Convert.ToInt32(grid.GetCellValue(rowHandle, "ID").ToString().Trim());
                    t_bz.Text = grid.GetCellValue(rowHandle, "bz").ToString().Trim();
                    t_IPdz.Text = grid.GetCellValue(rowHandle, "IPdz").ToString().Trim();
                    t_sblx.Text = grid.GetCellValue(rowHandle, "sblx").ToString().Trim();
                    t_sbmc.Text = grid.GetCellValue(rowHandle, "sbmc").ToString().Trim();
                    t_tdh.Text = grid.GetCellValue(rowHandle, "tdh").ToString().Trim();
                    t_wzmc.Text = grid.GetCellValue(rowHandle, "wzmc").ToString().Trim();
                    t_fzmc.Text = grid.GetCellValue(rowHandle, "fzmc").ToString().Trim();
                    t_yxj.Text = grid.GetCellValue(rowHandle, "yxj").ToString().Trim();
                    t_ObjectId.Text = grid.GetCellValue(rowHandle, "ObjectId").ToString().Trim();
                    title.Header = "编辑";
                    break;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Matches SetTextHandler and is handed to Frm_DXF_Preview, so a value picked in the
        /// preview lands in t_ObjectId.
        /// </summary>
        private void SetText(string str)
        {
            SetText(t_ObjectId, str);
        }

        private void SetText(TextBox t, string str)
        {
            t.Text = str;
        }

        /// <summary>
        /// The preview opens only when a CAD path is configured. Show is modeless, so the page
        /// stays usable and the chosen value arrives later through SetText.
        /// </summary>
        private void Button_Click_3(object sender, RoutedEventArgs e)
        {
            try
            {
                if (AppState.CAD_Path != "")
                {
                    Frm_DXF_Preview mydxf = new Frm_DXF_Preview(new SetTextHandler(SetText));
                    mydxf.DXF_Path = AppState.CAD_Path;
                    mydxf.Show();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Checks run in a fixed order. The first one that fails shows its message, focuses the
        /// field and stops the save, so at most one error appears per click.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (t_sblx.SelectedIndex < 0)
                {
                    CameraCommands.ShowError("请选择设备所属类型");
                    t_sblx.Focus();
                    return;
                }

                if (t_sbmc.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入设备名称");
                    t_sbmc.Focus();
                    return;
                }

                if (t_wzmc.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入位置描述");
                    t_wzmc.Focus();
                    return;
                }

                // The prefix that Init writes counts as empty, so the user must complete the
                // address.
                if (t_IPdz.Text.Trim() == "" || t_IPdz.Text.Trim() == "192.168.0.")
                {
                    CameraCommands.ShowError("请输入登录地址");
                    t_IPdz.Focus();
                    return;
                }

                if (t_tdh.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入设备ID");
                    t_tdh.Focus();
                    return;                  
                }

                // tdh and yxj are placed into the SQL unquoted, so each must pass IsNum before the
                // statement is built.
                if (!CameraCommands.IsNum(t_tdh.Text.Trim()))
                {
                    CameraCommands.ShowError("设备ID输入必须为数字");
                    t_tdh.Focus();
                    return;
                }

                if (t_yxj.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请选择设备优先级");
                    t_yxj.Focus();
                    return;
                }

                if (!CameraCommands.IsNum(t_yxj.Text.Trim()))
                {
                    CameraCommands.ShowError("设备优先级必须为数字");
                    t_yxj.Focus();
                    return;
                }

                // Text fields are escaped with MySqlHelper.EscapeString because they are embedded
                // inside single-quoted SQL literals.
                string sbmc = MySqlHelper.EscapeString(t_sbmc.Text.Trim());
                string wzmc = MySqlHelper.EscapeString(t_wzmc.Text.Trim());
                string fzmc = MySqlHelper.EscapeString(t_fzmc.Text.Trim());
                string ipdz = MySqlHelper.EscapeString(t_IPdz.Text.Trim());
                string bz = MySqlHelper.EscapeString(t_bz.Text.Trim());
                string objectId = MySqlHelper.EscapeString(t_ObjectId.Text.Trim());

                List<string> sqls = new List<string>();
                // For example, after clicking the row with ID 12, sel_ID is 12 and the statement
                // is UPDATE ... where id = 12. After Init it is -1, and an INSERT tagged with
                // AppState.StationId is built, so the new row matches the station filter in
                // LoadData.
                if (sel_ID > 0)
                {
                    // sbId comes from the Value of the ComboxItem selected in t_sblx; the check at
                    // the top ensures an item is selected.
                    sqls.Add("update jcsbb set sbId = " + ((ComboxItem)t_sblx.SelectedItem).Value.ToString().Trim() + ",sbmc = '" + sbmc + "',wzmc = '" + wzmc + "',fzmc = '" + fzmc + "',ipdz = '" + ipdz + "',bz = '" + bz + "',tdh = " + t_tdh.Text.Trim() + ",yxj = " + t_yxj.Text.Trim() + ",objectId = '" + objectId + "' where id = " + sel_ID + "");
                }
                else
                {
                    sqls.Add("INSERT INTO jcsbb (czId,sbId,sbmc,wzmc,fzmc,ipdz,bz,tdh,yxj,ObjectId) VALUES (" + AppState.StationId + "," + ((ComboxItem)t_sblx.SelectedItem).Value.ToString().Trim() + ",'" + sbmc + "','" + wzmc + "','" + fzmc + "','" + ipdz + "','" + bz + "'," + t_tdh.Text.Trim() + "," + t_yxj.Text.Trim() + ",'" + objectId + "')");
                }
                if (sqls.Count > 0)
                {
                    bool oki = false;
                    // The statement list runs through transactionOp. Only a true result resets the
                    // form and reloads the grid; on false the form keeps its input so the user can
                    // retry.
                    oki = DatabaseHelper.DBAPI.transactionOp(sqls);
                    if (oki)
                    {
                        CameraCommands.ShowWarning("保存成功！");
                        Init();
                        Thread m_thread = new Thread(LoadData);
                        m_thread.IsBackground = true;
                        m_thread.Start();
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

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            try
            {
            }
            catch
            {
            }
        }
    }
}
