/*
 * Provides three AutoCAD commands that read drawing geometry and add annotation or report totals.
 * RDCOORDMARK runs a prompt loop driven by CoordinateAnnotationPromptFlow until a mark point is
 * clicked, then asks for a leader elbow and an orientation point, measures two temporary texts to
 * lay out the label, and commits the texts and leader lines in one transaction. RDCALCSUM sums the
 * numbers found in selected TEXT and MTEXT and can insert the total as new text. RDAREA traces a
 * net region around each picked seed point, can add one inferred gap line after the user confirms
 * it, highlights the region with transient graphics and adds up the projected areas.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using CadRoadReferenceCenterline.Algorithms;
using CadRoadReferenceCenterline.CoreSettings;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace CadRoadReferenceCenterline.Commands
{
    /// <summary>
    /// Command methods are instance methods but every helper is static, and the class holds no
    /// fields, so each command run keeps all of its state in locals.
    /// </summary>
    public sealed class QueryAndMarkCommands
    {
        /// <summary>
        /// Settings are loaded once per run. The stored text height seeds the prompt flow and is
        /// written back only after the size sub-prompt accepts a value.
        /// </summary>
        [CommandMethod("RDCOORDMARK", CommandFlags.Modal)]
        public void DrawCoordinateAnnotation()
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document == null) return;
            var editor = document.Editor;
            var settingsStore = new SettingsStore(SettingsStore.GetDefaultPath());
            var settings = settingsStore.Load();
            var prompt = new CoordinateAnnotationPromptFlow(settings.CoordinateMarkTextHeight);

            // The flow works as a state machine. SelectPoint shows the point prompt, and every
            // other action that is not Complete falls through to the text height prompt further
            // down.
            while (prompt.Action != CoordinateAnnotationPromptAction.Complete)
            {
                if (prompt.Action == CoordinateAnnotationPromptAction.SelectPoint)
                {
                    // AllowArbitraryInput lets typed text that is neither a point nor a keyword
                    // come back for inline height parsing. AllowNone stops Enter from ending the
                    // prompt; the None case is reported and the prompt is shown again.
                    var options = new PromptPointOptions("\n选择标注点或 [设置文字大小(S)] <" +
                        prompt.TextHeight.ToString("0.###", CultureInfo.InvariantCulture) + ">: ")
                    {
                        AllowArbitraryInput = true,
                        AllowNone = true
                    };
                    // The message already contains the S option text, so AutoCAD must not append
                    // the keyword list a second time.
                    options.AppendKeywordsToMessage = false;
                    options.Keywords.Add("S", "设置文字大小", "设置文字大小(S)");
                    options.Keywords.Add("Pick", "点取标注点", "点取标注点");
                    // Pick is the default keyword but is not shown in the message. Choosing it
                    // only reprints the instruction and never produces a point.
                    options.Keywords.Default = "Pick";
                    PointInputObservation observation;
                    // GetObservedPoint records what the PointMonitor saw during this one GetPoint
                    // call, so a point built from keyboard input can be told apart from a mouse
                    // click.
                    var result = GetObservedPoint(editor, options, out observation);
                    if (result.Status == PromptStatus.OK)
                    {
                        // Typed text that parses as a height is tried first, but only while the
                        // flow allows inline heights. A value the flow refuses falls through to
                        // point classification.
                        var arbitrary = CoordinateAnnotationPointInputClassifier.ClassifyArbitraryText(result.StringResult);
                        if (prompt.CanAcceptInlineTextHeight &&
                            arbitrary.Kind == CoordinateAnnotationPointInputKind.InlineTextHeight &&
                            prompt.SubmitInlineTextHeight(arbitrary.TextHeight))
                        {
                            WriteFreshPointPrompt(editor, prompt.TextHeight);
                            continue;
                        }
                        // GetPoint returns UCS coordinates while the monitor sample is compared in
                        // world coordinates, so the result is transformed to world before Classify
                        // matches it against the recorded computed point.
                        var pointDecision = observation.Classify(result.Value.TransformBy(editor.CurrentUserCoordinateSystem));
                        // A keyboard-derived point can be classified as an inline height rather
                        // than a position. If the flow refuses that height, the entry is thrown
                        // away and the user has to click.
                        if (pointDecision.Kind == CoordinateAnnotationPointInputKind.InlineTextHeight)
                        {
                            if (prompt.CanAcceptInlineTextHeight && prompt.SubmitInlineTextHeight(pointDecision.TextHeight))
                            {
                                WriteFreshPointPrompt(editor, prompt.TextHeight);
                                continue;
                            }
                            editor.WriteMessage("\n请移动鼠标后单击标注点；刚才的键盘确认已忽略。");
                            continue;
                        }
                        // Any other decision that is not a mouse point is ignored, so keyboard
                        // confirmation never fixes the mark point.
                        if (pointDecision.Kind != CoordinateAnnotationPointInputKind.MousePoint)
                        {
                            editor.WriteMessage("\n请移动鼠标后单击标注点；键盘确认不会被当作坐标点。");
                            continue;
                        }
                        // The point is submitted in UCS coordinates, exactly as GetPoint returned
                        // it. It is transformed to world only later, when the entities are built.
                        prompt.SubmitPoint(ToLayoutPoint(result.Value));
                        continue;
                    }
                    if (result.Status == PromptStatus.Keyword &&
                        (string.Equals(result.StringResult, "S", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(result.StringResult, "设置文字大小", StringComparison.Ordinal)))
                    {
                        prompt.SubmitSizeKeyword();
                        continue;
                    }
                    if (result.Status == PromptStatus.Keyword &&
                        (string.Equals(result.StringResult, "Pick", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(result.StringResult, "点取标注点", StringComparison.Ordinal)))
                    {
                        editor.WriteMessage("\n请移动鼠标后单击标注点。");
                        continue;
                    }
                    // Other and Error statuses get the same inline-height attempt as an OK result.
                    // If that fails, a generic message asks for a height or a click.
                    if (result.Status == PromptStatus.Other || result.Status == PromptStatus.Error)
                    {
                        var arbitrary = CoordinateAnnotationPointInputClassifier.ClassifyArbitraryText(result.StringResult);
                        if (prompt.CanAcceptInlineTextHeight &&
                            arbitrary.Kind == CoordinateAnnotationPointInputKind.InlineTextHeight &&
                            prompt.SubmitInlineTextHeight(arbitrary.TextHeight))
                        {
                            WriteFreshPointPrompt(editor, prompt.TextHeight);
                            continue;
                        }
                        editor.WriteMessage("\n请输入正的有限文字大小，或用鼠标单击标注点。");
                        continue;
                    }
                    if (result.Status == PromptStatus.None)
                    {
                        editor.WriteMessage("\n请点击标注点；Enter、Space或右键确认不会自动取点。");
                        continue;
                    }
                    // Any remaining status, such as Cancel, ends the command without drawing
                    // anything.
                    prompt.Cancel();
                    return;
                }

                // This prompt is reached for every action other than SelectPoint. The default is
                // the current height, so Enter keeps it; the prompt options already reject zero
                // and negative input, and SubmitTextHeight still has the final say on validity.
                var sizeResult = editor.GetDouble(new PromptDoubleOptions("\n请输入文字高度 <" +
                    prompt.TextHeight.ToString("0.###", CultureInfo.InvariantCulture) + ">: ")
                {
                    AllowNegative = false,
                    AllowZero = false,
                    DefaultValue = prompt.TextHeight,
                    UseDefaultValue = true
                });
                if (sizeResult.Status == PromptStatus.Cancel)
                {
                    prompt.Cancel();
                    return;
                }
                // Non-OK statuses other than Cancel, and values the flow refuses, both re-enter
                // the loop with the same action, so the height is asked for again.
                if (sizeResult.Status != PromptStatus.OK || !prompt.SubmitTextHeight(sizeResult.Value))
                {
                    editor.WriteMessage("\n文字大小必须是正的有限数，请重新输入。");
                    continue;
                }

                // The new height is saved for later runs. If saving fails, the error is only
                // reported and the height still applies to this run.
                settings.CoordinateMarkTextHeight = prompt.TextHeight;
                try
                {
                    settingsStore.Save(settings);
                }
                catch (Exception ex)
                {
                    editor.WriteMessage("\n文字大小已应用于本次标注，但未能保存设置：" + ex.Message);
                }
                WriteFreshPointPrompt(editor, prompt.TextHeight);
            }

            // Once the loop exits, the flow is complete and MarkedPoint holds the UCS point passed
            // to SubmitPoint.
            var markedPoint = new Point3d(prompt.MarkedPoint.X, prompt.MarkedPoint.Y, prompt.MarkedPoint.Z);
            var textHeight = prompt.TextHeight;
            // This point becomes the leader elbow and the start of the separator line. Cancelling
            // here or at the next prompt returns without changing the drawing.
            var pointOptions = new PromptPointOptions("\n请指定标注位置（引线折点和横线起点）: ")
            {
                BasePoint = markedPoint,
                UseBasePoint = true
            };
            var pointResult = editor.GetPoint(pointOptions);
            if (pointResult.Status != PromptStatus.OK) return;

            var orientationOptions = new PromptPointOptions("\n移动鼠标确定标注旋转方向，单击确认: ")
            {
                BasePoint = pointResult.Value,
                UseBasePoint = true
            };
            var orientationResult = editor.GetPoint(orientationOptions);
            if (orientationResult.Status != PromptStatus.OK) return;

            Matrix3d ucsToWorld;
            CoordinateAnnotationPoint markedLayoutPoint;
            CoordinateAnnotationPoint pointerStartLayoutPoint;
            CoordinateAnnotationPoint orientationLayoutPoint;
            Vector3d normal;
            try
            {
                ucsToWorld = editor.CurrentUserCoordinateSystem;
                markedLayoutPoint = ToLayoutPoint(markedPoint);
                pointerStartLayoutPoint = ToLayoutPoint(pointResult.Value);
                orientationLayoutPoint = ToLayoutPoint(orientationResult.Value);
                // The third point supplies only a direction. Example: elbow (10,10) and
                // orientation (13,14) give a length of 5. A length at or below 1e-9, or a
                // non-finite one, cannot define a direction, so the command stops.
                var deltaX = orientationLayoutPoint.X - pointerStartLayoutPoint.X;
                var deltaY = orientationLayoutPoint.Y - pointerStartLayoutPoint.Y;
                var pointerLength = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
                if (!QueryCalculationCore.IsFinite(pointerLength) || pointerLength <= 1.0e-9)
                {
                    editor.WriteMessage("\n第三点必须与标注位置不同，以确定标注旋转方向；未生成坐标标注。");
                    return;
                }
                // The normal is the UCS Z axis expressed in world coordinates, so the labels lie
                // in the current UCS plane.
                normal = Vector3d.ZAxis.TransformBy(ucsToWorld).GetNormal();
            }
            catch (Exception ex)
            {
                editor.WriteMessage("\n无法换算当前 UCS 坐标，未生成坐标标注：" + ex.Message);
                return;
            }

            // All entities are created in this one transaction. Any early return or exception
            // disposes it without Commit, which also discards the measuring texts already
            // appended.
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                try
                {
                    // The layer is checked before anything is appended, because every new entity
                    // goes onto the current layer.
                    var layer = transaction.GetObject(document.Database.Clayer, OpenMode.ForRead) as LayerTableRecord;
                    if (layer == null || layer.IsLocked)
                    {
                        editor.WriteMessage("\n当前图层已锁定或不可用，未生成坐标标注。");
                        return;
                    }

                    var space = (BlockTableRecord)transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForWrite);
                    var textStyle = transaction.GetObject(document.Database.Textstyle, OpenMode.ForRead) as TextStyleTableRecord;
                    if (textStyle == null || textStyle.IsErased)
                    {
                        throw new InvalidOperationException("当前文字样式不可用。");
                    }

                    // The X label holds the marked point's Y value and the Y label holds its X
                    // value, both in UCS coordinates.
                    var xContent = "X=" + QueryCalculationCore.FormatCoordinate(markedPoint.Y);
                    var yContent = "Y=" + QueryCalculationCore.FormatCoordinate(markedPoint.X);
                    // Both labels are first built at the origin with zero rotation and a Z-axis
                    // normal, so their geometric extents give the unrotated width in the current
                    // style. The same entities are then moved into place rather than recreated.
                    var xTemplate = AppendMeasurableLabel(
                        space, transaction, document.Database, textHeight, xContent, TextVerticalMode.TextBottom);
                    var yTemplate = AppendMeasurableLabel(
                        space, transaction, document.Database, textHeight, yContent, TextVerticalMode.TextTop);
                    var xTextWidth = GetMeasuredTextWidth(xTemplate);
                    var yTextWidth = GetMeasuredTextWidth(yTemplate);

                    CoordinateAnnotationLayout layout;
                    // TryCreate works only in UCS layout coordinates, using the measured widths
                    // and the text height. If it fails, an exception is thrown so the transaction
                    // is not committed.
                    if (!CoordinateAnnotationLayoutCalculator.TryCreate(
                        markedLayoutPoint, pointerStartLayoutPoint, orientationLayoutPoint,
                        xTextWidth, yTextWidth, textHeight, out layout))
                    {
                        throw new InvalidOperationException("无法根据真实文字宽度生成有效标注布局。");
                    }
                    // DBText rotation is measured in the text's own plane, so the UCS direction is
                    // taken to world and then into the plane of the normal before Atan2. With the
                    // world UCS, a direction of (0,1) gives π/2.
                    var localDirection = new Vector3d(layout.DirectionX, layout.DirectionY, 0.0);
                    var worldDirection = localDirection.TransformBy(ucsToWorld).GetNormal();
                    var planeDirection = worldDirection.TransformBy(Matrix3d.WorldToPlane(normal));
                    var rotation = Math.Atan2(planeDirection.Y, planeDirection.X);
                    if (!QueryCalculationCore.IsFinite(rotation))
                    {
                        throw new InvalidOperationException("无法确定当前 UCS 内的文字旋转角。");
                    }

                    // Layout points are UCS coordinates, and each one is mapped to world
                    // coordinates for the entities.
                    var xTextPosition = ToWorldPoint(layout.XTextPoint, ucsToWorld);
                    var yTextPosition = ToWorldPoint(layout.YTextPoint, ucsToWorld);
                    var markedPointWorld = ToWorldPoint(layout.MarkedPoint, ucsToWorld);
                    var elbowPoint = ToWorldPoint(layout.ElbowPoint, ucsToWorld);
                    var separatorEndPoint = ToWorldPoint(layout.SeparatorEndPoint, ucsToWorld);

                    // Repositioning happens after measurement and reuses the template texts. The
                    // layout itself was computed from their unrotated widths.
                    PositionLabel(xTemplate, document.Database, xTextPosition, normal, rotation);
                    PositionLabel(yTemplate, document.Database, yTextPosition, normal, rotation);

                    var labelLayer = document.Database.Clayer;
                    // The first line runs from the marked point to the elbow. The second runs from
                    // the elbow along the separator to its computed end.
                    AppendLine(space, transaction, labelLayer, markedPointWorld, elbowPoint);
                    AppendLine(space, transaction, labelLayer, elbowPoint, separatorEndPoint);

                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    editor.WriteMessage("\n生成坐标标注失败，未提交任何图形：" + ex.Message);
                }
            }
        }

        /// <summary>
        /// The handler is attached only while this GetPoint runs and is removed in finally, so an
        /// exception from the prompt does not leave it subscribed. The observation is handed out
        /// even in that case.
        /// </summary>
        private static PromptPointResult GetObservedPoint(Editor editor, PromptPointOptions options, out PointInputObservation observation)
        {
            var current = new PointInputObservation();
            // Each monitor event overwrites the previous sample, so only the latest computed
            // context is kept.
            PointMonitorEventHandler observationHandler = (sender, args) => current.Observe(args == null ? null : args.Context);
            editor.PointMonitor += observationHandler;
            try
            {
                return editor.GetPoint(options);
            }
            finally
            {
                editor.PointMonitor -= observationHandler;
                observation = current;
            }
        }

        /// <summary>
        /// Holds the last monitor sample whose PointComputed was true. Classify trusts this sample
        /// only when its computed point matches the point the prompt returned.
        /// </summary>
        private sealed class PointInputObservation
        {
            private bool _hasPoint;
            private bool _fromKeyboard;
            private bool _coordinatePending;
            private Point3d _lastPoint;
            private Point3d _computedPoint;

            public void Observe(InputPointContext context)
            {
                if (context == null || !context.PointComputed) return;
                _hasPoint = true;
                // The history flags and the two points come from the same sample, so Classify
                // always sees one consistent snapshot.
                _fromKeyboard = (context.History & PointHistoryBits.FromKeyboard) == PointHistoryBits.FromKeyboard;
                _coordinatePending = (context.History & PointHistoryBits.CoordPending) != 0;
                _lastPoint = context.LastPoint;
                _computedPoint = context.ComputedPoint;
            }

            /// <summary>
            /// A result that does not match the sample, or that arrives when no sample exists, is
            /// classified as unobserved. Otherwise the shift is the 3D distance from the last point
            /// to the computed point; for example, last (0,0,0) and computed (3,4,0) give 5.
            /// </summary>
            public CoordinateAnnotationPointInputDecision Classify(Point3d result)
            {
                if (!_hasPoint || !Matches(result, _computedPoint))
                    return CoordinateAnnotationPointInputClassifier.ClassifyObservedPoint(false, false, false, 0.0);
                var deltaX = _computedPoint.X - _lastPoint.X;
                var deltaY = _computedPoint.Y - _lastPoint.Y;
                var deltaZ = _computedPoint.Z - _lastPoint.Z;
                var shift = Math.Sqrt(deltaX * deltaX + deltaY * deltaY + deltaZ * deltaZ);
                return CoordinateAnnotationPointInputClassifier.ClassifyObservedPoint(
                    true, _fromKeyboard, _coordinatePending, shift);
            }

            /// <summary>
            /// The tolerance is 1e-10 times the largest absolute coordinate of either point, and
            /// never less than 1e-10. For points near (500000, 3000000) it is 3e-4. NaN or infinite
            /// differences never match.
            /// </summary>
            private static bool Matches(Point3d left, Point3d right)
            {
                var scale = Math.Max(1.0, Math.Max(Math.Max(Math.Abs(left.X), Math.Abs(left.Y)),
                    Math.Max(Math.Abs(right.X), Math.Abs(right.Y))));
                scale = Math.Max(scale, Math.Max(Math.Abs(left.Z), Math.Abs(right.Z)));
                var tolerance = scale * 1.0e-10;
                var deltaX = left.X - right.X;
                var deltaY = left.Y - right.Y;
                var deltaZ = left.Z - right.Z;
                return QueryCalculationCore.IsFinite(deltaX) && QueryCalculationCore.IsFinite(deltaY) &&
                       QueryCalculationCore.IsFinite(deltaZ) &&
                       deltaX * deltaX + deltaY * deltaY + deltaZ * deltaZ <= tolerance * tolerance;
            }
        }

        /// <summary>
        /// Called after every accepted height change, so the next step is always shown as a mouse
        /// click.
        /// </summary>
        private static void WriteFreshPointPrompt(Editor editor, double textHeight)
        {
            editor.WriteMessage("\n文字大小已设为 " +
                textHeight.ToString("0.###", CultureInfo.InvariantCulture) + "，请移动鼠标后单击标注点。");
        }

        /// <summary>
        /// Copies coordinates unchanged; no coordinate system conversion happens here.
        /// </summary>
        private static CoordinateAnnotationPoint ToLayoutPoint(Point3d point)
        {
            return new CoordinateAnnotationPoint(point.X, point.Y, point.Z);
        }

        /// <summary>
        /// Treats the layout point as a UCS point and maps it to world with the given matrix.
        /// </summary>
        private static Point3d ToWorldPoint(CoordinateAnnotationPoint point, Matrix3d ucsToWorld)
        {
            return new Point3d(point.X, point.Y, point.Z).TransformBy(ucsToWorld);
        }

        /// <summary>
        /// Throws when the new line did not get an ObjectId. In DrawCoordinateAnnotation this
        /// aborts the whole uncommitted transaction.
        /// </summary>
        private static void AppendLine(BlockTableRecord space, Transaction transaction, ObjectId layerId,
            Point3d start, Point3d end)
        {
            var addedEntity = new Line(start, end) { LayerId = layerId };
            space.AppendEntity(addedEntity);
            transaction.AddNewlyCreatedDBObject(addedEntity, true);
            if (addedEntity.ObjectId.IsNull)
            {
                throw new InvalidOperationException("引线未能加入当前空间。");
            }
        }

        /// <summary>
        /// Appends a text used first for measuring: centred horizontally, with the given vertical
        /// mode, at the origin. It is added to the database before AdjustAlignment so that the
        /// style and justification are resolved. A null id throws.
        /// </summary>
        private static DBText AppendMeasurableLabel(
            BlockTableRecord space,
            Transaction transaction,
            Database database,
            double height,
            string content,
            TextVerticalMode verticalMode)
        {
            var addedLabel = new DBText();
            addedLabel.SetDatabaseDefaults(database);
            addedLabel.Position = Point3d.Origin;
            addedLabel.Height = height;
            addedLabel.TextString = content;
            addedLabel.LayerId = database.Clayer;
            addedLabel.TextStyleId = database.Textstyle;
            addedLabel.Normal = Vector3d.ZAxis;
            addedLabel.Rotation = 0.0;
            addedLabel.HorizontalMode = TextHorizontalMode.TextCenter;
            addedLabel.VerticalMode = verticalMode;
            addedLabel.AlignmentPoint = Point3d.Origin;
            space.AppendEntity(addedLabel);
            transaction.AddNewlyCreatedDBObject(addedLabel, true);
            if (addedLabel.ObjectId.IsNull)
            {
                throw new InvalidOperationException("坐标文字未能加入当前空间。");
            }
            addedLabel.AdjustAlignment(database);
            return addedLabel;
        }

        /// <summary>
        /// The width is the X extent of the unrotated text. A zero, negative or non-finite width
        /// throws instead of producing a layout.
        /// </summary>
        private static double GetMeasuredTextWidth(DBText label)
        {
            var extents = label.GeometricExtents;
            var width = extents.MaxPoint.X - extents.MinPoint.X;
            if (!QueryCalculationCore.IsFinite(width) || width <= 0.0)
            {
                throw new InvalidOperationException("当前文字样式未能生成有效的文字宽度。");
            }
            return width;
        }

        /// <summary>
        /// The normal and rotation are set before the points, so AdjustAlignment computes Position
        /// in the final plane from the alignment point.
        /// </summary>
        private static void PositionLabel(
            DBText label,
            Database database,
            Point3d alignmentPoint,
            Vector3d normal,
            double rotation)
        {
            label.Normal = normal;
            label.Rotation = rotation;
            label.Position = alignmentPoint;
            label.AlignmentPoint = alignmentPoint;
            label.AdjustAlignment(database);
        }

        /// <summary>
        /// Uses the pickfirst set through CommandPreselection when one is available; otherwise it
        /// prompts with a selection filter limited to TEXT and MTEXT.
        /// </summary>
        [CommandMethod("RDCALCSUM", CommandFlags.UsePickSet)]
        public void SumTextNumbers()
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document == null) return;
            var editor = document.Editor;

            ObjectId[] selectedIds;
            // The predicate accepts DBText only by exact type, so types derived from DBText, such
            // as attribute definitions, are rejected. Any MText is accepted.
            if (!CommandPreselection.TrySelectMany(document, entity =>
                    entity.GetType() == typeof(DBText) || entity is MText,
                () => editor.GetSelection(
                    new PromptSelectionOptions { MessageForAdding = "\n请选择包含数值的文字: " },
                    new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "TEXT,MTEXT") })),
                out selectedIds))
            {
                return;
            }
            var numbers = new List<double>();
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                foreach (var id in selectedIds)
                {
                    var obj = transaction.GetObject(id, OpenMode.ForRead);
                    // For MText, the Text property gives the content without formatting codes.
                    var text = obj is DBText ? ((DBText)obj).TextString : obj is MText ? ((MText)obj).Text : string.Empty;
                    numbers.AddRange(QueryCalculationCore.ExtractFiniteTextNumbers(text));
                }
            }
            // SumFinite returns the sum and the number of skipped values. The count printed first
            // includes values that were skipped.
            var sumResult = QueryCalculationCore.SumFinite(numbers);
            var sum = sumResult.Sum;
            editor.WriteMessage("\n共识别 " + numbers.Count + " 个数值，合计 = " + sum.ToString("0.########", CultureInfo.InvariantCulture));
            if (sumResult.SkippedCount > 0)
            {
                editor.WriteMessage("\n已跳过 " + sumResult.SkippedCount + " 个非有限或溢出数值。");
            }

            Point3d point;
            // The total is placed only if the user picks both rectangle corners. TryPick produces
            // the single point used for the text.
            if (!RectangleCenterPicker.TryPick(
                document,
                "\n请指定合计文字矩形第一个角点: ",
                "\n请指定合计文字矩形另一个对角点: ",
                out point))
            {
                return;
            }
            // Returns silently when IsCurrent reports false. In that case the sum has been printed
            // but no text is inserted.
            if (!CommandPreselection.IsCurrent(document)) return;
            try
            {
                // A failed insertion is reported but does not take back the printed result.
                InsertSumText(document, point, sum);
            }
            catch (System.Exception exception)
            {
                editor.WriteMessage("\n合计已完成，但插入文字失败: " + exception.Message);
            }
        }

        /// <summary>
        /// Each accepted seed adds one area. The accumulator, counters and accepted Regions persist
        /// across picks; accepted Regions are kept only to reject repeats and are disposed when the
        /// loop ends.
        /// </summary>
        [CommandMethod("RDAREA", CommandFlags.Modal)]
        public void QueryClosedArea()
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document == null) return;
            var editor = document.Editor;
            var sumAccumulator = new FiniteSumAccumulator();
            var validCount = 0;
            var skippedCount = 0;
            var acceptedRegions = new List<Region>();
            var cancelled = false;
            // The default comes from LUNITS and LUPREC. The T option can replace it for this run
            // only; the new value is never saved.
            var defaultGapTolerance = GetDefaultAreaGapTolerance();

            // Disposing the highlighter rolls back every transient, so all previews disappear when
            // the command ends, even after an exception.
            using (var highlighter = new AreaBoundaryHighlighter(document))
            {
                try
                {
                while (true)
                {
                    var options = new PromptPointOptions("\n请点选封闭区域内部点或 [断口容差(T)] <Enter结束>: ")
                    {
                        AllowNone = true
                    };
                    options.AppendKeywordsToMessage = false;
                    options.Keywords.Add("T", "断口容差", "断口容差(T)");

                    var pointResult = editor.GetPoint(options);
                    // Enter ends picking normally. Escape and other statuses set cancelled, which
                    // only changes the wording of the final total.
                    if (pointResult.Status == PromptStatus.None) break;
                    if (pointResult.Status == PromptStatus.Keyword &&
                        (string.Equals(pointResult.StringResult, "T", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(pointResult.StringResult, "断口容差", StringComparison.Ordinal)))
                    {
                        var gapOptions = new PromptDoubleOptions(
                            "\n请输入本次命令的断口容差 <" +
                            defaultGapTolerance.ToString("0.########", CultureInfo.InvariantCulture) + ">: ")
                        {
                            AllowNegative = false,
                            AllowZero = false,
                            DefaultValue = defaultGapTolerance,
                            UseDefaultValue = true
                        };
                        var gapResult = editor.GetDouble(gapOptions);
                        if (gapResult.Status == PromptStatus.Cancel)
                        {
                            cancelled = true;
                            break;
                        }
                        // An invalid entry keeps the previous tolerance instead of ending the
                        // command.
                        if (gapResult.Status == PromptStatus.OK &&
                            QueryCalculationCore.IsFinite(gapResult.Value) && gapResult.Value > 0.0)
                        {
                            defaultGapTolerance = gapResult.Value;
                            editor.WriteMessage("\n本次命令断口容差 = " +
                                defaultGapTolerance.ToString("0.########", CultureInfo.InvariantCulture) + "（图纸单位）。");
                        }
                        else
                        {
                            editor.WriteMessage("\n断口容差必须是正的有限数，已保留当前值。");
                        }
                        continue;
                    }
                    if (pointResult.Status != PromptStatus.OK)
                    {
                        cancelled = true;
                        break;
                    }

                    Region acceptedRegion;
                    Curve inferredGap;
                    string rejectionReason;
                    // On failure TryTraceSeedRegion leaves both out values null, so nothing needs
                    // disposing here.
                    if (!TryTraceSeedRegion(document, pointResult.Value, defaultGapTolerance,
                        out acceptedRegion, out inferredGap, out rejectionReason))
                    {
                        skippedCount++;
                        editor.WriteMessage("\n已跳过该点: " + rejectionReason + " 可继续点选。");
                        continue;
                    }

                    // ownershipTransferred marks the point where acceptedRegion moves into
                    // acceptedRegions. Until then the finally below disposes it, including on
                    // every continue and break inside the block. inferredGap is always disposed,
                    // because the highlighter keeps its own clone.
                    var ownershipTransferred = false;
                    try
                    {
                    // Duplicates are rejected before highlighting, so picking again inside an
                    // already counted region adds nothing.
                    if (ContainsEquivalentRegion(acceptedRegions, acceptedRegion))
                    {
                        skippedCount++;
                        editor.WriteMessage("\n已跳过该点: 此几何区域已计算，不重复累加。");
                        continue;
                    }
                    var area = acceptedRegion.Area;
                    if (!IsUsableArea(area))
                    {
                        skippedCount++;
                        editor.WriteMessage("\n已跳过该点: 面积无效或合计超出可表示范围。");
                        continue;
                    }
                    int highlightCheckpoint;
                    string highlightReason;
                    // The checkpoint is the transient count before this region. A later rejection
                    // can therefore remove only this pick's previews.
                    var highlighted = highlighter.TryHighlightRegion(
                        acceptedRegion, inferredGap, out highlightCheckpoint, out highlightReason);
                    // A region with a repaired gap counts only if the gap can be shown and the
                    // user accepts it. Without a gap, a failed highlight is only reported and the
                    // area still counts.
                    if (inferredGap != null)
                    {
                        if (!highlighted)
                        {
                            skippedCount++;
                            editor.WriteMessage("\n已跳过该点: 无法安全预览推断断口 (" + highlightReason + ")，未计入面积。");
                            continue;
                        }
                        var keywordOptions = new PromptKeywordOptions(
                            "\n红色线为临时推断补口，是否接受 [接受(A)/重选(R)] <接受>: ")
                        { AllowNone = true };
                        keywordOptions.AppendKeywordsToMessage = false;
                        keywordOptions.Keywords.Add("A", "接受", "接受(A)");
                        keywordOptions.Keywords.Add("R", "重选", "重选(R)");
                        keywordOptions.Keywords.Default = "A";
                        var decision = editor.GetKeywords(keywordOptions);
                        // Enter (status None) accepts, matching the default. R or any other result
                        // rolls the preview back; Cancel also ends picking.
                        var accepted = decision.Status == PromptStatus.None ||
                            ((decision.Status == PromptStatus.OK || decision.Status == PromptStatus.Keyword) &&
                             (string.Equals(decision.StringResult, "A", StringComparison.OrdinalIgnoreCase) ||
                              string.Equals(decision.StringResult, "接受", StringComparison.Ordinal)));
                        if (!accepted)
                        {
                            highlighter.Rollback(highlightCheckpoint);
                            if (decision.Status == PromptStatus.Cancel)
                            {
                                cancelled = true;
                                break;
                            }
                            editor.WriteMessage("\n已放弃该推断断口，请重新点选。");
                            continue;
                        }
                    }
                    else if (!highlighted)
                    {
                        editor.WriteMessage("\n面积已识别，但临时边界高亮失败: " + highlightReason + "。");
                    }
                    // The area is added last, after all decisions, so a rejected pick leaves the
                    // total untouched. If Add returns false, the highlight is rolled back and the
                    // pick is skipped.
                    if (!sumAccumulator.Add(area))
                    {
                        highlighter.Rollback(highlightCheckpoint);
                        skippedCount++;
                        editor.WriteMessage("\n已跳过该点: 面积合计超出可表示范围。");
                        continue;
                    }
                    acceptedRegions.Add(acceptedRegion);
                    ownershipTransferred = true;
                    validCount++;
                    editor.WriteMessage("\n第 " + validCount + " 个区域二维投影面积 = " +
                        area.ToString("0.########", CultureInfo.InvariantCulture) + "（图纸平方单位）。");
                    }
                    finally
                    {
                        if (!ownershipTransferred) acceptedRegion.Dispose();
                        if (inferredGap != null) inferredGap.Dispose();
                    }
                }
                }
                finally
                {
                    foreach (var acceptedRegion in acceptedRegions)
                    {
                        acceptedRegion.Dispose();
                    }
                }
            }

            // ToResult gives the final sum, which is printed together with validCount and
            // skippedCount.
            var total = sumAccumulator.ToResult();
            editor.WriteMessage((cancelled ? "\n已取消点选；已完成的二维投影面积合计 = " : "\n区域二维投影面积合计 = ") +
                total.Sum.ToString("0.########", CultureInfo.InvariantCulture) +
                "（图纸平方单位），有效 " + validCount + " 个，跳过 " + skippedCount + " 个。");
        }

        /// <summary>
        /// Prefers Editor.TraceBoundary, looked up by reflection with the signature (Point3d,
        /// bool). It falls back to TryTraceSeedRegionApi18, the only path that may infer a gap,
        /// when the method is missing, throws an AutoCAD exception, or returns curves that cannot
        /// form a net region. Any other exception becomes a reason, and partial results are
        /// disposed.
        /// </summary>
        private static bool TryTraceSeedRegion(Document document, Point3d seedPoint,
            double gapTolerance, out Region result, out Curve inferredGap, out string reason)
        {
            result = null;
            inferredGap = null;
            reason = string.Empty;
            try
            {
                DBObjectCollection boundaries;
                var traceMethod = document.Editor.GetType().GetMethod("TraceBoundary", BindingFlags.Public | BindingFlags.Instance,
                    null, new[] { typeof(Point3d), typeof(bool) }, null);
                if (traceMethod != null)
                {
                    try
                    {
                        boundaries = traceMethod.Invoke(
                            document.Editor, new object[] { seedPoint, true }) as DBObjectCollection;
                    }
                    catch (TargetInvocationException traceException)
                    {
                        // Only AutoCAD runtime failures inside TraceBoundary lead to the fallback.
                        // Other inner exceptions are rethrown to the outer catch.
                        if (traceException.InnerException is Autodesk.AutoCAD.Runtime.Exception)
                        {
                            boundaries = null;
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
                else
                {
                    return TryTraceSeedRegionApi18(document, seedPoint, gapTolerance,
                        out result, out inferredGap, out reason);
                }
                // The traced curves are disposed once a region has been built from them, whether
                // or not that succeeded.
                try
                {
                    if (TryBuildNetRegion(boundaries, out result, out reason))
                    {
                        return true;
                    }
                }
                finally
                {
                    if (boundaries != null) DisposeAll(boundaries);
                }
                return TryTraceSeedRegionApi18(document, seedPoint, gapTolerance,
                    out result, out inferredGap, out reason);
            }
            catch (Exception exception)
            {
                DisposeRegion(ref result);
                if (inferredGap != null) { inferredGap.Dispose(); inferredGap = null; }
                // Reflection wraps the real error, so the inner message is shown when there is
                // one.
                var resolved = exception is TargetInvocationException && exception.InnerException != null
                    ? exception.InnerException : exception;
                reason = "无法跟踪有效封闭区域 (" + resolved.Message + ")。";
                return false;
            }
        }

        /// <summary>
        /// Each traced curve becomes its own Region. The largest becomes the outer boundary and the
        /// others are subtracted from it as islands, smallest first; for example, loops of area
        /// 100, 10 and 4 give 100 − 4 − 10 = 86. Every Region except the returned one is disposed
        /// in finally.
        /// </summary>
        private static bool TryBuildNetRegion(DBObjectCollection boundaries,
            out Region result, out string reason)
        {
            result = null;
            reason = string.Empty;
            if (boundaries == null || boundaries.Count == 0)
            {
                reason = "该点周围未找到封闭边界。";
                return false;
            }

            var regions = new List<Region>();
            Region outer = null;
            try
            {
                foreach (DBObject boundary in boundaries)
                {
                    var loop = new DBObjectCollection();
                    loop.Add(boundary);
                    var segment = Region.CreateFromCurves(loop);
                    try
                    {
                        // A curve that does not yield exactly one Region stops the build so the
                        // caller can try the fallback.
                        if (segment.Count != 1 || !(segment[0] is Region))
                        {
                            reason = "跟踪边界不能唯一构成平面区域。";
                            return false;
                        }
                        regions.Add((Region)segment[0]);
                        // Removing the kept Region from the collection stops DisposeAll from
                        // disposing it.
                        segment.RemoveAt(0);
                    }
                    finally
                    {
                        DisposeAll(segment);
                    }
                }

                var outerIndex = 0;
                for (var i = 1; i < regions.Count; i++)
                {
                    if (regions[i].Area > regions[outerIndex].Area) outerIndex = i;
                }
                outer = regions[outerIndex];
                regions.RemoveAt(outerIndex);
                regions.Sort((first, second) => first.Area.CompareTo(second.Area));
                foreach (var hole in regions)
                {
                    outer.BooleanOperation(BooleanOperationType.BoolSubtract, hole);
                }
                if (!IsUsableArea(outer.Area))
                {
                    reason = "外边界扣除岛洞后没有有效面积。";
                    return false;
                }
                result = outer;
                // Setting outer to null hands ownership to the caller, so the finally block does
                // not dispose the result.
                outer = null;
                return true;
            }
            finally
            {
                DisposeRegion(ref outer);
                foreach (var region in regions) region.Dispose();
            }
        }

        /// <summary>
        /// Rebuilds the boundary itself. Supported curves in the current space, and the edges of
        /// existing Regions, are projected orthogonally onto the plane through the UCS origin with
        /// the UCS Z normal. Region.CreateFromCurves builds fragments and TryChooseNetRegion picks
        /// the one containing the seed. If none fits, one inferred gap line is added and the build
        /// is retried; inferredGap is returned only when that retry succeeds.
        /// </summary>
        private static bool TryTraceSeedRegionApi18(Document document, Point3d seedPoint,
            double gapTolerance, out Region result, out Curve inferredGap, out string reason)
        {
            result = null;
            inferredGap = null;
            reason = string.Empty;
            var projectedCurves = new DBObjectCollection();
            var regionFragments = new DBObjectCollection();
            Region outerRegion = null;
            try
            {
                var ucsToWorld = document.Editor.CurrentUserCoordinateSystem;
                var ucsOrigin = Point3d.Origin.TransformBy(ucsToWorld);
                var ucsNormal = Vector3d.ZAxis.TransformBy(ucsToWorld).GetNormal();
                using (var projectionPlane = new Plane(ucsOrigin, ucsNormal))
                using (var transaction = document.Database.TransactionManager.StartTransaction())
                {
                    // Every entity in the current space is scanned, not only those near the seed
                    // point.
                    foreach (ObjectId id in (BlockTableRecord)transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForRead))
                    {
                        var entity = transaction.GetObject(id, OpenMode.ForRead) as Entity;
                        TryAppendExactProjectedCurves(entity, projectionPlane, projectedCurves);
                    }
                    if (projectedCurves.Count == 0)
                    {
                        reason = "当前空间没有可精确投影到当前 UCS XY 平面的边界曲线。";
                        return false;
                    }
                    // Fragments are built from world-space projected curves, so the UCS seed is
                    // transformed to world before the containment tests.
                    var wcsSeed = seedPoint.TransformBy(ucsToWorld);

                    try
                    {
                        // A failure of CreateFromCurves is treated as having no fragments, which
                        // leads to the gap repair path.
                        regionFragments = Region.CreateFromCurves(projectedCurves);
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception)
                    {
                        DisposeAll(regionFragments);
                        regionFragments = new DBObjectCollection();
                    }
                    if (!TryChooseNetRegion(regionFragments, wcsSeed, false, out outerRegion))
                    {
                        DisposeAll(regionFragments);
                        regionFragments = new DBObjectCollection();
                        Line repairLine;
                        if (!TryCreateUniqueNonCrossingGap(projectedCurves, projectionPlane,
                                gapTolerance, out repairLine, out reason))
                        {
                            return false;
                        }
                        try
                        {
                            projectedCurves.Add(repairLine);
                            regionFragments = Region.CreateFromCurves(projectedCurves);
                            // After a repair, exactly one containing region is required, so an
                            // ambiguous repaired result is refused.
                            if (!TryChooseNetRegion(regionFragments, wcsSeed, true, out outerRegion))
                            {
                                reason = "唯一微小断口补合后仍不能唯一构成包含该点的净 Region。";
                                return false;
                            }
                            // A clone is returned because repairLine now sits in projectedCurves,
                            // which the finally block disposes.
                            inferredGap = (Curve)repairLine.Clone();
                        }
                        catch (Autodesk.AutoCAD.Runtime.Exception repairException)
                        {
                            reason = "微小断口补合后无法构成稳定平面 Region (" + repairException.Message + ")。";
                            return false;
                        }
                    }
                }
                if (outerRegion == null || !IsUsableArea(outerRegion.Area))
                {
                    reason = "无法构成包含该点的有效净区域。";
                    return false;
                }
                result = outerRegion;
                outerRegion = null;
                return true;
            }
            finally
            {
                DisposeRegion(ref outerRegion);
                DisposeAll(projectedCurves);
                DisposeAll(regionFragments);
                // When no region is returned, any gap clone is disposed, so callers never receive
                // a gap without a region.
                if (result == null && inferredGap != null)
                {
                    inferredGap.Dispose();
                    inferredGap = null;
                }
            }
        }

        /// <summary>
        /// Candidates are either the entity itself, for supported curve types, or the boundary
        /// curves from exploding a Region. Each is projected with GetOrthoProjectedCurve, and
        /// curves that cannot be projected are left out.
        /// </summary>
        private static void TryAppendExactProjectedCurves(Entity entity,
            Plane projectionPlane, DBObjectCollection projectedCurves)
        {
            if (entity == null || entity.IsErased) return;
            var candidates = new DBObjectCollection();
            try
            {
                var curve = entity as Curve;
                if (curve != null && IsRegionCurve(entity))
                {
                    candidates.Add(curve);
                }
                else
                {
                    var region = entity as Region;
                    if (region == null) return;
                    region.Explode(candidates);
                }
                foreach (DBObject candidate in candidates)
                {
                    var boundary = candidate as Curve;
                    if (boundary == null) continue;
                    try
                    {
                        var projected = boundary.GetOrthoProjectedCurve(projectionPlane);
                        if (projected != null) projectedCurves.Add(projected);
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception)
                    {
                        // 非线性解或数值条件不可用时不伪造边界，由闭合 Region 测试排除该曲线。
                    }
                }
            }
            finally
            {
                // When the entity is a Curve, the candidate is the database entity itself and must
                // not be disposed. Pieces exploded from a Region are new objects, so they are
                // disposed here.
                if (!(entity is Curve)) DisposeAll(candidates);
            }
        }

        /// <summary>
        /// Collects fragments that contain the seed strictly inside and have a positive finite
        /// area, then lets TrySelectContainingRegion pick one index, requiring a single candidate
        /// when asked. From a clone of that fragment it subtracts every other fragment that does
        /// not contain the seed and lies wholly inside it. The input fragments stay owned by the
        /// caller; only the clone is returned.
        /// </summary>
        private static bool TryChooseNetRegion(DBObjectCollection regions,
            Point3d wcsSeed, bool requireExactlyOneContainingRegion, out Region result)
        {
            result = null;
            var containingRegions = new List<Region>();
            var containingAreas = new List<double>();
            foreach (DBObject raw in regions)
            {
                var region = raw as Region;
                bool contains;
                if (region == null || !TryContainsPoint(region, wcsSeed, out contains) || !contains ||
                    !IsUsableArea(region.Area))
                {
                    continue;
                }
                containingRegions.Add(region);
                containingAreas.Add(region.Area);
            }

            int outerIndex;
            if (!AreaBoundaryGapCore.TrySelectContainingRegion(
                containingAreas, requireExactlyOneContainingRegion, out outerIndex))
            {
                return false;
            }

            // containingRegions and containingAreas are filled together, so an index into one
            // selects the matching entry in the other.
            var outer = containingRegions[outerIndex];
            Region candidate = null;
            try
            {
                candidate = (Region)outer.Clone();
                var holes = new List<Region>();
                foreach (DBObject raw in regions)
                {
                    var region = raw as Region;
                    bool contains;
                    // Fragments whose containment test fails are skipped rather than treated as
                    // holes.
                    if (region == null || ReferenceEquals(region, outer) ||
                        !TryContainsPoint(region, wcsSeed, out contains) || contains)
                    {
                        continue;
                    }
                    holes.Add(region);
                }
                holes.Sort((first, second) => first.Area.CompareTo(second.Area));
                foreach (var raw in holes)
                {
                    // 只减去完全位于外边界二维投影内部的内部环。
                    var contained = false;
                    try
                    {
                        using (var probe = (Region)raw.Clone())
                        using (var overlap = (Region)outer.Clone())
                        {
                            overlap.BooleanOperation(BooleanOperationType.BoolIntersect, probe);
                            // A fragment counts as fully inside when intersecting it with the
                            // outer region leaves its area unchanged within AreasEquivalent
                            // tolerance. A boolean failure treats it as not inside.
                            contained = AreasEquivalent(overlap.Area, probe.Area);
                        }
                    }
                    catch (Exception)
                    {
                        contained = false;
                    }
                    if (contained) candidate.BooleanOperation(BooleanOperationType.BoolSubtract, raw);
                }
                if (!IsUsableArea(candidate.Area))
                {
                    return false;
                }
                result = candidate;
                candidate = null;
                return true;
            }
            finally
            {
                DisposeRegion(ref candidate);
            }
        }

        /// <summary>
        /// Every open projected curve contributes its two endpoints, as 2D coordinates in the
        /// projection plane tagged with the curve index. endpointPoints keeps the matching 3D
        /// points at the same positions. TrySelectUniqueGap picks one endpoint pair within
        /// gapTolerance, and the resulting line is rejected if it meets any curve except at its own
        /// endpoints on their own curves.
        /// </summary>
        private static bool TryCreateUniqueNonCrossingGap(DBObjectCollection projectedCurves,
            Plane projectionPlane, double gapTolerance, out Line repairLine, out string reason)
        {
            repairLine = null;
            reason = string.Empty;
            if (!QueryCalculationCore.IsFinite(gapTolerance) || gapTolerance <= 0.0)
            {
                reason = "断口容差无效。";
                return false;
            }

            var endpoints = new List<AreaBoundaryEndpoint>();
            var endpointPoints = new List<Point3d>();
            for (var i = 0; i < projectedCurves.Count; i++)
            {
                var curve = projectedCurves[i] as Curve;
                if (curve == null) continue;
                try
                {
                    if (curve.Closed) continue; // 闭合边界通过 Region 运算处理，避免把两端投影到同一点。
                    var start = curve.StartPoint;
                    var end = curve.EndPoint;
                    var startParameter = projectionPlane.ParameterOf(start);
                    var endParameter = projectionPlane.ParameterOf(end);
                    endpoints.Add(new AreaBoundaryEndpoint(startParameter.X, startParameter.Y, i));
                    endpointPoints.Add(start);
                    endpoints.Add(new AreaBoundaryEndpoint(endParameter.X, endParameter.Y, i));
                    endpointPoints.Add(end);
                }
                catch (Autodesk.AutoCAD.Runtime.Exception)
                {
                    reason = "投影曲线的端点拓扑不可靠，不推断断口。";
                    return false;
                }
            }

            AreaBoundaryGapCandidate gap;
            if (!AreaBoundaryGapCore.TrySelectUniqueGap(
                endpoints, Tolerance.Global.EqualPoint, gapTolerance, out gap))
            {
                reason = "边界未闭合，且不存在唯一、无歧义的微小断口。";
                return false;
            }

            var firstPoint = endpointPoints[gap.FirstEndpointIndex];
            var secondPoint = endpointPoints[gap.SecondEndpointIndex];
            var firstCurveIndex = endpoints[gap.FirstEndpointIndex].CurveIndex;
            var secondCurveIndex = endpoints[gap.SecondEndpointIndex].CurveIndex;
            // The candidate line is disposed in finally unless it is handed out as repairLine.
            var candidate = new Line(firstPoint, secondPoint);
            try
            {
                // 断口必须是同一个投影平面上的新端点到端点线，不能改变任何原墙线。
                for (var i = 0; i < projectedCurves.Count; i++)
                {
                    var curve = projectedCurves[i] as Curve;
                    if (curve == null) continue;
                    var points = new Point3dCollection();
                    candidate.IntersectWith(curve, Intersect.OnBothOperands, points, IntPtr.Zero, IntPtr.Zero);
                    foreach (Point3d intersection in points)
                    {
                        // Touching is allowed only at a gap endpoint and only on the curve that
                        // endpoint came from. Any other intersection, even elsewhere on the same
                        // curve, rejects the gap.
                        var permittedStart = i == firstCurveIndex &&
                            intersection.DistanceTo(firstPoint) <= Tolerance.Global.EqualPoint;
                        var permittedEnd = i == secondCurveIndex &&
                            intersection.DistanceTo(secondPoint) <= Tolerance.Global.EqualPoint;
                        if (!permittedStart && !permittedEnd)
                        {
                            reason = "推断补口会引入新交叉，已安全拒绝。";
                            return false;
                        }
                    }
                }
                repairLine = candidate;
                candidate = null;
                return true;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception validationException)
            {
                reason = "无法可靠验证推断补口的交叉关系 (" + validationException.Message + ")。";
                return false;
            }
            finally
            {
                if (candidate != null) candidate.Dispose();
            }
        }

        /// <summary>
        /// These are the curve types accepted as boundaries; other Curve subclasses are ignored.
        /// </summary>
        private static bool IsRegionCurve(Entity entity)
        {
            return entity is Line || entity is Arc || entity is Ellipse ||
                entity is Circle || entity is Spline ||
                entity is Polyline || entity is Polyline2d || entity is Polyline3d;
        }

        /// <summary>
        /// Uses the boundary representation assembly through reflection. GetPointContainment
        /// reports containment through its second argument, an out parameter, so the value is read
        /// back from the arguments array. Only Inside counts, so a point on an edge is not
        /// contained. Any failure returns false, meaning unknown, which callers handle separately
        /// from not contained.
        /// </summary>
        private static bool TryContainsPoint(Region region, Point3d point, out bool contains)
        {
            contains = false;
            object brep = null;
            object containment = null;
            try
            {
                var assembly = Assembly.Load("acdbmgdbrep");
                var brepType = assembly.GetType("Autodesk.AutoCAD.BoundaryRepresentation.Brep", true);
                var containmentType = assembly.GetType(
                    "Autodesk.AutoCAD.BoundaryRepresentation.PointContainment", true);
                brep = Activator.CreateInstance(brepType, new object[] { region });
                var arguments = new[] { point, Enum.ToObject(containmentType, 0) };
                containment = brepType.GetMethod("GetPointContainment").Invoke(brep, arguments);
                contains = string.Equals(arguments[1].ToString(), "Inside", StringComparison.Ordinal);
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                var disposableContainment = containment as IDisposable;
                // The returned entity is disposed unless it is the Brep itself, which is disposed
                // right after.
                if (disposableContainment != null && !ReferenceEquals(disposableContainment, brep))
                {
                    disposableContainment.Dispose();
                }
                var disposableBrep = brep as IDisposable;
                if (disposableBrep != null)
                {
                    disposableBrep.Dispose();
                }
            }
        }

        /// <summary>
        /// Two regions count as the same when their areas match and their intersection has the area
        /// of each. The cheap area check avoids boolean work for most pairs.
        /// </summary>
        private static bool ContainsEquivalentRegion(IList<Region> existing, Region candidate)
        {
            foreach (var current in existing)
            {
                if (!AreasEquivalent(current.Area, candidate.Area)) continue;
                try
                {
                    using (var overlap = (Region)current.Clone())
                    using (var probe = (Region)candidate.Clone())
                    {
                        overlap.BooleanOperation(BooleanOperationType.BoolIntersect, probe);
                        if (AreasEquivalent(overlap.Area, current.Area) &&
                            AreasEquivalent(overlap.Area, candidate.Area))
                        {
                            return true;
                        }
                    }
                }
                catch (Exception)
                {
                    // 面积已经相同但布尔运算不可用时，保留为独立区域，避免错误拒绝独立重叠区。
                }
            }
            return false;
        }

        /// <summary>
        /// The tolerance is absolute 1e-8 for areas up to 1 and relative 1e-8 above that. Example:
        /// 250000 and 250000.002 differ by 0.002, which is within 0.0025, so they match.
        /// Non-positive or non-finite areas never match.
        /// </summary>
        private static bool AreasEquivalent(double first, double second)
        {
            return IsUsableArea(first) && IsUsableArea(second) &&
                   Math.Abs(first - second) <= Math.Max(1.0, Math.Max(first, second)) * 1.0e-8;
        }

        /// <summary>
        /// Disposes every object in the collection but leaves the collection itself alone.
        /// </summary>
        private static void DisposeAll(DBObjectCollection objects)
        {
            if (objects == null) return;
            foreach (DBObject item in objects) item.Dispose();
        }

        /// <summary>
        /// Clears the reference after disposing, so later finally blocks do not dispose the same
        /// Region twice.
        /// </summary>
        private static void DisposeRegion(ref Region region)
        {
            if (region == null) return;
            region.Dispose();
            region = null;
        }

        /// <summary>
        /// Falls back to 0.0001 drawing units when the system variables cannot be read or
        /// converted.
        /// </summary>
        private static double GetDefaultAreaGapTolerance()
        {
            try
            {
                var luUnits = Convert.ToInt32(Application.GetSystemVariable("LUNITS"), CultureInfo.InvariantCulture);
                var luPrec = Convert.ToInt32(Application.GetSystemVariable("LUPREC"), CultureInfo.InvariantCulture);
                return AreaBoundaryGapCore.CalculateDisplayResolutionTolerance(luUnits, luPrec);
            }
            catch (Exception)
            {
                return 0.0001;
            }
        }

        /// <summary>
        /// 以临时图形高亮净 Region 的边界。
        /// </summary>
        private sealed class AreaBoundaryHighlighter : IDisposable
        {
            private readonly Document _document;
            private readonly Autodesk.AutoCAD.GraphicsInterface.TransientManager _manager;
            /// <summary>
            /// An empty viewport list, passed unchanged to every add and erase call.
            /// </summary>
            private readonly IntegerCollection _viewports = new IntegerCollection();
            /// <summary>
            /// Holds the transients in the order they were added; checkpoints are indices into this
            /// list.
            /// </summary>
            private readonly List<Entity> _drawables = new List<Entity>();

            public AreaBoundaryHighlighter(Document document)
            {
                _document = document;
                _manager = Autodesk.AutoCAD.GraphicsInterface.TransientManager.CurrentTransientManager;
            }

            /// <summary>
            /// 高亮 Region 的所有边界环以及可选的推断补口。任何阶段失败都会撤销本次已添加的临时对象。
            /// </summary>
            public bool TryHighlightRegion(Region region, Curve inferredGap, out int checkpoint, out string reason)
            {
                // The checkpoint is taken before anything is added, so Rollback can undo exactly
                // this call's work.
                checkpoint = _drawables.Count;
                reason = string.Empty;
                var exploded = new DBObjectCollection();
                try
                {
                    region.Explode(exploded);
                    if (exploded.Count == 0)
                    {
                        reason = "净 Region 没有可显示的边界。";
                        return false;
                    }
                    while (exploded.Count > 0)
                    {
                        // Each item is removed before use, so the finally block disposes only the
                        // pieces never handed to the transient manager.
                        var item = exploded[0];
                        exploded.RemoveAt(0);
                        var drawable = item as Entity;
                        if (drawable == null)
                        {
                            item.Dispose();
                            continue;
                        }
                        drawable.ColorIndex = 2; // 亮黄色
                        bool added;
                        try
                        {
                            // If AddTransient throws, the piece is disposed here and the outer
                            // catch rolls back everything this call added.
                            added = _manager.AddTransient(
                                drawable, Autodesk.AutoCAD.GraphicsInterface.TransientDrawingMode.DirectTopmost,
                                128, _viewports);
                        }
                        catch
                        {
                            drawable.Dispose();
                            throw;
                        }
                        if (!added)
                        {
                            drawable.Dispose();
                            reason = "AutoCAD 拒绝添加净 Region 临时边界。";
                            Rollback(checkpoint);
                            return false;
                        }
                        _drawables.Add(drawable);
                    }
                    if (inferredGap != null)
                    {
                        // The preview is a clone, so the caller can dispose its inferredGap on its
                        // own.
                        var gapPreview = (Entity)inferredGap.Clone();
                        try
                        {
                            gapPreview.ColorIndex = 1; // 红色
                            if (!_manager.AddTransient(
                                    gapPreview, Autodesk.AutoCAD.GraphicsInterface.TransientDrawingMode.DirectTopmost,
                                    129, _viewports))
                            {
                                reason = "AutoCAD 拒绝添加推断断口预览。";
                                Rollback(checkpoint);
                                return false;
                            }
                            _drawables.Add(gapPreview);
                            gapPreview = null;
                        }
                        finally
                        {
                            if (gapPreview != null) gapPreview.Dispose();
                        }
                    }
                    _document.Editor.UpdateScreen();
                    return true;
                }
                catch (Exception exception)
                {
                    reason = exception.Message;
                    Rollback(checkpoint);
                    return false;
                }
                finally
                {
                    DisposeAll(exploded);
                }
            }

            /// <summary>
            /// Clamps the checkpoint to the list and walks backward, erasing, disposing and
            /// removing each transient even when erasing fails. For example, with five entries and
            /// checkpoint 3, entries 4 and 3 are removed. Screen update failures are ignored.
            /// </summary>
            public void Rollback(int checkpoint)
            {
                if (checkpoint < 0) checkpoint = 0;
                if (checkpoint > _drawables.Count) checkpoint = _drawables.Count;
                for (var i = _drawables.Count - 1; i >= checkpoint; i--)
                {
                    var drawable = _drawables[i];
                    try
                    {
                        _manager.EraseTransient(drawable, _viewports);
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        try
                        {
                            drawable.Dispose();
                        }
                        finally
                        {
                            _drawables.RemoveAt(i);
                        }
                    }
                }
                try
                {
                    _document.Editor.UpdateScreen();
                }
                catch (Exception)
                {
                }
            }

            /// <summary>
            /// Rolls back to zero, removing every transient still shown.
            /// </summary>
            public void Dispose()
            {
                Rollback(0);
            }
        }

        /// <summary>
        /// Accepts only strictly positive, finite areas.
        /// </summary>
        private static bool IsUsableArea(double area)
        {
            return QueryCalculationCore.IsFinite(area) && area > 0.0;
        }

        /// <summary>
        /// The height comes from TEXTSIZE, falling back to 2.5 when that value is not positive and
        /// finite. The text uses default justification at the picked point, on the current layer
        /// and text style.
        /// </summary>
        private static void InsertSumText(Document document, Point3d point, double sum)
        {
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                var space = (BlockTableRecord)transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForWrite);
                var height = document.Database.Textsize;
                if (!QueryCalculationCore.IsFinite(height) || height <= 0.0) height = 2.5;
                var textEntity = new DBText
                {
                    Position = point,
                    Height = height,
                    TextString = "合计 = " + sum.ToString("0.########", CultureInfo.InvariantCulture),
                    LayerId = document.Database.Clayer,
                    TextStyleId = document.Database.Textstyle
                };
                space.AppendEntity(textEntity);
                transaction.AddNewlyCreatedDBObject(textEntity, true);
                transaction.Commit();
            }
        }
    }
}
