/*
 * Computes the area in square metres, per metre of wall, of the section RDWALL draws for a target
 * height. It sorts and prepares the standard rows, picks the two rows that bracket the height, and
 * builds the atlas section interpolated between those two anchors. It then applies the shoelace
 * sum over the closed outline.
 */
using System.Collections.Generic;
using System.Globalization;
using CadRoadReferenceCenterline.Algorithms;
using CadRoadReferenceCenterline.Commands;
using CadRoadReferenceCenterline.CoreSettings;
using CadRoadReferenceCenterline.Domain;

namespace CadRoadReferenceCenterline.RetainingWall
{
    /// <summary>Area of the section RDWALL draws for a height: the same rows, bracket, interpolation and outline.</summary>
    public static class RetainingWallSectionAreaCalculator
    {
        public static double Calculate(RetainingWallType wallType, double height, IList<RetainingWallStandardRowSettings> rows)
        {
            List<RetainingWallStandardRowSettings> sorted = RetainingWallStandardTable.Prepare(rows, wallType == RetainingWallType.Balanced);
            RetainingWallStandardTable.SelectBracket(sorted, height, out var low, out var high);
            RetainingWallSection section = new RetainingWallsSectionBuilder().BuildAtlas(
                wallType,
                new RetainingWallAnchor(low.Height, RetainingWallCommand.AtlasDimensions(low, wallType)),
                new RetainingWallAnchor(high.Height, RetainingWallCommand.AtlasDimensions(high, wallType)),
                height);
            // Shoelace sum. For the closed unit square (0,0),(1,0),(1,1),(0,1),(0,0) the terms are
            // 0, 1, 1, 0, which gives 2 and an area of 1.
            double twiceArea = 0.0;
            for (int i = 0; i < section.Outline.Count - 1; i++)
            {
                twiceArea += section.Outline[i].X * section.Outline[i + 1].Y - section.Outline[i + 1].X * section.Outline[i].Y;
            }
            // The absolute value makes the result independent of whether the outline runs
            // clockwise or counter-clockwise.
            return System.Math.Abs(twiceArea) / 2.0;
        }

        public static string FormatSquareMetres(double area, CultureInfo culture)
        {
            // Always three decimals; the culture decides only the decimal separator.
            return area.ToString("0.000", culture);
        }
    }
}
