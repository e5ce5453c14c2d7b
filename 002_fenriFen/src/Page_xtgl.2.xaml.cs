/*
 * Backs a system-administration page with four editing areas: roles with permission check boxes,
 * login users, stored positions for surveillance cameras, and alarm thresholds per measured
 * parameter type. When the page loads, one background thread fills the role, user, camera and
 * threshold data one after another. Each later save or delete reloads its own grid on a fresh
 * background thread, and the rows reach the controls through Dispatcher.Invoke. Each area keeps a
 * selected-ID field that a grid click sets and its init method clears, and that field decides
 * whether saving issues an UPDATE or an INSERT. Picking a camera logs in through comm.Login or
 * comm.iR_Login, depending on the device name, and the PTZ buttons and stored positions then act
 * on the handles kept in page fields.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DevExpress.Xpf.Grid;

using MySql.Data.MySqlClient;

namespace fenriFen
{
    /// <summary>
    /// 页面_系统管理.xaml 的交互逻辑
    /// </summary>
    public partial class Page_xtgl : System.Windows.Controls.Page
    {
        /// <summary>
        /// ID of the role being edited. -1, set by Init, puts the role form in new mode; a value
        /// above 0 comes from the clicked row of grid_roles and makes Button_Click issue an UPDATE
        /// instead of an INSERT.
        /// </summary>
        int roles_Sel = -1;

        /// <summary>
        /// ID of the user being edited, on the same pattern: -1 after user_Init, the row ID after a
        /// grid click. Button_Click_1 updates when it is above 0 and inserts otherwise.
        /// </summary>
        int user_Sel = -1;

        /// <summary>
        /// ID of the wzb position row being edited: -1 after sxt_Init, set from grid_sxt on click,
        /// and checked by Button_Click_2 to pick UPDATE or INSERT.
        /// </summary>
        int sxt_Sel = -1;

        /// <summary>
        /// Camera devices read from jksbb by sxt_LoadData. sxtlb_SelectionChanged looks entries up
        /// here by ID and writes the login and preview handles it gets back into the matching
        /// entry.
        /// </summary>
        List<JKSB> l_jksb = new List<JKSB>();
        /// <summary>
        /// 实时预览句柄
        /// </summary>
        public int m_lRealHandle = -1;

        public Page_xtgl()
        {
            InitializeComponent();
        }
        /// <summary>
        /// 界面加载
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The database reads run on a background thread, so the page can appear before the
                // four grids are filled. IsBackground keeps the thread from holding the process
                // open on exit.
                Thread t = new Thread(LoadData_All);
                t.IsBackground = true;
                t.Start();

                // Fills the t_cslx parameter-type combo from whb_cslx, limited to rows whose czId
                // equals pub.u_cz. It shows csmc and uses ID as the value that Button_Click_3
                // later writes as cslxId.
                comm.LoadComm(t_cslx, "whb_cslx", "csmc", "ID", " and czId = " + pub.u_cz, "");
            }
            catch
            {

            }
        }

        #region //云台

        /// <summary>
        /// Pan, tilt and zoom of the stored position of the current camera, copied from its JKSB
        /// entry when a network camera is selected in sxtlb. Image_MouseDown1 drives the camera
        /// back to them only when all three are non-empty.
        /// </summary>
        private string WPanPos_str = "";
        private string WTiltPos_str = "";
        private string WZoomPos_str = "";
        /// <summary>
        /// Login handle of the current camera, used by comm.PtzGet, comm.PtzSet and recording. For
        /// an infrared device it holds the handle from comm.iR_Login cast to int.
        /// </summary>
        private int m_lUserID = -1;
        /// <summary>
        /// Records which kind of stream is open: -1 none, 0 a preview opened through comm.Preview,
        /// 1 an infrared client from comm.iR_Login. The selection handler and Page_Unloaded use it
        /// to choose between comm.StopPreview and comm.ClientStop.
        /// </summary>
        private int last_Type = -1;
        /// <summary>
        /// Sends the camera back to the stored pan, tilt and zoom of the selected camera. It then
        /// reads the live position into t_wzxx_h, so that position can be saved as the coordinates.
        /// </summary>
        private void Image_MouseDown1(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (WPanPos_str != "" && WTiltPos_str != "" && WZoomPos_str != "")
                {
                    comm.PtzSet(m_lUserID, WPanPos_str, WTiltPos_str, WZoomPos_str);
                }               
                // The read-back goes into locals declared in this block, so the fields keep the
                // saved position while the text box shows the live one.
                if (m_lUserID > -1)
                {
                    string WPanPos_str = "";
                    string WTiltPos_str = "";
                    string WZoomPos_str = "";
                    comm.PtzGet(m_lUserID, ref WPanPos_str, ref WTiltPos_str, ref WZoomPos_str);
                    Dispatch.SetText(this, t_wzxx_h, Math.Round(Convert.ToDouble(WPanPos_str), 1, MidpointRounding.AwayFromZero) + "|" + Math.Round(Convert.ToDouble( WTiltPos_str) , 1, MidpointRounding.AwayFromZero) + "|" + Math.Round(Convert.ToDouble(WZoomPos_str), 1, MidpointRounding.AwayFromZero));
                }
            }
            catch
            {

            }
        }
        /// <summary>
        /// Handles the release of a PTZ button. The image's Tag names the direction, and every
        /// NET_DVR_PTZControlWithSpeed call here passes 1 as the stop flag at speed 5, ending the
        /// movement that Image_MouseDown started for the same Tag.
        /// </summary>
        private void Image_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var image = (Image)sender;
                // A Tag that matches no case sends no command but still reaches the position
                // read-back below. A null Tag throws, and the catch skips the rest of the handler.
                switch (image.Tag.ToString().Trim())
                {
                    case "Left":                       
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.PAN_LEFT, 1, 5);
                        break;
                    case "Right":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.PAN_RIGHT, 1, 5);
                        break;
                    case "Auto":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.PAN_AUTO, 1, 5);
                        break;
                    case "Up":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.TILT_UP, 1, 5);
                        break;
                    case "Down":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.TILT_DOWN, 1, 5);
                        break;
                    case "LeftUp":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.UP_LEFT, 1, 5);
                        break;
                    case "RightUp":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.UP_RIGHT, 1, 5);
                        break;
                    case "LeftDown":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.DOWN_LEFT, 1, 5);
                        break;
                    case "RightDown":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.DOWN_RIGHT, 1, 5);
                        break;
                    case "ZoomIn":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.ZOOM_IN, 1, 5);
                        break;
                    case "ZoomOut":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.ZOOM_OUT, 1, 5);
                        break;
                    case "FOCUS_NEAR":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.FOCUS_NEAR, 1, 5);
                        break;
                    case "FOCUS_FAR":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.FOCUS_FAR, 1, 5);
                        break;
                }
                // Reading the position after the release shows where the movement stopped. This is
                // the text that Button_Click_2 later stores as wzxx_h.
                if (m_lUserID > -1)
                {
                    string WPanPos_str = "";
                    string WTiltPos_str = "";
                    string WZoomPos_str = "";
                    comm.PtzGet(m_lUserID, ref WPanPos_str, ref WTiltPos_str, ref WZoomPos_str);
                    Dispatch.SetText(this, t_wzxx_h, Math.Round(Convert.ToDouble(WPanPos_str), 1, MidpointRounding.AwayFromZero) + "|" + Math.Round(Convert.ToDouble(WTiltPos_str), 1, MidpointRounding.AwayFromZero) + "|" + Math.Round(Convert.ToDouble(WZoomPos_str), 1, MidpointRounding.AwayFromZero));
                }
            }
            catch
            {

            }
        }
        /// <summary>
        /// Handles the press of a PTZ button. It uses the same Tag-to-command table as
        /// Image_MouseUp but passes 0 as the stop flag, so the camera keeps moving at speed 5 until
        /// the button is released. The calls use m_lRealHandle, which stays -1 until a camera has
        /// been opened.
        /// </summary>
        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var image = (Image)sender;
                switch (image.Tag.ToString().Trim())
                {
                    case "Left":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.PAN_LEFT, 0, 5);
                        break;
                    case "Right":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.PAN_RIGHT, 0, 5);
                        break;
                    case "Auto":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.PAN_AUTO, 0, 5);
                        break;
                    case "Up":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.TILT_UP, 0, 5);
                        break;
                    case "Down":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.TILT_DOWN, 0, 5);
                        break;
                    case "LeftUp":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.UP_LEFT,0, 5);
                        break;
                    case "RightUp":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.UP_RIGHT, 0, 5);
                        break;
                    case "LeftDown":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.DOWN_LEFT, 0, 5);
                        break;
                    case "RightDown":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.DOWN_RIGHT, 0, 5);
                        break;
                    case "ZoomIn":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.ZOOM_IN, 0, 5);
                        break;
                    case "ZoomOut":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.ZOOM_OUT, 0, 5);
                        break;
                    case "FOCUS_NEAR":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.FOCUS_NEAR, 0, 5);
                        break;
                    case "FOCUS_FAR":
                        CHCNetSDK.NET_DVR_PTZControlWithSpeed(m_lRealHandle, CHCNetSDK.FOCUS_FAR, 0, 5);
                        break;
                }
                // Shows the position at the moment the movement starts; Image_MouseUp reads it
                // again after the stop.
                if (m_lUserID > -1)
                {
                    string WPanPos_str = "";
                    string WTiltPos_str = "";
                    string WZoomPos_str = "";
                    comm.PtzGet(m_lUserID, ref WPanPos_str, ref WTiltPos_str, ref WZoomPos_str);
                    Dispatch.SetText(this, t_wzxx_h, Math.Round(Convert.ToDouble(WPanPos_str), 1, MidpointRounding.AwayFromZero) + "|" + Math.Round(Convert.ToDouble(WTiltPos_str), 1, MidpointRounding.AwayFromZero) + "|" + Math.Round(Convert.ToDouble(WZoomPos_str), 1, MidpointRounding.AwayFromZero));
                }
            }
            catch
            {

            }
        }
        #endregion 
        /// <summary>
        /// 新增角色
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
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
        /// 初始化
        /// </summary>
        private void Init()
        {
            try
            {
                // Resets the role form to new mode. It empties name and remark, unchecks every
                // permission box in t_r_qx and sets roles_Sel back to -1, so the next save
                // inserts.
                t_r_bz.Text = "";
                t_r_mc.Text = "";
                for (int i = 0; i < t_r_qx.Items.Count; i++)
                {
                    if (((CheckBox)t_r_qx.Items[i]).IsChecked == true)
                    {
                        ((CheckBox)t_r_qx.Items[i]).IsChecked = false;
                    }
                }
                roles_Sel = -1;
                title_roles.Header = "新增";
            }
            catch
            {

            }
        }
        /// <summary>
        ///删除角色
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BarButtonItem_ItemClick_1(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {

                string roleName = "";
                // The previous selection is kept so that cancelling the confirmation can restore
                // it.
                int prev_index = roles_Sel;
                int[] view = grid_roles.GetSelectedRowHandles();
                // Only the first selected row is read. With no row selected, roles_Sel keeps
                // whatever value it had before.
                for (int i = 0; i < view.Length; i++)
                {
                    int rowHandle = view[i];
                    roles_Sel = Convert.ToInt32(grid_roles.GetCellValue(rowHandle, "ID").ToString().Trim());
                    roleName = grid_roles.GetCellValue(rowHandle, "RoleName").ToString().Trim();
                    break;
                }
                // A value of 0 or -1 means there is nothing to delete, so no prompt appears.
                if (roles_Sel > 0)
                {
                    if (comm.ShowAsk("是否删除角色名称： " + roleName + "？", "删除警告"))
                    {
                        int r = -1;
                        // The log entry, form reset and reload follow only when ExecuteSQL returns
                        // a value above 0.
                        r = DB_Con.DBAPI.ExecuteSQL( "delete from roles where ID = " + roles_Sel);
                        if (r > 0)
                        {
                            comm.saveLog(1, "角色数据删除", "Roles", "删除角色数据" + roles_Sel, 0);
                            Init();
                            // The role grid reloads on a background thread, and LoadData hands the
                            // table to grid_roles through the dispatcher.
                            Thread t = new Thread(LoadData);
                            t.IsBackground = true;
                            t.Start();
                        }
                    }
                    else
                    {
                        roles_Sel = prev_index;
                    }
                }

            }
            catch
            {

            }
        }
        /// <summary>
        /// 表格单击
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                int[] view = grid_roles.GetSelectedRowHandles();
                for (int i = 0; i < view.Length; i++)
                {
                    int rowHandle = view[i];
                    // Copies the clicked role into the form. roles_Sel gets the row ID, so the
                    // next Button_Click updates this role, and the header switches to edit mode.
                    roles_Sel = Convert.ToInt32(grid_roles.GetCellValue(rowHandle, "ID").ToString().Trim());
                    t_r_mc.Text = grid_roles.GetCellValue(rowHandle, "RoleName").ToString().Trim();
                    String gnmk = grid_roles.GetCellValue(rowHandle, "gnmk").ToString().Trim();
                    t_r_bz.Text = grid_roles.GetCellValue(rowHandle, "bz").ToString().Trim();
                                      
                    // gnmk holds the role's permission names; getRoleList checks the boxes of
                    // t_r_qx whose caption occurs in it.
                    getRoleList(gnmk, t_r_qx);
                    title_roles.Header = "编辑";
                    break;
                }
            }
            catch
            {

            }
        }
        /// <summary>
        /// 获取角色权限
        /// </summary>
        /// <param name="gnmk"></param>
        /// <param name="l_qx"></param>
        private void getRoleList(String gnmk,ListBox l_qx)
        {
            try
            {
                // Sets every check box in l_qx from gnmk: a box is checked when its trimmed
                // caption occurs anywhere in gnmk, and unchecked otherwise. For gnmk "用户管理;报警设置",
                // a box captioned "报警设置" is checked. Because this is a substring search, a caption
                // that is part of a longer module name is checked too.
                for (int i = 0; i < l_qx.Items.Count; i++)
                {
                    CheckBox j = (CheckBox)l_qx.Items[i];
                    string gn = j.Content.ToString().Trim();
                    if (gnmk.IndexOf(gn) >= 0)
                    {
                        j.IsChecked = true;
                    }
                    else
                        j.IsChecked = false;
                }
            }
            catch
            {

            }
        }
        /// <summary>
        /// 保存角色
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The role name is the only required field; remark and permissions may be empty.
                if (t_r_mc.Text.Trim() == "")
                {
                    comm.ShowError("请输入角色名称");
                    t_r_mc.Focus();
                    return;
                }
                List<string> l_sql = new List<string>();
                string qx = "";
                // Builds the permission string from the checked boxes of t_r_qx using getRole.
                qx = getRole(t_r_qx);
                if (roles_Sel > 0)
                {
                    // Editing puts two statements in one list so that transactionOp applies them
                    // together: one updates the role row, the other updates the u_gnmk copy held
                    // by each user whose RoleID is this role. Users store their own permission
                    // string, so without the second statement they would keep the old one.
                    l_sql.Add("update Roles set RoleName = '" + MySqlHelper.EscapeString(t_r_mc.Text.Trim()) + "',gnmk = '" + MySqlHelper.EscapeString(qx) + "',bz = '" + MySqlHelper.EscapeString(t_r_bz.Text.Trim()) + "' where id = " + roles_Sel);
                    l_sql.Add("update users set u_gnmk = '" + MySqlHelper.EscapeString(qx) + "' where RoleID = " + roles_Sel); 
                }
                else
                {
                    // The INSERT gives no ID; the new role shows up through the reload below.
                    l_sql.Add("INSERT INTO Roles (RoleName,gnmk,bz) VALUES ('" + MySqlHelper.EscapeString(t_r_mc.Text.Trim()) + "','" + MySqlHelper.EscapeString(qx) + "','" + MySqlHelper.EscapeString(t_r_bz.Text.Trim()) + "')");
                }

                if(l_sql.Count > 0)
                {
                    bool b = false;
                    // transactionOp reports success as a bool. On false, nothing is reset and the
                    // form keeps the entered values for another try.
                    b = DB_Con.DBAPI.transactionOp( l_sql);
                    if(b)
                    {
                        string logStr = "";
                        // The monitor message and log text test roles_Sel, which still holds the
                        // edited ID here because Init runs only afterwards and sets it back to -1.
                        if (roles_Sel > 0)
                        {
                            Monitor.MonitorCenter("用户" + pub.u_name + "编辑数据保存成功");
                            logStr = "编辑角色数据保" + roles_Sel;
                        }                            
                        else
                        {
                            Monitor.MonitorCenter("用户" + pub.u_name + "新增数据保存成功");
                            logStr = "新增角色数据保";

                        }                           

                        comm.ShowWarning("保存成功！");
                        comm.saveLog(1, "角色数据保存", "Roles", logStr, 0);

                        // Resets the form and reloads grid_roles on a background thread, so the
                        // new or changed role appears in the list.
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
            catch
            {
            }
        }

        private string getRole(ListBox l_qx)
        {
            // Collects the trimmed captions of the checked boxes of l_qx, passing ";" to
            // comm.str_Add as the separator; getRoleList later reads the stored string back by
            // substring search. Any exception, such as an item that is not a CheckBox, makes the
            // result "" rather than a partial list.
            string qx = "";
            try
            {
                for (int i = 0; i < l_qx.Items.Count; i++)
                {
                    if (((CheckBox)l_qx.Items[i]).IsChecked == true)
                    {                       
                        comm.str_Add( ref qx,((CheckBox)l_qx.Items[i]).Content.ToString().Trim(), ";");
                    }
                }
            }
            catch
            {
                qx = "";
            }
            return qx;
        }
        /// <summary>
        /// 切换角色
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void t_gnqx_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Index 0 is the "自定义" entry that user_LoadComm always puts first, meaning a
                // hand-picked permission set. The permission panel SP_gn is shown so boxes can be
                // chosen one by one.
                if (t_gnqx.SelectedIndex == 0)
                {                    
                    if (user_Sel == 0)
                    {
                        for (int i = 0; i < t_qx.Items.Count; i++)
                        {
                            if (((CheckBox)t_qx.Items[i]).IsChecked == true)
                            {
                                ((CheckBox)t_qx.Items[i]).IsChecked = false;
                            }
                        }
                    }
                    SP_gn.Visibility = Visibility.Visible;
                }else
                {
                    // Any other entry is a stored role. The panel is hidden and the boxes are
                    // filled from that role's gnmk, so saving copies the role's permissions into
                    // the user's u_gnmk.
                    SP_gn.Visibility = Visibility.Collapsed;
                    // With SelectedIndex -1, as set by user_Init, SelectedItem is null and this
                    // line throws. By then the panel has already been hidden, and the catch leaves
                    // the boxes unchanged.
                    string qx  = DB_Con.DBAPI.getSQLReturn("select gnmk from roles where ID = " + ((ComboxItem)t_gnqx.SelectedItem).Value.ToString().Trim()).ToString().Trim();
                    getRoleList(qx, t_qx);
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// 用户新增
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BarButtonItem_ItemClick_2(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {
                user_Init();
            }
            catch
            {
            }
        }

        private void user_LoadComm()
        {
            try
            {
                // Rebuilds the role combo t_gnqx. The whole body, database read included, runs
                // through Dispatcher.Invoke, because user_LoadData calls it from a background
                // thread while user_Init calls it on the UI thread.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    if (t_gnqx.Items.Count > 0)
                        t_gnqx.Items.Clear();
                    // The custom entry carries "0" as its value, and Button_Click_1 writes that
                    // value as RoleID, so custom users are stored with RoleID 0.
                    t_gnqx.Items.Add(new ComboxItem("自定义", "0"));
                    using (MySqlConnection conn = new MySqlConnection(DB_Con.DBConfig.ConString))
                    {
                        // Lists each role with RoleName as text and ID as value. The reader is
                        // closed before the using block disposes the connection.
                        MySqlDataReader rs = DB_Con.DBAPI.GetDataReader( conn, "select RoleName,ID from roles");
                        if (rs.HasRows)
                        {
                            while (rs.Read())
                            {
                                t_gnqx.Items.Add(new ComboxItem(rs[0].ToString().Trim(), rs[1].ToString().Trim()));
                            }
                        }
                        rs.Close();
                    }
                })
                );
            }
            catch  
            {
            }
        }
        /// <summary>
        /// 删除用户
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BarButtonItem_ItemClick_3(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {

                string userName = "";
                // Follows the role-deletion pattern: the first selected row sets user_Sel, the
                // prompt names u_name, and cancelling restores the previous value.
                int prev_index = user_Sel;
                int[] view = grid.GetSelectedRowHandles();
                for (int i = 0; i < view.Length; i++)
                {
                    int rowHandle = view[i];
                    user_Sel = Convert.ToInt32(grid.GetCellValue(rowHandle, "ID").ToString().Trim());
                    userName = grid.GetCellValue(rowHandle, "u_name").ToString().Trim();
                    break;
                }
                if (user_Sel > 0)
                {
                    if (comm.ShowAsk("是否删除用户名称： " + userName + "？", "删除警告"))
                    {
                        int r = -1;
                        // Deletes only the users row; the log entry, form reset and grid reload
                        // follow when at least one row was affected.
                        r = DB_Con.DBAPI.ExecuteSQL("delete from users where ID = " + user_Sel);
                        if (r > 0)
                        {
                            comm.saveLog(1, "删除用户", "users", "删除登录用户" + user_Sel, 0);
                            // user_Init runs before the reload thread starts, so the form is
                            // already blank when the grid refreshes.
                            user_Init();
                            Thread t = new Thread(user_LoadData);
                            t.IsBackground = true;
                            t.Start();
                        }
                    }
                    else
                    {
                        user_Sel = prev_index;
                    }
                }
            }
            catch
            {
            }
        }


        private void user_Init()
        {
            try
            {
                // Puts the user form into new mode: user_Sel -1; empty account, password, name and
                // remark; a freshly loaded role combo with nothing selected; all boxes unchecked;
                // and the permission panel shown.
                title.Header = "新增";
                user_Sel = -1;
                t_dlzh.Text = "";
                t_dlmm.Password = "";
                t_userName.Text = "";
                user_LoadComm();
                // Setting the index to -1 raises t_gnqx_SelectionChanged, which hides SP_gn before
                // failing on the null item. SP_gn is made visible again below, after that handler
                // has run.
                t_gnqx.SelectedIndex = -1;
                for (int i = 0; i < t_qx.Items.Count; i++)
                {
                    if (((CheckBox)t_qx.Items[i]).IsChecked == true)
                    {
                        ((CheckBox)t_qx.Items[i]).IsChecked = false;
                    }
                }
                SP_gn.Visibility = Visibility.Visible;
                t_bz.Text = "";

            }
            catch
            {
            }
        }
        /// <summary>
        /// 用户数据加载
        /// </summary>
        private void user_LoadData()
        {
            try
            {
                // The password column is selected as the empty string, so stored password values
                // do not reach the grid. Users whose RoleID has no matching role, or whose role
                // name is empty, are listed as "自定义".
                MySqlDataAdapter mda = new MySqlDataAdapter("select a.ID,u_name,userName,'' as u_pass,case when (ifnull(b.RoleName,'')='') then '自定义' else b.RoleName end as RoleName,a.bz,u_gnmk from users a LEFT JOIN roles b ON a.RoleID = b.id ORDER BY a.ID",DB_Con.DBConfig.ConString);
                DataTable dt = new DataTable();
                mda.Fill(dt);

                this.Dispatcher.Invoke(new Action(() =>
                {
                    // Only the grid assignment runs on the UI thread; the query itself ran on the
                    // calling background thread.
                    grid.ItemsSource = dt;
                })
                );
                dt.Dispose();
                mda.Dispose();
            }
            catch
            {
            }
            // Sits outside the try, so the role combo is refreshed even when the user query
            // failed.
            user_LoadComm();
        }

        private void grid_MouseDown_1(object sender, MouseButtonEventArgs e)
        {
            try
            {
                int[] view = grid.GetSelectedRowHandles();
                for (int i = 0; i < view.Length; i++)
                {
                    int rowHandle = view[i];
                    // Loads the clicked user into the form and sets user_Sel to the row ID, so the
                    // next save is an UPDATE of this user.
                    user_Sel = Convert.ToInt32(grid.GetCellValue(rowHandle, "ID").ToString().Trim());
                    t_dlzh.Text = grid.GetCellValue(rowHandle, "u_name").ToString().Trim();
                    // The password box gets this fixed 16-character placeholder instead of the
                    // stored value. Button_Click_1 compares against the same text and leaves
                    // u_pass untouched while it is unchanged.
                    t_dlmm.Password = "8888888888888888";
                    t_userName.Text = grid.GetCellValue(rowHandle, "userName").ToString().Trim();
                    string role = grid.GetCellValue(rowHandle, "RoleName").ToString().Trim();
                    t_bz.Text = grid.GetCellValue(rowHandle, "bz").ToString().Trim();
                    // Both branches fill the boxes from the user's own u_gnmk. They differ only in
                    // whether the permission panel is visible; it is shown only for custom users.
                    if (role == "自定义")
                    {
                        SP_gn.Visibility = Visibility.Visible;
                        getRoleList(grid.GetCellValue(rowHandle, "u_gnmk").ToString().Trim(), t_qx);
                    }
                    else
                    {
                        SP_gn.Visibility = Visibility.Collapsed;
                        getRoleList(grid.GetCellValue(rowHandle, "u_gnmk").ToString().Trim(), t_qx);
                    }
                    // The role combo is set by its displayed text, which is "自定义" for custom
                    // users, as produced by the query in user_LoadData.
                    t_gnqx.Text = role;
                    title.Header = "编辑";

                    break;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Loads roles, users, cameras and thresholds one after another on the loading thread. Each
        /// of these methods catches its own errors, so a failure in one does not stop the next.
        /// </summary>
        private void LoadData_All()
        {
            LoadData();
            user_LoadData();
            sxt_LoadData();
            bj_LoadData();
        }

        private void sxtlb_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Keeps t_sxt one position behind sxtlb: entry 3 of sxtlb selects entry 2 of
                // t_sxt, and entry 0 selects nothing (-1).
                t_sxt.SelectedIndex = sxtlb.SelectedIndex - 1;

                // Entry 0 closes whatever stream is open, choosing the call by last_Type, and then
                // marks the page as having none.
                if(sxtlb.SelectedIndex == 0)
                {
                    if(last_Type == 1)
                        comm.ClientStop((IntPtr)m_lRealHandle);
                    if  ( last_Type == 0)
                            comm.StopPreview(m_lRealHandle);

                    last_Type = -1;

                }else
                {
                    if (sxtlb.SelectedIndex > 0)
                    {
                        // Finds the device whose ID equals the selected item's value. JK_Type was
                        // set in sxt_LoadData from whether the device name contains "红外".
                        for (int i = 0; i < l_jksb.Count; i++)
                        {
                            if (l_jksb[i].ID == ((ComboxItem)sxtlb.SelectedItem).Value.ToString().Trim())
                            {
                                if (l_jksb[i].JK_Type == 0)
                                {
                                    //释放
                                    if(last_Type == 1)
                                    {
                                        // Closes the old stream before a new login: an infrared
                                        // client with ClientStop, otherwise a preview with
                                        // StopPreview, and only while m_lRealHandle is above -1.
                                        if (m_lRealHandle > -1)
                                            comm.ClientStop((IntPtr)m_lRealHandle);
                                    }else
                                    {
                                        if (m_lRealHandle > -1)
                                            comm.StopPreview(m_lRealHandle);
                                    }
                                    
                                    CHCNetSDK.NET_DVR_USER_LOGIN_INFO userInfo = new CHCNetSDK.NET_DVR_USER_LOGIN_INFO();
                                    CHCNetSDK.NET_DVR_DEVICEINFO_V40  deviceInfo = new CHCNetSDK.NET_DVR_DEVICEINFO_V40();
                                    int m_lLogin = -1;
                                    bool b = false;
                                    // comm.Login takes the device's ipdz, zh, mm and dkh and fills
                                    // m_lLogin plus the login and device info structures, which
                                    // are stored in the entry on success.
                                    b = comm.Login(ref m_lLogin, l_jksb[i].ipdz, l_jksb[i].zh, l_jksb[i].mm, l_jksb[i].dkh, ref userInfo, ref deviceInfo);
                                    if (b)
                                    {
                                        l_jksb[i].m_lUserID = m_lLogin;
                                        l_jksb[i].ULINFO = userInfo;
                                        l_jksb[i].DV = deviceInfo;

                                        IntPtr hw = new IntPtr();
                                        // Draws the preview into the WinForms PictureBox hosted in
                                        // Pic. comm.Preview returns the stream handle through
                                        // m_lRealHandle, which the PTZ and recording buttons then
                                        // use.
                                        comm.Preview(this, this.Pic.Child as global::System.Windows.Forms.PictureBox, m_lLogin,ref hw, ref m_lRealHandle,1);
                                        l_jksb[i].m_lRealHandle = m_lRealHandle;
                                        m_lUserID = m_lLogin;
                                        // The stored position of this camera becomes the target of
                                        // Image_MouseDown1.
                                        WPanPos_str = l_jksb[i].WPanPos_str;
                                        WTiltPos_str = l_jksb[i].WTiltPos_str;
                                        WZoomPos_str = l_jksb[i].WZoomPos_str;
                                    }
                                    // last_Type becomes 0 even when the login fails, so the next
                                    // switch uses StopPreview.
                                    last_Type = 0;
                                }
                                else
                                {
                                    // Infrared devices draw into the same PictureBox; its window
                                    // handle is passed to comm.iR_Login.
                                    System.Windows.Forms.PictureBox picBox = this.Pic.Child as global::System.Windows.Forms.PictureBox;
                                    if (m_lRealHandle > -1)
                                    {
                                        if (last_Type == 1)
                                            comm.ClientStop((IntPtr)m_lRealHandle);
                                        else
                                            comm.StopPreview(m_lRealHandle);
                                    }
                                    DeviceCfg devinfo = new DeviceCfg();
                                    devinfo.devip = l_jksb[i].ipdz;
                                    devinfo.devname = l_jksb[i].sbmc;
                                    // User and password for infrared devices come from the IR_USER
                                    // and IR_PWD app settings, not from the jksbb row. The port is
                                    // fixed at 3000 in code.
                                    devinfo.pwd = System.Configuration.ConfigurationManager.AppSettings["IR_PWD"];
                                    devinfo.usr = System.Configuration.ConfigurationManager.AppSettings["IR_USER"];
                                    devinfo.port = 3000;
                                    IntPtr irNet_HD = new IntPtr();
                                    bool b = false;
                                    b = comm.iR_Login(devinfo, picBox.Handle, ref irNet_HD);
                                    // The single IR handle is stored in pub.IRNET_Handle, which
                                    // Page_Unloaded uses to close it. It is also cast to int into
                                    // both the login and stream fields, so PTZ calls and
                                    // ClientStop receive the same value.
                                    pub.IRNET_Handle = irNet_HD;
                                    l_jksb[i].m_lUserID = (int)irNet_HD;
                                    l_jksb[i].m_lRealHandle= (int)irNet_HD;
                                    m_lUserID = (int)irNet_HD;
                                    m_lRealHandle = (int)irNet_HD;
                                    // last_Type 1 is set whatever iR_Login returned.
                                    last_Type = 1;
                                }
                            }
                        }
                    }
                    //加载位置数据
                    Thread t = new Thread(sxt_Thread_Load);
                    // Loads the chosen camera's positions into grid_sxt. The selected index is
                    // passed as the thread argument, and sxt_Thread_Load treats 0 as all cameras
                    // and -1 as nothing.
                    t.IsBackground = true;                   
                    t.Start(sxtlb.SelectedIndex);
                }
            }
            catch 
            {
            }
        }
        /// <summary>
        /// 新增摄像头位置
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BarButtonItem_ItemClick_4(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {
                // Index 0 or -1 means no camera is chosen. A new position needs one, because
                // Button_Click_2 writes the selected camera's ID as sxtId.
                if(sxtlb.SelectedIndex <= 0)
                {
                    comm.ShowError("请选择需添加的摄像头！");
                    sxtlb.Focus();
                    return;
                }
                sxt_Init();

            }
            catch
            {
            }
        }
        /// <summary>
        /// 摄像头位置删除
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BarButtonItem_ItemClick_5(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {

                string delstr = "";
                // Applies the same delete pattern as for roles and users to wzb rows in grid_sxt.
                int prev_index = sxt_Sel;
                int[] view = grid_sxt.GetSelectedRowHandles();
                for (int i = 0; i < view.Length; i++)
                {
                    int rowHandle = view[i];
                    sxt_Sel = Convert.ToInt32(grid_sxt.GetCellValue(rowHandle, "ID").ToString().Trim());
                    delstr = grid_sxt.GetCellValue(rowHandle, "sbmc").ToString().Trim();
                    break;
                }
                if (sxt_Sel > 0)
                {
                    if (comm.ShowAsk("是否删除设备名称： " + delstr + "？", "删除警告"))
                    {
                        int r = -1;
                        // Removes the row by ID, then clears the form and reloads grid_sxt for the
                        // camera still selected in sxtlb.
                        r = DB_Con.DBAPI.ExecuteSQL(  "delete from wzb where ID = " + sxt_Sel);
                        if (r > 0)
                        {
                            comm.saveLog(1, "删除监控位置", "wzb", "删除监控位置" + sxt_Sel, 0);
                            sxt_Init();
                            Thread t = new Thread(sxt_Thread_Load);
                            t.IsBackground = true;
                            // The index is read on the UI thread before the thread starts and
                            // passed in as the argument.
                            int a = sxtlb.SelectedIndex;
                            t.Start(a);
                        }
                    }
                    else
                    {
                        sxt_Sel = prev_index;
                    }
                }

            }
            catch
            {

            }
        }

        private void sxt_Init()
        {
            try
            {
                // Returns the position form to new mode: sxt_Sel becomes -1 and every text field,
                // coordinates included, is emptied.
                sxt_Sel = -1;
                sxt_title.Header = "新增";
                t_sbmc.Text = "";
                t_sxt_bz.Text = "";
                t_wzms.Text = "";
                t_wzxx_h.Text = "";
                t_wzxx_v.Text = "";
            }
            catch
            {
            }
        }
        /// <summary>
        /// 摄像头位置表格加载
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void grid_sxt_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                int[] view = grid_sxt.GetSelectedRowHandles();
                for (int i = 0; i < view.Length; i++)
                {
                    int rowHandle = view[i];
                    // Fills the position form from the clicked row and switches it to edit mode.
                    // wzxx_h holds coordinates in the "pan|tilt|zoom" form that the PTZ handlers
                    // write.
                    sxt_Sel = Convert.ToInt32(grid_sxt.GetCellValue(rowHandle, "ID").ToString().Trim());
                    t_sbmc.Text = grid_sxt.GetCellValue(rowHandle, "sbmc").ToString().Trim();
                    t_wzms.Text = grid_sxt.GetCellValue(rowHandle, "wzms").ToString().Trim();
                    t_wzxx_h.Text = grid_sxt.GetCellValue(rowHandle, "wzxx_h").ToString().Trim();
                    t_wzxx_v.Text = grid_sxt.GetCellValue(rowHandle, "wzxx_v").ToString().Trim();
                    t_sxt_bz.Text = grid_sxt.GetCellValue(rowHandle, "bz").ToString().Trim();

                    sxt_title.Header = "编辑";

                    // For "12.3|-3.8|1", XY is {"12.3", "-3.8", "1"}.
                    string[] XY = t_wzxx_h.Text.Trim().Split('|');
                    // Cameras whose name in t_sxt contains "红外" are not moved; all others are.
                    if (t_sxt.Text.Trim().IndexOf("红外") >=0 )
                    {

                    }else
                    {
                        // PtzSet drives the camera to the stored coordinates on a separate thread,
                        // so the click returns before the camera answers. The thread reads
                        // m_lUserID as it is when the thread runs.
                        Thread t = new Thread(new ThreadStart(delegate
                        {
                            comm.PtzSet(m_lUserID, XY[0], XY[1], XY[2]);
                        }));
                        t.Start();
                    }
                    break;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// 卸载界面释放设备
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Closes whatever stream is open when the page goes away, choosing the call by
                // last_Type. For infrared, the handle comes from pub.IRNET_Handle, and IntPtr.Zero
                // means there is nothing to close.
                if(last_Type == 0)
                comm.StopPreview(m_lRealHandle);
                if(last_Type == 1)
                {
                    if (pub.IRNET_Handle != IntPtr.Zero)
                    comm.ClientStop(pub.IRNET_Handle);
                }
            }
            catch
            {

            }
        }
        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            try
            {
                // Device name, position description and coordinates are required; the vertical
                // field and remark may stay empty.
                if(t_sbmc.Text.Trim() =="")
                {
                    comm.ShowError("请输入监控设备名称！");
                    t_sbmc.Focus();
                    return;
                }
                if (t_wzms.Text.Trim() == "")
                {
                    comm.ShowError("请输入监控位置信息！");
                    t_wzms.Focus();
                    return;
                }
                if (t_wzxx_h.Text.Trim() == "")
                {
                    comm.ShowError("请输入云台坐标！");
                    t_wzxx_h.Focus();
                    return;
                }
                List<string> l_sql = new List<string>();
                // The UPDATE is also limited to czId = pub.u_cz, so a row with the same ID under
                // another czId is not changed.
                if (sxt_Sel > 0)
                {
                    // sxtId comes from the camera currently selected in sxtlb. If none is
                    // selected, reading Value throws; the catch swallows it, and nothing is saved
                    // or reported.
                    l_sql.Add("update wzb set sbmc = '" + MySqlHelper.EscapeString(t_sbmc.Text.Trim()) + "',"
                        + "sxtId = " +((ComboxItem) sxtlb.SelectedItem).Value.ToString().Trim() + "," 
                        + "wzms= '" + MySqlHelper.EscapeString(t_wzms.Text.Trim()) + "',"
                        + "wzxx_h = '" + MySqlHelper.EscapeString(t_wzxx_h.Text.Trim()) + "',wzxx_v = '"  + MySqlHelper.EscapeString(t_wzxx_v.Text.Trim()) + "',bz = '" + MySqlHelper.EscapeString(t_sxt_bz.Text.Trim()) + "'"
                        + " where czId = " + pub.u_cz + " and ID = " + sxt_Sel);
                }else
                {
                        // A new row records pub.u_cz, the selected camera's ID and the form
                        // fields; the text fields pass through MySqlHelper.EscapeString.
                        l_sql.Add("INSERT INTO wzb (czId,sxtId,sbmc,wzms,wzxx_h,wzxx_v,bz) "
                            + "VALUES (" + pub.u_cz + "," + ((ComboxItem)sxtlb.SelectedItem).Value.ToString().Trim() + ",'" + MySqlHelper.EscapeString(t_sbmc.Text.Trim()) + "','" + MySqlHelper.EscapeString(t_wzms.Text.Trim()) + "','" 
                            + MySqlHelper.EscapeString(t_wzxx_h.Text.Trim()) + "','" + MySqlHelper.EscapeString(t_wzxx_v.Text.Trim()) + "','" + MySqlHelper.EscapeString(t_sxt_bz.Text.Trim()) + "')");
                }                

                if (l_sql.Count > 0)
                {
                    bool b = false;
                    b = DB_Con.DBAPI.transactionOp(l_sql);
                    if (b)
                    {
                        string logStr = "";
                        // The log text uses sxt_Sel before sxt_Init resets it. The grid then
                        // reloads for the current sxtlb index.
                        if (sxt_Sel > 0)
                        {
                            Monitor.MonitorCenter("用户" + pub.u_name + "编辑摄像头位置数据保存成功");
                            logStr = "编辑摄像头位置数据" + sxt_Sel;
                        }
                        else
                        {
                            Monitor.MonitorCenter("用户" + pub.u_name + "新增摄像头位置数据保存成功");
                            logStr = "新增摄像头位置数据";
                        }
                        comm.ShowWarning("保存成功！");
                        comm.saveLog(1, "摄像头位置数据保存", "wzb", logStr, 0);
                        sxt_Init();
                        Thread t = new Thread(sxt_Thread_Load);
                        t.IsBackground = true;
                        int a  = sxtlb.SelectedIndex;
                        t.Start(a);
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
            catch
            {
            }
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            try
            {
                // Account, password, name and a role choice are required; remark and permissions
                // may be empty.
                if (t_dlzh.Text.Trim() == "")
                {
                    comm.ShowError("请输入登录账号！");
                    t_dlzh.Focus();
                    return;
                }
                if (t_dlmm.Password.Trim() == "")
                {
                    comm.ShowError("请输入登录密码！");
                    t_dlmm.Focus();
                    return;
                }
                if (t_userName.Text.Trim() == "")
                {
                    comm.ShowError("请输入用户姓名！");
                    t_userName.Focus();
                    return;
                }
                if (t_gnqx.SelectedItem == null)
                {
                    comm.ShowError("请选择角色！");
                    t_gnqx.Focus();
                    return;
                }
                string qx = "";
                // The permission string comes from t_qx whether or not the panel is visible. For a
                // stored role, it holds the boxes that getRoleList filled from that role.
                qx = getRole(t_qx);
                List<string> l_sql = new List<string>();
                if (user_Sel > 0)
                {
                    // While the password box still holds the placeholder set by grid_MouseDown_1,
                    // u_pass is left out of the UPDATE. Any other text is replaced by the value
                    // comm.MD5_JM returns for the trimmed password. The comparison itself uses the
                    // untrimmed password.
                    if (t_dlmm.Password == "8888888888888888")
                        l_sql.Add("update users set u_name = '" + MySqlHelper.EscapeString(t_dlzh.Text.Trim()) + "',RoleID = " + ((ComboxItem)t_gnqx.SelectedItem).Value.ToString().Trim()
                            + ",userName = '" + MySqlHelper.EscapeString(t_userName.Text.Trim()) + "',u_gnmk = '" + MySqlHelper.EscapeString(qx) + "',bz = '" + MySqlHelper.EscapeString(t_bz.Text.Trim()) + "' where ID = " + user_Sel);
                    else
                        l_sql.Add("update users set u_pass = '" + comm.MD5_JM(t_dlmm.Password.Trim()) + "',u_name = '" + MySqlHelper.EscapeString(t_dlzh.Text.Trim()) + "',RoleID = " + ((ComboxItem)t_gnqx.SelectedItem).Value.ToString().Trim()
                            + ",userName = '" + MySqlHelper.EscapeString(t_userName.Text.Trim()) + "',u_gnmk = '" + MySqlHelper.EscapeString(qx) + "',bz = '" + MySqlHelper.EscapeString(t_bz.Text.Trim()) + "' where ID = " + user_Sel);
                }
                else
                {
                    // A new user also gets pub.u_dwd, pub.u_cj, pub.u_gq and pub.u_cz, all written
                    // unquoted, and gets RoleID "0" when the custom entry is chosen.
                    l_sql.Add("INSERT INTO users (u_name,u_pass,RoleID,userName,u_gnmk,bz,u_dwd,u_cj,u_gq,u_cz) "
                        + "VALUES ('" + MySqlHelper.EscapeString(t_dlzh.Text.Trim()) + "','" + comm.MD5_JM(t_dlmm.Password.Trim()) + "'," + ((ComboxItem)t_gnqx.SelectedItem).Value.ToString().Trim()
                        + ",'" + MySqlHelper.EscapeString(t_userName.Text.Trim()) + "','" + MySqlHelper.EscapeString(qx) + "','" + MySqlHelper.EscapeString(t_bz.Text.Trim()) + "'," + pub.u_dwd + "," + pub.u_cj + "," + pub.u_gq + "," + pub.u_cz + ")");
                }

                if(l_sql.Count > 0)
                {
                    bool b = false;
                    b = DB_Con.DBAPI.transactionOp(l_sql);
                    string logStr = "";
                    if (b)
                    {
                        // The log text uses user_Sel before user_Init sets it back to -1.
                        if (user_Sel > 0)
                        {
                            Monitor.MonitorCenter("用户" + pub.u_name + "编辑用户数据保存成功");
                            logStr = "编辑用户数据" + user_Sel;
                        }
                        else
                        {
                            Monitor.MonitorCenter("用户" + pub.u_name + "新增用户数据保存成功");
                            logStr = "新增用户数据";
                        }
                        comm.ShowWarning("保存成功！");
                        comm.saveLog(1, "保存用户数据", "users", logStr, 0);
                        user_Init();
                        Thread t = new Thread(user_LoadData);
                        t.IsBackground = true;
                        t.Start();
                    }
                    else
                    {
                        comm.ShowError("保存失败，请与管理员联系！");
                    }
                }else
                {
                    comm.ShowError("保存失败，请与管理员联系！");
                }



            }
            catch
            {
            }
        }

        #region //角色
        /// <summary>
        /// 角色数据加载
        /// </summary>
        private void LoadData()
        {
            try
            {
                // Reads the whole roles table ordered by ID on the background thread; only the
                // grid assignment goes through the dispatcher.
                MySqlDataAdapter mda = new MySqlDataAdapter("select ID,RoleName,gnmk,bz from roles Order by ID",DB_Con.DBConfig.ConString);
                DataTable dt = new DataTable();
                mda.Fill(dt);
                this.Dispatcher.Invoke(new Action(() =>
                {
                    grid_roles.ItemsSource = dt;
                })
                );
                dt.Dispose();
                mda.Dispose();
            }
            catch
            {
            }
        }
        #endregion
        /// <summary>
        /// 摄像头位置加载
        /// </summary>
        private void sxt_LoadData()
        {
            try
            {
                // Reads only devices of pub.u_cz, ordered by ID, which is also the order of the
                // entries added to sxtlb and t_sxt.
                string sql = "select ID,sbmc,wzmc,ipdz,zh,mm,dkh,wzxx_h,wzxx_v,ObjectId from jksbb where czId = " + pub.u_cz + " Order BY id";

                using (MySqlConnection conn = new MySqlConnection(DB_Con.DBConfig.ConString))
                {
                    MySqlDataReader rs = DB_Con.DBAPI.GetDataReader(conn,sql);
                    if (rs.HasRows)
                    {
                        while (rs.Read())
                        {
                            JKSB data = new JKSB();
                            data.ID = rs["ID"].ToString().Trim();
                            data.sbmc = rs["sbmc"].ToString().Trim();
                            // A device counts as infrared (JK_Type 1) when its name contains "红外".
                            // sxtlb_SelectionChanged uses this flag to choose between comm.Login
                            // and comm.iR_Login.
                            if(rs["sbmc"].ToString().Trim().IndexOf("红外") >= 0)
                            {
                                data.JK_Type = 1;
                            }else
                                data.JK_Type = 0;

                            data.wzmc = rs["wzmc"].ToString().Trim();
                            data.ipdz = rs["ipdz"].ToString().Trim();
                            data.zh = rs["zh"].ToString().Trim();
                            data.mm = rs["mm"].ToString().Trim();
                            data.dkh = rs["dkh"].ToString().Trim();
                            data.wzxx_h = rs["wzxx_h"].ToString().Trim();
                            data.wzxx_v = rs["wzxx_v"].ToString().Trim();
                            data.ObjectId = rs["ObjectId"].ToString().Trim();

                            // Handles start at -1, meaning not logged in and no preview, until the
                            // device is selected.
                            data.m_lRealHandle = -1;
                            data.m_lUserID = -1;

                            // Splits wzxx_h on '|' into pan, tilt and zoom: "10.5|3.2|1" gives
                            // "10.5", "3.2" and "1". With fewer than three parts the indexing
                            // throws and all three become "", which keeps Image_MouseDown1 from
                            // moving that camera.
                            if (rs["wzxx_h"].ToString().Trim() != "")
                            {
                                try
                                {
                                    string[] XY = rs["wzxx_h"].ToString().Trim().Split('|');
                                    data.WPanPos_str = XY[0].ToString();
                                    data.WTiltPos_str = XY[1].ToString();
                                    data.WZoomPos_str = XY[2].ToString();
                                }
                                catch
                                {
                                    data.WPanPos_str = "";
                                    data.WTiltPos_str = "";
                                    data.WZoomPos_str = "";
                                }
                            }
                           // Adds each device to both combos on the UI thread, one row at a time.
                           // sxtlb shows wzmc and sbmc joined by a space, t_sxt shows only sbmc,
                           // and both use ID as the value.
                           this.Dispatcher.Invoke(new Action(() =>
                           {
                               sxtlb.Items.Add(new ComboxItem(data.wzmc + " " + data.sbmc, data.ID));
                               t_sxt.Items.Add(new ComboxItem(data.sbmc, data.ID));
                           })
                           );
                            // Appends to the list without clearing it first.
                            l_jksb.Add(data);
                        }
                    }
                    rs.Close();
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// 加载摄像头位置
        /// </summary>
        /// <param name="o"></param>
        private void sxt_Thread_Load(Object o)
        {
            try
            {
                // o is the sxtlb index passed in by the caller.
                int Type = Convert.ToInt16(o);
                try
                {

                    // -1 loads nothing.
                    if (Type == -1)
                        return;
                    string where = "";
                    string sxtId = "";
                    // The camera ID is read from sxtlb on the UI thread when this thread runs, not
                    // when it was started.
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        sxtId = ((ComboxItem)sxtlb.SelectedItem).Value.ToString().Trim();
                    })
                    );

                    // Index 0 lists positions for every camera; any other index limits them to the
                    // camera selected in sxtlb.
                    if (Type == 0)
                        where = "";
                    else
                        where = " and a.ID = " + sxtId + "";
                    // Joins positions to their cameras, so the grid also shows the camera name as
                    // sxt; rows with other czId values are left out.
                    MySqlDataAdapter mda = new MySqlDataAdapter("select a.sbmc as sxt,b.ID,b.sbmc,b.wzms,b.wzxx_h,b.wzxx_v,b.bz from jksbb a INNER JOIN wzb b ON a.id = b.sxtId where  b.czId = " + pub.u_cz + " " + where + " Order by a.ID", DB_Con.DBConfig.ConString);
                    DataTable dt = new DataTable();
                    mda.Fill(dt);
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        grid_sxt.ItemsSource = dt;
                    })
                    );
                    dt.Dispose();
                    mda.Dispose();
                }
                catch
                {
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// 报警统计新增
        /// </summary>
        private void bj_Init()
        {
            try
            {
                // Clears the threshold form. Setting t_cslx to -1 raises t_cslx_SelectionChanged,
                // which does nothing for -1, so the device list is cleared explicitly below.
                t_cslx.SelectedIndex = -1;
                t_bj_bz.Text = "";
                t_MaxValue.Text = "";
                // 0 counts as new mode just like -1, since every check tests bj_sel_index with ">
                // 0".
                bj_sel_index = 0;
                bj_title.Header = "新增";
                    if (t_jcsbmc.Items.Count>0)
                        t_jcsbmc.Items.Clear();
            }
            catch
            {

            }
        }
        /// <summary>
        /// 报警数据加载
        /// </summary>
        private void bj_LoadData()
        {
            try
            {
                // The jcsbmc column is the raw jcsbId string, a comma-separated list of device IDs
                // that t_cslx_SelectionChanged reads back from the selected row.
                MySqlDataAdapter mda = new MySqlDataAdapter("select a.ID,a.bz,a.MaxValue,b.csmc as cslx,a.jcsbId as jcsbmc from bjtjb a INNER JOIN whb_cslx b ON a.cslxId = b.ID where a.czId = " + pub.u_cz + " Order by a.ID", DB_Con.DBConfig.ConString);
                DataTable dt = new DataTable();
                mda.Fill(dt);
                this.Dispatcher.Invoke(new Action(() =>
                {
                    grid_bj.ItemsSource = dt;
                })
                );
                dt.Dispose();
                mda.Dispose();
            }
            catch
            {
            }
        }
        /// <summary>
        /// 新增
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BarButtonItem_ItemClick_6(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {
                bj_Init();
            }
            catch
            {

            }
        }

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BarButtonItem_ItemClick_7(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {

                string delstr = "";
                // Deleting follows the same pattern as the other grids and names the row's
                // parameter type in the prompt.
                int prev_index = bj_sel_index;
                int[] view = grid_bj.GetSelectedRowHandles();
                for (int i = 0; i < view.Length; i++)
                {
                    int rowHandle = view[i];
                    bj_sel_index = Convert.ToInt32(grid_bj.GetCellValue(rowHandle, "ID").ToString().Trim());
                    delstr = grid_bj.GetCellValue(rowHandle, "cslx").ToString().Trim();
                    break;
                }
                if (bj_sel_index > 0)
                {
                    if (comm.ShowAsk("是否删除测试类型： " + delstr + "？", "删除警告"))
                    {
                        int r = -1;
                        // On success, bj_Init resets the form and grid_bj reloads on a background
                        // thread.
                        r = DB_Con.DBAPI.ExecuteSQL( "delete from bjtjb where ID = " + bj_sel_index);
                        if (r > 0)
                        {
                            comm.saveLog(1, "删除报警门槛值", "bjtjb", "删除报警门槛值" + bj_sel_index, 0);
                            bj_Init();
                            Thread t = new Thread(bj_LoadData);
                            t.IsBackground = true;
                            t.Start();
                        }
                    }
                    else
                    {
                        bj_sel_index = prev_index;
                    }
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// 测试类型变更
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void t_cslx_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Rebuilds the device check list for the chosen parameter type; -1 leaves the list
                // untouched.
                if (t_cslx.SelectedIndex > -1)
                {
                    if (t_jcsbmc.Items.Count > 0)
                        t_jcsbmc.Items.Clear();
                    string jcsbmc = "";
                    // In edit mode, the IDs already stored for the selected grid row are read so
                    // those devices come up checked; in new mode nothing is preset.
                    if (bj_sel_index > 0)
                    {
                        int[] view = grid_bj.GetSelectedRowHandles();
                        for (int i = 0; i < view.Length; i++)
                        {
                            int rowHandle = view[i];
                            jcsbmc = grid_bj.GetCellValue(rowHandle, "jcsbmc").ToString().Trim();
                            break;
                        }
                    }else
                    {
                        jcsbmc = "";
                    }


                    List<string> l_jcsb = new List<string>();
                    // Splits the string on commas: "4,9" gives "4" and "9", and a single "4"
                    // becomes a one-item list.
                    if(jcsbmc.Contains(","))
                    {
                        string[] sbmc = jcsbmc.Split(',');
                        foreach (string l in sbmc)
                        {
                            l_jcsb.Add(l);
                        }
                    }else
                    {
                        l_jcsb.Add(jcsbmc);
                    }
                    //加载设备名称表
                    string sql = "";
                    // Lists the jcsbb devices that share sbId with the chosen whb_cslx row of
                    // pub.u_cz, shown as "wzmc-sbmc" and ordered by sbmc.
                    sql = "select c.ID,CONCAT(c.wzmc,'-',c.sbmc) as sbmc from whb_cslx a INNER JOIN jcsbb c ON a.sbId = c.sbId where a.czId = " + pub.u_cz + " and a.id = " + ((ComboxItem)t_cslx.SelectedItem).Value.ToString().Trim() + " Order BY c.sbmc";
                    using (MySqlConnection conn = new MySqlConnection(DB_Con.DBConfig.ConString))
                    {
                        MySqlDataReader rs = DB_Con.DBAPI.GetDataReader(conn, sql);
                        if (rs.HasRows)
                        {
                            while (rs.Read())
                            {
                                // Each device becomes a CheckBox whose Tag holds its ID;
                                // Button_Click_3 joins the Tags of the checked boxes to build
                                // jcsbId.
                                CheckBox s = new CheckBox();
                                s.Content = rs["sbmc"].ToString().Trim();
                                s.Tag = rs["ID"].ToString().Trim();
                                if (jcsbmc =="")
                                    s.IsChecked = false;
                                else
                                {
                                    // A box is checked when its ID equals one list entry exactly,
                                    // so with "4,9" devices 4 and 9 are checked and device 49 is
                                    // not.
                                    for(int i =0;i < l_jcsb.Count;i++)
                                    {
                                        if (l_jcsb[i] == rs["ID"].ToString().Trim())
                                        {
                                            s.IsChecked = true;
                                            break;
                                        }
                                    }
                                }
                                    
                                t_jcsbmc.Items.Add(s);
                            }
                        }
                        rs.Close();
                    }
                }
            }
            catch  
            {
            }
        }
        /// <summary>
        /// ID of the threshold row being edited: -1 at start, 0 after bj_Init, the row ID after
        /// grid_bj_MouseDown. Only values above 0 select edit mode.
        /// </summary>
        private int bj_sel_index = -1;
        /// <summary>
        /// 修改
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void grid_bj_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                int[] view = grid_bj.GetSelectedRowHandles();
                for (int i = 0; i < view.Length; i++)
                {
                    int rowHandle = view[i];
                    // bj_sel_index is set before t_cslx.Text, so any selection change the text
                    // causes runs t_cslx_SelectionChanged in edit mode and checks this row's
                    // devices.
                    bj_sel_index = Convert.ToInt32(grid_bj.GetCellValue(rowHandle, "ID").ToString().Trim());
                    t_cslx.Text = grid_bj.GetCellValue(rowHandle, "cslx").ToString().Trim();
                    t_MaxValue.Text = grid_bj.GetCellValue(rowHandle, "MaxValue").ToString().Trim();
                    t_bj_bz.Text = grid_bj.GetCellValue(rowHandle, "bz").ToString().Trim();
                    bj_title.Header = "编辑";
                    break;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_Click_3(object sender, RoutedEventArgs e)
        {
            try
            {
                // A parameter type, a threshold accepted by comm.IsNum and a non-empty device list
                // are all required before any SQL is built.
                if(t_cslx.SelectedIndex == -1)
                {
                    comm.ShowError("请选择测试类型！");
                    t_cslx.Focus();
                    return;
                }
                if(t_MaxValue.Text.Trim() == "")
                {
                    comm.ShowError("请输入报警门限值！");
                    t_MaxValue.Focus();
                    return;
                }
                if(!comm.IsNum(t_MaxValue.Text.Trim()))
                {
                    comm.ShowError("报警门限值输入必须为数字！");
                    t_MaxValue.Focus();
                    return;
                }
                if(t_jcsbmc.Items.Count <= 0 )
                {
                    comm.ShowError("请先添加监测设备！");
                    t_jcsbmc.Focus();
                    return;
                }

                string sbmc =""; 
                foreach (Control control in t_jcsbmc.Items)
                {
                    try
                    {
                        // Joins the Tag IDs of the checked boxes with commas, in list order:
                        // checking boxes 4 and 9 gives "4,9". Controls that are not CheckBoxes are
                        // skipped by the inner catch.
                        CheckBox checkBox = (CheckBox)control;
                        if (checkBox.IsChecked == true)
                        {
                            if(sbmc =="")
                                sbmc = checkBox.Tag.ToString().Trim();
                            else
                                sbmc = sbmc+ "," + checkBox.Tag.ToString().Trim();


                        }
                    }catch
                    {

                    }                    
                }
                // At least one device must be checked.
                if(sbmc =="")
                {
                    comm.ShowError("请选择要设置门限值设备！");
                    t_jcsbmc.Focus();
                    return;
                }

                List<string> l_sql = new List<string>();
                // MaxValue is written unquoted as a number after the IsNum check. The column name
                // is wrapped in backticks because MAXVALUE is a reserved word in MySQL. The UPDATE
                // is also limited to pub.u_cz.
                if (bj_sel_index > 0)
                {
                    l_sql.Add("update bjtjb set cslxId = " + ((ComboxItem)t_cslx.SelectedItem).Value.ToString().Trim() + ",`MaxValue` = " + t_MaxValue.Text.Trim() + ",jcsbId = '" + MySqlHelper.EscapeString(sbmc) + "',bz = '" + MySqlHelper.EscapeString(t_bj_bz.Text.Trim()) + "' where id = " + bj_sel_index + " and czId = " + pub.u_cz);
                }
                else
                {
                    l_sql.Add("INSERT INTO bjtjb (cslxId,`MaxValue`,jcsbId,bz,czId) Values (" + ((ComboxItem)t_cslx.SelectedItem).Value.ToString().Trim() + "," + t_MaxValue.Text.Trim() + ",'" + MySqlHelper.EscapeString(sbmc) + "','" + MySqlHelper.EscapeString(t_bj_bz.Text.Trim()) + "'," + pub.u_cz + ")");
                }
                if (l_sql.Count > 0)
                {
                    bool b = false;
                    b = DB_Con.DBAPI.transactionOp(l_sql);
                    if (b)
                    {
                        string logStr = "";
                        // The log text uses bj_sel_index before bj_Init sets it to 0.
                        if (bj_sel_index > 0)
                        {
                            Monitor.MonitorCenter("用户" + pub.u_name + "编辑报警门限数据保存成功");
                            logStr = "编辑报警门限数据" + bj_sel_index;
                        }
                        else
                        {
                            Monitor.MonitorCenter("用户" + pub.u_name + "新增报警门限数据保存成功");
                            logStr = "新增报警门限数据";
                        }
                        comm.ShowWarning("保存成功！");
                        comm.saveLog(1, "保存报警门槛值", "bjtjb", logStr, 0);
                        bj_Init();
                        Thread t = new Thread(bj_LoadData);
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
            catch
            {
            }
        }

        private void Button_Click_4(object sender, RoutedEventArgs e)
        {
                // Starts recording the current stream into test.mp4 through comm.StartRecord with
                // m_lUserID and m_lRealHandle. The click already runs on the UI thread, so Invoke
                // executes the call directly. This handler has no try/catch, so a failure
                // propagates.
                this.Dispatcher.Invoke(new Action(() =>
                {


                    comm.StartRecord(m_lUserID, m_lRealHandle, "test.mp4", 1);

                }));           
        }

        private void Button_Click_5(object sender, RoutedEventArgs e)
        {
            // Stops recording on the same stream handle; this handler also has no catch.
            comm.StopRecord(m_lRealHandle);
        }
    }
}
