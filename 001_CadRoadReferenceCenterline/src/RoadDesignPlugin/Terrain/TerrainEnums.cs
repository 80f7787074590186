namespace CadRoadReferenceCenterline.Terrain
{
    /// <summary>
    /// Outcome of TerrainSurface.QueryElevation: a value, or why there is none.
    /// </summary>
    public enum TerrainElevationQueryStatus
    {
        Success,
        NoData,
        OutsideBoundary,
        InsideHole
    }

    /// <summary>
    /// Why TerrainSurfaceBuilder rejected its input (TerrainSurfaceValidationException.Code).
    /// </summary>
    public enum TerrainSurfaceValidationCode
    {
        NonFiniteCoordinate,
        TooFewUniquePoints,
        DegeneratePointSet,
        DegeneratePolyline,
        ConflictingElevation,
        CrossingConstraints,
        InvalidBoundary,
        InvalidHole,
        TriangulationFailed,
        TopologyInvalid
    }
}
