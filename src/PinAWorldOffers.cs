/*
 * Adds a pin row to world offers shown in compact overlay messages, where the price and the accept
 * button share one panel. ForCallback works out the offer from the accept callback's target object
 * and method name. It then builds a PinTarget, tagged "world", whose price, permission and
 * completion delegates are read again on every check. A second patch tells the plugin when a
 * placeholder unlock is upgraded, unless the upgrade is being loaded from a save.
 */
using System;
using System.Text.RegularExpressions;
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Buildings;
using SuperFantasyKingdom.Clickable;
using SuperFantasyKingdom.UI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace PinABuildCost;

// Compact world offers put the price and accept control in the same UIOverlayMessage.
[HarmonyPatch(typeof(UIOverlayMessage), nameof(UIOverlayMessage.SetAccept),
    new[] { typeof(ResourceAmount), typeof(UnityAction), typeof(bool) })]
internal static class WorldBuildOffers
{
    // Offers that have no accept button or no callback get no pin.
    private static void Postfix(ResourceAmount resourceAmount, UnityAction call, Button __result)
    {
        if (__result == null || call == null) return;
        PinPlugin.TryAttach(() =>
        {
            PinTarget target = ForCallback(call, resourceAmount);
            if (target == null) return;
            // The accept button's parent is the shared panel, and the row is laid out against the
            // accept button and its sibling named Cancel.
            RectTransform panel = (RectTransform)__result.transform.parent;
            PinRow.Create(panel.gameObject, __result, target, panel,
                __result.transform as RectTransform, panel.Find("Cancel") as RectTransform);
        });
    }

    // A callback whose Target is not a MonoBehaviour passes a null source, which matches no branch
    // and yields no pin.
    internal static PinTarget ForCallback(UnityAction call, ResourceAmount quote) =>
        ForSource(call.Target as MonoBehaviour, call.Method.Name, quote);

    internal static PinTarget ForSource(MonoBehaviour source, string method, ResourceAmount quote)
    {
        // The bonfire count is captured when the offer opens, so with 2 unlocked the pin is level
        // 3 and completes once the count passes 2.
        if (source is BuildingWitch witch && method == "UnlockBonfire")
        {
            int count = RaceDataManager.Instance.GetBonfiresUnlocked();
            return Single(witch, "Bonfire Unlock", () => quote,
                () => RaceDataManager.Instance.GetBonfiresUnlocked() > count, count + 1);
        }
        // Every other supported offer runs through a method named Callback.
        if (method != "Callback") return null;

        if (source is RepairableBuilding repair)
        {
            // The repair is titled after the building it spawns, which is read from a private
            // field.
            var city = AccessTools.FieldRefAccess<RepairableBuilding, BuildingCity>(repair, "toSpawn");
            return Single(repair, city.GetTitle(), () => repair.cost);
        }
        if (source is BuildingSpotWorld spot)
        {
            // The title falls back to the enum name when there is no resource data, and the total
            // is re-read from a private method while keeping the quoted resource type.
            ResourceType resourceType = AccessTools.FieldRefAccess<BuildingSpotWorld, ResourceType>(spot, "resource");
            string category = RaceManager.Instance.GetResourceData(resourceType)?.GetName() ?? resourceType.ToString();
            var price = AccessTools.MethodDelegate<Func<BuildingSpotWorld, int>>(
                AccessTools.Method(typeof(BuildingSpotWorld), "GetTotalCost"));
            return Single(spot, category + " · Rebuild", () => new ResourceAmount(quote.type, price(spot)));
        }
        if (source is BuildingWorldStartingResource site)
        {
            // Next is fixed when the offer opens, so at upgrade 0 the pinned tier is 1 and is
            // priced from cost[0].
            int next = site.GetUpgrade() + 1;
            var field = AccessTools.FieldRefAccess<BuildingWorldStartingResource, ResourceAmount[]>("cost");
            return StartingTier(site, Title(site), next, () => field(site), site.GetUpgrade,
                () => ResourceManager.Instance.GetStars() >= AccessTools.FieldRefAccess<BuildingWorldStartingResource, int>(site, "requiredStars"),
                cost => ResourceManager.Instance.CanBeBuilt(cost));
        }
        if (source is RaceUnlockablePlaceholder unlock)
        {
            // This branch has no completion delegate, since the Upgrade postfix below notifies the
            // plugin instead.
            return Single(unlock, Title(unlock),
                () => AccessTools.FieldRefAccess<RaceUnlockablePlaceholder, ResourceAmount>(unlock, "cost"), null, 0,
                () => { RaceEvent need = AccessTools.FieldRefAccess<RaceUnlockablePlaceholder, RaceEvent>(unlock, "requirement");
                    return need == RaceEvent.None || RaceDataManager.Instance.HasRaceEventFlag(need); });
        }
        return null;
    }

    // Starting sites keep their tiers in a ResourceAmount[]; the next tier is offered on its own.
    internal static PinTarget StartingTier(Component site, string title, int next, Func<ResourceAmount[]> tiers,
        Func<int> level, Func<bool> unlocked, Func<ResourceAmount[], bool> affordable) =>
        new PinTarget(site, title,
            () => { ResourceAmount[] costs = tiers(); return costs != null && next > 0 && next <= costs.Length ? new[] { costs[next - 1] } : null; },
            next, cost => unlocked() && affordable(cost),
            () => level() >= next || next > (tiers()?.Length ?? 0), "world");

    // A blank title falls back to the object name, so "GoldMine(Clone)" becomes "Gold Mine".
    private static string Title(BuildingWorld site)
    {
        string title = site.GetTitle();
        return string.IsNullOrWhiteSpace(title)
            ? Regex.Replace(site.name.Replace("(Clone)", "").Trim(), "(?<=[a-z])(?=[A-Z])", " ") : title;
    }

    // A single price is wrapped into a one-element array, and the optional allowed gate must pass
    // before CanBeBuilt is checked.
    private static PinTarget Single(Component owner, string title, Func<ResourceAmount> price,
        Func<bool> complete = null, int level = 0, Func<bool> allowed = null) =>
        new PinTarget(owner, title, () => new[] { price() }, level,
            cost => (allowed == null || allowed()) && ResourceManager.Instance.CanBeBuilt(cost), complete, "world");
}

[HarmonyPatch(typeof(RaceUnlockablePlaceholder), nameof(RaceUnlockablePlaceholder.Upgrade))]
internal static class WorldUnlockCompletion
{
    private static void Postfix(RaceUnlockablePlaceholder __instance, bool fromSave)
    {
        // Upgrades loaded from a save are skipped, and so is the call when no plugin instance
        // exists.
        if (!fromSave) PinPlugin.Instance?.Completed(__instance, "world");
    }
}
