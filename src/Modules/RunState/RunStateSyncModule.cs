/*
 * Keeps the host's run progression authoritative in a multiplayer session. The host observes its
 * own wave cues, final swarm, boss-spawner and portal use, ending portal and boss-arena progress,
 * and sends packets for them. Clients queue each received cue and retry it every Tick until the
 * native object resolves or 15 unscaled seconds pass. Native calls made during a replay run with
 * AllowNetworkTimelineEvent or AllowNetworkInteraction set, so the Observe hooks skip
 * rebroadcasting them and the Should gates let them through. Players whose game loads later get
 * the current state re-sent. Level-ups open a numbered host cycle that holds time paused until its
 * wait set empties, and a scene or stage change clears all per-stage state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Multibonk.Net;

namespace Multibonk.Modules.RunState;

using Net = Multibonk.Net.Net;

/// <summary>
/// Replays host-owned map and boss state.
///
/// Only the host's game decides waves, boss arenas, stage transitions and the end of the run.
/// Clients never advance these on their own; they apply host packets for wave starts, the final
/// swarm, interactable-boss arenas, boss-spawner state, the final exit, stage transitions and
/// run over. Level-ups are coordinated so the game stays paused until every player has chosen.
/// </summary>
public sealed class RunStateSyncModule : IModule
{
    /// <summary>True only while a host timeline cue is being replayed locally, so the patched
    /// native wave API can tell a network replay from local gameplay.</summary>
    internal static bool AllowNetworkTimelineEvent { get; private set; }

    /// <summary>True only while either endpoint is executing an explicitly network-mediated world
    /// interaction.</summary>
    internal static bool AllowNetworkInteraction { get; private set; }

    /// <summary>
    /// Upper bound for wave indices accepted from WAVE_START and WAVE_COMPLETE. Anything outside
    /// 0..100000 is logged and dropped before it reaches the native summoner.
    /// </summary>
    private const int MaxTimelineEventIndex = 100000;
    /// <summary>
    /// How long, in unscaled seconds, a received cue stays queued for retries before it is dropped
    /// with a warning. This covers waves, the final swarm, boss spawners, stage transitions, final
    /// exits and boss hydration. Unscaled time keeps the countdown independent of Time.timeScale.
    /// </summary>
    private const float PendingLifetimeSeconds = 15f;
    /// <summary>
    /// Any coordinate whose absolute value is larger than this makes a position invalid in
    /// IsValidPosition, as does a NaN or infinite coordinate.
    /// </summary>
    private const float MaxWorldCoordinateMagnitude = 1_000_000f;
    /// <summary>
    /// Maximum distance in world units between a networked spawner position and the nearest local
    /// spawner for TryFindClosest to treat them as the same object.
    /// </summary>
    private const float BossSpawnerMatchDistance = 5f;
    /// <summary>
    /// Full type names resolved in the Assembly-CSharp assembly by TryGetSceneObjects. If a type is
    /// missing, every lookup for it returns false instead of throwing.
    /// </summary>
    private const string RegularBossSpawnerClass = "Il2Cpp.InteractableBossSpawner";
    private const string FinalBossSpawnerClass = "Il2Cpp.InteractableBossSpawnerFinal";
    private const string PortalClass = "Il2Cpp.InteractablePortal";
    private const string FinalPortalClass = "Il2Cpp.InteractablePortalFinal";

    /// <summary>
    /// Holds the wave indices already started on this client, so a repeated WAVE_START is ignored.
    /// The pending wave is a single slot, and a later index replaces an earlier one that has not
    /// been applied yet.
    /// </summary>
    private readonly HashSet<int> _appliedTimelineEvents = new();
    private int? _pendingTimelineEvent;
    private float _pendingTimelineExpires;
    private bool _pendingFinalSwarm;
    private float _pendingFinalSwarmExpires;
    private bool _pendingStageTransition;
    private float _pendingStageTransitionExpires;
    /// <summary>
    /// Set on host and client once the next stage is loading. It blocks further portal requests,
    /// boss requests and transitions until a scene or stage change makes ResetRunObjects clear it.
    /// </summary>
    private bool _stageTransitionStarted;
    private bool _runOverApplied;
    /// <summary>
    /// int.MinValue means no scene has been seen yet, so the first Tick only records the scene and
    /// stage and does not treat them as a change.
    /// </summary>
    private int _sceneHandle = int.MinValue;
    private int _stageIndex = int.MinValue;
    /// <summary>
    /// Pending and used spawners are keyed by PendingBossSpawner.Key, which is the type plus
    /// rounded coordinates, so positions that differ by float noise still map to the same entry.
    /// </summary>
    private readonly Dictionary<string, PendingBossSpawner> _pendingBossSpawners = new(StringComparer.Ordinal);
    private readonly HashSet<string> _usedBossSpawners = new();
    /// <summary>
    /// Replicated stage-boss enemies waiting to be put into the activated client spawner's
    /// bossEnemies list. Either the boss or the spawner may arrive first.
    /// </summary>
    private readonly List<Il2CppAssets.Scripts.Actors.Enemies.Enemy> _replicatedStageBosses = new();
    /// <summary>
    /// Earliest unscaled time at which this client may send another boss interaction request.
    /// </summary>
    private float _nextBossRequest;
    private Il2Cpp.InteractableBossSpawner? _clientBossSpawner;

    // Host-side state that is re-sent to players who finish loading later.
    private int? _hostTimelineEvent;
    private bool _hostFinalSwarm;
    /// <summary>
    /// Regular spawners the host activated, keyed by their type-0 key. They drive the periodic
    /// state broadcasts and late-join hydration.
    /// </summary>
    private readonly Dictionary<string, UnityEngine.Vector3> _hostBossPositions = new();
    /// <summary>
    /// Client-side boss progress received from the host, waiting until the matching local spawner
    /// can take it.
    /// </summary>
    private readonly Dictionary<string, BossHydration> _bossHydration = new();
    /// <summary>
    /// For each player uuid and spawner key, the last (defeated, portal) pair that was sent
    /// successfully. BroadcastCurrentBossStates uses it to send only changes.
    /// </summary>
    private readonly Dictionary<ushort, Dictionary<string, (int Defeated, bool Portal)>> _sentBossStates = new();
    private float _nextBossStateBroadcast;
    /// <summary>
    /// _hostFinalExit is the host's captured ending portal, sent once per player as tracked in
    /// _finalExitSentPlayers. _pendingFinalExit is a client's received copy that has not been
    /// placed yet. _ownedFinalExit is a portal this module instantiated and destroys on reset.
    /// </summary>
    private FinalExitState? _hostFinalExit;
    private FinalExitState? _pendingFinalExit;
    private bool _finalExitApplied;
    /// <summary>
    /// Set when the ending portal is used. It blocks new level-ups and skips the game-over teardown
    /// branch in Tick.
    /// </summary>
    private bool _finishingRun;
    private readonly HashSet<ushort> _finalExitSentPlayers = new();
    private UnityEngine.GameObject? _ownedFinalExit;
    /// <summary>
    /// Level-up cycle state. The wait set is only filled on the host and holds uuids still
    /// choosing. The cycle counter is sent with each host resume.
    /// </summary>
    private bool _levelUpActive;
    private bool _levelUpLocalChoiceReported;
    private bool _levelUpObservedPause;
    private bool _levelUpWaitingForResume;
    private readonly HashSet<ushort> _levelUpPendingPlayers = new();
    private int _levelUpCycle;
    private bool _subscribedToPlayers;

    /// <summary>
    /// True while a cycle is open; during that time Tick re-pauses time every frame.
    /// </summary>
    internal bool HoldsLevelUpPause => _levelUpActive;

    public void Install(PacketRegistry registry)
    {
        // Install may run more than once, so session events are subscribed only on the first call.
        // Packet handlers are registered on every call.
        if (!_subscribedToPlayers)
        {
            _subscribedToPlayers = true;
            ModuleHost.Session.PlayerGameLoaded += HydrateLoadedPlayer;
            // A departing player is dropped from every per-player record and from the wait set.
            // The resume check then lets the others continue if the leaver was the last one
            // choosing; on a client it does nothing.
            ModuleHost.Session.PlayerLeft += player =>
            {
                _sentBossStates.Remove(player.Uuid);
                _finalExitSentPlayers.Remove(player.Uuid);
                _levelUpPendingPlayers.Remove(player.Uuid);
                TryResumeAllLevelUps(false);
            };
        }
        // The first group replays host state on this endpoint. The four RegisterIncomingHost
        // handlers serve client requests, and each one checks Net.IsHost and a nonzero sender uuid
        // again.
        registry.RegisterIncomingClient(5, HandleMapFinishedLoading);
        registry.RegisterIncomingClient(23, HandleWaveStart);
        registry.RegisterIncomingClient(24, HandleWaveComplete);
        registry.RegisterIncomingClient(25, HandleBossSpawnerActivate);
        registry.RegisterIncomingClient(39, HandleBossSpawnerState);
        registry.RegisterIncomingClient(45, HandleFinalExitState);
        registry.RegisterIncomingClient(26, HandleStageTransition);
        registry.RegisterIncomingClient(29, HandleRunOver);
        registry.RegisterIncomingClient(30, HandleUnsupportedBossHealth);
        registry.RegisterIncomingClient(31, HandleLevelupResume);
        registry.RegisterIncomingHost(11, HandleLevelupDone);
        registry.RegisterIncomingHost(15, HandleLevelupStarted);
        registry.RegisterIncomingHost(13, HandlePortalInteractRequest);
        registry.RegisterIncomingHost(16, HandleBossInteractRequest);
        Log.Info("[RunState] Module installed - timeline, transition, run-over, and level-up handlers ready.");
    }

    /// <summary>
    /// Every new session starts fully cleared, including the level-up cycle counter and the
    /// remembered scene handle.
    /// </summary>
    public void OnSessionStart(bool isHost) => ResetState();

    public void OnSessionEnd()
    {
        // A client waiting for a resume, or a host waiting for other players (its own choice made or
        // never opened), would stay paused when the session ends, so it is unpaused here.
        if (_levelUpWaitingForResume || (_levelUpPendingPlayers.Count > 0 &&
            !_levelUpPendingPlayers.Contains(Multibonk.Modules.Session.SessionModule.HostUuid)))
        {
            // Unpauses only if time is currently paused. Any exception from the native time API is
            // swallowed so ResetState still runs.
            try { if (Il2CppAssets.Scripts.Utility.MyTime.paused) Il2CppAssets.Scripts.Utility.MyTime.Unpause(); }
            catch { }
        }
        ResetState();
    }

    public void Tick()
    {
        // The active scene handle and the map stage index together identify the current stage. A
        // change in either one counts as a new stage.
        int sceneHandle = UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
        int stageIndex = Il2CppAssets.Scripts.Managers.MapController.GetStageIndex();
        if (_sceneHandle == int.MinValue)
        {
            _sceneHandle = sceneHandle;
            _stageIndex = stageIndex;
        }
        else if (_sceneHandle != sceneHandle || _stageIndex != stageIndex)
        {
            _sceneHandle = sceneHandle;
            _stageIndex = stageIndex;
            // Read before ResetRunObjects clears it. Stage revival starts only when the change
            // followed a transition and a session is running.
            bool stageTransition = _stageTransitionStarted;
            ResetRunObjects(keepSceneHandle: true);
            if (stageTransition && Multibonk.Net.Net.InSession)
                ModuleHost.PlayerState.BeginStageRevival();
        }

        // Per-frame order: host broadcasts, client retries of queued cues, boss hydration, then
        // final-exit placement. If the native game is over and the run is not already finishing,
        // level-up state is torn down and the level-up ticks are skipped.
        float now = UnityEngine.Time.unscaledTime;
        BroadcastCurrentBossStates(now);
        RetryPendingRunEvents(now);
        ApplyBossHydration();
        TryApplyFinalExitState();
        if (Multibonk.Net.Net.InSession && !_finishingRun && Il2Cpp.GameManager.Instance is { isGameOver: true })
        {
            CancelLevelUpsForRunEnd();
            return;
        }

        TickLevelUpVisibility();
        TickLevelUpCoordination(now);
    }

    private void HandleMapFinishedLoading(NetReader reader, Connection from)
        => Log.Info("[RunState] Host reports map loading complete.");

    private void HandleWaveStart(NetReader reader, Connection from)
    {
        // The index is range-checked and ignored if it was already started. Otherwise it becomes
        // the single pending wave, is tried at once, and is tried again on each Tick until it
        // succeeds or expires.
        int eventIndex = reader.ReadInt();
        if (eventIndex < 0 || eventIndex > MaxTimelineEventIndex)
        {
            Log.Warn($"[RunState] Rejected invalid WAVE_START index={eventIndex}.");
            return;
        }
        if (_appliedTimelineEvents.Contains(eventIndex)) return;
        _pendingTimelineEvent = eventIndex;
        _pendingTimelineExpires = UnityEngine.Time.unscaledTime + PendingLifetimeSeconds;
        TryApplyTimelineEvent(eventIndex);
    }

    private void HandleWaveComplete(NetReader reader, Connection from)
    {
        // The index only has to pass the range check and is not used after that. A final swarm
        // that is already pending absorbs repeats.
        int eventIndex = reader.ReadInt();
        if (eventIndex < 0 || eventIndex > MaxTimelineEventIndex)
        {
            Log.Warn($"[RunState] Rejected invalid WAVE_COMPLETE index={eventIndex}.");
            return;
        }
        if (_pendingFinalSwarm) return;
        _pendingFinalSwarm = true;
        _pendingFinalSwarmExpires = UnityEngine.Time.unscaledTime + PendingLifetimeSeconds;
        TryApplyFinalSwarm();
    }

    private void HandleBossSpawnerActivate(NetReader reader, Connection from)
    {
        // All fields are read before validation. Type 0 selects the regular spawner class and 1
        // the final one; any other type is rejected.
        var position = new UnityEngine.Vector3(reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat());
        byte spawnerType = reader.ReadByte();
        if (!IsValidPosition(position) || spawnerType > 1)
        {
            Log.Warn("[RunState] Rejected invalid BOSS_SPAWNER_ACTIVATE packet.");
            return;
        }
        var pending = new PendingBossSpawner(position, spawnerType,
            UnityEngine.Time.unscaledTime + PendingLifetimeSeconds);
        // A packet for a spawner that is already pending is dropped, so the first expiry time is
        // kept and not extended.
        if (_pendingBossSpawners.ContainsKey(pending.Key)) return;
        _pendingBossSpawners[pending.Key] = pending;
        TryApplyBossSpawner(pending);
    }

    private void HandleStageTransition(NetReader reader, Connection from)
    {
        // A transition that is already running or queued absorbs repeated STAGE_TRANSITION
        // packets.
        if (_stageTransitionStarted || _pendingStageTransition) return;
        _pendingStageTransition = true;
        _pendingStageTransitionExpires = UnityEngine.Time.unscaledTime + PendingLifetimeSeconds;
        TryApplyStageTransition();
    }

    private void HandleRunOver(NetReader reader, Connection from)
    {
        // Applied at most once per stage, since only ResetRunObjects clears the flag. If OnDied
        // throws, the failure is logged and not retried, because the flag is already set.
        if (_runOverApplied) return;
        _runOverApplied = true;
        try
        {
            Il2Cpp.GameManager.Instance?.OnDied();
            Log.Info("[RunState] Applied host RUN_OVER.");
        }
        catch (Exception e)
        {
            Log.Warn($"[RunState] Failed to apply RUN_OVER: {e.Message}");
        }
    }

    /// <summary>
    /// Only logs. The packet body, if any, is not read.
    /// </summary>
    private void HandleUnsupportedBossHealth(NetReader reader, Connection from)
        => Log.Warn("[RunState] Received legacy BOSS_HEALTH id 30, whose protocol defines no body; enemy-health packets remain authoritative.");

    private void HandleLevelupResume(NetReader reader, Connection from)
    {
        // A resume counts only while a cycle is open and the local choice was already reported,
        // meaning the client is waiting. The cycle number must be positive and is otherwise used
        // only in the log line.
        int cycle = reader.ReadInt();
        if (cycle <= 0 || !_levelUpActive || !_levelUpLocalChoiceReported)
        {
            Log.Warn($"[RunState] Ignored LEVELUP_RESUME cycle={cycle} (not waiting after a completed local choice).");
            return;
        }
        ResumeLocalLevelUp(cycle, forced: false);
    }

    private void HandleLevelupDone(NetReader reader, Connection from)
    {
        // Ignored off the host, for connections with no player uuid, or when no cycle is open.
        // Removing a uuid that was not pending is harmless, and the resume check still runs.
        if (!Net.IsHost || from.PlayerUuid == 0 || !_levelUpActive) return;
        _levelUpPendingPlayers.Remove(from.PlayerUuid);
        TryResumeAllLevelUps(forced: false);
    }

    /// <summary>A player was downed: drop them from the level-up wait set. A downed local player
    /// counts as having made their choice.</summary>
    internal void ObservePlayerDowned(ushort uuid)
    {
        // The result of the removal decides whether the log line below fires. A downed local
        // player is treated as having chosen, and on a client it then waits for the host's resume
        // just as after a normal choice.
        bool pendingRemoval = _levelUpPendingPlayers.Remove(uuid);
        if (uuid == ModuleHost.Session.LocalUuid && _levelUpActive)
        {
            _levelUpLocalChoiceReported = true;
            _levelUpWaitingForResume = !Net.IsHost;
        }
        if (pendingRemoval)
            Log.Info($"[RunState] uuid={uuid} was downed while choosing an upgrade; dropped from the level-up wait set.");
        // Only the host owns the wait set, so only the host checks whether this removal released
        // the cycle.
        if (Net.IsHost)
            TryResumeAllLevelUps(forced: false);
    }

    internal void RequestPortalInteraction()
    {
        // Does nothing on the host, outside a session, after a transition has started, or while
        // the local player is dead.
        if (Net.IsHost || !Net.InSession || _stageTransitionStarted ||
            ModuleHost.Session.GetPlayer(ModuleHost.Session.LocalUuid)?.IsDead == true) return;
        Log.Info("[RunState] Client used the stage portal - requesting the server transition.");
        Net.SendToHost(new PortalInteractRequestPacket());
    }

    private void HandlePortalInteractRequest(NetReader reader, Connection from)
    {
        // The requester must be a game-loaded player who is not dead. A missing player record
        // passes this check here because the null-conditional comparison yields false.
        if (!Net.IsHost || from.PlayerUuid == 0 || !ModuleHost.Session.IsPlayerGameLoaded(from.PlayerUuid) ||
            ModuleHost.Session.GetPlayer(from.PlayerUuid)?.IsDead == true)
        {
            Log.Warn($"[RunState] Ignored PORTAL_INTERACT_REQUEST from connId={from.Id} (not game-loaded).");
            return;
        }
        if (_stageTransitionStarted) return;
        // Uses a regular portal first and falls back to the final portal. TryFindFirst takes
        // whichever instance the scene query yields first.
        if (!TryFindFirst(PortalClass, out object? portal, out MethodInfo? interact) &&
            !TryFindFirst(FinalPortalClass, out portal, out interact))
        {
            Log.Warn("[RunState] Rejected PORTAL_INTERACT_REQUEST: no server portal exists.");
            return;
        }
        // The host uses its own portal on the client's behalf, then broadcasts the stage transition.
        try
        {
            // The flag lets ShouldAllowWorldInteraction pass during the native Interact call. It
            // is cleared before ObserveHostStageTransition, which returns early while the flag is
            // set, so the transition is recorded and broadcast. A false result from Interact
            // records nothing, and finally clears the flag on the early-return and exception
            // paths.
            AllowNetworkInteraction = true;
            if (interact!.Invoke(portal, null) is bool result && !result)
            {
                Log.Warn("[RunState] Server portal rejected the client's use request.");
                return;
            }
            AllowNetworkInteraction = false;
            ObserveHostStageTransition();  // this host will load the next stage
            Log.Info($"[RunState] Ran server portal interaction on behalf of uuid={from.PlayerUuid}.");
        }
        catch (Exception e)
        {
            Log.Warn($"[RunState] Server portal interaction (client request) failed: {Unwrap(e)}");
        }
        finally { AllowNetworkInteraction = false; }
    }

    internal void RequestBossInteraction(object instance)
    {
        if (!Net.InSession || Net.IsHost || !ModuleHost.Session.LocalGameplayReady ||
            PlayerState.PlayerStateSyncModule.LocalIsDowned ||
            UnityEngine.Time.unscaledTime < _nextBossRequest ||
            !TryGetPosition(instance, out var position)) return;
        // At most one request per unscaled second. The timestamp is set only after every check
        // passed and a position was read.
        _nextBossRequest = UnityEngine.Time.unscaledTime + 1f;
        // An instance whose runtime type name ends with Final is sent as type 1, otherwise as 0.
        // The host uses this type to pick the spawner class.
        byte spawnerType = instance.GetType().Name.EndsWith("Final", StringComparison.Ordinal) ? (byte)1 : (byte)0;
        Net.SendToHost(new BossInteractRequestPacket(position!.Value, spawnerType));
    }

    private void HandleBossInteractRequest(NetReader reader, Connection from)
    {
        var position = new UnityEngine.Vector3(reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat());
        byte spawnerType = reader.ReadByte();
        // Host checks: gameplay is ready, the sender is a known, game-loaded player who is not
        // dead (a missing record is rejected here), the spawner type is known, the position is
        // sane and no transition is in progress.
        if (!Net.IsHost || !ModuleHost.Session.LocalGameplayReady ||
            from.PlayerUuid == 0 || !ModuleHost.Session.IsPlayerGameLoaded(from.PlayerUuid) ||
            ModuleHost.Session.GetPlayer(from.PlayerUuid)?.IsDead != false ||
            spawnerType > 1 || !IsValidPosition(position) || _stageTransitionStarted) return;
        // The requester's latest synced position must be within 12 world units of the spawner they
        // name. A player at (0,0,0) asking for (10,0,5) is about 11.2 away and is accepted, while
        // (10,0,8) at about 12.8 is dropped.
        if (!ModuleHost.PlayerSync.TryGetLatestPosition(from.PlayerUuid, out var playerPosition) ||
            UnityEngine.Vector3.Distance(playerPosition, position) > 12f) return;

        // Built only for its Key. A spawner already used this stage is not activated again, and
        // the requested position must lie within 5 units of a real local spawner.
        var pending = new PendingBossSpawner(position, spawnerType, 0f);
        if (_usedBossSpawners.Contains(pending.Key) ||
            !TryFindClosest(spawnerType == 0 ? RegularBossSpawnerClass : FinalBossSpawnerClass,
                position, BossSpawnerMatchDistance, out object? spawner, out MethodInfo? interact)) return;
        try
        {
            AllowNetworkInteraction = true;
            // The key is recorded only if Interact did not return false. As with portals, the flag
            // is cleared before ObserveHostBossSpawner so that call is not skipped; it adds the
            // key again and broadcasts the activation.
            if (interact!.Invoke(spawner, null) is bool activated && !activated) return;
            _usedBossSpawners.Add(pending.Key);
            AllowNetworkInteraction = false;
            ObserveHostBossSpawner(spawner!, spawnerType);
            Log.Info($"[RunState] Server accepted boss interaction from uuid={from.PlayerUuid}.");
        }
        catch (Exception e) { Log.Warn($"[RunState] Boss request failed: {Unwrap(e)}"); }
        finally { AllowNetworkInteraction = false; }
    }

    internal void RegisterReplicatedBoss(Il2CppAssets.Scripts.Actors.Enemies.Enemy enemy)
    {
        // Only stage bosses are tracked. Each registration binds again, so a boss that arrives
        // after the spawner was activated still joins the spawner's list.
        if (enemy == null || !enemy.IsStageBoss()) return;
        _replicatedStageBosses.Add(enemy);
        BindReplicatedBosses();
    }

    private void BindReplicatedBosses()
    {
        // Does nothing until TryApplyBossSpawner has bound a client spawner. Until then,
        // registered replicas wait in _replicatedStageBosses.
        if (_clientBossSpawner == null) return;
        _clientBossSpawner.bossEnemies ??= new Il2CppSystem.Collections.Generic.List<Il2CppAssets.Scripts.Actors.Enemies.Enemy>();
        // Null entries are removed by walking backwards, so RemoveAt does not shift indices that
        // have not been visited yet. Live replicas not already present are then appended, so
        // repeated calls add no duplicates.
        for (int i = _clientBossSpawner.bossEnemies.Count - 1; i >= 0; i--)
            if (_clientBossSpawner.bossEnemies[i] == null) _clientBossSpawner.bossEnemies.RemoveAt(i);
        foreach (var replica in _replicatedStageBosses)
            if (replica != null && !replica.IsDead() && !_clientBossSpawner.bossEnemies.Contains(replica))
                _clientBossSpawner.bossEnemies.Add(replica);
    }

    private void RetryPendingRunEvents(float now)
    {
        // Each queued cue either times out, is logged and dropped, or is retried. The expiry test
        // is strictly greater-than: a cue received at t=10 is still retried at t=25 and dropped on
        // the first Tick after that.
        if (_pendingTimelineEvent is int eventIndex)
        {
            if (now > _pendingTimelineExpires)
            {
                Log.Warn($"[RunState] Timed out waiting to replay timeline event {eventIndex}.");
                _pendingTimelineEvent = null;
            }
            else TryApplyTimelineEvent(eventIndex);
        }
        if (_pendingFinalSwarm)
        {
            if (now > _pendingFinalSwarmExpires)
            {
                Log.Warn("[RunState] Timed out waiting to replay the final swarm.");
                _pendingFinalSwarm = false;
            }
            else TryApplyFinalSwarm();
        }
        // Iterates a copy, because successful applies and timeouts remove entries from the
        // dictionary.
        foreach (var pending in new List<PendingBossSpawner>(_pendingBossSpawners.Values))
        {
            if (now > pending.ExpiresAt)
            {
                _pendingBossSpawners.Remove(pending.Key);
                Log.Warn($"[RunState] Timed out resolving boss spawner {pending.Key}.");
            }
            else TryApplyBossSpawner(pending);
        }
        if (_pendingStageTransition)
        {
            if (now > _pendingStageTransitionExpires)
            {
                _pendingStageTransition = false;
                Log.Warn("[RunState] Timed out resolving the stage portal.");
            }
            else TryApplyStageTransition();
        }
    }

    private void TryApplyTimelineEvent(int eventIndex)
    {
        // A missing EnemyManager or summoner controller leaves the cue pending without logging, so
        // the next Tick retries it.
        var manager = Il2CppAssets.Scripts.Managers.EnemyManager.Instance?.summonerController;
        if (manager == null) return;  // Not resolvable yet; retry later.
        try
        {
            // The flag marks StartEvent as a network replay for ShouldAllowTimelineEvent and stops
            // ObserveHostTimelineEvent from broadcasting it again. Pending is cleared and the
            // index recorded only after StartEvent returns; finally clears the flag even when it
            // throws.
            AllowNetworkTimelineEvent = true;
            manager.StartEvent(eventIndex);
            _pendingTimelineEvent = null;
            _appliedTimelineEvents.Add(eventIndex);
            Log.Info($"[RunState] Replayed host timeline event {eventIndex}.");
        }
        catch (Exception e)
        {
            // Keep the cue pending and retry.
            Log.Warn($"[RunState] Timeline event {eventIndex} failed; will retry: {e.Message}");
        }
        finally
        {
            AllowNetworkTimelineEvent = false;
        }
    }

    private void TryApplyFinalSwarm()
    {
        var manager = Il2CppAssets.Scripts.Managers.EnemyManager.Instance?.summonerController;
        if (manager == null) return;
        try
        {
            // Uses the same replay flag as wave events. The pending flag clears only when
            // StartFinalSwarm returns without throwing.
            AllowNetworkTimelineEvent = true;
            manager.StartFinalSwarm();
            _pendingFinalSwarm = false;
            Log.Info("[RunState] Replayed host final swarm.");
        }
        catch (Exception e)
        {
            Log.Warn($"[RunState] Final swarm failed; will retry: {e.Message}");
        }
        finally
        {
            AllowNetworkTimelineEvent = false;
        }
    }

    private void TryApplyBossSpawner(PendingBossSpawner pending)
    {
        string className = pending.SpawnerType == 0 ? RegularBossSpawnerClass : FinalBossSpawnerClass;
        // Positions that find no match are retried quietly. The live candidate positions are
        // logged only on the first miss for each pending entry.
        if (!TryFindClosest(className, pending.Position, BossSpawnerMatchDistance, out object? spawner, out MethodInfo? interact))
        {
            if (!pending.ResolutionDiagnosticsLogged)
            {
                pending.ResolutionDiagnosticsLogged = true;
                Log.Info($"[RunState] Could not yet match boss spawner {pending.Key}; live candidates: {DescribePositions(className)}.");
            }
            return;
        }
        try
        {
            AllowNetworkInteraction = true;
            // If Interact returns false, the entry stays pending for the next Tick. On success, an
            // InteractableBossSpawner instance becomes _clientBossSpawner and the replicated
            // bosses are bound to it.
            if (interact!.Invoke(spawner, null) is bool activated && !activated) return;
            if (spawner is Il2Cpp.InteractableBossSpawner bossSpawner)
            {
                _clientBossSpawner = bossSpawner;
                BindReplicatedBosses();
            }
            _pendingBossSpawners.Remove(pending.Key);
            Log.Info($"[RunState] Replayed host boss-spawner activation {pending.Key}.");
        }
        catch (Exception e)
        {
            Log.Warn($"[RunState] Boss-spawner activation failed; will retry: {Unwrap(e)}");
        }
        finally
        {
            AllowNetworkInteraction = false;
        }
    }

    private void TryApplyStageTransition()
    {
        // Prefer this client's own native regular or ending portal.
        bool hasRegularPortal = TryFindFirst(PortalClass, out object? portal, out MethodInfo? interact);
        // The final portal is searched only when no regular portal exists, so a regular portal is
        // always used first.
        bool hasFinalPortal = !hasRegularPortal && TryFindFirst(FinalPortalClass, out portal, out interact);
        try
        {
            AllowNetworkInteraction = true;
            if (hasRegularPortal || hasFinalPortal)
            {
                // If Interact returns false, the attempt stops without clearing the pending flag,
                // so the transition is retried each Tick until it expires.
                if (interact!.Invoke(portal, null) is bool advanced && !advanced) return;
            }
            else
            {
                // No local portal: on the final boss stage, restore the host-captured ending portal
                // and use it; otherwise use the game's own map-progression API.
                if (Il2CppAssets.Scripts.Managers.MapController.IsFinalBossStage())
                {
                    // Places the host's ending portal first if its state has already arrived. If
                    // no ending portal exists afterwards, the attempt ends and stays pending.
                    TryApplyFinalExitState();
                    if (!TryFindFirst(FinalPortalClass, out portal, out interact)) return;
                    if (interact!.Invoke(portal, null) is bool endingAdvanced && !endingAdvanced) return;
                }
                else Il2CppAssets.Scripts.Managers.MapController.LoadNextStage();
            }
            // Reached only after a portal advanced or LoadNextStage returned. Any exception keeps
            // the transition pending for a retry.
            _pendingStageTransition = false;
            _stageTransitionStarted = true;
            Log.Info(hasRegularPortal || hasFinalPortal
                ? "[RunState] Replayed host stage transition through the local portal."
                : "[RunState] Replayed host stage transition through the map-controller fallback.");
        }
        catch (Exception e)
        {
            Log.Warn($"[RunState] Stage transition failed; will retry: {Unwrap(e)}");
        }
        finally
        {
            AllowNetworkInteraction = false;
        }
    }

    /// <summary>
    /// Wave cues run natively outside a session and on the host. On a client they run only inside
    /// TryApplyTimelineEvent or TryApplyFinalSwarm while the replay flag is set.
    /// </summary>
    internal bool ShouldAllowTimelineEvent() => !Net.InSession || Net.IsHost || AllowNetworkTimelineEvent;
    internal void ObserveHostTimelineEvent(int eventIndex)
    {
        // Broadcasts only the host's own gameplay cues and skips replays made under the flag. The
        // latest index is kept for players who finish loading later.
        if (!Net.InSession || !ModuleHost.Session.LocalGameplayReady ||
            !Net.IsHost || AllowNetworkTimelineEvent) return;
        _hostTimelineEvent = eventIndex;
        Net.Broadcast(new WaveStartPacket(eventIndex));
    }

    internal void ObserveHostFinalSwarm()
    {
        if (!Net.InSession || !ModuleHost.Session.LocalGameplayReady ||
            !Net.IsHost || AllowNetworkTimelineEvent) return;
        // Kept so HydrateLoadedPlayer can send the final swarm to players who load after it
        // started.
        _hostFinalSwarm = true;
        Net.Broadcast(new WaveCompletePacket(0));
    }

    /// <summary>
    /// True outside a session, during a network-mediated call, or on the host when its local player
    /// is a living participant. Otherwise it is false, for example on any client outside a replay.
    /// </summary>
    internal bool ShouldAllowWorldInteraction()
        => !Net.InSession || AllowNetworkInteraction ||
           (Net.IsHost && ModuleHost.Session.GetPlayer(ModuleHost.Session.LocalUuid) is { IsParticipant: true, IsDead: false });

    internal void ObserveHostBossSpawner(object spawner, byte spawnerType)
    {
        if (!Net.InSession || !ModuleHost.Session.LocalGameplayReady ||
            !Net.IsHost || AllowNetworkInteraction ||
            !TryGetPosition(spawner, out var position)) return;
        // Every activation marks its typed key as used, so a later client request for the same
        // spawner is refused. Only regular spawners are kept by position, under their type-0 key,
        // for state broadcasts and late-join hydration.
        _usedBossSpawners.Add(new PendingBossSpawner(position!.Value, spawnerType, 0f).Key);
        if (spawnerType == 0) _hostBossPositions[new PendingBossSpawner(position!.Value, 0, 0f).Key] = position!.Value;
        Net.Broadcast(new BossSpawnerActivatePacket(position!.Value, spawnerType));
    }

    internal void ObserveHostStageTransition()
    {
        if (!Net.InSession || !ModuleHost.Session.LocalGameplayReady ||
            !Net.IsHost || AllowNetworkInteraction || _stageTransitionStarted) return;
        // Marked as started before broadcasting, so a second portal use on the host does not
        // broadcast twice.
        _stageTransitionStarted = true;
        Net.Broadcast(new StageTransitionPacket());
    }

    private void EnsureHostLevelUpCycle()
    {
        // Calling it again while a cycle is open changes nothing. A new cycle increments the
        // counter, clears the wait set and pauses time if it is not already paused.
        if (_levelUpActive) return;
        _levelUpCycle++;
        _levelUpActive = true;
        _levelUpLocalChoiceReported = false;
        _levelUpObservedPause = false;
        _levelUpWaitingForResume = false;
        _levelUpPendingPlayers.Clear();
        try { if (!Il2CppAssets.Scripts.Utility.MyTime.paused) Il2CppAssets.Scripts.Utility.MyTime.Pause(); }
        catch (Exception e) { Log.Warn($"[RunState] Could not pause for the level-up cycle: {e.Message}"); }
        Log.Info($"[RunState] Level-up coordination cycle {_levelUpCycle} opened (host).");
    }

    internal void ObserveLevelUpOpened()
    {
        // A dedicated host never holds a level-up decision.
        if (Multibonk.Modules.DedicatedHost.DedicatedHostModule.IsAuthority) return;
        // Coordination does not start once level-ups are disallowed, outside a session, before
        // gameplay is ready, or when the local player is dead or unknown.
        if (!LevelUpAllowed || !Net.InSession || !ModuleHost.Session.LocalGameplayReady ||
            ModuleHost.Session.GetPlayer(ModuleHost.Session.LocalUuid)?.IsDead != false) return;
        if (Net.IsHost)
        {
            // On the host, the local player joins the wait set of the open or newly opened cycle.
            // Resetting the local flags lets a second level-up within the same cycle be observed
            // again.
            EnsureHostLevelUpCycle();
            _levelUpLocalChoiceReported = false;
            _levelUpObservedPause = false;
            _levelUpPendingPlayers.Add(ModuleHost.Session.LocalUuid);
        }
        else
        {
            // A queued level-up while the current choice is still open belongs to the same cycle.
            if (_levelUpActive && !_levelUpLocalChoiceReported) return;
            // Each new client cycle notifies the host once. The client keeps its own counter,
            // which is used for its log lines.
            _levelUpCycle++;
            _levelUpActive = true;
            _levelUpLocalChoiceReported = false;
            _levelUpObservedPause = false;
            _levelUpWaitingForResume = false;
            Net.SendToHost(new LevelupStartedPacket());
            Log.Info($"[RunState] Level-up opened (client); notified the server, local cycle {_levelUpCycle}.");
        }
    }

    /// <summary>Waiting notice for the level-up selection screen.</summary>
    internal string? LevelUpOverlayText()
    {
        if (!Net.InSession || !_levelUpActive) return null;
        // The host shows the notice once its own uuid has left the wait set. A client shows it
        // after reporting its choice.
        bool waiting = Net.IsHost
            ? !_levelUpPendingPlayers.Contains(ModuleHost.Session.LocalUuid)
            : _levelUpLocalChoiceReported || _levelUpWaitingForResume;
        if (!waiting) return null;

        int loadedPlayers = 0;
        // Counts living participants that are local or game-loaded. If enumeration fails, the
        // count stays 0 and the plain notice is shown.
        try { loadedPlayers = ModuleHost.Session.Players().Count(p =>
            p.IsParticipant && !p.IsDead && (p.IsLocal || ModuleHost.Session.IsPlayerGameLoaded(p.Uuid))); }
        catch { }
        if (Net.IsHost)
        {
            int remaining = _levelUpPendingPlayers.Count;
            if (remaining == 0) return null;
            // Ready is loaded players minus those still choosing, never below zero. Four loaded
            // with one pending gives 3/4 ready; two loaded with three pending gives 0/2.
            int ready = Math.Max(0, loadedPlayers - remaining);
            return loadedPlayers > 0
                ? $"Waiting for other players to choose…   {ready}/{loadedPlayers} ready"
                : "Waiting for other players to choose…";
        }
        return "Waiting for other players to choose…";
    }

    /// <summary>A client opened the level-up screen: add it to the host wait set.</summary>
    private void HandleLevelupStarted(NetReader reader, Connection from)
    {
        // The sender must be a known, game-loaded, living player, and level-ups must still be
        // allowed. The first such notice opens and pauses a host cycle.
        if (!LevelUpAllowed || !Net.IsHost || from.PlayerUuid == 0 ||
            !ModuleHost.Session.IsPlayerGameLoaded(from.PlayerUuid) ||
            ModuleHost.Session.GetPlayer(from.PlayerUuid)?.IsDead != false) return;
        EnsureHostLevelUpCycle();
        _levelUpPendingPlayers.Add(from.PlayerUuid);
        Log.Info($"[RunState] uuid={from.PlayerUuid} is choosing an upgrade; {_levelUpPendingPlayers.Count} player(s) pending.");
    }

    internal void ObserveLevelUpClosed()
    {
        // Reports once per cycle; the flag turns later calls in the same cycle into no-ops.
        if (!Net.InSession || !_levelUpActive || _levelUpLocalChoiceReported) return;
        _levelUpLocalChoiceReported = true;
        // Keep the game paused while waiting for the other players.
        try { Il2CppAssets.Scripts.Utility.MyTime.Pause(); }
        catch (Exception e) { Log.Warn($"[RunState] Could not hold level-up pause: {e.Message}"); }
        if (Net.IsHost)
        {
            // The host removes itself and may release the cycle right away. A client instead tells
            // the host it is done and waits for LEVELUP_RESUME.
            _levelUpPendingPlayers.Remove(ModuleHost.Session.LocalUuid);
            TryResumeAllLevelUps(forced: false);
        }
        else
        {
            _levelUpWaitingForResume = true;
            Net.SendToHost(new LevelupDonePacket());
        }
    }

    private void TickLevelUpVisibility()
    {
        // Runs only while this endpoint still owes a choice: a cycle is open, no choice has been
        // reported, and on the host its own uuid is still pending.
        if (!_levelUpActive || _levelUpLocalChoiceReported ||
            (Net.IsHost && !_levelUpPendingPlayers.Contains(ModuleHost.Session.LocalUuid))) return;

        try
        {
            // A screen whose window is inactive means the choice was made. Without that signal the
            // choice is inferred from time: once a pause has been seen, the first unpaused Tick
            // counts as closing the screen.
            var screen = UnityEngine.Object.FindObjectOfType<Il2Cpp.LevelupScreen>();
            if (screen != null && screen.window != null && !screen.window.activeInHierarchy)
            {
                ObserveLevelUpClosed();
                return;
            }

            bool paused = Il2CppAssets.Scripts.Utility.MyTime.paused;
            if (paused)
            {
                _levelUpObservedPause = true;
                return;
            }
            if (_levelUpObservedPause)
                ObserveLevelUpClosed();
        }
        catch (Exception e)
        {
            Log.Warn($"[RunState] Could not observe level-up visibility: {e.Message}");
        }
    }

    private void TickLevelUpCoordination(float now)
    {
        if (!_levelUpActive) return;
        if (Net.IsHost)
        {
            // Iterates a snapshot because pruning removes entries. Dead, non-participant, unknown,
            // or remote players that are not game-loaded no longer hold the cycle.
            foreach (ushort uuid in _levelUpPendingPlayers.ToArray())
            {
                var player = ModuleHost.Session.GetPlayer(uuid);
                if (player is not { IsParticipant: true, IsDead: false } ||
                    (!player.IsLocal && !ModuleHost.Session.IsPlayerGameLoaded(uuid)))
                    _levelUpPendingPlayers.Remove(uuid);
            }
            TryResumeAllLevelUps(forced: false);
            // If pruning released the cycle, the pause below must not be applied again.
            if (!_levelUpActive) return;
        }

        // While a cycle is open, the pause is applied again on every Tick if time is found
        // unpaused.
        try { if (!Il2CppAssets.Scripts.Utility.MyTime.paused) Il2CppAssets.Scripts.Utility.MyTime.Pause(); }
        catch (Exception e) { Log.Warn($"[RunState] Could not maintain level-up pause: {e.Message}"); }
    }

    private void TryResumeAllLevelUps(bool forced)
    {
        // Host only. Unless forced, it waits for an empty wait set. The cycle number is captured
        // before the state is cleared and is broadcast so waiting clients resume.
        if (!Net.IsHost || !_levelUpActive || (!forced && _levelUpPendingPlayers.Count != 0)) return;
        int cycle = _levelUpCycle;
        _levelUpActive = false;
        _levelUpLocalChoiceReported = false;
        _levelUpObservedPause = false;
        _levelUpWaitingForResume = false;
        _levelUpPendingPlayers.Clear();
        Net.Broadcast(new LevelupResumePacket(cycle));
        try { if (Il2CppAssets.Scripts.Utility.MyTime.paused) Il2CppAssets.Scripts.Utility.MyTime.Unpause(); }
        catch (Exception e) { Log.Warn($"[RunState] Host level-up resume failed: {e.Message}"); }
    }

    private void ResumeLocalLevelUp(int cycle, bool forced)
    {
        // Client counterpart of TryResumeAllLevelUps: clears every local cycle flag and unpauses
        // if paused. The forced parameter is not read.
        _levelUpActive = false;
        _levelUpLocalChoiceReported = false;
        _levelUpObservedPause = false;
        _levelUpWaitingForResume = false;
        try { if (Il2CppAssets.Scripts.Utility.MyTime.paused) Il2CppAssets.Scripts.Utility.MyTime.Unpause(); }
        catch (Exception e) { Log.Warn($"[RunState] Client level-up resume failed: {e.Message}"); }
        Log.Info($"[RunState] Resumed level-up cycle {cycle}.");
    }

    private static bool TryFindClosest(string className, in UnityEngine.Vector3 target,
        float maxDistance, out object? found, out MethodInfo? interact)
    {
        // The out values are cleared first, so an early false leaves both null. A type without a
        // public parameterless Interact gives false.
        found = null;
        interact = null;
        if (!TryGetSceneObjects(className, out var objects, out Type? type)) return false;
        interact = type!.GetMethod("Interact", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (interact is null) return false;

        // Picks the nearest candidate with a readable position, then accepts it only within
        // maxDistance. With candidates 3 and 7 units away and a limit of 5, it picks the first and
        // succeeds. With only the 7-unit one, found is set but the result is false, so callers
        // rely on the return value.
        float best = float.MaxValue;
        foreach (var candidate in objects!)
        {
            if (!TryGetPosition(candidate, out var position)) continue;
            float distance = UnityEngine.Vector3.Distance(position!.Value, target);
            if (distance < best) { best = distance; found = candidate; }
        }
        return found is not null && best <= maxDistance;
    }

    private static bool TryFindFirst(string className, out object? found, out MethodInfo? interact)
    {
        found = null;
        interact = null;
        // Returns the first instance the scene query yields, with no ordering by position. An
        // empty result returns false even though interact has already been set.
        if (!TryGetSceneObjects(className, out var objects, out Type? type)) return false;
        interact = type!.GetMethod("Interact", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (interact is null) return false;
        foreach (var candidate in objects!)
        {
            found = candidate;
            return true;
        }
        return false;
    }

    private static string DescribePositions(string className)
    {
        // Formats at most 16 positions with up to two decimals for the diagnostic log. If nothing
        // is found or no position is readable, it returns none.
        if (!TryGetSceneObjects(className, out var objects, out _)) return "none";
        var values = new List<string>();
        foreach (var item in objects!)
        {
            if (!TryGetPosition(item, out var position)) continue;
            values.Add($"({position!.Value.x:0.##},{position.Value.y:0.##},{position.Value.z:0.##})");
            if (values.Count >= 16) break;
        }
        return values.Count == 0 ? "none" : string.Join(", ", values);
    }

    private static bool TryGetSceneObjects(string className, out System.Collections.IEnumerable? objects, out Type? type)
    {
        objects = null;
        // Resolves the game type by full name in the loaded Assembly-CSharp assembly and calls the
        // generic UnityEngine.Object.FindObjectsOfType<T>() through reflection, because the type
        // is only known as a string. Any exception returns false.
        var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "Assembly-CSharp");
        type = assembly?.GetType(className);
        if (type is null) return false;
        try
        {
            var method = typeof(UnityEngine.Object).GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(method => method.Name == "FindObjectsOfType" && method.IsGenericMethodDefinition &&
                                          method.GetParameters().Length == 0);
            objects = method?.MakeGenericMethod(type).Invoke(null, null) as System.Collections.IEnumerable;
            return objects is not null;
        }
        catch { return false; }
    }

    private static bool TryGetPosition(object? instance, out UnityEngine.Vector3? position)
    {
        position = null;
        try
        {
            // Reads transform.position through reflection, so any object with those properties
            // works. An unreadable or invalid position returns false with position null.
            var transform = instance?.GetType().GetProperty("transform")?.GetValue(instance);
            if (transform?.GetType().GetProperty("position")?.GetValue(transform) is UnityEngine.Vector3 value &&
                IsValidPosition(value))
            {
                position = value;
                return true;
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// For example, (0, 5, 1e7) fails the magnitude bound and (NaN, 0, 0) fails the finiteness
    /// check.
    /// </summary>
    private static bool IsValidPosition(UnityEngine.Vector3 position)
        => IsFinite(position.x) && IsFinite(position.y) && IsFinite(position.z) &&
           Math.Abs(position.x) <= MaxWorldCoordinateMagnitude &&
           Math.Abs(position.y) <= MaxWorldCoordinateMagnitude &&
           Math.Abs(position.z) <= MaxWorldCoordinateMagnitude;

    private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    /// <summary>
    /// Reflection Invoke wraps exceptions thrown by the invoked method in
    /// TargetInvocationException, so the inner message is logged when present.
    /// </summary>
    private static string Unwrap(Exception e)
        => e is TargetInvocationException tie ? tie.InnerException?.Message ?? tie.Message : e.Message;
    /// <summary>
    /// Full reset used at session start and end: it clears the run objects and also the level-up
    /// cycle counter, and it forgets the scene handle so the next Tick records it again.
    /// </summary>
    private void ResetState() { ResetRunObjects(false); _levelUpActive = false; _levelUpLocalChoiceReported = false; _levelUpObservedPause = false; _levelUpWaitingForResume = false; _levelUpCycle = 0; _levelUpPendingPlayers.Clear(); }

    private sealed class PendingBossSpawner
    {
        public UnityEngine.Vector3 Position { get; }
        public byte SpawnerType { get; }
        public float ExpiresAt { get; }
        public bool ResolutionDiagnosticsLogged { get; set; }
        /// <summary>
        /// A spawner's identity on the wire: its type plus coordinates rounded to whole units. Type
        /// 0 at (10.4, 2.6, -3.2) gives 0:10:3:-3. Spawners close enough to round to the same cell
        /// share a key.
        /// </summary>
        public string Key => $"{SpawnerType}:{UnityEngine.Mathf.RoundToInt(Position.x)}:" +
                             $"{UnityEngine.Mathf.RoundToInt(Position.y)}:{UnityEngine.Mathf.RoundToInt(Position.z)}";

        public PendingBossSpawner(UnityEngine.Vector3 position, byte spawnerType, float expiresAt)
        {
            Position = position;
            SpawnerType = spawnerType;
            ExpiresAt = expiresAt;
        }
    }

    private void CaptureAndSendFinalExit()
    {
        // Host only, and only on the final boss stage. The first active ending portal in the
        // active scene is captured once per stage with an infinite expiry, so the host's own
        // record never times out.
        if (!Net.IsHost || !Il2CppAssets.Scripts.Managers.MapController.IsFinalBossStage()) return;
        if (_hostFinalExit is null)
        {
            // Capture the active native ending portal of the current scene.
            foreach (var portal in UnityEngine.Resources.FindObjectsOfTypeAll<Il2Cpp.InteractablePortalFinal>())
            {
                if (portal == null || !portal.gameObject.scene.IsValid() ||
                    portal.gameObject.scene.handle != UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle ||
                    !portal.gameObject.activeInHierarchy) continue;
                _hostFinalExit = new FinalExitState(ModuleHost.Session.RunSeed,
                    Il2CppAssets.Scripts.Managers.MapController.GetStageIndex(),
                    portal.transform.position, portal.transform.rotation, float.PositiveInfinity);
                break;
            }
        }
        if (_hostFinalExit is null) return;
        // Each game-loaded player with a connection is sent the state once. Players whose
        // connection has more than 128 queued sends, or whose send fails, are tried again on a
        // later call.
        foreach (var player in ModuleHost.Session.Players())
        {
            if (player.Connection is null || !ModuleHost.Session.IsPlayerGameLoaded(player.Uuid) ||
                _finalExitSentPlayers.Contains(player.Uuid) || player.Connection.PendingSendCount > 128) continue;
            if (Net.Send(player.Connection, new FinalExitStatePacket(_hostFinalExit.Seed, _hostFinalExit.Stage,
                _hostFinalExit.Position, _hostFinalExit.Rotation))) _finalExitSentPlayers.Add(player.Uuid);
        }
    }

    internal void ObserveHostFinalExitUse(object instance)
    {
        // Using the ending portal finishes the run: stop any level-up coordination.
        if (Net.InSession && instance is Il2Cpp.InteractablePortalFinal)
        {
            _finishingRun = true;
            CancelLevelUpsForRunEnd();
        }
        if (!Net.IsHost || !ModuleHost.Session.LocalGameplayReady ||
            instance is not Il2Cpp.InteractablePortalFinal portal) return;
        _hostFinalExit ??= new FinalExitState(ModuleHost.Session.RunSeed,
            Il2CppAssets.Scripts.Managers.MapController.GetStageIndex(),
            portal.transform.position, portal.transform.rotation, float.PositiveInfinity);
        CaptureAndSendFinalExit();
    }

    /// <summary>
    /// Outside a session, level-ups are always allowed. Inside one, they stop once the run is
    /// finishing, the native game is over, or no GameManager exists.
    /// </summary>
    internal bool LevelUpAllowed => !Net.InSession || (!_finishingRun && Il2Cpp.GameManager.Instance is { isGameOver: false });

    private void CancelLevelUpsForRunEnd()
    {
        bool wasActive = _levelUpActive;
        // Clears every flag and the wait set without broadcasting a resume, closes any level-up
        // window still shown, and unpauses only if a cycle had been holding the pause.
        _levelUpActive = _levelUpLocalChoiceReported = _levelUpObservedPause = _levelUpWaitingForResume = false;
        _levelUpPendingPlayers.Clear();
        try
        {
            foreach (var screen in UnityEngine.Object.FindObjectsOfType<Il2Cpp.LevelupScreen>())
                if (screen != null && screen.window != null && screen.window.activeInHierarchy)
                    screen.CloseLevelupScreen();
            if (wasActive && Il2CppAssets.Scripts.Utility.MyTime.paused)
                Il2CppAssets.Scripts.Utility.MyTime.Unpause();
        }
        catch (Exception e) { Log.Warn($"[RunState] Native run-end level-up cleanup failed: {e.Message}"); }
    }

    private void HandleFinalExitState(NetReader reader, Connection from)
    {
        // All fields are read before validation. The state is accepted only if nothing is left
        // unread, the proof byte is 1, a portal is present, the client is on the final boss stage
        // with the same seed and stage index, the position is valid, and the rotation's squared
        // length is finite and at least 1e-6.
        int seed = reader.ReadInt();
        int stage = reader.ReadInt();
        bool hasPortal = reader.ReadBool();
        byte proof = reader.ReadByte();
        var position = new UnityEngine.Vector3(reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat());
        var rotation = new UnityEngine.Quaternion(reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat());
        float magnitude = rotation.x * rotation.x + rotation.y * rotation.y + rotation.z * rotation.z + rotation.w * rotation.w;
        if (reader.Remaining != 0 || proof != 1 || !hasPortal ||
            !Il2CppAssets.Scripts.Managers.MapController.IsFinalBossStage() || seed != ModuleHost.Session.RunSeed ||
            stage != Il2CppAssets.Scripts.Managers.MapController.GetStageIndex() ||
            !IsValidPosition(position) || float.IsNaN(magnitude) || float.IsInfinity(magnitude) || magnitude < 1e-6f) return;
        // Once a portal has been placed this stage, further states are ignored.
        if (_finalExitApplied) return;
        // Renormalize the received rotation, preserving its direction.
        float inverseMagnitude = 1f / UnityEngine.Mathf.Sqrt(magnitude);
        // magnitude holds the squared length, so its square root is the length. (0, 0, 0, 2) has
        // squared length 4 and inverse length 0.5, and becomes (0, 0, 0, 1).
        rotation = new UnityEngine.Quaternion(rotation.x * inverseMagnitude, rotation.y * inverseMagnitude,
            rotation.z * inverseMagnitude, rotation.w * inverseMagnitude);
        // Stored with a 15-second lifetime. If no portal can be found now, Tick retries through
        // TryApplyFinalExitState.
        _pendingFinalExit = new FinalExitState(seed, stage, position, rotation,
            UnityEngine.Time.unscaledTime + PendingLifetimeSeconds);
        TryApplyFinalExitState();
    }

    private void TryApplyFinalExitState()
    {
        var pending = _pendingFinalExit;
        // Client only. A pending state that has expired, belongs to another seed or stage, or
        // arrives off the final boss stage is discarded, not retried.
        if (Net.IsHost || pending is null || _finalExitApplied) return;
        if (UnityEngine.Time.unscaledTime > pending.Expires || pending.Seed != ModuleHost.Session.RunSeed ||
            pending.Stage != Il2CppAssets.Scripts.Managers.MapController.GetStageIndex() ||
            !Il2CppAssets.Scripts.Managers.MapController.IsFinalBossStage()) { _pendingFinalExit = null; return; }

        UnityEngine.GameObject? portal = null;
        int sceneHandle = UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
        // The first choice is the final boss cinematic's own finalPortal in the active scene,
        // provided it carries the ending-portal component.
        foreach (var cinematic in UnityEngine.Resources.FindObjectsOfTypeAll<Il2Cpp.FianlBossCinematic>())
            if (cinematic != null && cinematic.gameObject.scene.handle == sceneHandle && cinematic.finalPortal != null &&
                cinematic.finalPortal.GetComponent<Il2Cpp.InteractablePortalFinal>() != null) { portal = cinematic.finalPortal; break; }
        // Otherwise use an ending portal of this scene, or instantiate the native ending prefab.
        Il2Cpp.InteractablePortalFinal? endingPrefab = null;
        if (portal == null)
            foreach (var candidate in UnityEngine.Resources.FindObjectsOfTypeAll<Il2Cpp.InteractablePortalFinal>())
            {
                if (candidate == null) continue;
                // An ending portal already in the active scene is used directly. Objects with no
                // valid scene are assets, and the first one found is kept as a prefab to copy.
                if (candidate.gameObject.scene.IsValid() && candidate.gameObject.scene.handle == sceneHandle)
                {
                    portal = candidate.gameObject;
                    break;
                }
                if (!candidate.gameObject.scene.IsValid() && endingPrefab is null) endingPrefab = candidate;
            }
        if (portal == null && endingPrefab != null)
        {
            // The prefab is copied under an inactive staging parent, so the copy is not active in
            // the hierarchy at the prefab's transform. It is then deactivated, moved to the scene
            // root, and the staging object is destroyed. The copy is destroyed on reset.
            var staging = new UnityEngine.GameObject("MultibonkFinalExitStaging");
            staging.SetActive(false);
            try
            {
                portal = UnityEngine.Object.Instantiate(endingPrefab.gameObject, staging.transform);
                portal.SetActive(false);
                portal.transform.SetParent(null, false);
                _ownedFinalExit = portal;
            }
            finally { UnityEngine.Object.Destroy(staging); }
        }
        // With no portal at all, the state stays pending and is retried each Tick until it
        // expires.
        if (portal == null) return;
        // Placed before activation, so the portal appears at the host's position and rotation.
        portal.transform.SetPositionAndRotation(pending.Position, pending.Rotation);
        portal.SetActive(true);
        _finalExitApplied = true;
        _pendingFinalExit = null;
        Log.Info($"[RunState] Applied native final exit at {pending.Position} for seed={pending.Seed}, stage={pending.Stage}.");
    }

    private void BroadcastCurrentBossStates(float now)
    {
        // Runs at most every 0.1 unscaled seconds on the host and also retries the final-exit
        // sends.
        if (!Net.IsHost || !ModuleHost.Session.LocalGameplayReady || now < _nextBossStateBroadcast) return;
        _nextBossStateBroadcast = now + 0.1f;
        CaptureAndSendFinalExit();
        foreach (var kvp in _hostBossPositions)
        {
            if (!TryFindClosest(RegularBossSpawnerClass, kvp.Value, BossSpawnerMatchDistance,
                out object? spawner, out _) || spawner is not Il2Cpp.InteractableBossSpawner boss) continue;
            // Each regular spawner's state is (bosses defeated, portal active). A spawner no
            // longer found near its recorded position is skipped.
            var state = (boss.numBossesDefeated, boss.portal != null && boss.portal.activeSelf);
            foreach (var target in ModuleHost.Session.Players())
            {
                if (target.Connection is null || !ModuleHost.Session.IsPlayerGameLoaded(target.Uuid) ||
                    target.Connection.PendingSendCount > 128) continue;
                if (!_sentBossStates.TryGetValue(target.Uuid, out var sent))
                {
                    sent = new Dictionary<string, (int, bool)>();
                    _sentBossStates[target.Uuid] = sent;
                }
                // Only changed states are sent to each player. The sent map is updated only when
                // Net.Send succeeds, so a failed or skipped send is repeated on a later broadcast.
                if (sent.TryGetValue(kvp.Key, out var old) && old == state) continue;
                if (Net.Send(target.Connection, new BossSpawnerStatePacket(kvp.Value, state.Item1, state.Item2)))
                    sent[kvp.Key] = state;
            }
        }
    }

    private void HydrateLoadedPlayer(Modules.Session.LobbyPlayer player)
    {
        // Sent to a player whose game just loaded: the final exit if there is one, the latest wave
        // index, the final swarm, then each regular spawner's activation followed by its current
        // state. The client can therefore queue the arena before hydrating it.
        if (!Net.IsHost || player?.Connection is null) return;
        CaptureAndSendFinalExit();
        if (_hostTimelineEvent is int eventIndex) Net.Send(player.Connection, new WaveStartPacket(eventIndex));
        if (_hostFinalSwarm) Net.Send(player.Connection, new WaveCompletePacket(0));
        foreach (var position in _hostBossPositions.Values)
        {
            Net.Send(player.Connection, new BossSpawnerActivatePacket(position, 0));
            if (TryFindClosest(RegularBossSpawnerClass, position, BossSpawnerMatchDistance,
                out object? spawner, out _) && spawner is Il2Cpp.InteractableBossSpawner boss)
                Net.Send(player.Connection, new BossSpawnerStatePacket(position,
                    boss.numBossesDefeated, boss.portal != null && boss.portal.activeSelf));
        }
    }

    private void HandleBossSpawnerState(NetReader reader, Connection from)
    {
        var position = new UnityEngine.Vector3(reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat());
        int defeated = reader.ReadInt();
        bool portal = reader.ReadBool();
        // Defeated counts outside 0..10000 and invalid positions are dropped. Entries are keyed as
        // regular spawners, and a newer state for the same key replaces the older one along with
        // its expiry.
        if (!IsValidPosition(position) || defeated < 0 || defeated > 10000) return;
        string key = new PendingBossSpawner(position, 0, 0f).Key;
        _bossHydration[key] = new BossHydration(position, defeated, portal,
            UnityEngine.Time.unscaledTime + PendingLifetimeSeconds);
    }

    private void ApplyBossHydration()
    {
        foreach (var entry in _bossHydration.ToArray())
        {
            var state = entry.Value;
            if (UnityEngine.Time.unscaledTime > state.Expires) { _bossHydration.Remove(entry.Key); continue; }
            // A state waits while its spawner's activation is still queued, so hydration is
            // applied after the arena was activated locally. Spawners without a portal object are
            // also skipped and tried again later.
            if (_pendingBossSpawners.ContainsKey(entry.Key)) continue;  // reward/state requires the arena first
            if (!TryFindClosest(RegularBossSpawnerClass, state.Position, BossSpawnerMatchDistance,
                out object? spawner, out _) || spawner is not Il2Cpp.InteractableBossSpawner boss ||
                boss.portal == null) continue;
            // The defeated count never decreases: a local 2 with a host value of 1 stays 2, and a
            // host value of 3 raises it to 3. The portal is only switched on, never off.
            boss.numBossesDefeated = Math.Max(boss.numBossesDefeated, state.Defeated);
            if (state.PortalActive) boss.portal.SetActive(true);
            _bossHydration.Remove(entry.Key);
            Log.Info($"[RunState] Hydrated boss spawner {entry.Key}: defeated={state.Defeated}, portal={state.PortalActive}.");
        }
    }

    /// <summary>
    /// Host-reported progress of one regular spawner, held on a client until it can be applied or
    /// it expires.
    /// </summary>
    private sealed class BossHydration
    {
        public readonly UnityEngine.Vector3 Position;
        public readonly int Defeated;
        public readonly bool PortalActive;
        public readonly float Expires;
        public BossHydration(UnityEngine.Vector3 position, int defeated, bool portalActive, float expires)
        { Position = position; Defeated = defeated; PortalActive = portalActive; Expires = expires; }
    }

    /// <summary>
    /// Ending-portal placement data. Seed and Stage tie it to one stage of one run, and Expires is
    /// infinite for the host's captured copy.
    /// </summary>
    private sealed class FinalExitState
    {
        public readonly int Seed;
        public readonly int Stage;
        public readonly UnityEngine.Vector3 Position;
        public readonly UnityEngine.Quaternion Rotation;
        public readonly float Expires;
        public FinalExitState(int seed, int stage, UnityEngine.Vector3 position, UnityEngine.Quaternion rotation, float expires)
        { Seed = seed; Stage = stage; Position = position; Rotation = rotation; Expires = expires; }
    }

    /// <summary>
    /// Clears every per-stage record for both roles and destroys the instantiated ending portal. It
    /// does not unpause time and keeps the level-up cycle counter, so cycle numbers keep rising
    /// across the stages of one session.
    /// </summary>
    private void ResetRunObjects(bool keepSceneHandle)
    {
        _hostTimelineEvent = null;
        _hostFinalSwarm = false;
        _hostBossPositions.Clear();
        _bossHydration.Clear();
        _sentBossStates.Clear();
        _nextBossStateBroadcast = 0f;
        _hostFinalExit = _pendingFinalExit = null;
        _finalExitApplied = false;
        _finishingRun = false;
        _finalExitSentPlayers.Clear();
        if (_ownedFinalExit != null) UnityEngine.Object.Destroy(_ownedFinalExit);
        _ownedFinalExit = null;
        _levelUpActive = false;
        _levelUpLocalChoiceReported = false;
        _levelUpObservedPause = false;
        _levelUpWaitingForResume = false;
        _levelUpPendingPlayers.Clear();

        _appliedTimelineEvents.Clear();
        _pendingBossSpawners.Clear();
        _usedBossSpawners.Clear();
        _replicatedStageBosses.Clear();
        _clientBossSpawner = null;
        _nextBossRequest = 0f;
        _pendingTimelineEvent = null;
        _pendingFinalSwarm = false;
        _pendingStageTransition = false;
        _stageTransitionStarted = false;
        _runOverApplied = false;
        // Both replay flags are forced off, so no native gate stays open across a stage change.
        AllowNetworkTimelineEvent = false;
        AllowNetworkInteraction = false;
        if (!keepSceneHandle) _sceneHandle = int.MinValue;
    }
}
