/*
 * Builds a read-only panel under the header's resource bar that lists a checklist's materials with
 * a check mark and optional resource icon, plus a title and purchase status. Create assembles the
 * panel once from the header's resource bar, Show refreshes its text and rows, and LateUpdate
 * keeps repositioning it. Every rectangle is measured in the bar's local space so that screen
 * edges, header decorations and overlay panels can be compared directly. Layout work only happens
 * when content or a measured rectangle changes; otherwise Position returns early. When neither
 * side of the bar has room, the panel stays active but its alpha is set to zero.
 */
using System.Collections.Generic;
using SuperFantasyKingdom;
using SuperFantasyKingdom.UI;
using UnityEngine;
using UnityEngine.UI;
namespace PinABuildCost {
	public sealed class PinHud : MonoBehaviour {
		/// <summary>
		/// Met items and a status of exactly "Ready" use the first colour; everything else uses the
		/// second.
		/// </summary>
		static readonly Color32 MetColor = new Color32(189, 228, 155, 255);
		static readonly Color32 ShortColor = new Color32(255, 207, 160, 255);
		/// <summary>
		/// Sliced header images (non-zero sprite border) that the panel must not cover, collected
		/// once by Create.
		/// </summary>
		readonly List<Image> headerDetails = new List<Image>();
		readonly List<MaterialRow> materials = new List<MaterialRow>();
		/// <summary>
		/// Reused buffer for GetWorldCorners so each Bounds call avoids allocating.
		/// </summary>
		readonly Vector3[] corners = new Vector3[4];
		RectTransform bar, frame, viewport, selection, tabs, book, empty;
		Image[] selectionHeader, tabsHeader;
		CanvasGroup visibility;
		/// <summary>
		/// Set when text, row count, icons or placement change; Resize only rebuilds the layout
		/// when this is set or the width differs.
		/// </summary>
		bool sizeDirty;
		HudPlacement placement;
		/// <summary>
		/// Values from the last placement; Position skips work when all of them match the current
		/// frame.
		/// </summary>
		Rect lastScreen, lastBar, lastReserved, lastObstacle;
		/// <summary>
		/// Holds the same number of entries as headerDetails, index for index, and is sized once
		/// after tracking finishes.
		/// </summary>
		Rect[] detailBounds;
		bool lastSideHidden;
		Text label, status;
		Image statusRule;
		/// <summary>
		/// One reusable checklist row. Both caption variants are kept so Resize can switch between
		/// them when the width changes.
		/// </summary>
		sealed class MaterialRow { internal Text Caption; internal ChecklistMark Mark; internal Image Icon; internal string IconCaption, NamedCaption; }
		/// <summary>
		/// Returns null when the bar's wood amount text or an enclosing canvas is missing, so
		/// callers must handle a null result.
		/// </summary>
		internal static PinHud Create(UIHeader header) {
			var panel = header.transform.Find("PanelResources") as RectTransform;
			var reference = panel?.Find("Wood/Amount")?.GetComponent<Text>();
			var outerCanvas = header.GetComponentInParent<Canvas>();
			if (reference == null || outerCanvas == null) return null;
			var frameObject = new GameObject("Pinned build cost", typeof(RectTransform), typeof(LayoutElement));
			// Stops the bar's layout group from moving or sizing the panel, because the panel
			// positions itself.
			frameObject.GetComponent<LayoutElement>().ignoreLayout = true;
			var hud = frameObject.AddComponent<PinHud>();
			hud.visibility = frameObject.AddComponent<CanvasGroup>();
			// The panel never catches clicks, so it cannot block the game UI underneath.
			hud.visibility.interactable = false; hud.visibility.blocksRaycasts = false;
			hud.bar = panel;
			hud.viewport = (RectTransform)outerCanvas.rootCanvas.transform;
			hud.TrackDetails(header.transform.Find("PanelFood/Dropwdown"));
			hud.TrackDetails(header.transform.Find("PanelTaxes/SpellContainerDISABLE"));
			hud.TrackDetails(header.transform.parent.Find("UpperLeft"));
			// Must come after every TrackDetails call, because its length has to match
			// headerDetails.
			hud.detailBounds = new Rect[hud.headerDetails.Count];
			var overlays = OverlayManager.Instance;
			if (overlays != null) {
				hud.selection = overlays.GetOverlaySelection()?.parent as RectTransform;
				hud.tabs = overlays.GetOverlayTabsSelection() as RectTransform;
				hud.selectionHeader = HeaderImages(hud.selection);
				hud.tabsHeader = HeaderImages(hud.tabs);
				hud.empty = overlays.GetOverlayEmpty() as RectTransform;
			}
			hud.frame = (RectTransform)frameObject.transform;
			// Anchoring to the bar's bottom-left corner with a top-right pivot means
			// anchoredPosition later sets the panel's top-right corner relative to that corner.
			hud.frame.SetParent(panel, false);
			hud.frame.anchorMin = hud.frame.anchorMax = Vector2.zero;
			hud.frame.pivot = Vector2.one;
			var image = frameObject.AddComponent<Image>();
			var source = panel.GetComponent<Image>();
			// Copies the bar's own background so the panel matches it; a flat dark colour is used
			// when the bar has no sprite.
			if (source != null && source.sprite != null) {
				image.sprite = source.sprite;
				image.type = source.type;
				image.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
				image.color = source.color;
			} else image.color = new Color32(47, 34, 26, 248);
			image.raycastTarget = false;
			var insetObject = new GameObject("Inset", typeof(RectTransform), typeof(Image));
			var inset = insetObject.GetComponent<Image>();
			inset.rectTransform.SetParent(hud.frame, false);
			inset.rectTransform.anchorMin = Vector2.zero; inset.rectTransform.anchorMax = Vector2.one;
			inset.rectTransform.offsetMin = new Vector2(5, 5); inset.rectTransform.offsetMax = new Vector2(-5, -5);
			inset.color = new Color32(48, 35, 25, 255); inset.raycastTarget = false;
			var template = new GameObject("Pinned target", typeof(RectTransform), typeof(Text));
			template.transform.SetParent(hud.frame, false);
			hud.label = template.GetComponent<Text>();
			hud.label.font = reference.font; hud.label.fontSize = 24; hud.label.fontStyle = reference.fontStyle;
			hud.label.color = new Color32(255, 241, 212, 255); hud.label.alignment = TextAnchor.UpperLeft; hud.label.supportRichText = false; hud.label.raycastTarget = false;
			hud.label.rectTransform.anchorMin = hud.label.rectTransform.anchorMax = hud.label.rectTransform.pivot = Vector2.up;
			// The status line is a clone of the title, so it shares its font and settings.
			hud.status = Object.Instantiate(hud.label, hud.frame); hud.status.name = "Purchase status";
			hud.statusRule = new GameObject("Status divider", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
			hud.statusRule.rectTransform.SetParent(hud.frame, false);
			hud.statusRule.rectTransform.anchorMin = hud.statusRule.rectTransform.anchorMax = hud.statusRule.rectTransform.pivot = Vector2.up;
			hud.statusRule.color = new Color32(159, 120, 83, 255);
			hud.statusRule.raycastTarget = false;
			return hud;
		}
		/// <summary>
		/// Rows are created on demand and kept for later calls; leftover rows are hidden, not
		/// destroyed.
		/// </summary>
		internal void Show(string title, CostChecklist checklist, ChecklistMode mode, HudPlacement preference) {
			gameObject.SetActive(true);
			// Any visible text change or placement change forces a relayout on the next Position.
			sizeDirty |= label.text != title || status.text != (checklist.Status ?? "") || placement != preference;
			placement = preference;
			label.text = title;
			status.text = checklist.Status ?? "";
			status.color = checklist.Status == CostChecklist.Ready ? MetColor : ShortColor;
			status.gameObject.SetActive(checklist.Status != null);
			int index = 0;
			foreach (var item in checklist.VisibleItems(mode)) {
				int row = index++;
				// A new row is built only when the checklist has more items than any earlier call.
				if (row == materials.Count) {
					var caption = Object.Instantiate(label, frame);
					caption.name = "Material";
					var mark = new GameObject("Checkbox", typeof(RectTransform), typeof(ChecklistMark)).GetComponent<ChecklistMark>();
					mark.rectTransform.SetParent(caption.rectTransform, false);
					mark.rectTransform.anchorMin = mark.rectTransform.anchorMax = mark.rectTransform.pivot = Vector2.up;
					// Starting offset; Resize moves the mark further left when an icon is shown.
					mark.rectTransform.anchoredPosition = new Vector2(-23, -3);
					mark.rectTransform.sizeDelta = new Vector2(18, 18);
					mark.raycastTarget = false;
					var icon = new GameObject("Resource icon", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
					icon.rectTransform.SetParent(caption.rectTransform, false);
					icon.rectTransform.anchorMin = icon.rectTransform.anchorMax = icon.rectTransform.pivot = Vector2.up;
					icon.rectTransform.sizeDelta = new Vector2(20, 20);
					icon.rectTransform.anchoredPosition = new Vector2(-24, -1);
					icon.preserveAspect = true; icon.raycastTarget = false;
					materials.Add(new MaterialRow { Caption = caption, Mark = mark, Icon = icon });
					sizeDirty = true;
				}
				var entry = materials[row];
				var sprite = RaceManager.Instance.GetResourceIcon(item.Resource);
				string named = item.Caption(mode, false), iconCaption = item.Caption(mode, true);
				// A row needs relayout when it is being re-shown, when a caption changes, or when
				// it gains or loses an icon, since any of these changes its indent or height.
				sizeDirty |= !entry.Caption.gameObject.activeSelf || entry.NamedCaption != named || entry.IconCaption != iconCaption || (entry.Icon.sprite == null) != (sprite == null);
				entry.Caption.gameObject.SetActive(true);
				entry.NamedCaption = named; entry.IconCaption = iconCaption;
				entry.Caption.color = item.IsMet ? MetColor : ShortColor;
				entry.Mark.IsMet = item.IsMet;
				entry.Icon.sprite = sprite;
			}
			// The divider only appears when it has both a material row above it and a status line
			// below it.
			statusRule.enabled = checklist.Status != null && index > 0;
			for (int row = index; row < materials.Count; row++) {
				sizeDirty |= materials[row].Caption.gameObject.activeSelf;
				materials[row].Caption.gameObject.SetActive(false);
			}
			// Looked up lazily, because the day book may not exist when the panel is created.
			if (book == null) book = bar.Find("Daybook") as RectTransform;
			Position();
		}
		void LateUpdate() { if (label != null) Position(); }
		/// <summary>
		/// Collects every rectangle the placement depends on, then places the panel only when one
		/// of them has changed since the last call.
		/// </summary>
		void Position() {
			Rect screen = Bounds(viewport), reserved = book != null && book.gameObject.activeInHierarchy ? Bounds(book) : bar.rect;
			RectTransform activeSelection = selection != null && selection.gameObject.activeInHierarchy ? selection : tabs;
			// When the empty overlay is showing children, its last child becomes the obstacle
			// instead of the selection or tabs panel.
			if (empty != null && empty.gameObject.activeInHierarchy && empty.childCount > 0) activeSelection = empty.GetChild(empty.childCount - 1) as RectTransform;
			var obstacle = PanelBounds(activeSelection);
			bool detailsChanged = UpdateDetailBounds();
			bool sideHidden = UIManager.Instance != null && UIManager.Instance.IsHidden();
			if (!sizeDirty && !detailsChanged && sideHidden == lastSideHidden && screen == lastScreen && bar.rect == lastBar && reserved == lastReserved && obstacle == lastObstacle) return;
			lastSideHidden = sideHidden;
			lastScreen = screen; lastBar = bar.rect; lastReserved = reserved; lastObstacle = obstacle;
			// A failed placement hides the panel with alpha 0 but leaves it active, so later
			// frames can show it again.
			visibility.alpha = PlaceBesideBar(screen, reserved, obstacle, sideHidden) ? 1 : 0;
		}
		bool PlaceBesideBar(Rect screen, Rect reserved, Rect obstacle, bool sideHidden) {
			// The panel starts 6 units below the bar. Each side also keeps 16% of the screen width
			// free at its outer edge; the left side drops this to 8 units when the game's side UI
			// is hidden.
			float top = bar.rect.yMin - 6f, inset = screen.width * 0.16f;
			return TryPlaceSides(placement,
				() => Place(screen.xMin + (sideHidden ? 8 : inset), Mathf.Min(bar.rect.xMin, reserved.xMin) - 6f, top, screen.yMin, obstacle, true),
				() => Place(Mathf.Max(bar.rect.xMax, reserved.xMax) + 6f, screen.xMax - inset, top, screen.yMin, obstacle, false));
		}
		/// <summary>
		/// Tries the preferred side first; short-circuiting means the other side is only tried when
		/// that one fails.
		/// </summary>
		internal static bool TryPlaceSides(HudPlacement preference, System.Func<bool> left, System.Func<bool> right) =>
			preference == HudPlacement.PreferRight ? right() || left() : left() || right();
		void TrackDetails(Transform group) {
			if (group == null) return;
			foreach (var image in group.GetComponentsInChildren<Image>(true))
				if (image.sprite != null && image.sprite.border != Vector4.zero) headerDetails.Add(image);
		}
		/// <summary>
		/// Returns null when panel is null or its parent has no HeaderContainer/Header.
		/// </summary>
		static Image[] HeaderImages(RectTransform panel) => panel?.parent.Find("HeaderContainer/Header")?.GetComponentsInChildren<Image>(true);
		Rect PanelBounds(RectTransform panel) {
			if (panel == null || !panel.gameObject.activeInHierarchy) return Rect.zero;
			var bounds = Bounds(panel);
			// Grows the selection or tabs bounds to include their active header images, so the
			// panel also avoids those headers.
			var decoration = panel == selection ? selectionHeader : panel == tabs ? tabsHeader : null;
			if (decoration != null) foreach (var image in decoration)
					if (image != null && image.isActiveAndEnabled && image.sprite != null) {
						var item = Bounds(image.rectTransform);
						bounds.min = Vector2.Min(bounds.min, item.min);
						bounds.max = Vector2.Max(bounds.max, item.max);
					}
			return bounds;
		}
		bool UpdateDetailBounds() {
			bool changed = false;
			for (int i = 0; i < headerDetails.Count; i++) {
				var item = headerDetails[i];
				// Inactive or destroyed images give Rect.zero, which Place skips because its width
				// is 0.
				var value = item != null && item.isActiveAndEnabled ? Bounds(item.rectTransform) : Rect.zero;
				changed |= detailBounds[i] != value;
				detailBounds[i] = value;
			}
			return changed;
		}
		/// <summary>
		/// Converts the world corners to the bar's local space; corner 0 is bottom-left and corner
		/// 2 is top-right.
		/// </summary>
		Rect Bounds(RectTransform item) {
			item.GetWorldCorners(corners);
			var a = (Vector2)bar.InverseTransformPoint(corners[0]);
			var b = (Vector2)bar.InverseTransformPoint(corners[2]);
			return Rect.MinMaxRect(a.x, a.y, b.x, b.y);
		}
		/// <summary>
		/// Fits the panel between left and right. alignRight hugs the right limit, which is the
		/// bar's side for the left placement. If an obstacle gets in the way, one second pass is
		/// made with that limit moved past the obstacle.
		/// </summary>
		bool Place(float left, float right, float top, float bottom, Rect obstacle, bool alignRight) {
			for (int pass = 0; pass < 2; pass++) {
				// Width is capped at 300 and must be at least 112; for example, left 100 and right
				// 350 give a width of 250.
				float width = Mathf.Min(300, Mathf.Floor(right - left));
				if (width < 112) return false;
				Resize(width);
				float height = frame.rect.height;
				float safeLeft = alignRight ? right - width : left;
				float safeTop = top;
				// The panel is pushed below any tracked detail that comes within 6 units
				// horizontally and reaches below the panel's top.
				foreach (var item in detailBounds)
					if (item.width > 0 && safeLeft < item.xMax + 6 && safeLeft + width > item.xMin - 6 && item.yMin < top)
						safeTop = Mathf.Min(safeTop, item.yMin - 6);
				// Fails when the lowered panel would come within 6 units of the screen bottom.
				if (safeTop - height < bottom + 6) return false;

				if (obstacle.width == 0 || !new Rect(safeLeft - 6, safeTop - height - 6, width + 12, height + 12).Overlaps(obstacle)) {
					// Converts the panel's top-right corner to anchor space: with safeLeft 100,
					// width 250 and bar xMin -400, x becomes 750.
					frame.anchoredPosition = new Vector2(Mathf.Round(safeLeft + width - bar.rect.xMin), Mathf.Floor(safeTop - bar.rect.yMin));
					return true;
				}
				// Narrows the range to the obstacle's near edge plus a 6-unit gap, then retries.
				if (alignRight) right = obstacle.xMin - 6; else left = obstacle.xMax + 6;
			}
			return false;
		}
		void Resize(float width) {
			// A later pass at a different width still relayouts, because the width check fails
			// even after sizeDirty has been cleared.
			if (!sizeDirty && Mathf.Approximately(frame.rect.width, width)) return;
			frame.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
			const float top = 8;
			float y = top;
			// Stacks a line at the running y offset, fitting it to the width minus its indent and
			// a 12-unit right margin, then moves y down by its height plus 2.
			void PlaceLine(Text line, int left) {
				var rect = line.rectTransform;
				rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width - left - 12);
				float height = Mathf.Ceil(line.preferredHeight);
				rect.anchoredPosition = new Vector2(left, -y);
				rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
				y += height + 2;
			}
			PlaceLine(label, 12);
			foreach (var row in materials)
				if (row.Caption.gameObject.activeSelf) {
					// Icons appear only at widths of 200 or more; narrower panels fall back to the
					// caption that names the resource.
					bool showIcon = width >= 200 && row.Icon.sprite != null;
					row.Icon.enabled = showIcon;
					row.Caption.text = showIcon ? row.IconCaption : row.NamedCaption;
					int left = showIcon ? 59 : 35;
					// Because the mark is a child of the caption, subtracting the indent places it
					// 12 units from the panel's left edge in both modes.
					row.Mark.rectTransform.anchoredPosition = new Vector2(12 - left, -3);
					PlaceLine(row.Caption, left);
				}
			if (statusRule.enabled) {
				statusRule.rectTransform.sizeDelta = new Vector2(width - 24, 1);
				statusRule.rectTransform.anchoredPosition = new Vector2(12, -Mathf.Ceil(y + 1));
				y += 5;
			}
			if (status.gameObject.activeSelf) PlaceLine(status, 12);
			// The final height adds a 6-unit bottom margin to the stacked content.
			frame.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, y + 6);
			sizeDirty = false;
		}
	}
}
