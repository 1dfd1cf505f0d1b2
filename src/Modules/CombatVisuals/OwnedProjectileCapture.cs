/*
 * Harmony patches that wrap ProjectileBase.Set and WeaponAttack.SetAttack in an OwnedEffectCapture
 * scope. The scope is entered in the prefix with the weapon attack or player and closed in the
 * finalizer, whether or not the original method threw. A third patch reports every object taken
 * from the PoolManager to OwnedEffectCapture.Taken.
 */
using System;
using Il2CppAssets.Scripts.Actors.Player;
using Il2CppAssets.Scripts.Inventory__Items__Pickups.Weapons.Attacks;
using Il2CppAssets.Scripts.Inventory__Items__Pickups.Weapons.Projectiles;
using Il2CppAssets.Scripts.Objects.Pooling;
using UnityEngine;

namespace Multibonk.Modules.CombatVisuals;

[HarmonyLib.HarmonyPatch(
    typeof(Il2CppAssets.Scripts.Inventory__Items__Pickups.Weapons.Projectiles.ProjectileBase),
    nameof(ProjectileBase.Set)
)]
internal static class OwnedProjectileInitScopePatch
{
    static void Prefix(WeaponAttack weaponAttack, out OwnedEffectCapture.Scope __state) {
        __state = OwnedEffectCapture.Enter(weaponAttack, false);
    }
    /// <summary>
    /// Exit runs even when the original method fails, so scopes always pair up. Returning the
    /// exception unchanged makes Harmony rethrow it.
    /// </summary>
    static Exception Finalizer(Exception __exception, OwnedEffectCapture.Scope __state) {
        OwnedEffectCapture.Exit(__state, __exception);
        return __exception;
    }
}

[HarmonyLib.HarmonyPatch(
    typeof(Il2CppAssets.Scripts.Inventory__Items__Pickups.Weapons.Attacks.WeaponAttack),
    nameof(WeaponAttack.SetAttack)
)]
internal static class OwnedWeaponInitScopePatch
{
    static void Prefix(MyPlayer player, out OwnedEffectCapture.Scope __state) {
        __state = OwnedEffectCapture.Enter(player, false);
    }
    static Exception Finalizer(Exception __exception, OwnedEffectCapture.Scope __state) {
        OwnedEffectCapture.Exit(__state, __exception);
        return __exception;
    }
}

[HarmonyLib.HarmonyPatch(
    typeof(PoolManager),
    nameof(PoolManager.OnTakeFromPool)
)]
internal static class OwnedPoolTakePatch
{
    /// <summary>
    /// Runs after every pool take, inside or outside a scope.
    /// </summary>
    static void Postfix(GameObject obj) => OwnedEffectCapture.Taken(obj);
}
