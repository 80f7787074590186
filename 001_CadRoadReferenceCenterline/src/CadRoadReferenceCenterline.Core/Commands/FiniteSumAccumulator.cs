/*
 * Sums doubles while keeping the total finite. Each Add either commits the value or counts it as
 * skipped, and ToResult takes a snapshot of the sum and the skip count. Adding can continue after
 * ToResult.
 */
namespace CadRoadReferenceCenterline.Algorithms
{
    /// <summary>有限数累加：只接受使合计仍为有限数的有限值。</summary>
    public sealed class FiniteSumAccumulator
    {
        private double _sum;
        private int _skippedCount;

        public bool Add(double value)
        {
            // With a sum of 1e308, adding 1e308 would give infinity, so the value is skipped and
            // the sum stays 1e308. NaN and infinite values are also skipped.
            double next = _sum + value;
            if (!QueryCalculationCore.IsFinite(value) || !QueryCalculationCore.IsFinite(next))
            {
                _skippedCount++;
                return false;
            }
            _sum = next;
            return true;
        }

        public FiniteSumResult ToResult()
        {
            return new FiniteSumResult(_sum, _skippedCount);
        }
    }

    /// <summary>有限数累加结果：合计与被跳过的数值个数。</summary>
    public sealed class FiniteSumResult
    {
        public FiniteSumResult(double sum, int skippedCount)
        {
            Sum = sum;
            SkippedCount = skippedCount;
        }

        public double Sum { get; private set; }
        public int SkippedCount { get; private set; }
    }
}
