/*
 * Routes the game's enemy lifecycle through ModuleHost.EnemySync with Harmony patches. Spawn
 * patches let EnemySyncModule.ShouldAllowGameSpawn veto native spawns and broadcast each spawned
 * enemy at its final position. Health, death and damage patches let ShouldAllowEnemyMutation
 * decide whether the local change runs; when it may not, damage is sent as a network request
 * instead. Release, teleport, despawn and player-damage patches stop replicated client enemies
 * from acting on their own. On the host, EnemyTargeting spreads spawns across players and points
 * enemies at the nearest one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Il2Cpp;
using Il2CppAssets.Scripts.Actors;
using Il2CppAssets.Scripts.Actors.Enemies;
using Il2CppAssets.Scripts.Actors.Player;
using Il2CppAssets.Scripts.Game.Spawning.New;
using Il2CppAssets.Scripts.Inventory__Items__Pickups;
using Il2CppAssets.Scripts.Managers;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSystem.Collections.Generic;
using Multibonk.Net;
using Multibonk.Modules.Players;
using Multibonk.Modules.Session;
using UnityEngine;
#pragma warning disable CS0436

namespace Multibonk.Modules.Enemies
{
    [HarmonyPatch(typeof(EnemyManager), "SpawnEnemy",
        new Type[] { typeof(EnemyData), typeof(UnityEngine.Vector3), typeof(int), typeof(bool), typeof(EEnemyFlag), typeof(bool), typeof(float) })]
    internal static class EnemySpawnAtPositionPatch
    {
        // __1 is the spawn position, taken by ref so the spread can move it before the original
        // uses it. If spreading throws, the game's own position is kept.
        private static bool Prefix(ref UnityEngine.Vector3 __1)
        {
            if (!EnemySyncModule.ShouldAllowGameSpawn()) return false;
            try { EnemyTargeting.SpreadSpawnPosition(ref __1); } catch { }
            return true;
        }

        // Harmony also runs this postfix when the prefix vetoed the spawn; __result is then null
        // and nothing is broadcast. The transform position is read after spawning, so it includes
        // any spread.
        private static void Postfix(EnemyData enemyData, int waveNumber, EEnemyFlag flag, Enemy __result)
        {
            if (__result != null)
                ModuleHost.EnemySync.BroadcastHostSpawn(enemyData, __result, __result.transform.position, waveNumber, flag);
        }
    }

    [HarmonyPatch(typeof(EnemyManager), "SpawnEnemy",
        new Type[] { typeof(EnemyData), typeof(int), typeof(bool), typeof(EEnemyFlag), typeof(bool) })]
    internal static class EnemySpawnFromSummonerPatch
    {
        // This overload takes no position, so summoner spawns are only allowed or vetoed, never
        // spread.
        private static bool Prefix() => EnemySyncModule.ShouldAllowGameSpawn();

        private static void Postfix(EnemyData enemyData, EEnemyFlag flag, Enemy __result)
        {
            if (__result != null)
                ModuleHost.EnemySync.BroadcastHostSpawn(enemyData, __result, __result.transform.position, __result.waveNumber, flag);
        }
    }

    [HarmonyPatch(typeof(SummonerController), "SpawnStageBoss")]
    internal static class StageBossSpawnPatch
    {
        private static void Postfix(Il2CppSystem.Collections.Generic.List<Enemy> __result)
        {
            // No prefix here: this patch only broadcasts what the call returned, skipping null
            // entries and enemies without data.
            if (__result == null) return;
            for (int i = 0; i < __result.Count; i++)
            {
                Enemy e = __result[i];
                if (e == null || e.enemyData == null) continue;
                // Final boss takes precedence over stage boss, and an enemy that is neither is
                // sent as Wave.
                EEnemyFlag flag = e.IsFinalBoss() ? EEnemyFlag.FinalBoss : e.IsStageBoss() ? EEnemyFlag.StageBoss : EEnemyFlag.Wave;
                ModuleHost.EnemySync.BroadcastHostSpawn(e.enemyData, e, e.transform.position, e.waveNumber, flag);
            }
        }
    }

    [HarmonyPatch(typeof(Enemy), "ReleaseToPool")]
    internal static class ReplicaReleaseAuthorityPatch
    {
        /// <summary>
        /// deathFunctionCalled is captured before the original runs, so the postfix sees whether
        /// the enemy had died before release. A false return skips the release for this enemy.
        /// </summary>
        private static bool Prefix(Enemy __instance, out bool __state)
        {
            __state = __instance.deathFunctionCalled;
            return ModuleHost.EnemySync.ShouldAllowReplicaRelease(__instance);
        }

        /// <summary>
        /// Runs even when the prefix blocked the release, so BroadcastHostDespawn gets the enemy
        /// and the captured flag either way.
        /// </summary>
        private static void Postfix(Enemy __instance, bool __state) => ModuleHost.EnemySync.BroadcastHostDespawn(__instance, __state);
    }

    [HarmonyPatch(typeof(Enemy), "set_hp")]
    internal static class EnemyHealthChangedPatch
    {
        /// <summary>
        /// Every hp write goes through the mutation check, and the postfix still broadcasts after a
        /// blocked write.
        /// </summary>
        private static bool Prefix(Enemy __instance) => EnemySyncModule.ShouldAllowEnemyMutation(__instance);
        private static void Postfix(Enemy __instance) => ModuleHost.EnemySync.BroadcastHostHealth(__instance);
    }

    [HarmonyPatch(typeof(Enemy), "EnemyDied", new Type[] { })]
    internal static class EnemyDiedPatch
    {
        private static bool Prefix(Enemy __instance) => EnemySyncModule.ShouldAllowEnemyMutation(__instance);
        // The parameterless overload has no damage container, so the death is broadcast with null.
        private static void Postfix(Enemy __instance) => ModuleHost.EnemySync.BroadcastHostDeath(__instance, null);
    }

    [HarmonyPatch(typeof(Enemy), "EnemyDied", new Type[] { typeof(DamageContainer) })]
    internal static class EnemyDiedWithDamagePatch
    {
        private static bool Prefix(Enemy __instance) => EnemySyncModule.ShouldAllowEnemyMutation(__instance);
        private static void Postfix(Enemy __instance, DamageContainer __0) => ModuleHost.EnemySync.BroadcastHostDeath(__instance, __0);
    }

    [HarmonyPatch(typeof(PlayerHealth), "DamagePlayer")]
    internal static class ReplicatedEnemyContactDamagePatch
    {
        /// <summary>
        /// __0 is the method's first argument, the enemy dealing contact damage; a replicated
        /// client enemy deals none.
        /// </summary>
        private static bool Prefix(Enemy __0) =>
            !ModuleHost.EnemySync.IsReplicatedClientEnemy(__0);
    }

    [HarmonyPatch(typeof(PlayerHealth), "DamagePlayerExternal")]
    internal static class ReplicatedEnemyExternalDamagePatch
    {
        /// <summary>
        /// Same rule for external damage, where the enemy is the eighth argument (__7).
        /// </summary>
        private static bool Prefix(Enemy __7) =>
            !ModuleHost.EnemySync.IsReplicatedClientEnemy(__7);
    }

    [HarmonyPatch(typeof(Enemy), "Damage", new Type[] { typeof(DamageContainer) })]
    internal static class EnemyDamageAuthorityPatch
    {
        private static bool Prefix(Enemy __instance, DamageContainer damageContainer)
        {
            // An allowed hit runs locally and is broadcast by the postfix. Otherwise it becomes a
            // damage request sent over the network, and the local Damage call is skipped.
            if (EnemySyncModule.ShouldAllowEnemyMutation(__instance)) return true;
            ModuleHost.EnemySync.RequestNetworkDamage(__instance, damageContainer);
            return false;
        }

        // Also runs after a skipped call, so BroadcastHostHealth is reached for every Damage call.
        private static void Postfix(Enemy __instance) => ModuleHost.EnemySync.BroadcastHostHealth(__instance);
    }

    [HarmonyPatch(typeof(Enemy), "DamageExternal", new Type[] { typeof(DamageContainer) })]
    internal static class EnemyExternalDamageAuthorityPatch
    {
        // Harmony injects arguments by parameter name, so damageContainer above and dc here must
        // match the names in the patched methods.
        private static bool Prefix(Enemy __instance, DamageContainer dc)
        {
            if (EnemySyncModule.ShouldAllowEnemyMutation(__instance)) return true;
            ModuleHost.EnemySync.RequestNetworkDamage(__instance, dc);
            return false;
        }
    }

    [HarmonyPatch(typeof(Enemy), "DamageFromPlayerOther", new Type[] { typeof(DamageContainer) })]
    internal static class EnemyOtherPlayerDamageAuthorityPatch
    {
        private static bool Prefix(Enemy __instance, DamageContainer dc)
        {
            if (EnemySyncModule.ShouldAllowEnemyMutation(__instance)) return true;
            ModuleHost.EnemySync.RequestNetworkDamage(__instance, dc);
            return false;
        }
    }

    [HarmonyPatch(typeof(Enemy), "DamageFromPlayerWeapon", new Type[] { typeof(DamageContainer) })]
    internal static class EnemyWeaponDamageAuthorityPatch
    {
        private static bool Prefix(Enemy __instance, DamageContainer dc)
        {
            if (EnemySyncModule.ShouldAllowEnemyMutation(__instance)) return true;
            ModuleHost.EnemySync.RequestNetworkDamage(__instance, dc);
            return false;
        }
    }

    internal static class EnemyTargeting
    {
        /// <summary>
        /// Reused list of spawn centres, cleared at the start of each SpreadSpawnPosition call.
        /// </summary>
        private static readonly System.Collections.Generic.List<Vector3> _spawnCenters =
            new System.Collections.Generic.List<Vector3>();

        /// <summary>
        /// Compares squared distances, which rank players the same as real distances without a
        /// square root. The local player counts only as a live participant in both the game and the
        /// lobby, and a server proxy counts only with both a transform and a body. Ties keep the
        /// earlier candidate, and with no candidate the result is (null, null).
        /// </summary>
        internal static (Transform transform, Rigidbody body) NearestPlayer(Vector3 enemyPos, Transform currentTarget)
        {
            Transform bestTransform = null;
            Rigidbody bestBody = null;
            float bestSq = float.MaxValue;

            MyPlayer localPlayer = MyPlayer.Instance;
            if (localPlayer != null && localPlayer.transform != null && !localPlayer.IsDead())
            {
                LobbyPlayer self = ModuleHost.Session.GetPlayer(ModuleHost.Session.LocalUuid);
                if (self != null && self.IsParticipant && !self.IsDead)
                {
                float sq = (localPlayer.transform.position - enemyPos).sqrMagnitude;
                if (sq < bestSq)
                {
                    bestSq = sq;
                    bestTransform = localPlayer.transform;
                    // The body may be missing; the local transform is still chosen and the body
                    // stays null.
                    Rigidbody own = localPlayer.GetComponentInChildren<Rigidbody>();
                    if (own != null) bestBody = own;
                }
                }
            }

            foreach (PlayerSyncModule.ServerPlayerProxy player in ModuleHost.PlayerSync.ServerPlayerProxies())
            {
                if (player.Transform == null || player.Body == null) continue;
                float sq = (player.Transform.position - enemyPos).sqrMagnitude;
                if (sq >= bestSq) continue;
                bestSq = sq; bestTransform = player.Transform; bestBody = player.Body;
            }

            return (bestTransform, bestBody);
        }

        internal static void SpreadSpawnPosition(ref Vector3 pos)
        {
            // Host-only and after its own gameplay is ready; otherwise, or without a local player,
            // the position stays as the game chose it.
            if (!Net.Net.IsHost || !Net.Net.InSession || !ModuleHost.Session.LocalGameplayReady) return;
            MyPlayer local = MyPlayer.Instance;
            if (local == null || local.transform == null) return;

            _spawnCenters.Clear();
            LobbyPlayer self = ModuleHost.Session.GetPlayer(ModuleHost.Session.LocalUuid);
            // The local player is a centre only as a live participant, while every proxy with a
            // transform is one.
            if (self != null && self.IsParticipant && !self.IsDead)
                _spawnCenters.Add(local.transform.position);
            foreach (PlayerSyncModule.ServerPlayerProxy player in ModuleHost.PlayerSync.ServerPlayerProxies())
                if (player.Transform != null) _spawnCenters.Add(player.Transform.position);
            if (_spawnCenters.Count == 0) return;

        // Keeps the game's offset from the local player and moves it to a random centre. With
        // local at (0,0,0), the native spawn at (10,0,5) and a chosen proxy at (100,0,0), the
        // result is (110,0,5). Random.Range with ints excludes the upper bound, so any index from
        // 0 to Count-1 can be picked.
        Vector3 nativeOffset = pos - local.transform.position;
        Vector3 center = _spawnCenters[UnityEngine.Random.Range(0, _spawnCenters.Count)];
        pos = center + nativeOffset;
        }

        internal static bool Retarget(Enemy enemy)
        {
            if (enemy == null || enemy.transform == null) return false;
            (Transform transform, Rigidbody body) = NearestPlayer(enemy.transform.position, enemy.followTarget);
            // Both fields are replaced even when no player is found, which can set them to null;
            // the return value tells whether either changed.
            bool changed = transform != enemy.followTarget || body != enemy.target;
            enemy.followTarget = transform;
            enemy.target = body;
            return changed;
        }
    }

    [HarmonyPatch(typeof(Enemy), "TryTeleport")]
    internal static class ReplicaTeleportPatch
    {
        /// <summary>
        /// Replicated client enemies do not teleport or despawn by themselves; this and the next
        /// patch skip those calls.
        /// </summary>
        private static bool Prefix(Enemy __instance) => !ModuleHost.EnemySync.IsReplicatedClientEnemy(__instance);
    }

    [HarmonyPatch(typeof(Enemy), "TryDespawn")]
    internal static class ReplicaDespawnPatch
    {
        private static bool Prefix(Enemy __instance) => !ModuleHost.EnemySync.IsReplicatedClientEnemy(__instance);
    }

    [HarmonyPatch(typeof(Enemy), "FindTarget")]
    internal static class EnemyFindTargetPatch
    {
        private static void Postfix(Enemy __instance)
        {
            // On the host, this runs after the game's own target choice and replaces it with the
            // nearest player. A failure is logged rather than thrown into the game's call.
            if (__instance == null || !Net.Net.IsHost || !Net.Net.InSession || !ModuleHost.Session.LocalGameplayReady) return;
            try { EnemyTargeting.Retarget(__instance); }
            catch (Exception ex) { Log.Warn("[EnemyTargeting] FindTarget postfix failed: " + ex.Message); }
        }
    }
}
