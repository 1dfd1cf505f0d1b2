/*
 * Mirrors each participant's combat cosmetics (weapon attacks, constant attacks, projectiles, item
 * projectiles, playing effects and captured detached effects) to the other players as transforms
 * plus renderer state. Every 0.1 s Tick gathers the local player's objects into a
 * CosmeticSnapshot; a client sends it to the host, and the host relays it to every loaded player.
 * Receivers clone the matching prefab from their own catalogue, strip its scripts, colliders,
 * rigidbodies and audio, then place it, animate its meshes and destroy it once it leaves a
 * snapshot or its owner goes quiet for 2 s. The prefab catalogue is rebuilt every 2 s and shared
 * by both directions, so a key that is missing or ambiguous is skipped by the sender and rejected
 * by the host. A change of active scene clears all of this state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Il2Cpp;
using Il2CppAssets.Scripts.Actors.Player;
using Il2CppAssets.Scripts.Game.Combat.ConstantAttacks;
using Il2CppAssets.Scripts.Inventory__Items__Pickups.Items;
using Il2CppAssets.Scripts.Inventory__Items__Pickups.Items.ItemImplementations;
using Il2CppAssets.Scripts.Inventory__Items__Pickups.Weapons;
using Il2CppAssets.Scripts.Inventory__Items__Pickups.Weapons.Attacks;
using Il2CppAssets.Scripts.Inventory__Items__Pickups.Weapons.Projectiles;
using Il2CppAssets.Scripts.Objects.Pooling;
using Il2CppAssets.Scripts.Utility;
using Multibonk.Modules.PlayerState;
using Multibonk.Net;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace Multibonk.Modules.CombatVisuals;
// Transmits cosmetic identities only. The receiver's native game creates its
// collider/hitbox logic and uses its own health, rather than trusting transforms.
public sealed class CombatVisualSyncModule : IModule
{
    /// <summary>
    /// Packet handled by ReceiveClient on the host, carrying one client's own snapshot.
    /// </summary>
    private const int CombatVisualPacketId = 18;
    /// <summary>
    /// Packet handled by ReceiveHost on clients, carrying a snapshot relayed by the host.
    /// </summary>
    private const int CombatVisualRelayPacketId = 37;
    /// <summary>
    /// OR'd with a weapon's EWeapon value so a held attack root and that weapon's projectile get
    /// distinct keys, e.g. weapon 5 gives projectile key 5 and attack key 0x20000005.
    /// </summary>
    private const int AttackKeyFlag = 0x20000000;
    /// <summary>
    /// Projectile key looked up in the prefab catalogue when describing dice prefabs for
    /// diagnostics.
    /// </summary>
    private const int DiceProjectileKey = 26;
    /// <summary>
    /// Caps both the entries in one snapshot and the number of detached effects tracked at once.
    /// </summary>
    private const int MaxEntries = 64;
    /// <summary>
    /// Renderer data per snapshot must fit in MaxSnapshotBytes minus SnapshotHeaderBytes, so the
    /// first captured entry may use up to 16384 - 3140 = 13244 bytes and each later one gets only
    /// what remains.
    /// </summary>
    private const int MaxSnapshotBytes = 16384;
    private const int SnapshotHeaderBytes = 3140;

    /// <summary>
    /// Prefab catalogue: EWeapon value, attack-flagged value or item key, mapped to the local
    /// prefab that receivers clone.
    /// </summary>
    private readonly Dictionary<int, GameObject> _prefabs = new();
    /// <summary>
    /// Receiver-side visuals per owning player uuid, keyed by the entry id that the sender
    /// assigned.
    /// </summary>
    private readonly Dictionary<ushort, Dictionary<int, Visual>> _remote = new();
    /// <summary>
    /// Time of each owner's last applied snapshot; Tick drops owners whose last snapshot is more
    /// than 2 s old.
    /// </summary>
    private readonly Dictionary<ushort, float> _lastReceived = new();
    /// <summary>
    /// Host-side earliest time the next snapshot from each sender is accepted.
    /// </summary>
    private readonly Dictionary<ushort, float> _nextReceive = new();
    /// <summary>
    /// First prefab name registered for each item key, used to detect two prefabs that share a key.
    /// </summary>
    private readonly Dictionary<int, string> _itemNames = new();
    /// <summary>
    /// Item keys seen for more than one prefab; they are removed from the catalogue and never sent
    /// or accepted until Clear.
    /// </summary>
    private readonly HashSet<int> _ambiguousItems = new();
    /// <summary>
    /// Item keys of EffectPlayer prefabs whose particle systems are started explicitly when their
    /// clone first activates.
    /// </summary>
    private readonly HashSet<int> _playingParticlePrefabs = new();
    /// <summary>
    /// Inactive parent that clones are instantiated under, so the clones start inactive.
    /// </summary>
    private GameObject? _inactiveRoot;
    private float _nextSend, _nextScan, _nextRenderWarning, _nextHeldScan;
    private WeaponAttack[] _heldAttacks = Array.Empty<WeaponAttack>();
    private ConstantAttack[] _constantAttacks = Array.Empty<ConstantAttack>();
    private int _rendererBytes, _capturedRenderers, _omittedRenderers;
    private int _localHeld, _localItems, _localProjectiles;
    private int _ownedAttackRoots, _renderedAttackRoots;
    private int _peakLocalHeld, _peakLocalItems, _peakLocalProjectiles;
    private int _sentNonemptySnapshots, _receivedNonemptySnapshots;
    /// <summary>
    /// Ids for detached effects, counted up from int.MinValue; AddEntry uses instance ids instead.
    /// </summary>
    private int _nextEffectId = int.MinValue;
    /// <summary>
    /// Detached effects by effect id; _detachedInstances maps the source's instance id back to that
    /// effect id, so both must change together.
    /// </summary>
    private readonly Dictionary<int, CapturedEffect> _detached = new();
    private readonly Dictionary<int, int> _detachedInstances = new();
    /// <summary>
    /// Handle of the scene seen last; when it changes, Tick clears all state.
    /// </summary>
    private int _scene;

    /// <summary>
    /// Set by Install so that code without a reference can reach the module, for example to report
    /// detached effects.
    /// </summary>
    internal static CombatVisualSyncModule? Active { get; private set; }

    /// <summary>
    /// A detached effect's latest captured entry, its source object, the source's instance id
    /// (needed to clean the reverse map after the source is gone) and its capture time, used for
    /// the 10 s lifetime and the 0.2 s grace period.
    /// </summary>
    private sealed class CapturedEffect
    {
        internal CosmeticSnapshot.Entry Entry;
        internal GameObject Source;
        internal int Instance;
        internal float Started;

        internal CapturedEffect(CosmeticSnapshot.Entry entry, GameObject source, int instance, float started)
        {
            Entry = entry;
            Source = source;
            Instance = instance;
            Started = started;
        }
    }

    /// <summary>
    /// Receiver-side clone of one remote entry. The sets persist across snapshots and are handed to
    /// RendererSnapshot.Apply every time the entry is updated.
    /// </summary>
    private sealed class Visual
    {
        private readonly List<MeshTrack> _meshes;
        internal GameObject Root { get; }
        internal int Weapon { get; }
        /// <summary>
        /// Number of mesh tracks, reported by diagnostics.
        /// </summary>
        internal int MeshAnimations => _meshes.Count;
        internal readonly HashSet<ushort> InitializedParticles = new();
        internal readonly HashSet<int> NativeMeshFilters = new();
        internal readonly Dictionary<ushort, bool> PrefabParticleEmission = new();

        internal Visual(GameObject root, int weapon, List<MeshTrack> meshes)
        {
            Root = root; Weapon = weapon; _meshes = meshes;
        }

        /// <summary>
        /// Root compares equal to null once Unity has destroyed the clone, so no further meshes are
        /// driven after that.
        /// </summary>
        internal void TickMeshes(float elapsed)
        {
            if (Root == null) return;
            foreach (var mesh in _meshes) mesh.Tick(elapsed, NativeMeshFilters);
        }
    }

    private sealed class MeshTrack
    {
        private readonly MeshFilter? _filter;
        private readonly Mesh[] _frames;
        private readonly float _fps;
        private float _tick;

        internal MeshTrack(MeshFilter? filter, Mesh[] frames, float fps, int tick)
        {
            _filter = filter;
            _frames = frames;
            _fps = fps;
            // A negative starting tick is clamped to frame 0.
            _tick = Math.Max(0, tick);
        }

        internal void Tick(float elapsed, HashSet<int> ownerDrivenFilters)
        {
            // The visual and Shoe_Piatto's hidden hitbox share one MeshFilter. The receiver's native
            // logic drives that filter; overwriting it here moves the hit region without a snapshot.
            if (_filter == null || ownerDrivenFilters.Contains(_filter.GetInstanceID())) return;
            // Advances by elapsed times fps and wraps, e.g. with 8 frames at 12 fps, a tick of 7.9
            // plus 0.1 s gives 9.1 % 8 = 1.1, so frame 1 is shown; a negative elapsed time adds
            // nothing.
            _tick = (_tick + Math.Max(0f, elapsed) * _fps) % _frames.Length;
            _filter.sharedMesh = _frames[(int)_tick];
        }
    }

    /// <summary>
    /// Instance ids of enabled renderers under the entries captured in the latest send; cleared at
    /// each send and used only for diagnostics.
    /// </summary>
    private readonly HashSet<int> _localRenderers = new();

    /// <summary>
    /// Starts tracking a short-lived effect object, capturing one frame at once so the effect is
    /// sent even if it ends before the next send. It is refused while the local player is not
    /// ready, not a participant, downed, or already tracking MaxEntries effects.
    /// </summary>
    internal void CaptureDetached(GameObject? source)
    {
        if (!Multibonk.Net.Net.InSession || !ModuleHost.Session.LocalGameplayReady || source == null
            || ModuleHost.Session.GetPlayer(ModuleHost.Session.LocalUuid)?.IsParticipant != true
            || !source.activeInHierarchy || _detached.Count >= MaxEntries || PlayerStateSyncModule.LocalIsDowned) return;
        // Objects with these components are already found by Tick's own scans, so they are not
        // tracked a second time here.
        if (source.GetComponent<ProjectileBase>() != null || source.GetComponent<WeaponAttack>() != null
            || source.GetComponent<ConstantAttack>() != null || source.GetComponent<ItemProjectile>() != null) return;
        // The catalogue may be empty after Clear; the refresh is throttled to one scan every 2 s.
        RefreshPrefabs(Time.unscaledTime);
        int key = CosmeticSnapshot.ItemKey(PrefabName(source));
        // Only unambiguous catalogued item keys are kept, the same test KnownKey applies on the
        // host.
        if (!_prefabs.ContainsKey(key) || _ambiguousItems.Contains(key)) return;
        int id = _nextEffectId++;
        var initial = CaptureEffectFrame(source, id, key);
        if (initial == null) return;
        // Tracking the same object again replaces its earlier effect id instead of sending it
        // twice.
        ForgetDetached(source);
        int instance = source.GetInstanceID();
        _detached[id] = new(initial, source, instance, Time.unscaledTime);
        _detachedInstances[instance] = id;
    }

    /// <summary>
    /// Stops tracking the source and removes it from both maps; an unknown source does nothing.
    /// </summary>
    internal void ForgetDetached(GameObject? source)
    {
        if (source == null) return;
        int instance = source.GetInstanceID();
        if (_detachedInstances.TryGetValue(instance, out int id))
        {
            _detached.Remove(id);
            _detachedInstances.Remove(instance);
        }
    }

    /// <summary>
    /// Builds an entry from the source's world transform in the 10-float layout (position, rotation
    /// quaternion, lossy scale) that Apply reads back. It returns null for a transform that
    /// CosmeticSnapshot rejects or an object with no captured renderers.
    /// </summary>
    private static CosmeticSnapshot.Entry? CaptureEffectFrame(GameObject source, int id, int key)
    {
        var position = source.transform.position;
        var rotation = source.transform.rotation;
        var scale = source.transform.lossyScale;
        var transform = new[] { position.x, position.y, position.z,
            rotation.x, rotation.y, rotation.z, rotation.w, scale.x, scale.y, scale.z };
        if (!CosmeticSnapshot.Entry.Valid(transform)) return null;
        // Uses a fixed 4096-byte renderer budget; the send loop later checks the total against the
        // snapshot budget.
        var renderers = RendererSnapshot.Capture(source, 4096, out _, out _);
        return renderers.Count == 0 ? null : new(id, key, transform, renderers);
    }

    /// <summary>
    /// Host and client handlers are both registered; each handler checks its own role before
    /// acting.
    /// </summary>
    public void Install(PacketRegistry registry)
    {
        Active = this;
        registry.RegisterIncomingHost(CombatVisualPacketId, ReceiveClient);
        registry.RegisterIncomingClient(CombatVisualRelayPacketId, ReceiveHost);
    }
    public void OnSessionStart(bool isHost) => Clear();
    public void OnSessionEnd() => Clear();

    /// <summary>
    /// Runs every frame. It removes stale owners and advances remote mesh animation every frame,
    /// and it builds and sends the local snapshot at most every 0.1 s.
    /// </summary>
    public void Tick()
    {
        int scene = SceneManager.GetActiveScene().handle;
        // Prefabs and clones belong to the previous scene, so everything is reset first.
        if (scene != _scene) { Clear(); _scene = scene; }
        if (!Multibonk.Net.Net.InSession || !ModuleHost.Session.LocalGameplayReady) return;
        float now = Time.unscaledTime;
        RefreshPrefabs(now);
        NativeCosmeticAssets.Refresh();
        // Keys are copied because Remove changes _remote. IsDead != false also removes owners who
        // are no longer known to the session.
        foreach (ushort owner in new List<ushort>(_remote.Keys))
            if (ModuleHost.Session.GetPlayer(owner)?.IsDead != false
                || !_lastReceived.TryGetValue(owner, out float received) || now - received > 2f) Remove(owner);
        // Remote meshes only advance while game time runs, so a pause freezes them.
        if (!MyTime.paused && MyTime.timeScale is > 0f)
            foreach (var visuals in _remote.Values) foreach (var visual in visuals.Values)
                    visual.TickMeshes(Time.deltaTime);
        // _nextSend is advanced before the participant check, so non-participants are also polled
        // only every 0.1 s.
        if (now < _nextSend) return;
        _nextSend = now + 0.1f;
        // A non-participant sends nothing; a downed participant still sends an empty snapshot,
        // which makes receivers destroy that owner's visuals.
        if (ModuleHost.Session.GetPlayer(ModuleHost.Session.LocalUuid)?.IsParticipant != true) return;

        // Per-send counters are reset here so diagnostics show the latest snapshot only.
        var entries = new List<CosmeticSnapshot.Entry>();
        _localRenderers.Clear();
        _localHeld = _localItems = _localProjectiles = 0;
        _capturedRenderers = _omittedRenderers = _rendererBytes = 0;
        _ownedAttackRoots = _renderedAttackRoots = 0;
        var player = MyPlayer.Instance;
        if (!PlayerStateSyncModule.LocalIsDowned && player != null)
        {
            // Whole-scene searches are cached for 0.5 s; cached objects can be destroyed in the
            // meantime, which the null checks below handle.
            if (now >= _nextHeldScan)
            {
                _heldAttacks = UnityEngine.Object.FindObjectsOfType<WeaponAttack>();
                _constantAttacks = UnityEngine.Object.FindObjectsOfType<ConstantAttack>();
                _nextHeldScan = now + 0.5f;
            }
            foreach (var attack in _heldAttacks)
            {
                if (attack == null || attack.player != player || attack.weaponBase?.weaponData == null) continue;
                _ownedAttackRoots++;
                if (attack.GetComponentsInChildren<Renderer>(false).Length > 0) _renderedAttackRoots++;
                AddEntry(entries, attack, AttackKeyFlag | (int)attack.weaponBase.weaponData.eWeapon);
            }
            // ConstantAttack is matched to the player through the inventory: it is owned only when
            // its weaponBase is the same native object (same Il2Cpp pointer) as one of the
            // player's weapons.
            var weapons = player.inventory?.weaponInventory?.weapons;
            foreach (var constant in _constantAttacks)
            {
                if (constant == null || constant.weaponBase?.weaponData == null || weapons == null) continue;
                bool owned = false;
                foreach (var weapon in weapons.Values)
                    if (weapon != null && weapon.Pointer == constant.weaponBase.Pointer) { owned = true; break; }
                if (!owned) continue;
                _ownedAttackRoots++;
                if (constant.GetComponentsInChildren<Renderer>(false).Length > 0) _renderedAttackRoots++;
                AddEntry(entries, constant, AttackKeyFlag | (int)constant.weaponBase.weaponData.eWeapon);
            }
            // Native projectiles deactivate briefly during hit effects but remain alive; `destroyed` is
            // too narrow and can otherwise keep a retired visual until removal.
            foreach (var projectile in UnityEngine.Object.FindObjectsOfType<ProjectileBase>())
            {
                // Projectiles past the entry cap are dropped; timed-out projectiles are skipped
                // even while they stay active.
                if (entries.Count >= MaxEntries) break;
                if (projectile == null || projectile.weaponAttack == null || projectile.weaponAttack.player != player
                    || projectile.weaponBase?.weaponData == null || projectile.timedOut) continue;
                AddEntry(entries, projectile, (int)projectile.weaponBase.weaponData.eWeapon);
            }
            // Several item-owned pools never enter ProjectileBase.OnEnable and therefore need explicit
            // capture. Shared projectile pools also appear here and in the projectile component walk.
            var items = player.inventory?.itemInventory?.items;
            // AddEntry ignores ids already in this snapshot, so a pooled projectile found by both
            // walks is sent once.
            if (items != null) foreach (var item in items.Values)
            {
                    var harvester = item.TryCast<ItemSoulHarvester>();
                    if (harvester?.projectileLookup != null)
                        foreach (var pair in harvester.projectileLookup)
                            AddItemEntry(entries, pair.Value);
                    var cannon = item.TryCast<ItemSluttyCannon>();
                    if (cannon?.rocketLookup != null)
                        foreach (var pair in cannon.rocketLookup)
                            AddItemEntry(entries, pair.Value);
                    var campfire = item.TryCast<ItemCampfire>();
                    if (campfire?.campfire != null && campfire.isCampActive) AddItemEntry(entries, campfire.campfire);
                }
            // Global effect players are sent only while their particle system is playing.
            var effects = EffectManager.Instance;
            if (effects != null)
            {
                if (effects.activeGhostProjectiles != null)
                    foreach (var pair in effects.activeGhostProjectiles)
                        AddItemEntry(entries, pair.Value);
                AddPlayingEffect(entries, effects.electricPlugEffect);
                AddPlayingEffect(entries, effects.activeMirrorFx);
                AddPlayingEffect(entries, effects.activeZapFx);
            }
            // The true argument also finds effects on inactive children; AddPlayingEffect then
            // filters by isPlaying, and AddEntry by activeInHierarchy.
            foreach (var book in player.GetComponentsInChildren<HolyBookEffect>(true))
                AddPlayingEffect(entries, book.effectPlayer);
            foreach (var barrel in player.GetComponentsInChildren<ToxicBarrelEffect>(true))
                AddPlayingEffect(entries, barrel.effectPlayer);
            // A detached effect counts as live while its source is active and younger than 10 s.
            // An effect that is not live is still sent from its last frame until it is 0.2 s old,
            // so one that ends quickly can still be shown; after that it is forgotten.
            foreach (int effectId in new List<int>(_detached.Keys))
            {
                var captured = _detached[effectId];
                bool live = captured.Source != null && captured.Source.activeInHierarchy
                    && now < captured.Started + 10f;
                if (!live && now > captured.Started + 0.2f)
                {
                    _detached.Remove(effectId);
                    _detachedInstances.Remove(captured.Instance);
                    continue;
                }
                if (live)
                {
                    // Live effects are captured again each send; if capture fails, the previous
                    // frame is sent.
                    var refreshed = CaptureEffectFrame(captured.Source, effectId, captured.Entry.Weapon);
                    if (refreshed != null) captured.Entry = refreshed;
                }
                if (entries.Count >= MaxEntries) break;
                int heldBytes = 0;
                foreach (var renderer in captured.Entry.Renderers) heldBytes += renderer.WireSize;
                // An effect that would overflow the byte budget is skipped, but later smaller
                // effects are still tried.
                if (SnapshotHeaderBytes + _rendererBytes + heldBytes > MaxSnapshotBytes) continue;
                entries.Add(captured.Entry);
                _rendererBytes += heldBytes;
            }
        }
        _peakLocalHeld = Math.Max(_peakLocalHeld, _localHeld);
        _peakLocalItems = Math.Max(_peakLocalItems, _localItems);
        _peakLocalProjectiles = Math.Max(_peakLocalProjectiles, _localProjectiles);
        if (entries.Count > 0) _sentNonemptySnapshots++;
        // Owner is the local uuid. The host relays its own snapshot straight to every client; a
        // client sends to the host only.
        var packet = new CosmeticSnapshot(!Multibonk.Net.Net.IsHost, ModuleHost.Session.LocalUuid, entries);
        if (Multibonk.Net.Net.IsHost) Relay(packet, null); else Multibonk.Net.Net.SendToHost(packet);
    }

    /// <summary>
    /// Host handler for a client's snapshot. The packet is read before any check, and it is ignored
    /// unless the sender is an identified, loaded, living participant and the local game is ready.
    /// </summary>
    private void ReceiveClient(NetReader reader, Connection from)
    {
        var packet = CosmeticSnapshot.Read(reader, true);
        if (!Multibonk.Net.Net.IsHost || !ModuleHost.Session.LocalGameplayReady || from.PlayerUuid == 0
            || ModuleHost.Session.GetPlayer(from.PlayerUuid)?.IsParticipant != true
            || !ModuleHost.Session.IsPlayerGameLoaded(from.PlayerUuid)
            || ModuleHost.Session.GetPlayer(from.PlayerUuid)?.IsDead != false) return;
        float now = Time.unscaledTime;
        // Allows at most one snapshot per sender every 0.05 s; the slot is used up even when the
        // entry checks below then reject the packet.
        if (_nextReceive.TryGetValue(from.PlayerUuid, out float allowed) && now < allowed) return;
        _nextReceive[from.PlayerUuid] = now + 0.05f;
        // The owner is taken from the connection's uuid rather than from the packet.
        var normalized = new CosmeticSnapshot(false, from.PlayerUuid, packet.Entries);
        // One entry with a key unknown to the host, or one more than 200 units from the sender's
        // last synced position, discards the whole snapshot.
        foreach (var entry in packet.Entries)
            if (!KnownKey(entry.Weapon)
                || Vector3.Distance(Position(entry), ModuleHost.PlayerSync.GetLatestPosition(from.PlayerUuid)) > 200f) return;
        // The host draws the visuals itself, then forwards them to every loaded player except the
        // sender.
        ApplyIsolated(normalized);
        Relay(normalized, from);
    }

    /// <summary>
    /// Client handler for relayed snapshots. The local player's own visuals are never applied, and
    /// neither are those of a dead or non-participant owner.
    /// </summary>
    private void ReceiveHost(NetReader reader, Connection from)
    {
        var packet = CosmeticSnapshot.Read(reader, false);
        if (packet.Owner == ModuleHost.Session.LocalUuid
            || ModuleHost.Session.GetPlayer(packet.Owner)?.IsParticipant != true
            || ModuleHost.Session.GetPlayer(packet.Owner)?.IsDead != false) return;
        ApplyIsolated(packet);
    }

    /// <summary>
    /// Re-wraps the snapshot with the relay flag cleared and sends it to each loaded non-local
    /// player whose connection is not the excluded one.
    /// </summary>
    private void Relay(CosmeticSnapshot packet, Connection? except)
    {
        var normalized = new CosmeticSnapshot(false, packet.Owner, packet.Entries);
        foreach (var player in ModuleHost.Session.Players())
            if (!player.IsLocal && !ReferenceEquals(player.Connection, except)
                && ModuleHost.Session.IsPlayerGameLoaded(player.Uuid)) Multibonk.Net.Net.Send(player.Connection, normalized);
    }
    private static Vector3 Position(CosmeticSnapshot.Entry e) => new(e.Transform[0], e.Transform[1], e.Transform[2]);

    /// <summary>
    /// Apply runs inside CosmeticRenderBoundary, which returns the failure or null. On failure, all
    /// of that owner's visuals are destroyed but the host's receive throttle is kept, and the
    /// warning is logged at most once every 5 s.
    /// </summary>
    private void ApplyIsolated(CosmeticSnapshot packet)
    {
        var failure = CosmeticRenderBoundary.Apply(() => Apply(packet));
        if (failure == null) return;
        Remove(packet.Owner, true);
        if (Time.unscaledTime >= _nextRenderWarning)
        {
            _nextRenderWarning = Time.unscaledTime + 5f;
            Log.Warn($"[CombatVisuals] Local render failure for owner={packet.Owner}; cosmetics discarded: {failure.GetType().Name}: {failure.Message}");
        }
    }

    /// <summary>
    /// Makes this owner's clones match the snapshot exactly: ids are reused, created or replaced,
    /// and ids that are absent are destroyed, so an empty snapshot removes them all.
    /// </summary>
    private void Apply(CosmeticSnapshot packet)
    {
        if (packet.Entries.Count > 0) _receivedNonemptySnapshots++;
        RefreshPrefabs(Time.unscaledTime);
        if (!_remote.TryGetValue(packet.Owner, out var visuals)) _remote[packet.Owner] = visuals = new();
        _lastReceived[packet.Owner] = Time.unscaledTime;
        var seen = new HashSet<int>();
        foreach (var e in packet.Entries)
        {
            seen.Add(e.Id);
            // The same id now carries a different key, so the old clone cannot be reused.
            if (visuals.TryGetValue(e.Id, out var current) && current.Weapon != e.Weapon)
            {
                UnityEngine.Object.Destroy(current.Root);
                visuals.Remove(e.Id);
            }
            // A missing entry or a destroyed clone is rebuilt; keys with no local prefab are
            // skipped without error.
            if (!visuals.TryGetValue(e.Id, out var visual) || visual.Root == null)
            {
                if (!_prefabs.TryGetValue(e.Weapon, out var prefab) || prefab == null) continue;
                if (_inactiveRoot == null)
                {
                    _inactiveRoot = new GameObject("Multibonk_CosmeticStaging");
                    _inactiveRoot.SetActive(false);
                }
                // Being under the inactive root, the clone's components do not get Awake or
                // OnEnable calls while it is being stripped.
                var clone = UnityEngine.Object.Instantiate(prefab, _inactiveRoot.transform, false);
                clone.SetActive(false);
                // Build the replicated animation cursor before cosmetic initialisation can consume
                // one-shot logic. The clone remains inactive; this is never native gameplay.
                var meshes = CaptureMeshes(clone);
                // Strip execution, not just colliders. ProjectileBase.OnEnable would otherwise damage Players.
                foreach (var script in clone.GetComponentsInChildren<MonoBehaviour>(true))
                    UnityEngine.Object.DestroyImmediate(script);
                foreach (var collider in clone.GetComponentsInChildren<Collider>(true))
                    UnityEngine.Object.DestroyImmediate(collider);
                foreach (var body in clone.GetComponentsInChildren<Rigidbody>(true))
                    UnityEngine.Object.DestroyImmediate(body);
                foreach (var audio in clone.GetComponentsInChildren<AudioSource>(true))
                    UnityEngine.Object.DestroyImmediate(audio);
                clone.name = $"Multibonk_Cosmetic_{packet.Owner}_{e.Id}";
                // The clone moves to the scene root and stays inactive until its first placement.
                clone.transform.SetParent(null, false);
                visuals[e.Id] = visual = new(clone, e.Weapon, meshes);
            }
            var f = e.Transform;
            // Reads the layout written by AddEntry: indices 0-2 position, 3-6 quaternion, 7-9
            // scale.
            visual.Root.transform.SetPositionAndRotation(Position(e), new Quaternion(f[3], f[4], f[5], f[6]));
            visual.Root.transform.localScale = new(f[7], f[8], f[9]);
            // Activation, and any explicit particle start, happen only the first time a clone is
            // shown.
            if (!visual.Root.activeSelf)
            {
                visual.Root.SetActive(true);
                // Attack prefabs usually respond to an owner-side action. Projectile prefabs may emit
                // continuously, so only prefabs known to need an activation pulse are actively played.
                if (_playingParticlePrefabs.Contains(e.Weapon))
                    foreach (var system in visual.Root.GetComponentsInChildren<ParticleSystem>(false)) system.Play();
            }
            RendererSnapshot.Apply(visual.Root, e.Renderers, visual.InitializedParticles,
                visual.NativeMeshFilters, visual.PrefabParticleEmission);
        }
        foreach (int missing in new List<int>(visuals.Keys))
            if (!seen.Contains(missing)) { UnityEngine.Object.Destroy(visuals[missing].Root); visuals.Remove(missing); }
    }

    /// <summary>
    /// Appends one entry for an active component, unless the cap is reached, the transform is
    /// invalid or the id is already present. The id is the component's instance id, so the same
    /// object updates the same remote clone across snapshots.
    /// </summary>
    private void AddEntry(List<CosmeticSnapshot.Entry> entries, Component component, int key)
    {
        if (entries.Count >= MaxEntries || component == null || !component.gameObject.activeInHierarchy) return;
        var t = component.transform; var p = t.position; var s = t.lossyScale; var r = t.rotation;
        var transform = new[] { p.x, p.y, p.z, r.x, r.y, r.z, r.w, s.x, s.y, s.z };
        if (!CosmeticSnapshot.Entry.Valid(transform)) return;
        int id = component.GetInstanceID();
        foreach (var existing in entries) if (existing.Id == id) return;
        // The renderer budget is whatever remains of the snapshot, e.g. 13244 bytes for the first
        // entry; the renderers that do not fit are counted as omitted.
        var renderers = RendererSnapshot.Capture(component.gameObject,
            MaxSnapshotBytes - SnapshotHeaderBytes - _rendererBytes, out int usedBytes, out int omitted);
        _rendererBytes += usedBytes;
        _capturedRenderers += renderers.Count; _omittedRenderers += omitted;
        // The entry is added even with no captured renderers, so the receiver still places the
        // native prefab.
        entries.Add(new(component.GetInstanceID(), key, transform, renderers));
        if (CosmeticSnapshot.IsHeld(key)) _localHeld++;
        else if (CosmeticSnapshot.IsItem(key)) _localItems++;
        else _localProjectiles++;
        foreach (var renderer in component.GetComponentsInChildren<Renderer>(false))
            if (renderer.enabled) _localRenderers.Add(renderer.GetInstanceID());
    }

    /// <summary>
    /// Copies each AnimatedMesh's frames into a MeshTrack that starts at the component's current
    /// tick. If the component has no frames, the mesh list of the selected animation in its
    /// AnimationSO is used; tracks without a filter, without frames, with more than 4096 frames or
    /// with a non-positive fps are skipped.
    /// </summary>
    private static List<MeshTrack> CaptureMeshes(GameObject clone)
    {
        var tracks = new List<MeshTrack>();
        // Some replicated prefabs disable MonoBehaviours while leaving native state valid. AnimatedMesh
        // advances with MyTime; Unity's Time.timeScale also governs that clock, and a zero paused value
        // is therefore a legitimate frozen frame rather than a reason to ignore this component.
        foreach (var animation in clone.GetComponentsInChildren<AnimatedMesh>(true))
        {
            var frames = animation.AnimationMeshes;
            int fps = animation.AnimationSO?.AnimationFPS ?? 0;
            if ((frames == null || frames.Count == 0) && animation.AnimationSO?.Animations != null)
            {
                var actions = animation.AnimationSO.Animations;
                if (animation.AnimationIndex >= 0 && animation.AnimationIndex < actions.Count)
                    frames = actions[animation.AnimationIndex].Meshes;
            }
            if (animation.Filter == null || frames == null || frames.Count == 0 || frames.Count > 4096 || fps <= 0)
            { continue; }
            var copy = new Mesh[frames.Count];
            for (int i = 0; i < copy.Length; i++) copy[i] = frames[i];
            tracks.Add(new(animation.Filter, copy, fps, animation.Tick));
        }
        return tracks;
    }

    /// <summary>
    /// The key comes from the object's name without "(Clone)", so a pooled instance maps to its
    /// prefab's key. The object is sent only if that key is catalogued and unambiguous, the same
    /// test the host applies.
    /// </summary>
    private void AddItemEntry(List<CosmeticSnapshot.Entry> entries, Component? component)
    {
        if (component == null) return;
        int key = CosmeticSnapshot.ItemKey(PrefabName(component.gameObject));
        if (_prefabs.ContainsKey(key) && !_ambiguousItems.Contains(key)) AddEntry(entries, component, key);
    }
    private void AddPlayingEffect(List<CosmeticSnapshot.Entry> entries, EffectPlayer? effect)
    {
        if (effect != null && effect.ps != null && effect.ps.isPlaying) AddItemEntry(entries, effect);
    }

    /// <summary>
    /// Strips the instantiation suffix, e.g. "Rocket(Clone)" becomes "Rocket".
    /// </summary>
    private static string PrefabName(GameObject source) => source.name.Replace("(Clone)", "").Trim();
    /// <summary>
    /// Item keys must be catalogued and unambiguous on this side. Other keys pass when their weapon
    /// value is a defined EWeapon, whether or not a prefab is catalogued.
    /// </summary>
    private bool KnownKey(int key) => CosmeticSnapshot.IsItem(key)
        ? _prefabs.ContainsKey(key) && !_ambiguousItems.Contains(key)
        : Enum.IsDefined(typeof(EWeapon), CosmeticSnapshot.WeaponValue(key));

    /// <summary>
    /// Rebuilds the catalogue at most every 2 s. Weapon data gives a projectile key and an attack
    /// key, and several component types give name-keyed item prefabs. Entries are added or
    /// overwritten here, and are removed only when a key turns ambiguous or Clear runs.
    /// </summary>
    private void RefreshPrefabs(float now)
    {
        if (now < _nextScan) return;
        _nextScan = now + 2f;
        foreach (var data in Resources.FindObjectsOfTypeAll<WeaponData>())
        {
            if (data?.attack == null) continue;
            var attack = data.attack.GetComponent<WeaponAttack>();
            if (attack?.prefabProjectile != null) _prefabs[(int)data.eWeapon] = attack.prefabProjectile;
            _prefabs[AttackKeyFlag | (int)data.eWeapon] = data.attack;
        }
        foreach (var projectile in Resources.FindObjectsOfTypeAll<ItemProjectile>()) RegisterItemPrefab(projectile.gameObject);
        foreach (var rocket in Resources.FindObjectsOfTypeAll<Rocket>()) RegisterItemPrefab(rocket.gameObject);
        foreach (var campfire in Resources.FindObjectsOfTypeAll<Campfire>()) RegisterItemPrefab(campfire.gameObject);
        foreach (var effect in Resources.FindObjectsOfTypeAll<EffectPlayer>())
        {
            RegisterItemPrefab(effect.gameObject);
            // An object whose scene is invalid is an asset rather than a scene instance; only such
            // EffectPlayer prefabs get an explicit particle start.
            if (!effect.gameObject.scene.IsValid())
                _playingParticlePrefabs.Add(CosmeticSnapshot.ItemKey(PrefabName(effect.gameObject)));
        }
        foreach (var lightning in Resources.FindObjectsOfTypeAll<ChainLightning>()) RegisterItemPrefab(lightning.gameObject);
        // A loose particle asset is registered by the root of its hierarchy, so the whole effect
        // is cloned.
        foreach (var fx in Resources.FindObjectsOfTypeAll<ParticleSystem>())
            if (!fx.gameObject.scene.IsValid()) RegisterItemPrefab(fx.transform.root.gameObject);
    }

    /// <summary>
    /// For diagnostics, reports per owner the keys present, the enabled renderers per key and in
    /// total, and each key's catalogued prefab name.
    /// </summary>
    private object DescribeRemoteOwners()
    {
        var owners = new List<object>();
        foreach (var pair in _remote)
        {
            var types = new HashSet<int>();
            var renderersByType = new Dictionary<int, int>();
            int renderers = 0;
            foreach (var visual in pair.Value.Values)
            {
                if (visual.Root == null) continue;
                types.Add(visual.Weapon);
                int childRenderers = 0;
                foreach (var renderer in visual.Root.GetComponentsInChildren<Renderer>(false))
                    if (renderer.enabled) { renderers++; childRenderers++; }
                renderersByType.TryGetValue(visual.Weapon, out int previousTypeCount);
                renderersByType[visual.Weapon] = previousTypeCount + childRenderers;
            }
            var typeDiagnostics = new List<object>();
            foreach (var typePair in renderersByType)
            {
                string? prefab = _prefabs.TryGetValue(typePair.Key, out var value) && value != null ? PrefabName(value) : null;
                typeDiagnostics.Add(new { type = typePair.Key, prefab, renderers = typePair.Value });
            }
            owners.Add(new { owner = pair.Key, types, renderersByType, renderers, typeDiagnostics });
        }
        return owners;
    }
    /// <summary>
    /// Reports whether the pool's lightning prefabs map to catalogued or ambiguous item keys;
    /// returns null when there is no pool manager.
    /// </summary>
    private object? DescribeNativeLightningPrefabs()
    {
        var pool = PoolManager.Instance;
        // Receiver-local inert prefabs, not active visual instances.
        if (pool == null) return null;
        return new { instant = DescribeNativeEffectPrefab(pool.lightningStrikePrefab),
            chain = DescribeNativeEffectPrefab(pool.chainLightningFx) };
    }
    /// <summary>
    /// Reports how the dice projectile's two effect prefabs map to item keys; returns null when the
    /// projectile is not catalogued or has no ProjectileDice.
    /// </summary>
    private object? DescribeNativeDicePrefabs()
    {
        if (!_prefabs.TryGetValue(DiceProjectileKey, out var projectileSource) || projectileSource == null) return null;
        var dice = projectileSource.GetComponent<ProjectileDice>();
        // Receiver-local inert prefabs; never active remote-dice instances.
        if (dice == null) return null;
        return new { diceFx = DescribeNativeEffectPrefab(dice.diceFx),
            diceFx6 = DescribeNativeEffectPrefab(dice.diceFx6) };
    }
    /// <summary>
    /// Returns the prefab's item key and name, with whether that key is catalogued or ambiguous.
    /// </summary>
    private object? DescribeNativeEffectPrefab(GameObject? prefab)
    {
        if (prefab == null) return null;
        string name = PrefabName(prefab);
        int key = CosmeticSnapshot.ItemKey(name);
        return new { key, name, cataloged = _prefabs.ContainsKey(key), ambiguous = _ambiguousItems.Contains(key) };
    }
    /// <summary>
    /// Collects counters from the latest send with live counts of remote clones by category,
    /// distinct enabled remote renderers and mesh tracks, for the module host's diagnostics.
    /// </summary>
    public object GetDiagnostics()
    {
        int remoteHeld = 0, remoteItems = 0, remoteProjectiles = 0, animations = 0;
        var remoteRenderers = new HashSet<int>();
        foreach (var owner in _remote.Values) foreach (var visual in owner.Values)
        {
            if (visual.Root == null) continue;
            if (CosmeticSnapshot.IsHeld(visual.Weapon)) remoteHeld++;
            else if (CosmeticSnapshot.IsItem(visual.Weapon)) remoteItems++;
            else remoteProjectiles++;
            animations += visual.MeshAnimations;
            foreach (var renderer in visual.Root.GetComponentsInChildren<Renderer>(false))
                if (renderer.enabled) remoteRenderers.Add(renderer.GetInstanceID());
        }
        return new
        {
            localHeld = _localHeld, localItems = _localItems, localProjectiles = _localProjectiles,
            remoteHeld, remoteItems, remoteProjectiles,
            localRenderers = _localRenderers.Count, remoteRenderers = remoteRenderers.Count,
            ownedAttackRoots = _ownedAttackRoots, renderedAttackRoots = _renderedAttackRoots,
            peakLocalHeld = _peakLocalHeld, peakLocalItems = _peakLocalItems,
            peakLocalProjectiles = _peakLocalProjectiles,
            sentNonemptySnapshots = _sentNonemptySnapshots, receivedNonemptySnapshots = _receivedNonemptySnapshots,
            meshAnimations = animations,
            capturedRenderers = _capturedRenderers, omittedRenderers = _omittedRenderers,
            rendererBytes = _rendererBytes, remoteVisualsByOwner = DescribeRemoteOwners(),
            nativeLightningPrefabs = DescribeNativeLightningPrefabs(),
            nativeDicePrefabs = DescribeNativeDicePrefabs(),
            detachedProjectiles = _detached.Count, prefabs = _prefabs.Count, ambiguousVisuals = _ambiguousItems.Count
        };
    }

    /// <summary>
    /// Adds an asset prefab under its name-derived item key. If a key later maps to a different
    /// name, or to a different prefab with the same name, it becomes ambiguous and is removed until
    /// Clear, e.g. two separate assets both named "Spark".
    /// </summary>
    private void RegisterItemPrefab(GameObject prefab)
    {
        // Projectiles that natively parent themselves under local players also exist as inactive
        // receiver-side scene objects. Those wrappers expose the same component and can, if admitted,
        // replace unique item keys with ambiguity and hide a remote visual minutes later.
        if (prefab == null || prefab.scene.IsValid()) return;
        string name = PrefabName(prefab);
        int key = CosmeticSnapshot.ItemKey(name);
        // Once ambiguous, a key stays out of the catalogue even if only one of its prefabs is seen
        // later.
        if (_ambiguousItems.Contains(key)) return;
        if (_itemNames.TryGetValue(key, out var existingName)
            && (existingName != name || _prefabs.TryGetValue(key, out var existing) && existing != prefab))
        {
            _ambiguousItems.Add(key);
            _prefabs.Remove(key);
            return;
        }
        _itemNames[key] = name;
        _prefabs[key] = prefab;
    }

    /// <summary>
    /// Destroys every clone of the owner, each inside the render boundary so one failure does not
    /// stop the rest, and forgets its data. preserveReceiveRate keeps the host's per-sender
    /// throttle in place.
    /// </summary>
    private void Remove(ushort owner, bool preserveReceiveRate = false)
    {
        if (_remote.TryGetValue(owner, out var visuals))
            foreach (var visual in visuals.Values)
                CosmeticRenderBoundary.Apply(() => UnityEngine.Object.Destroy(visual.Root));
        _remote.Remove(owner); _lastReceived.Remove(owner);
        if (!preserveReceiveRate) _nextReceive.Remove(owner);
    }

    /// <summary>
    /// Resets the module for a new session or scene. Timers go to zero so the next Tick rescans
    /// prefabs and attacks and sends at once, and the staging root is destroyed and rebuilt on
    /// demand.
    /// </summary>
    private void Clear()
    {
        foreach (ushort owner in new List<ushort>(_remote.Keys))
            Remove(owner);
        _nextReceive.Clear();
        _prefabs.Clear(); _itemNames.Clear(); _ambiguousItems.Clear();
        _nextScan = _nextHeldScan = _nextSend = 0;
        _heldAttacks = Array.Empty<WeaponAttack>(); _constantAttacks = Array.Empty<ConstantAttack>();
        _detached.Clear(); _detachedInstances.Clear(); OwnedEffectCapture.Clear();
        NativeCosmeticAssets.Clear();
        _playingParticlePrefabs.Clear(); _localRenderers.Clear();
        _localHeld = _localItems = _localProjectiles = 0;
        _ownedAttackRoots = _renderedAttackRoots = 0;
        _peakLocalHeld = _peakLocalItems = _peakLocalProjectiles = 0;
        _sentNonemptySnapshots = _receivedNonemptySnapshots = 0;
        if (_inactiveRoot != null) UnityEngine.Object.Destroy(_inactiveRoot);
        _inactiveRoot = null;
    }
}
