// Stand-in for AutoCAD's distance queries on curves (Autodesk.AutoCAD.DatabaseServices), measured along the curve's
// traced outline (a polyline's arcs as short chords); the parameter counts outline points, i.e. a polyline's vertex
// index when it has no arcs. Written by issue 10 only for RDWALLELEVATION's alignment and terrain polylines; curve
// geometry is issue 6's. Not AutoCAD.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract partial class Curve
    {
        public double EndParam => Math.Max(0, OutlinePoints().Count - 1);

        public double GetDistanceAtParameter(double value)
        {
            IList<Point3d> pts = OutlinePoints();
            if (value < -1e-9 || value > pts.Count - 1 + 1e-9) throw new AcException(ErrorStatus.InvalidInput, "The parameter is not on the curve.");
            double distance = 0;
            for (int i = 0; i + 1 < pts.Count && i < value; i++)
                distance += pts[i].DistanceTo(pts[i + 1]) * Math.Min(1.0, value - i);
            return distance;
        }

        public Point3d GetPointAtDist(double value)
        {
            IList<Point3d> pts = OutlinePoints();
            double walked = 0;
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                double length = pts[i].DistanceTo(pts[i + 1]);
                if (value <= walked + length + 1e-9 && value >= -1e-9)
                {
                    double t = length == 0 ? 0 : Math.Max(0, Math.Min(1, (value - walked) / length));
                    return pts[i] + (pts[i + 1] - pts[i]) * t;
                }
                walked += length;
            }
            throw new AcException(ErrorStatus.InvalidInput, "The distance is not on the curve.");
        }

        /// <summary>The distance along the curve to the point of it nearest to the given point (in plan).</summary>
        public double GetDistAtPoint(Point3d point)
        {
            Nearest(point, out _, out double distance);
            return distance;
        }

        /// <summary>The point of the curve nearest to the given point seen along the direction (the z axis: in plan).</summary>
        public Point3d GetClosestPointTo(Point3d givenPoint, Vector3d direction, bool extend)
        {
            Nearest(givenPoint, out Point3d closest, out _);
            return closest;
        }

        private void Nearest(Point3d p, out Point3d closest, out double distanceAlong)
        {
            IList<Point3d> pts = OutlinePoints();
            if (pts.Count == 0) throw new AcException(ErrorStatus.InvalidInput, "The curve has no points.");
            closest = pts[0];
            distanceAlong = 0;
            double best = double.MaxValue, walked = 0;
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                Point3d a = pts[i], b = pts[i + 1];
                double dx = b.X - a.X, dy = b.Y - a.Y, len2 = dx * dx + dy * dy, length = a.DistanceTo(b);
                double t = len2 == 0 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2));
                Point3d foot = a + (b - a) * t;
                double d = Math.Sqrt((p.X - foot.X) * (p.X - foot.X) + (p.Y - foot.Y) * (p.Y - foot.Y));
                if (d < best) { best = d; closest = foot; distanceAlong = walked + length * t; }
                walked += length;
            }
        }
    }
}
