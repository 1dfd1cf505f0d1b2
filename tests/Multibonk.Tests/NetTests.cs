/*
 * Integration tests that run a real host and client over loopback TCP inside the test process,
 * through the process-wide Net entry point. Received packets reach handlers only when
 * Net.PumpReceive is called, so Pump repeatedly drains the main-thread queue and pumps receive
 * until a condition holds or ten seconds pass. Handlers for test id 241 (client to host) and id
 * 242 (host to client) are registered once in the static constructor and record into static
 * queues, which each test instance clears. Dispose stops all networking and drains queued work so
 * the next test starts with no session.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Multibonk.Net;

// Net, MainThread and the module host are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Multibonk.Tests;

/// <summary>A test packet: an id of the test's own and an int body.</summary>
internal sealed class ProbePacket : IPacket
{
    private readonly int _value;
    public ProbePacket(byte id, int value) { Id = id; _value = value; }
    public byte Id { get; }
    /// <summary>
    /// Only the int body is written here. The payload 242, 7, 0, 0, 0 seen below shows the id byte
    /// going first and the int following as four little-endian bytes.
    /// </summary>
    public void Write(NetWriter writer) => writer.WriteInt(_value);
}

internal static class Pump
{
    public static int FreePort()
    {
        // Binding port 0 lets the operating system choose an unused loopback port, which is read
        // back and then released for the test to bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Runs the mod's main-thread work until the condition holds.</summary>
    public static void Until(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            // Fails the test after ten seconds instead of hanging when the condition is never
            // reached.
            if (clock.Elapsed > TimeSpan.FromSeconds(10)) throw new TimeoutException("Condition not reached.");
            // Both calls are needed: Drain runs queued main-thread actions, and PumpReceive hands
            // received packets to their handlers.
            MainThread.Drain();
            Net.Net.PumpReceive();
            Thread.Sleep(5);
        }
    }
}

public sealed class NetTests : IDisposable
{
    /// <summary>
    /// The queues are static because the handlers are registered once per process in the static
    /// constructor, yet must record for every test instance.
    /// </summary>
    private static readonly ConcurrentQueue<(int Value, Connection From)> HostReceived = new();
    private static readonly ConcurrentQueue<int> ClientReceived = new();

    /// <summary>
    /// The handler registry is shared by every test, so ids 241 and 242 are claimed here once
    /// instead of in each instance.
    /// </summary>
    static NetTests()
    {
        Net.Net.Handlers.RegisterIncomingHost(241, (r, from) => HostReceived.Enqueue((r.ReadInt(), from)));
        Net.Net.Handlers.RegisterIncomingClient(242, (r, _) => ClientReceived.Enqueue(r.ReadInt()));
    }

    public NetTests()
    {
        // xUnit builds a new instance for each test, so clearing here removes what an earlier test
        // received.
        HostReceived.Clear();
        ClientReceived.Clear();
    }

    public void Dispose()
    {
        // Ends any session the test started, then drains work queued by stopping so it cannot run
        // during the next test.
        Net.Net.StopAll();
        MainThread.Drain();
    }

    /// <summary>
    /// Starts a host on a free port and connects a NetClient to it. Returns the client, the raw
    /// payloads the client receives, and the host's Connection for that client.
    /// </summary>
    private static (NetClient Client, ConcurrentQueue<byte[]> Received, Connection HostSide) HostWithClient()
    {
        int port = Pump.FreePort();
        Connection hostSide = null;
        Action<Connection> connected = c => hostSide = c;
        // Subscribing before StartHost means the connect event cannot be missed. Unsubscribing
        // afterwards stops later connections from overwriting hostSide.
        Net.Net.OnClientConnected += connected;
        Net.Net.StartHost(port);
        var client = new NetClient();
        var received = new ConcurrentQueue<byte[]>();
        // Hooks each connection the client prepares, so every received payload is kept whole,
        // including its id byte.
        client.OnConnectionPreparing += c => c.OnMessage += (_, payload) => received.Enqueue(payload);
        // Waits on the connect with a five-second timeout. The host's side of the connection
        // appears only once pumped.
        client.ConnectAsync("127.0.0.1", port, TimeSpan.FromSeconds(5), default).GetAwaiter().GetResult();
        Pump.Until(() => hostSide != null);
        Net.Net.OnClientConnected -= connected;
        return (client, received, hostSide);
    }

    [Fact]
    public void HostAndClientExchangePacketsInOrder()
    {
        var (client, received, hostSide) = HostWithClient();
        Assert.True(Net.Net.IsHost && Net.Net.InSession);

        // All 50 values must arrive in send order, and each must carry as sender the same
        // Connection the host reported for this client.
        for (int i = 1; i <= 50; i++) Assert.True(client.Send(new ProbePacket(241, i)));
        Pump.Until(() => HostReceived.Count == 50);
        Assert.Equal(Enumerable.Range(1, 50), HostReceived.Select(x => x.Value));
        Assert.All(HostReceived, x => Assert.Same(hostSide, x.From));

        Net.Net.Send(hostSide, new ProbePacket(242, 7));
        // The client gets the direct send and then the broadcast. Slicing off the id byte of the
        // second payload leaves its int body, 8.
        Net.Net.Broadcast(new ProbePacket(242, 8));
        Pump.Until(() => received.Count == 2);
        Assert.Equal(new byte[] { 242, 7, 0, 0, 0 }, received.First());
        Assert.Equal(8, new NetReader(received.Last()[1..]).ReadInt());
    }

    [Fact]
    public void MalformedPacketClosesItsSender()
    {
        var (client, _, hostSide) = HostWithClient();
        bool clientDropped = false;
        client.OnDisconnected += _ => clientDropped = true;

        // Id 241 wants an int body; two bytes are not one.
        client.Connection.SendPayload(new byte[] { 241, 1, 2 });
        // Reading an int from two bytes fails, so the host closes that connection and the client
        // sees the drop. The handler records nothing and the host session stays up.
        Pump.Until(() => hostSide.IsClosed && clientDropped);
        Assert.Empty(HostReceived);
        Assert.True(Net.Net.InSession);
    }

    [Fact]
    public void FloodPastTheQueueLimitClosesTheSource()
    {
        var (client, _, hostSide) = HostWithClient();
        // Nothing pumps while the client sends, so the host's queue fills up.
        for (int i = 0; i < Net.Net.MaxQueuedIncomingPackets + 50; i++) client.Send(new ProbePacket(241, i));
        // SpinUntil is used instead of Pump.Until because pumping would empty the queue this test
        // is filling.
        Assert.True(SpinWait.SpinUntil(() => hostSide.IsClosed, TimeSpan.FromSeconds(10)));
        // What the closed source had queued is never dispatched.
        for (int i = 0; i < 20; i++) Net.Net.PumpReceive();
        Assert.Empty(HostReceived);
    }

    [Fact]
    public void ClientSessionEndsWhenTheHostStops()
    {
        // A bare NetServer plays the host, so Net takes only the client role in this test.
        int port = Pump.FreePort();
        var server = new NetServer();
        Connection joined = null;
        server.OnClientConnected += c => joined = c;
        server.Start(port);
        bool? startedAsHost = null;
        int ended = 0;
        // The handlers are named so that finally can remove them, since these process-wide events
        // would otherwise fire during later tests.
        Action<bool> started = isHost => startedAsHost = isHost;
        Action end = () => ended++;
        Net.Net.OnSessionStarted += started;
        Net.Net.OnSessionEnded += end;
        try
        {
            Net.Net.JoinHost("127.0.0.1", port);
            Pump.Until(() => startedAsHost != null && joined != null);
            // A joined session reports false to OnSessionStarted, and Net is then in session but
            // not host.
            Assert.False(startedAsHost);
            Assert.True(Net.Net.InSession && !Net.Net.IsHost);

            server.Broadcast(new ProbePacket(242, 99));
            Pump.Until(() => ClientReceived.Count == 1);
            Assert.Equal(99, ClientReceived.Single());

            // Stopping the server ends the client session and raises OnSessionEnded exactly once.
            // The Stop in finally covers a try block that fails before this point.
            server.Stop();
            Pump.Until(() => ended == 1);
            Assert.False(Net.Net.InSession);
        }
        finally
        {
            Net.Net.OnSessionStarted -= started;
            Net.Net.OnSessionEnded -= end;
            server.Stop();
        }
    }

    [Fact]
    public void StopAllEndsTheHostSessionOnceAndDropsClients()
    {
        var (client, _, _) = HostWithClient();
        int ended = 0;
        bool clientDropped = false;
        Action end = () => ended++;
        Net.Net.OnSessionEnded += end;
        client.OnDisconnected += _ => clientDropped = true;
        try
        {
            // Two StopAll calls still raise OnSessionEnded only once. The count is checked after
            // the client has seen its drop and the remaining main-thread work has run.
            Net.Net.StopAll();
            Net.Net.StopAll();
            Pump.Until(() => clientDropped);
            MainThread.Drain();
            Assert.Equal(1, ended);
            Assert.False(Net.Net.InSession || Net.Net.IsHost);
        }
        finally { Net.Net.OnSessionEnded -= end; }
    }

    [Fact]
    public void FailedJoinLeavesNoSession()
    {
        // Nothing listens on the freshly released port, so JoinHost throws a SocketException and
        // leaves no session.
        Assert.ThrowsAny<SocketException>(() => Net.Net.JoinHost("127.0.0.1", Pump.FreePort()));
        Assert.False(Net.Net.InSession);
        // The failed attempt does not block the next one.
        HostWithClient();
        Assert.True(Net.Net.InSession);
    }
}
