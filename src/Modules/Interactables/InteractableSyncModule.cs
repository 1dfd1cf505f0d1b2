/*
 * Keeps chest and shrine use in step between a host and its clients, so that an object used once
 * is retired for every player. A client sends a request keyed by the object's rounded position.
 * The host finds the object, reserves it and sends a grant. The requester then runs the native
 * Interact and reports the result, and the host commits it: it applies global effects once, hides
 * its own copy and broadcasts so observers hide theirs. Players who finish loading get the host's
 * layout first, then the list of consumed objects, both trickled out each tick. Curse and
 * chest-price state is pushed whenever it changes, and a scene change or a session boundary clears
 * all of this shared state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2Cpp;
using Il2CppAssets.Scripts.Inventory__Items__Pickups.Chests;
using Il2CppAssets.Scripts.Inventory__Items__Pickups.GoldAndMoney;
using Il2CppAssets.Scripts.Managers;
using Multibonk.Net;
using Il2CppInterop.Runtime.InteropTypes;
using Multibonk.Modules.Session;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Multibonk.Modules.Interactables
{
    using Net = global::Multibonk.Net.Net;

    /// <summary>
    /// Keeps shared chests and shrines consistent across a session. A client asks the host
    /// to reserve an interaction by its quantized position; the host grants it, the requester
    /// runs the native interaction and reports the outcome, and the host commits and broadcasts
    /// it so every other player retires the same object. The module also hydrates the host's
    /// chest/shrine layout, curse and chest-price state, and challenge shrine rewards.
    /// </summary>
    public sealed class InteractableSyncModule : IModule
    {
        /// <summary>
        /// Challenge shrines the host started on behalf of a remote requester, keyed by native
        /// shrine pointer. An entry lives until ForgetChallenge or a reset, so the reward chest
        /// spawned at completion can be sent back to that requester.
        /// </summary>
        private readonly Dictionary<nint, RemoteChallenge> _remoteChallenges = new();
        /// <summary>
        /// Requester-side record of challenge tokens. HandleGrant announces them with Expect, and
        /// HandleChallengeReward spawns a chest only when TryClaim accepts the token for that
        /// position.
        /// </summary>
        private readonly ChallengeRewardClaims _challengeClaims = new();
        /// <summary>
        /// The index is the wire shrineType. It must keep the same order as the kind numbers in
        /// CollectLayoutObjects and FindLayoutComponent: type 1 takes the StartChallenge path, 2
        /// adds a boss curse in Commit, and 3 may apply a greed stat effect.
        /// </summary>
        internal static readonly string[] ShrineClassNames =
        {
            "Il2Cpp.InteractableShrineBalance",
            "Il2Cpp.InteractableShrineChallenge",
            "Il2Cpp.InteractableShrineCursed",
            "Il2Cpp.InteractableShrineGreed",
            "Il2Cpp.InteractableShrineMagnet",
            "Il2Cpp.InteractableShrineMoai",
        };
        /// <summary>
        /// Non-null only while the native enemy-death handler runs for a remote challenge, between
        /// BeginChallengeCompletion and EndChallengeCompletion. During that window
        /// RouteChallengeChest can pick the requester without scanning.
        /// </summary>
        private RemoteChallenge _completingChallenge;
        /// <summary>
        /// Last (curses, chests purchased, price increase) triple sent to each player uuid.
        /// TickCurseState resends only when the live triple differs, and SendConsumedSnapshot
        /// deletes an entry to force a fresh send after loading.
        /// </summary>
        private readonly Dictionary<ushort, (int State, int Purchases, float Increase)> _curseStateSent = new();
        /// <summary>
        /// Unscaled time before which TickCurseState does nothing; it is pushed forward 0.25 s on
        /// each check.
        /// </summary>
        private float _nextCurseState;
        /// <summary>
        /// The host closes the joining player's connection when more objects than this are
        /// collected. A client rejects any begin packet that announces more.
        /// </summary>
        private const int MaxLayoutObjects = 4096;
        /// <summary>
        /// Host counter; each queued snapshot gets the next value, so tokens only grow during a
        /// session.
        /// </summary>
        private long _nextLayoutToken;
        /// <summary>
        /// Client's last accepted layout token. Begin packets must exceed it and entries must equal
        /// it. It is zeroed only at session start, at session end, or by a reset outside a session.
        /// </summary>
        private long _clientLayoutToken;
        /// <summary>
        /// One slot per announced record index; a null slot has not arrived yet.
        /// </summary>
        private InteractableLayoutRecord[] _clientLayoutRecords;
        private int _clientLayoutReceived;
        /// <summary>
        /// Seed, stage and map captured from the begin packet. If the local run no longer matches
        /// them, TickLayoutHydration discards the partial layout.
        /// </summary>
        private int _layoutSeed;
        private int _layoutStage;
        private int _layoutMap;
        /// <summary>
        /// Deadline, set 15 s after the begin packet, after which the client gives up and closes
        /// the source connection.
        /// </summary>
        private float _layoutExpiresAt;
        /// <summary>
        /// Throttles ReconcileLayout attempts to one every 0.5 s while native prefabs are still
        /// missing.
        /// </summary>
        private float _nextLayoutRetry;
        /// <summary>
        /// Connection that sent the accepted begin packet; it is the one closed on expiry.
        /// </summary>
        private Connection _layoutSource;
        private bool _clientLayoutReady;
        /// <summary>
        /// Count from the host's most recent layout collection, exposed for status display.
        /// </summary>
        private int _hostLayoutObjectCount;

        /// <summary>
        /// Host-side handling of a challenge-shrine grant: the host runs the native Interact itself
        /// and remembers the requester, so the later reward chest can be routed to them.
        /// </summary>
        private void StartChallenge(object target, MethodInfo interact, InteractionReservations.Grant grant, Connection requester)
        {
            // A non-challenge target, or a full tracking table, releases the reservation without
            // interacting. The requester gets no grant and may ask again.
            if (target is not InteractableShrineChallenge shrine || _remoteChallenges.Count >= MaxPendingInteractions)
            {
                _reservations.Complete(grant.Key, grant.ConnectionId, grant.PlayerId, grant.Token);
                return;
            }
            var remote = new RemoteChallenge
            {
                Grant = grant,
                Requester = requester,
                ShrinePointer = shrine.Pointer,
                Shrine = shrine,
            };
            // Registered before the native call, so reward routing triggered during or after it
            // already finds this entry.
            _remoteChallenges[shrine.Pointer] = remote;
            bool accepted;
            // The flag makes this module's host hooks (CanInteractLocally, ObserveHostInteraction,
            // BeginLocalChest) treat the call as network-driven rather than a host-player action.
            try { ApplyingNetworkInteraction = true; accepted = interact.Invoke(target, null) is true; }
            catch (Exception e)
            {
                // A throw counts as accepted because the shrine may already have changed state. It
                // is retired rather than left open to a second start.
                accepted = true;
                Log.Warn("[InteractableSync] Challenge start threw; retiring uncertain shrine: " + (e.InnerException?.Message ?? e.Message));
            }
            finally { ApplyingNetworkInteraction = false; }
            // The reservation is released on both outcomes. On success the key moves into
            // _committed and _applied, which block any repeat request.
            _reservations.Complete(grant.Key, grant.ConnectionId, grant.PlayerId, grant.Token);
            if (!accepted) { _remoteChallenges.Remove(shrine.Pointer); return; }
            _committed.Add(grant.Key);
            _applied.Add(grant.Key);
            // Recorded as shrine type 1 so players loading later receive it in the consumed
            // snapshot.
            RecordConsumed(grant.PositionId, 1, grant.PlayerId);
            // The requester still gets a grant. On clients, HandleGrant for type 1 only records
            // the token so the reward can be claimed.
            requester.Send(new InteractableGrantPacket(grant));
            // Other clients need the shrine state, not the requester's temporary grant.
            Net.Broadcast(new ShrineUsePacket(grant.PositionId, grant.PlayerId, 1));
            Log.Info($"[InteractableSync] Started host challenge for requester uuid={grant.PlayerId} at {grant.PositionId}.");
        }

        /// <summary>
        /// Called on entry to the native enemy-death handler. It returns the outer value so
        /// EndChallengeCompletion can restore it, which keeps nested calls correct. The lookup runs
        /// only for a host in session, so otherwise the field stays null and RouteChallengeChest
        /// falls back to scanning.
        /// </summary>
        internal object BeginChallengeCompletion(InteractableShrineChallenge shrine)
        {
            object previous = _completingChallenge;
            _completingChallenge = null;
            if (Net.InSession && Net.IsHost && shrine != null)
                _remoteChallenges.TryGetValue(shrine.Pointer, out _completingChallenge);
            if (_completingChallenge != null) Log.Info($"[ChallengeTrace] Native EnemyDied entered for requester={_completingChallenge.Grant.PlayerId}, remaining={shrine.enemies?.Count}, given={shrine.hasGivenReward}.");
            return previous;
        }
        /// <summary>
        /// The `as` cast turns null or any non-RemoteChallenge value back into null.
        /// </summary>
        internal void EndChallengeCompletion(object previous) => _completingChallenge = previous as RemoteChallenge;
        /// <summary>
        /// Runs when a challenge shrine goes away. Dropping the entry stops later chests from being
        /// routed to its requester, and the warning fires whenever an entry still existed.
        /// </summary>
        internal void ForgetChallenge(InteractableShrineChallenge shrine)
        {
            if (shrine == null) return;
            if (_remoteChallenges.TryGetValue(shrine.Pointer, out var remote))
                Log.Warn($"[ChallengeTrace] Remote shrine destroyed before reward routing: requester={remote.Grant.PlayerId}, done={shrine.done}, given={shrine.hasGivenReward}, remaining={shrine.enemies?.Count}.");
            _remoteChallenges.Remove(shrine.Pointer);
        }

        /// <summary>
        /// Fallback for when no completion is in flight. It returns the single tracked shrine that
        /// is done, has given its reward, has a non-null empty enemy list and has not yet sent.
        /// With two or more candidates it returns null, so the chest spawns natively on the host
        /// instead of going to a possibly wrong requester.
        /// </summary>
        private RemoteChallenge FindNativeChallengeCompletion()
        {
            RemoteChallenge found = null;
            foreach (var remote in _remoteChallenges.Values)
            {
                var shrine = remote.Shrine;
                if (remote.RewardSent || shrine == null || !(shrine.done && shrine.hasGivenReward && shrine.enemies != null) || shrine.enemies.Count != 0) continue;
                if (found != null) { Log.Warn("[ChallengeTrace] Multiple native completion candidates; refusing ambiguous chest routing."); return null; }
                found = remote;
            }
            if (found != null) Log.Info("[ChallengeTrace] Identified native challenge completion from shrine state.");
            return found;
        }

        /// <summary>
        /// The prefix of the native reward chest spawn: a challenge run here for a remote player
        /// sends its chest to that player, and the host spawns none of its own. Any other chest
        /// spawns natively.
        /// </summary>
        internal bool RouteChallengeChest(GameObject chestPrefab, Vector3 position)
        {
            // Returning true lets the native spawn go ahead, as it does for clients and offline
            // play.
            if (!Net.InSession || !Net.IsHost) return true;
            var remote = _completingChallenge ?? FindNativeChallengeCompletion();
            // RewardSent caps routing at one chest per remote challenge; any later chest spawns
            // natively.
            if (remote == null || remote.RewardSent) return true;
            remote.RewardSent = true;
            // The grant token lets the requester match this reward against the token it was told
            // to expect.
            remote.Requester.Send(new ChallengeRewardPacket(remote.Grant.PositionId, remote.Grant.Token, position));
            Log.Info($"[ChallengeTrace] Routed the challenge reward chest to requester uuid={remote.Grant.PlayerId}.");
            return false;
        }

        private void HandleChallengeReward(NetReader reader, Connection from)
        {
            string positionId = reader.ReadString();
            long token = reader.ReadLong();
            var position = new Vector3(reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat());
            // Drops the packet unless this is a client in gameplay, the id parses, and every
            // coordinate is finite and within ±1,000,000.
            if (Net.IsHost || !ModuleHost.Session.LocalGameplayReady ||
                !TryParsePositionId(positionId, out _, out _, out _) || !IsFinite(position.x) ||
                !IsFinite(position.y) || !IsFinite(position.z) || Math.Abs(position.x) > MaxCoordinateMagnitude ||
                Math.Abs(position.y) > MaxCoordinateMagnitude || Math.Abs(position.z) > MaxCoordinateMagnitude) return;
            var effects = EffectManager.Instance;
            if (effects == null || effects.openChestNormal == null) return;
            // The claim happens before the spawn, so a duplicate or unexpected token spawns
            // nothing. A claimed token is never retried, even when the spawn throws.
            if (!_challengeClaims.TryClaim(token, positionId)) return;
            try { effects.SpawnChest(effects.openChestNormal, position); Log.Info($"[InteractableSync] Invoked requester challenge OpenChest spawn token={token} at {position}."); }
            catch (Exception e) { Log.Warn("[InteractableSync] Challenge reward spawn threw; token retired to avoid duplicate rewards: " + e.Message); }
        }

        /// <summary>
        /// Part of ResetState; it forgets all routing and claims.
        /// </summary>
        private void ResetChallengeState() { _remoteChallenges.Clear(); _challengeClaims.Clear(); _completingChallenge = null; }

        /// <summary>
        /// Host-only, at most every 0.25 s. For each loaded player with a connection it sends the
        /// state only when the triple differs from what that player last got. A backed-up player
        /// (over 128 pending sends) or a failed send leaves the cache unchanged, so the next check
        /// tries again.
        /// </summary>
        private void TickCurseState()
        {
            if (!Net.IsHost || !ModuleHost.Session.LocalGameplayReady || GameManager.Instance == null ||
                Time.unscaledTime < _nextCurseState) return;
            _nextCurseState = Time.unscaledTime + 0.25f;
            var state = (GameManager.Instance.bossCurses, MoneyUtility.chestsPurchased, MoneyUtility.chestPriceIncrease);
            foreach (var player in ModuleHost.Session.Players())
            {
                if (player.Connection == null || !ModuleHost.Session.IsPlayerGameLoaded(player.Uuid)) continue;
                // Exact float equality, so any change in the price increase counts as new state.
                if (_curseStateSent.TryGetValue(player.Uuid, out var sent) && sent.State == state.Item1 &&
                    sent.Purchases == state.Item2 && sent.Increase == state.Item3) continue;
                if (player.Connection.PendingSendCount > 128) continue;
                if (SendGlobalState(player.Connection)) _curseStateSent[player.Uuid] = state;
            }
        }

        /// <summary>
        /// Client side. Matches compares seed, stage, map and final-boss flag, so a packet built
        /// for another stage is ignored.
        /// </summary>
        private void HandleCurseState(NetReader reader, Connection from)
        {
            var packet = CurseStatePacket.Read(reader);
            if (Net.IsHost || !ModuleHost.Session.LocalGameplayReady || GameManager.Instance == null ||
                !packet.Matches(ModuleHost.Session.RunSeed, MapController.GetStageIndex(), CurrentMapId(), MapController.IsFinalBossStage())) return;
            GameManager.Instance.bossCurses = packet.Total;
            // Computed before overwriting. Only purchase or price changes raise the event; a
            // curse-only change does not.
            bool changed = MoneyUtility.chestsPurchased != packet.ChestsPurchased || MoneyUtility.chestPriceIncrease != packet.ChestPriceIncrease;
            MoneyUtility.chestsPurchased = packet.ChestsPurchased;
            MoneyUtility.chestPriceIncrease = packet.ChestPriceIncrease;
            // Advancing a plain counter does not restore the native method's purchase-delay
            // display state. Raise its real lifecycle event once, exactly as the shop would.
            if (changed) MoneyUtility.A_ChestPriceIncreased?.Invoke();
        }

        /// <summary>
        /// Returns the send result. TickCurseState uses it to decide whether to update its cache,
        /// and HandleInteractRequest uses it to release a chest reservation.
        /// </summary>
        private bool SendGlobalState(Connection recipient) => Net.Send(
            recipient, new CurseStatePacket(ModuleHost.Session.RunSeed, MapController.GetStageIndex(), CurrentMapId(), MapController.IsFinalBossStage(),
                GameManager.Instance.bossCurses, MoneyUtility.chestsPurchased, MoneyUtility.chestPriceIncrease));
        private void ResetCurseState() { _curseStateSent.Clear(); _nextCurseState = 0f; }
        /// <summary>
        /// Gates TryApply and CanInteractLocally. It is true outside a session and on the host, and
        /// true on a client only after ReconcileLayout succeeded.
        /// </summary>
        public bool LayoutReady => !Net.InSession || Net.IsHost || _clientLayoutReady;
        public int ClientLayoutObjectCount => _clientLayoutRecords?.Length ?? 0;
        public int ClientLayoutReceivedCount => _clientLayoutReceived;
        public int HostLayoutObjectCount => _hostLayoutObjectCount;

        /// <summary>
        /// Host side. It collects the active scene's live chests and shrines and queues a begin
        /// packet plus one entry per object under a fresh token. The queue replaces any earlier
        /// transfer for that uuid, and TickLayoutHydration drains it at most 16 packets per tick.
        /// </summary>
        private void QueueLayoutSnapshot(LobbyPlayer player)
        {
            var objects = CollectLayoutObjects(prefabs: false);
            _hostLayoutObjectCount = objects.Count;
            // An oversized layout closes the player's connection instead of sending a partial
            // layout.
            if (objects.Count > MaxLayoutObjects)
            {
                Log.Warn("[InteractableSync] Layout exceeded 4096 objects; refusing incomplete snapshot.");
                player.Connection.Close();
                return;
            }
            long token = ++_nextLayoutToken;
            var transfer = new LayoutTransfer();
            transfer.Packets.Enqueue(new LayoutBeginPacket(token, objects.Count, ModuleHost.Session.RunSeed, MapController.GetStageIndex(), CurrentMapId()));
            for (int i = 0; i < objects.Count; i++) transfer.Packets.Enqueue(new LayoutEntryPacket(token, i, objects[i].Record));
            _layoutHydration[player.Uuid] = transfer;
            Log.Info($"[InteractableSync] Queued host layout with {objects.Count} objects for uuid={player.Uuid}.");
        }

        /// <summary>
        /// Client side: starts collecting a new layout if the header matches the local run.
        /// </summary>
        private void HandleLayoutBegin(NetReader reader, Connection from)
        {
            long token = reader.ReadLong();
            int count = reader.ReadInt();
            int seed = reader.ReadInt();
            int stage = reader.ReadInt();
            int map = reader.ReadInt();
            if (Net.IsHost || token <= 0 || count < 0 || count > MaxLayoutObjects || seed != ModuleHost.Session.RunSeed ||
                stage != MapController.GetStageIndex() || map != CurrentMapId()) return;
            // An older or repeated token is ignored, so a replayed begin cannot wipe a layout in
            // progress.
            if (token <= _clientLayoutToken) return;
            _clientLayoutToken = token;
            // Fresh slots and a reset count. The run identity and a 15 s deadline are taken from
            // now, and readiness is cleared until this layout reconciles.
            _clientLayoutRecords = new InteractableLayoutRecord[count];
            _clientLayoutReceived = 0; _layoutSeed = seed; _layoutStage = stage; _layoutMap = map;
            _layoutExpiresAt = Time.unscaledTime + PendingLifetimeSeconds;
            _nextLayoutRetry = 0f; _layoutSource = from; _clientLayoutReady = false;
        }

        private void HandleLayoutEntry(NetReader reader, Connection from)
        {
            long token = reader.ReadLong();
            int index = reader.ReadInt();
            var record = new InteractableLayoutRecord { Kind = reader.ReadInt(), ChestType = reader.ReadInt(), PrefabName = reader.ReadString(), X = reader.ReadFloat(), Y = reader.ReadFloat(), Z = reader.ReadFloat(), Qx = reader.ReadFloat(), Qy = reader.ReadFloat(), Qz = reader.ReadFloat(), Qw = reader.ReadFloat(), Sx = reader.ReadFloat(), Sy = reader.ReadFloat(), Sz = reader.ReadFloat() };
            // Entries that arrive after readiness, before any begin, or under another token are
            // dropped silently.
            if (Net.IsHost || _clientLayoutReady || _clientLayoutRecords == null || token != _clientLayoutToken) return;
            // An out-of-range index or an invalid record is treated as a protocol violation and
            // closes the connection.
            if (index < 0 || index >= _clientLayoutRecords.Length || !record.IsValid())
            {
                Log.Warn("[InteractableSync] Invalid authoritative layout entry; closing connection.");
                from.Close(); return;
            }
            // A duplicate index is ignored, so the received count counts distinct slots and can
            // reach the array length exactly once.
            if (_clientLayoutRecords[index] != null) return;
            _clientLayoutRecords[index] = record; _clientLayoutReceived++;
        }

        /// <summary>
        /// On the host it drains queued layout packets; on a client it finishes hydration once
        /// every entry has arrived.
        /// </summary>
        private void TickLayoutHydration()
        {
            if (Net.IsHost)
            {
                // Keys are copied because finished or disconnected entries are removed inside the
                // loop.
                foreach (var id in new List<ushort>(_layoutHydration.Keys))
                {
                    var connection = ModuleHost.Session.GetPlayer(id)?.Connection;
                    if (connection == null || !connection.IsConnected) { _layoutHydration.Remove(id); continue; }
                    // Players with over 128 pending sends are skipped this tick as backpressure.
                    if (connection.PendingSendCount > 128) continue;
                    var queue = _layoutHydration[id].Packets;
                    for (int sent = 0; sent < 16 && queue.Count > 0; sent++)
                    {
                        // Peek then Dequeue only after a successful send, so a failed packet is
                        // retried first next tick and order is kept.
                        if (!connection.Send(queue.Peek())) break;
                        queue.Dequeue();
                    }
                    if (queue.Count == 0) _layoutHydration.Remove(id);
                }
                return;
            }
            if (_clientLayoutReady || _clientLayoutRecords == null || !ModuleHost.Session.LocalGameplayReady) return;
            // The run moved on, for example to the next stage, so the stored layout no longer
            // applies.
            if (_layoutSeed != ModuleHost.Session.RunSeed || _layoutStage != MapController.GetStageIndex() || _layoutMap != CurrentMapId())
            { ResetLayoutState(); return; }
            if (Time.unscaledTime > _layoutExpiresAt)
            {
                Log.Warn("[InteractableSync] Authoritative layout could not be hydrated; closing connection instead of allowing mismatched interactions.");
                // Records go null so this branch runs once. LayoutReady stays false, which keeps
                // interactions blocked.
                _layoutSource?.Close();
                _clientLayoutRecords = null; return;
            }
            // Waits for every slot, then throttles reconciliation to one attempt per 0.5 s.
            if (_clientLayoutReceived != _clientLayoutRecords.Length || Time.unscaledTime < _nextLayoutRetry) return;
            _nextLayoutRetry = Time.unscaledTime + 0.5f;
            if (!ReconcileLayout()) return;
            _clientLayoutReady = true;
            // Requests that TryApply held back while the layout was not ready are replayed now.
            foreach (var request in new List<PendingInteraction>(_pending.Values)) TryApply(request);
            Log.Info($"[InteractableSync] Applied host layout: {_clientLayoutRecords.Length} chest/shrine objects.");
        }

        /// <summary>
        /// Makes the local scene match the host's list in two passes. First, each record claims an
        /// unused live local object with the same kind, chest type and prefab name, in collection
        /// order and ignoring position. A record with no match needs a loaded prefab asset with the
        /// same kind and name, otherwise it returns false having changed nothing. Second, it places
        /// matches and clones on the host transform and destroys unmatched local objects. For
        /// example, 3 host chests and 2 local ones give 2 matches and 1 clone.
        /// </summary>
        private bool ReconcileLayout()
        {
            var local = CollectLayoutObjects(prefabs: false);
            var prefabs = CollectLayoutObjects(prefabs: true);
            var matches = new LayoutObject[_clientLayoutRecords.Length];
            var templates = new LayoutObject[_clientLayoutRecords.Length];
            // Native pointers, so each local object is claimed by at most one record.
            var used = new HashSet<nint>();
            for (int i = 0; i < _clientLayoutRecords.Length; i++)
            {
                var expected = _clientLayoutRecords[i];
                foreach (var found in local)
                    if (!used.Contains(found.Component.Pointer) && SamePrefab(expected, found.Record)) { matches[i] = found; used.Add(found.Component.Pointer); break; }
                if (matches[i] != null) continue;
                // Chest type is not required here because the second pass overwrites chestType on
                // the clone.
                foreach (var template in prefabs) if (SamePrefab(expected, template.Record, false)) { templates[i] = template; break; }
                if (templates[i] == null) { Log.Warn($"[InteractableSync] Waiting for native prefab kind={expected.Kind} name={expected.PrefabName}."); return false; }
            }

            var cloned = new List<GameObject>();
            try
            {
                for (int i = 0; i < _clientLayoutRecords.Length; i++)
                {
                    var expected = _clientLayoutRecords[i]; Component component = matches[i]?.Component;
                    if (component == null)
                    {
                        // Unity appends "(Clone)" to the instance name; PrefabName strips it so
                        // later collections still compare equal.
                        var clone = UnityEngine.Object.Instantiate(templates[i].Component.gameObject);
                        cloned.Add(clone);
                        component = FindLayoutComponent(clone, expected.Kind);
                        if (component == null) throw new InvalidOperationException("Native layout clone lost its interactable component.");
                    }
                    // Exact host position, so quantized position ids computed later agree with the
                    // host's.
                    component.transform.SetPositionAndRotation(new Vector3(expected.X, expected.Y, expected.Z), new Quaternion(expected.Qx, expected.Qy, expected.Qz, expected.Qw));
                    component.transform.localScale = new Vector3(expected.Sx, expected.Sy, expected.Sz);
                    if (expected.Kind < 0) component.Cast<InteractableChest>().chestType = (Il2CppAssets.Scripts.Inventory__Items__Pickups.Interactables.EChest)expected.ChestType;
                    component.gameObject.SetActive(true);
                }
                // Leftover local objects are deactivated at once, because Destroy only takes
                // effect at the end of the frame.
                foreach (var extra in local)
                {
                    if (used.Contains(extra.Component.Pointer)) continue;
                    extra.Component.gameObject.SetActive(false); UnityEngine.Object.Destroy(extra.Component.gameObject);
                }
                return true;
            }
            catch (Exception e)
            {
                // Only clones are rolled back; matched objects already moved keep their new
                // transform.
                foreach (var clone in cloned) if (clone != null) { clone.SetActive(false); UnityEngine.Object.Destroy(clone); }
                Log.Warn("[InteractableSync] Layout reconciliation failed: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Ordinal name comparison. Chest type is compared unless requireChestType is false.
        /// </summary>
        private static bool SamePrefab(InteractableLayoutRecord a, InteractableLayoutRecord b, bool requireChestType = true) =>
            a.Kind == b.Kind && (!requireChestType || a.ChestType == b.ChestType) && string.Equals(a.PrefabName, b.PrefabName, StringComparison.Ordinal);

        /// <summary>
        /// -1 stands for no current map and is compared as-is against the host's value.
        /// </summary>
        private static int CurrentMapId() => MapController.currentMap != null ? (int)MapController.currentMap.eMap : -1;
        /// <summary>
        /// For example "Chest(Clone) " becomes "Chest"; a null name becomes empty.
        /// </summary>
        private static string PrefabName(string name) => (name ?? "").Replace("(Clone)", "").Trim();

        /// <summary>
        /// Kind -1 is a chest, and 0 to 5 are shrine indices matching ShrineClassNames. Collection
        /// order fixes record indices and the matching order used in ReconcileLayout.
        /// </summary>
        private static List<LayoutObject> CollectLayoutObjects(bool prefabs)
        {
            var result = new List<LayoutObject>();
            CollectLayout<InteractableChest>(result, -1, prefabs);
            CollectLayout<InteractableShrineBalance>(result, 0, prefabs);
            CollectLayout<InteractableShrineChallenge>(result, 1, prefabs);
            CollectLayout<InteractableShrineCursed>(result, 2, prefabs);
            CollectLayout<InteractableShrineGreed>(result, 3, prefabs);
            CollectLayout<InteractableShrineMagnet>(result, 4, prefabs);
            CollectLayout<InteractableShrineMoai>(result, 5, prefabs);
            return result;
        }

        /// <summary>
        /// FindObjectsOfTypeAll also returns inactive objects and assets. An object whose scene is
        /// invalid is an asset, which is what the prefab pass keeps.
        /// </summary>
        private static void CollectLayout<T>(List<LayoutObject> result, int kind, bool prefabs) where T : Component
        {
            foreach (var component in Resources.FindObjectsOfTypeAll<T>())
            {
                if (component == null) continue;
                bool sceneObject = component.gameObject.scene.IsValid();
                // This parses as prefabs ? sceneObject : (...). The prefab pass skips scene
                // objects, and the live pass skips assets, other scenes and inactive objects.
                if (prefabs ? sceneObject : !sceneObject || component.gameObject.scene.handle != SceneManager.GetActiveScene().handle || !component.gameObject.activeInHierarchy) continue;
                var transform = component.transform; Vector3 p = transform.position; Quaternion q = transform.rotation; Vector3 s = transform.localScale;
                var record = new InteractableLayoutRecord
                {
                    Kind = kind, ChestType = kind < 0 ? (int)component.Cast<InteractableChest>().chestType : 0,
                    PrefabName = PrefabName(component.gameObject.name),
                    X = p.x, Y = p.y, Z = p.z, Qx = q.x, Qy = q.y, Qz = q.z, Qw = q.w, Sx = s.x, Sy = s.y, Sz = s.z,
                };
                // Records failing IsValid are left out silently, which also lowers the host's
                // count.
                if (record.IsValid()) result.Add(new LayoutObject { Component = component, Record = record });
            }
        }

        /// <summary>
        /// Inverse of the kind numbering. An unknown kind yields null, which makes ReconcileLayout
        /// throw and roll back its clones.
        /// </summary>
        private static Component FindLayoutComponent(GameObject obj, int kind) => kind switch
        {
            -1 => obj.GetComponent<InteractableChest>(), 0 => obj.GetComponent<InteractableShrineBalance>(),
            1 => obj.GetComponent<InteractableShrineChallenge>(), 2 => obj.GetComponent<InteractableShrineCursed>(),
            3 => obj.GetComponent<InteractableShrineGreed>(), 4 => obj.GetComponent<InteractableShrineMagnet>(), 5 => obj.GetComponent<InteractableShrineMoai>(), _ => null,
        };

        /// <summary>
        /// Clears both host and client layout state. Within a session the token is kept, so a new
        /// begin must carry a higher token than any seen before.
        /// </summary>
        private void ResetLayoutState()
        {
            _layoutHydration.Clear(); _clientLayoutRecords = null; _clientLayoutReceived = 0;
            _clientLayoutReady = false; _layoutSource = null; _hostLayoutObjectCount = 0;
            if (!Net.InSession) _clientLayoutToken = 0;
        }

        /// <summary>
        /// True only while this module invokes a native Interact, so the game's hooks into this
        /// class can tell network work from a player's own action.
        /// </summary>
        internal static bool ApplyingNetworkInteraction { get; private set; }

        /// <summary>
        /// Keys whose object was already hidden or interacted with locally; QueueOrApply and
        /// CanInteractLocally refuse them.
        /// </summary>
        private readonly HashSet<string> _applied = new(StringComparer.Ordinal);
        /// <summary>
        /// Host keys already committed. Commit uses the Add result so global effects run once per
        /// key.
        /// </summary>
        private readonly HashSet<string> _committed = new(StringComparer.Ordinal);
        /// <summary>
        /// Host record of every used object by key, replayed to players who load later. ExpiresAt
        /// is 0 and unused here.
        /// </summary>
        private readonly Dictionary<string, PendingInteraction> _consumed = new(StringComparer.Ordinal);
        /// <summary>
        /// Per-player copies of _consumed being sent in batches of 16.
        /// </summary>
        private readonly Dictionary<ushort, Queue<PendingInteraction>> _consumedHydration = new();
        private readonly InteractionReservations _reservations = new();
        /// <summary>
        /// Requester connections by id. Tick commits any active grant whose requester is missing or
        /// disconnected.
        /// </summary>
        private readonly Dictionary<int, Connection> _requesters = new();
        /// <summary>
        /// Client cache of token to result, so a repeated grant resends the same answer without
        /// running Interact again.
        /// </summary>
        private readonly Dictionary<long, bool> _grantResults = new();
        /// <summary>
        /// Client chests, by instance id, whose result waits for the chest window to close.
        /// </summary>
        private readonly Dictionary<int, ChestResult> _chestResults = new();
        private readonly Dictionary<ushort, LayoutTransfer> _layoutHydration = new();
        /// <summary>
        /// Interactions heard about but not yet matched to a local object; retried every 0.5 s
        /// until they expire after 15 s.
        /// </summary>
        private readonly Dictionary<string, PendingInteraction> _pending = new(StringComparer.Ordinal);
        /// <summary>
        /// int.MinValue means no scene has been seen yet.
        /// </summary>
        private int _sceneHandle = int.MinValue;
        /// <summary>
        /// Client-side instance id of the chest whose Interact is running inside HandleGrant.
        /// </summary>
        private int? _invokingChest;
        /// <summary>
        /// Host player's own chest in progress; while set, no remote chest can be granted.
        /// </summary>
        private int? _hostOpenChest;
        private const string ChestClassName = "Il2CppAssets.Scripts.Inventory__Items__Pickups.Chests.InteractableChest";
        /// <summary>
        /// Bound for parsed position ids and reward positions in both directions.
        /// </summary>
        private const int MaxCoordinateMagnitude = 1000000;
        /// <summary>
        /// Set when the invoked chest's window closed before Interact returned, so the result is
        /// sent at once.
        /// </summary>
        private bool _invokingChestClosed;
        private const float PendingLifetimeSeconds = 15f;
        private const float RetryIntervalSeconds = 0.5f;
        /// <summary>
        /// Cap for both _pending and _remoteChallenges.
        /// </summary>
        private const int MaxPendingInteractions = 1024;
        private float _nextRetryTime;

        /// <summary>
        /// Routing record for one host-run challenge; RewardSent flips once, when its chest is
        /// routed.
        /// </summary>
        private sealed class RemoteChallenge
        {
            public InteractionReservations.Grant Grant;
            public Connection Requester;
            public nint ShrinePointer;
            public InteractableShrineChallenge Shrine;
            public bool RewardSent;
        }

        /// <summary>
        /// Holds the begin packet followed by entries in index order.
        /// </summary>
        private sealed class LayoutTransfer { public readonly Queue<IPacket> Packets = new(); }

        private sealed class LayoutObject { public Component Component; public InteractableLayoutRecord Record; }

        /// <summary>
        /// Position and token needed to report a deferred chest result when its window closes.
        /// </summary>
        private sealed class ChestResult
        {
            public readonly string PositionId;
            public readonly long Token;

            public ChestResult(string positionId, long token)
            {
                PositionId = positionId;
                Token = token;
            }
        }

        /// <summary>
        /// Key matches InteractionKey: kind "shrine", type 2 and position "10_0_-4" give
        /// "shrine:2:10_0_-4".
        /// </summary>
        private sealed class PendingInteraction
        {
            public string Kind { get; }
            public string PositionId { get; }
            public string ClassName { get; }
            public ushort PlayerId { get; }
            public int ShrineType { get; }
            public float ExpiresAt { get; }
            public bool ResolutionDiagnosticsLogged { get; set; }
            public string Key => $"{Kind}:{ShrineType}:{PositionId}";

            public PendingInteraction(string kind, string positionId, string className, ushort playerId, int shrineType, float expiresAt)
            {
                Kind = kind;
                PositionId = positionId;
                ClassName = className;
                PlayerId = playerId;
                ShrineType = shrineType;
                ExpiresAt = expiresAt;
            }
        }

        /// <summary>
        /// Client handlers take host broadcasts and grants; host handlers take requests and
        /// results. PlayerGameLoaded starts hydration for a newly loaded player.
        /// </summary>
        public void Install(PacketRegistry registry)
        {
            registry.RegisterIncomingClient(18, HandleChestOpen);
            registry.RegisterIncomingClient(19, HandleShrineUse);
            registry.RegisterIncomingHost(14, HandleInteractRequest);
            registry.RegisterIncomingClient(36, HandleGrant);
            registry.RegisterIncomingHost(17, HandleResult);
            registry.RegisterIncomingClient(44, HandleChallengeReward);
            registry.RegisterIncomingClient(47, HandleCurseState);
            registry.RegisterIncomingClient(40, HandleLayoutBegin);
            registry.RegisterIncomingClient(41, HandleLayoutEntry);
            ModuleHost.Session.PlayerGameLoaded += SendConsumedSnapshot;
            Log.Info("[InteractableSync] Module installed - chest and shrine handlers ready.");
        }

        /// <summary>
        /// Token zeroed so the first begin of a new session is accepted.
        /// </summary>
        public void OnSessionStart(bool isHost) { ResetState(); _clientLayoutToken = 0; }

        public void OnSessionEnd()
        {
            ResetState();
            _clientLayoutToken = 0;
        }

        /// <summary>
        /// Runs each frame. It resets on scene change, drains hydration queues, pushes curse state
        /// and settles orphaned grants, then retries pending interactions on a throttle.
        /// </summary>
        public void Tick()
        {
            int scene = SceneManager.GetActiveScene().handle;
            if (_sceneHandle == int.MinValue) _sceneHandle = scene;
            else if (_sceneHandle != scene) { _sceneHandle = scene; ResetState(true); }

            float now = Time.unscaledTime;
            TickLayoutHydration();
            TickConsumedHydration();
            TickCurseState();
            // Grants whose requester is gone are released and committed as used rather than
            // reopened.
            foreach (var grant in _reservations.Active)
            {
                if (_requesters.TryGetValue(grant.ConnectionId, out var requester) && requester.IsConnected) continue;
                _reservations.Complete(grant.Key, grant.ConnectionId, grant.PlayerId, grant.Token);
                Commit(grant);
            }
            // Pending retries run at most every 0.5 s.
            if (_pending.Count == 0 || now < _nextRetryTime) return;
            _nextRetryTime = now + RetryIntervalSeconds;

            foreach (var request in new List<PendingInteraction>(_pending.Values))
            {
                if (now > request.ExpiresAt)
                {
                    _pending.Remove(request.Key);
                    Log.Warn($"[InteractableSync] Timed out resolving {request.Kind} at {request.PositionId}.");
                    continue;
                }
                TryApply(request);
            }
        }

        /// <summary>
        /// Client side: a host broadcast that a chest was used; player id 0 is rejected.
        /// </summary>
        private void HandleChestOpen(NetReader reader, Connection from)
        {
            string positionId = reader.ReadString();
            ushort playerId = reader.ReadUShort();
            if (!TryParsePositionId(positionId, out _, out _, out _) || playerId == 0)
            {
                Log.Warn("[InteractableSync] Rejected invalid CHEST_OPEN packet.");
                return;
            }
            QueueOrApply(new PendingInteraction("chest", positionId, ChestClassName, playerId, -1, Time.unscaledTime + PendingLifetimeSeconds));
        }

        /// <summary>
        /// Client side: a shrine broadcast; a type outside 0 to 5 is rejected before indexing the
        /// class table.
        /// </summary>
        private void HandleShrineUse(NetReader reader, Connection from)
        {
            string positionId = reader.ReadString();
            ushort playerId = reader.ReadUShort();
            int shrineType = reader.ReadInt();
            if (!TryParsePositionId(positionId, out _, out _, out _) || playerId == 0 || shrineType < 0 || shrineType >= ShrineClassNames.Length)
            {
                Log.Warn("[InteractableSync] Rejected invalid SHRINE_USE packet.");
                return;
            }
            QueueOrApply(new PendingInteraction("shrine", positionId, ShrineClassNames[shrineType], playerId, shrineType, Time.unscaledTime + PendingLifetimeSeconds));
        }

        /// <summary>
        /// Duplicates of applied or pending keys are dropped; past 1024 pending, new requests are
        /// ignored.
        /// </summary>
        private void QueueOrApply(PendingInteraction request)
        {
            if (_applied.Contains(request.Key) || _pending.ContainsKey(request.Key)) return;
            if (_pending.Count >= MaxPendingInteractions)
            {
                Log.Warn("[InteractableSync] Pending interaction cap reached; ignoring additional requests.");
                return;
            }
            _pending[request.Key] = request;
            TryApply(request);
        }

        /// <summary>
        /// Only hides the local object with SetActive(false) and never calls Interact, so observers
        /// get no reward. Clients wait for the layout, and an unmatched request stays pending for
        /// the next retry.
        /// </summary>
        private void TryApply(PendingInteraction request)
        {
            if (!_pending.ContainsKey(request.Key)) return;
            if (!Net.IsHost && !LayoutReady) return;
            if (!TryResolve(request.ClassName, request.PositionId, out var target, out var interactMethod))
            {
                // Log once per request so the position mismatch is diagnosable in the field.
                if (!request.ResolutionDiagnosticsLogged)
                {
                    request.ResolutionDiagnosticsLogged = true;
                    Log.Info($"[InteractableSync] Could not yet match {request.Kind} at {request.PositionId}; live candidates: {DescribePositions(request.ClassName)}.");
                }
                return;
            }

            try
            {
                if (target is not Component component) return;
                component.gameObject.SetActive(false);
                _pending.Remove(request.Key);
                _applied.Add(request.Key);
                Log.Info($"[InteractableSync] Applied host {request.Kind} at {request.PositionId} for playerId={request.PlayerId}.");
            }
            catch (TargetInvocationException tie)
            {
                Log.Warn($"[InteractableSync] {request.Kind} at {request.PositionId} threw; will retry: {tie.InnerException?.Message ?? tie.Message}");
            }
            catch (Exception e)
            {
                Log.Warn($"[InteractableSync] Failed to apply {request.Kind} at {request.PositionId}; will retry: {e.Message}");
            }
            finally
            {
                ApplyingNetworkInteraction = false;
            }
        }

        /// <summary>
        /// Finds the type by name in Assembly-CSharp and requires a public parameterless Interact.
        /// It then gets live instances through the generic FindObjectsOfType&lt;T&gt;() and returns
        /// the first whose rounded position equals the id. For example (10.4, 0.5, -3.6) rounds to
        /// "10_0_-4", since Math.Round sends 0.5 to the even 0.
        /// </summary>
        private static bool TryResolve(string className, string positionId, out object target, out MethodInfo interact)
        {
            target = null;
            interact = null;
            if (!TryParsePositionId(positionId, out int x, out int y, out int z)) return false;

            var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "Assembly-CSharp");
            var type = assembly?.GetType(className);
            if (type == null) return false;
            interact = type.GetMethod("Interact", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
            if (interact == null) return false;

            IEnumerable instances;
            try
            {
                // FindObjectsOfType skips inactive objects, so an object hidden by TryApply can no
                // longer be resolved.
                var method = typeof(UnityEngine.Object).GetMethods(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(m => m.Name == "FindObjectsOfType" && m.IsGenericMethodDefinition && m.GetParameters().Length == 0);
                instances = method?.MakeGenericMethod(type).Invoke(null, null) as IEnumerable;
            }
            catch { return false; }
            if (instances == null) return false;

            foreach (var candidate in instances)
            {
                if (!TryGetPosition(candidate, out var p)) continue;
                if (Quantize(p.x) == x && Quantize(p.y) == y && Quantize(p.z) == z)
                {
                    target = candidate;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Diagnostic only: lists up to 16 quantized positions of live instances of the class.
        /// </summary>
        private static string DescribePositions(string className)
        {
            var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "Assembly-CSharp");
            var type = assembly?.GetType(className);
            if (type == null) return "class unavailable";
            try
            {
                var method = typeof(UnityEngine.Object).GetMethods(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(m => m.Name == "FindObjectsOfType" && m.IsGenericMethodDefinition && m.GetParameters().Length == 0);
                var instances = method?.MakeGenericMethod(type).Invoke(null, null) as IEnumerable;
                if (instances == null) return "none";
                var list = new List<string>();
                foreach (var candidate in instances)
                {
                    if (!TryGetPosition(candidate, out var p)) continue;
                    list.Add($"{Quantize(p.x)}_{Quantize(p.y)}_{Quantize(p.z)}");
                    if (list.Count >= 16) break;
                }
                return list.Count == 0 ? "none" : string.Join(", ", list);
            }
            catch (Exception e) { return "scan failed (" + e.Message + ")"; }
        }

        /// <summary>
        /// Client side: only sends the request. The host decides, and a later grant runs the
        /// interaction.
        /// </summary>
        internal void RequestInteraction(object instance, int shrineType)
        {
            if (Net.IsHost || !Net.InSession || instance == null) return;
            if (!TryGetPosition(instance, out var position)) return;

            string positionId = $"{Quantize(position.x)}_{Quantize(position.y)}_{Quantize(position.z)}";
            Log.Info($"[InteractableSync] Client used {(shrineType < 0 ? "chest" : "shrine")} at {positionId} - requesting the server run it.");
            Net.SendToHost(new InteractableInteractRequestPacket(positionId, shrineType));
        }

        private void HandleInteractRequest(NetReader reader, Connection from)
        {
            string positionId = reader.ReadString();
            int shrineType = reader.ReadInt();
            if (!Net.IsHost || !ModuleHost.Session.LocalGameplayReady || from.PlayerUuid == 0 || !ModuleHost.Session.IsPlayerGameLoaded(from.PlayerUuid))
            {
                Log.Warn($"[InteractableSync] Ignored INTERACTABLE_INTERACT_REQUEST from connId={from.Id} (not game-loaded).");
                return;
            }
            if (shrineType < -1 || shrineType >= ShrineClassNames.Length || !TryParsePositionId(positionId, out int x, out int y, out int z)) return;
            // Re-formatting normalizes the id, so "007_-0_3" becomes "7_0_3" and one object always
            // maps to one key.
            positionId = $"{x}_{y}_{z}";
            string key = InteractionKey(positionId, shrineType);
            // Any applied, committed, pending or reserved state for this key blocks a new grant.
            if (_applied.Contains(key) || _committed.Contains(key) || _pending.ContainsKey(key) || _reservations.Contains(key)) return;
            // Only one chest reservation at a time, counting the host player's own open chest.
            if (shrineType < 0 && HasChestReservation()) return;
            string className = shrineType < 0 ? ChestClassName : (shrineType < ShrineClassNames.Length ? ShrineClassNames[shrineType] : null);
            if (className == null) { Log.Warn($"[InteractableSync] Bad shrineType={shrineType} in client request."); return; }
            if (!TryResolve(className, positionId, out var target, out var interactMethod))
            {
                Log.Warn($"[InteractableSync] Client requested {positionId} but the server has no matching {(shrineType < 0 ? "chest" : "shrine")}.");
                return;
            }
            // A null grant means no reservation was made and nothing is sent.
            var grant = _reservations.Reserve(key, positionId, shrineType, from.Id, from.PlayerUuid);
            if (grant == null) return;
            _requesters[from.Id] = from;
            if (shrineType == 1) { StartChallenge(target, interactMethod, grant, from); return; }
            // Before a chest grant, the host sends progress and curse/price state so the
            // requester's chest price matches. If either send fails, the reservation is released.
            if (shrineType < 0 && (!ModuleHost.PlayerState.SendProgressSnapshot(from) || !SendGlobalState(from)))
            { _reservations.Complete(key, from.Id, from.PlayerUuid, grant.Token); return; }
            if (!from.Send(new InteractableGrantPacket(grant))) _reservations.Complete(key, from.Id, from.PlayerUuid, grant.Token);
        }

        /// <summary>
        /// Requester side: runs the granted native interaction and reports the outcome.
        /// </summary>
        private void HandleGrant(NetReader reader, Connection from)
        {
            string positionId = reader.ReadString();
            int shrineType = reader.ReadInt();
            long token = reader.ReadLong();
            if (Net.IsHost || token <= 0 || shrineType < -1 || shrineType >= ShrineClassNames.Length || !TryParsePositionId(positionId, out _, out _, out _)) return;
            if (shrineType == 1)
            {
                // The native method grants/despawns synchronously, but its completion event
                // may be several frames later. Accept only routing metadata here.
                if (ModuleHost.Session.LocalGameplayReady) _challengeClaims.Expect(token, positionId);
                return;
            }
            // A grant for a token already waiting on a chest window is ignored.
            foreach (var held in _chestResults.Values) if (held.Token == token) return;
            // A repeated grant for a token already decided resends the cached result.
            if (_grantResults.TryGetValue(token, out var result)) { Net.SendToHost(new InteractableResultPacket(positionId, shrineType, token, result)); return; }
            bool success = false; string key = InteractionKey(positionId, shrineType);
            string className = shrineType < 0 ? ChestClassName : ShrineClassNames[shrineType];
            try
            {
                // Not ready, already applied or unresolved leaves success false; the host then
                // just releases the reservation.
                if (ModuleHost.Session.LocalGameplayReady && !_applied.Contains(key) &&
                    TryResolve(className, positionId, out var target, out var interactMethod))
                {
                    ApplyingNetworkInteraction = true;
                    if (shrineType < 0 && target is Component chestComponent)
                    {
                        // Recording the chest lets ObserveChestWindowClosed flag a close that
                        // happens during Invoke.
                        _invokingChest = chestComponent.GetInstanceID();
                        _invokingChestClosed = false;
                    }
                    success = interactMethod.Invoke(target, null) is true;
                }
            }
            catch (Exception e)
            {
                // A native Interact may have changed state before throwing. Blindly retrying
                // could open a second chest or accept an expended shrine. Surface the failure
                // and leave the uncertain target locked for this run rather than double-granting.
                success = true;
                Log.Warn("[InteractableSync] Requester interaction threw; retiring uncertain target: " + (e.InnerException?.Message ?? e.Message));
            }
            finally { ApplyingNetworkInteraction = false; }
            // The chest opened and its window is still up, so the result is deferred to
            // ObserveChestWindowClosed.
            if (success && shrineType < 0 && _invokingChest.HasValue && !_invokingChestClosed)
            {
                _chestResults[_invokingChest.Value] = new ChestResult(positionId, token);
                _applied.Add(key);
                _invokingChest = null;
                return; // OnClose resolves interactions it has already played locally.
            }
            _invokingChest = null;
            // Cached before sending so a repeated grant gets the same answer.
            _grantResults[token] = success;
            if (success) _applied.Add(key);
            Net.SendToHost(new InteractableResultPacket(positionId, shrineType, token, success));
        }

        /// <summary>
        /// Host side. Complete returns the grant only for a matching reservation, and a failed
        /// result simply releases it.
        /// </summary>
        private void HandleResult(NetReader reader, Connection from)
        {
            string positionId = reader.ReadString();
            int shrineType = reader.ReadInt();
            long token = reader.ReadLong();
            bool success = reader.ReadBool();
            if (!Net.IsHost || !ModuleHost.Session.LocalGameplayReady || !ModuleHost.Session.IsPlayerGameLoaded(from.PlayerUuid)) return;
            var grant = _reservations.Complete(InteractionKey(positionId, shrineType), from.Id, from.PlayerUuid, token);
            if (grant != null && success) Commit(grant);
        }

        /// <summary>
        /// Applies global effects once per key on the host. A cursed shrine adds a boss curse, a
        /// greed shrine whose stat is the experience multiplier applies its effect, and a chest
        /// raises the chest price. It then records the object, hides the host's copy and broadcasts
        /// to everyone.
        /// </summary>
        private void Commit(InteractionReservations.Grant grant)
        {
            if (!_committed.Add(grant.Key)) return;
            if (grant.ShrineType == 2 && GameManager.Instance != null) GameManager.Instance.bossCurses++;
            if (grant.ShrineType == 3 && TryResolve(ShrineClassNames[3], grant.PositionId, out var target, out _) &&
                target is InteractableShrineGreed greed && greed.statEffect?.statModifier?.stat == Il2CppAssets.Scripts.Menu.Shop.EStat.ExperienceMultiplier)
                greed.statEffect.ApplyEffect();
            if (grant.ShrineType < 0) MoneyUtility.IncreaseChestPrice();
            RecordConsumed(grant.PositionId, grant.ShrineType, grant.PlayerId);
            QueueOrApply(new PendingInteraction(grant.ShrineType < 0 ? "chest" : "shrine", grant.PositionId, grant.ShrineType < 0 ? ChestClassName : ShrineClassNames[grant.ShrineType], grant.PlayerId, grant.ShrineType, Time.unscaledTime + PendingLifetimeSeconds));
            if (grant.ShrineType < 0) Net.Broadcast(new ChestOpenPacket(grant.PositionId, grant.PlayerId));
            else Net.Broadcast(new ShrineUsePacket(grant.PositionId, grant.PlayerId, grant.ShrineType));
            Log.Info($"[InteractableSync] Committed {grant.Key} for requester uuid={grant.PlayerId}; observers do not receive rewards.");
        }

        /// <summary>
        /// Same format as PendingInteraction.Key, so sets built from either agree.
        /// </summary>
        private static string InteractionKey(string positionId, int shrineType) => $"{(shrineType < 0 ? "chest" : "shrine")}:{shrineType}:{positionId}";

        /// <summary>
        /// Gate for native interactions. It always allows them outside a session and during
        /// network-driven calls. The host is blocked from chests while any chest reservation
        /// exists, and a client is blocked until its layout is ready.
        /// </summary>
        internal bool CanInteractLocally(object instance, int shrineType)
        {
            if (!Net.InSession || ApplyingNetworkInteraction) return true;
            if (Net.IsHost && shrineType < 0 && HasChestReservation()) return false;
            if (!Net.IsHost && !LayoutReady) return false;
            if (!TryGetPosition(instance, out var position)) return false;
            string key = InteractionKey($"{Quantize(position.x)}_{Quantize(position.y)}_{Quantize(position.z)}", shrineType);
            return !_applied.Contains(key) && !_committed.Contains(key) && !_pending.ContainsKey(key) && !_reservations.Contains(key);
        }

        /// <summary>
        /// True while the host player's own chest is open or any active grant is for a chest.
        /// </summary>
        private bool HasChestReservation()
        {
            if (_hostOpenChest.HasValue) return true;
            foreach (var grant in _reservations.Active)
                if (grant.ShrineType < 0) return true;
            return false;
        }

        /// <summary>
        /// Marks the host player's own chest attempt; network-driven calls are excluded.
        /// </summary>
        internal void BeginLocalChest(object instance)
        {
            if (Net.InSession && Net.IsHost && !ApplyingNetworkInteraction && instance is Component chest)
                _hostOpenChest = chest.GetInstanceID();
        }

        /// <summary>
        /// A rejected attempt clears the mark so remote chest grants are not blocked.
        /// </summary>
        internal void EndLocalChestAttempt(object instance, bool accepted)
        {
            if (!accepted && instance is Component chest && _hostOpenChest == chest.GetInstanceID())
                _hostOpenChest = null;
        }

        /// <summary>
        /// Runs on host and clients. It clears the host's open-chest mark and flags an in-progress
        /// invoke, and if a deferred result exists it caches success and reports it.
        /// </summary>
        internal void ObserveChestWindowClosed(object instance)
        {
            if (!Net.InSession || instance is not Component chest) return;
            int id = chest.GetInstanceID();
            if (_hostOpenChest == id) _hostOpenChest = null;
            if (_invokingChest == id) _invokingChestClosed = true;
            if (!_chestResults.TryGetValue(id, out var result)) return;
            _chestResults.Remove(id);
            _grantResults[result.Token] = true;
            Net.SendToHost(new InteractableResultPacket(result.PositionId, -1, result.Token, true));
        }

        /// <summary>
        /// Host player's own interaction. _applied.Add makes it run once per key, and it broadcasts
        /// under the host's uuid without calling Commit.
        /// </summary>
        internal void ObserveHostInteraction(object instance, int shrineType)
        {
            if (!Net.InSession || !ModuleHost.Session.LocalGameplayReady || !Net.IsHost || ApplyingNetworkInteraction || instance == null) return;
            if (!TryGetPosition(instance, out var position)) return;
            string positionId = $"{Quantize(position.x)}_{Quantize(position.y)}_{Quantize(position.z)}";
            string kind = shrineType < 0 ? "chest" : "shrine";
            string key = $"{kind}:{shrineType}:{positionId}";
            if (!_applied.Add(key)) return;
            ushort playerId = ModuleHost.Session.LocalUuid;
            if (playerId == 0) return;
            RecordConsumed(positionId, shrineType, playerId);
            if (shrineType < 0) Net.Broadcast(new ChestOpenPacket(positionId, playerId));
            else Net.Broadcast(new ShrineUsePacket(positionId, playerId, shrineType));
        }

        /// <summary>
        /// A later use of the same key overwrites the earlier record.
        /// </summary>
        private void RecordConsumed(string positionId, int shrineType, ushort playerId)
        {
            var interaction = new PendingInteraction(shrineType < 0 ? "chest" : "shrine", positionId, shrineType < 0 ? ChestClassName : ShrineClassNames[shrineType], playerId, shrineType, 0);
            _consumed[interaction.Key] = interaction;
        }

        /// <summary>
        /// Order matters: the curse cache entry is dropped so state is resent, then the layout is
        /// queued, then consumed objects, which TickConsumedHydration holds back until the layout
        /// is sent.
        /// </summary>
        private void SendConsumedSnapshot(LobbyPlayer player)
        {
            if (!Net.IsHost || player?.Connection == null) return;
            _curseStateSent.Remove(player.Uuid);
            QueueLayoutSnapshot(player);
            _consumedHydration[player.Uuid] = new Queue<PendingInteraction>(_consumed.Values);
        }

        /// <summary>
        /// Host only: sends up to 16 consumed-object broadcasts per tick per player, with the same
        /// backpressure and retry order as the layout queue.
        /// </summary>
        private void TickConsumedHydration()
        {
            if (!Net.IsHost) return;
            foreach (var id in new List<ushort>(_consumedHydration.Keys))
            {
                var connection = ModuleHost.Session.GetPlayer(id)?.Connection;
                if (connection == null || !connection.IsConnected)
                { _consumedHydration.Remove(id); continue; }
                if (_layoutHydration.ContainsKey(id)) continue; // always hydrate the layout first
                if (connection.PendingSendCount > 128) continue;
                var queue = _consumedHydration[id];
                for (int sent = 0; sent < 16 && queue.Count > 0; sent++)
                {
                    var value = queue.Peek();
                    IPacket packet = value.ShrineType < 0
                        ? new ChestOpenPacket(value.PositionId, value.PlayerId)
                        : new ShrineUsePacket(value.PositionId, value.PlayerId, value.ShrineType);
                    if (!connection.Send(packet)) break;
                    queue.Dequeue();
                }
                if (queue.Count == 0) _consumedHydration.Remove(id);
            }
        }

        /// <summary>
        /// Reads transform.position by reflection. Non-finite coordinates and any exception give
        /// false.
        /// </summary>
        private static bool TryGetPosition(object instance, out Vector3 position)
        {
            position = default;
            try
            {
                // Both InteractableChest and InteractableShrine expose a transform.position chain.
                var transform = instance.GetType().GetProperty("transform")?.GetValue(instance);
                var pos = transform?.GetType().GetProperty("position")?.GetValue(transform);
                if (pos is Vector3 v) { position = v; return IsFinite(v.x) && IsFinite(v.y) && IsFinite(v.z); }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Accepts at most 48 characters with exactly three integers within ±1,000,000. "12_-3_400"
        /// passes, while "1_2" and "1_2_3000000" fail. The long cast keeps Math.Abs from
        /// overflowing on int.MinValue.
        /// </summary>
        private static bool TryParsePositionId(string id, out int x, out int y, out int z)
        {
            x = y = z = 0;
            if (string.IsNullOrWhiteSpace(id) || id.Length > 48) return false;
            var parts = id.Split('_');
            return parts.Length == 3
                && int.TryParse(parts[0], out x) && int.TryParse(parts[1], out y) && int.TryParse(parts[2], out z)
                && Math.Abs((long)x) <= MaxCoordinateMagnitude && Math.Abs((long)y) <= MaxCoordinateMagnitude && Math.Abs((long)z) <= MaxCoordinateMagnitude;
        }

        /// <summary>
        /// Banker's rounding: 2.5 becomes 2 and 3.5 becomes 4, on host and client alike.
        /// </summary>
        private static int Quantize(float value) => (int)Math.Round(value);
        private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        /// <summary>
        /// Full clear of every per-run table. keepSceneHandle is true only for the scene-change
        /// reset in Tick.
        /// </summary>
        private void ResetState(bool keepSceneHandle = false)
        {
            _applied.Clear(); _committed.Clear(); _consumed.Clear(); _consumedHydration.Clear(); _pending.Clear(); _reservations.Clear();
            _requesters.Clear(); _grantResults.Clear(); _chestResults.Clear();
            _hostOpenChest = _invokingChest = null; _invokingChestClosed = false;
            ResetChallengeState();
            ResetLayoutState(); ResetCurseState();
            _nextRetryTime = 0f;
            ApplyingNetworkInteraction = false;
            if (!keepSceneHandle) _sceneHandle = int.MinValue;
        }
        /// <summary>
        /// True while the host player's own chest is open or any chest grant is active.
        /// </summary>
        internal bool HasPendingChestPurchase => HasChestReservation();
    }
}
