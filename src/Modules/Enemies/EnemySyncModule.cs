/*
 * Keeps enemies consistent between a host and its clients. The host tracks its native enemies
 * under their hash code, which serves as the network id. It tells loaded clients about spawns,
 * health, deaths and despawns, sends throttled position batches, and queues a snapshot of existing
 * enemies for any peer that finishes loading mid-run. Clients create replicas through
 * EnemyManager.SpawnEnemy inside a window where AllowNetworkSpawn is set, map host ids to replicas
 * and back, and replay the host positions from a buffered timeline. Clients forward the damage
 * they deal to the host, which applies it through DamageExternal. Tick drives the per-frame work,
 * and a scene change or a session edge clears the run state.
 */
using System;
using System.Collections.Generic;
using Il2Cpp;
using Il2CppAssets.Scripts.Actors;
using Il2CppAssets.Scripts.Actors.Enemies;
using Il2CppAssets.Scripts.Actors.Player;
using Il2CppAssets.Scripts.Game.Combat;
using Il2CppAssets.Scripts.Managers;
using Il2CppAssets.Scripts.Utility;
using Il2CppInterop.Runtime;
using Multibonk.Modules.Control;
using Multibonk.Modules.Players;
using Multibonk.Net;
using UnityEngine;

namespace Multibonk.Modules.Enemies;

// Bidirectional enemy sync.
//
// HOST → CLIENT (spawn + lifecycle):
//   Caches the EnemyData catalog from Resources.FindObjectsOfTypeAll(EnemyData), indexed by enemyName, and
//   turns spawn/health/death/despawn/transform packets into EnemyManager.SpawnEnemy calls and replica updates.
//   Network spawns pass through a private allow bit so only the host owns authority.
//
// CLIENT → HOST (damage):
//   A client reports damage it dealt to a replica as ENEMY_DAMAGE_PACKET. The host looks up the matching
//   enemy, rebuilds a DamageContainer and calls Enemy.DamageExternal() so all native side effects run.

public sealed class EnemySyncModule : IModule
{
    // Unity object sweeps allocate; scan at a cadence, not every frame.
    private const float CacheScanIntervalSeconds = 1f;
    /// <summary>
    /// A received spawn that cannot be applied within this many unscaled seconds is dropped by
    /// RetryPendingSpawns; health that arrives in the meantime is stored on the pending entry.
    /// </summary>
    private const float PendingSpawnLifetimeSeconds = 10f;
    /// <summary>
    /// Limit on the absolute value of any spawn or staging coordinate; PendingEnemySpawn.IsValid
    /// and PrepareVisualTargets reject anything larger.
    /// </summary>
    private const float MaxWorldCoordinateMagnitude = 1_000_000.0f;
    /// <summary>
    /// Largest max health HandleEnemyHealth accepts from the host.
    /// </summary>
    private const float MaxHealthValue = 1_000_000_000.0f;
    /// <summary>
    /// Unscaled time before which a non-forced ScanEnemyData returns at once.
    /// </summary>
    private float _nextCacheScanTime;
    /// <summary>
    /// Guards the session event subscriptions so a repeated Install does not attach the handlers a
    /// second time.
    /// </summary>
    private bool _subscribed;
    /// <summary>
    /// Set only around the client's EnemyManager.SpawnEnemy call in TrySpawn; ShouldAllowGameSpawn
    /// and ShouldAllowEnemyMutation read it so the game accepts that one replica spawn while a
    /// client is in session.
    /// </summary>
    internal static bool AllowNetworkSpawn { get; private set; }

    // Set while a host update is being written onto one specific replica (see ShouldAllowEnemyMutation).
    internal static bool ApplyingNetworkMutation { get; private set; }
    /// <summary>
    /// Native pointer of the single enemy a network write is aimed at; ShouldAllowEnemyMutation
    /// lets a write through only when the enemy's Pointer matches, so other enemies stay blocked
    /// meanwhile. Reset to zero in each finally block.
    /// </summary>
    private static nint _networkMutationEnemy;

    // client/host
    private readonly Dictionary<int, Il2CppAssets.Scripts.Actors.Enemies.Enemy> _clientEnemies = new();  // hostId -> enemy
    /// <summary>
    /// Client replicas keyed by host id, with a reverse map from the replica's GetHashCode to host
    /// id for when game code hands back an Enemy (damage reports, release checks, boss popups).
    /// Spawn, death and despawn update both maps together.
    /// </summary>
    private readonly Dictionary<int, int> _clientEnemyHostIdByHash = new();                               // replica hash -> hostId
    /// <summary>
    /// Host table keyed by the enemy's own GetHashCode, the same id that every host packet carries.
    /// </summary>
    private readonly Dictionary<int, Enemy> _hostEnemies = new();                                           // hostId -> enemy
    /// <summary>
    /// EnemyData catalog keyed by the integer value of enemyName, which is the enemy type that
    /// spawn packets send.
    /// </summary>
    private readonly Dictionary<int, EnemyData> _enemyData = new();
    /// <summary>
    /// Spawns a client has received but not yet realized, keyed by host id; each tick retries them
    /// until they spawn or expire.
    /// </summary>
    private readonly Dictionary<int, PendingEnemySpawn> _pendingSpawns = new();
    /// <summary>
    /// Position history per host id. An entry may exist before its replica does, so batches that
    /// arrive during a pending spawn are kept.
    /// </summary>
    private readonly Dictionary<int, EnemyTransformTarget> _clientEnemyTargets = new();
    /// <summary>
    /// Reused host list holding one sample per live enemy for the current broadcast.
    /// </summary>
    private readonly List<EnemyTransformBatchPacket.Entry> _transformScratch = new();
    /// <summary>
    /// Reused list of the entries that survive culling and dedup for one recipient.
    /// </summary>
    private readonly List<EnemyTransformBatchPacket.Entry> _perClientScratch = new();
    /// <summary>
    /// For each recipient uuid, the transform each enemy was last sent with and when it was sent,
    /// used to skip unchanged enemies. A leaving player's entry is removed.
    /// </summary>
    private readonly Dictionary<ushort, Dictionary<int, (Vector3 Position, float Yaw, float Sampled)>> _sentTransforms = new();
    /// <summary>
    /// For each recipient uuid, host ids still to be announced to a peer that loaded mid-run.
    /// </summary>
    private readonly Dictionary<ushort, Queue<int>> _enemyHydration = new();
    /// <summary>
    /// Stops RequestNetworkDamage from reporting the same container for the same enemy twice; it is
    /// cleared at the end of each Tick.
    /// </summary>
    private readonly PerFrameHitDedup _hitDedup = new();
    /// <summary>
    /// Handle of the scene the run state belongs to. int.MinValue means none is captured yet, so
    /// the next Tick adopts the current scene without clearing anything.
    /// </summary>
    private int _sceneHandle = int.MinValue;
    /// <summary>
    /// Enemy most recently hit through HandleEnemyDamageRequest, read back by
    /// DescribeRemoteHitMotion.
    /// </summary>
    private Enemy _lastRemoteEnemy;

    /// <summary>
    /// Client buffer of host samples for one replica. Positions go into a PositionTimeline built
    /// with TransformSnapDistance, and InterpolateClientEnemies reads them back.
    /// </summary>
    private sealed class EnemyTransformTarget
    {
        // Timeline of host positions plus the latest yaw for one replica.
        public float Yaw;
        public readonly PositionTimeline Positions = new(TransformSnapDistance);

        /// <summary>
        /// The first sample seeds the timeline, so a new target can be sampled straight away.
        /// </summary>
        public EnemyTransformTarget(Vector3 position, float yaw) => Add(position, yaw);

        public void Add(Vector3 position, float yaw)
        {
            // Samples are stamped with the local unscaled arrival time rather than any host time,
            // so the 100 ms replay delay is measured from local receipt.
            Positions.Add(Time.unscaledTime, position.x, position.y, position.z);
            // Only the newest yaw is kept; InterpolateClientEnemies eases rotation toward it
            // instead of replaying a yaw history.
            Yaw = yaw;
        }
    }

    /// <summary>
    /// Registers the client-side handlers for host broadcasts and the one host-side handler for
    /// client damage reports, then subscribes to session events a single time.
    /// </summary>
    public void Install(PacketRegistry registry)
    {
        registry.RegisterIncomingClient((int)PacketTypes.ENEMY_SPAWN_PACKET,          HandleEnemySpawn);
        registry.RegisterIncomingClient((int)PacketTypes.ENEMY_HEALTH_UPDATE_PACKET,  HandleEnemyHealth);
        registry.RegisterIncomingClient((int)PacketTypes.ENEMY_DEATH_PACKET,         HandleEnemyDeath);
        registry.RegisterIncomingClient((int)PacketTypes.ENEMY_TRANSFORM_BATCH_PACKET, HandleEnemyTransformBatch);
        registry.RegisterIncomingClient((int)PacketTypes.SHARED_DAMAGE_CREDIT_PACKET, HandleSharedDamageCredit);
        registry.RegisterIncomingClient((int)PacketTypes.ENEMY_DESPAWN_PACKET, HandleEnemyDespawn);

        // CLIENT → HOST
        registry.RegisterIncomingHost((int)PacketTypes.ENEMY_DAMAGE_PACKET,          HandleEnemyDamageRequest);

        if (!_subscribed)
        {
            _subscribed = true;
            // On each peer's GAME_LOADED the host builds that peer's hydration queue.
            ModuleHost.Session.PlayerGameLoaded += HandlePlayerGameLoaded;
            // A departing player's sent-transform history is dropped so no per-recipient dedup
            // state outlives the player.
            ModuleHost.Session.PlayerLeft += player =>
            { if (player != null) _sentTransforms.Remove(player.Uuid); };
        }
        Log.Info("[EnemySync] Module installed - spawn/health/death handlers ready.");
    }

    /// <summary>
    /// Resets the shared-damage serial and sequence filter so both roles start from zero. Clears
    /// run state without releasing replicas, records the active scene and forces a catalog scan. On
    /// the host it then registers enemies that already exist.
    /// </summary>
    public void OnSessionStart(bool isHost)
    {
        _sharedDamageSerial = 0;
        _sharedDamageSequence.Reset();
        ClearRunState(releaseClientEnemies: false);
        // A client drops its own local enemies; only host spawns are replicated.
        if (!isHost) ReleasePreJoinEnemies();
        // Captured here so that Tick does not treat the first frame of the session as a scene
        // change.
        _sceneHandle = UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
        ScanEnemyData(force: true);
        // Returns at once on a client; on the host it seeds _hostEnemies with enemies that were
        // alive before the session began.
        DiscoverExistingHostEnemies();
    }

    public void OnSessionEnd()
    {
        // A client releases its replicas; the host's enemies stay native.
        ClearRunState(releaseClientEnemies: !Net.Net.IsHost);
        // Reset so the next Tick adopts whichever scene is active.
        _sceneHandle = int.MinValue;
    }

    /// <summary>
    /// Per-frame driver. A scene change wipes run state first, then the catalog and host table are
    /// refreshed and pending spawns retried, so the role-specific steps below work on current
    /// tables.
    /// </summary>
    public void Tick()
    {
        int scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
        // Example: when a new level loads the handle differs, so this Tick clears every table
        // (without releasing replicas) before any other step runs.
        if (_sceneHandle == int.MinValue) _sceneHandle = scene;
        else if (scene != _sceneHandle) { _sceneHandle = scene; ClearRunState(false); }

        ScanEnemyData();
        DiscoverExistingHostEnemies();
        RetryPendingSpawns();

        if (Net.Net.InSession)
        {
            if (Net.Net.IsHost)
            {
                // Hydration runs before the broadcast, so a newly loaded peer's spawn packets go
                // out ahead of this tick's transform batch. The client ignores transforms for ids
                // it neither holds nor has pending.
                TickEnemyHydration();
                RetargetHostEnemies();
                ApplyProxyContactDamage();
                BroadcastEnemyTransforms();
            }
            else InterpolateClientEnemies();
        }

        _hitDedup.Clear();   // once per frame is the dedup window
    }

    // Host-side enemy retargeting toward the nearest player, at a fixed cadence.
    private float _nextRetargetTime;
    /// <summary>
    /// Timing and counters for the retarget sweep. The counter gathers changes across windows and
    /// resets only when a report is logged.
    /// </summary>
    private int _retargetChangedThisWindow;
    private float _nextRetargetReportTime;
    /// <summary>
    /// A sweep runs at most every 0.4 s of unscaled time, about 2.5 times per second.
    /// </summary>
    private const float RetargetIntervalSeconds = 0.4f;

    // Enemies touching a remote player's proxy deal contact damage through the host's player state.
    private const float ProxyContactRange = 2.2f;
    /// <summary>
    /// Cooldown after each contact hit on a proxy, measured in scaled game time (Time.time).
    /// </summary>
    private const float ProxyDamageCooldownSeconds = 0.7f;
    /// <summary>
    /// For each proxy uuid, the Time.time at which its next contact hit may land.
    /// </summary>
    private readonly Dictionary<ushort, float> _proxyDamageReadyTime = new();

    /// <summary>
    /// Host counter that gives each shared damage credit its sequence number. The increment is
    /// checked, so an overflow throws, and ShouldNativeDamage's catch logs it.
    /// </summary>
    private int _sharedDamageSerial;
    /// <summary>
    /// Client filter for incoming credit sequence numbers; TryAccept turns away repeats and
    /// out-of-order numbers.
    /// </summary>
    private readonly SharedDamageSequence _sharedDamageSequence = new();
    /// <summary>
    /// Diagnostic snapshot returned as an anonymous object.
    /// </summary>
    public object SharedDamageDiagnostics => new { serial = _sharedDamageSerial, lastAccepted = _sharedDamageSequence.LastAccepted };

    private float _nextTransformBroadcastTime;

    // Position snapshots are throttled and sent per recipient in bounded batches.
    private const float TransformBroadcastIntervalSeconds = 0.066f;  // ~15 Hz
    /// <summary>
    /// Largest batch in one packet. HandleEnemyTransformBatch rejects any larger count, so sender
    /// and receiver depend on the same constant.
    /// </summary>
    private const int TransformsPerPacket = 50;
    /// <summary>
    /// Rate for the exponential rotation easing. At 60 fps, 1 - e^(-15/60) ≈ 0.22 of the remaining
    /// yaw gap is closed each frame.
    /// </summary>
    private const float TransformSoftRate = 15f;
    private const float TransformSnapDistance = 4f;
    /// <summary>
    /// Compared against squared distances: 90² = 8100.
    /// </summary>
    private const float TransformCullRadius = 90f;        // never broadcast enemies beyond this from a recipient
    public int LastTransformEntriesSent {get;private set;}
    public int LastTransformPacketsSent { get; private set; }
    public int HostTrackedEnemyCount => _hostEnemies.Count;
    /// <summary>
    /// True only on a client in session, for an enemy whose hash is registered as a replica.
    /// </summary>
    internal bool IsReplicatedClientEnemy(Enemy enemy) =>
        enemy != null && !Net.Net.IsHost && Net.Net.InSession && _clientEnemyHostIdByHash.ContainsKey(enemy.GetHashCode());
    /// <summary>
    /// Diagnostic view of client replicas. Paused is also true when there is no animated mesh, and
    /// MeshTick is -1 in that case.
    /// </summary>
    internal IEnumerable<(int HostId, Vector3 Position, bool Paused, int MeshTick)> ClientEnemySnapshot()
    {
        foreach (var entry in _clientEnemies)
        {
            if (entry.Value == null || entry.Value.transform == null) continue;
            var mesh = entry.Value.animatedMesh;
            yield return (entry.Key, entry.Value.transform.position, mesh == null || mesh.paused, mesh != null ? mesh.Tick : -1);
        }
    }
    /// <summary>
    /// Diagnostic view of host enemies with their follow target's name. The target reads "?" if
    /// reading it throws and "null" if there is none.
    /// </summary>
    internal IEnumerable<(int HostId, Vector3 Position, string Target)> HostEnemySnapshot()
    {
        foreach (var entry in _hostEnemies)
        {
            var e = entry.Value;
            if (e == null || e.transform == null) continue;
            string tgt = "?"; try { tgt = e.followTarget != null ? e.followTarget.name : "null"; } catch { }
            yield return (entry.Key, e.transform.position, tgt);
        }
    }

    /// <summary>
    /// Counts replicas that exist, are active in the hierarchy and are neither dead nor dying,
    /// which is the same test as IsLive.
    /// </summary>
    public int ClientLiveEnemyCount
    {
        get
        {
            int live = 0;
            foreach (var n in _clientEnemies.Values)
                if (n != null && n.gameObject != null && n.gameObject.activeInHierarchy && !n.IsDead() && !n.IsDeadOrDyingNextFrame()) live++;
            return live;
        }
    }
    /// <summary>
    /// Host only. Every RetargetIntervalSeconds it asks EnemyTargeting.Retarget about each live
    /// tracked enemy and counts those whose target changed. Exceptions are caught per enemy, so one
    /// failure does not end the sweep.
    /// </summary>
    private void RetargetHostEnemies()
    {
        if (!ModuleHost.Session.LocalGameplayReady) return;
        float t = Time.unscaledTime;
        if (t < _nextRetargetTime) return;
        _nextRetargetTime = t + RetargetIntervalSeconds;

        foreach (var kv in _hostEnemies)
        {
            if (!IsLive(kv.Value)) continue;
            try { if (EnemyTargeting.Retarget(kv.Value)) _retargetChangedThisWindow++; }
            catch { /* native call race (scene transition) — next window */ }
        }
        // Report at most every 3 s (only windows that actually changed something).
        if (_retargetChangedThisWindow > 0 && t >= _nextRetargetReportTime)
        {
            // The counter below is reset only after a report, so changes from several windows add
            // up until the next log line.
            _nextRetargetReportTime = t + 3f;
            Log.Info($"[EnemyTargeting] Sweep re-pointed {_retargetChangedThisWindow} enemy target(s) toward the nearest player in the last window.");
            _retargetChangedThisWindow = 0;
        }
    }

    /// <summary>
    /// For each remote player's proxy that is off cooldown, takes the largest enemyData.damage
    /// among live host enemies within ProxyContactRange and applies it once through PlayerState.
    /// Only the strongest nearby enemy counts, not the sum: enemies with damage 10 and 15 both in
    /// range deal 15.
    /// </summary>
    private void ApplyProxyContactDamage()
    {
        // Skipped while the game clock is stopped, so proxies take no contact damage during a
        // pause.
        if (!ModuleHost.Session.LocalGameplayReady || Time.timeScale <= 0f) return;
        // Scaled time, so the cooldown does not run down while time scale is zero.
        float now = Time.time;
        foreach (var proxy in ModuleHost.PlayerSync.ServerPlayerProxies())   // that module owns proxy lifetime
        {
            var proxyTransform = proxy.Transform;
            if (proxyTransform == null) continue;
            if (_proxyDamageReadyTime.TryGetValue(proxy.Uuid, out float readyAt) && now < readyAt) continue;

            Vector3 pos = proxyTransform.position;
            int damage = 0;
            foreach (var kv in _hostEnemies)
            {
                var e = kv.Value;
                if (!IsLive(e)) continue;
                // Range compared squared: 2.2² = 4.84.
                if ((e.transform.position - pos).sqrMagnitude > ProxyContactRange * ProxyContactRange) continue;
                var data = e.enemyData;
                int hit = data != null ? data.damage : 0;
                if (hit > damage) damage = hit;
            }

            if (damage > 0)
            {
                // The cooldown starts only when damage was dealt; a proxy with no enemy in range
                // is checked again next frame.
                _proxyDamageReadyTime[proxy.Uuid] = now + ProxyDamageCooldownSeconds;
                ModuleHost.PlayerState.ServerApplyProxyDamage(proxy.Uuid, damage);
                Log.Info($"[EnemySync] Proxy uuid={proxy.Uuid} took {damage} contact damage from a nearby enemy.");
            }
        }
    }

    /// <summary>
    /// Host only, at most about 15 times a second. Collects finite positions and yaws of all live
    /// enemies once, then for each loaded recipient keeps the enemies within TransformCullRadius of
    /// that recipient. It drops those barely changed since they were last sent and sends the rest
    /// in chunks of TransformsPerPacket.
    /// </summary>
    private void BroadcastEnemyTransforms()
    {
        if (!ModuleHost.Session.LocalGameplayReady) return;
        float now = Time.unscaledTime;
        if (now < _nextTransformBroadcastTime) return;
        _nextTransformBroadcastTime = now + TransformBroadcastIntervalSeconds;

        // These diagnostics describe only the latest broadcast.
        LastTransformEntriesSent = LastTransformPacketsSent = 0;
        _transformScratch.Clear();
        foreach (var kv in _hostEnemies)
        {
            var enemy = kv.Value;
            if (!IsLive(enemy)) continue;
            var p = enemy.transform.position;
            // Non-finite samples are left out here; the client would discard them entry by entry
            // anyway.
            if (!IsFinite(p.x) || !IsFinite(p.y) || !IsFinite(p.z)) continue;
            _transformScratch.Add(new EnemyTransformBatchPacket.Entry(kv.Key, p, enemy.transform.eulerAngles.y));
        }
        if (_transformScratch.Count == 0) return;

        foreach (var recipient in ModuleHost.Session.Players())
        {
            if (recipient?.Connection is null || !ModuleHost.Session.IsPlayerGameLoaded(recipient.Uuid)) continue;
            Vector3 recipientCenter = ProxyOrHostCenter(recipient.Uuid);   // cull around each viewer
            if (!_sentTransforms.TryGetValue(recipient.Uuid, out var sent)) _sentTransforms[recipient.Uuid] = sent = new();

            // Dedup against this recipient's last sent state; forget enemies the host no longer tracks.
            foreach (int id in new List<int>(sent.Keys)) if (!_hostEnemies.ContainsKey(id)) sent.Remove(id);
            _perClientScratch.Clear();
            foreach (var entry in _transformScratch)
            {
                if ((entry.Position - recipientCenter).sqrMagnitude > TransformCullRadius * TransformCullRadius) continue;
                // An entry is skipped only if all three hold: it was sent under 0.5 s ago, it
                // moved less than 0.05 units (0.0025 squared), and it turned under 2°. Example: a
                // motionless enemy is still resent every 0.5 s, while one that moved 0.1 units
                // goes out now.
                if (sent.TryGetValue(entry.EnemyId, out var last)
                    && now - last.Sampled < 0.5f
                    && (entry.Position - last.Position).sqrMagnitude < 0.0025f
                    && Mathf.Abs(Mathf.DeltaAngle(entry.Yaw, last.Yaw)) < 2f) continue;
                _perClientScratch.Add(entry);
            }
            if (_perClientScratch.Count == 0) continue;

            // Example: 120 entries go out as packets of 50, 50 and 20. The offset advances even
            // after a failed send, so the remaining chunks are still attempted.
            for (int offset = 0; offset < _perClientScratch.Count;)
            {
                int count = Math.Min(TransformsPerPacket, _perClientScratch.Count - offset);
                // Entries of a failed send stay unmarked so the next sample retries them.
                if (Net.Net.Send(recipient.Connection, new EnemyTransformBatchPacket(_perClientScratch, offset, count)))
                {
                    LastTransformPacketsSent++;
                    LastTransformEntriesSent += count;
                    for (int i = offset; i < offset + count; i++)
                    {
                        var e = _perClientScratch[i];
                        sent[e.EnemyId] = (e.Position, e.Yaw, now);
                    }
                }
                offset += TransformsPerPacket;
            }
        }
    }

    /// <summary>
    /// Returns Vector3.zero when neither a proxy nor a local player transform exists, so culling
    /// for that recipient then centers on the world origin.
    /// </summary>
    private static Vector3 ProxyOrHostCenter(ushort uuid)
    {
        // Remote players are anchored on their proxy on the host; otherwise fall back to the host player.
        foreach (var p in ModuleHost.PlayerSync.ServerPlayerProxies()) if (p.Uuid == uuid && p.Transform != null) return p.Transform.position;
        var me = MyPlayer.Instance;
        return me != null && me.transform != null ? me.transform.position : Vector3.zero;
    }

    // Bound the advertised count before reading entries.
    private void HandleEnemyTransformBatch(NetReader reader, Connection from)
    {
        // Reads the payload this handler expects from the host.
        int count = reader.ReadInt();
        // Each entry is 20 bytes (an int plus four floats), so the remaining payload must equal
        // count × 20; count 3 needs exactly 60 bytes. Any mismatch rejects the whole batch before
        // an entry is read.
        if (count < 0 || count > TransformsPerPacket || reader.Remaining != count * 20)   // id + x, y, z, yaw
        { Log.Warn($"[EnemySync] Rejected malformed ENEMY_TRANSFORM_BATCH count={count}."); return; }
        for (int i = 0; i < count; i++)
        {
            int id = reader.ReadInt();
            float x = reader.ReadFloat(), y = reader.ReadFloat(), z = reader.ReadFloat(), yaw = reader.ReadFloat();
            // A non-finite entry is skipped on its own, and the rest of the batch still applies.
            if (!IsFinite(x) || !IsFinite(y) || !IsFinite(z) || !IsFinite(yaw)) continue;
            // Ids that are neither spawned nor pending are ignored, so a batch cannot start
            // tracking an enemy the client was never told about.
            if (!_clientEnemies.ContainsKey(id) && !_pendingSpawns.ContainsKey(id)) continue;
            var target = new Vector3(x, y, z);
            if (_clientEnemyTargets.TryGetValue(id, out var entry)) entry.Add(target, yaw);
            else _clientEnemyTargets[id] = new EnemyTransformTarget(target, yaw);
        }
    }

    // Clients replay the host's position history 100 ms behind, in unscaled time.
    private void InterpolateClientEnemies()
    {
        // Nothing to move until at least one timeline exists.
        if (_clientEnemyTargets.Count == 0) return;
        // Replica animation follows the game-wide pause; paused replicas are not moved.
        bool managerPaused = Il2CppAssets.Scripts.Utility.MyTime.paused
                             || Il2CppAssets.Scripts.Utility.MyTime.timeScale <= 0f;
        // posT eases rotation only; position is taken directly from the timeline sample.
        float posT = 1f - Mathf.Exp(-TransformSoftRate * Time.deltaTime);
        foreach (var kv in _clientEnemyTargets)
        {
            // Targets whose replica has not spawned yet are skipped, while their history keeps
            // growing.
            if (!TryGetLiveClientEnemy(kv.Key, out var enemy)) continue;
            var mesh = enemy.animatedMesh;
            // Mesh pause state follows the game clock and is toggled only when it differs.
            if (mesh != null && mesh.paused != managerPaused)
            { if (managerPaused) mesh.Pause(); else mesh.UnPause(); }
            if (managerPaused || UnityEngine.Time.deltaTime <= 0f) continue;

            var t = enemy.transform;
            // Sampling 0.1 s behind now covers more than one 0.066 s send interval, so the
            // timeline normally holds samples on both sides of the requested time.
            if (!kv.Value.Positions.TrySample(Time.unscaledTime - 0.1f,
                out var sample)) continue;

            var target = new Vector3(sample.X, sample.Y, sample.Z);
            t.position = target;
            t.rotation = Quaternion.Slerp(t.rotation, Quaternion.Euler(0f, kv.Value.Yaw, 0f), posT);
            // Do not reinterpret interpolation as native velocity.
            if (enemy.rb != null) { enemy.rb.velocity = Vector3.zero; enemy.rb.angularVelocity = Vector3.zero; }
        }
    }

    /// <summary>
    /// Client side. Reads the spawn fields, validates them and stores a pending spawn that TrySpawn
    /// tries at once. If that attempt is deferred, RetryPendingSpawns keeps trying until
    /// PendingSpawnLifetimeSeconds pass.
    /// </summary>
    private void HandleEnemySpawn(NetReader reader, Connection from)
    {
        var spawn = new PendingEnemySpawn(
            enemyId:   reader.ReadInt(),
            enemyType: reader.ReadInt(),
            position:  new Vector3(reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat()),
            level:     reader.ReadInt(),
            isBoss:    reader.ReadBool(),
            flag:      reader.ReadInt(),
            expiresAt: Time.unscaledTime + PendingSpawnLifetimeSeconds);
        // A rejected spawn is not tracked, so later health updates and transforms for that id are
        // ignored.
        if (!spawn.IsValid()) { Log.Warn($"[EnemySync] Rejected invalid ENEMY_SPAWN_PACKET id={spawn.EnemyId}, type={spawn.EnemyType}, wave={spawn.Level}, boss={spawn.IsBoss}."); return; }

        Log.Info($"[EnemySync] Received ENEMY_SPAWN_PACKET id={spawn.EnemyId}, type={spawn.EnemyType}, level={spawn.Level}, " +
                 $"boss={spawn.IsBoss}, flag={spawn.Flag}, pos=({spawn.Position.x:0.##},{spawn.Position.y:0.##},{spawn.Position.z:0.##}).");
        if (TryGetLiveClientEnemy(spawn.EnemyId, out _)) return;   // idempotent: duplicate spawn send is a no-op for a live replica

        // Keep retrying until it is ready or expires; duplicate send is a no-op.
        if (_pendingSpawns.ContainsKey(spawn.EnemyId)) return;

        _pendingSpawns[spawn.EnemyId] = spawn;
        TrySpawn(spawn);
    }

    /// <summary>
    /// The id arrives as a string and must parse as an int. Accepted values satisfy 0 ≤ current ≤
    /// max and 0 &lt; max ≤ MaxHealthValue; current 120 with max 100 is rejected.
    /// </summary>
    private void HandleEnemyHealth(NetReader reader, Connection from)
    {
        string hostIdString    = reader.ReadString();
        float currentHealth    = reader.ReadFloat();
        float maxHealth        = reader.ReadFloat();
        if (!int.TryParse(hostIdString, out int hostId) || !IsFinite(currentHealth) || !IsFinite(maxHealth)
            || maxHealth <= 0f || maxHealth > MaxHealthValue || currentHealth < 0f || currentHealth > maxHealth)
        { Log.Warn($"[EnemySync] Rejected invalid ENEMY_HEALTH_UPDATE_PACKET id=\"{hostIdString}\"."); return; }

        if (!TryGetLiveClientEnemy(hostId, out var enemy))
        {
            // Spawn packet hasn't arrived yet; remember the latest values and apply on spawn.
            if (_pendingSpawns.TryGetValue(hostId, out var p))
            {
                // Only the latest values are kept, and TrySpawn applies them once the replica
                // exists.
                p.CurrentHealth = currentHealth;
                p.MaxHealth     = maxHealth;
            }
            else
            {
                Log.Warn($"[EnemySync] Health update references unknown enemy id={hostId}; ignoring.");
            }
            return;
        }

        try
        {
            // Setting the pointer makes ShouldAllowEnemyMutation admit writes to this enemy alone;
            // the finally block clears both, even if a write throws.
            ApplyingNetworkMutation = true; _networkMutationEnemy = enemy.Pointer;
            enemy.maxHp = maxHealth;
            // A zero from the host is kept just above zero; the replica only dies on the host's death packet.
            enemy.hp  = currentHealth == 0f ? Math.Min(maxHealth, 0.001f) : currentHealth;
            // Raises the game's health-change action for this enemy so its subscribers see the
            // network values.
            Enemy.A_HealthChange?.Invoke(enemy);
        }
        finally { ApplyingNetworkMutation = false; _networkMutationEnemy = IntPtr.Zero; }
    }

    /// <summary>
    /// Client side. An element or effect that is not a defined enum value throws before the id is
    /// even parsed, so such a packet changes nothing here.
    /// </summary>
    private void HandleEnemyDeath(NetReader reader, Connection from)
    {
        string hostIdString = reader.ReadString();
        var credit = DeathCredit.Read(reader);
        if (!Enum.IsDefined(typeof(EElement), credit.Element) || !Enum.IsDefined(typeof(EDamageEffect), credit.Effect))
            throw new ArgumentException("Unknown native death element/effect.");
        if (!int.TryParse(hostIdString, out int hostId)) { Log.Warn($"[EnemySync] Rejected invalid ENEMY_DEATH_PACKET id=\"{hostIdString}\"."); return; }

        // Always clear the registry entry, even if the GameObject is already gone.
        _pendingSpawns.Remove(hostId);
        // Dropping the pending spawn and the position history first means a death for an enemy
        // that has not spawned yet still cancels its spawn.
        _clientEnemyTargets.Remove(hostId);

        // Without a replica there is nothing to kill.
        if (!TryGetLiveClientEnemy(hostId, out var enemy)) return;

        // Both maps are cleared before EnemyDied, so later packets and local lookups for this id
        // find nothing.
        _clientEnemies.Remove(hostId);
        _clientEnemyHostIdByHash.Remove(enemy.GetHashCode());

        // Apply kill through the normal native death path, with the actual host damage type packed on the packet.
        try
        {
            ApplyingNetworkMutation = true; _networkMutationEnemy = enemy.Pointer;
            var details = credit.Details;
            // The container copies the host's killing hit, so the native death path sees the same
            // damage, crit, element, effect and source.
            var synthetic = new DamageContainer(credit.ProcCoefficient, details.Source)
            {
                damage = credit.Damage,
                crit = credit.Critical,
                element = (EElement)credit.Element,
                damageEffect = (EDamageEffect)credit.Effect,
                direction = new Vector3(details.X, details.Y, details.Z),
                knockback = details.Knockback,
                isExecute = details.Execute,
                canProcJoe = details.CanProcJoe,
                flags = (DcFlags)details.Flags,
                damageBlockedByArmor = details.BlockedByArmor,
                enemy = enemy
            };
            // Bot runs log when the native kill counter did not move.
            bool botDriving = Control.BotMovementControl.Enabled;
            // State before the call, used only in the diagnostic warning below.
            bool kwAlready = enemy.deathFunctionCalled, kwDying = enemy.isDyingNextFrame, kwActive = enemy.gameObject.activeInHierarchy;
            int kwBefore = botDriving ? Il2CppAssets.Scripts.Saves___Serialization.Progression.Stats.RunStats.GetStat(
                Il2CppAssets.Scripts.Saves___Serialization.Progression.Stats.EMyStat.TotalKills) : 0;
            enemy.EnemyDied(synthetic);
            if (botDriving && Il2CppAssets.Scripts.Saves___Serialization.Progression.Stats.RunStats.GetStat(
                    Il2CppAssets.Scripts.Saves___Serialization.Progression.Stats.EMyStat.TotalKills) == kwBefore)
                Log.Warn($"[DeathCreditProbe] No native kill increment id={hostId} alreadyCalled={kwAlready} dying={kwDying} active={kwActive} source={details.Source}.");
            // Diagnostic record of the credit just applied.
            LastSharedDeathCredit = new { hostId, source = details.Source, crit = credit.Critical, execute = details.Execute, element = credit.Element, flags = details.Flags };
        }
        finally { ApplyingNetworkMutation = false; _networkMutationEnemy = IntPtr.Zero; }
        Log.Info($"[EnemySync] Applied host death for enemy id={hostId}.");
    }

    // --- Host side: client-originated damage --------------------------------------------------------------

    /// Client → Host: a remote client hit an enemy. Find it, build a DamageContainer, and route the damage through
    /// the enemy's DamageExternal so all native side effects (popup numbers, blood effects, knockback) run.
    private void HandleEnemyDamageRequest(NetReader reader, Connection from)
    {
        // Fields are read in the argument order of the EnemyDamageRequestPacket that
        // RequestNetworkDamage builds: id as a string, amount, crit, element, effect, proc
        // coefficient, then details.
        string hostIdString   = reader.ReadString();
        float amount          = reader.ReadFloat();
        bool crit             = reader.ReadBool();
        int element           = reader.ReadInt();
        int effect            = reader.ReadInt();
        float procCoefficient = reader.ReadFloat();
        var details           = DamageDetails.Read(reader);

        // The host must be in a ready run and the sender must be a known player whose game has
        // loaded; a uuid of 0 is treated as no player.
        var sender = ModuleHost.Session.LocalGameplayReady && from.PlayerUuid != 0 && ModuleHost.Session.IsPlayerGameLoaded(from.PlayerUuid)
            ? ModuleHost.Session.GetPlayer(from.PlayerUuid) : null;
        if (sender == null || sender.IsDead)
        {
            Log.Warn($"[EnemySync] ENEMY_DAMAGE_PACKET from connId={from.Id} uuid={from.PlayerUuid} rejected: " +
                     "host is not in a live run, or sender has not completed GAME_LOADED yet.");
            return;
        }

        // DamageRequestValidation parses the id and checks the amount; both must pass before any
        // enemy is looked up.
        if (!DamageRequestValidation.TryParse(hostIdString, amount, out int hostId))
        { Log.Warn($"[EnemySync] Rejected invalid ENEMY_DAMAGE_PACKET id=\"{hostIdString}\" amount={amount} from uuid={from.PlayerUuid}."); return; }

        // Metadata must pass the range checks and be defined enum values, and flags may only hold
        // bits defined on DcFlags.
        if (!DamageRequestValidation.IsValidMetadata(element, effect, procCoefficient)
            || !Enum.IsDefined(typeof(EElement), element) || !Enum.IsDefined(typeof(EDamageEffect), effect)
            || !KnownDamageFlags(details.Flags))
        {
            Log.Warn($"[EnemySync] Rejected ENEMY_DAMAGE_PACKET with invalid metadata " +
                     $"element={element} effect={effect} proc={procCoefficient} from uuid={from.PlayerUuid}.");
            return;
        }

        // The enemy must be tracked and live, so damage for an enemy that died in the meantime is
        // dropped.
        if (!_hostEnemies.TryGetValue(hostId, out var enemy) || !IsLive(enemy))
        { Log.Warn($"[EnemySync] ENEMY_DAMAGE_PACKET from uuid={from.PlayerUuid} references unknown/dead enemy id={hostId}; ignoring."); return; }

        // An empty source becomes "network".
        var dc = new DamageContainer(procCoefficient, string.IsNullOrEmpty(details.Source) ? "network" : details.Source)
        {
            damage = amount,
            crit = crit,
            element = (EElement)element,
            damageEffect = (EDamageEffect)effect,
            direction = new Vector3(details.X, details.Y, details.Z),
            knockback = details.Knockback,
            isExecute = details.Execute,
            canProcJoe = details.CanProcJoe,
            flags = (DcFlags)details.Flags,
            damageBlockedByArmor = details.BlockedByArmor,
            enemy = enemy
        };
        // Health, position and velocity are captured before DamageExternal so LastRemoteHit can
        // show the change the hit caused.
        float previousHealth = enemy.hp;
        Vector3 position = enemy.transform.position;
        Vector3 velocity = enemy.rb != null ? enemy.rb.velocity : Vector3.zero;
        enemy.DamageExternal(dc);
        _lastRemoteEnemy = enemy;
        // removed tells whether the hit took the enemy out of _hostEnemies, which in this class
        // happens through BroadcastHostDeath or BroadcastHostDespawn.
        LastRemoteHit = new
        {
            uuid = from.PlayerUuid, hostId, hpBefore = previousHealth, hpAfter = enemy.hp,
            pos = new[] { position.x, position.y, position.z }, vel = new[] { velocity.x, velocity.y, velocity.z },
            execute = dc.isExecute, knockback = dc.knockback,
            dir = new[] { dc.direction.x, dc.direction.y, dc.direction.z }, source = dc.damageSource,
            canProcJoe = dc.canProcJoe, flags = (int)dc.flags, blockedByArmor = dc.damageBlockedByArmor,
            enemyBound = dc.enemy != null && dc.enemy.Pointer == enemy.Pointer, removed = !_hostEnemies.ContainsKey(hostId)
        };
        Log.Info($"[EnemySync] Applied network damage id={hostId} amount={amount:0.##} crit={crit} from uuid={from.PlayerUuid}; " +
                 $"hp now {enemy.hp:0.##}/{enemy.maxHp:0.##}.");
    }

    /// Client side: report damage dealt to a replica to the host, once per container per frame.
    internal void RequestNetworkDamage(Enemy enemy, DamageContainer dc)
    {
        // Only a client in session reports damage, and only while the local player is a living
        // participant who is not downed. Zero, negative or non-finite damage is not sent.
        if (Net.Net.IsHost || !Net.Net.InSession || enemy == null || dc == null) return;
        if (PlayerState.PlayerStateSyncModule.LocalIsDowned) return;
        var local = ModuleHost.Session.GetPlayer(ModuleHost.Session.LocalUuid);
        if (local == null || !local.IsParticipant || local.IsDead) return;
        if (!IsFinite(dc.damage) || dc.damage <= 0f) return;

        // An enemy with no host id exists only locally, so the host has nothing to damage.
        if (!_clientEnemyHostIdByHash.TryGetValue(enemy.GetHashCode(), out int hostId))
        {
            Log.Warn("[EnemySync] Blocked local damage on an enemy with no known host id; nothing to report.");
            return;
        }
        // The dedup key is the host id plus the container's native pointer, and Tick clears it
        // every frame.
        if (_hitDedup.IsDuplicate(hostId, dc.Pointer)) return;

        var details = new DamageDetails
        {
            X = dc.direction.x, Y = dc.direction.y, Z = dc.direction.z, Knockback = dc.knockback,
            Execute = dc.isExecute, CanProcJoe = dc.canProcJoe, Flags = (int)dc.flags,
            BlockedByArmor = dc.damageBlockedByArmor, Source = dc.damageSource ?? "network"
        };
        // Damage is only requested here; the host applies it, and the resulting health returns
        // through health updates.
        Net.Net.SendToHost(new EnemyDamageRequestPacket(hostId, dc.damage, dc.crit, (int)dc.element, (int)dc.damageEffect, dc.procCoefficient, details));
    }

    public object LastRemoteHit { get; private set; }

    // A client replica is only released by the game while host authority applies to it.
    internal bool ShouldAllowReplicaRelease(Enemy enemy)
    {
        // Returns false only for a registered replica on a ready client while no network write
        // targets it. Releases from HandleEnemyDespawn pass because the maps are cleared first,
        // and releases in ClearRunState on session end pass because the client is then out of
        // session.
        if (ModuleHost.Session.LocalGameplayReady && Net.Net.InSession && !Net.Net.IsHost && enemy != null
            && !ShouldAllowEnemyMutation(enemy) && _clientEnemyHostIdByHash.TryGetValue(enemy.GetHashCode(), out int replicaId))
        {
            if (Control.BotMovementControl.Enabled) Log.Info($"[EnemySync] Blocked local replica release id={replicaId}; waiting for authority.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Host only. Tells clients to drop an enemy that leaves without dying; with deathAlreadyCalled
    /// set, the death packet covers it instead. Removal from _hostEnemies also ensures the packet
    /// is sent at most once.
    /// </summary>
    internal void BroadcastHostDespawn(Enemy enemy, bool deathAlreadyCalled)
    {
        if (!Net.Net.IsHost || !Net.Net.InSession || !ModuleHost.Session.LocalGameplayReady || enemy == null || deathAlreadyCalled) return;
        int id = enemy.GetHashCode();
        if (!_hostEnemies.Remove(id)) return;

        SendToLoadedClients(new EnemyDespawnPacket(id));
    }

    private void HandleEnemyDespawn(NetReader reader, Connection from)
    {
        int id = reader.ReadInt();
        // A zero id or trailing bytes throw instead of being logged.
        if (id == 0 || reader.Remaining != 0) throw new ArgumentException("Invalid native despawn payload");
        _pendingSpawns.Remove(id);
        _clientEnemyTargets.Remove(id);
        if (!TryGetLiveClientEnemy(id, out var e)) return;
        _clientEnemies.Remove(id);
        _clientEnemyHostIdByHash.Remove(e.GetHashCode());
        // Both maps are already cleared, so ShouldAllowReplicaRelease finds no host id and lets
        // this release through.
        e.ReleaseToPool();
    }

    /// <summary>
    /// Bot test fixture. The id table is _hostEnemies on the host and _clientEnemies on a client.
    /// Throws unless a bot run is ready and the id names a live non-boss enemy.
    /// </summary>
    internal object ReleaseForAcceptance(int hostId)
    {
        var families = Net.Net.IsHost ? _hostEnemies : _clientEnemies;
        if (!Control.BotMovementControl.Enabled || !ModuleHost.Session.LocalGameplayReady
            || !families.TryGetValue(hostId, out var e) || !IsLive(e) || e.IsBoss())
            throw new InvalidOperationException("Fixture requires a living native ordinary enemy on a ready bot peer");
        e.ReleaseToPool();
        // On the host, released means the id left the table; on a client, that the object is no
        // longer active.
        return new { hostId, released = Net.Net.IsHost ? !_hostEnemies.ContainsKey(hostId) : !e.gameObject.activeInHierarchy };
    }

    // Bot fixture: lines up ordinary host enemies in front of an anchor and parks the rest behind it.
    internal object PrepareVisualTargets(Vector3 anchor, Vector3 forward, bool kills)
    {
        // Throws unless bots are enabled on a ready host outside the final boss stage.
        if (!Control.BotMovementControl.Enabled || !Net.Net.IsHost || !ModuleHost.Session.LocalGameplayReady || MapController.IsFinalBossStage())
            throw new InvalidOperationException("Visual target staging requires an ordinary ready bot host.");
        // forward.y is not checked because the next line zeroes it.
        foreach (float c in new[] { anchor.x, anchor.y, anchor.z, forward.x, forward.z })
            if (!IsFinite(c) || Math.Abs(c) > MaxWorldCoordinateMagnitude) throw new ArgumentException("Invalid staging coordinate");
        // The heading is flattened, and one with a horizontal length below 0.1 (squared length
        // under 0.01) is rejected.
        forward.y = 0; if (forward.sqrMagnitude < .01f) throw new ArgumentException("Invalid staging heading");
        forward.Normalize(); var lateral = Vector3.Cross(Vector3.up, forward);
        var targets = new List<Enemy>();
        foreach (var kv in _hostEnemies) if (IsLive(kv.Value) && !kv.Value.IsBoss()) targets.Add(kv.Value);
        // Sorted by distance to the anchor, so the nearest enemies are the ones staged in front.
        targets.Sort((a, b)=> (a.transform.position-anchor).sqrMagnitude.CompareTo((b.transform.position-anchor).sqrMagnitude));
        int near = Math.Min(kills ? 12 : 1, targets.Count);
        for (int i=0;i<targets.Count;i++)
        {
            var e = targets[i]; e.Freeze();
            // Staged enemies form rows of 4 with 2 units between them: with kills, index 5 sits 3
            // + 1·1.5 = 4.5 ahead and (1 - 1.5)·2 = -1 to the side. Parked enemies form rows of 8,
            // starting 45 units behind and 2 further per row.
            var p = i < near ? anchor + forward*((kills?3:8)+(i/4)*(kills?1.5f:2f))+lateral*((i%4-1.5f)*2f)
                             : anchor - forward*(45 + (i/8)*2) + lateral*((i%8-3.5f)*2f);
            // Rigidbodies become kinematic so physics does not move enemies off their spots;
            // velocity is written only while the body is still dynamic.
            e.transform.position=p; if (e.rb!=null) { if(!e.rb.isKinematic) e.rb.velocity=Vector3.zero; e.rb.isKinematic=true; e.rb.position=p; }
            // Staged enemies get 5 hp for kill tests or 1,000,000 as durable targets, then the new
            // health is broadcast so clients match.
            if (i<near) { e.maxHp = kills?5:1_000_000; e.hp=e.maxHp; BroadcastHostHealth(e); }
        }
        return new { staged = near, parked = targets.Count-near, kind = kills ? "native on-kill targets" : "durable native visual target" };
    }
    /// <summary>
    /// Returns null unless the last remotely hit enemy is still live and has a rigidbody.
    /// </summary>
    public object DescribeRemoteHitMotion()
    {
        var e = _lastRemoteEnemy;
        if (!IsLive(e) || e.rb == null) return null;
        var p = e.transform.position; var v = e.rb.velocity;
        return new { p = new[]{p.x,p.y,p.z}, v = new[]{v.x,v.y,v.z} };
    }
    /// <summary>
    /// Builds the union of every defined DcFlags value and accepts flags with no other bit set; if
    /// only 1 and 2 were defined, 3 would pass and 4 would fail.
    /// </summary>
    private static bool KnownDamageFlags(int flags)
    {
        int known = 0; foreach (object v in Enum.GetValues(typeof(DcFlags))) known |= Convert.ToInt32(v);
        return (flags & ~known) == 0;
    }

    /// <summary>
    /// Bot fixture that applies a local hit through DamageExternal: 1 damage, or hp + 1 as an
    /// execute. Throws unless the id names a live non-boss enemy on a ready bot peer.
    /// </summary>
    internal object ClientHitForAcceptance(int hostId, bool execute, bool critical = false)
    {
        var families = Net.Net.IsHost ? _hostEnemies : _clientEnemies;
        if (!Control.BotMovementControl.Enabled || !ModuleHost.Session.LocalGameplayReady
            || !families.TryGetValue(hostId, out var enemy) || !IsLive(enemy) || enemy.IsBoss())
            throw new InvalidOperationException("Fixture requires a living ordinary enemy on a ready bot peer.");
        var dc = new DamageContainer(0f, execute?"Dexecutioner":"Sword")
        {
            damage = execute ? enemy.hp + 1f : 1f, isExecute = execute, crit = critical,
            direction = Vector3.right, knockback = 23f, canProcJoe = false, flags = (DcFlags)1, enemy = enemy
        };
        enemy.DamageExternal(dc);
        return new { applied = true, hostId, execute };
    }

    // Bot fixture: marks a client replica as dying next frame.
    internal object MarkReplicaDyingForAcceptance(int hostId)
    {
        // Throws unless this is a bot client holding a non-boss replica under that id.
        if (!Control.BotMovementControl.Enabled || Net.Net.IsHost || !_clientEnemies.TryGetValue(hostId, out var enemy)
            || enemy == null || enemy.IsBoss()) throw new InvalidOperationException("Fixture requires a native ordinary replica on a bot client");
        enemy.isDyingNextFrame = true;
        return new { hostId, dying = enemy.IsDeadOrDyingNextFrame(), deathFunctionCalled = enemy.deathFunctionCalled };
    }

    // --- Helpers ---------------------------------------------------------------------------------------------

    private void RetryPendingSpawns()
    {
        // Client only. Iterates a copy because expired and successful spawns are removed during
        // the loop.
        if (_pendingSpawns.Count == 0 || Net.Net.IsHost) return;

        float now = Time.unscaledTime;
        foreach (var spawn in new List<PendingEnemySpawn>(_pendingSpawns.Values))
        {
            // Example: a spawn received at 3 s expires at 13 s and is dropped on the first tick
            // after that.
            if (now > spawn.ExpiresAt)
            {
                _pendingSpawns.Remove(spawn.EnemyId);
                Log.Warn($"[EnemySync] Timed out waiting to spawn enemy id={spawn.EnemyId}, type={spawn.EnemyType}, wave={spawn.Level}, boss={spawn.IsBoss}.");
                continue;
            }

            TrySpawn(spawn);
        }
    }

    /// <summary>
    /// Returns unless this is a client and the spawn is still pending, so a retry after a success
    /// or an expiry does nothing.
    /// </summary>
    private void TrySpawn(PendingEnemySpawn spawn)
    {
        if (Net.Net.IsHost || !_pendingSpawns.ContainsKey(spawn.EnemyId)) return;

        // Native spawn needs valid local gameplay plus the matching catalog
        // entry. A failure is deferred and retried.
        if (!ModuleHost.Session.LocalGameplayReady)
        {
            NoteBlocked(spawn, "local gameplay not ready");
            return;
        }

        // A missing type forces a catalog scan, so the next retry can find data loaded since the
        // last scan.
        if (!_enemyData.TryGetValue(spawn.EnemyType, out var data) || data == null)
        {
            NoteBlocked(spawn, $"no EnemyData for type={spawn.EnemyType} (cache has {_enemyData.Count} entries)");
            ScanEnemyData(force: true);
            return;
        }

        if (EnemyManager.Instance == null)
        {
            NoteBlocked(spawn, "EnemyManager.Instance is null");
            return;
        }

        try
        {
            // Use the sent flag when it is a known native flag; otherwise fall back to the boss bit.
            var flag = (EEnemyFlag)(Enum.IsDefined(typeof(EEnemyFlag), spawn.Flag) ? spawn.Flag : (spawn.IsBoss ? 2 : 0));
            // The spawn gate is open only around SpawnEnemy, and the finally block closes it even
            // if the call throws.
            AllowNetworkSpawn = true;
            var enemy = EnemyManager.Instance.SpawnEnemy(data, spawn.Position, spawn.Level, false, flag, true, 1f);
            if (enemy == null)
            {
                NoteBlocked(spawn, "EnemyManager.SpawnEnemy returned null (game rejected the spawn)");
                return;
            }

            // The replica is registered in both directions, and with the boss registry, before it
            // is configured.
            _clientEnemies[spawn.EnemyId] = enemy;
            _clientEnemyHostIdByHash[enemy.GetHashCode()] = spawn.EnemyId;
            ModuleHost.RunState.RegisterReplicatedBoss(enemy);
            _pendingSpawns.Remove(spawn.EnemyId);

            // The replica is frozen and its special attacks disabled; InterpolateClientEnemies
            // then drives its position from host samples.
            enemy.Freeze();
            // Resume the replica's animation only while the game clock runs.
            if (!MyTime.paused && MyTime.timeScale > 0f && enemy.animatedMesh != null) enemy.animatedMesh.UnPause();
            enemy.DisableSpecialAttacks(); // a client replica must not run its own special attacks.

            // Health received while the spawn was pending goes through the same mutation gate as
            // HandleEnemyHealth, and a zero is kept just above zero.
            if (spawn.CurrentHealth.HasValue)
            {
                ApplyingNetworkMutation = true; _networkMutationEnemy = enemy.Pointer;
                try { enemy.maxHp = spawn.MaxHealth; enemy.hp = spawn.CurrentHealth.Value == 0f ? Math.Min(spawn.MaxHealth, 0.001f) : spawn.CurrentHealth.Value; Il2CppAssets.Scripts.Actors.Enemies.Enemy.A_HealthChange?.Invoke(enemy); }
                finally { ApplyingNetworkMutation = false; _networkMutationEnemy = IntPtr.Zero; }
            }
            // Seeds a timeline at the spawned position when no batch arrived earlier, so
            // interpolation has a first sample.
            if (!_clientEnemyTargets.ContainsKey(spawn.EnemyId)) _clientEnemyTargets[spawn.EnemyId] = new EnemyTransformTarget(enemy.transform.position, enemy.transform.eulerAngles.y);

            // The renderer counts only feed the log line below.
            var renderers = enemy.GetComponentsInChildren<Renderer>(true);
            int renderersTotal = renderers.Length;
            int renderersVisible = 0;
            foreach (var r in renderers)
            {
                if (r != null && r.enabled && r.gameObject.activeInHierarchy) renderersVisible++;
            }

            Log.Info($"[EnemySync] Spawned host enemy id={spawn.EnemyId}, type={spawn.EnemyType}, level={spawn.Level}, " +
                     $"activeSelf={enemy.gameObject.activeSelf}, activeInHierarchy={enemy.gameObject.activeInHierarchy}, " +
                     $"renderers={renderersVisible}/{renderersTotal}, hp={enemy.hp:0.##}/{enemy.maxHp:0.##}, " +
                     $"actualPos=({enemy.transform.position.x:0.##},{enemy.transform.position.y:0.##},{enemy.transform.position.z:0.##}).");
        }
        catch (Exception ex)
        {
            Log.Warn($"[EnemySync] Spawn attempt failed for id={spawn.EnemyId}, type={spawn.EnemyType}; will retry: {ex.Message}");
        }
        finally
        {
            AllowNetworkSpawn = false;
        }
    }

    private static void NoteBlocked(PendingEnemySpawn spawn, string reason)
    {
        if (spawn.LastReason == reason) return; // don't spam; only log on reason transitions
        spawn.LastReason = reason;
        Log.Info($"[EnemySync] Deferring spawn id={spawn.EnemyId}, type={spawn.EnemyType}: {reason}. Will retry until it succeeds or times out.");
    }

    // FindObjectsOfTypeAll snapshots all objects each call; scan on demand plus a slow cadence so new catalog data is not missed.
    private void ScanEnemyData(bool force = false)
    {
        // Forced scans ignore the cadence but still push the next scheduled scan back.
        float now = Time.unscaledTime;
        if (!force && now < _nextCacheScanTime) return;
        // The next slot is set before scanning, so even a scan that throws is not repeated for a
        // second unless forced.
        _nextCacheScanTime = now + CacheScanIntervalSeconds;

        try
        {
            foreach (var ed in Resources.FindObjectsOfTypeAll<EnemyData>())
            {
                if (ed == null) continue;
                _enemyData[(int)ed.enemyName] = ed;   // last entry wins; catalog is normally unique per enemyName
            }
        }
        catch (Exception ex)
        {
            Log.Warn("[EnemySync] EnemyData scan failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Success only means the stored reference is not null. Null entries are removed so the map
    /// does not keep stale ids.
    /// </summary>
    private bool TryGetLiveClientEnemy(int enemyId, out Enemy enemy)
    {
        if (_clientEnemies.TryGetValue(enemyId, out enemy) && enemy != null) return true;
        _clientEnemies.Remove(enemyId);
        enemy = null;
        return false;
    }

    /// <summary>
    /// Wipes every per-run table for both roles and closes both gates. Replicas go back to the pool
    /// only when asked, and only those not already dead or dying; every other reference is simply
    /// forgotten.
    /// </summary>
    private void ClearRunState(bool releaseClientEnemies)
    {
        if (releaseClientEnemies)
        {
            foreach (var enemy in _clientEnemies.Values)
            {
                try { if (enemy != null && !enemy.IsDeadOrDyingNextFrame()) enemy.ReleaseToPool(); }
                catch { /* native race during a scene transition */ }
            }
        }
        _clientEnemies.Clear();
        _clientEnemyHostIdByHash.Clear();
        _clientEnemyTargets.Clear();
        _sentTransforms.Clear();
        _enemyHydration.Clear();
        LastTransformEntriesSent = LastTransformPacketsSent = 0;
        _proxyDamageReadyTime.Clear();
        _hitDedup.Clear();
        _pendingSpawns.Clear();
        _hostEnemies.Clear();
        AllowNetworkSpawn = false;
        ApplyingNetworkMutation = false;
    }

    /// <summary>
    /// Client only, at session start: returns each live enemy in the scene to the pool before any
    /// replicas exist, so only host-announced enemies remain afterwards.
    /// </summary>
    private static void ReleasePreJoinEnemies()
    {
        ApplyingNetworkMutation = true;
        try
        {
            int released = 0;
            // Enemies the client spawned before joining are returned to the pool.
            foreach (var enemy in UnityEngine.Object.FindObjectsOfType<Enemy>())
            {
                if (!IsLive(enemy)) continue;
                enemy.ReleaseToPool();
                released++;
            }
            if (released > 0) Log.Info($"[EnemySync] Released {released} pre-join local enemies.");
        }
        finally { ApplyingNetworkMutation = false; _networkMutationEnemy = IntPtr.Zero; }
    }

    /// <summary>
    /// The game spawns freely outside a session or on the host; a client in session spawns only
    /// inside TrySpawn's window.
    /// </summary>
    internal static bool ShouldAllowGameSpawn() => AllowNetworkSpawn || !Net.Net.InSession || Net.Net.IsHost;
    /// <summary>
    /// The same rule for enemy writes, plus the single enemy a network write currently targets.
    /// </summary>
    internal static bool ShouldAllowEnemyMutation(Enemy enemy) =>
        AllowNetworkSpawn || !Net.Net.InSession || Net.Net.IsHost
        || (ApplyingNetworkMutation && enemy != null && enemy.Pointer == _networkMutationEnemy);

    // Host: announce a natively spawned enemy to loaded clients.
    internal void BroadcastHostSpawn(EnemyData data, Enemy enemy, Vector3 position, int level, EEnemyFlag flag)
    {
        // Host only, in a ready run, with both the data and the enemy present.
        if (!Net.Net.InSession || !ModuleHost.Session.LocalGameplayReady || !Net.Net.IsHost || data == null || enemy == null) return;
        // The hash code is the network id, and a second announcement of the same enemy is ignored.
        int id = enemy.GetHashCode();
        if (_hostEnemies.ContainsKey(id)) return;   // already announced; idempotent
        _hostEnemies[id] = enemy;
        SendToLoadedClients(new EnemySpawnPacket(id, (int)data.enemyName, position, level, enemy.IsBoss(), (int)flag));
        // Health follows straight after the spawn so clients start with the host's values.
        BroadcastHostHealth(enemy);
    }

    // Diagnostics: live bosses and the boss health popups currently shown.
    internal object DescribeBossHealth()
    {
        // Boss list from the role's own table; the host reads _hostEnemies, a client reads
        // _clientEnemies.
        var bosses = new List<object>();
        var families = Net.Net.IsHost ? _hostEnemies : _clientEnemies;
        foreach (var kv in families)
        {
            var e = kv.Value;
            if (!IsLive(e) || !e.IsBoss()) continue;
            var p = e.transform.position;
            bosses.Add(new { hostId = kv.Key, ptr = e.Pointer.ToInt64(),
                enemyName = e.enemyData != null ? e.enemyData.enemyName.ToString() : e.name, hp = e.hp, maxHp = e.maxHp, pos = new float[] { p.x, p.y, p.z } });
        }
        var popups = new List<object>();
        // Popups are found in the scene. The host id is the hash on the host and the reverse
        // lookup on a client, and stays 0 when unknown.
        var found = UnityEngine.Object.FindObjectsOfType<Il2Cpp.TargetOfInterestPrefab>();
        foreach (var f in found)
        {
            if (f == null || !f.gameObject.activeInHierarchy || f.enemy == null) continue;
            var enemy = f.enemy;
            int hostId = 0;
            if (Net.Net.IsHost) hostId = enemy.GetHashCode();
            else _clientEnemyHostIdByHash.TryGetValue(enemy.GetHashCode(), out hostId);
            popups.Add(new {
                hostId,
                enemyPtr = enemy.Pointer.ToInt64(),
                hp = enemy.hp,
                maxHp = enemy.maxHp,
                text = f.t_hp != null ? f.t_hp.text : null,
                nameText = f.t_name != null ? f.t_name.text : null
            });
        }
        return new { bosses, popups };
    }

    /// <summary>
    /// Bot fixture. The amount must be positive, finite and below current hp, so the boss survives:
    /// at 500 hp, 499.9 passes and 500 fails.
    /// </summary>
    internal object DamageBossForAcceptance(int hostId, float amount)
    {
        if (!Control.BotMovementControl.Enabled || !Net.Net.IsHost || !ModuleHost.Session.LocalGameplayReady)
            throw new InvalidOperationException("Native boss damage fixture requires a ready -multibonk-bots host.");
        if (!_hostEnemies.TryGetValue(hostId, out var enemy) || !IsLive(enemy) || !enemy.IsBoss() || !IsFinite(amount) || amount <= 0f || amount >= enemy.hp)
            throw new ArgumentException("Fixture requires a live boss and finite nonlethal amount.");
        float before = enemy.hp;
        enemy.DamageExternal(new DamageContainer(0f, "native-health-acceptance") { damage = amount });
        return new { hostId, before, after = enemy.hp, maxHp = enemy.maxHp };
    }

    // Host: per-enemy health broadcast, keyed by the enemy's hash as its host id.
    internal void BroadcastHostHealth(Enemy enemy)
    {
        // Host only, in a ready run.
        if (!Net.Net.InSession || !ModuleHost.Session.LocalGameplayReady || !Net.Net.IsHost || enemy == null) return;
        int id = enemy.GetHashCode();
        if (!_hostEnemies.ContainsKey(id)) return;   // only tracked host enemies are broadcast
        // Non-finite health is not sent; the client would reject it anyway.
        if (!IsFinite(enemy.hp) || !IsFinite(enemy.maxHp)) return;

        SendToLoadedClients(new EnemyHealthUpdatePacket(id, enemy.hp, enemy.maxHp));
    }
    // ------------------------------------------------------------------------------------------------

    // --- Shared native death attribution ------------------------------------------------------
    public object LastSharedDeathCredit { get; private set; }
    /// <summary>
    /// A null container gives a default credit. Validate runs in either case, and any exception
    /// goes to the callers, which catch it.
    /// </summary>
    private static DeathCredit NativeCredit(DamageContainer dc)
    {
        var c = new DeathCredit();
        if (dc != null) c = new DeathCredit {
            Damage = dc.damage, Critical = dc.crit, Element = (int)dc.element, Effect = (int)dc.damageEffect,
            ProcCoefficient = dc.procCoefficient,
            Details = new DamageDetails {
                X = dc.direction.x, Y = dc.direction.y, Z = dc.direction.z, Knockback = dc.knockback,
                Execute = dc.isExecute, CanProcJoe = dc.canProcJoe, Flags = (int)dc.flags,
                BlockedByArmor = dc.damageBlockedByArmor, Source = dc.damageSource ?? "Unknown"
            }
        };
        c.Validate();
        return c;
    }

    /// Host: share a native damage credit so clients' stats count the host's hits.
    internal void ShareNativeDamage(DamageContainer dc)
    {
        // Host only. Each credit takes the next serial so clients can drop repeats and reordering;
        // any failure is only logged and the native hit is untouched.
        if (!Net.Net.InSession || !Net.Net.IsHost || !ModuleHost.Session.LocalGameplayReady || dc == null) return;
        try
        {
            var credit = NativeCredit(dc);
            checked { _sharedDamageSerial++; }
            var data = new SharedDamageCredit { Sequence = _sharedDamageSerial, Hit = credit };
            SendToLoadedClients(new SharedDamageCreditPacket(data));
        }
        catch (Exception ex) { Log.Warn("[EnemySync] Could not share native damage credit: " + ex.Message); }
    }

    /// <summary>
    /// Client side. Feeds the host's hit into run and track statistics with no enemy attached, only
    /// for a participant in a ready run and only for a sequence number the filter accepts.
    /// </summary>
    private void HandleSharedDamageCredit(NetReader reader, Connection from)
    {
        var packet = SharedDamageCredit.Read(reader);
        if (!ModuleHost.Session.LocalGameplayReady || ModuleHost.Session.GetPlayer(ModuleHost.Session.LocalUuid)?.IsParticipant != true || !_sharedDamageSequence.TryAccept(packet.Sequence)) return; // ignore spectators and duplicate or reordered delivery
        var c = packet.Hit; var details = c.Details;
        // Only the fields passed to the stat calls are copied; direction, element and knockback
        // are left out.
        var synthetic = new DamageContainer(c.ProcCoefficient, details.Source) {
            damage = c.Damage, crit = c.Critical, isExecute = details.Execute, flags = (DcFlags)details.Flags
        };
        Il2CppAssets.Scripts.Saves___Serialization.Progression.Stats.TrackStats.OnEnemyDamage(null, synthetic);
        Il2CppAssets.Scripts.Saves___Serialization.Progression.Stats.RunStats.OnEnemyDamaged(null, synthetic);
    }

    /// <summary>
    /// Host only. Removal from _hostEnemies ensures the packet goes out at most once, and a later
    /// despawn for the same enemy then sends nothing. Invalid metadata falls back to a neutral
    /// credit instead of dropping the death.
    /// </summary>
    internal void BroadcastHostDeath(Enemy enemy, DamageContainer dc = null)
    {
        if (!Net.Net.InSession || !ModuleHost.Session.LocalGameplayReady || !Net.Net.IsHost || enemy == null) return;
        int id = enemy.GetHashCode();
        if (!_hostEnemies.Remove(id)) return;
        DeathCredit credit;
        try { credit = NativeCredit(dc); }
        catch (ArgumentException ex)
        { Log.Warn("[EnemySync] Native death metadata invalid; preserving death with neutral credit: " + ex.Message); credit = new DeathCredit(); }
        LastSharedDeathCredit = new { hostId = id, source = credit.Details.Source, crit = credit.Critical, execute = credit.Details.Execute, element = credit.Element, flags = credit.Details.Flags };
        SendToLoadedClients(new EnemyDeathPacket(id, credit));
    }

    // --- Per-peer enemy hydration --------------------------------------------------------
    // A peer that finishes loading mid-run never saw earlier spawn/health broadcasts. On GAME_LOADED
    // the host queues a snapshot of its tracked enemies; later changes arrive through live broadcasts.

    private void HandlePlayerGameLoaded(Multibonk.Modules.Session.LobbyPlayer player)
    {
        // Rediscovers enemies first, so the snapshot also holds ones never announced through
        // BroadcastHostSpawn; a repeated load replaces the queue.
        if (!Net.Net.IsHost || player?.Connection == null) return;
        DiscoverExistingHostEnemies();
        _enemyHydration[player.Uuid] = new Queue<int>(_hostEnemies.Keys);
    }
    
    /// <summary>
    /// Host only, once per tick. Iterates a copy of the keys because finished or disconnected
    /// recipients are removed during the loop.
    /// </summary>
    private void TickEnemyHydration()
    {
        // Per-recipient queue with a bounded budget per tick; an entry is only dequeued once its spawn was sent.
        foreach (var uuid in new List<ushort>(_enemyHydration.Keys))
        {
            var recipient = ModuleHost.Session.GetPlayer(uuid);
            if (recipient?.Connection is null || !recipient.Connection.IsConnected || !ModuleHost.Session.IsPlayerGameLoaded(uuid))
            { _enemyHydration.Remove(uuid); continue; }
            // A recipient with more than 128 queued sends is skipped this tick so its backlog can
            // drain.
            if (recipient.Connection.PendingSendCount > 128)
                continue;
            var ids = _enemyHydration[uuid]; int attempts = 0;
            // At most 8 ids per recipient per tick, dead ones included; 30 queued enemies take at
            // least 4 ticks.
            while (attempts < 8 && ids.Count > 0)
            {
                int id = ids.Peek();
                // Enemies that died or left the table since the snapshot are dropped without a
                // packet.
                if (!_hostEnemies.TryGetValue(id, out var e) || !IsLive(e) || e.enemyData == null) { ids.Dequeue(); attempts++; continue; }
                // A failed spawn send stops this recipient's batch and leaves the id at the head
                // for the next tick. The health send's result is not checked.
                if (!Net.Net.Send(recipient.Connection, new EnemySpawnPacket(id,
                    (int)e.enemyData.enemyName, e.transform.position, e.waveNumber, e.IsBoss(), (int)GetEnemyFlag(e)))) break;
                Net.Net.Send(recipient.Connection, new EnemyHealthUpdatePacket(id, e.hp, e.maxHp));
                ids.Dequeue(); attempts++;
            }
            if (ids.Count == 0) { _enemyHydration.Remove(uuid); Log.Info($"[EnemySync] Finished live enemy hydration for uuid={uuid}."); }
        }
    }

    /// <summary>
    /// Host only. Adds each live enemy with data to _hostEnemies without broadcasting; keys are
    /// hashes, so adding a known enemy again just overwrites its entry.
    /// </summary>
    private void DiscoverExistingHostEnemies()
    {
        if (!Net.Net.InSession || !Net.Net.IsHost) return;
        try
        {
            foreach (var e in UnityEngine.Object.FindObjectsOfType<Enemy>())
            {
                if (!IsLive(e) || e.enemyData == null) continue;
                _hostEnemies[e.GetHashCode()] = e;
            }
        }
        catch (Exception ex) { Log.Warn("[EnemySync] Could not discover existing host enemies: " + ex.Message); }
    }

    /// <summary>
    /// The common test for whether an enemy may be read or acted on: present, active in the
    /// hierarchy and neither dead nor dying.
    /// </summary>
    private static bool IsLive(Enemy enemy) => enemy != null && enemy.gameObject != null && enemy.gameObject.activeInHierarchy
                                               && !enemy.IsDead() && !enemy.IsDeadOrDyingNextFrame();

    /// <summary>
    /// The first matching check wins, in this order.
    /// </summary>
    private static EEnemyFlag GetEnemyFlag(Enemy enemy)
    {
        if (enemy.IsFinalBoss()) return EEnemyFlag.FinalBoss;
        if (enemy.IsStageBoss()) return EEnemyFlag.StageBoss;
        if (enemy.IsBoss()) return EEnemyFlag.Boss;
        return EEnemyFlag.None;
    }

    /// <summary>
    /// Sends to every player whose game has loaded; results of individual sends are ignored.
    /// </summary>
    private static void SendToLoadedClients(IPacket packet)
    {
        foreach (var recipient in ModuleHost.Session.Players())
            if (recipient?.Connection != null && ModuleHost.Session.IsPlayerGameLoaded(recipient.Uuid))
                Net.Net.Send(recipient.Connection, packet);
    }

    /// <summary>
    /// Rejects both NaN and ±infinity.
    /// </summary>
    private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    // --- Replica state ---------------------------------------------------------------------------------

    private sealed class PendingEnemySpawn
    {
        public int EnemyId { get; }
        public int EnemyType { get; }
        public Vector3 Position { get; }
        public int Level { get; }
        public bool IsBoss { get; }
        public int Flag { get; }
        public float ExpiresAt { get; }
        public float? CurrentHealth { get; set; }
        public float MaxHealth { get; set; }
        public string LastReason { get; set; }

        /// <summary>
        /// Health and LastReason start unset; HandleEnemyHealth and NoteBlocked fill them while the
        /// spawn is pending.
        /// </summary>
        public PendingEnemySpawn(int enemyId, int enemyType, Vector3 position, int level, bool isBoss, int flag, float expiresAt)
        {
            EnemyId = enemyId;
            EnemyType = enemyType;
            Position = position;
            Level = level;
            IsBoss = isBoss;
            Flag = flag;
            ExpiresAt = expiresAt;
        }
        /// <summary>
        /// Id 0 is rejected. Level must lie between 0 and 10000, except that -1 is allowed for
        /// bosses, and each coordinate must be finite and within MaxWorldCoordinateMagnitude. For
        /// example, a boss with level -1 passes, while an ordinary enemy with level -1 fails.
        /// </summary>
        public bool IsValid() => EnemyId != 0 && EnemyType >= 0 && (Level >= 0 || IsBoss && Level == -1)
            && Level <= 10000 && IsFinite(Position.x) && IsFinite(Position.y) && IsFinite(Position.z)
            && Math.Abs(Position.x) <= MaxWorldCoordinateMagnitude && Math.Abs(Position.y) <= MaxWorldCoordinateMagnitude
            && Math.Abs(Position.z) <= MaxWorldCoordinateMagnitude;
    }
}
