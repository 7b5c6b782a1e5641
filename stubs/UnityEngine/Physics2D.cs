// Stand-in for the Unity engine (UnityEngine): Physics2D. Queries (overlap, raycast, casts) run over the colliders
// that exist; each fixed step moves the rigidbodies by their velocity and sends OnTriggerEnter2D/Stay2D/Exit2D.
// No collision response: bodies are holders of velocity and position.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct RaycastHit2D
    {
        public Vector2 centroid { get; set; }
        public Vector2 point { get; set; }
        public Vector2 normal { get; set; }
        public float distance { get; set; }
        public float fraction { get; set; }
        public Collider2D collider { get; internal set; }
        public Rigidbody2D rigidbody => collider != null ? collider.attachedRigidbody : null;
        public Transform transform => collider != null ? collider.transform : null;

        public static implicit operator bool(RaycastHit2D hit) => hit.collider != null;
    }

    public struct ContactFilter2D
    {
        public bool useTriggers;
        public bool useLayerMask;
        public bool useDepth;
        public bool useOutsideDepth;
        public bool useNormalAngle;
        public bool useOutsideNormalAngle;
        public LayerMask layerMask;
        public float minDepth;
        public float maxDepth;
        public float minNormalAngle;
        public float maxNormalAngle;

        public bool isFiltering => !useTriggers || useLayerMask || useDepth || useNormalAngle;

        public ContactFilter2D NoFilter()
        {
            useTriggers = true;
            useLayerMask = false;
            layerMask = Physics2D.AllLayers;
            useDepth = false;
            useOutsideDepth = false;
            minDepth = float.NegativeInfinity;
            maxDepth = float.PositiveInfinity;
            useNormalAngle = false;
            useOutsideNormalAngle = false;
            minNormalAngle = 0f;
            maxNormalAngle = 359.9999f;
            return this;
        }

        public void SetLayerMask(LayerMask layerMask)
        {
            this.layerMask = layerMask;
            useLayerMask = true;
        }

        public void ClearLayerMask()
        {
            useLayerMask = false;
        }

        public void SetDepth(float minDepth, float maxDepth)
        {
            this.minDepth = minDepth;
            this.maxDepth = maxDepth;
            useDepth = true;
        }

        public void ClearDepth()
        {
            useDepth = false;
        }

        public bool IsFilteringTrigger(Collider2D collider) => !useTriggers && collider.isTrigger;
        public bool IsFilteringLayerMask(GameObject obj) => useLayerMask && (layerMask & (1 << obj.layer)) == 0;

        public bool IsFilteringDepth(GameObject obj)
        {
            if (!useDepth) return false;
            float z = obj.transform.position.z;
            bool inside = z >= minDepth && z <= maxDepth;
            return useOutsideDepth ? inside : !inside;
        }

        /// <summary>
        /// Only the trigger, layer mask and depth settings are checked, so a filter with
        /// useNormalAngle set still lets through results at every normal angle, whereas Unity uses
        /// those settings to filter results by their contact normal.
        /// </summary>
        internal bool Accepts(Collider2D c) => !IsFilteringTrigger(c) && !IsFilteringLayerMask(c.gameObject) && !IsFilteringDepth(c.gameObject);
    }

    public static class Physics2D
    {
        public const int IgnoreRaycastLayer = 4;
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        static readonly List<Collider2D> s_Colliders = new List<Collider2D>();
        static readonly List<Rigidbody2D> s_Bodies = new List<Rigidbody2D>();
        static readonly HashSet<(Collider2D, Collider2D)> s_Touching = new HashSet<(Collider2D, Collider2D)>();
        static readonly bool[,] s_IgnoredLayers = new bool[32, 32];

        public static bool queriesHitTriggers { get; set; } = true;
        public static bool queriesStartInColliders { get; set; } = true;
        public static bool callbacksOnDisable { get; set; } = true;
        /// <summary>
        /// This stub stores the flag but never reads it, whereas in Unity setting it true makes
        /// each query apply pending Transform changes first.
        /// </summary>
        public static bool autoSyncTransforms { get; set; }
        public static Vector2 gravity { get; set; } = new Vector2(0f, -9.81f);

        internal static void Register(Collider2D c) => s_Colliders.Add(c);
        internal static void Unregister(Collider2D c) => s_Colliders.Remove(c);
        internal static void Register(Rigidbody2D b) => s_Bodies.Add(b);
        internal static void Unregister(Rigidbody2D b) => s_Bodies.Remove(b);

        internal static void ResetState()
        {
            s_Colliders.Clear();
            s_Bodies.Clear();
            s_Touching.Clear();
            Array.Clear(s_IgnoredLayers, 0, s_IgnoredLayers.Length);
            queriesHitTriggers = true;
            queriesStartInColliders = true;
            gravity = new Vector2(0f, -9.81f);
        }

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            s_IgnoredLayers[layer1, layer2] = ignore;
            s_IgnoredLayers[layer2, layer1] = ignore;
        }

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => s_IgnoredLayers[layer1, layer2];

        /// <summary>
        /// The body is empty in this stub, whereas Unity's SyncTransforms pushes pending Transform
        /// changes into the physics scene before the next query.
        /// </summary>
        public static void SyncTransforms()
        {
        }

        static ContactFilter2D Filter(int layerMask, float minDepth, float maxDepth)
        {
            ContactFilter2D f = new ContactFilter2D();
            f.useTriggers = queriesHitTriggers;
            f.SetLayerMask(layerMask);
            if (!float.IsNegativeInfinity(minDepth) || !float.IsPositiveInfinity(maxDepth)) f.SetDepth(minDepth, maxDepth);
            return f;
        }

        static IEnumerable<Collider2D> Candidates(ContactFilter2D filter)
        {
            foreach (Collider2D c in s_Colliders.ToArray())
            {
                if (c.IsLive && filter.Accepts(c)) yield return c;
            }
        }

        // ---- overlaps ----

        static List<Collider2D> OverlapShape(Shape2D shape, ContactFilter2D filter)
        {
            List<Collider2D> found = new List<Collider2D>();
            Geometry2D.Bounds(shape, out Vector2 min, out Vector2 max);
            foreach (Collider2D c in Candidates(filter))
            {
                foreach (Shape2D s in c.Shapes(min, max))
                {
                    if (Geometry2D.Overlaps(shape, s))
                    {
                        found.Add(c);
                        break;
                    }
                }
            }
            return found;
        }

        static int Fill(List<Collider2D> found, Collider2D[] results)
        {
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        static int Fill(List<Collider2D> found, List<Collider2D> results)
        {
            results.Clear();
            results.AddRange(found);
            return found.Count;
        }

        static Collider2D First(List<Collider2D> found) => found.Count > 0 ? found[0] : null;

        public static Collider2D OverlapCircle(Vector2 point, float radius, int layerMask = DefaultRaycastLayers, float minDepth = float.NegativeInfinity, float maxDepth = float.PositiveInfinity)
        {
            return First(OverlapShape(Geometry2D.PointShape(point, radius), Filter(layerMask, minDepth, maxDepth)));
        }

        public static int OverlapCircle(Vector2 point, float radius, ContactFilter2D contactFilter, Collider2D[] results) => Fill(OverlapShape(Geometry2D.PointShape(point, radius), contactFilter), results);
        public static int OverlapCircle(Vector2 point, float radius, ContactFilter2D contactFilter, List<Collider2D> results) => Fill(OverlapShape(Geometry2D.PointShape(point, radius), contactFilter), results);

        public static Collider2D[] OverlapCircleAll(Vector2 point, float radius, int layerMask = DefaultRaycastLayers, float minDepth = float.NegativeInfinity, float maxDepth = float.PositiveInfinity)
        {
            return OverlapShape(Geometry2D.PointShape(point, radius), Filter(layerMask, minDepth, maxDepth)).ToArray();
        }

        public static int OverlapCircleNonAlloc(Vector2 point, float radius, Collider2D[] results, int layerMask = DefaultRaycastLayers, float minDepth = float.NegativeInfinity, float maxDepth = float.PositiveInfinity)
        {
            return Fill(OverlapShape(Geometry2D.PointShape(point, radius), Filter(layerMask, minDepth, maxDepth)), results);
        }

        public static Collider2D OverlapBox(Vector2 point, Vector2 size, float angle, int layerMask = DefaultRaycastLayers, float minDepth = float.NegativeInfinity, float maxDepth = float.PositiveInfinity)
        {
            return First(OverlapShape(Geometry2D.BoxShape(point, size, angle), Filter(layerMask, minDepth, maxDepth)));
        }

        public static int OverlapBox(Vector2 point, Vector2 size, float angle, ContactFilter2D contactFilter, Collider2D[] results) => Fill(OverlapShape(Geometry2D.BoxShape(point, size, angle), contactFilter), results);
        public static int OverlapBox(Vector2 point, Vector2 size, float angle, ContactFilter2D contactFilter, List<Collider2D> results) => Fill(OverlapShape(Geometry2D.BoxShape(point, size, angle), contactFilter), results);

        public static Collider2D[] OverlapBoxAll(Vector2 point, Vector2 size, float angle, int layerMask = DefaultRaycastLayers, float minDepth = float.NegativeInfinity, float maxDepth = float.PositiveInfinity)
        {
            return OverlapShape(Geometry2D.BoxShape(point, size, angle), Filter(layerMask, minDepth, maxDepth)).ToArray();
        }

        public static int OverlapBoxNonAlloc(Vector2 point, Vector2 size, float angle, Collider2D[] results, int layerMask = DefaultRaycastLayers, float minDepth = float.NegativeInfinity, float maxDepth = float.PositiveInfinity)
        {
            return Fill(OverlapShape(Geometry2D.BoxShape(point, size, angle), Filter(layerMask, minDepth, maxDepth)), results);
        }

        public static Collider2D OverlapCapsule(Vector2 point, Vector2 size, CapsuleDirection2D direction, float angle, int layerMask = DefaultRaycastLayers, float minDepth = float.NegativeInfinity, float maxDepth = float.PositiveInfinity)
        {
            return First(OverlapShape(Geometry2D.CapsuleShape(point, size, direction, angle), Filter(layerMask, minDepth, maxDepth)));
        }

        public static int OverlapCapsule(Vector2 point, Vector2 size, CapsuleDirection2D direction, float angle, ContactFilter2D contactFilter, Collider2D[] results)
        {
            return Fill(OverlapShape(Geometry2D.CapsuleShape(point, size, direction, angle), contactFilter), results);
        }

        public static int OverlapCapsule(Vector2 point, Vector2 size, CapsuleDirection2D direction, float angle, ContactFilter2D contactFilter, List<Collider2D> results)
        {
            return Fill(OverlapShape(Geometry2D.CapsuleShape(point, size, direction, angle), contactFilter), results);
        }

        public static Collider2D[] OverlapCapsuleAll(Vector2 point, Vector2 size, CapsuleDirection2D direction, float angle, int layerMask = DefaultRaycastLayers, float minDepth = float.NegativeInfinity, float maxDepth = float.PositiveInfinity)
        {
            return OverlapShape(Geometry2D.CapsuleShape(point, size, direction, angle), Filter(layerMask, minDepth, maxDepth)).ToArray();
        }

        public static int OverlapCapsuleNonAlloc(Vector2 point, Vector2 size, CapsuleDirection2D direction, float angle, Collider2D[] results, int layerMask = DefaultRaycastLayers, float minDepth = float.NegativeInfinity, float maxDepth = float.PositiveInfinity)
        {
            return Fill(OverlapShape(Geometry2D.CapsuleShape(point, size, direction, angle), Filter(layerMask, minDepth, maxDepth)), results);
        }

        public static Collider2D OverlapPoint(Vector2 point, int layerMask = DefaultRaycastLayers, float minDepth = float.NegativeInfinity, float maxDepth = float.PositiveInfinity)
        {
            return First(OverlapShape(Geometry2D.PointShape(point, 0f), Filter(layerMask, minDepth, maxDepth)));
        }

        public static int OverlapPoint(Vector2 point, ContactFilter2D contactFilter, Collider2D[] results) => Fill(OverlapShape(Geometry2D.PointShape(point, 0f), contactFilter), results);
        public static int OverlapPoint(Vector2 point, ContactFilter2D contactFilter, List<Collider2D> results) => Fill(OverlapShape(Geometry2D.PointShape(point, 0f), contactFilter), results);

        public static Collider2D[] OverlapPointAll(Vector2 point, int layerMask = DefaultRaycastLayers, float minDepth = float.NegativeInfinity, float maxDepth = float.PositiveInfinity)
        {
            return OverlapShape(Geometry2D.PointShape(point, 0f), Filter(layerMask, minDepth, maxDepth)).ToArray();
        }

        public static int OverlapPointNonAlloc(Vector2 point, Collider2D[] results, int layerMask = DefaultRaycastLayers, float minDepth = float.NegativeInfinity, float maxDepth = float.PositiveInfinity)
        {
            return Fill(OverlapShape(Geometry2D.PointShape(point, 0f), Filter(layerMask, minDepth, maxDepth)), results);
        }

        static Shape2D Area(Vector2 a, Vector2 b)
        {
            Vector2 min = Vector2.Min(a, b), max = Vector2.Max(a, b);
            return Geometry2D.BoxShape((min + max) * 0.5f, max - min, 0f);
        }

        public static Collider2D OverlapArea(Vector2 pointA, Vector2 pointB, int layerMask = DefaultRaycastLayers, float minDepth = float.NegativeInfinity, float maxDepth = float.PositiveInfinity)
        {
            return First(OverlapShape(Area(pointA, pointB), Filter(layerMask, minDepth, maxDepth)));
        }

        public static Collider2D[] OverlapAreaAll(Vector2 pointA, Vector2 pointB, int layerMask = DefaultRaycastLayers, float minDepth = float.NegativeInfinity, float maxDepth = float.PositiveInfinity)
        {
            return OverlapShape(Area(pointA, pointB), Filter(layerMask, minDepth, maxDepth)).ToArray();
        }

        // Colliders overlapping the given collider (itself and colliders of its own rigidbody left out).
        static List<Collider2D> OverlapWith(Collider2D collider, ContactFilter2D filter)
        {
            List<Collider2D> found = new List<Collider2D>();
            if (!collider.IsLive) return found;
            List<Shape2D> mine = collider.Shapes();
            Collider2D.WorldBounds(mine, out Vector2 min, out Vector2 max);
            Rigidbody2D body = collider.attachedRigidbody;
            foreach (Collider2D c in Candidates(filter))
            {
                if (c == collider || (body != null && c.attachedRigidbody == body)) continue;
                if (ShapesOverlap(mine, c.Shapes(min, max))) found.Add(c);
            }
            return found;
        }

        static bool ShapesOverlap(List<Shape2D> a, List<Shape2D> b)
        {
            foreach (Shape2D x in a)
            {
                foreach (Shape2D y in b)
                {
                    if (Geometry2D.Overlaps(x, y)) return true;
                }
            }
            return false;
        }

        public static int OverlapCollider(Collider2D collider, ContactFilter2D contactFilter, Collider2D[] results) => Fill(OverlapWith(collider, contactFilter), results);
        public static int OverlapCollider(Collider2D collider, ContactFilter2D contactFilter, List<Collider2D> results) => Fill(OverlapWith(collider, contactFilter), results);
        public static int Overlap(Collider2D collider, ContactFilter2D contactFilter, Collider2D[] results) => Fill(OverlapWith(collider, contactFilter), results);
        public static int Overlap(Collider2D collider, ContactFilter2D contactFilter, List<Collider2D> results) => Fill(OverlapWith(collider, contactFilter), results);

        /// <summary>
        /// This stub tests whether the two colliders' shapes overlap at the moment of the call,
        /// whereas Unity answers from the contacts found at the last physics update, so a collider
        /// moved since that step can give a different answer here.
        /// </summary>
        public static bool IsTouching(Collider2D collider1, Collider2D collider2)
        {
            if (!collider1.IsLive || !collider2.IsLive) return false;
            return ShapesOverlap(collider1.Shapes(), collider2.Shapes());
        }

        public static ColliderDistance2D Distance(Collider2D colliderA, Collider2D colliderB)
        {
            ColliderDistance2D result = new ColliderDistance2D();
            if (colliderA == null || colliderB == null || colliderA == colliderB) return result;
            float best = float.MaxValue;
            foreach (Shape2D a in colliderA.Shapes())
            {
                foreach (Shape2D b in colliderB.Shapes())
                {
                    float d = Geometry2D.Distance(a, b, out Vector2 pa, out Vector2 pb);
                    if (d >= best) continue;
                    best = d;
                    result.pointA = pa;
                    result.pointB = pb;
                    result.distance = d;
                    Vector2 n = pb - pa;
                    result.normal = n.sqrMagnitude > 1E-12f ? (d >= 0f ? n.normalized : -n.normalized) : Vector2.zero;
                }
            }
            result.isValid = best < float.MaxValue;
            return result;
        }

        // ---- rays and casts ----

        // Hits of a circle of radius (0 = ray) moved from origin along direction, nearest first.
        static List<RaycastHit2D> Sweep(Vector2 origin, float radius, Vector2 direction, float distance, ContactFilter2D filter)
        {
            List<RaycastHit2D> hits = new List<RaycastHit2D>();
            bool still = direction.sqrMagnitude < 1E-12f;
            Vector2 dir = still ? Vector2.zero : direction.normalized;
            float maxT = still ? 0f : (float.IsInfinity(distance) ? 1E+6f : Math.Max(0f, distance));
            Vector2 end = origin + dir * maxT;
            Vector2 min = Vector2.Min(origin, end) - new Vector2(radius, radius), max = Vector2.Max(origin, end) + new Vector2(radius, radius);
            foreach (Collider2D c in Candidates(filter))
            {
                float bestT = float.MaxValue;
                Vector2 bestNormal = Vector2.zero;
                List<Shape2D> shapes = c.Shapes(min, max);
                foreach (Shape2D s in shapes)
                {
                    bool hit;
                    float t;
                    Vector2 n;
                    if (still)
                    {
                        hit = Geometry2D.Overlaps(s, Geometry2D.PointShape(origin, radius));
                        t = 0f;
                        n = Vector2.zero;
                    }
                    else
                    {
                        hit = Geometry2D.Raycast(s, radius, origin, dir, maxT, out t, out n);
                    }
                    if (hit && t < bestT)
                    {
                        bestT = t;
                        bestNormal = n;
                    }
                }
                if (bestT == float.MaxValue) continue;
                if (bestT == 0f && !queriesStartInColliders) continue;
                Vector2 centroid = origin + dir * bestT;
                Vector2 point = radius > 0f || bestT == 0f ? Collider2D.ClosestPoint(shapes, centroid) : centroid;
                if (bestT == 0f && bestNormal == Vector2.zero) bestNormal = still ? Vector2.zero : -dir;
                hits.Add(new RaycastHit2D
                {
                    collider = c,
                    centroid = centroid,
                    point = point,
                    normal = bestNormal,
                    distance = bestT,
                    fraction = maxT > 0f ? bestT / maxT : 0f
                });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        // A box or capsule moved along direction: stepped by the gap to the nearest collider (conservative advancement).
        static List<RaycastHit2D> SweepShape(Shape2D shape, Vector2 direction, float distance, ContactFilter2D filter)
        {
            List<RaycastHit2D> hits = new List<RaycastHit2D>();
            bool still = direction.sqrMagnitude < 1E-12f;
            Vector2 dir = still ? Vector2.zero : direction.normalized;
            float maxT = still ? 0f : (float.IsInfinity(distance) ? 1E+6f : Math.Max(0f, distance));
            Geometry2D.Bounds(shape, out Vector2 min, out Vector2 max);
            min = Vector2.Min(min, min + dir * maxT);
            max = Vector2.Max(max, max + dir * maxT);
            foreach (Collider2D c in Candidates(filter))
            {
                List<Shape2D> targets = c.Shapes(min, max);
                float t = 0f;
                bool hit = false;
                for (int iter = 0; iter < 200 && t <= maxT; iter++)
                {
                    Shape2D moved = Geometry2D.Translate(shape, dir * t);
                    float gap = float.MaxValue;
                    foreach (Shape2D s in targets) gap = Math.Min(gap, Geometry2D.Distance(moved, s));
                    if (gap <= 1E-4f)
                    {
                        hit = true;
                        break;
                    }
                    if (still) break;
                    t += gap;
                }
                if (!hit || t > maxT) continue;
                Vector2 centroid = shape.Points.Length > 0 ? Centroid(shape) + dir * t : Vector2.zero;
                Vector2 point = Collider2D.ClosestPoint(targets, centroid);
                // The normal runs from the reported point toward the moved shape's centroid, and
                // falls back to the reverse of the direction when the two coincide. Unity instead
                // reports the surface normal at the contact.
                Vector2 normal = (centroid - point).sqrMagnitude > 1E-12f ? (centroid - point).normalized : -dir;
                hits.Add(new RaycastHit2D { collider = c, centroid = centroid, point = point, normal = normal, distance = t, fraction = maxT > 0f ? t / maxT : 0f });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        // The collider's own shapes moved along direction; itself and colliders of its own rigidbody left out.
        internal static List<RaycastHit2D> CastCollider(Collider2D collider, Vector2 direction, float distance, ContactFilter2D filter, bool ignoreSiblingColliders)
        {
            List<RaycastHit2D> hits = new List<RaycastHit2D>();
            if (!collider.IsLive) return hits;
            Rigidbody2D body = collider.attachedRigidbody;
            foreach (Shape2D shape in collider.Shapes())
            {
                foreach (RaycastHit2D h in SweepShape(shape, direction, distance, filter))
                {
                    if (h.collider == collider || (ignoreSiblingColliders && body != null && h.collider.attachedRigidbody == body)) continue;
                    int i = hits.FindIndex(x => x.collider == h.collider);
                    if (i < 0) hits.Add(h);
                    else if (h.distance < hits[i].distance) hits[i] = h;
                }
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        internal static int FillHits(List<RaycastHit2D> hits, RaycastHit2D[] results) => Fill(hits, results);
        internal static int FillHits(List<RaycastHit2D> hits, List<RaycastHit2D> results) => Fill(hits, results);

        static Vector2 Centroid(Shape2D s)
        {
            Vector2 c = Vector2.zero;
            foreach (Vector2 p in s.Points) c += p;
            return c / s.Points.Length;
        }

        static RaycastHit2D FirstHit(List<RaycastHit2D> hits) => hits.Count > 0 ? hits[0] : new RaycastHit2D();

        static int Fill(List<RaycastHit2D> hits, RaycastHit2D[] results)
        {
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        static int Fill(List<RaycastHit2D> hits, List<RaycastHit2D> results)
        {
            results.Clear();
            results.AddRange(hits);
            return hits.Count;
        }

        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction) => Raycast(origin, direction, float.PositiveInfinity);

        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance, int layerMask = DefaultRaycastLayers, float minDepth = float.NegativeInfinity, float maxDepth = float.PositiveInfinity)
        {
            return FirstHit(Sweep(origin, 0f, direction, distance, Filter(layerMask, minDepth, maxDepth)));
        }

        public static int Raycast(Vector2 origin, Vector2 direction, ContactFilter2D contactFilter, RaycastHit2D[] results, float distance = float.PositiveInfinity)
        {
            return Fill(Sweep(origin, 0f, direction, distance, contactFilter), results);
        }

        public static int Raycast(Vector2 origin, Vector2 direction, ContactFilter2D contactFilter, List<RaycastHit2D> results, float distance = float.PositiveInfinity)
        {
            return Fill(Sweep(origin, 0f, direction, distance, contactFilter), results);
        }

        public static RaycastHit2D[] RaycastAll(Vector2 origin, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, float minDepth = float.NegativeInfinity, float maxDepth = float.PositiveInfinity)
        {
            return Sweep(origin, 0f, direction, distance, Filter(layerMask, minDepth, maxDepth)).ToArray();
        }

        public static int RaycastNonAlloc(Vector2 origin, Vector2 direction, RaycastHit2D[] results, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, float minDepth = float.NegativeInfinity, float maxDepth = float.PositiveInfinity)
        {
            return Fill(Sweep(origin, 0f, direction, distance, Filter(layerMask, minDepth, maxDepth)), results);
        }

        public static RaycastHit2D Linecast(Vector2 start, Vector2 end, int layerMask = DefaultRaycastLayers, float minDepth = float.NegativeInfinity, float maxDepth = float.PositiveInfinity)
        {
            return FirstHit(Sweep(start, 0f, end - start, (end - start).magnitude, Filter(layerMask, minDepth, maxDepth)));
        }

        public static RaycastHit2D[] LinecastAll(Vector2 start, Vector2 end, int layerMask = DefaultRaycastLayers, float minDepth = float.NegativeInfinity, float maxDepth = float.PositiveInfinity)
        {
            return Sweep(start, 0f, end - start, (end - start).magnitude, Filter(layerMask, minDepth, maxDepth)).ToArray();
        }

        public static RaycastHit2D CircleCast(Vector2 origin, float radius, Vector2 direction) => CircleCast(origin, radius, direction, float.PositiveInfinity);

        public static RaycastHit2D CircleCast(Vector2 origin, float radius, Vector2 direction, float distance, int layerMask = DefaultRaycastLayers, float minDepth = float.NegativeInfinity, float maxDepth = float.PositiveInfinity)
        {
            return FirstHit(Sweep(origin, radius, direction, distance, Filter(layerMask, minDepth, maxDepth)));
        }

        public static int CircleCast(Vector2 origin, float radius, Vector2 direction, ContactFilter2D contactFilter, RaycastHit2D[] results, float distance = float.PositiveInfinity)
        {
            return Fill(Sweep(origin, radius, direction, distance, contactFilter), results);
        }

        public static int CircleCast(Vector2 origin, float radius, Vector2 direction, ContactFilter2D contactFilter, List<RaycastHit2D> results, float distance = float.PositiveInfinity)
        {
            return Fill(Sweep(origin, radius, direction, distance, contactFilter), results);
        }

        public static RaycastHit2D[] CircleCastAll(Vector2 origin, float radius, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, float minDepth = float.NegativeInfinity, float maxDepth = float.PositiveInfinity)
        {
            return Sweep(origin, radius, direction, distance, Filter(layerMask, minDepth, maxDepth)).ToArray();
        }

        public static int CircleCastNonAlloc(Vector2 origin, float radius, Vector2 direction, RaycastHit2D[] results, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, float minDepth = float.NegativeInfinity, float maxDepth = float.PositiveInfinity)
        {
            return Fill(Sweep(origin, radius, direction, distance, Filter(layerMask, minDepth, maxDepth)), results);
        }

        public static RaycastHit2D BoxCast(Vector2 origin, Vector2 size, float angle, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, float minDepth = float.NegativeInfinity, float maxDepth = float.PositiveInfinity)
        {
            return FirstHit(SweepShape(Geometry2D.BoxShape(origin, size, angle), direction, distance, Filter(layerMask, minDepth, maxDepth)));
        }

        public static int BoxCast(Vector2 origin, Vector2 size, float angle, Vector2 direction, ContactFilter2D contactFilter, RaycastHit2D[] results, float distance = float.PositiveInfinity)
        {
            return Fill(SweepShape(Geometry2D.BoxShape(origin, size, angle), direction, distance, contactFilter), results);
        }

        public static int BoxCast(Vector2 origin, Vector2 size, float angle, Vector2 direction, ContactFilter2D contactFilter, List<RaycastHit2D> results, float distance = float.PositiveInfinity)
        {
            return Fill(SweepShape(Geometry2D.BoxShape(origin, size, angle), direction, distance, contactFilter), results);
        }

        public static RaycastHit2D[] BoxCastAll(Vector2 origin, Vector2 size, float angle, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, float minDepth = float.NegativeInfinity, float maxDepth = float.PositiveInfinity)
        {
            return SweepShape(Geometry2D.BoxShape(origin, size, angle), direction, distance, Filter(layerMask, minDepth, maxDepth)).ToArray();
        }

        public static int BoxCastNonAlloc(Vector2 origin, Vector2 size, float angle, Vector2 direction, RaycastHit2D[] results, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, float minDepth = float.NegativeInfinity, float maxDepth = float.PositiveInfinity)
        {
            return Fill(SweepShape(Geometry2D.BoxShape(origin, size, angle), direction, distance, Filter(layerMask, minDepth, maxDepth)), results);
        }

        public static RaycastHit2D CapsuleCast(Vector2 origin, Vector2 size, CapsuleDirection2D capsuleDirection, float angle, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, float minDepth = float.NegativeInfinity, float maxDepth = float.PositiveInfinity)
        {
            return FirstHit(SweepShape(Geometry2D.CapsuleShape(origin, size, capsuleDirection, angle), direction, distance, Filter(layerMask, minDepth, maxDepth)));
        }

        public static int CapsuleCast(Vector2 origin, Vector2 size, CapsuleDirection2D capsuleDirection, float angle, Vector2 direction, ContactFilter2D contactFilter, RaycastHit2D[] results, float distance = float.PositiveInfinity)
        {
            return Fill(SweepShape(Geometry2D.CapsuleShape(origin, size, capsuleDirection, angle), direction, distance, contactFilter), results);
        }

        // ---- the fixed step ----

        // Called by the loop after FixedUpdate: moves the bodies, then reports trigger contacts.
        internal static void Step(float dt)
        {
            foreach (Rigidbody2D b in s_Bodies.ToArray()) b.Integrate(dt);
            UpdateTriggers();
        }

        sealed class Live
        {
            public Collider2D Collider;
            public Rigidbody2D Body;
            public List<Shape2D> Shapes;
            public Vector2 Min, Max;
        }

        static bool Collides(Live a, Live b)
        {
            // A pair with no trigger on either side is always dropped, so this stub never sends
            // OnCollisionEnter2D, OnCollisionStay2D or OnCollisionExit2D, which Unity sends for
            // touching non-trigger colliders that have a rigidbody.
            if (!a.Collider.isTrigger && !b.Collider.isTrigger) return false;
            if (a.Body == null && b.Body == null) return false;
            if (a.Body != null && a.Body == b.Body) return false;
            if (a.Body != null && !a.Body.simulated || b.Body != null && !b.Body.simulated) return false;
            if (a.Min.x > b.Max.x || b.Min.x > a.Max.x || a.Min.y > b.Max.y || b.Min.y > a.Max.y) return false;
            return !s_IgnoredLayers[a.Collider.gameObject.layer, b.Collider.gameObject.layer];
        }

        static void UpdateTriggers()
        {
            List<Live> live = new List<Live>();
            foreach (Collider2D c in s_Colliders.ToArray())
            {
                if (!c.IsLive) continue;
                // A collider of many pieces gives those near the other collider of each pair (ShapesNear).
                Live l = new Live { Collider = c, Body = c.attachedRigidbody, Shapes = c.HasManyShapes ? null : c.Shapes() };
                if (l.Shapes == null) c.WorldBounds(out l.Min, out l.Max);
                else Collider2D.WorldBounds(l.Shapes, out l.Min, out l.Max);
                live.Add(l);
            }
            HashSet<(Collider2D, Collider2D)> now = new HashSet<(Collider2D, Collider2D)>();
            for (int i = 0; i < live.Count; i++)
            {
                if (!live[i].Collider.isTrigger) continue;
                for (int j = 0; j < live.Count; j++)
                {
                    if (i == j || (live[j].Collider.isTrigger && j < i)) continue;
                    if (!Collides(live[i], live[j])) continue;
                    if (ShapesOverlap(ShapesNear(live[i], live[j]), ShapesNear(live[j], live[i]))) now.Add(Key(live[i].Collider, live[j].Collider));
                }
            }
            foreach (var pair in now)
            {
                bool entered = !s_Touching.Contains(pair);
                Send(pair.Item1, pair.Item2, entered ? "OnTriggerEnter2D" : "OnTriggerStay2D");
            }
            foreach (var pair in s_Touching)
            {
                if (now.Contains(pair)) continue;
                if (!callbacksOnDisable && (!pair.Item1.IsLive || !pair.Item2.IsLive)) continue;
                Send(pair.Item1, pair.Item2, "OnTriggerExit2D");
            }
            s_Touching.Clear();
            foreach (var pair in now) s_Touching.Add(pair);
        }

        static List<Shape2D> ShapesNear(Live a, Live b) => a.Shapes ?? a.Collider.Shapes(b.Min, b.Max);

        static (Collider2D, Collider2D) Key(Collider2D a, Collider2D b) => a.GetInstanceID() < b.GetInstanceID() ? (a, b) : (b, a);

        // Both sides get the message with the other collider, on the collider's GameObject and its body's.
        static void Send(Collider2D a, Collider2D b, string message)
        {
            Deliver(a, b, message);
            Deliver(b, a, message);
        }

        static void Deliver(Collider2D self, Collider2D other, string message)
        {
            if (self.m_GameObject == null || self.m_GameObject.m_Destroyed) return;
            Lifecycle.SendMessage(self.m_GameObject, message, other);
            Rigidbody2D body = self.attachedRigidbody;
            if (body != null && body.m_GameObject != self.m_GameObject && !body.m_GameObject.m_Destroyed)
            {
                Lifecycle.SendMessage(body.m_GameObject, message, other);
            }
        }
    }
}
