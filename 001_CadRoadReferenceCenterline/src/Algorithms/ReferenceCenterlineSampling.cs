/*
 * Builds a reference centerline from two road edges by sampling both edges with the same number of
 * points. ReferenceCenterlineSamplingPlan derives that number N from the longer edge's length and
 * the spacing. ReferenceCurveChainStationPlanner spreads N stations evenly over a chain of curve
 * segments and reports each as a segment index plus a distance inside that segment.
 * ReferenceCenterlineBuilder then pairs the i-th points of both edges and averages them, so the
 * two sample lists must match in count and order.
 */
using System;
using System.Collections.Generic;
using CadRoadReferenceCenterline.Domain;

namespace CadRoadReferenceCenterline.Algorithms
{
    /// <summary>
    /// RDCENTERLINE 的共同采样数：按两条边线中较长者的真实弧长和用户精度确定含两端点的采样数 N。
    /// </summary>
    public sealed class ReferenceCenterlineSamplingPlan
    {
        private ReferenceCenterlineSamplingPlan(int count)
        {
            Count = count;
        }

        public int Count { get; }

        /// <summary>
        /// Both edges use the same N, so the shorter edge gets denser spacing. Lengths 100 and
        /// 120.5 at interval 10 give ceil(12.05) = 13 spans and N = 14, so the 100-long edge is
        /// sampled every 100/13 ≈ 7.69.
        /// </summary>
        public static ReferenceCenterlineSamplingPlan Create(double firstLength, double secondLength, double interval)
        {
            if (!IsPositiveFinite(firstLength) || !IsPositiveFinite(secondLength))
                throw new ArgumentOutOfRangeException("firstLength", "道路边线长度必须为正的有限数。");
            if (!IsPositiveFinite(interval))
                throw new ArgumentOutOfRangeException("interval", "采样间距必须为正的有限数。");
            // The 1e-9 keeps a ratio that should be whole but comes out slightly above it, such as
            // 12.0000000001, from adding an extra span.
            double segments = Math.Ceiling(Math.Max(firstLength, secondLength) / interval - 1e-9);
            if (segments + 1 > int.MaxValue)
                throw new ArgumentOutOfRangeException("interval", "采样点数量过多，请增大采样间距。");
            // Raised to 2 so both ends are sampled even when the ratio rounds to 0 spans.
            return new ReferenceCenterlineSamplingPlan(Math.Max(2, (int)segments + 1));
        }

        private static bool IsPositiveFinite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value > 0;
        }
    }

    /// <summary>
    /// 一条边线链上某个采样站点的位置：所在曲线段序号及段内弧长。
    /// </summary>
    public sealed class ReferenceCurveStationLocation
    {
        public ReferenceCurveStationLocation(int segmentIndex, double localDistance)
        {
            SegmentIndex = segmentIndex;
            LocalDistance = localDistance;
        }

        public int SegmentIndex { get; }

        public double LocalDistance { get; }
    }

    /// <summary>
    /// 将首尾相接的曲线链按全链真实弧长等分为 count 个站点（含两端点），并定位到各曲线段。
    /// </summary>
    public static class ReferenceCurveChainStationPlanner
    {
        /// <summary>
        /// Segments of length 0 are accepted as long as the total is positive; count must be at
        /// least 2 so that both chain ends are stations.
        /// </summary>
        public static IList<ReferenceCurveStationLocation> CreateEqualCount(double[] segmentLengths, int count)
        {
            if (segmentLengths == null || segmentLengths.Length == 0)
                throw new ArgumentException("曲线链至少需要一段。", "segmentLengths");
            if (count < 2) throw new ArgumentOutOfRangeException("count", "采样点数量至少为 2。");
            double total = 0;
            foreach (double length in segmentLengths)
            {
                if (double.IsNaN(length) || double.IsInfinity(length) || length < 0)
                    throw new ArgumentException("曲线段长度必须为非负有限数。", "segmentLengths");
                total += length;
            }
            if (total <= 0) throw new ArgumentException("曲线链总长度必须大于 0。", "segmentLengths");

            var result = new List<ReferenceCurveStationLocation>(count);
            int segment = 0;
            double segmentStart = 0;
            // One pass: stations grow with i, so the segment cursor only ever moves forward.
            for (int i = 0; i < count; i++)
            {
                // The last station is set to total directly so that division rounding cannot leave
                // it short of the chain end. Example: total 10 and count 5 give stations 0, 2.5,
                // 5, 7.5, 10.
                double station = i == count - 1 ? total : total * i / (count - 1);
                // Strict > keeps a station that lies exactly on a boundary in the earlier segment,
                // at that segment's full length: segments [4, 6] put station 4 at segment 0,
                // distance 4. The cursor never moves past the last segment, so any overshoot lands
                // there.
                while (segment < segmentLengths.Length - 1 && station > segmentStart + segmentLengths[segment])
                {
                    segmentStart += segmentLengths[segment];
                    segment++;
                }
                // Clamped to the segment's own range to absorb floating-point drift in the running
                // start.
                double local = Math.Max(0, Math.Min(segmentLengths[segment], station - segmentStart));
                result.Add(new ReferenceCurveStationLocation(segment, local));
            }
            return result;
        }
    }

    /// <summary>
    /// 两条道路边线的等数量采样点（第二条已与第一条统一方向）。
    /// </summary>
    public sealed class ReferenceCenterlineSamplePair
    {
        public ReferenceCenterlineSamplePair(IList<Point2D> firstSamples, IList<Point2D> secondSamples)
        {
            FirstSamples = firstSamples ?? throw new ArgumentNullException("firstSamples");
            SecondSamples = secondSamples ?? throw new ArgumentNullException("secondSamples");
        }

        public IList<Point2D> FirstSamples { get; }

        public IList<Point2D> SecondSamples { get; }
    }

    /// <summary>
    /// 逐对取两边采样点的 XY 中点，得到参考中线的顶点。
    /// </summary>
    public sealed class ReferenceCenterlineBuilder
    {
        /// <summary>
        /// Pairs points by index only, so both lists must already run in the same direction.
        /// Mismatched counts or fewer than two points throw instead of returning a partial line.
        /// </summary>
        public IList<Point2D> BuildPairedSamples(IList<Point2D> firstSamples, IList<Point2D> secondSamples)
        {
            if (firstSamples == null) throw new ArgumentNullException("firstSamples");
            if (secondSamples == null) throw new ArgumentNullException("secondSamples");
            if (firstSamples.Count != secondSamples.Count)
                throw new InvalidOperationException("两条边线的采样点数量不一致，无法逐对生成中线。");
            if (firstSamples.Count < 2) throw new InvalidOperationException("参考中线至少需要两个采样点。");
            var result = new List<Point2D>(firstSamples.Count);
            for (int i = 0; i < firstSamples.Count; i++)
            {
                result.Add(Point2D.Interpolate(firstSamples[i], secondSamples[i], 0.5));
            }
            return result;
        }
    }
}
