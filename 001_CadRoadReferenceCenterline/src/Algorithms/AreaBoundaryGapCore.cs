using System;
using System.Collections.Generic;

namespace CadRoadReferenceCenterline.Algorithms
{
    /// <summary>
    /// RDAREA 的区域选择与断口推断规则（不引用 AutoCAD API）。
    /// </summary>
    public static class AreaBoundaryGapCore
    {
        /// <summary>
        /// 在包含点选位置的各区域中选最内层（面积最小）的一个；requireExactlyOne 时必须恰好一个。
        /// </summary>
        public static bool TrySelectContainingRegion(IList<double> containingAreas, bool requireExactlyOne, out int index)
        {
            index = -1;
            if (containingAreas == null || containingAreas.Count == 0) return false;
            if (requireExactlyOne && containingAreas.Count != 1) return false;
            for (int i = 0; i < containingAreas.Count; i++)
            {
                double area = containingAreas[i];
                if (!IsFinite(area) || area <= 0) continue;
                if (index < 0 || area < containingAreas[index]) index = i;
            }
            return index >= 0;
        }

        /// <summary>
        /// 悬空端点（与其他端点都不重合）中，间距大于重合容差且不超过断口容差的端点对必须恰好一对，
        /// 且两端都不属于其他候选对；否则不推断。
        /// </summary>
        public static bool TrySelectUniqueGap(IList<AreaBoundaryEndpoint> endpoints, double equalPointTolerance,
            double gapTolerance, out AreaBoundaryGapCandidate gap)
        {
            gap = null;
            if (endpoints == null || !IsFinite(equalPointTolerance) || equalPointTolerance < 0 ||
                !IsFinite(gapTolerance) || gapTolerance <= equalPointTolerance)
            {
                return false;
            }
            foreach (AreaBoundaryEndpoint endpoint in endpoints)
            {
                if (endpoint == null || !IsFinite(endpoint.X) || !IsFinite(endpoint.Y)) return false;
            }

            var dangling = new List<int>();
            for (int i = 0; i < endpoints.Count; i++)
            {
                bool joined = false;
                for (int j = 0; j < endpoints.Count && !joined; j++)
                {
                    joined = j != i && Distance(endpoints[i], endpoints[j]) <= equalPointTolerance;
                }
                if (!joined) dangling.Add(i);
            }

            AreaBoundaryGapCandidate found = null;
            for (int a = 0; a < dangling.Count; a++)
            {
                for (int b = a + 1; b < dangling.Count; b++)
                {
                    double distance = Distance(endpoints[dangling[a]], endpoints[dangling[b]]);
                    if (distance > gapTolerance) continue;
                    if (found != null) return false;
                    found = new AreaBoundaryGapCandidate(dangling[a], dangling[b], distance);
                }
            }
            gap = found;
            return found != null;
        }

        /// <summary>
        /// 当前长度单位显示精度对应的最小可见差值：小数、科学、工程制为 10^-LUPREC，
        /// 建筑、分数制为 1/2^LUPREC；LUNITS 取 1–5，LUPREC 取 0–8。
        /// </summary>
        public static double CalculateDisplayResolutionTolerance(int linearUnits, int linearPrecision)
        {
            if (linearPrecision < 0 || linearPrecision > 8)
                throw new ArgumentOutOfRangeException("linearPrecision", "LUPREC 必须在 0 到 8 之间。");
            switch (linearUnits)
            {
                case 1:
                case 2:
                case 3:
                    return Math.Pow(10, -linearPrecision);
                case 4:
                case 5:
                    return 1.0 / Math.Pow(2, linearPrecision);
                default:
                    throw new ArgumentOutOfRangeException("linearUnits", "LUNITS 必须在 1 到 5 之间。");
            }
        }

        private static double Distance(AreaBoundaryEndpoint first, AreaBoundaryEndpoint second)
        {
            double dx = first.X - second.X, dy = first.Y - second.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private static bool IsFinite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }
}
