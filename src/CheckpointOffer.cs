/*
 * Records a pinned offer as plain strings, numbers and a position so that the same offer can be
 * found again later, and turns that record back into a live pin. Capture reads a PinTarget's
 * source and definition into the fields. Resolve dispatches on kind to a lookup for world sources,
 * unit evolutions, new building designs, or choices on a placed building's overlay. Every lookup
 * goes through Unique, so a record matching zero or several candidates resolves to null. The
 * choice and world paths also drop a pin whose level no longer equals the stored tier or that is
 * already finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Buildings;
using SuperFantasyKingdom.Clickable;
using SuperFantasyKingdom.UI;
using UnityEngine;
using UnityEngine.Localization;

namespace PinABuildCost;

// Sources share no common base type, so Capture stores the kind of action and
// Resolve picks the matching lookup from it.
internal sealed class CheckpointOffer
{
    /// <summary>
    /// kind names the action ("build", "upgrade", "castle", "capacity", "evolution", "world" or a
    /// "mod:" prefix); asset is the object name without "(Clone)"; component is assembly and type
    /// joined by '/'; choice tells apart offers that share one source.
    /// </summary>
    public string? kind, asset, component, choice;
    /// <summary>
    /// tier is the pin's Level at capture; buildingType and size hold enum values as ints; unitId
    /// is set only for unit evolutions.
    /// </summary>
    public int tier, buildingType, size, unitId;
    /// <summary>
    /// World position of the source, or of the evolution plot, compared within 0.001 by At.
    /// </summary>
    public float x, y;
    /// <summary>
    /// Set only for custom kinds whose building has no valid scene, so FindCustomOwner searches the
    /// race's building prefabs instead of live objects.
    /// </summary>
    public bool prefabOwner;
    static string Asset(string name) => name.Replace("(Clone)", "").Trim();
    /// <summary>
    /// Joins the assembly's simple name and the full type name with '/'; FindCustomOwner splits on
    /// the first '/' to load the type again.
    /// </summary>
    static string TypeId(object value) => value.GetType().Assembly.GetName().Name + "/" + value.GetType().FullName;
    /// <summary>
    /// Reads a LocalizedString field by name through reflection; a missing field or a value of
    /// another type yields null.
    /// </summary>
    static LocalizedString? Text(object offer, string field) => AccessTools.Field(offer.GetType(), field)?.GetValue(offer) as LocalizedString;
    static string Label(object offer, BuildingCity city, string field) =>
        Text(offer, field)?.GetLocalizedString() ?? city.GetTitle();
    /// <summary>
    /// Null or empty references give an empty part, so two offers without that text still produce
    /// equal keys.
    /// </summary>
    static string TextKey(LocalizedString? text) =>
        text is not null && !text.IsEmpty ? text.TableReference + "/" + text.TableEntryReference : "";
    /// <summary>
    /// Tells one overlay button from its siblings: city events by event number, portals by
    /// resource, other buttons by the table references of title and description rather than their
    /// localized text.
    /// </summary>
    static string Choice(UIBuildingOverlayElement offer)
    {
        string type = TypeId(offer);
        if (offer is UIBuildingOverlayElementCityEvent cityEvent)
            return type + "/" + (int)cityEvent.eventToTrigger;
        if (offer is UIBuildingOverlayElementPortal portal)
            return type + "/" + AccessTools.FieldRefAccess<UIBuildingOverlayElementPortal, ResourceType>(portal, "resource");
        return type + "/" + TextKey(Text(offer, "stringTitle")) + "/" + TextKey(Text(offer, "stringDescription"));
    }
    internal static CheckpointOffer? Capture(PinTarget target)
    {
        // A missing source or a finished target has nothing to find again.
        if (target?.Source == null || target.IsFinished()) return null;
        Component source = target.Source;
        CheckpointOffer offer = new()
        {
            kind = target.Operation, tier = target.Level,
            component = TypeId(source), asset = Asset(source.name)
        };
        // Defaults to the source's position; an evolution overrides it with the plot's.
        Vector2 position = source.transform.position;
        if (source is BuildingCity city)
        {
            offer.buildingType = (int)city.GetBuildingType(); offer.size = (int)city.GetBuildingSize();
            if (offer.IsCustom) offer.prefabOwner = !city.gameObject.scene.IsValid();
            // An empty operation on a building means construction at level 0 and an upgrade above
            // it; a non-empty operation keeps its own kind.
            if (target.Operation == "" && target.Level == 0) offer.kind = "build";
            if (target.Operation == "" && target.Level > 0) offer.kind = "upgrade";
        }
        if (target.Definition is UIBuildingOverlayElement choice) offer.choice = Choice(choice);
        // For evolutions the unit's identifiers replace the component's asset name, and the plot
        // name becomes the choice that Resolve matches against the button name.
        if (source is Unit unit && target.Definition is GameObject plot)
        {
            offer.unitId = unit.GetIdentifier(); offer.asset = unit.GetEntityIdentifier();
            offer.choice = Asset(plot.name);
            // The plot, not the unit, gives the stored position; Resolve finds the button there.
            position = plot.transform.position;
        }
        // World sources share no common base type, so each is keyed by its own
        // option.
        if (offer.kind is "world") offer.choice = WorldKey(source);
        offer.x = position.x; offer.y = position.y; return offer;
    }
    /// <summary>
    /// Stops after at most two elements: [a] gives a, while [] and [a, b, ...] give null.
    /// </summary>
    internal static T? Unique<T>(IEnumerable<T> candidates) where T : class
    {
        using IEnumerator<T> iterator = candidates.GetEnumerator();
        if (!iterator.MoveNext()) return null;
        T first = iterator.Current;
        return iterator.MoveNext() ? null : first;
    }
    /// <summary>
    /// name must be non-null; each axis is compared within 0.001, so a stored (1, 2) matches
    /// (1.0004, 2) but not (1.002, 2).
    /// </summary>
    internal bool At(string? name, Vector2 position) =>
        Asset(name!) == asset && Mathf.Abs(position.x - x) < 0.001f && Mathf.Abs(position.y - y) < 0.001f;
    /// <summary>
    /// Checks type, building type, size and asset name; callers that also need position check it
    /// separately.
    /// </summary>
    bool SameBuilding(BuildingCity city) => city != null && TypeId(city) == component &&
        (int)city.GetBuildingType() == buildingType && (int)city.GetBuildingSize() == size && Asset(city.name) == asset;
    internal bool IsCustom => kind?.StartsWith("mod:", StringComparison.Ordinal) == true;
    /// <summary>
    /// Prefab owners are searched among the race's prefabs of the stored size; scene owners by
    /// loading the stored type again and scanning its live objects at the stored name and position.
    /// </summary>
    internal Component? FindCustomOwner()
    {
        if (prefabOwner) return Unique(RaceManager.Instance.GetBuildings((BuildingSize)size)
            .Where(go => go != null).Select(go => go.GetComponent<BuildingCity>()).Where(SameBuilding).Distinct());
        // A component without exactly two parts cannot name both an assembly and a type.
        string[]? parts = component?.Split('/', 2); if (parts == null || parts.Length != 2) return null;
        Type? type = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == parts[0])?.GetType(parts[1]);
        // FindObjectsOfType is only asked for types that derive from Component.
        if (type == null || !typeof(Component).IsAssignableFrom(type)) return null;
        return Unique(UnityEngine.Object.FindObjectsOfType(type).OfType<Component>()
            .Where(c => TypeId(c) == component && At(c.name, c.transform.position) &&
                (c is not BuildingCity b || SameBuilding(b))));
    }
    /// <summary>
    /// Kinds not handled below, including "mod:" kinds, resolve to null.
    /// </summary>
    internal PinTarget? Resolve()
    {
        if (kind == "world") return ResolveWorld();
        if (kind == "evolution")
        {
            // The button at the stored position must still be active, carry the plot name, and be
            // an evolution circle in either its BuildingButton or its BuildingSpotWorld.
            Transform button = RaceManager.Instance.GetBuildingButton(new Vector2(x, y));
            if (button == null || !button.gameObject.activeInHierarchy || Asset(button.name) != choice ||
                button.GetComponent<BuildingButton>() is not { size: BuildingSize.EvolutionCircle } &&
                button.GetComponent<BuildingSpotWorld>() is not { size: BuildingSize.EvolutionCircle }) return null;
            // Only a rank-2 unit that has ranks, carries both stored identifiers and whose race
            // differs from RaceManager's current race qualifies.
            Unit? source = Unique(UnitManager.Instance.GetAllUnits().OfType<Unit>().Where(u =>
                u.GetIdentifier() == unitId && u.GetEntityIdentifier() == asset && u.GetRank() == 2 && u.HasRanks() &&
                u.GetRace() != RaceManager.Instance.GetRace()));
            if (source == null) return null;
            // The next rank's unit is looked up by appending rank + 1 to the entity id, so rank 2
            // gives id + "3"; if none exists, the source's own name labels the pin.
            Unit? evolved = AddressablesManager.Instance.GetUnit(source.GetEntityIdentifier() + (source.GetRank() + 1));
            return EvolutionCards.ForPlot(source, button.gameObject,
                evolved != null ? evolved.GetName(true) : source.GetName(true));
        }
        if (kind == "build")
        {
            // New buildings are matched among the design prefabs of the stored size, not among
            // placed buildings.
            GameObject?[] designs = RaceManager.Instance.GetBuildings((BuildingSize)size);
            return ResolveDesign(designs.Where(go => go != null).Select(go => go!.GetComponent<BuildingCity>()));
        }
        if (kind is not ("upgrade" or "castle" or "capacity")) return null;
        // Upgrade, castle and capacity choices live on a placed building, searched across both
        // buildings and outposts.
        BuildingCity? city = LocateBuilding(CityManager.Instance.GetBuildings().Concat(CityManager.Instance.GetOutposts()));
        List<UIBuildingOverlayElement>? buttons = city == null ? null : UpgradeCards.Overlay(city)?.buttons;
        if (buttons != null) return ResolveChoice(city!, buttons);
        return null;
    }
    // Several buildings can stand at one position, so type, size and name must
    // match as well, and only a single match counts.
    internal BuildingCity? LocateBuilding(IEnumerable<BuildingCity> buildings)
    {
        // Distinct stops a building listed twice from defeating Unique; buildings marked for
        // removal are skipped.
        return Unique(buildings.Distinct().Where(c => SameBuilding(c) &&
            !c.ShouldRemove() && At(c.name, c.transform.position)));
    }
    internal PinTarget? ResolveDesign(IEnumerable<BuildingCity> designs)
    {
        BuildingCity? design = Unique(designs.Distinct().Where(SameBuilding));
        // Rejected for a bonus list, or when a building of this type already stands and the type
        // is not in the can-be-built-multiple-times list.
        if (design == null || BuildCards.IsBonusList((BuildingSize)size) ||
            !RaceManager.Instance.GetCanBeBuiltMultipleTimes().Contains(design.GetBuildingType()) &&
            CityManager.Instance.GetBuilding(design.GetBuildingType()) != null) return null;
        return BuildCards.ForPrefab(design);
    }
    internal PinTarget? ResolveChoice(BuildingCity city, IEnumerable<UIBuildingOverlayElement> buttons)
    {
        // Only upgrade, city-event and portal buttons are candidates, and the stored choice key
        // must pick exactly one.
        UIBuildingOverlayElement? offer = Unique(buttons.Where(b => (b is UIBuildingOverlayElementUpgrade ||
            b is UIBuildingOverlayElementCityEvent || b is UIBuildingOverlayElementPortal) && Choice(b) == choice));
        PinTarget? pin = null;
        // Castle events need a castle and a defined event other than Outposts.
        if (kind == "castle" && city is BuildingCastle &&
            offer is UIBuildingOverlayElementCityEvent castle &&
            castle.eventToTrigger != CityEvent.Undefined && castle.eventToTrigger != CityEvent.Outposts)
        {
            // These three events are labelled by their description, other castle events by their
            // title.
            bool useDescription = castle.eventToTrigger == CityEvent.UpgradeCastle ||
                castle.eventToTrigger == CityEvent.UpgradeCastleFromCoins ||
                castle.eventToTrigger == CityEvent.ConvertUpgradeTokensToGold;
            pin = CastleUpgradeCards.ForEvent(city, castle, Label(castle, city, useDescription ? "stringDescription" : "stringTitle"));
            // A castle pin with a null or empty price resolves to null.
            ResourceAmount[]? costs = pin.Price();
            if (costs == null || costs.Length == 0) return null;
        }
        // An upgrade resolves only while the stored tier does not exceed amountOfUpgrades; tier 3
        // against 2 upgrades gives no pin.
        if (kind == "upgrade" && offer is UIBuildingOverlayElementUpgrade upgrade &&
            tier <= AccessTools.FieldRefAccess<UIBuildingOverlayElementUpgrade, int>(upgrade, "amountOfUpgrades"))
            pin = UpgradeCards.ForUpgrade(city, upgrade, Label(upgrade, city, "stringTitle"));
        if (kind == "capacity" && offer is UIBuildingOverlayElementPortal portal)
            pin = CapacityCards.ForCapacity(city, portal, Label(portal, city, "stringChest"));
        // A pin whose level has moved past the stored tier, or that is finished, no longer
        // describes the recorded offer.
        return pin is null || pin.Level != tier || pin.IsFinished() ? null : pin;
    }
    /// <summary>
    /// Repairables are keyed by the name of the building they spawn and world spots by their
    /// resource; other world sources get an empty key, leaving type, name and position to tell them
    /// apart.
    /// </summary>
    static string WorldKey(Component? source) => source switch
    {
        RepairableBuilding repair => Asset(AccessTools.FieldRefAccess<RepairableBuilding, BuildingCity>(repair, "toSpawn").name),
        BuildingSpotWorld spot => AccessTools.FieldRefAccess<BuildingSpotWorld, ResourceType>(spot, "resource").ToString(),
        _ => ""
    };
    PinTarget? ResolveWorld()
    {
        // Scans every live MonoBehaviour for the five world source types, and the match must be
        // unique.
        MonoBehaviour? source = Unique(UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().Where(c =>
            (c is RepairableBuilding or BuildingSpotWorld or BuildingWorldStartingResource or RaceUnlockablePlaceholder or BuildingWitch) &&
            TypeId(c) == component && At(c.name, c.transform.position) && WorldKey(c) == choice));
        // Only world spots of Clickable size are resolved.
        if (source == null || source is BuildingSpotWorld spot && spot.size != BuildingSize.Clickable) return null;
        // Castle ruins already in the unlockables list never create this pin.
        if (source is RaceUnlockablePlaceholder &&
            AccessTools.FieldRefAccess<RaceDataManager, RaceData>(RaceDataManager.Instance, "m_RaceData")?.worldBuildings?.Contains(source.gameObject.name) == true)
            return null;
        // The witch with 4 or more bonfires unlocked gives no pin; otherwise it costs unlocked +
        // 12 bonfires, so 1 unlocked gives 13. Other world sources carry a zero food cost.
        bool witch = source is BuildingWitch;
        int bonfires = witch ? RaceDataManager.Instance.GetBonfiresUnlocked() : 0;
        if (witch && bonfires >= 4) return null;
        ResourceAmount cost = witch ? new(ResourceType.Bonfires, bonfires + 12) : new(ResourceType.Food, 0);
        PinTarget? pin = WorldBuildOffers.ForSource(source, witch ? "UnlockBonfire" : "Callback", cost);
        return pin is null || pin.Level != tier || pin.IsFinished() ? null : pin;
    }
}
