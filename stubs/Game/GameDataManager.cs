// Stand-in for the game's save manager (plain C#): writes the kingdom to a JSON save file and its
// backup, and reads it back into a fresh kingdom.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using SuperFantasyKingdom.Buildings;
using UnityEngine;

namespace SuperFantasyKingdom
{
    [Serializable]
    public sealed class SavedBuilding
    {
        public string design;
        public float x, y;
        public int upgrades;
        public List<ResourceAmount> quantities = new List<ResourceAmount>();
    }

    [Serializable]
    public sealed class GameData
    {
        public string runId;
        public List<SavedBuilding> buildings = new List<SavedBuilding>();
        public List<ResourceAmount> stock = new List<ResourceAmount>();
        public List<CityEvent> cityEvents = new List<CityEvent>();
    }

    public class GameDataManager : MonoBehaviour
    {
        public static GameDataManager Instance;
        public string runId = Guid.NewGuid().ToString("N");
        /// <summary>The save file; the backup is written beside it.</summary>
        public string savePath = Path.Combine(Path.GetTempPath(), "kingdom.save");

        void Awake() => Instance = this;
        void OnDestroy() { if (Instance == this) Instance = null; }

        public string GetRunID() => runId;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SaveGame()
        {
            var data = new GameData { runId = runId, cityEvents = CityManager.Instance.GetHappenedEvents().ToList() };
            foreach (BuildingCity city in CityManager.Instance.GetBuildings().Concat(CityManager.Instance.GetOutposts()))
            {
                data.buildings.Add(new SavedBuilding
                {
                    design = city.name.Replace("(Clone)", ""), x = city.transform.position.x, y = city.transform.position.y,
                    upgrades = city.GetUpgradeAmount(), quantities = city.quantities.Select(q => new ResourceAmount(q.Key, q.Value)).ToList()
                });
            }
            foreach (ResourceType type in Enum.GetValues<ResourceType>())
                data.stock.Add(new ResourceAmount(type, ResourceManager.Instance.GetResourceAvailableAmount(type, true)));
            string json = JsonUtility.ToJson(data);
            WriteGameData(savePath, json);
            WriteGameData(savePath + ".bak", json);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void WriteGameData(string path, string json) => File.WriteAllText(path, json);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string ReadGameData(string path) => File.ReadAllText(path);

        /// <summary>Starts a new game and loads the kingdom from the save file.</summary>
        public void LoadGame()
        {
            GameManager.Instance.InitGame();
            LoadKingdom(JsonUtility.FromJson<GameData>(ReadGameData(savePath)));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadKingdom(GameData data)
        {
            runId = data.runId;
            foreach (CityEvent cityEvent in data.cityEvents) CityManager.Instance.TriggerCityEvent(cityEvent);
            foreach (ResourceAmount amount in data.stock)
                ResourceManager.Instance.AddResource(amount.type, amount.amount - ResourceManager.Instance.GetResourceAvailableAmount(amount.type, true));
            foreach (SavedBuilding saved in data.buildings)
            {
                BuildingCity design = RaceManager.Instance.designs.Select(d => d.GetComponent<BuildingCity>()).First(d => d.name == saved.design);
                BuildingCity city = CityManager.Instance.Build(design, new Vector2(saved.x, saved.y), true);
                for (int i = 0; i < saved.upgrades; i++) CityManager.Instance.Upgrade(city, true);
                foreach (ResourceAmount quantity in saved.quantities) city.quantities[quantity.type] = quantity.amount;
            }
        }
    }
}
