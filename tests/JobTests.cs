using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using PinABuildCost.Example;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Buildings;
using SuperFantasyKingdom.UI;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine;
using Xunit;

namespace PinABuildCost.Tests;

/// <summary>Each test sets up the stand-in game and loads the plug-in through the chain-loader stand-in.</summary>
[Collection("scene")]
public sealed class JobTests : System.IDisposable
{
    readonly Kingdom kingdom;
    PinPlugin plugin;

    public JobTests()
    {
        string folder = Directory.CreateTempSubdirectory("pin-tests").FullName;
        Paths.ConfigPath = Path.Combine(folder, "config");
        kingdom = Kingdom.Create(folder);
        plugin = Chainloader.LoadPlugin<PinPlugin>();
    }

    /// <summary>Unloads the plug-in, writes config lines and loads it again, as a game restart does.</summary>
    void Restart(string config = null)
    {
        // The frame between Destroy and the new load lets the old instance's teardown run before a
        // new one binds config and patches.
        Object.Destroy(plugin);
        Host.RunFrame();
        // Written after the old instance is gone and before the new one loads, so the new instance
        // reads these lines; the file name matches the Harmony owner id counted in PatchedMethods.
        if (config != null) File.WriteAllText(Path.Combine(Paths.ConfigPath, "sfk.pinabuildcost.cfg"), config);
        plugin = Chainloader.LoadPlugin<PinPlugin>();
    }

    /// <summary>
    /// Two frames of one second each; tests call this after changes that the plug-in handles on a
    /// later frame.
    /// </summary>
    static void Refresh() { Host.RunFrame(1f); Host.RunFrame(1f); }

    string PinOverlayCard(BuildingCity building)
    {
        building.GetComponent<UIBuildingOverlay>().Open();
        // Single throws unless the opened overlay shows exactly one pin row, so each overlay test
        // also checks that one card gets one row.
        Program.PinRows(OverlayManager.Instance.GetOverlaySelection()).Single().Press();
        return plugin.Pinned?.Title;
    }

    public void Dispose()
    {
        if (plugin != null) Object.Destroy(plugin);
        // Destroying every root object removes the kingdom too; the frame after it lets the
        // destruction finish before the next test.
        foreach (var root in Object.FindObjectsOfType<Transform>().Where(t => t.parent == null)) Object.Destroy(root.gameObject);
        Host.RunFrame();
    }

    /// <summary>
    /// Counts only methods whose Harmony patch owners include the plug-in's id, so patches from
    /// other owners never change the number.
    /// </summary>
    static int PatchedMethods() => HarmonyLib.Harmony.GetAllPatchedMethods().Count(m => HarmonyLib.Harmony.GetPatchInfo(m).Owners.Contains("sfk.pinabuildcost"));

    [Fact]
    public void LoadBindsDefaultsAndPatchesAndUnloadRemovesThem()
    {
        var log = new System.Collections.Generic.List<string>();
        System.Action<BepInEx.Logging.LogLevel, string> write = (level, line) => log.Add(level + " " + line);
        BepInEx.Logging.ManualLogSource.Written += write;
        Restart();
        BepInEx.Logging.ManualLogSource.Written -= write;
        // Exactly one line is logged during a load, the ready message.
        Assert.EndsWith("Pin a Build Cost 0.2.5 ready.", Assert.Single(log));
        string config = File.ReadAllText(Path.Combine(Paths.ConfigPath, "sfk.pinabuildcost.cfg"));
        foreach (string line in new[] { "Checklist = Full", "Placement = Automatic", "ReadyNotification = False", "KeyboardShortcut = True", "ControllerShortcut = True" })
            Assert.Contains(line, config);
        // A fresh load patches 14 methods; unloading must bring this back to 0.
        Assert.Equal(14, PatchedMethods());
        kingdom.Selection.GenerateSelection(kingdom.Plot, BuildingSize.Small);
        Program.PinRows(kingdom.Selection.transform)[0].Press();
        Host.RunFrame();
        // A pin is made first, so the unload is checked with a live pin and its HUD, not an idle
        // plug-in.
        Object.Destroy(plugin);
        Host.RunFrame();
        Assert.Equal(0, PatchedMethods());
        Assert.Null(Program.PinHudRoot());
        kingdom.Selection.GenerateSelection(kingdom.Plot, BuildingSize.Small);
        // A selection made after unloading gets no rows, so none of the plug-in's UI hooks outlive
        // it.
        Assert.Empty(Program.PinRows(kingdom.Selection.transform));
    }

    [Theory]
    [InlineData("Full", "Wood · 20/20", "Stone · 5/10 · 5 short")]
    [InlineData("MissingOnly", "Stone · 5/10 · 5 short")]
    [InlineData("Compact", "Wood · 20/20", "Stone · 5/10")]
    public void PinningABuildingShowsItsMaterialsOnTheHud(string mode, params string[] materials)
    {
        // The house needs 20 wood and 10 stone with 20 and 5 in stock: Full lists both,
        // MissingOnly keeps only Stone, Compact drops the "5 short" part.
        Restart("[HUD]\nChecklist = " + mode + "\n");
        kingdom.Selection.GenerateSelection(kingdom.Plot, BuildingSize.Small);
        var rows = Program.PinRows(kingdom.Selection.transform);
        Assert.Equal(2, rows.Length);
        rows[0].Press();
        Host.RunFrame();
        Assert.Equal(materials.Prepend("House"), Program.HudLines());
        // The pin changes while the screen leaves no room on either side; the same width returns later.
        rows[1].Press();
        Host.RunFrame();
        var screen = (RectTransform)kingdom.Canvas.transform;
        // At 1300 wide there is no room on either side, so the HUD stays hidden with alpha 0
        // rather than overlapping; back at 1920 it shows the same lines again.
        screen.sizeDelta = new Vector2(1300, 1080);
        rows[0].Press();
        Host.RunFrame();
        Assert.Equal(0, Program.PinHudRoot().GetComponent<CanvasGroup>().alpha);
        screen.sizeDelta = new Vector2(1920, 1080);
        Host.RunFrame();
        Assert.Equal(materials.Prepend("House"), Program.HudLines());
    }

    static string Caption(Button row) => row.GetComponentInChildren<TMPro.TMP_Text>().text;

    [Fact]
    public void TheRowPinsUnpinsAndReplacesOncePerFrame()
    {
        kingdom.Selection.GenerateSelection(kingdom.Plot, BuildingSize.Small);
        var rows = Program.PinRows(kingdom.Selection.transform);
        Assert.All(rows, row => Assert.EndsWith("Pin Cost", Caption(row)));
        // Both presses fall in one frame: the second is ignored, so House stays pinned, yet both
        // captions already show the new state.
        rows[0].Press();
        rows[1].Press();
        Assert.Equal("House", plugin.Pinned.Title);
        Assert.EndsWith("Unpin", Caption(rows[0]));
        Assert.EndsWith("Replace Pin", Caption(rows[1]));
        // After a frame, the Farm row replaces the House pin; a frame later, pressing the same row
        // again unpins it.
        Host.RunFrame();
        rows[1].Press();
        Assert.Equal("Farm", plugin.Pinned.Title);
        Host.RunFrame();
        rows[1].Press();
        Assert.Null(plugin.Pinned);
    }

    [Fact]
    public void TheTabShortcutPinsTheSelectedOrHoveredRowUnlessTurnedOff()
    {
        void PressTab()
        {
            kingdom.Input.actions.FindAction("UI/Tab").Perform();
            Host.RunFrame();
        }
        kingdom.Selection.GenerateSelection(kingdom.Plot, BuildingSize.Small);
        // With nothing selected and the pointer over nothing, Tab has no row to act on and pins
        // nothing.
        EventSystem.current.SetSelectedGameObject(null);
        PressTab();
        Assert.Null(plugin.Pinned);
        EventSystem.current.MovePointer(null, kingdom.Selection.transform.Find("Tab0/ScrollArea/Viewport/Content/House").gameObject);
        PressTab();
        Assert.Equal("House", plugin.Pinned?.Title);
        // The pointer still rests on House, so pinning Farm here shows that the selected row takes
        // precedence over the hovered one.
        EventSystem.current.SetSelectedGameObject(kingdom.Selection.transform.Find("Tab0/ScrollArea/Viewport/Content/Farm").gameObject);
        PressTab();
        Assert.Equal("Farm", plugin.Pinned?.Title);
        // With the keyboard shortcut off in config, Tab leaves the pin empty even with a selection
        // shown.
        Restart("[Shortcuts]\nKeyboardShortcut = false\n");
        kingdom.Selection.GenerateSelection(kingdom.Plot, BuildingSize.Small);
        PressTab();
        Assert.Null(plugin.Pinned);
    }

    [Fact]
    public void ATabChangeSelectsTheFirstUsableCard()
    {
        kingdom.Selection.GenerateSelection(kingdom.Plot, BuildingSize.Small);
        // The gamepad's first target after the list opens is the House card's pin row, named by
        // caption and building.
        Assert.Equal("Pin cost · House", GamepadManager.Instance.GetGameObjectToSelect().name);
    }

    [Theory]
    [InlineData("built"), InlineData("upgraded"), InlineData("removed"), InlineData("source destroyed"), InlineData("game init")]
    public void ThePinClearsItselfWhenItsOfferIsDone(string reason)
    {
        if (reason == "built")
        {
            kingdom.Selection.GenerateSelection(kingdom.Plot, BuildingSize.Small);
            Program.PinRows(kingdom.Selection.transform)[1].Press();
        }
        else if (reason == "source destroyed") Program.PinRows(kingdom.OfferBonfire().transform.parent.parent).Single().Press();
        else PinOverlayCard(kingdom.House);
        Assert.NotNull(plugin.Pinned);
        // Pressing the Farm card builds the pinned Farm, which ends that offer.
        if (reason == "built") kingdom.Selection.transform.Find("Tab0/ScrollArea/Viewport/Content/Farm").GetComponent<Button>().Press();
        if (reason == "upgraded") CityManager.Instance.Upgrade(kingdom.House, false);
        if (reason == "removed") CityManager.Instance.Remove(kingdom.House, true);
        // In this case the pin came from the bonfire offer, so destroying the Witch removes the
        // pin's source.
        if (reason == "source destroyed") Object.Destroy(kingdom.Witch);
        if (reason == "game init") GameManager.Instance.InitGame();
        // The pin is cleared on a later frame, not at the moment of the change.
        Refresh();
        Assert.Null(plugin.Pinned);
    }

    [Fact]
    public void PinningABuildingUpgrade() => Assert.Equal("House · Upgrade House · Lv 1", PinOverlayCard(kingdom.House));

    [Fact]
    public void PinningACastleCityEvent() => Assert.Equal("Castle · Upgrade Castle", PinOverlayCard(kingdom.Castle));

    [Fact]
    public void PinningATowerCapacityRaise() => Assert.Equal("Tower · Raise Capacity · Lv 1", PinOverlayCard(kingdom.Tower));

    [Fact]
    public void PinningAnOutpostUnitEvolution()
    {
        // An outpost list on the circle offers one unit evolution; the HUD title names the unit
        // and then the building.
        kingdom.Selection.GenerateSelection(kingdom.Circle, BuildingSize.Outpost);
        Program.PinRows(kingdom.Selection.transform).Single().Press();
        Refresh();
        Assert.Equal("Ranger · Outpost", Program.HudLines()[0]);
    }

    [Fact]
    public void PinningAWorldOfferInTheMessageDialog()
    {
        kingdom.OfferBonfire();
        Program.PinRows(kingdom.Message.transform).Single().Press();
        Assert.Equal("Bonfire Unlock · Lv 1", plugin.Pinned.Title);
    }

    /// <summary>The owner's offer is pinned, saved, and pinned again when its owner draws the card after a load.</summary>
    [Fact]
    public void AnotherPlugInAttachesAPinRowThatASaveKeeps()
    {
        bool AttachFeast(string operation)
        {
            // Re-activating the message dialog and building a fresh card lets the same helper run
            // both before and after a load.
            kingdom.Message.SetActive(true);
            var card = Cards.Card(kingdom.Message.transform, "Offer", () => { });
            return PinCostApi.Attach(card, card.GetComponent<Button>(), CityManager.Instance.GetBuilding(BuildingType.House), operation, "Feast",
                () => new[] { new ResourceAmount(ResourceType.Gold, 5) }, () => false);
        }
        // A blank operation id is refused; a valid one is kept with a "mod:" prefix, as the
        // Operation check below shows.
        Assert.False(AttachFeast(" "));
        Assert.True(AttachFeast("feast"));
        Program.PinRows(kingdom.Message.transform).Single().Press();
        Assert.Equal("mod:feast", plugin.Pinned.Operation);
        GameDataManager.Instance.SaveGame();
        Host.RunFrame();
        GameDataManager.Instance.LoadGame();
        Refresh();
        // After the load no one has drawn the mod's card yet, so the pin stays empty until the
        // owner attaches the row again.
        Assert.Null(plugin.Pinned);
        AttachFeast("feast");
        Assert.Equal("mod:feast", plugin.Pinned?.Operation);
    }

    [Fact]
    public void ReadyAlertShowsOncePerRunRaceAndOffer()
    {
        Restart("[Notifications]\nReadyNotification = true\n");
        void PinHouseThenAfford()
        {
            // Adding the negative of the available stone sets stock to 0, so the 10 stone added
            // later makes the house exactly affordable.
            ResourceManager.Instance.AddResource(ResourceType.Stone, -ResourceManager.Instance.GetResourceAvailableAmount(ResourceType.Stone, true));
            kingdom.Selection.GenerateSelection(kingdom.Plot, BuildingSize.Small);
            Program.PinRows(kingdom.Selection.transform)[0].Press();
            Refresh();
            ResourceManager.Instance.AddResource(ResourceType.Stone, 10);
            Refresh();
        }
        PinHouseThenAfford();
        // One alert appears when the pinned house becomes affordable.
        Assert.Equal(new[] { "Build Cost Ready: House" }, AlertManager.Instance.shown);
        Restart();
        PinHouseThenAfford();
        // After a restart the same race on the same offer adds no second alert.
        Assert.Single(AlertManager.Instance.shown);
    }

    /// <summary>Each saved kind resolves through its own lookup after the kingdom is loaded again.</summary>
    [Theory]
    [InlineData("build"), InlineData("upgrade"), InlineData("castle"), InlineData("capacity"), InlineData("evolution"), InlineData("world")]
    public void SaveAndLoadKeepThePin(string kind)
    {
        if (kind is "upgrade" or "castle" or "capacity") PinOverlayCard(kind == "upgrade" ? kingdom.House : kind == "castle" ? kingdom.Castle : kingdom.Tower);
        if (kind is "build" or "evolution")
        {
            kingdom.Selection.GenerateSelection(kind == "build" ? kingdom.Plot : kingdom.Circle, kind == "build" ? BuildingSize.Small : BuildingSize.Outpost);
            Program.PinRows(kingdom.Selection.transform)[0].Press();
        }
        if (kind == "world") Program.PinRows(kingdom.OfferBonfire().transform.parent.parent).Single().Press();
        // The record is captured before saving and compared with the one rebuilt after loading, so
        // every field must round-trip.
        string saved = JsonUtility.ToJson(CheckpointOffer.Capture(plugin.Pinned));
        GameDataManager.Instance.SaveGame();
        Host.RunFrame();
        // Toggling the pinned offer unpins it, so a non-null pin after the load can only come from
        // the save.
        plugin.Toggle(plugin.Pinned);
        Assert.Null(plugin.Pinned);
        GameDataManager.Instance.LoadGame();
        Refresh();
        // A prefix match on the JSON, so the kind written must start with the name of the case.
        Assert.Contains("\"kind\":\"" + kind, saved);
        Assert.Equal(saved, JsonUtility.ToJson(CheckpointOffer.Capture(plugin.Pinned)));
    }

    [Fact]
    public void ResolveRejectsRecordsThatNoLongerNameOneOffer()
    {
        PinOverlayCard(kingdom.House);
        string json = JsonUtility.ToJson(CheckpointOffer.Capture(plugin.Pinned));
        CheckpointOffer Record(System.Action<CheckpointOffer> change)
        {
            var record = JsonUtility.FromJson<CheckpointOffer>(json);
            change(record);
            return record;
        }
        // The untouched record resolves; each change below leaves it naming no live offer, and
        // Resolve then returns null rather than a near match.
        Assert.NotNull(Record(r => { }).Resolve());
        Assert.Null(Record(r => r.kind = "repair").Resolve());
        // A mod operation does not resolve from the record alone; its owner has to attach the row
        // again.
        Assert.Null(Record(r => r.kind = "mod:feast").Resolve());
        Assert.Null(Record(r => r.tier = 2).Resolve());
        Assert.Null(Record(r => r.choice += "x").Resolve());
        // Points the record at a bonus-size Shrine build, a kind of list that gets no pin rows.
        Assert.Null(Record(r => (r.kind, r.tier, r.asset, r.buildingType, r.size) = ("build", 0, "Shrine", (int)BuildingType.Shrine, (int)BuildingSize.BonusMinor)).Resolve());
        CityManager.Instance.Build(kingdom.House, kingdom.House.transform.position, true);
        // Building again on the house at its own position leaves even the untouched record
        // unresolved.
        Assert.Null(Record(r => { }).Resolve());
    }

    [Fact]
    public void BonusListsGetNoPinRow()
    {
        // Bonus-size lists get no pin rows at all.
        kingdom.Selection.GenerateSelection(kingdom.Plot, BuildingSize.BonusMinor);
        Assert.Empty(Program.PinRows(kingdom.Selection.transform));
    }
}
