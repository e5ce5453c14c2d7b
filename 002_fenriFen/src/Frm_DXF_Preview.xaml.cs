/*
 * Shows a drawing from DXF_Path and reports the shape the user clicks. Loading follows the link
 * dialog: a BackgroundWorker marshals onto the UI thread, opens the file, zooms until the first
 * page is at least 1080 wide and centres on AppState.center. A left click hit-tests the canvas,
 * keeps the shape handle in ObjectId and passes the jzzh-converted id to the SetTextHandler given
 * to the constructor.
 */
using DevExpress.Xpf.Core;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using vgs;

namespace fenriFen
{
    /// <summary>
    /// Frm_DXF_Preview.xaml 的交互逻辑
    /// </summary>
    public partial class Frm_DXF_Preview : DXWindow
    {
        public string ObjectId = "";
        /// <summary>
        /// Callback that receives the converted id of each clicked shape.
        /// </summary>
        SetTextHandler m_setVisible;
        /// <summary>
        /// Must be set before the window loads; an empty path or a missing file leaves the canvas
        /// blank.
        /// </summary>
        public string DXF_Path = "";
        public Frm_DXF_Preview(SetTextHandler setText)
        {
            InitializeComponent();
            m_setVisible = setText;
        }

        private void DXWindow_Loaded(object sender, RoutedEventArgs e)
        {

            try
            {
                if (DXF_Path != "")
                {
                    if (System.IO.File.Exists(DXF_Path))
                    {
                        BackgroundWorker bw = new BackgroundWorker();
                        bw.DoWork += new DoWorkEventHandler(qd);
                        bw.RunWorkerAsync(DXF_Path);
                    }
                }
            }
            catch
            { }
        }

        private void qd(object sender, DoWorkEventArgs e)
        {
            try
            {
                this.Dispatcher.Invoke((Action)(() =>
                {
                    m_drawingCtrl.Open(e.Argument.ToString().Trim());
                    double m_zoom = 1;
                    double k = m_drawingCtrl.Document.Pages[0].PageSize.Width;
                    while (k < 1080)
                    {
                        m_zoom = m_zoom * 1.05;
                        k = k * 1.05;
                        m_drawingCtrl.Zoom(m_zoom);
                    }
                    m_drawingCtrl.getCneter(CameraCommands.Convert16(AppState.center), new Point(this.Width, this.Height));
                    GC.Collect();
                }));
            }
            catch
            { }
        }
        private void DXWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // Errors while releasing the drawing are ignored so the window still closes.
                m_drawingCtrl.Close();
                m_drawingCtrl.CurrentPage.Shaps.Clear();
                GC.Collect();
            }
            catch
            { }
        }

        private void m_drawingCtrl_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var canvas = sender as DrawingCtrl;
                //返回鼠标事件是在哪个CAD对象上面发生的

                Point PointWhenMouseDown = canvas.GetCanvasPosition(e);

                VgsHitTestResult result = canvas.HitTest(PointWhenMouseDown);
                if (result.Shap != null)
                {
                    // ObjectId keeps the raw handle, while the callback receives the
                    // jzzh-converted value; clicks off any shape change nothing.
                    ObjectId = result.Shap.Handle.ToString().Trim();
                    if (ObjectId != "")
                    {
                        m_setVisible(CameraCommands.jzzh(ObjectId));
                    }
                }
            }
            catch
            {

            }
        }

    }
}
