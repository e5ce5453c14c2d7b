/*
 * Maintains the dksbb rows of the current pub.u_cz: a grid lists them and a form edits one.
 * LoadData runs on a background thread, reads sbid and the table, and hands the table to the grid
 * through the Dispatcher; it reruns after every successful save or delete. A grid click copies the
 * first selected row into the form and its ID into sel_index, which Button_Click uses to choose
 * UPDATE over INSERT. Init clears the form and sets sel_index to 0 so the next save inserts, and a
 * DXF preview window can write a picked value into t_ObjectId.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Threading;
using DevExpress.Xpf.Editors;
using DevExpress.Xpf.Grid;
using MySql.Data.MySqlClient;
using DB_Con;
using vgs;
using System.Windows.Forms.Integration;
using DevExpress.Utils.Serializing.Helpers;
using System.Drawing.Printing;
using DevExpress.Xpf.Printing;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.LayoutControl;
using System.Windows.Controls.Primitives;
using DevExpress.Xpf.Charts;
namespace fenriFen
{
    /// <summary>
    /// Page_dksbb.xaml 的交互逻辑
    /// </summary>
    public partial class Page_dksbb : Page
    {
        /// <summary>
        /// ID of the row being edited; 0 means the form describes a new row. grid_MouseDown sets it
        /// and Init resets it.
        /// </summary>
        private int sel_index = 0;
        /// <summary>
        /// ID of the whb_sb type row, kept as text by LoadData and placed unquoted as sbId in both
        /// statements Button_Click builds.
        /// </summary>
        private string sbid = "";
        public Page_dksbb()
        {
            InitializeComponent();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // The queries run off the UI thread; as a background thread it does not keep the
            // process alive once the foreground threads end.
            Thread t = new Thread(new ThreadStart(LoadData));
            t.IsBackground = true;
            t.Start();

            // Runs on the UI thread while LoadData works; the two touch different controls.
            LoadComm();
        }

        private void LoadComm()
        {
            try
            {
                // i runs from 1 to 8, so the row picker gets eight entries, with index 0 being
                // 第1行.
                for (int i = 1; i < 9; i++)
                {
                    t_szp.Items.Add("第" + i + "行");
                }

                // i runs from 1 to 49, giving forty-nine column entries.
                for (int i = 1; i < 50; i++)
                {
                    t_szl.Items.Add("第" + i + "列");
                }
            }
            catch { }
        }

        private void LoadData()
        {
            try
            {
                // Reloaded on every load so a save uses the current ID; the constant '灯光控制' column
                // in the next query gives every grid row the same type label.
                sbid = DBAPI.getSQLReturn("select ID from whb_sb where sbmc = '灯光控制'").ToString().Trim();
                MySqlDataAdapter ada = new MySqlDataAdapter("select ID,'灯光控制' as sblx,szp,szl,ipdz,dzh,tdh,ObjectId,bz,q_ipdz,q_tdh,q_dzh from dksbb where czId = " + pub.u_cz + " Order by ID", DBConfig.ConString);
                DataTable tab = new DataTable();
                ada.Fill(tab);
                // ItemsSource must be set on the UI thread; Invoke blocks this worker until the
                // assignment has run, so the disposes below come after it.
                this.Dispatcher.Invoke(new Action(delegate()
                {
                    grid.ItemsSource = tab;
                }));
                tab.Dispose();
                ada.Dispose();
            }
            catch { }
        }

        private void Init()
        {
            try
            {
                // Setting this to 0 sends the next Button_Click down the INSERT branch.
                sel_index = 0;
                title.Header = "新增";
                t_szp.SelectedIndex = -1;
                t_szl.SelectedIndex = -1;
                // The address boxes start with a prefix. Button_Click only checks that ipdz is
                // non-empty, so the prefix alone passes.
                t_ipdz.Text = "192.168.1.";
                t_dzh.Text = "254";
                t_tdh.Text = "";
                t_ObjectId.Text = "";
                t_bz.Text = "";
                t_q_ipdz.Text = "192.168.1.";
                t_q_dzh.Text = "254";
                t_q_tdh.Text = "";

            }
            catch { }
        }

        private void BarButtonItem_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {
                Init();
            }
            catch { }
        }

        private void BarButtonItem_ItemClick_1(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {
                string szkz = "";
                int del_id = 0;
                // Only the first selected handle is used. With no selection del_id stays 0, so
                // nothing is asked or deleted.
                int[] selrow = grid.GetSelectedRowHandles();
                for (int i = 0; i < selrow.Length; i++)
                {
                    int j = selrow[i];
                    del_id = Convert.ToInt32(grid.GetCellValue(j, "ID").ToString().Trim());
                    // Used only in the confirmation prompt, for example '第2行 第5列'.
                    szkz = grid.GetCellValue(j, "szp").ToString().Trim() + " " + grid.GetCellValue(j, "szl").ToString().Trim();
                    break;
                }

                if (del_id > 0)
                {
                    if (comm.ShowAsk("是否删除： " + szkz + "灯控设备？", "删除警告"))
                    {
                        int iret = -1;
                        iret = DBAPI.ExecuteSQL("delete from dksbb where ID = " + del_id + "");
                        // iret is the affected-row count. On a positive count the form is cleared
                        // first, so sel_index cannot still hold the deleted ID, and then the grid
                        // reloads.
                        if (iret > 0)
                        {
                            Init();
                            Thread t = new Thread(new ThreadStart(LoadData));
                            t.IsBackground = true;
                            t.Start();
                        }
                    }
                }
            }
            catch { }
        }

        private void grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Only the first selected row is copied, each cell as trimmed text; the header
                // then switches to 编辑, and the next save updates row sel_index.
                int[] selrow = grid.GetSelectedRowHandles();
                for (int i = 0; i < selrow.Length; i++)
                {
                    int j = selrow[i];
                    sel_index = Convert.ToInt32(grid.GetCellValue(j, "ID").ToString().Trim());
                    t_bz.Text = grid.GetCellValue(j, "bz").ToString().Trim();
                    t_tdh.Text = grid.GetCellValue(j, "tdh").ToString().Trim();
                    t_szp.Text = grid.GetCellValue(j, "szp").ToString().Trim();
                    t_szl.Text = grid.GetCellValue(j, "szl").ToString().Trim();
                    t_ipdz.Text = grid.GetCellValue(j, "ipdz").ToString().Trim();
                    t_dzh.Text = grid.GetCellValue(j, "dzh").ToString().Trim();
                    t_ObjectId.Text = grid.GetCellValue(j, "ObjectId").ToString().Trim();
                    t_q_ipdz.Text = grid.GetCellValue(j, "q_ipdz").ToString().Trim();
                    t_q_dzh.Text = grid.GetCellValue(j, "q_dzh").ToString().Trim();
                    t_q_tdh.Text = grid.GetCellValue(j, "q_tdh").ToString().Trim();
                    title.Header = "编辑";
                    break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Turns an optional numeric box into an SQL literal. '12' stays 12, while '' or any text
        /// comm.IsNum rejects becomes NULL, so q_tdh and q_dzh may be left blank.
        /// </summary>
        private static string NumOrNull(string s)
        {
            return (s != "" && comm.IsNum(s)) ? s : "NULL";
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Checks run in form order and stop at the first failure, focusing that field; the
                // row picker is checked by selection, the column picker only by its text.
                if (t_szp.SelectedIndex < 0)
                {
                    comm.ShowError("请选择所在行");
                    t_szp.Focus();
                    return;
                }

                if (t_szl.Text.Trim() == "")
                {
                    comm.ShowError("请选择所在列");
                    t_szl.Focus();
                    return;
                }

                if (t_ipdz.Text.Trim() == "")
                {
                    comm.ShowError("请输入IP地址");
                    t_ipdz.Focus();
                    return;
                }

                if (t_dzh.Text.Trim() == "")
                {
                    comm.ShowError("请输入设备地址");
                    t_dzh.Focus();
                    return;
                }

                // dzh and tdh go into the SQL unquoted, so they must pass comm.IsNum. The text
                // fields are quoted and passed through MySqlHelper.EscapeString.
                if (comm.IsNum(t_dzh.Text.Trim()) == false)
                {
                    comm.ShowError("设备地址号输入必须位数字");
                    t_dzh.Focus();
                    return;
                }

                if (t_tdh.Text.Trim() == "")
                {
                    comm.ShowError("请输入设备通道号");
                    t_tdh.Focus();
                    return;
                }

                if (comm.IsNum(t_tdh.Text.Trim()) == false)
                {
                    comm.ShowError("通道号输入必须位数字");
                    t_tdh.Focus();
                    return;
                }

                if (t_ObjectId.Text.Trim() == "")
                {
                    comm.ShowError("请选择图纸关联编号");
                    t_ObjectId.Focus();
                    return;
                }

                System.Collections.Generic.List<string> slist = new System.Collections.Generic.List<string>();
                // If a grid row was loaded, that row is updated by ID and its czId is left as it
                // was; otherwise a new row is inserted under the current pub.u_cz.
                if (sel_index > 0)
                {
                    slist.Add("update dksbb set sbId = " + sbid + ",szp = '" + MySqlHelper.EscapeString(t_szp.Text.Trim()) + "',szl = '" + MySqlHelper.EscapeString(t_szl.Text.Trim()) + "',ipdz = '" + MySqlHelper.EscapeString(t_ipdz.Text.Trim()) + "',q_ipdz = '" + MySqlHelper.EscapeString(t_q_ipdz.Text.Trim()) + "',bz = '" + MySqlHelper.EscapeString(t_bz.Text.Trim()) + "',tdh = " + t_tdh.Text.Trim() + ",dzh = " + t_dzh.Text.Trim() + ",q_tdh = " + NumOrNull(t_q_tdh.Text.Trim()) + ",q_dzh = " + NumOrNull(t_q_dzh.Text.Trim()) + ",objectId = '" + MySqlHelper.EscapeString(t_ObjectId.Text.Trim()) + "' where id = " + sel_index + "");
                }
                else
                {
                    slist.Add("INSERT INTO dksbb (czId,sbId,szp,szl,ipdz,bz,tdh,dzh,ObjectId,q_ipdz,q_tdh,q_dzh) VALUES (" + pub.u_cz + "," + sbid + ",'" + MySqlHelper.EscapeString(t_szp.Text.Trim()) + "','" + MySqlHelper.EscapeString(t_szl.Text.Trim()) + "','" + MySqlHelper.EscapeString(t_ipdz.Text.Trim()) + "','" + MySqlHelper.EscapeString(t_bz.Text.Trim()) + "'," + t_tdh.Text.Trim() + "," + t_dzh.Text.Trim() + ",'" + MySqlHelper.EscapeString(t_ObjectId.Text.Trim()) + "','" + MySqlHelper.EscapeString(t_q_ipdz.Text.Trim()) + "'," + NumOrNull(t_q_tdh.Text.Trim()) + "," + NumOrNull(t_q_dzh.Text.Trim()) + ")");
                }

                if (slist.Count > 0)
                {
                    bool bok = false;
                    // The statement goes through DBAPI.transactionOp. Its bool result decides
                    // between reset-and-reload and the failure message.
                    bok = DBAPI.transactionOp(slist);
                    if (bok)
                    {
                        comm.ShowWarning("保存成功！");
                        // Init runs before the reload, so a following save inserts instead of
                        // overwriting the row just saved.
                        Init();
                        Thread t = new Thread(new ThreadStart(LoadData));
                        t.IsBackground = true;
                        t.Start();
                    }
                    else
                    {
                        comm.ShowError("保存失败，请与管理员联系！");
                    }
                }
                else
                {
                    comm.ShowError("保存失败，请与管理员联系！");
                }

            }
            catch { }
        }

        private void Button_Click_3(object sender, RoutedEventArgs e)
        {
            try
            {
                // The preview opens only when a CAD path is set; it is shown non-modally and gets
                // SetText as its callback.
                if (pub.CAD_Path != "")
                {
                    Frm_DXF_Preview NewWin = new Frm_DXF_Preview(new SetTextHandler(SetText));
                    NewWin.DXF_Path = pub.CAD_Path;
                    NewWin.Show();
                }
            }
            catch { }
        }

        /// <summary>
        /// Callback for Frm_DXF_Preview; it routes the picked value into t_ObjectId, which
        /// Button_Click requires.
        /// </summary>
        private void SetText(string str)
        {
            SetText(t_ObjectId, str);
        }

        private void SetText(System.Windows.Controls.TextBox t, string str)
        {
            t.Text = str;
        }
    }
}
