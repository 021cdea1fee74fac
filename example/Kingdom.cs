// The example host's stand-in game scene: managers, a race with building designs and a unit, a placed
// castle, house and tower with their overlay choices, some stock, the header, the overlay panels and the
// message dialog, laid out as the game's screens are. Nothing here is the plug-in's own code.
using System.IO;
using System.Linq;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Buildings;
using SuperFantasyKingdom.Clickable;
using SuperFantasyKingdom.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Localization;
using UnityEngine.UI;

namespace PinABuildCost.Example;

/// <summary>
/// Handles to the scene that Create builds, so a host can open menus, press buttons and read the
/// screen. Create sets every field.
/// </summary>
public sealed class Kingdom
{
    /// <summary>
    /// Canvas is the root of the UI, and Header and Message sit under it. Plot and Witch are scene
    /// objects outside the canvas.
    /// </summary>
    public GameObject Managers, Canvas, Header, Plot, Message, Witch;
    public UIOverlayBuildingSelection Selection;
    public BuildingCity Castle, House, Tower;
    /// <summary>The outpost's evolution circle, where a unit of another race can rank up.</summary>
    public GameObject Circle;
    public PlayerInput Input;

    /// <summary>
    /// Every UI object gets a RectTransform first, then the extra components asked for. SetParent
    /// with false keeps local layout, and a null parent leaves the object at the root, as with
    /// Canvas.
    /// </summary>
    static GameObject Ui(string name, Transform parent, float width, float height, params System.Type[] components)
    {
        var go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
        go.transform.SetParent(parent, false);
        ((RectTransform)go.transform).sizeDelta = new Vector2(width, height);
        return go;
    }

    /// <summary>
    /// Walks a slash-separated path, reusing a child found by name or creating a 600 by 800 one,
    /// and returns the last object. For example, "Tab0/ScrollArea/Viewport/Content" makes four
    /// nested objects the first time, and a second call with the same path creates nothing.
    /// </summary>
    static GameObject Path(Transform parent, string path)
    {
        foreach (string part in path.Split('/')) parent = (parent.Find(part) ?? Ui(part, parent, 600, 800).transform);
        return parent.gameObject;
    }

    /// <summary>
    /// Wraps an entry of the Buildings table, with its text, in a LocalizedString for the overlay
    /// buttons.
    /// </summary>
    static LocalizedString Text(string entry, string text) => new LocalizedString("Buildings", entry, text);

    /// <summary>
    /// Builds a design rather than a placed building. It registers the design under Resources
    /// "Buildings/" plus its name and appends it to the race's designs. LoadKingdom finds saved
    /// buildings again by that name, and designs[0] below relies on this order. Castles get
    /// BuildingCastle so they keep the castle subclass.
    /// </summary>
    static BuildingCity Design(string name, string title, BuildingType type, BuildingSize size, int maxUpgrades, params ResourceAmount[] cost)
    {
        var go = new GameObject(name);
        var city = type == BuildingType.Castle ? go.AddComponent<BuildingCastle>() : go.AddComponent<BuildingCity>();
        (city.title, city.buildingType, city.buildingSize, city.maxUpgrades, city.cost) = (title, type, size, maxUpgrades, cost);
        go.AddComponent<UIBuildingOverlay>();
        Resources.Add("Buildings/" + name, go);
        RaceManager.Instance.designs.Add(go);
        return city;
    }

    /// <summary>Sets up the game; the save file goes into folder.</summary>
    public static Kingdom Create(string folder)
    {
        var k = new Kingdom();
        // All managers share one object. Each is reached through its Instance below, so this
        // object must exist before anything else in Create. GameDataManager, for one, sets
        // Instance in Awake.
        k.Managers = new GameObject("Managers", typeof(GameManager), typeof(CityManager), typeof(ResourceManager), typeof(RaceManager),
            typeof(RaceDataManager), typeof(WorldManager), typeof(OverlayManager), typeof(GamepadManager), typeof(PauseMenuManger),
            typeof(AlertManager), typeof(DaytimeManager), typeof(UnitManager), typeof(AddressablesManager), typeof(UIManager),
            typeof(GameDataManager), typeof(EventSystem), typeof(PlayerInput));
        // The save goes into the given folder, and SaveGame writes a ".bak" copy beside it.
        GameDataManager.Instance.savePath = System.IO.Path.Combine(folder, "kingdom.save");
        k.Input = k.Managers.GetComponent<PlayerInput>();
        k.Input.currentControlScheme = "Keyboard&Mouse";
        // The UI/Tab action gets one binding per control scheme, each tagged with its scheme as
        // group. The current scheme is set to Keyboard&Mouse, matching the keyboard binding's
        // group.
        var tab = new InputAction("UI/Tab") { enabled = true };
        tab.bindings.Add(new InputBinding { effectivePath = "<Keyboard>/tab", groups = "Keyboard&Mouse" });
        tab.bindings.Add(new InputBinding { effectivePath = "<Gamepad>/buttonNorth", groups = "Gamepad" });
        k.Input.actions.actions.Add(tab);
        GamepadManager.Instance.playerInput = k.Input;

        var resources = ResourceManager.Instance;
        // Stock is Wood 30, Stone 5, Gold 40 and Bonfires 20. With this stock, a House (Wood 20,
        // Stone 10) is short 5 Stone, while a Farm (Wood 15) and a Shrine (Gold 5) can be paid.
        resources.AddResource(ResourceType.Wood, 30);
        resources.AddResource(ResourceType.Stone, 5);
        resources.AddResource(ResourceType.Gold, 40);
        resources.AddResource(ResourceType.Bonfires, 20);
        // Only Wood, Stone and Gold get ResourceData entries, the same three that the header bar
        // shows below.
        foreach (var type in new[] { ResourceType.Wood, ResourceType.Stone, ResourceType.Gold })
            RaceManager.Instance.resources.Add(new ResourceData { type = type, name = type.ToString() });
        WorldManager.Instance.bonfireSlots = 2;

        // The screen: header at the top, the overlay panels and the message dialog below it.
        k.Canvas = Ui("Canvas", null, 1920, 1080, typeof(Canvas));
        var top = Ui("Top", k.Canvas.transform, 1920, 120);
        ((RectTransform)top.transform).anchoredPosition = new Vector2(0, 480);
        Ui("UpperLeft", top.transform, 200, 100);
        k.Header = Ui("Header", top.transform, 1200, 100, typeof(UIHeader));
        // Each shown resource gets PanelResources/<type>/Amount, a Text under a child named after
        // the resource type.
        var bar = Ui("PanelResources", k.Header.transform, 900, 60, typeof(Image));
        foreach (var type in new[] { ResourceType.Wood, ResourceType.Stone, ResourceType.Gold })
            Ui("Amount", Ui(type.ToString(), bar.transform, 120, 60).transform, 100, 40, typeof(Text));

        var overlay = OverlayManager.Instance;
        // The selection panel carries both the selection and the tab controller. Path then adds
        // the two tabs' Content chains, and the panel stays inactive until opened.
        var panel = Ui("OverlayBuildingSelection", k.Canvas.transform, 600, 800, typeof(UIOverlayBuildingSelection), typeof(UITabController));
        ((RectTransform)panel.transform).anchoredPosition = new Vector2(-600, -100);
        Path(panel.transform, "Tab0/ScrollArea/Viewport/Content");
        Path(panel.transform, "Tab1/ScrollArea/Viewport/Content");
        panel.SetActive(false);
        k.Selection = panel.GetComponent<UIOverlayBuildingSelection>();
        overlay.overlayTabsSelection = panel.transform;
        var buildingPanel = Ui("OverlayBuilding", k.Canvas.transform, 600, 800);
        ((RectTransform)buildingPanel.transform).anchoredPosition = new Vector2(600, -100);
        // overlaySelection points at the Content child, not at the panel itself, and the panel is
        // hidden.
        overlay.overlaySelection = Ui("Content", buildingPanel.transform, 600, 700).transform;
        buildingPanel.SetActive(false);
        overlay.overlayEmpty = Ui("OverlayEmpty", k.Canvas.transform, 600, 800).transform;

        // The dialog has an empty Text label and a Buttons row. Accept does nothing on its own;
        // OfferBonfire hands the witch's action to SetAccept. Cancel closes the overlay.
        k.Message = Ui("OverlayMessage", k.Canvas.transform, 700, 300, typeof(UIOverlayMessage));
        Cards.Label(k.Message.transform, "Text", "");
        var buttons = Ui("Buttons", k.Message.transform, 600, 80);
        Cards.Card(buttons.transform, "Accept", () => { }, ("Text", "Accept"));
        Cards.Card(buttons.transform, "Cancel", OverlayManager.Instance.Close, ("Text", "Cancel"));
        k.Message.SetActive(false);

        // The race: designs for small plots and outposts, the castle, and a unit that can evolve.
        RaceManager.Instance.multipleTimes.Add(BuildingType.House);
        // House must be the first Design call, because the house at designs[0] below is this
        // design.
        Design("House", "House", BuildingType.House, BuildingSize.Small, 2, new ResourceAmount(ResourceType.Wood, 20), new ResourceAmount(ResourceType.Stone, 10));
        Design("Farm", "Farm", BuildingType.Farm, BuildingSize.Small, 1, new ResourceAmount(ResourceType.Wood, 15));
        Design("Shrine", "Shrine", BuildingType.Shrine, BuildingSize.BonusMinor, 0, new ResourceAmount(ResourceType.Gold, 5));
        // The castle costs nothing to place. Its Upgrade Castle button asks Gold 50, which is 10
        // more than the starting 40.
        var castle = Design("Castle", "Castle", BuildingType.Castle, BuildingSize.Castle, 0);
        castle.GetComponent<UIBuildingOverlay>().buttons.Add(new UIBuildingOverlayElementCityEvent(
            Text("UpgradeCastle", "Upgrade Castle"), Text("UpgradeCastleInfo", "A bigger keep"), CityEvent.UpgradeCastle, new ResourceAmount(ResourceType.Gold, 50)));
        // This is the same object the first Design call returned. Reordering the Design calls
        // would attach the upgrade button to another design.
        var house = RaceManager.Instance.designs[0].GetComponent<BuildingCity>();
        // The house upgrade button carries two price arrays: Wood 25 in the first and Stone 40 in
        // the second.
        house.GetComponent<UIBuildingOverlay>().buttons.Add(new UIBuildingOverlayElementUpgrade(Text("HouseUp", "Upgrade House"),
            Text("HouseUpInfo", "More villagers"), new[] { new ResourceAmount(ResourceType.Wood, 25) }, new[] { new ResourceAmount(ResourceType.Stone, 40) }));
        // The tower costs Stone 30, and its button raises TowerUpgrades capacity for Gold 30.
        var tower = Design("Tower", "Tower", BuildingType.Tower, BuildingSize.Medium, 0, new ResourceAmount(ResourceType.Stone, 30));
        tower.GetComponent<UIBuildingOverlay>().buttons.Add(new UIBuildingOverlayElementPortal(Text("Raise", "Raise Capacity"),
            ResourceType.TowerUpgrades, false, new ResourceAmount(ResourceType.Gold, 30)));
        var outpost = Design("Outpost", "Outpost", BuildingType.Outpost, BuildingSize.Outpost, 0);

        // The archer is the only live unit registered with UnitManager. It is an Elves unit at
        // rank 2 with ranks, and its Gold 60 upgrade cost exceeds the starting 40 Gold.
        var archer = new GameObject("Archer1", typeof(Unit)).GetComponent<Unit>();
        (archer.identifier, archer.entityIdentifier, archer.unitName, archer.rank, archer.hasRanks, archer.upgradeCost) =
            (1, "Archer", "Archer", 2, true, new ResourceAmount(ResourceType.Gold, 60));
        archer.race = Race.Elves;
        // The ranger is registered only as a prefab, under Resources "Units/Archer3" and in
        // AddressablesManager, not as a live unit.
        var ranger = new GameObject("Archer3", typeof(Unit)).GetComponent<Unit>();
        (ranger.entityIdentifier, ranger.unitName, ranger.rank) = ("Archer3", "Ranger", 3);
        Resources.Add("Units/Archer3", ranger.gameObject);
        AddressablesManager.Instance.units.Add(ranger);
        UnitManager.Instance.units.Add(archer);

        // The kingdom: a castle, a house, a tower and an outpost, and an empty plot.
        k.Castle = CityManager.Instance.Build(castle, new Vector2(0, 0), true);
        k.House = CityManager.Instance.Build(house, new Vector2(100, 0), true);
        k.Tower = CityManager.Instance.Build(tower, new Vector2(200, 0), true);
        CityManager.Instance.Build(outpost, new Vector2(300, 0), true);
        // The empty plot sits at x 400 with its size left at the default. Program opens it
        // explicitly as Small.
        k.Plot = new GameObject("Plot", typeof(BuildingButton));
        k.Plot.transform.position = new Vector3(400, 0);
        RaceManager.Instance.buildingButtons.Add(k.Plot.transform);
        // The evolution circle sits at (300, 50), beside the outpost at x 300, and is listed among
        // the race's building buttons like the plot.
        k.Circle = new GameObject("EvolutionCircle", typeof(BuildingButton));
        k.Circle.GetComponent<BuildingButton>().size = BuildingSize.EvolutionCircle;
        k.Circle.transform.position = new Vector3(300, 50);
        RaceManager.Instance.buildingButtons.Add(k.Circle.transform);

        // A world site: the witch sells bonfire unlocks through the message dialog.
        k.Witch = new GameObject("Witch", typeof(BuildingWitch));
        // One frame runs before returning, so the host gets a scene that has already been through
        // a frame.
        Host.RunFrame();
        return k;
    }

    /// <summary>The witch's offer in the message dialog, as the game shows it when she is clicked.</summary>
    public Button OfferBonfire()
    {
        // The dialog shows the witch's current Price. In the shown BuildingWitch that is bonfires
        // unlocked plus 12, and Accept runs UnlockBonfire. The returned Button lets a host press
        // it.
        var witch = Witch.GetComponent<BuildingWitch>();
        return Message.GetComponent<UIOverlayMessage>().SetAccept(witch.Price(), witch.UnlockBonfire, true);
    }
}
