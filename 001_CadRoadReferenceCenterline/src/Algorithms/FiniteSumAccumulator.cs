using System;

namespace CadRoadReferenceCenterline.Algorithms
{
    /// <summary>
    /// 有限数累加：非有限值或使合计溢出的值不计入，计为跳过。
    /// </summary>
    public sealed class FiniteSumAccumulator
    {
        private double _sum;
        private int _count;
        private int _skippedCount;

        public bool Add(double value)
        {
            double sum = _sum + value;
            if (double.IsNaN(value) || double.IsInfinity(value) || double.IsNaN(sum) || double.IsInfinity(sum))
            {
                _skippedCount++;
                return false;
            }
            _sum = sum;
            _count++;
            return true;
        }

        public FiniteSumResult ToResult()
        {
            return new FiniteSumResult(_sum, _count, _skippedCount);
        }
    }

    public sealed class FiniteSumResult
    {
        public FiniteSumResult(double sum, int count, int skippedCount)
        {
            Sum = sum;
            Count = count;
            SkippedCount = skippedCount;
        }

        public double Sum { get; }

        public int Count { get; }

        public int SkippedCount { get; }
    }
}
