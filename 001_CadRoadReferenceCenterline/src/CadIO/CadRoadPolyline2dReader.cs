/*
 * Reads the selected objects, in order, into one XY point list per object for the 2D polyline
 * merge. Lines give their two endpoints; lightweight and simple 2D polylines give their vertices,
 * and Z is dropped. Any other object, arc segment or fit vertex throws, so a selection with one
 * bad object returns nothing.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CadRoadReferenceCenterline.Domain;

namespace CadRoadReferenceCenterline.CadIO
{
    /// <summary>
    /// RDMERGE2DPOLYLINE 的严格读取：只接受直线、轻量多段线和简单二维多段线的直线段顶点（XY）；
    /// 含圆弧段、拟合/样条顶点或其他对象时整次拒绝。闭合多段线回到首点。
    /// </summary>
    public sealed class CadRoadPolyline2dReader
    {
        private readonly Transaction _transaction;

        public CadRoadPolyline2dReader(Transaction transaction)
        {
            _transaction = transaction ?? throw new ArgumentNullException("transaction");
        }

        public IList<IList<Point2D>> ReadStrict(ObjectId[] objectIds)
        {
            if (objectIds == null) throw new ArgumentNullException("objectIds");
            var result = new List<IList<Point2D>>();
            foreach (ObjectId objectId in objectIds)
            {
                // A non-entity object becomes null here and falls through to the
                // unsupported-object rejection.
                Entity entity = _transaction.GetObject(objectId, OpenMode.ForRead) as Entity;
                var points = new List<Point2D>();
                var line = entity as Line;
                var polyline = entity as Polyline;
                var polyline2d = entity as Polyline2d;
                if (line != null)
                {
                    points.Add(new Point2D(line.StartPoint.X, line.StartPoint.Y));
                    points.Add(new Point2D(line.EndPoint.X, line.EndPoint.Y));
                }
                else if (polyline != null)
                {
                    for (int i = 0; i < polyline.NumberOfVertices; i++)
                    {
                        // A bulge shapes the segment leaving vertex i, so an open polyline's last
                        // vertex is not checked; a closed one's is, because its segment returns to
                        // the first vertex.
                        if ((polyline.Closed || i < polyline.NumberOfVertices - 1) && polyline.GetBulgeAt(i) != 0)
                            throw new InvalidOperationException("轻量多段线含圆弧段，二维多段线合并不保留圆弧；已整次拒绝。");
                        Point2d point = polyline.GetPoint2dAt(i);
                        points.Add(new Point2D(point.X, point.Y));
                    }
                    // Closed polylines repeat the first point, so a closed four-vertex rectangle
                    // yields five points.
                    if (polyline.Closed && points.Count > 0) points.Add(points[0]);
                }
                else if (polyline2d != null)
                {
                    // Fit-curved and spline polylines are rejected before any vertex is read.
                    if (polyline2d.PolyType != Poly2dType.SimplePoly)
                        throw new InvalidOperationException("拟合或样条型二维多段线不能严格合并；已整次拒绝。");
                    var bulges = new List<double>();
                    foreach (ObjectId vertexId in polyline2d)
                    {
                        var vertex = _transaction.GetObject(vertexId, OpenMode.ForRead) as Vertex2d;
                        // Any vertex that is not a plain vertex rejects the selection.
                        if (vertex == null || vertex.VertexType != Vertex2dType.Vertex)
                            throw new InvalidOperationException("二维多段线包含拟合控制顶点；已整次拒绝。");
                        points.Add(new Point2D(vertex.Position.X, vertex.Position.Y));
                        bulges.Add(vertex.Bulge);
                    }
                    // Bulges are checked after all vertices are read, with the same open/closed
                    // rule as for lightweight polylines.
                    for (int i = 0; i < bulges.Count; i++)
                    {
                        if ((polyline2d.Closed || i < bulges.Count - 1) && bulges[i] != 0)
                            throw new InvalidOperationException("二维多段线含圆弧段，合并不保留圆弧；已整次拒绝。");
                    }
                    if (polyline2d.Closed && points.Count > 0) points.Add(points[0]);
                }
                else
                {
                    throw new InvalidOperationException("仅支持直线、二维多段线和轻量多段线；已整次拒绝。");
                }
                result.Add(points);
            }
            return result;
        }
    }
}
