/*
 * Checks the plug-in's plain rules with fixed values, with no kingdom and no frames: how
 * PinTarget.Describe turns a price and a stock lookup into checklist lines and a status, how
 * CheckpointOffer picks one recorded place, the order PinHud.TryPlaceSides tries the HUD's sides,
 * and which input bindings PinRow.SupportsBinding accepts.
 */
using System;
using System.Linq;
using SuperFantasyKingdom;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace PinABuildCost.Tests;

/// <summary>The rules the jobs rest on, each read without a scene.</summary>
public sealed class RuleTests
{
    static readonly Func<ResourceType, string> Name = type => type.ToString();

    /// <summary>
    /// The status is appended last and may be null, so expected arrays end with the status or null.
    /// </summary>
    static string[] Lines(CostChecklist checklist) => checklist.Items.Select(i => i.Text).Append(checklist.Status).ToArray();

    [Fact]
    public void DescribeSumsRepeatsSkipsZerosAndPicksTheStatus()
    {
        var price = new[] { new ResourceAmount(ResourceType.Wood, 3), new ResourceAmount(ResourceType.Stone, 0), new ResourceAmount(ResourceType.Wood, 2), new ResourceAmount(ResourceType.Stone, 4) };
        Func<ResourceType, int> stock = type => type == ResourceType.Wood ? 4 : 9;
        // Repeats are summed, giving 3+2 = 5 wood; 4 in stock leaves it 1 short. The zero stone
        // entry is skipped while the 4 stone is kept. Stone shows 4/4 with 9 in stock, and any
        // shortfall gives a null status.
        Assert.Equal(new[] { "Wood · 4/5 · 1 short", "Stone · 4/4", null }, Lines(PinTarget.Describe(price, stock, Name)));
        Assert.Equal(new[] { "Wood · Free", "Stone · Free", "Ready" }, Lines(PinTarget.Describe(price, stock, Name, free: true)));
        // A permitted check turns met stock that it refuses into "Requirements Pending", and decides alone when the purchase checks stock itself.
        Func<ResourceType, int> plenty = type => 10;
        Assert.Equal("Requirements Pending", PinTarget.Describe(price, plenty, Name, permitted: cost => false).Status);
        // Wood is still 1 short here, yet the status is Ready, because the purchase checks stock
        // itself and the permitted check alone decides.
        Assert.Equal("Ready", PinTarget.Describe(price, stock, Name, permitted: cost => true).Status);
        Assert.Null(PinTarget.Describe(price, stock, Name, permitted: cost => true, purchaseChecksStock: false).Status);
        // A null price and a negative amount both give the shared Unavailable instance, not a new
        // checklist.
        Assert.Same(CostChecklist.Unavailable, PinTarget.Describe(null, stock, Name));
        Assert.Same(CostChecklist.Unavailable, PinTarget.Describe(new[] { new ResourceAmount(ResourceType.Wood, -1) }, stock, Name));
    }

    [Fact]
    public void UniqueAndAtMatchOnlyOneRecordedPlace()
    {
        // Zero or several candidates give null; only a single candidate is returned.
        Assert.Null(CheckpointOffer.Unique(new string[0]));
        Assert.Equal("a", CheckpointOffer.Unique(new[] { "a" }));
        Assert.Null(CheckpointOffer.Unique(new[] { "a", "b" }));
        var offer = new CheckpointOffer { asset = "House", x = 1, y = 2 };
        // A clone suffix on the name and an x off by 0.0004 still match; an x off by 0.002 fails
        // even with the exact name.
        Assert.True(offer.At("House(Clone)", new Vector2(1.0004f, 2)));
        Assert.False(offer.At("House", new Vector2(1.002f, 2)));
        Assert.False(offer.At("Farm", new Vector2(1, 2)));
    }

    [Fact]
    public void PlacementTriesThePreferredSideThenFallsBack()
    {
        string tried = "";
        Func<bool> left = () => { tried += "L"; return false; }, right = () => { tried += "R"; return true; };
        Assert.True(PinHud.TryPlaceSides(HudPlacement.Automatic, left, right));
        Assert.True(PinHud.TryPlaceSides(HudPlacement.PreferRight, left, right));
        Assert.False(PinHud.TryPlaceSides(HudPlacement.PreferLeft, left, () => false));
        // Automatic tries left then right (LR), PreferRight succeeds on right at once (R),
        // PreferLeft tries left and then a right side that adds nothing to the trace (L), so the
        // trace is LRRL.
        Assert.Equal("LRRL", tried);
    }

    [Fact]
    public void DisabledActionsAcceptOnlyPlainButtonBindings()
    {
        var plain = new InputBinding { effectivePath = "<Keyboard>/tab" };
        // With the first argument false, only a binding with a path and no interactions, no action
        // interactions and no composite role is accepted; with it true, interactions and composite
        // parts are allowed.
        Assert.True(PinRow.SupportsBinding(false, null, plain));
        Assert.True(PinRow.SupportsBinding(true, "hold", plain with { isPartOfComposite = true }));
        // A binding with no path is refused even when the first argument is true.
        Assert.False(PinRow.SupportsBinding(true, null, new InputBinding()));
        Assert.False(PinRow.SupportsBinding(false, "hold", plain));
        Assert.False(PinRow.SupportsBinding(false, null, plain with { effectiveInteractions = "press" }));
        Assert.False(PinRow.SupportsBinding(false, null, plain with { isComposite = true }));
        Assert.False(PinRow.SupportsBinding(false, null, plain with { isPartOfComposite = true }));
    }
}
