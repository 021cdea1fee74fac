// Stand-in for the game's buildings and world sources (plain C#): designs hold their price, placed
// buildings their upgrades and capacity, and world sources pay and apply their offer in Callback.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SuperFantasyKingdom.Buildings
{
    public class Building : MonoBehaviour
    {
        public string title;
        public BuildingType buildingType;
        public int upgradeAmount;
        public int maxUpgrades;
        public Dictionary<ResourceType, int> quantities = new Dictionary<ResourceType, int>();

        public int GetUpgradeAmount() => upgradeAmount;
        public string GetTitle() => title;
        public BuildingType GetBuildingType() => buildingType;
        public int GetResourceQuantity(ResourceType type) => quantities.TryGetValue(type, out int amount) ? amount : 0;
        public bool CanBeUpgraded() => upgradeAmount < maxUpgrades;
    }

    public class BuildingCity : Building
    {
        public BuildingSize buildingSize;
        public ResourceAmount[] cost = new ResourceAmount[0];
        public bool markedForRemoval;

        public ResourceAmount[] GetCost(bool discounted) => cost;
        public bool CanBeBuilt() => ResourceManager.Instance.CanBeBuilt(GetCost(false));
        public BuildingSize GetBuildingSize() => buildingSize;
        public bool ShouldRemove() => markedForRemoval;
    }

    public class BuildingCastle : BuildingCity
    {
    }

    public class BuildingWorld : MonoBehaviour
    {
        public string title;

        public string GetTitle() => title;
    }

    /// <summary>A ruin that becomes the building it spawns once repaired.</summary>
    public class RepairableBuilding : MonoBehaviour
    {
        private BuildingCity toSpawn;
        public ResourceAmount cost;

        public void SetSpawn(BuildingCity design) => toSpawn = design;

        public void Callback()
        {
            if (!ResourceManager.Instance.Pay(cost)) return;
            CityManager.Instance.Build(toSpawn, transform.position, false);
            Destroy(gameObject);
        }
    }

    /// <summary>A spot on the map that is rebuilt for a price in its resource.</summary>
    public class BuildingSpotWorld : MonoBehaviour
    {
        private ResourceType resource;
        public BuildingSize size;
        public int baseCost;
        public int rebuilds;

        public void SetResource(ResourceType type) => resource = type;

        private int GetTotalCost() => baseCost * (rebuilds + 1);

        public void Callback()
        {
            if (!ResourceManager.Instance.Pay(new ResourceAmount(resource, GetTotalCost()))) return;
            rebuilds++;
        }
    }

    /// <summary>A resource site upgraded tier by tier; each tier has its own price.</summary>
    public class BuildingWorldStartingResource : BuildingWorld
    {
        private ResourceAmount[] cost;
        private int requiredStars;
        int upgrade;

        public void SetTiers(ResourceAmount[] tiers, int stars) { cost = tiers; requiredStars = stars; }

        public int GetUpgrade() => upgrade;

        public void Callback()
        {
            if (upgrade >= cost.Length || ResourceManager.Instance.GetStars() < requiredStars || !ResourceManager.Instance.Pay(cost[upgrade])) return;
            upgrade++;
        }
    }

    /// <summary>Ruins that unlock a world building for the race.</summary>
    public class RaceUnlockablePlaceholder : BuildingWorld
    {
        private ResourceAmount cost;
        private RaceEvent requirement;

        public void SetOffer(ResourceAmount price, RaceEvent needs) { cost = price; requirement = needs; }

        public void Callback()
        {
            if (requirement != RaceEvent.None && !RaceDataManager.Instance.HasRaceEventFlag(requirement)) return;
            if (ResourceManager.Instance.Pay(cost)) Upgrade(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Upgrade(bool fromSave) => RaceDataManager.Instance.AddWorldBuilding(gameObject.name);
    }

    /// <summary>The witch sells bonfire unlocks for bonfires.</summary>
    public class BuildingWitch : MonoBehaviour
    {
        public ResourceAmount Price() => new ResourceAmount(ResourceType.Bonfires, RaceDataManager.Instance.GetBonfiresUnlocked() + 12);

        public void UnlockBonfire()
        {
            if (ResourceManager.Instance.Pay(Price())) RaceDataManager.Instance.UnlockBonfire();
        }
    }
}

namespace SuperFantasyKingdom.Clickable
{
    /// <summary>A plot on the map that opens the building selection for its size.</summary>
    public class BuildingButton : MonoBehaviour
    {
        public BuildingSize size;
    }
}
