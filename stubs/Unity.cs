// Stand-in for the Unity engine: objects, components, the transform tree, RectTransform layout,
// UnityEvent and a frame loop (EngineLoop.Tick), with only the members the plug-in calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        private string objectName = "";
        public virtual string name { get => objectName; set => objectName = value; }

        // A destroyed object equals null, as in Unity.
        public static bool operator ==(Object? a, Object? b) =>
            ReferenceEquals(a, b) || (a is null || a.destroyed) && (b is null || b.destroyed);
        public static bool operator !=(Object? a, Object? b) => !(a == b);
        public override bool Equals(object? other) => other is Object o ? this == o : other is null && destroyed;
        public override int GetHashCode() => base.GetHashCode();

        public static void Destroy(Object obj) => EngineLoop.PendingDestroys.Add(obj);

        /// <summary>Copies the component's GameObject tree and returns the copy's matching component.</summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Component
        {
            var map = new Dictionary<Object, Object>();
            var copy = original.gameObject.CloneTree(map);
            foreach (var component in map.Values.OfType<Component>())
                component.Cloned(o => o != null && map.TryGetValue(o, out var c) ? c : o);
            // worldPositionStays is ignored, and only components that override Cloned get their
            // references pointed into the copy; other fields still refer to the original's
            // objects, whereas Unity remaps every serialized reference inside the copied
            // hierarchy.
            copy.transform.parent = parent;
            parent.children.Add(copy.transform);
            if (copy.activeInHierarchy) copy.Propagate(true);
            return (T)map[original];
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = [];
        private bool active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            EngineLoop.Objects.Add(this);
            AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (var type in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
        }

        private GameObject() => EngineLoop.Objects.Add(this);

        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (activeInHierarchy && component is Behaviour behaviour) behaviour.Wake();
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault()!;

        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;

        public T? GetComponentInChildren<T>(bool includeInactive) =>
            !includeInactive && !activeInHierarchy ? default
            : GetComponent<T>() ?? transform.children.Select(c => c.gameObject.GetComponentInChildren<T>(includeInactive)).FirstOrDefault(c => c != null);

        public void SetActive(bool value)
        {
            var was = activeInHierarchy;
            active = value;
            if (was != activeInHierarchy) Propagate(value);
        }

        internal void Propagate(bool enable)
        {
            foreach (var behaviour in components.OfType<Behaviour>().ToList())
            {
                if (enable) behaviour.Wake();
                else if (behaviour.enabled) EngineLoop.Send(behaviour, "OnDisable");
            }
            foreach (var child in transform.children.Where(c => c.gameObject.activeSelf).ToList()) child.gameObject.Propagate(enable);
        }

        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var copy = new GameObject { name = name, active = active };
            map[this] = copy;
            foreach (var component in components.Where(c => !c.destroyed))
                copy.components.Add((Component)(map[component] = component.CloneFor(copy)));
            foreach (var child in transform.children)
            {
                var childCopy = child.gameObject.CloneTree(map).transform;
                childCopy.parent = copy.transform;
                copy.transform.children.Add(childCopy);
            }
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; } = null!;
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T? GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);

        internal virtual Component CloneFor(GameObject owner)
        {
            var copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            return copy;
        }

        /// <summary>Gives a copy its own lists and events and points its references into the copied tree.</summary>
        internal virtual void Cloned(Func<Object?, Object?> map) { }
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;
        internal bool awake, started;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (gameObject.activeInHierarchy) EngineLoop.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => isEnabled && gameObject.activeInHierarchy;

        internal void Wake()
        {
            if (!awake) EngineLoop.Send(this, "Awake");
            awake = true;
            if (isEnabled) EngineLoop.Send(this, "OnEnable");
        }

        internal override Component CloneFor(GameObject owner)
        {
            var copy = (Behaviour)base.CloneFor(owner);
            copy.awake = copy.started = false;
            return copy;
        }
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal List<Transform> children = [];
        public Transform parent { get; internal set; } = null!;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// Only direct children are matched, by exact name, whereas Unity's Find also follows a
        /// path separated by slashes.
        /// </summary>
        public Transform? Find(string childName) => children.FirstOrDefault(c => c.name == childName);

        /// <summary>
        /// worldPositionStays is ignored and local values are kept as they are; Unity, given true,
        /// changes them so the world position stays put.
        /// </summary>
        public void SetParent(Transform? newParent, bool worldPositionStays)
        {
            var was = gameObject.activeInHierarchy;
            parent?.children.Remove(this);
            parent = newParent!;
            newParent?.children.Add(this);
            if (was != gameObject.activeInHierarchy) gameObject.Propagate(!was);
        }

        internal override Component CloneFor(GameObject owner)
        {
            var copy = (Transform)base.CloneFor(owner);
            copy.parent = null!;
            copy.children = [];
            return copy;
        }
    }

    public sealed class RectTransform : Transform
    {
        /// <summary>
        /// offsetMin and offsetMax are independent fields here, while in Unity they are computed
        /// from, and write back to, the anchors, sizeDelta and anchoredPosition.
        /// </summary>
        public Vector2 anchorMin, anchorMax, pivot = new(0.5f, 0.5f), sizeDelta, anchoredPosition, offsetMin, offsetMax;
        public Vector3 localScale = new(1, 1, 1);

        internal Vector2 Size => parent is RectTransform p
            ? new(p.Size.x * (anchorMax.x - anchorMin.x) + sizeDelta.x, p.Size.y * (anchorMax.y - anchorMin.y) + sizeDelta.y)
            : sizeDelta;

        /// <summary>
        /// Rotation is not modelled: a point moves into the parent's space only by scale, anchors,
        /// pivots and anchoredPosition.
        /// </summary>
        internal Vector2 ToParent(Vector2 point)
        {
            var size = parent is RectTransform p ? p.Size : Vector2.zero;
            var parentPivot = parent is RectTransform q ? q.pivot : Vector2.zero;
            float Axis(float scaled, float min, float max, float own, float parentOwn, float length, float position) =>
                scaled + length * (min + (max - min) * own - parentOwn) + position;
            return new(
                Axis(point.x * localScale.x, anchorMin.x, anchorMax.x, pivot.x, parentPivot.x, size.x, anchoredPosition.x),
                Axis(point.y * localScale.y, anchorMin.y, anchorMax.y, pivot.y, parentPivot.y, size.y, anchoredPosition.y));
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>The bounds of child and everything under it, in root's space.</summary>
        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            var corners = new List<Vector2>();
            void Collect(Transform t)
            {
                if (t is RectTransform rect)
                {
                    var min = new Vector2(-rect.pivot.x * rect.Size.x, -rect.pivot.y * rect.Size.y);
                    foreach (var corner in new[] { min, min + rect.Size })
                    {
                        var point = corner;
                        for (var up = rect; up != root && up != null; up = (RectTransform)up.parent) point = up.ToParent(point);
                        corners.Add(point);
                    }
                }
                t.children.ForEach(Collect);
            }
            Collect(child);
            return new(new(corners.Min(c => c.x), corners.Min(c => c.y), 0), new(corners.Max(c => c.x), corners.Max(c => c.y), 0));
        }
    }

    public struct Vector2(float x, float y)
    {
        public float x = x, y = y;
        public static Vector2 zero => new(0, 0);
        public static Vector2 one => new(1, 1);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
    }

    public struct Vector3(float x, float y, float z)
    {
        public float x = x, y = y, z = z;
    }

    public readonly struct Bounds(Vector3 min, Vector3 max)
    {
        public Vector3 min { get; } = min;
        public Vector3 max { get; } = max;
    }

    public struct Color(float r, float g, float b, float a = 1)
    {
        public float r = r, g = g, b = b, a = a;
    }

    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
    }

    /// <summary>One Tick is a frame: Start (and its coroutine), Update, coroutine steps, then the frame's destroys.</summary>
    public static class EngineLoop
    {
        internal static readonly List<GameObject> Objects = [];
        internal static readonly List<Object> PendingDestroys = [];
        private static readonly List<(Behaviour Owner, IEnumerator Routine)> Coroutines = [];

        public static void Tick()
        {
            foreach (var behaviour in Live().Where(b => !b.started))
            {
                behaviour.started = true;
                if (Send(behaviour, "Start") is IEnumerator routine && routine.MoveNext()) Coroutines.Add((behaviour, routine));
            }
            foreach (var behaviour in Live()) Send(behaviour, "Update");
            // A coroutine ends with its object and waits while its async operation runs.
            foreach (var (owner, routine) in Coroutines.ToList())
            {
                // A coroutine whose object is inactive is kept and carries on once the object is
                // active again, whereas Unity stops the coroutines of a deactivated GameObject;
                // any yielded value other than an unfinished AsyncOperation resumes on the next
                // frame.
                if (owner.destroyed || owner.gameObject.activeInHierarchy && routine.Current is not AsyncOperation { isDone: false } && !routine.MoveNext())
                    Coroutines.Remove((owner, routine));
            }
            while (PendingDestroys.Count > 0)
            {
                var obj = PendingDestroys[0];
                PendingDestroys.RemoveAt(0);
                if (obj is GameObject root) DestroyTree(root);
                else if (obj is Component { destroyed: false } component) DestroyComponent(component);
                obj.destroyed = true;
            }
        }

        private static List<Behaviour> Live() => Objects.Where(o => o.activeInHierarchy)
            .SelectMany(o => o.components.OfType<Behaviour>()).Where(b => b.enabled).ToList();

        private static void DestroyTree(GameObject root)
        {
            if (root.destroyed) return;
            root.transform.parent?.children.Remove(root.transform);
            foreach (var child in root.transform.children.ToList()) DestroyTree(child.gameObject);
            foreach (var component in root.components.AsEnumerable().Reverse().ToList()) DestroyComponent(component);
            root.destroyed = true;
            Objects.Remove(root);
        }

        private static void DestroyComponent(Component component)
        {
            if (component is Behaviour { isActiveAndEnabled: true } behaviour) Send(behaviour, "OnDisable");
            if (component is Behaviour { awake: true }) Send(component, "OnDestroy");
            component.destroyed = true;
            component.gameObject.components.Remove(component);
        }

        /// <summary>Calls a message method such as Awake or Update, public or private, if the type has one.</summary>
        internal static object? Send(Component target, string message)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    // An exception thrown by the message is rethrown to the caller and ends the
                    // rest of the Tick, where Unity logs it and goes on with the other objects.
                    try { return method.Invoke(target, null); }
                    catch (TargetInvocationException e) { throw e.InnerException!; }
                }
            }
            return null;
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private List<UnityAction> listeners = [];
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() => listeners.ToList().ForEach(l => l());
        internal T CopyTo<T>(T copy) where T : UnityEvent { copy.listeners = [.. listeners]; return copy; }
    }

    public class UnityEvent<T0>
    {
        private List<UnityAction<T0>> listeners = [];
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void Invoke(T0 arg0) => listeners.ToList().ForEach(l => l(arg0));
        internal T CopyTo<T>(T copy) where T : UnityEvent<T0> { copy.listeners = [.. listeners]; return copy; }
    }
}
