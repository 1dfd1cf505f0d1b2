using System;
using System.Linq;
using Il2Cpp;
using Il2CppAssets.Scripts.Managers;
using Il2CppAssets.Scripts.Actors.Player;
using Multibonk.Modules.DedicatedHost;
using Multibonk.Net;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Multibonk.Modules.Session;

/// <summary>
/// The lobby and the run's shared start. The host owns the roster: it gives every joiner a uuid,
/// relays character choices, starts the run for everyone with one seed, and learns from each
/// client when that client's game has loaded the host's world. Every roster a client receives
/// lists that client first, which is how a joiner learns its own uuid.
/// </summary>
public sealed class SessionModule : IModule
{
    /// <summary>Sent in JoinLobby; the host refuses a joiner of another version.</summary>
    public const int ModVersion = 1;
    /// <summary>A stage that has not started playing this long after it began loading is reported.</summary>
    private const float StageLoadWatchdogSeconds = 60f;
    internal const ushort HostUuid = 1;

    private readonly LobbyPlayerRegistry _registry = new LobbyPlayerRegistry();
    private readonly HashSet<ushort> _loaded = new HashSet<ushort>();
    private readonly Dictionary<ushort, RunJoinContext> _reportedWorlds = new Dictionary<ushort, RunJoinContext>();
    private ushort _nextUuid = HostUuid + 1;
    private string _localCharacter;
    private bool _runStartAllowed;
    private float _stageLoadStartedAt = -1f;

    public bool LocalGameplayReady { get; private set; }
    public ushort LocalUuid { get; private set; }
    public int RunSeed { get; private set; }

    /// <summary>Host: a player's game has loaded the host's world. Modules send their catch-up state on it.</summary>
    public event Action<LobbyPlayer> PlayerGameLoaded;
    public event Action<LobbyPlayer> PlayerLeft;

    public IEnumerable<LobbyPlayer> Players() => _registry.All();
    public LobbyPlayer GetPlayer(ushort uuid) => _registry.Get(uuid);

    /// <summary>Remote players count once they reported the host's world; the local player once its stage plays.</summary>
    public bool IsPlayerGameLoaded(ushort uuid) => uuid == LocalUuid ? LocalGameplayReady : _loaded.Contains(uuid);

    public void Install(PacketRegistry registry)
    {
        registry.RegisterIncomingHost(0, HandleJoinLobby);
        registry.RegisterIncomingClient(0, HandleLobbyPlayerList);
        registry.RegisterIncomingHost(1, HandleSelectCharacter);
        registry.RegisterIncomingClient(1, HandlePlayerSelectedCharacter);
        registry.RegisterIncomingClient(2, (reader, _) => BeginRun(reader.ReadInt()));
        registry.RegisterIncomingClient(34, HandleSpawnLocalPlayerAt);
        registry.RegisterIncomingHost(38, HandleRunJoinContext);
        Net.Net.OnClientConnected += HandleConnected;
        Net.Net.OnClientDisconnected += HandleDisconnected;
    }

    public void OnSessionStart(bool isHost)
    {
        Reset();
        if (!isHost) return;
        Log.Info($"[Session] Hosting on port {HostConfiguration.Current.Port}.");
        LocalUuid = HostUuid;
        _registry.Add(new LobbyPlayer
        {
            Uuid = HostUuid,
            Name = LocalName,
            Character = _localCharacter,
            IsLocal = true,
            IsParticipant = !DedicatedHostModule.Enabled,
        });
    }

    public void OnSessionEnd() => Reset();

    public void Tick()
    {
        // Leaving a run for the menu ends local gameplay.
        if (LocalGameplayReady && GameManager.Instance == null) LocalGameplayReady = false;
        if (_stageLoadStartedAt >= 0f && Time.unscaledTime - _stageLoadStartedAt > StageLoadWatchdogSeconds)
        {
            _stageLoadStartedAt = -1f;
            Log.Warn($"[Session] The stage has not started playing {StageLoadWatchdogSeconds:0} s after it began loading.");
        }
    }

    private void Reset()
    {
        _registry.Clear();
        _loaded.Clear();
        _reportedWorlds.Clear();
        _nextUuid = HostUuid + 1;
        LocalUuid = 0;
        RunSeed = 0;
        _runStartAllowed = false;
    }

    private static string LocalName => Environment.UserName;

    // ----- lobby -----

    private void HandleConnected(Connection connection)
    {
        // The client introduces itself; the host answers with the roster.
        if (Net.Net.IsHost) return;
        Net.Net.Send(connection, new JoinLobbyPacket(ModVersion, LocalName));
    }

    private void HandleJoinLobby(NetReader reader, Connection from)
    {
        int version = reader.ReadInt();
        string name = reader.ReadString();
        if (_registry.GetByConnection(from) != null) return;
        string refusal = version != ModVersion ? $"mod version {version}, host has {ModVersion}"
            : _registry.All().Count(p => p.Connection != null) >= HostConfiguration.Current.MaxClients ? $"the lobby is full ({HostConfiguration.Current.MaxClients} clients)"
            : null;
        if (refusal != null)
        {
            Log.Warn($"[Session] Refused '{name}' on connection {from.Id}: {refusal}.");
            from.Close();
            return;
        }

        var player = new LobbyPlayer { Uuid = _nextUuid++, Name = name, Connection = from };
        from.PlayerUuid = player.Uuid;
        _registry.Add(player);
        Log.Info($"[Session] '{name}' joined as uuid={player.Uuid}.");
        SendRoster();
    }

    /// <summary>Each client gets the roster with its own entry first.</summary>
    private void SendRoster()
    {
        var all = _registry.All().OrderBy(p => p.Uuid).ToList();
        foreach (var recipient in all.Where(p => p.Connection != null))
            Net.Net.Send(recipient.Connection, new LobbyPlayerListPacket(all.OrderBy(p => p.Uuid == recipient.Uuid ? 0 : 1).ToList()));
    }

    private void HandleLobbyPlayerList(NetReader reader, Connection from)
    {
        int count = reader.ReadByte();
        var entries = new List<(ushort Uuid, string Name, string Character, bool Participant)>();
        for (int i = 0; i < count; i++)
            entries.Add((reader.ReadUShort(), reader.ReadString(), reader.ReadString(), reader.ReadBool()));
        if (count == 0 || entries.Any(e => e.Uuid == 0) || entries.Select(e => e.Uuid).Distinct().Count() != count)
            throw new ArgumentException("Invalid lobby roster.");

        if (LocalUuid == 0) Log.Info($"[Session] Joined the lobby as uuid={entries[0].Uuid}.");
        LocalUuid = entries[0].Uuid;
        var roster = new List<LobbyPlayer>();
        foreach (var entry in entries)
        {
            // Existing records are kept, so what other modules track on them survives a roster update.
            var player = _registry.Get(entry.Uuid) ?? new LobbyPlayer { Uuid = entry.Uuid };
            player.Name = entry.Name;
            player.Character = entry.Character.Length == 0 ? null : entry.Character;
            player.IsParticipant = entry.Participant;
            player.IsLocal = entry.Uuid == LocalUuid;
            roster.Add(player);
        }
        var gone = _registry.All().Except(roster).ToList();
        _registry.Clear();
        foreach (var player in roster) _registry.Add(player);
        foreach (var player in gone) PlayerLeft?.Invoke(player);
    }

    private void HandleDisconnected(Connection connection)
    {
        if (!Net.Net.IsHost) return;
        var player = _registry.RemoveByConnection(connection);
        if (player == null) return;
        _loaded.Remove(player.Uuid);
        _reportedWorlds.Remove(player.Uuid);
        Log.Info($"[Session] '{player.Name}' (uuid={player.Uuid}) left.");
        PlayerLeft?.Invoke(player);
        SendRoster();
    }

    // ----- characters -----

    public void ObserveLocalCharacterSelection(CharacterData character)
    {
        _localCharacter = character.eCharacter.ToString();
        if (!Net.Net.InSession) return;
        if (Net.Net.IsHost) SetCharacter(LocalUuid, _localCharacter);
        else Net.Net.SendToHost(new SelectCharacterPacket(_localCharacter));
    }

    private void HandleSelectCharacter(NetReader reader, Connection from)
    {
        string character = reader.ReadString();
        if (from.PlayerUuid == 0 || character.Length > 64) return;
        SetCharacter(from.PlayerUuid, character);
    }

    private void SetCharacter(ushort uuid, string character)
    {
        var player = _registry.Get(uuid);
        if (player == null) return;
        player.Character = character;
        Log.Info($"[Session] '{player.Name}' (uuid={uuid}) selected {character}.");
        Net.Net.Broadcast(new PlayerSelectedCharacterPacket(uuid, character));
    }

    private void HandlePlayerSelectedCharacter(NetReader reader, Connection from)
    {
        ushort uuid = reader.ReadUShort();
        string character = reader.ReadString();
        var player = _registry.Get(uuid);
        if (player == null) return;
        player.Character = character;
        Log.Info($"[Session] '{player.Name}' (uuid={uuid}) selected {character}.");
    }

    // ----- run start -----

    /// <summary>Host: starts the run with this seed on every peer, this one included.</summary>
    public void SendStartGameToAll(int seed)
    {
        if (!Net.Net.IsHost)
        {
            Log.Warn("[Session] Only the host starts the game.");
            return;
        }
        Net.Net.Broadcast(new StartGamePacket(seed));
        BeginRun(seed);
    }

    /// <summary>Inside a session a local StartMap runs only once, for the host's START_GAME.</summary>
    public bool LocalRunStartAllowed() => !Net.Net.InSession || _runStartAllowed;

    public void ObserveLocalMapStart() => _runStartAllowed = false;

    private void BeginRun(int seed)
    {
        RunSeed = seed;
        _runStartAllowed = true;
        Log.Info($"[Session] Starting the run with seed {seed}.");
        ModuleHost.DedicatedHost.ObserveRunStart();
        var map = Object.FindObjectOfType<MapSelectionUi>();
        if (map == null)
        {
            Object.FindObjectOfType<MainMenu>()?.GoToMapSelection();
            map = Object.FindObjectOfType<MapSelectionUi>();
        }
        if (map == null)
        {
            Log.Warn("[Session] START_GAME arrived away from the main menu; the run was not started here.");
            return;
        }
        map.StartMap();
    }

    // ----- readiness -----

    public void BeginStageLoad()
    {
        LocalGameplayReady = false;
        _stageLoadStartedAt = Time.unscaledTime;
        // A new world: every client has to report it again.
        if (Net.Net.IsHost) _loaded.Clear();
    }

    public void ObserveLocalStagePlaying()
    {
        LocalGameplayReady = true;
        _stageLoadStartedAt = -1f;
        if (!Net.Net.InSession) return;
        if (!Net.Net.IsHost)
        {
            Net.Net.SendToHost(CurrentWorld());
            return;
        }
        // Clients that loaded this world before the host did are counted now.
        foreach (var reported in _reportedWorlds.ToList()) ConsiderLoaded(reported.Key);
    }

    private void HandleRunJoinContext(NetReader reader, Connection from)
    {
        var world = RunJoinContext.Read(reader);
        if (from.PlayerUuid == 0) return;
        _reportedWorlds[from.PlayerUuid] = world;
        ConsiderLoaded(from.PlayerUuid);
    }

    private void ConsiderLoaded(ushort uuid)
    {
        var player = _registry.Get(uuid);
        if (player == null || !LocalGameplayReady || !_reportedWorlds[uuid].SameWorld(CurrentWorld()) || !_loaded.Add(uuid)) return;
        Log.Info($"[Session] '{player.Name}' (uuid={uuid}) loaded the run's world.");
        var host = MyPlayer.Instance;
        if (host != null) Net.Net.Send(player.Connection, new SpawnLocalPlayerAtPacket(host.transform.position));
        PlayerGameLoaded?.Invoke(player);
    }

    /// <summary>The world this peer is in. The stand-in game has no music or challenge runs, so those stay at none.</summary>
    private RunJoinContext CurrentWorld() => new RunJoinContext
    {
        Seed = RunSeed,
        Map = MapController.currentMap != null ? (int)MapController.currentMap.eMap : -1,
        Tier = MapController.runConfig?.mapTierIndex ?? 0,
        Stage = MapController.GetStageIndex(),
        FinalStage = MapController.IsFinalBossStage(),
        Music = -1,
    };

    private void HandleSpawnLocalPlayerAt(NetReader reader, Connection from)
    {
        var position = new Vector3(reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat());
        if (!float.IsFinite(position.x) || !float.IsFinite(position.y) || !float.IsFinite(position.z)) return;
        var player = MyPlayer.Instance;
        if (player != null) player.transform.position = position;
    }
}
