/*
 * Adds pin rows to tower and wall capacity cards and to unit evolution cards on outpost plots.
 * Capacity cards are handled in a Draw postfix. Evolution cards need a transpiler that calls
 * Attach right after DisplayCosts, passing the unit and card locals. EvolutionPlot holds the
 * outpost grid button during GenerateSelection, so that Attach can tell outpost selections apart
 * and tie the pin to that plot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Buildings;
using SuperFantasyKingdom.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PinABuildCost;

// Tower and wall raises/upgrades use the existing portal card.
[HarmonyPatch(typeof(UIBuildingOverlayElementPortal), nameof(UIBuildingOverlayElementPortal.Draw),
    new[] { typeof(Building) })]
internal static class CapacityCards
{
    // This is bound once to the portal's private GetCost, which takes a quantity.
    private static readonly Func<UIBuildingOverlayElementPortal, int, ResourceAmount[]> Price =
        AccessTools.MethodDelegate<Func<UIBuildingOverlayElementPortal, int, ResourceAmount[]>>(
            AccessTools.Method(typeof(UIBuildingOverlayElementPortal), "GetCost"));

    private static void Postfix(UIBuildingOverlayElementPortal __instance, Building building, GameObject __result)
    {
        if (__result == null) return;
        PinPlugin.TryAttach(() =>
        {
            // The label is read from the card's TextName child.
            string label = __result.transform.Find("TextName").GetComponent<TMP_Text>().text;
            var row = PinRow.Create(__result, __result.GetComponent<Button>(), ForCapacity(building, __instance, label));
            GamepadManager.Instance.SetGameObjectToSelect(row.gameObject);
        });
    }

    internal static PinTarget ForCapacity(Building building, UIBuildingOverlayElementPortal portal, string label)
    {
            // With 2 upgrades the pin is level 3, and it completes at quantity 3 or when
            // TrackRemoval reports the card retired, a null result counting as not retired.
            ResourceType resource = building.GetBuildingType() == BuildingType.ConcentricWalls
                ? ResourceType.WallUpgrades : ResourceType.TowerUpgrades;
            int next = building.GetResourceQuantity(resource) + 1;
            Func<bool> retired = UpgradeCards.TrackRemoval(building, portal);
            var needsSpace = AccessTools.FieldRefAccess<UIBuildingOverlayElementPortal, bool>(
                "checkIfSpaceForUnit");
            // Buying also needs daytime and, when checkIfSpaceForUnit is set, room for another
            // unit.
            return new PinTarget(building, building.GetTitle() + " · " + label,
                () => Price(portal, building.GetResourceQuantity(resource)), next,
                cost => ResourceManager.Instance.CanBeBuilt(cost) && !DaytimeManager.Instance.IsNight()
                    && (!needsSpace(portal) || UnitManager.Instance.CanAddMoreUnits()),
                () => (retired?.Invoke() ?? false) || building.GetResourceQuantity(resource) >= next, "capacity", null, portal);
    }
}

[HarmonyPatch(typeof(UIOverlayBuildingSelection), nameof(UIOverlayBuildingSelection.GenerateSelection))]
internal static class EvolutionPlot
{
    internal static GameObject Current;

    /// <summary>
    /// The previous plot is kept in __state, and sizes other than outposts clear Current.
    /// </summary>
    private static void Prefix(GameObject gridButton, BuildingSize size, out GameObject __state)
    {
        __state = Current;
        Current = size == BuildingSize.Outpost ? gridButton : null;
    }

    /// <summary>
    /// A finalizer restores the previous plot even if GenerateSelection throws.
    /// </summary>
    private static void Finalizer(GameObject __state) => Current = __state;
}

[HarmonyPatch(typeof(UIOverlayBuildingSelection), nameof(UIOverlayBuildingSelection.AddUnitButtons))]
internal static class EvolutionCards
{
    internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> list = instructions.ToList();
        MethodInfo price = AccessTools.Method(typeof(UnitManager), "GetUpgradeCost", new[] { typeof(UnitBase) });
        MethodInfo display = AccessTools.Method(typeof(UIOverlayBuildingSelection), "DisplayCosts");
        int costAt = list.FindIndex(i => i.Calls(price));
        int displayAt = list.FindIndex(i => i.Calls(display));
        // The patch needs exactly one call to each method, DisplayCosts at least three
        // instructions after the cost call, and both anchors loading locals.
        if (costAt < 1 || displayAt < costAt + 3 || !BuildCards.LoadsLocal(list[costAt - 1].opcode) || !BuildCards.LoadsLocal(list[displayAt - 2].opcode)
            || list.Count(i => i.Calls(display)) != 1 || list.Count(i => i.Calls(price)) != 1)
            return PinPlugin.UnsupportedLayout(list, "evolution outpost");
        // The local loaded before GetUpgradeCost becomes the unit, and the local loaded two
        // instructions before DisplayCosts becomes the card.
        list.InsertRange(displayAt + 1, new[] { new CodeInstruction(list[costAt - 1].opcode, list[costAt - 1].operand),
            new CodeInstruction(list[displayAt - 2].opcode, list[displayAt - 2].operand),
            CodeInstruction.Call(typeof(EvolutionCards), nameof(EvolutionCards.Attach)) });
        return list;
    }

    private static void Attach(Unit unit, GameObject card)
    {
        PinPlugin.TryAttach(() =>
        {
            GameObject plot = EvolutionPlot.Current;
            // Cards built outside an outpost selection get no pin.
            if (plot == null) return;
            PinTarget evolution = ForPlot(unit, plot, card.transform.Find("TextName").GetComponent<TMP_Text>().text);
            PinRow.Create(card, card.GetComponent<Button>(), evolution);
        });
    }

    /// <summary>
    /// Evolving needs an active plot, a rank-2 unit that can rank up, and an affordable first cost.
    /// Because Unity's == treats a destroyed plot as null, the pin completes once the plot is
    /// destroyed or inactive or the unit has evolved.
    /// </summary>
    internal static PinTarget ForPlot(Unit unit, GameObject plot, string title) =>
        new PinTarget(unit, title + " · Outpost", () => new[] { UnitManager.Instance.GetUpgradeCost(unit) }, 0,
            cost => plot != null && plot.activeInHierarchy && unit.GetRank() == 2 && unit.CanRankUp()
                && ResourceManager.Instance.CanBeBuilt(cost[0]), () => plot == null || !plot.activeInHierarchy || unit.IsEvolved(), "evolution", null, plot);
}
