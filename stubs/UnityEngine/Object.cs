// Stand-in for UnityEngine's object model: Object, GameObject, Component, Behaviour, MonoBehaviour, Transform, RectTransform.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;

namespace UnityEngine;

[AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class RequireComponent : Attribute
{
    public Type m_Type0;
    public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
}

public class Object
{
    static int lastId;
    readonly int id = ++lastId;
    internal string nm = "";
    internal int state; // 0 alive, 1 being destroyed, 2 destroyed
    public Object() { Engine.objects.Add(this); }

    internal void Alive()
    {
        if (state == 2) throw new MissingReferenceException($"The object of type '{GetType().Name}' has been destroyed but you are still trying to access it.");
    }
    static bool IsNull(Object o) => o is null || o.state == 2;
    public virtual string name { get { Alive(); return nm; } set { Alive(); nm = value; } }
    public int GetInstanceID() => id;
    public override int GetHashCode() => id;
    public override bool Equals(object other) => (other == null || other is Object) && this == (Object)other;
    public static bool operator ==(Object x, Object y) => IsNull(x) ? IsNull(y) : !IsNull(y) && ReferenceEquals(x, y);
    public static bool operator !=(Object x, Object y) => !(x == y);
    public static implicit operator bool(Object exists) => !IsNull(exists);
    public override string ToString() => IsNull(this) ? "null" : $"{name} ({GetType().FullName})";

    public static void Destroy(Object obj) => Destroy(obj, 0f);
    public static void Destroy(Object obj, float t) => Engine.DestroyLater(obj, t);
    public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);
    public static void DontDestroyOnLoad(Object target) => Engine.KeepOnLoad(target);

    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Engine.Clone(original, parent);

    public static Object[] FindObjectsOfType(Type type) => Engine.Find(type, false).ToArray();
    public static T[] FindObjectsOfType<T>() where T : Object => Engine.Find(typeof(T), false).Cast<T>().ToArray();
    public static Object FindObjectOfType(Type type) => Engine.Find(type, false).FirstOrDefault();
}

public sealed class GameObject : Object
{
    internal readonly List<Component> comps = new List<Component>();
    internal bool active = true;
    internal Scene sc;

    public GameObject(string name) : this(name, false, Engine.active) { }
    public GameObject(string name, params Type[] components) : this(name, components.Any(t => typeof(RectTransform).IsAssignableFrom(t)), Engine.active)
    {
        foreach (var t in components) AddComponent(t);
    }
    internal GameObject(string name, bool rect, Scene scene)
    {
        nm = name; sc = scene;
        Transform tr = rect ? new RectTransform() : new Transform();
        tr.go = this; comps.Add(tr);
    }

    internal Transform tf => (Transform)comps[0];
    public Transform transform { get { Alive(); return tf; } }
    public bool activeSelf => active;
    public bool activeInHierarchy { get { for (var t = tf; t is not null; t = t.par) if (!t.go.active || t.go.state == 2) return false; return true; } }
    public Scene scene { get { Alive(); return sc; } }

    public void SetActive(bool value)
    {
        Alive();
        if (active == value) return;
        active = value;
        Engine.Sync(this);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type componentType) { Alive(); return Engine.Add(this, componentType); }

    public T GetComponent<T>() { foreach (var c in transform.go.comps) if (c is T t) return t; return default; }
    public Component GetComponent(Type type) => transform.go.comps.FirstOrDefault(type.IsInstanceOfType);
    public T[] GetComponents<T>() => transform.go.comps.OfType<T>().ToArray();
    public Component[] GetComponents(Type type) => transform.go.comps.Where(type.IsInstanceOfType).ToArray();
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    public Component GetComponentInChildren(Type type, bool includeInactive = false) => GetComponentsInChildren(type, includeInactive).FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g.comps.OfType<T>()).ToArray();
    public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g.comps.Where(type.IsInstanceOfType)).ToArray();
    public T GetComponentInParent<T>(bool includeInactive = false) => Up(includeInactive).SelectMany(g => g.comps.OfType<T>()).FirstOrDefault();
    public Component GetComponentInParent(Type type, bool includeInactive = false) => Up(includeInactive).SelectMany(g => g.comps.Where(type.IsInstanceOfType)).FirstOrDefault();


    internal List<GameObject> Tree(bool inc, List<GameObject> l = null)
    {
        Alive();
        l ??= new List<GameObject>();
        if (inc || activeInHierarchy) { l.Add(this); foreach (var k in tf.kids) k.go.Tree(inc, l); }
        return l;
    }
    IEnumerable<GameObject> Up(bool inc)
    {
        Alive();
        for (var t = tf; t is not null; t = t.par) if (inc || t.go.activeInHierarchy) yield return t.go;
    }

    public static GameObject Find(string name)
    {
        bool rooted = name.StartsWith("/");
        var segs = name.Trim('/').Split('/');
        foreach (var o in Engine.objects)
            if (o is GameObject g && g.state == 0 && g.nm == segs[^1] && g.activeInHierarchy)
            {
                var t = g.tf;
                int i = segs.Length - 2;
                for (; i >= 0 && t.par is not null && t.par.go.nm == segs[i]; i--) t = t.par;
                if (i < 0 && (!rooted || t.par is null)) return g;
            }
        return null;
    }
}

public class Component : Object
{
    internal GameObject go;
    public GameObject gameObject { get { Alive(); return go; } }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public Component GetComponent(Type type) => gameObject.GetComponent(type);
    public T[] GetComponents<T>() => gameObject.GetComponents<T>();
    public Component[] GetComponents(Type type) => gameObject.GetComponents(type);
    public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
    public Component GetComponentInChildren(Type t, bool includeInactive = false) => gameObject.GetComponentInChildren(t, includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    public Component[] GetComponentsInChildren(Type t, bool includeInactive = false) => gameObject.GetComponentsInChildren(t, includeInactive);
    public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
    public Component GetComponentInParent(Type t, bool includeInactive = false) => gameObject.GetComponentInParent(t, includeInactive);
}

public class Behaviour : Component
{
    internal bool on_ = true;
    public bool enabled
    {
        get => on_;
        set { if (on_ == value) return; on_ = value; if (this is MonoBehaviour m) Engine.Refresh(m); }
    }
    public bool isActiveAndEnabled => on_ && state != 2 && go is not null && go.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
    internal bool awoken, started, live;
    internal readonly List<Coroutine> routines = new List<Coroutine>();
    public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartRoutine(this, routine);
    public void StopAllCoroutines() { foreach (var c in routines) c.done = true; }
}

public class Transform : Component
{
    internal Transform par;
    internal readonly List<Transform> kids = new List<Transform>();
    internal Vector3 lp, ls = Vector3.one;

    public Transform parent { get { Alive(); return par; } set => SetParent(value, true); }
    public Transform root { get { var t = this; while (t.par is not null) t = t.par; return t; } }
    public int childCount => kids.Count;
    public Transform GetChild(int index) => kids[index];
    /// <summary>
    /// World position here is the parent's world position plus the local offset, so a parent's
    /// scale is not applied, unlike Unity, where the local position is transformed by the parent's
    /// scale and rotation.
    /// </summary>
    public Vector3 position
    {
        get { Alive(); return par is null ? lp : par.position + lp; }
        set { Alive(); lp = par is null ? value : value - par.position; }
    }
    public Vector3 localScale { get { Alive(); return ls; } set { Alive(); ls = value; } }
    public Vector3 lossyScale => par is null ? localScale : Vector3.Scale(par.lossyScale, localScale);

    public void SetParent(Transform p) => SetParent(p, true);
    public void SetParent(Transform parent, bool worldPositionStays) { Alive(); Engine.Reparent(this, parent, worldPositionStays); }
    public Transform Find(string n)
    {
        var t = this;
        foreach (var s in n.Split('/')) if ((t = t.kids.FirstOrDefault(k => k.go.nm == s)) is null) return null;
        return t;
    }
    public bool IsChildOf(Transform parent)
    {
        for (var t = this; t is not null; t = t.par) if (ReferenceEquals(t, parent)) return true;
        return false;
    }
    /// <summary>
    /// A transform with no parent gives 0 here, and SetSiblingIndex below leaves it where it is,
    /// unlike Unity, where root objects keep an order among the scene's roots that can be read and
    /// changed.
    /// </summary>
    public int GetSiblingIndex() => par is null ? 0 : par.kids.FindIndex(k => ReferenceEquals(k, this));
    public void SetSiblingIndex(int index)
    {
        if (par is null) return;
        par.kids.RemoveAt(GetSiblingIndex());
        par.kids.Insert(Math.Clamp(index, 0, par.kids.Count), this);
    }
}

public sealed class RectTransform : Transform
{
    /// <summary>
    /// These values are not tied to the Transform position: setting anchoredPosition or sizeDelta
    /// moves nothing in this stub, unlike Unity, where anchoredPosition sets the local position
    /// relative to the anchors.
    /// </summary>
    Vector2 min = new Vector2(0.5f, 0.5f), max = new Vector2(0.5f, 0.5f), piv = new Vector2(0.5f, 0.5f), size = new Vector2(100, 100), pos;
    public Vector2 anchorMin { get => min; set => min = value; }
    public Vector2 anchorMax { get => max; set => max = value; }
    public Vector2 pivot { get => piv; set => piv = value; }
    public Vector2 sizeDelta { get => size; set => size = value; }
    public Vector2 anchoredPosition { get => pos; set => pos = value; }
    public Vector2 offsetMin
    {
        get => pos - Vector2.Scale(size, piv);
        set { var d = value - offsetMin; size -= d; pos += Vector2.Scale(d, Vector2.one - piv); }
    }
    public Vector2 offsetMax
    {
        get => pos + Vector2.Scale(size, Vector2.one - piv);
        set { var d = value - offsetMax; size += d; pos += Vector2.Scale(d, piv); }
    }
}

public class MissingReferenceException : SystemException
{
    public MissingReferenceException(string message) : base(message) { }
}
