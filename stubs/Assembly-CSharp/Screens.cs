// Stand-in for the game's in-run windows: the level-up screen and the reward encounter windows, which pause the game while open.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppAssets.Scripts.Inventory__Items__Pickups.Items;
using Il2CppAssets.Scripts.UI.InGame.Levelup;
using Il2CppAssets.Scripts.UI.InGame.Rewards;
using Il2CppAssets.Scripts.Utility;
using UnityEngine;

namespace Il2CppAssets.Scripts.UI.InGame.Rewards
{
    public enum EEncounter
    {
        LevelUp, Encounter, ShrineBalance, ChestNormal, ChestGold, ChestFree, ShrineMoai, Merchant, ShrineChallenge,
        Microwave, ChestCursed, ChestBoss,
    }

    /// <summary>A reward window: opening it pauses the game, closing it ends the encounter.</summary>
    public class BaseEncounterWindow : MonoBehaviour
    {
        public GameObject window;
        public EEncounter encounter;

        protected void Show(EEncounter shown)
        {
            encounter = shown;
            window.SetActive(true);
            MyTime.Pause();
            EncounterWindows.Instance.Began(this);
        }

        protected void Hide()
        {
            window.SetActive(false);
            MyTime.Unpause();
            EncounterWindows.Instance.Ended(this);
        }

        public virtual void OnClose() => Hide();
    }
}

namespace Il2Cpp
{
    /// <summary>Offers upgrades after a level-up; picking one closes it.</summary>
    public class LevelupScreen : BaseEncounterWindow
    {
        public UpgradePicker upgradePicker;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowLevelupScreen() => Open(EEncounter.LevelUp);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open(EEncounter encounter)
        {
            upgradePicker.Offer(items: false);
            Show(encounter);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CloseLevelupScreen() => OnClose();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnClose() => Hide();
    }

    /// <summary>A chest's reward: opening reveals an item, taking it closes the window and finishes the chest that was opened, if any.</summary>
    public class ChestWindowUi : BaseEncounterWindow
    {
        public Il2CppAssets.Scripts.Inventory__Items__Pickups.Chests.InteractableChest chest;
        public ItemData itemData;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open(EEncounter encounter)
        {
            itemData = null;
            Show(encounter);
        }

        public void OpenButton()
        {
            var item = (EItem)Random.Range(0, System.Enum.GetValues<EItem>().Length);
            itemData = new ItemData { name = item.ToString(), eItem = item };
        }

        public void TakeButton()
        {
            if (itemData == null) return;
            Il2CppAssets.Scripts.Actors.Player.MyPlayer.Instance?.inventory.itemInventory.AddItem(itemData.eItem);
            OnClose();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnClose()
        {
            var opened = chest;
            chest = null;
            Hide();
            if (opened != null) opened.OnChestWindowClose();
        }
    }

    /// <summary>Any other encounter: the merchant's priced items, or a choice of blessings.</summary>
    public class EncounterUi : BaseEncounterWindow
    {
        public UpgradePicker upgradePicker;
        public EncounterButton[] genericButtons = System.Array.Empty<EncounterButton>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open(EEncounter encounter)
        {
            foreach (var old in genericButtons) if (old != null) Destroy(old.gameObject);
            genericButtons = System.Array.Empty<EncounterButton>();
            if (encounter == EEncounter.Merchant) upgradePicker.Offer(items: true);
            else
            {
                upgradePicker.Offer(items: false);
                genericButtons = upgradePicker.buttons.Select(offer =>
                {
                    var button = offer.gameObject.AddComponent<EncounterButton>();
                    button.offer = offer;
                    return button;
                }).ToArray();
            }
            Show(encounter);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnClose()
        {
            foreach (var offer in upgradePicker.buttons) if (offer != null) offer.gameObject.SetActive(false);
            Hide();
        }
    }

    /// <summary>A blessing offer: clicking takes it.</summary>
    public class EncounterButton : MonoBehaviour
    {
        public UpgradeButton offer;
        public void OnClick() => offer.SelectUpgrade();
    }

    public class MicrowaveItemButton : MonoBehaviour
    {
        public ItemData itemData;
    }

    /// <summary>Picks what the microwave cooks.</summary>
    public class MicrowaveUi : BaseEncounterWindow
    {
        public InteractableMicrowave microwave;
        public Il2CppSystem.Collections.Generic.List<MicrowaveItemButton> itemPrefabs = new Il2CppSystem.Collections.Generic.List<MicrowaveItemButton>();

        public void SelectUpgrade(EItem item)
        {
            var used = microwave;
            OnClose();
            used?.UseMicrowave(item);
        }

        /// <summary>Offers the items the player owns.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open(EEncounter encounter)
        {
            foreach (var old in itemPrefabs) if (old != null) Destroy(old.gameObject);
            itemPrefabs.Clear();
            var owned = Il2CppAssets.Scripts.Actors.Player.MyPlayer.Instance?.inventory.itemInventory.items;
            if (owned != null)
                foreach (var item in owned.Keys)
                {
                    var button = new GameObject("Craft " + item).AddComponent<MicrowaveItemButton>();
                    button.transform.SetParent(transform);
                    button.itemData = new ItemData { name = item.ToString(), eItem = item };
                    itemPrefabs.Add(button);
                }
            Show(encounter);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnClose() => Hide();
    }
}

namespace Il2CppAssets.Scripts.UI.InGame.Levelup
{
    /// <summary>Queues encounters and opens them one at a time in the window for their kind.</summary>
    public class EncounterWindows : MonoBehaviour
    {
        internal static EncounterWindows Instance;
        public Il2Cpp.LevelupScreen levelupScreen;
        public Il2Cpp.ChestWindowUi chestWindow;
        public Il2Cpp.MicrowaveUi microwaveWindow;
        public Il2Cpp.EncounterUi encounterWindow;
        public bool encounterInProgress;
        public BaseEncounterWindow activeEncounterWindow;
        private readonly Queue<EEncounter> _queue = new Queue<EEncounter>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddEncounter(EEncounter encounter) => _queue.Enqueue(encounter);

        private void Update()
        {
            if (encounterInProgress || _queue.Count == 0) return;
            var next = _queue.Dequeue();
            switch (next)
            {
                case EEncounter.LevelUp: levelupScreen.ShowLevelupScreen(); break;
                case EEncounter.Microwave: microwaveWindow.Open(next); break;
                case EEncounter.ChestNormal or EEncounter.ChestGold or EEncounter.ChestFree or EEncounter.ChestCursed or EEncounter.ChestBoss:
                    chestWindow.Open(next); break;
                default: encounterWindow.Open(next); break;
            }
        }

        /// <summary>The active reward is done: the next encounter may open.</summary>
        public void RewardFinished()
        {
            if (activeEncounterWindow != null && activeEncounterWindow.window.activeSelf) return;
            encounterInProgress = false;
            activeEncounterWindow = null;
        }

        internal void Began(BaseEncounterWindow window)
        {
            encounterInProgress = true;
            activeEncounterWindow = window;
        }

        internal void Ended(BaseEncounterWindow window)
        {
            if (activeEncounterWindow != window) return;
            encounterInProgress = false;
            activeEncounterWindow = null;
        }
    }
}

namespace Il2Cpp
{
    /// <summary>Shown when the run is won.</summary>
    public class VictoryScreen : MonoBehaviour
    {
        public GameObject content;
    }

    /// <summary>Shown when the run is lost: the death window, then the run's stats.</summary>
    public class DeathScreen : MonoBehaviour
    {
        public GameObject deadUiWindow;
        public GameObject statsWindow;
        public CanvasGroup canvasGroup;
    }

    /// <summary>The full-screen map.</summary>
    public class FullMapUi : MonoBehaviour { }
}
