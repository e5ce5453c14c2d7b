/*
 * Tests TaskRunner without cameras. Relay frames are checked on loopback sockets that an
 * AsyncTcpServer accepts and that are placed in AppState.l_tcp_dksb. One full run is driven
 * against a camera port that answers nothing. The constructor sets station 9103. Dispose clears
 * the static relay state and pulse setting, then deletes the station's rows from the five tables
 * the run test fills.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace fenriFen.Tests
{
    /// <summary>TaskRunner without cameras: relay commands over loopback and an unattended run.</summary>
    public class TaskRunnerTests : IDisposable
    {
        const int Cz = 9103;

        public TaskRunnerTests() { AppState.StationId = Cz.ToString(); }

        public void Dispose()
        {
            // These AppState fields are static, so they are reset for the tests that follow.
            AppState.SwitchPulseMs = 0;
            AppState.server_dksb = null;
            AppState.l_tcp_dksb = null;
            foreach (var t in new[] { "jkLog", "rwxb", "rwb", "jcdwb", "jksbb" })
                Db.Exec($"delete from {t} where czId=@p0", Cz);
        }

        // With pulse mode 0 a unit whose IP is its q_ipdz gets the status as is, others get it
        // inverted; other modes swap that, except 1, which sends nothing.
        [Theory]
        [InlineData(true, 1, 0, 0xFF)]
        [InlineData(false, 1, 0, 0x00)]
        [InlineData(true, 0, 0, 0x00)]
        [InlineData(true, 0, 2, 0xFF)]
        [InlineData(true, 1, 1, -1)]
        public void Dk_Control_switches_the_relay_channel_as_the_pulse_mode_says(bool mainUnit, int status, int pulse, int expected)
        {
            int port = Net.FreePort();
            var server = new AsyncTcpServer(port);
            var connected = new TaskCompletionSource<TcpClient>();
            server.ClientConnected += (s, e) => connected.TrySetResult(e.TcpClient);
            server.Start();
            using (var relay = new TcpClient("127.0.0.1", port))
            {
                AppState.server_dksb = server;
                // The relay's accepted socket is the only client in the list.
                AppState.l_tcp_dksb = new List<TcpClient> { Net.Wait(connected.Task) };
                AppState.SwitchPulseMs = pulse;
                // q_ipdz equal to IpAddress makes this the main unit; an empty q_ipdz makes it
                // another unit.
                var unit = new SwitchDevice { ID = "1", IpAddress = "127.0.0.1", ChannelNo = "2", q_ipdz = mainUnit ? "127.0.0.1" : "" };

                // Traced from the data: a main unit with status 0 and pulse 0 gets the off frame,
                // and the same unit with pulse 2 gets the on frame.
                new TaskRunner().dk_Control(unit, status);

                // -1 means no frame may arrive, as with pulse mode 1; otherwise 0xFF is compared
                // with the on frame of channel 2 and 0x00 with the off frame.
                if (expected < 0)
                    Assert.True(Net.Silent(relay));
                else
                    Assert.Equal(DoCommandFrames.WriteDO(2, expected == 0xFF), Net.Read(relay, 8));
            }
        }

        [Fact]
        public void Dk_Init_xt_switches_only_the_unit_with_that_exact_address()
        {
            int port = Net.FreePort();
            var server = new AsyncTcpServer(port);
            var conns = new List<TcpClient>();
            server.ClientConnected += (s, e) => { lock (conns) conns.Add(e.TcpClient); };
            server.Start();
            using (var other = new TcpClient(new IPEndPoint(IPAddress.Parse("127.0.0.12"), 0)))
            using (var unit = new TcpClient(new IPEndPoint(IPAddress.Parse("127.0.0.1"), 0)))
            {
                other.Connect("127.0.0.1", port);
                // Connecting one at a time and waiting for each accept fills conns in a known
                // order, with other first.
                Assert.True(SpinWait.SpinUntil(() => conns.Count == 1, 5000));
                unit.Connect("127.0.0.1", port);
                Assert.True(SpinWait.SpinUntil(() => conns.Count == 2, 5000));
                AppState.server_dksb = server;
                AppState.l_tcp_dksb = conns;

                new TaskRunner().dk_Init_xt(new List<string> { "127.0.0.1" }, new List<string>(), 0);

                // The first 8 bytes form a Modbus write-multiple-coils frame to unit 0xFE: start
                // 0, four coils, one data byte 0xFF.
                Assert.Equal(new byte[] { 0xFE, 0x0F, 0, 0, 0, 0x04, 0x01, 0xFF }, Net.Read(unit, 10).Take(8));
                Assert.True(Net.Silent(other));
            }
        }

        [Fact]
        public void Run_with_an_unreachable_camera_still_logs_the_run_and_reports_done()
        {
            // The camera port is a freshly chosen free port, so the camera cannot be reached.
            long cam = Db.Exec("insert into jksbb(sbmc, ipdz, dkh, zh, mm, wzxx_h, czId) values('cam', '127.0.0.1', @p0, 'u', 'p', '', @p1)", Net.FreePort(), Cz);
            long point = Db.Exec("insert into jcdwb(dwmc, jcdxmc, sxtId, data, czId) values('u1', 'o1', @p0, '1|2|3', @p1)", cam, Cz);
            long task = Db.Exec("insert into rwb(rwId, rwmc, czId) values('h9rw', 'task', @p0)", Cz);
            // rwxb links the task, by rwId, to the point, giving the run a single step.
            Db.Exec("insert into rwxb(rwId, wzId, xh, czId) values('h9rw', @p0, 1, @p1)", point, Cz);
            AppState.FilePath = Path.GetTempPath();
            // Pulse mode 1 sends no relay frames, which matters because no relay server is set for
            // this test.
            AppState.SwitchPulseMs = 1;
            string done = null;
            // DoneEvent passes its message as the sender, which is captured here for the
            // assertion.
            EventHandler onDone = (s, e) => done = (string)s;
            TaskRunner.DoneEvent += onDone;
            try
            {
                new TaskRunner().Run((int)task);
            }
            finally { TaskRunner.DoneEvent -= onDone; }

            // The done message is the task ID and -1, joined by a comma.
            Assert.Equal($"{task},-1", done);
            Assert.False(TaskRunner.IsRunning);
            // Exactly one jkLog row with a start time shows the run was logged even though the
            // camera could not be reached.
            Assert.Equal(1, Db.Count("select count(*) from jkLog where rwId=@p0 and czId=@p1 and rw_qd_Time is not null", task, Cz));
        }
    }
}
