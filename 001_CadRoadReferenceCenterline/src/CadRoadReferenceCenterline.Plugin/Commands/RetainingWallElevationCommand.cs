using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using CadRoadReferenceCenterline.Algorithms;
using CadRoadReferenceCenterline.CoreSettings;
using CadRoadReferenceCenterline.Domain;
using CadRoadReferenceCenterline.Plugin;
using CadRoadReferenceCenterline.RetainingWall;
using CadRoadReferenceCenterline.Terrain;

using AcDb = Autodesk.AutoCAD.DatabaseServices;
using AcGeo = Autodesk.AutoCAD.Geometry;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace CadRoadReferenceCenterline.Commands
{
    /// <summary>
    /// Every member is static apart from the nested adapter. The document, transaction, plan and
    /// origin are passed explicitly; the only retained state is the alignment id held by the
    /// adapter.
    /// </summary>
    public sealed class RetainingWallElevationCommand
    {
        /// <summary>
        /// The dedicated annotation style is created as a clone of Standard. It is overwritten from
        /// Standard every time it is looked up, so edits made to it in the drawing do not survive
        /// the next lookup.
        /// </summary>
        private const string WallAnnotationTextStyleName = "CADINTEGRATION_WALL_SIMSUN_075";
        /// <summary>
        /// This layer receives all texts, dimensions and quantity-table rules. It is created with
        /// default properties when missing, and drawing fails if it exists but is locked or erased.
        /// </summary>
        private const string WallAnnotationLayerName = "CADINTEGRATION_WALL_TEXT";
        /// <summary>
        /// Source style for the dedicated clone; if it is absent or erased, every text or dimension
        /// creation throws.
        /// </summary>
        private const string StandardTextStyleName = "Standard";
        /// <summary>
        /// Applied both as the cloned style's XScale and as each DBText's WidthFactor, so the style
        /// and the entity carry the same narrowing.
        /// </summary>
        private const double WallAnnotationWidthFactor = 0.75;

        /// <summary>
        /// Command entry. Loads settings, derives the unit factor, shows the dialog with a
        /// recognition adapter, builds the plan from the dialog input, then asks for an insertion
        /// point and draws. Cancelling the dialog or the point prompt returns silently. Exceptions
        /// from planning or drawing are caught below and printed; because drawing commits only at
        /// the very end of one transaction, a failure leaves no partial geometry.
        /// </summary>
        [CommandMethod("RDWALLELEVATION")]
        public void DrawElevation()
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            // With no active document there is no editor to report to, so the command exits
            // without a message.
            if (document == null) return;
            var editor = document.Editor;
            try
            {
                var settingsStore = new SettingsStore(SettingsStore.GetDefaultPath());
                var settings = settingsStore.Load();
                // Computed once and shared with the adapter for every pick and terrain read, so
                // all recognised coordinates are in metres. For example, a millimetre drawing
                // yields 1000, and a 5000-unit segment becomes 5 m.
                double drawingUnitsPerMetre = DrawingUnitsPerMetre(document.Database);
                // The dialog calls this adapter to run interactive alignment and terrain picks
                // while it stays open; the adapter keeps the recognised alignment id between those
                // calls.
                var owner = new RecognitionAdapter(document, editor, drawingUnitsPerMetre);
                RetainingWallElevationInputModel input;
                RetainingWallElevationPlan plan;
                // Stays null unless a quantity table was requested; both DrawPlan and the final
                // message test for null.
                RetainingWallAverageSectionQuantityResult quantities = null;
                // The dialog receives an identity string for this exact open database object; see
                // DrawingSessionIdentity for how it is composed.
                using (var dialog = new RetainingWallElevationDialog(
                    settings, owner, DrawingSessionIdentity(document.Database)))
                {
                    // Blocks until the dialog closes. Picks made meanwhile run inside the lease
                    // opened by StartEditorUserInteraction.
                    Application.ShowModalDialog(dialog);
                    // Any result other than OK, including closing the window, ends the command
                    // without a message.
                    if (dialog.DialogResult != DialogResult.OK) return;
                    input = dialog.Input;
                    var planner = new RetainingWallElevationPlanBuilder();
                    // Only the Balanced type reads the Balanced settings rows; every other wall
                    // type reads the Gravity rows.
                    string profileName = input.WallType == RetainingWallType.Balanced ? "Balanced" : "Gravity";
                    // An ArgumentOutOfRangeException raised here or later is reported by the first
                    // catch below, which uses the wording that wall height is outside the standard
                    // section table.
                    plan = planner.Build(input.WallType, input.CreatePointInputs(), settings.GetWallRows(profileName), CreatePlanSettings(input));
                    // CreatePlanSettings fills drain settings only when holes are on.
                    // WithoutDrainHoles then rebuilds the plan with an empty hole list, so
                    // DrawElevation draws no hole circles.
                    if (!input.DrawDrainHoles) plan = WithoutDrainHoles(plan);
                    // Areas are computed from the plan's sections while the dialog is still in
                    // scope, before any insertion point is requested.
                    if (input.OutputQuantityTable) quantities = BuildQuantityTable(plan);
                }
                // Ground is used only when the dialog asked for it; otherwise groundPlan stays
                // null and every ground drawing step is skipped.
                RetainingWallAlignmentTerrainPlan groundPlan = input.IncludeGroundLines ? input.GroundPlan : null;
                // Mirroring depends on ground inclusion: without ground lines, sections keep their
                // original orientation even if the input would mirror them.
                bool mirrorSections = input.IncludeGroundLines && input.ShouldMirrorSections;
                // Requested ground with no recognised plan is raised as an error rather than drawn
                // silently without ground; the generic catch prints it.
                if (input.IncludeGroundLines && groundPlan == null)
                    throw new InvalidOperationException("已勾选地面线，但定位线识别结果不可用。");
                // Asked only after the dialog closes, so placement happens once all inputs have
                // been accepted.
                var insertion = editor.GetPoint("\n请选择挡土墙立面插入点: ");
                if (insertion.Status != PromptStatus.OK) return;
                // GetPoint returns UCS coordinates. Transforming by the current UCS matrix gives
                // the WCS point that every drawing offset is added to.
                DrawPlan(document, plan, quantities, groundPlan, mirrorSections, insertion.Value.TransformBy(editor.CurrentUserCoordinateSystem));
                // plan.Sections[0] supplies the safety disclaimer, so this line relies on the
                // planner returning at least one section.
                editor.WriteMessage(
                    "\n挡土墙立面及对应断面已绘制。" +
                    (quantities == null ? string.Empty : " 工程量表已按平均断面法输出。") +
                    (groundPlan == null ? string.Empty : " 地面状态：" + GroundStatusText(groundPlan.Availability) + "。 " + input.GetRetainedSideStatusText() + "。") +
                    plan.Sections[0].Section.SafetyDisclaimer);
                // Per-section ground status lines follow the summary message.
                if (groundPlan != null) WriteGroundDiagnostics(editor, groundPlan);
            }
            catch (ArgumentOutOfRangeException exception)
            {
                // Must come before the general catch because ArgumentOutOfRangeException derives
                // from System.Exception. Every out-of-range failure gets the wall-height wording
                // followed by the exception text.
                editor.WriteMessage("\n挡土墙立面未绘制：墙高超出当前标准断面表范围，不允许外推。" + exception.Message);
            }
            catch (System.Exception exception)
            {
                // Nothing was committed: DrawPlan commits as its last step, and disposing an
                // uncommitted transaction aborts it.
                editor.WriteMessage("\n挡土墙立面绘制失败，未提交任何图形：" + exception.Message);
            }
        }

        /// <summary>
        /// Accepts only lightweight, 2D and 3D polylines. The true flag makes each class an exact
        /// match, so derived entity types are refused with the reject message.
        /// </summary>
        private static PromptEntityResult PromptForAlignment(Editor editor)
        {
            var options = new PromptEntityOptions("\n请选择挡墙内墙顶定位多段线: ");
            options.SetRejectMessage("\n定位线必须是二维、轻量或三维多段线。");
            options.AddAllowedClass(typeof(Polyline), true);
            options.AddAllowedClass(typeof(Polyline2d), true);
            options.AddAllowedClass(typeof(Polyline3d), true);
            return editor.GetEntity(options);
        }

        /// <summary>
        /// Repeats the pick until the side selector accepts it or the user cancels, which returns
        /// null. Picked WCS coordinates are divided by the unit factor to match the metre-based
        /// samples. An ArgumentException from the selector, such as an ambiguous side, prints its
        /// reason and asks again.
        /// </summary>
        private static RetainingWallSideSelection PromptForRetainedSide(
            Editor editor,
            IList<RetainingWallAlignmentSample> alignment,
            double drawingUnitsPerMetre)
        {
            while (true)
            {
                var result = editor.GetPoint("\n请在定位线任意一侧点取挡土侧: ");
                if (result.Status != PromptStatus.OK) return null;
                var picked = result.Value.TransformBy(editor.CurrentUserCoordinateSystem);
                try
                {
                    return RetainingWallAlignmentSideSelector.Select(
                        alignment,
                        picked.X / drawingUnitsPerMetre,
                        picked.Y / drawingUnitsPerMetre);
                }
                catch (ArgumentException exception)
                {
                    editor.WriteMessage("\n挡土侧不明确，请在线一侧重新点取。" + exception.Message);
                }
            }
        }

        /// <summary>
        /// Builds command-line text naming the retained side and whether the recognition mirrors
        /// the sections.
        /// </summary>
        private static string RetainedSideStatusText(RetainingWallAlignmentRecognition recognition)
        {
            string side = recognition.RetainedSide == RetainingWallRetainedSide.Left ? "左侧" : "右侧";
            return "挡土侧：定位线" + side + (recognition.MirrorSection ? "（断面已镜像）" : "（断面保持原向）");
        }

        /// <summary>
        /// Reads a 2D or lightweight polyline (3D goes to CapturePolyline3d) and returns samples in
        /// directed chainage, in metres. The start pick is projected onto the curve in plan to get
        /// its chainage and offset, and the start selector decides whether to run the curve
        /// backwards. Vertex distances are then re-expressed in that direction. Samples are taken
        /// at every whole metre plus every vertex, each mapped back to the source chainage to look
        /// up its point.
        /// </summary>
        private static AlignmentCapture CaptureAlignment(
            Database database,
            ObjectId alignmentId,
            Point3d pickedStartPoint,
            double drawingUnitsPerMetre)
        {
            // Read-only transaction that is never committed; disposing it ends the read.
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var entity = transaction.GetObject(alignmentId, OpenMode.ForRead) as Entity;
                if (entity == null) throw new ArgumentException("无法读取挡墙内墙顶定位多段线。");
                var polyline3d = entity as Polyline3d;
                if (polyline3d != null) return CapturePolyline3d(transaction, polyline3d, pickedStartPoint, drawingUnitsPerMetre);
                var curve = entity as Curve;
                // Any other Curve, such as a line or arc, is rejected even though the curve API
                // could measure it.
                if (curve == null || (!(entity is Polyline) && !(entity is Polyline2d)))
                    throw new ArgumentException("定位实体不是受支持的多段线。");
                var lightweight = entity as Polyline;
                var polyline2d = entity as Polyline2d;
                // Closedness is passed to the start selector; a Polyline2d counts as closed only
                // when its own flag is set.
                bool closed = lightweight != null ? lightweight.Closed : polyline2d != null && polyline2d.Closed;
                // The distance at EndParam includes the closing segment of a closed polyline, so
                // chainage covers the whole loop.
                double drawingLength = curve.GetDistanceAtParameter(curve.EndParam);
                double fullLength = drawingLength / drawingUnitsPerMetre;
                EnsureAlignmentLength(fullLength);
                // Projecting along the Z axis with extend false finds the closest point in plan on
                // the curve itself, not on an extension of it.
                var projected = curve.GetClosestPointTo(pickedStartPoint, Vector3d.ZAxis, false);
                double pickDx = projected.X - pickedStartPoint.X;
                double pickDy = projected.Y - pickedStartPoint.Y;
                // Planar distance from the pick to the line, in metres; together with the
                // chainage, it tells the start selector how far the pick was from the line.
                double pickOffset = Math.Sqrt(pickDx * pickDx + pickDy * pickDy) / drawingUnitsPerMetre;
                double pickedChainage = curve.GetDistAtPoint(projected) / drawingUnitsPerMetre;
                // When this returns true, directed chainage 0 is the source end. For example, with
                // a length of 20 m, directed 5 m reads the source point at 15 m.
                bool reverse = RetainingWallAlignmentStartSelector.ShouldReverse(fullLength, pickedChainage, pickOffset, closed);
                // Vertex distances come back in drawing units and are converted to metres in place
                // before any chainage arithmetic.
                var vertexChainages = CurveVertexDistances(transaction, entity, curve);
                for (int i = 0; i < vertexChainages.Count; ++i) vertexChainages[i] /= drawingUnitsPerMetre;
                // The directed vertex chainages go into the result as control chainages.
                // BuildAlignmentStations re-derives the same values from the source list, and
                // deduplication keeps one of each.
                var directedVertexChainages = DirectionChainages(fullLength, vertexChainages, reverse);
                var expandedStations = BuildAlignmentStations(
                    fullLength, fullLength, directedVertexChainages, vertexChainages, reverse);
                var samples = new List<RetainingWallAlignmentSample>();
                for (int i = 0; i < expandedStations.Count; i++)
                {
                    // Stations are directed, but the curve is always measured from its own start,
                    // so reversed stations are mirrored back before GetPointAtDist.
                    double sourceChainage = reverse ? fullLength - expandedStations[i] : expandedStations[i];
                    var point = curve.GetPointAtDist(sourceChainage * drawingUnitsPerMetre);
                    samples.Add(new RetainingWallAlignmentSample(
                        expandedStations[i], point.X / drawingUnitsPerMetre, point.Y / drawingUnitsPerMetre));
                }
                // Read-only wrappers stop the recognition result from changing the captured lists
                // through these references.
                return new AlignmentCapture(samples.AsReadOnly(), directedVertexChainages.AsReadOnly());
            }
        }

        /// <summary>
        /// 3D counterpart that measures chainage only in plan: Z is ignored for lengths and
        /// projection, so a sloping segment contributes its horizontal length. Vertices are walked
        /// in stored order. Zero-length planar segments are rejected, and the remaining steps
        /// follow CaptureAlignment, using this class's own projection and interpolation in place of
        /// the curve API.
        /// </summary>
        private static AlignmentCapture CapturePolyline3d(
            Transaction transaction,
            Polyline3d polyline,
            Point3d pickedStartPoint,
            double drawingUnitsPerMetre)
        {
            var vertices = new List<Point3d>();
            // Items that do not open as PolylineVertex3d are skipped rather than failing the
            // capture.
            foreach (ObjectId id in polyline)
            {
                var vertex = transaction.GetObject(id, OpenMode.ForRead) as PolylineVertex3d;
                if (vertex != null) vertices.Add(vertex.Position);
            }
            if (vertices.Count < 2) throw new ArgumentException("三维定位多段线至少需要两个顶点。");
            var cumulative = new List<double> { 0d };
            for (int i = 1; i < vertices.Count; i++)
            {
                double dx = vertices[i].X - vertices[i - 1].X;
                double dy = vertices[i].Y - vertices[i - 1].Y;
                double length = Math.Sqrt(dx * dx + dy * dy) / drawingUnitsPerMetre;
                // A planar step at or below 1e-8 m, such as two vertices stacked vertically, is
                // rejected. This keeps cumulative strictly increasing, which InterpolatePolyline3d
                // divides by.
                if (double.IsNaN(length) || double.IsInfinity(length) || length <= 0.00000001d)
                    throw new ArgumentException("三维定位多段线包含平面零长段。");
                // Example: plan lengths 3 and 4 give cumulative {0, 3, 7} and a full length of 7
                // m.
                cumulative.Add(cumulative[cumulative.Count - 1] + length);
            }
            double fullLength = cumulative[cumulative.Count - 1];
            EnsureAlignmentLength(fullLength);
            double pickedChainage;
            double pickOffset;
            ProjectPointToPolyline3d(vertices, cumulative, pickedStartPoint, drawingUnitsPerMetre, out pickedChainage, out pickOffset);
            bool reverse = RetainingWallAlignmentStartSelector.ShouldReverse(fullLength, pickedChainage, pickOffset, polyline.Closed);
            // cumulative is already in metres, unlike the 2D path, so no conversion step precedes
            // this.
            var directedVertexChainages = DirectionChainages(fullLength, cumulative, reverse);
            var stations = BuildAlignmentStations(fullLength, fullLength, directedVertexChainages, cumulative, reverse);
            var samples = new List<RetainingWallAlignmentSample>();
            for (int i = 0; i < stations.Count; i++)
            {
                double sourceChainage = reverse ? fullLength - stations[i] : stations[i];
                // The interpolated point is still in drawing units; only X and Y are divided into
                // metres for the sample.
                var point = InterpolatePolyline3d(vertices, cumulative, sourceChainage);
                samples.Add(new RetainingWallAlignmentSample(stations[i], point.X / drawingUnitsPerMetre, point.Y / drawingUnitsPerMetre));
            }
            return new AlignmentCapture(samples.AsReadOnly(), directedVertexChainages.AsReadOnly());
        }

        /// <summary>
        /// Produces sorted, de-duplicated vertex chainages in the chosen direction, always
        /// including 0 and the full length. Values more than 1e-8 outside [0, fullLength] are
        /// dropped, and the rest are clamped. Example: length 10, reversed, vertices {0, 4, 10}
        /// become directed {10, 6, 0}; with the endpoints added, the result is {0, 6, 10}.
        /// </summary>
        private static List<double> DirectionChainages(
            double fullLength,
            IList<double> sourceVertexDistances,
            bool reverse)
        {
            var raw = new List<double> { 0d, fullLength };
            for (int i = 0; i < sourceVertexDistances.Count; i++)
            {
                double directed = reverse ? fullLength - sourceVertexDistances[i] : sourceVertexDistances[i];
                if (directed >= -0.00000001d && directed <= fullLength + 0.00000001d)
                    raw.Add(Math.Max(0d, Math.Min(fullLength, directed)));
            }
            raw.Sort();
            var unique = new List<double>();
            for (int i = 0; i < raw.Count; i++)
            {
                // Runs after sorting, so each cluster of values within 1e-8 of the last kept value
                // keeps only its first member.
                if (unique.Count == 0 || raw[i] - unique[unique.Count - 1] > 0.00000001d)
                    unique.Add(raw[i]);
            }
            return unique;
        }

        /// <summary>
        /// Returns the point at a planar distance along the vertex chain; distances within 1e-8 of
        /// either end snap to that end vertex. The loop uses the first segment whose end chainage
        /// reaches the distance. Example: cumulative {0, 3, 7} and distance 5 pass segment 1 and
        /// use segment 2 with ratio (5 - 3) / 4 = 0.5. Z is interpolated too, though callers read
        /// only X and Y.
        /// </summary>
        private static AcGeo.Point3d InterpolatePolyline3d(
            IList<AcGeo.Point3d> vertices,
            IList<double> cumulative,
            double distance)
        {
            if (distance <= 0.00000001d) return vertices[0];
            if (distance >= cumulative[cumulative.Count - 1] - 0.00000001d) return vertices[vertices.Count - 1];
            for (int i = 1; i < cumulative.Count; i++)
            {
                if (distance <= cumulative[i] + 0.00000001d)
                {
                    // segment is nonzero here because CapturePolyline3d rejects zero-length planar
                    // steps before building cumulative.
                    double segment = cumulative[i] - cumulative[i - 1];
                    double ratio = (distance - cumulative[i - 1]) / segment;
                    return new AcGeo.Point3d(
                        vertices[i - 1].X + (vertices[i].X - vertices[i - 1].X) * ratio,
                        vertices[i - 1].Y + (vertices[i].Y - vertices[i - 1].Y) * ratio,
                        vertices[i - 1].Z + (vertices[i].Z - vertices[i - 1].Z) * ratio);
                }
            }
            // Reached only if rounding lets no segment end match; falls back to the last vertex.
            return vertices[vertices.Count - 1];
        }

        /// <summary>
        /// Finds the planar closest point over all segments, returning its chainage in metres and
        /// its distance from the pick. Each segment's projection ratio is clamped to [0, 1], so a
        /// pick beyond an end projects onto that endpoint. Example: segment (0,0)-(10,0), pick
        /// (4,3), one unit per metre gives ratio 0.4, offset 3 and chainage 4. The strict
        /// comparison means ties keep the earlier segment.
        /// </summary>
        private static void ProjectPointToPolyline3d(
            IList<AcGeo.Point3d> vertices,
            IList<double> cumulative,
            Point3d pickedPoint,
            double drawingUnitsPerMetre,
            out double pickedChainage,
            out double pickOffset)
        {
            // Any finite candidate replaces these seeds. NaN remaining afterwards means every
            // segment was skipped as degenerate.
            pickedChainage = double.NaN;
            pickOffset = double.PositiveInfinity;
            for (int i = 1; i < vertices.Count; i++)
            {
                AcGeo.Point3d a = vertices[i - 1];
                AcGeo.Point3d b = vertices[i];
                double dx = b.X - a.X;
                double dy = b.Y - a.Y;
                double lengthSquared = dx * dx + dy * dy;
                if (lengthSquared <= 0.0000000000000001d) continue;
                // ratio is unitless and computed in drawing units, so only the distance needs
                // dividing by the unit factor.
                double ratio = ((pickedPoint.X - a.X) * dx + (pickedPoint.Y - a.Y) * dy) / lengthSquared;
                ratio = Math.Max(0d, Math.Min(1d, ratio));
                double x = a.X + dx * ratio;
                double y = a.Y + dy * ratio;
                double ex = pickedPoint.X - x;
                double ey = pickedPoint.Y - y;
                double distance = Math.Sqrt(ex * ex + ey * ey) / drawingUnitsPerMetre;
                if (distance < pickOffset)
                {
                    pickOffset = distance;
                    pickedChainage = cumulative[i - 1] + (cumulative[i] - cumulative[i - 1]) * ratio;
                }
            }
            if (double.IsNaN(pickedChainage)) throw new ArgumentException("三维定位多段线无法建立有效的平面投影。");
        }

        /// <summary>
        /// Lists each vertex's distance along the curve in drawing units, in vertex order.
        /// Lightweight polylines read their vertex points directly. A Polyline2d must contain only
        /// standard vertices, since fit or spline control vertices do not lie at fixed distances on
        /// the curve. Any other entity yields an empty list.
        /// </summary>
        private static List<double> CurveVertexDistances(
            Transaction transaction,
            Entity entity,
            Curve curve)
        {
            var distances = new List<double>();
            var light = entity as Polyline;
            if (light != null)
            {
                for (int i = 0; i < light.NumberOfVertices; i++)
                    distances.Add(curve.GetDistAtPoint(light.GetPoint3dAt(i)));
                return distances;
            }
            var polyline2d = entity as Polyline2d;
            if (polyline2d != null)
            {
                foreach (ObjectId id in polyline2d)
                {
                    var vertex = transaction.GetObject(id, OpenMode.ForRead) as Vertex2d;
                    // A vertex that does not open as Vertex2d is refused the same way as a fit or
                    // control vertex.
                    if (vertex == null || vertex.VertexType != Vertex2dType.StandardVertex)
                        throw new ArgumentException("二维多段线包含拟合控制顶点，无法建立确定性定位里程。");
                    distances.Add(curve.GetDistAtPoint(vertex.Position));
                }
            }
            return distances;
        }

        /// <summary>
        /// Merges whole-metre stations, control chainages and directed vertex chainages into one
        /// sorted list, removing near-duplicates within 1e-8. Example: wallLength 3.5 with a vertex
        /// at 2.25 yields {0, 1, 2, 2.25, 3, 3.5}. Vertex chainages more than epsilon outside [0,
        /// wallLength] are dropped, and the rest are clamped.
        /// </summary>
        private static List<double> BuildAlignmentStations(
            double fullLength,
            double wallLength,
            IList<double> controlChainages,
            IList<double> sourceVertexDistances,
            bool reverse)
        {
            const double epsilon = 0.00000001d;
            var raw = new List<double> { 0d, wallLength };
            // Whole metres start at 1 and stop before wallLength; a station within epsilon of the
            // end is left to the explicit wallLength entry.
            for (double station = 1d; station < wallLength - epsilon; station += 1d) raw.Add(station);
            for (int i = 0; i < controlChainages.Count; i++) raw.Add(controlChainages[i]);
            for (int i = 0; i < sourceVertexDistances.Count; i++)
            {
                double directedChainage = reverse
                    ? fullLength - sourceVertexDistances[i]
                    : sourceVertexDistances[i];
                if (directedChainage >= -epsilon && directedChainage <= wallLength + epsilon)
                    raw.Add(Math.Max(0d, Math.Min(wallLength, directedChainage)));
            }
            raw.Sort();
            var unique = new List<double>();
            for (int i = 0; i < raw.Count; i++)
            {
                if (unique.Count == 0 || raw[i] - unique[unique.Count - 1] > epsilon)
                    unique.Add(raw[i]);
            }
            return unique;
        }

        /// <summary>
        /// Rejects NaN, infinite or effectively zero lengths, so later divisions and station loops
        /// have a real extent.
        /// </summary>
        private static void EnsureAlignmentLength(double fullLength)
        {
            if (double.IsNaN(fullLength) || double.IsInfinity(fullLength) || fullLength <= 0.00000001d)
                throw new ArgumentException("挡墙内墙顶定位多段线为退化线。");
        }

        /// <summary>
        /// Prompts for terrain entities, converts them to metre-based points and polylines inside a
        /// read-only transaction, and builds a triangulated surface. Returns null when the
        /// selection is cancelled or empty, and skips the recognised alignment if it is selected
        /// too. It counts lightweight and 2D polylines whose samples all have zero elevation,
        /// leaving the caller to ask what that means. Throws when nothing usable was found; surface
        /// validation errors propagate to ReadTerrain.
        /// </summary>
        private static TerrainCapture PromptAndBuildTerrain(
            Editor editor,
            Database database,
            double drawingUnitsPerMetre,
            ObjectId excludedAlignmentId)
        {
            var options = new PromptSelectionOptions
            {
                MessageForAdding = "\n请选择带真实高程的等高线、二维或三维多段线、点及带数值高程属性的块，回车结束: "
            };
            // The DXF names limit picking to points, lightweight polylines, old-style 2D and 3D
            // polylines (both POLYLINE) and block references.
            var filter = new SelectionFilter(new[]
            {
                new TypedValue((int)DxfCode.Start, "POINT,LWPOLYLINE,POLYLINE,INSERT")
            });
            var result = editor.GetSelection(options, filter);
            if (result.Status != PromptStatus.OK || result.Value == null || result.Value.Count == 0)
                return null;

            var points = new List<TerrainPoint3D>();
            var polylines = new List<TerrainPolylineSnapshot>();
            int zeroElevation2dPolylineCount = 0;
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var selectedIds = result.Value.GetObjectIds();
                for (int i = 0; i < selectedIds.Length; ++i)
                {
                    // Skipping the recognised alignment keeps the wall's own line out of the
                    // ground data.
                    if (!excludedAlignmentId.IsNull && selectedIds[i] == excludedAlignmentId) continue;
                    var entity = transaction.GetObject(selectedIds[i], OpenMode.ForRead) as Entity;
                    var point = entity as DBPoint;
                    if (point != null)
                    {
                        points.Add(ToTerrainPoint(point.Position, drawingUnitsPerMetre));
                        continue;
                    }
                    var attributedBlock = entity as BlockReference;
                    TerrainPoint3D attributedPoint;
                    // Blocks without a height attribute return false here. They then reach
                    // TerrainVertices, which returns null for them, so they are ignored without a
                    // message.
                    if (TryGetAttributedTerrainPoint(transaction, attributedBlock, drawingUnitsPerMetre, out attributedPoint))
                    {
                        points.Add(attributedPoint);
                        continue;
                    }
                    var vertices = TerrainVertices(transaction, entity, drawingUnitsPerMetre);
                    if (vertices != null)
                    {
                        // Only 2D and lightweight polylines are counted, since an all-zero result
                        // there may be real or unentered elevation. 3D polylines at zero Z are
                        // used as they are.
                        if ((entity is Polyline || entity is Polyline2d) &&
                            RetainingWallTerrainSourceAudit.HasOnlyZeroElevations(vertices))
                            zeroElevation2dPolylineCount++;
                        polylines.Add(new TerrainPolylineSnapshot(vertices));
                    }
                }
            }
            // A selection holding only unsupported or attribute-less items arrives here empty and
            // is rejected as invalid input.
            if (points.Count == 0 && polylines.Count == 0)
                throw new ArgumentException("所选对象中没有可用的高程点或地形折线。");
            return new TerrainCapture(
                TerrainSurfaceBuilder.Build(new TerrainSurfaceInput(points, polylines)),
                zeroElevation2dPolylineCount);
        }

        /// <summary>
        /// Turns a block reference carrying a tag named height (any case) into a terrain point at
        /// its insertion XY. Returns false for non-blocks and for blocks with no such tag, and
        /// throws when the tag appears twice or its value is not a finite number. The attribute
        /// value is taken as metres as written, while X and Y are divided by the unit factor;
        /// ToTerrainPoint, by contrast, divides Z as well.
        /// </summary>
        private static bool TryGetAttributedTerrainPoint(
            Transaction transaction,
            BlockReference blockReference,
            double drawingUnitsPerMetre,
            out TerrainPoint3D point)
        {
            point = default(TerrainPoint3D);
            if (blockReference == null) return false;

            bool hasHeightAttribute = false;
            double heightAttribute = 0d;
            foreach (ObjectId attributeId in blockReference.AttributeCollection)
            {
                var attribute = transaction.GetObject(attributeId, OpenMode.ForRead) as AttributeReference;
                if (attribute == null || !string.Equals(attribute.Tag, "height", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (hasHeightAttribute) throw new ArgumentException("所选高程点块包含多个高程属性，无法安全确定唯一标高。");
                if (!TryParseFiniteElevation(attribute.TextString, out heightAttribute))
                    throw new ArgumentException("所选高程点块的高程属性不是有效有限数值。");
                hasHeightAttribute = true;
            }

            if (!hasHeightAttribute) return false;
            var insertion = blockReference.Position;
            point = new TerrainPoint3D(
                insertion.X / drawingUnitsPerMetre,
                insertion.Y / drawingUnitsPerMetre,
                heightAttribute);
            return true;
        }

        /// <summary>
        /// Trims the text, treating null as empty, which fails to parse. It tries the current
        /// culture first and then the invariant culture, so both a local decimal separator and a
        /// dot are accepted. NaN and infinity are refused afterwards.
        /// </summary>
        private static bool TryParseFiniteElevation(string text, out double elevation)
        {
            string trimmed = (text ?? string.Empty).Trim();
            return (double.TryParse(trimmed, NumberStyles.Float, CultureInfo.CurrentCulture, out elevation) ||
                    double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out elevation)) &&
                   !double.IsNaN(elevation) && !double.IsInfinity(elevation);
        }

        /// <summary>
        /// Returns metre-based vertices for lightweight and 2D polylines by sampling along the
        /// curve, and for 3D polylines from their stored vertices. Any other entity returns null so
        /// the caller can skip it.
        /// </summary>
        private static IList<TerrainPoint3D> TerrainVertices(Transaction transaction, Entity entity, double drawingUnitsPerMetre)
        {
            var vertices = new List<TerrainPoint3D>();
            var polyline = entity as Polyline;
            if (polyline != null) return TerrainCurveVertices(transaction, polyline, drawingUnitsPerMetre);
            var polyline2d = entity as Polyline2d;
            if (polyline2d != null) return TerrainCurveVertices(transaction, polyline2d, drawingUnitsPerMetre);
            var polyline3d = entity as Polyline3d;
            if (polyline3d != null)
            {
                foreach (ObjectId vertexId in polyline3d)
                {
                    var vertex = transaction.GetObject(vertexId, OpenMode.ForRead) as PolylineVertex3d;
                    if (vertex != null) vertices.Add(ToTerrainPoint(vertex.Position, drawingUnitsPerMetre));
                }
                // A closed 3D polyline gets its first vertex appended so the snapshot includes the
                // closing edge; the curve-sampled types cover closure through their full length.
                if (polyline3d.Closed && vertices.Count > 1) vertices.Add(vertices[0]);
                return vertices;
            }
            return null;
        }

        /// <summary>
        /// Samples the curve at every vertex, at both ends and at every metre (stepping by the unit
        /// factor in drawing units), sorted and with near-duplicates dropped. Example: a 2500-unit
        /// curve in a millimetre drawing with vertices at its ends is sampled at 0, 1000, 2000 and
        /// 2500. Each point keeps its elevation on the curve, converted to metres.
        /// </summary>
        private static IList<TerrainPoint3D> TerrainCurveVertices(
            Transaction transaction,
            Entity entity,
            double drawingUnitsPerMetre)
        {
            var curve = entity as Curve;
            if (curve == null) return null;
            double fullDrawingLength = curve.GetDistanceAtParameter(curve.EndParam);
            if (double.IsNaN(fullDrawingLength) || double.IsInfinity(fullDrawingLength) || fullDrawingLength <= 0.00000001d)
                throw new ArgumentException("地形折线为退化线。");
            var stations = CurveVertexDistances(transaction, entity, curve);
            stations.Add(0d);
            stations.Add(fullDrawingLength);
            for (double station = drawingUnitsPerMetre;
                station < fullDrawingLength - 0.00000001d;
                station += drawingUnitsPerMetre) stations.Add(station);
            stations.Sort();
            var vertices = new List<TerrainPoint3D>();
            // double.MinValue marks that nothing has been kept yet, so the first station is always
            // used.
            double previous = double.MinValue;
            for (int i = 0; i < stations.Count; i++)
            {
                if (previous != double.MinValue && stations[i] - previous <= 0.00000001d) continue;
                var point = curve.GetPointAtDist(stations[i]);
                vertices.Add(ToTerrainPoint(point, drawingUnitsPerMetre));
                previous = stations[i];
            }
            return vertices;
        }

        /// <summary>
        /// Divides all three coordinates, Z included, by the unit factor; for example, Z 105000 in
        /// a millimetre drawing becomes 105 m.
        /// </summary>
        private static TerrainPoint3D ToTerrainPoint(Point3d point, double drawingUnitsPerMetre)
        {
            return new TerrainPoint3D(
                point.X / drawingUnitsPerMetre,
                point.Y / drawingUnitsPerMetre,
                point.Z / drawingUnitsPerMetre);
        }

        /// <summary>
        /// Returns how many drawing units make one metre, based on INSUNITS. Undefined is treated
        /// as 1, so unitless drawings are read as metres. Otherwise the converter's factor from
        /// metres to the drawing unit is used, for example 1000 for millimetres, and a non-finite
        /// or non-positive factor aborts.
        /// </summary>
        private static double DrawingUnitsPerMetre(Database database)
        {
            UnitsValue units = database.Insunits;
            if (units == UnitsValue.Undefined) return 1d;
            double factor = UnitsConverter.GetConversionFactor(UnitsValue.Meters, units);
            if (double.IsNaN(factor) || double.IsInfinity(factor) || factor <= 0d)
                throw new ArgumentException("当前图纸单位无法换算为米。");
            return factor;
        }

        /// <summary>
        /// Asks how to treat all-zero 2D terrain. Enter (allowed by AllowNone) or any non-OK status
        /// returns Cancel, matching the default offered in the prompt. The other two keywords map
        /// to UseZero and WithoutGround by exact ordinal comparison.
        /// </summary>
        private static ZeroElevationTerrainChoice PromptForZeroElevationTerrain(
            Editor editor, int polylineCount)
        {
            var options = new PromptKeywordOptions(
                "\n检测到 " + polylineCount.ToString() +
                " 条二维/轻量多段线的全部采样点高程为 0；这可能是真实 0.000 米，也可能是未录入高程，不能自动判定。 [按零高程使用/无地面继续/取消] <取消>: ")
            {
                AllowNone = true
            };
            options.Keywords.Add("按零高程使用");
            options.Keywords.Add("无地面继续");
            options.Keywords.Add("取消");
            var result = editor.GetKeywords(options);
            if (result.Status != PromptStatus.OK) return ZeroElevationTerrainChoice.Cancel;
            if (string.Equals(result.StringResult, "按零高程使用", StringComparison.Ordinal))
                return ZeroElevationTerrainChoice.UseZero;
            if (string.Equals(result.StringResult, "无地面继续", StringComparison.Ordinal))
                return ZeroElevationTerrainChoice.WithoutGround;
            return ZeroElevationTerrainChoice.Cancel;
        }

        /// <summary>
        /// Joins the fingerprint GUID, the trimmed upper-cased file name and the runtime identity
        /// hash of this Database object with vertical bars. The identity hash separates distinct
        /// Database instances in the process even when the GUID and file name agree. A null file
        /// name contributes an empty part.
        /// </summary>
        private static string DrawingSessionIdentity(Database database)
        {
            if (database == null) throw new ArgumentNullException("database");
            string fileName = database.Filename ?? string.Empty;
            return database.FingerprintGuid.ToString() + "|" +
                   fileName.Trim().ToUpperInvariant() + "|" +
                   RuntimeHelpers.GetHashCode(database).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Maps each listed validation code to a message; any other code falls back to the generic
        /// topology text.
        /// </summary>
        private static string TerrainValidationCodeText(TerrainSurfaceValidationCode code)
        {
            if (code == TerrainSurfaceValidationCode.NonFiniteCoordinate) return "坐标包含非有限数值";
            if (code == TerrainSurfaceValidationCode.TooFewUniquePoints) return "有效唯一点数量不足";
            if (code == TerrainSurfaceValidationCode.DegeneratePointSet) return "点集退化";
            if (code == TerrainSurfaceValidationCode.DegeneratePolyline) return "折线退化";
            if (code == TerrainSurfaceValidationCode.ConflictingElevation) return "同一位置存在冲突标高";
            if (code == TerrainSurfaceValidationCode.CrossingConstraints) return "地形约束相交";
            if (code == TerrainSurfaceValidationCode.InvalidBoundary) return "地形边界无效";
            if (code == TerrainSurfaceValidationCode.InvalidHole) return "地形孔洞无效";
            if (code == TerrainSurfaceValidationCode.TriangulationFailed) return "三角网构建失败";
            return "地形拓扑无效";
        }

        /// <summary>
        /// Unavailable and any unlisted status share the final no-usable-ground text.
        /// </summary>
        private static string GroundStatusText(RetainingWallGroundAvailability status)
        {
            if (status == RetainingWallGroundAvailability.NotRequested) return "未请求地面";
            if (status == RetainingWallGroundAvailability.Complete) return "地面线已读取";
            if (status == RetainingWallGroundAvailability.Partial) return "地面部分可用（缺口已断开）";
            return "无可用地面";
        }

        /// <summary>
        /// Carries the built surface together with the count of all-zero 2D polylines, so
        /// ReadTerrain can prompt after the read transaction has closed.
        /// </summary>
        private sealed class TerrainCapture
        {
            public TerrainCapture(TerrainSurface surface, int zeroElevation2dPolylineCount)
            {
                Surface = surface;
                ZeroElevation2dPolylineCount = zeroElevation2dPolylineCount;
            }

            public TerrainSurface Surface { get; private set; }
            public int ZeroElevation2dPolylineCount { get; private set; }
        }

        /// <summary>
        /// Bridges the dialog's recognition requests to editor prompts. Its only mutable state is
        /// the last successfully recognised alignment id. That id is set once the side is chosen,
        /// kept through later cancelled attempts, and used to exclude that polyline from terrain
        /// selection.
        /// </summary>
        private sealed class RecognitionAdapter : IRetainingWallElevationRecognitionAdapter
        {
            private readonly Document _document;
            private readonly Editor _editor;
            private readonly double _drawingUnitsPerMetre;
            private ObjectId _recognizedAlignmentId;

            internal RecognitionAdapter(
                Document document, Editor editor, double drawingUnitsPerMetre)
            {
                _document = document;
                _editor = editor;
                _drawingUnitsPerMetre = drawingUnitsPerMetre;
                _recognizedAlignmentId = ObjectId.Null;
            }

            /// <summary>
            /// True once any alignment recognition has completed in this adapter.
            /// </summary>
            public bool HasCurrentAlignmentRecognition { get { return !_recognizedAlignmentId.IsNull; } }

            /// <summary>
            /// Suspends the modal dialog through an interaction lease, then asks for the polyline,
            /// the start point and the retained side, in that order. Any cancellation returns null
            /// without touching the stored id. Capture errors, such as a degenerate line, propagate
            /// to the caller as ArgumentException.
            /// </summary>
            public RetainingWallAlignmentRecognition RecognizeAlignment(Control owner)
            {
                using (StartEditorUserInteraction(_editor, owner))
                {
                    var alignment = PromptForAlignment(_editor);
                    if (alignment == null || alignment.Status != PromptStatus.OK) return null;
                    // The start pick goes to CaptureAlignment, where the start selector uses it to
                    // decide the direction.
                    var start = _editor.GetPoint("\n请在线上或线附近点取挡墙起点，系统将自动采用较近端点并确定方向: ");
                    if (start.Status != PromptStatus.OK) return null;
                    // The start pick is converted to WCS so it matches the polyline geometry.
                    var capture = CaptureAlignment(_document.Database, alignment.ObjectId, start.Value.TransformBy(_editor.CurrentUserCoordinateSystem), _drawingUnitsPerMetre);
                    var side = PromptForRetainedSide(_editor, capture.Samples, _drawingUnitsPerMetre);
                    if (side == null) return null;
                    // Stored only after all three picks succeed.
                    _recognizedAlignmentId = alignment.ObjectId;
                    var recognition = new RetainingWallAlignmentRecognition(
                        capture.Samples, capture.VertexChainages, side);
                    _editor.WriteMessage("\n" + RetainedSideStatusText(recognition));
                    return recognition;
                }
            }

            /// <summary>
            /// Runs the terrain prompt inside the interaction lease and turns each outcome into a
            /// result. In the results built here, the second argument is true only on cancellation,
            /// and a surface is passed only on success. Build and input errors go through
            /// ResolveTerrainBuildFailure, which offers to continue without ground.
            /// </summary>
            public RetainingWallTerrainRecognitionResult ReadTerrain(Control owner)
            {
                using (StartEditorUserInteraction(_editor, owner))
                {
                    TerrainCapture terrain;
                    try
                    {
                        terrain = PromptAndBuildTerrain(_editor, _document.Database, _drawingUnitsPerMetre, _recognizedAlignmentId);
                    }
                    catch (TerrainSurfaceValidationException exception)
                    {
                        return ResolveTerrainBuildFailure(_editor, "地形构建失败（" + TerrainValidationCodeText(exception.Code) + "）。");
                    }
                    catch (ArgumentException exception)
                    {
                        return ResolveTerrainBuildFailure(_editor, "地形输入无效：" + exception.Message);
                    }
                    // An empty or cancelled selection gives a result with both flags false and no
                    // surface.
                    if (terrain == null) return new RetainingWallTerrainRecognitionResult(false, false, null);
                    if (terrain.ZeroElevation2dPolylineCount > 0)
                    {
                        var choice = PromptForZeroElevationTerrain(
                            _editor, terrain.ZeroElevation2dPolylineCount);
                        if (choice == ZeroElevationTerrainChoice.Cancel)
                            return new RetainingWallTerrainRecognitionResult(false, true, null);
                        if (choice == ZeroElevationTerrainChoice.WithoutGround)
                            return new RetainingWallTerrainRecognitionResult(true, false, null);
                        // UseZero keeps the surface as built, and the message records that the
                        // zero elevations were accepted as real.
                        _editor.WriteMessage("\n已按用户确认将全零高程二维折线作为 0.000 米高程约束使用。");
                    }
                    return new RetainingWallTerrainRecognitionResult(true, false, terrain.Surface);
                }
            }

            /// <summary>
            /// Prints the failure detail. Only an explicit continue-without-ground keyword yields a
            /// proceed result; Enter, escape or the cancel keyword all produce the cancel result.
            /// </summary>
            private static RetainingWallTerrainRecognitionResult ResolveTerrainBuildFailure(Editor editor, string detail)
            {
                editor.WriteMessage("\n" + detail);
                var options = new PromptKeywordOptions(
                    "\n地形读取失败，是否明确不使用地面继续？ [无地面继续/取消] <取消>: ");
                options.AllowNone = true;
                options.Keywords.Add("无地面继续");
                options.Keywords.Add("取消");
                var keyword = editor.GetKeywords(options);
                if (keyword.Status == PromptStatus.OK &&
                    string.Equals(keyword.StringResult, "无地面继续", StringComparison.Ordinal))
                    return new RetainingWallTerrainRecognitionResult(true, false, null);
                return new RetainingWallTerrainRecognitionResult(false, true, null);
            }
        }

        /// <summary>
        /// Immutable pair of directed samples and directed vertex chainages, both in metres, passed
        /// from capture into the recognition result.
        /// </summary>
        private sealed class AlignmentCapture
        {
            internal AlignmentCapture(
                IList<RetainingWallAlignmentSample> samples,
                IList<double> vertexChainages)
            {
                Samples = samples;
                VertexChainages = vertexChainages;
            }

            internal IList<RetainingWallAlignmentSample> Samples { get; private set; }
            internal IList<double> VertexChainages { get; private set; }
        }

        /// <summary>
        /// Outcomes of the zero-elevation prompt; Cancel is also what any non-OK prompt status maps
        /// to.
        /// </summary>
        private enum ZeroElevationTerrainChoice
        {
            UseZero,
            WithoutGround,
            Cancel
        }

        /// <summary>
        /// Uses reflection to find a public instance StartUserInteraction overload with one
        /// parameter. It passes the owner's window handle when the parameter is IntPtr, or the
        /// control itself when the parameter type accepts it. The first overload that returns an
        /// IDisposable is used, and disposing it ends the interaction. If none fits, it throws with
        /// a message saying the window and its parameters are kept.
        /// </summary>
        private static IDisposable StartEditorUserInteraction(Editor editor, Control owner)
        {
            var methods = editor.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public);
            for (int i = 0; i < methods.Length; i++)
            {
                var method = methods[i];
                if (!string.Equals(method.Name, "StartUserInteraction", StringComparison.Ordinal)) continue;
                var parameters = method.GetParameters();
                if (parameters.Length != 1) continue;
                object argument;
                if (parameters[0].ParameterType == typeof(IntPtr)) argument = owner.Handle;
                else if (parameters[0].ParameterType.IsInstanceOfType(owner)) argument = owner;
                else continue;
                var lease = method.Invoke(editor, new object[] { argument }) as IDisposable;
                if (lease != null) return lease;
            }
            throw new InvalidOperationException("当前宿主未提供可用的模态窗口选择交互。窗口和参数仍会保留。");
        }

        /// <summary>
        /// Prints the longitudinal ground status and one line per cross section with its formatted
        /// chainage; prints nothing when ground was not requested.
        /// </summary>
        private static void WriteGroundDiagnostics(
            Editor editor, RetainingWallAlignmentTerrainPlan plan)
        {
            if (plan == null || plan.Availability == RetainingWallGroundAvailability.NotRequested) return;
            editor.WriteMessage(
                "\n沿墙纵断地面：" + GroundStatusText(plan.Longitudinal.Availability) + "。");
            for (int i = 0; i < plan.CrossSections.Count; i++)
            {
                var section = plan.CrossSections[i];
                editor.WriteMessage("\n断面 " + FormatChainage(section.Chainage) +
                                    " 地面：" + GroundStatusText(section.Profile.Availability) + "。");
            }
        }

        /// <summary>
        /// Copies scales and text height from the dialog into planner settings; drain hole settings
        /// are created and filled only when holes are enabled.
        /// </summary>
        private static RetainingWallElevationSettings CreatePlanSettings(
            RetainingWallElevationInputModel input)
        {
            var settings = new RetainingWallElevationSettings();
            settings.ElevationScale = input.ElevationScale;
            settings.SectionScale = input.SectionScale;
            settings.AnnotationTextHeight = input.AnnotationTextHeight;
            if (input.DrawDrainHoles)
            {
                settings.DrainHoles = new RetainingWallDrainHoleSettings();
                settings.DrainHoles.OffsetFromBottom = input.DrainHoleOffsetFromBottom;
                settings.DrainHoles.Pattern = input.DrainHolePattern;
                settings.DrainHoles.HorizontalSpacing = input.DrainHoleHorizontalSpacing;
                settings.DrainHoles.VerticalSpacing = input.DrainHoleVerticalSpacing;
                settings.DrainHoles.Size = input.DrainHoleSize;
            }
            return settings;
        }

        /// <summary>
        /// Rebuilds the plan with the same points, lines, dividers, annotations, sections and
        /// scales, replacing only the drain hole list with an empty one.
        /// </summary>
        private static RetainingWallElevationPlan WithoutDrainHoles(
            RetainingWallElevationPlan plan)
        {
            var emptyHoles = new List<RetainingWallDrainHolePlan>().AsReadOnly();
            var drawing = new RetainingWallElevationDrawingPlan(
                plan.Elevation.TopLine, plan.Elevation.BottomLine,
                plan.Elevation.Dividers, plan.Elevation.Annotations, emptyHoles);
            return new RetainingWallElevationPlan(
                plan.Points, drawing, plan.Sections,
                plan.ElevationScale, plan.SectionScale, plan.AnnotationTextHeight);
        }

        /// <summary>
        /// Gives the calculator parallel lists with one chainage and one cross-section area per
        /// plan section, in plan order; the average-section arithmetic happens inside the
        /// calculator.
        /// </summary>
        private static RetainingWallAverageSectionQuantityResult BuildQuantityTable(
            RetainingWallElevationPlan plan)
        {
            var stations = new List<double>();
            var areas = new List<double>();
            for (int i = 0; i < plan.Sections.Count; i++)
            {
                var section = plan.Sections[i];
                stations.Add(section.Chainage);
                areas.Add(RetainingWallCalculationGeometryFactory.FromSection(section.Section).Area);
            }
            return RetainingWallAverageSectionQuantityCalculator.Calculate(stations, areas);
        }

        /// <summary>
        /// Draws everything in one transaction into the current space, in this order: elevation,
        /// longitudinal ground, sections, then the optional table. It commits only at the end. The
        /// current layer must open and be unlocked, because lines, dividers, markers and circles
        /// are put on it.
        /// </summary>
        private static void DrawPlan(
            Document document,
            RetainingWallElevationPlan plan,
            RetainingWallAverageSectionQuantityResult quantities,
            RetainingWallAlignmentTerrainPlan groundPlan,
            bool mirrorSections,
            AcGeo.Point3d insertion)
        {
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                var layer = transaction.GetObject(document.Database.Clayer, OpenMode.ForRead) as LayerTableRecord;
                if (layer == null || layer.IsLocked)
                    throw new InvalidOperationException("当前图层已锁定或当前文字样式不可用。");
                // Entities go into whichever space is current, model or paper.
                var modelSpace = (BlockTableRecord)transaction.GetObject(
                    document.Database.CurrentSpaceId, OpenMode.ForWrite);
                DrawElevation(modelSpace, transaction, document.Database, plan, insertion);
                DrawLongitudinalGround(
                    modelSpace, transaction, document.Database, plan, groundPlan, insertion);
                DrawSections(
                    modelSpace, transaction, document.Database, plan, groundPlan, mirrorSections, insertion);
                if (quantities != null)
                    DrawQuantityTable(
                        modelSpace, transaction, document.Database, plan, quantities, groundPlan, insertion);
                // Commit is the final step; an exception from any helper above leaves the drawing
                // unchanged.
                transaction.Commit();
            }
        }

        /// <summary>
        /// Draws a ruled table to the right of all elevation and section content. Rows are one
        /// header, one per quantity row and one total. For example, three data rows give rowCount
        /// 5, six horizontal rules, and the total in row index 4. The five columns are sized in
        /// text heights and total 65 h; the title sits 1.6 h above the top rule.
        /// </summary>
        private static void DrawQuantityTable(
            BlockTableRecord space,
            Transaction transaction,
            Database database,
            RetainingWallElevationPlan plan,
            RetainingWallAverageSectionQuantityResult quantities,
            RetainingWallAlignmentTerrainPlan groundPlan,
            AcGeo.Point3d origin)
        {
            double textHeight = plan.AnnotationTextHeight;
            double rowHeight = textHeight * 2.4;
            double[] widths = {
                textHeight * 20.0, textHeight * 9.0,
                textHeight * 12.0, textHeight * 12.0, textHeight * 12.0
            };
            // The left edge is the rightmost extent of the elevation or the sections, plus a gap
            // of 6 text heights.
            double tableLeft = origin.X + CalculateQuantityTableRight(plan, groundPlan) + textHeight * 6.0;
            double tableTop = origin.Y;
            int rowCount = quantities.Rows.Count + 2;
            double tableWidth = 0.0;
            for (int i = 0; i < widths.Length; i++) tableWidth += widths[i];
            var wallLayerId = GetWallAnnotationLayerId(transaction, database);

            // The inclusive bound draws rowCount + 1 horizontal rules, including the top and
            // bottom edges.
            for (int row = 0; row <= rowCount; row++)
            {
                double y = tableTop - row * rowHeight;
                AppendLine(space, transaction, wallLayerId,
                    new AcGeo.Point3d(tableLeft, y, origin.Z),
                    new AcGeo.Point3d(tableLeft + tableWidth, y, origin.Z));
            }
            double x = tableLeft;
            // Likewise draws widths.Length + 1 vertical rules; x advances after each rule except
            // the last.
            for (int col = 0; col <= widths.Length; col++)
            {
                AppendLine(space, transaction, wallLayerId,
                    new AcGeo.Point3d(x, tableTop, origin.Z),
                    new AcGeo.Point3d(x, tableTop - rowCount * rowHeight, origin.Z));
                if (col < widths.Length) x += widths[col];
            }
            AppendCenteredText(
                space, transaction, database, "挡土墙工程数量表（平均断面法）",
                new AcGeo.Point3d(tableLeft + tableWidth / 2.0, tableTop + textHeight * 1.6, origin.Z),
                textHeight);
            var headers = new[] { "里程区间", "长度（米）", "起点面积（平方米）", "终点面积（平方米）", "工程量（立方米）" };
            DrawQuantityTableRow(space, transaction, database, tableLeft, tableTop,
                rowHeight, widths, 0, headers, textHeight, origin.Z);
            for (int row = 0; row < quantities.Rows.Count; row++)
            {
                var item = quantities.Rows[row];
                DrawQuantityTableRow(space, transaction, database, tableLeft, tableTop, rowHeight, widths,
                    row + 1, new[] {
                        FormatChainage(item.StartChainage) + " - " + FormatChainage(item.EndChainage),
                        item.Length.ToString("0.000", CultureInfo.InvariantCulture),
                        item.StartArea.ToString("0.00", CultureInfo.InvariantCulture),
                        item.EndArea.ToString("0.00", CultureInfo.InvariantCulture),
                        item.Volume.ToString("0.00", CultureInfo.InvariantCulture)
                    }, textHeight, origin.Z);
            }
            // The totals row is always the last row, with both area columns left blank.
            DrawQuantityTableRow(space, transaction, database, tableLeft, tableTop, rowHeight, widths, rowCount - 1,
                new[] { "合计", quantities.TotalLength.ToString("0.000", CultureInfo.InvariantCulture),
                        string.Empty, string.Empty, quantities.TotalVolume.ToString("0.00", CultureInfo.InvariantCulture) },
                textHeight, origin.Z);
        }

        /// <summary>
        /// Centres each value in its column, so values needs at least as many entries as widths.
        /// The baseline sits half a row below the row's top edge and then another 0.35 h lower,
        /// putting the text body around the row middle. Example with rowHeight 2.4 h: row 0 has its
        /// baseline 1.55 h below the table top.
        /// </summary>
        private static void DrawQuantityTableRow(BlockTableRecord space, Transaction transaction,
            Database database, double tableLeft, double tableTop, double rowHeight,
            double[] widths, int rowIndex, string[] values, double textHeight, double elevation)
        {
            double left = tableLeft;
            double centerY = tableTop - (rowIndex + 0.5) * rowHeight - textHeight * 0.35;
            for (int i = 0; i < widths.Length; i++)
            {
                AppendCenteredText(space, transaction, database, values[i],
                    new AcGeo.Point3d(left + widths[i] / 2.0, centerY, elevation), textHeight);
                left += widths[i];
            }
        }

        /// <summary>
        /// Returns the larger of two values: the rightmost x of the elevation top line, and the
        /// total width the sections occupy. The section width uses the same width-plus-gap
        /// accumulation as DrawSections, with ground points widening each section. Bounds here are
        /// taken without mirroring.
        /// </summary>
        private static double CalculateQuantityTableRight(
            RetainingWallElevationPlan plan,
            RetainingWallAlignmentTerrainPlan groundPlan)
        {
            double right = 0.0;
            for (int i = 0; i < plan.Elevation.TopLine.Count; i++)
                right = Math.Max(right, RetainingWallElevationPlanBuilder.ToCadDrawingUnits(plan.Elevation.TopLine[i].X, plan.ElevationScale));
            double y = 0.0;
            for (int i = 0; i < plan.Sections.Count; i++)
            {
                var section = RetainingWallElevationAnnotationLayout.BuildSectionAnnotations(
                    plan.Sections[i], plan.SectionScale, plan.AnnotationTextHeight);
                double minX = section.FullBounds.MinX;
                double maxX = section.FullBounds.MaxX;
                if (groundPlan != null && i < groundPlan.CrossSections.Count)
                {
                    var ground = RetainingWallGroundDrawingProjection.CrossSection(
                        groundPlan.CrossSections[i].Profile, groundPlan.RightWidth,
                        groundPlan.LeftWidth, plan.Points[i].BottomElevation, plan.SectionScale);
                    for (int segmentIndex = 0; segmentIndex < ground.Count; segmentIndex++)
                    {
                        var points = ground[segmentIndex].Points;
                        for (int pointIndex = 0; pointIndex < points.Count; pointIndex++)
                        {
                            minX = Math.Min(minX, points[pointIndex].X);
                            maxX = Math.Max(maxX, points[pointIndex].X);
                        }
                    }
                }
                y += maxX - minX + section.Metrics.SectionGap;
            }
            return Math.Max(right, y);
        }

        /// <summary>
        /// Formats metres as station text: whole kilometres after K, then the remaining metres
        /// padded to three integer digits and three decimals. Example: 1234.5 becomes K1+234.500.
        /// </summary>
        private static string FormatChainage(double chainage)
        {
            int km = (int)Math.Floor(chainage / 1000.0);
            double metres = chainage - km * 1000.0;
            return "K" + km.ToString(CultureInfo.InvariantCulture) + "+" +
                   metres.ToString("000.000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Draws the elevation view. Plan geometry (top and bottom lines, dividers, hole centres)
        /// is scaled and shifted so the first point's bottom elevation lands on the insertion
        /// point's y. Layout results for the scale, markers, texts and dimensions are already
        /// drawing-unit offsets and are only added to the origin. Dividers, scale lines and markers
        /// go on the current layer; texts and dimensions go on the wall annotation layer.
        /// </summary>
        private static void DrawElevation(
            BlockTableRecord space,
            Transaction transaction,
            Database database,
            RetainingWallElevationPlan plan,
            AcGeo.Point3d origin)
        {
            double scale = plan.ElevationScale;
            double textHeight = plan.AnnotationTextHeight;
            // Baseline shared by every plan-coordinate conversion in this view.
            double baseline = plan.Points[0].BottomElevation;
            AppendPolyline(space, transaction, plan.Elevation.TopLine, origin, scale, baseline, false);
            AppendPolyline(space, transaction, plan.Elevation.BottomLine, origin, scale, baseline, false);
            var heightScale = RetainingWallElevationAnnotationLayout.BuildScale(plan.Points, scale, textHeight);
            DrawElevationScale(space, transaction, database, heightScale, origin, baseline, textHeight);
            for (int i = 0; i < plan.Elevation.Dividers.Count; i++)
            {
                var divider = plan.Elevation.Dividers[i];
                AppendLine(space, transaction, database.Clayer, ToPoint(origin, divider.X, divider.Bottom, scale, baseline),
                    ToPoint(origin, divider.X, divider.Top, scale, baseline));
            }
            // The dimension layout takes the drain holes, so after WithoutDrainHoles it receives
            // an empty list.
            var dimensions = RetainingWallElevationAnnotationLayout.BuildElevationDimensions(
                plan.Points, plan.Elevation.DrainHoles, scale, textHeight);
            for (int i = 0; i < dimensions.Controls.Count; i++)
            {
                var control = dimensions.Controls[i];
                DrawElevationMarker(space, transaction, database, origin, control.TopMarker);
                AppendCenteredText(space, transaction, database, control.TopElevation.Text,
                    DrawingPoint(origin, control.TopElevation.X, control.TopElevation.Y), textHeight);
                AppendCenteredText(space, transaction, database, control.SectionLabel.Text,
                    DrawingPoint(origin, control.SectionLabel.X, control.SectionLabel.Y), textHeight);
                DrawElevationMarker(space, transaction, database, origin, control.BottomMarker);
                AppendCenteredText(space, transaction, database, control.BottomElevation.Text,
                    DrawingPoint(origin, control.BottomElevation.X, control.BottomElevation.Y), textHeight);
                AppendDimension(space, transaction, database, origin, control.WallHeightDimension, textHeight);
            }
            for (int i = 0; i < dimensions.Segments.Count; i++)
                DrawHorizontalDimension(space, transaction, database, origin, dimensions.Segments[i], textHeight);
            // The total-length dimension is drawn only when marked visible; segment dimensions are
            // filtered inside DrawHorizontalDimension.
            if (dimensions.TotalLength.IsVisible)
                DrawHorizontalDimension(space, transaction, database, origin, dimensions.TotalLength, textHeight);
            for (int i = 0; i < dimensions.DrainHoleSpacings.Count; i++)
                AppendDimension(space, transaction, database, origin, dimensions.DrainHoleSpacings[i].Dimension, textHeight);
            for (int i = 0; i < dimensions.DrainHoleVerticalSpacings.Count; i++)
                AppendDimension(space, transaction, database, origin, dimensions.DrainHoleVerticalSpacings[i].Dimension, textHeight);
            for (int i = 0; i < plan.Elevation.DrainHoles.Count; i++)
            {
                var hole = plan.Elevation.DrainHoles[i];
                // The radius is half the scaled hole size, and the centre uses the same baseline
                // shift as the wall lines.
                var circle = new Circle(
                    ToPoint(origin, hole.X, hole.Y, scale, baseline),
                    Vector3d.ZAxis,
                    RetainingWallElevationPlanBuilder.ToCadDrawingUnits(hole.Size, scale) / 2.0);
                circle.LayerId = database.Clayer;
                space.AppendEntity(circle);
                transaction.AddNewlyCreatedDBObject(circle, true);
            }
        }

        /// <summary>
        /// Draws the projected longitudinal ground as separate polylines, one per segment, so gaps
        /// in partial ground stay open. Nothing is drawn when ground is absent, not requested or
        /// unavailable. A status label goes 1.5 text heights above the first point of the first
        /// segment.
        /// </summary>
        private static void DrawLongitudinalGround(
            BlockTableRecord space,
            Transaction transaction,
            Database database,
            RetainingWallElevationPlan plan,
            RetainingWallAlignmentTerrainPlan groundPlan,
            AcGeo.Point3d origin)
        {
            if (groundPlan == null || groundPlan.Longitudinal == null) return;
            var profile = groundPlan.Longitudinal;
            if (profile.Availability == RetainingWallGroundAvailability.NotRequested ||
                profile.Availability == RetainingWallGroundAvailability.Unavailable) return;
            double baseline = plan.Points[0].BottomElevation;
            double wallLength = plan.Points[plan.Points.Count - 1].Chainage;
            var segments = RetainingWallGroundDrawingProjection.Longitudinal(
                profile, wallLength, baseline, plan.ElevationScale);
            RetainingWallGroundDrawingPoint firstPoint = null;
            for (int segmentIndex = 0; segmentIndex < segments.Count; segmentIndex++)
            {
                var segment = segments[segmentIndex];
                if (firstPoint == null) firstPoint = segment.Points[0];
                AppendGroundDrawingSegment(space, transaction, segment, origin);
            }
            if (firstPoint != null)
            {
                var labelPoint = (new AcGeo.Point3d(origin.X + firstPoint.X, origin.Y + firstPoint.Y, origin.Z))
                    .Add(new AcGeo.Vector3d(0.0, plan.AnnotationTextHeight * 1.5, 0.0));
                AppendText(space, transaction, database,
                    "地面线（" + GroundStatusText(profile.Availability) + "）",
                    labelPoint, 0.0, plan.AnnotationTextHeight);
            }
        }

        /// <summary>
        /// Lays the sections out in a row below the elevation, in two passes. The first pass builds
        /// each annotation plan, widens its bounds with projected ground points (mirrored when
        /// required) and tracks the tallest top. The second pass places each section so its
        /// leftmost visible x sits at the running offset, then advances by its visible width plus
        /// the layout's gap.
        /// </summary>
        private static void DrawSections(
            BlockTableRecord space,
            Transaction transaction,
            Database database,
            RetainingWallElevationPlan plan,
            RetainingWallAlignmentTerrainPlan groundPlan,
            bool mirrorSections,
            AcGeo.Point3d origin)
        {
            if (plan.Sections == null || plan.Sections.Count == 0) return;
            double offsetX = 0.0;
            double textHeight = plan.AnnotationTextHeight;
            double verticalLabelGap = textHeight * 4.0;
            var sectionPlans = new List<RetainingWallSectionAnnotationPlan>();
            var firstVisibleX = new List<double>();
            var lastVisibleX = new List<double>();
            var groundByCrossSection = new List<IList<RetainingWallGroundDrawingSegment>>();
            double sectionTopForPlacement = double.MinValue;
            for (int i = 0; i < plan.Sections.Count; ++i)
            {
                var sectionPlan = RetainingWallElevationAnnotationLayout.BuildSectionAnnotations(
                    plan.Sections[i], plan.SectionScale, textHeight);
                sectionPlans.Add(sectionPlan);
                double left = mirrorSections ? -sectionPlan.FullBounds.MaxX : sectionPlan.FullBounds.MinX;
                double right = mirrorSections ? -sectionPlan.FullBounds.MinX : sectionPlan.FullBounds.MaxX;
                double sectionTop = sectionPlan.FullBounds.MaxY;
                IList<RetainingWallGroundDrawingSegment> sectionGround =
                    new List<RetainingWallGroundDrawingSegment>();
                if (groundPlan != null && i < groundPlan.CrossSections.Count)
                {
                    sectionGround = RetainingWallGroundDrawingProjection.CrossSection(
                        groundPlan.CrossSections[i].Profile, groundPlan.RightWidth,
                        groundPlan.LeftWidth, plan.Points[i].BottomElevation, plan.SectionScale);
                    for (int segmentIndex = 0; segmentIndex < sectionGround.Count; segmentIndex++)
                    {
                        var points = sectionGround[segmentIndex].Points;
                        for (int pointIndex = 0; pointIndex < points.Count; pointIndex++)
                        {
                            double groundX = RetainingWallSectionOrientation.TransformX(points[pointIndex].X, mirrorSections);
                            left = Math.Min(left, groundX);
                            right = Math.Max(right, groundX);
                            sectionTop = Math.Max(sectionTop, points[pointIndex].Y);
                        }
                    }
                }
                firstVisibleX.Add(left);
                lastVisibleX.Add(right);
                groundByCrossSection.Add(sectionGround);
                sectionTopForPlacement = Math.Max(sectionTopForPlacement, sectionTop);
            }

            // One common y is used for every section, placing the tallest section top 4 text
            // heights below the lowest elevation content or ground line. Example: lowest content
            // -30, gap 10 and tallest top 25 give an origin y of -65.
            double sectionOriginY = Math.Min(
                RetainingWallElevationDrawingLayout.CalculateElevationContentMinimumY(plan),
                CalculateLongitudinalGroundMinimumY(plan, groundPlan)) - verticalLabelGap - sectionTopForPlacement;
            for (int i = 0; i < plan.Sections.Count; ++i)
            {
                var sectionPlan = plan.Sections[i];
                var annotationPlan = sectionPlans[i];
                // Subtracting firstVisibleX aligns each section's leftmost drawn point, rather
                // than its local zero, with the running offset.
                var sectionOrigin = origin.Add(new AcGeo.Vector3d(
                    offsetX - firstVisibleX[i], sectionOriginY, 0d));
                AppendSectionPolyline(
                    space, transaction, sectionPlan.Section, sectionOrigin,
                    plan.SectionScale, mirrorSections);
                if (groundByCrossSection[i].Count > 0)
                    AppendCrossSectionGround(
                        space, transaction, groundByCrossSection[i], sectionOrigin, mirrorSections);
                DrawSectionAnnotations(space, transaction, database, sectionOrigin,
                    annotationPlan, textHeight, mirrorSections);
                offsetX += lastVisibleX[i] - firstVisibleX[i] + annotationPlan.Metrics.SectionGap;
            }
        }

        /// <summary>
        /// Returns the lowest y of the projected longitudinal ground, or double.MaxValue when there
        /// is none, so the Math.Min in DrawSections then falls back to the elevation content.
        /// </summary>
        private static double CalculateLongitudinalGroundMinimumY(
            RetainingWallElevationPlan plan,
            RetainingWallAlignmentTerrainPlan groundPlan)
        {
            double minimum = double.MaxValue;
            if (groundPlan != null && groundPlan.Longitudinal != null)
            {
                double baseline = plan.Points[0].BottomElevation;
                double wallLength = plan.Points[plan.Points.Count - 1].Chainage;
                IList<RetainingWallGroundDrawingSegment> segments =
                    RetainingWallGroundDrawingProjection.Longitudinal(
                        groundPlan.Longitudinal, wallLength, baseline, plan.ElevationScale);
                for (int segmentIndex = 0; segmentIndex < segments.Count; segmentIndex++)
                {
                    IList<RetainingWallGroundDrawingPoint> points = segments[segmentIndex].Points;
                    for (int pointIndex = 0; pointIndex < points.Count; pointIndex++)
                        minimum = Math.Min(minimum, points[pointIndex].Y);
                }
            }
            return minimum == double.MaxValue ? double.MaxValue : minimum;
        }

        private static void AppendCrossSectionGround(
            BlockTableRecord space,
            Transaction transaction,
            IList<RetainingWallGroundDrawingSegment> segments,
            AcGeo.Point3d origin,
            bool mirrorSections)
        {
            for (int i = 0; i < segments.Count; i++)
                AppendGroundDrawingSegment(space, transaction, segments[i], origin, mirrorSections);
        }

        /// <summary>
        /// Unmirrored overload, used for the longitudinal ground.
        /// </summary>
        private static void AppendGroundDrawingSegment(
            BlockTableRecord space,
            Transaction transaction,
            RetainingWallGroundDrawingSegment segment,
            AcGeo.Point3d origin)
        {
            AppendGroundDrawingSegment(space, transaction, segment, origin, false);
        }

        /// <summary>
        /// Ground points are already drawing-unit offsets, so only mirroring and the origin shift
        /// are applied; no layer is assigned here.
        /// </summary>
        private static void AppendGroundDrawingSegment(
            BlockTableRecord space,
            Transaction transaction,
            RetainingWallGroundDrawingSegment segment,
            AcGeo.Point3d origin,
            bool mirrorSections)
        {
            var polyline = new Polyline(segment.Points.Count);
            for (int i = 0; i < segment.Points.Count; i++)
            {
                var point = segment.Points[i];
                polyline.AddVertexAt(i, new AcGeo.Point2d(
                    origin.X + RetainingWallSectionOrientation.TransformX(point.X, mirrorSections), origin.Y + point.Y), 0.0, 0.0, 0.0);
            }
            space.AppendEntity(polyline);
            transaction.AddNewlyCreatedDBObject(polyline, true);
        }

        /// <summary>
        /// Draws the vertical scale line from the first tick's y to the last tick's y. Each tick
        /// extends one text height to either side, with its label right-aligned 1.5 h left of the
        /// line and 0.35 h below the tick.
        /// </summary>
        private static void DrawElevationScale(
            BlockTableRecord space, Transaction transaction, Database database,
            RetainingWallElevationScalePlan scale, AcGeo.Point3d origin,
            double baselineElevation, double textHeight)
        {
            double bottom = scale.Ticks[0].Y;
            double top = scale.Ticks[scale.Ticks.Count - 1].Y;
            AppendLine(space, transaction, database.Clayer, DrawingPoint(origin, scale.LineX, bottom),
                DrawingPoint(origin, scale.LineX, top));
            for (int i = 0; i < scale.Ticks.Count; i++)
            {
                var tick = scale.Ticks[i];
                AppendLine(space, transaction, database.Clayer,
                    DrawingPoint(origin, scale.LineX - textHeight, tick.Y),
                    DrawingPoint(origin, scale.LineX + textHeight, tick.Y));
                AppendRightAlignedText(space, transaction, database, tick.Text,
                    DrawingPoint(origin, scale.LineX - textHeight * 1.5, tick.Y - textHeight * 0.35), textHeight);
            }
        }

        /// <summary>
        /// A triangle from the two base corners to the tip, drawn as three lines on the current
        /// layer.
        /// </summary>
        private static void DrawElevationMarker(
            BlockTableRecord space, Transaction transaction, Database database,
            AcGeo.Point3d origin, RetainingWallElevationMarkerPlan marker)
        {
            var tip = DrawingPoint(origin, marker.CenterX, marker.TipY);
            var left = DrawingPoint(origin, marker.CenterX - marker.Width / 2.0, marker.BaseY);
            var right = DrawingPoint(origin, marker.CenterX + marker.Width / 2.0, marker.BaseY);
            AppendLine(space, transaction, database.Clayer, left, tip);
            AppendLine(space, transaction, database.Clayer, tip, right);
            AppendLine(space, transaction, database.Clayer, right, left);
        }

        /// <summary>
        /// Skips hidden slots. Otherwise it copies the dimension, lifts both endpoints to the
        /// slot's y plus 1.2 h and forces the rotated type. Equal endpoint y values make
        /// AppendDimension choose rotation 0, so the measurement is horizontal.
        /// </summary>
        private static void DrawHorizontalDimension(
            BlockTableRecord space, Transaction transaction, Database database,
            AcGeo.Point3d origin, RetainingWallElevationDimensionSlot dimension, double textHeight)
        {
            if (!dimension.IsVisible) return;
            var source = dimension.Dimension;
            var slot = new RetainingWallDimensionSlot(
                source.StartX, dimension.Y + textHeight * 1.2,
                source.EndX, dimension.Y + textHeight * 1.2,
                source.OffsetX, source.OffsetY, source.Text,
                RetainingWallDimensionType.Rotated, source.ArrowSize);
            AppendDimension(space, transaction, database, origin, slot, textHeight);
        }

        private static void AppendDimension(
            BlockTableRecord space,
            Transaction transaction,
            Database database,
            AcGeo.Point3d origin,
            RetainingWallDimensionSlot slot,
            double textHeight)
        {
            AppendDimension(space, transaction, database, origin, slot, textHeight, false);
        }

        /// <summary>
        /// Creates an aligned or rotated dimension from the slot offsets, mirrored when asked,
        /// using the current dimension style. It then overrides text height, arrow size, gap and
        /// text placement, and assigns the wall layer and text style. A rotated slot becomes
        /// vertical when its y span exceeds its x span: (0,0) to (0,3) gives π/2, while (0,0) to
        /// (3,3) gives 0.
        /// </summary>
        private static void AppendDimension(
            BlockTableRecord space,
            Transaction transaction,
            Database database,
            AcGeo.Point3d origin,
            RetainingWallDimensionSlot slot,
            double textHeight,
            bool mirrorSections)
        {
            var endpoint1 = DrawingPoint(origin, RetainingWallSectionOrientation.TransformX(slot.StartX, mirrorSections), slot.StartY);
            var endpoint2 = DrawingPoint(origin, RetainingWallSectionOrientation.TransformX(slot.EndX, mirrorSections), slot.EndY);
            var dimensionLine = DrawingPoint(origin, RetainingWallSectionOrientation.TransformX(slot.OffsetX, mirrorSections), slot.OffsetY);
            Dimension dimension;
            if (slot.Type == RetainingWallDimensionType.Aligned)
            {
                dimension = new AlignedDimension(endpoint1, endpoint2, dimensionLine, slot.Text, database.Dimstyle);
            }
            else
            {
                double rotation = Math.Abs(slot.EndY - slot.StartY) > Math.Abs(slot.EndX - slot.StartX)
                    ? Math.PI / 2.0 : 0.0;
                dimension = new RotatedDimension(rotation, endpoint1, endpoint2, dimensionLine, slot.Text, database.Dimstyle);
            }
            // Database defaults are applied first, so the explicit overrides below take
            // precedence.
            dimension.SetDatabaseDefaults(database);
            dimension.LayerId = GetWallAnnotationLayerId(transaction, database);
            dimension.TextStyleId = GetWallAnnotationTextStyleId(transaction, database);
            dimension.Dimtxt = textHeight;
            dimension.Dimasz = slot.ArrowSize;
            // Dimtsz 0 draws arrowheads instead of ticks, Dimsah false uses one arrow block for
            // both ends, and Dimtad 1 puts the text above the dimension line.
            dimension.Dimtsz = 0.0;
            dimension.Dimsah = false;
            dimension.Dimtad = 1;
            dimension.Dimgap = textHeight * 0.25;
            space.AppendEntity(dimension);
            transaction.AddNewlyCreatedDBObject(dimension, true);
            // The dimension block is recomputed only after the entity has been added to the
            // database and transaction.
            dimension.RecomputeDimensionBlock(true);
        }

        /// <summary>
        /// Draws the section title at the possibly mirrored title centre, then each annotation.
        /// Slope labels become centred text whose rotation is adjusted for mirroring; every other
        /// side becomes a dimension.
        /// </summary>
        private static void DrawSectionAnnotations(
            BlockTableRecord space, Transaction transaction, Database database,
            AcGeo.Point3d origin, RetainingWallSectionAnnotationPlan plan, double textHeight,
            bool mirrorSections)
        {
            double titleCenterX = RetainingWallSectionOrientation.TransformX(plan.TitleCenterX, mirrorSections);
            AppendCenteredText(space, transaction, database,
                plan.Title + " 挡土墙断面",
                DrawingPoint(origin, titleCenterX, plan.FullBounds.TitleY), textHeight);
            for (int i = 0; i < plan.Annotations.Count; i++)
            {
                var slot = plan.Annotations[i];
                if (slot.Side == RetainingWallSectionAnnotationSide.Slope)
                {
                    AppendCenteredText(space, transaction, database, slot.Text,
                        DrawingPoint(origin, RetainingWallSectionOrientation.TransformX(slot.TextX, mirrorSections), slot.TextY), textHeight,
                        RetainingWallSectionOrientation.TransformReadableTextRotation(slot.TextRotationRadians, mirrorSections));
                }
                else
                {
                    AppendDimension(space, transaction, database, origin, slot.Dimension, textHeight, mirrorSections);
                }
            }
        }


        /// <summary>
        /// Builds a lightweight polyline from plan coordinates, scaling x and the y offset from the
        /// baseline; origin.Z is not applied to the vertices.
        /// </summary>
        private static void AppendPolyline(
            BlockTableRecord space,
            Transaction transaction,
            IList<RetainingWallElevationCoordinate> coordinates,
            AcGeo.Point3d origin,
            double scale,
            double baselineElevation,
            bool closed)
        {
            var polyline = new Polyline(coordinates.Count);
            for (int i = 0; i < coordinates.Count; i++)
            {
                polyline.AddVertexAt(i, new AcGeo.Point2d(
                    origin.X + RetainingWallElevationPlanBuilder.ToCadDrawingUnits(coordinates[i].X, scale),
                    origin.Y + RetainingWallElevationPlanBuilder.ToCadDrawingUnits(coordinates[i].Y - baselineElevation, scale)),
                    0.0, 0.0, 0.0);
            }
            polyline.Closed = closed;
            space.AppendEntity(polyline);
            transaction.AddNewlyCreatedDBObject(polyline, true);
        }

        /// <summary>
        /// Adds every outline point except the last and sets Closed, so the final edge comes from
        /// the closure flag. An outline that ends on its start point therefore adds no zero-length
        /// edge. Mirroring applies to the scaled x; section y gets no baseline shift.
        /// </summary>
        private static void AppendSectionPolyline(
            BlockTableRecord space,
            Transaction transaction,
            RetainingWallSection section,
            AcGeo.Point3d origin,
            double scale,
            bool mirrorSections)
        {
            var polyline = new Polyline(section.Outline.Count - 1);
            for (int i = 0; i < section.Outline.Count - 1; i++)
            {
                polyline.AddVertexAt(i, new AcGeo.Point2d(
                    origin.X + RetainingWallSectionOrientation.TransformX(
                        RetainingWallElevationPlanBuilder.ToCadDrawingUnits(section.Outline[i].X, scale), mirrorSections),
                    origin.Y + RetainingWallElevationPlanBuilder.ToCadDrawingUnits(section.Outline[i].Y, scale)),
                    0.0, 0.0, 0.0);
            }
            polyline.Closed = true;
            space.AppendEntity(polyline);
            transaction.AddNewlyCreatedDBObject(polyline, true);
        }

        /// <summary>
        /// A single line on the given layer; callers pass either the current layer or the wall
        /// annotation layer.
        /// </summary>
        private static void AppendLine(
            BlockTableRecord space,
            Transaction transaction,
            ObjectId layerId,
            AcGeo.Point3d start,
            AcGeo.Point3d end)
        {
            var line = new Line(start, end);
            line.LayerId = layerId;
            space.AppendEntity(line);
            transaction.AddNewlyCreatedDBObject(line, true);
        }

        /// <summary>
        /// Left-aligned text placed by Position, with the wall layer, style, width factor and the
        /// given rotation.
        /// </summary>
        private static void AppendText(BlockTableRecord space, Transaction transaction, Database database,
            string content, AcGeo.Point3d position, double rotation, double textHeight)
        {
            var text = new DBText();
            text.SetDatabaseDefaults(database);
            text.LayerId = GetWallAnnotationLayerId(transaction, database);
            text.TextStyleId = GetWallAnnotationTextStyleId(transaction, database);
            text.WidthFactor = WallAnnotationWidthFactor;
            text.Height = textHeight;
            text.TextString = content;
            text.Position = position;
            text.Rotation = rotation;
            space.AppendEntity(text);
            transaction.AddNewlyCreatedDBObject(text, true);
        }

        private static void AppendCenteredText(BlockTableRecord space, Transaction transaction,
            Database database, string content, AcGeo.Point3d position, double textHeight)
        {
            AppendCenteredText(space, transaction, database, content, position, textHeight, 0.0);
        }

        /// <summary>
        /// Centred text placed through AlignmentPoint, using centre horizontal mode and baseline
        /// vertical mode.
        /// </summary>
        private static void AppendCenteredText(BlockTableRecord space, Transaction transaction,
            Database database, string content, AcGeo.Point3d position,
            double textHeight, double rotation)
        {
            var text = new DBText();
            text.SetDatabaseDefaults(database);
            text.LayerId = GetWallAnnotationLayerId(transaction, database);
            text.TextStyleId = GetWallAnnotationTextStyleId(transaction, database);
            text.WidthFactor = WallAnnotationWidthFactor;
            text.Height = textHeight;
            text.TextString = content;
            text.HorizontalMode = TextHorizontalMode.TextCenter;
            text.VerticalMode = TextVerticalMode.TextBase;
            text.AlignmentPoint = position;
            text.Rotation = rotation;
            space.AppendEntity(text);
            transaction.AddNewlyCreatedDBObject(text, true);
        }

        /// <summary>
        /// Right-aligned counterpart used for scale labels; it takes no rotation.
        /// </summary>
        private static void AppendRightAlignedText(
            BlockTableRecord space, Transaction transaction, Database database,
            string content, AcGeo.Point3d position, double textHeight)
        {
            var text = new DBText();
            text.SetDatabaseDefaults(database);
            text.LayerId = GetWallAnnotationLayerId(transaction, database);
            text.TextStyleId = GetWallAnnotationTextStyleId(transaction, database);
            text.WidthFactor = WallAnnotationWidthFactor;
            text.Height = textHeight;
            text.TextString = content;
            text.HorizontalMode = TextHorizontalMode.TextRight;
            text.VerticalMode = TextVerticalMode.TextBase;
            text.AlignmentPoint = position;
            space.AppendEntity(text);
            transaction.AddNewlyCreatedDBObject(text, true);
        }

        /// <summary>
        /// Returns the dedicated style id, requiring Standard to exist and not be erased. An
        /// existing dedicated style is opened for write and overwritten from a fresh clone of
        /// Standard on every call; the temporary clone is disposed after CopyFrom. A missing style
        /// is added to the table after upgrading it to write.
        /// </summary>
        private static ObjectId GetWallAnnotationTextStyleId(Transaction transaction, Database database)
        {
            var styles = transaction.GetObject(
                database.TextStyleTableId, OpenMode.ForRead) as TextStyleTable;
            if (styles == null) throw new InvalidOperationException("无法打开文字样式表。");
            if (!styles.Has(StandardTextStyleName))
                throw new InvalidOperationException("当前图纸的标准文字样式不可用。");
            var standard = transaction.GetObject(
                styles[StandardTextStyleName], OpenMode.ForRead) as TextStyleTableRecord;
            if (standard == null || standard.IsErased)
                throw new InvalidOperationException("当前图纸的标准文字样式不可用。");
            TextStyleTableRecord dedicated;
            if (styles.Has(WallAnnotationTextStyleName))
            {
                var existingId = styles[WallAnnotationTextStyleName];
                dedicated = transaction.GetObject(
                    existingId, OpenMode.ForWrite) as TextStyleTableRecord;
                if (dedicated == null || dedicated.IsErased)
                    throw new InvalidOperationException("挡墙专用文字样式不可用。");
                using (var expectedStyle = CreateWallAnnotationTextStyleClone(standard))
                    dedicated.CopyFrom(expectedStyle);
                return existingId;
            }
            styles.UpgradeOpen();
            var created = CreateWallAnnotationTextStyleClone(standard);
            var newStyleId = styles.Add(created);
            transaction.AddNewlyCreatedDBObject(created, true);
            return newStyleId;
        }

        /// <summary>
        /// Clones Standard, renames it and sets XScale to the wall width factor; the caller owns
        /// the clone.
        /// </summary>
        private static TextStyleTableRecord CreateWallAnnotationTextStyleClone(
            TextStyleTableRecord standard)
        {
            var clone = standard.Clone() as TextStyleTableRecord;
            if (clone == null)
                throw new InvalidOperationException("无法复制当前图纸的标准文字样式。");
            clone.Name = WallAnnotationTextStyleName;
            clone.XScale = WallAnnotationWidthFactor;
            return clone;
        }

        /// <summary>
        /// Returns the annotation layer, failing if it exists but is erased or locked. Otherwise it
        /// upgrades the table to write and adds a new layer with default properties.
        /// </summary>
        private static ObjectId GetWallAnnotationLayerId(
            Transaction transaction, Database database)
        {
            var layers = transaction.GetObject(
                database.LayerTableId, OpenMode.ForRead) as LayerTable;
            if (layers == null) throw new InvalidOperationException("无法打开图层表。");
            if (layers.Has(WallAnnotationLayerName))
            {
                var existingId = layers[WallAnnotationLayerName];
                var existing = transaction.GetObject(
                    existingId, OpenMode.ForRead) as LayerTableRecord;
                if (existing == null || existing.IsErased || existing.IsLocked)
                    throw new InvalidOperationException("挡墙专用标注图层不可用或已锁定。");
                return existingId;
            }
            layers.UpgradeOpen();
            var record = new LayerTableRecord();
            record.Name = WallAnnotationLayerName;
            var id = layers.Add(record);
            transaction.AddNewlyCreatedDBObject(record, true);
            return id;
        }

        /// <summary>
        /// Adds drawing-unit offsets to the origin without scaling; used for layout output.
        /// </summary>
        private static AcGeo.Point3d DrawingPoint(AcGeo.Point3d origin, double x, double y)
        {
            return origin.Add(new AcGeo.Vector3d(x, y, 0.0));
        }

        /// <summary>
        /// Converts plan coordinates to drawing space: x is scaled, y is measured from the baseline
        /// and scaled, and z is taken from the origin. Example: y 105 with baseline 100 becomes the
        /// scaled value of 5, added to origin.Y.
        /// </summary>
        private static AcGeo.Point3d ToPoint(
            AcGeo.Point3d origin,
            double x,
            double y,
            double scale,
            double baselineElevation)
        {
            return new AcGeo.Point3d(
                origin.X + RetainingWallElevationPlanBuilder.ToCadDrawingUnits(x, scale),
                origin.Y + RetainingWallElevationPlanBuilder.ToCadDrawingUnits(y - baselineElevation, scale),
                origin.Z);
        }
    }
}
