/*
 * Harmony patches route run-wide game events through ModuleHost.RunState. Each prefix asks
 * RunState whether this process may run the original: timeline events, the final swarm, boss
 * spawner and portal Interact, and opening the level-up screen. Each postfix reports what ran. A
 * boss or portal interaction that is blocked becomes a request through RunState instead. The
 * level-up close is observed from both CloseLevelupScreen and OnClose.
 */
using HarmonyLib;
using Il2Cpp;
using Il2CppAssets.Scripts.Game.Spawning.New;
using Il2CppAssets.Scripts.UI.InGame.Rewards;
using Il2CppInterop.Runtime;
using Multibonk.Modules.DedicatedHost;
using MelonLoader;
using Multibonk.Net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Multibonk.Modules.RunState
{
    // Host execution owns the event; replicas receive their ordinary object replication.
    [HarmonyPatch(typeof(SummonerController), nameof(SummonerController.StartEvent))]
    internal static class TimelineEventPatch
    {
        private static bool Prefix()
            => ModuleHost.RunState.ShouldAllowTimelineEvent();

        /// <summary>
        /// Harmony runs postfixes even when the prefix skipped the original, so this is also
        /// reached where the event was blocked.
        /// </summary>
        private static void Postfix(int eventIndex)
            => ModuleHost.RunState.ObserveHostTimelineEvent(eventIndex);
    }

    // Final swarms are also owned by the host.
    [HarmonyPatch(typeof(SummonerController), nameof(SummonerController.StartFinalSwarm))]
    internal static class FinalSwarmPatch
    {
        private static bool Prefix()
            => ModuleHost.RunState.ShouldAllowTimelineEvent();

        private static void Postfix()
            => ModuleHost.RunState.ObserveHostFinalSwarm();
    }

    // Spawners are unique shared objects. Only the host process
    // may start the original activation; every other activation is a request.
    [HarmonyPatch]
    internal static class BossSpawnerInteractionPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
            => InteractionTargets("Il2Cpp.InteractableBossSpawner",
                "Il2Cpp.InteractableBossSpawnerFinal");

        private static bool Prefix(object __instance)
        {
            if (ModuleHost.RunState.ShouldAllowWorldInteraction()) return true;
            ModuleHost.RunState.RequestBossInteraction(__instance);
            return false;
        }

        private static void Postfix(object __instance, bool __result)
        {
            // When the prefix skipped Interact, __result keeps its default false, so only an
            // interaction that ran and returned true is reported.
            if (!__result || __instance == null) return;
            // Classes whose names end in Final report type 1; all others report type 0.
            byte type = __instance.GetType().Name.EndsWith("Final", StringComparison.Ordinal)
                ? (byte)1 : (byte)0;
            ModuleHost.RunState.ObserveHostBossSpawner(__instance, type);
        }

        internal static IEnumerable<MethodBase> InteractionTargets(params string[] classNames)
        {
            // Classes are looked up by name in Assembly-CSharp at patch time, and a missing class
            // or missing public parameterless Interact is skipped without error.
            var gameAssembly = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetName().Name == "Assembly-CSharp");
            if (gameAssembly == null) yield break;
            foreach (var className in classNames)
            {
                var method = gameAssembly.GetType(className)?.GetMethod("Interact",
                    BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                if (method != null) yield return method;
            }
        }
    }

    // A replica may request a portal but must never reach the original
    // interaction flow.
    [HarmonyPatch]
    internal static class PortalInteractionPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
            => BossSpawnerInteractionPatch.InteractionTargets("Il2Cpp.InteractablePortal",
                "Il2Cpp.InteractablePortalFinal");

        private static bool Prefix()
        {
            if (ModuleHost.RunState.ShouldAllowWorldInteraction()) return true;
            ModuleHost.RunState.RequestPortalInteraction();
            return false;
        }

        private static void Postfix(object __instance, bool __result)
        {
            // Final exit use and the stage transition are reported only after an Interact that ran
            // and returned true.
            if (!__result) return;
            ModuleHost.RunState.ObserveHostFinalExitUse(__instance);
            ModuleHost.RunState.ObserveHostStageTransition();
        }
    }

    [HarmonyPatch(typeof(Il2Cpp.LevelupScreen), nameof(Il2Cpp.LevelupScreen.ShowLevelupScreen))]
    internal static class LevelUpOpenedPatch
    {
        /// <summary>
        /// Skips the level-up screen when IsAuthority is true or RunState disallows level-ups.
        /// </summary>
        private static bool Prefix()
            => !DedicatedHostModule.IsAuthority && ModuleHost.RunState.LevelUpAllowed;
        private static void Postfix()
            => ModuleHost.RunState.ObserveLevelUpOpened();
    }

    [HarmonyPatch(typeof(Il2Cpp.LevelupScreen), nameof(Il2Cpp.LevelupScreen.CloseLevelupScreen))]
    internal static class LevelUpClosedPatch
    {
        private static void Postfix() => ModuleHost.RunState.ObserveLevelUpClosed();
    }

    /// <summary>
    /// Targets the OnClose overload that takes no parameters.
    /// </summary>
    [HarmonyPatch(typeof(Il2Cpp.LevelupScreen), nameof(Il2Cpp.LevelupScreen.OnClose), new Type[0])]
    internal static class LevelUpWindowClosedPatch
    {
        private static void Postfix() => ModuleHost.RunState.ObserveLevelUpClosed();
    }
}
