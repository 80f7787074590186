/*
 * Two AutoCAD text-editing commands that change only drawing objects inside a single transaction.
 * RDTEXTCENTER takes one exact DBText and a rectangle picked by the user, then moves the text's
 * anchor to the rectangle's center. RDTEXTTOMTEXT takes several exact DBTexts and puts them in
 * reading order through TextToMTextContentBuilder, using their extents. If all share the same
 * display properties, it writes one MText and erases the originals. Every early return or
 * exception happens before Commit, and disposing an uncommitted transaction rolls it back, so the
 * drawing changes fully or not at all.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using CadRoadReferenceCenterline.Algorithms;
using CadRoadReferenceCenterline.Plugin;

namespace CadRoadReferenceCenterline.Commands
{
    /// <summary>
    /// 文字编辑工具。以下命令只修改用户明确选中的对象，并将所有图形修改放在事务中。
    /// </summary>
    public sealed class TextToolsCommands
    {
        /// <summary>
        /// 将用户选中的单行文字的插入点移动到指定矩形的几何中心。
        /// </summary>
        [CommandMethod("RDTEXTCENTER", CommandFlags.UsePickSet)]
        public void CenterSingleLineText()
        {
            // With no active drawing there is no editor to prompt on, so the command ends
            // silently.
            Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null) { return; }
            Editor editor = document.Editor;

            PromptEntityOptions entityPrompt = new PromptEntityOptions("\n请选择一条单行文字: ");
            entityPrompt.SetRejectMessage("\n只能选择单行文字（TEXT）。");
            // The prompt's exact-match allowed class and the lambda's exact-type test both require
            // DBText itself, not a derived type.
            entityPrompt.AddAllowedClass(typeof(DBText), true);
            ObjectId textId;
            if (!CommandPreselection.TrySelectSingle(
                document,
                entity => entity.GetType() == typeof(DBText),
                () => editor.GetEntity(entityPrompt),
                out textId))
            {
                return;
            }

            Point3d center;
            if (!RectangleCenterPicker.TryPick(
                document,
                "\n请指定矩形第一个角点: ",
                "\n请指定矩形另一个对角点: ",
                out center)) { return; }
            // When this check fails, the command ends before any transaction is opened, so nothing
            // is modified.
            if (!CommandPreselection.IsCurrent(document))
            {
                return;
            }

            using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
            {
                try
                {
                    // The text is opened for read first, so the erased and locked-layer checks can
                    // return without a write open. Returning inside the using block discards the
                    // uncommitted transaction.
                    DBText text = transaction.GetObject(textId, OpenMode.ForRead) as DBText;
                    if (text == null || text.IsErased)
                    {
                        editor.WriteMessage("\n所选单行文字已不存在或不可读。");
                        return;
                    }
                    if (IsLockedLayer(transaction, text.LayerId))
                    {
                        editor.WriteMessage("\n所选单行文字位于锁定图层，未移动。");
                        return;
                    }

                    // The object is upgraded to write only after both checks pass.
                    text.UpgradeOpen();
                    // The calculator receives two flags: left horizontal mode and baseline
                    // vertical mode. When it returns true, Position is set directly. Otherwise
                    // AlignmentPoint is set, and AdjustAlignment recomputes the dependent Position
                    // against the database.
                    if (TextRectangleCenterCalculator.ShouldUsePosition(
                        text.HorizontalMode == TextHorizontalMode.TextLeft,
                        text.VerticalMode == TextVerticalMode.TextBase))
                    {
                        text.Position = center;
                    }
                    else
                    {
                        text.AlignmentPoint = center;
                        text.AdjustAlignment(document.Database);
                    }

                    transaction.Commit();
                    editor.WriteMessage("\n已将单行文字的定位点移到指定矩形的几何中心。");
                }
                catch (System.Exception exception)
                {
                    // The exception is caught before Commit, so the move is rolled back when the
                    // transaction is disposed.
                    editor.WriteMessage("\n单行文字居中失败，图形未修改：" + exception.Message);
                }
            }
        }

        /// <summary>
        /// 通过选择框将单行文字合并为一个多行文字，并保留原文字的对象属性。
        /// </summary>
        [CommandMethod("RDTEXTTOMTEXT", CommandFlags.UsePickSet)]
        public void ConvertSingleLineTextsToMText()
        {
            Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null) { return; }
            Editor editor = document.Editor;

            ObjectId[] selectedIds;
            if (!CommandPreselection.TrySelectMany(
                document,
                entity => entity.GetType() == typeof(DBText),
                () =>
                {
                    PromptSelectionOptions options = new PromptSelectionOptions
                    {
                        MessageForAdding = "\n请选择要合并为多行文字的单行文字: ",
                    };
                    // The DXF start filter limits the prompt to TEXT entities; the lambda
                    // additionally requires the exact DBText type.
                    SelectionFilter filter = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "TEXT") });
                    return editor.GetSelection(options, filter);
                },
                out selectedIds)) { return; }

            using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
            {
                try
                {
                    var candidates = new List<TextToMTextCandidate>();
                    var selectedObjectIds = new HashSet<ObjectId>();
                    foreach (ObjectId id in selectedIds)
                    {
                        // Duplicate ids are skipped. Without this, OrderCandidates would fail on a
                        // repeated handle key.
                        if (!selectedObjectIds.Add(id)) { continue; }

                        DBText text = transaction.GetObject(id, OpenMode.ForRead) as DBText;
                        // Erased or non-DBText objects are skipped silently rather than aborting
                        // the command.
                        if (text == null || text.IsErased) { continue; }
                        // A single text on a locked layer aborts the whole conversion, so no
                        // partial merge happens.
                        if (IsLockedLayer(transaction, text.LayerId))
                        {
                                editor.WriteMessage("\n所选文字位于锁定图层，未转换且未删除原文字。");
                            return;
                        }

                        candidates.Add(new TextToMTextCandidate(text, CreateReadingSource(text, id)));
                    }
                    if (candidates.Count == 0)
                    {
                        editor.WriteMessage("\n未找到可编辑的单行文字；未转换且未删除原文字。");
                        return;
                    }

                    // Reading order is computed on the plain source records only. OrderCandidates
                    // then maps the result back to the DBText objects through each record's handle
                    // key.
                    IList<TextToMTextSource> orderedSources = TextToMTextContentBuilder.OrderForReading(
                        candidates.ConvertAll(candidate => candidate.Source));
                    List<TextToMTextCandidate> orderedCandidates = OrderCandidates(candidates, orderedSources);

                    // The first text in reading order is the template for every copied property
                    // and for the MText position.
                    DBText first = orderedCandidates[0].Text;
                    foreach (TextToMTextCandidate candidate in orderedCandidates)
                    {
                        // Any mismatch with the template aborts the command, which leaves the
                        // transaction uncommitted.
                        if (!HasSameDisplayProperties(first, candidate.Text))
                        {
                            editor.WriteMessage("\n所选文字的图层、颜色、线型、文字样式、高度、旋转或法向不一致；为避免猜测富文本格式，未转换且未删除原文字。");
                            return;
                        }
                    }

                    // Every text is reopened for write before the MText is created. If one has
                    // become unusable, the exception reaches the catch while nothing has been
                    // appended yet.
                    var textsToErase = new List<DBText>(orderedCandidates.Count);
                    foreach (TextToMTextCandidate candidate in orderedCandidates)
                    {
                        DBText text = transaction.GetObject(candidate.Text.ObjectId, OpenMode.ForWrite) as DBText;
                        if (text == null || text.IsErased)
                        {
                            throw new InvalidOperationException("所选文字已不可编辑。");
                        }
                        textsToErase.Add(text);
                    }

                    MText mtext = CreateMText(first, TextToMTextContentBuilder.BuildContents(orderedSources));
                    BlockTableRecord currentSpace = (BlockTableRecord)transaction.GetObject(
                        document.Database.CurrentSpaceId, OpenMode.ForWrite);
                    currentSpace.AppendEntity(mtext);
                    transaction.AddNewlyCreatedDBObject(mtext, true);
                    // Appending and registering the MText should have given it a database id. A
                    // null id throws, so the erase below never runs.
                    if (mtext.ObjectId.IsNull)
                    {
                        throw new InvalidOperationException("未能将多行文字加入当前空间。");
                    }

                    // The originals are erased only after the MText is in the current space. Both
                    // changes commit together or not at all.
                    foreach (DBText text in textsToErase)
                    {
                        text.Erase();
                    }
                    transaction.Commit();
                    editor.WriteMessage("\n已将 " + (textsToErase.Count) + " 个单行文字合并为一个多行文字。");
                }
                catch (System.Exception exception)
                {
                    editor.WriteMessage("\n转换失败，未删除任何原文字：" + exception.Message);
                }
            }
        }

        /// <summary>
        /// Returns false when the id does not open as a LayerTableRecord, so an unreadable layer
        /// does not block editing.
        /// </summary>
        private static bool IsLockedLayer(Transaction transaction, ObjectId layerId)
        {
            LayerTableRecord layer = transaction.GetObject(layerId, OpenMode.ForRead) as LayerTableRecord;
            return layer != null && layer.IsLocked;
        }

        /// <summary>
        /// Builds the ordering record from the text's geometric extents. For extents Y from 10 to
        /// 13.5, the vertical center is 11.75 and the visual height is 3.5. If reading the extents
        /// throws, the insertion point and absolute height set above are kept. The handle string
        /// becomes the stable key; the raw Height is passed alongside the visual height.
        /// </summary>
        private static TextToMTextSource CreateReadingSource(DBText text, ObjectId objectId)
        {
            Point3d position = text.Position;
            double left = position.X;
            double verticalCenter = position.Y;
            double visualHeight = Math.Abs(text.Height);
            try
            {
                Extents3d extents = text.GeometricExtents;
                left = extents.MinPoint.X;
                verticalCenter = (extents.MinPoint.Y + extents.MaxPoint.Y) / 2.0;
                visualHeight = Math.Abs(extents.MaxPoint.Y - extents.MinPoint.Y);
            }
            catch (System.Exception)
            {
                // 继续使用插入点和文字高度估算。
            }
            return new TextToMTextSource(
                objectId.Handle.ToString(),
                left,
                verticalCenter,
                text.Height,
                visualHeight,
                text.TextString);
        }

        /// <summary>
        /// Keys are ordinal handle strings. Add throws on a repeated key, and the indexer throws if
        /// orderedSources holds a key not among the candidates. Either exception is caught by the
        /// caller's catch and nothing is committed.
        /// </summary>
        private static List<TextToMTextCandidate> OrderCandidates(List<TextToMTextCandidate> candidates, IList<TextToMTextSource> orderedSources)
        {
            var candidatesByKey = new Dictionary<string, TextToMTextCandidate>(StringComparer.Ordinal);
            foreach (TextToMTextCandidate candidate in candidates)
            {
                candidatesByKey.Add(candidate.Source.StableKey, candidate);
            }

            var ordered = new List<TextToMTextCandidate>(orderedSources.Count);
            foreach (TextToMTextSource source in orderedSources)
            {
                ordered.Add(candidatesByKey[source.StableKey]);
            }
            return ordered;
        }

        /// <summary>
        /// Heights, rotations and normal components are compared with exact double equality, so 2.5
        /// and 2.5000001 count as different.
        /// </summary>
        private static bool HasSameDisplayProperties(DBText first, DBText candidate)
        {
            return first.LayerId == candidate.LayerId
                && Equals(first.Color, candidate.Color)
                && first.LinetypeId == candidate.LinetypeId
                && first.TextStyleId == candidate.TextStyleId
                && first.Height == candidate.Height
                && first.Rotation == candidate.Rotation
                && first.Normal.X == candidate.Normal.X
                && first.Normal.Y == candidate.Normal.Y
                && first.Normal.Z == candidate.Normal.Z;
        }

        /// <summary>
        /// The text's up direction is the Y axis rotated by the text rotation about Z, then mapped
        /// from the text's normal plane to world coordinates. With a top-left attachment, the
        /// MText's top edge sits one text height above the first insertion point. For example,
        /// rotation 0, normal +Z, position (100,50,0) and height 2.5 give location (100,52.5,0).
        /// </summary>
        private static MText CreateMText(DBText first, string contents)
        {
            Vector3d up = Vector3d.YAxis.RotateBy(first.Rotation, Vector3d.ZAxis).TransformBy(Matrix3d.PlaneToWorld(first.Normal));
            var mtext = new MText
            {
                Attachment = AttachmentPoint.TopLeft,
                Normal = first.Normal,
                Location = first.Position + up * first.Height,
                TextHeight = first.Height,
                TextStyleId = first.TextStyleId,
            };
            // Entity properties are copied from the template after construction, and Contents is
            // assigned last.
            mtext.LayerId = first.LayerId;
            mtext.Color = first.Color;
            mtext.LinetypeId = first.LinetypeId;
            mtext.LinetypeScale = first.LinetypeScale;
            mtext.LineWeight = first.LineWeight;
            mtext.Rotation = first.Rotation;
            mtext.Contents = contents;
            return mtext;
        }

        /// <summary>
        /// Pairs each opened DBText with its ordering record, so the sorted records can be mapped
        /// back to drawing objects.
        /// </summary>
        private sealed class TextToMTextCandidate
        {
            public TextToMTextCandidate(DBText text, TextToMTextSource source)
            {
                Text = text;
                Source = source;
            }

            public DBText Text { get; private set; }
            public TextToMTextSource Source { get; private set; }
        }
    }
}
