// Stand-in for the game's in-run windows: the level-up screen and the reward encounter windows, which pause the game while open.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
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
    }
}

namespace Il2Cpp
{
    /// <summary>Offers upgrades after a level-up; picking one closes it.</summary>
    public class LevelupScreen : BaseEncounterWindow
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowLevelupScreen() => Open(EEncounter.LevelUp);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open(EEncounter encounter) => Show(encounter);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CloseLevelupScreen() => OnClose();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnClose() => Hide();
    }

    /// <summary>A chest's reward; closing it finishes the chest that was opened, if any.</summary>
    public class ChestWindowUi : BaseEncounterWindow
    {
        public Il2CppAssets.Scripts.Inventory__Items__Pickups.Chests.InteractableChest chest;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open(EEncounter encounter) => Show(encounter);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnClose()
        {
            var opened = chest;
            chest = null;
            Hide();
            if (opened != null) opened.OnChestWindowClose();
        }
    }

    public class EncounterUi : BaseEncounterWindow
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open(EEncounter encounter) => Show(encounter);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnClose() => Hide();
    }

    /// <summary>Picks what the microwave cooks.</summary>
    public class MicrowaveUi : BaseEncounterWindow
    {
        public InteractableMicrowave microwave;

        public void SelectUpgrade(Il2CppAssets.Scripts.Inventory__Items__Pickups.Items.EItem item)
        {
            var used = microwave;
            OnClose();
            used?.UseMicrowave(item);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open(EEncounter encounter) => Show(encounter);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnClose() => Hide();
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
