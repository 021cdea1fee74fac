/*
 * MaterialCheck holds one resource line with its full text built up front. CostChecklist groups
 * those lines with a status text, filters them by checklist mode, and shares one Unavailable
 * instance for prices that cannot be read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Buildings;

namespace PinABuildCost;

internal readonly struct MaterialCheck
{
  internal readonly ResourceType Resource;
  internal readonly string Text;
  internal readonly bool IsMet;
  readonly string name;
  readonly string quantity;

  internal MaterialCheck(ResourceType resource, string name, string quantity, long missing)
  {
    Resource = resource;
    this.name = name;
    this.quantity = quantity;
    IsMet = missing <= 0;
    // For example, 3 owned of 5 gives "Wood · 3/5 · 2 short", while a met line drops the shortage
    // part.
    Text = $"{name} · {quantity}{(IsMet ? "" : $" · {missing} short")}";
  }

  internal string Caption(ChecklistMode mode, bool showIcon)
  {
    // Compact mode with an icon shows only the quantity, since the icon stands in for the name.
    if (mode == ChecklistMode.Compact)
      return showIcon ? quantity : $"{name} · {quantity}";
    return Text;
  }
}

internal sealed class CostChecklist
{
  internal const string Ready = "Ready";
  internal readonly MaterialCheck[] Items;
  internal readonly string Status;
  internal CostChecklist(MaterialCheck[] items, string status)
  {
    Items = items;
    Status = status;
  }

  internal IEnumerable<MaterialCheck> VisibleItems(ChecklistMode mode) =>
    mode == ChecklistMode.MissingOnly ? Items.Where(item => !item.IsMet) : Items;

  internal static readonly CostChecklist Unavailable = new(Array.Empty<MaterialCheck>(), "Cost Unavailable");
}
