/*
 * Shows the files stored for one record. On load, a worker thread looks up the record's folder
 * name in the jksb_recordtest table and fills the list box with the files under .\pic\<folder>\.
 * Double-clicking an entry shows a .jpg in the viewer control or hands an .mp4 to an external
 * player. The ID given to the constructor must be set before the window loads, because the query
 * reads it.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Configuration;
using System.Diagnostics;
using System.Threading;

namespace fenriFen
{
    /// <summary>
    /// Frm_JK_Police_View.xaml 的交互逻辑
    /// </summary>
    public partial class Frm_JK_Police_View : DevExpress.Xpf.Core.DXWindow
    {
        public Frm_JK_Police_View(int ID1)
        {
            InitializeComponent();
            // Stored for LoadData, which runs only after the window's Loaded event fires.
            ID = ID1;
        }
        public int ID = 0;
        private void DXWindow_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Runs the database query and the directory scan off the UI thread; every UI change
            // inside LoadData goes through Dispatcher.Invoke.
            Thread thread = new Thread(LoadData);
            thread.Start();
        }
        void LoadData()
        {
            try
            {
                string DirName = "";
                // A null result becomes "" through ??, so a missing row and a blank DirName both
                // take the close branch below.
                DirName = (DatabaseHelper.DBAPI.getSQLReturn("select DirName from jksb_recordtest where ID = " + ID) ?? "").ToString().Trim();
                if (DirName == "")
                {
                    CameraCommands.ShowError("找不到文件内容！");
                    Dispatcher.Invoke(new Action(this.Close));
                }
                else
                {
                    // The path is relative, so it resolves against the process's current working
                    // directory.
                    var path = @".\pic\" + DirName + @"\";

                    if (Directory.Exists(path))
                    {
                        var folder = new DirectoryInfo(path);
                        var files = folder.GetFiles();
                        for (int i = 0; i < files.Length; i++)
                        {
                            // Copied into a per-iteration local so that each queued delegate adds
                            // its own file.
                            var file = files[i];
                            Dispatcher.Invoke(new Action(delegate {
                                // Each entry keeps the file name for display and the full path as
                                // the value that the double-click handler opens.
                                l_FileList.Items.Add(new ListboxItem(file.Name, file.FullName));
                            } ));
                            
                        }
                    }
                }
            }
            catch
            {
            }
        }

        private void l_FileList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (l_FileList.SelectedIndex > -1)
                {
                    // Value holds the full path stored by LoadData.
                    string f = ((ListboxItem)l_FileList.Items[l_FileList.SelectedIndex]).Value.ToString().Trim();

                    if (System.IO.File.Exists(f))
                    {
                        m_File.Visibility = System.Windows.Visibility.Visible;
                        // The extension is lowercased first, so ".JPG" also matches; any other
                        // extension leaves the viewer visible with its previous source.
                        if (System.IO.Path.GetExtension(f).ToLower() == ".jpg")
                        {
                            m_File.Source = new Uri(f);
                        }
                        if (System.IO.Path.GetExtension(f).ToLower() == ".mp4")
                        {
                            m_File.Source = null;
                            // PlayerPath is read from the application's appSettings; if that file
                            // does not exist, the shell opens the video with its default program.
                            string pathName = ConfigurationManager.AppSettings["PlayerPath"];
                            if (System.IO.File.Exists(pathName))
                            {
                                CameraCommands.RunExe(pathName,f);
                            }
                            else Process.Start(new ProcessStartInfo(f) { UseShellExecute = true });
                        }
                    }
                    else m_File.Visibility = Visibility.Collapsed;
                }
            }
            catch
            {
            }
        }
    }
}
