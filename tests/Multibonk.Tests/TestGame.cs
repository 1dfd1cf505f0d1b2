using System;
using System.Linq;
using HarmonyLib;
using Multibonk.Net;

namespace Multibonk.Tests;

/// <summary>
/// The game world with the mod loaded into it once per test process, as the game executable does:
/// the world is built, the mod's patches applied and the mod initialised.
/// </summary>
internal static class TestGame
{
    private static readonly Lazy<Mod> Loaded = new(() =>
    {
        StandIn.World.Build();
        var mod = new Mod();
        new Harmony("Multibonk").PatchAll(typeof(Mod).Assembly);
        mod.OnInitializeMelon();
        return mod;
    });

    public static Mod Mod => Loaded.Value;

    /// <summary>Runs game frames until the condition holds.</summary>
    public static void FramesUntil(Func<bool> done)
    {
        var mod = Mod;
        Pump.Until(() =>
        {
            StandIn.Engine.Update(1f / 30f);
            mod.OnUpdate();
            StandIn.Engine.LateUpdate();
            mod.OnLateUpdate();
            return done();
        });
    }

    /// <summary>Runs game frames until a packet with this id is received, skipping others; the reader is past the id.</summary>
    public static NetReader NextPacket(System.Collections.Concurrent.ConcurrentQueue<byte[]> received, byte id)
    {
        NetReader found = null;
        FramesUntil(() =>
        {
            while (found == null && received.TryDequeue(out var payload))
                if (payload[0] == id) found = new NetReader(payload[1..]);
            return found != null;
        });
        return found;
    }

    /// <summary>Ends any session, lets its end reach the modules and goes back to the main menu.</summary>
    public static void Reset()
    {
        Net.Net.StopAll();
        FramesUntil(() => true);
        MainThread.Drain();
        UnityEngine.SceneManagement.SceneManager.LoadScene(StandIn.World.MainMenu);
    }

    /// <summary>Hosts on the configured port and waits for the session.</summary>
    public static int Host()
    {
        Mod.RequestHost();
        FramesUntil(() => Modules.ModuleHost.Session.LocalUuid != 0);
        return HostConfiguration.Current.Port;
    }

    /// <summary>The world this process is in, as a client reports it.</summary>
    public static Modules.Session.RunJoinContext World() => new Modules.Session.RunJoinContext
    {
        Seed = Modules.ModuleHost.Session.RunSeed,
        Map = (int)Il2CppAssets.Scripts.Managers.MapController.currentMap.eMap,
        Tier = Il2CppAssets.Scripts.Managers.MapController.runConfig.mapTierIndex,
        Stage = Il2CppAssets.Scripts.Managers.MapController.GetStageIndex(),
        FinalStage = Il2CppAssets.Scripts.Managers.MapController.IsFinalBossStage(),
        Music = -1,
    };

    /// <summary>Hosts, lets hand-driven guests join, starts the run and has every guest report the host's world.</summary>
    public static RawPeer[] HostRunWithGuests(int count)
    {
        int port = Host();
        var guests = new RawPeer[count];
        for (int i = 0; i < count; i++)
        {
            guests[i] = new RawPeer(port);
            guests[i].Send(new Modules.Session.JoinLobbyPacket(Modules.Session.SessionModule.ModVersion, "guest" + i));
            guests[i].NextRoster();
        }
        Mod.RequestStartGame();
        foreach (var guest in guests) guest.Next(2);
        FramesUntil(() => Modules.ModuleHost.Session.LocalGameplayReady);
        foreach (var guest in guests) guest.Send(World());
        FramesUntil(() => Enumerable.Range(2, count).All(uuid => Modules.ModuleHost.Session.IsPlayerGameLoaded((ushort)uuid)));
        return guests;
    }

    /// <summary>Picks a character through the game's character menu.</summary>
    public static void SelectCharacter(Il2Cpp.ECharacter character)
    {
        var menu = UnityEngine.Object.FindObjectOfType<Il2Cpp.CharacterMenu>();
        menu.OnSelectCharacter(System.Array.Find(menu.characterButtons, b => b.characterData.eCharacter == character));
    }
}

/// <summary>A test in this process's game: its hand-driven guests leave and the game goes back to the main menu after it.</summary>
public abstract class GameTest : IDisposable
{
    internal RawPeer[] Guests = Array.Empty<RawPeer>();

    public void Dispose()
    {
        foreach (var guest in Guests) guest.Dispose();
        TestGame.Reset();
    }
}
