/*
 * Maintains whb_cslx rows for the current pub.u_cz value. The grid lists them inner-joined to
 * their whb_sb names; clicking a row copies it into the edit fields, and the toolbar and save
 * button reset, delete, insert or update rows. sel_ID is the state shared by these handlers: row
 * clicks and delete set it, Init resets it to -1, and Button_Click updates that ID when it is
 * positive or inserts a new row otherwise. Each successful change calls Init and reloads the grid
 * on a background thread, which hands the DataTable back through the Dispatcher.
 */
using DevExpress.Xpf.Grid;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace fenriFen
{
    /// <summary>
    /// Page_Whb_Cslx.xaml 的交互逻辑
    /// </summary>
    public partial class Page_Whb_Cslx : Page
    {
        #region//首先设定全局变量

        Init_Main mw = new Init_Main();
        /// <summary>
        /// ID of the row in the edit form; any value of 0 or less makes the next save an INSERT
        /// instead of an UPDATE.
        /// </summary>
        public int sel_ID = -1;

        #endregion

        #region//构造界面

        public Page_Whb_Cslx()
        {
            InitializeComponent();
        }
        #endregion

        #region 页面初始化加载
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Every query and insert here is scoped by pub.u_cz, so a value must be chosen
                // before anything loads.
                if (pub.u_cz == "" || pub.u_cz == null)
                {
                    Frm_CZ_Set f = new Frm_CZ_Set();
                    // Only an accepted dialog supplies the value; cancelling navigates back and
                    // returns, so LoadData never runs with an empty czId.
                    if (f.ShowDialog() == true)
                    {
                        pub.u_cz = f.czId;
                    }
                    else
                    {
                        mw.page_dl.GoBack();
                        return;
                    }
                }
                // The query runs off the UI thread so the page stays responsive; LoadData marshals
                // the result back itself.
                Thread t1 = new Thread(LoadData);
                t1.IsBackground = true;
                t1.Start();

                // Fills the t_sbmc combo, whose selected ComboxItem Value Button_Click later
                // writes as sbId.
                comm.LoadComm(t_sbmc, "whb_sb", "sbmc", "ID", "", "");


            }
            catch { }
        }
        #endregion

        #region//加载相应表格数据
        private void LoadData()
        {
            try
            {
                // The INNER JOIN drops any whb_cslx row whose sbId has no matching whb_sb row, and
                // the ORDER BY groups rows by device, then by their own ID.
                MySqlDataAdapter myda = new MySqlDataAdapter("select b.ID,a.sbmc,b.csmc,b.csdw,b.sz,b.hsgz,b.bz,b.xsgz from whb_sb a INNER JOIN whb_cslx b ON a.ID = b.sbId where b.czId = @czId Order by a.ID,b.ID", DB_Con.DBConfig.ConString);
                myda.SelectCommand.Parameters.AddWithValue("@czId", pub.u_cz);
                DataTable dt = new DataTable();
                myda.Fill(dt);
                // The grid belongs to the UI thread, so ItemsSource is set through the Dispatcher
                // rather than from this background thread.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    grid.ItemsSource = dt;
                }));

                dt.Dispose(); myda.Dispose();
            }
            catch { }
        }
        #endregion

        #region
        private void Init()
        {
            try
            {
                // Returns the form to insert mode; sel_ID = -1 is what makes the next Button_Click
                // insert rather than update.
                title.Header = "新增";
                sel_ID = -1;
                t_sbmc.SelectedIndex = -1;
                t_csmc.Text = "";
                t_csdw.Text = "";
                t_hsgz.Text = "";
                t_sz.Text = "";
                t_bz.Text = "";
                t_xsgz.SelectedIndex = 0;
                t_bj.Text = "";
                t_wbj.Text = "";
            }
            catch { }
        }
        #endregion

        #region//鼠标点击行事件
        private void grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Only the first selected row is used; the break at the end of the loop stops
                // after it.
                var rowhandle = grid.GetSelectedRowHandles();
                foreach (var item in rowhandle)
                {
                    sel_ID = Convert.ToInt32(grid.GetCellValue(item, "ID").ToString().Trim());
                    t_sbmc.Text = grid.GetCellValue(item, "sbmc").ToString().Trim();
                    t_csmc.Text = grid.GetCellValue(item, "csmc").ToString().Trim();
                    t_csdw.Text = grid.GetCellValue(item, "csdw").ToString().Trim();
                    t_bz.Text = grid.GetCellValue(item, "bz").ToString().Trim();
                    t_sz.Text = grid.GetCellValue(item, "sz").ToString().Trim();
                    t_hsgz.Text = grid.GetCellValue(item, "hsgz").ToString().Trim();
                    string t1 = "";
                    t1 = grid.GetCellValue(item, "xsgz").ToString().Trim();
                    // xsgz is either "Num" (display mode index 0) or "left|right", the two parts
                    // shown in t_bj and t_wbj, with "Num" in either part shown as 数值. For example,
                    // "Num|Off" splits into ["Num","Off"], so t_bj shows 数值 and t_wbj shows Off.
                    if (t1 == "Num")
                    {
                        t_xsgz.SelectedIndex = 0;
                        t_bj.Text = "";
                        t_wbj.Text = "";
                    }
                    else
                    {
                        t_xsgz.SelectedIndex = 1;
                        string[] sb = t1.Split('|');
                        if (sb[0].ToString().Trim() == "Num")
                            t_bj.Text = "数值";
                        else
                            t_bj.Text = sb[0].ToString().Trim();

                        if (sb[1].ToString().Trim() == "Num")
                            t_wbj.Text = "数值";
                        else
                            t_wbj.Text = sb[1].ToString().Trim();
                    }
                    title.Header = "编辑";
                    break;
                }

            }
            catch { }
        }

        #endregion

        #region 新增功能
        private void BarButtonItem_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {
                Init();
            }
            catch { }
        }
        #endregion

        #region 删除功能
        private void BarButtonItem_ItemClick_1(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {
                string csmc = "";
                // Kept so that declining the confirmation restores the row that was being edited.
                int prev_index = sel_ID;
                var rowhandle = grid.GetSelectedRowHandles();
                // If nothing is selected the loop body never runs, and sel_ID keeps its earlier
                // value, so the confirmation targets the row last loaded into the form.
                foreach (var item in rowhandle)
                {
                    sel_ID = Convert.ToInt32(grid.GetCellValue(item, "ID").ToString().Trim());
                    csmc = grid.GetCellValue(item, "csmc").ToString().Trim();
                    break;
                }
                // -1 from Init means no row is in the form, so nothing is deleted.
                if (sel_ID > 0)
                {
                    if (comm.ShowAsk("是否删除测试名称： " + csmc + "？", "删除警告") == true)
                    {
                        int result = -1;
                        var strsql = "delete from whb_cslx where ID = " + sel_ID + "";
                        result = DB_Con.DBAPI.ExecuteSQL(strsql);
                        if (result > 0)
                        {
                            Init();
                            Thread t1 = new Thread(LoadData);
                            t1.IsBackground = true;
                            t1.Start();
                        }
                    }
                    else
                    {
                        // Declining restores sel_ID, so a later save still updates the row that
                        // was in the form before the delete click.
                        sel_ID = prev_index;
                    }
                }
            }
            catch { }
        }
        #endregion

        #region 保存编辑
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                #region
                // Checks run in form order and stop at the first failure, focusing that field.
                if (t_sbmc.Text.Trim() == "")
                {
                    comm.ShowError("请选择设备名称！");
                    t_sbmc.Focus(); return;
                }
                if (t_csmc.Text.Trim() == "")
                {
                    comm.ShowError("请输入测试名称！");
                    t_csmc.Focus(); return;
                }
                if (t_csdw.Text.Trim() == "")
                {
                    comm.ShowError("请输入测试单位！");
                    t_csdw.Focus(); return;
                }
                if (t_sz.Text.Trim() == "")
                {
                    comm.ShowError("请输入取值范围！");
                    t_sz.Focus(); return;
                }
                if (t_xsgz.Text.Trim() == "")
                {
                    comm.ShowError("请输入显示规则！"); t_xsgz.Focus(); return;
                }
                // The two display values are needed only in the second mode; in mode 0 they are
                // ignored.
                if (t_xsgz.SelectedIndex == 1)
                {
                    if (t_bj.Text.Trim() == "" || t_wbj.Text.Trim() == "")
                    {
                        comm.ShowError("请输入报警和未报警显示值！");
                        t_bj.Focus(); return;
                    }
                }

                #endregion

                #region
                string xsgz = "";
                // Builds the inverse of the parsing in grid_MouseDown. When both t_bj and t_wbj
                // are 数值, the value collapses to plain "Num", which reloads as mode 0; "X" and 数值
                // give "X|Num".
                if (t_xsgz.SelectedIndex == 0)
                {
                    xsgz = "Num";
                }
                else
                {
                    if (t_bj.Text.Trim() == "数值")
                    {
                        if (t_wbj.Text.Trim() == "数值")
                        {
                            xsgz = "Num"; 
                        }
                        else
                        {
                            xsgz = "Num|" + t_wbj.Text.Trim();
                        }
                    }
                    else
                    {
                        if (t_wbj.Text.Trim() == "数值")
                        {
                            xsgz = t_bj.Text.Trim() + "|Num";
                        }
                        else
                        {
                            xsgz = t_bj.Text.Trim() + "|" + t_wbj.Text.Trim();
                        }
                    }
                }
                List<string> arr = new List<string>();
                // Positive sel_ID (set by a row click) updates that row; -1 from Init inserts a
                // new one.
                if (sel_ID > 0)
                {
                    // sbId comes from the selected ComboxItem's Value, not from the combo text,
                    // and is written without quotes.
                    arr.Add("update whb_cslx set xsgz = '" + MySqlHelper.EscapeString(xsgz) + "',sbId = " + ((ComboxItem)t_sbmc.SelectedItem).Value.ToString().Trim() + ",csmc = '" + MySqlHelper.EscapeString(t_csmc.Text.Trim()) + "',csdw = '" + MySqlHelper.EscapeString(t_csdw.Text.Trim()) + "',sz = '" + MySqlHelper.EscapeString(t_sz.Text.Trim()) + "',hsgz = '" + MySqlHelper.EscapeString(t_hsgz.Text.Trim()) + "',bz = '" + MySqlHelper.EscapeString(t_bz.Text.Trim()) + "' where id = " + sel_ID + "");
                }
                else
                {
                    // czId comes from pub.u_cz, so the new row appears in this page's filtered
                    // query on reload.
                    arr.Add("INSERT INTO whb_cslx (czId,sbId,csmc,csdw,sz,bz,hsgz,xsgz) VALUES ('" + MySqlHelper.EscapeString(pub.u_cz) + "'," + ((ComboxItem)t_sbmc.SelectedItem).Value.ToString().Trim() + ",'" + MySqlHelper.EscapeString(t_csmc.Text.Trim()) + "','" + MySqlHelper.EscapeString(t_csdw.Text.Trim()) + "','" + MySqlHelper.EscapeString(t_sz.Text.Trim()) + "','" + MySqlHelper.EscapeString(t_bz.Text.Trim()) + "','" + MySqlHelper.EscapeString(t_hsgz.Text.Trim()) + "','" + MySqlHelper.EscapeString(xsgz) + "')");

                }
                if (arr.Count > 0)
                {
                    bool IsSucceed = false;
                    // The statement list is passed as one unit to transactionOp, which reports
                    // success as a bool.
                    IsSucceed = DB_Con.DBAPI.transactionOp(arr);
                    if (IsSucceed == true)
                    {
                        comm.ShowWarning("保存成功！");
                        // After success the form is cleared back to insert mode before the grid
                        // reloads, so a second save does not overwrite the same row.
                        Init();
                        Thread t1 = new Thread(LoadData);
                        t1.IsBackground = true;
                        t1.Start();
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
                #endregion
            }
            catch { }
        }
        #endregion

        private void t_xsgz_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Index 0 is the plain "Num" mode, so the t_bj/t_wbj panels are hidden; Hidden
                // keeps their layout space, unlike Collapsed.
                if (t_xsgz.SelectedIndex == 0)
                {
                    s_bj.Visibility = Visibility.Hidden;
                    s_wbj.Visibility = Visibility.Hidden;
                }
                else
                {
                    s_bj.Visibility = Visibility.Visible;
                    s_wbj.Visibility = Visibility.Visible;
                }
            }
            catch { }
        }
    }
}
