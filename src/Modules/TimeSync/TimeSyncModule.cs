/*
 * Keeps pause state, run clocks and time scale aligned between host and clients. Each tick the
 * host broadcasts its pause state when it changes, and every 2 s of unscaled time it sends the
 * stage timer, run timer and pause flag. Clients apply that pause and overwrite their timers when
 * either one drifts past 0.30 s. Time-scale changes seen by postfixes on SetTimeScale and
 * ResetTimeScale go from host to every client, or from a client to the host, which applies them
 * and relays them to the others. A player who finishes loading gets an immediate clock snapshot
 * from the host.
 */
using HarmonyLib;
using Il2CppAssets.Scripts.Utility;
using Multibonk.Net;
using System;
using UnityEngine;

namespace Multibonk.Modules.TimeSync;

/// <summary>
/// Relays time-scale changes between peers and, on the host, broadcasts pause
/// state and a low-rate clock of <see cref="MyTime"/> for clients to reconcile.
/// </summary>
public sealed class TimeSyncModule : IModule
{
    private const float BroadcastIntervalSeconds = 2.0f;
    private const float DriftToleranceSeconds = 0.30f;
    /// <summary>
    /// Upper bound for accepted timers: 604800 s is seven days.
    /// </summary>
    private const float MaxAcceptedTimerSeconds = 604800f;

    private float _nextBroadcastTime;
    private bool _hasObservedHostPause;
    private bool _lastHostPaused;
    /// <summary>
    /// True only while a pause applied by this module from the network is in effect; only that
    /// pause is released on unpause or at session end.
    /// </summary>
    private bool _networkPauseActive;
    /// <summary>
    /// Last scale sent and when, used to drop repeats within 0.25 s.
    /// </summary>
    private float _lastSharedScale = 1f;
    private float _lastSharedAt;
    /// <summary>
    /// Set while a received scale is being applied, so the SetTimeScale postfix does not send it
    /// back.
    /// </summary>
    internal static bool ApplyingNetworkTimeScale { get; private set; }

    public void Install(PacketRegistry registry)
    {
        registry.RegisterIncomingClient(3, HandlePause);
        registry.RegisterIncomingClient(4, HandleUnpause);
        registry.RegisterIncomingClient(27, HandleTimeSync);
        registry.RegisterIncomingClient(35, HandleTimeScale);
        // Registered in both directions because clients send scale changes to the host and the
        // host sends them to clients.
        registry.RegisterIncomingHost(35, HandleTimeScale);

        // Sends a snapshot to the newly loaded player only; invalid timers skip it silently.
        ModuleHost.Session.PlayerGameLoaded += player =>
        {
            if (!Net.Net.IsHost || player?.Connection == null)
                return;

            if (float.IsNaN(MyTime.stageTimer)
                || MyTime.stageTimer < 0f
                || MyTime.stageTimer > MaxAcceptedTimerSeconds
                || float.IsNaN(MyTime.runTimer)
                || MyTime.runTimer < 0f
                || MyTime.runTimer > MaxAcceptedTimerSeconds)
            {
                return;
            }

            Net.Net.Send(
                player.Connection,
                new TimeSyncPacket(MyTime.stageTimer, MyTime.runTimer, MyTime.paused));
        };

        Log.Info("[TimeSync] Module installed - clock, pause and time-scale handlers ready.");
    }

    internal void ObserveLocalTimeScale(float scale, float duration)
    {
        if (ApplyingNetworkTimeScale || !Net.Net.InSession || !ModuleHost.Session.LocalGameplayReady)
            return;
        // Outside 0..100, or a non-finite scale, is never sent.
        if (float.IsNaN(scale) || float.IsInfinity(scale) || scale < 0f || scale > 100f)
            return;
        if (float.IsNaN(duration) || float.IsInfinity(duration)) duration = 0f;
        // A non-finite duration becomes 0, then the duration is clamped to 0..120 s.
        duration = Mathf.Clamp(duration, 0f, 120f);
        float now = Time.unscaledTime;
        // Example: scale 0.5 sent at t=10.0 and again at 10.1 is dropped; sent again at 10.3 it
        // goes out.
        if (Mathf.Approximately(scale, _lastSharedScale) && now - _lastSharedAt < 0.25f)
            return;
        _lastSharedScale = scale;
        _lastSharedAt = now;
        var packet = new TimeScalePacket(scale, duration);
        if (Net.Net.IsHost) Net.Net.Broadcast(packet);
        else Net.Net.SendToHost(packet);
    }

    private void HandleTimeScale(NetReader reader, Connection from)
    {
        float scale = reader.ReadFloat();
        float duration = reader.ReadFloat();
        if (float.IsNaN(scale) || float.IsInfinity(scale) || scale < 0f || scale > 100f)
            return;
        if (float.IsNaN(duration) || float.IsInfinity(duration) || duration < 0f)
            duration = 0f;
        // The host relays to every peer except the sender, unless the sender's PlayerUuid is 0.
        if (Net.Net.IsHost && from.PlayerUuid != 0)
            Net.Net.BroadcastExcept(from, new TimeScalePacket(scale, duration));

        try
        {
            ApplyingNetworkTimeScale = true;
            // A positive duration is applied as given; a zero duration with a scale within 0.001
            // of 1 resets; any other zero-duration scale is held for 120 s.
            if (duration > 0f) MyTime.SetTimeScale(scale, duration);
            else if (Mathf.Abs(scale - 1f) < 0.001f) MyTime.ResetTimeScale();
            else MyTime.SetTimeScale(scale, 120f);
        }
        catch (Exception exception)
        {
            Log.Warn($"[TimeSync] Failed to apply network time-scale {scale}: {exception.Message}");
        }
        finally
        {
            // Cleared in finally so a failed apply does not leave local reporting suppressed.
            ApplyingNetworkTimeScale = false;
        }
    }

    public void OnSessionStart(bool isHost)
    {
        // A zero next-broadcast time and an unobserved pause make the host's first tick send both
        // pause state and clock.
        _nextBroadcastTime = 0f;
        _hasObservedHostPause = false;
        _lastHostPaused = false;
        _networkPauseActive = false;
        _lastSharedScale = 1f;
        _lastSharedAt = 0f;
    }

    public void OnSessionEnd()
    {
        // Unpauses only if this module applied the pause, leaving other pauses untouched.
        if (_networkPauseActive)
        {
            try
            {
                if (MyTime.paused)
                    MyTime.Unpause();
            }
            catch (Exception exception)
            {
                Log.Warn($"[TimeSync] Could not release network pause during disconnect: {exception.Message}");
            }
        }

        _networkPauseActive = false;
        _hasObservedHostPause = false;
    }

    public void Tick()
    {
        // Only the host drives the clock, and only during a loaded run.
        if (!Net.Net.InSession || !ModuleHost.Session.LocalGameplayReady || !Net.Net.IsHost) return;

        try
        {
            bool currentlyPaused = MyTime.paused;

            // The first tick of a session broadcasts the pause state even if it has not changed.
            if (!_hasObservedHostPause || currentlyPaused != _lastHostPaused)
            {
                _hasObservedHostPause = true;
                _lastHostPaused = currentlyPaused;

                Net.Net.Broadcast(currentlyPaused
                    ? new PauseGamePacket()
                    : new UnpauseGamePacket());
            }

            // Clock reconciliation runs at a low rate with a wide drift tolerance.
            float now = Time.unscaledTime;
            // The clock is sent at most once per BroadcastIntervalSeconds of unscaled time.
            if (now < _nextBroadcastTime) return;
            _nextBroadcastTime = now + BroadcastIntervalSeconds;

            float stageTime = MyTime.stageTimer;
            float runTime = MyTime.runTimer;
            if (!IsValidTimer(stageTime) || !IsValidTimer(runTime))
            {
                Log.Warn("[TimeSync] Host clock is invalid; skipped TIME_SYNC broadcast.");
                return;
            }
            Net.Net.Broadcast(new TimeSyncPacket(stageTime, runTime, currentlyPaused));
        }
        catch (System.Exception exception)
        {
            Log.Error($"[TimeSync] Host tick failed: {exception}");
        }
    }

    private void HandlePause(NetReader reader, Connection from) => ApplyNetworkPause();

    private void HandleUnpause(NetReader reader, Connection from) => ApplyNetworkUnpause();

    private void HandleTimeSync(NetReader reader, Connection from)
    {
        float stageTime = reader.ReadFloat();
        float runTime = reader.ReadFloat();
        bool hostPaused = reader.ReadBool();

        // Reject non-finite or implausible durations before they enter game state.
        if (!IsValidTimer(stageTime) || !IsValidTimer(runTime))
        {
            Log.Warn($"[TimeSync] Rejected invalid host clock stage={stageTime}, run={runTime}.");
            return;
        }

        // Applying the pause flag from the clock packet also corrects a missed pause or unpause
        // within one interval.
        if (hostPaused)
            ApplyNetworkPause();
        else
            ApplyNetworkUnpause();

        // Example: local stage 100.0 against host 100.2 stays as it is; against host 100.5 both
        // timers are overwritten, even if the run timer matched.
        bool correctionNeeded =
            System.Math.Abs(MyTime.stageTimer - stageTime) > DriftToleranceSeconds
            || System.Math.Abs(MyTime.runTimer - runTime) > DriftToleranceSeconds;
        if (!correctionNeeded)
            return;

        MyTime.stageTimer = stageTime;
        MyTime.runTimer = runTime;
    }

    private void ApplyNetworkPause()
    {
        try
        {
            // An existing pause is not claimed, so _networkPauseActive stays false and a later
            // network unpause will not lift it.
            if (MyTime.paused)
                return;
            MyTime.Pause();
            _networkPauseActive = true;
            Log.Info("[TimeSync] Applied host pause.");
        }
        catch (System.Exception exception)
        {
            Log.Error($"[TimeSync] Failed to apply host pause: {exception}");
        }
    }

    private void ApplyNetworkUnpause()
    {
        try
        {
            // Unpauses only a pause this module applied, and not while a level-up or reward choice
            // holds its own pause; the flag is cleared either way.
            if (_networkPauseActive && MyTime.paused
                && !ModuleHost.RunState.HoldsLevelUpPause
                && !ModuleHost.RewardChoices.HoldsPause)
            {
                MyTime.Unpause();
                Log.Info("[TimeSync] Released host pause.");
            }
            _networkPauseActive = false;
        }
        catch (System.Exception exception)
        {
            Log.Error($"[TimeSync] Failed to release host pause: {exception}");
        }
    }

    /// <summary>
    /// Finite and within 0..MaxAcceptedTimerSeconds.
    /// </summary>
    private static bool IsValidTimer(float value)
    {
        return !float.IsNaN(value)
            && !float.IsInfinity(value)
            && value >= 0f
            && value <= MaxAcceptedTimerSeconds;
    }
}

[HarmonyPatch(typeof(MyTime), nameof(MyTime.SetTimeScale))]
internal static class TimeScaleSetPatch
{
    /// <summary>
    /// Harmony binds these parameters by name to the arguments of SetTimeScale.
    /// </summary>
    private static void Postfix(float newTimeScale, float duration)
    {
        ModuleHost.TimeSync.ObserveLocalTimeScale(newTimeScale, duration);
    }
}

[HarmonyPatch(typeof(MyTime), nameof(MyTime.ResetTimeScale))]
internal static class TimeScaleResetPatch
{
    private static void Postfix()
    {
        // A reset is reported as scale 1 with duration 0, which receivers turn into
        // ResetTimeScale.
        ModuleHost.TimeSync.ObserveLocalTimeScale(1f, 0f);
    }
}
