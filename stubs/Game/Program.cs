// Stand-in for the game's executable with the mod loader in it: builds the world, loads the mod as the loader does and runs the frame loop until it is stopped.
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using MelonLoader;

namespace StandIn
{
    public static class Program
    {
        private const float FrameSeconds = 1f / 30f;

        public static int Main()
        {
            World.Build();

            // The loader finds the mod class through the assembly's MelonInfo, creates it, applies every
            // Harmony patch of the mod assembly, then initialises it.
            var assembly = Assembly.Load("Multibonk");
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>();
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            MelonLogger.Msg($"Loading {info.Name} {info.Version}.");
            new Harmony(info.Name).PatchAll(assembly);
            Call(mod.OnInitializeMelon);

            var stop = new ManualResetEventSlim(false);
            var stopped = new ManualResetEventSlim(false);
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (_, _) => { stop.Set(); stopped.Wait(TimeSpan.FromSeconds(5)); };

            string shown = null;
            var clock = Stopwatch.StartNew();
            long frames = 0;
            var previous = TimeSpan.Zero;
            while (!stop.IsSet)
            {
                // As in the engine, a frame advances the clocks by the real time since the previous one, so frames lost to a stall are not replayed.
                var start = clock.Elapsed;
                Engine.Update((float)(start - previous).TotalSeconds);
                previous = start;
                Call(mod.OnUpdate);
                Engine.LateUpdate();
                Call(mod.OnLateUpdate);
                Engine.BeginGui();
                Call(mod.OnGUI);
                if (Engine.GuiText != shown)
                {
                    shown = Engine.GuiText;
                    Console.WriteLine($"[GUI] {shown}");
                }
                frames++;
                var wait = start + TimeSpan.FromSeconds(FrameSeconds) - clock.Elapsed;
                if (wait > TimeSpan.Zero) stop.Wait(wait);
            }

            Call(mod.OnApplicationQuit);
            MelonLogger.Msg($"Game stopped after {frames} frames.");
            stopped.Set();
            return 0;
        }

        /// <summary>An exception from a mod callback is logged and the game goes on, as under the loader.</summary>
        private static void Call(Action callback)
        {
            try { callback(); }
            catch (Exception e) { MelonLogger.Error($"Mod callback {callback.Method.Name} threw: {e}"); }
        }
    }
}
