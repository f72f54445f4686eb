using System.Collections.Generic;
using HarmonyLib;

namespace IxreVia;

// Keeps the mimic out of the director's pick in solo runs unless the debug
// setting allows it.
[HarmonyPatch(typeof(EnemyDirector), "PickEnemies")]
internal static class MimicPickPatch
{
    /// <summary>
    /// The parameter name must match the game method's argument for Harmony to bind it.
    /// </summary>
    private static void Prefix(ref List<EnemySetup> _enemiesList)
    {
        if (MimicBuilder.Setup == null || _enemiesList == null || !_enemiesList.Contains(MimicBuilder.Setup)) return;
        if (R.Multiplayer || Settings.DebugSolo.Value) return;
        // The list is replaced with a copy rather than edited, so the caller's list still holds
        // the mimic for later picks.
        var copy = new List<EnemySetup>(_enemiesList);
        copy.Remove(MimicBuilder.Setup);
        _enemiesList = copy;
    }
}
