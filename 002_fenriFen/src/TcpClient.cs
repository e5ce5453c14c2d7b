/*
 * Wraps a TcpClient connection to one fixed endpoint. Connect or Reconnect opens it and starts a
 * chain of asynchronous reads. Each completed read copies its bytes into a fresh array, raises
 * Received with it, and starts the next read into the same Receiver buffer. Send writes
 * asynchronously with a Sender as state, and its callback only ends the write. IsOnline, Available
 * and IsConnected query whichever socket client currently holds, so after Reconnect they report on
 * the new connection.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.IO;

namespace fenriFen
{
    public class TCPClient
    {
        /// <summary>
        /// Parsed in the constructor, so invalid ip text makes the constructor throw; Reconnect
        /// reuses this endpoint.
        /// </summary>
        private IPEndPoint remoteEP;
        private TcpClient client;

        public event EventHandler<MessageEventArgs> Received;

        public TCPClient(string ip, int port)
        {
            IPAddress ipAddress = IPAddress.Parse(ip);
            remoteEP = new IPEndPoint(ipAddress, port);
            client = new TcpClient();
        }

        /// <summary>
        /// Returns false when the connect attempt throws anything, and true once the first
        /// asynchronous read has started. From then on, data arrives only through Received.
        /// </summary>
        public bool Connect()
        {
            bool result = false;

            try
            {
                // 1. 连接设备
                try
                {
                    client.Connect(remoteEP);
                }
                catch
                {
                    return false;
                }

                EndPoint addr = client.Client.RemoteEndPoint;

                // 2. 绑定receiver
                Receiver receiver = new Receiver(client);

                // 3. Receiver异步接收
                client.GetStream().BeginRead(receiver.ReceiveBuffer/*注意此处*/ ,
                    0,
                    receiver.ReceiveBuffer.Length,
                    Receive,
                    receiver
                    );
                // 4. 异步接收模式中，主线程只负责启动异步接收
                result = true;
            }
            catch (SocketException ex)
            {
                Log.WriteLogEntry("Reconnect",ex.SocketErrorCode.ToString().Trim());
                result = false;
            }

            return result;
        }


        /// <summary>
        /// 异步接收处理函数
        /// </summary>
        /// <param name="ar"></param>
        private void Receive(IAsyncResult ar)
        {
            // 获取状态对象
            Receiver receiver = ar.AsyncState as Receiver;
            // The read chain ends without raising anything when EndRead returns 0 (the peer closed
            // the stream), when client is no longer connected, or on a caught exception. After
            // that, no data arrives until Reconnect.
            if (receiver != null)
            {
                // 如果连接的话
                if (client.Connected)
                {
                    try
                    {
                        // 4. 接收数据
                        int rece = receiver.NetworkStream.EndRead(ar);
                        if (rece == 0)
                        {
                            return;
                        }
                        // The data is copied because the next BeginRead reuses ReceiveBuffer.
                        // Received is raised on the read callback thread before that read is
                        // issued, so a slow handler delays further reads.
                        byte[] data = new byte[rece];
                        Array.Copy(receiver.ReceiveBuffer, data, rece);

                        // 4.1 通知调用者，数据已经接收到
                        OnReceived(data);

                        // 5. 完成本次接收，开始下次接收
                        receiver.NetworkStream.BeginRead(receiver.ReceiveBuffer/*注意此处*/ ,
                              0,
                              receiver.ReceiveBuffer.Length,
                              Receive,
                              receiver
                              );
                    }
                    catch(SocketException ex)
                    {
                        Log.WriteLogEntry("Reconnect",ex.SocketErrorCode.ToString().Trim());
                    }
                    catch (IOException ex)
                    {
                        Log.WriteLogEntry("Reconnect", ex.Message);
                    }
                    catch (ObjectDisposedException ex)
                    {
                        Log.WriteLogEntry("Reconnect", ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a new client, connects to remoteEP and starts a new read chain. On a
        /// SocketException it only logs, leaving client set to the new, unconnected object.
        /// </summary>
        public void Reconnect()
        {
            try
            {
                client = new TcpClient();
                client.Connect(remoteEP);
                Receiver receiver = new Receiver(client);
                client.GetStream().BeginRead(receiver.ReceiveBuffer,
                    0,
                    receiver.ReceiveBuffer.Length,
                    Receive,
                    receiver
                    );
            }
            catch (SocketException ex)
            {
                Log.WriteLogEntry("Reconnect",ex.SocketErrorCode.ToString().Trim());
            }
        }

        /// <summary>
        /// Does nothing when the client is not connected.
        /// </summary>
        public void Close()
        {
            // 如果连接了，则断开，否则无占用通道无需断开
            if (client.Connected)
            {
                client.Client.Shutdown(SocketShutdown.Both);
                client.Close();
            }
        }

        public bool IsOnline()
        // 注意：远程设备掉电可以被监测到，远程设备软件退出或crash是判断为true
        {
            try
            {
                // Poll waits up to 100 microseconds. A readable socket with no bytes available
                // means the peer closed the connection, giving false; otherwise the result is
                // Connected.
                return !(client.Client.Poll(100, SelectMode.SelectRead) && (client.Client.Available == 0)) && client.Client.Connected;// client.Connected必须放在尾部才有意义；若放在前面，因为Poll()的调用，一旦检测到异常（卡）返回false,将不再对client.Client.Connected进行计算，此判断逻辑错误
            }
            catch (SocketException ex)
            {
                Log.WriteLogEntry("IsOnline",ex.SocketErrorCode.ToString().Trim());
                return true;//防止特殊情况引起误判导致socket重新连接，造成更大的系统创伤
            }
        }

        /// <summary>
        /// True only when unread bytes are waiting in the socket; any exception counts as false.
        /// </summary>
        public bool Available()
		{
            bool res = false;
            try
            {
                if (client.Client.Available > 0)
                {
                    res = true;
                }
                else
                    res = false;
            }
            catch
            {
                res = false;
			}
			return res;
        }

        public bool IsConnected()
        {
            bool is_connect = false;
            if (client.Connected)
                {
                is_connect = true;
            }
            else
            {
                is_connect = false;
            }
            return is_connect;
        }

        /// <summary>
        /// BeginWrite returns at once, and completion is handled by the Sender callback.
        /// </summary>
        public void Send(byte[] data)
        {
            // 如果已断开或者data为空，什么数据也不发送
            if (client.Connected && data != null && data.Length != 0)
            {
                try
                {
                    // 2. 获取网络流
                    NetworkStream stream = client.GetStream();
                    // 3. 异步发送
                    if (stream.CanWrite)
                    {
                        Sender sender = new Sender(stream, data);
                        stream.BeginWrite(sender.SendBuffer, 0, sender.SendBuffer.Length, Sender, sender);
                    }
                }
                catch (SocketException ex)
                {
                    Log.WriteLogEntry("Send",ex.SocketErrorCode.ToString().Trim());
                }
                catch (IOException ex)
                {
                    Log.WriteLogEntry("Send", ex.Message);
                }
               
            }
        }

        /// <summary>
        /// Errors from EndWrite are swallowed, so a failed write is never reported to Send's
        /// caller.
        /// </summary>
        private void Sender(IAsyncResult ar)
        {
            Sender sender = ar.AsyncState as Sender;

            try
            {
                sender.NetworkStream.EndWrite(ar);
            }
            catch
            { }
        }

        private void OnReceived(byte[] data)
        {
            if (Received != null)
            {
                // 在接受事件中，传入数据参数e
                Received(this, new MessageEventArgs(data));
            }
        }

        /// <summary>
        /// Raises Received with Message set and DATA null, unlike the byte overload, which leaves
        /// Message null.
        /// </summary>
        private void OnReceived(string msg)
        {
            if (Received != null)
            {
                // 在接受事件中，传入数据参数e
                Received(this, new MessageEventArgs(msg));
            }
        }
    }
}
