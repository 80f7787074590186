namespace CadRoadReferenceCenterline.Domain
{
    /// <summary>Retaining-wall type of a cross-section; ToString() gives the name stored in the settings.</summary>
    public enum RetainingWallType
    {
        /// <summary>重力式挡土墙.</summary>
        Gravity,

        /// <summary>衡重式挡土墙: upper wall, balance bench and lower wall.</summary>
        Balanced
    }
}
