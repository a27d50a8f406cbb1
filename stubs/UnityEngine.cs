// Stand-in of the game engine (Unity): a plain replacement that lets the plug-in's code run outside the game.
// Objects live in one list; components, hierarchy, colours, textures, materials and particle settings keep
// what is written to them; EngineLoop.Frame is the host's part that advances time and runs behaviours.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Object
    {
        static readonly List<Object> live = new List<Object>();
        static int nextId;
        readonly int id = ++nextId;
        internal bool destroyed;
        string objectName = "";

        public Object() { live.Add(this); }

        public virtual string name { get => objectName; set => objectName = value; }
        public int GetInstanceID() => id;

        static bool Alive(Object o) => !(o is null) && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => id;

        internal static void Register(Object o) { live.Add(o); }
        internal static IEnumerable<Object> Live => live.ToArray().Where(o => !o.destroyed);

        /// <summary>Live objects of a type; components only when their object is active.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Live.OfType<T>().Where(o => !(o is Component c) || c.gameObject.activeInHierarchy).ToArray();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        /// <summary>
        /// Does nothing here, whereas Unity keeps the object's root alive across scene loads;
        /// LoadScene in this stub destroys no objects anyway.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// Destruction takes effect at once, so the object tests false straight after this call;
        /// Unity delays it until the end of the current frame's update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!Alive(obj)) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (var c in go.components.ToArray()) Destroy(c);
                go.transform.SetParent(null);
            }
            else if (obj is Component comp)
            {
                if (comp is MonoBehaviour mb) { mb.Send("OnDisable"); mb.Send("OnDestroy"); }
                comp.gameObject.components.Remove(comp);
            }
            obj.destroyed = true;
            live.Remove(obj);
        }

        /// <summary>
        /// The copy goes to world zero with no rotation, whereas Unity keeps the original's own
        /// position and rotation relative to the new parent.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent) => Instantiate(original, Vector3.zero, Quaternion.identity, parent);
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent = null)
        {
            var copy = Clone(original, parent);
            copy.name = original.name + "(Clone)";
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            copy.Activate(copy.activeInHierarchy);
            return copy;
        }

        /// <summary>Copies a hierarchy: behaviours anew with their public fields, other components with their own settings.</summary>
        static GameObject Clone(GameObject original, Transform parent)
        {
            var copy = new GameObject(original.name) { activeSelf = original.activeSelf };
            copy.transform.SetParent(parent);
            foreach (var c in original.components)
            {
                if (c is Transform) continue;
                Component cc;
                if (c is MonoBehaviour)
                {
                    cc = (Component)Activator.CreateInstance(c.GetType());
                    // Only public instance fields are copied, and references are shared as they
                    // stand; Unity copies every serialized field, private ones included, and
                    // points references into the copied hierarchy at their copies.
                    foreach (var f in c.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)) f.SetValue(cc, f.GetValue(c));
                }
                else
                {
                    cc = (Component)c.MemberwiseClone();
                    Register(cc);
                    cc.OnCloned();
                }
                cc.Attach(copy);
            }
            foreach (var child in original.transform.children) Clone(child.gameObject, copy.transform);
            return copy;
        }
    }

    public class ScriptableObject : Object { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public bool activeSelf { get; internal set; } = true;
        public GameObject gameObject => this;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
        }

        public bool activeInHierarchy => activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            bool was = activeInHierarchy;
            activeSelf = value;
            if (was != activeInHierarchy) Activate(!was);
        }

        /// <summary>Runs OnEnable (with Awake first for new behaviours) or OnDisable down the hierarchy.</summary>
        internal void Activate(bool enable)
        {
            foreach (var c in components.ToArray())
                if (c is MonoBehaviour mb && mb.enabled) { if (enable) mb.Wake(); else mb.Send("OnDisable"); }
            foreach (var child in transform.children.ToArray())
                if (child.gameObject.activeSelf) child.gameObject.Activate(enable);
        }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.Attach(this);
            if (c is MonoBehaviour mb && activeInHierarchy) mb.Wake();
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() => transform.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
    }

    public class Component : Object
    {
        GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }

        internal void Attach(GameObject go) { owner = go; go.components.Add(this); }
        /// <summary>Gives a copied component its own copy of its settings.</summary>
        internal virtual void OnCloned() { }

        public T GetComponent<T>() { foreach (var c in owner.components) if (c is T t) return t; return default; }
        public T[] GetComponents<T>() => owner.components.OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }

        /// <summary>
        /// Walks inactive parents as well; Unity's parameterless GetComponentInParent finds
        /// components only on active objects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t; t = t.parent) { var c = t.GetComponent<T>(); if (c != null) return c; }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }
        static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            found.AddRange(t.GetComponents<T>());
            foreach (var child in t.children) Collect(child, includeInactive, found);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        /// <summary>
        /// Kept as a plain value with no link to the parent, so moving a parent leaves its children
        /// where they are, unlike Unity, where the world position follows the parent.
        /// </summary>
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform newParent)
        {
            if (parent) parent.children.Remove(this);
            parent = newParent;
            if (newParent) newParent.children.Add(this);
        }

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (!t) return null;
            }
            return t;
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting this runs neither OnEnable nor OnDisable, unlike Unity, which calls them when a
        /// behaviour is switched on or off.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        bool awake, started;

        internal void Send(string message)
        {
            for (var type = GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                var m = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(this, null); return; }
            }
        }

        internal void Wake()
        {
            if (!awake) { awake = true; Send("Awake"); }
            if (this) Send("OnEnable");
        }

        internal void Tick()
        {
            if (!started) { started = true; Send("Start"); }
            // FixedUpdate runs exactly once per frame here; Unity runs it on its own fixed
            // timestep, zero or more times per frame.
            Send("FixedUpdate");
            Send("Update");
        }
    }

    /// <summary>The host's part of the engine's player loop.</summary>
    public static class EngineLoop
    {
        /// <summary>Advances time by the given seconds and runs Start, FixedUpdate and Update on live behaviours.</summary>
        public static void Frame(float deltaTime)
        {
            Time.unscaledTime += deltaTime;
            foreach (var mb in Object.FindObjectsOfType<MonoBehaviour>())
                if (mb && mb.enabled && mb.gameObject.activeInHierarchy) mb.Tick();
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => System.Console.WriteLine(message);
    }

    public static class Random
    {
        static readonly System.Random rng = new System.Random();
        public static float value => (float)rng.NextDouble();
    }

    public static class Mathf
    {
        public static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public override string ToString() => "(" + x.ToString("0.00") + ", " + y.ToString("0.00") + ", " + z.ToString("0.00") + ")";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            double half = angle * Math.PI / 360.0;
            float s = (float)Math.Sin(half), m = axis.magnitude;
            return new Quaternion(axis.x / m * s, axis.y / m * s, axis.z / m * s, (float)Math.Cos(half));
        }

        /// <summary>Rotates a point: v' = v + 2w(q×v) + 2q×(q×v).</summary>
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Cross(u, v) * 2f;
            return v + t * q.w + Cross(u, t);
        }
        static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);

        public static Color operator *(Color c, float d) => new Color(c.r * d, c.g * d, c.b * d, c.a * d);
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        public static void RGBToHSV(Color c, out float H, out float S, out float V)
        {
            float max = Math.Max(c.r, Math.Max(c.g, c.b)), min = Math.Min(c.r, Math.Min(c.g, c.b)), d = max - min;
            V = max;
            S = max > 0f ? d / max : 0f;
            if (d <= 0f) { H = 0f; return; }
            float h = max == c.r ? (c.g - c.b) / d : max == c.g ? 2f + (c.b - c.r) / d : 4f + (c.r - c.g) / d;
            H = (h / 6f + 1f) % 1f;
        }

        public static Color HSVToRGB(float H, float S, float V)
        {
            float h = (H - (float)Math.Floor(H)) * 6f, f = h - (float)Math.Floor(h);
            float p = V * (1f - S), q = V * (1f - S * f), t = V * (1f - S * (1f - f));
            switch ((int)Math.Floor(h) % 6)
            {
                case 0: return new Color(V, t, p);
                case 1: return new Color(q, V, p);
                case 2: return new Color(p, V, t);
                case 3: return new Color(p, q, V);
                case 4: return new Color(t, p, V);
                default: return new Color(V, p, q);
            }
        }

        public override string ToString() => "RGBA(" + r.ToString("0.000") + ", " + g.ToString("0.000") + ", " + b.ToString("0.000") + ", " + a.ToString("0.000") + ")";
    }

    public enum GradientMode { Blend, Fixed }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        GradientColorKey[] colors = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] alphas = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public GradientMode mode { get; set; }
        public GradientColorKey[] colorKeys { get => (GradientColorKey[])colors.Clone(); set => colors = (GradientColorKey[])value.Clone(); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])alphas.Clone(); set => alphas = (GradientAlphaKey[])value.Clone(); }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }

    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0 }

    /// <summary>A texture holding its pixels, row by row from the bottom.</summary>
    public class Texture : Object
    {
        internal Color[] pixels;
        public int width { get; }
        public int height { get; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        protected Texture(int width, int height) { this.width = width; this.height = height; pixels = new Color[width * height]; }
    }

    public class Texture2D : Texture
    {
        public TextureFormat format { get; }
        /// <summary>
        /// Always true here; in Unity it depends on how the texture was created or imported.
        /// </summary>
        public bool isReadable => true;
        public Texture2D(int width, int height, TextureFormat textureFormat = TextureFormat.RGBA32, bool mipChain = true) : base(width, height) { format = textureFormat; }
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void SetPixels(Color[] colors) { pixels = (Color[])colors.Clone(); }
        /// <summary>
        /// Does nothing, because pixels written by SetPixels are already visible to Blit and
        /// ReadPixels; Unity needs Apply to upload them to the graphics card.
        /// </summary>
        public void Apply() { }

        /// <summary>Copies a block of the active render target into this texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var src = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    pixels[(destY + y) * width + destX + x] = src.pixels[((int)source.y + y) * src.width + (int)source.x + x];
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth) : base(width, height) { }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height, depthBuffer);
        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public static class Graphics
    {
        /// <summary>Resamples the source's pixels (nearest texel) into the target.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Source filterMode and wrapMode are ignored and the nearest texel is always taken,
            // whereas Unity samples using the source texture's filter mode.
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.pixels[(y * source.height / dest.height) * source.width + x * source.width / dest.width];
        }
    }

    public class Shader : Object
    {
        readonly List<KeyValuePair<string, ShaderPropertyType>> properties = new List<KeyValuePair<string, ShaderPropertyType>>();
        public Shader(string name) { this.name = name; }
        /// <summary>Declares a property of the shader (the host's part, in place of a compiled shader).</summary>
        public Shader With(string propertyName, ShaderPropertyType type) { properties.Add(new KeyValuePair<string, ShaderPropertyType>(propertyName, type)); return this; }
        public int GetPropertyCount() => properties.Count;
        public string GetPropertyName(int index) => properties[index].Key;
        public ShaderPropertyType GetPropertyType(int index) => properties[index].Value;
        internal bool Has(string propertyName) => properties.Any(p => p.Key == propertyName);
    }

    public class Material : Object
    {
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            textures = new Dictionary<string, Texture>(source.textures);
            colors = new Dictionary<string, Color>(source.colors);
        }
        public bool HasProperty(string propertyName) => shader && shader.Has(propertyName);
        public Texture GetTexture(string propertyName) => textures.TryGetValue(propertyName, out var t) ? t : null;
        public void SetTexture(string propertyName, Texture value) { textures[propertyName] = value; }
        public Color GetColor(string propertyName) => colors.TryGetValue(propertyName, out var c) ? c : default;
        public void SetColor(string propertyName, Color value) { colors[propertyName] = value; }
        public string[] GetTexturePropertyNames() =>
            Enumerable.Range(0, shader ? shader.GetPropertyCount() : 0).Where(i => shader.GetPropertyType(i) == ShaderPropertyType.Texture).Select(shader.GetPropertyName).ToArray();
    }

    public class Renderer : Component
    {
        Material[] materials = new Material[0];
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }
    }

    public class TrailRenderer : Renderer
    {
        public Gradient colorGradient { get; set; } = new Gradient();
    }

    public class LineRenderer : Renderer
    {
        public Gradient colorGradient { get; set; } = new Gradient();
    }

    public enum ParticleSystemVertexStream { Position, Normal, Tangent, Color, UV, UV2, Custom1XYZW = 20, Custom2XYZW = 21 }

    public class ParticleSystemRenderer : Renderer
    {
        readonly List<ParticleSystemVertexStream> streams = new List<ParticleSystemVertexStream> { ParticleSystemVertexStream.Position, ParticleSystemVertexStream.Normal, ParticleSystemVertexStream.Color, ParticleSystemVertexStream.UV };
        public void GetActiveVertexStreams(List<ParticleSystemVertexStream> streams) { streams.Clear(); streams.AddRange(this.streams); }
    }

    public class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
    }

    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemCustomData { Custom1, Custom2 }
    public enum ParticleSystemCustomDataMode { Disabled, Vector, Color }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }

    public class ParticleSystem : Component
    {
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color, colorMin, colorMax;
            public Gradient gradient, gradientMin, gradientMax;
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = color; colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
        }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public float constant { get => constantMax; set => constantMax = value; }
            public MinMaxCurve(float constant) : this() { constantMax = constant; curveMultiplier = 1f; }
        }

        public struct Burst
        {
            public float time;
            public MinMaxCurve count;
        }

        public struct Particle
        {
            internal Color color;
            public Color GetCurrentColor(ParticleSystem system) => color;
        }

        /// <summary>What the modules read and write; each system (and each copy) has its own.</summary>
        internal class Settings
        {
            public MinMaxGradient startColor = new MinMaxGradient(Color.white), colorOverLifetime, trailLifetime = new MinMaxGradient(Color.white), trailColor = new MinMaxGradient(Color.white);
            public MinMaxCurve startLifetime = new MinMaxCurve(5f), startSize = new MinMaxCurve(1f), startSpeed = new MinMaxCurve(5f), rate = new MinMaxCurve(10f);
            public int maxParticles = 1000;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public bool colorOverLifetimeEnabled, trailsEnabled, customDataEnabled, emissionEnabled = true;
            public List<Burst> bursts = new List<Burst>();
            public Dictionary<ParticleSystemCustomData, MinMaxCurve[]> vectors = new Dictionary<ParticleSystemCustomData, MinMaxCurve[]>();
            public Settings Copy()
            {
                var s = (Settings)MemberwiseClone();
                s.bursts = new List<Burst>(bursts);
                s.vectors = vectors.ToDictionary(kv => kv.Key, kv => (MinMaxCurve[])kv.Value.Clone());
                return s;
            }
        }

        Settings settings = new Settings();
        List<Particle> particles = new List<Particle>();
        internal override void OnCloned() { settings = settings.Copy(); particles = new List<Particle>(); isPlaying = false; }

        public struct MainModule
        {
            readonly Settings s;
            internal MainModule(Settings s) { this.s = s; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            public MinMaxCurve startLifetime => s.startLifetime;
            public MinMaxCurve startSize => s.startSize;
            public MinMaxCurve startSpeed => s.startSpeed;
            public int maxParticles => s.maxParticles;
            public ParticleSystemScalingMode scalingMode => s.scalingMode;
        }

        public struct ColorOverLifetimeModule
        {
            readonly Settings s;
            internal ColorOverLifetimeModule(Settings s) { this.s = s; }
            public bool enabled => s.colorOverLifetimeEnabled;
            public MinMaxGradient color { get => s.colorOverLifetime; set => s.colorOverLifetime = value; }
        }

        public struct TrailModule
        {
            readonly Settings s;
            internal TrailModule(Settings s) { this.s = s; }
            public bool enabled => s.trailsEnabled;
            public MinMaxGradient colorOverLifetime { get => s.trailLifetime; set => s.trailLifetime = value; }
            public MinMaxGradient colorOverTrail { get => s.trailColor; set => s.trailColor = value; }
        }

        public struct EmissionModule
        {
            readonly Settings s;
            internal EmissionModule(Settings s) { this.s = s; }
            public bool enabled => s.emissionEnabled;
            public MinMaxCurve rateOverTime => s.rate;
            public int burstCount => s.bursts.Count;
            public Burst GetBurst(int index) => s.bursts[index];
        }

        public struct CustomDataModule
        {
            readonly Settings s;
            internal CustomDataModule(Settings s) { this.s = s; }
            public bool enabled => s.customDataEnabled;
            /// <summary>A stream holding vector components is in Vector mode; colour data is never written here.</summary>
            public ParticleSystemCustomDataMode GetMode(ParticleSystemCustomData stream) => s.vectors.ContainsKey(stream) ? ParticleSystemCustomDataMode.Vector : ParticleSystemCustomDataMode.Disabled;
            public int GetVectorComponentCount(ParticleSystemCustomData stream) => s.vectors.TryGetValue(stream, out var v) ? v.Length : 0;
            public MinMaxCurve GetVector(ParticleSystemCustomData stream, int component) => s.vectors.TryGetValue(stream, out var v) && component < v.Length ? v[component] : default;
            public void SetVector(ParticleSystemCustomData stream, int component, MinMaxCurve curve)
            {
                if (!s.vectors.TryGetValue(stream, out var v) || v.Length <= component) { var grown = new MinMaxCurve[component + 1]; v?.CopyTo(grown, 0); s.vectors[stream] = v = grown; }
                v[component] = curve;
            }
            public MinMaxGradient GetColor(ParticleSystemCustomData stream) => default;
        }

        public MainModule main => new MainModule(settings);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(settings);
        public TrailModule trails => new TrailModule(settings);
        public EmissionModule emission => new EmissionModule(settings);
        public CustomDataModule customData => new CustomDataModule(settings);

        public bool isPlaying { get; private set; }
        public int particleCount => particles.Count;
        /// <summary>
        /// Only sets the flag: nothing is simulated or emitted over time, unlike Unity, where a
        /// playing system emits and ages particles by its modules.
        /// </summary>
        public void Play(bool withChildren = true) { isPlaying = true; }
        public void Clear(bool withChildren = true) { particles.Clear(); }

        /// <summary>Emits particles of the current start colour.</summary>
        public void Emit(int count)
        {
            for (int i = 0; i < count && particles.Count < settings.maxParticles; i++)
                particles.Add(new Particle { color = settings.startColor.mode == ParticleSystemGradientMode.TwoColors ? Color.Lerp(settings.startColor.colorMin, settings.startColor.colorMax, Random.value) : settings.startColor.color });
        }

        /// <summary>
        /// Copied particles keep their start colour for good, since GetCurrentColor ignores the
        /// colour-over-lifetime module that Unity applies.
        /// </summary>
        public int GetParticles(Particle[] particles)
        {
            int n = Math.Min(particles.Length, this.particles.Count);
            this.particles.CopyTo(0, particles, 0, n);
            return n;
        }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, active or not.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        static Scene active = new Scene { name = "" };
        public static event UnityAction<Scene, Scene> activeSceneChanged;
        public static Scene GetActiveScene() => active;
        /// <summary>
        /// The switch is immediate and no objects are destroyed; Unity loads the scene in a later
        /// frame and destroys the old scene's objects.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            var old = active;
            active = new Scene { name = sceneName };
            activeSceneChanged?.Invoke(old, active);
        }
    }
}

namespace UnityEngine.Networking
{
    public class NetworkIdentity : MonoBehaviour
    {
        /// <summary>Whether this side controls the object; the host's part sets it.</summary>
        public bool hasAuthority;
    }

    public static class NetworkServer
    {
        /// <summary>Whether this process is the server; the host's part sets it.</summary>
        public static bool active;
        /// <summary>
        /// Destroys only the local object, whereas Unity's networking server destroys it on the
        /// server and on every client.
        /// </summary>
        public static void Destroy(GameObject obj) => Object.Destroy(obj);
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<TObject>
    {
        readonly TObject result;
        internal AsyncOperationHandle(TObject result) { this.result = result; }
        public TObject WaitForCompletion() => result;
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    public static class Addressables
    {
        /// <summary>Loads by key from the game's asset table; an unknown key gives null.</summary>
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key) where TObject : Object =>
            new AsyncOperationHandle<TObject>(RoR2.GameAssets.Load<TObject>(key as string));
    }
}
