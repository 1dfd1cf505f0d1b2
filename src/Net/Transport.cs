using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Multibonk.Net
{
    /// <summary>
    /// One TCP peer. Each message is a frame: a little-endian int length, then the packet with its
    /// id byte first. Frames are read and written on background tasks; OnMessage is raised on the
    /// reading task, once per whole frame.
    /// </summary>
    public sealed class Connection
    {
        /// <summary>A frame longer than this, or an empty one, is a broken stream and closes the connection.</summary>
        public const int MaxFrameBytes = 1 << 20;

        private static int _nextId;
        private readonly TcpClient _tcp;
        private readonly NetworkStream _stream;
        private readonly ConcurrentQueue<byte[]> _outgoing = new ConcurrentQueue<byte[]>();
        private readonly SemaphoreSlim _outgoingSignal = new SemaphoreSlim(0);
        private readonly CancellationTokenSource _closing = new CancellationTokenSource();
        private int _pending;
        private int _closed;

        internal Connection(TcpClient tcp)
        {
            Id = Interlocked.Increment(ref _nextId);
            _tcp = tcp;
            _tcp.NoDelay = true;
            _stream = tcp.GetStream();
        }

        public int Id { get; }
        /// <summary>The lobby uuid of the player on the other end; the session sets it.</summary>
        public ushort PlayerUuid { get; set; }
        public bool IsClosed => Volatile.Read(ref _closed) != 0;
        public bool IsConnected => !IsClosed && _tcp.Connected;
        /// <summary>Frames queued and not yet written to the socket.</summary>
        public int PendingSendCount => Volatile.Read(ref _pending);

        public event Action<Connection, byte[]> OnMessage;
        internal event Action<Connection> Closed;

        /// <summary>Serialises the packet now and queues it; false once the connection is closed.</summary>
        public bool Send(IPacket packet) => SendPayload(NetWriter.Serialize(packet));

        internal bool SendPayload(byte[] payload)
        {
            if (IsClosed) return false;
            var frame = new byte[4 + payload.Length];
            BinaryPrimitives.WriteInt32LittleEndian(frame, payload.Length);
            payload.CopyTo(frame, 4);
            Interlocked.Increment(ref _pending);
            _outgoing.Enqueue(frame);
            _outgoingSignal.Release();
            return true;
        }

        /// <summary>Idempotent: the first call closes the socket and raises Closed.</summary>
        public void Close()
        {
            if (Interlocked.Exchange(ref _closed, 1) != 0) return;
            _closing.Cancel();
            _tcp.Close();
            Closed?.Invoke(this);
        }

        internal void Start()
        {
            _ = Task.Run(ReadLoop);
            _ = Task.Run(WriteLoop);
        }

        private async Task ReadLoop()
        {
            var header = new byte[4];
            try
            {
                while (true)
                {
                    await _stream.ReadExactlyAsync(header, _closing.Token);
                    int length = BinaryPrimitives.ReadInt32LittleEndian(header);
                    if (length < 1 || length > MaxFrameBytes)
                    {
                        Log.Warn($"Connection {Id}: invalid frame length {length}; closing.");
                        return;
                    }
                    var payload = new byte[length];
                    await _stream.ReadExactlyAsync(payload, _closing.Token);
                    OnMessage?.Invoke(this, payload);
                }
            }
            catch (Exception) { }
            finally { Close(); }
        }

        private async Task WriteLoop()
        {
            try
            {
                while (true)
                {
                    await _outgoingSignal.WaitAsync(_closing.Token);
                    if (!_outgoing.TryDequeue(out var frame)) continue;
                    await _stream.WriteAsync(frame, _closing.Token);
                    Interlocked.Decrement(ref _pending);
                }
            }
            catch (Exception) { }
            finally { Close(); }
        }
    }

    /// <summary>Accepts clients on a TCP port; every accepted client is one Connection.</summary>
    public sealed class NetServer
    {
        private readonly object _gate = new object();
        private readonly List<Connection> _connections = new List<Connection>();
        private TcpListener _listener;

        /// <summary>Raised before the connection reads anything, so OnMessage handlers see every frame.</summary>
        public event Action<Connection> OnConnectionPreparing;
        public event Action<Connection> OnClientConnected;
        public event Action<Connection> OnClientDisconnected;

        public bool IsRunning
        {
            get { lock (_gate) return _listener != null; }
        }

        /// <summary>Binds the port on every interface now (throws when it is taken) and accepts in the background.</summary>
        public void Start(int port)
        {
            var listener = TcpListener.Create(port);
            listener.Start();
            lock (_gate) _listener = listener;
            _ = Task.Run(() => AcceptLoop(listener));
        }

        private async Task AcceptLoop(TcpListener listener)
        {
            while (true)
            {
                TcpClient tcp;
                try { tcp = await listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }

                var connection = new Connection(tcp);
                OnConnectionPreparing?.Invoke(connection);
                lock (_gate)
                {
                    if (!ReferenceEquals(_listener, listener))
                    {
                        connection.Close();
                        return;
                    }
                    _connections.Add(connection);
                }
                connection.Closed += Forget;
                OnClientConnected?.Invoke(connection);
                connection.Start();
            }
        }

        private void Forget(Connection connection)
        {
            bool removed;
            lock (_gate) removed = _connections.Remove(connection);
            if (removed) OnClientDisconnected?.Invoke(connection);
        }

        /// <summary>Stops listening and closes every client; no disconnect events follow.</summary>
        public void Stop()
        {
            TcpListener listener;
            Connection[] connections;
            lock (_gate)
            {
                listener = _listener;
                _listener = null;
                connections = _connections.ToArray();
                _connections.Clear();
            }
            listener?.Stop();
            foreach (var connection in connections) connection.Close();
        }

        public void Broadcast(IPacket packet) => BroadcastExcept(null, packet);

        public void BroadcastExcept(Connection except, IPacket packet)
        {
            var payload = NetWriter.Serialize(packet);
            Connection[] connections;
            lock (_gate) connections = _connections.ToArray();
            foreach (var connection in connections)
                if (!ReferenceEquals(connection, except)) connection.SendPayload(payload);
        }
    }

    /// <summary>One connection to a host.</summary>
    public sealed class NetClient
    {
        public static TimeSpan DefaultConnectTimeout { get; } = TimeSpan.FromSeconds(10);

        private Connection _connection;

        /// <summary>Raised before the connection reads anything, so OnMessage handlers see every frame.</summary>
        public event Action<Connection> OnConnectionPreparing;
        public event Action<Connection> OnDisconnected;

        public Connection Connection => Volatile.Read(ref _connection);

        /// <summary>Completes once connected; throws TimeoutException past the timeout and OperationCanceledException on cancellation.</summary>
        public async Task ConnectAsync(string host, int port, TimeSpan timeout, CancellationToken cancellationToken)
        {
            var tcp = new TcpClient();
            using (var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                limit.CancelAfter(timeout);
                try { await tcp.ConnectAsync(host, port, limit.Token); }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    tcp.Dispose();
                    throw new TimeoutException($"No connection to {host}:{port} within {timeout.TotalSeconds:0.#} s.");
                }
                catch
                {
                    tcp.Dispose();
                    throw;
                }
            }

            var connection = new Connection(tcp);
            OnConnectionPreparing?.Invoke(connection);
            connection.Closed += closed => OnDisconnected?.Invoke(closed);
            Volatile.Write(ref _connection, connection);
            connection.Start();
        }

        public void Disconnect() => Connection?.Close();

        public bool Send(IPacket packet) => Connection?.Send(packet) ?? false;
    }
}
