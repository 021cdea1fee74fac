// Stand-in for Unity's UnityEngine core (plain C#, no engine): Object, GameObject, Component, Behaviour, MonoBehaviour and their lifecycle messages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine;

public class Object
{
    static int lastId;
    int id = ++lastId;
    string objectName = "";
    internal bool destroyed, dying;

    public string name { get => GetName(); set => SetName(value); }
    private protected virtual string GetName() => objectName;
    private protected virtual void SetName(string value) => objectName = value;

    static bool Gone(Object o) => o is null || o.destroyed;
    public static bool operator ==(Object a, Object b) => Gone(a) ? Gone(b) : !Gone(b) && ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => !Gone(o);
    public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
    public override int GetHashCode() => id;
    public override string ToString() => name + " (" + GetType().FullName + ")";

    /// <summary>Takes effect at the end of the current (or next) Host.RunFrame.</summary>
    public static void Destroy(Object obj) { if (!Gone(obj)) Host.QueueDestroy(obj); }
    internal virtual void DestroyNow() => destroyed = true;

    public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
    public static Object[] FindObjectsOfType(Type type)
    {
        var found = new List<Object>();
        foreach (var go in Host.objects)
        {
            if (go.asset || !go.activeInHierarchy) continue;
            if (type.IsInstanceOfType(go)) found.Add(go);
            found.AddRange(go.components.Where(type.IsInstanceOfType));
        }
        return found.ToArray();
    }

    public static T Instantiate<T>(T original) where T : Object => Clone(original, null, false);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, true);

    static T Clone<T>(T original, Transform parent, bool underParent) where T : Object
    {
        if (Gone(original)) throw new ArgumentException("The Object you want to instantiate is null.");
        var source = original as GameObject ?? (original as Component)?.gameObject
            ?? throw new ArgumentException("Only GameObjects and Components can be instantiated.");
        var map = new Dictionary<Object, Object>();
        var root = CloneTree(source, map);
        root.name = source.name + "(Clone)";
        foreach (var (from, to) in map)
            if (from is Component c && c is not Transform) CopyFields(c, (Component)to, map);
        if (underParent) root.transform.SetParent(parent, false);
        else root.transform.position = source.transform.position;
        root.transform.SyncSizes();
        root.RefreshTree();
        return (T)map[original];
    }

    static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
    {
        var copy = new GameObject(source.name, source.transform is RectTransform) { activeSelf = source.activeSelf };
        map[source] = copy;
        map[source.transform] = copy.transform;
        copy.transform.CopyFrom(source.transform);
        foreach (var c in source.components.Where(c => c is not Transform))
        {
            var made = (Component)Activator.CreateInstance(c.GetType(), true);
            made.go = copy;
            copy.components.Add(made);
            map[c] = made;
        }
        foreach (var child in source.transform.children)
            CloneTree(child.gameObject, map).transform.Attach(copy.transform);
        return copy;
    }

    static readonly Type[] bookkeeping = { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour) };

    static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
    {
        if (from is Behaviour b) ((Behaviour)to).enabledSelf = b.enabledSelf;
        // Every instance field from the most derived type down to MonoBehaviour is copied, public
        // or private, and List and Dictionary contents go with it. Unity's Instantiate carries
        // over only serialized fields, so private unserialized fields and Dictionaries of a Unity
        // clone do not get the original's values.
        for (var t = from.GetType(); !bookkeeping.Contains(t); t = t.BaseType)
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                f.SetValue(to, CopyValue(f.GetValue(from), map));
    }

    static object CopyValue(object value, Dictionary<Object, Object> map)
    {
        switch (value)
        {
            case Object o: return map.TryGetValue(o, out var clone) ? clone : o;
            // The clone's event is a fresh, empty instance, so every listener is lost. Unity's
            // clone keeps the persistent listeners set in the Inspector and drops only those added
            // at runtime.
            case UnityEventBase e: return Activator.CreateInstance(e.GetType(), true); // runtime listeners are not cloned
            case Array a:
                var array = (Array)a.Clone();
                for (int i = 0; i < a.Length; i++) array.SetValue(CopyValue(a.GetValue(i), map), i);
                return array;
            case IDictionary d when d.GetType().IsGenericType && d.GetType().GetGenericTypeDefinition() == typeof(Dictionary<,>):
                var dictionary = (IDictionary)Activator.CreateInstance(d.GetType());
                foreach (DictionaryEntry entry in d) dictionary[entry.Key] = CopyValue(entry.Value, map);
                return dictionary;
            case IList l when l.GetType().IsGenericType && l.GetType().GetGenericTypeDefinition() == typeof(List<>):
                var list = (IList)Activator.CreateInstance(l.GetType());
                foreach (var item in l) list.Add(CopyValue(item, map));
                return list;
            default: return value;
        }
    }
}

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new();
    internal bool asset;

    public GameObject() : this("New Game Object") { }
    public GameObject(string name) : this(name, Type.EmptyTypes) { }
    public GameObject(string name, params Type[] components) : this(name, components.Contains(typeof(RectTransform)))
    {
        foreach (var type in components)
            if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
    }

    internal GameObject(string name, bool rect)
    {
        this.name = name;
        transform = rect ? new RectTransform() : new Transform();
        transform.go = this;
        components.Add(transform);
        Host.objects.Add(this);
    }

    public Transform transform { get; }
    public GameObject gameObject => this;
    public SceneManagement.Scene scene => new(!asset);
    public bool activeSelf { get; internal set; } = true;
    public bool activeInHierarchy => activeSelf && (transform.parent is not { } p || p.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        if (activeSelf == value) return;
        activeSelf = value;
        RefreshTree();
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type componentType)
    {
        if (!typeof(Component).IsAssignableFrom(componentType) || typeof(Transform).IsAssignableFrom(componentType))
            throw new ArgumentException("Cannot add " + componentType + " as a component.");
        var c = (Component)Activator.CreateInstance(componentType, true);
        c.go = this;
        components.Add(c);
        c.Refresh();
        return c;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
    public T[] GetComponents<T>() => components.OfType<T>().ToArray();
    /// <summary>
    /// Subtree lists the hierarchy level by level, so the first match here is the shallowest one.
    /// Unity searches depth first, so a deeper child under an earlier sibling can be returned there
    /// instead.
    /// </summary>
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
        Subtree().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
    public T GetComponentInParent<T>(bool includeInactive = false)
    {
        for (var t = transform; t is not null; t = t.parent)
            if ((includeInactive || t.gameObject.activeInHierarchy) && t.gameObject.GetComponent<T>() is { } found) return found;
        return default;
    }

    /// <summary>This object and all descendants, parents before children.</summary>
    internal List<GameObject> Subtree()
    {
        var list = new List<GameObject> { this };
        for (int i = 0; i < list.Count; i++) list.AddRange(list[i].transform.children.Select(c => c.gameObject));
        return list;
    }

    /// <summary>Brings Awake/OnEnable/OnDisable of this subtree in line with the active and enabled state.</summary>
    internal void RefreshTree()
    {
        foreach (var go in Subtree())
            foreach (var c in go.components.ToArray()) c.Refresh();
    }

    internal override void DestroyNow()
    {
        var tree = Subtree();
        var all = tree.SelectMany(g => g.components).ToArray();
        foreach (Object o in tree.Concat<Object>(all)) o.dying = true;
        foreach (var c in all)
            if (c is Behaviour { live: true } b) { b.live = false; b.Send("OnDisable"); }
        foreach (var c in all)
            if (c.awoken) c.Send("OnDestroy");
        transform.parent?.children.Remove(transform);
        transform.parentTransform = null;
        foreach (var go in tree)
        {
            go.destroyed = true;
            foreach (var c in go.components) c.destroyed = true;
            Host.objects.Remove(go);
        }
    }
}

public class Component : Object
{
    internal GameObject go;
    internal bool awoken, started;

    public GameObject gameObject => go;
    public Transform transform => go.transform;
    private protected override string GetName() => go.name;
    private protected override void SetName(string value) => go.name = value;

    public T GetComponent<T>() => go.GetComponent<T>();
    public Component GetComponent(Type type) => go.GetComponent(type);
    public T[] GetComponents<T>() => go.GetComponents<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);

    internal virtual void Refresh()
    {
        if (destroyed || dying || awoken || !go.activeInHierarchy) return;
        awoken = true;
        Send("Awake");
    }

    internal override void DestroyNow()
    {
        if (this is Transform) { Debug.LogError("Destroying the Transform component is not permitted; destroy the GameObject."); return; }
        dying = true;
        if (this is Behaviour { live: true } b) { b.live = false; Send("OnDisable"); }
        if (awoken) Send("OnDestroy");
        go.components.Remove(this);
        destroyed = true;
    }

    static readonly Dictionary<(Type, string), MethodInfo> messages = new();

    /// <summary>Calls a parameterless instance method by name, the most derived declaration first; exceptions propagate.</summary>
    internal void Send(string message)
    {
        var type = GetType();
        if (!messages.TryGetValue((type, message), out var method))
        {
            for (var t = type; method == null && t != typeof(Object); t = t.BaseType)
                method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            messages[(type, message)] = method;
        }
        // Unity catches an exception thrown by a message such as Awake or OnEnable, logs it, and
        // lets the calling Instantiate, SetActive or Destroy carry on. Here the exception reaches
        // that caller.
        method?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
    }
}

public class Behaviour : Component
{
    internal bool enabledSelf = true, live;

    public bool enabled
    {
        get => enabledSelf;
        set { if (enabledSelf != value) { enabledSelf = value; Refresh(); } }
    }

    public bool isActiveAndEnabled => enabledSelf && go.activeInHierarchy;

    internal override void Refresh()
    {
        base.Refresh();
        bool want = awoken && !dying && isActiveAndEnabled;
        if (want == live) return;
        live = want;
        Send(want ? "OnEnable" : "OnDisable");
    }
}

/// <summary>
/// Adds nothing to Behaviour, so coroutines, Invoke and the other members of Unity's MonoBehaviour
/// are not available in this stub.
/// </summary>
public class MonoBehaviour : Behaviour { }
