// Stand-in for the UnityEngine core module: objects with Unity's destroyed-object null check,
// GameObjects holding components and children, transforms with paths, behaviours with their
// Awake/OnDisable/OnDestroy/LateUpdate messages, the value types, Time, Resources, JsonUtility
// (handing on to Newtonsoft.Json), textures and sprites. Nothing is rendered. Destroy acts at once
// rather than at the end of the frame; Frame plays the engine's per-frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        private static readonly List<Object> live = new List<Object>();
        private bool destroyed;
        public Object() { live.Add(this); }
        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        internal bool IsAlive => !destroyed;
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        public static void Destroy(Object obj)
        {
            if (!obj) return;
            // A Transform is marked dead here like any other component; Unity refuses to destroy a
            // Transform on its own and logs an error instead.
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component component) component.DestroyComponent();
            else obj.MarkDestroyed();
        }
        internal Object CloneObject()
        {
            var copy = (Object)MemberwiseClone();
            live.Add(copy);
            return copy;
        }
        internal void MarkDestroyed() { destroyed = true; live.Remove(this); }
        internal static IEnumerable<T> Live<T>() where T : Object => live.OfType<T>().ToArray();

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var source = original is Component c ? c.gameObject : original as GameObject;
            // Unity can also copy a ScriptableObject or other asset; here anything other than a
            // GameObject or component throws.
            if (source == null) throw new ArgumentException("Only GameObjects and components can be instantiated");
            var map = new Dictionary<Object, Object>();
            var copy = source.CloneTree(map);
            copy.name = source.name + "(Clone)";
            foreach (var component in map.Values.OfType<Component>()) component.Remap(map);
            copy.transform.SetParent(parent, worldPositionStays);
            // Only Awake is sent, and only in an active hierarchy; Unity would also send OnEnable,
            // which this stub never sends anywhere.
            foreach (var behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true)) behaviour.SendAwake();
            return (T)map[original];
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;
        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            var rect = components.Contains(typeof(RectTransform));
            Attach(rect ? new RectTransform() : new Transform());
            foreach (var type in components.Where(t => t != typeof(RectTransform) && t != typeof(Transform))) AddComponent(type);
        }
        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (active == value) return;
            // OnDisable goes to every live behaviour in the active part of the tree, enabled or
            // not, where Unity sends it only to enabled ones; activating sends nothing here, where
            // Unity sends Awake and OnEnable.
            var behaviours = value ? null : GetComponentsInChildren<MonoBehaviour>(false);
            active = value;
            if (behaviours != null) foreach (var b in behaviours) b.SendMessageTo("OnDisable");
        }
        private Component Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var component = Attach((Component)Activator.CreateInstance(type, true));
            if (component is MonoBehaviour behaviour) behaviour.SendAwake();
            return component;
        }
        public T GetComponent<T>() => components.Where(c => c.IsAlive).OfType<T>().FirstOrDefault();
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);

        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name) { active = active };
            copy.components.Clear();
            foreach (var component in components)
            {
                var clone = component.CloneComponent();
                map[component] = copy.Attach(clone);
            }
            map[this] = copy;
            foreach (Transform child in transform) child.gameObject.CloneTree(map).transform.SetParent(copy.transform, false);
            return copy;
        }
        internal void DestroyTree()
        {
            foreach (Transform child in transform.Cast<Transform>().ToArray()) child.gameObject.DestroyTree();
            foreach (var component in components.ToArray()) component.DestroyComponent();
            transform.SetParent(null, false);
            MarkDestroyed();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        /// <summary>A component's name is its GameObject's.</summary>
        public override string name { get => gameObject?.name ?? ""; set { if (gameObject != null) gameObject.name = value; } }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>()
        {
            // Inactive GameObjects are searched too; Unity's GetComponentInParent skips them
            // unless asked to include inactive ones.
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        private static void Collect<T>(Transform at, bool includeInactive, List<T> found)
        {
            // Activity is judged by activeSelf from the starting object down, so objects under an
            // inactive parent still count; Unity goes by activeInHierarchy.
            if (!includeInactive && !at.gameObject.activeSelf) return;
            found.AddRange(at.gameObject.components.Where(c => c.IsAlive).OfType<T>());
            foreach (Transform child in at) Collect(child, includeInactive, found);
        }
        internal Component CloneComponent()
        {
            var copy = (Component)CloneObject();
            copy.ResetCopy();
            return copy;
        }
        internal virtual void ResetCopy() { }
        /// <summary>Points fields that referred into the copied tree at the copies; events start empty.</summary>
        internal virtual void Remap(Dictionary<Object, Object> map)
        {
            for (var type = GetType(); type != typeof(Component); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var value = field.GetValue(this);
                    if (value is Object o && map.TryGetValue(o, out var mapped)) field.SetValue(this, mapped);
                    else if (value is Events.UnityEvent) field.SetValue(this, Activator.CreateInstance(value.GetType()));
                }
        }
        internal virtual void DestroyComponent()
        {
            if (!IsAlive) return;
            if (this is MonoBehaviour behaviour) behaviour.SendMessageTo("OnDestroy");
            MarkDestroyed();
        }
    }

    public class Transform : Component, IEnumerable
    {
        private Transform parentTransform;
        private List<Transform> children = new List<Transform>();
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent => parentTransform != null && parentTransform.IsAlive ? parentTransform : null;
        public int childCount => children.Count;
        /// <summary>
        /// worldPositionStays is ignored and localScale stays as set; Unity with true would change
        /// it to keep the world scale.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
        }
        public Transform Find(string path)
        {
            var at = this;
            foreach (var part in path.Split('/'))
            {
                at = at.children.FirstOrDefault(c => c.gameObject.name == part);
                if (at == null) return null;
            }
            return at;
        }
        public bool IsChildOf(Transform other)
        {
            for (var t = this; t != null; t = t.parent) if (t == other) return true;
            return false;
        }
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
        internal override void Remap(Dictionary<Object, Object> map) { }
        internal override void ResetCopy()
        {
            children = new List<Transform>();
            parentTransform = null;
        }
    }

    public class RectTransform : Transform
    {
        /// <summary>
        /// A settable screen size for root rects; Unity takes it from the display, and a
        /// CanvasScaler there would rescale the canvas, which nothing does here.
        /// </summary>
        public static Vector2 ScreenSize = new Vector2(1920, 1080);
        public Vector2 anchorMin { get; set; } = new Vector2(.5f, .5f);
        public Vector2 anchorMax { get; set; } = new Vector2(.5f, .5f);
        public Vector2 pivot { get; set; } = new Vector2(.5f, .5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 offsetMin
        {
            get => new Vector2(anchoredPosition.x - sizeDelta.x * pivot.x, anchoredPosition.y - sizeDelta.y * pivot.y);
            set
            {
                var shift = new Vector2(value.x - offsetMin.x, value.y - offsetMin.y);
                sizeDelta = new Vector2(sizeDelta.x - shift.x, sizeDelta.y - shift.y);
                anchoredPosition = new Vector2(anchoredPosition.x + shift.x * (1 - pivot.x), anchoredPosition.y + shift.y * (1 - pivot.y));
            }
        }
        public Vector2 offsetMax
        {
            get => new Vector2(anchoredPosition.x + sizeDelta.x * (1 - pivot.x), anchoredPosition.y + sizeDelta.y * (1 - pivot.y));
            set
            {
                var shift = new Vector2(value.x - offsetMax.x, value.y - offsetMax.y);
                sizeDelta = new Vector2(sizeDelta.x + shift.x, sizeDelta.y + shift.y);
                anchoredPosition = new Vector2(anchoredPosition.x + shift.x * pivot.x, anchoredPosition.y + shift.y * pivot.y);
            }
        }
        /// <summary>A root rect (a screen-space canvas) spans the screen; others follow anchors and sizeDelta.</summary>
        public Rect rect
        {
            get
            {
                if (!(parent is RectTransform outer)) return new Rect(0, 0, ScreenSize.x, ScreenSize.y);
                var size = outer.rect.size;
                float w = size.x * (anchorMax.x - anchorMin.x) + sizeDelta.x, h = size.y * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-w * pivot.x, -h * pivot.y, w, h);
            }
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => IsAlive && enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal void SendAwake() { if (gameObject.activeInHierarchy) SendMessageTo("Awake"); }
        internal void SendMessageTo(string message)
        {
            for (var type = GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null) { method.Invoke(this, null); return; }
            }
        }
    }

    public class ScriptableObject : Object { }

    /// <summary>The engine's frame: Next starts one (Time moves on), LateUpdate ends it by sending
    /// LateUpdate to every active, enabled behaviour.</summary>
    public static class Frame
    {
        public static void Next(float seconds = 1f / 60)
        {
            Time.frameCount++;
            Time.unscaledTime += seconds;
        }
        public static void LateUpdate()
        {
            foreach (var behaviour in Object.Live<MonoBehaviour>())
                if (behaviour.isActiveAndEnabled) behaviour.SendMessageTo("LateUpdate");
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public static class Application
    {
        /// <summary>
        /// A fixed, settable string here; in Unity it is read-only and comes from the player
        /// settings.
        /// </summary>
        public static string version { get; set; } = "0.8.71";
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
        /// <summary>Stand-in only: makes an asset loadable under a path, as the game's build would.</summary>
        public static void Register(string path, Object asset) => assets[path] = asset;
        public static T Load<T>(string path) where T : Object => assets.TryGetValue(path, out var asset) ? asset as T : null;
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live<T>().ToArray();
    }

    public static class JsonUtility
    {
        /// <summary>
        /// Newtonsoft writes public properties and skips private [SerializeField] fields; Unity's
        /// JsonUtility writes only public and [SerializeField] fields, so the output can differ.
        /// </summary>
        public static string ToJson(object obj) => Newtonsoft.Json.JsonConvert.SerializeObject(obj);
    }

    public class Material : Object { }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
    }

    public static class ImageConversion
    {
        /// <summary>Reads the size from a PNG's header; anything else is refused. Pixels are not decoded.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            // Unity's LoadImage also accepts JPG data, which is refused here.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature)) return false;
            int Read(int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
            tex.width = Read(16);
            tex.height = Read(20);
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector4 border { get; private set; }
        /// <summary>
        /// The pivot argument is dropped and the border is zero; Unity keeps the pivot on the
        /// sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
        /// <summary>Stand-in only: a named sprite with a nine-slice border, as the game's atlases hold.</summary>
        public static Sprite Named(string name, Vector4 border = default) => new Sprite { name = name, border = border };
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        /// <summary>
        /// Trailing zeros are dropped, so (1, 0.5); Unity's ToString pads to two decimals, giving
        /// (1.00, 0.50).
        /// </summary>
        public override string ToString() => $"({x:0.##}, {y:0.##})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 operator *(Vector3 v, float f) => new Vector3(v.x * f, v.y * f, v.z * f);
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Vector4 zero => default;
        /// <summary>
        /// Components must match exactly here; Unity's Vector4 and Color equality allow a tiny
        /// difference.
        /// </summary>
        public static bool operator ==(Vector4 a, Vector4 b) => a.x == b.x && a.y == b.y && a.z == b.z && a.w == b.w;
        public static bool operator !=(Vector4 a, Vector4 b) => !(a == b);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Vector2 size => new Vector2(width, height);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
        public static Color clear => new Color(0, 0, 0, 0);
        public static bool operator ==(Color x, Color y) => x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a;
        public static bool operator !=(Color x, Color y) => !(x == y);
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Min(params float[] values) => values.Min();
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), 1.1E-44f);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (var listener in listeners.ToArray()) listener(); }
    }
}
