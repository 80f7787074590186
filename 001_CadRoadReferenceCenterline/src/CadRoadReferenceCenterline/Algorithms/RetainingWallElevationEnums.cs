namespace CadRoadReferenceCenterline.Algorithms
{
    /// <summary>Drain-hole layout on the elevation: 正方形 (stored as 0) or 梅花形 (stored as 1).</summary>
    public enum RetainingWallDrainHolePattern
    {
        Square = 0,
        Staggered = 1
    }

    /// <summary>Side of the alignment (looking along increasing chainage) that the wall retains.</summary>
    public enum RetainingWallRetainedSide
    {
        Left,
        Right
    }

    /// <summary>How much of a ground line could be read from the terrain.</summary>
    public enum RetainingWallGroundAvailability
    {
        NotRequested,
        Complete,
        Partial,
        Unavailable
    }

    /// <summary>Direction of an elevation marker's tip.</summary>
    public enum RetainingWallElevationMarkerDirection
    {
        Up,
        Down
    }

    /// <summary>Kind of CAD dimension a slot is drawn as.</summary>
    public enum RetainingWallDimensionType
    {
        Rotated,
        Aligned
    }

    /// <summary>Where an annotation sits around a section or an elevation control.</summary>
    public enum RetainingWallSectionAnnotationSide
    {
        Left,
        Right,
        Top,
        Bottom,
        Slope
    }
}
