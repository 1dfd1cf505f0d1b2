// Stand-in for the game's boss arenas and portals: a spawner summons the stage boss, its defeat shows the portal to the next stage.
using Il2CppAssets.Scripts.Actors.Enemies;
using Il2CppAssets.Scripts.Managers;
using UnityEngine;

namespace Il2Cpp
{
    /// <summary>Summons the stage boss; once every boss it summoned is dead, its reward portal appears.</summary>
    public class InteractableBossSpawner : BaseInteractable
    {
        public Il2CppSystem.Collections.Generic.List<Enemy> bossEnemies;
        public int numBossesDefeated;
        public GameObject portal;
        public bool activated;

        /// <summary>Once activated, the portal may appear when no summoned boss is left.</summary>
        public bool CanSpawnPortal() => activated && (bossEnemies == null || bossEnemies.Count == 0);

        public override bool Interact()
        {
            if (activated) return false;
            activated = true;
            bossEnemies = EnemyManager.Instance.summonerController.SpawnStageBoss(transform.position + new Vector3(0f, 0f, 8f));
            return true;
        }

        /// <summary>A listed boss counts as defeated the moment it dies.</summary>
        public void BossDied(Enemy boss)
        {
            if (bossEnemies == null || !bossEnemies.Remove(boss)) return;
            numBossesDefeated++;
            if (bossEnemies.Count == 0 && portal != null) portal.SetActive(true);
        }

        private void Update()
        {
            if (!activated || bossEnemies == null || bossEnemies.Count == 0) return;
            for (int i = bossEnemies.Count - 1; i >= 0; i--)
            {
                if (bossEnemies[i] != null && !bossEnemies[i].IsDead()) continue;
                bossEnemies.RemoveAt(i);
                numBossesDefeated++;
            }
            if (bossEnemies.Count == 0 && portal != null) portal.SetActive(true);
        }
    }

    /// <summary>On the final stage: starts the final fight.</summary>
    public class InteractableBossSpawnerFinal : BaseInteractable
    {
        public bool activated;

        public override bool Interact()
        {
            if (activated) return false;
            activated = true;
            Object.FindObjectOfType<FinalFightController>()?.StartFight();
            return true;
        }
    }

    /// <summary>Takes the run to the next stage once the player has gone through; the last regular stage leads to the final stage.</summary>
    public class InteractablePortal : BaseInteractable
    {
        private bool _entered;

        public override bool Interact()
        {
            if (_entered) return false;
            _entered = true;
            return true;
        }

        private void Update()
        {
            if (!_entered) return;
            _entered = false;
            if (MapController.IsLastStage()) MapController.LoadFinalStage();
            else MapController.LoadNextStage();
        }
    }

    /// <summary>The way out after the final boss: using it wins the run.</summary>
    public class InteractablePortalFinal : BaseInteractable
    {
        public override bool Interact()
        {
            if (GameManager.Instance == null || GameManager.Instance.isGameOver) return false;
            GameManager.Instance.OnVictory();
            return true;
        }
    }

    /// <summary>Holds the final stage's exit, shown once the final boss is beaten.</summary>
    public class FianlBossCinematic : MonoBehaviour
    {
        public GameObject finalPortal;
    }
}
