// Stand-in for Unity's UI packages (plain C#, nothing is drawn): UnityEngine.Events, UnityEngine.UI graphics,
// selectables and layout, UnityEngine.EventSystems, TextMeshPro text with a fixed-width measure, and Localization.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public abstract class UnityEventBase { }

    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> calls = new();
        public void AddListener(UnityAction call) => calls.Add(call);
        public void RemoveAllListeners() => calls.Clear();
        public void Invoke() { foreach (var call in calls.ToList()) call(); }
    }
}

namespace UnityEngine.UI
{
    public class VertexHelper
    {
        readonly List<(Vector3 position, Color32 color, Vector2 uv)> vertices = new();
        readonly List<int> indices = new();
        public int currentVertCount => vertices.Count;
        public int currentIndexCount => indices.Count;
        public void Clear() { vertices.Clear(); indices.Clear(); }
        public void AddVert(Vector3 position, Color32 color, Vector2 uv0) => vertices.Add((position, color, uv0));
        public void AddTriangle(int idx0, int idx1, int idx2) => indices.AddRange(new[] { idx0, idx1, idx2 });
    }

    public abstract class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
        /// <summary>The mesh built by the last rebuild, for hosts that inspect what would be drawn.</summary>
        public VertexHelper mesh { get; } = new();

        /// <summary>Rebuilds the mesh at once (Unity does it before the next render).</summary>
        public void SetVerticesDirty() { mesh.Clear(); OnPopulateMesh(mesh); }
        public Rect GetPixelAdjustedRect() => rectTransform.rect;
        protected virtual void OnPopulateMesh(VertexHelper vh) => vh.Clear();
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1;
        public bool preserveAspect { get; set; }
    }

    public class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        /// <summary>One line per text line at 1.2 times the font size.</summary>
        public float preferredHeight => (text.Split('\n').Length) * fontSize * 1.2f;
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor;
    }

    public struct SpriteState
    {
        public Sprite highlightedSprite { get; set; }
        public Sprite pressedSprite { get; set; }
        public Sprite selectedSprite { get; set; }
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public Graphic targetGraphic { get; set; }
        public ColorBlock colors { get; set; }
        public SpriteState spriteState { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;
        public bool interactable { get; set; } = true;
        /// <summary>
        /// Unity's IsInteractable also returns false when a parent CanvasGroup blocks interaction;
        /// this stub reads only the interactable flag, so CanvasGroups never stop a Press here.
        /// </summary>
        public bool IsInteractable() => interactable;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new();

        /// <summary>A click as the pointer gives it: only a live, interactable button invokes onClick.</summary>
        public void Press() { if (isActiveAndEnabled && IsInteractable()) onClick.Invoke(); }
    }

    public class LayoutElement : MonoBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minHeight { get; set; } = -1;
        public float preferredWidth { get; set; } = -1;
        public float preferredHeight { get; set; } = -1;
        public float flexibleWidth { get; set; } = -1;
    }

    public class HorizontalLayoutGroup : MonoBehaviour
    {
        public TextAnchor childAlignment { get; set; }
        public float spacing { get; set; }
        public RectOffset padding { get; set; } = new();
        public bool childControlWidth { get; set; }
        public bool childControlHeight { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
    }

    public static class LayoutUtility
    {
        /// <summary>A LayoutElement's width where set, else a text's, else a row group's children plus padding and spacing, else 0.</summary>
        public static float GetPreferredWidth(RectTransform rect)
        {
            if (rect.GetComponent<LayoutElement>() is { preferredWidth: >= 0 } element) return element.preferredWidth;
            if (rect.GetComponent<TMPro.TMP_Text>() is { } text) return text.preferredWidth;
            if (rect.GetComponent<HorizontalLayoutGroup>() is not { } group) return 0;
            var children = rect.Cast<Transform>().Where(c => c.gameObject.activeSelf && c.GetComponent<LayoutElement>() is not { ignoreLayout: true }).ToList();
            return group.padding.horizontal + children.Sum(c => GetPreferredWidth((RectTransform)c)) + group.spacing * System.Math.Max(0, children.Count - 1);
        }
    }

    public static class LayoutRebuilder
    {
        /// <summary>Lays out row groups at once: each controlled child takes its preferred width, left to right.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            foreach (var rect in layoutRoot.GetComponentsInChildren<RectTransform>(true))
            {
                if (rect.GetComponent<HorizontalLayoutGroup>() is not { childControlWidth: true } group) continue;
                float x = group.padding.left;
                foreach (RectTransform child in rect)
                {
                    if (!child.gameObject.activeSelf || child.GetComponent<LayoutElement>() is { ignoreLayout: true }) continue;
                    float width = LayoutUtility.GetPreferredWidth(child);
                    // Unity's HorizontalLayoutGroup also applies childAlignment, flexible widths,
                    // childForceExpandWidth and childControlHeight; this stub ignores them, pins
                    // each child to the middle-left and sets only its width and x.
                    child.anchorMin = child.anchorMax = new Vector2(0, .5f);
                    child.sizeDelta = new Vector2(width, child.sizeDelta.y);
                    child.anchoredPosition = new Vector2(x + width * child.pivot.x, 0);
                    x += width + group.spacing;
                }
            }
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData { }
    public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler { void OnPointerExit(PointerEventData eventData); }

    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }

        void Awake() { if (current == null) current = this; }
        void OnDestroy() { if (current == this) current = null; }

        /// <summary>
        /// Unity also sends deselect and select events to the old and new objects; this stub only
        /// stores the object.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;

        /// <summary>Moves the pointer onto target (or off everything with null): exit, then enter, handlers up the parents.</summary>
        public void MovePointer(GameObject from, GameObject to)
        {
            var data = new PointerEventData();
            // Unity skips exit and enter on ancestors shared by both objects; this stub sends both
            // events to every handler on each chain, shared parents included.
            if (from != null) foreach (var h in from.GetComponentsInParentAll<IPointerExitHandler>()) h.OnPointerExit(data);
            if (to != null) foreach (var h in to.GetComponentsInParentAll<IPointerEnterHandler>()) h.OnPointerEnter(data);
        }
    }

    static class ParentSearch
    {
        internal static IEnumerable<T> GetComponentsInParentAll<T>(this GameObject go)
        {
            for (var t = go.transform; t != null; t = t.parent)
                foreach (var c in t.gameObject.GetComponents<T>()) yield return c;
        }
    }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextOverflowModes { Overflow, Ellipsis }
    public enum TextAlignmentOptions { Left, Center, Right }

    public abstract class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36;
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public TextAlignmentOptions alignment { get; set; }

        /// <summary>A fixed-width measure: each character is half the font size wide, each line 1.2 times its height.</summary>
        public Vector2 GetPreferredValues(string text) =>
            new(text.Split('\n').Max(l => l.Length) * fontSize * .5f, text.Split('\n').Length * fontSize * 1.2f);
        public float preferredWidth => GetPreferredValues(text).x;
    }

    public class TextMeshProUGUI : TMP_Text { }
}

namespace UnityEngine.Localization
{
    /// <summary>A table entry; this stand-in resolves it to the text it was made with.</summary>
    public class LocalizedString
    {
        readonly string localized;
        public LocalizedString(string table, string entry, string localized)
        {
            TableReference = table;
            TableEntryReference = entry;
            this.localized = localized;
        }

        public string TableReference { get; }
        public string TableEntryReference { get; }
        public bool IsEmpty => string.IsNullOrEmpty(TableEntryReference);
        public string GetLocalizedString() => localized;
    }
}
