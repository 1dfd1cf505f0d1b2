// Stand-in for the game's own clock over the engine's time.
namespace Il2CppAssets.Scripts.Utility
{
    public static class MyTime
    {
        public static bool paused { get; internal set; }
    }
}
