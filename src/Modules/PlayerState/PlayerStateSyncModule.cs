/*
 * Keeps XP, gold, level, health and downed state consistent across a networked session. On the
 * host, one shared pool is seeded from the local inventory. Hooked local XP and gold gains are
 * replaced by submissions that the host applies to that pool and clients send as requests. The
 * host then pushes revisioned snapshots to loaded players and applies the same snapshot locally.
 * Health and death reports go from client to host and are rebroadcast, and the host ends the run
 * once every active participant is downed. Tick must run each frame to drain deferred gains, send
 * the one-second heartbeat, hold a downed player at 1 hp, revive, and reset per-scene death flags.
 */
using System;
using System.Collections.Generic;
using Il2Cpp;
using Il2CppAssets.Scripts.Actors;
using Il2CppAssets.Scripts.Actors.Enemies;
using Il2CppAssets.Scripts.Actors.Player;
using Il2CppAssets.Scripts.Game.Combat;
using Il2CppAssets.Scripts.Inventory.Stats;
using Il2CppAssets.Scripts.Inventory__Items__Pickups;
using Il2CppAssets.Scripts.Managers;
using Il2CppAssets.Scripts.Menu.Shop;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInventory__Items__Pickups;
using Il2CppInventory__Items__Pickups.Xp_and_Levels;
using Multibonk.Network;
using Multibonk.Net;
using Multibonk.Modules.DedicatedHost;
using Multibonk.Modules.RunState;
using Multibonk.Modules.Session;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Multibonk.Modules.PlayerState
{
    /// <summary>
    /// Install registers the packet handlers. OnSessionStart and OnSessionEnd clear all run state.
    /// InterceptXpGain and InterceptGoldChange return true only when the native change should go
    /// ahead untouched, which is outside a session or for an inventory that isn't the local
    /// player's.
    /// </summary>
    public sealed class PlayerStateSyncModule : IModule
    {
        /// <summary>
        /// On the host this reads the pool. On clients _sharedProgress is never created, so this
        /// reads the local inventory, which mirrors the last applied snapshot, and falls back to 0.
        /// </summary>
        internal float SharedGold => _sharedProgress?.Gold ?? MyPlayer.Instance?.inventory?.gold ?? 0f;
        /// <summary>
        /// The host reports its pool revision, and a client reports the revision of the last
        /// snapshot it applied.
        /// </summary>
        public long SharedProgressRevision => Net.Net.IsHost ? _sharedProgress?.Revision ?? 0 : _lastProgressRevision;
        /// <summary>
        /// Anonymous earned/spent/balance view, available only on a host whose pool exists;
        /// otherwise null.
        /// </summary>
        public object GoldAccounting => Net.Net.IsHost && _sharedProgress != null ? new { _sharedProgress.GoldEarned, _sharedProgress.GoldSpent, _sharedProgress.Gold } : null;

        /// <summary>
        /// Host-only authoritative pool. It stays null until EnsureSharedProgress succeeds and is
        /// rebuilt when the run seed changes.
        /// </summary>
        private SharedProgress _sharedProgress;
        /// <summary>
        /// Separates "no seed recorded" from a genuine seed of 0.
        /// </summary>
        private bool _progressSeedSet;
        private int _progressSeed;
        /// <summary>
        /// Identity of the last applied snapshot. It lets ApplyProgressSnapshot skip a repeat, and
        /// the inventory pointer forces a reapply when a new native inventory appears with the same
        /// numbers.
        /// </summary>
        private long _lastProgressRevision;
        private RunWorldStamp _lastProgressWorld;
        private IntPtr _lastProgressInventory;
        /// <summary>
        /// Unscaled time at which the host next republishes the pool, even without changes.
        /// </summary>
        private float _nextProgressHeartbeat;
        private const int MaxProgressAmount = 1_000_000;
        private const int MaxLevel = 100_000;
        private const float MaxHealth = 1_000_000_000f;
        private const int MaxProgressPacketsPerSecond = 120;
        private const int MaxHealthPacketsPerSecond = 120;
        /// <summary>
        /// Gains raised while a snapshot is being applied; bounded at 512 entries in
        /// SubmitProgress.
        /// </summary>
        private readonly Queue<(bool Xp, float Amount)> _deferredProgress = new();
        /// <summary>
        /// Per-connection one-second windows, keyed by connection id, kept separately for progress
        /// and health packets.
        /// </summary>
        private readonly Dictionary<int, RateWindow> _progressRates = new();
        private readonly Dictionary<int, RateWindow> _healthRates = new();

        /// <summary>
        /// Stamps requests and snapshots with run seed, stage index and final-boss flag so data
        /// from another stage is refused.
        /// </summary>
        private RunWorldStamp CurrentProgressWorld() => new(ModuleHost.Session.RunSeed, MapController.GetStageIndex(), MapController.IsFinalBossStage());
        private bool ProgressWorldMatches(RunWorldStamp stamp) => stamp.Matches(ModuleHost.Session.RunSeed, MapController.GetStageIndex(), MapController.IsFinalBossStage());

        /// <summary>
        /// Host-only lazy creation of the pool from the local xp, carry and gold at the moment it
        /// is first needed. It returns false on clients or before the local player's XP exists, and
        /// every publishing path checks this first.
        /// </summary>
        private bool EnsureSharedProgress()
        {
            if (!Net.Net.IsHost || !ModuleHost.Session.LocalGameplayReady ||
                MyPlayer.Instance?.inventory?.playerXp == null) return false;
            int seed = ModuleHost.Session.RunSeed;
            // Same seed keeps the existing pool; a new run seed discards it and reseeds from the
            // current inventory.
            if (_sharedProgress != null && _progressSeedSet && _progressSeed == seed) return true;
            PlayerInventory inventory = MyPlayer.Instance.inventory;
            _sharedProgress = new SharedProgress(inventory.playerXp.xp, inventory.playerXp.leftOverXp, inventory.gold);
            _progressSeed = seed;
            _progressSeedSet = true;
            return true;
        }

        private void TickSharedProgress()
        {
            if (!Net.Net.InSession || !ModuleHost.Session.LocalGameplayReady) return;
            // Only the entries present now are drained. Submissions re-queued while this loop
            // causes a snapshot apply wait for the next tick instead of looping forever.
            int count = _deferredProgress.Count;
            while (count-- > 0)
            {
                var item = _deferredProgress.Dequeue();
                SubmitProgress(item.Xp, item.Amount);
            }
            if (!Net.Net.IsHost) return;
            // Publishes at most once per second of unscaled time. A client whose values already
            // match returns early in ApplyProgressSnapshot.
            if (!EnsureSharedProgress() || Time.unscaledTime < _nextProgressHeartbeat) return;
            _nextProgressHeartbeat = Time.unscaledTime + 1f;
            PublishSharedProgress();
        }

        internal bool InterceptXpGain(PlayerXp xp, int amount)
        {
            // Outside a session, or for another PlayerXp, the native gain proceeds. Past this
            // point the native gain is always suppressed.
            if (!Net.Net.InSession || !ReferenceEquals(xp, MyPlayer.Instance?.inventory?.playerXp)) return true;
            if (!LocalCanGain || amount <= 0 || amount > MaxProgressAmount) return false;
            // The multiplier is clamped to [0, maxXpMultiplier]. For example, amount 10 with
            // multiplier 1.5 submits 15. A non-finite multiplier drops the gain.
            float multiplier = PlayerStats.GetStat(EStat.PerkXpMultiplier);
            if (!SharedProgress.Finite(multiplier)) return false;
            multiplier = Mathf.Clamp(multiplier, 0f, PlayerXp.maxXpMultiplier);
            SubmitProgress(true, amount * multiplier);
            return false;
        }

        internal bool InterceptGoldChange(PlayerInventory inventory, int amount)
        {
            if (!Net.Net.InSession || !ReferenceEquals(inventory, MyPlayer.Instance?.inventory)) return true;
            // A pending purchase can claim this gold change first. In that case the change is
            // swallowed and nothing is submitted.
            if (ModuleHost.Purchases.ConsumeGold(amount)) return false;
            if (!LocalCanGain || amount == 0 || Math.Abs((long)amount) > MaxProgressAmount) return false;
            // Only gains are scaled. For example, +20 with a 1.25 gold multiplier submits 25,
            // while a spend of -30 is submitted as -30.
            float effective = amount; if (amount > 0) effective *= inventory.playerStats.GetStat(EStat.PerkGoldMultiplier);
            SubmitProgress(false, effective);
            return false;
        }

        private void SubmitProgress(bool xp, float effective)
        {
            // Shares the bounds used on the host side: finite, non-zero, within
            // ±MaxProgressAmount, and never negative XP.
            if (!SharedProgress.Finite(effective) || effective == 0f || Math.Abs(effective) > MaxProgressAmount || (xp && effective < 0)) return;
            if (ApplyingNetworkXp || ApplyingNetworkGold)
            {
                // A callback can mutate pooled inventory while it is being refreshed by authority.
                // Preserve the (very rare) event rather than dropping Steel Hearts/pickup intent.
                if (_deferredProgress.Count < 512) _deferredProgress.Enqueue((xp, effective));
                return;
            }
            // The host changes the pool directly and publishes only when the pool reports a
            // change.
            if (Net.Net.IsHost)
            {
                if (!EnsureSharedProgress()) return;
                if (xp ? _sharedProgress.AddXp(effective) : _sharedProgress.ChangeGold(effective)) PublishSharedProgress();
                return;
            }
            // Clients never change their own values here. Their inventory moves only when the
            // host's snapshot comes back.
            if (xp) Net.Net.SendToHost(new ClientXpGainedPacket(CurrentProgressWorld(), effective));
            else Net.Net.SendToHost(new ClientGoldGainedPacket(CurrentProgressWorld(), effective));
        }

        private void HandleProgressRequest(NetReader reader, Connection from, bool xp)
        {
            var world = new RunWorldStamp(reader.ReadInt(), reader.ReadInt(), reader.ReadBool());
            float amount = reader.ReadFloat();
            // Packets with trailing bytes are refused. AllowRate is evaluated after the validity
            // checks, so only well-formed requests from an active, alive, loaded sender count
            // towards the limit, and exceeding it closes the connection.
            if (reader.Remaining != 0 || !IsActiveSender(from) || !ProgressWorldMatches(world) || !SharedProgress.Finite(amount) || amount == 0f || Math.Abs(amount) > MaxProgressAmount || (xp && amount < 0) || !AllowRate(_progressRates, from, MaxProgressPacketsPerSecond) || !EnsureSharedProgress())
            {
                Log.Warn($"[PlayerState] Rejected invalid/stale shared {(xp ? "XP" : "gold")} request.");
                return;
            }
            // When the pool refuses the change, for example a spend beyond the balance, the sender
            // gets a fresh snapshot so its local view snaps back.
            bool changed = xp ? _sharedProgress.AddXp(amount) : _sharedProgress.ChangeGold(amount);
            if (changed) PublishSharedProgress();
            else
            {
                Log.Warn("[PlayerState] Rejected shared spend/gain outside pool balance/bounds.");
                SendProgressSnapshot(from);
            }
        }

        /// <summary>
        /// Level is recomputed from pool Xp rather than stored. _sharedProgress must be non-null,
        /// so callers reach this only after EnsureSharedProgress succeeded.
        /// </summary>
        private SharedProgressSnapshot CaptureSharedProgress() => new()
        {
            World = CurrentProgressWorld(), Revision = _sharedProgress.Revision, Xp = _sharedProgress.Xp,
            Level = XpUtility.XpToLevel(_sharedProgress.Xp), Carry = _sharedProgress.Carry, Gold = _sharedProgress.Gold
        };

        internal bool SendProgressSnapshot(Connection recipient)
        {
            // Returns false on clients, because EnsureSharedProgress is host-only, or for a null
            // recipient; otherwise returns the result of Net.Send.
            if (recipient == null || !EnsureSharedProgress()) return false;
            return Net.Net.Send(recipient, CaptureSharedProgress());
        }

        private void PublishSharedProgress()
        {
            var snapshot = CaptureSharedProgress();
            // Players without a connection or whose game isn't loaded are skipped. The host then
            // applies the same snapshot to itself last.
            foreach (var player in ModuleHost.Session.Players())
                if (player.Connection != null && ModuleHost.Session.IsPlayerGameLoaded(player.Uuid)) Net.Net.Send(player.Connection, snapshot);
            ApplyProgressSnapshot(snapshot);
        }

        private void HandleProgressSnapshot(NetReader reader, Connection from)
        {
            var snapshot = SharedProgressSnapshot.Read(reader);
            // Hosts ignore snapshots. Clients drop them until gameplay is ready or when the world
            // stamp is for another seed or stage.
            if (Net.Net.IsHost || !ModuleHost.Session.LocalGameplayReady || !ProgressWorldMatches(snapshot.World)) return;
            // Within the same seed an older revision is stale. An equal revision passes through,
            // and the no-op check handles it. A new seed accepts any revision because the host
            // pool restarts its numbering.
            if (_progressSeedSet && _progressSeed == snapshot.World.Seed && snapshot.Revision < _lastProgressRevision) return;
            // Rejects a snapshot whose level doesn't match the local level table for its Xp.
            if (XpUtility.XpToLevel(snapshot.Xp) != snapshot.Level) return;
            ApplyProgressSnapshot(snapshot);
        }

        /// <summary>
        /// Counts applied snapshots that lowered local XP. ResetSharedProgress clears it.
        /// </summary>
        internal int XpCorrectionNotifications { get; private set; }

        private void ApplyProgressSnapshot(SharedProgressSnapshot snapshot)
        {
            PlayerInventory inventory = MyPlayer.Instance?.inventory;
            PlayerXp xp = inventory?.playerXp;
            if (xp == null) return;
            // The apply is skipped only when the stamp, revision, inventory object and every
            // projected field already match. Gold is compared both as float and as its floor.
            bool sameAuthority = _progressSeedSet && _lastProgressWorld.Matches(snapshot.World.Seed, snapshot.World.Stage, snapshot.World.FinalStage);
            if (sameAuthority && snapshot.Revision == _lastProgressRevision && _lastProgressInventory == inventory.Pointer &&
                xp.xp == snapshot.Xp && xp.level == snapshot.Level && xp.leftOverXp == snapshot.Carry &&
                inventory.gold == snapshot.Gold && inventory.goldInt == (int)Math.Floor(snapshot.Gold)) return;
            int before = xp.xp; int beforeLevel = xp.level; int beforeGold = inventory.goldInt;
            try
            {
                // All projected state and events are applied in one synchronous island. A native XP/gold
                // event cannot observe a half-normalised pooled inventory (for example the early reset at xp<0).
                ApplyingNetworkXp = true; ApplyingNetworkGold = true;
                xp.xp = snapshot.Xp; xp.leftOverXp = snapshot.Carry;
                // goldInt is the floor of gold. For example, 12.9 gives 12.
                inventory.gold = snapshot.Gold; inventory.goldInt = (int)Math.Floor(snapshot.Gold);
                if (before != snapshot.Xp)
                {
                    int delta = snapshot.Xp - before;
                    // A downward correction still fires XpAdded, but with 0. For example, 120 to
                    // 100 gives delta -20, bumps the counter and reports 0.
                    if (delta < 0) XpCorrectionNotifications++;
                    PlayerXp.A_XpAdded?.Invoke(xp, Math.Max(0, delta));
                }
                // Level is written after XpAdded fires. LevelUp fires only for a rise and only
                // while the local player isn't downed.
                xp.level = snapshot.Level;
                if (snapshot.Level > beforeLevel && !LocalIsDowned) PlayerXp.A_LevelUp?.Invoke(snapshot.Level);
                // The gold event carries the integer delta. For example, 10.7 to 13.2 fires +3.
                if (beforeGold != inventory.goldInt) PlayerInventory.A_GoldChange?.Invoke(inventory, inventory.goldInt - beforeGold);
                // Level is shared, so every lobby record takes the snapshot level.
                foreach (var player in ModuleHost.Session.Players()) player.Level = snapshot.Level;
                // Bookkeeping is written last. If an event throws, these stay old, so the same
                // revision is applied again later.
                _progressSeedSet = true; _progressSeed = snapshot.World.Seed; _lastProgressWorld = snapshot.World;
                _lastProgressRevision = snapshot.Revision; _lastProgressInventory = inventory.Pointer;
            }
            catch (Exception ex) { Log.Warn($"[PlayerState] Shared progression apply failed: {ex.Message}"); }
            finally { ApplyingNetworkXp = false; ApplyingNetworkGold = false; }
        }

        /// <summary>
        /// After this the next snapshot from any revision is accepted, the host pool is rebuilt on
        /// demand, and queued gains are discarded.
        /// </summary>
        internal void ResetSharedProgress()
        {
            XpCorrectionNotifications = 0;
            _sharedProgress = null; _progressSeedSet = false; _progressSeed = 0; _lastProgressRevision = 0;
            _lastProgressWorld = default; _lastProgressInventory = IntPtr.Zero; _nextProgressHeartbeat = 0; _deferredProgress.Clear();
        }

        /// <summary>
        /// Static flags, true only while ApplyProgressSnapshot (XP, gold) or HandleApplyDamage
        /// (damage) runs native code; SubmitProgress reads the first two.
        /// </summary>
        internal static bool ApplyingNetworkXp { get; private set; }
        internal static bool ApplyingNetworkGold { get; private set; }
        internal static bool ApplyingNetworkDamage { get; private set; }
        /// <summary>
        /// False outside a session. True only when the local lobby record is marked dead.
        /// </summary>
        internal static bool LocalIsDowned => Net.Net.InSession
            && ModuleHost.Session.GetPlayer(ModuleHost.Session.LocalUuid)?.IsDead == true;

        /// <summary>
        /// Uuids whose downing was already processed. HashSet.Add rejects duplicate client death
        /// reports. Entries are cleared per player on revival and wholesale on scene or player
        /// change.
        /// </summary>
        private readonly HashSet<ushort> _reportedDeadPlayers = new();



        /// <summary>
        /// A fixed one-second window that starts at the first packet, plus the number of packets
        /// seen in it.
        /// </summary>
        private struct RateWindow { public float Start; public int Count; public RateWindow(float start, int count) { Start = start; Count = count; } }

        /// <summary>
        /// Starts at int.MinValue so the first Tick always registers a scene change.
        /// </summary>
        private int _sceneHandle = int.MinValue;

        public void Install(Net.PacketRegistry registry)
        {
            // Host-side handlers take client reports, and client-side handlers take the host's
            // broadcasts.
            registry.RegisterIncomingHost(PacketType.CLIENT_XP_GAINED, HandleClientXp);
            registry.RegisterIncomingHost(PacketType.CLIENT_GOLD_GAINED, HandleClientGold);
            registry.RegisterIncomingHost(PacketType.CLIENT_HEALTH, HandleClientHealth);
            registry.RegisterIncomingHost(PacketType.CLIENT_DEATH, HandleClientDeath);
            registry.RegisterIncomingClient(PacketType.SHARED_PROGRESS_SNAPSHOT, HandleProgressSnapshot);
            registry.RegisterIncomingClient(PacketType.PLAYER_LEVEL_UP, HandleLevelUp);
            registry.RegisterIncomingClient(PacketType.PLAYER_DAMAGE, HandlePlayerDamage);
            registry.RegisterIncomingClient(PacketType.PLAYER_DEATH, HandlePlayerDeath);
            registry.RegisterIncomingClient(PacketType.APPLY_DAMAGE, HandleApplyDamage);

            // A player finishing loading gets the current state from SendRosterState.
            ModuleHost.Session.PlayerGameLoaded += SendRosterState;
            Log.Info("[PlayerState] Module installed - XP/gold/health/death handlers ready.");
        }

        /// <summary>
        /// Host catch-up for a newly loaded player: the progress snapshot first, then each other
        /// player's health (damage 0, only if valid), level and, if downed, a death at that
        /// player's last synced position.
        /// </summary>
        private void SendRosterState(LobbyPlayer recipient)
        {
            if (!Net.Net.IsHost || recipient?.Connection == null) return;
            SendProgressSnapshot(recipient.Connection);
            foreach (var player in ModuleHost.Session.Players())
            {
                if (player.Uuid == recipient.Uuid) continue;
                if (IsValidHealth(player.CurrentHealth, player.MaxHealth, 0))
                    Net.Net.Send(recipient.Connection, new PlayerDamagePacket(player.Uuid, player.CurrentHealth, player.MaxHealth, 0));
                Net.Net.Send(recipient.Connection, new PlayerLevelUpPacket(player.Uuid, player.Level));
                if (player.IsDead) Net.Net.Send(recipient.Connection, new PlayerDeathPacket(player.Uuid, ModuleHost.PlayerSync.GetLatestPosition(player.Uuid)));
            }
        }

        public void OnSessionStart(bool isHost) => ResetRunState();

        public void OnSessionEnd() => ResetRunState();

        /// <summary>
        /// A downed player stays in the scene so others can find/fight stragglers until
        /// the next portal back. We just hold hp at 1.
        /// </summary>
        public void Tick()
        {
            TickSharedProgress();
            // The hp hold is skipped during the collective finish so FinishAllDead's hp of 0
            // sticks.
            if (LocalIsDowned && !_finishingAllDead)
            {
                PlayerHealth h = ResolveLocalHealth();
                if (h != null) h.hp = 1;
            }
            else if (_pendingLocalRevive && ModuleHost.Session.LocalGameplayReady
                     && MyPlayer.Instance != null && MyPlayer.Instance.gameObject.activeInHierarchy)
            {
                PlayerHealth h = ResolveLocalHealth();
                if (h is { maxHp: > 0 })
                {
                    // Refresh only the private player's max health at the portal; shared
                    // XP/gold/level is authoritative and must never be recreated here.
                    h.Heal(h.maxHp, false);
                    LobbyPlayer self = ModuleHost.Session.GetPlayer(ModuleHost.Session.LocalUuid);
                    if (self != null) { self.CurrentHealth = h.hp; self.MaxHealth = h.maxHp; }
                    // The flag clears only after a successful heal. A player with no positive
                    // maxHp yet is retried next tick.
                    _pendingLocalRevive = false;
                }
            }

            int scene = SceneManager.GetActiveScene().handle;
            int playerInstance = MyPlayer.Instance == null ? 0 : MyPlayer.Instance.GetInstanceID();
            // A new scene handle or a different local player instance (0 when absent) reopens
            // death reporting and the run-over broadcast.
            if (_sceneHandle != scene || _localPlayerInstanceId != playerInstance)
            {
                _sceneHandle = scene;
                _localPlayerInstanceId = playerInstance;
                _localDeathReported = false;
                _allDeadBroadcast = false;
                // reportedDeadPlayers is cleansed on scene change too
                _reportedDeadPlayers.Clear();
            }
        }

        private void HandleClientXp(NetReader reader, Connection from) => HandleProgressRequest(reader, from, true);
        private void HandleClientGold(NetReader reader, Connection from) => HandleProgressRequest(reader, from, false);

        private void HandleClientHealth(NetReader reader, Connection from)
        {
            float current = reader.ReadFloat();
            float max = reader.ReadFloat();
            float damage = reader.ReadFloat();
            if (!IsActiveSender(from) || !AllowRate(_healthRates, from, MaxHealthPacketsPerSecond) || !IsValidHealth(current, max, damage))
            {
                Log.Warn($"[PlayerState] Rejected invalid or excessive PLAYER_HEALTH_PACKET from connId={from.Id}.");
                return;
            }
            LobbyPlayer player = ModuleHost.Session.GetPlayer(from.PlayerUuid);
            if (player == null) return;
            player.CurrentHealth = current;
            player.MaxHealth = max;
            // Rebroadcast to everyone except the reporter, keeping its damage figure.
            Net.Net.BroadcastExcept(from, new PlayerDamagePacket(player.Uuid, current, max, damage));
        }

        private void HandleClientDeath(NetReader reader, Connection from)
        {
            if (!IsActiveSender(from)) return;
            LobbyPlayer player = ModuleHost.Session.GetPlayer(from.PlayerUuid);
            // A duplicate death report from the same player is ignored until ResetPlayerLife or a
            // scene reset.
            if (player == null || !_reportedDeadPlayers.Add(player.Uuid)) return;
            player.IsDead = true;
            // The packet carries no position, so the host uses the last synced position.
            Vector3 position = ModuleHost.PlayerSync.GetLatestPosition(player.Uuid);
            Net.Net.BroadcastExcept(from, new PlayerDeathPacket(player.Uuid, position));
            Log.Info($"[PlayerState] Client uuid={player.Uuid} reported death (downed).");
            ModuleHost.RunState.ObservePlayerDowned(player.Uuid);
            CheckAllDead();
        }

        private void CheckAllDead()
        {
            // Host-only, and at most once until BeginStageRevival or a scene/player change clears
            // _allDeadBroadcast.
            if (!Net.Net.IsHost || _allDeadBroadcast) return;
            // Only players whose game is loaded are considered.
            if (!SessionParticipation.AllActiveParticipantsDead(ModuleHost.Session.Players(),
                    uuid => ModuleHost.Session.IsPlayerGameLoaded(uuid))) return;

            _allDeadBroadcast = true;
            Log.Info("[PlayerState] All players downed - ending the run.");
            Net.Net.Broadcast(new RunOverPacket());
            // After broadcasting, the host also triggers its own single native Game Over.
            FinishAllDead();
        }

        private void HandleLevelUp(NetReader reader, Connection from)
        {
            ushort uuid = reader.ReadUShort();
            int level = reader.ReadInt();
            // Uuid 0 and levels outside 1..MaxLevel are refused; an unknown uuid is ignored.
            if (uuid == 0 || level < 1 || level > MaxLevel) return;
            LobbyPlayer player = ModuleHost.Session.GetPlayer(uuid);
            if (player != null) player.Level = level;
        }

        private void HandlePlayerDamage(NetReader reader, Connection from)
        {
            ushort uuid = reader.ReadUShort();
            float current = reader.ReadFloat();
            float max = reader.ReadFloat();
            float damage = reader.ReadFloat();

            if (uuid == 0 || !IsValidHealth(current, max, damage))
            {
                Log.Warn("[PlayerState] Rejected invalid PLAYER_DAMAGE packet.");
                return;
            }

            LobbyPlayer player = ModuleHost.Session.GetPlayer(uuid);
            if (player == null) return;
            player.CurrentHealth = current;
            player.MaxHealth = max;
            // Don't spawn damage text here - the hit is already on screen from the attacker's own view.
        }

        private void HandleApplyDamage(NetReader reader, Connection from)
        {
            ushort uuid = reader.ReadUShort();
            int amount = reader.ReadInt();
            // Client-only, and only for packets addressed to the local uuid with an amount in
            // 1..MaxProgressAmount.
            if (Net.Net.IsHost || uuid != ModuleHost.Session.LocalUuid || amount <= 0 || amount > MaxProgressAmount) return;

            if (!ModuleHost.Session.LocalGameplayReady || LocalIsDowned) return;
            PlayerHealth ph = ResolveLocalHealth();
            if (ph == null) { Log.Warn("[PlayerState] APPLY_DAMAGE with no local PlayerHealth to apply to."); return; }
            try
            {
                ApplyingNetworkDamage = true;
                ph.DamagePlayerExternal(amount, 0f, Vector3.zero, false, "network", DcFlags.None,
                    EDamageEffect.None, null);
            }
            catch (Exception ex)
            {
                Log.Warn("[PlayerState] Failed to apply server contact damage: " + ex.Message);
                // If the native damage fails, no health report is sent.
                return;
            }
            finally { ApplyingNetworkDamage = false; }

            // Resynchronize health/lethality through the host's normal, bounded health path.
            try { ObserveLocalDamage(ph.hp, ph.maxHp, amount); }
            catch { }
        }

        /// <summary>Current <c>PlayerHealth</c>; the singleton resolves after portaling
        /// into a new run, even if we held a local reference earlier.</summary>
        private PlayerHealth ResolveLocalHealth()
        {
            // Re-read on every call. An exception anywhere in the chain is reported as null.
            try { return MyPlayer.Instance?.inventory?.playerHealth; }
            catch { return null; }
        }

        /// <summary>
        /// Allows a fresh death report for uuid. For the local player this also reopens
        /// ObserveLocalDeath.
        /// </summary>
        internal void ResetPlayerLife(ushort uuid)
        {
            _reportedDeadPlayers.Remove(uuid);
            if (uuid == ModuleHost.Session.LocalUuid) _localDeathReported = false;
        }

        internal bool InterceptLocalDeath(PlayerHealth health)
        {
            // Returns false, leaving health untouched, outside a ready session, during the
            // collective finish, or for a PlayerHealth that isn't the local one. Otherwise it
            // returns true after setting hp to 1 and reporting the downing.
            if (!Net.Net.InSession || !ModuleHost.Session.LocalGameplayReady || _finishingAllDead ||
                !ReferenceEquals(health, ResolveLocalHealth())) return false;
            health.hp = 1;       // keep Evolve stage logic alive for teammates; authority controls entry
            ObserveLocalDeath();
            return true;
        }

        internal void BeginStageRevival()
        {
            if (_finishingAllDead) return;
            // Must be read before the loop clears IsDead, because LocalIsDowned reads that flag.
            bool local = LocalIsDowned;
            foreach (var player in ModuleHost.Session.Players())
            {
                if (!player.IsParticipant) continue;
                bool wasDead = player.IsDead;
                player.IsDead = false;
                ResetPlayerLife(player.Uuid);
                // Remote bodies are revived through PlayerSync. The local player is revived later
                // by Tick through _pendingLocalRevive.
                if (wasDead && !player.IsLocal) ModuleHost.PlayerSync.ReviveRemote(player.Uuid);
            }
            _allDeadBroadcast = false;
            if (local)
            {
                _pendingLocalRevive = true;
                Log.Info("[PlayerState] Stage transition - local player will revive on the new stage.");
            }
        }

        internal void FinishAllDead()
        {
            if (_finishingAllDead) return;
            // Set before hp goes to 0 so Tick's 1-hp hold and InterceptLocalDeath both stand aside
            // for this death.
            _finishingAllDead = true;
            PlayerHealth ph = ResolveLocalHealth();
            if (ph != null)
            {
                ph.hp = 0;
                ph.PlayerDied(); // one guarded native Game Over for the collective outcome
            }
        }

        /// <summary>
        /// True during the collective finish, or whenever this process isn't the dedicated
        /// authority.
        /// </summary>
        internal bool AllowNativeDeath
            => _finishingAllDead || !DedicatedHostModule.IsAuthority;

        internal void ResetForNewRun() => ResetRunState();

        /// <summary>
        /// Host sends damage to the owning client, which applies it in HandleApplyDamage. Targets
        /// that are downed, unloaded or have no connection get nothing.
        /// </summary>
        internal void ServerApplyProxyDamage(ushort uuid, int amount)
        {
            if (!Net.Net.IsHost || amount <= 0) return;
            LobbyPlayer proxy = ModuleHost.Session.GetPlayer(uuid);
            if (proxy?.Connection == null || !IsActiveSender(proxy.Connection)) return;
            Net.Net.Send(proxy.Connection, new PlayerApplyDamagePacket(uuid, amount));
        }

        private void HandlePlayerDeath(NetReader reader, Connection from)
        {
            ushort uuid = reader.ReadUShort();
            Vector3 pos = new(reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat());
            if (uuid == 0 || !IsFinite(pos.x) || !IsFinite(pos.y) || !IsFinite(pos.z))
            {
                Log.Warn("[PlayerState] Rejected invalid PLAYER_DEATH packet.");
                return;
            }
            LobbyPlayer player = ModuleHost.Session.GetPlayer(uuid);
            // The local player's own downing is handled by ObserveLocalDeath, so packets naming it
            // are ignored.
            if (player == null || player.IsLocal) return;
            player.IsDead = true;
            ModuleHost.PlayerSync.MarkRemoteDead(uuid);
            ModuleHost.RunState.ObservePlayerDowned(uuid);
            Log.Info($"[PlayerState] Marked remote uuid={uuid} dead.");
        }

        /// <summary>
        /// After the local player levels up, broadcast so remote clients can reflect it.
        /// </summary>
        internal void ObserveLocalLevel(int level)
        {
            // Only a host that isn't the dedicated authority broadcasts; clients return at the
            // next check.
            if (DedicatedHostModule.IsAuthority) return;
            if (!Net.Net.InSession || !ModuleHost.Session.LocalGameplayReady || !Net.Net.IsHost || level < 1 || level > MaxLevel) return;

            LobbyPlayer player = ModuleHost.Session.GetPlayer(ModuleHost.Session.LocalUuid);
            if (player != null) player.Level = level;
            Net.Net.Broadcast(new PlayerLevelUpPacket(ModuleHost.Session.LocalUuid, level));
        }

        /// <summary>
        /// Called from the <c>PlayerHealth.DamagePlayer</c> postfix when the local health
        /// changed. Clients update their own record and send to host; the host updates the
        /// authoritative record and rebroadcasts.
        /// </summary>
        internal void ObserveLocalDamage(float currentHealth, float maxHealth, float damage)
        {
            if (DedicatedHostModule.IsAuthority) return;
            // Damage must be positive, so heals and zero-damage changes are not sent.
            if (!Net.Net.InSession || !ModuleHost.Session.LocalGameplayReady || !IsValidHealth(currentHealth, maxHealth, damage) || damage <= 0) return;

            ushort uuid = ModuleHost.Session.LocalUuid;
            LobbyPlayer player = ModuleHost.Session.GetPlayer(uuid);
            if (player != null)
            {
                player.CurrentHealth = currentHealth;
                player.MaxHealth = maxHealth;
            }

            if (Net.Net.IsHost) Net.Net.Broadcast(new PlayerDamagePacket(uuid, currentHealth, maxHealth, damage));
            else Net.Net.SendToHost(new ClientHealthPacket(currentHealth, maxHealth, damage));
        }

        /// <summary>Called after the local player is actually downed.</summary>
        internal void ObserveLocalDeath()
        {
            if (DedicatedHostModule.IsAuthority) return;
            // Fires once until ResetPlayerLife or a scene/player change clears
            // _localDeathReported.
            if (!Net.Net.InSession || !ModuleHost.Session.LocalGameplayReady || _localDeathReported) return;
            _localDeathReported = true;
            ushort uuid = ModuleHost.Session.LocalUuid;
            LobbyPlayer player = ModuleHost.Session.GetPlayer(uuid);
            if (player != null) player.IsDead = true;
            if (Net.Net.IsHost)
            {
                // The host fills in its own position and records itself in _reportedDeadPlayers
                // before the all-dead check. A client sends a bare packet, and the host supplies
                // the position.
                Vector3 pos = MyPlayer.Instance == null ? Vector3.zero : MyPlayer.Instance.transform.position;
                _reportedDeadPlayers.Add(uuid);
                Net.Net.Broadcast(new PlayerDeathPacket(uuid, pos));
                CheckAllDead();
            }
            else Net.Net.SendToHost(new ClientPlayerDiedPacket());
            Log.Info("[PlayerState] Local player downed until the next portal; authority continues.");
            ModuleHost.RunState.ObservePlayerDowned(uuid);
        }

        private static bool LocalCanGain
        {
            get
            {
                // False before gameplay is ready, when the local record is missing, or when it is
                // marked dead.
                if (!ModuleHost.Session.LocalGameplayReady) return false;
                LobbyPlayer local = ModuleHost.Session.GetPlayer(ModuleHost.Session.LocalUuid);
                return local is { IsDead: false };
            }
        }
        private static bool IsActiveSender(Connection from)
        {
            LobbyPlayer player = from == null ? null : ModuleHost.Session.GetPlayer(from.PlayerUuid);
            // The connection must be the one currently bound to that player, and the player must
            // be alive and loaded.
            return ModuleHost.Session.LocalGameplayReady && player != null && ReferenceEquals(player.Connection, from) &&
                   !player.IsDead && ModuleHost.Session.IsPlayerGameLoaded(player.Uuid);
        }
        /// <summary>
        /// For example, with a maximum of 120: a first packet at t=10.0 opens a window with count
        /// 1, and the 121st before t=11.0 closes the connection and returns false. A packet at
        /// t≥11.0 starts a new window. The struct is a copy, so it is written back.
        /// </summary>
        private static bool AllowRate(Dictionary<int, RateWindow> windows, Connection from, int maximum)
        {
            float now = Time.unscaledTime;
            if (!windows.TryGetValue(from.Id, out RateWindow window) || now - window.Start >= 1f)
            {
                windows[from.Id] = new RateWindow(now, 1);
                return true;
            }
            window.Count++;
            windows[from.Id] = window;
            if (window.Count > maximum) { from.Close(); return false; }
            return true;
        }
        /// <summary>
        /// Requires finite values, 0 &lt; max ≤ MaxHealth, 0 ≤ current ≤ max, and 0 ≤ damage ≤
        /// MaxHealth.
        /// </summary>
        private static bool IsValidHealth(float currentHealth, float maxHealth, float damage)
            => IsFinite(currentHealth) && IsFinite(maxHealth) && IsFinite(damage)
               && maxHealth > 0 && maxHealth <= MaxHealth && currentHealth >= 0 && currentHealth <= maxHealth
               && damage >= 0 && damage <= MaxHealth;
        private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        /// <summary>
        /// Clears progress, rate windows, death tracking and revive state, and forces the next Tick
        /// to treat the scene as new.
        /// </summary>
        private void ResetRunState()
        {
            ResetSharedProgress();
            _progressRates.Clear();
            _healthRates.Clear();
            _reportedDeadPlayers.Clear();
            _localDeathReported = false;
            _allDeadBroadcast = false;
            _localPlayerInstanceId = 0;
            _sceneHandle = int.MinValue;
            ApplyingNetworkXp = ApplyingNetworkGold = ApplyingNetworkDamage = false;
            _finishingAllDead = false;
            _pendingLocalRevive = false;
        }

        // Host-authority entries for locally queued purchase costs.
        internal bool TrySpendPurchaseGold(int amount)
        {
            // Host-only and bounded. Returns false with no publish when the pool refuses the
            // spend.
            if (!Net.Net.IsHost || amount <= 0 || amount > MaxProgressAmount || !EnsureSharedProgress() || !_sharedProgress.ChangeGold(-amount)) return false;
            PublishSharedProgress();
            return true;
        }
        internal void RefundPurchaseGold(int amount)
        {
            // Refunds return the amount to the pool and publish only when the pool accepts.
            if (Net.Net.IsHost && amount > 0 && amount <= MaxProgressAmount && EnsureSharedProgress() && _sharedProgress.ChangeGold(amount)) PublishSharedProgress();
        }

        /// <summary>
        /// Local death sent once per life; all-dead broadcast sent once; last seen local player
        /// instance id.
        /// </summary>
        private bool _localDeathReported;
        private bool _allDeadBroadcast;
        private int _localPlayerInstanceId;
        /// <summary>
        /// True from FinishAllDead until ResetRunState; blocks revival and the 1-hp hold.
        /// </summary>
        private bool _finishingAllDead;
        /// <summary>
        /// Set by BeginStageRevival and cleared by Tick after healing the local player.
        /// </summary>
        private bool _pendingLocalRevive;
    }
}
