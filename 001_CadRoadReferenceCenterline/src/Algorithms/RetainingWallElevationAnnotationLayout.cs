/*
 * Works out where text, markers and dimensions go on a retaining wall's front elevation and on its
 * cross sections, using plain geometry with no CAD calls, and returns plan objects for a caller to
 * draw. For the elevation, BuildScale picks a tick step from the elevation span and lists the
 * ticks. BuildElevationDimensions walks the control points to place elevation texts, section
 * labels, wall-height dimensions and segment and total lengths, then adds drain hole spacing
 * dimensions grouped by wall segment and row. For a section, BuildSectionAnnotations lays out
 * fixed-lane width and height dimensions from outline vertex indices and turns them and the title
 * into an occupied-area set. It then places each slope label by searching offsets along and away
 * from its edge so that it clears everything placed before it. Elevation heights are measured from
 * the first point's bottom elevation, and every length passes through
 * RetainingWallElevationPlanBuilder.ToCadDrawingUnits with the caller's scale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CadRoadReferenceCenterline.Domain;

namespace CadRoadReferenceCenterline.Algorithms
{
    /// <summary>
    /// 挡土墙正面图与断面图的纯数学批注布局算法。
    /// 该类不引用 AutoCAD API，便于普通 .NET 测试程序直接验证标尺刻度、高程、
    /// 墙高、长度、排水孔水平/竖向间距尺寸以及断面尺寸与坡率标注（不侵入断面实体内部）。
    /// </summary>
    public static class RetainingWallElevationAnnotationLayout
    {
        /// <summary>
        /// Used both to turn metres into the centimetre texts of FormatLengthCm and inside the
        /// distance threshold of ChooseWallHeightSide.
        /// </summary>
        private const double MeterToCentimeter = 100.0;

        /// <summary>断面编号与顶面高程文字之间的间距系数（文字高度的倍数）。</summary>
        public const double SectionLabelGapFactor = 0.7;
        /// <summary>正面高程批注与墙体间距系数，表示文字高度的一半。</summary>
        public const double ElevationGapFactor = 0.5;
        /// <summary>墙高尺寸相对控制点的横向偏移系数（文字高度的倍数）。</summary>
        public const double WallHeightDimensionOffsetFactor = 1.3;
        /// <summary>底部标高批注相对于底面水平线的起始间距，表示文字高度的二分之一。</summary>
        public const double BottomElevationGapFactor = 0.5;
        /// <summary>长度尺寸相对于最低底面的间距系数（文字高度的倍数）。</summary>
        public const double LengthDimensionGapFactor = 1.7;
        /// <summary>节段尺寸与总长尺寸之间的基准纵向间距系数，表示文字高度的 1.3 倍。</summary>
        public const double LengthLaneSpacingFactor = 1.3;
        /// <summary>高程批注箭头的高度与宽度系数，箭头尖端紧贴墙体顶面或底面。</summary>
        public const double ElevationTriangleSizeFactor = 1.0;
        /// <summary>高程文字与相邻箭头或节段标号之间保持垂直基准间距系数（文字高度的倍数）。</summary>
        public const double ElevationTextGapFactor = 0.3;
        /// <summary>底部标高箭头尖端与底面高程文字的竖向间隔系数（文字高度的倍数）。</summary>
        public const double BottomElevationTriangleOffsetFactor = 0.75;
        /// <summary>排水孔间距尺寸与孔位之间的间距系数（文字高度的倍数）。</summary>
        public const double DrainHoleDimensionGapFactor = 1.5;

        /// <summary>
        /// Always two decimals with the invariant culture, so 123.456 becomes "123.46" and 100
        /// becomes "100.00" whatever the machine locale.
        /// </summary>
        public static string FormatElevation(double value)
        {
            return value.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Shows as many decimals as the tick step needs, so every label on one scale has the same
        /// precision.
        /// </summary>
        public static string FormatScaleElevation(double value, double tickStep)
        {
            int decimals = 0;
            double rounded = Math.Abs(tickStep);
            // Multiplies the step by ten until it is a whole number, counting the shifts; the 1e-8
            // tolerance absorbs binary error, and six shifts is the cap. For step 0.25 the loop
            // goes 0.25 → 2.5 → 25, giving two decimals; for step 2 it never runs.
            while (decimals < 6 && Math.Abs(rounded - Math.Round(rounded)) > 1e-8)
            {
                rounded *= 10.0;
                decimals++;
            }

            // With step 0.25, a value of 12.5 prints as "12.50"; with step 2, a value of 98 prints
            // as "98".
            return value.ToString(decimals == 0 ? "0" : "0." + new string('0', decimals), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Rounds to six decimals after scaling so float noise does not leak into the text. For
        /// example, 1.2345 m gives "123.45" and 3 m gives "300", with no trailing zeros.
        /// </summary>
        public static string FormatLengthCm(double meters)
        {
            // The six-place rounding happens before formatting, so a value such as 123.4499999999
            // first becomes 123.45.
            return (Math.Round(meters * MeterToCentimeter, 6)).ToString("0.######", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Hands straight to FormatEngineeringSlope and gives the same text for the same ratio.
        /// </summary>
        public static string FormatSlope(double ratio)
        {
            return FormatEngineeringSlope(ratio);
        }

        /// <summary>
        /// Writes the ratio as "1:n" with the sign dropped, so both 0.25 and -0.25 give "1:0.25".
        /// </summary>
        public static string FormatEngineeringSlope(double ratio)
        {
            // A ratio within 1e-12 of zero is treated as level and gets the word for horizontal
            // instead of "1:0".
            if (Math.Abs(ratio) < 1e-12)
            {
                return "水平";
            }

            return "1:" + Math.Abs(ratio).ToString("0.######", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Maps the span between the lowest bottom and the highest top to a tick step in metres. A
        /// span of 12 gives 2, and a span of 40 gives 5.
        /// </summary>
        public static double SelectScaleTickStep(double elevationSpan)
        {
            // NaN, infinite and negative spans are rejected. A span of zero is allowed and falls
            // into the first band.
            if (double.IsNaN(elevationSpan) || double.IsInfinity(elevationSpan) || elevationSpan < 0.0)
            {
                throw new ArgumentOutOfRangeException("elevationSpan");
            }

            if (elevationSpan <= 5.0)
            {
                return 1.0;
            }

            if (elevationSpan <= 15.0)
            {
                return 2.0;
            }

            if (elevationSpan <= 30.0)
            {
                return 5.0;
            }

            // Spans above 30 and up to 60 keep the 5 m step; only spans above 60 use 10.
            return elevationSpan <= 60.0 ? 5.0 : 10.0;
        }

        /// <summary>
        /// Needs at least one point and positive scale and text height. The tick range is widened
        /// to whole multiples of the step with at least a quarter step of margin on each side.
        /// </summary>
        public static RetainingWallElevationScalePlan BuildScale(
            IList<RetainingWallElevationPoint> points,
            double elevationScale,
            double annotationTextHeight)
        {
            if (points == null || points.Count == 0)
            {
                throw new ArgumentException("At least one point is required.", "points");
            }

            EnsurePositive(elevationScale, "elevationScale");
            EnsurePositive(annotationTextHeight, "annotationTextHeight");

            // Starts at the extremes of double so the first point always replaces them. The
            // minimum takes only bottoms and the maximum only tops.
            double minimum = double.MaxValue;
            double maximum = double.MinValue;
            for (int index = 0; index < points.Count; index++)
            {
                minimum = Math.Min(minimum, points[index].BottomElevation);
                maximum = Math.Max(maximum, points[index].TopElevation);
            }

            // Worked example: bottoms down to 100.3 and tops up to 108.9 give a span of 8.6, so
            // the step is 2.
            double step = SelectScaleTickStep(maximum - minimum);
            // Continuing the example: floor((100.3 − 0.5) / 2) × 2 = 98 and ceil((108.9 + 0.5) /
            // 2) × 2 = 110, so there is at least a quarter step of space beyond the data at each
            // end.
            double scaledMinimum = Math.Floor((minimum - step * 0.25) / step) * step;
            double scaledMaximum = Math.Ceiling((maximum + step * 0.25) / step) * step;
            // Keeps at least a step between the ends so there are always at least two ticks.
            if (scaledMaximum <= scaledMinimum)
            {
                scaledMaximum = scaledMinimum + step;
            }

            // Tick heights are measured from the first point's bottom elevation, the same origin
            // BuildElevationDimensions uses, so scale and wall line up.
            double origin = points[0].BottomElevation;
            double representativeChainage = points[0].Chainage;
            for (int index = 1; index < points.Count; index++)
            {
                representativeChainage = Math.Min(representativeChainage, points[index].Chainage);
            }

            double y = RetainingWallElevationPlanBuilder.ToCadDrawingUnits(representativeChainage, elevationScale) - annotationTextHeight * 8.0;
            var ticks = new List<RetainingWallElevationScaleTickPlan>();
            // The step × 1e-8 slack stops accumulated addition error from dropping the top tick.
            // In the example, ticks run 98, 100 … 110, which is seven entries.
            for (double value = scaledMinimum; value <= scaledMaximum + step * 1e-8; value += step)
            {
                ticks.Add(new RetainingWallElevationScaleTickPlan(
                    value,
                    RetainingWallElevationPlanBuilder.ToCadDrawingUnits(value - origin, elevationScale),
                    FormatScaleElevation(value, step),
                    annotationTextHeight));
            }

            return new RetainingWallElevationScalePlan(scaledMinimum, scaledMaximum, step, y, ticks.AsReadOnly());
        }

        /// <summary>
        /// Convenience overload with no drain holes. In that case the drain hole dimension lists
        /// come back empty, and interior wall-height dimensions alternate sides by index.
        /// </summary>
        public static RetainingWallElevationDimensionPlan BuildElevationDimensions(
            IList<RetainingWallElevationPoint> points,
            double elevationScale,
            double annotationTextHeight)
        {
            return BuildElevationDimensions(
                points,
                new List<RetainingWallDrainHolePlan>(),
                elevationScale,
                annotationTextHeight);
        }

        /// <summary>
        /// Needs at least two points, because segment lengths pair each point with the one before
        /// it. Drain holes may be null or empty, and their X and Y values are in the same metre
        /// units as chainage and elevation.
        /// </summary>
        public static RetainingWallElevationDimensionPlan BuildElevationDimensions(
            IList<RetainingWallElevationPoint> points,
            IList<RetainingWallDrainHolePlan> drainHoles,
            double elevationScale,
            double annotationTextHeight)
        {
            if (points == null || points.Count < 2)
            {
                throw new ArgumentException("At least two points are required.", "points");
            }

            EnsurePositive(elevationScale, "elevationScale");
            EnsurePositive(annotationTextHeight, "annotationTextHeight");

            // Every vertical position below is relative to the first point's bottom elevation, so
            // that bottom sits at drawing height zero before scaling.
            double origin = points[0].BottomElevation;
            double minimumBottom = double.MaxValue;
            for (int index = 0; index < points.Count; index++)
            {
                minimumBottom = Math.Min(minimumBottom, points[index].BottomElevation);
            }

            var controls = new List<RetainingWallElevationControlAnnotationPlan>();
            var lengths = new List<RetainingWallElevationDimensionSlot>();
            double textHeight = annotationTextHeight;
            // All segment length dimensions share one line, 1.7 text heights below the lowest
            // bottom. With h = 2.5 that is 4.25 drawing units below it.
            double y = RetainingWallElevationPlanBuilder.ToCadDrawingUnits(minimumBottom - origin, elevationScale) - textHeight * LengthDimensionGapFactor;
            // Each point gives one control annotation. Each point after the first also gives one
            // segment length measured back to the previous point.
            for (int index = 0; index < points.Count; index++)
            {
                RetainingWallElevationPoint point = points[index];
                double x = RetainingWallElevationPlanBuilder.ToCadDrawingUnits(point.Chainage, elevationScale);
                double topY = RetainingWallElevationPlanBuilder.ToCadDrawingUnits(point.TopElevation - origin, elevationScale);
                double bottomY = RetainingWallElevationPlanBuilder.ToCadDrawingUnits(point.BottomElevation - origin, elevationScale);
                RetainingWallElevationMarkerPlan topMarker = new RetainingWallElevationMarkerPlan(
                    x,
                    topY,
                    textHeight * ElevationTriangleSizeFactor,
                    textHeight * ElevationTriangleSizeFactor,
                    RetainingWallElevationMarkerDirection.Up);
                RetainingWallElevationMarkerPlan bottomMarker = new RetainingWallElevationMarkerPlan(
                    x,
                    bottomY,
                    textHeight * ElevationTriangleSizeFactor,
                    textHeight * ElevationTriangleSizeFactor,
                    RetainingWallElevationMarkerDirection.Down);
                // Both elevation texts sit 0.3 text heights beyond their marker's BaseY, so the
                // text clears the arrow.
                double topTextY = topMarker.BaseY + textHeight * ElevationTextGapFactor;
                double bottomTextY = bottomMarker.BaseY + textHeight * ElevationTextGapFactor;
                // The section label sits one text height plus a 0.7 gap above the top text, 1.7 h
                // in all, which is 4.25 units for h = 2.5. It reads "1-1", "2-2" and so on, by
                // one-based index.
                double sectionLabelY = topTextY + textHeight + textHeight * SectionLabelGapFactor;
                // The first point always puts its wall-height dimension to the left and the last
                // point to the right. Interior points use the drain hole weighting in
                // ChooseWallHeightSide.
                RetainingWallSectionAnnotationSide wallSide = ChooseWallHeightSide(points, drainHoles, index, elevationScale, textHeight);
                // The dimension line is offset 1.3 text heights from the point's X, negative for
                // the left side. The wall-height text slot uses the same X and the mid-height
                // between top and bottom.
                double wallDimensionX = x + (wallSide == RetainingWallSectionAnnotationSide.Left ? -1.0 : 1.0) * textHeight * WallHeightDimensionOffsetFactor;
                RetainingWallDimensionSlot wall = new RetainingWallDimensionSlot(x, bottomY, x, topY, wallDimensionX, (topY + bottomY) / 2.0, FormatLengthCm(point.WallHeight), RetainingWallDimensionType.Rotated, textHeight * 0.8);
                controls.Add(new RetainingWallElevationControlAnnotationPlan(
                    index + 1,
                    x,
                    new RetainingWallElevationTextSlot("TopElevation", point.TopElevationText, x, topTextY, textHeight),
                    new RetainingWallElevationTextSlot("BottomElevation", point.BottomElevationText, x, bottomTextY, textHeight),
                    new RetainingWallElevationTextSlot("WallHeight", FormatLengthCm(point.WallHeight), wallDimensionX, (topY + bottomY) / 2.0, textHeight),
                    new RetainingWallElevationTextSlot("SectionLabel", (index + 1) + "-" + (index + 1), x, sectionLabelY, textHeight),
                    wall,
                    wallSide,
                    topMarker,
                    bottomMarker));

                // The first point has no previous point, so it gets only its control annotation.
                if (index == 0)
                {
                    continue;
                }

                double previousX = RetainingWallElevationPlanBuilder.ToCadDrawingUnits(points[index - 1].Chainage, elevationScale);
                // The label uses the point's own DistanceFromPrevious, not the chainage
                // difference, while the extent runs between the two converted chainages.
                lengths.Add(new RetainingWallElevationDimensionSlot("SegmentLength", FormatLengthCm(point.DistanceFromPrevious), previousX, x, y, annotationTextHeight));
            }

            double totalX = RetainingWallElevationPlanBuilder.ToCadDrawingUnits(points[points.Count - 1].Chainage, elevationScale);
            // The total length sits a further 1.3 text heights below the segment line. It spans
            // from drawing X zero to the last point, and its text is the last chainage in
            // centimetres.
            RetainingWallElevationDimensionSlot total = new RetainingWallElevationDimensionSlot("TotalLength", FormatLengthCm(points[points.Count - 1].Chainage), 0.0, totalX, y - textHeight * 1.3, textHeight, points.Count > 2);
            // Drain hole dimensions are computed last and do not shift any of the control or
            // length slots above.
            IList<RetainingWallElevationDimensionSlot> drainHoleDimensions = BuildDrainHoleSpacingDimensions(points, drainHoles, elevationScale, textHeight);
            IList<RetainingWallElevationDimensionSlot> drainHoleVerticalDimensions = BuildDrainHoleVerticalSpacingDimensions(points, drainHoles, elevationScale, textHeight);
            return new RetainingWallElevationDimensionPlan(controls.AsReadOnly(), lengths.AsReadOnly(), total, drainHoleDimensions, drainHoleVerticalDimensions);
        }

        /// <summary>
        /// Gives at most one horizontal spacing dimension per wall segment. It picks the most
        /// common gap between neighbouring holes of the same row, and breaks ties by the pair
        /// nearest the segment centre.
        /// </summary>
        private static IList<RetainingWallElevationDimensionSlot> BuildDrainHoleSpacingDimensions(
            IList<RetainingWallElevationPoint> points,
            IList<RetainingWallDrainHolePlan> holes,
            double elevationScale,
            double textHeight)
        {
            List<RetainingWallElevationDimensionSlot> dimensions = new List<RetainingWallElevationDimensionSlot>();
            // With fewer than two holes there is no pair to measure, so an empty read-only list is
            // returned.
            if (holes == null || holes.Count < 2)
            {
                return dimensions.AsReadOnly();
            }

            // Holes are grouped by SegmentIndex so that pairs never cross a segment boundary.
            Dictionary<int, List<RetainingWallDrainHolePlan>> bySegment = new Dictionary<int, List<RetainingWallDrainHolePlan>>();
            for (int index = 0; index < holes.Count; index++)
            {
                List<RetainingWallDrainHolePlan> items;
                if (!bySegment.TryGetValue(holes[index].SegmentIndex, out items))
                {
                    items = new List<RetainingWallDrainHolePlan>();
                    bySegment.Add(holes[index].SegmentIndex, items);
                }

                items.Add(holes[index]);
            }

            // Output order follows the enumeration order of this dictionary, one entry at most per
            // segment.
            foreach (KeyValuePair<int, List<RetainingWallDrainHolePlan>> segment in bySegment)
            {
                double segmentCenterX = GetSegmentCenterX(points, segment.Key);
                Dictionary<int, List<RetainingWallDrainHolePlan>> rows = new Dictionary<int, List<RetainingWallDrainHolePlan>>();
                for (int index = 0; index < segment.Value.Count; index++)
                {
                    RetainingWallDrainHolePlan hole = segment.Value[index];
                    List<RetainingWallDrainHolePlan> row;
                    if (!rows.TryGetValue(hole.Row, out row))
                    {
                        row = new List<RetainingWallDrainHolePlan>();
                        rows.Add(hole.Row, row);
                    }

                    row.Add(hole);
                }

                // Candidates are neighbours after sorting each row by X, so a row of n holes gives
                // n − 1 gaps. A row with one hole gives none.
                var candidates = new List<DrainHoleSpacingCandidate>();
                foreach (KeyValuePair<int, List<RetainingWallDrainHolePlan>> row in rows)
                {
                    List<RetainingWallDrainHolePlan> items = row.Value;
                    // The row lists are sorted in place; they are this method's own lists, so the
                    // caller's hole list keeps its order.
                    items.Sort(delegate(RetainingWallDrainHolePlan left, RetainingWallDrainHolePlan right)
                    {
                        return left.X.CompareTo(right.X);
                    });
                    if (items.Count < 2)
                    {
                        continue;
                    }

                    for (int index = 1; index < items.Count; index++)
                    {
                        candidates.Add(new DrainHoleSpacingCandidate(items[index - 1], items[index]));
                    }
                }

                if (candidates.Count == 0)
                {
                    continue;
                }

                // Example: gaps of 2, 2, 2 and 1.5 give the 2 m gap a frequency of 3. Among those
                // three pairs, the one whose midpoint is nearest the segment centre wins.
                DrainHoleSpacingCandidate selected = SelectHorizontalDrainHoleSpacingCandidate(
                    candidates,
                    segmentCenterX);
                RetainingWallDrainHolePlan leftHole = selected.Left;
                RetainingWallDrainHolePlan rightHole = selected.Right;
                double leftY = RetainingWallElevationPlanBuilder.ToCadDrawingUnits(leftHole.Y - points[0].BottomElevation, elevationScale);
                // Measures the room between the left hole and the wall top directly above it,
                // interpolated along chainage at the hole's X.
                double clearanceToTop = InterpolateTopY(points, leftHole.X, elevationScale) - leftY;
                // With at least three text heights of room, the dimension goes 1.5 text heights
                // above the hole row; otherwise it goes the same distance below.
                bool upward = clearanceToTop >= textHeight * 3.0;
                double dimensionY = leftY + (upward ? 1.0 : -1.0) * textHeight * DrainHoleDimensionGapFactor;
                dimensions.Add(new RetainingWallElevationDimensionSlot(
                    "DrainHoleSpacing",
                    FormatLengthCm(selected.Gap),
                    RetainingWallElevationPlanBuilder.ToCadDrawingUnits(leftHole.X, elevationScale),
                    RetainingWallElevationPlanBuilder.ToCadDrawingUnits(rightHole.X, elevationScale),
                    dimensionY,
                    textHeight,
                    true,
                    leftY));
            }

            return dimensions.AsReadOnly();
        }

        /// <summary>
        /// A pair of horizontally adjacent holes in one row; Gap and Midpoint are read from X in
        /// metres.
        /// </summary>
        private sealed class DrainHoleSpacingCandidate
        {
            public DrainHoleSpacingCandidate(RetainingWallDrainHolePlan left, RetainingWallDrainHolePlan right)
            {
                Left = left;
                Right = right;
            }

            public RetainingWallDrainHolePlan Left { get; private set; }
            public RetainingWallDrainHolePlan Right { get; private set; }
            /// <summary>
            /// Right comes after Left in the sorted row, so Gap is not negative.
            /// </summary>
            public double Gap { get { return Right.X - Left.X; } }
            public double Midpoint { get { return (Left.X + Right.X) / 2.0; } }
        }

        /// <summary>
        /// Counts, for each candidate, how many candidates share its gap within 1e-8. This takes
        /// quadratic time in the number of pairs in the segment.
        /// </summary>
        private static DrainHoleSpacingCandidate SelectHorizontalDrainHoleSpacingCandidate(
            IList<DrainHoleSpacingCandidate> candidates,
            double segmentCenterX)
        {
            // Starting at -1 makes the first candidate win at once. After that, a tie in frequency
            // is won only by a candidate whose midpoint is strictly closer to the centre.
            int bestFrequency = -1;
            DrainHoleSpacingCandidate best = candidates[0];
            for (int index = 0; index < candidates.Count; index++)
            {
                int frequency = 0;
                for (int other = 0; other < candidates.Count; other++)
                {
                    if (Math.Abs(candidates[other].Gap - candidates[index].Gap) <= 1e-8)
                    {
                        frequency++;
                    }
                }

                // Ties in frequency can be between different gap values, and then the centre
                // distance alone decides between them.
                if (frequency > bestFrequency
                    || (frequency == bestFrequency && IsCloserToSegmentCentre(candidates[index], best, segmentCenterX)))
                {
                    bestFrequency = frequency;
                    best = candidates[index];
                }
            }

            return best;
        }

        /// <summary>
        /// A strict comparison, so at equal distance the earlier candidate is kept.
        /// </summary>
        private static bool IsCloserToSegmentCentre(
            DrainHoleSpacingCandidate candidate,
            DrainHoleSpacingCandidate current,
            double segmentCenterX)
        {
            return Math.Abs(candidate.Midpoint - segmentCenterX)
                < Math.Abs(current.Midpoint - segmentCenterX);
        }

        /// <summary>
        /// Measures the vertical gap between consecutive rows within each segment, each time using
        /// the hole of each row nearest the segment centre.
        /// </summary>
        private static IList<RetainingWallElevationDimensionSlot> BuildDrainHoleVerticalSpacingDimensions(
            IList<RetainingWallElevationPoint> points,
            IList<RetainingWallDrainHolePlan> holes,
            double elevationScale,
            double textHeight)
        {
            List<RetainingWallElevationDimensionSlot> dimensions =
                new List<RetainingWallElevationDimensionSlot>();
            // A single hole cannot form a gap between two rows.
            if (holes == null || holes.Count < 2)
            {
                return dimensions.AsReadOnly();
            }

            // 按墙段分组，仅考虑同一墙段内的孔间距
            Dictionary<int, List<RetainingWallDrainHolePlan>> bySegment =
                new Dictionary<int, List<RetainingWallDrainHolePlan>>();
            for (int index = 0; index < holes.Count; index++)
            {
                int segmentIndex = holes[index].SegmentIndex;
                List<RetainingWallDrainHolePlan> items;
                if (!bySegment.TryGetValue(segmentIndex, out items))
                {
                    items = new List<RetainingWallDrainHolePlan>();
                    bySegment.Add(segmentIndex, items);
                }

                items.Add(holes[index]);
            }

            foreach (KeyValuePair<int, List<RetainingWallDrainHolePlan>> segment in bySegment)
            {
                // Rows come back in ascending Row number, each sorted by X; a segment with only
                // one row gives nothing.
                List<List<RetainingWallDrainHolePlan>> rows = GroupDrainHolesByRow(segment.Value);
                if (rows.Count < 2)
                {
                    continue;
                }

                double segmentCenterX = GetSegmentCenterX(points, segment.Key);
                List<double> gaps = new List<double>();
                // The gap is the later row's Y minus the earlier row's Y, so its sign follows the
                // order of Row numbers and not height.
                for (int index = 1; index < rows.Count; index++)
                {
                    gaps.Add(FindHoleClosestToX(rows[index], segmentCenterX).Y - FindHoleClosestToX(rows[index - 1], segmentCenterX).Y);
                }

                // If all row gaps agree within 1e-8, only the first pair is dimensioned. For
                // example, rows at 1.0, 1.5 and 2.0 give gaps 0.5 and 0.5, so one "50" dimension
                // is drawn; otherwise every consecutive pair gets its own.
                int pairCount = AreEqualGaps(gaps) ? 1 : gaps.Count;
                for (int index = 0; index < pairCount; index++)
                {
                    RetainingWallDrainHolePlan closerHole =
                        FindHoleClosestToX(rows[index], segmentCenterX);
                    RetainingWallDrainHolePlan fartherHole =
                        FindHoleClosestToX(rows[index + 1], segmentCenterX);

                    double outletX = RetainingWallElevationPlanBuilder
                        .ToCadDrawingUnits(closerHole.X, elevationScale);
                    double aboveX = RetainingWallElevationPlanBuilder
                        .ToCadDrawingUnits(fartherHole.X, elevationScale);
                    double outletY = RetainingWallElevationPlanBuilder
                        .ToCadDrawingUnits(
                            closerHole.Y - points[0].BottomElevation,
                            elevationScale);
                    double aboveY = RetainingWallElevationPlanBuilder
                        .ToCadDrawingUnits(
                            fartherHole.Y - points[0].BottomElevation,
                            elevationScale);
                    double midpointX = (outletX + aboveX) / 2.0;
                    // The dimension line is placed 1.5 text heights left of the midpoint between
                    // the two holes.
                    double dimensionX = midpointX - textHeight * DrainHoleDimensionGapFactor;

                    RetainingWallDimensionSlot verticalDimension =
                        new RetainingWallDimensionSlot(
                        outletX,
                        outletY,
                        outletX, // 梅花形相邻两排孔 X 错开：两端取同一 X，标注才是竖向
                        aboveY,
                        dimensionX,
                        (outletY + aboveY) / 2.0,
                        FormatLengthCm(gaps[index]),
                        RetainingWallDimensionType.Rotated,
                        textHeight * 0.8);
                    dimensions.Add(new RetainingWallElevationDimensionSlot(
                        "DrainHoleVerticalSpacing",
                        FormatLengthCm(gaps[index]),
                        verticalDimension,
                        textHeight));
                }
            }

            return dimensions.AsReadOnly();
        }

        /// <summary>
        /// Builds row lists by sorting a copy on Row and starting a new list whenever the Row value
        /// changes; each row is then sorted by X.
        /// </summary>
        private static List<List<RetainingWallDrainHolePlan>> GroupDrainHolesByRow(
            IList<RetainingWallDrainHolePlan> holes)
        {
            List<RetainingWallDrainHolePlan> sorted = new List<RetainingWallDrainHolePlan>(holes);
            // Sorting a copy leaves the segment list untouched. Holes with equal Row may come out
            // in any order here, which is why X is sorted afterwards.
            sorted.Sort(delegate(RetainingWallDrainHolePlan left, RetainingWallDrainHolePlan right)
            {
                return left.Row.CompareTo(right.Row);
            });

            List<List<RetainingWallDrainHolePlan>> rows = new List<List<RetainingWallDrainHolePlan>>();
            for (int index = 0; index < sorted.Count; index++)
            {
                RetainingWallDrainHolePlan hole = sorted[index];
                // Comparing with the first hole of the last row works because the list is already
                // ordered by Row.
                if (rows.Count == 0 || hole.Row != rows[rows.Count - 1][0].Row)
                {
                    rows.Add(new List<RetainingWallDrainHolePlan>());
                }

                rows[rows.Count - 1].Add(hole);
            }

            for (int index = 0; index < rows.Count; index++)
            {
                rows[index].Sort(delegate(RetainingWallDrainHolePlan left, RetainingWallDrainHolePlan right)
                {
                    return left.X.CompareTo(right.X);
                });
            }

            return rows;
        }

        /// <summary>获取墙段的水平中心位置。</summary>
        private static double GetSegmentCenterX(
            IList<RetainingWallElevationPoint> points,
            int segmentIndex)
        {
            // A segment index without a following point, or a null list, gives a centre of 0
            // instead of throwing.
            if (points == null || segmentIndex < 0 || segmentIndex + 1 >= points.Count)
            {
                return 0;
            }
            return (points[segmentIndex].Chainage
                + points[segmentIndex + 1].Chainage) / 2.0;
        }

        /// <summary>从行中找到最接近目标 X 的孔洞。</summary>
        private static RetainingWallDrainHolePlan FindHoleClosestToX(
            IList<RetainingWallDrainHolePlan> row, double x)
        {
            // Assumes a non-empty row, which GroupDrainHolesByRow and the row dictionary always
            // provide. On equal distance the hole with the smaller X, earlier in the sorted row,
            // is kept.
            RetainingWallDrainHolePlan closest = row[0];
            double bestDist = Math.Abs(closest.X - x);
            for (int i = 1; i < row.Count; i++)
            {
                double dist = Math.Abs(row[i].X - x);
                if (dist < bestDist)
                {
                    closest = row[i];
                    bestDist = dist;
                }
            }
            return closest;
        }

        /// <summary>
        /// Compares every gap with the first one within 1e-8; an empty or single-item list counts
        /// as equal.
        /// </summary>
        private static bool AreEqualGaps(IList<double> gaps)
        {
            for (int index = 1; index < gaps.Count; index++)
            {
                if (Math.Abs(gaps[index] - gaps[0]) > 1e-8)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>在正面图上根据同一 X 坐标对相邻控制点高程进行线性插值。</summary>
        private static double InterpolateTopY(
            IList<RetainingWallElevationPoint> points,
            double x,
            double elevationScale)
        {
            // Uses the first point whose chainage is at or past x, within 1e-8, and interpolates
            // top elevation from the point before it. For example, tops of 105 at chainage 10 and
            // 107 at 20 give 106 at x = 15.
            for (int index = 1; index < points.Count; index++)
            {
                if (x <= points[index].Chainage + 1e-8)
                {
                    RetainingWallElevationPoint left = points[index - 1];
                    RetainingWallElevationPoint right = points[index];
                    // Two points at the same chainage give ratio 0, so the left top is used and
                    // there is no division by zero. An x before the first point gives a negative
                    // ratio, which extrapolates along the first segment.
                    double ratio = Math.Abs(right.Chainage - left.Chainage) < 1e-8
                        ? 0
                        : (x - left.Chainage) / (right.Chainage - left.Chainage);
                    double elevation = left.TopElevation + (right.TopElevation - left.TopElevation) * ratio;
                    return RetainingWallElevationPlanBuilder.ToCadDrawingUnits(elevation - points[0].BottomElevation, elevationScale);
                }
            }

            // Past the last chainage, the last top elevation is used unchanged.
            return RetainingWallElevationPlanBuilder.ToCadDrawingUnits(points[points.Count - 1].TopElevation - points[0].BottomElevation, elevationScale);
        }

        /// <summary>
        /// Chooses the side for an interior point's wall-height dimension from the drain holes near
        /// that chainage; h is the annotation text height.
        /// </summary>
        private static RetainingWallSectionAnnotationSide ChooseWallHeightSide(
            IList<RetainingWallElevationPoint> points,
            IList<RetainingWallDrainHolePlan> drainHoles,
            int index,
            double elevationScale,
            double h)
        {
            if (index == 0)
            {
                return RetainingWallSectionAnnotationSide.Left;
            }

            if (index == points.Count - 1)
            {
                return RetainingWallSectionAnnotationSide.Right;
            }

            // 距离阈值：8倍文字高度换算为米
            double threshold = h * 8.0 / (MeterToCentimeter * 10.0 * elevationScale);
            double leftWeight = 0;
            double rightWeight = 0;
            double chainage = points[index].Chainage;

            if (drainHoles != null)
            {
                for (int i = 0; i < drainHoles.Count; i++)
                {
                    double dx = drainHoles[i].X - chainage;
                    if (Math.Abs(dx) > threshold)
                    {
                        continue;
                    }

                    if (dx < 0)
                    {
                        leftWeight += Math.Abs(dx);
                    }
                    else
                    {
                        rightWeight += Math.Abs(dx);
                    }
                }
            }

            // With no nearby holes, or equal weights, sides alternate by index, so neighbouring
            // interior dimensions do not face each other.
            if (Math.Abs(leftWeight - rightWeight) < 1e-9)
            {
                return (index % 2 == 0)
                    ? RetainingWallSectionAnnotationSide.Left
                    : RetainingWallSectionAnnotationSide.Right;
            }

            // Each weight sums the distances of the nearby holes on that side, and the side with
            // the smaller sum gets the dimension. For example, holes at −0.01 and +0.005 and
            // +0.008 give 0.01 against 0.013, so the dimension goes Left.
            return (leftWeight < rightWeight)
                ? RetainingWallSectionAnnotationSide.Left
                : RetainingWallSectionAnnotationSide.Right;
        }

        /// <summary>
        /// 为一个高级挡墙断面生成自动避让后的标注计划。
        /// 文字优先放在对应边段的外侧，并继续向远离墙体的方向寻找无碰撞槽位。
        /// </summary>
        /// <param name="sectionPlan">单个断面的规范化计划。</param>
        /// <param name="sectionScale">断面缩放系数。</param>
        /// <param name="annotationTextHeight">批注文字高度。</param>
        /// <returns>该断面的标注计划。</returns>
        public static RetainingWallSectionAnnotationPlan BuildSectionAnnotations(
            RetainingWallElevationSectionPlan sectionPlan,
            double sectionScale,
            double annotationTextHeight)
        {
            // The order matters: formal dimensions are placed first with no collision search, then
            // they and the title are frozen as occupied areas, and each slope label is added to
            // that set as soon as it is placed.
            if (sectionPlan == null)
            {
                throw new ArgumentNullException("sectionPlan");
            }

            EnsurePositive(sectionScale, "sectionScale");
            EnsurePositive(annotationTextHeight, "annotationTextHeight");
            IDictionary<string, double> dimensions = sectionPlan.Section.Dimensions;
            var annotations = new List<RetainingWallSectionAnnotationSlot>();
            // One metrics object supplies every gap, lane spacing and collision step for this
            // section, derived from the scale and the text height.
            RetainingWallSectionLayoutMetrics occupied = new RetainingWallSectionLayoutMetrics(new RetainingWallSectionLayoutUnit(sectionScale, annotationTextHeight));
            IList<Point2D> vertices = sectionPlan.Section.Outline;

            // Vertex indices in the specs assume a fixed outline order for each wall type;
            // Balanced walls get two extra dimensions.
            IList<RetainingWallSectionSemanticDimensionSpec> dimensionSpecs = CreateFormalDimensionSpecs(sectionPlan.Section.WallType);
            for (int index = 0; index < dimensionSpecs.Count; index++)
            {
                AddFormalDimension(annotations, dimensionSpecs[index], vertices, sectionScale, annotationTextHeight, occupied);
            }

            // The occupied set covers each formal dimension's text, dimension line, extension
            // lines and arrows, so slope labels avoid the whole graphic and not just its text.
            RetainingWallAnnotationBounds occupiedBounds = CreateFormalOccupiedBounds(annotations);
            RetainingWallSectionBounds bodyBounds = CalculateBodyBounds(vertices, sectionScale);
            // The title sits above the higher of the body top and any Top-side dimension line, so
            // it clears the horizontal dimensions.
            double titleY = CalculateTitleY(annotations, bodyBounds.MaxY, occupied);
            double titleX = (bodyBounds.MinX + bodyBounds.MaxX) / 2.0;
            // Adding the title before the slopes keeps slope labels off the title.
            occupiedBounds.Add(CreateTextBounds(titleX, titleY, sectionPlan.Label + " 挡土墙断面", annotationTextHeight));
            // Balanced walls label two back slopes, the upper one on edge 4→5 and the lower one on
            // edge 6→7; other types label only the upper one.
            if (sectionPlan.Section.WallType == RetainingWallType.Balanced)
            {
                AddSlope(annotations, "UpperBackSlope", dimensions, vertices, 4, 5, 0, sectionScale, annotationTextHeight, occupied, occupiedBounds);
                AddSlope(annotations, "LowerBackSlope", dimensions, vertices, 6, 7, 1, sectionScale, annotationTextHeight, occupied, occupiedBounds);
            }
            else
            {
                AddSlope(annotations, "UpperBackSlope", dimensions, vertices, 4, 5, 0, sectionScale, annotationTextHeight, occupied, occupiedBounds);
            }

            // The toe, face and base slopes follow, in that order, so each one also avoids every
            // label placed before it.
            AddSlope(annotations, "ToeSlope", dimensions, vertices, 0, 1, 2, sectionScale, annotationTextHeight, occupied, occupiedBounds);
            AddSlope(annotations, "FaceSlope", dimensions, vertices, 2, 3, 3, sectionScale, annotationTextHeight, occupied, occupiedBounds);
            // The base edge runs from the second-to-last vertex back to vertex 0, since the last
            // vertex closes the outline.
            AddSlope(annotations, "BaseSlope", dimensions, vertices, vertices.Count - 2, 0, 4, sectionScale, annotationTextHeight, occupied, occupiedBounds);
            return new RetainingWallSectionAnnotationPlan(
                sectionPlan.Label,
                annotations.AsReadOnly(),
                CalculateBounds(bodyBounds, occupiedBounds, titleY),
                occupied,
                titleX);
        }

        /// <summary>
        /// Lists the formal width and height dimensions as pairs of outline vertex indices with a
        /// side and a lane. Top-side specs become horizontal dimensions and the rest become
        /// vertical ones.
        /// </summary>
        private static IList<RetainingWallSectionSemanticDimensionSpec> CreateFormalDimensionSpecs(RetainingWallType wallType)
        {
            List<RetainingWallSectionSemanticDimensionSpec> specs = new List<RetainingWallSectionSemanticDimensionSpec>();
            specs.Add(new RetainingWallSectionSemanticDimensionSpec("WallHeight", 0, 3, RetainingWallDimensionType.Rotated, RetainingWallSectionAnnotationSide.Left, "LeftVertical", 1, 100));
            specs.Add(new RetainingWallSectionSemanticDimensionSpec("ToeHeight", 0, 1, RetainingWallDimensionType.Rotated, RetainingWallSectionAnnotationSide.Left, "LeftVertical", 0, 10));
            specs.Add(new RetainingWallSectionSemanticDimensionSpec("TopWidth", 3, 4, RetainingWallDimensionType.Rotated, RetainingWallSectionAnnotationSide.Top, "TopHorizontal", 0, 10));
            specs.Add(new RetainingWallSectionSemanticDimensionSpec("ToeWidth", 1, 2, RetainingWallDimensionType.Rotated, RetainingWallSectionAnnotationSide.Top, "TopHorizontal", 1, 10));
            if (wallType == RetainingWallType.Balanced)
            {
                specs.Add(new RetainingWallSectionSemanticDimensionSpec("BenchWidth", 5, 6, RetainingWallDimensionType.Rotated, RetainingWallSectionAnnotationSide.Top, "TopHorizontal", 0, 10));
                specs.Add(new RetainingWallSectionSemanticDimensionSpec("UpperWallHeight", 5, 4, RetainingWallDimensionType.Rotated, RetainingWallSectionAnnotationSide.Right, "RightVertical", 0, 10));
            }

            return specs.AsReadOnly();
        }

        /// <summary>
        /// Sends Rotated specs on the Top side to the horizontal layout and every other spec to the
        /// vertical layout.
        /// </summary>
        private static void AddFormalDimension(
            IList<RetainingWallSectionAnnotationSlot> target,
            RetainingWallSectionSemanticDimensionSpec spec,
            IList<Point2D> vertices,
            double scale,
            double height,
            RetainingWallSectionLayoutMetrics metrics)
        {
            if (spec.Orientation == RetainingWallDimensionType.Rotated
                && spec.Side == RetainingWallSectionAnnotationSide.Top)
            {
                AddHorizontal(target, spec, vertices, scale, height, metrics);
                return;
            }

            AddVertical(target, spec, vertices, scale, height, metrics);
        }

        /// <summary>
        /// Measures the horizontal distance between the two vertices and puts the dimension line
        /// above the higher of them.
        /// </summary>
        private static void AddHorizontal(
            IList<RetainingWallSectionAnnotationSlot> target,
            RetainingWallSectionSemanticDimensionSpec spec,
            IList<Point2D> vertices,
            double scale,
            double height,
            RetainingWallSectionLayoutMetrics metrics)
        {
            Point2D a = vertices[spec.StartVertexIndex];
            Point2D b = vertices[spec.EndVertexIndex];
            // The line height is the higher endpoint plus the base gap plus one lane spacing per
            // lane, so dimensions in higher lanes stack upward without overlapping.
            double offset = Math.Max(ToCad(a.Y, scale), ToCad(b.Y, scale)) + metrics.HorizontalDimensionGap + spec.Lane * metrics.DimensionLaneSpacing;
            string text = FormatLengthCm(Math.Abs(b.X - a.X));
            target.Add(new RetainingWallSectionAnnotationSlot(
                spec.FieldName,
                text,
                RetainingWallSectionAnnotationSide.Top,
                spec.Lane,
                height,
                spec.FieldName + "Edge",
                spec.StartVertexIndex,
                spec.EndVertexIndex,
                new RetainingWallDimensionSlot(ToCad(a.X, scale), ToCad(a.Y, scale), ToCad(b.X, scale), ToCad(b.Y, scale), (ToCad(a.X, scale) + ToCad(b.X, scale)) / 2.0, offset, text, spec.Orientation, height * 0.8)));
        }

        /// <summary>
        /// Measures the vertical distance between the two vertices and puts the dimension line to
        /// the left or right of the wall.
        /// </summary>
        private static void AddVertical(
            IList<RetainingWallSectionAnnotationSlot> target,
            RetainingWallSectionSemanticDimensionSpec spec,
            IList<Point2D> vertices,
            double scale,
            double height,
            RetainingWallSectionLayoutMetrics metrics)
        {
            Point2D a = vertices[spec.StartVertexIndex];
            Point2D b = vertices[spec.EndVertexIndex];
            double left = Math.Min(ToCad(a.X, scale), ToCad(b.X, scale));
            double right = Math.Max(ToCad(a.X, scale), ToCad(b.X, scale));
            // On the Right side the line is pushed past the rightmost vertex of the whole outline,
            // not just the two endpoints, so it clears the body.
            if (spec.Side == RetainingWallSectionAnnotationSide.Right)
            {
                for (int index = 0; index < vertices.Count; index++)
                {
                    right = Math.Max(right, ToCad(vertices[index].X, scale));
                }
            }

            // Left-side lines move further left and Right-side lines further right with each lane.
            // The text sits at the mid-height of the two endpoints.
            double offset = spec.Side == RetainingWallSectionAnnotationSide.Left
                ? left - metrics.VerticalInnerLaneOffset - spec.Lane * metrics.VerticalLaneSpacing
                : right + metrics.RightDimensionOffset + spec.Lane * metrics.VerticalLaneSpacing;
            string text = FormatLengthCm(Math.Abs(b.Y - a.Y));
            target.Add(new RetainingWallSectionAnnotationSlot(
                spec.FieldName,
                text,
                spec.Side,
                spec.Lane,
                height,
                spec.FieldName + "Edge",
                spec.StartVertexIndex,
                spec.EndVertexIndex,
                new RetainingWallDimensionSlot(ToCad(a.X, scale), ToCad(a.Y, scale), ToCad(b.X, scale), ToCad(b.Y, scale), offset, (ToCad(a.Y, scale) + ToCad(b.Y, scale)) / 2.0, text, spec.Orientation, height * 0.8)));
        }

        /// <summary>
        /// Places one slope label for the named entry in the section's dimensions. It skips the
        /// label when the entry is missing, when a toe slope is zero, or when the edge has no
        /// length.
        /// </summary>
        private static void AddSlope(
            IList<RetainingWallSectionAnnotationSlot> target,
            string name,
            IDictionary<string, double> dimensions,
            IList<Point2D> vertices,
            int start,
            int end,
            int lane,
            double scale,
            double height,
            RetainingWallSectionLayoutMetrics metrics,
            RetainingWallAnnotationBounds occupied)
        {
            double value;
            if (!dimensions.TryGetValue(name, out value))
            {
                return;
            }

            // Only the toe slope is dropped when its value is zero. Other zero slopes still get
            // the horizontal-word label.
            if (name == "ToeSlope" && Math.Abs(value) < 1e-12)
            {
                return;
            }

            Point2D a = vertices[start];
            Point2D b = vertices[end];
            double ax = ToCad(a.X, scale);
            double ay = ToCad(a.Y, scale);
            double bx = ToCad(b.X, scale);
            double by = ToCad(b.Y, scale);
            double dx = bx - ax;
            double dy = by - ay;
            double length = Math.Sqrt(dx * dx + dy * dy);
            // A degenerate edge has no direction, so there is nothing to align the text to.
            if (length < 1e-9)
            {
                return;
            }

            // (−dy, dx) / length is the unit normal to the left of the direction from a to b.
            double normalX = -dy / length;
            double normalY = dx / length;
            double midpointX = (ax + bx) / 2.0;
            double midpointY = (ay + by) / 2.0;
            // The upper back slope takes its outward side from the winding of the outline. The
            // other slopes use the vertex average below as an inside reference.
            if (name == "UpperBackSlope")
            {
                double exteriorNormalX;
                double exteriorNormalY;
                GetOutlineExteriorNormal(vertices, normalX, normalY, out exteriorNormalX, out exteriorNormalY);
                normalX = exteriorNormalX;
                normalY = exteriorNormalY;
            }
            else
            {
                // Averages every vertex except the last, which repeats the first. If the normal
                // points toward that average, it is flipped to face outward.
                double pivotX = 0.0;
                double pivotY = 0.0;
                for (int index = 0; index < vertices.Count - 1; index++)
                {
                    pivotX += ToCad(vertices[index].X, scale);
                    pivotY += ToCad(vertices[index].Y, scale);
                }

                pivotX /= vertices.Count - 1;
                pivotY /= vertices.Count - 1;
                if ((pivotX - midpointX) * normalX + (pivotY - midpointY) * normalY > 0.0)
                {
                    normalX = -normalX;
                    normalY = -normalY;
                }
            }

            // The base slope value is turned into 1:run-per-rise form first, while the other
            // slopes format their value directly.
            string text = name == "BaseSlope" ? FormatBaseSlope(value) : FormatEngineeringSlope(value);
            double rotation = Math.Atan2(dy, dx);
            double displayedRotation = NormalizeReadableTextRotation(rotation);
            // Default offsets push the label off the edge along the normal. The base slope also
            // shifts along the edge, in the direction of dx, the lower back slope shifts along its
            // tangent, and the upper back slope uses its own normal gap.
            double baseNormalOffset = metrics.SlopeNormalGap;
            double baseTangentOffset = 0.0;
            if (name == "BaseSlope")
            {
                baseTangentOffset = (dx >= 0.0 ? 1.0 : -1.0) * metrics.BottomSlopeTangentialOffset;
                baseNormalOffset = metrics.BottomSlopeNormalOffset;
            }
            else if (name == "LowerBackSlope")
            {
                baseTangentOffset = metrics.LowerBackSlopeTangentialOffset;
            }
            else if (name == "UpperBackSlope")
            {
                baseNormalOffset = metrics.UpperSlopeNormalOffset;
            }

            double tangentX = dx / length;
            double tangentY = dy / length;
            // The upper back slope uses a short, bounded search that keeps the label outside the
            // outline. Every other slope uses the wider search, which throws if it finds no free
            // spot.
            SlopeCandidate selected = name == "UpperBackSlope"
                ? SelectUpperBackSlopeCandidate(midpointX, midpointY, normalX, normalY, tangentX, tangentY, length, baseNormalOffset, baseTangentOffset, text, height, displayedRotation, metrics, occupied, vertices, scale)
                : SelectSlopeCandidate(midpointX, midpointY, normalX, normalY, tangentX, tangentY, baseNormalOffset, baseTangentOffset, text, height, displayedRotation, metrics, occupied);
            double x = selected.X;
            double y = selected.Y;
            target.Add(new RetainingWallSectionAnnotationSlot(
                name,
                text,
                RetainingWallSectionAnnotationSide.Slope,
                lane,
                height,
                SlopeReferenceEdge(name),
                start,
                end,
                new RetainingWallDimensionSlot(ax, ay, bx, by, x, y, text, RetainingWallDimensionType.Aligned, height * 0.8),
                x,
                y,
                rotation,
                displayedRotation));
            // Registering the placed label lets later slopes avoid it.
            occupied.Add(CreateTextBounds(x, y, text, height, displayedRotation));
        }

        /// <summary>
        /// Tries positions in rings that move away from the edge. Ring 0 tests only the base point;
        /// rings 1 to 16 also test up to 8 tangential steps each way. That is 1 + 16 × 17 = 273
        /// positions, from which the best is taken.
        /// </summary>
        private static SlopeCandidate SelectSlopeCandidate(
            double midpointX,
            double midpointY,
            double normalX,
            double normalY,
            double tangentX,
            double tangentY,
            double baseNormalOffset,
            double baseTangentOffset,
            string text,
            double height,
            double rotation,
            RetainingWallSectionLayoutMetrics metrics,
            RetainingWallAnnotationBounds occupied)
        {
            SlopeCandidate best = new SlopeCandidate();
            // Within this first phase every position is compared, so a farther ring can beat a
            // nearer one by having more clearance.
            for (int normalStep = 0; normalStep <= 16; normalStep++)
            {
                AddSlopeCandidateFamily(ref best, midpointX, midpointY, normalX, normalY, tangentX, tangentY,
                    baseNormalOffset + normalStep * metrics.SlopeCollisionStep, baseTangentOffset,
                    normalStep == 0 ? 0 : 8, text, height, rotation, metrics, occupied);
            }

            if (best.IsDefined)
            {
                return best;
            }

            // Rings 17 to 128 widen to 32 tangential steps each way and stop at the first ring
            // that has any collision-free position.
            for (int normalStep = 17; normalStep <= 128; normalStep++)
            {
                AddSlopeCandidateFamily(ref best, midpointX, midpointY, normalX, normalY, tangentX, tangentY,
                    baseNormalOffset + normalStep * metrics.SlopeCollisionStep, baseTangentOffset,
                    32, text, height, rotation, metrics, occupied);
                if (best.IsDefined)
                {
                    return best;
                }
            }

            // If all 128 rings collide, layout fails for the whole section.
            throw new InvalidOperationException("No collision-free slope annotation location was found.");
        }

        /// <summary>
        /// Tries four normal offsets, each with tangential shifts up the edge. It returns the first
        /// position that is outside the outline and collision-free, otherwise the least-overlapping
        /// position seen.
        /// </summary>
        private static SlopeCandidate SelectUpperBackSlopeCandidate(
            double midpointX,
            double midpointY,
            double normalX,
            double normalY,
            double tangentX,
            double tangentY,
            double edgeLength,
            double baseNormalOffset,
            double baseTangentOffset,
            string text,
            double height,
            double rotation,
            RetainingWallSectionLayoutMetrics metrics,
            RetainingWallAnnotationBounds occupied,
            IList<Point2D> outline,
            double scale)
        {
            // The offsets are the base gap, then 0.75, 1 and 1.25 text heights from the edge.
            double[] normalOffsets = new double[] { baseNormalOffset, height * BottomElevationTriangleOffsetFactor, height, height * 1.25 };
            // Choosing the sign from tangentY makes each shift move up the edge, toward larger Y.
            double tangentDirection = tangentY >= 0.0 ? 1.0 : -1.0;
            double tangentStep = height * 0.25;
            // Example: h = 2.5 gives a step of 0.625, and an edge 20 long gives min(3.75, 7) /
            // 0.625 = 6. That is steps 0 to 6, or seven shifts for each of the four offsets.
            int maximumSteps = (int)Math.Floor(Math.Min(height * DrainHoleDimensionGapFactor, edgeLength * 0.35) / tangentStep + 1e-9);
            SlopeCandidate leastCollision = new SlopeCandidate();
            for (int normalIndex = 0; normalIndex < normalOffsets.Length; normalIndex++)
            {
                for (int step = 0; step <= maximumSteps; step++)
                {
                    SlopeCandidate candidate;
                    if (TryCreateBoundedUpperBackSlopeCandidate(out candidate, ref leastCollision, midpointX, midpointY, normalX, normalY, tangentX, tangentY, normalOffsets[normalIndex], baseTangentOffset + tangentDirection * step * tangentStep, text, height, rotation, metrics, occupied, outline, scale))
                    {
                        return candidate;
                    }
                }
            }

            return leastCollision;
        }

        /// <summary>
        /// Tests one upper back slope position. It returns true with the candidate when the
        /// position is clear, and otherwise may update leastCollision as a fallback.
        /// </summary>
        private static bool TryCreateBoundedUpperBackSlopeCandidate(
            out SlopeCandidate candidate,
            ref SlopeCandidate leastCollision,
            double midpointX,
            double midpointY,
            double normalX,
            double normalY,
            double tangentX,
            double tangentY,
            double normalOffset,
            double tangentOffset,
            string text,
            double height,
            double rotation,
            RetainingWallSectionLayoutMetrics metrics,
            RetainingWallAnnotationBounds occupied,
            IList<Point2D> outline,
            double scale)
        {
            double x = midpointX + normalX * normalOffset + tangentX * tangentOffset;
            double y = midpointY + normalY * normalOffset + tangentY * tangentOffset;
            // A centre inside the wall outline is dropped outright and never becomes a fallback.
            if (IsPointInsideOutline(x, y, outline, scale))
            {
                candidate = new SlopeCandidate();
                return false;
            }

            RetainingWallTextBounds bounds = CreateTextBounds(x, y, text, height, rotation);
            RetainingWallTextBounds reservedBounds = bounds.Inflate(metrics.SlopeCollisionClearance);
            // Clearance is checked on the bounds grown by the collision clearance, but stored
            // clearance is measured on the real bounds, capped at twice the clearance.
            if (!occupied.Intersects(reservedBounds))
            {
                double clearance = occupied.MinimumClearance(bounds);
                candidate = new SlopeCandidate(x, y, Math.Min(clearance, metrics.SlopeCollisionClearance * 2.0), Math.Sqrt(normalOffset * normalOffset + tangentOffset * tangentOffset), normalOffset, tangentOffset, 0.0);
                return true;
            }

            // Fallback ranking: smaller overlap area first, then a smaller normal offset, then a
            // smaller absolute tangent offset, each compared within 1e-9.
            double collisionArea = occupied.OverlapArea(reservedBounds);
            if (!leastCollision.IsDefined
                || collisionArea < leastCollision.CollisionArea - 1e-9
                || (Math.Abs(collisionArea - leastCollision.CollisionArea) < 1e-9
                    && (normalOffset < leastCollision.NormalOffset - 1e-9
                        || (Math.Abs(normalOffset - leastCollision.NormalOffset) < 1e-9
                            && Math.Abs(tangentOffset) < Math.Abs(leastCollision.TangentOffset) - 1e-9))))
            {
                double displacement = Math.Sqrt(normalOffset * normalOffset + tangentOffset * tangentOffset);
                leastCollision = new SlopeCandidate(x, y, 0.0, displacement, normalOffset, tangentOffset, collisionArea);
            }

            candidate = new SlopeCandidate();
            return false;
        }

        /// <summary>
        /// Tests the base tangential offset, then pairs at plus and minus k tangential steps for k
        /// from 1 to maximumTangentStep, all at one normal offset.
        /// </summary>
        private static void AddSlopeCandidateFamily(
            ref SlopeCandidate best,
            double midpointX,
            double midpointY,
            double normalX,
            double normalY,
            double tangentX,
            double tangentY,
            double normalOffset,
            double baseTangentOffset,
            int maximumTangentStep,
            string text,
            double height,
            double rotation,
            RetainingWallSectionLayoutMetrics metrics,
            RetainingWallAnnotationBounds occupied)
        {
            ConsiderSlopeCandidate(ref best, midpointX, midpointY, normalX, normalY, tangentX, tangentY, normalOffset, baseTangentOffset, text, height, rotation, metrics, occupied);
            for (int tangentStepIndex = 1; tangentStepIndex <= maximumTangentStep; tangentStepIndex++)
            {
                double tangentStep = tangentStepIndex * metrics.SlopeTangentialCollisionStep;
                ConsiderSlopeCandidate(ref best, midpointX, midpointY, normalX, normalY, tangentX, tangentY, normalOffset, baseTangentOffset + tangentStep, text, height, rotation, metrics, occupied);
                ConsiderSlopeCandidate(ref best, midpointX, midpointY, normalX, normalY, tangentX, tangentY, normalOffset, baseTangentOffset - tangentStep, text, height, rotation, metrics, occupied);
            }
        }

        /// <summary>
        /// Keeps the best collision-free position so far. More capped clearance wins, and at equal
        /// clearance the smaller distance from the edge midpoint wins.
        /// </summary>
        private static void ConsiderSlopeCandidate(
            ref SlopeCandidate best,
            double midpointX,
            double midpointY,
            double normalX,
            double normalY,
            double tangentX,
            double tangentY,
            double normalOffset,
            double tangentOffset,
            string text,
            double height,
            double rotation,
            RetainingWallSectionLayoutMetrics metrics,
            RetainingWallAnnotationBounds occupied)
        {
            double x = midpointX + normalX * normalOffset + tangentX * tangentOffset;
            double y = midpointY + normalY * normalOffset + tangentY * tangentOffset;
            RetainingWallTextBounds bounds = CreateTextBounds(x, y, text, height, rotation);
            // Any overlap with the grown bounds rules the position out completely; there is no
            // partial-overlap fallback in this search.
            if (occupied.Intersects(bounds.Inflate(metrics.SlopeCollisionClearance)))
            {
                return;
            }

            // Capping at twice the clearance makes every position with that much room rank
            // equally, so the nearest of them is chosen instead of the farthest.
            double cappedClearance = Math.Min(occupied.MinimumClearance(bounds), metrics.SlopeCollisionClearance * 2.0);
            double displacement = Math.Sqrt(normalOffset * normalOffset + tangentOffset * tangentOffset);
            if (!best.IsDefined
                || cappedClearance > best.CappedClearance + 1e-9
                || (Math.Abs(cappedClearance - best.CappedClearance) < 1e-9 && displacement < best.Displacement))
            {
                best = new SlopeCandidate(x, y, cappedClearance, displacement);
            }
        }

        private static bool TryCreateSlopeCandidate(
            out SlopeCandidate candidate,
            double midpointX,
            double midpointY,
            double normalX,
            double normalY,
            double tangentX,
            double tangentY,
            double normalOffset,
            double tangentOffset,
            string text,
            double height,
            double rotation,
            RetainingWallSectionLayoutMetrics metrics,
            RetainingWallAnnotationBounds occupied)
        {
            double x = midpointX + normalX * normalOffset + tangentX * tangentOffset;
            double y = midpointY + normalY * normalOffset + tangentY * tangentOffset;
            RetainingWallTextBounds bounds = CreateTextBounds(x, y, text, height, rotation);
            if (occupied.Intersects(bounds.Inflate(metrics.SlopeCollisionClearance)))
            {
                candidate = new SlopeCandidate();
                return false;
            }

            double cappedClearance = occupied.MinimumClearance(bounds);
            candidate = new SlopeCandidate(
                x,
                y,
                Math.Min(cappedClearance, metrics.SlopeCollisionClearance * 2.0),
                Math.Sqrt(normalOffset * normalOffset + tangentOffset * tangentOffset));
            return true;
        }

        /// <summary>
        /// Folds the edge angle into the range −90° to 90° so text never reads upside down. For
        /// example, 135° becomes −45°.
        /// </summary>
        private static double NormalizeReadableTextRotation(double angle)
        {
            if (angle > Math.PI / 2.0)
            {
                return angle - Math.PI;
            }

            if (angle < -Math.PI / 2.0)
            {
                return angle + Math.PI;
            }

            return angle;
        }

        /// <summary>
        /// Takes a rise over run and writes it as 1:run-per-rise. For example, 0.2 gives 1 / 0.2 =
        /// 5, so "1:5"; zero gives the horizontal word.
        /// </summary>
        private static string FormatBaseSlope(double riseRun)
        {
            if (Math.Abs(riseRun) < 1e-12)
            {
                return "水平";
            }

            double rise = Math.Abs(riseRun);
            double run = 1.0;
            return FormatEngineeringSlope(run / rise);
        }

        private static RetainingWallTextBounds CreateTextBounds(double x, double y, string text, double textHeight)
        {
            return CreateTextBounds(x, y, text, textHeight, 0.0);
        }

        /// <summary>
        /// Estimates a text box from its character count and returns the axis-aligned box of that
        /// box rotated about its centre.
        /// </summary>
        private static RetainingWallTextBounds CreateTextBounds(double x, double y, string text, double textHeight, double rotationRadians)
        {
            // Example: "1:0.5" at h = 2.5 gives a half length of max(2.5, 5 × 2.5 × 0.35) = 4.375
            // and a half depth of 1.375. At 0° the half width is 4.375; at 90° the two are
            // swapped.
            double along = Math.Max(textHeight, (text ?? string.Empty).Length * textHeight * 0.35);
            double across = textHeight * 0.55;
            double cos = Math.Abs(Math.Cos(rotationRadians));
            double sin = Math.Abs(Math.Sin(rotationRadians));
            double boundsHalfWidth = along * cos + across * sin;
            double boundsHalfHeight = along * sin + across * cos;
            return new RetainingWallTextBounds(x - boundsHalfWidth, y - boundsHalfHeight, x + boundsHalfWidth, y + boundsHalfHeight);
        }

        /// <summary>
        /// A dimension counts as horizontal when its X span is at least its Y span, so a
        /// zero-length or 45° dimension is treated as horizontal.
        /// </summary>
        private static RetainingWallTextBounds CreateDimensionTextBounds(RetainingWallDimensionSlot dimension, string text, double textHeight)
        {
            if (Math.Abs(dimension.EndX - dimension.StartX) >= Math.Abs(dimension.EndY - dimension.StartY))
            {
                // 水平尺寸文字水平放置
                return CreateTextBounds(dimension.OffsetX, dimension.OffsetY, text, textHeight);
            }

            // 垂直尺寸（rotation = 90°）：垂直方向范围 = 文字长度，水平方向 = 文字高度
            double halfLength = Math.Max(textHeight, (text ?? string.Empty).Length * textHeight * 0.35);
            return new RetainingWallTextBounds(
                dimension.OffsetX - textHeight * 0.55,
                dimension.OffsetY - halfLength,
                dimension.OffsetX + textHeight * 0.55,
                dimension.OffsetY + halfLength);
        }

        /// <summary>
        /// A strip 0.35 text heights thick on each side of the dimension line, covering its full
        /// length along the measured direction.
        /// </summary>
        private static RetainingWallTextBounds CreateDimensionLineBounds(RetainingWallDimensionSlot dimension, double textHeight)
        {
            double halfThickness = textHeight * 0.35;
            if (Math.Abs(dimension.EndX - dimension.StartX) >= Math.Abs(dimension.EndY - dimension.StartY))
            {
                return new RetainingWallTextBounds(
                    Math.Min(dimension.StartX, dimension.EndX) - halfThickness,
                    dimension.OffsetY - halfThickness,
                    Math.Max(dimension.StartX, dimension.EndX) + halfThickness,
                    dimension.OffsetY + halfThickness);
            }

            return new RetainingWallTextBounds(
                dimension.OffsetX - halfThickness,
                Math.Min(dimension.StartY, dimension.EndY) - halfThickness,
                dimension.OffsetX + halfThickness,
                Math.Max(dimension.StartY, dimension.EndY) + halfThickness);
        }

        /// <summary>
        /// Four boxes: two extension lines from the measured points to the dimension line, and
        /// square arrow areas at both ends. The arrow half-size is at least 0.4 text heights.
        /// </summary>
        private static IList<RetainingWallTextBounds> CreateDimensionExtensionAndArrowBounds(RetainingWallDimensionSlot dimension, double textHeight)
        {
            double extensionHalfWidth = textHeight * 0.25;
            double halfArrow = Math.Max(dimension.ArrowSize, textHeight * 0.4);
            List<RetainingWallTextBounds> bounds = new List<RetainingWallTextBounds>();
            if (Math.Abs(dimension.EndX - dimension.StartX) >= Math.Abs(dimension.EndY - dimension.StartY))
            {
                bounds.Add(new RetainingWallTextBounds(
                    dimension.StartX - extensionHalfWidth,
                    Math.Min(dimension.StartY, dimension.OffsetY),
                    dimension.StartX + extensionHalfWidth,
                    Math.Max(dimension.StartY, dimension.OffsetY)));
                bounds.Add(new RetainingWallTextBounds(
                    dimension.EndX - extensionHalfWidth,
                    Math.Min(dimension.EndY, dimension.OffsetY),
                    dimension.EndX + extensionHalfWidth,
                    Math.Max(dimension.EndY, dimension.OffsetY)));
                bounds.Add(new RetainingWallTextBounds(
                    dimension.StartX - halfArrow,
                    dimension.OffsetY - halfArrow,
                    dimension.StartX + halfArrow,
                    dimension.OffsetY + halfArrow));
                bounds.Add(new RetainingWallTextBounds(
                    dimension.EndX - halfArrow,
                    dimension.OffsetY - halfArrow,
                    dimension.EndX + halfArrow,
                    dimension.OffsetY + halfArrow));
            }
            else
            {
                bounds.Add(new RetainingWallTextBounds(
                    Math.Min(dimension.StartX, dimension.OffsetX),
                    dimension.StartY - extensionHalfWidth,
                    Math.Max(dimension.StartX, dimension.OffsetX),
                    dimension.StartY + extensionHalfWidth));
                bounds.Add(new RetainingWallTextBounds(
                    Math.Min(dimension.EndX, dimension.OffsetX),
                    dimension.EndY - extensionHalfWidth,
                    Math.Max(dimension.EndX, dimension.OffsetX),
                    dimension.EndY + extensionHalfWidth));
                bounds.Add(new RetainingWallTextBounds(
                    dimension.OffsetX - halfArrow,
                    dimension.StartY - halfArrow,
                    dimension.OffsetX + halfArrow,
                    dimension.StartY + halfArrow));
                bounds.Add(new RetainingWallTextBounds(
                    dimension.OffsetX - halfArrow,
                    dimension.EndY - halfArrow,
                    dimension.OffsetX + halfArrow,
                    dimension.EndY + halfArrow));
            }

            return bounds;
        }

        /// <summary>
        /// Maps a slope name to its edge tag; any name not listed, including FaceSlope, maps to
        /// FaceEdge.
        /// </summary>
        private static string SlopeReferenceEdge(string name)
        {
            if (name == "UpperBackSlope")
            {
                return "UpperBackEdge";
            }

            if (name == "LowerBackSlope")
            {
                return "LowerBackEdge";
            }

            if (name == "BaseSlope")
            {
                return "BaseEdge";
            }

            if (name == "ToeSlope")
            {
                return "ToeEdge";
            }

            return "FaceEdge";
        }

        /// <summary>
        /// Collects text, line, extension and arrow boxes for every formal dimension into one
        /// occupied set for the later slope search.
        /// </summary>
        private static RetainingWallAnnotationBounds CreateFormalOccupiedBounds(IList<RetainingWallSectionAnnotationSlot> annotations)
        {
            RetainingWallAnnotationBounds bounds = new RetainingWallAnnotationBounds();
            for (int index = 0; index < annotations.Count; index++)
            {
                RetainingWallSectionAnnotationSlot annotation = annotations[index];
                bounds.Add(CreateDimensionTextBounds(annotation.Dimension, annotation.Text, annotation.TextHeight));
                bounds.Add(CreateDimensionLineBounds(annotation.Dimension, annotation.TextHeight));
                IList<RetainingWallTextBounds> frameElements = CreateDimensionExtensionAndArrowBounds(annotation.Dimension, annotation.TextHeight);
                for (int elementIndex = 0; elementIndex < frameElements.Count; elementIndex++)
                {
                    bounds.Add(frameElements[elementIndex]);
                }
            }

            return bounds;
        }

        /// <summary>
        /// The axis-aligned box of all outline vertices in drawing units.
        /// </summary>
        private static RetainingWallSectionBounds CalculateBodyBounds(
            IList<Point2D> vertices,
            double scale)
        {
            double left = double.MaxValue;
            double right = double.MinValue;
            double bottom = double.MaxValue;
            double top = double.MinValue;
            for (int index = 0; index < vertices.Count; index++)
            {
                left = Math.Min(left, ToCad(vertices[index].X, scale));
                right = Math.Max(right, ToCad(vertices[index].X, scale));
                bottom = Math.Min(bottom, ToCad(vertices[index].Y, scale));
                top = Math.Max(top, ToCad(vertices[index].Y, scale));
            }

            return new RetainingWallSectionBounds(left, bottom, right, top, top);
        }

        /// <summary>
        /// Uses OffsetY of the Top-side dimensions, their line height, as the highest annotation;
        /// the title then adds TitleGap above that.
        /// </summary>
        private static double CalculateTitleY(IList<RetainingWallSectionAnnotationSlot> annotations, double bodyTop, RetainingWallSectionLayoutMetrics metrics)
        {
            double topMost = bodyTop;
            for (int index = 0; index < annotations.Count; index++)
            {
                if (annotations[index].Side == RetainingWallSectionAnnotationSide.Top)
                {
                    topMost = Math.Max(topMost, annotations[index].Dimension.OffsetY);
                }
            }

            return topMost + metrics.TitleGap;
        }

        /// <summary>
        /// Unites the body box with everything occupied, including slope labels and the title box,
        /// and passes titleY through.
        /// </summary>
        private static RetainingWallSectionBounds CalculateBounds(RetainingWallSectionBounds body, RetainingWallAnnotationBounds occupied, double titleY)
        {
            return new RetainingWallSectionBounds(
                Math.Min(body.MinX, occupied.MinX),
                Math.Min(body.MinY, occupied.MinY),
                Math.Max(body.MaxX, occupied.MaxX),
                Math.Max(body.MaxY, occupied.MaxY),
                titleY);
        }

        /// <summary>
        /// Shoelace sum over consecutive vertices, relying on the last vertex repeating the first
        /// to close the loop. A positive result means counter-clockwise order in Y-up coordinates.
        /// </summary>
        private static double CalculateOutlineSignedArea(IList<Point2D> vertices)
        {
            double twiceArea = 0.0;
            for (int index = 0; index < vertices.Count - 1; index++)
            {
                twiceArea += vertices[index].X * vertices[index + 1].Y - vertices[index + 1].X * vertices[index].Y;
            }

            return twiceArea * 0.5;
        }

        /// <summary>
        /// 根据已按左侧几何法向量选择的边段和已闭合坐标序列的方向，
        /// 求出满足“无论坐标序列顺时针或逆时针，都始终外法向指离墙体”的外部单位法向量。
        /// </summary>
        /// <param name="vertices">封闭且无交叉的挡墙坐标序列。</param>
        /// <param name="leftNormalX">坐标序列方向下左侧几何法向量的 X 分量。</param>
        /// <param name="leftNormalY">坐标序列方向下左侧几何法向量的 Y 分量。</param>
        /// <param name="exteriorNormalX">输出的外部法向量 X 分量。</param>
        /// <param name="exteriorNormalY">输出的外部法向量 Y 分量。</param>
        private static void GetOutlineExteriorNormal(
            IList<Point2D> vertices,
            double leftNormalX,
            double leftNormalY,
            out double exteriorNormalX,
            out double exteriorNormalY)
        {
            // For a counter-clockwise outline the left normal points into the wall, so it is
            // negated; for a clockwise outline it already points out.
            if (CalculateOutlineSignedArea(vertices) > 0.0)
            {
                exteriorNormalX = -leftNormalX;
                exteriorNormalY = -leftNormalY;
                return;
            }

            exteriorNormalX = leftNormalX;
            exteriorNormalY = leftNormalY;
        }

        /// <summary>
        /// Even-odd ray test: counts crossings of a horizontal ray to the right of the point.
        /// </summary>
        private static bool IsPointInsideOutline(
            double x,
            double y,
            IList<Point2D> vertices,
            double scale)
        {
            bool inside = false;
            // The closing duplicate vertex is skipped, and previous starts at the last distinct
            // vertex, so the edge from there back to vertex 0 is also tested.
            int count = vertices.Count - 1;
            int current = 0;
            int previous = count - 1;
            while (current < count)
            {
                double xi = ToCad(vertices[current].X, scale);
                double yi = ToCad(vertices[current].Y, scale);
                double xj = ToCad(vertices[previous].X, scale);
                double yj = ToCad(vertices[previous].Y, scale);
                // Counting only edges that straddle y leaves out horizontal edges and avoids
                // dividing by zero in the crossing formula.
                if ((yi > y) != (yj > y))
                {
                    double crossingX = (xj - xi) * (y - yi) / (yj - yi) + xi;
                    if (x < crossingX)
                    {
                        inside = !inside;
                    }
                }

                previous = current++;
            }

            return inside;
        }

        /// <summary>
        /// Short form of the elevation plan builder's conversion, so section code uses the same
        /// drawing units as the elevation.
        /// </summary>
        private static double ToCad(double meters, double scale)
        {
            return RetainingWallElevationPlanBuilder.ToCadDrawingUnits(meters, scale);
        }

        /// <summary>
        /// Rejects NaN, infinity, zero and negative values, reporting the given parameter name.
        /// </summary>
        private static void EnsurePositive(double value, string name)
        {
            if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0.0)
            {
                throw new ArgumentOutOfRangeException(name);
            }
        }

        /// <summary>
        /// A placement result. The parameterless constructor marks it undefined so that searches
        /// can tell "nothing found yet" apart from a real position.
        /// </summary>
        private sealed class SlopeCandidate
        {
            public SlopeCandidate()
            {
                IsDefined = false;
            }

            /// <summary>
            /// Used by the general search, which ranks only by clearance and displacement; offsets
            /// and overlap area are stored as zero.
            /// </summary>
            public SlopeCandidate(double x, double y, double cappedClearance, double displacement)
                : this(x, y, cappedClearance, displacement, 0.0, 0.0, 0.0)
            {
            }

            public SlopeCandidate(double x, double y, double cappedClearance, double displacement, double normalOffset, double tangentOffset, double collisionArea)
            {
                X = x;
                Y = y;
                CappedClearance = cappedClearance;
                Displacement = displacement;
                NormalOffset = normalOffset;
                TangentOffset = tangentOffset;
                CollisionArea = collisionArea;
                IsDefined = true;
            }

            public bool IsDefined { get; private set; }
            public double X { get; private set; }
            public double Y { get; private set; }
            public double CappedClearance { get; private set; }
            public double Displacement { get; private set; }
            public double NormalOffset { get; private set; }
            public double TangentOffset { get; private set; }
            public double CollisionArea { get; private set; }
        }
    }
}
