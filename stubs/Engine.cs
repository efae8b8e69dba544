// Stand-in for the Unity engine (UnityEngine, UnityEngine.AI): the members this plugin, its example
// and its tests call, with a frame loop that the host steps (FrameLoop). Not the engine itself: no
// rendering, physics or scenes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; } = "";

        // Unity's null: a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed, bNull = ReferenceEquals(b, null) || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return base.GetHashCode(); }

        /// <summary>
        /// Here the object, its children and its components are destroyed and OnDestroy runs at
        /// once. Unity delays the actual destruction until after the current Update loop, so there
        /// the object still compares unequal to null for the rest of that frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            var go = obj as GameObject;
            if (go == null)
            {
                FrameLoop.Call(obj, "OnDestroy");
                obj.destroyed = true;
                var component = obj as Component;
                if (component != null) component.gameObject.components.Remove(component);
                return;
            }
            foreach (Transform child in go.transform.children.ToArray()) Destroy(child.gameObject);
            foreach (Component c in go.components.ToArray()) Destroy(c);
            go.destroyed = true;
            FrameLoop.scene.Remove(go);
        }

        // One scene here, so nothing is unloaded.
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsOfType<T>() where T : Component
        {
            return FrameLoop.scene.SelectMany(go => go.components.OfType<T>()).ToArray();
        }
    }

    // The host's side of the engine: steps frames the way the player loop would.
    public static class FrameLoop
    {
        internal static readonly List<GameObject> scene = new List<GameObject>();
        static readonly HashSet<Component> started = new HashSet<Component>();

        /// <summary>
        /// Every frame here lasts exactly deltaTime, 1/30 s unless the host passes another; Unity
        /// measures real frame time.
        /// </summary>
        public static void Step(float deltaTime = 1f / 30f)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            var behaviours = scene.SelectMany(go => go.components).OfType<MonoBehaviour>().ToArray();
            foreach (var s in scene.SelectMany(go => go.components).OfType<AudioSource>().ToArray()) s.Advance(deltaTime);
            foreach (var b in behaviours)
                if (b != null && b.enabled && started.Add(b)) Call(b, "Start");
            foreach (var b in behaviours) if (b != null && b.enabled) Call(b, "Update");
            GUI.drawn.Clear();
            // OnGUI runs once per frame here; Unity calls it for a layout and a repaint event each
            // frame, and again for each input event.
            foreach (var b in behaviours) if (b != null && b.enabled) Call(b, "OnGUI");
        }

        public static void Run(int frames)
        {
            for (int i = 0; i < frames; i++) Step();
        }

        // A fresh scene: every object destroyed, time, input, GUI and cursor back to their start.
        public static void Reset()
        {
            foreach (var go in scene.ToArray()) Object.Destroy(go);
            started.Clear();
            Time.time = Time.deltaTime = 0f;
            Time.frameCount = 0;
            InputSystem.Keyboard.current = new InputSystem.Keyboard();
            InputSystem.Mouse.current = new InputSystem.Mouse();
            GUI.drawn.Clear();
            GUI.nextSliderValue = null;
            GUI.nextToggleValue = null;
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
        }

        // Messages are found by name, private or public, as the engine does.
        internal static void Call(object target, string message)
        {
            MethodInfo m = target.GetType().GetMethod(message,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (m != null) m.Invoke(target, null);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public int layer;
        public Transform transform { get; }

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = AddComponent<Transform>();
            FrameLoop.scene.Add(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            components.Add(c);
            FrameLoop.Call(c, "Awake");
            return c;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return transform.GetComponentsInChildren<T>(includeInactive); }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() { return gameObject.components.OfType<T>().FirstOrDefault(); }
        public Component GetComponent(Type type) { return gameObject.components.FirstOrDefault(type.IsInstanceOfType); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }
        public Component GetComponentInChildren(Type type, bool includeInactive = false)
        {
            return GetComponentsInChildren<Component>(includeInactive).FirstOrDefault(type.IsInstanceOfType);
        }
        // There are no inactive objects here, so every child is searched.
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return gameObject.components.OfType<T>()
                .Concat(transform.children.SelectMany(c => c.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour { }

    public enum Space { World }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public int childCount => children.Count;
        public Transform GetChild(int index) { return children[index]; }
        /// <summary>
        /// Only a direct child with exactly this name matches; Unity's Find also takes a
        /// slash-separated path to a deeper descendant.
        /// </summary>
        public Transform Find(string n) { return children.FirstOrDefault(c => c.name == n); }

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 world = position;
            if (parent != null) parent.children.Remove(this);
            parent = p;
            if (p != null) p.children.Add(this);
            // Only the world position is kept here; Unity's SetParent with worldPositionStays also
            // keeps world rotation and scale.
            if (worldPositionStays) position = world;
        }

        Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Quaternion rotation => parent == null ? localRotation : parent.rotation * localRotation;
        public Vector3 position
        {
            get { return parent == null ? localPosition : parent.position + parent.rotation * Vector3.Scale(parent.lossyScale, localPosition); }
            set
            {
                if (parent == null) { localPosition = value; return; }
                Vector3 p = Quaternion.Inverse(parent.rotation) * (value - parent.position), s = parent.lossyScale;
                localPosition = new Vector3(p.x / s.x, p.y / s.y, p.z / s.z);
            }
        }

        // Euler angles in degrees, applied z, x, then y, as the engine does, about the world axes.
        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo)
        {
            Quaternion e = Quaternion.AngleAxis(yAngle, Vector3.up) * Quaternion.AngleAxis(xAngle, new Vector3(1, 0, 0))
                * Quaternion.AngleAxis(zAngle, new Vector3(0, 0, 1));
            localRotation = parent == null ? e * localRotation : Quaternion.Inverse(parent.rotation) * e * rotation;
        }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 Scale(Vector3 a, Vector3 b) { return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z); }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public override string ToString() { return string.Format("({0:F2}, {1:F2}, {2:F2})", x, y, z); }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            float len = (float)Math.Sqrt(axis.sqrMagnitude), half = (float)(angle * Math.PI / 360.0);
            float s = (float)Math.Sin(half) / len;
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(half));
        }

        public static Quaternion Inverse(Quaternion q) { return new Quaternion(-q.x, -q.y, -q.z, q.w); }

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
                a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Quaternion r = q * new Quaternion(v.x, v.y, v.z, 0) * Inverse(q);
            return new Vector3(r.x, r.y, r.z);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Bounds
    {
        public Vector3 size;
    }

    public static class Mathf
    {
        public static float Abs(float v) { return Math.Abs(v); }
        public static float Floor(float v) { return (float)Math.Floor(v); }
        public static int FloorToInt(float v) { return (int)Math.Floor(v); }
        public static int RoundToInt(float v) { return (int)Math.Round(v, MidpointRounding.ToEven); }
        public static int Clamp(int v, int min, int max) { return v < min ? min : v > max ? max : v; }
        public static float Clamp01(float v) { return v < 0f ? 0f : v > 1f ? 1f : v; }
        public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }
    }

    public class AudioClip : Object
    {
        public float length { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, length = (float)lengthSamples / frequency };
        }
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioSource : Behaviour
    {
        AudioClip _clip;
        bool paused;
        /// <summary>
        /// playOnAwake is stored but never acted on here; Unity starts the assigned clip when a
        /// source with it set becomes active.
        /// </summary>
        public bool playOnAwake = true, loop, mute;
        public float volume = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f;
        public AudioRolloffMode rolloffMode;
        public float time;
        public bool isPlaying { get; private set; }

        // Giving a source another clip stops it.
        public AudioClip clip
        {
            get { return _clip; }
            set { if (value != _clip) Stop(); _clip = value; }
        }

        public void Play() { isPlaying = clip != null; paused = false; }
        public void Pause() { if (isPlaying) { isPlaying = false; paused = true; } }
        public void UnPause() { if (paused) { isPlaying = true; paused = false; } }
        public void Stop() { isPlaying = paused = false; time = 0f; }

        internal void Advance(float deltaTime)
        {
            if (!isPlaying || clip == null) return;
            time += deltaTime;
            if (time < clip.length) return;
            if (loop) time %= clip.length;
            else Stop();
        }
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<string, int> integers = new Dictionary<string, int>();
        public void SetInteger(string name, int value) { integers[name] = value; }
        public int GetInteger(string name) { return integers.TryGetValue(name, out int v) ? v : 0; }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> build = new Dictionary<string, Shader>
        {
            { "HDRP/Lit", new Shader("HDRP/Lit", "_BaseColorMap", "_BaseColor", "_Smoothness", "_Metallic", "_EmissiveColor", "_NormalMap") },
            { "HDRP/Unlit", new Shader("HDRP/Unlit", "_UnlitColorMap", "_UnlitColor", "_EmissiveColor") },
        };
        internal readonly HashSet<int> properties;

        Shader(string name, params string[] props)
        {
            this.name = name;
            properties = new HashSet<int>(props.Concat(new[] { "_DoubleSidedEnable", "_CullMode", "_CullModeForward" }).Select(PropertyToID));
        }

        public static int PropertyToID(string name)
        {
            lock (ids) { if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1; return id; }
        }

        // Only the shaders in the build are found.
        public static Shader Find(string name) { return build.TryGetValue(name, out Shader s) ? s : null; }
    }

    public class Material : Object
    {
        readonly Dictionary<int, float> floats;
        readonly Dictionary<int, Color> colors;
        readonly Dictionary<int, Texture> textures;
        readonly List<string> keywords;
        public Shader shader;
        public int renderQueue = 2000;

        public Material(Shader shader)
        {
            this.shader = shader;
            floats = new Dictionary<int, float>();
            colors = new Dictionary<int, Color>();
            textures = new Dictionary<int, Texture>();
            keywords = new List<string>();
        }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            renderQueue = source.renderQueue;
            floats = new Dictionary<int, float>(source.floats);
            colors = new Dictionary<int, Color>(source.colors);
            textures = new Dictionary<int, Texture>(source.textures);
            keywords = new List<string>(source.keywords);
        }

        public string[] shaderKeywords => keywords.ToArray();
        public bool HasProperty(int id) { return shader != null && shader.properties.Contains(id); }
        public void SetFloat(int id, float value) { floats[id] = value; }
        public float GetFloat(int id) { return floats.TryGetValue(id, out float v) ? v : 0f; }
        public void SetColor(int id, Color value) { colors[id] = value; }
        public Color GetColor(int id) { return colors.TryGetValue(id, out Color v) ? v : default(Color); }
        public void SetTexture(int id, Texture value) { textures[id] = value; }
        public Texture GetTexture(int id) { return textures.TryGetValue(id, out Texture v) ? v : null; }
        public void EnableKeyword(string keyword) { if (!keywords.Contains(keyword)) keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { keywords.Remove(keyword); }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public enum TextureFormat { RGBA32 }

    public class Texture2D : Texture
    {
        readonly Color[] pixels;
        public TextureFormat format => TextureFormat.RGBA32;
        /// <summary>
        /// Fixed at 1 here; Unity's width-and-height Texture2D constructor makes a full mip chain,
        /// so a 4x4 texture there has 3 levels.
        /// </summary>
        public int mipmapCount => 1;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) { pixels[y * width + x] = color; }
        /// <summary>
        /// Does nothing here; in Unity it uploads the pixels set with SetPixel to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public class Mesh : Object
    {
        public int vertexCount;
        public Bounds bounds;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public Bounds bounds;
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static bool visible = true;
        public static CursorLockMode lockState;
    }

    public enum FontStyle { Normal, Bold }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
        public int fontSize;
        public FontStyle fontStyle;

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal.textColor = other.normal.textColor;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    // Draws nothing: it records what each frame draws, and the host may set the value that the
    // slider or the toggle returns next, as a user's drag or click would.
    public static class GUI
    {
        public static readonly List<string> drawn = new List<string>();
        public static float? nextSliderValue;
        public static bool? nextToggleValue;
        public static GUISkin skin { get; } = new GUISkin();

        public static void DrawTexture(Rect position, Texture image) { drawn.Add("texture"); }
        public static void Label(Rect position, string text, GUIStyle style) { drawn.Add(text); }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            if (nextSliderValue.HasValue) value = Math.Min(rightValue, Math.Max(leftValue, nextSliderValue.Value));
            nextSliderValue = null;
            drawn.Add("slider " + value);
            return value;
        }

        public static bool Toggle(Rect position, bool value, string text)
        {
            if (nextToggleValue.HasValue) value = nextToggleValue.Value;
            nextToggleValue = null;
            drawn.Add("toggle " + value + text);
            return value;
        }
    }
}

namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour
    {
        public float speed = 3.5f;
        public bool isStopped;
    }
}
