// Stand-in for AutoCAD's Autodesk.AutoCAD.BoundaryRepresentation (assembly acdbmgdbrep): the boundary of a region and
// whether a point lies inside it. Not AutoCAD.
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.BoundaryRepresentation
{
    public enum PointContainment { Inside = 0, Outside = 1, OnBoundary = 2 }

    public sealed class Brep : IDisposable
    {
        private readonly Region _region;

        public Brep(Entity entity)
        {
            _region = entity as Region ?? throw new AcException(ErrorStatus.NotApplicable, "The stand-in has boundary representations of regions only.");
        }

        /// <summary>Where the point lies; returns the boundary representation that holds it.</summary>
        public object GetPointContainment(Point3d point, out PointContainment containment)
        {
            int c = _region.Containment(point);
            containment = c > 0 ? PointContainment.Inside : c == 0 ? PointContainment.OnBoundary : PointContainment.Outside;
            return this;
        }

        public void Dispose() { }
    }
}
