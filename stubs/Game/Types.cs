// Stand-in for the game's shared types (plain C#): resources, building and event enums, races and units.
using System;
using UnityEngine;

namespace SuperFantasyKingdom
{
    public enum ResourceType { Wood, Stone, Food, Gold, Stars, Bonfires, WallUpgrades, TowerUpgrades }

    public enum BuildingType { None, Castle, House, Farm, Bonfire, Shrine, ConcentricWalls, Tower, Outpost }

    public enum BuildingSize { Small, Medium, Large, Castle, BonusMinor, BonusMajor, Outpost, EvolutionCircle, Clickable }

    public enum CityEvent { NONE, Undefined, Wall, Outposts, UpgradeCastle, UpgradeCastleFromCoins, ConvertUpgradeTokensToGold, BuyVillagers, BuyHeroes, Reroll }

    public enum RaceEvent { None, FoundRuins, MetWitch }

    public enum Race { Humans, Elves, Dwarves }

    [Serializable]
    public struct ResourceAmount
    {
        public ResourceType type;
        public int amount;

        public ResourceAmount(ResourceType type, int amount)
        {
            this.type = type;
            this.amount = amount;
        }

        public override string ToString() => type + " " + amount;
    }

    public sealed class ResourceData
    {
        public ResourceType type;
        public string name;

        public string GetName() => name;
    }

    public class UnitBase : MonoBehaviour
    {
    }

    /// <summary>A unit; an evolvable one has ranks, and its next rank is the unit named entity + (rank + 1).</summary>
    public class Unit : UnitBase
    {
        public int identifier;
        public string entityIdentifier;
        public string unitName;
        public int rank = 1;
        public bool hasRanks;
        public Race race;
        public ResourceAmount upgradeCost;
        public bool evolved;

        public int GetIdentifier() => identifier;
        public string GetEntityIdentifier() => entityIdentifier;
        public int GetRank() => rank;
        public bool HasRanks() => hasRanks;
        public Race GetRace() => race;
        public string GetName(bool localized) => unitName;
        public bool CanRankUp() => hasRanks && !evolved && AddressablesManager.Instance.GetUnit(entityIdentifier + (rank + 1)) != null;
        public bool IsEvolved() => evolved;

        /// <summary>Evolves the unit into its next rank when its upgrade cost can be paid.</summary>
        public void RankUp()
        {
            if (CanRankUp() && ResourceManager.Instance.Pay(upgradeCost)) evolved = true;
        }
    }
}
