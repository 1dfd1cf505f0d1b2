/*
 * Keeps the game paused for everyone while any eligible player has a reward window open, and shows
 * who is still choosing. Each client detects its own window through Harmony postfixes on Open and
 * OnClose and by polling EncounterWindows. It stores a choice code with a rising sequence number
 * and reports it to the host when it changes and at most every half second otherwise. The host
 * keeps the newest entry per player and broadcasts a snapshot with a rising revision when
 * something changes, or after a second without one. Scene handle and stage index define an epoch,
 * and a change in either clears all state.
 */
using HarmonyLib;
using Il2CppAssets.Scripts.UI.InGame.Rewards;
using Multibonk.Modules.DedicatedHost;
using Multibonk.Net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using SceneManager = UnityEngine.SceneManagement.SceneManager;

namespace Multibonk.Modules.RewardChoices
{
  using Net = Multibonk.Net.Net;

  /// <summary>
  /// Client-to-host report of 17 bytes: seed, stage, sequence and choice code.
  /// </summary>
  internal sealed class RewardChoiceReport(int seed, int stage, long sequence, byte choice) : IPacket
  {
    internal readonly int Seed = seed, Stage = stage;
    internal readonly long Sequence = sequence;
    internal readonly byte Choice = choice;
    public byte Id => 54;

    public void Write(NetWriter writer)
    {
      writer.WriteInt(Seed); writer.WriteInt(Stage);
      writer.WriteLong(Sequence); writer.WriteByte(Choice);
    }

    internal static RewardChoiceReport Read(NetReader reader)
    {
      var packet = new RewardChoiceReport(reader.ReadInt(), reader.ReadInt(),
        reader.ReadLong(), reader.ReadByte());
      // Trailing bytes, a negative sequence or a choice code above 12 make the packet fail with an
      // exception.
      if (reader.Remaining != 0 || packet.Sequence < 0 || packet.Choice > 12)
        throw new ArgumentException("Invalid reward choice report.");
      return packet;
    }
  }

  /// <summary>
  /// Host-to-client snapshot sent under the same id 54; the two directions are registered
  /// separately.
  /// </summary>
  internal sealed class RewardChoiceSnapshot(int seed, int stage, int total,
    long revision, RewardChoiceState.Entry[] entries) : IPacket
  {
    internal readonly int Seed = seed, Stage = stage, Total = total;
    internal readonly long Revision = revision;
    internal readonly RewardChoiceState.Entry[] Entries = entries;
    public byte Id => 54;

    public void Write(NetWriter writer)
    {
      writer.WriteInt(Seed); writer.WriteInt(Stage); writer.WriteInt(Total);
      // The entry count goes out as one byte, and Read rejects any count above 16.
      writer.WriteLong(Revision); writer.WriteByte((byte)Entries.Length);
      foreach (var entry in Entries)
      { writer.WriteUShort(entry.Player); writer.WriteLong(entry.Sequence); writer.WriteByte(entry.Choice); }
    }

    internal static RewardChoiceSnapshot Read(NetReader reader)
    {
      int seed = reader.ReadInt(), stage = reader.ReadInt(), total = reader.ReadInt();
      long revision = reader.ReadLong(); int count = reader.ReadByte();
      // Each entry is 2 + 8 + 1 = 11 bytes, so with a count of 3 exactly 33 bytes must remain.
      if (total < 0 || total > 16 || count > 16 || revision < 0 || reader.Remaining != count * 11)
        throw new ArgumentException("Invalid reward choice snapshot.");
      var entries = new RewardChoiceState.Entry[count]; var uuids = new HashSet<ushort>();
      for (int i = 0; i < count; i++)
      {
        ushort uuid = reader.ReadUShort(); long sequence = reader.ReadLong(); byte choice = reader.ReadByte();
        // Zero or duplicate player ids are rejected, which keeps one entry per player.
        if (uuid == 0 || !uuids.Add(uuid) || sequence < 0 || choice > 12) throw new ArgumentException("Invalid reward choice entry.");
        entries[i] = new(uuid, sequence, choice);
      }
      return new RewardChoiceSnapshot(seed, stage, total, revision, entries);
    }
  }

  /// <summary>Per-player condition coupling reward paint and gameplay pause.</summary>
  public sealed class RewardChoiceState
  {
    public readonly struct Entry(ushort player, long sequence, byte choice)
    { public readonly ushort Player = player; public readonly long Sequence = sequence; public readonly byte Choice = choice; }

    private readonly Dictionary<ushort, Entry> _entries = [];
    /// <summary>
    /// Ordered by player id, so snapshots always list entries in the same order.
    /// </summary>
    public Entry[] Entries => [.. _entries.Values.OrderBy(e => e.Player)];
    public bool AnyOpen => _entries.Values.Any(e => e.Choice != 0);
    public int OpenCount => _entries.Values.Count(e => e.Choice != 0);

    /// <summary>
    /// Accepts only a strictly newer sequence for each player. If the stored sequence is 5, a
    /// report carrying 4 or 5 returns false and one carrying 6 replaces it, so reordered or
    /// repeated reports change nothing.
    /// </summary>
    public bool Apply(ushort player, long sequence, byte choice)
    {
      if (player == 0 || sequence < 0 || choice > 12) return false;
      if (_entries.TryGetValue(player, out var current) && sequence <= current.Sequence) return false;
      _entries[player] = new(player, sequence, choice); return true;
    }

    /// <summary>
    /// Returns -1 for a player with no entry, below any valid sequence.
    /// </summary>
    public long Acknowledged(ushort player) => _entries.TryGetValue(player, out var value) ? value.Sequence : -1;
    public bool Remove(ushort player) => _entries.Remove(player);
    public void Clear() => _entries.Clear();

    /// <summary>
    /// Holds while the local window is open, while the host has not yet echoed the latest local
    /// sequence, or while anyone in the snapshot is choosing. With local choice 0, sequence 7 and
    /// acknowledged 6, the pause stays until a snapshot echoes 7.
    /// </summary>
    public static bool HoldsClientPause(byte localChoice, long localSequence, long acknowledged,
      IEnumerable<Entry> snapshot)
      => !(localChoice == 0 && localSequence <= acknowledged) || snapshot.Any(e => e.Choice != 0);

    /// <summary>
    /// Choice codes are the encounter value plus one, or the fixed codes set in ObserveWindows.
    /// </summary>
    public static string Label(byte choice) => choice switch
    {
      1 => "an upgrade", 4 or 5 or 6 or 11 or 12 => "a chest reward", 3 or 7 or 9 => "a shrine reward",
      8 => "a merchant reward", 10 => "a microwave reward", _ => "a reward",
    };
  }

  public sealed class RewardChoiceSyncModule : IModule
  {
    /// <summary>
    /// Set in Install; the Harmony patches reach the module only through this property.
    /// </summary>
    internal static RewardChoiceSyncModule Instance { get; private set; }
    private readonly RewardChoiceState _host = new();
    private RewardChoiceState.Entry[] _snapshot = [];
    private byte _localChoice;
    /// <summary>
    /// _acknowledged is the highest local sequence the host has echoed back, and _receivedRevision
    /// is the newest snapshot revision applied.
    /// </summary>
    private long _localSequence, _revision = 0, _acknowledged = -1, _receivedRevision = -1;
    /// <summary>
    /// _closedWindowId remembers the window that just closed, so polling does not treat it as newly
    /// opened. int.MinValue for scene and stage means no epoch yet.
    /// </summary>
    private int _total, _windowId, _closedWindowId, _scene = int.MinValue, _stage = int.MinValue;
    /// <summary>
    /// _heldPause records that this module paused time, so it only unpauses a pause it made itself.
    /// </summary>
    private bool _heldPause, _activeEpoch;
    private float _nextReport, _nextSnapshot;
    private Il2CppAssets.Scripts.UI.InGame.Levelup.EncounterWindows _windows;
    /// <summary>
    /// A client whose local player is not eligible passes _acknowledged as its sequence, so only an
    /// open local window or other players' entries can hold the pause.
    /// </summary>
    public bool HoldsPause => _activeEpoch && (Net.IsHost ? _host.AnyOpen
      : RewardChoiceState.HoldsClientPause(_localChoice,
        Eligible(ModuleHost.Session.LocalUuid) ? _localSequence : _acknowledged,
        _acknowledged, _snapshot));

    public void Install(PacketRegistry registry)
    {
      Instance = this;
      registry.RegisterIncomingHost(54, HandleReport);
      registry.RegisterIncomingClient(54, HandleSnapshot);
      // The host rebroadcasts only when an entry was actually removed.
      ModuleHost.Session.PlayerLeft += player => { if (Net.IsHost && _host.Remove(player.Uuid)) Broadcast(); };
      // A player who has just finished loading gets the current state right away.
      ModuleHost.Session.PlayerGameLoaded += player => { if (Net.IsHost && _activeEpoch) Broadcast(); };
    }

    public void OnSessionStart(bool isHost) => ResetSession();
    public void OnSessionEnd() { ClearEpoch(); _activeEpoch = false; }

    private void ResetSession()
    {
      ClearEpoch();
      _activeEpoch = false;
      // Setting scene and stage to int.MinValue makes the next EnsureEpoch start a new epoch.
      _localSequence = _revision = 0; _receivedRevision = -1; _scene = _stage = int.MinValue;
    }

    private bool IsPlaying
    {
      get
      {
        // Not playing when out of session, before local gameplay is ready, while level-ups are
        // disallowed, or after game over; a missing GameManager counts as playing.
        if (!Net.InSession || !ModuleHost.Session.LocalGameplayReady
          || !ModuleHost.RunState.LevelUpAllowed) return false;
        var g = Il2Cpp.GameManager.Instance;
        return g == null || !g.isGameOver;
      }
    }

    private void ClearEpoch()
    {
      bool hadPause = _heldPause;
      _host.Clear(); _snapshot = Array.Empty<RewardChoiceState.Entry>();
      _localChoice = 0; _windowId = _closedWindowId = 0; _windows = null;
      // Marking the current local sequence as acknowledged stops a pending change from holding the
      // pause after the clear.
      _heldPause = false; _acknowledged = _localSequence; _total = 0;
      // Unpauses only if this module had paused and the run state holds no level-up pause.
      if (hadPause && !ModuleHost.RunState.HoldsLevelUpPause
        && Il2CppAssets.Scripts.Utility.MyTime.paused)
        Il2CppAssets.Scripts.Utility.MyTime.Unpause();
    }

    public void Tick()
    {
      if (!IsPlaying)
      {
        // Leaving play ends the epoch once and then stays idle.
        if (_activeEpoch) { _activeEpoch = false; ClearEpoch(); }
        return;
      }
      EnsureEpoch();
      // When DedicatedHostModule.IsAuthority is true, local windows are not polled.
      if (!DedicatedHostModule.IsAuthority) ObserveWindows();
      float now = Time.unscaledTime;
      if (Net.IsHost)
      {
        bool pruned = false;
        // Entries for players who are no longer eligible are pruned; a prune or a change in the
        // eligible count forces a broadcast.
        foreach (var entry in _host.Entries)
          if (!Eligible(entry.Player)) pruned |= _host.Remove(entry.Player);
        int total = EligibleTotal();
        if (pruned || total != _total || now >= _nextSnapshot) Broadcast();
      }
      else if (now >= _nextReport) Report();
      EnforcePause();
    }

    /// <summary>
    /// A new scene handle or stage index clears state and raises the local sequence, marking it
    /// acknowledged. It also resets the received revision so snapshots from the new epoch are
    /// accepted, and zeroes the timers so the next tick sends at once.
    /// </summary>
    private void EnsureEpoch()
    {
      int scene = SceneManager.GetActiveScene().handle;
      int stage = Il2CppAssets.Scripts.Managers.MapController.GetStageIndex();
      if (_activeEpoch && _scene == scene && _stage == stage) return;
      _activeEpoch = false; ClearEpoch(); _scene = scene; _stage = stage; _activeEpoch = true;
      _localSequence++; _acknowledged = _localSequence; _receivedRevision = -1;
      _nextReport = _nextSnapshot = 0;
    }

    /// <summary>
    /// Eligible means a live participant who is either local or has finished loading the game.
    /// </summary>
    private bool Eligible(ushort uuid)
    {
      var player = ModuleHost.Session.GetPlayer(uuid);
      return player != null && player.IsParticipant && !player.IsDead
        && (player.IsLocal || ModuleHost.Session.IsPlayerGameLoaded(uuid));
    }
    private int EligibleTotal() => ModuleHost.Session.Players().Count(p => Eligible(p.Uuid));

    internal void Opened(Il2CppAssets.Scripts.UI.InGame.Rewards.BaseEncounterWindow window,
      Il2CppAssets.Scripts.UI.InGame.Rewards.EEncounter encounter)
    {
      // The choice code is the encounter value plus one, so 0 keeps meaning that no window is
      // open.
      if (!IsPlaying || DedicatedHostModule.IsAuthority || !Eligible(ModuleHost.Session.LocalUuid)) return;
      EnsureEpoch();
      _windowId = window.GetInstanceID(); _closedWindowId = 0;
      SetLocal((byte)(encounter + 1));
    }

    internal void Closed(Il2CppAssets.Scripts.UI.InGame.Rewards.BaseEncounterWindow window)
    {
      // Only the tracked window can clear the local choice. Remembering it as closed stops
      // ObserveWindows from taking it as a new window while it is still active in the hierarchy.
      if (!_activeEpoch || window == null || window.GetInstanceID() != _windowId) return;
      _closedWindowId = _windowId; _windowId = 0; SetLocal(0);
    }

    private void ObserveWindows()
    {
      // Polling also covers windows the Open patches did not report. The first EncounterWindows
      // found is cached.
      if (!Eligible(ModuleHost.Session.LocalUuid)) { SetLocal(0); return; }
      if (_windows == null) _windows = UnityEngine.Object.FindObjectsOfType<Il2CppAssets.Scripts.UI.InGame.Levelup.EncounterWindows>().FirstOrDefault();
      if (_windows == null) return;
      // With no encounter in progress, the closed id is forgotten and any open local choice is
      // cleared.
      if (!_windows.encounterInProgress) { _closedWindowId = 0; if (_localChoice != 0) { _windowId = 0; SetLocal(0); } return; }
      var window = _windows.activeEncounterWindow;
      if (window == null || !window.gameObject.activeInHierarchy) return;
      int id = window.GetInstanceID();
      // Skips the tracked window, the window that just closed, and any window when a choice is
      // already open, for example one set by Opened.
      if (id == _windowId || id == _closedWindowId || _localChoice != 0) return;
      _windowId = id;
      // Native pointers identify the window: the chest gives 4, level-up 1, microwave 10, and
      // anything else 2.
      byte choice = window.Pointer == _windows.chestWindow?.Pointer ? (byte)4
        : window.Pointer == _windows.levelupScreen?.Pointer ? (byte)1
        : window.Pointer == _windows.microwaveWindow?.Pointer ? (byte)10
        : (byte)2;
      SetLocal(choice);
    }

    private void SetLocal(byte choice)
    {
      // Each real change raises the sequence. The host applies it to its own table and broadcasts;
      // a client reports it.
      if (choice > 12 || choice == _localChoice) return;
      _localChoice = choice; _localSequence++;
      if (Net.IsHost) { _host.Apply(ModuleHost.Session.LocalUuid, _localSequence, choice); Broadcast(); }
      else Report();
      EnforcePause();
    }

    private void Report()
    {
      // The next report is scheduled even when this call sends nothing.
      _nextReport = Time.unscaledTime + 0.5f;
      if (!Net.IsHost && _activeEpoch)
        Net.SendToHost(new RewardChoiceReport(ModuleHost.Session.RunSeed, _stage,
          _localSequence, _localChoice));
    }

    private void HandleReport(NetReader reader, Connection from)
    {
      // Read runs first, so a malformed packet throws before any state is checked.
      var packet = RewardChoiceReport.Read(reader);
      if (!Net.IsHost || !IsPlaying || from == null || !Eligible(from.PlayerUuid)) return;
      // The host's epoch is refreshed before the stage is compared. The entry is keyed by the
      // sender connection's player id, not by anything in the packet.
      EnsureEpoch();
      if (packet.Seed != ModuleHost.Session.RunSeed || packet.Stage != _stage) return;
      _host.Apply(from.PlayerUuid, packet.Sequence, packet.Choice);
      Broadcast(); EnforcePause();
    }

    private void Broadcast()
    {
      if (!Net.IsHost || !_activeEpoch) return;
      // Each broadcast raises the revision, and clients drop any snapshot whose revision is not
      // above the last one they applied.
      _total = EligibleTotal(); _nextSnapshot = Time.unscaledTime + 1f;
      Net.Broadcast(new RewardChoiceSnapshot(ModuleHost.Session.RunSeed, _stage,
        _total, ++_revision, _host.Entries));
    }

    private void HandleSnapshot(NetReader reader, Connection from)
    {
      var p = RewardChoiceSnapshot.Read(reader);
      if (Net.IsHost || !IsPlaying) return;
      EnsureEpoch();
      if (p.Seed != ModuleHost.Session.RunSeed || p.Stage != _stage
        || p.Revision <= _receivedRevision) return;
      // _acknowledged only grows, through Math.Max, so an older echo never lowers it.
      _receivedRevision = p.Revision; _snapshot = p.Entries; _total = p.Total;
      foreach (var e in _snapshot) if (e.Player == ModuleHost.Session.LocalUuid)
          _acknowledged = Math.Max(_acknowledged, e.Sequence);
      EnforcePause();
    }

    /// <summary>
    /// Pauses only when time is not already paused. Releasing happens only if this module held the
    /// pause and the run state holds no level-up pause; by then HoldsPause is false, so
    /// RewardPauseReleasePatch lets Unpause run.
    /// </summary>
    private void EnforcePause()
    {
      if (HoldsPause)
      { _heldPause = true; if (!Il2CppAssets.Scripts.Utility.MyTime.paused) Il2CppAssets.Scripts.Utility.MyTime.Pause(); }
      else if (_heldPause)
      {
        _heldPause = false;
        if (!ModuleHost.RunState.HoldsLevelUpPause && Il2CppAssets.Scripts.Utility.MyTime.paused)
          Il2CppAssets.Scripts.Utility.MyTime.Unpause();
      }
    }

    public string OverlayText()
    {
      // Returns no text when nothing holds the pause, when the local player is choosing, or when
      // no other player is choosing.
      if (!HoldsPause || _localChoice != 0) return null;
      var entries = Net.IsHost ? _host.Entries : _snapshot;
      var others = entries.Where(e => e.Choice != 0 && e.Player != ModuleHost.Session.LocalUuid).ToArray();
      if (others.Length == 0) return null;
      static string Name(string value, ushort player)
      { value = string.IsNullOrWhiteSpace(value) ? $"Player {player}" : value;
        value = value.Replace("\n", " ").Replace("\r", " ");
        return value.Length <= 32 ? value : value[..32]; }
      string people = string.Join(", ", others.Select(e =>
        $"{Name(ModuleHost.Session.GetPlayer(e.Player)?.Name, e.Player)} choosing {RewardChoiceState.Label(e.Choice)}"));
      // Ready is the total minus the players still choosing, clamped at 0: a total of 4 with 1
      // choosing shows 3/4 ready.
      return $"Waiting for {people}…   {Math.Max(0, _total - others.Length)}/{_total} ready";
    }
  }

  [HarmonyPatch]
  internal static class RewardWindowOpenedPatch
  {
    internal static IEnumerable<MethodBase> TargetMethods()
    {
      yield return AccessTools.DeclaredMethod(typeof(Il2Cpp.LevelupScreen), "Open",
        new[] { typeof(Il2CppAssets.Scripts.UI.InGame.Rewards.EEncounter) });
      yield return AccessTools.DeclaredMethod(typeof(Il2Cpp.ChestWindowUi), "Open",
        new[] { typeof(Il2CppAssets.Scripts.UI.InGame.Rewards.EEncounter) });
      yield return AccessTools.DeclaredMethod(typeof(Il2Cpp.EncounterUi), "Open",
        new[] { typeof(Il2CppAssets.Scripts.UI.InGame.Rewards.EEncounter) });
      yield return AccessTools.DeclaredMethod(typeof(Il2Cpp.MicrowaveUi), "Open",
        new[] { typeof(Il2CppAssets.Scripts.UI.InGame.Rewards.EEncounter) });
    }

    /// <summary>
    /// __0 is the EEncounter argument passed to Open.
    /// </summary>
    private static void Postfix(Il2CppAssets.Scripts.UI.InGame.Rewards.BaseEncounterWindow __instance,
      Il2CppAssets.Scripts.UI.InGame.Rewards.EEncounter __0)
    { RewardChoiceSyncModule.Instance?.Opened(__instance, __0); }
  }

  [HarmonyPatch]
  internal static class RewardWindowClosedPatch
  {
    internal static IEnumerable<MethodBase> TargetMethods()
    {
      yield return AccessTools.DeclaredMethod(typeof(Il2Cpp.LevelupScreen), "OnClose", Type.EmptyTypes);
      yield return AccessTools.DeclaredMethod(typeof(Il2Cpp.ChestWindowUi), "OnClose", Type.EmptyTypes);
      yield return AccessTools.DeclaredMethod(typeof(Il2Cpp.EncounterUi), "OnClose", Type.EmptyTypes);
      yield return AccessTools.DeclaredMethod(typeof(Il2Cpp.MicrowaveUi), "OnClose", Type.EmptyTypes);
    }

    private static void Postfix(Il2CppAssets.Scripts.UI.InGame.Rewards.BaseEncounterWindow __instance)
    { RewardChoiceSyncModule.Instance?.Closed(__instance); }
  }

  [HarmonyPatch(typeof(Il2CppAssets.Scripts.Utility.MyTime), nameof(Il2CppAssets.Scripts.Utility.MyTime.Unpause))]
  internal static class RewardPauseReleasePatch
  {
    /// <summary>
    /// Returning false skips MyTime.Unpause while the module holds the pause; without an instance,
    /// Unpause runs normally.
    /// </summary>
    private static bool Prefix() => RewardChoiceSyncModule.Instance?.HoldsPause != true;
  }
}
