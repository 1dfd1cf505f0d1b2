/*
 * Defines the outgoing enemy packets, each writing fixed fields in a fixed order under its own id,
 * plus helpers for shared damage credit and per-frame hit deduplication. Death, health and damage
 * packets send the enemy id as a decimal string, while spawn, despawn and transform packets send
 * it as an int. Harmony prefixes stop the game's own kill, quest, critical and damage stat
 * tracking while this process is the dedicated authority. One postfix hands each native damage
 * event to EnemySync.ShareNativeDamage. SharedDamageCredit and SharedDamageSequence keep shared
 * damage sequence numbers positive and accept them only in strictly rising order.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using HarmonyLib;
using Il2Cpp;
using Il2CppAssets.Scripts.Actors;
using Il2CppAssets.Scripts.Actors.Enemies;
using Il2CppAssets.Scripts.Actors.Player;
using Il2CppAssets.Scripts.Game.Spawning;
using Il2CppAssets.Scripts.Game.Spawning.New;
using Il2CppAssets.Scripts.Inventory__Items__Pickups;
using Il2CppAssets.Scripts.Managers;
using Il2CppAssets.Scripts.Saves___Serialization.Progression.Stats;
using Multibonk.Net;
using UnityEngine;

namespace Multibonk.Modules.Enemies
{
    internal sealed class EnemyDespawnPacket : IPacket
    {
        private readonly int _enemyId;
        public byte Id => 53;
        public EnemyDespawnPacket(int enemyId) { _enemyId = enemyId; }
        public void Write(NetWriter writer) => writer.WriteInt(_enemyId);
    }

internal sealed class EnemyTransformBatchPacket : IPacket
    {
        /// <summary>
        /// The batch keeps the caller's list and reads it only in Write, so the range from _start
        /// for _count entries must stay valid and unchanged until the packet is written.
        /// </summary>
        private readonly IReadOnlyList<Entry> _entries;
        private readonly int _start;
        private readonly int _count;

        public byte Id => 32;
        public EnemyTransformBatchPacket(IReadOnlyList<Entry> entries, int start, int count)
        { _entries = entries; _start = start; _count = count; }

        public void Write(NetWriter writer)
        {
            // The count goes first, then five values per entry: id, x, y, z and yaw. With start
            // 100 and count 50, entries 100 through 149 are written.
            writer.WriteInt(_count);
            for (int i = 0; i < _count; i++)
            {
                Entry e = _entries[_start + i];
                writer.WriteInt(e.EnemyId);
                writer.WriteFloat(e.Position.x);
                writer.WriteFloat(e.Position.y);
                writer.WriteFloat(e.Position.z);
                writer.WriteFloat(e.Yaw);
            }
        }

        public readonly struct Entry
        {
            public readonly int EnemyId;
            public readonly Vector3 Position;
            public readonly float Yaw;
            public Entry(int enemyId, Vector3 position, float yaw)
            { EnemyId = enemyId; Position = position; Yaw = yaw; }
        }
    }

    internal sealed class EnemySpawnPacket : IPacket
    {
        private readonly int _enemyId;
        private readonly int _enemyType;
        private readonly Vector3 _position;
        private readonly int _level;
        private readonly bool _isBoss;
        private readonly int _flag;

        public byte Id => 15;

        public EnemySpawnPacket(int enemyId, int enemyType, Vector3 position, int level, bool isBoss, int flag)
        {
            _enemyId = enemyId;
            _enemyType = enemyType;
            _position = position;
            _level = level;
            _isBoss = isBoss;
            _flag = flag;
        }

        /// <summary>
        /// Wire order is id, type, position x/y/z, level, boss bool, flag; a reader must match it
        /// exactly.
        /// </summary>
        public void Write(NetWriter writer)
        {
            writer.WriteInt(_enemyId);
            writer.WriteInt(_enemyType);
            writer.WriteFloat(_position.x);
            writer.WriteFloat(_position.y);
            writer.WriteFloat(_position.z);
            writer.WriteInt(_level);
            writer.WriteBool(_isBoss);
            writer.WriteInt(_flag);
        }
    }

    internal sealed class EnemyDeathPacket : IPacket
    {
        private readonly string _enemyId;
        private readonly DeathCredit _credit;

        public byte Id => 13;

        public EnemyDeathPacket(int enemyId, DeathCredit credit)
        {
            _enemyId = enemyId.ToString();
            _credit = credit;
        }

        public void Write(NetWriter writer)
        {
            writer.WriteString(_enemyId);
            // The credit writes its own fields after the id, so that part of the format is set by
            // DeathCredit.Write.
            _credit.Write(writer);
        }
    }
internal sealed class SharedDamageCreditPacket : IPacket
    {
        private readonly SharedDamageCredit _credit;
        public byte Id => 52;
        public SharedDamageCreditPacket(SharedDamageCredit credit) { _credit = credit; }
        /// <summary>
        /// SharedDamageCredit.Write throws when the sequence is not positive or the hit is null, so
        /// a bad credit fails when the packet is written.
        /// </summary>
        public void Write(NetWriter writer) => _credit.Write(writer);
    }

internal sealed class EnemyHealthUpdatePacket : IPacket
    {
        private readonly string _enemyId;
        private readonly float _currentHealth;
        private readonly float _maxHealth;

        public byte Id => 14;

        public EnemyHealthUpdatePacket(int enemyId, float currentHealth, float maxHealth)
        {
            _enemyId = enemyId.ToString();
            _currentHealth = currentHealth;
            _maxHealth = maxHealth;
        }

        public void Write(NetWriter writer)
        {
            writer.WriteString(_enemyId);
            writer.WriteFloat(_currentHealth);
            writer.WriteFloat(_maxHealth);
        }
    }

    internal sealed class EnemyDamageRequestPacket : IPacket
    {
        private readonly string _enemyId;
        private readonly float _amount;
        private readonly bool _crit;
        private readonly int _element;
        private readonly int _damageEffect;
        private readonly float _procCoefficient;
        private readonly DamageDetails _details;

        public byte Id => 12;

        public EnemyDamageRequestPacket(int enemyId, float amount, bool crit, int element, int damageEffect, float procCoefficient, DamageDetails details)
        {
            _enemyId = enemyId.ToString();
            _amount = amount;
            _crit = crit;
            _element = element;
            _damageEffect = damageEffect;
            _procCoefficient = procCoefficient;
            _details = details;
        }

        public void Write(NetWriter writer)
        {
            writer.WriteString(_enemyId);
            writer.WriteFloat(_amount);
            writer.WriteBool(_crit);
            writer.WriteInt(_element);
            writer.WriteInt(_damageEffect);
            writer.WriteFloat(_procCoefficient);
            // The damage details come last, written in their own format.
            _details.Write(writer);
        }
    }

    public sealed class PerFrameHitDedup
    {
        /// <summary>
        /// The key pairs target and hit pointer, so the same hit on two targets, or two hits on one
        /// target, both count as new.
        /// </summary>
        private readonly HashSet<(int targetKey, IntPtr hitPointer)> _seen =
            new HashSet<(int targetKey, IntPtr hitPointer)>();

        /// <summary>
        /// HashSet.Add returns false for a pair already present. The first call for a pair
        /// therefore returns false, and every later call returns true until Clear.
        /// </summary>
        public bool IsDuplicate(int targetKey, IntPtr hitPointer) => !_seen.Add((targetKey, hitPointer));
        public void Clear() => _seen.Clear();
    }


    /// <summary>
    /// A Harmony prefix that returns false skips the original method, so TrackStats.OnEnemyDied
    /// does not run on the dedicated authority and runs as usual everywhere else. The next three
    /// patches do the same for their methods.
    /// </summary>
    [HarmonyPatch(typeof(TrackStats), "OnEnemyDied")]
    internal static class SharedKillAuthorityPatch
    {
        private static bool Prefix() => !Multibonk.Modules.DedicatedHost.DedicatedHostModule.IsAuthority;
    }

    [HarmonyPatch(typeof(Il2CppAssets.Scripts.Saves___Serialization.Progression.Achievements.AchievementTracker), "OnEnemyDied")]
    internal static class SharedQuestAuthorityPatch
    {
        private static bool Prefix() => !Multibonk.Modules.DedicatedHost.DedicatedHostModule.IsAuthority;
    }

    [HarmonyPatch(typeof(TrackStats), "OnEnemyDamage")]
    internal static class SharedCriticalQuestAuthorityPatch
    {
        private static bool Prefix() => !Multibonk.Modules.DedicatedHost.DedicatedHostModule.IsAuthority;
    }

    [HarmonyPatch(typeof(RunStats), "OnEnemyDamaged")]
    internal static class SharedDamageAuthorityPatch
    {
        private static bool Prefix() => !Multibonk.Modules.DedicatedHost.DedicatedHostModule.IsAuthority;
        /// <summary>
        /// Harmony runs the postfix even when the prefix skipped the original, so the damage
        /// container (the method's second argument) is passed on either way.
        /// </summary>
        private static void Postfix(DamageContainer __1) => ModuleHost.EnemySync.ShareNativeDamage(__1);
    }

    public sealed class SharedDamageCredit
    {
        /// <summary>
        /// Must be positive on both write and read; zero or a negative value throws
        /// ArgumentException.
        /// </summary>
        public int Sequence;
        public DeathCredit Hit = new DeathCredit();
        public void Write(NetWriter writer)
        {
            if (Sequence <= 0 || Hit == null) throw new ArgumentException("Invalid shared damage sequence");
            writer.WriteInt(Sequence);
            Hit.Write(writer);
        }
        public static SharedDamageCredit Read(NetReader reader)
        {
            // The sequence is checked only after the whole credit, hit included, has been read.
            var credit = new SharedDamageCredit { Sequence = reader.ReadInt(), Hit = DeathCredit.Read(reader) };
            if (credit.Sequence <= 0) throw new ArgumentException("Invalid shared damage sequence");
            return credit;
        }
    }

    public sealed class SharedDamageSequence
    {
        /// <summary>
        /// Highest sequence accepted so far; 0 after construction or Reset.
        /// </summary>
        public int LastAccepted { get; private set; }
        /// <summary>
        /// Accepts only numbers above the last one, and gaps are allowed. After 5, calls with 5 and
        /// 4 return false, while 7 returns true and becomes the new floor. A non-positive number
        /// throws rather than returning false.
        /// </summary>
        public bool TryAccept(int sequence)
        {
            if (sequence <= 0) throw new ArgumentException("Invalid shared damage sequence");
            if (sequence <= LastAccepted) return false;
            LastAccepted = sequence;
            return true;
        }
        public void Reset() => LastAccepted = 0;
    }
}

namespace Multibonk.Modules.Enemies
{
    /// <summary>Wire ids of the enemy packets, as their packet classes write them.</summary>
    internal enum PacketTypes
    {
        ENEMY_DAMAGE_PACKET = 12,
        ENEMY_DEATH_PACKET = 13,
        ENEMY_HEALTH_UPDATE_PACKET = 14,
        ENEMY_SPAWN_PACKET = 15,
        ENEMY_TRANSFORM_BATCH_PACKET = 32,
        SHARED_DAMAGE_CREDIT_PACKET = 52,
        ENEMY_DESPAWN_PACKET = 53,
    }
}
