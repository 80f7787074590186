/*
 * Holds the numeric rules shared by the query and annotation commands. ExtractFiniteTextNumbers
 * scans text with NumberPattern, parses each match in the invariant culture and drops non-finite
 * results. SumFinite feeds a list through FiniteSumAccumulator, which reports the total and how
 * many values it skipped. IsFinite is the single finiteness test used by the other classes here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace CadRoadReferenceCenterline.Algorithms
{
    /// <summary>查询与标注命令的数值规则：有限数判断、坐标文字格式、文字中的数值识别与求和。</summary>
    public static class QueryCalculationCore
    {
        // 数字前紧跟数字或小数点时，正负号视为连接符（如 K1+200、1-2），不作为符号。
        private static readonly Regex NumberPattern = new Regex(
            @"(?<![\d.])[-+]?(?:\d+(?:\.\d*)?|\.\d+)(?:[eE][-+]?\d+)?",
            RegexOptions.CultureInvariant);

        public static bool IsFinite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>坐标标注文字：保留三位小数。</summary>
        public static string FormatCoordinate(double value)
        {
            // Uses the invariant culture, so the decimal separator is always a dot. For example,
            // 1234.5 becomes "1234.500" and 2.00049 rounds to "2.000".
            return value.ToString("0.000", CultureInfo.InvariantCulture);
        }

        /// <summary>按出现顺序取出文字中的全部有限十进制数值（可带符号、小数和指数）。</summary>
        public static IEnumerable<double> ExtractFiniteTextNumbers(string text)
        {
            var numbers = new List<double>();
            // Null or empty text gives an empty list.
            if (string.IsNullOrEmpty(text))
            {
                return numbers;
            }
            // "K1+200" yields 1 and 200, because the "+" follows a digit and is not taken as a
            // sign. "-3.5e2" yields -350. An overflowing match such as 1e999 is dropped, whether
            // parsing fails or yields infinity.
            foreach (Match match in NumberPattern.Matches(text))
            {
                double value;
                if (double.TryParse(match.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && IsFinite(value))
                {
                    numbers.Add(value);
                }
            }
            return numbers;
        }

        /// <summary>累加有限数值；非有限值和会使合计溢出的值被跳过并计数。</summary>
        public static FiniteSumResult SumFinite(List<double> values)
        {
            var accumulator = new FiniteSumAccumulator();
            foreach (double value in values)
            {
                accumulator.Add(value);
            }
            return accumulator.ToResult();
        }
    }
}
