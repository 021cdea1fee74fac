/*
 * Adds a pin button to a purchase offer. The button is built as a sibling row right after the
 * offer card, or floated inside the card's action strip when there is room beside the existing
 * buttons. Create either reuses the row already linked from the purchase button or builds a new
 * one, styled from a borrowed native button or from the purchase button. While enabled, the row
 * registers with the plugin, relabels whenever the plugin raises Changed, and rebinds its shortcut
 * prompt when the control scheme changes. LateUpdate retires the row once its offer is hidden and
 * repositions it every frame. CheckShortcut is driven from outside and fires Activate when the
 * UI/Tab binding is pressed.
 */
using TMPro;
using SuperFantasyKingdom;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

namespace PinABuildCost;

/// <summary>Game-native strip that transfers pinning to a focusable sibling button.</summary>
public sealed class PinRow : MonoBehaviour
{
  PinTarget target;
  TMP_Text caption;
  Image glyph;
  PinPlugin owner;
  Button purchaseButton;
  /// <summary>
  /// A value of -1 means no width is reserved. Otherwise it is the preferredWidth this row wrote to
  /// the dialog strip, so OnDisable restores the old width only if the strip still holds this
  /// value.
  /// </summary>
  float reservedStripWidth = -1f;
  bool retired;
  /// <summary>
  /// Scratch buffer reused by LateUpdate for every GetWorldCorners call.
  /// </summary>
  readonly Vector3[] corners = new Vector3[4];
  /// <summary>
  /// When set, Start gives this row gamepad focus, but only if nothing else is selected yet.
  /// </summary>
  internal bool UseAsFocusFallback;
  bool showShortcut;
  InputAction shortcut;
  string displayedPath;
  string bindingText;
  bool shortcutSupported;
  /// <summary>
  /// Shared by all rows. The lookup is retried on each Create while it is still null.
  /// </summary>
  static Button nativeButton;
  RectTransform face;
  RectTransform actionStrip;
  RectTransform leftButton;
  RectTransform rightButton;
  RectTransform cardRect;
  /// <summary>
  /// Non-null only for a dialog strip: both side buttons were given and the strip is the card
  /// itself.
  /// </summary>
  LayoutElement dialogStripLayout;
  float originalStripWidth;
  /// <summary>
  /// Stays 0 until Label first runs, and FitFace skips while it is 0.
  /// </summary>
  float faceWidth;

  /// <summary>
  /// Becomes false once the row is retired, or when the card or purchase button is destroyed,
  /// inactive or disabled.
  /// </summary>
  internal bool HasVisibleOffer =>
    !retired && cardRect != null && purchaseButton != null &&
    cardRect.gameObject.activeInHierarchy && purchaseButton.isActiveAndEnabled;

  /// <summary>
  /// Reuses the linked row when it still points at the same card and purchase button. Otherwise it
  /// retires any stale row and builds a new one.
  /// </summary>
  internal static PinRow Create(GameObject card, Button purchase, PinTarget target,
    RectTransform actionStrip = null, RectTransform leftButton = null,
    RectTransform rightButton = null)
  {
    PinPlugin.Instance.RefreshOffer(target);
    var existing = purchase.GetComponent<PinCardLink>()?.Row;
    if (existing != null && !existing.retired && existing.cardRect == card.transform && existing.purchaseButton == purchase) {
      existing.target = target;
      existing.Label();
      return existing;
    }
    if (existing != null)
      existing.RetireRow();
    var go = new GameObject("Pin cost · " + target.Title, typeof(RectTransform));
    // The object stays inactive so the PinRow added below does not run OnEnable until owner and
    // the other fields are set at the activation near the end.
    go.SetActive(false);
    var rect = (RectTransform)go.transform;
    rect.SetParent(card.transform.parent, false);
    // The new row becomes the very next sibling after the card.
    rect.SetSiblingIndex(card.transform.GetSiblingIndex() + 1);
    rect.sizeDelta = new(((RectTransform)card.transform).rect.width, 44f);
    var element = go.AddComponent<LayoutElement>();
    element.minHeight = element.preferredHeight = 44f;
    element.flexibleWidth = 1f;
    var child = new GameObject("Button", typeof(RectTransform), typeof(Image));
    var face = (RectTransform)child.transform;
    face.SetParent(rect, false);
    var faceGraphic = child.GetComponent<Image>();
    // The Button sits on the root so the whole strip takes clicks, while only the child face is
    // drawn as its graphic.
    var button = go.AddComponent<Button>();
    button.targetGraphic = faceGraphic;
    // Borrows the style of the game's message dialog Cancel button when it can be loaded.
    if (nativeButton == null)
      nativeButton = Resources.Load<GameObject>("UI/OverlayMessage")
        ?.transform.Find("Buttons/Cancel")?.GetComponent<Button>();
    var style = nativeButton != null ? nativeButton : purchase;
    if (style.targetGraphic is Image sourceImage) {
      faceGraphic.sprite = sourceImage.sprite;
      faceGraphic.type = sourceImage.type;
      faceGraphic.color = sourceImage.color;
      faceGraphic.pixelsPerUnitMultiplier = sourceImage.pixelsPerUnitMultiplier;
    }
    button.colors = style.colors;
    var sprites = style.spriteState;
    // Hovering reuses the selected sprite, so mouse hover looks like gamepad focus.
    if (sprites.selectedSprite)
      sprites.highlightedSprite = sprites.selectedSprite;
    // Only a borrowed native sprite-swap button gets its pressed sprite replaced, built by
    // OutlinedPress from the selected and pressed sprites.
    if (style == nativeButton && style.transition == Selectable.Transition.SpriteSwap)
      sprites.pressedSprite = PinButtonSprites.OutlinedPress(sprites.selectedSprite, sprites.pressedSprite);
    button.spriteState = sprites;
    // Sprite swap is kept only when the style uses it; every other transition, including None and
    // Animation, becomes ColorTint.
    button.transition =
      style.transition == Selectable.Transition.SpriteSwap ? Selectable.Transition.SpriteSwap : Selectable.Transition.ColorTint;
    var layout = child.AddComponent<HorizontalLayoutGroup>();
    layout.childAlignment = TextAnchor.MiddleCenter;
    layout.spacing = 4f;
    layout.padding = new(8, 8, 0, 0);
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
    row.dialogStripLayout = leftButton != null && rightButton != null && actionStrip == card.transform
      ? actionStrip.GetComponent<LayoutElement>()
      : null;
    var icon = new GameObject("Binding", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
    icon.transform.SetParent(face, false);
    row.glyph = icon.GetComponent<Image>();
    row.glyph.preserveAspect = true;
    row.glyph.raycastTarget = false;
    icon.GetComponent<LayoutElement>().preferredWidth = 26f;
    icon.GetComponent<LayoutElement>().preferredHeight = 26f;
    var text = new GameObject("Action", typeof(RectTransform), typeof(TextMeshProUGUI));
    text.transform.SetParent(face, false);
    row.caption = text.GetComponent<TextMeshProUGUI>();
    var source = style.GetComponentInChildren<TMP_Text>(true);
    if (source != null) {
      row.caption.font = source.font;
      row.caption.fontSharedMaterial = source.fontSharedMaterial;
      row.caption.color = source.color;
    }
    // Falls back to 32 when the style button has no TMP text to copy.
    row.caption.fontSize = source != null ? source.fontSize : 32f;
    row.caption.enableWordWrapping = false;
    row.caption.overflowMode = TextOverflowModes.Ellipsis;
    row.caption.raycastTarget = false;
    row.caption.alignment = TextAlignmentOptions.Center;
    button.onClick.AddListener(row.Activate);
    // Links are set on the row, the purchase button and, unless the card is the purchase button or
    // the strip, the card too. A later Create finds this row through the purchase button's link.
    AddLink(go, row);
    AddLink(purchase.gameObject, row);
    if (purchase.gameObject != card && card.transform != actionStrip)
      AddLink(card, row);
    // Activating runs OnEnable, which registers the row, binds the shortcut and sets the label.
    go.SetActive(true);
    return row;
  }

  static void AddLink(GameObject obj, PinRow row) =>
    (obj.GetComponent<PinCardLink>() ?? obj.AddComponent<PinCardLink>()).Row = row;

  /// <summary>
  /// Safe to call twice. Deactivating first runs OnDisable at once, which unregisters the row and
  /// restores the strip width, because Destroy only takes effect later in the frame.
  /// </summary>
  internal void RetireRow()
  {
    if (retired) return;
    retired = true;
    if (gameObject.activeInHierarchy) gameObject.SetActive(false);
    Destroy(gameObject);
  }

  void OnEnable()
  {
    // An owner of null means Create never finished setting up this row, so nothing is registered.
    if (owner == null) return;
    owner.Register(this);
    owner.Changed += Label;
    GamepadManager.OnControlSchemeChanged += SchemeChanged;
    Bind();
  }

  void Start()
  {
    if (UseAsFocusFallback && HasVisibleOffer && GamepadManager.Instance != null &&
      GamepadManager.Instance.GetGameObjectToSelect() == null)
      GamepadManager.Instance.SetGameObjectToSelect(gameObject, false);
  }

  void OnDisable()
  {
    // The original width is restored only if the strip still holds the width this row reserved, so
    // a width written by someone else is left alone.
    if (dialogStripLayout != null && dialogStripLayout.preferredWidth == reservedStripWidth && reservedStripWidth >= 0f)
      dialogStripLayout.preferredWidth = originalStripWidth;
    reservedStripWidth = -1f;
    if (owner != null) {
      owner.Unregister(this);
      owner.Changed -= Label;
    }
    GamepadManager.OnControlSchemeChanged -= SchemeChanged;
  }

  void SchemeChanged(string current, string previous) => Bind();

  /// <summary>
  /// Resolves the UI/Tab binding for the current scheme into an effective path. A prompt sprite is
  /// preferred; if none exists, the binding's display string is used as text instead. gamepad is
  /// non-null whenever shortcutSupported is true, because a supported shortcut needs an action
  /// found through it.
  /// </summary>
  void Bind()
  {
    var gamepad = GamepadManager.Instance;
    var input = gamepad == null ? null : gamepad.GetPlayerInput();
    shortcut = input == null ? null : input.actions.FindAction("UI/Tab");
    displayedPath = null;
    var index = input == null || string.IsNullOrEmpty(input.currentControlScheme) || shortcut == null
      ? -1 : shortcut.GetBindingIndex(input.currentControlScheme);
    if (index >= 0)
      displayedPath = shortcut.bindings[index].effectivePath;
    shortcutSupported = SupportsShortcut(shortcut, index);
    glyph.sprite = shortcutSupported ? gamepad.GetButtonPrompt(displayedPath, false) : null;
    bindingText = shortcutSupported && !glyph.sprite ? shortcut.GetBindingDisplayString(index) : null;
    Label();
  }

  internal void SetShortcutHint(bool show)
  {
    showShortcut = show;
    Label();
  }

  /// <summary>
  /// For free rows and dialog strips, the width is measured against the longer Replace Pin text,
  /// and the icon is counted whenever a sprite exists. This keeps the width from jumping on pin,
  /// unpin or hint toggles. For example, a caption 60 wide plus an icon of 26+4 gives ceil(90)+16+4
  /// = 110. A 40-wide caption with no icon would give 60, which is raised to the 84 minimum.
  /// </summary>
  void Label()
  {
    var action = target.Action(owner.Pinned);
    glyph.gameObject.SetActive(showShortcut && glyph.sprite);
    caption.text = showShortcut && !string.IsNullOrEmpty(bindingText) ? bindingText + "  " + action : action;
    var layout = face.GetComponent<HorizontalLayoutGroup>();
    // Measure the wider dialog verb so pin/unpin never changes reserved width.
    var width = caption.preferredWidth;
    var icon = glyph.gameObject.activeSelf;
    if (actionStrip == null || leftButton != null && rightButton != null) {
      var label = string.IsNullOrEmpty(bindingText) ? PinTarget.ReplaceLabel : bindingText + "  " + PinTarget.ReplaceLabel;
      width = Mathf.Max(width, caption.GetPreferredValues(label).x);
      icon = glyph.sprite;
    }
    var iconWidth = icon ? glyph.GetComponent<LayoutElement>().preferredWidth + layout.spacing : 0f;
    faceWidth = Mathf.Max(84f, Mathf.Ceil(width + iconWidth) + layout.padding.horizontal + 4);
    FitFace();
  }

  void OnRectTransformDimensionsChange() => FitFace();

  /// <summary>
  /// The face is clamped to the row's current width and given a fixed height of 38.
  /// </summary>
  void FitFace()
  {
    if (face == null || faceWidth <= 0f) return;
    var width = Mathf.Min(faceWidth, ((RectTransform)transform).rect.width);
    face.sizeDelta = new(Mathf.Max(0f, width), 38f);
  }

  void LateUpdate()
  {
    // A row whose offer is gone removes itself here, so callers never need to clean up rows.
    if (!HasVisibleOffer) { RetireRow(); return; }
    // Only rows given an action strip with a right button are repositioned.
    if (actionStrip == null || rightButton == null) return;
    var rect = (RectTransform)transform;
    var inStrip = rect.parent == actionStrip;
    // The dialog strip is widened only while it holds exactly the two side buttons, plus this row
    // when already inside the strip.
    if (dialogStripLayout != null && leftButton != null &&
      actionStrip.childCount == (inStrip ? 3 : 2)) {
      var leftWidth = Mathf.Max(leftButton.rect.width, LayoutUtility.GetPreferredWidth(leftButton));
      var rightWidth = Mathf.Max(rightButton.rect.width, LayoutUtility.GetPreferredWidth(rightButton));
      // Example: left 100, right 120 and face 110 give a margin of ceil(30)+6 = 36 and a strip
      // width of 100+110+120+72 = 402. The strip only ever grows.
      var margin = Mathf.Ceil(Mathf.Max(leftWidth, rightWidth) * .25f) + 6f;
      var stripWidth = Mathf.Ceil(leftWidth + faceWidth + rightWidth + 2 * margin);
      if (dialogStripLayout.preferredWidth < stripWidth) {
        // The original width is recorded unless the current width is the one this row reserved
        // earlier.
        if (dialogStripLayout.preferredWidth != reservedStripWidth || reservedStripWidth < 0f)
          originalStripWidth = dialogStripLayout.preferredWidth;
        dialogStripLayout.preferredWidth = reservedStripWidth = stripWidth;
        // The parent is rebuilt now, so the button positions read below already reflect the wider
        // strip.
        LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)actionStrip.parent);
      }
    }
    rightButton.GetWorldCorners(corners);
    // This is the right button's bottom-left corner in strip space, which marks the right end of
    // the free gap.
    var anchor = (Vector2)actionStrip.InverseTransformPoint(corners[0]);
    var left = actionStrip.rect.xMin + 2f;
    if (leftButton != null) {
      leftButton.GetWorldCorners(corners);
      // With a left button, the gap starts 4 past its top-right corner; without one, it starts 2
      // inside the strip's left edge.
      left = actionStrip.InverseTransformPoint(corners[2]).x + 4f;
    }
    // The row fits only when the strip holds nothing but the expected buttons (and this row), the
    // gap takes faceWidth+4, and the strip is at least 38 tall.
    var fits = actionStrip.childCount ==
        1 + (leftButton == null ? 0 : 1) + (inStrip ? 1 : 0) &&
      anchor.x - left >= faceWidth + 4f && actionStrip.rect.height >= 38f;
    if (fits && !inStrip) {
      // ignoreLayout keeps the strip's layout group from placing the row, and the zero anchors
      // measure its position from the strip's bottom-left corner.
      GetComponent<LayoutElement>().ignoreLayout = true;
      rect.SetParent(actionStrip, false);
      rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.zero;
    }
    if (fits) {
      // Without a left button, the face sits at the gap's start. Otherwise it is centred between
      // the left edge and the right button minus 4.
      var x = leftButton == null
        ? left : (left + anchor.x - 4f - faceWidth) / 2f;
      var y = anchor.y;
      if (dialogStripLayout != null && leftButton != null) {
        var seamLeft = leftButton.localPosition.x + leftButton.rect.xMax;
        var seamRight = rightButton.localPosition.x + rightButton.rect.xMin;
        // Dialog strips centre the face between the two button seams. Subtracting 19, half the 38
        // height, centres it on the right button's middle.
        x = (seamLeft + seamRight - faceWidth) / 2f;
        y = rightButton.localPosition.y + rightButton.rect.center.y - 19f;
      }
      // Positions are rounded to whole units relative to the strip's bottom-left corner.
      rect.anchoredPosition = new(
        Mathf.Round(x - actionStrip.rect.xMin),
        Mathf.Round(y - actionStrip.rect.yMin));
      rect.sizeDelta = new(faceWidth, 38f);
    } else if (inStrip) {
      // When the row no longer fits, it goes back under the card's parent as the next sibling,
      // rejoins layout and spans the card's width.
      rect.SetParent(cardRect.parent, false);
      GetComponent<LayoutElement>().ignoreLayout = false;
      rect.SetSiblingIndex(cardRect.GetSiblingIndex() + 1);
      rect.pivot = new(.5f, .5f);
      rect.sizeDelta = new(cardRect.rect.width, 44f);
    }
  }

  /// <summary>
  /// Does nothing until a control scheme exists. Bind runs again whenever the binding path or its
  /// support changed since the last Bind, and Activate fires at most once per call.
  /// </summary>
  internal void CheckShortcut(GamepadManager pad)
  {
    var input = pad.GetPlayerInput();
    if (input == null || string.IsNullOrEmpty(input.currentControlScheme)) return;
    // Rebinding and scheme changes can update without touching visible offers.
    var index = shortcut == null ? -1 : shortcut.GetBindingIndex(input.currentControlScheme);
    if ((index < 0 ? null : shortcut.bindings[index].effectivePath) != displayedPath ||
        shortcutSupported != SupportsShortcut(shortcut, index)) Bind();
    if (!shortcutSupported) return;
    // A live enabled action already exposes phase/value/button/touch/hold semantics.
    if (shortcut.enabled) {
      if (shortcut.WasPerformedThisFrame()) Activate();
      return;
    }
    // A disabled action is polled by hand: any device whose control at the path is a button
    // pressed this frame counts as a press.
    foreach (var device in input.devices) {
      var button = InputControlPath.TryFindControl<ButtonControl>(
        device, displayedPath);
      if (button != null && button.wasPressedThisFrame) { Activate(); return; }
    }
  }

  internal static bool SupportsShortcut(InputAction action, int index) =>
    action != null && index >= 0 &&
    SupportsBinding(action.enabled, action.interactions, action.bindings[index]);

  /// <summary>
  /// An enabled action accepts any binding with a path. A disabled one is only polled as a raw
  /// button, so interactions and composite parts are rejected.
  /// </summary>
  internal static bool SupportsBinding(bool enabled, string interactions, InputBinding binding) =>
    !string.IsNullOrEmpty(binding.effectivePath) && (enabled ||
      (string.IsNullOrEmpty(interactions) && string.IsNullOrEmpty(binding.effectiveInteractions) &&
        !binding.isComposite && !binding.isPartOfComposite));

  /// <summary>
  /// Presses are ignored once the offer is hidden or its source is destroyed.
  /// </summary>
  void Activate()
  {
    if (owner != null && HasVisibleOffer && target.Source != null) owner.Activate(target);
  }
}
