/*
 * Tests drive two socket servers over loopback, each bound to a port that `Net.FreePort` has just
 * found unused. Server events for `AsyncTcpServer` complete `TaskCompletionSource`s, so the test
 * thread can wait on them with a 5 s limit. `OpenServer` must echo a seven-byte frame with a valid
 * CRC and raise `RunHandler` with the client IP and a code. A frame with a bad CRC gets no reply
 * and no report. A device must still be answered when it reconnects after closing its first
 * connection.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace fenriFen.Tests
{
    /// <summary>AsyncTcpServer and the light-switch OpenServer over loopback.</summary>
    public class TcpServerTests
    {
        [Fact]
        public void AsyncTcpServer_reports_client_and_bytes_and_reaches_it_by_Send_and_SendAll()
        {
            int port = Net.FreePort();
            var server = new AsyncTcpServer(port);
            var connected = new TaskCompletionSource<TcpClient>();
            var received = new TaskCompletionSource<byte[]>();
            // `TrySetResult` keeps only the first event and does not throw if the event fires
            // again.
            server.ClientConnected += (s, e) => connected.TrySetResult(e.TcpClient);
            server.DatagramReceived += (s, e) => received.TrySetResult(e.Datagram);
            server.Start();

            using (var client = new TcpClient("127.0.0.1", port))
            {
                // This is the server-side client from the event, which `Send` needs as its target.
                var remote = Net.Wait(connected.Task);
                client.GetStream().Write(new byte[] { 1, 2, 3 });
                Assert.Equal(new byte[] { 1, 2, 3 }, Net.Wait(received.Task));

                server.Send(remote, new byte[] { 4, 5 });
                Assert.Equal(new byte[] { 4, 5 }, Net.Read(client, 2));
                // With one client connected, `SendAll` must reach that same client.
                server.SendAll(new byte[] { 6 });
                Assert.Equal(new byte[] { 6 }, Net.Read(client, 1));
            }
        }

        [Fact]
        public void OpenServer_echoes_and_reports_a_valid_frame_and_ignores_one_with_a_bad_crc()
        {
            int port = Net.FreePort();
            var server = new OpenServer(port);
            var reports = new BlockingCollection<string>();
            server.RunHandler += (ip, code) => reports.Add(ip + " " + code);
            // FE DC, ctrl 01, device 00 03, then Modbus CRC16 of those five bytes, low byte first.
            byte[] good = { 0xFE, 0xDC, 0x01, 0x00, 0x03, 0x27, 0x85 };
            // Only the last CRC byte differs from `good`.
            byte[] bad = { 0xFE, 0xDC, 0x01, 0x00, 0x03, 0x27, 0x86 };

            using (var client = new TcpClient("127.0.0.1", port))
            {
                // The bad frame goes first, so any echo or report seen before the good frame would
                // come from it.
                client.GetStream().Write(bad);
                Assert.True(Net.Silent(client));
                Assert.Empty(reports);

                client.GetStream().Write(good);
                Assert.Equal(good, Net.Read(client, 7));
                // The report may be raised on a server thread after the echo, so this waits up to
                // 5 s.
                Assert.True(reports.TryTake(out var r, 5000));
                Assert.Equal("127.0.0.1 1-3", r);
            }
        }

        [Fact]
        public void OpenServer_answers_a_device_that_connects_again_after_its_first_connection_closed()
        {
            int port = Net.FreePort();
            var server = new OpenServer(port);
            byte[] good = { 0xFE, 0xDC, 0x01, 0x00, 0x03, 0x27, 0x85 };
            using (var first = new TcpClient("127.0.0.1", port))
            {
                first.GetStream().Write(good);
                Assert.Equal(good, Net.Read(first, 7));
            }
            // The server sees the close and closes its side of the first connection.
            Thread.Sleep(500);
            // The second connection comes from the same loopback address the server has already
            // seen.
            using (var second = new TcpClient("127.0.0.1", port))
            {
                second.GetStream().Write(good);
                Assert.Equal(good, Net.Read(second, 7));
            }
        }
    }
}
