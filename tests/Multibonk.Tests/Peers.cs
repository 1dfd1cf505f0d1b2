using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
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
    public NetReader Next(byte id)
    {
        NetReader found = null;
        TestGame.FramesUntil(() =>
        {
            while (found == null && _received.TryDequeue(out var payload))
                if (payload[0] == id) found = new NetReader(payload[1..]);
            return found != null;
        });
        return found;
    }

    public List<(ushort Uuid, string Name, string Character, bool Participant)> NextRoster()
    {
        var reader = Next(0);
        int count = reader.ReadByte();
        return Enumerable.Range(0, count).Select(_ => (reader.ReadUShort(), reader.ReadString(), reader.ReadString(), reader.ReadBool())).ToList();
    }

    public void Dispose() => _client.Disconnect();
}

/// <summary>The game executable with the mod, run as a second process; its log is kept.</summary>
internal sealed class GameProcess : IDisposable
{
    private readonly Process _process;
    private readonly ConcurrentQueue<string> _log = new();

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

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
    }
}
