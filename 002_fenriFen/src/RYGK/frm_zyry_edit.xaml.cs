/*
 * A WPF dialog edits one zyry record. Window_Loaded copies the fields of zy into five text boxes,
 * or blanks them when zy is null. okButton_Click checks the inputs, writes the trimmed values back
 * into the same zy object and closes with DialogResult true. The cancel button closes with false.
 * A caller can assign zy before showing the dialog and read it after a true result.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace fenriFen.RYGK
{
    /// <summary>
    /// frm_zyry_edit.xaml 的交互逻辑
    /// </summary>
    public partial class Frm_zyry_Edit : Window
    {
        public Frm_zyry_Edit()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Starts as a new instance, so the null branch in Window_Loaded runs only if a caller
        /// assigns null.
        /// </summary>
        public zyry zy = new zyry();
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (zy == null)
                {
                    // Gives okButton_Click an object to write into when none was supplied.
                    zy = new zyry();
                    t_ID.Text = "";
                    t_ryxm.Text = "";
                    t_sfzh.Text = "";
                    t_zybh.Text = "";
                    t_zy_sgz.Text = "";
                }
                else
                {
                    t_ID.Text = zy.ID;
                    t_ryxm.Text = zy.ryxm;
                    t_sfzh.Text = zy.sfzh;
                    t_zybh.Text = zy.zybh;
                    t_zy_sgz.Text = zy.zy_sgz;
                }
            }
            catch { }
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The checks run in order and stop at the first failure, showing an error and
                // focusing that box.
                if (t_ryxm.Text.Trim() == "")
                {
                    comm.ShowError("请输入人员姓名！");
                    t_ryxm.Focus();
                    return;
                }
                if (t_sfzh.Text.Trim() == "")
                {
                    comm.ShowError("请输入人员身份证号！");
                    t_sfzh.Focus();
                    return;
                }
                // Only the trimmed length is checked; for example, 17 or 19 characters are
                // rejected, and the characters themselves are not checked.
                if (t_sfzh.Text.Trim().Length != 18)
                {
                    comm.ShowError("请人员身份证号格式输入有误！");
                    t_sfzh.Focus();
                    return;
                }
                if (t_zybh.Text.Trim() == "")
                {
                    comm.ShowError("请输入人员作业证编号！");
                    t_zybh.Focus();
                    return;
                }
                if (t_zy_sgz.Text.Trim() == "")
                {
                    comm.ShowError("请输入人员上岗证编号！");
                    t_zy_sgz.Focus();
                    return;
                } 
                // zy changes only after every check passes; ID has no check and may be copied as
                // an empty string.
                zy.ID = t_ID.Text.Trim();
                zy.ryxm = t_ryxm.Text.Trim();
                zy.sfzh = t_sfzh.Text.Trim();
                zy.zybh = t_zybh.Text.Trim();
                zy.zy_sgz = t_zy_sgz.Text.Trim();
                // Setting DialogResult closes a window shown with ShowDialog; the empty catch
                // discards any exception.
                this.DialogResult = true;
            }
            catch { }
        }

        private void qxButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.DialogResult = false;
            }
            catch { }
        }
    }
}
