// Stand-in for the game's chests, shrines, merchant offers, the microwave and chest prices.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppAssets.Scripts.Actors.Enemies;
using Il2CppAssets.Scripts.Actors.Player;
using Il2CppAssets.Scripts.Inventory.Stats;
using Il2CppAssets.Scripts.Inventory__Items__Pickups.GoldAndMoney;
using Il2CppAssets.Scripts.Inventory__Items__Pickups.Interactables;
using Il2CppAssets.Scripts.Inventory__Items__Pickups.Items;
using Il2CppAssets.Scripts.Inventory__Items__Pickups.Pickups;
using Il2CppAssets.Scripts.Managers;
using Il2CppAssets.Scripts.Menu.Shop;
using Il2CppAssets.Scripts.UI.InGame.Levelup;
using Il2CppAssets.Scripts.UI.InGame.Rewards;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Il2CppAssets.Scripts.Inventory__Items__Pickups.GoldAndMoney
{
    /// <summary>Chest prices rise with every chest bought.</summary>
    public static class MoneyUtility
    {
        public const int BaseChestPrice = 10;
        public static Action A_ChestPriceIncreased;
        public static int chestsPurchased;
        public static float chestPriceIncrease;

        public static int GetChestPrice() => BaseChestPrice + (int)chestPriceIncrease;

        public static void IncreaseChestPrice()
        {
            chestsPurchased++;
            chestPriceIncrease += 5f;
            A_ChestPriceIncreased?.Invoke();
        }

        internal static void NewRun()
        {
            chestsPurchased = 0;
            chestPriceIncrease = 0f;
        }
    }
}

namespace Il2CppAssets.Scripts.Inventory__Items__Pickups.Interactables
{
    public enum EChest { Normal, Gold, Free, Cursed, Boss }

    public static class ChestUtility
    {
        public static EEncounter ChestTypeToEncounter(EChest chestType) => chestType switch
        {
            EChest.Gold => EEncounter.ChestGold,
            EChest.Free => EEncounter.ChestFree,
            EChest.Cursed => EEncounter.ChestCursed,
            EChest.Boss => EEncounter.ChestBoss,
            _ => EEncounter.ChestNormal,
        };

        /// <summary>Shows a chest's reward at once, skipping the queue and the opening animation.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OpenChestNoAnimation(EChest chestType) => EncounterWindows.Instance.chestWindow.Open(ChestTypeToEncounter(chestType));
    }
}

namespace Il2CppAssets.Scripts.Inventory__Items__Pickups.Chests
{
    /// <summary>A chest: opening it shows its reward; closing the reward charges the price and removes the chest.</summary>
    public class InteractableChest : MonoBehaviour
    {
        public EChest chestType;
        private bool _opened;

        public int Price => chestType == EChest.Free ? 0 : MoneyUtility.GetChestPrice();

        public bool Interact()
        {
            var inventory = MyPlayer.Instance?.inventory;
            if (_opened || inventory == null || inventory.goldInt < Price) return false;
            _opened = true;
            var windows = EncounterWindows.Instance;
            windows.chestWindow.chest = this;
            windows.AddEncounter(ChestUtility.ChestTypeToEncounter(chestType));
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnChestWindowClose()
        {
            if (Price > 0) MyPlayer.Instance?.inventory.ChangeGold(-Price);
            MoneyUtility.IncreaseChestPrice();
            Destroy(gameObject);
        }
    }
}

namespace Il2Cpp
{
    /// <summary>A free reward chest on the ground (a challenge's prize): touching it shows its reward.</summary>
    public class OpenChest : MonoBehaviour
    {
        private void Update()
        {
            var player = MyPlayer.Instance;
            if (player == null || Vector3.Distance(player.transform.position, transform.position) > PickupManager.PickupRange) return;
            Destroy(gameObject);
            ChestUtility.OpenChestNoAnimation(EChest.Free);
        }
    }

    /// <summary>Spawns effects and reward chests.</summary>
    public class EffectManager : MonoBehaviour
    {
        public static EffectManager Instance { get; internal set; }
        public GameObject openChestNormal;
        public Il2CppSystem.Collections.Generic.Dictionary<int, ItemProjectile> activeGhostProjectiles = new Il2CppSystem.Collections.Generic.Dictionary<int, ItemProjectile>();
        public EffectPlayer electricPlugEffect;
        public EffectPlayer activeMirrorFx;
        public EffectPlayer activeZapFx;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnChest(GameObject chest, Vector3 position)
        {
            var spawned = Instantiate(chest);
            spawned.transform.position = position;
            spawned.SetActive(true);
        }
    }

    /// <summary>A shrine is used once; what it does depends on its kind.</summary>
    public abstract class InteractableShrine : MonoBehaviour
    {
        public bool done;

        public bool Interact()
        {
            if (done) return false;
            done = true;
            Use();
            return true;
        }

        protected abstract void Use();
    }

    /// <summary>Offers a trade of stats.</summary>
    public class InteractableShrineBalance : InteractableShrine
    {
        protected override void Use() => EncounterWindows.Instance.AddEncounter(EEncounter.ShrineBalance);
    }

    /// <summary>Offers a blessing.</summary>
    public class InteractableShrineMoai : InteractableShrine
    {
        protected override void Use() => EncounterWindows.Instance.AddEncounter(EEncounter.ShrineMoai);
    }

    /// <summary>Raises the curse count: bosses get stronger.</summary>
    public class InteractableShrineCursed : InteractableShrine
    {
        protected override void Use() => GameManager.Instance.bossCurses++;
    }

    /// <summary>Pulls every pickup of the stage to the player.</summary>
    public class InteractableShrineMagnet : InteractableShrine
    {
        protected override void Use()
        {
            foreach (var pickup in PickupManager.Instance.pickups)
                if (pickup != null) pickup.transform.position = MyPlayer.Instance.transform.position;
        }
    }

    public class StatModifier
    {
        public EStat stat;
        public float value;
    }

    /// <summary>A lasting change to one of the local player's stats.</summary>
    public class StatEffect
    {
        public StatModifier statModifier;

        public void ApplyEffect()
        {
            var stats = MyPlayer.Instance?.inventory.playerStats;
            if (stats != null) stats.stats[statModifier.stat] = stats.GetStat(statModifier.stat) + statModifier.value;
        }
    }

    /// <summary>More xp for the rest of the run.</summary>
    public class InteractableShrineGreed : InteractableShrine
    {
        public StatEffect statEffect = new StatEffect { statModifier = new StatModifier { stat = EStat.ExperienceMultiplier, value = 0.5f } };

        protected override void Use() => statEffect.ApplyEffect();
    }

    /// <summary>Summons a group of enemies; when all are dead it gives a reward chest and goes away.</summary>
    public class InteractableShrineChallenge : InteractableShrine
    {
        public Il2CppSystem.Collections.Generic.List<Enemy> enemies;
        public bool hasGivenReward;

        protected override void Use()
        {
            enemies = new Il2CppSystem.Collections.Generic.List<Enemy>();
            for (int i = 0; i < 3; i++)
            {
                var enemy = EnemyManager.Instance.SpawnEnemy(EnemyManager.Catalog[i % 3], transform.position + new Vector3(4f * (i - 1), 0f, 4f), 0, true, EEnemyFlag.None, false, 1f);
                if (enemy == null) continue;
                enemy.challenge = this;
                enemies.Add(enemy);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnemyDied(Enemy enemy)
        {
            enemies.Remove(enemy);
            if (enemies.Count > 0 || hasGivenReward) return;
            hasGivenReward = true;
            EffectManager.Instance.SpawnChest(EffectManager.Instance.openChestNormal, transform.position);
            Destroy(gameObject);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDestroy() => enemies?.Clear();
    }

    /// <summary>Turns an item into another for a price, over a short cook.</summary>
    public class InteractableMicrowave : MonoBehaviour
    {
        public int price = 15;
        public bool cooking;

        public int GetPrice() => price;

        public bool Interact()
        {
            if (cooking) return false;
            EncounterWindows.Instance.microwaveWindow.microwave = this;
            EncounterWindows.Instance.AddEncounter(EEncounter.Microwave);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UseMicrowave(EItem item)
        {
            cooking = true;
            StartCoroutine(new _CookItem_d__36(this, item));
        }

        /// <summary>The cook: the first step charges the price, the next delivers the item.</summary>
        public class _CookItem_d__36 : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase, Il2CppSystem.Collections.IEnumerator
        {
            public InteractableMicrowave __4__this;
            public EItem itemToCreate;
            private int _step;

            public _CookItem_d__36(InteractableMicrowave microwave, EItem item)
            {
                __4__this = microwave;
                itemToCreate = item;
            }

            public object Current => null;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public bool MoveNext()
            {
                var inventory = MyPlayer.Instance?.inventory;
                switch (_step++)
                {
                    case 0:
                        inventory?.ChangeGold(-__4__this.GetPrice());
                        return true;
                    default:
                        inventory?.itemInventory.AddItem(itemToCreate);
                        __4__this.cooking = false;
                        return false;
                }
            }
        }
    }

    /// <summary>The offers of a level-up or of the merchant.</summary>
    public class UpgradePicker : MonoBehaviour
    {
        public UpgradeButton[] buttons = Array.Empty<UpgradeButton>();
        public float banishCooldownOverAtTime;
    }

    /// <summary>One offer: picking it adds the item and charges its price.</summary>
    public class UpgradeButton : MonoBehaviour
    {
        public UpgradePicker upgradePicker;
        public ItemData itemData;
        public bool isItem = true;
        public int price;
        public bool canAfford;

        private void Update()
        {
            var inventory = MyPlayer.Instance?.inventory;
            canAfford = inventory != null && inventory.goldInt >= price;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SelectUpgrade()
        {
            var inventory = MyPlayer.Instance?.inventory;
            if (!canAfford || inventory == null || itemData == null) return;
            inventory.itemInventory.AddItem(itemData.eItem);
            if (price > 0) inventory.ChangeGold(-price);
            gameObject.SetActive(false);
        }
    }

    /// <summary>Where save files go.</summary>
    public class SaveManager : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetCloudFolder() => System.IO.Path.Combine(Application.persistentDataPath, "Cloud");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetLocalFolder() => System.IO.Path.Combine(Application.persistentDataPath, "Local");
    }
}
