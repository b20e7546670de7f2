// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component, Transform,
// MonoBehaviour), its input, time and logging, and a frame loop (Frame) that the host program and the
// tests call in place of the engine's player loop. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal bool valid;
        public bool IsValid() => valid;
    }
}

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        static int lastId;
        readonly int id = ++lastId;
        internal bool dead;
        string objectName = "";
        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        /// <summary>
        /// Destroys at once here. Unity's Destroy waits until the end of the current frame, so
        /// later code in the same frame still sees the object alive there.
        /// </summary>
        public static void Destroy(Object o) => DestroyImmediate(o);
        public static void DestroyImmediate(Object o) { if (o != null) o.Kill(); }
        internal virtual void Kill() => dead = true;
        // Components of active objects in the world, as the engine finds them.
        public static T[] FindObjectsOfType<T>() where T : Component =>
            Component.All.OfType<T>().Where(c => c.gameObject.activeInHierarchy && c.gameObject.scene.IsValid()).ToArray();
        // A destroyed object equals null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.dead, bn = b is null || b.dead;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        /// <summary>
        /// Plain reference equality here. Unity routes Equals through the same null-aware
        /// comparison as ==, so a destroyed object equals null there.
        /// </summary>
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => id;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;
        // Set by the host on prefabs: assets are outside any scene and get no frame calls.
        public bool isAsset;
        public Transform transform { get; }
        public GameObject(string name = "New Game Object") { this.name = name; transform = (Transform)AddComponent(typeof(Transform)); }
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Scene scene => new Scene { valid = !Root.isAsset };
        GameObject Root => transform.parent == null ? this : transform.parent.gameObject.Root;
        /// <summary>
        /// Only the flag changes here, and no Awake, OnEnable or OnDisable is called. Unity calls
        /// them when an object's active state changes.
        /// </summary>
        public void SetActive(bool value) => active = value;
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            Component.All.Add(c);
            if (c is MonoBehaviour b && scene.IsValid() && activeInHierarchy) b.Wake();
            return c;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInParent<T>() => GetComponent<T>() is T c ? c
            : transform.parent == null ? default : transform.parent.gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Walk(GameObject o)
            {
                if (!includeInactive && !o.activeInHierarchy) return;
                found.AddRange(o.components.OfType<T>());
                foreach (Transform child in o.transform.children) Walk(child.gameObject);
            }
            Walk(this);
            return found.ToArray();
        }
        internal override void Kill()
        {
            foreach (Transform child in transform.children.ToList()) child.gameObject.Kill();
            foreach (Component c in components.ToList()) if (!(c is Transform)) c.Kill();
            transform.SetParent(null, false);
            base.Kill();
            transform.Kill();
        }
    }

    public class Component : Object
    {
        internal static readonly List<Component> All = new List<Component>();
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        internal override void Kill()
        {
            if (dead) return;
            if (this is MonoBehaviour b) b.Sleep();
            gameObject.components.Remove(this);
            All.Remove(this);
            base.Kill();
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        // Only the form that keeps the local values.
        public void SetParent(Transform value, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = value;
            value?.children.Add(this);
        }
        public Matrix4x4 localToWorldMatrix => parent == null ? Local : parent.localToWorldMatrix * Local;
        Matrix4x4 Local => Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Vector3 position
        {
            get => localToWorldMatrix.GetPosition();
            set => localPosition = parent == null ? value : parent.localToWorldMatrix.inverse.MultiplyPoint(value);
        }
        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;
    }

    public class Behaviour : Component
    {
        bool on = true;
        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                if (this is MonoBehaviour b && b.awake) b.Call(value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();
        internal bool awake, started;
        internal int guiDepth;
        internal void Wake() { awake = true; Call("Awake"); if (enabled && !dead) Call("OnEnable"); }
        internal void Sleep() { if (!awake) return; if (enabled) Call("OnDisable"); Call("OnDestroy"); awake = false; }
        internal bool Runs => awake && !dead && enabled && gameObject.activeInHierarchy;
        internal void Call(string method)
        {
            var key = (GetType(), method);
            if (!Methods.TryGetValue(key, out MethodInfo m))
                Methods[key] = m = GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            // The engine logs a script's exception and goes on with the frame.
            try { m?.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
        }
    }

    /// <summary>Not an engine type: the player loop, run by the host program and the tests.</summary>
    public static class Frame
    {
        public static void Run()
        {
            Time.frameCount++;
            var scripts = Component.All.OfType<MonoBehaviour>().Where(b => b.gameObject.scene.IsValid()).ToList();
            void Each(string method, IEnumerable<MonoBehaviour> list) { foreach (var b in list.ToList()) if (b.Runs) b.Call(method); }
            foreach (var b in scripts.Where(b => b.Runs && !b.started).ToList()) { b.started = true; b.Call("Start"); }
            Each("Update", scripts);
            Each("LateUpdate", scripts);
            foreach (Camera c in Component.All.OfType<Camera>().Where(c => c.enabled && c.gameObject.activeInHierarchy && c.gameObject.scene.IsValid()).ToList())
                Each("OnPreCull", c.gameObject.components.OfType<MonoBehaviour>());
            GUI.BeginFrame();
            // Each script draws at the GUI.depth it leaves behind; the engine draws lower depths later, on top.
            foreach (var b in scripts)
            {
                if (!b.Runs) continue;
                int first = GUI.drawn.Count;
                GUI.depth = b.guiDepth;
                // Runs once per frame here. Unity calls OnGUI at least twice per frame, once for
                // layout and once for repaint, and again for each input event.
                b.Call("OnGUI");
                b.guiDepth = GUI.depth;
                for (int i = first; i < GUI.drawn.Count; i++) GUI.drawn[i].depth = b.guiDepth;
            }
            GUI.EndFrame();
            // Keys pressed for this frame are released, and read as up in the next.
            Input.up.Clear();
            Input.up.UnionWith(Input.held);
            Input.down.Clear();
            Input.held.Clear();
        }

        /// <summary>Destroys every object and clears the engine's state; the frame count goes on.</summary>
        public static void Reset()
        {
            foreach (var c in Component.All.ToList()) if (!c.dead) c.gameObject.Kill();
            Component.All.Clear();
            Input.up.Clear();
            Input.down.Clear();
            Input.held.Clear();
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            GUI.pending = null;
            Shader.globals.Clear();
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        /// <summary>
        /// Fixed at one sixtieth of a second here. In Unity it is the measured time of the last
        /// frame.
        /// </summary>
        public static float deltaTime => 1f / 60f;
    }

    public enum KeyCode { None, Escape, Tab, Space, Return, A, D, E, H, J, S, W, F6, F7, LeftAlt, RightAlt, Mouse0 }

    public static class Input
    {
        // Filled by the host for one frame.
        public static readonly HashSet<KeyCode> down = new HashSet<KeyCode>(), held = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static void Press(params KeyCode[] keys) { foreach (var k in keys) { down.Add(k); held.Add(k); } }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Screen
    {
        public static int width { get; set; } = 1280;
        public static int height { get; set; } = 720;
    }

    public static class Debug
    {
        public static void Log(object message) => System.Console.WriteLine(message);
        public static void LogWarning(object message) => System.Console.WriteLine("[Warning] " + message);
        public static void LogError(object message) => System.Console.WriteLine("[Error] " + message);
    }
}
