/*
 * Persists and normalises the engineering input draft for one wall type. CreateMissing builds a
 * draft in which every engineering field is RequiredMissing in its expected unit.
 * NormalizeOrMissing copies a stored draft, gives it the current prototype input and validates it,
 * falling back to an all-missing draft on an ArgumentException. Validate checks each field for
 * presence, for its own rules and for an exact unit string, and CreateSnapshot only wraps a
 * validated copy.
 */
using System;
using System.Runtime.Serialization;

namespace CadRoadReferenceCenterline.RetainingWall
{
    /// <summary>
    /// Saved draft of the engineering inputs of one wall type
    /// (PluginSettings.BalancedWallEngineeringDraft / GravityWallEngineeringDraft).
    /// Each engineering field is either RequiredMissing or Provided with a
    /// source id; a missing field is never filled from a default.  The older
    /// prototype input travels with the draft as LegacyPrototypeInput and is
    /// kept equal to the wall type's RetainingWallCalculationInput.
    /// </summary>
    [DataContract]
    public sealed class RetainingWallEngineeringDraftSettings
    {
        /// <summary>
        /// Units are compared ordinally in ValidateNumeric, so a stored unit must match these
        /// strings exactly; e.g. "KPA" fails where "kPa" passes.
        /// </summary>
        internal const string UnitWeightUnit = "kN/m3";
        internal const string AngleUnit = "deg";
        internal const string RatioUnit = "-";
        internal const string StressUnit = "kPa";
        internal const string LengthUnit = "m";

        /// <summary>
        /// Order fixes where each member appears in the serialized form, so renumbering changes
        /// that layout for saved drafts.
        /// </summary>
        [DataMember(Order = 1)]
        public RetainingWallCalculationInput LegacyPrototypeInput { get; set; }

        [DataMember(Order = 2)]
        public WallEngineeringNumericDraftField WallUnitWeight { get; set; }

        [DataMember(Order = 3)]
        public WallEngineeringNumericDraftField FillUnitWeight { get; set; }

        [DataMember(Order = 4)]
        public WallEngineeringNumericDraftField FillFrictionAngleDegrees { get; set; }

        [DataMember(Order = 5)]
        public WallEngineeringNumericDraftField WallBackFrictionAngleDegrees { get; set; }

        [DataMember(Order = 6)]
        public WallEngineeringNumericDraftField BackfillSlopeAngleDegrees { get; set; }

        [DataMember(Order = 7)]
        public WallEngineeringNumericDraftField BaseFrictionCoefficient { get; set; }

        [DataMember(Order = 8)]
        public WallEngineeringNumericDraftField FoundationBearingCapacity { get; set; }

        [DataMember(Order = 9)]
        public WallEngineeringNumericDraftField UniformSurcharge { get; set; }

        [DataMember(Order = 10)]
        public WallEngineeringBooleanDraftField WaterEnabled { get; set; }

        [DataMember(Order = 11)]
        public WallEngineeringNumericDraftField WaterLevel { get; set; }

        /// <summary>A draft whose engineering fields are all RequiredMissing.</summary>
        public static RetainingWallEngineeringDraftSettings CreateMissing(RetainingWallCalculationInput legacyPrototypeInput)
        {
            // A null prototype input is refused up front, so every draft built here passes the
            // LegacyPrototypeInput check in Validate.
            if (legacyPrototypeInput == null) throw new ArgumentNullException("legacyPrototypeInput");
            return new RetainingWallEngineeringDraftSettings
            {
                LegacyPrototypeInput = legacyPrototypeInput.Clone(),
                WallUnitWeight = WallEngineeringNumericDraftField.RequiredMissing(UnitWeightUnit),
                FillUnitWeight = WallEngineeringNumericDraftField.RequiredMissing(UnitWeightUnit),
                FillFrictionAngleDegrees = WallEngineeringNumericDraftField.RequiredMissing(AngleUnit),
                WallBackFrictionAngleDegrees = WallEngineeringNumericDraftField.RequiredMissing(AngleUnit),
                BackfillSlopeAngleDegrees = WallEngineeringNumericDraftField.RequiredMissing(AngleUnit),
                BaseFrictionCoefficient = WallEngineeringNumericDraftField.RequiredMissing(RatioUnit),
                FoundationBearingCapacity = WallEngineeringNumericDraftField.RequiredMissing(StressUnit),
                UniformSurcharge = WallEngineeringNumericDraftField.RequiredMissing(StressUnit),
                WaterEnabled = WallEngineeringBooleanDraftField.RequiredMissing(),
                WaterLevel = WallEngineeringNumericDraftField.RequiredMissing(LengthUnit)
            };
        }

        /// <summary>
        /// A valid copy of the draft carrying the given prototype input, or a
        /// fully missing draft when the draft is absent or invalid.
        /// </summary>
        public static RetainingWallEngineeringDraftSettings NormalizeOrMissing(
            RetainingWallEngineeringDraftSettings draft,
            RetainingWallCalculationInput legacyPrototypeInput)
        {
            if (legacyPrototypeInput == null) throw new ArgumentNullException("legacyPrototypeInput");
            if (draft == null) return CreateMissing(legacyPrototypeInput);
            // Working on a copy leaves the caller's draft object unchanged when
            // LegacyPrototypeInput is replaced.
            var copy = draft.Clone();
            // The stored prototype input is always overwritten before validation. A draft saved
            // with a null or different prototype input is therefore still accepted, and it ends up
            // carrying the given input.
            copy.LegacyPrototypeInput = legacyPrototypeInput.Clone();
            try
            {
                copy.Validate();
                return copy;
            }
            catch (ArgumentException)
            {
                // A single bad field discards the whole draft, including its valid fields.
                return CreateMissing(legacyPrototypeInput);
            }
        }

        /// <summary>
        /// Null fields stay null in the copy rather than being filled in, so Validate on the copy
        /// reports them.
        /// </summary>
        public RetainingWallEngineeringDraftSettings Clone()
        {
            return new RetainingWallEngineeringDraftSettings
            {
                LegacyPrototypeInput = LegacyPrototypeInput == null ? null : LegacyPrototypeInput.Clone(),
                WallUnitWeight = Clone(WallUnitWeight),
                FillUnitWeight = Clone(FillUnitWeight),
                FillFrictionAngleDegrees = Clone(FillFrictionAngleDegrees),
                WallBackFrictionAngleDegrees = Clone(WallBackFrictionAngleDegrees),
                BackfillSlopeAngleDegrees = Clone(BackfillSlopeAngleDegrees),
                BaseFrictionCoefficient = Clone(BaseFrictionCoefficient),
                FoundationBearingCapacity = Clone(FoundationBearingCapacity),
                UniformSurcharge = Clone(UniformSurcharge),
                WaterEnabled = WaterEnabled == null ? null : WaterEnabled.Clone(),
                WaterLevel = Clone(WaterLevel)
            };
        }

        /// <summary>
        /// Throws ArgumentException when a field is absent, has the wrong unit
        /// or breaks the missing/provided rules of its field type.  The
        /// prototype input is only required to be present; its values are
        /// checked against a wall height by its own Validate.
        /// </summary>
        public void Validate()
        {
            // Fields are checked in declaration order and the first failure throws, so the
            // exception's ParamName names only that field.
            if (LegacyPrototypeInput == null)
                throw new ArgumentException("The legacy prototype input is required.", "LegacyPrototypeInput");
            ValidateNumeric(WallUnitWeight, UnitWeightUnit, "WallUnitWeight");
            ValidateNumeric(FillUnitWeight, UnitWeightUnit, "FillUnitWeight");
            ValidateNumeric(FillFrictionAngleDegrees, AngleUnit, "FillFrictionAngleDegrees");
            ValidateNumeric(WallBackFrictionAngleDegrees, AngleUnit, "WallBackFrictionAngleDegrees");
            ValidateNumeric(BackfillSlopeAngleDegrees, AngleUnit, "BackfillSlopeAngleDegrees");
            ValidateNumeric(BaseFrictionCoefficient, RatioUnit, "BaseFrictionCoefficient");
            ValidateNumeric(FoundationBearingCapacity, StressUnit, "FoundationBearingCapacity");
            ValidateNumeric(UniformSurcharge, StressUnit, "UniformSurcharge");
            // The boolean field has no unit, so only its presence and its own rules are checked.
            if (WaterEnabled == null)
                throw new ArgumentException("The engineering field is required.", "WaterEnabled");
            WaterEnabled.Validate("WaterEnabled");
            ValidateNumeric(WaterLevel, LengthUnit, "WaterLevel");
        }

        /// <summary>Read-only copy of a valid draft.</summary>
        public WallEngineeringDraftSnapshot CreateSnapshot()
        {
            // The copy is validated, not this instance, so later property assignments on this
            // draft do not change the object held by the snapshot. An invalid draft throws
            // ArgumentException instead of producing a snapshot.
            var copy = Clone();
            copy.Validate();
            return new WallEngineeringDraftSnapshot(copy);
        }

        private static WallEngineeringNumericDraftField Clone(WallEngineeringNumericDraftField field)
        {
            return field == null ? null : field.Clone();
        }

        /// <summary>
        /// Shared check for numeric fields: presence first, then the field's own missing/provided
        /// rules, then the exact unit. For example, a FillUnitWeight stored in "kN/m³" fails the
        /// ordinal comparison against "kN/m3".
        /// </summary>
        private static void ValidateNumeric(WallEngineeringNumericDraftField field, string unit, string name)
        {
            if (field == null)
                throw new ArgumentException("The engineering field is required.", name);
            field.Validate(name);
            if (!string.Equals(field.Unit, unit, StringComparison.Ordinal))
                throw new ArgumentException("The engineering field must be given in " + unit + ".", name);
        }
    }
}
