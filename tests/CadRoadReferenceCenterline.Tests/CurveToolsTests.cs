/*
 * Runs the curve commands end to end and checks their planning and geometry classes directly. The
 * end-to-end tests build a tab-separated drawing text and give HostRun.Run a script of commands
 * and answers, one per line. They then check the console output, the records in the saved
 * drawing.dwg, and settings.json under AppData. The other tests call the algorithm classes on
 * small inputs whose expected results can be worked out by hand. Each test builds its own HostRun.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CadRoadReferenceCenterline.Algorithms;
using CadRoadReferenceCenterline.Domain;
using Xunit;

namespace CadRoadReferenceCenterline.Tests
{
    /// <summary>RDCENTERLINE, RDDELETEVERTEX, RDMERGECURVES, RDMERGE2DPOLYLINE and RDAREA and the rules beneath them.</summary>
    public class CurveToolsTests
    {
        /// <summary>
        /// Builds a model-space-only drawing text: header, block line, one line per entity, then
        /// END.
        /// </summary>
        private static string Drawing(params string[] entities) =>
            "AUTOCAD-STANDIN-DRAWING 1\nBLOCK\tname=*Model_Space\n" + string.Concat(entities.Select(e => e + "\n")) + "END\n";

        /// <summary>
        /// Takes "x,y" pairs and appends a zero z, so Line("0,0", "100,0") writes start=0,0,0 and
        /// end=100,0,0.
        /// </summary>
        private static string Line(string start, string end) => "LINE\tlayer=0\tstart=" + start + ",0\tend=" + end + ",0";

        /// <summary>
        /// Vertices are semicolon-separated "x,y" or "x,y,bulge" entries, as the arc vertex
        /// "10,80,0.5" below shows; closed is written as 1 or 0.
        /// </summary>
        private static string LwPolyline(string vertices, bool closed = false) => "LWPOLYLINE\tlayer=0\tclosed=" + (closed ? 1 : 0) + "\tvertices=" + vertices;

        /// <summary>The saved drawing's records of a kind, each as its text.</summary>
        private static List<string> Saved(HostRun host, string kind) =>
            File.ReadAllLines(host.PathOf("drawing.dwg")).Where(l => l.StartsWith(kind + "\t")).ToList();

        /// <summary>
        /// Returns the text after "key=" in the first tab-separated field with that prefix; First
        /// throws if no such field exists, which fails the test.
        /// </summary>
        private static string Field(string record, string key) =>
            record.Split('\t').First(f => f.StartsWith(key + "=")).Substring(key.Length + 1);

        private static Point2D P(double x, double y) => new Point2D(x, y);

        /// <summary>
        /// Side one is the line y=0 drawn left to right, side two the line y=10 drawn right to
        /// left, so the midway result shows that opposite edge directions are paired correctly.
        /// </summary>
        [Fact]
        public void CenterlineRunsMidwayBetweenTwoEdgesAndRefusesAGapOnOneSide()
        {
            HostRun host = new HostRun();
            // The first run enters interval 10 and picks one edge per side. The second accepts the
            // interval with Enter and picks two lines on y=-20 that leave a gap from x=40 to x=41.
            string output = host.Run("RDCENTERLINE\n10\n50,0\n\n50,10\n\nRDCENTERLINE\n\n20,-20\n60,-20\n\n50,-10\n\nQSAVE", Drawing(
                Line("0,0", "100,0"), Line("100,10", "0,10"),
                Line("0,-20", "40,-20"), Line("41,-20", "100,-20"), Line("0,-10", "100,-10")));

            Assert.Contains("参考中线生成完成，共 11 个采样点，图层：参考中线。", output);
            Assert.Contains("参考中线生成失败：同一侧选择的曲线首尾不连续，命令不会自动补线。", output);
            // Single proves that the refused second run added no polyline.
            string centerline = Saved(host, "LWPOLYLINE").Single();
            Assert.Equal("参考中线", Field(centerline, "layer"));
            // With interval 10 over length 100 the expected vertices are 0,5;10,5;...;100,5,
            // eleven points at y=5.
            Assert.Equal(string.Join(";", Enumerable.Range(0, 11).Select(i => i * 10 + ",5")), Field(centerline, "vertices"));
            // The interval entered in the first run is expected to be persisted.
            Assert.Contains("\"CenterlineSampleInterval\":10", File.ReadAllText(Path.Combine(host.AppData, "settings.json")));
        }

        [Fact]
        public void DeleteVertexRemovesThePickedVertexOrTheRedundantOnesButLeavesArcs()
        {
            HostRun host = new HostRun();
            // Picking 19,1 on the first polyline selects the vertex at 20,0, reported as the third
            // because numbering starts at 1. The second polyline loses the straight-through 10,50
            // and the repeated 20,60. The third carries a bulge, so A is refused.
            string output = host.Run("RDDELETEVERTEX\n5,0\n19,1\nRDDELETEVERTEX\n5,50\nA\nRDDELETEVERTEX\n5,80\nA\nQSAVE", Drawing(
                LwPolyline("0,0;10,0;20,0;20,10;30,10"), LwPolyline("0,50;10,50;20,50;20,60;20,60;30,60"), LwPolyline("0,80;10,80,0.5;20,80;30,80")));

            Assert.Contains("已删除第 3 个节点。", output);
            Assert.Contains("已自动删除 2 个多余节点。", output);
            Assert.Contains("多段线含弧段，严格安全模式不自动删除节点。", output);
            Assert.Contains("请在要删除的节点附近点取，或 [自动(A)]: ", output);
            Assert.Equal(new[] { "0,0;10,0;20,10;30,10", "0,50;20,50;20,60;30,60", "0,80;10,80,0.5;20,80;30,80" },
                Saved(host, "LWPOLYLINE").Select(r => Field(r, "vertices")));
        }

        [Fact]
        public void MergeCurvesJoinsLinesArcsAndASplineIntoOneLightPolylineAndRefusesCircles()
        {
            HostRun host = new HostRun();
            // The window takes the line, the half arc from 10,0 to 10,10, the line starting at
            // 9,10 and the spline, but not the circle. The answer 1 is the sample interval. The
            // second run picks a line and the circle.
            string output = host.Run("RDMERGECURVES\nW -10,-1 16,21\n\n1\nRDMERGECURVES\n5,0\n52,50\n\nQSAVE", Drawing(
                Line("0,0", "10,0"), "ARC\tlayer=0\tcenter=10,5,0\tradius=5\tstart=-1.5707963267948966\tend=1.5707963267948966",
                Line("9,10", "0,10"), "SPLINE\tlayer=0\tfit=0,10,0;-5,15,0;0,20,0", "CIRCLE\tlayer=0\tcenter=50,50,0\tradius=2"));

            Assert.Contains("曲线合并失败：圆和椭圆不能参与常用曲线合并；未生成多段线。", output);
            string merged = Saved(host, "LWPOLYLINE").Single();
            string[] vertices = Field(merged, "vertices").Split(';');
            Assert.Contains("曲线合并完成，已生成一条包含 " + vertices.Length + " 个顶点的轻量多段线。", output);
            // A half arc has bulge tan(pi/4)=1, printed here with floating-point rounding. The
            // 10,10 to 9,10 gap of 1 stays as a straight span.
            Assert.Equal(new[] { "0,0", "10,0,0.99999999999999989", "10,10", "9,10", "0,10" }, vertices.Take(5));
            double[] last = vertices.Last().Split(',').Select(v => double.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            // The sampled spline must add more vertices and end exactly at its last fit point
            // 0,20.
            Assert.True(vertices.Length > 15 && Math.Abs(last[0]) < 1e-9 && Math.Abs(last[1] - 20) < 1e-9);
            Assert.Contains("\"CurveMergeSampleInterval\":1", File.ReadAllText(Path.Combine(host.AppData, "settings.json")));
        }

        [Fact]
        public void MergeTwoDimensionalPolylineClosesASquareOfExactJoinsAndRefusesAnyGap()
        {
            HostRun host = new HostRun();
            // Two lines and a three-vertex polyline meet exactly around the square 0..10. The
            // second pair is 0.001 apart at 30,0, which is enough to refuse them.
            string output = host.Run("RDMERGE2DPOLYLINE\nW -1,-1 11,11\n\nRDMERGE2DPOLYLINE\n25,0\n30,5\n\nQSAVE", Drawing(
                Line("0,0", "10,0"), Line("10,10", "10,0"), LwPolyline("10,10;0,10;0,0"), Line("20,0", "30,0"), Line("30,0.001", "30,10")));

            Assert.Contains("合并完成，已生成一条包含 4 个顶点的二维多段线（POLYLINE）。", output);
            Assert.Contains("所选对象首尾顶点不完全重合，无法连成一条二维多段线；已整次拒绝。", output);
            string merged = Saved(host, "POLYLINE2D").Single();
            Assert.Equal("1", Field(merged, "closed"));
            // The closing vertex 0,0 is not repeated, since closed=1 carries the closure; every
            // vertex gets z=0.
            Assert.Equal("0,0,0;10,0,0;10,10,0;0,10,0", Field(merged, "vertices"));
        }

        [Fact]
        public void AreaSumsClosedRegionsLessIslandsAndClosesASmallGapOnlyWithinTheToleranceAsked()
        {
            HostRun host = new HostRun();
            // Picks, in order: inside the 10 by 20 polyline (200); inside four lines making a 20
            // by 20 square around a 2 by 2 island (400-4=396); inside a polyline whose ends are
            // 0.05 apart, skipped at the default tolerance; T with 0.1 and the same point,
            // accepted by Enter (100); and a point in the first region again, skipped as a repeat.
            string output = host.Run("RDAREA\n5,10\n30,15\n55,5\nT\n0.1\n55,5\n\n6,11\n", Drawing(
                LwPolyline("0,0;10,0;10,20;0,20", true),
                Line("20,0", "40,0"), Line("40,0", "40,20"), Line("40,20", "20,20"), Line("20,20", "20,0"), LwPolyline("25,5;27,5;27,7;25,7", true),
                LwPolyline("50,0;60,0;60,10;50,10;50,0.05")));

            Assert.Contains("第 1 个区域二维投影面积 = 200（图纸平方单位）。", output);
            Assert.Contains("第 2 个区域二维投影面积 = 396（图纸平方单位）。", output);
            Assert.Contains("已跳过该点: 边界未闭合，且不存在唯一、无歧义的微小断口。 可继续点选。", output);
            Assert.Contains("红色线为临时推断补口，是否接受 [接受(A)/重选(R)] <接受>: ", output);
            Assert.Contains("第 3 个区域二维投影面积 = 100（图纸平方单位）。", output);
            Assert.Contains("已跳过该点: 此几何区域已计算，不重复累加。", output);
            // 200+396+100=696, with three valid picks and two skipped.
            Assert.Contains("区域二维投影面积合计 = 696（图纸平方单位），有效 3 个，跳过 2 个。", output);
        }

        [Fact]
        public void AreaTracesTheSmallestLoopOfCurvesThatMeetOrCrossMidSpan()
        {
            HostRun host = new HostRun();
            // At 10,10 the divider x=20 halves the 40 by 20 rectangle to 20 by 20. In the second
            // rectangle, lines crossing past both edges at x=120 and y=10 cut 20 by 10 quarters.
            string output = host.Run("RDAREA\n10,10\n110,5\n130,15\n\n", Drawing(
                LwPolyline("0,0;40,0;40,20;0,20", true), Line("20,0", "20,20"),
                LwPolyline("100,0;140,0;140,20;100,20", true), Line("120,-5", "120,25"), Line("95,10", "145,10")));

            Assert.Contains("第 1 个区域二维投影面积 = 400（图纸平方单位）。", output);
            Assert.Contains("第 2 个区域二维投影面积 = 200（图纸平方单位）。", output);
            Assert.Contains("第 3 个区域二维投影面积 = 200（图纸平方单位）。", output);
        }

        [Fact]
        public void SamplingPlanCountsTheLongerEdgeInStepsOfTheIntervalWithBothEnds()
        {
            // Steps are the longer length over the interval, rounded up, plus one: 100/10 gives
            // 10+1. 95/10=9.5 becomes 10+1. 2/10 still gives the two ends, and a zero interval
            // throws.
            Assert.Equal(11, ReferenceCenterlineSamplingPlan.Create(100, 80, 10).Count);
            Assert.Equal(11, ReferenceCenterlineSamplingPlan.Create(60, 95, 10).Count);
            Assert.Equal(2, ReferenceCenterlineSamplingPlan.Create(1, 2, 10).Count);
            Assert.Throws<ArgumentOutOfRangeException>(() => ReferenceCenterlineSamplingPlan.Create(1, 2, 0));
        }

        [Fact]
        public void StationsDivideTheWholeChainEquallyAndMidpointsArePaired()
        {
            // Lengths 3 and 7 total 10, so six stations lie every 2. Station 4 falls at 1 into the
            // second segment, and 10 at its end, 7.
            IList<ReferenceCurveStationLocation> stations = ReferenceCurveChainStationPlanner.CreateEqualCount(new[] { 3.0, 7.0 }, 6);

            Assert.Equal(new[] { "0:0", "0:2", "1:1", "1:3", "1:5", "1:7" }, stations.Select(s => s.SegmentIndex + ":" + s.LocalDistance));
            // Samples are paired by index and averaged: (0,0) with (2,10) gives (1,5). Lists of
            // unequal length throw.
            Assert.Equal(new[] { P(1, 5), P(3, 5) }, new ReferenceCenterlineBuilder().BuildPairedSamples(new[] { P(0, 0), P(2, 0) }, new[] { P(2, 10), P(4, 10) }));
            Assert.Throws<InvalidOperationException>(() => new ReferenceCenterlineBuilder().BuildPairedSamples(new[] { P(0, 0), P(1, 0) }, new[] { P(0, 1) }));
        }

        [Fact]
        public void VertexDeletionTakesTheNearestVertexWhileEnoughRemain()
        {
            List<Point2D> square = new List<Point2D> { P(0, 0), P(10, 0), P(10, 10), P(0, 10) };

            // Against the picked point 9,8 the nearest corner is 10,10 at index 2. A closed
            // triangle may not lose a vertex, an open three-vertex line may, and a NaN pick is
            // rejected.
            PolylineVertexDeletionPlan plan = PolylineVertexDeletionPlan.Create(square, true, P(9, 8));
            Assert.True(plan.CanDelete);
            Assert.Equal(2, plan.VertexIndex);
            Assert.Equal(PolylineVertexDeletionDecision.InsufficientVertices, PolylineVertexDeletionPlan.Create(square.Take(3).ToList(), true, P(0, 0)).Decision);
            Assert.True(PolylineVertexDeletionPlan.Create(square.Take(3).ToList(), false, P(0, 0)).CanDelete);
            Assert.Equal(PolylineVertexDeletionDecision.InvalidPickedPoint, PolylineVertexDeletionPlan.Create(square, false, P(double.NaN, 0)).Decision);
        }

        /// <summary>
        /// Each tuple's width is passed as both start and end width of its vertex.
        /// </summary>
        private static PolylineAutoCleanupPlan Cleanup(bool closed, params (double x, double y, double bulge, double width)[] vertices) =>
            PolylineAutoCleanupPlan.Create(vertices.Select(v => new AutoCleanupVertexData(P(v.x, v.y), v.bulge, v.width, v.width)).ToList(), closed);

        [Fact]
        public void AutoCleanupRemovesOnlyDuplicatesAndStraightThroughVerticesOfEqualWidth()
        {
            // Index 6 repeats index 0 on a closed polyline, index 4 repeats index 3, and index 1
            // lies straight between 0,0 and 10,0. The indices are listed highest first, so each
            // removal leaves the lower ones in place.
            PolylineAutoCleanupPlan plan = Cleanup(true, (0, 0, 0, 0), (5, 0, 0, 0), (10, 0, 0, 0), (10, 10, 0, 0), (10, 10, 0, 0), (0, 10, 0, 0), (0, 0, 0, 0));
            Assert.True(plan.CanClean);
            Assert.Equal(new[] { 6, 4, 1 }, plan.RemovalIndices);

            // 5,0 is kept when the path doubles back, and in the next case when its width differs
            // from the previous vertex's. An arc, a repeated non-adjacent point on an open
            // polyline, a crossing path and negative widths each give their own refusal.
            Assert.Equal(PolylineAutoCleanupDecision.NoRedundantVertex, Cleanup(false, (0, 0, 0, 0), (10, 0, 0, 0), (5, 0, 0, 0)).Decision);
            Assert.Equal(PolylineAutoCleanupDecision.NoRedundantVertex, Cleanup(false, (0, 0, 0, 1), (5, 0, 0, 2), (10, 0, 0, 2)).Decision);
            Assert.Equal(PolylineAutoCleanupDecision.UnsupportedArc, Cleanup(false, (0, 0, 1, 0), (5, 0, 0, 0), (10, 0, 0, 0)).Decision);
            Assert.Equal(PolylineAutoCleanupDecision.NonAdjacentDuplicate, Cleanup(false, (0, 0, 0, 0), (5, 0, 0, 0), (5, 5, 0, 0), (0, 0, 0, 0)).Decision);
            Assert.Equal(PolylineAutoCleanupDecision.SelfIntersection, Cleanup(false, (0, 0, 0, 0), (10, 10, 0, 0), (10, 0, 0, 0), (0, 10, 0, 0)).Decision);
            Assert.Equal(PolylineAutoCleanupDecision.InvalidVertexData, Cleanup(false, (0, 0, 0, -1), (5, 0, 0, -1)).Decision);
        }

        private static CurveMergeSourceSegment Segment(params (double x, double y, double bulge)[] vertices) =>
            new CurveMergeSourceSegment(vertices.Select(v => new CurveMergeVertex(P(v.x, v.y), v.bulge)), false);

        /// <summary>
        /// Writes each vertex as X,Y and appends the bulge only when it is nonzero.
        /// </summary>
        private static string Chain(CurveMergeConnectionResult result) =>
            string.Join(";", result.Vertices.Select(v => v.Point.X + "," + v.Point.Y + (v.Bulge == 0 ? "" : "," + v.Bulge)));

        [Fact]
        public void ConnectorDropsExactJoinsBridgesGapsUpToTenAndTurnsSegmentsAround()
        {
            // The expected chain puts 0..7 first and keeps the gap 7 to 10 as a straight span. It
            // joins 20 exactly and reverses the 30-to-20 arc, so its bulge 0.5 becomes -0.5 on the
            // vertex at 20.
            CurveMergeConnectionResult result = CurveMergeConnector.Connect(new[]
            {
                Segment((10, 0, 0), (20, 0, 0)),
                Segment((30, 0, 0.5), (20, 0, 0)),
                Segment((0, 0, 0), (7, 0, 0)),
            });

            Assert.True(result.IsSuccess);
            Assert.Equal("0,0;7,0;10,0;20,0,-0.5;30,0", Chain(result));

            // The gap from 1 to 11.5 is 10.5, over the limit of 10, and the diagnostic states both
            // numbers.
            CurveMergeConnectionResult refused = CurveMergeConnector.Connect(new[] { Segment((0, 0, 0), (1, 0, 0)), Segment((11.5, 0, 0), (20, 0, 0)) });
            Assert.False(refused.IsSuccess);
            Assert.Contains("10.5 超过 10", refused.Diagnostic);
        }

        [Fact]
        public void SplinePrecisionAllowsOneHundredthToFiveAndCountsBothEnds()
        {
            Assert.True(CurveMergeSplinePrecision.IsValid(0.01) && CurveMergeSplinePrecision.IsValid(5));
            Assert.False(CurveMergeSplinePrecision.IsValid(0.009) || CurveMergeSplinePrecision.IsValid(5.01));
            // With 10 and 3 the count is 5: ceil(10/3)=4 steps plus the start.
            Assert.True(CurveMergeSplinePrecision.TryGetVertexCount(10, 3, out int count, out string error));
            Assert.Equal(5, count);
        }

        [Fact]
        public void TwoDimensionalMergeNeedsExactJoinsInAnyOrderAndDirection()
        {
            // The pieces come out of order and the last one is reversed, yet they chain to 0,0 to
            // 10,5 with no repeated join points, left open.
            RoadPolyline2dMergeResult open = RoadPolyline2dMergeCore.Connect(new List<IList<Point2D>>
            {
                new[] { P(5, 0), P(10, 0) }, new[] { P(0, 0), P(5, 0) }, new[] { P(10, 5), P(10, 0) },
            });
            Assert.True(open.IsSuccess);
            Assert.False(open.IsClosed);
            Assert.Equal(new[] { P(0, 0), P(5, 0), P(10, 0), P(10, 5) }, open.Points);

            // An offset of only 1e-9 at the join is enough to refuse.
            Assert.False(RoadPolyline2dMergeCore.Connect(new List<IList<Point2D>> { new[] { P(0, 0), P(5, 0) }, new[] { P(5, 1e-9), P(9, 0) } }).IsSuccess);
        }

        [Fact]
        public void GapSelectionTakesOnlyASingleUnambiguousSmallGapBetweenLooseEnds()
        {
            // An open square (0,0)-(10,0)-(10,10)-(0,10)-(0,0.05): the loose ends are 0.05 apart.
            var square = new List<AreaBoundaryEndpoint>
            {
                new AreaBoundaryEndpoint(0, 0, 0), new AreaBoundaryEndpoint(10, 0, 0),
                new AreaBoundaryEndpoint(10, 0, 1), new AreaBoundaryEndpoint(0, 0.05, 1),
            };
            // Endpoints 0 (0,0) and 3 (0,0.05) are the only loose pair within 0.1, so they are the
            // gap. A 0.01 limit finds none.
            Assert.True(AreaBoundaryGapCore.TrySelectUniqueGap(square, 1e-10, 0.1, out AreaBoundaryGapCandidate gap));
            Assert.Equal((0, 3), (gap.FirstEndpointIndex, gap.SecondEndpointIndex));
            Assert.False(AreaBoundaryGapCore.TrySelectUniqueGap(square, 1e-10, 0.01, out gap));

            // A third curve ending at 0.05,0 is also 0.05 from 0,0, so the gap is no longer
            // unique.
            square.Add(new AreaBoundaryEndpoint(0.05, 0, 2));
            Assert.False(AreaBoundaryGapCore.TrySelectUniqueGap(square, 1e-10, 0.1, out gap));

            // Among 200, 4 and 50 the smallest, 4 at index 1, is chosen.
            Assert.True(AreaBoundaryGapCore.TrySelectContainingRegion(new List<double> { 200, 4, 50 }, false, out int index));
            Assert.Equal(1, index);
            Assert.False(AreaBoundaryGapCore.TrySelectContainingRegion(new List<double> { 200, 4 }, true, out index));
            Assert.Equal(0.0001, AreaBoundaryGapCore.CalculateDisplayResolutionTolerance(2, 4));
            Assert.Equal(0.125, AreaBoundaryGapCore.CalculateDisplayResolutionTolerance(4, 3));
        }
    }
}
