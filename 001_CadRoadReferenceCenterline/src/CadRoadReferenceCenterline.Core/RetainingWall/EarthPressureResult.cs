/*
 * Holds the inputs, traces and results of a Coulomb active earth-pressure calculation. The input
 * pairs the numeric parameters with a set of model-condition flags. Each computed quantity is a
 * CoulombScalarResult: either a finite value or a CannotDetermine status with no value, always
 * carrying a formula trace of named intermediate values. Finite checks are delegated to
 * CoulombActiveEarthPressureCore.IsFinite. Traces and results have internal constructors, so only
 * code in this assembly can create them, and all properties are set once in constructors.
 */
using System;
using System.Collections.Generic;

namespace CadRoadReferenceCenterline.RetainingWall
{
    /// <summary>
    /// Stores the flags that describe the wall, soil and loading case. The constructor copies them
    /// as given and does no validation or cross-checking.
    /// </summary>
    public sealed class CoulombActiveModelConditions
    {
        public CoulombActiveModelConditions(
            bool isHomogeneous,
            bool isCohesionless,
            bool hasStraightWallBack,
            bool hasSinglePlanarBackfill,
            bool isActiveLimitStateConfirmed,
            bool hasLayeredSoil,
            D30Stress cohesion,
            bool hasBrokenOrIrregularBackfill,
            bool hasWaterOrSeepage,
            bool hasFiniteWidthConstraint,
            bool isPassiveState,
            bool isBalancedWallUpperOrLowerSegment,
            bool hasNonUniformOrLocalSurcharge)
        {
            IsHomogeneous = isHomogeneous;
            IsCohesionless = isCohesionless;
            HasStraightWallBack = hasStraightWallBack;
            HasSinglePlanarBackfill = hasSinglePlanarBackfill;
            IsActiveLimitStateConfirmed = isActiveLimitStateConfirmed;
            HasLayeredSoil = hasLayeredSoil;
            Cohesion = cohesion;
            HasBrokenOrIrregularBackfill = hasBrokenOrIrregularBackfill;
            HasWaterOrSeepage = hasWaterOrSeepage;
            HasFiniteWidthConstraint = hasFiniteWidthConstraint;
            IsPassiveState = isPassiveState;
            IsBalancedWallUpperOrLowerSegment = isBalancedWallUpperOrLowerSegment;
            HasNonUniformOrLocalSurcharge = hasNonUniformOrLocalSurcharge;
        }
        public bool IsHomogeneous { get; private set; }
        public bool IsCohesionless { get; private set; }
        public bool HasStraightWallBack { get; private set; }
        public bool HasSinglePlanarBackfill { get; private set; }
        public bool IsActiveLimitStateConfirmed { get; private set; }
        public bool HasLayeredSoil { get; private set; }
        /// <summary>
        /// Cohesion is a stress value rather than a flag; nothing in this class checks it against
        /// IsCohesionless.
        /// </summary>
        public D30Stress Cohesion { get; private set; }
        public bool HasBrokenOrIrregularBackfill { get; private set; }
        public bool HasWaterOrSeepage { get; private set; }
        public bool HasFiniteWidthConstraint { get; private set; }
        public bool IsPassiveState { get; private set; }
        public bool IsBalancedWallUpperOrLowerSegment { get; private set; }
        public bool HasNonUniformOrLocalSurcharge { get; private set; }
    }

    public sealed class CoulombActiveEarthPressureInput
    {
        public CoulombActiveEarthPressureInput(
            D30Length verticalHeight,
            D30UnitWeight effectiveUnitWeight,
            D30Angle frictionAnglePhi,
            D30Angle wallFrictionAngleDelta,
            D30Angle wallBackAngleAlpha,
            D30Angle backfillAngleBeta,
            D30Stress uniformVerticalSurcharge,
            D30ValueBasis valueBasis,
            string sourceId,
            string combinationId,
            CoulombActiveModelConditions conditions)
        {
            VerticalHeight = verticalHeight;
            EffectiveUnitWeight = effectiveUnitWeight;
            FrictionAnglePhi = frictionAnglePhi;
            WallFrictionAngleDelta = wallFrictionAngleDelta;
            WallBackAngleAlpha = wallBackAngleAlpha;
            BackfillAngleBeta = backfillAngleBeta;
            UniformVerticalSurcharge = uniformVerticalSurcharge;
            ValueBasis = valueBasis;
            // Null source and combination ids become empty strings, so later reads of these
            // properties never see null.
            SourceId = sourceId ?? string.Empty;
            CombinationId = combinationId ?? string.Empty;
            Conditions = conditions;
        }
        public D30Length VerticalHeight { get; private set; }
        public D30UnitWeight EffectiveUnitWeight { get; private set; }
        public D30Angle FrictionAnglePhi { get; private set; }
        public D30Angle WallFrictionAngleDelta { get; private set; }
        public D30Angle WallBackAngleAlpha { get; private set; }
        /// <summary>
        /// An alias for WallBackAngleAlpha with no storage of its own; both names always return the
        /// same angle.
        /// </summary>
        public D30Angle WallBackAngleOmega { get { return WallBackAngleAlpha; } }
        public D30Angle BackfillAngleBeta { get; private set; }
        public D30Stress UniformVerticalSurcharge { get; private set; }
        public D30ValueBasis ValueBasis { get; private set; }
        public string SourceId { get; private set; }
        public string CombinationId { get; private set; }
        public CoulombActiveModelConditions Conditions { get; private set; }
    }

    /// <summary>
    /// A named, unit-tagged number that is recorded as one intermediate step of a formula trace.
    /// </summary>
    public sealed class CoulombTraceValue
    {
        public CoulombTraceValue(string id, double value, string unit)
        {
            // Id and unit need non-whitespace text, and the value must be finite: a NaN or
            // infinite value throws ArgumentOutOfRangeException before any property is set.
            if (IsMissing(id)) throw new ArgumentException("Trace value id is required.", "id");
            if (!CoulombActiveEarthPressureCore.IsFinite(value)) throw new ArgumentOutOfRangeException("value");
            if (IsMissing(unit)) throw new ArgumentException("Trace value unit is required.", "unit");
            Id = id;
            Value = value;
            Unit = unit;
        }
        public string Id { get; private set; }
        public double Value { get; private set; }
        public string Unit { get; private set; }
        /// <summary>
        /// Treats null, "" and whitespace-only text such as "   " all as missing.
        /// </summary>
        private static bool IsMissing(string value) { return value == null || value.Trim().Length == 0; }
    }

    public sealed class CoulombFormulaTrace
    {
        /// <summary>
        /// Formula id, clause, source and unit are required text. Input-source and combination ids
        /// may be null and are stored as empty strings.
        /// </summary>
        internal CoulombFormulaTrace(
            string formulaId,
            string clause,
            string source,
            string unit,
            D30ValueBasis valueBasis,
            string inputSourceId,
            string combinationId,
            IList<CoulombTraceValue> intermediateValues)
        {
            FormulaId = Require(formulaId, "formulaId");
            Clause = Require(clause, "clause");
            Source = Require(source, "source");
            Unit = Require(unit, "unit");
            ValueBasis = valueBasis;
            InputSourceId = inputSourceId ?? string.Empty;
            CombinationId = combinationId ?? string.Empty;
            // The angle convention is fixed text, identical for every trace, and is not taken from
            // any parameter.
            AngleConvention = "T196-v1: alpha from vertical (top away from fill positive); beta from horizontal (rising into fill positive); global +x into fill, +y up.";
            // The intermediate values are copied into a new list and wrapped read-only, so later
            // changes to the caller's list do not show here. A null list gives an empty one.
            IntermediateValues = new List<CoulombTraceValue>(intermediateValues ?? new CoulombTraceValue[0]).AsReadOnly();
        }
        public string FormulaId { get; private set; }
        public string Clause { get; private set; }
        public string Source { get; private set; }
        public string Unit { get; private set; }
        public D30ValueBasis ValueBasis { get; private set; }
        public string InputSourceId { get; private set; }
        public string CombinationId { get; private set; }
        public string AngleConvention { get; private set; }
        public IList<CoulombTraceValue> IntermediateValues { get; private set; }
        /// <summary>
        /// Returns the text unchanged, without trimming; it only rejects null or whitespace-only
        /// text.
        /// </summary>
        private static string Require(string value, string name)
        {
            if (value == null || value.Trim().Length == 0) throw new ArgumentException("Trace text is required.", name);
            return value;
        }
    }

    public sealed class CoulombScalarResult
    {
        /// <summary>
        /// Enforces a strict pairing of status and value. Determined needs a finite value, and
        /// CannotDetermine must have null rather than a substitute number. For example,
        /// (CannotDetermine, 0.0) throws, and so does (Determined, NaN). Any other status throws.
        /// </summary>
        internal CoulombScalarResult(D30ResultStatus status, double? value, CoulombFormulaTrace trace, string reason)
        {
            if (trace == null) throw new ArgumentNullException("trace");
            if (status != D30ResultStatus.Determined && status != D30ResultStatus.CannotDetermine) throw new ArgumentException("Coulomb scalar status must be Determined or CannotDetermine.", "status");
            if (status == D30ResultStatus.Determined && value == null) throw new ArgumentException("A determined result requires a value.", "value");
            if (status == D30ResultStatus.CannotDetermine && value != null) throw new ArgumentException("CannotDetermine must not carry a substitute value.", "value");
            if (value != null && !CoulombActiveEarthPressureCore.IsFinite(value.Value)) throw new ArgumentOutOfRangeException("value");
            Status = status;
            Value = value;
            Trace = trace;
            // A null reason is stored as an empty string.
            Reason = reason ?? string.Empty;
        }
        public D30ResultStatus Status { get; private set; }
        public double? Value { get; private set; }
        public CoulombFormulaTrace Trace { get; private set; }
        public string Reason { get; private set; }
    }

    /// <summary>
    /// Groups the eleven scalar results of one calculation; the constructor stores each one without
    /// null checks.
    /// </summary>
    public sealed class CoulombActiveEarthPressureResult
    {
        internal CoulombActiveEarthPressureResult(
            CoulombScalarResult coefficientKa,
            CoulombScalarResult soilWeightThrust,
            CoulombScalarResult soilWeightApplicationHeight,
            CoulombScalarResult surchargeThrust,
            CoulombScalarResult surchargeApplicationHeight,
            CoulombScalarResult totalThrust,
            CoulombScalarResult applicationHeight,
            CoulombScalarResult horizontalOutwardMagnitude,
            CoulombScalarResult verticalDownwardMagnitude,
            CoulombScalarResult globalForceX,
            CoulombScalarResult globalForceY)
        {
            CoefficientKa = coefficientKa;
            SoilWeightThrust = soilWeightThrust;
            SoilWeightApplicationHeight = soilWeightApplicationHeight;
            SurchargeThrust = surchargeThrust;
            SurchargeApplicationHeight = surchargeApplicationHeight;
            TotalThrust = totalThrust;
            ApplicationHeight = applicationHeight;
            HorizontalOutwardMagnitude = horizontalOutwardMagnitude;
            VerticalDownwardMagnitude = verticalDownwardMagnitude;
            GlobalForceX = globalForceX;
            GlobalForceY = globalForceY;
        }
        public CoulombScalarResult CoefficientKa { get; private set; }
        public CoulombScalarResult SoilWeightThrust { get; private set; }
        public CoulombScalarResult SoilWeightApplicationHeight { get; private set; }
        public CoulombScalarResult SurchargeThrust { get; private set; }
        public CoulombScalarResult SurchargeApplicationHeight { get; private set; }
        public CoulombScalarResult TotalThrust { get; private set; }
        public CoulombScalarResult ApplicationHeight { get; private set; }
        public CoulombScalarResult HorizontalOutwardMagnitude { get; private set; }
        public CoulombScalarResult VerticalDownwardMagnitude { get; private set; }
        public CoulombScalarResult GlobalForceX { get; private set; }
        public CoulombScalarResult GlobalForceY { get; private set; }
    }
}
