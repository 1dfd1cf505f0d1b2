// Stand-in for the game's weapons, attacks, projectiles, items and pooled effects.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2Cpp;
using Il2CppAssets.Scripts.Actors.Enemies;
using Il2CppAssets.Scripts.Actors.Player;
using Il2CppAssets.Scripts.Inventory__Items__Pickups.Items;
using Il2CppAssets.Scripts.Inventory__Items__Pickups.Weapons;
using Il2CppAssets.Scripts.Inventory__Items__Pickups.Weapons.Attacks;
using Il2CppAssets.Scripts.Inventory__Items__Pickups.Weapons.Projectiles;
using Il2CppAssets.Scripts.Managers;
using Il2CppAssets.Scripts.Objects.Pooling;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Il2CppAssets.Scripts.Inventory__Items__Pickups.Weapons
{
    public enum EWeapon { A_NONE, EMPTY, KNIFE, SWORD, BOW }

    /// <summary>A weapon kind: its damage and the prefab of its attack.</summary>
    public class WeaponData : Object
    {
        public EWeapon eWeapon;
        public float damage = 5f;
        public GameObject attack;
    }

    /// <summary>The player's weapons; each enabled one attacks when its cooldown is over.</summary>
    public class WeaponInventory : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public static Action<WeaponBase> A_WeaponRemoved;
        public readonly Il2CppSystem.Collections.Generic.Dictionary<EWeapon, WeaponBase> weapons = new Il2CppSystem.Collections.Generic.Dictionary<EWeapon, WeaponBase>();
        public bool isMaxed;
        public bool hasAimableWeapon;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Tick()
        {
            foreach (var weapon in weapons.Values.ToArray())
                if (weapon.enabled) weapon.Tick();
        }

        public void AddWeapon(WeaponData weaponData, Il2CppSystem.Collections.Generic.List<Il2Cpp.StatModifier> upgrades)
        {
            if (weapons.ContainsKey(weaponData.eWeapon)) return;
            weapons[weaponData.eWeapon] = new WeaponBase { weaponData = weaponData };
        }

        public void ToggleWeapon(EWeapon weapon, bool enable)
        {
            if (weapons.TryGetValue(weapon, out var owned)) owned.enabled = enable;
        }

        public void Cleanup()
        {
            foreach (var weapon in weapons.Values) weapon.enabled = false;
        }
    }

    /// <summary>One owned weapon: each use takes its attack from the pool, aimed ahead of the player.</summary>
    public class WeaponBase : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public WeaponData weaponData;
        public bool enabled = true;
        public float cooldown = 1f;
        public int uses;
        private float _ready;

        internal void Tick()
        {
            if (Time.time < _ready) return;
            _ready = Time.time + cooldown;
            Use();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Use()
        {
            uses++;
            var player = MyPlayer.Instance;
            if (player == null || weaponData?.attack == null || PoolManager.Instance == null) return;
            var attack = PoolManager.Instance.Take(weaponData.attack).GetComponent<WeaponAttack>();
            attack.transform.SetPositionAndRotation(player.transform.position, player.transform.rotation);
            attack.weaponBase = this;
            attack.SetAttack(player);
        }
    }
}

namespace Il2CppAssets.Scripts.Inventory__Items__Pickups.Weapons.Attacks
{
    /// <summary>An attack: fires its projectiles when set, then goes back to the pool.</summary>
    public class WeaponAttack : MonoBehaviour
    {
        public MyPlayer player;
        public WeaponBase weaponBase;
        public GameObject prefabProjectile;
        public float lifetime = 0.5f;
        private float _ends;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetAttack(MyPlayer player)
        {
            this.player = player;
            _ends = Time.time + lifetime;
            if (prefabProjectile == null) return;
            var projectile = PoolManager.Instance.Take(prefabProjectile).GetComponent<ProjectileBase>();
            projectile.transform.SetPositionAndRotation(transform.position, transform.rotation);
            projectile.Set(this);
        }

        public void Update()
        {
            if (Il2CppAssets.Scripts.Utility.MyTime.paused) _ends += Time.deltaTime;
            else if (Time.time >= _ends) ProjectileDone();
        }

        public void ProjectileDone() => gameObject.SetActive(false);
    }

    /// <summary>A beam that stays on its target.</summary>
    public class LaserBeamAttack : WeaponAttack
    {
        public new void Update() => base.Update();
        public void FixedUpdate() { }
    }
}

namespace Il2CppAssets.Scripts.Inventory__Items__Pickups.Weapons.Projectiles
{
    /// <summary>Flies ahead, hits the first enemy it reaches, and times out after its lifetime.</summary>
    public class ProjectileBase : MonoBehaviour
    {
        public WeaponAttack weaponAttack;
        public WeaponBase weaponBase;
        public bool timedOut;
        public float speed = 20f;
        public float lifetime = 1f;
        private float _ends;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Set(WeaponAttack weaponAttack)
        {
            this.weaponAttack = weaponAttack;
            weaponBase = weaponAttack.weaponBase;
            timedOut = false;
            _ends = Time.time + lifetime;
        }

        public void Update()
        {
            if (Il2CppAssets.Scripts.Utility.MyTime.paused) { _ends += Time.deltaTime; return; }
            if (timedOut) return;
            if (Time.time >= _ends) { timedOut = true; ProjectileDone(); return; }
            transform.position += transform.forward * speed * Time.deltaTime;
            // Each frame the stub's trail renderers are told to record the position through Track,
            // whereas Unity's TrailRenderer follows its transform's movement by itself.
            foreach (var trail in GetComponentsInChildren<TrailRenderer>()) trail.Track();
        }

        public void FixedUpdate()
        {
            if (timedOut || EnemyManager.Instance == null || Il2CppAssets.Scripts.Utility.MyTime.paused) return;
            foreach (var enemy in EnemyManager.Instance.enemies.ToArray())
            {
                if (enemy == null || Vector3.Distance(enemy.transform.position, transform.position) > 1.5f) continue;
                enemy.DamageFromPlayerWeapon(new DamageContainer(1f, weaponBase?.weaponData?.eWeapon.ToString() ?? "weapon") { damage = weaponBase?.weaponData?.damage ?? 1f, direction = transform.forward });
                ProjectileDone();
                return;
            }
        }

        public void ProjectileDone() => gameObject.SetActive(false);
    }

    /// <summary>A rolled die; its faces show effects.</summary>
    public class ProjectileDice : ProjectileBase
    {
        public GameObject diceFx;
        public GameObject diceFx6;
    }
}

namespace Il2CppAssets.Scripts.Game.Combat.ConstantAttacks
{
    /// <summary>An attack that is always on while its weapon is owned.</summary>
    public class ConstantAttack : MonoBehaviour
    {
        public WeaponBase weaponBase;
    }
}

namespace Il2CppAssets.Scripts.Inventory__Items__Pickups.Items
{
    public enum EItem { DOUBLE_DARTS, FREQUENCY_UP, SOUL_HARVESTER, ROCKET_CANNON, CAMPFIRE, ELECTRIC_PLUG }

    public class ItemData : Object
    {
        public EItem eItem;
        public bool inItemPool = true;
        public Il2Cpp.ERarity rarity;
    }

    /// <summary>An owned item; reacts to kills.</summary>
    public abstract class ItemBase : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public EItem eItem;
        public int amount = 1;
        public virtual void OnEnemyDied(Enemy enemy) { }
    }

    /// <summary>The player's items, one entry per kind with its amount.</summary>
    public class ItemInventory : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public readonly Il2CppSystem.Collections.Generic.Dictionary<EItem, ItemBase> items = new Il2CppSystem.Collections.Generic.Dictionary<EItem, ItemBase>();

        public void AddItem(EItem item) => AddItem(item, 1);

        public void AddItem(EItem item, int amount)
        {
            if (items.TryGetValue(item, out var owned)) { owned.amount += amount; return; }
            ItemBase made = item switch
            {
                EItem.SOUL_HARVESTER => new Il2CppAssets.Scripts.Inventory__Items__Pickups.Items.ItemImplementations.ItemSoulHarvester(),
                EItem.ROCKET_CANNON => new Il2CppAssets.Scripts.Inventory__Items__Pickups.Items.ItemImplementations.ItemSluttyCannon(),
                EItem.CAMPFIRE => new Il2CppAssets.Scripts.Inventory__Items__Pickups.Items.ItemImplementations.ItemCampfire(),
                EItem.ELECTRIC_PLUG => new Il2CppAssets.Scripts.Inventory__Items__Pickups.Items.ItemImplementations.ItemElectricPlug(),
                _ => new Il2CppAssets.Scripts.Inventory__Items__Pickups.Items.ItemImplementations.ItemStat(),
            };
            made.eItem = item;
            made.amount = amount;
            items[item] = made;
        }

        public ItemBase GetItem(EItem item) => items.TryGetValue(item, out var owned) ? owned : null;

        public void RemoveItem(EItem item, bool all)
        {
            if (!items.TryGetValue(item, out var owned)) return;
            if (all || --owned.amount <= 0) items.Remove(item);
        }

        public int GetAmount(EItem item) => items.TryGetValue(item, out var owned) ? owned.amount : 0;

        /// <summary>Tells every item of a kill.</summary>
        public void Tick() { }
    }
}

namespace Il2CppAssets.Scripts.Inventory__Items__Pickups.Items.ItemImplementations
{
    /// <summary>An item that only changes stats.</summary>
    public class ItemStat : ItemBase { }

    /// <summary>Kills release souls that fly to the player.</summary>
    public class ItemSoulHarvester : ItemBase
    {
        public Il2CppSystem.Collections.Generic.Dictionary<int, ItemProjectile> projectileLookup = new Il2CppSystem.Collections.Generic.Dictionary<int, ItemProjectile>();

        public override void OnEnemyDied(Enemy enemy)
        {
            var soul = PoolManager.Instance.Take(PoolManager.Instance.soulPrefab).GetComponent<ItemProjectile>();
            soul.transform.position = enemy.transform.position;
            projectileLookup[soul.GetInstanceID()] = soul;
        }
    }

    /// <summary>Fires rockets.</summary>
    public class ItemSluttyCannon : ItemBase
    {
        public Il2CppSystem.Collections.Generic.Dictionary<int, Rocket> rocketLookup = new Il2CppSystem.Collections.Generic.Dictionary<int, Rocket>();
    }

    /// <summary>A campfire that heals while the player stands at it.</summary>
    public class ItemCampfire : ItemBase
    {
        public Campfire campfire;
        public bool isCampActive;
    }

    /// <summary>Zaps when the player is hit.</summary>
    public class ItemElectricPlug : ItemBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPlayerHit() => EffectManager.Instance?.electricPlugEffect?.ps.Play();
    }
}

namespace Il2Cpp
{
    public class ItemProjectile : MonoBehaviour { }
    public class Rocket : MonoBehaviour { }
    public class Campfire : MonoBehaviour { }
    public class ChainLightning : MonoBehaviour { }

    /// <summary>Plays a particle effect.</summary>
    public class EffectPlayer : MonoBehaviour
    {
        public ParticleSystem ps;
    }

    public class HolyBookEffect : MonoBehaviour
    {
        public EffectPlayer effectPlayer;
    }

    public class ToxicBarrelEffect : MonoBehaviour
    {
        public EffectPlayer effectPlayer;
    }
}

namespace Il2Cpp
{
    /// <summary>The game's asset catalog: weapons and items.</summary>
    public class DataManager
    {
        public static DataManager Instance { get; } = new DataManager();
        public Il2CppSystem.Collections.Generic.List<ItemData> unsortedItems = new Il2CppSystem.Collections.Generic.List<ItemData>();

        private DataManager()
        {
            foreach (var item in Enum.GetValues<EItem>())
                unsortedItems.Add(new ItemData { name = item.ToString(), eItem = item, rarity = (ERarity)((int)item % 2) });
        }

        public WeaponData GetWeapon(EWeapon weapon) => Resources.FindObjectsOfTypeAll<WeaponData>().FirstOrDefault(w => w.eWeapon == weapon);
    }

    /// <summary>The auras of the weapons that attack around the player.</summary>
    public class AuraAttacks : MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.Dictionary<EWeapon, Il2CppAssets.Scripts.Game.Combat.ConstantAttacks.ConstantAttack> auras = new Il2CppSystem.Collections.Generic.Dictionary<EWeapon, Il2CppAssets.Scripts.Game.Combat.ConstantAttacks.ConstantAttack>();
    }
}

namespace Il2CppAssets.Scripts.Objects.Pooling
{
    /// <summary>Reuses inactive copies of prefabs; every object taken from the pool is announced.</summary>
    public class PoolManager : MonoBehaviour
    {
        public static PoolManager Instance { get; internal set; }
        public GameObject lightningStrikePrefab;
        public GameObject chainLightningFx;
        public GameObject soulPrefab;
        private readonly Dictionary<GameObject, List<GameObject>> _pools = new Dictionary<GameObject, List<GameObject>>();

        public GameObject Take(GameObject prefab)
        {
            if (!_pools.TryGetValue(prefab, out var pool)) _pools[prefab] = pool = new List<GameObject>();
            pool.RemoveAll(o => o == null);
            var obj = pool.FirstOrDefault(o => !o.activeSelf);
            if (obj == null)
            {
                obj = Instantiate(prefab);
                pool.Add(obj);
            }
            OnTakeFromPool(obj);
            return obj;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTakeFromPool(GameObject obj) => obj.SetActive(true);
    }
}
