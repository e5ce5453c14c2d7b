/*
 * Dialog that fills comboBox_name from sys_cz, with czmc as the text and ID as the value. On
 * confirm it stores the chosen item's trimmed value in czId and sets DialogResult true, and cancel
 * sets it false. Errors are swallowed, so with nothing selected the dialog stays open and czId
 * stays empty.
 */
using DevExpress.Xpf.Core;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Data.SqlClient;
using System.Windows.Controls.Primitives;
namespace fenriFen
{
    /// <summary>
    /// Frm_CZ_Set.xaml 的交互逻辑
    /// </summary>
    public partial class Frm_CZ_Set : DXWindow
    {
        /// <summary>
        /// Empty until a selection is confirmed; the caller reads it after the dialog returns.
        /// </summary>
        public string czId = "";
        public Frm_CZ_Set()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LoadData();
        }
        private void LoadData()
        {
            try
            {
                CameraCommands.LoadComm(comboBox_name, "sys_cz", "czmc", "ID","", "");
            }
            catch
            { }
        }

        private void regbtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                czId = ((ComboxItem)comboBox_name.SelectedItem).Value.ToString().Trim();
                this.DialogResult = true;
            }
            catch
            {}
        }

        private void cslbtn_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
