/*
 * Declares the player-state packets (XP, damage, level, gold, health, death) and the Harmony
 * patches on game methods that route local events into ModuleHost.PlayerState. When a Harmony
 * prefix returns false, the game's own method is skipped. The XP, gold and death prefixes
 * therefore let PlayerState decide whether the native change happens. Damage and level postfixes
 * report values read after the game method has run. Four further prefixes block external damage,
 * movement and weapon ticking and use while the local player is downed or
 * DedicatedHostModule.IsAuthority is set.
 */
using HarmonyLib;
using Il2Cpp;
using Il2CppAssets.Scripts.Actors.Player;
using Il2CppInventory__Items__Pickups.Xp_and_Levels;
using Il2CppAssets.Scripts.Inventory__Items__Pickups;
using Multibonk.Modules.DedicatedHost;
using Multibonk.Modules.Session;
using Multibonk.Net;
using UnityEngine;

namespace Multibonk.Modules.PlayerState;

internal sealed class PlayerXpGainedPacket : IPacket
{
    private readonly ushort _playerId;
    private readonly int _amount;

    public byte Id => 9;

    public PlayerXpGainedPacket(ushort playerId, int amount)
    {
        _playerId = playerId;
        _amount = amount;
    }

    public void Write(NetWriter writer)
    {
        writer.WriteUShort(_playerId);
        writer.WriteInt(_amount);
    }
}

internal sealed class PlayerApplyDamagePacket : IPacket
{
    private readonly ushort _playerId;
    private readonly int _amount;

    public byte Id => 33;

    public PlayerApplyDamagePacket(ushort playerId, int amount)
    {
        _playerId = playerId;
        _amount = amount;
    }

    public void Write(NetWriter writer)
    {
        writer.WriteUShort(_playerId);
        writer.WriteInt(_amount);
    }
}

internal sealed class PlayerLevelUpPacket : IPacket
{
    private readonly ushort _playerId;
    private readonly int _level;

    public byte Id => 10;

    public PlayerLevelUpPacket(ushort playerId, int level)
    {
        _playerId = playerId;
        _level = level;
    }

    public void Write(NetWriter writer)
    {
        writer.WriteUShort(_playerId);
        writer.WriteInt(_level);
    }
}

/// <summary>
/// This gold report carries a float amount and the run world stamp. PlayerGoldGainedPacket below
/// carries only an int amount and no player id.
/// </summary>
internal sealed class ClientGoldGainedPacket : IPacket
{
    private readonly RunWorldStamp _world;
    private readonly float _amount;

    public byte Id => 6;

    public ClientGoldGainedPacket(RunWorldStamp world, float amount)
    {
        _world = world;
        _amount = amount;
    }

    public void Write(NetWriter writer)
    {
        writer.WriteInt(_world.Seed);
        writer.WriteInt(_world.Stage);
        writer.WriteBool(_world.FinalStage);
        writer.WriteFloat(_amount);
    }
}

internal sealed class PlayerGoldGainedPacket : IPacket
{
    private readonly int _amount;

    public byte Id => 22;

    public PlayerGoldGainedPacket(int amount) => _amount = amount;

    public void Write(NetWriter writer) => writer.WriteInt(_amount);
}

/// <summary>
/// Reports local health as current, max and damage taken. PlayerDamagePacket sends the same three
/// floats preceded by a player id.
/// </summary>
internal sealed class ClientHealthPacket : IPacket
{
    private readonly float _currentHealth;
    private readonly float _maxHealth;
    private readonly float _damage;

    public byte Id => 7;
    public ClientHealthPacket(float currentHealth, float maxHealth, float damage)
    {
        _currentHealth = currentHealth;
        _maxHealth = maxHealth;
        _damage = damage;
    }

    public void Write(NetWriter writer)
    {
        writer.WriteFloat(_currentHealth);
        writer.WriteFloat(_maxHealth);
        writer.WriteFloat(_damage);
    }
}

internal sealed class PlayerDamagePacket : IPacket
{
    private readonly ushort _playerId;
    private readonly float _currentHealth;
    private readonly float _maxHealth;
    private readonly float _damage;

    public byte Id => 20;
    public PlayerDamagePacket(ushort playerId, float currentHealth, float maxHealth, float damage)
    {
        _playerId = playerId;
        _currentHealth = currentHealth;
        _maxHealth = maxHealth;
        _damage = damage;
    }

    public void Write(NetWriter writer)
    {
        writer.WriteUShort(_playerId);
        writer.WriteFloat(_currentHealth);
        writer.WriteFloat(_maxHealth);
        writer.WriteFloat(_damage);
    }
}

/// <summary>
/// The payload is empty, so the Id byte alone signals the death.
/// </summary>
internal sealed class ClientPlayerDiedPacket : IPacket
{
    public byte Id => 10;
    public void Write(NetWriter writer) { }
}

internal sealed class PlayerDeathPacket : IPacket
{
    private readonly ushort _playerId;
    private readonly Vector3 _position;

    public byte Id => 21;

    public PlayerDeathPacket(ushort playerId, Vector3 position)
    {
        _playerId = playerId;
        _position = position;
    }

    public void Write(NetWriter writer)
    {
        writer.WriteUShort(_playerId);
        writer.WriteFloat(_position.x);
        writer.WriteFloat(_position.y);
        writer.WriteFloat(_position.z);
    }
}

[HarmonyPatch(typeof(PlayerXp), nameof(PlayerXp.AddXp), new[] { typeof(int) })]
internal static class PlayerXpPatch
{
    // Returning false skips the native AddXp. InterceptXpGain receives the raw int amount and
    // decides whether the game applies it.
    private static bool Prefix(PlayerXp __instance, int amount)
        => ModuleHost.PlayerState.InterceptXpGain(__instance, amount);
}

[HarmonyPatch(typeof(MyPlayer), nameof(MyPlayer.OnLevelUp))]
internal static class PlayerLevelPatch
{
    private static void Postfix(MyPlayer __instance)
    {
        // The null-conditional check covers a missing player or inventory. Because this runs as a
        // postfix, the level it reads is the one after OnLevelUp has run.
        if (__instance?.inventory is not null)
            ModuleHost.PlayerState.ObserveLocalLevel(__instance.inventory.GetCharacterLevel());
    }
}

[HarmonyPatch(typeof(Il2Cpp.PlayerInventory), nameof(Il2Cpp.PlayerInventory.ChangeGold), new[] { typeof(int) })]
internal static class PlayerGoldPatch
{
    // Same pattern as the XP prefix: InterceptGoldChange decides whether the native ChangeGold
    // runs with this amount.
    private static bool Prefix(Il2Cpp.PlayerInventory __instance, int amount)
        => ModuleHost.PlayerState.InterceptGoldChange(__instance, amount);
}

[HarmonyPatch(typeof(PlayerHealth), nameof(PlayerHealth.DamagePlayer))]
internal static class PlayerDamagePatch
{
    /// <summary>
    /// __state carries hp from before the call to the postfix. On an authority the native
    /// DamagePlayer is skipped, but Harmony still runs the postfix, which then sees unchanged hp.
    /// </summary>
    private static bool Prefix(PlayerHealth __instance, ref float __state)
    {
        __state = __instance.hp;
        return !DedicatedHostModule.IsAuthority;
    }

    private static void Postfix(PlayerHealth __instance, float __state)
        => ModuleHost.PlayerState.ObserveLocalDamage(__instance.hp, __instance.maxHp, __state - __instance.hp);
}

[HarmonyPatch(typeof(PlayerHealth), nameof(PlayerHealth.PlayerDied))]
internal static class PlayerDiedPatch
{
    /// <summary>
    /// Native death runs only when AllowNativeDeath is true and InterceptLocalDeath returns false.
    /// Because &amp;&amp; short-circuits, InterceptLocalDeath is not called at all when
    /// AllowNativeDeath is false.
    /// </summary>
    private static bool Prefix(PlayerHealth __instance)
        => ModuleHost.PlayerState.AllowNativeDeath && !ModuleHost.PlayerState.InterceptLocalDeath(__instance);

    /// <summary>
    /// This postfix runs whether or not the prefix let the native PlayerDied execute.
    /// </summary>
    private static void Postfix()
        => ModuleHost.PlayerState.ObserveLocalDeath();
}

[HarmonyPatch(typeof(PlayerHealth), nameof(PlayerHealth.DamagePlayerExternal))]
internal static class DownedPlayerExternalDamagePatch
{
    /// <summary>
    /// The predicate is shared by the four downed patches: the native method runs only when the
    /// local player is not downed and this instance is not the authority.
    /// </summary>
    private static bool Prefix()
        => !PlayerStateSyncModule.LocalIsDowned && !DedicatedHostModule.IsAuthority;
}

[HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.MovementTick))]
internal static class DownedPlayerMovementPatch
{
    private static bool Prefix()
        => !PlayerStateSyncModule.LocalIsDowned && !DedicatedHostModule.IsAuthority;
}

[HarmonyPatch(typeof(Il2CppAssets.Scripts.Inventory__Items__Pickups.Weapons.WeaponInventory), nameof(Il2CppAssets.Scripts.Inventory__Items__Pickups.Weapons.WeaponInventory.Tick))]
internal static class DownedPlayerWeaponTickPatch
{
    private static bool Prefix()
        => !PlayerStateSyncModule.LocalIsDowned && !DedicatedHostModule.IsAuthority;
}

[HarmonyPatch(typeof(Il2CppAssets.Scripts.Inventory__Items__Pickups.Weapons.WeaponBase), nameof(Il2CppAssets.Scripts.Inventory__Items__Pickups.Weapons.WeaponBase.Use))]
internal static class DownedPlayerWeaponUsePatch
{
    private static bool Prefix()
        => !PlayerStateSyncModule.LocalIsDowned && !DedicatedHostModule.IsAuthority;
}
