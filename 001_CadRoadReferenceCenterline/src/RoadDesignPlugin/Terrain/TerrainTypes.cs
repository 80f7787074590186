/*
 * Input value types for terrain building: a 3D point, a polyline snapshot, a bundle of elevation
 * points, breaklines, boundary and holes, and a validation exception that carries a code.
 * Constructors copy incoming sequences into read-only lists, and TerrainSurfaceInput also
 * re-snapshots every polyline, so later changes to the caller's collections do not reach a stored
 * input. Points compare their coordinates exactly.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace CadRoadReferenceCenterline.Terrain
{
    /// <summary>
    /// An immutable 3D point in metre-based model space.
    /// </summary>
    public struct TerrainPoint3D : IEquatable<TerrainPoint3D>
    {
        public TerrainPoint3D(double x, double y, double z)
            : this()
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; private set; }
        public double Y { get; private set; }
        public double Z { get; private set; }

        /// <summary>
        /// Exact comparison using double.Equals with no tolerance: points a millionth of a metre
        /// apart are distinct, and a NaN coordinate compares equal to NaN, unlike with the double
        /// == operator.
        /// </summary>
        public bool Equals(TerrainPoint3D other)
        {
            return X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z);
        }

        public override bool Equals(object obj)
        {
            return obj is TerrainPoint3D && Equals((TerrainPoint3D)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = X.GetHashCode();
                hash = (hash * 397) ^ Y.GetHashCode();
                return (hash * 397) ^ Z.GetHashCode();
            }
        }

        /// <summary>
        /// Delegates to Equals, so it shares the same exact comparison in which NaN equals NaN.
        /// </summary>
        public static bool operator ==(TerrainPoint3D left, TerrainPoint3D right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(TerrainPoint3D left, TerrainPoint3D right)
        {
            return !left.Equals(right);
        }
    }

    /// <summary>
    /// A detached polyline/polygon snapshot holding a read-only copy of its vertices.
    /// </summary>
    public sealed class TerrainPolylineSnapshot
    {
        private readonly ReadOnlyCollection<TerrainPoint3D> _vertices;

        /// <summary>
        /// Enumerates the vertices once into a list; a null sequence throws ArgumentNullException.
        /// </summary>
        public TerrainPolylineSnapshot(IEnumerable<TerrainPoint3D> vertices)
        {
            if (vertices == null) throw new ArgumentNullException("vertices");
            _vertices = new List<TerrainPoint3D>(vertices).AsReadOnly();
        }

        public IList<TerrainPoint3D> Vertices { get { return _vertices; } }
    }

    /// <summary>
    /// All data needed to build a terrain surface, held as detached copies
    /// without retaining drawing objects.
    /// </summary>
    public sealed class TerrainSurfaceInput
    {
        private readonly ReadOnlyCollection<TerrainPoint3D> _elevationPoints;
        private readonly ReadOnlyCollection<TerrainPolylineSnapshot> _breaklines;
        private readonly ReadOnlyCollection<TerrainPolylineSnapshot> _holes;

        /// <summary>
        /// Builds an input with no boundary and no holes: Boundary is then null and Holes is empty.
        /// </summary>
        public TerrainSurfaceInput(
            IEnumerable<TerrainPoint3D> elevationPoints,
            IEnumerable<TerrainPolylineSnapshot> breaklines)
            : this(elevationPoints, breaklines, null, null)
        {
        }

        public TerrainSurfaceInput(
            IEnumerable<TerrainPoint3D> elevationPoints,
            IEnumerable<TerrainPolylineSnapshot> breaklines,
            TerrainPolylineSnapshot boundary,
            IEnumerable<TerrainPolylineSnapshot> holes)
        {
            if (elevationPoints == null) throw new ArgumentNullException("elevationPoints");
            if (breaklines == null) throw new ArgumentNullException("breaklines");
            // Elevation points and breaklines are required and copied; a lazily evaluated sequence
            // is enumerated here, exactly once.
            _elevationPoints = new List<TerrainPoint3D>(elevationPoints).AsReadOnly();
            _breaklines = ClonePolylines(breaklines).AsReadOnly();
            // A new snapshot is made from the boundary's vertices so this input does not share the
            // caller's instance; null stays null, meaning no boundary.
            Boundary = boundary == null ? null : new TerrainPolylineSnapshot(boundary.Vertices);
            // Null holes become an empty list, so Holes is never null.
            _holes = ClonePolylines(holes ?? new TerrainPolylineSnapshot[0]).AsReadOnly();
        }

        public IList<TerrainPoint3D> ElevationPoints { get { return _elevationPoints; } }
        public IList<TerrainPolylineSnapshot> Breaklines { get { return _breaklines; } }
        public TerrainPolylineSnapshot Boundary { get; private set; }
        public IList<TerrainPolylineSnapshot> Holes { get { return _holes; } }

        /// <summary>
        /// Copies each polyline into a new snapshot, keeping the order. A null entry throws
        /// ArgumentException with the parameter name "source", whichever constructor argument the
        /// entry came from.
        /// </summary>
        private static List<TerrainPolylineSnapshot> ClonePolylines(IEnumerable<TerrainPolylineSnapshot> source)
        {
            var list = new List<TerrainPolylineSnapshot>();
            foreach (var polyline in source)
            {
                if (polyline == null)
                {
                    throw new ArgumentException("Polyline snapshots cannot contain null entries.", "source");
                }
                list.Add(new TerrainPolylineSnapshot(polyline.Vertices));
            }
            return list;
        }
    }

    /// <summary>
    /// Carries a validation code so callers can distinguish failure kinds
    /// without comparing message text.
    /// </summary>
    public sealed class TerrainSurfaceValidationException : ArgumentException
    {
        /// <summary>
        /// Only the message is passed to the base class, so ParamName stays null; callers branch on
        /// Code instead.
        /// </summary>
        public TerrainSurfaceValidationException(TerrainSurfaceValidationCode code, string message)
            : base(message)
        {
            Code = code;
        }

        public TerrainSurfaceValidationCode Code { get; private set; }
    }
}
