// Stand-in for AutoCAD's Plane (Autodesk.AutoCAD.Geometry): disposable, with plane parameters of points.
// Written by issue 5 only so that QueryAndMarkCommands.cs (RDAREA, issue 6) compiles. Not AutoCAD.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public sealed partial class Plane : IDisposable
    {
        /// <summary>The point's coordinates in the plane (for planes parallel to XY: offsets from the plane's origin).</summary>
        public Point2d ParameterOf(Point3d point)
        {
            if (Math.Abs(Math.Abs(Normal.GetNormal().Z) - 1) > 1e-12)
                throw new Runtime.Exception(Runtime.ErrorStatus.NotImplementedYet, "Only planes parallel to XY are in the stand-in.");
            return new Point2d(point.X - PointOnPlane.X, point.Y - PointOnPlane.Y);
        }

        public void Dispose() { }
    }
}
