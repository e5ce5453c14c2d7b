/*
 * Lists and edits the run plans of one task for the current station, kept in table rwjhb. On load
 * it fills the hour and minute drop-downs, then a background thread queries rwb joined with rwjhb
 * and hands the rows to the grid through the Dispatcher. Clicking a row copies that plan into one
 * of three panels (daily, weekly or monthly) and stores its ID in sel_Index. sel_Index is the
 * state shared by row selection, delete and save: 0 makes save insert, a positive ID makes it
 * update or delete that plan. str_rwId must be set before the window is shown, because the Loaded
 * handler starts the query that reads it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Data;
using MySql.Data.MySqlClient;
using System.Threading;
using vgs;

namespace fenriFen.rwgl
{
    /// <summary>
    /// Frm_Jhgl.xaml 的交互逻辑
    /// </summary>
    public partial class Frm_Jhgl : DevExpress.Xpf.Core.DXWindow
    {
        /// <summary>
        /// Window that lists the run plans of one task (str_rwId) for the current
        /// AppState.StationId and edits them in the right-hand panel. The grid shows plans joined
        /// from rwb and rwjhb; saving writes one rwjhb row.
        /// </summary>
        public Frm_Jhgl()
        {
            InitializeComponent();
        }

        #region 私有变量
        /// <summary>
        /// 0 means the panel holds a new plan; a positive value is the rwjhb ID being edited. It
        /// decides between INSERT and UPDATE and picks the row to delete. Init resets it to 0.
        /// </summary>
        private int sel_Index = 0;
        public string str_rwId = "";
        #endregion

        #region 窗口操作
        /// <summary>
        /// Asks for confirmation and then sets DialogResult to false. When the window was opened
        /// with ShowDialog, this closes it. The empty catch also absorbs the exception WPF throws
        /// when DialogResult is set on a window not shown as a dialog.
        /// </summary>
        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (CameraCommands.ShowAsk("是否关闭窗口？", "关闭"))
                {
                    this.DialogResult = false;
                }
            }
            catch { }
        }

        #region 窗口加载

        private void DXWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The combo items are filled on the UI thread before the worker starts, because
                // LoadData touches the grid only through the Dispatcher.
                Init_Comm();
                System.Threading.Thread thr_Load = new System.Threading.Thread(new System.Threading.ThreadStart(LoadData));
                // Marked as background so that a slow query does not keep the process alive after
                // the window closes.
                thr_Load.IsBackground = true;
                thr_Load.Start();
            }
            catch { }
        }
        #endregion

        #region 初始化下拉
        /// <summary>
        /// Fills all three panels with two-digit hours 00–23 and minutes 00–59. For example, 7
        /// becomes "07". The padding matters because grid_MouseDown sets combo Text from stored
        /// strings like "07:05", so the text must match an item. It runs once per load; calling it
        /// again would add duplicate items.
        /// </summary>
        private void Init_Comm()
        {
            try
            {
                for (int i = 0; i < 24; i++)
                {
                    string hour = i.ToString().PadLeft(2, '0');
                    t_q_h1.Items.Add(hour);
                    t_q_h2.Items.Add(hour);
                    t_q_h3.Items.Add(hour);
                }
                for (int i = 0; i < 60; i++)
                {
                    string min = i.ToString().PadLeft(2, '0');
                    t_q_m1.Items.Add(min);
                    t_q_m2.Items.Add(min);
                    t_q_m3.Items.Add(min);
                }
            }
            catch { }
        }
        #endregion

        #region 初始化
        /// <summary>
        /// Returns the edit panel to the "new plan" state so that values from a previously clicked
        /// row do not leak into the next one. grid_MouseDown and every successful save or delete
        /// call it before refilling or reloading.
        /// </summary>
        private void Init()
        {
            try
            {
                sel_Index = 0;
                title.Header = "新增";
                t_rb1.IsChecked = false;
                t_q_h1.SelectedIndex = -1;
                t_q_m1.SelectedIndex = -1;
                // Polling defaults to on in each panel, even though no polling mode or value is
                // selected yet.
                t_lxf1.IsChecked = true;
                t_zx1.SelectedIndex = -1;
                t_zxcs1.Text = "";

                t_rb2.IsChecked = false;
                t_q_h2.SelectedIndex = -1;
                t_q_m2.SelectedIndex = -1;
                t_lxf2.IsChecked = true;
                t_zx2.SelectedIndex = -1;
                t_zxcs2.Text = "";

                t_rb3.IsChecked = false;
                t_q_h3.SelectedIndex = -1;
                t_q_m3.SelectedIndex = -1;
                t_lxf3.IsChecked = true;
                t_zx3.SelectedIndex = -1;
                t_zxcs3.Text = "";

                // The day check boxes sit two levels down: SP_yue and SP_zhou contain StackPanels,
                // which contain the CheckBoxes. Only that nesting is walked, so a CheckBox placed
                // directly in SP_yue would not be cleared.
                foreach (UIElement v in SP_yue.Children)
                {
                    if (v is StackPanel)
                    {
                        foreach (UIElement v2 in (v as StackPanel).Children)
                        {
                            if (v2 is CheckBox)
                                (v2 as CheckBox).IsChecked = false;
                        }
                    }
                }
                foreach (UIElement v in SP_zhou.Children)
                {
                    if (v is StackPanel)
                    {
                        foreach (UIElement v2 in (v as StackPanel).Children)
                        {
                            if (v2 is CheckBox)
                                (v2 as CheckBox).IsChecked = false;
                        }
                    }
                }
            }
            catch { }
        }
        #endregion

        #region 加载数据
        /// <summary>
        /// Runs on a worker thread. The SQL turns the jhlx codes 1, 2 and 3 into the labels that
        /// grid_MouseDown switches on, and turns lxf 0 into '否' and any other value into '是'. Rows
        /// are sorted by ID, newest first. Exceptions are swallowed, so a database failure leaves
        /// the grid as it was.
        /// </summary>
        private void LoadData()
        {
            try
            {
                MySqlDataAdapter dda = new MySqlDataAdapter(@"select 
                                                                   b.ID,
                                                                   a.rwmc,
                                                                   case when b.jhlx=1 Then '按天' 
                                                                       WHEN b.jhlx=2 Then '按周' 
                                                                       WHEN b.jhlx='3' Then '按月' End as jhlx,
                                                                       zxzq,
                                                                       case when lxf = 0 then '否' else '是' End as lxf,
                                                                       qdsj,
                                                                       jssj,
                                                                       zxcs,
                                                                       b.bz
                                                                from rwb a
                                                                INNER JOIN rwjhb b ON a.id = b.rwId
                                                                where b.rwId = @rwId and b.czId = @czId"
                                                               + " order by b.id desc", DatabaseHelper.DBConfig.ConString);
                // The czId filter limits the list to plans of AppState.StationId, the same filter
                // the update and delete statements use.
                dda.SelectCommand.Parameters.AddWithValue("@rwId", str_rwId);
                dda.SelectCommand.Parameters.AddWithValue("@czId", AppState.StationId);
                DataTable dt = new DataTable();
                dda.Fill(dt);

                // Invoke is synchronous, so the grid already has its ItemsSource when execution
                // reaches the Dispose calls below. The grid may only be touched on its own UI
                // thread.
                this.Dispatcher.Invoke(new System.Action(() =>
                {
                    grid.ItemsSource = dt;
                }));

                dt.Dispose();
                dda.Dispose();
            }
            catch { }
        }
        #endregion
        #endregion
        #region 列表操作
        /// <summary>
        /// Rebuilds the edit panel from the selected row. Init runs first, then each selected row
        /// is applied in turn, so with several rows selected, sel_Index ends as the ID of the last
        /// one handled. The grid cells hold the display labels produced by LoadData, not the stored
        /// codes.
        /// </summary>
        private void grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Init();
                string jhlx = "";
                string zxzq = "";
                string lxf = "";
                string qdsj = "";
                string jssj = "";
                string zxcs = "";
                foreach (int r in grid.GetSelectedRowHandles())
                {
                    // This ID becomes the target of the next save (UPDATE) or delete.
                    sel_Index = Convert.ToInt32(grid.GetCellValue(r, "ID").ToString().Trim());
                    jhlx = grid.GetCellValue(r, "jhlx").ToString().Trim();
                    zxzq = grid.GetCellValue(r, "zxzq").ToString().Trim();
                    lxf = grid.GetCellValue(r, "lxf").ToString().Trim();
                    qdsj = grid.GetCellValue(r, "qdsj").ToString().Trim();
                    jssj = grid.GetCellValue(r, "jssj").ToString().Trim();
                    zxcs = grid.GetCellValue(r, "zxcs").ToString().Trim();
                    object bzVal = grid.GetCellValue(r, "bz");
                    // bz is read separately with a null check so that a plan without a remark
                    // shows empty text.
                    t_bz.Text = bzVal == null ? "" : bzVal.ToString().Trim();
                    // qdsj is stored as "HH:mm". For example, "08:30" splits into "08" and "30",
                    // which are written into the hour and minute combos of the chosen panel below.
                    string[] time = qdsj.Split(':');
                    switch (jhlx)
                    {
                        case "按天":
                            t_rb1.IsChecked = true;
                            // '否' means polling is off, so the mode and the count or end-time box
                            // are cleared.
                            if (lxf == "否")
                            {
                                t_lxf1.IsChecked = false;
                                t_zx1.SelectedIndex = -1;
                                t_zxcs1.Text = "";
                            }
                            else
                            {
                                // Polling is on, so only this panel's polling box is ticked and
                                // the other two are cleared.
                                t_lxf1.IsChecked = true;
                                t_lxf2.IsChecked = false;
                                t_lxf3.IsChecked =false;
                                // A non-empty jssj means end-time mode (index 1), and the box
                                // shows the end time. Otherwise count mode (index 0) shows zxcs.
                                // This mirrors the save, which writes jssj as "" in count mode.
                                // For example, jssj "18:00" selects index 1 and shows "18:00".
                                if (jssj != "")
                                {
                                    t_zx1.SelectedIndex = 1;
                                    t_zxcs1.Text = jssj;
                                }
                                else
                                {
                                    t_zx1.SelectedIndex = 0;
                                    t_zxcs1.Text = zxcs;
                                }
                            }
                            t_q_h1.Text = time[0];
                            t_q_m1.Text = time[1];
                            break;
                        case "按周":
                            t_rb2.IsChecked = true;
                            // zxzq is a comma-separated list of day labels. Check ticks each box
                            // whose caption equals one of them.
                            Check(SP_zhou, zxzq);
                            if (lxf == "否")
                            {
                                t_lxf2.IsChecked = false;
                                t_zx2.SelectedIndex = -1;
                                t_zxcs2.Text = "";
                            }
                            else
                            {
                                t_lxf2.IsChecked = true;
                                t_lxf1.IsChecked = false;
                                t_lxf3.IsChecked =false;
                                if (jssj != "")
                                {
                                    t_zx2.SelectedIndex = 1;
                                    t_zxcs2.Text = jssj;
                                }
                                else
                                {
                                    t_zx2.SelectedIndex = 0;
                                    t_zxcs2.Text = zxcs;
                                }
                            }
                            t_q_h2.Text = time[0];
                            t_q_m2.Text = time[1];
                            break;
                        case "按月":
                            t_rb3.IsChecked = true;
                            // The same matching as for weeks, against the month-day boxes.
                            Check(SP_yue, zxzq);
                            if (lxf == "否")
                            {
                                t_lxf3.IsChecked = false;
                                t_zx3.SelectedIndex = -1;
                                t_zxcs3.Text = "";
                            }
                            else
                            {
                                t_lxf3.IsChecked = true;
                                t_lxf1.IsChecked = false;
                                t_lxf2.IsChecked =false;
                                if (jssj != "")
                                {
                                    t_zx3.SelectedIndex = 1;
                                    t_zxcs3.Text = jssj;
                                }
                                else
                                {
                                    t_zx3.SelectedIndex = 0;
                                    t_zxcs3.Text = zxcs;
                                }
                            }
                            t_q_h3.Text = time[0];
                            t_q_m3.Text = time[1];
                            break;
                    }
                }
            }
            catch { }
        }
        #endregion
        #region 菜单
        /// <summary>
        /// "New" clears the panel and sets sel_Index to 0, so the next save inserts.
        /// </summary>
        private void BarButtonItem_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            Init();
        }

        /// <summary>
        /// Deletes the first selected plan. The czId filter stops a plan of another
        /// AppState.StationId from being removed even if its ID is in the grid.
        /// </summary>
        private void BarButtonItem_ItemClick_1(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {
                string str_name = "";
                string sbh = "";
                // Kept so that cancelling the confirmation restores the plan that was loaded in
                // the panel.
                int prev_index = sel_Index;
                // The break means only the first selected row is used. With no row selected,
                // sel_Index keeps the plan currently in the panel and the name stays empty.
                foreach (int r in grid.GetSelectedRowHandles())
                {
                    sel_Index = Convert.ToInt32(grid.GetCellValue(r, "ID").ToString().Trim());
                    str_name = grid.GetCellValue(r, "rwmc").ToString().Trim();
                    sbh = grid.GetCellValue(r, "jhlx").ToString().Trim();
                    break;
                }
                if (sel_Index > 0)
                {
                    if (CameraCommands.ShowAsk("是否删除测试任务计划： " + str_name + " " + sbh + "？", "删除警告"))
                    {
                        int n = -1;
                        // n is the affected-row count. It is 0 when no row has that ID for this
                        // station, and in that case nothing is logged or reloaded.
                        n = DatabaseHelper.DBAPI.ExecuteSQL("delete from rwjhb where ID = " + sel_Index + " and czId = " + AppState.StationId);
                        if (n > 0)
                        {
                            CameraCommands.saveLog(1, "删除任务计划", "rwjhb", "删除任务计划" + sel_Index, 0);
                            Init();
                            System.Threading.Thread thr_Load = new System.Threading.Thread(new System.Threading.ThreadStart(LoadData));
                            thr_Load.IsBackground = true;
                            thr_Load.Start();
                        }
                    }
                    else
                    {
                        // On cancel the panel goes back to editing the plan it held before the
                        // click.
                        sel_Index = prev_index;
                    }
                }
            }
            catch { }
        }

        #region 保存提醒
        /// <summary>
        /// Validates the panel of the checked plan type and writes one rwjhb row. Each failed check
        /// shows a message, focuses the offending field and returns before any SQL runs. The three
        /// blocks are the same apart from their controls, except that the weekly and monthly blocks
        /// also require at least one ticked day.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string jhlx = "";
                string qdsj = "";
                string lxf = "";
                string zxcs = "";
                string zxzq = "";
                string jssj = "";
                string yz = "";
                // tizz is the poll count written to zxcs; it is 0 when polling is by end time and 1
                // when polling is off.
                int tizz = 0;
                // Polling mode: 0 = execution count, 1 = end time. It stays 0 when polling is off,
                // which sends such plans down the count branch below with an empty zxcs (one run).
                int zxcsclx = 0;
                // A daily plan has no day list, so zxzq stays "".
                if (t_rb1.IsChecked == true)
                {
                    jhlx = "1";
                    if (t_q_h1.Text.Trim() == "" || t_q_m1.Text.Trim() == "")
                    {
                        CameraCommands.ShowError("请输入启动时间！");
                        t_q_h1.Focus();
                        return;
                    }
                    // Builds "HH:mm" from the combos, for example "07" and "05" give "07:05". This
                    // is the format grid_MouseDown splits on ':'.
                    qdsj =t_q_h1.Text.Trim()+":"+t_q_m1.Text.Trim();
                    if (t_lxf1.IsChecked == true)
                    {
                        lxf = "1";
                        if (t_zx1.SelectedIndex == -1)
                        {
                            CameraCommands.ShowError("请选择轮询类型！");
                            t_zx1.Focus();
                            return;
                        }
                        // The selected index is the polling mode: 0 for execution count, 1 for end
                        // time.
                        zxcsclx = t_zx1.SelectedIndex;
                        if (zxcsclx == 0)
                        {
                            if (t_zxcs1.Text.Trim() == "")
                            {
                                CameraCommands.ShowError("请输入轮询次数！");
                                t_zxcs1.Focus();
                                return;
                            }
                            // The count is checked with IsNum before it reaches the
                            // Convert.ToInt16 call further down.
                            if (!CameraCommands.IsNum(t_zxcs1.Text.Trim()))
                            {
                                CameraCommands.ShowError("轮询次数输入必须为数字！");
                                t_zxcs1.Focus();
                                return;
                            }
                        }
                        if (zxcsclx == 1)
                        {
                            if (t_zxcs1.Text.Trim() == "")
                            {
                                CameraCommands.ShowError("请输入终止时间！");
                                t_zxcs1.Focus();
                                return;
                            }
                            // IsTime returns a normalised time in yz. It is written back into the
                            // box, so zxcs below picks up the normalised form.
                            if (!CameraCommands.IsTime(t_zxcs1.Text.Trim(), ref yz))
                            {
                                CameraCommands.ShowError("终止时间格式输入有误，格式为 00:00 ！");
                                t_zxcs1.Focus();
                                return;
                            }
                            t_zxcs1.Text = yz;
                        }
                        zxcs = t_zxcs1.Text.Trim();
                    }
                    else
                    {
                        lxf = "0";
                    }
                }
                // getCheck joins the captions of the ticked weekday boxes with commas. An empty
                // result means no day was chosen.
                if (t_rb2.IsChecked == true)
                {
                    jhlx = "2";
                    zxzq = getCheck(SP_zhou);
                    if (zxzq == "")
                    {
                        CameraCommands.ShowError("请选择要执行计划日期！");
                        return;
                    }
                    if (t_q_h2.Text.Trim() == "" || t_q_m2.Text.Trim() == "")
                    {
                        CameraCommands.ShowError("请输入启动时间！");
                        t_q_h2.Focus();
                        return;
                    }
                    // Same "HH:mm" format as the daily panel.
                    qdsj = t_q_h2.Text.Trim() + ":" + t_q_m2.Text.Trim();
                    if (t_lxf2.IsChecked == true)
                    {
                        lxf = "1";
                        if (t_zx2.SelectedIndex == -1)
                        {
                            CameraCommands.ShowError("请选择轮询类型！");
                            t_zx2.Focus();
                            return;
                        }
                        zxcsclx = t_zx2.SelectedIndex;
                        if (zxcsclx == 0)
                        {
                            if (t_zxcs2.Text.Trim() == "")
                            {
                                CameraCommands.ShowError("请输入轮询次数！");
                                t_zxcs2.Focus();
                                return;
                            }
                            if (!CameraCommands.IsNum(t_zxcs2.Text.Trim()))
                            {
                                CameraCommands.ShowError("轮询次数输入必须为数字！");
                                t_zxcs2.Focus();
                                return;
                            }
                        }
                        if (zxcsclx == 1)
                        {
                            if (t_zxcs2.Text.Trim() == "")
                            {
                                CameraCommands.ShowError("请输入终止时间！");
                                t_zxcs2.Focus();
                                return;
                            }
                            if (!CameraCommands.IsTime(t_zxcs2.Text.Trim(), ref yz))
                            {
                                CameraCommands.ShowError("终止时间格式输入有误，格式为 00:00 ！");
                                t_zxcs2.Focus();
                                return;
                            }
                            // Stores the normalised end time returned by IsTime.
                            t_zxcs2.Text = yz;
                        }
                        zxcs =t_zxcs2.Text.Trim();
                    }
                    else
                    {
                        lxf = "0";
                    }
                }
                // Monthly plans store their ticked day captions in zxzq the same way as weekly
                // plans.
                if (t_rb3.IsChecked == true)
                {
                    jhlx = "3";
                    zxzq = getCheck(SP_yue);
                    if (zxzq == "")
                    {
                        CameraCommands.ShowError("请选择要执行计划日期！");
                        return;
                    }
                    if (t_q_h3.Text.Trim() == "" || t_q_m3.Text.Trim() == "")
                    {
                        CameraCommands.ShowError("请输入启动时间！");
                        t_q_h3.Focus();
                        return;
                    }
                    // Same "HH:mm" format as the other panels.
                    qdsj = t_q_h3.Text.Trim() + ":" + t_q_m3.Text.Trim();
                    if (t_lxf3.IsChecked == true)
                    {
                        lxf = "1";
                        if (t_zx3.SelectedIndex == -1)
                        {
                            CameraCommands.ShowError("请选择轮询类型！");
                            t_zx3.Focus();
                            return;
                        }
                        zxcsclx = t_zx3.SelectedIndex;
                        if (zxcsclx == 0)
                        {
                            if (t_zxcs3.Text.Trim() == "")
                            {
                                CameraCommands.ShowError("请输入轮询次数！");
                                t_zxcs3.Focus();
                                return;
                            }
                            if (!CameraCommands.IsNum(t_zxcs3.Text.Trim()))
                            {
                                CameraCommands.ShowError("轮询次数输入必须为数字！");
                                t_zxcs3.Focus();
                                return;
                            }
                        }
                        if (zxcsclx == 1)
                        {
                            if (t_zxcs3.Text.Trim() == "")
                            {
                                CameraCommands.ShowError("请输入终止时间！");
                                t_zxcs3.Focus();
                                return;
                            }
                            if (!CameraCommands.IsTime(t_zxcs3.Text.Trim(), ref yz))
                            {
                                CameraCommands.ShowError("终止时间格式输入有误，格式为 00:00 ！");
                                t_zxcs3.Focus();
                                return;
                            }
                            t_zxcs3.Text = yz;
                        }
                        zxcs = t_zxcs3.Text.Trim();
                    }
                    else
                    {
                        lxf = "0";
                    }
                }
                string sql = "";
                // In count mode, an empty zxcs (polling off) becomes a count of 1; otherwise the
                // text is parsed, so "5" gives 5 and jssj is "". In end-time mode, zxcs holds the
                // time, for example "18:00" goes to jssj, and the count is 0. A count above 32767
                // makes Convert.ToInt16 throw, the outer catch absorbs it, and nothing is written.
                if (zxcsclx == 0)
                {
                    tizz = zxcs == "" ? 1 : Convert.ToInt16(zxcs);
                    jssj = "";
                }
                else
                {
                    tizz = 0;
                    jssj = zxcs;
                }
                string bz = t_bz.Text.Trim();
                // A positive sel_Index updates the plan with that ID, but only if it belongs to
                // the current station. Otherwise a new row is inserted. @ID is added in both
                // cases, but only the UPDATE text refers to it.
                if (sel_Index > 0)
                {
                    sql = "update rwjhb set rwId = @rwId,jhlx = @jhlx,lxf = @lxf,zxcs = @zxcs,qdsj = @qdsj,jssj = @jssj,zxzq = @zxzq,bz = @bz where czId = @czId and ID = @ID";

                }
                else
                {
                    sql = "INSERT INTO rwjhb (rwId,jhlx,lxf,zxcs,qdsj,jssj,zxzq,bz,czId) VALUES (@rwId,@jhlx,@lxf,@zxcs,@qdsj,@jssj,@zxzq,@bz,@czId)";
                }
                if (sql != "")
                {
                    bool b = false;
                    try
                    {
                        using (MySqlConnection conn = new MySqlConnection(DatabaseHelper.DBConfig.ConString))
                        {
                            conn.Open();
                            // The statement runs inside a transaction that is committed only after
                            // ExecuteNonQuery returns. If anything throws first, disposing the
                            // uncommitted transaction rolls it back.
                            using (MySqlTransaction tran = conn.BeginTransaction())
                            using (MySqlCommand cmd = new MySqlCommand(sql, conn, tran))
                            {
                                cmd.Parameters.AddWithValue("@rwId", str_rwId);
                                cmd.Parameters.AddWithValue("@jhlx", jhlx);
                                cmd.Parameters.AddWithValue("@lxf", lxf);
                                // zxcs receives the numeric count computed above, not the text
                                // from the box.
                                cmd.Parameters.AddWithValue("@zxcs", tizz);
                                cmd.Parameters.AddWithValue("@qdsj", qdsj);
                                cmd.Parameters.AddWithValue("@jssj", jssj);
                                cmd.Parameters.AddWithValue("@zxzq", zxzq);
                                cmd.Parameters.AddWithValue("@bz", bz);
                                cmd.Parameters.AddWithValue("@czId", AppState.StationId);
                                cmd.Parameters.AddWithValue("@ID", sel_Index);
                                cmd.ExecuteNonQuery();
                                tran.Commit();
                                b = true;
                            }
                        }
                    }
                    catch
                    {
                        // A failure to open the connection, run the statement or commit all end
                        // here and lead to the error message below.
                        b = false;
                    }
                    // After success, Init resets sel_Index to 0, so a second click on save inserts
                    // a new plan instead of updating again. The list is then reloaded on a
                    // background thread.
                    if (b)
                    {
                        string str_log = "";
                        if (sel_Index > 0)
                        {
                            Monitor.MonitorCenter("用户" + AppState.u_name + "编辑任务计划数据保存成功");
                           
                            str_log = "编辑任务" + sel_Index + "计划数据保存";
                        }
                        else
                        {
                            Monitor.MonitorCenter("用户" + AppState.u_name + "新增任务计划数据保存成功");
                            str_log = "新增任务计划数据保存";
                        }
                        CameraCommands.ShowWarning("保存成功！");
                        CameraCommands.saveLog(1, "任务计划保存", "rwjhb", str_log, 0);
                        Init();
                        Thread t_save = new Thread(new ThreadStart(LoadData));
                        t_save.IsBackground = true;
                        t_save.Start();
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
            catch { }
        }
        #endregion

        /// <summary>
        /// Ticks the boxes named in a comma-separated string. Empty entries are dropped, so "a,,b"
        /// gives "a" and "b". For each entry it scans the nested StackPanels, ticks the first
        /// CheckBox whose trimmed Content equals the entry and then moves to the next entry.
        /// Entries with no matching box are ignored. It never unticks anything; grid_MouseDown
        /// relies on Init having cleared the boxes first.
        /// </summary>
        private void Check(StackPanel sp,string str)
        {
            try
            {
                List<string> chexList = str.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                if (chexList.Count > 0)
                {
                    for (int k = 0; k < chexList.Count; k++)
                    {
                        foreach (UIElement v in sp.Children)
                        {
                            bool b = false;
                            if (v is StackPanel)
                            {
                                foreach (UIElement v2 in (v as StackPanel).Children)
                                {
                                    if (v2 is CheckBox)
                                    {
                                        CheckBox te = (CheckBox)v2;
                                        if (te.Content.ToString().Trim() == chexList[k].ToString().Trim())
                                        {
                                            te.IsChecked = true;
                                            b = true;
                                            break;
                                        }
                                    }
                                }
                            }
                            if (b)
                                break;
                        }
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// Builds the comma-separated day list that Check reads back. It takes the trimmed Content
        /// of each ticked box in visual order and puts a comma only between items, so ticking the
        /// second and fourth boxes gives "second,fourth". It returns "" when nothing is ticked or
        /// when an exception occurs, and the save treats "" as no day chosen.
        /// </summary>
        private string getCheck(StackPanel sp)
        {
            string s = "";
            try
            {
                foreach (UIElement v in sp.Children)
                {
                    if (v is StackPanel)
                    {

                        foreach (UIElement v2 in (v as StackPanel).Children)
                        {
                            if (v2 is CheckBox)
                            {
                                CheckBox te = (CheckBox)v2;
                                if (te.IsChecked == true)
                                {
                                    if (s == "")
                                        s = te.Content.ToString().Trim();
                                    else
                                        s = s + "," + te.Content.ToString().Trim();
                                }
                            }
                        }
                    }
                }
            }
            catch { s = ""; }
            return s;
        }
        #endregion

        /// <summary>
        /// Closes the window with DialogResult true, which tells a ShowDialog caller that the
        /// window ended through this button rather than through the close image.
        /// </summary>
        private void BarButtonItem_ItemClick_2(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {
                this.DialogResult = true;
            }
            catch { }
        }
    }
}
