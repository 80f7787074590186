/*
 * Turns elevation points, breaklines, an optional outer boundary and holes into an indexed
 * triangle network. BuildContext.Create gathers every input vertex and merges those with the same
 * exact XY. It then scales XY into a unit box, finds the convex hull and splits every constraint
 * segment at any vertex lying on it. Build fans the hull, inserts the remaining vertices, recovers
 * missing constraint edges by retriangulating the triangles they cross, and keeps the triangles
 * whose centroid lies in the boundary and outside every hole. ValidateTopology checks the network
 * after each of these three stages. All stages share vertex indices into the merged point list:
 * normalized X and Y drive the geometry, and the stored original point supplies Z and the output.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CadRoadReferenceCenterline.Terrain
{
    public static class TerrainSurfaceBuilder
    {
        /// <summary>
        /// Compared against Orient results (twice a triangle area), signed ring areas and segment
        /// parameters, all measured in the normalized coordinates. In those coordinates the larger
        /// XY extent is exactly 1, so the tolerance is relative to the data's span.
        /// </summary>
        private const double OrientationTolerance = 1e-12;
        /// <summary>
        /// Relative tolerance for Z agreement. Callers multiply it by max(1, |z|), so it acts as an
        /// absolute 1e-8 near zero and as a relative 1e-8 for large elevations.
        /// </summary>
        private const double ElevationTolerance = 1e-8;
        /// <summary>
        /// Used by the point-on-segment test, by the barycentric weights in TryInterpolate and as
        /// the floor of the area tolerance in ValidateTopology.
        /// </summary>
        private const double QueryTolerance = 1e-10;

        /// <summary>
        /// An undirected edge between two vertex indices. The smaller index is stored first, so
        /// (7,3) and (3,7) compare and hash as the same key in the adjacency dictionaries and
        /// constraint sets.
        /// </summary>
        private struct EdgeKey : IEquatable<EdgeKey>
        {
            internal EdgeKey(int first, int second)
            {
                if (first < second)
                {
                    First = first;
                    Second = second;
                    return;
                }

                First = second;
                Second = first;
            }

            internal int First { get; private set; }
            internal int Second { get; private set; }

            /// <summary>
            /// Also true when both edges are equal. Callers rely on this to skip pairs that meet
            /// only at an endpoint.
            /// </summary>
            internal bool SharesVertex(EdgeKey other)
            {
                return First == other.First || First == other.Second ||
                       Second == other.First || Second == other.Second;
            }

            public bool Equals(EdgeKey other)
            {
                return First == other.First && Second == other.Second;
            }

            public override bool Equals(object obj)
            {
                return obj is EdgeKey && Equals((EdgeKey)obj);
            }

            public override int GetHashCode()
            {
                return (First * 397) ^ Second;
            }
        }

        /// <summary>
        /// A dictionary key for an exact XY pair with no tolerance. Two inputs merge only when both
        /// doubles compare equal, so 1.0 and 1.0000000001 become separate vertices.
        /// </summary>
        private struct XYKey : IEquatable<XYKey>
        {
            internal XYKey(double x, double y)
            {
                X = x;
                Y = y;
            }

            private double X { get; set; }
            private double Y { get; set; }

            public bool Equals(XYKey other)
            {
                return X.Equals(other.X) && Y.Equals(other.Y);
            }

            public override bool Equals(object obj)
            {
                return obj is XYKey && Equals((XYKey)obj);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    return (X.GetHashCode() * 397) ^ Y.GetHashCode();
                }
            }
        }

        /// <summary>
        /// A vertex found on a segment, together with its projection parameter: 0 at the segment's
        /// First vertex and 1 at its Second.
        /// </summary>
        private struct VertexParameter
        {
            internal VertexParameter(int vertexIndex, double parameter)
            {
                VertexIndex = vertexIndex;
                Parameter = parameter;
            }

            internal int VertexIndex { get; private set; }
            internal double Parameter { get; private set; }
        }

        /// <summary>
        /// Orders points lexicographically by X, then Y, then Z. Sorting the raw inputs with it
        /// puts equal-XY duplicates next to each other for merging. It also leaves the merged
        /// vertex indices in increasing X then Y order, which the monotone-chain scan in
        /// BuildConvexHull depends on.
        /// </summary>
        private sealed class TerrainPointComparer : IComparer<TerrainPoint3D>
        {
            internal static readonly TerrainPointComparer Instance = new TerrainPointComparer();

            public int Compare(TerrainPoint3D left, TerrainPoint3D right)
            {
                int value = left.X.CompareTo(right.X);
                if (value != 0)
                {
                    return value;
                }

                value = left.Y.CompareTo(right.Y);
                if (value != 0)
                {
                    return value;
                }

                return left.Z.CompareTo(right.Z);
            }
        }

        /// <summary>
        /// Gives hash-set contents a fixed order, so constraint processing and edge scanning do not
        /// depend on hash iteration order.
        /// </summary>
        private sealed class EdgeKeyComparer : IComparer<EdgeKey>
        {
            internal static readonly EdgeKeyComparer Instance = new EdgeKeyComparer();

            public int Compare(EdgeKey left, EdgeKey right)
            {
                int value = left.First.CompareTo(right.First);
                return value != 0 ? value : left.Second.CompareTo(right.Second);
            }
        }

        /// <summary>
        /// Orders vertices along a segment. Equal parameters fall back to vertex index, so the
        /// resulting order is fixed.
        /// </summary>
        private sealed class VertexParameterComparer : IComparer<VertexParameter>
        {
            internal static readonly VertexParameterComparer Instance = new VertexParameterComparer();

            public int Compare(VertexParameter left, VertexParameter right)
            {
                int value = left.Parameter.CompareTo(right.Parameter);
                return value != 0 ? value : left.VertexIndex.CompareTo(right.VertexIndex);
            }
        }

        /// <summary>
        /// Lexicographic order over the three vertex indices, used for the final sort of the public
        /// triangles.
        /// </summary>
        private sealed class TerrainTriangleComparer : IComparer<TerrainTriangle>
        {
            internal static readonly TerrainTriangleComparer Instance = new TerrainTriangleComparer();

            public int Compare(TerrainTriangle left, TerrainTriangle right)
            {
                int value = left.FirstVertexIndex.CompareTo(right.FirstVertexIndex);
                if (value != 0)
                {
                    return value;
                }

                value = left.SecondVertexIndex.CompareTo(right.SecondVertexIndex);
                return value != 0 ? value : left.ThirdVertexIndex.CompareTo(right.ThirdVertexIndex);
            }
        }

        /// <summary>
        /// A merged vertex. Value keeps the original coordinates, including Z, for output and
        /// interpolation checks. X and Y hold the normalized copies that NormalizeCoordinates
        /// writes and that every 2D predicate reads.
        /// </summary>
        private sealed class InternalPoint
        {
            internal InternalPoint(TerrainPoint3D value)
            {
                Value = value;
            }

            /// <summary>
            /// Builds a query-only point, such as a segment midpoint, whose Value is NaN. Such
            /// points are meant only for XY tests and never enter the vertex list.
            /// </summary>
            private InternalPoint(double x, double y)
            {
                Value = new TerrainPoint3D(double.NaN, double.NaN, double.NaN);
                X = x;
                Y = y;
            }

            internal TerrainPoint3D Value { get; private set; }
            internal double X { get; set; }
            internal double Y { get; set; }

            internal static InternalPoint At(double x, double y)
            {
                return new InternalPoint(x, y);
            }
        }

        /// <summary>
        /// The validated, indexed form of one input, produced by Create and then read by Build.
        /// </summary>
        private sealed class BuildContext
        {
            private BuildContext()
            {
                Points = new List<InternalPoint>();
                ConstraintEdges = new List<EdgeKey>();
                RequiredDomainEdges = new List<EdgeKey>();
                ConvexHull = new List<int>();
                Boundary = new List<int>();
                Holes = new List<IList<int>>();
            }

            /// <summary>
            /// The list position of each entry is the vertex id used by every EdgeKey, ring and
            /// triangle in the build.
            /// </summary>
            internal List<InternalPoint> Points { get; private set; }
            /// <summary>
            /// Constraint segments after splitting at every collinear vertex, sorted;
            /// RecoverConstraints must make each one a triangle edge.
            /// </summary>
            internal List<EdgeKey> ConstraintEdges { get; private set; }
            /// <summary>
            /// The subset of split constraint edges that must still exist after clipping to the
            /// boundary and holes.
            /// </summary>
            internal List<EdgeKey> RequiredDomainEdges { get; private set; }
            internal List<int> ConvexHull { get; private set; }
            /// <summary>
            /// The outer ring in canonical order: either the mapped input boundary or, when there
            /// is none, the convex hull.
            /// </summary>
            internal List<int> Boundary { get; private set; }
            internal List<IList<int>> Holes { get; private set; }

            /// <summary>
            /// Create runs these steps in order: merge, check the point count, normalize, build the
            /// hull, map polylines to index rings, split the constraints, then validate crossings
            /// and hole placement. Any failure throws a validation exception with a specific code.
            /// </summary>
            internal static BuildContext Create(TerrainSurfaceInput input)
            {
                // Vertices of breaklines, the boundary and holes are pooled with the elevation
                // points. This way every polyline vertex becomes a triangulation vertex and can be
                // found again by its XY.
                List<TerrainPoint3D> rawPoints = new List<TerrainPoint3D>();
                AddValues(rawPoints, input.ElevationPoints);
                for (int index = 0; index < input.Breaklines.Count; index++)
                {
                    AddValues(rawPoints, input.Breaklines[index].Vertices);
                }
                if (input.Boundary != null)
                {
                    AddValues(rawPoints, input.Boundary.Vertices);
                }
                for (int index = 0; index < input.Holes.Count; index++)
                {
                    AddValues(rawPoints, input.Holes[index].Vertices);
                }

                // Non-finite values are rejected before sorting and grouping compare coordinates.
                ValidateFinite(rawPoints);
                rawPoints.Sort(TerrainPointComparer.Instance);
                BuildContext context = new BuildContext();
                Dictionary<XYKey, int> lookup = new Dictionary<XYKey, int>();
                int rawIndex = 0;
                // Each pass consumes one run of raw points with identical X and Y. For example,
                // inputs (5,5,10), (5,5,10), (6,1,3) become two merged vertices, and rawIndex
                // jumps from 0 to 2 and then to 3.
                while (rawIndex < rawPoints.Count)
                {
                    TerrainPoint3D candidate = rawPoints[rawIndex];
                    double minimumZ = candidate.Z;
                    double maximumZ = candidate.Z;
                    int next = rawIndex + 1;
                    while (next < rawPoints.Count &&
                           rawPoints[next].X.Equals(candidate.X) && rawPoints[next].Y.Equals(candidate.Y))
                    {
                        minimumZ = Math.Min(minimumZ, rawPoints[next].Z);
                        maximumZ = Math.Max(maximumZ, rawPoints[next].Z);
                        next++;
                    }

                    // Example: Z values 100 and 100.0000005 differ by 5e-7, which is within 1e-8 ×
                    // 100 = 1e-6, so they merge. Z values 0 and 1e-7 give a scale of 1 and a limit
                    // of 1e-8, so they conflict.
                    double elevationScale = Math.Max(1.0, Math.Max(Math.Abs(minimumZ), Math.Abs(maximumZ)));
                    if (maximumZ - minimumZ > ElevationTolerance * elevationScale)
                    {
                        throw Validation(TerrainSurfaceValidationCode.ConflictingElevation,
                            "Two or more terrain inputs have the same XY location but conflicting Z values.");
                    }

                    int pointIndex = context.Points.Count;
                    // Comparing with 0.0 is also true for negative zero, so these lines store
                    // positive zero in place of -0.0.
                    double xValue = candidate.X == 0.0 ? 0.0 : candidate.X;
                    double yValue = candidate.Y == 0.0 ? 0.0 : candidate.Y;
                    // When the Z values in a run agree within tolerance, the smallest one is kept.
                    double zValue = minimumZ == 0.0 ? 0.0 : minimumZ;
                    TerrainPoint3D uniquePoint = new TerrainPoint3D(xValue, yValue, zValue);
                    context.Points.Add(new InternalPoint(uniquePoint));
                    lookup.Add(new XYKey(xValue, yValue), pointIndex);
                    rawIndex = next;
                }

                // Counted after merging: three inputs at the same XY still count as one vertex.
                if (context.Points.Count < 3)
                {
                    throw Validation(TerrainSurfaceValidationCode.TooFewUniquePoints,
                        "At least three unique XY terrain points are required.");
                }

                // Normalization runs before any tolerance-based predicate, so the hull and
                // collinearity tests work on a box whose larger side is 1.
                NormalizeCoordinates(context.Points);
                List<int> rawConvexHull = BuildConvexHull(context.Points);
                // The hull area is measured in normalized units. Inputs that are all nearly on one
                // line give a hull with fewer than three corners, or an area at or below 1e-12,
                // and are rejected.
                if (rawConvexHull.Count < 3 || Math.Abs(SignedArea(context.Points, rawConvexHull)) <= OrientationTolerance)
                {
                    throw Validation(TerrainSurfaceValidationCode.DegeneratePointSet,
                        "Terrain points are collinear or too close to a degenerate configuration.");
                }
                context.ConvexHull = CanonicalizeRing(rawConvexHull);

                // Collects raw input segments as index pairs. They are split at collinear vertices
                // only after all sources are gathered.
                List<EdgeKey> baseSegments = new List<EdgeKey>();
                for (int index = 0; index < input.Breaklines.Count; index++)
                {
                    // Breaklines are mapped as open polylines with their closure kept, so a
                    // breakline whose last vertex repeats the first still contributes that closing
                    // segment.
                    List<int> vertices = MapPolyline(input.Breaklines[index], lookup, false, false);
                    AddBaseSegments(baseSegments, vertices, false);
                }

                // Without an explicit boundary, the hull is the domain, and its edges are not
                // added as constraints.
                if (input.Boundary == null)
                {
                    context.Boundary = CanonicalizeRing(context.ConvexHull);
                }
                else
                {
                    List<int> boundary = MapPolyline(input.Boundary, lookup, true, true);
                    ValidateRing(context.Points, boundary, TerrainSurfaceValidationCode.InvalidBoundary);
                    context.Boundary = CanonicalizeRing(boundary);
                    // The boundary's edges, including the closing edge, become constraints, so the
                    // outer ring exists as triangle edges before clipping.
                    AddBaseSegments(baseSegments, context.Boundary, true);
                }

                // This check runs after the boundary step but before any hole is mapped, so it
                // applies even when the hole polylines are malformed.
                if (input.Holes.Count > 0 && input.Boundary == null)
                {
                    throw Validation(TerrainSurfaceValidationCode.InvalidHole,
                        "Terrain holes require an explicit outer boundary.");
                }

                for (int index = 0; index < input.Holes.Count; index++)
                {
                    List<int> hole = MapPolyline(input.Holes[index], lookup, true, true);
                    ValidateRing(context.Points, hole, TerrainSurfaceValidationCode.InvalidHole);
                    hole = CanonicalizeRing(hole);
                    context.Holes.Add(hole);
                    AddBaseSegments(baseSegments, hole, true);
                }

                // Splitting first means a vertex lying on another constraint turns into a shared
                // endpoint. That shared endpoint is what lets the crossing check below accept
                // T-junctions.
                List<EdgeKey> constraints = SplitAndNormalizeConstraints(context.Points, baseSegments);
                // A self-crossing boundary or hole ring is also caught here, because its edges are
                // constraints too.
                ValidateConstraintIntersections(context.Points, constraints);
                ValidateHolePlacement(context.Points, context.Boundary, context.Holes);
                context.ConstraintEdges.AddRange(constraints);

                // A set, so pieces produced by both the ring test and the midpoint test are stored
                // once.
                HashSet<EdgeKey> domainEdges = new HashSet<EdgeKey>();
                for (int index = 0; index < baseSegments.Count; index++)
                {
                    EdgeKey baseSegment = baseSegments[index];
                    // Marks an input segment that coincides with an edge of the canonical boundary
                    // or of a hole ring, whatever its source.
                    bool lies = RingContainsEdge(context.Boundary, baseSegment);
                    if (!lies)
                    {
                        for (int holeIndex = 0; holeIndex < context.Holes.Count; holeIndex++)
                        {
                            if (RingContainsEdge(context.Holes[holeIndex], baseSegment))
                            {
                                lies = true;
                                break;
                            }
                        }
                    }

                    if (lies)
                    {
                        // Ring segments are required piece by piece, using the same split as the
                        // constraints.
                        AddSplitEdgesForBase(context.Points, baseSegment, domainEdges);
                    }
                }

                // A split constraint is required only if its midpoint is on or inside the boundary
                // and not strictly inside a hole. Breakline pieces outside the domain are left
                // out, because clipping removes the triangles around them.
                for (int index = 0; index < constraints.Count; index++)
                {
                    EdgeKey constraint = constraints[index];
                    InternalPoint midpoint = InternalPoint.At(
                        (context.Points[constraint.First].X + context.Points[constraint.Second].X) / 2.0,
                        (context.Points[constraint.First].Y + context.Points[constraint.Second].Y) / 2.0);
                    if (IsPointInPolygon(midpoint.X, midpoint.Y, context.Points, context.Boundary, true) &&
                        !IsInsideAnyHole(midpoint, context.Points, context.Holes))
                    {
                        domainEdges.Add(constraint);
                    }
                }

                // Sorted, so that error paths and checks visit the edges in a fixed order.
                context.RequiredDomainEdges.AddRange(domainEdges);
                context.RequiredDomainEdges.Sort(EdgeKeyComparer.Instance);
                return context;
            }

            private static void AddValues(List<TerrainPoint3D> target, IList<TerrainPoint3D> source)
            {
                for (int index = 0; index < source.Count; index++)
                {
                    target.Add(source[index]);
                }
            }

            private static void ValidateFinite(IList<TerrainPoint3D> points)
            {
                for (int index = 0; index < points.Count; index++)
                {
                    if (!IsFinite(points[index].X) || !IsFinite(points[index].Y) || !IsFinite(points[index].Z))
                    {
                        throw Validation(TerrainSurfaceValidationCode.NonFiniteCoordinate,
                            "Terrain input coordinates must be finite numbers.");
                    }
                }
            }

            /// <summary>
            /// Centres the XY bounding box on the origin and divides by its larger side. Example: X
            /// spanning 1000..1200 and Y spanning 500..550 gives scale 200 and centre (1100,525),
            /// so (1200,550) becomes (0.5,0.125).
            /// </summary>
            private static void NormalizeCoordinates(IList<InternalPoint> points)
            {
                double minimumX = points[0].Value.X;
                double maximumX = minimumX;
                double minimumY = points[0].Value.Y;
                double maximumY = minimumY;
                for (int index = 1; index < points.Count; index++)
                {
                    minimumX = Math.Min(minimumX, points[index].Value.X);
                    maximumX = Math.Max(maximumX, points[index].Value.X);
                    minimumY = Math.Min(minimumY, points[index].Value.Y);
                    maximumY = Math.Max(maximumY, points[index].Value.Y);
                }

                double scale = Math.Max(maximumX - minimumX, maximumY - minimumY);
                // Merged vertices have distinct XY, so the extent is positive. The difference of
                // two finite doubles can still overflow to infinity, which this check catches.
                if (!IsFinite(scale) || scale <= 0.0)
                {
                    throw Validation(TerrainSurfaceValidationCode.DegeneratePointSet,
                        "Terrain XY coordinates do not span a finite two-dimensional extent.");
                }

                double centerX = minimumX + (maximumX - minimumX) / 2.0;
                double centerY = minimumY + (maximumY - minimumY) / 2.0;
                for (int index = 0; index < points.Count; index++)
                {
                    points[index].X = (points[index].Value.X - centerX) / scale;
                    points[index].Y = (points[index].Value.Y - centerY) / scale;
                }
            }

            /// <summary>
            /// Converts a polyline snapshot into merged vertex indices and rejects zero-length
            /// segments. closed sets the minimum vertex count and adds the closing-segment check.
            /// removeExplicitClosure drops a final vertex that repeats the first one.
            /// </summary>
            private static List<int> MapPolyline(
                TerrainPolylineSnapshot polyline,
                IDictionary<XYKey, int> lookup,
                bool closed,
                bool removeExplicitClosure)
            {
                List<int> vertices = new List<int>();
                for (int index = 0; index < polyline.Vertices.Count; index++)
                {
                    // Lookup is by exact XY, so two polyline vertices with the same XY map to the
                    // same merged index.
                    vertices.Add(lookup[new XYKey(polyline.Vertices[index].X, polyline.Vertices[index].Y)]);
                }

                // A ring given as A,B,C,A becomes A,B,C here. Only one trailing repeat is removed.
                if (removeExplicitClosure && vertices.Count > 1 && vertices[0] == vertices[vertices.Count - 1])
                {
                    vertices.RemoveAt(vertices.Count - 1);
                }

                int minimumVertices = closed ? 3 : 2;
                if (vertices.Count < minimumVertices)
                {
                    throw Validation(TerrainSurfaceValidationCode.DegeneratePolyline,
                        closed ? "A boundary or hole requires at least three distinct vertices."
                               : "A terrain breakline requires at least two vertices.");
                }

                // Catches repeated indices, including vertices that were distinct inputs but
                // merged because their XY was identical.
                for (int index = 1; index < vertices.Count; index++)
                {
                    if (vertices[index - 1] == vertices[index])
                    {
                        throw Validation(TerrainSurfaceValidationCode.DegeneratePolyline,
                            "Terrain polylines cannot contain zero-length segments.");
                    }
                }

                // Example: A,B,A,A loses its last A above, passes the adjacent check as A,B,A, and
                // then fails here because its closing segment runs from A to A.
                if (closed && vertices[0] == vertices[vertices.Count - 1])
                {
                    throw Validation(TerrainSurfaceValidationCode.DegeneratePolyline,
                        "A closed terrain ring contains a zero-length closing segment.");
                }

                return vertices;
            }

            /// <summary>
            /// Requires each ring vertex to appear once and the ring to have a non-zero normalized
            /// area. Self-crossing is left to the constraint crossing check.
            /// </summary>
            private static void ValidateRing(IList<InternalPoint> points, IList<int> ring, TerrainSurfaceValidationCode code)
            {
                HashSet<int> seen = new HashSet<int>();
                for (int index = 0; index < ring.Count; index++)
                {
                    if (!seen.Add(ring[index]))
                    {
                        throw Validation(code, "Terrain boundary rings cannot repeat a vertex.");
                    }
                }

                if (Math.Abs(SignedArea(points, ring)) <= OrientationTolerance)
                {
                    throw Validation(code, "Terrain boundary rings must enclose a non-zero area.");
                }
            }

            /// <summary>
            /// Splits every base segment at its collinear vertices and collects the pieces without
            /// duplicates. The result is sorted, so its order does not depend on input order or
            /// hashing.
            /// </summary>
            private static List<EdgeKey> SplitAndNormalizeConstraints(
                IList<InternalPoint> points,
                IList<EdgeKey> baseSegments)
            {
                HashSet<EdgeKey> split = new HashSet<EdgeKey>();
                for (int index = 0; index < baseSegments.Count; index++)
                {
                    AddSplitEdgesForBase(points, baseSegments[index], split);
                }

                List<EdgeKey> constraints = new List<EdgeKey>(split);
                constraints.Sort(EdgeKeyComparer.Instance);
                return constraints;
            }

            /// <summary>
            /// Finds every vertex within OrientationTolerance of the segment's line whose
            /// projection falls between the endpoints, including both endpoints. It then joins
            /// consecutive vertices in parameter order. Example: a segment from parameter 0 to 1
            /// with vertices at 0.25 and 0.75 yields three edges.
            /// </summary>
            private static void AddSplitEdgesForBase(
                IList<InternalPoint> points,
                EdgeKey segment,
                HashSet<EdgeKey> target)
            {
                List<VertexParameter> crossings = new List<VertexParameter>();
                InternalPoint start = points[segment.First];
                InternalPoint end = points[segment.Second];
                double deltaX = end.X - start.X;
                double deltaY = end.Y - start.Y;
                double lengthSquared = deltaX * deltaX + deltaY * deltaY;
                for (int vertexIndex = 0; vertexIndex < points.Count; vertexIndex++)
                {
                    InternalPoint candidate = points[vertexIndex];
                    if (Math.Abs(Orient(start, end, candidate)) > OrientationTolerance)
                    {
                        continue;
                    }

                    // The projection parameter: 0 at start and 1 at end. MapPolyline has already
                    // rejected zero-length segments, so lengthSquared is positive.
                    double parameter = ((candidate.X - start.X) * deltaX + (candidate.Y - start.Y) * deltaY) / lengthSquared;
                    if (!(parameter < -OrientationTolerance) && !(parameter > 1.0 + OrientationTolerance))
                    {
                        // A vertex on a breakline must match the breakline's linear Z. Example:
                        // endpoint Z values 10 and 20 with a vertex at parameter 0.25 require the
                        // vertex to have Z 12.5, within 1e-8 × 12.5.
                        double interpolated = start.Value.Z + (end.Value.Z - start.Value.Z) * parameter;
                        double zScale = Math.Max(1.0, Math.Max(Math.Abs(interpolated), Math.Abs(candidate.Value.Z)));
                        if (Math.Abs(interpolated - candidate.Value.Z) > ElevationTolerance * zScale)
                        {
                            throw Validation(TerrainSurfaceValidationCode.ConflictingElevation,
                                "A terrain vertex lies on a breakline with a conflicting Z value.");
                        }

                        crossings.Add(new VertexParameter(vertexIndex, parameter));
                    }
                }

                // The two endpoints appear at 0 and 1. Adjacent entries with the same index are
                // skipped, so no zero-length edge is added.
                crossings.Sort(VertexParameterComparer.Instance);
                for (int index = 1; index < crossings.Count; index++)
                {
                    if (crossings[index - 1].VertexIndex != crossings[index].VertexIndex)
                    {
                        target.Add(new EdgeKey(crossings[index - 1].VertexIndex, crossings[index].VertexIndex));
                    }
                }
            }

            /// <summary>
            /// Compares every pair of constraints, which is quadratic in their number. Pairs that
            /// share an endpoint are exempt, because after splitting that is how legitimate
            /// junctions look.
            /// </summary>
            private static void ValidateConstraintIntersections(
                IList<InternalPoint> points,
                IList<EdgeKey> constraints)
            {
                for (int firstIndex = 0; firstIndex < constraints.Count; firstIndex++)
                {
                    for (int secondIndex = firstIndex + 1; secondIndex < constraints.Count; secondIndex++)
                    {
                        EdgeKey first = constraints[firstIndex];
                        EdgeKey second = constraints[secondIndex];
                        if (!first.SharesVertex(second) && SegmentsIntersectOrTouch(points, first, second))
                        {
                            throw Validation(TerrainSurfaceValidationCode.CrossingConstraints,
                                "Terrain constraints cross or touch without a shared input vertex.");
                        }
                    }
                }
            }

            /// <summary>
            /// True when two segments cross properly, or when any endpoint is collinear with the
            /// other segment within tolerance and inside its bounding box. This covers T-touches
            /// and collinear overlaps.
            /// </summary>
            internal static bool SegmentsIntersectOrTouch(
                IList<InternalPoint> points,
                EdgeKey first,
                EdgeKey second)
            {
                InternalPoint a = points[first.First];
                InternalPoint b = points[first.Second];
                InternalPoint c = points[second.First];
                InternalPoint d = points[second.Second];

                double ab = Orient(a, b, c);
                double ab2 = Orient(a, b, d);
                double cd = Orient(c, d, a);
                double cd2 = Orient(c, d, b);

                // Each segment's endpoints are strictly on opposite sides of the other segment's
                // line.
                if (AreOnOppositeSides(ab, ab2) && AreOnOppositeSides(cd, cd2))
                {
                    return true;
                }

                // The near-zero orientation has already shown collinearity, so the bounding-box
                // test is enough to place the endpoint on the segment.
                return (Math.Abs(ab) <= OrientationTolerance && OnNormalizedSegment(a, b, c)) ||
                       (Math.Abs(ab2) <= OrientationTolerance && OnNormalizedSegment(a, b, d)) ||
                       (Math.Abs(cd) <= OrientationTolerance && OnNormalizedSegment(c, d, a)) ||
                       (Math.Abs(cd2) <= OrientationTolerance && OnNormalizedSegment(c, d, b));
            }

            /// <summary>
            /// A bounding-box test widened by the tolerance. It is only meaningful once the caller
            /// has shown the point is collinear.
            /// </summary>
            private static bool OnNormalizedSegment(InternalPoint a, InternalPoint b, InternalPoint point)
            {
                return point.X >= Math.Min(a.X, b.X) - OrientationTolerance &&
                       point.X <= Math.Max(a.X, b.X) + OrientationTolerance &&
                       point.Y >= Math.Min(a.Y, b.Y) - OrientationTolerance &&
                       point.Y <= Math.Max(a.Y, b.Y) + OrientationTolerance;
            }

            /// <summary>
            /// Each hole is represented by its first canonical vertex, which is its smallest vertex
            /// index. That vertex must be strictly inside the boundary, and no two holes'
            /// representatives may lie inside or on each other's ring.
            /// </summary>
            private static void ValidateHolePlacement(
                IList<InternalPoint> points,
                IList<int> boundary,
                IList<IList<int>> holes)
            {
                for (int holeIndex = 0; holeIndex < holes.Count; holeIndex++)
                {
                    InternalPoint representative = points[holes[holeIndex][0]];
                    if (!IsPointInPolygon(representative.X, representative.Y, points, boundary, false))
                    {
                        throw Validation(TerrainSurfaceValidationCode.InvalidHole,
                            "Every terrain hole must lie strictly inside the outer boundary.");
                    }

                    for (int otherIndex = holeIndex + 1; otherIndex < holes.Count; otherIndex++)
                    {
                        InternalPoint otherRepresentative = points[holes[otherIndex][0]];
                        // Inclusive tests: a representative touching another hole's ring counts as
                        // an overlap.
                        if (IsPointInPolygon(representative.X, representative.Y, points, holes[otherIndex], true) ||
                            IsPointInPolygon(otherRepresentative.X, otherRepresentative.Y, points, holes[holeIndex], true))
                        {
                            throw Validation(TerrainSurfaceValidationCode.InvalidHole,
                                "Terrain holes cannot overlap or contain one another.");
                        }
                    }
                }
            }

            /// <summary>
            /// Strict test: a point on a hole's ring is not counted as inside that hole.
            /// </summary>
            private static bool IsInsideAnyHole(
                InternalPoint point,
                IList<InternalPoint> points,
                IList<IList<int>> holes)
            {
                for (int index = 0; index < holes.Count; index++)
                {
                    if (IsPointInPolygon(point.X, point.Y, points, holes[index], false))
                    {
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Adds the segments between consecutive vertices and, when close is set, the segment
            /// from the last vertex back to the first.
            /// </summary>
            private static void AddBaseSegments(List<EdgeKey> target, IList<int> vertices, bool close)
            {
                for (int index = 1; index < vertices.Count; index++)
                {
                    target.Add(new EdgeKey(vertices[index - 1], vertices[index]));
                }

                if (close)
                {
                    target.Add(new EdgeKey(vertices[vertices.Count - 1], vertices[0]));
                }
            }

            /// <summary>
            /// Checks every ring edge, including the wrap-around edge through the modulo, against
            /// the undirected key.
            /// </summary>
            private static bool RingContainsEdge(IList<int> ring, EdgeKey edge)
            {
                for (int index = 0; index < ring.Count; index++)
                {
                    EdgeKey current = new EdgeKey(ring[index], ring[(index + 1) % ring.Count]);
                    if (current.Equals(edge))
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Build runs the stages in order and validates after each: a triangulation of the hull,
        /// then constraint recovery, then clipping to the domain. It returns the merged vertices in
        /// their original coordinates together with the surviving triangles, boundary and holes.
        /// </summary>
        public static TerrainSurface Build(TerrainSurfaceInput input)
        {
            if (input == null)
            {
                throw new ArgumentNullException("input");
            }

            BuildContext context = BuildContext.Create(input);
            List<InternalTriangle> triangles = BuildInitialTriangulation(context.Points, context.ConvexHull);
            // The first check uses the hull as the domain, with no holes and no required edges,
            // and demands that every merged vertex is used.
            ValidateTopology(context.Points, triangles, context.ConvexHull, new IList<int>[0], new EdgeKey[0], true);

            RecoverConstraints(context.Points, triangles, context.ConstraintEdges);
            // This check repeats the hull validation and additionally requires every split
            // constraint to be a triangle edge.
            ValidateTopology(context.Points, triangles, context.ConvexHull, new IList<int>[0], context.ConstraintEdges, true);

            List<InternalTriangle> clipped = ClipTriangles(context.Points, triangles, context.Boundary, context.Holes);
            if (clipped.Count == 0)
            {
                throw Validation(TerrainSurfaceValidationCode.TriangulationFailed,
                    "The valid terrain domain did not produce any triangles.");
            }

            // The final check uses the real boundary and holes and only the edges required inside
            // the domain. Vertices outside the domain may now be unused, so full coverage is not
            // demanded.
            ValidateTopology(context.Points, clipped, context.Boundary, context.Holes,
                context.RequiredDomainEdges, false);
            // Every merged vertex is output in index order, including any outside the domain, so
            // triangle indices still point at the right entries.
            List<TerrainPoint3D> points = new List<TerrainPoint3D>(context.Points.Count);
            for (int index = 0; index < context.Points.Count; index++)
            {
                points.Add(context.Points[index].Value);
            }

            List<TerrainTriangle> publicTriangles = CreatePublicTriangles(clipped);
            IList<TerrainPoint3D> outerBoundary = ToPointList(context.Points, context.Boundary);
            List<IList<TerrainPoint3D>> holes = new List<IList<TerrainPoint3D>>();
            for (int index = 0; index < context.Holes.Count; index++)
            {
                holes.Add(ToPointList(context.Points, context.Holes[index]));
            }

            return new TerrainSurface(points, publicTriangles, outerBoundary, holes);
        }

        internal static bool IsFinite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>
        /// Barycentric interpolation over triangle a, b, c. Example: a=(0,0,10), b=(1,0,20),
        /// c=(0,1,30) queried at (0.25,0.25) gives weights 0.5, 0.25 and 0.25, so elevation 17.5.
        /// It returns false for a degenerate triangle, for a point outside by more than
        /// QueryTolerance in any weight, or for a non-finite result.
        /// </summary>
        internal static bool TryInterpolate(
            TerrainPoint3D a,
            TerrainPoint3D b,
            TerrainPoint3D c,
            double x,
            double y,
            out double elevation)
        {
            // Twice the signed area of a, b, c. double.Epsilon is the smallest positive double, so
            // only a denominator of exactly zero, or a subnormal one, is rejected.
            double denominator = (b.Y - c.Y) * (a.X - c.X) + (c.X - b.X) * (a.Y - c.Y);
            if (Math.Abs(denominator) <= double.Epsilon)
            {
                elevation = double.NaN;
                return false;
            }

            double weightA = ((b.Y - c.Y) * (x - c.X) + (c.X - b.X) * (y - c.Y)) / denominator;
            double weightB = ((c.Y - a.Y) * (x - c.X) + (a.X - c.X) * (y - c.Y)) / denominator;
            double weightC = 1.0 - weightA - weightB;
            // Small negative weights are accepted, so a point on a shared edge still interpolates
            // within either neighbouring triangle.
            if (weightA < -QueryTolerance || weightB < -QueryTolerance || weightC < -QueryTolerance)
            {
                elevation = double.NaN;
                return false;
            }

            elevation = weightA * a.Z + weightB * b.Z + weightC * c.Z;
            return IsFinite(elevation);
        }

        /// <summary>
        /// Even-odd ray casting over original coordinates. A point on any edge returns
        /// includeBoundary right away. A null polygon or one with fewer than three vertices
        /// contains nothing.
        /// </summary>
        internal static bool IsPointInPolygon(double x, double y, IList<TerrainPoint3D> polygon, bool includeBoundary)
        {
            if (polygon == null || polygon.Count < 3)
            {
                return false;
            }

            bool inside = false;
            for (int current = 0, previous = polygon.Count - 1; current < polygon.Count; previous = current++)
            {
                TerrainPoint3D start = polygon[previous];
                TerrainPoint3D end = polygon[current];
                if (IsPointOnSegment(start.X, start.Y, end.X, end.Y, x, y))
                {
                    return includeBoundary;
                }

                // The edge counts only if it straddles the horizontal line through y, which
                // excludes horizontal edges and also keeps the division below from being by zero.
                // The toggle fires when the crossing lies to the right of x.
                if ((start.Y > y) != (end.Y > y) &&
                    start.X + (y - start.Y) * (end.X - start.X) / (end.Y - start.Y) > x)
                {
                    inside = !inside;
                }
            }

            return inside;
        }

        private static IList<TerrainPoint3D> ToPointList(IList<InternalPoint> points, IList<int> indices)
        {
            List<TerrainPoint3D> result = new List<TerrainPoint3D>(indices.Count);
            for (int index = 0; index < indices.Count; index++)
            {
                result.Add(points[indices[index]].Value);
            }

            return result;
        }

        /// <summary>
        /// Fans the convex hull from its first vertex, then inserts each interior or edge-collinear
        /// vertex one at a time. No edge flipping is done, so the shape of the result depends on
        /// vertex index order.
        /// </summary>
        private static List<InternalTriangle> BuildInitialTriangulation(
            IList<InternalPoint> points,
            IList<int> convexHull)
        {
            // The canonical hull may run in either direction. Reversing it when clockwise keeps
            // the fan triangles counter-clockwise.
            List<int> ring = EnsureCounterClockwise(points, convexHull);
            List<InternalTriangle> triangles = new List<InternalTriangle>();
            // The hull scan dropped collinear points, so the hull is strictly convex and every fan
            // triangle has non-zero area. Example: a five-vertex ring gives three triangles.
            for (int index = 1; index < ring.Count - 1; index++)
            {
                triangles.Add(MakeTriangle(points, ring[0], ring[index], ring[index + 1]));
            }

            // Vertices lying on hull edges but missing from the ring are inserted here;
            // InsertPoint's edge-split path handles them.
            HashSet<int> hullPoints = new HashSet<int>(ring);
            for (int pointIndex = 0; pointIndex < points.Count; pointIndex++)
            {
                if (!hullPoints.Contains(pointIndex))
                {
                    InsertPoint(points, triangles, pointIndex);
                }
            }

            if (triangles.Count == 0)
            {
                throw Validation(TerrainSurfaceValidationCode.TriangulationFailed,
                    "The terrain vertices did not produce a triangle network.");
            }

            return triangles;
        }

        /// <summary>
        /// Adds one vertex to the list in place. A vertex on an existing edge splits the edge's one
        /// or two owning triangles into two each. Otherwise the first triangle containing the
        /// vertex, with tolerance, is split into three. If neither applies, the method throws.
        /// </summary>
        private static void InsertPoint(IList<InternalPoint> points, List<InternalTriangle> triangles, int pointIndex)
        {
            // Rebuilt on every call, because the triangle indices it stores shift after each
            // removal.
            Dictionary<EdgeKey, List<int>> adjacency = BuildAdjacency(triangles);
            List<EdgeKey> edges = new List<EdgeKey>(adjacency.Keys);
            // Edges are scanned in sorted order, so when a point lies near several edges the same
            // one is picked each run.
            edges.Sort(EdgeKeyComparer.Instance);
            for (int edgeIndex = 0; edgeIndex < edges.Count; edgeIndex++)
            {
                EdgeKey edge = edges[edgeIndex];
                if (!IsPointOnNormalizedSegment(points[edge.First], points[edge.Second], points[pointIndex]))
                {
                    continue;
                }

                // A hull edge has one owner and an interior edge has two.
                List<int> owners = adjacency[edge];
                if (owners.Count < 1 || owners.Count > 2)
                {
                    throw Topology("An insertion edge has an invalid triangle ownership count.");
                }

                List<InternalTriangle> replacements = new List<InternalTriangle>();
                for (int owner = 0; owner < owners.Count; owner++)
                {
                    // Each owner becomes two triangles that meet at the new vertex. Example: edge
                    // (2,9) with a third vertex 5, split at vertex 7, gives (2,7,5) and (7,9,5),
                    // each reoriented by MakeTriangle.
                    int opposite = triangles[owners[owner]].ThirdVertex(edge);
                    replacements.Add(MakeTriangle(points, edge.First, pointIndex, opposite));
                    replacements.Add(MakeTriangle(points, pointIndex, edge.Second, opposite));
                }

                // Owners are removed by descending index before the replacements are appended, so
                // the owner indices stay valid while removing.
                RemoveTriangles(triangles, owners);
                triangles.AddRange(replacements);
                return;
            }

            // Only reached when the vertex lies on no edge within tolerance. The inclusive test
            // accepts a point just outside by rounding.
            for (int index = 0; index < triangles.Count; index++)
            {
                InternalTriangle triangle = triangles[index];
                if (IsPointInsideTriangleInclusive(points, triangle, points[pointIndex]))
                {
                    triangles.RemoveAt(index);
                    triangles.Add(MakeTriangle(points, triangle.A, triangle.B, pointIndex));
                    triangles.Add(MakeTriangle(points, triangle.B, triangle.C, pointIndex));
                    triangles.Add(MakeTriangle(points, triangle.C, triangle.A, pointIndex));
                    return;
                }
            }

            throw Topology("A terrain vertex could not be inserted into the initial triangulation.");
        }

        /// <summary>
        /// Processes constraints in their sorted order. Every constraint handled so far, whether it
        /// was already an edge or had to be recovered, joins the set that later cavities must not
        /// cross or remove.
        /// </summary>
        private static void RecoverConstraints(
            IList<InternalPoint> points,
            List<InternalTriangle> triangles,
            IList<EdgeKey> constraints)
        {
            HashSet<EdgeKey> recovered = new HashSet<EdgeKey>();
            for (int constraintIndex = 0; constraintIndex < constraints.Count; constraintIndex++)
            {
                EdgeKey constraint = constraints[constraintIndex];
                if (!ContainsEdge(triangles, constraint))
                {
                    RecoverConstraintByCavity(points, triangles, constraint, recovered);
                }

                recovered.Add(constraint);
            }
        }

        /// <summary>
        /// Recovers one missing edge. It first finds every existing edge that the constraint
        /// crosses properly and orders those crossings along the constraint. It then collects the
        /// triangle strip between them and replaces it with ear-clipped triangulations of the
        /// polygons on each side of the constraint. The constraint is the shared edge of these two
        /// polygons.
        /// </summary>
        private static void RecoverConstraintByCavity(
            IList<InternalPoint> points,
            List<InternalTriangle> triangles,
            EdgeKey constraint,
            HashSet<EdgeKey> recovered)
        {
            Dictionary<EdgeKey, List<int>> adjacency = BuildAdjacency(triangles);
            List<ConstraintCrossing> crossings = new List<ConstraintCrossing>();
            foreach (KeyValuePair<EdgeKey, List<int>> entry in adjacency)
            {
                // Edges sharing an endpoint with the constraint, or merely touching it, are not
                // counted as crossed.
                if (!ProperlyIntersects(points, constraint, entry.Key))
                {
                    continue;
                }

                // A crossed edge must be interior, with a triangle on each side, so the strip can
                // pass through it.
                if (entry.Value.Count != 2)
                {
                    throw Topology("A breakline crosses an edge without two triangle owners.");
                }

                // Recovering this constraint would have to delete an earlier one, so the build
                // stops instead.
                if (recovered.Contains(entry.Key))
                {
                    throw Topology("A new breakline crosses an already recovered breakline.");
                }

                crossings.Add(new ConstraintCrossing(entry.Key, SegmentIntersectionParameter(points, constraint, entry.Key)));
            }

            if (crossings.Count == 0)
            {
                throw Topology("A missing breakline does not cross a recoverable triangle strip.");
            }

            // Crossings sorted by parameter, from the constraint's First end toward its Second,
            // with ties broken by edge.
            crossings.Sort(ConstraintCrossingComparer.Instance);

            List<int> crossedStrip = TraceCrossedTriangleStrip(
                triangles, adjacency, constraint, crossings);
            // Gathered for the check further on that each of these vertices still appears in the
            // replacement triangles.
            HashSet<int> cavityVertices = new HashSet<int>();
            for (int index = 0; index < crossedStrip.Count; index++)
            {
                InternalTriangle triangle = triangles[crossedStrip[index]];
                cavityVertices.Add(triangle.A);
                cavityVertices.Add(triangle.B);
                cavityVertices.Add(triangle.C);
            }

            // Each side walk starts at the constraint's First vertex and ends at its Second. The
            // closing segment of each side polygon is therefore the constraint itself.
            List<int> leftSide = BuildCavitySideWalk(points, constraint, crossings, true);
            List<int> rightSide = BuildCavitySideWalk(points, constraint, crossings, false);
            List<InternalTriangle> replacements = new List<InternalTriangle>();
            TriangulateWeakPolygon(points, leftSide, replacements);
            TriangulateWeakPolygon(points, rightSide, replacements);

            HashSet<int> replacementVertices = new HashSet<int>();
            for (int index = 0; index < replacements.Count; index++)
            {
                replacementVertices.Add(replacements[index].A);
                replacementVertices.Add(replacements[index].B);
                replacementVertices.Add(replacements[index].C);
            }

            // Any strip vertex that ear clipping left out is inserted into the replacement
            // triangles by the ordinary point insertion.
            List<int> missingVertices = new List<int>();
            foreach (int vertex in cavityVertices)
            {
                if (!replacementVertices.Contains(vertex))
                {
                    missingVertices.Add(vertex);
                }
            }

            // Sorted, so that missing vertices are inserted in a fixed order.
            missingVertices.Sort();
            for (int index = 0; index < missingVertices.Count; index++)
            {
                InsertPoint(points, replacements, missingVertices[index]);
            }

            // Duplicates are detected with TriangleKey, so the same three vertices in any order or
            // orientation count as one.
            HashSet<TriangleKey> newTriangleKeys = new HashSet<TriangleKey>();
            for (int index = 0; index < replacements.Count; index++)
            {
                if (!newTriangleKeys.Add(new TriangleKey(
                        replacements[index].A, replacements[index].B, replacements[index].C)))
                {
                    throw Topology("Cavity retriangulation produced a duplicate replacement triangle.");
                }
            }

            // The strip is removed first, so its triangles are not counted as duplicates in the
            // key set built next.
            RemoveTriangles(triangles, crossedStrip);
            HashSet<TriangleKey> triangleKeys = new HashSet<TriangleKey>();
            for (int index = 0; index < triangles.Count; index++)
            {
                triangleKeys.Add(new TriangleKey(triangles[index].A, triangles[index].B, triangles[index].C));
            }

            for (int index = 0; index < replacements.Count; index++)
            {
                if (triangleKeys.Contains(new TriangleKey(
                        replacements[index].A, replacements[index].B, replacements[index].C)))
                {
                    throw Topology(
                        "Cavity replacement duplicates a triangle outside the traced strip; constraint " +
                        constraint.First.ToString(CultureInfo.InvariantCulture) + "-" +
                        constraint.Second.ToString(CultureInfo.InvariantCulture) + ", replacement " +
                        replacements[index].A.ToString(CultureInfo.InvariantCulture) + "," +
                        replacements[index].B.ToString(CultureInfo.InvariantCulture) + "," +
                        replacements[index].C.ToString(CultureInfo.InvariantCulture) + ", strip " +
                        JoinIntegers(crossedStrip) + ", left " + JoinIntegers(leftSide) +
                        ", right " + JoinIntegers(rightSide) + ".");
                }
            }

            // After splicing in the replacements, the method checks that the constraint and every
            // earlier recovered edge are triangle edges.
            triangles.AddRange(replacements);
            if (!ContainsEdge(triangles, constraint))
            {
                throw Topology("Cavity retriangulation did not recover the requested breakline.");
            }

            foreach (EdgeKey recoveredEdge in recovered)
            {
                if (!ContainsEdge(triangles, recoveredEdge))
                {
                    throw Topology("Cavity retriangulation removed an already recovered breakline.");
                }
            }
        }

        /// <summary>
        /// Formats indices as a comma-separated list for the diagnostic message above.
        /// </summary>
        private static string JoinIntegers(IList<int> values)
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            for (int index = 0; index < values.Count; index++)
            {
                if (index > 0)
                {
                    builder.Append(',');
                }
                builder.Append(values[index]);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Returns the parameter along segment at which it meets the line of crossedEdge, from the
        /// 2D cross products. Example: segment (0,0)-(2,0) against edge (1,-1)-(1,1) gives 2/4 =
        /// 0.5. Nearly parallel lines throw instead.
        /// </summary>
        private static double SegmentIntersectionParameter(
            IList<InternalPoint> points,
            EdgeKey segment,
            EdgeKey crossedEdge)
        {
            InternalPoint p0 = points[segment.First];
            InternalPoint p1 = points[segment.Second];
            InternalPoint q0 = points[crossedEdge.First];
            InternalPoint q1 = points[crossedEdge.Second];
            double segmentX = p1.X - p0.X;
            double segmentY = p1.Y - p0.Y;
            double edgeX = q1.X - q0.X;
            double edgeY = q1.Y - q0.Y;
            double denominator = segmentX * edgeY - segmentY * edgeX;
            if (Math.Abs(denominator) <= OrientationTolerance)
            {
                throw Topology("A breakline crossing does not have a stable intersection parameter.");
            }

            return ((q0.X - p0.X) * edgeY - (q0.Y - p0.Y) * edgeX) / denominator;
        }

        /// <summary>
        /// Walks from the triangle at the constraint's First vertex across each crossed edge in
        /// parameter order. Each step moves to the edge's other owner. The walk must never revisit
        /// a triangle and must end in a triangle containing the Second vertex.
        /// </summary>
        private static List<int> TraceCrossedTriangleStrip(
            IList<InternalTriangle> triangles,
            IDictionary<EdgeKey, List<int>> adjacency,
            EdgeKey constraint,
            IList<ConstraintCrossing> crossings)
        {
            List<int> strip = new List<int>();
            // The first crossing has the smallest parameter. Exactly one of its owners may contain
            // the First vertex.
            List<int> firstOwners = adjacency[crossings[0].Edge];
            int current = -1;
            for (int owner = 0; owner < firstOwners.Count; owner++)
            {
                if (triangles[firstOwners[owner]].HasVertex(constraint.First))
                {
                    if (current >= 0)
                    {
                        throw Topology("A breakline has an ambiguous first crossed triangle.");
                    }

                    current = firstOwners[owner];
                }
            }

            if (current < 0)
            {
                throw Topology("A breakline cannot enter its crossed triangle strip from its first endpoint.");
            }

            strip.Add(current);
            for (int index = 0; index < crossings.Count; index++)
            {
                List<int> owners = adjacency[crossings[index].Edge];
                int next;
                // Each crossed edge was checked to have exactly two owners. Its owner other than
                // the current triangle is the next one in the strip.
                if (owners[0] == current)
                {
                    next = owners[1];
                }
                else if (owners[1] == current)
                {
                    next = owners[0];
                }
                else
                {
                    throw Topology("Ordered breakline crossings do not form one connected triangle strip.");
                }

                if (strip.Contains(next))
                {
                    throw Topology("A breakline triangle strip repeats a triangle.");
                }

                strip.Add(next);
                current = next;
            }

            if (!triangles[current].HasVertex(constraint.Second))
            {
                throw Topology("A breakline cannot leave its crossed triangle strip at its second endpoint.");
            }

            return strip;
        }

        /// <summary>
        /// Lists the crossed-edge endpoints on one side of the constraint, in crossing order.
        /// Example: crossings through edges (4,8) and (4,6) with vertex 4 on the left give a left
        /// walk of First,4,Second and a right walk of First,8,6,Second.
        /// </summary>
        private static List<int> BuildCavitySideWalk(
            IList<InternalPoint> points,
            EdgeKey constraint,
            IList<ConstraintCrossing> crossings,
            bool leftSide)
        {
            List<int> side = new List<int>();
            side.Add(constraint.First);
            for (int crossingIndex = 0; crossingIndex < crossings.Count; crossingIndex++)
            {
                EdgeKey edge = crossings[crossingIndex].Edge;
                double side0 = Orient(points[constraint.First], points[constraint.Second], points[edge.First]);
                int chosen;
                if (leftSide)
                {
                    // A crossed edge's endpoints lie strictly on opposite sides, so when
                    // edge.First is not on the left, edge.Second is.
                    chosen = side0 > OrientationTolerance ? edge.First : edge.Second;
                }
                else
                {
                    chosen = side0 < -OrientationTolerance ? edge.First : edge.Second;
                }

                // Successive crossed edges often share the endpoint on one side. It is recorded
                // only once.
                if (side[side.Count - 1] != chosen)
                {
                    side.Add(chosen);
                }
            }

            if (side[side.Count - 1] != constraint.Second)
            {
                side.Add(constraint.Second);
            }

            return side;
        }

        /// <summary>
        /// Ear-clips a simple polygon given as vertex indices and appends the triangles to target.
        /// The polygon may run in either direction. Closing repeats and adjacent duplicates are
        /// removed first, and fewer than three remaining vertices add nothing.
        /// </summary>
        private static void TriangulateWeakPolygon(
            IList<InternalPoint> points,
            IList<int> source,
            List<InternalTriangle> target)
        {
            List<int> polygon = new List<int>(source);
            while (polygon.Count > 1 && polygon[0] == polygon[polygon.Count - 1])
            {
                polygon.RemoveAt(polygon.Count - 1);
            }
            for (int index = polygon.Count - 1; index > 0; index--)
            {
                if (polygon[index] == polygon[index - 1])
                {
                    polygon.RemoveAt(index);
                }
            }

            if (polygon.Count < 3)
            {
                return;
            }

            double area = SignedArea(points, polygon);
            if (Math.Abs(area) <= OrientationTolerance)
            {
                throw Topology("A breakline cavity side has zero area but contains distinct vertices.");
            }

            // The sign of the polygon's area tells FindDeterministicEar which turn direction
            // counts as convex.
            double desiredSign = area > 0.0 ? 1.0 : -1.0;
            while (polygon.Count > 3)
            {
                int earIndex = FindDeterministicEar(points, polygon, desiredSign);
                if (earIndex < 0)
                {
                    throw Topology("A breakline cavity side could not be triangulated without crossing its boundary.");
                }

                // Wrap-around neighbours of the ear vertex. Removing the ear vertex shrinks the
                // polygon by one per pass until three vertices remain.
                int previous = polygon[(earIndex + polygon.Count - 1) % polygon.Count];
                int current = polygon[earIndex];
                int next = polygon[(earIndex + 1) % polygon.Count];
                target.Add(MakeTriangle(points, previous, current, next));
                polygon.RemoveAt(earIndex);
            }

            target.Add(MakeTriangle(points, polygon[0], polygon[1], polygon[2]));
        }

        /// <summary>
        /// Returns the position of a valid ear whose tip has the smallest vertex index, or -1 if
        /// none exists. A valid ear turns convexly in the polygon's direction, its diagonal lies
        /// inside without touching other edges, its centroid is strictly inside, and no other
        /// vertex lies inside it or on its diagonal.
        /// </summary>
        private static int FindDeterministicEar(
            IList<InternalPoint> points,
            IList<int> polygon,
            double direction)
        {
            int selectedIndex = -1;
            int selectedVertex = int.MaxValue;
            for (int index = 0; index < polygon.Count; index++)
            {
                int previous = polygon[(index + polygon.Count - 1) % polygon.Count];
                int current = polygon[index];
                int next = polygon[(index + 1) % polygon.Count];
                // A reflex or nearly straight corner, within tolerance, cannot be an ear.
                if (direction * Orient(points[previous], points[current], points[next]) <= OrientationTolerance)
                {
                    continue;
                }

                if (!IsEarDiagonalInsidePolygon(points, polygon, previous, next))
                {
                    continue;
                }

                // MakeTriangle returns the triangle counter-clockwise, which the strict
                // containment test needs. The convexity check above already guarantees its area is
                // non-zero.
                InternalTriangle proposed = MakeTriangle(points, previous, current, next);
                double centroidX = (points[previous].X + points[current].X + points[next].X) / 3.0;
                double centroidY = (points[previous].Y + points[current].Y + points[next].Y) / 3.0;
                if (!IsPointInPolygon(centroidX, centroidY, points, polygon, false))
                {
                    continue;
                }

                // Neighbouring positions are skipped. So are vertices equal by index to one of the
                // three corners, which covers polygons that revisit a vertex.
                bool containsOtherVertex = false;
                for (int other = 0; other < polygon.Count; other++)
                {
                    if (other == (index + polygon.Count - 1) % polygon.Count || other == index ||
                        other == (index + 1) % polygon.Count)
                    {
                        continue;
                    }

                    int vertex = polygon[other];
                    if (vertex != previous && vertex != current && vertex != next &&
                        (IsPointStrictlyInsideTriangle(points, proposed, points[vertex]) ||
                         IsPointOnNormalizedSegment(points[previous], points[next], points[vertex])))
                    {
                        containsOtherVertex = true;
                        break;
                    }
                }

                // Ties are settled by vertex index rather than position, so the choice of ear does
                // not depend on where the ring happens to start.
                if (!containsOtherVertex && current < selectedVertex)
                {
                    selectedIndex = index;
                    selectedVertex = current;
                }
            }

            return selectedIndex;
        }

        /// <summary>
        /// True when the segment from first to second touches no polygon edge except those meeting
        /// it at its endpoints, and its midpoint lies strictly inside the polygon.
        /// </summary>
        private static bool IsEarDiagonalInsidePolygon(
            IList<InternalPoint> points,
            IList<int> polygon,
            int first,
            int second)
        {
            if (first == second)
            {
                return false;
            }

            EdgeKey diagonal = new EdgeKey(first, second);
            for (int index = 0; index < polygon.Count; index++)
            {
                EdgeKey edge = new EdgeKey(polygon[index], polygon[(index + 1) % polygon.Count]);
                // Edges meeting the diagonal at an endpoint always touch it there, so they are
                // left out of the crossing test.
                if (edge.Equals(diagonal) || edge.SharesVertex(diagonal))
                {
                    continue;
                }

                if (BuildContext.SegmentsIntersectOrTouch(points, diagonal, edge))
                {
                    return false;
                }
            }

            double x = (points[first].X + points[second].X) / 2.0;
            double y = (points[first].Y + points[second].Y) / 2.0;
            return IsPointInPolygon(x, y, points, polygon, false);
        }

        private static List<int> EnsureCounterClockwise(IList<InternalPoint> points, IList<int> polygon)
        {
            List<int> result = new List<int>(polygon);
            if (SignedArea(points, result) < 0.0)
            {
                result.Reverse();
            }

            return result;
        }

        /// <summary>
        /// True when the point is collinear with the segment within tolerance and lies inside its
        /// bounding box, widened by the same tolerance.
        /// </summary>
        private static bool IsPointOnNormalizedSegment(
            InternalPoint start,
            InternalPoint end,
            InternalPoint point)
        {
            if (Math.Abs(Orient(start, end, point)) > OrientationTolerance)
            {
                return false;
            }

            return point.X >= Math.Min(start.X, end.X) - OrientationTolerance &&
                   point.X <= Math.Max(start.X, end.X) + OrientationTolerance &&
                   point.Y >= Math.Min(start.Y, end.Y) - OrientationTolerance &&
                   point.Y <= Math.Max(start.Y, end.Y) + OrientationTolerance;
        }

        /// <summary>
        /// Assumes a counter-clockwise triangle. Points on an edge, or slightly outside it within
        /// tolerance, count as inside.
        /// </summary>
        private static bool IsPointInsideTriangleInclusive(
            IList<InternalPoint> points,
            InternalTriangle triangle,
            InternalPoint point)
        {
            return Orient(points[triangle.A], points[triangle.B], point) >= -OrientationTolerance &&
                   Orient(points[triangle.B], points[triangle.C], point) >= -OrientationTolerance &&
                   Orient(points[triangle.C], points[triangle.A], point) >= -OrientationTolerance;
        }

        /// <summary>
        /// Assumes a counter-clockwise triangle. The point must be more than the tolerance to the
        /// left of all three edges.
        /// </summary>
        private static bool IsPointStrictlyInsideTriangle(
            IList<InternalPoint> points,
            InternalTriangle triangle,
            InternalPoint point)
        {
            return Orient(points[triangle.A], points[triangle.B], point) > OrientationTolerance &&
                   Orient(points[triangle.B], points[triangle.C], point) > OrientationTolerance &&
                   Orient(points[triangle.C], points[triangle.A], point) > OrientationTolerance;
        }

        /// <summary>
        /// Indices are de-duplicated and then removed from highest to lowest, so each removal
        /// leaves the indices still to be removed unchanged.
        /// </summary>
        private static void RemoveTriangles(List<InternalTriangle> triangles, IList<int> indices)
        {
            List<int> unique = new List<int>(new HashSet<int>(indices));
            unique.Sort();
            for (int index = unique.Count - 1; index >= 0; index--)
            {
                triangles.RemoveAt(unique[index]);
            }
        }

        /// <summary>
        /// Classifies each triangle by its centroid alone: it is kept when the centroid is on or
        /// inside the boundary and not strictly inside any hole. The boundary and hole edges are
        /// already triangle edges at this point, so no kept triangle straddles a ring.
        /// </summary>
        private static List<InternalTriangle> ClipTriangles(
            IList<InternalPoint> points,
            IList<InternalTriangle> triangles,
            IList<int> boundary,
            IList<IList<int>> holes)
        {
            List<InternalTriangle> result = new List<InternalTriangle>();
            for (int index = 0; index < triangles.Count; index++)
            {
                InternalTriangle triangle = triangles[index];
                double centroidX = (points[triangle.A].X + points[triangle.B].X + points[triangle.C].X) / 3.0;
                double centroidY = (points[triangle.A].Y + points[triangle.B].Y + points[triangle.C].Y) / 3.0;
                if (!IsPointInPolygon(centroidX, centroidY, points, boundary, true))
                {
                    continue;
                }

                bool insideHole = false;
                for (int holeIndex = 0; holeIndex < holes.Count; holeIndex++)
                {
                    if (IsPointInPolygon(centroidX, centroidY, points, holes[holeIndex], false))
                    {
                        insideHole = true;
                        break;
                    }
                }

                if (!insideHole)
                {
                    result.Add(triangle);
                }
            }

            return result;
        }

        /// <summary>
        /// Checks a triangle list against a domain. It verifies index range, counter-clockwise
        /// non-degenerate orientation and no duplicate triangles. Edges on the domain rings must
        /// have one owner and all other edges two. Required edges must exist, no two triangles may
        /// overlap, and the total area must match the boundary area minus the hole areas.
        /// </summary>
        private static void ValidateTopology(
            IList<InternalPoint> points,
            IList<InternalTriangle> triangles,
            IList<int> boundary,
            IList<IList<int>> holes,
            IList<EdgeKey> requiredEdges,
            bool requireEveryVertex)
        {
            if (triangles.Count == 0)
            {
                throw Topology("A terrain domain has no triangles.");
            }

            HashSet<int> usedVertices = new HashSet<int>();
            HashSet<TriangleKey> seenTriangles = new HashSet<TriangleKey>();
            double aggregateArea = 0.0;
            for (int index = 0; index < triangles.Count; index++)
            {
                InternalTriangle triangle = triangles[index];
                if (triangle.A < 0 || triangle.B < 0 || triangle.C < 0 ||
                    triangle.A >= points.Count || triangle.B >= points.Count || triangle.C >= points.Count)
                {
                    throw Topology("A triangle references a vertex outside the terrain snapshot.");
                }

                // Orient returns twice the signed area, positive for counter-clockwise. A
                // clockwise or sliver triangle therefore fails here.
                double area = Orient(points[triangle.A], points[triangle.B], points[triangle.C]);
                if (area <= OrientationTolerance)
                {
                    throw Topology("A terrain triangle is degenerate or clockwise.");
                }

                TriangleKey key = new TriangleKey(triangle.A, triangle.B, triangle.C);
                if (!seenTriangles.Add(key))
                {
                    throw Topology("The terrain contains a duplicate triangle at vertices " +
                        triangle.A + ", " + triangle.B + ", " + triangle.C + ".");
                }

                usedVertices.Add(triangle.A);
                usedVertices.Add(triangle.B);
                usedVertices.Add(triangle.C);
                aggregateArea += area / 2.0;
            }

            if (requireEveryVertex && usedVertices.Count != points.Count)
            {
                throw Topology("The full terrain triangulation does not use every input vertex.");
            }

            // Ring edges are split at every collinear vertex, matching how insertion and recovery
            // break them up. Example: a hull edge A-B with vertex P on it is expected as A-P and
            // P-B.
            HashSet<EdgeKey> domainBoundaryEdges = BuildDomainBoundaryEdges(points, boundary, holes);
            Dictionary<EdgeKey, List<int>> adjacency = BuildAdjacency(triangles);
            foreach (KeyValuePair<EdgeKey, List<int>> entry in adjacency)
            {
                // Any edge on the domain's rings may have one owner; every other edge must have
                // exactly two. This rejects both gaps and fold-overs.
                int allowedOwners = domainBoundaryEdges.Contains(entry.Key) ? 1 : 2;
                if (entry.Value.Count != allowedOwners)
                {
                    throw Topology(allowedOwners == 1
                        ? "A declared domain boundary edge does not have exactly one triangle owner."
                        : "An internal edge does not have exactly two triangle owners; the terrain has a gap or non-manifold overlap.");
                }
            }

            // The reverse check: every split ring edge must actually appear as a triangle edge.
            foreach (EdgeKey domainEdge in domainBoundaryEdges)
            {
                List<int> owners;
                if (!adjacency.TryGetValue(domainEdge, out owners) || owners.Count != 1)
                {
                    throw Topology("A required outer or hole boundary edge is absent.");
                }
            }

            // Owner counts were checked above, so here a required edge only has to be present.
            for (int index = 0; index < requiredEdges.Count; index++)
            {
                if (!adjacency.ContainsKey(requiredEdges[index]))
                {
                    throw Topology("A required breakline edge is absent from the terrain.");
                }
            }
            ValidateTriangleIntersections(points, triangles);

            // Hole areas are subtracted as absolute values, because canonical rings may run either
            // way.
            double expectedArea = Math.Abs(SignedArea(points, boundary));
            for (int index = 0; index < holes.Count; index++)
            {
                expectedArea -= Math.Abs(SignedArea(points, holes[index]));
            }

            if (expectedArea <= OrientationTolerance)
            {
                throw Topology("The declared terrain domain has no positive area.");
            }

            // The tolerance is relative with an absolute floor. Example: an expected area of 0.5
            // gives max(1e-10, 5e-10) = 5e-10.
            double tolerance = Math.Max(QueryTolerance, expectedArea * 1e-9);
            if (Math.Abs(aggregateArea - expectedArea) > tolerance)
            {
                throw Topology("Triangle area does not completely cover the declared domain or contains overlap.");
            }
        }

        private static HashSet<EdgeKey> BuildDomainBoundaryEdges(
            IList<InternalPoint> points,
            IList<int> boundary,
            IList<IList<int>> holes)
        {
            HashSet<EdgeKey> result = new HashSet<EdgeKey>();
            AddRingEdges(points, boundary, result);
            for (int holeIndex = 0; holeIndex < holes.Count; holeIndex++)
            {
                AddRingEdges(points, holes[holeIndex], result);
            }

            return result;
        }

        private static void AddRingEdges(IList<InternalPoint> points, IList<int> ring, HashSet<EdgeKey> target)
        {
            for (int index = 0; index < ring.Count; index++)
            {
                EdgeKey segment = new EdgeKey(ring[index], ring[(index + 1) % ring.Count]);
                AddGeometricSplitEdges(points, segment, target);
            }
        }

        /// <summary>
        /// Splits a ring segment at collinear vertices as AddSplitEdgesForBase does, but without
        /// the Z consistency check.
        /// </summary>
        private static void AddGeometricSplitEdges(
            IList<InternalPoint> points,
            EdgeKey segment,
            HashSet<EdgeKey> target)
        {
            List<VertexParameter> crossings = new List<VertexParameter>();
            InternalPoint start = points[segment.First];
            InternalPoint end = points[segment.Second];
            double deltaX = end.X - start.X;
            double deltaY = end.Y - start.Y;
            double lengthSquared = deltaX * deltaX + deltaY * deltaY;
            for (int vertexIndex = 0; vertexIndex < points.Count; vertexIndex++)
            {
                InternalPoint candidate = points[vertexIndex];
                if (Math.Abs(Orient(start, end, candidate)) > OrientationTolerance)
                {
                    continue;
                }

                double parameter = ((candidate.X - start.X) * deltaX + (candidate.Y - start.Y) * deltaY) / lengthSquared;
                if (parameter >= -OrientationTolerance && parameter <= 1.0 + OrientationTolerance)
                {
                    crossings.Add(new VertexParameter(vertexIndex, parameter));
                }
            }

            crossings.Sort(VertexParameterComparer.Instance);
            for (int index = 1; index < crossings.Count; index++)
            {
                if (crossings[index - 1].VertexIndex != crossings[index].VertexIndex)
                {
                    target.Add(new EdgeKey(crossings[index - 1].VertexIndex, crossings[index].VertexIndex));
                }
            }
        }

        /// <summary>
        /// Compares every pair of triangles, quadratic in the triangle count, after a bounding-box
        /// rejection. Edges of two triangles must not cross or touch away from a shared vertex, nor
        /// run collinearly past one. Neither triangle may strictly contain a vertex of the other
        /// that it does not share.
        /// </summary>
        private static void ValidateTriangleIntersections(
            IList<InternalPoint> points,
            IList<InternalTriangle> triangles)
        {
            for (int firstIndex = 0; firstIndex < triangles.Count; firstIndex++)
            {
                InternalTriangle first = triangles[firstIndex];
                for (int secondIndex = firstIndex + 1; secondIndex < triangles.Count; secondIndex++)
                {
                    InternalTriangle second = triangles[secondIndex];
                    if (!TriangleBoundsOverlap(points, first, second))
                    {
                        continue;
                    }

                    EdgeKey[] firstEdges = first.GetEdges();
                    EdgeKey[] secondEdges = second.GetEdges();
                    for (int edgeIndex = 0; edgeIndex < firstEdges.Length; edgeIndex++)
                    {
                        for (int otherEdgeIndex = 0; otherEdgeIndex < secondEdges.Length; otherEdgeIndex++)
                        {
                            EdgeKey left = firstEdges[edgeIndex];
                            EdgeKey right = secondEdges[otherEdgeIndex];
                            // An edge shared by two triangles is their normal junction, not a
                            // conflict.
                            if (left.Equals(right))
                            {
                                continue;
                            }

                            if (!left.SharesVertex(right) &&
                                BuildContext.SegmentsIntersectOrTouch(points, left, right))
                            {
                                throw Topology("Two terrain triangle edges cross or touch without a shared vertex.");
                            }

                            // Two edges leaving a shared vertex in the same direction would
                            // overlap along a line.
                            if (left.SharesVertex(right) &&
                                CollinearEdgesOverlapBeyondSharedVertex(points, left, right))
                            {
                                throw Topology("Two terrain triangle edges overlap beyond their shared vertex.");
                            }
                        }
                    }

                    // This catches a small triangle lying wholly inside a larger one, where no
                    // edges cross.
                    if (HasStrictlyContainedNonSharedVertex(points, first, second) ||
                        HasStrictlyContainedNonSharedVertex(points, second, first))
                    {
                        throw Topology("Two terrain triangles have overlapping interiors.");
                    }
                }
            }
        }

        /// <summary>
        /// Axis-aligned box overlap, widened by the tolerance so that boxes which only touch are
        /// still tested.
        /// </summary>
        private static bool TriangleBoundsOverlap(
            IList<InternalPoint> points,
            InternalTriangle first,
            InternalTriangle second)
        {
            double firstMinX = Math.Min(points[first.A].X, Math.Min(points[first.B].X, points[first.C].X));
            double firstMaxX = Math.Max(points[first.A].X, Math.Max(points[first.B].X, points[first.C].X));
            double firstMinY = Math.Min(points[first.A].Y, Math.Min(points[first.B].Y, points[first.C].Y));
            double firstMaxY = Math.Max(points[first.A].Y, Math.Max(points[first.B].Y, points[first.C].Y));
            double secondMinX = Math.Min(points[second.A].X, Math.Min(points[second.B].X, points[second.C].X));
            double secondMaxX = Math.Max(points[second.A].X, Math.Max(points[second.B].X, points[second.C].X));
            double secondMinY = Math.Min(points[second.A].Y, Math.Min(points[second.B].Y, points[second.C].Y));
            double secondMaxY = Math.Max(points[second.A].Y, Math.Max(points[second.B].Y, points[second.C].Y));

            return firstMaxX >= secondMinX - OrientationTolerance &&
                   secondMaxX >= firstMinX - OrientationTolerance &&
                   firstMaxY >= secondMinY - OrientationTolerance &&
                   secondMaxY >= firstMinY - OrientationTolerance;
        }

        private static bool HasStrictlyContainedNonSharedVertex(
            IList<InternalPoint> points,
            InternalTriangle container,
            InternalTriangle candidate)
        {
            int[] vertices = new int[] { candidate.A, candidate.B, candidate.C };
            for (int index = 0; index < vertices.Length; index++)
            {
                if (!container.HasVertex(vertices[index]) &&
                    IsPointStrictlyInsideTriangle(points, container, points[vertices[index]]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True when two edges with a common vertex are collinear and point the same way from it.
        /// Example: from shared (0,0), edges to (1,0) and (2,0) give a dot product of 2 and
        /// overlap, while edges to (1,0) and (-1,0) give -1 and do not.
        /// </summary>
        private static bool CollinearEdgesOverlapBeyondSharedVertex(
            IList<InternalPoint> points,
            EdgeKey first,
            EdgeKey second)
        {
            // Assumes the edges share a vertex, which the caller has checked. If first.First is
            // not shared, first.Second is.
            int shared = first.First == second.First || first.First == second.Second
                ? first.First
                : first.Second;
            int firstOther = first.First == shared ? first.Second : first.First;
            int secondOther = second.First == shared ? second.Second : second.First;
            if (Math.Abs(Orient(points[firstOther], points[shared], points[secondOther])) > OrientationTolerance)
            {
                return false;
            }

            double firstX = points[firstOther].X - points[shared].X;
            double firstY = points[firstOther].Y - points[shared].Y;
            double secondX = points[secondOther].X - points[shared].X;
            double secondY = points[secondOther].Y - points[shared].Y;
            return firstX * secondX + firstY * secondY > OrientationTolerance;
        }

        /// <summary>
        /// Rotates each triangle so its smallest index comes first while keeping the cyclic order,
        /// and with it the counter-clockwise orientation. It then sorts all triangles. Example:
        /// (5,2,9) becomes (2,9,5), and (7,8,3) becomes (3,7,8).
        /// </summary>
        private static List<TerrainTriangle> CreatePublicTriangles(IList<InternalTriangle> source)
        {
            List<TerrainTriangle> result = new List<TerrainTriangle>(source.Count);
            for (int index = 0; index < source.Count; index++)
            {
                InternalTriangle triangle = source[index];
                int first = triangle.A;
                int second = triangle.B;
                int third = triangle.C;
                if (second < first && second < third)
                {
                    int oldFirst = first;
                    first = second;
                    second = third;
                    third = oldFirst;
                }
                else if (third < first && third < second)
                {
                    int oldFirst = first;
                    first = third;
                    third = second;
                    second = oldFirst;
                }

                result.Add(new TerrainTriangle(first, second, third));
            }

            result.Sort(TerrainTriangleComparer.Instance);
            return result;
        }

        /// <summary>
        /// Returns the triangle with counter-clockwise winding, swapping the first two vertices
        /// when the input turns clockwise. It throws on a near-zero area instead of creating a
        /// sliver.
        /// </summary>
        private static InternalTriangle MakeTriangle(IList<InternalPoint> points, int a, int b, int c)
        {
            double area = Orient(points[a], points[b], points[c]);
            if (Math.Abs(area) <= OrientationTolerance)
            {
                throw Validation(TerrainSurfaceValidationCode.TriangulationFailed,
                    "A zero-area triangle was encountered.");
            }

            return area > 0.0 ? new InternalTriangle(a, b, c) : new InternalTriangle(b, a, c);
        }

        /// <summary>
        /// Maps each undirected edge to the indices of the triangles that use it. The indices are
        /// valid only until the list is next changed.
        /// </summary>
        private static Dictionary<EdgeKey, List<int>> BuildAdjacency(IList<InternalTriangle> triangles)
        {
            Dictionary<EdgeKey, List<int>> result = new Dictionary<EdgeKey, List<int>>();
            for (int index = 0; index < triangles.Count; index++)
            {
                InternalTriangle triangle = triangles[index];
                AddOwner(result, new EdgeKey(triangle.A, triangle.B), index);
                AddOwner(result, new EdgeKey(triangle.B, triangle.C), index);
                AddOwner(result, new EdgeKey(triangle.C, triangle.A), index);
            }

            return result;
        }

        private static void AddOwner(Dictionary<EdgeKey, List<int>> map, EdgeKey edge, int triangleIndex)
        {
            List<int> owners;
            if (!map.TryGetValue(edge, out owners))
            {
                owners = new List<int>();
                map.Add(edge, owners);
            }

            owners.Add(triangleIndex);
        }

        /// <summary>
        /// A linear scan over all triangles for each query.
        /// </summary>
        private static bool ContainsEdge(IList<InternalTriangle> triangles, EdgeKey edge)
        {
            for (int index = 0; index < triangles.Count; index++)
            {
                if (triangles[index].Contains(edge))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A strict crossing only: shared endpoints, touching and collinear cases all return false.
        /// </summary>
        private static bool ProperlyIntersects(IList<InternalPoint> points, EdgeKey first, EdgeKey second)
        {
            if (first.SharesVertex(second))
            {
                return false;
            }

            double firstSide = Orient(points[first.First], points[first.Second], points[second.First]);
            double secondSide = Orient(points[first.First], points[first.Second], points[second.Second]);
            double thirdSide = Orient(points[second.First], points[second.Second], points[first.First]);
            double fourthSide = Orient(points[second.First], points[second.Second], points[first.Second]);
            return AreOnOppositeSides(firstSide, secondSide) && AreOnOppositeSides(thirdSide, fourthSide);
        }

        /// <summary>
        /// Twice the signed area of a, b, c: positive when c lies to the left of a→b. Example:
        /// (0,0), (1,0), (0,1) gives 1.
        /// </summary>
        private static double Orient(InternalPoint a, InternalPoint b, InternalPoint c)
        {
            return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
        }

        /// <summary>
        /// Both values must clear the tolerance with opposite signs, so a value near zero never
        /// counts as a side.
        /// </summary>
        private static bool AreOnOppositeSides(double first, double second)
        {
            return (first > OrientationTolerance && second < -OrientationTolerance) ||
                   (first < -OrientationTolerance && second > OrientationTolerance);
        }

        /// <summary>
        /// The same even-odd ray cast as the public overload, applied to normalized coordinates of
        /// indexed vertices.
        /// </summary>
        private static bool IsPointInPolygon(
            double x,
            double y,
            IList<InternalPoint> points,
            IList<int> polygon,
            bool includeBoundary)
        {
            bool inside = false;
            for (int current = 0, previous = polygon.Count - 1; current < polygon.Count; previous = current++)
            {
                InternalPoint start = points[polygon[previous]];
                InternalPoint end = points[polygon[current]];
                if (IsPointOnSegment(start.X, start.Y, end.X, end.Y, x, y))
                {
                    return includeBoundary;
                }

                if ((start.Y > y) != (end.Y > y) &&
                    start.X + (y - start.Y) * (end.X - start.X) / (end.Y - start.Y) > x)
                {
                    inside = !inside;
                }
            }

            return inside;
        }

        /// <summary>
        /// Tests, with tolerance, whether (px,py) lies on the segment from (ax,ay) to (bx,by). The
        /// collinearity check scales the cross product by the product of the two lengths, floored
        /// at 1. The projection check allows QueryTolerance beyond either end.
        /// </summary>
        private static bool IsPointOnSegment(double ax, double ay, double bx, double by, double px, double py)
        {
            double segmentX = bx - ax;
            double segmentY = by - ay;
            double offsetX = px - ax;
            double offsetY = py - ay;
            double cross = segmentX * offsetY - segmentY * offsetX;
            double scale = Math.Max(1.0,
                Math.Sqrt(segmentX * segmentX + segmentY * segmentY) * Math.Sqrt(offsetX * offsetX + offsetY * offsetY));
            if (Math.Abs(cross) > QueryTolerance * scale)
            {
                return false;
            }

            // The dot product measures the projection on the unscaled segment, so 0 and
            // lengthSquared mark the two endpoints.
            double dot = offsetX * segmentX + offsetY * segmentY;
            double lengthSquared = segmentX * segmentX + segmentY * segmentY;
            return dot >= -QueryTolerance * Math.Max(1.0, lengthSquared) &&
                   dot <= lengthSquared + QueryTolerance * Math.Max(1.0, lengthSquared);
        }

        /// <summary>
        /// Andrew's monotone chain. It needs the vertex indices sorted by X, then Y, which Create's
        /// sort followed by an order-preserving normalization provides. Dropping turns at or below
        /// the tolerance removes collinear points, so the hull keeps only its strict corners, in
        /// counter-clockwise order before canonicalization.
        /// </summary>
        private static List<int> BuildConvexHull(IList<InternalPoint> points)
        {
            List<int> lower = new List<int>();
            for (int index = 0; index < points.Count; index++)
            {
                while (lower.Count >= 2 &&
                       Orient(points[lower[lower.Count - 2]], points[lower[lower.Count - 1]], points[index]) <= OrientationTolerance)
                {
                    lower.RemoveAt(lower.Count - 1);
                }

                lower.Add(index);
            }

            List<int> upper = new List<int>();
            for (int index = points.Count - 1; index >= 0; index--)
            {
                while (upper.Count >= 2 &&
                       Orient(points[upper[upper.Count - 2]], points[upper[upper.Count - 1]], points[index]) <= OrientationTolerance)
                {
                    upper.RemoveAt(upper.Count - 1);
                }

                upper.Add(index);
            }

            // Each chain's last point is the other chain's first, so one copy of each is dropped
            // before the chains are joined.
            if (lower.Count > 0)
            {
                lower.RemoveAt(lower.Count - 1);
            }

            if (upper.Count > 0)
            {
                upper.RemoveAt(upper.Count - 1);
            }

            lower.AddRange(upper);
            return CanonicalizeRing(lower);
        }

        /// <summary>
        /// Rotates the ring to start at its smallest index and then takes whichever direction gives
        /// the lexicographically smaller sequence. Example: [4,1,7,2] gives forward [1,7,2,4] and
        /// backward [1,4,2,7], so backward is returned. The result can therefore be clockwise.
        /// </summary>
        private static List<int> CanonicalizeRing(IList<int> ring)
        {
            int start = 0;
            for (int index = 1; index < ring.Count; index++)
            {
                if (ring[index] < ring[start])
                {
                    start = index;
                }
            }

            List<int> forward = new List<int>(ring.Count);
            List<int> backward = new List<int>(ring.Count);
            for (int offset = 0; offset < ring.Count; offset++)
            {
                forward.Add(ring[(start + offset) % ring.Count]);
                int reverseIndex = start - offset;
                while (reverseIndex < 0)
                {
                    reverseIndex += ring.Count;
                }

                backward.Add(ring[reverseIndex]);
            }

            for (int index = 0; index < ring.Count; index++)
            {
                if (forward[index] < backward[index])
                {
                    return forward;
                }

                if (forward[index] > backward[index])
                {
                    return backward;
                }
            }

            return forward;
        }

        /// <summary>
        /// The shoelace formula over normalized XY: positive for counter-clockwise rings and
        /// negative for clockwise ones.
        /// </summary>
        private static double SignedArea(IList<InternalPoint> points, IList<int> ring)
        {
            double area = 0.0;
            for (int index = 0; index < ring.Count; index++)
            {
                InternalPoint current = points[ring[index]];
                InternalPoint next = points[ring[(index + 1) % ring.Count]];
                area += current.X * next.Y - current.Y * next.X;
            }

            return area / 2.0;
        }

        /// <summary>
        /// An orientation-free identity for a triangle: the three indices sorted. Example: (9,2,5)
        /// gives minimum 2, maximum 9 and middle 16 - 11 = 5.
        /// </summary>
        private struct TriangleKey : IEquatable<TriangleKey>
        {
            internal TriangleKey(int first, int second, int third)
            {
                int minimum = Math.Min(first, Math.Min(second, third));
                int maximum = Math.Max(first, Math.Max(second, third));
                First = minimum;
                Third = maximum;
                Second = first + second + third - minimum - maximum;
            }

            private int First { get; set; }
            private int Second { get; set; }
            private int Third { get; set; }

            public bool Equals(TriangleKey other)
            {
                return First == other.First && Second == other.Second && Third == other.Third;
            }

            public override bool Equals(object obj)
            {
                return obj is TriangleKey && Equals((TriangleKey)obj);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    return (First * 397 ^ Second) * 397 ^ Third;
                }
            }
        }

        /// <summary>
        /// Three vertex indices. Every triangle built through MakeTriangle is counter-clockwise.
        /// </summary>
        private struct InternalTriangle
        {
            internal InternalTriangle(int a, int b, int c)
            {
                A = a;
                B = b;
                C = c;
            }

            internal int A { get; private set; }
            internal int B { get; private set; }
            internal int C { get; private set; }

            internal bool Contains(EdgeKey edge)
            {
                EdgeKey first = new EdgeKey(A, B);
                if (first.Equals(edge))
                {
                    return true;
                }

                EdgeKey second = new EdgeKey(B, C);
                if (second.Equals(edge))
                {
                    return true;
                }

                EdgeKey third = new EdgeKey(C, A);
                return third.Equals(edge);
            }

            internal bool HasVertex(int vertex)
            {
                return A == vertex || B == vertex || C == vertex;
            }

            internal EdgeKey[] GetEdges()
            {
                return new EdgeKey[] {
                    new EdgeKey(A, B), new EdgeKey(B, C), new EdgeKey(C, A) };
            }

            /// <summary>
            /// Returns the first of A and B that is not an endpoint of the edge, and otherwise C.
            /// The result is meaningful only for an edge of this triangle.
            /// </summary>
            internal int ThirdVertex(EdgeKey edge)
            {
                if (A != edge.First && A != edge.Second)
                {
                    return A;
                }
                if (B != edge.First && B != edge.Second)
                {
                    return B;
                }

                return C;
            }
        }

        /// <summary>
        /// A crossed edge together with the parameter at which the constraint meets it.
        /// </summary>
        private struct ConstraintCrossing
        {
            internal ConstraintCrossing(EdgeKey edge, double parameter)
            {
                Edge = edge;
                Parameter = parameter;
            }

            internal EdgeKey Edge { get; private set; }
            internal double Parameter { get; private set; }
        }

        /// <summary>
        /// Orders crossings along the constraint. Ties fall back to the edge indices, so the order
        /// is fixed from run to run.
        /// </summary>
        private sealed class ConstraintCrossingComparer : IComparer<ConstraintCrossing>
        {
            internal static readonly ConstraintCrossingComparer Instance = new ConstraintCrossingComparer();

            public int Compare(ConstraintCrossing left, ConstraintCrossing right)
            {
                int value = left.Parameter.CompareTo(right.Parameter);
                if (value != 0)
                {
                    return value;
                }

                value = left.Edge.First.CompareTo(right.Edge.First);
                return value != 0 ? value : left.Edge.Second.CompareTo(right.Edge.Second);
            }
        }

        private static TerrainSurfaceValidationException Validation(TerrainSurfaceValidationCode code, string message)
        {
            return new TerrainSurfaceValidationException(code, message);
        }

        /// <summary>
        /// Every triangulation-consistency failure uses the TopologyInvalid code, so only the
        /// message tells these failures apart.
        /// </summary>
        private static TerrainSurfaceValidationException Topology(string message)
        {
            return Validation(TerrainSurfaceValidationCode.TopologyInvalid, message);
        }
    }
}
