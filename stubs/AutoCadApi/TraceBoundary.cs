// Stand-in for AutoCAD's Editor.TraceBoundary (Autodesk.AutoCAD.EditorInput): the loops that the visible curves of the
// current space make around a point, once split where they cross or meet, found through the stand-in's regions.
// Not AutoCAD.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public sealed partial class Editor
    {
        private const double NodeTolerance = 1e-8;

        /// <summary>The smallest loop around the seed point and, when asked, the outermost loops inside it (islands), as closed polylines.</summary>
        public DBObjectCollection TraceBoundary(Point3d seedPoint, bool detectIslands)
        {
            DBObjectCollection faces = new DBObjectCollection();
            foreach (List<Point3d> face in Faces(Picking.Selectable(_document.Database).OfType<Curve>().ToList())) Region.AddLoop(faces, face);
            List<Region> regions = faces.Cast<Region>().ToList();
            DBObjectCollection result = new DBObjectCollection();
            Region outer = regions.Where(r => r.Containment(seedPoint) > 0).OrderBy(r => r.Area).FirstOrDefault();
            if (outer == null) return result;
            outer.Explode(result);
            if (!detectIslands) return result;
            bool Inside(Region inner, Region around) => inner != around && inner.LoopPoints.All(p => around.Containment(p) >= 0);
            List<Region> islands = regions.Where(r => r.Containment(seedPoint) < 0 && Inside(r, outer)).ToList();
            foreach (Region island in islands.Where(i => !islands.Any(other => Inside(i, other))))
                island.Explode(result);
            return result;
        }

        /// <summary>The bounded faces of the plan drawing that the curves make, split at every point where two of them cross
        /// or meet: each face counter-clockwise, its first point repeated at its end. Pieces that bound nothing are left out.</summary>
        private static IEnumerable<List<Point3d>> Faces(List<Curve> curves)
        {
            List<Point3d>[] cuts = curves.Select(c => new List<Point3d>()).ToArray();
            for (int i = 0; i < curves.Count; i++)
                for (int j = i + 1; j < curves.Count; j++)
                {
                    Point3dCollection points = new Point3dCollection();
                    curves[i].IntersectWith(curves[j], Intersect.OnBothOperands, points, IntPtr.Zero, IntPtr.Zero);
                    cuts[i].AddRange(points);
                    cuts[j].AddRange(points);
                }

            List<Point3d> nodes = new List<Point3d>();
            int NodeOf(Point3d p)
            {
                int found = nodes.FindIndex(q => Math.Abs(q.X - p.X) <= NodeTolerance && Math.Abs(q.Y - p.Y) <= NodeTolerance);
                if (found >= 0) return found;
                nodes.Add(p);
                return nodes.Count - 1;
            }
            HashSet<(int, int)> edges = new HashSet<(int, int)>();
            for (int i = 0; i < curves.Count; i++)
            {
                IList<Point3d> pts = curves[i].Tessellate();
                if (pts.Count < 2) continue;
                // Each cut goes on the piece of the curve nearest to it, in order along that piece.
                var placed = cuts[i].Select(p => Enumerable.Range(0, pts.Count - 1)
                    .Select(k => (piece: k, on: Along(pts[k], pts[k + 1], p), p)).OrderBy(c => c.on.gap).First()).ToList();
                int previous = NodeOf(pts[0]);
                for (int k = 0; k + 1 < pts.Count; k++)
                    foreach (Point3d p in placed.Where(c => c.piece == k).OrderBy(c => c.on.t).Select(c => c.p).Concat(new[] { pts[k + 1] }))
                    {
                        int next = NodeOf(p);
                        if (next != previous) edges.Add((Math.Min(previous, next), Math.Max(previous, next)));
                        previous = next;
                    }
            }

            List<int>[] around = nodes.Select(n => new List<int>()).ToArray();
            foreach ((int a, int b) in edges) { around[a].Add(b); around[b].Add(a); }
            Stack<int> ends = new Stack<int>(Enumerable.Range(0, nodes.Count).Where(n => around[n].Count == 1));
            while (ends.Count > 0)
            {
                int end = ends.Pop();
                if (around[end].Count != 1) continue;
                int other = around[end][0];
                around[end].Clear();
                around[other].Remove(end);
                if (around[other].Count == 1) ends.Push(other);
            }
            for (int n = 0; n < nodes.Count; n++)
            {
                Point3d at = nodes[n];
                around[n].Sort((a, b) => Math.Atan2(nodes[a].Y - at.Y, nodes[a].X - at.X).CompareTo(Math.Atan2(nodes[b].Y - at.Y, nodes[b].X - at.X)));
            }

            // Walk each directed edge once, turning at every node onto the next edge clockwise from the one it came by,
            // so that the face lies on the left: bounded faces come out counter-clockwise, the outside of each part clockwise.
            HashSet<(int, int)> walked = new HashSet<(int, int)>();
            for (int start = 0; start < nodes.Count; start++)
                foreach (int first in around[start])
                {
                    if (!walked.Add((start, first))) continue;
                    List<Point3d> loop = new List<Point3d> { nodes[start] };
                    int from = start, to = first;
                    do
                    {
                        loop.Add(nodes[to]);
                        List<int> next = around[to];
                        int turn = next[(next.IndexOf(from) + next.Count - 1) % next.Count];
                        from = to;
                        to = turn;
                    } while (walked.Add((from, to)));
                    double twiceArea = 0;
                    for (int k = 0; k + 1 < loop.Count; k++) twiceArea += loop[k].X * loop[k + 1].Y - loop[k + 1].X * loop[k].Y;
                    if (twiceArea > 0) yield return loop;
                }
        }

        /// <summary>Where the point falls along the piece from a to b (0 at a, 1 at b) and how far off it it lies.</summary>
        private static (double t, double gap) Along(Point3d a, Point3d b, Point3d p)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, length = dx * dx + dy * dy;
            double t = length == 0 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / length));
            return (t, Math.Abs(p.X - a.X - t * dx) + Math.Abs(p.Y - a.Y - t * dy));
        }
    }
}
