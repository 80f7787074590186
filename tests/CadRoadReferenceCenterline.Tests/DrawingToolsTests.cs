/*
 * Checks the layer, text, sum and coordinate-mark commands through HostRun and through their
 * planning and calculation classes. Each end-to-end test describes its layers and current layer in
 * the drawing text. It then reads the saved files back: layer states with State, the current layer
 * with Current, and entity records by substring. The pure tests call the layer plans with
 * positional flags, and the text, number and coordinate calculators, with hand-worked inputs.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CadRoadReferenceCenterline.Algorithms;
using Xunit;

namespace CadRoadReferenceCenterline.Tests
{
    /// <summary>Layer tools, text tools, RDCALCSUM and RDCOORDMARK, run through the host on drawings of their own.</summary>
    public class DrawingToolsTests
    {
        /// <summary>
        /// A trailing "!" on a layer name writes that layer as locked. Every layer starts on and
        /// thawed, and a CURRENT line names the current layer.
        /// </summary>
        private static string Drawing(string currentLayer, string[] layers, params string[] entities) =>
            "AUTOCAD-STANDIN-DRAWING 1\n" +
            string.Concat(layers.Select(l => "LAYER\tname=" + l.TrimEnd('!') + "\ton=1\tfrozen=0\tlocked=" + (l.EndsWith("!") ? "1" : "0") + "\n")) +
            "CURRENT\tlayer=" + currentLayer + "\nBLOCK\tname=*Model_Space\n" + string.Concat(entities.Select(e => e + "\n")) + "END\n";

        /// <summary>
        /// Each line runs from x=0 to x=10 at height y, so picking 5,y selects the line of that
        /// layer.
        /// </summary>
        private static string Line(string layer, double y) => "LINE\tlayer=" + layer + "\tstart=0," + y + ",0\tend=10," + y + ",0";

        private static string Text(string layer, string position, string text, double height = 2.5) =>
            "TEXT\tlayer=" + layer + "\tposition=" + position + ",0\theight=" + height + "\tstyle=Standard\ttext=" + text;

        private static string Saved(HostRun host, string name = "drawing.dwg") => File.ReadAllText(host.PathOf(name));

        /// <summary>"on", "off", with " frozen" and " locked" as the saved drawing has the layer.</summary>
        private static string State(string saved, string layer)
        {
            string line = saved.Split('\n').First(l => l.StartsWith("LAYER\tname=" + layer + "\t"));
            return (line.Contains("\ton=1") ? "on" : "off") + (line.Contains("frozen=1") ? " frozen" : "") + (line.Contains("locked=1") ? " locked" : "");
        }

        private static string Current(string saved) => saved.Split('\n').First(l => l.StartsWith("CURRENT")).Substring("CURRENT\tlayer=".Length);

        [Fact]
        public void IsolateTurnsOffTheOtherLayersAndMovesTheCurrentLayerOntoAKeptOne()
        {
            HostRun host = new HostRun();
            // Picking 5,10 keeps only layer A. Because the current layer 0 is turned off, the
            // current layer must move to A.
            string output = host.Run("RDLAYERISOLATE\n5,10\n\nQSAVE", Drawing("0", new[] { "0", "A", "B" }, Line("0", 0), Line("A", 10), Line("B", 20)));

            string saved = Saved(host);
            Assert.Contains("当前图层不在保留范围内，当前图层已安全切换为：A。", output);
            Assert.Equal("A", Current(saved));
            Assert.Equal(new[] { "off", "on", "off" }, new[] { State(saved, "0"), State(saved, "A"), State(saved, "B") });
        }

        [Fact]
        public void AllLayerCommandsSpareTheCurrentLayerAndFreezeAllMovesItToLayerZeroFirst()
        {
            HostRun host = new HostRun();
            // With A current, each all-layer command is followed by SAVEAS, so every stage's layer
            // states can be read from its own file.
            string output = host.Run(
                "RDLAYEROFFALL\nSAVEAS\noff.dwg\nRDLAYERALLON\nSAVEAS\non.dwg\nRDLAYERLOCKALL\nSAVEAS\nlock.dwg\n" +
                "RDLAYERUNLOCKALL\nSAVEAS\nunlock.dwg\nRDLAYERFREEZEALL\nSAVEAS\nfreeze.dwg\nRDLAYERTHAWALL\nSAVEAS\nthaw.dwg",
                Drawing("A", new[] { "0", "A", "B" }, Line("A", 0)));

            // Returns the states of layers 0, A and B in that order for the named saved file.
            string[] Layers(string file) { string s = Saved(host, file); return new[] { State(s, "0"), State(s, "A"), State(s, "B") }; }
            Assert.Equal(new[] { "off", "on", "off" }, Layers("off.dwg"));
            Assert.Equal(new[] { "on", "on", "on" }, Layers("on.dwg"));
            Assert.Equal(new[] { "on locked", "on", "on locked" }, Layers("lock.dwg"));
            Assert.Equal(new[] { "on", "on", "on" }, Layers("unlock.dwg"));
            // Freeze-all leaves layer 0 thawed and makes it current, while A, the former current
            // layer, is frozen with B. That gives the two modified and one skipped.
            Assert.Equal(new[] { "on", "on frozen", "on frozen" }, Layers("freeze.dwg"));
            Assert.Equal("0", Current(Saved(host, "freeze.dwg")));
            Assert.Equal(new[] { "on", "on", "on" }, Layers("thaw.dwg"));
            Assert.Contains("为使 0 图层参与操作，当前图层已从 A 安全切换为 0。", output);
            Assert.Contains("图层冻结结果：修改 2，跳过 1。", output);
        }

        [Fact]
        public void ObjectLayerCommandsChangeThePickedObjectsLayerAndUseAPreselection()
        {
            HostRun host = new HostRun();
            // The picks set D current, lock A, turn off B and freeze C. Then 5,10 is picked before
            // the unlock command, so unlock uses that preselection without prompting. Thawing D
            // finds nothing to do, and freezing D, now current, is refused.
            string output = host.Run(
                "RDLAYERSETCURRENT\n5,40\nRDLAYERLOCKOBJECT\n5,10\nRDLAYEROFFOBJECT\n5,20\nRDLAYERFREEZEOBJECT\n5,30\n" +
                "5,10\nRDLAYERUNLOCKOBJECT\nRDLAYERTHAWOBJECT\n5,40\nRDLAYERFREEZEOBJECT\n5,40\nQSAVE",
                Drawing("0", new[] { "0", "A", "B", "C", "D" }, Line("A", 10), Line("B", 20), Line("C", 30), Line("D", 40)));

            string saved = Saved(host);
            Assert.Equal("D", Current(saved));
            // A is unlocked again, B stays off, C stays frozen and D is untouched.
            Assert.Equal(new[] { "on", "off", "on frozen", "on" }, new[] { State(saved, "A"), State(saved, "B"), State(saved, "C"), State(saved, "D") });
            Assert.DoesNotContain("请选择要解锁其图层的对象", output);
            Assert.Contains("图层解锁结果：修改 1，跳过 0。", output);
            Assert.Contains("图层解冻结果：修改 0，跳过 1。", output);
            Assert.Contains("当前图层受保护；目标对象位于当前图层，已拒绝操作且未修改：D", output);
        }

        [Fact]
        public void AnObjectOnALockedLayerCanBePickedAtThePrompt()
        {
            HostRun host = new HostRun();
            // D and E are locked, yet both commands must accept picks of their lines: D ends up
            // unlocked and E current.
            string output = host.Run("RDLAYERUNLOCKOBJECT\n5,30\nRDLAYERSETCURRENT\n5,40\nQSAVE",
                Drawing("B", new[] { "0", "A", "B", "D!", "E!" }, Line("0", 0), Line("A", 10), Line("B", 20), Line("D", 30), Line("E", 40)));

            Assert.DoesNotContain("Object is on a locked layer.", output);
            Assert.Equal("on", State(Saved(host), "D"));
            Assert.Equal("E", Current(Saved(host)));
        }

        [Fact]
        public void LockingAnObjectOnTheCurrentLayerZeroMovesTheCurrentLayerAway()
        {
            HostRun host = new HostRun();
            // Layer A is the only other layer, so it receives the current layer when 0 is locked.
            string output = host.Run("RDLAYERLOCKOBJECT\n5,0\nQSAVE", Drawing("0", new[] { "0", "A" }, Line("0", 0)));

            Assert.Contains("当前图层已从 0 安全切换为 A。", output);
            Assert.Equal("on locked", State(Saved(host), "0"));
            Assert.Equal("A", Current(Saved(host)));
        }

        [Fact]
        public void LayerPlanProtectsTheCurrentLayerUnlessItMovesAway()
        {
            // The boolean flags are positional. Each line pins one combination to its decision:
            // skipping or rejecting the current layer, modifying it, skipping an unusable
            // replacement, or skipping a layer already in the asked state.
            Assert.Equal(LayerOperationDecision.SkipCurrent, LayerOperationPlan.ForAll(LayerOperationKind.Lock, true, false, false, false, false, false, false));
            Assert.Equal(LayerOperationDecision.Modify, LayerOperationPlan.ForAll(LayerOperationKind.Unlock, true, false, false, false, false, true, false));
            Assert.Equal(LayerOperationDecision.Modify, LayerOperationPlan.ForAll(LayerOperationKind.Freeze, true, false, true, false, false, false, false));
            Assert.Equal(LayerOperationDecision.SkipActiveReplacement, LayerOperationPlan.ForAll(LayerOperationKind.Freeze, false, true, true, true, false, false, false));
            Assert.Equal(LayerOperationDecision.SkipAlreadySatisfied, LayerOperationPlan.ForAll(LayerOperationKind.Off, false, false, false, false, true, false, false));
            Assert.Equal(LayerOperationDecision.RejectCurrent, LayerOperationPlan.ForObject(LayerOperationKind.Off, true, false, false, false, false, false));
            Assert.Equal(LayerOperationDecision.SkipAlreadySatisfied, LayerOperationPlan.ForObject(LayerOperationKind.Lock, true, false, false, false, true, false));
            Assert.Equal(LayerOperationDecision.Modify, LayerOperationPlan.ForObject(LayerOperationKind.Freeze, true, true, true, false, false, false));
        }

        [Fact]
        public void LayerPlanSwitchesTheCurrentLayerOnlyWhenNeededAndPossible()
        {
            // These lines fix when the current layer is kept, moved off layer 0, or refused
            // because no replacement exists, and which replacement flag combinations are usable.
            Assert.Equal(LayerCurrentSwitchDecision.KeepCurrent, LayerOperationPlan.PlanIsolateCurrentSwitch(false, false));
            Assert.Equal(LayerCurrentSwitchDecision.SwitchFromZero, LayerOperationPlan.PlanIsolateCurrentSwitch(true, true));
            Assert.Equal(LayerCurrentSwitchDecision.RejectNoReplacement, LayerOperationPlan.PlanIsolateCurrentSwitch(true, false));
            Assert.Equal(LayerCurrentSwitchDecision.SwitchFromZero, LayerOperationPlan.PlanCurrentZeroSwitch(LayerOperationKind.Off, true, false, true));
            Assert.Equal(LayerCurrentSwitchDecision.RejectNoReplacement, LayerOperationPlan.PlanCurrentZeroSwitch(LayerOperationKind.Lock, true, false, false));
            Assert.Equal(LayerCurrentSwitchDecision.KeepCurrent, LayerOperationPlan.PlanCurrentZeroSwitch(LayerOperationKind.Lock, true, true, false));
            Assert.Equal(LayerCurrentSwitchDecision.KeepCurrent, LayerOperationPlan.PlanCurrentZeroSwitch(LayerOperationKind.Thaw, true, false, false));
            Assert.False(LayerOperationPlan.IsUsableFreezeAllReplacement(true, false, false, false, false));
            Assert.False(LayerOperationPlan.IsUsableFreezeAllReplacement(false, false, true, false, false));
            Assert.False(LayerOperationPlan.IsUsableCurrentReplacement(false, false, false, false, true));
            Assert.True(LayerOperationPlan.IsUsableCurrentReplacement(false, false, false, false, false));
        }

        [Fact]
        public void TextCenterMovesTheTextAnchorToTheRectangleCentre()
        {
            HostRun host = new HostRun();
            // Unlike the plain text, this one has TextMid alignment and its own align point.
            string mid = "TEXT\tlayer=0\tposition=0,50,0\talign=0,50,0\thmode=TextMid\tvmode=TextBase\theight=2.5\tstyle=Standard\ttext=MID";
            // The first run moves ABC into the rectangle 10,10 to 30,20 (centre 20,15). The second
            // moves MID into 10,60 to 30,80 (centre 20,70). The third picks ABC at its new place
            // but gives two corners with equal x.
            string output = host.Run(
                "RDTEXTCENTER\n1,1\n10,10\n30,20\nRDTEXTCENTER\n0,50\n30,80\n10,60\nRDTEXTCENTER\n21,16\n10,10\n10,30\nQSAVE",
                Drawing("0", new[] { "0" }, Text("0", "0,0", "ABC"), mid));

            string saved = Saved(host);
            // Left-aligned text moves by its position, while the mid-aligned text moves by its
            // align point.
            Assert.Contains("position=20,15,0\theight=2.5\tstyle=Standard\ttext=ABC", saved);
            Assert.Contains("align=20,70,0\thmode=TextMid", saved);
            Assert.Contains("矩形宽度和高度必须大于零，且角点坐标必须有效。", output);
        }

        [Fact]
        public void TextRectangleCentreNeedsAProperRectangle()
        {
            // The centre is the midpoint of each coordinate, z included: (30+10)/2=20,
            // (20+10)/2=15, (0+2)/2=1. Equal x, equal y or a NaN corner fails.
            Assert.True(TextRectangleCenterCalculator.TryCalculate(30, 20, 0, 10, 10, 2, out TextRectangleCenter c));
            Assert.Equal((20.0, 15.0, 1.0), (c.X, c.Y, c.Z));
            Assert.False(TextRectangleCenterCalculator.TryCalculate(10, 10, 0, 10, 30, 0, out _));
            Assert.False(TextRectangleCenterCalculator.TryCalculate(10, 10, 0, 30, 10, 0, out _));
            Assert.False(TextRectangleCenterCalculator.TryCalculate(double.NaN, 10, 0, 30, 30, 0, out _));
            // The insertion position is used only when both flags are true.
            Assert.True(TextRectangleCenterCalculator.ShouldUsePosition(true, true));
            Assert.False(TextRectangleCenterCalculator.ShouldUsePosition(true, false));
            Assert.False(TextRectangleCenterCalculator.ShouldUsePosition(false, true));
        }

        [Fact]
        public void TextToMTextMergesTextsOfOneStyleInReadingOrder()
        {
            HostRun host = new HostRun();
            // The first window takes three texts of one style. 第一行 at y=10 forms the top line,
            // then 第二行 and 右 on y=5 joined left to right by a space. The second window mixes
            // heights 5 and 2.5.
            string output = host.Run(
                "RDTEXTTOMTEXT\nW -5,0 50,20\n\nRDTEXTTOMTEXT\nW -5,45 50,70\n\nQSAVE",
                Drawing("0", new[] { "0", "T" }, Text("T", "20,5", "右"), Text("T", "0,5", "第二行"), Text("T", "0,10", "第一行"),
                    Text("T", "0,50", "BIG", 5), Text("T", "0,60", "small")));

            string saved = Saved(host);
            Assert.Contains("已将 3 个单行文字合并为一个多行文字。", output);
            Assert.Contains("MTEXT\thandle=", saved);
            // The MText location 0,12.5 is the top of the highest text, at y=10 plus height 2.5.
            Assert.Contains("layer=T\tlocation=0,12.5,0\theight=2.5\tattach=TopLeft\tstyle=Standard\ttext=第一行\\\\P第二行 右", saved);
            Assert.DoesNotContain("text=第一行\n", saved);
            Assert.Contains("所选文字的图层、颜色、线型、文字样式、高度、旋转或法向不一致", output);
            Assert.Contains("text=BIG", saved);
        }

        [Fact]
        public void ReadingOrderGoesDownTheLinesAndRightAlongEachLine()
        {
            // Arguments are key, x, y, two heights of 2.5, and text. a at y=4.6 lies close enough
            // to c at y=5 to share its line.
            var sources = new List<TextToMTextSource>
            {
                new TextToMTextSource("a", 20, 4.6, 2.5, 2.5, "c"),
                new TextToMTextSource("b", 0, 10, 2.5, 2.5, "a{1}"),
                new TextToMTextSource("c", 0, 5, 2.5, 2.5, "b\\"),
                new TextToMTextSource("d", 0, -2, 2.5, 2.5, "d"),
            };

            IList<TextToMTextSource> ordered = TextToMTextContentBuilder.OrderForReading(sources);

            Assert.Equal(new[] { "b", "c", "a", "d" }, ordered.Select(s => s.StableKey));
            // Braces and backslashes in the text are escaped, words on one line are joined by a
            // space, and lines are joined by \P.
            Assert.Equal("a\\{1\\}\\Pb\\\\ c\\Pd", TextToMTextContentBuilder.BuildContents(ordered));
        }

        [Fact]
        public void CalcSumWritesTheTotalOfTheSelectedTextsAtTheRectangleCentre()
        {
            HostRun host = new HostRun();
            // The numbers found are 12.5, -2.5 from "长度-2.5m", and 3 and 4 from the two MText
            // paragraphs, giving 17 from four values. The rectangle 100,0 to 120,10 places the
            // result at 110,5. The second run's rectangle has zero width.
            string output = host.Run(
                "RDCALCSUM\nW -1,-1 50,40\n\n100,0\n120,10\nRDCALCSUM\nW -1,-1 50,40\n\n100,0\n100,10\nQSAVE",
                Drawing("S", new[] { "0", "S" }, Text("0", "0,0", "12.5"), Text("0", "0,10", "长度-2.5m"),
                    "MTEXT\tlayer=0\tlocation=0,30,0\theight=2.5\tattach=TopLeft\tstyle=Standard\ttext=3\\\\P4"));

            Assert.Contains("共识别 4 个数值，合计 = 17", output);
            // The total text goes on the current layer S.
            Assert.Contains("layer=S\tposition=110,5,0\theight=2.5\tstyle=Standard\ttext=合计 = 17", Saved(host));
            Assert.Contains("矩形宽度和高度必须大于零", output);
        }

        [Fact]
        public void NumbersAreTakenFromTextAndSummedWhileFinite()
        {
            // "K1+200" gives 1 and 200, "1.5e2" gives 150 and ".5" gives 0.5. "1e400" overflows to
            // infinity and is dropped, as is text with no digits.
            Assert.Equal(new[] { 1.0, 200.0, -2.5, 150.0, 0.5 }, QueryCalculationCore.ExtractFiniteTextNumbers("K1+200 高-2.5m 1.5e2 .5 1e400 无"));
            // NaN and infinity are skipped and counted, and 1.5+2=3.5. Adding a second MaxValue
            // would overflow, so it is skipped instead.
            FiniteSumResult result = QueryCalculationCore.SumFinite(new List<double> { 1.5, double.NaN, 2, double.PositiveInfinity });
            Assert.Equal((3.5, 2), (result.Sum, result.SkippedCount));
            result = QueryCalculationCore.SumFinite(new List<double> { double.MaxValue, double.MaxValue });
            Assert.Equal((double.MaxValue, 1), (result.Sum, result.SkippedCount));
        }

        [Fact]
        public void CoordMarkDrawsSurveyLabelsAndALeaderAndKeepsTheTextSize()
        {
            HostRun host = new HostRun();
            // S then 5 sets the text height. The point 100,200 is marked with a leader to 110,210,
            // and 120,210 gives the label direction.
            host.Run("RDCOORDMARK\nS\n5\n100,200\n110,210\n120,210\nQSAVE", Drawing("M", new[] { "0", "M" }));

            string saved = Saved(host);
            // The X label shows the point's y (200) and the Y label its x (100), centred at
            // x=129.25 above and below the horizontal line from 110 to 148.5; 129.25 is that
            // line's midpoint.
            Assert.Contains("align=129.25,211.25,0\thmode=TextCenter\tvmode=TextBottom\theight=5\tstyle=Standard\ttext=X=200.000", saved);
            Assert.Contains("align=129.25,208.75,0\thmode=TextCenter\tvmode=TextTop\theight=5\tstyle=Standard\ttext=Y=100.000", saved);
            Assert.Contains("layer=M\tstart=100,200,0\tend=110,210,0", saved);
            Assert.Contains("layer=M\tstart=110,210,0\tend=148.5,210,0", saved);
            Assert.Contains("\"CoordinateMarkTextHeight\":5", File.ReadAllText(Path.Combine(host.AppData, "settings.json")));

            // The current layer M is locked, so no mark is drawn.
            string locked = new HostRun().Run("RDCOORDMARK\n1,1\n5,5\n9,5", Drawing("M", new[] { "0", "M!" }));
            Assert.Contains("当前图层已锁定或不可用，未生成坐标标注。", locked);
        }

        [Fact]
        public void CoordMarkTakesOnlyMouseClicksAndPositiveTextSizes()
        {
            // A height submitted before the size keyword is refused. After the keyword, -1 is
            // refused and 4 accepted, and an inline 3 then replaces it. The point completes the
            // flow with height 3.
            var flow = new CoordinateAnnotationPromptFlow(2.5);
            Assert.False(flow.SubmitTextHeight(4));
            flow.SubmitSizeKeyword();
            Assert.False(flow.CanAcceptInlineTextHeight);
            Assert.False(flow.SubmitTextHeight(-1));
            Assert.True(flow.SubmitTextHeight(4));
            Assert.True(flow.SubmitInlineTextHeight(3));
            flow.SubmitPoint(new CoordinateAnnotationPoint(1, 2, 0));
            Assert.Equal((CoordinateAnnotationPromptAction.Complete, 3.0, 2.0), (flow.Action, flow.TextHeight, flow.MarkedPoint.Y));

            Assert.Equal(CoordinateAnnotationPointInputKind.MousePoint, CoordinateAnnotationPointInputClassifier.ClassifyObservedPoint(true, false, false, 7).Kind);
            Assert.Equal(CoordinateAnnotationPointInputKind.InlineTextHeight, CoordinateAnnotationPointInputClassifier.ClassifyObservedPoint(true, true, false, 7).Kind);
            Assert.NotEqual(CoordinateAnnotationPointInputKind.MousePoint, CoordinateAnnotationPointInputClassifier.ClassifyObservedPoint(false, false, false, 0).Kind);
            // Text input is trimmed before it is parsed, and a negative height is invalid.
            Assert.Equal(4.5, CoordinateAnnotationPointInputClassifier.ClassifyArbitraryText(" 4.5 ").TextHeight);
            Assert.Equal(CoordinateAnnotationPointInputKind.Invalid, CoordinateAnnotationPointInputClassifier.ClassifyArbitraryText("-2").Kind);
        }

        [Fact]
        public void CoordMarkLayoutPutsTheLabelsEitherSideOfALineAlongThePointer()
        {
            var p = new CoordinateAnnotationPoint(0, 0, 0);
            // The direction is the unit vector from 10,10 to 10,30. Both labels sit at y=16.5, the
            // midpoint of 10 and the separator end's 23, and 0.5 either side of x=10.
            Assert.True(CoordinateAnnotationLayoutCalculator.TryCreate(p, new CoordinateAnnotationPoint(10, 10, 0), new CoordinateAnnotationPoint(10, 30, 0), 8, 12, 2, out CoordinateAnnotationLayout layout));

            Assert.Equal((0.0, 1.0), (layout.DirectionX, layout.DirectionY));
            Assert.Equal((10.0, 23.0), (layout.SeparatorEndPoint.X, layout.SeparatorEndPoint.Y));
            Assert.Equal((9.5, 16.5), (layout.XTextPoint.X, layout.XTextPoint.Y));
            Assert.Equal((10.5, 16.5), (layout.YTextPoint.X, layout.YTextPoint.Y));
            // Coincident points give no direction, and a zero value in the fourth argument also
            // fails.
            Assert.False(CoordinateAnnotationLayoutCalculator.TryCreate(p, p, p, 8, 12, 2, out _));
            Assert.False(CoordinateAnnotationLayoutCalculator.TryCreate(p, p, new CoordinateAnnotationPoint(1, 0, 0), 0, 12, 2, out _));
        }
    }
}
