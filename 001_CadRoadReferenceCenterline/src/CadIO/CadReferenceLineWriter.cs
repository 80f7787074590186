/*
 * Draws the reference centreline as a straight-segment lightweight polyline in the current space,
 * on a dedicated layer that is made to exist first. All changes go through the caller's
 * transaction and persist only if the caller commits.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CadRoadReferenceCenterline.Domain;

namespace CadRoadReferenceCenterline.CadIO
{
    /// <summary>
    /// 将参考中线写成图层“参考中线”上的一条轻量多段线（LWPOLYLINE）；图层不存在时创建。
    /// </summary>
    public sealed class CadReferenceLineWriter
    {
        public const string LayerName = "参考中线";

        private readonly Database _database;
        private readonly Transaction _transaction;

        public CadReferenceLineWriter(Database database, Transaction transaction)
        {
            _database = database ?? throw new ArgumentNullException("database");
            _transaction = transaction ?? throw new ArgumentNullException("transaction");
        }

        public ObjectId Draw(IList<Point2D> points)
        {
            if (points == null || points.Count < 2) throw new ArgumentException("参考中线至少需要两个点。", "points");
            ObjectId layerId = EnsureLayer();
            var space = (BlockTableRecord)_transaction.GetObject(_database.CurrentSpaceId, OpenMode.ForWrite);
            var polyline = new Polyline(points.Count);
            for (int i = 0; i < points.Count; i++)
            {
                // Every bulge is zero, so each segment is straight and the polyline stays open.
                polyline.AddVertexAt(i, new Point2d(points[i].X, points[i].Y), 0, 0, 0);
            }
            polyline.LayerId = layerId;
            space.AppendEntity(polyline);
            _transaction.AddNewlyCreatedDBObject(polyline, true);
            return polyline.ObjectId;
        }

        /// <summary>
        /// Returns the existing layer's id by name, or adds a new layer with default properties;
        /// the table is opened for write only when a layer must be added.
        /// </summary>
        private ObjectId EnsureLayer()
        {
            var layers = (LayerTable)_transaction.GetObject(_database.LayerTableId, OpenMode.ForRead);
            if (layers.Has(LayerName)) return layers[LayerName];
            // Upgrading the table opened for read to write is required before Add.
            layers.UpgradeOpen();
            var layer = new LayerTableRecord { Name = LayerName };
            ObjectId id = layers.Add(layer);
            _transaction.AddNewlyCreatedDBObject(layer, true);
            return id;
        }
    }
}
