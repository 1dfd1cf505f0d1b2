// Stand-in for the game's local player: its body, its renderer and the level-up it reacts to.
using System.Runtime.CompilerServices;
using Il2Cpp;
using Il2CppAssets.Scripts.UI.InGame.Levelup;
using Il2CppAssets.Scripts.UI.InGame.Rewards;
using Il2CppInventory__Items__Pickups.Xp_and_Levels;
using UnityEngine;

namespace Il2Cpp
{
    /// <summary>Turns its body toward the way it last moved.</summary>
    public class PlayerRenderer : MonoBehaviour
    {
        private Vector3 _last;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            var moved = transform.position - _last;
            _last = transform.position;
            moved.y = 0f;
            if (moved.sqrMagnitude > 1e-6f)
                transform.eulerAngles = new Vector3(0f, System.MathF.Atan2(moved.x, moved.z) * 180f / System.MathF.PI, 0f);
        }
    }
}

namespace Il2CppAssets.Scripts.Actors.Player
{
    /// <summary>The local player. Its inventory lasts the whole run; each level reached opens the level-up screen.</summary>
    public class MyPlayer : MonoBehaviour
    {
        public static MyPlayer Instance { get; internal set; }
        public PlayerInventory inventory;

        static MyPlayer() => PlayerXp.A_LevelUp += _ => { if (Instance != null) Instance.OnLevelUp(); };

        public bool IsDead() => inventory.playerHealth.dead;

        private void Update()
        {
            if (!Il2CppAssets.Scripts.Utility.MyTime.paused) inventory.weaponInventory.Tick();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnLevelUp() => EncounterWindows.Instance?.AddEncounter(EEncounter.LevelUp);

        public void TeleportPlayerImmediate(Vector3 position, Vector3 forward, Vector3 cameraForward, float delay) => transform.position = position;
    }
}
