using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using PinABuildCost.Example;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Buildings;
using SuperFantasyKingdom.UI;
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
        Object.Destroy(plugin);
        Host.RunFrame();
        if (config != null) File.WriteAllText(Path.Combine(Paths.ConfigPath, "sfk.pinabuildcost.cfg"), config);
        plugin = Chainloader.LoadPlugin<PinPlugin>();
    }

    static void Refresh() { Host.RunFrame(1f); Host.RunFrame(1f); }

    string PinOverlayCard(BuildingCity building)
    {
        building.GetComponent<UIBuildingOverlay>().Open();
        Program.PinRows(OverlayManager.Instance.GetOverlaySelection()).Single().Press();
        return plugin.Pinned?.Title;
    }

    public void Dispose()
    {
        if (plugin != null) Object.Destroy(plugin);
        foreach (var root in Object.FindObjectsOfType<Transform>().Where(t => t.parent == null)) Object.Destroy(root.gameObject);
        Host.RunFrame();
    }

    [Fact]
    public void UnloadRemovesPatchesSoCardsGetNoPinRow()
    {
        Object.Destroy(plugin);
        Host.RunFrame();
        kingdom.Selection.GenerateSelection(kingdom.Plot, BuildingSize.Small);
        Assert.Empty(Program.PinRows(kingdom.Selection.transform));
    }

    [Fact]
    public void PinningABuildingShowsItsMaterialsOnTheHud()
    {
        kingdom.Selection.GenerateSelection(kingdom.Plot, BuildingSize.Small);
        var rows = Program.PinRows(kingdom.Selection.transform);
        Assert.Equal(2, rows.Length);
        rows[0].Press();
        Host.RunFrame();
        Assert.Equal(new[] { "House", "Wood · 20/20", "Stone · 5/10 · 5 short" }, Program.HudLines());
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
        kingdom.Selection.GenerateSelection(kingdom.Outpost.gameObject, BuildingSize.Outpost);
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

    [Fact]
    public void AnotherPlugInAttachesAPinRow()
    {
        kingdom.Message.SetActive(true);
        var card = Cards.Card(kingdom.Message.transform, "Offer", () => { });
        var button = card.GetComponent<Button>();
        Assert.False(PinCostApi.Attach(card, button, kingdom.House, " ", "Feast", () => new ResourceAmount[0], () => false));
        Assert.True(PinCostApi.Attach(card, button, kingdom.House, "feast", "Feast", () => new[] { new ResourceAmount(ResourceType.Gold, 5) }, () => false));
        Program.PinRows(kingdom.Message.transform).Single().Press();
        Assert.Equal("mod:feast", plugin.Pinned.Operation);
    }

    [Fact]
    public void ReadyAlertShowsOncePerRunRaceAndOffer()
    {
        Restart("[Notifications]\nReadyNotification = true\n");
        void PinHouseThenAfford()
        {
            ResourceManager.Instance.AddResource(ResourceType.Stone, -ResourceManager.Instance.GetResourceAvailableAmount(ResourceType.Stone, true));
            kingdom.Selection.GenerateSelection(kingdom.Plot, BuildingSize.Small);
            Program.PinRows(kingdom.Selection.transform)[0].Press();
            Refresh();
            ResourceManager.Instance.AddResource(ResourceType.Stone, 10);
            Refresh();
        }
        PinHouseThenAfford();
        Assert.Equal(new[] { "Build Cost Ready: House" }, AlertManager.Instance.shown);
        Restart();
        PinHouseThenAfford();
        Assert.Single(AlertManager.Instance.shown);
    }

    [Fact]
    public void SaveAndLoadKeepThePin()
    {
        PinOverlayCard(kingdom.House);
        GameDataManager.Instance.SaveGame();
        Host.RunFrame();
        Program.PinRows(OverlayManager.Instance.GetOverlaySelection()).Single().Press();
        Assert.Null(plugin.Pinned);
        GameDataManager.Instance.LoadGame();
        Refresh();
        Assert.Equal("House · Upgrade House · Lv 1", plugin.Pinned?.Title);
    }

    [Fact]
    public void BonusListsGetNoPinRow()
    {
        kingdom.Selection.GenerateSelection(kingdom.Plot, BuildingSize.BonusMinor);
        Assert.Empty(Program.PinRows(kingdom.Selection.transform));
    }
}
