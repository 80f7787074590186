/*
 * Checks highway gravity retaining walls against the Appendix H rules. It validates which actions
 * may share a combination, sums foundation and wall-section effects with partial factors, and
 * derives base eccentricity and pressure, sliding and overturning margins and factors, and
 * wall-section factors. Each public method validates its input first; on a failure it returns
 * every output as CannotDetermine with the same reason. Otherwise it wraps each value through
 * Value, Check or their Cannot counterparts, which attach a trace naming the formula, clause, unit
 * and combination id. The methods share no mutable state, so they need no call order.
 */
using System;
using System.Collections.Generic;

namespace CadRoadReferenceCenterline.RetainingWall
{
    /// <summary>
    /// JTG D30-2015 Appendix H rules for highway gravity walls: the action combinations (H.0.1), the combined
    /// base effects, base eccentricity and pressure, sliding and overturning (H.0.2) and the wall-section factors
    /// (H.0.3).  Forces are per metre of wall; moments about the base centroid are positive towards the toe.
    /// Values outside a rule's domain come back as CannotDetermine with the reason, never as a substitute value.
    /// </summary>
    public static class HighwayGravityWallD30Core
    {
        /// <summary>
        /// Source label stamped on every trace built by Trace.
        /// </summary>
        private const string Source = "JTG D30-2015 Appendix H";
        /// <summary>
        /// Combination label used in a trace when the caller gives a null or blank id, so no trace
        /// carries an empty id.
        /// </summary>
        private const string Unspecified = "UNSPECIFIED";

        /// <summary>
        /// Rejects NaN and both infinities. It is used both to validate inputs and, through Value,
        /// to turn results such as a division by a tiny number into CannotDetermine rather than an
        /// infinite value.
        /// </summary>
        internal static bool IsFinite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>
        /// H.0.1: combination I holds permanent actions only; II adds basic variable actions (vehicle, crowd and
        /// surcharge earth pressure); III adds other variable or accidental actions to II. Flood and earthquake,
        /// vehicle load and earthquake, and frost or ice pressure with flowing-water or wave pressure are never combined.
        /// </summary>
        public static D30CheckResult ValidateCombination(D30CombinationRequest request)
        {
            // The trace is built before the null check so that even the missing-request result
            // carries a formula trace; its combination id then falls back to UNSPECIFIED.
            D30FormulaTrace trace = Trace("D30-H01-COMBINATION", "H.0.1 action combinations", "-",
                request == null ? null : request.CombinationId);
            if (request == null) return CannotCheck(trace, "A combination request is required.");
            if (Missing(request.CombinationId)) return CannotCheck(trace, "A non-empty combination id is required.");
            if (!KnownCombination(request.Kind)) return CannotCheck(trace, "Unknown D30 combination.");
            // The forbidden pairings are tested before the per-kind rules, so a request breaking
            // one of them fails with that reason whatever its kind; HasFlood is read only by these
            // pairing rules.
            if (request.HasFlood && request.HasEarthquake)
                return new D30CheckResult(D30ResultStatus.Fail, null, null, trace, "Flood and earthquake are not combined.");
            if (request.HasVehicleAction && request.HasEarthquake)
                return new D30CheckResult(D30ResultStatus.Fail, null, null, trace, "Vehicle load and earthquake are not combined.");
            if (request.HasFrostOrIcePressure && (request.HasFlowingWaterPressure || request.HasWavePressure))
                return new D30CheckResult(D30ResultStatus.Fail, null, null, trace, "Frost or ice pressure is not combined with flowing-water or wave pressure.");
            // Vehicle load counts as a basic variable action, flowing-water, wave and frost or ice
            // pressure as other variable actions, and earthquake as accidental. For example
            // combination II passes with only HasVehicleAction set but fails once HasWavePressure
            // is added.
            bool basic = request.HasBasicVariableAction || request.HasVehicleAction;
            bool other = request.HasOtherVariableAction || request.HasFlowingWaterPressure || request.HasWavePressure || request.HasFrostOrIcePressure;
            bool accidental = request.HasAccidentalAction || request.HasEarthquake;
            string reason = null;
            // Construction has no case here, so a construction request that got past the checks
            // above passes with any mix of actions.
            switch (request.Kind)
            {
                case D30CombinationKind.I:
                    if (basic || other || accidental) reason = "Combination I holds permanent actions only.";
                    break;
                case D30CombinationKind.II:
                    if (!basic) reason = "Combination II requires a basic variable action (vehicle, crowd or surcharge earth pressure).";
                    else if (other || accidental) reason = "Other variable and accidental actions belong to combination III.";
                    break;
                case D30CombinationKind.III:
                    if (!other && !accidental) reason = "Combination III requires another variable or an accidental action.";
                    break;
            }
            // A pass carries an empty reason and no actual or limit values.
            return reason == null
                ? new D30CheckResult(D30ResultStatus.Pass, null, null, trace, string.Empty)
                : new D30CheckResult(D30ResultStatus.Fail, null, null, trace, reason);
        }

        /// <summary>
        /// H.0.2: the vertical force Nd and the moment Md about the base centroid used for the base eccentricity and
        /// pressure, with partial factors 1.0 except 0.3 for passive earth pressure (standard values); design values
        /// are taken as given.
        /// </summary>
        public static D30FoundationCombinationResult CombineFoundationEffects(IList<D30FoundationEffect> effects, string combinationId)
        {
            // Both traces are built up front so that a validation failure still reports which
            // formula could not be determined.
            D30FormulaTrace nTrace = Trace("D30-H02-FOUND-N", "H.0.2 Nd, partial factors 1.0 (passive earth pressure 0.3)", "kN/m", combinationId);
            D30FormulaTrace mTrace = Trace("D30-H02-FOUND-M", "H.0.2 Md about the base centroid, partial factors 1.0 (passive earth pressure 0.3)", "kN.m/m", combinationId);
            // Any invalid effect makes both Nd and Md CannotDetermine with the same reason and an
            // empty applied list; nothing is summed partially.
            string reason = ValidateEffects(effects, combinationId);
            if (reason != null)
                return new D30FoundationCombinationResult(Cannot(nTrace, reason), Cannot(mTrace, reason), new D30AppliedFoundationEffect[0]);
            double n = 0d, m = 0d;
            List<D30AppliedFoundationEffect> applied = new List<D30AppliedFoundationEffect>();
            foreach (D30FoundationEffect effect in effects)
            {
                // Only a standard-value passive earth pressure is reduced; design values and every
                // other kind keep factor 1.0. For example a standard passive effect of 20 kN/m
                // with a moment of 10 kN.m/m adds 6 and 3.
                double factor = effect.ValueBasis == D30ValueBasis.Standard && effect.Kind == D30EffectKind.PassiveEarthPressure ? 0.3 : 1.0;
                double force = factor * effect.VerticalForce.KiloNewtonsPerMetre;
                double moment = factor * effect.MomentAboutBaseCentroid.KiloNewtonMetresPerMetre;
                n += force;
                m += moment;
                // Each applied entry keeps the factored force and moment and shares the Nd trace.
                applied.Add(new D30AppliedFoundationEffect(effect.Id, factor, force, moment, nTrace));
            }
            // Value turns a non-finite total, such as one from an overflowing sum, into
            // CannotDetermine.
            return new D30FoundationCombinationResult(Value(nTrace, n), Value(mTrace, m), applied);
        }

        /// <summary>
        /// H.0.2-1 to H.0.2-4: e0 = Md/Nd (positive towards the toe); |e0| ≤ B/6: p = Nd/B·(1 ± 6e0/B);
        /// |e0| > B/6: pmax = 2Nd/(3a1), a1 = B/2 − |e0|, compressed over 3a1. e0 is limited to B/6 on soil or
        /// masonry and B/4 on rock; pmax is compared with the project-approved allowable bearing pressure only.
        /// </summary>
        public static D30FoundationPressureResult CalculateFoundationPressure(D30Force verticalForce, D30Moment moment, D30Length baseWidth,
            D30FoundationKind foundationKind, D30Stress? approvedBearingCapacity, string combinationId)
        {
            D30FormulaTrace eTrace = Trace("D30-H02-1-BASE-E0", "formula H.0.2-1", "m", combinationId);
            D30FormulaTrace toeTrace = Trace("D30-H02-2-4-BASE-PRESSURE-TOE", "formulas H.0.2-2 to H.0.2-4", "kPa", combinationId);
            D30FormulaTrace heelTrace = Trace("D30-H02-2-4-BASE-PRESSURE-HEEL", "formulas H.0.2-2 to H.0.2-4", "kPa", combinationId);
            D30FormulaTrace lengthTrace = Trace("D30-H02-4-BASE-COMPRESSION-LENGTH", "formula H.0.2-4 (3·a1)", "m", combinationId);
            D30FormulaTrace limitTrace = Trace("D30-H02-BASE-E0-LIMIT", "H.0.2 e0 ≤ B/6 (soil or masonry), ≤ B/4 (rock)", "m", combinationId);
            D30FormulaTrace bearingTrace = Trace("D30-H02-BEARING", "H.0.2(3) pmax ≤ approved allowable bearing pressure", "kPa", combinationId);
            // The validation order decides which single reason is reported: non-finite values
            // first, then Nd ≤ 0 (tension or zero), then B ≤ 0, then the combination id.
            double n = verticalForce.KiloNewtonsPerMetre, m = moment.KiloNewtonMetresPerMetre, b = baseWidth.Metres;
            string reason = null;
            if (!IsFinite(n) || !IsFinite(m) || !IsFinite(b)) reason = "Nd, Md and B must be finite.";
            else if (n <= 0d) reason = "Nd must be a compression greater than zero.";
            else if (b <= 0d) reason = "The base width B must be greater than zero.";
            else if (Missing(combinationId)) reason = "A non-empty combination id is required.";
            // On any failure all six outputs, including both checks, are CannotDetermine with the
            // same reason.
            if (reason != null)
                return new D30FoundationPressureResult(Cannot(eTrace, reason), Cannot(toeTrace, reason), Cannot(heelTrace, reason),
                    Cannot(lengthTrace, reason), CannotCheck(limitTrace, reason), CannotCheck(bearingTrace, reason));

            // e0 keeps its sign: a positive value moves the resultant towards the toe and raises
            // the toe pressure. The limits use |e0|.
            double e = m / n;
            double absE = Math.Abs(e);
            D30ScalarResult toe, heel, length;
            double? maxPressure = null;
            // Whole base compressed. Example: Nd 200, Md 20, B 3 gives e0 0.1 ≤ 0.5, toe 200/3·1.2
            // = 80 kPa, heel 200/3·0.8 ≈ 53.3 kPa and compression length B = 3.
            if (absE <= b / 6d)
            {
                toe = Value(toeTrace, n / b * (1d + 6d * e / b));
                heel = Value(heelTrace, n / b * (1d - 6d * e / b));
                length = Value(lengthTrace, b);
                maxPressure = Math.Max(toe.Value.Value, heel.Value.Value);
            }
            else if (absE < b / 2d)
            {
                // Partial contact: a1 is the distance from the resultant to the nearer edge.
                // Example: Nd 200, Md 140, B 3 gives e0 0.7, a1 0.8, pmax 400/2.4 ≈ 166.7 kPa at
                // the toe, 0 at the heel and a compressed length of 2.4 m.
                double a1 = b / 2d - absE;
                maxPressure = 2d * n / (3d * a1);
                // The pressure at the lifted edge is reported as zero rather than the negative
                // value of the linear formula; a negative e0 puts pmax at the heel.
                toe = Value(toeTrace, e > 0d ? maxPressure.Value : 0d);
                heel = Value(heelTrace, e > 0d ? 0d : maxPressure.Value);
                length = Value(lengthTrace, 3d * a1);
            }
            else
            {
                // At |e0| ≥ B/2 no pressure is computed and maxPressure stays null, which later
                // makes the bearing check CannotDetermine.
                const string outside = "The resultant lies outside the base (|e0| ≥ B/2).";
                toe = Cannot(toeTrace, outside);
                heel = Cannot(heelTrace, outside);
                length = Cannot(lengthTrace, outside);
            }

            D30CheckResult eccentricityCheck;
            // The eccentricity check is still made when the resultant lies outside the base, using
            // |e0|. With the example e0 0.7 and B 3 it fails on soil (limit 0.5) and passes on
            // rock (limit 0.75).
            if (foundationKind == D30FoundationKind.SoilOrMasonry || foundationKind == D30FoundationKind.Rock)
            {
                double limit = foundationKind == D30FoundationKind.Rock ? b / 4d : b / 6d;
                eccentricityCheck = Check(absE <= limit, absE, limit, limitTrace, "|e0| against the limit for a " + foundationKind + " foundation.");
            }
            else eccentricityCheck = CannotCheck(limitTrace, "The foundation kind is not given; the eccentricity limit cannot be chosen.");

            D30CheckResult bearingCheck;
            // The bearing check needs both a caller-supplied allowable pressure and a determined
            // pmax; no bearing capacity is derived here.
            if (!approvedBearingCapacity.HasValue)
                bearingCheck = CannotCheck(bearingTrace, "No project-approved allowable bearing pressure was given.");
            else if (!maxPressure.HasValue)
                bearingCheck = CannotCheck(bearingTrace, "The maximum base pressure cannot be determined.");
            else
            {
                double allowed = approvedBearingCapacity.Value.KiloPascals;
                // In the trapezoidal case pmax is the larger of the toe and heel pressures, so
                // with a negative e0 the heel value is compared.
                bearingCheck = !IsFinite(allowed) || allowed <= 0d
                    ? CannotCheck(bearingTrace, "The approved allowable bearing pressure must be finite and greater than zero.")
                    : Check(maxPressure.Value <= allowed, maxPressure.Value, allowed, bearingTrace, "pmax against the project-approved allowable bearing pressure.");
            }
            // e0 is returned even when the pressure values are CannotDetermine.
            return new D30FoundationPressureResult(Value(eTrace, e), toe, heel, length, eccentricityCheck, bearingCheck);
        }

        /// <summary>
        /// H.0.2-5: [1.1G + γQ1(Ey + Ex·tanα0) − γQ2·Ep·tanα0]·μ + (1.1G + γQ1·Ey)·tanα0 − γQ1·Ex + γQ2·Ep &gt; 0;
        /// H.0.2-6: Kc = {[N + (Ex − E'p)·tanα0]·μ + E'p} / (Ex − N·tanα0), E'p = 0.3Ep, Kc ≥ 1.3 (1.2 construction).
        /// </summary>
        public static D30SlidingResult CalculateSliding(D30SlidingInput input)
        {
            // The traces are created before validation with a possibly null id, which Trace
            // replaces with UNSPECIFIED.
            string id = input == null ? null : input.CombinationId;
            D30FormulaTrace marginTrace = Trace("D30-H02-5-SLIDE-LIMIT-STATE", "formula H.0.2-5", "kN/m", id);
            D30FormulaTrace marginCheckTrace = Trace("D30-H02-5-SLIDE-LIMIT-STATE-CHECK", "formula H.0.2-5 (> 0)", "kN/m", id);
            D30FormulaTrace factorTrace = Trace("D30-H02-6-SLIDE-KC", "formula H.0.2-6", "-", id);
            D30FormulaTrace factorCheckTrace = Trace("D30-H02-6-SLIDE-KC-LIMIT", "H.0.2 stability factors: Kc ≥ 1.3 (construction 1.2)", "-", id);
            // ValidateStability checks the id, the combination kind and that every force, the
            // angle and μ are finite. The two following checks then require μ > 0 and |α0| < 45°,
            // in that order.
            string reason = input == null ? "Sliding input is required." : ValidateStability(input.Combination, input.CombinationId,
                input.Gravity.KiloNewtonsPerMetre, input.VerticalResultant.KiloNewtonsPerMetre, input.ActiveHorizontal.KiloNewtonsPerMetre,
                input.ActiveVertical.KiloNewtonsPerMetre, input.PassiveHorizontal.KiloNewtonsPerMetre, input.BaseInclination.Degrees,
                input.BaseFrictionCoefficient.Value);
            if (reason == null && input.BaseFrictionCoefficient.Value <= 0d) reason = "The base friction coefficient μ must be greater than zero.";
            // Keeping α0 below 45° keeps |tan α0| below 1 and well away from the tangent's pole at
            // 90°.
            if (reason == null && Math.Abs(input.BaseInclination.Degrees) >= 45d) reason = "The base inclination must lie within ±45 degrees.";
            if (reason != null)
                return new D30SlidingResult(Cannot(marginTrace, reason), CannotCheck(marginCheckTrace, reason),
                    Cannot(factorTrace, reason), CannotCheck(factorCheckTrace, reason));

            double g = input.Gravity.KiloNewtonsPerMetre, n = input.VerticalResultant.KiloNewtonsPerMetre;
            double ex = input.ActiveHorizontal.KiloNewtonsPerMetre, ey = input.ActiveVertical.KiloNewtonsPerMetre;
            double ep = input.PassiveHorizontal.KiloNewtonsPerMetre, mu = input.BaseFrictionCoefficient.Value;
            // Degrees are converted to radians before Math.Tan; the same tan α0 feeds both the
            // limit-state margin and Kc.
            double tan = Math.Tan(input.BaseInclination.Degrees * Math.PI / 180d);

            D30ScalarResult margin;
            D30CheckResult marginCheck;
            // The margin needs partial factors, which PartialFactor only gives for I, II and III.
            // Kc below is still computed for construction.
            if (input.Combination == D30CombinationKind.Construction)
            {
                const string noFactors = "The D30 partial-factor table has no construction-stage column.";
                margin = Cannot(marginTrace, noFactors);
                marginCheck = CannotCheck(marginCheckTrace, noFactors);
            }
            else
            {
                double gammaQ1 = ActiveFactor(input.Combination), gammaQ2 = 0.3;
                // Example for II with G 280, Ey 20, Ex 100, Ep 20, μ 0.5 and α0 0: (308 + 28)·0.5
                // − 140 + 6 = 34 kN/m, which passes because it is above zero.
                double value = (1.1 * g + gammaQ1 * (ey + ex * tan) - gammaQ2 * ep * tan) * mu
                    + (1.1 * g + gammaQ1 * ey) * tan - gammaQ1 * ex + gammaQ2 * ep;
                margin = Value(marginTrace, value);
                // The check is strictly greater than the limit of 0, so a margin of exactly zero
                // fails.
                marginCheck = Check(value > 0d, value, 0d, marginCheckTrace, "γQ1=" + Format(gammaQ1) + ", γQ2=0.3.");
            }

            // Only 30 % of the passive resistance is counted in Kc, whatever the value basis.
            double reducedPassive = 0.3 * ep;
            double driving = ex - n * tan;
            D30ScalarResult factor;
            D30CheckResult factorCheck;
            // A driving force of zero or less would give an infinite or non-positive Kc, so the
            // factor is reported as CannotDetermine rather than as a pass or fail.
            if (driving <= 0d)
            {
                const string noDriving = "Ex − N·tanα0 ≤ 0: no sliding force acts along the base.";
                factor = Cannot(factorTrace, noDriving);
                factorCheck = CannotCheck(factorCheckTrace, noDriving);
            }
            else
            {
                // Example: N 300, Ex 100, Ep 20, μ 0.5 and α0 0 give E'p 6, driving 100 and Kc =
                // (150 + 6)/100 = 1.56, which meets 1.3.
                double kc = ((n + (ex - reducedPassive) * tan) * mu + reducedPassive) / driving;
                double limit = input.Combination == D30CombinationKind.Construction ? 1.2 : 1.3;
                factor = Value(factorTrace, kc);
                factorCheck = Check(kc >= limit, kc, limit, factorCheckTrace, "Kc against the " + input.Combination + " limit.");
            }
            return new D30SlidingResult(margin, marginCheck, factor, factorCheck);
        }

        /// <summary>
        /// H.0.2-7: 0.8G·ZG + γQ1(Ey·Zx − Ex·Zy) + γQ2·Ep·Zp &gt; 0; H.0.2-8: K0 = (G·ZG + Ey·Zx + E'p·Zp)/(Ex·Zy),
        /// E'p = 0.3Ep, K0 ≥ 1.5 (I, II), 1.3 (III), 1.2 (construction). Arms are measured from the toe.
        /// </summary>
        public static D30OverturningResult CalculateOverturning(D30OverturningInput input)
        {
            string id = input == null ? null : input.CombinationId;
            D30FormulaTrace marginTrace = Trace("D30-H02-7-OVERTURN-LIMIT-STATE", "formula H.0.2-7", "kN.m/m", id);
            D30FormulaTrace marginCheckTrace = Trace("D30-H02-7-OVERTURN-LIMIT-STATE-CHECK", "formula H.0.2-7 (> 0)", "kN.m/m", id);
            D30FormulaTrace factorTrace = Trace("D30-H02-8-OVERTURN-K0", "formula H.0.2-8", "-", id);
            D30FormulaTrace factorCheckTrace = Trace("D30-H02-8-OVERTURN-K0-LIMIT", "H.0.2 stability factors: K0 ≥ 1.5 (I, II), 1.3 (III), 1.2 (construction)", "-", id);
            // Arms are validated for finiteness only; zero or negative arms are accepted and flow
            // into the formulas as given.
            string reason = input == null ? "Overturning input is required." : ValidateStability(input.Combination, input.CombinationId,
                input.Gravity.KiloNewtonsPerMetre, input.ActiveHorizontal.KiloNewtonsPerMetre, input.ActiveVertical.KiloNewtonsPerMetre,
                input.PassiveHorizontal.KiloNewtonsPerMetre, input.GravityArm.Metres, input.ActiveVerticalArm.Metres,
                input.ActiveHorizontalArm.Metres, input.PassiveArm.Metres);
            if (reason != null)
                return new D30OverturningResult(Cannot(marginTrace, reason), CannotCheck(marginCheckTrace, reason),
                    Cannot(factorTrace, reason), CannotCheck(factorCheckTrace, reason));

            double g = input.Gravity.KiloNewtonsPerMetre, ex = input.ActiveHorizontal.KiloNewtonsPerMetre;
            double ey = input.ActiveVertical.KiloNewtonsPerMetre, ep = input.PassiveHorizontal.KiloNewtonsPerMetre;
            double zg = input.GravityArm.Metres, zx = input.ActiveVerticalArm.Metres, zy = input.ActiveHorizontalArm.Metres, zp = input.PassiveArm.Metres;

            D30ScalarResult margin;
            D30CheckResult marginCheck;
            // As for sliding, construction has no partial factors for the margin but still gets K0
            // against the 1.2 limit.
            if (input.Combination == D30CombinationKind.Construction)
            {
                const string noFactors = "The D30 partial-factor table has no construction-stage column.";
                margin = Cannot(marginTrace, noFactors);
                marginCheck = CannotCheck(marginCheckTrace, noFactors);
            }
            else
            {
                double gammaQ1 = ActiveFactor(input.Combination), gammaQ2 = 0.3;
                double value = 0.8 * g * zg + gammaQ1 * (ey * zx - ex * zy) + gammaQ2 * ep * zp;
                margin = Value(marginTrace, value);
                marginCheck = Check(value > 0d, value, 0d, marginCheckTrace, "γQ1=" + Format(gammaQ1) + ", γQ2=0.3.");
            }

            // Ex·Zy ≤ 0 (no active thrust or a non-positive arm) leaves K0 undefined, so both
            // factor outputs are CannotDetermine.
            double overturning = ex * zy;
            D30ScalarResult factor;
            D30CheckResult factorCheck;
            if (overturning <= 0d)
            {
                const string noMoment = "Ex·Zy ≤ 0: no overturning moment about the toe.";
                factor = Cannot(factorTrace, noMoment);
                factorCheck = CannotCheck(factorCheckTrace, noMoment);
            }
            else
            {
                // The stabilising moments use unfactored G and Ey with 30 % of Ep. With the
                // example values K0 = (336 + 40)/150 ≈ 2.51.
                double k0 = (g * zg + ey * zx + 0.3 * ep * zp) / overturning;
                double limit = input.Combination == D30CombinationKind.Construction ? 1.2 : input.Combination == D30CombinationKind.III ? 1.3 : 1.5;
                factor = Value(factorTrace, k0);
                factorCheck = Check(k0 >= limit, k0, limit, factorCheckTrace, "K0 against the " + input.Combination + " limit.");
            }
            return new D30OverturningResult(margin, marginCheck, factor, factorCheck);
        }

        /// <summary>H.0.3-1: the wall-section axial force N0 = Σ γi·Ni with the unfavourable partial factors.</summary>
        public static D30SectionEffectCombinationResult CombineGravitySectionForceEffects(List<D30SectionForceEffect> effects, D30CombinationKind combination, string combinationId)
        {
            // The typed force effects are copied into the shared SectionEffect shape so that
            // forces and moments go through the same CombineSection checks and sum.
            D30FormulaTrace trace = Trace("D30-H03-1-N0", "formula H.0.3-1, unfavourable partial factors of H.0.1", "kN/m", combinationId);
            List<SectionEffect> values = new List<SectionEffect>();
            // A null entry is kept as null so that CombineSection reports it under the unique-id
            // rule. A null list is passed on as null, which gives the same reason as an empty one.
            if (effects != null)
                foreach (D30SectionForceEffect effect in effects)
                    values.Add(effect == null ? null : new SectionEffect(effect.Id, effect.Kind, effect.EffectCategory, effect.ValueBasis, effect.Direction,
                        effect.StandardEffect.KiloNewtonsPerMetre, effect.SourceClause, effect.SourceId, effect.SourceCombinationId));
            return CombineSection(effects == null ? null : values, combination, combinationId, trace);
        }

        /// <summary>H.0.3-1: the wall-section moment M0 = Σ γi·Mi with the unfavourable partial factors.</summary>
        public static D30SectionEffectCombinationResult CombineGravitySectionMomentEffects(List<D30SectionMomentEffect> effects, D30CombinationKind combination, string combinationId)
        {
            // This follows the same path as the force combination but reads the moment in kN.m/m.
            D30FormulaTrace trace = Trace("D30-H03-1-M0", "formula H.0.3-1, unfavourable partial factors of H.0.1", "kN.m/m", combinationId);
            List<SectionEffect> values = new List<SectionEffect>();
            if (effects != null)
                foreach (D30SectionMomentEffect effect in effects)
                    values.Add(effect == null ? null : new SectionEffect(effect.Id, effect.Kind, effect.EffectCategory, effect.ValueBasis, effect.Direction,
                        effect.StandardEffect.KiloNewtonMetresPerMetre, effect.SourceClause, effect.SourceId, effect.SourceCombinationId));
            return CombineSection(effects == null ? null : values, combination, combinationId, trace);
        }

        /// <summary>
        /// H.0.3: e0 = |M0|/N0; αk = [1 − 256(e0/B)^8]/[1 + 12(e0/B)²]; βs = 2H/B; ψk = 1/{1 + αs·βs(βs − 3)[1 + 16(e0/B)²]}
        /// (βs taken as 3 below 3); ψZl from the longitudinal bending table by βs; e0 ≤ 0.25B (I, II), 0.3B (III), 0.33B (construction).
        /// </summary>
        public static D30GravitySectionResult CalculateGravitySectionFactors(D30GravitySectionInput input)
        {
            string id = input == null ? null : input.CombinationId;
            D30FormulaTrace eTrace = Trace("D30-H03-E0", "H.0.3 (e0 = M0/N0)", "m", id);
            D30FormulaTrace alphaTrace = Trace("D30-H03-5-ALPHAK", "formula H.0.3-5", "-", id);
            D30FormulaTrace betaTrace = Trace("D30-H03-BETAS", "H.0.3 (βs = 2H/B)", "-", id);
            D30FormulaTrace psiZlTrace = Trace("D30-H03-3-PSIZL", "table H.0.3-3 (longitudinal bending coefficient by βs)", "-", id);
            D30FormulaTrace psiKTrace = Trace("D30-H03-6-PSIK", "formula H.0.3-6, αs of table H.0.3-4", "-", id);
            D30FormulaTrace checkTrace = Trace("D30-H03-E0-LIMIT", "H.0.3 section eccentricity: 0.25B (I, II), 0.3B (III), 0.33B (construction)", "m", id);
            // The checks run in a fixed order and stop at the first failure; all six outputs then
            // share that reason. αs may be zero, which makes ψk exactly 1.
            string reason = null;
            if (input == null) reason = "Section input is required.";
            else if (Missing(input.CombinationId)) reason = "A non-empty combination id is required.";
            else if (!KnownCombination(input.Combination)) reason = "Unknown D30 combination.";
            else if (!IsFinite(input.SectionWidth.Metres) || input.SectionWidth.Metres <= 0d) reason = "The section width B must be finite and greater than zero.";
            else if (!IsFinite(input.WallHeight.Metres) || input.WallHeight.Metres <= 0d) reason = "The wall height H must be finite and greater than zero.";
            else if (!IsFinite(input.AxialForce.KiloNewtonsPerMetre) || input.AxialForce.KiloNewtonsPerMetre <= 0d) reason = "N0 must be a finite compression greater than zero.";
            else if (!IsFinite(input.CentroidMoment.KiloNewtonMetresPerMetre)) reason = "M0 must be finite.";
            else if (!IsFinite(input.MaterialAs.Value) || input.MaterialAs.Value < 0d) reason = "αs must be finite and not negative.";
            if (reason != null)
                return new D30GravitySectionResult(Cannot(eTrace, reason), Cannot(alphaTrace, reason), Cannot(betaTrace, reason),
                    Cannot(psiZlTrace, reason), Cannot(psiKTrace, reason), CannotCheck(checkTrace, reason));

            double b = input.SectionWidth.Metres;
            // e0 uses |M0|, so the sign of the moment does not matter here, unlike the base
            // eccentricity.
            double e0 = Math.Abs(input.CentroidMoment.KiloNewtonMetresPerMetre) / input.AxialForce.KiloNewtonsPerMetre;
            double ratio = e0 / b;
            double betaS = 2d * input.WallHeight.Metres / b;
            // αk falls to zero at e0/B = 0.5, where 256·0.5^8 = 1, and turns negative beyond that;
            // the result below reports both as CannotDetermine. Example: M0 30, N0 200 and B 1
            // give e0 0.15 and αk = 0.99993/1.27 ≈ 0.787.
            double alphaK = (1d - 256d * Math.Pow(ratio, 8)) / (1d + 12d * ratio * ratio);
            // A βs below 3 is raised to 3, which zeroes the βs − 3 term and makes ψk 1. The
            // unclamped βs is still what is reported and looked up in the table.
            double beta = Math.Max(betaS, 3d);
            // Example continued with H 4 (βs 8) and αs 0.002: 0.002·8·5·1.36 = 0.1088, so ψk ≈
            // 0.902.
            double psiK = 1d / (1d + input.MaterialAs.Value * beta * (beta - 3d) * (1d + 16d * ratio * ratio));
            double limit = (input.Combination == D30CombinationKind.Construction ? 0.33 : input.Combination == D30CombinationKind.III ? 0.3 : 0.25) * b;
            // NaN from the lookup signals that βs exceeds 30; the example βs 8 gives 0.96.
            double psiZl = LongitudinalBendingCoefficient(betaS);
            return new D30GravitySectionResult(
                Value(eTrace, e0),
                alphaK > 0d ? Value(alphaTrace, alphaK) : Cannot(alphaTrace, "e0 ≥ B/2: the resultant lies outside the section."),
                Value(betaTrace, betaS),
                IsFinite(psiZl) ? Value(psiZlTrace, psiZl) : Cannot(psiZlTrace, "βs lies beyond the table (βs > 30)."),
                Value(psiKTrace, psiK),
                Check(e0 <= limit, e0, limit, checkTrace, "e0 against the " + input.Combination + " section limit."));
        }

        // Longitudinal bending coefficient of plain-concrete members by slenderness l0/B (here βs = 2H/B),
        // linear between the tabulated points; NaN beyond the table.
        private static readonly double[] Slenderness = { 4, 6, 8, 10, 12, 14, 16, 18, 20, 22, 24, 26, 28, 30 };
        /// <summary>
        /// This array is paired index by index with Slenderness. Both arrays must keep the same
        /// length and an ascending slenderness for the lookup to interpolate correctly.
        /// </summary>
        private static readonly double[] BendingCoefficient = { 1.00, 0.98, 0.96, 0.91, 0.86, 0.82, 0.77, 0.72, 0.68, 0.63, 0.59, 0.55, 0.51, 0.47 };

        /// <summary>
        /// Values at or below 4 take the first coefficient; otherwise the first tabulated point not
        /// below βs closes the interval. Example: βs 9 lies between 8 and 10, giving 0.96 −
        /// 0.05·1/2 = 0.935.
        /// </summary>
        private static double LongitudinalBendingCoefficient(double betaS)
        {
            if (betaS <= Slenderness[0]) return BendingCoefficient[0];
            for (int i = 1; i < Slenderness.Length; i++)
                if (betaS <= Slenderness[i])
                    return BendingCoefficient[i - 1] + (BendingCoefficient[i] - BendingCoefficient[i - 1]) * (betaS - Slenderness[i - 1]) / (Slenderness[i] - Slenderness[i - 1]);
            // This is reached for βs above 30.
            return double.NaN;
        }

        /// <summary>
        /// A unit-free carrier of one section effect that lets force and moment effects share
        /// CombineSection; Value is in kN/m or kN.m/m depending on the caller.
        /// </summary>
        private sealed class SectionEffect
        {
            internal SectionEffect(string id, D30EffectKind kind, D30ActionKind category, D30ValueBasis basis, D30EffectDirection direction,
                double value, string sourceClause, string sourceId, string sourceCombinationId)
            {
                Id = id; Kind = kind; Category = category; Basis = basis; Direction = direction; Value = value;
                SourceClause = sourceClause; SourceId = sourceId; SourceCombinationId = sourceCombinationId;
            }
            internal string Id, SourceClause, SourceId, SourceCombinationId;
            internal D30EffectKind Kind;
            internal D30ActionKind Category;
            internal D30ValueBasis Basis;
            internal D30EffectDirection Direction;
            internal double Value;
        }

        private static D30SectionEffectCombinationResult CombineSection(IList<SectionEffect> effects, D30CombinationKind combination, string combinationId, D30FormulaTrace trace)
        {
            string reason = null;
            // The up-front checks reject a null or empty list, a missing id, an unknown
            // combination, and construction, which has no partial-factor column.
            if (effects == null || effects.Count == 0) reason = "At least one effect is required.";
            else if (Missing(combinationId)) reason = "A non-empty combination id is required.";
            else if (!KnownCombination(combination)) reason = "Unknown D30 combination.";
            else if (combination == D30CombinationKind.Construction) reason = "The D30 partial-factor table has no construction-stage column.";
            // Ids are compared ordinally, so ids that differ only in case count as distinct.
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            D30ValueBasis basis = D30ValueBasis.Unknown;
            // The loop stops at the first failing effect. basis remembers the previous effect's
            // value basis, so a mix of standard and design values is caught at the first switch.
            for (int i = 0; reason == null && i < effects.Count; i++)
            {
                SectionEffect effect = effects[i];
                // Only effects marked unfavourable are accepted, and the effect kind must have a
                // partial factor. The source combination id must equal the requested one exactly.
                if (effect == null || Missing(effect.Id) || !ids.Add(effect.Id)) reason = "Every effect needs a unique id.";
                else if (effect.Category != D30ActionKind.Permanent && effect.Category != D30ActionKind.Variable) reason = "Effect " + effect.Id + " has no permanent/variable category.";
                else if (effect.Basis != D30ValueBasis.Standard && effect.Basis != D30ValueBasis.Design) reason = "Effect " + effect.Id + " has no Standard/Design value basis.";
                else if (basis != D30ValueBasis.Unknown && basis != effect.Basis) reason = "Standard and design values cannot be mixed.";
                else if (effect.Direction != D30EffectDirection.Unfavorable) reason = "Effect " + effect.Id + " has no favourable/unfavourable direction.";
                else if (double.IsNaN(PartialFactor(effect.Kind, combination))) reason = "Effect " + effect.Id + " has no row in the D30 partial-factor table.";
                else if (!IsFinite(effect.Value)) reason = "Effect " + effect.Id + " is not finite.";
                else if (Missing(effect.SourceClause) || Missing(effect.SourceId) || !string.Equals(effect.SourceCombinationId, combinationId, StringComparison.Ordinal))
                    reason = "Effect " + effect.Id + " lacks its clause, source or combination.";
                // The basis is recorded even when this effect failed; the loop ends there anyway
                // because reason is set.
                if (effect != null) basis = effect.Basis;
            }
            // A failure yields no partial total and an empty applied list.
            if (reason != null) return new D30SectionEffectCombinationResult(Cannot(trace, reason), new D30AppliedSectionEffect[0]);
            double total = 0d;
            List<D30AppliedSectionEffect> applied = new List<D30AppliedSectionEffect>();
            foreach (SectionEffect effect in effects)
            {
                // Design values are taken as given with factor 1; standard values get the table
                // factor. Example for II: a vertical permanent 100 kN/m and an active earth
                // pressure 50 kN/m give 120 + 70 = 190 kN/m.
                double factor = effect.Basis == D30ValueBasis.Design ? 1d : PartialFactor(effect.Kind, combination);
                total += factor * effect.Value;
                applied.Add(new D30AppliedSectionEffect(effect.Id, factor, factor * effect.Value));
            }
            return new D30SectionEffectCombinationResult(Value(trace, total), applied);
        }

        // The unfavourable column of the D30 partial-factor table, combinations I/II and III.
        private static double PartialFactor(D30EffectKind kind, D30CombinationKind combination)
        {
            // Combinations I, II and construction all read the I/II column here. Construction is
            // rejected before this runs for section effects, and the stability methods never call
            // it for construction.
            bool three = combination == D30CombinationKind.III;
            switch (kind)
            {
                case D30EffectKind.VerticalPermanent: return 1.2;
                case D30EffectKind.ActiveEarthPressure: return three ? 1.3 : 1.4;
                case D30EffectKind.PassiveEarthPressure: return 0.5;
                case D30EffectKind.Buoyancy: return three ? 1.05 : 1.1;
                case D30EffectKind.StaticWaterPressure: return 1.05;
                case D30EffectKind.HydrodynamicPressure: return three ? 1.1 : 1.2;
                // NaN marks a kind with no table row; CombineSection turns it into a
                // CannotDetermine reason.
                default: return double.NaN;
            }
        }

        private static double ActiveFactor(D30CombinationKind combination)
        {
            return PartialFactor(D30EffectKind.ActiveEarthPressure, combination);
        }

        /// <summary>
        /// Returns the first failure reason, or null when every effect is usable. The kind only has
        /// to be other than Unknown, since only passive earth pressure changes the foundation
        /// factor.
        /// </summary>
        private static string ValidateEffects(IList<D30FoundationEffect> effects, string combinationId)
        {
            if (effects == null || effects.Count == 0) return "At least one effect is required.";
            if (Missing(combinationId)) return "A non-empty combination id is required.";
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            D30ValueBasis basis = D30ValueBasis.Unknown;
            foreach (D30FoundationEffect effect in effects)
            {
                if (effect == null || Missing(effect.Id) || !ids.Add(effect.Id)) return "Every effect needs a unique id.";
                if (effect.Kind == D30EffectKind.Unknown) return "Effect " + effect.Id + " has no effect kind.";
                if (effect.EffectCategory != D30ActionKind.Permanent && effect.EffectCategory != D30ActionKind.Variable) return "Effect " + effect.Id + " has no permanent/variable category.";
                if (effect.ValueBasis != D30ValueBasis.Standard && effect.ValueBasis != D30ValueBasis.Design) return "Effect " + effect.Id + " has no Standard/Design value basis.";
                if (basis != D30ValueBasis.Unknown && basis != effect.ValueBasis) return "Standard and design values cannot be mixed.";
                // The basis is stored after the mixing check, so the first effect sets it and each
                // later one must match.
                basis = effect.ValueBasis;
                if (!IsFinite(effect.VerticalForce.KiloNewtonsPerMetre) || !IsFinite(effect.MomentAboutBaseCentroid.KiloNewtonMetresPerMetre)) return "Effect " + effect.Id + " is not finite.";
                if (Missing(effect.SourceClause) || Missing(effect.SourceId) || !string.Equals(effect.SourceCombinationId, combinationId, StringComparison.Ordinal))
                    return "Effect " + effect.Id + " lacks its clause, source or combination.";
            }
            return null;
        }

        /// <summary>
        /// The params array lets sliding and overturning pass their different sets of forces, arms
        /// and angles through one finiteness check.
        /// </summary>
        private static string ValidateStability(D30CombinationKind combination, string combinationId, params double[] values)
        {
            if (Missing(combinationId)) return "A non-empty combination id is required.";
            if (!KnownCombination(combination)) return "Unknown D30 combination.";
            foreach (double value in values) if (!IsFinite(value)) return "All forces, arms and angles must be finite.";
            return null;
        }

        private static bool KnownCombination(D30CombinationKind value)
        {
            // Any other enum value, such as one cast from an integer, is treated as unknown.
            return value == D30CombinationKind.I || value == D30CombinationKind.II || value == D30CombinationKind.III || value == D30CombinationKind.Construction;
        }

        private static D30FormulaTrace Trace(string formulaId, string clause, string unit, string combinationId)
        {
            return new D30FormulaTrace(formulaId, clause, unit, Source, Missing(combinationId) ? Unspecified : combinationId);
        }

        private static D30ScalarResult Value(D30FormulaTrace trace, double value)
        {
            // Non-finite results become CannotDetermine with a generic reason, so callers never
            // see NaN or infinity as a determined value.
            return IsFinite(value) ? new D30ScalarResult(D30ResultStatus.Determined, value, trace, string.Empty) : Cannot(trace, "The value is not finite.");
        }

        private static D30ScalarResult Cannot(D30FormulaTrace trace, string reason)
        {
            return new D30ScalarResult(D30ResultStatus.CannotDetermine, null, trace, reason);
        }

        private static D30CheckResult Check(bool pass, double actual, double limit, D30FormulaTrace trace, string reason)
        {
            // actual and limit are kept on both pass and fail, so a report can show how far the
            // value lies from the limit.
            return new D30CheckResult(pass ? D30ResultStatus.Pass : D30ResultStatus.Fail, actual, limit, trace, reason);
        }

        private static D30CheckResult CannotCheck(D30FormulaTrace trace, string reason)
        {
            return new D30CheckResult(D30ResultStatus.CannotDetermine, null, null, trace, reason);
        }

        private static bool Missing(string value)
        {
            // Whitespace-only strings count as missing.
            return value == null || value.Trim().Length == 0;
        }

        private static string Format(double value)
        {
            // Uses up to two decimals in the invariant culture, so γQ1 prints as 1.4 or 1.3
            // regardless of locale.
            return value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
