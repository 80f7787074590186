/*
 * Immutable data carriers for a section-level gravity-wall check. The request side holds a section
 * snapshot, per-metre force and moment effects, a material value and a combination identity. The
 * result side holds computed values, checks, applied effects with partial factors, and traces of
 * the sources behind them. Request-side types have public constructors and turn every null string
 * into an empty one; result-side types have internal constructors, so only this assembly creates
 * them. Lists passed in are copied into read-only wrappers, so later changes to the caller's lists
 * do not alter a stored request or result.
 */
using System.Collections.Generic;
using CadRoadReferenceCenterline.Domain;

namespace CadRoadReferenceCenterline.RetainingWall
{
    /// <summary>
    /// Records where one input came from: a role, a source identifier, a clause and free text. Each
    /// null argument becomes an empty string, so readers can concatenate or compare these values
    /// without null checks.
    /// </summary>
    public sealed class ApprovedGravitySectionSource
    {
        public ApprovedGravitySectionSource(string role, string sourceId, string clause, string description)
        {
            Role = role ?? string.Empty;
            SourceId = sourceId ?? string.Empty;
            Clause = clause ?? string.Empty;
            Description = description ?? string.Empty;
        }

        public string Role { get; private set; }
        public string SourceId { get; private set; }
        public string Clause { get; private set; }
        public string Description { get; private set; }
    }

    /// <summary>
    /// Local coordinate frame of a section: an origin in metres plus two text conventions for
    /// positive axial force and positive moment. The conventions are stored as given, with nulls
    /// turned into empty strings, and are not checked here; Source is kept as passed and may be
    /// null.
    /// </summary>
    public sealed class ApprovedGravitySectionLocalAxes
    {
        public ApprovedGravitySectionLocalAxes(
            double originXMetres,
            double originYMetres,
            string positiveAxialDirection,
            string positiveMomentConvention,
            ApprovedGravitySectionSource source)
        {
            OriginXMetres = originXMetres;
            OriginYMetres = originYMetres;
            PositiveAxialDirection = positiveAxialDirection ?? string.Empty;
            PositiveMomentConvention = positiveMomentConvention ?? string.Empty;
            Source = source;
        }

        public double OriginXMetres { get; private set; }
        public double OriginYMetres { get; private set; }
        public string PositiveAxialDirection { get; private set; }
        public string PositiveMomentConvention { get; private set; }
        public ApprovedGravitySectionSource Source { get; private set; }
    }

    /// <summary>
    /// An immutable geometry/policy snapshot of an explicitly selected wall
    /// section. It contains no live drawing objects.
    /// </summary>
    public sealed class ApprovedGravityWallSectionSnapshot
    {
        /// <summary>
        /// Stores the section as supplied, except that null strings become empty; no value is
        /// validated, and the source records and axes are kept as passed, possibly null. Each
        /// measured quantity is paired with its own source record.
        /// </summary>
        public ApprovedGravityWallSectionSnapshot(
            RetainingWallType wallType,
            string sectionId,
            string readableLocation,
            ApprovedGravitySectionSource locationAndCoordinateSource,
            ApprovedGravitySectionSource sectionPolicySource,
            ApprovedGravitySectionLocalAxes localAxes,
            D30Length sectionWidth,
            ApprovedGravitySectionSource sectionWidthSource,
            double? areaSquareMetresPerMetre,
            ApprovedGravitySectionSource areaSource,
            D30Length d30WallHeight,
            ApprovedGravitySectionSource d30WallHeightSource,
            double centroidXMetres,
            double centroidYMetres,
            ApprovedGravitySectionSource centroidSource)
        {
            WallType = wallType;
            SectionId = sectionId ?? string.Empty;
            ReadableLocation = readableLocation ?? string.Empty;
            LocationAndCoordinateSource = locationAndCoordinateSource;
            SectionPolicySource = sectionPolicySource;
            LocalAxes = localAxes;
            SectionWidth = sectionWidth;
            SectionWidthSource = sectionWidthSource;
            // Area stays nullable, so a consumer can tell an area that was not supplied (null)
            // apart from a zero area.
            AreaSquareMetresPerMetre = areaSquareMetresPerMetre;
            AreaSource = areaSource;
            D30WallHeight = d30WallHeight;
            D30WallHeightSource = d30WallHeightSource;
            // Centroid coordinates are stored independently of LocalAxes; nothing in this type
            // relates the two.
            CentroidXMetres = centroidXMetres;
            CentroidYMetres = centroidYMetres;
            CentroidSource = centroidSource;
        }

        public RetainingWallType WallType { get; private set; }
        public string SectionId { get; private set; }
        public string ReadableLocation { get; private set; }
        public ApprovedGravitySectionSource LocationAndCoordinateSource { get; private set; }
        public ApprovedGravitySectionSource SectionPolicySource { get; private set; }
        public ApprovedGravitySectionLocalAxes LocalAxes { get; private set; }
        public D30Length SectionWidth { get; private set; }
        public ApprovedGravitySectionSource SectionWidthSource { get; private set; }
        public double? AreaSquareMetresPerMetre { get; private set; }
        public ApprovedGravitySectionSource AreaSource { get; private set; }
        public D30Length D30WallHeight { get; private set; }
        public ApprovedGravitySectionSource D30WallHeightSource { get; private set; }
        public double CentroidXMetres { get; private set; }
        public double CentroidYMetres { get; private set; }
        public ApprovedGravitySectionSource CentroidSource { get; private set; }
    }

    /// <summary>
    /// One per-metre force effect of an action, tagged with its kind, category, value basis,
    /// direction, and the clause, source and combination it came from; null strings become empty.
    /// </summary>
    public sealed class ApprovedGravitySectionForceEffect
    {
        public ApprovedGravitySectionForceEffect(
            string actionId,
            D30EffectKind effectKind,
            D30ActionKind effectCategory,
            D30ValueBasis valueBasis,
            D30EffectDirection direction,
            D30Force value,
            string sourceClause,
            string sourceId,
            string sourceCombinationId,
            string truncationSource)
        {
            ActionId = actionId ?? string.Empty;
            EffectKind = effectKind;
            EffectCategory = effectCategory;
            ValueBasis = valueBasis;
            Direction = direction;
            Value = value;
            SourceClause = sourceClause ?? string.Empty;
            SourceId = sourceId ?? string.Empty;
            SourceCombinationId = sourceCombinationId ?? string.Empty;
            TruncationSource = truncationSource ?? string.Empty;
        }

        public string ActionId { get; private set; }
        public D30EffectKind EffectKind { get; private set; }
        public D30ActionKind EffectCategory { get; private set; }
        public D30ValueBasis ValueBasis { get; private set; }
        public D30EffectDirection Direction { get; private set; }
        public D30Force Value { get; private set; }
        public string SourceClause { get; private set; }
        public string SourceId { get; private set; }
        public string SourceCombinationId { get; private set; }
        public string TruncationSource { get; private set; }
        /// <summary>
        /// Fixed text, not derived from Value; it matches the KiloNewtonsPerMetre reading that
        /// ApprovedGravitySectionAppliedEffect takes from Value.
        /// </summary>
        public string Unit { get { return "kN/m"; } }
    }

    /// <summary>
    /// Moment counterpart of ApprovedGravitySectionForceEffect, with the same fields and null
    /// handling; only the type of Value and the Unit text differ.
    /// </summary>
    public sealed class ApprovedGravitySectionMomentEffect
    {
        public ApprovedGravitySectionMomentEffect(
            string actionId,
            D30EffectKind effectKind,
            D30ActionKind effectCategory,
            D30ValueBasis valueBasis,
            D30EffectDirection direction,
            D30Moment value,
            string sourceClause,
            string sourceId,
            string sourceCombinationId,
            string truncationSource)
        {
            ActionId = actionId ?? string.Empty;
            EffectKind = effectKind;
            EffectCategory = effectCategory;
            ValueBasis = valueBasis;
            Direction = direction;
            Value = value;
            SourceClause = sourceClause ?? string.Empty;
            SourceId = sourceId ?? string.Empty;
            SourceCombinationId = sourceCombinationId ?? string.Empty;
            TruncationSource = truncationSource ?? string.Empty;
        }

        public string ActionId { get; private set; }
        public D30EffectKind EffectKind { get; private set; }
        public D30ActionKind EffectCategory { get; private set; }
        public D30ValueBasis ValueBasis { get; private set; }
        public D30EffectDirection Direction { get; private set; }
        public D30Moment Value { get; private set; }
        public string SourceClause { get; private set; }
        public string SourceId { get; private set; }
        public string SourceCombinationId { get; private set; }
        public string TruncationSource { get; private set; }
        /// <summary>
        /// Fixed text matching the KiloNewtonMetresPerMetre reading taken from Value when an
        /// applied effect is built.
        /// </summary>
        public string Unit { get { return "kN.m/m"; } }
    }

    /// <summary>
    /// Material value used by the check, with the table entry, material category and grade it was
    /// taken from; strings are normalized to empty and Source may be null.
    /// </summary>
    public sealed class ApprovedGravitySectionMaterialAs
    {
        public ApprovedGravitySectionMaterialAs(
            D30Ratio value,
            string d30TableEntry,
            string materialCategory,
            string materialGrade,
            ApprovedGravitySectionSource source)
        {
            Value = value;
            D30TableEntry = d30TableEntry ?? string.Empty;
            MaterialCategory = materialCategory ?? string.Empty;
            MaterialGrade = materialGrade ?? string.Empty;
            Source = source;
        }

        public D30Ratio Value { get; private set; }
        public string D30TableEntry { get; private set; }
        public string MaterialCategory { get; private set; }
        public string MaterialGrade { get; private set; }
        public ApprovedGravitySectionSource Source { get; private set; }
    }

    public sealed class ApprovedGravitySectionRequest
    {
        /// <summary>
        /// Inputs for one check under one load combination. Section and MaterialAs are stored as
        /// passed and may be null; the two effect lists are copied.
        /// </summary>
        public ApprovedGravitySectionRequest(
            ApprovedGravityWallSectionSnapshot section,
            D30CombinationKind combination,
            string combinationId,
            IList<ApprovedGravitySectionForceEffect> forceEffects,
            IList<ApprovedGravitySectionMomentEffect> momentEffects,
            ApprovedGravitySectionMaterialAs materialAs)
        {
            Section = section;
            Combination = combination;
            CombinationId = combinationId ?? string.Empty;
            // Copying before wrapping means later Add or Remove calls on the caller's list do not
            // reach this request, and AsReadOnly blocks changes made through the property. The
            // effect objects themselves are shared, and their setters are private.
            ForceEffects = Copy(forceEffects).AsReadOnly();
            MomentEffects = Copy(momentEffects).AsReadOnly();
            MaterialAs = materialAs;
        }

        public ApprovedGravityWallSectionSnapshot Section { get; private set; }
        public D30CombinationKind Combination { get; private set; }
        public string CombinationId { get; private set; }
        /// <summary>
        /// These are read-only views: Add, Remove or indexer writes through them throw
        /// NotSupportedException.
        /// </summary>
        public IList<ApprovedGravitySectionForceEffect> ForceEffects { get; private set; }
        public IList<ApprovedGravitySectionMomentEffect> MomentEffects { get; private set; }
        public ApprovedGravitySectionMaterialAs MaterialAs { get; private set; }

        /// <summary>
        /// Null becomes an empty list, so a request with no effects of one kind exposes an empty
        /// collection rather than null; any other input gets a shallow copy in the same order.
        /// </summary>
        private static List<T> Copy<T>(IList<T> values)
        {
            return values == null ? new List<T>() : new List<T>(values);
        }
    }

    /// <summary>
    /// Records which formula and clause produced a value or check, together with its unit, the
    /// combination id and the sources used.
    /// </summary>
    public sealed class ApprovedGravitySectionTrace
    {
        internal ApprovedGravitySectionTrace(
            string formulaId,
            string clause,
            string unit,
            string combinationId,
            IList<ApprovedGravitySectionSource> sources)
        {
            // Unlike the request types, these strings are stored as given, so a null argument
            // stays null.
            FormulaId = formulaId;
            Clause = clause;
            Unit = unit;
            CombinationId = combinationId;
            // sources must not be null, because the List constructor throws ArgumentNullException
            // for a null argument; the copy keeps the caller's order.
            Sources = new List<ApprovedGravitySectionSource>(sources).AsReadOnly();
        }

        public string FormulaId { get; private set; }
        public string Clause { get; private set; }
        public string Unit { get; private set; }
        public string CombinationId { get; private set; }
        public IList<ApprovedGravitySectionSource> Sources { get; private set; }
    }

    /// <summary>
    /// One computed quantity: a status, a nullable value, the trace behind it and a reason text
    /// whose null becomes empty.
    /// </summary>
    public sealed class ApprovedGravitySectionValue
    {
        internal ApprovedGravitySectionValue(
            D30ResultStatus status,
            double? value,
            ApprovedGravitySectionTrace trace,
            string reason)
        {
            Status = status;
            Value = value;
            Trace = trace;
            Reason = reason ?? string.Empty;
        }

        public D30ResultStatus Status { get; private set; }
        public double? Value { get; private set; }
        public ApprovedGravitySectionTrace Trace { get; private set; }
        public string Reason { get; private set; }
    }

    /// <summary>
    /// One check that compares an Actual quantity with a Limit, both nullable, together with its
    /// status, trace and reason; a null reason becomes empty.
    /// </summary>
    public sealed class ApprovedGravitySectionCheck
    {
        internal ApprovedGravitySectionCheck(
            D30ResultStatus status,
            double? actual,
            double? limit,
            ApprovedGravitySectionTrace trace,
            string reason)
        {
            Status = status;
            Actual = actual;
            Limit = limit;
            Trace = trace;
            Reason = reason ?? string.Empty;
        }

        public D30ResultStatus Status { get; private set; }
        public double? Actual { get; private set; }
        public double? Limit { get; private set; }
        public ApprovedGravitySectionTrace Trace { get; private set; }
        public string Reason { get; private set; }
    }

    public sealed class ApprovedGravitySectionAppliedEffect
    {
        /// <summary>
        /// Pairs one force effect with one moment effect and the factored results computed for
        /// each. All four arguments must be non-null because each is dereferenced. Action identity,
        /// category, value basis and every source field come from force only; moment contributes
        /// just its direction and value, and nothing here compares the two effects' ActionId.
        /// </summary>
        internal ApprovedGravitySectionAppliedEffect(
            ApprovedGravitySectionForceEffect force,
            ApprovedGravitySectionMomentEffect moment,
            D30AppliedSectionEffect appliedForce,
            D30AppliedSectionEffect appliedMoment)
        {
            ActionId = force.ActionId;
            EffectCategory = force.EffectCategory;
            ValueBasis = force.ValueBasis;
            ForceDirection = force.Direction;
            MomentDirection = moment.Direction;
            // Raw values are unwrapped to plain doubles in kN/m and kN.m/m, matching the Unit
            // texts of the two effect types.
            ForceValue = force.Value.KiloNewtonsPerMetre;
            MomentValue = moment.Value.KiloNewtonMetresPerMetre;
            // Partial factors and factored effects are read from the applied section effects as
            // given; nothing here multiplies a value by its factor.
            ForcePartialFactor = appliedForce.PartialFactor;
            MomentPartialFactor = appliedMoment.PartialFactor;
            FactoredForce = appliedForce.FactoredEffect;
            FactoredMoment = appliedMoment.FactoredEffect;
            SourceClause = force.SourceClause;
            SourceId = force.SourceId;
            SourceCombinationId = force.SourceCombinationId;
            TruncationSource = force.TruncationSource;
        }

        public string ActionId { get; private set; }
        public D30ActionKind EffectCategory { get; private set; }
        public D30ValueBasis ValueBasis { get; private set; }
        public D30EffectDirection ForceDirection { get; private set; }
        public D30EffectDirection MomentDirection { get; private set; }
        public double ForceValue { get; private set; }
        public double MomentValue { get; private set; }
        public double ForcePartialFactor { get; private set; }
        public double MomentPartialFactor { get; private set; }
        public double FactoredForce { get; private set; }
        public double FactoredMoment { get; private set; }
        public string SourceClause { get; private set; }
        public string SourceId { get; private set; }
        public string SourceCombinationId { get; private set; }
        public string TruncationSource { get; private set; }
    }

    /// <summary>
    /// Result of the section-level gravity-wall check, holding the computed
    /// values, the individual checks and the applied effects.
    /// </summary>
    public sealed class ApprovedGravitySectionResult
    {
        /// <summary>
        /// Built only inside this assembly. The sub-values and checks are stored as passed and may
        /// be null; only Reason is normalized.
        /// </summary>
        internal ApprovedGravitySectionResult(
            D30ResultStatus status,
            string reason,
            ApprovedGravityWallSectionSnapshot section,
            ApprovedGravitySectionValue axialForceN0,
            ApprovedGravitySectionValue centroidMomentM0,
            ApprovedGravitySectionValue eccentricityE0,
            ApprovedGravitySectionValue eccentricityOverB,
            ApprovedGravitySectionValue alphaK,
            ApprovedGravitySectionValue betaS,
            ApprovedGravitySectionValue psiK,
            ApprovedGravitySectionValue psiZl,
            ApprovedGravitySectionCheck eccentricityCheck,
            ApprovedGravitySectionCheck materialStrength,
            ApprovedGravitySectionCheck shear,
            ApprovedGravitySectionCheck reinforcement,
            ApprovedGravitySectionCheck longitudinalStability,
            ApprovedGravitySectionCheck overall,
            IList<ApprovedGravitySectionAppliedEffect> appliedEffects)
        {
            Status = status;
            Reason = reason ?? string.Empty;
            Section = section;
            // SectionId is copied out so it can be read without a null check; it is empty when no
            // section was supplied.
            SectionId = section == null ? string.Empty : section.SectionId;
            AxialForceN0 = axialForceN0;
            CentroidMomentM0 = centroidMomentM0;
            EccentricityE0 = eccentricityE0;
            EccentricityOverB = eccentricityOverB;
            AlphaK = alphaK;
            BetaS = betaS;
            PsiK = psiK;
            PsiZl = psiZl;
            EccentricityCheck = eccentricityCheck;
            MaterialStrength = materialStrength;
            Shear = shear;
            Reinforcement = reinforcement;
            LongitudinalStability = longitudinalStability;
            Overall = overall;
            // appliedEffects must not be null, because the List constructor throws on a null
            // argument; the copy is wrapped read-only.
            AppliedEffects = new List<ApprovedGravitySectionAppliedEffect>(appliedEffects).AsReadOnly();
        }

        public D30ResultStatus Status { get; private set; }
        public string Reason { get; private set; }
        public string SectionId { get; private set; }
        public ApprovedGravityWallSectionSnapshot Section { get; private set; }
        public ApprovedGravitySectionValue AxialForceN0 { get; private set; }
        public ApprovedGravitySectionValue CentroidMomentM0 { get; private set; }
        public ApprovedGravitySectionValue EccentricityE0 { get; private set; }
        public ApprovedGravitySectionValue EccentricityOverB { get; private set; }
        public ApprovedGravitySectionValue AlphaK { get; private set; }
        public ApprovedGravitySectionValue BetaS { get; private set; }
        public ApprovedGravitySectionValue PsiK { get; private set; }
        public ApprovedGravitySectionValue PsiZl { get; private set; }
        public ApprovedGravitySectionCheck EccentricityCheck { get; private set; }
        public ApprovedGravitySectionCheck MaterialStrength { get; private set; }
        public ApprovedGravitySectionCheck Shear { get; private set; }
        public ApprovedGravitySectionCheck Reinforcement { get; private set; }
        public ApprovedGravitySectionCheck LongitudinalStability { get; private set; }
        public ApprovedGravitySectionCheck Overall { get; private set; }
        public IList<ApprovedGravitySectionAppliedEffect> AppliedEffects { get; private set; }
    }
}
