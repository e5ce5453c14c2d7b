/*
 * Accepts TCP clients on a port, keeps one Connection per remote IP address, and reassembles the
 * bytes each client sends into 7-byte packets that start with FE DC and end in a CRC.
 * DatagramReceived looks up the Connection by IP and passes the bytes to ReceiveData. ReceiveData
 * appends them to that connection's 1024-byte buffer and calls ConsumeCacheData after each chunk.
 * ConsumeCacheData repeatedly finds the first valid packet, sends its 7 bytes back to the client,
 * raises RunHandler with the IP and a decoded command string, and then removes the packet from the
 * buffer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using MySql.Data.MySqlClient;

namespace fenriFen
{
    public class OpenServer
    {
        /// <summary>
        /// Packet length: bytes 0-1 are HEAD, bytes 2-4 are the control bytes read in
        /// ConsumeCacheData, and bytes 5-6 are the CRC that ValidateCRC16 checks.
        /// </summary>
        private const int SIZE = 7;
        private readonly AsyncTcpServer server;
        /// <summary>
        /// ClientConnected keeps at most one entry per IP address here. The entry is found by IP on
        /// every datagram.
        /// </summary>
        private readonly List<Connection> conns = new List<Connection>();
        /// <summary>
        /// 数据包接头
        /// </summary>
        private static readonly byte[] HEAD = new byte[] { 0xFE, 0xDC };

        /// <summary>
        /// Per-client reassembly state. The valid bytes are buffer[0..dataLength); every byte past
        /// dataLength is zero after a clear or an erase.
        /// </summary>
        class Connection
        {
            public string ip;
            public TcpClient tcpClient;
            public byte[] buffer = new byte[1024];//缓存数据
            public int dataLength = 0;//当前存储的数据长度
        }

        /// <summary>
        /// Receives the client IP and "ctrl1-code". For example, control bytes 01 01 2C give
        /// "1-300".
        /// </summary>
        public event EventHandler<string> RunHandler;

        /// <summary>
        /// The handlers are attached before Start, so the first client and its first datagram
        /// already reach ClientConnected and DatagramReceived.
        /// </summary>
        public OpenServer(int port)
        {
            server = new AsyncTcpServer(port);
            server.Encoding = Encoding.UTF8;
            server.ClientConnected += new EventHandler<TcpClientConnectedEventArgs>(ClientConnected);
            server.DatagramReceived += new EventHandler<TcpDatagramReceivedEventArgs<byte[]>>(DatagramReceived);
            server.Start();
        }

        /// <summary>
        /// 开灯客户端接入
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ClientConnected(object sender, TcpClientConnectedEventArgs e)
        {
            // A client that reconnects from the same IP replaces its earlier entry, and the
            // earlier socket is closed. Exceptions, such as a RemoteEndPoint that is not an
            // IPEndPoint, are logged and the client is not registered.
            try
            {
                var ip = ((System.Net.IPEndPoint)e.TcpClient.Client.RemoteEndPoint).Address.ToString().Trim();

                // Connections arrive and send on pool threads, so the list is used under its lock.
                lock (conns)
                {
                    if (e.TcpClient != null)
                    {
                        if (conns.Count == 0)
                        {
                            conns.Add(new Connection() { ip = ip, tcpClient = e.TcpClient });
                        }
                        else
                        {
                            // The loop walks backwards so that RemoveAt does not shift an
                            // unvisited entry into the current index.
                            for (int i = conns.Count - 1; i >= 0; i--)
                            {
                                if (ip == conns[i].ip)
                                {
                                    try { conns[i].tcpClient.Close(); }
                                    catch (Exception) { }
                                    conns.RemoveAt(i);
                                }
                            }
                            conns.Add(new Connection() { ip = ip, tcpClient = e.TcpClient });
                        }
                    
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("ClientConnected()", ex.Message);
            }
        }

        private void DatagramReceived(object sender, TcpDatagramReceivedEventArgs<byte[]> e)
        {
            string ip = ((System.Net.IPEndPoint)e.TcpClient.Client.RemoteEndPoint).Address.ToString().Trim();//连接对象的ip
            Connection conn;
            // The lookup is by IP only. Bytes from an IP with no entry are dropped, and the reply
            // in ConsumeCacheData goes to the stored TcpClient for that IP.
            lock (conns) conn = conns.Find(c => c.ip == ip);
            if (conn != null)
            {
                ReceiveData(conn, e.Datagram);
            }
        }

        /// <summary>
        /// Input is taken in chunks of at most 1024 bytes. If a chunk together with the bytes
        /// already buffered would reach 1024, the buffer is discarded and the chunk is stored from
        /// position 0. For example, 1020 buffered bytes plus 10 new bytes gives 1030, so the buffer
        /// ends up holding only those 10 bytes.
        /// </summary>
        private void ReceiveData(Connection conn, byte[] data)
        {
            int offset = 0;
            while (offset < data.Length)
            {
                int count = Math.Min(data.Length - offset, 1024);
                if (count + conn.dataLength >= 1024)
                {
                    #region 清空
                    Array.Clear(conn.buffer, 0, 1024);
                    conn.dataLength = 0;
                    Array.Copy(data, offset, conn.buffer, 0, count);
                    #endregion
                }
                else
                {
                    Array.Copy(data, offset, conn.buffer, conn.dataLength, count);
                }
                conn.dataLength += count;
                // Consuming after each chunk frees space before the next chunk arrives. Without
                // it, a long datagram would clear packets that are still waiting in the buffer.
                ConsumeCacheData(conn);
                offset += count;
            }

        }

        /// <summary>
        /// Returns how many packets were handled in this pass. A packet is erased only after its
        /// reply has been sent and the handler has been called.
        /// </summary>
        private int ConsumeCacheData(Connection conn)
        {
            int num = 0;
            var i = FindOneDataPackage(conn, HEAD, SIZE);
            while (i >= 0)
            {
                int ctrl1 = conn.buffer[i + 2] & 0xff;
                int ctrl2 = conn.buffer[i + 3] & 0xff;
                int ctrl3 = conn.buffer[i + 4] & 0xff;
                // ctrl2 is the high byte and ctrl3 the low byte. For example, 0x01 0x2C gives 300.
                var code = (ctrl2 << 8) | ctrl3;//device
                int n = 0;
                try
                {
                    // The packet is echoed back unchanged. A send that fails is logged, and the
                    // handler is still raised for the packet.
                    n = conn.tcpClient.Client.Connected ? conn.tcpClient.Client.Send(conn.buffer, i, SIZE, SocketFlags.None) : 0;
                }
                catch (Exception ex)
                { Log.WriteLogEntry("ConsumeCacheData() reply.", ex.Message); }
                if (RunHandler != null)
                {
                    try
                    {
                        // Exceptions from subscribers are caught and logged, so the remaining
                        // packets in the buffer are still processed.
                        RunHandler(conn.ip, string.Format("{0}-{1}", ctrl1, code));
                    }
                    catch (Exception ex)
                    {
                        Log.WriteLogEntry("ConsumeCacheData() RunHandler()", ex.Message);
                    }
                }
                num++;
                
                // The loop stops when no valid packet remains or when EraseOnePackage reports
                // false.
                if (!EraseOnePackage(conn, i, SIZE)) break;
                i = FindOneDataPackage(conn, HEAD, SIZE);
            }
            return num;
        }

        /// <summary>
        /// 查找一个数据包数据
        /// </summary>
        /// <returns></returns>
        private int FindOneDataPackage(Connection cache, byte[] head, int size)
        {
            // Tries every start offset from 0 to dataLength - size and returns the lowest offset
            // where both header bytes match and the CRC checks out, or -1. n is reset to i on each
            // step, so head.All compares buffer[i] and buffer[i+1]. For example, the bytes 00 FE
            // DC ... give 1 when the CRC matches.
            for (int i = 0, n = 0; i <= cache.dataLength - size; i++, n = i)
            {
                // A header whose CRC does not match is skipped, so a damaged packet does not hold
                // back the packets after it; its bytes stay buffered until the buffer is cleared.
                if (head.All(b => b == cache.buffer[n++]) && ValidateCRC16(cache, i, size))
                {
                    return i;
                }
            }
            return -1;
        }
        /// <summary>
        /// 验证crc16
        /// </summary>
        /// <param name="cache"></param>
        /// <param name="index"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        private bool ValidateCRC16(Connection cache, int index, int size)
        {
            // The CRC covers the first size - 2 bytes, which are the header and control bytes.
            byte[] bytes1 = new byte[size - 2];
            Array.Copy(cache.buffer, index, bytes1, 0, size - 2);
            ushort m = CameraCommands.CalculateCrc(bytes1, size - 2);
            int n = cache.buffer[index + size - 2] & 0xff;
            int k = cache.buffer[index + size - 1] & 0xff;
            // The CRC is stored low byte first. A computed value of 0x1234 needs buffer[index+5] =
            // 0x34 and buffer[index+6] = 0x12.
            return n == (m & 0xff) && k == ((m >> 8) & 0xff);
        }
        /// <summary>
        /// 清零
        /// </summary>
        /// <param name="cache"></param>
        /// <param name="index"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        private bool EraseOnePackage(Connection cache, int index, int length)
        {
            // Moves the bytes after the packet down to index, shortens dataLength by length, and
            // zeroes the freed tail. Bytes before index stay where they are. For example, with
            // dataLength 20 and a packet at 3, the 10 bytes from offset 10 move to offset 3 and
            // dataLength becomes 13.
            if (index + length <= 1024)
            {
                byte[] bytes = new byte[cache.dataLength - index - length];
                Array.Copy(cache.buffer, index + length, bytes, 0, bytes.Length);
                Array.Copy(bytes, 0, cache.buffer, index, bytes.Length);

                cache.dataLength -= length;
                Array.Clear(cache.buffer, cache.dataLength, 1024 - cache.dataLength);
                return true;
            }
            return false;
        }
    }
}
