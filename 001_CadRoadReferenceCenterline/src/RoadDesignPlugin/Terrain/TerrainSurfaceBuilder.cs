/*
 * Defines a triangle-index struct, an elevation-query result struct and the immutable
 * TerrainSurface that answers point elevation queries. TerrainSurface copies its vertices,
 * triangles, boundary and hole rings at construction and never changes them afterwards.
 * QueryElevation runs a fixed order of tests: finite coordinates, then boundary inclusion, then
 * hole exclusion, then a scan of the triangles in stored order that returns the first interpolated
 * elevation. Each failed test returns its own status with a NaN elevation. The finiteness, polygon
 * and interpolation helpers are static members of TerrainSurfaceBuilder.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace CadRoadReferenceCenterline.Terrain
{
    /// <summary>
    /// Immutable triangle indices pointing into TerrainSurface.Vertices.
    /// </summary>
    public struct TerrainTriangle : IEquatable<TerrainTriangle>
    {
        /// <summary>
        /// Indices are stored as given; nothing here checks that they are non-negative, distinct or
        /// within a vertex list.
        /// </summary>
        public TerrainTriangle(int firstVertexIndex, int secondVertexIndex, int thirdVertexIndex)
            : this()
        {
            FirstVertexIndex = firstVertexIndex;
            SecondVertexIndex = secondVertexIndex;
            ThirdVertexIndex = thirdVertexIndex;
        }

        public int FirstVertexIndex { get; private set; }
        public int SecondVertexIndex { get; private set; }
        public int ThirdVertexIndex { get; private set; }

        /// <summary>
        /// Tests both orientations of each of the three edges. For example, triangle (4, 7, 9)
        /// contains edge (9, 4) through its third edge, and also (4, 9), but not (4, 5).
        /// </summary>
        public bool ContainsEdge(int first, int second)
        {
            return HasPair(FirstVertexIndex, SecondVertexIndex, first, second)
                || HasPair(SecondVertexIndex, ThirdVertexIndex, first, second)
                || HasPair(ThirdVertexIndex, FirstVertexIndex, first, second);
        }

        /// <summary>
        /// Order-sensitive: (0, 1, 2) and (1, 2, 0) describe the same triangle yet are not equal,
        /// whereas ContainsEdge ignores edge direction.
        /// </summary>
        public bool Equals(TerrainTriangle other)
        {
            return FirstVertexIndex == other.FirstVertexIndex
                && SecondVertexIndex == other.SecondVertexIndex
                && ThirdVertexIndex == other.ThirdVertexIndex;
        }

        public override bool Equals(object obj)
        {
            return obj is TerrainTriangle && Equals((TerrainTriangle)obj);
        }

        public override int GetHashCode()
        {
            // unchecked lets the multiply-xor combination wrap on overflow instead of throwing in
            // a checked build.
            unchecked
            {
                int hash = FirstVertexIndex;
                hash = (hash * 397) ^ SecondVertexIndex;
                return (hash * 397) ^ ThirdVertexIndex;
            }
        }

        private static bool HasPair(int a, int b, int first, int second)
        {
            return (a == first && b == second) || (a == second && b == first);
        }
    }

    /// <summary>
    /// No interpolation is done outside the boundary, inside holes or where no
    /// triangle yields a value. The status tells those no-data cases apart.
    /// </summary>
    public struct TerrainElevationQueryResult
    {
        /// <summary>
        /// Private, so results can only come from Success or NoData.
        /// </summary>
        private TerrainElevationQueryResult(TerrainElevationQueryStatus status, double elevation)
            : this()
        {
            Status = status;
            Elevation = elevation;
        }

        public TerrainElevationQueryStatus Status { get; private set; }
        public double Elevation { get; private set; }
        /// <summary>
        /// True only for Success; every no-data status gives false.
        /// </summary>
        public bool HasValue { get { return Status == TerrainElevationQueryStatus.Success; } }

        internal static TerrainElevationQueryResult Success(double elevation)
        {
            return new TerrainElevationQueryResult(TerrainElevationQueryStatus.Success, elevation);
        }

        internal static TerrainElevationQueryResult NoData(TerrainElevationQueryStatus status)
        {
            // NaN marks the missing elevation, so arithmetic on Elevation without first checking
            // HasValue yields NaN rather than a plausible zero.
            return new TerrainElevationQueryResult(status, double.NaN);
        }
    }

    /// <summary>
    /// A triangulated terrain surface with its boundary and holes.
    /// </summary>
    public sealed class TerrainSurface
    {
        private readonly ReadOnlyCollection<TerrainPoint3D> _vertices;
        private readonly ReadOnlyCollection<TerrainTriangle> _triangles;
        private readonly IList<TerrainPoint3D> _boundary;
        private readonly IList<IList<TerrainPoint3D>> _holes;

        /// <summary>
        /// Copies every list, and each hole ring separately, so later changes to the caller's lists
        /// do not alter the surface. Arguments must be non-null, because the List constructors and
        /// holes.Count would throw otherwise. Triangle indices are not checked here; an index
        /// outside Vertices throws when QueryElevation reaches that triangle.
        /// </summary>
        internal TerrainSurface(
            IList<TerrainPoint3D> vertices,
            IList<TerrainTriangle> triangles,
            IList<TerrainPoint3D> boundary,
            IList<IList<TerrainPoint3D>> holes)
        {
            _vertices = new List<TerrainPoint3D>(vertices).AsReadOnly();
            _triangles = new List<TerrainTriangle>(triangles).AsReadOnly();
            _boundary = new List<TerrainPoint3D>(boundary).AsReadOnly();
            var copiedHoles = new List<IList<TerrainPoint3D>>();
            for (int i = 0; i < holes.Count; i++)
            {
                copiedHoles.Add(new List<TerrainPoint3D>(holes[i]).AsReadOnly());
            }
            _holes = copiedHoles.AsReadOnly();
        }

        public IList<TerrainPoint3D> Vertices { get { return _vertices; } }
        public IList<TerrainTriangle> Triangles { get { return _triangles; } }

        public TerrainElevationQueryResult QueryElevation(double x, double y)
        {
            // NaN or infinite coordinates give plain NoData, the same status as a point that no
            // triangle covers.
            if (!TerrainSurfaceBuilder.IsFinite(x) || !TerrainSurfaceBuilder.IsFinite(y))
            {
                return TerrainElevationQueryResult.NoData(TerrainElevationQueryStatus.NoData);
            }

            if (!TerrainSurfaceBuilder.IsPointInPolygon(x, y, _boundary, true))
            {
                return TerrainElevationQueryResult.NoData(TerrainElevationQueryStatus.OutsideBoundary);
            }

            // Polygon boundaries use closed inclusion; hole interiors exclude their boundary.
            for (int i = 0; i < _holes.Count; i++)
            {
                if (TerrainSurfaceBuilder.IsPointInPolygon(x, y, _holes[i], false))
                {
                    return TerrainElevationQueryResult.NoData(TerrainElevationQueryStatus.InsideHole);
                }
            }

            // Linear scan in stored order, so query time grows with the triangle count. If
            // TryInterpolate accepts a point for two triangles, the earlier triangle's value is
            // returned.
            for (int i = 0; i < _triangles.Count; i++)
            {
                var triangle = _triangles[i];
                var a = _vertices[triangle.FirstVertexIndex];
                var b = _vertices[triangle.SecondVertexIndex];
                var c = _vertices[triangle.ThirdVertexIndex];
                double z;
                if (TerrainSurfaceBuilder.TryInterpolate(a, b, c, x, y, out z))
                {
                    return TerrainElevationQueryResult.Success(z);
                }
            }
            // Reached when the point lies inside the boundary and outside every hole, but no
            // triangle yields a value.
            return TerrainElevationQueryResult.NoData(TerrainElevationQueryStatus.NoData);
        }
    }
}
