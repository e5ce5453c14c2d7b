/*
 * Runs a WPF management page with three editors over a MySQL database: roles (table roles), login
 * users (users) and alarm thresholds (bjtjb), plus two child pages shown in frames. On load, a
 * background thread fills each grid through a DataAdapter and hands the DataTable to the UI thread
 * with Dispatcher.Invoke. It then navigates the frames. Each editor follows one cycle: clicking a
 * grid row copies its cells into the form and stores the row ID in a selection field, and the add
 * button resets the form and sets that field to a non-positive value. Save builds an INSERT or an
 * UPDATE according to whether that field is above zero, hands it to
 * DatabaseHelper.DBAPI.transactionOp, then logs, resets and reloads. Permission sets travel as the
 * text of ticked CheckBoxes: getRole writes that text and getRoleList reads it back, and a user
 * can take their permission set from a role.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace fenriFen
{
    /// <summary>
    /// Page_xtgl.xaml 的交互逻辑
    /// </summary>
    public partial class Page_xtgl : Page
    {

        /// <summary>
        /// Child page built in the constructor and placed in frmJCDW by LoadData_All once the grids
        /// have loaded.
        /// </summary>
        private readonly Page_jcdwb pageJCDW;

        /// <summary>
        /// Child page built in the constructor and placed in frmBPBJ right after pageJCDW.
        /// </summary>
        private readonly Page_BPBJ pageBPBJ;

        public Page_xtgl()
        {
            InitializeComponent();

            // Both child pages are created up front on the UI thread; only their navigation into
            // the frames is deferred to the background load.
            pageJCDW = new Page_jcdwb();
            pageBPBJ = new Page_BPBJ();

        }

        /// <summary>
        /// ID of the role row being edited. Any value of zero or below means the role form is in
        /// new-entry mode, and -1 is what Init writes. Save and delete both branch on roles_Sel
        /// &gt; 0.
        /// </summary>
        int roles_Sel = -1;
        
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
             try
            {
                 // LoadData_All runs off the UI thread so the four database reads do not block the
                 // page; each load marshals its own grid assignment back with Dispatcher.Invoke.
                 // IsBackground lets the process exit without waiting for this thread.
                 Thread th = new Thread(new ThreadStart(LoadData_All));
                 th.IsBackground = true;
                 th.Start();

                 // Fills the test-type combo t_cslx from whb_cslx (text csmc, value ID) for the
                 // current station only. This runs on the UI thread while the background thread
                 // may still be loading grids. Its ComboxItem values are what the alarm editor
                 // reads as cslxId.
                 CameraCommands.LoadComm(t_cslx, "whb_cslx", "csmc", "ID", " and czId = " + AppState.StationId , "");
            }
             catch
             { 
             }     
        }

        /// <summary>
        /// Escapes a user-typed value for placement between single quotes in the concatenated SQL
        /// below, turning null into an empty string. Only the quoted text fields of the statements
        /// go through it.
        /// </summary>
        private static string SqlText(string value)
        {
            return MySql.Data.MySqlClient.MySqlHelper.EscapeString(value ?? "");
        }

        /// <summary>
        /// 角色添加按钮事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BarButtonItem_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {
                // The add button only resets the form; nothing is written until the save button is
                // pressed.
                Init();
            }
            catch
            { }
        }

        /// <summary>
        /// Puts the role form back into new-entry mode: it clears name and remark, unticks every
        /// permission box in t_r_qx and sets roles_Sel to -1 so the next save inserts. It is called
        /// after every successful role save or delete.
        /// </summary>
        private void Init()
        {
            try
            {
                t_r_bz.Text = "";
                t_r_mc.Text = "";
                for (int i = 0; i < t_r_qx.Items.Count; i++)
                {
                    if (((CheckBox)t_r_qx.Items[i]).IsChecked == true)
                    { ((CheckBox)t_r_qx.Items[i]).IsChecked = false; }
                }
                roles_Sel = -1;
                title_roles.Header = "新增";
            }
            catch
            { }
        }

        /// <summary>
        /// 角色删除事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BarButtonItem_ItemClick_1(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {
                string s1 = "";

                // The current selection is kept so it can be restored if the user declines the
                // confirmation, leaving the form tied to the row it still shows.
                int prev_index = roles_Sel;
                // Only the first selected row is used; the loop breaks after it. With no selected
                // row, roles_Sel keeps the value from the last grid click, so the delete is
                // offered for that role.
                foreach (int rowHandle in grid_roles.GetSelectedRowHandles())
                {
                    roles_Sel = Convert.ToInt32(grid_roles.GetCellValue(rowHandle, "ID").ToString().Trim());
                    s1 = grid_roles.GetCellValue(rowHandle, "RoleName").ToString().Trim();
                    break;
                }

                if (roles_Sel > 0)
                {
                    if (CameraCommands.ShowAsk("是否删除角色名称： " + s1 + "？", "删除警告"))
                    {
                        int result = -1;
                        // The return of ExecuteSQL is treated as an affected-row count; only a
                        // positive count leads to logging, resetting and reloading.
                        result = DatabaseHelper.DBAPI.ExecuteSQL("delete from roles where ID = " + roles_Sel + "");
                        if (result > 0)
                        {
                            CameraCommands.saveLog(1, "角色数据删除", "Roles", "删除角色数据" + roles_Sel + "", 0);
                            Init();
                            // The reload starts after Init has already cleared the form, so the
                            // grid and the form are both back to a neutral state.
                            Thread th = new Thread(new ThreadStart(LoadData));
                            th.IsBackground = true;
                            th.Start();
                        }
                    }
                    else
                    {
                        roles_Sel = prev_index;
                    }
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Loads the first selected role into the form: its ID goes into roles_Sel, name and remark
        /// go into the text boxes, and the stored gnmk string goes into the permission boxes via
        /// getRoleList. It then labels the form as editing.
        /// </summary>
        private void grid_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                foreach (int rowHandle in grid_roles.GetSelectedRowHandles())
                {
                    roles_Sel = Convert.ToInt32(grid_roles.GetCellValue(rowHandle, "ID").ToString().Trim());
                    t_r_mc.Text = grid_roles.GetCellValue(rowHandle, "RoleName").ToString().Trim();

                    string gnmk = grid_roles.GetCellValue(rowHandle, "gnmk").ToString().Trim();

                    t_r_bz.Text = grid_roles.GetCellValue(rowHandle, "bz").ToString().Trim();

                    getRoleList(gnmk, t_r_qx);
                    title_roles.Header = "编辑";
                    break;
                }

            }
            catch
            { }
        }

        /// <summary>
        /// Ticks each CheckBox in l_qx whose trimmed Content occurs anywhere inside gnmk and
        /// unticks the rest, the reverse of getRole. Matching is by substring, so with gnmk "AB;CD"
        /// a box labelled "B" is ticked too. A box with empty text is always ticked, because
        /// IndexOf of an empty string returns 0. It serves both the role list t_r_qx and the user
        /// list t_qx.
        /// </summary>
        private void getRoleList(string gnmk, ListBox l_qx)
        {
            try
            {
                for (int i = 0; i < l_qx.Items.Count; i++)
                {
                    CheckBox t_cb = (CheckBox)l_qx.Items[i];
                    string nhoneName = t_cb.Content.ToString().Trim();
                    if (gnmk.IndexOf(nhoneName) >= 0)
                    {
                        t_cb.IsChecked = true;
                    }
                    else
                        t_cb.IsChecked = false;
                }
            }
            catch
            { }
        }

        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The role name is the only required field. With no box ticked, getRole returns ""
                // and that empty permission string is saved.
                if (t_r_mc.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入角色名称");
                    t_r_mc.Focus();
                    return;
                }

                List<string> lsql = new List<string>();

                string qxStr = "";

                qxStr = getRole(t_r_qx);

                // Editing updates the role and also copies the new permission string into u_gnmk
                // of every user whose RoleID is this role, so users bound to a role follow its
                // permissions. Both statements go to transactionOp in one list.
                if (roles_Sel > 0)
                {
                    lsql.Add("update Roles set RoleName = '" + SqlText(t_r_mc.Text.Trim()) + "',gnmk = '" + SqlText(qxStr) + "',bz = '" + SqlText(t_r_bz.Text.Trim()) + "' where id = " + roles_Sel + "");

                    lsql.Add("update users set u_gnmk = '" + SqlText(qxStr) + "' where RoleID = " + roles_Sel );
                }
                else
                {
                    // The INSERT supplies no ID; the new row's ID reaches the form only after the
                    // grid reloads and the row is clicked.
                    lsql.Add("INSERT INTO Roles (RoleName,gnmk,bz) VALUES ('" + SqlText(t_r_mc.Text.Trim()) + "','" + SqlText(qxStr) + "','" + SqlText(t_r_bz.Text.Trim()) + "')");
                }

                if (lsql.Count > 0)
                {
                    bool result = false;

                    // transactionOp takes the whole statement list and reports success as a bool.
                    // On false, only an error is shown, and the form keeps its contents and
                    // roles_Sel.
                    result = DatabaseHelper.DBAPI.transactionOp(lsql);

                    if (result)
                    {
                        string pubTitle = "";
                        // roles_Sel still holds the pre-save value here, so the monitor and log
                        // texts record whether this was an edit or an insert; Init below then
                        // resets it.
                        if (roles_Sel>0)
                        {
                            Monitor.MonitorCenter("用户" + AppState.u_name + "编辑数据保存成功");
                            pubTitle = "编辑角色数据保" + roles_Sel;
                        }
                        else
                        {
                            Monitor.MonitorCenter("用户" + AppState.u_name + "新增数据保存成功");
                            pubTitle = "新增角色数据保";
                        }
                        CameraCommands.ShowWarning("保存成功！");
                        CameraCommands.saveLog(1, "角色数据保存", "Roles", pubTitle, 0);
                        Init();

                        Thread th = new Thread(new ThreadStart(LoadData));
                        th.IsBackground = true;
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
        /// Builds the permission string from every ticked box in l_qx by passing its trimmed
        /// Content to CameraCommands.str_Add, with ";" as the separator argument. With nothing
        /// ticked, the result is "". If any item fails the CheckBox cast, the whole result falls
        /// back to "".
        /// </summary>
        private string getRole(ListBox l_qx)
        {
            string rev = "";

            try
            {
                for (int i = 0; i < l_qx.Items.Count; i++)
                {
                    if (((CheckBox)l_qx.Items[i]).IsChecked == true)
                    {
                        CameraCommands.str_Add(ref rev, ((CheckBox)l_qx.Items[i]).Content.ToString().Trim(), ";");
                    }
                }
            }
            catch
            {
                rev = "";
            }
            return rev;
        }

        /// <summary>
        /// Index 0 is the "自定义" entry that user_LoadComm always inserts first with value "0". It
        /// shows the SP_gn panel so permissions are ticked by hand, and it unticks them only when
        /// user_Sel is 0. Any other entry hides the panel, reads that role's gnmk by its ComboxItem
        /// Value and ticks t_qx to match, so getRole(t_qx) at save time stores the role's
        /// permissions as the user's u_gnmk. Index -1 falls into the else branch, where the null
        /// SelectedItem throws and the exception is swallowed.
        /// </summary>
        private void t_gnqx_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (t_gnqx.SelectedIndex == 0)
                {
                    if (user_Sel == 0)
                    {
                        for (int i = 0; i < t_qx.Items.Count; i++)
                        {
                            if (((CheckBox)t_qx.Items[i]).IsChecked == true)
                            { ((CheckBox)t_qx.Items[i]).IsChecked = false; }
                        }
                    }
                    SP_gn.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    SP_gn.Visibility = System.Windows.Visibility.Collapsed;

                    string s = DatabaseHelper.DBAPI.getSQLReturn("select gnmk from roles where ID = " + ((ComboxItem)t_gnqx.SelectedItem).Value.ToString().Trim() + "").ToString().Trim();

                    getRoleList(s, t_qx);
                }
            }
            catch
            { }
        }

        /// <summary>
        /// ID of the user row being edited. Values of zero or below mean a new user, and user_Init
        /// writes -1.
        /// </summary>
        int user_Sel = -1;

        private void BarButtonItem_ItemClick_2(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {
                user_Init();
            }
            catch
            { }
        }

        /// <summary>
        /// Rebuilds t_gnqx as the "自定义"/"0" entry followed by one ComboxItem per roles row
        /// (RoleName, ID). The whole body, including the query, runs inside Dispatcher.Invoke, so
        /// it executes on the UI thread even when called from the background load. Clearing the
        /// items drops any current selection.
        /// </summary>
        private void user_LoadComm()
        {
            try
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    if (t_gnqx.Items.Count > 0) t_gnqx.Items.Clear();
                    t_gnqx.Items.Add(new ComboxItem("自定义", "0"));

                    using (MySql.Data.MySqlClient.MySqlConnection conn = new MySql.Data.MySqlClient.MySqlConnection(DatabaseHelper.DBConfig.ConString))
                    {
                        MySql.Data.MySqlClient.MySqlDataReader msdr = DatabaseHelper.DBAPI.GetDataReader(conn, "select RoleName,ID from roles");
                        if (msdr.HasRows)
                        {
                            while (msdr.Read())
                            {
                                t_gnqx.Items.Add(new ComboxItem(msdr[0].ToString().Trim(), msdr[1].ToString().Trim()));
                            }
                        }
                        msdr.Close();
                    }
                }));
            }
            catch
            { }
        }

        /// <summary>
        /// 用户删除
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BarButtonItem_ItemClick_3(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
             try
            {
                 string s1 = "";

                 // Follows the same pattern as the role delete: only the first selected row is
                 // used, the previous user_Sel is restored when the user declines, and with no
                 // selected row the last clicked user is the one offered.
                 int prev_index = user_Sel;
                 foreach (int rowHandle in grid.GetSelectedRowHandles())
                 {
                     user_Sel = Convert.ToInt32(grid.GetCellValue(rowHandle, "ID").ToString().Trim());
                     s1 = grid.GetCellValue(rowHandle, "u_name").ToString().Trim();
                     break;
                 }

                 if (user_Sel > 0)
                 {
                     if (CameraCommands.ShowAsk("是否删除用户名称： " + s1 + "？", "删除警告"))
                     {
                         int result = -1;
                         // Only a positive result logs the deletion; user_Init then clears the
                         // form before the reload thread starts.
                         result = DatabaseHelper.DBAPI.ExecuteSQL("delete from users where ID = " + user_Sel + "");
                         if (result > 0)
                         {
                             CameraCommands.saveLog(1, "删除用户", "users", "删除登录用户" + user_Sel + "", 0);
                             user_Init();
                             Thread th = new Thread(new ThreadStart(user_LoadData));
                             th.IsBackground = true;
                             th.Start();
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

        /// <summary>
        /// 用户初始化
        /// </summary>
        private void user_Init()
        {
            try
            {
                // Resets the user form to new-entry mode. user_LoadComm runs before SelectedIndex
                // is set to -1, so the rebuilt combo ends with nothing chosen, and saving is
                // refused until a permission source is picked.
                title.Header = "新增";
                user_Sel = -1;
                t_dlzh.Text = "";
                t_dlmm.Password = "";
                t_userName.Text = "";

                user_LoadComm();
                t_gnqx.SelectedIndex = -1;
                for (int i = 0; i < t_qx.Items.Count; i++)
                {
                    if (((CheckBox)t_qx.Items[i]).IsChecked == true)
                    { ((CheckBox)t_qx.Items[i]).IsChecked = false; }
                }
                // The panel is made visible so a new user starts in the hand-ticked permission
                // mode.
                SP_gn.Visibility = System.Windows.Visibility.Visible;
                t_bz.Text = "";
            }
            catch
            { }             
        }

        /// <summary>
        /// 用户load数据
        /// </summary>
        private void user_LoadData()
        {
            try
            {
                // Reads every user together with their role name. u_pass is selected as an empty
                // literal, so stored hashes never reach the grid. A missing or empty role name is
                // shown as "自定义", the literal that grid_MouseDown_1 checks to choose the
                // permission mode.
                MySql.Data.MySqlClient.MySqlDataAdapter myComm = new MySql.Data.MySqlClient.MySqlDataAdapter("select a.ID,u_name,userName,'' as u_pass,case when (ifnull(b.RoleName,'')='') then '自定义' else b.RoleName end as RoleName,a.bz,u_gnmk from users a LEFT JOIN roles b ON a.RoleID = b.id ORDER BY a.ID", DatabaseHelper.DBConfig.ConString);
                DataTable myData = new DataTable();
                myComm.Fill(myData);

                // Only the ItemsSource assignment is marshalled to the UI thread; the query itself
                // runs on whichever thread called this method.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    grid.ItemsSource = myData;
                }));

                myData.Dispose();
                myComm.Dispose();
            }
            catch
            { }
            // This call sits outside the try, so the role combo is refreshed even when the grid
            // load fails.
            user_LoadComm();
        }

        /// <summary>
        /// Copies the first selected user into the form. The password box receives a fixed
        /// 16-character placeholder instead of any stored value, and the save handler compares
        /// against that same literal to decide whether to keep u_pass. Both branches tick t_qx from
        /// the user's own u_gnmk; they differ only in whether the SP_gn panel is visible.
        /// </summary>
        private void grid_MouseDown_1(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                foreach (int rowHandle in grid.GetSelectedRowHandles())
                {
                    user_Sel = Convert.ToInt32(grid.GetCellValue(rowHandle, "ID").ToString().Trim());
                    t_dlzh.Text = grid.GetCellValue(rowHandle, "u_name").ToString().Trim();
                    t_dlmm.Password = "8888888888888888";
                    t_userName.Text = grid.GetCellValue(rowHandle, "userName").ToString().Trim();

                    string role = grid.GetCellValue(rowHandle, "RoleName").ToString().Trim();

                    t_bz.Text = grid.GetCellValue(rowHandle, "bz").ToString().Trim();

                    if (role == "自定义")
                    {
                        SP_gn.Visibility = System.Windows.Visibility.Visible;
                        getRoleList(grid.GetCellValue(rowHandle, "u_gnmk").ToString().Trim(), t_qx);
                    }
                    else
                    {
                        SP_gn.Visibility = System.Windows.Visibility.Collapsed;
                        getRoleList(grid.GetCellValue(rowHandle, "u_gnmk").ToString().Trim(), t_qx);
                    }

                    // Setting Text to the role name lines the combo up with the entry of that
                    // name; for users without a role, that is the "自定义" entry.
                    t_gnqx.Text = role;

                    title.Header = "编辑";
                    break;
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Runs on the background thread started by Page_Loaded. It loads roles, users, cameras and
        /// alarm thresholds one after another, then navigates both frames. Frame.Navigate returns
        /// bool, hence Func&lt;bool&gt;, and each Invoke blocks this thread until the UI thread has
        /// finished the navigation.
        /// </summary>
        private void LoadData_All()
        {
            LoadData();
            user_LoadData();
            sxt_LoadData();
            bj_LoadData();
            this.Dispatcher.Invoke(new Func<bool>(() => frmJCDW.Navigate(pageJCDW)));
            this.Dispatcher.Invoke(new Func<bool>(() => frmBPBJ.Navigate(pageBPBJ)));
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            try
            {
                // The checks run in a fixed order (account, password, name, permission source) and
                // stop at the first failure, focusing that field.
                if (t_dlzh.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入登录账号！");
                    t_dlzh.Focus();
                    return;
                }

                if (t_dlmm.Password.Trim() == "")
                {
                    CameraCommands.ShowError("请输入登录密码！");
                    t_dlmm.Focus();
                    return;
                }

                if (t_userName.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入用户姓名！");
                    t_userName.Focus();
                    return;
                }

                if (t_gnqx.SelectedItem == null)
                {
                    CameraCommands.ShowError("请选择功能权限！");
                    t_gnqx.Focus();
                    return;
                }

                string qxStr = "";

                // getRole reads t_qx whether or not the panel is visible. For a role-based user
                // the boxes were ticked from the role, so the role's string is what gets stored.
                qxStr = getRole(t_qx);

                List<string> lsql = new List<string>();
                if (user_Sel > 0)
                {
                    // When the password box still holds the placeholder set by grid_MouseDown_1,
                    // u_pass is left out of the UPDATE and the existing hash stays. Any other text
                    // is hashed with CameraCommands.MD5_JM and written.
                    if (t_dlmm.Password =="8888888888888888") 
                        lsql.Add("update users set u_name = '" + SqlText(t_dlzh.Text.Trim()) + "',RoleID = " + ((ComboxItem)t_gnqx.SelectedItem).Value.ToString().Trim() + ",userName = '" + SqlText(t_userName.Text.Trim()) + "',u_gnmk = '" + SqlText(qxStr) + "',bz = '" + SqlText(t_bz.Text.Trim()) + "' where ID = " + user_Sel + "");
                    else
                        lsql.Add("update users set u_pass = '" + CameraCommands.MD5_JM(t_dlmm.Password.Trim()) + "',u_name = '" + SqlText(t_dlzh.Text.Trim()) + "',RoleID = " + ((ComboxItem)t_gnqx.SelectedItem).Value.ToString().Trim() + ",userName = '" + SqlText(t_userName.Text.Trim()) + "',u_gnmk = '" + SqlText(qxStr) + "',bz = '" + SqlText(t_bz.Text.Trim()) + "' where ID = " + user_Sel + "");
                }
                else
                {
                    // RoleID is the combo's Value, which is "0" for the "自定义" entry. The four
                    // location columns come from AppState (UnitCode, SiteCode, DistrictCode,
                    // StationId) and are written only on insert; updates leave them as they were.
                    lsql.Add("INSERT INTO users (u_name,u_pass,RoleID,userName,u_gnmk,bz,u_dwd,u_cj,u_gq,u_cz) VALUES ('" + SqlText(t_dlzh.Text.Trim()) + "','" + CameraCommands.MD5_JM(t_dlmm.Password.Trim()) + "'," + ((ComboxItem)t_gnqx.SelectedItem).Value.ToString().Trim() + ",'" + SqlText(t_userName.Text.Trim()) + "','" + SqlText(qxStr) + "','" + SqlText(t_bz.Text.Trim()) + "'," + AppState.UnitCode + "," + AppState.SiteCode + "," + AppState.DistrictCode + "," + AppState.StationId + ")");
                }

                if (lsql.Count > 0)
                {
                    bool result = false;

                    result = DatabaseHelper.DBAPI.transactionOp(lsql);

                    string pubTitle = "";
                    if (result)
                    {
                        // user_Sel still holds the pre-save ID here, so the texts distinguish edit
                        // from insert; user_Init resets it afterwards.
                        if (user_Sel > 0)
                        {
                            Monitor.MonitorCenter("用户" + AppState.u_name + "编辑用户数据保存成功");
                            pubTitle = "编辑用户数据" + user_Sel;
                        }
                        else
                        {
                            Monitor.MonitorCenter("用户" + AppState.u_name + "新增用户数据保存成功");
                            pubTitle = "新增用户数据";
                        }
                        CameraCommands.ShowWarning("保存成功！");
                        CameraCommands.saveLog(1, "保存用户数据", "users", pubTitle, 0);
                        user_Init();
                        Thread th = new Thread(new ThreadStart(user_LoadData));
                        th.IsBackground = true;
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
        /// Fills grid_roles with every role ordered by ID. It is called from the background load
        /// and on fresh threads after role saves and deletes. The gnmk and bz columns it fetches
        /// are what grid_MouseDown reads back into the form.
        /// </summary>
        private void LoadData()
        {
            try
            {
                MySql.Data.MySqlClient.MySqlDataAdapter myComm = new MySql.Data.MySqlClient.MySqlDataAdapter("select ID,RoleName,gnmk,bz from roles Order by ID", DatabaseHelper.DBConfig.ConString);
                DataTable myData = new DataTable();
                myComm.Fill(myData);

                this.Dispatcher.Invoke(new Action(() =>
                {
                    grid_roles.ItemsSource = myData;
                }));

                myData.Dispose();
                myComm.Dispose();
            }
            catch
            { }
        }


        /// <summary>
        /// CameraDevice objects built by sxt_LoadData for the current station. Rows are appended,
        /// and nothing in this code clears the list.
        /// </summary>
        List<CameraDevice> l_jksb = new List<CameraDevice>();

        private void sxt_LoadData()
        {
            try
            {
                // Reads the camera rows of the current station and turns each into a CameraDevice.
                // JK_Type is 1 when the name contains "红外" and 0 otherwise, and both handle fields
                // start at -1.
                string sql = "select ID,sbmc,wzmc,ipdz,zh,mm,dkh,wzxx_h,wzxx_v,ObjectId from jksbb where czId = " + AppState.StationId + " Order BY id";

                using (MySql.Data.MySqlClient.MySqlConnection conn = new MySql.Data.MySqlClient.MySqlConnection(DatabaseHelper.DBConfig.ConString))
                {
                    MySql.Data.MySqlClient.MySqlDataReader msdr = DatabaseHelper.DBAPI.GetDataReader(conn, sql);
                    if (msdr.HasRows)
                    {
                        while (msdr.Read())
                        {

                            CameraDevice item = new CameraDevice();
                            item.ID = msdr["ID"].ToString().Trim();
                            item.sbmc = msdr["sbmc"].ToString().Trim();

                            if (msdr["sbmc"].ToString().Trim().IndexOf("红外") >= 0)
                            {
                                item.JK_Type = 1;
                            }
                            else
                                item.JK_Type = 0;

                            item.wzmc = msdr["wzmc"].ToString().Trim();
                            item.ipdz = msdr["ipdz"].ToString().Trim();
                            item.zh = msdr["zh"].ToString().Trim();
                            item.mm = msdr["mm"].ToString().Trim();
                            item.dkh = msdr["dkh"].ToString().Trim();
                            item.wzxx_h = msdr["wzxx_h"].ToString().Trim();
                            item.wzxx_v = msdr["wzxx_v"].ToString().Trim();
                            item.ObjectId = msdr["ObjectId"].ToString().Trim();

                            item.m_lRealHandle = -1;
                            item.m_lUserID = -1;

                            // wzxx_h holds "|"-separated parts taken as pan, tilt and zoom. For
                            // example, "10|20|3" gives "10", "20" and "3", and a fourth part would
                            // be ignored. With fewer than three parts the indexing throws, and the
                            // catch blanks all three values, including any already set. An empty
                            // wzxx_h leaves them unassigned.
                            if (msdr["wzxx_h"].ToString().Trim() != "")
                            {
                                try
                                {
                                    string[] p_p = msdr["wzxx_h"].ToString().Trim().Split('|');
                                    item.WPanPos_str = p_p[0].ToString();
                                    item.WTiltPos_str = p_p[1].ToString();
                                    item.WZoomPos_str = p_p[2].ToString();
                                }
                                catch
                                {
                                    item.WPanPos_str = "";
                                    item.WTiltPos_str = "";
                                    item.WZoomPos_str = "";
                                }
                            }                           

                            l_jksb.Add(item);
                        }
                    }
                    msdr.Close();
                }
            }
            catch
            { }           
        }
        /// <summary>
        /// ID of the alarm-threshold row being edited. bj_Init writes 0, and only values above 0
        /// count as edits. The value also tells t_cslx_SelectionChanged whether to pre-tick devices
        /// from the selected grid row.
        /// </summary>
        int bj_sel_index = -1;

        /// <summary>
        /// 报警加载
        /// </summary>
        private void bj_Init()
        {
            // Resets the threshold form. If clearing t_cslx's selection raises
            // t_cslx_SelectionChanged, that handler does nothing for index -1, so t_jcsbmc is
            // emptied here directly.
            try
            {
                t_cslx.SelectedIndex = -1;
                t_bj_bz.Text = "";

                t_MaxValue.Text = "";

                bj_sel_index = 0;
                bj_title.Header = "新增";

                if (t_jcsbmc.Items.Count > 0) t_jcsbmc.Items.Clear();

            }
            catch
            { }
        }

        private void bj_LoadData()
        {
            try
            {
                // Joins each threshold with its test-type name, returned as cslx. jcsbId comes
                // back as jcsbmc and is still the comma-separated device-ID list that
                // t_cslx_SelectionChanged splits. The INNER JOIN leaves out thresholds whose
                // cslxId has no matching whb_cslx row.
                MySql.Data.MySqlClient.MySqlDataAdapter myComm = new MySql.Data.MySqlClient.MySqlDataAdapter("select a.ID,a.bz,a.MaxValue,b.csmc as cslx,a.jcsbId as jcsbmc from bjtjb a INNER JOIN whb_cslx b ON a.cslxId = b.ID where a.czId = " + AppState.StationId + " Order by a.ID", DatabaseHelper.DBConfig.ConString);
                DataTable myData = new DataTable();
                myComm.Fill(myData);

                this.Dispatcher.Invoke(new Action(() =>
                {
                    grid_bj.ItemsSource = myData;
                }));

                myData.Dispose();
                myComm.Dispose();
            }
            catch
            { }
        }

        private void BarButtonItem_ItemClick_6(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {
                bj_Init();
            }
            catch
            { }
        }

        private void BarButtonItem_ItemClick_7(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
             try
            {
                 string s1 = "";

                 // This follows the same pattern as the other deletes, restoring the previous
                 // selection on refusal; the confirmation names the row by its test-type text.
                 int prev_index = bj_sel_index;
                 foreach (int rowHandle in grid_bj.GetSelectedRowHandles())
                 {
                     bj_sel_index = Convert.ToInt32(grid_bj.GetCellValue(rowHandle, "ID").ToString().Trim());
                     s1 = grid_bj.GetCellValue(rowHandle, "cslx").ToString().Trim();
                     break;
                 }

                 if (bj_sel_index > 0)
                 {
                     if (CameraCommands.ShowAsk("是否删除测试类型： " + s1 + "？", "删除警告"))
                     {
                         int result = -1;
                         // The delete is filtered by ID only; a positive result logs it, resets
                         // the form and reloads the grid on a new thread.
                         result = DatabaseHelper.DBAPI.ExecuteSQL("delete from bjtjb where ID = " + bj_sel_index + "");
                         if (result > 0)
                         {
                             CameraCommands.saveLog(1, "删除报警门槛值", "bjtjb", "删除报警门槛值" + bj_sel_index + "", 0);
                             bj_Init();
                             Thread th = new Thread(new ThreadStart(bj_LoadData));
                             th.IsBackground = true;
                             th.Start();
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
        /// Rebuilds the device checklist t_jcsbmc for the chosen test type. The devices come from
        /// jcsbb, linked to the type through sbId and restricted to the current station's types;
        /// each box is labelled "wzmc-sbmc" and carries the device ID in Tag.
        /// </summary>
        private void t_cslx_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
             try
            {
                 if (t_cslx.SelectedIndex >-1)
                 {
                     if (t_jcsbmc.Items.Count > 0) t_jcsbmc.Items.Clear();

                     string str_temp = "";

                     // When a row is being edited, the first selected grid row's stored device
                     // list is the pre-tick source; for a new threshold nothing is pre-ticked.
                     if (bj_sel_index > 0)
                     {
                         foreach (int rowHandle in grid_bj.GetSelectedRowHandles())
                         {
                             str_temp = grid_bj.GetCellValue(rowHandle, "jcsbmc").ToString().Trim();
                             break;
                         }
                     }
                     else
                     {
                         str_temp = "";
                     }

                     List<string> s = new List<string>();

                     // For example, "3,7" becomes ["3","7"], so the devices with IDs 3 and 7 are
                     // ticked and the rest stay unticked; a single "5" becomes ["5"]. Each
                     // comparison is an exact match on the trimmed ID text.
                     if (str_temp.Contains(","))
                     {
                         string[] s1 = str_temp.Split(',');
                         foreach (string s2 in s1)
                         {
                             s.Add(s2);
                         }
                     }
                     else
                     {
                         s.Add(str_temp);
                     }

                     string sql = "";

                     sql = "select c.ID,CONCAT(c.wzmc,'-',c.sbmc) as sbmc from whb_cslx a INNER JOIN jcsbb c ON a.sbId = c.sbId where a.czId = " + AppState.StationId + " and a.id = " + ((ComboxItem)t_cslx.SelectedItem).Value.ToString().Trim() + " Order BY c.sbmc";

                      using (MySql.Data.MySqlClient.MySqlConnection conn = new MySql.Data.MySqlClient.MySqlConnection(DatabaseHelper.DBConfig.ConString))
                     {
                         MySql.Data.MySqlClient.MySqlDataReader msdr = DatabaseHelper.DBAPI.GetDataReader(conn, sql);
                         if (msdr.HasRows)
                         {
                             while (msdr.Read())
                             {
                                CheckBox t_cb = new CheckBox();
                                t_cb.Content = msdr["sbmc"].ToString().Trim();
                                t_cb.Tag = msdr["ID"].ToString().Trim();


                                if (str_temp == "")
                                    t_cb.IsChecked = false;
                                else
                                {
                                    for (int i = 0; i < s.Count; i++)
                                    {
                                        if (s[i] == msdr["ID"].ToString().Trim())
                                        {
                                            t_cb.IsChecked = true;
                                            break;
                                        }
                                    }
                                }
                                    t_jcsbmc.Items.Add(t_cb);
                             }
                         }
                         msdr.Close();
                     }
                 }
            }
             catch
             {
             }
        }

        /// <summary>
        /// Loads the first selected threshold into the form. bj_sel_index is assigned before
        /// t_cslx.Text, so that any selection change caused by the new text reaches
        /// t_cslx_SelectionChanged with this row already marked as the one being edited and its
        /// devices pre-ticked.
        /// </summary>
        private void grid_bj_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
             try
            {
                 foreach (int rowHandle in grid_bj.GetSelectedRowHandles())
                 {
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

        
        private void Button_Click_3(object sender, RoutedEventArgs e)
        {
             try
             {
                 // The checks run in order: test type chosen, threshold present and numeric
                 // according to CameraCommands.IsNum, device list not empty, then at least one
                 // device ticked.
                 if (t_cslx.SelectedIndex == -1)
                 {
                     CameraCommands.ShowError("请选择测试类型！");
                     t_cslx.Focus();
                     return;
                 }

                 if (t_MaxValue.Text.Trim() == "")
                 {
                     CameraCommands.ShowError("请输入报警门限值！");
                     t_MaxValue.Focus();
                     return;
                 }

                 if (!CameraCommands.IsNum(t_MaxValue.Text.Trim()))
                 {
                     CameraCommands.ShowError("报警门限值输入必须为数字！");
                     t_MaxValue.Focus();
                     return;
                 }

                 if (!(t_jcsbmc.Items.Count > 0))
                 {
                     CameraCommands.ShowError("请先添加监测设备！");
                     t_jcsbmc.Focus();
                     return;
                 }

                 string i_str = "";

                 // Joins the Tag IDs of the ticked boxes with commas; for example, ticked IDs 3
                 // and 7 give "3,7", the format t_cslx_SelectionChanged splits when the row is
                 // edited again. Items that fail inside the inner try are skipped.
                 foreach (Control c in t_jcsbmc.Items)
                 {
                     try
                     {
                         CheckBox t_cb = (CheckBox)c;
                         if (t_cb.IsChecked == true)
                         {
                             if (i_str == "")
                                 i_str = t_cb.Tag.ToString().Trim();
                             else
                                 i_str = i_str + "," + t_cb.Tag.ToString().Trim();
                         }
                     }
                     catch
                     {
                     }
                 }

                 if (i_str == "")
                 {
                     CameraCommands.ShowError("请选择要设置门限值设备！");
                     t_jcsbmc.Focus();
                     return;
                 }

                 List<string> lsql = new List<string>();
                 // The UPDATE also matches the current station's czId, and the INSERT stamps the
                 // row with it. MaxValue is placed unquoted, as a number, after the IsNum check.
                 if (bj_sel_index > 0)
                 {
                     lsql.Add("update bjtjb set cslxId = " + ((ComboxItem)t_cslx.SelectedItem).Value.ToString().Trim() + ",`MaxValue` = " + t_MaxValue.Text.Trim() + ",jcsbId = '" + SqlText(i_str) + "',bz = '" + SqlText(t_bj_bz.Text.Trim()) + "' where id = " + bj_sel_index + " and czId = " + AppState.StationId + "");
                 }
                 else
                 {
                     lsql.Add("INSERT INTO bjtjb (cslxId,`MaxValue`,jcsbId,bz,czId) Values (" + ((ComboxItem)t_cslx.SelectedItem).Value.ToString().Trim() + "," + t_MaxValue.Text.Trim() + ",'" + SqlText(i_str) + "','" + SqlText(t_bj_bz.Text.Trim()) + "'," + AppState.StationId + ")");
                 }

                 if (lsql.Count > 0)
                 {
                     bool result = false;

                     // On false, only an error is shown, and the form keeps its values and
                     // bj_sel_index.
                     result = DatabaseHelper.DBAPI.transactionOp(lsql);

                     if (result)
                     {
                         string pubTitle = "";
                         if (bj_sel_index > 0)
                         {
                             Monitor.MonitorCenter("用户" + AppState.u_name + "编辑报警门限数据保存成功");
                             pubTitle = "编辑报警门限数据" + bj_sel_index;
                         }
                         else
                         {
                             Monitor.MonitorCenter("用户" + AppState.u_name + "新增报警门限数据保存成功");
                             pubTitle = "新增报警门限数据";
                         }
                         CameraCommands.ShowWarning("保存成功！");
                         CameraCommands.saveLog(1, "保存报警门槛值", "bjtjb", pubTitle, 0);
                         bj_Init();
                         Thread th = new Thread(new ThreadStart(bj_LoadData));
                         th.IsBackground = true;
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
             { 
             }
        }

        /// <summary>
        /// Hands the connection string to DataTranLib.Exporter and exports with the argument
        /// "BJTJB"; nothing local changes, so the grid is not reloaded.
        /// </summary>
        private void bbtnExport_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            DataTranLib.Exporter exp = new DataTranLib.Exporter(DatabaseHelper.DBConfig.ConString);

            exp.Export("BJTJB");
        }

        /// <summary>
        /// Imports through DataTranLib.Importer with the same argument, then reloads grid_bj on the
        /// calling UI thread so imported rows appear. Unlike the other reloads, this one does not
        /// start a separate thread.
        /// </summary>
        private void bbtnImport_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            DataTranLib.Importer exp = new DataTranLib.Importer(DatabaseHelper.DBConfig.ConString);

            exp.Import("BJTJB");

            bj_LoadData();
        }
    }
}
