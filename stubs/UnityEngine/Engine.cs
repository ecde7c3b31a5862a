// Stand-in for the Unity player loop: frames, messages, coroutines, destruction, cloning and scenes, driven by UnityEngine.StandIn.Engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine.StandIn;

public static class Engine
{
    internal static readonly List<Object> objects = new List<Object>();
    internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
    internal static readonly List<Coroutine> routines = new List<Coroutine>();
    static readonly List<(Object o, double due)> pending = new List<(Object, double)>();
    internal static readonly HashSet<KeyCode> keys = new HashSet<KeyCode>(), nextKeys = new HashSet<KeyCode>();
    static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
    internal static double time, dt, unscaledTime, unscaledDt, fixedTime;
    internal static float timeScale, fixedDt;
    internal static int frameCount, width, height, sceneIds;
    internal static bool inFrame, inFixed;
    internal static Scene active, ddol = new Scene(-1, "DontDestroyOnLoad");

    static Engine()
    {
        timeScale = 1; fixedDt = 0.02f;
        width = 1920; height = 1080;
        active = new Scene(++sceneIds, "Init");
    }

    public static void Frame(float dt)
    {
        if (inFrame) throw new InvalidOperationException("Engine.Frame is already running");
        inFrame = true;
        try
        {
            frameCount++;
            keys.Clear(); keys.UnionWith(nextKeys); nextKeys.Clear();
            unscaledDt = dt; unscaledTime += dt;
            Engine.dt = dt * timeScale; time += Engine.dt;
            foreach (var b in behaviours.ToArray())
                if (b.live && !b.started && b.state == 0) { b.started = true; Send(b, "Start"); }
            // Unlike Unity, no maximum delta time caps how many fixed steps one long frame runs.
            while (fixedTime + fixedDt <= time + 1e-6)
            {
                fixedTime += fixedDt;
                inFixed = true; Phase("FixedUpdate"); inFixed = false;
            }
            Phase("Update");
            foreach (var c in routines.ToArray()) Tick(c);
            Phase("LateUpdate");
            for (int i = 0; i < pending.Count; i++)
                if (pending[i].due <= time + 1e-6) { var o = pending[i].o; pending.RemoveAt(i--); DestroyNow(o); }
            objects.RemoveAll(o => o.state == 2);
            behaviours.RemoveAll(o => o.state == 2);
            routines.RemoveAll(c => c.done);
            keys.Clear();
        }
        finally { inFrame = inFixed = false; }
    }

    public static void Run(float seconds, float dt = 0.02f)
    {
        for (double t = 0; t < seconds - 1e-6; t += dt) Frame(dt);
    }

    public static void PressKey(KeyCode key) => nextKeys.Add(key);
    public static void SetScreen(int w, int h) { width = w; height = h; }
    public static void RegisterScene(string name, Action build) => scenes[name] = build;

    // ---- messages ----
    const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    static readonly Dictionary<(Type, string), MethodInfo> msgs = new Dictionary<(Type, string), MethodInfo>();
    /// <summary>
    /// Only parameterless methods are matched, so messages Unity sends with an argument, such as
    /// collision callbacks taking a Collision2D, are never delivered.
    /// </summary>
    static MethodInfo Msg(Type t, string name)
    {
        if (msgs.TryGetValue((t, name), out var m)) return m;
        for (var b = t; b != null && b.Assembly != typeof(Object).Assembly && m == null; b = b.BaseType)
            m = b.GetMethods(All | BindingFlags.DeclaredOnly)
                .FirstOrDefault(x => x.Name == name && !x.IsAbstract && x.GetParameters().Length == 0);
        return msgs[(t, name)] = m;
    }
    internal static void Send(Object o, string name)
    {
        try { if (Msg(o.GetType(), name)?.Invoke(o, null) is IEnumerator e && name == "Start") ((MonoBehaviour)o).StartCoroutine(e); }
        catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
        catch (Exception ex) { Debug.LogException(ex); }
    }
    static void Phase(string name)
    {
        foreach (var b in behaviours.ToArray())
            if (b.state == 0 && b.started && b.live && b.isActiveAndEnabled) Send(b, name);
    }

    // ---- activation ----
    internal static Component Add(GameObject g, Type t)
    {
        if (typeof(RectTransform).IsAssignableFrom(t) || typeof(UnityEngine.EventSystems.UIBehaviour).IsAssignableFrom(t) || t == typeof(Canvas)) MakeRect(g);
        if (typeof(Transform).IsAssignableFrom(t)) return g.tf;
        foreach (RequireComponent r in t.GetCustomAttributes(typeof(RequireComponent), true))
            if (g.GetComponent(r.m_Type0) == null) Add(g, r.m_Type0);
        var c = (Component)Activator.CreateInstance(t, true);
        c.go = g; g.comps.Add(c);
        if (c is MonoBehaviour m) behaviours.Add(m);
        Sync(g);
        return c;
    }
    static void MakeRect(GameObject g)
    {
        var o = g.tf;
        if (o is RectTransform) return;
        var r = new RectTransform { go = g, par = o.par, lp = o.lp, ls = o.ls };
        r.kids.AddRange(o.kids);
        foreach (var k in r.kids) k.par = r;
        if (o.par is not null) o.par.kids[o.GetSiblingIndex()] = r;
        g.comps[0] = r; o.state = 2;
    }
    internal static void Sync(GameObject root)
    {
        foreach (var g in root.Tree(true))
        {
            bool act = g.state == 0 && g.activeInHierarchy;
            foreach (var c in g.comps.ToArray())
                if (c is MonoBehaviour m && m.state == 0)
                {
                    if (act && !m.awoken) { m.awoken = true; Send(m, "Awake"); }
                    Refresh(m);
                    if (!m.go.activeInHierarchy) m.StopAllCoroutines();
                }
        }
    }
    internal static void Refresh(MonoBehaviour m)
    {
        bool want = m.state != 2 && m.awoken && m.on_ && m.go.activeInHierarchy;
        if (want == m.live) return;
        m.live = want;
        Send(m, want ? "OnEnable" : "OnDisable");
    }
    static void SetScene(GameObject g, Scene s) { foreach (var x in g.Tree(true)) x.sc = s; }
    internal static void Reparent(Transform t, Transform p, bool stays)
    {
        if (p is not null && p.IsChildOf(t)) { Debug.LogError($"Cannot make '{t.go.nm}' a child of its own descendant"); return; }
        Vector3 wp = t.position, ws = t.lossyScale;
        if (t.par is not null) t.par.kids.RemoveAt(t.GetSiblingIndex());
        t.par = p;
        if (p is not null) { p.kids.Add(t); SetScene(t.go, p.go.sc); }
        if (stays)
        {
            t.lp = p is null ? wp : wp - p.position;
            var s = p is null ? Vector3.one : p.lossyScale;
            t.ls = new Vector3(s.x == 0 ? 0 : ws.x / s.x, s.y == 0 ? 0 : ws.y / s.y, s.z == 0 ? 0 : ws.z / s.z);
        }
        Sync(t.go);
    }
    internal static void KeepOnLoad(Object o)
    {
        var g = o as GameObject ?? (o as Component)?.go;
        if (g is null) return;
        if (g.tf.par is not null) { Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects."); return; }
        SetScene(g, ddol);
    }

    // ---- destruction ----
    internal static void DestroyLater(Object o, float t)
    {
        if (o is null || o.state != 0 || pending.Any(p => ReferenceEquals(p.o, o))) return;
        pending.Add((o, time + t));
    }
    internal static void DestroyNow(Object o)
    {
        if (o is null || o.state != 0) return;
        if (o is Transform tr && tr.go is not null) { Debug.LogError("Destroying the transform component is not permitted."); return; }
        if (o is GameObject g)
        {
            var all = g.Tree(true);
            foreach (var x in all) x.state = 1;
            var ms = all.SelectMany(x => x.comps.OfType<MonoBehaviour>()).ToList();
            foreach (var m in ms) if (m.live) { m.live = false; Send(m, "OnDisable"); }
            foreach (var m in ms) if (m.awoken) Send(m, "OnDestroy");
            if (g.tf.par is not null) { g.tf.par.kids.RemoveAt(g.tf.GetSiblingIndex()); g.tf.par = null; }
            foreach (var x in all) { foreach (var c in x.comps) Kill(c); Kill(x); }
        }
        else if (o is Component c)
        {
            c.state = 1;
            if (c is MonoBehaviour m) { if (m.live) { m.live = false; Send(m, "OnDisable"); } if (m.awoken) Send(m, "OnDestroy"); }
            c.go?.comps.Remove(c);
            Kill(c);
        }
        else Kill(o);
    }
    static void Kill(Object o)
    {
        o.state = 2;
        if (o is MonoBehaviour m) m.StopAllCoroutines();
    }

    // ---- finding ----
    internal static IEnumerable<Object> Find(Type t, bool all)
    {
        foreach (var o in objects.ToArray())
        {
            if (o.state != 0 || !t.IsInstanceOfType(o)) continue;
            var g = o as GameObject ?? (o as Component)?.go;
            if (all || g is null || g.activeInHierarchy) yield return o;
        }
    }

    // ---- coroutines ----
    internal static Coroutine StartRoutine(MonoBehaviour owner, IEnumerator routine)
    {
        if (routine == null) throw new NullReferenceException("routine is null");
        if (!owner.go.activeInHierarchy)
        {
            Debug.LogError($"Coroutine couldn't be started because the the game object '{owner.go.nm}' is inactive!");
            return null;
        }
        var c = new Coroutine { owner = owner };
        c.stack.Push(routine);
        owner.routines.Add(c); routines.Add(c);
        Step(c);
        return c;
    }
    static void Tick(Coroutine c)
    {
        if (c.done || c.frame == frameCount) return;
        if (c.owner.state == 2 || !c.owner.go.activeInHierarchy) { c.done = true; return; }
        if (c.wait != null) { if (!c.wait.done) return; c.wait = null; }
        Step(c);
    }
    static void Step(Coroutine c)
    {
        c.frame = frameCount;
        while (c.stack.Count > 0 && !c.done)
        {
            var e = c.stack.Peek();
            bool more;
            try { more = e.MoveNext(); }
            catch (Exception ex) { c.done = true; Debug.LogException(ex); break; }
            if (!more) { c.stack.Pop(); continue; }
            // Only a nested IEnumerator or a Coroutine is treated specially, and any other yielded
            // value, null included, resumes after the next Update, whereas Unity gives types such
            // as WaitForFixedUpdate and WaitForEndOfFrame their own timing.
            switch (e.Current)
            {
                case IEnumerator n: c.stack.Push(n); continue;
                case Coroutine k: c.wait = k; return;
                default: return;
            }
        }
        c.done = true;
        c.owner.routines.Remove(c);
        foreach (var r in routines.ToArray()) if (r.wait == c && !r.done) { r.wait = null; Step(r); }
    }

    // ---- cloning ----
    static readonly object Skip = new object();
    static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
    static readonly Type[] bases = { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform) };
    static FieldInfo[] Fields(Type t)
    {
        if (fieldCache.TryGetValue(t, out var f)) return f;
        var l = new List<FieldInfo>();
        for (var b = t; b != null && !bases.Contains(b); b = b.BaseType)
            l.AddRange(b.GetFields(All | BindingFlags.DeclaredOnly).Where(x =>
                !x.IsDefined(typeof(NonSerializedAttribute)) && !x.IsInitOnly && !typeof(Delegate).IsAssignableFrom(x.FieldType) &&
                (x.IsPublic || x.IsDefined(typeof(SerializeField)) || x.DeclaringType.Assembly == typeof(Object).Assembly)));
        return fieldCache[t] = l.ToArray();
    }
    static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth)
    {
        foreach (var f in Fields(src.GetType()))
        {
            var v = Copy(f.GetValue(src), map, depth);
            if (v != Skip) f.SetValue(dst, v);
        }
    }
    static object Copy(object v, Dictionary<Object, Object> map, int depth)
    {
        switch (v)
        {
            case null: return null;
            case Object o: return map.TryGetValue(o, out var m) ? m : o;
            case string _: case ValueType _: return v;
            // A UnityEvent field gets a fresh empty event, so its listeners are lost, whereas
            // Unity's Instantiate copies persistent listeners held in serialized data.
            case UnityEventBase _: return Activator.CreateInstance(v.GetType(), true);
            case Array a:
                var na = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) { var x = Copy(a.GetValue(i), map, depth + 1); na.SetValue(x == Skip ? a.GetValue(i) : x, i); }
                return na;
            case IList l when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                var nl = (IList)Activator.CreateInstance(v.GetType());
                foreach (var e in l) { var x = Copy(e, map, depth + 1); nl.Add(x == Skip ? e : x); }
                return nl;
        }
        var t = v.GetType();
        // Past nesting depth 7 the value is skipped, so a field keeps its constructed value and an
        // array or list element shares the source object, while Unity's serializer stops at 10
        // levels.
        if (depth > 7 || !t.IsDefined(typeof(SerializableAttribute), false) || t.FullName.StartsWith("System.")) return Skip;
        var n = t.GetConstructor(All, null, Type.EmptyTypes, null) != null
            ? Activator.CreateInstance(t, true) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);
        CopyFields(v, n, map, depth + 1);
        return n;
    }
    static GameObject CloneTree(GameObject s, Dictionary<Object, Object> map, Scene sc)
    {
        var g = new GameObject(s.nm, s.tf is RectTransform, sc) { active = s.active };
        map[s] = g; map[s.tf] = g.tf;
        g.tf.lp = s.tf.lp; g.tf.ls = s.tf.ls;
        foreach (var c in s.comps.Skip(1))
        {
            if (c.state == 2) continue;
            var n = (Component)Activator.CreateInstance(c.GetType(), true);
            n.go = g; g.comps.Add(n); map[c] = n;
            if (c is Behaviour b) ((Behaviour)n).on_ = b.on_;
            if (n is MonoBehaviour m) behaviours.Add(m);
        }
        foreach (var k in s.tf.kids)
        {
            var kt = CloneTree(k.go, map, sc).tf;
            kt.par = g.tf; g.tf.kids.Add(kt);
        }
        return g;
    }
    internal static Object Clone(Object src, Transform parent)
    {
        if (src == null) throw new ArgumentException("The Object you want to instantiate is null.");
        var sg = src as GameObject ?? ((Component)src).go;
        var map = new Dictionary<Object, Object>();
        var g = CloneTree(sg, map, parent is null ? active : parent.go.sc);
        foreach (var p in map) if (p.Key is Component && !(p.Key is Transform && !(p.Key is RectTransform))) CopyFields(p.Key, p.Value, map, 0);
        g.nm = sg.nm + "(Clone)";
        if (parent is not null) { g.tf.par = parent; parent.kids.Add(g.tf); }
        Sync(g);
        return map[src];
    }

    // ---- scenes ----
    internal static void LoadScene(string name)
    {
        if (!scenes.TryGetValue(name, out var build))
        {
            Debug.LogError($"Scene '{name}' couldn't be loaded because it has not been added to the build settings");
            return;
        }
        // Roots outside the DontDestroyOnLoad scene are destroyed and the new scene is built at
        // once inside this call, while Unity completes LoadScene on the next frame.
        foreach (var g in objects.OfType<GameObject>().Where(g => g.state == 0 && g.tf.par is null && g.sc != ddol).ToList()) DestroyNow(g);
        active = new Scene(++sceneIds, name);
        build?.Invoke();
        SceneManager.Loaded(active, LoadSceneMode.Single);
    }
}
