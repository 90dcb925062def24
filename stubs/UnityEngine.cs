// Stand-in for the Unity engine's core (UnityEngine): objects, game objects, components, transforms,
// cameras, textures and materials, with the stand-in's own frame driver (Engine). A plain stand-in
// that lets SoloHUD run here; it draws nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureFormat { ARGB32 = 5 }

    public class Object
    {
        internal static readonly HashSet<Object> _live = new HashSet<Object>();
        [NonSerialized] internal bool _destroyed;
        private string _name = "";
        public HideFlags hideFlags;

        public Object() { _live.Add(this); }

        public virtual string name { get => _name; set => _name = value; }

        /// <summary>As in Unity, a destroyed object compares equal to null.</summary>
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o._destroyed;

        public static void DestroyImmediate(Object o)
        {
            if (IsNull(o)) return;
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform._children.ToList()) DestroyImmediate(child.gameObject);
                foreach (Component c in go._components.ToList()) { c._destroyed = true; _live.Remove(c); }
                go.transform._parent?._children.Remove(go.transform);
                GameObject._all.Remove(go);
            }
            else if (o is Component c) c._go._components.Remove(c);
            o._destroyed = true;
            _live.Remove(o);
        }

        public static Material Instantiate(Material original) => new Material(original) { name = original.name + "(Clone)" };

        /// <summary>
        /// Copies the whole hierarchy with its components' fields; references to objects inside the
        /// copied hierarchy point at their copies, and UnityEvents are copied with their persistent
        /// listeners. Fields marked NonSerialized are not copied, as in Unity.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(original, map);
            copy.name = original.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component)
                    for (Type t = pair.Key.GetType(); t != typeof(Object); t = t.BaseType)
                        foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                            if (!f.IsNotSerialized) f.SetValue(pair.Value, Remap(f.GetValue(pair.Key), map));
            copy.transform.SetParent(parent, false);
            copy.Wake();
            return copy;
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name) { tag = source.tag, _active = source._active };
            map[source] = go;
            map[source.transform] = go.transform;
            foreach (Component c in source._components.Skip(1))
                map[c] = go.Attach((Component)Activator.CreateInstance(c.GetType()));
            foreach (Transform child in source.transform._children)
                CopyTree(child.gameObject, map).transform.SetParent(go.transform, false);
            return go;
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o: return map.TryGetValue(o, out Object copy) ? copy : o;
                case Events.UnityEventBase e: return e.CopyFor(map);
                case Array a:
                    var array = (Array)a.Clone();
                    for (int i = 0; i < a.Length; i++) array.SetValue(Remap(a.GetValue(i), map), i);
                    return array;
                case IList list when value.GetType().IsGenericType:
                    var l = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) l.Add(Remap(item, map));
                    return l;
                default: return value;
            }
        }

        /// <summary>Live components of type T on active objects.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject._all.Where(g => g.activeInHierarchy).SelectMany(g => g._components.OfType<T>()).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> _all = new List<GameObject>();
        internal readonly List<Component> _components = new List<Component>();
        internal bool _active = true;
        public string tag = "Untagged";

        /// <summary>Every object carries a RectTransform as its transform.</summary>
        public GameObject(string name = "GameObject")
        {
            this.name = name;
            _all.Add(this);
            // Every transform in this stub is a RectTransform. In Unity a new GameObject gets a
            // plain Transform unless a UI component needs a RectTransform.
            Attach(new RectTransform());
        }

        public Transform transform => (Transform)_components[0];
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform._parent == null || transform._parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_active == value) return;
            _active = value;
            // Only Awake runs on activation in this stub. Unity also calls OnEnable when an object
            // becomes active and OnDisable when it goes inactive, which this stub never does.
            Wake();
        }

        /// <summary>Awake runs at once on an active object, else on its first activation.</summary>
        public T AddComponent<T>() where T : Component
        {
            if (typeof(Transform).IsAssignableFrom(typeof(T))) return transform as T;
            var c = (T)Attach((Component)Activator.CreateInstance(typeof(T), true));
            if (c is MonoBehaviour b) b.Wake();
            return c;
        }

        internal Component Attach(Component c)
        {
            c._go = this;
            _components.Add(c);
            return c;
        }

        internal void Wake()
        {
            foreach (MonoBehaviour b in GetComponentsInChildren<MonoBehaviour>()) b.Wake();
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => _components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(_components.OfType<T>());
            foreach (Transform child in transform._children) child.gameObject.Collect(found, includeInactive);
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject _go;
        public GameObject gameObject => _go;
        public Transform transform => _go.transform;
        public override string name { get => _go.name; set => _go.name = value; }
        public T GetComponent<T>() => _go.GetComponent<T>();
        public T[] GetComponents<T>() => _go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => _go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _go.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool _awake, _started;

        internal void Wake()
        {
            if (_awake || _destroyed || !gameObject.activeInHierarchy) return;
            _awake = true;
            Engine.Call(this, "Awake");
        }

        /// <summary>Runs to the first yield at once; <c>yield return null</c> resumes next frame.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            c.Step();
            return c;
        }
    }

    public sealed class Coroutine
    {
        private readonly MonoBehaviour _owner;
        private readonly IEnumerator _routine;
        private int _frame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { _owner = owner; _routine = routine; }

        internal void Step()
        {
            _frame = Time.frameCount;
            // Any yielded value waits exactly one frame in this stub. In Unity, a WaitForSeconds
            // or a nested coroutine holds the routine until it completes.
            if (_routine.MoveNext()) Engine._coroutines.Add(this);
        }

        /// <summary>Stops with its object; else resumes once a later frame has come.</summary>
        internal void Resume()
        {
            if (_frame == Time.frameCount) return;
            Engine._coroutines.Remove(this);
            if (_owner != null && _owner.gameObject.activeInHierarchy) Step();
        }
    }

    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform _parent;
        [NonSerialized] internal readonly List<Transform> _children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent => _parent;

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
            // Only position and rotation are kept. Unity also changes localScale to keep the world
            // scale.
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return _parent == null ? local : _parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (_parent != null) p = _parent.InverseTransformPoint(p);
            Vector3 q = Quaternion.Inverse(localRotation) * (p - localPosition);
            return new Vector3(q.x / localScale.x, q.y / localScale.y, q.z / localScale.z);
        }

        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f);
        public Vector2 anchoredPosition;

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { Vector2 d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { Vector2 d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }

        /// <summary>The size from the anchors' share of the parent's rect plus sizeDelta.</summary>
        public Rect rect
        {
            get
            {
                Vector2 parentSize = _parent is RectTransform p ? p.rect.size : Vector2.zero;
                Vector2 size = Vector2.Scale(parentSize, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
    }

    /// <summary>The stand-in's own frame loop, not a Unity API: the host calls Frame once a frame.</summary>
    public static class Engine
    {
        internal static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// Advances the clock, then calls Update on enabled behaviours of active objects (Start once
        /// before a behaviour's first Update or LateUpdate), resumes coroutines, then calls LateUpdate.
        /// </summary>
        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            Run("Update");
            foreach (Coroutine c in _coroutines.ToList()) c.Resume();
            Run("LateUpdate");
        }

        /// <summary>Destroys every object, as a fresh scene would.</summary>
        public static void Reset()
        {
            foreach (GameObject go in GameObject._all.ToList()) Object.DestroyImmediate(go);
            foreach (Object o in Object._live.ToList()) Object.DestroyImmediate(o);
            _coroutines.Clear();
        }

        private static void Run(string method)
        {
            foreach (MonoBehaviour b in Object.FindObjectsOfType<MonoBehaviour>())
            {
                if (b == null || !b.enabled || !b.gameObject.activeInHierarchy) continue;
                if (!b._started) { b._started = true; Call(b, "Start"); }
                Call(b, method);
            }
        }

        /// <summary>Calls a parameterless method found by name, private ones too, as Unity does.</summary>
        internal static void Call(object target, string method)
        {
            Type type = target.GetType();
            if (!_methods.TryGetValue((type, method), out MethodInfo m))
            {
                for (Type t = type; m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                _methods[(type, method)] = m;
            }
            try { m?.Invoke(target, null); }
            catch (TargetInvocationException e) { Console.WriteLine("[Error  : Unity] " + e.InnerException); }
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Settable in this stub. In Unity the screen size is read-only and follows the window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public sealed class Camera : Behaviour
    {
        public bool orthographic;
        public float orthographicSize = 5f;
        public RenderTexture targetTexture;

        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera");

        /// <summary>Orthographic projection: 0..1 across the view, z the depth in front.</summary>
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            // The orthographic flag is not read: every camera projects orthographically in this
            // stub, while Unity uses a perspective projection when the flag is false.
            Vector3 l = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float h = orthographicSize * 2f;
            float w = h * (targetTexture != null ? (float)targetTexture.width / targetTexture.height : (float)Screen.width / Screen.height);
            return new Vector3(l.x / w + 0.5f, l.y / h + 0.5f, l.z);
        }
    }

    public class Texture : Object
    {
        public int width, height;
        public FilterMode filterMode;
    }

    public sealed class Texture2D : Texture
    {
        private readonly Color[] _pixels;

        public Texture2D(int width, int height) { this.width = width; this.height = height; _pixels = new Color[width * height]; }
        /// <summary>
        /// Format and mipChain are ignored in this stub. Unity builds the texture in that format,
        /// with mipmaps when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }
        /// <summary>
        /// Coordinates outside the texture throw or write into the wrong row in this stub. Unity
        /// clamps or repeats them according to the texture's wrap mode.
        /// </summary>
        public void SetPixel(int x, int y, Color c) => _pixels[y * width + x] = c;
        /// <summary>Nothing to upload: there is no GPU.</summary>
        public void Apply() { }
    }

    public sealed class RenderTexture : Texture
    {
        /// <summary>
        /// Depth is ignored in this stub. Unity creates a depth buffer with that many bits.
        /// </summary>
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
    }

    public sealed class Shader : Object
    {
        public Shader(string name) { this.name = name; }
    }

    /// <summary>A shader with named texture properties, in the order they were set.</summary>
    public sealed class Material : Object
    {
        private readonly List<KeyValuePair<string, Texture>> _textures = new List<KeyValuePair<string, Texture>>();
        public Shader shader;

        public Material(Shader shader) { this.shader = shader; name = shader.name; }
        public Material(Material source) { shader = source.shader; name = source.name; _textures.AddRange(source._textures); }

        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Texture GetTexture(string property) => _textures.FirstOrDefault(p => p.Key == property).Value;
        /// <summary>
        /// Lists only the properties set so far. In Unity it lists every texture property the
        /// material's shader declares.
        /// </summary>
        public string[] GetTexturePropertyNames() => _textures.Select(p => p.Key).ToArray();

        public void SetTexture(string property, Texture texture)
        {
            _textures.RemoveAll(p => p.Key == property);
            _textures.Add(new KeyValuePair<string, Texture>(property, texture));
        }
    }

    public sealed class MeshRenderer : Component
    {
        public Material sharedMaterial;
    }

    public sealed class CanvasRenderer : Component { }
}
