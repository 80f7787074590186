/*
 * Computes the area of a drawn retaining-wall cross-section from its outline vertices using the
 * shoelace formula, and wraps the area in an immutable geometry value.
 */
using System;
using CadRoadReferenceCenterline.Domain;

namespace CadRoadReferenceCenterline.RetainingWall
{
    /// <summary>Quantities of a drawn wall section taken from its closed outline (metres).</summary>
    public static class RetainingWallCalculationGeometryFactory
    {
        public static RetainingWallCalculationGeometry FromSection(RetainingWallSection section)
        {
            if (section == null) throw new ArgumentNullException("section");
            if (section.Outline == null || section.Outline.Count < 4) throw new ArgumentException("挡土墙断面轮廓至少需要三个顶点。", "section");
            double twiceArea = 0.0;
            // The outline must repeat its first vertex at the end, so summing consecutive pairs
            // already covers the closing edge, and Abs makes vertex order irrelevant; e.g.
            // (0,0),(1,0),(1,1),(0,1),(0,0) gives 0+1+1+0 = 2, so the area is 1.
            for (int i = 0; i < section.Outline.Count - 1; i++)
                twiceArea += section.Outline[i].X * section.Outline[i + 1].Y - section.Outline[i + 1].X * section.Outline[i].Y;
            return new RetainingWallCalculationGeometry(Math.Abs(twiceArea) / 2.0);
        }
    }

    public sealed class RetainingWallCalculationGeometry
    {
        public RetainingWallCalculationGeometry(double area)
        {
            Area = area;
        }

        /// <summary>Section area in m².</summary>
        public double Area { get; private set; }
    }
}
