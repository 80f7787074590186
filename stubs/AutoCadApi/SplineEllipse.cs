// Stand-in for AutoCAD's Spline and Ellipse (Autodesk.AutoCAD.DatabaseServices): a spline is kept by its fit points and
// drawn as the natural cubic spline through them (chord-length parameters); an ellipse is a full one. Not AutoCAD.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    [DrawingKind("SPLINE")]
    public sealed partial class Spline : Curve
    {
        private const int SamplesPerSpan = 64;
        private readonly List<Point3d> _fitPoints = new List<Point3d>();
        private bool _closed;
        public Spline() { }
        public override bool Closed { get => _closed; set => _closed = value; }
        public override Point3d StartPoint { get => _fitPoints.Count == 0 ? Point3d.Origin : _fitPoints[0]; set { } }
        public override Point3d EndPoint { get => _fitPoints.Count == 0 ? Point3d.Origin : _fitPoints[_closed ? 0 : _fitPoints.Count - 1]; set { } }

        /// <summary>Spans between fit points; the parameter runs along the chords (knot i = chord length up to fit point i).</summary>
        internal override IList<CurveSpan> Spans()
        {
            List<Point3d> p = _fitPoints.ToList();
            if (_closed && p.Count > 2) p.Add(p[0]);
            List<CurveSpan> spans = new List<CurveSpan>();
            if (p.Count < 2) return spans;
            int n = p.Count - 1;
            double[] u = new double[n + 1];
            for (int i = 1; i <= n; i++) u[i] = u[i - 1] + p[i].DistanceTo(p[i - 1]);
            double[] mx = SecondDerivatives(u, p.Select(q => q.X).ToArray());
            double[] my = SecondDerivatives(u, p.Select(q => q.Y).ToArray());
            double[] mz = SecondDerivatives(u, p.Select(q => q.Z).ToArray());
            for (int i = 0; i < n; i++)
            {
                int k = i;
                double h = u[k + 1] - u[k];
                if (h == 0) continue;
                double Eval(double[] m, double a, double b, double t) =>
                    (1 - t) * a + t * b + h * h / 6 * (((1 - t) * (1 - t) * (1 - t) - (1 - t)) * m[k] + (t * t * t - t) * m[k + 1]);
                spans.Add(new CurveSpan(new SampledPiece(t => t <= 0 ? p[k] : t >= 1 ? p[k + 1] :
                    new Point3d(Eval(mx, p[k].X, p[k + 1].X, t), Eval(my, p[k].Y, p[k + 1].Y, t), Eval(mz, p[k].Z, p[k + 1].Z, t)), SamplesPerSpan), u[k], u[k + 1]));
            }
            return spans;
        }

        /// <summary>Second derivatives of the natural cubic spline through (u, y): zero at both ends, tridiagonal solve inside.</summary>
        private static double[] SecondDerivatives(double[] u, double[] y)
        {
            int n = u.Length - 1;
            double[] m = new double[n + 1];
            if (n < 2) return m;
            double[] c = new double[n + 1], d = new double[n + 1];
            for (int i = 1; i < n; i++)
            {
                double h0 = u[i] - u[i - 1], h1 = u[i + 1] - u[i];
                if (h0 == 0 || h1 == 0) continue;
                double a = h0, b = 2 * (h0 + h1), cc = h1;
                double rhs = 6 * ((y[i + 1] - y[i]) / h1 - (y[i] - y[i - 1]) / h0);
                double denom = b - a * c[i - 1];
                c[i] = cc / denom;
                d[i] = (rhs - a * d[i - 1]) / denom;
            }
            for (int i = n - 1; i >= 1; i--) m[i] = d[i] - c[i] * m[i + 1];
            return m;
        }

        internal override IList<Point3d> OutlinePoints() => Tessellate();
        internal override void Transform(Matrix3d m) { for (int i = 0; i < _fitPoints.Count; i++) _fitPoints[i] = _fitPoints[i].TransformBy(m); }
        internal override Curve AtElevation(double z)
        {
            Spline copy = (Spline)Clone();
            for (int i = 0; i < copy._fitPoints.Count; i++) copy._fitPoints[i] = new Point3d(copy._fitPoints[i].X, copy._fitPoints[i].Y, z);
            return copy;
        }
        internal override void WriteFields(DrawingRecord r)
        {
            r.Set("closed", _closed ? "1" : "0");
            r.Set("fit", string.Join(";", _fitPoints.Select(q => DrawingRecord.Format(q.X) + "," + DrawingRecord.Format(q.Y) + "," + DrawingRecord.Format(q.Z))));
        }
        internal override void ReadFields(DrawingRecord r)
        {
            _closed = r.Get("closed") == "1";
            foreach (double[] xs in (r.Get("fit") ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(v => v.Split(',').Select(DrawingRecord.Parse).ToArray()))
                _fitPoints.Add(new Point3d(xs[0], xs[1], xs.Length > 2 ? xs[2] : 0));
        }
    }

    /// <summary>A full ellipse in a plane parallel to XY: centre, major axis vector and minor/major ratio.</summary>
    [DrawingKind("ELLIPSE")]
    public sealed partial class Ellipse : Curve
    {
        public Ellipse() { }
        public Point3d Center { get; set; }
        public Vector3d MajorAxis { get; set; } = Vector3d.XAxis;
        public double RadiusRatio { get; set; } = 1;
        /// <summary>
        /// Always reports closed, and the setter ignores its value, because no start or end angle
        /// is kept, whereas AutoCAD's Ellipse can also be an elliptical arc.
        /// </summary>
        public override bool Closed { get => true; set { } }
        public override Point3d StartPoint { get => Center + MajorAxis; set { } }
        public override Point3d EndPoint { get => StartPoint; set { } }
        private Point3d At(double angle)
        {
            // AutoCAD's Ellipse keeps its own Normal, but this stub has none and builds the minor
            // axis from the Z axis instead.
            Vector3d minor = Vector3d.ZAxis.CrossProduct(MajorAxis) * RadiusRatio;
            return Center + MajorAxis * Math.Cos(angle) + minor * Math.Sin(angle);
        }
        internal override IList<CurveSpan> Spans() => new[] { new CurveSpan(new SampledPiece(t => At(2 * Math.PI * t), 256), 0, 2 * Math.PI) };
        internal override IList<Point3d> OutlinePoints() => Tessellate();
        internal override void Transform(Matrix3d m)
        {
            Point3d major = (Center + MajorAxis).TransformBy(m);
            Center = Center.TransformBy(m);
            MajorAxis = major - Center;
        }
        internal override Curve AtElevation(double z)
        {
            Ellipse copy = (Ellipse)Clone();
            copy.Center = new Point3d(Center.X, Center.Y, z);
            return copy;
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
            Point3d major = r.GetPoint("major");
            MajorAxis = new Vector3d(major.X, major.Y, major.Z);
            RadiusRatio = r.Has("ratio") ? r.GetDouble("ratio") : 1;
        }
    }
}
