// Stand-in for the game's UI screens (plain C#): the header, the tabbed building selection, a
// building's overlay with its upgrade, city-event and portal elements, and the message dialog.
// Each draws real cards as child objects with the child paths the game uses.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using SuperFantasyKingdom.Buildings;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.UI;

namespace SuperFantasyKingdom.UI
{
    public static class Cards
    {
        public static GameObject Child(Transform parent, string name, params System.Type[] components)
        {
            var child = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
            child.transform.SetParent(parent, false);
            return child;
        }

        public static TMP_Text Label(Transform parent, string name, string text)
        {
            var label = Child(parent, name, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
            label.text = text;
            return label;
        }

        /// <summary>A clickable card with a button on its root and one text child per name.</summary>
        public static GameObject Card(Transform parent, string name, UnityAction click, params (string child, string text)[] texts)
        {
            GameObject card = Child(parent, name, typeof(Image), typeof(Button));
            ((RectTransform)card.transform).sizeDelta = new Vector2(400, 80);
            card.GetComponent<Button>().targetGraphic = card.GetComponent<Image>();
            card.GetComponent<Button>().onClick.AddListener(click);
            foreach (var (child, text) in texts) Label(card.transform, child, text);
            return card;
        }

        /// <summary>Deactivates and destroys every card drawn before.</summary>
        public static void Clear(Transform content)
        {
            foreach (Transform child in content.Cast<Transform>().ToList())
            {
                child.gameObject.SetActive(false);
                Object.Destroy(child.gameObject);
            }
        }
    }

    public class UIHeader : MonoBehaviour
    {
        /// <summary>Shows the current stock in each "PanelResources/[resource]/Amount" text.</summary>
        void LateUpdate()
        {
            foreach (Transform entry in transform.Find("PanelResources"))
                if (System.Enum.TryParse(entry.name, out ResourceType type) && entry.Find("Amount")?.GetComponent<Text>() is Text amount)
                    amount.text = ResourceManager.Instance.GetResourceAvailableAmount(type, true).ToString();
        }
    }

    public class UITabController : MonoBehaviour
    {
        /// <summary>Shows child "Tab[n]" and hides the other tabs.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ChangeTab(int tab)
        {
            foreach (Transform child in transform)
                if (child.name.StartsWith("Tab")) child.gameObject.SetActive(child.name == "Tab" + tab);
        }
    }

    /// <summary>The building menu of a plot: designs of the plot's size on tab 0, unit evolutions of an outpost on tab 1.</summary>
    public class UIOverlayBuildingSelection : MonoBehaviour
    {
        GameObject plot;

        Transform Content(int tab) => transform.Find("Tab" + tab + "/ScrollArea/Viewport/Content");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GenerateSelection(GameObject gridButton, BuildingSize size)
        {
            plot = gridButton;
            OverlayManager.Instance.Open(gameObject);
            int tab = size == BuildingSize.Outpost ? 1 : 0;
            Cards.Clear(Content(tab));
            if (tab == 1) AddUnitButtons(Content(tab));
            else AddBuildingButtons(Content(tab), size);
            GetComponent<UITabController>().ChangeTab(tab);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddBuildingButtons(Transform content, BuildingSize size)
        {
            foreach (GameObject design in RaceManager.Instance.GetBuildings(size))
            {
                BuildingCity prefab = design.GetComponent<BuildingCity>();
                GameObject card = Cards.Card(content, prefab.name, () => Place(prefab), ("TextName", prefab.GetTitle()), ("Costs", ""));
                ResourceAmount[] costs = prefab.GetCost(false);
                DisplayCosts(card, costs);
                Button button = card.GetComponent<Button>();
                button.interactable = prefab.CanBeBuilt();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddUnitButtons(Transform content)
        {
            foreach (UnitBase member in UnitManager.Instance.GetAllUnits())
            {
                if (!(member is Unit unit) || !unit.CanRankUp()) continue;
                Unit evolved = AddressablesManager.Instance.GetUnit(unit.GetEntityIdentifier() + (unit.GetRank() + 1));
                GameObject card = Cards.Card(content, evolved.name, unit.RankUp, ("TextName", evolved.GetName(true)), ("Costs", ""));
                ResourceAmount[] costs = { UnitManager.Instance.GetUpgradeCost(unit) };
                DisplayCosts(card, costs);
                card.GetComponent<Button>().interactable = ResourceManager.Instance.CanBeBuilt(costs);
            }
        }

        public void DisplayCosts(GameObject card, ResourceAmount[] costs) =>
            card.transform.Find("Costs").GetComponent<TMP_Text>().text = string.Join(" · ", costs);

        void Place(BuildingCity prefab)
        {
            if (!ResourceManager.Instance.Pay(prefab.GetCost(false))) return;
            CityManager.Instance.Build(prefab, plot.transform.position, false);
            OverlayManager.Instance.Close();
        }
    }

    /// <summary>The choices a placed building offers, drawn into the overlay selection when it is opened.</summary>
    public class UIBuildingOverlay : MonoBehaviour
    {
        public List<UIBuildingOverlayElement> buttons = new List<UIBuildingOverlayElement>();

        public void Open()
        {
            Transform content = OverlayManager.Instance.GetOverlaySelection();
            OverlayManager.Instance.Open(content.parent.gameObject);
            Cards.Clear(content);
            foreach (UIBuildingOverlayElement element in buttons) element.Draw(GetComponent<Building>());
        }
    }

    public abstract class UIBuildingOverlayElement
    {
        protected LocalizedString stringTitle, stringDescription;

        protected UIBuildingOverlayElement(LocalizedString title, LocalizedString description)
        {
            stringTitle = title;
            stringDescription = description;
        }

        public abstract GameObject Draw(Building building);

        protected static Transform Content => OverlayManager.Instance.GetOverlaySelection();

        /// <summary>Pays and applies a choice, then draws the overlay again.</summary>
        protected static void Buy(Building building, ResourceAmount[] cost, System.Action apply)
        {
            if (!ResourceManager.Instance.Pay(cost)) return;
            apply();
            building.GetComponent<UIBuildingOverlay>().Open();
        }
    }

    /// <summary>The next of a building's upgrades; the card is "Upgrade/Title" and "Upgrade/Container/Button".</summary>
    public class UIBuildingOverlayElementUpgrade : UIBuildingOverlayElement
    {
        private int amountOfUpgrades;
        readonly ResourceAmount[][] levels;

        public UIBuildingOverlayElementUpgrade(LocalizedString title, LocalizedString description, params ResourceAmount[][] levels) : base(title, description)
        {
            this.levels = levels;
            amountOfUpgrades = levels.Length;
        }

        private ResourceAmount[] GetCosts(Building building) => levels[Mathf.Min(building.GetUpgradeAmount(), amountOfUpgrades - 1)];

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override GameObject Draw(Building building)
        {
            GameObject card = Cards.Child(Content, "UpgradeCard");
            Transform upgrade = Cards.Child(card.transform, "Upgrade").transform;
            Cards.Label(upgrade, "Title", stringTitle.GetLocalizedString());
            Transform container = Cards.Child(upgrade, "Container").transform;
            GameObject button = Cards.Card(container, "Button",
                () => Buy(building, GetCosts(building), () => CityManager.Instance.Upgrade((BuildingCity)building, false)),
                ("Text", string.Join(" · ", GetCosts(building))));
            button.GetComponent<Button>().interactable = building.GetUpgradeAmount() < amountOfUpgrades;
            return card;
        }
    }

    /// <summary>A city event the castle sells, such as its own upgrade.</summary>
    public class UIBuildingOverlayElementCityEvent : UIBuildingOverlayElement
    {
        public CityEvent eventToTrigger;
        public CityEvent Condition = CityEvent.NONE;
        public CityEvent ConditionGreyedOut = CityEvent.NONE;
        private ResourceAmount[] m_Cost;

        public UIBuildingOverlayElementCityEvent(LocalizedString title, LocalizedString description, CityEvent cityEvent, params ResourceAmount[] cost) : base(title, description)
        {
            eventToTrigger = cityEvent;
            m_Cost = cost;
        }

        /// <summary>Draws nothing once the event happened or while its condition has not.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override GameObject Draw(Building building)
        {
            if (CityManager.Instance.DidCityEventHappen(eventToTrigger) || !CityManager.Instance.DidCityEventHappen(Condition)) return null;
            GameObject card = Cards.Card(Content, eventToTrigger.ToString(),
                () => Buy(building, m_Cost, () => CityManager.Instance.TriggerCityEvent(eventToTrigger)),
                ("TextName", stringTitle.GetLocalizedString()), ("TextDescription", stringDescription.GetLocalizedString()));
            card.GetComponent<Button>().interactable = CityManager.Instance.DidCityEventHappen(ConditionGreyedOut);
            return card;
        }
    }

    /// <summary>Raises a tower's or wall's capacity; each raise costs more than the one before.</summary>
    public class UIBuildingOverlayElementPortal : UIBuildingOverlayElement
    {
        private ResourceType resource;
        private bool checkIfSpaceForUnit;
        private LocalizedString stringChest;
        readonly ResourceAmount[] basePrice;

        public UIBuildingOverlayElementPortal(LocalizedString chest, ResourceType resource, bool checkIfSpaceForUnit, params ResourceAmount[] basePrice) : base(chest, chest)
        {
            stringChest = chest;
            this.resource = resource;
            this.checkIfSpaceForUnit = checkIfSpaceForUnit;
            this.basePrice = basePrice;
        }

        private ResourceAmount[] GetCost(int quantity) => basePrice.Select(p => new ResourceAmount(p.type, p.amount * (quantity + 1))).ToArray();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override GameObject Draw(Building building) =>
            Cards.Card(Content, resource.ToString(),
                () => Buy(building, GetCost(building.GetResourceQuantity(resource)), () => building.quantities[resource] = building.GetResourceQuantity(resource) + 1),
                ("TextName", stringChest.GetLocalizedString()));
    }

    /// <summary>The message dialog: "Text" and a "Buttons" strip holding "Accept" and "Cancel".</summary>
    public class UIOverlayMessage : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Button SetAccept(ResourceAmount resourceAmount, UnityAction call, bool closeOnAccept)
        {
            OverlayManager.Instance.Open(gameObject);
            transform.Find("Text").GetComponent<TMP_Text>().text = resourceAmount.ToString();
            Button accept = transform.Find("Buttons/Accept").GetComponent<Button>();
            accept.onClick.RemoveAllListeners();
            accept.onClick.AddListener(call);
            if (closeOnAccept) accept.onClick.AddListener(OverlayManager.Instance.Close);
            return accept;
        }
    }
}
