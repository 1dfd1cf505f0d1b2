/*
 * Compares host and client game state for diagnostics. On the host, Tick builds a
 * StateDigestPacket every five seconds of unscaled time and sends it to each connected player
 * whose game has loaded. The packet carries the run clocks, the host's gold and level, and its
 * tracked enemy, pickup and engine enemy counts. On a client, HandleStateDigest reads the fields
 * back in the order Write puts them and rejects out-of-range values. It then logs either an OK
 * line or one warning that lists every mismatch beyond fixed tolerances. Game state is never
 * changed, and the sequence and timer fields are reset at session start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Collections.Concurrent;
using HarmonyLib;
using Il2Cpp;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Injection;
using Il2CppAssets.Scripts.Actors;
using Il2CppAssets.Scripts.Actors.Player;
using Il2CppAssets.Scripts.Actors.Enemies;
using Il2CppAssets.PropertyDrawers;
using Il2CppAssets.Scripts.Inventory__Items__Pickups;
using Il2CppAssets.Scripts.Inventory__Items__Pickups.Chests;
using Il2CppAssets.Scripts.Managers;
using Il2CppAssets.Scripts.Game.Modifiers;
using Il2CppAssets.Scripts.Game.Spawning;
using Il2CppAssets.Scripts.UI.InGame.PowerWave;
using Il2CppAssets.Scripts.Game.Spawning.New;
using Il2CppAssets.Scripts.Room;
using Il2CppAssets.Scripts.Room.Stage;
using Il2CppAssets.Scripts.Room.Map;
using Il2CppAssets.Scripts.Room.RoomDecoration;
using Il2CppAssets.Scripts.Utility;
using Il2CppTMPro;
using Multibonk.Net;
using Multibonk.Modules.Enemies;
using Multibonk.Modules.Players;
using Multibonk.Modules.Session;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Application = UnityEngine.Application;
using Color = UnityEngine.Color;
using Vector3 = UnityEngine.Vector3;

namespace Multibonk.Modules.Diagnostics
{
    public sealed class StateDigestModule : IModule
    {
        /// <summary>
        /// Upper bound on the counter block in a digest; Write always sends zero counters.
        /// </summary>
        private const int MaxCounterChannels = 64;
        private const int MaxObjectCount = 1000000;
        /// <summary>
        /// Seven days in seconds; a timer that is negative or above this makes the digest invalid.
        /// </summary>
        private const float MaxTimerSeconds = 604800f;
        private const float ClockDriftWarningSeconds = 1f;
        /// <summary>
        /// Last sequence the client has seen, or -1 before the first digest so that digest is not
        /// reported as a jump.
        /// </summary>
        private int _lastSequence = -1;
        private const float DigestIntervalSeconds = 5f;
        private ushort _nextSequence;
        private float _nextDigest;

        public void Install(PacketRegistry registry)
        {
            registry.RegisterIncomingClient(28, HandleStateDigest);
            Log.Info("[SyncCheck] State-digest diagnostic handler ready.");
        }

        public void OnSessionStart(bool isHost) { _lastSequence = -1; _nextSequence = 0; _nextDigest = 0f; }
        public void OnSessionEnd() => _lastSequence = -1;

        /// <summary>The host sends its state to every loaded player at a steady interval.</summary>
        public void Tick()
        {
            // Only the host sends, and only once its own gameplay is ready. Unscaled time keeps
            // the interval steady when the game is paused or time-scaled. _nextDigest is 0 after
            // session start, so the first digest goes out as soon as these checks pass.
            if (!Net.Net.InSession || !Net.Net.IsHost || !ModuleHost.Session.LocalGameplayReady || Time.unscaledTime < _nextDigest) return;
            _nextDigest = Time.unscaledTime + DigestIntervalSeconds;
            var inventory = MyPlayer.Instance?.inventory;
            // Gold and Level fall back to -1 when the host has no player inventory, and
            // EngineEnemies falls back to -1 without an EnemyManager; the client skips those
            // checks on -1. Sequence is a ushort and wraps from 65535 to 0.
            var digest = new StateDigestPacket
            {
                Sequence = _nextSequence++,
                StageTime = MyTime.stageTimer,
                RunTime = MyTime.runTimer,
                Gold = inventory?.goldInt ?? -1,
                Level = inventory?.GetCharacterLevel() ?? -1,
                EnemyMapping = ModuleHost.EnemySync.HostTrackedEnemyCount,
                PickupCount = UnityEngine.Object.FindObjectsOfType<Il2CppAssets.Scripts.Inventory__Items__Pickups.Pickups.Pickup>().Length,
                EngineEnemies = EnemyManager.Instance == null ? -1 : EnemyManager.Instance.GetNumEnemies(),
            };
            // Players without a connection, or whose game has not finished loading, are skipped.
            foreach (var player in ModuleHost.Session.Players())
                if (player.Connection != null && ModuleHost.Session.IsPlayerGameLoaded(player.Uuid)) Net.Net.Send(player.Connection, digest);
        }

        private void HandleStateDigest(NetReader reader, Connection from)
        {
            // Fields are read in exactly the order StateDigestPacket.Write writes them; changing
            // one side alone shifts every later field.
            ushort sequence = reader.ReadUShort();
            float stageTime = reader.ReadFloat();
            float runTime = reader.ReadFloat();
            int gold = reader.ReadInt();
            int level = reader.ReadInt();
            int enemyMapping = reader.ReadInt();
            int pickupCount = reader.ReadInt();

            // The counter block and the trailing engine-enemy int must both fit in what remains,
            // e.g. 3 counters need counterCount * sizeof(int) + sizeof(int) = 16. A bad count
            // throws instead of reading past the packet.
            int counterCount = reader.ReadByte();
            if (counterCount < 0 || counterCount > MaxCounterChannels
                || reader.Remaining < counterCount * sizeof(int) + sizeof(int))
                throw new IndexOutOfRangeException($"Invalid STATE_DIGEST counter count {counterCount}.");
            // Counter values are read only to move past them; none are compared.
            for (int i = 0; i < counterCount; i++) reader.ReadInt();

            int hostEnemyCount = reader.ReadInt();

            // -1 is accepted for gold, level and engine enemies as the host's unknown value, while
            // enemy mapping and pickup counts must be 0 to 1,000,000. A rejected digest leaves
            // _lastSequence unchanged.
            if (!IsValidTimer(stageTime) || !IsValidTimer(runTime)
                || gold < -1 || level < -1
                || !IsValidCount(enemyMapping) || !IsValidCount(pickupCount)
                || hostEnemyCount < -1 || hostEnemyCount > MaxObjectCount)
            {
                Log.Warn($"[SyncCheck] Rejected invalid state digest #{sequence}.");
                return;
            }

            List<string> issues = new List<string>();
            // The cast wraps like the sender's ushort counter: after 65535 the expected value is
            // (ushort)65536 = 0, so a wrap is not reported as a jump.
            if (_lastSequence >= 0 && sequence != (ushort)(_lastSequence + 1))
                issues.Add($"sequence jumped {_lastSequence}->{sequence}");
            _lastSequence = sequence;

            // While the local game is paused, both clock checks are skipped; the other checks
            // still run.
            if (!MyTime.paused)
            {
                float stageDiff = Math.Abs(MyTime.stageTimer - stageTime);
                float runDiff = Math.Abs(MyTime.runTimer - runTime);
                if (stageDiff > ClockDriftWarningSeconds) issues.Add($"stage clock drift {stageDiff:0.00}s");
                if (runDiff > ClockDriftWarningSeconds) issues.Add($"run clock drift {runDiff:0.00}s");
            }

            Il2Cpp.PlayerInventory inventory =
                MyPlayer.Instance?.inventory;
            if (inventory != null)
            {
                // A host value of -1 skips the comparison, and a missing local inventory skips
                // both gold and level.
                if (gold >= 0 && inventory.goldInt != gold)
                    issues.Add($"gold host={gold} local={inventory.goldInt}");

                int localLevel = inventory.GetCharacterLevel();
                if (level >= 0 && localLevel != level) issues.Add($"level host={level} local={localLevel}");
            }

            // Each count has its own tolerance: a gap of more than 2 enemy mappings, 3 pickups or
            // 5 engine enemies is reported. For example, host 10 and local 13 enemy mappings
            // differ by 3, which gives a warning.
            int localEnemyCount = ModuleHost.EnemySync.ClientLiveEnemyCount;
            if (Math.Abs(localEnemyCount - enemyMapping) > 2) issues.Add($"enemy mappings host={enemyMapping} local={localEnemyCount}");
            int localPickupCount = ModuleHost.PickupSync.ClientLivePickupCount;
            if (Math.Abs(localPickupCount - pickupCount) > 3) issues.Add($"pickups host={pickupCount} local={localPickupCount}");
            int localEngineEnemies = EnemyManager.Instance == null ? -1 : EnemyManager.Instance.GetNumEnemies();
            // Compared only when both sides know their engine enemy count.
            if (hostEnemyCount >= 0 && localEngineEnemies >= 0 && Math.Abs(localEngineEnemies - hostEnemyCount) > 5)
                issues.Add($"engine enemies host={hostEnemyCount} local={localEngineEnemies}");

            if (issues.Count == 0) Log.Info($"[SyncCheck] #{sequence} OK at stageTime={stageTime:0.0}.");
            else Log.Warn($"[SyncCheck] #{sequence} drift: {string.Join("; ", issues)}.");
        }

        /// <summary>
        /// Accepts only finite values from 0 to seven days.
        /// </summary>
        private static bool IsValidTimer(float value) => !float.IsNaN(value) && !float.IsInfinity(value)
                                                         && value >= 0f && value <= MaxTimerSeconds;
        private static bool IsValidCount(int value) => value >= 0 && value <= MaxObjectCount;
    }

    /// <summary>The host's state as the digest handler reads it; it carries no counter channels.</summary>
    internal sealed class StateDigestPacket : IPacket
    {
        public ushort Sequence;
        public float StageTime, RunTime;
        public int Gold, Level, EnemyMapping, PickupCount, EngineEnemies;

        public byte Id => 28;

        /// <summary>
        /// Fields go out in declaration order, except that an empty counter block sits between
        /// PickupCount and EngineEnemies.
        /// </summary>
        public void Write(NetWriter writer)
        {
            writer.WriteUShort(Sequence);
            writer.WriteFloat(StageTime);
            writer.WriteFloat(RunTime);
            writer.WriteInt(Gold);
            writer.WriteInt(Level);
            writer.WriteInt(EnemyMapping);
            writer.WriteInt(PickupCount);
            // A counter count of zero, so the handler reads no counter values and goes straight to
            // the engine enemy count.
            writer.WriteByte(0);
            writer.WriteInt(EngineEnemies);
        }
    }
}
