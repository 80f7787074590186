/*
 * Runs a per-metre check of a gravity retaining wall within a limited scope. A gate first collects
 * every reason the inputs fall outside the supported model; if any exist, Calculate returns
 * placeholder items marked as not determinable. Otherwise it computes the Coulomb active thrust,
 * splits it into components and application points, and combines wall weight and earth effects
 * into base resultants. From those it derives eccentricity, base pressures, sliding and
 * overturning through HighwayGravityWallD30Core. Every figure is appended in order to one shared
 * items list by small Add helpers that map core statuses and attach trace metadata. Checks the
 * code never performs are always appended as not determinable, so no path yields an overall pass.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CadRoadReferenceCenterline.Domain;

namespace CadRoadReferenceCenterline.RetainingWall
{
    /// <summary>
    /// Holds no state: every member except Calculate is static and the only field is a constant, so
    /// one instance can serve any number of calls.
    /// </summary>
    public sealed class GravityWallEngineeringCalculator
    {
        /// <summary>
        /// Becomes the applicability reason when the gate passes, and is appended to the notice of
        /// every result that gets past the gate. It marks the output as a partial, non-conclusive
        /// set of checks.
        /// </summary>
        private const string PartialScopeNotice =
            "仅完成T196主动土压力及D30附录H首批抗滑、抗倾覆、偏心/基压单项；除项目审定允许承载力的单项比较外，其他地基基础、墙身Ra、整体稳定、材料强度及总体合规仍无法判定。不得作为总体通过结论。";

        /// <summary>
        /// Argument checks and input.Validate run first. After that, model limits become
        /// not-determinable items rather than exceptions, though PolygonCentroidY can still throw
        /// on a degenerate outline. The exits, in order, are: gate or geometry failure, Ka not
        /// determined, base resultants not determined, then the full path.
        /// </summary>
        public RetainingWallCalculationResult Calculate(RetainingWallGeometrySnapshot geometry, RetainingWallCalculationInput input, GravityWallCalculationSessionInput session)
        {
            if (geometry == null) throw new ArgumentNullException("geometry");
            if (input == null) throw new ArgumentNullException("input");
            if (session == null) throw new ArgumentNullException("session");
            // Runs before the snapshot is taken and before the gate collects reasons, and receives
            // the wall height from the geometry.
            input.Validate(geometry.Height);
            // Built before gating so that even blocked results carry the exact inputs they were
            // judged on.
            RetainingWallEngineeringInputSnapshot snapshot = RetainingWallEngineeringInputSnapshotFactory.CreateWithGravitySession(geometry, input, session);
            // Reasons are accumulated rather than short-circuited, so a caller sees every failed
            // condition at once; a geometry resolution error joins the same list.
            List<string> reasons = ValidateGate(geometry, input, session);
            GravityWallActionGeometry action;
            string kernelError;
            // TryResolve supplies the base width, wall back height and angle, base inclination and
            // the mapping from an application height to a point. Its failure only adds a reason
            // here, and action is not read on the blocked path.
            if (!GravityWallForceMomentCore.TryResolve(geometry, out action, out kernelError)) reasons.Add(kernelError);
            List<RetainingWallCalculationResultItem> items = new List<RetainingWallCalculationResultItem>();
            // Built before branching so blocked and computed results carry the same combination
            // record; the flag only changes its note text.
            WallCalculationCombination combination = Combination(session, reasons.Count == 0);
            // Applicability is not determinable on every path. Its reasons are either the gate
            // reasons or, when the gate passed, only the partial-scope notice.
            WallApplicabilityResult applicability = new WallApplicabilityResult(geometry.WallType, WallCalculationResultStatus.CannotDetermine,
                reasons.Count == 0 ? new[] { PartialScopeNotice } : reasons.ToArray());
            // A single reason blocks all computation: eight not-determinable items carrying the
            // joined reasons are returned, with no action records.
            if (reasons.Count != 0)
            {
                AddBlockedItems(items, session, string.Join(" ", reasons.ToArray()));
                return Result(geometry, input, snapshot, applicability, combination, items, "当前输入不在T196/T195闭合适用域。" + string.Join(" ", reasons.ToArray()));
            }
            // Cohesion is forwarded from the session, which the gate has already forced to exactly
            // zero.
            CoulombActiveModelConditions conditions = new CoulombActiveModelConditions(
                true, true, true, true, true, false, new D30Stress(session.CohesionKiloPascals), false, false, false, false, false, false);
            // Wall back height and angle come from the resolved geometry, not the raw inputs;
            // fill, friction, slope and surcharge come from the input.
            CoulombActiveEarthPressureResult ka = CoulombActiveEarthPressureCore.Calculate(new CoulombActiveEarthPressureInput(
                new D30Length(action.WallBackHeight),
                new D30UnitWeight(input.FillUnitWeight),
                new D30Angle(input.FillFrictionAngleDegrees),
                new D30Angle(input.WallBackFrictionAngleDegrees),
                new D30Angle(action.WallBackAngleDegrees),
                new D30Angle(input.BackfillSlopeAngleDegrees),
                new D30Stress(input.UniformSurcharge),
                session.ValueBasis,
                session.SourceId,
                session.CombinationId,
                conditions));
            // Only Ka is tested. When it is not determinable, the same eight blocked items are
            // returned with Ka's reason.
            if (ka.CoefficientKa.Status != D30ResultStatus.Determined)
            {
                AddBlockedItems(items, session, ka.CoefficientKa.Reason);
                return Result(geometry, input, snapshot, applicability, combination, items,
                    "Coulomb主动土压力无法判定：" + ka.CoefficientKa.Reason + " " + PartialScopeNotice);
            }
            // Weight per metre of wall is area in m²/m times unit weight; for example, 6 m² at 23
            // kN/m³ gives 138 kN/m.
            double wallWeight = geometry.Area * input.WallUnitWeight;
            // These Coulomb components feed the sliding and overturning checks below, while the
            // per-part split computed next feeds the base effects and the action records.
            double earthHorizontal = ka.HorizontalOutwardMagnitude.Value.Value;
            double earthVertical = ka.VerticalDownwardMagnitude.Value.Value;
            // Point of the total thrust; its X and Y later serve as the overturning arms of the
            // vertical and horizontal components.
            Point2D activeTotalPoint = action.ActiveForcePoint(ka.ApplicationHeight.Value.Value);
            // Thrust acts at the wall back angle plus the wall back friction angle, converted to
            // radians. For example, 10° and 15° give 25°, so a 100 kN/m thrust splits into about
            // 90.6 horizontal (cos) and 42.3 downward (sin).
            double activeTotalAngle = (action.WallBackAngleDegrees + input.WallBackFrictionAngleDegrees) * Math.PI / 180.0;
            double activeTotalCos = Math.Cos(activeTotalAngle);
            double activeTotalSin = Math.Sin(activeTotalAngle);
            // The soil-weight and surcharge parts are split separately because each has its own
            // application height and so its own moment arm.
            double actualGammaMagnitude = ka.SoilWeightThrust.Value.Value;
            double actualQMagnitude = ka.SurchargeThrust.Value.Value;
            double aggregateGammaHorizontal = actualGammaMagnitude * activeTotalCos;
            double aggregateGammaDownward = actualGammaMagnitude * activeTotalSin;
            double aggregateQHorizontal = actualQMagnitude * activeTotalCos;
            double aggregateQDownward = actualQMagnitude * activeTotalSin;
            Point2D gammaPoint = action.ActiveForcePoint(ka.SoilWeightApplicationHeight.Value.Value);
            Point2D qPoint = action.ActiveForcePoint(ka.SurchargeApplicationHeight.Value.Value);
            // Vertical centroid of the outline, used only as the Y coordinate of the wall weight
            // action record.
            double verticalPolygonCentroid = PolygonCentroidY(geometry.Outline);
            // Moment of the wall weight about the base centre, from its distance to the toe and
            // the base width; the core defines the sign.
            double wallMoment = GravityWallForceMomentCore.DownwardForceMomentAboutBaseCentroid(
                wallWeight, geometry.CentroidFromToe, action.BaseWidth);
            // Each part's moment combines its downward component at the point's X with its outward
            // component at the point's Y. Their sum is reported, but the parts enter the
            // combination separately.
            double activeXMomentGamma = ActiveMomentAboutBaseCentroid(aggregateGammaHorizontal, aggregateGammaDownward, gammaPoint, action.BaseWidth);
            double activeXMomentQ = ActiveMomentAboutBaseCentroid(aggregateQHorizontal, aggregateQDownward, qPoint, action.BaseWidth);
            double activeXMomentTotal = activeXMomentGamma + activeXMomentQ;
            // From here the order of these calls is the order of items in the result.
            AddProjectValue(items, "墙体面积", geometry.Area, "m²/m", "GEO-POLYGON-001", session, true);
            AddProjectValue(items, "墙体形心距墙趾", geometry.CentroidFromToe, "m", "GEO-CENTROID-X-001", session, true);
            AddProjectValue(items, "墙体自重", wallWeight, "kN/m", "D30-H01-WALL-WEIGHT", session, false);
            AddCoulomb(items, "主动土压力系数 Ka", ka.CoefficientKa, session, true);
            // Adds one item per Coulomb trace intermediate. The formula id is suffixed with the
            // upper-cased intermediate id so each item stays distinct.
            foreach (CoulombTraceValue intermediate in ka.CoefficientKa.Trace.IntermediateValues)
                AddProjectValue(items, "Coulomb中间量 " + intermediate.Id, intermediate.Value, intermediate.Unit,
                    "D30-H01-COULOMB-TRACE-" + intermediate.Id.ToUpperInvariant(), session, true);
            AddCoulomb(items, "填土自重主动压力 Pγ", ka.SoilWeightThrust, session, false);
            AddCoulomb(items, "均布荷载主动压力 Pq", ka.SurchargeThrust, session, false);
            AddCoulomb(items, "主动土压力合力 Pa", ka.TotalThrust, session, false);
            AddCoulomb(items, "主动土压力作用高度", ka.ApplicationHeight, session, true);
            AddCoulomb(items, "主动土压力水平分量 Ex", ka.HorizontalOutwardMagnitude, session, false);
            AddCoulomb(items, "主动土压力竖向分量 Ey", ka.VerticalDownwardMagnitude, session, false);
            AddProjectValue(items, "土压力作用点 X", activeTotalPoint.X, "m", "T198-ACTION-POINT-X", session, true);
            AddProjectValue(items, "土压力作用点 Y", activeTotalPoint.Y, "m", "T198-ACTION-POINT-Y", session, true);
            AddProjectValue(items, "墙重对基底中心力矩", wallMoment, "kN.m/m", "T198-MOMENT-WALL-BASE-CENTROID", session, true);
            AddProjectValue(items, "土压力对基底中心力矩", activeXMomentTotal, "kN.m/m", "T198-MOMENT-EARTH-BASE-CENTROID", session, true);
            // Earth-pressure effects contribute only their downward components as force, while
            // their moments include both components. Wall weight and the soil part are always
            // permanent.
            List<D30FoundationEffect> effects = new List<D30FoundationEffect>
            {
                new D30FoundationEffect("WALL-WEIGHT", D30EffectKind.VerticalPermanent, D30ActionKind.Permanent, session.ValueBasis,
                    new D30Force(wallWeight), new D30Moment(wallMoment), "JTG D30-2015 H.0.1 wall self-weight", session.SourceId, session.CombinationId),
                new D30FoundationEffect("ACTIVE-EARTH-PGAMMA", D30EffectKind.ActiveEarthPressure, D30ActionKind.Permanent, session.ValueBasis,
                    new D30Force(aggregateGammaDownward), new D30Moment(activeXMomentGamma),
                    "JTG D30-2015 H.0.1 Coulomb soil-weight active pressure", session.SourceId, session.CombinationId)
            };
            // The surcharge enters as a variable effect only for a positive q. At zero no effect
            // is added, and its action record becomes not applicable.
            if (input.UniformSurcharge > 0d)
                effects.Add(new D30FoundationEffect("ACTIVE-EARTH-PQ", D30EffectKind.ActiveEarthPressure, D30ActionKind.Variable, session.ValueBasis,
                    new D30Force(aggregateQDownward), new D30Moment(activeXMomentQ),
                    "JTG D30-2015 H.0.1 horizontal uniform-surcharge active pressure", session.SourceId, session.CombinationId));
            // The core applies the chosen combination to the effects, returning vertical and
            // moment resultants plus the factor it applied to each effect id.
            D30FoundationCombinationResult foundation = HighwayGravityWallD30Core.CombineFoundationEffects(effects, session.CombinationId);
            // Records are built after combining because each needs the factor applied to its
            // effect id.
            IList<GravityWallActionRecord> actionRecords = BuildActionRecords(
                session, wallWeight, geometry.CentroidFromToe, verticalPolygonCentroid,
                aggregateGammaHorizontal, aggregateGammaDownward, gammaPoint,
                aggregateQHorizontal, aggregateQDownward, qPoint,
                input.UniformSurcharge > 0d, foundation.AppliedEffects);
            foreach (GravityWallActionRecord record in actionRecords) AddActionRecord(items, record);
            AddD30(items, "基底竖向合力 Nd", foundation.VerticalResultant, session, false);
            AddD30(items, "基底中心合力矩 Md", foundation.MomentResultant, session, true);
            // If either resultant is not determinable, no pressure, sliding or overturning is
            // attempted and every remaining check, bearing included, is listed as not
            // determinable. Action records are still returned.
            if (foundation.VerticalResultant.Status != D30ResultStatus.Determined || foundation.MomentResultant.Status != D30ResultStatus.Determined)
            {
                string foundationReason = foundation.VerticalResultant.Reason + " " + foundation.MomentResultant.Reason;
                // The eccentricity/pressure and overturning items carry both resultant reasons
                // joined by a space.
                AddCannot(items, "基底偏心/基压", "D30-H02-1-4", "-", session, foundationReason, "H.0.2-1 to H.0.2-4");
                AddCannot(items, "抗滑稳定", "D30-H02-6", "-", session, "基底竖向合力Nd无法判定；抗滑计算不使用替代值。", "H.0.2-6");
                AddCannot(items, "抗倾覆稳定", "D30-H02-8", "-", session, foundationReason, "H.0.2-8");
                AddCannot(items, "地基承载力", "D30-H02-BEARING", "kPa", session, foundationReason, "H.0.2(3)");
                AddCannot(items, "墙身材料强度 Ra/墙身强度", "D30-H03-2-3", "-", session, "Ra及现行材料规范桥接未闭合。", "H.0.3-2/H.0.3-3");
                AddCannot(items, "整体稳定", "D30-H02-GLOBAL-STABILITY", "-", session, "整体稳定搜索算法未闭合。", "H.0.2(7)");
                AddCannot(items, "总体规范符合性", "D30-OVERALL-COMPLIANCE", "-", session, "仅部分单项闭合，不生成总体结论。", "partial scope only");
                return Result(geometry, input, snapshot, applicability, combination, items,
                    "基底效应组合无法判定。" + PartialScopeNotice, actionRecords);
            }
            // With no kind set, the enum default is passed; the bearing comparison is reported
            // only when an approved capacity exists.
            D30FoundationKind foundationKind = session.FoundationKind.GetValueOrDefault();
            // Pressure results depend only on the two resultants, the base width, the foundation
            // kind and the approved capacity.
            D30FoundationPressureResult pressure = HighwayGravityWallD30Core.CalculateFoundationPressure(
                new D30Force(foundation.VerticalResultant.Value.Value), new D30Moment(foundation.MomentResultant.Value.Value),
                new D30Length(action.BaseWidth), foundationKind, session.ApprovedBearingCapacity, session.CombinationId);
            AddD30(items, "基底偏心距 e", pressure.Eccentricity, session, true);
            AddD30(items, "墙趾基压", pressure.ToePressure, session, false);
            AddD30(items, "墙踵基压", pressure.HeelPressure, session, false);
            AddD30(items, "基底受压长度", pressure.CompressionLength, session, true);
            AddD30Check(items, "基底偏心限值", pressure.EccentricityCheck, session);
            // Bearing is compared only against a project-approved allowable value. Without one,
            // just that item is not determinable and the other checks still proceed.
            if (session.HasApprovedBearingCapacity)
            {
                AddApprovedBearingCapacity(items, session);
                AddApprovedBearingCheck(items, pressure.BearingCheck, session);
            }
            else
            {
                // No table lookup or increase factor is applied in place of a missing approved
                // value.
                AddCannot(items, "地基承载力", "D30-H02-BEARING", "kPa", session,
                    "未提供FoundationType、项目审定最终允许承载力及来源；仅该承载比较无法判定，不自动查规范表或采用提高系数。", "H.0.2(3)");
            }
            // Sliding uses the Coulomb components rather than the per-part split, with zero
            // passive resistance and the resolved base inclination.
            D30SlidingResult sliding = HighwayGravityWallD30Core.CalculateSliding(new D30SlidingInput
            {
                Combination = session.Combination,
                CombinationId = session.CombinationId,
                Gravity = new D30Force(wallWeight),
                VerticalResultant = new D30Force(foundation.VerticalResultant.Value.Value),
                ActiveHorizontal = new D30Force(earthHorizontal),
                ActiveVertical = new D30Force(earthVertical),
                PassiveHorizontal = new D30Force(0d),
                BaseInclination = new D30Angle(action.BaseInclinationDegrees),
                BaseFrictionCoefficient = new D30Ratio(input.BaseFrictionCoefficient)
            });
            // The limit-state margin and check are reported only for the Standard basis; the
            // stability factor and its limit are reported for both bases.
            if (session.ValueBasis == D30ValueBasis.Standard)
            {
                AddD30(items, "抗滑极限状态裕量", sliding.LimitStateMargin, session, true);
                AddD30Check(items, "抗滑极限状态", sliding.LimitStateCheck, session);
            }
            AddD30(items, "抗滑稳定系数 Kc", sliding.StabilityFactor, session, false);
            AddD30Check(items, "抗滑稳定系数限值", sliding.StabilityCheck, session);
            // Overturning arms: the weight acts at its centroid distance from the toe, and both
            // thrust components act at the total thrust point. Passive force and arm are zero.
            D30OverturningResult overturning = HighwayGravityWallD30Core.CalculateOverturning(new D30OverturningInput
            {
                Combination = session.Combination,
                CombinationId = session.CombinationId,
                Gravity = new D30Force(wallWeight),
                ActiveHorizontal = new D30Force(earthHorizontal),
                ActiveVertical = new D30Force(earthVertical),
                PassiveHorizontal = new D30Force(0d),
                GravityArm = new D30Length(geometry.CentroidFromToe),
                ActiveVerticalArm = new D30Length(activeTotalPoint.X),
                ActiveHorizontalArm = new D30Length(activeTotalPoint.Y),
                PassiveArm = new D30Length(0d)
            });
            if (session.ValueBasis == D30ValueBasis.Standard)
            {
                AddD30(items, "抗倾覆极限状态裕量", overturning.LimitStateMargin, session, true);
                AddD30Check(items, "抗倾覆极限状态", overturning.LimitStateCheck, session);
            }
            AddD30(items, "抗倾覆稳定系数 K0", overturning.StabilityFactor, session, false);
            AddD30Check(items, "抗倾覆稳定系数限值", overturning.StabilityCheck, session);
            // These three items are never computed, so every full result lists them as not
            // determinable.
            AddCannot(items, "墙身材料强度 Ra/墙身强度", "D30-H03-2-3", "-", session, "Ra及现行材料规范桥接未闭合。", "formulas H.0.3-2 and H.0.3-3");
            AddCannot(items, "整体稳定", "D30-H02-GLOBAL-STABILITY", "-", session, "整体稳定搜索算法、地层和孔压模型未闭合。", "H.0.2(7)");
            AddCannot(items, "总体规范符合性", "D30-OVERALL-COMPLIANCE", "-", session, "仅部分单项闭合，不生成总体通过/不通过。", "partial scope only");
            return Result(geometry, input, snapshot, applicability, combination, items, PartialScopeNotice, actionRecords);
        }

        /// <summary>
        /// Collects all failed preconditions; an empty list means the closed model applies.
        /// </summary>
        private static List<string> ValidateGate(RetainingWallGeometrySnapshot geometry, RetainingWallCalculationInput input, GravityWallCalculationSessionInput session)
        {
            List<string> reasons = new List<string>();
            if (geometry.WallType != RetainingWallType.Gravity) reasons.Add("正式路径仅适用于重力式；衡重式未接入。");
            if (geometry.Height > 12d) reasons.Add("墙高超过12m，按D30需要专项论证，本路径无法判定。");
            if (!session.ClosedScopeConfirmed) reasons.Add("未显式确认均质无分层、直线墙背、单一坡面、无局部/非均布荷载及主动极限状态。");
            if (!session.NoSeismicConfirmed) reasons.Add("未显式确认无地震作用；地震工况未闭合。");
            if (input.WaterEnabled) reasons.Add("水位/渗流工况未闭合，必须关闭水位。");
            // Cohesion must be finite and exactly zero: NaN fails the first test and any nonzero
            // value fails the second.
            if (!IsFinite(session.CohesionKiloPascals) || session.CohesionKiloPascals != 0d) reasons.Add("本核心只允许显式输入c=0的无黏性土。");
            if (!KnownCombination(session.Combination)) reasons.Add("组合仅允许I、II、III或施工阶段。");
            if (session.ValueBasis != D30ValueBasis.Standard && session.ValueBasis != D30ValueBasis.Design) reasons.Add("作用值basis必须显式选择Standard或Design。");
            // Whitespace-only source ids are rejected along with null and empty ones.
            if (string.IsNullOrEmpty(session.SourceId) || session.SourceId.Trim().Length == 0) reasons.Add("必须输入非空工程参数来源ID。");
            // The core combination check runs only for a known kind, so an unknown kind yields one
            // reason rather than two.
            if (KnownCombination(session.Combination))
            {
                ValidateCombinationGate(input, session, reasons);
            }
            return reasons;
        }

        private static void ValidateCombinationGate(RetainingWallCalculationInput input, GravityWallCalculationSessionInput session, IList<string> reasons)
        {
            // The request declares a basic variable action only when surcharge is positive; no
            // other variable or accidental action is ever declared.
            D30CheckResult combinationResult = HighwayGravityWallD30Core.ValidateCombination(new D30CombinationRequest(session.Combination, session.CombinationId)
            {
                HasBasicVariableAction = input.UniformSurcharge > 0d,
                HasOtherVariableAction = false,
                HasAccidentalAction = false
            });
            // Any status other than Pass, not only Fail, blocks the calculation.
            if (combinationResult.Status != D30ResultStatus.Pass) reasons.Add("D30荷载组合门禁未通过：" + combinationResult.Reason);
            if (session.Combination == D30CombinationKind.III)
            {
                reasons.Add("组合III缺少其他可变作用或偶然作用的数值与来源，本会话无法判定。");
            }
            if (session.Combination == D30CombinationKind.Construction)
            {
                reasons.Add("施工阶段缺少施工专用作用输入及其来源，本会话无法判定。");
            }
        }

        /// <summary>
        /// Builds the single combination record attached to every result.
        /// </summary>
        private static WallCalculationCombination Combination(GravityWallCalculationSessionInput session, bool gatePassed)
        {
            // Combination II lists the surcharge effect id alongside the two permanent ids; every
            // other kind lists only the permanent two.
            string[] active = session.Combination == D30CombinationKind.II
                ? new[] { "WALL-WEIGHT", "ACTIVE-EARTH-PGAMMA", "ACTIVE-EARTH-PQ" }
                : new[] { "WALL-WEIGHT", "ACTIVE-EARTH-PGAMMA" };
            return new WallCalculationCombination(
                session.CombinationId,
                "D30 combination " + session.Combination,
                gatePassed ? WallCalculationResultStatus.CannotDetermine : WallCalculationResultStatus.CannotDetermine,
                active,
                new[] { Standard("H.0.1/H.0.2") },
                gatePassed
                    ? "Selected combination drives only the currently closed checks; no overall conclusion."
                    : "Input/model gate did not pass.");
        }

        /// <summary>
        /// Every exit funnels through here. Early exits leave actions null, and the combination is
        /// wrapped as a one-element array.
        /// </summary>
        private static RetainingWallCalculationResult Result(RetainingWallGeometrySnapshot geometry, RetainingWallCalculationInput input, RetainingWallEngineeringInputSnapshot snapshot, WallApplicabilityResult applicability, WallCalculationCombination combination, IList<RetainingWallCalculationResultItem> items, string notice, IList<GravityWallActionRecord> actions = null)
        {
            return new RetainingWallCalculationResult(geometry, input, items, notice, snapshot, applicability,
                new[] { combination }, true, actions);
        }

        /// <summary>
        /// Sums two moments about the base centre: the downward part at the point's horizontal
        /// distance and the outward part at the point's height. Signs follow the core's
        /// conventions.
        /// </summary>
        private static double ActiveMomentAboutBaseCentroid(double outwardForce, double downwardForce, Point2D forcePoint, double baseWidth)
        {
            return GravityWallForceMomentCore.DownwardForceMomentAboutBaseCentroid(
                       downwardForce, forcePoint.X, baseWidth)
                 + GravityWallForceMomentCore.OutwardForceMomentAboutBaseCentroid(
                       outwardForce, forcePoint.Y);
        }

        /// <summary>
        /// Shoelace centroid height. The loop pairs each point with the next and does not wrap, so
        /// the closing edge counts only when the outline repeats its first point at the end.
        /// </summary>
        private static double PolygonCentroidY(IList<Point2D> outline)
        {
            double twiceArea = 0d;
            double momentTerm = 0d;
            for (int index = 0; index < outline.Count - 1; index++)
            {
                Point2D a = outline[index];
                Point2D b = outline[index + 1];
                // Cross term of edge a→b. Its sum is twice the signed area, and weighting it by
                // a.Y+b.Y builds the first moment about the X axis.
                double cross = a.X * b.Y - b.X * a.Y;
                twiceArea += cross;
                momentTerm += (a.Y + b.Y) * cross;
            }
            // Rejects degenerate or non-finite outlines by throwing; because this runs after the
            // gate, the exception leaves Calculate.
            if (!IsFinite(twiceArea) || Math.Abs(twiceArea) < 1e-12)
                throw new InvalidOperationException("Wall polygon centroid is outside the finite non-zero-area domain.");
            // Dividing by 3·(2A) gives the centroid height, and orientation cancels since both
            // sums flip sign. For the unit square (0,0),(1,0),(1,1),(0,1),(0,0), twiceArea is 2
            // and momentTerm is 3, so the centroid height is 3/6 = 0.5.
            double centroidY = momentTerm / (3d * twiceArea);
            if (!IsFinite(centroidY)) throw new InvalidOperationException("Wall polygon centroid is not finite.");
            return centroidY;
        }

        /// <summary>
        /// Always returns three read-only records in a fixed order: wall weight, soil thrust,
        /// surcharge thrust.
        /// </summary>
        private static IList<GravityWallActionRecord> BuildActionRecords(GravityWallCalculationSessionInput session, double wallWeight, double wallPointX, double wallPointY,
            double soilEx, double soilEy, Point2D soilPoint, double surchargeEx, double surchargeEy, Point2D surchargePoint, bool surchargeApplied, IList<D30AppliedFoundationEffect> appliedEffects)
        {
            // Forces are negated into the record convention, where outward horizontal and downward
            // vertical components are negative; the wall weight has no horizontal part.
            return new List<GravityWallActionRecord>
            {
                AppliedAction("WALL-WEIGHT", "墙体自重 W", "D30-H01-WALL-WEIGHT", D30ActionKind.Permanent,
                    0, -wallWeight, wallPointX, wallPointY, "H.0.1 wall self-weight", session, appliedEffects),
                AppliedAction("ACTIVE-EARTH-PGAMMA", "填土自重主动压力 Pγ", "D30-H01-COULOMB-PGAMMA", D30ActionKind.Permanent,
                    -soilEx, -soilEy, soilPoint.X, soilPoint.Y, "H.0.1 Coulomb soil-weight active pressure", session, appliedEffects),
                surchargeApplied
                 ? AppliedAction("ACTIVE-EARTH-PQ", "均布荷载主动压力 Pq", "D30-H01-COULOMB-PQ-LEVEL", D30ActionKind.Variable,
                    -surchargeEx, -surchargeEy, surchargePoint.X, surchargePoint.Y, "H.0.1 horizontal uniform-surcharge active pressure", session, appliedEffects)
                 : new GravityWallActionRecord("ACTIVE-EARTH-PQ", "均布荷载主动压力 Pq", "D30-H01-COULOMB-PQ-LEVEL",
                    session.ValueBasis, D30ActionKind.Variable, null, null, null, null, null,
                    "H.0.1 horizontal uniform-surcharge active pressure", session.SourceId, session.CombinationId,
                    WallCalculationResultStatus.NotApplicable,
                    "Combination I requires q=0; the surcharge action is not applied.")
            }.AsReadOnly();
        }

        /// <summary>
        /// Values are kept only if the combination returned a finite factor for this id; otherwise
        /// every number is null and the status is not determinable.
        /// </summary>
        private static GravityWallActionRecord AppliedAction(string id, string name, string formulaId, D30ActionKind actionKind,
            double forceX, double forceY, double pointX, double pointY, string sourceClause, GravityWallCalculationSessionInput session, IList<D30AppliedFoundationEffect> effects)
        {
            double factor;
            if (!TryAppliedFactor(effects, id, out factor))
                return new GravityWallActionRecord(id, name, formulaId, session.ValueBasis, actionKind,
                    null, null, null, null, null, sourceClause, session.SourceId, session.CombinationId,
                    WallCalculationResultStatus.CannotDetermine,
                    "The D30 combination did not return a provenance-complete applied effect.");
            return new GravityWallActionRecord(id, name, formulaId, session.ValueBasis, actionKind,
                forceX, forceY, pointX, pointY, factor,
                sourceClause, session.SourceId, session.CombinationId, WallCalculationResultStatus.PrototypeUnverified,
                "Calculated action value; not a pass/fail conclusion.");
        }

        /// <summary>
        /// Searches by exact ordinal id and the first match decides. A non-finite factor counts as
        /// missing, although it is still written to the out value.
        /// </summary>
        private static bool TryAppliedFactor(IList<D30AppliedFoundationEffect> effects, string id, out double factor)
        {
            for (int index = 0; index < effects.Count; index++)
                if (string.Equals(effects[index].Id, id, StringComparison.Ordinal))
                {
                    factor = effects[index].Factor;
                    return IsFinite(factor);
                }
            factor = 0d;
            return false;
        }

        private static void AddActionRecord(IList<RetainingWallCalculationResultItem> items, GravityWallActionRecord action)
        {
            // Magnitude is the length of the force vector; for example, Fx = -30 and Fy = -40 give
            // 50. Records without forces get a null magnitude.
            double? magnitude = action.ForceX.HasValue ? Math.Sqrt(action.ForceX.Value * action.ForceX.Value + action.ForceY.Value * action.ForceY.Value) : (double?)null;
            // Numbers use round-trip format and invariant culture so the text reproduces the exact
            // doubles regardless of locale. Records without values show their reason instead.
            string status = action.ForceX.HasValue
                ? "ActionKind=" + action.ActionKind + "; ValueBasis=" + action.ValueBasis
                    + "; Fx=" + action.ForceX.Value.ToString("R", CultureInfo.InvariantCulture)
                    + "; Fy=" + action.ForceY.Value.ToString("R", CultureInfo.InvariantCulture)
                    + "; PointX=" + action.ApplicationPointX.Value.ToString("R", CultureInfo.InvariantCulture)
                    + "; PointY=" + action.ApplicationPointY.Value.ToString("R", CultureInfo.InvariantCulture)
                    + "; AppliedFactor=" + action.AppliedFactor.Value.ToString("R", CultureInfo.InvariantCulture)
                    + "; Per metre of wall: +X from toe into fill, +Y upward; outward Fx and downward Fy are negative."
                : action.Reason + " AppliedFactor=<null>.";
            // The status label separates not applicable and not determinable; every other status
            // gets the computed, non-judging label.
            items.Add(new RetainingWallCalculationResultItem("作用记录 " + action.Name, magnitude, "kN/m", action.FormulaId,
                WallCalculationSourceStatus.CurrentStandard, action.Status,
                action.Status == WallCalculationResultStatus.NotApplicable ? "不适用" : action.Status == WallCalculationResultStatus.CannotDetermine ? "无法判定" : "已计算/非判定",
                status, new WallTraceMetadata(action.FormulaId, "kN/m", new[] { Standard(action.SourceClause) },
                    new[]
                    {
                        new WallParameterSource(WallParameterSourceKind.ProjectInput, action.SourceId,
                            "Explicit session-only engineering input; basis=" + action.ValueBasis + "."),
                        new WallParameterSource(WallParameterSourceKind.StandardClause, "T196-T195-CLOSED-SCOPE", action.SourceClause)
                    }, action.CombinationId, false)));
        }

        /// <summary>
        /// Used when nothing can be computed: each of the eight headline items is marked not
        /// determinable with the same reason.
        /// </summary>
        private static void AddBlockedItems(IList<RetainingWallCalculationResultItem> items, GravityWallCalculationSessionInput session, string reason)
        {
            AddCannot(items, "主动土压力", "D30-H01-COULOMB-PA-ACTIVE", "kN/m", session, reason, "H.0.1");
            AddCannot(items, "抗滑稳定", "D30-H02-6", "-", session, reason, "H.0.2-6");
            AddCannot(items, "抗倾覆稳定", "D30-H02-8", "-", session, reason, "H.0.2-8");
            AddCannot(items, "基底偏心/基压", "D30-H02-1-4", "-", session, reason, "H.0.2-1 to H.0.2-4");
            AddCannot(items, "地基承载力", "D30-H02-BEARING", "kPa", session, reason, "H.0.2(3)");
            AddCannot(items, "墙身材料强度 Ra/墙身强度", "D30-H03-2-3", "-", session, reason, "H.0.3-2/H.0.3-3");
            AddCannot(items, "整体稳定", "D30-H02-GLOBAL-STABILITY", "-", session, reason, "H.0.2(7)");
            AddCannot(items, "总体规范符合性", "D30-OVERALL-COMPLIANCE", "-", session, reason, "partial scope only");
        }

        /// <summary>
        /// Value, unit, formula and status all come from the Coulomb scalar, and the trace's
        /// combination id is the scalar's own rather than the session's.
        /// </summary>
        private static void AddCoulomb(IList<RetainingWallCalculationResultItem> items, string name, CoulombScalarResult value, GravityWallCalculationSessionInput session, bool intermediate)
        {
            WallTraceMetadata trace = new WallTraceMetadata(value.Trace.FormulaId, value.Trace.Unit, new[] { Standard(value.Trace.Clause) }, Sources(session, value.Trace.Source), value.Trace.CombinationId, intermediate);
            AddScalar(items, name, value.Value, value.Trace.Unit, value.Trace.FormulaId, value.Status, value.Reason, trace);
        }

        private static void AddD30(IList<RetainingWallCalculationResultItem> items, string name, D30ScalarResult value, GravityWallCalculationSessionInput session, bool intermediate)
        {
            WallTraceMetadata trace = Trace(value.Trace, session, intermediate);
            AddScalar(items, name, value.Value, value.Trace.Unit, value.Trace.FormulaId, value.Status, value.Reason, trace);
        }

        /// <summary>
        /// Pass and Fail map directly; any other core status becomes not determinable and drops the
        /// actual value.
        /// </summary>
        private static void AddD30Check(IList<RetainingWallCalculationResultItem> items, string name, D30CheckResult value, GravityWallCalculationSessionInput session)
        {
            WallCalculationResultStatus status = value.Status == D30ResultStatus.Pass ? WallCalculationResultStatus.Pass :
                value.Status == D30ResultStatus.Fail ? WallCalculationResultStatus.Fail : WallCalculationResultStatus.CannotDetermine;
            items.Add(new RetainingWallCalculationResultItem(name,
                status == WallCalculationResultStatus.CannotDetermine ? (double?)null : value.Actual,
                value.Trace.Unit, value.Trace.FormulaId, WallCalculationSourceStatus.CurrentStandard, status,
                status == WallCalculationResultStatus.Fail ? "不通过" : status == WallCalculationResultStatus.Pass ? "通过" : "无法判定",
                value.Reason, Trace(value.Trace, session, false)));
        }

        /// <summary>
        /// Project-derived figures are never judged: they carry the prototype status and a
        /// project-specific source tag.
        /// </summary>
        private static void AddProjectValue(IList<RetainingWallCalculationResultItem> items, string name, double value, string unit, string formulaId, GravityWallCalculationSessionInput session, bool intermediate)
        {
            items.Add(new RetainingWallCalculationResultItem(name, value, unit, formulaId,
                WallCalculationSourceStatus.ProjectSpecific, WallCalculationResultStatus.PrototypeUnverified,
                "已计算/非判定", "由只读RDWALL几何快照和显式会话输入计算。",
                new WallTraceMetadata(formulaId, unit, new[] { Standard("H.0.1 geometry/action mapping") }, Sources(session, "RDWALL read-only geometry snapshot"), session.CombinationId, intermediate)));
        }

        /// <summary>
        /// Reads ApprovedBearingCapacity.Value, so it is called only under
        /// HasApprovedBearingCapacity.
        /// </summary>
        private static void AddApprovedBearingCapacity(IList<RetainingWallCalculationResultItem> items, GravityWallCalculationSessionInput session)
        {
            string reason = "项目审定且适用于当前组合的最终允许值；未自动查表，未乘提高系数。 FoundationType=" + session.FoundationKind
                            + "; Source=" + session.ApprovedBearingCapacitySource + ".";
            items.Add(new RetainingWallCalculationResultItem("项目审定允许承载力", session.ApprovedBearingCapacity.Value.KiloPascals,
                "kPa", "PROJECT-APPROVED-ALLOWABLE-BEARING", WallCalculationSourceStatus.ProjectSpecific,
                WallCalculationResultStatus.PrototypeUnverified, "项目审定值/非判定", reason,
                new WallTraceMetadata("PROJECT-APPROVED-ALLOWABLE-BEARING", "kPa", new[] { Standard("H.0.2(3) comparison input") },
                    new[] { new WallParameterSource(WallParameterSourceKind.ProjectInput, session.ApprovedBearingCapacitySource, reason) },
                    session.CombinationId, false)));
        }

        /// <summary>
        /// Same status mapping as AddD30Check, but the source is the project's approval source
        /// instead of the standard-clause pair.
        /// </summary>
        private static void AddApprovedBearingCheck(IList<RetainingWallCalculationResultItem> items, D30CheckResult value, GravityWallCalculationSessionInput session)
        {
            WallCalculationResultStatus status = value.Status == D30ResultStatus.Pass ? WallCalculationResultStatus.Pass :
                value.Status == D30ResultStatus.Fail ? WallCalculationResultStatus.Fail : WallCalculationResultStatus.CannotDetermine;
            items.Add(new RetainingWallCalculationResultItem("地基承载力",
                status == WallCalculationResultStatus.CannotDetermine ? (double?)null : value.Actual,
                value.Trace.Unit, value.Trace.FormulaId, WallCalculationSourceStatus.ProjectSpecific, status,
                status == WallCalculationResultStatus.Fail ? "不通过" : status == WallCalculationResultStatus.Pass ? "通过" : "无法判定",
                value.Reason, new WallTraceMetadata(value.Trace.FormulaId, value.Trace.Unit, new[] { Standard(value.Trace.Clause) },
                    new[] { new WallParameterSource(WallParameterSourceKind.ProjectInput, session.ApprovedBearingCapacitySource, "项目审定且适用于当前组合的最终允许值；未自动查表，未乘提高系数。") },
                    session.CombinationId, false)));
        }

        /// <summary>
        /// A determined value becomes an unverified computed figure; any other status nulls the
        /// value and marks it not determinable.
        /// </summary>
        private static void AddScalar(IList<RetainingWallCalculationResultItem> items, string name, double? value, string unit, string formulaId, D30ResultStatus status, string reason, WallTraceMetadata trace)
        {
            WallCalculationResultStatus mapped = status == D30ResultStatus.Determined ? WallCalculationResultStatus.PrototypeUnverified : WallCalculationResultStatus.CannotDetermine;
            items.Add(new RetainingWallCalculationResultItem(name, status == D30ResultStatus.Determined ? value : null, unit, formulaId,
                WallCalculationSourceStatus.CurrentStandard, mapped,
                status == D30ResultStatus.Determined ? "已计算/非判定" : "无法判定", reason, trace));
        }

        /// <summary>
        /// The reason also serves as the description of the clause source in the trace.
        /// </summary>
        private static void AddCannot(IList<RetainingWallCalculationResultItem> items, string name, string formulaId, string unit, GravityWallCalculationSessionInput session, string reason, string clause)
        {
            items.Add(new RetainingWallCalculationResultItem(name, null, unit, formulaId,
                WallCalculationSourceStatus.CurrentStandard, WallCalculationResultStatus.CannotDetermine,
                "无法判定", reason, new WallTraceMetadata(formulaId, unit, new[] { Standard(clause) }, Sources(session, reason), session.CombinationId, false)));
        }

        private static WallTraceMetadata Trace(D30FormulaTrace trace, GravityWallCalculationSessionInput session, bool intermediate)
        {
            return new WallTraceMetadata(trace.FormulaId, trace.Unit, new[] { Standard(trace.Clause) }, Sources(session, trace.Source), trace.CombinationId, intermediate);
        }

        /// <summary>
        /// Every reference names the same standard code; only the clause varies.
        /// </summary>
        private static WallStandardReference Standard(string clause)
        {
            return new WallStandardReference("JTG-D30", "2015", clause, "公路路基设计规范；Coulomb数学约定按T196证据链补齐。");
        }

        /// <summary>
        /// Every trace gets two sources: the session's project input with its value basis, and the
        /// closed-scope clause with the given description.
        /// </summary>
        private static IList<WallParameterSource> Sources(GravityWallCalculationSessionInput session, string description)
        {
            return new[]
            {
                new WallParameterSource(WallParameterSourceKind.ProjectInput, session.SourceId, "Explicit session-only engineering input; basis=" + session.ValueBasis + "."),
                new WallParameterSource(WallParameterSourceKind.StandardClause, "T196-T195-CLOSED-SCOPE", description)
            };
        }

        private static bool KnownCombination(D30CombinationKind value) { return value == D30CombinationKind.I || value == D30CombinationKind.II || value == D30CombinationKind.III || value == D30CombinationKind.Construction; }
        /// <summary>
        /// Excludes NaN and both infinities.
        /// </summary>
        private static bool IsFinite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }
}
