// Stand-in for the game's managers (plain C#, no gameplay beyond what the plug-in reads): each is a
// MonoBehaviour singleton that a scene object carries, holding the state the real one keeps.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using SuperFantasyKingdom.Buildings;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace SuperFantasyKingdom
{
    public class GameManager : MonoBehaviour
    {
        public static GameManager Instance;
        public static event Action OnGameInit;
        bool loaded, unloading;
        int loadedFrame;

        void Awake() => Instance = this;
        void OnDestroy() { if (Instance == this) Instance = null; }

        public bool IsGameLoaded() => loaded;
        public bool IsUnloading() => unloading;

        /// <summary>Starts a game: the old kingdom unloads, OnGameInit runs, and the game reports loaded once the old kingdom's objects are gone.</summary>
        public void InitGame()
        {
            loaded = false;
            loadedFrame = Time.frameCount + 1;
            unloading = true;
            CityManager.Instance.ClearCity();
            unloading = false;
            OnGameInit?.Invoke();
        }

        void LateUpdate() => loaded = Time.frameCount >= loadedFrame;
    }

    public class CityManager : MonoBehaviour
    {
        public static CityManager Instance;
        public static event Action<BuildingCity, bool> OnBuildingRemoved;
        public static event Action<BuildingCity, bool> OnBuildingUpgrade;
        readonly List<BuildingCity> buildings = new List<BuildingCity>();
        readonly HashSet<CityEvent> happened = new HashSet<CityEvent> { CityEvent.NONE };
        public readonly HashSet<BuildingType> locked = new HashSet<BuildingType>();

        void Awake() => Instance = this;
        void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>Places a copy of the design; the price is paid by whoever asks for the building.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public BuildingCity Build(BuildingCity buildingPrototype, Vector2 position, bool fromSave)
        {
            if (buildingPrototype == null) return null;
            BuildingCity city = UnityEngine.Object.Instantiate(buildingPrototype);
            city.transform.position = position;
            buildings.Add(city);
            return city;
        }

        public void Upgrade(BuildingCity building, bool fromSave)
        {
            building.upgradeAmount++;
            OnBuildingUpgrade?.Invoke(building, fromSave);
        }

        public void Remove(BuildingCity building, bool cancelJobs)
        {
            building.markedForRemoval = true;
            buildings.Remove(building);
            OnBuildingRemoved?.Invoke(building, cancelJobs);
            Destroy(building.gameObject);
        }

        public void ClearCity()
        {
            foreach (BuildingCity building in buildings) Destroy(building.gameObject);
            buildings.Clear();
            happened.Clear();
            happened.Add(CityEvent.NONE);
        }

        public bool CanBuild(BuildingType type) => !locked.Contains(type);
        public BuildingCity GetBuilding(BuildingType type) => buildings.FirstOrDefault(b => b.GetBuildingType() == type);
        public List<BuildingCity> GetBuildings() => buildings.Where(b => b.GetBuildingSize() != BuildingSize.Outpost).ToList();
        public List<BuildingCity> GetOutposts() => buildings.Where(b => b.GetBuildingSize() == BuildingSize.Outpost).ToList();
        public bool DidCityEventHappen(CityEvent cityEvent) => happened.Contains(cityEvent);
        public void TriggerCityEvent(CityEvent cityEvent) => happened.Add(cityEvent);
        public IEnumerable<CityEvent> GetHappenedEvents() => happened;
    }

    public class ResourceManager : MonoBehaviour
    {
        public static ResourceManager Instance;
        readonly Dictionary<ResourceType, int> stock = new Dictionary<ResourceType, int>();
        public bool everythingFree;

        void Awake() => Instance = this;
        void OnDestroy() { if (Instance == this) Instance = null; }

        public bool IsEverythingFree() => everythingFree;
        public int GetResourceAvailableAmount(ResourceType type, bool includeReserved) => stock.TryGetValue(type, out int amount) ? amount : 0;
        public int GetStars() => GetResourceAvailableAmount(ResourceType.Stars, true);
        public void AddResource(ResourceType type, int amount) => stock[type] = GetResourceAvailableAmount(type, true) + amount;

        public bool CanBeBuilt(ResourceAmount[] cost) => everythingFree || cost.GroupBy(c => c.type)
            .All(g => g.Sum(c => c.amount) <= GetResourceAvailableAmount(g.Key, true));

        public bool CanBeBuilt(ResourceAmount cost) => CanBeBuilt(new[] { cost });

        /// <summary>Takes the cost from stock when it can be paid; false leaves the stock as it was.</summary>
        public bool Pay(params ResourceAmount[] cost)
        {
            if (!CanBeBuilt(cost)) return false;
            if (!everythingFree) foreach (ResourceAmount part in cost) AddResource(part.type, -part.amount);
            return true;
        }
    }

    public class RaceManager : MonoBehaviour
    {
        public static RaceManager Instance;
        public Race race;
        public List<GameObject> designs = new List<GameObject>();
        public List<BuildingType> multipleTimes = new List<BuildingType>();
        public List<ResourceData> resources = new List<ResourceData>();
        public Dictionary<ResourceType, Sprite> icons = new Dictionary<ResourceType, Sprite>();
        public List<Transform> buildingButtons = new List<Transform>();

        void Awake() => Instance = this;
        void OnDestroy() { if (Instance == this) Instance = null; }

        public Race GetRace() => race;
        public ResourceData GetResourceData(ResourceType type) => resources.FirstOrDefault(r => r.type == type);
        public Sprite GetResourceIcon(ResourceType type) => icons.TryGetValue(type, out Sprite icon) ? icon : null;
        public GameObject[] GetBuildings(BuildingSize size) => designs.Where(d => d.GetComponent<BuildingCity>().GetBuildingSize() == size).ToArray();
        public List<BuildingType> GetCanBeBuiltMultipleTimes() => multipleTimes;

        public Transform GetBuildingButton(Vector2 position) =>
            buildingButtons.FirstOrDefault(b => b != null && (Vector2)b.position == position);
    }

    public sealed class RaceData
    {
        public List<string> worldBuildings = new List<string>();
        public HashSet<RaceEvent> flags = new HashSet<RaceEvent>();
        public int bonfiresUnlocked;
    }

    public class RaceDataManager : MonoBehaviour
    {
        public static RaceDataManager Instance;
        private RaceData m_RaceData = new RaceData();

        void Awake() => Instance = this;
        void OnDestroy() { if (Instance == this) Instance = null; }

        public int GetBonfiresUnlocked() => m_RaceData.bonfiresUnlocked;
        public void UnlockBonfire() => m_RaceData.bonfiresUnlocked++;
        public bool HasRaceEventFlag(RaceEvent flag) => m_RaceData.flags.Contains(flag);
        public void AddWorldBuilding(string name) => m_RaceData.worldBuildings.Add(name);
    }

    public class WorldManager : MonoBehaviour
    {
        public static WorldManager Instance;
        public int bonfireSlots;

        void Awake() => Instance = this;
        void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>Bonfires the map still has room for.</summary>
        public int CanBuildBonfires() => bonfireSlots - CityManager.Instance.GetBuildings().Count(b => b.GetBuildingType() == BuildingType.Bonfire);
    }

    public class OverlayManager : MonoBehaviour
    {
        public static OverlayManager Instance;
        private GameObject m_CurrentlyActive;
        public Transform overlaySelection, overlayTabsSelection, overlayEmpty;

        void Awake() => Instance = this;
        void OnDestroy() { if (Instance == this) Instance = null; }

        public bool IsOpen() => m_CurrentlyActive != null && m_CurrentlyActive.activeInHierarchy;
        public Transform GetOverlaySelection() => overlaySelection;
        public Transform GetOverlayTabsSelection() => overlayTabsSelection;
        public Transform GetOverlayEmpty() => overlayEmpty;

        /// <summary>Shows one overlay panel and hides the one shown before.</summary>
        public void Open(GameObject panel)
        {
            if (m_CurrentlyActive != null && m_CurrentlyActive != panel) m_CurrentlyActive.SetActive(false);
            m_CurrentlyActive = panel;
            panel.SetActive(true);
        }

        public void Close()
        {
            if (m_CurrentlyActive != null) m_CurrentlyActive.SetActive(false);
            m_CurrentlyActive = null;
        }
    }

    public class GamepadManager : MonoBehaviour
    {
        public static GamepadManager Instance;
        public static event Action<string, string> OnControlSchemeChanged;
        public PlayerInput playerInput;
        public Dictionary<string, Sprite> prompts = new Dictionary<string, Sprite>();
        GameObject toSelect;

        void Awake() => Instance = this;
        void OnDestroy() { if (Instance == this) Instance = null; }

        public bool IsGamepadInUse() => playerInput != null && playerInput.currentControlScheme == "Gamepad";
        public PlayerInput GetPlayerInput() => playerInput;
        public Sprite GetButtonPrompt(string path, bool large) => path != null && prompts.TryGetValue(path, out Sprite sprite) ? sprite : null;
        public GameObject GetGameObjectToSelect() => toSelect;

        /// <summary>Remembers the object for gamepad focus and selects it now while a gamepad is in use or when forced.</summary>
        public void SetGameObjectToSelect(GameObject target, bool force = true)
        {
            toSelect = target;
            if ((force || IsGamepadInUse()) && EventSystem.current != null) EventSystem.current.SetSelectedGameObject(target);
        }

        public void ChangeControlScheme(string scheme)
        {
            string previous = playerInput.currentControlScheme;
            playerInput.currentControlScheme = scheme;
            OnControlSchemeChanged?.Invoke(scheme, previous);
        }
    }

    public class PauseMenuManger : MonoBehaviour
    {
        public static PauseMenuManger Instance;
        public bool inMenu;

        void Awake() => Instance = this;
        void OnDestroy() { if (Instance == this) Instance = null; }

        public bool InMenu() => inMenu;
    }

    public class AlertManager : MonoBehaviour
    {
        public static AlertManager Instance;
        public readonly List<string> shown = new List<string>();

        void Awake() => Instance = this;
        void OnDestroy() { if (Instance == this) Instance = null; }

        public void DisplayMessage(string title, string message)
        {
            shown.Add(title + ": " + message);
            Debug.Log("[Alert] " + title + ": " + message);
        }
    }

    public class DaytimeManager : MonoBehaviour
    {
        public static DaytimeManager Instance;
        public bool loading, night;

        void Awake() => Instance = this;
        void OnDestroy() { if (Instance == this) Instance = null; }

        public bool IsLoading() => loading;
        public bool IsNight() => night;
    }

    public class UnitManager : MonoBehaviour
    {
        public static UnitManager Instance;
        public readonly List<UnitBase> units = new List<UnitBase>();
        public int maxUnits = 10;

        void Awake() => Instance = this;
        void OnDestroy() { if (Instance == this) Instance = null; }

        public List<UnitBase> GetAllUnits() => units;
        public ResourceAmount GetUpgradeCost(UnitBase unit) => ((Unit)unit).upgradeCost;
        public bool CanAddMoreUnits() => units.Count < maxUnits;
    }

    public class AddressablesManager : MonoBehaviour
    {
        public static AddressablesManager Instance;
        public readonly List<Unit> units = new List<Unit>();

        void Awake() => Instance = this;
        void OnDestroy() { if (Instance == this) Instance = null; }

        public Unit GetUnit(string entityIdentifier) => units.FirstOrDefault(u => u.GetEntityIdentifier() == entityIdentifier);
    }

    public class UIManager : MonoBehaviour
    {
        public static UIManager Instance;
        public bool hidden;

        void Awake() => Instance = this;
        void OnDestroy() { if (Instance == this) Instance = null; }

        public bool IsHidden() => hidden;
    }
}
