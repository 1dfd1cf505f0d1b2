/*
 * Keeps fog-of-war reveals in step across a session by turning local reveals into coordinate
 * packets and replaying received ones through the map's own QueueRevealFog. A Harmony postfix
 * feeds each local reveal into ObserveLocalReveal; the host records new coordinates in _revealed
 * and broadcasts them, while clients send theirs to the host, which checks, records and
 * rebroadcasts only new ones. Coordinates that cannot be applied yet wait in _pendingApply until
 * Tick finds a map. Alongside this, bit-mask fog snapshots go out every two seconds, and the host
 * streams its reveal history in chunks to players who finish loading. Stage state is dropped when
 * the scene or stage changes or a session starts or ends.
 */
using System.Collections.Generic;
using HarmonyLib;

using FullMap = Il2Cpp.FullMap;
using MapController = Il2CppAssets.Scripts.Managers.MapController;
using UnityEngine;

namespace Multibonk.Modules.MapSync;
using Multibonk.Modules.Session;
using Multibonk.Net;

/// <summary>
/// Host-authoritative fog-of-war: local reveals are broadcast once the player has moved
/// far enough; receivers apply them via the same QueueRevealFog path.
///
/// Clients send their reveals to the host, which validates them (per-sender rate cap,
/// unique-coordinate cap, range validation) and rebroadcasts only coordinates it did not know.
/// Players that finish loading receive the host's reveal history in bulk chunks.
/// </summary>
public sealed class MapSyncModule : IModule
{
    private const int MaxCoordinateMagnitude = 1_000_000;
    /// <summary>
    /// Caps both the reveal history and the pending queue, bounding memory however many unique
    /// coordinates arrive.
    /// </summary>
    private const int MaxTrackedReveals = 131_072;
    /// <summary>
    /// HandlePlayerGameLoaded builds chunks of exactly this size, and HandleMapRevealBulk throws on
    /// any larger count.
    /// </summary>
    private const int MaxBulkCoordinates = 127;
    private const int MaxClientRevealsPerSecond = 60;
    /// <summary>
    /// Squared, so a local reveal is broadcast only after moving at least 2 world units from the
    /// last broadcast point.
    /// </summary>
    private const float MinimumBroadcastDistanceSquared = 4f;

    /// <summary>
    /// Every unique coordinate this node knows for the current stage, packed by EncodeKey; it feeds
    /// join snapshots and decides what the host rebroadcasts.
    /// </summary>
    private readonly HashSet<long> _revealed = new HashSet<long>();
    /// <summary>
    /// Known coordinates not yet applied because no map was found or ApplyReveal threw; Tick
    /// retries them.
    /// </summary>
    private readonly HashSet<long> _pendingApply = new HashSet<long>();
    /// <summary>
    /// One-second reveal windows keyed by connection id.
    /// </summary>
    private readonly Dictionary<int, RateWindow> _clientRates = new Dictionary<int, RateWindow>();
    /// <summary>
    /// Host-only bulk chunks still to send, keyed by player uuid.
    /// </summary>
    private readonly Dictionary<ushort, Queue<List<MapCoordinate>>> _joinSnapshots = new Dictionary<ushort, Queue<List<MapCoordinate>>>();
    private FullMap _cachedMap;
    private bool _subscribed;
    /// <summary>
    /// Sentinel far from any real position: the squared distance to it overflows to infinity, so
    /// the first observed reveal always passes the distance check.
    /// </summary>
    private Vector3 _lastLocalBroadcastPosition = new Vector3(float.MinValue, 0f, float.MinValue);
    /// <summary>
    /// int.MinValue means no scene has been recorded since the last full reset.
    /// </summary>
    private int _sceneHandle = int.MinValue;
    private int _stageIndex = int.MinValue;
    /// <summary>
    /// Unscaled time when the next fog snapshot is due; 0 lets the first one go out at once.
    /// </summary>
    private float _nextFogSnapshot;

    /// <summary>True while applying a received reveal, so the reveal hook does not send it back out.</summary>
    internal static bool ApplyingNetworkReveal { get; private set; }

    /// <summary>
    /// The host handles client reveals (8) and client fog snapshots; clients handle single (16) and
    /// bulk (17) reveals and host snapshots. _subscribed keeps a repeated Install from subscribing
    /// the load handler twice.
    /// </summary>
    public void Install(PacketRegistry registry)
    {
        registry.RegisterIncomingClient(16, HandleMapReveal);
        registry.RegisterIncomingClient(17, HandleMapRevealBulk);
        registry.RegisterIncomingHost(8, HandleClientMapReveal);
        registry.RegisterIncomingHost(FogStatePacket.ClientId, HandleFogState);
        registry.RegisterIncomingClient(FogStatePacket.ServerId, HandleFogState);
        if (!_subscribed)
        {
            _subscribed = true;
            ModuleHost.Session.PlayerGameLoaded += HandlePlayerGameLoaded;
        }
        Log.Info("[MapSync] Module installed - individual, bulk, and client reveal handlers ready.");
    }

    public void OnSessionStart(bool isHost) => ResetStageState();
    public void OnSessionEnd() => ResetStageState();

    /// <summary>
    /// Reports history and pending sizes plus counts read from the live map: visited cells, fully
    /// revealed cells and fog pixels with zero alpha. Each visited flag and each pixel alpha is
    /// folded in order into a 32-bit xor-then-multiply hash, so maps with equal counts but
    /// different layouts usually give different hashes.
    /// </summary>
    public object GetDiagnostics()
    {
        var fullMap = GetMap();
        var visitedCount = 0;
        var visitedHash = 2166136261u;
        var visibleCount = 0;
        var opaquePixels = 0;
        var pixelHash = 2166136261u;
        if (fullMap != null)
        {
            var visited = fullMap.visitedCords;
            if (visited != null)
                for (var i = 0; i < visited.Length; i++)
                {
                    var value = visited[i];
                    if (value) visitedCount++;
                    visitedHash = (visitedHash ^ (value ? 1u : 0u)) * 16777619u;
                }
            var fully = fullMap.fullyRevealed;
            if (fully != null)
                for (var i = 0; i < fully.Length; i++)
                    if (fully[i])
                        visibleCount++;

            // Uses the fog texture when present, otherwise the map's pixels array.
            var fogPixels = fullMap.fogTexture != null ? fullMap.fogTexture.GetPixels32() : fullMap.pixels;
            if (fogPixels != null)
                for (var i = 0; i < fogPixels.Length; i++)
                {
                    var alpha = fogPixels[i].a;
                    if (alpha == 0) opaquePixels++;
                    pixelHash = (pixelHash ^ alpha) * 16777619u;
                }
        }

        return new
        {
            Remembered = _revealed.Count,
            Pending = _pendingApply.Count,
            visitedCount,
            visitedHash,
            visibleCount,
            opaquePixels,
            pixelHash,
            textureSize = fullMap?.textureSize ?? 0
        };
    }

    public void Tick()
    {
        // The FullMap object is destroyed and recreated for each procedural map.
        var sceneHandle = UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
        var stageIndex = MapController.GetStageIndex();
        // The first tick after a full reset only records the handle; later, a new scene handle or
        // a changed stage index (once one is known) clears stage state but keeps the new handle so
        // the reset does not repeat next tick.
        if (_sceneHandle == int.MinValue) _sceneHandle = sceneHandle;
        else if (_sceneHandle != sceneHandle || (_stageIndex != int.MinValue && _stageIndex != stageIndex))
        {
            _sceneHandle = sceneHandle;
            ResetStageState(keepSceneHandle: true);
        }
        _stageIndex = stageIndex;
        SendPendingJoinSnapshots();
        TickFogState();

        if (_pendingApply.Count == 0) return;
        var fm = GetMap();
        if (fm == null) return; // map not loaded yet - retry next tick

        // Iterates a copy because applied entries are removed from the set during the loop;
        // failures stay for the next tick.
        foreach (var key in new List<long>(_pendingApply))
        {
            DecodeKey(key, out var x, out var z);
            if (ApplyReveal(fm, x, z)) _pendingApply.Remove(key);
        }
    }

    /// <summary>
    /// Handles a host broadcast on a client: out-of-range pairs are logged and dropped, the rest
    /// recorded and applied or queued.
    /// </summary>
    private void HandleMapReveal(NetReader reader, Connection from)
    {
        var x = reader.ReadInt();
        var z = reader.ReadInt();
        if (!IsValidCoordinate(x, z))
        {
            Log.Warn($"[MapSync] Rejected invalid MAP_REVEAL ({x},{z}).");
            return;
        }
        RememberAndApply(x, z);
    }

    private void TickFogState()
    {
        // Runs at most once every 2 seconds of unscaled time, and only in a session once local
        // gameplay is ready.
        if (!Net.InSession || !ModuleHost.Session.LocalGameplayReady || Time.unscaledTime < _nextFogSnapshot) return;
        _nextFogSnapshot = Time.unscaledTime + 2f;
        var map = GetMap();
        var visited = map?.visitedCords;
        // Only square maps of side 1 to 64 are sent, the bounds FogStatePacket enforces, so its
        // constructor does not throw here.
        if (visited == null || map.textureSize < 1 || map.textureSize > 64 || visited.Length != map.textureSize * map.textureSize) return;
        var bits = new byte[(visited.Length + 7) / 8];
        // Packs cell i into bit i%8 of byte i/8; a 64-side map gives 4096 cells in 512 bytes.
        for (var i = 0; i < visited.Length; i++) if (visited[i]) bits[i / 8] |= (byte)(1 << (i % 8));
        var packet = new FogStatePacket(Net.IsHost ? FogStatePacket.ServerId : FogStatePacket.ClientId,
            new RunWorldStamp(ModuleHost.Session.RunSeed, MapController.GetStageIndex(), MapController.IsFinalBossStage()),
            MapController.currentMap != null ? (int)MapController.currentMap.eMap : -1, map.textureSize,
            bits);
        // Clients send only to the host; the host sends to each loaded player whose send backlog
        // is under 128, skipping busy ones until the next snapshot.
        if (!Net.IsHost) Net.SendToHost(packet);
        else foreach (var player in ModuleHost.Session.Players())
            if (player.Connection != null && ModuleHost.Session.IsPlayerGameLoaded(player.Uuid) &&
                player.Connection.PendingSendCount < 128) Net.Send(player.Connection, packet);
    }

    private void HandleFogState(NetReader reader, Connection from)
    {
        // The expected id depends on role: the host reads client snapshots, clients read host
        // snapshots.
        var packet = FogStatePacket.Read(Net.IsHost ? FogStatePacket.ClientId : FogStatePacket.ServerId, reader);
        // Snapshots for another seed, stage, final-stage flag or map are dropped silently.
        if (!ModuleHost.Session.LocalGameplayReady || !packet.World.Matches(ModuleHost.Session.RunSeed, MapController.GetStageIndex(),
                MapController.IsFinalBossStage()) ||
            packet.Map != (MapController.currentMap != null ? (int)MapController.currentMap.eMap : -1)) return;
        // On the host a snapshot counts against the same per-second budget as single client
        // reveals.
        if (Net.IsHost && (!ModuleHost.Session.IsPlayerGameLoaded(from.PlayerUuid) || !AllowClientReveal(from))) return;
        var map = GetMap();
        var visited = map?.visitedCords;
        if (visited == null || map.textureSize != packet.Size || visited.Length != packet.Size * packet.Size) return;
        // Only sets flags and never clears them, so a snapshot can add visited cells but not hide
        // any; it writes visitedCords directly instead of calling QueueRevealFog.
        for (var i = 0; i < visited.Length; i++) if (packet.Visited(i)) visited[i] = true;
    }

    private void HandleMapRevealBulk(NetReader reader, Connection from)
    {
        var count = reader.ReadInt();
        // Each coordinate is two ints taking 8 bytes, so a count above 127 or beyond the remaining
        // bytes throws and nothing in the packet is applied; a single out-of-range pair in a valid
        // packet is only skipped.
        if (count < 0 || count > MaxBulkCoordinates || reader.Remaining < count * 8) throw new System.IndexOutOfRangeException($"Invalid MAP_REVEAL_BULK count {count}.");
        for (var i = 0; i < count; i++)
        {
            var x = reader.ReadInt();
            var z = reader.ReadInt();
            if (!IsValidCoordinate(x, z))
            {
                Log.Warn($"[MapSync] Ignored invalid bulk reveal ({x},{z}).");
                continue;
            }
            RememberAndApply(x, z);
        }
        Log.Info($"[MapSync] Applied/queued bulk map reveal with {count} coordinate(s).");
    }

    private void HandleClientMapReveal(NetReader reader, Connection from)
    {
        var x = reader.ReadInt();
        var z = reader.ReadInt();
        // Uuid 0 and players still loading are refused before the rate check; an excessive rate
        // also closes the connection inside AllowClientReveal.
        if (from.PlayerUuid == 0 || !ModuleHost.Session.IsPlayerGameLoaded(from.PlayerUuid) ||
            !IsValidCoordinate(x, z) || !AllowClientReveal(from))
        {
            Log.Warn($"[MapSync] Rejected invalid or excessive client reveal from connId={from.Id}.");
            return;
        }
        if (!RememberAndApply(x, z)) return; // Host already knew this coordinate; do not amplify duplicate packets.
        Net.BroadcastExcept(from, new MapRevealPacket(x, z));
    }

    private void HandlePlayerGameLoaded(LobbyPlayer player)
    {
        if (!Net.IsHost || player?.Connection == null || _revealed.Count == 0) return;
        // Splits the history into chunks of at most 127, e.g. 300 coordinates become 127, 127 and
        // 46; a later load event for the same uuid replaces any chunks still queued.
        var chunks = new Queue<List<MapCoordinate>>();
        var current = new List<MapCoordinate>(MaxBulkCoordinates);
        foreach (var key in _revealed)
        {
            DecodeKey(key, out var x, out var z);
            current.Add(new MapCoordinate(x, z));
            if (current.Count != MaxBulkCoordinates) continue;
            chunks.Enqueue(current);
            current = new List<MapCoordinate>(MaxBulkCoordinates);
        }
        if (current.Count > 0) chunks.Enqueue(current);
        _joinSnapshots[player.Uuid] = chunks;
    }

    private void SendPendingJoinSnapshots()
    {
        if (!Net.IsHost) return;
        // Copies the entries because finished or departed players are removed while iterating.
        foreach (var entry in new List<KeyValuePair<ushort, Queue<List<MapCoordinate>>>>(_joinSnapshots))
        {
            var player = ModuleHost.Session.GetPlayer(entry.Key);
            if (player?.Connection == null || !ModuleHost.Session.IsPlayerGameLoaded(entry.Key))
            {
                _joinSnapshots.Remove(entry.Key);
                continue;
            }
            var sent = 0;
            // At most four chunks per player per tick; a chunk is dequeued only after Net.Send
            // succeeds, so a refused or backlogged chunk is retried next tick.
            while (sent++ < 4 && entry.Value.Count > 0)
            {
                if (player.Connection.PendingSendCount > 128) break;
                if (!Net.Send(player.Connection, new MapRevealBulkPacket(entry.Value.Peek()))) break;
                entry.Value.Dequeue();
            }
            if (entry.Value.Count == 0) _joinSnapshots.Remove(entry.Key);
        }
    }

    // --- capture: local player drove the fog over new ground ---
    internal void ObserveLocalReveal(Vector3 worldPosition)
    {
        // Skips reveals outside a ready session, reveals replayed from the network and non-finite
        // positions.
        if (!Net.InSession || !ModuleHost.Session.LocalGameplayReady || ApplyingNetworkReveal ||
            !IsFinite(worldPosition.x) || !IsFinite(worldPosition.z)) return;
        var delta = worldPosition - _lastLocalBroadcastPosition;
        if (delta.sqrMagnitude < MinimumBroadcastDistanceSquared) return;
        _lastLocalBroadcastPosition = worldPosition;
        // Rounds to whole world units, e.g. (12.6, 0, -3.4) becomes (13, -3).
        int x = Mathf.RoundToInt(worldPosition.x), z = Mathf.RoundToInt(worldPosition.z);
        if (!IsValidCoordinate(x, z)) return;

        // The host broadcasts only coordinates new to its history; clients always forward to the
        // host, which filters duplicates.
        if (Net.IsHost)
        {
            if (Remember(x, z)) Net.Broadcast(new MapRevealPacket(x, z));
        }
        else
        {
            Net.SendToHost(new ClientMapRevealPacket(x, z));
        }
    }

    /// <summary>
    /// Returns whether the coordinate was new to the history, not whether it was applied; known
    /// coordinates are applied again, and a failed or mapless application is queued for Tick, up to
    /// the cap.
    /// </summary>
    private bool RememberAndApply(int x, int z)
    {
        var newForThisNode = Remember(x, z);
        var map = GetMap();
        if (map == null || !ApplyReveal(map, x, z))
        {
            if (_pendingApply.Count < MaxTrackedReveals) _pendingApply.Add(EncodeKey(x, z));
        }
        return newForThisNode;
    }

    private bool Remember(int x, int z)
    {
        var key = EncodeKey(x, z);
        if (_revealed.Contains(key)) return false;
        // At the cap, new coordinates are neither stored nor reported as new, so the host stops
        // rebroadcasting them.
        if (_revealed.Count >= MaxTrackedReveals)
        {
            Log.Warn("[MapSync] Reveal history cap reached; ignoring additional unique coordinates.");
            return false;
        }
        return _revealed.Add(key);
    }

    /// <summary>
    /// Caches the first FullMap found; ResetStageState clears the cache so a new map is looked up.
    /// </summary>
    private FullMap GetMap()
    {
        try { if (_cachedMap == null) _cachedMap = Object.FindObjectOfType<FullMap>(); }
        catch { _cachedMap = Object.FindObjectOfType<FullMap>(); }
        return _cachedMap;
    }

    /// <summary>
    /// QueueRevealFog fires the Harmony postfix, which sees ApplyingNetworkReveal set and does not
    /// send the reveal out again; lastPos is restored in finally even if the call throws. An
    /// exception returns false so the caller queues the coordinate.
    /// </summary>
    private static bool ApplyReveal(FullMap map, int x, int z)
    {
        var lastPos = map.lastPos;
        try
        {
            ApplyingNetworkReveal = true;
            map.lastPos = new Vector3(1e7f, 1e7f, 1e7f); // force the distance check to pass
            map.QueueRevealFog(new Vector3(x, 0f, z));
            return true;
        }
        catch (System.Exception e)
        {
            Log.Warn($"[MapSync] Failed to reveal map at ({x},{z}): {e.Message}");
            return false;
        }
        finally
        {
            map.lastPos = lastPos; // do not disturb Update()'s own incremental capture
            ApplyingNetworkReveal = false;
        }
    }

    /// <summary>
    /// Fixed one-second windows per connection: a missing or expired window restarts at count 1,
    /// and within a window the 61st call closes the connection and returns false. RateWindow is a
    /// struct, so the incremented copy has to be written back into the dictionary.
    /// </summary>
    private bool AllowClientReveal(Connection from)
    {
        var now = Time.unscaledTime;
        if (!_clientRates.TryGetValue(from.Id, out var window) || now - window.Start >= 1f)
        {
            _clientRates[from.Id] = new RateWindow(now, 1);
            return true;
        }
        window.Count++;
        _clientRates[from.Id] = window;
        if (window.Count <= MaxClientRevealsPerSecond) return true;
        from.Close();
        return false;
    }

    /// <summary>
    /// Tick passes keepSceneHandle so the newly recorded handle survives; session start and end
    /// forget it so the next Tick records it afresh.
    /// </summary>
    private void ResetStageState(bool keepSceneHandle = false)
    {
        _revealed.Clear();
        _pendingApply.Clear();
        _clientRates.Clear();
        _joinSnapshots.Clear();
        _cachedMap = null;
        _lastLocalBroadcastPosition = new Vector3(float.MinValue, 0f, float.MinValue);
        _nextFogSnapshot = 0f;
        ApplyingNetworkReveal = false;
        if (!keepSceneHandle) _sceneHandle = int.MinValue;
    }

    /// <summary>
    /// Widens to long first because Math.Abs(int.MinValue) throws OverflowException.
    /// </summary>
    private static bool IsValidCoordinate(int x, int z) => System.Math.Abs((long)x) <= MaxCoordinateMagnitude && System.Math.Abs((long)z) <= MaxCoordinateMagnitude;
    private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    /// <summary>
    /// Puts x in the high 32 bits and z's raw bits in the low 32; the uint cast stops a negative z
    /// from sign-extending over x. E.g. (3, -2) gives 0x00000003FFFFFFFE, which DecodeKey turns
    /// back into (3, -2).
    /// </summary>
    private static long EncodeKey(int x, int z) => ((long)x << 32) | (uint)z;
    private static void DecodeKey(long key, out int x, out int z) { x = (int)(key >> 32); z = (int)key; }
    private struct RateWindow { public float Start; public int Count; public RateWindow(float start, int count) { Start = start; Count = count; } }
}

// --- harmony hook: piggyback on every local FullMap reveal ---
[HarmonyPatch(typeof(FullMap), "QueueRevealFog", new System.Type[] { typeof(Vector3) })]
internal static class FullMapRevealPatch
{
    // Runs after every QueueRevealFog call on any FullMap, including the ones made by ApplyReveal.
    private static void Postfix(Vector3 worldPos)
        => ModuleHost.MapSync.ObserveLocalReveal(worldPos);
}

/// <summary>
/// Client-to-host single reveal; id 8 matches the host handler registered in Install.
/// </summary>
internal sealed class ClientMapRevealPacket : IPacket
{
    private readonly int _worldX;
    private readonly int _worldZ;
    public byte Id => 8;
    public ClientMapRevealPacket(int worldX, int worldZ) { _worldX = worldX; _worldZ = worldZ; }
    public void Write(NetWriter writer) { writer.WriteInt(_worldX); writer.WriteInt(_worldZ); }
}

/// <summary>
/// Host-to-client single reveal, id 16, the two-int layout HandleMapReveal reads.
/// </summary>
internal sealed class MapRevealPacket : IPacket
{
    private readonly int _worldX;
    private readonly int _worldZ;
    public byte Id => 16;
    public MapRevealPacket(int worldX, int worldZ) { _worldX = worldX; _worldZ = worldZ; }
    public void Write(NetWriter writer) { writer.WriteInt(_worldX); writer.WriteInt(_worldZ); }
}

/// <summary>
/// Bulk reveal, id 17: a count followed by x,z int pairs; receivers throw on counts above 127,
/// which the host's chunking stays within.
/// </summary>
internal sealed class MapRevealBulkPacket : IPacket
{
    private readonly IReadOnlyList<MapCoordinate> _coordinates;

    public byte Id => 17;

    public MapRevealBulkPacket(IReadOnlyList<MapCoordinate> coordinates)
    {
        _coordinates = coordinates;
    }

    public void Write(NetWriter writer)
    {
        writer.WriteInt(_coordinates.Count);
        for (var i = 0; i < _coordinates.Count; i++)
        {
            writer.WriteInt(_coordinates[i].X);
            writer.WriteInt(_coordinates[i].Z);
        }
    }
}

/// <summary>
/// Holds one decoded history entry inside a bulk chunk.
/// </summary>
internal readonly struct MapCoordinate
{
    public int X { get; }
    public int Z { get; }
    public MapCoordinate(int x, int z) { X = x; Z = z; }
}
