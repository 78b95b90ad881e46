// Stand-in for the Unity engine, not Unity itself: only the members that PitRescue and its host call.
// Scenes are flat lists of live GameObjects with world positions, box colliders without rotation,
// rotations kept as Euler angles, and a navmesh made of flat rectangles that the host adds.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

#pragma warning disable CS0660, CS0661
namespace UnityEngine
{
    public enum FindObjectsSortMode { None }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        internal bool destroyed;
        public virtual string name { get; set; }
        public int GetInstanceID() => id;

        // A destroyed object compares equal to null, as in Unity.
        static bool Alive(Object o) => !(o is null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => Alive(a) ? ReferenceEquals(a, b) : !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>Sends OnDestroy, then removes the object and its components at once.</summary>
        public static void Destroy(GameObject g)
        {
            // Unity's Destroy waits until the end of the frame; here the object and its components
            // compare equal to null as soon as the call returns, so callers see the result at
            // once.
            if (!Alive(g)) return;
            g.SendMessage("OnDestroy");
            g.destroyed = true;
            foreach (var c in g.components) c.destroyed = true;
            GameObject.live.Remove(g);
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            GameObject.live.SelectMany(g => g.components.Prepend<Object>(g)).OfType<T>().ToArray();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            live.Add(this);
        }

        /// <summary>Adds the component and runs its Awake, as Unity does.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            components.Add(c);
            c.Send("Awake");
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>Calls the named parameterless method, public or not, on every component that has it.</summary>
        public void SendMessage(string method)
        {
            // Unity's SendMessage logs an error when no component has the method; this stub
            // quietly does nothing.
            foreach (var c in components.ToArray()) c.Send(method);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.components.FirstOrDefault(type.IsInstanceOfType);

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                foreach (var c in t.gameObject.components.OfType<T>()) return c;
            return default;
        }

        public T[] GetComponentsInChildren<T>() => GameObject.live.Where(g => g.transform.IsChildOf(transform))
            .SelectMany(g => g.components.OfType<T>()).ToArray();

        internal void Send(string method) => GetType().GetMethod(method,
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
            ?.Invoke(this, null);
    }

    public class Transform : Component
    {
        /// <summary>
        /// In Unity the world position follows the parent's; here position and rotation are plain
        /// fields that moving a parent does not change.
        /// </summary>
        public Vector3 position;
        public Quaternion rotation;
        public Transform parent;
        public Vector3 eulerAngles => rotation.eulerAngles;

        public bool IsChildOf(Transform other)
        {
            for (var t = this; t != null; t = t.parent)
                if (t == other) return true;
            return false;
        }
    }

    public class MonoBehaviour : Component { }

    public class Collider : Component
    {
        /// <summary>An axis-aligned box of this size centred on the transform.</summary>
        public Vector3 size = Vector3.one;
        public bool isTrigger;
        public Bounds bounds => new Bounds(transform.position, size);
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity, angularVelocity;
    }

    public static class Physics
    {
        /// <summary>Live colliders whose boxes touch the given box; orientation and layers are not modelled.</summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var box = new Bounds(center, halfExtents * 2f);
            return Object.FindObjectsByType<Collider>(FindObjectsSortMode.None)
                .Where(c => !(c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore))
                .Where(c => c.bounds.Intersects(box)).ToArray();
        }
    }

    /// <summary>Set by the host before each frame.</summary>
    public static class Time
    {
        public static float time, deltaTime;
    }

    public static class Random
    {
        static readonly System.Random rng = new System.Random();

        public static Vector2 insideUnitCircle
        {
            get
            {
                double angle = rng.NextDouble() * 2 * Math.PI, radius = Math.Sqrt(rng.NextDouble());
                return new Vector2((float)(radius * Math.Cos(angle)), (float)(radius * Math.Sin(angle)));
            }
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 operator *(Vector2 v, float d) => new Vector2(v.x * d, v.y * d);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => default;
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized => magnitude > 1e-5f ? this * (1f / magnitude) : zero;

        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 v, float d) => new Vector3(v.x * d, v.y * d, v.z * d);

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    /// <summary>Holds Euler angles in degrees instead of a real quaternion.</summary>
    public struct Quaternion
    {
        public Vector3 eulerAngles;
        public static Quaternion identity => default;
        public static Quaternion Euler(float x, float y, float z) => new Quaternion { eulerAngles = new Vector3(x, y, z) };
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }

        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public void Encapsulate(Bounds other)
        {
            Vector3 low = Vector3.Min(min, other.min), high = Vector3.Max(max, other.max);
            center = (low + high) * 0.5f;
            extents = (high - low) * 0.5f;
        }

        public bool Intersects(Bounds other) =>
            min.x <= other.max.x && max.x >= other.min.x && min.y <= other.max.y && max.y >= other.min.y
            && min.z <= other.max.z && max.z >= other.min.z;
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>The walkable floor: each entry is a flat rectangle at its centre's height.</summary>
        public static readonly List<Bounds> floors = new List<Bounds>();

        /// <summary>Finds the nearest floor point within maxDistance.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            float best = float.MaxValue;
            foreach (var f in floors)
            {
                var p = new Vector3(Math.Clamp(sourcePosition.x, f.min.x, f.max.x), f.center.y,
                    Math.Clamp(sourcePosition.z, f.min.z, f.max.z));
                float distance = (p - sourcePosition).magnitude;
                if (distance > maxDistance || distance >= best) continue;
                best = distance;
                hit.position = p;
            }
            return best < float.MaxValue;
        }
    }
}
