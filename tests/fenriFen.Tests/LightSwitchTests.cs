/*
 * Tests relay switching through the shared AppState client list over a loopback AsyncTcpServer,
 * and relay lookup by unit ID. Dispose resets the static server, client list and switch devices so
 * nothing carries into other tests.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace fenriFen.Tests
{
    /// <summary>A light command reaches its relay controller past one that has dropped.</summary>
    public class LightSwitchTests : IDisposable
    {
        public void Dispose()
        {
            AppState.server_dksb = null;
            AppState.l_tcp_dksb = null;
            AppState.SwitchDevices = new List<SwitchDevice>();
        }

        [Fact]
        public void Dk_Control_skips_a_dropped_client_and_switches_the_live_one()
        {
            int port = Net.FreePort();
            // The server hands its accepted socket back through the task, and that socket becomes
            // the live entry of the client list.
            var server = new AsyncTcpServer(port);
            var connected = new TaskCompletionSource<TcpClient>();
            server.ClientConnected += (s, e) => connected.TrySetResult(e.TcpClient);
            server.Start();
            // A TcpClient closed before use sits first in the list, so dk_Control must pass over
            // it to reach the live socket.
            var dropped = new TcpClient();
            dropped.Close();
            using (var relay = new TcpClient("127.0.0.1", port))
            {
                AppState.server_dksb = server;
                AppState.l_tcp_dksb = new List<TcpClient> { dropped, Net.Wait(connected.Task) };
                var unit = new SwitchDevice { ID = "1", IpAddress = "127.0.0.1", ChannelNo = "2", q_ipdz = "127.0.0.1" };

                CameraCommands.dk_Control(unit, 1);

                // The relay end must receive the 8-byte write frame that switches channel 2 on.
                Assert.Equal(DoCommandFrames.WriteDO(2, true), Net.Read(relay, 8));
            }
        }

        [Fact]
        public void Relay_lookup_finds_a_unit_whose_id_is_above_32767()
        {
            // 40000 is beyond the 16-bit signed range, and both TaskRunner.GetRelayDevices and
            // CameraCommands.getdksb must still find the unit.
            AppState.SwitchDevices = new List<SwitchDevice> { new SwitchDevice { ID = "40000" } };

            Assert.Single(new TaskRunner().GetRelayDevices(new List<int> { 40000 }));
            Assert.Single(CameraCommands.getdksb(new List<int> { 40000 }));
        }
    }
}
