using System.Diagnostics;
using Il2Cpp;
using Il2CppAssets.Scripts.Player.Movement;

namespace Multibonk.Modules.Control;

static partial class BotMovementControl
{
    /// <summary>
    /// Called with each frame's input before the game stores it: while a move is active, the
    /// input steers the player in the move's direction.
    /// </summary>
    internal static void Apply(PlayerMovement movement, ref InputState input)
    {
        if (!Enabled) return;
        inputCalls++;
        if (expires == 0) return;
        if (Stopwatch.GetTimestamp() >= expires) { Stop(); return; }
        input.move = direction;
        appliedInputs++;
    }

    /// <summary>Counts the movement steps the game runs.</summary>
    internal static void BeforeMovement(PlayerMovement movement)
    {
        if (Enabled) movementTicks++;
    }
}
