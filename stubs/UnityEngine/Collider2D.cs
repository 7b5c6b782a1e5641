// Stand-in for the Unity engine (UnityEngine): the 2D colliders. Each gives its world shape as convex pieces
// (a point, a segment or a convex polygon, grown by a radius) that Physics2D queries test.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CapsuleDirection2D
    {
        Vertical,
        Horizontal
    }

    // A convex piece of a collider in world space: the points' hull grown by Radius.
    internal struct Shape2D
    {
        public Vector2[] Points;
        public float Radius;
    }

    public abstract class Collider2D : Behaviour
    {
        [SerializeField] bool m_IsTrigger;
        [SerializeField] Vector2 m_Offset;
        [SerializeField] float m_Density = 1f;

        public bool isTrigger
        {
            get => m_IsTrigger;
            set => m_IsTrigger = value;
        }

        public Vector2 offset
        {
            get => m_Offset;
            set => m_Offset = value;
        }

        public float density
        {
            get => m_Density;
            set => m_Density = value;
        }

        /// <summary>
        /// These are plain auto-properties with no other effect in this class, whereas in Unity
        /// setting usedByComposite folds the collider into its CompositeCollider2D's shape.
        /// </summary>
        public bool usedByEffector { get; set; }
        public bool usedByComposite { get; set; }

        public Rigidbody2D attachedRigidbody => m_GameObject?.GetComponentInParent<Rigidbody2D>(true);

        /// <summary>
        /// For a PolygonCollider2D this counts one piece per non-empty path. Unity counts the
        /// convex polygons it breaks each path into, so a concave path gives a larger count there.
        /// </summary>
        public int shapeCount => Shapes().Count;

        internal override void OnAttached() => Physics2D.Register(this);
        internal override void OnDetached() => Physics2D.Unregister(this);

        internal bool IsLive => m_Enabled && !m_Destroyed && m_GameObject != null && m_GameObject.activeInHierarchy;

        // The collider's pieces in world space.
        internal abstract List<Shape2D> Shapes();

        // The pieces that may meet the world area min..max: all of them, but a collider of many pieces (a tilemap's)
        // gives only those over the area, so a query looks up no more than its shape covers.
        internal virtual List<Shape2D> Shapes(Vector2 min, Vector2 max) => Shapes();

        internal virtual bool HasManyShapes => false;

        // The corners of the world box around the collider.
        internal virtual void WorldBounds(out Vector2 min, out Vector2 max) => WorldBounds(Shapes(), out min, out max);

        internal static void WorldBounds(List<Shape2D> shapes, out Vector2 min, out Vector2 max)
        {
            min = new Vector2(float.MaxValue, float.MaxValue);
            max = new Vector2(float.MinValue, float.MinValue);
            foreach (Shape2D s in shapes)
            {
                Geometry2D.Bounds(s, out Vector2 mn, out Vector2 mx);
                min = Vector2.Min(min, mn);
                max = Vector2.Max(max, mx);
            }
        }

        internal Vector2 WorldPoint(Vector2 local) => transform.TransformPoint(local + m_Offset);

        internal float ScaleOf(float r)
        {
            Vector3 s = transform.lossyScale;
            return r * Math.Max(Math.Abs(s.x), Math.Abs(s.y));
        }

        public Bounds bounds
        {
            get
            {
                WorldBounds(out Vector2 min, out Vector2 max);
                if (min.x > max.x) return new Bounds(transform.position, Vector3.zero);
                Bounds b = new Bounds();
                b.SetMinMax(new Vector3(min.x, min.y, transform.position.z), new Vector3(max.x, max.y, transform.position.z));
                return b;
            }
        }

        public bool OverlapPoint(Vector2 point)
        {
            foreach (Shape2D s in Shapes())
            {
                if (Geometry2D.Distance(s, Geometry2D.PointShape(point, 0f)) <= 0f) return true;
            }
            return false;
        }

        // The point on the collider nearest to position (position itself when inside).
        public Vector2 ClosestPoint(Vector2 position) => ClosestPoint(Shapes(), position);

        internal static Vector2 ClosestPoint(List<Shape2D> shapes, Vector2 position)
        {
            Vector2 best = position;
            float bestDist = float.MaxValue;
            foreach (Shape2D s in shapes)
            {
                Vector2 p = Geometry2D.ClosestPoint(s, position, out float d);
                if (d <= 0f) return position;
                if (d < bestDist)
                {
                    bestDist = d;
                    best = p;
                }
            }
            return best;
        }

        public ColliderDistance2D Distance(Collider2D collider) => Physics2D.Distance(this, collider);

        public int Overlap(ContactFilter2D contactFilter, Collider2D[] results) => Physics2D.OverlapCollider(this, contactFilter, results);
        public int Overlap(ContactFilter2D contactFilter, List<Collider2D> results) => Physics2D.OverlapCollider(this, contactFilter, results);
        public int OverlapCollider(ContactFilter2D contactFilter, Collider2D[] results) => Physics2D.OverlapCollider(this, contactFilter, results);
        public int OverlapCollider(ContactFilter2D contactFilter, List<Collider2D> results) => Physics2D.OverlapCollider(this, contactFilter, results);

        public int Cast(Vector2 direction, ContactFilter2D contactFilter, RaycastHit2D[] results, float distance = float.PositiveInfinity, bool ignoreSiblingColliders = true)
        {
            return Physics2D.FillHits(Physics2D.CastCollider(this, direction, distance, contactFilter, ignoreSiblingColliders), results);
        }

        public int Cast(Vector2 direction, ContactFilter2D contactFilter, List<RaycastHit2D> results, float distance = float.PositiveInfinity, bool ignoreSiblingColliders = true)
        {
            return Physics2D.FillHits(Physics2D.CastCollider(this, direction, distance, contactFilter, ignoreSiblingColliders), results);
        }

        public bool IsTouching(Collider2D collider) => Physics2D.IsTouching(this, collider);

        public bool IsTouchingLayers() => IsTouchingLayers(Physics2D.AllLayers);

        public bool IsTouchingLayers(int layerMask)
        {
            ContactFilter2D filter = new ContactFilter2D { useTriggers = true };
            filter.SetLayerMask(layerMask);
            // This runs a fresh overlap query on the current poses. Unity's IsTouching calls
            // answer from the contacts found in the last physics step, so the results here can
            // differ right after an object moves.
            return Physics2D.OverlapCollider(this, filter, new List<Collider2D>()) > 0;
        }
    }

    public class CircleCollider2D : Collider2D
    {
        [SerializeField] float m_Radius = 0.5f;

        public float radius
        {
            get => m_Radius;
            set => m_Radius = value;
        }

        internal override List<Shape2D> Shapes()
        {
            return new List<Shape2D> { Geometry2D.PointShape(WorldPoint(Vector2.zero), ScaleOf(m_Radius)) };
        }
    }

    public class BoxCollider2D : Collider2D
    {
        [SerializeField] Vector2 m_Size = Vector2.one;
        [SerializeField] float m_EdgeRadius;

        public Vector2 size
        {
            get => m_Size;
            set => m_Size = value;
        }

        public float edgeRadius
        {
            get => m_EdgeRadius;
            set => m_EdgeRadius = value;
        }

        /// <summary>
        /// This is only stored. In Unity, autoTiling resizes the box to follow a tiled
        /// SpriteRenderer, which this class never does.
        /// </summary>
        public bool autoTiling { get; set; }

        internal override List<Shape2D> Shapes()
        {
            Vector2 h = m_Size * 0.5f;
            Vector2[] pts =
            {
                WorldPoint(new Vector2(-h.x, -h.y)), WorldPoint(new Vector2(h.x, -h.y)),
                WorldPoint(new Vector2(h.x, h.y)), WorldPoint(new Vector2(-h.x, h.y))
            };
            return new List<Shape2D> { new Shape2D { Points = pts, Radius = ScaleOf(m_EdgeRadius) } };
        }
    }

    public class CapsuleCollider2D : Collider2D
    {
        [SerializeField] Vector2 m_Size = new Vector2(0.5f, 1f);
        [SerializeField] CapsuleDirection2D m_Direction;

        public Vector2 size
        {
            get => m_Size;
            set => m_Size = value;
        }

        public CapsuleDirection2D direction
        {
            get => m_Direction;
            set => m_Direction = value;
        }

        internal override List<Shape2D> Shapes()
        {
            Geometry2D.CapsuleLocal(m_Size, m_Direction, out Vector2 a, out Vector2 b, out float r);
            return new List<Shape2D> { new Shape2D { Points = new[] { WorldPoint(a), WorldPoint(b) }, Radius = ScaleOf(r) } };
        }
    }

    // Tested as the convex hull of each path.
    public class PolygonCollider2D : Collider2D
    {
        [Serializable]
        internal class Path
        {
            public Vector2[] points = Array.Empty<Vector2>();
        }

        [SerializeField] List<Path> m_Paths = new List<Path>
        {
            new Path { points = new[] { new Vector2(-0.5f, -0.5f), new Vector2(0.5f, -0.5f), new Vector2(0.5f, 0.5f), new Vector2(-0.5f, 0.5f) } }
        };

        public int pathCount
        {
            get => m_Paths.Count;
            set
            {
                while (m_Paths.Count < value) m_Paths.Add(new Path());
                while (m_Paths.Count > value) m_Paths.RemoveAt(m_Paths.Count - 1);
            }
        }

        public Vector2[] points
        {
            get => m_Paths.Count > 0 ? (Vector2[])m_Paths[0].points.Clone() : Array.Empty<Vector2>();
            set => SetPath(0, value);
        }

        public Vector2[] GetPath(int index) => (Vector2[])m_Paths[index].points.Clone();

        public void SetPath(int index, Vector2[] points)
        {
            if (index >= m_Paths.Count) pathCount = index + 1;
            m_Paths[index].points = (Vector2[])points.Clone();
        }

        public void SetPath(int index, List<Vector2> points) => SetPath(index, points.ToArray());

        public int GetTotalPointCount()
        {
            int n = 0;
            foreach (Path p in m_Paths) n += p.points.Length;
            return n;
        }

        /// <summary>
        /// Because each path is swapped for its hull, a point inside a concave dent counts as
        /// inside. Unity keeps concave outlines and tests the real shape.
        /// </summary>
        internal override List<Shape2D> Shapes()
        {
            List<Shape2D> list = new List<Shape2D>();
            foreach (Path path in m_Paths)
            {
                if (path.points == null || path.points.Length == 0) continue;
                Vector2[] world = new Vector2[path.points.Length];
                for (int i = 0; i < world.Length; i++) world[i] = WorldPoint(path.points[i]);
                list.Add(new Shape2D { Points = Geometry2D.ConvexHull(world), Radius = 0f });
            }
            return list;
        }
    }

    public class EdgeCollider2D : Collider2D
    {
        [SerializeField] Vector2[] m_Points = { new Vector2(-0.5f, 0f), new Vector2(0.5f, 0f) };
        [SerializeField] float m_EdgeRadius;

        public Vector2[] points
        {
            get => (Vector2[])m_Points.Clone();
            set => m_Points = (Vector2[])value.Clone();
        }

        public float edgeRadius
        {
            get => m_EdgeRadius;
            set => m_EdgeRadius = value;
        }

        public int pointCount => m_Points.Length;
        public int edgeCount => Math.Max(0, m_Points.Length - 1);

        public bool SetPoints(List<Vector2> points)
        {
            m_Points = points.ToArray();
            return true;
        }

        public int GetPoints(List<Vector2> points)
        {
            points.Clear();
            points.AddRange(m_Points);
            return m_Points.Length;
        }

        internal override List<Shape2D> Shapes()
        {
            List<Shape2D> list = new List<Shape2D>();
            float r = ScaleOf(m_EdgeRadius);
            for (int i = 0; i + 1 < m_Points.Length; i++)
            {
                list.Add(new Shape2D { Points = new[] { WorldPoint(m_Points[i]), WorldPoint(m_Points[i + 1]) }, Radius = r });
            }
            if (m_Points.Length == 1) list.Add(Geometry2D.PointShape(WorldPoint(m_Points[0]), r));
            return list;
        }
    }

    public struct ColliderDistance2D
    {
        public Vector2 pointA { get; set; }
        public Vector2 pointB { get; set; }
        public Vector2 normal { get; internal set; }
        public float distance { get; set; }
        public bool isOverlapped => distance < 0f;
        public bool isValid { get; set; }
    }
}
