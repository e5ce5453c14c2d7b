using System;
using System.Threading;
using Xunit;

namespace fenriFen.Tests
{
    /// <summary>Schedule runs plans as the plan window (rwgl/Frm_Jhgl) saves them.</summary>
    public class SavedPlanScheduleTests : IDisposable
    {
        const int Cz = 9113;
        // Captions of the weekday boxes, by DayOfWeek.
        static readonly string[] Boxes = { "日", "一", "二", "三", "四", "五", "六" };
        readonly string station = AppState.StationId;

        public SavedPlanScheduleTests() { AppState.StationId = Cz.ToString(); }

        public void Dispose()
        {
            Db.Exec("delete from rwjhb where czId=@p0", Cz);
            Db.Exec("delete from rwb where czId=@p0", Cz);
            AppState.StationId = station;
        }

        /// <summary>Keeps "now" in one minute, and a few minutes clear of midnight.</summary>
        static DateTime SteadyNow()
        {
            var now = DateTime.Now;
            while (now.Second >= 55 || now.TimeOfDay < TimeSpan.FromMinutes(2) || now.TimeOfDay > new TimeSpan(23, 57, 0))
            {
                Thread.Sleep(1000);
                now = DateTime.Now;
            }
            return now;
        }

        /// <summary>The row of Frm_Jhgl's save (Button_Click), with its values.</summary>
        long SavePlan(string jhlx, string lxf, int zxcs, string qdsj, string jssj, string zxzq)
        {
            long rw = Db.Exec("insert into rwb(rwId, rwmc, czId) values('h13', '巡检B', @p0)", Cz);
            return Db.Exec("INSERT INTO rwjhb (rwId,jhlx,lxf,zxcs,qdsj,jssj,zxzq,bz,czId) VALUES (@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8)",
                rw.ToString(), jhlx, lxf, zxcs, qdsj, jssj, zxzq, "", Cz.ToString());
        }

        [Fact]
        public void Weekly_plan_without_polling_runs_on_a_ticked_weekday()
        {
            var now = SteadyNow();
            // Ticked boxes joined in panel order; polling off saves zxcs 1 and no end time.
            int today = (int)now.DayOfWeek, other = (today + 3) % 7;
            string zxzq = Boxes[Math.Min(today, other)] + "," + Boxes[Math.Max(today, other)];
            long id = SavePlan("2", "0", 1, now.ToString("HH:mm"), "", zxzq);

            var plan = new Schedule().GetRWJHBegin();

            Assert.NotNull(plan);
            Assert.Equal(id, plan.ID);
        }

        [Theory]
        [InlineData(1, true)]    // before the end time
        [InlineData(0, false)]   // end minute reached
        public void Polling_plan_with_an_end_time_repeats_until_that_time(int endMin, bool due)
        {
            var now = SteadyNow();
            long id = SavePlan("1", "1", 0, now.AddMinutes(-1).ToString("HH:mm"), now.AddMinutes(endMin).ToString("HH:mm"), "");
            // Its first run has been counted, as MainWindow does when it starts a plan.
            Db.Exec("update rwjhb set zjzxcs=1, zjqdsj=now() where ID=@p0", id);

            var plan = new Schedule().GetRWJHBegin();

            Assert.Equal(due, plan != null);
        }
    }
}
