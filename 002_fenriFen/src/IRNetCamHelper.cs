/*
 * Logs infrared cameras in and out, and starts and stops their thermometry through static calls
 * into MStationLib and CHCNetSDK. An instance loads the station's alarm thresholds once, in its
 * constructor. Each ReadData call fetches all rule readings as text and parses them into
 * cam.values under cam.locker. It then ranks each value against the thresholds, reports and stores
 * any alarm, and keeps the reading in memory. After a long enough gap, the kept readings for that
 * camera are summarised per rule, dropped and written as one transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using DataTranLib;
namespace fenriFen
{
    public class IRNetCamHelper
    {
        /// <summary>
        /// One threshold row. rank is 3, 2 or 1 for types R3, R2 and R1, and 0 for any other type.
        /// [min, max] is an inclusive temperature range, and IDArray lists the camera IDs it
        /// applies to.
        /// </summary>
        private class RankValue
        {
            public int rank { get; set; }
            public float max { get; set; }
            public float min { get; set; }
            public int[] IDArray { get; set; }
        }

        /// <summary>
        /// One snapshot of a camera's rule values, taken at Time.
        /// </summary>
        private class IRCamReading
        {
            public int CamID { get; set; }
            public DateTime Time { get; set; }
            public List<IRNetCam.RuleValue> RuleValues { get; set; }
            public IRCamReading() { RuleValues = new List<IRNetCam.RuleValue>(); }
        }

        /// <summary>
        /// Loaded in "order by type desc" order, so R3 rows come before R2 and R1. GetRank returns
        /// the first match, so where ranges overlap the higher rank wins.
        /// </summary>
        private List<RankValue> lstRank = new List<RankValue>();
        /// <summary>
        /// Grows on every reading and is only trimmed per camera when that camera's summary is
        /// taken.
        /// </summary>
        private List<IRCamReading> lstReading = new List<IRCamReading>();

        public IRNetCamHelper()
        {
            try
            {
                // Selects this station's threshold rows whose parameter type name contains the
                // given text. Any failure is only logged, which leaves lstRank partly filled or
                // empty; with no rows, GetRank returns 0 and no alarms are raised.
                string sql = string.Format("select a.id, a.type, a.`MaxValue`, a.`MinValue`, a.jcsbId from bjtjb a inner join whb_cslx b on a.cslxid = b.id where a.czId={0} and b.csmc like '%红外测温%' order by type desc", AppState.StationId);
                DataTable dt = DatabaseHelper.DBAPI.Query(sql);
                foreach (DataRowView row in dt.DefaultView)
                {
                    lstRank.Add(new RankValue()
                    {
                        rank = (row["type"].ToString() == "R3") ? 3 : ((row["type"].ToString() == "R2") ? 2 : ((row["type"].ToString() == "R1") ? 1 : 0)),
                        max = Convert.ToSingle(row["MaxValue"]),
                        min = Convert.ToSingle(row["MinValue"]),
                        IDArray = GetIDArray(row["jcsbId"].ToString(), ',')
                    });
                }
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("IRNetCamHelper() ctor,", ex.Message);
            }
        }

        public static bool Login(IRNetCam cam)
        {
            string msg = "";
            // A negative user ID means the login failed. The native message is logged, and the
            // negative ID stays in cam.camUserId.
            cam.camUserId = MStationLib.CamLogin(cam.dev.devip, cam.dev.port, cam.dev.usr, cam.dev.pwd, out msg);
            bool ret = cam.camUserId >= 0;
            if (!ret)
            {
                Log.WriteLogEntry("IRNetCamHelper.Login()", string.Format("登录失败.{0}", msg));
            }
            return ret;
        }

        public static bool Logout(IRNetCam cam)
        {
            try
            {
                return CHCNetSDK.NET_DVR_Logout(cam.camUserId);
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("IRNetCamHelper.Logout()", string.Format("error, {0}", ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Stops live play before logging out, and resets each handle to -1. A second call
        /// therefore does nothing, and a failure in StopRealPlay does not prevent the logout.
        /// </summary>
        public static void TryStopAndLogout(IRNetCam cam)
        {
            string msg = "";
            try
            {
                if (cam.camUserId > -1)
                {
                    if (cam.realHandle > -1)
                    {
                        try { CHCNetSDK.NET_DVR_StopRealPlay(cam.realHandle); } catch(Exception ex) { msg += ex.Message; }
                        cam.realHandle = -1;
                    }
                    CHCNetSDK.NET_DVR_Logout(cam.camUserId);
                    cam.camUserId = -1;
                }
            }
            catch (Exception ex)
            {
                msg += ex.Message;
                Log.WriteLogEntry("TryStopAndLogout()", ex.Message);
            }
        }

        public static bool StartDetecting(IRNetCam cam)
        {
            string msg = "";
            try
            {
                bool ret = MStationLib.CamThermometryStart(cam.camUserId, out msg);
                Log.WriteLogEntry("IRNetCamHelper.StartDetecting()", string.Format("CamThermometryStart({0}) {1}, {2}", cam.camUserId, ret, msg));
                return ret;
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("IRNetCamHelper.StartDetecting()", string.Format("error, {0}", ex.Message));
                return false;
            }
        }

        public static bool StopDetecting(IRNetCam cam)
        {
            string msg = "";
            try
            {
                bool ret = MStationLib.CamThermometryStop(cam.camUserId, out msg);
                Log.WriteLogEntry("IRNetCamHelper.StopDetecting()", string.Format("{0}, {1}", ret, msg));
                return ret;
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("IRNetCamHelper.StopDetecting()", string.Format("error, {0}", ex.Message));
                return false;
            }
        }

        public bool ReadData(IRNetCam cam)
        {
            try
            {
                var now = DateTime.Now;
                // Computed before the parse below resets cam.time. It compares against the
                // previous successfully parsed reading, so it is true only when at least five
                // minutes have passed since then.
                var fiveMinTime = (now - cam.time).TotalSeconds >= (5 * 60);
                // 1000 is only the starting capacity; Append grows the builder as needed.
                var sb = new StringBuilder(1000);
                var ret = MStationLib.CamThermometryReadAll(cam.camUserId, sb);
                // Short-circuits, so the text is parsed only when the native read succeeded.
                ret = ret && ReadData(cam, sb.ToString());
                if (ret)
                {
                    // GetRange returns a new list. Later Clear calls on cam.values therefore do
                    // not empty the stored reading.
                    var reading = new IRCamReading() { CamID = cam.ID, Time = now, RuleValues = cam.values.GetRange(0, cam.values.Count) };
                    DoOneReading(reading, now);
                    if (fiveMinTime)
                    {
                        // Taken before RemoveAll, because Summary reads the very entries that are
                        // removed next.
                        var tmp = Summary(cam.ID);
                        lstReading.RemoveAll(r => r.CamID == cam.ID);
                        var bSave = SaveToDB(tmp, now);
                    }
                }
                return ret;
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("IRNetCamHelper.ReadData()", string.Format("error, {0}, {1}", ex.Message, ex.StackTrace));
                return false;
            }
        }

        /// <summary>
        /// Expects lines separated by '\n' with '|'-separated fields: id|name|max|min|avg. A
        /// three-field line such as "2|Spot|45.5" sets Max, Min and Avg all to 45.5. Lines with
        /// fewer fields are skipped, and numbers are parsed with the current culture. Text without
        /// any '|' returns false and leaves cam.values and cam.time unchanged.
        /// </summary>
        private bool ReadData(IRNetCam cam, string readings)
        {
            if (readings.Contains('|'))
            {
                lock (cam.locker)
                {
                    cam.values.Clear();
                    var lines = readings.Split(new char[] { '\n' });
                    foreach (var l in lines)
                    {
                        var items = l.Split(new char[] { '|' });
                        if (items.Length >= 5)
                        {
                            cam.values.Add(new IRNetCam.RuleValue() { RuleID = Convert.ToInt32(items[0]), Name = items[1], Max = Convert.ToSingle(items[2]), Min = Convert.ToSingle(items[3]), Avg = Convert.ToSingle(items[4]) });
                        }
                        else if (items.Length >= 3)
                        {
                            var val = Convert.ToSingle(items[2]);
                            cam.values.Add(new IRNetCam.RuleValue() { RuleID = Convert.ToInt32(items[0]), Name = items[1], Max = val, Min = val, Avg = val });
                        }
                    }
                }
                // Updated even when no line parsed. The result is then false, but the timestamp
                // has still moved.
                cam.time = DateTime.Now;
                return cam.values.Count > 0;
            }
            else
                return false;
        }

        /// <summary>
        /// Converts a delimited list such as "3,7" into {3, 7}. An empty or non-numeric item throws
        /// FormatException.
        /// </summary>
        private int[] GetIDArray(string ids, char dilimiter)
        {
            var lst = new List<int>();
            ids.Split(new char[] { dilimiter }).ToList().ForEach(s => lst.Add(Convert.ToInt32(s)));
            return lst.ToArray();
        }

        private void DoOneReading(IRCamReading reading, DateTime time)
        {
            foreach (var v in reading.RuleValues)
            {
                // Only rule values with a rank above 0 raise a message and get their own database
                // row.
                var rank = GetRank(reading.CamID, v);
                if (rank > 0)
                {
                    var strRank = (rank == 3) ? "危急" : ((rank == 2) ? "严重" : ((rank == 1) ? "一般" : ""));
                    // The maximum is shown with one decimal, so Max 85.26 appears as "85.3" after
                    // the rank's label text.
                    var info = (rank == 0) ? "" : string.Format("{0}报警, 最高温度已达{1}℃。", strRank, v.Max.ToString("f1"));
                    Monitor.MonitorCenter(info);
                    var bSave = SaveToDB(reading.CamID, time, v, rank, info);
                }
                lstReading.Add(reading);
            }
        }

        /// <summary>
        /// Compares only val.Max, with inclusive bounds, so Max 80 matches a row with min 70 and
        /// max 80. Returns 0 when no row matches both the camera and the range.
        /// </summary>
        private int GetRank(int camId, IRNetCam.RuleValue val)
        {
            foreach (var rv in lstRank)
            {
                if (rv.IDArray.Contains(camId) && val.Max >= rv.min && val.Max <= rv.max)
                    return rv.rank;
            }
            return 0;
        }

        private IRCamReading Summary(int camId)
        {
            var ret = new IRCamReading() { CamID = camId, Time = DateTime.Now };
            var lst = new List<IRNetCam.RuleValue>();
            lstReading.FindAll(r => r.CamID == camId).ForEach(r => lst.AddRange(r.RuleValues));
            // Only rule IDs 0 to 20 inclusive are summarised; values with other IDs are dropped.
            for (int i = 0; i <= 20; i++)
            {
                if (lst.Exists(c => c.RuleID == i))
                {
                    var values = lst.FindAll(r => r.RuleID == i);
                    var name = values.FirstOrDefault().Name;
                    // Each rule keeps the highest Max, the lowest Min and the mean of Avg. For
                    // example, two readings with Max 40/45, Min 30/32 and Avg 35/37 give 45, 30
                    // and 36. Name comes from the first value found.
                    var max = values.Max(x => x.Max);
                    var min = values.Min(x => x.Min);
                    var avg = values.Average(x => x.Avg);
                    ret.RuleValues.Add(new IRNetCam.RuleValue() { RuleID = i, Name = name, Max = max, Min = min, Avg = avg });
                }
            }
            return ret;
        }

        private bool SaveToDB(int camId, DateTime time, IRNetCam.RuleValue val, int rank, string info)
        {
            // Single quotes in info are doubled before it goes inside the quoted literal.
            // ViewStatus is fixed at 1 and DisposeStatus at 0.
            var sql = "insert into jksb_recordtest(TestTime, jcsbId, ViewStatus, TestTypeId, PoliceRankID, DisposeStatus, max, min, avg, czId, PoliceDetails) values" +
                string.Format("('{0}', {1}, 1, {2}, {3}, 0, {4}, {5}, {6}, '{7}', '{8}'); ", time.ToString("yyyy-MM-dd HH:mm:ss"), camId, val.RuleID, rank, val.Max, val.Min, val.Avg, AppState.StationId, info.Trim().Replace("'", "''"));
            var ret = DatabaseHelper.DBAPI.ExecuteSQL(sql);
            // True only when the insert reports at least one affected row.
            return ret > 0;
        }

        private bool SaveToDB(IRCamReading reading, DateTime time)
        {
            var sqlLst = new List<string>();
            foreach (var v in reading.RuleValues)
            {
                // The rank is recomputed from the summarised Max, so a summary row can carry a
                // rank even though PoliceDetails is left empty.
                var rank = GetRank(reading.CamID, v);
                var sql = "insert into jksb_recordtest(TestTime, jcsbId, ViewStatus, TestTypeId, PoliceRankID, DisposeStatus, max, min, avg, czId, PoliceDetails) values" +
                    string.Format("('{0}', {1}, 1, {2}, {3}, 0, {4}, {5}, {6}, '{7}', ''); ", time.ToString("yyyy-MM-dd HH:mm:ss"), reading.CamID, v.RuleID, rank, v.Max, v.Min, v.Avg, AppState.StationId);
                sqlLst.Add(sql);
            }
            // All rule rows for the summary go through one transactionOp call, and its result is
            // returned as is.
            var ret = DatabaseHelper.DBAPI.transactionOp(sqlLst);
            return ret;
        }
    }
}
