/*
 * Tracks, per thread, whether the current call belongs to the local player, and collects the game
 * objects reported through Taken inside such calls. Harmony prefixes call Enter on selected item,
 * inventory, projectile and attack methods, and finalizers call Exit with any exception. While a
 * scope is allowed, Taken records up to 64 distinct objects. When the outermost scope exits
 * without error, each recorded object goes to CaptureDetached and the list is cleared. OnEnemyDied
 * scopes raise a shared-death depth, which keeps nested scopes allowed while an enemy network
 * mutation is being applied.
 */
using System.Reflection;
using Il2Cpp;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppAssets.Scripts.Actors.Player;
using Il2CppAssets.Scripts.Inventory__Items__Pickups.Items;
using Il2CppAssets.Scripts.Inventory__Items__Pickups.Items.ItemImplementations;
using Il2CppAssets.Scripts.Inventory__Items__Pickups.Weapons;
using Il2CppAssets.Scripts.Inventory__Items__Pickups.Weapons.Attacks;
using Il2CppAssets.Scripts.Inventory__Items__Pickups.Weapons.Projectiles;
using Multibonk.Modules.Enemies;
using Multibonk.Net;
using HarmonyLib;
using Il2CppAssets.Scripts.Game.Combat.ConstantAttacks;
using UnityEngine;

namespace Multibonk.Modules.CombatVisuals;

/// <summary>Authorizes destroy-only cleanup captures, including native finalizers invoked during managed destruction.</summary>
internal static class OwnedEffectCapture
{
    /// <summary>
    /// Hold the nesting depth and the current allowed flag; since they are thread-static, each
    /// thread keeps its own, and an Enter needs its Exit on the same thread.
    /// </summary>
    [ThreadStatic] private static int _depth; [ThreadStatic] private static bool _allowed;
    [ThreadStatic] private static List<GameObject>? _taken;
    // Sanctioned kill/collectible all-clear scopes must run even while another peer consumes a reliable mutation. Callers
    // must keep any network request ownership separate so this does not create remote-authority feedback.
    [ThreadStatic] private static int _sharedDeathDepth;
    /// <summary>
    /// Saves the enclosing state, which Exit restores so a nested scope cannot leave its own flag
    /// behind.
    /// </summary>
    internal sealed class Scope { internal bool Previous; internal int PreviousSharedDeathDepth; }
    /// <summary>
    /// Always increments _depth, even when the scope is not allowed, so every Enter must be paired
    /// with an Exit. A scope is allowed only with a session, an owned instance and local gameplay
    /// ready, plus either no enemy network mutation in progress or an enclosing shared-death scope.
    /// An owned OnEnemyDied during a mutation raises the shared depth, so a Tick nested inside it
    /// is allowed too.
    /// </summary>
    internal static Scope Enter(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase instance, bool sharedDeath=false)
    {
        var scope = new Scope {Previous=_allowed, PreviousSharedDeathDepth=_sharedDeathDepth}; _depth++;
        var local = Net.Net.InSession && ModuleHost.Session.LocalGameplayReady && IsOwned(instance);
        // Only owned instances raise the shared depth, and Exit restores the saved value rather
        // than decrementing it.
        if (sharedDeath && local) _sharedDeathDepth++;
        _allowed = Net.Net.InSession && (!EnemySyncModule.ApplyingNetworkMutation || _sharedDeathDepth>0) && local;
        return scope;
    }
    /// <summary>
    /// Tries each type in turn: the player itself, its item inventory, an item inside that
    /// inventory, a weapon attack or projectile from the player, or a constant attack whose weapon
    /// sits in the player's weapon inventory. Inventory matches compare native pointers, and
    /// anything else returns false.
    /// </summary>
    private static bool IsOwned(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase instance)
    {
        var player = MyPlayer.Instance;
        if (player == null || instance == null) return false;
        var cast = instance.TryCast<MyPlayer>();
        if (cast != null) return cast == player;
        var itemInventory = instance.TryCast<ItemInventory>();
        if (itemInventory != null) return itemInventory.Pointer == player.inventory?.itemInventory?.Pointer;
        var item = instance.TryCast<ItemBase>();
        if (item != null)
        {
            var inventory = player.inventory?.itemInventory?.items;
            if (inventory == null) return false;
            foreach (var candidate in inventory.Values) if (candidate != null && candidate.Pointer == item.Pointer) return true;
            return false;
        }
        var attack = instance.TryCast<WeaponAttack>();
        if (attack != null) return attack.player == player;
        var projectile = instance.TryCast<ProjectileBase>();
        if (projectile != null) return projectile.weaponAttack != null && projectile.weaponAttack.player == player;
        // Any instance that matched no earlier cast ends up here, and a null cast gives false.
        var constant = instance.TryCast<ConstantAttack>();
        var weapons = player.inventory?.weaponInventory?.weapons;
        if (constant?.weaponBase == null || weapons == null) return false;
        foreach (var weapon in weapons.Values) if (weapon != null && weapon.Pointer == constant.weaponBase.Pointer) return true;
        return false;
    }
    /// <summary>
    /// Calls ForgetDetached for every object, allowed or not. Recording then needs an allowed
    /// scope, skips duplicates by a linear scan and stops at 64 objects.
    /// </summary>
    internal static void Taken(GameObject? obj)
    {
        CombatVisualSyncModule.Active?.ForgetDetached(obj);
        if (!_allowed || obj == null || (_taken?.Count ?? 0) >= 64) return;
        _taken ??= new(); foreach (var o in _taken) if (o == obj) return; _taken.Add(obj);
    }
    /// <summary>
    /// Ignores a null scope. Inner exits only restore state; the outermost exit forwards the
    /// recorded objects unless an error occurred, and clears the list and the flag in either case.
    /// </summary>
    internal static void Exit(Scope? state, Exception? error)
    {
        if (state == null) return;
        _allowed=state.Previous;
        _sharedDeathDepth=state.PreviousSharedDeathDepth;
        // Clamps the depth at zero so an extra Exit cannot drive it negative.
        _depth=Math.Max(0,_depth-1); if (_depth!=0) return;
        try { if (error==null && _taken!=null) foreach (var o in _taken) CombatVisualSyncModule.Active?.CaptureDetached(o); }
        finally { _taken?.Clear(); _allowed=false; }
    }
    /// <summary>
    /// Resets the calling thread's state only.
    /// </summary>
    internal static void Clear() { _taken?.Clear(); _depth=0; _sharedDeathDepth=0; _allowed=false; }
}

/// <summary>All concrete all-clear implementations, not just the abstract base.</summary>
[HarmonyPatch]
internal static class OwnedItemDeathScopePatch
{
    /// <summary>
    /// Scans the assembly holding ItemBase for concrete subclasses and yields each non-abstract
    /// OnEnemyDied declared on the subclass itself, so every override is patched separately.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        var baseType = typeof(ItemBase);
        foreach (var type in baseType.Assembly.GetTypes())
        {
            if (type.IsAbstract || !baseType.IsAssignableFrom(type)) continue;
            foreach (var method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (method.Name=="OnEnemyDied" && !method.IsAbstract) yield return method;
        }
    }
    /// <summary>
    /// Passes sharedDeath as true, so this scope can stay allowed during an enemy network mutation.
    /// </summary>
    private static void Prefix(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase __instance, out OwnedEffectCapture.Scope __state){ __state=OwnedEffectCapture.Enter(__instance,true); }
    /// <summary>
    /// Returns the exception unchanged so the game still sees it, while Exit receives it and skips
    /// the capture.
    /// </summary>
    private static Exception? Finalizer(Exception __exception, OwnedEffectCapture.Scope __state){ OwnedEffectCapture.Exit(__state,__exception); return __exception; }
}

/// <summary>
/// This scope gets no shared death, so during an enemy network mutation it is allowed only when
/// nested inside an owned OnEnemyDied scope.
/// </summary>
[HarmonyPatch(typeof(ItemElectricPlug), "OnPlayerHit")]
internal static class OwnedElectricPlugHitScopePatch
{
    private static void Prefix(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase __instance, out OwnedEffectCapture.Scope __state){ __state=OwnedEffectCapture.Enter(__instance); }
    private static Exception? Finalizer(Exception __exception, OwnedEffectCapture.Scope __state){ OwnedEffectCapture.Exit(__state,__exception); return __exception; }
}

[HarmonyPatch]
internal static class OwnedEffectNativeScopePatch
{
    /// <summary>
    /// Looks up methods by name and skips any name a type lacks, rather than failing the patch.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (var name in new[]{"Tick","PreAttack","PostDamage","OnLateFixedUpdate"})
        { var m=AccessTools.Method(typeof(ItemInventory),name); if (m!=null) yield return m; }
        foreach (var name in new[]{"Update","FixedUpdate","ProjectileDone"})
        { var m=AccessTools.Method(typeof(ProjectileBase),name); if (m!=null) yield return m; }
        foreach (var name in new[]{"ProjectileHit","ProjectileDone","FixedUpdate","Update"})
        { var m=AccessTools.Method(typeof(WeaponAttack),name); if (m!=null) yield return m; }
        foreach (var name in new[]{"Update","FixedUpdate"})
        { var m=AccessTools.Method(typeof(LaserBeamAttack),name); if (m!=null) yield return m; }
    }
    private static void Prefix(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase __instance, out OwnedEffectCapture.Scope __state){ __state=OwnedEffectCapture.Enter(__instance); }
    private static Exception? Finalizer(Exception __exception, OwnedEffectCapture.Scope __state){ OwnedEffectCapture.Exit(__state,__exception); return __exception; }
}
