/*
 * Shows a running log: each Monitor.PartEvent message is appended to the rb_rz box with a
 * timestamp and scrolled into view. A five-minute timer started on Loaded clears the whole box
 * once it holds more than 500 lines, which bounds its memory.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace fenriFen
{
    /// <summary>
    /// UC_Log.xaml 的交互逻辑
    /// </summary>
    public partial class UC_Log : UserControl
    {
        private DispatcherTimer timer = new DispatcherTimer();

        public UC_Log()
        {
            InitializeComponent();
            // Each constructed instance adds its own handler to Monitor.PartEvent.
            Monitor.PartEvent += new EventHandler<MessageArgs>(OnStep);
        }

        public void OnStep(object sender, MessageArgs message)
        {
            // Invoke marshals the update onto the UI thread, because the event may be raised from
            // other threads. The call is synchronous, so the raiser waits until the line is
            // appended.
            Application.Current.Dispatcher.Invoke(new Action(delegate
            {
                rb_rz.AppendText(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message.TxtMessage + "\r\n");
                rb_rz.ScrollToEnd();
            }));
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromMinutes(5);
            timer.Tick += timer_qd_Tick;
            timer.Start();


        }

        private void timer_qd_Tick(object sender, EventArgs e)
        {
            try
            {
                Application.Current.Dispatcher.Invoke(new Action(delegate
                {
                    // The box is cleared entirely rather than trimmed. For example, at 501 lines
                    // everything goes, and at 500 nothing does.
                    if (rb_rz.LineCount > 500)
                        rb_rz.Clear();
                }));
            }
            catch { }
        }
    }

}
