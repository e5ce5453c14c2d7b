/*
 * Holds the per-connection state handed to asynchronous reads: the client, its NetworkStream and
 * its remote endpoint, all captured once at construction, plus a buffer that the reads fill.
 */
using System.Net;
using System.Net.Sockets;

namespace fenriFen
{
    /// <summary>
    /// 接收类
    /// </summary>
    public class Receiver
    {
        //1. Receiver.Data
        public byte[] ReceiveBuffer { get; set; }

        //2. Receiver.TcpClient 
        public TcpClient TcpClient { get; set; }

        //3. Receiver.NetworkStream
        public NetworkStream NetworkStream { get; set; }

        //4. Receiver.RemoteEndPoint
        public EndPoint RemoteEndPoint { get; set; }

        public Receiver(TcpClient client)
        {
            TcpClient = client;
            NetworkStream = client.GetStream();
            RemoteEndPoint = client.Client.RemoteEndPoint;
            // A single read delivers at most 2,097,152 bytes.
            ReceiveBuffer = new byte[2 * 1024 * 1024];  // 2m
        }
    }
}
