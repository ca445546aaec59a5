// Stand-in for UnityEngine's object model: Object, GameObject, Component, Behaviour, MonoBehaviour,
// Transform, Time and the frame loop (Frames.Step) that the engine would run. MonoBehaviour messages
// (Awake, OnEnable, Start, Update, FixedUpdate, LateUpdate, OnDestroy) are found by name and called
// in the engine's order, sorted by DefaultExecutionOrder.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    public class Object
    {
        private static int nextId;
        private readonly int id = --nextId;
        internal bool destroyed;
        public virtual string name { get; set; } = "";
        public int GetInstanceID() => id;

        private static bool Alive(Object o) => o is not null && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b)
        {
            bool la = Alive(a), lb = Alive(b);
            if (!la || !lb) return la == lb;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : false;
        public override int GetHashCode() => id;
        public override string ToString() => name;

        public static void Destroy(Object o) { if (Alive(o)) o.DestroyNow(); }
        internal virtual void DestroyNow() { destroyed = true; }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).OfType<T>().Where(c => c).ToArray();
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = Instantiation.Copy(original, null);
            copy.transform.SetPositionAndRotation(position, rotation);
            copy.name = original.name + "(Clone)";
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        private bool active = true;
        public int layer;
        public Transform transform { get; }
        public GameObject gameObject => this;

        public GameObject(string name)
        {
            this.name = name;
            All.Add(this);
            transform = new Transform();
            Attach(transform);
        }

        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) { active = value; }

        private void Attach(Component c) { c.gameObject = this; Components.Add(c); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            Attach(c);
            if (c is MonoBehaviour mb) mb.Created();
            return c;
        }
        public T GetComponent<T>() => Components.Where(c => c).OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => Components.Where(c => c).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                found.AddRange(t.gameObject.GetComponents<T>());
                foreach (Transform child in t.Children) Walk(child);
            }
            Walk(transform);
            return found.ToArray();
        }
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        internal override void DestroyNow()
        {
            foreach (Transform child in transform.Children.ToArray()) Destroy(child.gameObject);
            foreach (Component c in Components.ToArray()) if (c) c.DestroyNow();
            base.DestroyNow();
            transform.SetParent(null);
            All.Remove(this);
        }
        internal void Detach(Component c) => Components.Remove(c);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        internal override void DestroyNow()
        {
            if (this is Transform) return; // a transform lives and dies with its game object
            base.DestroyNow();
            gameObject.Detach(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        internal void Send(string message)
        {
            Type type = GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(type, message)] = m;
            }
            if (m == null) return;
            try { m.Invoke(this, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine("Exception: " + e.InnerException); }
        }
        internal void Created() { if (gameObject.activeInHierarchy) { Send("Awake"); Send("OnEnable"); } }
        internal override void DestroyNow() { if (enabled) Send("OnDisable"); Send("OnDestroy"); base.DestroyNow(); }
        internal int Order => GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;

    }

    public static class Time
    {
        public static float time, deltaTime, fixedTime, fixedDeltaTime = 0.02f;
        public static int frameCount;
    }

    /// <summary>
    /// The engine's player loop: what the host calls once a frame. Step runs Start for new
    /// behaviours, FixedUpdate, the physics step, Update and LateUpdate, then ends the input frame.
    /// </summary>
    public static class Frames
    {
        private static List<MonoBehaviour> Live() =>
            GameObject.All.ToArray().Where(g => g.activeInHierarchy).SelectMany(g => g.Components.ToArray())
                .OfType<MonoBehaviour>().Where(b => b && b.enabled).OrderBy(b => b.Order).ToList();

        private static void Run(string message)
        {
            foreach (MonoBehaviour b in Live())
                if (b && b.enabled && b.gameObject.activeInHierarchy) b.Send(message);
        }

        public static void Step(float dt)
        {
            Time.deltaTime = dt;
            Time.fixedDeltaTime = dt;
            foreach (MonoBehaviour b in Live()) if (!b.started) { b.started = true; b.Send("Start"); }
            Run("FixedUpdate");
            Physics.Simulate(dt);
            Time.fixedTime += dt;
            Time.time += dt;
            Animator.AdvanceAll(dt);
            Run("Update");
            Run("LateUpdate");
            Input.EndFrame();
            Time.frameCount++;
        }

        /// <summary>Destroys every game object, as unloading a scene does.</summary>
        public static void Clear()
        {
            foreach (GameObject g in GameObject.All.ToArray()) if (g) Object.Destroy(g);
        }
    }
}

namespace UnityEngine
{
    public static class Instantiation
    {
        /// <summary>Copies a game object, its components' fields and its children, then wakes the copy.</summary>
        internal static GameObject Copy(GameObject original, Transform parent)
        {
            var copy = new GameObject(original.name) { layer = original.layer };
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            copy.transform.localScale = original.transform.localScale;
            var woken = new List<MonoBehaviour>();
            foreach (Component c in original.Components)
            {
                if (c is Transform || !c) continue;
                var made = (Component)Activator.CreateInstance(c.GetType(), true);
                for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!f.IsInitOnly || !typeof(System.Collections.ICollection).IsAssignableFrom(f.FieldType)) f.SetValue(made, f.GetValue(c));
                made.gameObject = copy; copy.Components.Add(made);
                if (made is MonoBehaviour mb) woken.Add(mb);
            }
            foreach (Transform child in original.transform.Children.ToArray()) Copy(child.gameObject, copy.transform);
            foreach (MonoBehaviour mb in woken) mb.Created();
            return copy;
        }
    }
}
