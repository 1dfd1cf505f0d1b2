// Stand-in for the game's run managers: the stage sequence and the game manager of a stage.
using System.Runtime.CompilerServices;
using Il2Cpp;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Il2Cpp
{
    public enum EMap { Forest, Desert }

    public class MapData : Object
    {
        public EMap eMap;
    }

    /// <summary>One per stage; it starts play once the stage has been built.</summary>
    public class GameManager : MonoBehaviour
    {
        public static GameManager Instance { get; internal set; }
        public bool isGameOver;
        private bool _playing;

        public bool IsPlaying() => _playing;

        private void Start() => StartPlaying();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartPlaying() => _playing = true;
    }
}

namespace Il2CppAssets.Scripts.Managers
{
    /// <summary>The run's stages: each loads a new stage scene; the last one is the final stage.</summary>
    public static class MapController
    {
        public static MapData currentMap;
        public static RunConfig runConfig;
        public static int index;
        private static bool _finalStage;

        public static int GetStageIndex() => index;
        public static bool IsFinalBossStage() => _finalStage;
        public static bool IsMainMenu() => SceneManager.GetActiveScene().name == StandIn.World.MainMenu;

        internal static void StartNewMap(RunConfig config)
        {
            runConfig = config;
            currentMap = config.mapData;
            index = 0;
            _finalStage = false;
            SceneManager.LoadScene(StandIn.World.Stage);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadNextStage()
        {
            index++;
            SceneManager.LoadScene(StandIn.World.Stage);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadFinalStage()
        {
            index++;
            _finalStage = true;
            SceneManager.LoadScene(StandIn.World.Stage);
        }
    }
}
