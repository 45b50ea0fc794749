// Stand-in for the Unity engine's physics (UnityEngine: Rigidbody, colliders, LayerMask, Physics)
// and navigation (UnityEngine.AI.NavMesh). Plain: bodies move by their velocity each fixed step,
// no gravity; colliders are axis-aligned boxes; the floor is walkable everywhere.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }

    public class Rigidbody : Component
    {
        public float mass = 1f;
        public bool isKinematic;
        public Vector3 linearVelocity;
        public Vector3 angularVelocity;

        /// <summary>
        /// The velocity changes at once, with Force mode scaled by Time.deltaTime. In Unity a force
        /// is applied only at the next physics step, over the fixed time step.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) => linearVelocity += Change(force, mode);
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) => angularVelocity += Change(torque, mode);

        private Vector3 Change(Vector3 f, ForceMode mode) => mode switch
        {
            ForceMode.Force => f * (Time.deltaTime / mass),
            ForceMode.Acceleration => f * Time.deltaTime,
            ForceMode.Impulse => f / mass,
            _ => f,
        };
    }

    public abstract class Collider : Component
    {
        public bool isTrigger;
        public bool enabled = true;
        public Vector3 center;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
        internal abstract Vector3 Extents { get; }

        /// <summary>
        /// Every collider is treated as a box aligned to the world axes whose extents ignore
        /// rotation, capsules included. Unity keeps boxes oriented and capsules rounded.
        /// </summary>
        internal void Box(out Vector3 min, out Vector3 max)
        {
            var s = transform.lossyScale;
            var c = transform.position + transform.rotation * Vector3.Scale(s, center);
            var e = Extents;
            e = new Vector3(Math.Abs(e.x * s.x), Math.Abs(e.y * s.y), Math.Abs(e.z * s.z));
            min = c - e; max = c + e;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;
        internal override Vector3 Extents => size * 0.5f;
    }

    public class CapsuleCollider : Collider
    {
        public float radius = 0.5f;
        public float height = 2f;
        internal override Vector3 Extents => new Vector3(radius, Math.Max(radius, height * 0.5f), radius);
    }

    public struct ContactPoint
    {
        public Vector3 point;
    }

    public class Collision
    {
        public Collider collider { get; internal set; }
        public Rigidbody rigidbody => collider.attachedRigidbody;
        public Vector3 relativeVelocity { get; internal set; }
        internal ContactPoint contact;
        /// <summary>
        /// The index is ignored, and any index gives the one contact.
        /// </summary>
        public ContactPoint GetContact(int index) => contact;
    }

    public struct LayerMask
    {
        internal static readonly string[] Names =
            { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "Player", "PhysGrabObject", "Enemy" };
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static int NameToLayer(string name) => string.IsNullOrEmpty(name) ? -1 : Array.IndexOf(Names, name);
        public static int GetMask(params string[] names)
        {
            var m = 0;
            foreach (var n in names) { var l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }

    public static class Physics
    {
        private static HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();

        internal static void Reset() => touching.Clear();

        private static List<Collider> Colliders()
        {
            var all = new List<Collider>();
            foreach (var c in Object.FindObjectsOfType<Collider>()) if (c.enabled) all.Add(c);
            return all;
        }

        /// True when a non-trigger collider on a layer of the mask cuts the segment.
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask)
        {
            foreach (var c in Colliders())
            {
                // Triggers are always skipped here. Unity's Linecast hits triggers by default.
                if (c.isTrigger || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                c.Box(out var min, out var max);
                if (Cuts(start, end, min, max)) return true;
            }
            return false;
        }

        private static bool Cuts(Vector3 a, Vector3 b, Vector3 min, Vector3 max)
        {
            float t0 = 0f, t1 = 1f;
            var d = b - a;
            for (var i = 0; i < 3; i++)
            {
                float s = i == 0 ? a.x : i == 1 ? a.y : a.z, v = i == 0 ? d.x : i == 1 ? d.y : d.z;
                float lo = i == 0 ? min.x : i == 1 ? min.y : min.z, hi = i == 0 ? max.x : i == 1 ? max.y : max.z;
                if (Math.Abs(v) < 1e-9f) { if (s < lo || s > hi) return false; continue; }
                float ta = (lo - s) / v, tb = (hi - s) / v;
                if (ta > tb) (ta, tb) = (tb, ta);
                t0 = Math.Max(t0, ta); t1 = Math.Min(t1, tb);
                if (t0 > t1) return false;
            }
            return true;
        }

        /// One fixed step: bodies move, and colliders that start to overlap, one of them on a
        /// body, get OnTriggerEnter (either is a trigger) or OnCollisionEnter.
        internal static void Step(float dt)
        {
            foreach (var rb in Object.FindObjectsOfType<Rigidbody>())
                if (!rb.isKinematic) rb.transform.position += rb.linearVelocity * dt;
            var all = Colliders();
            var now = new HashSet<(Collider, Collider)>();
            for (var i = 0; i < all.Count; i++)
                for (var j = i + 1; j < all.Count; j++)
                {
                    Collider a = all[i], b = all[j];
                    Rigidbody ra = a.attachedRigidbody, rb = b.attachedRigidbody;
                    if ((!ra && !rb) || ra == rb) continue;
                    a.Box(out var amin, out var amax);
                    b.Box(out var bmin, out var bmax);
                    if (amax.x < bmin.x || bmax.x < amin.x || amax.y < bmin.y || bmax.y < amin.y || amax.z < bmin.z || bmax.z < amin.z) continue;
                    now.Add((a, b));
                    if (touching.Contains((a, b))) continue;
                    if (a.isTrigger || b.isTrigger)
                    {
                        Tell(a, "OnTriggerEnter", b);
                        Tell(b, "OnTriggerEnter", a);
                        continue;
                    }
                    var point = (new Vector3(Math.Max(amin.x, bmin.x), Math.Max(amin.y, bmin.y), Math.Max(amin.z, bmin.z))
                                 + new Vector3(Math.Min(amax.x, bmax.x), Math.Min(amax.y, bmax.y), Math.Min(amax.z, bmax.z))) * 0.5f;
                    var va = ra ? ra.linearVelocity : Vector3.zero;
                    var vb = rb ? rb.linearVelocity : Vector3.zero;
                    Tell(a, "OnCollisionEnter", new Collision { collider = b, relativeVelocity = vb - va, contact = new ContactPoint { point = point } });
                    Tell(b, "OnCollisionEnter", new Collision { collider = a, relativeVelocity = va - vb, contact = new ContactPoint { point = point } });
                }
            touching = now;
        }

        private static void Tell(Collider c, string message, object arg)
        {
            if (!c.gameObject.activeInHierarchy) return;
            foreach (var m in c.gameObject.components.ToArray())
                if (m is MonoBehaviour b && b.isActiveAndEnabled) Scene.Send(b, message, arg);
        }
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
        /// The floor is walkable everywhere: the point itself.
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            // It always succeeds with the point unchanged and ignores maxDistance and areaMask.
            // Unity snaps the point to the nearest navmesh point and returns false when none lies
            // within maxDistance.
            hit = new NavMeshHit { position = sourcePosition };
            return true;
        }
    }
}
