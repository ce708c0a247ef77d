// Stand-in for the engine's object model (UnityEngine): objects that can be destroyed and then
// compare equal to null, game objects with a hierarchy of transforms, components and behaviours
// whose messages (OnEnable, OnDisable, Update, LateUpdate, OnDestroy) the engine calls by name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        private static int lastId;
        private readonly int id = --lastId;
        private string objectName = "";
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;

        /// <summary>Destroys at once (the engine waits for the end of the frame).</summary>
        public static void Destroy(Object obj)
        {
            if (obj is not null && !obj.destroyed) obj.DestroyNow();
        }

        internal virtual void DestroyNow() => destroyed = true;

        private static bool Alive(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => Alive(a) ? Alive(b) && ReferenceEquals(a, b) : !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !Alive(this);
        public override int GetHashCode() => id;
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new();
        internal readonly List<Component> components = new();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { owner = this };
            components.Add(transform);
            All.Add(this);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => !destroyed && activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => Behaviour.Transition(this, () => activeSelf = value);

        public T AddComponent<T>() where T : Component
        {
            var type = typeof(T);
            if (type.Assembly != typeof(GameObject).Assembly && !ClassInjector.IsRegistered(type))
                throw new NotSupportedException($"{type.FullName} was not registered in IL2CPP");
            var pointer = type.GetConstructor(new[] { typeof(IntPtr) });
            var component = (T)(pointer != null
                ? pointer.Invoke(new object[] { IntPtr.Zero })
                : Activator.CreateInstance(type, nonPublic: true));
            component.owner = this;
            Behaviour.Transition(this, () => components.Add(component));
            return component;
        }

        /// <summary>
        /// A destroyed object gives null here; Unity throws MissingReferenceException instead.
        /// </summary>
        public T GetComponent<T>() where T : class =>
            destroyed ? null : components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class =>
            Hierarchy().Where(go => includeInactive || go.activeInHierarchy)
                .SelectMany(go => go.components.OfType<T>()).ToArray();

        /// <summary>This object and its descendants, depth first.</summary>
        internal IEnumerable<GameObject> Hierarchy()
        {
            yield return this;
            foreach (var child in transform.children.ToArray())
                foreach (var go in child.gameObject.Hierarchy())
                    yield return go;
        }

        internal override void DestroyNow()
        {
            // As in the engine, every OnDestroy runs while the whole hierarchy can still be read.
            Behaviour.Transition(this, () => activeSelf = false);
            var doomed = Hierarchy().ToArray();
            foreach (var behaviour in doomed.SelectMany(go => go.components.OfType<Behaviour>()).ToArray())
                behaviour.Send("OnDestroy");
            foreach (var go in doomed)
            {
                go.components.ForEach(c => c.destroyed = true);
                go.destroyed = true;
                All.Remove(go);
            }
            transform.SetParent(null, false);
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        public override string name { get => owner?.name; set => owner.name = value; }
        public T GetComponent<T>() where T : class => owner?.GetComponent<T>();

        /// <summary>Destroying a component removes it from its game object.</summary>
        internal override void DestroyNow()
        {
            // Destroying a Transform is silently ignored here; Unity also refuses it but logs an
            // error.
            if (this is Transform) return;
            Behaviour.Transition(owner, () => destroyed = true);
            if (this is Behaviour behaviour) behaviour.Send("OnDestroy");
            owner.components.Remove(this);
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new();
        public Transform parent { get; private set; }
        public int childCount => children.Count;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Matrix4x4 localToWorldMatrix =>
            (parent is null ? Matrix4x4.identity : parent.localToWorldMatrix) * Matrix4x4.TRS(localPosition, localRotation, localScale);

        /// <summary>Only the local pose is kept (worldPositionStays: false is what callers pass).</summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            // Unity accepts true and adjusts the local pose to keep the world pose; here it
            // throws.
            if (worldPositionStays) throw new NotSupportedException("stand-in keeps local poses only");
            Behaviour.Transition(gameObject, () =>
            {
                parent?.children.Remove(this);
                parent = newParent;
                newParent?.children.Add(this);
            });
        }

        /// <summary>Finds a descendant by a path of child names such as "a/b".</summary>
        public Transform Find(string path)
        {
            var node = this;
            foreach (var step in path.Split('/'))
            {
                node = node.children.FirstOrDefault(c => c.name == step);
                if (node is null) return null;
            }
            return node;
        }
    }

    public class Behaviour : Component
    {
        private bool enabledSelf = true;

        public bool enabled
        {
            get => enabledSelf;
            set => Transition(owner, () => enabledSelf = value);
        }

        public bool isActiveAndEnabled => !destroyed && enabledSelf && owner is not null && owner.activeInHierarchy;

        /// <summary>
        /// Applies a change and sends OnEnable or OnDisable to every behaviour below the object
        /// whose active-and-enabled state it turned.
        /// </summary>
        internal static void Transition(GameObject root, Action change)
        {
            var top = root;
            while (top?.transform.parent is not null) top = top.transform.parent.gameObject;
            var before = top is null ? new List<(Behaviour, bool)>()
                : top.Hierarchy().SelectMany(go => go.components.OfType<Behaviour>()).Select(b => (b, b.isActiveAndEnabled)).ToList();
            change();
            foreach (var (behaviour, was) in before)
                if (was != behaviour.isActiveAndEnabled) behaviour.Send(was ? "OnDisable" : "OnEnable");
            if (root is null) return;
            foreach (var behaviour in root.Hierarchy().SelectMany(go => go.components.OfType<Behaviour>()).ToArray())
                if (!before.Any(b => ReferenceEquals(b.Item1, behaviour)) && behaviour.isActiveAndEnabled)
                    behaviour.Send("OnEnable");
        }

        /// <summary>Calls the behaviour's own method of that name; what it throws goes to the log.</summary>
        internal void Send(string message)
        {
            for (var type = GetType(); type != typeof(Behaviour); type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                if (method is null) continue;
                try { method.Invoke(this, null); }
                catch (TargetInvocationException thrown) { Application.Report(thrown.InnerException); }
                return;
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// The pointer is ignored here; in an IL2CPP game this constructor ties the managed wrapper
        /// to its native object.
        /// </summary>
        public MonoBehaviour(IntPtr pointer) { }
    }

    /// <summary>Stand-in only: the host's frame loop and keyboard, which the engine runs itself.</summary>
    public static class Host
    {
        public const float FrameSeconds = 0.02f;
        internal static readonly HashSet<KeyCode> Held = new();
        internal static int Frames;

        public static void Hold(KeyCode key) => Held.Add(key);
        public static void Release(KeyCode key) => Held.Remove(key);

        /// <summary>Each frame: time advances, then Update, LateUpdate, and each enabled camera renders.</summary>
        public static void RunFrames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Frames++;
                // Only Update and LateUpdate are sent, so Start never runs here. Unity calls Start
                // once before a behaviour's first Update and sends Awake on AddComponent, which is
                // not sent here either.
                foreach (var message in new[] { "Update", "LateUpdate" })
                    foreach (var behaviour in Live<Behaviour>())
                        if (behaviour.isActiveAndEnabled) behaviour.Send(message);
                foreach (var camera in Live<Camera>())
                    if (camera.isActiveAndEnabled) camera.Render();
            }
        }

        private static T[] Live<T>() where T : class =>
            GameObject.All.ToArray().SelectMany(go => go.components.OfType<T>()).ToArray();
    }
}
