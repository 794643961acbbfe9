// Stand-in for the Unity engine's objects, components and player loop (UnityEngine). Unity can't be had
// here: objects live in memory, one call to Frame.Run plays a frame, and nothing is rendered.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        public string name;
        public HideFlags hideFlags;
        internal bool destroyed;
        internal bool keptAcrossScenes;

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.keptAcrossScenes = true;
        }

        /// <summary>
        /// Destruction takes effect at once here; Unity destroys the object at the end of the
        /// current frame.
        /// </summary>
        public static void Destroy(Object target)
        {
            GameObject go = target as GameObject;
            if (go == null) { target.destroyed = true; Frame.behaviours.Remove(target as MonoBehaviour); return; }
            go.destroyed = true;
            foreach (Component c in go.components) { c.destroyed = true; Frame.behaviours.Remove(c as MonoBehaviour); }
            foreach (Transform child in go.transform.children.ToArray()) Destroy(child.gameObject);
            GameObject.all.Remove(go);
        }

        // Like Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return base.GetHashCode(); }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public readonly Transform transform;
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            transform = Attach(new Transform());
            all.Add(this);
        }

        private T Attach<T>(T c) where T : Component
        {
            c.gameObject = this;
            c.name = name;
            components.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component, new() { return (T)AddComponent(typeof(T)); }

        // Runs Awake at once, as Unity does on an active object.
        public Component AddComponent(Type type)
        {
            Component c = Attach((Component)Activator.CreateInstance(type));
            if (c is MonoBehaviour b)
            {
                Frame.behaviours.Add(b);
                // Only Awake is run: this stub never calls OnEnable or Start, which Unity runs
                // after Awake and before the first Update.
                Frame.Call(b, "Awake");
            }
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in components) if (c is T t && !c.destroyed) return t;
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }

        public T[] GetComponentsInChildren<T>() where T : class
        {
            List<T> found = new List<T>();
            Collect(transform, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, List<T> found) where T : class
        {
            // A component destroyed on its own stays in the list and is still returned here; Unity
            // leaves it out once it is destroyed.
            foreach (Component c in t.gameObject.components) if (c is T x) found.Add(x);
            foreach (Transform child in t.children) Collect(child, found);
        }
    }

    // A child keeps its place and turn relative to its parent.
    public class Transform : Component
    {
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }

        public Vector3 position
        {
            // Scale is not modelled, so a parent's scale never enters a child's world position, as
            // it does in Unity.
            get { return parent == null ? localPosition : parent.position + parent.rotation * localPosition; }
            set { localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position); }
        }

        public Quaternion rotation
        {
            get { return parent == null ? localRotation : parent.rotation * localRotation; }
            set { localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value; }
        }

        public Vector3 eulerAngles
        {
            get { return rotation.eulerAngles; }
            set { rotation = Quaternion.Euler(value.x, value.y, value.z); }
        }

        public Vector3 forward { get { return rotation * Vector3.forward; } }

        // Keeps the world position and rotation.
        public void SetParent(Transform p)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
            position = pos;
            rotation = rot;
        }

        public void SetPositionAndRotation(Vector3 p, Quaternion r)
        {
            position = p;
            rotation = r;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour { }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    // The player loop: one Run is one frame. Update runs on every enabled MonoBehaviour, then LateUpdate.
    public static class Frame
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        public static void Run(float deltaTime)
        {
            Time.frameCount++;
            Time.deltaTime = Time.unscaledDeltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            foreach (string step in new[] { "Update", "LateUpdate" })
                foreach (MonoBehaviour b in behaviours.ToArray())
                    if (b.enabled && !b.destroyed) Call(b, step);
        }

        internal static void Call(MonoBehaviour b, string step)
        {
            MethodInfo m = Find(b.GetType(), step);
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }

        private static MethodInfo Find(Type type, string step)
        {
            if (methods.TryGetValue((type, step), out MethodInfo m)) return m;
            for (Type t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethod(step, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                                null, Type.EmptyTypes, null);
            return methods[(type, step)] = m;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        // A scene load destroys every object that was not kept with DontDestroyOnLoad.
        public static void LoadScene(string sceneName)
        {
            // This only destroys, at once, and loads nothing; Unity loads the named scene and
            // swaps it in on the next frame.
            foreach (GameObject go in GameObject.all.ToArray())
                if (!go.keptAcrossScenes) Object.Destroy(go);
        }
    }
}
