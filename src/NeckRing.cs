using System.Collections.Generic;
using UnityEngine;

namespace EvlaLio
{
    //! the geometry of the rider's neck-ring
    internal static class NeckRing
    {
        //! the cross-section of one position along the path
        internal sealed class Fit
        {
            //! where the section is
            public Vector3 Center;

            //! sideways across the path
            public Vector3 U;

            //! the other way across the path
            public Vector3 V;

            //! how far it reaches, per angle
            public float[] Radii;

            //! where along the path, 0 at the start, 1 at the end
            public float At;

            //! how long it is around
            public float Round;
        }

        //! points that close together are one point
        private const float Weld = 0.0005f;

        //! stop just before it
        private const float Back = 0.015f;

        //! how much bigger than the last section a neck section may be
        private const float NeckSize = 1.2f;

        //! this far along or more is the head, neck or not
        private const float ShortOfHead = 0.85f;

        //! how many times the cross-section is smoothed around the circle
        private const int SmoothPasses = 8;

        //! the skin of this animal, welded into one mesh, in its real size
        internal static bool Body(Character animal, List<Vector3> points, List<int> triangles)
        {
            //! the points and the faces
            points.Clear();
            triangles.Clear();

            //! points that are the same point, welded
            var welded = new Dictionary<Vector3Int, int>();

            //! one piece of the skin, with the pose already in it
            var one = new Mesh();
            try
            {
                //! every carrier on the animal
                foreach (var r in animal.GetComponentsInChildren<SkinnedMeshRenderer>())
                {
                    //! only one that is actually shown, and only the finest of the animal's levels
                    if (r.enabled && r.gameObject.activeInHierarchy && r.sharedMesh && FinestLevel(r))
                    {
                        try
                        {
                            r.BakeMesh(one, true);
                        }
                        catch
                        {
                            //! some are not kept where baking can reach them, leave them out
                            continue;
                        }

                        //! the place every point already was, to put it beside the animal
                        var model = r.transform.localToWorldMatrix;

                        //! the points in their places
                        var world = one.vertices;

                        //! which point each of them is, once welded
                        var map = new int[world.Length];

                        //! every point, in the place it is standing in now
                        for (var i = 0; i < world.Length; i++)
                        {
                            var p = model.MultiplyPoint3x4(world[i]);
                            var key = new Vector3Int(
                                Mathf.RoundToInt(p.x / Weld),
                                Mathf.RoundToInt(p.y / Weld),
                                Mathf.RoundToInt(p.z / Weld));
                            if (!welded.TryGetValue(key, out var id))
                            {
                                id = points.Count;
                                points.Add(p);
                                welded[key] = id;
                            }
                            map[i] = id;
                        }

                        //! every three points are a face
                        var tris = one.triangles;
                        for (var i = 0; i + 2 < tris.Length; i += 3)
                        {
                            var a = map[tris[i]];
                            var b = map[tris[i + 1]];
                            var c = map[tris[i + 2]];
                            if (a == b || b == c || a == c)
                            {
                                continue;
                            }
                            triangles.Add(a);
                            triangles.Add(b);
                            triangles.Add(c);
                        }
                    }
                }
            }
            finally
            {
                Object.Destroy(one);
            }

            //! whether there was any of it at all
            return triangles.Count > 0;
        }

        //! the biggest and finest of the animal's own looks, the rest are for when it is further away
        private static bool FinestLevel(Renderer renderer)
        {
            //! whether this one is part of a set of looks
            var group = renderer.GetComponentInParent<LODGroup>();
            if (!group)
            {
                //! one that is only ever shown itself, that is the whole of what there is
                return true;
            }

            //! the set of looks it is part of
            var levels = group.GetLODs();
            if (levels.Length == 0)
            {
                return true;
            }

            //! the finest of them first, and the one shown until it gets further away
            foreach (var r in levels[0].renderers)
            {
                if (r == renderer)
                {
                    return true;
                }
            }

            //! any of the coarser ones are the same animal further away
            foreach (var level in levels)
            {
                foreach (var r in level.renderers)
                {
                    if (r == renderer)
                    {
                        return false;
                    }
                }
            }

            //! one that is not part of any of them
            return true;
        }

        //! the cross-section at one place along the way
        private static void Frame(Vector3 along, Vector3 up, out Vector3 a, out Vector3 u, out Vector3 v)
        {
            a = along.normalized;
            u = Vector3.Cross(up, a);
            if (u.sqrMagnitude < 1e-6f)
            {
                u = Vector3.Cross(Vector3.right, a);
            }
            u.Normalize();
            v = Vector3.Cross(a, u);
        }

        //! where this cuts through the animal, as one outline for every separate thing it passes through
        private static List<List<Vector2>> Outlines(
            List<Vector3> points, List<int> triangles,
            Vector3 c, Vector3 a, Vector3 u, Vector3 v)
        {
            //! how far each point is along the way
            var s = new float[points.Count];
            for (var i = 0; i < points.Count; i++)
            {
                s[i] = Vector3.Dot(points[i] - c, a);
            }

            //! the faces it passes through
            var kept = new List<int>();
            for (var t = 0; t < triangles.Count; t += 3)
            {
                var x = s[triangles[t]];
                var y = s[triangles[t + 1]];
                var z = s[triangles[t + 2]];
                if (Mathf.Min(x, Mathf.Min(y, z)) < 0f && Mathf.Max(x, Mathf.Max(y, z)) >= 0f)
                {
                    kept.Add(t);
                }
            }

            //! which faces have one of their edges in common with one another
            var parent = new int[kept.Count];

            int Find(int n)
            {
                while (parent[n] != n) n = parent[n] = parent[parent[n]];
                return n;
            }

            for (var i = 0; i < parent.Length; i++)
            {
                parent[i] = i;
            }

            //! the first face with an edge
            var first = new Dictionary<long, int>();

            //! the places the outline crosses, and which face each one is on
            var crosses = new List<KeyValuePair<int, Vector2>>();
            for (var k = 0; k < kept.Count; k++)
            {
                //! a face
                var t = kept[k];

                //! its three edges that cross the plane
                for (var i = 0; i < 3; i++)
                {
                    var p = triangles[t + i];
                    var q = triangles[t + (i + 1) % 3];
                    if ((s[p] < 0f) == (s[q] < 0f))
                    {
                        continue;
                    }

                    var edge = p < q ? ((long)p << 32) | (uint)q : ((long)q << 32) | (uint)p;
                    if (first.TryGetValue(edge, out var other))
                    {
                        parent[Find(k)] = Find(other);
                    }
                    else
                    {
                        first[edge] = k;
                    }

                    //! where it crosses the plane, along the way
                    var along = s[p] / (s[p] - s[q]);
                    var d = points[p] + (points[q] - points[p]) * along - c;
                    crosses.Add(new KeyValuePair<int, Vector2>(k, new Vector2(Vector3.Dot(d, u), Vector3.Dot(d, v))));
                }
            }

            //! every piece of the outline's points together
            var groups = new Dictionary<int, List<Vector2>>();
            foreach (var cross in crosses)
            {
                var root = Find(cross.Key);
                if (!groups.TryGetValue(root, out var group))
                {
                    groups[root] = group = new List<Vector2>();
                }
                group.Add(cross.Value);
            }

            //! only the pieces with enough points to be an outline
            var outlines = new List<List<Vector2>>();
            foreach (var group in groups.Values)
            {
                if (group.Count >= 6)
                {
                    outlines.Add(group);
                }
            }
            return outlines;
        }

        //! the smallest shape that holds every point, and only those
        private static List<Vector2> Hull(List<Vector2> pts)
        {
            pts.Sort((p, q) => p.x != q.x ? p.x.CompareTo(q.x) : p.y.CompareTo(q.y));

            //! which way round a corner is
            float Cross(Vector2 o, Vector2 p, Vector2 q) =>
                (p.x - o.x) * (q.y - o.y) - (p.y - o.y) * (q.x - o.x);

            var hull = new List<Vector2>();
            for (var pass = 0; pass < 2; pass++)
            {
                var start = hull.Count;
                for (var i = 0; i < pts.Count; i++)
                {
                    var p = pts[pass == 0 ? i : pts.Count - 1 - i];
                    while (hull.Count >= start + 2 && Cross(hull[hull.Count - 2], hull[hull.Count - 1], p) <= 0f)
                    {
                        hull.RemoveAt(hull.Count - 1);
                    }
                    hull.Add(p);
                }
                hull.RemoveAt(hull.Count - 1);
            }
            return hull;
        }

        //! whether a point is within an outline that turns one way all the way round
        private static bool Contains(List<Vector2> hull, Vector2 p)
        {
            for (var i = 0; i < hull.Count; i++)
            {
                var a = hull[i];
                var b = hull[(i + 1) % hull.Count];
                if ((b.x - a.x) * (p.y - a.y) - (b.y - a.y) * (p.x - a.x) < 0f)
                {
                    return false;
                }
            }
            return hull.Count >= 3;
        }

        //! how far round, going straight corner to corner
        private static float Length(List<Vector2> hull)
        {
            var sum = 0f;
            for (var i = 0; i < hull.Count; i++)
            {
                sum += Vector2.Distance(hull[i], hull[(i + 1) % hull.Count]);
            }
            return sum;
        }

        //! how much space it covers
        private static float Area(List<Vector2> hull)
        {
            var sum = 0f;
            for (var i = 0; i < hull.Count; i++)
            {
                var p = hull[i];
                var q = hull[(i + 1) % hull.Count];
                sum += p.x * q.y - q.x * p.y;
            }
            return Mathf.Abs(sum) * 0.5f;
        }

        //! the outline at one place that best surrounds the line, or none
        private static List<Vector2> Ring(
            List<Vector3> points, List<int> triangles,
            Vector3 c, Vector3 a, Vector3 u, Vector3 v, float reach)
        {
            //! the best thing it reaches through, as a shape and whether it holds the line and how far off it is and how much it covers
            List<Vector2> best = null;
            var got = false;
            var near = 0f;
            var size = 0f;

            //! every separate thing it passes through
            foreach (var group in Outlines(points, triangles, c, a, u, v))
            {
                //! the nearest it comes to the line
                var d = float.MaxValue;
                foreach (var p in group)
                {
                    d = Mathf.Min(d, p.magnitude);
                }

                var hull = Hull(group);
                if (hull.Count < 3)
                {
                    continue;
                }

                //! every corner must be within reach of the line
                var outside = false;
                foreach (var p in hull)
                {
                    if (p.magnitude > reach)
                    {
                        outside = true;
                        break;
                    }
                }
                if (outside)
                {
                    //! stuck to something further away
                    continue;
                }

                //! whether the line passes through it
                var contains = Contains(hull, Vector2.zero);

                //! how far off the line it is, none if it holds it
                var apart = contains ? 0f : d;

                //! how big it covers
                var cover = Area(hull);

                //! one that holds the line wins, then the nearest, then the biggest
                if (best == null || (contains && !got) || (contains == got && (apart < near - 0.0001f || (Mathf.Abs(apart - near) <= 0.0001f && cover > size))))
                {
                    //! this is the best one so far
                    best = hull;
                    got = contains;
                    near = apart;
                    size = cover;
                }
            }

            //! none, or the best is too far off the line
            if (best == null || near > reach * 0.25f)
            {
                return null;
            }

            return best;
        }

        //! the middle of it
        private static Vector2 Middle(List<Vector2> hull)
        {
            //! where the whole of it adds up to
            var sum = Vector2.zero;
            foreach (var p in hull)
            {
                sum += p;
            }

            //! the middle of that
            return sum / hull.Count;
        }

        //! the neck-ring of the animal on the line between two points on it, in the way it is drawn
        internal static Fit Between(Character animal, Vector3 from, Vector3 to, int bins, float ropeRadius, float fixedAt = -1f)
        {
            //! the animal's skin
            var points = new List<Vector3>();
            var triangles = new List<int>();
            if (!Body(animal, points, triangles))
            {
                return null;
            }

            return Core(points, triangles, from, to, animal.transform.up,
                animal.GetRadius(), bins, ropeRadius, fixedAt, true, ShortOfHead);
        }

        //! the neck-ring of the animal on the line between two of its bones, in its rest pose
        internal static Fit Rest(
            Character animal, Transform fromBone, Transform toBone, int bins, float ropeRadius)
        {
            //! the skin of the animal in its rest pose, not in the way it is shown
            var points = new List<Vector3>();
            var triangles = new List<int>();

            //! points that are the same point, welded
            var welded = new Dictionary<Vector3Int, int>();

            //! its own size, anywhere
            var size = fromBone.lossyScale;
            var lossy = (Mathf.Abs(size.x) + Mathf.Abs(size.y) + Mathf.Abs(size.z)) / 3f;
            if (lossy < 1e-6f)
            {
                return null;
            }

            //! where the far bone is, in the first pose
            Vector3? end = null;

            //! every carrier on the animal
            foreach (var r in animal.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                if (!r.enabled || !r.gameObject.activeInHierarchy || !r.sharedMesh || !r.sharedMesh.isReadable)
                {
                    //! not shown, made of nothing, or not readable
                    continue;
                }

                //! only the finest of the animal's own looks, like the body is made now
                if (!FinestLevel(r))
                {
                    continue;
                }

                //! whether this one carries the bone at all
                var bones = r.bones;
                var me = bones != null ? System.Array.IndexOf(bones, fromBone) : -1;
                if (me < 0)
                {
                    continue;
                }

                //! where every point rests, and how each bone rests
                Matrix4x4[] bind;
                Vector3[] rest;
                int[] tris;
                try
                {
                    bind = r.sharedMesh.bindposes;
                    rest = r.sharedMesh.vertices;
                    tris = r.sharedMesh.triangles;
                }
                catch
                {
                    //! not readable, no matter why
                    continue;
                }

                //! the bone must have a rest pose
                if (me >= bind.Length)
                {
                    continue;
                }
                var mine = bind[me];

                //! where the far bone rests, under here
                var far = System.Array.IndexOf(bones, toBone);
                if (!end.HasValue && far >= 0 && far < bind.Length)
                {
                    end = mine.MultiplyPoint3x4(bind[far].inverse.MultiplyPoint3x4(Vector3.zero)) * lossy;
                }

                //! every point under the bone, welded so a place the pieces share is one point
                var map = new int[rest.Length];
                for (var i = 0; i < rest.Length; i++)
                {
                    var p = mine.MultiplyPoint3x4(rest[i]) * lossy;
                    var key = new Vector3Int(
                        Mathf.RoundToInt(p.x / Weld),
                        Mathf.RoundToInt(p.y / Weld),
                        Mathf.RoundToInt(p.z / Weld));
                    if (!welded.TryGetValue(key, out var id))
                    {
                        id = points.Count;
                        points.Add(p);
                        welded[key] = id;
                    }
                    map[i] = id;
                }

                //! every three points are a face
                for (var i = 0; i + 2 < tris.Length; i += 3)
                {
                    var a = map[tris[i]];
                    var b = map[tris[i + 1]];
                    var c = map[tris[i + 2]];
                    if (a == b || b == c || a == c)
                    {
                        continue;
                    }
                    triangles.Add(a);
                    triangles.Add(b);
                    triangles.Add(c);
                }
            }

            if (!end.HasValue || triangles.Count == 0)
            {
                //! nothing moves with the bone at all
                return null;
            }

            //! understood under the bone
            var up = fromBone.InverseTransformDirection(animal.transform.up);
            var fit = Core(
                points, triangles, Vector3.zero, end.Value, up,
                animal.GetRadius(), bins, ropeRadius, -1f, false, 1f);
            if (fit != null)
            {
                //! under the bone, to be put into the way it is shown
                fit.Center /= lossy;
            }
            return fit;
        }

        //! the ring over the part of the animal between two points, in the same way as both of them
        private static Fit Core(
            List<Vector3> points, List<int> triangles,
            Vector3 from, Vector3 to, Vector3 up,
            float radius, int bins, float ropeRadius, float fixedAt, bool refine, float shortOfHead)
        {
            //! how long the line is and how far out a section may reach
            var length = Vector3.Distance(from, to);
            if (length < 0.001f)
            {
                return null;
            }
            var reach = Mathf.Max(radius, length) * 2f;

            //! the way along it
            Frame(to - from, up, out var a, out var u, out var v);

            //! the middle of every section along the way, gathered together
            var ours = new List<Vector3>();
            if (refine)
            {
                for (var s = 0; s <= SmoothPasses; s++)
                {
                    //! this much of the way along
                    var at = Vector3.Lerp(from, to, s / (float)SmoothPasses);

                    //! the best of the things it reaches through
                    var ring = Ring(points, triangles, at, a, u, v, reach);
                    if (ring == null)
                    {
                        continue;
                    }

                    //! the middle of the section, in the world
                    var mid = Middle(ring);
                    ours.Add(at + u * mid.x + v * mid.y);
                }
            }
            if (refine && ours.Count >= 3)
            {
                //! the middle of all of them, and the way they stack up
                var middle = Vector3.zero;
                foreach (var p in ours)
                {
                    middle += p;
                }
                middle /= ours.Count;

                //! the way the middles actually line up
                var spread = a;
                for (var pass = 0; pass < 16; pass++)
                {
                    //! how every place's distance from the middle goes
                    var next = Vector3.zero;
                    foreach (var p in ours)
                    {
                        next += (p - middle) * Vector3.Dot(p - middle, spread);
                    }
                    if (next.sqrMagnitude < 1e-12f)
                    {
                        break;
                    }
                    spread = next.normalized;
                }

                //! pointing the same way as the line
                if (Vector3.Dot(spread, a) < 0f)
                {
                    spread = -spread;
                }

                //! only when it stays close to the line, so a line sideways to it can never take the place of that
                if (Vector3.Dot(spread, a) > 0.7f)
                {
                    //! along the way now
                    Frame(spread, up, out a, out u, out v);

                    //! the ends, put onto the new way
                    from = middle + spread * Vector3.Dot(from - middle, spread);
                    to = middle + spread * Vector3.Dot(to - middle, spread);
                }
            }

            //! the sections along the line and how big each one is around
            var sections = new List<KeyValuePair<float, List<Vector2>>>();

            //! where each one sits along the way
            var place = new List<float>();
            for (var i = 0; i <= 20; i++)
            {
                var t = i / 20f;
                var ring = Ring(points, triangles, Vector3.Lerp(from, to, t), a, u, v, reach);
                if (ring == null)
                {
                    continue;
                }
                sections.Add(new KeyValuePair<float, List<Vector2>>(Length(ring), ring));
                place.Add(t);
            }

            //! nothing to put the collar on
            if (sections.Count == 0)
            {
                return null;
            }

            if (fixedAt >= 0f)
            {
                //! the section nearest to the place asked for
                var nearest = 0;
                for (var i = 1; i < sections.Count; i++)
                {
                    if (Mathf.Abs(place[i] - fixedAt) < Mathf.Abs(place[nearest] - fixedAt))
                    {
                        nearest = i;
                    }
                }
                return Shape(sections[nearest].Value, place[nearest], from, to, u, v, bins, ropeRadius);
            }

            //! the longest allowed, and the smallest one short of the head
            var most = sections[sections.Count - 1].Key * NeckSize;
            var least = float.MaxValue;
            for (var i = 0; i < sections.Count; i++)
            {
                if (place[i] <= shortOfHead && sections[i].Key <= most)
                {
                    least = Mathf.Min(least, sections[i].Key);
                }
            }

            //! the first one that is about as small as that
            var chosen = -1;
            for (var i = 0; i < sections.Count && chosen < 0; i++)
            {
                if (least < float.MaxValue
                    ? place[i] <= shortOfHead && sections[i].Key <= least * 1.02f
                    : sections[i].Key <= most)
                {
                    chosen = i;
                }
            }
            if (chosen < 0)
            {
                chosen = sections.Count - 1;
            }

            //! slid back a little, but only where there is still an outline to close it off and hold it up at
            var back = Mathf.Max(0f, place[chosen] - Back / length);
            var shape = back < place[chosen]
                ? Ring(points, triangles, Vector3.Lerp(from, to, back), a, u, v, reach)
                : null;
            if (shape != null)
            {
                place[chosen] = back;
            }
            else
            {
                shape = sections[chosen].Value;
            }

            //! how the collar is given, now the place is chosen
            return Shape(shape, place[chosen], from, to, u, v, bins, ropeRadius);
        }

        //! how the collar is given, from how far round it is at one place
        private static Fit Shape(List<Vector2> hull, float where,
            Vector3 from, Vector3 to, Vector3 u, Vector3 v, int bins, float ropeRadius)
        {
            var middle = Middle(hull);
            var fit = new Fit
            {
                At = where,
                Round = Length(hull),
                U = u,
                V = v,
                Center = Vector3.Lerp(from, to, where) + u * middle.x + v * middle.y,
                Radii = new float[bins]
            };

            for (var i = 0; i < bins; i++)
            {
                var angle = (i + 0.5f) * Mathf.PI * 2f / bins;
                var ray = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                var reach = 0f;
                for (var k = 0; k < hull.Count; k++)
                {
                    var p = hull[k] - middle;
                    var edge = hull[(k + 1) % hull.Count] - middle - p;
                    var cross = ray.x * edge.y - ray.y * edge.x;
                    if (Mathf.Abs(cross) < 1e-9f)
                    {
                        continue;
                    }
                    var at = (p.x * edge.y - p.y * edge.x) / cross;
                    var along = (p.x * ray.y - p.y * ray.x) / cross;
                    if (at > 0f && along >= -0.0001f && along <= 1.0001f)
                    {
                        reach = Mathf.Max(reach, at);
                    }
                }
                fit.Radii[i] = reach + ropeRadius;
            }

            //! smoothed around the circle, but never below most of the unsmoothed reach, so that a corner that sticks out far is kept and not worn off
            var hard = (float[])fit.Radii.Clone();
            var soft = (float[])fit.Radii.Clone();
            for (var pass = 0; pass < SmoothPasses; pass++)
            {
                var next = new float[bins];
                for (var i = 0; i < bins; i++)
                {
                    next[i] = (soft[(i - 1 + bins) % bins] + soft[i] * 2f + soft[(i + 1) % bins]) * 0.25f;
                }
                soft = next;
            }
            for (var i = 0; i < bins; i++)
            {
                fit.Radii[i] = Mathf.Max(soft[i], hard[i] * 0.94f);
            }
            return fit;
        }
    }
}
