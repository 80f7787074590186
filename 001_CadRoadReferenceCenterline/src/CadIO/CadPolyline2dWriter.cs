/*
 * Writes a point list to the current space as a simple Polyline2d on the current layer, at
 * elevation 0 and with straight segments only.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CadRoadReferenceCenterline.Domain;

namespace CadRoadReferenceCenterline.CadIO
{
    public sealed class CadPolyline2dWriter
    {
        private readonly Database _database;
        private readonly Transaction _transaction;

        public CadPolyline2dWriter(Database database, Transaction transaction)
        {
            _database = database ?? throw new ArgumentNullException("database");
            _transaction = transaction ?? throw new ArgumentNullException("transaction");
        }

        public ObjectId Draw(IList<Point2D> points, bool closed)
        {
            // An open polyline needs at least two points and a closed one at least three.
            if (points == null || points.Count < (closed ? 3 : 2)) throw new ArgumentException("二维多段线顶点数量不足。", "points");
            var space = (BlockTableRecord)_transaction.GetObject(_database.CurrentSpaceId, OpenMode.ForWrite);
            var polyline = new Polyline2d { PolyType = Poly2dType.SimplePoly, Elevation = 0, Closed = closed };
            polyline.LayerId = _database.Clayer;
            // The polyline is added to the space and the transaction before any vertex, because
            // AppendVertex works on a polyline that is already in the database.
            space.AppendEntity(polyline);
            _transaction.AddNewlyCreatedDBObject(polyline, true);
            // For closed input that repeats its first point at the end, the repeat is dropped
            // because Closed already draws the closing segment. Four points forming a triangle
            // therefore give three vertices, and the count is checked again.
            int end = closed && points[0] == points[points.Count - 1] ? points.Count - 1 : points.Count;
            if (closed && end < 3) throw new ArgumentException("闭合二维多段线至少需要 3 个不同位置的顶点。", "points");
            for (int i = 0; i < end; i++)
            {
                Point2D point = points[i];
                // Each vertex has zero bulge, zero start and end width and zero tangent.
                var vertex = new Vertex2d(new Point3d(point.X, point.Y, 0), 0, 0, 0, 0);
                polyline.AppendVertex(vertex);
                _transaction.AddNewlyCreatedDBObject(vertex, true);
            }
            return polyline.ObjectId;
        }
    }
}
