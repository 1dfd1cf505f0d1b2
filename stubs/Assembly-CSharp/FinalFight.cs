// Stand-in for the game's final fight: the boss shielded by pylons the players charge, weapons taken and given back, and the stage objective.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppAssets.Scripts.Actors.Enemies;
using Il2CppAssets.Scripts.Actors.Player;
using Il2CppAssets.Scripts.Managers;
using Il2CppAssets.Scripts.UI.HUD;
using Il2CppAssets.Scripts.Utility;
using UnityEngine;

namespace Il2Cpp
{
    /// <summary>
    /// Each phase shields the boss and lights some pylons; charging every lit pylon drops the shield.
    /// Losing a third of its health ends a phase. While shielded the boss heals, and every so often a
    /// weapon of the player is taken away until the phase ends.
    /// </summary>
    public class FinalFightController : MonoBehaviour
    {
        public static bool isFightingFinalBoss;
        public const int Phases = 3;
        public BossPylon[] pylons = System.Array.Empty<BossPylon>();
        public Il2CppSystem.Collections.Generic.List<BossPylon> activePylons;
        public Enemy boss;
        public int currentPhase;
        public bool isBossDefeated;
        public int numWeaponsToTake;
        public int weaponsTaken;
        public float nextHealTime;
        public float takeWeaponAtTime;
        public float weaponTakeInterval = 20f;

        internal void StartFight()
        {
            isFightingFinalBoss = true;
            SpawnBoss();
            StartPhase();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnBoss()
        {
            boss = EnemyManager.Instance.SpawnBoss(EnemyManager.Catalog[4], transform.position + new Vector3(0f, 0f, 15f));
            if (boss != null) boss.onDamaged += _ => OnEnemyDamage();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartPhase()
        {
            currentPhase++;
            if (boss != null) boss.MakeInvulnerable(true);
            numWeaponsToTake = currentPhase;
            takeWeaponAtTime = Time.time + weaponTakeInterval;
            nextHealTime = Time.time + 5f;
            StartPylons();
        }

        /// <summary>Lights a random pair of pylons for this phase.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartPylons()
        {
            activePylons = new Il2CppSystem.Collections.Generic.List<BossPylon>();
            foreach (var pylon in pylons.OrderBy(_ => Random.value).Take(2))
            {
                pylon.gameObject.SetActive(true);
                pylon.Reset();
                pylon.Set(boss);
                activePylons.Add(pylon);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPylonCharged()
        {
            if (activePylons != null && activePylons.All(p => p.completed)) PylonsDone();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PylonsDone()
        {
            if (boss != null) boss.MakeInvulnerable(false);
            foreach (var pylon in pylons) pylon.gameObject.SetActive(false);
        }

        /// <summary>Ends the phase at each third of the boss's health, and the fight when it dies.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEnemyDamage()
        {
            if (boss == null || isBossDefeated) return;
            if (boss.IsDead() || boss.hp <= 0f)
            {
                isBossDefeated = true;
                isFightingFinalBoss = false;
                while (weaponsTaken > 0) GiveWeaponBack();
                FindObjectOfType<FianlBossCinematic>()?.finalPortal.SetActive(true);
                FindObjectOfType<ObjectiveUi>()?.OnStageBossDied();
                return;
            }
            if (currentPhase < Phases && boss.hp <= boss.maxHp * (Phases - currentPhase) / Phases)
            {
                while (weaponsTaken > 0) GiveWeaponBack();
                StartPhase();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FixedUpdate()
        {
            if (!isFightingFinalBoss || boss == null || MyTime.paused) return;
            if (boss.isInvulnerable && Time.time >= nextHealTime)
            {
                nextHealTime = Time.time + 5f;
                boss.hp = Mathf.Min(boss.maxHp, boss.hp + boss.maxHp * 0.02f);
            }
            if (weaponsTaken < numWeaponsToTake && Time.time >= takeWeaponAtTime)
            {
                takeWeaponAtTime = Time.time + weaponTakeInterval;
                TakeWeapon();
            }
        }

        /// <summary>Disables one of the player's enabled weapons.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeWeapon()
        {
            var weapons = MyPlayer.Instance?.inventory.weaponInventory.weapons;
            var enabled = weapons?.Values.FirstOrDefault(w => w.enabled);
            if (enabled == null) return;
            enabled.enabled = false;
            weaponsTaken++;
        }

        /// <summary>Enables a weapon taken earlier.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GiveWeaponBack()
        {
            var weapons = MyPlayer.Instance?.inventory.weaponInventory.weapons;
            var disabled = weapons?.Values.FirstOrDefault(w => !w.enabled);
            if (disabled != null) disabled.enabled = true;
            weaponsTaken = System.Math.Max(0, weaponsTaken - 1);
        }
    }

    /// <summary>Charges while a player stands in it; a full charge completes it.</summary>
    public class BossPylon : MonoBehaviour
    {
        public Vector3 startPosition;
        public bool charging;
        public bool completed;
        public float chargeProgress;
        public float currentChargeTime = 5f;
        private Enemy _boss;

        public void Set(Enemy boss) => _boss = boss;

        public void Reset()
        {
            completed = false;
            charging = false;
            chargeProgress = 0f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            var player = MyPlayer.Instance;
            var body = player != null ? player.GetComponentInChildren<Collider>() : null;
            var zone = GetComponentInChildren<Collider>();
            bool inside = body != null && zone != null && zone.bounds.Intersects(body.bounds);
            if (inside && !charging) OnTriggerEnter();
            else if (!inside && charging) OnTriggerExit();
            if (!completed) ChargeUpdate();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerEnter() => charging = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerExit() => charging = false;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ChargeUpdate()
        {
            if (!charging || completed) return;
            chargeProgress = Mathf.Clamp01(chargeProgress + MyTime.deltaTime / currentChargeTime);
            if (chargeProgress >= 1f) Complete();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Complete()
        {
            completed = true;
            charging = false;
            FindObjectOfType<FinalFightController>()?.OnPylonCharged();
        }
    }
}

namespace Il2CppAssets.Scripts.UI.HUD
{
    /// <summary>The stage's objective shown on the HUD; beating the stage boss completes it.</summary>
    public class ObjectiveUi : MonoBehaviour
    {
        public string currentObjective = "Defeat the final boss";

        public void OnStageBossDied() => currentObjective = null;
    }
}
