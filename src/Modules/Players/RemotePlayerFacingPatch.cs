/*
 * After every PlayerRenderer.Update call, Harmony passes the renderer to
 * ModuleHost.PlayerSync.ApplyRemoteFacing.
 */
using HarmonyLib;
using Il2Cpp;

namespace Multibonk.Modules.Players;

[HarmonyPatch(typeof(PlayerRenderer), nameof(PlayerRenderer.Update))]
internal static class RemotePlayerFacingPatch
{
    /// <summary>
    /// As a postfix this runs after Update finishes, so its changes land after Update's own work.
    /// </summary>
    private static void Postfix(PlayerRenderer __instance) => ModuleHost.PlayerSync.ApplyRemoteFacing(__instance);
}
