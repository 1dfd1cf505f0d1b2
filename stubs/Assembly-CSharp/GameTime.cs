// Stand-in for the game's own clock: pause, time scale and the stage and run timers.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2CppAssets.Scripts.Utility
{
    /// <summary>The game's clock over the engine's: pausing stops the game (its delta time is 0); the timers advance while a stage plays.</summary>
    public static class MyTime
    {
        public static bool paused { get; private set; }
        /// <summary>The game's frame time; 0 while paused.</summary>
        public static float deltaTime;
        public static float stageTimer;
        public static float finalSwarmTimer;
        public static float runTimer;
        public static float timeScale { get; private set; } = 1f;
        private static float _scaleUntil = -1f;

        public static void Pause() => paused = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Unpause() => paused = false;

        /// <summary>Slows (or speeds) the game for a while, in unscaled seconds.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetTimeScale(float newTimeScale, float duration)
        {
            timeScale = newTimeScale;
            _scaleUntil = Time.unscaledTime + duration;
            Time.timeScale = newTimeScale;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ResetTimeScale()
        {
            timeScale = 1f;
            _scaleUntil = -1f;
            Time.timeScale = 1f;
        }

        /// <summary>The game manager calls this every frame of a stage.</summary>
        internal static void Advance()
        {
            if (_scaleUntil >= 0f && Time.unscaledTime >= _scaleUntil) ResetTimeScale();
            deltaTime = paused ? 0f : Time.deltaTime;
            if (paused) return;
            stageTimer += Time.deltaTime;
            runTimer += Time.deltaTime;
        }

        internal static void NewRun()
        {
            stageTimer = runTimer = finalSwarmTimer = 0f;
            paused = false;
            ResetTimeScale();
        }
    }
}
