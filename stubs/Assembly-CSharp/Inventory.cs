// Stand-in for the game's player inventory: xp and levels, gold, health, stats, movement and weapons.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppAssets.Scripts.Actors.Enemies;
using Il2CppAssets.Scripts.Actors.Player;
using Il2CppAssets.Scripts.Inventory.Stats;
using Il2CppAssets.Scripts.Inventory__Items__Pickups.Weapons;
using Il2CppAssets.Scripts.Menu.Shop;
using Il2CppAssets.Scripts.Player.Movement;
using Il2CppInventory__Items__Pickups;
using Il2CppInventory__Items__Pickups.Xp_and_Levels;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Il2Cpp
{
    /// <summary>What the local player owns: xp, gold, health, stats and weapons.</summary>
    public class PlayerInventory : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public static Action<PlayerInventory, int> A_GoldChange;

        public PlayerXp playerXp = new PlayerXp();
        public PlayerHealth playerHealth = new PlayerHealth();
        public PlayerStatsNew playerStats = new PlayerStatsNew();
        public WeaponInventory weaponInventory = new WeaponInventory();
        public Il2CppAssets.Scripts.Inventory__Items__Pickups.Items.ItemInventory itemInventory = new Il2CppAssets.Scripts.Inventory__Items__Pickups.Items.ItemInventory();
        public float gold;
        public int goldInt;
        /// <summary>XP picked up and not yet counted.</summary>
        public int pendingXp;

        public void AddXp(int amount) => playerXp.AddXp(amount);

        public int GetCharacterLevel() => playerXp.level;

        /// <summary>Adds (or, negative, spends) gold, scaled by the gold multiplier when gained.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ChangeGold(int amount)
        {
            gold = Math.Max(0f, gold + (amount > 0 ? amount * playerStats.GetStat(EStat.PerkGoldMultiplier) : amount));
            goldInt = (int)Math.Floor(gold);
            A_GoldChange?.Invoke(this, amount);
        }
    }

    /// <summary>Moves the player by the input it is given each frame.</summary>
    public class PlayerMovement : MonoBehaviour
    {
        public float speed = 6f;
        private InputState _input;

        private void Update() => SetBetterInput(default);

        private void FixedUpdate()
        {
            if (!Il2CppAssets.Scripts.Utility.MyTime.paused) MovementTick();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetBetterInput(InputState input) => _input = input;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MovementTick() => transform.position += _input.move * speed * Time.deltaTime;
    }
}

namespace Il2CppAssets.Scripts.Player.Movement
{
    /// <summary>One frame of the player's input.</summary>
    public struct InputState
    {
        public Vector3 move;
    }
}

namespace Il2CppInventory__Items__Pickups.Xp_and_Levels
{
    /// <summary>Experience: whole points, the fraction carried over, and the level they reach.</summary>
    public class PlayerXp
    {
        public static Action<PlayerXp, int> A_XpAdded;
        public static Action<int> A_LevelUp;
        public static float maxXpMultiplier = 10f;

        public int xp;
        public int level = 1;
        public float leftOverXp;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddXp(int amount)
        {
            float exact = leftOverXp + amount * Mathf.Clamp(PlayerStats.GetStat(EStat.PerkXpMultiplier), 0f, maxXpMultiplier);
            int whole = (int)MathF.Floor(exact);
            leftOverXp = exact - whole;
            xp += whole;
            A_XpAdded?.Invoke(this, whole);
            for (int reached = XpUtility.XpToLevel(xp); level < reached;)
                A_LevelUp?.Invoke(++level);
        }
    }
}

namespace Il2CppInventory__Items__Pickups
{
    public static class XpUtility
    {
        /// <summary>Level L starts at 5·L·(L−1) xp: 0, 10, 30, 60, ...</summary>
        public static int XpToLevel(int xp)
        {
            int level = 1;
            while (5L * (level + 1) * level <= xp) level++;
            return level;
        }
    }
}

namespace Il2CppAssets.Scripts.Menu.Shop
{
    public enum EStat { MaxHealth, ExperienceMultiplier, PerkXpMultiplier, PerkGoldMultiplier, EXPERIENCE, MONEY }
}

namespace Il2CppAssets.Scripts.Inventory.Stats
{
    /// <summary>The local player's stats.</summary>
    public static class PlayerStats
    {
        public static float GetStat(EStat stat) => MyPlayer.Instance != null ? MyPlayer.Instance.inventory.playerStats.GetStat(stat) : PlayerStatsNew.Default(stat);
    }

    public class PlayerStatsNew
    {
        public readonly Il2CppSystem.Collections.Generic.Dictionary<EStat, float> stats = new Il2CppSystem.Collections.Generic.Dictionary<EStat, float>();

        public float GetStat(EStat stat) => stats.TryGetValue(stat, out var value) ? value : Default(stat);

        internal static float Default(EStat stat) => stat == EStat.MaxHealth ? 100f : stat is EStat.EXPERIENCE or EStat.MONEY ? 0f : 1f;
    }
}

namespace Il2CppAssets.Scripts.Actors.Player
{
    /// <summary>The local player's health: damage lowers it and the player dies at 0.</summary>
    public class PlayerHealth
    {
        /// <summary>No player's max health goes above this.</summary>
        public static float maxMaxHp = 1000f;
        public float hp = 100f;
        public float maxHp = 100f;
        public bool dead;

        /// <summary>A hit from an enemy.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(Enemy enemy, float damage)
        {
            if (dead) return;
            hp = Math.Max(0f, hp - damage);
            if (hp <= 0f) PlayerDied();
        }

        /// <summary>A hit from anything else.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayerExternal(float damage, float knockback, Vector3 direction, bool ignoreArmor, string source,
            Il2Cpp.DcFlags flags = Il2Cpp.DcFlags.None, Il2Cpp.EDamageEffect effect = Il2Cpp.EDamageEffect.None, Enemy enemy = null)
            => DamagePlayer(enemy, damage);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayerDied()
        {
            dead = true;
            Il2Cpp.GameManager.Instance?.OnDied();
        }

        public void Heal(float amount, bool showText)
        {
            dead = false;
            hp = Math.Min(maxHp, hp + amount);
        }
    }
}
