/*
 * Turns selected drawing entities into vertex lists with bulges for curve merging, reading them
 * inside the caller's transaction. ValidateSupportedOpenEntity checks each entity first, and then
 * the entity is converted by its type. Lines and arcs become two vertices, lightweight and simple
 * legacy polylines are read vertex by vertex, and open splines become evenly spaced points joined
 * by straight runs. InspectRequiresSpline runs the same checks without converting, so a caller can
 * learn whether a spline interval is needed before calling Read. Any unreadable or unsupported
 * entity throws, so Read either returns a segment for every entity or returns nothing.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CadRoadReferenceCenterline.Algorithms;

namespace CadRoadReferenceCenterline.CadIO
{
    public sealed class CadCommonCurveMergeReader
    {
        /// <summary>
        /// Supplied by the caller; every GetObject call in this class opens objects for read only.
        /// </summary>
        private readonly Transaction _transaction;

        public CadCommonCurveMergeReader(Transaction transaction)
        {
            _transaction = transaction ?? throw new ArgumentNullException("transaction");
        }

        /// <summary>
        /// Returns true when at least one selected entity is a spline. It throws on the first
        /// unreadable or unsupported entity, so a false result means the whole selection passed
        /// validation and Read can be called with a null interval.
        /// </summary>
        public bool InspectRequiresSpline(IEnumerable<ObjectId> objectIds)
        {
            if (objectIds == null) throw new ArgumentNullException("objectIds");
            bool hasSpline = false;
            foreach (ObjectId objectId in objectIds)
            {
                Entity entity = _transaction.GetObject(objectId, OpenMode.ForRead) as Entity;
                if (entity == null) throw new InvalidOperationException("选定对象无法读取；未生成多段线。");
                ValidateSupportedOpenEntity(entity);
                if (entity is Spline) hasSpline = true;
            }
            return hasSpline;
        }

        /// <summary>
        /// Produces one segment per entity, in selection order; for example, a line then an arc
        /// gives two two-vertex segments. The spline interval is checked only when a spline is
        /// reached, so a selection without splines accepts null.
        /// </summary>
        public IList<CurveMergeSourceSegment> Read(IEnumerable<ObjectId> objectIds, double? splineInterval)
        {
            if (objectIds == null) throw new ArgumentNullException("objectIds");
            var result = new List<CurveMergeSourceSegment>();
            foreach (ObjectId objectId in objectIds)
            {
                Entity entity = _transaction.GetObject(objectId, OpenMode.ForRead) as Entity;
                if (entity == null) throw new InvalidOperationException("选定对象无法读取；未生成多段线。");
                ValidateSupportedOpenEntity(entity);

                var line = entity as Line;
                if (line != null)
                {
                    result.Add(Segment(Vertex(line.StartPoint.X, line.StartPoint.Y, 0), Vertex(line.EndPoint.X, line.EndPoint.Y, 0)));
                    continue;
                }

                var polyline = entity as Polyline;
                if (polyline != null)
                {
                    result.Add(ReadLightweight(polyline));
                    continue;
                }

                var polyline2d = entity as Polyline2d;
                if (polyline2d != null)
                {
                    result.Add(ReadLegacy(polyline2d));
                    continue;
                }

                var arc = entity as Arc;
                if (arc != null)
                {
                    result.Add(ReadArc(arc));
                    continue;
                }

                var spline = entity as Spline;
                if (spline != null)
                {
                    // A null or out-of-range interval throws here even if earlier entities were
                    // already converted; the partial list is lost with the exception.
                    if (!splineInterval.HasValue || !CurveMergeSplinePrecision.IsValid(splineInterval.Value))
                        throw new ArgumentOutOfRangeException("splineInterval", "样条离散精度必须为 0.01 到 5 CAD图纸单位。");
                    result.Add(ReadSpline(spline, splineInterval.Value));
                }
            }
            return result;
        }

        /// <summary>
        /// Throws for circles, ellipses, closed polylines or splines, fit or spline-type
        /// Polyline2d, and any type not listed. It returns without error only for lines, arcs and
        /// the open variants that Read converts.
        /// </summary>
        private static void ValidateSupportedOpenEntity(Entity entity)
        {
            if (entity is Circle || entity is Ellipse)
                throw new InvalidOperationException("圆和椭圆不能参与常用曲线合并；未生成多段线。");

            var polyline = entity as Polyline;
            if (polyline != null)
            {
                if (polyline.Closed) throw new InvalidOperationException("闭合多段线不能参与常用曲线合并；未生成多段线。");
                return;
            }

            var polyline2d = entity as Polyline2d;
            if (polyline2d != null)
            {
                if (polyline2d.Closed) throw new InvalidOperationException("闭合二维多段线不能参与常用曲线合并；未生成多段线。");
                if (polyline2d.PolyType != Poly2dType.SimplePoly)
                    throw new InvalidOperationException("拟合或样条型 Polyline2d 不能无损保留，已保守拒绝；未生成多段线。");
                return;
            }

            var spline = entity as Spline;
            if (spline != null)
            {
                if (spline.Closed) throw new InvalidOperationException("闭合样条曲线不能参与常用曲线合并；未生成多段线。");
                return;
            }

            if (entity is Line || entity is Arc) return;
            throw new InvalidOperationException("仅支持直线、开口多段线、圆弧和开口样条曲线；未生成多段线。");
        }

        private static CurveMergeSourceSegment ReadLightweight(Polyline polyline)
        {
            var vertices = new List<CurveMergeVertex>(polyline.NumberOfVertices);
            for (int i = 0; i < polyline.NumberOfVertices; i++)
            {
                Point2d point = polyline.GetPoint2dAt(i);
                // The last vertex gets bulge 0, because a bulge describes the segment after its
                // vertex and an open polyline has no segment past its end.
                double bulge = i < polyline.NumberOfVertices - 1 ? polyline.GetBulgeAt(i) : 0;
                vertices.Add(Vertex(point.X, point.Y, bulge));
            }
            return new CurveMergeSourceSegment(vertices, false);
        }

        private CurveMergeSourceSegment ReadLegacy(Polyline2d polyline)
        {
            var vertices = new List<CurveMergeVertex>();
            // Enumerating a Polyline2d yields its vertex ids. Each vertex is opened for read, and
            // any vertex that is not a plain vertex, such as a fit or spline control vertex,
            // rejects the whole entity.
            foreach (ObjectId objectId in polyline)
            {
                var vertex = _transaction.GetObject(objectId, OpenMode.ForRead, false) as Vertex2d;
                if (vertex == null || vertex.VertexType != Vertex2dType.Vertex)
                    throw new InvalidOperationException("二维多段线包含拟合控制顶点，已保守拒绝；未生成多段线。");
                vertices.Add(Vertex(vertex.Position.X, vertex.Position.Y, vertex.Bulge));
            }
            // Matches ReadLightweight: the final vertex's bulge is cleared because no segment
            // follows it.
            if (vertices.Count > 0) vertices[vertices.Count - 1].Bulge = 0;
            return new CurveMergeSourceSegment(vertices, false);
        }

        private static CurveMergeSourceSegment ReadArc(Arc arc)
        {
            // Rejects arcs whose normal is not along ±Z within 1e-9, or whose ends lie at
            // different heights, since a bulge can only describe an arc lying in the XY plane.
            if (Math.Abs(Math.Abs(arc.Normal.Z) - 1) > 1e-9 ||
                Math.Abs(arc.StartPoint.Z - arc.EndPoint.Z) > 1e-9)
                throw new InvalidOperationException("仅支持位于当前 XY 平面的圆弧；未生成多段线。");

            // An arc with a -Z normal runs clockwise when seen from above, so its bulge is
            // negated. Bulge is tan(angle/4): a quarter arc of π/2 gives tan(π/8) ≈ 0.414, and a
            // half circle of π gives 1.
            double sign = arc.Normal.Z < 0 ? -1 : 1;
            double bulge = Math.Tan(arc.TotalAngle * sign / 4);
            return Segment(Vertex(arc.StartPoint.X, arc.StartPoint.Y, bulge), Vertex(arc.EndPoint.X, arc.EndPoint.Y, 0));
        }

        private static CurveMergeSourceSegment ReadSpline(Spline spline, double interval)
        {
            // Distances are measured along the spline from its start parameter. A zero, NaN or
            // infinite length returns an empty segment instead of throwing.
            double start = spline.GetDistanceAtParameter(spline.StartParam);
            double length = Math.Abs(spline.GetDistanceAtParameter(spline.EndParam) - start);
            if (double.IsNaN(length) || double.IsInfinity(length) || length <= 0)
                return new CurveMergeSourceSegment(new CurveMergeVertex[0], false);

            int count;
            string error;
            // CurveMergeSplinePrecision supplies the vertex count, and its own error text when the
            // length and interval cannot be sampled.
            if (!CurveMergeSplinePrecision.TryGetVertexCount(length, interval, out count, out error))
                throw new InvalidOperationException(error);
            var vertices = new List<CurveMergeVertex>(count);
            for (int i = 0; i < count; i++)
            {
                // Points are spread evenly and include both ends: with count 5 and length 8 they
                // sit at 0, 2, 4, 6 and 8 past start. Every bulge is 0, so the spline becomes
                // straight runs.
                double d = start + length * i / (count - 1);
                Point3d point = spline.GetPointAtDist(d);
                vertices.Add(Vertex(point.X, point.Y, 0));
            }
            return new CurveMergeSourceSegment(vertices, false);
        }

        /// <summary>
        /// Wraps the given vertices as an open segment (the false flag); lines and arcs use this.
        /// </summary>
        private static CurveMergeSourceSegment Segment(params CurveMergeVertex[] vertices)
        {
            return new CurveMergeSourceSegment(vertices, false);
        }

        private static CurveMergeVertex Vertex(double x, double y, double bulge)
        {
            return new CurveMergeVertex(new Domain.Point2D(x, y), bulge);
        }
    }
}
