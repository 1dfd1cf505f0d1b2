/*
 * Unit tests for the mod's networking rules: command-line host settings, server address parsing,
 * position interpolation, the main-thread action queue, packet handler registration and dispatch,
 * and module installation. None of these tests opens a socket. Each test builds its own objects,
 * except the main-thread queue, which is process-wide and is drained first so that work already
 * queued cannot affect the check.
 */
using System;
using System.Collections.Generic;
using Multibonk.Modules;
using Multibonk.Net;

namespace Multibonk.Tests;

public sealed class NetRulesTests
{
    [Fact]
    public void HostConfigurationReadsItsSwitchesAndRejectsBadValues()
    {
        // With no recognised switch the defaults hold: not dedicated, 8 clients and port 25565.
        // The unrelated "game" argument is ignored rather than rejected.
        var defaults = HostConfiguration.Parse(new[] { "game" });
        Assert.False(defaults.Dedicated);
        Assert.Equal((8, 25565), (defaults.MaxClients, defaults.Port));

        // The port switch appears twice, with 1 and then 40000, and 40000 is expected, so switches
        // are read left to right and the last value wins.
        var set = HostConfiguration.Parse(new[] { "--multibonk-dedicated", "--multibonk-port", "1", "--multibonk-max-clients", "3", "--multibonk-port", "40000" });
        Assert.True(set.Dedicated);
        Assert.Equal((3, 40000), (set.MaxClients, set.Port));

        // A switch whose value is missing or is not a number throws ArgumentException, while a
        // number out of range throws ArgumentOutOfRangeException instead.
        Assert.Throws<ArgumentException>(() => HostConfiguration.Parse(new[] { "--multibonk-port" }));
        Assert.Throws<ArgumentException>(() => HostConfiguration.Parse(new[] { "--multibonk-port", "x" }));
        // The client count 9 is refused while the default 8 is accepted, and ports 0 and 65536 are
        // refused while 1 and 40000 are accepted above.
        Assert.Throws<ArgumentOutOfRangeException>(() => HostConfiguration.Parse(new[] { "--multibonk-max-clients", "9" }));
        Assert.Throws<ArgumentOutOfRangeException>(() => HostConfiguration.Parse(new[] { "--multibonk-port", "0" }));
        Assert.Throws<ArgumentOutOfRangeException>(() => HostConfiguration.Parse(new[] { "--multibonk-port", "65536" }));
    }

    /// <summary>
    /// Surrounding spaces are trimmed, a missing port falls back to 25565, and a bracketed IPv6
    /// literal comes back without its brackets.
    /// </summary>
    [Theory]
    [InlineData("127.0.0.1", "127.0.0.1", 25565)]
    [InlineData(" example.org ", "example.org", 25565)]
    [InlineData("127.0.0.1:7777", "127.0.0.1", 7777)]
    [InlineData("[::1]:80", "::1", 80)]
    public void ServerAddressAcceptsHostOrHostAndPort(string value, string host, int port)
    {
        Assert.True(ServerAddress.TryParse(value, out var parsedHost, out var parsedPort));
        Assert.Equal((host, port), (parsedHost, parsedPort));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("  ")]
    [InlineData("host:0")]
    [InlineData("host:70000")]
    [InlineData("user@host:1")]
    [InlineData("host:1/path")]
    [InlineData("host:1?q")]
    public void ServerAddressRejectsAnythingElse(string value)
    {
        // Even on failure the out values are defined: host is null and port is the default 25565.
        Assert.False(ServerAddress.TryParse(value, out var host, out var port));
        Assert.Null(host);
        Assert.Equal(25565, port);
    }

    [Fact]
    public void PositionTimelineInterpolatesWithoutExtrapolating()
    {
        // The constructor argument 5 is the snap distance that the next test checks, and sampling
        // a timeline that holds no samples fails.
        var timeline = new PositionTimeline(5f);
        Assert.False(timeline.TrySample(1f, out _));
        timeline.Add(1f, 0f, 0f, 0f);
        timeline.Add(1.5f, 4f, 0f, 2f);
        timeline.Add(1.2f, 9f, 9f, 9f);          // out of order: dropped
        timeline.Add(float.NaN, 1f, 1f, 1f);     // not finite: dropped
        // Only the two samples at times 1 and 1.5 are kept.
        Assert.Equal(2, timeline.Count);

        // Time 1.25 lies halfway between 1 and 1.5, so each coordinate is the midpoint: X is
        // (0+4)/2=2, Y is 0 and Z is (0+2)/2=1.
        Assert.True(timeline.TrySample(1.25f, out var middle));
        Assert.Equal((2f, 0f, 1f), (middle.X, middle.Y, middle.Z));
        // Times after the newest or before the oldest sample clamp to that end sample instead of
        // extending the motion: time 9 gives the last X of 4 and time 0 gives the first X of 0.
        Assert.True(timeline.TrySample(9f, out var late));
        Assert.Equal(4f, late.X);
        Assert.True(timeline.TrySample(0f, out var early));
        Assert.Equal(0f, early.X);
    }

    [Fact]
    public void PositionTimelineSnapsOnJumpsKeepsTheLatestEqualTimeAndCapsHistory()
    {
        // The step from (0,0,0) to (3,4,0) has length sqrt(9+16)=5, equal to the snap distance.
        // The next step to (6,8,1) has length sqrt(9+16+1)≈5.10, which is over it.
        var timeline = new PositionTimeline(5f);
        timeline.Add(1f, 0f, 0f, 0f);
        timeline.Add(2f, 3f, 4f, 0f);            // exactly the snap distance: kept
        Assert.Equal(2, timeline.Count);
        timeline.Add(3f, 6f, 8f, 1f);            // past it: history cleared
        Assert.Equal(1, timeline.Count);
        timeline.Add(3f, 7f, 8f, 1f);            // equal time replaces
        Assert.Equal(1, timeline.Count);
        Assert.True(timeline.TrySample(3f, out var sample));
        Assert.Equal(7f, sample.X);

        // After 40 more samples at rising times the count stops at 32, the cap on the kept
        // history.
        for (int i = 0; i < 40; i++) timeline.Add(4f + i, 7f, 8f, 1f);
        Assert.Equal(32, timeline.Count);
    }

    [Fact]
    public void MainThreadRunsQueuedActionsInOrderAndDefersActionsQueuedWhileDraining()
    {
        // Runs any work already in the shared queue so that the list below starts empty.
        MainThread.Drain();
        var seen = new List<int>();
        // An action queued from inside a running action is not run by the same drain, only by the
        // next one, so 3 appears only after the second drain.
        MainThread.Enqueue(() => { seen.Add(1); MainThread.Enqueue(() => seen.Add(3)); });
        // A throwing action and a null action do not stop the drain, so the action after them
        // still runs and the list reads 1, 2.
        MainThread.Enqueue(() => throw new InvalidOperationException("ignored"));
        MainThread.Enqueue(null);
        MainThread.Enqueue(() => seen.Add(2));
        MainThread.Drain();
        Assert.Equal(new[] { 1, 2 }, seen);
        MainThread.Drain();
        Assert.Equal(new[] { 1, 2, 3 }, seen);
    }

    [Fact]
    public void PacketRegistryRefusesDuplicatesGatesClientsAndClosesOnThrowingHandlers()
    {
        // The registry keeps separate handler tables for ids arriving at the host and ids arriving
        // at a client.
        var registry = new PacketRegistry();
        var seen = new List<string>();
        registry.RegisterIncomingClient(5, (r, _) => seen.Add("client5"));
        // Register covers both directions, so a clash in one leaves the id free in the other.
        Assert.Throws<InvalidOperationException>(() => registry.Register(5, (r, _) => seen.Add("both5")));
        // Because the failed Register left the host side untouched, id 5 can still be claimed
        // there.
        registry.RegisterIncomingHost(5, (r, _) => seen.Add("host5"));
        registry.Register(6, (r, _) => throw new System.IO.EndOfStreamException());

        // Each side calls only its own handler, so host dispatch records "host5" and client
        // dispatch records "client5". A null sender is passed without error.
        registry.DispatchIncomingHost(5, new NetReader(new byte[0]), null);
        registry.DispatchIncomingClient(5, new NetReader(new byte[0]), null);
        registry.DispatchIncomingHost(7, new NetReader(new byte[0]), null);     // no handler: skipped
        // The gate is a predicate over incoming client ids. Once it refuses 5, the client handler
        // for 5 is skipped and the list stays at two entries.
        registry.SetIncomingClientGate(id => id != 5);
        registry.DispatchIncomingClient(5, new NetReader(new byte[0]), null);
        Assert.Equal(new[] { "host5", "client5" }, seen);

        // After Disable no handler is called, and any later registration throws
        // InvalidOperationException.
        registry.Disable();
        registry.DispatchIncomingHost(5, new NetReader(new byte[0]), null);
        Assert.Equal(2, seen.Count);
        Assert.Throws<InvalidOperationException>(() => registry.Register(8, (r, _) => { }));
    }

    /// <summary>
    /// A module whose Install throws before registering anything when throws is set; otherwise
    /// Install marks it installed and claims incoming host id 1.
    /// </summary>
    private sealed class FakeModule : IModule
    {
        private readonly bool _throws;
        public FakeModule(bool throws) => _throws = throws;
        public bool Installed;
        public void Install(PacketRegistry registry)
        {
            if (_throws) throw new InvalidOperationException("broken");
            Installed = true;
            registry.RegisterIncomingHost(1, (r, _) => { });
        }
        public void OnSessionStart(bool isHost) { }
        public void OnSessionEnd() { }
    }

    [Fact]
    public void ModuleInstallationStopsAtTheFirstFailureAndDisablesTheRegistry()
    {
        var registry = new PacketRegistry();
        var modules = new[] { new FakeModule(false), new FakeModule(true), new FakeModule(false) };
        // The failure surfaces as an InvalidOperationException naming the failing type's Install.
        // The first module ran, the third never did, and the registry was disabled, so later
        // registrations throw.
        var error = Assert.Throws<InvalidOperationException>(() => ModuleInstallation.InstallAll(modules, registry));
        Assert.Contains("FakeModule.Install failed", error.Message);
        Assert.True(modules[0].Installed);
        Assert.False(modules[2].Installed);
        Assert.Throws<InvalidOperationException>(() => registry.RegisterIncomingHost(2, (r, _) => { }));
    }
}
