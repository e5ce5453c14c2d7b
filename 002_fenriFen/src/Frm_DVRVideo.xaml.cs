/*
 * Plays one recorded DVR file. The caller sets userId and video before the window loads, and on
 * load the SDK starts playback into the hosted PictureBox and returns a player handle. A
 * half-second DispatcherTimer copies the play position in seconds into the slider and the position
 * label. The timerEvent flag lets the slider handler tell these updates apart from user drags,
 * which seek. The play, speaker and speed buttons send MStationLib control codes to the same
 * handle, and closing the window stops playback.
 */
using DevExpress.Xpf.Core;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Data.SqlClient;
using System.Windows.Threading;

namespace fenriFen
{
    /// <summary>
    /// Frm_DVRVideo.xaml 的交互逻辑
    /// </summary>
    public partial class Frm_DVRVideo : DXWindow
    {
        /// <summary>
        /// SDK user id from a DVR login; like video, it must be set before the window loads.
        /// </summary>
        public Int32 userId = -1;
        /// <summary>
        /// 视频信息
        /// </summary>
        public DVRHelper.Video video;

        bool timerEvent = false;
        /// <summary>
        /// Player handle from DVRStartPlayVideo; a negative value means playback did not start.
        /// </summary>
        Int32 player = -1;
        /// <summary>
        /// Total length in seconds; used as the slider maximum and as the divisor for percentages.
        /// </summary>
        Int32 totalTimes = 0;
        Int32 time = 0;
        private DispatcherTimer timer;
        Point btnSpeedMouseDown;
        /// <summary>
        /// Speed factor, kept between 1/8 and 8 by doubling and halving in btnSpeed_Click.
        /// </summary>
        float speed = 1;
        public Frm_DVRVideo()
        {
            InitializeComponent();
        }

        private void DXWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The WinForms PictureBox handle gives the SDK a native window to render into.
            player = MStationLib.DVRStartPlayVideo(userId, (pic.Child as System.Windows.Forms.PictureBox).Handle, video.FileName, 0);
            // On failure no timer is created and only the title changes.
            if (player >= 0)
            {
                //播放状态；正常状态时为播放状态
                btnPlay.Content = ((char)59).ToString();
                //设置播放进度
                timer = new DispatcherTimer();
                timer.Interval = TimeSpan.FromSeconds(0.5);
                timer.Tick += new EventHandler(timer_Tick);
                totalTimes = MStationLib.DVRPlayerState(player, MStationLib.DVRStateCode.TOTAL_TIME, 0);
                sldPosition.Maximum = totalTimes;
                //播放时间
                timer.Start();
            }
            else
            {
                this.Title = "视频播放失败!";
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Escape runs the close handler, which stops the player.
                Window_Closed(sender, e);
            }
        }
        private void Window_Closed(object sender, EventArgs e)
        {
            MStationLib.DVRStopPlayVideo(player);
        }

        private void btnPlay_Click(object sender, RoutedEventArgs e)
        {
            // The button text holds the state: from "4" or "3" a click resumes and shows the
            // playing marker, and otherwise it pauses and shows "4".
            bool res = false;
            //改变播放状态
            if (btnPlay.Content.ToString() == "4" || btnPlay.Content.ToString() == "3")
            {
                btnPlay.Content = ((char)59).ToString();
                res = MStationLib.DVRPlayerControl(player, MStationLib.DVRControlCode.RESTART, 0);
            }
            else
            {
                btnPlay.Content = "4";
                res = MStationLib.DVRPlayerControl(player, MStationLib.DVRControlCode.PAUSE, 0);
            }
        }

        private void btnReverse_Click(object sender, RoutedEventArgs e)
        {
        }

        private void btnSpeaker_Click(object sender, RoutedEventArgs e)
        {
            // The speaker text holds the mute state: "X" means sound is on, so a click mutes and
            // shows "x"; any other text turns sound back on.
            if (btnSpeaker.Content.ToString() == "X")
            {
                btnSpeaker.Content = "x";
                MStationLib.DVRPlayerControl(player, MStationLib.DVRControlCode.MUTE, 0);
            }
            else
            {
                btnSpeaker.Content = "X";
                MStationLib.DVRPlayerControl(player, MStationLib.DVRControlCode.SOUND, 0);
            }

        }

        void timer_Tick(object sender, EventArgs e)
        {
            //当前时间
            time = MStationLib.DVRPlayerState(player, MStationLib.DVRStateCode.TIME, 0);
            // The flag brackets the slider update so sldPosition_ValueChanged does not send the
            // timer's own position back as a seek.
            timerEvent = true;
            sldPosition.Value = time;
            UpdatePosText(time);
            timerEvent = false;
        }

        private void sldPosition_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!timerEvent)
            {
                // The slider is in seconds; LOCATE takes the position as a percentage, as
                // UpdatePosText shows it.
                MStationLib.DVRPlayerControl(player, MStationLib.DVRControlCode.LOCATE, (int)(100.0 * e.NewValue / totalTimes));
            }
        }

        private void UpdatePosText(Int32 pos)
        {
            double persent = 100.0 * pos / totalTimes;
            // Wall-clock time is StartTime plus pos seconds; e.g. pos 90 of 600 shows
            // StartTime+00:01:30 and "15.0%".
            DateTime t = video.StartTime.AddSeconds(pos);
            lblPosText.Content = string.Format("{0} ({1}%)", t.ToString("yyyy-MM-dd HH:mm:ss"), persent.ToString("f1"));
        }

        private void btnSpeed_Click(object sender, RoutedEventArgs e)
        {
            bool res = false;
            // The y position saved on mouse-down picks the action: exactly the middle resets,
            // above it speeds up, and below it slows down.
            double y = btnSpeedMouseDown.Y;
            bool top = y == btnSpeed.Height / 2;
            bool left = !top && y < btnSpeed.Height / 2;
            bool right = !top && y > btnSpeed.Height / 2;
            //恢复
            if (top || (speed >= 8 && left) || (speed <= 0.125 && right))
            {
                // A reset also happens when asking for faster at 8x or slower at 1/8, so the steps
                // wrap back to 1x.
                res = MStationLib.DVRPlayerControl(player, MStationLib.DVRControlCode.NORMAL, 0);
                speed = 1;
            }
            else
            {
                if (speed < 8 && left)
                {
                    res = MStationLib.DVRPlayerControl(player, MStationLib.DVRControlCode.FAST, 0);
                    speed *= 2;
                }
                else if (speed > 0.125)
                {
                    res = MStationLib.DVRPlayerControl(player, MStationLib.DVRControlCode.SLOW, 0);
                    speed *= (float)0.5;
                }
            }
            string s = speed.ToString("f3");
            // Formats the factor as a label; e.g. starting at 1, three upper clicks give 8.000 and
            // "8x", and one lower click gives 0.500 and "1/2".
            btnSpeed.Content = s.Replace(".000", "x").Replace("0.500", "1/2").Replace("0.250", "1/4").Replace("0.125", "1/8");
            btnPlay.Content = ((char)59).ToString();
        }

        private void btnSpeed_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Saved here because the Click event does not carry the pointer position that
            // btnSpeed_Click needs.
            btnSpeedMouseDown = e.GetPosition(btnSpeed);
        }

        private void sldVolumn_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            Int32 volumn = Convert.ToInt32(sldVolumn.Value);
        }
    }
}
