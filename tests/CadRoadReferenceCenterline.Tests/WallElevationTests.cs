/*
 * Tests the retaining-wall elevation feature at two levels. WallElevationCommandTests runs
 * RDWALLELEVATION through HostRun, fills the section grid with Rows, then draws and saves with
 * Draw. Those tests search the saved drawing text for entity lines with exact coordinates,
 * dimension texts and table cells. WallElevationRuleTests call the input model, side and start
 * selectors, terrain surface, sampling workflow, ground projection, quantity calculator and
 * annotation layout directly, using small geometries whose results can be worked by hand. The
 * drawings in these tests use 10 units per metre.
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
using CadRoadReferenceCenterline.Terrain;
using Xunit;

namespace CadRoadReferenceCenterline.Tests
{
    public class WallElevationCommandTests
    {
        /// <summary>
        /// Each row string is distance, height and top separated by single spaces; a leading space
        /// leaves the distance empty, and no distance cell is typed. The string at index i fills
        /// grid row i + 1.
        /// </summary>
        private static string Rows(params string[] rows) =>
            string.Concat(rows.Select((r, i) =>
            {
                string[] v = r.Split(' ');
                return (v[0].Length == 0 ? "" : ">cell " + (i + 1) + " 距前断面（米） " + v[0] + "\n") +
                       ">cell " + (i + 1) + " 墙高（米） " + v[1] + "\n>cell " + (i + 1) + " 墙顶标高（米） " + v[2] + "\n";
            }));

        /// <summary>
        /// Requests the quantity table, starts drawing, answers 0,0 to the insertion-point prompt
        /// and saves to out.dwg for Saved to read back.
        /// </summary>
        private static string Draw(HostRun host) => ">click 输出工程量表（平均断面法）\n>click 绘制\n0,0\nSAVEAS\n" + host.PathOf("out.dwg");

        /// <summary>
        /// Reads the saved drawing as text, so assertions match its tab-separated entity lines
        /// literally.
        /// </summary>
        private static string Saved(HostRun host) => File.ReadAllText(host.PathOf("out.dwg"));

        [Fact]
        public void DrawsTheElevationTheSectionsAndTheQuantityTableOfTwoSections()
        {
            HostRun host = new HostRun();
            // Bottoms are derived as top minus height: 104 − 4 and 108 − 8, both 100.
            string output = host.Run("RDWALLELEVATION\n" + Rows(" 4 104", "10 8 108") + Draw(host));
            string drawing = Saved(host);

            Assert.Contains("挡土墙立面及对应断面已绘制。 工程量表已按平均断面法输出。", output);
            // Elevation at 1:100 (1 m = 10 units) from the first bottom (100 m): top 104 → 108 over 10 m, bottom level.
            Assert.Contains("closed=0\tvertices=0,40;100,80\n", drawing);
            Assert.Contains("closed=0\tvertices=0,0;100,0\n", drawing);
            // The first top label stands at x = 0 just above the 40-unit top, with the 0.75 width
            // factor of the created style.
            Assert.Contains("align=0,43.25,0\thmode=TextCenter\tvmode=TextBase\theight=2.5\twidth=0.75\tstyle=CADINTEGRATION_WALL_SIMSUN_075\ttext=104", drawing);
            // The wall-height dimension spans 40 units and reads 400, the 4 m height in
            // centimetres.
            Assert.Contains("xline1=0,0,0\txline2=0,40,0\tdimline=-3.25,20,0\tmeasurement=40\ttext=400", drawing);
            // Section 1-1, the 4 m row: toe 0.3 × 0.6, face 1:0.1, top 0.8, back 1:0.1 down to a level base.
            Assert.Contains("closed=1\tvertices=8.5,-106.625;8.5,-103.625;14.5,-103.625;18.200000000000003,-66.625;26.2,-66.625;30.2,-106.625", drawing);
            // Picks the section dimensions starting at the toe corner (x 8.5) or at the top's left
            // end (x 18.2); only one alternative's group matches each time, so concatenating both
            // groups gives the text: 4 m height, 0.3 m and 0.6 m toe, 0.8 m top, in centimetres.
            Assert.Equal(new[] { "400", "30", "80", "60" }, Regex.Matches(drawing, "ROTATEDDIMENSION\t[^\n]*xline1=8\\.5,[^\n]*\ttext=(\\d+)|ROTATEDDIMENSION\t[^\n]*xline1=18\\.2[^\n]*\ttext=(\\d+)")
                .Cast<Match>().Select(m => m.Groups[1].Value + m.Groups[2].Value));
            // Areas by hand: 4 m: 0.6465 + 4.329 = 4.9755 m²; 8 m: 1.336 + 13.376 = 14.712 m²; (4.9755 + 14.712) / 2 × 10 = 98.4375 m³.
            string table = string.Join("|", Regex.Matches(drawing.Substring(drawing.IndexOf("挡土墙工程数量表", StringComparison.Ordinal)), "text=([^\t\n]*)")
                .Cast<Match>().Select(m => m.Groups[1].Value));
            // Cells read left to right: the interval, its length, the end areas rounded to 4.98
            // and 14.71, the 98.44 volume, then the total row with empty area cells.
            Assert.Contains("K0+000.000 - K0+010.000|10.000|4.98|14.71|98.44|合计|10.000|||98.44", table);
            Assert.Contains("LAYER\tname=CADINTEGRATION_WALL_TEXT", drawing);
            Assert.Contains("STYLE\tname=CADINTEGRATION_WALL_SIMSUN_075\tfont=txt\txscale=0.75", drawing);

            // The dialog's inputs are remembered in settings.json, including the bottom of 100
            // that the model derived for row 2.
            PluginSettings saved = new SettingsStore(Path.Combine(host.AppData, "settings.json")).Load();
            Assert.Equal(new[] { "8", "108", "100" }, new[] { saved.RetainingWallElevationDialog.ControlSections[1].WallHeightText,
                saved.RetainingWallElevationDialog.ControlSections[1].TopElevationText, saved.RetainingWallElevationDialog.ControlSections[1].BottomElevationText });
        }

        [Fact]
        public void WithAnAlignmentAndTerrainPointsTheGroundLinesAreDrawnToo()
        {
            HostRun host = new HostRun();
            // The site has a polyline running 20 units along the X axis, four corner points with
            // elevations as Z, and a GCD block whose height attribute gives 103.5 at (10,8).
            string site = "AUTOCAD-STANDIN-DRAWING 1\nBLOCK\tname=*Model_Space\n" +
                "LWPOLYLINE\thandle=20\tlayer=0\tclosed=0\tvertices=0,0;10,0;20,0\n" +
                "POINT\thandle=21\tlayer=0\tposition=-5,-15,100\nPOINT\thandle=22\tlayer=0\tposition=25,-15,102\n" +
                "POINT\thandle=23\tlayer=0\tposition=25,15,104\nPOINT\thandle=24\tlayer=0\tposition=-5,15,102\n" +
                "INSERT\thandle=25\tlayer=0\tblock=GCD\tposition=10,8,0\n" +
                "ATTRIB\thandle=26\tlayer=0\tposition=10,8,0\theight=2.5\ttag=height\ttext=103.5\nEND\nBLOCK\tname=GCD\nEND\n";
            // The picks select the polyline, a point near its (0,0) end and 5,3, which lies left
            // of the line's +X direction. The rows carry no distances because the recognised
            // alignment supplies chainages 0, 10 and 20. The terrain window encloses the whole
            // site, and the empty line ends the selection.
            string output = host.Run("RDWALLELEVATION\n>click 输出沿墙及对应断面的地面线\n>click 识别定位线\n5,0\n0.5,0\n5,3\n" +
                Rows(" 4 104", " 6 106", " 8 108") + ">click 从地形读取地面线\nW -6,-16 26,16\n\n" + Draw(host), site);
            string drawing = Saved(host);

            Assert.Contains("挡土侧：定位线左侧（断面已镜像）", output);
            // The six selected objects are the polyline, the four points and the block insert; the
            // attribute belongs to the insert.
            Assert.Contains("6 found", output);
            Assert.Contains("地面状态：地面线已读取。", output);
            Assert.Contains("断面 K0+020.000 地面：地面线已读取。", output);
            // At (0,0) the terrain's triangle (-5,-15,100) (25,-15,102) (-5,15,102) gives 100 + 5/15 + 15/15 = 101.333 m,
            // 1.333 m above the wall bottom: 13.333 units on the elevation, and the mirrored section's toe at x = 100.
            Assert.Matches("LWPOLYLINE\t[^\n]*closed=0\tvertices=0,13\\.33333", drawing);
            Assert.Contains("text=地面线（地面线已读取）", drawing);
            // Mirroring puts the toe at x = 100 and lists the outline toward smaller x, the
            // reverse of the unmirrored order from 8.5 to 30.2.
            Assert.Contains("closed=1\tvertices=100,-109.875;100,-106.875;94,-106.875;90.3,-69.875;82.3,-69.875;78.3,-109.875", drawing);
            Assert.Matches("LWPOLYLINE\t[^\n]*closed=0\tvertices=200,-103\\.2083[^\n]*;100,-96\\.54166", drawing);
        }

        [Fact]
        public void InAMillimetreDrawingAnElevationBlocksHeightIsReadInMetres()
        {
            HostRun host = new HostRun();
            // Every coordinate is the metre site times 1000, including point Z values (100000 for
            // 100 m); only the attribute text 102 stays in metres.
            string site = "AUTOCAD-STANDIN-DRAWING 1\nDRAWING\tinsunits=Millimeters\nBLOCK\tname=*Model_Space\n" +
                "LWPOLYLINE\thandle=20\tlayer=0\tclosed=0\tvertices=0,0;10000,0;20000,0\n" +
                "POINT\thandle=21\tlayer=0\tposition=-5000,-15000,100000\nPOINT\thandle=22\tlayer=0\tposition=25000,-15000,102000\n" +
                "POINT\thandle=23\tlayer=0\tposition=25000,15000,104000\nINSERT\thandle=25\tlayer=0\tblock=GCD\tposition=-5000,15000,0\n" +
                "ATTRIB\thandle=26\tlayer=0\tposition=-5000,15000,0\theight=2.5\ttag=height\ttext=102\nEND\nBLOCK\tname=GCD\nEND\n";
            host.Run("RDWALLELEVATION\n>click 输出沿墙及对应断面的地面线\n>click 识别定位线\n5000,0\n500,0\n5000,3000\n" +
                Rows(" 4 104", " 6 106", " 8 108") + ">click 从地形读取地面线\nW -6000,-16000 26000,16000\n\n" + Draw(host), site);

            // The block's 102 m stands where the metre drawing above has a point at 102 m: the same ground, 101.333 m at (0,0).
            Assert.Matches("LWPOLYLINE\t[^\n]*closed=0\tvertices=0,13\\.33333", Saved(host));
        }

        [Fact]
        public void StaggeredDrainHolesGetVerticalSpacingDimensionsThatMeasureTheirText()
        {
            // 梅花形 2.5 m across, 1.2 m up: the holes nearest each segment's middle are 1.25 m apart in X, 1.2 m in Y.
            HostRun host = new HostRun();
            // Saving settings before the run makes the command open with this drain-hole layout.
            new SettingsStore(Path.Combine(host.AppData, "settings.json")).Save(new PluginSettings
                { RetainingWallElevationDrainHolePattern = 1, RetainingWallElevationDrainHoleHorizontalSpacing = 2.5, RetainingWallElevationDrainHoleVerticalSpacing = 1.2 });
            // The click adds a third grid row, so the three sections give two 10 m segments.
            host.Run("RDWALLELEVATION\n>click 增加断面\n" + Rows(" 4 104", "10 6 106", "10 8 108") + ">click 绘制泄水孔\n" + Draw(host));

            // Vertical spacing dimensions are those reading 120, 1.2 m in centimetres, one for
            // each segment.
            string[] vertical = Regex.Matches(Saved(host), "ROTATEDDIMENSION\t[^\n]*text=120\t").Cast<Match>().Select(m => m.Value).ToArray();
            Assert.Equal(2, vertical.Length);
            // Rotation π/2 makes them vertical; the measurement of 12 units (1.2 m) may carry
            // floating-point noise in its last digits, which the optional group allows.
            Assert.All(vertical, d => Assert.Matches("rotation=1\\.5707963267948966\t.*measurement=12(\\.0000000000000[0-9]*)?\t", d));
        }

        [Fact]
        public void AnInvalidRowGivesTheDialogsMessageAndNothingIsDrawn()
        {
            HostRun host = new HostRun();
            // Row 2's wall height is not a number, so validation stops before the insertion-point
            // prompt.
            string output = host.Run("RDWALLELEVATION\n" + Rows(" 4 104", "10 abc 108") + Draw(host));

            Assert.Contains("Message: 第 2 个断面：墙高不是有效数值。", output);
            Assert.DoesNotContain("请选择挡土墙立面插入点", output);
            // SAVEAS still writes out.dwg, but the file holds no polyline.
            Assert.DoesNotContain("LWPOLYLINE", Saved(host));
        }
    }

    public class WallElevationRuleTests
    {
        /// <summary>
        /// An L-shaped alignment of (chainage, x, y) samples: 10 m east from the origin, then 10 m
        /// north from (10,0).
        /// </summary>
        private static readonly RetainingWallAlignmentSample[] Corner =
        {
            new RetainingWallAlignmentSample(0, 0, 0), new RetainingWallAlignmentSample(10, 10, 0), new RetainingWallAlignmentSample(20, 10, 10)
        };

        [Theory]
        [InlineData(RetainingWallElevationInputMode.WallHeightAndTopElevation, RetainingWallElevationInputField.WallHeight, "4", RetainingWallElevationInputField.TopElevation, "104.25", "4|104.25|100.25")]
        [InlineData(RetainingWallElevationInputMode.TopAndBottomElevation, RetainingWallElevationInputField.TopElevation, "104.5", RetainingWallElevationInputField.BottomElevation, "100", "4.5|104.5|100")]
        [InlineData(RetainingWallElevationInputMode.WallHeightAndBottomElevation, RetainingWallElevationInputField.WallHeight, "4", RetainingWallElevationInputField.BottomElevation, "100.125", "4|104.125|100.125")]
        public void EachInputModeCalculatesTheThirdValueAndIsRememberedWithIt(
            RetainingWallElevationInputMode mode, RetainingWallElevationInputField first, string firstText,
            RetainingWallElevationInputField second, string secondText, string expected)
        {
            RetainingWallElevationInputModel model = new RetainingWallElevationInputModel();
            // One value leaves the row incomplete with a request for input; the second makes the
            // model compute the third, for example height 4 with top 104.25 gives bottom 100.25.
            // The remembered settings restore the mode and the height to 12 decimals.
            model.SetInputMode(mode);
            model.SetElevationValue(0, first, firstText);
            Assert.Contains("请输入", model.ControlSections[0].GetElevationError());
            model.SetElevationValue(0, second, secondText);

            RetainingWallElevationInputRow row = model.ControlSections[0];
            Assert.Equal(expected, row.WallHeightText + "|" + row.TopElevationText + "|" + row.BottomElevationText);
            Assert.Equal(string.Empty, row.GetElevationError());
            RetainingWallElevationInputModel restored = RetainingWallElevationInputModel.FromRememberedSettings(model.ToRememberedSettings());
            Assert.Equal(mode, restored.InputMode);
            Assert.Equal(row.WallHeight.Value, restored.ControlSections[0].WallHeight.Value, 12);
        }

        [Fact]
        public void ARecognisedDistanceShownAndReadBackKeepsTheRecognition()
        {
            RetainingWallElevationInputModel model = new RetainingWallElevationInputModel();
            // In binary floating point, 0.1 + 0.2 is 0.30000000000000004, so the displayed
            // distance text need not parse back to the exact chainage.
            double chainage = 0.1 + 0.2;
            model.ApplyRecognizedAlignment(new RetainingWallAlignmentRecognition(
                new[] { new RetainingWallAlignmentSample(0, 0, 0), new RetainingWallAlignmentSample(chainage, chainage, 0) },
                new[] { 0.0, chainage }, new RetainingWallSideSelection(RetainingWallRetainedSide.Right)));

            string shown = model.ControlSections[1].DistanceFromPreviousText;
            // Writing back the displayed text does not count as an edit and keeps the recognition;
            // entering the text 0.3 counts as an edit and clears it.
            model.SetDistanceFromPrevious(1, double.Parse(shown, CultureInfo.InvariantCulture), shown);
            Assert.True(model.HasRecognizedAlignment);
            model.SetDistanceFromPrevious(1, 0.3, "0.3");
            Assert.False(model.HasRecognizedAlignment);
        }

        [Fact]
        public void TheRetainedSideIsTheSideOfTheNearestSegmentAndTheStartTheNearerEnd()
        {
            // (5,3) is nearest the east-running first leg and lies left of it, so the left side is
            // retained and sections are mirrored.
            RetainingWallSideSelection left = RetainingWallAlignmentSideSelector.Select(Corner, 5, 3);
            Assert.Equal((RetainingWallRetainedSide.Left, true), (left.RetainedSide, left.MirrorSection));
            // (12,5) is nearest the north-running leg at x = 10 and east of it, which is its
            // right; (8,2) is 2 m from both legs and left of each.
            Assert.Equal(RetainingWallRetainedSide.Right, RetainingWallAlignmentSideSelector.Select(Corner, 12, 5).RetainedSide);
            Assert.Equal(RetainingWallRetainedSide.Left, RetainingWallAlignmentSideSelector.Select(Corner, 8, 2).RetainedSide);
            // A point on the alignment, and one lying before the start at (0,0), have no side and
            // throw.
            Assert.Throws<ArgumentException>(() => RetainingWallAlignmentSideSelector.Select(Corner, 5, 0));
            Assert.Throws<ArgumentException>(() => RetainingWallAlignmentSideSelector.Select(Corner, -2, 1));

            // On an alignment 100 long, a pick at 10 keeps the direction and a pick at 90 with the
            // last flag set reverses it; the call with 0 as third argument is rejected.
            Assert.False(RetainingWallAlignmentStartSelector.ShouldReverse(100, 10, 1, false));
            Assert.True(RetainingWallAlignmentStartSelector.ShouldReverse(100, 90, 1, true));
            Assert.Throws<ArgumentException>(() => RetainingWallAlignmentStartSelector.ShouldReverse(100, 50, 0, false));
        }

        /// <summary>
        /// Corners of the plane z = 100 + 0.1x + 0.2y over x −20..40 and y −20..20, so
        /// interpolation anywhere inside equals the plane; for example (40,20) gives 100 + 4 + 4 =
        /// 108.
        /// </summary>
        private static TerrainSurface Plane() =>
            TerrainSurfaceBuilder.Build(new TerrainSurfaceInput(
                new[] { new TerrainPoint3D(-20, -20, 94), new TerrainPoint3D(40, -20, 100), new TerrainPoint3D(40, 20, 108), new TerrainPoint3D(-20, 20, 102) },
                new TerrainPolylineSnapshot[0]));

        [Fact]
        public void TheTerrainIsInterpolatedInsideItsTrianglesOnly()
        {
            TerrainSurface surface = TerrainSurfaceBuilder.Build(new TerrainSurfaceInput(
                new[] { new TerrainPoint3D(-5, -15, 100), new TerrainPoint3D(25, -15, 102), new TerrainPoint3D(25, 15, 104), new TerrainPoint3D(-5, 15, 102), new TerrainPoint3D(10, 8, 103.5) },
                new TerrainPolylineSnapshot[0]));

            // (10,8) is itself a vertex and returns its 103.5; (30,0) lies east of every point at
            // x = 25; three collinear points span no triangle, so building fails with
            // DegeneratePointSet.
            Assert.Equal(100 + 5 / 15.0 + 15 / 15.0, surface.QueryElevation(0, 0).Elevation, 9);
            Assert.Equal(103.5, surface.QueryElevation(10, 8).Elevation, 9);
            Assert.Equal(TerrainElevationQueryStatus.OutsideBoundary, surface.QueryElevation(30, 0).Status);
            TerrainSurfaceValidationException e = Assert.Throws<TerrainSurfaceValidationException>(() => TerrainSurfaceBuilder.Build(new TerrainSurfaceInput(
                new[] { new TerrainPoint3D(0, 0, 1), new TerrainPoint3D(1, 1, 1), new TerrainPoint3D(2, 2, 1) }, new TerrainPolylineSnapshot[0])));
            Assert.Equal(TerrainSurfaceValidationCode.DegeneratePointSet, e.Code);
        }

        [Fact]
        public void CrossSectionsAreSampledOnTheRightNormalBisectingAtVerticesAndReversedWhenMirrored()
        {
            // The plane z = 100 + 0.1 x + 0.2 y.
            RetainingWallGroundOptions options = new RetainingWallGroundOptions { IncludeGroundLines = true, LeftWidth = 2, RightWidth = 3, CrossSectionSampleInterval = 1 };
            // Sections fall at chainages 0, 10 and 20, which are (0,0), the corner (10,0) and
            // (10,10).
            RetainingWallAlignmentTerrainPlan plan = RetainingWallAlignmentTerrainWorkflow.Build(Corner, new[] { 0.0, 10, 20 }, Plane(), options);

            Assert.Equal(RetainingWallGroundAvailability.Complete, plan.Availability);
            // Abscissas run from −LeftWidth to RightWidth at the 1 m interval; on the east-running
            // leg positive abscissas point to −Y, so abscissa 3 is (0,−3), where z = 100 − 0.6.
            Assert.Equal(new[] { -2.0, -1, 0, 1, 2, 3 }, plan.CrossSections[0].Profile.Samples.Select(s => s.Abscissa));
            Assert.Equal(100 - 0.6, plan.CrossSections[0].Profile.Samples.Last().Elevation, 9); // (0, -3)
            // At the corner the normal bisects east and north, so the right point 3 m out is (10 +
            // d, −d) with d = 3/√2.
            double d = 3 / Math.Sqrt(2);
            Assert.Equal(100 + 0.1 * (10 + d) - 0.2 * d, plan.CrossSections[1].Profile.Samples.Last().Elevation, 9);
            Assert.Equal(100 + 0.1 * 10 + 0.2 * 10, plan.Longitudinal.Samples.Single(s => s.Abscissa == 20).Elevation, 9);

            // A reversed normal puts abscissa 3 at (0,3), where z = 100.6; a 30 m width reaches y
            // = 30, beyond the plane's edge at y = 20, so the outer samples fall outside and the
            // ground is only Partial.
            options.ReverseCrossSectionNormal = true;
            options.RightWidth = 30;
            plan = RetainingWallAlignmentTerrainWorkflow.Build(Corner, new[] { 0.0, 10, 20 }, Plane(), options);
            Assert.Equal(100 + 0.6, plan.CrossSections[0].Profile.Samples.Single(s => s.Abscissa == 3).Elevation, 9); // (0, 3)
            Assert.Equal(RetainingWallGroundAvailability.Partial, plan.Availability);
            Assert.Equal(TerrainElevationQueryStatus.OutsideBoundary, plan.CrossSections[0].Profile.Samples.Last().QueryStatus);

            // Ground requested without a surface is Unavailable; not requesting it gives
            // NotRequested; a chainage of 25, past the alignment's 20, is rejected.
            Assert.Equal(RetainingWallGroundAvailability.Unavailable, RetainingWallAlignmentTerrainWorkflow.Build(Corner, new[] { 0.0, 20 }, null, options).Availability);
            Assert.Equal(RetainingWallGroundAvailability.NotRequested, RetainingWallAlignmentTerrainWorkflow.Build(Corner, new[] { 0.0, 20 }, null, new RetainingWallGroundOptions()).Availability);
            Assert.Throws<ArgumentException>(() => RetainingWallAlignmentTerrainWorkflow.Build(Corner, new[] { 0.0, 25 }, null, new RetainingWallGroundOptions()));
        }

        [Fact]
        public void GroundIsDrawnInScaledPiecesBrokenAtGapsAndClippedToTheWidths()
        {
            // Samples at abscissas −2..3; the NaN at 0 is marked as a hole.
            double[] elevations = { 101, 102, double.NaN, 103, 104, 105 };
            RetainingWallGroundProfile profile = new RetainingWallGroundProfile(RetainingWallGroundAvailability.Partial, elevations.Select((z, i) =>
                new RetainingWallGroundSample(i - 2, 0, 0, double.IsNaN(z) ? TerrainElevationQueryStatus.InsideHole : TerrainElevationQueryStatus.Success, z)).ToList());

            // With base elevation 100 and scale 0.01 (10 units per metre), abscissa −2 at 101 m
            // maps to (−20,10). The hole splits the line into two pieces. Abscissa 3 lies beyond
            // the width of 2 and is dropped.
            IList<RetainingWallGroundDrawingSegment> pieces = RetainingWallGroundDrawingProjection.CrossSection(profile, 2, 2, 100, 0.01);

            Assert.Equal(new[] { "-20,10 -10,20", "10,30 20,40" },
                pieces.Select(p => string.Join(" ", p.Points.Select(q => q.X.ToString(CultureInfo.InvariantCulture) + "," + q.Y.ToString(CultureInfo.InvariantCulture)))));
            // Mirroring negates X and turns a text rotation of 0.3 into −0.3, but π/2 stays π/2
            // instead of becoming −π/2, which would turn vertical text upside down.
            Assert.Equal(-2.0, RetainingWallSectionOrientation.TransformX(2, true));
            Assert.Equal(-0.3, RetainingWallSectionOrientation.TransformReadableTextRotation(0.3, true), 12);
            Assert.Equal(Math.PI / 2, RetainingWallSectionOrientation.TransformReadableTextRotation(Math.PI / 2, true), 12);
        }

        [Fact]
        public void QuantitiesAreAverageEndAreasTimesIntervalLengths()
        {
            // (2 + 4) / 2 × 10 = 30 and (4 + 6) / 2 × 15 = 75, giving totals of 25 m and 105.
            RetainingWallAverageSectionQuantityResult result = RetainingWallAverageSectionQuantityCalculator.Calculate(new List<double> { 0, 10, 25 }, new List<double> { 2, 4, 6 });

            Assert.Equal(new[] { 30.0, 75.0 }, result.Rows.Select(r => r.Volume));
            Assert.Equal((25.0, 105.0), (result.TotalLength, result.TotalVolume));
            // Lists of different lengths and a zero-length interval both throw.
            Assert.Throws<ArgumentException>(() => RetainingWallAverageSectionQuantityCalculator.Calculate(new List<double> { 0, 10 }, new List<double> { 2 }));
            Assert.Throws<ArgumentException>(() => RetainingWallAverageSectionQuantityCalculator.Calculate(new List<double> { 0, 0 }, new List<double> { 2, 2 }));
            // A 3 × 2 rectangle whose first vertex is repeated at the end still has area 6.
            RetainingWallSection square = new RetainingWallSection(RetainingWallType.Gravity, 2, new Dictionary<string, double>(),
                new[] { new Point2D(0, 0), new Point2D(0, 2), new Point2D(3, 2), new Point2D(3, 0), new Point2D(0, 0) }, "");
            Assert.Equal(6.0, RetainingWallCalculationGeometryFactory.FromSection(square).Area, 12);
        }

        [Fact]
        public void ElevationDimensionsSitOutsideTheEndsAndLabelWhatTheyMeasure()
        {
            // A 5 % base under 21 m, staggered drain holes 2 m apart across and 1.5 m up: the lowest row's first hole is
            // left of the next row's, but the holes nearest the middle are the other way round.
            RetainingWallElevationSettings settings = new RetainingWallElevationSettings
            {
                ElevationScale = 0.01, SectionScale = 0.01,
                DrainHoles = new RetainingWallDrainHoleSettings { OffsetFromBottom = 1, Pattern = RetainingWallDrainHolePattern.Staggered, HorizontalSpacing = 2, VerticalSpacing = 1.5, Size = 0.1 }
            };
            // Bottoms rise 1.05 m over the first 21 m (5 %) and then stay level for 10 m: 31 m
            // overall, labelled 3100 in centimetres.
            IList<RetainingWallElevationPointInput> points = new[]
            {
                new RetainingWallElevationPointInput { DistanceFromPrevious = 0, WallHeight = 6, BottomElevation = 100 },
                new RetainingWallElevationPointInput { DistanceFromPrevious = 21, WallHeight = 6, BottomElevation = 101.05 },
                new RetainingWallElevationPointInput { DistanceFromPrevious = 10, WallHeight = 6, BottomElevation = 101.05 }
            };
            RetainingWallElevationPlan plan = new RetainingWallElevationPlanBuilder().Build(RetainingWallType.Gravity, points, new PluginSettings().GetWallRows("Gravity"), settings);
            RetainingWallElevationDimensionPlan dimensions = RetainingWallElevationAnnotationLayout.BuildElevationDimensions(plan.Points, plan.Elevation.DrainHoles, 0.01, 2.5);

            // The first and last wall-height dimensions sit outside the wall: left of the start
            // and right of the end.
            Assert.Equal(RetainingWallSectionAnnotationSide.Left, dimensions.Controls[0].WallHeightSide);
            Assert.Equal(RetainingWallSectionAnnotationSide.Right, dimensions.Controls[2].WallHeightSide);
            Assert.True(dimensions.TotalLength.IsVisible);
            Assert.Equal("3100", dimensions.TotalLength.Text);
            Assert.NotEmpty(dimensions.DrainHoleVerticalSpacings);
            foreach (RetainingWallElevationDimensionSlot vertical in dimensions.DrainHoleVerticalSpacings)
                Assert.Equal(RetainingWallElevationAnnotationLayout.FormatLengthCm((vertical.Dimension.EndY - vertical.Dimension.StartY) / 10), vertical.Text);
        }
    }
}
