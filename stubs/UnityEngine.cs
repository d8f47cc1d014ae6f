// Stand-in for the Unity engine (UnityEngine): a plain object, component and transform hierarchy with
// the MonoBehaviour messages, the math types, Time, Cursor, textures, sprites and Resources.
// There is no renderer, physics or scene file: Host (Host.cs) drives the frames.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new();

        [NonSerialized] internal bool destroyed;

        public Object() => Live.Add(this);

        public virtual string name { get; set; } = string.Empty;

        public static bool operator ==(Object? a, Object? b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object? a, Object? b) => !(a == b);

        public override bool Equals(object? other) => other is Object o ? this == o : other is null && destroyed;

        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Gives just the name, while Unity adds the type in parentheses, as in 'Panel
        /// (UnityEngine.GameObject)'.
        /// </summary>
        public override string ToString() => name;

        /// <summary>
        /// Destroys at once; Unity defers Destroy to the end of the frame, and only
        /// DestroyImmediate acts at once.
        /// </summary>
        public static void Destroy(Object? target) => DestroyImmediate(target);

        public static void DestroyImmediate(Object? target)
        {
            switch (target)
            {
                case null:
                    return;
                case GameObject gameObject:
                    gameObject.DestroyHierarchy();
                    break;
                case Transform:
                    throw new InvalidOperationException("Destroying the transform component is not allowed.");
                case Component component:
                    component.gameObject.RemoveComponent(component);
                    break;
                default:
                    target.MarkDestroyed();
                    break;
            }
        }

        /// <summary>
        /// Only a GameObject is marked here. Unity also accepts a component and keeps its
        /// GameObject, and it warns when the object is not a root.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            if (target is GameObject gameObject)
            {
                gameObject.keptOnLoad = true;
            }
        }

        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var copies = new Dictionary<Object, Object>();
            var clone = original.CopyStructure(copies);
            foreach (var pair in copies)
            {
                if (pair.Key is Component source)
                {
                    CopyFields(source, (Component)pair.Value, copies);
                }
            }

            clone.name = original.name + "(Clone)";
            clone.transform.SetParent(parent, false);
            // Every copied MonoBehaviour gets Awake here, even on an inactive GameObject, and all
            // Awake calls come before any OnEnable. Unity skips Awake on inactive objects until
            // they are activated, and it sends each object's OnEnable right after that object's
            // Awake.
            foreach (var component in copies.Values.OfType<MonoBehaviour>().ToList())
            {
                component.RunAwake();
            }

            foreach (var component in copies.Values.OfType<MonoBehaviour>().ToList())
            {
                if (component.gameObject.activeInHierarchy)
                {
                    component.Message("OnEnable");
                }
            }

            return clone;
        }

        internal void MarkDestroyed()
        {
            destroyed = true;
            Live.Remove(this);
        }

        // Serialized state: value types, strings and object references (pointed at the copies).
        private static void CopyFields(Component source, Component target, Dictionary<Object, Object> copies)
        {
            for (var type = source.GetType(); type != typeof(Component); type = type.BaseType!)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Unity copies only public or [SerializeField] fields, along with lists and
                    // arrays of serializable types. Here every field not marked [NonSerialized] is
                    // copied, private ones included, while lists and arrays keep whatever the new
                    // component's constructor gave them.
                    if (field.IsNotSerialized)
                    {
                        continue;
                    }

                    object? value = field.GetValue(source);
                    if (value is Object reference)
                    {
                        field.SetValue(target, copies.TryGetValue(reference, out var copy) ? copy : reference);
                    }
                    else if (value == null || field.FieldType.IsValueType || value is string)
                    {
                        field.SetValue(target, value);
                    }
                }
            }
        }
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new();
        [NonSerialized] internal bool keptOnLoad;
        private bool _activeSelf = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            var transformType = components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform);
            transform = (Transform)Attach(transformType);
            foreach (var type in components.Where(type => type != typeof(RectTransform)))
            {
                AddComponent(type);
            }
        }

        public Transform transform { get; }

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject gameObject => this;

        public void SetActive(bool value)
        {
            if (_activeSelf == value)
            {
                return;
            }

            var before = transform.GetComponentsInChildren<MonoBehaviour>(true).Select(b => (b, b.gameObject.activeInHierarchy)).ToList();
            _activeSelf = value;
            foreach (var (behaviour, wasActive) in before)
            {
                if (wasActive != behaviour.gameObject.activeInHierarchy)
                {
                    behaviour.Message(wasActive ? "OnDisable" : "OnEnable");
                }
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = Attach(type);
            // Awake runs at once even when the GameObject is inactive, whereas Unity waits until
            // the object is first activated. SetActive here never sends Awake.
            if (component is MonoBehaviour behaviour)
            {
                behaviour.RunAwake();
                if (activeInHierarchy && !behaviour.destroyed)
                {
                    behaviour.Message("OnEnable");
                }
            }

            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault()!;

        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);

        private Component Attach(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true)!;
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        internal void RemoveComponent(Component component)
        {
            if (component is MonoBehaviour behaviour && activeInHierarchy)
            {
                behaviour.Message("OnDisable");
            }

            component.Message("OnDestroy");
            components.Remove(component);
            component.MarkDestroyed();
        }

        internal void DestroyHierarchy()
        {
            if (destroyed)
            {
                return;
            }

            foreach (var child in transform.children.ToList())
            {
                child.gameObject.DestroyHierarchy();
            }

            foreach (var component in components.ToList())
            {
                if (component is not Transform)
                {
                    RemoveComponent(component);
                }
            }

            transform.parent?.children.Remove(transform);
            transform.MarkDestroyed();
            MarkDestroyed();
        }

        internal GameObject CopyStructure(Dictionary<Object, Object> copies)
        {
            var copy = new GameObject(name, transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            copy._activeSelf = _activeSelf;
            copies[transform] = copy.transform;
            foreach (var component in components.Where(c => c is not Transform))
            {
                copies[component] = copy.Attach(component.GetType());
            }

            foreach (var child in transform.children)
            {
                child.gameObject.CopyStructure(copies).transform.SetParent(copy.transform, false);
            }

            return copy;
        }
    }

    public class Component : Object
    {
        [NonSerialized] private GameObject? _gameObject;

        public GameObject gameObject
        {
            get => _gameObject!;
            internal set => _gameObject = value;
        }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault()!;

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform node, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !node.gameObject.activeInHierarchy)
            {
                return;
            }

            found.AddRange(node.gameObject.components.OfType<T>());
            foreach (var child in node.children)
            {
                Collect(child, includeInactive, found);
            }
        }

        internal void Message(string method)
        {
            for (var type = GetType(); type != null && type != typeof(Component); type = type.BaseType)
            {
                var handler = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (handler != null)
                {
                    try
                    {
                        handler.Invoke(this, null);
                    }
                    catch (TargetInvocationException exception)
                    {
                        // Unity logs an exception thrown by a message and goes on.
                        Console.WriteLine(exception.InnerException);
                    }

                    return;
                }
            }
        }
    }

    /// <summary>
    /// There is no enabled flag here, unlike Unity's Behaviour, so only GameObject activity decides
    /// OnEnable and OnDisable.
    /// </summary>
    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool started;

        internal void RunAwake() => Message("Awake");
    }

    public class Transform : Component
    {
        [NonSerialized] internal readonly List<Transform> children = new();
        [NonSerialized] private Transform? _parent;

        public Vector3 localScale = new(1f, 1f, 1f);

        public Transform? parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform? newParent, bool worldPositionStays)
        {
            _parent?.children.Remove(this);
            _parent = newParent;
            newParent?.children.Add(this);
        }

        /// <summary>
        /// Matches direct children by exact name only, while Unity's Find also takes a path such as
        /// 'Panel/Rows'.
        /// </summary>
        public Transform? Find(string childName) => children.FirstOrDefault(child => child.gameObject.name == childName);

        public void SetAsLastSibling()
        {
            if (_parent != null)
            {
                _parent.children.Remove(this);
                _parent.children.Add(this);
            }
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin;
        public Vector2 anchorMax;
        public Vector2 pivot;
        public Vector2 sizeDelta;
        public Vector2 anchoredPosition;
        public Vector2 offsetMin;
        public Vector2 offsetMax;
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new(0f, 0f);
        public static Vector2 one => new(1f, 1f);
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 up => new(0f, 1f, 0f);

        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);

        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);

        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
    }

    public struct Vector4
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Vector4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new(1f, 1f, 1f, 1f);
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);

        public static float Min(float a, float b) => Math.Min(a, b);

        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;

        public static int RoundToInt(float value) => (int)Math.Round(value);

        public static float Sqrt(float value) => (float)Math.Sqrt(value);
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }

        public static float timeScale { get; set; } = 1f;
    }

    public static class Application
    {
        /// <summary>Where the game keeps its saved files; the host may point it elsewhere.</summary>
        public static string persistentDataPath { get; set; } = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "PEAK");
    }

    public enum CursorLockMode
    {
        None,
        Locked,
        Confined
    }

    public static class Cursor
    {
        /// <summary>
        /// The defaults here are Locked and hidden, while Unity starts with CursorLockMode.None and
        /// a visible cursor.
        /// </summary>
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;

        public static bool visible { get; set; }
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum SpriteMeshType
    {
        FullRect,
        Tight
    }

    public class Texture : Object
    {
        public int width { get; protected set; }

        public int height { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D? _white;
        private readonly byte[] _data;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _data = new byte[width * height * 4];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null)
                {
                    _white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    _white.LoadRawTextureData(Enumerable.Repeat((byte)255, 64).ToArray());
                }

                return _white;
            }
        }

        public void SetPixel(int x, int y, Color color)
        {
            int at = (y * width + x) * 4;
            _data[at] = ToByte(color.r);
            _data[at + 1] = ToByte(color.g);
            _data[at + 2] = ToByte(color.b);
            _data[at + 3] = ToByte(color.a);
        }

        public void LoadRawTextureData(byte[] data) => Array.Copy(data, _data, _data.Length);

        public byte[] GetRawTextureData() => (byte[])_data.Clone();

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }

        private static byte ToByte(float value) => (byte)Math.Round(Mathf.Clamp01(value) * 255f);
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; } = null!;

        /// <summary>
        /// Keeps only the texture; the rect, pivot and pixels-per-unit arguments are ignored.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new() { texture = texture };

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
            => Create(texture, rect, pivot, pixelsPerUnit);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }
}
