/*
 * Implements the login window. When it loads, a background thread parses config.txt into AppState
 * network settings while the username dropdown is filled from User_Info.txt. Login, by button or
 * Enter, checks the inputs and probes the database, then looks the account up by name and hashed
 * password; a match copies the user, role, site and station columns into static AppState fields.
 * The account name is remembered in User_Info.txt, and whether the user's station has a drawing
 * path decides whether Init_Main or MainWindow opens before this window hides. Config and database
 * failures are written to the log rather than shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using MySql.Data.MySqlClient;

namespace fenriFen
{
    /// <summary>
    /// Frm_Login.xaml 的交互逻辑
    /// </summary>
    public partial class Frm_Login : DevExpress.Xpf.Core.DXWindow
    {
        public Frm_Login()
        {
            InitializeComponent();
        }
        private void DXWindow_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter anywhere in the window runs the same login as the button. The handler never
            // reads its sender or args, so null is passed for both.
            if (e.Key == Key.Return)
            {
                regbtn_Click(null,null);
            }
        }

        private void comboBox_username_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            try
            {
                // Picking a remembered account moves focus straight to the password box, so the
                // user can type the password and press Enter.
                passwordBox.Focus();
            }
            catch
            {

            }
        }
        /// <summary>
        /// 登录
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void regbtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {


                // Both inputs are checked after trimming, so entries of only whitespace count as
                // empty and stop the login before any database work.
                if (comboBox_username.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入登录账户！");
                    return;
                }
                if (passwordBox.Password.ToString().Trim() == "")
                {
                    CameraCommands.ShowError("请输入登录密码！");
                    return;
                }

                using (MySqlConnection conn = new MySqlConnection(DatabaseHelper.DBConfig.ConString))
                {
                    // The shared helper is probed before this connection opens. A null result, or
                    // anything other than "1", is reported as the database service not running and
                    // aborts the login.
                    if (DatabaseHelper.DBAPI.getSQLReturn("select 1")?.ToString() != "1")
                    {
                        CameraCommands.ShowError("数据库服务未启动");
                        return;
                    }
                    conn.Open();
                    // The password is matched in its MD5_JM form, so stored u_pass values must use
                    // the same hashing. The role join picks the module list: a user with no
                    // RoleID, or RoleID '0', keeps its own u_gnmk, and otherwise the role's gnmk
                    // is used. The station join supplies tz_Path, which later selects the start
                    // window.
                    MySqlCommand cmd = new MySqlCommand("select a.ID,u_name, userName, u_role,case when ifnull(a.RoleID,'0')='0' then u_gnmk else c.gnmk end as u_gnmk,u_dwd,u_cj,u_gq,u_cz, settings, b.tz_Path from users a LEFT JOIN sys_cz b ON a.u_cz = b.ID LEFT JOIN roles c ON a.RoleID = c.id where u_name = @u_name and u_pass = @u_pass", conn);
                    cmd.Parameters.AddWithValue("@u_name", comboBox_username.Text.Trim());
                    cmd.Parameters.AddWithValue("@u_pass", CameraCommands.MD5_JM(passwordBox.Password.ToString().Trim()));
                    MySqlDataReader reader = cmd.ExecuteReader();
                    if (reader.HasRows)
                    {
                        // Only the first matching row is read; any further rows with the same name
                        // and password are ignored.
                        reader.Read();

                        // Convert.ToInt32 throws if ID is not numeric. That exception reaches the
                        // outer catch, is only logged, and leaves the login window open.
                        AppState.ID = Convert.ToInt32(reader["ID"].ToString().Trim());
                        AppState.u_name = reader["u_name"].ToString().Trim();
                        AppState.userName = reader["userName"].ToString().Trim();
                        AppState.u_Role = reader["u_role"].ToString().Trim();
                        AppState.FunctionModules = reader["u_gnmk"].ToString().Trim();
                        AppState.is_login = true;
                        AppState.UnitCode = reader["u_dwd"].ToString().Trim();
                        AppState.SiteCode = reader["u_cj"].ToString().Trim();
                        AppState.DistrictCode = reader["u_gq"].ToString().Trim();
                        AppState.StationId = reader["u_cz"].ToString().Trim();
                        AppState.CAD_Path = reader["tz_Path"].ToString().Trim();
                        AppState.u_settings = reader["settings"].ToString().Trim();

                        // The account is remembered for the dropdown, and the successful login is
                        // recorded in both the text log and the database log.
                        saveUser(AppState.u_name);
                        Log.WriteLogEntry("regbtn_Click()", string.Format("用户{0}登录系统成功, settings={1}", AppState.u_name, AppState.u_settings));
                        CameraCommands.saveLog(1, "登录系统", "users", "用户登录系统成功", 0);
                    }
                    else
                    {

                        CameraCommands.ShowError("用户名或密码输入错误！");
                        return;
                    }
                    // The reader is closed before another window is created.
                    reader.Close();
                    if (AppState.is_login)
                    {
                        // An empty tz_Path switches to debug mode and opens Init_Main. A NULL from
                        // the station join also becomes an empty string through ToString. Any
                        // non-empty path starts the normal MainWindow.
                        if (AppState.CAD_Path == "" || AppState.CAD_Path == null)
                        {
                            AppState.isDebug = true;
                            Init_Main Form1 = new Init_Main();
                            Form1.Show();
                        }
                        else
                        {
                            AppState.isDebug = false;
                            Log.WriteLogEntry("regbtn_Click","启动主程序");
                            MainWindow mainWindow = new MainWindow();
                            mainWindow.Show();
                        }
                        // The login window is hidden, not closed, so it stays alive behind the
                        // window that was opened.
                        this.Hide();
                    }
                }
            }
            catch (Exception ex)
            {

                // Any failure during login, including database errors, is only logged; this path
                // shows the user no message.
                Log.WriteLogEntry("regbtn_Click()", ex.Message + "\n" + ex.StackTrace);
            }
        }
        /// <summary>
        /// 程序加载
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DXWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The config is parsed on a background thread, so the window can show while
                // getUsers fills the dropdown. As a result, the AppState network fields are set
                // some time after Loaded returns.
                Thread thread = new Thread(new ThreadStart(read));
                thread.IsBackground = true;
                thread.Start();

                //获取用户信息
                getUsers();

            }
            catch (Exception ex)
            {

                Log.WriteLogEntry("DXWindow_Loaded", ex.Message);
            }
        }
        /// <summary>
        /// 读取配置文件
        /// </summary>
        void read()
        {
            // A missing config.txt is fatal, as is an empty one below: the user is told, and the
            // process exits with code 0.
            if (File.Exists("config.txt"))
            {
                try
                {
                    #region 读取文件
                    string config = "";
                    config = System.IO.File.ReadAllText("config.txt", System.Text.Encoding.GetEncoding("UTF-8"));
                    if (config == "")
                    {
                        MessageBox.Show("读取配置文件出错。", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                        Environment.Exit(0);
                        return;
                    }
                    #endregion

                    #region 解释配置文件
                    string JC_IPs = "";
                    // Each setting is written as key=[value]; and the value is taken non-greedily
                    // up to the first "];". For example, jcIp=[a, b]; gives the entries "a" and "
                    // b", because items are not trimmed one by one. A value without commas becomes
                    // a single entry, and a missing key yields one empty string.
                    JC_IPs = Regex.Match(config, @"jcIp=\[(.*?)\];").Groups[1].Value.ToString().Trim();
                    AppState.JC_IPAdd = new List<string>();
                    if (JC_IPs.Contains(","))
                    {
                        foreach (string item in JC_IPs.Split(','))
                        {
                            AppState.JC_IPAdd.Add(item); //存储监测所IP
                        }
                    }
                    else
                        AppState.JC_IPAdd.Add(JC_IPs); //存储监测所IP

                    AppState.center = Regex.Match(config, @"center=\[(.*?)\];").Groups[1].Value.ToString().Trim();//中心IP
                    AppState.Server = Regex.Match(config, @"Server=\[(.*?)\];").Groups[1].Value.ToString().Trim(); //数据库服务器IP
                    AppState.localIP = Regex.Match(config, @"localIP=\[(.*?)\];").Groups[1].Value.ToString().Trim(); //本机IP
                    // Only Server has a fallback: an absent or blank value becomes localhost.
                    // center, localIP and cjIP stay empty strings when their keys are missing.
                    if (AppState.Server == "")
                        AppState.Server = "localhost"; //数据库服务器IP
                    try
                    {
                        AppState.SiteIp = Regex.Match(config, @"cjIP=\[(.*?)\];").Groups[1].Value.ToString().Trim();
                    }
                    catch
                    {
                        AppState.SiteIp = "";
                    }

                    #endregion
                }

                catch (Exception ex)
                {

                    // Errors after the file was read are logged, and the app keeps running with
                    // whatever fields were already set.
                    Log.WriteLogEntry("read()", ex.Message);
                }
            }
            else
            {
                MessageBox.Show("读取配置文件出错。", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                Environment.Exit(0);
            }
        }
        /// <summary>
        /// 退出登录
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cslbtn_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("是否退出登录?", "退出警告", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                this.Close();
            }
        }

        private void getUsers()
        {
            try
            {
                // The path is built from the current working directory, which is not necessarily
                // the executable's folder.
                string filename = System.IO.Directory.GetCurrentDirectory() + "\\User_Info.txt";

                if (File.Exists(filename))
                {
                    string strLine = "";
                    // Each line becomes one dropdown item, read with the system default encoding.
                    // Blank lines are added as empty items too.
                    using (StreamReader objReader = new StreamReader(filename, System.Text.Encoding.Default))
                    {
                        while ((strLine = objReader.ReadLine()) != null)
                        {
                            comboBox_username.Items.Add(strLine);
                        }
                    }
                }
                else
                {
                    // On first run an empty User_Info.txt is created, so later saveUser calls take
                    // the existing-file branch.
                    System.IO.FileInfo fileInfo = new System.IO.FileInfo(filename);
                    if (!fileInfo.Exists)
                    {
                        fileInfo.Create().Close();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("getUsers()", ex.Message);
            }
        }

        private void saveUser(string u_name)
        {
            try
            {
                string filename = System.IO.Directory.GetCurrentDirectory() + "\\User_Info.txt";

                if (File.Exists(filename))
                {
                    // When the file exists, the name is handed to write only if nothing was picked
                    // from the dropdown, meaning the account was typed in. A selected entry came
                    // from the file already.
                    if (comboBox_username.SelectedIndex == -1)
                    {
                        write m_write = new write("User_Info.txt");
                        m_write.Write(u_name);
                    }
                }
                else
                {
                    // When the file does not exist, the name is always handed to write, so the
                    // first successful account is remembered.
                    write m_write = new write("User_Info.txt");
                    m_write.Write(u_name);
                }

            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("saveUser()", ex.Message);
            }
        }
    }
}
