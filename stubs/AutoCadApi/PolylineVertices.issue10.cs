// Stand-in for AutoCAD's vertices of 2D and 3D polylines (Autodesk.AutoCAD.DatabaseServices): enumerating a polyline
// gives its vertices as object ids to open through a transaction. Written by issue 10 only for RDWALLELEVATION's
// alignment and terrain polylines; polylines are issue 6's (Polyline2d.issue5.cs, Polyline3d.issue5.cs). Not AutoCAD.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>The stand-in's 2D polylines hold plain (not curve-fit or spline-fit) vertices only.</summary>
    public enum Vertex2dType { StandardVertex = 0 }

    public sealed partial class Vertex2d : DBObject
    {
        public Point3d Position { get; internal set; }
        public Vertex2dType VertexType => Vertex2dType.StandardVertex;
    }

    public sealed partial class PolylineVertex3d : DBObject
    {
        public Point3d Position { get; internal set; }
    }

    public sealed partial class Polyline2d
    {
        public IEnumerator GetEnumerator() =>
            VertexIds(this, _vertices.Select(p => (DBObject)new Vertex2d { Position = p })).GetEnumerator();

        internal static List<ObjectId> VertexIds(Curve owner, IEnumerable<DBObject> vertices) =>
            vertices.Select(v => { v.OwnerDatabase = owner.Database; v.Owner = owner; return new ObjectId(v); }).ToList();
    }

    public sealed partial class Polyline3d
    {
        public IEnumerator GetEnumerator() =>
            Polyline2d.VertexIds(this, _vertices.Select(p => (DBObject)new PolylineVertex3d { Position = p })).GetEnumerator();
    }
}
