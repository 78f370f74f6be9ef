// Stand-in for UnityEngine: Physics (bounds-based queries and triggers), colliders, Rigidbody, RaycastHit, LayerMask
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Answers physics queries and trigger events from each collider's world axis-aligned bounds
    /// box, walking Object.s_live, rather than from real shapes as Unity does. Changes to a
    /// Collider, MeshCollider or Rigidbody set Physics.s_dirty, which makes UpdateTriggers rebuild
    /// its trigger and body lists; it also rebuilds when the live count changes or on every tenth
    /// call. UpdateTriggers then pairs trigger bounds with the bounds of non-trigger colliders
    /// under other rigidbodies. It sends OnTriggerEnter, Stay or Exit by comparing those pairs with
    /// the previous call's pairs.
    /// </summary>
    public class Collider : Component
    {
        private bool m_enabled = true;
        private bool m_isTrigger;

        public Collider()
        {
            Physics.s_dirty = true;
        }

        public bool enabled
        {
            get => m_enabled;
            set
            {
                m_enabled = value;
                Physics.s_dirty = true;
            }
        }

        public bool isTrigger
        {
            get => m_isTrigger;
            set
            {
                m_isTrigger = value;
                Physics.s_dirty = true;
            }
        }

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        // World-space axis-aligned bounds.
        public Bounds bounds => TransformBounds(LocalBounds());

        internal virtual bool HasShape => true;

        internal virtual Bounds LocalBounds() => new Bounds(Vector3.zero, Vector3.zero);

        private Bounds TransformBounds(Bounds local)
        {
            Matrix4x4 m = transform.localToWorldMatrix;
            Vector3 c = m.MultiplyPoint3x4(local.center);
            Vector3 e = local.extents;
            Vector3 we = new Vector3(
                MathF.Abs(m.m00) * e.x + MathF.Abs(m.m01) * e.y + MathF.Abs(m.m02) * e.z,
                MathF.Abs(m.m10) * e.x + MathF.Abs(m.m11) * e.y + MathF.Abs(m.m12) * e.z,
                MathF.Abs(m.m20) * e.x + MathF.Abs(m.m21) * e.y + MathF.Abs(m.m22) * e.z);
            return new Bounds(c, we * 2f);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        internal override Bounds LocalBounds() => new Bounds(center, size);
    }

    public class MeshCollider : Collider
    {
        private Mesh m_sharedMesh;

        public Mesh sharedMesh
        {
            get => m_sharedMesh;
            set
            {
                m_sharedMesh = value;
                Physics.s_dirty = true;
            }
        }

        internal override bool HasShape => m_sharedMesh != null;

        /// <summary>
        /// The collider is the mesh's bounds box, not its triangles as in Unity, so rays and
        /// overlaps also hit the box's empty corners.
        /// </summary>
        internal override Bounds LocalBounds() => m_sharedMesh != null ? m_sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }

    public class Rigidbody : Component
    {
        public Rigidbody()
        {
            Physics.s_dirty = true;
        }

        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
    }

    public struct LayerMask
    {
        private static readonly string[] s_names = BuildNames();

        private static string[] BuildNames()
        {
            string[] n = new string[32];
            n[0] = "Default";
            n[1] = "TransparentFX";
            n[2] = "Ignore Raycast";
            n[4] = "Water";
            n[5] = "UI";
            n[8] = "effect";
            n[9] = "character";
            n[10] = "piece";
            n[11] = "terrain";
            n[12] = "item";
            n[13] = "ghost";
            n[14] = "character_trigger";
            n[15] = "static_solid";
            n[16] = "piece_nonsolid";
            n[17] = "Default_small";
            n[18] = "vehicle";
            n[19] = "hitbox";
            return n;
        }

        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < s_names.Length; i++)
            {
                if (s_names[i] != null && s_names[i] == layerName) return i;
            }
            return -1;
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = -1;

        // Ground height at (x, z) of a world position; null where there is no ground. Set by the game stand-in.
        public static Func<Vector3, float?> GroundHeightAt;

        internal static bool s_dirty = true;

        private const float GroundStep = 0.5f;
        private const float MaxGroundMarch = 2000f;

        private static readonly ConcurrentDictionary<int, bool> s_bakedMeshes = new ConcurrentDictionary<int, bool>();

        public static void BakeMesh(int meshID, bool convex)
        {
            s_bakedMeshes[meshID] = convex;
        }

        internal static bool IsBaked(int meshID) => s_bakedMeshes.ContainsKey(meshID);

        private static bool IsLive(Collider c)
        {
            if (c == null || !c.enabled || !c.HasShape) return false;
            GameObject go = c.gameObject;
            return go != null && go.activeInHierarchy;
        }

        private static bool OnLayer(Collider c, int layerMask) => (layerMask & (1 << c.gameObject.layer)) != 0;

        public static Collider[] OverlapSphere(Vector3 position, float radius) => OverlapSphere(position, radius, AllLayers);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask)
        {
            List<Collider> result = new List<Collider>();
            float r2 = radius * radius;
            List<Object> live = Object.s_live;
            for (int i = 0; i < live.Count; i++)
            {
                if (!(live[i] is Collider c) || !IsLive(c) || !OnLayer(c, layerMask) || FarFrom(c, position, radius)) continue;
                // Only the world bounds box is tested, so a sphere near a rotated box's corner
                // counts as overlapping; Unity tests the real shape.
                if (c.bounds.SqrDistance(position) <= r2) result.Add(c);
            }
            return result.ToArray();
        }

        // Cheap early out for colliders on root objects: their box lies within a sphere around the object.
        private static bool FarFrom(Collider c, Vector3 position, float radius)
        {
            Transform t = c.transform;
            if (t.parent != null) return false;
            Bounds lb = c.LocalBounds();
            Vector3 s = t.localScale;
            float scale = MathF.Max(MathF.Abs(s.x), MathF.Max(MathF.Abs(s.y), MathF.Abs(s.z)));
            float reach = radius + (lb.center.magnitude + lb.extents.magnitude) * scale;
            return (t.localPosition - position).sqrMagnitude > reach * reach;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            hitInfo = new RaycastHit();
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude < 0.5f) return false;

            bool found = false;
            float best = maxDistance;
            List<Object> live = Object.s_live;
            for (int i = 0; i < live.Count; i++)
            {
                // Triggers are always skipped here; Unity's Raycast hits triggers by default while
                // Physics.queriesHitTriggers is true.
                if (!(live[i] is Collider c) || c.isTrigger || !IsLive(c) || !OnLayer(c, layerMask)) continue;
                if (RayBox(origin, dir, c.bounds, best, out float t, out Vector3 n))
                {
                    best = t;
                    found = true;
                    hitInfo = new RaycastHit { point = origin + dir * t, normal = n, distance = t, collider = c };
                }
            }

            int terrain = LayerMask.NameToLayer("terrain");
            if (GroundHeightAt != null && (layerMask & (1 << terrain)) != 0 &&
                RayGround(origin, dir, best, out float gt))
            {
                Vector3 p = origin + dir * gt;
                // A ground hit comes from GroundHeightAt and has a null collider, whereas in Unity
                // it would report a TerrainCollider.
                hitInfo = new RaycastHit { point = p, normal = GroundNormal(p), distance = gt, collider = null };
                found = true;
            }
            return found;
        }

        // Slab test; a ray starting inside the box does not hit it.
        private static bool RayBox(Vector3 o, Vector3 d, Bounds b, float maxDistance, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.zero;
            Vector3 lo = b.min;
            Vector3 hi = b.max;
            if (o.x > lo.x && o.x < hi.x && o.y > lo.y && o.y < hi.y && o.z > lo.z && o.z < hi.z) return false;
            float tmin = 0f;
            float tmax = maxDistance;
            int axis = -1;
            float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (MathF.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i]) return false;
                    continue;
                }
                float inv = 1f / d[i];
                float t1 = (lo[i] - o[i]) * inv;
                float t2 = (hi[i] - o[i]) * inv;
                float s = -1f;
                if (t1 > t2)
                {
                    float tmp = t1;
                    t1 = t2;
                    t2 = tmp;
                    s = 1f;
                }
                if (t1 > tmin)
                {
                    tmin = t1;
                    axis = i;
                    sign = s;
                }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (axis < 0) return false;
            t = tmin;
            Vector3 nrm = Vector3.zero;
            nrm[axis] = sign;
            normal = nrm;
            return true;
        }

        private static float GroundGap(Vector3 p)
        {
            float? h = GroundHeightAt(p);
            return h.HasValue ? p.y - h.Value : float.PositiveInfinity;
        }

        // Marches along the ray and finds where it first goes from above the ground to at/below it.
        private static bool RayGround(Vector3 o, Vector3 d, float maxDistance, out float t)
        {
            t = 0f;
            // Ground farther than 2000 units is never found, and marching in 0.5 steps can step
            // over ridges thinner than that; Unity's raycast has no such cap.
            float limit = MathF.Min(maxDistance, MaxGroundMarch);
            float prevT = 0f;
            float prevGap = GroundGap(o);
            for (float s = GroundStep; ; s += GroundStep)
            {
                if (s > limit) s = limit;
                float gap = GroundGap(o + d * s);
                if (prevGap > 0f && gap <= 0f)
                {
                    float a = prevT, b = s;
                    for (int k = 0; k < 20; k++)
                    {
                        float mid = (a + b) * 0.5f;
                        if (GroundGap(o + d * mid) > 0f) a = mid;
                        else b = mid;
                    }
                    t = b;
                    return true;
                }
                prevT = s;
                prevGap = gap;
                if (s >= limit) return false;
            }
        }

        private static Vector3 GroundNormal(Vector3 p)
        {
            const float e = 0.25f;
            float? hx0 = GroundHeightAt(p - new Vector3(e, 0f, 0f));
            float? hx1 = GroundHeightAt(p + new Vector3(e, 0f, 0f));
            float? hz0 = GroundHeightAt(p - new Vector3(0f, 0f, e));
            float? hz1 = GroundHeightAt(p + new Vector3(0f, 0f, e));
            if (!hx0.HasValue || !hx1.HasValue || !hz0.HasValue || !hz1.HasValue) return Vector3.up;
            float dx = (hx1.Value - hx0.Value) / (2f * e);
            float dz = (hz1.Value - hz0.Value) / (2f * e);
            return new Vector3(-dx, 1f, -dz).normalized;
        }

        // ---- Triggers ----

        private sealed class RefPairComparer : IEqualityComparer<(Collider, Collider)>
        {
            public bool Equals((Collider, Collider) a, (Collider, Collider) b)
            {
                return ReferenceEquals(a.Item1, b.Item1) && ReferenceEquals(a.Item2, b.Item2);
            }

            public int GetHashCode((Collider, Collider) p)
            {
                return RuntimeHelpers.GetHashCode(p.Item1) * 397 ^ RuntimeHelpers.GetHashCode(p.Item2);
            }
        }

        private static readonly List<Collider> s_triggers = new List<Collider>();
        private static readonly List<Rigidbody> s_bodies = new List<Rigidbody>();
        private static HashSet<(Collider, Collider)> s_contacts = new HashSet<(Collider, Collider)>(new RefPairComparer());
        private static HashSet<(Collider, Collider)> s_nextContacts = new HashSet<(Collider, Collider)>(new RefPairComparer());
        private static int s_lastLiveCount = -1;
        private static int s_framesSinceScan;

        private static void Rescan()
        {
            s_triggers.Clear();
            s_bodies.Clear();
            List<Object> live = Object.s_live;
            for (int i = 0; i < live.Count; i++)
            {
                Object o = live[i];
                if (o is Collider c)
                {
                    if (c.isTrigger) s_triggers.Add(c);
                }
                else if (o is Rigidbody rb)
                {
                    s_bodies.Add(rb);
                }
            }
            s_lastLiveCount = live.Count;
            s_framesSinceScan = 0;
            s_dirty = false;
        }

        internal static void UpdateTriggers()
        {
            if (s_dirty || Object.s_live.Count != s_lastLiveCount || ++s_framesSinceScan >= 10) Rescan();

            s_nextContacts.Clear();
            // Pairs arise only between a trigger and a non-trigger collider under some other
            // rigidbody; Unity also reports a trigger that carries the rigidbody touching a static
            // collider.
            if (s_triggers.Count > 0 && s_bodies.Count > 0)
            {
                List<(Collider col, Rigidbody rb, Bounds b)> bodyCols = new List<(Collider, Rigidbody, Bounds)>();
                HashSet<Collider> seen = new HashSet<Collider>(ReferenceEqualityComparer.Instance);
                foreach (Rigidbody rb in s_bodies)
                {
                    if (rb == null || !rb.gameObject.activeInHierarchy) continue;
                    foreach (Collider c in rb.GetComponentsInChildren<Collider>(false))
                    {
                        if (c.isTrigger || !IsLive(c) || !seen.Add(c)) continue;
                        bodyCols.Add((c, rb, c.bounds));
                    }
                }

                foreach (Collider trig in s_triggers)
                {
                    if (!IsLive(trig) || !trig.isTrigger) continue;
                    Bounds tb = trig.bounds;
                    Rigidbody trigBody = null;
                    bool trigBodyKnown = false;
                    foreach ((Collider col, Rigidbody rb, Bounds b) in bodyCols)
                    {
                        if (!tb.Intersects(b)) continue;
                        if (!trigBodyKnown)
                        {
                            trigBody = trig.attachedRigidbody;
                            trigBodyKnown = true;
                        }
                        if (ReferenceEquals(trigBody, rb)) continue;
                        s_nextContacts.Add((trig, col));
                    }
                }
            }

            foreach ((Collider trig, Collider col) in s_nextContacts)
            {
                Notify(trig, col, s_contacts.Contains((trig, col)) ? "OnTriggerStay" : "OnTriggerEnter");
            }
            foreach ((Collider trig, Collider col) in s_contacts)
            {
                if (s_nextContacts.Contains((trig, col))) continue;
                // Like Unity, a collider that was destroyed or switched off just drops out without an exit.
                if (!IsLive(trig) || !IsLive(col)) continue;
                Notify(trig, col, "OnTriggerExit");
            }

            HashSet<(Collider, Collider)> swap = s_contacts;
            s_contacts = s_nextContacts;
            s_nextContacts = swap;
        }

        // The message goes to the trigger's object and the other collider's object, and to the objects holding
        // their rigidbodies when those differ.
        private static void Notify(Collider trig, Collider other, string message)
        {
            SendTo(trig, other, message);
            SendTo(other, trig, message);
        }

        private static void SendTo(Collider self, Collider other, string message)
        {
            if (self == null) return;
            Engine.SendMessage(self, message, other);
            Rigidbody rb = self.attachedRigidbody;
            if (rb != null && !ReferenceEquals(rb.gameObject, self.gameObject)) Engine.SendMessage(rb, message, other);
        }
    }
}
