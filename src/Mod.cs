using System;
using System.Threading.Tasks;
using MelonLoader;
using Multibonk.Modules;
using Multibonk.Net;
using UnityEngine;

[assembly: MelonInfo(typeof(Multibonk.Mod), "Multibonk", "1.0.0", "Multibonk")]

namespace Multibonk;

/// <summary>
/// The loader's entry point: composes the modules, drives them every frame and turns the
/// session requests of the control channel into network work.
/// </summary>
public sealed class Mod : MelonMod
{
    public override void OnInitializeMelon()
    {
        ModuleHost.Initialize();
        Log.Info("Multibonk initialised.");
    }

    public override void OnUpdate()
    {
        MainThread.Drain();
        Net.Net.PumpReceive();
        ModuleHost.Tick();
    }

    /// <summary>The status line, and under it who the players are waiting for.</summary>
    public override void OnGUI()
    {
        GUI.Label(new Rect(10, 10, 900, 24), Log.LastStatus);
        float y = 34;
        foreach (var waiting in new[] { ModuleHost.RunState.LevelUpOverlayText(), ModuleHost.RewardChoices.OverlayText() })
        {
            if (string.IsNullOrEmpty(waiting)) continue;
            GUI.Label(new Rect(10, y, 900, 24), waiting);
            y += 24;
        }
    }

    public override void OnApplicationQuit() => Net.Net.StopAll();

    /// <summary>Hosts on the configured port on the next frame.</summary>
    public static void RequestHost() => MainThread.Enqueue(() =>
    {
        try { Net.Net.StartHost(HostConfiguration.Current.Port); }
        catch (Exception e) { Log.Error($"Could not host on port {HostConfiguration.Current.Port}: {e.Message}"); }
    });

    /// <summary>Takes host or host:port; the blocking join runs off the main thread.</summary>
    public static void RequestJoin(string host)
    {
        if (!ServerAddress.TryParse(host, out var name, out var port))
        {
            Log.Warn($"Not a server address: '{host}'.");
            return;
        }
        Task.Run(() =>
        {
            try
            {
                Net.Net.JoinHost(name, port);
                Log.Info($"Joined {name}:{port}.");
            }
            catch (Exception e) { Log.Error($"Could not join {name}:{port}: {e.Message}"); }
        });
    }

    public static void RequestDisconnect() => MainThread.Enqueue(Net.Net.StopAll);

    /// <summary>Host: starts the run for every peer with a new seed.</summary>
    public static void RequestStartGame() => MainThread.Enqueue(() => ModuleHost.Session.SendStartGameToAll(Environment.TickCount));
}
