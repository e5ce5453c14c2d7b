/*
 * Carries the data for the Received event: raw bytes, an optional remote address, or a text
 * message. Each constructor sets only its own properties and leaves the others null.
 */
using System;

namespace fenriFen
{
    // 自定义数据EventArgs
    public class MessageEventArgs : EventArgs
    {
        public byte[] DATA { get; set; }
        public string Message { get; set; }
        public string RemoteAddress { get; set; }
        public MessageEventArgs(byte[] data, string remoteaddress)
        {
            this.DATA = data;
            this.RemoteAddress = remoteaddress;
        }
        public MessageEventArgs(byte[] data)
        {
            this.DATA = data;
        }
        public MessageEventArgs(string msg)
        {
            Message = msg;
        }
    }
}
