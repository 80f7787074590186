/*
 * Validates a unit-width gravity-wall section request with its paired axial-force (N) and moment
 * (M) action effects, sums each set through HighwayGravityWallD30Core, and derives eccentricity
 * and section factors from the combined N0 and M0. Calculate runs Validate first. It then copies
 * each accepted force and its same-ActionId moment into D30 effect records, combines both lists,
 * and calls CalculateGravitySectionFactors. Any failure returns through Cannot, which sets every
 * value and check to CannotDetermine with one shared reason. On success, each value and check
 * carries a trace built by Trace, whose source list comes from Sources plus one appended standard
 * entry, and the five checks outside the covered scope are still returned as CannotDetermine.
 */
using System;
using System.Collections.Generic;
using CadRoadReferenceCenterline.Domain;

namespace CadRoadReferenceCenterline.RetainingWall
{
    /// <summary>
    /// Combines only complete, paired D30 H.0.3(1) N/M actions with a representative
    /// unit-width gravity section. It does not expose or implement Ra, shear, rebar,
    /// longitudinal-stability, overall or formal design results.
    /// </summary>
    public static class ApprovedGravityWallSectionCalculator
    {
        /// <summary>
        /// Source id of the standard entry that Trace appends to the source list of every trace it
        /// builds.
        /// </summary>
        private const string StandardSourceId = "JTG-D30-2015-H.0.3";

        /// <summary>
        /// Returns a Determined result only when validation, both aggregations and the
        /// section-factor calculation all succeed; every other path returns the Cannot result with
        /// a reason, so callers must check Status before reading values.
        /// </summary>
        public static ApprovedGravitySectionResult Calculate(ApprovedGravitySectionRequest request)
        {
            string reason;
            Dictionary<string, ApprovedGravitySectionForceEffect> forceById;
            Dictionary<string, ApprovedGravitySectionMomentEffect> momentById;
            D30ValueBasis basis;
            // On failure the reason text from Validate is passed unchanged into the returned
            // result.
            if (!Validate(request, out reason, out forceById, out momentById, out basis))
            {
                return Cannot(request, reason);
            }

            List<D30SectionForceEffect> forces = new List<D30SectionForceEffect>();
            List<D30SectionMomentEffect> moments = new List<D30SectionMomentEffect>();
            // Forces and moments are appended in ForceEffects order, so both lists stay aligned by
            // ActionId; the moment lookup cannot miss, because Validate required identical
            // ActionId sets.
            foreach (ApprovedGravitySectionForceEffect force in request.ForceEffects)
            {
                ApprovedGravitySectionMomentEffect moment = momentById[force.ActionId];
                forces.Add(new D30SectionForceEffect(
                    force.ActionId, force.EffectKind, force.EffectCategory, force.ValueBasis,
                    force.Direction, force.Value, force.SourceClause, force.SourceId, force.SourceCombinationId));
                moments.Add(new D30SectionMomentEffect(
                    moment.ActionId, moment.EffectKind, moment.EffectCategory, moment.ValueBasis,
                    moment.Direction, moment.Value, moment.SourceClause, moment.SourceId, moment.SourceCombinationId));
            }

            // Both aggregations receive the same combination kind and id, so N0 and M0 come from
            // one load case.
            D30SectionEffectCombinationResult forceCombination = HighwayGravityWallD30Core
                .CombineGravitySectionForceEffects(forces, request.Combination, request.CombinationId);
            D30SectionEffectCombinationResult momentCombination = HighwayGravityWallD30Core
                .CombineGravitySectionMomentEffects(moments, request.Combination, request.CombinationId);
            // Besides a Determined status, the applied-effect counts must equal the input counts,
            // so a combination that dropped an action is rejected instead of yielding a partial N0
            // or M0.
            if (forceCombination.CombinedEffect.Status != D30ResultStatus.Determined ||
                momentCombination.CombinedEffect.Status != D30ResultStatus.Determined ||
                forceCombination.AppliedEffects.Count != request.ForceEffects.Count ||
                momentCombination.AppliedEffects.Count != request.MomentEffects.Count)
            {
                // Both reasons are appended so the caller can see which aggregation failed, or
                // whether both did.
                return Cannot(request, "D30 effect aggregation rejected the provenance-complete paired action set. "
                    + forceCombination.CombinedEffect.Reason + " " + momentCombination.CombinedEffect.Reason);
            }

            double n0 = forceCombination.CombinedEffect.Value.Value;
            double m0 = momentCombination.CombinedEffect.Value.Value;
            // N0 must be strictly positive (compression), so a zero or tensile net force is
            // rejected before it reaches the section-factor calculation; M0 may have either sign
            // as long as it is finite.
            if (!IsFinite(n0) || n0 <= 0 || !IsFinite(m0))
            {
                return Cannot(request, "The combined axial force N0 must be finite compression greater than zero; M0 must be finite.");
            }

            // When MaterialAs is absent the factor call receives 0, and the PsiK from that call is
            // neither checked below nor reported in the result.
            double materialAs = request.MaterialAs == null ? 0d : request.MaterialAs.Value.Value;
            D30GravitySectionResult section = HighwayGravityWallD30Core.CalculateGravitySectionFactors(
                new D30GravitySectionInput { Combination = request.Combination, CombinationId = request.CombinationId,
                    SectionWidth = request.Section.SectionWidth, WallHeight = request.Section.D30WallHeight,
                    CentroidMoment = new D30Moment(m0), AxialForce = new D30Force(n0), MaterialAs = new D30Ratio(materialAs) });
            // Eccentricity, AlphaK, BetaS and PsiZl must be Determined in every case; PsiK's
            // status matters only when MaterialAs was supplied.
            if (section.Eccentricity.Status != D30ResultStatus.Determined ||
                section.AlphaK.Status != D30ResultStatus.Determined || section.BetaS.Status != D30ResultStatus.Determined ||
                section.PsiZl.Status != D30ResultStatus.Determined ||
                (request.MaterialAs != null && section.PsiK.Status != D30ResultStatus.Determined))
            {
                return Cannot(request, "D30 H.0.3 section factors are outside the closed finite domain.");
            }

            // Passing true adds one SectionAction source per force effect; the Cannot path leaves
            // these out.
            List<ApprovedGravitySectionSource> sources = Sources(request, true);
            List<ApprovedGravitySectionAppliedEffect> applied = PairApplied(
                request, forceCombination.AppliedEffects, momentCombination.AppliedEffects);
            double e = section.Eccentricity.Value.Value;
            // Ratio of eccentricity to section width B; for example, e = 0.3 m and B = 1.5 m give
            // 0.2.
            double ratio = e / request.Section.SectionWidth.Metres;
            // This one text is the result's overall reason and also the reason on each of the five
            // checks that stay CannotDetermine.
            const string notDetermined = "Ra/current material bridge, shear trigger and formula, reinforcement, out-of-plane longitudinal stability and overall compliance are not closed.";
            // Values are passed in this order: N0, M0, e, e/B, AlphaK, BetaS, PsiK, PsiZl, then
            // the eccentricity check, the five undetermined checks and the paired applied effects.
            return new ApprovedGravitySectionResult(
                D30ResultStatus.Determined, notDetermined, request.Section,
                Value(n0, "kN/m", "D30-H03-1-N0", "formula H.0.3-1", request, sources),
                Value(m0, "kN.m/m", "D30-H03-1-M0", "formula H.0.3-1", request, sources),
                Value(e, "m", section.Eccentricity.Trace.FormulaId, section.Eccentricity.Trace.Clause, request, sources),
                Value(ratio, "-", "D30-H03-5-EOVERB", "formula H.0.3-5", request, sources),
                Value(section.AlphaK.Value.Value, "-", section.AlphaK.Trace.FormulaId, section.AlphaK.Trace.Clause, request, sources),
                Value(section.BetaS.Value.Value, "-", section.BetaS.Trace.FormulaId, section.BetaS.Trace.Clause, request, sources),
                request.MaterialAs == null
                    ? CannotValue("-", "D30-H03-6", "formula H.0.3-6 and table H.0.3-4", request, sources, "Material as evidence is missing; PsiK has no substitute value.")
                    : Value(section.PsiK.Value.Value, "-", section.PsiK.Trace.FormulaId, section.PsiK.Trace.Clause, request, sources),
                Value(section.PsiZl.Value.Value, "-", section.PsiZl.Trace.FormulaId, section.PsiZl.Trace.Clause, request, sources),
                Check(section.EccentricityCheck, request, sources),
                CannotCheck("D30-H03-2-3", "formulas H.0.3-2/H.0.3-3", request, sources, notDetermined),
                CannotCheck("D30-H03-SHEAR", "H.0.3(3)", request, sources, notDetermined),
                CannotCheck("D30-H03-REINFORCEMENT", "table H.0.3-6", request, sources, notDetermined),
                CannotCheck("D30-H03-LONGITUDINAL", "table H.0.3-3", request, sources, notDetermined),
                CannotCheck("D30-H03-OVERALL", "partial scope only", request, sources, notDetermined),
                applied);
        }

        /// <summary>
        /// Checks run in a fixed order and stop at the first failure: request, section, combination
        /// kind and id, non-empty N and M lists, each force and then each moment, ActionId pairing
        /// and provenance, value basis, action categories against the combination, and material
        /// evidence. The out dictionaries and basis are assigned first, so every exit leaves them
        /// defined.
        /// </summary>
        private static bool Validate(ApprovedGravitySectionRequest request, out string reason,
            out Dictionary<string, ApprovedGravitySectionForceEffect> forceById,
            out Dictionary<string, ApprovedGravitySectionMomentEffect> momentById,
            out D30ValueBasis basis)
        {
            forceById = new Dictionary<string, ApprovedGravitySectionForceEffect>(StringComparer.Ordinal);
            momentById = new Dictionary<string, ApprovedGravitySectionMomentEffect>(StringComparer.Ordinal);
            basis = D30ValueBasis.Unknown;
            if (request == null) { reason = "A section request is required."; return false; }
            if (!ValidSection(request.Section, out reason)) { return false; }
            if (request.Combination != D30CombinationKind.I && request.Combination != D30CombinationKind.II)
            { reason = "Only D30 combinations I and II are closed for W5a-1."; return false; }
            if (Missing(request.CombinationId)) { reason = "A combination id is required."; return false; }
            if (request.ForceEffects.Count == 0 || request.MomentEffects.Count == 0)
            { reason = "Paired N/M action effects are required."; return false; }
            // Each ActionId may occur only once per list; the ordinal dictionaries treat ids that
            // differ only in case as distinct.
            for (int i = 0; i < request.ForceEffects.Count; i++)
            {
                ApprovedGravitySectionForceEffect effect = request.ForceEffects[i];
                if (!ValidForce(effect, request.CombinationId, out reason)) { return false; }
                if (forceById.ContainsKey(effect.ActionId)) { reason = "Duplicate force ActionId is not allowed."; return false; }
                forceById.Add(effect.ActionId, effect);
            }
            for (int i = 0; i < request.MomentEffects.Count; i++)
            {
                ApprovedGravitySectionMomentEffect effect = request.MomentEffects[i];
                if (!ValidMoment(effect, request.CombinationId, out reason)) { return false; }
                if (momentById.ContainsKey(effect.ActionId)) { reason = "Duplicate moment ActionId is not allowed."; return false; }
                momentById.Add(effect.ActionId, effect);
            }
            // Equal counts, together with every force id being found among the moments below, make
            // the two id sets identical; for example, forces {A, B} and moments {A, C} pass this
            // count check but fail the lookup.
            if (forceById.Count != momentById.Count) { reason = "N/M ActionId sets must be identical."; return false; }
            bool hasPermanent = false;
            bool hasVariable = false;
            foreach (KeyValuePair<string, ApprovedGravitySectionForceEffect> pair in forceById)
            {
                ApprovedGravitySectionMomentEffect moment;
                if (!momentById.TryGetValue(pair.Key, out moment)) { reason = "N/M ActionId sets must be identical."; return false; }
                ApprovedGravitySectionForceEffect force = pair.Value;
                if (!SameEvidence(force, moment)) { reason = "Paired N/M effects must have identical kind/category/basis/clause/source/combination/truncation provenance."; return false; }
                // The first pair fixes the basis, and any later pair with the other basis fails,
                // so N0 and M0 are never sums of mixed Standard and Design values.
                if (basis != D30ValueBasis.Unknown && basis != force.ValueBasis) { reason = "Standard and Design values cannot be mixed."; return false; }
                basis = force.ValueBasis;
                // Categories are read from the forces only, because SameEvidence has already
                // required each moment to carry the same category.
                hasPermanent |= force.EffectCategory == D30ActionKind.Permanent;
                hasVariable |= force.EffectCategory == D30ActionKind.Variable;
            }
            if (!hasPermanent) { reason = "At least one permanent action is required."; return false; }
            if (request.Combination == D30CombinationKind.I && hasVariable) { reason = "Combination I accepts the closed permanent action set only."; return false; }
            if (request.Combination == D30CombinationKind.II && !hasVariable) { reason = "Combination II requires a provenance-complete variable action."; return false; }
            if (!ValidMaterialAs(request.MaterialAs, out reason)) { return false; }
            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// Requires every identity, location, policy, axis and dimension field together with its
        /// source, finite origin and centroid coordinates, and a positive finite width B and D30
        /// height.
        /// </summary>
        private static bool ValidSection(ApprovedGravityWallSectionSnapshot section, out string reason)
        {
            if (section == null) { reason = "An externally approved section snapshot is required."; return false; }
            if (section.WallType != RetainingWallType.Gravity) { reason = "W5a-1 accepts Gravity sections only."; return false; }
            if (Missing(section.SectionId) || Missing(section.ReadableLocation)
                || !ValidSource(section.LocationAndCoordinateSource) || !ValidSource(section.SectionPolicySource)
                || section.LocalAxes == null || !ValidSource(section.LocalAxes.Source)
                || Missing(section.LocalAxes.PositiveAxialDirection) || Missing(section.LocalAxes.PositiveMomentConvention)
                || !ValidSource(section.SectionWidthSource) || !ValidSource(section.D30WallHeightSource) || !ValidSource(section.CentroidSource)
                || !IsFinite(section.LocalAxes.OriginXMetres) || !IsFinite(section.LocalAxes.OriginYMetres)
                || !IsFinite(section.SectionWidth.Metres) || section.SectionWidth.Metres <= 0
                || !IsFinite(section.D30WallHeight.Metres) || section.D30WallHeight.Metres <= 0
                || !IsFinite(section.CentroidXMetres) || !IsFinite(section.CentroidYMetres))
            { reason = "Section identity, location, policy, axes, B, D30 H, centroid and their sources must be complete and finite."; return false; }
            // The area and its source must be both null or both set; for example, an area of 2.4
            // with no AreaSource is rejected, and so is an AreaSource without an area. When set,
            // the area must be positive and finite.
            if ((section.AreaSquareMetresPerMetre != null) != (section.AreaSource != null)
                || (section.AreaSquareMetresPerMetre != null && (!IsFinite(section.AreaSquareMetresPerMetre.Value)
                    || section.AreaSquareMetresPerMetre.Value <= 0 || !ValidSource(section.AreaSource))))
            { reason = "Optional section area A and its source must be supplied together and positive finite."; return false; }
            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// Besides a finite value and complete provenance, the effect's SourceCombinationId must
        /// equal the request's id exactly (ordinal, case-sensitive), so an effect from another
        /// combination is refused.
        /// </summary>
        private static bool ValidForce(ApprovedGravitySectionForceEffect effect, string combinationId, out string reason)
        {
            if (effect == null || Missing(effect.ActionId) || !KnownKind(effect.EffectKind) || !KnownCategory(effect.EffectCategory)
                || !KnownBasis(effect.ValueBasis) || !KnownDirection(effect.Direction)
                || !IsFinite(effect.Value.KiloNewtonsPerMetre) || Missing(effect.SourceClause)
                || Missing(effect.SourceId) || !string.Equals(effect.SourceCombinationId, combinationId, StringComparison.Ordinal)
                || Missing(effect.TruncationSource))
            { reason = "Every N effect requires finite kN/m value and complete known provenance."; return false; }
            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// Applies the same rules as ValidForce, here to the moment value in kN.m/m.
        /// </summary>
        private static bool ValidMoment(ApprovedGravitySectionMomentEffect effect, string combinationId, out string reason)
        {
            if (effect == null || Missing(effect.ActionId) || !KnownKind(effect.EffectKind) || !KnownCategory(effect.EffectCategory)
                || !KnownBasis(effect.ValueBasis) || !KnownDirection(effect.Direction)
                || !IsFinite(effect.Value.KiloNewtonMetresPerMetre) || Missing(effect.SourceClause)
                || Missing(effect.SourceId) || !string.Equals(effect.SourceCombinationId, combinationId, StringComparison.Ordinal)
                || Missing(effect.TruncationSource))
            { reason = "Every M effect requires finite kN.m/m value and complete known provenance."; return false; }
            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// Compares every provenance field except ActionId, which the caller has already matched;
        /// Value and Direction are not compared, and ValidForce and ValidMoment already limit
        /// Direction to Unfavorable on both sides.
        /// </summary>
        private static bool SameEvidence(ApprovedGravitySectionForceEffect force, ApprovedGravitySectionMomentEffect moment)
        {
            return force.EffectKind == moment.EffectKind && force.EffectCategory == moment.EffectCategory
                && force.ValueBasis == moment.ValueBasis && string.Equals(force.SourceClause, moment.SourceClause, StringComparison.Ordinal)
                && string.Equals(force.SourceId, moment.SourceId, StringComparison.Ordinal)
                && string.Equals(force.SourceCombinationId, moment.SourceCombinationId, StringComparison.Ordinal)
                && string.Equals(force.TruncationSource, moment.TruncationSource, StringComparison.Ordinal);
        }

        /// <summary>
        /// Material evidence is optional and null passes, but once it is supplied, its value (zero
        /// allowed), table entry, category, grade and source must all be present.
        /// </summary>
        private static bool ValidMaterialAs(ApprovedGravitySectionMaterialAs materialAs, out string reason)
        {
            if (materialAs == null) { reason = string.Empty; return true; }
            if (!IsFinite(materialAs.Value.Value) || materialAs.Value.Value < 0 || Missing(materialAs.D30TableEntry)
                || Missing(materialAs.MaterialCategory) || Missing(materialAs.MaterialGrade) || !ValidSource(materialAs.Source))
            { reason = "Material as requires a finite non-negative value, D30 table item, material category/grade and source as one evidence group."; return false; }
            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// Builds the failure result. The request may be null, in which case the section is null,
        /// the sources are empty and Trace records the combination id as UNSPECIFIED. N0 and M0
        /// keep their own formula traces, while every other value and check reuses one gate trace.
        /// Action sources are excluded, so a null entry in ForceEffects is never dereferenced here.
        /// </summary>
        private static ApprovedGravitySectionResult Cannot(ApprovedGravitySectionRequest request, string reason)
        {
            ApprovedGravityWallSectionSnapshot section = request == null ? null : request.Section;
            List<ApprovedGravitySectionSource> sources = request == null
                ? new List<ApprovedGravitySectionSource>() : Sources(request, false);
            string id = request == null ? string.Empty : request.CombinationId;
            ApprovedGravitySectionTrace n0Trace = Trace("D30-H03-1-N0", "formula H.0.3-1", "kN/m", id, sources);
            ApprovedGravitySectionTrace m0Trace = Trace("D30-H03-1-M0", "formula H.0.3-1", "kN.m/m", id, sources);
            ApprovedGravitySectionTrace gate = Trace("D30-H03-W5A1-GATE", "W5a-1 evidence gate", "-", id, sources);
            return new ApprovedGravitySectionResult(
                D30ResultStatus.CannotDetermine, reason, section,
                new ApprovedGravitySectionValue(D30ResultStatus.CannotDetermine, null, n0Trace, reason),
                new ApprovedGravitySectionValue(D30ResultStatus.CannotDetermine, null, m0Trace, reason),
                new ApprovedGravitySectionValue(D30ResultStatus.CannotDetermine, null, gate, reason),
                new ApprovedGravitySectionValue(D30ResultStatus.CannotDetermine, null, gate, reason),
                new ApprovedGravitySectionValue(D30ResultStatus.CannotDetermine, null, gate, reason),
                new ApprovedGravitySectionValue(D30ResultStatus.CannotDetermine, null, gate, reason),
                new ApprovedGravitySectionValue(D30ResultStatus.CannotDetermine, null, gate, reason),
                new ApprovedGravitySectionValue(D30ResultStatus.CannotDetermine, null, gate, reason),
                new ApprovedGravitySectionCheck(D30ResultStatus.CannotDetermine, null, null, gate, reason),
                new ApprovedGravitySectionCheck(D30ResultStatus.CannotDetermine, null, null, gate, reason),
                new ApprovedGravitySectionCheck(D30ResultStatus.CannotDetermine, null, null, gate, reason),
                new ApprovedGravitySectionCheck(D30ResultStatus.CannotDetermine, null, null, gate, reason),
                new ApprovedGravitySectionCheck(D30ResultStatus.CannotDetermine, null, null, gate, reason),
                new ApprovedGravitySectionCheck(D30ResultStatus.CannotDetermine, null, null, gate, reason),
                new ApprovedGravitySectionAppliedEffect[0]);
        }

        /// <summary>
        /// Builds a Determined value with an empty reason; the request must not be null, because
        /// its CombinationId feeds the trace.
        /// </summary>
        private static ApprovedGravitySectionValue Value(double value, string unit, string formulaId, string clause,
            ApprovedGravitySectionRequest request, IList<ApprovedGravitySectionSource> sources)
        {
            return new ApprovedGravitySectionValue(D30ResultStatus.Determined, value,
                Trace(formulaId, clause, unit, request.CombinationId, sources), string.Empty);
        }

        private static ApprovedGravitySectionValue CannotValue(string unit, string formulaId, string clause,
            ApprovedGravitySectionRequest request, IList<ApprovedGravitySectionSource> sources, string reason)
        {
            return new ApprovedGravitySectionValue(D30ResultStatus.CannotDetermine, null,
                Trace(formulaId, clause, unit, request.CombinationId, sources), reason);
        }

        /// <summary>
        /// Copies the status, actual value, limit and reason from the core check result, and
        /// rebuilds its trace with this request's combination id and sources.
        /// </summary>
        private static ApprovedGravitySectionCheck Check(D30CheckResult value, ApprovedGravitySectionRequest request,
            IList<ApprovedGravitySectionSource> sources)
        {
            return new ApprovedGravitySectionCheck(value.Status, value.Actual, value.Limit,
                Trace(value.Trace.FormulaId, value.Trace.Clause, value.Trace.Unit, request.CombinationId, sources), value.Reason);
        }

        private static ApprovedGravitySectionCheck CannotCheck(string formulaId, string clause,
            ApprovedGravitySectionRequest request, IList<ApprovedGravitySectionSource> sources, string reason)
        {
            return new ApprovedGravitySectionCheck(D30ResultStatus.CannotDetermine, null, null,
                Trace(formulaId, clause, "-", request.CombinationId, sources), reason);
        }

        /// <summary>
        /// Copies the given sources, so the caller's list is not changed, then appends the standard
        /// entry; a missing combination id is recorded as UNSPECIFIED. For example, three section
        /// sources produce a trace that carries four.
        /// </summary>
        private static ApprovedGravitySectionTrace Trace(string formulaId, string clause, string unit,
            string combinationId, IList<ApprovedGravitySectionSource> sources)
        {
            List<ApprovedGravitySectionSource> allSources = new List<ApprovedGravitySectionSource>(sources);
            allSources.Add(new ApprovedGravitySectionSource("Standard", StandardSourceId, clause, "JTG D30-2015 local official PDF verified by T194/T229"));
            return new ApprovedGravitySectionTrace(formulaId, clause, unit,
                Missing(combinationId) ? "UNSPECIFIED" : combinationId, allSources);
        }

        /// <summary>
        /// Joins each input force with its moment and with both applied effects from the core,
        /// keyed by ActionId. This relies on the core reporting each applied effect with an Id
        /// equal to its ActionId; otherwise the indexers throw KeyNotFoundException. The output
        /// order follows ForceEffects.
        /// </summary>
        private static List<ApprovedGravitySectionAppliedEffect> PairApplied(ApprovedGravitySectionRequest request,
            IList<D30AppliedSectionEffect> forces, IList<D30AppliedSectionEffect> moments)
        {
            Dictionary<string, D30AppliedSectionEffect> forceById = AppliedById(forces);
            Dictionary<string, D30AppliedSectionEffect> momentById = AppliedById(moments);
            Dictionary<string, ApprovedGravitySectionMomentEffect> requestMoments =
                new Dictionary<string, ApprovedGravitySectionMomentEffect>(StringComparer.Ordinal);
            foreach (ApprovedGravitySectionMomentEffect moment in request.MomentEffects)
            { requestMoments.Add(moment.ActionId, moment); }
            List<ApprovedGravitySectionAppliedEffect> result = new List<ApprovedGravitySectionAppliedEffect>();
            foreach (ApprovedGravitySectionForceEffect force in request.ForceEffects)
            {
                result.Add(new ApprovedGravitySectionAppliedEffect(force, requestMoments[force.ActionId],
                    forceById[force.ActionId], momentById[force.ActionId]));
            }
            return result;
        }

        /// <summary>
        /// Dictionary.Add throws on a repeated Id, so each applied effect must have a distinct Id.
        /// </summary>
        private static Dictionary<string, D30AppliedSectionEffect> AppliedById(IList<D30AppliedSectionEffect> effects)
        {
            Dictionary<string, D30AppliedSectionEffect> result = new Dictionary<string, D30AppliedSectionEffect>(StringComparer.Ordinal);
            foreach (D30AppliedSectionEffect effect in effects) { result.Add(effect.Id, effect); }
            return result;
        }

        /// <summary>
        /// Collects the section sources in a fixed order, skipping null ones such as an absent
        /// AreaSource, then optionally adds one SectionAction entry per force, then the material
        /// source. Moments add no entries, because SameEvidence has already required each one to
        /// share its force's source id, clause, basis, combination and truncation.
        /// </summary>
        private static List<ApprovedGravitySectionSource> Sources(ApprovedGravitySectionRequest request, bool includeActions)
        {
            List<ApprovedGravitySectionSource> result = new List<ApprovedGravitySectionSource>();
            if (request.Section != null)
            {
                Add(result, request.Section.LocationAndCoordinateSource);
                Add(result, request.Section.SectionPolicySource);
                Add(result, request.Section.LocalAxes == null ? null : request.Section.LocalAxes.Source);
                Add(result, request.Section.SectionWidthSource);
                Add(result, request.Section.AreaSource);
                Add(result, request.Section.D30WallHeightSource);
                Add(result, request.Section.CentroidSource);
            }
            if (includeActions)
            {
                foreach (ApprovedGravitySectionForceEffect force in request.ForceEffects)
                {
                    // The description joins the ActionId, truncation source, basis and combination
                    // id, so each action stays identifiable in the trace.
                    result.Add(new ApprovedGravitySectionSource("SectionAction", force.SourceId,
                        force.SourceClause, force.ActionId + "; truncation=" + force.TruncationSource
                        + "; basis=" + force.ValueBasis + "; combination=" + force.SourceCombinationId));
                }
            }
            if (request.MaterialAs != null) { Add(result, request.MaterialAs.Source); }
            return result;
        }

        private static void Add(IList<ApprovedGravitySectionSource> result, ApprovedGravitySectionSource source)
        { if (source != null) { result.Add(source); } }

        /// <summary>
        /// A source counts only when its role, id, clause and description are all non-blank.
        /// </summary>
        private static bool ValidSource(ApprovedGravitySectionSource source)
        {
            return source != null && !Missing(source.Role) && !Missing(source.SourceId) && !Missing(source.Clause)
                && !Missing(source.Description);
        }
        /// <summary>
        /// Any other enum value, including one cast from an out-of-range integer, is rejected.
        /// </summary>
        private static bool KnownKind(D30EffectKind value)
        {
            return value == D30EffectKind.ActiveEarthPressure
                || value == D30EffectKind.PassiveEarthPressure || value == D30EffectKind.Buoyancy
                || value == D30EffectKind.StaticWaterPressure || value == D30EffectKind.HydrodynamicPressure
                || value == D30EffectKind.Other;
        }
        private static bool KnownCategory(D30ActionKind value)
        { return value == D30ActionKind.Permanent || value == D30ActionKind.Variable; }
        private static bool KnownBasis(D30ValueBasis value)
        { return value == D30ValueBasis.Standard || value == D30ValueBasis.Design; }
        /// <summary>
        /// Only Unfavorable is accepted, so an effect with any other direction cannot enter the
        /// combination.
        /// </summary>
        private static bool KnownDirection(D30EffectDirection value)
        { return value == D30EffectDirection.Unfavorable; }
        /// <summary>
        /// Null, empty and whitespace-only strings all count as missing.
        /// </summary>
        private static bool Missing(string value)
        { return string.IsNullOrEmpty(value) || value.Trim().Length == 0; }
        /// <summary>
        /// Rejects NaN and both infinities; any other double, including zero and negative values,
        /// passes.
        /// </summary>
        private static bool IsFinite(double value)
        { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }
}
