/*
 * Maintains whb_sb rows (sbmc, lx, xynr_s, xynr_f, bz) using the same pattern as the whb_cslx
 * page. A background load fills the grid, a row click loads the edit fields and sets sel_ID, the
 * new button clears them, and save either updates sel_ID or inserts a row. Unlike that page, it
 * loads every row with no pub.u_cz filter and shows no prompt before loading.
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
    /// Page_Whb_SB.xaml 的交互逻辑
    /// </summary>
    public partial class Page_Whb_SB : Page
    {
        #region//首先设定全局变量
        /// <summary>
        /// Positive means the form holds that row and save updates it; -1 means save inserts a new
        /// row.
        /// </summary>
        private int sel_ID = -1;
        #endregion

        #region//构造界面

        public Page_Whb_SB()
        {
            InitializeComponent();
        }
        #endregion

        #region 页面初始化加载
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Gives the type combo a valid selection before any row is clicked, so the type
                // check in Button_Click passes for a new entry.
                t_lx.SelectedIndex = 0;
                Thread t1 = new Thread(LoadData);
                t1.IsBackground = true;
                t1.Start();
            }
            catch { }
        }
        #endregion

        #region//加载相应表格数据
        private void LoadData()
        {
            try
            {
                // All rows are loaded, ordered by ID; the whb_cslx page joins its rows to these
                // IDs through sbId.
                MySqlDataAdapter myda = new MySqlDataAdapter("select ID,sbmc,bz,xynr_s,xynr_f,lx from whb_sb order by ID", DB_Con.DBConfig.ConString);
                DataTable dt = new DataTable();
                myda.Fill(dt);
                // The grid can only be touched on the UI thread, so the DataTable is handed over
                // through the Dispatcher.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    grid.ItemsSource = dt;
                }));

                dt.Dispose(); myda.Dispose();
            }
            catch { }
        }
        #endregion

        #region//鼠标点击行事件
      
        private void BarButtonItem_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {
                Init();
            }
            catch { }
        }
        /// <summary>
        /// Clears the form and sets sel_ID to -1, which switches Button_Click to INSERT.
        /// </summary>
        private void Init()
        {
            try
            {
                t_sbmc.Text = "";
                t_bz.Text = "";
                t_xynr_f.Text = "";
                t_xynr_s.Text = "";
                t_lx.SelectedIndex = 0;
                title.Header = "新增";
                sel_ID = -1;
            }
            catch { }
        }
        private void grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Only the first selected row is copied; the break stops the loop after it.
                var rowhandle = grid.GetSelectedRowHandles();
                foreach (var item in rowhandle)
                {
                    sel_ID = Convert.ToInt32(grid.GetCellValue(item, "ID").ToString().Trim());
                    t_sbmc.Text = grid.GetCellValue(item, "sbmc").ToString().Trim();
                    t_xynr_f.Text = grid.GetCellValue(item, "xynr_f").ToString().Trim();
                    t_xynr_s.Text = grid.GetCellValue(item, "xynr_s").ToString().Trim();
                    t_bz.Text = grid.GetCellValue(item, "bz").ToString().Trim();
                    // lx is matched by text, so the combo shows the stored type only when it
                    // equals one of its items.
                    t_lx.Text = grid.GetCellValue(item, "lx").ToString().Trim();

                    title.Header = "编辑";
                    break;
                }

            }
            catch { }
        }

        #endregion

        #region 删除功能
        private void BarButtonItem_ItemClick_1(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {
                string sbmc = "";
                // Saved so that cancelling the delete leaves the form's current row as the update
                // target.
                int prev_index = sel_ID;
                var rowhandle = grid.GetSelectedRowHandles();
                // With no selection the loop is skipped, and the earlier sel_ID, if positive,
                // becomes the delete target.
                foreach (var item in rowhandle)
                {
                    sel_ID = Convert.ToInt32(grid.GetCellValue(item, "ID").ToString().Trim());
                    sbmc = grid.GetCellValue(item, "sbmc").ToString().Trim();
                    break;
                }
                if (sel_ID > 0)
                {
                    if (comm.ShowAsk("是否删除设备： " + sbmc + "？", "删除警告") == true)
                    {
                        int result = -1;
                        // Removing a whb_sb row also hides any whb_cslx rows with that sbId from
                        // the other page, because its query uses an INNER JOIN.
                        var strsql = "delete from whb_sb where ID = " + sel_ID + "";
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
                if (t_sbmc.Text.Trim() == "")
                {
                    comm.ShowError("请输入设备名称！");
                    t_sbmc.Focus(); return;
                }
                // Only the type is checked by index; the other fields must have non-blank trimmed
                // text, and t_bz may be empty.
                if (t_lx.SelectedIndex <0)
                {
                    comm.ShowError("请选择设备类型！");
                    t_lx.Focus(); return;
                }
                if (t_xynr_f.Text.Trim() == "")
                {
                    comm.ShowError("请输入发送协议！");
                    t_xynr_f.Focus(); return;
                }
                if (t_xynr_s.Text.Trim() == "")
                {
                    comm.ShowError("请输入接收协议！");
                    t_xynr_s.Focus(); return;
                }
                #region
                List<string> arr = new List<string>();
                #region
                // sel_ID > 0 updates the clicked row; otherwise a new row is inserted, and lx is
                // stored as the combo's text.
                if (sel_ID > 0)
                {
                    arr.Add("update whb_sb set sbmc = '" + MySqlHelper.EscapeString(t_sbmc.Text.Trim()) + "',lx = '" + MySqlHelper.EscapeString(t_lx.Text.Trim()) + "',xynr_s = '" + MySqlHelper.EscapeString(t_xynr_s.Text.Trim()) + "',xynr_f = '" + MySqlHelper.EscapeString(t_xynr_f.Text.Trim()) + "',bz = '" + MySqlHelper.EscapeString(t_bz.Text.Trim()) + "' where id = " + sel_ID + "");
                }
                else
                {
                    arr.Add("INSERT INTO whb_sb (lx,sbmc,xynr_s,xynr_f,bz) VALUES ('" + MySqlHelper.EscapeString(t_lx.Text.Trim()) + "','" + MySqlHelper.EscapeString(t_sbmc.Text.Trim()) + "','" + MySqlHelper.EscapeString(t_xynr_s.Text.Trim()) + "','" + MySqlHelper.EscapeString(t_xynr_f.Text.Trim()) + "','" + MySqlHelper.EscapeString(t_bz.Text.Trim()) + "')");

                }
                #endregion

                #endregion
                
                if (arr.Count > 0)
                {
                    bool IsSucceed = false;
                    // The single statement runs through transactionOp, and only a true result
                    // resets the form and reloads the grid.
                    IsSucceed = DB_Con.DBAPI.transactionOp(arr);
                    if (IsSucceed == true)
                    {
                        comm.ShowWarning("保存成功！");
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
    }
}
