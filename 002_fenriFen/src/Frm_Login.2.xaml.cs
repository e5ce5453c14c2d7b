/*
 * Logs a user in against the users table and opens the next window. On load, a background thread
 * parses config.txt into pub settings while the UI thread fills the account combo from
 * User_Info.txt. The login button, or Return, checks both fields and looks the user up by name and
 * the MD5_JM hash of the password. A match is copied into pub, the name is remembered and a login
 * log entry is written. Then Init_Main or MainWindow opens, depending on whether the user's
 * tz_Path is empty, and this window is hidden.
 */
using DevExpress.Xpf.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using MySql.Data.MySqlClient;
using System.Threading;
using System.Windows.Controls;
using DB_Con;

namespace fenriFen
{
    /// <summary>
    /// Interaction logic for Frm_Login.xaml
    /// </summary>
    public partial class Frm_Login : DXWindow
    {
        public Frm_Login()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Return anywhere in the window acts as the login button; passing null sender and args
        /// works because regbtn_Click never reads them.
        /// </summary>
        private void DXWindow_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                regbtn_Click(null, null);
            }
        }

        /// <summary>
        /// Picking a saved account moves focus to the password box so the password can be typed
        /// straight away.
        /// </summary>
        private void comboBox_username_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                passwordBox.Focus();
            }
            catch { }
        }

        private void regbtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Both fields are checked after trimming, so whitespace-only input counts as empty
                // and stops the login before any database work.
                if (comboBox_username.Text.Trim() == "")
                {
                    comm.ShowError("请输入登录账户！");
                    return;
                }
                if (passwordBox.Password.ToString().Trim() == "")
                {
                    comm.ShowError("请输入登录密码！");
                    return;
                }

                Log.log("regbtn_Click()","connenting...");
                using (MySqlConnection Conn = new MySqlConnection(DBConfig.ConString))
                {
                    // The name is escaped with MySqlHelper.EscapeString, and the password is
                    // compared as the hash from comm.MD5_JM, so u_pass must hold that same hash.
                    // u_gnmk comes from the user's own column when RoleID is null or '0',
                    // otherwise from the linked roles row. tz_Path comes from the sys_cz row named
                    // by u_cz.
                    MySqlDataReader mdr = DBAPI.GetDataReader(Conn, "select a.ID,u_name,u_role,case when ifnull(a.RoleID,'0')='0' then u_gnmk else c.gnmk end as u_gnmk,u_dwd,u_cj,u_gq,u_cz,b.tz_Path from users a LEFT JOIN sys_cz b ON a.u_cz = b.ID LEFT JOIN roles c ON a.RoleID = c.id where u_name = '" + MySqlHelper.EscapeString(comboBox_username.Text.Trim()) + "' and u_pass = '" + comm.MD5_JM(passwordBox.Password.ToString().Trim()) + "'");
                    if (mdr.HasRows)
                    {
                        // Only the first matching row is read into pub.
                        mdr.Read();
                        pub.ID = Convert.ToInt32(mdr["ID"].ToString().Trim());
                        pub.u_name = mdr["u_name"].ToString().Trim();
                        pub.u_Role = mdr["u_role"].ToString().Trim();
                        pub.u_gnmk = mdr["u_gnmk"].ToString().Trim();
                        pub.is_login = true;
                        pub.u_dwd = mdr["u_dwd"].ToString().Trim();
                        pub.u_cj = mdr["u_cj"].ToString().Trim();
                        pub.u_gq = mdr["u_gq"].ToString().Trim();
                        pub.u_cz = mdr["u_cz"].ToString().Trim();
                        pub.CAD_Path = mdr["tz_Path"].ToString().Trim();
                        // saveUser runs only after a match, so a failed login never hands a name
                        // to User_Info.txt.
                        saveUser(pub.u_name);
                        Log.log("regbtn_Click()", "saveUser() and comm.saveLog()...");
                        comm.saveLog(1, "登录系统", "users", "用户登录系统成功", 0);
                    }
                    else
                    {
                        comm.ShowError("用户名或密码输入错误！");
                        // Returning inside the using block still disposes the connection.
                        return;
                    }
                    mdr.Close();
                    if (pub.is_login)
                    {
                        // An empty or null tz_Path sets pub.isDebug and opens Init_Main; any other
                        // path opens MainWindow with isDebug false.
                        if (pub.CAD_Path == "" || pub.CAD_Path == null)
                        {
                            pub.isDebug = true;
                            Init_Main main = new Init_Main();
                            main.Show();
                        }
                        else
                        {
                            pub.isDebug = false;
                            MainWindow Main = new MainWindow();
                            Main.Show();
                        }
                        // Hide rather than Close keeps this window object alive after the next
                        // window opens.
                        this.Hide();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.log("regbtn_Click()", ex.Message);
            }
        }

        private void DXWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // read runs on a background thread so it cannot keep the process alive. It
                // overlaps getUsers, which stays on the UI thread because it adds items to the
                // combo.
                Thread td = new Thread(read);
                td.IsBackground = true;
                td.Start();
                getUsers();
            }
            catch (Exception ex)
            {
                Log.log("DXWindow_Loaded", ex.Message);
            }
        }

        private void read()
        {
            // A missing or empty config.txt shows an error and ends the process with
            // Environment.Exit(0).
            if (File.Exists("config.txt"))
            {
                try
                {
                    string str = "";
                    str = File.ReadAllText("config.txt", System.Text.Encoding.GetEncoding("UTF-8"));
                    if (str == "")
                    {
                        System.Windows.MessageBox.Show("读取配置文件出错。", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                        System.Environment.Exit(0);
                        return;
                    }
                    string jcIP = "";
                    // Each setting is written as key=[value]; and the lazy group takes everything
                    // up to the first ];. For jcIp=[a,b]; the list becomes a and b. The pieces are
                    // not trimmed, so a, b leaves a space before b. A missing key yields an empty
                    // string, and the list then holds one empty entry.
                    jcIP = Regex.Match(str, @"jcIp=\[(.*?)\];").Groups[1].Value.ToString().Trim();
                    pub.JC_IPAdd = new List<string>();
                    if (jcIP.Contains(","))
                    {
                        foreach (string address in jcIP.Split(','))
                        {
                            pub.JC_IPAdd.Add(address);
                        }
                    }
                    else
                    {
                        pub.JC_IPAdd.Add(jcIP);
                    }

                    // center, Server and localIP use the same pattern; an empty Server falls back
                    // to localhost.
                    pub.center = Regex.Match(str, @"center=\[(.*?)\];").Groups[1].Value.ToString().Trim();
                    pub.Server = Regex.Match(str, @"Server=\[(.*?)\];").Groups[1].Value.ToString().Trim();
                    pub.localIP = Regex.Match(str, @"localIP=\[(.*?)\];").Groups[1].Value.ToString().Trim();
                    if (pub.Server == "")
                        pub.Server = "localhost";

                    try
                    {
                        // A missing cjIP gives an empty string from the failed match rather than
                        // an exception.
                        pub.cjIp = Regex.Match(str, @"cjIP=\[(.*?)\];").Groups[1].Value.ToString().Trim();
                    }
                    catch
                    {
                        pub.cjIp = "";
                    }
                }
                catch (Exception ex)
                {
                    Log.log("read()", ex.Message);
                }
            }
            else
            {
                System.Windows.MessageBox.Show("读取配置文件出错。", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                System.Environment.Exit(0);
            }
        }

        private void cslbtn_Click(object sender, RoutedEventArgs e)
        {
            if (System.Windows.MessageBox.Show("是否退出登录?", "退出警告", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                this.Close();
            }
        }

        private void getUsers()
        {
            try
            {
                // The file sits in the current working directory, holds one account name per line
                // and is read with the system default encoding.
                string UserInfo_path = Directory.GetCurrentDirectory() + "\\User_Info.txt";

                if (File.Exists(UserInfo_path))
                {
                    string line = "";
                    using (StreamReader sr = new StreamReader(UserInfo_path, Encoding.Default))
                    {
                        while ((line = sr.ReadLine()) != null)
                        {
                            comboBox_username.Items.Add(line);
                        }
                    }
                }
                else
                {
                    // When the file is absent, an empty one is created and closed at once, so
                    // later existence checks find it.
                    FileInfo fileInfo = new FileInfo(UserInfo_path);
                    if (!fileInfo.Exists)
                    {
                        fileInfo.Create().Close();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.log("getUsers()", ex.Message);
            }
        }

        private void saveUser(string u_name)
        {
            try
            {
                string UserInfo_path = Directory.GetCurrentDirectory() + "\\User_Info.txt";

                if (File.Exists(UserInfo_path))
                {
                    // With the file present, the name is handed to write only when it was typed
                    // rather than picked from the combo (SelectedIndex of -1), so picked names are
                    // not passed on again.
                    if (comboBox_username.SelectedIndex == -1)
                    {
                        write WRITE = new write("User_Info.txt");
                        WRITE.log(u_name);
                    }
                }
                else
                {
                    // Without the file, the name is always handed to write.
                    write WRITE = new write("User_Info.txt");
                    WRITE.log(u_name);
                }
            }
            catch (Exception ex)
            {
                Log.log("saveUser()", ex.Message);
            }
        }
    }
}
