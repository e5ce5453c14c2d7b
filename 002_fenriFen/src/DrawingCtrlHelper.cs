/*
 * Turns a left click on the drawing canvas into a popup of tabs describing the equipment bound to
 * the clicked shape. The constructor fills four lookup lists once: jcsbb devices, ktsbb devices,
 * cameras and infrared cameras, each tagged with the ObjectId string of its shape.
 * MouseLeftButtonDown hit-tests the click, turns the shape handle into an id and matches it
 * against every list. It then builds tabs: a text summary plus a seven-day chart per jcsbb device,
 * a record grid for a camera, a chart for an infrared camera, and a state line with an on/off
 * button for a ktsbb device. That button's handler sends a command over the first connection in
 * AppState.l_tcp_ktsb.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using DevExpress.Xpf.Charts;
using MySql.Data.MySqlClient;
using System.Data;

namespace fenriFen
{
    public class DrawingCtrlHelper
    {
        MainWindow mwnd;
        vgs.DrawingCtrl ctrl;
        Popup pop;

        /// <summary>
        /// Lookup lists filled in the constructor and only read afterwards; each entry's ObjectId
        /// is compared, trimmed, with the decimal form of a clicked shape's handle.
        /// </summary>
        List<ObjectInfo> lstJCSB = new List<ObjectInfo>();
        List<ObjectInfo> lstKTSB = new List<ObjectInfo>();
        List<ObjectInfo> lstCameras = new List<ObjectInfo>();
        List<ObjectInfo> lstIRCameras = new List<ObjectInfo>();
        int time = 0;

        public DrawingCtrlHelper(MainWindow mwnd, vgs.DrawingCtrl ctrl, Popup pop)
        {
            this.mwnd = mwnd;
            this.ctrl = ctrl;
            this.pop = pop;

            // An empty or null sxtId gives the camera ID -1; a non-numeric one makes Convert throw
            // out of the constructor.
            AppState.CameraInfos.ForEach(c => lstCameras.Add(new ObjectInfo(string.IsNullOrEmpty(c.sxtId) ? -1 : Convert.ToInt32(c.sxtId), c.CameraName, c.ObjectId)));
            AppState.l_IRNetCam.ForEach(c => lstIRCameras.Add(new ObjectInfo(c.ID, c.dev.devname, c.ObjectId)));

            // Keeps only jcsbb rows of the current station whose device type is '传感器', ordered by
            // yxj descending, so higher yxj devices come first in lstJCSB and therefore get the
            // earlier chart tabs.
            var sql = "select a.ID, a.sbmc, a.wzmc, a.ObjectId, c.csmc" +
                "\r\n    from jcsbb a INNER JOIN whb_sb b ON a.sbId = b.ID  LEFT JOIN v_whb_cslx c ON a.sbId = c.sbId " +
                string.Format("where b.lx = '传感器' and a.czId ='{0}' order by a.yxj desc", AppState.StationId);
            DatabaseHelper.DBAPI.QueryEach(sql, sr => lstJCSB.Add(new ObjectInfo(Convert.ToInt32(sr["ID"].ToString()), sr["sbmc"].ToString(), sr["ObjectId"].ToString())));

            // Loads every ktsbb row, with no station filter.
            var sqlKT = "select id, sbmc, ObjectId, tdh, fzh from ktsbb";
            // ExData packs tdh and fzh as "tdh,fzh", e.g. tdh 3 and fzh 1 give "3,1";
            // CreateOneTabitem_KTSB splits it back and uses tdh as the address and as the button
            // name suffix.
            DatabaseHelper.DBAPI.QueryEach(sqlKT, sr => lstKTSB.Add(new ObjectInfo(Convert.ToInt32(sr["ID"].ToString()), sr["sbmc"].ToString(), sr["ObjectId"].ToString(), string.Format("{0},{1}", sr["tdh"], sr["fzh"]))));
        }

        public void MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var point = ctrl.GetCanvasPosition(e);
                var tab = pop.Child as TabControl;
                // GetObjectId returns -1 both when no shape is hit and when the hit test fails, so
                // both cases take the else branch.
                var objId = GetObjectId(point);

                if (objId > 0)
                {
                    // Closing and clearing first drops the tabs of an earlier click so they don't
                    // mix with this shape's tabs.
                    if (pop.IsOpen)
                    {
                        pop.IsOpen = false;
                        tab.Items.Clear();
                    }

                    var sb = new System.Text.StringBuilder();

                    var list = new List<ObjectInfo>();
                    // Matching is by string: objId is the decimal value of the hexadecimal shape
                    // handle, so a stored ObjectId "26" matches handle "1A". FindAll keeps every
                    // jcsbb device on the shape; they share one text tab and each gets its own
                    // chart tab.
                    list.AddRange(lstJCSB.FindAll(o => o.ObjectId.Trim() == objId.ToString().Trim()));

                    if (list.Count > 0)
                    {
                        BuildOneJCSB_Text(list, sb);
                        CreateOneTabItem_Text(tab, "监测设备", sb.ToString());
                        list.ForEach(o => CreateOneTabItem_JCSB_Chart(tab, o));
                    }

                    // Find takes only the first camera and the first infrared camera bound to the
                    // shape.
                    var cam = lstCameras.Find(c => c.ObjectId.Trim() == objId.ToString().Trim());
                    if (cam != null) CreateOneTabItem_Camera(tab, cam);
                    var ir = lstIRCameras.Find(c => c.ObjectId.Trim() == objId.ToString().Trim());
                    if (ir != null) CreateOneTabItem_IRCamera(tab, ir);

                    if (lstKTSB.Exists(k => k.ObjectId.Trim() == objId.ToString().Trim()))
                    {
                        // Only the first ktsbb device on the shape gets a tab.
                        var kt = lstKTSB.Find(k => k.ObjectId.Trim() == objId.ToString().Trim());
                        CreateOneTabitem_KTSB(tab, "空调设备", kt);
                    }

                    // Selects the first tab, or nothing when no tab was built.
                    tab.SelectedIndex = tab.Items.Count > 0 ? 0 : -1;
                    // Height depends only on the jcsbb text. An empty builder splits into 1 part
                    // and one single-parameter line "x\r\n" splits into 2, so both give 120. Two
                    // lines, or one two-parameter line that contains "\t\n", give 3 or more parts
                    // and 220.
                    pop.Height = sb.ToString().Split('\n').Length <= 2 ? 120 : 220;
                    // The popup opens only when at least one tab was built, so a shape with no
                    // bound equipment shows nothing.
                    pop.IsOpen = tab.Items.Count > 0;
                }
                else
                {
                    pop.IsOpen = false;
                    tab.Items.Clear();
                    // A click on empty canvas closes the popup and beeps at 220 Hz for 200 ms.
                    Console.Beep(220, 200);
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one thrown while building a tab, is logged here and
                // does not reach WPF. When it happens the popup is not opened for that click.
                Log.WriteLogEntry("MouseLeftButtonUp()", ex.Message + ex.StackTrace);
            }

        }

        private void CreateOneTabItem_JCSB_Chart(TabControl tab, ObjectInfo info)
        {
            var tabItem = new TabItem() { Header = info.Name };
            var chart = new ChartControl { Margin = new Thickness(10) };
            chart.Legend = new Legend() { HorizontalPosition = HorizontalPosition.RightOutside, VerticalPosition = VerticalPosition.Top };

            // The diagram is created here so the cast below yields the same XYDiagram2D instance,
            // which the chart routine then fills.
            chart.Diagram = new XYDiagram2D();
            tabItem.Content = chart;
            tab.Items.Add(tabItem);

            var xyDiagram = chart.Diagram as DevExpress.Xpf.Charts.XYDiagram2D;
            int JCSBID = info.ID;
            DateTime beginTime, endTime;
            beginTime = DateTime.Now;
            beginTime = beginTime.AddDays(-7);
            endTime = DateTime.Now;
            // The window runs from midnight seven days back to now; a click at 14:30 on the 10th
            // charts from 00:00 on the 3rd up to 14:30 on the 10th.
            Charts_comm.DisplayJCSBChart2D(xyDiagram, JCSBID, beginTime.Date, endTime);
        }

        private void CreateOneTabItem_Text(TabControl tab, string head, string text)
        {
            var tabItem = new TabItem() { Header = head };
            var tb = new TextBlock() { Text = text };

            tabItem.Content = tb;
            tab.Items.Add(tabItem);
        }

        /// <summary>
        /// Reads one jcsb_recordtest row for the device and formats its values; GROUP_CONCAT turns
        /// the device's parameter names and alarm maxima into comma lists, which are split again
        /// below.
        /// </summary>
        private void BuildOneJCSB_Text(ObjectInfo info, System.Text.StringBuilder sb)
        {
            string txt = "";

            string sql = string.Format(
                "select a.ID, a.TestTime, a.jcsbId, a.ViewStatus, a.TestTypeId, a.PoliceRankID, a.DisposeStatus, a.bz, a.czId, a.IsSend, a.sz1, a.MAX_sz1, a.MIN_sz1, a.sz2, a.MAX_sz2, a.MIN_sz2, a.PoliceDetails, " +
                    "\r\n\t\tb.sbId, b.sbmc, " +
                    "\r\n\t\tGROUP_CONCAT(DISTINCT d.csmc  ORDER BY d.id SEPARATOR ',') csmc, " +
                    "\r\n    GROUP_CONCAT(DISTINCT e.`MaxValue` ORDER BY e.id SEPARATOR ',') BJMaxValue " +
                    "\r\n    from jcsbb b " +
                    "\r\n    inner join jcsb_recordtest a ON a.jcsbId = b.id " +
                    "\r\n\t\tleft join whb_sb c on b.sbId = c.id" +
                    "\r\n\t\tleft join whb_cslx d on d.sbId = c.id" +
                    "\r\n\t\tleft join bjtjb e on e.cslxId = d.ID" +
                    "\r\n    where b.id={0} and b.czId={1}" +
                    "\r\n\t\tgroup by a.ID, a.TestTime, a.jcsbId, a.ViewStatus, a.TestTypeId, a.PoliceRankID, a.DisposeStatus, a.bz, a.czId, a.IsSend, a.sz1, a.MAX_sz1, a.MIN_sz1, a.sz2, a.MAX_sz2, a.MIN_sz2, a.PoliceDetails, " +
                    "\r\n\t\tb.sbId, b.sbmc" +
                    "\r\n\t\torder by a.TestTime limit 1", info.ID, AppState.StationId);

            int cnt = DatabaseHelper.DBAPI.QueryEach(sql, sr =>
            {
                try
                {
                    // PoliceRankID above 1 prints '是' for the alarm flag, and 0 or 1 prints '否'.
                    int rank = Convert.ToInt32(sr["PoliceRankID"].ToString());
                    // The two-parameter form needs commas in both csmc and BJMaxValue; otherwise
                    // the row is printed with sz1 only. Only the first two list entries are used.
                    if (sr["csmc"].ToString().Contains(",") && sr["BJMaxValue"].ToString().Contains(","))
                    {
                        string[] mc = sr["csmc"].ToString().Split(',');
                        string[] bj = sr["BJMaxValue"].ToString().Split(',');
                        txt = string.Format("{0}: {1}, 是否报警: {2} 最小: {3}, 最大: {4}, 门限值:{5}; \t\n", mc[0], sr["sz1"], rank > 1 ? "是" : "否", sr["MIN_sz1"], sr["MAX_sz1"], bj[0]);
                        txt += string.Format("{0}: {1}, 是否报警: {2} 最小: {3}, 最大: {4}, 门限值:{5}. \t\n {6}", mc[1], sr["sz2"], rank > 1 ? "是" : "否", sr["MIN_sz2"], sr["MAX_sz2"], bj[1], sr["PoliceDetails"]);
                    }
                    else
                    {
                        txt = string.Format("{0}: {1}, 是否报警: {2} 最小: {3}, 最大: {4}, 门限值:{5}, {6}", sr["csmc"], sr["sz1"], rank > 1 ? "是" : "否", sr["MIN_sz1"], sr["MAX_sz1"], sr["BJMaxValue"], sr["PoliceDetails"]);
                    }

                    sb.AppendLine(txt);
                }
                catch (Exception ex)
                {
                    // A formatting failure is logged and that row adds no line to sb.
                    Log.WriteLogEntry("CreateOneTabItem_JCSB_Text()", ex.Message);
                }
            }
            );
        }

        /// <summary>
        /// Measured values come from the cached AppState.dictJCTestData record of each device. The
        /// query only supplies the parameter names, units (csdw) and alarm thresholds, as comma
        /// lists in matching order.
        /// </summary>
        private void BuildOneJCSB_Text(List<ObjectInfo> list, System.Text.StringBuilder sb)
        {
            // Shared by all iterations, but every branch assigns it before appending, so one
            // device's text never carries into the next.
            string txt = "";

            list.ForEach(info =>
            {
                try
                {
                    string sql = string.Format("select a.Id, a.sbId, a.sbmc, " +
                    "\r\n        GROUP_CONCAT(DISTINCT c.csmc  ORDER BY c.id SEPARATOR ',') csmc, " +
                    "\r\n    GROUP_CONCAT(DISTINCT c.csdw  ORDER BY c.id SEPARATOR ',') csdw, " +
                    "\r\n    GROUP_CONCAT(DISTINCT d.`MaxValue` ORDER BY d.id SEPARATOR ',') BJMaxValue" +
                    "\r\n            from jcsbb a" +
                    "\r\n        left join whb_sb b on a.sbId = b.id" +
                    "\r\n        left join whb_cslx c on c.sbId = b.id" +
                    "\r\n        left join bjtjb d on d.cslxId = c.ID" +
                    "\r\n    where a.id ={0} and a.czId = {1}" +
                    "\r\n        group by a.ID, a.sbId, a.sbmc", info.ID, AppState.StationId);

                    // A device with no cached record gets only "name: " and runs no query.
                    if (AppState.dictJCTestData.ContainsKey(info.ID))
                    {
                        JC_TestRecord rec = AppState.dictJCTestData[info.ID];
                        // rank decides the detail level below: above 1 adds alarm level, min, max,
                        // threshold and details; otherwise only value and unit are shown.
                        int rank = Convert.ToInt32(rec.PoliceRankID);

                        int cnt = DatabaseHelper.DBAPI.QueryEach(sql, sr =>
                        {
                            try
                            {
                                // Two parameters are assumed when both the name list and the
                                // threshold list contain commas. The unit list is indexed in the
                                // same way, at positions 0 and 1.
                                if (sr["csmc"].ToString().Contains(",") && sr["BJMaxValue"].ToString().Contains(","))
                                {
                                    string[] mc = sr["csmc"].ToString().Split(',');
                                    string[] bj = sr["BJMaxValue"].ToString().Split(',');
                                    string[] dw = sr["csdw"].ToString().Split(',');

                                    if (rank > 1)
                                    {
                                        txt = string.Format("{0}: {1} {2}, 报警等级{3}, 最小: {4}, 最大: {5}, 门限值:{6}; \t\n", mc[0], rec.sz1, dw[0], rank, rec.MIN_sz1, rec.MAX_sz1, bj[0]);
                                        txt += string.Format("{0}: {1} {2}, 报警等级{3}, 最小: {4}, 最大: {5}, 门限值:{6}. \t\n {7}", mc[1], rec.sz2, dw[1], rank, rec.MIN_sz2, rec.MAX_sz2, bj[1], rec.PoliceDetails);
                                    }
                                    else
                                    {
                                        txt = string.Format("{0}: {1} {2}\t\n", mc[0], rec.sz1, dw[0]);
                                        txt += string.Format("{0}: {1} {2}", mc[1], rec.sz2, dw[1]);
                                    }
                                }
                                else
                                {
                                    // With one parameter the raw concatenated columns are printed
                                    // as they are.
                                    if (rank > 1)
                                    {
                                        txt = string.Format("{0}: {1} {2}, 是否报警: {3} 最小: {4}, 最大: {5}, 门限值:{6}, {7}", sr["csmc"], rec.sz1, sr["csdw"], rank > 1 ? "是" : "否", rec.MIN_sz1, rec.MAX_sz1, sr["BJMaxValue"], rec.PoliceDetails);
                                    }
                                    else
                                    {
                                        txt = string.Format("{0}: {1} {2}", sr["csmc"], rec.sz1, sr["csdw"]);
                                    }
                                }
                                sb.AppendLine(txt);
                            }
                            catch (Exception ex)
                            {
                                // A failure on one row is logged and skips only that row's line.
                                // The outer catch works per device, so the remaining devices are
                                // still processed.
                                Log.WriteLogEntry("CreateOneTabItem_JCSB_Text() loop1", ex.Message);
                            }
                        }
                        );
                    }
                    else
                    {
                        sb.AppendLine(string.Format("{0}: ", info.Name));
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteLogEntry("CreateOneTabItem_JCSB_Text()", ex.Message);
                }
            });
        }

        /// <summary>
        /// Builds the air-conditioner tab. ChannelStates[baddr].IsOn is a nullable bool. When it is
        /// null, the label and button are empty. When it is true, the label shows "开" and the
        /// button offers "关"; when false, the reverse. The button name carries the address (tdh) as
        /// "btnKT_&lt;tdh&gt;", which btnKT_Click parses back.
        /// </summary>
        private void CreateOneTabitem_KTSB(TabControl tab, string head, ObjectInfo kt)
        {
            var tabItem = new TabItem() { Header = head };
            var sl = new StackPanel();
            var tb = new TextBlock();
            // ExData is "tdh,fzh" from the constructor; dz[0] is the address and dz[1] the group
            // number.
            var dz = kt.ExData.Split(',');
            var btn = new Button() { Name = string.Format("btnKT_{0}", dz[0]), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Width = 60, Margin = new Thickness(5) };

            if (dz.Length >= 2)
            {
                // A non-numeric tdh makes Convert throw. MouseLeftButtonDown catches and logs it,
                // and the handler below is never attached.
                int baddr = Convert.ToInt32(dz[0]);
                var on = AppState.ChannelStates.ContainsKey(baddr) ? AppState.ChannelStates[baddr].IsOn : null;
                string zt = on == null ? "" : (on == true ? "开" : "关");
                tb.Text = string.Format("{0}: {1}, 分组号: {2}", kt.Name, zt, dz[1]);
                btn.Content = on == null ? "" : (on == true ? "关" : "开");
                // PreviewMouseDown fires when the button is pressed. The handler only reads the
                // button's Content, so an unknown state (empty Content) is treated the same as
                // '开'.
                btn.AddHandler(Button.PreviewMouseDownEvent, new RoutedEventHandler(btnKT_Click));
            }
            else
            {
                tb.Text = string.Format("{0}: -, 分组号: {1}", kt.Name, dz[1]);
                btn.Content = "-";
                btn.IsEnabled = false;
            }

            sl.Children.Add(tb);
            sl.Children.Add(btn);

            tabItem.Content = sl;
            tab.Items.Add(tabItem);
        }

        /// <summary>
        /// Lists the ten newest jksb_recordtest rows, by id descending, for the jksbb rows with
        /// this camera's ObjectId. PoliceRankID 0, 1 and 2 are mapped to labels and any other value
        /// is blank. AutoGenerateColumns turns the SQL aliases into grid headers.
        /// </summary>
        private void CreateOneTabItem_Camera(TabControl tab, ObjectInfo info)
        {
            var tabItem = new TabItem() { Header = info.Name };
            var dg = new DataGrid { AutoGenerateColumns = true, Background = new SolidColorBrush(System.Windows.Media.Colors.Transparent) };
            var sql = "select DATE_FORMAT(a.TestTime,'%Y-%m-%d %H:%i:%s') 时间,\r\n    case when a.PoliceRankID = 0 then '正常'\r\n    when a.PoliceRankID = 1 then '预警'\r\n    when a.PoliceRankID = 2 then '报警'\r\n    else '' end 等级,\r\n    case when a.viewstatus = 1 then '是' else '否' end 已查看, \r\n    case when a.DisposeStatus = 1 then '是' else '否' end 已处理,\r\n    a.PoliceDetails 详细\t\r\n    from jksb_recordtest a\r\n\tinner join jksbb b on a.jcsbid = b.id\r\n    where b.ObjectId='{0}'\r\n    order by a.id desc\r\n    limit 10";
            dg.ItemsSource = DatabaseHelper.DBAPI.Query(string.Format(sql, info.ObjectId)).DefaultView;
            tabItem.Content = dg;
            tab.Items.Add(tabItem);
        }

        /// <summary>
        /// Same layout and seven-day window as the jcsbb chart, but DisplayJKSBChart2D is called
        /// with the infrared camera's ID.
        /// </summary>
        private void CreateOneTabItem_IRCamera(TabControl tab, ObjectInfo info)
        {
            var tabItem = new TabItem() { Header = info.Name };
            var chart = new ChartControl { Margin = new Thickness(10) };
            chart.Legend = new Legend() { HorizontalPosition = HorizontalPosition.RightOutside, VerticalPosition = VerticalPosition.Top };

            chart.Diagram = new XYDiagram2D();
            tabItem.Content = chart;
            tab.Items.Add(tabItem);

            var xyDiagram = chart.Diagram as DevExpress.Xpf.Charts.XYDiagram2D;
            int JCSBID = info.ID;
            DateTime beginTime, endTime;
            beginTime = DateTime.Now;
            beginTime = beginTime.AddDays(-7);
            endTime = DateTime.Now;
            Charts_comm.DisplayJKSBChart2D(xyDiagram, JCSBID, beginTime.Date, endTime);
        }

        private int GetObjectId(Point point)
        {
            int objId;
            try
            {
                var r = ctrl.HitTest(point);
                // The handle is parsed as hexadecimal, e.g. "1A" gives 26 and "FF" gives 255. With
                // no shape the result is -1; a failed hit test or parse is logged and also returns
                // -1.
                objId = r.Shap == null ? -1 : Convert.ToInt32(r.Shap.Handle, 16);
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("DrawingCtrlHelper.GetObjectId()", ex.Message);
                return -1;
            }
            return objId;
        }

        /// <summary>
        /// Ten newest jcsb_recordtest rows for the shape, labelled for a grid. The rank mapping
        /// differs from the jksb queries: 1 is '正常', 3 and above '报警', and 0 or 2 are blank.
        /// </summary>
        private DataTable GetJCSBHistory(int objId)
        {
            var sqlJCSBJS = "\tselect DATE_FORMAT(a.TestTime,'%Y-%m-%d %H:%i:%s') 时间," +
                "\r\n    b.sbmc 设备名称,\r\n    case when a.PoliceRankID = 1 then '正常'\r\n    when a.PoliceRankID >= 3 then '报警'\r\n    else '' end 等级,\r\n    case when a.viewstatus = 1 then '是' else '否' end 已查看, \r\n    case when a.DisposeStatus = 1 then '是' else '否' end 已处理,\r\n\ta.sz1 数1平均, a.MAX_sz1 数1最大, a.MIN_sz1 数1最小,\r\n    a.sz2 数2平均, a.MAX_sz2 数2最大, a.MIN_sz2 数2最小,\r\n    a.PoliceDetails 详细\t\r\n    from jcsb_recordtest a\r\n\tinner join jcsbb b on a.jcsbid = b.id\r\n    where b.ObjectId='{0}'\r\n    order by a.id desc\r\n    limit 10 ";
            return DatabaseHelper.DBAPI.Query(string.Format(sqlJCSBJS, objId));
        }

        /// <summary>
        /// Like the jcsb history, but it reads avg, max and min and uses the 0/1/2 rank labels of
        /// the camera grid.
        /// </summary>
        private DataTable GetJKSBHistory(int objId)
        {
            var sqlJKSBJS = "\tselect DATE_FORMAT(a.TestTime,'%Y-%m-%d %H:%i:%s') 时间,\r\n    case when a.PoliceRankID = 0 then '正常'\r\n    when a.PoliceRankID = 1 then '预警'\r\n    when a.PoliceRankID = 2 then '报警'\r\n    else '' end 等级,\r\n    case when a.viewstatus = 1 then '是' else '否' end 已查看, \r\n    case when a.DisposeStatus = 1 then '是' else '否' end 已处理,\r\n\ta.avg 平均, a.max 最大, a.min 最小,\r\n    a.PoliceDetails 详细\t\r\n    from jksb_recordtest a\r\n\tinner join jksbb b on a.jcsbid = b.id\r\n    where b.ObjectId='{0}'\r\n    order by a.id desc\r\n    limit 10";
            return DatabaseHelper.DBAPI.Query(string.Format(sqlJKSBJS, objId));
        }

        private void btnKT_Click(object sender, RoutedEventArgs e)
        {
            int baddr = -1;
            // The address comes back from the name set in CreateOneTabitem_KTSB, e.g. "btnKT_3"
            // gives 3. The handler is attached only after tdh passed Convert.ToInt32, so the
            // suffix parses back to that address.
            bool flag = int.TryParse((sender as Button).Name.Replace("btnKT_", ""), out baddr);
            // A button showing '关' sends the first command; any other content, including '开' or
            // empty, sends the second.
            bool off = (sender as Button).Content.ToString() == "关";

            // Nothing is sent when no connection is listed; otherwise only the first connection in
            // the list receives the command.
            if (AppState.l_tcp_ktsb.Count > 0)
            {
                var sendBuff = off ?
                    CameraCommands.GetKTSendByte(baddr, "45", "02 1F") :
                    CameraCommands.GetKTSendByte(baddr, "45", "02 10");
                AppState.server_ktsb.Send(AppState.l_tcp_ktsb[0], sendBuff);
            }
        }

        /// <summary>
        /// ID is the numeric key passed to queries and charts, while ObjectId is the shape id kept
        /// as a string and compared trimmed. ExData is filled only for ktsbb entries and is empty
        /// otherwise.
        /// </summary>
        private class ObjectInfo
        {
            public int ID
            {
                get;
                set;
            }

            public string Name { get; set; }
            public string ObjectId { get; set; }
            public string ExData { get; set; }

            public ObjectInfo(int id, string name, string objId, string exData = "")
            {
                this.ID = id;
                this.Name = name;
                this.ObjectId = objId;
                this.ExData = exData;
            }
        }
    }
}
