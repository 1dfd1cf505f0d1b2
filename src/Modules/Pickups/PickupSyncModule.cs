/*
 * Keeps pickups the same on host and clients. The host gives every pickup the game spawns during
 * gameplay a rising string id and sends each loaded player its id, position, type and value.
 * Clients spawn a matching copy and map the id to the Unity instance id. Local pickup attempts go
 * through BeforePickup: the host grants and broadcasts directly, while a client asks the host and
 * is denied locally until the host's pick-up packet arrives. On arrival the named player applies
 * the pickup and everyone else despawns their copy. Tick clears all state on scene or stage
 * changes, feeds snapshot queues to players who finish loading late, and retries client spawns.
 * Harmony patches at the end route the game's spawn, despawn, trigger, apply and value-change
 * calls into the module.
 */
using HarmonyLib;
using Il2Cpp;
using Il2CppAssets.Scripts.Inventory__Items__Pickups.Pickups;
using Il2CppAssets.Scripts.Managers;
using Multibonk.Modules.DedicatedHost;
using Multibonk.Modules.Session;
using Multibonk.Net;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Multibonk.Modules.Pickups
{
    public sealed class PickupSyncModule : IModule
    {
        /// <summary>
        /// Caps both the host registry in RegisterHostPickup and, on a client, live plus pending
        /// entries in HandleItemDropped.
        /// </summary>
        private const int MaxTrackedPickups = 8192;
        private const int MaxItemIdLength = 64;
        private const int MaxPickupValue = 1_000_000_000;
        private const float MaxWorldCoordinateMagnitude = 1_000_000f;
        /// <summary>
        /// Measured in unscaled time, so pausing or time scaling does not stretch it. A client
        /// spawn still pending 10 s after its packet is dropped by RetryPendingSpawns.
        /// </summary>
        private const float PendingSpawnLifetimeSeconds = 10f;
        /// <summary>
        /// Client side: the id-to-pickup map and its reverse map keyed by Unity instance id, which
        /// BeforePickup and ObservePickupDespawn use to recognise a host-owned copy.
        /// </summary>
        private readonly Dictionary<string, Pickup> _clientPickups = new(StringComparer.Ordinal);
        private readonly Dictionary<int, string> _clientIdsByInstance = new();
        /// <summary>
        /// Spawns that could not be made yet, and ids already claimed from the host so repeated
        /// triggers do not resend the claim.
        /// </summary>
        private readonly Dictionary<string, PendingPickupSpawn> _pendingClientSpawns = new(StringComparer.Ordinal);
        private readonly HashSet<string> _pendingClaims = new(StringComparer.Ordinal);
        /// <summary>
        /// Host side: _hostSpawnStates keeps the last type, value and position sent for each id. It
        /// serves join snapshots and lets value changes be detected.
        /// </summary>
        private readonly Dictionary<string, Pickup> _hostPickups = new(StringComparer.Ordinal);
        private readonly Dictionary<int, string> _hostIdsByInstance = new();
        private readonly Dictionary<string, PendingPickupSpawn> _hostSpawnStates = new(StringComparer.Ordinal);
        /// <summary>
        /// int.MinValue marks "not seen yet" for both the stage index and the scene handle.
        /// </summary>
        private int _stageIndex = int.MinValue;
        /// <summary>
        /// Per-player queues of host ids still to send, keyed by player uuid.
        /// </summary>
        private readonly Dictionary<ushort, Queue<string>> _joinSnapshots = new();
        private int _sceneHandle = int.MinValue;

        // Reset in ClearState(), which runs at session start, session end and on
        // scene or stage changes.
        private bool _applyingGrantedPickup;
        /// <summary>
        /// Stops a second Install from subscribing the load handler twice.
        /// </summary>
        private bool _subscribed;
        /// <summary>
        /// Pre-incremented, so the first id is "1". ClearState leaves it untouched, so ids keep
        /// rising across stages and sessions for the module's lifetime.
        /// </summary>
        private ulong _nextHostPickupId;
        /// <summary>
        /// True only during the client's own SpawnPickup call in TrySpawnClientPickup, which lets
        /// that call past PickupSpawnPatch.
        /// </summary>
        internal static bool AllowNetworkSpawn { get; private set; }

        public int ClientLivePickupCount
        {
            get
            {
                // Pickup is a Unity object, so the != null test below also skips pickups that have
                // been destroyed but are still in the map.
                int count = 0;
                foreach (Pickup pickup in _clientPickups.Values)
                    if (pickup != null) count++;
                return count;
            }
        }

        public void Install(PacketRegistry registry)
        {
            // The client registers handlers for the drop (11) and pick-up (12) packets the host
            // sends. The host registers a handler for the consume request (9) that clients send.
            registry.RegisterIncomingClient(11, HandleItemDropped);
            registry.RegisterIncomingClient(12, HandleItemPickedUp);
            registry.RegisterIncomingHost(9, HandlePickupConsumed);
            // Sync any pickups already on the map to each client, but only once that client
            // has reported loaded - waiting here instead of using a timed delay.
            if (!_subscribed)
            {
                _subscribed = true;
                ModuleHost.Session.PlayerGameLoaded += HandlePlayerGameLoaded;
            }
            Log.Info("[PickupSync] Module installed - drop/removal/consumption handlers ready.");
        }

        // Session boundaries and scene loads clear all pickup state, so pickups from a
        // previous session or stage are never treated as still tracked.
        public void OnSessionStart(bool isHost)
        {
            // A session start clears state without despawning anything. At session end only a
            // client despawns the copies it made from host packets, because the host's pickups are
            // the game's own objects.
            ClearState(false);
            _sceneHandle = SceneManager.GetActiveScene().handle;
        }

        public void OnSessionEnd()
        {
            ClearState(!Net.Net.IsHost);
            _sceneHandle = int.MinValue;
        }

        public void Tick()
        {
            int activeHandle = SceneManager.GetActiveScene().handle;
            int stageIndex = MapController.GetStageIndex();
            // On the first tick only the handle is recorded. Later, a new scene handle or a stage
            // index change clears state. For example, stage 0 to stage 1 in the same scene still
            // clears.
            if (_sceneHandle == int.MinValue)
                _sceneHandle = activeHandle;
            else if (_sceneHandle != activeHandle || (_stageIndex != int.MinValue && _stageIndex != stageIndex))
            {
                _sceneHandle = activeHandle;
                ClearState(false);
            }
            _stageIndex = stageIndex;
            // Snapshots go out before retries. Both return at once on the side they do not apply
            // to.
            SendPendingJoinSnapshots();
            RetryPendingSpawns();
        }

        private void HandleItemDropped(NetReader reader, Connection from)
        {
            // The read order is id, x, y, z, type, value, and it has to match how
            // ItemDroppedPacket writes the packet. The expiry is now plus 10 s.
            PendingPickupSpawn spawn = new(
                reader.ReadString(),
                new Vector3(reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat()),
                reader.ReadInt(),
                reader.ReadInt(),
                Time.unscaledTime + PendingSpawnLifetimeSeconds);
            if (!spawn.IsValid())
            {
                Log.Warn($"[PickupSync] Rejected invalid ITEM_DROPPED_PACKET id=\"{SafeId(spawn.ItemId)}\".");
                return;
            }

            // A live id gets only its value updated, because the host resends this same packet
            // when a value changes. The position of an existing copy is not moved.
            if (TryGetLiveClientPickup(spawn.ItemId, out Pickup existing))
            {
                existing.SetValue(spawn.Value);
                return;
            }

            // Ids that are already pending are exempt because overwriting them does not grow the
            // count. Going over the cap closes the connection to the host.
            if (_clientPickups.Count + _pendingClientSpawns.Count >= MaxTrackedPickups
                && !_pendingClientSpawns.ContainsKey(spawn.ItemId))
            {
                Log.Warn("[PickupSync] Host exceeded the client pickup cap; closing the connection.");
                from.Close();
                return;
            }

            // Overwriting keeps the newest value and also restarts the expiry.
            _pendingClientSpawns[spawn.ItemId] = spawn;
            TrySpawnClientPickup(spawn);
        }

        private void HandleItemPickedUp(NetReader reader, Connection from)
        {
            string itemId = reader.ReadString();
            ushort playerId = reader.ReadUShort();
            if (!IsValidItemId(itemId))
            {
                Log.Warn($"[PickupSync] Rejected invalid ITEM_PICKED_UP_PACKET id=\"{SafeId(itemId)}\".");
                return;
            }
            // Dropping the pending entry means an item claimed before it could spawn never appears
            // later.
            _pendingClientSpawns.Remove(itemId);
            _pendingClaims.Remove(itemId);
            // Returns false both for an unknown id and for a destroyed copy, and either way there
            // is nothing left to remove.
            if (!TryTakeClientPickup(itemId, out Pickup clientPickup))
                return;

            try
            {
                if (PickupManager.Instance != null && clientPickup != null)
                {
                    if (playerId == ModuleHost.Session.LocalUuid)
                    {
                        // ApplyPickup is itself patched through BeforePickup. The flag lets this
                        // one call through, and finally clears it even if ApplyPickup throws.
                        _applyingGrantedPickup = true;
                        clientPickup.ApplyPickup();
                        Log.Info($"[PickupSync] Applied granted pickup id={itemId}, value={clientPickup.GetValue()}.");
                    }
                    else PickupManager.Instance.DespawnPickup(clientPickup);
                }
                Log.Info($"[PickupSync] Removed host pickup id={itemId}, playerId={playerId}.");
            }
            catch (Exception ex) { Log.Warn($"[PickupSync] Failed to remove host pickup id={itemId}: {ex.Message}"); }
            finally { _applyingGrantedPickup = false; }
        }

        private void HandlePickupConsumed(NetReader reader, Connection from)
        {
            string itemId = reader.ReadString();
            // The request is rejected if it has trailing bytes, comes from a sender without a
            // uuid, comes from a player not yet loaded, or has an invalid id. `?.IsDead != false`
            // also rejects a missing player record, because null is not false.
            if (reader.Remaining != 0
                || from.PlayerUuid == 0
                || !ModuleHost.Session.IsPlayerGameLoaded(from.PlayerUuid)
                || ModuleHost.Session.GetPlayer(from.PlayerUuid)?.IsDead != false
                || !IsValidItemId(itemId))
            {
                Log.Warn($"[PickupSync] Rejected unauthenticated or invalid PICKUP_CONSUMED_PACKET from connId={from.Id}.");
                return;
            }
            // The id leaves every host map before the broadcast, so a second claim for the same id
            // finds nothing and returns silently. Only the first claimant is granted.
            if (!TryTakeHostPickup(itemId, out Pickup pickup))
                return;
            Net.Net.Broadcast(new ItemPickedUpPacket(itemId, from.PlayerUuid));
            Log.Info($"[PickupSync] Granted pickup id={itemId}, value={pickup.GetValue()}, player={from.PlayerUuid}.");

            // Authoritative despawn on the host keeps each item consumed only once.
            try
            {
                // By this point the id has already been removed, so the DespawnPickup postfix
                // finds no mapping and does not broadcast a second pick-up with player 0.
                if (PickupManager.Instance != null && pickup != null)
                    PickupManager.Instance.DespawnPickup(pickup);
            }
            catch (Exception ex) { Log.Warn($"[PickupSync] Host failed to remove client-consumed pickup id={itemId}: {ex.Message}"); }
        }

        private void RetryPendingSpawns()
        {
            // Only clients keep pending spawns.
            if (Net.Net.IsHost || _pendingClientSpawns.Count == 0)
                return;
            float now = Time.unscaledTime;
            // Iterates over a copy because both the expiry branch and a successful spawn remove
            // entries from the dictionary.
            foreach (PendingPickupSpawn spawn in new List<PendingPickupSpawn>(_pendingClientSpawns.Values))
            {
                if (now > spawn.ExpiresAt)
                {
                    _pendingClientSpawns.Remove(spawn.ItemId);
                    Log.Warn($"[PickupSync] Timed out waiting to spawn pickup id={spawn.ItemId}.");
                    continue;
                }
                TrySpawnClientPickup(spawn);
            }
        }

        private void TrySpawnClientPickup(PendingPickupSpawn spawn)
        {
            // If the id is no longer pending, the spawn already succeeded or was cancelled by a
            // pick-up. If PickupManager is missing, the entry stays pending until it expires.
            if (Net.Net.IsHost
                || !_pendingClientSpawns.ContainsKey(spawn.ItemId)
                || PickupManager.Instance == null)
                return;
            try
            {
                // Without this flag the client's own SpawnPickup call would be skipped by
                // PickupSpawnPatch. finally resets it.
                AllowNetworkSpawn = true;
                // Local drops spawn at hoverHeight above the supplied position. Receivers
                // subtract the same value so every client sees the exact host position.
                Pickup clientPickup = PickupManager.Instance.SpawnPickup(
                    (EPickup)spawn.ItemType,
                    spawn.Position - PickupManager.Instance.hoverHeight,
                    spawn.Value,
                    false,
                    0f);
                // A null result leaves the entry pending, to be retried on the next tick.
                if (clientPickup == null) return;
                int instanceId = clientPickup.GetInstanceID();
                // The spawn postfix's RegisterHostPickup returns early on a client, so this is the
                // only place client copies get recorded.
                _clientPickups[spawn.ItemId] = clientPickup;
                _clientIdsByInstance[instanceId] = spawn.ItemId;
                _pendingClientSpawns.Remove(spawn.ItemId);
                Log.Info($"[PickupSync] Spawned host pickup id={spawn.ItemId}, type={spawn.ItemType}, value={spawn.Value}.");
            }
            catch (Exception ex) { Log.Warn($"[PickupSync] Spawn attempt failed for id={spawn.ItemId}; will retry: {ex.Message}"); }
            finally { AllowNetworkSpawn = false; }
        }

        private bool TryGetLiveClientPickup(string itemId, out Pickup pickup)
        {
            if (_clientPickups.TryGetValue(itemId, out pickup) && pickup != null)
                return true;
            // Drops a stale entry whose Unity object has been destroyed.
            _clientPickups.Remove(itemId);
            pickup = null;
            return false;
        }

        /// <summary>
        /// Removes the entry even when the copy is destroyed, but reports success only for a live
        /// copy.
        /// </summary>
        private bool TryTakeClientPickup(string itemId, out Pickup pickup)
        {
            if (!_clientPickups.TryGetValue(itemId, out pickup))
                return false;
            _clientPickups.Remove(itemId);
            if (pickup != null) _clientIdsByInstance.Remove(pickup.GetInstanceID());
            return pickup != null;
        }

        private bool TryTakeHostPickup(string itemId, out Pickup pickup)
        {
            if (!_hostPickups.TryGetValue(itemId, out pickup))
                return false;
            _hostPickups.Remove(itemId);
            // Removing the spawn state also makes pending join snapshots skip this id.
            _hostSpawnStates.Remove(itemId);
            if (pickup != null) _hostIdsByInstance.Remove(pickup.GetInstanceID());
            return pickup != null;
        }

        /// <summary>
        /// A game spawn runs outside a session, on the host, or during a network spawn. Any other
        /// client-side game spawn is suppressed, so clients get drops only from the host.
        /// </summary>
        internal static bool ShouldAllowGameSpawn() => AllowNetworkSpawn || !Net.Net.InSession || Net.Net.IsHost;

        /// <summary>
        /// The return value decides whether the original trigger or apply runs. When
        /// DedicatedHostModule.IsAuthority is set, it never runs.
        /// </summary>
        internal bool BeforePickup(Pickup pickup)
        {
            if (DedicatedHostModule.IsAuthority)
                return false;
            if (!Net.Net.InSession || pickup == null)
                return true;
            // Granted items call base pickup logic after removal. Let that local-only
            // path complete, but deny every other local pickup attempt.
            if (_applyingGrantedPickup)
                return true;
            // Once the gates above are passed, a local player who is not gameplay-ready, or who is
            // dead, cannot pick anything up.
            if (!ModuleHost.Session.LocalGameplayReady
                || ModuleHost.Session.GetPlayer(ModuleHost.Session.LocalUuid)?.IsDead == true)
                return false;

            int instanceId = pickup.GetInstanceID();
            if (Net.Net.IsHost)
            {
                // The host lets untracked pickups through without syncing them, such as ones
                // spawned before gameplay was ready or past the cap.
                if (!_hostIdsByInstance.TryGetValue(instanceId, out string itemId))
                    return true;
                // Fails when the entry was already taken or its object destroyed, and the local
                // pickup is then denied.
                if (!TryTakeHostPickup(itemId, out _))
                    return false;
                Net.Net.Broadcast(new ItemPickedUpPacket(itemId, ModuleHost.Session.LocalUuid));
                Log.Info($"[PickupSync] Granted pickup id={itemId}, value={pickup.GetValue()}, player={ModuleHost.Session.LocalUuid}.");
                return true;
            }

            // On a client, untracked pickups run normally. Tracked copies are always denied here,
            // because the item only arrives through the host's pick-up packet.
            if (!_clientIdsByInstance.TryGetValue(instanceId, out string clientItemId))
                return true;
            // Add returns false for an id already claimed, so nothing is resent. If sending fails,
            // the claim is removed so the next trigger tries again.
            if (_pendingClaims.Add(clientItemId) && !Net.Net.SendToHost(new PickupConsumedPacket(clientItemId)))
                _pendingClaims.Remove(clientItemId);
            return false;
        }

        internal void RegisterHostPickup(Pickup pickup, EPickup type, int value)
        {
            if (!Net.Net.InSession
                || !ModuleHost.Session.LocalGameplayReady
                || !Net.Net.IsHost
                || pickup == null
                || _hostPickups.Count >= MaxTrackedPickups)
                return;
            int instanceId = pickup.GetInstanceID();
            // Registering an instance a second time only checks its value, and no new id is
            // issued.
            if (_hostIdsByInstance.ContainsKey(instanceId))
            {
                ObservePickupValue(pickup);
                return;
            }
            string itemId = (++_nextHostPickupId).ToString();
            _hostPickups[itemId] = pickup;
            _hostIdsByInstance[instanceId] = itemId;
            // The position comes from the transform at registration. The expiry is infinite
            // because host states never time out.
            PendingPickupSpawn state = new(itemId, pickup.transform.position, (int)type, pickup.GetValue(), float.PositiveInfinity);
            _hostSpawnStates[itemId] = state;

            // Only loaded players get the live packet. Players still loading receive the pickup
            // through the snapshot queued when they finish.
            foreach (LobbyPlayer player in ModuleHost.Session.Players())
                if (player.Connection != null && ModuleHost.Session.IsPlayerGameLoaded(player.Uuid))
                    Net.Net.Send(player.Connection, new ItemDroppedPacket(itemId, state.Position, state.ItemType, state.Value));
        }

        internal void ObservePickupValue(Pickup pickup)
        {
            if (!Net.Net.InSession || !Net.Net.IsHost || pickup == null
                || !_hostIdsByInstance.TryGetValue(pickup.GetInstanceID(), out string itemId)
                || !_hostSpawnStates.TryGetValue(itemId, out PendingPickupSpawn current))
                return;
            int value = pickup.GetValue();
            // Unchanged or out-of-range values are not resent. Example: value 5 plus AddValue(3)
            // gives 8. The state is replaced and every client finds the id live and calls
            // SetValue(8).
            if (value == current.Value || value < 0 || value > MaxPickupValue)
                return;
            // Some gameplay paths mutate values after spawn. Replace the authoritative
            // spawn state and broadcast the same reliable spawn packet for the new value.
            PendingPickupSpawn state = new(itemId, pickup.transform.position, current.ItemType, value, float.PositiveInfinity);
            _hostSpawnStates[itemId] = state;
            foreach (LobbyPlayer player in ModuleHost.Session.Players())
                if (player.Connection != null && ModuleHost.Session.IsPlayerGameLoaded(player.Uuid))
                    Net.Net.Send(player.Connection, new ItemDroppedPacket(itemId, state.Position, state.ItemType, state.Value));
        }

        internal void ObservePickupDespawn(Pickup pickup)
        {
            if (!Net.Net.InSession || !ModuleHost.Session.LocalGameplayReady || pickup == null)
                return;
            int instanceId = pickup.GetInstanceID();
            // A host despawn outside the claim path broadcasts the pick-up with player 0, so each
            // client whose LocalUuid is not 0 despawns its copy instead of applying it.
            if (Net.Net.IsHost)
            {
                if (!_hostIdsByInstance.TryGetValue(instanceId, out string itemId))
                    return;
                _hostIdsByInstance.Remove(instanceId);
                _hostPickups.Remove(itemId);
                _hostSpawnStates.Remove(itemId);
                Net.Net.Broadcast(new ItemPickedUpPacket(itemId, 0));
            }
            else if (_clientIdsByInstance.TryGetValue(instanceId, out string clientItemId))
            {
                // A client despawn only forgets the mapping locally and sends nothing.
                _clientIdsByInstance.Remove(instanceId);
                _clientPickups.Remove(clientItemId);
                _pendingClaims.Remove(clientItemId);
            }
        }

        // Fires after the host records a client's scene-load completion. Every pickup
        // present at that moment is queued for a snapshot; later drops use the
        // normal live broadcast.
        private void HandlePlayerGameLoaded(LobbyPlayer player)
        {
            if (!Net.Net.IsHost || player?.Connection == null)
                return;
            // Queues every id present now. A second load by the same player replaces the earlier
            // queue.
            _joinSnapshots[player.Uuid] = new Queue<string>(_hostSpawnStates.Keys);
            Log.Info($"[PickupSync] Queued {_hostSpawnStates.Count} existing pickups for loaded uuid={player.Uuid}.");
        }

        private void SendPendingJoinSnapshots()
        {
            if (!Net.Net.IsHost)
                return;
            // Iterates over a copy because entries are removed inside the loop.
            foreach (KeyValuePair<ushort, Queue<string>> pair in new List<KeyValuePair<ushort, Queue<string>>>(_joinSnapshots))
            {
                LobbyPlayer player = ModuleHost.Session.GetPlayer(pair.Key);
                // A player who left or is no longer loaded loses the queue rather than keeping it
                // for later.
                if (player?.Connection == null || !ModuleHost.Session.IsPlayerGameLoaded(pair.Key))
                {
                    _joinSnapshots.Remove(pair.Key);
                    continue;
                }

                int sent = 0;
                const int maxPerTick = 16;
                // Up to 16 attempts per player per tick, and skipped stale ids count toward that.
                // For example, 40 live pickups take at least three ticks. More than 128 pending
                // sends on the connection ends this player's turn early.
                while (sent++ < maxPerTick && pair.Value.Count > 0)
                {
                    if (player.Connection.PendingSendCount > 128)
                        break;

                    // Peek comes before Dequeue, so an id whose Send fails stays at the head and
                    // is retried next tick.
                    string itemId = pair.Value.Peek();
                    if (!_hostPickups.TryGetValue(itemId, out Pickup pickup)
                        || pickup == null
                        || !_hostSpawnStates.TryGetValue(itemId, out PendingPickupSpawn state))
                    {
                        pair.Value.Dequeue();
                        continue;
                    }
                    // Sends the current transform position rather than the stored one, so a pickup
                    // that moved since registration is placed where it is now.
                    if (!Net.Net.Send(player.Connection, new ItemDroppedPacket(
                        itemId, pickup.transform.position, state.ItemType, state.Value)))
                    {
                        break;
                    }
                    pair.Value.Dequeue();
                }

                if (pair.Value.Count == 0)
                    _joinSnapshots.Remove(pair.Key);
            }
        }
        /// <summary>
        /// Only a client at session end despawns copies. The list is copied because the
        /// DespawnPickup postfix removes entries from _clientPickups, and exceptions are swallowed
        /// so one failure does not stop the clearing. The id counter, scene handle and stage index
        /// are not reset here.
        /// </summary>
        private void ClearState(bool despawnClientPickups)
        {
            if (despawnClientPickups && PickupManager.Instance != null)
            {
                foreach (Pickup pickup in new List<Pickup>(_clientPickups.Values))
                {
                    try { if (pickup != null) PickupManager.Instance.DespawnPickup(pickup); } catch { }
                }
            }
            _clientPickups.Clear();
            _clientIdsByInstance.Clear();
            _pendingClientSpawns.Clear();
            _pendingClaims.Clear();
            _applyingGrantedPickup = false;
            _hostPickups.Clear();
            _hostIdsByInstance.Clear();
            _hostSpawnStates.Clear();
            _joinSnapshots.Clear();
            AllowNetworkSpawn = false;
        }

        /// <summary>
        /// An id is valid when it is non-blank and at most 64 characters long.
        /// </summary>
        private static bool IsValidItemId(string itemId) => !string.IsNullOrWhiteSpace(itemId) && itemId.Length <= MaxItemIdLength;
        /// <summary>
        /// For logging only: longer ids are cut to 64 characters plus "...".
        /// </summary>
        private static string SafeId(string itemId) => itemId == null ? "<null>" : itemId.Length <= MaxItemIdLength ? itemId : itemId.Substring(0, MaxItemIdLength) + "...";
        private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        /// <summary>
        /// Immutable spawn data shared by client pending entries, which carry a real expiry, and
        /// host states, which never expire.
        /// </summary>
        private sealed class PendingPickupSpawn
        {
            public string ItemId { get; }
            public Vector3 Position { get; }
            public int ItemType { get; }
            public int Value { get; }
            public float ExpiresAt { get; }

            public PendingPickupSpawn(string itemId, Vector3 position, int itemType, int value, float expiresAt)
            {
                ItemId = itemId;
                Position = position;
                ItemType = itemType;
                Value = value;
                ExpiresAt = expiresAt;
            }

            /// <summary>
            /// Enum.IsDefined accepts only a declared EPickup value, and every coordinate must be
            /// finite and within ±1,000,000.
            /// </summary>
            public bool IsValid()
            {
                return IsValidItemId(ItemId)
                    && Enum.IsDefined(typeof(EPickup), ItemType)
                    && Value >= 0
                    && Value <= MaxPickupValue
                    && IsFinite(Position.x)
                    && IsFinite(Position.y)
                    && IsFinite(Position.z)
                    && Mathf.Abs(Position.x) <= MaxWorldCoordinateMagnitude
                    && Mathf.Abs(Position.y) <= MaxWorldCoordinateMagnitude
                    && Mathf.Abs(Position.z) <= MaxWorldCoordinateMagnitude;
            }
        }
    }

    [HarmonyPatch(typeof(PickupManager), nameof(PickupManager.SpawnPickup), new Type[] { typeof(EPickup), typeof(Vector3), typeof(int), typeof(bool), typeof(float) })]
    internal static class PickupSpawnPatch
    {
        // Returning false skips the original spawn. Harmony still runs the postfix with a null
        // __result, which RegisterHostPickup ignores.
        private static bool Prefix() => PickupSyncModule.ShouldAllowGameSpawn();
        // Harmony binds ePickup and value by name, so they must match the original method's
        // parameter names.
        private static void Postfix(Pickup __result, EPickup ePickup, int value) => ModuleHost.PickupSync.RegisterHostPickup(__result, ePickup, value);
    }

    [HarmonyPatch(typeof(PickupManager), nameof(PickupManager.DespawnPickup), new Type[] { typeof(Pickup) })]
    internal static class PickupDespawnPatch
    {
        // Runs after the despawn, for host-granted, client and game-driven despawns alike.
        private static void Postfix(Pickup pickup) => ModuleHost.PickupSync.ObservePickupDespawn(pickup);
    }

    // Clients ask the host; the host grants one item and rejects duplicates after
    // the first authoritative despawn.
    [HarmonyPatch(typeof(PickupManager), nameof(PickupManager.PickupTriggered), new Type[] { typeof(Pickup) })]
    internal static class PickupClaimPatch
    {
        // Returning false skips the original trigger.
        private static bool Prefix(Pickup pickup) => ModuleHost.PickupSync.BeforePickup(pickup);
    }

    // Pickup.ApplyPickup can be reached without PickupManager.PickupTriggered.
    // This second gate applies the same authoritative rules to that path.
    [HarmonyPatch(typeof(Pickup), nameof(Pickup.ApplyPickup))]
    internal static class PickupApplyClaimPatch
    {
        private static bool Prefix(Pickup __instance) => ModuleHost.PickupSync.BeforePickup(__instance);
    }

    [HarmonyPatch(typeof(Pickup), nameof(Pickup.AddValue), new Type[] { typeof(int) })]
    internal static class PickupAddValuePatch
    {
        // Each of the three value mutators reports to ObservePickupValue after the change, which
        // resends only when the value actually differs.
        private static void Postfix(Pickup __instance) => ModuleHost.PickupSync.ObservePickupValue(__instance);
    }

    [HarmonyPatch(typeof(Pickup), nameof(Pickup.AddValue), new Type[] { typeof(Pickup) })]
    internal static class PickupMergeValuePatch
    {
        private static void Postfix(Pickup __instance) => ModuleHost.PickupSync.ObservePickupValue(__instance);
    }

    [HarmonyPatch(typeof(Pickup), nameof(Pickup.SetValue), new Type[] { typeof(int) })]
    internal static class PickupSetValuePatch
    {
        private static void Postfix(Pickup __instance) => ModuleHost.PickupSync.ObservePickupValue(__instance);
    }
}
