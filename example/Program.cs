// The example host: sets up the stand-in game, loads the plug-in as BepInEx's chain-loader does, opens the
// build menu, presses one card's pin row, and prints what the HUD shows. Then it unloads the plug-in.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using SuperFantasyKingdom;
using UnityEngine;
using UnityEngine.UI;

namespace PinABuildCost.Example;

public static class Program
{
    /// <summary>Every active text under the HUD, top to bottom, as the player reads it.</summary>
    public static string[] HudLines() =>
        GameObject.FindObjectsOfType<Text>().Where(t => t.transform.IsChildOf(PinHudRoot()) && t.isActiveAndEnabled && t.text != "")
            .Select(t => t.text).ToArray();

    public static Transform PinHudRoot() => GameObject.FindObjectsOfType<RectTransform>().FirstOrDefault(r => r.name == "Pinned build cost");

    /// <summary>The pin rows the plug-in drew under a screen, each a Button named "Pin cost · …".</summary>
    public static Button[] PinRows(Transform screen) =>
        screen.GetComponentsInChildren<Button>().Where(b => b.name.StartsWith("Pin cost")).ToArray();

    public static int Main()
    {
        string folder = Path.Combine(Path.GetTempPath(), "pinabuildcost-example");
        Directory.CreateDirectory(folder);
        Paths.ConfigPath = Path.Combine(folder, "config");
        var kingdom = Kingdom.Create(folder);
        var plugin = Chainloader.LoadPlugin<PinPlugin>();

        Console.WriteLine("Opening the build menu of an empty plot.");
        kingdom.Selection.GenerateSelection(kingdom.Plot, BuildingSize.Small);
        var rows = PinRows(kingdom.Selection.transform);
        foreach (var row in rows)
            Console.WriteLine("  card " + row.transform.parent.GetChild(row.transform.GetSiblingIndex() - 1).name + " · row \"" + row.GetComponentInChildren<TMPro.TMP_Text>().text + "\"");
        Console.WriteLine("Pressing the pin row of the first card.");
        rows[0].Press();
        for (int i = 0; i < 3; i++) Host.RunFrame();

        Console.WriteLine("The HUD shows:");
        foreach (string line in HudLines()) Console.WriteLine("  " + line);

        Console.WriteLine("Unloading the plug-in.");
        UnityEngine.Object.Destroy(plugin);
        Host.RunFrame();
        return 0;
    }
}
