// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.SceneManagement, UnityEngine.Events):
// only the members the plug-in uses, with no rendering, physics or asset loading. PlayerLoop.RunFrame plays the engine's frame.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        bool destroyed;
        public virtual string name { get; set; } = "";
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        /// <summary>
        /// Destruction happens at once here, with OnDisable and OnDestroy sent immediately; Unity
        /// defers it to the end of the current frame.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!o) return;
            if (o is GameObject go) go.DestroyTree();
            else if (o is Component c) c.gameObject.Remove(c);
            o.destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool activeSelf = true;
        public Transform transform { get; }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.owner = this;
            PlayerLoop.objects.Add(this);
            foreach (var type in components) if (type != typeof(RectTransform)) AddComponent(type);
        }
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes here; Unity also sends OnEnable or OnDisable to the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.owner = this;
            components.Add(c);
            // Awake is sent even when the object is inactive in its hierarchy, unlike Unity, which
            // waits until it becomes active.
            PlayerLoop.Send(c, "Awake");
            return c;
        }
        public T GetComponent<T>() => transform is T t ? t : components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
        /// <summary>
        /// Inactive children are included here; Unity's parameterless GetComponentsInChildren skips
        /// inactive objects.
        /// </summary>
        public T[] GetComponentsInChildren<T>() => components.Prepend(transform).Where(c => c).OfType<T>().Concat(transform.children.SelectMany(t => t.gameObject.GetComponentsInChildren<T>())).ToArray();
        internal void Remove(Component c)
        {
            if (activeInHierarchy) PlayerLoop.Send(c, "OnDisable");
            PlayerLoop.Send(c, "OnDestroy");
            components.Remove(c);
        }
        internal void DestroyTree()
        {
            foreach (var child in transform.children.ToArray()) Destroy(child.gameObject);
            foreach (var c in components.ToArray()) Destroy(c);
            Destroy(transform);
            transform.SetParent(null, false);
            PlayerLoop.objects.Remove(this);
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>();
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        public void Invoke(string methodName, float time) => PlayerLoop.invokes.Add((this, methodName, Time.time + time));
        public void CancelInvoke(string methodName) => PlayerLoop.invokes.RemoveAll(i => i.target == this && i.method == methodName);
        public bool IsInvoking(string methodName) => PlayerLoop.invokes.Any(i => i.target == this && i.method == methodName);
    }

    /// <summary>The engine's frame: Update, LateUpdate, OnGUI on live behaviours, then the Invokes that are due.</summary>
    public static class PlayerLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<(MonoBehaviour target, string method, float at)> invokes = new List<(MonoBehaviour, string, float)>();
        static double last = Time.realtimeSinceStartupAsDouble;
        public static IEnumerable<GameObject> Objects => objects.ToArray();
        /// <summary>
        /// No Start message is sent, unlike Unity, which calls Start before a behaviour's first
        /// Update, and OnGUI runs once per frame where Unity may call it several times.
        /// </summary>
        public static void RunFrame()
        {
            double now = Time.realtimeSinceStartupAsDouble;
            Time.deltaTime = (float)(now - last); Time.time += Time.deltaTime; last = now;
            var live = objects.Where(o => o.activeInHierarchy).SelectMany(o => o.components).OfType<MonoBehaviour>().ToArray();
            foreach (var message in new[] { "Update", "LateUpdate", "OnGUI" })
            {
                if (message == "OnGUI") GUI.drawn.Clear();
                foreach (var b in live) if (b && b.gameObject.activeInHierarchy) Send(b, message);
            }
            GUI.clicks.Clear();
            foreach (var due in invokes.Where(i => i.at <= Time.time).ToArray())
                if (invokes.Remove(due) && due.target) Send(due.target, due.method);
            Input.down.Clear();
        }
        internal static void Send(Component c, string message)
        {
            for (var type = c.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                // As in the engine, a throwing message is logged and the frame goes on.
                try { method.Invoke(c, null); } catch (TargetInvocationException e) { System.Console.Error.WriteLine(e.InnerException); }
                return;
            }
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion rotation => parent == null ? localRotation : parent.rotation * localRotation;
        public Vector3 position
        {
            // localScale is left out of position here, while Unity also scales the local position
            // by the parents' scale.
            get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
            set => localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
        }
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            var world = position;
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
            if (worldPositionStays) position = world;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(.5f, .5f);
        public Vector2 anchorMax { get; set; } = new Vector2(.5f, .5f);
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(.5f, .5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        /// <summary>A canvas covers the screen; other rects take their size and their share of the parent's.</summary>
        public Rect rect
        {
            get
            {
                if (gameObject.GetComponent<Canvas>() != null) return new Rect(0, 0, Screen.width, Screen.height);
                var outer = (parent as RectTransform)?.rect.size ?? Vector2.zero;
                // x and y are always 0 here, while Unity places the rect at minus pivot times
                // size.
                return new Rect(0, 0, sizeDelta.x + (anchorMax.x - anchorMin.x) * outer.x, sizeDelta.y + (anchorMax.y - anchorMin.y) * outer.y);
            }
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 down => new Vector3(0, -1, 0);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);
        /// <summary>Degrees, applied in Unity's order: z, then x, then y.</summary>
        public static Quaternion Euler(Vector3 e)
        {
            Quaternion Axis(float deg, float ax, float ay, float az) { double h = deg * Math.PI / 360; float s = (float)Math.Sin(h); return new Quaternion(ax * s, ay * s, az * s, (float)Math.Cos(h)); }
            return Axis(e.y, 0, 1, 0) * Axis(e.x, 1, 0, 0) * Axis(e.z, 0, 0, 1);
        }
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t);
            double dot = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
            if (dot < 0) { dot = -dot; b = new Quaternion(-b.x, -b.y, -b.z, -b.w); }
            double wa = 1 - t, wb = t;
            if (dot < .9995) { double th = Math.Acos(dot), s = Math.Sin(th); wa = Math.Sin((1 - t) * th) / s; wb = Math.Sin(t * th) / s; }
            return new Quaternion((float)(wa * a.x + wb * b.x), (float)(wa * a.y + wb * b.y), (float)(wa * a.z + wb * b.z), (float)(wa * a.w + wb * b.w));
        }
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var r = q * new Quaternion(v.x, v.y, v.z, 0) * Inverse(q);
            return new Vector3(r.x, r.y, r.z);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color clear => new Color(0, 0, 0, 0);
        public static Color black => new Color(0, 0, 0, 1);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Vector2 size => new Vector2(width, height);
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Clamp(float v, float min, float max) => Math.Clamp(v, min, max);
        public static float Clamp01(float v) => Math.Clamp(v, 0f, 1f);
        public static float MoveTowards(float current, float target, float maxDelta) => Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
        public static float Sin(float f) => (float)Math.Sin(f);
    }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        public static double realtimeSinceStartupAsDouble => clock.Elapsed.TotalSeconds;
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Screen size is fixed at 1920 by 1080, unlike Unity, which reports the actual window.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    /// <summary>Keys held and keys pressed this frame, fed by the host.</summary>
    public static class Input
    {
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static void Press(KeyCode key) { if (held.Add(key)) down.Add(key); }
        public static void Release(KeyCode key) => held.Remove(key);
    }

    public enum KeyCode { None, Return, Escape, R, T, LeftAlt, RightAlt }

    public enum HumanBodyBones { Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftUpperArm, RightUpperArm }

    /// <summary>IMGUI: what OnGUI draws this frame can be read back, and a click on a button's label can be fed.</summary>
    public static class GUI
    {
        internal static readonly List<string> drawn = new List<string>();
        internal static readonly HashSet<string> clicks = new HashSet<string>();
        public static IEnumerable<string> Drawn => drawn.ToArray();
        public static void Click(string text) => clicks.Add(text);
        public static void Box(Rect position, string text) => drawn.Add(text);
        public static void Label(Rect position, string text) => drawn.Add(text);
        public static bool Button(Rect position, string text) { drawn.Add(text); return clicks.Remove(text); }
    }

    public class Animator : Behaviour { }
    public class AudioClip : Object { }
    public class Font : Object { }
    public class CanvasGroup : Behaviour { public float alpha { get; set; } = 1f; }
    public enum RenderMode { ScreenSpaceOverlay }
    public enum TextAnchor { UpperLeft }
    public class Canvas : Behaviour { public RenderMode renderMode { get; set; } public int sortingOrder { get; set; } }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        /// <summary>
        /// Plays nothing here; Unity plays the clip once at the given volume scale.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Unity's Camera.main returns the first enabled camera tagged MainCamera; this stub takes
        /// any camera on an active object, with no tag check.
        /// </summary>
        public static Camera main => PlayerLoop.objects.Where(o => o.activeInHierarchy).Select(o => o.GetComponent<Camera>()).FirstOrDefault(c => c);
        /// <summary>A plain pinhole projection looking along the camera's forward axis.</summary>
        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            var local = Quaternion.Inverse(transform.rotation) * (world - transform.position);
            if (local.z <= 0) return new Vector3(0, 0, local.z);
            // Unity projects with the camera's field of view; this stub uses a fixed scale of the
            // screen height and returns (0, 0, z) for points at or behind the camera.
            return new Vector3(Screen.width / 2f + local.x / local.z * Screen.height, Screen.height / 2f + local.y / local.z * Screen.height, local.z);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { public string name { get; internal set; } }
    public static class SceneManager
    {
        static Scene active = new Scene { name = "start" };
        public static Scene GetActiveScene() => active;
        /// <summary>
        /// The scene switch is immediate and destroys no objects here; Unity completes LoadScene in
        /// the next frame and destroys objects not marked to persist.
        /// </summary>
        public static void LoadScene(string name) => active = new Scene { name = name };
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction action) => listeners.Add(action);
        public void Invoke() { foreach (var l in listeners.ToArray()) l(); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour { public Color color { get; set; } public bool raycastTarget { get; set; } = true; }
    public class Image : Graphic { }
    public class Text : Graphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        /// <summary>
        /// Counts only explicit line breaks, times font size times 1.2; Unity measures with the
        /// font and wraps to the rect width.
        /// </summary>
        public float preferredHeight => (text.Split('\n').Length) * fontSize * 1.2f;
    }
    public class Button : Behaviour
    {
        public bool interactable { get; set; } = true;
        public Events.UnityEvent onClick { get; } = new Events.UnityEvent();
        /// <summary>A click: only an interactable button on screen answers it.</summary>
        public void Press() { if (interactable && gameObject.activeInHierarchy) onClick.Invoke(); }
    }
    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
        public float matchWidthOrHeight { get; set; }
    }
    public class GraphicRaycaster : Behaviour { }
    public class RectMask2D : Behaviour { }
    public class ScrollRect : Behaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public RectTransform viewport { get; set; }
        public RectTransform content { get; set; }
        public bool horizontal { get; set; } = true;
        public MovementType movementType { get; set; }
        public float scrollSensitivity { get; set; }
    }
}
