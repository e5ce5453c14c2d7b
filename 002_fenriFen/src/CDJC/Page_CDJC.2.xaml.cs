/*
 * Charts test readings for one device over a date range. Page_Loaded sets the range to yesterday
 * through today and starts LoadData, which fills c_sb from pub.l_cdsb by sending each add to the
 * UI dispatcher. Changing b_sb retitles the chart and empties it. The toolbar click checks the
 * device and both dates, then starts LoadSeries on a background thread. LoadSeries reads the
 * inputs on the UI thread, queries MySQL, splits the rows into two groups of four point lists, and
 * hands each non-empty list to AddSplineSeries, which adds the curve on the UI thread.
 */
using DevExpress.Xpf.Charts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Threading;
using MySql.Data.MySqlClient;

namespace fenriFen.CDJC
{
    /// <summary>
    /// Page_CDJC.xaml 的交互逻辑
    /// </summary>
    public partial class Page_CDJC : Page
    {
        public Page_CDJC()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Dates are stored as yyyy-MM-dd strings and parsed back by Convert.ToDateTime in
        /// LoadSeries. IsBackground is left false, so this loading thread is a foreground thread.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            sel_data_qs.EditValue = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd");
            sel_data_zz.EditValue = DateTime.Now.ToString("yyyy-MM-dd");
            Thread th = new Thread(LoadData);
            th.Start();
        }

        private void LoadData()
        {
            try
            {
                // Clearing first lets a repeated load rebuild the list instead of appending
                // duplicate entries.
                if (c_sb.Items.Count > 0)
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        c_sb.Items.Clear();
                    }));
                }
                if (pub.l_cdsb.Count>0)
                {

                    // Dispatcher.Invoke is synchronous, so each lambda runs and reads
                    // pub.l_cdsb[i] before the loop increments i. Each item shows wzmc-sbmc and
                    // carries ID as its value.
                    for (int i = 0; i < pub.l_cdsb.Count;i++ )
                    {
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            c_sb.Items.Add(new ComboxItem(pub.l_cdsb[i].wzmc + "-" + pub.l_cdsb[i].sbmc, pub.l_cdsb[i].ID));
                        }));
                    }
                }
            }
            catch
            {
            }
        }
        #region "图表增加序列"
        /// <summary>
        /// Choosing another device sets the chart title to the device text and drops the previous
        /// device's curves, so old series never sit under the new title.
        /// </summary>
        private void b_sb_EditValueChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                Charts_comm.SetTitle(chart_qx, b_sb.EditValue.ToString().Trim());
                if (XY2D.Series.Count > 0)
                    XY2D.Series.Clear();
            }
            catch
            {
            }
        }
        /// <summary>
        /// Checks run in the order device, start date, end date; the first failure shows a message,
        /// focuses that field and stops. The query then runs on a background thread, so the UI
        /// stays responsive and the thread does not keep the process alive at exit.
        /// </summary>
        private void BarButtonItem_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            // A null or empty EditValue means no device has been chosen.
            if (b_sb.EditValue == null || b_sb.EditValue.ToString().Trim() == "")
            {
                comm.ShowError("请选择设备！");
                b_sb.Focus();
                return;
            }
            if (sel_data_qs.EditValue.ToString().Trim() == "")
            {
                comm.ShowError("请选择日期！");
                sel_data_qs.Focus();
                return;
            }
            if (sel_data_zz.EditValue.ToString().Trim() == "")
            {
                comm.ShowError("请选择日期！");
                sel_data_zz.Focus();
                return;
            }
            Thread th1 = new Thread(LoadSeries);
            th1.IsBackground = true;
            th1.Start();
        }
        #endregion
        /// <summary>
        /// Builds up to eight curves: for each of the two reading groups, a threshold line plus the
        /// MAX_sz1, MIN_sz1 and sz1 values per row. A failure while reading or converting ends the
        /// whole load and is logged under the name LoadSeries.
        /// </summary>
        private void LoadSeries()
        {
            try
            {
                string jcsbId = "";
                string qsrq = "";
                string zzrq = "";
                // Control values must be read on the dispatcher thread. The start date gets
                // 00:00:00 and the end date 23:59:59, so a range from day D to day E covers both
                // whole days.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    // EditValue is expected to be a ComboxItem; its Value becomes the @jcsbId
                    // parameter.
                    jcsbId = ((ComboxItem)b_sb.EditValue).Value.ToString();
                    qsrq = Convert.ToDateTime(sel_data_qs.EditValue).ToString("yyyy-MM-dd") + " 00:00:00";
                    zzrq = Convert.ToDateTime(sel_data_zz.EditValue).ToString("yyyy-MM-dd") + " 23:59:59";
                    XY2D.Series.Clear();
                }));
                List<SeriesPoint> l_p_mkz = new List<SeriesPoint>();
                List<SeriesPoint> l_p_max = new List<SeriesPoint>();
                List<SeriesPoint> l_p_min = new List<SeriesPoint>();
                List<SeriesPoint> l_p_sz = new List<SeriesPoint>();
                List<SeriesPoint> l_p_mkz1 = new List<SeriesPoint>();
                List<SeriesPoint> l_p_max1 = new List<SeriesPoint>();
                List<SeriesPoint> l_p_min1 = new List<SeriesPoint>();
                List<SeriesPoint> l_p_sz1 = new List<SeriesPoint>();
                string strSql = "";
                // Rows are filtered by device, by pub.u_cz and by time range. Ordering by testTime
                // is required, because the minute merging below compares each row only with the
                // one before it.
                strSql = "select TestTime,TestTypeId,sz1,MAX_sz1,MIN_sz1 from cdsbb a INNER JOIN jcsb_recordtest b ON a.id = b.jcsbId where a.ID = @jcsbId and b.czId = @czId and testTime >= @qsrq and testTime <= @zzrq order by testTime";
                string last_dt = "";
                string xz = "";
                string xz1 = "";

                using (MySqlConnection con = new MySqlConnection(DB_Con.DBConfig.ConString))
                {
                    MySqlCommand cmd = new MySqlCommand(strSql, con);
                    cmd.Parameters.AddWithValue("@jcsbId", jcsbId);
                    cmd.Parameters.AddWithValue("@czId", pub.u_cz);
                    cmd.Parameters.AddWithValue("@qsrq", qsrq);
                    cmd.Parameters.AddWithValue("@zzrq", zzrq);
                    con.Open();
                    MySqlDataReader dr = cmd.ExecuteReader();
                    if (dr.HasRows)
                    {
                        while (dr.Read())
                        {
                            string dt = "";
                            dt = Convert.ToDateTime(dr["TestTime"].ToString()).ToString("yyyy-MM-dd HH:mm");
                            // A row within one minute of the previous label reuses that label, so
                            // readings taken together share one chart category. Example: previous
                            // label 10:05 and this row 10:06 differ by 1, so the row is labelled
                            // 10:05; a next row at 10:07 is 2 minutes past 10:05 and keeps 10:07.
                            // Because last_dt stores the merged label, a run never stretches past
                            // one minute from its first row.
                            if (last_dt != "")
                            {
                                if ((Convert.ToDateTime(dt) - Convert.ToDateTime(last_dt)).TotalMinutes <= 1)
                                    dt = last_dt;
                            }
                            // Rows whose TestTypeId is 11 go to the first group with a fixed
                            // threshold of 60; every other row goes to the second group with a
                            // threshold of 10. A group with no rows leaves its lists empty and
                            // yields no curves.
                            if (dr["TestTypeId"].ToString().Trim() == "11")
                            {
                                xz = "温度";
                                l_p_max.Add(new SeriesPoint(dt, Convert.ToDouble(dr["MAX_sz1"].ToString().Trim())));
                                l_p_min.Add(new SeriesPoint(dt, Convert.ToDouble(dr["MIN_sz1"].ToString().Trim())));
                                l_p_sz.Add(new SeriesPoint(dt, Convert.ToDouble(dr["sz1"].ToString().Trim())));
                                l_p_mkz.Add(new SeriesPoint(dt, 60));
                            }
                            else
                            {
                                xz1 = "电流";
                                 l_p_max1.Add(new SeriesPoint(dt, Convert.ToDouble(dr["MAX_sz1"].ToString().Trim())));
                                l_p_min1.Add(new SeriesPoint(dt, Convert.ToDouble(dr["MIN_sz1"].ToString().Trim())));
                                l_p_sz1.Add(new SeriesPoint(dt, Convert.ToDouble(dr["sz1"].ToString().Trim())));
                                l_p_mkz1.Add(new SeriesPoint(dt, 10));
                            }
                            last_dt = dt;
                        }
                    }
                    dr.Close();
                    con.Close();
                }
                // Each non-empty list gets its own background thread; th is only reused as a
                // handle and no thread is joined, so the order in which curves reach the chart,
                // and thus the legend order, depends on scheduling.
                Thread th = null;
                if (l_p_mkz.Count > 0)
                {
                    th = new Thread(delegate() { AddSplineSeries(xz + "门槛值", Colors.Red, l_p_mkz); });
                    th.IsBackground = true;
                    th.Start();
                }
                if (l_p_max.Count > 0)
                {
                    th = new Thread(delegate() { AddSplineSeries(xz + "最高值", Colors.DarkBlue, l_p_max); });
                    th.IsBackground = true;
                    th.Start();
                }
                if (l_p_min.Count > 0)
                {
                    th = new Thread(delegate() { AddSplineSeries(xz + "最低值", Colors.LightBlue, l_p_min); });
                    th.IsBackground = true;
                    th.Start();
                }
                if (l_p_sz.Count > 0)
                {
                    th = new Thread(delegate() { AddSplineSeries(xz + "平均值", Colors.Blue, l_p_sz); });
                    th.IsBackground = true;
                    th.Start();
                }

                if (l_p_mkz1.Count > 0)
                {
                    th = new Thread(delegate() { AddSplineSeries(xz1 + "门槛值", Colors.DarkRed, l_p_mkz1); });
                    th.IsBackground = true;
                    th.Start();
                }
                if (l_p_max1.Count > 0)
                {
                    th = new Thread(delegate() { AddSplineSeries(xz1 + "最高值", Colors.DarkOliveGreen, l_p_max1); });
                    th.IsBackground = true;
                    th.Start();
                }
                if (l_p_min1.Count > 0)
                {
                    th = new Thread(delegate() { AddSplineSeries(xz1 + "最低值", Colors.LightGreen, l_p_min1); });
                    th.IsBackground = true;
                    th.Start();
                }
                if (l_p_sz1.Count > 0)
                {
                    th = new Thread(delegate() { AddSplineSeries(xz1 + "平均值", Colors.Green, l_p_sz1); });
                    th.IsBackground = true;
                    th.Start();
                }

            }
            catch (Exception err)
            {
                Log.log("LoadSeries", err.Message);
            }
        }
        /// <summary>
        /// Builds one spline curve on the UI thread, where the chart's Series collection must be
        /// changed. Points are added in list order, so rows sharing a merged minute label fall into
        /// the same category.
        /// </summary>
        private void AddSplineSeries(String DisplayName, Color col, List<SeriesPoint> l_p)
        {
            try
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    //实例化分割线小组件
                    SplineSeries2D splineSeries = new SplineSeries2D();
                    //设置分割线小组件的属性
                    splineSeries.DisplayName = DisplayName;
                    // A qualitative scale treats the minute strings as discrete categories rather
                    // than times, so gaps between readings are not drawn to scale.
                    splineSeries.ArgumentScaleType = ScaleType.Qualitative;
                    splineSeries.Brush = new SolidColorBrush(col);
                    for (int i = 0; i < l_p.Count; i++)
                    {
                        splineSeries.Points.Add(l_p[i]);
                    }
                    XY2D.Series.Add(splineSeries);
                }));
            }
            catch
            {
            }
        }
    }
}
