/*
 * Read-only result holders for the wall-section rules. Each applied effect records its id, the
 * partial factor used and the factored value. The combination result pairs the combined scalar
 * with the list of those applied effects. The section result bundles e0, αk, βs, ψZl, ψk and the
 * eccentricity check. All are built through internal constructors by the rule code and expose only
 * private setters.
 */
using System.Collections.Generic;

namespace CadRoadReferenceCenterline.RetainingWall
{
    /// <summary>One wall-section effect with the partial factor the combination applied to it.</summary>
    public sealed class D30AppliedSectionEffect
    {
        internal D30AppliedSectionEffect(string id, double partialFactor, double factoredEffect)
        {
            Id = id; PartialFactor = partialFactor; FactoredEffect = factoredEffect;
        }
        public string Id { get; private set; }
        public double PartialFactor { get; private set; }
        public double FactoredEffect { get; private set; }
    }

    /// <summary>Combined wall-section axial force or moment (formula H.0.3-1) and its applied effects.</summary>
    public sealed class D30SectionEffectCombinationResult
    {
        internal D30SectionEffectCombinationResult(D30ScalarResult combinedEffect, IList<D30AppliedSectionEffect> appliedEffects)
        {
            CombinedEffect = combinedEffect;
            // The list is copied before wrapping, so later changes to the caller's list do not
            // show here, and readers of AppliedEffects cannot add or remove entries.
            AppliedEffects = new List<D30AppliedSectionEffect>(appliedEffects).AsReadOnly();
        }
        public D30ScalarResult CombinedEffect { get; private set; }
        public IList<D30AppliedSectionEffect> AppliedEffects { get; private set; }
    }

    /// <summary>Wall-section factors of H.0.3: e0, αk, βs, ψk, ψZl and the section eccentricity check.</summary>
    public sealed class D30GravitySectionResult
    {
        internal D30GravitySectionResult(D30ScalarResult eccentricity, D30ScalarResult alphaK, D30ScalarResult betaS,
            D30ScalarResult psiZl, D30ScalarResult psiK, D30CheckResult eccentricityCheck)
        {
            Eccentricity = eccentricity; AlphaK = alphaK; BetaS = betaS; PsiZl = psiZl; PsiK = psiK;
            EccentricityCheck = eccentricityCheck;
        }
        public D30ScalarResult Eccentricity { get; private set; }
        public D30ScalarResult AlphaK { get; private set; }
        public D30ScalarResult BetaS { get; private set; }
        public D30ScalarResult PsiZl { get; private set; }
        public D30ScalarResult PsiK { get; private set; }
        public D30CheckResult EccentricityCheck { get; private set; }
    }
}
