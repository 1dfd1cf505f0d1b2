using HarmonyLib;
using Il2Cpp;

namespace Multibonk.Modules.Session;

/// <summary>
/// Session-owned observation of the game's character selection. The original
/// method always runs; the chosen character data is cached and reported to the session.
/// </summary>
[HarmonyPatch(typeof(CharacterInfoUI), nameof(CharacterInfoUI.OnCharacterSelected),
    new System.Type[] { typeof(MyButtonCharacter) })]
internal static class CharacterSelectionPatch
{
    [HarmonyPostfix]
    private static void Postfix(MyButtonCharacter btn)
    {
        // Exceptions are logged and swallowed, so a failure here never propagates into the game's
        // selection handler.
        try
        {
            // A selection without character data is ignored.
            if (btn == null || btn.characterData == null) return;
            ModuleHost.PlayerSync.CacheCharacterData(btn.characterData);
            ModuleHost.Session.ObserveLocalCharacterSelection(btn.characterData);
            Log.Info($"[Session] Observed local game character selection: {btn.characterData.eCharacter}.");
        }
        catch (System.Exception exception)
        {
            Log.Error($"[Session] Character-selection postfix threw: {exception}");
        }
    }
}
