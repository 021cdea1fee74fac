/*
 * Adds a pin row to the upgrade card that Draw creates. The prefix records the overlay selection's
 * child count, and the postfix scans only children added after that. It attaches to the first
 * child that has both a purchase button and a title, then moves gamepad selection onto the new
 * row. Price is bound once to the private GetCosts method.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Buildings;
using SuperFantasyKingdom.UI;

namespace PinABuildCost
{
    [HarmonyPatch(typeof(UIBuildingOverlayElementUpgrade), nameof(UIBuildingOverlayElementUpgrade.Draw), new[] { typeof(Building) })]
    internal static class UpgradeCards
    {
        private static readonly Func<UIBuildingOverlayElementUpgrade, Building, ResourceAmount[]> Price =
            AccessTools.MethodDelegate<Func<UIBuildingOverlayElementUpgrade, Building, ResourceAmount[]>>(
                AccessTools.Method(typeof(UIBuildingOverlayElementUpgrade), "GetCosts"));

        // The count travels to the postfix through __state, so cards that existed before this Draw
        // are never rescanned.
        private static void Prefix(out int __state)
        {
            __state = OverlayManager.Instance.GetOverlaySelection().childCount;
        }

        private static void Postfix(UIBuildingOverlayElementUpgrade __instance, Building building, int ___amountOfUpgrades, int __state)
        {
            // A building already at or past the upgrade limit gets no row.
            if (building.GetUpgradeAmount() >= ___amountOfUpgrades)
                return;
            Transform overlay = OverlayManager.Instance.GetOverlaySelection();
            for (int i = __state; i < overlay.childCount; i++)
            {
                Transform card = overlay.GetChild(i);
                Button purchase = card.Find("Upgrade/Container/Button")?.GetComponent<Button>();
                TMP_Text title = card.Find("Upgrade/Title")?.GetComponent<TMP_Text>();
                if (purchase == null || title == null)
                    continue;

                PinPlugin.TryAttach(() =>
                {
                    PinTarget target = ForUpgrade(building, __instance, title.text);
                    PinRow row = PinRow.Create(card.gameObject, purchase, target,
                        purchase.transform.parent as RectTransform, null, purchase.transform as RectTransform);
                    GamepadManager.Instance.SetGameObjectToSelect(row.gameObject, false);
                });
                break;
            }
        }

        internal static PinTarget ForUpgrade(Building building, UIBuildingOverlayElementUpgrade upgrade, string label)
        {
            // The level is the next upgrade number, the current amount plus one. The cost is read
            // through Price on every call, so it stays current. Availability needs both
            // CanBeUpgraded and the game's resource check.
            return new PinTarget(building, building.GetTitle() + " · " + label,
                () => Price(upgrade, building), building.GetUpgradeAmount() + 1,
                cost => building.CanBeUpgraded() && ResourceManager.Instance.CanBeBuilt(cost),
                TrackRemoval(building, upgrade), definition: upgrade);
        }

        internal static UIBuildingOverlay Overlay(Building building) => building.GetComponent<UIBuildingOverlay>();

        // Returns null, meaning removal is not tracked, when the element isn't in the overlay's
        // buttons now. Otherwise the check reports removal once the overlay is destroyed (Unity's
        // overloaded null test) or the element leaves the list.
        internal static Func<bool> TrackRemoval(Building building, UIBuildingOverlayElement element)
        {
            UIBuildingOverlay overlay = Overlay(building);
            if (overlay == null || overlay.buttons?.Contains(element) != true)
                return null;
            return () => overlay == null || overlay.buttons?.Contains(element) != true;
        }
    }
}
