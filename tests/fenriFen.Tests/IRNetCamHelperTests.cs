using System;
using System.Reflection;
using Xunit;

namespace fenriFen.Tests
{
    /// <summary>Infrared alarm thresholds of bjtjb, without a thermal camera.</summary>
    public class IRNetCamHelperTests : IDisposable
    {
        const int Cz = 9104;

        public IRNetCamHelperTests() { AppState.StationId = Cz.ToString(); }

        public void Dispose()
        {
            Db.Exec("delete from bjtjb where czId=@p0", Cz);
            Db.Exec("delete from whb_cslx where czId=@p0", Cz);
        }

        [Fact]
        public void Ranks_a_max_temperature_by_the_station_thresholds_of_its_camera()
        {
            long type = Db.Exec("insert into whb_cslx(csmc, czId) values('红外测温', @p0)", Cz);
            const string ins = "insert into bjtjb(cslxId, `MinValue`, `MaxValue`, type, jcsbId, czId) values(@p0, @p1, @p2, @p3, '5,7', @p4)";
            Db.Exec(ins, type, 40, 60, "R1", Cz);
            Db.Exec(ins, type, 60.01, 80, "R2", Cz);
            Db.Exec(ins, type, 75, 200, "R3", Cz);

            var helper = new IRNetCamHelper();
            // GetRank is private: the live path reads the camera through its SDK first.
            var rank = typeof(IRNetCamHelper).GetMethod("GetRank", BindingFlags.NonPublic | BindingFlags.Instance);
            int Rank(int cam, float max) => (int)rank.Invoke(helper, new object[] { cam, new IRNetCam.RuleValue { Max = max } });

            Assert.Equal(1, Rank(7, 50));
            Assert.Equal(2, Rank(7, 70));
            Assert.Equal(3, Rank(7, 78)); // R2 and R3 overlap: the higher rank wins
            Assert.Equal(0, Rank(7, 30));
            Assert.Equal(0, Rank(6, 78)); // camera not listed
        }
    }
}
