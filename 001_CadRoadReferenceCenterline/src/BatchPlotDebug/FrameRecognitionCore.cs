using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using CadRoadReferenceCenterline.Domain;

namespace CadRoadReferenceCenterline.BatchPlot
{
    /// <summary>
    /// Turns per-entity snapshots into printable frame candidates. Recognition runs per snapshot, a
    /// search-window filter follows, then deduplication within each drawing and space. Every
    /// rejected snapshot becomes a diagnostic when the caller supplies a list.
    /// </summary>
    public static class FrameRecognitionCore
    {
        /// <summary>
        /// A null snapshots sequence counts as empty and diagnostics may be null. The sequence is
        /// enumerated twice, once for recognition and once for the trace pass, so it must yield the
        /// same items both times. The result is a read-only list from Deduplicate.
        /// </summary>
        public static IList<FrameRecognitionCandidate> Recognize(IEnumerable<FrameRecognitionSourceSnapshot> snapshots, FrameRecognitionOptions options, IList<FrameRecognitionDiagnostic> diagnostics)
        {
            if (options == null)
                throw new ArgumentNullException("options");

            // Bad options throw here, before any snapshot is read, so a half-processed batch never
            // has partial diagnostics.
            options.Validate();
            List<FrameRecognitionCandidate> candidates = new List<FrameRecognitionCandidate>();
            // A null element is not skipped. TryRecognize rejects it with NullSnapshot, and its
            // diagnostic carries an empty handle because there is no snapshot to read one from.
            foreach (FrameRecognitionSourceSnapshot snapshot in snapshots ?? new FrameRecognitionSourceSnapshot[0])
            {
                FrameRecognitionCandidate candidate;
                string rejectionCode;
                string reason;
                // On success the out rejectionCode and reason are unused. On failure the candidate
                // is null and only the code and message reach the diagnostic.
                if (TryRecognize(snapshot, options, out candidate, out rejectionCode, out reason))
                {
                    // The window check runs after recognition, so a frame outside the window
                    // passed every geometric rule. It gets its own OutsideSearchWindow code
                    // instead of a recognition code.
                    if (IsInsideSearchScope(candidate, options.SearchWindow))
                        candidates.Add(candidate);
                    else if (diagnostics != null)
                        diagnostics.Add(new FrameRecognitionDiagnostic("OutsideSearchWindow", "图框不在当前DWG/布局的WCS搜索窗口内", snapshot == null ? string.Empty : snapshot.EntityHandle));
                }
                else if (diagnostics != null)
                {
                    // The code and message come straight from the Reject call that failed, so each
                    // diagnostic names the first rule the snapshot broke.
                    diagnostics.Add(new FrameRecognitionDiagnostic(rejectionCode, reason, snapshot == null ? string.Empty : snapshot.EntityHandle));
                }
            }

            // Deduplication sees only candidates that survived both recognition and the search
            // window.
            IList<FrameRecognitionCandidate> deduplicated = Deduplicate(candidates, options);
            // This trace-only pass touches external references alone. It changes neither the
            // candidates nor the returned list.
            foreach (FrameRecognitionSourceSnapshot snapshot in snapshots ?? new FrameRecognitionSourceSnapshot[0])
            {
                if (snapshot != null && snapshot.EntityKind == FrameRecognitionEntityKind.ExternalReference)
                {
                    // True when this snapshot produced a candidate that also passed the search
                    // window. The match goes by handle, path and space rather than by object
                    // identity.
                    bool addedByTargetedRecognition = candidates.Exists(candidate => SameSnapshot(candidate, snapshot));
                    // Checked against the deduplicated list, so true means the xref candidate is
                    // part of the returned result.
                    bool returnedAfterDedup = false;
                    foreach (FrameRecognitionCandidate deduplicatedCandidate in deduplicated)
                    {
                        if (SameSnapshot(deduplicatedCandidate, snapshot)) { returnedAfterDedup = true; break; }
                    }
                    // Recognized but dropped by deduplication means a larger or higher-ranked
                    // overlapping frame in the same space was kept ahead of it.
                    if (addedByTargetedRecognition && !returnedAfterDedup)
                    {
                        BatchPlotRuntimeTrace.Write(
                            "[FRAME-REJECT]",
                            "Stage=Dedup; Reason=DuplicateOrNestedBorder; XrefName=" + snapshot.BlockName + "; Handle=" + snapshot.EntityHandle);
                    }
                    // The raw and transform stages are always written as 1. The validation,
                    // space-filter and fast-filter stages all take the same recognition flag. The
                    // added and returned stages both take the dedup flag.
                    BatchPlotRuntimeTrace.Write(
                        "[XREF-PIPELINE]",
                        "Handle=" + snapshot.EntityHandle +
                        "; RawCandidate=1; AfterTransform=1; AfterValidation=" + (addedByTargetedRecognition ? "1" : "0") +
                        "; AfterDedup=" + (returnedAfterDedup ? "1" : "0") +
                        "; AfterSpaceFilter=" + (addedByTargetedRecognition ? "1" : "0") +
                        "; AfterStandardFastFilter=" + (addedByTargetedRecognition ? "1" : "0") +
                        "; Added=" + (returnedAfterDedup ? "1" : "0") +
                        "; Returned=" + (returnedAfterDedup ? "1" : "0"));
                }
            }
            return deduplicated;
        }

        /// <summary>
        /// Matches a candidate to a snapshot by entity handle and space name, both ignoring case,
        /// and by drawing paths that BatchPlotPathKey treats as equivalent. Any null makes it
        /// false.
        /// </summary>
        private static bool SameSnapshot(FrameRecognitionCandidate candidate, FrameRecognitionSourceSnapshot snapshot)
        {
            return candidate != null &&
                candidate.SourceSnapshot != null &&
                snapshot != null &&
                string.Equals(candidate.EntityHandle, snapshot.EntityHandle, StringComparison.OrdinalIgnoreCase) &&
                BatchPlotPathKey.AreEquivalent(candidate.DrawingPath, snapshot.DrawingPath) &&
                string.Equals(candidate.SpaceName, snapshot.SpaceName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Keeps a candidate only when it is in the window's drawing and space and its axis-aligned
        /// bounds intersect the window.
        /// </summary>
        private static bool IsInsideSearchScope(FrameRecognitionCandidate candidate, BatchPlotWindowSnapshot window)
        {
            // With no window set, the scope is unrestricted and every recognized candidate is
            // kept.
            if (window == null) return true;
            return BatchPlotPathKey.AreEquivalent(candidate.DrawingPath, window.DrawingPath) &&
                string.Equals(candidate.SpaceName, window.SpaceName, StringComparison.OrdinalIgnoreCase) &&
                window.Intersects(candidate.Bounds.MinX, candidate.Bounds.MinY, candidate.Bounds.MaxX, candidate.Bounds.MaxY);
        }

        /// <summary>
        /// Public single-snapshot entry point that Recognize also uses. The out values are reset
        /// before any check, so callers never see stale data from an earlier call.
        /// </summary>
        public static bool TryRecognize(FrameRecognitionSourceSnapshot snapshot, FrameRecognitionOptions options, out FrameRecognitionCandidate candidate, out string rejectionCode, out string reason)
        {
            candidate = null;
            rejectionCode = string.Empty;
            reason = string.Empty;
            if (options == null)
                throw new ArgumentNullException("options");

            // Validation repeats here so that direct callers get the same option checks as
            // Recognize. Through Recognize it runs once per snapshot.
            options.Validate();
            if (snapshot == null)
                return Reject("NullSnapshot", "源快照为空", out rejectionCode, out reason);

            // Only block references and external references go on to geometric checks. Both share
            // one routine that differs only in which source flag it requires.
            if (snapshot.EntityKind == FrameRecognitionEntityKind.BlockReference ||
                snapshot.EntityKind == FrameRecognitionEntityKind.ExternalReference)
                return TryRecognizeBlock(snapshot, options, out candidate, out rejectionCode, out reason);

            // Unknown entities and top-level 2D polylines get a specific code saying that
            // standalone polylines are never auto-candidates. Every other kind gets the generic
            // UnsupportedEntity.
            if (snapshot.EntityKind == FrameRecognitionEntityKind.Unknown ||
                snapshot.EntityKind == FrameRecognitionEntityKind.Polyline2d)
                return Reject("IndependentPolylineNotSupported", "仅识别图框块或图框外部参照；顶层独立多段线不作为自动候选", out rejectionCode, out reason);

            return Reject("UnsupportedEntity", "不支持的实体类型", out rejectionCode, out reason);
        }

        /// <summary>
        /// Checks run in a fixed order: source and mode policy, then identity, then the
        /// verified-border evidence, then geometry, shape and aspect ratio. The first failing check
        /// names the rejection code.
        /// </summary>
        private static bool TryRecognizeBlock(FrameRecognitionSourceSnapshot snapshot, FrameRecognitionOptions options, out FrameRecognitionCandidate candidate, out string rejectionCode, out string reason)
        {
            candidate = null;
            rejectionCode = string.Empty;
            reason = string.Empty;
            bool isXref = snapshot.EntityKind == FrameRecognitionEntityKind.ExternalReference;
            // Example: with FrameSources set to BlockReferences only, an external reference gives
            // (BlockReferences & ExternalReferences) == 0 and is rejected as FrameSourceDisabled.
            BatchPlotFrameSources requiredSource = isXref ? BatchPlotFrameSources.ExternalReferences : BatchPlotFrameSources.BlockReferences;
            if ((options.FrameSources & requiredSource) == 0)
                return Reject("FrameSourceDisabled", "该块/外部参照来源未启用", out rejectionCode, out reason);
            // Manual selection never yields automatic candidates, even for an otherwise valid
            // frame.
            if (options.RecognitionMode == BatchPlotRecognitionMode.ManualSelection)
                return Reject("ManualSelectionOnly", "手动选区模式不自动生成候选", out rejectionCode, out reason);
            // In any mode but Deep, every nonzero depth is rejected here, including negative ones.
            // So in those modes the range check below only sees depth 0.
            if (options.RecognitionMode != BatchPlotRecognitionMode.Deep && snapshot.NestingDepth != 0)
                return Reject("NestedBlockRequiresDeep", "嵌套块仅由深度识别扫描", out rejectionCode, out reason);
            // In Deep mode, depth must lie within 0..MaximumNestingDepth. With the default of 8,
            // depth 9 is rejected and depth 8 passes.
            if (snapshot.NestingDepth < 0 || snapshot.NestingDepth > options.MaximumNestingDepth)
                return Reject("NestingDepthExceeded", "块嵌套深度超过安全上限", out rejectionCode, out reason);
            if (string.IsNullOrEmpty(snapshot.DrawingPath) || string.IsNullOrEmpty(snapshot.SpaceName) || string.IsNullOrEmpty(snapshot.EntityHandle))
                return Reject("MissingIdentity", "文件、布局或Handle标识不完整", out rejectionCode, out reason);

            // Snapshots without verified border evidence take the low-confidence geometry-bounds
            // route, which has its own, stricter mode and nesting rules.
            if (!snapshot.HasVerifiedOuterBorder)
                return TryRecognizeGeometryBoundsFallback(snapshot, options, isXref, out candidate, out rejectionCode, out reason);

            // Enum.IsDefined rejects cast integers with no named member. BorderKind.None counts as
            // no evidence even when HasVerifiedOuterBorder is set.
            if (!Enum.IsDefined(typeof(FrameRecognitionBorderKind), snapshot.BorderKind) || snapshot.BorderKind == FrameRecognitionBorderKind.None)
                return Reject("InvalidFrameBorderEvidence", "图框外边界证据类型缺失或未知", out rejectionCode, out reason);
            if (string.IsNullOrEmpty(snapshot.BorderEntityHandle))
                return Reject("MissingFrameBorderIdentity", "图框外边界缺少可复验的实体标识", out rejectionCode, out reason);
            if (!snapshot.IsClosed)
                return Reject("OpenFrameBorder", "定义内图框外边界未闭合", out rejectionCode, out reason);
            if (snapshot.HasCurvedSegments)
                return Reject("CurvedFrameBorder", "定义内图框外边界包含曲线段", out rejectionCode, out reason);
            if (!snapshot.IsWorldXyPlane)
                return Reject("FrameBorderNotAxisAligned", "图框外边界经完整引用变换后不位于可打印的世界XY轴对齐平面", out rejectionCode, out reason);
            // The xref-internal border rule skips the extents-deviation check below, so only true
            // external references may claim it.
            if (snapshot.UsesXrefInternalBorderRule && !isXref)
                return Reject("XrefInternalBorderEvidenceUsedByNonXref", "仅外部参照实例可使用外参内部图框证据", out rejectionCode, out reason);
            // Without the xref rule, the deviation ratio must be finite and within
            // 0..FrameBorderExtentsTolerance. The NaN that the shorter constructors pass as a
            // default fails this check.
            if (!snapshot.UsesXrefInternalBorderRule && (!FrameRecognitionOptions.IsFinite(snapshot.BorderExtentsDeviationRatio)
                || snapshot.BorderExtentsDeviationRatio < 0d
                || snapshot.BorderExtentsDeviationRatio > options.FrameBorderExtentsTolerance))
                return Reject("FrameBorderNotOuterExtent", "真实矩形边界不是定义可见几何的主外框，或与定义范围偏差超过3%", out rejectionCode, out reason);
            // A closed, straight-edged rectangle needs at least four vertices. Fewer cannot be
            // classified and would give a degenerate shoelace area.
            if (snapshot.Vertices.Count < 4)
                return Reject("FrameBorderVerticesUnavailable", "真实图框外边界顶点不足", out rejectionCode, out reason);

            // Null means some vertex coordinate was NaN or infinite. The Count check above
            // guarantees the list is not empty here.
            FrameRecognitionBounds bounds = TryCreateBounds(snapshot.Vertices);
            if (bounds == null)
                return Reject("NonFiniteCoordinate", "真实图框外边界包含NaN或无穷坐标", out rejectionCode, out reason);
            // Uses the polygon's own area, not its bounding box. Example: four collinear vertices
            // give a positive box width but a polygon area of 0, and are rejected here.
            double area = PolygonArea(snapshot.Vertices);
            if (!FrameRecognitionOptions.IsFinite(area) || area < options.MinimumArea)
                return Reject("DegenerateArea", "真实图框外边界面积退化或低于最小阈值", out rejectionCode, out reason);
            // The bounding-box test runs separately from the polygon area. A box that is thin on
            // one axis fails MinimumDimension even when its area clears MinimumArea.
            if (bounds.Width < options.MinimumDimension || bounds.Height < options.MinimumDimension || bounds.Area < options.MinimumArea)
                return Reject("TooSmall", "真实图框外边界退化或低于最小阈值", out rejectionCode, out reason);

            double confidence;
            string classifierReason;
            // The classifier's own reason text becomes the diagnostic message, so its failure
            // detail reaches the caller unchanged.
            if (!RectangularFrameClassifier.TryClassify(snapshot.Vertices, options.RectangleTolerance, out confidence, out classifierReason))
                return Reject("NotConservativeRectangle", classifierReason, out rejectionCode, out reason);
            if (!FrameRecognitionOptions.IsFinite(confidence))
                return Reject("InvalidConfidence", "矩形置信度非有限数", out rejectionCode, out reason);

            double longSide;
            double aspectRatio;
            // The policy works from the bounding-box width and height, not the vertex edges. It
            // hands back longSide and aspectRatio, and the ratio is reported in the reason below.
            if (!FrameAspectRatioPolicy.IsCommonFrameAspectRatio(bounds.Width, bounds.Height, out longSide, out aspectRatio))
                return Reject("UncommonFrameAspectRatio", "真实外框长宽比不属于允许的常用A系或2.0横幅范围", out rejectionCode, out reason);

            // Builds the human-readable reason from the source kind, the nesting level (top level
            // when depth is 0), the border kind and the ratio to three decimals. A note is added
            // when a clip boundary was present.
            reason = (isXref ? "外部参照" : "块参照") +
                (snapshot.NestingDepth > 0 ? "嵌套深度" + snapshot.NestingDepth.ToString() : "顶层") +
                "；已验证定义内真实外框(" + snapshot.BorderKind.ToString() + ")；图幅比" + aspectRatio.ToString("0.###") +
                (snapshot.UsesClipBoundary ? "；裁剪边界仅作约束" : string.Empty) + "；已验证有效外框，自动纳入打印";
            // Because HasVerifiedOuterBorder is true on this path, the candidate constructor marks
            // it selected for print.
            candidate = new FrameRecognitionCandidate(snapshot, bounds, confidence, reason);
            return true;
        }

        /// <summary>
        /// Accepts an unverified block or xref by its raw bounds alone. The resulting candidate has
        /// a fixed confidence of 0.2 and is not selected for print.
        /// </summary>
        private static bool TryRecognizeGeometryBoundsFallback(FrameRecognitionSourceSnapshot snapshot, FrameRecognitionOptions options, bool isXref, out FrameRecognitionCandidate candidate, out string rejectionCode, out string reason)
        {
            candidate = null;
            rejectionCode = string.Empty;
            reason = string.Empty;
            if (!snapshot.HasReliableGeometryBounds)
                return Reject("NoVerifiedFrameBorder", "块或外部参照没有可验证外框，也没有可靠的顶层几何范围", out rejectionCode, out reason);
            // Deep and manual-selection modes never reach a candidate through this route, so in
            // Deep mode an unverified frame is always rejected.
            if (options.RecognitionMode != BatchPlotRecognitionMode.Standard && options.RecognitionMode != BatchPlotRecognitionMode.Fast)
                return Reject("GeometryBoundsFallbackNotAllowed", "几何范围候选仅用于标准/快速模式的顶层块或外部参照", out rejectionCode, out reason);
            if (snapshot.NestingDepth != 0)
                return Reject("NestedBoundsFallbackNotAllowed", "嵌套块不能仅依靠外包范围成为候选", out rejectionCode, out reason);
            if (snapshot.UsesClipBoundary)
                return Reject("ClippedBoundsFallbackNotAllowed", "已裁剪块/外部参照不能仅依靠未裁剪外包范围成为候选", out rejectionCode, out reason);
            if (!snapshot.IsWorldXyPlane)
                return Reject("GeometryBoundsNotWorldPlane", "几何范围不在世界XY平面", out rejectionCode, out reason);
            // Exactly four vertices are required here, unlike the four-or-more on the verified
            // path, because the input is expected to be a bounding rectangle.
            if (snapshot.Vertices.Count != 4)
                return Reject("GeometryBoundsUnavailable", "顶层块/外部参照几何范围不完整", out rejectionCode, out reason);
            FrameRecognitionBounds bounds = TryCreateBounds(snapshot.Vertices);
            if (bounds == null)
                return Reject("NonFiniteCoordinate", "几何范围包含NaN或无穷坐标", out rejectionCode, out reason);
            double area = PolygonArea(snapshot.Vertices);
            if (!FrameRecognitionOptions.IsFinite(area) || area < options.MinimumArea || bounds.Width < options.MinimumDimension || bounds.Height < options.MinimumDimension || bounds.Area < options.MinimumArea)
                return Reject("DegenerateGeometryBounds", "几何范围退化或低于最小阈值", out rejectionCode, out reason);
            reason = (isXref ? "外部参照" : "块参照") + "顶层几何范围；未验证定义内真实外框，低置信候选；无法确定真实外框，自动打印已跳过";
            // Confidence 0.2 puts this below verified frames of equal area in the dedup ordering.
            // SelectedForPrint comes out false because the snapshot has no verified border.
            candidate = new FrameRecognitionCandidate(snapshot, bounds, 0.2d, reason);
            return true;
        }

        /// <summary>
        /// Greedy selection: candidates are sorted so that within each drawing and space the
        /// largest come first. Each is then kept only if no already-kept candidate in the same
        /// space counts as its duplicate.
        /// </summary>
        private static IList<FrameRecognitionCandidate> Deduplicate(IList<FrameRecognitionCandidate> source, FrameRecognitionOptions options)
        {
            List<FrameRecognitionCandidate> sorted = new List<FrameRecognitionCandidate>(source);
            // Order matters because the first of a duplicate pair wins. A larger box, or on equal
            // area a higher confidence, keeps its place over a smaller near-copy.
            sorted.Sort(CompareCandidates);
            List<FrameRecognitionCandidate> accepted = new List<FrameRecognitionCandidate>();
            for (int i = 0; i < sorted.Count; i++)
            {
                FrameRecognitionCandidate candidate = sorted[i];
                bool duplicate = false;
                // The comparison is only against accepted candidates, so a dropped candidate never
                // causes a later one to be dropped. The cost is quadratic in candidates per space.
                for (int j = 0; j < accepted.Count; j++)
                {
                    if (SameSpace(candidate, accepted[j]) && IsDuplicateOrNestedBorder(candidate.Bounds, accepted[j].Bounds, options.NestedBorderTolerance))
                    {
                        duplicate = true;
                        break;
                    }
                }
                if (!duplicate)
                    accepted.Add(candidate);
            }
            // Returned read-only, so callers can change a candidate's SelectedForPrint but cannot
            // add or remove candidates.
            return accepted.AsReadOnly();
        }

        /// <summary>
        /// Sort key: normalized path, then space name (both ordinal, ignoring case), then area and
        /// confidence descending, then handle ascending. The handle tie-break keeps the order
        /// stable for identical boxes.
        /// </summary>
        private static int CompareCandidates(FrameRecognitionCandidate first, FrameRecognitionCandidate second)
        {
            int pathComparison = StringComparer.OrdinalIgnoreCase.Compare(NormalizePath(first.DrawingPath), NormalizePath(second.DrawingPath));
            if (pathComparison != 0) return pathComparison;
            int spaceComparison = StringComparer.OrdinalIgnoreCase.Compare(first.SpaceName, second.SpaceName);
            if (spaceComparison != 0) return spaceComparison;
            // The operands are swapped on purpose so that larger areas sort first. Example: areas
            // 500 and 300 give 300.CompareTo(500) = -1, so the 500 candidate goes first.
            int areaComparison = second.Bounds.Area.CompareTo(first.Bounds.Area);
            if (areaComparison != 0) return areaComparison;
            int confidenceComparison = second.Confidence.CompareTo(first.Confidence);
            if (confidenceComparison != 0) return confidenceComparison;
            return StringComparer.OrdinalIgnoreCase.Compare(first.EntityHandle, second.EntityHandle);
        }

        private static bool SameSpace(FrameRecognitionCandidate first, FrameRecognitionCandidate second)
        {
            return string.Equals(NormalizePath(first.DrawingPath), NormalizePath(second.DrawingPath), StringComparison.OrdinalIgnoreCase)
                && string.Equals(first.SpaceName, second.SpaceName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true only when all four edges lie within the tolerance of each other.
        /// Containment alone is not enough, so a clearly smaller frame inside a larger one is kept.
        /// </summary>
        private static bool IsDuplicateOrNestedBorder(FrameRecognitionBounds first, FrameRecognitionBounds second, double relativeTolerance)
        {
            double smaller = Math.Min(Math.Min(first.Width, first.Height), Math.Min(second.Width, second.Height));
            // The tolerance scales with the shortest side of either box. Example: 841x594 against
            // 840x594.5 at 0.03 gives 594 x 0.03 = 17.82. A zero relative tolerance still allows
            // 1e-9.
            double tolerance = Math.Max(1e-9, smaller * relativeTolerance);
            bool firstContainsSecond = Contains(first, second, tolerance);
            bool secondContainsFirst = Contains(second, first, tolerance);
            // Boxes that only partly overlap fail both containment tests and are never duplicates.
            if (!firstContainsSecond && !secondContainsFirst)
                return false;
            // Continuing the example: edge differences of 1 and 0.5 are all within 17.82, so the
            // second box is a duplicate and dropped.
            return Math.Abs(first.MinX - second.MinX) <= tolerance &&
                Math.Abs(first.MinY - second.MinY) <= tolerance &&
                Math.Abs(first.MaxX - second.MaxX) <= tolerance &&
                Math.Abs(first.MaxY - second.MaxY) <= tolerance;
        }

        /// <summary>
        /// Checks that inner lies within outer once each outer edge is loosened by the tolerance.
        /// </summary>
        private static bool Contains(FrameRecognitionBounds outer, FrameRecognitionBounds inner, double tolerance)
        {
            return outer.MinX <= inner.MinX + tolerance && outer.MinY <= inner.MinY + tolerance &&
                outer.MaxX >= inner.MaxX - tolerance && outer.MaxY >= inner.MaxY - tolerance;
        }

        /// <summary>
        /// Returns null if any coordinate is not finite. Callers reject an empty list first,
        /// because then the sentinels below would remain and give a negative width.
        /// </summary>
        private static FrameRecognitionBounds TryCreateBounds(IList<Point2D> points)
        {
            // The extreme starting values ensure the first point sets every bound.
            double minimumX = double.MaxValue;
            double minimumY = double.MaxValue;
            double maximumX = double.MinValue;
            double maximumY = double.MinValue;
            for (int i = 0; i < points.Count; i++)
            {
                Point2D point = points[i];
                if (!FrameRecognitionOptions.IsFinite(point.X) || !FrameRecognitionOptions.IsFinite(point.Y))
                    return null;
                minimumX = Math.Min(minimumX, point.X);
                minimumY = Math.Min(minimumY, point.Y);
                maximumX = Math.Max(maximumX, point.X);
                maximumY = Math.Max(maximumY, point.Y);
            }
            return new FrameRecognitionBounds(minimumX, minimumY, maximumX, maximumY);
        }

        /// <summary>
        /// Shoelace formula over the closed ring; the absolute value makes the vertex winding
        /// irrelevant. Example: (0,0),(10,0),(10,10),(0,10) sums to 0+100+100+0 = 200, and the area
        /// is 100.
        /// </summary>
        private static double PolygonArea(IList<Point2D> points)
        {
            double sum = 0d;
            for (int i = 0; i < points.Count; i++)
            {
                // The modulo wraps the last vertex back to the first, closing the ring without a
                // repeated point.
                int next = (i + 1) % points.Count;
                sum += points[i].X * points[next].Y - points[next].X * points[i].Y;
            }
            return Math.Abs(sum) * 0.5d;
        }

        /// <summary>
        /// Brings paths to a full-path form so that relative and absolute spellings sort and
        /// compare alike. Null or empty maps to an empty string.
        /// </summary>
        private static string NormalizePath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return string.Empty;
            // Path.GetFullPath throws on malformed paths. The raw string is then used, so such
            // paths still sort and compare deterministically.
            try { return Path.GetFullPath(path); }
            catch (Exception) { return path; }
        }

        /// <summary>
        /// Sets both out values and returns false, so each rejection is one return statement.
        /// </summary>
        private static bool Reject(string code, string message, out string rejectionCode, out string reason)
        {
            rejectionCode = code;
            reason = message;
            return false;
        }
    }

    /// <summary>
    /// Tuning for recognition. Every numeric field is range-checked by Validate before use, so
    /// out-of-range settings throw instead of silently changing results.
    /// </summary>
    public sealed class FrameRecognitionOptions
    {
        /// <summary>
        /// Defaults: 3% tolerance for rectangle, nesting and border extents; Standard mode; both
        /// frame sources; nesting up to 8; no search window.
        /// </summary>
        public FrameRecognitionOptions()
        {
            RectangleTolerance = 0.03d;
            MinimumDimension = 0.001d;
            MinimumArea = 1e-6d;
            NestedBorderTolerance = 0.03d;
            FrameBorderExtentsTolerance = 0.03d;
            RecognitionMode = BatchPlotRecognitionMode.Standard;
            FrameSources = BatchPlotFrameSources.BlockReferences | BatchPlotFrameSources.ExternalReferences;
            MaximumNestingDepth = 8;
            SearchWindow = null;
        }
        public double RectangleTolerance { get; set; }
        public double MinimumDimension { get; set; }
        public double MinimumArea { get; set; }
        public double NestedBorderTolerance { get; set; }
        public double FrameBorderExtentsTolerance { get; set; }
        public BatchPlotRecognitionMode RecognitionMode { get; set; }
        public BatchPlotFrameSources FrameSources { get; set; }
        public int MaximumNestingDepth { get; set; }
        public BatchPlotWindowSnapshot SearchWindow { get; set; }

        internal void Validate()
        {
            // Rectangle tolerance must be strictly between 0 and 0.25. The nesting and extents
            // tolerances below may be 0 but still stay under 0.25.
            if (!IsFinite(RectangleTolerance) || RectangleTolerance <= 0d || RectangleTolerance >= 0.25d) throw new ArgumentOutOfRangeException("RectangleTolerance");
            if (!IsFinite(MinimumDimension) || MinimumDimension <= 0d) throw new ArgumentOutOfRangeException("MinimumDimension");
            if (!IsFinite(MinimumArea) || MinimumArea <= 0d) throw new ArgumentOutOfRangeException("MinimumArea");
            if (!IsFinite(NestedBorderTolerance) || NestedBorderTolerance < 0d || NestedBorderTolerance >= 0.25d) throw new ArgumentOutOfRangeException("NestedBorderTolerance");
            if (!IsFinite(FrameBorderExtentsTolerance) || FrameBorderExtentsTolerance < 0d || FrameBorderExtentsTolerance >= 0.25d) throw new ArgumentOutOfRangeException("FrameBorderExtentsTolerance");
            if (!Enum.IsDefined(typeof(BatchPlotRecognitionMode), RecognitionMode)) throw new ArgumentOutOfRangeException("RecognitionMode");
            BatchPlotFrameSources allowedSources = BatchPlotFrameSources.BlockReferences | BatchPlotFrameSources.ExternalReferences;
            // At least one source must be enabled and no unknown bits set. Example: an undefined
            // extra flag bit makes (FrameSources & ~allowedSources) nonzero and throws.
            if (FrameSources == BatchPlotFrameSources.None || (FrameSources & ~allowedSources) != BatchPlotFrameSources.None) throw new ArgumentOutOfRangeException("FrameSources");
            // Depth is capped at 32 regardless of mode.
            if (MaximumNestingDepth < 0 || MaximumNestingDepth > 32) throw new ArgumentOutOfRangeException("MaximumNestingDepth");
            if (SearchWindow != null)
            {
                // The window must carry a drawing path and space name, because IsInsideSearchScope
                // compares both against every candidate.
                if (!SearchWindow.IsValid || string.IsNullOrEmpty(SearchWindow.DrawingPath) || string.IsNullOrEmpty(SearchWindow.SpaceName))
                    throw new ArgumentException("SearchWindow is invalid.", "SearchWindow");
            }
        }

        /// <summary>
        /// False for NaN and for both infinities.
        /// </summary>
        internal static bool IsFinite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }

    /// <summary>
    /// Immutable description of one drawing entity as seen by recognition: identity (path, space,
    /// handle), geometry flags, transformed vertices and border evidence. Null strings become empty
    /// and vertices are copied into a read-only list.
    /// </summary>
    public sealed class FrameRecognitionSourceSnapshot
    {
        private readonly ReadOnlyCollection<Point2D> _vertices;

        /// <summary>
        /// The shorter constructors chain to the full one. They default to no block name, depth 0,
        /// no clip, no verified border, BorderKind None, NaN deviation, no reliable bounds and no
        /// xref rule, so they can only feed paths that never use these fields.
        /// </summary>
        public FrameRecognitionSourceSnapshot(string drawingPath, string spaceName, string entityHandle, FrameRecognitionEntityKind entityKind, bool isClosed, bool hasCurvedSegments, bool isWorldXyPlane, IEnumerable<Point2D> vertices, long sourceFileLength, DateTime sourceLastWriteTimeUtc)
            : this(drawingPath, spaceName, entityHandle, entityKind, isClosed, hasCurvedSegments, isWorldXyPlane, vertices, sourceFileLength, sourceLastWriteTimeUtc, string.Empty, 0, false, false, FrameRecognitionBorderKind.None, string.Empty, double.NaN, false)
        {
        }

        public FrameRecognitionSourceSnapshot(string drawingPath, string spaceName, string entityHandle, FrameRecognitionEntityKind entityKind, bool isClosed, bool hasCurvedSegments, bool isWorldXyPlane, IEnumerable<Point2D> vertices, long sourceFileLength, DateTime sourceLastWriteTimeUtc, string blockName, int nestingDepth, bool usesClipBoundary)
            : this(drawingPath, spaceName, entityHandle, entityKind, isClosed, hasCurvedSegments, isWorldXyPlane, vertices, sourceFileLength, sourceLastWriteTimeUtc, blockName, nestingDepth, usesClipBoundary, false, FrameRecognitionBorderKind.None, string.Empty, double.NaN, false)
        {
        }

        public FrameRecognitionSourceSnapshot(string drawingPath, string spaceName, string entityHandle, FrameRecognitionEntityKind entityKind, bool isClosed, bool hasCurvedSegments, bool isWorldXyPlane, IEnumerable<Point2D> vertices, long sourceFileLength, DateTime sourceLastWriteTimeUtc, string blockName, int nestingDepth, bool usesClipBoundary, bool hasVerifiedOuterBorder, FrameRecognitionBorderKind borderKind, string borderEntityHandle, double borderExtentsDeviationRatio)
            : this(drawingPath, spaceName, entityHandle, entityKind, isClosed, hasCurvedSegments, isWorldXyPlane, vertices, sourceFileLength, sourceLastWriteTimeUtc, blockName, nestingDepth, usesClipBoundary, hasVerifiedOuterBorder, borderKind, borderEntityHandle, borderExtentsDeviationRatio, false)
        {
        }

        public FrameRecognitionSourceSnapshot(string drawingPath, string spaceName, string entityHandle, FrameRecognitionEntityKind entityKind, bool isClosed, bool hasCurvedSegments, bool isWorldXyPlane, IEnumerable<Point2D> vertices, long sourceFileLength, DateTime sourceLastWriteTimeUtc, string blockName, int nestingDepth, bool usesClipBoundary, bool hasVerifiedOuterBorder, FrameRecognitionBorderKind borderKind, string borderEntityHandle, double borderExtentsDeviationRatio, bool hasReliableGeometryBounds)
            : this(drawingPath, spaceName, entityHandle, entityKind, isClosed, hasCurvedSegments, isWorldXyPlane, vertices, sourceFileLength, sourceLastWriteTimeUtc, blockName, nestingDepth, usesClipBoundary, hasVerifiedOuterBorder, borderKind, borderEntityHandle, borderExtentsDeviationRatio, hasReliableGeometryBounds, false)
        {
        }

        public FrameRecognitionSourceSnapshot(string drawingPath, string spaceName, string entityHandle, FrameRecognitionEntityKind entityKind, bool isClosed, bool hasCurvedSegments, bool isWorldXyPlane, IEnumerable<Point2D> vertices, long sourceFileLength, DateTime sourceLastWriteTimeUtc, string blockName, int nestingDepth, bool usesClipBoundary, bool hasVerifiedOuterBorder, FrameRecognitionBorderKind borderKind, string borderEntityHandle, double borderExtentsDeviationRatio, bool hasReliableGeometryBounds, bool usesXrefInternalBorderRule)
        {
            DrawingPath = drawingPath ?? string.Empty;
            SpaceName = spaceName ?? string.Empty;
            EntityHandle = entityHandle ?? string.Empty;
            EntityKind = entityKind;
            IsClosed = isClosed;
            HasCurvedSegments = hasCurvedSegments;
            IsWorldXyPlane = isWorldXyPlane;
            // A copy is taken, so later changes to the caller's collection do not change the
            // snapshot. Null gives an empty list, which the vertex-count checks reject.
            _vertices = new List<Point2D>(vertices ?? new Point2D[0]).AsReadOnly();
            SourceFileLength = sourceFileLength;
            SourceLastWriteTimeUtc = sourceLastWriteTimeUtc;
            BlockName = blockName ?? string.Empty;
            NestingDepth = nestingDepth;
            UsesClipBoundary = usesClipBoundary;
            HasVerifiedOuterBorder = hasVerifiedOuterBorder;
            BorderKind = borderKind;
            BorderEntityHandle = borderEntityHandle ?? string.Empty;
            BorderExtentsDeviationRatio = borderExtentsDeviationRatio;
            HasReliableGeometryBounds = hasReliableGeometryBounds;
            UsesXrefInternalBorderRule = usesXrefInternalBorderRule;
        }

        public string DrawingPath { get; private set; }
        public string SpaceName { get; private set; }
        public string EntityHandle { get; private set; }
        public FrameRecognitionEntityKind EntityKind { get; private set; }
        public bool IsClosed { get; private set; }
        public bool HasCurvedSegments { get; private set; }
        public bool IsWorldXyPlane { get; private set; }
        public IList<Point2D> Vertices { get { return _vertices; } }
        public long SourceFileLength { get; private set; }
        public DateTime SourceLastWriteTimeUtc { get; private set; }
        public string BlockName { get; private set; }
        public int NestingDepth { get; private set; }
        public bool UsesClipBoundary { get; private set; }
        public bool HasVerifiedOuterBorder { get; private set; }
        public FrameRecognitionBorderKind BorderKind { get; private set; }
        public string BorderEntityHandle { get; private set; }
        public double BorderExtentsDeviationRatio { get; private set; }
        public bool HasReliableGeometryBounds { get; private set; }
        public bool UsesXrefInternalBorderRule { get; private set; }
    }

    /// <summary>
    /// Axis-aligned box. Width, height and area are derived on each read, and nothing checks that
    /// min is at most max. TryCreateBounds only builds it from at least one finite point, where
    /// that holds.
    /// </summary>
    public sealed class FrameRecognitionBounds
    {
        public FrameRecognitionBounds(double minX, double minY, double maxX, double maxY)
        {
            MinX = minX; MinY = minY; MaxX = maxX; MaxY = maxY;
        }

        public double MinX { get; private set; }
        public double MinY { get; private set; }
        public double MaxX { get; private set; }
        public double MaxY { get; private set; }
        /// <summary>
        /// Width and Height are not clamped, so a box built with min greater than max gives a
        /// negative width.
        /// </summary>
        public double Width { get { return MaxX - MinX; } }
        public double Height { get { return MaxY - MinY; } }
        public double Area { get { return Width * Height; } }
    }

    /// <summary>
    /// A recognized frame tied to its source snapshot. Path, space and handle read through to the
    /// snapshot, so the candidate and snapshot always agree on identity.
    /// </summary>
    public sealed class FrameRecognitionCandidate
    {
        public FrameRecognitionCandidate(FrameRecognitionSourceSnapshot sourceSnapshot, FrameRecognitionBounds bounds, double confidence, string reason)
        {
            if (sourceSnapshot == null) throw new ArgumentNullException("sourceSnapshot");
            if (bounds == null) throw new ArgumentNullException("bounds");
            SourceSnapshot = sourceSnapshot;
            Bounds = bounds;
            Confidence = confidence;
            Reason = reason ?? string.Empty;
            // Only verified borders start selected. Geometry-bounds fallbacks start unselected,
            // and callers may change the flag later.
            SelectedForPrint = sourceSnapshot.HasVerifiedOuterBorder;
        }

        public string DrawingPath { get { return SourceSnapshot.DrawingPath; } }
        public string SpaceName { get { return SourceSnapshot.SpaceName; } }
        public string EntityHandle { get { return SourceSnapshot.EntityHandle; } }
        public FrameRecognitionBounds Bounds { get; private set; }
        public double Confidence { get; private set; }
        public string Reason { get; private set; }
        public FrameRecognitionSourceSnapshot SourceSnapshot { get; private set; }
        public bool SelectedForPrint { get; set; }
    }

    /// <summary>
    /// One rejection record: a code, a message and the entity handle, with null values turned into
    /// empty strings.
    /// </summary>
    public sealed class FrameRecognitionDiagnostic
    {
        public FrameRecognitionDiagnostic(string code, string message, string entityHandle)
        {
            Code = code ?? string.Empty; Message = message ?? string.Empty; EntityHandle = entityHandle ?? string.Empty;
        }

        public string Code { get; private set; }
        public string Message { get; private set; }
        public string EntityHandle { get; private set; }
    }
}
