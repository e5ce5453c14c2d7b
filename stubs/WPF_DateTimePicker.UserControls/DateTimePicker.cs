// Stand-in for WPF_DateTimePicker's DateTimePicker: one text box holding "yyyy-MM-dd HH:mm:ss".
using System.Windows.Controls;

namespace WPF_DateTimePicker.UserControls.DateTimePicker.View
{
    public class DateTimePicker : UserControl
    {
        readonly TextBox box = new TextBox();

        public DateTimePicker()
        {
            Content = box;
        }

        /// <summary>The text as typed or set; callers parse it with Convert.ToDateTime.</summary>
        public string DateTimeStr
        {
            get => box.Text;
            set => box.Text = value;
        }
    }
}
