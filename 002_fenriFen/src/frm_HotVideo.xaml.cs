/*
 * Shows up to four camera previews in one window: the camera at the head of lstCamera plays in the
 * large picture box pic1, and the next three play in thumbnail slots 0 to 2 built in pnlVidoes.
 * Update puts a camera at the head of the list under the lock and then schedules ReloadVideos on
 * the UI thread. ReloadVideos restarts the large preview, then closes and reopens every thumbnail
 * through the MStationLib preview calls. A double-click on a thumbnail feeds its camera back into
 * Update, so it swaps into the large view. A one-second timer drops cameras whose Time is five
 * minutes old and hides the window when the large one expires; closing the window only hides it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Forms.Integration;

namespace fenriFen
{
    /// <summary>
    /// Frm_HotVideo.xaml 的交互逻辑
    /// </summary>
    public partial class Frm_HotVideo : Window
    {
        /// <summary>
        /// Ticks on a thread-pool thread, not the UI thread, so Timer_Tick takes the lock and
        /// reaches controls only through the dispatcher. Keeping it in a field keeps it referenced
        /// for the life of the window.
        /// </summary>
        readonly System.Threading.Timer timer;

        /// <summary>
        /// Ordered newest selection first: entry 0 plays in the large view, and entry n (n from 1
        /// to 3) plays in thumbnail slot n - 1. LoadAllSmallVideos trims it to four entries.
        /// </summary>
        public List<HotCamera> lstCamera = new List<HotCamera>();

        /// <summary>
        /// Serializes list changes between the UI thread and the timer thread. A C# lock is
        /// re-entrant, so LoadAllSmallVideos can lock again while ReloadVideos already holds it on
        /// the same thread.
        /// </summary>
        private object locker = new object();

        public Frm_HotVideo()
        {
            this.InitializeComponent();


            this.pnlVidoes.Children.Clear();
            // Creates thumbnail slots 0 to 2, one for each of the three thumbnails.
            for (int i = 0; i < 3; ++i)
                this.CreateOneDisplayer(i, "");

            // First tick after one second, then one tick every second.
            timer = new System.Threading.Timer(Timer_Tick, null, 1000, 1000);
        }

        /// <summary>
        /// 切换显示的摄像头
        /// </summary>
        /// <param name="camId"></param>
        /// <param name="camUserId"></param>
        /// <returns></returns>
        public bool Update(int camId, int camUserId, string name)
        {
            // Nothing is done when the requested camera ID is already at the head, and false is
            // returned. Example: with head ID 7, Update(7, ...) returns false and no reload
            // happens.
            if (this.lstCamera.Count <= 0 || this.lstCamera[0].ID != camId)
            {
                Log.WriteLogEntry(string.Format("Update({0}, {1})", camId, camUserId), ""); ;

                lock (locker)
                {
                    // A camera is matched by UserID here, not by ID. An existing entry keeps its
                    // preview handle and gets a fresh Time, so the timer starts its five minutes
                    // again.
                    if (this.lstCamera.Exists(c => c.UserID == camUserId))
                    {
                        var cam = this.lstCamera.Find(c => c.UserID == camUserId);
                        this.lstCamera.Remove(cam);
                        cam.Time = DateTime.Now;
                        this.lstCamera.Insert(0, cam);
                    }
                    else
                    {
                        this.lstCamera.Insert(0, new HotCamera(camId, camUserId, name));
                    }
                }
                // BeginInvoke returns at once, so true means the list changed, not that the
                // previews started.
                this.Dispatcher.BeginInvoke(new Action(() => this.ReloadVideos()));
                return true;
            }
            return false;
        }
        /// <summary>
        /// 关闭所有
        /// </summary>
        public void CloseAll()
        {
            string errMsg = "";
            // Walks from the end so RemoveAt leaves the indices still to visit unchanged. An entry
            // whose close throws is logged and stays in the list, and the loop goes on.
            for (int i = this.lstCamera.Count - 1; i >= 0; --i)
            {
                try
                {
                    if (i > 0)     //关闭小视频
                    {
                        // Entry i shows in thumbnail slot i - 1.
                        this.CloseOneSmallVideo(i - 1, this.lstCamera[i]);
                        MStationLib.CamLogout(this.lstCamera[i].UserID, out errMsg);
                    }
                    else
                    {
                        MStationLib.CamStopPreview(this.lstCamera[0].HandlerID);
                        MStationLib.CamLogout(this.lstCamera[0].UserID, out errMsg);
                    }
                    this.lstCamera.RemoveAt(i);
                }
                catch (Exception ex)
                {
                    Log.WriteLogEntry("CloseAll()", ex.Message);
                }
            }
        }

        private bool Update(HotCamera cam)
        {
            return this.Update(cam.ID, cam.UserID, cam.Name);
        }

        #region 加载监控视频

        /// <summary>
        /// Adds one slot built by CameraDisplayer and makes its panel pnl_{id} and host host_{id}
        /// visible. The slot's controls are later found by these names with the same id.
        /// </summary>
        private void CreateOneDisplayer(int id, string title)
        {
            this.pnlVidoes.Children.Add(CameraDisplayer.CreateOneDislayer(id, "", VideoBox_MouseDoubleClick));
            var pnl = UIHelper.FindOneChild<StackPanel>(this.pnlVidoes, string.Format("pnl_{0}", id));
            if (pnl != null)
                pnl.SetValue(VisibilityProperty, Visibility.Visible);

            var host = (pnl != null ? UIHelper.FindOneChild<WindowsFormsHost>(pnl, string.Format("host_{0}", id)) : null);
            var box = (host != null ? (PictureBox)host.Child : null);
            if (host != null)
                host.SetValue(VisibilityProperty, Visibility.Visible);
        }

        /// <summary>
        /// Runs on the UI thread through Update's BeginInvoke and holds the lock for the whole
        /// reload, so the timer cannot remove entries partway through.
        /// </summary>
        private void ReloadVideos()
        {
            lock (locker)
            {
                if (this.lstCamera.Count > 0)
                {
                    this.LoadLargeVideo();
                }
                this.LoadAllSmallVideos();
            }
        }

        private bool LoadLargeVideo()
        {
            // oldCam is the camera that held the large view before Update pushed newCam to the
            // front, so its large preview is stopped first.
            var newCam = this.lstCamera[0];
            var oldCam = this.lstCamera.Count > 1 ? this.lstCamera[1] : null;

            string errMsg = "";

            if (oldCam != null && oldCam.UserID >= 0 && oldCam.HandlerID >= 0)
            {
                var b = MStationLib.CamStopPreview(oldCam.HandlerID);
                Log.WriteLogEntry("LoadLargeVideo()", string.Format("CamStopPreview(oldCam.HandlerID={0})={1}, {2} ", oldCam.HandlerID, b, errMsg));
                // HandlerID becomes -1 only when the stop succeeds; on failure it keeps the old
                // handle.
                if (b) oldCam.HandlerID = -1;
                System.Threading.Thread.Sleep(1);
            }

            if (newCam.UserID >= 0)
            {
                // newCam may still be playing as a thumbnail, so that preview is stopped before
                // the camera is restarted in pic1.
                if (newCam.HandlerID >= 0)
                {
                    var b = MStationLib.CamStopPreview(newCam.HandlerID);
                    Log.WriteLogEntry("LoadLargeVideo()", string.Format("CamStopPreview(newCam.HandlerID={0})={1}, {2} ", newCam.HandlerID, b, errMsg));
                }
                var x = CHCNetSDK.NET_DVR_MakeKeyFrame(newCam.UserID, 1);
                // The preview is drawn into pic1's window handle. A negative result means failure
                // and is logged below.
                newCam.HandlerID = MStationLib.CamStartPreview(newCam.UserID, 1, 0, this.pic1.Handle, out errMsg);
                this.txtTitle.Text = newCam.Name;
            }

            if (newCam.HandlerID < 0)
            {
                Log.WriteLogEntry("LoadLargeVideo()", string.Format("出错了,cuid={0},hid={1} {2}", newCam.UserID, newCam.HandlerID, MStationLib.CamGetLastErrMsg()));
            }

            return newCam.HandlerID >= 0;
        }

        /// <summary>
        /// 2013-08-09
        /// </summary>
        /// <param name="index"></param>
        /// <param name="cam"></param>
        /// <returns></returns>
        private bool CloseOneSmallVideo(int index, HotCamera cam)
        {
            // Only a running preview is stopped. HandlerID becomes -1 on success and -2 on
            // failure, and because -2 is negative, later calls do not try to stop it again.
            // Example: handle 5 stopped successfully gives -1 and true; a failed stop gives -2 and
            // false.
            if (cam.UserID >= 0 && cam.HandlerID >= 0)
            {
                var b = MStationLib.CamStopPreview(cam.HandlerID);
                cam.HandlerID = b ? -1 : -2;
            }
            var txt = UIHelper.FindOneChild<TextBlock>(this.pnlVidoes, string.Format("txt_{0}", index));
            if (txt != null)
            {
                txt.Text = "";
            }
            var host = UIHelper.FindOneChild<WindowsFormsHost>(this.pnlVidoes, string.Format("host_{0}", index));
            if (host != null)
            {
                var box = host.Child as PictureBox;
                box.Visible = false;
            }
            Log.WriteLogEntry(string.Format("CloseOneSmallVideo({0}, {1})", index, cam.UserID), string.Format("{0}", (cam.HandlerID == -1)));
            return cam.HandlerID == -1;
        }

        private bool DisplayOneSmallVideo(int index, HotCamera cam)
        {
            var txt = UIHelper.FindOneChild<TextBlock>(this.pnlVidoes, string.Format("txt_{0}", index));

            var host = UIHelper.FindOneChild<WindowsFormsHost>(this.pnlVidoes, string.Format("host_{0}", index));

            bool result = false;
            // If host_{index} is not found, no preview is started and false is returned.
            if (host != null)
            {
                var box = host.Child as PictureBox;
                result = this.DisplayOneSmallVideo(cam, box, txt);
            }

            return result;
        }
        /// <summary>
        /// 2013-08-09
        /// </summary>
        /// <param name="cam"></param>
        /// <param name="box"></param>
        /// <param name="txt"></param>
        /// <returns></returns>
        private bool DisplayOneSmallVideo(HotCamera cam, PictureBox box, TextBlock txt)
        {
            string errMsg = "";
            // Cameras with a negative UserID get no preview, and the result then reflects their
            // existing HandlerID.
            if (cam.UserID >= 0)
            {
                //海康监控
                try
                {
                    var t0 = CHCNetSDK.NET_DVR_MakeKeyFrame(cam.UserID, 1);
                    cam.HandlerID = MStationLib.CamStartPreview(cam.UserID, 1, 1, box.Handle, out errMsg);

                    // The thumbnail caption comes from AppState.CameraInfos matched on the camera
                    // ID as text, not from cam.Name, which is used for the large title.
                    var cameraInfo = AppState.CameraInfos.Find(c => c.sxtId == cam.ID.ToString());
                    txt.Text = cameraInfo.CameraName;
                    box.Visible = true;
                }
                catch (Exception ex)
                {
                    Log.WriteLogEntry("DisplayOneSmallVideo()", ex.Message);
                    errMsg += ex.Message;
                }

                // Built after the try, so the failure report carries the handles and the library's
                // last error even when an exception was caught.
                errMsg = string.Format("UserId={0}, HandleId={1}, boxHwnd={2}, {3} {4}", cam.UserID, cam.HandlerID, box?.Handle, errMsg, MStationLib.CamGetLastErrMsg());
                if (cam.HandlerID < 0)
                {
                    Monitor.MonitorCenter(errMsg);
                }
            }
            Log.WriteLogEntry(string.Format("DisplayOneSmallVideo({0}-{1})", cam.ID, cam.UserID), string.Format("{0}", errMsg));
            return cam.HandlerID >= 0;
        }

        private void LoadAllSmallVideos()
        {
            Log.WriteLogEntry("LoadAllSmallVideos()", string.Format("count={0}", this.lstCamera.Count - 1));
            // Every thumbnail preview is stopped before any is restarted. This includes an entry
            // at index 4 that is about to be dropped, so its preview is stopped first.
            for (int i = 1; i < this.lstCamera.Count; ++i)
            {
                this.CloseOneSmallVideo(i - 1, this.lstCamera[i]);
            }

            // Keeps at most four entries: the large view plus three thumbnails. Example: five
            // entries after an insert lose the oldest, at index 4.
            if (this.lstCamera.Count > 4)
            {
                lock (locker)
                {
                    this.lstCamera.RemoveRange(4, this.lstCamera.Count - 4);
                }
            }

            // Restarts entries 1 to 3 in slots 0 to 2; the results are not checked here.
            for (int i = 1; i <= 4 && i < this.lstCamera.Count; ++i)
            {
                var result = this.DisplayOneSmallVideo(i - 1, this.lstCamera[i]);
            }
        }

        #endregion

        #region Form

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.ChangeSmallVideoSize();
        }

        private void ChangeSmallVideoSize()
        {
            // Uses ActualWidth, falls back to Width when it is NaN, and falls back to 800 (600 for
            // height) when both are NaN.
            int width = Convert.ToInt32(Double.IsNaN(this.ActualWidth) ? Double.IsNaN(this.Width) ? 800 : this.Width : this.ActualWidth);
            int height = Convert.ToInt32(Double.IsNaN(this.ActualHeight) ? Double.IsNaN(this.Height) ? 600 : this.Height : this.ActualHeight);

            // Worked example: a 1000 x 700 window gives w = 880 / 4.1 ≈ 214.6, rounded to 215, and
            // h = 600 × 0.15 − 20 = 70.
            int w = Convert.ToInt32((width - 120) / 4.1);
            int h = Convert.ToInt32((height - 100) * 0.15) - 20;

            this.ChangeSmallVideoSize(w, h);
        }

        private void ChangeSmallVideoSize(int width, int height)
        {
            Log.WriteLogEntry(string.Format("ChangeAllVideoSize({0}, {1})", width, height), "");

            // Resizes every WindowsFormsHost in the panel. A failure on one host is logged, and
            // the rest are still resized.
            var pnls = UIHelper.FindAllChild<WindowsFormsHost>(this.pnlVidoes);
            pnls.ForEach(pnl =>
            {
                try
                {
                    pnl.SetValue(System.Windows.FrameworkElement.WidthProperty, 1.0 * width);
                    pnl.SetValue(System.Windows.FrameworkElement.HeightProperty, 1.0 * height);
                }
                catch (Exception ex)
                {
                    Log.WriteLogEntry(string.Format("ChangeSmallVideoSize({0}, {1})", width, height), ex.Message);
                }
            });
        }

        #endregion

        #region 切换显示的监控

        private void VideoBox_MouseDoubleClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            int id = -1;
            // Names that are not "box_" plus a number are ignored. Thumbnail box_s shows
            // lstCamera[s + 1] (entry 0 is the large feed), so that entry is enlarged.
            if (int.TryParse((sender as PictureBox)?.Name.Replace("box_", ""), out id))
            {
                if (id >= 0 && id + 1 < this.lstCamera.Count)
                {
                    // Example: double-clicking box_1 passes lstCamera[2] to Update, which moves it
                    // to the front. The former large camera becomes entry 1 and shows in thumbnail
                    // slot 0.
                    this.Update(this.lstCamera[id + 1]);
                }
            }
        }

        /// <summary>
        /// 检查未活动超过5分钟的视频摄像头，结束掉
        /// </summary>
        /// <param name="obj"></param>
        private void Timer_Tick(object obj)
        {
            try
            {
                lock (locker)
                {
                    // Counts down to 1 so removals do not shift entries still to be checked, and
                    // entry 0 is left for the check below.
                    for (int i = this.lstCamera.Count - 1; i > 0; --i)
                    {
                        // Time is refreshed only on creation or reselection, so a camera is
                        // dropped five minutes after it was last chosen, even while it is playing.
                        if ((DateTime.Now - this.lstCamera[i].Time).TotalSeconds >= 5 * 60)       //清小视频
                        {
                            // The timer fires on a pool thread, so the thumbnail controls are
                            // reached through the dispatcher; BeginInvoke does not wait, as the UI
                            // thread may be waiting for this lock.
                            var cam = this.lstCamera[i];
                            // Copies i into locals because a for loop shares one variable, which
                            // would hold a different value by the time the delegate runs.
                            int slot = i - 1;
                            this.Dispatcher.BeginInvoke(new Func<bool>(() => this.CloseOneSmallVideo(slot, cam)));
                            this.lstCamera.RemoveAt(i);
                        }
                    }

                    if (this.lstCamera.Count > 0)       //清大视频
                    {
                        // 300 seconds is the same five-minute limit used for the thumbnails.
                        if ((DateTime.Now - this.lstCamera[0].Time).TotalSeconds >= 300)
                        {
                            bool result = MStationLib.CamStopPreview(this.lstCamera[0].HandlerID);
                            // Empties the whole list, so the next Update starts with a new camera
                            // at the head.
                            this.lstCamera.Clear();
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                this.txtTitle.Text = "";
                                this.Hide();
                            }));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("Timer_Tick()", ex.Message);
            }
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            this.ChangeSmallVideoSize();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Hides instead of closing, so the window, its list and its timer stay alive for the
            // next Update.
            this.Hide();
            e.Cancel = true;
        }

        #endregion

        #region 摄像头信息实体
        /// <summary>
        /// Time is set when the camera is created and when it is selected again. HandlerID stays -1
        /// until a preview is started, as 0 is a valid preview handle.
        /// </summary>
        public class HotCamera
        {
            public int ID { get; set; }

            public string Name { get; set; }

            public int UserID { get; set; }

            /// <summary>
            /// Set to -2 when CloseOneSmallVideo fails to stop a preview; any negative value counts
            /// as no running preview.
            /// </summary>
            public int HandlerID { get; set; }

            public DateTime Time { get; set; }

            public HotCamera(int camId, int camUserId, string name)
            {
                this.ID = camId;
                this.Name = name;
                this.UserID = camUserId;
                this.HandlerID = -1;
                this.Time = DateTime.Now;
            }
        }
        #endregion
    }
}
