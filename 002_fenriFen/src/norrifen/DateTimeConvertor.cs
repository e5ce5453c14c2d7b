/*
 * WPF value converter that formats a DateTime with the format string given as ConverterParameter,
 * or shows the value's plain ToString text when no non-empty string parameter is given; converting
 * back always yields null.
 */
using System;

using System.Windows.Data;

namespace fenriFen.norrifen
{
    /// <summary>
    /// 日期格式转换
    /// </summary>
    public class DateTimeConvertor : IValueConverter
    {
        /// <summary>
        /// 参数为非空格式字符串时按该格式显示日期，否则直接显示
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return (parameter is string && parameter.ToString() != string.Empty) ? ((DateTime)value).ToString(parameter.ToString()) : value.ToString();
        }

        /// <summary>
        /// 被调用的返回结果为 null时 不显示 
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
