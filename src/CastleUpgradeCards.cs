/*
 * Adds a pin row beneath each castle city-event offer card as the card is drawn. It skips NONE and
 * Wall events and any offer whose cost array is null or empty. The row's caption is the card's
 * name text, except that villager, hero and reroll offers use their description text when it is
 * not blank. ForEvent builds the PinTarget, which reads the price live from the offer's private
 * m_Cost field through Costs. Its permission check needs the greyed-out condition event to have
 * happened and the cost to be buildable. Its completion check follows the offer's event and
 * condition.
 */
using HarmonyLib;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Buildings;
using SuperFantasyKingdom.UI;

namespace PinABuildCost
{
	/// <summary>Pin buttons for the castle's purchasable city event offers.</summary>
	[HarmonyPatch(typeof(UIBuildingOverlayElementCityEvent), "Draw", new Type[] { typeof(Building) })]
	static class CastleUpgradeCards
	{
		static void Postfix(UIBuildingOverlayElementCityEvent __instance, Building building, GameObject __result)
		{
			if (!(building is BuildingCastle) || __result == null) {
				return;
			}
			UIBuildingOverlayElementCityEvent offer = __instance;
			CityEvent cityEvent = offer.eventToTrigger;
			if (cityEvent == CityEvent.NONE || cityEvent == CityEvent.Wall) {
				return;
			}
			ResourceAmount[] price = Costs(offer);
			if (price == null || price.Length == 0) {
				return;
			}

			// The row is built inside the delegate handed to PinPlugin.TryAttach, which captures
			// __result, building, offer and cityEvent.
			PinPlugin.TryAttach(delegate {
				Button purchase = __result.GetComponent<Button>();
				if (purchase == null) {
					return;
				}
				string label = __result.transform.Find("TextName").GetComponent<TMP_Text>().text;
				if (cityEvent == CityEvent.BuyVillagers || cityEvent == CityEvent.BuyHeroes
					|| cityEvent == CityEvent.Reroll) {
					string description = __result.transform.Find("TextDescription")?.GetComponent<TMP_Text>()?.text;
					if (!String.IsNullOrWhiteSpace(description)) {
						label = description;
					}
				}

				PinRow row = PinRow.Create(__result, purchase, ForEvent(building, offer, label));
				GamepadManager.Instance.SetGameObjectToSelect(row.gameObject, false);
			});
		}

		internal static PinTarget ForEvent(Building building, UIBuildingOverlayElementCityEvent offer, string label) {
			CityEvent cityEvent = offer.eventToTrigger;
			// TrackRemoval may return null, so the completion check below invokes it with ?. and
			// treats null as not removed.
			Func<bool> retired = UpgradeCards.TrackRemoval(building, offer);
			return new PinTarget(building, building.GetTitle() + " · " + label,
					() => Costs(offer), 0,
					cost => CityManager.Instance.DidCityEventHappen(offer.ConditionGreyedOut)
						&& ResourceManager.Instance.CanBeBuilt(cost),
					delegate {
						// The target counts as finished when the card now triggers a different
						// event, the tracker reports it removed, or the event has already
						// happened; otherwise the result follows offer.Condition and is finished
						// while that event has not happened.
						if (offer.eventToTrigger == cityEvent
							&& !(retired?.Invoke() ?? false)
							&& !CityManager.Instance.DidCityEventHappen(cityEvent)) {
							return !CityManager.Instance.DidCityEventHappen(offer.Condition);
						}
						return true;
					}, "castle", null, offer);
		}

		// A field reference rather than a copied array, so every Price call re-reads the offer's
		// current cost.
		static readonly AccessTools.FieldRef<UIBuildingOverlayElementCityEvent, ResourceAmount[]> Costs = AccessTools.FieldRefAccess<UIBuildingOverlayElementCityEvent, ResourceAmount[]>("m_Cost");
	}
}
