/*
 * Builds DevExpress chart content from database test records. The two display methods query one
 * device's records for the current station (AppState.StationId) between two times, sort each row's
 * values into point lists, clear the diagram, then add one coloured spline series per non-empty
 * list. The query helpers fill a caller-supplied list of lists in a fixed order that the display
 * methods read by index, and they return QueryEach's result, which the callers compare with zero.
 * SetTitle and SetName are separate helpers that reset a chart title or a bar series.
 */
using DevExpress.Xpf.Charts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;

namespace fenriFen
{
    class Charts_comm
    {
        public static void SetTitle(ChartControl chartControl, string HTitle)
        {
            // Removes existing titles first, so repeated calls leave exactly one title, centred
            // and docked at the top.
            chartControl.Titles.Clear();
            Title title = new Title();
            title.Content = HTitle;
            title.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            title.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            title.Dock = Dock.Top;
            chartControl.Titles.Add(title);
        }

        public static void SetName(BarSideBySideSeries2D bss2d, string DisplayName)
        {
            // Points are cleared before the rename. Any exception from either step is swallowed,
            // so the caller gets no signal.
            try
            {
                bss2d.Points.Clear();
                bss2d.DisplayName = DisplayName;
            }
            catch { }
        }

        public static void DisplayJCSBChart2D(XYDiagram2D d2d, int jcsbId, DateTime beginTime, DateTime endTime)
        {
            string sbmc1, sbmc2;
            List<List<SeriesPoint>> points = new List<List<SeriesPoint>>();
            // The helper fills points with eight lists in fixed order: threshold, max, min and
            // value for the first parameter group, then the same four for the second group.
            int iCount = GetLine8FromJCSBRecordTest(Convert.ToInt32(AppState.StationId), jcsbId, beginTime, endTime, points, out sbmc1, out sbmc2);

            // Series are cleared even when no rows come back, so an empty time range leaves an
            // empty diagram.
            d2d.Series.Clear();
            if (iCount > 0)
            {
                // Indices 0–7 must match the order in which GetLine8FromJCSBRecordTest adds its
                // lists. Empty lists are skipped by AddSplineSeries, so when no row falls into the
                // second group, only up to four series appear.
                AddSplineSeries(d2d, string.Format("{0}门槛值", sbmc1), Colors.Red, points[0]);
                AddSplineSeries(d2d, string.Format("{0}最高值", sbmc1), Colors.DarkBlue, points[1]);
                AddSplineSeries(d2d, string.Format("{0}最低值", sbmc1), Colors.LightBlue, points[2]);
                AddSplineSeries(d2d, string.Format("{0}平均值", sbmc1), Colors.Blue, points[3]);
                AddSplineSeries(d2d, string.Format("{0}门槛值", sbmc2), Colors.DarkRed, points[4]);
                AddSplineSeries(d2d, string.Format("{0}最高值", sbmc2), Colors.DarkOliveGreen, points[5]);
                AddSplineSeries(d2d, string.Format("{0}最低值", sbmc2), Colors.LightGreen, points[6]);
                AddSplineSeries(d2d, string.Format("{0}平均值", sbmc2), Colors.Green, points[7]);
            }
        }

        public static void DisplayJKSBChart2D(XYDiagram2D d2d, int jksbId, DateTime beginTime, DateTime endTime)
        {
            string sbmc;
            List<List<SeriesPoint>> points = new List<List<SeriesPoint>>();
            // The helper fills points with three lists in order: max, min, average.
            int iCount = GetLine3FromJKSBRecordTest(Convert.ToInt32(AppState.StationId), jksbId, beginTime, endTime, points, out sbmc);

            d2d.Series.Clear();
            if (iCount > 0)
            {
                AddSplineSeries(d2d, string.Format("{0}最高值", sbmc), Colors.DarkRed, points[0]);
                AddSplineSeries(d2d, string.Format("{0}最低值", sbmc), Colors.DarkBlue, points[1]);
                AddSplineSeries(d2d, string.Format("{0}平均值", sbmc), Colors.LightGreen, points[2]);
            }
        }

        static void AddSplineSeries(XYDiagram2D d2d, string name, Color col, List<SeriesPoint> lst)
        {
            // An empty list adds nothing, so a group with no readings gets no series and no legend
            // entry.
            if (lst.Count > 0)
            {
                SplineSeries2D sls = new SplineSeries2D();
                sls.DisplayName = name;
                // Arguments are the formatted time strings, so they are treated as categories and
                // spaced evenly rather than by real elapsed time.
                sls.ArgumentScaleType = ScaleType.Qualitative;
                sls.Brush = new SolidColorBrush(col);
                lst.ForEach(p => sls.Points.Add(p));
                d2d.Series.Add(sls);
            }
        }

        private static int GetLine8FromJCSBRecordTest(int czId, int jcsbId, DateTime beginTime, DateTime endTime, List<List<SeriesPoint>> points, out string name1, out string name2)
        {
            List<SeriesPoint> lstMKZ1 = new List<SeriesPoint>();
            List<SeriesPoint> lstMax1 = new List<SeriesPoint>();
            List<SeriesPoint> lstMin1 = new List<SeriesPoint>();
            List<SeriesPoint> lstSZ1 = new List<SeriesPoint>();
            List<SeriesPoint> lstMKZ2 = new List<SeriesPoint>();
            List<SeriesPoint> lstMax2 = new List<SeriesPoint>();
            List<SeriesPoint> lstMin2 = new List<SeriesPoint>();
            List<SeriesPoint> lstSZ2 = new List<SeriesPoint>();
            // The first row's cslxId becomes the reference type. For TestTypeId "1", rows with
            // that type go to group 1, which reads the sz1 columns. Rows of any other type go to
            // group 2, which reads the sz2 columns. Rows with any other TestTypeId always go to
            // group 1.
            bool first = true;
            string csmc1 = "";
            string csmc2 = "";
            string jclxId = "";
            // The left joins can return several rows for one test record, one per joined cslxId,
            // which is what lets a single record feed both groups. Both bounds are included by
            // BETWEEN.
            string str = "select a.ID, d.csmc,c.cslxId,c.`MaxValue`,TestTime,a.wzmc,a.sbmc,TestTypeId,sz1,MAX_sz1,MIN_sz1,sz2,MAX_sz2,MIN_sz2 \r\n    " +
                         "from jcsbb a \r\n    INNER JOIN jcsb_recordtest b ON a.id = b.jcsbId \r\n    Left JOIN vbjtjb c ON a.ID = c.jcsbId \r\n" +
                         "    LEFT JOIN whb_cslx d ON c.cslxId = d.ID " +
                string.Format("where a.ID={0} and b.czId={1} and testTime between '{2}' and '{3}' ", jcsbId, czId,
                beginTime.ToString("yyyy-MM-dd HH:mm:ss"), endTime.ToString("yyyy-MM-dd HH:mm:ss"));
            int iCount = DatabaseHelper.DBAPI.QueryEach(str, sr =>
            {
                if (first)
                {
                    jclxId = sr["cslxId"].ToString().Trim();
                    first = false;
                }
                // Seconds are dropped, so two readings taken in the same minute get the same
                // argument string.
                string time = Convert.ToDateTime(sr["TestTime"].ToString()).ToString("yyMMdd HH:mm");
                if (sr["TestTypeId"].ToString().Trim() == "1")
                {
                    if (jclxId == sr["cslxId"].ToString().Trim())
                    {
                        // A threshold point is added only when MaxValue is non-empty, so the
                        // threshold list can be shorter than the max, min and value lists for the
                        // same rows.
                        if (sr["MaxValue"].ToString().Trim() != "") lstMKZ1.Add(new SeriesPoint(time, Convert.ToDouble(sr["MaxValue"].ToString().Trim())));
                        lstMax1.Add(new SeriesPoint(time, Convert.ToDouble(sr["MAX_sz1"].ToString().Trim())));
                        lstMin1.Add(new SeriesPoint(time, Convert.ToDouble(sr["MIN_sz1"].ToString().Trim())));
                        lstSZ1.Add(new SeriesPoint(time, Convert.ToDouble(sr["sz1"].ToString().Trim())));
                        // Each row overwrites the name, so the group's label comes from its last
                        // row.
                        csmc1 = sr["csmc"].ToString().Trim();
                    }
                    else
                    {
                        if (sr["MaxValue"].ToString().Trim() != "") lstMKZ2.Add(new SeriesPoint(time, Convert.ToDouble(sr["MaxValue"].ToString().Trim())));
                        lstMax2.Add(new SeriesPoint(time, Convert.ToDouble(sr["MAX_sz2"].ToString().Trim())));
                        lstMin2.Add(new SeriesPoint(time, Convert.ToDouble(sr["MIN_sz2"].ToString().Trim())));
                        lstSZ2.Add(new SeriesPoint(time, Convert.ToDouble(sr["sz2"].ToString().Trim())));
                        csmc2 = sr["csmc"].ToString().Trim();
                    }
                }
                else
                {
                    if (sr["MaxValue"].ToString().Trim() != "") lstMKZ1.Add(new SeriesPoint(time, Convert.ToDouble(sr["MaxValue"].ToString().Trim())));
                    lstMax1.Add(new SeriesPoint(time, Convert.ToDouble(sr["MAX_sz1"].ToString().Trim())));
                    lstMin1.Add(new SeriesPoint(time, Convert.ToDouble(sr["MIN_sz1"].ToString().Trim())));
                    lstSZ1.Add(new SeriesPoint(time, Convert.ToDouble(sr["sz1"].ToString().Trim())));
                    csmc1 = sr["csmc"].ToString().Trim();
                }
            });

            // This order is the contract DisplayJCSBChart2D indexes by. Reordering these adds
            // would mislabel and miscolour the series.
            points.Add(lstMKZ1);
            points.Add(lstMax1);
            points.Add(lstMin1);
            points.Add(lstSZ1);
            points.Add(lstMKZ2);
            points.Add(lstMax2);
            points.Add(lstMin2);
            points.Add(lstSZ2);
            // A group with no rows keeps an empty name, so its labels would be just the suffix
            // text.
            name1 = csmc1;
            name2 = csmc2;
            return iCount;
        }

        private static int GetLine3FromJKSBRecordTest(int czId, int jksbId, DateTime beginTime, DateTime endTime, List<List<SeriesPoint>> points, out string name)
        {
            List<SeriesPoint> lstMax = new List<SeriesPoint>();
            List<SeriesPoint> lstMin = new List<SeriesPoint>();
            List<SeriesPoint> lstAVG = new List<SeriesPoint>();
            string sbmc = "";
            // Each row yields one point in each of the max, min and average lists. The device name
            // comes from the joined jksbb row.
            string str = "select a.ID, a.TestTime, a.min, a.max, a.avg, b.sbmc, b.wzmc from jksb_recordtest a inner join jksbb b on a.jcsbId=b.Id " +
                string.Format(" where a.jcsbId={0} and a.czId={1} and testTime between '{2}' and '{3}' ", jksbId, czId,
                beginTime.ToString("yyyy-MM-dd HH:mm:ss"), endTime.ToString("yyyy-MM-dd HH:mm:ss"));
            int iCount = DatabaseHelper.DBAPI.QueryEach(str, sr =>
            {
                string time = Convert.ToDateTime(sr["TestTime"].ToString()).ToString("yyMMdd HH:mm");
                lstMax.Add(new SeriesPoint(time, Convert.ToDouble(sr["max"].ToString().Trim())));
                lstMin.Add(new SeriesPoint(time, Convert.ToDouble(sr["min"].ToString().Trim())));
                lstAVG.Add(new SeriesPoint(time, Convert.ToDouble(sr["avg"].ToString().Trim())));
                // Each row overwrites sbmc, so the name from the last row is returned.
                sbmc = sr["sbmc"].ToString().Trim();
            });

            // This order must match indices 0, 1 and 2 in DisplayJKSBChart2D.
            points.Add(lstMax);
            points.Add(lstMin);
            points.Add(lstAVG);
            name = sbmc;
            return iCount;
        }

    }
}
