/*
 * Chooses a text brush for a grid row from the row's own columns. Rows that are not a DataRowView
 * are black. When xfsb is "1", the colour comes from the inspection interval and date. Otherwise
 * it comes from comparing the quantity with the two threshold columns. The result is orange (1),
 * red (2) or black (0).
 */
using System;
using System.Data;
using System.Windows.Data;
using System.Windows.Media;

namespace fenriFen
{
    public class BPBJRowTextStyleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is DataRowView)
            {
                DataRowView drv = value as DataRowView;
                var st = 0;

                // When xfsb is "1" but jcqx is empty, neither branch below runs, so st stays 0 and
                // the row is black.
                var xfsb = drv["xfsb"]?.ToString() == "1";
                if (xfsb && !string.IsNullOrEmpty(drv["jcqx"]?.ToString()))
                {
                    int jcqx = System.Convert.ToInt32(drv["jcqx"].ToString());
                    // A null or DBNull jcrq becomes DateTime.MinValue, so the elapsed days are
                    // huge and the row is always marked overdue (1).
                    DateTime jcrq = drv["jcrq"] != null && !(drv["jcrq"] is System.DBNull) ? (DateTime)drv["jcrq"] : DateTime.MinValue;
                    // jcqx counts 30-day months. For example, jcqx=6 gives 180 days, and a jcrq
                    // 200 days ago gives st=1 (orange).
                    st = (DateTime.Now - jcrq).TotalDays < jcqx * 30 ? 0 : 1;
                }
                else if (!xfsb)
                {
                    // -1 stands for an empty column, and every comparison below requires a value
                    // >= 0, so an empty threshold or quantity turns that check off.
                    var sl = -1;
                    var bsl = -1;
                    var ysl = -1;
                    if (!string.IsNullOrEmpty(drv["bjsl"]?.ToString()))
                    {
                        bsl = System.Convert.ToInt32(drv["bjsl"].ToString());
                    }
                    if (!string.IsNullOrEmpty(drv["yjsl"]?.ToString()))
                    {
                        ysl = System.Convert.ToInt32(drv["yjsl"].ToString());
                    }
                    if(!string.IsNullOrEmpty(drv["sl"]?.ToString()))
                    {
                        sl = System.Convert.ToInt32(drv["sl"].ToString());
                    }
                    // Red wins over orange. With sl=3, bjsl=5 the row is red. With sl=8, bjsl=5,
                    // yjsl=10 it is orange.
                    if (bsl >= 0 && sl >= 0 && sl <= bsl)
                    {
                        st = 2;
                    }
                    else if (ysl >= 0 && sl >= 0 && sl <= ysl)
                    {
                        st = 1;
                    }
                }
                switch(st)
                {
                    case 1: return Brushes.Orange;
                    case 2: return Brushes.Red;
                    default: return Brushes.Black;
                }
            }
            return Brushes.Black;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Colours are one-way; a brush cannot be turned back into a row.
            throw new NotSupportedException();
        }
    }
}
