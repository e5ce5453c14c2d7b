/*
 * Live camera wall that shows the cameras in AppState.CameraInfos a page at a time, in a grid
 * chosen by the radio buttons. The constructor builds one displayer panel per camera; Load picks
 * the checked layout, goes to the first page and, until the control sits inside a Page, schedules
 * a delayed resize. ChangeToPage rebuilds the page buttons, resizes every video host for the grid,
 * then stops all cameras and starts only those on the chosen page. The page index is kept in
 * pnlPagination.Tag and the page size and index in pnlVidoes.Tag, which later handlers read back.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Forms.Integration;
using System.Windows.Resources;
using System.Runtime.InteropServices.ComTypes;

namespace fenriFen.norrifen
{
    /// <summary>
    /// 实时监控
    /// </summary>
    public partial class SurveillancePanel : UserControl
    {
        CameraDisplayer displayer = new CameraDisplayer();
        /// <summary>
        /// Becomes true once a size calculation finds a parent Page; while false, each Load starts
        /// the delayed resize again.
        /// </summary>
        bool initial = false;
        public SurveillancePanel()
        {
            InitializeComponent();

            int count = 0;
            // One panel is added per camera in list order; paging later selects cameras by the
            // same list positions.
            AppState.CameraInfos.ForEach(c => count += CreateOneDislayer(c) ? 1 : 0);

            UIHelper.FindAllChild<RadioButton>(pnlRadioButtons).ForEach(rb => rb.Checked += RadioButton_Checked);
        }

        /// <summary>
        /// 载入数据之后调用一次
        /// </summary>
        public void Load()
        {
            GetRowColumn(out int row, out int col);
            ChangeToPage(row, col, 0);

            if (!initial)
            {
                // Runs on a separate thread so the two-second wait does not block the UI.
                new Thread(new ThreadStart(LateInitVideoSize)).Start();
            }
        }

        /// <summary>
        /// 第一次初始化时, 部分控件还没有加载完成，此时画布大小不等于窗口大小，需要在稍后修正, 只在前2秒修正一次
        /// </summary>
        private void LateInitVideoSize()
        {
            Thread.Sleep(2000);
            try
            {
                // The resize touches WPF elements, so it is marshalled back to the UI thread
                // instead of running on this worker thread.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    ChangeAllVideoSize();
                }));
            }
            catch (Exception ex1)
            {
                Log.WriteLogEntry("LateInitVideoSize()", ex1.Message);
            }
        }

        /// <summary>
        /// 卸载数据之前调用一次
        /// </summary>
        public void Unload()
        {
            // Stops every camera, not just the current page, and clears the page buttons; the
            // video panels themselves are kept.
            AppState.CameraInfos.ForEach(c => displayer.Stop(c));
            pnlPagination.Children.Clear();
        }

        public void ChangeAllVideoSize()
        {
            GetRowColumn(out int row, out int col);
            GetVideoWidthHeight(row, col, out int width, out int height);
            ChangeAllVideoSize(width, height);
        }

        /// <summary>
        /// 视频显示区排列发生变化
        /// </summary>
        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            // The button text is the layout, columns first, such as "8x4"; the same text is the
            // fallback when the sender is not a radio button.
            string str = (sender as RadioButton)?.Content.ToString() ?? "8x4";

            GetRowColumn(str, out int row, out int col);

            // Keeps the page stored in pnlPagination.Tag when it parses; ChangeToPage clamps it,
            // since a larger grid can leave fewer pages.
            bool valid = int.TryParse(pnlPagination.Tag?.ToString(), out int pageIndex);
            ChangeToPage(row, col, valid ? pageIndex : 0);
        }

        /// <summary>
        /// 用户切换显示的页
        /// </summary>
        private void PageNumberButton_Click(object sender, RoutedEventArgs e)
        {
            // The button text is the 1-based page number, so 3 selects index 2; the "-1" fallback
            // becomes index -2, which ChangeToPage clamps to 0.
            int pageNumber = int.Parse((sender as Button)?.Content?.ToString() ?? "-1");

            GetRowColumn(out int row, out int col);
            ChangeToPage(row, col, pageNumber - 1);
        }

        /// <summary>
        /// 视频双击事件, 弹出一个新窗口显示画面
        /// </summary>
        private void VideoBox_MouseDoubleClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            int cid = 0;
            // The camera id comes from the PictureBox name, so "box_12" gives 12; names that do
            // not parse are ignored.
            if (int.TryParse((sender as System.Windows.Forms.PictureBox)?.Name.Replace("box_", ""), out cid))
            {
                bool valid = GetCurrentPageSizeAndIndex(out int pageSize, out int pageIndex);

                // Within one queued action the current page's cameras are stopped and hidden, the
                // single-camera window is opened, then the same page, read back from
                // pnlVidoes.Tag, is shown again.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    ChangeVisibleCameras(pageSize, pageIndex, false);
                    displayer.ShowRealtimeVideoWindow(cid);
                    ChangeVisibleCameras(pageSize, pageIndex, true);
                }));
            }
        }

        #region Tool

        /// <summary>
        /// 切换到某个页，进行摄像头重排序
        /// </summary>
        private void ChangeToPage(int row, int col, int pageIndex)
        {
            int size = AppState.CameraInfos.Count;
            int pageSize = row * col;
            // Ceiling division: 10 cameras on a 2x2 grid give pageSize 4 and pageCount 3.
            int pageCount = (size / pageSize) + ((size % pageSize == 0) ? 0 : 1);
            // Clamps into range: with pageCount 3, index 5 becomes 2 and -2 becomes 0.
            pageIndex = pageIndex < 0 ? 0 : pageIndex >= pageCount - 1 ? pageCount - 1 : pageIndex;//页码切换限定
            this.Cursor = Cursors.Wait;
            this.IsEnabled = false;
            RecreatePagination(pageCount, pageIndex);
            ChangeImagesLayout(row, col);
            ChangeVisibleCameras(pageSize, pageIndex, true);
            this.IsEnabled = true;
            this.Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// 切换当前显示的摄像头
        /// </summary>
        private void ChangeVisibleCameras(int pageSize, int pageIndex, bool visible)
        {
            // Records "pageSize,pageIndex", such as "4,2", for GetCurrentPageSizeAndIndex.
            pnlVidoes.Tag = string.Format("{0},{1}", pageSize, pageIndex);
            // All cameras are stopped and all panels and hosts collapsed first, so only the chosen
            // page ends up running.
            AppState.CameraInfos.ForEach(c => displayer.Stop(c));
            UIHelper.FindAllChild<StackPanel>(pnlVidoes).ForEach(pnl => pnl.Visibility = Visibility.Collapsed);
            UIHelper.FindAllChild<WindowsFormsHost>(pnlVidoes).ForEach(host => host.Visibility = Visibility.Collapsed);

            if (visible)//只显示某一部分
            {
                // Page slice by list position: pageSize 4 and index 2 take positions 8 to 11, or
                // fewer on the last page.
                List<CameraInfo> onesPage = AppState.CameraInfos.Skip(pageSize * pageIndex).Take(pageSize).ToList();
                // Each camera is started in its own queued dispatcher action, so this method
                // returns before any video starts.
                onesPage.ForEach(c => this.Dispatcher.BeginInvoke(new Action(() => ShowOneCamera(c))));
            }
        }

        private void ShowOneCamera(CameraInfo cam)
        {
            // Panel and host are found by names built from the camera's sxtId; if either is
            // missing, Display is not called for that camera.
            StackPanel pnl = UIHelper.FindOneChild<StackPanel>(pnlVidoes, string.Format("pnl_{0}", cam.sxtId));
            pnl?.SetValue(VisibilityProperty, Visibility.Visible);

            WindowsFormsHost host = pnl != null ? UIHelper.FindOneChild<WindowsFormsHost>(pnl, string.Format("host_{0}", cam.sxtId)) : null;
            System.Windows.Forms.PictureBox box = host != null ? (System.Windows.Forms.PictureBox)host.Child : null;
            host?.SetValue(VisibilityProperty, Visibility.Visible);

            bool succ = pnl != null && box != null && displayer.Display(cam, box);
        }

        bool CreateOneDislayer(CameraInfo cam)
        {
            // sxtId must parse as an integer, since int.Parse throws otherwise; the double-click
            // handler is passed in with each new panel.
            StackPanel pnl = CameraDisplayer.CreateOneDislayer(int.Parse(cam.sxtId), cam.CameraName, VideoBox_MouseDoubleClick);

            pnlVidoes.Children.Add(pnl);
            return true;
        }

        private void Title_MouseDown(object sender, MouseButtonEventArgs e)
        {
            
        }

        private void RecreatePagination(int pageCount, int pageIndex)
        {
            pnlPagination.Children.Clear();
            // Stores the clamped page index that RadioButton_Checked reads back when the layout
            // changes.
            pnlPagination.Tag = pageIndex;

            for (int i = 0; i < pageCount; i++)
            {
                Button btn = new Button();
                btn.Content = i + 1;
                btn.Foreground = new SolidColorBrush(pageIndex == i ? Colors.Red : Colors.White);
                btn.Click += PageNumberButton_Click;
                pnlPagination.Children.Add(btn);
            }
        }

        private void GetRowColumn(out int row, out int col)
        {
            string str = UIHelper.FindAllChild<RadioButton>(pnlRadioButtons).
                FirstOrDefault(btn => btn.IsChecked == true)?.Content.ToString() ?? "2x2";

            GetRowColumn(str, out row, out col);
        }

        private void GetRowColumn(string str, out int row, out int col)
        {
            //col x row
            string[] rowCol = str.Split('x');
            // The first number is the column count: "8x4" gives col 8 and row 4.
            col = int.Parse(rowCol[0]);
            row = int.Parse(rowCol[1]);
        }

        private bool GetCurrentPageSizeAndIndex(out int pageSize, out int pageIndex)
        {
            pageSize = pageIndex = 0;
            var pagination = pnlVidoes.Tag?.ToString().Split(',');
            // Returns false unless the tag holds exactly two integers; both outputs start at 0.
            return pagination.Length == 2 && int.TryParse(pagination[0], out pageSize) && int.TryParse(pagination[1], out pageIndex);
        }

        private double MinValue(params double[] values)
        {
            List<double> all = values.ToList();

            // Values of 0.1 or less are dropped, so an element not yet laid out and reporting 0
            // does not win the minimum.
            all.RemoveAll(v => v <= 0.1);

            return all.Min();
        }

        private void GetVideoWidthHeight(int row, int col, out int width, out int height)
        {
            System.Drawing.Rectangle desktopWorkingArea = System.Windows.Forms.Screen.GetWorkingArea(new System.Drawing.Point(1, 1));

            //首先适配当前窗口的大小
            int actualWidth = Convert.ToInt32(double.IsNaN(this.ActualWidth) || this.ActualWidth == 0 ? (double.IsNaN(this.Width) || this.Width == 0 ? desktopWorkingArea.Width - 320 : this.Width) : this.ActualWidth);
            int actualHeight = Convert.ToInt32(double.IsNaN(this.ActualHeight) || this.ActualWidth == 0 ? (double.IsNaN(this.Height) || this.Height == 0 ? desktopWorkingArea.Height - 300 : this.Height) : this.ActualHeight);

            Page parentPage = UIHelper.FindParent<Page>(this);

            //自适应功能要求特别整体
            if (parentPage != null)
            {
                // Inside a Page, the usable space is the smaller of the video panel's size and the
                // page's size less 20 pixels.
                var actualHorizonSpace = MinValue(pnlVidoes?.ActualWidth ?? desktopWorkingArea.Width - 320, parentPage.ActualWidth - 20);
                var actualVerticalSpace = MinValue(pnlVidoes?.ActualHeight ?? desktopWorkingArea.Height - 300, parentPage.ActualHeight - 20);
                // Each cell gets the space less a 20 pixel margin and 6 pixels per gap: 1000 wide
                // with 4 columns gives (1000-20-30)/4 = 237.5, which Convert.ToInt32 rounds to
                // 238.
                width = Convert.ToInt32((actualHorizonSpace - 20 - (col + 1) * 6) / col);
                // Same rule vertically: 700 high with 3 rows gives (700-20-24)/3 ≈ 218.67, rounded
                // to 219, then 20 less is 199.
                height = Convert.ToInt32((actualVerticalSpace - 20 - (row + 1) * 6) / row) - 20;//额外的垂直高度给button
            }
            else
            {
                width = Convert.ToInt32((actualWidth - 20 - (col + 1) * 6) / col);
                height = Convert.ToInt32((actualHeight - 20 - (row + 1) * 6) / row) - 20;//额外的垂直高度给button
            }

            // Only a size computed inside a Page counts as initialised; this is the flag Load
            // checks.
            initial = parentPage != null;

            //宽度和高度限定
            width = width >= 40 ? width : 40;
            height = height >= 30 ? height : 30;
        }

        /// <summary>
        /// 变换播放器的排列方式
        /// </summary>
        private void ChangeImagesLayout(int row, int col)
        {
            GetVideoWidthHeight(row, col, out int width, out int height);
            ChangeAllVideoSize(width, height);
        }

        private void ChangeAllVideoSize(int width, int height)
        {
            UIHelper.FindAllChild<WindowsFormsHost>(pnlVidoes).ForEach(btn =>
            {
                try
                {
                    btn.SetValue(WidthProperty, 1.0 * width);
                    btn.SetValue(HeightProperty, 1.0 * height);
                }
                catch (Exception ex1) { Log.WriteLogEntry(string.Format("ChangeAllVideoSize({0}, {1})", width, height), ex1.Message); }

            });
        }

        /// <summary>
        /// Popup placement callback that puts the popup 10 pixels inside the target's bottom-right
        /// corner, offering a vertical and then a horizontal primary axis at the same point.
        /// </summary>
        public CustomPopupPlacement[] CustomPopupPlace(Size popupSize, Size targetSize, Point offset)
        {
            Point point = new Point(targetSize.Width - popupSize.Width - 10, targetSize.Height - popupSize.Height - 10);
            CustomPopupPlacement placement = new CustomPopupPlacement(point, PopupPrimaryAxis.Vertical);
            CustomPopupPlacement placement2 = new CustomPopupPlacement(point, PopupPrimaryAxis.Horizontal);
            CustomPopupPlacement[] placements = new CustomPopupPlacement[] { placement, placement2 };
            return placements;
        }

        #endregion

        private void lstCameras_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            
        }
    }
}
