// Stand-in for AutoCAD's Region and DBObjectCollection (Autodesk.AutoCAD.DatabaseServices) and for Plane.ParameterOf:
// a region is kept as plane loops (outer loops counter-clockwise, holes clockwise, arcs followed by short chords) and
// its Boolean operations are done by the Clipper2 polygon library. Not AutoCAD.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Clipper2Lib;
using AcException = Autodesk.AutoCAD.Runtime.Exception;

[assembly: InternalsVisibleTo("acdbmgdbrep")]

namespace Autodesk.AutoCAD.Geometry
{
    public sealed partial class Plane : IDisposable
    {
        /// <summary>The point's coordinates in the plane (its origin, X axis and Y = normal × X).</summary>
        public Point2d ParameterOf(Point3d point)
        {
            Vector3d n = Normal.GetNormal();
            Vector3d u = Math.Abs(n.X) < 1e-12 && Math.Abs(n.Y) < 1e-12 ? Vector3d.XAxis : Vector3d.ZAxis.CrossProduct(n).GetNormal();
            Vector3d v = n.CrossProduct(u), w = point - PointOnPlane;
            return new Point2d(w.DotProduct(u), w.DotProduct(v));
        }
        /// <summary>
        /// Dispose does nothing in this stub, whereas AutoCAD's Plane wraps a native object that
        /// disposing frees.
        /// </summary>
        public void Dispose() { }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// There is no BoolUnite member here, unlike AutoCAD's enum, and BooleanOperation treats every
    /// value other than BoolIntersect as a subtraction.
    /// </summary>
    public enum BooleanOperationType { BoolIntersect = 1, BoolSubtract = 2 }

    public partial class DBObjectCollection : DisposableWrapper, IEnumerable
    {
        private readonly List<DBObject> _items = new List<DBObject>();
        public int Count => _items.Count;
        public DBObject this[int index] => _items[index];
        public int Add(DBObject value) { _items.Add(value); return _items.Count - 1; }
        public void RemoveAt(int index) => _items.RemoveAt(index);
        public IEnumerator GetEnumerator() => _items.ToList().GetEnumerator();
    }

    [DrawingKind("REGION")]
    public sealed partial class Region : Entity
    {
        private const int Precision = 8;
        private const double JoinTolerance = 1e-8;
        private PathsD _loops = new PathsD();
        private double _elevation;
        public Region() { }

        public double Area => Math.Abs(Clipper.Area(_loops));

        /// <summary>One region for each closed loop the curves make: a closed curve alone, or open curves joined end to end.</summary>
        public static DBObjectCollection CreateFromCurves(DBObjectCollection curveSegments)
        {
            DBObjectCollection regions = new DBObjectCollection();
            List<List<Point3d>> open = new List<List<Point3d>>();
            foreach (DBObject item in curveSegments)
            {
                if (!(item is Curve curve)) throw new AcException(ErrorStatus.NotApplicable, "Regions are made of curves.");
                List<Point3d> pts = curve.Tessellate().ToList();
                if (pts.Count < 2) continue;
                if (curve.Closed || pts[0].DistanceTo(pts[pts.Count - 1]) <= JoinTolerance) AddLoop(regions, pts);
                else open.Add(pts);
            }
            List<Point3d> nodes = new List<Point3d>();
            int NodeOf(Point3d p)
            {
                int i = nodes.FindIndex(q => q.DistanceTo(p) <= JoinTolerance);
                if (i < 0) { nodes.Add(p); i = nodes.Count - 1; }
                return i;
            }
            int[][] ends = open.Select(pts => new[] { NodeOf(pts[0]), NodeOf(pts[pts.Count - 1]) }).ToArray();
            int[] degree = new int[nodes.Count];
            foreach (int[] e in ends) { degree[e[0]]++; degree[e[1]]++; }
            bool[] used = new bool[open.Count];
            for (int first = 0; first < open.Count; first++)
            {
                if (used[first]) continue;
                used[first] = true;
                if (degree[ends[first][0]] != 2 || degree[ends[first][1]] != 2) continue;
                List<Point3d> loop = new List<Point3d>(open[first]);
                int start = ends[first][0], at = ends[first][1], came = first;
                bool closed = false;
                while (true)
                {
                    if (at == start) { closed = true; break; }
                    int next = -1;
                    for (int i = 0; i < open.Count && next < 0; i++) if (i != came && !used[i] && (ends[i][0] == at || ends[i][1] == at)) next = i;
                    if (next < 0 || degree[ends[next][0]] != 2 || degree[ends[next][1]] != 2) { if (next >= 0) used[next] = true; break; }
                    used[next] = true;
                    bool reversed = ends[next][1] == at;
                    IEnumerable<Point3d> pts = reversed ? Enumerable.Reverse(open[next]) : open[next];
                    loop.AddRange(pts.Skip(1));
                    at = reversed ? ends[next][0] : ends[next][1];
                    came = next;
                }
                if (closed) AddLoop(regions, loop);
            }
            return regions;
        }

        internal static void AddLoop(DBObjectCollection regions, List<Point3d> pts)
        {
            // The loop is flattened to X and Y, and the new region keeps only the first point's Z
            // as its elevation, whereas an AutoCAD region may lie in any plane.
            PathD path = new PathD(pts.Take(pts.Count - 1).Select(p => new PointD(p.X, p.Y)));
            double area = Clipper.Area(path);
            if (path.Count < 3 || area == 0) return;
            if (area < 0) path.Reverse();
            Region region = new Region { _elevation = pts[0].Z };
            region._loops.Add(path);
            regions.Add(region);
        }

        public void BooleanOperation(BooleanOperationType operation, Region otherRegion)
        {
            AssertWrite();
            _loops = operation == BooleanOperationType.BoolIntersect
                ? Clipper.Intersect(_loops, otherRegion._loops, FillRule.NonZero, Precision)
                : Clipper.Difference(_loops, otherRegion._loops, FillRule.NonZero, Precision);
            otherRegion._loops = new PathsD();
        }

        /// <summary>The boundary loops as closed light-weight polylines.</summary>
        public void Explode(DBObjectCollection entitySet)
        {
            // Each loop becomes one closed Polyline with straight segments only, whereas exploding
            // a region in AutoCAD gives its boundary curves, such as lines and arcs.
            foreach (PathD loop in _loops)
            {
                Polyline polyline = new Polyline { Closed = true, Elevation = _elevation };
                polyline.SetPropertiesFrom(this);
                foreach (PointD p in loop) polyline.AddVertexAt(polyline.NumberOfVertices, new Point2d(p.x, p.y), 0, 0, 0);
                entitySet.Add(polyline);
            }
        }

        /// <summary>1 inside, 0 on the boundary, -1 outside (in plan).</summary>
        internal int Containment(Point3d point)
        {
            int winding = 0;
            foreach (PathD loop in _loops)
            {
                PointInPolygonResult r = Clipper.PointInPolygon(new PointD(point.X, point.Y), loop);
                if (r == PointInPolygonResult.IsOn) return 0;
                if (r == PointInPolygonResult.IsInside) winding += Clipper.IsPositive(loop) ? 1 : -1;
            }
            return winding > 0 ? 1 : -1;
        }

        internal IEnumerable<Point3d> LoopPoints => _loops.SelectMany(l => l.Select(p => new Point3d(p.x, p.y, _elevation)));

        internal override IList<Point3d> OutlinePoints()
        {
            if (_loops.Count == 0) return new Point3d[0];
            List<Point3d> pts = _loops[0].Select(p => new Point3d(p.x, p.y, _elevation)).ToList();
            pts.Add(pts[0]);
            return pts;
        }
        internal override void Transform(Matrix3d m)
        {
            foreach (PathD loop in _loops)
                for (int i = 0; i < loop.Count; i++)
                {
                    Point3d p = new Point3d(loop[i].x, loop[i].y, _elevation).TransformBy(m);
                    loop[i] = new PointD(p.X, p.Y);
                }
            _elevation = new Point3d(0, 0, _elevation).TransformBy(m).Z;
        }
        internal override void WriteFields(DrawingRecord r)
        {
            if (_elevation != 0) r.SetDouble("elevation", _elevation);
            r.Set("loops", string.Join("|", _loops.Select(l => string.Join(";", l.Select(p => DrawingRecord.Format(p.x) + "," + DrawingRecord.Format(p.y))))));
        }
        internal override void ReadFields(DrawingRecord r)
        {
            _elevation = r.GetDouble("elevation");
            foreach (string loop in (r.Get("loops") ?? "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
                _loops.Add(new PathD(loop.Split(';').Select(v => v.Split(',').Select(DrawingRecord.Parse).ToArray()).Select(xs => new PointD(xs[0], xs[1]))));
        }
    }
}
