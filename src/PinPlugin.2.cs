/*
 * Keeps one pinned target and feeds its cost checklist to a PinHud. Awake installs the Harmony
 * patch classes and subscribes to game-init, removal and upgrade events that clear the pin. Card
 * links and other callers reach the plugin through the static Instance. On each LateUpdate it
 * first picks at most one card row for the gamepad shortcut. At most every half second of unscaled
 * time, it then rereads the pinned cost, creates the HUD on first use and shows the checklist.
 * OnDestroy undoes the subscriptions and patches.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Buildings;

namespace PinABuildCost {
    [BepInPlugin("sfk.pinabuildcost", "Pin a Build Cost", "0.1.0")]
    public sealed class PinPlugin : BaseUnityPlugin {
        internal static PinPlugin Instance;
        /// <summary>
        /// Accessor for OverlayManager's private m_CurrentlyActive field, which ResolveShortcut
        /// uses to find the open panel.
        /// </summary>
        private static readonly AccessTools.FieldRef<OverlayManager, GameObject>
            ActivePanel = AccessTools.FieldRefAccess<OverlayManager, GameObject>
            ("m_CurrentlyActive");
        private Harmony hooks;
        private PinHud hud;
        /// <summary>
        /// Unscaled time of the next HUD refresh; zero forces a refresh on the next frame.
        /// </summary>
        private float refreshAt;
        /// <summary>
        /// Message of the last reported exception, so a failure that repeats every refresh is
        /// logged only once.
        /// </summary>
        private string lastProblem;
        private PinCardLink hovered;
        private PinRow shortcutRow;
        private readonly List<PinRow> visibleRows = new List<PinRow>();
        /// <summary>
        /// Frame of the last Activate, so two activations in one frame toggle only once instead of
        /// pinning and unpinning.
        /// </summary>
        private int lastActivationFrame = -1;
        internal PinTarget Pinned { get; private set; }
        internal event Action Changed;

        private void Awake() {
            Instance = this;
            hooks = new Harmony("sfk.pinabuildcost");
            // If any patch class fails, everything already patched is removed before the error
            // propagates, so no partial set of patches stays in place.
            try {
                hooks.PatchAll(typeof(BuildCards));
                hooks.PatchAll(typeof(UpgradeCards));
                hooks.PatchAll(typeof(CastleUpgradeCards));
                hooks.PatchAll(typeof(TabFocus));
                hooks.PatchAll(typeof(BuildCompletion));
                hooks.PatchAll(typeof(WorldBuildOffers));
                hooks.PatchAll(typeof(WorldUnlockCompletion));
                hooks.PatchAll(typeof(CapacityCards));
                hooks.PatchAll(typeof(EvolutionPlot));
                hooks.PatchAll(typeof(EvolutionCards));
            } catch { hooks.UnpatchSelf(); throw; }
            GameManager.OnGameInit += Clear;
            CityManager.OnBuildingRemoved += Removed;
            CityManager.OnBuildingUpgrade += Upgraded;
            Logger.LogInfo("Pin a Build Cost 0.1.0 ready.");
        }

        /// <summary>
        /// Runs attach and turns any exception into a deduplicated warning instead of letting it
        /// escape.
        /// </summary>
        internal static void TryAttach(Action attach) {
            try { attach(); }
            catch (Exception ex) { Instance?.Report(ex); }
        }

        /// <summary>
        /// Logs a warning and hands back the given instructions unchanged.
        /// </summary>
        internal static System.Collections.Generic.List<
                HarmonyLib.CodeInstruction> UnsupportedLayout(
                System.Collections.Generic.List<
                    HarmonyLib.CodeInstruction> original, string screen) {
            Instance?.Logger.LogWarning("Unrecognized " + screen +
                " card layout. Automatic pin actions are unavailable on this screen.");
            return original;
        }

        private void Report(Exception ex) {
            if (lastProblem != ex.Message) Logger.LogWarning(ex);
            lastProblem = ex.Message;
        }

        internal void Hover(PinCardLink link) { hovered = link; }

        internal void Leave(PinCardLink link) {
            if (hovered == link) hovered = null;
        }

        /// <summary>
        /// Stores whatever the target returns for the current pin, which may be null.
        /// </summary>
        internal void Toggle(PinTarget target) { Set(target.Toggle(Pinned)); }

        internal void Activate(PinTarget target) {
            if (lastActivationFrame == Time.frameCount) return;
            lastActivationFrame = Time.frameCount;
            Toggle(target);
        }

        internal void Register(PinRow row) { visibleRows.Add(row); }

        internal void Unregister(PinRow row) { visibleRows.Remove(row); }

        /// <summary>
        /// Returns null unless an overlay is open outside the pause menu; otherwise it prefers the
        /// row holding the selected object, then the row under the pointer while no gamepad is in
        /// use, then the only eligible row. For example, three eligible rows with no focus or hover
        /// yield null.
        /// </summary>
        private PinRow ResolveShortcut(GamepadManager pad) {
            var overlays = OverlayManager.Instance;
            if (visibleRows.Count == 0 || pad == null || overlays == null ||
                    !overlays.IsOpen() ||
                    (PauseMenuManger.Instance != null &&
                        PauseMenuManger.Instance.InMenu())) return null;
            var panel = ActivePanel(overlays);
            if (panel == null || !panel.activeInHierarchy) return null;
            var selected = EventSystem.current?.currentSelectedGameObject;
            // A selection outside the open panel means focus is elsewhere, so no row gets the
            // shortcut.
            if (selected != null && selected.activeInHierarchy &&
                    !selected.transform.IsChildOf(panel.transform)) return null;
            var focused = selected == null ? null :
                selected.GetComponentInParent<PinCardLink>()?.Row;
            var hover = hovered != null && !pad.IsGamepadInUse() ? hovered.Row : null;
            int count = 0;
            PinRow only = null, pointed = null;
            foreach (var row in visibleRows)
                if (row.HasVisibleOffer && row.transform.IsChildOf(panel.transform)) {
                    if (row == focused) return row;
                    if (row == hover) pointed = row;
                    only = row;
                    count++;
                }
            return pointed != null ? pointed : count == 1 ? only : null;
        }

        internal void RefreshOffer(PinTarget target) {
            // Swaps in the fresh target describing the same offer, keeping the pin but updating
            // its data.
            if (Pinned != null && target.IsSameOffer(Pinned)) Set(target);
        }

        private void Set(PinTarget target) {
            Pinned = target;
            // Resetting refreshAt makes the next LateUpdate redraw at once.
            refreshAt = 0f;
            if (hud != null) hud.gameObject.SetActive(target != null);
            Changed?.Invoke();
        }

        private void Clear() { Set(null); }

        internal void Built(BuildingCity prefab) {
            if (Pinned?.Matches(prefab, 0, "") == true) Clear();
        }

        internal void Completed(Component source, string operation) {
            if (Pinned?.Matches(source, 0, operation) == true) Clear();
        }

        private void Removed(BuildingCity building, bool cancelJobs) {
            // The casts compare references and bypass Unity's overloaded equality, so the match
            // still holds after the building is destroyed.
            if (Pinned != null && (object)Pinned.Source == (object)building) Clear();
        }

        private void Upgraded(BuildingCity building, bool fromSave) {
            // Upgrades replayed from a save do not clear the pin.
            if (!fromSave && Pinned?.CompletedUpgrade(building,
                    building.GetUpgradeAmount()) == true) Clear();
        }

        private void LateUpdate() {
            var pad = GamepadManager.Instance;
            var next = ResolveShortcut(pad);
            // The hint moves only when the chosen row changes, while the shortcut check itself
            // runs every frame.
            if (next != shortcutRow) {
                if (shortcutRow != null) shortcutRow.SetShortcutHint(false);
                shortcutRow = next;
                if (next != null) next.SetShortcutHint(true);
            }
            if (next != null) next.CheckShortcut(pad);
            if (Pinned == null || Time.unscaledTime < refreshAt) return;
            // Unscaled time keeps the refresh running while the game's time scale is zero.
            refreshAt = Time.unscaledTime + 0.5f;
            // Source is compared with Unity's null, so a destroyed source also clears the pin.
            if (Pinned.Source == null || GameManager.Instance == null ||
                    GameManager.Instance.IsUnloading()) { Clear(); return; }
            // Until these managers exist, the pin is kept and the next half-second tick tries
            // again.
            if (ResourceManager.Instance == null || RaceManager.Instance == null)
                return;
            try {
                if (Pinned.IsFinished()) { Clear(); return; }
                // The HUD is created on the first refresh, and if no header or its parts are
                // found, creation is retried on the next tick.
                if (hud == null) {
                    var header = UnityEngine.Object.FindObjectOfType<
                        SuperFantasyKingdom.UI.UIHeader>();
                    if (header != null) hud = PinHud.Create(header);
                    if (hud == null) return;
                }
                hud.Show(Pinned.Title, Pinned.Read(
                    ResourceManager.Instance.IsEverythingFree(),
                    type => ResourceManager.Instance
                        .GetResourceAvailableAmount(type, true),
                    ResourceName));
            } catch (Exception ex) {
                hud?.Show(Pinned.Title, CostChecklist.Unavailable);
                Report(ex); refreshAt = Time.unscaledTime + 1f;
            }
        }

        /// <summary>
        /// Falls back to the enum name when no data, or data for another type, is returned.
        /// </summary>
        private static string ResourceName(ResourceType type) {
            var data = RaceManager.Instance.GetResourceData(type);
            return data != null && data.type == type ? data.GetName() :
                type.ToString();
        }

        /// <summary>
        /// Unsubscribing keeps the static events from calling this destroyed plugin.
        /// </summary>
        private void OnDestroy() {
            GameManager.OnGameInit -= Clear;
            CityManager.OnBuildingRemoved -= Removed;
            CityManager.OnBuildingUpgrade -= Upgraded;
            hooks?.UnpatchSelf();
            if (hud != null) Destroy(hud.gameObject);
            Instance = null;
        }
    }

    /// <summary>
    /// Sits on a card, reports pointer hover to the plugin and retires its row when the card goes
    /// away.
    /// </summary>
    public sealed class PinCardLink : MonoBehaviour,
            IPointerEnterHandler, IPointerExitHandler {
        internal PinRow Row;
        public void OnPointerEnter(PointerEventData eventData) { PinPlugin.Instance?.Hover(this); }
        public void OnPointerExit(PointerEventData eventData) { PinPlugin.Instance?.Leave(this); }
        /// <summary>
        /// The row is retired only when this object itself was deactivated, not just a parent, and
        /// only when the row lives on another object.
        /// </summary>
        private void OnDisable() { PinPlugin.Instance?.Leave(this);
            if (!gameObject.activeSelf && Row != null && Row.gameObject != gameObject) Row.RetireRow(); }
        private void OnDestroy() {
            if (Row != null && Row.gameObject != gameObject) Row.RetireRow();
        }
    }
}
