/*
 * Drives scripted test movement for the local player when the game is started with
 * -multibonk-bots. Move stores a horizontal direction and a deadline in Stopwatch ticks, and Stop
 * clears both. Harmony prefixes on PlayerMovement input and movement ticks pass each call to
 * BotMovementControl. ObserveNavigation probes ground and obstacles in 16 directions around the
 * player. With the flag set, both save folders point to a BotSaves directory beside the game data
 * folder.
 */
using HarmonyLib;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Il2Cpp;
using Il2CppAssets.Scripts.Data;
using Il2CppAssets.Scripts.Data.Characters;
using Il2CppAssets.Scripts.Player;
using Il2CppAssets.Scripts.Player.Movement;
using Il2CppAssets.Scripts.Systems.AI;
using Il2CppAssets.Scripts.Systems.Bounty;
using Il2CppAssets.Scripts.Systems.Camera;
using Il2CppAssets.Scripts.Systems.Factory;
using Il2CppAssets.Scripts.Systems.GameState;
using Il2CppAssets.Scripts.Systems.Instances;
using Il2CppAssets.Scripts.Systems.Steam.Core;
using Il2CppAssets.Scripts.UI.Panels;
using Il2CppAssets.Scripts.Utils;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Multibonk.Modules.Control;

static partial class BotMovementControl
{
    /// <summary>
    /// Read once at type initialization; every entry point below checks it.
    /// </summary>
    internal static readonly bool Enabled = Environment.GetCommandLineArgs().Any(a => a == "-multibonk-bots");
    static Vector3 direction;
    static long expires;
    static long inputCalls;
    static long movementTicks;
    static long appliedInputs;
    /// <summary>
    /// An expires of 0 means no command, so active is false after Stop.
    /// </summary>
    internal static object Diagnostics => new { Enabled, inputCalls, movementTicks, appliedInputs, active = expires != 0 && Stopwatch.GetTimestamp() < expires };
    internal static object? ObserveNavigation()
    {
        var gm = GameManager.Instance; var player = gm?.GetPlayerMovement();
        // Returns null instead of throwing when bots are off or no player exists.
        if (!Enabled || !ModuleHost.Session.LocalGameplayReady || player == null) return null;
        var origin = player.transform.position;
        // Starts 3 units above the player and casts 12 down, so it finds ground up to 9 units
        // below; centerHit is the reference height.
        var ground = Physics.Raycast(origin + Vector3.up * 3, Vector3.down, out var centerHit, 12, gm.whatIsGround, QueryTriggerInteraction.Ignore);
        var samples = new List<object>();
        for (var i = 0; i < 16; i++)
        {
            // Steps of 22.5 degrees; for example, i = 4 gives d = (0, 0, 1).
            var a = i * MathF.PI * 2 / 16; var d = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
            var blocked = Physics.SphereCast(origin + Vector3.up, .4f, d, out var block, 6, gm.whatIsGroundAndObjects, QueryTriggerInteraction.Ignore);
            var clear = ground; var drop = 0f;
            foreach (var forward in new[] { 1f, 3f, 6f })
            {
                // A miss at any of the 1, 3 or 6 unit probes, or no centre ground, marks the
                // direction unclear.
                if (!Physics.Raycast(origin + d * forward + Vector3.up * 3, Vector3.down, out var hit, 12, gm.whatIsGround, QueryTriggerInteraction.Ignore) || !ground) { clear = false; continue; }
                var delta = MathF.Abs(hit.point.y - centerHit.point.y); drop = MathF.Max(drop, delta);
                // A normal y below .6 is a slope steeper than about 53 degrees; a height change
                // over 1.5 also counts as not clear.
                if (hit.normal.y < .6f || delta > 1.5f) clear = false;
            }
            // Only steep hits within 4.5 count as blocked; distance is 6 when nothing was hit.
            samples.Add(new { x = d.x, z = d.z, clear, drop, blocked = blocked && block.normal.y < .6f && block.distance < 4.5f, distance = blocked ? block.distance : 6f });
        }
        return new { ground, samples };
    }
    internal static string Move(float x, float z, float duration)
    {
        if (!Enabled) throw new InvalidOperationException("Start with -multibonk-bots to enable test input");
        if (!float.IsFinite(x) || !float.IsFinite(z) || !float.IsFinite(duration) || duration <= 0 || duration > 1) throw new ArgumentException("Finite direction and duration in (0,1] required");
        // Example: (3, 4) clamps to (0.6, 0, 0.8), and a duration of .5 sets the deadline half a
        // second of ticks ahead.
        direction = Vector3.ClampMagnitude(new(x, 0, z), 1); expires = Stopwatch.GetTimestamp() + (long)(duration * Stopwatch.Frequency); return "{\"accepted\":true}";
    }
    internal static string Stop() { expires = 0; direction = Vector3.zero; return "{\"stopped\":true}"; }
}

[HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.SetBetterInput))]
static class BotMovementInputPatch
{
    /// <summary>
    /// __0 is passed by ref, so Apply can change the input before the original method reads it.
    /// </summary>
    static void Prefix(PlayerMovement __instance, ref InputState __0) => BotMovementControl.Apply(__instance, ref __0);
}

[HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.MovementTick))]
static class BotMotorInputPatch
{
    static void Prefix(PlayerMovement __instance) => BotMovementControl.BeforeMovement(__instance);
}

[HarmonyPatch(typeof(SaveManager), nameof(SaveManager.GetCloudFolder))]
static class BotCloudSavePathPatch
{
    static bool Prefix(ref string __result)
    {
        if (!BotMovementControl.Enabled) return true;
        // Creates the folder first, then returns false to skip the original method.
        __result = Path.Combine(Path.GetDirectoryName(Application.dataPath)!, "BotSaves", "CloudDir"); Directory.CreateDirectory(__result); return false;
    }
}
[HarmonyPatch(typeof(SaveManager), nameof(SaveManager.GetLocalFolder))]
static class BotLocalSavePathPatch
{
    static bool Prefix(ref string __result)
    {
        if (!BotMovementControl.Enabled) return true;
        // Same redirection as the cloud folder, using LocalDir.
        __result = Path.Combine(Path.GetDirectoryName(Application.dataPath)!, "BotSaves", "LocalDir"); Directory.CreateDirectory(__result); return false;
    }
}
