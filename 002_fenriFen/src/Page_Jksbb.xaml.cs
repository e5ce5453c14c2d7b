/*
 * Code-behind for a WPF page that lists the current station's jksbb device rows in a grid and
 * edits them through a form. On load, and after every successful save or delete, a background
 * thread queries jksbb joined with whb_sb and binds the result to the grid through the dispatcher.
 * Clicking a row copies it into the form and sets sel_ID, which decides whether Save issues an
 * UPDATE or an INSERT and which row Delete removes. Other buttons use CameraCommands to log in to
 * a device and read its PTZ position, open a video preview, or link the record to a drawing
 * element.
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
using DevExpress.Xpf.Bars;
using DevExpress.Xpf.Grid;
using DevExpress.Xpf.Editors;
using MySql.Data.MySqlClient;
using DataTranLib;

namespace fenriFen
{
    /// <summary>
    /// Page_Jksbb.xaml 的交互逻辑
    /// </summary>
    public partial class Page_Jksbb : Page
    {
        /// <summary>
        /// Holds the jksbb ID of the row being edited. It is -1 after Init, which makes Save insert
        /// a new row, and any value above 0 makes Save update that row. Delete also only acts when
        /// it is above 0.
        /// </summary>
        public int sel_ID= -1;

        public Page_Jksbb()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The grid query runs on a background thread while the type combo is filled on the UI
        /// thread, so the two loads can finish in either order. The combo is filled from whb_sb
        /// using the lx filter on the extra condition.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                Thread th = new Thread(LoadData);
                th.IsBackground = true;//设置后台运行线程
                th.Start();
                CameraCommands.LoadComm(t_sblx, "whb_sb", "sbmc", "ID", " and (lx like '%摄像头%' or lx like '%录像机%') ", "");
            }
            catch
            { }
        }

        /// <summary>
        /// Loads every jksbb row whose czId is AppState.StationId, joined to whb_sb so the type
        /// name appears as sblx, ordered by type ID and then row ID. Any exception is swallowed,
        /// which leaves the grid as it was.
        /// </summary>
        private void LoadData()
        {
            try
            {
                MySqlDataAdapter mda = new MySqlDataAdapter("select b.ID,a.sbmc as sblx,b.sbmc,b.wzmc,b.zh,b.mm,b.IPdz,b.dkh,b.yxj, b.pxh, b.wzxx_h,b.wzxx_v,b.bz,b.czId,b.ObjectId,kjgIP from whb_sb a INNER JOIN jksbb b ON a.ID = b.sbId where b.czId = @czId Order by a.ID,b.ID", DatabaseHelper.DBConfig.ConString);
                mda.SelectCommand.Parameters.AddWithValue("@czId", AppState.StationId);
                DataTable dt = new System.Data.DataTable();
                mda.Fill(dt);
                // LoadData usually runs on a worker thread, so the grid must be set through the
                // dispatcher. Invoke is synchronous, so the binding is done before the Dispose
                // calls below run.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    grid.ItemsSource = dt;

                }));
                dt.Dispose();
                mda.Dispose();
            }
            catch
            { }
        }

        /// <summary>
        /// Escapes the text for the single-quoted string literals that Save builds by
        /// concatenation.
        /// </summary>
        private static string Esc(string str)
        {
            return MySqlHelper.EscapeString(str);
        }

        /// <summary>
        /// Passes the text through only if it parses as a long, otherwise it returns an empty
        /// string. For example, "8000" returns "8000" and "80a" returns "". Save uses it for every
        /// unquoted numeric value it splices into SQL.
        /// </summary>
        private static string Num(string str)
        {
            long n;
            return long.TryParse(str, out n) ? str : "";
        }

        /// <summary>
        /// Resets the form to new-record defaults: port 8000, an IP prefix, and the second priority
        /// entry. Setting sel_ID to -1 switches Save into insert mode.
        /// </summary>
        private void Init()
        {
            try
            {
                t_bz.Text = "";
                t_dkh.Text = "8000";
                t_IPdz.Text = "192.168.1.";
                t_mm.Text = "";
                t_sblx.SelectedIndex = -1;
                t_sbmc.Text = "";
                t_wzmc.Text = "";
                t_wzxx_h.Text = "";
                t_wzxx_v.Text = "";
                t_yxj.SelectedIndex = 1;
                t_pxh.Text ="";
                t_zh.Text = "";
                t_ObjectId.Text = "";
                sel_ID = -1;
                title.Header = "新增";
            }
            catch
            { }
        }

        private void BarButtonItem_ItemClick(object sender, ItemClickEventArgs e)
        //新增
        {
            try
            {
                Init();
            }
            catch
            { }
        }

        /// <summary>
        /// Deletes the first selected grid row after asking for confirmation. With no row selected,
        /// sel_ID keeps its value from the last row click, and the prompt then shows an empty name.
        /// </summary>
        private void BarButtonItem_ItemClick_1(object sender, ItemClickEventArgs e)
        // 删除  
        {
            try
            {
                String sel_name = "";
                // Saved so that declining the prompt restores the record being edited. The loop
                // below overwrites sel_ID before the question is asked.
                int prev_index = sel_ID;
                int[] rows = grid.GetSelectedRowHandles();
                foreach (int rowHandle in rows)
                {

                    sel_ID = Convert.ToInt32(grid.GetCellValue(rowHandle, "ID").ToString().Trim());
                    sel_name = grid.GetCellValue(rowHandle, "sbmc").ToString().Trim();
                    break;
                }
                if (sel_ID > 0)
                {
                    if (CameraCommands.ShowAsk("是否删除设备名称： " + sel_name + "？", "删除警告"))
                    {
                        int ret = -1;
                        // A return value above 0 is treated as success. It clears the form, which
                        // sets sel_ID back to -1, and reloads the grid in the background.
                        ret = DatabaseHelper.DBAPI.ExecuteSQL("delete from jksbb where ID = " + sel_ID + "");
                        if (ret > 0)
                        {
                            Init();
                            Thread th = new Thread(LoadData);
                            th.IsBackground = true;//设置后台运行线程
                            th.Start();
                        }
                    }
                    else
                    {
                        sel_ID = prev_index;
                    }
                }
            }
            catch
            { }
        }

        private void bbtnExport_ItemClick(object sender, ItemClickEventArgs e)
        {
            Exporter export = new Exporter(DatabaseHelper.DBConfig.ConString);
            export.Export("JKSBB");
        }

        /// <summary>
        /// Runs LoadData directly on the UI thread after the import. There the dispatcher Invoke
        /// executes inline, so the page blocks until the reload finishes.
        /// </summary>
        private void bbtnImport_ItemClick(object sender, ItemClickEventArgs e)
        {
            Importer import = new Importer(DatabaseHelper.DBConfig.ConString);
            import.Import("JKSBB");
            LoadData();
        }

        /// <summary>
        /// Copies only the first selected row into the form and switches the header to edit mode. A
        /// cell read that throws stops the copy part-way, and the exception is swallowed.
        /// </summary>
        private void grid_MouseDown(object sender, MouseButtonEventArgs e)
        //表格单击事件
        {
            try
            {
                int[] rows = grid.GetSelectedRowHandles();
                foreach (int rowHandle in rows)
                {
                    sel_ID = Convert.ToInt32(grid.GetCellValue(rowHandle, "ID").ToString().Trim());
                    t_bz.Text = grid.GetCellValue(rowHandle, "bz").ToString().Trim();
                    t_dkh.Text = grid.GetCellValue(rowHandle, "dkh").ToString().Trim();
                    t_IPdz.Text = grid.GetCellValue(rowHandle, "IPdz").ToString().Trim();
                    t_mm.Text = grid.GetCellValue(rowHandle, "mm").ToString().Trim();
                    // The type combo is set by its display text, not by index. Save's first check
                    // reads SelectedIndex, so it depends on this text matching one of the loaded
                    // items.
                    t_sblx.Text = grid.GetCellValue(rowHandle, "sblx").ToString().Trim();
                    t_sbmc.Text = grid.GetCellValue(rowHandle, "sbmc").ToString().Trim();
                    t_wzmc.Text = grid.GetCellValue(rowHandle, "wzmc").ToString().Trim();
                    t_wzxx_h.Text = grid.GetCellValue(rowHandle, "wzxx_h").ToString().Trim();
                    t_wzxx_v.Text = grid.GetCellValue(rowHandle, "wzxx_v").ToString().Trim();
                    t_yxj.Text = grid.GetCellValue(rowHandle, "yxj").ToString().Trim();
                    t_pxh.Text = grid.GetCellValue(rowHandle, "pxh").ToString().Trim();
                    t_zh.Text = grid.GetCellValue(rowHandle, "zh").ToString().Trim();
                    t_ObjectId.Text = grid.GetCellValue(rowHandle, "ObjectId").ToString().Trim();
                    title.Header = "编辑";
                    break;
                }
            }
            catch
            { }

        }

        /// <summary>
        /// Validates the form in a fixed order and stops at the first missing field, showing a
        /// message and focusing it. It then builds one UPDATE or INSERT statement from the escaped
        /// and numeric-checked values and runs it through transactionOp.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        //保存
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
                if (t_IPdz.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入登录地址");
                    t_IPdz.Focus();
                    return;
                }
                if (t_zh.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入登录账号");
                    t_zh.Focus();
                    return;
                }
                if (t_mm.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入登录密码");
                    t_mm.Focus();
                    return;
                }
                if (t_dkh.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入登录端口号");
                    t_dkh.Focus();
                    return;
                }
                // The PTZ position is optional only when the type text is exactly "红外摄像头". For
                // every other type it is required.
                if (t_sblx.Text != "红外摄像头")
                {
                    if (t_wzxx_h.Text.Trim() == "")
                    {
                        CameraCommands.ShowError("请输入云台位置");
                        t_wzxx_h.IsReadOnly = false;
                        t_wzxx_h.Focus();
                        return;
                    }
                }
                if (t_yxj.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请选择设备优先级");
                    t_yxj.Focus();
                    return;
                }
                List<string> stls = new List<string>();
                if (sel_ID > 0)
                {
                    // The update leaves czId unchanged and does not write kjgIP. An empty pxh
                    // becomes SQL NULL, while other numeric fields go through Num.
                    stls.Add("update jksbb set sbId = " + Num(((ComboxItem)t_sblx.SelectedItem).Value.ToString().Trim()) + ",sbmc = '" + Esc(t_sbmc.Text.Trim()) + "',wzmc = '" + Esc(t_wzmc.Text.Trim()) + "',ipdz = '" + Esc(t_IPdz.Text.Trim()) + "',zh = '" + Esc(t_zh.Text.Trim()) + "',bz = '" + Esc(t_bz.Text.Trim()) + "',mm = '" + Esc(t_mm.Text.Trim()) + "',dkh = " + Num(t_dkh.Text.Trim()) + ",yxj = " + Num(t_yxj.Text.Trim()) + ",pxh = " + (t_pxh.Text.Trim() == "" ? "NULL" : Num(t_pxh.Text.Trim())) + ",wzxx_h = '"+Esc(t_wzxx_h.Text.Trim())+"',wzxx_v = '"+Esc(t_wzxx_v.Text.Trim())+"',objectId = '"+Esc(t_ObjectId.Text.Trim())+"' where id = "+sel_ID+"");
                }
                else
                {
                    // A new row takes czId from AppState.StationId and sbId from the selected
                    // combo item's Value.
                    stls.Add("INSERT INTO jksbb (czId,sbId,sbmc,wzmc,ipdz,zh,bz,mm,dkh,yxj,pxh,wzxx_h,ObjectId,wzxx_v) VALUES (" + Num(Convert.ToString(AppState.StationId)) + "," + Num(((ComboxItem)t_sblx.SelectedItem).Value.ToString().Trim()) + ",'"+Esc(t_sbmc.Text.Trim())+"','"+Esc(t_wzmc.Text.Trim())+"','"+Esc(t_IPdz.Text.Trim())+"','"+Esc(t_zh.Text.Trim())+"','"+Esc(t_bz.Text.Trim())+"','"+Esc(t_mm.Text.Trim())+"',"+Num(t_dkh.Text.Trim())+","+Num(t_yxj.Text.Trim())+","+(t_pxh.Text.Trim() == "" ? "NULL" : Num(t_pxh.Text.Trim()))+",'"+Esc(t_wzxx_h.Text.Trim())+"','"+Esc(t_ObjectId.Text.Trim())+"','"+Esc(t_wzxx_v.Text.Trim())+"')");
                }

                // The list always holds exactly one statement at this point. On success the form
                // resets and the grid reloads, so the saved row appears and sel_ID returns to -1.
                if (stls.Count > 0)//添加事务性操作
                {
                    bool ret = false;
                    ret = DatabaseHelper.DBAPI.transactionOp(stls);
                    if (ret)
                    {
                        CameraCommands.ShowWarning("保存成功！");
                        Init();
                        Thread th = new Thread(LoadData);
                        th.IsBackground = true;//设置后台运行线程
                        th.Start();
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
            { }
        }

        /// <summary>
        /// Logs in to the device with the form's address, account, password and port, then reads
        /// its current pan, tilt and zoom. The three values are stored in wzxx_h joined by '|', for
        /// example "10|20|1".
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            try
            {
                if (t_IPdz.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入登录地址");
                    t_IPdz.Focus();
                    return;
                }
                if (t_zh.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入登录账号");
                    t_zh.Focus();
                    return;
                }
                if (t_mm.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入登录密码");
                    t_mm.Focus();
                    return;
                }
                if (t_dkh.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入登录端口号");
                    t_dkh.Focus();
                    return;
                }
                bool ret = false;
                int loginRe = -1;
                string WPanPos_str = "";
                string WTiltPos_str = "";
                string WZoomPos_str = "";
                CHCNetSDK.NET_DVR_USER_LOGIN_INFO m_stLoginInfo = new CHCNetSDK.NET_DVR_USER_LOGIN_INFO();
                CHCNetSDK.NET_DVR_DEVICEINFO_V40 m_strDeviceInfo = new CHCNetSDK.NET_DVR_DEVICEINFO_V40();

                // Login fills loginRe with the session handle that PtzGet then uses. It also fills
                // the two CHCNetSDK structures, which this method does not read afterwards.
                ret = CameraCommands.Login(ref loginRe, t_IPdz.Text.Trim(), t_zh.Text.Trim(), t_mm.Text.Trim(), t_dkh.Text.Trim(), ref m_stLoginInfo, ref m_strDeviceInfo);
                if (ret)
                {
                    ret = CameraCommands.PtzGet(loginRe, ref WPanPos_str, ref WTiltPos_str, ref WZoomPos_str);
                    if (ret)
                    {
                        t_wzxx_h.Text = WPanPos_str + "|" + WTiltPos_str + "|" + WZoomPos_str;
                    }
                    else
                    {
                        CameraCommands.ShowError("移动摄像头失败");
                    }
                }
                else
                {
                    CameraCommands.ShowError("连接摄像头失败");
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Opens the preview dialog for the device in the form. The dialog is seeded with the
        /// stored PTZ position, and the position it returns is written back to wzxx_h when it
        /// closes with true.
        /// </summary>
        private void Button_Click_2(object sender, RoutedEventArgs e)
        //视频预览
        {
            try
            {
                if (t_IPdz.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入登录地址");
                    t_IPdz.Focus();
                    return;
                }
                if (t_zh.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入登录账号");
                    t_zh.Focus();
                    return;
                }
                if (t_mm.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入登录密码");
                    t_mm.Focus();
                    return;
                }
                if (t_dkh.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入登录端口号");
                    t_dkh.Focus();
                    return;
                }
                // This is a substring test, so any type whose text contains "红外" counts. Save's
                // PTZ rule uses an exact match instead.
                if (t_sblx.Text.Trim().IndexOf("红外") >= 0)//表示可见光和红外都要预览
                {
                    if (t_IPdz.Text.Trim() == "")
                    {
                        CameraCommands.ShowError("请输入可见光登录地址");
                        t_IPdz.Focus();
                        return;
                    }
                }
                Frm_Video_Preview frm = new Frm_Video_Preview();
                frm.UserName = t_zh.Text.Trim();
                frm.Password = t_mm.Text.Trim();
                frm.DevicePort = t_dkh.Text.Trim();
                frm.DeviceIp = t_IPdz.Text.Trim();
                if (t_sblx.Text.Trim().IndexOf("红外") >= 0)
                {
                    // A last value of 1 marks the infrared case, which also needs the second IP. A
                    // value of 2 marks the other device types.
                    frm.last = 1;
                    // The visible-light camera of an infrared unit is the selected row's kjgIP.
                    foreach (int rowHandle in grid.GetSelectedRowHandles())
                    {
                        frm.SecondaryDeviceIp = grid.GetCellValue(rowHandle, "kjgIP").ToString().Trim();
                        break;
                    }
                }
                else
                {
                    frm.last = 2;
                }
                // The text is expected as pan|tilt|zoom. With fewer than three parts, the inner
                // catch stops at the missing index and keeps the parts already copied. For
                // example, "10|20" sets pan and tilt but leaves zoom at the dialog's default.
                if (t_wzxx_h.Text.Trim() != "")
                {
                    try
                    {
                        string[] strs = t_wzxx_h.Text.Trim().Split('|');
                        frm.WPanPos_str = strs[0];
                        frm.WTiltPos_str = strs[1];
                        frm.WZoomPos_str = strs[2];
                    }
                    catch
                    { }
                }
                if (frm.ShowDialog() == true)
                {
                    // The preview's pan, tilt and zoom are rejoined in the same pan|tilt|zoom form
                    // that Button_Click_1 and Save use.
                    t_wzxx_h.Text = frm.WPanPos_str + "|" + frm.WTiltPos_str + "|" + frm.WZoomPos_str;
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Passed to Frm_DXF_Preview as its callback, so the value picked in the drawing lands in
        /// the ObjectId box.
        /// </summary>
        private void SetText(string str)
        {
            SetText(t_ObjectId, str);
        }

        private void SetText(TextBox t, String str)
        {
            t.Text = str;
        }

        /// <summary>
        /// Opens the drawing preview without blocking the page, and only when AppState.CAD_Path is
        /// set. The chosen element's ID arrives later through SetText.
        /// </summary>
        private void Button_Click_3(object sender, RoutedEventArgs e)
        //关联图元
        {
            try
            {
                if (AppState.CAD_Path != "")
                {
                    Frm_DXF_Preview frm = new Frm_DXF_Preview(SetText);
                    frm.DXF_Path = AppState.CAD_Path;
                    frm.Show();
                }
            }
            catch
            { }
        }

        private void t_sblx_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                

            }
            catch
            { }
        }

        /// <summary>
        /// Requires a saved record (sel_ID above 0) and a CAD path. It passes the form's ObjectId
        /// and the record ID to Frm_DXF_Gldk, opened without blocking.
        /// </summary>
        private void Button_Click_4(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sel_ID > 0)
                {
                    if (AppState.CAD_Path != "")
                    {
                        Frm_DXF_Gldk frm = new Frm_DXF_Gldk();
                        frm.ObjectId = t_ObjectId.Text.Trim();
                        frm.jkId = sel_ID.ToString().Trim();
                        frm.Show();
                    }
                }
            }
            catch
            { }
        }
    }
}
