/*
 * Synchronizes the final boss fight across a session. The host runs the boss controller natively
 * and broadcasts full-state snapshots of phase, invulnerability, defeat, pylon states and recorded
 * weapon take/return events. Clients pass each snapshot through an acceptance filter and replay it
 * into their own controller. Harmony prefixes block the controller and pylon methods on clients,
 * some always and some except during replay or boss binding, so on clients the fight advances from
 * host data. Weapon calls go from a host record into the snapshot, are replayed on each
 * participant, and come back to the host as receipts. World state resets whenever the active scene
 * handle or run seed changes.
 */
using Il2Cpp;
using Il2CppAssets.Scripts.Actors.Enemies;
using Il2CppAssets.Scripts.Actors.Player;
using Il2CppAssets.Scripts.Inventory__Items__Pickups.Weapons;
using Il2CppAssets.Scripts.Managers;
using Il2CppAssets.Scripts.UI.HUD;
using Il2CppAssets.Scripts.Utility;
using Multibonk.Modules.Session;
using Multibonk.Net;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Multibonk.Modules.FinalFight;

/// <summary>
/// Makes one host-owned boss and one shared set of boss pylons the authority
/// for every participating client. Normal world simulation remains local.
/// </summary>
public sealed class FinalFightSyncModule : IModule
{
  /// <summary>
  /// Client-side acceptance filter for incoming snapshots; Describe reports its Epoch and Revision
  /// as the client's view.
  /// </summary>
  readonly FinalFightSequence sequence = new();
  /// <summary>
  /// Latest accepted snapshot not yet applied. Apply clears it only after a full success, so a
  /// deferred or failed replay is retried next Tick, and a newer Receive simply overwrites it.
  /// </summary>
  FinalFightSnapshot? pending;
  /// <summary>
  /// Active scene handle this world state belongs to; Reset sets the sentinel so the next
  /// EnsureWorld starts a fresh world.
  /// </summary>
  int scene = int.MinValue;
  /// <summary>
  /// Reset leaves this alone, so each host world gets a larger epoch than the one before.
  /// </summary>
  long epochCounter;
  long epoch;
  /// <summary>
  /// Incremented per captured snapshot and zeroed per world, so the first snapshot of a world
  /// carries revision 1.
  /// </summary>
  long revision;
  int seed;
  /// <summary>
  /// Deadlines on Time.unscaledTime: snapshot send every 0.15 s, client boss scan every 0.25 s,
  /// error log at most every 2 s.
  /// </summary>
  float nextSend;
  float nextBossScan;
  float nextErrorLog;
  /// <summary>
  /// Set once the controller has had a boss in this world; keeps Tick running after the boss
  /// reference goes null so defeat and objective handling still happen.
  /// </summary>
  bool bossWasBound;
  bool defeatReceived;
  bool objectiveCompleted;
  /// <summary>
  /// True only around the host's own enter/exit call in ReconcileOccupancy, which lets AllowTrigger
  /// pass it.
  /// </summary>
  static bool reconcilingOccupancy;
  static long occupancyChecks;
  /// <summary>
  /// Pylon indices selected in the last applied snapshot; Apply compares against it to call Set
  /// only on newly selected pylons.
  /// </summary>
  readonly HashSet<int> selected = [];
  /// <summary>
  /// Host log of take/return calls for this world, capped at 64 and sent whole in every snapshot;
  /// clients index into it with appliedWeaponEvents.
  /// </summary>
  readonly List<FinalWeaponEvent> weaponEvents = [];
  readonly FinalWeaponReceiptLedger weaponReceipts = new();
  /// <summary>
  /// Latest accepted receipt per player uuid, including the host's own.
  /// </summary>
  readonly Dictionary<ushort, FinalWeaponReceipt> participantWeapons = [];
  /// <summary>
  /// Number of snapshot weapon events replayed locally; the next event's 1-based token is this plus
  /// one.
  /// </summary>
  int appliedWeaponEvents;

  /// <summary>
  /// True only inside Apply, which the prefixes read to let client native code run.
  /// </summary>
  internal static bool Applying { get; private set; }
  /// <summary>
  /// Non-null only during the SpawnBoss call in BindReplicatedBoss.
  /// </summary>
  internal static Enemy? ReplayingBoss { get; private set; }
  internal static bool Client => Net.Net.InSession && !Net.Net.IsHost;

  // Clients run the boss mechanics only while replaying a host snapshot.
  internal static bool AllowNative => !Client || Applying;

  // Pylon trigger callbacks run outside a session, during snapshot replay,
  // or when the host reconciles occupancy itself.
  internal static bool AllowTrigger => !Net.Net.InSession || Applying || reconcilingOccupancy;

  // Trigger callbacks can be missed, so the host derives pylon occupancy from
  // actual collider overlap with any live participant and replays the
  // matching enter/exit transition.
  internal static void ReconcileOccupancy(BossPylon? p)
  {
    // Only the host reconciles, only once local gameplay is ready, and only for live, uncompleted
    // pylons; clients take charging state from snapshots.
    if (!(Net.Net.InSession && Net.Net.IsHost && ModuleHost.Session.LocalGameplayReady && p != null && !p.completed && p.gameObject.activeInHierarchy)) return;
    occupancyChecks++;
    bool occupied = false;
    foreach (LobbyPlayer player in ModuleHost.Session.Players())
    {
      // Counts only live participants that are local or whose game has loaded.
      if (!(player.IsParticipant && !player.IsDead && (player.IsLocal || ModuleHost.Session.IsPlayerGameLoaded(player.Uuid)))) continue;
      Collider? body = ModuleHost.PlayerSync.ParticipantCollider(player.Uuid);
      if (body == null || !body.enabled || !body.gameObject.activeInHierarchy) continue;
      // The bounds test is a cheap prefilter; ComputePenetration confirms that the two collider
      // shapes really overlap. The inner loop stops at the first overlapping trigger.
      foreach (var zone in p.GetComponentsInChildren<Collider>())
        if (zone != null && zone.enabled && zone.isTrigger && zone.gameObject.activeInHierarchy && zone.bounds.Intersects(body.bounds) && Physics.ComputePenetration(zone, zone.transform.position, zone.transform.rotation, body, body.transform.position, body.transform.rotation, out _, out _)) { occupied = true; break; }
      if (occupied) break;
    }
    // Native code runs only on a transition: occupied while already charging, or empty while idle,
    // does nothing.
    if (occupied == p.charging) return;
    // The finally clears the flag even if the native callback throws.
    reconcilingOccupancy = true;
    try { if (occupied) p.OnTriggerEnter(); else p.OnTriggerExit(); }
    finally { reconcilingOccupancy = false; }
  }

  public void Install(PacketRegistry registry)
  {
    // Snapshots (id 51) are handled on the client side, weapon receipts (id 22) on the host side.
    registry.RegisterIncomingClient(51, Receive);
    registry.RegisterIncomingHost(22, ReceiveWeaponReceipt);
  }
  /// <summary>
  /// Both calls run on start and end so no world or sequence state crosses sessions.
  /// </summary>
  public void OnSessionStart(bool isHost) { Reset(); sequence.ClearSession(); }
  public void OnSessionEnd() { Reset(); sequence.ClearSession(); }

  void Reset()
  {
    pending = null; epoch = revision = 0; scene = int.MinValue;
    nextErrorLog = nextBossScan = nextSend = 0f;
    bossWasBound = defeatReceived = objectiveCompleted = false;
    sequence.RetireWorld(); selected.Clear();
    ResetWeapons();
  }

  // Every rematch starts the simultaneous fight anew, but epochs are never
  // allowed to move backwards within one session.
  void EnsureWorld()
  {
    // A newly loaded scene gets a new handle, so reloading the same map still counts as a new
    // world.
    int activeScene = SceneManager.GetActiveScene().handle;
    int activeSeed = ModuleHost.Session.RunSeed;
    if (scene == activeScene && seed == activeSeed) return;
    // Reset wipes scene, so the new keys are stored afterwards. Example: the host with
    // epochCounter 3 starts a rematch and gets epoch 4; clients keep 0 and track epochs through
    // sequence.
    Reset(); scene = activeScene; seed = activeSeed;
    if (Net.Net.IsHost) epoch = ++epochCounter;
  }

  internal static FinalFightController? Controller() =>
    MapController.IsFinalBossStage() ? Object.FindObjectOfType<FinalFightController>() : null;

  public void Tick()
  {
    if (!Net.Net.InSession) return;
    // Runs before the readiness check so a scene change resets state before anything else reads
    // it.
    EnsureWorld();
    if (!ModuleHost.Session.LocalGameplayReady || !MapController.IsFinalBossStage()) return;
    FinalFightController? c = Controller();
    if (c == null || c.pylons == null) return;
    // A client whose local boss has not spawned looks for an existing final
    // boss now and then and binds the controller to it.
    if (Client && c.boss == null && !bossWasBound && !defeatReceived && pending?.Defeated != true && Time.unscaledTime >= nextBossScan)
    {
      nextBossScan = Time.unscaledTime + 0.25f;
      BindReplicatedBoss(c);
    }
    // Until a boss has been seen or a defeat is known, neither role does anything further this
    // frame.
    if (c.boss != null) bossWasBound = true;
    if (c.boss == null && !bossWasBound && !defeatReceived && pending?.Defeated != true) return;
    if (Net.Net.IsHost && c.boss != null)
    {
      // The host sizes the weapon take before reconciling pylons, then falls through to sending.
      UpdateWeaponSchedule(c);
      foreach (BossPylon p in c.pylons) ReconcileOccupancy(p);
    }
    if (!Net.Net.IsHost)
    {
      if (pending != null) Apply(c, pending);
      // Complete the local stage objective once the boss is defeated, even
      // when the boss never spawned locally.
      if ((defeatReceived || (bossWasBound && c.isBossDefeated)) && !objectiveCompleted)
      {
        ObjectiveUi? o = Object.FindObjectOfType<ObjectiveUi>();
        if (o != null && o.currentObjective != null) o.OnStageBossDied();
        if (o != null && o.currentObjective == null) objectiveCompleted = true;
      }
      return;
    }
    if (Time.unscaledTime < nextSend) return;
    nextSend = Time.unscaledTime + 0.15f;
    FinalFightSnapshot snap = Capture(c);
    foreach (LobbyPlayer player in ModuleHost.Session.Players())
      if (player.Connection?.IsConnected == true && ModuleHost.Session.IsPlayerGameLoaded(player.Uuid))
      {
        // Peers with 128 or more queued sends skip this snapshot; each snapshot carries full
        // state, so the next one catches them up.
        if (player.Connection.PendingSendCount >= 128) continue;
        player.Connection.Send(snap);
      }
  }

  FinalFightSnapshot Capture(FinalFightController c)
  {
    var states = new List<PylonState>();
    // At most 32 pylons. The array index travels with each state so clients map it to their own
    // array, and null slots leave gaps.
    for (int i = 0; i < Math.Min(c.pylons.Length, 32); i++)
    {
      BossPylon p = c.pylons[i]; if (p == null) continue;
      bool active = p.gameObject.activeSelf;
      // Selected requires an active pylon listed in activePylons, and Charging excludes completed
      // pylons; progress is clamped to 0..1.
      states.Add(new PylonState(i, active, active && Contains(c, p),
                                p.charging && !p.completed, p.completed,
                                Mathf.Clamp01(p.chargeProgress), p.currentChargeTime));
    }
    return new FinalFightSnapshot {
      World = new(ModuleHost.Session.RunSeed, MapController.GetStageIndex(), true), Epoch = epoch,
      Revision = ++revision, Phase = c.currentPhase,
      Invulnerable = c.boss?.isInvulnerable == true,
      Defeated = bossWasBound && c.isBossDefeated, Pylons = states.ToArray(),
      WeaponEvents = weaponEvents.ToArray()
    };
  }

  static bool Contains(FinalFightController c, BossPylon p)
  {
    if (c.activePylons == null) return false;
    // Compares native pointers because separate IL2CPP wrapper objects can refer to the same
    // pylon.
    var e = c.activePylons.GetEnumerator();
    while (e.MoveNext()) if (e.Current != null && e.Current.Pointer == p.Pointer) return true;
    return false;
  }

  void Receive(NetReader reader, Connection? from)
  {
    // The packet is read before the role check, so its bytes are consumed either way.
    FinalFightSnapshot s = FinalFightSnapshot.Read(reader);
    if (!Client) return;
    EnsureWorld();
    // Rejected snapshots leave any earlier pending one in place.
    if (!ModuleHost.Session.LocalGameplayReady
        || !sequence.Accept(s, ModuleHost.Session.RunSeed, MapController.GetStageIndex(), MapController.IsFinalBossStage())) return;
    pending = s;
  }

  void Apply(FinalFightController c, FinalFightSnapshot s)
  {
    // Leave the snapshot pending until every pylon it names exists locally.
    foreach (PylonState p in s.Pylons) if (p.Index >= c.pylons.Length || c.pylons[p.Index] == null) return;
    // ChargeUpdate runs with a zeroed deltaTime below; the finally restores the saved value.
    float originalDelta = MyTime.deltaTime;
    Applying = true;
    try
    {
      // A phase change forces Set again on every selected pylon.
      bool changedPhase = c.currentPhase != s.Phase;
      c.currentPhase = s.Phase;
      c.boss?.MakeInvulnerable(s.Invulnerable);
      if (s.Defeated) { defeatReceived = true; FinalFightController.isFightingFinalBoss = false; }
      // Weapon events replay before pylons, inside the Applying window.
      ApplyWeaponEvents(c, s);
      // activePylons is rebuilt from the snapshot's selected pylons each time.
      c.activePylons ??= new Il2CppSystem.Collections.Generic.List<BossPylon>();
      c.activePylons.Clear();
      foreach (PylonState st in s.Pylons)
      {
        BossPylon p = c.pylons[st.Index];
        // Set runs only when a pylon becomes selected or the phase changed. For example, pylon 2
        // selected in two snapshots of the same phase gets Set once.
        if (st.Selected && (changedPhase || !selected.Contains(st.Index))) p.Set(c.boss!);
        // Activation comes first and deactivation last, so the native calls in between act on an
        // active object.
        if (st.Active && !p.gameObject.activeSelf) p.gameObject.SetActive(true);
        // A pylon the host reports as incomplete is reset locally, for example when a new phase
        // starts.
        if (!st.Completed && p.completed) p.Reset();
        if (st.Charging && !p.charging) p.OnTriggerEnter();
        if (!st.Charging && p.charging) p.OnTriggerExit();
        // A non-positive charge time is replaced by 1.
        p.currentChargeTime = st.ChargeTime > 0 ? st.ChargeTime : 1f;
        p.chargeProgress = st.Progress;
        // Run the native charge update with a zero delta; the host's progress
        // is authoritative.
        MyTime.deltaTime = 0f; if (!st.Completed) p.ChargeUpdate();
        // After Complete and the other native calls, the fields are overwritten so the snapshot's
        // values win.
        if (st.Completed && !p.completed) p.Complete();
        p.completed = st.Completed; p.charging = st.Charging; p.chargeProgress = st.Progress;
        if (st.Selected) c.activePylons.Add(p);
        if (!st.Active && p.gameObject.activeSelf) p.gameObject.SetActive(false);
      }
      // Stores this snapshot's selection for the next comparison.
      selected.Clear(); foreach (PylonState st in s.Pylons) if (st.Selected) selected.Add(st.Index);
      pending = null;
    }
    catch (Exception e)
    {
      // The snapshot stays pending and is retried; warnings are limited to one every 2 s.
      if (Time.unscaledTime >= nextErrorLog)
      {
        nextErrorLog = Time.unscaledTime + 2f; Log.Warn("[FinalFight] Native snapshot deferred: " + e.Message);
      }
    }
    finally { MyTime.deltaTime = originalDelta; Applying = false; }
  }

  static void BindReplicatedBoss(FinalFightController c)
  {
    Enemy? boss = null;
    foreach (Enemy e in Object.FindObjectsOfType<Enemy>())
    {
      // Binds only when exactly one live final boss exists; a second candidate aborts.
      if (e == null || !e.IsFinalBoss() || e.IsDead() || e.IsDeadOrDyingNextFrame()) continue;
      if (boss != null) return; // never bind an arbitrary fight
      boss = e;
    }
    if (boss == null) return;
    // While set, the controller's SpawnBoss is allowed on this client and EnemyManager.SpawnBoss
    // hands back this boss.
    ReplayingBoss = boss;
    try { c.SpawnBoss(); }
    finally { ReplayingBoss = null; }
  }

  public object Describe()
  {
    FinalFightController? c = Controller();
    var pylons = new List<object>();
    if (c?.pylons != null) for (int i = 0; i < c.pylons.Length; i++)
      {
        BossPylon p = c.pylons[i]; if (p == null) continue;
        Vector3 start = p.startPosition;
        var cols = new List<object>();
        // Includes inactive colliders.
        foreach (var col in p.GetComponentsInChildren<Collider>(true))
          cols.Add(new { path = col.name, col.enabled, col.isTrigger,
                         center = new[] { col.bounds.center.x, col.bounds.center.y, col.bounds.center.z },
                         extents = new[] { col.bounds.extents.x, col.bounds.extents.y, col.bounds.extents.z } });
        pylons.Add(new { i, start.x, start.y, start.z, active = p.gameObject.activeSelf,
                         selected = Contains(c, p), p.charging, p.completed,
                         progress = p.chargeProgress, time = p.currentChargeTime, cols });
      }
    return new { selected = c != null, phase = c?.currentPhase ?? -1,
                 defeated = c?.isBossDefeated ?? false, occupancyChecks,
                 invulnerable = c?.boss?.isInvulnerable ?? false,
                 epoch = Net.Net.IsHost ? epoch : sequence.Epoch,
                 revision = Net.Net.IsHost ? revision : sequence.Revision,
                 pending = pending != null, boss = c?.boss != null,
                 bossHp = c?.boss?.hp ?? 0, bossMaxHp = c?.boss?.maxHp ?? 0,
                 bossHash = c?.boss?.GetHashCode() ?? 0,
                 selectClock = c?.takeWeaponAtTime ?? 0, selectInterval = c?.weaponTakeInterval ?? 0,
                 pylons, weapons = DescribeWeapons() };
  }

  /// <summary>
  /// Passed from a weapon-call prefix to its postfix: the event's 1-based position, the phase, and
  /// the inventory before the call, or null when no receipt should be made.
  /// </summary>
  internal sealed class WeaponCall
  {
    public int Event;
    public int Phase;
    public Dictionary<int, bool>? Before;
  }

  void ResetWeapons()
  {
    weaponEvents.Clear();
    weaponReceipts.Clear();
    participantWeapons.Clear();
    appliedWeaponEvents = 0;
  }

  // True when the local player is a live participant of the fight.
  static bool LocalParticipant
  {
    get
    {
      LobbyPlayer? self = ModuleHost.Session.GetPlayer(ModuleHost.Session.LocalUuid);
      return self != null && self.IsParticipant && !self.IsDead;
    }
  }

  /// <summary>
  /// Maps weapon key to enabled flag; empty when there is no player or weapon inventory.
  /// </summary>
  static Dictionary<int, bool> Inventory()
  {
    var result = new Dictionary<int, bool>();
    if (MyPlayer.Instance?.inventory?.weaponInventory?.weapons is { } weapons)
      foreach (var entry in weapons)
        if (entry.Value != null)
          result[(int)entry.Key] = entry.Value.enabled;
    return result;
  }

  /// <summary>
  /// The return value decides whether the native call runs. Outside a session or off the final
  /// stage it runs as usual; during replay only for a live participant; on clients otherwise never.
  /// The host logs the event even if it is not a participant, and past 64 events it suppresses the
  /// call. Event equals the count after Add, matching a client's ++appliedWeaponEvents token.
  /// </summary>
  internal bool BeforeWeaponCall(FinalFightController c, byte kind, out WeaponCall? call)
  {
    call = null;
    if (!Net.Net.InSession || !MapController.IsFinalBossStage()) return true;
    if (Applying) return LocalParticipant;
    if (Client) return false;
    EnsureWorld();
    if (!ModuleHost.Session.LocalGameplayReady || weaponEvents.Count >= 64) return false;
    weaponEvents.Add(new(kind, (byte)c.currentPhase));
    call = new WeaponCall { Event = weaponEvents.Count, Phase = c.currentPhase,
                            Before = LocalParticipant ? Inventory() : null };
    return LocalParticipant;
  }

  internal void AfterWeaponCall(WeaponCall? call)
  {
    // With no Before inventory there is nothing to compare, so no receipt.
    if (call?.Before == null) return;
    FinalWeaponReceipt receipt = MakeReceipt(call.Event, call.Phase, call.Before, epoch);
    // The host records its own inventory change in the same map as every
    // remote receipt.
    AcceptReceipt(ModuleHost.Session.LocalUuid, receipt);
  }

  FinalWeaponReceipt MakeReceipt(int token, int phase, Dictionary<int, bool> before, long worldEpoch)
  {
    // Selected is the last key whose enabled flag changed, or -1. Example: before {3:on, 5:on},
    // after {3:on, 5:off} gives Total 2, Active 1, Selected 5.
    var after = Inventory();
    int active = 0, selected = -1;
    foreach (var row in after)
    {
      if (row.Value) active++;
      if (before.TryGetValue(row.Key, out bool old) && old != row.Value) selected = row.Key;
    }
    return new()
    {
      World = new(ModuleHost.Session.RunSeed, MapController.GetStageIndex(), true),
      Epoch = worldEpoch, Event = token, Phase = phase, Total = after.Count, Active = active, Selected = selected
    };
  }

  void ApplyWeaponEvents(FinalFightController c, FinalFightSnapshot s)
  {
    // Non-participants skip replay without advancing the counter.
    if (!LocalParticipant || MyPlayer.Instance?.inventory?.weaponInventory == null) return;
    // Replays only unseen events in order: with 2 applied and 4 in the snapshot, events 3 and 4
    // run.
    while (appliedWeaponEvents < s.WeaponEvents.Length)
    {
      FinalWeaponEvent e = s.WeaponEvents[appliedWeaponEvents];
      Dictionary<int, bool> before = Inventory();
      // The counter advances before the call, so a throwing call is not replayed, yet the finally
      // still reports a receipt.
      int token = ++appliedWeaponEvents;
      try
      {
        if (e.Kind == 0) c.TakeWeapon();
        else c.GiveWeaponBack();
      }
      finally
      {
        FinalWeaponReceipt receipt = MakeReceipt(token, e.Phase, before, s.Epoch);
        // Empty inventories send no receipt.
        if (receipt.Total > 0) Net.Net.SendToHost(receipt);
      }
    }
  }

  void ReceiveWeaponReceipt(NetReader r, Connection? from)
  {
    FinalWeaponReceipt p = FinalWeaponReceipt.Read(r);
    // The owner uuid comes from the connection, not the packet, and the sender must be a
    // connected, loaded, live participant.
    if (!Net.Net.IsHost || from == null || !from.IsConnected || !ModuleHost.Session.IsPlayerGameLoaded(from.PlayerUuid)) return;
    LobbyPlayer? sender = ModuleHost.Session.GetPlayer(from.PlayerUuid);
    if (sender == null || !sender.IsParticipant || sender.IsDead) return;
    // EnsureWorld first, so the receipt is judged against the current world's epoch and events.
    EnsureWorld(); AcceptReceipt(from.PlayerUuid, p);
  }

  void AcceptReceipt(ushort owner, FinalWeaponReceipt p)
  {
    // Only receipts the ledger accepts replace the player's stored entry.
    if (!weaponReceipts.Accept(owner, p, epoch,
        new(ModuleHost.Session.RunSeed, MapController.GetStageIndex(), true), weaponEvents)) return;
    participantWeapons[owner] = p;
  }

  void UpdateWeaponSchedule(FinalFightController c)
  {
    // The number of weapons to take only grows: it follows the largest
    // inventory among live participants.
    int target = LocalParticipant ? Inventory().Count : 1;
    foreach (var row in participantWeapons)
    {
      LobbyPlayer? player = ModuleHost.Session.GetPlayer(row.Key);
      if (player != null && player.IsParticipant && !player.IsDead) target = Math.Max(target, row.Value.Total);
    }
    // Clamped to 1..32 and never lowered: with 3 set, target 5 gives 5, a later 2 keeps 5, and 40
    // gives 32.
    c.numWeaponsToTake = Math.Max(c.numWeaponsToTake, Math.Min(32, Math.Max(1, target)));
  }

  object DescribeWeapons()
  {
    var owned = new List<object>();
    foreach (var row in Inventory()) owned.Add(new { kind = row.Key, active = row.Value });
    var receipts = new List<object>();
    foreach (var row in participantWeapons)
      receipts.Add(new { owner = row.Key, row.Value.Event, row.Value.Phase, row.Value.Total, row.Value.Active, row.Value.Selected });
    return new { events = weaponEvents.Count, applied = appliedWeaponEvents, owned, receipts };
  }
}

[HarmonyLib.HarmonyPatch(typeof(FinalFightController), nameof(FinalFightController.StartPhase))]
static class FinalPhaseAuthority
{
  /// <summary>
  /// On clients StartPhase runs only during Apply.
  /// </summary>
  static bool Prefix() => FinalFightSyncModule.AllowNative;
}

// Pylon selection on clients comes from the host snapshot.
[HarmonyLib.HarmonyPatch(typeof(FinalFightController), nameof(FinalFightController.StartPylons))]
static class FinalPylonSelectionAuthority
{
  static bool Prefix() => !FinalFightSyncModule.Client;
}

[HarmonyLib.HarmonyPatch(typeof(FinalFightController), nameof(FinalFightController.OnEnemyDamage))]
static class FinalDamagePhaseAuthority
{
  /// <summary>
  /// Damage-driven phase changes happen only off clients.
  /// </summary>
  static bool Prefix() => !FinalFightSyncModule.Client;
}

[HarmonyLib.HarmonyPatch(typeof(FinalFightController), nameof(FinalFightController.OnPylonCharged))]
static class FinalPylonCallbackAuthority
{
  /// <summary>
  /// Pylon results reach clients through snapshots instead of these callbacks.
  /// </summary>
  static bool Prefix() => !FinalFightSyncModule.Client;
}

[HarmonyLib.HarmonyPatch(typeof(FinalFightController), nameof(FinalFightController.PylonsDone))]
static class FinalPylonsDoneAuthority
{
  static bool Prefix() => !FinalFightSyncModule.Client;
}

[HarmonyLib.HarmonyPatch(typeof(BossPylon), nameof(BossPylon.ChargeUpdate))]
static class PylonChargeAuthority
{
  static bool Prefix(BossPylon __instance)
  {
    // Reconciles before charging so host occupancy is current; on clients it returns at once.
    FinalFightSyncModule.ReconcileOccupancy(__instance);
    // On clients this lets only Apply's zero-delta call through.
    return FinalFightSyncModule.AllowNative;
  }
}

[HarmonyLib.HarmonyPatch(typeof(BossPylon), nameof(BossPylon.Update))]
static class PylonOccupancyBeforeUpdate
{
  /// <summary>
  /// Update reconciles too, so occupancy is checked even when ChargeUpdate is not called.
  /// </summary>
  static void Prefix(BossPylon __instance) => FinalFightSyncModule.ReconcileOccupancy(__instance);
}

[HarmonyLib.HarmonyPatch(typeof(BossPylon), nameof(BossPylon.Complete))]
static class PylonCompletionAuthority
{
  /// <summary>
  /// On clients completion comes only from Apply.
  /// </summary>
  static bool Prefix() => FinalFightSyncModule.AllowNative;
}

/// <summary>
/// In a session, physics trigger events are ignored on every role; enter and exit run only from
/// replay or host reconciliation.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(BossPylon), nameof(BossPylon.OnTriggerEnter))]
static class PylonEnterAuthority { static bool Prefix() => FinalFightSyncModule.AllowTrigger; }

[HarmonyLib.HarmonyPatch(typeof(BossPylon), nameof(BossPylon.OnTriggerExit))]
static class PylonExitAuthority { static bool Prefix() => FinalFightSyncModule.AllowTrigger; }

[HarmonyLib.HarmonyPatch(typeof(FinalFightController), nameof(FinalFightController.SpawnBoss))]
static class FinalBossSpawnAuthority
{
  /// <summary>
  /// On clients the controller spawns a boss only while binding an existing one.
  /// </summary>
  static bool Prefix() => !FinalFightSyncModule.Client || FinalFightSyncModule.ReplayingBoss != null;
}

// While a client binds to an existing boss, hand that boss back instead of
// spawning a second one.
[HarmonyLib.HarmonyPatch(typeof(EnemyManager), nameof(EnemyManager.SpawnBoss))]
static class FinalReplicatedBossBinding
{
  static bool Prefix(ref Enemy __result)
  {
    // Outside binding, spawning proceeds normally.
    if (FinalFightSyncModule.ReplayingBoss == null) return true;
    __result = FinalFightSyncModule.ReplayingBoss;
    return false;
  }
}

// On clients, hold back the local heal timer and weapon-take count while
// FixedUpdate runs and restore them afterwards.
[HarmonyLib.HarmonyPatch(typeof(FinalFightController), nameof(FinalFightController.FixedUpdate))]
static class FinalLocalHealingGuard
{
  sealed class State
  {
    public float Heal;
    public int Weapons;
  }

  /// <summary>
  /// On the host the state stays null and nothing is changed. On clients float.MaxValue keeps the
  /// heal time from being reached and zero weapons stops local takes.
  /// </summary>
  static void Prefix(FinalFightController __instance, out State? __state)
  {
    __state = null;
    if (!FinalFightSyncModule.Client) return;
    __state = new State { Heal = __instance.nextHealTime, Weapons = __instance.numWeaponsToTake };
    __instance.nextHealTime = float.MaxValue;
    __instance.numWeaponsToTake = 0;
  }

  /// <summary>
  /// Runs even when FixedUpdate throws; returning the exception unchanged lets it propagate after
  /// the saved values are restored.
  /// </summary>
  static Exception? Finalizer(FinalFightController __instance, State? __state, Exception? __exception)
  {
    if (__state != null)
    {
      __instance.nextHealTime = __state.Heal;
      __instance.numWeaponsToTake = __state.Weapons;
    }
    return __exception;
  }
}

// Weapon take/return calls are recorded by the host and replayed on each
// local participant.
[HarmonyLib.HarmonyPatch(typeof(FinalFightController), nameof(FinalFightController.TakeWeapon))]
static class FinalWeaponTakeAuthority
{
  /// <summary>
  /// Kind 0 marks a take; the WeaponCall travels to the postfix through Harmony's __state.
  /// </summary>
  static bool Prefix(FinalFightController __instance, out FinalFightSyncModule.WeaponCall? __state) =>
    ModuleHost.FinalFight.BeforeWeaponCall(__instance, 0, out __state);
  /// <summary>
  /// A call without a Before inventory makes AfterWeaponCall return at once.
  /// </summary>
  static void Postfix(FinalFightSyncModule.WeaponCall? __state) => ModuleHost.FinalFight.AfterWeaponCall(__state);
}

[HarmonyLib.HarmonyPatch(typeof(FinalFightController), nameof(FinalFightController.GiveWeaponBack))]
static class FinalWeaponReturnAuthority
{
  /// <summary>
  /// Kind 1 marks a return, the same as in ApplyWeaponEvents' else branch.
  /// </summary>
  static bool Prefix(FinalFightController __instance, out FinalFightSyncModule.WeaponCall? __state) =>
    ModuleHost.FinalFight.BeforeWeaponCall(__instance, 1, out __state);
  static void Postfix(FinalFightSyncModule.WeaponCall? __state) => ModuleHost.FinalFight.AfterWeaponCall(__state);
}
