/*
 * Finds a drawing's outer border as exactly four Line entities forming a rectangle that hugs a
 * given effective extent, and tests whether a normal and its vertex heights lie on the world XY
 * plane. TrySelectOuterFourLineRectangle keeps segments lying along the extent's edges and tries
 * every four-segment combination. Each combination goes through TryBuildFourLineRectangle, which
 * clusters endpoints into a closed four-node loop and hands it to RectangularFrameClassifier, and
 * is then scored with CalculateOuterDeviationRatio. The largest surviving rectangle wins unless a
 * different line set gives the same bounds. Failures return false with a reason string rather than
 * throwing.
 */
using System;
using System.Collections.Generic;
using CadRoadReferenceCenterline.Domain;

namespace CadRoadReferenceCenterline.BatchPlot
{
    /// <summary>
    /// Holds a segment's endpoints and entity handle; a null handle becomes an empty string so
    /// JoinIdentities can sort and join handles without null checks.
    /// </summary>
    public sealed class FrameRecognitionLineSegment
    {
        public FrameRecognitionLineSegment(
            Point2D start,
            Point2D end,
            string entityHandle)
        {
            Start = start;
            End = end;
            EntityHandle = entityHandle ?? String.Empty;
        }

        public Point2D Start { get; private set; }
        public Point2D End { get; private set; }
        public string EntityHandle { get; private set; }
    }

    /// <summary>
    /// Resolves the outer border as one complete four-Line rectangle.
    /// </summary>
    public static class FrameRecognitionBorderGeometry
    {
        /// <summary>
        /// Returns true only when exactly one set of four Lines forms the largest rectangle close
        /// to the extent. The out parameters are reset to empty values first so callers see defined
        /// outputs on every failure path.
        /// </summary>
        public static bool TrySelectOuterFourLineRectangle(
            IList<FrameRecognitionLineSegment> source,
            FrameRecognitionBounds effectiveGeometry,
            double extentsTolerance,
            double rectangleTolerance,
            out IList<Point2D> orderedVertices,
            out string entityIdentity,
            out string reason)
        {
            orderedVertices = new Point2D[0];
            entityIdentity = String.Empty;
            reason = String.Empty;
            // extentsTolerance is a ratio of the extent's shorter side, so it must be finite and
            // non-negative; rectangleTolerance is not checked here and is passed unchanged to the
            // classifier.
            if (source == null ||
                effectiveGeometry == null ||
                !IsFinite(extentsTolerance) ||
                extentsTolerance < 0.0)
            {
                reason = "四Line主外框输入无效";
                return false;
            }

            double minimumSpan = Math.Min(
                effectiveGeometry.Width,
                effectiveGeometry.Height);
            if (!IsFinite(minimumSpan) || minimumSpan <= 1E-9)
            {
                reason = "定义有效范围退化";
                return false;
            }

            // The absolute edge tolerance scales with the extent but never drops below
            // WorldPlaneTolerance. Example: a 400 x 300 extent with extentsTolerance 0.01 gives
            // minimumSpan 300 and tolerance max(1E-8, 3) = 3 units.
            var tolerance = Math.Max(
                FrameRecognitionGeometryPolicy.WorldPlaneTolerance,
                minimumSpan * extentsTolerance);
            var eligible = new List<FrameRecognitionLineSegment>();
            foreach (var item in source)
            {
                if (item == null)
                {
                    continue;
                }

                // A horizontal edge must be nearly level, span at least the width minus two
                // tolerances, and start within tolerance of the bottom or top. Only Start is
                // compared with MinY/MaxY and its X position is not compared at all; the later
                // deviation check on the built rectangle covers placement. With the example above,
                // a line needs length of at least 394 and a Y within 3 of an edge.
                bool horizontalEdge =
                    Math.Abs(item.Start.Y - item.End.Y) <= tolerance &&
                    Math.Abs(
                        item.Start.X - item.End.X) >= effectiveGeometry.Width - tolerance * 2.0 &&
                    (Math.Abs(
                        item.Start.Y - effectiveGeometry.MinY) <= tolerance ||
                     Math.Abs(
                        item.Start.Y - effectiveGeometry.MaxY) <= tolerance);
                bool verticalEdge =
                    Math.Abs(item.Start.X - item.End.X) <= tolerance &&
                    Math.Abs(
                        item.Start.Y - item.End.Y) >= effectiveGeometry.Height - tolerance * 2.0 &&
                    (Math.Abs(
                        item.Start.X - effectiveGeometry.MinX) <= tolerance ||
                     Math.Abs(
                        item.Start.X - effectiveGeometry.MaxX) <= tolerance);
                if (horizontalEdge || verticalEdge)
                {
                    eligible.Add(item);
                }
            }

            // Fewer than four edge lines cannot close a rectangle. The upper limit of 12 keeps the
            // search at no more than C(12,4) = 495 combinations.
            if (eligible.Count < 4)
            {
                reason = "定义外沿不足四条可验证Line";
                return false;
            }
            if (eligible.Count > 12)
            {
                reason = "定义外沿Line候选过多，无法唯一验证";
                return false;
            }

            var candidates = new List<FourLineCandidate>();
            // The strictly increasing indices a < b < c < d visit each unordered set of four
            // eligible lines exactly once.
            for (int a = 0; a < eligible.Count - 3; a++)
            {
                for (int b = a + 1; b < eligible.Count - 2; b++)
                {
                    for (int c = b + 1; c < eligible.Count - 1; c++)
                    {
                        for (int d = c + 1; d < eligible.Count; d++)
                        {
                            var selected = new[]
                            {
                                eligible[a],
                                eligible[b],
                                eligible[c],
                                eligible[d]
                            };
                            IList<Point2D> vertices;
                            string error;
                            if (!TryBuildFourLineRectangle(
                                    selected,
                                    rectangleTolerance,
                                    out vertices,
                                    out error))
                            {
                                continue;
                            }

                            var bounds = Bounds(vertices);
                            double deviation = CalculateOuterDeviationRatio(
                                bounds,
                                effectiveGeometry);
                            // The ratio is measured against the candidate's own shorter side and
                            // compared with the same extentsTolerance. A degenerate candidate
                            // yields NaN and is skipped.
                            if (!IsFinite(deviation) || deviation > extentsTolerance)
                            {
                                continue;
                            }

                            candidates.Add(new FourLineCandidate(
                                vertices,
                                bounds,
                                JoinIdentities(selected)));
                        }
                    }
                }
            }

            if (candidates.Count == 0)
            {
                reason = "未形成贴近定义有效范围的严格四Line矩形";
                return false;
            }

            // Sorts by descending area, breaking ties by ordinal identity, so the chosen candidate
            // does not depend on the order in which lines arrived.
            candidates.Sort(delegate (FourLineCandidate left, FourLineCandidate right)
            {
                int comparison = right.Bounds.Area.CompareTo(left.Bounds.Area);
                return comparison == 0
                    ? String.CompareOrdinal(left.Identity, right.Identity)
                    : comparison;
            });

            // Rejects the result when another candidate has the top bounds within 1E-9 but a
            // different line set, for example when overlapping duplicate lines offer two equal
            // borders. Smaller rectangles with different bounds do not block the choice.
            for (int index = 1; index < candidates.Count; index++)
            {
                if (SameBounds(
                        candidates[0].Bounds,
                        candidates[index].Bounds) &&
                    !String.Equals(
                        candidates[0].Identity,
                        candidates[index].Identity,
                        StringComparison.Ordinal))
                {
                    reason = "同一外边存在多组四Line证据，无法唯一验证";
                    return false;
                }
            }

            orderedVertices = candidates[0].Vertices;
            entityIdentity = candidates[0].Identity;
            reason = "严格四Line主外框";
            return true;
        }

        /// <summary>
        /// Checks that the four segments are finite and non-zero, merges their endpoints into
        /// nodes, and requires a single closed four-node loop before asking the classifier whether
        /// it is rectangular.
        /// </summary>
        public static bool TryBuildFourLineRectangle(
            IList<FrameRecognitionLineSegment> source,
            double rectangleTolerance,
            out IList<Point2D> orderedVertices,
            out string reason)
        {
            orderedVertices = new Point2D[0];
            reason = String.Empty;
            if (source == null || source.Count != 4)
            {
                reason = "四Line外框必须恰好包含四条直线";
                return false;
            }

            var longestLength = 0.0;
            for (int index = 0; index < source.Count; index++)
            {
                var item = source[index];
                if (item == null ||
                    !IsFinite(item.Start.X) ||
                    !IsFinite(item.Start.Y) ||
                    !IsFinite(item.End.X) ||
                    !IsFinite(item.End.Y))
                {
                    reason = "四Line外框包含空或非有限端点";
                    return false;
                }

                var length = item.Start.DistanceTo(item.End);
                if (!IsFinite(length) || length <= 1E-9)
                {
                    reason = "四Line外框包含零长边";
                    return false;
                }

                longestLength = Math.Max(longestLength, length);
            }

            // The merge tolerance is relative to the longest side with a 1E-9 floor. Example: a
            // longest side of 400 gives 4E-6.
            var nodeTolerance = Math.Max(1E-9, longestLength * 1E-8);
            var nodes = new List<Point2D>();
            var edgeNodes = new int[4, 2];
            for (int index = 0; index < source.Count; index++)
            {
                // FindOrAddNode returns the first existing node within tolerance, so merging is
                // greedy in input order. A point near two nodes joins the earlier one.
                edgeNodes[index, 0] = FindOrAddNode(
                    nodes,
                    source[index].Start,
                    nodeTolerance);
                edgeNodes[index, 1] = FindOrAddNode(
                    nodes,
                    source[index].End,
                    nodeTolerance);
                // Both ends landing on one node means the segment shrinks to nothing once
                // endpoints are merged.
                if (edgeNodes[index, 0] == edgeNodes[index, 1])
                {
                    reason = "四Line外框端点聚类后形成零长边";
                    return false;
                }

                // Two segments joining the same pair of nodes in either direction count as a
                // duplicate edge.
                for (int previous = 0; previous < index; previous++)
                {
                    if ((edgeNodes[previous, 0] == edgeNodes[index, 0] &&
                         edgeNodes[previous, 1] == edgeNodes[index, 1]) ||
                        (edgeNodes[previous, 0] == edgeNodes[index, 1] &&
                         edgeNodes[previous, 1] == edgeNodes[index, 0]))
                    {
                        reason = "四Line外框包含重复边";
                        return false;
                    }
                }
            }

            // Four edges with no duplicates on exactly four nodes, each of degree 2, can only form
            // one four-cycle; the walk below still confirms it and yields the vertex order.
            if (nodes.Count != 4)
            {
                reason = "四Line外框不是唯一四节点单环";
                return false;
            }

            var adjacency = new List<int>[4];
            for (int index = 0; index < 4; index++)
            {
                adjacency[index] = new List<int>();
            }
            for (int edge = 0; edge < 4; edge++)
            {
                adjacency[edgeNodes[edge, 0]].Add(edgeNodes[edge, 1]);
                adjacency[edgeNodes[edge, 1]].Add(edgeNodes[edge, 0]);
            }
            for (int index = 0; index < 4; index++)
            {
                if (adjacency[index].Count != 2)
                {
                    reason = "四Line外框存在开口、T接或分叉";
                    return false;
                }
            }

            // Starting at node 0 with no previous node, each step takes the neighbour the walk did
            // not come from. The loop direction therefore follows the order in which adjacency was
            // filled.
            var path = new List<int> { 0 };
            var previousNode = -1;
            var currentNode = 0;
            while (path.Count < 4)
            {
                var next = adjacency[currentNode][0] == previousNode
                    ? adjacency[currentNode][1]
                    : adjacency[currentNode][0];
                if (path.Contains(next))
                {
                    reason = "四Line外框包含提前闭合或交叉回路";
                    return false;
                }

                path.Add(next);
                previousNode = currentNode;
                currentNode = next;
            }
            // After four nodes the last one must link back to node 0 for the loop to be closed.
            if (!adjacency[currentNode].Contains(path[0]))
            {
                reason = "四Line外框未闭合";
                return false;
            }

            var closedLoop = new List<Point2D>();
            for (int index = 0; index < 4; index++)
            {
                closedLoop.Add(nodes[path[index]]);
            }

            double maximumDeviation;
            string classifierReason;
            // The classifier's reason is passed out on success as well as failure. Its maximum
            // deviation is not used here.
            if (!RectangularFrameClassifier.TryClassify(
                    closedLoop,
                    rectangleTolerance,
                    out maximumDeviation,
                    out classifierReason))
            {
                reason = classifierReason;
                return false;
            }

            orderedVertices = closedLoop.AsReadOnly();
            reason = classifierReason;
            return true;
        }

        /// <summary>
        /// Returns the largest absolute offset of any side from the extent, divided by the border's
        /// shorter side, or NaN for null, non-finite or degenerate input. Example: a border of
        /// 0..400 x 0..300 against an extent of -2..400 x 0..303 gives offsets 2, 0, 0, 3, so 3/300
        /// = 0.01.
        /// </summary>
        public static double CalculateOuterDeviationRatio(
            FrameRecognitionBounds border,
            FrameRecognitionBounds effectiveGeometry)
        {
            if (border == null ||
                effectiveGeometry == null ||
                !IsFinite(border.MinX) ||
                !IsFinite(border.MinY) ||
                !IsFinite(border.MaxX) ||
                !IsFinite(border.MaxY) ||
                !IsFinite(effectiveGeometry.MinX) ||
                !IsFinite(effectiveGeometry.MinY) ||
                !IsFinite(effectiveGeometry.MaxX) ||
                !IsFinite(effectiveGeometry.MaxY))
            {
                return Double.NaN;
            }

            var minimumSpan = Math.Min(
                border.Width,
                border.Height);
            if (!IsFinite(minimumSpan) || minimumSpan <= 1E-9)
            {
                return Double.NaN;
            }

            var maximumOffset = Math.Max(
                Math.Max(
                    Math.Abs(border.MinX - effectiveGeometry.MinX),
                    Math.Abs(border.MinY - effectiveGeometry.MinY)),
                Math.Max(
                    Math.Abs(border.MaxX - effectiveGeometry.MaxX),
                    Math.Abs(border.MaxY - effectiveGeometry.MaxY)));
            return maximumOffset / minimumSpan;
        }

        private static int FindOrAddNode(
            IList<Point2D> nodes,
            Point2D point,
            double tolerance)
        {
            for (int index = 0; index < nodes.Count; index++)
            {
                if (nodes[index].DistanceTo(point) <= tolerance)
                {
                    return index;
                }
            }

            nodes.Add(point);
            return nodes.Count - 1;
        }

        private static bool IsFinite(double value)
        {
            return !Double.IsNaN(value) && !Double.IsInfinity(value);
        }

        /// <summary>
        /// Starts from inverted limits so that the first point sets every bound; the callers here
        /// always pass four vertices.
        /// </summary>
        private static FrameRecognitionBounds Bounds(
            IList<Point2D> points)
        {
            double minX = Double.MaxValue;
            double minY = Double.MaxValue;
            double maxX = Double.MinValue;
            double maxY = Double.MinValue;
            foreach (var point in points)
            {
                minX = Math.Min(minX, point.X);
                minY = Math.Min(minY, point.Y);
                maxX = Math.Max(maxX, point.X);
                maxY = Math.Max(maxY, point.Y);
            }

            return new FrameRecognitionBounds(
                minX,
                minY,
                maxX,
                maxY);
        }

        /// <summary>
        /// Sorting the handles ordinally before joining gives one identity for a set of four lines
        /// regardless of their order in the combination.
        /// </summary>
        private static string JoinIdentities(
            IList<FrameRecognitionLineSegment> lines)
        {
            var identities = new List<string>();
            foreach (var line in lines)
            {
                identities.Add(line.EntityHandle);
            }
            identities.Sort(StringComparer.Ordinal);
            return String.Join(
                ",",
                identities.ToArray());
        }

        /// <summary>
        /// Uses a fixed absolute 1E-9 tolerance that does not scale with the drawing's size.
        /// </summary>
        private static bool SameBounds(
            FrameRecognitionBounds first,
            FrameRecognitionBounds second)
        {
            const double tolerance = 1E-9;
            return Math.Abs(first.MinX - second.MinX) <= tolerance &&
                   Math.Abs(first.MinY - second.MinY) <= tolerance &&
                   Math.Abs(first.MaxX - second.MaxX) <= tolerance &&
                   Math.Abs(first.MaxY - second.MaxY) <= tolerance;
        }

        /// <summary>
        /// Pairs a valid rectangle's ordered vertices and bounds with its line-set identity for
        /// sorting and the ambiguity check.
        /// </summary>
        private sealed class FourLineCandidate
        {
            public FourLineCandidate(
                IList<Point2D> vertices,
                FrameRecognitionBounds bounds,
                string identity)
            {
                Vertices = vertices;
                Bounds = bounds;
                Identity = identity;
            }

            public IList<Point2D> Vertices { get; private set; }
            public FrameRecognitionBounds Bounds { get; private set; }
            public string Identity { get; private set; }
        }
    }

    /// <summary>
    /// World-plane qualification policy.
    /// </summary>
    public static class FrameRecognitionGeometryPolicy
    {
        /// <summary>
        /// Also serves as the minimum edge tolerance in TrySelectOuterFourLineRectangle.
        /// </summary>
        public const double WorldPlaneTolerance = 1E-8;

        /// <summary>
        /// Requires a finite normal within 1E-8 of (0, 0, 1) on each component, so a downward
        /// normal (0, 0, -1) fails. Every vertex Z must be finite and within 1E-8 of zero. A null
        /// or empty vertex sequence returns false, because at least one vertex must be checked.
        /// </summary>
        public static bool IsOnWorldXyPlane(
            double normalX,
            double normalY,
            double normalZ,
            System.Collections.Generic.IEnumerable<double> vertexZValues)
        {
            if (!FrameRecognitionOptions.IsFinite(normalX) ||
                !FrameRecognitionOptions.IsFinite(normalY) ||
                !FrameRecognitionOptions.IsFinite(normalZ) ||
                Math.Abs(normalX) > WorldPlaneTolerance ||
                Math.Abs(normalY) > WorldPlaneTolerance ||
                Math.Abs(normalZ - 1.0) > WorldPlaneTolerance)
            {
                return false;
            }

            var anyVertex = false;
            foreach (var value in vertexZValues ?? new double[0])
            {
                anyVertex = true;
                if (!FrameRecognitionOptions.IsFinite(value) ||
                    Math.Abs(value) > WorldPlaneTolerance)
                {
                    return false;
                }
            }
            return anyVertex;
        }
    }
}
