/*
 * Dialog for alarm disposal text: OK sets DialogResult true and Cancel false, which closes a
 * modally shown window and ends ShowDialog with that result.
 */
using DevExpress.Xpf.Core;
using System.Windows;

namespace fenriFen
{
    /// <summary>
    /// 报警处理意见：确定返回 true，文本在 textBox 中
    /// </summary>
    public partial class Dia_Dispose : DXWindow
    {
        public Dia_Dispose()
        {
            InitializeComponent();
        }

        private void okbtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void cslbtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
