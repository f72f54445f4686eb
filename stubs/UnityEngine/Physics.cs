// Stand-in for Unity's physics (colliders, Physics queries, Rigidbody, LayerMask, RaycastHit, Collision, PhysicsMaterial); engine stand-in, not the real engine.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum PhysicsMaterialCombine { Average, Minimum, Multiply, Maximum }
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64,
        FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126
    }

    public struct LayerMask
    {
        static readonly string[] names = new string[32];
        static LayerMask()
        {
            names[0] = "Default"; names[1] = "TransparentFX"; names[2] = "Ignore Raycast"; names[4] = "Water"; names[5] = "UI";
            names[9] = "Player"; names[10] = "PhysGrabObject"; names[11] = "Enemy"; names[12] = "Triggers"; names[13] = "Wall";
        }
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static int NameToLayer(string name) => Array.IndexOf(names, name);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? names[layer] ?? "" : "";
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }

    public class PhysicsMaterial : Object
    {
        public float dynamicFriction = 0.6f, staticFriction = 0.6f, bounciness;
        public PhysicsMaterialCombine frictionCombine, bounceCombine;
        public PhysicsMaterial(string name) { this.name = name; }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public Transform transform => collider != null ? collider.transform : null;
    }

    public struct ContactPoint { public Vector3 point, normal; }

    public class Collision
    {
        public Collider collider { get; internal set; }
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public Transform transform => collider != null ? collider.transform : null;
        public Vector3 relativeVelocity { get; internal set; }
        public ContactPoint[] contacts { get; internal set; } = new ContactPoint[0];
        public int contactCount => contacts.Length;
    }

    public abstract class Collider : Component
    {
        [SerializeField] bool m_Enabled = true;
        public bool isTrigger;
        public PhysicsMaterial sharedMaterial;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public PhysicsMaterial material { get => sharedMaterial; set => sharedMaterial = value; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
        public abstract Bounds bounds { get; }
        public abstract Vector3 ClosestPoint(Vector3 p);
        // The segment a->b hits the shape at fraction t (a outside the shape).
        internal virtual bool Segment(Vector3 a, Vector3 b, out float t, out Vector3 normal) => Physics.SlabAabb(bounds, a, b, out t, out normal);
        internal bool Live => m_Enabled && !destroyed && gameObject.activeInHierarchy;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        public override Bounds bounds
        {
            get
            {
                var t = transform; var e = size * 0.5f;
                var b = new Bounds(t.TransformPoint(center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(t.TransformPoint(center + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z)));
                return b;
            }
        }
        public override Vector3 ClosestPoint(Vector3 p)
        {
            var local = new Bounds(center, size).ClosestPoint(transform.InverseTransformPoint(p));
            return transform.TransformPoint(local);
        }
        internal override bool Segment(Vector3 a, Vector3 b, out float t, out Vector3 normal)
        {
            bool hit = Physics.SlabAabb(new Bounds(center, size), transform.InverseTransformPoint(a), transform.InverseTransformPoint(b), out t, out normal);
            normal = transform.TransformDirection(normal).normalized;
            return hit;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        internal Vector3 WorldCenter => transform.TransformPoint(center);
        internal float WorldRadius { get { var s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)); } }
        public override Bounds bounds => new Bounds(WorldCenter, Vector3.one * (2f * WorldRadius));
        public override Vector3 ClosestPoint(Vector3 p)
        {
            var c = WorldCenter; var d = p - c; float r = WorldRadius;
            return d.magnitude <= r ? p : c + d.normalized * r;
        }
        internal override bool Segment(Vector3 a, Vector3 b, out float t, out Vector3 normal)
        {
            t = 0; normal = Vector3.zero;
            Vector3 c = WorldCenter, d = b - a, m = a - c; float r = WorldRadius;
            float A = Vector3.Dot(d, d), B = Vector3.Dot(m, d), C = Vector3.Dot(m, m) - r * r;
            if (C <= 0f || A < 1e-12f) return false;
            float disc = B * B - A * C;
            if (disc < 0f) return false;
            t = (-B - Mathf.Sqrt(disc)) / A;
            if (t < 0f || t > 1f) return false;
            normal = (a + d * t - c).normalized;
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public int direction = 1;
        internal void Ends(out Vector3 p1, out Vector3 p2, out float r)
        {
            var axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float half = Mathf.Max(0f, height * 0.5f - radius);
            p1 = transform.TransformPoint(center + axis * half);
            p2 = transform.TransformPoint(center - axis * half);
            var s = transform.lossyScale;
            r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
        }
        public override Bounds bounds
        {
            get
            {
                Ends(out var p1, out var p2, out float r);
                var b = new Bounds(p1, Vector3.one * 2f * r);
                b.Encapsulate(new Bounds(p2, Vector3.one * 2f * r));
                return b;
            }
        }
        public override Vector3 ClosestPoint(Vector3 p)
        {
            Ends(out var p1, out var p2, out float r);
            var ab = p2 - p1;
            float t = ab.sqrMagnitude < 1e-12f ? 0f : Mathf.Clamp01(Vector3.Dot(p - p1, ab) / ab.sqrMagnitude);
            var q = p1 + ab * t; var d = p - q;
            return d.magnitude <= r ? p : q + d.normalized * r;
        }
    }

    public class Rigidbody : Component
    {
        public float mass = 1f;
        public float linearDamping;
        public float angularDamping = 0.05f;
        public bool useGravity = true;
        public bool isKinematic;
        public RigidbodyConstraints constraints;
        /// <summary>
        /// Physics.Step never reads interpolation or collisionDetectionMode, so they have no effect
        /// here. In Unity they change how the body is shown between steps and how fast bodies are
        /// kept from tunnelling.
        /// </summary>
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;
        public Vector3 linearVelocity;
        public Vector3 angularVelocity;
        [SerializeField] Vector3 m_CenterOfMass;
        [SerializeField] bool m_CustomCenterOfMass;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// This moves the transform at once. Unity applies MovePosition during the next physics
        /// step.
        /// </summary>
        public void MovePosition(Vector3 p) => transform.position = p;

        public Vector3 centerOfMass
        {
            get
            {
                if (m_CustomCenterOfMass) return m_CenterOfMass;
                var own = Physics.OwnColliders(this, false);
                if (own.Count == 0) return Vector3.zero;
                var sum = Vector3.zero;
                foreach (var c in own) sum += c.bounds.center;
                // Unity derives the centre of mass from the colliders' shapes and volumes. This
                // averages the centres of the live colliders' world bounds, each counting equally,
                // and turns the result into the body's local frame.
                return Quaternion.Inverse(rotation) * (sum / own.Count - position);
            }
            set { m_CenterOfMass = value; m_CustomCenterOfMass = true; }
        }
        public Vector3 worldCenterOfMass => position + rotation * centerOfMass;
        public void ResetCenterOfMass() => m_CustomCenterOfMass = false;

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            // The velocity changes at once, so a read right after this call sees the change. Unity
            // applies added forces during the next simulation step.
            linearVelocity += Change(force, mode);
        }
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            // Unlike Unity, which scales torque by the inverse inertia tensor, this treats it like
            // a linear force. With Force mode it divides by mass and multiplies by the fixed step,
            // so a torque of (0, 10, 0) on mass 2 adds 5/60 rad/s about y.
            angularVelocity += Change(torque, mode);
        }
        Vector3 Change(Vector3 f, ForceMode mode)
        {
            float m = Mathf.Max(mass, 1e-4f);
            switch (mode)
            {
                case ForceMode.Force: return f / m * Time.fixedDeltaTime;
                case ForceMode.Acceleration: return f * Time.fixedDeltaTime;
                case ForceMode.Impulse: return f / m;
                default: return f;
            }
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 4;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        static readonly Vector3 gravity = new Vector3(0f, -9.81f, 0f);
        internal static readonly HashSet<(int, int)> ignored = new HashSet<(int, int)>();

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (a == null || b == null) return;
            var key = Key(a, b);
            if (ignore) ignored.Add(key); else ignored.Remove(key);
        }
        static (int, int) Key(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        static bool Passes(Collider c, int mask, QueryTriggerInteraction q) =>
            c.Live && (mask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore);

        static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q)
        {
            foreach (var c in Engine.colliders.ToArray()) if (Passes(c, mask, q)) yield return c;
        }

        // ---- rays ----
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            var dir = direction.normalized;
            if (dir.sqrMagnitude < 1e-10f) return hits.ToArray();
            // Rays are cut off at 100000 units, whereas Unity's default maxDistance is unbounded.
            float len = Mathf.Min(maxDistance, 100000f);
            Vector3 a = origin, b = origin + dir * len;
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (!c.bounds.Intersects(SegmentBounds(a, b))) continue;
                if (c.Segment(a, b, out float t, out var n))
                    hits.Add(new RaycastHit { collider = c, point = a + dir * (t * len), normal = n, distance = t * len });
            }
            return hits.ToArray();
        }
        static Bounds SegmentBounds(Vector3 a, Vector3 b) { var bb = new Bounds(a, Vector3.zero); bb.Encapsulate(b); bb.Expand(0.01f); return bb; }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool any = false;
            foreach (var h in RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
                if (!any || h.distance < hitInfo.distance) { hitInfo = h; any = true; }
            return any;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var d = end - start;
            return Raycast(start, d, out hitInfo, d.magnitude, layerMask, queryTriggerInteraction);
        }

        // ---- overlaps ----
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var l = new List<Collider>();
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
                if ((c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius) l.Add(c);
            return l.ToArray();
        }
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(OverlapSphere(position, radius, layerMask, queryTriggerInteraction), results);
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var box = new Bounds(center, Vector3.zero);
            for (int i = 0; i < 8; i++)
                box.Encapsulate(center + orientation * new Vector3((i & 1) != 0 ? halfExtents.x : -halfExtents.x, (i & 2) != 0 ? halfExtents.y : -halfExtents.y, (i & 4) != 0 ? halfExtents.z : -halfExtents.z));
            var inv = Quaternion.Inverse(orientation);
            var local = new Bounds(Vector3.zero, halfExtents * 2f);
            var l = new List<Collider>();
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (!c.bounds.Intersects(box)) continue;
                if (c is SphereCollider s)
                {
                    var p = inv * (s.WorldCenter - center);
                    if ((local.ClosestPoint(p) - p).sqrMagnitude > s.WorldRadius * s.WorldRadius) continue;
                }
                // Only spheres get an exact test here. Any other collider counts as soon as its
                // world bounds meet the box's world bounds, so a rotated box or capsule can be
                // reported without touching, unlike Unity, which tests exact shapes.
                l.Add(c);
            }
            return l.ToArray();
        }
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(OverlapBox(center, halfExtents, orientation, mask, queryTriggerInteraction), results);
        static int Fill(Collider[] found, Collider[] results)
        {
            int n = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }

        // Two colliders touch: world bounds, exact where a sphere is involved.
        internal static bool Touching(Collider a, Collider b)
        {
            var ba = a.bounds; ba.Expand(0.01f);
            if (!ba.Intersects(b.bounds)) return false;
            if (a is SphereCollider sa) return (b.ClosestPoint(sa.WorldCenter) - sa.WorldCenter).magnitude <= sa.WorldRadius + 0.005f;
            if (b is SphereCollider sb) return (a.ClosestPoint(sb.WorldCenter) - sb.WorldCenter).magnitude <= sb.WorldRadius + 0.005f;
            return true;
        }

        internal static bool SlabAabb(Bounds box, Vector3 a, Vector3 b, out float t, out Vector3 normal)
        {
            t = 0f; normal = Vector3.zero;
            if (box.Contains(a)) return false;
            float tmin = 0f, tmax = 1f; int axis = -1; float sign = 0f;
            var d = b - a;
            for (int i = 0; i < 3; i++)
            {
                float lo = box.min[i], hi = box.max[i];
                if (Mathf.Abs(d[i]) < 1e-9f) { if (a[i] < lo || a[i] > hi) return false; continue; }
                float t1 = (lo - a[i]) / d[i], t2 = (hi - a[i]) / d[i];
                float s = -1f;
                if (t1 > t2) { float tmp = t1; t1 = t2; t2 = tmp; s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (axis < 0) return false;
            t = tmin;
            normal[axis] = sign;
            return true;
        }

        internal static List<Collider> OwnColliders(Rigidbody rb, bool solidOnly)
        {
            var l = new List<Collider>();
            foreach (var c in rb.GetComponentsInChildren<Collider>())
                if (c.Live && (!solidOnly || !c.isTrigger) && c.attachedRigidbody == rb) l.Add(c);
            return l;
        }

        // One physics step: bodies fall, move (stopped by walls) and rest on what is below them; then OnCollisionStay.
        internal static void Step(float dt)
        {
            // Unlike Unity's solver, bodies here only stop sideways at static solids and rest on
            // static tops. Moving bodies pass through one another, nothing bounces, and
            // PhysicsMaterial friction is never used; sliding on a top is slowed by a fixed
            // factor.
            var solids = new List<Collider>();
            var box = new Dictionary<Collider, Bounds>();
            foreach (var c in Engine.colliders) if (c.Live && !c.isTrigger) { solids.Add(c); box[c] = c.bounds; }
            foreach (var rb in Engine.rigidbodies.ToArray())
            {
                if (rb.destroyed || rb.isKinematic || !rb.gameObject.activeInHierarchy) continue;
                var own = OwnColliders(rb, true);
                Bounds before = Combined(own);
                var v = rb.linearVelocity;
                if (rb.useGravity) v += gravity * dt;
                v *= Mathf.Max(0f, 1f - rb.linearDamping * dt);
                var w = rb.angularVelocity * Mathf.Max(0f, 1f - rb.angularDamping * dt);
                var k = rb.constraints;
                if ((k & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0f;
                if ((k & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0f;
                if ((k & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0f;
                // Any one rotation-freeze bit stops all rotation here, whereas Unity freezes each
                // axis on its own. With FreezeRotationY alone, a spin about x is still zeroed.
                if ((k & RigidbodyConstraints.FreezeRotation) != 0) w = Vector3.zero;
                var t = rb.transform;
                var move = v * dt;
                // Sideways (x, then z) it stops at a static solid it did not already overlap, such as a wall.
                for (int i = 0; i < 3 && own.Count > 0; i += 2)
                    foreach (var c in solids)
                    {
                        if (!StaticOther(own, c) || Overlap(before, box[c])) continue;
                        var shifted = before; shifted.center += new Vector3(move.x, 0f, i == 2 ? move.z : 0f);
                        if (!Overlap(shifted, box[c])) continue;
                        move[i] = move[i] > 0f ? box[c].min[i] - before.max[i] : box[c].max[i] - before.min[i];
                        v[i] = 0f;
                    }
                t.position += move;
                if (w.sqrMagnitude > 1e-8f) t.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w) * t.rotation;
                if (own.Count > 0)
                {
                    Bounds now = Combined(own);
                    float top = float.NegativeInfinity;
                    foreach (var c in solids)
                    {
                        var cb = box[c];
                        if (cb.max.x <= now.min.x || cb.min.x >= now.max.x || cb.max.z <= now.min.z || cb.min.z >= now.max.z) continue;
                        if (cb.max.y > before.center.y || cb.max.y <= top || !StaticOther(own, c)) continue;
                        top = cb.max.y;
                    }
                    if (now.min.y < top)
                    {
                        t.position += Vector3.up * (top - now.min.y);
                        if (v.y < 0f) v.y = 0f;
                        float keep = Mathf.Max(0f, 1f - 4f * dt);
                        v.x *= keep; v.z *= keep; w *= keep;
                        if (new Vector3(v.x, 0f, v.z).sqrMagnitude < 0.0025f) { v.x = 0f; v.z = 0f; }
                        if (w.sqrMagnitude < 0.0025f) w = Vector3.zero;
                    }
                }
                rb.linearVelocity = v;
                rb.angularVelocity = w;
            }
            foreach (var c in solids) box[c] = c.bounds;
            foreach (var rb in Engine.rigidbodies.ToArray())
            {
                if (rb.destroyed || !rb.gameObject.activeInHierarchy) continue;
                var own = OwnColliders(rb, true);
                var seen = new HashSet<Collider>();
                foreach (var mine in own)
                {
                    var mb0 = box.TryGetValue(mine, out var mbx) ? mbx : mine.bounds; mb0.Expand(0.01f);
                    foreach (var c in solids)
                    {
                        if (own.Contains(c) || seen.Contains(c) || !c.Live || ignored.Contains(Key(mine, c))) continue;
                        if (!box.TryGetValue(c, out var cb2) || !mb0.Intersects(cb2)) continue;
                        var other = c.attachedRigidbody;
                        if (rb.isKinematic && (other == null || other.isKinematic)) continue;
                        if (!Touching(mine, c)) continue;
                        seen.Add(c);
                        // Unity fills in contact points, but this Collision keeps an empty
                        // contacts array, so contactCount is always 0.
                        var col = new Collision { collider = c, relativeVelocity = rb.linearVelocity - (other != null ? other.linearVelocity : Vector3.zero) };
                        // Only OnCollisionStay is sent, once per step for each touching collider,
                        // and only to the body's own object. Unity also sends OnCollisionEnter and
                        // OnCollisionExit, sends the messages to the other object too, and sends
                        // OnTrigger messages for trigger colliders.
                        foreach (var b in rb.gameObject.components.ToArray())
                            if (b is MonoBehaviour mb && mb.live && !mb.destroyed) Engine.Send(mb, "OnCollisionStay", col, typeof(Collision));
                    }
                }
            }
        }

        // A solid that is not the body's own, not ignored with it, and does not move by physics (a wall, a floor).
        static bool StaticOther(List<Collider> own, Collider c)
        {
            var other = c.attachedRigidbody;
            if ((other != null && !other.isKinematic) || own.Contains(c)) return false;
            foreach (var o in own) if (ignored.Contains(Key(o, c))) return false;
            return true;
        }
        // Overlapping by more than a centimetre on every axis: resting or sliding on a face is not.
        static bool Overlap(Bounds a, Bounds b)
        {
            for (int i = 0; i < 3; i++) if (a.min[i] >= b.max[i] - 0.01f || a.max[i] <= b.min[i] + 0.01f) return false;
            return true;
        }
        static Bounds Combined(List<Collider> cols)
        {
            var b = cols.Count > 0 ? cols[0].bounds : default;
            for (int i = 1; i < cols.Count; i++) b.Encapsulate(cols[i].bounds);
            return b;
        }
    }
}
