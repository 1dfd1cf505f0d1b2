/*
 * Runs at most one host or client networking session at a time and moves its traffic onto the main
 * thread. Each start attempt gets a SessionContext, and network callbacks capture that context and
 * drop their work unless it is still the active one, so a stopped or superseded session cannot
 * enqueue packets or raise events. Received payloads go into a bounded shared queue that
 * PumpReceive drains in budgeted batches into the PacketRegistry, choosing the host or client
 * direction. StartHost and JoinHost both begin with StopAll, which clears shared state under a
 * lock before it stops sockets.
 */
using Il2CppInterop.Runtime.Injection;
using MelonLoader.Utils;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;

namespace Multibonk.Net
{
    /// <summary>
    /// Stable facade over the networking layers: callers use
    /// Net.StartHost/JoinHost/StopAll/Broadcast/SendToHost.
    /// </summary>
    public static class Net
    {
        /// <summary>
        /// PumpReceive takes at most this many queued items per call, and items it skips as stale
        /// or closed still count, so leftovers wait for the next call.
        /// </summary>
        public const int IncomingPacketBudgetPerPump = 64;
        /// <summary>
        /// Cap on the one queue shared by all connections; when it is full, the connection whose
        /// packet arrives is closed and that packet is not queued.
        /// </summary>
        public const int MaxQueuedIncomingPackets = 1024;

        /// <summary>
        /// Identity of one start attempt, compared by reference with _activeContext; cancelling its
        /// Cancellation token is how StopAll and FailAttempt abort a join that is still connecting.
        /// </summary>
        private sealed class SessionContext
        {
            public readonly long Epoch;
            public readonly bool IsHost;
            public NetServer Server;
            public NetClient Client;
            public readonly CancellationTokenSource Cancellation = new CancellationTokenSource();

            public SessionContext(long epoch, bool isHost)
            {
                Epoch = epoch;
                IsHost = isHost;
            }
        }

        /// <summary>
        /// Each queued payload keeps the context that received it, so PumpReceive can discard it if
        /// that session ended before the queue was drained.
        /// </summary>
        private readonly struct IncomingItem
        {
            public readonly SessionContext Context;
            public readonly Connection From;
            public readonly byte[] Payload;

            public IncomingItem(SessionContext context, Connection from, byte[] payload)
            {
                Context = context;
                From = from;
                Payload = payload;
            }
        }

        private static readonly object StateGate = new object();
        private static readonly object IncomingGate = new object();
        private static readonly PacketRegistry Registry = new PacketRegistry();
        private static readonly ConcurrentQueue<IncomingItem> Incoming = new ConcurrentQueue<IncomingItem>();
        /// <summary>
        /// _server and _client are set only once a start has fully succeeded, while _activeContext
        /// is claimed at the beginning of the attempt.
        /// </summary>
        private static NetServer _server;
        private static NetClient _client;
        private static SessionContext _activeContext;
        private static long _nextEpoch;
        /// <summary>
        /// Changed with Interlocked, so only the first of StopAll or EndUnexpectedClientSession to
        /// clear it raises OnSessionEnded.
        /// </summary>
        private static int _sessionActive;
        /// <summary>
        /// Kept under IncomingGate next to the queue, so the cap check and the enqueue happen as
        /// one step.
        /// </summary>
        private static int _incomingCount;

        public static bool IsHost
        {
            // Stays false while a host start is still in progress, because _server is assigned
            // only after Start returns.
            get { lock (StateGate) return _server != null; }
        }

        public static bool InSession
        {
            get
            {
                lock (StateGate)
                {
                    // A host counts as in session while its server runs, and a client only while
                    // its connection exists and is connected.
                    return _server != null
                        ? _server.IsRunning
                        : (_client?.Connection != null && _client.Connection.IsConnected);
                }
            }
        }

        public static PacketRegistry Handlers { get { return Registry; } }
        public static event Action<Connection> OnClientConnected;
        public static event Action<Connection> OnClientDisconnected;
        public static event Action<bool> OnSessionStarted;
        public static event Action OnSessionEnded;


        public static void StartHost(int port)
        {
            StopAll();

            var server = new NetServer();
            var context = new SessionContext(Interlocked.Increment(ref _nextEpoch), isHost: true) { Server = server };
            // Message handlers are attached as each connection is prepared and capture this
            // attempt's context, so EnqueueIncoming drops their packets once another session
            // replaces it.
            server.OnConnectionPreparing += conn =>
                conn.OnMessage += (from, payload) => EnqueueIncoming(context, from, payload);
            server.OnClientConnected += conn => MainThread.Enqueue(() =>
            {
                if (IsCurrent(context)) OnClientConnected?.Invoke(conn);
            });
            server.OnClientDisconnected += conn => MainThread.Enqueue(() =>
            {
                if (IsCurrent(context)) OnClientDisconnected?.Invoke(conn);
            });

            // Claims the active slot before the socket work and throws if another thread claimed
            // it after StopAll returned.
            ActivateAttempt(context);
            try
            {
                server.Start(port);
                lock (StateGate)
                {
                    // StopAll or another start may have run while Start was in progress; the
                    // exception sends this attempt to the catch, which stops the server.
                    if (!ReferenceEquals(_activeContext, context))
                        throw new OperationCanceledException("Host startup was superseded by another session.");
                    _server = server;
                    // Set inside the lock, so the queued start event, which checks this flag,
                    // cannot see a half-registered session.
                    Volatile.Write(ref _sessionActive, 1);
                }
                QueueSessionStarted(context, isHost: true);
            }
            catch
            {
                // Clears state only if this attempt is still the active one, so it cannot undo a
                // newer session.
                FailAttempt(context);
                server.Stop();
                throw;
            }
        }

        public static void JoinHost(string host, int port)
        {
            JoinHost(host, port, NetClient.DefaultConnectTimeout);
        }

        public static void JoinHost(
            string host,
            int port,
            TimeSpan timeout,
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            StopAll();
            // Checked again because StopAll may take time and the caller may cancel meanwhile.
            cancellationToken.ThrowIfCancellationRequested();

            var client = new NetClient();
            var context = new SessionContext(Interlocked.Increment(ref _nextEpoch), isHost: false) { Client = client };
            client.OnConnectionPreparing += conn =>
                conn.OnMessage += (from, payload) => EnqueueIncoming(context, from, payload);
            client.OnDisconnected += conn => MainThread.Enqueue(() =>
            {
                if (!IsCurrent(context)) return;
                // The finally ends the session even when a subscriber throws.
                try { OnClientDisconnected?.Invoke(conn); }
                finally { EndUnexpectedClientSession(context); }
            });

            ActivateAttempt(context);
            try
            {
                // The linked token lets either the caller's token or StopAll, through
                // context.Cancellation, abort the connect; the calling thread blocks until it
                // finishes.
                using (var linked = CancellationTokenSource.CreateLinkedTokenSource(
                    cancellationToken, context.Cancellation.Token))
                {
                    client.ConnectAsync(host, port, timeout, linked.Token).GetAwaiter().GetResult();
                }

                Connection connection;
                lock (StateGate)
                {
                    if (!ReferenceEquals(_activeContext, context))
                        throw new OperationCanceledException("Join was superseded by another session.");
                    connection = client.Connection;
                    // The host may drop between the end of ConnectAsync and this point, so the
                    // connection is rechecked under the lock.
                    if (connection == null || !connection.IsConnected)
                        throw new InvalidOperationException("Host connection closed before session startup completed.");
                    _client = client;
                    Volatile.Write(ref _sessionActive, 1);
                }

                QueueSessionStarted(context, isHost: false);
                // On a client, OnClientConnected reports the host connection and is queued after
                // OnSessionStarted.
                MainThread.Enqueue(() =>
                {
                    if (IsCurrent(context) && Volatile.Read(ref _sessionActive) != 0)
                        OnClientConnected?.Invoke(connection);
                });
            }
            catch
            {
                FailAttempt(context);
                client.Disconnect();
                throw;
            }
        }

        public static void StopAll()
        {
            SessionContext context;
            NetServer server;
            NetClient client;
            bool wasActive;
            lock (StateGate)
            {
                context = _activeContext;
                _activeContext = null;
                // During an unfinished attempt _server or _client is still null, so the instance
                // held by the context is also stopped.
                server = _server ?? context?.Server;
                client = _client ?? context?.Client;
                _server = null;
                _client = null;
                // wasActive is true only if a start had completed, so an aborted attempt raises no
                // OnSessionEnded.
                wasActive = Interlocked.Exchange(ref _sessionActive, 0) != 0;
            }

            if (context != null)
            {
                // ObjectDisposedException from Cancel is ignored.
                try { context.Cancellation.Cancel(); }
                catch (ObjectDisposedException) { }
            }
            // The sockets are stopped after the lock is released, so StateGate is not held while
            // they shut down.
            server?.Stop();
            client?.Disconnect();
            // Drops packets still queued from the old session.
            ClearIncoming();
            if (wasActive) MainThread.Enqueue(() => { OnSessionEnded?.Invoke(); });
        }

        private static void ActivateAttempt(SessionContext context)
        {
            lock (StateGate)
            {
                // With StopAll run just before, this fires only when another attempt took the slot
                // in between.
                if (_activeContext != null)
                    throw new InvalidOperationException("A networking session is already active.");
                _activeContext = context;
            }
        }

        private static void FailAttempt(SessionContext context)
        {
            lock (StateGate)
            {
                // Returns without cancelling if StopAll or a newer attempt already replaced this
                // context.
                if (!ReferenceEquals(_activeContext, context)) return;
                _activeContext = null;
                if (ReferenceEquals(_server, context.Server)) _server = null;
                if (ReferenceEquals(_client, context.Client)) _client = null;
                Volatile.Write(ref _sessionActive, 0);
            }
            try { context.Cancellation.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        private static void QueueSessionStarted(SessionContext context, bool isHost)
        {
            MainThread.Enqueue(() =>
            {
                // Checked again when the event runs, because the session may have stopped after
                // the event was queued.
                if (IsCurrent(context) && Volatile.Read(ref _sessionActive) != 0)
                    OnSessionStarted?.Invoke(isHost);
            });
        }

        /// <summary>
        /// Called on the main thread from the client disconnect handler, so unlike StopAll it
        /// raises OnSessionEnded directly; it does not call Disconnect on the client.
        /// </summary>
        private static void EndUnexpectedClientSession(SessionContext context)
        {
            bool wasActive;
            lock (StateGate)
            {
                if (!ReferenceEquals(_activeContext, context)) return;
                _activeContext = null;
                _client = null;
                wasActive = Interlocked.Exchange(ref _sessionActive, 0) != 0;
            }
            try { context.Cancellation.Cancel(); }
            catch (ObjectDisposedException) { }
            ClearIncoming();
            if (wasActive) OnSessionEnded?.Invoke();
        }

        private static bool IsCurrent(SessionContext context)
        {
            lock (StateGate) return ReferenceEquals(_activeContext, context);
        }

        private static void EnqueueIncoming(SessionContext context, Connection from, byte[] payload)
        {
            bool flooded = false;
            lock (IncomingGate)
            {
                // IsCurrent takes StateGate while IncomingGate is held, so the lock order here is
                // IncomingGate, then StateGate.
                if (!IsCurrent(context)) return;
                if (_incomingCount >= MaxQueuedIncomingPackets)
                {
                    flooded = true;
                }
                else
                {
                    Incoming.Enqueue(new IncomingItem(context, from, payload));
                    _incomingCount++;
                }
            }
            // The connection is closed after IncomingGate is released.
            if (flooded)
            {
                Log.Warn($"Connection {from.Id}: incoming queue limit exceeded; closing flood source.");
                from.Close();
            }
        }

        private static void ClearIncoming()
        {
            lock (IncomingGate)
            {
                // Empties the queue and resets the count together under the same lock.
                while (Incoming.TryDequeue(out _)) { }
                _incomingCount = 0;
            }
        }

        private static bool TryDequeueIncoming(out IncomingItem item)
        {
            lock (IncomingGate)
            {
                if (!Incoming.TryDequeue(out item)) return false;
                // Keeps the count in step with the queue so the flood cap stays accurate.
                _incomingCount--;
                return true;
            }
        }

        public static void PumpReceive()
        {
            int dispatched = 0;
            while (dispatched < IncomingPacketBudgetPerPump && TryDequeueIncoming(out var item))
            {
                // A disconnect closes the live packet source; do not dispatch packets from the dead
                // epoch and do not keep parsing a flood after its connection was closed.
                if (IsCurrent(item.Context) && !item.From.IsClosed)
                {
                    try
                    {
                        // The first byte is the packet id, and the same reader continues at the
                        // body for the handler.
                        var r = new NetReader(item.Payload);
                        byte id = r.ReadByte();
                        // The direction comes from the context that received the packet, not from
                        // the current IsHost value.
                        if (item.Context.IsHost)
                            Registry.DispatchIncomingHost(id, r, item.From);
                        else
                            Registry.DispatchIncomingClient(id, r, item.From);
                    }
                    catch (Exception e)
                    {
                        // Handler exceptions are already caught inside PacketRegistry, so this
                        // mainly catches a payload too short to read an id from.
                        Log.Error($"Connection {item.From.Id}: malformed packet rejected: {e}");
                        item.From.Close();
                    }
                }
                dispatched++;
            }
        }
        public static void Broadcast(IPacket packet)
        {
            // Does nothing when not hosting; _server is read without StateGate.
            _server?.Broadcast(packet);
        }
        public static void BroadcastExcept(Connection except, IPacket packet)
        {
            _server?.BroadcastExcept(except, packet);
        }
        /// <summary>
        /// Returns false when there is no client session.
        /// </summary>
        public static bool SendToHost(IPacket packet) => _client?.Send(packet) ?? false;
        public static bool Send(Connection conn, IPacket packet) => conn?.Send(packet) ?? false;

    }
}
