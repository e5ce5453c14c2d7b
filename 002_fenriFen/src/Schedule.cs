/*
 * Reads schedule plans (rwjhb joined with rwb for rwmc) and duty windows (zyb) for the station in
 * AppState.StationId from MySQL, and maps each row to a PlanEntry or a DetaineeWindow.
 * GetRWJHBegin loads the idle plans and uses AtTime to pick the one due in the current minute.
 * AtTime handles daily (jhlx 1), weekly (2) and monthly (3) plans. Do_Expire updates the run
 * counters and states in the database so that plans become eligible again. The class keeps no
 * state of its own, and each call queries the database again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Timers;
using System.Windows.Threading;
using System.Net.Sockets;
using System.Collections.Concurrent;
using MySql.Data.MySqlClient;

namespace fenriFen
{
    /// <summary>
    /// Has no fields. Each call queries the database again.
    /// </summary>
    class Schedule
    {
        #region 任务计划
        /// <summary>
        /// 获取当前即时任务
        /// </summary>
        /// <returns></returns>
        public PlanEntry GetRWJHBegin()
        {
            // Only plans that are idle (zxzt null or 0) and still have runs left (zjzxcs below
            // zxcs, or an end time jssj) are loaded. AtTime then selects by clock.
            var sql = string.Format("select a.*, b.rwmc from rwjhb a inner join rwb b on a.rwid=b.id where a.czId='{0}' and ifnull(zxzt, 0)=0 and (ifnull(zjzxcs,0) < ifnull(zxcs, 0) or ifnull(jssj, '') <> '')", MySqlHelper.EscapeString(AppState.StationId ?? string.Empty));
            var list = new List<PlanEntry>();
            // The station id is escaped with MySqlHelper.EscapeString, and a null StationId
            // filters on an empty czId.
            var cnt = DatabaseHelper.DBAPI.QueryEach(sql, sr => list.Add(CreateRWJH(sr)));
            // Returns the first matching plan in query order, or null when none is due. A parse
            // error in AtTime, such as a non-numeric qdsj, is not caught here.
            return list.Find(jh => AtTime(jh, DateTime.Now));
        }
        /// <summary>
        /// 执行任务 清零、过期
        /// </summary>
        /// <returns></returns>
        public bool Do_Expire()
        {
            // Runs two updates in one transaction. The first resets zjzxcs to 0 for idle plans
            // that have used up their runs and whose last start zjqdsj is more than an hour old,
            // which lets GetRWJHBegin load them again. The second sets zxzt from 1 to 0 once the
            // last start is more than 8 hours (28800 s) old. Rows with a null zjqdsj match neither
            // update, because UNIX_TIMESTAMP(NULL) yields NULL.
            try
            {
                var reset = "update rwjhb set zjzxcs=0 where zxzt=0 and zjzxcs >= zxcs and (UNIX_TIMESTAMP(now()) - UNIX_TIMESTAMP(zjqdsj) > 3600) ";
                var expire = string.Format("update rwjhb set zxzt=0 where zxzt=1 and (UNIX_TIMESTAMP(now()) - UNIX_TIMESTAMP(zjqdsj) > 3600*{0}) ", 8);
                var list = new List<string>();
                list.Add(reset); list.Add(expire);
                // Returns the result of transactionOp. After a logged exception the method returns
                // false.
                return DatabaseHelper.DBAPI.transactionOp(list);
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("Do_Expire()", ex.Message);
            }
            return false;
        }
        /// <summary>
        /// 获取当前专用值守动态测试
        /// </summary>
        /// <returns></returns>
        public List<DetaineeWindow> GetZYDKBegin()
        {
            // Selects active duty windows: zydk 1, a jksbId, zyzt 0 or null, and the current time
            // inside qssj..zzsj, with both ends included by BETWEEN.
            var sql = string.Format("select * from zyb where czId='{0}' and zydk=1 and jksbId is not null and ifnull(zyzt,0)=0 and now() between qssj and zzsj ", MySqlHelper.EscapeString(AppState.StationId ?? string.Empty));
            var list = new List<DetaineeWindow>();
            var cnt = DatabaseHelper.DBAPI.QueryEach(sql, sr => list.Add(CreateZY(sr)));
            return list;
        }
        /// <summary>
        /// 获取已过期专用值守动态测试
        /// </summary>
        /// <returns></returns>
        public List<DetaineeWindow> GetZYDKEnd()
        {
            // Selects windows that are still marked 1 but have passed zzsj, so the caller can
            // close them. The station filter is the same as in GetZYDKBegin.
            var sql = string.Format("select * from zyb where czId='{0}' and zydk=1 and jksbId is not null and ifnull(zyzt,0)=1 and now() > zzsj ", MySqlHelper.EscapeString(AppState.StationId ?? string.Empty));
            var list = new List<DetaineeWindow>();
            var cnt = DatabaseHelper.DBAPI.QueryEach(sql, sr => list.Add(CreateZY(sr)));
            return list;
        }
        /// <summary>
        /// ID and zyzt become -1 when they are not integers. If a date fails to parse, the error is
        /// logged and the object is returned with the remaining fields left at their defaults.
        /// </summary>
        private DetaineeWindow CreateZY(MySqlDataReader sr)
        {
            int v = -1;
            DetaineeWindow zb = new DetaineeWindow();
            try
            {
                zb.ID = int.TryParse(sr["ID"].ToString(), out v) ? v : -1;
                zb.zyxm = sr["zyxm"].ToString();
                zb.zybh = sr["zybh"].ToString();
                zb.jksbId = sr["jksbId"].ToString();
                zb.qssj = DateTime.Parse(sr["qssj"].ToString());
                zb.zzsj = DateTime.Parse(sr["zzsj"].ToString());
                zb.zyzt = int.TryParse(sr["zyzt"].ToString(), out v) ? v : -1;
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("CreateZY()", ex.Message);
            }
            return zb;
        }
        /// <summary>
        /// Maps a joined rwjhb/rwb row. Integer columns that are null or non-numeric become -1, and
        /// null text columns become "" because DBNull.ToString() is empty. An exception is logged
        /// and leaves the later fields at their defaults.
        /// </summary>
        private PlanEntry CreateRWJH(MySqlDataReader sr)
        {
            DateTime? dt = null;
            int v = -1;
            PlanEntry jh = new PlanEntry();
            try
            {
                jh.ID = int.TryParse(sr["ID"].ToString(), out v) ? v : -1;
                jh.rwId = int.TryParse(sr["rwId"].ToString(), out v) ? v : -1;
                jh.rwmc = sr["rwmc"].ToString();
                jh.jhlx = int.TryParse(sr["jhlx"].ToString(), out v) ? v : -1;
                jh.lxf = int.TryParse(sr["lxf"].ToString(), out v) ? v : -1;
                jh.zxcs = int.TryParse(sr["zxcs"].ToString(), out v) ? v : -1;
                jh.qdsj = sr["qdsj"].ToString();
                jh.jssj = sr["jssj"].ToString();
                jh.zxzq = sr["zxzq"].ToString();
                // dt is a null DateTime?, used so that a NULL zjqdsj or zjjssj stays null instead
                // of being parsed.
                jh.zjqdsj = sr["zjqdsj"] is DBNull || sr["zjqdsj"] == null ? dt : DateTime.Parse(sr["zjqdsj"].ToString());
                jh.zjjssj = sr["zjjssj"] is DBNull || sr["zjjssj"] == null ? dt : DateTime.Parse(sr["zjjssj"].ToString());
                jh.zjzxcs = int.TryParse(sr["zjzxcs"].ToString(), out v) ? v : -1;
                jh.zxzt = int.TryParse(sr["zxzt"].ToString(), out v) ? v : -1;
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("CreateRWJH()", ex.Message);
            }
            return jh;
        }
        /// <summary>
        /// 计划任务
        /// </summary>
        /// <param name="jh"></param>
        /// <param name="now"></param>
        /// <returns></returns>
        private bool AtTime(PlanEntry jh, DateTime now)
        {
            // qdsj is expected as "HH:mm". s holds the hour and minute parts that the checks below
            // read.
            var s = jh.qdsj.Split(':');
            // A polling plan saved with an end time ("HH:mm", zxcs 0) runs until that minute.
            var e = jh.jssj.Split(':');
            // && binds tighter than ||, so a plan qualifies when it has runs left (zxcs > 0 and
            // zjzxcs < zxcs) or has an end time, and it also needs a start time with two parts.
            if ((jh.zxcs > 0 && jh.zxcs > jh.zjzxcs || e.Length >= 2) && s.Length >= 2)
            {
                // Convert.ToInt32 throws on a non-numeric part, and the exception propagates to
                // the caller.
                var h = Convert.ToInt32(s[0]);
                var m = Convert.ToInt32(s[1]);
                // okf is the first run. It fires only in the exact start minute and only while no
                // run has been counted. For example, qdsj "08:30", now 08:30 and zjzxcs 0 give
                // true.
                var okf = h == now.Hour && m == now.Minute && !(jh.zjzxcs > 0);
                // Later runs of a multi-run plan may fire in any minute strictly between the start
                // and start + 8 h. For 08:30 that is minute-of-day 511 to 989, i.e. 08:31 to
                // 16:29. A plan with an end time repeats until that minute instead. The window does
                // not wrap past midnight.
                var end = e.Length >= 2 ? Convert.ToInt32(e[0]) * 60 + Convert.ToInt32(e[1]) : (h + 8) * 60 + m;
                // With jssj "17:00", end is 1020, so a plan starting at 08:30 matches from 08:31
                // through 16:59.
                var ok = (jh.zxcs > 1 && jh.zjzxcs < jh.zxcs || e.Length >= 2) && now.Hour * 60 + now.Minute > h * 60 + m && now.Hour * 60 + now.Minute < end;
                // jhlx 1 ignores the date. Values other than 1, 2 and 3, including 0, fall through
                // to false.
                if (jh.jhlx == 1) // 0 立即执行 1 计划任务 2 每周 3 每月
                {
                    return okf || ok;
                }
                else if (jh.jhlx == 2)
                {
                    // 2 每周 eg : "星期一,星期二,星期三" or, as Frm_Jhgl saves it, "日,一,三"
                    var from = "一,二,三,四,五,六,日".Split(',');
                    // The entries in to line up by index with from. "星期一" becomes "星期Monday",
                    // which still contains "Monday", and "日" maps to Sunday.
                    var to = "Monday,Tuesday,Wednesday,Thursday,Friday,Saturday,Sunday".Split(',');
                    var curr = jh.zxzq;
                    for (int i = 0; i < 7; i++) {
                        // Chinese day characters are replaced by DayOfWeek names, then matched by
                        // substring.
                        curr = curr.Replace(from[i], to[i]);
                    }
                    // The match is on DayOfWeek.ToString(), which gives the English day names.
                    if (curr.Contains(now.DayOfWeek.ToString())) {
                        if (okf || ok) {
                            return true;
                        }
                    }
                }
                else if (jh.jhlx == 3)
                {
                    // 3 每月 eg : ",1,22,31,"
                    var curr = ("," + jh.zxzq + ",").Replace(",0", ",");
                    // zxzq is wrapped in commas and ",0" is stripped, so "01,22" becomes ",1,22,"
                    // and day 22 matches ",22,". Day 31 can only match in months that have one.
                    if (curr.Contains(string.Format(",{0},", now.Day))) {
                        if (okf || ok) {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        #endregion
        /// <summary>
        /// One plan row. AtTime reads qdsj (start "HH:mm"), jssj (optional end "HH:mm"), zxcs and
        /// zjzxcs (run limit and count), jhlx and zxzq. Integer fields are -1 when they could not
        /// be parsed.
        /// </summary>
        public class PlanEntry
        {
            public int ID { get; set; }
            public int rwId { get; set; }
            public string rwmc { get; set; }
            public int jhlx { get; set; }
            public int lxf { get; set; }
            public int zxcs { get; set; }
            public string qdsj { get; set; }
            public string jssj { get; set; }
            /// <summary>
            /// Holds weekday names for jhlx 2 or day numbers for jhlx 3, separated by commas.
            /// </summary>
            public string zxzq { get; set; }
            public int zjzxcs { get; set; }
            public DateTime? zjqdsj { get; set; }
            public DateTime? zjjssj { get; set; }
            /// <summary>
            /// GetRWJHBegin loads only rows where this is 0 or null. Do_Expire moves 1 back to 0.
            /// </summary>
            public int zxzt { get; set; }
        }
        /// <summary>
        /// One duty row from zyb. GetZYDKBegin returns rows with zyzt 0 inside qssj..zzsj, and
        /// GetZYDKEnd returns rows with zyzt 1 after zzsj.
        /// </summary>
        public class DetaineeWindow
        {
            public int ID { get; set; }
            public string zyxm { get; set; }
            public string zybh { get; set; }
            public DateTime qssj { get; set; }
            public DateTime zzsj { get; set; }
            public string jksbId { get; set; }
            public int zyzt { get; set; }
        }
    }
}
