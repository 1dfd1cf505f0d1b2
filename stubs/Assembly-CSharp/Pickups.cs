// Stand-in for the game's pickups (xp and gold on the ground) and their manager.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppAssets.Scripts.Actors.Player;
using UnityEngine;

namespace Il2CppAssets.Scripts.Inventory__Items__Pickups.Pickups
{
    public enum EPickup { XP, Gold }

    /// <summary>A pickup grants its value as XP or gold when applied, then leaves the world.</summary>
    public class Pickup : MonoBehaviour
    {
        public EPickup ePickup;
        public bool pickedUp;
        private int _value;

        public int GetValue() => _value;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetValue(int value) => _value = value;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddValue(int value) => _value += value;

        /// <summary>Merges another pickup's value into this one.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddValue(Pickup other) => _value += other.GetValue();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyPickup()
        {
            pickedUp = true;
            var inventory = MyPlayer.Instance?.inventory;
            if (inventory != null)
            {
                if (ePickup == EPickup.XP) inventory.playerXp.AddXp(_value);
                else inventory.ChangeGold(_value);
            }
            PickupManager.Instance.DespawnPickup(this);
        }
    }

    /// <summary>Spawns pickups and triggers the ones the local player walks onto.</summary>
    public class PickupManager : MonoBehaviour
    {
        public static PickupManager Instance { get; internal set; }
        public const float PickupRange = 1.5f;
        /// <summary>Pickups float this far above the position they are spawned at.</summary>
        public Vector3 hoverHeight = new Vector3(0f, 0.5f, 0f);
        public readonly List<Pickup> pickups = new List<Pickup>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Pickup SpawnPickup(EPickup ePickup, Vector3 position, int value, bool magnet, float delay = 0f)
        {
            var go = new GameObject(ePickup + " pickup");
            go.transform.position = position + hoverHeight;
            var pickup = go.AddComponent<Pickup>();
            pickup.ePickup = ePickup;
            pickup.SetValue(value);
            pickups.Add(pickup);
            return pickup;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DespawnPickup(Pickup pickup)
        {
            pickups.Remove(pickup);
            Destroy(pickup.gameObject);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PickupTriggered(Pickup pickup) => pickup.ApplyPickup();

        private void Update()
        {
            var player = MyPlayer.Instance;
            if (player == null || Il2CppAssets.Scripts.Utility.MyTime.paused) return;
            foreach (var pickup in pickups.ToArray())
                if (pickup != null && Vector3.Distance(pickup.transform.position, player.transform.position) <= PickupRange)
                    PickupTriggered(pickup);
        }
    }
}
