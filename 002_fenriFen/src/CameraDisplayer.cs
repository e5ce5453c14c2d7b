using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;

namespace fenriFen
{
    /// <summary>
    /// Live view of cameras in PictureBoxes through MStationLib. Each displayed camera has its own
    /// login and preview, released by Stop.
    /// </summary>
    public class CameraDisplayer
    {
        private readonly Dictionary<string, int> userIds = new Dictionary<string, int>();
        private readonly Dictionary<string, int> previewIds = new Dictionary<string, int>();

        /// <summary>
        /// A collapsed box for one camera: StackPanel pnl_{id} holding TextBlock txt_{id} (the name)
        /// and WindowsFormsHost host_{id} whose child is PictureBox box_{id}.
        /// </summary>
        public static StackPanel CreateOneDislayer(int id, string name, System.Windows.Forms.MouseEventHandler doubleClick)
        {
            System.Windows.Forms.PictureBox box = new System.Windows.Forms.PictureBox();
            box.Name = string.Format("box_{0}", id);
            box.MouseDoubleClick += doubleClick;

            WindowsFormsHost host = new WindowsFormsHost();
            host.Name = string.Format("host_{0}", id);
            host.Child = box;
            host.Visibility = Visibility.Collapsed;

            TextBlock txt = new TextBlock();
            txt.Name = string.Format("txt_{0}", id);
            txt.Text = name;
            txt.HorizontalAlignment = HorizontalAlignment.Center;

            StackPanel pnl = new StackPanel();
            pnl.Name = string.Format("pnl_{0}", id);
            pnl.Margin = new Thickness(3);
            pnl.Visibility = Visibility.Collapsed;
            pnl.Children.Add(txt);
            pnl.Children.Add(host);
            return pnl;
        }

        /// <summary>
        /// Logs in to the camera and starts its sub stream in box. False on any failure.
        /// </summary>
        public bool Display(CameraInfo cam, System.Windows.Forms.PictureBox box)
        {
            string errMsg = "";
            try
            {
                Stop(cam);
                int userId = MStationLib.CamLogin(cam.IpAddress, Convert.ToInt32(cam.PortNo), cam.Account, cam.Password, out errMsg);
                if (userId < 0)
                {
                    Log.WriteLogEntry(string.Format("Display({0})", cam.sxtId), "CamLogin: " + errMsg);
                    return false;
                }
                userIds[cam.sxtId] = userId;
                int previewId = MStationLib.CamStartPreview(userId, 1, 1, box.Handle, out errMsg);
                if (previewId < 0)
                {
                    Log.WriteLogEntry(string.Format("Display({0})", cam.sxtId), "CamStartPreview: " + errMsg);
                    Stop(cam);
                    return false;
                }
                previewIds[cam.sxtId] = previewId;
                return true;
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry(string.Format("Display({0})", cam.sxtId), ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Stops the camera's preview and logs out; nothing happens if it is not displayed.
        /// </summary>
        public void Stop(CameraInfo cam)
        {
            string errMsg;
            int id;
            if (previewIds.TryGetValue(cam.sxtId, out id))
            {
                previewIds.Remove(cam.sxtId);
                MStationLib.CamStopPreview(id);
            }
            if (userIds.TryGetValue(cam.sxtId, out id))
            {
                userIds.Remove(cam.sxtId);
                MStationLib.CamLogout(id, out errMsg);
            }
        }

        /// <summary>
        /// Opens the camera's live-view window (Frm_Video1) and waits until it is closed.
        /// </summary>
        public void ShowRealtimeVideoWindow(int cameraId)
        {
            CameraInfo cam = AppState.CameraInfos.Find(c => c.sxtId == cameraId.ToString());
            if (cam == null) return;
            Frm_Video1 frm = new Frm_Video1();
            frm.Camera = cam;
            frm.ShowDialog();
        }
    }
}
