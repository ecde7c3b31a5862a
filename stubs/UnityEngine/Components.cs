// Stand-in for UnityEngine's built-in components and assets: 2D physics, renderers, camera, canvas, particles, materials, bundles, JsonUtility.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using UnityEngine.StandIn;

namespace UnityEngine;

public class Collider2D : Behaviour
{
    internal virtual Vector2 LocalSize => Vector2.one;
    /// <summary>
    /// Bounds use the transform position and size times lossyScale, ignoring rotation and the
    /// collider's offset, which Unity's bounds take into account.
    /// </summary>
    public Bounds bounds => new Bounds(transform.position, Vector3.Scale(LocalSize, transform.lossyScale));
}
public class BoxCollider2D : Collider2D
{
    public Vector2 size { get; set; } = Vector2.one;
    internal override Vector2 LocalSize => size;
}

public class Collision2D
{
    public Collider2D collider { get; set; }
}

public struct RaycastHit2D
{
    public Collider2D collider { get; internal set; }
    public float distance { get; internal set; }
}

public static class Physics2D
{
    /// <summary>
    /// Each enabled collider in an active object is tested as an axis-aligned box by a slab test,
    /// and unlike Unity there is no layer mask.
    /// </summary>
    public static RaycastHit2D[] RaycastAll(Vector2 origin, Vector2 direction, float distance = Mathf.Infinity)
    {
        var d = direction.normalized;
        var hits = new List<RaycastHit2D>();
        foreach (Collider2D c in Engine.Find(typeof(Collider2D), false))
        {
            if (!c.enabled) continue;
            var b = c.bounds;
            float t0 = float.NegativeInfinity, t1 = float.PositiveInfinity;
            bool miss = false;
            for (int ax = 0; ax < 2; ax++)
            {
                float o = ax == 0 ? origin.x : origin.y, v = ax == 0 ? d.x : d.y, lo = ax == 0 ? b.min.x : b.min.y, hi = ax == 0 ? b.max.x : b.max.y;
                if (Math.Abs(v) < 1e-9f) { miss |= o < lo || o > hi; continue; }
                float a = (lo - o) / v, e = (hi - o) / v;
                t0 = Math.Max(t0, Math.Min(a, e)); t1 = Math.Min(t1, Math.Max(a, e));
            }
            float t = Math.Max(t0, 0);
            if (miss || t1 < t || t > distance) continue;
            hits.Add(new RaycastHit2D { collider = c, distance = t });
        }
        return hits.OrderBy(h => h.distance).ToArray();
    }
}

public class Renderer : Component
{
    public bool enabled { get; set; } = true;
    /// <summary>
    /// Unity's Renderer.material getter returns a per-renderer copy of the shared material, while
    /// here it is the assigned object itself.
    /// </summary>
    public Material material { get; set; }
}
public class SpriteRenderer : Renderer { }
public class ParticleSystemRenderer : Renderer { }

public class Camera : Behaviour
{
    float? asp;
    /// <summary>
    /// Unity gives a new camera an orthographic size of 5, not 20.
    /// </summary>
    public float orthographicSize { get; set; } = 20;
    public float aspect { get => asp ?? (float)Screen.width / Screen.height; set => asp = value; }
    public Vector3 ViewportToWorldPoint(Vector3 v)
    {
        var p = transform.position;
        return new Vector3(p.x + (v.x * 2 - 1) * orthographicSize * aspect, p.y + (v.y * 2 - 1) * orthographicSize, p.z + v.z);
    }
    public Vector3 ScreenToWorldPoint(Vector3 s) => ViewportToWorldPoint(new Vector3(s.x / Screen.width, s.y / Screen.height, s.z));
}

public enum RenderMode { ScreenSpaceOverlay = 0 }
public sealed class Canvas : Behaviour
{
    public RenderMode renderMode { get; set; }
    public int sortingOrder { get; set; }
}

public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }
[RequireComponent(typeof(ParticleSystemRenderer))]
public sealed class ParticleSystem : Component
{
    MinMaxGradient color = Color.white;
    MinMaxCurve size = 1, lifetime = 5, rate = 10, rateDist;
    ParticleSystemSimulationSpace space;
    bool shapeOn = true;
    public MainModule main => new MainModule(this);
    public EmissionModule emission => new EmissionModule(this);
    public ShapeModule shape => new ShapeModule(this);

    public struct MinMaxCurve
    {
        public float constant { get; set; }
        public MinMaxCurve(float constant) { this.constant = constant; }
        public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
    }
    public struct MinMaxGradient
    {
        public Color color { get; set; }
        public MinMaxGradient(Color color) { this.color = color; }
        public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
    }
    public struct MainModule
    {
        readonly ParticleSystem p;
        internal MainModule(ParticleSystem p) { this.p = p; }
        public MinMaxGradient startColor { get => p.color; set => p.color = value; }
        public MinMaxCurve startSize { get => p.size; set => p.size = value; }
        public MinMaxCurve startLifetime { get => p.lifetime; set => p.lifetime = value; }
        public ParticleSystemSimulationSpace simulationSpace { get => p.space; set => p.space = value; }
    }
    public struct EmissionModule
    {
        readonly ParticleSystem p;
        internal EmissionModule(ParticleSystem p) { this.p = p; }
        public MinMaxCurve rateOverTime { get => p.rate; set => p.rate = value; }
        public MinMaxCurve rateOverDistance { get => p.rateDist; set => p.rateDist = value; }
    }
    public struct ShapeModule
    {
        readonly ParticleSystem p;
        internal ShapeModule(ParticleSystem p) { this.p = p; }
        public bool enabled { get => p.shapeOn; set => p.shapeOn = value; }
    }
}

public class Shader : Object
{
    static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
    Shader() { }
    /// <summary>
    /// Any name gives a shader here, created and cached on first request, whereas Unity returns
    /// null for a shader it cannot find.
    /// </summary>
    public static Shader Find(string name)
    {
        if (!found.TryGetValue(name, out var s) || s == null) found[name] = s = new Shader { nm = name };
        return s;
    }
}
public class Material : Object
{
    public Material(Shader shader)
    {
        if (shader == null) throw new ArgumentNullException(nameof(shader));
        nm = shader.nm;
    }
}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    public static ScriptableObject CreateInstance(Type type)
    {
        var o = (ScriptableObject)Activator.CreateInstance(type, true);
        Engine.Send(o, "Awake");
        return o;
    }
}

public sealed class AssetBundle : Object
{
    byte[] data;
    public static AssetBundle LoadFromMemory(byte[] binary) => binary == null || binary.Length == 0 ? null : new AssetBundle { data = binary };
    /// <summary>
    /// This is always an empty array, while Unity returns the assets stored in the bundle.
    /// </summary>
    public Object[] LoadAllAssets() => new Object[0];
}

public static class Resources
{
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.Find(typeof(T), true).Cast<T>().ToArray();
}

public static class JsonUtility
{
    static readonly JsonSerializerOptions plain = new JsonSerializerOptions
    {
        IncludeFields = true, NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver
        {
            Modifiers = { ti => { if (ti.Kind == JsonTypeInfoKind.Object) foreach (var p in ti.Properties.Where(p => !(p.AttributeProvider is FieldInfo)).ToList()) ti.Properties.Remove(p); } }
        }
    };
    public static string ToJson(object obj) => obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), plain);
    public static object FromJson(string json, Type type) => string.IsNullOrEmpty(json) ? null : JsonSerializer.Deserialize(json, type, plain);
    public static T FromJson<T>(string json) => string.IsNullOrEmpty(json) ? default : JsonSerializer.Deserialize<T>(json, plain);
}
