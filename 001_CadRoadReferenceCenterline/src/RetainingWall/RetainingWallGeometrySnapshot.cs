using System;
using System.Collections.Generic;
using CadRoadReferenceCenterline.Domain;

namespace CadRoadReferenceCenterline.RetainingWall
{
    /// <summary>
    /// Read-only geometry of one wall section from the RDWALL pipeline, per metre of wall: the closed outline
    /// (toe bottom at the origin, x into the fill, y up), its area and centroid, the base width from the heel
    /// to the toe, and for a Balanced wall its upper wall / lower wall / bench breakdown.
    /// </summary>
    public sealed class RetainingWallGeometrySnapshot
    {
        public RetainingWallGeometrySnapshot(RetainingWallSection section)
        {
            if (section == null) throw new ArgumentNullException("section");
            IList<Point2D> outline = section.Outline;
            if (outline == null || outline.Count < 4 || outline[0] != outline[outline.Count - 1])
                throw new ArgumentException("The section outline must be closed with at least three vertices.", "section");
            double twiceArea = 0d, momentX = 0d;
            for (int i = 0; i < outline.Count - 1; i++)
            {
                double cross = outline[i].X * outline[i + 1].Y - outline[i + 1].X * outline[i].Y;
                twiceArea += cross;
                momentX += (outline[i].X + outline[i + 1].X) * cross;
            }
            if (double.IsNaN(twiceArea) || double.IsInfinity(twiceArea) || Math.Abs(twiceArea) < 1e-12)
                throw new ArgumentException("The section outline has no area.", "section");
            WallType = section.WallType;
            Height = section.Height;
            Outline = new List<Point2D>(outline).AsReadOnly();
            Dimensions = new Dictionary<string, double>(section.Dimensions, StringComparer.OrdinalIgnoreCase);
            Area = Math.Abs(twiceArea) / 2d;
            CentroidFromToe = momentX / (3d * twiceArea) - outline[0].X;
            BaseWidth = outline[outline.Count - 2].DistanceTo(outline[0]);
            BalancedGeometry = section.WallType == RetainingWallType.Balanced ? BalancedWallGeometryCalculator.Calculate(section) : null;
        }

        public RetainingWallType WallType { get; private set; }
        public double Height { get; private set; }
        public double Area { get; private set; }
        public double BaseWidth { get; private set; }
        public double CentroidFromToe { get; private set; }
        public IList<Point2D> Outline { get; private set; }
        public IDictionary<string, double> Dimensions { get; private set; }
        public BalancedWallGeometryBreakdown BalancedGeometry { get; private set; }
    }
}
