/*
 * Maintains the list of camera-type monitoring devices for the current station (pub.u_cz):
 * LoadData reads jksbb rows joined to their whb_sb type on a worker thread and binds them to the
 * grid on the UI thread. Clicking a grid row copies it into the form and sets sel_ID. Saving
 * validates the form and builds an UPDATE when sel_ID is positive, or an INSERT otherwise; on
 * success it calls Init and reloads. Types whose name contains 红外 show the sp_kjg panel and need a
 * second address in t_IPdz. The camera buttons log in with the form's credentials to read or pick
 * a pan|tilt|zoom position, which is stored as text in t_wzxx_h.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using MySql.Data.MySqlClient;
using DB_Con;
using System.Threading;
using System.Data;
using DevExpress.Xpf.Editors;

namespace fenriFen
{
    /// <summary>
    /// 监控设备维护页面
    /// </summary>
    public partial class Page_Jksbb : Page
    {
        /// <summary>
        /// ID of the jksbb row being edited; -1 or any value not above zero means the form holds a
        /// new record, so Button_Click inserts instead of updating. It is set by grid_MouseDown and
        /// the delete handler and reset by Init.
        /// </summary>
        public int sel_ID = -1;
        public Page_Jksbb()
        {
            InitializeComponent();

        }
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The query runs on a worker thread so the page stays responsive; IsBackground
                // lets the process exit without waiting for it.
                Thread t = new Thread(LoadData);
                t.IsBackground = true;
                t.Start();
                // Fills the type combo from whb_sb, passing sbmc and ID as its columns and a
                // condition that lx contains 摄像头; this runs on the UI thread while LoadData
                // queries in parallel.
                comm.LoadComm(t_sblx,"whb_sb","sbmc","ID"," and lx like '%摄像头%'","");
            }
            catch { }
        }
        //线程调用函数
        void LoadData()
        {
            // The query joins each jksbb device to its whb_sb type so the grid's sblx column is
            // the type name. It keeps only rows for station pub.u_cz and orders them by type ID,
            // then device ID.
            try
            {
                //加载设备列表
                MySqlDataAdapter myda = new MySqlDataAdapter("select b.ID,a.sbmc as sblx,b.sbmc,b.wzmc,b.zh,b.mm,b.IPdz,b.dkh,b.yxj,b.wzxx_h,b.wzxx_v,b.bz,b.czId,b.ObjectId,kjgIP from whb_sb a INNER JOIN jksbb b ON a.ID = b.sbId where b.czId = " + pub.u_cz + " Order by a.ID,b.ID", DBConfig.ConString);
                System.Data.DataTable dt = new System.Data.DataTable();
                myda.Fill(dt);
                // The grid belongs to the UI thread, so the binding goes through
                // Dispatcher.Invoke, which blocks until the assignment has run.
                this.Dispatcher.Invoke((Action)(() =>
                {
                    grid.ItemsSource = dt;
                }));
                dt.Dispose();
                myda.Dispose();
            }
            catch { }
        }
        /// <summary>
        /// Resets the form for a new entry: port 8000, address prefix "192.168.1.", priority index
        /// 1, sp_kjg hidden and header 新增. Clearing sel_ID here is what makes the next save an
        /// INSERT.
        /// </summary>
        void Init()
        {
            try {
                t_bz.Text = "";
                t_dkh.Text="8000";
                t_kjgIP.Text = "192.168.1.";
                t_mm.Text="";
                t_sblx.SelectedIndex=-1;
                t_sbmc.Text="";
                t_wzmc.Text="";
                t_wzxx_h.Text="";
                t_wzxx_v.Text="";
                t_yxj.SelectedIndex=1;
                t_zh.Text="";
                t_ObjectId.Text = "";
                sp_kjg.Visibility = System.Windows.Visibility.Collapsed;
                t_IPdz.Text = "";
                sel_ID = -1;
                title.Header = "新增";
            }
            catch {}
        }
        //新增
        private void BarButtonItem_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {
                Init();
            }
            catch { }
        }
        //删除
        private void BarButtonItem_ItemClick_1(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {
                string sbmc = "";
                // The loop below overwrites sel_ID, so the old value is kept and restored if the
                // user declines the confirmation.
                int prev_index = sel_ID;
                foreach (int i in grid.GetSelectedRowHandles())
                {
                    // Only the first selected row is used, because of the break.
                    sel_ID = Convert.ToInt32(grid.GetCellValue(i, "ID").ToString().Trim());
                    sbmc = grid.GetCellValue(i, "sbmc").ToString().Trim();
                    break;
                }
                // If no row is selected, the loop does not run and sel_ID keeps its earlier value.
                if (sel_ID > 0)
                {
                    if (comm.ShowAsk("是否删除设备名称： " + sbmc + "？", "删除警告"))
                    {
                        int result = -1;
                        result = DBAPI.ExecuteSQL("delete from jksbb where ID = " + sel_ID ?? "");
                        // Only a positive result from DBAPI.ExecuteSQL resets the form and reloads
                        // the grid; otherwise the form and sel_ID are left as they were.
                        if (result > 0)
                        {
                            // Init runs before the reload so that sel_ID no longer points at the
                            // deleted row.
                            Init();
                            Thread t = new Thread(LoadData);
                            t.IsBackground = true;
                            t.Start();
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
        //数据列表点击
        private void grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Fills the form from the first selected row. The column names match the aliases
                // in LoadData's query, so sblx is the type name and setting t_sblx.Text selects
                // the combo item with that text.
                foreach (int i in grid.GetSelectedRowHandles())
                {
                    sel_ID = Convert.ToInt32(grid.GetCellValue(i, "ID").ToString().Trim());
                    t_bz.Text = grid.GetCellValue(i, "bz").ToString().Trim();
                    t_dkh.Text = grid.GetCellValue(i, "dkh").ToString().Trim();
                    t_kjgIP.Text = grid.GetCellValue(i, "kjgIP").ToString().Trim();
                    t_mm.Text = grid.GetCellValue(i, "mm").ToString().Trim();
                    t_sblx.Text = grid.GetCellValue(i, "sblx").ToString().Trim();
                    t_sbmc.Text = grid.GetCellValue(i, "sbmc").ToString().Trim();
                    t_wzmc.Text = grid.GetCellValue(i, "wzmc").ToString().Trim();
                    t_wzxx_h.Text = grid.GetCellValue(i, "wzxx_h").ToString().Trim();
                    t_wzxx_v.Text = grid.GetCellValue(i, "wzxx_v").ToString().Trim();
                    t_yxj.Text = grid.GetCellValue(i, "yxj").ToString().Trim();
                    t_zh.Text = grid.GetCellValue(i, "zh").ToString().Trim();
                    t_ObjectId.Text = grid.GetCellValue(i, "ObjectId").ToString().Trim();
                    // Only types whose name contains 红外 keep a separate IPdz value and show
                    // sp_kjg. For other types t_IPdz is cleared, and Button_Click later copies
                    // kjgIP into it.
                    if (t_sblx.Text.Trim().IndexOf("红外") >= 0)
                    {
                        t_IPdz.Text = grid.GetCellValue(i, "IPdz").ToString().Trim();
                        sp_kjg.Visibility = System.Windows.Visibility.Visible;
                    }
                    else
                    {
                        t_IPdz.Text = "";
                        sp_kjg.Visibility = System.Windows.Visibility.Collapsed;
                    }
                    title.Header = "编辑";
                    break;
                }
            }
            catch { }
        }

        /// <summary>
        /// MySqlHelper.EscapeString escapes quote and backslash characters, so user text can sit
        /// inside the single-quoted literals of the SQL built in Button_Click.
        /// </summary>
        private static string Esc(string s)
        {
            return MySqlHelper.EscapeString(s);
        }

        /// <summary>
        /// 保存数据
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // 检验输入数据
            try
            {
                // Each check shows a message, focuses the offending field and returns, so only the
                // first failing field is reported.
                if (t_sblx.SelectedIndex < 0)
                {
                    comm.ShowError("请选择设备所属类型");
                    t_sblx.Focus();
                    return;
                }
                if (t_sbmc.Text.Trim() == "")
                {
                    comm.ShowError("请输入设备名称");
                    t_sbmc.Focus();
                    return;
                }
                if (t_wzmc.Text.Trim() == "")
                {
                    comm.ShowError("请输入位置描述");
                    t_wzmc.Focus();
                    return;
                }
                if (t_kjgIP.Text.Trim() == "")
                {
                    comm.ShowError("请输入登录地址");
                    t_kjgIP.Focus();
                    return;
                }
                if (t_zh.Text.Trim() == "")
                {
                    comm.ShowError("请输入登录账号");
                    t_zh.Focus();
                    return;
                }
                if (t_mm.Text.Trim() == "")
                {
                    comm.ShowError("请输入登录密码");
                    t_mm.Focus();
                    return;
                }
                if (t_dkh.Text.Trim() == "")
                {
                    comm.ShowError("请输入登录端口号");
                    t_dkh.Focus();
                    return;
                }
                // A pan/tilt position is required unless the type text is exactly 红外摄像头. On
                // failure the field is also made editable so the user can type the position.
                if (t_sblx.Text!="红外摄像头")  //红外摄像头没有云台位置，其他那么都有云台位置
                {
                    if (t_wzxx_h.Text.Trim() == "")
                    {
                        comm.ShowError("请输入云台位置");
                        t_wzxx_h.IsReadOnly = false;
                        t_wzxx_h.Focus();
                        return;
                    }
                }
                if (t_yxj.Text.Trim() == "")
                {
                    comm.ShowError("请选择设备优先级");
                    t_yxj.Focus();
                    return;
                }
                if (t_sblx.Text.Trim().IndexOf("红外") >= 0)
                {
                    if (t_IPdz.Text.Trim() == "")
                    {
                        comm.ShowError("请输入可见光登录地址");
                        t_IPdz.Focus();
                        return;
                    }
                }
                if (t_IPdz.Text.Trim() == "")
                {
                    t_IPdz.Text = t_kjgIP.Text.Trim();
                }
                int port;
                // Port and priority are written into the SQL without quotes, so they must parse as
                // integers. "8000" passes, while "80a" shows the same message as an empty port.
                if (!int.TryParse(t_dkh.Text.Trim(), out port))
                {
                    comm.ShowError("请输入登录端口号");
                    t_dkh.Focus();
                    return;
                }
                int priority;
                if (!int.TryParse(t_yxj.Text.Trim(), out priority))
                {
                    comm.ShowError("请选择设备优先级");
                    t_yxj.Focus();
                    return;
                }
                List<string> list = new List<string>();
                // A positive sel_ID means a grid row was loaded, so the row with that ID is
                // updated. Otherwise a row is inserted under station pub.u_cz. In both cases sbId
                // is the ComboxItem.Value of the selected type.
                if (sel_ID > 0)
                {
                    list.Add("update jksbb set sbId = " + Esc(((ComboxItem)t_sblx.SelectedItem).Value.ToString().Trim()) + ",sbmc = '" + Esc(t_sbmc.Text.Trim()) + "',wzmc = '" + Esc(t_wzmc.Text.Trim()) + "',ipdz = '" + Esc(t_IPdz.Text.Trim()) + "',zh = '" + Esc(t_zh.Text.Trim()) + "',bz = '" + Esc(t_bz.Text.Trim()) + "',mm = '" + Esc(t_mm.Text.Trim()) + "',dkh = " + port + ",yxj = " + priority + ",wzxx_h = '" + Esc(t_wzxx_h.Text.Trim()) + "',wzxx_v = '" + Esc(t_wzxx_v.Text.Trim()) + "',objectId = '" + Esc(t_ObjectId.Text.Trim()) +"',kjgIP = '" + Esc(t_kjgIP.Text.Trim()) + "' where id = " + sel_ID ??"");
                }
                else
                {
                    list.Add("INSERT INTO jksbb (czId,sbId,sbmc,wzmc,ipdz,zh,bz,mm,dkh,yxj,wzxx_h,ObjectId,kjgIP,wzxx_v) VALUES (" + pub.u_cz + "," + Esc(((ComboxItem)t_sblx.SelectedItem).Value.ToString().Trim()) + ",'" + Esc(t_sbmc.Text.Trim()) + "','" + Esc(t_wzmc.Text.Trim()) + "','" + Esc(t_IPdz.Text.Trim()) + "','" + Esc(t_zh.Text.Trim()) + "','" + Esc(t_bz.Text.Trim()) + "','" + Esc(t_mm.Text.Trim()) + "'," + port + "," + priority + ",'" + Esc(t_wzxx_h.Text.Trim()) + "','" + Esc(t_ObjectId.Text.Trim()) + "','" + Esc(t_kjgIP.Text.Trim()) + "','" + Esc(t_wzxx_v.Text.Trim()) + "')");
                }

                if (list.Count > 0)
                {
                    bool ch = false;
                    // The success message, reset and reload happen only when DBAPI.transactionOp
                    // returns true; on failure the form keeps the user's input for another try.
                    ch = DBAPI.transactionOp(list);
                    if (ch == true)
                    {
                        comm.ShowWarning("保存成功！");
                        // Init clears sel_ID, so a further save from the emptied form inserts a
                        // new row.
                        Init();
                        Thread t = new Thread(LoadData);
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

        //读取摄像头云台位置
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            try
            {
                // This reads the camera's current pan/tilt/zoom through the SDK, logging in with
                // the address in t_kjgIP.
                if (t_kjgIP.Text.Trim() == "")
                {
                    comm.ShowError("请输入登录地址");
                    t_kjgIP.Focus();
                    return;
                }
                if (t_zh.Text.Trim() == "")
                {
                    comm.ShowError("请输入登录账号");
                    t_zh.Focus();
                    return;
                }
                if (t_mm.Text.Trim() == "")
                {
                    comm.ShowError("请输入登录密码");
                    t_mm.Focus();
                    return;
                }
                if (t_dkh.Text.Trim() == "")
                {
                    comm.ShowError("请输入登录端口号");
                    t_dkh.Focus();
                    return;
                }
                if (t_sblx.Text.Trim().IndexOf("红外") >= 0)
                {
                    if (t_IPdz.Text.Trim() == "")
                    {
                        comm.ShowError("请输入可见光登录地址");
                        t_IPdz.Focus();
                        return;
                    }
                }
                // str, str1 and str2 receive the three position parts from comm.PtzGet. They are
                // joined with '|' in the order Button_Click_2 splits back into pan, tilt and zoom;
                // for example, a, b and c become "a|b|c".
                bool b = false;
                int lUserID = -1;
                string str = "";
                string str1 = "";
                string str2 = "";
                CHCNetSDK.NET_DVR_USER_LOGIN_INFO struLoginInfo = new CHCNetSDK.NET_DVR_USER_LOGIN_INFO();
                CHCNetSDK.NET_DVR_DEVICEINFO_V40 DeviceInfo = new CHCNetSDK.NET_DVR_DEVICEINFO_V40();
                // comm.Login fills lUserID with the handle that PtzGet then uses; the call is made
                // with the kjgIP address even for 红外 types.
                b = comm.Login(ref lUserID, t_kjgIP.Text.Trim(), t_zh.Text.Trim(), t_mm.Text.Trim(), t_dkh.Text.Trim(), ref struLoginInfo, ref DeviceInfo);
                if (b == true)
                {
                    b = comm.PtzGet(lUserID, ref str, ref str1, ref str2);
                    if(b==true)
                    {
                        t_wzxx_h.Text = str + "|" + str1 + "|" + str2;
                    }
                    else
                    {
                        comm.ShowError("移动摄像头失败");
                    }
                }
                else
                {
                    comm.ShowError("连接摄像头失败");
                }

            }
            catch { }
        }
        //选择摄像头位置
        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            try
            {
                if (t_kjgIP.Text.Trim() == "")
                {
                    comm.ShowError("请输入登录地址");
                    t_kjgIP.Focus();
                    return;
                }
                if (t_zh.Text.Trim() == "")
                {
                    comm.ShowError("请输入登录账号");
                    t_zh.Focus();
                    return;
                }
                if (t_mm.Text.Trim() == "")
                {
                    comm.ShowError("请输入登录密码");
                    t_mm.Focus();
                    return;
                }
                if (t_dkh.Text.Trim() == "")
                {
                    comm.ShowError("请输入登录端口号");
                    t_dkh.Focus();
                    return;
                }
                if (t_sblx.Text.Trim().IndexOf("红外") >= 0)
                {
                    if (t_IPdz.Text.Trim() == "")
                    {
                        comm.ShowError("请输入可见光登录地址");
                        t_IPdz.Focus();
                        return;
                    }
                }
                // The preview dialog receives the credentials. last is 1 for 红外 types, which pass
                // both addresses, and 2 otherwise, with kjgIP passed as ipdz.
                Frm_Video_Preview p = new Frm_Video_Preview();
                p.zh = t_zh.Text.Trim();
                p.mm = t_mm.Text.Trim();
                p.dkh = t_dkh.Text.Trim();
                if (t_sblx.Text.Trim().IndexOf("红外") >= 0)
                {
                    p.last = 1;
                    p.ipdz = t_IPdz.Text.Trim();
                    p.kjg_ipdz = t_kjgIP.Text.Trim();
                }
                else
                {
                    p.last = 2;
                    p.ipdz = t_kjgIP.Text.Trim();
                }
                // Seeds the dialog with the stored position. A value with fewer than three parts
                // throws inside the inner try and stops there, so "10|20" sets only pan and tilt.
                if (t_wzxx_h.Text.Trim() != "")
                {
                    try
                    {
                        string[] strvs = t_wzxx_h.Text.Trim().Split('|');
                        p.WPanPos_str = strvs[0];
                        p.WTiltPos_str = strvs[1];
                        p.WZoomPos_str = strvs[2];
                    }
                    catch { }
                }

                // ShowDialog is modal; the position is written back only when the dialog returns
                // true, and cancelling leaves t_wzxx_h unchanged.
                bool? show = p.ShowDialog();
                if (show == true)
                {
                    t_wzxx_h.Text = p.WPanPos_str + "|" + p.WTiltPos_str + "|" + p.WZoomPos_str;
                }
            }
            catch { }
        }

        //设置文本内容
        private void SetText(string str)
        { this.SetText(this.t_ObjectId, str); }
        /// <summary>
        /// The one-argument SetText overload is passed to Frm_DXF_Preview as a callback; it
        /// forwards here, so the value the dialog reports lands in t_ObjectId.
        /// </summary>
        private void SetText(TextBox t, string str)
        { t.Text = str; }

        /// <summary>
        /// Opens the DXF preview only when pub.CAD_Path is non-empty. Show is non-modal, so the
        /// chosen value arrives later through the SetText callback rather than as a return value.
        /// </summary>
        private void Button_Click_3(object sender, RoutedEventArgs e)
        {
            try
            {
                if (pub.CAD_Path != "")
                {
                    Frm_DXF_Preview f = new Frm_DXF_Preview(SetText);
                    f.DXF_Path = pub.CAD_Path;
                    f.Show();
                }
            }
            catch { }
        }

        /// <summary>
        /// Shows sp_kjg when the selected value's text contains 红外 and hides it otherwise. If
        /// SelectedValue is null, ToString throws and the catch leaves the visibility as it was;
        /// Init collapses the panel itself.
        /// </summary>
        private void t_sblx_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (t_sblx.SelectedValue.ToString().Trim().IndexOf("红外") >= 0)
                    sp_kjg.Visibility = System.Windows.Visibility.Visible;
                else
                    sp_kjg.Visibility = System.Windows.Visibility.Collapsed;
            }
            catch { }
        }
    }
}
