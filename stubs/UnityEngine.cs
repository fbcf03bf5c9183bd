// Stand-in for the Unity engine (UnityEngine core, audio, physics and particle modules) as the mod
// sees it through Il2CppInterop: only the members that src/Mod.cs and the example host use. It keeps a
// scene of GameObjects but renders, plays and simulates nothing: particle systems keep their settings,
// audio sources their state, and Physics.Raycast hits the flat surface of each collider's primitive.
// Parents' scales are not applied to their children's positions (no parent in the mod is scaled).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using N = System.Numerics;

namespace UnityEngine
{
    public enum KeyCode { None = 0, F2 = 283, F3 = 284 }
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum PrimitiveType { Plane = 4, Quad = 5 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    [Flags] public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemShapeType { Box = 5 }
    public enum ParticleSystemRenderMode { Billboard, Stretch }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2})", x, y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
        internal N.Vector3 Num => new N.Vector3(x, y, z);
        internal static Vector3 From(N.Vector3 v) => new Vector3(v.X, v.Y, v.Z);
    }

    // Unity's quaternion arithmetic, done by System.Numerics: the same Hamilton product and rotation.
    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);
        private const float Deg = MathF.PI / 180f;

        // Rotates about Z, then X, then Y, as Unity does.
        public static Quaternion Euler(float x, float y, float z) =>
            From(N.Quaternion.CreateFromYawPitchRoll(y * Deg, x * Deg, z * Deg));

        // The shortest turn from one direction to another; opposite directions turn half round a perpendicular axis.
        public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
        {
            var a = N.Vector3.Normalize(fromDirection.Num);
            var b = N.Vector3.Normalize(toDirection.Num);
            var axis = N.Vector3.Cross(a, b);
            var w = 1f + N.Vector3.Dot(a, b);
            if (w < 1e-6f) { axis = N.Vector3.Cross(a, MathF.Abs(a.X) < 0.9f ? N.Vector3.UnitX : N.Vector3.UnitY); w = 0f; }
            return From(N.Quaternion.Normalize(new N.Quaternion(axis, w)));
        }

        public static Quaternion Inverse(Quaternion q) => From(N.Quaternion.Inverse(q.Num));
        public static Quaternion operator *(Quaternion a, Quaternion b) => From(a.Num * b.Num);
        public static Vector3 operator *(Quaternion q, Vector3 v) => Vector3.From(N.Vector3.Transform(v.Num, q.Num));
        private N.Quaternion Num => new N.Quaternion(x, y, z, w);
        private static Quaternion From(N.Quaternion q) => new Quaternion(q.X, q.Y, q.Z, q.W);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f);
        public static Color cyan => new Color(0f, 1f, 1f);
        public static Color yellow => new Color(1f, 0.92156863f, 0.015686275f);
        public static Color green => new Color(0f, 1f, 0f);
        public static Color blue => new Color(0f, 0f, 1f);

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Sqrt(float f) => MathF.Sqrt(f);

        public static float MoveTowards(float current, float target, float maxDelta) =>
            Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
    }

    public static class Random
    {
        private static readonly System.Random _rng = new System.Random();
        public static float value => (float)_rng.NextDouble();
        /// <summary>
        /// Unlike Unity, whose float Range can return max, max is never returned here, since
        /// NextDouble stays below 1.
        /// </summary>
        public static float Range(float min, float max) => min + (max - min) * value;
    }

    // Set by the host every frame.
    public static class Time
    {
        public static float time { get; set; }
        public static float deltaTime { get; set; }
    }

    public static class Input
    {
        // Host hook: the key that went down in this frame.
        public static KeyCode KeyDownThisFrame { get; set; }
        public static bool GetKeyDown(KeyCode key) => key != KeyCode.None && key == KeyDownThisFrame;
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Color fogColor { get; set; }
        public static FogMode fogMode { get; set; }
        public static float fogDensity { get; set; }
        public static float ambientIntensity { get; set; }
        public static Material skybox { get; set; }
    }

    /// <summary>
    /// Unlike Unity, == is not overloaded here, so an object removed by DestroyImmediate or
    /// ClearScene still compares unequal to null.
    /// </summary>
    public class Object
    {
        private string _name = "";
        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }

        // The components of type T on the scene's active objects, and with includeInactive on the others too.
        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Component =>
            GameObject.Scene.Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.GetComponents<T>()).ToArray();

        /// <summary>
        /// Unlike Unity, destroying a GameObject here leaves its children in the scene, and an
        /// object that is neither a component nor a GameObject is ignored.
        /// </summary>
        public static void DestroyImmediate(Object obj)
        {
            if (obj is Component c) c.gameObject.Components.Remove(c);
            else if (obj is GameObject g) GameObject.Scene.Remove(g);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class GameObject : Object
    {
        // Every GameObject made is in the scene until the host clears it.
        internal static readonly List<GameObject> Scene = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();

        public Transform transform { get; internal set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Scene.Add(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            Components.Add(c);
            c.Added();
            return c;
        }

        public T GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() where T : Component => Components.OfType<T>().ToArray();
        public void SetActive(bool value) => activeSelf = value;

        // A primitive has a renderer and a collider, as in Unity.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<Renderer>();
            go.AddComponent<Collider>();
            return go;
        }

        public static GameObject Find(string name) => Scene.FirstOrDefault(g => g.activeInHierarchy && g.name == name);

        // Host hook: a scene change destroys every object of the old scene.
        public static void ClearScene() => Scene.Clear();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        internal virtual void Added() { }
    }

    public class Transform : Component
    {
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
            set => localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var pos = position;
            var rot = rotation;
            parent = newParent;
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        internal void CopyTo(Transform t)
        {
            t.parent = parent; t.localPosition = localPosition; t.localRotation = localRotation; t.localScale = localScale;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }

    /// <summary>
    /// main here is the first active camera whatever its tag, while Unity's takes only an enabled
    /// camera tagged MainCamera.
    /// </summary>
    public class Camera : Component
    {
        // The scene's first active camera.
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault();
    }

    public class Light : Component
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
    }

    public class Collider : Component { }

    public class Renderer : Component
    {
        /// <summary>
        /// Unity's material getter gives the renderer its own copy of the shared material, and
        /// primitives come with a default one; here it is just the material last set, null on every
        /// new renderer.
        /// </summary>
        public Material material { get; set; }
    }

    public class Canvas : Component
    {
        public bool enabled { get; set; } = true;
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    /// <summary>
    /// Find here never gives null, unlike Unity for a shader it cannot find.
    /// </summary>
    public class Shader : Object
    {
        // Every shader asked for is taken to be in the game.
        public static Shader Find(string name) => new Shader { name = name };
    }

    // Keeps its named properties; color is the "_Color" property.
    public class Material : Object
    {
        private readonly Dictionary<string, object> _props;
        public Shader shader { get; }

        public Material(Shader shader)
        {
            this.shader = shader;
            _props = new Dictionary<string, object> { ["_Color"] = Color.white };
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _props = new Dictionary<string, object>(source._props);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public bool HasProperty(string name) => _props.ContainsKey(name);
        public Color GetColor(string name) => _props.TryGetValue(name, out var v) && v is Color c ? c : default;
        public void SetColor(string name, Color value) => _props[name] = value;
        public float GetFloat(string name) => _props.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void SetFloat(string name, float value) => _props[name] = value;
    }

    // Holds no pixels: nothing is drawn.
    public class Texture2D : Object
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { }
        public void SetPixels32(Il2CppStructArray<Color32> colors) { }
        public void Apply() { }
    }

    public class Sprite : Object
    {
        /// <summary>
        /// The texture, rect and pivot are ignored, so the sprite holds none of them, unlike
        /// Unity's.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite();
    }

    public class AudioClip : Object
    {
        private float[] _data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => (float)samples / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                            _data = new float[lengthSamples * channels] };

        public bool SetData(Il2CppStructArray<float> data, int offsetSamples)
        {
            Array.Copy(data.Items, 0, _data, offsetSamples * channels, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
    }

    // Plays by Time.time: a clip that does not loop stops once its length at this pitch has passed.
    public class AudioSource : Component
    {
        private bool _playing;
        private float _startedAt;
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;

        public bool isPlaying => _playing && clip != null &&
                                 (loop || Time.time - _startedAt < clip.length / Math.Abs(pitch));

        public void Play() { _playing = true; _startedAt = Time.time; }
        public void Stop() => _playing = false;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public static class Physics
    {
        // The nearest active collider whose surface (through its position, facing its up) the ray
        // crosses from the front within maxDistance. Layers and triggers are not modelled.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
                                   int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // Each collider is an unbounded plane here, unlike Unity's real shapes such as the 10
            // by 10 plane of CreatePrimitive, so a ray passing far to one side still hits, and
            // scale plays no part.
            hitInfo = default;
            bool hit = false;
            foreach (var c in Object.FindObjectsOfType<Collider>())
            {
                var n = c.transform.rotation * Vector3.up;
                float facing = Vector3.Dot(n, direction);
                if (facing >= 0f) continue;
                // t counts lengths of direction, so distance and the maxDistance test are in world
                // units, as in Unity, only when direction has length 1.
                float t = Vector3.Dot(n, c.transform.position - origin) / facing;
                if (t < 0f || t > maxDistance || (hit && t >= hitInfo.distance)) continue;
                hit = true;
                hitInfo = new RaycastHit { point = origin + direction * t, normal = n, distance = t };
            }
            return hit;
        }
    }

    public class ParticleSystem : Component
    {
        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public NoiseModule noise { get; } = new NoiseModule();

        // Adding a particle system adds its renderer too, as in Unity.
        internal override void Added() => gameObject.AddComponent<ParticleSystemRenderer>();

        public void Play() { }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { }

        public class MinMaxCurve
        {
            public float constantMin, constantMax;
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }
        }

        public class MinMaxGradient
        {
            public Color colorMin, colorMax;
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; }
        }

        /// <summary>
        /// Unity starts a new system looping, with duration 5, 1000 max particles and lifetime 5,
        /// speed 5 and size 1; here these start false, zero or null.
        /// </summary>
        public class MainModule
        {
            public bool loop { get; set; }
            public float duration { get; set; }
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public int maxParticles { get; set; }
            public MinMaxCurve startLifetime { get; set; }
            public MinMaxCurve startSpeed { get; set; }
            public MinMaxCurve startSize { get; set; }
            public MinMaxGradient startColor { get; set; }
            public MinMaxCurve gravityModifier { get; set; }
        }

        /// <summary>
        /// Unity's emission starts enabled at 10 a second; here it starts off with no rate, so
        /// rateOverTime stays null until set.
        /// </summary>
        public class EmissionModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve rateOverTime { get; set; }
        }

        public class ShapeModule
        {
            public ParticleSystemShapeType shapeType { get; set; }
            public Vector3 scale { get; set; }
        }

        public class NoiseModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve strength { get; set; }
            public float frequency { get; set; }
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float lengthScale { get; set; }
    }
}
