namespace CadRoadReferenceCenterline.RetainingWall
{
    /// <summary>
    /// Whether an engineering draft field has a value.  Persisted as an
    /// integer; a missing value reads as 0 and so stays RequiredMissing.
    /// </summary>
    public enum WallEngineeringDraftAvailability
    {
        RequiredMissing = 0,
        Provided = 1
    }
}
