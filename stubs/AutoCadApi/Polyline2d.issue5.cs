// Stand-in for AutoCAD's Polyline2d (Autodesk.AutoCAD.DatabaseServices): straight segments through plane vertices.
// Written by issue 5 only so that QueryAndMarkCommands.cs (RDAREA, issue 6) compiles. Not AutoCAD.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    [DrawingKind("POLYLINE2D", DxfName = "POLYLINE")]
    public sealed partial class Polyline2d : Curve
    {
        private readonly List<Point3d> _vertices = new List<Point3d>();
        private bool _closed;
        public override bool Closed { get => _closed; set => _closed = value; }
        public override Point3d StartPoint { get => _vertices.Count == 0 ? Point3d.Origin : _vertices[0]; set { } }
        public override Point3d EndPoint { get => _vertices.Count == 0 ? Point3d.Origin : _closed ? _vertices[0] : _vertices[_vertices.Count - 1]; set { } }
        internal override IList<Point3d> OutlinePoints() => _closed && _vertices.Count > 0 ? _vertices.Concat(new[] { _vertices[0] }).ToList() : _vertices.ToList();
        internal override void Transform(Matrix3d m) { for (int i = 0; i < _vertices.Count; i++) _vertices[i] = _vertices[i].TransformBy(m); }
        internal override void WriteFields(DrawingRecord r)
        {
            r.Set("closed", _closed ? "1" : "0");
            r.Set("vertices", string.Join(";", _vertices.Select(p => DrawingRecord.Format(p.X) + "," + DrawingRecord.Format(p.Y) + "," + DrawingRecord.Format(p.Z))));
        }
        internal override void ReadFields(DrawingRecord r)
        {
            _closed = r.Get("closed") == "1";
            foreach (string v in (r.Get("vertices") ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                double[] xs = v.Split(',').Select(DrawingRecord.Parse).ToArray();
                _vertices.Add(new Point3d(xs[0], xs[1], xs.Length > 2 ? xs[2] : 0));
            }
        }
    }
}
