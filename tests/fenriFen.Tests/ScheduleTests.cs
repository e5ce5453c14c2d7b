/*
 * Tests Schedule against plans in rwjhb linked to tasks in rwb, and against work windows in zyb,
 * all under station 9102. The constructor sets that station in AppState.StationId before each
 * test. Each plan case builds its start time, weekday list or day-of-month list from the current
 * clock, inserts the plan, then asks GetRWJHBegin for a due plan. SteadyNow first waits until
 * neither the minute nor the day can roll over during the case. Dispose deletes the station's rows
 * from all three tables.
 */
using System;
using System.Linq;
using System.Threading;
using Xunit;

namespace fenriFen.Tests
{
    /// <summary>Schedule: due plans of rwjhb, their expiry, and the work windows of zyb.</summary>
    public class ScheduleTests : IDisposable
    {
        const int Cz = 9102;
        /// <summary>
        /// Weekday names indexed by (int)DayOfWeek, Sunday at 0.
        /// </summary>
        static readonly string[] Days = { "星期日", "星期一", "星期二", "星期三", "星期四", "星期五", "星期六" };

        public ScheduleTests() { AppState.StationId = Cz.ToString(); }

        public void Dispose()
        {
            Db.Exec("delete from rwjhb where czId=@p0", Cz);
            Db.Exec("delete from rwb where czId=@p0", Cz);
            Db.Exec("delete from zyb where czId=@p0", Cz);
        }

        /// <summary>Keeps "now" in one minute, and clear of midnight, while a case runs.</summary>
        static DateTime SteadyNow()
        {
            var now = DateTime.Now;
            // Waits while in the last 5 seconds of a minute or within 2 minutes of midnight, so
            // start times of now or now minus one minute, and today's date, stay valid until the
            // query runs.
            while (now.Second >= 55 || now.TimeOfDay < TimeSpan.FromMinutes(2) || now.TimeOfDay > new TimeSpan(23, 57, 0))
            {
                Thread.Sleep(1000);
                now = DateTime.Now;
            }
            return now;
        }

        /// <summary>
        /// Inserts a task row and a plan pointing at it. Db.Exec returns each new ID, so the result
        /// is the plan ID the tests compare with.
        /// </summary>
        long AddPlan(int jhlx, string zxzq, string qdsj, int zxcs, int zjzxcs, int zxzt, DateTime? zjqdsj = null, string jssj = null)
        {
            long rw = Db.Exec("insert into rwb(rwId, rwmc, czId) values('h9', '巡检A', @p0)", Cz);
            return Db.Exec("insert into rwjhb(rwId, jhlx, zxcs, qdsj, zxzq, zjzxcs, zxzt, zjqdsj, jssj, czId) values(@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8,@p9)",
                rw, jhlx, zxcs, qdsj, zxzq, zjzxcs, zxzt, zjqdsj, jssj, Cz);
        }

        // zxzq: "today"/"other" stand for today's / another weekday name (jhlx 2) or day of month (jhlx 3);
        // "box" for today's and another weekday as Frm_Jhgl saves them (the captions of its boxes).
        [Theory]
        [InlineData(1, "", 0, 1, 0, 0, true)]        // daily, first run in the start minute
        [InlineData(1, "", -1, 1, 0, 0, false)]      // single run: only in the start minute
        [InlineData(1, "", -1, 3, 1, 0, true)]       // later run of a multi-run plan within start + 8 h
        [InlineData(1, "", 0, 1, 1, 0, false)]       // runs used up
        [InlineData(1, "", 0, 1, 0, 1, false)]       // still running
        [InlineData(2, "today", 0, 1, 0, 0, true)]
        [InlineData(2, "other", 0, 1, 0, 0, false)]
        [InlineData(2, "box", 0, 1, 0, 0, true)]
        [InlineData(3, "today", 0, 1, 0, 0, true)]
        [InlineData(3, "other", 0, 1, 0, 0, false)]
        public void GetRWJHBegin_returns_the_plan_only_when_due(int jhlx, string zxzq, int startMin, int zxcs, int zjzxcs, int zxzt, bool due)
        {
            var now = SteadyNow();
            // The box form uses single-character captions of today and the day three ahead; a
            // Wednesday (3) gives "三,六".
            if (zxzq == "box") zxzq = "日一二三四五六"[(int)now.DayOfWeek] + "," + "日一二三四五六"[((int)now.DayOfWeek + 3) % 7];
            else if (jhlx == 2) zxzq = Days[((int)now.DayOfWeek + (zxzq == "today" ? 0 : 1)) % 7] + "," + Days[((int)now.DayOfWeek + 3) % 7];
            // For "today" the list is a different day plus today, zero-padded, so the 5th gives
            // "6,05". For "other" only the first day is listed, and (d % 28) + 1 never equals d.
            if (jhlx == 3) zxzq = zxzq == "today" ? $"{(now.Day % 28) + 1},{now.Day:00}" : $"{(now.Day % 28) + 1}";
            // Start time is HH:mm of now plus startMin, so 0 starts in this minute and -1 started
            // a minute ago.
            long id = AddPlan(jhlx, zxzq, now.AddMinutes(startMin).ToString("HH:mm"), zxcs, zjzxcs, zxzt);

            var plan = new Schedule().GetRWJHBegin();

            // Due means a plan is returned; its ID and task name then show it is this case's plan.
            Assert.Equal(due, plan != null);
            if (due)
            {
                Assert.Equal(id, plan.ID);
                Assert.Equal("巡检A", plan.rwmc);
            }
        }

        [Theory]
        [InlineData(1, true)]    // before the end time
        [InlineData(0, false)]   // end minute reached
        public void Polling_plan_with_an_end_time_repeats_until_that_time(int endMin, bool due)
        {
            var now = SteadyNow();
            // As Frm_Jhgl saves it: zxcs 0 and jssj; its first run has been counted.
            AddPlan(1, "", now.AddMinutes(-1).ToString("HH:mm"), 0, 1, 0, now, now.AddMinutes(endMin).ToString("HH:mm"));

            // With the end minute one ahead the plan is still returned; when the end minute is the
            // current one, it is not.
            Assert.Equal(due, new Schedule().GetRWJHBegin() != null);
        }

        [Fact]
        public void Do_Expire_resets_used_up_plans_after_an_hour_and_frees_runs_after_eight_hours()
        {
            var now = DateTime.Now;
            // zjzxcs equals zxcs and zjqdsj is 2 h old, past one hour, so Do_Expire sets zjzxcs
            // back to 0.
            long usedUp = AddPlan(1, "", "08:00", 1, 1, 0, now.AddHours(-2));
            // The same state only 10 minutes old is left at 1/0.
            long usedUpRecent = AddPlan(1, "", "08:00", 1, 1, 0, now.AddMinutes(-10));
            // zxzt 1 with zjqdsj 9 h old is past eight hours, so zxzt goes to 0 while zjzxcs stays
            // 1.
            long stuck = AddPlan(1, "", "08:00", 1, 1, 1, now.AddHours(-9));
            // zxzt 1 but only 2 h old stays unchanged at 1/1.
            long running = AddPlan(1, "", "08:00", 1, 1, 1, now.AddHours(-2));

            Assert.True(new Schedule().Do_Expire());

            // Reads a plan back as "zjzxcs/zxzt", for example "1/0".
            string State(long id) => $"{Db.Scalar("select zjzxcs from rwjhb where ID=@p0", id)}/{Db.Scalar("select zxzt from rwjhb where ID=@p0", id)}";
            Assert.Equal("0/0", State(usedUp));
            Assert.Equal("1/0", State(usedUpRecent));
            Assert.Equal("1/0", State(stuck));
            Assert.Equal("1/1", State(running));
        }

        [Fact]
        public void Work_windows_open_while_current_and_close_once_started_and_past()
        {
            var now = DateTime.Now;
            const string ins = "insert into zyb(zybh, zyxm, qssj, zzsj, zydk, jksbId, zyzt, czId) values(@p0, '作业', @p1, @p2, @p3, @p4, @p5, @p6)";
            // A current window with zydk 1 and a jksbId: the only row GetZYDKBegin may return.
            Db.Exec(ins, "open", now.AddHours(-1), now.AddHours(1), 1, "1", 0, Cz);
            // A null jksbId keeps this window out even though it is current.
            Db.Exec(ins, "nocam", now.AddHours(-1), now.AddHours(1), 1, null, 0, Cz);
            // zydk 0 keeps this window out.
            Db.Exec(ins, "unwatched", now.AddHours(-1), now.AddHours(1), 0, "1", 0, Cz);
            // Already started (zyzt 1) and ended a minute ago: the one row GetZYDKEnd returns.
            Db.Exec(ins, "ended", now.AddHours(-2), now.AddMinutes(-1), 1, "1", 1, Cz);
            // Starts in an hour, so it appears in neither list.
            Db.Exec(ins, "future", now.AddHours(1), now.AddHours(2), 1, "1", 0, Cz);

            var s = new Schedule();
            Assert.Equal(new[] { "open" }, s.GetZYDKBegin().Select(w => w.zybh));
            var end = Assert.Single(s.GetZYDKEnd());
            Assert.Equal("ended", end.zybh);
            Assert.Equal(1, end.zyzt);
        }
    }
}
