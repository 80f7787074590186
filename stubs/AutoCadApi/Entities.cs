// Stand-in for AutoCAD's entity classes (Autodesk.AutoCAD.DatabaseServices): plain geometry kept in memory,
// written to and read from the stand-in's text drawing format. Not AutoCAD.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; _set = true; }
        public Point3d MinPoint { get; private set; }
        public Point3d MaxPoint { get; private set; }
        public void AddPoint(Point3d p)
        {
            if (!_set) { MinPoint = p; MaxPoint = p; _set = true; return; }
            MinPoint = new Point3d(Math.Min(MinPoint.X, p.X), Math.Min(MinPoint.Y, p.Y), Math.Min(MinPoint.Z, p.Z));
            MaxPoint = new Point3d(Math.Max(MaxPoint.X, p.X), Math.Max(MaxPoint.Y, p.Y), Math.Max(MaxPoint.Z, p.Z));
        }
        public void AddExtents(Extents3d other) { AddPoint(other.MinPoint); AddPoint(other.MaxPoint); }
        private bool _set;
        internal static Extents3d Of(IEnumerable<Point3d> points)
        {
            Extents3d e = new Extents3d();
            foreach (Point3d p in points) e.AddPoint(p);
            return e;
        }
    }

    public abstract partial class Entity : DBObject
    {
        private string _layer;
        protected Entity() { Color = Color.FromColorIndex(ColorMethod.ByLayer, 256); }
        public string Layer
        {
            get => _layer ?? (Database == null ? "0" : ((LayerTableRecord)Database.Clayer.Target).Name);
            set
            {
                if (Database != null && !Database.LayerTable.Has(value)) throw new AcException(ErrorStatus.KeyNotFound, "Layer not found: " + value);
                _layer = value;
            }
        }
        public ObjectId LayerId
        {
            get => Database == null || Database.LayerTable.Find(Layer) == null ? ObjectId.Null : Database.LayerTable[Layer];
            set => _layer = ((LayerTableRecord)value.Target).Name;
        }
        public Color Color { get; set; }
        public short ColorIndex { get => Color.ColorIndex; set => Color = Color.FromIndex(value); }
        public string Linetype { get; set; } = "ByLayer";
        public bool Visible { get; set; } = true;
        public virtual Extents3d GeometricExtents => Extents3d.Of(OutlinePoints());
        public virtual void TransformBy(Matrix3d transform) { AssertWrite(); Transform(transform); }
        public virtual Entity GetTransformedCopy(Matrix3d transform) { Entity copy = (Entity)Clone(); copy.Transform(transform); return copy; }
        public virtual object Clone() { Entity copy = DrawingFile.CloneEntity(this); return copy; }
        /// <summary>
        /// Both overloads do nothing here, whereas AutoCAD copies the database's current layer,
        /// color, linetype and other defaults onto the entity. An entity with no layer of its own
        /// still reports the current layer through the Layer getter.
        /// </summary>
        public void SetDatabaseDefaults() { }
        public void SetDatabaseDefaults(Database database) { }
        public void SetPropertiesFrom(Entity other) { _layer = other.Layer; Color = other.Color; Linetype = other.Linetype; }

        internal bool IsOnLockedLayer => Database?.LayerTable.Find(Layer) is LayerTableRecord layer && layer.IsLocked;
        internal string StoredLayer { get => _layer; set => _layer = value; }

        /// <summary>Points that trace the entity's shape (for picking, window selection and plotting).</summary>
        internal abstract IList<Point3d> OutlinePoints();
        internal abstract void Transform(Matrix3d m);
        internal abstract void WriteFields(DrawingRecord record);
        internal abstract void ReadFields(DrawingRecord record);

        internal virtual double DistanceToPoint(Point3d p)
        {
            IList<Point3d> pts = OutlinePoints();
            if (pts.Count == 1) return p.DistanceTo(pts[0]);
            double best = double.MaxValue;
            for (int i = 0; i + 1 < pts.Count; i++) best = Math.Min(best, DistanceToSegment(p, pts[i], pts[i + 1]));
            return best;
        }

        internal static double DistanceToSegment(Point3d p, Point3d a, Point3d b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, len2 = dx * dx + dy * dy;
            double t = len2 == 0 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2));
            double x = a.X + t * dx - p.X, y = a.Y + t * dy - p.Y;
            return Math.Sqrt(x * x + y * y);
        }

        internal static IList<Point3d> ArcPoints(Point3d center, double radius, double start, double end)
        {
            while (end <= start) end += 2 * Math.PI;
            int n = Math.Max(4, (int)Math.Ceiling((end - start) / (Math.PI / 36)));
            List<Point3d> pts = new List<Point3d>();
            for (int i = 0; i <= n; i++)
            {
                double a = start + (end - start) * i / n;
                pts.Add(new Point3d(center.X + radius * Math.Cos(a), center.Y + radius * Math.Sin(a), center.Z));
            }
            return pts;
        }
    }

    public abstract partial class Curve : Entity
    {
        public abstract Point3d StartPoint { get; set; }
        public abstract Point3d EndPoint { get; set; }
        public virtual bool Closed { get => false; set { } }
        public virtual double Area => 0;
    }

    [DrawingKind("LINE")]
    public sealed partial class Line : Curve
    {
        public Line() { }
        public Line(Point3d start, Point3d end) { StartPoint = start; EndPoint = end; }
        public override Point3d StartPoint { get; set; }
        public override Point3d EndPoint { get; set; }
        public double Length => StartPoint.DistanceTo(EndPoint);
        public double Angle => (EndPoint - StartPoint).Length == 0 ? 0 : new Vector2d(EndPoint.X - StartPoint.X, EndPoint.Y - StartPoint.Y).Angle;
        internal override IList<Point3d> OutlinePoints() => new[] { StartPoint, EndPoint };
        internal override void Transform(Matrix3d m) { StartPoint = StartPoint.TransformBy(m); EndPoint = EndPoint.TransformBy(m); }
        internal override void WriteFields(DrawingRecord r) { r.SetPoint("start", StartPoint); r.SetPoint("end", EndPoint); }
        internal override void ReadFields(DrawingRecord r) { StartPoint = r.GetPoint("start"); EndPoint = r.GetPoint("end"); }
    }

    [DrawingKind("CIRCLE")]
    public sealed partial class Circle : Curve
    {
        public Circle() { }
        /// <summary>
        /// The normal is ignored, so the circle always lies in a plane parallel to XY, whereas
        /// AutoCAD keeps the given normal.
        /// </summary>
        public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Radius = radius; }
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public override Point3d StartPoint { get => new Point3d(Center.X + Radius, Center.Y, Center.Z); set { } }
        public override Point3d EndPoint { get => StartPoint; set { } }
        public override bool Closed { get => true; set { } }
        public override double Area => Math.PI * Radius * Radius;
        internal override IList<Point3d> OutlinePoints() => ArcPoints(Center, Radius, 0, 2 * Math.PI);
        internal override void Transform(Matrix3d m)
        {
            Point3d edge = new Point3d(Center.X + Radius, Center.Y, Center.Z).TransformBy(m);
            Center = Center.TransformBy(m);
            Radius = Center.DistanceTo(edge);
        }
        internal override void WriteFields(DrawingRecord r) { r.SetPoint("center", Center); r.SetDouble("radius", Radius); }
        internal override void ReadFields(DrawingRecord r) { Center = r.GetPoint("center"); Radius = r.GetDouble("radius"); }
    }

    [DrawingKind("ARC")]
    public sealed partial class Arc : Curve
    {
        public Arc() { }
        public Arc(Point3d center, double radius, double startAngle, double endAngle)
        { Center = center; Radius = radius; StartAngle = startAngle; EndAngle = endAngle; }
        /// <summary>
        /// The normal is dropped here as well, unlike AutoCAD.
        /// </summary>
        public Arc(Point3d center, Vector3d normal, double radius, double startAngle, double endAngle) : this(center, radius, startAngle, endAngle) { }
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }
        public double TotalAngle { get { double d = EndAngle - StartAngle; while (d <= 0) d += 2 * Math.PI; return d; } }
        public double Length => Radius * TotalAngle;
        public override Point3d StartPoint { get => PointAt(StartAngle); set { } }
        public override Point3d EndPoint { get => PointAt(EndAngle); set { } }
        private Point3d PointAt(double a) => new Point3d(Center.X + Radius * Math.Cos(a), Center.Y + Radius * Math.Sin(a), Center.Z);
        internal override IList<Point3d> OutlinePoints() => ArcPoints(Center, Radius, StartAngle, EndAngle);
        internal override void Transform(Matrix3d m)
        {
            Point3d s = StartPoint.TransformBy(m), e = EndPoint.TransformBy(m);
            Center = Center.TransformBy(m);
            Radius = Center.DistanceTo(s);
            StartAngle = Math.Atan2(s.Y - Center.Y, s.X - Center.X);
            EndAngle = Math.Atan2(e.Y - Center.Y, e.X - Center.X);
        }
        internal override void WriteFields(DrawingRecord r)
        { r.SetPoint("center", Center); r.SetDouble("radius", Radius); r.SetDouble("start", StartAngle); r.SetDouble("end", EndAngle); }
        internal override void ReadFields(DrawingRecord r)
        { Center = r.GetPoint("center"); Radius = r.GetDouble("radius"); StartAngle = r.GetDouble("start"); EndAngle = r.GetDouble("end"); }
    }

    /// <summary>Light-weight polyline (LWPOLYLINE): 2D vertices with bulges.</summary>
    [DrawingKind("LWPOLYLINE")]
    public sealed partial class Polyline : Curve
    {
        private readonly List<Point2d> _points = new List<Point2d>();
        private readonly List<double> _bulges = new List<double>();
        private readonly List<double> _startWidths = new List<double>(), _endWidths = new List<double>();
        private bool _closed;
        public Polyline() { }
        public Polyline(int vertices) { }
        public int NumberOfVertices => _points.Count;
        public double Elevation { get; set; }
        /// <summary>
        /// The value is only stored. In AutoCAD, setting it changes every segment's start and end
        /// widths; here the per-vertex widths stay as they are.
        /// </summary>
        public double ConstantWidth { get; set; }
        public override bool Closed { get => _closed; set => _closed = value; }
        public void AddVertexAt(int index, Point2d point, double bulge, double startWidth, double endWidth)
        { _points.Insert(index, point); _bulges.Insert(index, bulge); _startWidths.Insert(index, startWidth); _endWidths.Insert(index, endWidth); }
        public void RemoveVertexAt(int index) { _points.RemoveAt(index); _bulges.RemoveAt(index); _startWidths.RemoveAt(index); _endWidths.RemoveAt(index); }
        public double GetStartWidthAt(int index) => _startWidths[index];
        public double GetEndWidthAt(int index) => _endWidths[index];
        public Point2d GetPoint2dAt(int index) => _points[index];
        public Point3d GetPoint3dAt(int index) => new Point3d(_points[index].X, _points[index].Y, Elevation);
        public void SetPointAt(int index, Point2d point) => _points[index] = point;
        public double GetBulgeAt(int index) => _bulges[index];
        public void SetBulgeAt(int index, double bulge) => _bulges[index] = bulge;
        public override Point3d StartPoint { get => _points.Count == 0 ? Point3d.Origin : GetPoint3dAt(0); set { } }
        public override Point3d EndPoint { get => _points.Count == 0 ? Point3d.Origin : GetPoint3dAt(_closed ? 0 : _points.Count - 1); set { } }
        /// <summary>
        /// Length is summed over the chord outline, so a bulged segment comes out slightly shorter
        /// than the true arc length AutoCAD returns. Area below uses the same outline.
        /// </summary>
        public double Length
        {
            get
            {
                IList<Point3d> pts = OutlinePoints();
                double length = 0;
                for (int i = 0; i + 1 < pts.Count; i++) length += pts[i].DistanceTo(pts[i + 1]);
                return length;
            }
        }
        public override double Area
        {
            get
            {
                IList<Point3d> pts = OutlinePoints();
                double a = 0;
                for (int i = 0; i + 1 < pts.Count; i++) a += pts[i].X * pts[i + 1].Y - pts[i + 1].X * pts[i].Y;
                if (pts.Count > 0) a += pts[pts.Count - 1].X * pts[0].Y - pts[0].X * pts[pts.Count - 1].Y;
                return Math.Abs(a) / 2;
            }
        }
        internal override IList<Point3d> OutlinePoints()
        {
            List<Point3d> pts = new List<Point3d>();
            int segments = _closed ? _points.Count : _points.Count - 1;
            if (_points.Count > 0) pts.Add(GetPoint3dAt(0));
            for (int i = 0; i < segments; i++)
            {
                Point3d a = GetPoint3dAt(i), b = GetPoint3dAt((i + 1) % _points.Count);
                double bulge = _bulges[i];
                if (Math.Abs(bulge) < 1e-12) { pts.Add(b); continue; }
                double chord = a.DistanceTo(b), sweep = 4 * Math.Atan(bulge), radius = chord / (2 * Math.Sin(Math.Abs(sweep) / 2));
                double mx = (a.X + b.X) / 2, my = (a.Y + b.Y) / 2, h = radius * Math.Cos(Math.Abs(sweep) / 2);
                double nx = -(b.Y - a.Y) / chord, ny = (b.X - a.X) / chord;
                double sign = bulge > 0 ? 1 : -1;
                Point3d c = new Point3d(mx + sign * nx * h * (Math.Abs(sweep) > Math.PI ? -1 : 1), my + sign * ny * h * (Math.Abs(sweep) > Math.PI ? -1 : 1), Elevation);
                double start = Math.Atan2(a.Y - c.Y, a.X - c.X);
                int n = Math.Max(2, (int)Math.Ceiling(Math.Abs(sweep) / (Math.PI / 36)));
                for (int k = 1; k <= n; k++)
                {
                    double t = start + sweep * k / n;
                    pts.Add(k == n ? b : new Point3d(c.X + radius * Math.Cos(t), c.Y + radius * Math.Sin(t), Elevation));
                }
            }
            return pts;
        }
        /// <summary>
        /// Only the X and Y of each vertex follow the matrix; Elevation and the bulges are left
        /// unchanged. AutoCAD also moves the elevation and flips bulge signs when the matrix
        /// mirrors.
        /// </summary>
        internal override void Transform(Matrix3d m)
        {
            for (int i = 0; i < _points.Count; i++)
            {
                Point3d p = GetPoint3dAt(i).TransformBy(m);
                _points[i] = new Point2d(p.X, p.Y);
            }
        }
        internal override void WriteFields(DrawingRecord r)
        {
            r.Set("closed", _closed ? "1" : "0");
            if (Elevation != 0) r.SetDouble("elevation", Elevation);
            r.Set("vertices", string.Join(";", _points.Select((p, i) => DrawingRecord.Format(p.X) + "," + DrawingRecord.Format(p.Y) +
                (_bulges[i] == 0 && _startWidths[i] == 0 && _endWidths[i] == 0 ? "" : "," + DrawingRecord.Format(_bulges[i])) +
                (_startWidths[i] == 0 && _endWidths[i] == 0 ? "" : "," + DrawingRecord.Format(_startWidths[i]) + "," + DrawingRecord.Format(_endWidths[i])))));
        }
        internal override void ReadFields(DrawingRecord r)
        {
            _closed = r.Get("closed") == "1";
            Elevation = r.GetDouble("elevation");
            foreach (string v in (r.Get("vertices") ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                double[] xs = v.Split(',').Select(DrawingRecord.Parse).ToArray();
                AddVertexAt(_points.Count, new Point2d(xs[0], xs[1]), xs.Length > 2 ? xs[2] : 0, xs.Length > 4 ? xs[3] : 0, xs.Length > 4 ? xs[4] : 0);
            }
        }
    }

    public enum TextHorizontalMode { TextLeft = 0, TextCenter = 1, TextRight = 2, TextAlign = 3, TextMid = 4, TextFit = 5 }
    public enum TextVerticalMode { TextBase = 0, TextBottom = 1, TextVerticalMid = 2, TextTop = 3 }
    public enum AttachmentPoint { TopLeft = 1, TopCenter = 2, TopRight = 3, MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6, BottomLeft = 7, BottomCenter = 8, BottomRight = 9 }

    [DrawingKind("TEXT")]
    public partial class DBText : Entity
    {
        public Point3d Position { get; set; }
        public Point3d AlignmentPoint { get; set; }
        public string TextString { get; set; } = "";
        public double Height { get; set; } = 2.5;
        public double Rotation { get; set; }
        public double WidthFactor { get; set; } = 1;
        public ObjectId TextStyleId { get; set; }
        public TextHorizontalMode HorizontalMode { get; set; }
        public TextVerticalMode VerticalMode { get; set; }
        public bool IsDefaultAlignment => HorizontalMode == TextHorizontalMode.TextLeft && VerticalMode == TextVerticalMode.TextBase;
        public string TextStyleName => TextStyleId.Target is TextStyleTableRecord s ? s.Name : "Standard";
        /// <summary>Places the insertion point (left end of the baseline) from the alignment point.</summary>
        public void AdjustAlignment(Database database) { if (!IsDefaultAlignment) Position = OutlinePoints()[0]; }
        /// <summary>
        /// The width is guessed as 0.8 of the height per character, whereas AutoCAD measures the
        /// font's glyphs. Extents, picking and AdjustAlignment are therefore approximate here.
        /// </summary>
        internal double ApproximateWidth => TextString.Length * Height * WidthFactor * 0.8;
        internal override IList<Point3d> OutlinePoints()
        {
            Point3d origin = IsDefaultAlignment ? Position : AlignmentPoint;
            double w = ApproximateWidth, h = Height;
            double dx = HorizontalMode == TextHorizontalMode.TextCenter || HorizontalMode == TextHorizontalMode.TextMid ? -w / 2 : HorizontalMode == TextHorizontalMode.TextRight ? -w : 0;
            double dy = VerticalMode == TextVerticalMode.TextVerticalMid || HorizontalMode == TextHorizontalMode.TextMid ? -h / 2 : VerticalMode == TextVerticalMode.TextTop ? -h : 0;
            double c = Math.Cos(Rotation), s = Math.Sin(Rotation);
            Point3d P(double x, double y) => new Point3d(origin.X + (x + dx) * c - (y + dy) * s, origin.Y + (x + dx) * s + (y + dy) * c, origin.Z);
            return new[] { P(0, 0), P(w, 0), P(w, h), P(0, h), P(0, 0) };
        }
        internal override double DistanceToPoint(Point3d p) => InsideOrDistance(OutlinePoints(), p);
        internal static double InsideOrDistance(IList<Point3d> box, Point3d p)
        {
            Extents3d e = Extents3d.Of(box);
            if (p.X >= e.MinPoint.X && p.X <= e.MaxPoint.X && p.Y >= e.MinPoint.Y && p.Y <= e.MaxPoint.Y) return 0;
            double best = double.MaxValue;
            for (int i = 0; i + 1 < box.Count; i++) best = Math.Min(best, DistanceToSegment(p, box[i], box[i + 1]));
            return best;
        }
        /// <summary>
        /// Height and WidthFactor are not scaled, unlike AutoCAD's TransformBy; only the position,
        /// the alignment point and the rotation follow the matrix.
        /// </summary>
        internal override void Transform(Matrix3d m)
        {
            Point3d x = new Point3d(Position.X + Math.Cos(Rotation), Position.Y + Math.Sin(Rotation), Position.Z).TransformBy(m);
            Position = Position.TransformBy(m);
            AlignmentPoint = AlignmentPoint.TransformBy(m);
            Rotation = Math.Atan2(x.Y - Position.Y, x.X - Position.X);
        }
        internal override void WriteFields(DrawingRecord r)
        {
            r.SetPoint("position", Position);
            if (!IsDefaultAlignment) { r.SetPoint("align", AlignmentPoint); r.Set("hmode", HorizontalMode.ToString()); r.Set("vmode", VerticalMode.ToString()); }
            r.SetDouble("height", Height);
            if (Rotation != 0) r.SetDouble("rotation", Rotation);
            if (WidthFactor != 1) r.SetDouble("width", WidthFactor);
            r.Set("style", TextStyleName);
            r.Set("text", TextString);
        }
        internal override void ReadFields(DrawingRecord r)
        {
            Position = r.GetPoint("position");
            AlignmentPoint = r.Has("align") ? r.GetPoint("align") : Position;
            if (r.Has("hmode")) HorizontalMode = (TextHorizontalMode)Enum.Parse(typeof(TextHorizontalMode), r.Get("hmode"));
            if (r.Has("vmode")) VerticalMode = (TextVerticalMode)Enum.Parse(typeof(TextVerticalMode), r.Get("vmode"));
            Height = r.GetDouble("height");
            Rotation = r.GetDouble("rotation");
            WidthFactor = r.Has("width") ? r.GetDouble("width") : 1;
            r.PendingStyle = r.Get("style");
            TextString = r.Get("text") ?? "";
        }
    }

    [DrawingKind("MTEXT")]
    public sealed partial class MText : Entity
    {
        public Point3d Location { get; set; }
        public string Contents { get; set; } = "";
        /// <summary>
        /// Only paragraph breaks are converted here, whereas AutoCAD's Text also strips the other
        /// formatting codes.
        /// </summary>
        public string Text => Contents.Replace("\\P", "\n");
        public double TextHeight { get; set; } = 2.5;
        public double Width { get; set; }
        public double Rotation { get; set; }
        public ObjectId TextStyleId { get; set; }
        public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;
        public string TextStyleName => TextStyleId.Target is TextStyleTableRecord s ? s.Name : "Standard";
        /// <summary>
        /// The box ignores Rotation, unlike AutoCAD's extents of rotated multiline text.
        /// </summary>
        internal override IList<Point3d> OutlinePoints()
        {
            string[] lines = Text.Split('\n');
            double h = TextHeight * (lines.Length * 1.667 - 0.667);
            double w = Width > 0 ? Width : lines.Max(l => l.Length) * TextHeight * 0.8;
            int a = (int)Attachment - 1;
            double dx = -(a % 3) * w / 2, dy = (a / 3) * h / 2;
            Point3d o = Location;
            return new[] { new Point3d(o.X + dx, o.Y + dy, o.Z), new Point3d(o.X + dx + w, o.Y + dy, o.Z),
                new Point3d(o.X + dx + w, o.Y + dy - h, o.Z), new Point3d(o.X + dx, o.Y + dy - h, o.Z), new Point3d(o.X + dx, o.Y + dy, o.Z) };
        }
        internal override double DistanceToPoint(Point3d p) => DBText.InsideOrDistance(OutlinePoints(), p);
        /// <summary>
        /// Only Location moves; AutoCAD also scales the height and width and turns the rotation.
        /// </summary>
        internal override void Transform(Matrix3d m) { Location = Location.TransformBy(m); }
        internal override void WriteFields(DrawingRecord r)
        {
            r.SetPoint("location", Location); r.SetDouble("height", TextHeight);
            if (Width != 0) r.SetDouble("width", Width);
            if (Rotation != 0) r.SetDouble("rotation", Rotation);
            r.Set("attach", Attachment.ToString()); r.Set("style", TextStyleName); r.Set("text", Contents);
        }
        internal override void ReadFields(DrawingRecord r)
        {
            Location = r.GetPoint("location"); TextHeight = r.GetDouble("height"); Width = r.GetDouble("width"); Rotation = r.GetDouble("rotation");
            if (r.Has("attach")) Attachment = (AttachmentPoint)Enum.Parse(typeof(AttachmentPoint), r.Get("attach"));
            r.PendingStyle = r.Get("style"); Contents = r.Get("text") ?? "";
        }
    }

    [DrawingKind("POINT")]
    public sealed partial class DBPoint : Entity
    {
        public DBPoint() { }
        public DBPoint(Point3d position) { Position = position; }
        public Point3d Position { get; set; }
        internal override IList<Point3d> OutlinePoints() => new[] { Position };
        internal override void Transform(Matrix3d m) { Position = Position.TransformBy(m); }
        internal override void WriteFields(DrawingRecord r) => r.SetPoint("position", Position);
        internal override void ReadFields(DrawingRecord r) => Position = r.GetPoint("position");
    }
}
