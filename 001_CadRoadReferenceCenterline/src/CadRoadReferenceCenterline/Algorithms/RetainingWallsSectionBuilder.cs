/*
 * BuildAtlas asks RetainingWallsInterpolator for the dimensions at the target height. It then
 * walks the outline in the order given in the remarks, with each point offset from the one before,
 * and ends at the heel, which Heel finds by intersecting the back line with the sloped base. The
 * result bundles the wall type, height, dimensions, closed outline and disclaimer. BaseSlope,
 * ToeHeight, ToeSlope, ToeWidth, FaceSlope, TopWidth and UpperBackSlope must always be present,
 * and Balanced walls also need BenchElevation, BenchWidth and LowerBackSlope. A missing key throws
 * KeyNotFoundException.
 */
using System;
using System.Collections.Generic;
using CadRoadReferenceCenterline.Domain;

namespace CadRoadReferenceCenterline.Algorithms
{
    /// <summary>
    /// 由两个图集锚点内插目标墙高的尺寸，并生成挡土墙断面外轮廓。
    /// </summary>
    /// <remarks>
    /// 坐标：墙趾底点为原点，x 自墙趾指向填土，y 向上，单位为米。坡率均为 1:m（每米高的水平距离），
    /// 正值使墙身向下加宽：墙趾坡、面坡的上端向填土侧退，上墙背、下墙背的下端伸向填土侧；
    /// BaseSlope 为基底的高/宽（1/X），正值表示墙踵低于墙趾。
    /// 轮廓顺序：0 墙趾底，1 墙趾顶，2 墙趾内角，3 墙顶前缘（y = 墙高），4 墙顶后缘，
    /// 重力式 5 墙踵；衡重式 5 衡重台根部（y = BenchElevation），6 衡重台外缘，7 墙踵；最后回到 0 闭合。
    /// </remarks>
    public sealed class RetainingWallsSectionBuilder
    {
        public const string SafetyDisclaimer =
            "断面仅按输入的标准断面尺寸插值绘制，未进行结构稳定、承载力、抗滑、抗倾覆或规范符合性验算，不得直接作为工程结论。";

        public RetainingWallSection BuildAtlas(RetainingWallType wallType, RetainingWallAnchor lowAnchor, RetainingWallAnchor highAnchor, double targetHeight)
        {
            IDictionary<string, double> dimensions = new RetainingWallsInterpolator().InterpolateAtlas(lowAnchor, highAnchor, targetHeight);
            double baseSlope = dimensions["BaseSlope"];
            double toeHeight = dimensions["ToeHeight"];

            List<Point2D> outline = new List<Point2D>();
            outline.Add(new Point2D(0.0, 0.0));
            // With ToeSlope 0.2 and ToeHeight 0.5, the toe top is at (0.1, 0.5).
            outline.Add(new Point2D(dimensions["ToeSlope"] * toeHeight, toeHeight));
            outline.Add(new Point2D(outline[1].X + dimensions["ToeWidth"], toeHeight));
            outline.Add(new Point2D(outline[2].X + dimensions["FaceSlope"] * (targetHeight - toeHeight), targetHeight));
            outline.Add(new Point2D(outline[3].X + dimensions["TopWidth"], targetHeight));

            double upperBackSlope = dimensions["UpperBackSlope"];
            if (wallType == RetainingWallType.Balanced)
            {
                double benchElevation = dimensions["BenchElevation"];
                // The upper back drops from the top back edge at y = height to the bench, moving
                // UpperBackSlope × (height − bench elevation) toward the fill.
                outline.Add(new Point2D(outline[4].X + upperBackSlope * (targetHeight - benchElevation), benchElevation));
                outline.Add(new Point2D(outline[5].X + dimensions["BenchWidth"], benchElevation));
                // Below the bench, the heel is found from the bench's outer edge using the lower
                // back slope.
                outline.Add(Heel(outline[6], dimensions["LowerBackSlope"], baseSlope));
            }
            else
            {
                outline.Add(Heel(outline[4], upperBackSlope, baseSlope));
            }

            // Repeats the first point so the outline is closed.
            outline.Add(outline[0]);
            return new RetainingWallSection(wallType, targetHeight, dimensions, outline, SafetyDisclaimer);
        }

        /// <summary>
        /// 墙背线 x = top.X + backSlope * (top.Y - y) 与基底线 y = -baseSlope * x 的交点。
        /// </summary>
        private static Point2D Heel(Point2D top, double backSlope, double baseSlope)
        {
            // Substituting y = −b·x into x = tx + s·(ty − y) gives x·(1 − s·b) = tx + s·ty. For
            // top (2.0, 3.0), s = 0.25 and b = 0.2, the denominator is 0.95 and the heel is
            // (2.8947, −0.5789). A denominator at or below 1e-9 throws.
            double denominator = 1.0 - backSlope * baseSlope;
            if (denominator <= 1e-9)
            {
                throw new InvalidOperationException("墙背坡与基底坡不相交，无法形成墙踵。");
            }

            double x = (top.X + backSlope * top.Y) / denominator;
            return new Point2D(x, -baseSlope * x);
        }
    }
}
