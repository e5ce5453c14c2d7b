/*
 * Converts two-byte sensor readings into engineering values and parses hex text into bytes.
 */
using System;

namespace fenriFen
{
    class SensorValueConverter
    {
        //温度
        public static double GetTemperatureValue(byte HighData, int LowData)
        {
            double retn = 0;
            try
            {
                // High byte shifted left by 8 plus the low part gives the raw count, scaled as
                // count/81.9 - 200 and rounded to 2 places; e.g. 16380 gives 200 - 200 = 0.
                int bitNum = Convert.ToInt32(HighData << 8);
                int num = bitNum + LowData;
                retn = Math.Round((num / 81.9 - 200), 2);
            }
            catch
            {
                retn = 0;
            }
            return retn;
        }

        //电流
        public static double GetCurrentValue(byte HighData, int LowData)
        {
            double retn = 0;
            try
            {
                int bitNum = System.Convert.ToInt32(HighData << 8);
                int num = bitNum + LowData;
                // Raw count/6553.5 - 7.5, then ×100/0.625 (that is ×160), rounded to 2 places;
                // e.g. 52428 gives 8.0 - 7.5 = 0.5, then 80.
                double x1 = (double)num / 6553.5;
                double x2 = x1 - 7.5;
                retn = Math.Round((x2 * 100) / 0.625, 2);
            }
            catch
            {
                retn = 0;
            }
            return retn;
        }

        public static byte[] StrToHexByte(string hexString)
        {
            // Spaces are removed first, then each pair of characters is parsed as one hex byte,
            // e.g. "0A FF" gives {0x0A, 0xFF}; an odd-length string gets a space appended before
            // pairing.
            hexString = hexString.Replace(" ", "");
            if ((hexString.Length % 2) != 0)
                hexString += " ";
            byte[] returnBytes = new byte[hexString.Length / 2];
            for (int i = 0; i < returnBytes.Length; i++)
                returnBytes[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);
            return returnBytes;
        }
    }
}
