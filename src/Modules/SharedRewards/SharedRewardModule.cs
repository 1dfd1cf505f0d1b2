/*
 * Shares some of the game's native reward encounters among players. When the local game queues one
 * of the kinds accepted by IsSharedEncounter, a host fans it out to every other eligible player,
 * while a client sends a request that the host validates and then fans out. Received encounters
 * are queued and handed to the game's EncounterWindows with a reentrancy flag, so the AddEncounter
 * postfix does not share them again. Packets carry a world key plus increasing sequence or event
 * numbers; a mismatched world or a number that is stale or repeated is dropped. A prefix on
 * instant chest opening sends shared encounter types to the windows in place of the native method.
 */
using HarmonyLib;
using Il2CppAssets.Scripts.UI.InGame.Levelup;
using Il2CppAssets.Scripts.UI.InGame.Rewards;
using Multibonk.Net;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace Multibonk.Modules.SharedRewards;

/// <summary>
/// World key: seed, stage index, map id and final-stage flag; Matches compares all four, and Write
/// and Read use this same field order.
/// </summary>
internal readonly struct SharedRewardWorld
{
    public readonly int Seed;
    public readonly int Stage;
    public readonly int Map;
    public readonly bool Final;

    public SharedRewardWorld(int seed, int stage, int map, bool final)
    {
        Seed = seed;
        Stage = stage;
        Map = map;
        Final = final;
    }

    public bool Matches(SharedRewardWorld other) =>
        Seed == other.Seed && Stage == other.Stage && Map == other.Map && Final == other.Final;

    public void Write(NetWriter writer)
    {
        writer.WriteInt(Seed);
        writer.WriteInt(Stage);
        writer.WriteInt(Map);
        writer.WriteBool(Final);
    }

    /// <summary>
    /// Arguments in a C# object creation are evaluated left to right, so the reads follow the Write
    /// order.
    /// </summary>
    public static SharedRewardWorld Read(NetReader reader) =>
        new(reader.ReadInt(), reader.ReadInt(), reader.ReadInt(), reader.ReadBool());
}

/// <summary>
/// Sent from host to client with Id 58; the body is the world key, then the event id, then the
/// encounter.
/// </summary>
internal sealed class SharedRewardPacket : IPacket
{
    public readonly SharedRewardWorld World;
    public readonly long EventId;
    public readonly int Encounter;
    public byte Id => 58;

    public SharedRewardPacket(SharedRewardWorld world, long id, int encounter)
    {
        World = world;
        EventId = id;
        Encounter = encounter;
    }

    public void Write(NetWriter writer)
    {
        World.Write(writer);
        writer.WriteLong(EventId);
        writer.WriteInt(Encounter);
    }

    /// <summary>
    /// Throws on a non-positive event id, on an encounter outside the shared set, or on trailing
    /// bytes.
    /// </summary>
    public static SharedRewardPacket Read(NetReader reader)
    {
        var world = SharedRewardWorld.Read(reader);
        long eventId = reader.ReadLong();
        int encounter = reader.ReadInt();
        if (eventId <= 0 || !SharedRewardSyncModule.IsSharedEncounter(encounter) || reader.Remaining != 0)
            throw new ArgumentException("Invalid shared reward event.");
        return new SharedRewardPacket(world, eventId, encounter);
    }
}

/// <summary>
/// Sent from client to host with Id 59; the host parses it inline in HandleRequest rather than
/// through a Read method.
/// </summary>
internal sealed class SharedRewardRequestPacket : IPacket
{
    private readonly SharedRewardWorld _world;
    private readonly long _sequence;
    private readonly int _encounter;
    public byte Id => 59;

    public SharedRewardRequestPacket(SharedRewardWorld world, long sequence, int encounter)
    {
        _world = world;
        _sequence = sequence;
        _encounter = encounter;
    }

    public void Write(NetWriter writer)
    {
        _world.Write(writer);
        writer.WriteLong(_sequence);
        writer.WriteInt(_encounter);
    }
}

public sealed class SharedRewardSyncModule : IModule
{
    /// <summary>
    /// Last accepted request sequence per sending connection Id, used to drop repeats and reordered
    /// requests.
    /// </summary>
    private readonly Dictionary<int, long> _sourceSequences = new();
    /// <summary>
    /// Encounters waiting for an EncounterWindows instance; QueueLocal caps it at 256.
    /// </summary>
    private readonly Queue<EEncounter> _pending = new();
    private SharedRewardWorld _world;
    private EncounterWindows _windows;
    private int _scene = int.MinValue;
    private bool _haveWorld;
    /// <summary>
    /// True only while this module calls AddEncounter itself, so NativeEncounterQueued ignores that
    /// call.
    /// </summary>
    private bool _applying;
    /// <summary>
    /// All three counters restart at 0 each session, so the first request and the first event are
    /// numbered 1, which passes the greater-than-zero checks.
    /// </summary>
    private long _localSequence;
    private long _nextHostEvent;
    private long _lastHostEvent;
    internal static SharedRewardSyncModule Instance { get; private set; }

    public void Install(PacketRegistry registry)
    {
        // The Harmony patches reach the module through Instance; until Install runs it is null and
        // they fall through.
        Instance = this;
        registry.RegisterIncomingHost(59, HandleRequest);
        registry.RegisterIncomingClient(58, HandleSharedReward);
    }

    public void OnSessionStart(bool isHost) => ResetSession();
    public void OnSessionEnd() => ResetSession();

    private bool Playing => Net.Net.InSession
        && ModuleHost.Session.LocalGameplayReady
        && ModuleHost.RunState.LevelUpAllowed
        && Il2Cpp.GameManager.Instance is { isGameOver: false };

    /// <summary>
    /// A local player only has to be a living participant; a remote player also needs a connected
    /// connection and a loaded game.
    /// </summary>
    private bool Eligible(ushort uuid)
    {
        var player = ModuleHost.Session.GetPlayer(uuid);
        return player != null && player.IsParticipant && !player.IsDead
            && (player.IsLocal || (player.Connection?.IsConnected == true
                && ModuleHost.Session.IsPlayerGameLoaded(uuid)));
    }

    /// <summary>
    /// Map is -1 when the game has no current map.
    /// </summary>
    private static SharedRewardWorld CurrentWorld() => new(
        ModuleHost.Session.RunSeed,
        Il2CppAssets.Scripts.Managers.MapController.GetStageIndex(),
        Il2CppAssets.Scripts.Managers.MapController.currentMap != null
            ? (int)Il2CppAssets.Scripts.Managers.MapController.currentMap.eMap
            : -1,
        Il2CppAssets.Scripts.Managers.MapController.IsFinalBossStage());

    private void EnsureWorld()
    {
        var world = CurrentWorld();
        int scene = SceneManager.GetActiveScene().handle;
        // A changed world or scene handle discards pending encounters and the cached windows, so
        // FindWindows searches again.
        if (_haveWorld && (!_world.Matches(world) || _scene != scene))
        {
            _pending.Clear();
            _windows = null;
        }
        _world = world;
        _scene = scene;
        _haveWorld = true;
    }

    /// <summary>
    /// Accepts exactly these numeric EEncounter values.
    /// </summary>
    internal static bool IsSharedEncounter(int encounter) => encounter is
        1 or 2 or 3 or 4 or 5 or 6 or 8 or 10 or 11;

    internal void NativeEncounterQueued(EEncounter encounter)
    {
        // Skips encounters this module is applying itself, which would otherwise echo back into
        // the network.
        if (_applying || !Playing || !Eligible(ModuleHost.Session.LocalUuid)
            || !IsSharedEncounter((int)encounter)) return;
        EnsureWorld();
        // The host fans out at once with itself as origin; a client increments its sequence before
        // sending.
        if (Net.Net.IsHost) Fanout((int)encounter, ModuleHost.Session.LocalUuid);
        else Net.Net.SendToHost(new SharedRewardRequestPacket(_world, ++_localSequence, (int)encounter));
    }

    private void HandleRequest(NetReader reader, Connection from)
    {
        var world = SharedRewardWorld.Read(reader);
        long sequence = reader.ReadLong();
        int encounter = reader.ReadInt();
        if (sequence <= 0 || !IsSharedEncounter(encounter) || reader.Remaining != 0)
            throw new ArgumentException("Invalid shared reward request.");
        // Silently drops the request unless this is a playing host, the sender is eligible, and
        // the sending connection is the one recorded for that player.
        if (!Net.Net.IsHost || !Playing || from == null || !Eligible(from.PlayerUuid)
            || ModuleHost.Session.GetPlayer(from.PlayerUuid)?.Connection != from)
            return;
        EnsureWorld();
        // Example: after sequence 5 has been accepted from a connection, a second 5 or a 4 is
        // ignored and a 6 is accepted.
        if (!_world.Matches(world)
            || (_sourceSequences.TryGetValue(from.Id, out long last) && sequence <= last)) return;
        _sourceSequences[from.Id] = sequence;
        Fanout(encounter, from.PlayerUuid);
    }

    /// <summary>
    /// Every recipient gets one packet with one new event id; the origin is skipped because it
    /// already has the encounter, and the host's own player is queued locally.
    /// </summary>
    private void Fanout(int encounter, ushort origin)
    {
        var packet = new SharedRewardPacket(_world, ++_nextHostEvent, encounter);
        foreach (var player in ModuleHost.Session.Players())
        {
            if (player.Uuid == origin || !Eligible(player.Uuid)) continue;
            if (player.IsLocal) QueueLocal((EEncounter)encounter);
            else Net.Net.Send(player.Connection, packet);
        }
        Log.Info($"[SharedRewards] Native {(EEncounter)encounter} from player={origin} shared as event={packet.EventId}.");
    }

    private void HandleSharedReward(NetReader reader, Connection from)
    {
        var packet = SharedRewardPacket.Read(reader);
        // Parsing happens before the checks, so a malformed packet throws even when it would be
        // ignored.
        if (Net.Net.IsHost || !Playing || !Eligible(ModuleHost.Session.LocalUuid)) return;
        EnsureWorld();
        // Host event ids only grow, so an event id at or below the last one applied is a duplicate
        // or stale.
        if (!_world.Matches(packet.World) || packet.EventId <= _lastHostEvent) return;
        _lastHostEvent = packet.EventId;
        QueueLocal((EEncounter)packet.Encounter);
    }

    private void QueueLocal(EEncounter encounter)
    {
        // Throws once 256 encounters are waiting.
        if (_pending.Count >= 256) throw new InvalidOperationException("Shared reward queue exceeded its safety bound.");
        _pending.Enqueue(encounter);
        FlushNativeQueue();
    }

    private EncounterWindows FindWindows()
    {
        // Only a found instance is cached, so while none exists every call searches again.
        if (_windows == null)
            _windows = UnityEngine.Object.FindObjectsOfType<EncounterWindows>().FirstOrDefault();
        return _windows;
    }

    private void FlushNativeQueue()
    {
        var windows = FindWindows();
        // With no windows found, the queue is kept and Tick retries on the next frame.
        if (windows == null) return;
        while (_pending.Count > 0)
        {
            var encounter = _pending.Dequeue();
            // The finally block clears the flag even if AddEncounter throws; in that case the
            // dequeued encounter is lost and the rest stay queued.
            _applying = true;
            try { windows.AddEncounter(encounter); }
            finally { _applying = false; }
        }
    }

    /// <summary>
    /// Returns true to let the native instant open run, or false after handing a shared encounter
    /// straight to the windows.
    /// </summary>
    internal bool BeforeInstantChest(Il2CppAssets.Scripts.Inventory__Items__Pickups.Interactables.EChest chestType)
    {
        if (!Playing || !Eligible(ModuleHost.Session.LocalUuid)) return true;
        var encounter = Il2CppAssets.Scripts.Inventory__Items__Pickups.Interactables.ChestUtility
            .ChestTypeToEncounter(chestType);
        if (!IsSharedEncounter((int)encounter)) return true;
        var windows = FindWindows();
        if (windows == null) return true;
        windows.AddEncounter(encounter);
        return false;
    }

    public void Tick()
    {
        // Outside play, anything queued is dropped rather than applied later.
        if (!Playing)
        {
            _pending.Clear();
            _windows = null;
            return;
        }
        EnsureWorld();
        // A player who is no longer eligible drops queued rewards instead of receiving them.
        if (Eligible(ModuleHost.Session.LocalUuid)) FlushNativeQueue();
        else _pending.Clear();
    }

    /// <summary>
    /// Snapshot of queue size and counters as an anonymous object.
    /// </summary>
    public object Describe() => new
    {
        pending = _pending.Count,
        localSequence = _localSequence,
        hostEvent = _nextHostEvent,
        appliedEvent = _lastHostEvent,
    };

    /// <summary>
    /// Runs at both session start and end, so no counters or queued rewards carry across sessions.
    /// </summary>
    private void ResetSession()
    {
        _sourceSequences.Clear();
        _pending.Clear();
        _windows = null;
        _scene = int.MinValue;
        _haveWorld = _applying = false;
        _localSequence = _nextHostEvent = _lastHostEvent = 0;
    }
}

[HarmonyPatch(typeof(EncounterWindows), nameof(EncounterWindows.AddEncounter))]
internal static class SharedNativeEncounterPatch
{
    /// <summary>
    /// __0 is Harmony's name for the first argument, the encounter being added.
    /// </summary>
    private static void Postfix(EEncounter __0) => SharedRewardSyncModule.Instance?.NativeEncounterQueued(__0);
}

[HarmonyPatch(typeof(Il2CppAssets.Scripts.Inventory__Items__Pickups.Interactables.ChestUtility),
    nameof(Il2CppAssets.Scripts.Inventory__Items__Pickups.Interactables.ChestUtility.OpenChestNoAnimation))]
internal static class SharedInstantChestPatch
{
    /// <summary>
    /// Returning false skips the original method; without an Instance the original always runs.
    /// </summary>
    private static bool Prefix(Il2CppAssets.Scripts.Inventory__Items__Pickups.Interactables.EChest __0)
        => SharedRewardSyncModule.Instance?.BeforeInstantChest(__0) ?? true;
}
