/*
 * Runs a Unity plugin that patches the game's card screens and save code at startup, holds at most
 * one pinned cost target and keeps it current. Each LateUpdate it first applies any queued
 * checkpoint restore, then picks which registered card row gets the shortcut hint, and every half
 * second re-reads the pinned cost into a header HUD and may raise a ready alert. Game events,
 * completion hooks and the refresh itself clear the pin. Set is the only place that assigns
 * Pinned; it also drops pending restore state and raises Changed. PinCardLink passes pointer hover
 * to the plugin and retires its row when it goes away.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Buildings;
using SuperFantasyKingdom.UI;
using UnityEngine;
using UnityEngine.EventSystems;

namespace PinABuildCost
{
    [BepInPlugin("sfk.pinabuildcost", "Pin a Build Cost", "0.2.5")]
    public sealed class PinPlugin : BaseUnityPlugin
    {
        internal static PinPlugin Instance;

        private PinSettings settings;
        private ReadyNotification ready;
        private Harmony hooks;
        private PinHud hud;
        private float refreshAt;
        private string lastProblem;
        private PinCardLink hovered;
        private PinRow shortcutRow;
        private CheckpointOffer pendingRestore;
        private CheckpointOffer pendingCustom;
        private Component customOwner;
        private int lastActivationFrame = -1;
        private readonly List<PinRow> visibleRows = new List<PinRow>();
        private static readonly AccessTools.FieldRef<OverlayManager, GameObject> ActivePanel = AccessTools.FieldRefAccess<OverlayManager, GameObject>("m_CurrentlyActive");
        internal PinTarget Pinned { get; private set; }
        internal event Action Changed;

        private void Awake()
        {
            string gameVersion = Application.version;
            // Only logs a warning, and loading continues. Version compares numerically, so
            // "0.8.80" counts as newer than "0.8.071", and a string that cannot be parsed also
            // warns.
            if (!Version.TryParse(gameVersion, out Version current) || current > new Version("0.8.071"))
            {
                Logger.LogWarning("Super Fantasy Kingdom " + gameVersion + " is untested for this mod. Last tested on "
                    + "0.8.071. If you encounter an issue while playing with this mod, report it at "
                    + "https://tracker.example/pin-a-build-cost/issues");
            }
            // Instance is assigned before patching, so static helpers that run during PatchAll,
            // such as UnsupportedLayout, can already log through it.
            Instance = this;
            settings = new PinSettings(Config);
            ready = new ReadyNotification(Path.Combine(Paths.ConfigPath, "sfk.pinabuildcost.ready"));
            hooks = new Harmony("sfk.pinabuildcost");
            // If any patch class fails, every patch applied so far is removed and the exception is
            // rethrown. The game events below are then never subscribed.
            try
            {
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
                hooks.PatchAll(typeof(PinCheckpoints.ReadGameData));
                hooks.PatchAll(typeof(PinCheckpoints.LoadKingdom));
                hooks.PatchAll(typeof(PinCheckpoints.SaveScope));
                hooks.PatchAll(typeof(PinCheckpoints.WriteGameData));
            }
            catch
            {
                hooks.UnpatchSelf();
                throw;
            }
            // OnDestroy removes these handlers again.
            GameManager.OnGameInit += Clear;
            CityManager.OnBuildingRemoved += Removed;
            CityManager.OnBuildingUpgrade += Upgraded;
            Logger.LogInfo(string.Format("{0} {1} ready.", Info.Metadata.Name, Info.Metadata.Version));
        }

        /// <summary>
        /// Swallows any exception from the action and reports it. If Instance is null, the
        /// exception is dropped silently.
        /// </summary>
        internal static void TryAttach(Action attach)
        {
            try { attach(); }
            catch (Exception ex) { Instance?.Report(ex); }
        }

        /// <summary>
        /// This is a fallback for layout patches: it warns and returns the instructions unchanged,
        /// so the screen keeps working without pin actions.
        /// </summary>
        internal static List<CodeInstruction> UnsupportedLayout(List<CodeInstruction> original, string screen)
        {
            Instance?.Logger.LogWarning("Unrecognized " + screen + " card layout. Automatic pin actions are unavailable on this screen.");
            return original;
        }

        /// <summary>
        /// Logs only when the message differs from the previous one. For example, a failure
        /// repeated on every one-second retry is logged once until some other error comes in
        /// between.
        /// </summary>
        private void Report(Exception ex)
        {
            if (lastProblem != ex.Message) { Logger.LogWarning(ex); }
            lastProblem = ex.Message;
        }

        internal void Hover(PinCardLink link) { hovered = link; }

        /// <summary>
        /// Clears the hover only when this link is the current one, so a late exit from an old card
        /// cannot wipe the hover of a newer card.
        /// </summary>
        internal void Leave(PinCardLink link)
        {
            if (hovered == link) { hovered = null; }
        }

        internal void Toggle(PinTarget target) { Set(target.Toggle(Pinned)); }

        /// <summary>
        /// At most one activation counts per frame, so a click and a key press in the same frame
        /// pin once instead of pinning and unpinning.
        /// </summary>
        internal void Activate(PinTarget target)
        {
            if (lastActivationFrame == Time.frameCount) { return; }
            lastActivationFrame = Time.frameCount;
            Toggle(target);
        }

        internal void Register(PinRow row) { visibleRows.Add(row); }
        internal void Unregister(PinRow row) { visibleRows.Remove(row); }

        /// <summary>
        /// Returns null unless the overlay is open, no pause menu is up, the setting allows the
        /// current input device, and the active panel is visible. The choice then goes in this
        /// order: the row holding the selected object, then the hovered row (pointer only), then
        /// the single visible row. For example, two visible rows with nothing selected or hovered
        /// give null.
        /// </summary>
        private PinRow ResolveShortcut(GamepadManager pad)
        {
            OverlayManager overlay = OverlayManager.Instance;
            if (visibleRows.Count == 0 || pad == null || overlay == null || !overlay.IsOpen())
            {
                return null;
            }
            if (PauseMenuManger.Instance != null && PauseMenuManger.Instance.InMenu())
            {
                return null;
            }
            bool gamepad = pad.IsGamepadInUse();
            if (!settings.AllowsShortcut(gamepad))
            {
                return null;
            }
            // Reads the overlay's private current-panel field through the cached field reference.
            GameObject active = ActivePanel(overlay);
            if (active == null || !active.activeInHierarchy)
            {
                return null;
            }
            GameObject selected = EventSystem.current?.currentSelectedGameObject;
            // Focus on an object outside the active panel means the player is working elsewhere,
            // so no row gets the shortcut.
            if (selected != null && selected.activeInHierarchy && !selected.transform.IsChildOf(active.transform))
            {
                return null;
            }
            PinRow selectedRow = selected == null ? null : selected.GetComponentInParent<PinCardLink>()?.Row;
            PinRow hoveredRow = hovered != null && !gamepad ? hovered.Row : null;
            int visible = 0;
            PinRow row = null;
            PinRow hoverCandidate = null;
            foreach (PinRow candidate in visibleRows)
            {
                if (!candidate.HasVisibleOffer || !candidate.transform.IsChildOf(active.transform)) { continue; }
                // The selected row wins at once, even if a hovered row was already seen earlier in
                // the loop.
                if (candidate == selectedRow) { return candidate; }
                if (candidate == hoveredRow) { hoverCandidate = candidate; }
                row = candidate;
                visible++;
            }
            return hoverCandidate != null ? hoverCandidate : (visible == 1 ? row : null);
        }

        /// <summary>
        /// A fresh target for the pinned offer replaces the stored one without resetting the ready
        /// state, because IsSameOffer is true inside Set. A target matching a pending custom
        /// checkpoint's owner, kind and tier becomes the pin, or clears it when already finished.
        /// Either way Set drops the pending custom.
        /// </summary>
        internal void RefreshOffer(PinTarget target)
        {
            if (Pinned != null && target.IsSameOffer(Pinned))
            {
                Set(target);
                return;
            }
            if (pendingCustom != null && customOwner != null && target.Source == customOwner
                && target.Operation == pendingCustom.kind && target.Level == pendingCustom.tier)
            {
                TryAttach(() => Set(target.IsFinished() ? null : target));
            }
        }

        /// <summary>
        /// Saves the live pin first. Otherwise it saves a restore still waiting to be applied.
        /// Otherwise it saves a pending custom, but only while its owner was found.
        /// </summary>
        internal CheckpointOffer Snapshot()
        {
            return Pinned != null ? CheckpointOffer.Capture(Pinned) : pendingRestore ?? (customOwner != null ? pendingCustom : null);
        }

        internal void QueueRestore(CheckpointOffer saved)
        {
            // Clear runs first because Set wipes pendingRestore; storing the value afterwards
            // keeps it.
            Clear();
            pendingRestore = saved;
        }

        private void Restore()
        {
            // Waits until the game reports it is loaded. The queue is emptied before the attempt,
            // so a failing restore is not retried every frame.
            if (pendingRestore == null || GameManager.Instance == null || !GameManager.Instance.IsGameLoaded()) { return; }
            CheckpointOffer saved = pendingRestore;
            pendingRestore = null;
            TryAttach(() =>
            {
                // A custom offer is not pinned here. It records its owner and waits for a matching
                // RefreshOffer; if no owner is found, it is dropped.
                if (saved.IsCustom)
                {
                    customOwner = saved.FindCustomOwner();
                    if (customOwner != null)
                    {
                        pendingCustom = saved;
                    }
                    return;
                }
                PinTarget target = saved.Resolve();
                if (target != null && !target.IsFinished() && target.Price() != null) { Set(target); }
            });
        }

        private void Set(PinTarget target)
        {
            // The ready state is reset unless the new target is the same offer. A null target
            // gives null, not true, so clearing always resets.
            if (target?.IsSameOffer(Pinned) != true) { ready?.Reset(); }
            pendingRestore = pendingCustom = null;
            customOwner = null;
            Pinned = target;
            // A refresh time of zero makes the next LateUpdate re-read the cost at once.
            refreshAt = 0f;
            if (hud != null) { hud.gameObject.SetActive(target != null); }
            Changed?.Invoke();
        }

        private void Clear() { Set(null); }

        /// <summary>
        /// A new building counts as finishing a pin whose target matches the prefab with level 0
        /// and no operation.
        /// </summary>
        internal void Built(BuildingCity prefab) { if (Pinned?.Matches(prefab, 0, "") == true) { Clear(); } }

        internal void Completed(Component source, string operation)
        { if (Pinned?.Matches(source, 0, operation) == true) { Clear(); } }

        private void Removed(BuildingCity building, bool cancelJobs)
        {
            // Uses reference equality, so only the exact removed building clears a pin or a
            // pending custom owned by it.
            if ((pendingCustom != null && ReferenceEquals(customOwner, building)) || (Pinned != null && ReferenceEquals(Pinned.Source, building))) { Clear(); }
        }

        private void Upgraded(BuildingCity building, bool fromSave)
        {
            // Upgrades applied while loading a save are ignored, so restoring a game does not
            // clear the pin.
            if (!fromSave && Pinned?.CompletedUpgrade(building, building.GetUpgradeAmount()) == true) { Clear(); }
        }

        private void LateUpdate()
        {
            Restore();
            GamepadManager pad = GamepadManager.Instance;
            PinRow row = ResolveShortcut(pad);
            if (row != shortcutRow)
            {
                if (shortcutRow != null) { shortcutRow.SetShortcutHint(false); }
                shortcutRow = row;
                if (row != null) { row.SetShortcutHint(true); }
            }
            if (row != null) { row.CheckShortcut(pad); }

            // Throttled to twice per second in unscaled time, so refreshing continues while game
            // time is paused.
            if (Pinned == null || Time.unscaledTime < refreshAt) { return; }
            refreshAt = Time.unscaledTime + 0.5f;
            // A destroyed Unity source compares equal to null, so a pin whose object is gone is
            // cleared.
            if (Pinned.Source == null || GameManager.Instance == null || GameManager.Instance.IsUnloading())
            {
                Clear(); return;
            }
            if (ResourceManager.Instance == null || RaceManager.Instance == null) { return; }
            try
            {
                if (Pinned.IsFinished()) { Clear(); return; }
                // The HUD is created lazily once the header exists; until then, each refresh tries
                // again.
                if (hud == null)
                {
                    UIHeader header = UnityEngine.Object.FindObjectOfType<UIHeader>();
                    if (header != null) { hud = PinHud.Create(header); }
                    if (hud == null) { return; }
                }
                // Passes the free-build flag, a reader for available amounts and a name lookup;
                // the checklist comes from the pinned target's own Read.
                CostChecklist checklist = Pinned.Read(ResourceManager.Instance.IsEverythingFree(),
                    type => ResourceManager.Instance.GetResourceAvailableAmount(type, true), ResourceName);
                hud.Show(Pinned.Title, checklist, settings.Checklist.Value, settings.Placement.Value);
                NotifyReady(checklist);
            }
            catch (Exception ex)
            {
                hud?.Show(Pinned.Title, CostChecklist.Unavailable, settings.Checklist.Value, settings.Placement.Value);
                Report(ex);
                refreshAt = Time.unscaledTime + 1f;
            }
        }

        private void NotifyReady(CostChecklist checklist)
        {
            // Turning the setting off resets the ready state, so turning it back on can alert
            // again.
            if (!settings.ReadyNotification.Value) { ready.Reset(); return; }
            AlertManager alerts = AlertManager.Instance;
            if (alerts == null || !GameManager.Instance.IsGameLoaded() || DaytimeManager.Instance?.IsLoading() == true
                || !ready.ReachedReady(checklist))
            {
                return;
            }
            // The alert shows only when TryRecord accepts the run ID, race and captured offer. A
            // failure inside is reported instead of escaping LateUpdate.
            TryAttach(() =>
            {
                if (ready.TryRecord(GameDataManager.Instance?.GetRunID(), RaceManager.Instance.GetRace(), CheckpointOffer.Capture(Pinned)))
                { alerts.DisplayMessage("Build Cost Ready", Pinned.Title); }
            });
        }

        /// <summary>
        /// Falls back to the enum name when no data is found or the returned data belongs to
        /// another type.
        /// </summary>
        private static string ResourceName(ResourceType type)
        {
            ResourceData data = RaceManager.Instance.GetResourceData(type);
            return data != null && data.type == type ? data.GetName() : type.ToString();
        }

        /// <summary>
        /// Undoes everything Awake and the HUD set up, and clears Instance so static callers stop
        /// using this plugin.
        /// </summary>
        private void OnDestroy()
        {
            GameManager.OnGameInit -= Clear;
            CityManager.OnBuildingRemoved -= Removed;
            CityManager.OnBuildingUpgrade -= Upgraded;
            hooks?.UnpatchSelf();
            PinButtonSprites.Release();
            if (hud != null) { Destroy(hud.gameObject); }
            Instance = null;
        }
    }

    /// <summary>
    /// Placed on a card, it reports pointer hover for its row. When its object is disabled or
    /// destroyed, it also retires that row.
    /// </summary>
    public sealed class PinCardLink : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        internal PinRow Row;

        public void OnPointerEnter(PointerEventData eventData) { PinPlugin.Instance?.Hover(this); }

        public void OnPointerExit(PointerEventData eventData) { PinPlugin.Instance?.Leave(this); }

        private void OnDisable()
        {
            PinPlugin.Instance?.Leave(this);
            // Retires the row only when this object itself was deactivated, not just hidden
            // through a parent, and only when the link sits on a different object than the row.
            if (!gameObject.activeSelf && Row != null && Row.gameObject != gameObject) { Row.RetireRow(); }
        }

        private void OnDestroy() { if (Row != null && Row.gameObject != gameObject) { Row.RetireRow(); } }
    }
}
