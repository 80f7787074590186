/*
 * Immutable plane point offering distance, linear interpolation, exact value equality and
 * invariant-culture text with up to three decimals.
 */
using System;
using System.Globalization;

namespace CadRoadReferenceCenterline.Domain
{
    /// <summary>A plane point in drawing units, independent of the AutoCAD API; equal when both coordinates are.</summary>
    public struct Point2D : IEquatable<Point2D>
    {
        public Point2D(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }

        public double Y { get; }

        public double DistanceTo(Point2D other)
        {
            double dx = other.X - X;
            double dy = other.Y - Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// A ratio of 0 returns from, 1 returns to, and values outside 0–1 extrapolate; e.g. from
        /// (0,0) to (10,4) at 0.5 gives (5,2).
        /// </summary>
        public static Point2D Interpolate(Point2D from, Point2D to, double ratio)
        {
            return new Point2D(from.X + (to.X - from.X) * ratio, from.Y + (to.Y - from.Y) * ratio);
        }

        /// <summary>
        /// Comparison is exact, with no tolerance; double.Equals treats NaN as equal to NaN, so a
        /// point with NaN still equals itself.
        /// </summary>
        public bool Equals(Point2D other) => X.Equals(other.X) && Y.Equals(other.Y);

        public override bool Equals(object obj) => obj is Point2D other && Equals(other);

        public override int GetHashCode() => (X.GetHashCode() * 397) ^ Y.GetHashCode();

        public static bool operator ==(Point2D left, Point2D right) => left.Equals(right);

        public static bool operator !=(Point2D left, Point2D right) => !left.Equals(right);

        /// <summary>
        /// Example: (1.23456, 2) prints as "(1.235, 2)".
        /// </summary>
        public override string ToString() =>
            "(" + X.ToString("0.###", CultureInfo.InvariantCulture) + ", " + Y.ToString("0.###", CultureInfo.InvariantCulture) + ")";
    }
}
