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
using Random = UnityEngine.Random;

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

        /// <summary>Drops gold on the ground.</summary>
        public static void SpawnMoney(int amount, Vector3 position) => PickupManager.Instance.SpawnPickup(EPickup.Gold, position, amount, false, 0f);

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
    public class InteractableChest : Il2Cpp.BaseInteractable
    {
        public EChest chestType;
        private bool _opened;

        public int Price => chestType == EChest.Free ? 0 : MoneyUtility.GetChestPrice();

        public override bool Interact()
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

    /// <summary>Anything the player can use.</summary>
    public class BaseInteractable : MonoBehaviour
    {
        public virtual bool Interact() => false;
    }

    /// <summary>A shrine is used once; what it does depends on its kind.</summary>
    public abstract class InteractableShrine : BaseInteractable
    {
        public bool done { get; set; }

        /// <summary>Each kind declares its own Interact, which uses the shrine the first time only.</summary>
        protected bool UseOnce()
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
        public override bool Interact() => UseOnce();

        protected override void Use() => EncounterWindows.Instance.AddEncounter(EEncounter.ShrineBalance);
    }

    /// <summary>Offers a blessing.</summary>
    public class InteractableShrineMoai : InteractableShrine
    {
        public override bool Interact() => UseOnce();

        protected override void Use() => EncounterWindows.Instance.AddEncounter(EEncounter.ShrineMoai);
    }

    /// <summary>Raises the curse count: bosses get stronger.</summary>
    public class InteractableShrineCursed : InteractableShrine
    {
        public override bool Interact() => UseOnce();

        protected override void Use() => GameManager.Instance.bossCurses++;
    }

    /// <summary>Pulls every pickup of the stage to the player.</summary>
    public class InteractableShrineMagnet : InteractableShrine
    {
        public override bool Interact() => UseOnce();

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
        public override bool Interact() => UseOnce();

        public StatEffect statEffect = new StatEffect { statModifier = new StatModifier { stat = EStat.ExperienceMultiplier, value = 0.5f } };

        protected override void Use() => statEffect.ApplyEffect();
    }

    /// <summary>Summons a group of enemies; when all are dead it gives a reward chest and goes away.</summary>
    public class InteractableShrineChallenge : InteractableShrine
    {
        public override bool Interact() => UseOnce();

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
    public enum ERarity { Common, Rare, Epic, Legendary }

    public class InteractableMicrowave : BaseInteractable
    {
        public int price = 15;
        public bool cooking;
        public ERarity rarity = ERarity.Common;
        public int usesLeft = 3;
        public bool hasItem;
        public EItem newItem;

        public bool isCooking => cooking;
        public int GetPrice() => price;

        public override bool Interact()
        {
            if (cooking || usesLeft <= 0) return false;
            EncounterWindows.Instance.microwaveWindow.microwave = this;
            EncounterWindows.Instance.AddEncounter(EEncounter.Microwave);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UseMicrowave(EItem item)
        {
            cooking = true;
            usesLeft--;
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
                        __4__this.hasItem = true;
                        __4__this.newItem = itemToCreate;
                        return false;
                }
            }
        }
    }

    /// <summary>The offers of a level-up or of the merchant, in the window that shows them.</summary>
    public class UpgradePicker : MonoBehaviour
    {
        public UpgradeButton[] buttons = Array.Empty<UpgradeButton>();
        public Il2CppAssets.Scripts.UI.InGame.Rewards.BaseEncounterWindow window;
        public float openedAtTime;
        /// <summary>Offers can't be bought until the banish cooldown after opening is over.</summary>
        public float banishCooldownOverAtTime;

        /// <summary>Shows new offers: stat upgrades, or items for a price.</summary>
        internal void Offer(bool items)
        {
            foreach (var old in buttons) if (old != null) Destroy(old.gameObject);
            openedAtTime = Time.time;
            banishCooldownOverAtTime = items ? Time.time + 0.5f : 0f;
            buttons = Enumerable.Range(0, 3).Select(i =>
            {
                var button = new GameObject(items ? "Item Offer" : "Upgrade Offer").AddComponent<UpgradeButton>();
                button.transform.SetParent(transform);
                button.upgradePicker = this;
                button.isItem = items;
                if (items)
                {
                    var item = (EItem)Random.Range(0, Enum.GetValues<EItem>().Length);
                    button.itemData = new ItemData { name = item.ToString(), eItem = item };
                    button.price = 10 + 5 * i;
                }
                else button.statModifier = new StatModifier { stat = (EStat)Random.Range(0, 4), value = 0.1f };
                return button;
            }).ToArray();
        }

        public void StopBanishMode() => banishCooldownOverAtTime = 0f;
    }

    /// <summary>One offer: a stat upgrade closes its window; an item is added and its price charged.</summary>
    public class UpgradeButton : MonoBehaviour
    {
        public UpgradePicker upgradePicker;
        public ItemData itemData;
        public StatModifier statModifier;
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
            if (inventory == null) return;
            if (!isItem)
            {
                if (statModifier != null) new StatEffect { statModifier = statModifier }.ApplyEffect();
                upgradePicker?.window?.OnClose();
                return;
            }
            if (!canAfford || itemData == null || (upgradePicker != null && upgradePicker.banishCooldownOverAtTime > Time.time)) return;
            inventory.itemInventory.AddItem(itemData.eItem);
            if (price > 0) inventory.ChangeGold(-price);
            gameObject.SetActive(false);
        }
    }

    /// <summary>The merchant: using it shows item offers for a price.</summary>
    public class InteractableShadyGuy : BaseInteractable
    {
        public override bool Interact()
        {
            EncounterWindows.Instance.AddEncounter(EEncounter.Merchant);
            return true;
        }
    }

    /// <summary>Where save files go, and the save of the profile's stats.</summary>
    public class SaveManager : MonoBehaviour
    {
        public static SaveManager Instance { get; internal set; }

        public void SaveStats()
        {
            var folder = GetLocalFolder();
            System.IO.Directory.CreateDirectory(folder);
            System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "stats.txt"),
                $"kills={Il2CppAssets.Scripts.Saves___Serialization.Progression.Stats.TrackStats.kills}\n");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetCloudFolder() => System.IO.Path.Combine(Application.persistentDataPath, "Cloud");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetLocalFolder() => System.IO.Path.Combine(Application.persistentDataPath, "Local");
    }
}
