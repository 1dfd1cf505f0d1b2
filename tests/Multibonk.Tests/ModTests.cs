/*
 * Checks the mod's entry points inside the test game: the status line drawn in OnGUI, host and
 * join requests, and the control socket. Requests are queued and take effect only as frames run,
 * so each test advances with TestGame.FramesUntil before checking the session.
 */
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
        // OnGUI draws the last status message given to Log.Info as the GUI text.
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
        // Port 0 is refused at once with a status message and no join is started.
        Mod.RequestJoin("127.0.0.1:0");
        Assert.StartsWith("Not a server address", Log.LastStatus);

        int port = Pump.FreePort();
        // A bare NetServer on a free port is enough to join; stopping it in finally frees the port
        // even when the wait fails.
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

    [Fact]
    public void ControlCommandsRunOnTheMainThreadAndTimeOutWhenItDoesNotRun()
    {
        TestGame.FramesUntil(() => true);
        using var client = new System.Net.Sockets.TcpClient("127.0.0.1", Modules.Control.GameControlModule.Port);
        var stream = client.GetStream();
        var writer = new System.IO.StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };
        var reader = new System.IO.StreamReader(stream);
        writer.WriteLine("{\"id\":\"t\",\"cmd\":\"ping\"}");
        // No frame runs, so the command waits for the main thread until it gives up.
        var reply = reader.ReadLine();
        // The timeout reply keeps the request's id, and the connection stays usable for the next
        // line.
        Assert.Equal("{\"id\":\"t\",\"ok\":false,\"error\":\"TimeoutException: command 'ping' did not complete on the main thread within 15000 ms\"}", reply);
        // The second request runs off the test thread, so this thread can run the frames that
        // carry it out.
        var answered = System.Threading.Tasks.Task.Run(() => { writer.WriteLine("{\"id\":\"u\",\"cmd\":\"ping\"}"); return reader.ReadLine(); });
        TestGame.FramesUntil(() => answered.IsCompleted);
        Assert.Equal("{\"id\":\"u\",\"ok\":true,\"result\":{\"pong\":true}}", answered.Result);
    }
}
