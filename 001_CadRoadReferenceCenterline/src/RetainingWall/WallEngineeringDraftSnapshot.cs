/*
 * Exposes the fields of a validated engineering draft through read-only properties. Each getter
 * returns a fresh Clone of the held field, so a caller editing the returned object cannot alter
 * the draft inside the snapshot.
 */
namespace CadRoadReferenceCenterline.RetainingWall
{
    /// <summary>
    /// Read-only copy of a validated engineering draft, taken by
    /// RetainingWallEngineeringDraftSettings.CreateSnapshot.  Edits of the
    /// draft after the snapshot, or of a field read from it, do not change it.
    /// </summary>
    public sealed class WallEngineeringDraftSnapshot
    {
        /// <summary>
        /// Never handed out; only clones of its fields leave this class.
        /// </summary>
        private readonly RetainingWallEngineeringDraftSettings _draft;

        /// <summary>
        /// Stores the reference without copying it. The snapshot stays unchanged only as long as no
        /// other code keeps and edits this same draft object.
        /// </summary>
        internal WallEngineeringDraftSnapshot(RetainingWallEngineeringDraftSettings validatedCopy)
        {
            _draft = validatedCopy;
        }

        /// <summary>
        /// Every read clones again, so two reads of one property return distinct objects.
        /// </summary>
        public WallEngineeringNumericDraftField WallUnitWeight { get { return _draft.WallUnitWeight.Clone(); } }
        public WallEngineeringNumericDraftField FillUnitWeight { get { return _draft.FillUnitWeight.Clone(); } }
        public WallEngineeringNumericDraftField FillFrictionAngleDegrees { get { return _draft.FillFrictionAngleDegrees.Clone(); } }
        public WallEngineeringNumericDraftField WallBackFrictionAngleDegrees { get { return _draft.WallBackFrictionAngleDegrees.Clone(); } }
        public WallEngineeringNumericDraftField BackfillSlopeAngleDegrees { get { return _draft.BackfillSlopeAngleDegrees.Clone(); } }
        public WallEngineeringNumericDraftField BaseFrictionCoefficient { get { return _draft.BaseFrictionCoefficient.Clone(); } }
        public WallEngineeringNumericDraftField FoundationBearingCapacity { get { return _draft.FoundationBearingCapacity.Clone(); } }
        public WallEngineeringNumericDraftField UniformSurcharge { get { return _draft.UniformSurcharge.Clone(); } }
        public WallEngineeringBooleanDraftField WaterEnabled { get { return _draft.WaterEnabled.Clone(); } }
        public WallEngineeringNumericDraftField WaterLevel { get { return _draft.WaterLevel.Clone(); } }
    }
}
