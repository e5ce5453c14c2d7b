/*
 * Lets the user pick a platform from records in config.txt and copies the chosen record's settings
 * into AppState before opening the login window. Records load on a background thread and reach the
 * combo box through the dispatcher, each carrying seven settings joined by '|' that selection
 * splits apart in the same order. A missing, empty or unreadable config ends the process.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace fenriFen
{
    public partial class Frm_SelectPlat : Window
    {
        public Frm_SelectPlat()
        {
            InitializeComponent();
        }

        private void DXWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Reading the file off the UI thread keeps the window responsive, and as a background
            // thread it cannot keep the process alive.
            Thread thd = new Thread(Set);
            thd.IsBackground = true;
            thd.Start();
        }
        private void Set()
        {
            try
            {

                string _sPath = Directory.GetCurrentDirectory() + "\\config.txt";
                if (File.Exists(_sPath))
                {
                    string strAll = File.ReadAllText(_sPath, Encoding.UTF8);
                    if (strAll != "")
                    {
                        // Each record must list all eight bracketed fields in this order and end
                        // with ';', with keys matched in any case, and text outside records is
                        // ignored; for example
                        // [Plant]=[p];czIP=[h];center=[c];IsTransform=[True];localIP=[l];sjgIP=[g];FtpPort=[21];
                        // shows as Plant with value p|h|c|True|l|g|21.
                        Regex r = new Regex(@"\[(.*?)\]=\[(.*?)\];czIP=\[(.*?)\];center=\[(.*?)\];IsTransform=\[(.*?)\];localIP=\[(.*?)\];sjgIP=\[(.*?)\];FtpPort=\[(.*?)\];", RegexOptions.IgnoreCase);
                        MatchCollection mc = r.Matches(strAll);
                        foreach (Match ma in mc)
                        {
                            // The combo box belongs to the UI thread, so items are added through
                            // the dispatcher.
                            this.Dispatcher.Invoke(() =>
                            {
                                comboBox_name.Items.Add(new ComboxItem(ma.Groups[1].Value.ToString().Trim(), ma.Groups[2].Value.ToString().Trim() + "|" + ma.Groups[3].Value.ToString().Trim() + "|" + ma.Groups[4].Value.ToString().Trim() + "|" + ma.Groups[5].Value.ToString().Trim() + "|" + ma.Groups[6].Value.ToString().Trim() + "|" + ma.Groups[7].Value.ToString().Trim() + "|" + ma.Groups[8].Value.ToString().Trim()));
                            }
                         );
                        }
                    }
                    else
                    {
                        CameraCommands.ShowError("配置文件出错。");
                        Environment.Exit(0);
                    }
                }
                else
                {
                    MessageBox.Show("配置文件不存在。", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    Environment.Exit(0);
                }
            }
            catch (Exception ee)
            {
                CameraCommands.ShowError(ee.Message);
                Environment.Exit(0);
            }
        }

        private void DXWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Confirming ends the whole process, not just this window; declining cancels the
            // close.
            if (CameraCommands.ShowAsk("是否退出系统?", "系统退出警告"))
            {
                GC.Collect();
                Environment.Exit(0);
            }
            else
                e.Cancel = true;
        }

        private void comboBox_name_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (comboBox_name.SelectedIndex != -1)
                {
                    // Field values must not contain '|', because the indexes here follow the join
                    // order in Set.
                    string[] str = ((ComboxItem)comboBox_name.Items[comboBox_name.SelectedIndex]).Value.ToString().Trim().Split('|');
                    AppState.CAD_Path = str[0].ToString().Trim();
                    AppState.center = str[2].ToString().Trim();
                    AppState.FilePath = Environment.CurrentDirectory;
                    AppState.FtpPort = str[6].ToString().Trim();

                    AppState.Server = str[1].ToString().Trim();
                    AppState.localIP = str[4].ToString().Trim();
                    AppState.sjgIP = str[5].ToString().Trim();
                    // Only the text true, in any case, turns the flag on; any other value turns it
                    // off.
                    if (str[3].ToString().ToLower().Trim() == "true")
                        AppState.IsTransform = true;
                    else
                        AppState.IsTransform = false;

                    Frm_Login f = new Frm_Login();
                    f.Show();
                    // Hiding rather than closing avoids the exit prompt in the Closing handler.
                    this.Hide();
                }
            }
            catch
            {

            }
        }
    }
}
