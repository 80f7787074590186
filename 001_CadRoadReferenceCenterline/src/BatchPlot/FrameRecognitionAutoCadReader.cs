/*
 * Turns each drawing into frame candidates. RecognizeFile walks the block references placed
 * directly in every layout of the drawing. Describe records each one, and in deep mode its visible
 * nested references, as a snapshot in layout-space coordinates. A per-layout SnapshotContext
 * carries the drawing path, layout name, file length and last write time into every snapshot. All
 * snapshots of one file are collected first. After the database is disposed, they go together to
 * FrameRecognitionCore.Recognize, and its candidates become a succeeded file result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CadRoadReferenceCenterline.Domain;

namespace CadRoadReferenceCenterline.BatchPlot
{
    /// <summary>
    /// Opens each drawing read-only and describes every block and xref reference of its model space and layouts
    /// (nested ones too, for deep recognition) as a <see cref="FrameRecognitionSourceSnapshot"/>: the reference's
    /// outer four-line border when its definition has one, else the bounds of its visible geometry.
    /// <see cref="FrameRecognitionCore"/> decides which of them are frames.
    /// </summary>
    public sealed class FrameRecognitionAutoCadReader : IBatchPlotFrameReader
    {
        public IEnumerable<FrameRecognitionFileResult> RecognizeFiles(IList<string> drawingPaths, FrameRecognitionOptions options)
        {
            // Checked eagerly, before any drawing is opened, so a null options object fails the
            // call itself and not a single file.
            if (options == null) throw new ArgumentNullException("options");
            return FrameRecognitionBatchIsolation.RecognizeFiles(drawingPaths, path => RecognizeFile(path, options));
        }

        private static FrameRecognitionFileResult RecognizeFile(string drawingPath, FrameRecognitionOptions options)
        {
            var file = new FileInfo(drawingPath);
            var snapshots = new List<FrameRecognitionSourceSnapshot>();
            using (Database database = AutoCadReadOnlyDatabaseOpener.Open(drawingPath))
            {
                // Xrefs are resolved first so that Describe can read the entities of their
                // definitions like those of ordinary blocks.
                database.ResolveXrefs(false, false);
                using (Transaction transaction = database.TransactionManager.StartTransaction())
                {
                // The layout dictionary includes the model layout, so model space and every paper
                // space layout are walked, each under its own layout name.
                var layouts = (DBDictionary)transaction.GetObject(database.LayoutDictionaryId, OpenMode.ForRead);
                foreach (DBDictionaryEntry entry in layouts)
                {
                    var layout = (Layout)transaction.GetObject(entry.Value, OpenMode.ForRead);
                    var space = (BlockTableRecord)transaction.GetObject(layout.BlockTableRecordId, OpenMode.ForRead);
                    var context = new SnapshotContext(drawingPath, layout.LayoutName, file.Length, file.LastWriteTimeUtc, options);
                    // Only entities placed directly in the layout's space start a walk: they begin
                    // at depth 0 with the identity, because their own BlockTransform already maps
                    // into the space.
                    foreach (ObjectId id in space)
                    {
                        var reference = transaction.GetObject(id, OpenMode.ForRead) as BlockReference;
                        if (reference != null && IsVisible(transaction, reference))
                            Describe(transaction, reference, Matrix3d.Identity, 0, context, snapshots);
                    }
                }
                    // Nothing was opened for write, so committing only ends the transaction.
                    transaction.Commit();
                }
            }
            var diagnostics = new List<FrameRecognitionDiagnostic>();
            IList<FrameRecognitionCandidate> candidates = FrameRecognitionCore.Recognize(snapshots, options, diagnostics);
            return new FrameRecognitionFileResult(drawingPath, FrameRecognitionFileStatus.Succeeded, string.Empty, candidates, diagnostics);
        }

        private static void Describe(Transaction transaction, BlockReference reference, Matrix3d outer, int depth,
            SnapshotContext context, IList<FrameRecognitionSourceSnapshot> snapshots)
        {
            var definition = (BlockTableRecord)transaction.GetObject(reference.BlockTableRecord, OpenMode.ForRead);
            // Parent transform times own transform maps this definition into layout space: a block
            // at (100,0) inside a block at (0,50) puts definition point (1,1) at (101,51).
            Matrix3d transform = outer * reference.BlockTransform;
            var lines = new List<FrameRecognitionLineSegment>();
            var lineZ = new List<double>();
            var extents = new List<Point3d>();
            var nested = new List<BlockReference>();
            foreach (ObjectId id in definition)
            {
                var entity = transaction.GetObject(id, OpenMode.ForRead) as Entity;
                // Attribute definitions and entities that are hidden or on off or frozen layers
                // are left out of the bounds and the border search; hidden child references are
                // never recursed into.
                if (entity == null || entity is AttributeDefinition || !IsVisible(transaction, entity)) continue;
                Extents3d bounds;
                // Extents come from a transformed copy, so rotated or scaled geometry still gives
                // layout-aligned bounds; the copy is disposed at once.
                using (Entity copy = entity.GetTransformedCopy(transform))
                    bounds = copy.GeometricExtents;
                extents.Add(bounds.MinPoint);
                extents.Add(bounds.MaxPoint);
                var line = entity as Line;
                if (line != null)
                {
                    // Line endpoints are transformed one by one and keep the line's handle; their
                    // Z values feed the world XY plane test when a border is found.
                    Point3d start = line.StartPoint.TransformBy(transform), end = line.EndPoint.TransformBy(transform);
                    lines.Add(new FrameRecognitionLineSegment(new Point2D(start.X, start.Y), new Point2D(end.X, end.Y), line.Handle.ToString()));
                    lineZ.Add(start.Z);
                    lineZ.Add(end.Z);
                }
                var child = entity as BlockReference;
                // Children are only collected here and described after this reference's snapshot
                // is added, so a parent precedes its children in the list.
                if (child != null) nested.Add(child);
            }

            FrameRecognitionEntityKind kind = definition.IsFromExternalReference
                ? FrameRecognitionEntityKind.ExternalReference
                : FrameRecognitionEntityKind.BlockReference;
            // The reference normal is in the parent definition's coordinates, so only outer maps
            // it into the space before it is normalised for the plane test.
            Vector3d normal = reference.Normal.TransformBy(outer).GetNormal();
            FrameRecognitionBounds effective = extents.Count == 0 ? null : new FrameRecognitionBounds(
                extents.Min(p => p.X), extents.Min(p => p.Y), extents.Max(p => p.X), extents.Max(p => p.Y));
            IList<Point2D> border;
            string borderIdentity, reason;
            // The rectangle is sought only among this definition's own lines, judged against the
            // effective bounds with the two option tolerances; lines inside nested blocks take no
            // part.
            if (effective != null && FrameRecognitionBorderGeometry.TrySelectOuterFourLineRectangle(lines, effective,
                    context.Options.FrameBorderExtentsTolerance, context.Options.RectangleTolerance, out border, out borderIdentity, out reason))
            {
                var borderBounds = new FrameRecognitionBounds(border.Min(p => p.X), border.Min(p => p.Y), border.Max(p => p.X), border.Max(p => p.Y));
                snapshots.Add(new FrameRecognitionSourceSnapshot(context.DrawingPath, context.SpaceName, reference.Handle.ToString(), kind,
                    true, false, FrameRecognitionGeometryPolicy.IsOnWorldXyPlane(normal.X, normal.Y, normal.Z, lineZ), border,
                    context.FileLength, context.LastWriteTimeUtc, reference.Name, depth, false, true,
                    FrameRecognitionBorderKind.FourLineRectangle, borderIdentity,
                    FrameRecognitionBorderGeometry.CalculateOuterDeviationRatio(borderBounds, effective), true));
            }
            else
            {
                // Without a border, the snapshot falls back to the corners of the effective
                // bounds, counter-clockwise from the minimum corner, or to no corners when nothing
                // visible was found; the plane test then uses every extents Z value.
                Point2D[] corners = effective == null ? new Point2D[0] : new[]
                {
                    new Point2D(effective.MinX, effective.MinY), new Point2D(effective.MaxX, effective.MinY),
                    new Point2D(effective.MaxX, effective.MaxY), new Point2D(effective.MinX, effective.MaxY)
                };
                snapshots.Add(new FrameRecognitionSourceSnapshot(context.DrawingPath, context.SpaceName, reference.Handle.ToString(), kind,
                    false, false, FrameRecognitionGeometryPolicy.IsOnWorldXyPlane(normal.X, normal.Y, normal.Z, extents.Select(p => p.Z)), corners,
                    context.FileLength, context.LastWriteTimeUtc, reference.Name, depth, false, false,
                    FrameRecognitionBorderKind.None, string.Empty, double.NaN, effective != null));
            }

            // Recursion needs deep mode and depth below MaximumNestingDepth: with a maximum of 2,
            // references at depths 0 and 1 recurse, while depth-2 references are described but
            // their children are not.
            if (context.Options.RecognitionMode != BatchPlotRecognitionMode.Deep || depth >= context.Options.MaximumNestingDepth) return;
            foreach (BlockReference child in nested)
                Describe(transaction, child, transform, depth + 1, context, snapshots);
        }

        /// <summary>
        /// A hidden entity is not visible. An entity without a layer id is judged by its own flag
        /// alone. Otherwise its layer must be neither off nor frozen.
        /// </summary>
        private static bool IsVisible(Transaction transaction, Entity entity)
        {
            if (!entity.Visible || entity.LayerId.IsNull) return entity.Visible;
            var layer = (LayerTableRecord)transaction.GetObject(entity.LayerId, OpenMode.ForRead);
            return !layer.IsOff && !layer.IsFrozen;
        }

        private sealed class SnapshotContext
        {
            public SnapshotContext(string drawingPath, string spaceName, long fileLength, DateTime lastWriteTimeUtc, FrameRecognitionOptions options)
            {
                DrawingPath = drawingPath;
                SpaceName = spaceName;
                FileLength = fileLength;
                LastWriteTimeUtc = lastWriteTimeUtc;
                Options = options;
            }

            public string DrawingPath { get; private set; }
            public string SpaceName { get; private set; }
            public long FileLength { get; private set; }
            public DateTime LastWriteTimeUtc { get; private set; }
            public FrameRecognitionOptions Options { get; private set; }
        }
    }
}
