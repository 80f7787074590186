/*
 * Reads curves from the drawing and samples them into 2D point lists in one of three forms: one
 * list per curve, one greedily stitched list, or two equal-length lists for a pair of road edges.
 * For the pair, each side's curves are first ordered into a connected chain with one direction.
 * The second chain is then flipped if needed to run the same way as the first.
 * ReferenceCenterlineSamplingPlan supplies a shared point count, and both chains are sampled at
 * that count so point i on one side pairs with point i on the other. Objects that are not curves
 * are skipped, and Z is dropped from every sampled point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CadRoadReferenceCenterline.Algorithms;
using CadRoadReferenceCenterline.Domain;

namespace CadRoadReferenceCenterline.CadIO
{
    public sealed class CadCurveSampler
    {
        private readonly Transaction _transaction;

        public CadCurveSampler(Transaction transaction)
        {
            _transaction = transaction ?? throw new ArgumentNullException("transaction");
        }

        /// <summary>
        /// Samples each curve separately and drops lists under two points, then joins them with
        /// Stitch. Unlike the edge-pair path, gaps between curves are not checked; they are
        /// bridged.
        /// </summary>
        public IList<Point2D> ReadAndStitch(IEnumerable<ObjectId> objectIds, double sampleInterval)
        {
            var chain = new List<List<Point2D>>();
            foreach (ObjectId objectId in objectIds)
            {
                Curve curve = _transaction.GetObject(objectId, OpenMode.ForRead) as Curve;
                if (curve == null) continue;
                List<Point2D> points = Sample(curve, sampleInterval);
                if (points.Count >= 2) chain.Add(points);
            }
            return Stitch(chain);
        }

        /// <summary>
        /// Each side may hold several curves. Both sides must yield at least one curve longer than
        /// 1e-9, otherwise this throws. Both returned lists have exactly plan.Count points.
        /// </summary>
        public ReferenceCenterlineSamplePair ReadReferenceCenterlineSamplePair(IEnumerable<ObjectId> firstObjectIds, IEnumerable<ObjectId> secondObjectIds, double sampleInterval)
        {
            IList<OrientedCurveSegment> firstChain = BuildOrientedCurveChain(firstObjectIds);
            IList<OrientedCurveSegment> secondChain = BuildOrientedCurveChain(secondObjectIds);
            if (firstChain.Count == 0 || secondChain.Count == 0)
                throw new InvalidOperationException("两条道路边线都必须包含有效的 Curve 实体。");

            // Alignment has to happen before sampling so that both lists start at the same road
            // end.
            secondChain = AlignSecondChain(firstChain, secondChain);
            double firstLength = firstChain.Sum(segment => segment.Length);
            double secondLength = secondChain.Sum(segment => segment.Length);
            var plan = ReferenceCenterlineSamplingPlan.Create(firstLength, secondLength, sampleInterval);
            return new ReferenceCenterlineSamplePair(
                SampleChainAtEqualCount(firstChain, plan.Count),
                SampleChainAtEqualCount(secondChain, plan.Count));
        }

        /// <summary>
        /// Uses the same sampling as ReadAndStitch but keeps each curve's points as its own list,
        /// in selection order, and leaves joining to the caller.
        /// </summary>
        public IList<IList<Point2D>> ReadSampledSegmentsForMerge(IEnumerable<ObjectId> objectIds, double sampleInterval)
        {
            if (objectIds == null) throw new ArgumentNullException("objectIds");
            var result = new List<IList<Point2D>>();
            foreach (ObjectId objectId in objectIds)
            {
                Curve curve = _transaction.GetObject(objectId, OpenMode.ForRead) as Curve;
                if (curve == null) continue;
                List<Point2D> points = Sample(curve, sampleInterval);
                if (points.Count >= 2) result.Add(points);
            }
            return result;
        }

        /// <summary>
        /// The interval is raised to at least 0.1. The count is ceil(length/interval)+1 with a
        /// minimum of 2, so both ends are always included. Example: length 10 and interval 3 give
        /// ceil(3.33)+1 = 5 points spaced 2.5 apart. A zero-length curve gives its start point
        /// twice.
        /// </summary>
        private static List<Point2D> Sample(Curve curve, double interval)
        {
            interval = Math.Max(0.1, interval);
            double start = curve.GetDistanceAtParameter(curve.StartParam);
            double end = curve.GetDistanceAtParameter(curve.EndParam);
            double length = Math.Abs(end - start);
            int count = Math.Max(2, (int)Math.Ceiling(length / interval) + 1);
            var result = new List<Point2D>(count);
            for (int i = 0; i < count; i++)
            {
                double d = start + (length * i / (count - 1));
                Point3d p = curve.GetPointAtDist(d);
                result.Add(new Point2D(p.X, p.Y));
            }
            return result;
        }

        /// <summary>
        /// Starts from the first usable curve and keeps attaching whichever remaining curve has the
        /// closest endpoint to either end of the chain. Mode 1 appends the curve as drawn, 2
        /// appends it reversed, 3 prepends it as drawn and 4 prepends it reversed. The closest gap
        /// must be at most 1e-6, otherwise this throws and no bridging segment is added.
        /// </summary>
        private IList<OrientedCurveSegment> BuildOrientedCurveChain(IEnumerable<ObjectId> objectIds)
        {
            var pending = new List<OrientedCurveSegment>();
            foreach (ObjectId objectId in objectIds)
            {
                Curve curve = _transaction.GetObject(objectId, OpenMode.ForRead) as Curve;
                if (curve == null) continue;
                double start = curve.GetDistanceAtParameter(curve.StartParam);
                double end = curve.GetDistanceAtParameter(curve.EndParam);
                double length = Math.Abs(end - start);
                // Curves of length 1e-9 or less are dropped so they cannot act as zero-length
                // links.
                if (length > 1e-9) pending.Add(new OrientedCurveSegment(curve, start, length, false));
            }
            if (pending.Count == 0) return new OrientedCurveSegment[0];
            var chain = new List<OrientedCurveSegment> { pending[0] };
            pending.RemoveAt(0);
            while (pending.Count > 0)
            {
                int bestIndex = -1;
                int bestMode = 0;
                double bestDistance = double.MaxValue;
                for (int i = 0; i < pending.Count; i++)
                {
                    OrientedCurveSegment candidate = pending[i];
                    ConsiderJoin(chain[chain.Count - 1].EndPoint.DistanceTo(candidate.StartPoint), i, 1, ref bestDistance, ref bestIndex, ref bestMode);
                    ConsiderJoin(chain[chain.Count - 1].EndPoint.DistanceTo(candidate.EndPoint), i, 2, ref bestDistance, ref bestIndex, ref bestMode);
                    ConsiderJoin(chain[0].StartPoint.DistanceTo(candidate.EndPoint), i, 3, ref bestDistance, ref bestIndex, ref bestMode);
                    ConsiderJoin(chain[0].StartPoint.DistanceTo(candidate.StartPoint), i, 4, ref bestDistance, ref bestIndex, ref bestMode);
                }
                if (bestIndex < 0 || bestDistance > 1e-6)
                    throw new InvalidOperationException("同一侧选择的曲线首尾不连续，命令不会自动补线。");
                OrientedCurveSegment next = pending[bestIndex];
                pending.RemoveAt(bestIndex);
                // Reversing only creates a new wrapper with the flag flipped; the database curve
                // is not changed.
                if (bestMode == 2 || bestMode == 4) next = next.Reverse();
                if (bestMode == 1 || bestMode == 2) chain.Add(next);
                else chain.Insert(0, next);
            }
            return chain;
        }

        /// <summary>
        /// Sums the gaps between matching ends for both pairings and reverses the second chain only
        /// when the crossed pairing is strictly shorter. Example: if the first runs (0,0) to
        /// (100,0) and the second (100,5) to (0,5), direct ≈ 200.25 and reversed = 10. The second
        /// chain is then reversed, both in segment order and in each segment's direction.
        /// </summary>
        private static IList<OrientedCurveSegment> AlignSecondChain(IList<OrientedCurveSegment> first, IList<OrientedCurveSegment> second)
        {
            double direct = first[0].StartPoint.DistanceTo(second[0].StartPoint) + first[first.Count - 1].EndPoint.DistanceTo(second[second.Count - 1].EndPoint);
            double reversed = first[0].StartPoint.DistanceTo(second[second.Count - 1].EndPoint) + first[first.Count - 1].EndPoint.DistanceTo(second[0].StartPoint);
            if (reversed >= direct) return second;
            var aligned = new List<OrientedCurveSegment>(second.Count);
            for (int i = second.Count - 1; i >= 0; i--) aligned.Add(second[i].Reverse());
            return aligned;
        }

        /// <summary>
        /// ReferenceCurveChainStationPlanner turns the segment lengths and the count into a segment
        /// index and a local distance for each station. Each station is then evaluated on its
        /// oriented segment.
        /// </summary>
        private static IList<Point2D> SampleChainAtEqualCount(IList<OrientedCurveSegment> chain, int count)
        {
            IList<ReferenceCurveStationLocation> locations = ReferenceCurveChainStationPlanner.CreateEqualCount(
                chain.Select(segment => segment.Length).ToArray(),
                count);
            var result = new List<Point2D>(count);
            for (int i = 0; i < locations.Count; i++)
            {
                ReferenceCurveStationLocation location = locations[i];
                result.Add(EvaluatePoint(chain[location.SegmentIndex], location.LocalDistance));
            }
            return result;
        }

        private static Point2D EvaluatePoint(OrientedCurveSegment segment, double localDistance)
        {
            // Local distance is measured in the oriented direction, so a reversed segment is read
            // from its far end. The clamp keeps rounding from stepping outside the segment.
            double source = segment.IsReversed ? segment.Length - localDistance : localDistance;
            source = Math.Max(0.0, Math.Min(segment.Length, source));
            Point3d point = segment.Curve.GetPointAtDist(segment.StartDistance + source);
            return new Point2D(point.X, point.Y);
        }

        /// <summary>
        /// Strict less-than keeps the first candidate found on a tie, so the lower index and then
        /// the lower mode win.
        /// </summary>
        private static void ConsiderJoin(double distance, int index, int mode, ref double bestDistance, ref int bestIndex, ref int bestMode)
        {
            if (distance < bestDistance)
            {
                bestDistance = distance;
                bestIndex = index;
                bestMode = mode;
            }
        }

        /// <summary>
        /// Joins greedily on copies of the lists, so the caller's lists are never reversed. The
        /// nearest end always wins, with no distance limit. While copying, a point within 1e-6 of
        /// the chain end it joins is skipped, which removes the duplicate at a shared endpoint.
        /// </summary>
        private static IList<Point2D> Stitch(IList<List<Point2D>> source)
        {
            var pending = source.Where(x => x.Count >= 2).Select(x => x.ToList()).ToList();
            if (pending.Count == 0) return new Point2D[0];
            List<Point2D> chain = pending[0];
            pending.RemoveAt(0);
            while (pending.Count > 0)
            {
                Point2D current = chain[chain.Count - 1];
                Point2D head = chain[0];
                int bestIndex = -1;
                bool reverse = false;
                bool prepend = false;
                double bestDistance = double.MaxValue;
                for (int i = 0; i < pending.Count; i++)
                {
                    double d1 = current.DistanceTo(pending[i][0]);
                    double d2 = current.DistanceTo(pending[i][pending[i].Count - 1]);
                    double d3 = head.DistanceTo(pending[i][pending[i].Count - 1]);
                    double d4 = head.DistanceTo(pending[i][0]);
                    if (d1 < bestDistance) { bestDistance = d1; bestIndex = i; reverse = false; prepend = false; }
                    if (d2 < bestDistance) { bestDistance = d2; bestIndex = i; reverse = true; prepend = false; }
                    if (d3 < bestDistance) { bestDistance = d3; bestIndex = i; reverse = false; prepend = true; }
                    if (d4 < bestDistance) { bestDistance = d4; bestIndex = i; reverse = true; prepend = true; }
                }
                List<Point2D> next = pending[bestIndex];
                pending.RemoveAt(bestIndex);
                if (reverse) next.Reverse();
                if (prepend)
                {
                    // The chain head was matched against next's last point. Walking next backwards
                    // and inserting each point at the front keeps next's own order ahead of the
                    // chain.
                    for (int j = next.Count - 1; j >= 0; j--)
                    {
                        if (chain[0].DistanceTo(next[j]) > 1e-6) chain.Insert(0, next[j]);
                    }
                }
                else
                {
                    foreach (Point2D p in next)
                    {
                        if (chain[chain.Count - 1].DistanceTo(p) > 1e-6) chain.Add(p);
                    }
                }
            }
            return chain;
        }

        /// <summary>
        /// Views a curve over the distance window [StartDistance, StartDistance + Length] in either
        /// direction. The constructor computes StartPoint and EndPoint once, in the oriented
        /// direction; chain building compares these points.
        /// </summary>
        private sealed class OrientedCurveSegment
        {
            public OrientedCurveSegment(Curve curve, double startDistance, double length, bool isReversed)
            {
                Curve = curve;
                StartDistance = startDistance;
                Length = length;
                IsReversed = isReversed;
                Point3d sourceStart = curve.GetPointAtDist(startDistance);
                Point3d sourceEnd = curve.GetPointAtDist(startDistance + length);
                Point3d oriented = isReversed ? sourceEnd : sourceStart;
                Point3d orientedEnd = isReversed ? sourceStart : sourceEnd;
                StartPoint = new Point2D(oriented.X, oriented.Y);
                EndPoint = new Point2D(orientedEnd.X, orientedEnd.Y);
            }

            public Curve Curve { get; private set; }
            public double StartDistance { get; private set; }
            public double Length { get; private set; }
            public bool IsReversed { get; private set; }
            public Point2D StartPoint { get; private set; }
            public Point2D EndPoint { get; private set; }

            public OrientedCurveSegment Reverse()
            {
                return new OrientedCurveSegment(Curve, StartDistance, Length, !IsReversed);
            }
        }
    }
}
