// Stand-in for the Unity engine (UnityEngine): 2D geometry for the Physics2D stand-in: distances between
// rounded convex shapes, closest points, ray hits.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class Geometry2D
    {
        public static Shape2D PointShape(Vector2 p, float radius) => new Shape2D { Points = new[] { p }, Radius = radius };

        public static Shape2D BoxShape(Vector2 center, Vector2 size, float angle)
        {
            Quaternion q = Quaternion.Euler(0f, 0f, angle);
            Vector2 h = size * 0.5f;
            Vector2[] pts =
            {
                center + (Vector2)(q * new Vector3(-h.x, -h.y)), center + (Vector2)(q * new Vector3(h.x, -h.y)),
                center + (Vector2)(q * new Vector3(h.x, h.y)), center + (Vector2)(q * new Vector3(-h.x, h.y))
            };
            return new Shape2D { Points = pts, Radius = 0f };
        }

        public static void CapsuleLocal(Vector2 size, CapsuleDirection2D direction, out Vector2 a, out Vector2 b, out float r)
        {
            if (direction == CapsuleDirection2D.Vertical)
            {
                r = Math.Abs(size.x) * 0.5f;
                float half = Math.Max(0f, Math.Abs(size.y) * 0.5f - r);
                a = new Vector2(0f, -half);
                b = new Vector2(0f, half);
            }
            else
            {
                r = Math.Abs(size.y) * 0.5f;
                float half = Math.Max(0f, Math.Abs(size.x) * 0.5f - r);
                a = new Vector2(-half, 0f);
                b = new Vector2(half, 0f);
            }
        }

        public static Shape2D CapsuleShape(Vector2 center, Vector2 size, CapsuleDirection2D direction, float angle)
        {
            CapsuleLocal(size, direction, out Vector2 a, out Vector2 b, out float r);
            Quaternion q = Quaternion.Euler(0f, 0f, angle);
            return new Shape2D { Points = new[] { center + (Vector2)(q * a), center + (Vector2)(q * b) }, Radius = r };
        }

        public static void Bounds(Shape2D s, out Vector2 min, out Vector2 max)
        {
            min = new Vector2(float.MaxValue, float.MaxValue);
            max = new Vector2(float.MinValue, float.MinValue);
            foreach (Vector2 p in s.Points)
            {
                min = Vector2.Min(min, p);
                max = Vector2.Max(max, p);
            }
            min -= new Vector2(s.Radius, s.Radius);
            max += new Vector2(s.Radius, s.Radius);
        }

        static float Cross(Vector2 a, Vector2 b) => a.x * b.y - a.y * b.x;

        public static Vector2[] ConvexHull(Vector2[] points)
        {
            if (points.Length < 3) return points;
            Vector2[] p = (Vector2[])points.Clone();
            Array.Sort(p, (a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.y.CompareTo(b.y));
            Vector2[] h = new Vector2[p.Length * 2];
            int k = 0;
            for (int i = 0; i < p.Length; i++)
            {
                while (k >= 2 && Cross(h[k - 1] - h[k - 2], p[i] - h[k - 2]) <= 0f) k--;
                h[k++] = p[i];
            }
            for (int i = p.Length - 2, t = k + 1; i >= 0; i--)
            {
                while (k >= t && Cross(h[k - 1] - h[k - 2], p[i] - h[k - 2]) <= 0f) k--;
                h[k++] = p[i];
            }
            Vector2[] hull = new Vector2[Math.Max(1, k - 1)];
            Array.Copy(h, hull, hull.Length);
            return hull;
        }

        static Vector2 ClosestOnSegment(Vector2 a, Vector2 b, Vector2 p)
        {
            Vector2 ab = b - a;
            float len = ab.sqrMagnitude;
            if (len < 1E-12f) return a;
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / len);
            return a + ab * t;
        }

        // Whether p lies inside the convex polygon (three points or more).
        static bool InsidePolygon(Vector2[] poly, Vector2 p)
        {
            if (poly.Length < 3) return false;
            float sign = 0f;
            for (int i = 0; i < poly.Length; i++)
            {
                Vector2 a = poly[i], b = poly[(i + 1) % poly.Length];
                float c = Cross(b - a, p - a);
                if (Math.Abs(c) < 1E-9f) continue;
                if (sign == 0f) sign = Math.Sign(c);
                else if (Math.Sign(c) != sign) return false;
            }
            return true;
        }

        static int EdgeCount(Vector2[] pts) => pts.Length < 3 ? 1 : pts.Length;

        static void Edge(Vector2[] pts, int i, out Vector2 a, out Vector2 b)
        {
            if (pts.Length == 1)
            {
                a = b = pts[0];
                return;
            }
            a = pts[i];
            b = pts[(i + 1) % pts.Length];
        }

        static bool SegmentsIntersect(Vector2 p1, Vector2 p2, Vector2 q1, Vector2 q2)
        {
            Vector2 r = p2 - p1, s = q2 - q1;
            float denom = Cross(r, s);
            if (Math.Abs(denom) < 1E-12f) return false;
            float t = Cross(q1 - p1, s) / denom;
            float u = Cross(q1 - p1, r) / denom;
            return t >= 0f && t <= 1f && u >= 0f && u <= 1f;
        }

        // Distance between the cores' closest points, closest points out.
        static float CoreDistance(Vector2[] a, Vector2[] b, out Vector2 pa, out Vector2 pb)
        {
            pa = a[0];
            pb = b[0];
            if (InsidePolygon(b, a[0]))
            {
                pb = a[0];
                return 0f;
            }
            if (InsidePolygon(a, b[0]))
            {
                pa = b[0];
                return 0f;
            }
            float best = float.MaxValue;
            int na = EdgeCount(a), nb = EdgeCount(b);
            for (int i = 0; i < na; i++)
            {
                Edge(a, i, out Vector2 a1, out Vector2 a2);
                for (int j = 0; j < nb; j++)
                {
                    Edge(b, j, out Vector2 b1, out Vector2 b2);
                    if (SegmentsIntersect(a1, a2, b1, b2))
                    {
                        float den = Cross(a2 - a1, b2 - b1);
                        float t = Cross(b1 - a1, b2 - b1) / den;
                        pa = pb = a1 + (a2 - a1) * t;
                        return 0f;
                    }
                    Consider(a1, b1, b2, false, ref best, ref pa, ref pb);
                    Consider(a2, b1, b2, false, ref best, ref pa, ref pb);
                    Consider(b1, a1, a2, true, ref best, ref pa, ref pb);
                    Consider(b2, a1, a2, true, ref best, ref pa, ref pb);
                }
            }
            return best;
        }

        static void Consider(Vector2 p, Vector2 s1, Vector2 s2, bool pointIsB, ref float best, ref Vector2 pa, ref Vector2 pb)
        {
            Vector2 c = ClosestOnSegment(s1, s2, p);
            float d = (c - p).magnitude;
            if (d >= best) return;
            best = d;
            if (pointIsB)
            {
                pa = c;
                pb = p;
            }
            else
            {
                pa = p;
                pb = c;
            }
        }

        // Gap between the two shapes (negative or zero when they overlap).
        public static float Distance(Shape2D a, Shape2D b) => Distance(a, b, out _, out _);

        public static float Distance(Shape2D a, Shape2D b, out Vector2 pointA, out Vector2 pointB)
        {
            float d = CoreDistance(a.Points, b.Points, out Vector2 ca, out Vector2 cb);
            Vector2 dir = d > 1E-9f ? (cb - ca) / d : Vector2.zero;
            pointA = ca + dir * a.Radius;
            pointB = cb - dir * b.Radius;
            // Cores that touch or overlap always give a core distance of 0, so every overlap
            // reports minus the two radii, however deep it is. For two boxes this is 0. Unity's
            // Physics2D.Distance reports the actual overlap depth as a negative distance.
            return d - a.Radius - b.Radius;
        }

        public static bool Overlaps(Shape2D a, Shape2D b)
        {
            Bounds(a, out Vector2 amin, out Vector2 amax);
            Bounds(b, out Vector2 bmin, out Vector2 bmax);
            if (amin.x > bmax.x || bmin.x > amax.x || amin.y > bmax.y || bmin.y > amax.y) return false;
            return Distance(a, b) <= 0f;
        }

        // Closest point of the shape to p; dist is the gap (<= 0 inside).
        public static Vector2 ClosestPoint(Shape2D s, Vector2 p, out float dist)
        {
            float d = CoreDistance(s.Points, new[] { p }, out Vector2 c, out _);
            dist = d - s.Radius;
            if (dist <= 0f) return p;
            return c + (p - c) / d * s.Radius;
        }

        // First hit of the ray origin + dir * t (dir normalised, 0 <= t <= maxT) on the shape grown by extra.
        public static bool Raycast(Shape2D s, float extra, Vector2 origin, Vector2 dir, float maxT, out float hitT, out Vector2 normal)
        {
            float r = s.Radius + extra;
            hitT = float.MaxValue;
            normal = Vector2.zero;
            float gap = CoreDistance(s.Points, new[] { origin }, out Vector2 c0, out _) - r;
            if (gap <= 0f)
            {
                hitT = 0f;
                normal = -dir;
                return true;
            }
            Vector2[] pts = s.Points;
            // Rounded corners.
            if (r > 0f || pts.Length == 1)
            {
                foreach (Vector2 p in pts)
                {
                    if (RayCircle(origin, dir, p, r, out float t) && t < hitT)
                    {
                        hitT = t;
                        normal = (origin + dir * t - p).normalized;
                    }
                }
            }
            // Edges moved out by r.
            int n = pts.Length < 2 ? 0 : (pts.Length == 2 ? 1 : pts.Length);
            for (int i = 0; i < n; i++)
            {
                Vector2 a = pts[i], b = pts[(i + 1) % pts.Length];
                Vector2 e = b - a;
                if (e.sqrMagnitude < 1E-12f) continue;
                Vector2 nrm = new Vector2(e.y, -e.x).normalized;
                for (int side = 0; side < (pts.Length == 2 || r > 0f ? 2 : 1); side++)
                {
                    Vector2 nn = side == 0 ? nrm : -nrm;
                    if (pts.Length > 2 && side == 0 && r == 0f)
                    {
                        // Outward normal of a polygon edge: away from the centroid.
                        Vector2 centroid = Vector2.zero;
                        foreach (Vector2 p in pts) centroid += p;
                        centroid /= pts.Length;
                        if (Vector2.Dot(nn, a - centroid) < 0f) nn = -nn;
                    }
                    Vector2 a2 = a + nn * r, b2 = b + nn * r;
                    if (RaySegment(origin, dir, a2, b2, out float t) && t < hitT)
                    {
                        hitT = t;
                        normal = Vector2.Dot(nn, dir) > 0f ? -nn : nn;
                    }
                }
            }
            return hitT <= maxT;
        }

        static bool RayCircle(Vector2 o, Vector2 d, Vector2 c, float r, out float t)
        {
            t = 0f;
            Vector2 m = o - c;
            float b = Vector2.Dot(m, d);
            float cc = Vector2.Dot(m, m) - r * r;
            if (cc > 0f && b > 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            t = -b - (float)Math.Sqrt(disc);
            if (t < 0f) t = 0f;
            return true;
        }

        static bool RaySegment(Vector2 o, Vector2 d, Vector2 a, Vector2 b, out float t)
        {
            t = 0f;
            Vector2 s = b - a;
            float denom = Cross(d, s);
            if (Math.Abs(denom) < 1E-12f) return false;
            float tt = Cross(a - o, s) / denom;
            float u = Cross(a - o, d) / denom;
            if (tt < 0f || u < 0f || u > 1f) return false;
            t = tt;
            return true;
        }

        public static Shape2D Translate(Shape2D s, Vector2 by)
        {
            Vector2[] pts = new Vector2[s.Points.Length];
            for (int i = 0; i < pts.Length; i++) pts[i] = s.Points[i] + by;
            return new Shape2D { Points = pts, Radius = s.Radius };
        }
    }
}
