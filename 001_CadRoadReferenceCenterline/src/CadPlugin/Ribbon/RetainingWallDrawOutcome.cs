namespace CadRoadReferenceCenterline.RetainingWall
{
    /// <summary>How one RDWALL draw ended.</summary>
    public enum RetainingWallDrawOutcome
    {
        Success,
        Cancelled,
        SuccessWithWarning,
        Failed
    }
}
