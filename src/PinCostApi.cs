/*
 * Lets other mods attach a pin row to their own purchase cards. It returns false on any missing
 * required input or when the plugin isn't loaded. Otherwise it wraps the callbacks in a PinTarget
 * tagged "mod:" plus the operation name at level 0 and creates the row.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using SuperFantasyKingdom;

namespace PinABuildCost
{
    public static class PinCostApi
    {
        public static bool Attach(GameObject card, Button purchase, Component source,
            string operation, string title, Func<ResourceAmount[]> readCost,
            Func<bool> isComplete, Func<bool> canPurchase = null,
            Func<ResourceType, int> readStock = null)
        {
            // The short overload honours free building only when no custom stock reader is
            // supplied.
            return Attach(card, purchase, source, operation, title, readCost, isComplete,
                canPurchase, readStock, readStock == null);
        }

        public static bool Attach(GameObject card, Button purchase, Component source,
            string operation, string title, Func<ResourceAmount[]> readCost,
            Func<bool> isComplete, Func<bool> canPurchase,
            Func<ResourceType, int> readStock, bool honorFreeBuilding)
        {
            if (PinPlugin.Instance == null || card == null || purchase == null ||
                source == null || string.IsNullOrWhiteSpace(operation) ||
                string.IsNullOrWhiteSpace(title) || readCost == null || isComplete == null)
                return false;

            // canPurchase, when given, must pass. The game's resource check runs only when
            // readStock is null. With a readStock this check skips resources entirely.
            PinTarget target = new PinTarget(source, title, readCost, 0,
                cost => (canPurchase == null || canPurchase()) &&
                        (readStock != null || ResourceManager.Instance.CanBeBuilt(cost)),
                isComplete, "mod:" + operation, readStock, honorFreeBuilding: honorFreeBuilding);
            PinRow.Create(card, purchase, target);
            return true;
        }
    }
}
