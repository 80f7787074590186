/*
 * Holds read-only geometry pieces of a wall segmentation. Each component keeps an id, a copied
 * polygon, its area, and centroid values measured from the toe and as an elevation. The breakdown
 * groups the upper wall, lower wall and balance bench with the bench elevation and the bench root
 * position. Both types are built only through internal constructors and have private setters, so
 * their values are fixed after construction.
 */
using System.Collections.Generic;
using CadRoadReferenceCenterline.Domain;

namespace CadRoadReferenceCenterline.RetainingWall
{
    /// <summary>Immutable layer-free component polygon with local area and centroid values.</summary>
    public sealed class BalancedWallGeometryComponent
    {
        internal BalancedWallGeometryComponent(string id, IList<Point2D> polygon, double area, double centroidFromToe, double centroidElevation)
        {
            Id = id;
            // The polygon is copied into a new read-only list, so later edits to the caller's list
            // do not change the component.
            Polygon = new List<Point2D>(polygon).AsReadOnly();
            Area = area;
            CentroidFromToe = centroidFromToe;
            CentroidElevation = centroidElevation;
        }

        public string Id { get; private set; }
        public IList<Point2D> Polygon { get; private set; }
        public double Area { get; private set; }
        public double CentroidFromToe { get; private set; }
        public double CentroidElevation { get; private set; }
    }

    /// <summary>Prototype geometric segmentation; it is not a structural or D30 section result.</summary>
    public sealed class BalancedWallGeometryBreakdown
    {
        internal BalancedWallGeometryBreakdown(BalancedWallGeometryComponent upperWall,
            BalancedWallGeometryComponent lowerWall, BalancedWallGeometryComponent balanceBench,
            double benchElevation, double benchRootFromToe)
        {
            UpperWall = upperWall;
            LowerWall = lowerWall;
            BalanceBench = balanceBench;
            BenchElevation = benchElevation;
            BenchRootFromToe = benchRootFromToe;
        }

        public BalancedWallGeometryComponent UpperWall { get; private set; }
        public BalancedWallGeometryComponent LowerWall { get; private set; }
        public BalancedWallGeometryComponent BalanceBench { get; private set; }
        public double BenchElevation { get; private set; }
        public double BenchRootFromToe { get; private set; }
        public string SegmentationNotice
        {
            get { return "几何分段原型：上墙为衡重台高程以上墙体；台下墙体再以上墙背与衡重台交点的竖线分为下墙和衡重台体。该分段只用于面积、形心和自重追溯，不代表规范破裂面、土楔或结构验算截面。"; }
        }
    }
}
