// Stand-in for the game's enemies: enemy data, spawning, damage, death and the wave summoner.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2Cpp;
using Il2CppAssets.Scripts.Actors.Enemies;
using Il2CppAssets.Scripts.Actors.Player;
using Il2CppAssets.Scripts.Game.Spawning.New;
using Il2CppAssets.Scripts.Managers;
using Il2CppAssets.Scripts.Saves___Serialization.Progression.Achievements;
using Il2CppAssets.Scripts.Saves___Serialization.Progression.Stats;
using Il2CppAssets.Scripts.Utility;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Il2CppAssets.Scripts.Actors.Enemies
{
    public enum EEnemy { Slime, Skeleton, Bat, Golem, Overlord }

    [Flags]
    public enum EEnemyFlag { None = 0, Wave = 1, Boss = 2, StageBoss = 4, FinalBoss = 8 }

    /// <summary>An enemy kind: an asset, numbered the same on every peer.</summary>
    public class EnemyData : Object
    {
        public EEnemy enemyName;
        public float baseHp;
        public int damage;
        public float speed;
    }

    /// <summary>Walks toward its target, hurts the player it touches, and dies at 0 hp.</summary>
    public class Enemy : MonoBehaviour
    {
        public static Action<Enemy> A_HealthChange;
        private const float ContactRange = 1.5f;
        private const float ContactCooldown = 1f;
        private const float TeleportRange = 60f;
        private const float DespawnRange = 200f;
        private const float DeathSeconds = 0.3f;

        public EnemyData enemyData;
        public EEnemyFlag flags;
        public int waveNumber;
        public float maxHp;
        private float _hp;
        public Transform followTarget;
        public Rigidbody target;
        public Rigidbody rb;
        public AnimatedMesh animatedMesh;
        public bool deathFunctionCalled;
        public bool isDyingNextFrame;
        public bool isInvulnerable;
        /// <summary>The challenge shrine that summoned this enemy, told when it dies.</summary>
        internal Il2Cpp.InteractableShrineChallenge challenge;
        /// <summary>Told after every hit this enemy takes.</summary>
        internal Action<Enemy> onDamaged;
        private bool _frozen;
        private bool _specialAttacks = true;
        private float _nextContact;
        private float _nextTargetSearch;

        public float hp
        {
            get => _hp;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _hp = value; A_HealthChange?.Invoke(this); }
        }

        public bool IsBoss() => (flags & (EEnemyFlag.Boss | EEnemyFlag.StageBoss | EEnemyFlag.FinalBoss)) != 0;
        public bool IsStageBoss() => (flags & EEnemyFlag.StageBoss) != 0;
        public bool IsFinalBoss() => (flags & EEnemyFlag.FinalBoss) != 0;
        public bool IsDead() => deathFunctionCalled;
        public bool IsDeadOrDyingNextFrame() => deathFunctionCalled || isDyingNextFrame;
        public void Freeze() => _frozen = true;
        public void MakeInvulnerable(bool invulnerable) => isInvulnerable = invulnerable;

        /// <summary>Kills outright, through the native death.</summary>
        public void Kill(string source) => EnemyDied(new DamageContainer(0f, source) { damage = hp, enemy = this });
        public void DisableSpecialAttacks() => _specialAttacks = false;

        private float _releaseAt = float.MaxValue;

        private void Update()
        {
            if (deathFunctionCalled)
            {
                // The body goes back to the pool once its death has played out.
                if (Time.time < _releaseAt) return;
                _releaseAt = float.MaxValue;
                ReleaseToPool();
                return;
            }
            if (isDyingNextFrame || MyTime.paused) return;
            if (Time.time >= _nextTargetSearch)
            {
                _nextTargetSearch = Time.time + 0.5f;
                FindTarget();
            }
            if (_frozen || followTarget == null) return;
            float distance = Vector3.Distance(transform.position, followTarget.position);
            if (distance > DespawnRange) { TryDespawn(); return; }
            if (distance > TeleportRange) TryTeleport();
            transform.position = Vector3.MoveTowards(transform.position, followTarget.position, enemyData.speed * MyTime.deltaTime);
            var local = MyPlayer.Instance;
            if (local != null && followTarget == local.transform && distance <= ContactRange && Time.time >= _nextContact)
            {
                _nextContact = Time.time + ContactCooldown;
                local.inventory.playerHealth.DamagePlayer(this, enemyData.damage);
            }
        }

        /// <summary>Targets the local player.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FindTarget()
        {
            var local = MyPlayer.Instance;
            followTarget = local != null ? local.transform : null;
            target = local != null ? local.GetComponent<Rigidbody>() : null;
        }

        /// <summary>A far enemy jumps close to its target again.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TryTeleport()
        {
            if (followTarget != null) transform.position = followTarget.position + (transform.position - followTarget.position).normalized * 20f;
        }

        /// <summary>An enemy lost far away goes back to the pool.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TryDespawn() => ReleaseToPool();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Damage(DamageContainer damageContainer) => TakeDamage(damageContainer);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamageExternal(DamageContainer dc) => TakeDamage(dc);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamageFromPlayerOther(DamageContainer dc) => TakeDamage(dc);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamageFromPlayerWeapon(DamageContainer dc) => TakeDamage(dc);

        private void TakeDamage(DamageContainer dc)
        {
            if (IsDeadOrDyingNextFrame() || isInvulnerable) return;
            dc.enemy = this;
            RunStats.OnEnemyDamaged(this, dc);
            TrackStats.OnEnemyDamage(this, dc);
            hp = Math.Max(0f, hp - dc.damage);
            if (hp <= 0f) EnemyDied(dc);
            onDamaged?.Invoke(this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnemyDied() => Die(null);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnemyDied(DamageContainer dc) => Die(dc);

        private void Die(DamageContainer dc)
        {
            if (deathFunctionCalled) return;
            deathFunctionCalled = true;
            TrackStats.OnEnemyDied(this, dc);
            AchievementTracker.OnEnemyDied(this);
            EnemyManager.Instance?.OnEnemyDied(this);
            if (challenge != null) challenge.EnemyDied(this);
            if (IsStageBoss()) foreach (var spawner in FindObjectsOfType<Il2Cpp.InteractableBossSpawner>()) spawner.BossDied(this);
            var items = MyPlayer.Instance?.inventory.itemInventory.items;
            if (items != null) foreach (var item in items.Values.ToArray()) item.OnEnemyDied(this);
            _releaseAt = Time.time + DeathSeconds;
        }

        /// <summary>Leaves the world; the enemy counts as gone.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReleaseToPool()
        {
            EnemyManager.Instance?.Forget(this);
            Destroy(gameObject);
        }
    }
}

namespace Il2Cpp
{
    /// <summary>The on-screen marker that points at a boss and shows its name and health.</summary>
    public class TargetOfInterestPrefab : MonoBehaviour
    {
        public Enemy enemy;
        public Il2CppTMPro.TextMeshProUGUI t_hp = new Il2CppTMPro.TextMeshProUGUI();
        public Il2CppTMPro.TextMeshProUGUI t_name = new Il2CppTMPro.TextMeshProUGUI();

        private void Update()
        {
            if (enemy == null) return;
            t_name.text = enemy.enemyData.name;
            t_hp.text = $"{Mathf.RoundToInt(enemy.hp)}/{Mathf.RoundToInt(enemy.maxHp)}";
        }
    }

    public enum EElement { None, Fire, Ice, Lightning, Poison }
    public enum EDamageEffect { None, Burn, Freeze, Shock, Poison, Bleed, Knockback, Stun, Slow, Charm }
    [Flags]
    public enum DcFlags { None = 0, Crit = 1, Aoe = 2, Dot = 4, Reflect = 8, Thorns = 16 }

    /// <summary>One hit on an enemy.</summary>
    public class DamageContainer : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public DamageContainer(float procCoefficient, string damageSource)
        {
            this.procCoefficient = procCoefficient;
            this.damageSource = damageSource;
        }

        public float damage;
        public bool crit;
        public EElement element;
        public EDamageEffect damageEffect;
        public float procCoefficient;
        public string damageSource;
        public Vector3 direction;
        public float knockback;
        public bool isExecute;
        public bool canProcJoe = true;
        public DcFlags flags;
        public int damageBlockedByArmor;
        public Enemy enemy;
    }
}

namespace Il2CppAssets.Scripts.Managers
{
    /// <summary>Creates the stage's enemies around the player and keeps the live ones.</summary>
    public class EnemyManager : MonoBehaviour
    {
        public static EnemyManager Instance { get; internal set; }
        public SummonerController summonerController;
        public readonly List<Enemy> enemies = new List<Enemy>();
        public int enemiesKilled;

        /// <summary>Spawns at a position.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Enemy SpawnEnemy(EnemyData enemyData, Vector3 position, int waveNumber, bool forceSpawn, EEnemyFlag flag, bool canBeElite, float hpMultiplier)
            => Create(enemyData, position, waveNumber, flag, hpMultiplier);

        /// <summary>Spawns a wave enemy at a random spot around the player.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Enemy SpawnEnemy(EnemyData enemyData, int waveNumber, bool forceSpawn, EEnemyFlag flag, bool canBeElite)
        {
            var around = MyPlayer.Instance != null ? MyPlayer.Instance.transform.position : Vector3.zero;
            float angle = UnityEngine.Random.Range(0f, MathF.PI * 2f);
            return Create(enemyData, around + new Vector3(MathF.Cos(angle), 0f, MathF.Sin(angle)) * 25f, waveNumber, flag, 1f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Enemy SpawnBoss(EnemyData enemyData, Vector3 position) => SpawnEnemy(enemyData, position, 0, true, EEnemyFlag.FinalBoss, false, 1f);

        private Enemy Create(EnemyData data, Vector3 position, int waveNumber, EEnemyFlag flag, float hpMultiplier)
        {
            var go = new GameObject(data.name);
            go.transform.position = position;
            go.AddComponent<CapsuleCollider>();
            go.AddComponent<MeshRenderer>();
            var enemy = go.AddComponent<Enemy>();
            enemy.animatedMesh = go.AddComponent<AnimatedMesh>();
            enemy.rb = go.AddComponent<Rigidbody>();
            enemy.enemyData = data;
            enemy.flags = flag;
            enemy.waveNumber = waveNumber;
            enemy.maxHp = data.baseHp * hpMultiplier * ((flag & (EEnemyFlag.StageBoss | EEnemyFlag.FinalBoss)) != 0 ? 20f : 1f);
            enemy.hp = enemy.maxHp;
            enemies.Add(enemy);
            if (enemy.IsBoss())
            {
                var marker = new GameObject("Target Of Interest").AddComponent<TargetOfInterestPrefab>();
                marker.enemy = enemy;
                marker.transform.SetParent(go.transform, false);
            }
            return enemy;
        }

        internal void OnEnemyDied(Enemy enemy) => enemiesKilled++;
        public int GetNumEnemies() => enemies.Count;
        internal void Forget(Enemy enemy) => enemies.Remove(enemy);

        /// <summary>The enemy kinds of the game, made once as assets.</summary>
        public static EnemyData[] Catalog => _catalog ??= Enum.GetValues<EEnemy>().Select((kind, i) => new EnemyData
        {
            name = kind.ToString(), enemyName = kind, baseHp = 10f + 15f * i, damage = 5 + 2 * i, speed = 3f + (i % 3),
        }).ToArray();
        private static EnemyData[] _catalog;
    }
}

namespace Il2CppAssets.Scripts.Game.Spawning.New
{
    /// <summary>
    /// The stage's timeline: each event starts a wave at its minute; when the stage time is up the
    /// final swarm comes. The stage boss comes on demand.
    /// </summary>
    public class SummonerController : MonoBehaviour
    {
        public Timelines.Timeline timeline = new Timelines.Timeline();
        public int currentTimelineEvent = -1;
        public bool isFinalSwarmStarted;
        public bool isFinalBossDead;
        private int _nextEvent;

        public float GetMaxTimeLength() => timeline.events.Count == 0 ? 0f : timeline.events.Max(e => (e.timeMinutes + e.duration) * 60f);

        private void Update()
        {
            if (!Il2Cpp.GameManager.Instance.IsPlaying()) return;
            while (_nextEvent < timeline.events.Count && MyTime.stageTimer >= timeline.events[_nextEvent].timeMinutes * 60f)
                StartEvent(_nextEvent++);
            if (!isFinalSwarmStarted && MyTime.stageTimer >= Il2Cpp.GameManager.Instance.GetStageTimeMax())
            {
                isFinalSwarmStarted = true;
                StartFinalSwarm();
            }
            if (isFinalSwarmStarted) MyTime.finalSwarmTimer += MyTime.deltaTime;
        }

        /// <summary>Spawns the event's wave: a few enemies of one kind.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartEvent(int eventIndex)
        {
            currentTimelineEvent = Math.Max(currentTimelineEvent, eventIndex);
            var data = EnemyManager.Catalog[eventIndex % 3];
            for (int i = 0; i < 3 + eventIndex; i++)
                EnemyManager.Instance.SpawnEnemy(data, eventIndex + 1, false, EEnemyFlag.Wave, false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartFinalSwarm()
        {
            for (int i = 0; i < 10; i++)
                EnemyManager.Instance.SpawnEnemy(EnemyManager.Catalog[i % 3], timeline.events.Count + 1, true, EEnemyFlag.Wave, false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Il2CppSystem.Collections.Generic.List<Enemy> SpawnStageBoss(Vector3 position)
        {
            var bosses = new Il2CppSystem.Collections.Generic.List<Enemy>();
            var boss = EnemyManager.Instance.SpawnEnemy(EnemyManager.Catalog[3], position, 0, true, EEnemyFlag.StageBoss, false, 1f);
            if (boss != null) bosses.Add(boss);
            return bosses;
        }
    }
}

namespace Il2CppAssets.Scripts.Game.Spawning.New.Timelines
{
    public enum ETimelineEvent { Wave, Elite, Swarm }

    public class TimelineEvent
    {
        public ETimelineEvent eTimelineEvent;
        public float timeMinutes;
        public float duration;
    }

    /// <summary>The waves of a stage, by minute.</summary>
    public class Timeline
    {
        public Il2CppSystem.Collections.Generic.List<TimelineEvent> events = new Il2CppSystem.Collections.Generic.List<TimelineEvent>
        {
            new TimelineEvent { eTimelineEvent = ETimelineEvent.Wave, timeMinutes = 0.1f, duration = 1f },
            new TimelineEvent { eTimelineEvent = ETimelineEvent.Wave, timeMinutes = 1f, duration = 1f },
            new TimelineEvent { eTimelineEvent = ETimelineEvent.Elite, timeMinutes = 2f, duration = 1f },
            new TimelineEvent { eTimelineEvent = ETimelineEvent.Swarm, timeMinutes = 3f, duration = 2f },
        };
    }
}

namespace Il2CppAssets.Scripts.Saves___Serialization.Progression.Stats
{
    public enum EMyStat { TotalKills, ENEMIES, ENEMIES_KILLED, RUNS, RUNS_LOST_WITHOUT_DAMAGE_TAKEN, DamageDealt }

    public class DamageSource
    {
        public float damage;
    }

    /// <summary>The run's tallies, by stat key; the kills of each damage source count under their own key.</summary>
    public static class RunStats
    {
        private static readonly Dictionary<string, int> Stats = new Dictionary<string, int>();
        public static Il2CppSystem.Collections.Generic.Dictionary<string, DamageSource> damageSources = new Il2CppSystem.Collections.Generic.Dictionary<string, DamageSource>();

        public static int GetStat(EMyStat stat) => GetStat(TrackStats.GetStatString(stat));
        public static int GetStat(string key) => Stats.TryGetValue(key, out var value) ? value : 0;
        internal static void Add(string key, int amount)
        {
            Stats[key] = GetStat(key) + amount;
            MyStats.Add(key, amount);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnEnemyDamaged(Enemy enemy, DamageContainer dc)
        {
            Add(TrackStats.GetStatString(EMyStat.DamageDealt), (int)dc.damage);
            if (!damageSources.TryGetValue(dc.damageSource ?? "", out var source)) damageSources[dc.damageSource ?? ""] = source = new DamageSource();
            source.damage += dc.damage;
        }
    }

    /// <summary>The profile's lasting tallies.</summary>
    public static class MyStats
    {
        private static readonly Dictionary<string, int> Stats = new Dictionary<string, int>();
        public static int GetStat(string key) => Stats.TryGetValue(key, out var value) ? value : 0;
        internal static void Add(string key, int amount) => Stats[key] = GetStat(key) + amount;
    }

    public static class StatTrackingUtility
    {
        /// <summary>The stat key of the kills made by a damage source.</summary>
        public static string GetKeyKillsSource(DamageContainer dc) => "kills_" + (dc.damageSource ?? "");
    }

    /// <summary>The profile's kill and damage counters.</summary>
    public static class TrackStats
    {
        public static int kills;
        public static float damage;

        public static string GetStatString(EMyStat stat) => stat.ToString().ToLowerInvariant();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnEnemyDied(Enemy enemy, DamageContainer dc)
        {
            kills++;
            RunStats.Add(GetStatString(EMyStat.TotalKills), 1);
            RunStats.Add(GetStatString(EMyStat.ENEMIES_KILLED), 1);
            if (dc != null) RunStats.Add(StatTrackingUtility.GetKeyKillsSource(dc), 1);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnEnemyDamage(Enemy enemy, DamageContainer dc) => damage += dc.damage;
    }
}

namespace Il2CppAssets.Scripts.Saves___Serialization.Progression.Achievements
{
    public static class AchievementTracker
    {
        public static int enemiesKilled;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnEnemyDied(Enemy enemy) => enemiesKilled++;
    }
}
