/*
 * Converts two-byte readings into temperature and current values and parses space-separated hex
 * text into bytes.
 */
using System;

namespace fenriFen
{
    internal class dlhljc
    {
        /// <summary>
        /// 数据转换成温度
        /// </summary>
        public static double GetTemperatureValue(byte p1, int p2)
        {
            double t = 0.0;
            try
            {
                // The reading is p1 as the high byte plus p2. For example, p1 0x3F and p2 252 give
                // 16380, and 16380 / 81.9 - 200 = 0.00; a zero reading gives -200.
                int tm1 = (p1 << 8);
                int Temp = tm1 + p2;
                t = Math.Round(Temp / 81.9 - 200, 2);
            }
            catch
            {
                t = 0.0;
            }
            return t;
        }

        /// <summary>
        /// 数据转换成电流
        /// </summary>
        public static double GetCurrentValue(byte p1, int p2)
        {
            double t = 0.0;
            try
            {
                int tm1 = (p1 << 8);
                int Temp = tm1 + p2;
                // A zero reading gives (0 - 7.5) * 100 / 0.625 = -1200, and 65535 gives (10 - 7.5)
                // * 100 / 0.625 = 400.
                double Current = Temp / 6553.5 - 7.5;
                t = Math.Round(Current * 100 / 0.625, 2);
            }
            catch
            {
                t = 0.0;
            }
            return t;
        }

        /// <summary>
        /// 将一个16进制字符串转换为字节数组。
        /// </summary>
        /// <param name="hexString">以空格的形式表示的16进制字符串。如"00 FF  "</param>
        public static byte[] StrToHexByte(string hexString)
        {
            // Spaces are removed first, so "00 FF" becomes "00FF" and yields {0x00, 0xFF}.
            hexString = hexString.Replace(" ", "");
            if ((hexString.Length % 2) != 0) hexString += " ";

            byte[] array = new byte[hexString.Length / 2];

            for (int i = 0; i < array.Length; i++)
            {
                array[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);
            }
            return array;
        }
    }
}
