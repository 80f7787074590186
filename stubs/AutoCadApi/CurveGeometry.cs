// Stand-in for AutoCAD's curve geometry (Autodesk.AutoCAD.DatabaseServices.Curve and the curve kinds): parameters,
// distances along the curve, closest points, projection on a plane and intersections, done with plain plane geometry
// over straight segments, circular arcs and finely sampled smooth spans. Not AutoCAD.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// AutoCAD's Intersect also has ExtendThis, ExtendArgument and ExtendBoth, which extend an
    /// operand before intersecting. This stub has only OnBothOperands, so IntersectWith always
    /// works on the curves as drawn.
    /// </summary>
    public enum Intersect { OnBothOperands = 0 }

    /// <summary>One stretch of a curve, walked by t from 0 to 1: a straight segment, a circular arc or a sampled span.</summary>
    internal abstract class CurvePiece
    {
        public abstract double Length { get; }
        public abstract Point3d At(double t);
        public virtual double DistanceAt(double t) => Clamp(t) * Length;
        public virtual double TAt(double distance) => Length == 0 ? 0 : Clamp(distance / Length);
        /// <summary>t of the point nearest p, measured in XY only when planar.</summary>
        public abstract double ClosestT(Point3d p, bool planar);
        /// <summary>Points from At(0) to At(1) that follow the piece closely.</summary>
        public abstract IList<Point3d> Tessellate();
        internal static double Clamp(double t) => t < 0 ? 0 : t > 1 ? 1 : t;
        internal static double Distance(Point3d a, Point3d b, bool planar) =>
            planar ? Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y)) : a.DistanceTo(b);
    }

    internal sealed class SegmentPiece : CurvePiece
    {
        public SegmentPiece(Point3d a, Point3d b) { A = a; B = b; }
        public Point3d A { get; }
        public Point3d B { get; }
        public override double Length => A.DistanceTo(B);
        public override Point3d At(double t) => t <= 0 ? A : t >= 1 ? B : A + (B - A) * t;
        public override double ClosestT(Point3d p, bool planar)
        {
            Vector3d d = B - A, w = p - A;
            double dd = d.X * d.X + d.Y * d.Y + (planar ? 0 : d.Z * d.Z);
            double dw = d.X * w.X + d.Y * w.Y + (planar ? 0 : d.Z * w.Z);
            return dd == 0 ? 0 : Clamp(dw / dd);
        }
        public override IList<Point3d> Tessellate() => new[] { A, B };
    }

    /// <summary>A circular arc in a plane parallel to XY; a positive sweep turns counter-clockwise.</summary>
    internal sealed class ArcPiece : CurvePiece
    {
        public ArcPiece(Point3d center, double radius, double startAngle, double sweep)
        { Center = center; Radius = radius; StartAngle = startAngle; Sweep = sweep; }
        public Point3d Center { get; }
        public double Radius { get; }
        public double StartAngle { get; }
        public double Sweep { get; }
        public override double Length => Radius * Math.Abs(Sweep);
        public override Point3d At(double t)
        {
            double a = StartAngle + Sweep * Clamp(t);
            return new Point3d(Center.X + Radius * Math.Cos(a), Center.Y + Radius * Math.Sin(a), Center.Z);
        }

        /// <summary>Where the direction from the centre to p falls along the sweep (0..1), or NaN outside it (with a small slack).</summary>
        public double TOfDirection(Point3d p, double slack)
        {
            if (Sweep == 0) return 0;
            double rel = (Math.Atan2(p.Y - Center.Y, p.X - Center.X) - StartAngle) * Math.Sign(Sweep);
            rel %= 2 * Math.PI;
            if (rel < 0) rel += 2 * Math.PI;
            double span = Math.Abs(Sweep);
            if (rel <= span + slack) return Clamp(rel / span);
            if (rel >= 2 * Math.PI - slack) return 0;
            return double.NaN;
        }

        public override double ClosestT(Point3d p, bool planar)
        {
            double t = TOfDirection(p, 0);
            if (!double.IsNaN(t)) return t;
            return Distance(p, At(0), planar) <= Distance(p, At(1), planar) ? 0 : 1;
        }

        public override IList<Point3d> Tessellate()
        {
            int n = Math.Max(1, (int)Math.Ceiling(Math.Abs(Sweep) / (Math.PI / 180)));
            Point3d[] pts = new Point3d[n + 1];
            for (int k = 0; k <= n; k++) pts[k] = At((double)k / n);
            return pts;
        }

        /// <summary>The arc of a polyline segment from a to b with the given bulge (tan of a quarter of the sweep).</summary>
        public static ArcPiece FromBulge(Point3d a, Point3d b, double bulge)
        {
            double sweep = 4 * Math.Atan(bulge), chord = Distance(a, b, true);
            double d = chord / 2 / Math.Tan(sweep / 2);
            double nx = -(b.Y - a.Y) / chord, ny = (b.X - a.X) / chord;
            Point3d c = new Point3d((a.X + b.X) / 2 + nx * d, (a.Y + b.Y) / 2 + ny * d, a.Z);
            return new ArcPiece(c, Distance(a, c, true), Math.Atan2(a.Y - c.Y, a.X - c.X), sweep);
        }
    }

    /// <summary>A smooth span given by a function of t, measured along a fine table of its points.</summary>
    internal sealed class SampledPiece : CurvePiece
    {
        private readonly Func<double, Point3d> _f;
        private readonly Point3d[] _pts;
        private readonly double[] _dist;
        /// <summary>
        /// Lengths, distances and closest points on a sampled span come from the polyline through
        /// its sample points. They are therefore approximations, while AutoCAD works on the exact
        /// curve.
        /// </summary>
        public SampledPiece(Func<double, Point3d> f, int samples)
        {
            _f = f;
            _pts = new Point3d[samples + 1];
            _dist = new double[samples + 1];
            for (int k = 0; k <= samples; k++)
            {
                _pts[k] = f((double)k / samples);
                if (k > 0) _dist[k] = _dist[k - 1] + _pts[k].DistanceTo(_pts[k - 1]);
            }
        }
        private int N => _pts.Length - 1;
        public override double Length => _dist[N];
        public override Point3d At(double t) => _f(Clamp(t));
        public override double DistanceAt(double t)
        {
            double x = Clamp(t) * N;
            int k = Math.Min(N - 1, (int)Math.Floor(x));
            return _dist[k] + (x - k) * (_dist[k + 1] - _dist[k]);
        }
        public override double TAt(double distance)
        {
            if (distance <= 0) return 0;
            if (distance >= Length) return 1;
            int k = 0;
            while (k < N - 1 && _dist[k + 1] < distance) k++;
            double step = _dist[k + 1] - _dist[k];
            return (k + (step == 0 ? 0 : (distance - _dist[k]) / step)) / N;
        }
        public override double ClosestT(Point3d p, bool planar)
        {
            double bestT = 0, best = double.MaxValue;
            for (int k = 0; k < N; k++)
            {
                double local = new SegmentPiece(_pts[k], _pts[k + 1]).ClosestT(p, planar);
                double d = Distance(p, _pts[k] + (_pts[k + 1] - _pts[k]) * local, planar);
                if (d < best) { best = d; bestT = (k + local) / N; }
            }
            return bestT;
        }
        public override IList<Point3d> Tessellate() => _pts;
    }

    /// <summary>A piece of a curve with the curve parameters at its two ends.</summary>
    internal struct CurveSpan
    {
        public CurveSpan(CurvePiece piece, double startParam, double endParam) { Piece = piece; StartParam = startParam; EndParam = endParam; }
        public CurvePiece Piece { get; }
        public double StartParam { get; }
        public double EndParam { get; }
    }

    public abstract partial class Curve
    {
        private const double OnCurveTolerance = 1e-6;

        /// <summary>The curve as pieces in parameter order (none for an empty curve).</summary>
        internal virtual IList<CurveSpan> Spans() => new CurveSpan[0];

        /// <summary>The curve laid flat at the given Z (for a projection on a plane parallel to XY).</summary>
        internal virtual Curve AtElevation(double z) => throw new AcException(ErrorStatus.NotApplicable, GetType().Name + " cannot be projected.");

        public double StartParam { get { IList<CurveSpan> s = Spans(); return s.Count == 0 ? 0 : s[0].StartParam; } }
        public double EndParam { get { IList<CurveSpan> s = Spans(); return s.Count == 0 ? 0 : s[s.Count - 1].EndParam; } }

        internal double PathLength => Spans().Sum(s => s.Piece.Length);

        public double GetDistanceAtParameter(double value)
        {
            IList<CurveSpan> spans = Spans();
            double before = 0, slack = 1e-9 * Math.Max(1, Math.Abs(EndParam - StartParam));
            if (spans.Count == 0 || value < StartParam - slack || value > EndParam + slack)
                throw new AcException(ErrorStatus.InvalidInput, "The parameter is off the curve.");
            for (int i = 0; i < spans.Count; i++)
            {
                CurveSpan s = spans[i];
                if (value <= s.EndParam || i == spans.Count - 1)
                    return before + s.Piece.DistanceAt(s.EndParam == s.StartParam ? 0 : (value - s.StartParam) / (s.EndParam - s.StartParam));
                before += s.Piece.Length;
            }
            return before;
        }

        public Point3d GetPointAtDist(double value)
        {
            IList<CurveSpan> spans = Spans();
            double total = spans.Sum(s => s.Piece.Length);
            if (spans.Count == 0 || value < -OnCurveTolerance || value > total + OnCurveTolerance)
                throw new AcException(ErrorStatus.InvalidInput, "The distance is off the curve.");
            double before = 0;
            for (int i = 0; i < spans.Count; i++)
            {
                CurvePiece piece = spans[i].Piece;
                if (value <= before + piece.Length || i == spans.Count - 1) return piece.At(piece.TAt(value - before));
                before += piece.Length;
            }
            return EndPoint;
        }

        public double GetDistAtPoint(Point3d point)
        {
            IList<CurveSpan> spans = Spans();
            double before = 0, bestDistance = double.MaxValue, result = 0;
            foreach (CurveSpan s in spans)
            {
                double t = s.Piece.ClosestT(point, false);
                double d = s.Piece.At(t).DistanceTo(point);
                if (d < bestDistance) { bestDistance = d; result = before + s.Piece.DistanceAt(t); }
                before += s.Piece.Length;
            }
            if (bestDistance > OnCurveTolerance) throw new AcException(ErrorStatus.InvalidInput, "The point is not on the curve.");
            return result;
        }

        /// <summary>The point of the curve nearest the given one, seen along the direction (Z: nearest in plan).</summary>
        public Point3d GetClosestPointTo(Point3d givenPoint, Vector3d direction, bool extend)
        {
            // The extend flag is ignored, so the result always lies on the curve as drawn, whereas
            // AutoCAD extends the curve when extend is true. AutoCAD also projects along any given
            // direction; here a direction other than pure Z gives the nearest point in 3D instead.
            bool planar = Math.Abs(direction.X) < 1e-12 && Math.Abs(direction.Y) < 1e-12 && direction.Z != 0;
            Point3d best = StartPoint;
            double bestDistance = double.MaxValue;
            foreach (CurveSpan s in Spans())
            {
                Point3d p = s.Piece.At(s.Piece.ClosestT(givenPoint, planar));
                double d = CurvePiece.Distance(p, givenPoint, planar);
                if (d < bestDistance) { bestDistance = d; best = p; }
            }
            return best;
        }

        /// <summary>The curve projected along the plane's normal; the stand-in projects on planes parallel to XY.</summary>
        public Curve GetOrthoProjectedCurve(Plane planeToProjectOn)
        {
            Vector3d n = planeToProjectOn.Normal.GetNormal();
            if (Math.Abs(n.X) > 1e-12 || Math.Abs(n.Y) > 1e-12)
                throw new AcException(ErrorStatus.NotApplicable, "The stand-in projects only on planes parallel to XY.");
            return AtElevation(planeToProjectOn.PointOnPlane.Z);
        }

        /// <summary>Crossing points with another curve, found in plan (XY).</summary>
        public void IntersectWith(Entity entityPointer, Intersect intersectType, Point3dCollection points, IntPtr thisGraphicSystemMarker, IntPtr otherGraphicSystemMarker)
        {
            // AutoCAD's IntersectWith takes any entity and finds true 3D crossings. This stub
            // accepts only curves, so points that differ only in Z count as crossings. It also
            // ignores intersectType and both graphic-system markers.
            if (!(entityPointer is Curve other)) throw new AcException(ErrorStatus.NotApplicable, "The stand-in intersects curves only.");
            foreach (CurveSpan a in Spans())
                foreach (CurveSpan b in other.Spans())
                    foreach (Point3d p in PieceIntersections.Of(a.Piece, b.Piece))
                        if (!points.Any(q => CurvePiece.Distance(p, q, true) <= 1e-9)) points.Add(p);
        }

        /// <summary>Points that follow the whole curve from start to end.</summary>
        internal IList<Point3d> Tessellate()
        {
            List<Point3d> pts = new List<Point3d>();
            foreach (CurveSpan s in Spans())
                foreach (Point3d p in s.Piece.Tessellate())
                    if (pts.Count == 0 || pts[pts.Count - 1] != p) pts.Add(p);
            return pts;
        }
    }

    /// <summary>Intersections of two pieces in plan: exact for segments and arcs, along the sample table otherwise.</summary>
    internal static class PieceIntersections
    {
        private const double Slack = 1e-10;

        public static IEnumerable<Point3d> Of(CurvePiece a, CurvePiece b)
        {
            if (a is SampledPiece || b is SampledPiece)
                return Segments(a).SelectMany(x => Segments(b).SelectMany(y => SegmentSegment(x, y)));
            if (a is SegmentPiece sa && b is SegmentPiece sb) return SegmentSegment(sa, sb);
            if (a is SegmentPiece s1 && b is ArcPiece a1) return SegmentArc(s1, a1);
            if (a is ArcPiece a2 && b is SegmentPiece s2) return SegmentArc(s2, a2);
            return ArcArc((ArcPiece)a, (ArcPiece)b);
        }

        private static IEnumerable<SegmentPiece> Segments(CurvePiece piece)
        {
            IList<Point3d> pts = piece.Tessellate();
            for (int i = 0; i + 1 < pts.Count; i++) yield return new SegmentPiece(pts[i], pts[i + 1]);
        }

        private static double Cross(double ax, double ay, double bx, double by) => ax * by - ay * bx;

        /// <summary>An end of either piece when the point is that end, so that shared ends come out exact.</summary>
        private static Point3d Snap(Point3d p, params Point3d[] ends)
        {
            foreach (Point3d e in ends) if (CurvePiece.Distance(p, e, true) <= 1e-9 * Math.Max(1, Math.Abs(e.X) + Math.Abs(e.Y))) return e;
            return p;
        }

        private static IEnumerable<Point3d> SegmentSegment(SegmentPiece s, SegmentPiece q)
        {
            double rx = s.B.X - s.A.X, ry = s.B.Y - s.A.Y, sx = q.B.X - q.A.X, sy = q.B.Y - q.A.Y;
            double px = q.A.X - s.A.X, py = q.A.Y - s.A.Y;
            double denom = Cross(rx, ry, sx, sy), rr = rx * rx + ry * ry, ss = sx * sx + sy * sy;
            if (rr == 0 || ss == 0) yield break;
            if (Math.Abs(denom) <= 1e-12 * Math.Sqrt(rr * ss))
            {
                if (Math.Abs(Cross(px, py, rx, ry)) > 1e-12 * Math.Sqrt(rr) * Math.Max(1, Math.Sqrt(px * px + py * py))) yield break;
                double t0 = (px * rx + py * ry) / rr, t1 = ((q.B.X - s.A.X) * rx + (q.B.Y - s.A.Y) * ry) / rr;
                double lo = Math.Max(0, Math.Min(t0, t1)), hi = Math.Min(1, Math.Max(t0, t1));
                if (lo > hi + Slack) yield break;
                yield return Snap(s.At(lo), s.A, s.B, q.A, q.B);
                if (hi > lo) yield return Snap(s.At(hi), s.A, s.B, q.A, q.B);
                yield break;
            }
            double t = Cross(px, py, sx, sy) / denom, u = Cross(px, py, rx, ry) / denom;
            if (t < -Slack || t > 1 + Slack || u < -Slack || u > 1 + Slack) yield break;
            yield return Snap(s.At(t), s.A, s.B, q.A, q.B);
        }

        private static IEnumerable<Point3d> SegmentArc(SegmentPiece s, ArcPiece arc)
        {
            double dx = s.B.X - s.A.X, dy = s.B.Y - s.A.Y, fx = s.A.X - arc.Center.X, fy = s.A.Y - arc.Center.Y;
            double a = dx * dx + dy * dy, b = 2 * (fx * dx + fy * dy), c = fx * fx + fy * fy - arc.Radius * arc.Radius;
            if (a == 0) yield break;
            double disc = b * b - 4 * a * c;
            if (disc < -1e-12 * Math.Max(1, b * b)) yield break;
            double root = Math.Sqrt(Math.Max(0, disc));
            double[] ts = root == 0 ? new[] { -b / (2 * a) } : new[] { (-b - root) / (2 * a), (-b + root) / (2 * a) };
            foreach (double t in ts)
            {
                if (t < -Slack || t > 1 + Slack) continue;
                Point3d p = s.At(t);
                if (!double.IsNaN(arc.TOfDirection(p, 1e-10))) yield return Snap(p, s.A, s.B, arc.At(0), arc.At(1));
            }
        }

        private static IEnumerable<Point3d> ArcArc(ArcPiece p, ArcPiece q)
        {
            double dx = q.Center.X - p.Center.X, dy = q.Center.Y - p.Center.Y, d = Math.Sqrt(dx * dx + dy * dy);
            if (d == 0 || d > p.Radius + q.Radius + 1e-12 || d < Math.Abs(p.Radius - q.Radius) - 1e-12) yield break;
            double a = (p.Radius * p.Radius - q.Radius * q.Radius + d * d) / (2 * d);
            double h = Math.Sqrt(Math.Max(0, p.Radius * p.Radius - a * a));
            double mx = p.Center.X + a * dx / d, my = p.Center.Y + a * dy / d;
            Point3d[] candidates = h == 0 ? new[] { new Point3d(mx, my, p.Center.Z) }
                : new[] { new Point3d(mx + h * dy / d, my - h * dx / d, p.Center.Z), new Point3d(mx - h * dy / d, my + h * dx / d, p.Center.Z) };
            foreach (Point3d c in candidates)
                if (!double.IsNaN(p.TOfDirection(c, 1e-10)) && !double.IsNaN(q.TOfDirection(c, 1e-10)))
                    yield return Snap(c, p.At(0), p.At(1), q.At(0), q.At(1));
        }
    }

    public sealed partial class Line
    {
        internal override IList<CurveSpan> Spans() => new[] { new CurveSpan(new SegmentPiece(StartPoint, EndPoint), 0, Length) };
        internal override Curve AtElevation(double z)
        {
            Line copy = (Line)Clone();
            copy.StartPoint = new Point3d(StartPoint.X, StartPoint.Y, z);
            copy.EndPoint = new Point3d(EndPoint.X, EndPoint.Y, z);
            return copy;
        }
    }

    public sealed partial class Arc
    {
        /// <summary>The stand-in's arcs lie in planes parallel to XY and turn counter-clockwise about +Z.</summary>
        public Vector3d Normal => Vector3d.ZAxis;
        internal override IList<CurveSpan> Spans() =>
            new[] { new CurveSpan(new ArcPiece(Center, Radius, StartAngle, TotalAngle), StartAngle, StartAngle + TotalAngle) };
        internal override Curve AtElevation(double z)
        {
            Arc copy = (Arc)Clone();
            copy.Center = new Point3d(Center.X, Center.Y, z);
            return copy;
        }
    }

    public sealed partial class Circle
    {
        internal override IList<CurveSpan> Spans() => new[] { new CurveSpan(new ArcPiece(Center, Radius, 0, 2 * Math.PI), 0, 2 * Math.PI) };
        internal override Curve AtElevation(double z)
        {
            Circle copy = (Circle)Clone();
            copy.Center = new Point3d(Center.X, Center.Y, z);
            return copy;
        }
    }

    public sealed partial class Polyline
    {
        /// <summary>The stand-in's polylines lie in planes parallel to XY.</summary>
        public Vector3d Normal => Vector3d.ZAxis;
        internal override IList<CurveSpan> Spans() =>
            VertexSpans(Enumerable.Range(0, NumberOfVertices).Select(GetPoint3dAt).ToList(), _bulges, Closed);

        /// <summary>Spans of a polyline: segment i runs from vertex i to the next, straight or an arc by its bulge.</summary>
        internal static IList<CurveSpan> VertexSpans(IList<Point3d> points, IList<double> bulges, bool closed)
        {
            List<CurveSpan> spans = new List<CurveSpan>();
            int segments = points.Count < 2 ? 0 : closed ? points.Count : points.Count - 1;
            for (int i = 0; i < segments; i++)
            {
                Point3d a = points[i], b = points[(i + 1) % points.Count];
                double bulge = bulges == null ? 0 : bulges[i];
                CurvePiece piece = bulge == 0 || CurvePiece.Distance(a, b, true) == 0 ? (CurvePiece)new SegmentPiece(a, b) : ArcPiece.FromBulge(a, b, bulge);
                spans.Add(new CurveSpan(piece, i, i + 1));
            }
            return spans;
        }

        internal override Curve AtElevation(double z)
        {
            Polyline copy = (Polyline)Clone();
            copy.Elevation = z;
            return copy;
        }
    }
}
