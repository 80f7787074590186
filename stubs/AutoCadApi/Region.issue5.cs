// Stand-in for AutoCAD's Region (Autodesk.AutoCAD.DatabaseServices): plane areas bounded by closed curves, kept
// as point loops. Written by issue 5 only so that QueryAndMarkCommands.cs (RDAREA, issue 6) compiles: region
// booleans are not in this minimum and fail with NotImplementedYet (RDAREA's own error handling runs). Not AutoCAD.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum BooleanOperationType { BoolUnite = 0, BoolIntersect = 1, BoolSubtract = 2 }

    [DrawingKind("REGION")]
    public sealed partial class Region : Entity
    {
        private readonly List<List<Point3d>> _loops = new List<List<Point3d>>();

        /// <summary>One region for each closed curve of the collection.</summary>
        public static DBObjectCollection CreateFromCurves(DBObjectCollection curves)
        {
            DBObjectCollection regions = new DBObjectCollection();
            foreach (DBObject item in curves)
            {
                if (!(item is Curve curve) || !(curve.Closed || curve.StartPoint.IsEqualTo(curve.EndPoint)))
                    throw new AcException(ErrorStatus.InvalidInput, "The curves do not form closed loops.");
                Region region = new Region();
                region._loops.Add(curve.OutlinePoints().ToList());
                regions.Add(region);
            }
            return regions;
        }

        public double Area => _loops.Sum(LoopArea);

        public void BooleanOperation(BooleanOperationType operation, Region otherRegion) =>
            throw new AcException(ErrorStatus.NotImplementedYet, "Region booleans are not in the stand-in.");

        /// <summary>The boundary loops as closed light-weight polylines.</summary>
        public void Explode(DBObjectCollection entitySet)
        {
            foreach (List<Point3d> loop in _loops)
            {
                Polyline boundary = new Polyline { Closed = true };
                foreach (Point3d p in loop) boundary.AddVertexAt(boundary.NumberOfVertices, new Point2d(p.X, p.Y), 0, 0, 0);
                entitySet.Add(boundary);
            }
        }

        private static double LoopArea(List<Point3d> loop)
        {
            double a = 0;
            for (int i = 0; i < loop.Count; i++)
            {
                Point3d p = loop[i], q = loop[(i + 1) % loop.Count];
                a += p.X * q.Y - q.X * p.Y;
            }
            return Math.Abs(a) / 2;
        }

        internal override IList<Point3d> OutlinePoints() => _loops.SelectMany(l => l).ToList();
        internal override void Transform(Matrix3d m)
        {
            foreach (List<Point3d> loop in _loops)
                for (int i = 0; i < loop.Count; i++) loop[i] = loop[i].TransformBy(m);
        }
        internal override void WriteFields(DrawingRecord r) =>
            r.Set("loops", string.Join("|", _loops.Select(l => string.Join(";", l.Select(FormatPoint)))));
        private static string FormatPoint(Point3d p) => DrawingRecord.Format(p.X) + "," + DrawingRecord.Format(p.Y) + "," + DrawingRecord.Format(p.Z);
        internal override void ReadFields(DrawingRecord r)
        {
            foreach (string loop in (r.Get("loops") ?? "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
                _loops.Add(loop.Split(';').Select(v => v.Split(',').Select(DrawingRecord.Parse).ToArray()).Select(v => new Point3d(v[0], v[1], v[2])).ToList());
        }
    }
}
