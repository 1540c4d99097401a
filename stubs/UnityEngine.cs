// Stand-in for the Unity engine's object model and frame loop (UnityEngine): objects with Unity's
// null rule, game objects and components, transforms, coroutines and the per-frame Update calls.
// Only what the plug-in, the other stand-ins and the example call. Nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        internal bool destroyed;
        public string name;
        public HideFlags hideFlags;

        // Unity's rule: a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        // A game object goes with its components and children, now or after t seconds of game time.
        public static void Destroy(Object obj, float t = 0f)
        {
            // Without a delay a game object is marked destroyed at once, where Unity waits for the
            // frame's end; any other object is left as is, unlike Unity, which removes it.
            if (t > 0f)
                FrameLoop.destroys.Add(new KeyValuePair<float, Object>(Time.time + t, obj));
            else if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray())
                    Destroy(child.gameObject);
                foreach (var c in go.components)
                    c.destroyed = true;
                go.destroyed = true;
            }
        }

        // A copy of the object with copies of its components, placed under the parent at the
        // original's local position.
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var copy = new GameObject(original.name + "(Clone)") { layer = original.layer };
            copy.SetActive(original.activeSelf);
            // Only the components are copied, not the child objects, unlike Unity, whose copy
            // includes the whole hierarchy under the original.
            foreach (var c in original.components)
            {
                if (c is Transform)
                    continue;
                var clone = (Component)c.MemberwiseClone();
                copy.Attach(clone);
            }
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = original.transform.localPosition;
            return copy;
        }

        /// <summary>
        /// Unity moves the object to a scene of its own and leaves hideFlags alone; this stub only
        /// sets the flags.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) => target.hideFlags |= HideFlags.HideAndDontSave;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public int layer;
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component => (T)Attach((Component)Activator.CreateInstance(typeof(T), true));

        internal Component Attach(Component c)
        {
            c.gameObject = this;
            c.name = name;
            components.Add(c);
            if (c is MonoBehaviour b)
                FrameLoop.Added(b);
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var c in components)
                if (c is T t)
                    return t;
            return null;
        }

        public Component GetComponent(string type) => components.Find(c => c.GetType().Name == type);

        public void SetActive(bool value) => activeSelf = value;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public Component GetComponent(string type) => gameObject.GetComponent(type);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    // A child follows its parent: it keeps its local position and rotation under it.
    public class Transform : Component
    {
        private Transform parent;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        private Quaternion localRotation = Quaternion.identity;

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

        public Vector3 forward => rotation * Vector3.forward;

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
            }
        }
    }

    public sealed class Coroutine
    {
        internal IEnumerator routine;
        internal MonoBehaviour owner;
        internal bool done;

        // Runs the routine to its next yield; a yielded operation that is not done holds it.
        internal void Step()
        {
            if (owner == null)
                done = true;
            // Only an AsyncOperation holds the routine; Unity also waits on WaitForSeconds and a
            // yielded Coroutine, which here resume on the next step.
            if (done || (routine.Current is AsyncOperation op && !op.isDone))
                return;
            done = !routine.MoveNext();
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { routine = routine, owner = this };
            c.Step();
            FrameLoop.coroutines.Add(c);
            return c;
        }

        public void StopCoroutine(Coroutine routine) => routine.done = true;
    }

    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
    }

    public static class Time
    {
        public static float time;
        /// <summary>
        /// Fixed here; in Unity it is the length of the last frame.
        /// </summary>
        public static float deltaTime = 0.02f;
    }

    public static class Application
    {
        public static string temporaryCachePath { get; } = Path.Combine(Path.GetTempPath(), "UnityCache", Environment.ProcessId.ToString());
    }

    /// <summary>
    /// The engine's frame, called once a frame by the host's part: time advances, then live
    /// behaviours get Update (by name, private too, as Unity does), coroutines step and delayed
    /// destroys are carried out.
    /// </summary>
    public static class FrameLoop
    {
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<KeyValuePair<float, Object>> destroys = new List<KeyValuePair<float, Object>>();
        private static readonly Dictionary<Type, MethodInfo> updates = new Dictionary<Type, MethodInfo>();

        internal static void Added(MonoBehaviour b)
        {
            behaviours.Add(b);
            // Start is never called by this stub, unlike Unity, which calls it before a
            // behaviour's first Update.
            Call(b, b.GetType().GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic));
        }

        private static void Call(MonoBehaviour b, MethodInfo method)
        {
            try
            {
                method?.Invoke(b, null);
            }
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine(e.InnerException);
            }
        }

        public static void Step()
        {
            Time.time += Time.deltaTime;
            behaviours.RemoveAll(b => b == null);
            foreach (var b in behaviours.ToArray())
            {
                // Only the object's own flag counts; Unity also skips Update under an inactive
                // parent.
                if (b == null || !b.enabled || !b.gameObject.activeSelf)
                    continue;
                var type = b.GetType();
                if (!updates.TryGetValue(type, out var update))
                    updates[type] = update = type.GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                Call(b, update);
            }
            foreach (var c in coroutines.ToArray())
                c.Step();
            coroutines.RemoveAll(c => c.done);
            foreach (var d in destroys.ToArray())
            {
                if (Time.time < d.Key)
                    continue;
                destroys.Remove(d);
                Object.Destroy(d.Value);
            }
        }
    }
}
