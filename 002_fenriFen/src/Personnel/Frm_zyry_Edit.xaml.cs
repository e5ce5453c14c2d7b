/*
 * Modal edit dialog for one person record held in Worker. On load, the name field is filled
 * through CameraCommands.LoadComm for the current station and the text boxes are copied from
 * Worker. OK validates the inputs, writes the trimmed values into that same Worker object and sets
 * DialogResult to true, so the caller reads the edited record from Worker afterwards. Cancel only
 * sets DialogResult to false and leaves Worker untouched.
 */
using System;
using System.Data.OleDb;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Xaml;
using System.Windows.Media.Media3D;
using WPF_DateTimePicker.UserControls;
namespace fenriFen.Personnel
{
    /// <summary>
    /// Frm_zyry_Edit.xaml 的交互逻辑
    /// </summary>
    public partial class Frm_zyry_Edit : Window
    {
        /// <summary>
        /// Record being edited; the caller may replace it before the window loads, and OK writes
        /// into this same instance rather than a new one.
        /// </summary>
        public DetaineeRecord Worker = new DetaineeRecord();
        public Frm_zyry_Edit()
        {
            InitializeComponent();
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Name choices load first, with an extra condition fragment limiting them to
                // AppState.StationId; any failure here or below is swallowed, leaving the fields
                // as they are.
                CameraCommands.LoadComm(t_ryxm, "rygkb", "ryxm", "ryxm", string.Format(" and (czId={0})", AppState.StationId));
                // A null Worker is treated as a new record: a fresh instance is created so OK has
                // something to write into, and every field starts empty.
                if (Worker == null)
                {
                    Worker = new DetaineeRecord();
                    t_ID.Text = "";
                    t_ryxm.Text = "";
                    t_sfzh.Text = "";
                    t_zybh.Text = "";
                    t_zy_sgz.Text = "";
                }
                else
                {
                    t_ID.Text = Worker.ID;
                    t_ryxm.Text = Worker.PersonName;
                    t_sfzh.Text = Worker.IdCardNo;
                    t_zybh.Text = Worker.DetaineeNo;
                    t_zy_sgz.Text = Worker.DetaineeSupervisor;
                }

            }
            catch
            {
            }

        }
        /// <summary>
        /// 确定
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void okButton_Click(object sender, RoutedEventArgs e)
        {

            try
            {
                // Checks run in field order and stop at the first empty or bad field, focusing it
                // so the user can correct it.
                if (t_ryxm.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入人员姓名！");
                    t_ryxm.Focus();
                    return;
                }

                // Only the trimmed length of the ID number is checked: 15 or 18 characters pass
                // whatever they contain, while 17 fails.
                if (t_sfzh.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入人员身份证号！");
                    t_sfzh.Focus();
                    return;
                }
                else if(t_sfzh.Text.Trim().Length != 18 && t_sfzh.Text.Trim().Length != 15)
                {
                    CameraCommands.ShowError("请人员身份证号格式输入有误！");
                    t_sfzh.Focus();
                    return;
                }

                if (t_zybh.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入人员作业证编号！");
                    t_zybh.Focus();
                    return;
                }

                if (t_zy_sgz.Text.Trim() == "")
                {
                    CameraCommands.ShowError("请输入人员上岗证编号！");
                    t_zy_sgz.Focus();
                    return;
                }

                // The ID is written back from its text box like the other fields, without any
                // check.
                Worker.ID = t_ID.Text.Trim();
                Worker.PersonName = t_ryxm.Text.Trim();
                Worker.IdCardNo = t_sfzh.Text.Trim();
                Worker.DetaineeNo = t_zybh.Text.Trim();
                Worker.DetaineeSupervisor = t_zy_sgz.Text.Trim();
                // Setting DialogResult closes a window opened with ShowDialog and makes that call
                // return true.
                DialogResult = true;
            }
            catch
            {
            }
        }
        /// <summary>
        /// 取消
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void qxButton_Click(object sender, RoutedEventArgs e)
        {

            try
            {
                DialogResult = false;
            }
            catch
            {
            }
        }
    }
}
