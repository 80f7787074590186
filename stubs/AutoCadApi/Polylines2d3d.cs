// Stand-in for AutoCAD's old-style polylines (Autodesk.AutoCAD.DatabaseServices.Polyline2d with Vertex2d, Polyline3d
// with PolylineVertex3d): the polyline owns its vertex objects, which a transaction opens by id. Not AutoCAD.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum Poly2dType { SimplePoly = 0 }
    public enum Poly3dType { SimplePoly = 0 }

    /// <summary>Kinds of 2D polyline vertices; the stand-in keeps plain vertices only (StandardVertex is the name RDWALLELEVATION uses).</summary>
    public enum Vertex2dType { Vertex = 0, StandardVertex = Vertex }

    public sealed partial class Vertex2d : DBObject
    {
        public Vertex2d() { }
        /// <summary>
        /// The start width, end width and tangent arguments are dropped in this stub; AutoCAD's
        /// Vertex2d keeps them as its StartWidth, EndWidth and Tangent properties.
        /// </summary>
        public Vertex2d(Point3d position, double bulge, double startWidth, double endWidth, double tangent) { Position = position; Bulge = bulge; }
        public Point3d Position { get; set; }
        public double Bulge { get; set; }
        public Vertex2dType VertexType => Vertex2dType.Vertex;
    }

    public sealed partial class PolylineVertex3d : DBObject
    {
        public PolylineVertex3d() { }
        public PolylineVertex3d(Point3d position) { Position = position; }
        public Point3d Position { get; set; }
    }

    /// <summary>Vertex objects owned by a polyline; they get their ids once the polyline is in a database.</summary>
    internal static class OwnedVertices
    {
        public static IEnumerator Ids<T>(DBObject owner, List<T> vertices) where T : DBObject
        {
            List<ObjectId> ids = new List<ObjectId>();
            foreach (T vertex in vertices)
            {
                if (vertex.OwnerDatabase == null && owner.Database != null) { vertex.Owner = owner; owner.Database.Register(vertex); }
                ids.Add(vertex.ObjectId);
            }
            return ids.GetEnumerator();
        }

        public static string Format(Point3d p, double? bulge) =>
            DrawingRecord.Format(p.X) + "," + DrawingRecord.Format(p.Y) + "," + DrawingRecord.Format(p.Z) +
            (bulge.HasValue && bulge.Value != 0 ? "," + DrawingRecord.Format(bulge.Value) : "");

        public static IEnumerable<double[]> Parse(DrawingRecord r) =>
            (r.Get("vertices") ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(v => v.Split(',').Select(DrawingRecord.Parse).ToArray());
    }

    /// <summary>2D polyline (POLYLINE): vertices with bulges at the polyline's elevation.</summary>
    [DrawingKind("POLYLINE2D", DxfName = "POLYLINE")]
    public sealed partial class Polyline2d : Curve, IEnumerable
    {
        private readonly List<Vertex2d> _vertices = new List<Vertex2d>();
        private bool _closed;
        public Polyline2d() { }
        public Poly2dType PolyType { get; set; }
        public double Elevation { get; set; }
        public override bool Closed { get => _closed; set => _closed = value; }

        public ObjectId AppendVertex(Vertex2d vertexToAppend)
        {
            AssertWrite();
            if (Database == null) throw new AcException(ErrorStatus.NotApplicable, "The polyline is not in a database.");
            _vertices.Add(vertexToAppend);
            vertexToAppend.Owner = this;
            Database.Register(vertexToAppend);
            return vertexToAppend.ObjectId;
        }

        public IEnumerator GetEnumerator() => OwnedVertices.Ids(this, _vertices);

        private List<Point3d> Points => _vertices.Select(v => new Point3d(v.Position.X, v.Position.Y, Elevation)).ToList();
        public override Point3d StartPoint { get => _vertices.Count == 0 ? Point3d.Origin : Points[0]; set { } }
        public override Point3d EndPoint { get => _vertices.Count == 0 ? Point3d.Origin : Points[_closed ? 0 : _vertices.Count - 1]; set { } }
        internal override IList<CurveSpan> Spans() => Polyline.VertexSpans(Points, _vertices.Select(v => v.Bulge).ToList(), _closed);
        internal override IList<Point3d> OutlinePoints() => Tessellate();
        internal override void Transform(Matrix3d m)
        {
            foreach (Vertex2d v in _vertices) v.Position = new Point3d(v.Position.X, v.Position.Y, Elevation).TransformBy(m);
            if (_vertices.Count > 0) Elevation = _vertices[0].Position.Z;
        }
        internal override Curve AtElevation(double z)
        {
            Polyline2d copy = (Polyline2d)Clone();
            copy.Elevation = z;
            foreach (Vertex2d v in copy._vertices) v.Position = new Point3d(v.Position.X, v.Position.Y, z);
            return copy;
        }
        internal override void WriteFields(DrawingRecord r)
        {
            r.Set("closed", _closed ? "1" : "0");
            if (Elevation != 0) r.SetDouble("elevation", Elevation);
            r.Set("vertices", string.Join(";", _vertices.Select(v => OwnedVertices.Format(v.Position, v.Bulge))));
        }
        internal override void ReadFields(DrawingRecord r)
        {
            _closed = r.Get("closed") == "1";
            Elevation = r.GetDouble("elevation");
            foreach (double[] xs in OwnedVertices.Parse(r))
                _vertices.Add(new Vertex2d(new Point3d(xs[0], xs[1], xs.Length > 2 ? xs[2] : 0), xs.Length > 3 ? xs[3] : 0, 0, 0, 0));
        }
    }

    /// <summary>3D polyline (POLYLINE): straight segments through 3D vertices.</summary>
    [DrawingKind("POLYLINE3D", DxfName = "POLYLINE")]
    public sealed partial class Polyline3d : Curve, IEnumerable
    {
        private readonly List<PolylineVertex3d> _vertices = new List<PolylineVertex3d>();
        private bool _closed;
        public Polyline3d() { }
        public Polyline3d(Poly3dType type, Point3dCollection vertices, bool closed)
        {
            foreach (Point3d p in vertices) _vertices.Add(new PolylineVertex3d(p));
            _closed = closed;
        }
        public override bool Closed { get => _closed; set => _closed = value; }
        public IEnumerator GetEnumerator() => OwnedVertices.Ids(this, _vertices);

        public override Point3d StartPoint { get => _vertices.Count == 0 ? Point3d.Origin : _vertices[0].Position; set { } }
        public override Point3d EndPoint { get => _vertices.Count == 0 ? Point3d.Origin : _vertices[_closed ? 0 : _vertices.Count - 1].Position; set { } }
        internal override IList<CurveSpan> Spans() => Polyline.VertexSpans(_vertices.Select(v => v.Position).ToList(), null, _closed);
        internal override IList<Point3d> OutlinePoints() => Tessellate();
        internal override void Transform(Matrix3d m) { foreach (PolylineVertex3d v in _vertices) v.Position = v.Position.TransformBy(m); }
        internal override Curve AtElevation(double z)
        {
            Polyline3d copy = (Polyline3d)Clone();
            foreach (PolylineVertex3d v in copy._vertices) v.Position = new Point3d(v.Position.X, v.Position.Y, z);
            return copy;
        }
        internal override void WriteFields(DrawingRecord r)
        {
            r.Set("closed", _closed ? "1" : "0");
            r.Set("vertices", string.Join(";", _vertices.Select(v => OwnedVertices.Format(v.Position, null))));
        }
        internal override void ReadFields(DrawingRecord r)
        {
            _closed = r.Get("closed") == "1";
            foreach (double[] xs in OwnedVertices.Parse(r)) _vertices.Add(new PolylineVertex3d(new Point3d(xs[0], xs[1], xs.Length > 2 ? xs[2] : 0)));
        }
    }
}
