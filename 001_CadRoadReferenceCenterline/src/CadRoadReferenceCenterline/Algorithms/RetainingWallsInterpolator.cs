/*
 * Interpolates named retaining-wall dimensions linearly between two anchor heights. Interpolate
 * and InterpolateAtlas run the same core and differ only in whether zero or negative dimension
 * values are accepted. The core rejects null anchors and any height outside 2–20 m. It then orders
 * the anchors by height and requires the target to lie between them. Both anchors must carry the
 * same dimension names; only then is each value interpolated.
 */
using System;
using System.Collections.Generic;
using CadRoadReferenceCenterline.Domain;

namespace CadRoadReferenceCenterline.Algorithms
{
    /// <summary>
    /// 两个锚点之间的挡土墙图集数据线性内插器。
    ///
    /// 使用示例：
    /// <code>
    /// var interpolator = new RetainingWallsInterpolator();
    ///
    /// var lowerAnchor = new RetainingWallAnchor(
    ///     6.0,
    ///     new Dictionary&lt;string, double&gt;
    ///     {
    ///         { "TopWidth", 0.45 },
    ///         { "UpperBackSlope", 0.50 },
    ///         { "BaseSlope", 0.25 }
    ///     });
    ///
    /// var upperAnchor = new RetainingWallAnchor(
    ///     8.0,
    ///     new Dictionary&lt;string, double&gt;
    ///     {
    ///         { "TopWidth", 0.55 },
    ///         { "UpperBackSlope", 0.75 },
    ///         { "BaseSlope", 0.25 }
    ///     });
    ///
    /// var result = interpolator.Interpolate(lowerAnchor, upperAnchor, 7.0);
    ///
    /// double width = result["TopWidth"];
    /// double baseSlope = result["BaseSlope"];
    /// </code>
    /// </summary>
    /// <remarks>
    /// 尺寸线性内插公式：
    /// <code>
    /// Dimension = LowerDimension + (UpperDimension - LowerDimension) * Ratio
    /// </code>
    /// 其中：
    /// <code>
    /// Ratio = (TargetHeight - LowerHeight) / (UpperHeight - LowerHeight)
    /// </code>
    /// 例如目标墙高为 7 m，下锚点为 6 m，上锚点为 8 m：
    /// <code>
    /// Ratio = (7 - 6) / (8 - 6) = 0.5
    /// TopWidth = 0.45 + (0.55 - 0.45) * 0.5 = 0.50
    /// UpperBackSlope = 0.50 + (0.75 - 0.50) * 0.5 = 0.625
    /// BaseSlope = 0.25 + (0.25 - 0.25) * 0.5 = 0.25
    /// </code>
    /// </remarks>
    public sealed class RetainingWallsInterpolator
    {
        /// <summary>
        /// 支持的最小挡土墙高度（米）。
        /// </summary>
        public const double MinimumHeight = 2.0;

        /// <summary>
        /// 支持的最大挡土墙高度（米）。
        /// </summary>
        public const double MaximumHeight = 20.0;

        /// <summary>
        /// 根据两个锚点和目标墙高线性内插挡土墙尺寸。
        /// </summary>
        /// <param name="firstAnchor">第一个锚点。它可以低于也可以高于第二个锚点。</param>
        /// <param name="secondAnchor">第二个锚点。它可以低于也可以高于第一个锚点。</param>
        /// <param name="targetHeight">目标墙高，单位为米；必须位于两个锚点高度之间，允许等于任一锚点高度。</param>
        /// <returns>内插后的所有尺寸，键保持为传入锚点中的尺寸名称。</returns>
        /// <exception cref="ArgumentNullException">任一锚点为空。</exception>
        /// <exception cref="ArgumentOutOfRangeException">墙高不是有限值，或不位于 2 m 到 20 m 之间，或目标墙高不在两个锚点高度之间，或任一起始/终止尺寸不是正的有限值。</exception>
        /// <exception cref="ArgumentException">两个锚点高度相同，或尺寸名称不匹配。</exception>
        public IDictionary<string, double> Interpolate(RetainingWallAnchor firstAnchor, RetainingWallAnchor secondAnchor, double targetHeight)
        {
            return InterpolateCore(firstAnchor, secondAnchor, targetHeight, false);
        }

        /// <summary>
        /// Same as Interpolate, except that zero and negative dimension values are accepted; NaN
        /// and infinity are still rejected.
        /// </summary>
        internal IDictionary<string, double> InterpolateAtlas(RetainingWallAnchor firstAnchor, RetainingWallAnchor secondAnchor, double targetHeight)
        {
            return InterpolateCore(firstAnchor, secondAnchor, targetHeight, true);
        }

        /// <summary>
        /// Checks run in this order: nulls, the three heights, distinct anchor heights, target
        /// range, matching names, then each value inside the loop. Result keys come from the lower
        /// anchor and are looked up case-insensitively.
        /// </summary>
        private static IDictionary<string, double> InterpolateCore(RetainingWallAnchor firstAnchor, RetainingWallAnchor secondAnchor, double targetHeight, bool allowNonPositiveDimensions)
        {
            if (firstAnchor == null)
            {
                throw new ArgumentNullException("firstAnchor");
            }

            if (secondAnchor == null)
            {
                throw new ArgumentNullException("secondAnchor");
            }

            ValidateHeight(firstAnchor.Height, "firstAnchor");
            ValidateHeight(secondAnchor.Height, "secondAnchor");
            ValidateHeight(targetHeight, "targetHeight");

            // Heights within 1e-9 of each other count as equal and are rejected; otherwise the
            // ratio below would divide by zero.
            if (Math.Abs(firstAnchor.Height - secondAnchor.Height) <= 0.000000001)
            {
                throw new ArgumentException("Anchor heights must be different.");
            }

            // Ordering makes the argument order irrelevant; for example, anchors at 8 m then 6 m
            // give lower 6 and upper 8.
            RetainingWallAnchor lowerAnchor = firstAnchor.Height < secondAnchor.Height ? firstAnchor : secondAnchor;
            RetainingWallAnchor upperAnchor = firstAnchor.Height < secondAnchor.Height ? secondAnchor : firstAnchor;

            // The 1e-9 slack lets a target just past an anchor through, so the ratio can fall very
            // slightly outside 0–1.
            if (targetHeight < lowerAnchor.Height - 0.000000001 || targetHeight > upperAnchor.Height + 0.000000001)
            {
                throw new ArgumentOutOfRangeException("targetHeight", "Target height must be between the two anchor heights.");
            }

            // Checked before the loop so that every key read from the lower anchor has a partner
            // in the upper one.
            EnsureMatchingDimensionNames(lowerAnchor, upperAnchor);

            double ratio = (targetHeight - lowerAnchor.Height) / (upperAnchor.Height - lowerAnchor.Height);
            // Case-insensitive, so result["topwidth"] finds the value stored under "TopWidth".
            Dictionary<string, double> result = new Dictionary<string, double>(System.StringComparer.OrdinalIgnoreCase);

            foreach (KeyValuePair<string, double> dimension in lowerAnchor.GetDimensionPairs())
            {
                double lowerValue = dimension.Value;
                double upperValue = upperAnchor.GetDimension(dimension.Key);

                ValidateDimension(dimension.Key, lowerValue, "firstAnchor", allowNonPositiveDimensions);
                ValidateDimension(dimension.Key, upperValue, "secondAnchor", allowNonPositiveDimensions);

                // Example: lower 0.45, upper 0.55 and ratio 0.5 give 0.45 + 0.10 × 0.5 = 0.50.
                result.Add(dimension.Key, lowerValue + (upperValue - lowerValue) * ratio);
            }

            return result;
        }

        /// <summary>
        /// Equal counts, plus every lower key present in the upper anchor, mean the two key sets
        /// match.
        /// </summary>
        private static void EnsureMatchingDimensionNames(RetainingWallAnchor lower, RetainingWallAnchor upper)
        {
            if (lower.DimensionCount != upper.DimensionCount)
            {
                throw new ArgumentException("Both anchors must contain exactly the same dimension names.");
            }

            foreach (KeyValuePair<string, double> dimension in lower.GetDimensionPairs())
            {
                if (!upper.ContainsDimension(dimension.Key))
                {
                    throw new ArgumentException("Both anchors must contain exactly the same dimension names. Missing dimension: " + dimension.Key + ".");
                }
            }
        }

        /// <summary>
        /// Both bounds are inclusive, so exactly 2.0 and 20.0 are accepted.
        /// </summary>
        private static void ValidateHeight(double height, string parameterName)
        {
            if (double.IsNaN(height) || double.IsInfinity(height) || height < MinimumHeight || height > MaximumHeight)
            {
                throw new ArgumentOutOfRangeException(parameterName, "Retaining-wall height must be a finite value from 2 m to 20 m.");
            }
        }

        /// <summary>
        /// NaN and infinity always fail. A value of 0.0 fails through Interpolate but passes
        /// through InterpolateAtlas.
        /// </summary>
        private static void ValidateDimension(string name, double value, string parameterName, bool allowNonPositiveDimensions)
        {
            if (double.IsNaN(value) || double.IsInfinity(value) || (!allowNonPositiveDimensions && value <= 0.0))
            {
                throw new ArgumentOutOfRangeException(parameterName, "Dimension '" + name + "' must be a positive finite value.");
            }
        }
    }
}
