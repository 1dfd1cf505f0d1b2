using Il2Cpp;
using Il2CppAssets.Scripts.Managers;
using Multibonk.Net;

namespace Multibonk.Modules.MapSync
{
    /// <summary>
    /// The shared map seed: in a session every peer builds each stage from the run's seed and the
    /// stage, so all of them get one map and one layout. Outside a session the game keeps its own
    /// randomness.
    /// </summary>
    internal static class DeterministicMapSeed
    {
        internal static bool IsActive => Net.Net.InSession && ModuleHost.Session.RunSeed != 0;

        /// <summary>The run's seed mixed with the stage, so each stage of a run has its own map.</summary>
        internal static int EffectiveSeed() => unchecked(ModuleHost.Session.RunSeed * 31 + MapController.GetStageIndex() * 7919
            + (MapController.IsFinalBossStage() ? 104729 : 0));

        internal static void ApplyTo(MapGenerationController controller, string label)
        {
            if (!IsActive || controller == null) return;
            controller.seed = EffectiveSeed();
            Log.Info($"[MapSync] {label}: map seed {controller.seed}.");
        }

        /// <summary>Restarts the engine's random numbers for one generation step, from its own constant.</summary>
        internal static void Reseed(int stepConstant, string label)
        {
            if (!IsActive) return;
            UnityEngine.Random.InitState(unchecked(EffectiveSeed() * 31 + stepConstant));
        }
    }
}
