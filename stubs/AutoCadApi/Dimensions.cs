// Stand-in for AutoCAD's dimensions (Autodesk.AutoCAD.DatabaseServices): the two measured points, a point on the
// dimension line, the text (override) and the dimension variables set on the entity, kept in the drawing file with
// the measured value. The stand-in draws no dimension block. Not AutoCAD.
//   ROTATEDDIMENSION  handle=40  layer=0  xline1=0,0,0  xline2=10,0,0  dimline=5,3,0  rotation=0  measurement=10  text=1000 ...
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract partial class Dimension : Entity
    {
        public Point3d XLine1Point { get; set; }
        public Point3d XLine2Point { get; set; }
        public Point3d DimLinePoint { get; set; }
        /// <summary>Text shown instead of the measurement ("" shows the measurement).</summary>
        public string DimensionText { get; set; } = "";
        /// <summary>
        /// DimensionStyle is only stored here. The Dim* properties keep their own defaults and
        /// never take values from the style, and this id is not written to the drawing record. In
        /// AutoCAD, a dimension's variables follow its dimension style unless they are overridden
        /// on the entity.
        /// </summary>
        public ObjectId DimensionStyle { get; set; }
        public ObjectId TextStyleId { get; set; }
        public double Dimtxt { get; set; } = 2.5;
        public double Dimasz { get; set; } = 2.5;
        public double Dimtsz { get; set; }
        public bool Dimsah { get; set; }
        public int Dimtad { get; set; }
        public double Dimgap { get; set; } = 0.625;

        /// <summary>The dimension is kept as its points and variables; there is no block to rebuild.</summary>
        public void RecomputeDimensionBlock(bool forceUpdate) { }

        /// <summary>Unit direction of the dimension line.</summary>
        internal abstract Vector3d LineDirection { get; }
        internal double MeasuredValue => Math.Abs((XLine2Point - XLine1Point).DotProduct(LineDirection));

        private Point3d OnDimensionLine(Point3d p)
        {
            Vector3d u = LineDirection;
            return DimLinePoint + u * (p - DimLinePoint).DotProduct(u);
        }

        internal override IList<Point3d> OutlinePoints() =>
            new[] { XLine1Point, OnDimensionLine(XLine1Point), OnDimensionLine(XLine2Point), XLine2Point };

        internal override void Transform(Matrix3d m)
        {
            XLine1Point = XLine1Point.TransformBy(m);
            XLine2Point = XLine2Point.TransformBy(m);
            DimLinePoint = DimLinePoint.TransformBy(m);
        }

        internal override void WriteFields(DrawingRecord r)
        {
            r.SetPoint("xline1", XLine1Point);
            r.SetPoint("xline2", XLine2Point);
            r.SetPoint("dimline", DimLinePoint);
            r.SetDouble("measurement", MeasuredValue);
            r.Set("text", DimensionText);
            r.Set("style", TextStyleId.Target is TextStyleTableRecord s ? s.Name : "Standard");
            r.SetDouble("dimtxt", Dimtxt);
            r.SetDouble("dimasz", Dimasz);
            r.SetDouble("dimtsz", Dimtsz);
            r.Set("dimsah", Dimsah ? "1" : "0");
            r.Set("dimtad", Dimtad.ToString(System.Globalization.CultureInfo.InvariantCulture));
            r.SetDouble("dimgap", Dimgap);
        }

        internal override void ReadFields(DrawingRecord r)
        {
            XLine1Point = r.GetPoint("xline1");
            XLine2Point = r.GetPoint("xline2");
            DimLinePoint = r.GetPoint("dimline");
            DimensionText = r.Get("text") ?? "";
            if (r.Database != null && r.Has("style") && r.Database.TextStyleTable.Has(r.Get("style"))) TextStyleId = r.Database.TextStyleTable[r.Get("style")];
            if (r.Has("dimtxt")) Dimtxt = r.GetDouble("dimtxt");
            if (r.Has("dimasz")) Dimasz = r.GetDouble("dimasz");
            Dimtsz = r.GetDouble("dimtsz");
            Dimsah = r.Get("dimsah") == "1";
            if (r.Has("dimtad")) Dimtad = int.Parse(r.Get("dimtad"), System.Globalization.CultureInfo.InvariantCulture);
            if (r.Has("dimgap")) Dimgap = r.GetDouble("dimgap");
        }
    }

    /// <summary>A linear dimension measured along a fixed direction (Rotation, radians from the x axis).</summary>
    [DrawingKind("ROTATEDDIMENSION", DxfName = "DIMENSION")]
    public sealed partial class RotatedDimension : Dimension
    {
        public RotatedDimension() { }
        public RotatedDimension(double rotation, Point3d xLine1Point, Point3d xLine2Point, Point3d dimLinePoint, string dimensionText, ObjectId dimensionStyle)
        {
            Rotation = rotation;
            XLine1Point = xLine1Point;
            XLine2Point = xLine2Point;
            DimLinePoint = dimLinePoint;
            DimensionText = dimensionText ?? "";
            DimensionStyle = dimensionStyle;
        }
        public double Rotation { get; set; }
        internal override Vector3d LineDirection => new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0);
        internal override void Transform(Matrix3d m)
        {
            Vector3d u = LineDirection.TransformBy(m);
            base.Transform(m);
            Rotation = Math.Atan2(u.Y, u.X);
        }
        internal override void WriteFields(DrawingRecord r) { r.SetDouble("rotation", Rotation); base.WriteFields(r); }
        internal override void ReadFields(DrawingRecord r) { Rotation = r.GetDouble("rotation"); base.ReadFields(r); }
    }

    /// <summary>A linear dimension measured along the line through its two points.</summary>
    [DrawingKind("ALIGNEDDIMENSION", DxfName = "DIMENSION")]
    public sealed partial class AlignedDimension : Dimension
    {
        public AlignedDimension() { }
        public AlignedDimension(Point3d xLine1Point, Point3d xLine2Point, Point3d dimLinePoint, string dimensionText, ObjectId dimensionStyle)
        {
            XLine1Point = xLine1Point;
            XLine2Point = xLine2Point;
            DimLinePoint = dimLinePoint;
            DimensionText = dimensionText ?? "";
            DimensionStyle = dimensionStyle;
        }
        internal override Vector3d LineDirection
        {
            get
            {
                Vector3d d = new Vector3d(XLine2Point.X - XLine1Point.X, XLine2Point.Y - XLine1Point.Y, 0);
                return d.Length == 0 ? Vector3d.XAxis : d.GetNormal();
            }
        }
    }
}
