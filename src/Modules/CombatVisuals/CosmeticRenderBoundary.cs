/*
 * Runs a render callback and returns any exception it throws, else null.
 */
namespace Multibonk.Modules.CombatVisuals;

internal static class CosmeticRenderBoundary
{
    internal static Exception? Apply(Action render)
    {
        try { render(); return null; }
        catch (Exception e) { return e; }
    }
}
