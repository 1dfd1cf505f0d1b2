// Stand-in for the game's scenes: built in code, not loaded from files.
using UnityEngine;

namespace StandIn
{
    public static class World
    {
        public const string MainMenu = "MainMenu";

        /// <summary>Registers the scenes and opens the main menu.</summary>
        public static void Build()
        {
            Engine.RegisterScene(MainMenu, () => new GameObject("Main Menu"));
            UnityEngine.SceneManagement.SceneManager.LoadScene(MainMenu);
        }
    }
}
