using System;
using CadRoadReferenceCenterline.Domain;

namespace CadRoadReferenceCenterline.RetainingWall
{
    /// <summary>
    /// One action on a gravity wall as applied in the selected combination, per metre of wall:
    /// +X from the toe into the fill, +Y upward (outward Fx and downward Fy are negative).
    /// </summary>
    public sealed class GravityWallActionRecord
    {
        public GravityWallActionRecord(string id, string name, string formulaId, D30ValueBasis valueBasis, D30ActionKind actionKind,
            double? forceX, double? forceY, double? applicationPointX, double? applicationPointY, double? appliedFactor,
            string sourceClause, string sourceId, string combinationId, WallCalculationResultStatus status, string reason)
        {
            Id = id ?? string.Empty;
            Name = name ?? string.Empty;
            FormulaId = formulaId ?? string.Empty;
            ValueBasis = valueBasis;
            ActionKind = actionKind;
            ForceX = forceX;
            ForceY = forceY;
            ApplicationPointX = applicationPointX;
            ApplicationPointY = applicationPointY;
            AppliedFactor = appliedFactor;
            SourceClause = sourceClause ?? string.Empty;
            SourceId = sourceId ?? string.Empty;
            CombinationId = combinationId ?? string.Empty;
            Status = status;
            Reason = reason ?? string.Empty;
        }

        public string Id { get; private set; }
        public string Name { get; private set; }
        public string FormulaId { get; private set; }
        public D30ValueBasis ValueBasis { get; private set; }
        public D30ActionKind ActionKind { get; private set; }
        public double? ForceX { get; private set; }
        public double? ForceY { get; private set; }
        public double? ApplicationPointX { get; private set; }
        public double? ApplicationPointY { get; private set; }
        public double? AppliedFactor { get; private set; }
        public string SourceClause { get; private set; }
        public string SourceId { get; private set; }
        public string CombinationId { get; private set; }
        public WallCalculationResultStatus Status { get; private set; }
        public string Reason { get; private set; }
    }

    /// <summary>The straight wall back and the base of a gravity-wall outline.</summary>
    public sealed class GravityWallActionGeometry
    {
        private readonly Point2D _heel;

        internal GravityWallActionGeometry(Point2D backTop, Point2D heel, Point2D toe)
        {
            _heel = heel;
            WallBackHeight = backTop.Y - heel.Y;
            WallBackAngleDegrees = Math.Atan2(heel.X - backTop.X, WallBackHeight) * 180d / Math.PI;
            BaseWidth = heel.DistanceTo(toe);
            BaseInclinationDegrees = Math.Atan2(toe.Y - heel.Y, heel.X - toe.X) * 180d / Math.PI;
        }

        /// <summary>Vertical height of the wall back, from the heel to the top.</summary>
        public double WallBackHeight { get; private set; }
        /// <summary>Back angle α from the vertical, positive when the top leans away from the fill.</summary>
        public double WallBackAngleDegrees { get; private set; }
        /// <summary>Base width B from the toe to the heel.</summary>
        public double BaseWidth { get; private set; }
        /// <summary>Base inclination α0, positive when the heel lies below the toe.</summary>
        public double BaseInclinationDegrees { get; private set; }

        /// <summary>The point of the wall back at the given vertical height above the heel.</summary>
        public Point2D ActiveForcePoint(double heightAboveBase)
        {
            return new Point2D(_heel.X - Math.Tan(WallBackAngleDegrees * Math.PI / 180d) * heightAboveBase, _heel.Y + heightAboveBase);
        }
    }

    /// <summary>
    /// Reads the wall back and base from a gravity-wall outline and gives force moments about the base centroid,
    /// positive towards the toe, so that e = Md/Nd is positive towards the toe. The base centroid is taken at B/2
    /// from the toe and at the toe's level (exact for a level base).
    /// </summary>
    public static class GravityWallForceMomentCore
    {
        public static bool TryResolve(RetainingWallGeometrySnapshot geometry, out GravityWallActionGeometry action, out string error)
        {
            action = null;
            if (geometry == null) { error = "缺少墙体几何快照。"; return false; }
            if (geometry.WallType != RetainingWallType.Gravity || geometry.Outline.Count != 7)
            {
                error = "墙体轮廓不是单一直线墙背的重力式断面（墙趾、墙顶、墙背、墙踵）。";
                return false;
            }
            Point2D toe = geometry.Outline[0], backTop = geometry.Outline[4], heel = geometry.Outline[5];
            if (!(backTop.Y - heel.Y > 0d) || !(heel.X - toe.X > 0d))
            {
                error = "墙背高度或基底宽度不大于零。";
                return false;
            }
            action = new GravityWallActionGeometry(backTop, heel, toe);
            error = string.Empty;
            return true;
        }

        /// <summary>Moment of a downward force acting at x from the toe.</summary>
        public static double DownwardForceMomentAboutBaseCentroid(double force, double x, double baseWidth)
        {
            return force * (baseWidth / 2d - x);
        }

        /// <summary>Moment of an outward (towards the toe) force acting at height y above the toe.</summary>
        public static double OutwardForceMomentAboutBaseCentroid(double force, double y)
        {
            return force * y;
        }
    }
}
