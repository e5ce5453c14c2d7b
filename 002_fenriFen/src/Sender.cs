/*
 * Pairs a stream with the bytes being written, serving as the state object for BeginWrite and its
 * callback.
 */
using System.Net.Sockets;

namespace fenriFen
{
    public class Sender
    {
        //1.buffer
        public byte[] SendBuffer { get; set; }
        //2. NetworkStream
        public NetworkStream NetworkStream { get; set; }
        public Sender(NetworkStream stream, byte[] data)
        {
            NetworkStream = stream;
            SendBuffer = data;
        }
    }
}
