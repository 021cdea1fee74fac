/*
 * Describes one pinnable offer: its source component, level, operation name, optional definition
 * object, and a price delegate read on demand. Two targets are the same offer when source and
 * definition are the same references and level and operation are equal; Action and Toggle compare
 * against the pinned target this way. Read turns the current price and stock into a CostChecklist
 * through Describe, which sums duplicate materials and picks a status.
 */
using System;
using System.Collections.Generic;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Buildings;
using UnityEngine;

namespace PinABuildCost;

internal sealed class PinTarget
{
  internal readonly Component Source;
  internal readonly string Title;
  internal readonly int Level;
  internal const string ReplaceLabel = "Replace Pin";
  readonly Func<bool> complete;
  readonly Func<ResourceAmount[], bool> permitted;
  readonly string operation;
  readonly object definition;
  internal readonly Func<ResourceAmount[]> Price;
  readonly Func<ResourceType, int> readStock;
  readonly bool honorFreeBuilding;
  readonly bool purchaseChecksStock;
  internal string Operation => operation;
  internal object Definition => definition;

  internal PinTarget(Component source, string name,
    Func<ResourceAmount[]> price, int level = 0, Func<ResourceAmount[], bool> permitted = null,
    Func<bool> complete = null, string operation = "", Func<ResourceType, int> readStock = null,
    object definition = null, bool? honorFreeBuilding = null)
  {
    Source = source;
    Level = level;
    Price = price;
    this.permitted = permitted;
    this.operation = operation;
    this.definition = definition;
    this.readStock = readStock;
    // Without a custom stock reader, free building is honoured and the purchase is taken to check
    // stock itself; passing honorFreeBuilding overrides only the first.
    this.honorFreeBuilding = honorFreeBuilding ?? readStock == null;
    purchaseChecksStock = readStock == null;
    this.complete = complete;
    // Example: name "Farm" at level 2 gives "Farm · Lv 2".
    Title = level == 0 ? name : name + " · Lv " + level;
  }

  internal bool Matches(Component source, int level, string operation = "") =>
    ReferenceEquals(Source, source) && Level == level && this.operation == operation;
  internal bool IsSameOffer(PinTarget other) =>
    other != null && Matches(other.Source, other.Level, other.operation) &&
    ReferenceEquals(definition, other.definition);

  /// <summary>
  /// No pin gives "Pin Cost", the same offer gives "Unpin", and any other pin gives Replace Pin.
  /// </summary>
  internal string Action(PinTarget pinned) =>
    pinned is { } ? IsSameOffer(pinned) ? "Unpin" : ReplaceLabel : "Pin Cost";

  internal PinTarget Toggle(PinTarget pinned) => IsSameOffer(pinned) ? null : this;

  internal bool CompletedUpgrade(Building source, int achieved) =>
    operation == "" && Level > 0 && ReferenceEquals(Source, source) && achieved >= Level;

  /// <summary>
  /// A completion delegate returning true wins; otherwise only a plain upgrade counts as finished
  /// once its building reaches the level.
  /// </summary>
  internal bool IsFinished() =>
    complete?.Invoke() == true || operation == "" && Level > 0 &&
      Source is Building building && building.GetUpgradeAmount() >= Level;

  /// <summary>
  /// A free build zeroes shortages only when honorFreeBuilding is set.
  /// </summary>
  internal CostChecklist Read(bool free, Func<ResourceType, int> stock, Func<ResourceType, string> name) =>
    Describe(Price(), readStock ?? stock, name, free && honorFreeBuilding,
      permitted, purchaseChecksStock && (!free || honorFreeBuilding));

  /// <summary>
  /// Any negative amount makes the whole cost Unavailable. Zero amounts are skipped and repeated
  /// materials are summed. Example: Wood 3 + Wood 2 + Stone 4 against stock Wood 4 and Stone 9
  /// gives Wood "4/5" with 1 short and Stone "4/4", so the cost is not ready.
  /// </summary>
  internal static CostChecklist Describe(ResourceAmount[] price,
    Func<ResourceType, int> stock, Func<ResourceType, string> name, bool free = false,
    Func<ResourceAmount[], bool> permitted = null, bool purchaseChecksStock = true)
  {
    if (price == null) return CostChecklist.Unavailable;
    var totals = new Dictionary<ResourceType, long>();
    foreach (var requirement in price) {
      if (requirement.amount < 0) return CostChecklist.Unavailable;
      if (requirement.amount != 0) {
        totals.TryGetValue(requirement.type, out var total);
        totals[requirement.type] = total + requirement.amount;
      }
    }
    var items = new MaterialCheck[totals.Count];
    var index = 0;
    var ready = true;
    foreach (var required in totals) {
      var needed = required.Value;
      var missing = free ? 0 : needed - stock(required.Key);
      var met = missing <= 0;
      ready &= met;
      var quantity = free ? "Free" : $"{needed - Math.Max(missing, 0)}/{needed}";
      items[index++] = new(required.Key, name(required.Key), quantity, missing);
    }
    // With no permitted check, the status is Ready when all stock is met and null otherwise. With
    // a check, it is Ready when permitted passes and either the purchase checks stock itself or
    // stock is met. Otherwise met stock shows "Requirements Pending".
    var status = (permitted == null ? ready : (purchaseChecksStock || ready) && permitted(price)) ? CostChecklist.Ready :
      ready ? "Requirements Pending" : null;
    return new(items, status);
  }
}
