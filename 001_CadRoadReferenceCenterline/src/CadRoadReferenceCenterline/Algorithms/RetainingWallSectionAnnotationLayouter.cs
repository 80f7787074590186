/*
 * Defines the geometry and plan data types for laying out annotations on retaining wall section
 * and elevation drawings, plus rectangle collision helpers and a vertical stacking calculation.
 * Text rectangles are collected in an annotation bounds set, which answers overlap, clearance and
 * overlap-area queries for candidate placements. All section layout spacing comes from one text
 * height, passed through the layout unit and then the metrics. The elevation drawing layout finds
 * the lowest Y used by elevation geometry and by a rebuilt dimension plan. It also finds the
 * highest Y that section content reaches above its own base. It then places the section base below
 * the elevation drawing with a fixed gap. The plan and slot types get their values only through
 * constructors, since every property has a private setter.
 */
using System;
using System.Collections.Generic;
using CadRoadReferenceCenterline.Domain;

namespace CadRoadReferenceCenterline.Algorithms
{
    /// <summary>
    /// Axis-aligned rectangle in drawing coordinates, used for text collision checks; nothing
    /// enforces MinX &lt;= MaxX or MinY &lt;= MaxY.
    /// </summary>
    public sealed class RetainingWallTextBounds
    {
        public RetainingWallTextBounds(double minX, double minY, double maxX, double maxY)
        {
            MinX = minX;
            MinY = minY;
            MaxX = maxX;
            MaxY = maxY;
        }

        public double MinX { get; private set; }
        public double MinY { get; private set; }
        public double MaxX { get; private set; }
        public double MaxY { get; private set; }

        /// <summary>
        /// Returns a new rectangle grown by amount on every side and leaves this one unchanged;
        /// e.g. (0,0,2,1) inflated by 0.5 gives (-0.5,-0.5,2.5,1.5), and a negative amount shrinks
        /// it instead.
        /// </summary>
        public RetainingWallTextBounds Inflate(double amount) { return new RetainingWallTextBounds(MinX - amount, MinY - amount, MaxX + amount, MaxY + amount); }
        /// <summary>
        /// Uses strict comparisons, so rectangles that only share an edge or a corner do not count
        /// as intersecting; a null other yields false rather than throwing.
        /// </summary>
        public bool Intersects(RetainingWallTextBounds other) { return other != null && MinX < other.MaxX && MaxX > other.MinX && MinY < other.MaxY && MaxY > other.MinY; }
    }

    /// <summary>
    /// A growing set of placed text rectangles that candidate placements are tested against; the
    /// extent properties fold over every stored rectangle and report 0 while the set is empty.
    /// </summary>
    public sealed class RetainingWallAnnotationBounds
    {
        /// <summary>
        /// Holds rectangles in insertion order; Add is the only way in and nothing removes entries.
        /// </summary>
        private readonly List<RetainingWallTextBounds> _items = new List<RetainingWallTextBounds>();
        public double MinX { get { return _items.Count == 0 ? 0 : GetMin(true, true); } }
        public double MinY { get { return _items.Count == 0 ? 0 : GetMin(false, true); } }
        /// <summary>
        /// GetMin with minimum false folds with Math.Max, so MaxX and MaxY return the largest MaxX
        /// and MaxY of the stored rectangles, not a minimum.
        /// </summary>
        public double MaxX { get { return _items.Count == 0 ? 0 : GetMin(true, false); } }
        public double MaxY { get { return _items.Count == 0 ? 0 : GetMin(false, false); } }
        /// <summary>
        /// Null bounds are skipped here, so the queries below never meet a null stored item.
        /// </summary>
        public void Add(RetainingWallTextBounds bounds) { if (bounds != null) { _items.Add(bounds); } }
        /// <summary>
        /// Stops at the first stored rectangle that strictly overlaps the candidate; the candidate
        /// is dereferenced, so it must not be null, and an empty set yields false.
        /// </summary>
        public bool Intersects(RetainingWallTextBounds candidate) { for (int i = 0; i < _items.Count; i++) { if (candidate.Intersects(_items[i])) { return true; } } return false; }
        /// <summary>
        /// For each stored rectangle the gap on each axis is the distance between facing edges, or
        /// 0 where the spans overlap, combined as a Euclidean distance; the smallest wins. E.g.
        /// candidate (0,0,1,1) and item (4,5,6,7) give dx 3, dy 4, clearance 5. Overlapping or
        /// touching gives 0, and an empty set gives double.MaxValue, so any minimum-clearance
        /// threshold passes.
        /// </summary>
        public double MinimumClearance(RetainingWallTextBounds candidate) { if (_items.Count == 0) { return double.MaxValue; } double result = double.MaxValue; for (int i = 0; i < _items.Count; i++) { RetainingWallTextBounds item = _items[i]; double dx = candidate.MaxX < item.MinX ? item.MinX - candidate.MaxX : item.MaxX < candidate.MinX ? candidate.MinX - item.MaxX : 0; double dy = candidate.MaxY < item.MinY ? item.MinY - candidate.MaxY : item.MaxY < candidate.MinY ? candidate.MinY - item.MaxY : 0; result = Math.Min(result, Math.Sqrt(dx * dx + dy * dy)); } return result; }
        /// <summary>
        /// Sums the candidate's intersection with each stored rectangle separately, so a region
        /// covered by two stored rectangles counts twice; e.g. candidate (0,0,2,2) against item
        /// (1,1,3,3) gives dx 1, dy 1, area 1. Edge contact adds nothing, and an empty set returns
        /// 0.
        /// </summary>
        public double OverlapArea(RetainingWallTextBounds candidate) { double area = 0; for (int i = 0; i < _items.Count; i++) { double dx = Math.Min(candidate.MaxX, _items[i].MaxX) - Math.Max(candidate.MinX, _items[i].MinX); double dy = Math.Min(candidate.MaxY, _items[i].MaxY) - Math.Max(candidate.MinY, _items[i].MinY); if (dx > 0 && dy > 0) { area += dx * dy; } } return area; }
        /// <summary>
        /// x picks X or Y coordinates; minimum picks the Min edges folded with Math.Min from a
        /// double.MaxValue seed, or the Max edges folded with Math.Max from a double.MinValue seed.
        /// Callers check for an empty list first, because otherwise the seed itself would come
        /// back.
        /// </summary>
        private double GetMin(bool x, bool minimum) { double value = minimum ? double.MaxValue : double.MinValue; for (int i = 0; i < _items.Count; i++) { double current = x ? minimum ? _items[i].MinX : _items[i].MaxX : minimum ? _items[i].MinY : _items[i].MaxY; value = minimum ? Math.Min(value, current) : Math.Max(value, current); } return value; }
    }

    /// <summary>Converts page text specifications to drawing-space geometry.</summary>
    public sealed class RetainingWallSectionLayoutUnit
    {
        /// <summary>
        /// Rejects a scale or text height that is zero, negative, NaN or infinite with
        /// ArgumentOutOfRangeException, then derives ModelTextHeight through
        /// PaperTextHeightToModel.
        /// </summary>
        public RetainingWallSectionLayoutUnit(double scale, double annotationTextHeight)
        {
            if (scale <= 0 || double.IsNaN(scale) || double.IsInfinity(scale)) { throw new ArgumentOutOfRangeException("scale"); }
            if (annotationTextHeight <= 0 || double.IsNaN(annotationTextHeight) || double.IsInfinity(annotationTextHeight)) { throw new ArgumentOutOfRangeException("annotationTextHeight"); }
            Scale = scale;
            SourceAnnotationTextHeight = annotationTextHeight;
            ModelTextHeight = PaperTextHeightToModel(annotationTextHeight, scale);
        }

        /// <summary>
        /// Validates both arguments the same way as the constructor, then returns the text height
        /// unchanged; the scale takes no part in the result, so ModelTextHeight equals the given
        /// height for any valid scale.
        /// </summary>
        public static double PaperTextHeightToModel(double annotationTextHeight, double scale)
        {
            if (scale <= 0 || double.IsNaN(scale) || double.IsInfinity(scale)) { throw new ArgumentOutOfRangeException("scale"); }
            if (annotationTextHeight <= 0 || double.IsNaN(annotationTextHeight) || double.IsInfinity(annotationTextHeight)) { throw new ArgumentOutOfRangeException("annotationTextHeight"); }
            return annotationTextHeight;
        }

        public double Scale { get; private set; }
        public double SourceAnnotationTextHeight { get; private set; }
        public double ModelTextHeight { get; private set; }
    }

    /// <summary>Describes a section dimension between two outline vertices.</summary>
    public sealed class RetainingWallSectionSemanticDimensionSpec
    {
        /// <summary>
        /// Stores every value as given, with no validation; the vertex indices are not checked
        /// against any outline here.
        /// </summary>
        public RetainingWallSectionSemanticDimensionSpec(string fieldName, int startVertexIndex, int endVertexIndex, RetainingWallDimensionType orientation, RetainingWallSectionAnnotationSide side, string zone, int lane, int priority)
        {
            FieldName = fieldName; StartVertexIndex = startVertexIndex; EndVertexIndex = endVertexIndex; Orientation = orientation; Side = side; Zone = zone; Lane = lane; Priority = priority;
        }
        public string FieldName { get; private set; }
        public int StartVertexIndex { get; private set; }
        public int EndVertexIndex { get; private set; }
        public RetainingWallDimensionType Orientation { get; private set; }
        public RetainingWallSectionAnnotationSide Side { get; private set; }
        public string Zone { get; private set; }
        public int Lane { get; private set; }
        public int Priority { get; private set; }
    }

    /// <summary>Describes the geometry of an elevation scale.</summary>
    public sealed class RetainingWallElevationScalePlan
    {
        /// <summary>
        /// Keeps the caller's tick list reference, so later changes to that list show through
        /// Ticks.
        /// </summary>
        public RetainingWallElevationScalePlan(double minimum, double maximum, double tickStep, double lineX, IList<RetainingWallElevationScaleTickPlan> ticks)
        {
            MinimumElevation = minimum;
            MaximumElevation = maximum;
            TickStep = tickStep;
            LineX = lineX;
            Ticks = ticks;
        }

        public double MinimumElevation { get; private set; }
        public double MaximumElevation { get; private set; }
        public double TickStep { get; private set; }
        public double LineX { get; private set; }
        public IList<RetainingWallElevationScaleTickPlan> Ticks { get; private set; }
    }

    /// <summary>Describes one graduated value and its text.</summary>
    public sealed class RetainingWallElevationScaleTickPlan
    {
        /// <summary>
        /// Holds the elevation value next to its drawing Y and label text; nothing here ties Y or
        /// Text to Elevation.
        /// </summary>
        public RetainingWallElevationScaleTickPlan(double elevation, double y, string text, double textHeight)
        {
            Elevation = elevation;
            Y = y;
            Text = text;
            TextHeight = textHeight;
        }

        public double Elevation { get; private set; }
        public double Y { get; private set; }
        public string Text { get; private set; }
        public double TextHeight { get; private set; }
    }

    /// <summary>Represents an independent text entity in an elevation drawing.</summary>
    public sealed class RetainingWallElevationTextSlot
    {
        public RetainingWallElevationTextSlot(string kind, string text, double x, double y, double textHeight)
        {
            Kind = kind; Text = text; X = x; Y = y; TextHeight = textHeight;
        }

        public string Kind { get; private set; }
        public string Text { get; private set; }
        public double X { get; private set; }
        public double Y { get; private set; }
        public double TextHeight { get; private set; }
    }

    /// <summary>Describes the annotations of one elevation control point.</summary>
    public sealed class RetainingWallElevationControlAnnotationPlan
    {
        /// <summary>
        /// Bundles the text, dimension and marker slots of one control point as given, with no null
        /// checks; CalculateElevationContentMinimumY reads BottomMarker and BottomElevation of
        /// every control, so those two must be set.
        /// </summary>
        public RetainingWallElevationControlAnnotationPlan(int index, double x, RetainingWallElevationTextSlot top, RetainingWallElevationTextSlot bottom, RetainingWallElevationTextSlot height, RetainingWallElevationTextSlot label, RetainingWallDimensionSlot wallHeightDimension, RetainingWallSectionAnnotationSide wallHeightSide, RetainingWallElevationMarkerPlan topMarker, RetainingWallElevationMarkerPlan bottomMarker)
        {
            Index = index; X = x; TopElevation = top; BottomElevation = bottom; WallHeight = height; SectionLabel = label; WallHeightDimension = wallHeightDimension; WallHeightSide = wallHeightSide; TopMarker = topMarker; BottomMarker = bottomMarker;
        }

        public int Index { get; private set; }
        public double X { get; private set; }
        public RetainingWallElevationTextSlot TopElevation { get; private set; }
        public RetainingWallElevationTextSlot BottomElevation { get; private set; }
        public RetainingWallElevationTextSlot WallHeight { get; private set; }
        public RetainingWallElevationTextSlot SectionLabel { get; private set; }
        public RetainingWallDimensionSlot WallHeightDimension { get; private set; }
        public RetainingWallSectionAnnotationSide WallHeightSide { get; private set; }
        public RetainingWallElevationMarkerPlan TopMarker { get; private set; }
        public RetainingWallElevationMarkerPlan BottomMarker { get; private set; }
    }

    /// <summary>Describes an elevation marker arrow.</summary>
    public sealed class RetainingWallElevationMarkerPlan
    {
        public RetainingWallElevationMarkerPlan(double centerX, double tipY, double width, double height, RetainingWallElevationMarkerDirection direction)
        {
            CenterX = centerX; TipY = tipY; Width = width; Height = height; Direction = direction;
        }
        public double CenterX { get; private set; }
        public double TipY { get; private set; }
        public double Width { get; private set; }
        public double Height { get; private set; }
        public RetainingWallElevationMarkerDirection Direction { get; private set; }
        /// <summary>
        /// The base lies Height above the tip in Y whatever the Direction; e.g. TipY 10 and Height
        /// 2 give BaseY 12, while a negative Height puts the base below the tip.
        /// </summary>
        public double BaseY { get { return TipY + Height; } }
    }

    /// <summary>Represents one dimension and its label in an elevation drawing.</summary>
    public sealed class RetainingWallElevationDimensionSlot
    {
        /// <summary>
        /// The shorter overloads chain down: this one makes the slot visible, and the next one
        /// places the extension points at the dimension line's own Y.
        /// </summary>
        public RetainingWallElevationDimensionSlot(string kind, string text, double startX, double endX, double y, double textHeight) : this(kind, text, startX, endX, y, textHeight, true) { }
        public RetainingWallElevationDimensionSlot(string kind, string text, double startX, double endX, double y, double textHeight, bool isVisible) : this(kind, text, startX, endX, y, textHeight, isVisible, y) { }
        /// <summary>
        /// Builds an aligned dimension from (startX, extensionY) to (endX, extensionY), with its
        /// line offset to Y = y and arrows 0.8 of the text height; e.g. textHeight 2.5 gives arrow
        /// size 2.
        /// </summary>
        public RetainingWallElevationDimensionSlot(string kind, string text, double startX, double endX, double y, double textHeight, bool isVisible, double extensionY)
        {
            Kind = kind; Text = text; StartX = startX; EndX = endX; Y = y; TextHeight = textHeight; IsVisible = isVisible;
            Dimension = new RetainingWallDimensionSlot(startX, extensionY, endX, extensionY, 0, y, text, RetainingWallDimensionType.Aligned, textHeight * 0.8);
        }
        /// <summary>
        /// Copies the span and OffsetY of an existing dimension into StartX, EndX and Y and marks
        /// the slot visible; a null dimension throws a NullReferenceException.
        /// </summary>
        public RetainingWallElevationDimensionSlot(string kind, string text, RetainingWallDimensionSlot dimension, double textHeight)
        {
            Kind = kind; Text = text; StartX = dimension.StartX; EndX = dimension.EndX; Y = dimension.OffsetY; TextHeight = textHeight; IsVisible = true; Dimension = dimension;
        }

        public string Kind { get; private set; }
        public string Text { get; private set; }
        public double StartX { get; private set; }
        public double EndX { get; private set; }
        public double Y { get; private set; }
        public double TextHeight { get; private set; }
        public bool IsVisible { get; private set; }
        public RetainingWallDimensionSlot Dimension { get; private set; }
    }

    /// <summary>Describes all lines and text slots in an elevation dimension layout.</summary>
    public sealed class RetainingWallElevationDimensionPlan
    {
        /// <summary>
        /// The shorter overloads fill any missing drain hole spacing list with an empty read-only
        /// list, so through them both spacing properties are non-null and the loops over them in
        /// CalculateElevationContentMinimumY need no null check.
        /// </summary>
        public RetainingWallElevationDimensionPlan(IList<RetainingWallElevationControlAnnotationPlan> controls, IList<RetainingWallElevationDimensionSlot> segments, RetainingWallElevationDimensionSlot total) : this(controls, segments, total, new List<RetainingWallElevationDimensionSlot>().AsReadOnly(), new List<RetainingWallElevationDimensionSlot>().AsReadOnly()) { }
        public RetainingWallElevationDimensionPlan(IList<RetainingWallElevationControlAnnotationPlan> controls, IList<RetainingWallElevationDimensionSlot> segments, RetainingWallElevationDimensionSlot total, IList<RetainingWallElevationDimensionSlot> holeSpacings) : this(controls, segments, total, holeSpacings, new List<RetainingWallElevationDimensionSlot>().AsReadOnly()) { }
        public RetainingWallElevationDimensionPlan(IList<RetainingWallElevationControlAnnotationPlan> controls, IList<RetainingWallElevationDimensionSlot> segments, RetainingWallElevationDimensionSlot total, IList<RetainingWallElevationDimensionSlot> holeSpacings, IList<RetainingWallElevationDimensionSlot> verticalHoleSpacings) { Controls = controls; Segments = segments; TotalLength = total; DrainHoleSpacings = holeSpacings; DrainHoleVerticalSpacings = verticalHoleSpacings; }
        public IList<RetainingWallElevationControlAnnotationPlan> Controls { get; private set; }
        public IList<RetainingWallElevationDimensionSlot> Segments { get; private set; }
        public RetainingWallElevationDimensionSlot TotalLength { get; private set; }
        public IList<RetainingWallElevationDimensionSlot> DrainHoleSpacings { get; private set; }
        public IList<RetainingWallElevationDimensionSlot> DrainHoleVerticalSpacings { get; private set; }
    }

    /// <summary>Describes one dimension.</summary>
    public sealed class RetainingWallDimensionSlot
    {
        public RetainingWallDimensionSlot(
            double startX, double startY, double endX, double endY, double offsetX, double offsetY,
            string text, RetainingWallDimensionType type, double arrowSize)
        {
            StartX = startX;
            StartY = startY;
            EndX = endX;
            EndY = endY;
            OffsetX = offsetX;
            OffsetY = offsetY;
            Text = text;
            Type = type;
            ArrowSize = arrowSize;
        }

        public double StartX { get; private set; }
        public double StartY { get; private set; }
        public double EndX { get; private set; }
        public double EndY { get; private set; }
        public double OffsetX { get; private set; }
        public double OffsetY { get; private set; }
        public string Text { get; private set; }
        public RetainingWallDimensionType Type { get; private set; }
        public double ArrowSize { get; private set; }
    }

    /// <summary>Represents one section annotation and its dimension.</summary>
    public sealed class RetainingWallSectionAnnotationSlot
    {
        /// <summary>
        /// These overloads chain to the full constructor. They default the reference edge to empty,
        /// the vertex indices to -1, the text position and edge angle to NaN, the rotation to 0,
        /// and the dimension to one built by CreateDimensionSlot.
        /// </summary>
        public RetainingWallSectionAnnotationSlot(string fieldName, string text, RetainingWallSectionAnnotationSide side, int layer, double textHeight) : this(fieldName, text, side, layer, textHeight, string.Empty) { }
        public RetainingWallSectionAnnotationSlot(string fieldName, string text, RetainingWallSectionAnnotationSide side, int layer, double textHeight, string referenceEdge) : this(fieldName, text, side, layer, textHeight, referenceEdge, -1, -1, CreateDimensionSlot(text, side, layer, textHeight)) { }
        public RetainingWallSectionAnnotationSlot(string fieldName, string text, RetainingWallSectionAnnotationSide side, int layer, double textHeight, string referenceEdge, int startVertexIndex, int endVertexIndex, RetainingWallDimensionSlot dimension) : this(fieldName, text, side, layer, textHeight, referenceEdge, startVertexIndex, endVertexIndex, dimension, double.NaN, double.NaN, double.NaN, 0) { }
        public RetainingWallSectionAnnotationSlot(string fieldName, string text, RetainingWallSectionAnnotationSide side, int layer, double textHeight, string referenceEdge, int startVertexIndex, int endVertexIndex, RetainingWallDimensionSlot dimension, double textX, double textY) : this(fieldName, text, side, layer, textHeight, referenceEdge, startVertexIndex, endVertexIndex, dimension, textX, textY, double.NaN, 0) { }
        /// <summary>
        /// A null dimension is replaced with one from CreateDimensionSlot, so Dimension is never
        /// null after construction.
        /// </summary>
        public RetainingWallSectionAnnotationSlot(string fieldName, string text, RetainingWallSectionAnnotationSide side, int layer, double textHeight, string referenceEdge, int startVertexIndex, int endVertexIndex, RetainingWallDimensionSlot dimension, double textX, double textY, double edgeAngleRadians, double textRotationRadians) { FieldName = fieldName; Text = text; Side = side; Layer = layer; TextHeight = textHeight; ReferenceEdge = referenceEdge; StartVertexIndex = startVertexIndex; EndVertexIndex = endVertexIndex; TextX = textX; TextY = textY; EdgeAngleRadians = edgeAngleRadians; TextRotationRadians = textRotationRadians; Dimension = dimension ?? CreateDimensionSlot(text, side, layer, textHeight); }

        public string FieldName { get; private set; }
        public string Text { get; private set; }
        public RetainingWallSectionAnnotationSide Side { get; private set; }
        public int Layer { get; private set; }
        public double TextHeight { get; private set; }
        public string ReferenceEdge { get; private set; }
        public int StartVertexIndex { get; private set; }
        public int EndVertexIndex { get; private set; }
        public double TextX { get; private set; }
        public double TextY { get; private set; }
        public double EdgeAngleRadians { get; private set; }
        public double TextRotationRadians { get; private set; }
        public RetainingWallDimensionSlot Dimension { get; private set; }

        /// <summary>
        /// Builds a unit-length dimension at the origin whose offset grows with the layer, so each
        /// layer lies one step further out than the one before.
        /// </summary>
        private static RetainingWallDimensionSlot CreateDimensionSlot(string text, RetainingWallSectionAnnotationSide side, int layer, double textHeight)
        {
            // The offset is 1.8 text heights per layer, counting from layer 0 as the first step;
            // e.g. text height 2.5 gives 4.5 for layer 0 and 9 for layer 1.
            double offset = (layer + 1) * textHeight * 1.8;
            // Top and Bottom use a horizontal segment from -0.5 to 0.5, offset upward or downward.
            if (side == RetainingWallSectionAnnotationSide.Top) { return new RetainingWallDimensionSlot(-0.5, 0, 0.5, 0, 0, offset, text, RetainingWallDimensionType.Rotated, textHeight * 0.8); }
            if (side == RetainingWallSectionAnnotationSide.Bottom) { return new RetainingWallDimensionSlot(-0.5, 0, 0.5, 0, 0, -offset, text, RetainingWallDimensionType.Rotated, textHeight * 0.8); }
            // Left and Right use a vertical segment from 0 to 1, offset to the left or to the
            // right.
            if (side == RetainingWallSectionAnnotationSide.Left) { return new RetainingWallDimensionSlot(0, 0, 0, 1, -offset, 0, text, RetainingWallDimensionType.Rotated, textHeight * 0.8); }
            if (side == RetainingWallSectionAnnotationSide.Right) { return new RetainingWallDimensionSlot(0, 0, 0, 1, offset, 0, text, RetainingWallDimensionType.Rotated, textHeight * 0.8); }
            // Any other side gets an aligned diagonal from (0,0) to (1,1), offset by the same
            // amount on both axes.
            return new RetainingWallDimensionSlot(0, 0, 1, 1, offset, offset, text, RetainingWallDimensionType.Aligned, textHeight * 0.8);
        }
    }

    /// <summary>
    /// Result of a section annotation layout: the title, the annotation slots, the full extent, the
    /// metrics used and the title's centre X.
    /// </summary>
    public sealed class RetainingWallSectionAnnotationPlan
    {
        /// <summary>
        /// The two-argument form sets a zero-size extent at the origin, metrics for text height 1,
        /// and title centre 0.
        /// </summary>
        public RetainingWallSectionAnnotationPlan(string title, IList<RetainingWallSectionAnnotationSlot> annotations)
        {
            Title = title;
            Annotations = annotations;
            FullBounds = new RetainingWallSectionBounds(0, 0, 0, 0, 0);
            Metrics = new RetainingWallSectionLayoutMetrics(1);
            TitleCenterX = 0;
        }

        /// <summary>
        /// Centres the title between MinX and MaxX, e.g. MinX -3 and MaxX 7 give 2; fullBounds is
        /// dereferenced here, so it must not be null.
        /// </summary>
        public RetainingWallSectionAnnotationPlan(string title, IList<RetainingWallSectionAnnotationSlot> annotations, RetainingWallSectionBounds fullBounds, RetainingWallSectionLayoutMetrics metrics)
            : this(title, annotations, fullBounds, metrics, (fullBounds.MinX + fullBounds.MaxX) / 2.0) { }

        public RetainingWallSectionAnnotationPlan(string title, IList<RetainingWallSectionAnnotationSlot> annotations, RetainingWallSectionBounds fullBounds, RetainingWallSectionLayoutMetrics metrics, double titleCenterX)
        {
            Title = title;
            Annotations = annotations;
            FullBounds = fullBounds;
            Metrics = metrics;
            TitleCenterX = titleCenterX;
        }

        public string Title { get; private set; }
        public IList<RetainingWallSectionAnnotationSlot> Annotations { get; private set; }
        public RetainingWallSectionBounds FullBounds { get; private set; }
        public RetainingWallSectionLayoutMetrics Metrics { get; private set; }
        public double TitleCenterX { get; private set; }
    }

    /// <summary>Keeps all size-dependent section layout values derived from one text height.</summary>
    public sealed class RetainingWallSectionLayoutMetrics
    {
        /// <summary>
        /// Uses scale 1; a text height that is zero, negative, NaN or infinite throws
        /// ArgumentOutOfRangeException from the layout unit.
        /// </summary>
        public RetainingWallSectionLayoutMetrics(double textHeight) : this(new RetainingWallSectionLayoutUnit(1, textHeight)) { }
        /// <summary>
        /// Every spacing is a fixed multiple of the unit's ModelTextHeight, so changing the text
        /// height scales the whole section layout in proportion; e.g. 2.5 gives TitleGap 5,
        /// OverallDimensionOffset 8.75 and SectionGap 20.
        /// </summary>
        public RetainingWallSectionLayoutMetrics(RetainingWallSectionLayoutUnit unit)
        {
            if (unit == null) { throw new ArgumentNullException("unit"); }
            LayoutUnit = unit;
            double value = unit.ModelTextHeight;
            TextHeight = value;
            TitleGap = value * 2;
            HorizontalDimensionGap = value * 1.3;
            // Some values copy other values instead of having their own factor. TopDimensionOffset
            // equals HorizontalDimensionGap, VerticalLaneSpacing equals DimensionLaneSpacing, and
            // LeftDimensionOffset equals VerticalInnerLaneOffset, so changing the source factor
            // moves both.
            TopDimensionOffset = HorizontalDimensionGap;
            BottomDimensionOffset = value * 2;
            DimensionLaneSpacing = value * 1.3;
            VerticalLaneSpacing = DimensionLaneSpacing;
            VerticalInnerLaneOffset = value * 1.3;
            OverallDimensionOffset = value * 3.5;
            LeftDimensionOffset = VerticalInnerLaneOffset;
            RightDimensionOffset = value * 1.75;
            SlopeTextOffset = value * 0.9;
            SlopeNormalGap = value * 1.05;
            UpperSlopeNormalOffset = value * 0.50;
            BottomSlopeTangentialOffset = value * 0.50;
            BottomSlopeNormalOffset = value * 1.10;
            LowerBackSlopeTangentialOffset = value * 0.30;
            SlopeCollisionStep = value * 0.50;
            SlopeTangentialCollisionStep = value * 0.25;
            SlopeCollisionClearance = value * 0.50;
            CornerDimensionGap = value * 1.75;
            SectionGap = value * 8;
        }

        public RetainingWallSectionLayoutUnit LayoutUnit { get; private set; }
        public double TextHeight { get; private set; }
        public double TitleGap { get; private set; }
        public double HorizontalDimensionGap { get; private set; }
        public double TopDimensionOffset { get; private set; }
        public double BottomDimensionOffset { get; private set; }
        public double DimensionLaneSpacing { get; private set; }
        public double VerticalLaneSpacing { get; private set; }
        public double VerticalInnerLaneOffset { get; private set; }
        public double OverallDimensionOffset { get; private set; }
        public double LeftDimensionOffset { get; private set; }
        public double RightDimensionOffset { get; private set; }
        public double SlopeTextOffset { get; private set; }
        public double SlopeNormalGap { get; private set; }
        public double UpperSlopeNormalOffset { get; private set; }
        public double BottomSlopeTangentialOffset { get; private set; }
        public double BottomSlopeNormalOffset { get; private set; }
        public double LowerBackSlopeTangentialOffset { get; private set; }
        public double SlopeCollisionStep { get; private set; }
        public double SlopeTangentialCollisionStep { get; private set; }
        public double SlopeCollisionClearance { get; private set; }
        public double CornerDimensionGap { get; private set; }
        public double SectionGap { get; private set; }
    }

    /// <summary>Represents the extent of a section drawing and its title position.</summary>
    public sealed class RetainingWallSectionBounds
    {
        public RetainingWallSectionBounds(double minX, double minY, double maxX, double maxY, double titleY) { MinX = minX; MinY = minY; MaxX = maxX; MaxY = maxY; TitleY = titleY; }
        public double MinX { get; private set; }
        public double MinY { get; private set; }
        public double MaxX { get; private set; }
        public double MaxY { get; private set; }
        public double TitleY { get; private set; }
    }

    /// <summary>
    /// Stacks the section drawings under the elevation drawing by comparing the lowest elevation
    /// content Y with the highest section content Y above the section base.
    /// </summary>
    public static class RetainingWallElevationDrawingLayout
    {
        /// <summary>
        /// Places the section base so that the highest section content sits two text heights below
        /// the lowest elevation content. E.g. elevation minimum -12, text height 2.5 and section
        /// maximum 8 give -12 - 5 - 8 = -25, which puts section tops at -17. Throws when the plan
        /// is null or has no control points.
        /// </summary>
        public static double CalculateSectionBaseY(RetainingWallElevationPlan plan)
        {
            if (plan == null) { throw new ArgumentNullException("plan"); }
            if (plan.Points == null || plan.Points.Count == 0) { throw new ArgumentException("立面控制点不能为空。", "plan"); }
            double elevationMinimum = CalculateElevationContentMinimumY(plan);
            double sectionMaximum = CalculateSectionContentMaximumY(plan);
            double elevationDimensionGap = plan.AnnotationTextHeight * 2;
            return elevationMinimum - elevationDimensionGap - sectionMaximum;
        }

        public static double CalculateElevationContentMinimumY(RetainingWallElevationPlan plan)
        {
            if (plan == null) { throw new ArgumentNullException("plan"); }
            if (plan.Points == null || plan.Points.Count == 0) { throw new ArgumentException("立面控制点不能为空。", "plan"); }
            // The first control point's bottom elevation is the baseline, and every elevation is
            // measured from it before conversion to drawing units.
            double baselineElevation = plan.Points[0].BottomElevation;
            // Starts at double.MaxValue, so the first included value always replaces it.
            double minimum = double.MaxValue;
            IncludeElevationCoordinates(plan.Elevation.TopLine, plan.ElevationScale, baselineElevation, ref minimum);
            IncludeElevationCoordinates(plan.Elevation.BottomLine, plan.ElevationScale, baselineElevation, ref minimum);
            // Both ends of each divider are included, so the result holds whichever end lies
            // lower.
            for (int i = 0; i < plan.Elevation.Dividers.Count; i++) { RetainingWallElevationDividerPlan divider = plan.Elevation.Dividers[i]; IncludeElevationY(divider.Bottom, plan.ElevationScale, baselineElevation, ref minimum); IncludeElevationY(divider.Top, plan.ElevationScale, baselineElevation, ref minimum); }
            // Only the lower edge of each drain hole counts: its Y minus half its size, converted
            // the same way as the other elevations.
            for (int i = 0; i < plan.Elevation.DrainHoles.Count; i++) { RetainingWallDrainHolePlan hole = plan.Elevation.DrainHoles[i]; IncludeElevationY(hole.Y - hole.Size / 2.0, plan.ElevationScale, baselineElevation, ref minimum); }
            // Rebuilds the elevation dimension plan from the plan's points, drain holes, scale and
            // text height, so that the text and marker positions can be added to the extent.
            RetainingWallElevationDimensionPlan dimensions = RetainingWallElevationAnnotationLayout.BuildElevationDimensions(plan.Points, plan.Elevation.DrainHoles, plan.ElevationScale, plan.AnnotationTextHeight);
            // Each control adds room below its bottom marker base (0.2 text height) and below its
            // bottom elevation text (1.1 text heights); e.g. text height 2.5 gives 0.5 and 2.75.
            for (int i = 0; i < dimensions.Controls.Count; i++) { minimum = Math.Min(minimum, dimensions.Controls[i].BottomMarker.BaseY - plan.AnnotationTextHeight * 0.2); minimum = Math.Min(minimum, dimensions.Controls[i].BottomElevation.Y - plan.AnnotationTextHeight * 1.1); }
            for (int i = 0; i < dimensions.Segments.Count; i++) { minimum = Math.Min(minimum, dimensions.Segments[i].Y - plan.AnnotationTextHeight * 1.1); }
            // A hidden total-length dimension is left out of the extent.
            if (dimensions.TotalLength.IsVisible) { minimum = Math.Min(minimum, dimensions.TotalLength.Y - plan.AnnotationTextHeight * 1.1); }
            for (int i = 0; i < dimensions.DrainHoleSpacings.Count; i++) { minimum = Math.Min(minimum, dimensions.DrainHoleSpacings[i].Y - plan.AnnotationTextHeight * 1.1); }
            for (int i = 0; i < dimensions.DrainHoleVerticalSpacings.Count; i++) { minimum = Math.Min(minimum, dimensions.DrainHoleVerticalSpacings[i].Y - plan.AnnotationTextHeight * 1.1); }
            return minimum;
        }

        /// <summary>
        /// Returns the highest section Y above the section base, in drawing units; the running
        /// maximum starts at 0, so the result is never negative and an empty section list gives 0.
        /// </summary>
        public static double CalculateSectionContentMaximumY(RetainingWallElevationPlan plan)
        {
            if (plan == null) { throw new ArgumentNullException("plan"); }
            double maximum = 0;
            for (int i = 0; i < plan.Sections.Count; i++)
            {
                RetainingWallSection section = plan.Sections[i].Section;
                for (int point = 0; point < section.Outline.Count; point++) { maximum = Math.Max(maximum, RetainingWallElevationPlanBuilder.ToCadDrawingUnits(section.Outline[point].Y, plan.SectionScale)); }
                // Reserves 2.2 text heights above each scaled section height; e.g. a height
                // converting to 6 with text height 2.5 gives 11.5, which beats any outline point
                // at or below 6.
                maximum = Math.Max(maximum, RetainingWallElevationPlanBuilder.ToCadDrawingUnits(section.Height, plan.SectionScale) + plan.AnnotationTextHeight * 2.2);
            }
            return maximum;
        }

        /// <summary>
        /// Lowers the running minimum through ref with every coordinate's Y, treating each Y as an
        /// elevation.
        /// </summary>
        private static void IncludeElevationCoordinates(IList<RetainingWallElevationCoordinate> coordinates, double scale, double baselineElevation, ref double minimum)
        {
            for (int i = 0; i < coordinates.Count; i++) { IncludeElevationY(coordinates[i].Y, scale, baselineElevation, ref minimum); }
        }

        private static void IncludeElevationY(double elevation, double scale, double baselineElevation, ref double minimum)
        {
            minimum = Math.Min(minimum, ToDrawingY(elevation, scale, baselineElevation));
        }

        /// <summary>
        /// Subtracts the baseline before converting with the plan scale, so every drawing Y is
        /// relative to the first control point's bottom elevation.
        /// </summary>
        private static double ToDrawingY(double elevation, double scale, double baselineElevation)
        {
            return RetainingWallElevationPlanBuilder.ToCadDrawingUnits(elevation - baselineElevation, scale);
        }
    }
}
