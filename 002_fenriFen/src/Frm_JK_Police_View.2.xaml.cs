/*
 * Shows the files recorded for one jksb_recordtest row. On load, a worker thread reads that row's
 * DirName and lists every file in the matching folder under .\pic into l_FileList. Each entry
 * shows the file name and keeps the full path as its Value. A double-click reads that path back
 * and shows or plays the file in m_File.
 */
using DB_Con;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.LayoutControl;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace fenriFen
{
    /// <summary>
    /// Frm_JK_Police_View.xaml 的交互逻辑
    /// </summary>
    public partial class Frm_JK_Police_View : DXWindow
    {
        /// <summary>
        /// Row ID set by the constructor; LoadData puts it straight into its query.
        /// </summary>
        public int ID = 0;
        public Frm_JK_Police_View(int ID1)
        {
            InitializeComponent();
            ID = ID1;
        }

        private void DXWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The query and the folder scan run off the UI thread, and every list change goes back
            // through Dispatcher.Invoke.
            Thread td = new Thread(new ThreadStart(LoadData));
            td.Start();
        }

        private void LoadData()
        {
            try
            {
                string DirName = "";
                DirName = DBAPI.getSQLReturn("select DirName from jksb_recordtest where ID = " + ID + "").ToString().Trim();
                // An empty DirName closes the window, since there is no folder to list.
                if (DirName == "")
                {
                    comm.ShowError("找不到文件内容！");
                    Dispatcher.Invoke(new Action(() => this.Close()));
                }
                else
                {
                    // A DirName of abc becomes .\pic\abc\, resolved against the current working
                    // directory; a missing folder leaves the list empty.
                    DirName = ".\\pic\\" + DirName + "\\";
                    if (Directory.Exists(DirName))
                    {
                        DirectoryInfo dir = new DirectoryInfo(DirName);
                        FileInfo[] subFile = dir.GetFiles();
                        foreach (FileInfo file in subFile)
                        {
                            Dispatcher.Invoke(new Action(() =>
                            {
                                l_FileList.Items.Add(new ListboxItem(file.Name, file.FullName));
                            }));
                        }
                    }
                }
            }
            catch { }
        }

        private void l_FileList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                if (l_FileList.SelectedIndex > -1)
                {
                    string FilePath = ((ListboxItem)l_FileList.Items[l_FileList.SelectedIndex]).Value.ToString().Trim();
                    if (File.Exists(FilePath))
                    {
                        m_File.Visibility = Visibility.Visible;
                        // Only .jpg and .mp4 set a new source, compared in lower case; any other
                        // extension shows m_File with whatever it held before. Video also starts
                        // playing.
                        if (System.IO.Path.GetExtension(FilePath).ToLower() == ".jpg")
                        {
                            m_File.Source = new Uri(FilePath);
                        }
                        if (System.IO.Path.GetExtension(FilePath).ToLower() == ".mp4")
                        {
                            m_File.Source = new Uri(FilePath);
                            m_File.Play();
                        }
                    }
                    else
                        m_File.Visibility = System.Windows.Visibility.Hidden;
                }
            }
            catch { }
        }
    }
}
