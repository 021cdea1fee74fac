/*
 * Builds and maintains a pin button row for an offer card. Create places the row as the card's
 * next sibling, or reuses the row already linked to the same card and purchase button. It links
 * the row through PinCardLink on itself, the purchase button and usually the card. While enabled,
 * the row registers with PinPlugin, relabels on its Changed event and rebinds when the control
 * scheme changes. Each LateUpdate retires the row once the offer is gone. When an action strip is
 * given, it moves the row into the gap between the strip's buttons if it fits, widening a dialog
 * strip's preferred width when needed. CheckShortcut triggers Activate from the "UI/Tab" binding.
 */
using SuperFantasyKingdom;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

namespace PinABuildCost
{
	public sealed class PinRow : MonoBehaviour
	{
		PinTarget target;
		TMP_Text caption;
		Image glyph;
		PinPlugin owner;
		Button purchaseButton;
		/// <summary>
		/// A negative value means no width is currently reserved on the dialog strip.
		/// </summary>
		float reservedStripWidth = -1f;
		bool retired;
		bool showShortcut;
		InputAction shortcut;
		string displayedPath;
		string bindingText;
		bool shortcutSupported;
		/// <summary>
		/// Template button loaded once from resources and shared by every row; when missing, the
		/// purchase button is used instead.
		/// </summary>
		static Button nativeButton;
		RectTransform face;
		RectTransform actionStrip;
		RectTransform leftButton;
		RectTransform rightButton;
		RectTransform cardRect;
		LayoutElement dialogStripLayout;
		/// <summary>
		/// Preferred width the dialog strip had before this row widened it; OnDisable restores it.
		/// </summary>
		float originalStripWidth;
		/// <summary>
		/// Set by Label; stays zero until the first label, so FitFace does nothing before then.
		/// </summary>
		float faceWidth;
		/// <summary>
		/// Reused buffer for GetWorldCorners so LateUpdate allocates nothing each frame.
		/// </summary>
		readonly Vector3[] corners = new Vector3[4];

		internal bool HasVisibleOffer => !retired && cardRect != null && purchaseButton != null
			&& cardRect.gameObject.activeInHierarchy && purchaseButton.isActiveAndEnabled;

		internal static PinRow Create(GameObject card, Button purchase, PinTarget target,
			RectTransform actionStrip = null, RectTransform leftButton = null, RectTransform rightButton = null)
		{
			// Reuse only when the linked row is live and still points at the same card and
			// purchase button; a stale linked row is retired instead.
			PinPlugin.Instance.RefreshOffer(target);
			PinRow existing = purchase.GetComponent<PinCardLink>()?.Row;
			if (existing && !existing.retired && existing.cardRect == card.transform
				&& existing.purchaseButton == purchase)  {
				existing.target = target;
				existing.Label();
				return existing;
			}
			if (existing != null) {
				existing.RetireRow();
			}

			var go = new GameObject("Pin cost · " + target.Title, typeof(RectTransform));
			// Kept inactive while it is assembled, because OnEnable returns early without an
			// owner. Activation at the end then registers the fully built row.
			go.SetActive(false);
			var rt = (RectTransform)go.transform;
			// The row sits in the card's own container, right after the card, with the card's
			// width and a 44-unit height.
			rt.SetParent(card.transform.parent, false);
			rt.SetSiblingIndex(card.transform.GetSiblingIndex() + 1);
			rt.sizeDelta = new Vector2(((RectTransform)card.transform).rect.width, 44f);
			var le = go.AddComponent<LayoutElement>();
			le.minHeight = le.preferredHeight = 44f;
			le.flexibleWidth = 1f;

			var faceObject = new GameObject("Button", typeof(RectTransform), typeof(Image));
			var face = (RectTransform)faceObject.transform;
			face.SetParent(rt, false);
			var faceImage = faceObject.GetComponent<Image>();
			Button button = go.AddComponent<Button>();
			button.targetGraphic = faceImage;
			if (nativeButton == null) {
				nativeButton = Resources.Load<GameObject>("UI/OverlayMessage")?
					.transform.Find("Buttons/Cancel")?.GetComponent<Button>();
			}
			Button templateButton = nativeButton != null ? nativeButton : purchase;
			if (templateButton.targetGraphic is Image nativeFace) {
				faceImage.sprite = nativeFace.sprite;
				faceImage.type = nativeFace.type;
				faceImage.color = nativeFace.color;
				faceImage.pixelsPerUnitMultiplier = nativeFace.pixelsPerUnitMultiplier;
			}
			button.colors = templateButton.colors;
			button.spriteState = templateButton.spriteState;
			// Only SpriteSwap is copied from the template; every other transition becomes
			// ColorTint.
			button.transition = templateButton.transition == Selectable.Transition.SpriteSwap
				? Selectable.Transition.SpriteSwap : Selectable.Transition.ColorTint;

			var layout = faceObject.AddComponent<HorizontalLayoutGroup>();
			layout.childAlignment = TextAnchor.MiddleCenter;
			layout.spacing = 4f;
			layout.padding = new RectOffset(8, 8, 0, 0);
			layout.childControlWidth = layout.childControlHeight = true;
			layout.childForceExpandWidth = layout.childForceExpandHeight = false;

			var row = go.AddComponent<PinRow>();
			row.target = target;
			row.owner = PinPlugin.Instance;
			row.purchaseButton = purchase;
			row.face = face;
			row.cardRect = (RectTransform)card.transform;
			row.actionStrip = actionStrip;
			row.leftButton = leftButton;
			row.rightButton = rightButton;
			// A dialog strip layout is tracked only when both buttons are given and the strip is
			// the card itself.
			if (leftButton != null && rightButton != null && actionStrip == card.transform) {
				row.dialogStripLayout = actionStrip.GetComponent<LayoutElement>();
			}

			var glyphObject = new GameObject("Binding", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
			glyphObject.transform.SetParent(face, false);
			row.glyph = glyphObject.GetComponent<Image>();
			row.glyph.preserveAspect = true;
			row.glyph.raycastTarget = false;
			glyphObject.GetComponent<LayoutElement>().preferredWidth = 26f;
			glyphObject.GetComponent<LayoutElement>().preferredHeight = 26f;

			var textObject = new GameObject("Action", typeof(RectTransform), typeof(TextMeshProUGUI));
			textObject.transform.SetParent(face, false);
			row.caption = textObject.GetComponent<TextMeshProUGUI>();
			TMP_Text source = templateButton.GetComponentInChildren<TMP_Text>(true);
			if (source != null) {
				row.caption.font = source.font;
				row.caption.fontSharedMaterial = source.fontSharedMaterial;
				row.caption.color = source.color;
			}
			// Falls back to size 32 when the template has no text.
			row.caption.fontSize = source != null ? source.fontSize : 32f;
			row.caption.enableWordWrapping = false;
			row.caption.overflowMode = TextOverflowModes.Ellipsis;
			row.caption.raycastTarget = false;
			row.caption.alignment = TextAlignmentOptions.Center;

			button.onClick.AddListener(row.Activate);
			AddLink(go, row);
			AddLink(purchase.gameObject, row);
			// The card gets a link unless it is the purchase button itself or the action strip.
			if (purchase.gameObject != card && card.transform != actionStrip) {
				AddLink(card, row);
			}
			go.SetActive(true);
			return row;
		}

		static void AddLink(GameObject obj, PinRow row)
		{
			(obj.GetComponent<PinCardLink>() ?? obj.AddComponent<PinCardLink>()).Row = row;
		}

		internal void RetireRow()
		{
			// Idempotent. Deactivating first runs OnDisable, which restores the strip width and
			// unregisters before Destroy takes effect.
			if (retired) {
				return;
			}
			retired = true;
			if (gameObject.activeInHierarchy) {
				gameObject.SetActive(false);
			}
			Destroy(gameObject);
		}

		void OnEnable()
		{
			if (owner == null) {
				return;
			}
			owner.Register(this);
			owner.Changed += Label;
			GamepadManager.OnControlSchemeChanged += SchemeChanged;
			Bind();
		}

		void OnDisable()
		{
			// A destroyed dialog may already have lost its LayoutElement component.
			if (dialogStripLayout && dialogStripLayout.preferredWidth == reservedStripWidth
				&& reservedStripWidth >= 0f) {
				dialogStripLayout.preferredWidth = originalStripWidth;
			}
			reservedStripWidth = -1f;
			if (owner != null) {
				owner.Unregister(this);
				owner.Changed -= Label;
			}
			GamepadManager.OnControlSchemeChanged -= SchemeChanged;
		}

		void SchemeChanged(string current, string previous)
		{
			Bind();
		}

		void Bind()
		{
			GamepadManager pad = GamepadManager.Instance;
			PlayerInput input = pad == null ? null : pad.GetPlayerInput();
			// When the action is not found, shortcut stays null and SupportsShortcut reports
			// false, so pad is never dereferenced at the glyph lookup below.
			shortcut = input == null ? null : input.actions.FindAction("UI/Tab", false);
			displayedPath = null;
			int binding = input == null || String.IsNullOrEmpty(input.currentControlScheme) || shortcut == null
				? -1 : shortcut.GetBindingIndex(input.currentControlScheme);
			if (binding >= 0) {
				displayedPath = shortcut.bindings[binding].effectivePath;
			}
			shortcutSupported = SupportsShortcut(shortcut, binding);
			glyph.sprite = shortcutSupported ? pad.GetButtonPrompt(displayedPath, false) : null;
			// Text for the binding is used only when no prompt sprite exists for the path.
			bindingText = shortcutSupported && glyph.sprite == null
				? shortcut.GetBindingDisplayString(binding) : null;
			Label();
		}

		internal void SetShortcutHint(bool show)
		{
			showShortcut = show;
			Label();
		}

		void Label()
		{
			string action = target.Action(owner.Pinned);
			glyph.gameObject.SetActive(showShortcut && glyph.sprite != null);
			caption.text = showShortcut && !String.IsNullOrEmpty(bindingText)
				? bindingText + "  " + action : action;
			var faceLayout = face.GetComponent<HorizontalLayoutGroup>();
			float labelWidth = caption.preferredWidth;
			bool showsShortcut = glyph.gameObject.activeSelf;
			// In a dialog the width is at least that of "Replace Pin", and space is reserved for
			// the glyph whenever a sprite exists even if it is hidden. This keeps the face from
			// changing width as the pin state flips.
			if (leftButton != null && rightButton != null) {
				string shortestReplace = String.IsNullOrEmpty(bindingText)
					? "Replace Pin" : bindingText + "  Replace Pin";
				labelWidth = Mathf.Max(labelWidth, caption.GetPreferredValues(shortestReplace).x);
				showsShortcut = glyph.sprite != null;
			}
			float shortcutWidth = showsShortcut
				? glyph.GetComponent<LayoutElement>().preferredWidth + faceLayout.spacing : 0f;
			// Example: label 120 plus glyph 26 and spacing 4, plus padding 16 and 4 more, gives
			// 170; the result is never below 84.
			faceWidth = Mathf.Max(84f, Mathf.Ceil(labelWidth + shortcutWidth)
				+ faceLayout.padding.horizontal + 4f);
			FitFace();
		}

		void OnRectTransformDimensionsChange()
		{
			FitFace();
		}

		void FitFace()
		{
			if (face == null || faceWidth <= 0f) {
				return;
			}
			// Fit only within the native parent instead of overlapping neighbors.
			float width = Mathf.Min(faceWidth, ((RectTransform)transform).rect.width);
			face.sizeDelta = new Vector2(Mathf.Max(0f, width), 38f);
		}

		void LateUpdate()
		{
			if (!HasVisibleOffer) {
				RetireRow();
				return;
			}
			if (actionStrip == null || rightButton == null) {
				return;
			}
			var root = (RectTransform)transform;
			bool grouped = root.parent == actionStrip;
			if (dialogStripLayout != null && leftButton != null) {
				// The strip counts as populated when it holds only its two buttons, plus this row
				// if the row is already inside it.
				bool populated = actionStrip.childCount == (grouped ? 3 : 2);
				if (populated) {
					float action = Mathf.Max(leftButton.rect.width,
						LayoutUtility.GetPreferredWidth(leftButton));
					float cancel = Mathf.Max(rightButton.rect.width,
						LayoutUtility.GetPreferredWidth(rightButton));
					// Example: action 200, cancel 160 and face 170 give an inset of ceil(50) + 6 =
					// 56 and a strip width of ceil(200 + 170 + 160 + 112) = 642.
					float inset = Mathf.Ceil(Mathf.Max(action, cancel) * 0.25f) + 6f;
					float stripWidth = Mathf.Ceil(action + faceWidth + cancel + 2f * inset);
					if (dialogStripLayout.preferredWidth < stripWidth) {
						// The pre-widening width is captured only when the current value is not
						// this row's own reservation.
						if (dialogStripLayout.preferredWidth != reservedStripWidth || reservedStripWidth < 0f) {
							originalStripWidth = dialogStripLayout.preferredWidth;
						}
						dialogStripLayout.preferredWidth = reservedStripWidth = stripWidth;
						// The strip's parent is rebuilt at once so the new width applies before
						// positions are read below.
						LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)actionStrip.parent);
					}
				}
			}
			rightButton.GetWorldCorners(corners);
			// Corner 0 is the right button's bottom-left and corner 2 is the left button's
			// top-right, both converted into strip space.
			Vector2 right = actionStrip.InverseTransformPoint(corners[0]);
			float left = actionStrip.rect.xMin + 2f;
			if (leftButton != null) {
				leftButton.GetWorldCorners(corners);
				left = actionStrip.InverseTransformPoint(corners[2]).x + 4f;
			}
			// It fits only when the strip holds nothing but its buttons and this row, the gap
			// exceeds the face by 4, and the strip is at least 38 tall.
			bool canFit = actionStrip.childCount == 1 + (leftButton == null ? 0 : 1) + (grouped ? 1 : 0)
				&& right.x - left >= faceWidth + 4f && actionStrip.rect.height >= 38f;
			if (canFit && !grouped) {
				// Ignoring layout keeps the strip's layout group from arranging the row. Zero
				// anchors and pivot make anchoredPosition an offset from the strip's bottom-left,
				// so rect.xMin and yMin are subtracted.
				GetComponent<LayoutElement>().ignoreLayout = true;
				root.SetParent(actionStrip, false);
				root.anchorMin = root.anchorMax = root.pivot = Vector2.zero;
			}
			if (canFit) {
				// The face goes at the left edge when there is no left button; otherwise it is
				// centred in the gap.
				float x = leftButton == null ? left : ((left + right.x - 4f - faceWidth) / 2f);
				float y = right.y;
				if (dialogStripLayout != null && leftButton != null) {
					float actionRight = leftButton.localPosition.x + leftButton.rect.xMax;
					float cancelLeft = rightButton.localPosition.x + rightButton.rect.xMin;
					// Dialogs centre the face between the buttons' facing edges and centre it
					// vertically on the right button, 19 being half the face height.
					x = (actionRight + cancelLeft - faceWidth) / 2f;
					y = rightButton.localPosition.y + rightButton.rect.center.y - 19f;
				}
				root.anchoredPosition = new Vector2(Mathf.Round(x - actionStrip.rect.xMin),
					Mathf.Round(y - actionStrip.rect.yMin));
				root.sizeDelta = new Vector2(faceWidth, 38f);
				return;
			}
			// When it no longer fits, the row goes back to its list slot after the card at full
			// card width.
			if (grouped) {
				root.SetParent(cardRect.parent, false);
				GetComponent<LayoutElement>().ignoreLayout = false;
				root.SetSiblingIndex(cardRect.GetSiblingIndex() + 1);
				root.pivot = new Vector2(0.5f, 0.5f);
				root.sizeDelta = new Vector2(cardRect.rect.width, 44f);
			}
		}

		internal void CheckShortcut(GamepadManager pad)
		{
			PlayerInput input = pad.GetPlayerInput();
			if (input == null || String.IsNullOrEmpty(input.currentControlScheme)) {
				return;
			}
			int binding = shortcut?.GetBindingIndex(input.currentControlScheme) ?? -1;
			string path = binding < 0 ? null : shortcut.bindings[binding].effectivePath;
			bool supported = SupportsShortcut(shortcut, binding);
			// Rebinds when the effective path or its support changes, for example after a
			// rebinding.
			if (path != displayedPath || supported != shortcutSupported) {
				Bind();
			}
			if (!shortcutSupported) {
				return;
			}
			// An enabled action reports through the input system; a disabled one is polled
			// directly by path on every paired device.
			if (shortcut.enabled) {
				if (shortcut.WasPerformedThisFrame()) {
					Activate();
				}
				return;
			}
			foreach (InputDevice device in input.devices) {
				ButtonControl control = InputControlPath.TryFindControl<ButtonControl>(device, displayedPath);
				if (control != null && control.wasPressedThisFrame) {
					Activate();
					return;
				}
			}
		}

		internal static bool SupportsShortcut(InputAction action, int index)
		{
			if (action == null || index < 0) {
				return false;
			}
			return SupportsBinding(action.enabled, action.interactions, action.bindings[index]);
		}

		internal static bool SupportsBinding(bool enabled, string interactions, InputBinding binding)
		{
			// A disabled action is usable only for a plain button binding with no interactions and
			// no composite, since it is read by path alone.
			return !String.IsNullOrEmpty(binding.effectivePath)
				&& (enabled || (String.IsNullOrEmpty(interactions)
					&& String.IsNullOrEmpty(binding.effectiveInteractions)
					&& !binding.isComposite && !binding.isPartOfComposite));
		}

		void Activate()
		{
			// Ignored once the offer is hidden or retired, or when the target has no source.
			if (owner != null && HasVisibleOffer && target.Source != null) {
				owner.Activate(target);
			}
		}
	}
}
