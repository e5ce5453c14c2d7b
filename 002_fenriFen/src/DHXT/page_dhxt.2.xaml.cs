/*
 * Drives a chart page for monitoring devices. On load, worker threads fill a device picker from
 * the main window's cached device list and plot per-device record counts into the Send and Lost
 * series. When the query button is clicked, the handler reads one device's test records for
 * pub.u_cz within a chosen day range and splits them into up to eight value lists by parameter
 * type. It then draws each non-empty list as a spline series in XY2D. Init's queries run on a
 * worker thread while the click handler queries on the UI thread, and every control change from a
 * worker thread goes through the page's Dispatcher.
 */
using System;
using System.Data.Common;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using MySql.Data.MySqlClient;
using System.Threading;

using DB_Con;
using VGS.Libs;
using DevExpress.Xpf.Grid;
using DevExpress.Xpf.Editors;
using WPF_DateTimePicker.UserControls;
using DevExpress.Xpf.Charts;
using System.Windows.Media.Media3D;

namespace fenriFen.DHXT
{
    /// <summary>
    /// Page_dhxt.xaml 的交互逻辑
    /// </summary>
    public partial class Page_dhxt : Page
    {
        /// <summary>
        /// Host window. LoadData reads its l_jcsb list, so the constructor must set it before
        /// Page_Loaded starts the loader threads.
        /// </summary>
        private MainWindow Main = null;

        public Page_dhxt(MainWindow Main1)
        {
            InitializeComponent();
            Main = Main1;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // The default range is yesterday through today, stored as yyyy-MM-dd text that the
            // click handler later parses with Convert.ToDateTime.
            sel_data_qs.EditValue = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd");
            sel_data_zz.EditValue = DateTime.Now.ToString("yyyy-MM-dd");

            //加载数据
            Thread t_Init = new Thread(new ThreadStart(Init));
            // Init and LoadData run on separate non-background threads with no ordering between
            // them. Each touches controls only through Dispatcher.Invoke.
            t_Init.Start();

            Thread t_LoadData = new Thread(new ThreadStart(LoadData));
            t_LoadData.Start();
        }

        /// <summary>
        /// 加载数据
        /// </summary>
        private void LoadData()
        {
            try
            {
                // The whole body runs on the UI thread because it edits c_sb's items, and the
                // worker thread only waits for it.
                this.Dispatcher.Invoke(new Action(() =>
                {
                //设备类型
                if (c_sb.Items.Count > 0) c_sb.Items.Clear();

                if (Main.l_jcsb.Count > 0)
                {
                    for (int i = 0; i < Main.l_jcsb.Count; i++)
                    {
                        // Each item shows wzmc-csmc text and carries the device ID as its value;
                        // for example, wzmc A and csmc B give the text A-B.
                        c_sb.Items.Add(new ComboxItem(Main.l_jcsb[i].wzmc + "-" + Main.l_jcsb[i].csmc, Main.l_jcsb[i].ID));
                    }
                }
                }));
            }
            catch { }
        }

        /// <summary>
        /// 初始
        /// </summary>
        private void Init()
        {
            // Any exception, from the database or a conversion, ends the method silently and keeps
            // whatever points were already added.
            try
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    // Both series are cleared together, but only when Send already has points.
                    if (Send.Points.Count > 0)
                    {
                        Send.Points.Clear();
                        Lost.Points.Clear();
                    }
                }));

                // Returns one row per device: its wzmc-sbmc label and the number of its records in
                // jcsb_recordtest.
                string strSQL = @"select CONCAT(wzmc,'-',sbmc) as sbmc,count(*) from jcsbb a INNER JOIN jcsb_recordtest b ON a.ID = b.jcsbId Group By jcsbId" ;
                using (MySqlConnection myCon = new MySqlConnection(DBConfig.ConString))
                {
                    using (MySqlDataReader sr = DBAPI.GetDataReader(myCon, strSQL))
                    {
                        if (sr.HasRows)
                        {
                            while (sr.Read())
                            {
                                // Invoke is synchronous, so the lambda reads the reader's current
                                // row before the loop calls Read again. An asynchronous dispatch
                                // here would read a moved or closed reader.
                                this.Dispatcher.Invoke(new Action(() =>
                                {
                                    // The argument is the device label and the value is the count.
                                    // Convert.ToInt32 throws if the count text is not an integer,
                                    // and the outer catch swallows it.
                                    Send.Points.Add(new SeriesPoint(sr[0].ToString().Trim(), Convert.ToInt32(sr[1].ToString().Trim())));
                                }));
                            }
                        }
                        sr.Close();
                    }
                    // Same per-device count, restricted to records with PoliceRankID above 1, and
                    // it feeds the Lost series.
                    strSQL = "select CONCAT(wzmc,'-',sbmc) as sbmc,ifnull(count(*),0) from jcsbb a INNER JOIN jcsb_recordtest b ON a.ID = b.jcsbId where PoliceRankID > 1 Group By jcsbId " ;
                    using (MySqlDataReader sr = DBAPI.GetDataReader(myCon, strSQL))
                    {
                        if (sr.HasRows)
                        {
                            while (sr.Read())
                            {
                                this.Dispatcher.Invoke(new Action(() =>
                                {
                                    Lost.Points.Add(new SeriesPoint(sr[0].ToString().Trim(), Convert.ToInt32(sr[1].ToString().Trim())));
                                }));
                            }
                        }
                        sr.Close();
                    }
                    myCon.Close();
                }
            }
            catch { }
        }

        private void BarButtonItem_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            // Checks run in the order device, start date, end date. The first empty one shows an
            // error, takes focus and stops the handler.
            if (Convert.ToString(b_sb.EditValue).Trim() == "")
            {
                comm.ShowError("请选择设备！");
                b_sb.Focus();
                return;
            }
            else if (Convert.ToString(sel_data_qs.EditValue).Trim() == "")
            {
                comm.ShowError("请选择日期！");
                sel_data_qs.Focus();
                return;
            }
            else if (Convert.ToString(sel_data_zz.EditValue).Trim() == "")
            {
                comm.ShowError("请选择日期！");
                sel_data_zz.Focus();
                return;
            }

            string dqsbId = "";
            // Widens the picked days to whole days. Picking the same day twice gives 00:00:00
            // through 23:59:59 of that day, and both ends are inclusive because the query uses >=
            // and <=.
            string qssj = Convert.ToDateTime(sel_data_qs.EditValue).ToString("yyyy-MM-dd") + " 00:00:00";
            string zzsj = Convert.ToDateTime(sel_data_zz.EditValue).ToString("yyyy-MM-dd") + " 23:59:59";

            // EditValue must be a ComboxItem here. Its Value is the device ID bound to @sbId.
            dqsbId = ((ComboxItem)b_sb.EditValue).Value.ToString();

            string strSQL = "";
            string cslxId_1 = "";
            string csmc = "";
            string csmc1 = "";
            // Counts rows read. Only the first row (flag 0) sets cslxId_1, the parameter type that
            // defines the first group.
            int flag = 0;

            // Lists ending in 1 form the second parameter group, and the others hold the first
            // group.
            List<SeriesPoint> l_p_mkz = new List<SeriesPoint>();
            List<SeriesPoint> l_p_mkz1 = new List<SeriesPoint>();
            List<SeriesPoint> l_p_max = new List<SeriesPoint>();
            List<SeriesPoint> l_p_min = new List<SeriesPoint>();
            List<SeriesPoint> l_p_sz = new List<SeriesPoint>();
            List<SeriesPoint> l_p_max1 = new List<SeriesPoint>();
            List<SeriesPoint> l_p_min1 = new List<SeriesPoint>();
            List<SeriesPoint> l_p_sz1 = new List<SeriesPoint>();

            // Joins each test record of the device with its parameter rows from vbjtjb and
            // whb_cslx. All filter values are bound parameters.
            strSQL = "select d.csmc,c.cslxId,c.`MaxValue`,TestTime,a.wzmc,a.sbmc,TestTypeId,sz1,MAX_sz1,MIN_sz1,sz2,MAX_sz2,MIN_sz2 from jcsbb a INNER JOIN jcsb_recordtest b ON a.id = b.jcsbId Left JOIN vbjtjb c ON a.ID = c.jcsbId LEFT JOIN whb_cslx d ON c.cslxId = d.ID where a.ID = @sbId and b.czId = @czId and testTime >= @qssj and testTime <= @zzsj";

            using (MySqlConnection myCon = new MySqlConnection(DBConfig.ConString))
            {
                myCon.Open();
                MySqlCommand cmd = new MySqlCommand(strSQL, myCon);
                cmd.Parameters.AddWithValue("@sbId", dqsbId);
                cmd.Parameters.AddWithValue("@czId", pub.u_cz);
                cmd.Parameters.AddWithValue("@qssj", qssj);
                cmd.Parameters.AddWithValue("@zzsj", zzsj);

                using (MySqlDataReader sr = cmd.ExecuteReader())
                {
                    if (sr.HasRows)
                    {
                        while (sr.Read())
                        {
                            if (flag == 0)
                                cslxId_1 = sr["cslxId"].ToString().Trim();

                            string csj = "";

                            // Arguments are minute-precision text, so two records in the same
                            // minute give two points with the same argument.
                            csj = Convert.ToDateTime(sr["TestTime"].ToString()).ToString("yyyy-MM-dd HH:mm");

                            // Only TestTypeId 1 rows are split by parameter type. Rows of any
                            // other type always go to the first group's sz1 columns.
                            if (sr["TestTypeId"].ToString().Trim() == "1")
                            {
                                // Example: if the first row had cslxId 3, a type-1 row with cslxId
                                // 3 feeds the sz1 columns, while one with cslxId 5 feeds the sz2
                                // columns and the second group.
                                if (cslxId_1 == sr["cslxId"].ToString().Trim())
                                {
                                    AddPoint(l_p_mkz, csj, sr["MaxValue"]);
                                    AddPoint(l_p_max, csj, sr["MAX_sz1"]);
                                    AddPoint(l_p_min, csj, sr["MIN_sz1"]);
                                    AddPoint(l_p_sz, csj, sr["sz1"]);
                                    // csmc ends up holding the name from the last row of this
                                    // group, and it labels all four of the group's series.
                                    csmc = sr["csmc"].ToString().Trim();
                                }
                                else
                                {
                                    AddPoint(l_p_max1, csj, sr["MAX_sz2"]);
                                    AddPoint(l_p_min1, csj, sr["MIN_sz2"]);
                                    AddPoint(l_p_sz1, csj, sr["sz2"]);
                                    AddPoint(l_p_mkz1, csj, sr["MaxValue"]);
                                    csmc1 = sr["csmc"].ToString().Trim();
                                }
                            }
                            else
                            {
                                AddPoint(l_p_mkz, csj, sr["MaxValue"]);
                                AddPoint(l_p_max, csj, sr["MAX_sz1"]);
                                AddPoint(l_p_min, csj, sr["MIN_sz1"]);
                                AddPoint(l_p_sz, csj, sr["sz1"]);
                                csmc = sr["csmc"].ToString().Trim();
                            }

                            flag++;
                        }
                    }
                    sr.Close();
                    myCon.Close();
                }
            }

            // Old series are removed before any new thread starts, so the new series go into an
            // empty chart.
            XY2D.Series.Clear();
            Thread t;

            //添加数据 门槛值
            if (l_p_mkz.Count > 0)
            {
                // Each non-empty list gets its own thread, which at once marshals back to the UI
                // thread, so series are added in no fixed order. The closures read csmc and csmc1
                // after the loop has finished setting them.
                t = new Thread(() =>
                {
                    AddSplineSeries(csmc + "门槛值", Colors.Red, l_p_mkz);
                });
                // Background threads do not keep the process alive if the application exits before
                // they finish.
                t.IsBackground = true;
                t.Start();
            }

            //添加数据 最高值
            if (l_p_max.Count > 0)
            {
                t = new Thread(() =>
                {
                    AddSplineSeries(csmc + "最高值", Colors.DarkBlue, l_p_max);
                });
                t.IsBackground = true;
                t.Start();
            }

            //添加数据 最低值
            if (l_p_min.Count > 0)
            {
                t = new Thread(() =>
                {
                    AddSplineSeries(csmc + "最低值", Colors.LightBlue, l_p_min);
                });
                t.IsBackground = true;
                t.Start();
            }

            //添加数据 设值
            if (l_p_sz.Count > 0)
            {
                t = new Thread(() =>
                {
                    AddSplineSeries(csmc + "平均值", Colors.Blue, l_p_sz);
                });
                t.IsBackground = true;
                t.Start();
            }

            //添加数据 门槛值
            if (l_p_mkz1.Count > 0)
            {
                t = new Thread(() =>
                {
                    // Second-group series take their labels from csmc1 and use their own colors,
                    // so both groups stay distinct in one chart.
                    AddSplineSeries(csmc1 + "门槛值", Colors.DarkRed, l_p_mkz1);
                });
                t.IsBackground = true;
                t.Start();
            }

            //添加数据 最高值
            if (l_p_max1.Count > 0)
            {
                t = new Thread(() =>
                {
                    AddSplineSeries(csmc1 + "最高值", Colors.DarkOliveGreen, l_p_max1);
                });
                t.IsBackground = true;
                t.Start();
            }

            //添加数据 最低值
            if (l_p_min1.Count > 0)
            {
                t = new Thread(() =>
                {
                    AddSplineSeries(csmc1 + "最低值", Colors.LightGreen, l_p_min1);
                });
                t.IsBackground = true;
                t.Start();
            }

            //添加数据 设值
            if (l_p_sz1.Count > 0)
            {
                t = new Thread(() =>
                {
                    AddSplineSeries(csmc1 + "平均值", Colors.Green, l_p_sz1);
                });
                t.IsBackground = true;
                t.Start();
            }
        }

        /// <summary>
        /// 线图
        /// </summary>
        /// <param name="DisplayName"></param>
        /// <param name="col"></param>
        /// <param name="l_p"></param>
        private void AddSplineSeries(string DisplayName, Color col, List<SeriesPoint> l_p)
        {
            try
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    // The query clears XY2D's old series before these are added.
                    SplineSeries2D splineS1 = new SplineSeries2D();
                    splineS1.DisplayName = DisplayName;
                    // Set to DateTime for the yyyy-MM-dd HH:mm text arguments built in the click
                    // handler.
                    splineS1.ArgumentScaleType = DevExpress.Xpf.Charts.ScaleType.DateTime;
                    splineS1.Brush = new SolidColorBrush(col);

                    for (int i = 0; i < l_p.Count; i++)
                    {
                        splineS1.Points.Add(l_p[i]);
                    }

                    // Exceptions inside the dispatched action come back through Invoke to the
                    // empty catch, so a failed series is dropped without a message.
                    XY2D.Series.Add(splineS1);
                }));
            }
            catch
            {
            }
        }

        private static void AddPoint(List<SeriesPoint> l_p, string csj, object val)
        {
            // Database nulls render as empty text and are skipped, so a missing value leaves a gap
            // instead of a zero. Any other text must parse as a double.
            string s = val.ToString().Trim();
            if (s != "") l_p.Add(new SeriesPoint(csj, Convert.ToDouble(s)));
        }

        private void b_sb_EditValueChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                // Titles the chart with the selected item's text. A null EditValue throws here,
                // and the catch leaves the chart unchanged.
                Charts_comm.SetTitle(chart_qx, b_sb.EditValue.ToString().Trim());
                // Drops the previous device's lines so they never appear under the new title.
                if (XY2D.Series.Count > 0) XY2D.Series.Clear();
            }
            catch { }
        }
    }

}
