// Stand-in for AutoCAD's Spline (Autodesk.AutoCAD.DatabaseServices), traced through its fit points.
// Written by issue 5 only so that QueryAndMarkCommands.cs (RDAREA, issue 6) compiles. Not AutoCAD.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    [DrawingKind("SPLINE")]
    public sealed partial class Spline : Curve
    {
        private readonly List<Point3d> _fitPoints = new List<Point3d>();
        public override Point3d StartPoint { get => _fitPoints.Count == 0 ? Point3d.Origin : _fitPoints[0]; set { } }
        public override Point3d EndPoint { get => _fitPoints.Count == 0 ? Point3d.Origin : _fitPoints[_fitPoints.Count - 1]; set { } }
        internal override IList<Point3d> OutlinePoints() => _fitPoints.ToList();
        internal override void Transform(Matrix3d m) { for (int i = 0; i < _fitPoints.Count; i++) _fitPoints[i] = _fitPoints[i].TransformBy(m); }
        internal override void WriteFields(DrawingRecord r) =>
            r.Set("fit", string.Join(";", _fitPoints.Select(p => DrawingRecord.Format(p.X) + "," + DrawingRecord.Format(p.Y) + "," + DrawingRecord.Format(p.Z))));
        internal override void ReadFields(DrawingRecord r)
        {
            foreach (string v in (r.Get("fit") ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                double[] xs = v.Split(',').Select(DrawingRecord.Parse).ToArray();
                _fitPoints.Add(new Point3d(xs[0], xs[1], xs.Length > 2 ? xs[2] : 0));
            }
        }
    }
}
