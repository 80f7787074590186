/*
 * Computes the Coulomb active earth-pressure coefficient for one wall, then the thrust, its
 * components and its application heights. Each quantity comes back either as a determined value or
 * as CannotDetermine with a reason. Calculate first records the finite inputs as trace values and
 * then runs ValidateModelAndBasicInput, which rejects unsupported model conditions and
 * out-of-range inputs. Every later numeric guard also exits through CannotResult, so a failure at
 * any step gives eleven CannotDetermine outputs that share one reason. On success, Trace builds
 * every output's trace over one shared list of inputs and intermediate values.
 */
using System;
using System.Collections.Generic;


namespace CadRoadReferenceCenterline.RetainingWall
{
    /// <summary>
    /// Coulomb active-pressure mathematical core.  It supports homogeneous,
    /// cohesionless, dry, single straight wall-back and one planar backfill
    /// with a uniform standard surcharge on horizontal backfill.
    /// </summary>
    public static class CoulombActiveEarthPressureCore
    {
        /// <summary>
        /// Trace passes this text as the source of every formula trace this class builds, for
        /// determined and CannotDetermine outputs alike.
        /// </summary>
        public const string EvidenceSource =
            "JTG D30-2015 H.0.1 requires Coulomb theory; T196-v1 mathematical convention closed by Caltrans Trenching and Shoring Manual Ch.4 (2025) and TRB HRR 181 (1967).";
        /// <summary>
        /// Absolute floor below which a cosine or a denominator counts as zero. It is used as a
        /// strict lower bound, so geometry whose cosines fall to this floor or below is refused
        /// rather than divided by.
        /// </summary>
        private const double TrigonometricTolerance = 1e-12;
        /// <summary>
        /// Tolerance in degrees for treating beta as level when a surcharge is present. It is used
        /// only by the last range check in ValidateModelAndBasicInput.
        /// </summary>
        private const double LevelAngleToleranceDegrees = 1e-10;

        /// <summary>
        /// Bad input does not make this method throw in its own checks: a null input, a rejected
        /// model condition or an intermediate outside its domain each return a result with every
        /// output CannotDetermine. Worked case: phi=30, delta=0, alpha=0 and beta=0 give R=0.25,
        /// sqrtR=0.5, a denominator of 2.25 and Ka=0.75/2.25≈0.333. With gamma=18, H=6 and q=10
        /// that gives Pgamma=108, Pq=20 and Pa=128 kN/m, with a resultant height of about 2.16 m.
        /// </summary>
        public static CoulombActiveEarthPressureResult Calculate(
            CoulombActiveEarthPressureInput input)
        {
            // Built before validation so that even a rejected input reports whichever inputs were
            // finite. A null input gives an empty list.
            List<CoulombTraceValue> inputs = InputValues(input);
            // An empty string means every check passed; any other text is the first failure found.
            string modelReason = ValidateModelAndBasicInput(input);
            if (!string.IsNullOrEmpty(modelReason))
            {
                return CannotResult(input, inputs, modelReason);
            }

            // These reads happen only after validation has ruled out a null input, null conditions
            // and non-finite magnitudes.
            double h = input.VerticalHeight.Metres;
            double gamma = input.EffectiveUnitWeight.KiloNewtonsPerCubicMetre;
            double phiDegrees = input.FrictionAnglePhi.Degrees;
            double deltaDegrees = input.WallFrictionAngleDelta.Degrees;
            double alphaDegrees = input.WallBackAngleAlpha.Degrees;
            double betaDegrees = input.BackfillAngleBeta.Degrees;
            double q = input.UniformVerticalSurcharge.KiloPascals;

            // Validation and the trace work in degrees, but the trigonometry below works in
            // radians.
            double phi = ToRadians(phiDegrees);
            double delta = ToRadians(deltaDegrees);
            double alpha = ToRadians(alphaDegrees);
            double beta = ToRadians(betaDegrees);
            double cosAlpha = Math.Cos(alpha);
            double cosAlphaPlusDelta = Math.Cos(alpha + delta);
            double cosAlphaMinusBeta = Math.Cos(alpha - beta);
            double sinAlphaPlusDelta = Math.Sin(alpha + delta);

            // cos(alpha) is squared into the Ka denominator, and cos(alpha+delta) times
            // cos(alpha-beta) divides the radicand, so all three must stay clearly positive.
            // Validation keeps alpha within ±90 degrees, but alpha+delta or alpha-beta can still
            // reach 90 degrees or beyond.
            if (!AllFinite(cosAlpha, cosAlphaPlusDelta, cosAlphaMinusBeta, sinAlphaPlusDelta) ||
                cosAlpha <= TrigonometricTolerance ||
                cosAlphaPlusDelta <= TrigonometricTolerance ||
                cosAlphaMinusBeta <= TrigonometricTolerance)
            {
                return CannotResult(
                    input,
                    inputs,
                    "cos(alpha), cos(alpha+delta) and cos(alpha-beta) must be finite and strictly positive above tolerance.");
            }
            // If alpha is negative and delta is smaller than its size, alpha+delta falls below
            // zero and Ey would change sign. That case is refused rather than reported with a
            // flipped direction.
            if (sinAlphaPlusDelta < 0.0)
            {
                return CannotResult(
                    input,
                    inputs,
                    "alpha+delta would reverse the specified downward wall-force component.");
            }

            // Validation keeps 0<phi<90, 0<=delta<=phi and beta<phi. Both phi+delta and phi-beta
            // therefore lie between 0 and 180 degrees, and both sine factors are positive. The
            // guards that follow still catch non-finite products.
            double numerator = Math.Sin(phi + delta) * Math.Sin(phi - beta);
            double denominator = cosAlphaPlusDelta * cosAlphaMinusBeta;
            if (!AllFinite(numerator, denominator) ||
                denominator <= TrigonometricTolerance)
            {
                return CannotResult(
                    input,
                    inputs,
                    "The Coulomb square-root denominator is outside its finite positive domain.");
            }
            // R is the radicand under the Coulomb square root. Math.Sqrt of a negative number
            // returns NaN, so a negative R is refused before the root is taken.
            double radicand = numerator / denominator;
            if (!IsFinite(radicand) || radicand < 0.0)
            {
                return CannotResult(
                    input,
                    inputs,
                    "The Coulomb square-root radicand must be finite and non-negative.");
            }
            double radical = Math.Sqrt(radicand);
            // Denominator cos²(alpha)·cos(alpha+delta)·(1+sqrtR)². After the earlier guards every
            // factor is positive, so the tolerance check below mainly catches a product of small
            // cosines that collapses toward zero.
            double kaDenominator = cosAlpha * cosAlpha *
                                   cosAlphaPlusDelta *
                                   (1.0 + radical) *
                                   (1.0 + radical);
            double kaNumerator = Math.Cos(phi - alpha) * Math.Cos(phi - alpha);
            if (!AllFinite(radical, kaDenominator, kaNumerator) ||
                kaDenominator <= TrigonometricTolerance)
            {
                return CannotResult(
                    input,
                    inputs,
                    "The Coulomb coefficient denominator must be finite and strictly positive above tolerance.");
            }
            // Ka = cos²(phi-alpha) divided by that denominator. The numerator is a square, so Ka
            // can fail the non-negative test only through a non-finite value.
            double ka = kaNumerator / kaDenominator;
            if (!IsFinite(ka) || ka < 0.0)
            {
                return CannotResult(
                    input,
                    inputs,
                    "The Coulomb active coefficient must be finite and non-negative.");
            }

            // Thrust per metre of wall from the triangular soil-weight pressure. Pq is the
            // rectangular surcharge thrust and is zero when q is zero.
            double pgamma = 0.5 * gamma * h * h * ka;
            double pq = q * h * ka;
            double pa = pgamma + pq;
            double cosAlphaPlusDeltaAgain = Math.Cos(alpha + delta);
            // Ex and Ey split Pa by the angle alpha+delta. The sin(alpha+delta) guard above keeps
            // Ey non-negative, and the cos(alpha+delta) guard keeps Ex positive whenever Pa is.
            double ex = pa * cosAlphaPlusDeltaAgain;
            double ey = pa * sinAlphaPlusDelta;
            // Final domain check on the thrusts and components. An overflow to infinity from a
            // very large H, gamma or q ends here as CannotDetermine.
            if (!AllFinite(pgamma, pq, pa, cosAlphaPlusDeltaAgain, ex, ey) ||
                pgamma < 0.0 ||
                pq < 0.0 ||
                pa < 0.0 ||
                ex < 0.0 ||
                ey < 0.0)
            {
                return CannotResult(
                    input,
                    inputs,
                    "Coulomb thrust or components left the finite non-negative magnitude domain.");
            }

            // Starts from a copy of the input trace values, so the inputs list stays unchanged,
            // and appends the intermediates. This one list is then passed to every output trace.
            List<CoulombTraceValue> values = new List<CoulombTraceValue>(inputs)
            {
                V("R", radicand, "-"),
                V("sqrtR", radical, "-"),
                V("KaDenominator", kaDenominator, "-"),
                V("Ka", ka, "-"),
                V("Pgamma", pgamma, "kN/m"),
                V("Pq", pq, "kN/m"),
                V("Pa", pa, "kN/m"),
                V("DirectionAlphaPlusDelta", alphaDegrees + deltaDegrees, "deg"),
                V("Ex", ex, "kN/m"),
                V("Ey", ey, "kN/m")
            };

            CoulombScalarResult resultantZ;
            // Only the combined application height divides by Pa. When Pa is at or below the
            // tolerance, this single output becomes CannotDetermine while Ka, the thrusts and the
            // components stay determined.
            if (pa <= TrigonometricTolerance)
            {
                resultantZ = Cannot(
                    Trace(input, "D30-H01-COULOMB-RESULTANT-Z", "Pgamma*H/3 + Pq*H/2 over Pa", "m", values),
                    "The total thrust is zero; no resultant application height is defined.");
            }
            else
            {
                // Moment-weighted average of the two resultants, with Pgamma acting at H/3 and Pq
                // at H/2 above the base. Example: Pgamma=108, Pq=20 and H=6 give (216+60)/128≈2.16
                // m.
                double zAboveBase = (pgamma * h / 3.0 + pq * h / 2.0) / pa;
                if (!IsFinite(zAboveBase))
                {
                    return CannotResult(input, values, "The resultant application height is not finite.");
                }
                // Added before this output's trace is built, so the resultant-height trace lists
                // its own result among its values.
                values.Add(V("ResultantHeight", zAboveBase, "m"));
                resultantZ = Value(
                    Trace(input, "D30-H01-COULOMB-RESULTANT-Z", "Pgamma*H/3 + Pq*H/2 over Pa", "m", values),
                    zAboveBase);
            }

            // Arguments follow the same eleven-output order as CannotResult. They run Ka, Pgamma
            // and its H/3 height, Pq and its H/2 height, Pa, the resultant height, the Ex and Ey
            // magnitudes, and finally global Fx and Fy as their negations.
            return new CoulombActiveEarthPressureResult(
                Value(Trace(input, "D30-H01-COULOMB-KA-ACTIVE", "JTG D30-2015 H.0.1; T196 Coulomb Ka", "-", values), ka),
                Value(Trace(input, "D30-H01-COULOMB-PGAMMA", "Pgamma=0.5*gamma*H^2*Ka", "kN/m", values), pgamma),
                Value(
                    Trace(input, "D30-H01-COULOMB-PGAMMA-Z", "Triangular soil-weight pressure resultant at H/3", "m", values),
                    h / 3.0),
                Value(Trace(input, "D30-H01-COULOMB-PQ-LEVEL", "Pq=q*H*Ka; beta=0 only when q>0", "kN/m", values), pq),
                Value(
                    Trace(input, "D30-H01-COULOMB-PQ-LEVEL-Z", "Uniform surcharge pressure resultant at H/2", "m", values),
                    h / 2.0),
                Value(Trace(input, "D30-H01-COULOMB-PA-ACTIVE", "Pa=Pgamma+Pq", "kN/m", values), pa),
                resultantZ,
                Value(
                    Trace(input, "D30-H01-COULOMB-COMPONENT-X", "Ex=Pa*cos(alpha+delta), outward magnitude", "kN/m", values),
                    ex),
                Value(
                    Trace(input, "D30-H01-COULOMB-COMPONENT-Y", "Ey=Pa*sin(alpha+delta), downward magnitude", "kN/m", values),
                    ey),
                Value(Trace(input, "D30-H01-COULOMB-GLOBAL-X", "Fx=-Ex; global +x points into fill", "kN/m", values), -ex),
                Value(Trace(input, "D30-H01-COULOMB-GLOBAL-Y", "Fy=-Ey; global +y points upward", "kN/m", values), -ey));
        }

        /// <summary>
        /// Returns false for NaN and for both infinities.
        /// </summary>
        internal static bool IsFinite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>
        /// Checks in a fixed order: null and identity checks first, then model conditions, then
        /// numeric ranges. Returns the first failing reason, or an empty string when everything
        /// passes.
        /// </summary>
        private static string ValidateModelAndBasicInput(
            CoulombActiveEarthPressureInput input)
        {
            if (input == null)
            {
                return "Coulomb active-pressure input is required.";
            }
            if (input.Conditions == null)
            {
                return "Explicit model conditions are required.";
            }
            if (IsMissing(input.SourceId))
            {
                return "A non-empty engineering input source id is required.";
            }
            if (IsMissing(input.CombinationId))
            {
                return "A non-empty D30 combination id is required.";
            }
            // Any other basis, including Unknown, is rejected.
            if (input.ValueBasis != D30ValueBasis.Standard && input.ValueBasis != D30ValueBasis.Design)
            {
                return "Value basis must be explicitly Standard or Design.";
            }
            CoulombActiveModelConditions conditions = input.Conditions;
            // Cohesion is read here but tested only after the homogeneity check, so layered soil
            // reports that reason first.
            double cohesion = conditions.Cohesion.KiloPascals;
            if (!conditions.IsHomogeneous || conditions.HasLayeredSoil)
            {
                return "Layered or non-homogeneous soil is outside the closed Coulomb model.";
            }
            if (!IsFinite(cohesion) || cohesion < 0.0)
            {
                return "Cohesion must be a finite non-negative input.";
            }
            // Both the IsCohesionless flag and a zero cohesion value are required, so a true flag
            // with c>0 is still rejected.
            if (!conditions.IsCohesionless || cohesion > 0.0)
            {
                return "Cohesive soil (c>0) is outside the closed Coulomb model.";
            }
            if (!conditions.HasStraightWallBack)
            {
                return "Only a single straight wall back is supported.";
            }
            if (!conditions.HasSinglePlanarBackfill || conditions.HasBrokenOrIrregularBackfill)
            {
                return "Broken, irregular or non-planar backfill is outside the closed Coulomb model.";
            }
            if (conditions.HasWaterOrSeepage)
            {
                return "Water level or seepage requires a separate effective-stress and water-force model.";
            }
            if (conditions.HasFiniteWidthConstraint)
            {
                return "Finite-width backfill or a rock-wall constraint requires a trial-wedge model.";
            }
            if (conditions.IsPassiveState)
            {
                return "Passive pressure is not derived by changing signs in this active-pressure core.";
            }
            if (conditions.IsBalancedWallUpperOrLowerSegment)
            {
                return "Balanced-wall upper/lower segments and bench rupture geometry are outside this single-plane core.";
            }
            if (conditions.HasNonUniformOrLocalSurcharge)
            {
                return "Non-uniform or local surcharge is outside the closed horizontal uniform-surcharge model.";
            }
            if (!conditions.IsActiveLimitStateConfirmed)
            {
                return "Active-limit displacement must be confirmed; at-rest pressure is not inferred.";
            }

            // Reads the inputs again in degrees so the ranges below are stated in the units the
            // caller supplied.
            double h = input.VerticalHeight.Metres;
            double gamma = input.EffectiveUnitWeight.KiloNewtonsPerCubicMetre;
            double phi = input.FrictionAnglePhi.Degrees;
            double delta = input.WallFrictionAngleDelta.Degrees;
            double alpha = input.WallBackAngleAlpha.Degrees;
            double beta = input.BackfillAngleBeta.Degrees;
            double q = input.UniformVerticalSurcharge.KiloPascals;
            // Checked before any range test because a NaN fails every comparison and would
            // otherwise pass checks such as h<=0.
            if (!AllFinite(h, gamma, phi, delta, alpha, beta, q))
            {
                return "All Coulomb inputs must be finite.";
            }
            if (h <= 0.0)
            {
                return "Vertical calculation height H must be greater than zero.";
            }
            if (gamma <= 0.0)
            {
                return "Effective unit weight gamma must be greater than zero.";
            }
            if (q < 0.0)
            {
                return "Uniform vertical surcharge q must be non-negative.";
            }
            if (phi <= 0.0 || phi >= 90.0)
            {
                return "Effective friction angle phi must satisfy 0<phi<90 degrees.";
            }
            // delta equal to phi is accepted, and delta=0 is accepted too.
            if (delta < 0.0 || delta > phi)
            {
                return "Active wall friction delta must satisfy 0<=delta<=phi.";
            }
            if (alpha <= -90.0 || alpha >= 90.0)
            {
                return "Wall-back angle alpha must lie strictly between -90 and 90 degrees.";
            }
            // beta at or above phi would make sin(phi-beta) zero or negative and push the radicand
            // out of its domain. Because phi is already below 90, the beta>=90 test can never be
            // the one that fails here.
            if (beta <= -90.0 || beta >= 90.0 || beta >= phi)
            {
                return "Backfill angle beta must lie strictly between -90 and phi degrees.";
            }
            // With q>0 the backfill must be level to within 1e-10 degrees. With q=0, any beta
            // accepted above passes.
            if (q > 0.0 && Math.Abs(beta) > LevelAngleToleranceDegrees)
            {
                return "Uniform surcharge q is closed only for level backfill (beta=0).";
            }
            // Calculate reads this empty string as success through string.IsNullOrEmpty.
            return string.Empty;
        }

        /// <summary>
        /// Gives every one of the eleven outputs the same reason and the same values gathered so
        /// far. A caller can therefore see which inputs and intermediates were reached before the
        /// failure.
        /// </summary>
        private static CoulombActiveEarthPressureResult CannotResult(
            CoulombActiveEarthPressureInput input,
            IList<CoulombTraceValue> values,
            string reason)
        {
            return new CoulombActiveEarthPressureResult(
                Cannot(Trace(input, "D30-H01-COULOMB-KA-ACTIVE", "JTG D30-2015 H.0.1; T196 Coulomb Ka", "-", values), reason),
                Cannot(Trace(input, "D30-H01-COULOMB-PGAMMA", "Pgamma=0.5*gamma*H^2*Ka", "kN/m", values), reason),
                Cannot(Trace(input, "D30-H01-COULOMB-PGAMMA-Z", "Triangular soil-weight pressure resultant at H/3", "m", values), reason),
                Cannot(Trace(input, "D30-H01-COULOMB-PQ-LEVEL", "Pq=q*H*Ka; beta=0 only when q>0", "kN/m", values), reason),
                Cannot(Trace(input, "D30-H01-COULOMB-PQ-LEVEL-Z", "Uniform surcharge pressure resultant at H/2", "m", values), reason),
                Cannot(Trace(input, "D30-H01-COULOMB-PA-ACTIVE", "Pa=Pgamma+Pq", "kN/m", values), reason),
                Cannot(Trace(input, "D30-H01-COULOMB-RESULTANT-Z", "Pgamma*H/3 + Pq*H/2 over Pa", "m", values), reason),
                Cannot(Trace(input, "D30-H01-COULOMB-COMPONENT-X", "Ex=Pa*cos(alpha+delta), outward magnitude", "kN/m", values), reason),
                Cannot(Trace(input, "D30-H01-COULOMB-COMPONENT-Y", "Ey=Pa*sin(alpha+delta), downward magnitude", "kN/m", values), reason),
                Cannot(Trace(input, "D30-H01-COULOMB-GLOBAL-X", "Fx=-Ex; global +x points into fill", "kN/m", values), reason),
                Cannot(Trace(input, "D30-H01-COULOMB-GLOBAL-Y", "Fy=-Ey; global +y points upward", "kN/m", values), reason));
        }

        /// <summary>
        /// For a null input, uses the Unknown basis and empty ids, so CannotResult can report a
        /// missing input without dereferencing it here.
        /// </summary>
        private static CoulombFormulaTrace Trace(
            CoulombActiveEarthPressureInput input,
            string formulaId,
            string clause,
            string unit,
            IList<CoulombTraceValue> values)
        {
            return new CoulombFormulaTrace(
                formulaId,
                clause,
                EvidenceSource,
                unit,
                input == null ? D30ValueBasis.Unknown : input.ValueBasis,
                input == null ? string.Empty : input.SourceId,
                input == null ? string.Empty : input.CombinationId,
                values);
        }

        /// <summary>
        /// Runs each magnitude through AddIfFinite, so the returned list holds only finite numbers.
        /// </summary>
        private static List<CoulombTraceValue> InputValues(CoulombActiveEarthPressureInput input)
        {
            List<CoulombTraceValue> values = new List<CoulombTraceValue>();
            if (input == null)
            {
                return values;
            }
            AddIfFinite(values, "H", input.VerticalHeight.Metres, "m");
            AddIfFinite(values, "gamma", input.EffectiveUnitWeight.KiloNewtonsPerCubicMetre, "kN/m3");
            AddIfFinite(values, "phi", input.FrictionAnglePhi.Degrees, "deg");
            AddIfFinite(values, "delta", input.WallFrictionAngleDelta.Degrees, "deg");
            AddIfFinite(values, "alpha", input.WallBackAngleAlpha.Degrees, "deg");
            AddIfFinite(values, "beta", input.BackfillAngleBeta.Degrees, "deg");
            AddIfFinite(values, "q", input.UniformVerticalSurcharge.KiloPascals, "kPa");
            return values;
        }

        private static void AddIfFinite(
            IList<CoulombTraceValue> values,
            string id,
            double value,
            string unit)
        {
            if (IsFinite(value))
            {
                values.Add(V(id, value, unit));
            }
        }

        private static CoulombTraceValue V(string id, double value, string unit)
        {
            return new CoulombTraceValue(id, value, unit);
        }

        /// <summary>
        /// Wraps a computed number as Determined with an empty reason.
        /// </summary>
        private static CoulombScalarResult Value(
            CoulombFormulaTrace trace,
            double value)
        {
            return new CoulombScalarResult(
                D30ResultStatus.Determined,
                value,
                trace,
                string.Empty);
        }

        /// <summary>
        /// Wraps a failure as CannotDetermine with no value, keeping the trace so the reason stays
        /// tied to its formula id.
        /// </summary>
        private static CoulombScalarResult Cannot(
            CoulombFormulaTrace trace,
            string reason)
        {
            return new CoulombScalarResult(
                D30ResultStatus.CannotDetermine,
                null,
                trace,
                reason);
        }

        private static double ToRadians(double degrees)
        {
            return degrees * Math.PI / 180.0;
        }

        private static bool AllFinite(params double[] values)
        {
            for (int index = 0; index < values.Length; index++)
            {
                if (!IsFinite(values[index]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A whitespace-only id counts as missing, the same as null.
        /// </summary>
        private static bool IsMissing(string value)
        {
            return value == null || value.Trim().Length == 0;
        }
    }
}
