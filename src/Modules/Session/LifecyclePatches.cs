using Il2CppAssets.Scripts.Managers;

// no-test: calls the session watchdog
namespace Multibonk.Modules.Session
{
    /// <summary>
    /// Arms the stage-side watchdog just before a new stage begins loading.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(MapController), nameof(MapController.LoadNextStage))]
    internal static class NextStageLifecyclePatch
    {
        /// <summary>
        /// Harmony binds Prefix by name, so the lowercase-style naming rule is suppressed rather
        /// than renaming the method.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Harmony Prefix")]
        private static void Prefix() => ModuleHost.Session.BeginStageLoad();
    }

    /// <summary>
    /// The final stage loads through its own method, so it needs its own patch to arm the same
    /// stage-load watchdog.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(MapController), nameof(MapController.LoadFinalStage))]
    internal static class FinalStageLifecyclePatch
    {
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Harmony Prefix")]
        private static void Prefix() => ModuleHost.Session.BeginStageLoad();
    }

    /// <summary>
    /// A peer can pass through character-select as fast as they want. Their game actually
    /// entering gameplay is a distinct local event, while the run can be seconds behind them.
    /// Only then is this peer eligible to spawn.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Il2Cpp.GameManager), nameof(Il2Cpp.GameManager.StartPlaying))]
    internal static class StagePlayingLifecyclePatch
    {
        /// <summary>
        /// Postfix, so this runs only after StartPlaying returns normally, once the local game has
        /// really entered play.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Harmony Postfix")]
        private static void Postfix() => ModuleHost.Session.ObserveLocalStagePlaying();
    }

    /// <summary>
    /// The run is owned by the host's <c>START_GAME</c> packet, not by whichever local UI fires
    /// <c>StartMap</c>. During join catch-up, or from a panel opened behind the lobby overlay,
    /// that call must become inert so it cannot change the shared run's challenge/seed.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Il2Cpp.MapSelectionUi), nameof(Il2Cpp.MapSelectionUi.StartMap))]
    internal static class LocalMapStartPatch
    {
        [HarmonyLib.HarmonyPrefix]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Harmony Prefix")]
        private static bool Prefix()
        {
            try
            {
                // Returning false from a Harmony prefix skips the original StartMap entirely.
                if (!ModuleHost.Session.LocalRunStartAllowed())
                {
                    Log.Info("[Session] Blocked a local StartMap - waiting for START_GAME from the server.");
                    return false;
                }
                // The start is recorded only once it is allowed, so a blocked attempt is never
                // seen as a local map start.
                ModuleHost.Session.ObserveLocalMapStart();
            }
            catch (System.Exception e)
            {
                // An exception here is logged and swallowed, so the original still runs rather
                // than leaving the UI stuck.
                Log.Error($"[Session] Local map-start prefix threw: {e}");
            }
            // Reached both on the allowed path and after an exception, so errors fall back to
            // vanilla behaviour.
            return true;
        }
    }
}
