/*
 * Turns a list of wall control points and drawing settings into a plan for a retaining-wall
 * drawing: an elevation view plus one cross-section per control point. Build checks the settings
 * first. CompletePoints then fills in whichever of wall height, top elevation and bottom elevation
 * is missing, and adds up chainage from the spacing between points. The completed points feed two
 * builders. BuildSections brackets each point's height between two standard-table rows and passes
 * them to the section builder. BuildElevation lays out the top and bottom lines, dividers,
 * annotations and drain holes in chainage/elevation coordinates, which are not yet scaled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CadRoadReferenceCenterline.CoreSettings;
using CadRoadReferenceCenterline.Domain;

namespace CadRoadReferenceCenterline.Algorithms
{
    public sealed class RetainingWallElevationPlanBuilder
    {
        /// <summary>
        /// Used by RetainingWallElevationSettings as the starting text height, so a new settings
        /// object passes the 0.1–100 range check in ValidateSettings.
        /// </summary>
        public const double DefaultAnnotationTextHeight = 2.5;
        /// <summary>
        /// Build and the planners below never read this constant; they take the text height from
        /// settings.AnnotationTextHeight.
        /// </summary>
        public const double AnnotationTextHeight = DefaultAnnotationTextHeight;
        /// <summary>
        /// Meters-to-drawing-units factor used by ToCadDrawingUnits; for example 2.5 m at scale 0.5
        /// gives 2.5 × 1000 × 0.5 = 1250 units.
        /// </summary>
        public const double CadDrawingUnitsPerMeter = 1000.0;
        /// <summary>
        /// Shared slack for the zero first distance, the height = top − bottom check, hole bounds
        /// and the segment lookup in Interpolate.
        /// </summary>
        private const double Tolerance = 1e-8;

        /// <summary>
        /// The settings are validated before any point is read, so bad settings are reported before
        /// bad points. The points are completed before sections and elevation are built, because
        /// both of those read Chainage, WallHeight and the elevations. standardRows is not
        /// null-checked here; it is passed straight to RetainingWallStandardTable.Prepare.
        /// </summary>
        public RetainingWallElevationPlan Build(RetainingWallType wallType, IEnumerable<RetainingWallElevationPointInput> sourcePoints, IEnumerable<RetainingWallStandardRowSettings> standardRows, RetainingWallElevationSettings settings)
        {
            if (sourcePoints == null) throw new ArgumentNullException("sourcePoints");
            if (settings == null) throw new ArgumentNullException("settings");
            ValidateSettings(settings);
            IList<RetainingWallElevationPoint> points = RetainingWallElevationPlanBuilder.CompletePoints(sourcePoints);
            // Prepare gets true only for Balanced walls; the same flag decides in AtlasDimensions
            // whether the bench and lower-back keys are added.
            List<RetainingWallStandardRowSettings> rows = RetainingWallStandardTable.Prepare(standardRows, wallType == RetainingWallType.Balanced);
            IList<RetainingWallElevationSectionPlan> sections = RetainingWallElevationPlanBuilder.BuildSections(wallType, points, rows, settings.AnnotationTextHeight);
            RetainingWallElevationDrawingPlan elevation = RetainingWallElevationPlanBuilder.BuildElevation(points, settings);
            return new RetainingWallElevationPlan(points, elevation, sections, settings.ElevationScale, settings.SectionScale, settings.AnnotationTextHeight);
        }

        /// <summary>
        /// Builds the points in input order, with Chainage as the running sum of the distances. For
        /// example, distances (none), 10 and 5 give chainages 0, 10 and 15. Index is the zero-based
        /// position. The result is read-only and holds at least two points, so later code can
        /// always use points[0] and the last point and treat each pair of neighbours as a segment.
        /// </summary>
        public static IList<RetainingWallElevationPoint> CompletePoints(IEnumerable<RetainingWallElevationPointInput> source)
        {
            if (source == null) throw new ArgumentNullException("source");
            List<RetainingWallElevationPoint> output = new List<RetainingWallElevationPoint>();
            foreach (RetainingWallElevationPointInput input in source)
            {
                if (input == null) throw new ArgumentException("控制点不能为空。", "source");
                double? distance = input.DistanceFromPrevious;
                if (output.Count == 0)
                {
                    // The first point may leave its distance empty or give 0 within Tolerance; any
                    // other value throws, and the stored distance is forced to exactly 0.
                    if (distance.HasValue && Math.Abs(distance.Value) > Tolerance) throw new ArgumentException("第一个控制点距前一断面距离必须为0。", "source");
                    distance = 0.0;
                }
                else if (!distance.HasValue || !IsFinite(distance.Value) || distance.Value <= 0.0)
                {
                    // Later distances must be finite and strictly positive. This keeps chainages
                    // strictly increasing, which Interpolate relies on to avoid dividing by zero.
                    throw new ArgumentException("第二个及后续控制点距前一断面距离必须大于0。", "source");
                }

                double height;
                double top;
                double bottom;
                CompleteElevation(input, out height, out top, out bottom);
                // Chainage is the previous point's chainage plus this distance; the first point
                // always sits at 0.
                double chainage = output.Count == 0 ? 0.0 : output[output.Count - 1].Chainage + distance.Value;
                // output.Count is read before Add, so it is the new point's zero-based index. Each
                // elevation text is the caller's own text if one was given; otherwise it is
                // formatted from the computed value by CompleteElevationText.
                output.Add(new RetainingWallElevationPoint(output.Count, distance.Value, chainage, height, top, bottom, CompleteElevationText(input.TopElevationText, top, input.BottomElevationText, input.WallHeightText), CompleteElevationText(input.BottomElevationText, bottom, input.TopElevationText, input.WallHeightText)));
            }
            if (output.Count < 2) throw new ArgumentException("挡土墙立面至少需要2个控制点。", "source");
            return output.AsReadOnly();
        }

        public static double ToCadDrawingUnits(double meters, double drawingScale)
        {
            return meters * CadDrawingUnitsPerMeter * drawingScale;
        }

        /// <summary>
        /// Needs at least two of height, top and bottom; the missing one is derived from the other
        /// two. For example, height 3 and bottom 100.5 give top 103.5. A given height must be
        /// positive, and given elevations must be finite. When the height is derived, top must be
        /// above bottom.
        /// </summary>
        private static void CompleteElevation(RetainingWallElevationPointInput input, out double height, out double top, out double bottom)
        {
            int provided = (input.WallHeight.HasValue ? 1 : 0) + (input.TopElevation.HasValue ? 1 : 0) + (input.BottomElevation.HasValue ? 1 : 0);
            if (provided < 2) throw new ArgumentException("每个控制点必须输入墙高、墙顶标高、墙底标高中的任意两项。", "input");
            if (input.WallHeight.HasValue) EnsurePositiveFinite(input.WallHeight.Value, "墙高");
            if (input.TopElevation.HasValue) EnsureFinite(input.TopElevation.Value, "墙顶标高");
            if (input.BottomElevation.HasValue) EnsureFinite(input.BottomElevation.Value, "墙底标高");

            if (provided == 3)
            {
                height = input.WallHeight.Value;
                top = input.TopElevation.Value;
                bottom = input.BottomElevation.Value;
                // When all three values are given they must agree within Tolerance. For example,
                // height 3, top 103.5 and bottom 100.4 differ by 0.1 and throw.
                if (Math.Abs(height - (top - bottom)) > Tolerance) throw new ArgumentException("墙高必须等于墙顶标高减墙底标高。", "input");
                return;
            }

            if (!input.WallHeight.HasValue)
            {
                top = input.TopElevation.Value;
                bottom = input.BottomElevation.Value;
                height = top - bottom;
                // A derived height of zero or less, meaning top at or below bottom, is rejected
                // with the same message as a bad entered height.
                EnsurePositiveFinite(height, "墙高");
                return;
            }

            height = input.WallHeight.Value;
            if (!input.TopElevation.HasValue)
            {
                bottom = input.BottomElevation.Value;
                top = bottom + height;
            }
            else
            {
                top = input.TopElevation.Value;
                bottom = top - height;
            }
        }

        /// <summary>
        /// Takes the decimal places from the longest fraction in the other elevation text and the
        /// height text. For example, an empty top text with bottom "100.50" and height "3.0" gives
        /// max(2, 1) = 2 places, so a top of 103.5 becomes "103.50". Integer-only texts such as
        /// "100" and "3" give "103".
        /// </summary>
        private static string CompleteElevationText(string ownText, double ownValue, string otherElevationText, string heightText)
        {
            if (!String.IsNullOrEmpty(ownText)) return ownText;
            int decimals = RetainingWallElevationTextPrecision.MaximumDecimalPlaces(otherElevationText, heightText);
            // With both other texts empty, MaximumDecimalPlaces would return 0, so the value falls
            // back to two places instead of a whole number.
            if (String.IsNullOrEmpty(otherElevationText) && String.IsNullOrEmpty(heightText)) decimals = 2;
            return RetainingWallElevationTextPrecision.Format(ownValue, decimals);
        }

        /// <summary>
        /// Produces exactly one section per point, in point order, reusing a single section
        /// builder. The two table rows chosen by SelectBracket for the point's wall height become
        /// the lower and upper anchors, and the point's own height is the target.
        /// </summary>
        private static IList<RetainingWallElevationSectionPlan> BuildSections(RetainingWallType wallType, IList<RetainingWallElevationPoint> points, IList<RetainingWallStandardRowSettings> rows, double annotationTextHeight)
        {
            List<RetainingWallElevationSectionPlan> output = new List<RetainingWallElevationSectionPlan>();
            RetainingWallsSectionBuilder builder = new RetainingWallsSectionBuilder();
            for (int i = 0; i < points.Count; i++)
            {
                RetainingWallStandardRowSettings lower;
                RetainingWallStandardRowSettings upper;
                RetainingWallStandardTable.SelectBracket(rows, points[i].WallHeight, out lower, out upper);
                RetainingWallSection section = builder.BuildAtlas(wallType, new RetainingWallAnchor(lower.Height, RetainingWallElevationPlanBuilder.AtlasDimensions(lower, wallType)), new RetainingWallAnchor(upper.Height, RetainingWallElevationPlanBuilder.AtlasDimensions(upper, wallType)), points[i].WallHeight);
                // The label repeats the one-based position on both sides; for example, the third
                // point gets "3-3".
                output.Add(new RetainingWallElevationSectionPlan(i, points[i].Chainage, (i + 1).ToString() + "-" + (i + 1).ToString(), section, BuildWidthLabels(section, annotationTextHeight)));
            }
            return output.AsReadOnly();
        }

        /// <summary>
        /// Every wall type gets the same seven keys. Balanced walls add three more, so both anchors
        /// built for one call share one key set.
        /// </summary>
        private static IDictionary<string, double> AtlasDimensions(RetainingWallStandardRowSettings row, RetainingWallType wallType)
        {
            Dictionary<string, double> values = new Dictionary<string, double>();
            values.Add("TopWidth", row.TopWidth);
            values.Add("UpperBackSlope", row.UpperBackSlope);
            values.Add("BaseSlope", row.GetBaseSlope());
			values.Add("ToeHeight", row.ToeHeight);
			values.Add("ToeWidth", row.ToeWidth);
			values.Add("ToeSlope", row.ToeSlope);
			values.Add("FaceSlope", row.FaceSlope);
            if (wallType == RetainingWallType.Balanced)
            {
                values.Add("BenchWidth", row.BenchWidth);
                values.Add("BenchElevation", row.GetBenchElevation());
                values.Add("LowerBackSlope", row.LowerBackSlope);
            }
            return values;
        }

        /// <summary>
        /// Keeps only dimension keys ending in "Width", compared case-sensitively, in the order
        /// section.Dimensions enumerates them; every label uses the same text height.
        /// </summary>
        private static IList<RetainingWallWidthLabelPlan> BuildWidthLabels(RetainingWallSection section, double annotationTextHeight)
        {
            List<RetainingWallWidthLabelPlan> labels = new List<RetainingWallWidthLabelPlan>();
            foreach (KeyValuePair<string, double> pair in section.Dimensions)
            {
                if (pair.Key.EndsWith("Width", StringComparison.Ordinal)) labels.Add(new RetainingWallWidthLabelPlan(pair.Key, pair.Value, annotationTextHeight));
            }
            return labels.AsReadOnly();
        }

        /// <summary>
        /// X is chainage and Y is elevation, both still in the input units. Each point adds one
        /// vertex to each line, one divider and three annotations; the segment-length annotation
        /// starts from the second point. For example, three points give 3 × 3 + 2 = 11 annotations.
        /// </summary>
        private static RetainingWallElevationDrawingPlan BuildElevation(IList<RetainingWallElevationPoint> points, RetainingWallElevationSettings settings)
        {
            List<RetainingWallElevationCoordinate> top = new List<RetainingWallElevationCoordinate>();
            List<RetainingWallElevationCoordinate> bottom = new List<RetainingWallElevationCoordinate>();
            List<RetainingWallElevationDividerPlan> dividers = new List<RetainingWallElevationDividerPlan>();
            List<RetainingWallElevationAnnotationPlan> annotations = new List<RetainingWallElevationAnnotationPlan>();
            for (int i = 0; i < points.Count; i++)
            {
                RetainingWallElevationPoint point = points[i];
                top.Add(new RetainingWallElevationCoordinate(point.Chainage, point.TopElevation));
                bottom.Add(new RetainingWallElevationCoordinate(point.Chainage, point.BottomElevation));
                dividers.Add(new RetainingWallElevationDividerPlan(point.Chainage, point.BottomElevation, point.TopElevation));
                annotations.Add(new RetainingWallElevationAnnotationPlan("墙顶标高", point.Chainage, point.TopElevation, settings.AnnotationTextHeight));
                annotations.Add(new RetainingWallElevationAnnotationPlan("墙底标高", point.Chainage, point.BottomElevation, settings.AnnotationTextHeight));
                annotations.Add(new RetainingWallElevationAnnotationPlan("墙身高度", point.Chainage, point.WallHeight, settings.AnnotationTextHeight));
                // The first point is skipped because its distance is always 0. Each segment length
                // is placed at the chainage of the point that ends it.
                if (i > 0) annotations.Add(new RetainingWallElevationAnnotationPlan("段长", point.Chainage, point.DistanceFromPrevious, settings.AnnotationTextHeight));
            }
            return new RetainingWallElevationDrawingPlan(top, bottom, dividers, annotations, RetainingWallElevationPlanBuilder.BuildDrainHoles(points, settings.DrainHoles));
        }

        /// <summary>
        /// Fills each segment between neighbouring points with rows of holes from the bottom
        /// upward. Row r sits at the bottom line plus OffsetFromBottom plus r times the vertical
        /// spacing. Centers that mirror each other about the segment midpoint are placed as pairs,
        /// and both must fit or neither is placed. The first row that places nothing ends that
        /// segment, even if a higher row might fit. Because the vertical spacing is validated as
        /// positive, rows eventually rise past the top line and the loop stops.
        /// </summary>
        private static IList<RetainingWallDrainHolePlan> BuildDrainHoles(IList<RetainingWallElevationPoint> points, RetainingWallDrainHoleSettings holes)
        {
            List<RetainingWallDrainHolePlan> output = new List<RetainingWallDrainHolePlan>();
            for (int segment = 0; segment < points.Count - 1; segment++)
            {
                double start = points[segment].Chainage;
                double end = points[segment + 1].Chainage;
                int row = 0;
                while (true)
                {
                    IList<double> centers = BuildCenteredDrainHoleCenters(start, end, holes, row);
                    bool placedAny = false;
                    // The centers are sorted and symmetric about the midpoint, so walking from
                    // both ends pairs each hole with its mirror image. For example, [1, 3, 5, 7,
                    // 9] pairs (1, 9) and (3, 7), then leaves 5 alone.
                    for (int left = 0, right = centers.Count - 1; left <= right; left++, right--)
                    {
                        double x1 = centers[left];
                        double x2 = centers[right];
                        // Example: the bottom line at x is 99.0, the offset is 1.0, row 2 and
                        // vertical spacing 2.0, which gives y = 99 + 1 + 2 × 2 = 104.
                        double y1 = Interpolate(points, x1, false) + holes.OffsetFromBottom + row * holes.GetVerticalSpacing();
                        double y2 = Interpolate(points, x2, false) + holes.OffsetFromBottom + row * holes.GetVerticalSpacing();
                        bool holeOneInside = IsHoleInsideWall(points, x1, y1, holes.Size);
                        bool holeTwoInside = IsHoleInsideWall(points, x2, y2, holes.Size);
                        // With an odd count the middle center meets itself; it only needs to fit
                        // on its own.
                        if (left == right)
                        {
                            if (holeOneInside)
                            {
                                output.Add(new RetainingWallDrainHolePlan(x1, y1, holes.Size, row, segment));
                                placedAny = true;
                            }
                        }
                        else if (holeOneInside && holeTwoInside)
                        {
                            output.Add(new RetainingWallDrainHolePlan(x1, y1, holes.Size, row, segment));
                            output.Add(new RetainingWallDrainHolePlan(x2, y2, holes.Size, row, segment));
                            placedAny = true;
                        }
                    }
                    if (!placedAny) break;
                    row++;
                }
            }
            // Holes are added outermost pair first, so they are sorted by segment, then row, then
            // X from left to right.
            output.Sort(delegate(RetainingWallDrainHolePlan left, RetainingWallDrainHolePlan right)
            {
                int result = left.SegmentIndex.CompareTo(right.SegmentIndex);
                if (result != 0) return result;
                result = left.Row.CompareTo(right.Row);
                return result == 0 ? left.X.CompareTo(right.X) : result;
            });
            return output.AsReadOnly();
        }

        /// <summary>
        /// Centers lie at mid ± k·spacing. On odd rows of a staggered pattern they shift to mid ±
        /// (k + 0.5)·spacing. Only centers whose whole hole width lies within [start, end] are
        /// kept. For example, start 0, end 10, spacing 2 and size 0.1 give [1, 3, 5, 7, 9] on
        /// square rows and [2, 4, 6, 8] on staggered odd rows.
        /// </summary>
        private static IList<double> BuildCenteredDrainHoleCenters(double start, double end, RetainingWallDrainHoleSettings holes, int row)
        {
            List<double> centers = new List<double>();
            double spacing = holes.GetHorizontalSpacing();
            double half = holes.Size / 2.0;
            double mid = (start + end) / 2.0;
            double pattern = holes.Pattern == RetainingWallDrainHolePattern.Staggered && row % 2 == 1 ? 0.5 : 0.0;
            for (int i = 0; ; i++)
            {
                double right = mid + (i + pattern) * spacing;
                double left = mid - (i + pattern) * spacing;
                // Stops only once both sides overflow the segment; one side overflowing alone does
                // not end the loop.
                if (right + half > end + Tolerance && left - half < start - Tolerance) break;
                // With no shift, step 0 has left equal to right, both at the midpoint, so it is
                // added once to avoid a duplicate center.
                if (i == 0 && pattern == 0.0)
                {
                    if (right - half >= start - Tolerance && right + half <= end + Tolerance) centers.Add(right);
                }
                else
                {
                    if (left - half >= start - Tolerance && left + half <= end + Tolerance) centers.Add(left);
                    if (right - half >= start - Tolerance && right + half <= end + Tolerance) centers.Add(right);
                }
            }
            centers.Sort();
            return centers.AsReadOnly();
        }

        /// <summary>
        /// Treats the hole as a square of the given size. Its bottom edge must be on or above the
        /// bottom line, and its top edge on or below the top line. Both are tested only at the
        /// hole's left and right side edges.
        /// </summary>
        private static bool IsHoleInsideWall(IList<RetainingWallElevationPoint> points, double x, double y, double size)
        {
            double half = size / 2.0;
            double left = x - half;
            double right = x + half;
            // The left limit is 0 because the first point's chainage is always 0; the right limit
            // is the last point's chainage.
            if (left < 0.0 - Tolerance || right > (points[points.Count - 1].Chainage + Tolerance)) return false;
            return y - half >= Interpolate(points, left, false) - Tolerance && y - half >= Interpolate(points, right, false) - Tolerance && y + half <= Interpolate(points, left, true) + Tolerance && y + half <= Interpolate(points, right, true) + Tolerance;
        }

        /// <summary>
        /// Linear interpolation between the first point whose chainage reaches x (within Tolerance)
        /// and the point before it. For example, a bottom of 100 at chainage 0 and 102 at 10 gives
        /// 100.5 at x = 2.5. An x before 0 extends the first segment; an x beyond the last chainage
        /// returns the last point's value.
        /// </summary>
        private static double Interpolate(IList<RetainingWallElevationPoint> points, double x, bool top)
        {
            for (int i = 1; i < points.Count; i++)
            {
                if (x <= points[i].Chainage + Tolerance)
                {
                    RetainingWallElevationPoint first = points[i - 1];
                    RetainingWallElevationPoint second = points[i];
                    double ratio = (x - first.Chainage) / (second.Chainage - first.Chainage);
                    double a = top ? first.TopElevation : first.BottomElevation;
                    double b = top ? second.TopElevation : second.BottomElevation;
                    return a + (b - a) * ratio;
                }
            }
            return top ? points[points.Count - 1].TopElevation : points[points.Count - 1].BottomElevation;
        }

        /// <summary>
        /// Both scales must be positive and finite, and the text height must lie within 0.1–100
        /// inclusive. The drain-hole spacings are checked through GetHorizontalSpacing and
        /// GetVerticalSpacing, so a positive shared Spacing is enough when the specific spacing is
        /// 0.
        /// </summary>
        private static void ValidateSettings(RetainingWallElevationSettings settings)
        {
            if (!IsFinite(settings.ElevationScale) || settings.ElevationScale <= 0.0 || !IsFinite(settings.SectionScale) || settings.SectionScale <= 0.0) throw new ArgumentException("立面和断面绘图比例必须大于0。", "settings");
            if (!IsFinite(settings.AnnotationTextHeight) || settings.AnnotationTextHeight < 0.1 || settings.AnnotationTextHeight > 100.0) throw new ArgumentException("标注字高必须在 0.1 到 100 之间。", "settings");
            if (settings.DrainHoles == null) throw new ArgumentException("泄水孔设置不能为空。", "settings");
            EnsurePositiveFinite(settings.DrainHoles.OffsetFromBottom, "泄水孔距墙底距离");
            EnsurePositiveFinite(settings.DrainHoles.GetHorizontalSpacing(), "泄水孔水平间距");
            EnsurePositiveFinite(settings.DrainHoles.GetVerticalSpacing(), "泄水孔垂直间距");
            EnsurePositiveFinite(settings.DrainHoles.Size, "泄水孔尺寸");
        }

        private static void EnsurePositiveFinite(double value, string name) { if (!IsFinite(value) || value <= 0.0) throw new ArgumentException(name + "必须大于0。", "value"); }
        private static void EnsureFinite(double value, string name) { if (!IsFinite(value)) throw new ArgumentException(name + "必须为有限数值。", "value"); }
        /// <summary>
        /// Rejects NaN and both infinities.
        /// </summary>
        private static bool IsFinite(double value) { return !Double.IsNaN(value) && !Double.IsInfinity(value); }
    }

    public sealed class RetainingWallElevationPointInput
    {
        /// <summary>
        /// The texts start empty rather than null, which CompleteElevationText treats as "not
        /// given".
        /// </summary>
        public RetainingWallElevationPointInput() { WallHeightText = String.Empty; TopElevationText = String.Empty; BottomElevationText = String.Empty; }
        public double? DistanceFromPrevious { get; set; }
        public double? WallHeight { get; set; }
        public double? TopElevation { get; set; }
        public double? BottomElevation { get; set; }
        public string WallHeightText { get; set; }
        public string TopElevationText { get; set; }
        public string BottomElevationText { get; set; }
    }

    public sealed class RetainingWallElevationPoint
    {
        /// <summary>
        /// Without caller texts, both elevation texts are formatted with two decimal places.
        /// </summary>
        public RetainingWallElevationPoint(int index, double distance, double chainage, double height, double top, double bottom) : this(index, distance, chainage, height, top, bottom, RetainingWallElevationTextPrecision.Format(top, 2), RetainingWallElevationTextPrecision.Format(bottom, 2))
        {
        }

        public RetainingWallElevationPoint(int index, double distance, double chainage, double height, double top, double bottom, string topText, string bottomText)
        {
            Index = index;
            DistanceFromPrevious = distance;
            Chainage = chainage;
            WallHeight = height;
            TopElevation = top;
            BottomElevation = bottom;
            // A null or empty text also falls back to two decimal places, so the stored texts are
            // never empty.
            TopElevationText = String.IsNullOrEmpty(topText) ? RetainingWallElevationTextPrecision.Format(top, 2) : topText;
            BottomElevationText = String.IsNullOrEmpty(bottomText) ? RetainingWallElevationTextPrecision.Format(bottom, 2) : bottomText;
        }

        public int Index { get; private set; }
        public double DistanceFromPrevious { get; private set; }
        public double Chainage { get; private set; }
        public double WallHeight { get; private set; }
        public double TopElevation { get; private set; }
        public double BottomElevation { get; private set; }
        public string TopElevationText { get; private set; }
        public string BottomElevationText { get; private set; }
    }

    public sealed class RetainingWallDrainHoleSettings
    {
        public double OffsetFromBottom { get; set; }
        public RetainingWallDrainHolePattern Pattern { get; set; }
        public double Spacing { get; set; }
        public double HorizontalSpacing { get; set; }
        public double VerticalSpacing { get; set; }
        public double Size { get; set; }

        /// <summary>
        /// A specific spacing wins only when it is positive; for example, HorizontalSpacing 0 with
        /// Spacing 2 gives 2.
        /// </summary>
        public double GetHorizontalSpacing()
        {
            return HorizontalSpacing > 0.0 ? HorizontalSpacing : Spacing;
        }

        public double GetVerticalSpacing()
        {
            return VerticalSpacing > 0.0 ? VerticalSpacing : Spacing;
        }
    }

    public sealed class RetainingWallElevationSettings
    {
        /// <summary>
        /// Defaults: scale 1 for both views, default text height, and square-pattern holes of size
        /// 0.1 with shared spacing 2 and an offset of 1 from the bottom.
        /// </summary>
        public RetainingWallElevationSettings() { ElevationScale = 1.0; SectionScale = 1.0; AnnotationTextHeight = RetainingWallElevationPlanBuilder.DefaultAnnotationTextHeight; DrainHoles = new RetainingWallDrainHoleSettings { OffsetFromBottom = 1.0, Pattern = RetainingWallDrainHolePattern.Square, Spacing = 2.0, Size = 0.1 }; }
        public double ElevationScale { get; set; }
        public double SectionScale { get; set; }
        public double AnnotationTextHeight { get; set; }
        public RetainingWallDrainHoleSettings DrainHoles { get; set; }
    }

    /// <summary>
    /// Carries both scales alongside the unscaled geometry; ToCadDrawingUnits turns a meter length
    /// and a scale into drawing units.
    /// </summary>
    public sealed class RetainingWallElevationPlan
    {
        public RetainingWallElevationPlan(IList<RetainingWallElevationPoint> points, RetainingWallElevationDrawingPlan elevation, IList<RetainingWallElevationSectionPlan> sections, double elevationScale, double sectionScale, double annotationTextHeight)
        {
            Points = points;
            Elevation = elevation;
            Sections = sections;
            ElevationScale = elevationScale;
            SectionScale = sectionScale;
            AnnotationTextHeight = annotationTextHeight;
        }

        public IList<RetainingWallElevationPoint> Points { get; private set; }
        public RetainingWallElevationDrawingPlan Elevation { get; private set; }
        public IList<RetainingWallElevationSectionPlan> Sections { get; private set; }
        public double ElevationScale { get; private set; }
        public double SectionScale { get; private set; }
        public double AnnotationTextHeight { get; private set; }
    }

    public sealed class RetainingWallElevationCoordinate
    {
        public RetainingWallElevationCoordinate(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; private set; }
        public double Y { get; private set; }
    }

    public sealed class RetainingWallElevationDividerPlan
    {
        public RetainingWallElevationDividerPlan(double x, double bottom, double top) { X = x; Bottom = bottom; Top = top; }
        public double X { get; private set; }
        public double Bottom { get; private set; }
        public double Top { get; private set; }
    }

    public sealed class RetainingWallElevationAnnotationPlan
    {
        /// <summary>
        /// Kind is the display label string; Value is the elevation, wall height or segment length
        /// belonging to that label, and X is its chainage.
        /// </summary>
        public RetainingWallElevationAnnotationPlan(string kind, double x, double value, double textHeight) { Kind = kind; X = x; Value = value; TextHeight = textHeight; }
        public string Kind { get; private set; }
        public double X { get; private set; }
        public double Value { get; private set; }
        public double TextHeight { get; private set; }
    }

    public sealed class RetainingWallDrainHolePlan
    {
        /// <summary>
        /// Leaves the segment index at 0.
        /// </summary>
        public RetainingWallDrainHolePlan(double x, double y, double size, int row) : this(x, y, size, row, 0)
        {
        }

        public RetainingWallDrainHolePlan(double x, double y, double size, int row, int segmentIndex)
        {
            X = x;
            Y = y;
            Size = size;
            Row = row;
            SegmentIndex = segmentIndex;
        }

        public double X { get; private set; }
        public double Y { get; private set; }
        public double Size { get; private set; }
        public int Row { get; private set; }
        public int SegmentIndex { get; private set; }
    }

    public sealed class RetainingWallElevationDrawingPlan
    {
        public RetainingWallElevationDrawingPlan(IList<RetainingWallElevationCoordinate> top, IList<RetainingWallElevationCoordinate> bottom, IList<RetainingWallElevationDividerPlan> dividers, IList<RetainingWallElevationAnnotationPlan> annotations, IList<RetainingWallDrainHolePlan> holes) { TopLine = top; BottomLine = bottom; Dividers = dividers; Annotations = annotations; DrainHoles = holes; }
        public IList<RetainingWallElevationCoordinate> TopLine { get; private set; }
        public IList<RetainingWallElevationCoordinate> BottomLine { get; private set; }
        public IList<RetainingWallElevationDividerPlan> Dividers { get; private set; }
        public IList<RetainingWallElevationAnnotationPlan> Annotations { get; private set; }
        public IList<RetainingWallDrainHolePlan> DrainHoles { get; private set; }
    }

    public sealed class RetainingWallWidthLabelPlan
    {
        public RetainingWallWidthLabelPlan(string name, double value, double textHeight) { Name = name; Value = value; TextHeight = textHeight; }
        public string Name { get; private set; }
        public double Value { get; private set; }
        public double TextHeight { get; private set; }
    }

    public sealed class RetainingWallElevationSectionPlan
    {
        public RetainingWallElevationSectionPlan(int index, double chainage, string label, RetainingWallSection section, IList<RetainingWallWidthLabelPlan> labels) { Index = index; Chainage = chainage; Label = label; Section = section; WidthLabels = labels; }
        public int Index { get; private set; }
        public double Chainage { get; private set; }
        public string Label { get; private set; }
        public RetainingWallSection Section { get; private set; }
        public IList<RetainingWallWidthLabelPlan> WidthLabels { get; private set; }
    }

    public static class RetainingWallElevationTextPrecision
    {
        /// <summary>
        /// Returns the trimmed user text; for blank or null text it formats the value with no
        /// decimals, for example 3.7 becomes "4".
        /// </summary>
        public static string NormalizeUserText(string text, double value)
        {
            string trimmed = (text ?? String.Empty).Trim();
            return trimmed.Length == 0 ? Format(value, 0) : trimmed;
        }

        /// <summary>
        /// The last '.' or ',' counts as the separator, and the digits directly after it are
        /// counted until the first non-digit. For example, "1,234.56" gives 2, "12.5m" gives 1, and
        /// text with no separator gives 0.
        /// </summary>
        public static int DecimalPlaces(string text)
        {
            string trimmed = (text ?? String.Empty).Trim();
            int decimalPoint = trimmed.LastIndexOf('.');
            int decimalComma = trimmed.LastIndexOf(',');
            int separator = Math.Max(decimalPoint, decimalComma);
            if (separator < 0) return 0;
            int count = 0;
            for (int i = separator + 1; i < trimmed.Length; i++)
            {
                if (!Char.IsDigit(trimmed[i])) break;
                count++;
            }
            return count;
        }

        public static int MaximumDecimalPlaces(string first, string second)
        {
            return Math.Max(DecimalPlaces(first), DecimalPlaces(second));
        }

        /// <summary>
        /// Uses the invariant culture so the decimal separator is always '.'; negative places are
        /// treated as 0. For example, 103.456 with 2 places gives "103.46".
        /// </summary>
        public static string Format(double value, int decimalPlaces)
        {
            if (decimalPlaces < 0) decimalPlaces = 0;
            return value.ToString("F" + decimalPlaces.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }
    }
}
