using System.Linq;
using Il2Cpp;
using Il2CppAssets.Scripts.Actors.Player;
using Multibonk.Net;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Multibonk.Modules.Players;

/// <summary>
/// Player movement. Clients send their own position and rotation to the host; the host keeps a
/// body for every remote player and relays every player's movement, its own included, with the
/// player's uuid. Each peer shows the remote players as bodies moved along their timelines.
/// </summary>
public sealed class PlayerSyncModule : IModule
{
    /// <summary>Remote bodies are shown this far behind the newest sample, so there is a span to interpolate.</summary>
    private const float InterpolationDelay = 0.1f;
    /// <summary>A jump longer than this (a teleport) snaps instead of gliding.</summary>
    private const float SnapDistance = 10f;
    /// <summary>Movement is sent when it changes, and at least this often so late loaders see everyone.</summary>
    private const float HeartbeatSeconds = 0.5f;

    /// <summary>A remote player's body: on the host, what enemies target and touch.</summary>
    public sealed class ServerPlayerProxy
    {
        internal ServerPlayerProxy(ushort uuid, string name)
        {
            Uuid = uuid;
            var body = new GameObject(name);
            Transform = body.transform;
            Body = body.AddComponent<Rigidbody>();
            Body.isKinematic = true;
            Body.useGravity = false;
            Collider = body.AddComponent<CapsuleCollider>();
            Renderer = body.AddComponent<PlayerRenderer>();
        }

        public ushort Uuid { get; }
        public Transform Transform { get; }
        public Rigidbody Body { get; }
        internal Collider Collider { get; }
        internal PlayerRenderer Renderer { get; }
        internal readonly PositionTimeline Timeline = new PositionTimeline(SnapDistance);
        internal Vector3 Latest;
        internal Vector3 Facing;
        internal bool Dead;
    }

    private readonly Dictionary<ushort, ServerPlayerProxy> _remote = new Dictionary<ushort, ServerPlayerProxy>();
    private readonly Dictionary<string, CharacterData> _characters = new Dictionary<string, CharacterData>();
    private Vector3 _sentPosition;
    private Vector3 _sentFacing;
    private float _nextHeartbeat;

    public void Install(PacketRegistry registry)
    {
        registry.RegisterIncomingHost(3, HandlePlayerMove);
        registry.RegisterIncomingHost(4, HandlePlayerRotate);
        registry.RegisterIncomingClient(7, HandlePlayerMoved);
        registry.RegisterIncomingClient(8, HandlePlayerRotated);
        ModuleHost.Session.PlayerLeft += player => Forget(player.Uuid);
    }

    public void OnSessionStart(bool isHost) => Clear();
    public void OnSessionEnd() => Clear();

    private void Clear()
    {
        foreach (var uuid in _remote.Keys.ToList()) Forget(uuid);
        _nextHeartbeat = 0f;
    }

    private void Forget(ushort uuid)
    {
        if (!_remote.Remove(uuid, out var proxy)) return;
        if (proxy.Transform != null) Object.Destroy(proxy.Transform.gameObject);
    }

    public void Tick()
    {
        if (!Net.Net.InSession || !ModuleHost.Session.LocalGameplayReady) return;
        SendLocal();
        float shownAt = Time.unscaledTime - InterpolationDelay;
        foreach (var proxy in _remote.Values)
            if (proxy.Transform != null && proxy.Timeline.TrySample(shownAt, out var sample))
                proxy.Transform.position = new Vector3(sample.X, sample.Y, sample.Z);
    }

    private void SendLocal()
    {
        var local = MyPlayer.Instance;
        var self = ModuleHost.Session.GetPlayer(ModuleHost.Session.LocalUuid);
        if (local == null || self == null || !self.IsParticipant) return;
        Vector3 position = local.transform.position;
        Vector3 facing = local.transform.eulerAngles;
        bool heartbeat = Time.unscaledTime >= _nextHeartbeat;
        if (heartbeat) _nextHeartbeat = Time.unscaledTime + HeartbeatSeconds;
        if (heartbeat || (position - _sentPosition).sqrMagnitude > 1e-6f)
        {
            _sentPosition = position;
            if (Net.Net.IsHost) SendToLoaded(new PlayerMovedPacket(self.Uuid, position), null);
            else Net.Net.SendToHost(new PlayerMovePacket(position));
        }
        if (heartbeat || (facing - _sentFacing).sqrMagnitude > 1e-4f)
        {
            _sentFacing = facing;
            if (Net.Net.IsHost) SendToLoaded(new PlayerRotatedPacket(self.Uuid, facing), null);
            else Net.Net.SendToHost(new PlayerRotatePacket(facing));
        }
    }

    private static void SendToLoaded(IPacket packet, Connection except)
    {
        foreach (var player in ModuleHost.Session.Players())
            if (player.Connection != null && player.Connection != except && ModuleHost.Session.IsPlayerGameLoaded(player.Uuid))
                Net.Net.Send(player.Connection, packet);
    }

    private static Vector3 ReadVector(NetReader reader)
    {
        var value = new Vector3(reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat());
        if (!float.IsFinite(value.x) || !float.IsFinite(value.y) || !float.IsFinite(value.z))
            throw new System.ArgumentException("Non-finite player vector.");
        return value;
    }

    private static bool FromLoadedClient(Connection from) =>
        from.PlayerUuid != 0 && ModuleHost.Session.IsPlayerGameLoaded(from.PlayerUuid);

    private void HandlePlayerMove(NetReader reader, Connection from)
    {
        var position = ReadVector(reader);
        if (!FromLoadedClient(from)) return;
        Observe(from.PlayerUuid, position);
        SendToLoaded(new PlayerMovedPacket(from.PlayerUuid, position), from);
    }

    private void HandlePlayerRotate(NetReader reader, Connection from)
    {
        var facing = ReadVector(reader);
        if (!FromLoadedClient(from)) return;
        var proxy = Proxy(from.PlayerUuid);
        if (proxy != null) proxy.Facing = facing;
        SendToLoaded(new PlayerRotatedPacket(from.PlayerUuid, facing), from);
    }

    private void HandlePlayerMoved(NetReader reader, Connection from)
    {
        ushort uuid = reader.ReadUShort();
        Observe(uuid, ReadVector(reader));
    }

    private void HandlePlayerRotated(NetReader reader, Connection from)
    {
        ushort uuid = reader.ReadUShort();
        // Each axis came as one byte of a full turn.
        var facing = new Vector3(reader.ReadByte(), reader.ReadByte(), reader.ReadByte()) * (360f / 255f);
        var proxy = Proxy(uuid);
        if (proxy != null) proxy.Facing = facing;
    }

    private void Observe(ushort uuid, Vector3 position)
    {
        var proxy = Proxy(uuid);
        if (proxy == null) return;
        proxy.Latest = position;
        proxy.Timeline.Add(Time.unscaledTime, position.x, position.y, position.z);
    }

    /// <summary>The body of a remote player in the roster, made again when a stage change destroyed it.</summary>
    private ServerPlayerProxy Proxy(ushort uuid)
    {
        var player = ModuleHost.Session.GetPlayer(uuid);
        if (player == null || player.IsLocal || !ModuleHost.Session.LocalGameplayReady) return null;
        if (_remote.TryGetValue(uuid, out var proxy) && proxy.Transform != null) return proxy;
        string character = player.Character != null && _characters.ContainsKey(player.Character) ? $" ({player.Character})" : "";
        proxy = new ServerPlayerProxy(uuid, $"Remote player {player.Name}{character}");
        _remote[uuid] = proxy;
        return proxy;
    }

    /// <summary>Host: the bodies of living remote players.</summary>
    public IEnumerable<ServerPlayerProxy> ServerPlayerProxies() =>
        Net.Net.IsHost ? _remote.Values.Where(p => !p.Dead && p.Transform != null).ToList() : Enumerable.Empty<ServerPlayerProxy>();

    public bool TryGetLatestPosition(ushort uuid, out Vector3 position)
    {
        position = Vector3.zero;
        if (uuid == ModuleHost.Session.LocalUuid)
        {
            var local = MyPlayer.Instance;
            if (local == null) return false;
            position = local.transform.position;
            return true;
        }
        if (!_remote.TryGetValue(uuid, out var proxy)) return false;
        position = proxy.Latest;
        return true;
    }

    public Vector3 GetLatestPosition(ushort uuid) => TryGetLatestPosition(uuid, out var position) ? position : Vector3.zero;

    /// <summary>The collider of any participant, the local player's included.</summary>
    public Collider ParticipantCollider(ushort uuid)
    {
        if (uuid == ModuleHost.Session.LocalUuid) return MyPlayer.Instance?.GetComponentInChildren<Collider>();
        return _remote.TryGetValue(uuid, out var proxy) && proxy.Transform != null ? proxy.Collider : null;
    }

    /// <summary>A downed remote player is no longer a body that enemies target or touch.</summary>
    public void MarkRemoteDead(ushort uuid) => SetDead(uuid, true);
    public void ReviveRemote(ushort uuid) => SetDead(uuid, false);

    private void SetDead(ushort uuid, bool dead)
    {
        if (!_remote.TryGetValue(uuid, out var proxy)) return;
        proxy.Dead = dead;
        if (proxy.Transform != null) proxy.Collider.enabled = !dead;
    }

    /// <summary>Remembers the characters picked here, by name, to recognise them on remote players.</summary>
    public void CacheCharacterData(CharacterData data) => _characters[data.eCharacter.ToString()] = data;

    /// <summary>Turns a remote player's body to the facing last received for it.</summary>
    public void ApplyRemoteFacing(PlayerRenderer renderer)
    {
        foreach (var proxy in _remote.Values)
            if (proxy.Transform != null && proxy.Renderer == renderer)
                proxy.Transform.eulerAngles = proxy.Facing;
    }
}
