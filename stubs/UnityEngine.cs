// Stand-in for the Unity engine (UnityEngine), which can't run here: only the members that Mace
// and its example call. Every object lives in one scene that the host steps frame by frame
// (StubScene). Positions are world positions: a child does not follow its parent. Colliders are
// tested by their world bounds.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class Object
    {
        private string _name = "";
        internal bool destroyed;

        public string name
        {
            get => this is Component c ? c.gameObject.name : _name;
            set { if (this is Component c) c.gameObject.name = value; else _name = value; }
        }

        /// <summary>
        /// Nothing is destroyed at once: the object goes when a later Step finds Time.time at or
        /// past now plus t, whereas Unity destroys with a t of 0 after the current Update loop,
        /// before rendering.
        /// </summary>
        public static void Destroy(Object obj, float t = 0f) => StubScene.DestroyLater(obj, t);

        // A destroyed object compares equal to null and reads as false, as in Unity.
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        private static bool IsNull(Object o) => o is null || o.destroyed;
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool _activeSelf = true;
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            StubScene.objects.Add(this);
        }

        public Transform transform { get; }

        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        // Awake runs at the object's first activation for each behaviour that has not had it.
        public void SetActive(bool value)
        {
            // Only Awake runs here: neither activating nor deactivating calls OnEnable or
            // OnDisable, which Unity would call.
            _activeSelf = value;
            if (!activeInHierarchy) return;
            foreach (var behaviour in GetComponentsInChildren<MonoBehaviour>(false)) behaviour.RunAwake();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            // A particle system brings its renderer, as in Unity.
            if (component is ParticleSystem) AddComponent<ParticleSystemRenderer>();
            if (component is MonoBehaviour behaviour && activeInHierarchy) behaviour.RunAwake();
            return component;
        }

        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (go.destroyed || !includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.components.Where(c => !c.destroyed).OfType<T>());
            foreach (var child in go.transform.children) Collect(child.gameObject, includeInactive, found);
        }

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    // Awake, Start, Update and OnDestroy are found by name, as Unity finds them.
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool started;

        internal void RunAwake()
        {
            if (awoken) return;
            awoken = true;
            Call("Awake");
        }

        internal void Call(string method)
        {
            var m = GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            StubScene.Invoke(m, this, new object[0]);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform _parent;
        public Vector3 position;
        /// <summary>
        /// This defaults to the all-zero quaternion, not identity as on a new Unity transform, and
        /// no collider or position reads it.
        /// </summary>
        public Quaternion rotation;
        public Vector3 localScale = Vector3.one;

        public Transform parent
        {
            get => _parent;
            set => SetParent(value);
        }

        public void SetParent(Transform value)
        {
            _parent?.children.Remove(this);
            _parent = value;
            value?.children.Add(this);
        }

        public void SetPositionAndRotation(Vector3 newPosition, Quaternion newRotation)
        {
            position = newPosition;
            rotation = newRotation;
        }
    }

    /// <summary>The host's side of the engine: frames, time, destruction and the scene's objects.</summary>
    public static class StubScene
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<KeyValuePair<Object, float>> PendingDestroys = new List<KeyValuePair<Object, float>>();

        public static IEnumerable<GameObject> Objects => objects.Where(o => !o.destroyed);

        /// <summary>Advances Time.time, destroys what is due, then runs Start once and Update on each live behaviour.</summary>
        public static void Step(float seconds)
        {
            Time.deltaTime = seconds;
            Time.time += seconds;
            foreach (var due in PendingDestroys.Where(p => p.Value <= Time.time).ToList())
            {
                PendingDestroys.Remove(due);
                DestroyNow(due.Key);
            }
            foreach (var go in objects.ToArray())
            {
                if (go.destroyed || !go.activeInHierarchy) continue;
                foreach (var behaviour in go.components.OfType<MonoBehaviour>().ToArray())
                {
                    if (behaviour.destroyed || !behaviour.enabled || !behaviour.awoken) continue;
                    if (!behaviour.started)
                    {
                        behaviour.started = true;
                        behaviour.Call("Start");
                    }
                    behaviour.Call("Update");
                }
            }
        }

        /// <summary>Destroys every object at once, so the next run starts from an empty scene.</summary>
        public static void Clear()
        {
            PendingDestroys.Clear();
            foreach (var go in objects.ToArray()) DestroyNow(go);
            objects.Clear();
        }

        internal static void DestroyLater(Object obj, float delay)
        {
            if (obj != null) PendingDestroys.Add(new KeyValuePair<Object, float>(obj, Time.time + delay));
        }

        private static void DestroyNow(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (var component in go.components.ToArray()) DestroyNow(component);
                go.destroyed = true;
                objects.Remove(go);
                return;
            }
            if (obj is MonoBehaviour behaviour && behaviour.awoken) behaviour.Call("OnDestroy");
            obj.destroyed = true;
        }

        internal static void Invoke(MethodInfo method, object target, object[] args)
        {
            if (method == null) return;
            try
            {
                method.Invoke(target, args);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                // The behaviour's own exception reaches the host's caller and ends the Step,
                // whereas Unity logs an exception thrown from Awake, Start or Update and keeps
                // running the frame.
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }

        internal static IEnumerable<Collider> Colliders(int layerMask) =>
            Objects.Where(o => o.activeInHierarchy && (layerMask & (1 << o.layer)) != 0)
                .SelectMany(o => o.components.OfType<Collider>())
                .Where(c => !c.destroyed && c.enabled);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public sealed class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip) { }
    }

    public sealed class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    public sealed class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max) { }
    }

    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string fileName { get; set; }
        public string menuName { get; set; }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Abs(float f) => Math.Abs(f);
        public static float Round(float f) => (float)Math.Round(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
    }

    public static class Random
    {
        private static readonly System.Random Source = new System.Random();

        public static float Range(float min, float max) => min + (float)Source.NextDouble() * (max - min);

        // The int form leaves out max, as in Unity.
        public static int Range(int min, int max) => max > min ? Source.Next(min, max) : min;

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    var v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (v.sqrMagnitude <= 1f) return v;
                }
            }
        }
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

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        internal float this[int i] => i == 0 ? x : i == 1 ? y : z;

        public float sqrMagnitude => x * x + y * y + z * z;
        public Vector3 normalized
        {
            get
            {
                var length = (float)Math.Sqrt(sqrMagnitude);
                return length > 1e-5f ? this / length : zero;
            }
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new Quaternion { w = 1f };
    }

    public struct Color
    {
        public float r, g, b, a;
        public static Color white => new Color { r = 1f, g = 1f, b = 1f, a = 1f };
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }

        public Vector3 center;
        public Vector3 size;
        public Vector3 min => center - size / 2f;
        public Vector3 max => center + size / 2f;
    }

    public static class LayerMask
    {
        // This stand-in's own layer table.
        private static readonly string[] Layers = { "Default", "Player", "PlayerOnlyCollision", "NavmeshOnly", "Enemy", "PhysGrabObject" };

        /// <summary>
        /// Indices come from this stub's list, not from Unity's built-in layers (in Unity, 1 is
        /// TransparentFX and 4 is Water); an unknown name gives -1, as in Unity.
        /// </summary>
        public static int NameToLayer(string name) => Array.IndexOf(Layers, name);

        public static int GetMask(params string[] names) =>
            names.Select(NameToLayer).Where(i => i >= 0).Aggregate(0, (mask, i) => mask | 1 << i);
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point;
        public Vector3 normal;
        public float distance;
    }

    public static class Physics
    {
        /// <summary>Hits are written nearest first; a ray that starts inside a collider does not hit it.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var collider in StubScene.Colliders(layerMask))
            {
                if (collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                if (TryRay(collider.bounds, origin, dir, out var distance, out var normal) && distance <= maxDistance)
                {
                    hits.Add(new RaycastHit { collider = collider, distance = distance, point = origin + dir * distance, normal = normal });
                }
            }
            var count = Math.Min(hits.Count, results.Length);
            // Hits are sorted nearest first, while Unity's RaycastNonAlloc writes hits in no set
            // order; hits beyond the array's length are dropped.
            hits.OrderBy(h => h.distance).Take(count).ToList().CopyTo(results);
            return count;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask)
        {
            var count = 0;
            foreach (var collider in StubScene.Colliders(layerMask))
            {
                if (count == results.Length) break;
                var b = collider.bounds;
                var closest = new Vector3(Clamp(position.x, b.min.x, b.max.x), Clamp(position.y, b.min.y, b.max.y), Clamp(position.z, b.min.z, b.max.z));
                if ((closest - position).sqrMagnitude <= radius * radius) results[count++] = collider;
            }
            return count;
        }

        private static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;

        // Slab test of a ray against a box.
        private static bool TryRay(Bounds b, Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            var axis = -1;
            for (var i = 0; i < 3; i++)
            {
                float o = origin[i], d = dir[i], lo = b.min[i], hi = b.max[i];
                if (Math.Abs(d) < 1e-8f)
                {
                    if (o < lo || o > hi) return false;
                    continue;
                }
                float t1 = (lo - o) / d, t2 = (hi - o) / d;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near)
                {
                    near = t1;
                    axis = i;
                }
                far = Math.Min(far, t2);
                if (near > far) return false;
            }
            if (axis < 0 || near < 0f) return false;
            distance = near;
            var sign = dir[axis] > 0f ? -1f : 1f;
            normal = axis == 0 ? new Vector3(sign, 0f, 0f) : axis == 1 ? new Vector3(0f, sign, 0f) : new Vector3(0f, 0f, sign);
            return true;
        }
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public abstract Bounds bounds { get; }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        /// <summary>
        /// The box follows only its object's position: rotation and localScale are ignored, whereas
        /// a Unity BoxCollider's bounds turn and scale with its transform.
        /// </summary>
        public override Bounds bounds => new Bounds(transform.position + center, size);
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        /// <summary>
        /// The sphere is kept as its bounding cube, so rays and overlap tests hit its corners too,
        /// unlike Unity's round sphere; rotation and scale are ignored as for boxes.
        /// </summary>
        public override Bounds bounds => new Bounds(transform.position + center, Vector3.one * (radius * 2f));
    }

    public sealed class Rigidbody : Component
    {
        /// <summary>
        /// The velocity is only stored: nothing moves the body or applies gravity, unlike a Unity
        /// Rigidbody.
        /// </summary>
        public Vector3 linearVelocity;
    }

    public sealed class Material : Object
    {
    }

    public sealed class AudioClip : Object
    {
    }
}
