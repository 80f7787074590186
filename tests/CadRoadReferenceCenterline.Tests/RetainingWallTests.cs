/*
 * Checks the RDWALL section drawing end to end and its building blocks. The command tests script
 * button clicks, a pick at (100, 50) and a SAVEAS. They then read the closed polyline back from
 * the saved drawing text and compare its vertices with hand-interpolated sections. The rule tests
 * cover sorting and bracketing of the standard-row table, outlines built between two anchor
 * heights, the .rwsection file round trip, and the finite-value check on visible row fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CadRoadReferenceCenterline.Algorithms;
using CadRoadReferenceCenterline.CoreSettings;
using CadRoadReferenceCenterline.Domain;
using CadRoadReferenceCenterline.Plugin;
using CadRoadReferenceCenterline.RetainingWall;
using Xunit;

namespace CadRoadReferenceCenterline.Tests
{
    public class RetainingWallCommandTests
    {
        /// <summary>
        /// Clicks each '|'-separated button in turn, answers the insertion prompt with 100,50 and
        /// saves to out.dwg. This is the only way these tests observe the drawn geometry.
        /// </summary>
        private static string RunPressing(HostRun host, string buttons) =>
            host.Run("RDWALL\n" + string.Concat(buttons.Split('|').Select(b => ">click " + b + "\n")) + "100,50\nSAVEAS\n" + host.PathOf("out.dwg"));

        private static List<double[]> Polyline(HostRun host)
        {
            // The saved drawing is read as text. Vertices are ';'-separated "x,y" pairs following
            // "vertices=" on the closed LWPOLYLINE line.
            Match match = Regex.Match(File.ReadAllText(host.PathOf("out.dwg")), "LWPOLYLINE\t.*closed=1\tvertices=(\\S+)");
            Assert.True(match.Success, "no closed polyline in the saved drawing");
            return match.Groups[1].Value.Split(';')
                .Select(p => p.Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray()).ToList();
        }

        private static void AssertVertices(double[,] expected, List<double[]> actual)
        {
            // The vertex count must match exactly, and each coordinate must match to nine
            // decimals.
            Assert.Equal(expected.GetLength(0), actual.Count);
            for (int i = 0; i < actual.Count; i++)
            {
                Assert.Equal(expected[i, 0], actual[i][0], 9);
                Assert.Equal(expected[i, 1], actual[i][1], 9);
            }
        }

        [Fact]
        public void DrawsTheGravitySectionAtTheTargetHeightShowsItsAreaAndSavesTheSettings()
        {
            HostRun host = new HostRun();
            string output = RunPressing(host, "计算面积|绘制");

            // Default rows 4 m and 8 m, H = 6 m: half way, e.g. top width (0.8 + 1.0) / 2 = 0.9, toe 0.35 × 0.7;
            // face 1:0.1 over 6 − 0.35 m, back 1:0.1 over 6 m, level base; picked at (100, 50).
            AssertVertices(new[,] { { 100, 50 }, { 100, 50.35 }, { 100.7, 50.35 }, { 101.265, 56 }, { 102.165, 56 }, { 102.765, 50 } }, Polyline(host));
            Assert.Contains("挡土墙断面已绘制。断面仅按输入的标准断面尺寸插值绘制", output);
            Assert.Contains("TextBox: 9.239", output); // the shoelace area of the vertices above: 9.238875 m²
            PluginSettings saved = new SettingsStore(Path.Combine(host.AppData, "settings.json")).Load();
            Assert.Equal("Gravity", saved.LastWallType);
            Assert.Equal(6.0, saved.GetWallTargetHeight("Gravity"));
            // Drawing persists the wall type, the target height and the table rows for the next
            // run.
            Assert.Equal(new[] { 4.0, 8.0 }, saved.GetWallRows("Gravity").Select(r => r.Height));
        }

        [Fact]
        public void DrawsTheBalancedSectionChosenInTheWindowWithItsBench()
        {
            HostRun host = new HostRun();
            // Selecting the balanced type and setting row 2's height to 9 and bench to 1.6 puts H
            // = 6 at (6 − 4)/5 = 0.4 of the way between rows.
            host.Run("RDWALL\n>select 衡重式挡土墙\n>cell 8 墙高 H (m) 9\n>cell 9 衡重台宽 (m) 1.6\n>click 绘制\n100,50\nSAVEAS\n" + host.PathOf("out.dwg"));

            // Rows 4 m and 9 m (bench 1.6 m), H = 6 m: 0.4 of the way, e.g. toe 0.34 × 0.68, top 0.88, upper wall 2.8 m
            // (back 1:0.1), the bench at 3.2 m, 1.24 m wide, and the lower back 1:0.2 over 3.2 m.
            AssertVertices(new[,] { { 100, 50 }, { 100, 50.34 }, { 100.68, 50.34 }, { 101.246, 56 }, { 102.126, 56 }, { 102.406, 53.2 }, { 103.646, 53.2 }, { 104.286, 50 } }, Polyline(host));
        }

        [Fact]
        public void AnExportedSectionFileImportsBackWithTheSameArea()
        {
            HostRun host = new HostRun();
            string file = host.PathOf("wall.rwsection");
            // Exports through the save dialog, imports the same file through the open dialog, then
            // recomputes the area.
            string output = host.Run("RDWALL\n>click 导出断面\n>type " + file + "\n>click Save\n>click 导入断面\n>type " + file + "\n>click Open\n>click 计算面积\n>click 关闭");

            Assert.Contains("Message: 标准断面已通过版本和完整性校验并载入；请检查后绘制。", output);
            Assert.DoesNotContain("必须填写有效数字", output);
            // The same area as the default gravity section, so the rows survived the round trip.
            Assert.Contains("TextBox: 9.239", output); // as before the export (see above)
        }

        [Fact]
        public void AHeightOutsideTheRowsGivesTheDialogsMessageAndDrawsNothing()
        {
            HostRun host = new HostRun();
            // A target height of 3 lies below the first default row, so drawing stops before the
            // insertion prompt.
            new SettingsStore(Path.Combine(host.AppData, "settings.json")).Save(new PluginSettings { GravityWallTargetHeight = 3 });
            string output = RunPressing(host, "绘制");

            Assert.Contains("Message: 目标墙高必须位于表格首行与末行墙高之间。", output);
            Assert.DoesNotContain("请指定断面插入点", output);
            Assert.DoesNotContain("LWPOLYLINE", File.ReadAllText(host.PathOf("out.dwg")));
        }
    }

    public class RetainingWallRuleTests
    {
        /// <summary>
        /// The upper wall height is half the row height, so a row built at 10 m has 5, as the file
        /// test checks.
        /// </summary>
        private static RetainingWallStandardRowSettings Row(double height) =>
            new RetainingWallStandardRowSettings { Height = height, TopWidth = 1, UpperWallHeight = height / 2, BenchWidth = 1, ToeHeight = 0.5, ToeWidth = 0.5 };

        /// <summary>
        /// Reads name/value pairs into the anchor's dimension dictionary, converting each value
        /// with the invariant culture.
        /// </summary>
        private static RetainingWallAnchor Anchor(double height, params object[] pairs)
        {
            Dictionary<string, double> dimensions = new Dictionary<string, double>();
            for (int i = 0; i < pairs.Length; i += 2) dimensions.Add((string)pairs[i], Convert.ToDouble(pairs[i + 1], CultureInfo.InvariantCulture));
            return new RetainingWallAnchor(height, dimensions);
        }

        private static void AssertOutline(double[,] expected, RetainingWallSection section)
        {
            // The outline repeats its first point at the end, so it has one point more than the
            // listed vertices.
            Assert.Equal(expected.GetLength(0) + 1, section.Outline.Count);
            Assert.Equal(section.Outline[0], section.Outline[section.Outline.Count - 1]);
            for (int i = 0; i < expected.GetLength(0); i++)
            {
                Assert.Equal(expected[i, 0], section.Outline[i].X, 9);
                Assert.Equal(expected[i, 1], section.Outline[i].Y, 9);
            }
        }

        [Fact]
        public void TheTableIsSortedAndTheTargetHeightBracketedByAdjacentRows()
        {
            List<RetainingWallStandardRowSettings> input = new List<RetainingWallStandardRowSettings> { Row(12), Row(4), Row(8) };
            List<RetainingWallStandardRowSettings> rows = RetainingWallStandardTable.Prepare(input, true);

            Assert.Equal(new[] { 4.0, 8.0, 12.0 }, rows.Select(r => r.Height));
            // Prepare returns copies, not the caller's row objects.
            Assert.NotSame(input[1], rows[0]);
            // The height at the top row still uses the last adjacent pair (8, 12), and the bottom
            // row's height 4 uses (4, 8).
            foreach (var (height, low, high) in new[] { (4.0, 4.0, 8.0), (9.5, 8.0, 12.0), (12.0, 8.0, 12.0) })
            {
                RetainingWallStandardTable.SelectBracket(rows, height, out var lower, out var upper);
                Assert.Equal((low, high), (lower.Height, upper.Height));
            }
            Assert.Throws<ArgumentOutOfRangeException>(() => RetainingWallStandardTable.SelectBracket(rows, 3.9, out _, out _));
            Assert.Throws<ArgumentOutOfRangeException>(() => RetainingWallStandardTable.SelectBracket(rows, 12.1, out _, out _));
            // With the flag false, two rows of equal height are rejected.
            Assert.Throws<ArgumentException>(() => RetainingWallStandardTable.Prepare(new[] { Row(4), Row(4) }, false));
        }

        [Fact]
        public void GravityOutlineMeetsTheSlopedBaseAtTheHeel()
        {
            // At H = 5, between anchors 4 and 8, the weight is 0.25. TopWidth 0.5 + 0.25·0.4 =
            // 0.6, which is also kept in Dimensions.
            RetainingWallSection section = new RetainingWallsSectionBuilder().BuildAtlas(RetainingWallType.Gravity,
                Anchor(4, "TopWidth", 0.5, "UpperBackSlope", 0.25, "BaseSlope", 0.2, "ToeHeight", 0.4, "ToeWidth", 0.3, "ToeSlope", 0, "FaceSlope", 0.2),
                Anchor(8, "TopWidth", 0.9, "UpperBackSlope", 0.25, "BaseSlope", 0.2, "ToeHeight", 0.8, "ToeWidth", 0.7, "ToeSlope", 0, "FaceSlope", 0.2),
                5);

            // A quarter of the way: top width 0.6, toe 0.5 × 0.4; the back x = 1.9 + 0.25 (5 − y) meets y = −0.2 x.
            AssertOutline(new[,] { { 0, 0 }, { 0, 0.5 }, { 0.4, 0.5 }, { 1.3, 5 }, { 1.9, 5 }, { 3.15 / 0.95, -0.2 * 3.15 / 0.95 } }, section);
            Assert.Equal(0.6, section.Dimensions["TopWidth"], 12);
        }

        [Fact]
        public void BalancedOutlineRunsOverTheBenchToTheHeel()
        {
            // At H = 6 the weight is 0.5. ToeSlope 0.25 moves the first toe point 0.25·0.6 = 0.15
            // from the origin.
            RetainingWallSection section = new RetainingWallsSectionBuilder().BuildAtlas(RetainingWallType.Balanced,
                Anchor(4, "TopWidth", 0.6, "UpperBackSlope", 0.3, "BaseSlope", 0.2, "ToeHeight", 0.5, "ToeWidth", 0.4, "ToeSlope", 0, "FaceSlope", 0.05,
                    "BenchWidth", 0.8, "BenchElevation", 2.4, "LowerBackSlope", 0.2),
                Anchor(8, "TopWidth", 1.0, "UpperBackSlope", 0.3, "BaseSlope", 0.2, "ToeHeight", 0.7, "ToeWidth", 0.6, "ToeSlope", 0.5, "FaceSlope", 0.05,
                    "BenchWidth", 1.2, "BenchElevation", 4.8, "LowerBackSlope", 0.2),
                6);

            // Half way: toe 0.6 high, 1:0.25, 0.5 wide; bench at 3.6 m, 1.0 wide; lower back 1:0.2 meets y = −0.2 x.
            AssertOutline(new[,] { { 0, 0 }, { 0.15, 0.6 }, { 0.65, 0.6 }, { 0.92, 6 }, { 1.72, 6 }, { 2.44, 3.6 }, { 3.44, 3.6 }, { 4.16 / 0.96, -0.2 * 4.16 / 0.96 } }, section);
        }

        [Fact]
        public void RwsectionFilesRoundTripAndRejectAChangedContent()
        {
            string path = Path.Combine(Path.GetTempPath(), "rw-" + Guid.NewGuid().ToString("N") + ".rwsection");
            // Two saves to one path: the second file replaces the first, as the load below shows.
            RetainingWallStandardSectionFileCodec.Save(path, "Gravity", 5, new[] { Row(4), Row(8) });
            RetainingWallStandardSectionFileCodec.Save(path, "Balanced", 7.5, new[] { Row(4), Row(10) });

            RetainingWallStandardSectionFile file = RetainingWallStandardSectionFileCodec.Load(path);
            Assert.Equal("Balanced", file.WallTypeName);
            Assert.Equal(7.5, file.TargetHeight);
            Assert.Equal(new[] { 4.0, 10.0 }, file.Rows.Select(r => r.Height));
            Assert.Equal(5.0, file.Rows.Last().UpperWallHeight);

            // Changing only the target height's text makes the load fail with
            // InvalidDataException.
            File.WriteAllText(path, File.ReadAllText(path).Replace("7.5", "8.5"));
            Assert.Throws<InvalidDataException>(() => RetainingWallStandardSectionFileCodec.Load(path));
            File.Delete(path);
        }

        [Fact]
        public void OnlyTheFieldsShownForTheWallTypeMustBeFinite()
        {
            RetainingWallStandardRowSettings row = Row(6);
            row.BenchWidth = double.NaN;

            // With the flag true, BenchWidth is checked: the call returns false and names that
            // column. With the flag false, the NaN bench is ignored and the call returns true.
            Assert.False(RetainingWallRowInputValidator.TryFindNonFiniteVisibleField(row, true, out string column));
            Assert.Equal("BenchWidth", column);
            Assert.True(RetainingWallRowInputValidator.TryFindNonFiniteVisibleField(row, false, out _));
        }
    }
}
