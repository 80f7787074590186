/*
 * Joins open curve pieces into one vertex chain; each vertex's bulge describes the span to the
 * next vertex. Connect copies each piece that has at least two vertices and takes the first as the
 * chain. It then repeatedly attaches the remaining piece whose endpoint lies nearest to either end
 * of the chain, reversing the piece when its far end is the nearer one. Ends that touch exactly
 * share one vertex, and small gaps get a straight span. CurveMergeSplinePrecision is separate: it
 * checks a discretisation interval and turns a length into a vertex count, and
 * CurveMergeConnectionResult returns either vertices or a diagnostic message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CadRoadReferenceCenterline.Domain;

namespace CadRoadReferenceCenterline.Algorithms
{
    /// <summary>
    /// 合并结果中的一个顶点：位置和通往下一顶点的凸度（0 为直线段）。
    /// </summary>
    public sealed class CurveMergeVertex
    {
        public CurveMergeVertex(Point2D point, double bulge)
        {
            Point = point;
            Bulge = bulge;
        }

        public Point2D Point { get; }

        /// <summary>
        /// Settable because Connect zeroes the bulge of each piece's last vertex, which would
        /// otherwise describe an arc toward whatever vertex is joined after it.
        /// </summary>
        public double Bulge { get; set; }
    }

    /// <summary>
    /// 一个参与合并的源对象，按其自身方向排列的顶点。
    /// </summary>
    public sealed class CurveMergeSourceSegment
    {
        public CurveMergeSourceSegment(IEnumerable<CurveMergeVertex> vertices, bool isClosed)
        {
            if (vertices == null) throw new ArgumentNullException("vertices");
            // ToList reads the sequence once; the vertex objects stay shared with the caller,
            // which is why Connect builds new ones before changing bulges.
            Vertices = vertices.ToList().AsReadOnly();
            IsClosed = isClosed;
        }

        public IList<CurveMergeVertex> Vertices { get; }

        public bool IsClosed { get; }
    }

    /// <summary>
    /// 样条离散精度：0.01 到 5 CAD图纸单位，按真实弧长等分（含两端点）。
    /// </summary>
    public static class CurveMergeSplinePrecision
    {
        public const double MinimumInterval = 0.01;
        public const double MaximumInterval = 5.0;

        public static bool IsValid(double interval)
        {
            // Both bounds are inclusive; positive infinity fails the upper bound and NaN is
            // rejected by the first test.
            return !double.IsNaN(interval) && interval >= MinimumInterval && interval <= MaximumInterval;
        }

        public static bool TryGetVertexCount(double length, double interval, out int count, out string error)
        {
            count = 0;
            error = string.Empty;
            if (!IsValid(interval))
            {
                error = "样条离散精度必须为 0.01 到 5 CAD图纸单位；未生成多段线。";
                return false;
            }
            if (double.IsNaN(length) || double.IsInfinity(length) || length <= 0)
            {
                error = "样条长度无效；未生成多段线。";
                return false;
            }
            // The number of equal spans, rounded up so no span exceeds the interval: length 10 at
            // interval 3 gives 3.33, so 4 spans and 5 vertices. Subtracting 1e-9 stops a ratio
            // that should be whole but comes out as, say, 4.0000000001 from becoming 5 spans.
            double segments = Math.Ceiling(length / interval - 1e-9);
            // Checked before the cast to int, which could not hold a larger value.
            if (segments + 1 > int.MaxValue)
            {
                error = "样条离散后的顶点过多，请增大离散精度；未生成多段线。";
                return false;
            }
            // A very short length can give 0 spans (1e-12 at interval 0.01 turns negative after
            // the epsilon and rounds up to 0), so the count is raised to the two endpoints.
            count = Math.Max(2, (int)segments + 1);
            return true;
        }
    }

    public sealed class CurveMergeConnectionResult
    {
        private CurveMergeConnectionResult(bool isSuccess, string diagnostic, IList<CurveMergeVertex> vertices)
        {
            IsSuccess = isSuccess;
            Diagnostic = diagnostic;
            Vertices = vertices;
        }

        public bool IsSuccess { get; }

        public string Diagnostic { get; }

        public IList<CurveMergeVertex> Vertices { get; }

        internal static CurveMergeConnectionResult Success(IList<CurveMergeVertex> vertices)
        {
            return new CurveMergeConnectionResult(true, string.Empty, vertices);
        }

        internal static CurveMergeConnectionResult Failure(string diagnostic)
        {
            // Failure carries an empty vertex array rather than null.
            return new CurveMergeConnectionResult(false, diagnostic, new CurveMergeVertex[0]);
        }
    }

    /// <summary>
    /// 将源对象首尾相接连成一条链（必要时反向）：端点精确重合时去重；不重合且间距不超过 10 时增加直线连接；
    /// 超过 10 整次拒绝。
    /// </summary>
    public static class CurveMergeConnector
    {
        /// <summary>
        /// Compared with &gt;, so a gap of exactly 10 drawing units is still joined.
        /// </summary>
        public const double MaximumConnectionGap = 10.0;

        public static CurveMergeConnectionResult Connect(IList<CurveMergeSourceSegment> segments)
        {
            if (segments == null) throw new ArgumentNullException("segments");
            // Checked over all inputs before any filtering, so a single closed piece rejects the
            // whole call.
            if (segments.Any(s => s.IsClosed)) return CurveMergeConnectionResult.Failure("闭合对象不能参与常用曲线合并；未生成多段线。");
            List<List<CurveMergeVertex>> pending = segments
                .Where(s => s.Vertices.Count >= 2)
                .Select(s => s.Vertices.Select(v => new CurveMergeVertex(v.Point, v.Bulge)).ToList())
                .ToList();
            if (pending.Count == 0) return CurveMergeConnectionResult.Failure("没有可合并的曲线；未生成多段线。");

            List<CurveMergeVertex> chain = pending[0];
            // Every piece's last vertex gets bulge 0 because the span leaving it is either a
            // straight connector or is removed along with a duplicate vertex.
            chain[chain.Count - 1].Bulge = 0;
            pending.RemoveAt(0);
            while (pending.Count > 0)
            {
                int bestIndex = 0;
                bool bestAppend = true, bestReverse = false;
                double bestDistance = double.MaxValue;
                for (int i = 0; i < pending.Count; i++)
                {
                    List<CurveMergeVertex> candidate = pending[i];
                    Point2D start = candidate[0].Point, end = candidate[candidate.Count - 1].Point;
                    // Four orientations are tried for each piece, in this order: chain end to
                    // piece start (append as is), chain end to piece end (append reversed), chain
                    // start to piece end (prepend as is), chain start to piece start (prepend
                    // reversed). Consider keeps only strictly smaller distances, so ties go to the
                    // earlier piece and then to the earlier orientation.
                    Consider(chain[chain.Count - 1].Point.DistanceTo(start), i, true, false);
                    Consider(chain[chain.Count - 1].Point.DistanceTo(end), i, true, true);
                    Consider(chain[0].Point.DistanceTo(end), i, false, false);
                    Consider(chain[0].Point.DistanceTo(start), i, false, true);
                }
                // Greedy: only the best remaining pairing is checked, and one gap above the limit
                // fails the whole merge even after other pieces were joined.
                if (bestDistance > MaximumConnectionGap)
                {
                    return CurveMergeConnectionResult.Failure("曲线端点最小间距 " +
                        bestDistance.ToString("0.###", CultureInfo.InvariantCulture) + " 超过 10，无法连接；未生成多段线。");
                }

                // In the prepend-reversed case the reversed piece now ends at its original start,
                // which is the point nearest chain[0].
                List<CurveMergeVertex> next = bestReverse ? Reverse(pending[bestIndex]) : pending[bestIndex];
                pending.RemoveAt(bestIndex);
                // Needed for pieces used as is; Reverse already ends a reversed piece with bulge
                // 0.
                next[next.Count - 1].Bulge = 0;
                if (bestAppend)
                {
                    // Only an exact 0 counts as touching. The chain's last vertex, whose bulge is
                    // 0, is dropped, and the piece's first vertex keeps its bulge into the piece.
                    if (bestDistance == 0) chain.RemoveAt(chain.Count - 1);
                    chain.AddRange(next);
                }
                else
                {
                    // Mirror of the append case: the piece's last vertex is dropped and chain[0]
                    // keeps its bulge into the old chain.
                    if (bestDistance == 0) next.RemoveAt(next.Count - 1);
                    next.AddRange(chain);
                    chain = next;
                }

                // Local function that updates the best-candidate variables of the current loop
                // pass.
                void Consider(double distance, int index, bool append, bool reverse)
                {
                    if (distance >= bestDistance) return;
                    bestDistance = distance;
                    bestIndex = index;
                    bestAppend = append;
                    bestReverse = reverse;
                }
            }
            return CurveMergeConnectionResult.Success(chain.AsReadOnly());
        }

        /// <summary>反向顶点序列：点序倒置，每段凸度随段移动并取反。</summary>
        private static List<CurveMergeVertex> Reverse(IList<CurveMergeVertex> vertices)
        {
            // Example for A(b0), B(b1), C(b2): the result is C(-b1), B(-b0), A(0). The span B→C
            // becomes C→B, so its bulge moves to C and its sign flips to keep the same arc; the
            // input's last bulge b2 is dropped.
            int n = vertices.Count;
            var result = new List<CurveMergeVertex>(n);
            for (int k = 0; k < n; k++)
            {
                result.Add(new CurveMergeVertex(vertices[n - 1 - k].Point, k < n - 1 ? -vertices[n - 2 - k].Bulge : 0));
            }
            return result;
        }
    }
}
