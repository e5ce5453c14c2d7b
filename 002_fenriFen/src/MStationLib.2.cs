/*
 * Declares P/Invoke entry points into MStationLib.dll for camera login and logout, PTZ control and
 * queries, presets, image capture and temperature measurement. Each call reports its text through
 * an out msg string; CamLogin returns the int user id that the other calls take.
 * CamThermometryRead is wrapped so that one reading fills a ThermometryReading object. Serialize
 * turns such objects, or any data contract, into a JSON string.
 */
using System.Runtime.InteropServices;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace fenriFen
{
    public class MStationLib
    {
        /// <summary>
        /// The ip, account, password and path strings are marshalled as ANSI, while msg comes back
        /// as a wide string.
        /// </summary>
        [DllImport("MStationLib.dll")]
        public static extern int CamLogin([MarshalAs(UnmanagedType.LPStr)] string ip, int port, [MarshalAs(UnmanagedType.LPStr)] string account, [MarshalAs(UnmanagedType.LPStr)] string password, [MarshalAs(UnmanagedType.LPWStr)] out string msg);

        [DllImport("MStationLib.dll")]
        public static extern bool CamLogout(int userId, [MarshalAs(UnmanagedType.LPWStr)] out string msg);

        [DllImport("MStationLib.dll")]
        public static extern bool CamPTZControl(int userId, int channel, int cmd, bool startOrStop, [MarshalAs(UnmanagedType.LPWStr)] out string msg);

        [DllImport("MStationLib.dll")]
        public static extern bool CamPTZGetCurrent(int userId, ref int pan, ref int tilt, ref int zoom, [MarshalAs(UnmanagedType.LPWStr)] out string msg);

        [DllImport("MStationLib.dll")]
        public static extern bool CamPTZGetScope(int userId, ref int panMin, ref int panMax, ref int tiltMin, ref int tiltMax, ref int zoomMin, ref int zoomMax, [MarshalAs(UnmanagedType.LPWStr)] out string msg);

        [DllImport("MStationLib.dll")]
        public static extern bool CamPresetCommand(int userId, int channel, int index, int cmd, [MarshalAs(UnmanagedType.LPWStr)] out string msg);

        [DllImport("MStationLib.dll")]
        public static extern bool CamCapture(int userId, int channel, [MarshalAs(UnmanagedType.LPStr)] string path, [MarshalAs(UnmanagedType.LPWStr)] out string msg);

        [DllImport("MStationLib.dll")]
        public static extern bool CamThermometryStart(int userId, int channel, [MarshalAs(UnmanagedType.LPWStr)] out string msg);

        [DllImport("MStationLib.dll")]
        public static extern bool CamThermometryStop(int userId, int channel, [MarshalAs(UnmanagedType.LPWStr)] out string msg);

        /// <summary>
        /// Carries one temperature reading, with its date, time, maximum, minimum, average and
        /// message. The DataMember attributes let Serialize write it as JSON.
        /// </summary>
        [DataContract]
        public class ThermometryReading
        {
            [DataMember]
            public int date;
            [DataMember]
            public int time;
            [DataMember]
            public float max;
            [DataMember]
            public float min;
            [DataMember]
            public float avg;
            [DataMember]
            public string msg;
        }
        [DllImport("MStationLib.dll")]
        private static extern bool CamThermometryRead(int userId, int channel, ref int date, ref int time, ref float max, ref float min, ref float avg, [MarshalAs(UnmanagedType.LPStr)] out string msg);
        /// <summary>
        /// Passes the object's fields by reference, so the native call writes straight into them.
        /// Because dat's fields are read, dat must not be null. This native msg is marshalled as
        /// ANSI, unlike the other calls.
        /// </summary>
        public static bool CamThermometryRead(int userId, int channel, ref ThermometryReading dat)
        {
            return CamThermometryRead(userId, channel, ref dat.date, ref dat.time, ref dat.max, ref dat.min, ref dat.avg, out dat.msg);
        }

        /// <summary>
        /// Writes obj with DataContractJsonSerializer into a memory stream and decodes the bytes as
        /// UTF-8.
        /// </summary>
        public static string Serialize<T>(T obj)
        {
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
            using (MemoryStream msTestData = new MemoryStream())
            {
                serializer.WriteObject(msTestData, obj);
                byte[] jsonData = msTestData.ToArray();
                return Encoding.UTF8.GetString(jsonData, 0, jsonData.Length);
            }
        }
    }
}
