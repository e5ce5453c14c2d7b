/*
 * WPF page that charts one device's measurement history over a date range. On load it fills the
 * date pickers with yesterday and today. A worker thread then fills the device list from
 * AppState.MeasureDevices, touching controls only through the Dispatcher. The search button checks
 * the inputs and starts LoadSeries on a background thread. LoadSeries queries the readings, splits
 * them by TestTypeId into two groups of four point lists, and hands each non-empty list to
 * AddSplineSeries, which builds the spline series on the UI thread. Changing the selected device
 * retitles the chart and clears its series.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using MySql.Data.MySqlClient;
using DevExpress.Xpf.Charts;
using DevExpress.Xpf.Editors.Settings;
using static fenriFen.DatabaseHelper;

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

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // The default range is yesterday to today, stored as yyyy-MM-dd strings.
            sel_data_qs.EditValue = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd");
            sel_data_zz.EditValue = DateTime.Now.ToString("yyyy-MM-dd");
            Thread th_load = new Thread(LoadData);
            th_load.Start();
        }

        private void LoadData()
        {
            try
            {
                if (DeviceComboSettings.Items.Count > 0)
                {
                    this.Dispatcher.Invoke((new Action(() =>
                    {
                        DeviceComboSettings.Items.Clear();

                    })));
                }

                if (AppState.MeasureDevices.Count > 0)
                {

                    for (int i = 0; i < AppState.MeasureDevices.Count; i++)
                    {
                        // Dispatcher.Invoke is synchronous, so the lambda reads i before the loop
                        // advances it.
                        this.Dispatcher.Invoke((new Action(() =>
                        {
                            DeviceComboSettings.Items.Add(new ComboxItem(AppState.MeasureDevices[i].wzmc + "-" + AppState.MeasureDevices[i].sbmc, AppState.MeasureDevices[i].ID));

                        })));
                    }
                }
            }
            catch { }
        }

        private void b_sb_EditValueChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clearing the series stops the old device's curves from showing under the new
                // title; errors such as a null EditValue are swallowed.
                Charts_comm.SetTitle(chart_qx, DeviceSelector.EditValue.ToString().Trim());
                if (XYDiagram.Series.Count > 0) XYDiagram.Series.Clear();
            }
            catch { }
        }

        private void BarButtonItem_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            // Checks run in order: device, start date, end date. The first failure shows a
            // message, focuses that control and returns.
            if (DeviceSelector.EditValue == null || DeviceSelector.EditValue.ToString().Trim() == "")
            {
                CameraCommands.ShowError("请选择设备！");
                DeviceSelector.Focus();
                return;
            }
            if (sel_data_qs.EditValue.ToString().Trim() == "")
            {
                CameraCommands.ShowError("请选择日期！");
                sel_data_qs.Focus();
                return;
            }
            if (sel_data_zz.EditValue.ToString().Trim() == "")
            {
                CameraCommands.ShowError("请选择日期！");
                sel_data_zz.Focus();
                return;
            }
            Thread th_ser = new Thread(LoadSeries);
            // A background thread does not keep the process alive when the app exits.
            th_ser.IsBackground = true;
            th_ser.Start();
        }

        private void LoadSeries()
        {
            try
            {
                string jcsbId = "", qsrq = "", zzrq = "";
                // Invoke blocks until the controls are read, so the three locals are filled before
                // the query is built. The start date gets 00:00:00 and the end date 23:59:59, so
                // choosing the same day for both covers that whole day.
                this.Dispatcher.Invoke((new Action(() =>
                 {
                     jcsbId = (DeviceSelector.EditValue as ComboxItem).Value.ToString();
                     qsrq = Convert.ToDateTime(sel_data_qs.EditValue).ToString("yyyy-MM-dd") + " 00:00:00";
                     zzrq = Convert.ToDateTime(sel_data_zz.EditValue).ToString("yyyy-MM-dd") + " 23:59:59";

                 })));

                // The first four lists take rows with TestTypeId 11; the lists ending in 1 take
                // every other type.
                List<SeriesPoint> l_p_mkz = new List<SeriesPoint>();
                List<SeriesPoint> l_p_max = new List<SeriesPoint>();
                List<SeriesPoint> l_p_min = new List<SeriesPoint>();
                List<SeriesPoint> l_p_sz = new List<SeriesPoint>();

                List<SeriesPoint> l_p_mkz1 = new List<SeriesPoint>();
                List<SeriesPoint> l_p_max1 = new List<SeriesPoint>();
                List<SeriesPoint> l_p_min1 = new List<SeriesPoint>();
                List<SeriesPoint> l_p_sz1 = new List<SeriesPoint>();
                string sqlstr = "";
                string csmc = "", csmc1 = "";
                // Ordering by testTime makes consecutive rows adjacent in time, which the minute
                // merging below relies on.
                sqlstr = "select TestTime,TestTypeId,sz1,MAX_sz1,MIN_sz1 from cdsbb a INNER JOIN jcsb_recordtest b ON a.id = b.jcsbId where a.ID = '" + MySqlHelper.EscapeString(jcsbId) + "' and b.czId = '" + MySqlHelper.EscapeString(Convert.ToString((object)AppState.StationId)) + "' and testTime >= '"
                   + qsrq + "' and testTime <= '" + zzrq + "' order by testTime";
                string testTime = "";
                using (MySqlConnection connection = new MySqlConnection(DBConfig.ConString))
                {
                    MySqlDataReader mySqlDataReader = DBAPI.GetDataReader(connection, sqlstr);
                    if (mySqlDataReader.HasRows)
                    {
                        while (mySqlDataReader.Read())
                        {
                            string testTime1 = "";
                            // The time is cut to minutes and becomes the category label on the
                            // chart.
                            testTime1 = Convert.ToDateTime(mySqlDataReader["TestTime"].ToString()).ToString("yyyy-MM-dd HH:mm");
                            if (testTime != "")
                            {
                                // A row within one minute of the previous label reuses that label.
                                // For rows at 10:00, 10:01 and 10:02, the second row becomes
                                // 10:00. The third is then two minutes from 10:00 and keeps 10:02.
                                if ((Convert.ToDateTime(testTime1) - Convert.ToDateTime(testTime)).TotalMinutes <= 1) testTime1 = testTime;
                            }

                            // Type 11 is labelled 温度 and gets a flat threshold line at 60. Any
                            // other type is labelled 电流 with a threshold of 10.
                            if (mySqlDataReader["TestTypeId"].ToString().Trim() == "11")
                            {
                                csmc = "温度";
                                l_p_max.Add(new SeriesPoint(testTime1, (Convert.ToDouble(mySqlDataReader["MAX_sz1"].ToString().Trim()))));
                                l_p_min.Add(new SeriesPoint(testTime1, (Convert.ToDouble(mySqlDataReader["MIN_sz1"].ToString().Trim()))));
                                l_p_sz.Add(new SeriesPoint(testTime1, (Convert.ToDouble(mySqlDataReader["sz1"].ToString().Trim()))));
                                l_p_mkz.Add(new SeriesPoint(testTime1, 60));
                            }
                            else
                            {
                                csmc1 = "电流";
                                l_p_max1.Add(new SeriesPoint(testTime1, (Convert.ToDouble(mySqlDataReader["MAX_sz1"].ToString().Trim()))));
                                l_p_min1.Add(new SeriesPoint(testTime1, (Convert.ToDouble(mySqlDataReader["MIN_sz1"].ToString().Trim()))));
                                l_p_sz1.Add(new SeriesPoint(testTime1, (Convert.ToDouble(mySqlDataReader["sz1"].ToString().Trim()))));
                                l_p_mkz1.Add(new SeriesPoint(testTime1, 10));
                            }
                            // The saved label may be a reused one, so the merge compares against
                            // the label, not the raw time.
                            testTime = testTime1;

                        }
                    }
                    mySqlDataReader.Close();
                    connection.Close();
                }
                // Old series are cleared on the UI thread before the new ones are queued.
                this.Dispatcher.Invoke((new Action(() => XYDiagram.Series.Clear())));
                Thread th_ser = null;
                // Each non-empty list gets its own thread, so series appear in whatever order the
                // threads reach the dispatcher. A label prefix is empty only when its lists are
                // empty too, so it is never shown.
                if (l_p_mkz.Count > 0)
                {

                    th_ser = new Thread(() => AddSplineSeries(csmc + "门槛值", Colors.Red, l_p_mkz));
                    th_ser.IsBackground = true;
                    th_ser.Start();
                }
                if (l_p_max.Count > 0)
                {
                    th_ser = new Thread(() => AddSplineSeries(csmc + "最高值", Colors.DarkBlue, l_p_max));
                    th_ser.IsBackground = true;
                    th_ser.Start();
                }
                if (l_p_min.Count > 0)
                {
                    th_ser = new Thread(() => AddSplineSeries(csmc + "最低值", Colors.LightBlue, l_p_min));
                    th_ser.IsBackground = true;
                    th_ser.Start();
                }
                if (l_p_sz.Count > 0)
                {
                    th_ser = new Thread(() => AddSplineSeries(csmc + "平均值", Colors.Blue, l_p_sz));
                    th_ser.IsBackground = true;
                    th_ser.Start();
                }


                if (l_p_mkz1.Count > 0)
                {

                    th_ser = new Thread(() => AddSplineSeries(csmc1 + "门槛值", Colors.DarkRed, l_p_mkz1));
                    th_ser.IsBackground = true;
                    th_ser.Start();
                }
                if (l_p_max1.Count > 0)
                {
                    th_ser = new Thread(() => AddSplineSeries(csmc1 + "最高值", Colors.DarkOliveGreen, l_p_max1));
                    th_ser.IsBackground = true;
                    th_ser.Start();
                }
                if (l_p_min1.Count > 0)
                {
                    th_ser = new Thread(() => AddSplineSeries(csmc1 + "最低值", Colors.LightGreen, l_p_min1));
                    th_ser.IsBackground = true;
                    th_ser.Start();
                }
                if (l_p_sz1.Count > 0)
                {
                    th_ser = new Thread(() => AddSplineSeries(csmc1 + "平均值", Colors.Green, l_p_sz1));
                    th_ser.IsBackground = true;
                    th_ser.Start();
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged.
                Log.WriteLogEntry("LoadSeries", ex.Message);
            }
        }

        /// <summary>
        /// The series is built inside Dispatcher.Invoke because chart objects belong to the UI
        /// thread. The qualitative scale treats time labels as categories in arrival order, so gaps
        /// between readings are not scaled.
        /// </summary>
        private void AddSplineSeries(string DisplayName, Color col, List<SeriesPoint> l_p)
        {
            try
            {
                this.Dispatcher.Invoke((new Action(() =>
                {
                    SplineSeries2D series2D1 = new SplineSeries2D();
                    series2D1.DisplayName = DisplayName;
                    series2D1.ArgumentScaleType = ScaleType.Qualitative;
                    series2D1.Brush = new SolidColorBrush(col);
                    for (int i = 0; i < l_p.Count; i++)
                    {
                        series2D1.Points.Add(l_p[i]);
                    }
                    XYDiagram.Series.Add(series2D1);
                })));
            }
            catch { }

        }
    }

}
