/*
 * Splits the closed outline of a balanced retaining-wall section into three polygons: everything
 * above the bench elevation, and the part below it divided at the bench root into a lower wall and
 * a bench. The outline is first opened and validated. The root x is then found from a horizontal
 * outline edge at the bench elevation whose length matches BenchWidth. Next come one horizontal
 * clip and two vertical clips, and each piece is oriented counter-clockwise before its area and
 * centroid are measured. Finally, the pieces must reproduce the whole polygon's area and centroid
 * within tolerance. All x results are measured from the outline's minimum x.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CadRoadReferenceCenterline.Domain;

namespace CadRoadReferenceCenterline.RetainingWall
{
    public static class BalancedWallGeometryCalculator
    {
        /// <summary>
        /// An absolute tolerance, used for point equality, boundary inclusion, bench-edge detection
        /// and parallel-edge tests. It is scaled by max(1, area) for the partition checks.
        /// </summary>
        private const double Tolerance = 1e-9;
        private enum Axis { X, Y }
        /// <summary>
        /// Area is always non-negative; centroid coordinates are absolute, not shifted by minimum
        /// x.
        /// </summary>
        private sealed class PolygonProperties { public double Area, CentroidX, CentroidY; }

        public static BalancedWallGeometryBreakdown Calculate(RetainingWallSection section)
        {
            if (section == null) throw new ArgumentNullException("section");
            if (section.WallType != RetainingWallType.Balanced) throw new ArgumentException("A balanced-wall section is required.", "section");
            if (!IsFinite(section.Height) || section.Height <= 0) throw new ArgumentOutOfRangeException("section", "Wall height must be positive and finite.");
            IDictionary<string, double> values = section.Dimensions;
            double elevation = RequiredFinite(values, "BenchElevation");
            double benchWidth = RequiredFinite(values, "BenchWidth");
            // The bench must lie strictly inside the wall height. It is compared directly with
            // outline Y values, so those values share the height's origin.
            if (elevation <= 0 || elevation >= section.Height) throw new ArgumentOutOfRangeException("BenchElevation");
            if (benchWidth <= 0) throw new ArgumentOutOfRangeException("BenchWidth");

            IList<Point2D> polygon = OpenAndValidate(section.Outline);
            double minX = MinimumX(polygon);
            double rootX = FindBenchRootX(polygon, elevation, benchWidth);
            // The outline is first cut along the horizontal line at the bench elevation. Only the
            // lower part is then cut along the vertical line at rootX: the lower wall keeps x <=
            // rootX and the bench keeps x >= rootX.
            IList<Point2D> above = Clip(polygon, Axis.Y, elevation, true);
            IList<Point2D> below = Clip(polygon, Axis.Y, elevation, false);
            IList<Point2D> lower = Clip(below, Axis.X, rootX, false);
            IList<Point2D> bench = Clip(below, Axis.X, rootX, true);

            var upperComponent = Component("UpperWall", above, minX);
            var lowerComponent = Component("LowerWall", lower, minX);
            var benchComponent = Component("BalanceBench", bench, minX);
            double partitionArea = upperComponent.Area + lowerComponent.Area + benchComponent.Area;
            PolygonProperties complete = Properties(polygon);
            // Example: a 50 m² outline allows 5e-8 of error, while a 0.2 m² outline still allows
            // 1e-9.
            double absoluteTolerance = Math.Max(1, complete.Area) * Tolerance;
            if (Math.Abs(partitionArea - complete.Area) > absoluteTolerance) throw new InvalidOperationException("Balanced-wall polygon partition does not preserve area.");
            // Area-weighted mean of the component centroids. Example: areas 2, 3 and 1 with x 1,
            // 0.5 and 3 give (2 + 1.5 + 3) / 6 ≈ 1.083. This must equal the whole polygon's
            // centroid shifted by minX.
            double completeCx = (upperComponent.Area * upperComponent.CentroidFromToe + lowerComponent.Area * lowerComponent.CentroidFromToe + benchComponent.Area * benchComponent.CentroidFromToe) / partitionArea;
            double completeCy = (upperComponent.Area * upperComponent.CentroidElevation + lowerComponent.Area * lowerComponent.CentroidElevation + benchComponent.Area * benchComponent.CentroidElevation) / partitionArea;
            if (Math.Abs(completeCx - (complete.CentroidX - minX)) > absoluteTolerance || Math.Abs(completeCy - complete.CentroidY) > absoluteTolerance) throw new InvalidOperationException("Balanced-wall polygon partition does not preserve centroid.");
            return new BalancedWallGeometryBreakdown(upperComponent, lowerComponent, benchComponent, elevation, rootX - minX);
        }

        /// <summary>
        /// Orients the piece, measures it, and returns it explicitly closed, with its centroid x
        /// measured from minX.
        /// </summary>
        private static BalancedWallGeometryComponent Component(string id, IList<Point2D> openPolygon, double minX)
        {
            IList<Point2D> normalized = Normalize(openPolygon);
            PolygonProperties properties = Properties(normalized);
            return new BalancedWallGeometryComponent(id, Close(normalized), properties.Area, properties.CentroidX - minX, properties.CentroidY);
        }

        private static IList<Point2D> OpenAndValidate(IList<Point2D> outline)
        {
            // A count below 4 is rejected because a closed ring repeats its first point, so a
            // triangle needs four entries.
            if (outline == null || outline.Count < 4) throw new ArgumentException("A closed polygon with at least three vertices is required.", "section");
            if (!SamePoint(outline[0], outline[outline.Count - 1])) throw new ArgumentException("Balanced-wall outline must be explicitly closed.", "section");
            var result = new List<Point2D>();
            // The loop stops before the closing point and drops consecutive vertices that coincide
            // within tolerance.
            for (int i = 0; i < outline.Count - 1; i++)
            {
                Point2D point = outline[i];
                RequireFinite(point);
                if (result.Count == 0 || !SamePoint(result[result.Count - 1], point)) result.Add(point);
            }
            if (result.Count < 3) throw new InvalidOperationException("Balanced-wall outline is degenerate.");
            // Called only so that it throws on zero or non-finite area; its result is discarded.
            Properties(result);
            return result;
        }

        /// <summary>
        /// Candidate edges have both ends at the elevation and non-zero length, with the vertex
        /// before and the vertex after on opposite sides of the line, as at a step. Example: the
        /// edge (4,2)-(6.5,2) with neighbours at y 0 and 5 gives deltas -2 and 3, so it qualifies;
        /// for BenchWidth 2.5 the root x is 4. Returns the edge's smaller x.
        /// </summary>
        private static double FindBenchRootX(IList<Point2D> polygon, double elevation, double expectedWidth)
        {
            double bestWidthError = double.MaxValue;
            double? bestRootX = null;
            for (int index = 0; index < polygon.Count; index++)
            {
                int next = (index + 1) % polygon.Count;
                int previous = (index + polygon.Count - 1) % polygon.Count;
                int afterNext = (next + 1) % polygon.Count;
                Point2D first = polygon[index];
                Point2D second = polygon[next];
                if (Math.Abs(first.Y - elevation) > Tolerance || Math.Abs(second.Y - elevation) > Tolerance) continue;
                double length = Math.Abs(second.X - first.X);
                if (length <= Tolerance) continue;
                double beforeDelta = polygon[previous].Y - elevation;
                double afterDelta = polygon[afterNext].Y - elevation;
                // Rejects edges whose neighbours lie on the same side or on the line itself, since
                // then the product is not clearly negative.
                if (beforeDelta * afterDelta >= -Tolerance * Tolerance) continue;
                double widthError = Math.Abs(length - expectedWidth);
                if (widthError < bestWidthError)
                {
                    bestWidthError = widthError;
                    bestRootX = Math.Min(first.X, second.X);
                }
            }
            // The closest length must also match BenchWidth within a relative 1e-8, with a minimum
            // scale of 1, or the outline is rejected.
            if (bestRootX == null || bestWidthError > Math.Max(1, expectedWidth) * 1e-8) throw new InvalidOperationException("Existing balanced-wall outline has no traceable bench edge matching BenchWidth.");
            return bestRootX.Value;
        }

        /// <summary>
        /// Clips against one axis-aligned half-plane by walking each edge: inside vertices are
        /// kept, and a crossing point is added wherever an edge changes side. The boundary band is
        /// inclusive, so vertices on the cut line go to both pieces.
        /// </summary>
        private static IList<Point2D> Clip(IList<Point2D> source, Axis axis, double boundary, bool keepGreater)
        {
            if (source.Count < 3) throw new InvalidOperationException("Cannot clip a degenerate polygon.");
            var output = new List<Point2D>();
            for (int index = 0; index < source.Count; index++)
            {
                Point2D current = source[index];
                Point2D next = source[(index + 1) % source.Count];
                bool currentInside = Inside(current, axis, boundary, keepGreater);
                bool nextInside = Inside(next, axis, boundary, keepGreater);
                if (currentInside) AddDistinct(output, current);
                if (currentInside != nextInside) AddDistinct(output, Intersection(current, next, axis, boundary));
            }
            // Drops the last point if it repeats the first, which the wrap-around edge can
            // produce.
            return RemoveClosingDuplicate(output);
        }

        private static bool Inside(Point2D point, Axis axis, double boundary, bool keepGreater)
        {
            double value = axis == Axis.X ? point.X : point.Y;
            return keepGreater ? value >= boundary - Tolerance : value <= boundary + Tolerance;
        }

        private static Point2D Intersection(Point2D first, Point2D second, Axis axis, double boundary)
        {
            double firstValue = axis == Axis.X ? first.X : first.Y;
            double delta = (axis == Axis.X ? second.X : second.Y) - firstValue;
            // A crossing edge that barely moves along the axis would make the ratio unbounded, so
            // the clip throws instead.
            if (Math.Abs(delta) <= Tolerance) throw new InvalidOperationException("Polygon clipping encountered a parallel crossing.");
            double ratio = (boundary - firstValue) / delta;
            // Example: first y 0, second y 4 and a boundary of 2 give ratio 0.5, which is the
            // edge's midpoint.
            Point2D result = Point2D.Interpolate(first, second, ratio);
            RequireFinite(result);
            return result;
        }

        /// <summary>
        /// Works on a new list, so the reversal that forces counter-clockwise (positive signed
        /// area) order does not alter the caller's polygon.
        /// </summary>
        private static IList<Point2D> Normalize(IList<Point2D> source)
        {
            var result = RemoveClosingDuplicate(source);
            if (result.Count < 3) throw new InvalidOperationException("Balanced-wall component is degenerate.");
            double signed = SignedTwiceArea(result);
            if (!IsFinite(signed) || Math.Abs(signed) <= Tolerance) throw new InvalidOperationException("Balanced-wall component has zero area.");
            if (signed < 0) result.Reverse();
            return result;
        }

        /// <summary>
        /// Uses the shoelace sums: area = Σcross / 2 and centroid = Σ(pair sum × cross) / (6 ×
        /// signed area). The signed area keeps the centroid correct for either orientation.
        /// Example: the unit square (0,0),(1,0),(1,1),(0,1) gives cross sums 0,1,1,0, so the area
        /// is 1 and cx = 3/6 = 0.5.
        /// </summary>
        private static PolygonProperties Properties(IList<Point2D> polygon)
        {
            if (polygon == null || polygon.Count < 3) throw new InvalidOperationException("Polygon is degenerate.");
            double area = 0, x = 0, y = 0;
            for (int index = 0; index < polygon.Count; index++)
            {
                Point2D first = polygon[index];
                Point2D second = polygon[(index + 1) % polygon.Count];
                RequireFinite(first);
                double cross = first.X * second.Y - second.X * first.Y;
                area += cross;
                x += (first.X + second.X) * cross;
                y += (first.Y + second.Y) * cross;
            }
            // This test is on twice the area, before halving.
            if (!IsFinite(area) || Math.Abs(area) <= Tolerance) throw new InvalidOperationException("Polygon has zero or non-finite area.");
            double signedArea = area * 0.5;
            double cx = x / (6 * signedArea), cy = y / (6 * signedArea);
            if (!IsFinite(cx) || !IsFinite(cy)) throw new InvalidOperationException("Polygon has a non-finite centroid.");
            return new PolygonProperties { Area = Math.Abs(signedArea), CentroidX = cx, CentroidY = cy };
        }

        private static double SignedTwiceArea(IList<Point2D> polygon)
        {
            double area = 0;
            for (int index = 0; index < polygon.Count; index++)
            {
                Point2D first = polygon[index];
                Point2D second = polygon[(index + 1) % polygon.Count];
                area += first.X * second.Y - second.X * first.Y;
            }
            return area;
        }

        /// <summary>
        /// Appends the first point so the component is returned as an explicitly closed ring, like
        /// the input outline.
        /// </summary>
        private static IList<Point2D> Close(IList<Point2D> source) { var result = new List<Point2D>(source); result.Add(source[0]); return result; }
        private static List<Point2D> RemoveClosingDuplicate(IList<Point2D> source)
        {
            var result = new List<Point2D>();
            for (int i = 0; i < source.Count; i++) AddDistinct(result, source[i]);
            // Besides the closing duplicate, AddDistinct also collapses consecutive duplicates
            // within tolerance.
            if (result.Count > 1 && SamePoint(result[0], result[result.Count - 1])) result.RemoveAt(result.Count - 1);
            return result;
        }
        private static void AddDistinct(IList<Point2D> target, Point2D point) { if (target.Count == 0 || !SamePoint(target[target.Count - 1], point)) target.Add(point); }
        private static bool SamePoint(Point2D first, Point2D second) { return Math.Abs(first.X - second.X) <= Tolerance && Math.Abs(first.Y - second.Y) <= Tolerance; }
        private static double MinimumX(IList<Point2D> polygon) { double value = double.MaxValue; for (int i = 0; i < polygon.Count; i++) value = Math.Min(value, polygon[i].X); return value; }
        /// <summary>
        /// A missing key and a NaN or infinite value both throw ArgumentOutOfRangeException named
        /// after the dimension.
        /// </summary>
        private static double RequiredFinite(IDictionary<string, double> dimensions, string name) { double value; if (!dimensions.TryGetValue(name, out value) || !IsFinite(value)) throw new ArgumentOutOfRangeException(name, "A finite geometry dimension is required."); return value; }
        private static void RequireFinite(Point2D point) { if (!IsFinite(point.X) || !IsFinite(point.Y)) throw new ArgumentOutOfRangeException("section", "All geometry points must be finite."); }
        private static bool IsFinite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }
}
