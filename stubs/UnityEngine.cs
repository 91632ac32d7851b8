/*
 * Stand-in for the Unity engine (UnityEngine): objects with Unity's "fake null", the GameObject
 * and Transform hierarchy, components and their messages, a frame step that drives Start and
 * Update, Time, Random, the maths types, textures, audio play state and JsonUtility. No rendering
 * and no sound output. Engine is this stand-in's own handle for the host: it steps frames and
 * clears the scene.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// Objects sit on a static list until destroyed, and the equality operators and bool conversion
    /// treat a destroyed object, or a component whose owner is gone, as null. Engine.Step advances
    /// Time and sends Start, Update and LateUpdate by reflection to behaviours that are enabled on
    /// active objects. Activation, parenting, adding and destroying send Awake, OnEnable and
    /// OnDisable. The Transform child lists form the hierarchy that activeInHierarchy, the
    /// component searches and destruction walk.
    /// </summary>
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32, HideAndDontSave = 61 }

    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        internal bool Destroyed;
        private string _name = "";

        public Object() { Live.Add(this); }

        public string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }

        internal virtual bool IsGone => Destroyed;

        /// <summary>
        /// Destruction happens at once here, and the object reads as null straight away; Unity
        /// waits until the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.IsGone) return;
            obj.DestroyNow();
        }

        internal virtual void DestroyNow()
        {
            Destroyed = true;
            Live.Remove(this);
        }

        internal virtual bool InScene => true;

        public static T FindObjectOfType<T>() where T : Object =>
            Live.OfType<T>().FirstOrDefault(o => !o.IsGone && o.InScene && !(o is ScriptableObject));

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.IsGone, bNull = b is null || b.IsGone;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.IsGone;
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;
    }

    /// <summary>The host's handle on the stand-in engine: frames, keys and a clean scene.</summary>
    public static class Engine
    {
        /// <summary>One frame: Start on new behaviours, then Update and LateUpdate, then time moves on.</summary>
        public static void Step(float delta)
        {
            Time.Advance(delta);
            var live = Object.Live.OfType<MonoBehaviour>().Where(b => b.Running).ToList();
            foreach (var behaviour in live)
                if (behaviour.Running && !behaviour.Started)
                {
                    behaviour.Started = true;
                    behaviour.Message("Start");
                }
            foreach (var behaviour in live) if (behaviour.Running) behaviour.Message("Update");
            foreach (var behaviour in live) if (behaviour.Running) behaviour.Message("LateUpdate");
            InputSystem.Keyboard.EndFrame();
        }

        /// <summary>Destroys every object, as a scene teardown does.</summary>
        public static void Clear()
        {
            foreach (var obj in Object.Live.ToList()) Object.Destroy(obj);
            Object.Live.Clear();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (var type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        private Transform _transform;

        private void Attach(Component component)
        {
            component.Owner = this;
            Components.Add(component);
            _transform ??= component as Transform;
        }

        public Transform transform => _transform;
        public bool activeSelf => _active;
        public bool activeInHierarchy => !IsGone && _active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        internal override bool InScene => activeInHierarchy;

        public void SetActive(bool value)
        {
            if (_active == value) return;
            bool was = activeInHierarchy;
            _active = value;
            if (was && !activeInHierarchy) Notify("OnDisable");
            else if (!was && activeInHierarchy)
            {
                foreach (var behaviour in GetComponentsInChildren<MonoBehaviour>(false))
                    if (!behaviour.Awoken) behaviour.Wake();
                Notify("OnEnable");
            }
        }

        internal void Notify(string message)
        {
            foreach (var behaviour in GetComponentsInChildren<Behaviour>(true))
                if (behaviour.enabled && (message == "OnDisable" || behaviour.gameObject.activeInHierarchy))
                    (behaviour as MonoBehaviour)?.Message(message);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (component is MonoBehaviour behaviour && activeInHierarchy)
            {
                behaviour.Wake();
                behaviour.Message("OnEnable");
            }
            return component;
        }

        public T GetComponent<T>() => Components.Where(c => !c.Destroyed).OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(includeInactive, found);
            return found.ToArray();
        }

        internal void Collect<T>(bool includeInactive, List<T> found)
        {
            if (IsGone || (!includeInactive && !activeInHierarchy)) return;
            found.AddRange(Components.Where(c => !c.Destroyed).OfType<T>());
            foreach (var child in transform.Children.ToList()) child.gameObject.Collect(includeInactive, found);
        }

        internal override void DestroyNow()
        {
            if (activeInHierarchy) Notify("OnDisable");
            foreach (var child in transform.Children.ToList()) child.gameObject.DestroyNow();
            transform.SetParent(null, false);
            Destroyed = true;
            foreach (var component in Components.ToList()) component.DestroyNow();
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        internal GameObject Owner;
        public GameObject gameObject => Owner;
        public Transform transform => Owner?.transform;
        internal override bool IsGone => Destroyed || Owner is null || Owner.Destroyed;
        internal override bool InScene => Owner != null && Owner.activeInHierarchy;

        public T GetComponent<T>() => Owner.GetComponent<T>();
        public T GetComponentInChildren<T>() => Owner.GetComponentInChildren<T>();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            Owner.Collect(includeInactive, results);
        }

        internal override void DestroyNow()
        {
            if (this is Behaviour behaviour && behaviour.enabled && Owner != null && Owner.activeInHierarchy && !Owner.Destroyed && this is MonoBehaviour mono)
                mono.Message("OnDisable");
            Owner?.Components.Remove(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mono && Owner != null && Owner.activeInHierarchy)
                    mono.Message(value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Started, Awoken;

        internal void Wake()
        {
            Awoken = true;
            Message("Awake");
        }
        internal bool Running => !IsGone && enabled && Owner.activeInHierarchy;

        internal void Message(string name)
        {
            for (var type = GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                var method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                try { method.Invoke(this, null); }
                catch (TargetInvocationException e) { Console.Error.WriteLine($"{GetType().Name}.{name}: {e.InnerException}"); }
                return;
            }
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().Where(o => !o.IsGone).ToArray();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;

        public Transform parent => _parent;
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];
        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            bool was = Owner != null && Owner.activeInHierarchy;
            _parent?.Children.Remove(this);
            _parent = parent;
            parent?.Children.Add(this);
            // Only a change to inactive is signalled here, while Unity also sends OnEnable, and
            // Awake where needed, when reparenting makes an inactive object active.
            // worldPositionStays is ignored here.
            if (was && Owner != null && !Owner.activeInHierarchy) Owner.Notify("OnDisable");
        }

        public void SetAsFirstSibling()
        {
            if (_parent == null) return;
            _parent.Children.Remove(this);
            _parent.Children.Insert(0, this);
        }

        public void SetAsLastSibling()
        {
            if (_parent == null) return;
            _parent.Children.Remove(this);
            _parent.Children.Add(this);
        }

        /// <summary>
        /// Both points come back unchanged, as if every transform were the identity; Unity applies
        /// the position, rotation and scale of the transform and its parents.
        /// </summary>
        public Vector3 TransformPoint(Vector3 position) => position;
        public Vector3 InverseTransformPoint(Vector3 position) => position;
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 offsetMin
        {
            set
            {
                var delta = value - (anchoredPosition - Vector2.Scale(sizeDelta, pivot));
                sizeDelta = sizeDelta - delta;
                anchoredPosition = anchoredPosition + Vector2.Scale(delta, new Vector2(1f, 1f) - pivot);
            }
        }

        public Vector2 offsetMax
        {
            set
            {
                var delta = value - (anchoredPosition + Vector2.Scale(sizeDelta, new Vector2(1f, 1f) - pivot));
                sizeDelta = sizeDelta + delta;
                anchoredPosition = anchoredPosition + Vector2.Scale(delta, pivot);
            }
        }

        public Rect rect
        {
            get
            {
                // With no RectTransform parent, the size is measured against a fixed 1920 by 1080
                // area here, not the real size of the parent canvas.
                var parentSize = parent is RectTransform p ? p.rect.size : new Vector2(1920f, 1080f);
                var size = Vector2.Scale(parentSize, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The camera is ignored here, and the point is tested against rect shifted by
        /// anchoredPosition, as if that were a screen position; Unity maps the point through the
        /// camera onto the rectangle's world corners.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            var r = rect.rect;
            var at = rect.anchoredPosition;
            return screenPoint.x >= at.x + r.x && screenPoint.x <= at.x + r.x + r.width
                && screenPoint.y >= at.y + r.y && screenPoint.y <= at.y + r.y + r.height;
        }
    }

    public sealed class Camera : Behaviour { }

    public static class Time
    {
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static float deltaTime => unscaledDeltaTime;

        internal static void Advance(float delta)
        {
            unscaledDeltaTime = delta;
            unscaledTime += delta;
            realtimeSinceStartup += delta;
        }
    }

    public static class Random
    {
        /// <summary>
        /// The fixed seed gives every run the same sequence; Unity seeds its generator differently
        /// on each run.
        /// </summary>
        private static readonly System.Random _dice = new System.Random(1234);
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : _dice.Next(minInclusive, maxExclusive);
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)_dice.NextDouble() * (maxInclusive - minInclusive);
        public static float value => (float)_dice.NextDouble();
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float LerpUnclamped(float a, float b, float t) => a + (b - a) * t;
        public static float MoveTowards(float current, float target, float maxDelta) =>
            Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Abs(float f) => Math.Abs(f);
        public static float Round(float f) => (float)Math.Round(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), 1.1E-44f * 8);
        /// <summary>
        /// A sine of the inputs with values in 0 to 1, not Unity's gradient noise.
        /// </summary>
        public static float PerlinNoise(float x, float y) => (float)(0.5 + 0.5 * Math.Sin(x * 12.9898 + y * 78.233));
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public override string ToString() => $"({x:0.00}, {y:0.00})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new Quaternion { w = 1f };
        /// <summary>
        /// The angles are stored as raw components with w set to 1, so the result is not a unit
        /// rotation; Unity turns the degrees into a proper quaternion.
        /// </summary>
        public static Quaternion Euler(float x, float y, float z) => new Quaternion { x = x, y = y, z = z, w = 1f };
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Vector2 size => new Vector2(width, height);
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color clear => new Color(0f, 0f, 0f, 0f);
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
        public static bool operator ==(Color x, Color y) => x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a;
        public static bool operator !=(Color x, Color y) => !(x == y);
        public override bool Equals(object other) => other is Color c && c == this;
        public override int GetHashCode() => (r, g, b, a).GetHashCode();
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public static class ColorUtility
    {
        private static int Byte(float c) => Mathf.Clamp(Mathf.RoundToInt(c * 255f), 0, 255);
        public static string ToHtmlStringRGB(Color color) => $"{Byte(color.r):X2}{Byte(color.g):X2}{Byte(color.b):X2}";

        /// <summary>
        /// Only '#' followed by 3, 4, 6 or 8 hex digits parses here; Unity also accepts colour
        /// names such as red.
        /// </summary>
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = Color.white;
            if (string.IsNullOrEmpty(htmlString) || htmlString[0] != '#') return false;
            var hex = htmlString.Substring(1);
            if (hex.Length == 3 || hex.Length == 4) hex = string.Concat(hex.Select(c => new string(c, 2)));
            if ((hex.Length != 6 && hex.Length != 8) || !uint.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out uint value)) return false;
            if (hex.Length == 6) value = (value << 8) | 0xFF;
            color = new Color((value >> 24 & 0xFF) / 255f, (value >> 16 & 0xFF) / 255f, (value >> 8 & 0xFF) / 255f, (value & 0xFF) / 255f);
            return true;
        }
    }

    public enum WrapMode { Default = 0, Once = 1, Loop = 2, PingPong = 4, ClampForever = 8 }

    public struct Keyframe
    {
        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = 0f; outTangent = 0f; }
    }

    public sealed class AnimationCurve
    {
        private readonly Keyframe[] _keys;
        public AnimationCurve(params Keyframe[] keys) { _keys = (Keyframe[])(keys ?? new Keyframe[0]).Clone(); }
        public Keyframe[] keys => (Keyframe[])_keys.Clone();
        public WrapMode preWrapMode { get; set; }
        public WrapMode postWrapMode { get; set; }

        /// <summary>Straight lines between the keys, held flat past the ends.</summary>
        public float Evaluate(float time)
        {
            // Tangents and wrap modes are ignored here; Unity's curve interpolates with the key
            // tangents and applies the wrap modes.
            if (_keys.Length == 0) return 0f;
            if (time <= _keys[0].time) return _keys[0].value;
            for (int i = 1; i < _keys.Length; i++)
                if (time <= _keys[i].time)
                {
                    var a = _keys[i - 1];
                    var b = _keys[i];
                    return b.time == a.time ? b.value : a.value + (b.value - a.value) * (time - a.time) / (b.time - a.time);
                }
            return _keys[_keys.Length - 1].value;
        }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }
    public enum SpriteMeshType { FullRect, Tight }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        private Color32[] _pixels;
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color32[width * height];
        }
        public void SetPixels32(Color32[] colors) => _pixels = (Color32[])colors.Clone();
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector4 border { get; private set; }

        /// <summary>
        /// Pivot, pixels per unit, extrude and mesh type are dropped here; Unity keeps them on the
        /// sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, rect = rect };

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) =>
            new Sprite { texture = texture, rect = rect, border = border };
    }

    public class Material : Object
    {
        private readonly Dictionary<int, object> _values = new Dictionary<int, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();
        public Material() { }
        /// <summary>
        /// Only the set values are copied here, not the enabled keywords, which Unity's copy
        /// constructor copies as well.
        /// </summary>
        public Material(Material source) { if (source != null) foreach (var pair in source._values) _values[pair.Key] = pair.Value; }
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void SetFloat(int nameID, float value) => _values[nameID] = value;
        public void SetColor(int nameID, Color value) => _values[nameID] = value;
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public Canvas rootCanvas
        {
            get
            {
                Canvas top = this;
                for (var t = transform.parent; t != null; t = t.parent)
                {
                    var canvas = t.gameObject.GetComponent<Canvas>();
                    if (canvas != null) top = canvas;
                }
                return top;
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool blocksRaycasts { get; set; } = true;
        public bool interactable { get; set; } = true;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }

    public sealed class AudioClip : Object
    {
        public AudioDataLoadState loadState { get; private set; }
        public bool LoadAudioData()
        {
            loadState = AudioDataLoadState.Loaded;
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public bool playOnAwake { get; set; }
        public float spatialBlend { get; set; }
        public bool bypassReverbZones { get; set; }
        public bool loop { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isPlaying { get; private set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public AudioClip clip { get; set; }
        /// <summary>
        /// Nothing ever ends playback here, so isPlaying stays true until Stop, even for a clip
        /// that does not loop; in Unity it turns false when such a clip ends.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
    }

    /// <summary>Public fields of [Serializable] classes, written and read for real.</summary>
    public static class JsonUtility
    {
        /// <summary>
        /// With these options System.Text.Json also writes public properties and does not require
        /// [Serializable]; Unity's JsonUtility writes serializable fields only.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true };
        public static string ToJson(object obj) => obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), Options);
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.SceneManagement
{
    using UnityEngine.Events;

    public struct Scene
    {
        public string name;
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;

        /// <summary>The host raises the scene events when it changes scenes.</summary>
        public static void Loaded(string name) => sceneLoaded?.Invoke(new Scene { name = name }, LoadSceneMode.Single);
        public static void Unloaded(string name) => sceneUnloaded?.Invoke(new Scene { name = name });
    }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}
