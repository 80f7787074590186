/*
 * Shared frame-recognition contracts plus two geometry checks that do not touch AutoCAD.
 * RectangularFrameClassifier scores a four-corner loop as a rectangle. FrameAspectRatioPolicy
 * accepts sheet-like proportions. Both report through out parameters and return false when they
 * reject the input.
 */
using System;
using System.Collections.Generic;
using CadRoadReferenceCenterline.Domain;

namespace CadRoadReferenceCenterline.BatchPlot
{
    public enum FrameRecognitionFileStatus
    {
        Succeeded,
        /// <summary>
        /// Success is an alias with the same value as Succeeded.
        /// </summary>
        Success = Succeeded,
        Failed
    }

    public enum FrameRecognitionEntityKind
    {
        Unknown,
        Polyline2d,
        BlockReference,
        ExternalReference
    }

    /// <summary>What the verified outer border of a frame definition is made of.</summary>
    public enum FrameRecognitionBorderKind
    {
        None,
        FourLineRectangle
    }

    public interface IBatchPlotFrameReader
    {
        IEnumerable<FrameRecognitionFileResult> RecognizeFiles(IList<string> drawingPaths, FrameRecognitionOptions options);
    }

    /// <summary>
    /// Conservative rectangle test of a closed four-corner loop: opposite sides of equal length and right angles,
    /// each within the relative tolerance. The confidence is one less the largest relative deviation.
    /// </summary>
    public static class RectangularFrameClassifier
    {
        public static bool TryClassify(IList<Point2D> vertices, double tolerance, out double confidence, out string reason)
        {
            confidence = 0d;
            reason = string.Empty;
            if (vertices == null)
            {
                reason = "矩形顶点为空";
                return false;
            }
            var points = new List<Point2D>(vertices);
            // A fifth vertex equal to the first is dropped, so closed and open loops are treated
            // alike. Equal means within 1e-9 times the first-to-third diagonal, with the diagonal
            // taken as at least 1.
            if (points.Count == 5 && points[0].DistanceTo(points[4]) <= 1e-9 * Math.Max(1d, points[0].DistanceTo(points[2])))
                points.RemoveAt(4);
            if (points.Count != 4)
            {
                reason = "矩形必须恰好有四个角点";
                return false;
            }
            double[] sides = new double[4];
            for (int i = 0; i < 4; i++)
            {
                sides[i] = points[i].DistanceTo(points[(i + 1) % 4]);
                // Zero, NaN or infinite sides are rejected here, which keeps the ratios and
                // cosines below finite.
                if (double.IsNaN(sides[i]) || double.IsInfinity(sides[i]) || sides[i] <= 1e-9)
                {
                    reason = "矩形包含零长或非有限边";
                    return false;
                }
            }
            // Opposite sides are compared relative to the longer one: lengths 100 and 98 give
            // 0.02.
            double deviation = Math.Max(
                Math.Abs(sides[0] - sides[2]) / Math.Max(sides[0], sides[2]),
                Math.Abs(sides[1] - sides[3]) / Math.Max(sides[1], sides[3]));
            for (int i = 0; i < 4; i++)
            {
                Point2D previous = points[(i + 3) % 4], corner = points[i], next = points[(i + 1) % 4];
                double ax = previous.X - corner.X, ay = previous.Y - corner.Y, bx = next.X - corner.X, by = next.Y - corner.Y;
                // The absolute cosine is zero at a right angle. For the parallelogram
                // (0,0),(100,0),(110,50),(10,50), the origin corner gives about 0.196 and fails a
                // tolerance of 0.05.
                double cosine = Math.Abs(ax * bx + ay * by) / (Math.Sqrt(ax * ax + ay * ay) * Math.Sqrt(bx * bx + by * by));
                deviation = Math.Max(deviation, cosine);
            }
            if (deviation > tolerance)
            {
                reason = "四边形不是矩形：对边或直角偏差 " + deviation.ToString("0.####") + " 超过容差 " + tolerance.ToString("0.####");
                return false;
            }
            // Confidence falls linearly with the worst deviation: 0.01 gives 0.99.
            confidence = 1d - deviation;
            reason = "矩形";
            return true;
        }
    }

    /// <summary>Sheet proportions a frame may have: from the A series (√2) to a 2:1 banner, 3 % either way.</summary>
    public static class FrameAspectRatioPolicy
    {
        private const double Tolerance = 0.03d;

        public static bool IsCommonFrameAspectRatio(double width, double height, out double longSide, out double aspectRatio)
        {
            longSide = Math.Max(width, height);
            double shortSide = Math.Min(width, height);
            // A zero or negative short side gives NaN and is rejected, but longSide is still set.
            aspectRatio = shortSide > 0d ? longSide / shortSide : double.NaN;
            if (double.IsNaN(aspectRatio) || double.IsInfinity(aspectRatio)) return false;
            // The accepted range is about 1.372 to 2.06. An 841 by 594 sheet gives 1.416 and
            // passes; a square gives 1 and fails.
            return aspectRatio >= Math.Sqrt(2d) * (1d - Tolerance) && aspectRatio <= 2d * (1d + Tolerance);
        }
    }
}
