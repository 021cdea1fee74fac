using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using PinABuildCost.Example;
using SuperFantasyKingdom;
using UnityEngine;
using Xunit;

namespace PinABuildCost.Tests;

/// <summary>Each test sets up the stand-in game and loads the plug-in through the chain-loader stand-in.</summary>
[Collection("scene")]
public sealed class JobTests : System.IDisposable
{
    readonly Kingdom kingdom;
    readonly PinPlugin plugin;

    public JobTests()
    {
        string folder = Directory.CreateTempSubdirectory("pin-tests").FullName;
        Paths.ConfigPath = Path.Combine(folder, "config");
        kingdom = Kingdom.Create(folder);
        plugin = Chainloader.LoadPlugin<PinPlugin>();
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
    public void BonusListsGetNoPinRow()
    {
        kingdom.Selection.GenerateSelection(kingdom.Plot, BuildingSize.BonusMinor);
        Assert.Empty(Program.PinRows(kingdom.Selection.transform));
    }
}
