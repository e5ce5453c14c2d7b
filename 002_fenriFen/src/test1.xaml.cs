/*
 * Test window whose button shows the text box contents in an error dialog, then decodes a one-byte
 * array as ASCII and parses it as a hexadecimal integer.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace fenriFen
{
    public partial class test1 : Window
    {
        public test1()
        {
            InitializeComponent();
        }

        private void button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                CameraCommands.ShowError(textBox.Text);
                byte[] bytes = new byte[1] { 0x32 };
                string str1 = Encoding.ASCII.GetString(bytes);
                int num = int.Parse(Encoding.ASCII.GetString(bytes), System.Globalization.NumberStyles.HexNumber);
            }
            catch(Exception ee)
            {
                // Any exception is reported together with the entered text.
                CameraCommands.ShowError(ee.Message + " " +textBox.Text);
            }
        }
    }
}
