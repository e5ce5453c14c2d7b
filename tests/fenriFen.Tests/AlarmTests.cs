using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Xunit;

namespace fenriFen.Tests
{
    /// <summary>Infrared thresholds of bjtjb and the gate sound-light alarm, without cameras.</summary>
    public class AlarmTests : IDisposable
    {
        const int Cz = 9104;

        public AlarmTests() { AppState.StationId = Cz.ToString(); }

        public void Dispose()
        {
            foreach (var t in new[] { "bjtjb", "whb_cslx", "sgbjsbb", "jksbb" })
                Db.Exec($"delete from {t} where czId=@p0", Cz);
        }

        [Fact]
        public void IRNetCamHelper_ranks_a_max_temperature_by_the_station_thresholds_of_its_camera()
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

        [Fact]
        public void Gate_alarm_is_switched_off_at_start_and_its_test_sends_on_then_off()
        {
            var device = new TcpListener(IPAddress.Loopback, 0);
            device.Start();
            var dir = Directory.CreateTempSubdirectory("h9");
            try
            {
                int port = ((IPEndPoint)device.LocalEndpoint).Port;
                long cam = Db.Exec("insert into jksbb(sbmc, czId) values('gate cam', @p0)", Cz);
                Db.Exec("insert into sgbjsbb(jksbId, mc, ipdz, dkh, duration, cmd_on, cmd_off, disabled, czId) values(@p0, 'gate', '127.0.0.1', @p1, 0, 'a0 01 01 a2', 'A0 01 00 A1', 0, @p2)", cam, port, Cz);
                AppState.FilePath = Path.Combine(dir.FullName, "f");

                new AlarmHelper(null);
                using (var conn = Net.Wait(device.AcceptTcpClientAsync()))
                {
                    Assert.Equal(new byte[] { 0xA0, 0x01, 0x00, 0xA1 }, Net.Read(conn, 4));
                    AlarmHelper.TestGateAlarmer();
                    Assert.Equal(new byte[] { 0xA0, 0x01, 0x01, 0xA2, 0xA0, 0x01, 0x00, 0xA1 }, Net.Read(conn, 8));
                }
            }
            finally
            {
                device.Stop();
                dir.Delete(true);
            }
        }
    }
}
