/*
 * Defines the unit values, formula traces, results, effects and input bags used by the
 * gravity-wall checks. Each unit struct wraps one double in a named unit; its setter is private
 * and, as a struct, an unset property of that type reads as zero. D30FormulaTrace, D30ScalarResult
 * and D30CheckResult enforce their invariants in their constructors and throw on a violation. The
 * effect classes carry an id, category, value basis and provenance strings alongside a magnitude,
 * with null strings turned into empty ones. The input classes are settable property bags that do
 * no validation of their own.
 */
using System;
using System.Collections.Generic;

namespace CadRoadReferenceCenterline.RetainingWall
{
    /// <summary>
    /// Length in metres. default(D30Length) is zero metres, which is what an unset D30Length
    /// property on the input classes holds.
    /// </summary>
    public struct D30Length
    {
        public D30Length(double metres) { Metres = metres; }
        public double Metres { get; private set; }
    }

    /// <summary>
    /// Force per metre run of wall, in kN/m.
    /// </summary>
    public struct D30Force
    {
        public D30Force(double kiloNewtonsPerMetre) { KiloNewtonsPerMetre = kiloNewtonsPerMetre; }
        public double KiloNewtonsPerMetre { get; private set; }
    }

    /// <summary>
    /// Moment per metre run of wall, in kN·m/m.
    /// </summary>
    public struct D30Moment
    {
        public D30Moment(double kiloNewtonMetresPerMetre) { KiloNewtonMetresPerMetre = kiloNewtonMetresPerMetre; }
        public double KiloNewtonMetresPerMetre { get; private set; }
    }

    /// <summary>
    /// Stress in kPa.
    /// </summary>
    public struct D30Stress
    {
        public D30Stress(double kiloPascals) { KiloPascals = kiloPascals; }
        public double KiloPascals { get; private set; }
    }

    /// <summary>
    /// Unit weight in kN/m³.
    /// </summary>
    public struct D30UnitWeight
    {
        public D30UnitWeight(double kiloNewtonsPerCubicMetre) { KiloNewtonsPerCubicMetre = kiloNewtonsPerCubicMetre; }
        public double KiloNewtonsPerCubicMetre { get; private set; }
    }

    /// <summary>
    /// Angle kept in degrees; no conversion happens inside this type.
    /// </summary>
    public struct D30Angle
    {
        public D30Angle(double degrees) { Degrees = degrees; }
        public double Degrees { get; private set; }
    }

    /// <summary>
    /// Dimensionless number, used for example as the base friction coefficient in D30SlidingInput.
    /// </summary>
    public struct D30Ratio
    {
        public D30Ratio(double value) { Value = value; }
        public double Value { get; private set; }
    }

    /// <summary>
    /// Identifies a computed value by formula id, clause, unit, source and combination id. All five
    /// must be non-empty, or the constructor throws ArgumentException naming the offending
    /// parameter.
    /// </summary>
    public sealed class D30FormulaTrace
    {
        public D30FormulaTrace(string formulaId, string clause, string unit, string source, string combinationId)
        {
            FormulaId = Require(formulaId, "formulaId");
            Clause = Require(clause, "clause");
            Unit = Require(unit, "unit");
            Source = Require(source, "source");
            CombinationId = Require(combinationId, "combinationId");
        }

        public string FormulaId { get; private set; }
        public string Clause { get; private set; }
        public string Unit { get; private set; }
        public string Source { get; private set; }
        public string CombinationId { get; private set; }

        private static string Require(string value, string name)
        {
            // Null and empty text are rejected, but whitespace-only text is accepted.
            if (string.IsNullOrEmpty(value)) { throw new ArgumentException("Trace text is required.", name); }
            return value;
        }
    }

    /// <summary>
    /// Scalar output whose status and value must agree. Determined requires a value,
    /// CannotDetermine forbids one, and other status values are not constrained here. A null reason
    /// is stored as an empty string.
    /// </summary>
    public sealed class D30ScalarResult
    {
        internal D30ScalarResult(D30ResultStatus status, double? value, D30FormulaTrace trace, string reason)
        {
            // Checked first, so a missing trace throws ArgumentNullException before any status
            // rule is tested.
            if (trace == null) { throw new ArgumentNullException("trace"); }
            if (status == D30ResultStatus.Determined && !value.HasValue)
            {
                throw new ArgumentException("A determined scalar must contain a value.", "value");
            }
            if (status == D30ResultStatus.CannotDetermine && value.HasValue)
            {
                throw new ArgumentException("CannotDetermine cannot contain a substitute value.", "value");
            }
            // Applies to every status, so a value rejected by HighwayGravityWallD30Core.IsFinite
            // throws ArgumentOutOfRangeException even when the status would otherwise allow a
            // value.
            if (value.HasValue && !HighwayGravityWallD30Core.IsFinite(value.Value))
            {
                throw new ArgumentOutOfRangeException("value");
            }
            Status = status;
            Value = value;
            Trace = trace;
            Reason = reason ?? string.Empty;
        }

        public D30ResultStatus Status { get; private set; }
        public double? Value { get; private set; }
        public D30FormulaTrace Trace { get; private set; }
        public string Reason { get; private set; }
    }

    /// <summary>
    /// Outcome of comparing an actual value with a limit. Determined is refused here because it
    /// belongs to scalars. CannotDetermine must carry neither number, while other statuses may
    /// carry either, both or neither, provided each number passes the finiteness check.
    /// </summary>
    public sealed class D30CheckResult
    {
        internal D30CheckResult(D30ResultStatus status, double? actual, double? limit, D30FormulaTrace trace, string reason)
        {
            if (trace == null) { throw new ArgumentNullException("trace"); }
            if (status == D30ResultStatus.Determined)
            {
                throw new ArgumentException("A check must be Pass, Fail or CannotDetermine.", "status");
            }
            if (status == D30ResultStatus.CannotDetermine && (actual.HasValue || limit.HasValue))
            {
                throw new ArgumentException("CannotDetermine cannot contain substitute check values.", "actual");
            }
            if (actual.HasValue && !HighwayGravityWallD30Core.IsFinite(actual.Value))
            {
                throw new ArgumentOutOfRangeException("actual");
            }
            if (limit.HasValue && !HighwayGravityWallD30Core.IsFinite(limit.Value))
            {
                throw new ArgumentOutOfRangeException("limit");
            }
            Status = status;
            Actual = actual;
            Limit = limit;
            Trace = trace;
            Reason = reason ?? string.Empty;
        }

        public D30ResultStatus Status { get; private set; }
        public double? Actual { get; private set; }
        public double? Limit { get; private set; }
        public D30FormulaTrace Trace { get; private set; }
        public string Reason { get; private set; }
    }

    /// <summary>
    /// Pairs a surcharge result with its equivalent-height result; neither argument is
    /// null-checked.
    /// </summary>
    public sealed class D30EquivalentSurchargeResult
    {
        internal D30EquivalentSurchargeResult(D30ScalarResult surcharge, D30ScalarResult equivalentHeight)
        {
            Surcharge = surcharge;
            EquivalentHeight = equivalentHeight;
        }

        public D30ScalarResult Surcharge { get; private set; }
        public D30ScalarResult EquivalentHeight { get; private set; }
    }

    /// <summary>
    /// Lists which kinds of action a load combination includes. A null id is stored as empty, and
    /// every flag defaults to false until a caller sets it.
    /// </summary>
    public sealed class D30CombinationRequest
    {
        public D30CombinationRequest(D30CombinationKind kind, string combinationId)
        {
            Kind = kind;
            CombinationId = combinationId ?? string.Empty;
        }

        public D30CombinationKind Kind { get; private set; }
        public string CombinationId { get; private set; }

        public bool HasBasicVariableAction { get; set; }
        public bool HasOtherVariableAction { get; set; }
        public bool HasAccidentalAction { get; set; }
        public bool HasFlood { get; set; }
        public bool HasEarthquake { get; set; }
        public bool HasFrostOrIcePressure { get; set; }
        public bool HasFlowingWaterPressure { get; set; }
        public bool HasWavePressure { get; set; }
        public bool HasVehicleAction { get; set; }
    }

    public sealed class D30FoundationEffect
    {
        /// <summary>
        /// Delegates to the full constructor with Unknown category and basis and empty clause,
        /// source and combination strings.
        /// </summary>
        [Obsolete("Use the provenance-complete constructor. Incomplete effects are rejected by combination entry points.")]
        public D30FoundationEffect(string id, D30EffectKind kind, D30Force verticalForce, D30Moment momentAboutBaseCentroid)
            : this(id, kind, D30ActionKind.Unknown, D30ValueBasis.Unknown, verticalForce, momentAboutBaseCentroid,
                   string.Empty, string.Empty, string.Empty)
        {
        }

        /// <summary>
        /// Null strings become empty, so the string properties never return null. Force and moment
        /// are stored as given, about the base centroid.
        /// </summary>
        public D30FoundationEffect(
            string id,
            D30EffectKind kind,
            D30ActionKind effectCategory,
            D30ValueBasis valueBasis,
            D30Force verticalForce,
            D30Moment momentAboutBaseCentroid,
            string sourceClause,
            string sourceId,
            string sourceCombinationId)
        {
            Id = id ?? string.Empty; Kind = kind; EffectCategory = effectCategory;
            ValueBasis = valueBasis; VerticalForce = verticalForce;
            MomentAboutBaseCentroid = momentAboutBaseCentroid;
            SourceClause = sourceClause ?? string.Empty; SourceId = sourceId ?? string.Empty;
            SourceCombinationId = sourceCombinationId ?? string.Empty;
        }
        public string Id { get; private set; }
        public D30EffectKind Kind { get; private set; }
        public D30ActionKind EffectCategory { get; private set; }
        /// <summary>
        /// Alias that returns EffectCategory, so both names always agree.
        /// </summary>
        public D30ActionKind ActionKind { get { return EffectCategory; } }
        public D30ValueBasis ValueBasis { get; private set; }
        public D30Force VerticalForce { get; private set; }
        public D30Moment MomentAboutBaseCentroid { get; private set; }
        public string SourceClause { get; private set; }
        public string SourceId { get; private set; }
        public string SourceCombinationId { get; private set; }
    }

    /// <summary>
    /// Stores one factored effect as its id, the factor, the resulting vertical force and moment,
    /// and a trace. It checks none of these values.
    /// </summary>
    public sealed class D30AppliedFoundationEffect
    {
        internal D30AppliedFoundationEffect(string id, double factor, double verticalForce, double moment, D30FormulaTrace trace)
        {
            Id = id; Factor = factor; VerticalForce = verticalForce; Moment = moment; Trace = trace;
        }
        public string Id { get; private set; }
        public double Factor { get; private set; }
        public double VerticalForce { get; private set; }
        public double Moment { get; private set; }
        public D30FormulaTrace Trace { get; private set; }
    }

    public sealed class D30FoundationCombinationResult
    {
        internal D30FoundationCombinationResult(
            D30ScalarResult verticalResultant,
            D30ScalarResult momentResultant,
            IList<D30AppliedFoundationEffect> appliedEffects)
        {
            VerticalResultant = verticalResultant; MomentResultant = momentResultant;
            // Copies the caller's list and exposes it read-only, so later changes to that list do
            // not show here and writes through AppliedEffects throw NotSupportedException. A null
            // list throws ArgumentNullException from the List constructor.
            AppliedEffects = new List<D30AppliedFoundationEffect>(appliedEffects).AsReadOnly();
        }
        public D30ScalarResult VerticalResultant { get; private set; }
        public D30ScalarResult MomentResultant { get; private set; }
        public IList<D30AppliedFoundationEffect> AppliedEffects { get; private set; }
    }

    /// <summary>
    /// Groups the eccentricity, the toe and heel pressures, the compression length and the two
    /// checks; it validates none of them.
    /// </summary>
    public sealed class D30FoundationPressureResult
    {
        internal D30FoundationPressureResult(
            D30ScalarResult eccentricity,
            D30ScalarResult toePressure,
            D30ScalarResult heelPressure,
            D30ScalarResult compressionLength,
            D30CheckResult eccentricityCheck,
            D30CheckResult bearingCheck)
        {
            Eccentricity = eccentricity; ToePressure = toePressure; HeelPressure = heelPressure;
            CompressionLength = compressionLength; EccentricityCheck = eccentricityCheck;
            BearingCheck = bearingCheck;
        }
        public D30ScalarResult Eccentricity { get; private set; }
        public D30ScalarResult ToePressure { get; private set; }
        public D30ScalarResult HeelPressure { get; private set; }
        public D30ScalarResult CompressionLength { get; private set; }
        public D30CheckResult EccentricityCheck { get; private set; }
        public D30CheckResult BearingCheck { get; private set; }
    }

    /// <summary>
    /// Inputs for the sliding check. Unset forces, angle and ratio read as zero, and CombinationId
    /// stays null until set.
    /// </summary>
    public sealed class D30SlidingInput
    {
        public D30CombinationKind Combination { get; set; }
        public string CombinationId { get; set; }
        public D30Force Gravity { get; set; }
        public D30Force VerticalResultant { get; set; }
        public D30Force ActiveHorizontal { get; set; }
        public D30Force ActiveVertical { get; set; }
        public D30Force PassiveHorizontal { get; set; }
        public D30Angle BaseInclination { get; set; }
        public D30Ratio BaseFrictionCoefficient { get; set; }
    }

    public sealed class D30SlidingResult
    {
        internal D30SlidingResult(D30ScalarResult limitStateMargin, D30CheckResult limitStateCheck, D30ScalarResult stabilityFactor, D30CheckResult stabilityCheck)
        {
            LimitStateMargin = limitStateMargin; LimitStateCheck = limitStateCheck;
            StabilityFactor = stabilityFactor; StabilityCheck = stabilityCheck;
        }
        public D30ScalarResult LimitStateMargin { get; private set; }
        public D30CheckResult LimitStateCheck { get; private set; }
        public D30ScalarResult StabilityFactor { get; private set; }
        public D30CheckResult StabilityCheck { get; private set; }
    }

    /// <summary>
    /// Inputs for the overturning check: each force is paired with its lever arm. Unset values read
    /// as zero.
    /// </summary>
    public sealed class D30OverturningInput
    {
        public D30CombinationKind Combination { get; set; }
        public string CombinationId { get; set; }
        public D30Force Gravity { get; set; }
        public D30Force ActiveHorizontal { get; set; }
        public D30Force ActiveVertical { get; set; }
        public D30Force PassiveHorizontal { get; set; }
        public D30Length GravityArm { get; set; }
        public D30Length ActiveVerticalArm { get; set; }
        public D30Length ActiveHorizontalArm { get; set; }
        public D30Length PassiveArm { get; set; }
    }

    public sealed class D30OverturningResult
    {
        internal D30OverturningResult(D30ScalarResult limitStateMargin, D30CheckResult limitStateCheck, D30ScalarResult stabilityFactor, D30CheckResult stabilityCheck)
        {
            LimitStateMargin = limitStateMargin; LimitStateCheck = limitStateCheck;
            StabilityFactor = stabilityFactor; StabilityCheck = stabilityCheck;
        }
        public D30ScalarResult LimitStateMargin { get; private set; }
        public D30CheckResult LimitStateCheck { get; private set; }
        public D30ScalarResult StabilityFactor { get; private set; }
        public D30CheckResult StabilityCheck { get; private set; }
    }

    /// <summary>
    /// Inputs for a section check on the wall body. Every property is settable and unchecked.
    /// </summary>
    public sealed class D30GravitySectionInput
    {
        public string CombinationId { get; set; }
        public D30CombinationKind Combination { get; set; }
        public D30Length SectionWidth { get; set; }
        public D30Length WallHeight { get; set; }
        public D30Moment CentroidMoment { get; set; }
        public D30Force AxialForce { get; set; }
        public D30Ratio MaterialAs { get; set; }
    }

    /// <summary>
    /// Force effect acting on a section, carrying a direction alongside the same provenance fields
    /// as D30FoundationEffect.
    /// </summary>
    public sealed class D30SectionForceEffect
    {
        [Obsolete("Use the provenance-complete constructor. Incomplete effects are rejected by combination entry points.")]
        public D30SectionForceEffect(string id, D30EffectKind kind, D30EffectDirection direction, D30Force standardEffect)
            : this(id, kind, D30ActionKind.Unknown, D30ValueBasis.Unknown, direction, standardEffect,
                   string.Empty, string.Empty, string.Empty)
        {
        }

        public D30SectionForceEffect(
            string id,
            D30EffectKind kind,
            D30ActionKind effectCategory,
            D30ValueBasis valueBasis,
            D30EffectDirection direction,
            D30Force effectValue,
            string sourceClause,
            string sourceId,
            string sourceCombinationId)
        {
            Id = id ?? string.Empty; Kind = kind; EffectCategory = effectCategory;
            // The effectValue argument is stored as StandardEffect, and EffectValue reads back
            // that same field, so the two properties never differ.
            ValueBasis = valueBasis; Direction = direction; StandardEffect = effectValue;
            SourceClause = sourceClause ?? string.Empty; SourceId = sourceId ?? string.Empty;
            SourceCombinationId = sourceCombinationId ?? string.Empty;
        }
        public string Id { get; private set; }
        public D30EffectKind Kind { get; private set; }
        public D30ActionKind EffectCategory { get; private set; }
        public D30ActionKind ActionKind { get { return EffectCategory; } }
        public D30ValueBasis ValueBasis { get; private set; }
        public D30EffectDirection Direction { get; private set; }
        public D30Force StandardEffect { get; private set; }
        public D30Force EffectValue { get { return StandardEffect; } }
        public string SourceClause { get; private set; }
        public string SourceId { get; private set; }
        public string SourceCombinationId { get; private set; }
    }

    /// <summary>
    /// Moment counterpart of D30SectionForceEffect, with the same null-to-empty handling and the
    /// same aliases.
    /// </summary>
    public sealed class D30SectionMomentEffect
    {
        [Obsolete("Use the provenance-complete constructor. Incomplete effects are rejected by combination entry points.")]
        public D30SectionMomentEffect(string id, D30EffectKind kind, D30EffectDirection direction, D30Moment standardEffect)
            : this(id, kind, D30ActionKind.Unknown, D30ValueBasis.Unknown, direction, standardEffect,
                   string.Empty, string.Empty, string.Empty)
        {
        }

        public D30SectionMomentEffect(
            string id,
            D30EffectKind kind,
            D30ActionKind effectCategory,
            D30ValueBasis valueBasis,
            D30EffectDirection direction,
            D30Moment effectValue,
            string sourceClause,
            string sourceId,
            string sourceCombinationId)
        {
            Id = id ?? string.Empty; Kind = kind; EffectCategory = effectCategory;
            // As in the force effect, the effectValue argument lands in StandardEffect.
            ValueBasis = valueBasis; Direction = direction; StandardEffect = effectValue;
            SourceClause = sourceClause ?? string.Empty; SourceId = sourceId ?? string.Empty;
            SourceCombinationId = sourceCombinationId ?? string.Empty;
        }
        public string Id { get; private set; }
        public D30EffectKind Kind { get; private set; }
        public D30ActionKind EffectCategory { get; private set; }
        public D30ActionKind ActionKind { get { return EffectCategory; } }
        public D30ValueBasis ValueBasis { get; private set; }
        public D30EffectDirection Direction { get; private set; }
        public D30Moment StandardEffect { get; private set; }
        public D30Moment EffectValue { get { return StandardEffect; } }
        public string SourceClause { get; private set; }
        public string SourceId { get; private set; }
        public string SourceCombinationId { get; private set; }
    }
}
