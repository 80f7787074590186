/*
 * Turns a wall geometry snapshot and calculation inputs into an ordered list of labelled result
 * items plus a note, all tagged as unverified prototype values. Calculate validates the inputs,
 * then either runs a horizontal-backfill Rankine chain for non-balanced walls, or, for balanced
 * walls, reports only geometry and self-weight while the safety-related items carry null values.
 * Every numeric item passes through Add or AddTraceable, which throw on NaN or infinite values, so
 * one bad intermediate aborts the whole result. The session input class holds cohesion,
 * combination and confirmation flags, and requires foundation kind, bearing capacity and its
 * source to arrive together.
 */
using System;
using System.Collections.Generic;

namespace CadRoadReferenceCenterline.RetainingWall
{
    /// <summary>
    /// 原型计算器。数值仅用于界面链验证，不用于任何工程判定。
    /// </summary>
    public sealed class RetainingWallPrototypeCalculator
    {
        /// <summary>
        /// Attached to every numeric item and placed at the start of both result notes, so no value
        /// is shown without this disclaimer.
        /// </summary>
        public const string FixedSafetyNotice =
            "未经规范校核、不得用于工程。所有数值仅用于界面和计算链验证，禁止作为工程安全、合规或通过结论。";

        public RetainingWallCalculationResult Calculate(RetainingWallGeometrySnapshot geometry, RetainingWallCalculationInput input)
        {
            if (geometry == null) throw new ArgumentNullException("geometry");
            if (input == null) throw new ArgumentNullException("input");
            // Validate gets the snapshot height and runs before the wall-type branch, so balanced
            // walls pass the same checks even though that path only uses the wall unit weight.
            input.Validate(geometry.Height);

            if (geometry.WallType == Domain.RetainingWallType.Balanced)
            {
                return CalculateBalancedGeometryOnly(geometry, input);
            }

            double phi = input.FillFrictionAngleDegrees * Math.PI / 180.0;
            // Rankine active coefficient Ka = tan²(45° − φ/2); for φ = 30° this is tan²(30°) ≈
            // 0.333.
            double ka = Math.Pow(Math.Tan(Math.PI / 4.0 - phi / 2.0), 2);
            // Triangular earth-pressure resultant 0.5·Ka·γ·H²; Ka 0.333, γ 18 and H 5 give about
            // 75 kN/m.
            double rankineEarthThrust = 0.5 * ka * input.FillUnitWeight * geometry.Height * geometry.Height;
            // A uniform surcharge gives a rectangular pressure diagram, so its resultant is
            // Ka·q·H.
            double rankineSurchargeThrust = ka * input.UniformSurcharge * geometry.Height;
            // With water disabled the level is forced to 0, which zeroes both the water thrust and
            // its moment.
            double waterLevel = input.WaterEnabled ? input.WaterLevel : 0.0;
            // 4.905 is 0.5·γw, so the resultant is 0.5·9.81·hw²; hw 2 m gives 19.62 kN/m.
            double waterThrust = 4.905 * waterLevel * waterLevel; // γw=9.81 kN/m³
            double activeThrust = rankineEarthThrust + rankineSurchargeThrust + waterThrust;

            // Each resultant acts at the centroid of its pressure diagram above the base: H/3 for
            // the earth triangle, H/2 for the surcharge rectangle and hw/3 for the water triangle.
            double overturningMoment = rankineEarthThrust * geometry.Height / 3.0
                + rankineSurchargeThrust * geometry.Height / 2.0
                + waterThrust * waterLevel / 3.0;

            // Self-weight per metre run is the only resisting force; its lever arm is the centroid
            // distance from the toe.
            double wallWeight = geometry.Area * input.WallUnitWeight;
            double resistingMoment = wallWeight * geometry.CentroidFromToe;
            // Zero thrust or zero moment yields null instead of a division, and AddNullable then
            // records that factor as not implemented.
            double? slidingFactor = activeThrust == 0.0 ? (double?)null : input.BaseFrictionCoefficient * wallWeight / activeThrust;
            double? overturningFactor = overturningMoment == 0.0 ? (double?)null : resistingMoment / overturningMoment;

            // Net moment over weight locates the resultant from the toe: resisting 300,
            // overturning 100 and weight 200 put it 1.0 m from the toe. A zero weight makes this
            // non-finite, and the Add for eccentricity then throws.
            double placementBendingEccentricity = (resistingMoment - overturningMoment) / wallWeight;
            // Eccentricity is taken from the base centre: base width 3 m with the resultant 1.0 m
            // from the toe gives e = 0.5 m.
            double eccentricity = geometry.BaseWidth / 2.0 - placementBendingEccentricity;
            double averageBase = wallWeight / geometry.BaseWidth;
            // Linear base pressure (W/B)(1 ± 6e/B); continuing the example, an average of 200/3 ≈
            // 66.7 kPa gives about 133 kPa maximum and 0 minimum.
            double maxBase = averageBase * (1.0 + 6.0 * eccentricity / geometry.BaseWidth);
            double minBase = averageBase * (1.0 - 6.0 * eccentricity / geometry.BaseWidth);
            // A zero bearing capacity makes this ratio non-finite, and its Add call throws.
            double bearingRatio = maxBase / input.FoundationBearingCapacity;

            // Items are appended in display order, and a throw from any Add leaves no result at
            // all.
            var items = new List<RetainingWallCalculationResultItem>();
            Add(items, "计算几何墙高", geometry.Height, "m", "GEO-SNAPSHOT-001");
            Add(items, "计算几何面积", geometry.Area, "m²/m", "GEO-POLYGON-001");
            Add(items, "墙体自重", wallWeight, "kN/m", "PROTO-WEIGHT-001");
            Add(items, "主动土压力系数", ka, "-", "PROTO-RANKINE-H-001");
            Add(items, "主动土压力合力", activeThrust, "kN/m", "PROTO-RANKINE-H-001");
            Add(items, "水压力", waterThrust, "kN/m", "PROTO-WATER-001");
            AddNullable(items, "抗滑稳定系数", slidingFactor, "-", "PROTO-SLIDE-001");
            AddNullable(items, "抗倾覆稳定系数", overturningFactor, "-", "PROTO-OVERTURN-001");

            Add(items, "基底偏心距", eccentricity, "m", "PROTO-BASE-RESULTANT-001");
            Add(items, "基底最大应力", maxBase, "kPa", "PROTO-BASE-LINEAR-001");
            Add(items, "基底最小应力", minBase, "kPa", "PROTO-BASE-LINEAR-001");
            Add(items, "地基承载力利用比", bearingRatio, "-", "PROTO-BEARING-RATIO-001");

            // These four checks stay in the list with null values so they show as unimplemented
            // rather than vanishing.
            NotImplemented(items, "墙身强度", "WALL-STRENGTH-PENDING");
            NotImplemented(items, "基础强度/配筋", "FOUNDATION-STRENGTH-PENDING");
            NotImplemented(items, "整体稳定", "GLOBAL-STABILITY-PENDING");
            NotImplemented(items, "规范符合性", "CODE-CHECK-PENDING");

            string note = FixedSafetyNotice
                + " 原型采用水平填土 Rankine 简化式；墙背摩擦角和坡面角仅记录，尚未进入公式。"
                + " 重力式结果尚未按现行公路规范完成校核，禁止作为安全结论。";
            // The extra note is added only when water is on and says that only hydrostatic side
            // pressure is included, without buoyancy, seepage or effective unit weight.
            if (input.WaterEnabled) note += " 水位仅加入静水侧压力，未计算浮力、渗透与有效重度。";
            return new RetainingWallCalculationResult(geometry, input, items, note);
        }

        /// <summary>
        /// Emits the nine earth, water, stability and base items of the gravity path under the same
        /// names but with null values and a model-not-closed status, so both paths list the same
        /// quantities; global stability is also marked model-not-closed here.
        /// </summary>
        private static RetainingWallCalculationResult CalculateBalancedGeometryOnly(
            RetainingWallGeometrySnapshot geometry,
            RetainingWallCalculationInput input)
        {
            double wallWeight = geometry.Area * input.WallUnitWeight;
            var items = new List<RetainingWallCalculationResultItem>();
            Add(items, "计算几何墙高", geometry.Height, "m", "GEO-SNAPSHOT-001");
            Add(items, "计算几何面积", geometry.Area, "m²/m", "GEO-POLYGON-001");
            Add(items, "墙体自重", wallWeight, "kN/m", "PROTO-WEIGHT-001");
            // The per-component breakdown is optional; without it only the whole-wall area and
            // weight appear.
            if (geometry.BalancedGeometry != null)
            {
                AddBalancedGeometryItems(items, geometry.BalancedGeometry.UpperWall, "上墙", "UPPER", input.WallUnitWeight, geometry.BalancedGeometry.SegmentationNotice);
                AddBalancedGeometryItems(items, geometry.BalancedGeometry.LowerWall, "下墙", "LOWER", input.WallUnitWeight, geometry.BalancedGeometry.SegmentationNotice);
                AddBalancedGeometryItems(items, geometry.BalancedGeometry.BalanceBench, "衡重台体", "BENCH", input.WallUnitWeight, geometry.BalancedGeometry.SegmentationNotice);
            }
            ModelNotClosed(items, "主动土压力系数", "-", "BAL-EARTH-MODEL-PENDING");
            ModelNotClosed(items, "主动土压力合力", "kN/m", "BAL-EARTH-MODEL-PENDING");
            ModelNotClosed(items, "水压力", "kN/m", "BAL-WATER-MODEL-PENDING");
            ModelNotClosed(items, "抗滑稳定系数", "-", "BAL-SLIDE-MODEL-PENDING");
            ModelNotClosed(items, "抗倾覆稳定系数", "-", "BAL-OVERTURN-MODEL-PENDING");
            ModelNotClosed(items, "基底偏心距", "m", "BAL-BASE-MODEL-PENDING");
            ModelNotClosed(items, "基底最大应力", "kPa", "BAL-BASE-MODEL-PENDING");
            ModelNotClosed(items, "基底最小应力", "kPa", "BAL-BASE-MODEL-PENDING");
            ModelNotClosed(items, "地基承载力利用比", "-", "BAL-BEARING-MODEL-PENDING");
            NotImplemented(items, "墙身强度", "WALL-STRENGTH-PENDING");
            NotImplemented(items, "基础强度/配筋", "FOUNDATION-STRENGTH-PENDING");
            ModelNotClosed(items, "整体稳定", "-", "BAL-GLOBAL-MODEL-PENDING");
            NotImplemented(items, "规范符合性", "CODE-CHECK-PENDING");
            return new RetainingWallCalculationResult(geometry, input, items,
                FixedSafetyNotice
                + " 衡重式上下墙、第二破裂面、分段土压力及其后续稳定/承载模型未闭合；当前只显示几何快照与墙体自重，安全相关结果均为空。禁止输出合格/不合格。");
        }

        /// <summary>
        /// Adds area, centroid distance from toe, centroid elevation and weight for one component,
        /// with formula ids built from the suffix, such as BAL-WEIGHT-UPPER-001. The component's
        /// properties are read directly, so a null component throws.
        /// </summary>
        private static void AddBalancedGeometryItems(IList<RetainingWallCalculationResultItem> items, BalancedWallGeometryComponent component, string displayName, string formulaSuffix, double unitWeight, string note)
        {
            AddTraceable(items, displayName + "面积", component.Area, "m²/m", "BAL-GEO-POLYGON-" + formulaSuffix + "-001", note);
            AddTraceable(items, displayName + "形心距墙趾", component.CentroidFromToe, "m", "BAL-GEO-CENTROID-X-" + formulaSuffix + "-001", note);
            AddTraceable(items, displayName + "形心高程", component.CentroidElevation, "m", "BAL-GEO-CENTROID-Y-" + formulaSuffix + "-001", note);
            AddTraceable(items, displayName + "自重", component.Area * unitWeight, "kN/m", "BAL-WEIGHT-" + formulaSuffix + "-001", note);
        }

        /// <summary>
        /// Same finite-value check as Add, but appends the caller's note after the fixed safety
        /// notice.
        /// </summary>
        private static void AddTraceable(IList<RetainingWallCalculationResultItem> items, string name, double value, string unit, string formulaId, string note)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) throw new InvalidOperationException("Prototype calculation produced a non-finite value: " + name);
            items.Add(new RetainingWallCalculationResultItem(name, value, unit, formulaId, WallCalculationSourceStatus.PrototypeUnverified, "未校核", FixedSafetyNotice + " " + note));
        }

        private static void Add(IList<RetainingWallCalculationResultItem> items, string name, double value, string unit, string formulaId)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) throw new InvalidOperationException("Prototype calculation produced a non-finite value: " + name);
            items.Add(new RetainingWallCalculationResultItem(name, value, unit, formulaId, WallCalculationSourceStatus.PrototypeUnverified, "未校核", FixedSafetyNotice));
        }

        /// <summary>
        /// A null value is stored with NotImplemented status and a note that the denominator was
        /// zero, so a missing factor never shows as 0.
        /// </summary>
        private static void AddNullable(IList<RetainingWallCalculationResultItem> items, string name, double? value, string unit, string formulaId)
        {
            if (value.HasValue) Add(items, name, value.Value, unit, formulaId);
            else items.Add(new RetainingWallCalculationResultItem(name, null, unit, formulaId, WallCalculationSourceStatus.NotImplemented, "未实现", "分母为零，原型不以 0 伪装结果。"));
        }

        private static void NotImplemented(IList<RetainingWallCalculationResultItem> items, string name, string formulaId)
        {
            items.Add(new RetainingWallCalculationResultItem(name, null, "-", formulaId, WallCalculationSourceStatus.NotImplemented, "未实现", "没有经审定的计算模型；不得视为通过。"));
        }

        /// <summary>
        /// Unlike NotImplemented, the caller supplies the unit, and the status text marks the model
        /// as not closed.
        /// </summary>
        private static void ModelNotClosed(IList<RetainingWallCalculationResultItem> items, string name, string unit, string formulaId)
        {
            items.Add(new RetainingWallCalculationResultItem(name, null, unit, formulaId, WallCalculationSourceStatus.NotImplemented, "模型未闭合", "衡重式上下墙、第二破裂面或分段土压力模型未闭合；不得生成安全相关数值。"));
        }
    }

    /// <summary>
    /// 重力式计算会话输入。
    /// </summary>
    public sealed class GravityWallCalculationSessionInput
    {
        /// <summary>
        /// Builds a session with no foundation data by passing all three foundation arguments as
        /// absent, which the full constructor accepts.
        /// </summary>
        public GravityWallCalculationSessionInput(double cohesionKiloPascals, D30CombinationKind combination, D30ValueBasis valueBasis, string sourceId, bool closedScopeConfirmed, bool noSeismicConfirmed)
            : this(cohesionKiloPascals, combination, valueBasis, sourceId, closedScopeConfirmed, noSeismicConfirmed, null, null, string.Empty)
        {
        }
        /// <summary>
        /// Every check runs before any property is assigned, so invalid arguments throw before any
        /// state is set.
        /// </summary>
        public GravityWallCalculationSessionInput(double cohesionKiloPascals, D30CombinationKind combination, D30ValueBasis valueBasis, string sourceId, bool closedScopeConfirmed, bool noSeismicConfirmed, D30FoundationKind? foundationKind, D30Stress? approvedBearingCapacity, string approvedBearingCapacitySource)
        {
            bool hasFoundationKind = foundationKind.HasValue;
            bool hasBearingCapacity = approvedBearingCapacity.HasValue;
            string capacitySource = approvedBearingCapacitySource ?? string.Empty;
            // A source made only of whitespace counts as absent.
            bool hasCapacitySource = capacitySource.Trim().Length != 0;
            // Foundation kind, capacity and source must all be present or all absent; a capacity
            // without a source, for example, throws.
            if (hasFoundationKind != hasBearingCapacity || hasFoundationKind != hasCapacitySource)
            {
                throw new ArgumentException("Foundation kind, approved bearing capacity and source must be supplied together.");
            }
            if (hasFoundationKind)
            {
                // Only these two kinds pass, which also rejects integers cast to undefined enum
                // values.
                if (foundationKind.Value != D30FoundationKind.SoilOrMasonry && foundationKind.Value != D30FoundationKind.Rock)
                {
                    throw new ArgumentOutOfRangeException("foundationKind");
                }
                // The capacity must be finite and strictly greater than zero.
                if (!IsFinite(approvedBearingCapacity.Value.KiloPascals) || approvedBearingCapacity.Value.KiloPascals <= 0.0)
                {
                    throw new ArgumentOutOfRangeException("approvedBearingCapacity");
                }
            }
            CohesionKiloPascals = cohesionKiloPascals;
            Combination = combination;
            ValueBasis = valueBasis;
            // A null source id becomes empty; cohesion and the confirmation flags are stored
            // without checks.
            SourceId = sourceId ?? string.Empty;
            ClosedScopeConfirmed = closedScopeConfirmed;
            NoSeismicConfirmed = noSeismicConfirmed;
            FoundationKind = foundationKind;
            ApprovedBearingCapacity = approvedBearingCapacity;
            ApprovedBearingCapacitySource = hasCapacitySource ? capacitySource.Trim() : string.Empty;
        }

        public double CohesionKiloPascals { get; private set; }
        public D30CombinationKind Combination { get; private set; }
        public D30ValueBasis ValueBasis { get; private set; }
        public string SourceId { get; private set; }
        public bool ClosedScopeConfirmed { get; private set; }
        public bool NoSeismicConfirmed { get; private set; }
        public D30FoundationKind? FoundationKind { get; private set; }
        public D30Stress? ApprovedBearingCapacity { get; private set; }
        public string ApprovedBearingCapacitySource { get; private set; }
        /// <summary>
        /// The constructor ensures the source is non-empty whenever both of these values are set.
        /// </summary>
        public bool HasApprovedBearingCapacity { get { return FoundationKind.HasValue && ApprovedBearingCapacity.HasValue; } }
        /// <summary>
        /// The id uses the enum member name in upper case, so a member named Basic gives
        /// D30-BASIC-SESSION.
        /// </summary>
        public string CombinationId { get { return "D30-" + Combination.ToString().ToUpperInvariant() + "-SESSION"; } }
        private static bool IsFinite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }
}
