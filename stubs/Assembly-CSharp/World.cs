// Stand-in for the game's scenes: built in code, not loaded from files.
using Il2Cpp;
using Il2CppAssets.Scripts.Actors.Player;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace StandIn
{
    public static class World
    {
        public const string MainMenu = "MainMenu";
        public const string Stage = "Stage";

        /// <summary>Registers the scenes and opens the main menu.</summary>
        public static void Build()
        {
            Engine.RegisterScene(MainMenu, BuildMainMenu);
            Engine.RegisterScene(Stage, BuildStage);
            SceneManager.LoadScene(MainMenu);
        }

        private static void BuildMainMenu()
        {
            var mapSelection = new GameObject("Map Selection");
            mapSelection.AddComponent<MapSelectionUi>();
            mapSelection.SetActive(false);
            new GameObject("Main Menu").AddComponent<MainMenu>().mapSelection = mapSelection;
            var characters = new GameObject("Character Menu");
            characters.AddComponent<CharacterInfoUI>();
            characters.AddComponent<CharacterMenu>().TryInit();
        }

        private static void BuildStage()
        {
            GameManager.Instance = new GameObject("Game Manager").AddComponent<GameManager>();
            var player = new GameObject("Player");
            player.AddComponent<Rigidbody>();
            player.AddComponent<CapsuleCollider>();
            player.AddComponent<PlayerRenderer>();
            var model = new GameObject("Model");
            model.transform.SetParent(player.transform);
            model.AddComponent<MeshRenderer>();
            MyPlayer.Instance = player.AddComponent<MyPlayer>();
        }
    }
}
