// Stand-in for Unity's physics module (UnityEngine.Physics, colliders, Rigidbody, joints, LayerMask,
// RaycastHit). A plain stand-in written for this project: box, sphere and capsule shapes (a mesh
// collider is the box of its mesh's bounds) with real query math, and a simple rigidbody step
// (gravity, drag, integration, push-out from solid colliders). Not Unity's or PhysX's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16,
        FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126
    }

    /// <summary>
    /// LayerMask here only converts to and from int, while Unity's also exposes a value property
    /// and the GetMask, NameToLayer and LayerToName helpers.
    /// </summary>
    public struct LayerMask
    {
        int m_Mask;
        public static implicit operator int(LayerMask mask) { return mask.m_Mask; }
        public static implicit operator LayerMask(int intVal) { LayerMask m; m.m_Mask = intVal; return m; }
    }

    /// <summary>
    /// This RaycastHit carries only point, normal, distance and collider, unlike Unity's, which
    /// also gives transform, rigidbody, triangle index and texture coordinates.
    /// </summary>
    public struct RaycastHit
    {
        internal Vector3 m_Point, m_Normal;
        internal float m_Distance;
        internal Collider m_Collider;

        public Vector3 point { get { return m_Point; } set { m_Point = value; } }
        public Vector3 normal { get { return m_Normal; } set { m_Normal = value; } }
        public float distance { get { return m_Distance; } set { m_Distance = value; } }
        public Collider collider { get { return m_Collider; } }
    }

    public class Collider : Component
    {
        bool m_Sized;   // set once the shape was given a size (by a setter or fitted to the mesh)

        public Collider() { Physics.Register(this); }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                    foreach (Component c in t.gameObject.components)
                        if (c is Rigidbody rb && !rb.m_Destroyed) return rb;
                return null;
            }
        }

        // Closest point on or in the shape; a point inside is returned as it is.
        public Vector3 ClosestPoint(Vector3 position)
        {
            // A non-convex MeshCollider is answered here as the box of its mesh's bounds, unlike
            // Unity, which supports this query only for box, sphere, capsule and convex mesh
            // colliders.
            return GetShape(out ColliderShape s) ? PhysicsMath.ClosestPoint(s, position) : position;
        }

        internal void MarkSized() { m_Sized = true; }

        // As in Unity, a collider added beside a mesh takes the mesh's size.
        void Awake()
        {
            if (m_Sized) return;
            m_Sized = true;
            MeshFilter mf = gameObject.GetComponent<MeshFilter>();
            if (mf != null && mf.sharedMesh != null) FitTo(mf.sharedMesh);
        }

        internal virtual void FitTo(Mesh mesh) { }
        internal virtual bool GetShape(out ColliderShape s) { s = default(ColliderShape); return false; }

        internal static float MaxAbs(Vector3 v) { return Mathf.Max(Mathf.Abs(v.x), Mathf.Max(Mathf.Abs(v.y), Mathf.Abs(v.z))); }
        internal static Vector3 Abs(Vector3 v) { return new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z)); }
        internal static bool Usable(Bounds b) { return b.size.sqrMagnitude > 1e-12f; }

        internal bool BoxShape(Vector3 center, Vector3 size, out ColliderShape s)
        {
            Transform t = transform;
            s = new ColliderShape
            {
                box = true, c = t.TransformPoint(center), q = t.rotation,
                h = Abs(Vector3.Scale(size * 0.5f, t.lossyScale))
            };
            return true;
        }
    }

    /// <summary>
    /// Unity's BoxCollider exposes center and size, but here they are set only by fitting to a
    /// mesh, so a box added without a mesh stays a unit cube at the object's origin.
    /// </summary>
    public class BoxCollider : Collider
    {
        Vector3 m_Center, m_Size = Vector3.one;

        internal override void FitTo(Mesh mesh)
        {
            Bounds b = mesh.bounds;
            if (!Usable(b)) return;
            m_Center = b.center;
            m_Size = b.size;
        }
        internal override bool GetShape(out ColliderShape s) { return BoxShape(m_Center, m_Size, out s); }
    }

    /// <summary>
    /// Unity's SphereCollider also exposes center, but here the center can only come from fitting
    /// to a mesh.
    /// </summary>
    public class SphereCollider : Collider
    {
        Vector3 m_Center;
        float m_Radius = 0.5f;
        public float radius { get { return m_Radius; } set { m_Radius = value; MarkSized(); } }

        internal override void FitTo(Mesh mesh)
        {
            Bounds b = mesh.bounds;
            if (!Usable(b)) return;
            m_Center = b.center;
            m_Radius = MaxAbs(b.extents);
        }
        internal override bool GetShape(out ColliderShape s)
        {
            Transform t = transform;
            Vector3 c = t.TransformPoint(m_Center);
            s = new ColliderShape { a = c, b = c, r = Mathf.Abs(m_Radius) * MaxAbs(t.lossyScale) };
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        Vector3 m_Center;
        float m_Radius = 0.5f, m_Height = 2f;
        int m_Direction = 1;
        public Vector3 center { get { return m_Center; } set { m_Center = value; MarkSized(); } }
        public float radius { get { return m_Radius; } set { m_Radius = value; MarkSized(); } }
        public float height { get { return m_Height; } set { m_Height = value; MarkSized(); } }
        // 0, 1, 2: the capsule's axis is local X, Y or Z.
        public int direction { get { return m_Direction; } set { m_Direction = value; MarkSized(); } }

        internal override void FitTo(Mesh mesh)
        {
            Bounds b = mesh.bounds;
            if (!Usable(b)) return;
            Vector3 e = b.extents;
            int d = e.x > e.y ? (e.x > e.z ? 0 : 2) : (e.y > e.z ? 1 : 2);
            m_Center = b.center;
            m_Direction = d;
            m_Height = e[d] * 2f;
            m_Radius = Mathf.Max(Mathf.Abs(e[(d + 1) % 3]), Mathf.Abs(e[(d + 2) % 3]));
        }
        internal override bool GetShape(out ColliderShape s)
        {
            Transform t = transform;
            int d = Mathf.Clamp(m_Direction, 0, 2);
            Vector3 ls = t.lossyScale;
            float r = Mathf.Abs(m_Radius) * Mathf.Max(Mathf.Abs(ls[(d + 1) % 3]), Mathf.Abs(ls[(d + 2) % 3]));
            float half = Mathf.Max(Mathf.Abs(m_Height * ls[d]) * 0.5f, r);
            Vector3 axis = Vector3.zero;
            axis[d] = 1f;
            axis = t.rotation * axis;
            Vector3 c = t.TransformPoint(m_Center);
            s = new ColliderShape { a = c - axis * (half - r), b = c + axis * (half - r), r = r };
            return true;
        }
    }

    // Treated as the box of its mesh's bounds.
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        internal override void FitTo(Mesh mesh) { if (sharedMesh == null) sharedMesh = mesh; }
        internal override bool GetShape(out ColliderShape s)
        {
            Mesh m = sharedMesh;
            if (m == null) { s = default(ColliderShape); return false; }
            Bounds b = m.bounds;
            return BoxShape(b.center, b.size, out s);
        }
    }

    public class Rigidbody : Component
    {
        internal Vector3 m_PendingDv, m_PendingDw, m_MovePosition;
        internal Quaternion m_MoveRotation;
        internal bool m_HasMovePosition, m_HasMoveRotation;

        public Rigidbody() { Physics.Register(this); }

        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public float maxAngularVelocity { get; set; } = 7f;
        public RigidbodyConstraints constraints { get; set; }
    }

    public struct SoftJointLimit
    {
        public float limit { get; set; }
    }

    // Joints hold their settings; they are not solved.
    [RequireComponent(typeof(Rigidbody))]
    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
    }

    public class CharacterJoint : Joint
    {
        public SoftJointLimit lowTwistLimit { get; set; }
        public SoftJointLimit highTwistLimit { get; set; }
        public SoftJointLimit swing1Limit { get; set; }
        public bool enableProjection { get; set; }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;
        const float Inf = float.PositiveInfinity;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;

        static readonly List<Collider> colliders = new List<Collider>();
        static readonly List<Rigidbody> bodies = new List<Rigidbody>();
        static readonly HashSet<long> ignoredPairs = new HashSet<long>();
        static readonly List<Collider> found = new List<Collider>();

        static Physics() { Engine.AfterFixed += Step; }

        internal static void Register(Collider c) { colliders.Add(c); }
        internal static void Register(Rigidbody rb) { bodies.Add(rb); }

        static bool Live(Collider c)
        {
            GameObject go = c.m_GameObject;
            return !c.m_Destroyed && c.enabled && !ReferenceEquals(go, null) && go.activeInHierarchy;
        }

        // Enabled colliders on active objects in the mask, triggers as the query says.
        static List<Collider> Candidates(int mask, QueryTriggerInteraction qti)
        {
            bool triggers = qti == QueryTriggerInteraction.Collide || qti == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            found.Clear();
            bool dead = false;
            foreach (Collider c in colliders)
            {
                if (c.m_Destroyed) { dead = true; continue; }
                if (!Live(c) || c.isTrigger && !triggers || ((1 << (c.m_GameObject.layer & 31)) & mask) == 0) continue;
                found.Add(c);
            }
            if (dead) colliders.RemoveAll(x => x.m_Destroyed);
            return found;
        }

        static RaycastHit Hit(Collider c, Vector3 point, Vector3 normal, float distance)
        {
            return new RaycastHit { m_Collider = c, m_Point = point, m_Normal = normal, m_Distance = distance };
        }

        static bool Direction(Vector3 dir, out Vector3 d)
        {
            float len = dir.magnitude;
            d = len > 1e-8f ? dir / len : Vector3.zero;
            return len > 1e-8f;
        }

        // ---- Raycasts: colliders containing the origin are not hit ----

        static bool RaycastNearest(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction qti)
        {
            hitInfo = default(RaycastHit);
            if (!Direction(direction, out Vector3 d)) return false;
            bool any = false;
            float best = maxDistance;
            foreach (Collider c in Candidates(layerMask, qti))
            {
                if (!c.GetShape(out ColliderShape s) || !PhysicsMath.Ray(s, origin, d, out float t, out Vector3 n) || t > best) continue;
                best = t;
                any = true;
                hitInfo = Hit(c, origin + d * t, n, t);
            }
            return any;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Inf, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return RaycastNearest(origin, direction, out RaycastHit _, maxDistance, layerMask, queryTriggerInteraction);
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Inf, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return RaycastNearest(origin, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Inf, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return RaycastNearest(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        // Fills the buffer with one hit per collider, unsorted, and returns the count.
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Inf,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (results == null || !Direction(direction, out Vector3 d)) return 0;
            int n = 0;
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (n >= results.Length) break;
                if (!c.GetShape(out ColliderShape s) || !PhysicsMath.Ray(s, origin, d, out float t, out Vector3 nrm) || t > maxDistance) continue;
                results[n++] = Hit(c, origin + d * t, nrm, t);
            }
            return n;
        }
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = Inf, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return RaycastNearest(start, end - start, out RaycastHit _, (end - start).magnitude, layerMask, queryTriggerInteraction);
        }

        // ---- Sphere casts: as documented, colliders the sphere overlaps at its start are not hit ----

        static bool SphereCastNearest(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction qti)
        {
            hitInfo = default(RaycastHit);
            if (!Direction(direction, out Vector3 d)) return false;
            radius = Mathf.Max(0f, radius);
            bool any = false;
            float best = maxDistance;
            foreach (Collider c in Candidates(layerMask, qti))
            {
                if (!c.GetShape(out ColliderShape s)) continue;
                if (!PhysicsMath.Sweep(s, origin, radius, d, out float t, out Vector3 point, out Vector3 n) || t > best) continue;
                best = t;
                any = true;
                hitInfo = Hit(c, point, n, t);
            }
            return any;
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Inf,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return SphereCastNearest(origin, radius, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        // Every collider along the sweep, unsorted. As documented for the "all" sweeps, a collider the
        // sphere overlaps at its start gives distance 0, point zero and the normal against the sweep.
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Inf,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (results == null || !Direction(direction, out Vector3 d)) return 0;
            radius = Mathf.Max(0f, radius);
            int n = 0;
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (n >= results.Length) break;
                if (!c.GetShape(out ColliderShape s)) continue;
                if (PhysicsMath.Distance(s, origin) <= radius) results[n++] = Hit(c, Vector3.zero, -d, 0f);
                else if (PhysicsMath.Sweep(s, origin, radius, d, out float t, out Vector3 point, out Vector3 nrm) && t <= maxDistance)
                    results[n++] = Hit(c, point, nrm, t);
            }
            return n;
        }

        // ---- Overlaps ----

        static int Overlap(ColliderShape query, Collider[] results, int layerMask, QueryTriggerInteraction qti, bool any)
        {
            int n = 0;
            foreach (Collider c in Candidates(layerMask, qti))
            {
                if (results != null && n >= results.Length) break;
                if (!c.GetShape(out ColliderShape s) || !PhysicsMath.Penetration(query, s, out Vector3 _, out float _)) continue;
                if (any) return 1;
                if (results != null) results[n] = c;
                n++;
            }
            return n;
        }

        static ColliderShape Capsule(Vector3 a, Vector3 b, float r) { return new ColliderShape { a = a, b = b, r = Mathf.Max(0f, r) }; }
        static ColliderShape Box(Vector3 c, Vector3 half, Quaternion q) { return new ColliderShape { box = true, c = c, h = Collider.Abs(half), q = q }; }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Overlap(Capsule(position, position, radius), null, layerMask, queryTriggerInteraction, true) > 0;
        }
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Overlap(Capsule(start, end, radius), null, layerMask, queryTriggerInteraction, true) > 0;
        }
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return results == null ? 0 : Overlap(Capsule(position, position, radius), results, layerMask, queryTriggerInteraction, false);
        }
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation,
            int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return results == null ? 0 : Overlap(Box(center, halfExtents, orientation), results, mask, queryTriggerInteraction, false);
        }
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return results == null ? 0 : Overlap(Capsule(point0, point1, radius), results, layerMask, queryTriggerInteraction, false);
        }

        // ---- Ignored pairs (used by the rigidbody step) ----

        static long Pair(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            if (x > y) { int t = x; x = y; y = t; }
            return ((long)x << 32) ^ (uint)y;
        }
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ReferenceEquals(collider1, null) || ReferenceEquals(collider2, null)) return;
            if (ignore) ignoredPairs.Add(Pair(collider1, collider2)); else ignoredPairs.Remove(Pair(collider1, collider2));
        }

        // ---- The step: after the FixedUpdates of each fixed step ----

        sealed class Solid
        {
            public Collider c;
            public Rigidbody rb;
            public Transform root;
            public ColliderShape s;
            public Vector3 min, max;
        }

        struct Move
        {
            public Transform t;
            public Vector3 p;
            public Quaternion q;
            public bool setP, setQ;
        }

        static int Depth(Transform t) { int d = 0; for (Transform p = t.parent; p != null; p = p.parent) d++; return d; }

        /// <summary>
        /// Contacts are never reported to scripts here and triggers take no part in the step,
        /// unlike Unity, which sends OnCollision and OnTrigger messages after each simulation step.
        /// </summary>
        internal static void Step()
        {
            float dt = Time.fixedDeltaTime;
            bodies.RemoveAll(b => b.m_Destroyed);
            var live = new List<Rigidbody>();
            foreach (Rigidbody rb in bodies)
                if (!ReferenceEquals(rb.m_GameObject, null) && rb.m_GameObject.activeInHierarchy) live.Add(rb);
            if (live.Count == 0) return;
            // Parents before children, so each body's world pose set last is its own.
            var depth = new Dictionary<Rigidbody, int>();
            foreach (Rigidbody rb in live) depth[rb] = Depth(rb.transform);
            live.Sort((a, b) => depth[a].CompareTo(depth[b]));

            var dynamic = new List<Rigidbody>();
            var moves = new List<Move>();
            foreach (Rigidbody rb in live)
            {
                Transform t = rb.transform;
                var mv = new Move
                {
                    t = t, p = rb.m_HasMovePosition ? rb.m_MovePosition : t.position, q = rb.m_HasMoveRotation ? rb.m_MoveRotation : t.rotation,
                    setP = rb.m_HasMovePosition, setQ = rb.m_HasMoveRotation
                };
                rb.m_HasMovePosition = rb.m_HasMoveRotation = false;
                if (rb.isKinematic)
                {
                    rb.m_PendingDv = rb.m_PendingDw = Vector3.zero;
                    moves.Add(mv);
                    continue;
                }
                Vector3 v = rb.velocity + rb.m_PendingDv, w = rb.angularVelocity + rb.m_PendingDw;
                rb.m_PendingDv = rb.m_PendingDw = Vector3.zero;
                if (rb.useGravity) v += gravity * dt;
                v *= Mathf.Max(0f, 1f - rb.drag * dt);
                w *= Mathf.Max(0f, 1f - rb.angularDrag * dt);
                RigidbodyConstraints k = rb.constraints;
                if ((k & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0f;
                if ((k & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0f;
                if ((k & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0f;
                if ((k & RigidbodyConstraints.FreezeRotationX) != 0) w.x = 0f;
                if ((k & RigidbodyConstraints.FreezeRotationY) != 0) w.y = 0f;
                if ((k & RigidbodyConstraints.FreezeRotationZ) != 0) w.z = 0f;
                float wm = w.magnitude;
                if (wm > rb.maxAngularVelocity && wm > 0f) { w *= rb.maxAngularVelocity / wm; wm = rb.maxAngularVelocity; }
                rb.velocity = v;
                rb.angularVelocity = w;
                mv.p += v * dt;
                mv.setP = true;
                if (wm > 1e-6f)
                {
                    mv.q = Quaternion.AngleAxis(wm * dt * Mathf.Rad2Deg, w / wm) * mv.q;
                    mv.setQ = true;
                }
                dynamic.Add(rb);
                moves.Add(mv);
            }
            foreach (Move mv in moves)
            {
                if (mv.setP) mv.t.position = mv.p;
                if (mv.setQ) mv.t.rotation = mv.q;
            }

            if (!dynamic.Exists(b => b.detectCollisions)) return;
            // Solid colliders after the moves.
            var solids = new List<Solid>();
            foreach (Collider c in colliders.ToArray())
            {
                if (!Live(c) || c.isTrigger || !c.GetShape(out ColliderShape s)) continue;
                Rigidbody rb = c.attachedRigidbody;
                if (rb && !rb.detectCollisions) continue;
                var so = new Solid { c = c, rb = rb, root = c.transform.root, s = s };
                PhysicsMath.Aabb(s, out so.min, out so.max);
                solids.Add(so);
            }
            foreach (Rigidbody rb in dynamic)
                if (rb.detectCollisions) Collide(rb, solids, dt);
        }

        // Pushes the body out of the solids it went into and removes its velocity into them.
        static void Collide(Rigidbody rb, List<Solid> solids, float dt)
        {
            Transform root = rb.transform.root;
            var own = new List<Solid>();
            foreach (Solid so in solids) if (ReferenceEquals(so.rb, rb)) own.Add(so);
            if (own.Count == 0) return;
            Vector3 v = rb.velocity, w = rb.angularVelocity;
            bool touched = false;
            for (int pass = 0; pass < 2; pass++)
            {
                foreach (Solid mine in own)
                {
                    if (!mine.c.GetShape(out ColliderShape a)) continue;
                    PhysicsMath.Aabb(a, out Vector3 amin, out Vector3 amax);
                    foreach (Solid other in solids)
                    {
                        // Colliders under the same root transform never collide here, whereas
                        // Unity lets separate rigidbodies in one hierarchy collide with each
                        // other.
                        if (ReferenceEquals(other.rb, rb) || ReferenceEquals(other.root, root) || ignoredPairs.Count > 0 && ignoredPairs.Contains(Pair(mine.c, other.c))) continue;
                        if (amin.x > other.max.x || amax.x < other.min.x || amin.y > other.max.y || amax.y < other.min.y
                            || amin.z > other.max.z || amax.z < other.min.z) continue;
                        if (!PhysicsMath.Penetration(a, other.s, out Vector3 n, out float depth) || depth <= 0f) continue;
                        // The whole depth moves this body alone, whatever the other body's mass
                        // and even when that body is dynamic too, whereas Unity's solver shares
                        // the correction between two dynamic bodies by mass.
                        rb.transform.position += n * depth;
                        mine.c.GetShape(out a);
                        PhysicsMath.Aabb(a, out amin, out amax);
                        touched = true;
                        float vn = Vector3.Dot(v, n);
                        if (vn < 0f)
                        {
                            v -= n * vn;
                            // Coulomb friction (0.6, Unity's default material) from the removed speed.
                            Vector3 vt = v - n * Vector3.Dot(v, n);
                            float st = vt.magnitude, cut = 0.6f * -vn;
                            v -= st <= cut ? vt : vt * (cut / st);
                        }
                    }
                }
            }
            // Contacts never turn the body here, since apart from this damping of its spin the
            // rotation is left alone, while in Unity contact forces also apply torque.
            if (touched) w *= Mathf.Max(0f, 1f - 5f * dt);
            rb.velocity = v;
            rb.angularVelocity = w;
        }
    }

    // A collider's shape in world space: a box (center, rotation, half extents), or a capsule
    // (segment a-b and radius; a sphere has a == b).
    internal struct ColliderShape
    {
        public bool box;
        public Vector3 c, h;
        public Quaternion q;
        public Vector3 a, b;
        public float r;
    }

    internal static class PhysicsMath
    {
        const float Eps = 1e-7f;
        static readonly Vector3[] units = { new Vector3(1f, 0f, 0f), new Vector3(0f, 1f, 0f), new Vector3(0f, 0f, 1f) };

        public static void Aabb(in ColliderShape s, out Vector3 min, out Vector3 max)
        {
            if (s.box)
            {
                Vector3 e = Vector3.zero;
                for (int i = 0; i < 3; i++) e += Collider.Abs(s.q * units[i]) * s.h[i];
                min = s.c - e;
                max = s.c + e;
            }
            else
            {
                Vector3 r = new Vector3(s.r, s.r, s.r);
                min = Vector3.Min(s.a, s.b) - r;
                max = Vector3.Max(s.a, s.b) + r;
            }
        }

        public static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float l = Vector3.Dot(ab, ab);
            return l < Eps ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }

        static Vector3 Clamp(Vector3 p, Vector3 h)
        {
            return new Vector3(Mathf.Clamp(p.x, -h.x, h.x), Mathf.Clamp(p.y, -h.y, h.y), Mathf.Clamp(p.z, -h.z, h.z));
        }

        public static Vector3 ClosestPoint(in ColliderShape s, Vector3 p)
        {
            if (s.box) return s.c + s.q * Clamp(Quaternion.Inverse(s.q) * (p - s.c), s.h);
            Vector3 on = ClosestOnSegment(s.a, s.b, p), d = p - on;
            float m = d.magnitude;
            return m <= s.r ? p : on + d * (s.r / m);
        }

        // Distance from the point to the shape; 0 or less inside.
        public static float Distance(in ColliderShape s, Vector3 p)
        {
            if (s.box) return (p - ClosestPoint(s, p)).magnitude;
            return (p - ClosestOnSegment(s.a, s.b, p)).magnitude - s.r;
        }

        static void SegmentSegment(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r), s, t;
            if (a <= Eps && e <= Eps) { s = 0f; t = 0f; }
            else if (a <= Eps) { s = 0f; t = Mathf.Clamp01(f / e); }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= Eps) { t = 0f; s = Mathf.Clamp01(-c / a); }
                else
                {
                    float b = Vector3.Dot(d1, d2), denom = a * e - b * b;
                    s = denom > Eps ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                    else if (t > 1f) { t = 1f; s = Mathf.Clamp01((b - c) / a); }
                }
            }
            c1 = p1 + d1 * s;
            c2 = p2 + d2 * t;
        }

        // Ray against an axis-aligned box at the origin (half extents h); false when the origin is inside.
        static bool RayAabb(Vector3 o, Vector3 d, Vector3 h, out float t, out Vector3 n)
        {
            t = 0f;
            n = Vector3.zero;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = -1;
            float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < -h[i] || o[i] > h[i]) return false;
                    continue;
                }
                float t1 = (-h[i] - o[i]) / d[i], t2 = (h[i] - o[i]) / d[i];
                float near = Mathf.Min(t1, t2), far = Mathf.Max(t1, t2);
                if (near > tmin) { tmin = near; axis = i; sign = d[i] > 0f ? -1f : 1f; }
                if (far < tmax) tmax = far;
                if (tmin > tmax) return false;
            }
            if (axis < 0 || tmax < 0f || tmin < 0f) return false;
            t = tmin;
            n[axis] = sign;
            return true;
        }

        static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            t = 0f;
            Vector3 oc = o - c;
            float b = Vector3.Dot(oc, d), cc = Vector3.Dot(oc, oc) - r * r;
            if (cc <= 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            t = -b - Mathf.Sqrt(disc);
            return t >= 0f;
        }

        // Ray against a capsule; false when the origin is inside.
        static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t, out Vector3 n)
        {
            t = float.PositiveInfinity;
            n = Vector3.zero;
            if ((o - ClosestOnSegment(a, b, o)).sqrMagnitude <= r * r) return false;
            Vector3 ba = b - a, oa = o - a;
            float baba = Vector3.Dot(ba, ba);
            if (baba > Eps)
            {
                float bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa), rdoa = Vector3.Dot(d, oa), oaoa = Vector3.Dot(oa, oa);
                float A = baba - bard * bard, B = baba * rdoa - baoa * bard, C = baba * oaoa - baoa * baoa - r * r * baba;
                float hq = B * B - A * C;
                if (A > Eps && hq >= 0f)
                {
                    float tc = (-B - Mathf.Sqrt(hq)) / A, y = baoa + tc * bard;
                    if (tc >= 0f && y > 0f && y < baba) t = tc;
                }
            }
            if (RaySphere(o, d, a, r, out float ta) && ta < t) t = ta;
            if (baba > Eps && RaySphere(o, d, b, r, out float tb) && tb < t) t = tb;
            if (float.IsPositiveInfinity(t)) return false;
            Vector3 p = o + d * t;
            n = (p - ClosestOnSegment(a, b, p)).normalized;
            return true;
        }

        // A ray (direction normalized) onto the shape: entry distance and surface normal.
        public static bool Ray(in ColliderShape s, Vector3 o, Vector3 d, out float t, out Vector3 n)
        {
            if (!s.box) return RayCapsule(o, d, s.a, s.b, s.r, out t, out n);
            Quaternion inv = Quaternion.Inverse(s.q);
            if (!RayAabb(inv * (o - s.c), inv * d, s.h, out t, out Vector3 ln)) { n = Vector3.zero; return false; }
            n = s.q * ln;
            return true;
        }

        // A sphere of radius rad swept along d onto the shape (the ray onto the shape grown by rad).
        // Not hit when the sphere overlaps the shape at its start.
        public static bool Sweep(in ColliderShape s, Vector3 o, float rad, Vector3 d, out float t, out Vector3 point, out Vector3 n)
        {
            point = n = Vector3.zero;
            t = float.PositiveInfinity;
            if (Distance(s, o) <= rad) return false;
            if (!s.box)
            {
                if (!RayCapsule(o, d, s.a, s.b, s.r + rad, out t, out n)) return false;
            }
            else
            {
                // The grown box: the box grown along each axis, and a capsule along each edge.
                Quaternion inv = Quaternion.Inverse(s.q);
                Vector3 lo = inv * (o - s.c), ld = inv * d, h = s.h;
                for (int i = 0; i < 3; i++)
                {
                    Vector3 g = h;
                    g[i] += rad;
                    if (RayAabb(lo, ld, g, out float ti, out Vector3 _) && ti < t) t = ti;
                }
                if (rad > 0f)
                    for (int i = 0; i < 3; i++)
                    {
                        int j = (i + 1) % 3, k = (i + 2) % 3;
                        for (int sj = -1; sj <= 1; sj += 2)
                            for (int sk = -1; sk <= 1; sk += 2)
                            {
                                Vector3 a = Vector3.zero;
                                a[j] = sj * h[j];
                                a[k] = sk * h[k];
                                Vector3 b = a;
                                a[i] = -h[i];
                                b[i] = h[i];
                                if (RayCapsule(lo, ld, a, b, rad, out float ti, out Vector3 _) && ti < t) t = ti;
                            }
                    }
                if (float.IsPositiveInfinity(t)) return false;
            }
            Vector3 center = o + d * t;
            point = ClosestPoint(s, center);
            Vector3 away = center - point;
            n = away.sqrMagnitude > 1e-12f ? away.normalized : -d;
            return true;
        }

        // Overlap of a and b: the normal pushes a out of b by depth (depth >= 0 when they overlap).
        public static bool Penetration(in ColliderShape a, in ColliderShape b, out Vector3 n, out float depth)
        {
            if (!a.box && !b.box)
            {
                SegmentSegment(a.a, a.b, b.a, b.b, out Vector3 pa, out Vector3 pb);
                Vector3 d = pa - pb;
                float m = d.magnitude;
                n = m > 1e-6f ? d / m : Vector3.up;
                depth = a.r + b.r - m;
            }
            else if (a.box && b.box) BoxBox(a, b, out n, out depth);
            else if (!a.box) CapsuleBox(a, b, out n, out depth);
            else
            {
                CapsuleBox(b, a, out n, out depth);
                n = -n;
            }
            return depth >= 0f;
        }

        // Capsule against box: the normal points from the box to the capsule.
        static void CapsuleBox(in ColliderShape cap, in ColliderShape box, out Vector3 n, out float depth)
        {
            Quaternion inv = Quaternion.Inverse(box.q);
            Vector3 la = inv * (cap.a - box.c), lb = inv * (cap.b - box.c), h = box.h;
            float lo = 0f, hi = 1f;
            if ((la - lb).sqrMagnitude > 1e-12f)
                for (int it = 0; it < 40; it++)
                {
                    // The squared distance to the box is convex along the segment.
                    float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                    Vector3 p1 = la + (lb - la) * m1, p2 = la + (lb - la) * m2;
                    if ((p1 - Clamp(p1, h)).sqrMagnitude <= (p2 - Clamp(p2, h)).sqrMagnitude) hi = m2; else lo = m1;
                }
            Vector3 p = la + (lb - la) * ((lo + hi) * 0.5f), q = Clamp(p, h), diff = p - q;
            float dist = diff.magnitude;
            Vector3 ln;
            if (dist > 1e-6f)
            {
                ln = diff / dist;
                depth = cap.r - dist;
            }
            else
            {
                // The segment is inside: out through the nearest face.
                int axis = 0;
                float best = float.PositiveInfinity;
                for (int i = 0; i < 3; i++)
                {
                    float exit = h[i] - Mathf.Abs(p[i]);
                    if (exit < best) { best = exit; axis = i; }
                }
                ln = Vector3.zero;
                ln[axis] = p[axis] >= 0f ? 1f : -1f;
                depth = best + cap.r;
            }
            n = box.q * ln;
        }

        // Separating axes: the axis of least overlap, pointing from b to a.
        static void BoxBox(in ColliderShape a, in ColliderShape b, out Vector3 n, out float depth)
        {
            var ax = new Vector3[3];
            var bx = new Vector3[3];
            for (int i = 0; i < 3; i++) { ax[i] = a.q * units[i]; bx[i] = b.q * units[i]; }
            Vector3 d = b.c - a.c;
            depth = float.PositiveInfinity;
            n = Vector3.up;
            for (int i = 0; i < 15; i++)
            {
                Vector3 l;
                bool face = i < 6;
                if (i < 3) l = ax[i];
                else if (i < 6) l = bx[i - 3];
                else l = Vector3.Cross(ax[(i - 6) / 3], bx[(i - 6) % 3]);
                float len = l.magnitude;
                if (len < 1e-4f) continue;
                l /= len;
                float ra = 0f, rb = 0f;
                for (int k = 0; k < 3; k++)
                {
                    ra += a.h[k] * Mathf.Abs(Vector3.Dot(ax[k], l));
                    rb += b.h[k] * Mathf.Abs(Vector3.Dot(bx[k], l));
                }
                float dist = Vector3.Dot(d, l), overlap = ra + rb - Mathf.Abs(dist);
                if (overlap < 0f) { depth = overlap; n = dist > 0f ? -l : l; return; }
                // Edge axes must be clearly better than a face axis to be taken.
                if (face ? overlap < depth : overlap < depth * 0.95f - 1e-4f)
                {
                    depth = overlap;
                    n = dist > 0f ? -l : l;
                }
            }
        }
    }
}
