/*
 * Writes merged vertices as one open lightweight polyline in the current space and on the current
 * layer, inside the caller's transaction; it persists only if the caller commits.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CadRoadReferenceCenterline.Algorithms;

namespace CadRoadReferenceCenterline.CadIO
{
    /// <summary>
    /// 将合并后的顶点（含凸度）写成当前空间、当前图层上的一条轻量多段线（LWPOLYLINE）。
    /// </summary>
    public sealed class CadPolylineWriter
    {
        private readonly Database _database;
        private readonly Transaction _transaction;

        public CadPolylineWriter(Database database, Transaction transaction)
        {
            _database = database ?? throw new ArgumentNullException("database");
            _transaction = transaction ?? throw new ArgumentNullException("transaction");
        }

        public ObjectId Draw(IList<CurveMergeVertex> vertices)
        {
            // At least two vertices are needed to form one segment.
            if (vertices == null || vertices.Count < 2) throw new ArgumentException("多段线顶点数量不足。", "vertices");
            var space = (BlockTableRecord)_transaction.GetObject(_database.CurrentSpaceId, OpenMode.ForWrite);
            var polyline = new Polyline(vertices.Count);
            for (int i = 0; i < vertices.Count; i++)
            {
                CurveMergeVertex vertex = vertices[i];
                // A bulge belongs to the segment leaving its vertex, so the last vertex gets zero:
                // the polyline is open and no segment follows it.
                polyline.AddVertexAt(i, new Point2d(vertex.Point.X, vertex.Point.Y), i < vertices.Count - 1 ? vertex.Bulge : 0, 0, 0);
            }
            polyline.LayerId = _database.Clayer;
            space.AppendEntity(polyline);
            // Registering the entity with the transaction lets it commit or roll back with the
            // caller's other changes.
            _transaction.AddNewlyCreatedDBObject(polyline, true);
            return polyline.ObjectId;
        }
    }
}
