// Stand-in for AutoCAD's curve projection and intersection (Autodesk.AutoCAD.DatabaseServices).
// Written by issue 5 only so that QueryAndMarkCommands.cs (RDAREA, issue 6) compiles: projection is done for curves
// lying in a plane parallel to the target plane; intersections are not in this minimum. Not AutoCAD.
using System;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum Intersect { OnBothOperands = 0, ExtendThis = 1, ExtendArgument = 2, ExtendBoth = 3 }

    public abstract partial class Curve
    {
        /// <summary>The curve moved along the plane's normal onto the plane (curves parallel to an XY plane).</summary>
        public virtual Curve GetOrthoProjectedCurve(Plane planeToProjectOn)
        {
            Vector3d n = planeToProjectOn.Normal.GetNormal();
            if (Math.Abs(Math.Abs(n.Z) - 1) > 1e-12 || OutlinePoints().Any(p => Math.Abs(p.Z - StartPoint.Z) > 1e-9))
                throw new AcException(ErrorStatus.NotImplementedYet, "Only curves parallel to an XY plane are projected by the stand-in.");
            return (Curve)GetTransformedCopy(Matrix3d.Displacement(new Vector3d(0, 0, planeToProjectOn.PointOnPlane.Z - StartPoint.Z)));
        }
    }

    public sealed partial class Line
    {
        public void IntersectWith(Entity entityPointer, Intersect intersectType, Point3dCollection points, IntPtr thisGraphicSystemMarker, IntPtr otherGraphicSystemMarker) =>
            throw new AcException(ErrorStatus.NotImplementedYet, "Intersections are not in the stand-in.");
    }
}
