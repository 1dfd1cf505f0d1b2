using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using Multibonk.Net;

namespace Multibonk.Tests;

/// <summary>A peer speaking the wire protocol by hand, to drive the other side of a session.</summary>
internal sealed class RawPeer : IDisposable
{
    private readonly NetClient _client = new NetClient();
    private readonly ConcurrentQueue<byte[]> _received = new();
    public volatile bool Dropped;

    public RawPeer(int port)
    {
        _client.OnConnectionPreparing += c => c.OnMessage += (_, payload) => _received.Enqueue(payload);
        _client.OnDisconnected += _ => Dropped = true;
        _client.ConnectAsync("127.0.0.1", port, TimeSpan.FromSeconds(5), default).GetAwaiter().GetResult();
    }

    public void Send(IPacket packet) => _client.Send(packet);

    /// <summary>Runs game frames until a packet with this id arrives, skipping others; the reader is past the id.</summary>
    public NetReader Next(byte id) => TestGame.NextPacket(_received, id);

    public List<(ushort Uuid, string Name, string Character, bool Participant)> NextRoster()
    {
        var reader = Next(0);
        int count = reader.ReadByte();
        return Enumerable.Range(0, count).Select(_ => (reader.ReadUShort(), reader.ReadString(), reader.ReadString(), reader.ReadBool())).ToList();
    }

    public void Dispose() => _client.Disconnect();
}

/// <summary>A host speaking the wire protocol by hand; this process's game joins it as the client of uuid 2.</summary>
internal sealed class RawHost : IDisposable
{
    private readonly NetServer _server = new NetServer();
    private readonly ConcurrentQueue<byte[]> _received = new();
    private Connection _client;

    public RawHost()
    {
        int port = Pump.FreePort();
        _server.OnConnectionPreparing += c => c.OnMessage += (_, payload) => _received.Enqueue(payload);
        _server.OnClientConnected += c => _client = c;
        _server.Start(port);
        Mod.RequestJoin($"127.0.0.1:{port}");
        TestGame.FramesUntil(() => _client != null);
        Next(0);
        var players = new[] { new Modules.Session.LobbyPlayer { Uuid = 2, Name = "guest" }, new Modules.Session.LobbyPlayer { Uuid = 1, Name = "host" } };
        Send(new Modules.Session.LobbyPlayerListPacket(players));
        TestGame.FramesUntil(() => Modules.ModuleHost.Session.LocalUuid == 2);
    }

    /// <summary>Starts the run here with the host's seed and waits until it plays.</summary>
    public void StartRun(int seed)
    {
        Send(new Modules.Session.StartGamePacket(seed));
        TestGame.FramesUntil(() => Modules.ModuleHost.Session.LocalGameplayReady);
    }

    public void Send(IPacket packet) => _client.Send(packet);

    /// <summary>Runs game frames until the client sends a packet with this id, skipping others; the reader is past the id.</summary>
    public NetReader Next(byte id) => TestGame.NextPacket(_received, id);

    public void Dispose() => _server.Stop();
}

/// <summary>The game executable with the mod, run as another process; its log is kept and its control socket driven.</summary>
internal sealed class GameProcess : IDisposable
{
    private readonly Process _process;
    private readonly ConcurrentQueue<string> _log = new();
    private StreamReader _replies;
    private StreamWriter _commands;
    private int _nextId;

    public GameProcess(params string[] args)
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Multibonk.slnx"))) root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        info.ArgumentList.Add(Path.Combine(root, "stubs", "Game", "bin", "Debug", "net10.0", "Game.dll"));
        foreach (var arg in args) info.ArgumentList.Add(arg);
        _process = Process.Start(info);
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) _log.Enqueue(e.Data); };
        _process.BeginOutputReadLine();
    }

    /// <summary>Runs this process's game frames until the other game logged a line containing the text.</summary>
    public string WaitForLog(string text)
    {
        string line = null;
        TestGame.FramesUntil(() => (line = _log.FirstOrDefault(l => l.Contains(text))) != null);
        return line;
    }

    public string[] Logs(string text) => _log.Where(l => l.Contains(text)).ToArray();

    /// <summary>Waits, without running this process's frames, until the game logged a line containing the text.</summary>
    public bool Logged(string text, int seconds = 10)
    {
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed < TimeSpan.FromSeconds(seconds))
        {
            if (_log.Any(l => l.Contains(text))) return true;
            Thread.Sleep(50);
        }
        return false;
    }

    /// <summary>Sends one control command and returns its reply; the reply echoes the command's id.</summary>
    public JsonElement Command(string cmd, object args = null)
    {
        string id = (++_nextId).ToString();
        var reply = Line(JsonSerializer.Serialize(new { id, cmd, args = args ?? new { } }));
        Assert.Equal(id, reply.GetProperty("id").GetString());
        return reply;
    }

    /// <summary>Sends one raw line; the reply to it, or to the next line that gets one.</summary>
    public JsonElement Line(string line)
    {
        if (_commands == null)
        {
            Assert.True(Logged("Command socket listening on 127.0.0.1:"));
            var listening = _log.First(l => l.Contains("Command socket listening on 127.0.0.1:"));
            int port = int.Parse(listening.Split("127.0.0.1:")[1].Split(' ')[0]);
            var stream = new TcpClient("127.0.0.1", port).GetStream();
            _replies = new StreamReader(stream);
            _commands = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };
        }
        _commands.WriteLine(line);
        return line.Trim().Length == 0 ? default : JsonDocument.Parse(_replies.ReadLine()).RootElement;
    }

    /// <summary>A command that must succeed; its result.</summary>
    public JsonElement Run(string cmd, object args = null)
    {
        var reply = Command(cmd, args);
        Assert.True(reply.GetProperty("ok").GetBoolean(), reply.ToString());
        return reply.GetProperty("result");
    }

    public JsonElement Act(string action, object args = null)
    {
        var fields = JsonSerializer.SerializeToElement(args ?? new { }).EnumerateObject().ToDictionary(p => p.Name, p => (object)p.Value);
        fields["action"] = action;
        return Command("test_action", fields);
    }

    public JsonElement Status() => Run("status");

    /// <summary>Polls status until the condition holds.</summary>
    public JsonElement WaitFor(Func<JsonElement, bool> done, int seconds = 15)
    {
        var clock = Stopwatch.StartNew();
        while (true)
        {
            var status = Status();
            if (done(status)) return status;
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(seconds), "Status condition not reached: " + status);
            Thread.Sleep(100);
        }
    }

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
    }
}

/// <summary>Two game processes in one run: A hosts on a free port, B joins, both pick a character, A starts the game.</summary>
public sealed class TwoGamesInRun : IDisposable
{
    internal readonly GameProcess A = new GameProcess("-multibonk-bots", "--multibonk-port", Pump.FreePort().ToString());
    internal readonly GameProcess B = new GameProcess("-multibonk-bots");

    public TwoGamesInRun()
    {
        A.Run("net_host");
        A.WaitFor(s => s.GetProperty("localUuid").GetInt32() != 0);
        Assert.True(A.Logged("[Session] Hosting on port "));
        string hostPort = A.Logs("[Session] Hosting on port ").First().Split("port ")[1].TrimEnd('.');
        B.Run("net_join", new { host = "127.0.0.1:" + hostPort });
        B.WaitFor(s => s.GetProperty("localUuid").GetInt32() != 0);
        A.Run("select_character", new { name = "Mage" });
        B.Run("select_character", new { name = "Ranger" });
        Assert.True(A.Logged("(uuid=2) selected Ranger"));
        A.Run("net_start_game");
        A.WaitFor(s => s.GetProperty("localGameplayReady").GetBoolean());
        B.WaitFor(s => s.GetProperty("localGameplayReady").GetBoolean());
        Assert.True(A.Logged("(uuid=2) loaded the run's world."));
        A.Act("test_health");
        B.Act("test_health");
    }

    public void Dispose()
    {
        A.Dispose();
        B.Dispose();
    }
}
