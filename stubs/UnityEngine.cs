// Stand-in for the Unity engine (UnityEngine): objects, components and their lifecycle, the
// transform hierarchy, Time and the frame loop. Not the engine: it only lets the plug-in's code
// run under a console host, which steps the frames itself through FrameLoop.Step.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Objects, components and the frame loop are kept in static lists here. AddComponent,
    /// SetActive and SetParent call Refresh, which sends Awake and OnEnable or OnDisable by
    /// reflection. Destroy sends OnDisable and OnDestroy. FrameLoop.Step advances Time, calls Start
    /// and then Update on live scripts, and then carries out delayed destroys that have come due.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        [NonSerialized] internal bool destroyed;
        [NonSerialized] private string objectName;
        internal static readonly List<(Object target, float at)> pending = new List<(Object, float)>();

        public virtual string name { get { return objectName; } set { objectName = value; } }

        private static bool Alive(Object o) { return !(o is null) && !o.destroyed; }
        public static bool operator ==(Object a, Object b) { return Alive(a) ? ReferenceEquals(a, b) : !Alive(b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return Alive(o); }
        public override bool Equals(object other) { return other is Object o ? this == o : other is null && !Alive(this); }
        public override int GetHashCode() { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this); }

        /// <summary>A delay of 0 destroys at once; a later one when a frame reaches that time.</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (!Alive(obj)) return;
            if (t > 0f) { pending.Add((obj, Time.time + t)); return; }
            // With no delay, the object is destroyed at once in this stub, whereas Unity puts off
            // even a zero-delay Destroy until the end of the current frame.
            if (obj is GameObject go) { if (!go.dying) go.DestroyTree(); }
            else if (obj is Component c) { c.gameObject.components.Remove(c); c.Destroyed(); }
            else obj.destroyed = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Component
        {
            return GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var map = new Dictionary<Object, Object>();
            GameObject clone = Clone(original, null, map);
            clone.name = original.name + "(Clone)";
            clone.transform.SetPositionAndRotation(position, rotation);
            foreach (var pair in map)
                if (pair.Key is Component source && !(source is Transform)) CopyFields(source, (Component)pair.Value, map);
            // Scripts wake only now, once every field of the hierarchy is in place.
            clone.SetActive(original.activeSelf);
            return clone;
        }

        private static GameObject Clone(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer, tag = source.tag };
            copy.activeSelf = false;
            map[source] = copy; map[source.transform] = copy.transform;
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component c in source.components)
                if (!(c is Transform)) map[c] = copy.Attach((Component)Activator.CreateInstance(c.GetType(), true));
            foreach (Transform child in source.transform.children) Clone(child.gameObject, copy.transform, map);
            if (parent != null) copy.activeSelf = source.activeSelf;
            return copy;
        }

        /// <summary>
        /// Engine components keep their whole state; scripts their public and [SerializeField]
        /// fields. References into the cloned hierarchy are pointed at the clones.
        /// </summary>
        private static void CopyFields(Component source, Component target, Dictionary<Object, Object> map)
        {
            for (Type t = source.GetType(); t != typeof(Component); t = t.BaseType)
            {
                bool engine = t.Namespace != null && t.Namespace.StartsWith("UnityEngine", StringComparison.Ordinal);
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || f.IsInitOnly || !engine && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    object value = f.GetValue(source);
                    if (value is Object o && map.TryGetValue(o, out Object mapped)) value = mapped;
                    else if (value is Object[] array)
                    {
                        var copy = (Object[])Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                        for (int i = 0; i < array.Length; i++) copy[i] = array[i] != null && map.TryGetValue(array[i], out Object m) ? m : array[i];
                        value = copy;
                    }
                    // Other reference values, such as lists, arrays of non-Object types and
                    // instances of serializable classes, are shared between source and clone in
                    // this stub, whereas Unity's Instantiate gives the clone its own copies.
                    f.SetValue(target, value);
                }
            }
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Unity's CreateInstance also calls the object's Awake and OnEnable, and it needs no
        /// public parameterless constructor; this stub only runs new T().
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() { return new T(); }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal bool dying;
        public int layer;
        /// <summary>
        /// Any string is accepted as a tag here, while Unity throws when a tag is set that the
        /// project does not define.
        /// </summary>
        public string tag = "Untagged";
        public bool activeSelf { get; internal set; } = true;
        public Transform transform { get; }
        public bool activeInHierarchy { get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

        public GameObject(string name)
        {
            this.name = name;
            all.Add(this);
            transform = (Transform)Attach(new Transform());
        }

        internal Component Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component
        {
            var c = (T)Attach((Component)Activator.CreateInstance(typeof(T), true));
            c.Refresh();
            return c;
        }

        public Component AddComponent(Type type) { Component c = Attach((Component)Activator.CreateInstance(type, true)); c.Refresh(); return c; }
        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }
        public T GetComponentInChildren<T>() { return transform.GetComponentInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return transform.GetComponentsInChildren<T>(includeInactive); }

        public void SetActive(bool value)
        {
            activeSelf = value;
            foreach (Component c in transform.Tree(true).SelectMany(t => t.gameObject.components).ToArray()) c.Refresh();
        }

        /// <summary>Every script hears OnDisable and OnDestroy while the hierarchy is still whole.</summary>
        internal void DestroyTree()
        {
            Transform[] tree = transform.Tree(true).Reverse().ToArray();
            foreach (Transform t in tree) t.gameObject.dying = true;
            foreach (Transform t in tree)
                foreach (Component c in t.gameObject.components.ToArray()) if (!(c is Transform)) c.Destroyed();
            foreach (Transform t in tree)
            {
                t.destroyed = t.gameObject.destroyed = true;
                all.Remove(t.gameObject);
            }
            transform.SetParent(null, false);
        }
    }

    public class Component : Object
    {
        [NonSerialized] private GameObject owner;
        public GameObject gameObject { get { return owner; } internal set { owner = value; } }
        public Transform transform { get { return owner.transform; } }
        public override string name { get { return owner.name; } set { owner.name = value; } }

        public T GetComponent<T>() { return owner.GetComponent<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return transform.Tree(includeInactive).SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();
        }
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        /// <summary>Called whenever the component's enabled or active state may have changed.</summary>
        internal virtual void Refresh() { }

        internal virtual void Destroyed() { destroyed = true; }
    }

    public class Behaviour : Component
    {
        [NonSerialized] private bool disabled;
        public bool enabled { get { return !disabled; } set { disabled = !value; Refresh(); } }
        public bool isActiveAndEnabled { get { return !destroyed && enabled && gameObject.activeInHierarchy; } }
    }

    /// <summary>
    /// Messages are found by name at any visibility. Awake runs when the object is first active,
    /// OnEnable and OnDisable on each change, Start before the first Update.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        [NonSerialized] private bool awoken, onEnabled;
        [NonSerialized] internal bool started;

        internal override void Refresh()
        {
            if (destroyed) return;
            if (!awoken && gameObject.activeInHierarchy) { awoken = true; live.Add(this); Send("Awake"); }
            bool on = awoken && isActiveAndEnabled;
            if (on != onEnabled) { onEnabled = on; Send(on ? "OnEnable" : "OnDisable"); }
        }

        internal override void Destroyed()
        {
            if (destroyed) return;
            if (onEnabled) { onEnabled = false; Send("OnDisable"); }
            live.Remove(this);
            if (awoken) Send("OnDestroy");
            destroyed = true;
        }

        internal void Send(string message)
        {
            Type type = GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            // Like the engine, an exception in one script is logged and the frame goes on.
            try { method?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null); }
            catch (Exception e) { Console.Error.WriteLine(e.GetType().Name + " in " + type.Name + "." + message + ": " + e.Message + "\n" + e.StackTrace); }
        }
    }

    public sealed class Transform : Component
    {
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        [NonSerialized] private Transform parentTransform;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get { return parentTransform; } }
        public Vector3 position
        {
            get { return parent == null ? localPosition : parent.TransformPoint(localPosition); }
            set { localPosition = parent == null ? value : parent.InverseTransformPoint(value); }
        }
        public Quaternion rotation
        {
            get { return parent == null ? localRotation : parent.rotation * localRotation; }
            set { localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value; }
        }
        public Vector3 lossyScale { get { return parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale); } }
        public Vector3 forward { get { return rotation * Vector3.forward; } }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parent == null ? local : parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(localRotation) * ((parent == null ? point : parent.InverseTransformPoint(point)) - localPosition);
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 p = position; Quaternion r = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) { position = p; rotation = r; }
            foreach (Component c in Tree(true).SelectMany(t => t.gameObject.components).ToArray()) c.Refresh();
        }

        /// <summary>Takes a child name or a path of names separated by '/'.</summary>
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
                if ((t = t.children.FirstOrDefault(c => c.name == part)) == null) return null;
            return t;
        }

        public bool IsChildOf(Transform ancestor)
        {
            for (Transform t = this; t != null; t = t.parent) if (t == ancestor) return true;
            return false;
        }

        internal IEnumerable<Transform> Tree(bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in children.ToArray())
                foreach (Transform t in child.Tree(includeInactive)) yield return t;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        /// <summary>Follows the stepped clock, so runs repeat exactly.</summary>
        public static float realtimeSinceStartup { get { return time; } }
    }

    /// <summary>The host's frame loop: Start for new scripts, then every Update, then due destroys.</summary>
    public static class FrameLoop
    {
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            MonoBehaviour[] scripts = MonoBehaviour.live.ToArray();
            foreach (MonoBehaviour b in scripts)
                if (!b.started && b.isActiveAndEnabled) { b.started = true; b.Send("Start"); }
            foreach (MonoBehaviour b in scripts)
                if (b.started && b.isActiveAndEnabled) b.Send("Update");
            foreach (var due in Object.pending.Where(p => p.at <= Time.time).ToArray())
            {
                Object.pending.Remove(due);
                Object.Destroy(due.target);
            }
        }
    }

    public static class LayerMask
    {
        /// <summary>
        /// Layer names are a fixed list here, so a name's layer number is its index in this list;
        /// Unity reads the names from the project's layer settings.
        /// </summary>
        private static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "Player", "Water", "UI", "Props", "HelmetVisor", "Room", "InteractableObject", "Foliage", "Colliders" };

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames) { int i = Array.IndexOf(names, n); if (i >= 0) mask |= 1 << i; }
            return mask;
        }
    }

    public sealed class Camera : Behaviour { }
    /// <summary>
    /// This Rigidbody only holds the two flags; nothing here simulates or moves bodies as Unity's
    /// physics does.
    /// </summary>
    public sealed class Rigidbody : Component { public bool isKinematic, useGravity; }
}

namespace UnityEngine.Events
{
    public class UnityEvent<T0>
    {
        private readonly List<Action<T0>> listeners = new List<Action<T0>>();
        public void AddListener(Action<T0> call) { listeners.Add(call); }
        public void RemoveListener(Action<T0> call) { listeners.Remove(call); }
        public void Invoke(T0 arg) { foreach (Action<T0> call in listeners.ToArray()) call(arg); }
    }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}
