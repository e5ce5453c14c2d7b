/*
 * Runs a TCP server on every local address of one port, where each completed read becomes an event
 * carrying its own copy of the bytes. Start arms the accept loop. Each accept callback re-arms the
 * next accept at once, then adds the client to a shared list under a lock, raises ClientConnected
 * and starts that client's read loop. Each read callback copies the bytes, raises DatagramReceived
 * and re-arms the read. A zero-byte read or any exception drops the client from the list and
 * closes it. SendAll writes to a snapshot of the list, so no lock is held while writing.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace fenriFen
{
    /// <summary>
    /// TCP server on all local addresses. Each read from a client raises DatagramReceived with
    /// exactly the bytes read; a client is dropped when its read ends or fails.
    /// </summary>
    public class AsyncTcpServer
    {
        private readonly TcpListener listener;
        /// <summary>
        /// Touched by accept callbacks, read failures and SendAll on different threads, so every
        /// access locks on the list itself.
        /// </summary>
        private readonly List<TcpClient> clients = new List<TcpClient>();

        public bool IsRunning { get; private set; }

        public Encoding Encoding { get; set; }

        public event EventHandler<TcpClientConnectedEventArgs> ClientConnected;

        /// <summary>
        /// One event per completed read, so bytes a client sends together can arrive split across
        /// several events or merged into one.
        /// </summary>
        public event EventHandler<TcpDatagramReceivedEventArgs<byte[]>> DatagramReceived;

        public AsyncTcpServer(int listenPort)
        {
            listener = new TcpListener(IPAddress.Any, listenPort);
            Encoding = Encoding.Default;
        }

        public void Start()
        {
            // Keeps the listener from being started twice and stops a second accept loop from
            // being armed.
            if (IsRunning) return;
            listener.Start();
            IsRunning = true;
            listener.BeginAcceptTcpClient(HandleTcpClientAccepted, null);
        }

        private void HandleTcpClientAccepted(IAsyncResult ar)
        {
            TcpClient tcpClient;
            // EndAcceptTcpClient throws when the accept fails, for example once the listener has
            // stopped; null marks that case.
            try
            {
                tcpClient = listener.EndAcceptTcpClient(ar);
            }
            catch (Exception)
            {
                tcpClient = null;
            }
            // Re-armed before the new client is set up, so other connections can be accepted
            // meanwhile; this also runs after a failed accept.
            listener.BeginAcceptTcpClient(HandleTcpClientAccepted, null);
            if (tcpClient == null) return;

            // The buffer takes the socket's receive-buffer size and is reused for every read of
            // this client. That reuse is why each read is copied out before it is handed on.
            TcpClientState state = new TcpClientState(tcpClient, new byte[tcpClient.ReceiveBufferSize]);
            lock (clients) clients.Add(tcpClient);
            ClientConnected?.Invoke(this, new TcpClientConnectedEventArgs(tcpClient));
            BeginRead(state);
        }

        private void BeginRead(TcpClientState state)
        {
            try
            {
                // The state travels as the async state, so the callback gets back the client,
                // stream and buffer without any lookup.
                state.NetworkStream.BeginRead(state.Buffer, 0, state.Buffer.Length, HandleDatagramReceived, state);
            }
            catch (Exception)
            {
                // BeginRead throws when the stream is already closed; the client is then dropped
                // instead of being left in the list.
                Drop(state.TcpClient);
            }
        }

        private void HandleDatagramReceived(IAsyncResult ar)
        {
            TcpClientState state = (TcpClientState)ar.AsyncState;
            try
            {
                int n = state.NetworkStream.EndRead(ar);
                // Zero bytes means the remote side closed the connection.
                if (n == 0)
                {
                    Drop(state.TcpClient);
                    return;
                }
                // For example, with an 8192-byte buffer and a 5-byte read, handlers get a new
                // 5-byte array, while the buffer itself is overwritten by the next read.
                byte[] datagram = new byte[n];
                Array.Copy(state.Buffer, datagram, n);
                // An exception thrown by a handler lands in the catch below and drops this client.
                DatagramReceived?.Invoke(this, new TcpDatagramReceivedEventArgs<byte[]>(state.TcpClient, datagram));
            }
            catch (Exception)
            {
                Drop(state.TcpClient);
                return;
            }
            // Outside the try: the read is re-armed only after a successful read, and BeginRead
            // has its own failure path.
            BeginRead(state);
        }

        private void Drop(TcpClient tcpClient)
        {
            // Remove does nothing when the client is already gone, so a second drop only closes it
            // again.
            lock (clients) clients.Remove(tcpClient);
            tcpClient.Close();
        }

        public void Send(TcpClient tcpClient, byte[] datagram)
        {
            // Writes synchronously on the caller's thread; exceptions reach the caller.
            tcpClient.GetStream().Write(datagram, 0, datagram.Length);
        }

        /// <summary>
        /// Sends to every connected client; a failed client does not stop the others.
        /// </summary>
        public void SendAll(byte[] datagram)
        {
            TcpClient[] all;
            // The snapshot lets a drop on another thread change the list while this loop is still
            // sending.
            lock (clients) all = clients.ToArray();
            foreach (TcpClient tcpClient in all)
            {
                // A failing client is not removed here; it leaves the list only when its own read
                // loop drops it.
                try { Send(tcpClient, datagram); }
                catch (Exception) { }
            }
        }
    }

    /// <summary>  
    /// TCP接收数据报事件参数  
    /// </summary>  
    /// <typeparam name="T"></typeparam>  
    public class TcpDatagramReceivedEventArgs<T> : EventArgs
    {
        public TcpClient TcpClient { get; set; }

        public T Datagram { get; set; }

        public TcpDatagramReceivedEventArgs(TcpClient tcpClient, T datagram)
        {
            this.TcpClient = tcpClient;
            this.Datagram = datagram;
        }
    }

    /// <summary>  
    /// Tcp客户端连接事件参数  
    /// </summary>  
    public class TcpClientConnectedEventArgs : EventArgs
    {
        public TcpClient TcpClient { get; set; }

        public TcpClientConnectedEventArgs(TcpClient tcp)
        {
            this.TcpClient = tcp;
        }
    }

    /// <summary>  
    /// Tcp客户端断开连接事件参数  
    /// </summary>  
    public class TcpClientDisconnectedEventArgs : EventArgs
    {
        public TcpClient TcpClient { get; set; }

        public TcpClientDisconnectedEventArgs(TcpClient tcp)
        {
            this.TcpClient = tcp;
        }
    }

    /// <summary>
    /// Groups the client, its stream and its read buffer so one object can be passed as the async
    /// state of a read.
    /// </summary>
    public class TcpClientState
    {
        /// <summary>
        /// One buffer per client, filled by every read on that client.
        /// </summary>
        public byte[] Buffer { get; set; }

        public TcpClient TcpClient { get; set; }

        public NetworkStream NetworkStream { get; set; }

        public TcpClientState(TcpClient tcpClient, byte[] buffer)
        {
            this.TcpClient = tcpClient;
            this.Buffer = buffer;
            // GetStream throws unless the client is already connected, so this state object can
            // only wrap a live connection.
            this.NetworkStream = tcpClient.GetStream();
        }
    }
}
