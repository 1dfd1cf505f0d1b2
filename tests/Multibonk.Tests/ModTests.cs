using System;
using Multibonk.Net;

namespace Multibonk.Tests;

public sealed class ModTests : GameTest
{
    [Fact]
    public void StartInitialisesTheModAndDrawsTheStatusLine()
    {
        var mod = TestGame.Mod;
        Log.Info("status under test");
        StandIn.Engine.BeginGui();
        mod.OnGUI();
        Assert.Equal("status under test", StandIn.Engine.GuiText);
    }

    [Fact]
    public void HostRequestHostsOnTheConfiguredPortAndDisconnectEndsIt()
    {
        Mod.RequestHost();
        Assert.False(Net.Net.InSession);     // only queued
        TestGame.FramesUntil(() => Net.Net.InSession);
        Assert.True(Net.Net.IsHost);
        Mod.RequestDisconnect();
        TestGame.FramesUntil(() => !Net.Net.InSession);
    }

    [Fact]
    public void JoinRequestTakesHostAndPortAndRefusesABadAddress()
    {
        TestGame.FramesUntil(() => true);
        Mod.RequestJoin("127.0.0.1:0");
        Assert.StartsWith("Not a server address", Log.LastStatus);

        int port = Pump.FreePort();
        var server = new NetServer();
        server.Start(port);
        try
        {
            Mod.RequestJoin($"127.0.0.1:{port}");
            TestGame.FramesUntil(() => Net.Net.InSession);
            Assert.False(Net.Net.IsHost);
        }
        finally { server.Stop(); }
    }
}
