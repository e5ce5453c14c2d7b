/*
 * Lets the user choose which dksbb devices are linked to the camera jkId, on a drawing loaded from
 * AppState.CAD_Path. On load the drawing is opened on the UI thread, zoomed and centred. The
 * existing jk_dk_zb links are then read into l_select as object ids and their shapes are
 * highlighted yellow, along with ObjectId when it is set. Clicking a shape toggles its id in
 * l_select and its highlight. Saving deletes the camera's old links and inserts one row for each
 * selected id that maps to a device. Ids are resolved through AppState.SwitchDevices when it has
 * entries, and otherwise through dksbb queries.
 */
using DevExpress.Xpf.Core;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using vgs;

namespace fenriFen
{
    /// <summary>
    /// Frm_DXF_Gldk.xaml 的交互逻辑
    /// </summary>
    public partial class Frm_DXF_Gldk : Window
    {
        /// <summary>
        /// Object id of one extra shape to highlight on load; an empty value skips it.
        /// </summary>
        public string ObjectId = "";
        /// <summary>
        /// Camera id whose links are read and rewritten; it must be set before the window loads.
        /// </summary>
        public string jkId = "";
        /// <summary>
        /// Selected object ids: filled by getdata, toggled by clicks and written out by
        /// Button_Click_1.
        /// </summary>
        public List<string> l_select = new List<string>();
        public Frm_DXF_Gldk()
        {
            InitializeComponent();
        }

        private void DXWindow_Loaded(object sender, RoutedEventArgs e)
        {

            try
            {
                // With no file at CAD_Path nothing is loaded and l_select stays empty.
                if (System.IO.File.Exists(AppState.CAD_Path))
                {
                    BackgroundWorker bw = new BackgroundWorker();
                    bw.DoWork += new DoWorkEventHandler(qd);
                    // The worker only marshals back with Dispatcher.Invoke, because WPF controls
                    // must be used on the thread that owns them.
                    bw.RunWorkerAsync(AppState.CAD_Path);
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
                    // Zoom grows in 5% steps until the first page is at least 1080 wide; e.g.
                    // width 1000 takes two steps (1050, then 1102.5) and ends at zoom 1.1025.
                    // Wider pages are not zoomed.
                    while (k < 1080)
                    {
                        m_zoom = m_zoom * 1.05;
                        k = k * 1.05;
                        m_drawingCtrl.Zoom(m_zoom);
                    }
                    // AppState.center is converted by Convert16 and passed to getCneter with the
                    // window size.
                    m_drawingCtrl.getCneter(CameraCommands.Convert16(AppState.center), new Point(this.Width, this.Height));
                    GC.Collect();
                    // Links are read only after the drawing is open, because highlighting looks
                    // their shapes up in it.
                    getdata();
                    if (ObjectId != "")
                    {
                        Update_DK_Status_CAD(ObjectId, 1);
                    }
                }));
            }
            catch
            { }
        }

        private void getdata()
        {
            try
            {
                // Each row's dkId is a dksbb device id that must be turned into an object id.
                string sql = "select ID,jkId,dkId from jk_dk_zb where jkId = @jkId and czId = @czId";
                using (MySqlConnection mycon = new MySqlConnection(DatabaseHelper.DBConfig.ConString))
                {
                    MySqlCommand cmd = new MySqlCommand(sql, mycon);
                    cmd.Parameters.AddWithValue("@jkId", jkId);
                    cmd.Parameters.AddWithValue("@czId", AppState.StationId);
                    mycon.Open();
                    MySqlDataReader mdr = cmd.ExecuteReader();
                    if (mdr.HasRows)
                    {
                        while (mdr.Read())
                        {
                            // With cached devices, the dkId is matched against the cache for its
                            // ObjectId and unmatched ids are skipped; otherwise each dkId costs
                            // one dksbb query.
                            if (AppState.SwitchDevices.Count > 0)
                            {
                                for (int i = 0; i < AppState.SwitchDevices.Count; i++)
                                {
                                    if (AppState.SwitchDevices[i].ID == mdr["dkId"].ToString().Trim())
                                    {
                                        l_select.Add(AppState.SwitchDevices[i].ObjectId);
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                string objectId = "";
                                objectId = GetStationScalar("select objectId from dksbb where id = @key and czId = @czId", mdr["dkId"].ToString().Trim());
                                if (objectId != "")
                                    l_select.Add(objectId);
                            }
                        }
                    }
                    mdr.Close();
                    // All collected ids are highlighted in one batch once the reader is finished.
                    if (l_select.Count > 0)
                    {
                        Update_DK_Status_CAD(1);
                    }
                }
            }
            catch
            {
                // Any failure while reading links shows an error and closes the window.
                CameraCommands.ShowError("读取关联数据失败！");
                this.Close();
            }
        }
        private static string GetStationScalar(string sql, string key)
        {
            using (MySqlConnection con = new MySqlConnection(DatabaseHelper.DBConfig.ConString))
            using (MySqlCommand cmd = new MySqlCommand(sql, con))
            {
                cmd.Parameters.AddWithValue("@key", key);
                cmd.Parameters.AddWithValue("@czId", AppState.StationId);
                con.Open();
                object r = cmd.ExecuteScalar();
                return r == null ? "" : r.ToString().Trim();
            }
        }
        private void Update_DK_Status_CAD(string objectId, int status)
        {
            try
            {
                // An empty converted handle or a missing shape leaves the drawing unchanged.
                string handle = CameraCommands.Convert16(objectId);
                if (handle != "")
                {
                    ShapObject shap = null;
                    shap = m_drawingCtrl.getShape(handle);
                    if (shap != null)
                    {
                        AddSelect(shap, status);
                    }
                }
            }
            catch
            { }
        }
        /// <summary>
        /// 设置图形选中状态
        /// </summary>
        public void AddSelect(ShapObject shap, int status)
        {
            if (shap != null)
            {
                try
                {
                    // Status 1 paints the shape and every sub-shape yellow at thickness 1; any
                    // other status restores white at 0.3.
                    if (status == 1)
                    {
                        shap.Style.Stroke.Brush = Filles.Yellow;
                        shap.Style.Stroke.Thickness = 1;
                        shap.Update();

                        if (shap.SubShaps.Count > 0)
                        {
                            for (int l = 0; l < shap.SubShaps.Count; l++)
                            {
                                shap.SubShaps[l].Style.Stroke.Brush = Filles.Yellow;
                                shap.SubShaps[l].Style.Stroke.Thickness = 1;
                                shap.SubShaps[l].Update();
                            }
                        }
                    }
                    else
                    {

                        shap.Style.Stroke.Brush = Filles.White;
                        shap.Style.Stroke.Thickness = 0.3;
                        shap.Update();
                        if (shap.SubShaps.Count > 0)
                        {
                            for (int l = 0; l < shap.SubShaps.Count; l++)
                            {
                                shap.SubShaps[l].Style.Stroke.Brush = Filles.White;
                                shap.SubShaps[l].Style.Stroke.Thickness = 0.3;
                                shap.SubShaps[l].Update();
                            }
                        }
                    }
                }
                catch
                { }
            }
        }
        private void Update_DK_Status_CAD(int status)
        {
            try
            {

                // Every selected id is converted to a handle, the shapes are fetched in one
                // getShapes call, and each returned shape gets the same status.
                List<string> l_handle = new List<string>();
                for (int i = 0; i < l_select.Count; i++)
                {
                    l_handle.Add(CameraCommands.Convert16(l_select[i]));
                }
                if (l_handle.Count > 0)
                {
                    List<ShapObject> l_shap = new List<ShapObject>();
                    l_shap = m_drawingCtrl.getShapes(l_handle);
                    if (l_shap.Count > 0)
                    {
                        for (int j = 0; j < l_shap.Count; j++)
                        {
                            AddSelect(l_shap[j], status);
                        }
                    }
                }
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
                    string ID = "";
                    // jzzh turns the clicked handle back into the id form held in l_select, so
                    // clicked ids compare with loaded ids.
                    ID = CameraCommands.jzzh(result.Shap.Handle.ToString().Trim());
                    if (l_select.Count > 0)
                    {
                        // A known id is removed and unhighlighted and a new one is added and
                        // highlighted, so a second click undoes the first.
                        bool b = false;
                        for (int i = 0; i < l_select.Count; i++)
                        {
                            if (ID == l_select[i])
                            {
                                b = true;
                                break;
                            }
                        }
                        if (!b)
                        {
                            l_select.Add(ID);
                            AddSelect(result.Shap, 1);
                            
                        }
                        else
                        {
                            l_select.Remove(ID);
                            AddSelect(result.Shap, 0);
                        }
                    }
                    else
                    {
                        l_select.Add(ID);
                        AddSelect(result.Shap, 1);
                    }
                }
            }
            catch
            {

            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.Close();
            }
            catch
            { }
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            try
            {
                // An empty selection is refused, so saving cannot remove every link of the camera.
                if (l_select.Count == 0)
                {
                    CameraCommands.ShowError("请选择关联的灯！");
                    return;
                }
                List<string> l_Sql = new List<string>();
                // The delete comes first so the inserts fully replace the camera's earlier links
                // at this station.
                l_Sql.Add("delete from jk_dk_zb where jkId = " + jkId + " and czId = " + AppState.StationId + "");
                for (int i = 0; i < l_select.Count; i++)
                {
                    // Selected ids with no matching device are left out silently; with an empty
                    // cache each id is looked up in dksbb instead.
                    if (AppState.SwitchDevices.Count > 0)
                    {
                        for (int j = 0; j < AppState.SwitchDevices.Count; j++)
                        {
                            if (AppState.SwitchDevices[j].ObjectId == l_select[i])
                            {
                                l_Sql.Add("INSERT INTO jk_dk_zb (czId,jkId,dkId) values (" + AppState.StationId + "," + jkId + "," + AppState.SwitchDevices[j].ID + ")");
                                break;
                            }
                        }
                    }
                    else
                    {
                        string ID = "";
                        ID = GetStationScalar("select ID from dksbb where objectId = @key and czId = @czId", l_select[i]);
                        if (ID != "")
                            l_Sql.Add("INSERT INTO jk_dk_zb (czId,jkId,dkId) values (" + AppState.StationId + "," + jkId + "," + ID + ")");
                    }
                }
                if (l_Sql.Count > 0)
                {
                    bool b = false;
                    // The delete and the inserts go to transactionOp together; on success the
                    // window closes, otherwise it stays open for another try.
                    b = DatabaseHelper.DBAPI.transactionOp(l_Sql);
                    if (b)
                    {
                        CameraCommands.ShowWarning("保存成功！");
                        this.Close();
                    }
                    else
                    {
                        CameraCommands.ShowError("保存失败！");
                    }
                }
            }
            catch
            {
                CameraCommands.ShowError("保存失败！");
            }
        }

        private void DXWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // Errors while releasing the drawing are ignored, so closing always proceeds.
                m_drawingCtrl.Close();
                m_drawingCtrl.CurrentPage.Shaps.Clear();
                GC.Collect();
            }
            catch
            { }
        }

    }
}
