// Stand-in for the game's run managers: the stage sequence and the game manager of a stage.
using System.Runtime.CompilerServices;
using Il2Cpp;
using Il2CppAssets.Scripts.Actors.Player;
using Il2CppAssets.Scripts.Inventory__Items__Pickups.GoldAndMoney;
using Il2CppAssets.Scripts.Utility;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Il2Cpp
{
    public enum EMap { Forest, Desert }

    public class MapData : Object
    {
        public EMap eMap;
    }

    /// <summary>One per stage: play starts once the stage is generated; the clock runs while playing.</summary>
    public class GameManager : MonoBehaviour
    {
        public static GameManager Instance { get; internal set; }
        public bool isGameOver;
        public bool isVictory;
        public int bossCurses;
        public LayerMask whatIsGround = 1;
        public LayerMask whatIsGroundAndObjects = 1 | (1 << StandIn.World.ObjectLayer);
        private bool _playing;

        public bool IsPlaying() => _playing && !isGameOver;
        public bool HasEnteredBossRoom() => FinalFightController.isFightingFinalBoss;
        public float GetStageTimeMax() => 600f;
        public PlayerMovement GetPlayerMovement() => MyPlayer.Instance?.GetComponent<PlayerMovement>();

        private void Update()
        {
            if (!_playing)
            {
                var map = FindObjectOfType<MapGenerationController>();
                if (map == null || map.generated) StartPlaying();
                return;
            }
            if (!isGameOver) MyTime.Advance();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartPlaying() => _playing = true;

        /// <summary>The player died: the run is over and the death window shows.</summary>
        public void OnDied()
        {
            if (isGameOver) return;
            isGameOver = true;
            MyTime.Pause();
            var screen = isVictory ? FindObjectOfType<VictoryScreen>()?.content : FindObjectOfType<DeathScreen>()?.deadUiWindow;
            screen?.SetActive(true);
        }

        public void OnVictory()
        {
            isVictory = true;
            OnDied();
        }
    }
}

namespace Il2CppAssets.Scripts.Managers
{
    /// <summary>The run's stages: each loads a new stage scene; after the last regular stage comes the final stage.</summary>
    public static class MapController
    {
        public const int RegularStages = 3;
        public static MapData currentMap;
        public static RunConfig runConfig;
        public static int index;
        private static bool _finalStage;

        public static int GetStageIndex() => index;
        public static bool IsFinalBossStage() => _finalStage;
        public static bool IsLastStage() => !_finalStage && index >= RegularStages - 1;
        public static bool IsTierFinalStage() => IsLastStage();
        public static bool IsMainMenu() => SceneManager.GetActiveScene().name == StandIn.World.MainMenu;

        internal static void StartNewMap(RunConfig config)
        {
            runConfig = config;
            currentMap = config.mapData;
            index = 0;
            _finalStage = false;
            MyTime.NewRun();
            MoneyUtility.NewRun();
            StandIn.World.NewRun();
            SceneManager.LoadScene(StandIn.World.Stage);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadNextStage()
        {
            index++;
            MyTime.stageTimer = 0f;
            SceneManager.LoadScene(StandIn.World.Stage);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadFinalStage()
        {
            index++;
            _finalStage = true;
            MyTime.stageTimer = 0f;
            SceneManager.LoadScene(StandIn.World.FinalStage);
        }

        /// <summary>Straight from the menu to the final fight.</summary>
        public static void TestFinalBoss()
        {
            StartNewMap(runConfig ?? new RunConfig { mapData = new MapData { eMap = EMap.Forest } });
            LoadFinalStage();
        }
    }
}
