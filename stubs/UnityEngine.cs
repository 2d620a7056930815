// Stand-in for the Unity engine's core module (UnityEngine): objects, hierarchy, the frame loop,
// input and the few value types the plugin uses. No rendering and no layout maths.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Base of every engine object: a registry of live objects in creation order, and the fake
    /// null that a destroyed object compares equal to.
    /// </summary>
    public class Object
    {
        internal static readonly List<Object> live = new List<Object>();
        private string _name = "";
        private bool _destroyed;

        public Object()
        {
            live.Add(this);
        }

        public virtual string name { get => _name; set => _name = value; }

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o._destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destruction takes effect at once here, whereas Unity defers Destroy until the end of the
        /// current frame, so code here sees the object gone on the very next line.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform) Destroy(child.gameObject);
                foreach (var c in go.components.ToList()) Destroy(c);
                go.transform.parentTransform?.children.Remove(go.transform);
            }
            else if (obj is Component c)
            {
                c.gameObject.components.Remove(c);
                // Only OnDestroy is sent here; Unity first sends OnDisable to an enabled behaviour
                // on an active object.
                if (c is MonoBehaviour mb && mb.awoken) mb.Call("OnDestroy");
            }
            obj._destroyed = true;
            live.Remove(obj);
        }

        /// <summary>
        /// Marks a root object as kept across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            // Unity accepts only root objects and warns otherwise; here any object gets the flag,
            // though LoadScene reads it only on roots.
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.keptAcrossScenes = true;
        }

        /// <summary>
        /// Clones the hierarchy with fresh component copies: references into the original point at
        /// the clone, and every event is a new object holding the same listeners.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool instantiateInWorldSpace)
        {
            var map = new Dictionary<Object, Object>();
            var copy = CloneTree(original, map);
            copy.name = original.name + "(Clone)";
            foreach (var c in map.Values.OfType<Component>())
            {
                for (var t = c.GetType(); t != typeof(Object); t = t.BaseType)
                {
                    // Every field is copied, private and unserialized ones included, and
                    // references held inside lists or arrays keep pointing at the original; Unity
                    // copies only serialized data and remaps references inside lists too.
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var value = f.GetValue(c);
                        if (value is Object o && map.TryGetValue(o, out var mapped)) f.SetValue(c, mapped);
                        else if (value is Events.UnityEventBase e) f.SetValue(c, e.Copy());
                    }
                }
            }
            copy.transform.SetParent(parent, instantiateInWorldSpace);
            copy.AwakePending();
            return copy;
        }

        private static GameObject CloneTree(GameObject original, Dictionary<Object, Object> map)
        {
            var go = new GameObject(original.name, original.activeSelf, original.layer);
            map[original] = go;
            foreach (var c in original.components)
            {
                var clone = (Component)c.MemberwiseClone();
                clone.RegisterClone();
                map[c] = clone;
                go.components.Add(clone);
                if (clone is Transform t)
                {
                    go.transform = t;
                    t.children = new List<Transform>();
                }
            }
            foreach (Transform child in original.transform)
            {
                go.transform.children.Add(CloneTree(child.gameObject, map).transform);
            }
            return go;
        }

        private void RegisterClone()
        {
            _destroyed = false;
            live.Add(this);
            if (this is MonoBehaviour mb) mb.awoken = mb.started = false;
        }

        /// <summary>
        /// Live objects of the type on active objects (assets included).
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object
            => live.OfType<T>().Where(o => (o as Component)?.gameObject.activeInHierarchy ?? (o as GameObject)?.activeInHierarchy ?? true).ToArray();

        public static T FindAnyObjectByType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    }

    /// <summary>
    /// Engine objects that are not in a scene: materials, fonts and other assets.
    /// </summary>
    public class ScriptableObject : Object
    {
    }

    public class Material : Object
    {
    }

    public class Camera : Behaviour
    {
    }

    public static class Resources
    {
        /// <summary>
        /// Every live object of the type, inactive ones and assets included.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.live.OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool keptAcrossScenes;
        private bool _active;

        public Transform transform { get; internal set; }
        public int layer { get; set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name, params Type[] components) : this(name, true, 0)
        {
            AttachTransform(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (var t in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(t);
        }

        internal GameObject(string name, bool active, int layer)
        {
            this.name = name;
            _active = active;
            this.layer = layer;
        }

        private void AttachTransform(Transform t)
        {
            t.gameObject = this;
            components.Add(t);
            transform = t;
        }

        /// <summary>
        /// Unity also sends OnEnable or OnDisable to the behaviours; this stub only runs pending
        /// Awake calls on activation and sends nothing on deactivation.
        /// </summary>
        public void SetActive(bool value)
        {
            _active = value;
            if (value) AwakePending();
        }

        /// <summary>
        /// Awake runs once a behaviour's object is active in the hierarchy.
        /// </summary>
        internal void AwakePending()
        {
            if (!activeInHierarchy) return;
            foreach (var mb in components.OfType<MonoBehaviour>().ToList()) mb.AwakeOnce();
            foreach (Transform child in transform) child.gameObject.AwakePending();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour mb && activeInHierarchy) mb.AwakeOnce();
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return new T[0];
            var found = components.OfType<T>().ToList();
            foreach (Transform child in transform) found.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            return found.ToArray();
        }

        /// <summary>
        /// Unity by default skips components on inactive objects; this walk returns the nearest
        /// match whatever the objects' activity.
        /// </summary>
        public T GetComponentInParent<T>() where T : class
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }

        /// <summary>
        /// The first active object with this name.
        /// </summary>
        public static GameObject Find(string name) => live.OfType<GameObject>().FirstOrDefault(g => g.activeInHierarchy && g.name == name);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    /// <summary>
    /// Scripts: Awake when added to an active object, then Start once and Update every frame while
    /// active and enabled.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool started;

        /// <summary>
        /// No OnEnable is ever sent in this stub; Unity sends it right after Awake to an enabled
        /// behaviour.
        /// </summary>
        internal void AwakeOnce()
        {
            if (awoken) return;
            awoken = true;
            Call("Awake");
        }

        internal void Call(string message)
        {
            for (var t = GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try
                {
                    m.Invoke(this, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogError(e.InnerException);
                }
                return;
            }
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentTransform;
        internal List<Transform> children = new List<Transform>();

        public Transform parent { get => parentTransform; set => SetParent(value, true); }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            gameObject.AwakePending();
        }

        public void DetachChildren()
        {
            foreach (var child in children.ToList()) child.SetParent(null, true);
        }

        public bool IsChildOf(Transform other)
        {
            for (var t = this; t != null; t = t.parent)
                if (t == other) return true;
            return false;
        }

        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t?.children.FirstOrDefault(c => c.name == part);
            }
            return t;
        }

        /// <summary>
        /// A root gives 0 here; Unity gives its index among the scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => parent == null ? 0 : parent.children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (parent == null) return;
            parent.children.Remove(this);
            parent.children.Insert(Math.Min(Math.Max(index, 0), parent.children.Count), this);
        }

        /// <summary>
        /// Enumerates a copy of the children, so destroying them while enumerating is safe.
        /// </summary>
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        /// <summary>
        /// This is always an all-zero rectangle, while Unity computes it from anchors, offsets and
        /// the parent's size. The other properties are stored apart, so setting sizeDelta does not
        /// change offsetMin or offsetMax as it would in Unity.
        /// </summary>
        public Rect rect => new Rect();
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// Without layout maths the rectangle is taken as a full-screen canvas of Screen's size,
        /// its origin at the centre.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = screenPoint - new Vector2(Screen.width / 2f, Screen.height / 2f);
            return rect != null;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed here, unlike Unity, which reports the game window's current size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }

        /// <summary>
        /// Empty here; Unity runs the pending layout and canvas rebuilds.
        /// </summary>
        public static void ForceUpdateCanvases()
        {
        }
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight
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

        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public override string ToString() => $"({x:F1}, {y:F1})";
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
    }

    public struct Rect
    {
        public float height { get; set; }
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

        public static Color white => new Color(1, 1, 1, 1);
        public static Color clear => new Color(0, 0, 0, 0);
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public struct Color32
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        /// <summary>
        /// Components are not clamped, so a value above 1 wraps when cast to byte; Unity clamps
        /// each component to 0..1 first.
        /// </summary>
        public static implicit operator Color32(Color c)
            => new Color32((byte)Math.Round(c.r * 255), (byte)Math.Round(c.g * 255), (byte)Math.Round(c.b * 255), (byte)Math.Round(c.a * 255));
    }

    public class RectOffset
    {
        public int left;
        public int right;
        public int top;
        public int bottom;

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Round(float f) => (float)Math.Round(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public static class Time
    {
        /// <summary>
        /// Seconds since start; the frame loop adds a sixtieth of a second a frame.
        /// </summary>
        public static float unscaledTime { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }

    /// <summary>
    /// The keys, mouse buttons and virtual buttons are the ones the host holds down this frame.
    /// Each patched method has one overload and is never inlined.
    /// </summary>
    public static class Input
    {
        /// <summary>
        /// Host side: the keys going down this frame; mouse button n is KeyCode.Mouse0 + n.
        /// </summary>
        public static readonly HashSet<KeyCode> keys = new HashSet<KeyCode>();
        /// <summary>
        /// Host side: the virtual buttons (such as "Fire1") going down this frame.
        /// </summary>
        public static readonly HashSet<string> buttons = new HashSet<string>();
        public static Vector3 mousePosition { get; set; }
        /// <summary>
        /// Host side: the object a renderer would find under the pointer; the raycasters test it.
        /// </summary>
        public static GameObject objectUnderPointer { get; set; }

        public static bool GetKey(KeyCode key) => keys.Contains(key);
        public static bool GetKeyDown(KeyCode key) => keys.Contains(key);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GetMouseButton(int button) => keys.Contains(KeyCode.Mouse0 + button);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GetMouseButtonDown(int button) => keys.Contains(KeyCode.Mouse0 + button);

        /// <summary>
        /// True whenever the button is in the set, so on the same frames as GetMouseButtonDown;
        /// Unity reports true only in the frame the button is released.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GetMouseButtonUp(int button) => keys.Contains(KeyCode.Mouse0 + button);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GetButton(string buttonName) => buttons.Contains(buttonName);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GetButtonDown(string buttonName) => buttons.Contains(buttonName);
    }

    /// <summary>
    /// The host's side of the engine: runs one frame, as the player loop does.
    /// </summary>
    public static class PlayerLoop
    {
        /// <summary>
        /// Start once, then Update, on active enabled behaviours in creation order; then the keys
        /// and buttons of this frame are released.
        /// </summary>
        public static void Frame()
        {
            var behaviours = Object.live.OfType<MonoBehaviour>().ToList();
            foreach (var b in behaviours.Where(Runs).Where(b => !b.started))
            {
                b.started = true;
                b.Call("Start");
            }
            foreach (var b in behaviours.Where(b => Runs(b) && b.started)) b.Call("Update");
            Time.unscaledTime += 1f / 60f;
            Input.keys.Clear();
            Input.buttons.Clear();
        }

        private static bool Runs(MonoBehaviour b) => b && b.awoken && b.enabled && b.gameObject.activeInHierarchy;

        /// <summary>
        /// The root objects, in creation order.
        /// </summary>
        public static GameObject[] Roots() => Object.live.OfType<GameObject>().Where(g => g.transform.parent == null).ToArray();
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }
}
