/*
 * Harmony patches that, while DeterministicMapSeed reports itself active, feed one shared seed
 * into every stage of map building: the map controller, the procedural tile generator,
 * RsgController and each interactable placement step. The two MapGenerationController hooks hand
 * the controller to ApplyTo with a label naming the call site, and GenerateMap then also resets
 * UnityEngine.Random. The placement hooks each pass Reseed their own constant and label, so the
 * steps stay apart from one another. When DeterministicMapSeed is inactive, every hook except the
 * ApplyTo calls leaves the game's own random state alone.
 */
using HarmonyLib;
using Il2Cpp;
using Il2CppAssets.Scripts.Managers;
using Multibonk.Net;
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace Multibonk.Modules.MapSync
{
    [HarmonyPatch(typeof(MapGenerationController), nameof(MapGenerationController.Awake))]
    internal static class MapGeneratorAwakeSeedPatch
    {
        /// <summary>
        /// Postfix runs after the original Awake, so ApplyTo gets the controller after its own
        /// setup has finished.
        /// </summary>
        private static void Postfix(MapGenerationController __instance)
            => DeterministicMapSeed.ApplyTo(__instance, "MapGenerationController.Awake");
    }

    [HarmonyPatch(typeof(MapGenerationController), nameof(MapGenerationController.GenerateMap))]
    internal static class MapGeneratorGenerateSeedPatch
    {
        private static void Prefix(MapGenerationController __instance)
        {
            DeterministicMapSeed.ApplyTo(
                __instance, "MapGenerationController.GenerateMap");
            // IsActive is read only after ApplyTo has run. When it is false, UnityEngine.Random
            // keeps whatever state it had before GenerateMap.
            if (DeterministicMapSeed.IsActive)
                UnityEngine.Random.InitState(DeterministicMapSeed.EffectiveSeed());
        }
    }

    [HarmonyPatch(typeof(ProceduralTileGeneration), nameof(ProceduralTileGeneration.Generate))]
    internal static class ProceduralTileSeedPatch
    {
        /// <summary>
        /// The ref parameter rewrites the argument the original Generate receives. Setting
        /// debugSeed first and then forcing useDebugSeed to true sends Generate down its debug-seed
        /// path with the shared seed.
        /// </summary>
        private static void Prefix(
            ProceduralTileGeneration __instance, ref bool useDebugSeed)
        {
            if (!DeterministicMapSeed.IsActive || __instance == null)
                return;
            __instance.debugSeed = DeterministicMapSeed.EffectiveSeed();
            useDebugSeed = true;
        }
    }

    [HarmonyPatch(typeof(RsgController), nameof(RsgController.Awake))]
    internal static class DungeonAwakeSeedPatch
    {
        /// <summary>
        /// SetCustomSeed is static, so no instance is needed. Running as a prefix puts the seed in
        /// place before the body of Awake executes.
        /// </summary>
        private static void Prefix()
        {
            if (DeterministicMapSeed.IsActive)
                RsgController.SetCustomSeed(DeterministicMapSeed.EffectiveSeed());
        }
    }

    [HarmonyPatch(typeof(RsgController), nameof(RsgController.Generate))]
    internal static class DungeonGenerateSeedPatch
    {
        private static void Prefix()
        {
            if (!DeterministicMapSeed.IsActive) return;
            // The seed is read once, so SetCustomSeed and UnityEngine.Random get the same value
            // even if EffectiveSeed were to change between the calls.
            int seed = DeterministicMapSeed.EffectiveSeed();
            RsgController.SetCustomSeed(seed);
            UnityEngine.Random.InitState(seed);
        }
    }

    // Interactable placement uses UnityEngine.Random before instantiation.
    // A fixed per-step seed makes the placement reproducible.
    [HarmonyPatch(typeof(SpawnInteractables), nameof(SpawnInteractables.SpawnChests))]
    internal static class ChestPlacementSeedPatch
    {
        /// <summary>
        /// Each placement prefix below passes a different constant, all seven distinct, together
        /// with a label naming the step.
        /// </summary>
        private static void Prefix()
            => DeterministicMapSeed.Reseed(1715004, "chests");
    }

    [HarmonyPatch(typeof(SpawnInteractables), nameof(SpawnInteractables.SpawnShrines))]
    internal static class ShrinePlacementSeedPatch
    {
        private static void Prefix()
            => DeterministicMapSeed.Reseed(2833485, "shrines");
    }
    [HarmonyPatch(typeof(SpawnInteractables), nameof(SpawnInteractables.SpawnShit))]
    internal static class PropPlacementSeedPatch
    {
        private static void Prefix()
            => DeterministicMapSeed.Reseed(3951966, "props");
    }
    [HarmonyPatch(typeof(SpawnInteractables), nameof(SpawnInteractables.SpawnOther))]
    internal static class OtherPlacementSeedPatch
    {
        private static void Prefix()
            => DeterministicMapSeed.Reseed(5070447, "other interactables");
    }
    [HarmonyPatch(typeof(SpawnInteractables), nameof(SpawnInteractables.SpawnRails))]
    internal static class RailPlacementSeedPatch
    {
        private static void Prefix()
            => DeterministicMapSeed.Reseed(6188912, "rails");
    }
    [HarmonyPatch(typeof(RandomObjectPlacer), nameof(RandomObjectPlacer.GenerateInteractables))]
    internal static class RandomInteractableSeedPatch
    {
        private static void Prefix()
            => DeterministicMapSeed.Reseed(7303297, "random interactables");
    }
    [HarmonyPatch(typeof(RandomObjectPlacer), nameof(RandomObjectPlacer.Generate))]
    internal static class RandomObjectSeedPatch
    {
        private static void Prefix()
            => DeterministicMapSeed.Reseed(7373202, "random objects");
    }

}
