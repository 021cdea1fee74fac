// Stand-in for Unity's UnityEngine hierarchy and UI layout space (plain C#, no rotation or scale): Transform, RectTransform, Canvas, CanvasGroup.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

/// <summary>
/// Keeps a parent-child tree of transforms where a world position is the sum of local positions up
/// the parent chain. A rect transform derives its local position and rect from its anchors, pivot
/// and the parent's rect, and a size change sends OnRectTransformDimensionsChange down the tree.
/// Unlike Unity, there is no rotation or scale, so position, InverseTransformPoint, rect and
/// GetWorldCorners are pure translations.
/// </summary>
public class Transform : Component, IEnumerable
{
    internal Transform parentTransform;
    internal readonly List<Transform> children = new();
    Vector3 local;

    internal Transform() { }

    public Transform parent { get => parentTransform; set => SetParent(value); }
    public int childCount => children.Count;
    public Transform GetChild(int index) => children[index];
    public IEnumerator GetEnumerator() { for (int i = 0; i < children.Count; i++) yield return children[i]; }

    public void SetParent(Transform parent, bool worldPositionStays = true)
    {
        if (ReferenceEquals(parent, parentTransform)) return;
        if (parent is not null && parent.IsChildOf(this)) { Debug.LogError("Cannot parent " + name + " under its own descendant."); return; }
        var world = position;
        Attach(parent);
        if (worldPositionStays) position = world;
        gameObject.RefreshTree();
        DimensionsMayHaveChanged();
    }

    /// <summary>Moves this transform under parent as its last child without any messages.</summary>
    internal void Attach(Transform parent)
    {
        parentTransform?.children.Remove(this);
        parentTransform = parent;
        parent?.children.Add(this);
    }

    public Transform Find(string n)
    {
        var current = this;
        foreach (var part in n.Split('/'))
            if ((current = current.children.FirstOrDefault(c => c.name == part)) is null) return null;
        return current;
    }

    /// <summary>
    /// A transform with no parent reports index 0 here, and SetSiblingIndex leaves it as it is,
    /// whereas Unity orders root objects within their scene.
    /// </summary>
    public int GetSiblingIndex() => parentTransform?.children.IndexOf(this) ?? 0;
    public void SetSiblingIndex(int index)
    {
        if (parentTransform is not { } p) return;
        p.children.Remove(this);
        p.children.Insert(Math.Clamp(index, 0, p.children.Count), this);
    }

    public bool IsChildOf(Transform parent)
    {
        for (var t = this; t is not null; t = t.parentTransform)
            if (ReferenceEquals(t, parent)) return true;
        return false;
    }

    public Vector3 localPosition { get => Local; set => Local = value; }
    internal virtual Vector3 Local { get => local; set => local = value; }
    public Vector3 position
    {
        get => parentTransform is { } p ? p.position + localPosition : localPosition;
        set => localPosition = parentTransform is { } p ? value - p.position : value;
    }
    public Vector3 InverseTransformPoint(Vector3 position) => position - this.position;

    internal virtual void CopyFrom(Transform source) => local = source.local;
    internal virtual void DimensionsMayHaveChanged() { }
    internal void SyncSizes()
    {
        if (this is RectTransform r) r.lastSize = r.rect.size;
        foreach (var child in children) child.SyncSizes();
    }
}

public sealed class RectTransform : Transform
{
    public enum Axis { Horizontal, Vertical }

    Vector2 min = new(.5f, .5f), max = new(.5f, .5f), pivotPoint = new(.5f, .5f), anchored, size = new(100, 100);
    float z;
    internal Vector2 lastSize = new(100, 100);

    internal RectTransform() { }

    public Vector2 anchorMin { get => min; set { min = value; DimensionsMayHaveChanged(); } }
    public Vector2 anchorMax { get => max; set { max = value; DimensionsMayHaveChanged(); } }
    public Vector2 pivot { get => pivotPoint; set => pivotPoint = value; }
    public Vector2 anchoredPosition { get => anchored; set => anchored = value; }
    public Vector2 sizeDelta { get => size; set { size = value; DimensionsMayHaveChanged(); } }

    /// <summary>Lower-left corner relative to the lower-left anchor.</summary>
    public Vector2 offsetMin
    {
        get => new(anchored.x - size.x * pivotPoint.x, anchored.y - size.y * pivotPoint.y);
        set { var top = offsetMax; SetOffsets(value, top); }
    }

    /// <summary>Upper-right corner relative to the upper-right anchor.</summary>
    public Vector2 offsetMax
    {
        get => new(anchored.x + size.x * (1 - pivotPoint.x), anchored.y + size.y * (1 - pivotPoint.y));
        set { var bottom = offsetMin; SetOffsets(bottom, value); }
    }

    void SetOffsets(Vector2 lower, Vector2 upper)
    {
        size = upper - lower;
        anchored = new(lower.x + size.x * pivotPoint.x, lower.y + size.y * pivotPoint.y);
        DimensionsMayHaveChanged();
    }

    Vector2 ParentSize => parentTransform is RectTransform p ? p.rect.size : Vector2.zero;

    public Rect rect
    {
        get
        {
            var parentSize = ParentSize;
            float w = parentSize.x * (max.x - min.x) + size.x, h = parentSize.y * (max.y - min.y) + size.y;
            return new Rect(-pivotPoint.x * w, -pivotPoint.y * h, w, h);
        }
    }

    public void SetSizeWithCurrentAnchors(Axis axis, float size)
    {
        var parentSize = ParentSize;
        sizeDelta = axis == Axis.Horizontal
            ? new(size - parentSize.x * (max.x - min.x), this.size.y)
            : new(this.size.x, size - parentSize.y * (max.y - min.y));
    }

    /// <summary>The anchor reference point in the parent's local space: the parent rect lerped by lerp(anchorMin, anchorMax, pivot).</summary>
    Vector2 AnchorReference()
    {
        if (parentTransform is not RectTransform p) return Vector2.zero;
        var r = p.rect;
        return new(r.xMin + r.width * (min.x + (max.x - min.x) * pivotPoint.x),
            r.yMin + r.height * (min.y + (max.y - min.y) * pivotPoint.y));
    }

    internal override Vector3 Local
    {
        get { var a = AnchorReference(); return new(a.x + anchored.x, a.y + anchored.y, z); }
        set { var a = AnchorReference(); anchored = new(value.x - a.x, value.y - a.y); z = value.z; }
    }

    /// <summary>Corners 0 bottom-left, 1 top-left, 2 top-right, 3 bottom-right, in world space.</summary>
    public void GetWorldCorners(Vector3[] fourCornersArray)
    {
        if (fourCornersArray == null || fourCornersArray.Length < 4) throw new ArgumentException("Needs an array of at least 4 corners.");
        var r = rect;
        var p = position;
        fourCornersArray[0] = p + new Vector3(r.xMin, r.yMin);
        fourCornersArray[1] = p + new Vector3(r.xMin, r.yMax);
        fourCornersArray[2] = p + new Vector3(r.xMax, r.yMax);
        fourCornersArray[3] = p + new Vector3(r.xMax, r.yMin);
    }

    internal override void CopyFrom(Transform source)
    {
        var s = (RectTransform)source;
        (min, max, pivotPoint, anchored, size, z) = (s.min, s.max, s.pivotPoint, s.anchored, s.size, s.z);
    }

    /// <summary>Sends OnRectTransformDimensionsChange when the rect size changed, then checks the children.</summary>
    internal override void DimensionsMayHaveChanged()
    {
        var now = rect.size;
        if (now.Equals(lastSize)) return;
        lastSize = now;
        foreach (var c in gameObject.components.ToArray())
            if (c.awoken && !c.dying && gameObject.activeInHierarchy) c.Send("OnRectTransformDimensionsChange");
        foreach (var child in children.ToArray()) child.DimensionsMayHaveChanged();
    }
}

public sealed class Canvas : Behaviour
{
    /// <summary>The topmost Canvas among this object and its parents.</summary>
    public Canvas rootCanvas
    {
        get
        {
            var top = this;
            for (var t = transform.parent; t is not null; t = t.parent)
                if (t.GetComponent<Canvas>() is { } c) top = c;
            return top;
        }
    }
}

public sealed class CanvasGroup : Behaviour
{
    public float alpha { get; set; } = 1;
    public bool interactable { get; set; } = true;
    public bool blocksRaycasts { get; set; } = true;
}
