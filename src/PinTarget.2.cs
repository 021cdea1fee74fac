/*
 * Describes pinnable offers and turns their prices into checklists. A PinTarget holds the source
 * component, level, operation and definition that identify an offer. It also holds a live price
 * delegate plus optional permission, completion and stock delegates. Identity through Matches and
 * IsSameOffer drives the button label ("Pin Cost", "Unpin" or "Replace Pin") and Toggle. Describe
 * merges a price into one MaterialCheck per resource and derives an overall status line.
 */
using System;
using System.Collections.Generic;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Buildings;

namespace PinABuildCost
{
	readonly struct MaterialCheck
	{
		internal readonly string Text;
		internal readonly bool IsMet;

		internal MaterialCheck(string text, bool isMet)
		{
			Text = text;
			IsMet = isMet;
		}
	}

	sealed class CostChecklist
	{
		internal readonly MaterialCheck[] Items;
		internal readonly string Status;
		internal CostChecklist(MaterialCheck[] items, string status) { Items = items; Status = status; }
		internal static readonly CostChecklist Unavailable = new CostChecklist(
			Array.Empty<MaterialCheck>(), "Cost Unavailable");
	}

	sealed class PinTarget
	{
		internal readonly UnityEngine.Component Source;
		internal readonly string Title;
		internal readonly int Level;
		internal readonly System.Func<ResourceAmount[]> Price;
		readonly System.Func<bool> complete;
		readonly System.Func<ResourceAmount[], bool> permitted;
		readonly string operation;
		readonly object definition;
		readonly System.Func<ResourceType, int> readStock;
		readonly bool honorFreeBuilding;
		readonly bool purchaseChecksStock;

		internal PinTarget(UnityEngine.Component source, string name, System.Func<ResourceAmount[]> price,
			int level = 0, System.Func<ResourceAmount[], bool> permitted = null, System.Func<bool> complete = null,
			string operation = "", System.Func<ResourceType, int> readStock = null,
			object definition = null, bool? honorFreeBuilding = null)
		{
			Source = source;
			Level = level;
			Price = price;
			this.permitted = permitted;
			this.operation = operation;
			this.definition = definition;
			this.readStock = readStock;
			// Free building is honoured by default only without a custom stock reader. Stock is
			// taken to be part of the purchase check only when no custom reader is given.
			this.honorFreeBuilding = honorFreeBuilding ?? (readStock == null);
			purchaseChecksStock = readStock == null;
			this.complete = complete;
			// A nonzero level appends " · Lv n" to the title.
			Title = level == 0 ? name : name + " · Lv " + level;
		}

		internal bool Matches(UnityEngine.Component source, int level, string action = "")
		{
			return Source == source && Level == level && operation == action;
		}

		internal bool IsSameOffer(PinTarget other)
		{
			// The definition is compared by reference.
			return other != null && Matches(other.Source, other.Level, other.operation) && definition == other.definition;
		}

		internal const string ReplaceLabel = "Replace Pin";

		internal string Action(PinTarget pinned)
		{
			if (pinned == null) return "Pin Cost";
			return IsSameOffer(pinned) ? "Unpin" : ReplaceLabel;
		}

		internal PinTarget Toggle(PinTarget pinned)
		{
			// Returns null, meaning unpin, when this offer is already pinned; otherwise this offer
			// becomes the pin.
			return IsSameOffer(pinned) ? null : this;
		}

		internal bool CompletedUpgrade(Building source, int achieved)
		{
			// Applies only to plain upgrades, which have an empty operation and a positive level.
			return operation == "" && Level > 0 && Source == source && achieved >= Level;
		}

		internal bool IsFinished()
		{
			return complete?.Invoke() == true
				|| (operation == "" && Level > 0 && Source is Building building
					&& building.GetUpgradeAmount() >= Level);
		}

		internal CostChecklist Read(bool free, System.Func<ResourceType, int> stock, System.Func<ResourceType, string> name)
		{
			// A target's own stock reader overrides the caller's. Free applies only when the
			// target honours free building.
			return Describe(Price(), readStock ?? stock, name, free && honorFreeBuilding,
				permitted, purchaseChecksStock && (!free || honorFreeBuilding));
		}

		internal static CostChecklist Describe(ResourceAmount[] price, System.Func<ResourceType, int> stock,
			System.Func<ResourceType, string> name, bool free = false,
			System.Func<ResourceAmount[], bool> permitted = null, bool purchaseChecksStock = true)
		{
			// A null price or any negative amount makes the whole cost unavailable.
			if (price == null) {
				return CostChecklist.Unavailable;
			}
			var totals = new Dictionary<ResourceType, long>();
			foreach (ResourceAmount cost in price) {
				if (cost.amount < 0) {
					return CostChecklist.Unavailable;
				}
				// Zero amounts are dropped and repeated types are summed as long. For example,
				// Wood 5, Wood 3 and Stone 0 with 6 Wood in stock give one line, "Wood · 2 short".
				if (cost.amount != 0) {
					totals.TryGetValue(cost.type, out long present);
					totals[cost.type] = present + cost.amount;
				}
			}
			var items = new MaterialCheck[totals.Count];
			int index = 0;
			bool materialsAffordable = true;
			foreach (KeyValuePair<ResourceType, long> pair in totals) {
				long shortfall = free ? 0 : pair.Value - stock(pair.Key);
				bool met = shortfall <= 0;
				materialsAffordable &= met;
				// A met line shows the total over itself, such as "8/8", not the stock held.
				string progress = free ? "Free" : met ? String.Format("{0}/{1}", pair.Value, pair.Value)
					: String.Format("{0} short", shortfall);
				items[index++] = new MaterialCheck(name(pair.Key) + " · " + progress, met);
			}
			// Without a permission check, Ready needs affordable materials. With one, it needs
			// permission plus either affordability or purchaseChecksStock. Otherwise affordable
			// materials give the pending message, and anything else gives a null status.
			string status = (permitted == null ? materialsAffordable
				: (purchaseChecksStock || materialsAffordable) && permitted(price)) ? "Ready"
				: materialsAffordable ? "Materials Ready · Requirements Pending" : null;
			return new CostChecklist(items, status);
		}
	}
}
