/*
 * Helpers for the area query. They pick the clicked region among the regions that contain the pick
 * point and find a single small gap between loose curve endpoints. They also derive a default gap
 * tolerance from the linear display precision. A gap is reported as two indices into the caller's
 * endpoint list.
 */
using System;
using System.Collections.Generic;

namespace CadRoadReferenceCenterline.Algorithms
{
    /// <summary>投影边界曲线的一个端点（UCS 平面坐标）及其曲线序号。</summary>
    public sealed class AreaBoundaryEndpoint
    {
        public AreaBoundaryEndpoint(double x, double y, int curveIndex)
        {
            X = x;
            Y = y;
            CurveIndex = curveIndex;
        }

        public double X { get; private set; }
        public double Y { get; private set; }
        public int CurveIndex { get; private set; }
    }

    /// <summary>推断断口：两个端点在端点列表中的序号。</summary>
    public sealed class AreaBoundaryGapCandidate
    {
        public AreaBoundaryGapCandidate(int firstEndpointIndex, int secondEndpointIndex)
        {
            FirstEndpointIndex = firstEndpointIndex;
            SecondEndpointIndex = secondEndpointIndex;
        }

        public int FirstEndpointIndex { get; private set; }
        public int SecondEndpointIndex { get; private set; }
    }

    /// <summary>面积查询的边界规则：选取包含点击点的区域、唯一微小断口与按显示精度的默认断口容差。</summary>
    public static class AreaBoundaryGapCore
    {
        /// <summary>包含点击点的区域中面积最小者为所点区域；要求唯一时只接受恰好一个。</summary>
        public static bool TrySelectContainingRegion(List<double> containingAreas, bool requireExactlyOne, out int index)
        {
            index = -1;
            // Null, empty, or, when uniqueness is required, anything but exactly one area returns
            // false with index -1.
            if (containingAreas == null || containingAreas.Count == 0 || (requireExactlyOne && containingAreas.Count != 1))
            {
                return false;
            }
            for (int i = 0; i < containingAreas.Count; i++)
            {
                // Strict less-than keeps the first of equal areas; areas 50, 12, 30 select index
                // 1.
                if (index < 0 || containingAreas[i] < containingAreas[index])
                {
                    index = i;
                }
            }
            return true;
        }

        /// <summary>
        /// 悬空端点（不与其它端点重合）之间距离大于重合容差且不超过断口容差的端点对，
        /// 只有恰好一对、且其端点不参与其它端点对时才作为断口。
        /// </summary>
        public static bool TrySelectUniqueGap(
            List<AreaBoundaryEndpoint> endpoints,
            double equalPointTolerance,
            double gapTolerance,
            out AreaBoundaryGapCandidate gap)
        {
            gap = null;
            var dangling = new List<int>();
            // An endpoint is dangling when no other endpoint lies within equalPointTolerance of
            // it; the list must not be null.
            for (int i = 0; i < endpoints.Count; i++)
            {
                bool joined = false;
                for (int j = 0; j < endpoints.Count && !joined; j++)
                {
                    joined = j != i && Distance(endpoints[i], endpoints[j]) <= equalPointTolerance;
                }
                if (!joined)
                {
                    dangling.Add(i);
                }
            }

            AreaBoundaryGapCandidate found = null;
            for (int a = 0; a < dangling.Count; a++)
            {
                for (int b = a + 1; b < dangling.Count; b++)
                {
                    double distance = Distance(endpoints[dangling[a]], endpoints[dangling[b]]);
                    // Coinciding pairs and pairs farther apart than gapTolerance are skipped. With
                    // tolerances 1e-6 and 0.01, two dangling ends 0.005 apart form the gap.
                    if (distance <= equalPointTolerance || distance > gapTolerance)
                    {
                        continue;
                    }
                    // A second qualifying pair makes the gap ambiguous and returns false, whether
                    // or not the pairs share an endpoint.
                    if (found != null)
                    {
                        return false;
                    }
                    found = new AreaBoundaryGapCandidate(dangling[a], dangling[b]);
                }
            }
            gap = found;
            return found != null;
        }

        /// <summary>长度单位显示精度对应的容差：十进制类单位为 10^-LUPREC，建筑/分数单位为 1/2^LUPREC。</summary>
        public static double CalculateDisplayResolutionTolerance(int linearUnits, int linearPrecision)
        {
            // Precision is clamped to 0 through 8. Units 4 with precision 4 give 0.0625, units 2
            // with precision 4 give 0.0001, and precision 12 is treated as 8.
            int precision = Math.Max(0, Math.Min(8, linearPrecision));
            return linearUnits == 4 || linearUnits == 5 ? 1.0 / Math.Pow(2.0, precision) : Math.Pow(10.0, -precision);
        }

        private static double Distance(AreaBoundaryEndpoint first, AreaBoundaryEndpoint second)
        {
            double dx = second.X - first.X;
            double dy = second.Y - first.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
