// Stand-in for AutoCAD's Ellipse (Autodesk.AutoCAD.DatabaseServices): a full ellipse in the XY plane.
// Written by issue 5 only so that QueryAndMarkCommands.cs (RDAREA, issue 6) compiles. Not AutoCAD.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    [DrawingKind("ELLIPSE")]
    public sealed partial class Ellipse : Curve
    {
        public Point3d Center { get; set; }
        public Vector3d MajorAxis { get; set; }
        public double RadiusRatio { get; set; } = 1;
        public override bool Closed { get => true; set { } }
        public override Point3d StartPoint { get => Center + MajorAxis; set { } }
        public override Point3d EndPoint { get => StartPoint; set { } }
        internal override IList<Point3d> OutlinePoints()
        {
            Vector3d minor = new Vector3d(-MajorAxis.Y, MajorAxis.X, 0) * RadiusRatio;
            List<Point3d> pts = new List<Point3d>();
            for (int i = 0; i <= 72; i++)
            {
                double t = 2 * Math.PI * i / 72;
                pts.Add(Center + MajorAxis * Math.Cos(t) + minor * Math.Sin(t));
            }
            return pts;
        }
        internal override void Transform(Matrix3d m)
        {
            Point3d end = (Center + MajorAxis).TransformBy(m);
            Center = Center.TransformBy(m);
            MajorAxis = end - Center;
        }
        internal override void WriteFields(DrawingRecord r)
        {
            r.SetPoint("center", Center);
            r.SetPoint("major", new Point3d(MajorAxis.X, MajorAxis.Y, MajorAxis.Z));
            r.SetDouble("ratio", RadiusRatio);
        }
        internal override void ReadFields(DrawingRecord r)
        {
            Center = r.GetPoint("center");
            MajorAxis = r.GetPoint("major") - Point3d.Origin;
            RadiusRatio = r.GetDouble("ratio");
        }
    }
}
