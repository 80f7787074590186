/*
 * Checks the retaining-wall calculation from two sides: the RDWALLCALC workbench driven through a
 * scripted host run, and the D30 calculation rules called directly with hand-checked numbers. The
 * command tests first save an engineering draft into settings.json through HostWithDraft, so the
 * workbench starts with the values the hand calculations assume. They then click 计算 once for the
 * prototype result and again after choosing another calculation in the workbench. The rule tests
 * cover Coulomb Ka, load combinations, base effects and pressure, sliding, overturning, section
 * factors, draft persistence and the layout of the calculation book.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CadRoadReferenceCenterline.CoreSettings;
using CadRoadReferenceCenterline.Domain;
using CadRoadReferenceCenterline.Plugin;
using CadRoadReferenceCenterline.RetainingWall;
using Xunit;

namespace CadRoadReferenceCenterline.Tests
{
    public class RetainingWallCalculationCommandTests
    {
        // γwall 23, γfill 18, φ 30°, δ 15°, β 0, μ 0.5, bearing 300 kPa, q 10 kPa, no water.
        internal static RetainingWallEngineeringDraftSettings Draft(PluginSettings settings, string wallType, string source)
        {
            RetainingWallEngineeringDraftSettings draft = settings.GetWallEngineeringDraft(wallType);
            draft.WallUnitWeight = WallEngineeringNumericDraftField.Provided(23, "kN/m3", source);
            draft.FillUnitWeight = WallEngineeringNumericDraftField.Provided(18, "kN/m3", source);
            draft.FillFrictionAngleDegrees = WallEngineeringNumericDraftField.Provided(30, "deg", source);
            draft.WallBackFrictionAngleDegrees = WallEngineeringNumericDraftField.Provided(15, "deg", source);
            draft.BackfillSlopeAngleDegrees = WallEngineeringNumericDraftField.Provided(0, "deg", source);
            draft.BaseFrictionCoefficient = WallEngineeringNumericDraftField.Provided(0.5, "-", source);
            draft.FoundationBearingCapacity = WallEngineeringNumericDraftField.Provided(300, "kPa", source);
            draft.UniformSurcharge = WallEngineeringNumericDraftField.Provided(10, "kPa", source);
            draft.WaterEnabled = WallEngineeringBooleanDraftField.Provided(false, source);
            return draft;
        }

        /// <summary>
        /// Writes a fresh host's settings.json before the run so the command loads the draft on
        /// start. The wall type is also stored as LastWallType, so the workbench opens on that
        /// type.
        /// </summary>
        private static HostRun HostWithDraft(string wallType)
        {
            HostRun host = new HostRun();
            PluginSettings settings = new PluginSettings { LastWallType = wallType };
            settings.SetWallEngineeringDraft(wallType, Draft(settings, wallType, "GEO-1"));
            new SettingsStore(Path.Combine(host.AppData, "settings.json")).Save(settings);
            return host;
        }

        /// <summary>
        /// Formats with up to four decimals and the invariant culture so the expected text matches
        /// the output's number format, e.g. 1/3 gives "0.3333".
        /// </summary>
        private static string F(double value) => value.ToString("0.####", CultureInfo.InvariantCulture);

        [Fact]
        public void CalculatesTheSixMetreGravityWallByBothPathsAndShowsTheBook()
        {
            // The script fills the workbench cells (combination II, standard values, source GEO-1,
            // cohesion 0, both confirmations, soil foundation) and presses 计算. It then selects the
            // Coulomb D30 gravity calculation and presses 计算 again, so one output holds both
            // results.
            HostRun host = HostWithDraft("Gravity");
            string output = host.Run("RDWALLCALC\n>cell 荷载组合 值 II\n>cell 取值基础 值 标准值\n>cell 来源ID 值 GEO-1\n>cell 黏聚力c 值 0\n" +
                ">cell 确认闭合适用域 值 是\n>cell 确认无地震 值 是\n>cell 地基类型 值 土质\n>click 计算\n>select D30重力式（Coulomb）\n>click 计算");

            // Rankine by hand: Ka = tan²(45° − 15°) = 1/3; ½·18·6²·Ka + 10·6·Ka = 108 + 20 kN/m.
            Assert.Contains("主动土压力系数 = 0.3333 -  [未校核]", output);
            Assert.Contains("主动土压力合力 = 128 kN/m  [未校核]", output);
            Assert.Contains("■ Retaining-wall calculation foundation (not engineering-ready)", output);

            // Coulomb by hand for the RDWALL wall (back 1:0.1, so α = atan 0.1; area 9.238875 m²; level base).
            double phi = 30 * Math.PI / 180, delta = 15 * Math.PI / 180, alpha = Math.Atan(0.1);
            double root = Math.Sqrt(Math.Sin(phi + delta) * Math.Sin(phi) / (Math.Cos(alpha + delta) * Math.Cos(alpha)));
            double ka = Math.Pow(Math.Cos(phi - alpha), 2) / (Math.Pow(Math.Cos(alpha), 2) * Math.Cos(alpha + delta) * Math.Pow(1 + root, 2));
            double pa = (0.5 * 18 * 36 + 10 * 6) * ka;
            double ex = pa * Math.Cos(alpha + delta), ey = pa * Math.Sin(alpha + delta), weight = 23 * 9.238875;
            // Sliding factor as μ times the wall weight plus the thrust's vertical part, over the
            // thrust's horizontal part.
            double kc = 0.5 * (weight + ey) / ex;
            Assert.Contains("主动土压力系数 Ka = " + F(ka) + " -  [已计算/非判定]", output);
            Assert.Contains("抗滑稳定系数 Kc = " + F(kc) + " -  [已计算/非判定]", output);
            // The limit line carries the computed Kc, with a failing status because the value is
            // below 1.3.
            Assert.Contains("抗滑稳定系数限值 = " + F(kc) + " -  [不通过]", output); // Kc < 1.3
            Assert.Contains("抗倾覆稳定系数限值 = ", output);
            Assert.Contains("■ Gravity-wall closed-scope D30 calculation (not a complete design)", output);
            Assert.Contains("■ Checks", output);
            // The run ends with the workbench closed, after both calculations have been reported.
            Assert.Contains("挡墙计算工作台已关闭", output);
        }

        [Fact]
        public void TheBalancedWallGivesItsPrototypeResultAndAMissingInputTheWorkbenchsMessage()
        {
            HostRun host = HostWithDraft("Balanced");
            // Only a Balanced draft is saved, and the second 计算 comes after selecting 重力式挡土墙. The
            // expected message then lists every engineering field as RequiredMissing and states
            // that no defaults replace them.
            string output = host.Run("RDWALLCALC\n>click 计算\n>select 重力式挡土墙\n>click 计算");

            // The balanced wall of RDWALL at 6 m: upper wall above the bench at 3 m, 0.9 wide on top, back 1:0.1.
            Assert.Contains("上墙面积 = 3.6 m²/m  [未校核]", output);
            // The prototype gives the upper-wall area but marks the resultant thrust as not
            // closed, shown as a dash.
            Assert.Contains("主动土压力合力 = — kN/m  [模型未闭合]", output);
            Assert.Contains("缺少必填工程输入：墙身重度、填土重度、填土内摩擦角、墙背摩擦角、填土坡面角、基底摩擦系数、地基承载力、均布荷载、计算水位（RequiredMissing）。不以默认值代替，未计算。", output);
        }
    }

    public class RetainingWallCalculationRuleTests
    {
        /// <summary>
        /// Session ID shared by the rule tests. Effects and requests only combine when their
        /// combination ID matches the one being evaluated.
        /// </summary>
        private const string Id = "D30-II-SESSION";

        [Fact]
        public void CoulombKaAgreesWithTheHandValue()
        {
            // A 5 m wall with γ 18, φ 30°, δ 15°, zero back and slope angles, no surcharge, and
            // model conditions switched on so Ka can be determined.
            CoulombActiveEarthPressureResult result = CoulombActiveEarthPressureCore.Calculate(new CoulombActiveEarthPressureInput(
                new D30Length(5), new D30UnitWeight(18), new D30Angle(30), new D30Angle(15), new D30Angle(0), new D30Angle(0),
                new D30Stress(0), D30ValueBasis.Standard, "GEO-1", Id,
                new CoulombActiveModelConditions(true, true, true, true, true, false, new D30Stress(0), false, false, false, false, false, false)));

            // cos²30° / (cos15° · (1 + √(sin45° · sin30° / cos15°))²) = 0.75 / (0.965926 · 1.605000²) = 0.30142
            Assert.Equal(D30ResultStatus.Determined, result.CoefficientKa.Status);
            Assert.Equal(0.30142, result.CoefficientKa.Value.Value, 5);
            // With no surcharge, the total thrust is exactly ½·γ·H²·Ka = ½·18·25·Ka.
            Assert.Equal(0.5 * 18 * 25 * result.CoefficientKa.Value.Value, result.TotalThrust.Value.Value, 9);
        }

        [Theory]
        [InlineData(D30CombinationKind.I, false, false, D30ResultStatus.Pass)]
        [InlineData(D30CombinationKind.I, true, false, D30ResultStatus.Fail)]
        [InlineData(D30CombinationKind.II, false, false, D30ResultStatus.Fail)]
        [InlineData(D30CombinationKind.II, true, false, D30ResultStatus.Pass)]
        [InlineData(D30CombinationKind.III, true, false, D30ResultStatus.Fail)]
        [InlineData(D30CombinationKind.III, true, true, D30ResultStatus.Fail)] // vehicle load with earthquake
        public void CombinationsHoldOnlyTheirActions(D30CombinationKind kind, bool basic, bool earthquake, D30ResultStatus expected)
        {
            // The earthquake flag sets both the vehicle action and the earthquake. The last row's
            // comment therefore describes a vehicle load together with an earthquake.
            D30CombinationRequest request = new D30CombinationRequest(kind, Id) { HasBasicVariableAction = basic, HasVehicleAction = earthquake, HasEarthquake = earthquake };
            Assert.Equal(expected, HighwayGravityWallD30Core.ValidateCombination(request).Status);
            // An empty combination ID gives CannotDetermine for every kind, whatever the actions.
            Assert.Equal(D30ResultStatus.CannotDetermine, HighwayGravityWallD30Core.ValidateCombination(new D30CombinationRequest(kind, "")).Status);
        }

        [Fact]
        public void BaseEffectsKeepStandardValuesAndTakeThreeTenthsOfPassivePressure()
        {
            // The passive pressure enters at factor 0.3 and the permanent weight at 1.0. Vertical:
            // 200 + 0.3·10 = 203. Moment: −20 + 0.3·30 = −11.
            D30FoundationCombinationResult result = HighwayGravityWallD30Core.CombineFoundationEffects(new[]
            {
                Effect("W", D30EffectKind.VerticalPermanent, 200, -20, Id),
                Effect("EP", D30EffectKind.PassiveEarthPressure, 10, 30, Id)
            }, Id);
            Assert.Equal(203, result.VerticalResultant.Value.Value, 9);
            Assert.Equal(-11, result.MomentResultant.Value.Value, 9);
            Assert.Equal(new[] { 1.0, 0.3 }, result.AppliedEffects.Select(e => e.Factor));

            // An effect tagged with another combination's ID is not taken. The resultant cannot be
            // determined and no applied effects are listed.
            D30FoundationCombinationResult foreign = HighwayGravityWallD30Core.CombineFoundationEffects(new[] { Effect("W", D30EffectKind.VerticalPermanent, 200, 0, "D30-I-SESSION") }, Id);
            Assert.Equal(D30ResultStatus.CannotDetermine, foreign.VerticalResultant.Status);
            Assert.Empty(foreign.AppliedEffects);
        }

        /// <summary>
        /// Builds a permanent, standard-value effect with fixed clause and source IDs, so each test
        /// varies only the force, moment, kind and combination.
        /// </summary>
        private static D30FoundationEffect Effect(string id, D30EffectKind kind, double force, double moment, string combinationId) =>
            new D30FoundationEffect(id, kind, D30ActionKind.Permanent, D30ValueBasis.Standard, new D30Force(force), new D30Moment(moment), "H.0.1", "GEO-1", combinationId);

        [Fact]
        public void BasePressureIsTrapezoidalWithinTheKernAndTriangularBeyondIt()
        {
            // B = 3, N = 300: e = 0.4 ≤ B/6 gives 100·(1 ± 0.8); e = 0.75 gives 2N/(3·0.75) over 3·0.75.
            D30FoundationPressureResult inside = HighwayGravityWallD30Core.CalculateFoundationPressure(new D30Force(300), new D30Moment(120), new D30Length(3), D30FoundationKind.SoilOrMasonry, new D30Stress(200), Id);
            Assert.Equal(180, inside.ToePressure.Value.Value, 9);
            Assert.Equal(20, inside.HeelPressure.Value.Value, 9);
            Assert.Equal(D30ResultStatus.Pass, inside.EccentricityCheck.Status);
            Assert.Equal(D30ResultStatus.Pass, inside.BearingCheck.Status);

            // e = 225/300 = 0.75 > 0.5. The compressed length is 3·(B/2 − e) = 2.25, and the toe
            // pressure is 2N over that length, 600/2.25 ≈ 266.7.
            D30FoundationPressureResult beyond = HighwayGravityWallD30Core.CalculateFoundationPressure(new D30Force(300), new D30Moment(225), new D30Length(3), D30FoundationKind.SoilOrMasonry, new D30Stress(200), Id);
            Assert.Equal(2 * 300 / (3 * 0.75), beyond.ToePressure.Value.Value, 9);
            Assert.Equal(0, beyond.HeelPressure.Value.Value, 9);
            Assert.Equal(2.25, beyond.CompressionLength.Value.Value, 9);
            Assert.Equal(D30ResultStatus.Fail, beyond.EccentricityCheck.Status); // 0.75 > B/6 = 0.5
            Assert.Equal(D30ResultStatus.Fail, beyond.BearingCheck.Status);      // 266.7 > 200

            // On rock the same e = 0.75 equals B/4 = 0.75 and passes. No bearing capacity is given
            // here.
            Assert.Equal(D30ResultStatus.Pass, HighwayGravityWallD30Core.CalculateFoundationPressure(new D30Force(300), new D30Moment(225), new D30Length(3), D30FoundationKind.Rock, null, Id).EccentricityCheck.Status); // ≤ B/4
            // An unknown foundation kind leaves both the eccentricity check and the bearing check
            // undetermined.
            D30FoundationPressureResult unknown = HighwayGravityWallD30Core.CalculateFoundationPressure(new D30Force(300), new D30Moment(120), new D30Length(3), D30FoundationKind.Unknown, null, Id);
            Assert.Equal(D30ResultStatus.CannotDetermine, unknown.EccentricityCheck.Status);
            Assert.Equal(D30ResultStatus.CannotDetermine, unknown.BearingCheck.Status);
        }

        [Fact]
        public void SlidingPassesFromKcOfOnePointThreeAndCannotBeJudgedWithoutASlidingForce()
        {
            // Combination II with gravity 200, vertical resultant 260, thrust parts 100 horizontal
            // and 60 vertical, and μ 0.5.
            D30SlidingInput input = new D30SlidingInput { Combination = D30CombinationKind.II, CombinationId = Id, Gravity = new D30Force(200),
                VerticalResultant = new D30Force(260), ActiveHorizontal = new D30Force(100), ActiveVertical = new D30Force(60), BaseFrictionCoefficient = new D30Ratio(0.5) };
            D30SlidingResult low = HighwayGravityWallD30Core.CalculateSliding(input);
            Assert.Equal(1.3, low.StabilityFactor.Value.Value, 9); // 260 · 0.5 / 100
            Assert.Equal(D30ResultStatus.Pass, low.StabilityCheck.Status);
            // (1.1·200 + 1.4·60)·0.5 − 1.4·100 = 12
            Assert.Equal(12, low.LimitStateMargin.Value.Value, 9);
            Assert.Equal(D30ResultStatus.Pass, low.LimitStateCheck.Status);

            // With a horizontal part of 110: Kc = 130/110 ≈ 1.18 < 1.3. The margin is (220 +
            // 84)·0.5 − 154 = −2, so both checks fail.
            input.ActiveHorizontal = new D30Force(110);
            D30SlidingResult high = HighwayGravityWallD30Core.CalculateSliding(input);
            Assert.Equal(D30ResultStatus.Fail, high.StabilityCheck.Status);
            Assert.Equal(D30ResultStatus.Fail, high.LimitStateCheck.Status);

            // A base inclined at tan⁻¹0.5 makes the stability factor undetermined, with the other
            // inputs unchanged.
            input.BaseInclination = new D30Angle(Math.Atan(0.5) * 180 / Math.PI); // 260 · 0.5 ≥ 110
            Assert.Equal(D30ResultStatus.CannotDetermine, HighwayGravityWallD30Core.CalculateSliding(input).StabilityFactor.Status);
        }

        [Fact]
        public void OverturningLimitsDependOnTheCombination()
        {
            // K0 = (200·1.2 + 50·2) / (100·2.5) = 1.36: below 1.5 for II, above 1.3 for III.
            D30OverturningInput input = new D30OverturningInput { Combination = D30CombinationKind.II, CombinationId = Id, Gravity = new D30Force(200),
                ActiveHorizontal = new D30Force(100), ActiveVertical = new D30Force(50), GravityArm = new D30Length(1.2), ActiveVerticalArm = new D30Length(2), ActiveHorizontalArm = new D30Length(2.5) };
            // In combination II, K0 = 340/250 = 1.36, which is below 1.5.
            D30OverturningResult two = HighwayGravityWallD30Core.CalculateOverturning(input);
            Assert.Equal(1.36, two.StabilityFactor.Value.Value, 9);
            Assert.Equal(D30ResultStatus.Fail, two.StabilityCheck.Status);
            // Margin 0.8·(200·1.2) + 1.4·(50·2 − 100·2.5) = 192 − 210 = −18, so the limit-state
            // check fails.
            Assert.Equal(0.8 * 240 + 1.4 * (100 - 250), two.LimitStateMargin.Value.Value, 9);
            Assert.Equal(D30ResultStatus.Fail, two.LimitStateCheck.Status);

            input.Combination = D30CombinationKind.III;
            Assert.Equal(D30ResultStatus.Pass, HighwayGravityWallD30Core.CalculateOverturning(input).StabilityCheck.Status);
            // The construction combination has no overturning limit-state rule here, so that check
            // is undetermined.
            input.Combination = D30CombinationKind.Construction;
            Assert.Equal(D30ResultStatus.CannotDetermine, HighwayGravityWallD30Core.CalculateOverturning(input).LimitStateCheck.Status);
        }

        [Fact]
        public void SectionEffectsTakeTheUnfavourablePartialFactorsAndGiveTheSectionFactors()
        {
            List<D30SectionForceEffect> forces = new List<D30SectionForceEffect>
            {
                new D30SectionForceEffect("W", D30EffectKind.VerticalPermanent, D30ActionKind.Permanent, D30ValueBasis.Standard, D30EffectDirection.Unfavorable, new D30Force(100), "H.0.3", "GEO-1", Id),
                new D30SectionForceEffect("EA", D30EffectKind.ActiveEarthPressure, D30ActionKind.Permanent, D30ValueBasis.Standard, D30EffectDirection.Unfavorable, new D30Force(20), "H.0.3", "GEO-1", Id)
            };
            // Both effects are unfavourable: 1.2 on the weight and 1.4 on the earth pressure give
            // 148.
            D30SectionEffectCombinationResult n0 = HighwayGravityWallD30Core.CombineGravitySectionForceEffects(forces, D30CombinationKind.II, Id);
            Assert.Equal(1.2 * 100 + 1.4 * 20, n0.CombinedEffect.Value.Value, 9);

            // e0 = 14.8 / 148 = 0.1 m on B = 1 m: αk = (1 − 256·10⁻⁸) / 1.12, βs = 2·3 / 1; within 0.25B.
            D30GravitySectionResult section = HighwayGravityWallD30Core.CalculateGravitySectionFactors(new D30GravitySectionInput { Combination = D30CombinationKind.II,
                CombinationId = Id, SectionWidth = new D30Length(1), WallHeight = new D30Length(3), AxialForce = new D30Force(148), CentroidMoment = new D30Moment(14.8) });
            // αk = (1 − 256(e0/B)⁸) / (1 + 12(e0/B)²), with e0/B = 0.1, which is 1.12 in the
            // denominator.
            Assert.Equal((1 - 256e-8) / 1.12, section.AlphaK.Value.Value, 9);
            // βs = 2H/B = 2·3/1.
            Assert.Equal(6, section.BetaS.Value.Value, 9);
            Assert.Equal(D30ResultStatus.Pass, section.EccentricityCheck.Status);
        }

        [Fact]
        public void DraftsAreSavedAndRestoredPerWallType()
        {
            PluginSettings persisted = null;
            PluginSettings settings = new PluginSettings();
            // The callback receives the settings to persist. The test keeps them to build a second
            // session, as a restart would.
            RetainingWallCalculationDraftSession session = new RetainingWallCalculationDraftSession(settings, saved => persisted = saved);
            session.SaveDraft("Gravity", RetainingWallCalculationCommandTests.Draft(settings, "Gravity", "GEO-1"));

            RetainingWallCalculationDraftSession reopened = new RetainingWallCalculationDraftSession(persisted, saved => { });
            Assert.Equal(30, reopened.GetDraft("Gravity").FillFrictionAngleDegrees.Value);
            Assert.Equal("GEO-1", reopened.GetSnapshot("Gravity").FillFrictionAngleDegrees.SourceId);
            // Balanced was never saved, so its fields stay RequiredMissing rather than taking
            // Gravity's values.
            Assert.Equal(WallEngineeringDraftAvailability.RequiredMissing, reopened.GetDraft("Balanced").FillFrictionAngleDegrees.Availability);
        }

        [Fact]
        public void TheBookSortsItemsIntoActionsChecksAndIntermediateValues()
        {
            // A 2 × 4 m closed rectangle. Its shoelace area of 8 appears among the intermediate
            // values.
            RetainingWallSection section = new RetainingWallSection(RetainingWallType.Gravity, 4, new Dictionary<string, double>(),
                new[] { new Point2D(0, 0), new Point2D(0, 4), new Point2D(2, 4), new Point2D(2, 0), new Point2D(0, 0) }, "");
            RetainingWallCalculationInput input = new RetainingWallCalculationInput();
            // An empty input still yields a full book, with every node type in a fixed order.
            WallCalculationBook book = new RetainingWallPrototypeCalculator().Calculate(new RetainingWallGeometrySnapshot(section), input).Book;

            Assert.Equal(new[] { WallCalculationBookNodeType.Inputs, WallCalculationBookNodeType.Assumptions, WallCalculationBookNodeType.Actions,
                WallCalculationBookNodeType.Combinations, WallCalculationBookNodeType.Checks, WallCalculationBookNodeType.IntermediateValues,
                WallCalculationBookNodeType.Conclusions, WallCalculationBookNodeType.Limitations }, book.Root.Children.Select(c => c.Type).ToArray());
            // Index 2 is Actions, index 4 is Checks and index 5 is IntermediateValues, matching
            // the order asserted above.
            Assert.Contains(book.Root.Children[2].Lines, l => l.StartsWith("主动土压力系数 = "));
            Assert.Contains(book.Root.Children[4].Lines, l => l.StartsWith("抗滑稳定系数 = "));
            Assert.Contains(book.Root.Children[5].Lines, l => l.StartsWith("计算几何面积 = 8 "));
        }
    }
}
