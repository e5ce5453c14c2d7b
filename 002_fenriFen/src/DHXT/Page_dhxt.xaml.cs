/*
 * WPF page with a per-device record-count chart and a detail chart for one device. On load it sets
 * the dates and starts two threads. Init fills seriesTest with total records per device and
 * seriesWarnning with records whose PoliceRankID exceeds 1. LoadData fills the device list from
 * Main.l_jcsb. Double-clicking a point selects that device, sets the last seven days, draws the
 * detail chart through Charts_comm and switches to tab 1. The search button draws the same chart
 * for the chosen dates.
 */
using static fenriFen.DatabaseHelper;
using DevExpress.Xpf.Bars;
using DevExpress.Xpf.Charts;
using MySql.Data.MySqlClient;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WPF_DateTimePicker.UserControls;

namespace fenriFen.DHXT
{
    /// <summary>
    /// Page_dhxt.xaml 的交互逻辑
    /// </summary>
    public partial class Page_dhxt : Page
    {
        #region 参数
        /// <summary>
        /// Supplies l_jcsb, the device list used for the combo box and for the double-click lookup.
        /// </summary>
        MainWindow Main = null;
        #endregion
        public Page_dhxt(MainWindow Main1)
        {
            InitializeComponent();
            this.Main = Main1;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            sel_data_qs.EditValue = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd");
            sel_data_zz.EditValue = DateTime.Now.ToString("yyyy-MM-dd");
            Thread th_init = new Thread(Init);
            th_init.Start();
            Thread th_load = new Thread(LoadData);
            th_load.Start();

            chart1.MouseDoubleClick += Chart1_MouseDoubleClick;
        }

        private void Chart1_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // SeriesPoint is null when the click hits no point; the ?. then yields null and no
            // device matches.
            ChartHitInfo info = chart1.CalcHitInfo(e.GetPosition(chart1));
            InspectionDevice item = Main.l_jcsb.Find(a => string.Format("{0}-{1}", a.wzmc, a.DeviceName) == info.SeriesPoint?.Argument);
            if (item != null)
            {
                int idx = -1;
                // idx stays -1 when the device is not in the combo box, and then nothing changes.
                for (int i = 0; i < DeviceComboSettings.Items.Count; i++)
                {
                    if (item.ID == (DeviceComboSettings.Items[i] as ComboxItem)?.Value)
                    {
                        idx = i;
                        break;
                    }
                }
                if (idx >= 0)
                {
                    // The range starts seven days ago at midnight and ends at 23:59:59 today,
                    // which is tomorrow's midnight minus one second.
                    DateTime dt_qs_new = DateTime.Now.AddDays(-7).Date;
                    DateTime dt_zz_new = DateTime.Now.AddDays(1).Date.AddSeconds(-1);
                    DeviceSelector.EditValue = DeviceComboSettings.Items[idx];
                    sel_data_qs.EditValue = dt_qs_new.Date;
                    sel_data_zz.EditValue = dt_zz_new.Date;
                    Charts_comm.DisplayJCSBChart2D(XYDiagram, Convert.ToInt32(item.ID), dt_qs_new, dt_zz_new);
                    tab.SelectedIndex = 1;
                }
            }

        }

        private void LoadData()
        {
            try
            {
               // All the work runs inside one Invoke on the UI thread; the thread only defers it.
               this.Dispatcher.Invoke((new Action(() =>
               {
               if(DeviceComboSettings.Items.Count>0) DeviceComboSettings.Items.Clear();
                if(Main.l_jcsb.Count>0)
                {
                    for(int i = 0; i < Main.l_jcsb.Count; i++)
                    {
                        DeviceComboSettings.Items.Add(new ComboxItem(Main.l_jcsb[i].wzmc + "-" + Main.l_jcsb[i].csmc, Main.l_jcsb[i].ID));
                    }
                }
               })));
            }
            catch { }
        }



        private void Init()
        {
            try
            {
                this.Dispatcher.Invoke((new Action(() =>
                {
                    // Both series are cleared only when seriesTest already has points.
                    if (seriesTest.Points.Count > 0)
                    {
                        seriesTest.Points.Clear();
                        seriesWarnning.Points.Clear();
                    }
                })));
                //查询 设备各自的监测，报警，预警xinx
                string stationId = MySqlHelper.EscapeString(Convert.ToString((object)AppState.StationId));
                string sqlstr = string.Format("select CONCAT(wzmc,'-',sbmc) as sbmc,count(*) from jcsbb a INNER JOIN jcsb_recordtest b ON a.ID = b.jcsbId where a.czId='{0}' Group By jcsbId", stationId);
                // QueryEach calls the callback for each row, and each point is added by a
                // synchronous Invoke.
                int retn = DatabaseHelper.DBAPI.QueryEach(sqlstr, (MySqlDataReader sr) => this.Dispatcher.Invoke((new Action(() => seriesTest.Points.Add(new SeriesPoint(sr[0].ToString().Trim(), Convert.ToInt32(sr[1].ToString().Trim())))))));
                // Devices with no records above rank 1 return no row, so they get no point in
                // seriesWarnning.
                sqlstr = string.Format("select CONCAT(wzmc,'-',sbmc) as sbmc,ifnull(count(*),0) from jcsbb a INNER JOIN jcsb_recordtest b ON a.ID = b.jcsbId where a.czId='{0}' and PoliceRankID > 1 Group By jcsbId ", stationId);
                retn = DatabaseHelper.DBAPI.QueryEach(sqlstr, (MySqlDataReader sr) => this.Dispatcher.Invoke((new Action(() => seriesWarnning.Points.Add(new SeriesPoint(sr[0].ToString().Trim(), Convert.ToInt32(sr[1].ToString().Trim())))))));
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("Init()", ex.Message);
            }

        }

        private void bbtnSearch_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            // Convert.ToString turns a null EditValue into an empty string, so an empty selection
            // shows the message.
            if (Convert.ToString(DeviceSelector.EditValue).Trim() == "")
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
            DateTime dt_qs = Convert.ToDateTime(sel_data_qs.EditValue).Date;
            // The end date is extended to its last second, 23:59:59.
            DateTime dt_zz = Convert.ToDateTime(sel_data_zz.EditValue).Date.AddDays(1).AddSeconds(-1);
            int jcsbId = Convert.ToInt32((DeviceSelector.EditValue as ComboxItem).Value);
            Charts_comm.DisplayJCSBChart2D(XYDiagram, jcsbId, dt_qs, dt_zz);

        }

        private void b_sb_EditValueChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                Charts_comm.SetTitle(chart2, DeviceSelector.EditValue.ToString().Trim());
                if (XYDiagram.Series.Count > 0) XYDiagram.Series.Clear();
            }
            catch { }


        }



    }
}
