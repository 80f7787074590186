/*
 * Computes the geometry of a coordinate annotation: a leader from the marked point to an elbow at
 * pointerStart, a separator line running from the elbow toward the orientation point, and one text
 * anchor on each side of the separator's midpoint. TryCreate checks the text sizes and the
 * direction, then turns the pointerStart→orientationPoint vector into a unit direction and its
 * left-hand normal. It derives every point from that direction and normal, then returns the points
 * in an immutable CoordinateAnnotationLayout. The point struct and the layout class only carry
 * values. The elbow, the separator end and both text points take pointerStart.Z, while MarkedPoint
 * keeps its own Z.
 */
using System;

namespace CadRoadReferenceCenterline.Algorithms
{
    /// <summary>坐标标注布局用的平面点（当前 UCS 坐标）。</summary>
    public struct CoordinateAnnotationPoint
    {
        public CoordinateAnnotationPoint(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    /// <summary>坐标标注的几何：引线（标注点→折点）、横线（折点→横线终点）和横线上下两行文字的对齐点。</summary>
    public sealed class CoordinateAnnotationLayout
    {
        /// <summary>
        /// Internal, so layouts are only built inside this assembly; here TryCreate is the
        /// constructor's caller.
        /// </summary>
        internal CoordinateAnnotationLayout(
            double directionX,
            double directionY,
            CoordinateAnnotationPoint xTextPoint,
            CoordinateAnnotationPoint yTextPoint,
            CoordinateAnnotationPoint markedPoint,
            CoordinateAnnotationPoint elbowPoint,
            CoordinateAnnotationPoint separatorEndPoint)
        {
            DirectionX = directionX;
            DirectionY = directionY;
            XTextPoint = xTextPoint;
            YTextPoint = yTextPoint;
            MarkedPoint = markedPoint;
            ElbowPoint = elbowPoint;
            SeparatorEndPoint = separatorEndPoint;
        }

        /// <summary>
        /// DirectionX/DirectionY hold the unit vector (ux, uy) of the separator, so their squared
        /// sum is 1 for any layout TryCreate produced.
        /// </summary>
        public double DirectionX { get; private set; }
        public double DirectionY { get; private set; }
        /// <summary>
        /// XTextPoint lies on the left-hand normal side of the direction and YTextPoint on the
        /// opposite side, each at the same gap from the separator.
        /// </summary>
        public CoordinateAnnotationPoint XTextPoint { get; private set; }
        public CoordinateAnnotationPoint YTextPoint { get; private set; }
        public CoordinateAnnotationPoint MarkedPoint { get; private set; }
        public CoordinateAnnotationPoint ElbowPoint { get; private set; }
        public CoordinateAnnotationPoint SeparatorEndPoint { get; private set; }
    }

    /// <summary>
    /// 横线从折点沿方向点方向伸出，长度为两行文字中较宽者加文字高度的一半；
    /// X 文字（底部居中）位于横线中点上方、Y 文字（顶部居中）位于下方，与横线各隔文字高度的四分之一。
    /// </summary>
    public static class CoordinateAnnotationLayoutCalculator
    {
        /// <summary>
        /// The gap between the separator and each text line is 0.25 × text height. The separator
        /// runs 0.5 × text height past the wider of the two texts.
        /// </summary>
        private const double TextGapFactor = 0.25;
        private const double EndPaddingFactor = 0.5;

        public static bool TryCreate(
            CoordinateAnnotationPoint markedPoint,
            CoordinateAnnotationPoint pointerStart,
            CoordinateAnnotationPoint orientationPoint,
            double xTextWidth,
            double yTextWidth,
            double textHeight,
            out CoordinateAnnotationLayout layout)
        {
            // Every early false return leaves layout null.
            layout = null;
            // Zero, negative, NaN or infinite widths or height are rejected before any geometry is
            // computed.
            if (!IsPositive(xTextWidth) || !IsPositive(yTextWidth) || !IsPositive(textHeight))
            {
                return false;
            }
            double dx = orientationPoint.X - pointerStart.X;
            double dy = orientationPoint.Y - pointerStart.Y;
            double length = Math.Sqrt(dx * dx + dy * dy);
            // The direction is undefined when the orientation point is within 1e-9 of pointerStart
            // in plan, or when the distance overflows to infinity.
            if (!QueryCalculationCore.IsFinite(length) || length <= 1.0e-9)
            {
                return false;
            }
            double ux = dx / length;
            double uy = dy / length;
            // The normal is the direction rotated 90° counter-clockwise: direction (1, 0) gives
            // normal (0, 1), so X text goes above a rightward separator and Y text below it.
            double nx = -uy;
            double ny = ux;
            // Worked example: widths 12.5 and 10 with height 2.5 give lineLength 12.5 + 1.25 =
            // 13.75 and gap 0.625. From pointerStart (100, 50) with direction (1, 0), the midpoint
            // is (106.875, 50), X text (106.875, 50.625), Y text (106.875, 49.375) and the
            // separator end (113.75, 50).
            double lineLength = Math.Max(xTextWidth, yTextWidth) + textHeight * EndPaddingFactor;
            double gap = textHeight * TextGapFactor;
            double z = pointerStart.Z;
            double midX = pointerStart.X + ux * lineLength / 2.0;
            double midY = pointerStart.Y + uy * lineLength / 2.0;

            layout = new CoordinateAnnotationLayout(
                ux,
                uy,
                new CoordinateAnnotationPoint(midX + nx * gap, midY + ny * gap, z),
                new CoordinateAnnotationPoint(midX - nx * gap, midY - ny * gap, z),
                markedPoint,
                new CoordinateAnnotationPoint(pointerStart.X, pointerStart.Y, z),
                new CoordinateAnnotationPoint(pointerStart.X + ux * lineLength, pointerStart.Y + uy * lineLength, z));
            // This catches separator ends that overflow for huge coordinates. In that case the
            // method returns false even though layout has already been assigned.
            return QueryCalculationCore.IsFinite(layout.SeparatorEndPoint.X) && QueryCalculationCore.IsFinite(layout.SeparatorEndPoint.Y);
        }

        private static bool IsPositive(double value)
        {
            return QueryCalculationCore.IsFinite(value) && value > 0.0;
        }
    }
}
