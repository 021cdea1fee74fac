/*
 * Draws a small panel that hangs below the header's resource bar, showing a title, one checkbox
 * line per cost item and an optional status line. Create builds the panel once under the bar and
 * copies the bar's frame art and the wood amount's font. Show pushes text and marks into the panel
 * and sets sizeDirty when any text or visible line changes. On each LateUpdate, Position measures
 * the screen, bar, daybook, overlays and header artwork in the bar's local space. When something
 * moved or the layout is dirty, it tries a slot left of the bar, then right of it, and hides the
 * panel if neither fits.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using SuperFantasyKingdom;
using SuperFantasyKingdom.UI;

namespace PinABuildCost {
    public sealed class PinHud : MonoBehaviour {
        /// <summary>
        /// Header images with sliced sprites, gathered once in Create; the panel drops below any of
        /// them it would otherwise cover.
        /// </summary>
        private readonly List<Image> headerDetails = new List<Image>();
        /// <summary>
        /// Kept in step with materials, so index i of each list belongs to the same cost line;
        /// lines are only added and hidden, never removed, so both lists grow to the longest
        /// checklist shown.
        /// </summary>
        private readonly List<ChecklistMark> marks = new List<ChecklistMark>();
        private readonly List<Text> materials = new List<Text>();
        /// <summary>
        /// Scratch buffer reused by Bounds for GetWorldCorners.
        /// </summary>
        private readonly Vector3[] corners = new Vector3[4];
        /// <summary>
        /// bar is the resource bar and the frame's parent, so every Rect compared here is in the
        /// bar's local space; book is looked up by Show until found, and selection, tabs and empty
        /// stay null without an OverlayManager.
        /// </summary>
        private RectTransform bar, frame, viewport, selection, tabs, book, empty;
        private CanvasGroup visibility;
        /// <summary>
        /// Set when text or visible lines change and cleared only by Resize, so a layout that could
        /// not be sized stays pending and is retried.
        /// </summary>
        private bool sizeDirty;
        /// <summary>
        /// Inputs of the last layout; Position skips all work while every one of them still
        /// matches.
        /// </summary>
        private Rect lastScreen, lastBar, lastReserved, lastObstacle;
        /// <summary>
        /// Parallel to headerDetails and sized once in Create; Rect.zero marks an image that is
        /// destroyed or inactive.
        /// </summary>
        private Rect[] detailBounds;
        private bool lastSideHidden;
        private Text label, status;

        /// <summary>
        /// Returns null when the bar, its Wood/Amount text or a parent canvas is missing; the panel
        /// starts inactive only once its caller hides it.
        /// </summary>
        internal static PinHud Create(UIHeader header) {
            var bar = header.transform.Find("PanelResources") as RectTransform;
            var stock = bar?.Find("Wood/Amount")?.GetComponent<Text>();
            var root = header.GetComponentInParent<Canvas>();
            if (stock == null || root == null) return null;
            var item = new GameObject("Pinned build cost",
                typeof(RectTransform), typeof(LayoutElement));
            // ignoreLayout keeps any layout group on the bar from moving or sizing the panel,
            // since Position places it itself.
            item.GetComponent<LayoutElement>().ignoreLayout = true;
            var panel = item.AddComponent<PinHud>();
            // The CanvasGroup lets Position hide the panel through alpha without deactivating it,
            // and because it neither blocks raycasts nor is interactable, clicks pass through.
            panel.visibility = item.AddComponent<CanvasGroup>();
            panel.visibility.interactable = false;
            panel.visibility.blocksRaycasts = false;
            panel.bar = bar;
            panel.viewport = (RectTransform)root.rootCanvas.transform;
            panel.TrackDetails(header.transform.Find("PanelFood/Dropwdown"));
            panel.TrackDetails(header.transform.Find("PanelTaxes/SpellContainerDISABLE"));
            panel.TrackDetails(header.transform.parent.Find("UpperLeft"));
            // Sized here once, so artwork added under these groups later is not tracked.
            panel.detailBounds = new Rect[panel.headerDetails.Count];
            var overlays = OverlayManager.Instance;
            if (overlays != null) {
                panel.selection = overlays.GetOverlaySelection()?.parent as RectTransform;
                panel.tabs = overlays.GetOverlayTabsSelection() as RectTransform;
                panel.empty = overlays.GetOverlayEmpty() as RectTransform;
            }
            panel.frame = (RectTransform)item.transform;
            panel.frame.SetParent(bar, false);
            // The anchor is the bar's bottom-left corner and the pivot is the panel's top-right,
            // so anchoredPosition is the offset from that corner to the panel's top-right; Place
            // relies on this.
            panel.frame.anchorMin = panel.frame.anchorMax = Vector2.zero;
            panel.frame.pivot = Vector2.one;

            var border = item.AddComponent<Image>();
            var parent = bar.GetComponent<Image>();
            // Reuses the bar's frame sprite so the panel matches it; a flat brown is the fallback.
            if (parent != null && parent.sprite != null) {
                border.sprite = parent.sprite;
                border.type = parent.type;
                border.pixelsPerUnitMultiplier = parent.pixelsPerUnitMultiplier;
                border.color = parent.color;
            }
            else border.color = new Color32(47, 34, 26, 248);
            border.raycastTarget = false;
            var innerPanel = new GameObject("Inset", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            innerPanel.rectTransform.SetParent(panel.frame, false);
            innerPanel.rectTransform.anchorMin = Vector2.zero;
            innerPanel.rectTransform.anchorMax = Vector2.one;
            // The inset leaves a 5-unit band of the frame image visible on every side.
            innerPanel.rectTransform.offsetMin = new Vector2(5f, 5f);
            innerPanel.rectTransform.offsetMax = new Vector2(-5f, -5f);
            innerPanel.color = new Color32(48, 35, 25, 255);
            innerPanel.raycastTarget = false;
            var go = new GameObject("Pinned target", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(panel.frame, false);
            panel.label = go.GetComponent<Text>();
            panel.label.font = stock.font;
            panel.label.fontSize = 24;
            panel.label.fontStyle = stock.fontStyle;
            panel.label.color = Color.white;
            panel.label.alignment = TextAnchor.UpperLeft;
            panel.label.supportRichText = false;
            panel.label.raycastTarget = false;
            var rect = panel.label.rectTransform;
            // A top-left anchor and pivot let Resize place each line by a negative y measured from
            // the frame's top.
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            // The status line is a copy of the title, so it shares its font, size and anchoring.
            panel.status = Instantiate(panel.label, panel.frame);
            panel.status.name = "Purchase status";
            return panel;
        }

        /// <summary>
        /// Each change that could alter the panel's size sets sizeDirty; the closing Position call
        /// reuses the cached layout when nothing changed.
        /// </summary>
        internal void Show(string title, CostChecklist checklist) {
            gameObject.SetActive(true);
            sizeDirty |= label.text != title ||
                status.text != (checklist.Status ?? "");
            label.text = title;
            status.text = checklist.Status ?? "";
            // A null Status hides the line, while its text is still set to empty so the next
            // comparison stays stable.
            status.gameObject.SetActive(checklist.Status != null);
            for (int i = 0; i < checklist.Items.Length; i++) {
                // A line is created only when the checklist is longer than any seen before;
                // cloning label gives it the same font and anchoring.
                if (i == materials.Count) {
                    var line = Instantiate(label, frame);
                    line.name = "Material";
                    var mark = new GameObject("Checkbox",
                        typeof(RectTransform), typeof(ChecklistMark))
                        .GetComponent<ChecklistMark>();
                    mark.rectTransform.SetParent(line.rectTransform, false);
                    mark.rectTransform.anchorMin = mark.rectTransform.anchorMax =
                        mark.rectTransform.pivot = Vector2.up;
                    // The 18-unit box sits 23 units left of its line; with item lines at x 35 this
                    // puts it at x 12, level with the title.
                    mark.rectTransform.anchoredPosition = new Vector2(-23f, -3f);
                    mark.rectTransform.sizeDelta = new Vector2(18f, 18f);
                    mark.raycastTarget = false;
                    materials.Add(line);
                    marks.Add(mark);
                    sizeDirty = true;
                }
                var item = checklist.Items[i];
                var text = materials[i];
                sizeDirty |= !text.gameObject.activeSelf || text.text != item.Text;
                text.gameObject.SetActive(true);
                text.text = item.Text;
                marks[i].IsMet = item.IsMet;
            }
            // Surplus lines are hidden rather than destroyed and are reused by a later, longer
            // checklist.
            for (int i = checklist.Items.Length; i < materials.Count; i++) {
                sizeDirty |= materials[i].gameObject.activeSelf;
                materials[i].gameObject.SetActive(false);
            }
            if (book == null) book = bar.Find("Daybook") as RectTransform;
            Position();
        }

        private void LateUpdate() {
            if (label != null) Position();
        }

        /// <summary>
        /// In bar space y grows upward, so the panel hangs from bottom, 6 units under the bar, and
        /// must end above the screen's lower edge.
        /// </summary>
        private void Position() {
            var screen = Bounds(viewport);
            var reserved = book != null && book.gameObject.activeInHierarchy ?
                Bounds(book) : bar.rect;
            float bottom = bar.rect.yMin - 6f;
            // 16% of the screen width is kept free at each outer edge; when UIManager reports
            // hidden, the left slot starts just 8 units in.
            float side = screen.width * 0.16f;
            var obstacle = selection != null && selection.gameObject.activeInHierarchy ?
                selection : tabs;
            // An open empty overlay with children takes precedence, and its last child becomes the
            // obstacle.
            if (empty != null && empty.gameObject.activeInHierarchy &&
                    empty.childCount > 0)
                obstacle = empty.GetChild(empty.childCount - 1) as RectTransform;
            var barrier = obstacle != null && obstacle.gameObject.activeInHierarchy ?
                Bounds(obstacle) : Rect.zero;
            // Called before the early exit so detailBounds stays current even on frames that skip
            // layout.
            bool detailsMoved = UpdateDetailBounds();
            bool sideHidden = UIManager.Instance != null &&
                UIManager.Instance.IsHidden();
            // Nothing that affects placement changed, so the current position and alpha stand.
            if (!sizeDirty && !detailsMoved &&
                    sideHidden == lastSideHidden &&
                    screen == lastScreen && bar.rect == lastBar &&
                    reserved == lastReserved && barrier == lastObstacle) return;
            lastSideHidden = sideHidden;
            lastScreen = screen;
            lastBar = bar.rect;
            lastReserved = reserved;
            lastObstacle = barrier;
            // First try the space left of the bar and daybook, right-aligned against them, then
            // the space to their right, left-aligned; for example, a 1920-wide screen gives side
            // 307.2, so the left slot runs from xMin + 307.2 to the leftmost edge minus 6.
            bool placed = Place(screen.xMin + (sideHidden ? 8f : side),
                Mathf.Min(bar.rect.xMin, reserved.xMin) - 6f, bottom,
                screen.yMin, barrier, true) ||
                Place(Mathf.Max(bar.rect.xMax, reserved.xMax) + 6f,
                    screen.xMax - side, bottom, screen.yMin, barrier, false);
            // Alpha hides a panel that fits nowhere while it stays active, so LateUpdate keeps
            // retrying.
            visibility.alpha = placed ? 1f : 0f;
        }

        /// <summary>
        /// Searches inactive children too, and keeps only images whose sprite has nine-slice
        /// borders.
        /// </summary>
        private void TrackDetails(Transform group) {
            if (group == null) return;
            foreach (var artwork in group.GetComponentsInChildren<Image>(true))
                if (artwork.sprite != null && artwork.sprite.border != Vector4.zero)
                    headerDetails.Add(artwork);
        }

        /// <summary>
        /// Returns true when any tracked image moved, resized, appeared or vanished since the last
        /// call.
        /// </summary>
        private bool UpdateDetailBounds() {
            bool changed = false;
            for (int i = 0; i < headerDetails.Count; i++) {
                var artwork = headerDetails[i];
                var now = artwork != null && artwork.isActiveAndEnabled ?
                    Bounds(artwork.rectTransform) : Rect.zero;
                changed |= detailBounds[i] != now;
                detailBounds[i] = now;
            }
            return changed;
        }

        /// <summary>
        /// Corners 0 and 2 are the bottom-left and top-right, mapped into the bar's local space.
        /// </summary>
        private Rect Bounds(RectTransform item) {
            item.GetWorldCorners(corners);
            var low = bar.InverseTransformPoint(corners[0]);
            var high = bar.InverseTransformPoint(corners[2]);
            return Rect.MinMaxRect(low.x, low.y, high.x, high.y);
        }

        /// <summary>
        /// Fits the panel into the range from left to right, hanging from top and ending above
        /// bottom while avoiding header artwork and the obstacle; a second pass retries once with
        /// the range cut back to the obstacle's near side.
        /// </summary>
        private bool Place(float left, float right, float top, float bottom,
                Rect obstacle, bool alignRight) {
            for (int pass = 0; pass < 2; pass++) {
                // Width is capped at 300 whole units, and a range under 112 fails; for example,
                // left 200 and right 450 give width 250, and right-aligned x = 200.
                float width = Mathf.Min(300f, Mathf.Floor(right - left));
                if (width < 112f) return false;
                // Resize runs before height is read because wrapped text height depends on width.
                Resize(width);
                float height = frame.rect.height;
                float x = alignRight ? right - width : left;
                float y = top;
                foreach (var detail in detailBounds) {
                    // Artwork that is empty, more than 6 units to either side, or wholly at or
                    // above top is ignored; any other artwork pushes the panel to 6 units below
                    // its bottom.
                    if (detail.width <= 0f || x >= detail.xMax + 6f ||
                            x + width <= detail.xMin - 6f || detail.yMin >= top)
                        continue;
                    y = Mathf.Min(y, detail.yMin - 6f);
                }
                // The panel must end at least 6 units above the screen's lower edge.
                if (y - height < bottom + 6f) return false;
                var at = new Rect(x, y - height, width, height);
                // A zero-width obstacle means none is present.
                if (!at.Overlaps(obstacle) || obstacle.width == 0f) {
                    // Converts the right edge and top into the offset from the bar's bottom-left
                    // anchor to the top-right pivot, snapped to whole units.
                    frame.anchoredPosition = new Vector2(
                        Mathf.Round(x + width - bar.rect.xMin),
                        Mathf.Floor(y - bar.rect.yMin));
                    return true;
                }
                // Narrow the range to the bar side of the obstacle and try once more; a second
                // overlap ends in failure.
                if (alignRight) right = obstacle.xMin - 6f;
                else left = obstacle.xMax + 6f;
            }
            return false;
        }

        /// <summary>
        /// Lays out lines from 8 units below the top with 2 units between them, then sets the frame
        /// height to the final y plus 6; for example, a 30-high title and one 28-high item give y =
        /// 8 + 32 + 30 = 70 and height 76.
        /// </summary>
        private void Resize(float width) {
            if (!sizeDirty &&
                    Mathf.Approximately(frame.rect.width, width)) return;
            frame.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
            float y = 8f;
            void PlaceLine(Text line, int left) {
                var mark = line.rectTransform;
                // Width is set before preferredHeight is read so wrapping is measured at the final
                // width, leaving 12 units on the right.
                mark.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,
                    width - left - 12f);
                float height = Mathf.Ceil(line.preferredHeight);
                mark.anchoredPosition = new Vector2(left, -y);
                mark.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
                y += height + 2f;
            }
            PlaceLine(label, 12);
            // Item lines start at 35 to leave room for their checkbox, while title and status
            // start at 12.
            foreach (var line in materials)
                if (line.gameObject.activeSelf) PlaceLine(line, 35);
            if (status.gameObject.activeSelf) PlaceLine(status, 12);
            frame.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, y + 6f);
            sizeDirty = false;
        }
    }
}
