/*
 * Reports each successful live placement to the plugin's Built handler, passing the prototype
 * rather than the placed instance. A null result or a missing plugin instance does nothing.
 */
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Buildings;

namespace PinABuildCost
{
    // Live placement only; reload never marks restored buildings.
    [HarmonyPatch(typeof(CityManager), nameof(CityManager.Build),
        new[] { typeof(BuildingCity), typeof(UnityEngine.Vector2), typeof(bool) })]
    internal static class BuildCompletion
    {
        private static void Postfix(BuildingCity buildingPrototype, bool fromSave, BuildingCity __result)
        {
            if (!fromSave && __result != null)
                PinPlugin.Instance?.Built(buildingPrototype);
        }
    }
}
