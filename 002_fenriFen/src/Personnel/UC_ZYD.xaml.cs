/*
 * Code-behind for the control that displays one work order; it only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace fenriFen.Personnel
{
    /// <summary>
    /// UC_ZYD.xaml 的交互逻辑
    /// </summary>
    public partial class UC_ZYD : UserControl
    {
        public UC_ZYD()
        {
            InitializeComponent();

        }
    }
}
